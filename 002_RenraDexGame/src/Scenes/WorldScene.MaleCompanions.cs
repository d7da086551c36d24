/*
 * Drives the 3D companion models shown for civilian players in the world scene, and closes and
 * reports the cloth capture probe. UpdateMaleCompanions makes two passes over the rendered
 * players. The first asks for models for companions that are owned or near the screen. The second
 * advances each candidate, records a route string per UID and then drops every tracked UID that
 * was not seen this frame. TryDrawMaleCompanion reads that route through CanDrawMaleCompanion, so
 * the update must run before the draw in each frame. ClearMaleCompanions resets all of this shared
 * per-UID state at once.
 */
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Maps;
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;
using FontStashSharp;
using RenraDex.Game.Rendering.Cloth;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using UI = RenraDex.Game.UI;

namespace RenraDex.Game.Scenes;

public partial class WorldScene : Scene
{
    /// <summary>
    /// Ends the probe: it marks the stage Complete, restores the settings, flags the capture as
    /// finished and writes the final report. A null error means the probe succeeded, and only a
    /// non-null error appends " ERROR &lt;text&gt;" to the completion log line.
    /// </summary>
    private void FinishQualarexClothProbe(string error)
    {
        // While the stage stays Complete, further calls return here, so the restore and the report
        // are not repeated.
        if (_qualarexClothStage == ClothProbeStage.Complete) return;
        _qualarexClothStage = ClothProbeStage.Complete;
        RestoreQualarexClothProbeSettings();
        _qualarexCaptureFinished = true;
        _qualarexDefaultCaptured = true;
        // A failed report write is only logged, so the completion line and the optional exit below
        // still run.
        try { WriteQualarexClothProbeReport(true, error); }
        catch (Exception ex) { LogFile.Write($"[QualarexClothTest] Could not write final report: {ex.Message}"); }
        LogFile.Write($"[QualarexClothTest] CAPTURE_COMPLETE {_qualarexClothOutput}{(error == null ? "" : $" ERROR {error}")}");
        if (QualarexLocalPreviewOptions.ExitAfterCapture)
            Game.Exit();
    }

    /// <summary>
    /// Writes nothing when no output folder is set. The passed flag needs a complete run, no error,
    /// exactly one check per phase and every check true. For example, with three phases and checks
    /// [true, true], it is false because the counts differ.
    /// </summary>
    private void WriteQualarexClothProbeReport(bool complete, string error)
    {
        if (_qualarexClothOutput == null) return;
        var report = new
        {
            probeVersion = "production-default-live-cloth",
            generated = DateTime.UtcNow,
            complete,
            error,
            passed = complete && error == null && _qualarexClothChecks.Count == QualarexClothPhases.Length
                && _qualarexClothChecks.All(v => v),
            productionPath = true,
            durationSeconds = _qualarexClothProbeClock.Elapsed.TotalSeconds,
            route = "WorldScene.TryDrawLiveQualarexDefault -> CharacterModelManager.DrawLiveQualarex3D",
            singlePlayerRuntime = _networkManager.IsLocalOnly,
            multiplayerRuntime = _networkManager.IsConnected,
            originalSetting = _qualarexClothOriginalSetting.ToString(),
            settingRestored = _qualarexClothRestored,
            fastForwardRequested = false,
            frameCap = Game.TargetFps,
            presentInterval = Game.GraphicsDevice.PresentationParameters.PresentationInterval.ToString(),
            adapter = Game.GraphicsDevice.Adapter.Description,
            captures = _qualarexClothReports,
            explanation = "Only private offline Players move. Normal per-UID animation, ownership, draw and physics decide the result; no body-pose or GameTime override. Paired settings use the same route with independently recorded animation times/checksums."
        };
        // AllowNamedFloatingPointLiterals lets NaN or Infinity values serialize as strings instead
        // of throwing. WriteAllText replaces any earlier cloth-report.json.
        File.WriteAllText(Path.Combine(_qualarexClothOutput, "cloth-report.json"), JsonSerializer.Serialize(report, new JsonSerializerOptions
        {
            WriteIndented = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        }));
    }

