/*
 * Handles minimap travel by turning a confirmed destination into a queue of jumps that are started
 * one at a time. It also starts shop flavor chat bubbles and hit-tests players under a screen
 * point. Most of the file is an offline cloth QA probe that runs in two halves sharing fields: the
 * update half moves two test Qualarex players and advances the stage, and the draw half takes
 * snapshots and timing samples. Stages run Waiting, then for each phase Warmup, StartSnapshot,
 * PrimeMeasurement, Measuring, EndSnapshot and Cooldown. Each phase adds a JSON report entry, and
 * the original cloth settings are restored once when the game exits.
 */
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.AI;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.Cloth;
using RenraDex.Game.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Velopack;
using Velopack.Sources;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RenraDex.Game.Scenes
{
    public partial class WorldScene : Scene
    {
        /// <summary>
        /// Runs when the player confirms minimap travel to _pendingTravelX/_pendingTravelY. It
        /// builds a jump path from the player's truncated tile position, replaces any queued path,
        /// and starts the first jump.
        /// </summary>
        private void OnMinimapTravelConfirmed()
        {
            // Set before any early return, so click-to-move stays suppressed until release even
            // when travel is refused or no path is found.
            _suppressClickToMoveUntilRelease = true;

            if (_worldState.LocalPlayer == null || _movementController == null) return;
            
            // Validate player state
            if (_worldState.LocalPlayer.IsDead || _worldState.LocalPlayer.IsGhost || _worldState.LocalPlayer.IsJumping)
            {
                // A player who died, became a ghost or started jumping between the travel request
                // and its confirmation gets no path at all.
                RenraDex.Game.UI.DebugConsole.Instance.Log("Cannot travel: player state changed");
                return;
            }
            
            // Calculate jump path using Pathfinder
            var pathfinder = new RenraDex.Core.Movement.Pathfinder(_mapLoader?.CurrentMap?.Walkable);
            // The pathfinder works on the current map's walkable data, so a path is only as valid
            // as the map loaded at confirmation time.
            var jumpPath = pathfinder.CalculateJumpPath(
                (int)_worldState.LocalPlayer.X,
                (int)_worldState.LocalPlayer.Y,
                _pendingTravelX,
                _pendingTravelY);
            
            // An empty path is the only failure signal checked here; nothing is queued and
            // _isExecutingJumpPath stays as it was.
            if (jumpPath.Count == 0)
            {
                RenraDex.Game.UI.DebugConsole.Instance.Log($"Minimap travel failed: no valid path to ({_pendingTravelX}, {_pendingTravelY})");
                return;
            }
            
            // Queue all jumps
            _jumpPathQueue.Clear();
            // The whole path is queued at once; ExecuteNextJumpInPath dequeues one entry per call.
            foreach (var jump in jumpPath)
                _jumpPathQueue.Enqueue(jump);
            
            RenraDex.Game.UI.DebugConsole.Instance.Log($"Minimap travel: calculated {jumpPath.Count} jump(s) to ({_pendingTravelX}, {_pendingTravelY})");
            
            // Start executing the jump path
            _isExecutingJumpPath = true;
            // Only the first jump is started here; the remaining entries stay in _jumpPathQueue.
            ExecuteNextJumpInPath();
        }

        /// <summary>
        /// Starts the next queued jump, or ends the path. Any stop other than normal completion
        /// clears the queue, so an interrupted path cannot resume later with stale steps.
        /// </summary>
        private void ExecuteNextJumpInPath()
        {
            // Without a local player or movement controller the path is dropped entirely rather
            // than left pending.
            if (_worldState.LocalPlayer == null || _movementController == null)
            {
                _isExecutingJumpPath = false;
                _jumpPathQueue.Clear();
                return;
            }
            
            // Check if we've completed all jumps
            if (_jumpPathQueue.Count == 0)
            {
                // Normal completion: the queue is already empty, so only the flag needs resetting.
                _isExecutingJumpPath = false;
                RenraDex.Game.UI.DebugConsole.Instance.Log("Minimap travel: completed all jumps");
                return;
            }
            
            // Check for interruption conditions
            if (_worldState.LocalPlayer.IsDead || _worldState.LocalPlayer.IsGhost)
            {
                _isExecutingJumpPath = false;
                _jumpPathQueue.Clear();
                RenraDex.Game.UI.DebugConsole.Instance.Log("Minimap travel cancelled: player died or became ghost");
                return;
            }
            
            // Get the next jump destination
            var (targetX, targetY) = _jumpPathQueue.Dequeue();
            
            // Calculate duration for this specific jump
            float distance = MathF.Sqrt(
                (targetX - _worldState.LocalPlayer.X) * (targetX - _worldState.LocalPlayer.X) +
                (targetY - _worldState.LocalPlayer.Y) * (targetY - _worldState.LocalPlayer.Y));
            // Jump duration grows linearly with distance between JumpMinDistance and
            // JumpMaxDistance and is clamped outside that range. At or below the minimum distance
            // it is JumpMinDuration; at or past the maximum it is JumpMinDuration + 0.5; exactly
            // halfway it is JumpMinDuration + 0.25.
            float norm = (distance - JumpMinDistance) / (JumpMaxDistance - JumpMinDistance);
            float clampedNorm = Math.Clamp(norm, 0f, 1f);
            float scaledDuration = JumpMinDuration + clampedNorm * 0.5f;
            
            // The jump starts from the player's current truncated position, not from the previous
            // queue entry, so any drift since the path was planned is absorbed here.
            if (_movementController.DirectJumpTo(
                (int)_worldState.LocalPlayer.X,
                (int)_worldState.LocalPlayer.Y,
                targetX,
                targetY,
                _worldState.LocalPlayer.UID,
                scaledDuration))
            {
                RenraDex.Game.UI.DebugConsole.Instance.Log($"Minimap travel: jumping to ({targetX}, {targetY}), {_jumpPathQueue.Count} jump(s) remaining");
            }
            else
            {
                // If the movement controller refuses a jump, the rest of the path is abandoned
                // because later steps assume this one landed.
                _isExecutingJumpPath = false;
                _jumpPathQueue.Clear();
                RenraDex.Game.UI.DebugConsole.Instance.Log($"Minimap travel failed: cannot jump to ({targetX}, {targetY})");
            }
        }

        /// <summary>
        /// Shows a shop-open flavor bubble for the given NPC through ShopFlavorService; def may be
        /// null and is passed through unchanged.
        /// </summary>
        private void TriggerShopFlavor(
            uint uid,
            uint mesh,
            string name,
            RenraDex.Game.AI.ShopFlavorService.ShopArchetype archetype,
            RenraDex.Core.Models.Items.ShopDefinition def = null)
        {
            // Without a chat bubble display there is nowhere to show the text, so the call does
            // nothing.
            if (_chatBubbleDisplay == null) return;

            // The font size follows the render scale, so a scale of 1.5 asks for a 21-point font.
            var font = Game.CinzelFontSystem.GetFont(14f * PerformanceSettings.RenderScaleFloat);

            RenraDex.Game.AI.ShopFlavorService.TriggerShopOpen(
                _worldState,
                _chatBubbleDisplay,
                font,
                uid,
                mesh,
                name,
                archetype,
                def);
        }

        /// <summary>
        /// Returns the player whose fixed screen hitbox contains the point, or null. Overlaps
        /// resolve to the player with the largest VisualY, and the first one found wins a tie.
        /// </summary>
        private Player HitTestPlayerAtScreen(int screenX, int screenY)
        {
            if (_mapRenderer == null || _worldState == null)
                return null;

            Player best = null;
            float bestDepth = float.MinValue;

            foreach (var player in _worldState.Players)
            {
                // Uses the interpolated VisualX/VisualY rather than the tile X/Y, so clicks match
                // where the sprite is drawn mid-move.
                Vector2 worldPos = _mapRenderer.EntityToWorld(player.VisualX, player.VisualY);
                Vector2 screenPos = _mapRenderer.WorldToScreen(worldPos);

                // The box is 50 px wide centred on the anchor and extends 110 px above to 10 px
                // below it. For an anchor at (410, 380) it spans x 385..434 and y 270..389, so a
                // click at (400, 300) hits.
                Rectangle hitbox = new Rectangle(
                    (int)screenPos.X - 25,
                    (int)screenPos.Y - 110,
                    50,
                    120);

                if (hitbox.Contains(screenX, screenY))
                {
                    // Strictly greater, so an equal VisualY keeps the earlier player in the
                    // Players order.
                    if (player.VisualY > bestDepth)
                    {
                        best = player;
                        bestDepth = player.VisualY;
                    }
                }
            }

            return best;
        }
        /// <summary>
        /// Update half of the cloth probe. It runs only offline with the ClothProbe option and
        /// until the stage reaches Complete. Any exception ends the probe with the message instead
        /// of propagating into the game loop.
        /// </summary>
        private void UpdateQualarexClothProbe(GameTime gameTime)
        {
            if (!_qualarexOffline || !QualarexLocalPreviewOptions.ClothProbe || _qualarexClothStage == ClothProbeStage.Complete) return;
            try
            {
                if (!_qualarexClothInitialized)
                {
                    // The probe waits without initialising until both test players and the model
                    // manager exist. The original settings are saved only once, guarded by
                    // _qualarexClothInitialized.
                    if (_qualarexLocalPreviewPlayer == null || _qualarexDefaultSecond == null || _characterModelManager == null) return;
                    // Set first so the settings captured below are read only once, before the
                    // probe changes them.
                    _qualarexClothInitialized = true;
                    _qualarexClothOriginalSetting = PerformanceSettings.CompanionCloth;
                    _qualarexClothOriginalWind = _characterModelManager.ClothWindVelocity;
                    // The probe starts in PreBaked with no wind; each phase then sets its own mode
                    // in BeginQualarexClothPhase.
                    PerformanceSettings.CompanionCloth = CompanionClothMode.PreBaked;
                    _characterModelManager.ClothWindVelocity = Vector3.Zero;
                    _qualarexClothOwnOrigin = new Vector2(_qualarexLocalPreviewPlayer.VisualX, _qualarexLocalPreviewPlayer.VisualY);
                    _qualarexClothOtherOrigin = new Vector2(_qualarexDefaultSecond.VisualX, _qualarexDefaultSecond.VisualY);
                    // Each run writes into its own folder under qa, named from the UTC start time
                    // to the second.
                    _qualarexClothOutput = Path.Combine(AppContext.BaseDirectory, "qa", "qualarex-cloth-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
                    Directory.CreateDirectory(_qualarexClothOutput);
                    // Hooks game exit so the saved cloth mode and wind are put back even if the
                    // probe never finishes.
                    Game.Exiting += OnQualarexClothProbeExiting;
                    // The probe clock measures the whole run; the stage clock is restarted at
                    // every stage change and drives all timeouts.
                    _qualarexClothProbeClock.Restart();
                    _qualarexClothStageClock.Restart();
                    _qualarexDefaultCaptured = true;
                    _qualarexDefaultCaptureSnapshotsOnDraw = false;
                    LogFile.Write("[QualarexClothTest] Started private own/other production-route probe: " + _qualarexClothOutput);
                }
                // Checked on every update, because the test players can be removed after
                // initialisation.
                if (_qualarexLocalPreviewPlayer == null || _qualarexDefaultSecond == null || _worldState.LocalPlayer == null) { FinishQualarexClothProbe("Private QA players disappeared."); return; }
                var controlledPlayer = _worldState.LocalPlayer;
                // Rebound each frame so the first Qualarex stays the controlled player's companion
                // even if LocalPlayer changes.
                _qualarexLocalPreviewPlayer.CivilianMasterUID = controlledPlayer.UID;
                // The second Qualarex's master UID must differ from the controlled player's UID so it
                // counts as someone else's companion. Adding one would wrap to 0 at uint.MaxValue,
                // so that case steps down instead.
                _qualarexDefaultSecond.CivilianMasterUID = controlledPlayer.UID == uint.MaxValue ? controlledPlayer.UID - 1 : controlledPlayer.UID + 1;
                // Both test players follow the controlled player's map, so a map change keeps them
                // in the same world.
                _qualarexLocalPreviewPlayer.MapID = controlledPlayer.MapID;
                _qualarexDefaultSecond.MapID = controlledPlayer.MapID;
                _qualarexAnimationResolved = _characterModelManager?.IsLiveQualarex3DReady ?? false;

                if (_qualarexClothStage == ClothProbeStage.Waiting)
                {
                    // Phases start only once the world and the live 3D Qualarex are both ready;
                    // the 60-second limit counts from initialisation.
                    if (IsWorldFullyLoaded && _qualarexAnimationResolved) BeginQualarexClothPhase();
                    else if (_qualarexClothStageClock.Elapsed.TotalSeconds >= 60) FinishQualarexClothProbe("World/model did not load within 60 seconds.");
                    return;
                }
                if (_qualarexClothStage == ClothProbeStage.Cooldown)
                {
                    _qualarexClothTransitionFrames++;
                    // Cooldown waits QualarexQaWarmupSeconds on the stage clock. It is restarted
                    // when a phase is captured, so each phase starts only after that pause.
                    if (_qualarexClothStageClock.Elapsed.TotalSeconds >= QualarexQaWarmupSeconds) BeginQualarexClothPhase();
                    return;
                }
                // Motion time runs in every stage from Warmup to EndSnapshot. Measured time grows
                // only while Measuring, so motions keyed on it hold their starting pose through
                // warmup.
                _qualarexClothMotionSeconds += gameTime.ElapsedGameTime.TotalSeconds;
                if (_qualarexClothStage == ClothProbeStage.Measuring) _qualarexClothMeasuredSeconds += gameTime.ElapsedGameTime.TotalSeconds;
                ApplyQualarexClothMotion();
                // The start snapshot is taken on the next draw, where CaptureQualarexClothProbe
                // consumes it.
                if (_qualarexClothStage == ClothProbeStage.Warmup && _qualarexClothStageClock.Elapsed.TotalSeconds >= QualarexClothWarmupSeconds)
                {
                    // The update half only requests the snapshot; the draw half collects it, so
                    // snapshots come from a frame that was actually drawn.
                    _qualarexClothStage = ClothProbeStage.StartSnapshot;
                    _qualarexDefaultDrawSnapshots.Clear();
                    _qualarexDefaultCaptureSnapshotsOnDraw = true;
                }
            }
            catch (Exception exception) { FinishQualarexClothProbe("Update failed: " + exception.Message); }
        }

        /// <summary>
        /// Advances to the next phase and resets all per-phase counters and samples. Once the index
        /// passes the last phase, the probe finishes with a null reason.
        /// </summary>
        private void BeginQualarexClothPhase()
        {
            if (++_qualarexClothPhaseIndex >= QualarexClothPhases.Length) { FinishQualarexClothProbe(null); return; }
            var phase = QualarexClothPhases[_qualarexClothPhaseIndex];
            PerformanceSettings.CompanionCloth = phase.Setting;
            // Wind is cleared at phase start; WindImpulse phases turn it on later in
            // ApplyQualarexClothMotion.
            _characterModelManager.ClothWindVelocity = Vector3.Zero;
            // Removing the live instances makes phases flagged ResetInstances start from fresh
            // cloth state rather than the previous phase's.
            if (phase.ResetInstances) { RemoveLiveQualarexInstance(_qualarexLocalPreviewPlayer.UID); RemoveLiveQualarexInstance(_qualarexDefaultSecond.UID); }
            _qualarexClothMotionSeconds = 0;
            _qualarexClothMeasuredSeconds = 0;
            _qualarexClothFrames.Clear(); _qualarexClothDraws.Clear(); _qualarexClothSolverTimes.Clear(); _qualarexClothTransferTimes.Clear();
            // Missed draws, live-frame counts and transition frames are per phase; leaving them
            // would fail the proof of every later phase.
            _qualarexClothMissingDraws = _qualarexClothOwnLiveFrames = _qualarexClothOtherLiveFrames = _qualarexClothTransitionFrames = 0;
            _qualarexClothStage = ClothProbeStage.Warmup;
            _qualarexClothStageClock.Restart();
            _qualarexDefaultCaptureSnapshotsOnDraw = false;
            _qualarexDefaultDrawSnapshots.Clear();
            _qualarexLocalPreviewPlayer.Name = "Qualarex propia - " + phase.Name;
            _qualarexDefaultSecond.Name = "Qualarex ajena - PreBaked";
            // The motion is applied at once, so the first warmup frame already shows the phase's
            // pose.
            ApplyQualarexClothMotion();
            LogFile.Write("[QualarexClothTest] PHASE " + phase.Name);
        }

        /// <summary>
        /// Places both test players for the current phase from the origins saved at initialisation
        /// and picks the preview animation. For WindImpulse phases it sets wind once 0.5 measured
        /// seconds have passed.
        /// </summary>
        private void ApplyQualarexClothMotion()
        {
            var phase = QualarexClothPhases[_qualarexClothPhaseIndex];
            float elapsed = (float)_qualarexClothMotionSeconds;
            float measured = (float)_qualarexClothMeasuredSeconds;
            var delta = Vector2.Zero;
            bool moving = phase.Motion is "Walk" or "Run";
            float speed = phase.Motion == "Run" ? 8f : moving ? 5f : 0f;
            var direction = ConquerAngle.SouthWest;
            if (moving)
            {
                // Walk and Run move diagonally toward negative X and Y, stopping after 4.1 seconds
                // of motion time. For Run: 4.1 × 8 × 0.1 = 3.28, divided by √2 gives about 2.32 on
                // each axis. For Walk the cap is about 1.45 per axis.
                float distance = Math.Min(elapsed, 4.1f) * speed * 0.1f / MathF.Sqrt(2f);
                delta = new Vector2(-distance, -distance);
            }
            else if (phase.Motion == "TurnsAndStop")
            {
                // TurnsAndStop is keyed on measured time, so it starts only when measurement
                // begins.
                float overallElapsed = measured;
                moving = overallElapsed < 1.8f;
                speed = moving ? 8f : 0f;
                // Three legs of 0.9 s each: left at 0.8 per second facing SouthWest, reaching
                // -0.72; then up facing South, reaching -0.72 on Y; then a stop facing SouthEast.
                // The legs meet at the same points, so the path has no jumps.
                if (overallElapsed < 0.9f) { delta = new Vector2(-overallElapsed * 0.8f, 0f); direction = ConquerAngle.SouthWest; }
                else if (overallElapsed < 1.8f) { delta = new Vector2(-0.72f, -(overallElapsed - 0.9f) * 0.8f); direction = ConquerAngle.South; }
                else { delta = new Vector2(-0.72f, -0.72f); direction = ConquerAngle.SouthEast; }
            }
            else if (phase.Motion == "TeleportAndReturn" && measured >= 0.6f && measured < 1.8f)
            {
                // Holds a 6-unit X offset from 0.6 to 1.8 measured seconds, then snaps back to the
                // origin, giving two abrupt moves within the window.
                delta = new Vector2(6, 0);
            }
            var ownPosition = _qualarexClothOwnOrigin + delta;
            SetQualarexClothProbePlayer(_qualarexLocalPreviewPlayer, ownPosition, moving, speed, direction);
            bool arrivalMotion = phase.Motion is "Walk" or "Run";
            // The other Qualarex copies the movement only in Walk and Run. In every other phase it
            // stays idle at its origin, facing SouthEast.
            var othersPosition = _qualarexClothOtherOrigin + (arrivalMotion ? delta : Vector2.Zero);
            SetQualarexClothProbePlayer(_qualarexDefaultSecond, othersPosition, arrivalMotion, arrivalMotion ? speed : 0,
                arrivalMotion ? direction : ConquerAngle.SouthEast);
            // Speed above 6.5 selects Run, so Run (8) and TurnsAndStop's moving legs (8) use Run,
            // and Walk (5) uses Walk.
            _qualarexSelectedAnimation = moving ? (speed > 6.5f ? QualarexPreviewAnimation.Run : QualarexPreviewAnimation.Walk) : QualarexPreviewAnimation.Idle;
            _characterModelManager.ClothWindVelocity = phase.Motion == "WindImpulse" && measured >= 0.5f ? new Vector3(3, 0, 1) : Vector3.Zero;
        }

        /// <summary>
        /// Sets the smooth visual position and the tile position together. Tiles are rounded and
        /// clamped to the ushort range, so -0.4 becomes 0 and 70000.0 becomes 65535.
        /// </summary>
        private static void SetQualarexClothProbePlayer(Player player, Vector2 position, bool moving, float speed, ConquerAngle direction)
        {
            player.VisualX = position.X; player.VisualY = position.Y;
            player.X = (ushort)Math.Clamp((int)MathF.Round(position.X), 0, ushort.MaxValue);
            player.Y = (ushort)Math.Clamp((int)MathF.Round(position.Y), 0, ushort.MaxValue);
            player.IsMoving = moving; player.MoveSpeed = speed; player.Direction = direction;
        }

        /// <summary>
        /// Draw half of the cloth probe, called with the CPU time of the scene draw. It moves
        /// through the snapshot and measuring stages and, at EndSnapshot, validates the phase and
        /// appends a report entry.
        /// </summary>
        private void CaptureQualarexClothProbe(GameTime gameTime, double sceneDrawCpuMs)
        {
            if (!_qualarexOffline || !QualarexLocalPreviewOptions.ClothProbe || !_qualarexClothInitialized || _qualarexClothStage == ClothProbeStage.Complete) return;
            try
            {
                if (_qualarexLocalPreviewPlayer == null || _qualarexDefaultSecond == null)
                { FinishQualarexClothProbe("Private QA players disappeared before draw."); return; }
                if (_qualarexClothStage == ClothProbeStage.StartSnapshot)
                {
                    // Reads the snapshots that were requested at the end of warmup and drawn
                    // during this frame.
                    _qualarexClothStartOwn = ReadQualarexClothDrawSnapshot(_qualarexLocalPreviewPlayer);
                    _qualarexClothStartOther = ReadQualarexClothDrawSnapshot(_qualarexDefaultSecond);
                    _qualarexDefaultCaptureSnapshotsOnDraw = false;
                    _qualarexClothStage = ClothProbeStage.PrimeMeasurement;
                    _qualarexClothTransitionFrames++;
                    return;
                }

                // One full frame passes between the start snapshot and measurement, so the
                // snapshot frame's cost is left out of the samples.
                if (_qualarexClothStage == ClothProbeStage.PrimeMeasurement)
                {
                    _qualarexClothStage = ClothProbeStage.Measuring;
                    _qualarexClothMeasuredSeconds = 0;
                    _qualarexClothStageClock.Restart();
                    _qualarexClothTransitionFrames++;
                    return;
                }

                if (_qualarexClothStage == ClothProbeStage.Measuring)
                {
                    // One sample per drawn frame; the fixed window keeps every frame regardless of
                    // duration.
                    _qualarexClothFrames.Add(gameTime.ElapsedGameTime.TotalMilliseconds);
                    _qualarexClothDraws.Add(sceneDrawCpuMs);
                    bool ownDrawn = _qualarexDefaultDrawnThisFrame.Contains(_qualarexLocalPreviewPlayer.UID);
                    bool otherDrawn = _qualarexDefaultDrawnThisFrame.Contains(_qualarexDefaultSecond.UID);
                    if (!ownDrawn || !otherDrawn) _qualarexClothMissingDraws++;
                    // Own live cloth is counted only when the own Qualarex was also drawn this
                    // frame.
                    bool ownLive = _characterModelManager.TryGetLiveQualarexClothTimings(_qualarexLocalPreviewPlayer.UID, out double solver, out double transfer);
                    if (ownLive && ownDrawn) _qualarexClothOwnLiveFrames++;
                    if (_characterModelManager.TryGetLiveQualarexClothTimings(_qualarexDefaultSecond.UID, out _, out _) && otherDrawn) _qualarexClothOtherLiveFrames++;
                    bool credited = ownLive && ownDrawn;
                    // A zero is recorded on frames without credited live cloth. This keeps the
                    // solver and transfer lists the same length as the frame list.
                    _qualarexClothSolverTimes.Add(credited ? solver : 0);
                    _qualarexClothTransferTimes.Add(credited ? transfer : 0);
                    // The window is measured on the stage clock against the phase's Seconds, and
                    // the clock is stopped so the reported seconds exclude the end snapshot.
                    if (_qualarexClothStageClock.Elapsed.TotalSeconds >= QualarexClothPhases[_qualarexClothPhaseIndex].Seconds)
                    {
                        _qualarexClothStageClock.Stop();
                        _qualarexClothStage = ClothProbeStage.EndSnapshot;
                        _qualarexDefaultDrawSnapshots.Clear();
                        _qualarexDefaultCaptureSnapshotsOnDraw = true;
                    }
                    return;
                }

                if (_qualarexClothStage != ClothProbeStage.EndSnapshot) return;
                var phase = QualarexClothPhases[_qualarexClothPhaseIndex];
                var endOwn = ReadQualarexClothDrawSnapshot(_qualarexLocalPreviewPlayer);
                var endOther = ReadQualarexClothDrawSnapshot(_qualarexDefaultSecond);
                _qualarexDefaultCaptureSnapshotsOnDraw = false;
                bool live = phase.Setting == CompanionClothMode.Automatic;
                bool ownProof = ValidateQualarexClothProof(endOwn, live);
                bool otherProof = ValidateQualarexClothProof(endOther, false);
                // Counts cloth resets between the start and end snapshots. If either count is
                // missing, the difference is NaN and the teleport check below fails.
                double startResetCount = ClothProbeNumber(ClothProbeChild(endOwn, "cloth"), "resets") - ClothProbeNumber(ClothProbeChild(_qualarexClothStartOwn, "cloth"), "resets");
                // Only TeleportAndReturn phases need two or more resets; every other phase passes
                // this check.
                bool teleportBarrier = phase.Motion != "TeleportAndReturn" || startResetCount >= 2;
                // A phase counts as proven only if every measured frame drew both Yuns and the
                // other Qualarex never ran live cloth. In an Automatic phase, every frame must also
                // have credited live cloth to the own Qualarex. A phase with zero samples always fails.
                bool proven = ownProof && otherProof && teleportBarrier && _qualarexClothMissingDraws == 0 && _qualarexClothOtherLiveFrames == 0
                    && _qualarexClothFrames.Count > 0 && (!live || _qualarexClothOwnLiveFrames == _qualarexClothFrames.Count);
                string image = null;
                // PNG export is timed on its own, after sampling ended, so it never enters the
                // frame samples.
                long exportStarted = Stopwatch.GetTimestamp();
                // The screenshot is written only with the Capture option; otherwise image stays
                // null in the report.
                if (QualarexLocalPreviewOptions.Capture) { image = phase.Name + ".png"; SaveQualarexClothPng(Path.Combine(_qualarexClothOutput, image)); }
                double exportMs = Stopwatch.GetElapsedTime(exportStarted).TotalMilliseconds;
                _qualarexClothChecks.Add(proven);
                // The anonymous object is serialised as-is into the report, so its property names
                // are the report's field names.
                _qualarexClothReports.Add(new
                {
                    name = phase.Name, index = _qualarexClothPhaseIndex, setting = phase.Setting.ToString(), motion = phase.Motion,
                    live, ownProof, otherProof, teleportBarrier, resetCount = startResetCount, proven, image,
                    seconds = _qualarexClothStageClock.Elapsed.TotalSeconds, measuredSeconds = _qualarexClothMeasuredSeconds,
                    warmupSeconds = QualarexClothWarmupSeconds, samplesAreFullVisiblePhase = _qualarexClothPhaseIndex < 6,
                    layout = new { ownOrigin = new { x = _qualarexClothOwnOrigin.X, y = _qualarexClothOwnOrigin.Y },
                        otherOrigin = new { x = _qualarexClothOtherOrigin.X, y = _qualarexClothOtherOrigin.Y }, effectiveZoom = _mapRenderer?.EffectiveZoom },
                    own = new { uid = _qualarexLocalPreviewPlayer.UID, master = _qualarexLocalPreviewPlayer.CivilianMasterUID, companion = _qualarexLocalPreviewPlayer.IsCompanion,
                        x = _qualarexLocalPreviewPlayer.VisualX, y = _qualarexLocalPreviewPlayer.VisualY, direction = _qualarexLocalPreviewPlayer.Direction,
                        animation = ResolveLiveQualarexState(_qualarexLocalPreviewPlayer.IsMoving, _qualarexLocalPreviewPlayer.MoveSpeed),
                        alpha = _qualarexDefaultDrawAlpha.GetValueOrDefault(_qualarexLocalPreviewPlayer.UID), start = _qualarexClothStartOwn, end = endOwn },
                    other = new { uid = _qualarexDefaultSecond.UID, master = _qualarexDefaultSecond.CivilianMasterUID, companion = _qualarexDefaultSecond.IsCompanion,
                        alpha = _qualarexDefaultDrawAlpha.GetValueOrDefault(_qualarexDefaultSecond.UID), start = _qualarexClothStartOther, end = endOther },
                    wind = new { x = _characterModelManager.ClothWindVelocity.X, y = _characterModelManager.ClothWindVelocity.Y, z = _characterModelManager.ClothWindVelocity.Z },
                    fps = _qualarexClothFrames.Sum() > 0 ? 1000.0 * _qualarexClothFrames.Count / _qualarexClothFrames.Sum() : 0,
                    frame = SummarizeQualarexClothSamples(_qualarexClothFrames),
                    draw = SummarizeQualarexClothSamples(_qualarexClothDraws),
                    solver = SummarizeQualarexClothSamples(_qualarexClothSolverTimes),
                    transfer = SummarizeQualarexClothSamples(_qualarexClothTransferTimes),
                    exactFrameMs = _qualarexClothFrames.ToArray(), exactDrawMs = _qualarexClothDraws.ToArray(),
                    exactSolverMs = _qualarexClothSolverTimes.ToArray(), exactTransferMs = _qualarexClothTransferTimes.ToArray(),
                    ownLiveFrames = _qualarexClothOwnLiveFrames, otherLiveFrames = _qualarexClothOtherLiveFrames,
                    missingDrawFrames = _qualarexClothMissingDraws,
                    fixedSampling = new { pngExportMs = exportMs, fixedWindow = true, warmupExcluded = true, transitionFrames = _qualarexClothTransitionFrames,
                        transitionFramesIncluded = false, snapshotStagesExcluded = true, pngExportExcluded = true, slowFrameCutoff = false,
                        criterion = "All frames in a fixed wall-clock measurement window are retained. Snapshot/PNG/transition stages are separately scheduled, never selected by frame duration." }
                });
                // The report is rewritten after every phase, so results so far are kept if a later
                // phase fails.
                WriteQualarexClothProbeReport(false, null);
                LogFile.Write($"[QualarexClothTest] Captured {phase.Name}; proof={proven}; samples={_qualarexClothFrames.Count}");
                // Cooldown's stage clock starts here and gates the next BeginQualarexClothPhase.
                _qualarexClothStage = ClothProbeStage.Cooldown;
                _qualarexClothStageClock.Restart();
            }
            catch (Exception exception) { FinishQualarexClothProbe("Capture failed: " + exception.Message); }
        }

        /// <summary>
        /// Uses the snapshot recorded during draw only if the player was also drawn this frame.
        /// Otherwise it returns a stub marked drawn = false. The stub lacks matricesFinite, so it
        /// never passes ValidateQualarexClothProof.
        /// </summary>
        private JsonElement ReadQualarexClothDrawSnapshot(Player player)
        {
            return JsonSerializer.SerializeToElement(_qualarexDefaultDrawnThisFrame.Contains(player.UID) && _qualarexDefaultDrawSnapshots.TryGetValue(player.UID, out var snapshot)
                ? snapshot : new { uid = player.UID, drawn = false, ready3D = true });
        }

        /// <summary>
        /// Checks a draw snapshot for sound skinning, then one of two cloth rules. Non-live
        /// snapshots need clothRequested to be explicitly false and exactly 9 loaded tracks in
        /// vertexCache. Live snapshots need RealTime cloth within the given limits and
        /// cachedAnimationSamplesUsed to be explicitly false.
        /// </summary>
        private static bool ValidateQualarexClothProof(JsonElement snapshot, bool live)
        {
            // A missing boneCount reads as NaN; NaN < 1 is false, so this test alone does not
            // reject it. The finiteness checks must do that instead.
            if (!ClothProbeTrue(snapshot, "ready3D") || !ClothProbeTrue(snapshot, "matricesFinite") ||
                !double.IsFinite(ClothProbeNumber(snapshot, "skinMatrixChecksum")) || ClothProbeNumber(snapshot, "boneCount") < 1) return false;
            bool requested = ClothProbeTrue(snapshot, "clothRequested");
            if (!live)
                return !requested && ClothProbeChild(snapshot, "clothRequested").ValueKind == JsonValueKind.False &&
                    ClothProbeNumber(ClothProbeChild(snapshot, "vertexCache"), "loadedTracks") == 9;
            var cloth = ClothProbeChild(snapshot, "cloth");
            // A missing maxStretchRatio reads as NaN, which fails the <= 3.5 test, so the stretch
            // limit also requires the value to be present.
            return requested && ClothProbeString(cloth, "mode") == "RealTime" && ClothProbeNumber(cloth, "particles") >= 2000 &&
                ClothProbeNumber(cloth, "simulationSteps") > 0 && !ClothProbeTrue(cloth, "cachedAnimationSamplesUsed") &&
                cloth.TryGetProperty("cachedAnimationSamplesUsed", out var cache) && cache.ValueKind == JsonValueKind.False &&
                ClothProbeNumber(cloth, "maxStretchRatio") <= 3.5 && double.IsFinite(ClothProbeNumber(cloth, "maxPenetration"));
        }

        /// <summary>
        /// Non-object input or a missing property gives default (Undefined). Chained lookups
        /// therefore fall through to NaN, null or false instead of throwing.
        /// </summary>
        private static JsonElement ClothProbeChild(JsonElement item, string name) => item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var child) ? child : default;
        private static bool ClothProbeTrue(JsonElement item, string name) => ClothProbeChild(item, name).ValueKind == JsonValueKind.True;
        private static string ClothProbeString(JsonElement item, string name) => ClothProbeChild(item, name) is { ValueKind: JsonValueKind.String } child ? child.GetString() : null;
        private static double ClothProbeNumber(JsonElement item, string name) => ClothProbeChild(item, name) is { ValueKind: JsonValueKind.Number } child && child.TryGetDouble(out var value) ? value : double.NaN;

        /// <summary>
        /// Summarises timing samples after dropping negative and non-finite values. count still
        /// reports the full input and excludedCount the dropped ones; zeros stay in.
        /// </summary>
        private static object SummarizeQualarexClothSamples(IReadOnlyList<double> samples)
        {
            var sorted = samples
                .Where(v => double.IsFinite(v) && v >= 0)
                .OrderBy(v => v)
                .ToArray();
            // Linear interpolation between sorted ranks. For [1, 2, 3, 4, 5] at 0.95, position 3.8
            // gives 4 + (5 - 4) × 0.8 = 4.8.
            double Percentile(double fraction)
            {
                if (sorted.Length == 0) return 0;
                double position = (sorted.Length - 1) * fraction;
                int lower = (int)position;
                int upper = Math.Min(lower + 1, sorted.Length - 1);
                return sorted[lower] + (sorted[upper] - sorted[lower]) * (position - lower);
            }
            double mean = sorted.Length == 0 ? 0 : sorted.Average();
            return new
            {
                count = samples.Count,
                excludedCount = samples.Count - sorted.Length,
                averageMs = mean,
                minimumMs = sorted.Length == 0 ? 0 : sorted[0],
                p50Ms = Percentile(.5),
                p95Ms = Percentile(.95),
                p99Ms = Percentile(.99),
                maximumMs = sorted.Length == 0 ? 0 : sorted[^1],
                cappedAverageFps = mean > 0 ? 1000 / mean : 0,
                method = "linear interpolation; zeros retained; no slow-frame cutoff"
            };
        }

        /// <summary>
        /// Copies the current back buffer into a texture and writes it as PNG at path, replacing an
        /// existing file. The checked size makes an overflowing buffer throw, which the caller's
        /// catch turns into a finished probe.
        /// </summary>
        private void SaveQualarexClothPng(string path)
        {
            var device = Game.GraphicsDevice;
            int width = device.PresentationParameters.BackBufferWidth, height = device.PresentationParameters.BackBufferHeight;
            var colors = new Color[checked(width * height)];
            device.GetBackBufferData(colors);
            using var texture = new Texture2D(device, width, height);
            using var stream = File.Create(path);
            texture.SetData(colors);
            texture.SaveAsPng(stream, width, height);
        }

        private void OnQualarexClothProbeExiting(object sender, EventArgs args) => RestoreQualarexClothProbeSettings();

        /// <summary>
        /// Restores the cloth mode and wind saved at initialisation, at most once and only if the
        /// probe had started. It also unsubscribes from Exiting so the handler does not run again.
        /// </summary>
        private void RestoreQualarexClothProbeSettings()
        {
            if (!_qualarexClothInitialized || _qualarexClothRestored) return;
            _qualarexClothRestored = true;
            PerformanceSettings.CompanionCloth = _qualarexClothOriginalSetting;
            if (_characterModelManager != null) _characterModelManager.ClothWindVelocity = _qualarexClothOriginalWind;
            _qualarexDefaultCaptureSnapshotsOnDraw = false;
            Game.Exiting -= OnQualarexClothProbeExiting;
        }
    }
}
