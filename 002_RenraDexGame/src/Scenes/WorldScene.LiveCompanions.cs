/*
 * Runs scripted companion probes and the live Qualarex 3D route inside the world scene. The probes
 * spawn civilian players next to the local player and step them through named stages, with the
 * stage chosen by elapsed time. After drawing, each stage gets a back-buffer PNG and a JSON
 * report. UpdateMaleCompanionProbe (update pass) and CaptureMaleCompanionProbe (after drawing)
 * both derive the stage from _maleProbeSeconds, so they agree on which stage is current.
 * UpdateLiveQualarexInstances keeps _liveQualarexUids matched to the eligible players and feeds
 * the manager their gameplay state each frame, and TryDrawLiveQualarexDefault draws them. The
 * default preview probe can add a second player that paces back and forth diagonally.
 */
#pragma warning disable CS0169
#pragma warning disable CS0649
#pragma warning disable CS0414
using System;
using System.IO;
using System.Collections.Generic;

using System.Runtime;

using System.Threading.Channels;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Core.Models;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Cryptography;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Maps;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.Cloth;
using RenraDex.Game.Rendering.Effects;
using RenraDex.Game.UI;

namespace RenraDex.Game.Scenes;

public partial class WorldScene : Scene
{
    private void UpdateMaleCompanionProbe(GameTime time)
    {
        // The method does nothing unless the probe flag is set and the renderer, model manager and
        // local player all exist.
        if (!_maleProbe || _mapRenderer == null || _characterModelManager == null || _worldState.LocalPlayer == null) return;
        // _maleProbeWait counts from the first eligible frame, loading time included, and limits
        // how long the method waits for models to become ready (180 s for the final probe, 90 s
        // otherwise).
        _maleProbeWait += (float)time.ElapsedGameTime.TotalSeconds;
        // Any failed load, camera, curtain or map check resets the warmup to zero, so the 3-second
        // warmup below must be unbroken time with the world fully shown.
        if (!_deferredLoadingComplete || !_cameraInitialized || _curtainActive || _mapLoader?.IsMapLoaded != true || !IsWorldFullyLoaded) { _maleProbeWarmup = 0; return; }
        _maleProbeWarmup += (float)time.ElapsedGameTime.TotalSeconds;
        if (_maleProbeWarmup < 3) return;
        if (_maleProbePlayers == null)
        {
            // Players spawn only once. The final probe uses four meshes; the other probe uses
            // three entries, and the third repeats 50020 as a separate dummy. UIDs are 2000200 +
            // index and tiles are X = 429 + 2·index, Y = 378, so index 2 gets UID 2000202 at X
            // 433.
            _maleProbePlayers = (_finalCompanionsProbe ? new uint[] { 50010, 50020, 50030, 50040 } : new uint[] { 50020, 50040, 50020 })
                .Select((id, index) => _worldState.SpawnPlayer(new MsgSpawnPlayer { UID = (uint)(2000200 + index), Name = _finalCompanionsProbe ? $"Companion {id}" : index == 2 ? "Lie reloj 2" : id == 50020 ? "Lie" : "Zhen", Mesh = id, X = (ushort)(429 + index * 2), Y = 378, IsCivilian = true, Level = 1, Angle = 7 })).ToArray();
            foreach (var player in _maleProbePlayers) { player.CivilianStateLoaded = true; player.CivilianMasterUID = _worldState.LocalPlayer.UID; player.HitPoints = player.MaxHitPoints = 100; }
            // The cloth mode in effect before the probe is saved so that both the failure exit and
            // the final capture can restore it.
            if (_finalCompanionsProbe) _probeOriginalClothMode = PerformanceSettings.CompanionCloth;
            _maleProbeDirectory = Path.Combine(AppContext.BaseDirectory, "qa", (_finalCompanionsProbe ? "companions-final-" : "male-companions-") + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(_maleProbeDirectory);
        }
        var ready = _finalCompanionsProbe
            ? LiveCompanionProfile.MeshIds.All(id => _characterModelManager.IsFullCompanionReady(id))
            : _characterModelManager.IsMaleCompanionReady(50020) && _characterModelManager.IsMaleCompanionReady(50040);
        // Until the timeout, the method keeps waiting while models load. After the timeout the
        // non-final probe carries on even when not ready, while the final probe records the
        // failure and exits.
        if (!ready && _maleProbeWait < (_finalCompanionsProbe ? 180f : 90f)) return;
        if (_finalCompanionsProbe && !ready)
        {
            // The load snapshot is written to load-failure.json before exiting, so it shows which
            // packages never became ready.
            File.WriteAllText(Path.Combine(_maleProbeDirectory, "load-failure.json"), System.Text.Json.JsonSerializer.Serialize(_characterModelManager.GetMaleCompanionLoadSnapshot()));
            if (_probeOriginalClothMode.HasValue) PerformanceSettings.CompanionCloth = _probeOriginalClothMode.Value;
            RenraDex.Core.LogFile.Write("[CompanionsFinalProbe] FULL_PACKAGE_NOT_READY");
            Game.Exit();
            return;
        }
        // The performance and motion probes take over from here, and the per-stage pose driving
        // below is skipped for them.
        if (CompanionPerformanceProbeEnabled) { UpdateCompanionPerformanceProbe(); return; }
        if (_motionProbe) return;
        _maleProbeSeconds += (float)time.ElapsedGameTime.TotalSeconds;
        // The stage index is the elapsed time divided by the stage length, clamped so the probe
        // holds on the last stage. For example, with 3-second stages and 7.5 s elapsed the stage
        // is 2.
        int stage = Math.Min(ActiveCompanionProbeStages.Length - 1, (int)(_maleProbeSeconds / CompanionProbeStageSeconds));
        string name = ActiveCompanionProbeStages[stage];
        // Final-probe stage names carry a prefix, and the state is the text after the last hyphen,
        // so "Owner2-Attack" gives "Attack".
        string state = _finalCompanionsProbe ? name.Split('-').Last() : name;
        bool isConflict = _correctionProbe && state == "AttackConflict";
        bool isOpposite = _correctionProbe && state == "Turn";
        // In the correction probe a "FaceN" stage encodes a direction: "Face3" gives
        // directionIndex 3, and the state then becomes Idle. Every other stage uses direction 5.
        int directionIndex = _correctionProbe && state.StartsWith("Face", StringComparison.Ordinal)
            ? int.Parse(state[4..]) : 5;
        if (_correctionProbe && state.StartsWith("Face", StringComparison.Ordinal)) state = "Idle";
        // AttackConflict and Turn are played through the ordinary Attack and Run flags, and the
        // isConflict and isOpposite flags keep their special timing.
        if (isConflict) state = "Attack";
        if (isOpposite) state = "Run";
        float elapsed = _maleProbeSeconds - stage * CompanionProbeStageSeconds;
        // This block runs once when a stage begins. It clears the timing lists so that the capture
        // summarizes only frames from this stage.
        if (_maleProbeAppliedStage != stage)
        {
            _maleProbeAppliedStage = stage;
            _maleStageFrameMs.Clear();
            _maleStageDrawMs.Clear();
            if (_finalCompanionsProbe)
            {
                // The owner index is the digit after "Owner": "Owner3-…" gives '3' - '1' = 2.
                // Names without the prefix use index 0.
                int owner = name.StartsWith("Owner", StringComparison.Ordinal) ? name[5] - '1' : 0;
                PerformanceSettings.CompanionCloth = name.StartsWith("PreBaked", StringComparison.Ordinal)
                    ? CompanionClothMode.PrebakedParticipants : CompanionClothMode.OwnerLeader;
                for (int i = 0; i < _maleProbePlayers.Length; i++)
                {
                    var probeCompanion = _maleProbePlayers[i];
                    // Only the owner index is mastered by the local player. The others get the
                    // local UID + 100, so they count as another player's companions for cloth and
                    // alpha rules.
                    probeCompanion.CivilianMasterUID = i == owner ? _worldState.LocalPlayer.UID : _worldState.LocalPlayer.UID + 100;
                    // Attack and hurt notifications are sent once, on stage entry, and not every
                    // frame.
                    if (state == "Attack") probeCompanion.NotifyCompanionAttack(MsgAttack.AttackType.Physical);
                    if (state == "Hurt") probeCompanion.NotifyCompanionHurt(1, true, attackType: MsgAttack.AttackType.Physical);
                }
            }
            // The dummy has an independent identity. These two one-shot transitions
            // verify its own 3D instance without changing adjacent companions.
            if (state == "MeshChange") { _maleProbePlayers[2].Mesh = 50040; _maleProbePlayers[2].Body = 40; }
            if (state == "Despawn") _worldState.DespawnPlayer(_maleProbePlayers[2].UID);
        }
        // In a conflict stage, once 0.35 s have passed, every companion gets a hurt and then an
        // attack. _correctionConflictStage stops this from repeating within the same stage.
        if (isConflict && elapsed >= 0.35f && _correctionConflictStage != stage)
        {
            _correctionConflictStage = stage;
            foreach (var probeCompanion in _maleProbePlayers)
            {
                probeCompanion.NotifyCompanionHurt(1, true, attackType: MsgAttack.AttackType.Physical);
                probeCompanion.NotifyCompanionAttack(MsgAttack.AttackType.Physical);
            }
        }
        // Each frame the companions are pinned in a row at the local player's row, with X offsets
        // of −2, 0, +2 and +4 for indices 0 to 3.
        for (int i = 0; i < _maleProbePlayers.Length; i++)
        {
            var companion = _maleProbePlayers[i];
            float x = _worldState.LocalPlayer.VisualX - 2 + i * 2;
            float y = _worldState.LocalPlayer.VisualY;
            if (isConflict && elapsed >= 0.35f) x += 1;
            // During Turn the direction is 5 until 0.75 s, then 7 until 2 s, then 3. Every other
            // correction stage uses directionIndex.
            if (_correctionProbe) companion.Direction = (ConquerAngle)(byte)(isOpposite
                ? elapsed < 0.75f ? 5 : elapsed < 2f ? 7 : 3 : directionIndex);
            companion.X = (ushort)MathF.Round(x); companion.Y = (ushort)MathF.Round(y);
            // Setting the start, target and jump endpoints all equal to the pinned spot removes
            // any interpolation, so the drawn position is exactly x, y.
            companion.VisualX = companion.StartX = companion.TargetX = companion.JumpStartX = companion.JumpTargetX = x;
            companion.VisualY = companion.StartY = companion.TargetY = companion.JumpStartY = companion.JumpTargetY = y;
            companion.MoveProgress = 0; companion.MoveDuration = 1; companion.JumpDuration = 1;
            // The Jump stage lifts companions by 0.35 tiles. The final probe does this only during
            // the first 0.75 s.
            companion.JumpHeightOffset = state == "Jump" && (!_finalCompanionsProbe || elapsed < 0.75f) ? 0.35f : 0;
            companion.MapID = _worldState.LocalPlayer.MapID;
            companion.IsDead = state == "Death";
            companion.IsAttacking = state == "Attack";
            companion.IsCastingSpell = false;
            // In a conflict stage the hit and jump flags are active only in the 0.35–0.9 s window
            // of the stage.
            companion.IsBeingHit = state == "Hurt" || isConflict && elapsed is >= 0.35f and < 0.9f;
            companion.IsJumping = isConflict && elapsed is >= 0.35f and < 0.9f || state == "Jump" && (!_finalCompanionsProbe || elapsed < 0.75f);
            // The final probe ramps JumpProgress over 0.75 s, so elapsed 0.3 gives 0.4. Other
            // probes hold it at 0.5.
            companion.JumpProgress = _finalCompanionsProbe ? Math.Clamp(elapsed / 0.75f, 0, 1) : 0.5f;
            companion.AttackTimer = companion.HitTimer = 1;
            if (isConflict && companion.IsJumping) companion.JumpHeightOffset = 0.35f;
            companion.IsMoving = state is "Walk" or "Run" || isConflict && elapsed >= 0.35f;
            // A speed of 8 for Run and 5 otherwise falls on either side of the 6.5 threshold in
            // ResolveLiveQualarexState.
            companion.MoveSpeed = state == "Run" ? 8 : 5;
        }
        // In the non-final probe the dummy at index 2 never walks.
        if (!_finalCompanionsProbe) _maleProbePlayers[2].IsMoving = false;
        Game.Window.Title = (_finalCompanionsProbe ? "Four companions probe: " : "Male companion probe: ") + name;
    }
    /// <summary>
    /// Called once per drawn frame with that frame's draw time. It records timings and takes at
    /// most one screenshot per stage.
    /// </summary>
    public void CaptureMaleCompanionProbe(GameTime time, double drawMilliseconds)
    {
        CaptureCompanionLoadProbe(drawMilliseconds);
        if (!_maleProbe || _maleProbeDirectory == null || _maleProbePlayers == null) return;
        if (CompanionPerformanceProbeEnabled) { CaptureCompanionPerformanceProbe(time, drawMilliseconds); return; }
        if (_motionProbe) { CaptureCompanionMotionProbe(time, drawMilliseconds); return; };
        // The stage is computed the same way as in UpdateMaleCompanionProbe, so the screenshot
        // matches the pose that was set up.
        int stage = Math.Min(ActiveCompanionProbeStages.Length - 1, (int)(_maleProbeSeconds / CompanionProbeStageSeconds));
        _maleStageFrameMs.Add(time.ElapsedGameTime.TotalMilliseconds); _maleStageDrawMs.Add(drawMilliseconds);
        string name = ActiveCompanionProbeStages[stage];
        string state = _finalCompanionsProbe ? name.Split('-').Last() : name;
        // This is how far into the stage the screenshot waits: 0.6 s for a conflict, 1 s for Turn,
        // 0.2 s for final Attack or Hurt, 0.4 s for final Jump, and 2 s otherwise.
        float minimum = _correctionProbe && state == "AttackConflict" ? 0.6f
            : _correctionProbe && state == "Turn" ? 1f : (_finalCompanionsProbe && state is "Attack" or "Hurt") ? 0.2f
            : _finalCompanionsProbe && state == "Jump" ? 0.4f : 2f;
        // A stage at or below _maleProbeCaptured has already been saved, so each stage is captured
        // at most once.
        if (stage <= _maleProbeCaptured || _maleProbeSeconds - stage * CompanionProbeStageSeconds < minimum) return;
        var device = Game.GraphicsDevice;
        int width = device.PresentationParameters.BackBufferWidth, height = device.PresentationParameters.BackBufferHeight;
        var pixels = new Color[width * height];
        // The back buffer is read into a Color array, copied into a new texture and saved as a PNG
        // named like "03-Walk.png".
        device.GetBackBufferData(pixels);
        string filename = stage.ToString("D2") + "-" + name + ".png";
        using (var image = new Texture2D(device, width, height)) { using var file = File.Create(Path.Combine(_maleProbeDirectory, filename)); image.SetData(pixels); image.SaveAsPng(file, width, height); }
        // Each capture appends one record with timings, connection state, load data and
        // per-companion pose and route data.
        _maleProbeFrames.Add(new { stage = name, state, frame = filename, remoteFrame = true, worldFullyLoaded = IsWorldFullyLoaded,
            curtainActive = _curtainActive, warmup = _maleProbeWarmup, frameTimeMs = SummarizeQualarexFrameTimes(_maleStageFrameMs),
            drawTimeMs = SummarizeQualarexFrameTimes(_maleStageDrawMs), backBuffer = new { width, height },
            windowActive = Game.IsActive, inactiveSleepMs = Game.InactiveSleepTime.TotalMilliseconds,
            localOnly = _networkManager.IsLocalOnly, connected = _networkManager.IsConnected,
            load = _characterModelManager?.GetMaleCompanionLoadSnapshot(),
            companions = _maleProbePlayers.Select(p => new { p.UID, p.Mesh, master = p.CivilianMasterUID, direction = p.Direction,
                tileX = p.X, tileY = p.Y, visualX = p.VisualX, visualY = p.VisualY, targetX = p.TargetX, targetY = p.TargetY,
                jumpHeightPixels = p.JumpHeightOffset, route = _maleRoute.GetValueOrDefault(p.UID), routeMatchesCurrentRequest = _maleDrawn.Contains(p.UID),
                separateFallbackDrawn = _maleFallbackDrawn.Contains(p.UID), snapshot = _characterModelManager?.GetMaleCompanionSnapshot(p.UID) }).ToArray() });
        // report.json is rewritten in full after every capture, so the file on disk stays complete
        // even if the run stops early.
        File.WriteAllText(Path.Combine(_maleProbeDirectory, "report.json"), System.Text.Json.JsonSerializer.Serialize(_maleProbeFrames, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        _maleProbeCaptured = stage;
        // After the last stage the cloth mode is restored and completion is logged. The game exits
        // only when MALE_COMPANIONS_PROBE_EXIT is "1".
        if (stage == ActiveCompanionProbeStages.Length - 1)
        {
            if (_probeOriginalClothMode.HasValue) PerformanceSettings.CompanionCloth = _probeOriginalClothMode.Value;
            RenraDex.Core.LogFile.Write("[MaleCompanionProbe] CAPTURE_COMPLETE " + _maleProbeDirectory);
            if (Environment.GetEnvironmentVariable("MALE_COMPANIONS_PROBE_EXIT") == "1") Game.Exit();
        }
    }

    /// <summary>
    /// A moving player above 6.5 runs and one at or below it walks, so speed 8 gives Run and 5
    /// gives Walk. A player who is not moving is Idle whatever the speed.
    /// </summary>
    internal static string ResolveLiveQualarexState(bool moving, float speed) => moving ? speed > 6.5f ? "Run" : "Walk" : "Idle";
    /// <summary>
    /// Death counts either IsDead or bit 5 of StatusFlags, and attacking includes spell casting.
    /// The attack and hurt serials are passed as they are.
    /// </summary>
    internal static LiveCompanionState CaptureLiveQualarexGameplayState(Player player)
    {
        return new LiveCompanionState(player.IsMoving, player.MoveSpeed,
            player.IsDead || (player.StatusFlags & (1UL << 5)) != 0, player.IsJumping, player.JumpProgress,
            player.IsAttacking || player.IsCastingSpell, player.IsBeingHit,
            player.CompanionAttackSerial, player.CompanionHurtSerial);
    }
    /// <summary>
    /// This is the Qualarex live route. It applies only when the full companion package and the common
    /// profile are not in use for mesh 50010, and never to the preview player.
    /// </summary>
    private bool IsLiveQualarexCandidate(Player player) =>
        player.Mesh == 50010 && player.IsCivilian && player.TransformationID == 0 && !IsQualarex3DPreview(player)
        && _characterModelManager?.IsFullCompanionReady(50010) != true
        && _characterModelManager?.RequestsCommonCompanionProfile(50010) != true;
    /// <summary>
    /// Drawing needs the player to be a candidate and the manager's live route to be both enabled
    /// and ready.
    /// </summary>
    private bool CanDrawLiveQualarex(Player player) => IsLiveQualarexCandidate(player) && (_characterModelManager?.IsLiveQualarex3DEnabled ?? false) && _characterModelManager.IsLiveQualarex3DReady;
    private void UpdateLiveQualarexInstances(GameTime gameTime)
    {
        // When the live route is off, every tracked instance is torn down at once, and none are
        // kept in the manager.
        if (_characterModelManager?.IsLiveQualarex3DEnabled != true)
        {
            ClearLiveQualarexInstances();
            return;
        }

        // _liveQualarexSeen is rebuilt every frame, so any UID missing from it afterwards has left
        // rendering and is removed below.
        _liveQualarexSeen.Clear();
        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        foreach (var player in EnumeratePlayersForRendering())
        {
            if (!IsLiveQualarexCandidate(player)) continue;
            // A player is skipped only when both map IDs are set and differ. A player with MapID 0
            // is still treated as on the local map.
            if (player.MapID != 0 && _worldState.LocalPlayer is { MapID: > 0 } local && player.MapID != local.MapID)
                continue;

            _liveQualarexSeen.Add(player.UID);
            _liveQualarexUids.Add(player.UID);
            // If a UID now belongs to a different Player object, the manager's observation is
            // reset, so state from the old object does not carry into the new one.
            if (_liveQualarexObservedPlayers.TryGetValue(player.UID, out var observedPlayer) && observedPlayer != player)
                _characterModelManager.ResetLiveQualarexGameplayObservation(player.UID);
            _liveQualarexObservedPlayers[player.UID] = player;
            // Whether cloth is simulated is decided again every frame from the current policy,
            // companion flag and master, so changing settings takes effect without recreating
            // instances.
            _characterModelManager.ConfigureLiveQualarexCloth(player.UID,
                CompanionClothPolicy.ShouldSimulate(PerformanceSettings.CompanionCloth, player.IsCompanion,
                    player.CivilianMasterUID, _worldState.LocalPlayer?.UID ?? 0));
            _characterModelManager.UpdateLiveQualarexGameplay(player.UID, CaptureLiveQualarexGameplayState(player), dt);
        }

        // Removals are gathered first because RemoveLiveQualarexInstance changes _liveQualarexUids while it
        // is being iterated.
        _liveQualarexRemoved.Clear();
        foreach (var uid in _liveQualarexUids)
            if (!_liveQualarexSeen.Contains(uid)) _liveQualarexRemoved.Add(uid);
        foreach (var uid in _liveQualarexRemoved) RemoveLiveQualarexInstance(uid);
    }

    /// <summary>
    /// Drops the manager's 3D instance and both tracking entries for one UID.
    /// </summary>
    private void RemoveLiveQualarexInstance(uint uid)
    {
        _characterModelManager?.RemoveLiveQualarex3D(uid);
        _liveQualarexUids.Remove(uid);
        _liveQualarexObservedPlayers.Remove(uid);
    }
    /// <summary>
    /// Removes every tracked manager instance and then empties all four tracking collections.
    /// </summary>
    private void ClearLiveQualarexInstances()
    {
        foreach (var uid in _liveQualarexUids) _characterModelManager?.RemoveLiveQualarex3D(uid);
        _liveQualarexUids.Clear(); _liveQualarexSeen.Clear(); _liveQualarexRemoved.Clear(); _liveQualarexObservedPlayers.Clear();
    }
    /// <summary>
    /// Returns false when the live route cannot draw this player, so the caller can use another
    /// path.
    /// </summary>
    private bool TryDrawLiveQualarexDefault(Player player)
    {
        if (!CanDrawLiveQualarex(player) || _mapRenderer == null || _characterModelManager == null)
            return false;

        var iso = _mapRenderer.EntityToWorld(player.VisualX, player.VisualY);
        // JumpHeightOffset is in tiles and is scaled by 32 pixels, so 0.35 lifts the model by 11.2
        // px above the measured ground height.
        float jumpHeightPixels = player.JumpHeightOffset * 32f;
        float groundHeight = MeasuredActorHeight(iso);
        // The isometric X and Y are negated, and Y is scaled by DepthScale to become the model's
        // depth axis.
        var position = new Vector3(-iso.X, jumpHeightPixels + groundHeight,
            -iso.Y * SkinnedModelRenderer.DepthScale);
        float rotation = _characterModelManager.GetVisualRotation(player, _lastDeltaTime) + MathF.PI;
        uint localUid = _worldState.LocalPlayer?.UID ?? 0;
        bool otherCompanion = player.IsCompanion && player.CivilianMasterUID != 0 && player.CivilianMasterUID != localUid;
        bool hoveredCompanion = _hoveredCivilian?.UID == player.UID;
        // Companions owned by another player are drawn at 25% opacity unless the pointer is
        // hovering over them.
        float alpha = otherCompanion && !hoveredCompanion ? 0.25f : 1f;
        bool visible = _characterModelManager.DrawLiveQualarex3D(player.UID, position, rotation, _playerModelZoom,
            ResolveLiveQualarexState(player.IsMoving, player.MoveSpeed), alpha);
        // This bookkeeping runs only in the offline default preview. It records which UIDs drew in
        // 3D, their alpha, optional snapshots and draw counts.
        if (visible && _qualarexOffline && QualarexLocalPreviewOptions.DefaultRoute)
        {
            _qualarexDefaultDrawnThisFrame.Add(player.UID);
            _qualarexDefaultDrawAlpha[player.UID] = alpha;
            if (_qualarexDefaultCaptureSnapshotsOnDraw) _qualarexDefaultDrawSnapshots[player.UID] = _characterModelManager.GetLiveQualarex3DSnapshot(player.UID);
            // TryGetValue leaves count at 0 for a new UID, so its first draw stores 1.
            _qualarexDefaultDrawCounts.TryGetValue(player.UID, out int count);
            _qualarexDefaultDrawCounts[player.UID] = count + 1;
            if (player == _qualarexLocalPreviewPlayer) _qualarexLastDrawWas3D = true;
        }
        return visible;
    }
    private void InitializeQualarexDefaultProbe()
    {
        if (!_qualarexOffline || !QualarexLocalPreviewOptions.DefaultRoute || _qualarexLocalPreviewPlayer == null) return;
        _qualarexLocalPreviewPlayer.Name = "Qualarex default - Idle";
        if (QualarexLocalPreviewOptions.Instances && _worldState.LocalPlayer is { } local)
        {
            // A free UID is found by counting down from the preview UID, skipping players that
            // exist and the local UID.
            uint uid = _qualarexLocalPreviewPlayer.UID - 1;
            while (_worldState.GetPlayer(uid) != null || uid == local.UID) uid--;
            _qualarexDefaultSecond = new Player { UID = uid, Name = "Qualarex default - Run", Mesh = 50010,
                Body = 10, IsCivilian = true, CivilianMasterUID = QualarexLocalPreviewOptions.Faded || QualarexLocalPreviewOptions.ClothProbe || QualarexLocalPreviewOptions.ClothOptionsProbe
                    ? (local.UID == uint.MaxValue ? local.UID - 1 : local.UID + 1) : local.UID,
                CivilianStateLoaded = true, HitPoints = 100, MaxHitPoints = 100, MapID = local.MapID,
                Direction = ConquerAngle.East, IsMoving = true, MoveSpeed = 8,
                X = (ushort)(local.X + 3), Y = local.Y, VisualX = local.VisualX + 3, VisualY = local.VisualY };
        }
        // The wait clock starts here, so later waits are timed from when the probe is set up.
        _qualarexDefaultWaitClock.Restart();
        RenraDex.Core.LogFile.Write($"[QualarexDefaultTest] Private production-route instances={(_qualarexDefaultSecond == null ? 1 : 2)}; no shared preview animator.");
    }

    private void UpdateQualarexDefaultProbe(GameTime gameTime)
    {
        // The actions and cloth probes take over the update completely. The default route runs
        // only when none of them is active.
        if (UseQualarexActionsProbe) { UpdateQualarexActionsProbe(gameTime); return; }
        if (QualarexLocalPreviewOptions.ClothOptionsProbe) { UpdateQualarexClothOptionsProbe(gameTime); return; }
        if (QualarexLocalPreviewOptions.ClothProbe) { UpdateQualarexClothProbe(gameTime); return; }
        if (!_qualarexOffline || !QualarexLocalPreviewOptions.DefaultRoute) return;
        _qualarexDefaultSeconds += (float)gameTime.ElapsedGameTime.TotalSeconds;
        _qualarexAnimationResolved = _characterModelManager?.IsLiveQualarex3DReady ?? false;
        if (_qualarexDefaultSecond != null && _worldState.LocalPlayer is { } local)
        {
            // s cycles from 0 to 8 every 10 s. In the first half w runs from 2/√2 to −2/√2 and in
            // the second half back again, so s = 1 gives +0.707 and s = 5 gives −0.707.
            float s = _qualarexDefaultSeconds * 0.8f % 8f;
            bool sw = s < 4f;
            float w = (sw ? 2f - s : s - 6f) / MathF.Sqrt(2f);
            // The same offset is added to X and Y, so the second player walks a diagonal centred 3
            // tiles east of the local player.
            _qualarexDefaultSecond.VisualX = local.VisualX + 3 + w;
            _qualarexDefaultSecond.VisualY = local.VisualY + w;
            // The tile coordinates are clamped so that rounding never wraps outside the ushort
            // range.
            _qualarexDefaultSecond.X = (ushort)Math.Clamp((int)MathF.Round(_qualarexDefaultSecond.VisualX), 0, ushort.MaxValue);
            _qualarexDefaultSecond.Y = (ushort)Math.Clamp((int)MathF.Round(_qualarexDefaultSecond.VisualY), 0, ushort.MaxValue);
            // The player faces East in the first half of the cycle and West in the second.
            _qualarexDefaultSecond.Direction = sw ? ConquerAngle.East : ConquerAngle.West;
            _qualarexDefaultSecond.MapID = local.MapID;
        }
    }
}