    /// <summary>
    /// A candidate is a civilian with TransformationID 0 whose mesh the policy classes as a modern
    /// companion mesh.
    /// </summary>
    private bool IsMaleCompanionCandidate(Player p)
    {
        return p.IsCivilian &&
               p.TransformationID == 0 &&
               Companion3DPolicy.IsModernCompanionMesh((int)p.Mesh);
    }

    private bool HasUnrepresentedCompanionAction(Player p)
        => Companion3DPolicy.ShouldBlockLive3DForExplicitAction(_companionSystem?.GetExplicitAction(p.UID));

    /// <summary>
    /// Besides candidacy, the route stored by the last UpdateMaleCompanions must be an embedded
    /// one, so a player can only be drawn after an update has advanced it. A null model manager
    /// yields false through the == true comparison.
    /// </summary>
    private bool CanDrawMaleCompanion(Player p)
    {
        bool ready = IsMaleCompanionCandidate(p) && !HasUnrepresentedCompanionAction(p);
        if (ready)
        {
            string route = _maleRoute.GetValueOrDefault(p.UID);
            ready = route == "embedded-locomotion" || route == "embedded-full";
        }
        return ready && _characterModelManager?.SupportsCompanionGameplay((int)p.Mesh, CaptureLiveQualarexGameplayState(p)) == true &&
               _characterModelManager.IsMaleCompanionReady((int)p.Mesh);
    }

