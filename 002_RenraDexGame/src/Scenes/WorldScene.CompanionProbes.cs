/*
 * Runs offline diagnostic probes for companion models inside the world scene, and also handles the
 * per-frame request, update and draw path for companion NPCs. The load probe samples load progress
 * for four fixed mesh ids once per draw until the sample store reports completion, then writes a
 * single JSON report. The motion probe steps through a timeline of named stages, feeds movement
 * packets through the world state and saves back-buffer frames as JPEGs, then exits the game when
 * the timeline ends. Companion NPCs are requested and updated only while on or near the screen,
 * tracked by UID so stale instances get removed, and drawn with a loading placeholder until ready.
 */
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using TextCopy;
using RenraDex.Game.Maps;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.Effects;
using RenraDex.Game.Rendering.Cloth;
using RenraDex.Game.Rendering.Hair;
using RenraDex.Game.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace RenraDex.Game.Scenes;

public partial class WorldScene : Scene
{
    private void CaptureCompanionLoadProbe(double drawMilliseconds)
    {
        // Falls back to a NotRequested progress with all counters zero when the model manager is
        // absent or returns null, so every frame still carries four entries.
        CompanionLoadProgress Read(int id) =>
            _characterModelManager?.GetCompanionLoadProgress(id) ??
            new CompanionLoadProgress(nameof(CompanionLoadState.NotRequested), 0, 0, 0, 0, 0, 0);

        // Once the sample store reports completion, nothing more is sampled, so the report is
        // written at most once per run.
        if (!CompanionPerformanceProbeEnabled || (_companionLoadSamples?.Complete ?? false))
            return;

        _companionLoadSamples ??= new CompanionLoadProbeSamples(32_768);
        var now = Stopwatch.GetTimestamp();
        // A zero first timestamp means no sample has been taken yet; that first frame gets a null
        // wall interval because there is no previous timestamp to measure from.
        var first = _companionLoadFirstTimestamp == 0;
        if (first)
            _companionLoadFirstTimestamp = now;
        var index = _companionLoadSamples.Frames.Count;
        var sinceFirst = Stopwatch.GetElapsedTime(_companionLoadFirstTimestamp, now).TotalMilliseconds;
        CompanionLoadFrame frame = new(
            index,
            sinceFirst,
            first
                ? null
                : Stopwatch.GetElapsedTime(_companionLoadPreviousTimestamp, now).TotalMilliseconds,
            drawMilliseconds,
            Game.IsActive,
            IsWorldFullyLoaded,
            _curtainActive,
            Read(50010),
            Read(50020),
            Read(50030),
            Read(50040));
        // Updated only after the frame is built, so the next frame's wall interval spans from this
        // draw end to the next.
        _companionLoadPreviousTimestamp = now;

        // The report is written only on the call where Record returns true; otherwise sampling
        // just continues on the next draw.
        if (!_companionLoadSamples.Record(frame))
            return;

        // Any IO or serialization failure is caught and logged, so a failed report does not
        // propagate out of the draw path.
        try
        {
            // Reuses the probe directory when one is set; otherwise it builds a new qa folder
            // named from the UTC time plus the first eight hex digits of a GUID, so that runs in
            // the same second do not collide.
            var directory = _maleProbeDirectory ??
                Path.Combine(AppContext.BaseDirectory, "qa",
                    "companions-load-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" +
                    Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(directory);
            var samples = _companionLoadSamples.Frames;
            // Drops the first frame's null interval, so the wall summary covers one fewer sample
            // than the draw summary.
            var wall = samples.Where(frame => frame.WallMilliseconds is not null)
                .Select(frame => frame.WallMilliseconds!.Value).ToList();
            var draw = samples.Select(frame => frame.DrawMilliseconds).ToList();
            var report = new
            {
                stateMeaning = "Offline WorldScene opt-in only. Samples start at the end of the first Draw and stop at four Ready, failure, or storage limit. This is not real login/server timing. Chunk open and Initialize work before the first sample are not measured. Wall intervals include update/draw/present; first interval is null. JSON flush is after the final sample.",
                binarySha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(typeof(WorldScene).Assembly.Location))),
                completion = _companionLoadSamples.Reason,
                allReady = _companionLoadSamples.Reason == "allReady",
                isLocalOnly = _networkManager.IsLocalOnly,
                sampleCount = samples.Count,
                sinceFirstDrawMilliseconds = frame.SinceFirstDrawMilliseconds,
                wallTimeSummary = SummarizeQualarexFrameTimes(wall),
                drawTimeSummary = SummarizeQualarexFrameTimes(draw),
                maleCompanionProgress = _characterModelManager?.GetMaleCompanionLoadSnapshot(),
                preparationProfiles = new[] {
                    50010,
                    50020,
                    50030,
                    50040
                }.Select(id => new
                {
                    meshId = id,
                    profile = _characterModelManager?.GetCompanionPreparationProfile(id)
                }).ToArray(),
                preparationMilestoneMeaning = "CpuPreparing includes parse, full cache/cloth validation and CPU mip preparation. Uploading starts when the prepared transaction reaches the slot; Ready includes complete GPU publication. States are sampled at Draw end and do not apportion CPU time to individual work.",
                samples
            };
            File.WriteAllText(Path.Combine(directory, "load-performance.json"),
                System.Text.Json.JsonSerializer.Serialize(report));
            LogFile.Write("[CompanionLoadProbe] " + _companionLoadSamples.Reason + " " + directory);
        }
        catch (Exception exception)
        {
            LogFile.Write("[CompanionLoadProbe] report write failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Walks the stage durations cumulatively and returns the stage index, with phase set to the
    /// time inside that stage. For example, with durations 2, 3 and 4 and a time of 4.5, the result
    /// is stage 1 with phase 2.5. Past the total, the last stage is returned with a phase beyond
    /// its duration, and an empty stage list returns -1.
    /// </summary>
    private int MotionStageAt(float time, out float phase)
    {
        phase = time;
        for (var index = 0; index < MotionStages.Length; index++)
        {
            if (phase < MotionStages[index].Duration || index == MotionStages.Length - 1) return index;
            phase -= MotionStages[index].Duration;
        }
        return MotionStages.Length - 1;
    }
    /// <summary>Sends the same MsgWalk the server sends for remote walking/running.</summary>
    private void SendMotionProbeStep(Player p, uint clientDirection, bool run)
    {
        // Routes the step through the same HandleMovement path that incoming packets use, so the
        // interpolation under test is the real one.
        _worldState.HandleMovement(new MsgWalk
        {
            UID = p.UID,
            Direction = clientDirection,
            Running = run ? 1 : 0u
        });
        // The heading is the client direction plus one, wrapped to 0–7; direction 7 becomes
        // heading 0.
        LiveCompanionFacing.RestoreMovementHeading(p, (clientDirection + 1) & 7);
    }
    private void UpdateCompanionMotionProbe(GameTime time)
    {
        // Accumulates game time in seconds; both stage selection and packet timing are read from
        // this single clock.
        _motionTime += (float)time.ElapsedGameTime.TotalSeconds;
        var stage = MotionStageAt(_motionTime, out var phase);
        var name = MotionStages[stage].Name;

        // Entry setup runs once per stage change, and it resets the step counter that the packet
        // logic below depends on.
        if (_motionStage != stage)
        {
            _motionStage = stage;
            _motionStep = 0;
            // JumpThenRun holds its first run packet until 0.82 s, just after the 0.8 s jump
            // duration set below ends.
            _motionPacketAt = name == "JumpThenRun" ? 0.82f : 0;
            PerformanceSettings.CompanionCloth = CompanionClothMode.Automatic;
            foreach (var p in _maleProbePlayers)
            {
                p.CivilianIsFollowing = true;
                // The first probe player follows the local player; the rest follow a master UID
                // 100 above it.
                p.CivilianMasterUID = p == _maleProbePlayers[0] ? _worldState.LocalPlayer.UID : _worldState.LocalPlayer.UID + 100;
                if (name == "AttackLateSteps")
                {
                    p.IsAttacking = true;
                    p.AttackTimer = 0.35f;
                    LiveCompanionFacing.FaceTarget(p, p.X + 2, p.Y);
                    p.NotifyCompanionAttack(MsgAttack.AttackType.Magic, false);
                }
                if (name == "JumpThenRun")
                {
                    LiveCompanionFacing.FaceTarget(p, p.X + 2, p.Y);
                    p.IsMoving = false;
                    p.IsJumping = true;
                    p.JumpProgress = 0;
                    p.JumpDuration = 0.8f;
                    p.JumpPeakHeight = 1.5f;
                    p.JumpStartX = p.VisualX;
                    p.JumpStartY = p.VisualY;
                    // Moves the logical, target and jump-target X two tiles along; the jump starts
                    // from the current visual position.
                    p.JumpTargetX = p.TargetX = p.X = (ushort)(p.X + 2);
                    p.JumpTargetY = p.TargetY = p.Y;
                }
                if (name == "TeleportReset")
                {
                    p.IsMoving = false;
                    p.IsJumping = false;
                    // Lines the players up two tiles apart starting at X 429, all on Y 378.
                    p.VisualX = p.StartX = p.TargetX = p.X = (ushort)(429 + Array.IndexOf(_maleProbePlayers, p) * 2);
                    p.VisualY = p.StartY = p.TargetY = p.Y = 378;
                }
            }
        }

        // At most one packet goes out per frame. The next send time then advances by 0.3 s when
        // running or 0.4 s when walking, so a slow frame delays the steps instead of bursting
        // them.
        if ((name is "Walk" or "Run" or "Resume" or "JumpThenRun") && phase >= _motionPacketAt)
        {
            var run = name != "Walk";
            // The direction changes every two steps through 5, 7, 1, 3: steps 0–1 use 5, steps 2–3
            // use 7, steps 4–5 use 1, steps 6–7 use 3, and step 8 wraps back to 5. JumpThenRun
            // always uses 5.
            var direction = name == "JumpThenRun" ? 5u : new uint[] { 5, 7, 1, 3 }[(_motionStep / 2) % 4];
            foreach (var p in _maleProbePlayers)
                SendMotionProbeStep(p, direction, run);
            _motionStep++;
            _motionPacketAt += run ? 0.3f : 0.4f;
        }
        // Sends exactly two run steps during this stage, at phase 0.05 and 0.8, each paired with a
        // hurt notification while the attack set at stage entry is active.
        if (name == "AttackLateSteps" && _motionStep < 2)
        {
            if (phase >= (_motionStep == 0 ? 0.05f : 0.8f))
            {
                foreach (var p in _maleProbePlayers)
                {
                    SendMotionProbeStep(p, 5u, true);
                    p.NotifyCompanionHurt(1, true, false, MsgAttack.AttackType.Magic);
                }
                _motionStep++;
            }
        }

        Game.Window.Title = "Companion movement / real packet interpolation: " + name;
    }
    private void CaptureCompanionMotionProbe(GameTime time, double drawMs)
    {
        // Runs only when a probe directory is set and the clock has passed the next capture time.
        if (_motionTime < _motionCaptureAt || _maleProbeDirectory == null)
            return;
        // 1000/20/1000 is 0.05 s, giving 20 captures per second of game time whatever the draw
        // rate.
        _motionCaptureAt = _motionTime + (1000f / 20f / 1000f);
        var stage = MotionStageAt(_motionTime, out var phase);

        var device = Game.GraphicsDevice;

        var width = device.PresentationParameters.BackBufferWidth;
        var height = device.PresentationParameters.BackBufferHeight;
        // The pixel buffer and texture are created at the back-buffer size of the first capture
        // and reused afterwards.
        _motionPixels ??= new Color[width * height];
        _motionCaptureTexture ??= new Texture2D(device, width, height);
        // Copies the back buffer to the CPU and then into a texture, because SaveAsJpeg encodes
        // from a texture.
        device.GetBackBufferData(_motionPixels);
        _motionCaptureTexture.SetData(_motionPixels);
        // Frame files are numbered with four zero-padded digits, for example motion-0007.jpg, so
        // they sort in capture order.
        var name = $"motion-{_motionFrame++:D4}.jpg";
        using (var stream = File.Create(Path.Combine(_maleProbeDirectory, name)))
            _motionCaptureTexture.SaveAsJpeg(stream, width, height);

        _motionTrace.Add(new
        {
            time = _motionTime,
            phase = MotionStages[stage].Name,
            phaseTime = phase,
            image = name,
            low30Fps = false,
            worldFullyLoaded = IsWorldFullyLoaded,
            localOnly = _networkManager.IsLocalOnly,
            drawMilliseconds = drawMs,
            players = _maleProbePlayers.Select(p => new
            {
                p.UID,
                p.Mesh,
                p.X,
                p.Y,
                px = p.VisualX,
                py = p.VisualY,
                p.IsMoving,
                p.MoveSpeed,
                p.IsJumping,
                TemporaryAttackLock = p.CompanionAttackMotionLocked,
                p.Direction,
                VisualHeading = WorldState.GetCompanionVisualHeading(p),
                RenderedYaw = _maleTurning.TryGetValue(p.UID, out var turning) ? turning.Yaw : (float?)null,
                Route = _maleRoute.GetValueOrDefault(p.UID),
                MonkCropDecision = _characterModelManager?.GetMaleCompanionSnapshot(p.UID)
            }).ToArray()
        });
        // Once the clock reaches the sum of all stage durations, this writes the indented trace,
        // releases the capture texture, restores the saved cloth mode if there is one, and exits
        // the game.
        if (_motionTime >= MotionStages.Sum(s => s.Duration))
        {
            File.WriteAllText(Path.Combine(_maleProbeDirectory, "motion-report.json"), System.Text.Json.JsonSerializer.Serialize(_motionTrace, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            _motionCaptureTexture.Dispose();
            _motionCaptureTexture = null;
            if (_probeOriginalClothMode is { } originalClothMode)
                PerformanceSettings.CompanionCloth = originalClothMode;
            Game.Exit();
        }
    }

    private bool IsCompanionNpcVisible(Npc npc)
    {
        // Without a map renderer no NPC counts as visible, so nothing is requested or updated.
        if (_mapRenderer == null)
            return false;
        var center = _mapRenderer.WorldToScreenNative(_mapRenderer.EntityToWorld(npc.VisualX, npc.VisualY));
        var pp = Game.GraphicsDevice.PresentationParameters;
        // The 256-pixel margin lets models load and update shortly before they enter view. On a
        // 1920-wide buffer, centers from X −256 to 2176 pass.
        const float margin = 256f;
        return center.X >= -margin && center.Y >= -margin &&
               center.X <= pp.BackBufferWidth + margin && center.Y <= pp.BackBufferHeight + margin;
    }

    private void RequestCompanionNpcModels()
    {
        foreach (var npc in _worldState.Npcs)
        {
            if (!Companion3DPolicy.IsModernCompanionMesh(npc.Mesh)) continue;
            if (!IsCompanionNpcVisible(npc)) continue;
            _characterModelManager?.RequestCompanionModel(npc.Mesh, false);
        }
    }

    private void UpdateCompanionNpcs(GameTime gameTime)
    {
        // The seen set is rebuilt on every call and drives the removal pass at the end.
        _companionNpcSeen.Clear();
        foreach (var npc in _worldState.Npcs)
        {
            if (!Companion3DPolicy.IsModernCompanionMesh(npc.Mesh) ||
                !IsCompanionNpcVisible(npc))
                continue;
            _companionNpcSeen.Add(npc.UID);
            // When a UID now maps to a different Npc object or mesh, its old companion instance is
            // removed so it is rebuilt for the new one.
            if (_companionNpcObserved.TryGetValue(npc.UID, out var previous) &&
                (!ReferenceEquals(previous.Npc, npc) || previous.Mesh != npc.Mesh))
                _characterModelManager?.RemoveMaleCompanion(npc.UID);
            _companionNpcObserved[npc.UID] = (npc, npc.Mesh);

            // Infinity is passed on when the renderer or model manager is missing, since no
            // projection can be computed.
            var projectedHeight = float.PositiveInfinity;
            if (_mapRenderer != null && _characterModelManager != null)
            {
                var world = _mapRenderer.EntityToWorld(npc.VisualX, npc.VisualY);
                // Converts to model space by negating X, taking the height from the measured
                // terrain and scaling negated Y by DepthScale; DrawCompanionNpc uses the same
                // conversion, so the update and the draw agree.
                var position = new Vector3(-world.X, MeasuredActorHeight(world), -world.Y * SkinnedModelRenderer.DepthScale);
                projectedHeight = _characterModelManager.GetCompanionProjectedHeight(
                    npc.Mesh, position,
                    _playerModelZoom * (npc.Scale / 100f), Game.GraphicsDevice.PresentationParameters.BackBufferHeight);
            }
            _characterModelManager?.UpdateCompanion(npc.UID, npc.Mesh, default,
                (float)gameTime.ElapsedGameTime.TotalSeconds, false, projectedHeight);
        }
        // Iterates a snapshot because removing from the dictionary while enumerating its keys
        // would throw. UIDs not seen this frame, whether off-screen or gone, lose their instance.
        foreach (var uid in _companionNpcObserved.Keys.Where(uid => !_companionNpcSeen.Contains(uid)).ToArray())
        {
            _characterModelManager?.RemoveMaleCompanion(uid);
            _companionNpcObserved.Remove(uid);
        }
    }

    private void DrawCompanionNpc(Npc npc)
    {
        if (_mapRenderer == null || _characterModelManager == null)
            return;

        var world = _mapRenderer.EntityToWorld(npc.VisualX, npc.VisualY);
        var position = new Vector3(-world.X, MeasuredActorHeight(world), -world.Y * SkinnedModelRenderer.DepthScale);
        var rotation = CharacterModelManager.CompanionDirectionToRotation(npc.Direction);
        var scale = _playerModelZoom * (npc.Scale / 100f);
        // When the companion cannot be drawn yet, a loading placeholder is drawn at the same
        // position, rotation and scale.
        if (!_characterModelManager.DrawMaleCompanion(
            npc.UID, npc.Mesh, position, rotation, scale, 1f, false))
            _characterModelManager.DrawCompanionLoadingPlaceholder(
                npc.Mesh, position, rotation, scale);
    }

    /// <summary>
    /// All three conditions must hold: the probe flag, a local-only network and the environment
    /// variable set to exactly "1".
    /// </summary>
    private bool CompanionPerformanceProbeEnabled =>
        _maleProbe && _networkManager.IsLocalOnly &&
        Environment.GetEnvironmentVariable("COMPANIONS_PERFORMANCE_PROBE") == "1";

    private void UpdateCompanionPerformanceProbe()
    {
        // Stops after the last case, or while there is no local player to anchor the grid.
        if (_companionPerfStage >= CompanionPerfCases.Length || _worldState.LocalPlayer == null)
            return;
        var probe = CompanionPerfCases[_companionPerfStage];
        // Case setup runs once each time the stage index moves past the last applied case.
        if (_companionPerfApplied != _companionPerfStage)
        {
            _companionPerfApplied = _companionPerfStage;
            // On the first case the player array is still null, and the empty fallback skips the
            // loop.
            foreach (var existing in _maleProbePlayers ?? [])
                _worldState.DespawnPlayer(existing.UID);
            // Cache comparison removes only the probe instances and leaves other cached data in
            // place; otherwise every companion instance is cleared.
            if (CompanionCacheComparison)
            {
                foreach (var existing in _maleProbePlayers ?? [])
                    _characterModelManager.RemoveMaleCompanion(existing.UID);
            }
            else
            {
                _characterModelManager.ClearMaleCompanionInstances();
            }
            _companionPerformanceForceLod0 = probe.Original;
            ModernSkin8Policy.Enabled = CompanionCacheComparison || probe.Gpu;
            HairGpuPolicy.Enabled = CompanionPerfHairRequested && (CompanionCacheComparison || probe.Gpu);
            if (CompanionCacheComparison)
                CacheGpuPolicy.Enabled = true;
            PerformanceSettings.CompanionCloth = CompanionClothMode.Automatic;
            _camera.SetZoom(probe.Zoom);
            if (_mapRenderer != null)
                _mapRenderer.Zoom = probe.Zoom;
            // UIDs start at 2,100,000, and meshes cycle through the four ids by index modulo 4.
            _maleProbePlayers = Enumerable.Range(0, probe.Count).Select(index =>
                _worldState.SpawnPlayer(new MsgSpawnPlayer
                {
                    UID = 2_100_000 + (uint)index,
                    Mesh = (uint)CompanionPerfMeshIds[index % 4],
                    Name = $"Perf {index + 1}",
                    X = 430, Y = 378, IsCivilian = true, Level = 1, Angle = 7
                })!).ToArray();
            for (int index = 0; index < _maleProbePlayers.Length; index++)
            {
                var companion = _maleProbePlayers[index];
                companion.CivilianStateLoaded = true;
                companion.CivilianMasterUID = _worldState.LocalPlayer.UID + (index == 0 ? 0u : 100u);
                companion.HitPoints = companion.MaxHitPoints = 100;
            }
            // Collects the distinct meshes of every probe player except the first.
            _companionPerfCacheFamilies = _maleProbePlayers.Skip(1).Select(p => (int)p.Mesh).Distinct().ToArray();
            _companionPerfStageStarted = Stopwatch.GetTimestamp();
            _companionPerfFrame = 0;
            _companionPerfWall.Clear();
            _companionPerfDraw.Clear();
            _companionPerfPreviousTimestamp = 0;
            Game.Window.Title = $"Offline performance: {probe.Count} / zoom {probe.Zoom} / {(probe.Original ? "LOD0" : "automatic LOD")}";
        }
        // In cache comparison, the GPU cache stays on while the frame counter is below 45, or for
        // the whole case when the case uses the GPU.
        if (CompanionCacheComparison)
            CacheGpuPolicy.Enabled = _companionPerfFrame < 45 || probe.Gpu;

        // Re-pins every companion each frame. Six fit per row, columns are centred on the local
        // player, and rows start at −1; columns run along one diagonal and rows along the other.
        // For six players, index 0 has column −2.5 and row −1, so it lands at X−3.5, Y+1.5.
        for (int index = 0; index < _maleProbePlayers.Length; index++)
        {
            var p = _maleProbePlayers[index];
            var column = index % 6 - (Math.Min(probe.Count, 6) - 1) * 0.5f;
            var row = index / 6 - 1;
            var x = _worldState.LocalPlayer.VisualX + column + row;
            var y = _worldState.LocalPlayer.VisualY - column + row;
            p.X = (ushort)MathF.Round(x);
            p.Y = (ushort)MathF.Round(y);
            // Start, target and visual positions are equal, so the companions stay in a moving
            // state without drifting from their grid slots.
            p.StartX = p.TargetX = p.JumpStartX = p.JumpTargetX = p.VisualX = x;
            p.StartY = p.TargetY = p.JumpStartY = p.JumpTargetY = p.VisualY = y;
            p.MapID = _worldState.LocalPlayer.MapID;
            p.MoveDuration = 1;
            p.MoveProgress = 0;
            p.IsMoving = true;
            p.MoveSpeed = 8;
            p.IsDead = p.IsJumping = p.IsAttacking = p.IsBeingHit = p.IsCastingSpell = false;
            p.JumpHeightOffset = 0;
        }
    }
}
