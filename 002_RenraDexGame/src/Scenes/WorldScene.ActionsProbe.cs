/*
 * Runs a scripted check on two offline players: it drives them through a series of action phases
 * and records whether their cloth and animation render as expected on the live draw path. The
 * update method sets things up once, waits for the world and model to be ready, warms up, then
 * times each phase and marks a shot as pending when it is due. The draw-side capture method takes
 * that pending shot, checks it, saves the record and moves to the next shot, and between shots it
 * collects per-frame timing samples. Each finished phase writes an interim JSON report. The finish
 * method restores the changed settings, writes the final report and can exit the game. The same
 * class also parses the QA command-line options, summarizes frame times, sets up the offline
 * preview scene and handles the yuntest chat command.
 */
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Movement;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Audio;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.Cloth;
using RenraDex.Game.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenraDex.Game.Scenes
{
	public partial class WorldScene : Scene
	{
		/// <summary>
		/// Runs once per update. It returns early while the probe is off or already complete, and
		/// any exception ends the probe with the message as its error.
		/// </summary>
		private void UpdateQualarexActionsProbe(GameTime gameTime)
		{
			if (!UseQualarexActionsProbe || _qualarexActionsComplete)
				return;
			try
			{
				if (!_qualarexActionsInitialized)
				{
					// The initialized flag is not set yet, so later updates keep retrying until
					// both players and the model manager exist.
					if (_qualarexLocalPreviewPlayer == null || _qualarexDefaultSecond == null || _characterModelManager == null)
					{
						return;
					}
					// Set before the settings are saved. RestoreQualarexActionsSettings does nothing
					// until this flag is true, so the originals must be stored right after it.
					_qualarexActionsInitialized = true;
					_qualarexActionsOriginalSetting = PerformanceSettings.CompanionCloth;
					_qualarexActionsOriginalWind = _characterModelManager.ClothWindVelocity;
					PerformanceSettings.CompanionCloth = CompanionClothMode.Automatic;
					_characterModelManager.ClothWindVelocity = Vector3.Zero;
					// Each run writes into its own folder under qa, next to the executable, named
					// with the UTC time to the second.
					_qualarexActionsFolder = Path.Combine(AppContext.BaseDirectory, "qa", "qualarex-actions-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
					Directory.CreateDirectory(_qualarexActionsFolder);
					_qualarexDefaultCaptured = true;
					// Draw snapshots stay off until a shot is scheduled; the scheduling step
					// further down turns them back on.
					_qualarexDefaultCaptureSnapshotsOnDraw = false;
					_qualarexActionsClock.Start();
					_qualarexActionsWait.Start();
					// If the game closes during the probe, this handler restores the saved cloth
					// settings. RestoreQualarexActionsSettings removes the handler again.
					Game.Exiting += OnQualarexActionsProbeExiting;
					// Both players are stopped and face southwest, so only the scripted phase
					// events change their animation.
					foreach (var p in new[] { _qualarexLocalPreviewPlayer, _qualarexDefaultSecond })
					{
						p!.IsMoving = false; p.MoveSpeed = 0f; p.Direction = ConquerAngle.SouthWest;
					}
					LogFile.Write("[QualarexActionsTest] Started private production-route probe: " + _qualarexActionsFolder);
				}
				if (_qualarexLocalPreviewPlayer == null || _qualarexDefaultSecond == null || _worldState.LocalPlayer == null)
				{
					FinishQualarexActionsProbe("Private QA players disappeared."); return;
				}
				// Re-applied on every update. The first player gets the local UID as its master
				// and the second gets a different one. For example, UID 1000001 gives 1000002; at
				// uint.MaxValue it steps down instead, so the value does not wrap to 0.
				var uid = _worldState.LocalPlayer.UID;
				_qualarexLocalPreviewPlayer.CivilianMasterUID = uid;
				_qualarexDefaultSecond.CivilianMasterUID = uid == uint.MaxValue ? uid - 1 : uid + 1;
				_qualarexLocalPreviewPlayer.MapID = _qualarexDefaultSecond.MapID = _worldState.LocalPlayer.MapID;
				_qualarexAnimationResolved = _characterModelManager?.IsLiveQualarex3DReady == true;
				if (!IsWorldFullyLoaded || !_qualarexAnimationResolved)
				{
					// The wait stopwatch starts at initialization, so the 60 seconds include the
					// time spent waiting for world loading and the 3D model.
					if (_qualarexActionsWait.Elapsed.TotalSeconds >= 60d) FinishQualarexActionsProbe("World/model not ready within 60 seconds.");
					return;
				}
				float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
				// While the phase index is negative, warm-up time builds up.
				// BeginQualarexActionsPhase then increments the index into the first phase.
				if (_qualarexActionsPhase < 0)
				{
					_qualarexActionsWarmup += dt;
					// The frame's dt is kept as the entry delta. The restarted_swing check adds it
					// to phase time when it predicts the animation time.
					if (_qualarexActionsWarmup >= QualarexClothWarmupSeconds) BeginQualarexActionsPhase(dt);
					return;
				}
				_qualarexActionsPhaseTime += dt;
				AdvanceQualarexActionsPlayer(_qualarexLocalPreviewPlayer, dt); AdvanceQualarexActionsPlayer(_qualarexDefaultSecond, dt);
				var phase = QualarexActionPhases[_qualarexActionsPhase];
				// Shots are taken in order and only one can be pending at a time. The capture
				// happens in the next draw, which clears the pending flag. If a frame overshoots
				// the target, the real phase time is recorded next to it.
				if (!_qualarexActionsCapturePending && _qualarexActionsShot < phase.Shots.Length && _qualarexActionsPhaseTime >= phase.Shots[_qualarexActionsShot].Time)
				{
					_qualarexActionsCapturePending = true; _qualarexDefaultDrawSnapshots.Clear(); _qualarexDefaultCaptureSnapshotsOnDraw = true;
				}
				// A phase ends only when every one of its shots has been taken and its duration
				// has passed.
				if (!_qualarexActionsCapturePending && _qualarexActionsShot == phase.Shots.Length && _qualarexActionsPhaseTime >= phase.Duration)
				{
					// Completing writes an interim report before the next phase starts.
					// BeginQualarexActionsPhase ends the probe when it moves past the last phase.
					CompleteQualarexActionsPhase(); BeginQualarexActionsPhase(dt);
				}
			}
			catch (Exception ex) { FinishQualarexActionsProbe("Update failed: " + ex.Message); }
		}

		/// <summary>
		/// Moves to the next phase and ends the probe once the index passes the last phase. It
		/// resets all per-phase counters and sample lists, names both players after the phase, and
		/// applies the phase event to both players in the same way.
		/// </summary>
		private void BeginQualarexActionsPhase(float entryDelta)
		{
			_qualarexActionsPhase++;
			if (_qualarexActionsPhase >= QualarexActionPhases.Length) { FinishQualarexActionsProbe(null); return; }
			var phase = QualarexActionPhases[_qualarexActionsPhase];
			_qualarexActionsPhaseTime = 0; _qualarexActionsEntryDelta = entryDelta; _qualarexActionsShot = 0; _qualarexActionsCapturePending = false;
			_qualarexActionsFrames.Clear(); _qualarexActionsDraws.Clear(); _qualarexActionsSolver.Clear(); _qualarexActionsTransfer.Clear();
			// The first two draws after the phase event are left out of the timing samples.
			_qualarexActionsOwnLiveFrames = _qualarexActionsForeignLiveFrames = _qualarexActionsMissingDraws = 0; _qualarexActionsSkipFrames = 2;
			_qualarexLocalPreviewPlayer!.Name = "Qualarex propia - " + phase.Name; _qualarexDefaultSecond!.Name = "Qualarex ajena - " + phase.Name;
			foreach (var player in new[] { _qualarexLocalPreviewPlayer, _qualarexDefaultSecond })
			{
				switch (phase.Event)
				{
					case "Attack":
						// AttackTimer counts down in AdvanceQualarexActionsPlayer, which clears
						// IsAttacking and IsCastingSpell when it reaches zero.
						player.NotifyCompanionAttack(MsgAttack.AttackType.Melee, false); player.IsAttacking = true; player.IsCastingSpell = false; player.AttackTimer = 0.4f; break;
					case "Hurt":
						player.NotifyCompanionHurt(7, true, false, MsgAttack.AttackType.Melee); player.IsBeingHit = true; player.HitTimer = 0.35f;
						// Takes 7 hit points but never goes below 1. For example, 20 becomes 13,
						// and 5 becomes 1.
						player.HitPoints = player.HitPoints > 7 ? player.HitPoints - 7 : 1; break;
					case "JumpAndCast":
						// JumpMotion returns the duration and peak height for a one-unit jump. The
						// player jumps one unit toward lower X from its current visual position.
						var motion = JumpMotion.ForDistance(1.0f);
						player.JumpStartX = player.VisualX; player.JumpStartY = player.VisualY;
						player.JumpTargetX = player.VisualX - 1f; player.JumpTargetY = player.VisualY;
						player.JumpDuration = motion.Item1; player.JumpPeakHeight = motion.Item2;
						player.JumpProgress = 0f; player.JumpHeightOffset = 0f; player.IsJumping = true; player.IsMoving = false;
						player.NotifyCompanionAttack(MsgAttack.AttackType.JumpAttack, false); player.IsAttacking = true;
						player.IsCastingSpell = true; player.AttackTimer = 0.4f; break;
					case "Death":
						// Death sets status bit 0x20 together with IsDead; Revive clears the same
						// bit.
						player.IsDead = true; player.StatusFlags |= 0x20UL; player.HitPoints = 0;
						player.DeathTime = DateTime.Now; player.DeathAnimationComplete = false;
						player.IsJumping = player.IsAttacking = player.IsBeingHit = player.IsMoving = false; player.JumpHeightOffset = 0f; break;
					case "Revive":
						player.IsDead = false; player.StatusFlags &= ~0x20UL; player.HitPoints = player.MaxHitPoints; player.IsGhost = false; player.DeathAnimationComplete = false; break;
				}
				// Adds one event record per player for each phase; playerPhase is fixed at 0.
				_qualarexActionsEvents.Add(new
				{
					phase = phase.Name,
					playerPhase = 0,
					uid = player.UID,
					@event = phase.Event,
					attackSerial = player.CompanionAttackSerial,
					hurtSerial = player.CompanionHurtSerial,
					jumping = player.IsJumping,
					jumpDuration = player.JumpDuration,
					jumpPeak = player.JumpPeakHeight,
					dead = player.IsDead,
					statusFlags = player.StatusFlags
				});
			}
			LogFile.Write("[QualarexActionsTest] PHASE " + phase.Name);
		}

		/// <summary>
		/// Moves a scripted jump forward and counts down the attack and hit timers. Horizontal
		/// motion eases out as 1-(1-t)^2, while height follows a sine arc. At t = 0.5 the player
		/// has covered 75% of the distance and is at full peak height.
		/// </summary>
		private static void AdvanceQualarexActionsPlayer(Player player, float dt)
		{
			if (player.IsJumping)
			{
				player.JumpProgress = Math.Min(1f, player.JumpProgress + dt / player.JumpDuration);
				float t = player.JumpProgress, eased = 1f - (1f - t) * (1f - t);
				player.VisualX = player.JumpStartX + (player.JumpTargetX - player.JumpStartX) * eased;
				player.VisualY = player.JumpStartY + (player.JumpTargetY - player.JumpStartY) * eased;
				player.JumpHeightOffset = player.JumpPeakHeight * MathF.Sin(t * MathF.PI);
				if (t >= 1f)
				{
					player.IsJumping = false; player.JumpHeightOffset = 0f;
					player.VisualX = player.JumpTargetX; player.VisualY = player.JumpTargetY;
					// On landing, the player snaps to the target, and the tile coordinates are
					// rounded and clamped to the ushort range. For example, a visual X of 429.0
					// gives X = 429.
					player.X = (ushort)Math.Clamp((int)MathF.Round(player.VisualX), 0, ushort.MaxValue);
					player.Y = (ushort)Math.Clamp((int)MathF.Round(player.VisualY), 0, ushort.MaxValue);
				}
			}
			// The timers stop at zero. Once they reach it, the attack and cast flags are cleared,
			// and then the hit flag.
			player.AttackTimer = Math.Max(0f, player.AttackTimer - dt);
			if (player.AttackTimer == 0f) { player.IsAttacking = false; player.IsCastingSpell = false; }
			player.HitTimer = Math.Max(0f, player.HitTimer - dt);
			if (player.HitTimer == 0f) player.IsBeingHit = false;
		}

		/// <summary>
		/// Runs during draw and gets the scene's draw CPU time. On a pending shot, it checks and
		/// records the shot and takes no timing sample. It sets skip frames to 1, so both the
		/// capture frame and the frame after it are left out of the samples.
		/// </summary>
		private void CaptureQualarexActionsProbe(GameTime gameTime, double sceneDrawCpuMs)
		{
			if (!UseQualarexActionsProbe || !_qualarexActionsInitialized || _qualarexActionsComplete || _qualarexActionsPhase < 0)
				return;
			try
			{
				if (_qualarexLocalPreviewPlayer == null || _qualarexDefaultSecond == null)
				{ FinishQualarexActionsProbe("Private Players missing at draw."); return; }
				if (_qualarexActionsCapturePending)
				{
					var phase = QualarexActionPhases[_qualarexActionsPhase];
					var shot = phase.Shots[_qualarexActionsShot];
					var own = ReadQualarexClothDrawSnapshot(_qualarexLocalPreviewPlayer);
					var other = ReadQualarexClothDrawSnapshot(_qualarexDefaultSecond);
					_qualarexDefaultCaptureSnapshotsOnDraw = false;
					// The own player's snapshot is checked as own (true) and the second player's
					// as foreign (false).
					bool structural = ValidateQualarexClothProof(own, true), foreign = ValidateQualarexClothProof(other, false);
					// The label passes only if both players report the shot's expected animation
					// name.
					bool labelOk = ClothProbeString(own, "animation") == shot.Expected && ClothProbeString(other, "animation") == shot.Expected;
					bool semanticOk = true;
					// For the airborne shot, both players must still be jumping and the own player
					// must be above the ground.
					if (phase.Event == "JumpAndCast" && shot.Label == "airborne") semanticOk = _qualarexLocalPreviewPlayer.IsJumping && _qualarexDefaultSecond.IsJumping && _qualarexLocalPreviewPlayer.JumpHeightOffset > 0f;
					// Both attack serials must be at least 2, and both animation times must be
					// within 0.02 s of phase time plus entry delta. For example, a phase time of
					// 0.30 with an entry delta of 0.016 expects 0.316 ± 0.02.
					if (phase.Name == "03_AttackRepeat" && shot.Label == "restarted_swing") semanticOk = _qualarexLocalPreviewPlayer.CompanionAttackSerial >= 2 && _qualarexDefaultSecond.CompanionAttackSerial >= 2
						&& Math.Abs(ClothProbeNumber(own, "animationTime") - (_qualarexActionsPhaseTime + _qualarexActionsEntryDelta)) < 0.02
						&& Math.Abs(ClothProbeNumber(other, "animationTime") - (_qualarexActionsPhaseTime + _qualarexActionsEntryDelta)) < 0.02;
					// The terminal shot stores both skin matrix checksums. The terminal_hold shot
					// compares against the values stored by the last terminal shot, so the pose
					// must not have changed.
					if (shot.Label == "terminal") { _qualarexActionsTerminalOwn = ClothProbeNumber(own, "skinMatrixChecksum"); _qualarexActionsTerminalOther = ClothProbeNumber(other, "skinMatrixChecksum"); semanticOk = ClothProbeNumber(own, "animationTime") >= 4.59 && ClothProbeNumber(other, "animationTime") >= 4.59; }
					if (shot.Label == "terminal_hold") semanticOk = ClothProbeNumber(own, "animationTime") >= 4.59 && ClothProbeNumber(other, "animationTime") >= 4.59
						&& ClothProbeNumber(own, "skinMatrixChecksum") == _qualarexActionsTerminalOwn && ClothProbeNumber(other, "skinMatrixChecksum") == _qualarexActionsTerminalOther;
					// This is assigned last, so in a Revive phase the semantic result depends only
					// on both players being alive. It replaces any result from the label-specific
					// checks.
					if (phase.Event == "Revive") semanticOk = !_qualarexLocalPreviewPlayer.IsDead && !_qualarexDefaultSecond.IsDead;
					bool passed = structural && foreign && labelOk && semanticOk;
					// encodeMs is measured from just before the optional PNG save. When capture is
					// off, it covers only building the record up to that field.
					string imageFile = phase.Name + "_" + shot.Label + ".png"; long encodeStart = Stopwatch.GetTimestamp();
					if (QualarexLocalPreviewOptions.Capture) SaveQualarexClothPng(Path.Combine(_qualarexActionsFolder!, imageFile));
					_qualarexActionsShots.Add(new
					{
						phase = phase.Name,
						shot = shot.Label,
						expected = shot.Expected,
						targetTime = shot.Time,
						actualTime = _qualarexActionsPhaseTime,
						entryDelta = _qualarexActionsEntryDelta,
						passed,
						ownPassed = structural,
						foreignPassed = foreign,
						labelPassed = labelOk,
						semanticPassed = semanticOk,
						image = QualarexLocalPreviewOptions.Capture ? imageFile : null,
						encodeMs = Stopwatch.GetElapsedTime(encodeStart).TotalMilliseconds,
						player = QualarexActionsPlayerSnapshot(_qualarexLocalPreviewPlayer),
						otherPlayer = QualarexActionsPlayerSnapshot(_qualarexDefaultSecond),
						ownAlpha = _qualarexDefaultDrawAlpha.GetValueOrDefault(_qualarexLocalPreviewPlayer.UID),
						otherAlpha = _qualarexDefaultDrawAlpha.GetValueOrDefault(_qualarexDefaultSecond.UID),
						cloth = own,
						otherCloth = other
					});
					// Taking a shot counts as a check of its own, alongside the per-phase check
					// added in CompleteQualarexActionsPhase.
					_qualarexActionsChecks.Add(passed); _qualarexActionsShot++; _qualarexActionsCapturePending = false; _qualarexActionsSkipFrames = 1;
					LogFile.Write($"[QualarexActionsTest] {phase.Name}/{shot.Label}: passed={passed}, own={ClothProbeString(own, "animation")}, other={ClothProbeString(other, "animation")}");
					return;
				}
				// Skipped frames add no samples and do not count as missing draws.
				if (_qualarexActionsSkipFrames > 0) { _qualarexActionsSkipFrames--; return; }
				// A frame counts as missing if either player was not drawn. A single missing frame
				// fails the phase.
				bool ownDrawn = _qualarexDefaultDrawnThisFrame.Contains(_qualarexLocalPreviewPlayer.UID), otherDrawn = _qualarexDefaultDrawnThisFrame.Contains(_qualarexDefaultSecond.UID);
				if (!ownDrawn || !otherDrawn) _qualarexActionsMissingDraws++;
				// Own live frames are counted only when cloth timings exist and the own player was
				// drawn. Foreign live frames are counted whenever timings exist for the second
				// player.
				bool ownLive = _characterModelManager!.TryGetLiveQualarexClothTimings(_qualarexLocalPreviewPlayer.UID, out double ownSolver, out double ownTransfer);
				if (ownLive && ownDrawn) _qualarexActionsOwnLiveFrames++;
				if (_characterModelManager.TryGetLiveQualarexClothTimings(_qualarexDefaultSecond.UID, out _, out _)) _qualarexActionsForeignLiveFrames++;
				_qualarexActionsFrames.Add(gameTime.ElapsedGameTime.TotalMilliseconds); _qualarexActionsDraws.Add(sceneDrawCpuMs);
				// Solver and transfer get 0 when the own player is not live and drawn, so these
				// lists stay aligned one-to-one with the frame samples.
				_qualarexActionsSolver.Add(ownLive && ownDrawn ? ownSolver : 0d); _qualarexActionsTransfer.Add(ownLive && ownDrawn ? ownTransfer : 0d);
			}
			catch (Exception ex) { FinishQualarexActionsProbe("Capture failed: " + ex.Message); }
		}

		private static object QualarexActionsPlayerSnapshot(Player p) => new { p.UID, civilianMasterUId = p.CivilianMasterUID, p.IsCompanion, p.IsMoving, p.IsAttacking, p.IsCastingSpell, p.IsBeingHit, attackSerial = p.CompanionAttackSerial, hurtSerial = p.CompanionHurtSerial, jumping = p.IsJumping, jumpProgress = p.JumpProgress, jumpHeight = p.JumpHeightOffset, dead = p.IsDead, p.StatusFlags, p.HitPoints, visualX = p.VisualX, visualY = p.VisualY };
		/// <summary>
		/// A phase passes only if it has at least one sample, no missing draws, no foreign live
		/// cloth, and own live cloth on every sampled frame. Gameplay FPS is 1000 × count / total
		/// ms; for example, 60 frames totalling 1000 ms give 60. An interim report with complete =
		/// false is written after each phase.
		/// </summary>
		private void CompleteQualarexActionsPhase()
		{
			var phase = QualarexActionPhases[_qualarexActionsPhase];
			bool passed = _qualarexActionsFrames.Count > 0 && _qualarexActionsMissingDraws == 0 && _qualarexActionsForeignLiveFrames == 0 && _qualarexActionsOwnLiveFrames == _qualarexActionsFrames.Count;
			_qualarexActionsChecks.Add(passed);
			_qualarexActionsPhases.Add(new
			{
				name = phase.Name,
				durationSeconds = _qualarexActionsPhaseTime,
				passed,
				gameplayFps = _qualarexActionsFrames.Sum() > 0 ? 1000.0 * _qualarexActionsFrames.Count / _qualarexActionsFrames.Sum() : 0,
				gameFrameMs = SummarizeQualarexClothSamples(_qualarexActionsFrames),
				sceneDrawMs = SummarizeQualarexClothSamples(_qualarexActionsDraws),
				solverMs = SummarizeQualarexClothSamples(_qualarexActionsSolver),
				transferMs = SummarizeQualarexClothSamples(_qualarexActionsTransfer),
				frameSamplesMs = _qualarexActionsFrames.ToArray(),
				drawSamplesMs = _qualarexActionsDraws.ToArray(),
				solverSamplesMs = _qualarexActionsSolver.ToArray(),
				transferSamplesMs = _qualarexActionsTransfer.ToArray(),
				missingOwnDrawFrames = _qualarexActionsMissingDraws,
				ownLiveClothFrames = _qualarexActionsOwnLiveFrames,
				foreignLiveClothFrames = _qualarexActionsForeignLiveFrames
			});
			WriteQualarexActionsReport(false, null);
		}

		private void OnQualarexActionsProbeExiting(object? sender, EventArgs args) => RestoreQualarexActionsSettings();

		/// <summary>
		/// Runs its body only once: before initialization nothing has been saved yet, and
		/// afterwards the restored flag blocks repeat calls.
		/// </summary>
		private void RestoreQualarexActionsSettings()
		{
			if (!_qualarexActionsInitialized || _qualarexActionsRestored)
				return;
			_qualarexActionsRestored = true;
			PerformanceSettings.CompanionCloth = _qualarexActionsOriginalSetting;
			if (_characterModelManager != null) _characterModelManager.ClothWindVelocity = _qualarexActionsOriginalWind;
			_qualarexDefaultCaptureSnapshotsOnDraw = false;
			Game.Exiting -= OnQualarexActionsProbeExiting;
		}
		/// <summary>
		/// Only the first call does anything. Settings are restored before the report is written,
		/// so the final report shows restoredSettings = true. A failure while writing the report is
		/// logged, and the exit still happens when it is requested.
		/// </summary>
		private void FinishQualarexActionsProbe(string? error)
		{
			if (_qualarexActionsComplete) return;
			_qualarexActionsComplete = true; RestoreQualarexActionsSettings(); _qualarexCaptureFinished = true; _qualarexDefaultCaptured = true;
			try { WriteQualarexActionsReport(true, error); }
			catch (Exception ex) { LogFile.Write("[QualarexActionsTest] Report failed: " + ex.Message); }
			LogFile.Write("[QualarexActionsTest] CAPTURE_COMPLETE " + _qualarexActionsFolder + (error == null ? "" : " ERROR " + error));
			if (QualarexLocalPreviewOptions.ExitAfterCapture)
				Game.Exit();
		}

		/// <summary>
		/// Called after each phase and at the end, and each call overwrites the same file. passed
		/// needs a complete run, no error, one entry per defined phase, and every check true. The
		/// number handling option lets non-finite doubles be written as named literals instead of
		/// making the serializer throw.
		/// </summary>
		private void WriteQualarexActionsReport(bool complete, string? error)
		{
			// If the probe never initialized, there is no folder and nothing is written.
			if (_qualarexActionsFolder == null) return;
			var report = new
			{
				version = 1,
				probe = "production-default-actions",
				createdUtc = DateTime.UtcNow,
				complete,
				error,
				passed = complete && error == null && _qualarexActionsPhases.Count == QualarexActionPhases.Length && _qualarexActionsChecks.All(v => v),
				localOnly = _networkManager.IsLocalOnly,
				connected = _networkManager.IsConnected,
				restoredCompanionCloth = _qualarexActionsOriginalSetting.ToString(),
				restoredSettings = _qualarexActionsRestored,
				networkClothWind = false,
				durationSeconds = _qualarexActionsClock.Elapsed.TotalSeconds,
				phases = _qualarexActionsPhases,
				shots = _qualarexActionsShots,
				events = _qualarexActionsEvents,
				fidelity = new { renderedFrame = true, solverFrame = true, bufferTransferFrame = true, screenshotFrame = "Scheduled capture frame and following frame; first two bookkeeping frames of each phase. All other frames retained, including slow ones.", completeGameplaySamples = true, slowFramesRetained = true, eventsRecorded = true },
				graphicsDevice = new { adapter = Game.GraphicsDevice.Adapter.Description, width = Game.GraphicsDevice.PresentationParameters.BackBufferWidth, height = Game.GraphicsDevice.PresentationParameters.BackBufferHeight },
				route = "WorldScene.TryDrawLiveQualarexDefault -> CharacterModelManager.DrawLiveQualarex3D",
				methodology = "Private offline Players only; NotifyCompanionAttack/Hurt, shared JumpMotion parameters and Dead status exercise the production state machine. No SetState or pose seeking."
			};
			File.WriteAllText(Path.Combine(_qualarexActionsFolder, "actions-report.json"), JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals }));
		}
		/// <summary>
		/// Later arguments of the same kind replace earlier valid ones. For example,
		/// --qualarex-test-ab=V2 gives v2, --qualarex-test-pose-time=1.5 gives 1.5, and a pose time
		/// of 90 keeps 0.25.
		/// </summary>
		internal static QualarexQaSettings ParseQualarexQaOptions(string[] args)
		{
			bool capture = args.Any(a => string.Equals(a, "--qualarex-test-capture", StringComparison.OrdinalIgnoreCase));
			string? split = null;
			float seconds = 0.25f;
			bool requested = false;

			foreach (string arg in args)
			{
				if (arg.StartsWith("--qualarex-test-ab=", StringComparison.OrdinalIgnoreCase))
				{
					// 19 is the length of "--qualarex-test-ab=". Values other than baseline or v2 are
					// ignored.
					string candidate = arg[19..].ToLowerInvariant();
					if (candidate is "baseline" or "v2")
						split = candidate;
				}
				else if (arg.StartsWith("--qualarex-test-pose-time=", StringComparison.OrdinalIgnoreCase))
				{
					requested = true;
					// 26 is the length of "--qualarex-test-pose-time=". An invalid value still marks
					// the pose as requested but keeps 0.25 s.
					if (float.TryParse(arg[26..], System.Globalization.NumberStyles.Float,
							System.Globalization.CultureInfo.InvariantCulture, out float value)
						&& float.IsFinite(value) && value is >= 0f and <= 60f)
						seconds = value;
				}
			}

			// Capture applies only when --qualarex-test-capture comes with an A/B choice or a pose-time
			// argument.
			return new(split, seconds, capture && (split != null || requested));
		}

		/// <summary>
		/// Keeps only positive finite durations, sorts them, and reports how many were left out. If
		/// nothing remains, every statistic is 0.
		/// </summary>
		internal static object SummarizeQualarexFrameTimes(IReadOnlyList<double> durations)
		{
			double[] sorted = durations.Where(static v => double.IsFinite(v) && v > 0).OrderBy(static v => v).ToArray();

			static double Percentile(double[] values, double fraction)
			{
				if (values.Length == 0)
					return 0;
				// Interpolates linearly between sorted positions. For [10,12,14,16,30] at 0.95,
				// the position is 3.8, so the result is 16 + (30−16)×0.8 = 27.2.
				double position = (values.Length - 1) * fraction;
				int lower = (int)position;
				// The upper index is clamped, so a fraction of 1 or a single value stays in
				// bounds.
				int upper = Math.Min(lower + 1, values.Length - 1);
				return values[lower] + (values[upper] - values[lower]) * (position - lower);
			}

			double total = sorted.Sum();
			return new
			{
				frames = sorted.Length,
				excludedFrames = durations.Count - sorted.Length,
				meanMs = sorted.Length == 0 ? 0 : total / sorted.Length,
				minimumMs = sorted.Length == 0 ? 0 : sorted[0],
				maximumMs = sorted.Length == 0 ? 0 : sorted[^1],
				p50Ms = Percentile(sorted, 0.50),
				p95Ms = Percentile(sorted, 0.95),
				p99Ms = Percentile(sorted, 0.99),
				fps = total > 0 ? 1000.0 * sorted.Length / total : 0,
				percentileMethod = "linear interpolation over sorted positive finite milliseconds"
			};
		}

		/// <summary>
		/// Acts only in an offline fixed-pose QA run that has started and not yet finished, on the
		/// non-default route. The shadow time of day is set before the readiness check.
		/// </summary>
		public void PrepareQualarexLocalPreviewDraw()
		{
			if (QualarexLocalPreviewOptions.DefaultRoute || !_qualarexOffline || !_qualarexQa.FixedPoseEnabled || !_qualarexCaptureStarted || _qualarexCaptureFinished)
				return;

			_characterModelManager?.ShadowSystem.UpdateForTimeOfDay(1, 0.5f);
			if (_characterModelManager?.IsLocalQualarex3DReady != true)
				return;
			if (!_qualarexBenchmarkStartApplied)
				_qualarexBenchmarkStartApplied = _characterModelManager.SetLocalQualarex3DTime(0f);
			if (_qualarexFixedCapturePending)
				_qualarexFixedCaptureApplied = _characterModelManager.SetLocalQualarex3DTime(_qualarexQa.PoseTimeSeconds);
		}

		private bool IsQualarex3DPreview(Player player)
			=> !QualarexLocalPreviewOptions.DefaultRoute && player == _qualarexLocalPreviewPlayer;

		/// <summary>
		/// Builds an offline world scene with a made-up local hero. The stored position and the
		/// pending teleport use the same map and coordinates.
		/// </summary>
		public static WorldScene CreateQualarexLocalPreview(Game1 game)
		{
			game.Window.Title = "PrivoNex - Qualarex (3D real / prueba local)";
			var state = new WorldState { ServerName = "PRUEBA LOCAL SIN CONEXION" };
			state.SetLocalPlayer(new MsgHeroInfo
			{
				UID = 1000001u,
				Name = "Camara local",
				Mesh = 1003,
				HitPoints = 100,
				Mana = 100,
				Level = 1,
				Class = 10
			});
			state.SetLocalPlayerPosition(430, 378, 1002);
			var scene = new WorldScene(game, new NetworkManager(true), state, true)
			{
				_qualarexStartPending = true,
				_pendingServerTeleport = (1002, 430, 378)
			};
			LogFile.Write("[QualarexTest] Offline WorldScene requested: map1002, no socket, no login, no microphone.");
			return scene;
		}

		/// <summary>
		/// Yields the world's players first, then each probe player that exists.
		/// </summary>
		private IEnumerable<Player> EnumeratePlayersForRendering()
		{
			foreach (var player in _worldState.Players) yield return player;
			if (_qualarexLocalPreviewPlayer != null) yield return _qualarexLocalPreviewPlayer;
			if (_qualarexDefaultSecond != null) yield return _qualarexDefaultSecond;
		}

		/// <summary>
		/// Every path returns true, so the command is always handled here. Any bad input shows the
		/// usage line.
		/// </summary>
		private bool HandleQualarexLocalPreviewCommand(string[] parts)
		{
			if (parts.Length > 3)
			{
				_chatManager.AddSystemMessage("yuntest [on|off|idle|walk|run] [dir0-7]. Prueba local, sin cambios en servidor.");
				return true;
			}
			// With no argument, the mode is on. Both on and idle select the Idle animation, so
			// yuntest walk 3 means walk facing direction 3.
			string mode = parts.Length > 1 ? parts[1].ToLowerInvariant() : "on";
			if (mode == "off")
			{
				DisableQualarexLocalPreview();
				_chatManager.AddSystemMessage("Qualarex: prueba local retirada.");
				return true;
			}
			if (mode != "on" && mode != "idle" && mode != "walk" && mode != "run")
			{
				_chatManager.AddSystemMessage("yuntest [on|off|idle|walk|run] [dir0-7]. Prueba local, sin cambios en servidor.");
				return true;
			}
			// If no direction is given, the preview keeps its current facing, or faces southwest
			// if it does not exist yet. A given direction must parse and fall between 0 and 7.
			int direction = _qualarexLocalPreviewPlayer == null ? (int)ConquerAngle.SouthWest : (int)_qualarexLocalPreviewPlayer.Direction;
			if (parts.Length == 3 && (!int.TryParse(parts[2], out direction) || direction < 0 || direction > 7))
			{
				_chatManager.AddSystemMessage("yuntest [on|off|idle|walk|run] [dir0-7]. Prueba local, sin cambios en servidor.");
				return true;
			}
			if (_worldState.LocalPlayer == null || _characterModelManager == null)
			{
				_chatManager.AddSystemMessage("Qualarex: espera a que cargue el mapa.");
				return true;
			}
			EnableQualarexLocalPreview();
			SetQualarexFacing((ConquerAngle)(byte)direction);
			SetQualarexPreviewAnimation(mode == "run" ? QualarexPreviewAnimation.Run : mode == "walk" ? QualarexPreviewAnimation.Walk : QualarexPreviewAnimation.Idle);
			_chatManager.AddSystemMessage($"Qualarex: PRUEBA LOCAL {_qualarexSelectedAnimation}, dir{direction}; yuntest off la retira.");
			return true;
		}
	}
}