    /// <summary>
    /// Begins the demand frame before any RequestCompanionModel call, then updates loads once all
    /// requests for this frame are in.
    /// </summary>
    private void UpdateMaleCompanions(GameTime gameTime)
    {
        _characterModelManager?.BeginCompanionDemandFrame();
        uint localUid = _worldState.LocalPlayer?.UID ?? 0;
        foreach (var p in EnumeratePlayersForRendering())
        {
            if (!IsMaleCompanionCandidate(p))
                continue;
            // Skips players on another map only when both map IDs are set. A player with MapID 0,
            // or no local player, or a local MapID of 0 keeps the player.
            if (p.MapID != 0 && _worldState.LocalPlayer is { MapID: > 0 } localForMap &&
                p.MapID != localForMap.MapID)
                continue;
            // Ownership needs a known local UID, so nothing counts as owned while the local UID is
            // 0.
            bool ownedNow = p.IsCompanion && localUid != 0 && p.CivilianMasterUID == localUid;
            bool visibleNow = false;
            if (_mapRenderer != null)
            {
                // A player counts as visible within 256 pixels of the back buffer on every side.
                // With a width of 1920, X = 2100 passes (limit 2176) and X = 2200 does not.
                var drawable = _mapRenderer.WorldToScreenNative(_mapRenderer.EntityToWorld(p.VisualX, p.VisualY));
                var viewport = Game.GraphicsDevice.PresentationParameters;
                visibleNow = drawable.X >= -256 && drawable.Y >= -256 &&
                          drawable.X <= viewport.BackBufferWidth + 256 &&
                          drawable.Y <= viewport.BackBufferHeight + 256;
            }
            if (ownedNow || visibleNow)
                _characterModelManager?.RequestCompanionModel((int)p.Mesh, ownedNow);
        }
        RequestCompanionNpcModels();
        _characterModelManager?.UpdateMaleCompanionLoads();
        // The drawn sets are emptied here and refilled by the draw methods later in the frame.
        _maleSeen.Clear();
        _maleDrawn.Clear();
        _maleFallbackDrawn.Clear();
        _malePlaceholderDrawn.Clear();
        foreach (var p in EnumeratePlayersForRendering())
        {
            // Players that stop qualifying, for example after a transformation, lose any attack
            // motion lock left from earlier frames.
            if (!IsMaleCompanionCandidate(p)) { p.CompanionAttackMotionLocked = false; continue; }
            if (p.MapID != 0 && _worldState.LocalPlayer is { MapID: > 0 } localForMap &&
                p.MapID != localForMap.MapID) continue;
            _maleSeen.Add(p.UID);
            // If a tracked UID now belongs to a different Player object or mesh, the old instance
            // and its dead and turning state are dropped so the new one starts fresh. The route is
            // not removed here because it is overwritten below.
            if (_maleObserved.TryGetValue(p.UID, out var observed))
            {
                int liveMesh = _maleObservedMeshes.GetValueOrDefault(p.UID);
                if (!ReferenceEquals(observed, p) || liveMesh != (int)p.Mesh)
                {
                    _characterModelManager?.RemoveMaleCompanion(p.UID);
                    _companionSystem?.OnCompanionRemoved(p.UID);
                    _maleWasDead.Remove(p.UID);
                    _maleTurning.Remove(p.UID);
                }
            }
            _maleObserved[p.UID] = p;
            _maleObservedMeshes[p.UID] = (int)p.Mesh;
            var gameplay = CaptureLiveQualarexGameplayState(p);
            bool modelReady = _characterModelManager?.IsFullCompanionReady((int)p.Mesh) == true;
            // Ends a player-driven jump once the player stops jumping, and clears any hold on the
            // frame a dead player comes back alive.
            if (!gameplay.Jumping) _companionSystem?.CompletePlayerDrivenJump(p.UID);
            if (_maleWasDead.GetValueOrDefault(p.UID) && !gameplay.Dead) _companionSystem?.ClearHold(p.UID);
            _maleWasDead[p.UID] = gameplay.Dead;
            // Until the full model is ready, gameplay sets the companion state in the order Die,
            // Jump, Hurt, Attack, and sets nothing if none of these apply.
            if (!modelReady)
            {
                // Loading/disabled is not a death animation: only an actual death displays Die.
                if (gameplay.Dead)
                    _companionSystem?.SetState(p.UID, CompanionAnim.Die);
                else if (gameplay.Jumping)
                    _companionSystem?.SetState(p.UID, CompanionAnim.Jump);
                else if (gameplay.Hurt)
                    _companionSystem?.SetState(p.UID, CompanionAnim.Hurt);
                else if (gameplay.Attacking)
                    _companionSystem?.SetState(p.UID, CompanionAnim.Attack);
            }
            bool unknownAction = HasUnrepresentedCompanionAction(p);
            // Cloth is simulated only when the full model is ready and the policy accepts the
            // setting and ownership.
            bool clothSimulation = modelReady && CompanionClothPolicy.ShouldSimulate(
                PerformanceSettings.CompanionCloth, p.IsCompanion, p.CivilianMasterUID,
                _worldState.LocalPlayer?.UID ?? 0);
            // Infinity is kept when the renderer or manager is missing, and it is the same value
            // the forced-LOD0 probe assigns below.
            float companionLod = float.PositiveInfinity;
            if (_mapRenderer != null && _characterModelManager != null)
            {
                Vector2 lodWorld = _mapRenderer.EntityToWorld(p.VisualX, p.VisualY);
                // Same placement formula as both draw methods: X is negated, height is the jump
                // offset × 32 plus the measured ground height, and depth is −Y scaled by
                // DepthScale. A JumpHeightOffset of 0.5 adds 16.
                Vector3 lodPosition = new(-lodWorld.X, p.JumpHeightOffset * 32f + MeasuredActorHeight(lodWorld), -lodWorld.Y * SkinnedModelRenderer.DepthScale);
                companionLod = _characterModelManager.GetCompanionProjectedHeight(
                    (int)p.Mesh, lodPosition, _playerModelZoom,
                    Game.GraphicsDevice.PresentationParameters.BackBufferHeight);
            }
            if (CompanionPerformanceProbeEnabled && _companionPerformanceForceLod0)
                companionLod = float.PositiveInfinity;
            // The update is skipped only when the model is not ready and an unrepresented action
            // is active. It is also false when the manager is null.
            bool advanced = modelReady || !unknownAction ? _characterModelManager?.UpdateCompanion(
                p.UID, (int)p.Mesh, gameplay, (float)gameTime.ElapsedGameTime.TotalSeconds,
                clothSimulation, companionLod) == true : false;
            p.CompanionAttackMotionLocked = advanced && _characterModelManager?.IsCompanionAttackLocked(p.UID) == true;
            if (advanced) UpdateMaleCompanionHeading(p, gameplay.Dead, (float)gameTime.ElapsedGameTime.TotalSeconds);
            else _maleTurning.Remove(p.UID);
            // An advanced player with no unknown action gets an embedded route. Otherwise the
            // first match among Die, Jump, Hurt, Attack and explicit action names the route, with
            // loading-or-disabled as the last fallback. For example, a ready model with an
            // explicit action that is advancing but not dead, jumping, hurt or attacking gets
            // "original-explicit-action", and CanDrawMaleCompanion then rejects it.
            bool resolvedThisFrame = !unknownAction && advanced;
            _maleRoute[p.UID] = resolvedThisFrame ? (modelReady ? "embedded-full" : "embedded-locomotion") :
                gameplay.Dead ? "original-Die" : gameplay.Jumping ? "original-Jump" :
                gameplay.Hurt ? "original-Hurt" : gameplay.Attacking ? "original-Attack" :
                unknownAction ? "original-explicit-action" : "original-loading-or-disabled";
        }
        // The keys are copied with ToArray because the loop removes entries from the same
        // dictionary.
        foreach (uint uid in _maleObserved.Keys.Where(uid => !_maleSeen.Contains(uid)).ToArray())
        {
            _characterModelManager?.RemoveMaleCompanion(uid);
            _companionSystem?.OnCompanionRemoved(uid);
            _maleObserved.Remove(uid);
            _maleObservedMeshes.Remove(uid);
            _maleWasDead.Remove(uid);
            _maleRoute.Remove(uid);
            _maleTurning.Remove(uid);
        }
        UpdateCompanionNpcs(gameTime);
    }

