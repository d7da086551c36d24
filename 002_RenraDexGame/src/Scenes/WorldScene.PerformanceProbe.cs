/*
 * Extends WorldScene with a staged frame-timing benchmark, per-frame status effect upkeep for
 * players, the companion status window flow, and a few combat and loading helpers. The benchmark
 * only samples while the current stage is marked as applied. Moving to the next stage makes it
 * wait until that stage is applied too. After warmup it gathers frame times, GPU and GC counters,
 * a back-buffer PNG and a JSON report. The companion window takes input ownership when it opens
 * and gives it up when it hides or loses its context.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Game.Maps;
using RenraDex.Core;
using RenraDex.Core.Companions;
using RenraDex.Core.Movement;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Models.Entities;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.Cloth;
using RenraDex.Game.Rendering.Effects;
using RenraDex.Game.Rendering.Hair;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using RenraDex.Game.UI;

namespace RenraDex.Game.Scenes
{
public partial class WorldScene : Scene
{
        /// <summary>
        /// Runs once per drawn frame. When cache comparison is on, it first waits for every listed
        /// family to report "Ready". It then skips warmup frames, takes baselines on frame 46 and
        /// keeps collecting samples until 180 are stored. It then writes the stage's results and
        /// advances the stage.
        /// </summary>
        private void CaptureCompanionPerformanceProbe(Microsoft.Xna.Framework.GameTime time, double drawMilliseconds)
        {
            if (_companionPerfApplied != _companionPerfStage ||
                _companionPerfStage >= CompanionPerfCases.Length) return;

            if (CompanionCacheComparison)
            {
                bool warm = true;
                foreach (int family in _companionPerfCacheFamilies)
                {
                    var progress = _characterModelManager.GetCompanionGpuCacheProgress(family);
                    if (progress.State != "Ready") warm = false;
                }
                if (!warm)
                {
                    // While caches are still warming, the frame counter and previous timestamp are
                    // reset. Warmup therefore restarts once the caches are ready.
                    _companionPerfFrame = 0; _companionPerfPreviousTimestamp = 0;
                    // The wait is measured from _companionPerfStageStarted. After 120 seconds,
                    // each family's progress is dumped to a failure file and the game exits.
                    if (Stopwatch.GetElapsedTime(_companionPerfStageStarted).TotalSeconds > 120.0)
                    {
                        File.WriteAllText(
                            Path.Combine(_maleProbeDirectory, "cache-readiness-failure.json"),
                            System.Text.Json.JsonSerializer.Serialize(_companionPerfCacheFamilies.Select(
                                id => _characterModelManager.GetCompanionGpuCacheProgress(id))));
                        Game.Exit();
                    }
                    return;
                }
            }
            long now = Stopwatch.GetTimestamp();
            // With no previous timestamp, the interval is 0. That frame falls inside warmup, so
            // the 0 is never sampled.
            double wall = _companionPerfPreviousTimestamp == 0
                ? 0 : Stopwatch.GetElapsedTime(_companionPerfPreviousTimestamp, now).TotalMilliseconds;
            _companionPerfPreviousTimestamp = now;
            _companionPerfFrame++;
            // Frames 1 to 45 are warmup and are not recorded.
            if (_companionPerfFrame <= 45) return;
            if (_companionPerfFrame == 46)
            {
                // Baselines are taken on the first sampled frame. Allocation, GC counts and
                // skinning draw and vertex counts are then reported as deltas over the sampled
                // window only.
                _companionPerfAllocatedStart = GC.GetTotalAllocatedBytes();
                _companionPerfGpuCountersStart = _characterModelManager.GetCompanionGpuDiagnostics();
                _companionPerfGpuDrawStart =
                    _characterModelManager.Renderer.ModernGpuSkinningDrawCalls;
                _companionPerfGpuVertexStart =
                    _characterModelManager.Renderer.ModernGpuSkinningVertices;
                for (int that = 0; that < 3; that++)
                    _companionPerfGcStart[that] = GC.CollectionCount(that);
            }
            _companionPerfWall.Add(wall);
            _companionPerfDraw.Add(drawMilliseconds);
            // Reporting starts once 180 wall-clock samples exist. Draw samples are added in step,
            // so both lists hold the same count.
            if (_companionPerfWall.Count < 180) return;

            var measured = CompanionPerfCases[_companionPerfStage];
            var device = Game.GraphicsDevice;
            int width = device.PresentationParameters.BackBufferWidth;
            int height = device.PresentationParameters.BackBufferHeight;
            // Each probe player gets its mesh, projected height at the current zoom, route,
            // whether it took the special or fallback draw path, its cache progress and a
            // snapshot.
            var characters = _maleProbePlayers.Select(player => new {
                player.UID, player.Mesh,
                projectedHeight = _characterModelManager.GetCompanionProjectedHeight(
                    (int)player.Mesh, Vector3.Zero, _playerModelZoom,
                    Game.GraphicsDevice.PresentationParameters.BackBufferHeight),
                route = _maleRoute.GetValueOrDefault(player.UID),
                specialDrawn = _maleDrawn.Contains(player.UID),
                fallbackDrawn = _maleFallbackDrawn.Contains(player.UID),
                gpuCache = _characterModelManager.GetCompanionGpuCacheProgress((int)player.Mesh),
                snapshot = _characterModelManager.GetMaleCompanionSnapshot(player.UID)
            }).ToArray();
            // For example, stage 3 with count 10, zoom 1.5 and Original false gives
            // "perf-03-10-zoom1.5-lod.png".
            string file = $"perf-{_companionPerfStage:D2}-{measured.Count}-zoom{measured.Zoom:0.0}-{(measured.Original ? "original" : "lod")}.png";
            // This is divided by 180 below to give the average bytes allocated per sampled frame.
            long allocated = GC.GetTotalAllocatedBytes() - _companionPerfAllocatedStart;
            // Gives collections for generations 0, 1 and 2 since the baseline.
            int[] gc = Enumerable.Range(0, 3).Select(that => GC.CollectionCount(that) - _companionPerfGcStart[that]).ToArray();
            using (var process = Process.GetCurrentProcess())
            {
                // Refresh makes WorkingSet64 reflect the current process state instead of values
                // cached when the Process object was created.
                process.Refresh();
                long memory = process.WorkingSet64;
                // The back buffer is read into a width × height Color array, then copied into a
                // temporary texture so it can be encoded as PNG.
                var pixels = new Color[width * height];
                device.GetBackBufferData(pixels);
                using (var texture = new Texture2D(device, width, height))
                using (var stream = File.Create(Path.Combine(_maleProbeDirectory, file)))
                {
                    texture.SetData(pixels); texture.SaveAsPng(stream, width, height);
                }
                var gpu = _characterModelManager.GetCompanionGpuDiagnostics();
                // Results build up across stages. Every report written below contains all finished
                // stages so far.
                _companionPerfResults.Add(new
                {
                    cacheCandidate = CacheGpuPolicy.Enabled,
                    cacheStart = _companionPerfGpuCountersStart,
                    cacheEnd = gpu,
                    hairCandidate = Rendering.Hair.HairGpuPolicy.Enabled,
                    stage = _companionPerfStage, count = measured.Count,
                    zoom = measured.Zoom, original = measured.Original,
                    modernSkin = new
                    {
                        candidate = ModernSkin8Policy.Enabled,
                        available = _characterModelManager.Renderer.ModernGpuSkinningAvailable,
                        drawCalls = _characterModelManager.Renderer.ModernGpuSkinningDrawCalls
                            - _companionPerfGpuDrawStart,
                        vertices = _characterModelManager.Renderer.ModernGpuSkinningVertices
                            - _companionPerfGpuVertexStart,
                        failure = _characterModelManager.Renderer.ModernGpuSkinningFailure
                    },
                    mapZoom = _mapRenderer?.Zoom,
                    mapEffectiveZoom = _mapRenderer?.EffectiveZoom,
                    screenshot = file,
                    wall = SummarizeQualarexFrameTimes(_companionPerfWall),
                    draw = SummarizeQualarexFrameTimes(_companionPerfDraw),
                    allocationPerFrame = allocated / 180.0, gc, workingSet = memory,
                    measuredWorldLoaded = IsWorldFullyLoaded,
                    curtainActive = _curtainActive, applicationActive = Game.IsActive,
                    backBuffer = new { width, height }, characters
                });
                // The file containing the WorldScene assembly is hashed with SHA-256, so the
                // report names the exact binary that was measured.
                string sceneProof = typeof(WorldScene).Assembly.Location;
                // performance.json is rewritten after every stage, so an interrupted run still
                // leaves the stages that completed.
                File.WriteAllText(Path.Combine(_maleProbeDirectory, "performance.json"),
                    System.Text.Json.JsonSerializer.Serialize(new {
                        gpuComparison = CompanionGpuComparison,
                        cacheComparison = CompanionCacheComparison,
                        hairRequested = CompanionPerfHairRequested,
                        scene = "Offline WorldScene; map, UI and real companion routes. No server/network or live player population. Wall-clock frame intervals include update/draw/present; capture encoding excluded by warmup.",
                        sceneBinarySha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(sceneProof))), graphics = GraphicsAdapter.DefaultAdapter.Description, warmupFrames = 45, sampledFrames = 180, measuredWorldLoaded = true, localOnly = _networkManager.IsLocalOnly, cases = _companionPerfResults }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                // After the last case, the cloth mode is restored if one was saved, completion is
                // logged and the game exits.
                _companionPerfStage++;
                if (_companionPerfStage == CompanionPerfCases.Length)
                {
                    if (_probeOriginalClothMode is CompanionClothMode mode) PerformanceSettings.CompanionCloth = mode;
                    LogFile.Write("[CompanionPerformanceProbe] COMPLETE " + _maleProbeDirectory);
                    Game.Exit();
                }
            }
        }

/// <summary>
/// Keeps status-driven effects in step with each player's flags. Three names are persistent auras
/// switched on or off every frame. The rest replay on a per-player timer while the flag holds. Each
/// call also drops the Cyclone trail effect at the player's position while that player is moving.
/// </summary>
private void UpdatePersistentXpAuras(float deltaTime)
{
    if (_effectManager == null) return;

    // Each flag is paired with an effect name. The name also forms part of the timer key, together
    // with the player UID.
    var xpAuras = new (StatusFlags flag, string name)[]
    {
        (StatusFlags.SuperXp, "SuperXp"),
        (StatusFlags.Cyclone, "spilth"),
        (StatusFlags.SuperCyclone, "endureXPappear"),
        (StatusFlags.PowerfulAura, "power_aura"),
        (StatusFlags.MagicShield, "Aegis1"),
        (StatusFlags.Shield, "buffed"),
        (StatusFlags.Flying, "speed_trail")
    };

    foreach (var player in EnumeratePlayersWithLocal())
    {
        foreach (var (flag, name) in xpAuras)
        {
            var key = (player.UID, name);
            // Persistent auras get their current on or off state every frame, and any retrigger
            // timer for that key is discarded.
            if (name == "power_aura" || name == "buffed" || name == "speed_trail")
            {
                _effectManager.SetPersistentStatusAura(name, player.UID, player.HasStatus(flag));
                _xpAuraTimers.Remove(key); // no churn from the fizzle path
                continue;
            }
            if (!player.HasStatus(flag))
            {
                _xpAuraTimers.Remove(key);
                continue;
            }
            // The first active frame only seeds the timer, so the first play comes one interval
            // later. With a 1-second interval and 0.25-second frames, it plays on the fourth
            // update after seeding.
            if (!_xpAuraTimers.TryGetValue(key, out float t))
            {
                // First frame active — ground effect requires explicit start
                _xpAuraTimers[key] = XpAuraRetriggerInterval; // wait for next cycle
                continue;
            }
            t -= deltaTime;
            // After a play, the timer is reset to the full interval rather than carrying over the
            // overshoot.
            if (t <= 0f)
            {
                _effectManager.Play(name, player.UID);
                t = XpAuraRetriggerInterval;
            }
            _xpAuraTimers[key] = t;
        }
        // The trail needs both Cyclone and movement. When either stops, the timer is removed, so
        // the next trail waits a full interval again.
        if (player.HasStatus(StatusFlags.Cyclone) && player.IsMoving)
        {
            if (!_cycloneTrailTimers.TryGetValue(player.UID, out float t))
                _cycloneTrailTimers[player.UID] = CycloneTrailDropInterval;
            else
            {
                t -= deltaTime;
                if (t <= 0f)
                {
                    // The trail is placed at the player's tile position instead of being attached
                    // to the UID, so it stays where it was dropped.
                    _effectManager.Play("spilth", player.X, player.Y);
                    t = CycloneTrailDropInterval;
                }
                _cycloneTrailTimers[player.UID] = t;
            }
        }
        else _cycloneTrailTimers.Remove(player.UID);
    }
}

/// <summary>
/// Yields the local player first, if there is one, followed by the world's player list.
/// </summary>
private IEnumerable<Player> EnumeratePlayersWithLocal()
{
    if (_worldState.LocalPlayer != null) yield return _worldState.LocalPlayer;
    foreach (var p in _worldState.Players) yield return p;
}

        private bool CompanionOrAppearanceOwnsInput =>
            _appearanceEditorOwnsInput || _companionStatusOwnsInput;

        /// <summary>
        /// Opens only when a theme exists and the companion's master UID matches the local player.
        /// The window is created once and reused, and its packets are sent raw through the network
        /// manager.
        /// </summary>
        private void OpenCompanionStatus(Player companion)
        {
            if (Game.Theme is null ||
                _worldState.LocalPlayer is not { } owner ||
                companion.CivilianMasterUID != owner.UID) return;
            _companionStatus ??= new UI.CompanionStatusWindow(
                Game.Theme, packet => _networkManager.SendRaw(packet));
            _companionStatus.Open(companion.UID, owner.UID, companion.Name,
                Game.GraphicsDevice.Viewport.Bounds);
            // The current map is recorded so that a map change closes the window. Movement, jump
            // queues, attack targeting and auto-attack are all cleared, so nothing keeps acting
            // while the window owns input.
            _companionStatusMap = _worldState.CurrentMapID; _companionStatusOwnsInput = true;
            _bottomHud.HideChat = true; _dialogSystem.Close(); _appearanceEditor?.Close();
            _movementController?.ClearPath(); _movementController?.ClearQueuedJump();
            _jumpPathQueue.Clear(); _isExecutingJumpPath = false; _queuedMoveTarget = null;
            _pendingAttackTargetUid = 0; _combatManager.ClearTarget();
            _combatManager.SetAutoAttack(false); _suppressClickToMoveUntilRelease = true;
        }

        private void UpdateCompanionStatus(GameTime time)
        {
            // Ownership is recomputed from visibility on every update, so closing the window from
            // anywhere releases input on the next frame.
            _companionStatusOwnsInput = _companionStatus?.IsVisible == true;
            if (!_companionStatusOwnsInput) return;
            // Closes when the map changes, the connection drops, or the companion is no longer in
            // world state.
            if (_worldState.CurrentMapID != _companionStatusMap || !_networkManager.IsConnected ||
                _worldState.GetPlayer(_companionStatus!.CompanionUID) is null)
            { _companionStatus!.Close(); return; }
            // Mouse and keyboard are only passed in while the game window is active.
            if (Game.IsActive)
                _companionStatus!.Update(time, Mouse.GetState(), Keyboard.GetState(),
                    Game.GraphicsDevice.Viewport.Bounds);
        }

        private void ReceiveCompanionStatus(CompanionStatusSnapshot status)
        {
            // Null snapshots and snapshots for another owner are ignored. If the window was never
            // created, nothing happens.
            if (status is not null && status.OwnerUID == _worldState.LocalPlayer?.UID)
                _companionStatus?.Receive(status);
        }

        private float GetAttackCooldown()
        {
            var lp = _worldState.LocalPlayer;
            // Cyclone swaps in its own cooldown. Without a local player, the normal cooldown
            // applies.
            if (lp != null && lp.HasStatus(StatusFlags.Cyclone))
                return CycloneAttackCooldownTime;
            return AttackCooldownTime;
        }
        private int GetAttackRange()
        {
            // Integer division checks the weapon ID's thousands group. For example, 500123 / 1000
            // = 500 gives range 8, while 501000 gives 501 and range 1. An ID of 0, or no local
            // player, also gives 1.
            if (_worldState?.LocalPlayer is { } lp
                && lp.RightWeapon != 0
                && (lp.RightWeapon / 1000) == 500)
            { return 8; }
            return 1;
        }
        public bool SilentMaterialBankFetchActive { get; private set; }
        internal void BeginMaterialBankBatch()
        {
            _matBankBatchPendingFinish = true;
        }
        /// <summary>
        /// Returns true only once per BeginMaterialBankBatch call. The flag is cleared, so a second
        /// call returns false until the next begin.
        /// </summary>
        internal bool ConsumeMaterialBankBatchFinish()
        {
            if (!_matBankBatchPendingFinish)
                return false;
            _matBankBatchPendingFinish = false;
            return true;
        }
        /// <summary>
        /// A null subsystem counts as ready. If a measured map was requested, it must also be
        /// active.
        /// </summary>
        private bool IsWorldFullyLoaded
        {
            get
            {
                var spritesReady = _characterModelManager == null || !_characterModelManager.IsPreloading;
                var npcsReady = _simulatedNpcSystem == null || _simulatedNpcSystem.GetPendingLoadCount() == 0;
                var mapReady = _mapLoader == null || _mapLoader.IsMapLoaded;
                var characterModelsReady = _characterModelManager == null || !_characterModelManager.HasCharactersLoading;
                return _modernAdmission.Ready &&
                    !HasPendingNpcAssetDiscovery &&
                    spritesReady && npcsReady && mapReady && characterModelsReady &&
                    (!MeasuredMapRequested || MeasuredMapActive);
            }
        }
    }
}