    /// <summary>
    /// Attack locks live on the Player objects, so they are released while the players are still
    /// reachable. OnCompanionRemoved is called for each UID before its key is cleared.
    /// </summary>
    private void ClearMaleCompanions()
    {
        foreach (var companion in _maleObserved.Values) companion.CompanionAttackMotionLocked = false;
        _characterModelManager?.ClearMaleCompanionInstances();
        foreach (uint uid in _maleObserved.Keys) _companionSystem?.OnCompanionRemoved(uid);
        _maleObserved.Clear();
        _maleObservedMeshes.Clear();
        _maleFallbackDrawn.Clear();
        _malePlaceholderDrawn.Clear();
        _maleWasDead.Clear();
        _maleTurning.Clear();
        _maleSeen.Clear();
        _maleRoute.Clear();
        _maleDrawn.Clear();
        _companionNpcObserved.Clear();
        _companionNpcSeen.Clear();
    }

    /// <summary>
    /// Turning state is created on first use for each UID. The path tangent is used as a target yaw
    /// only when its third item is true, and its fourth item defaults to 0.
    /// </summary>
    private void UpdateMaleCompanionHeading(Player p, bool dead, float seconds)
    {
        if (!_maleTurning.TryGetValue(p.UID, out var turning))
            _maleTurning[p.UID] = turning = new CompanionTurnSmoothing();
        var smoothedTangent = RenraDex.Core.Models.Entities.WorldState.GetCompanionVisualHeading(p);
        float? smoothed = smoothedTangent is { Item3: true } tangent
            ? CompanionTurnSmoothing.TangentToYaw(tangent.Item1, tangent.Item2, SkinnedModelRenderer.DepthScale)
            : null;
        turning.Update(CharacterModelManager.CompanionDirectionToRotation(p.Direction),
            smoothed, p.IsMoving, p.CompanionAttackMotionLocked,
            p.IsJumping, dead, p.MapID,
            smoothedTangent?.Item4 ?? 0, p.VisualX, p.VisualY, seconds);
    }
    /// <summary>
    /// Needs only candidacy, not a ready route. Yaw falls back to the raw direction when no turning
    /// state exists, for example before the first advance.
    /// </summary>
    private bool TryDrawMaleCompanionPlaceholder(Player p)
    {
        if (!IsMaleCompanionCandidate(p) || _mapRenderer == null || _characterModelManager == null) return false;
        Vector2 world = _mapRenderer.EntityToWorld(p.VisualX, p.VisualY);
        Vector3 position = new(-world.X, p.JumpHeightOffset * 32f + MeasuredActorHeight(world), -world.Y * SkinnedModelRenderer.DepthScale);
        float yaw = _maleTurning.TryGetValue(p.UID, out var turning)
            ? turning.Yaw
            : CharacterModelManager.CompanionDirectionToRotation(p.Direction);
        bool drawn = _characterModelManager.DrawCompanionLoadingPlaceholder((int)p.Mesh, position, yaw, _playerModelZoom);
        if (drawn) _malePlaceholderDrawn.Add(p.UID);
        return drawn;
    }

    /// <summary>
    /// Draws the full companion at the smoothed yaw when available and records its UID in the drawn
    /// set.
    /// </summary>
    private bool TryDrawMaleCompanion(Player p)
    {
        if (!CanDrawMaleCompanion(p) || _mapRenderer == null || _characterModelManager == null) return false;

        Vector2 world = _mapRenderer.EntityToWorld(p.VisualX, p.VisualY);
        Vector3 position = new(
            -world.X,
            p.JumpHeightOffset * 32f + MeasuredActorHeight(world),
            -world.Y * SkinnedModelRenderer.DepthScale);
        float yaw = _maleTurning.TryGetValue(p.UID, out var turning)
            ? turning.Yaw
            : CharacterModelManager.CompanionDirectionToRotation(p.Direction);
        uint localUid = _worldState.LocalPlayer?.UID ?? 0;
        // A companion led by another player is dimmed to 0.25 unless a probe is running or it is
        // hovered. While the local UID is 0, any non-zero master counts as another player.
        bool draggedCivilian = p.IsCompanion && p.CivilianMasterUID != 0 && p.CivilianMasterUID != localUid;
        float dimming = (_correctionProbe || _motionProbe || !draggedCivilian || _hoveredCivilian?.UID == p.UID) ? 1f : 0.25f;
        bool drawn = _characterModelManager.DrawMaleCompanion(p.UID, (int)p.Mesh, position, yaw, _playerModelZoom, dimming, true);
        if (drawn) _maleDrawn.Add(p.UID);
        return drawn;
    }

    /// <summary>
    /// Correction-probe stages last 4 seconds and all others last 3.
    /// </summary>
    private float CompanionProbeStageSeconds => _correctionProbe ? 4.0f : 3.0f;
    /// <summary>
    /// The correction probe takes priority over the final probe, which takes priority over the male
    /// probe.
    /// </summary>
    private string[] ActiveCompanionProbeStages => _correctionProbe ? CorrectionProbeStages
        : _finalCompanionsProbe ? FinalProbeStages : MaleProbeStages;

    /// <summary>
    /// Builds an offline scene with a fixed local player, and reads each probe flag by comparing
    /// its environment variable to exactly "1". The correction variable turns on both the
    /// correction and the final probes. The pending teleport repeats the starting map and
    /// coordinates.
    /// </summary>
    public static WorldScene CreateMaleCompanionPreview(Game1 game)
    {
        game.Window.Title = "ForgeConquer - Male companions / offline production route";
        var world = new WorldState
        {
            ServerName = "PRUEBA LOCAL SIN CONEXION"
        };
        world.SetLocalPlayer(new MsgHeroInfo
        {
            UID = 1000001,
            Name = "Camara local",
            Mesh = 1003,
            HitPoints = 100,
            Mana = 100,
            Level = 1,
            Class = 10
        });
        world.SetLocalPlayerPosition(430, 378, 1002);
        return new WorldScene(game, new NetworkManager(true), world, true)
        {
            _maleProbe = true,
            _motionProbe = Environment.GetEnvironmentVariable("COMPANIONS_MOTION_PROBE") == "1",
            _finalCompanionsProbe = Environment.GetEnvironmentVariable("COMPANIONS_PERFORMANCE_PROBE") == "1" ||
                                     Environment.GetEnvironmentVariable("COMPANIONS_MOTION_PROBE") == "1" ||
                                     Environment.GetEnvironmentVariable("COMPANIONS_FINAL_PROBE") == "1" ||
                                     Environment.GetEnvironmentVariable("COMPANIONS_CORRECTION_PROBE") == "1",
            _correctionProbe = Environment.GetEnvironmentVariable("COMPANIONS_CORRECTION_PROBE") == "1",
            _pendingServerTeleport = (1002, 430, 378)
        };
    }
}
