/*
 * Runs a local preview of a private Player drawn through the 3D character model path, plus an
 * offline QA capture loop that photographs it. UpdateQualarexLocalPreview starts the preview once
 * deferred loading finishes. Each frame it then either drives the default-route probe or
 * re-requests the selected animation state, and when online it keeps the preview two tiles along X
 * from the local player. In capture mode, ApplyQualarexCapturePose sets one animation and
 * direction pair. CaptureQualarexLocalPreviewFrame then waits for readiness, samples frame
 * timings, saves a back-buffer PNG and rewrites report.json before moving to the next pair. These
 * methods share many _qualarex fields, which are reset per pose so one pose's measurements do not
 * leak into the next.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using MonoGameColor = Microsoft.Xna.Framework.Color;
using MonoGameRectangle = Microsoft.Xna.Framework.Rectangle;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Connection;
using RenraDex.Game.Maps;
using RenraDex.Game.Rendering;
using FontStashSharp;
using RenraDex.Core.Movement;
using RenraDex.Game.UI;
using RenraDex.Core;
using RenraDex.Game.Content;

namespace RenraDex.Game.Scenes
{
    public partial class WorldScene : Scene
    {
        private void EnableQualarexLocalPreview()
        {
            // Creates the preview Player only once, and only when a local player and a model
            // manager both exist; later calls return early because the field is already set.
            if (_qualarexLocalPreviewPlayer != null || _worldState.LocalPlayer == null || _characterModelManager == null) return;

            Player local = _worldState.LocalPlayer;
            // The UID counts down from a fixed high start until it matches neither a player known
            // to _worldState nor the local player. For example, if the start value and the one
            // below it are both taken, the loop stops two below the start.
            uint virtualUid = 0xFFFFEFFF;
            while (_worldState.GetPlayer(virtualUid) != null || virtualUid == local.UID) virtualUid--;
            // The Player is only stored in the field and is not added to _worldState here. It is
            // marked as a civilian owned by the local player and placed on the local tile, shifted
            // two tiles along X unless offline, where it sits on the local player.
            _qualarexLocalPreviewPlayer = new Player
            {
                UID = virtualUid,
                Name = "Qualarex - 3D REAL LOCAL",
                Mesh = 50010,
                Body = 10,
                IsCivilian = true,
                CivilianMasterUID = local.UID,
                CivilianStateLoaded = true,
                HitPoints = 100,
                MaxHitPoints = 100,
                MapID = local.MapID,
                Direction = ConquerAngle.West,
                X = (ushort)(local.X + (_qualarexOffline ? 0 : 2)),
                Y = (ushort)local.Y,
                VisualX = local.VisualX + (_qualarexOffline ? 0 : 2),
                VisualY = local.VisualY
            };
            // The 3D path is enabled before the facing and animation are set, because
            // SetQualarexPreviewAnimation reads the manager's readiness.
            _characterModelManager.EnableLocalQualarex3D();
            // Setting the facing also sets _qualarexYawRadians, which the free-turn and capture
            // code later adjust.
            SetQualarexFacing(ConquerAngle.West);
            SetQualarexPreviewAnimation(QualarexPreviewAnimation.Idle);
            // The default probe is set up last, after the preview player has its facing and
            // animation.
            InitializeQualarexDefaultProbe();
            LogFile.Write($"[QualarexTest] Private Player created uid={virtualUid} mesh=50010; excluded from WorldState and packets.");
        }

        private void DisableQualarexLocalPreview()
        {
            // Both instances are removed by UID before the fields are cleared, because the UIDs
            // are read from those fields. Clearing _qualarexLastDrawWas3D stops a later capture
            // from counting an old 3D draw toward readiness.
            if (_qualarexLocalPreviewPlayer != null) RemoveLiveQualarexInstance(_qualarexLocalPreviewPlayer.UID);
            if (_qualarexDefaultSecond != null) RemoveLiveQualarexInstance(_qualarexDefaultSecond.UID);
            _qualarexDefaultSecond = null;
            _qualarexLocalPreviewPlayer = null;
            _qualarexLastDrawWas3D = false;
        }

        private void SetQualarexPreviewAnimation(QualarexPreviewAnimation animation)
        {
            // Also sets _qualarexAnimationResolved, which CaptureQualarexLocalPreviewFrame needs
            // for readiness. On the default route the animation becomes movement on the first
            // instance: Idle stops it, Walk uses speed 5 and Run uses 8. There, resolved only
            // means the live 3D path is ready. Otherwise the animation name is sent to the manager
            // as a state string, and resolved is that call's result; it is false when the player
            // or the manager is missing.
            _qualarexSelectedAnimation = animation;
            if (QualarexLocalPreviewOptions.DefaultRoute && _qualarexLocalPreviewPlayer is { } defaultFirst)
            {
                defaultFirst.IsMoving = animation != QualarexPreviewAnimation.Idle;
                defaultFirst.MoveSpeed = animation == QualarexPreviewAnimation.Run ? 8f : animation == QualarexPreviewAnimation.Walk ? 5f : 0f;
                _qualarexAnimationResolved = _characterModelManager?.IsLiveQualarex3DReady == true;
            }
            else
            {
                _qualarexAnimationResolved = _qualarexLocalPreviewPlayer != null && _characterModelManager?.SetLocalQualarex3DState(animation.ToString()) == true;
            }
        }

        private void UpdateQualarexLocalPreview(GameTime gameTime)
        {
            // The start is deferred until deferred loading finishes and it runs once, because
            // _qualarexStartPending is cleared first.
            if (_qualarexStartPending && _deferredLoadingComplete && _characterModelManager != null)
            {
                _qualarexStartPending = false;
                EnableQualarexLocalPreview();
                if (_mapRenderer != null) _mapRenderer.Zoom = QualarexLocalPreviewOptions.InitialZoom;
                _camera.SetZoom(QualarexLocalPreviewOptions.InitialZoom);
                _pendingCityIntroName = null;
            }

            // After the one-time start, the method does nothing until a preview player exists.
            if (_qualarexLocalPreviewPlayer == null) return;
            if (QualarexLocalPreviewOptions.DefaultRoute)
            {
                UpdateQualarexDefaultProbe(gameTime);
            }
            else
            {
                // The selected state is re-sent every frame, so _qualarexAnimationResolved always
                // reflects the manager's current answer rather than the answer at selection time.
                _qualarexAnimationResolved = _characterModelManager?.SetLocalQualarex3DState(_qualarexSelectedAnimation.ToString()) == true;
            }

            // Online, the preview is pinned two tiles along X from the local player each frame.
            // The clamp stops local.X + 2 from wrapping, so 65534 + 2 becomes 65535, not 0.
            // Offline, HandleQualarexOfflineInput moves it instead.
            if (!_qualarexOffline && _worldState.LocalPlayer is { } local)
            {
                _qualarexLocalPreviewPlayer.MapID = local.MapID;
                _qualarexLocalPreviewPlayer.X = (ushort)Math.Clamp(local.X + 2, 0, ushort.MaxValue);
                _qualarexLocalPreviewPlayer.Y = local.Y;
                _qualarexLocalPreviewPlayer.VisualX = local.VisualX + 2f;
                _qualarexLocalPreviewPlayer.VisualY = local.VisualY;
            }
            // Capture runs only offline, off the default route, with Capture enabled, not yet
            // finished, and with the world fully loaded.
            if (_qualarexOffline && !QualarexLocalPreviewOptions.DefaultRoute && QualarexLocalPreviewOptions.Capture &&
                !_qualarexCaptureFinished && IsWorldFullyLoaded)
            {
                // On the first qualifying frame, a folder is created under qa in the app
                // directory. It is named from the optional QA label and a UTC timestamp; a label
                // run1 gives qualarex3d-run1- followed by the timestamp. The first pose is then
                // applied.
                if (!_qualarexCaptureStarted)
                {
                    _qualarexCaptureStarted = true;
                    _qualarexCaptureDirectory = Path.Combine(AppContext.BaseDirectory,
                        "qa", "qualarex3d-" + (_qualarexQa.Label == null ? "" : _qualarexQa.Label + "-") + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
                    Directory.CreateDirectory(_qualarexCaptureDirectory);
                    ApplyQualarexCapturePose();
                }
                // The wait grows by each frame's elapsed seconds. The non-fixed capture path
                // compares against it, and each pose and probe resets it to zero.
                _qualarexCaptureWait += (float)gameTime.ElapsedGameTime.TotalSeconds;
            }
        }

        private void SetQualarexFacing(ConquerAngle direction)
        {
            if (_qualarexLocalPreviewPlayer != null) _qualarexLocalPreviewPlayer.Direction = direction;
            // The yaw is taken from the manager's rotation for that direction plus half a turn. It
            // is set even when no preview player exists.
            _qualarexYawRadians = CharacterModelManager.DirectionToRotation(direction) + MathF.PI;
        }

        private void HandleQualarexOfflineInput(GameTime gameTime)
        {
            // Every early exit below still stores the keys in _qualarexPreviousKeys, because
            // Pressed compares against them. Skipping the store would make a key held across an
            // ignored frame count as a fresh press.
            KeyboardState keys = Keyboard.GetState();
            bool Pressed(Keys key) => keys.IsKeyDown(key) && _qualarexPreviousKeys.IsKeyUp(key);
            // Input is ignored while the window is inactive or chat has focus, so typing in chat
            // does not drive the preview.
            if (!Game.IsActive || _bottomHud!.IsChatActive)
            {
                _qualarexPreviousKeys = keys;
                return;
            }
            // Escape exits the game even before a preview player exists.
            if (Pressed(Keys.Escape)) { Game.Exit(); return; }
            if (_qualarexLocalPreviewPlayer == null) { _qualarexPreviousKeys = keys; return; }
            // During an unfinished capture, input is ignored, so only the capture sequence sets
            // animation and facing.
            if (QualarexLocalPreviewOptions.Capture && !_qualarexCaptureFinished) { _qualarexPreviousKeys = keys; return; }
            if (Pressed(Keys.D1) || Pressed(Keys.NumPad1)) SetQualarexPreviewAnimation(QualarexPreviewAnimation.Idle);
            if (Pressed(Keys.D2) || Pressed(Keys.NumPad2)) SetQualarexPreviewAnimation(QualarexPreviewAnimation.Walk);
            if (Pressed(Keys.D3) || Pressed(Keys.NumPad3)) SetQualarexPreviewAnimation(QualarexPreviewAnimation.Run);
            // Arrow keys snap the facing to a discrete direction; Q and E then turn the yaw
            // freely.
            ConquerAngle? discrete = DirectionHelper.FromArrowKeys(keys.IsKeyDown(Keys.Up), keys.IsKeyDown(Keys.Down), keys.IsKeyDown(Keys.Left), keys.IsKeyDown(Keys.Right));
            if (discrete != null) SetQualarexFacing(discrete.Value);
            float turn = (keys.IsKeyDown(Keys.E) ? 1f : 0f) - (keys.IsKeyDown(Keys.Q) ? 1f : 0f);
            // The turn rate is PI/2 radians per second, so holding E for one second adds 90
            // degrees. WrapAngle keeps the yaw within -PI to PI.
            _qualarexYawRadians = MathHelper.WrapAngle(_qualarexYawRadians + turn * MathF.PI * 0.5f * (float)gameTime.ElapsedGameTime.TotalSeconds);
            float zoomDirection = (keys.IsKeyDown(Keys.OemPlus) || keys.IsKeyDown(Keys.Add) ? 1f : 0f) -
                                  (keys.IsKeyDown(Keys.OemMinus) || keys.IsKeyDown(Keys.Subtract) ? 1f : 0f);
            if (zoomDirection != 0f && _mapRenderer != null)
            {
                // Zoom scales exponentially from the renderer's target zoom by e^(±dt) per frame,
                // clamped to 0.3–3.0. For example, from 1.0 with a frame of 0.016 s, one frame
                // gives about 1.016, and a full second of + multiplies zoom by about 2.72.
                float zoom = Math.Clamp(_mapRenderer.TargetZoom * MathF.Exp(zoomDirection * (float)gameTime.ElapsedGameTime.TotalSeconds),
                    0.3f, 3.0f);
                _mapRenderer.Zoom = zoom;
                _camera.SetZoom(zoom);
            }
            ConquerAngle? movement = DirectionHelper.FromArrowKeys(keys.IsKeyDown(Keys.W), keys.IsKeyDown(Keys.S), keys.IsKeyDown(Keys.A), keys.IsKeyDown(Keys.D));
            if (movement.HasValue)
            {
                // WASD moves the preview. Moving from Idle switches to Walk, while Run stays Run.
                if (_qualarexSelectedAnimation == QualarexPreviewAnimation.Idle) SetQualarexPreviewAnimation(QualarexPreviewAnimation.Walk);
                SetQualarexFacing(movement.Value);
                float dx = DirectionHelper.GetDeltaX(movement.Value);
                float dy = DirectionHelper.GetDeltaY(movement.Value);
                // The direction deltas are normalised, so diagonal steps cover the same distance
                // as straight ones.
                float length = MathF.Sqrt(dx * dx + dy * dy);
                // The step is frame seconds, capped at 0.1, times 4 tiles per second for Run or 2
                // otherwise. A 0.5 s stall at Walk therefore moves only 0.2 tiles.
                float distance = Math.Min((float)gameTime.ElapsedGameTime.TotalSeconds, 0.1f) *
                                 (_qualarexSelectedAnimation == QualarexPreviewAnimation.Run ? 4.0f : 2.0f);
                float nextX = _qualarexLocalPreviewPlayer.VisualX + dx / length * distance;
                float nextY = _qualarexLocalPreviewPlayer.VisualY + dy / length * distance;
                // The candidate position is rounded to a tile. It is accepted only if both axes
                // are above zero and below ushort.MaxValue and the movement controller reports the
                // tile walkable. With no controller, the move is refused.
                int gridX = (int)MathF.Round(nextX);
                int gridY = (int)MathF.Round(nextY);
                if (gridX > 0 && gridY > 0 && gridX < ushort.MaxValue && gridY < ushort.MaxValue &&
                    (_movementController?.IsWalkable(gridX, gridY) ?? false))
                {
                    _qualarexLocalPreviewPlayer.VisualX = nextX;
                    _qualarexLocalPreviewPlayer.VisualY = nextY;
                    _qualarexLocalPreviewPlayer.X = (ushort)gridX;
                    _qualarexLocalPreviewPlayer.Y = (ushort)gridY;
                    // On success the local player is moved to the same tile and visual position,
                    // so the local player follows the preview.
                    Player local = _worldState.LocalPlayer!;
                    local.X = _qualarexLocalPreviewPlayer.X; local.Y = _qualarexLocalPreviewPlayer.Y;
                    local.VisualX = nextX; local.VisualY = nextY;
                }
            }
            _qualarexPreviousKeys = keys;
        }

        private void DrawQualarexLocalPreviewFooter(SpriteBatch spriteBatch)
        {
            // Online, nothing is drawn until the preview exists; offline, the bar shows even
            // without it.
            if (!_qualarexOffline && _qualarexLocalPreviewPlayer == null) return;
            int width = Game.GraphicsDevice.Viewport.Width;
            int height = Game.GraphicsDevice.Viewport.Height;
            // Later assignments override earlier ones in this order: offline controls, the online
            // command hint, the default-route instance count, capture progress, and finally any
            // model error from the manager.
            string message = $"QUALAREX - 3D REAL LOCAL | {_qualarexSelectedAnimation} | 1 Idle / 2 Walk / 3 Run | Q/E: giro libre | +/-: zoom | WASD: mover | Esc: salir";
            if (!_qualarexOffline)
                message = $"QUALAREX - 3D REAL LOCAL | {_qualarexSelectedAnimation} | yuntest idle/walk/run [0-7] | yuntest off";
            if (QualarexLocalPreviewOptions.DefaultRoute)
                message = $"QUALAREX - RUTA DEFAULT 3D | {(_qualarexDefaultSecond == null ? 1 : 2)} instancias por UID | 1 Idle / 2 Walk / 3 Run | Esc: salir";
            if (_qualarexCaptureStarted && !_qualarexCaptureFinished)
                message = $"QUALAREX - CAPTURA 3D REAL {_qualarexCaptureIndex + 1}/24 | {_qualarexSelectedAnimation} | Esperando texturas y fotograma";
            string? modelError = _characterModelManager?.LocalQualarex3DError;
            if (modelError != null) message = "QUALAREX 3D: " + modelError;
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp);
            // Math.Max pins the bar and text to the top edge on viewports shorter than 155 or 151
            // px, instead of giving them a negative Y.
            spriteBatch.Draw(Game.Pixel, new MonoGameRectangle(0, Math.Max(0, height - 155), width, 29), new MonoGameColor(0, 0, 0, 215));
            Game.FontSystem.GetFont(14).DrawText(spriteBatch, message, new Vector2(10, Math.Max(0, height - 151)), new MonoGameColor(255, 225, 135));
            spriteBatch.End();
        }

        private void ApplyQualarexCapturePose()
        {
            // The previous animation is read before SetQualarexPreviewAnimation overwrites it; the
            // first pose records "Initial" instead.
            _qualarexTransitionFrom = _qualarexCaptureIndex == 0 ? "Initial" : _qualarexSelectedAnimation.ToString();
            // The pose clock restarts here, so poseToReadyMs and the 30 s timeout are measured
            // from this pose request.
            _qualarexPoseClock.Restart();
            // The capture index runs through animations first and directions second. With D
            // directions, index i uses animation i / D and direction i % D; with 8 directions,
            // index 10 is animation 1 and direction 2.
            SetQualarexPreviewAnimation(QualarexCaptureAnimations[_qualarexCaptureIndex / QualarexCaptureDirections.Length]);
            int direction = QualarexCaptureDirections[_qualarexCaptureIndex % QualarexCaptureDirections.Length];
            SetQualarexFacing((ConquerAngle)(byte)direction);
            // Directions 1 and 3 get an extra yaw nudge of 11.25° and 17.5° on top of the facing
            // set by SetQualarexFacing.
            if (direction == 1) _qualarexYawRadians += MathHelper.ToRadians(11.25f);
            if (direction == 3) _qualarexYawRadians += MathHelper.ToRadians(17.5f);
            // Clearing the first snapshot puts CaptureQualarexLocalPreviewFrame back into its
            // waiting phase for the new pose. The other resets keep this pose's timings separate
            // from the previous one.
            _qualarexCaptureFirstSnapshot = null;
            _qualarexCaptureWait = 0;
            _qualarexFrameTimes.Clear();
            _qualarexDrawCpuTimes.Clear();
            _qualarexTransitionDrawTimes.Clear();
            _qualarexReadyClock.Reset(); _qualarexMeasurementClock.Reset();
            _qualarexPoseToReadyMs = 0; _qualarexLoadingFrames = 0;
            _qualarexBenchmarkStartApplied = false;
            _qualarexFixedCapturePending = false; _qualarexFixedCaptureApplied = false;
            _qualarexMotionEndSnapshot = null;
        }

        internal static bool IsQualarexClothSnapshotReady(JsonElement state)
        {
            // A snapshot passes only if it is an object with an animation name and time, and a
            // deformation block reporting exactly 9 active cache meshes. Its vertex cache must be
            // enabled and carry exactly 9 loaded tracks, its own time and an active clip name. Any
            // missing property or wrong JSON kind returns false rather than throwing.
            if (state.ValueKind != JsonValueKind.Object ||
                !state.TryGetProperty("animation", out JsonElement animation) || animation.ValueKind != JsonValueKind.String ||
                !TryGetDoubleProperty(state, "animationTime", out double snapshotTime) ||
                !state.TryGetProperty("deformation", out JsonElement deformation) || deformation.ValueKind != JsonValueKind.Object ||
                !TryGetDoubleProperty(deformation, "activeCacheMeshCount", out double activeMeshes) || activeMeshes != 9 ||
                !deformation.TryGetProperty("vertexCache", out JsonElement cache) || cache.ValueKind != JsonValueKind.Object ||
                !cache.TryGetProperty("enabled", out JsonElement enabledElement) || enabledElement.ValueKind != JsonValueKind.True ||
                !TryGetDoubleProperty(cache, "loadedTracks", out double loadedTracks) || loadedTracks != 9 ||
                !TryGetDoubleProperty(cache, "animationTime", out double cacheTime) ||
                !cache.TryGetProperty("activeClip", out JsonElement clip) || clip.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            // The cache must also play the same clip as the animation, compared ordinally, and the
            // two times must agree within 0.0001.
            return string.Equals(animation.GetString(), clip.GetString(), StringComparison.Ordinal) &&
                   Math.Abs(snapshotTime - cacheTime) <= 0.0001;
        }

        public void CaptureQualarexLocalPreviewFrame(GameTime gameTime, double sceneDrawCpuMs = 0)
        {
            // Each call advances a per-pose sequence: wait for readiness, optionally warm up and
            // measure, save the PNG and report, then advance. Default-route capture is handed off
            // entirely, and outside an active offline capture nothing happens.
            if (QualarexLocalPreviewOptions.DefaultRoute) { CaptureQualarexDefaultFrame(gameTime, sceneDrawCpuMs); return; }
            if (!_qualarexOffline || !_qualarexCaptureStarted || _qualarexCaptureFinished || _qualarexLocalPreviewPlayer == null) return;
            double frameMs = gameTime.ElapsedGameTime.TotalMilliseconds;
            // Readiness requires the manager's local 3D path, a 3D draw on the last frame, and a
            // resolved animation.
            bool ready = _characterModelManager?.IsLocalQualarex3DReady == true && _qualarexLastDrawWas3D && _qualarexAnimationResolved;
            // In the waiting phase, every frame is counted and its draw time kept until the first
            // ready snapshot arrives.
            if (_qualarexCaptureFirstSnapshot == null)
            {
                _qualarexLoadingFrames++;
                _qualarexTransitionDrawTimes.Add(sceneDrawCpuMs);
                if (ready)
                {
                    object? firstSnapshot = _characterModelManager?.GetLocalQualarex3DSnapshot();
                    // With fixed pose enabled, the first snapshot must also pass the cloth check;
                    // otherwise readiness alone is enough.
                    bool fixedClothReady = !_qualarexQa.FixedPoseEnabled || IsQualarexClothSnapshotReady(JsonSerializer.SerializeToElement(
                        firstSnapshot));
                    if (fixedClothReady)
                    {
                        _qualarexCaptureFirstSnapshot = firstSnapshot;
                        _qualarexCaptureWait = 0;
                        // The latency from the pose request to this first ready frame is recorded,
                        // and the ready clock starts timing the warmup.
                        _qualarexPoseToReadyMs = _qualarexPoseClock.Elapsed.TotalMilliseconds;
                        _qualarexReadyClock.Restart();
                        if (_qualarexQa.FixedPoseEnabled)
                        {
                            // Fixed-pose runs append a transition record and rewrite all of
                            // transitions.json, so the file holds every transition recorded so
                            // far.
                            _qualarexTransitions.Add(new
                            {
                                from = _qualarexTransitionFrom,
                                to = _qualarexSelectedAnimation.ToString(),
                                replacedBeforeReady = _qualarexTransitionFrom != _qualarexSelectedAnimation.ToString(),
                                returnIdle = _qualarexReturnIdleProbe,
                                direction = (int)_qualarexLocalPreviewPlayer.Direction,
                                killLatencyMs = _qualarexPoseToReadyMs,
                                firstReadyFrame = _qualarexLoadingFrames,
                                firstDrawCpuMs = _qualarexTransitionDrawTimes.Count > 0 ? _qualarexTransitionDrawTimes[0] : 0,
                                firstSceneDrawCpuMs = sceneDrawCpuMs,
                                loadingDrawCpuMs = SummarizeQualarexFrameTimes(_qualarexTransitionDrawTimes),
                                firstDrawSnapshot = firstSnapshot,
                                note = "SetState request through first Draw with matching skeleton/cache. Draw CPU includes cache IO and possible GPU synchronization; not isolated disk IO."
                            });
                            File.WriteAllText(Path.Combine(_qualarexCaptureDirectory!, "transitions.json"),
                                JsonSerializer.Serialize(_qualarexTransitions, new JsonSerializerOptions { WriteIndented = true }));
                            // In the return-to-Idle probe, the first ready Idle frame ends the
                            // capture without saving a PNG.
                            if (_qualarexReturnIdleProbe) { FinishQualarexCapture(); return; }
                        }
                    }
                }
                // The frame that becomes ready returns too, so the warmup begins next frame. A
                // frame that is not ready keeps returning until 30 s pass, then falls through.
                if (_qualarexCaptureFirstSnapshot != null || _qualarexPoseClock.Elapsed.TotalSeconds < 30.0) return;
            }
            // Reaching here in the return-to-Idle probe means it timed out, so a failure
            // transition is written and the capture ends.
            if (_qualarexReturnIdleProbe)
            {
                _qualarexTransitions.Add(new
                {
                    from = _qualarexTransitionFrom,
                    to = "Idle",
                    replacedBeforeReady = true,
                    returnIdle = false,
                    note = "No synchronized Idle cache within 30 seconds",
                    elapsedMs = _qualarexPoseClock.Elapsed.TotalMilliseconds
                });
                File.WriteAllText(Path.Combine(_qualarexCaptureDirectory!, "transitions.json"),
                    JsonSerializer.Serialize(_qualarexTransitions, new JsonSerializerOptions { WriteIndented = true }));
                FinishQualarexCapture();
                return;
            }
            // Fixed-pose timing happens in three stages after readiness: first a warmup of
            // QualarexQaWarmupSeconds, then one frame that starts the clock, then 3 s of collected
            // samples. After that a capture is flagged pending, and the PNG is taken on a later
            // frame.
            if (_qualarexQa.FixedPoseEnabled && _qualarexCaptureFirstSnapshot != null && !_qualarexFixedCapturePending)
            {
                if (_qualarexReadyClock.Elapsed.TotalSeconds < QualarexQaWarmupSeconds) return;
                // Starting the clock returns without sampling, so the frame that starts it is not
                // counted.
                if (!_qualarexMeasurementClock.IsRunning) { _qualarexMeasurementClock.Start(); return; }
                _qualarexFrameTimes.Add(frameMs); _qualarexDrawCpuTimes.Add(sceneDrawCpuMs);
                if (_qualarexMeasurementClock.Elapsed.TotalSeconds < 3.0) return;
                _qualarexMeasurementClock.Stop();
                // The snapshot at the end of measurement is kept and written to the report as
                // motionEndSnapshot.
                _qualarexMotionEndSnapshot = _characterModelManager?.GetLocalQualarex3DSnapshot();
                _qualarexFixedCapturePending = true;
                return;
            }
            if (!_qualarexQa.FixedPoseEnabled)
            {
                _qualarexFrameTimes.Add(frameMs);
                _qualarexDrawCpuTimes.Add(sceneDrawCpuMs);
                // Non-fixed capture samples every frame. It saves after 3 s once ready, or after
                // 30 s regardless. At 3.1 s a ready pose saves, while a pose that is not ready
                // keeps waiting.
                if (_qualarexCaptureWait < 3.0f || (!ready && _qualarexCaptureWait < 30.0f)) return;
            }
            // The snapshot is read again at save time, so the checks below use the state shown in
            // the saved frame.
            JsonElement state = JsonSerializer.SerializeToElement(_characterModelManager?.GetLocalQualarex3DSnapshot());
            bool clothSnapshotReady = IsQualarexClothSnapshotReady(state);
            bool poseReady = !_qualarexQa.FixedPoseEnabled;
            // For fixed pose, once _qualarexFixedCaptureApplied is set, the animation time must
            // equal the configured pose time wrapped by the clip duration, within 0.0001. For
            // example, a pose time of 2.5 with duration 2.0 must read 0.5. Without those fields,
            // or before the flag is set, poseReady stays false.
            if (_qualarexQa.FixedPoseEnabled && _qualarexFixedCaptureApplied && state.ValueKind == JsonValueKind.Object &&
                state.TryGetProperty("duration", out JsonElement durationElement) && durationElement.TryGetDouble(out double duration) &&
                duration > 0 && state.TryGetProperty("animationTime", out JsonElement timeElement) && timeElement.TryGetDouble(out double actualTime))
            {
                poseReady = Math.Abs(actualTime - _qualarexQa.PoseTimeSeconds % duration) <= 0.0001;
            }
            // This final ready value goes into the report, and the PNG is saved even when it is
            // false.
            ready = ready && state.ValueKind == JsonValueKind.Object &&
                    state.TryGetProperty("ready3D", out JsonElement ready3D) && ready3D.GetBoolean() && clothSnapshotReady && poseReady;
            // File names sort in capture order; index 0, Walk and direction 3 give
            // 01_Walk_dir3.png.
            string fileName = $"{_qualarexCaptureIndex + 1:D2}_{_qualarexSelectedAnimation}_dir{(int)_qualarexLocalPreviewPlayer.Direction}.png";
            GraphicsDevice device = Game.GraphicsDevice;
            int width = device.PresentationParameters.BackBufferWidth;
            int height = device.PresentationParameters.BackBufferHeight;
            Stopwatch pngSaveClock = Stopwatch.StartNew();
            // The back buffer is copied into a new texture only to encode it as PNG. checked makes
            // an overflowing width*height throw instead of allocating a wrong-sized array, and the
            // stopwatch times only this copy and save.
            Microsoft.Xna.Framework.Color[] backBuffer = new Microsoft.Xna.Framework.Color[checked(width * height)];
            device.GetBackBufferData(backBuffer);
            using (var capture = new Texture2D(device, width, height))
            using (Stream stream = File.Create(Path.Combine(_qualarexCaptureDirectory!, fileName)))
            {
                capture.SetData(backBuffer);
                capture.SaveAsPng(stream, width, height);
            }
            pngSaveClock.Stop();
            double[] frameTimes = _qualarexFrameTimes.ToArray();
            // Each saved frame adds one record with position, timings, QA settings, device details
            // and snapshots, and report.json is rewritten in full each time.
            _qualarexCaptureRecords.Add(new
            {
                file = fileName, utc = DateTime.UtcNow, mapId = _worldState.CurrentMapID,
                x = _qualarexLocalPreviewPlayer.VisualX, y = _qualarexLocalPreviewPlayer.VisualY,
                animation = _qualarexSelectedAnimation.ToString(), direction = (int)_qualarexLocalPreviewPlayer.Direction,
                angleDegrees = MathHelper.ToDegrees(_qualarexYawRadians), zoom = _mapRenderer?.EffectiveZoom,
                renderPath = "CharacterModelManager.DrawNpc/SkinnedModelRenderer", drawCount = _qualarex3DDrawCount,
                frame = SummarizeQualarexFrameTimes(_qualarexFrameTimes),
                drawCpu = SummarizeQualarexFrameTimes(_qualarexDrawCpuTimes),
                presentToPresentMs = frameTimes, drawCpuMs = _qualarexDrawCpuTimes.ToArray(),
                timing = new
                {
                    frameIntervalApi = "GameTime.ElapsedGameTime, whole-client frames; Stopwatch for scene Draw CPU submission and wall-clock windows",
                    sameClockForAllIntervals = true,
                    catchUpAccepted = true,
                    timestepDropped = false,
                    totalElapsedSeconds = _qualarexQa.FixedPoseEnabled ? _qualarexMeasurementClock.Elapsed.TotalSeconds : _qualarexCaptureWait,
                    warmupSeconds = _qualarexQa.FixedPoseEnabled ? QualarexQaWarmupSeconds : 0,
                    poseToReadyMs = _qualarexPoseToReadyMs,
                    firstReadyFrame = _qualarexLoadingFrames,
                    pngSaveCpuMs = pngSaveClock.Elapsed.TotalMilliseconds,
                    pngSaveIsolated = true,
                    gpuExecutionTimed = false
                },
                qa = new { label = _qualarexQa.Label, fixedPose = _qualarexQa.FixedPoseEnabled, poseTime = _qualarexQa.PoseTimeSeconds,
                    poseTimeExact = poseReady, highFidelityEnabled = SkinnedModelRenderer.MaterialEnhancementsEnabled,
                    reducedLightingApplied = _qualarexQa.FixedPoseEnabled, environment = "Day", exposure = 0.5f,
                    sunDirection = new { x = _characterModelManager?.ShadowSystem.SunDirection.X ?? Vector3.Zero.X,
                        y = _characterModelManager?.ShadowSystem.SunDirection.Y ?? Vector3.Zero.Y,
                        z = _characterModelManager?.ShadowSystem.SunDirection.Z ?? Vector3.Zero.Z },
                    frameLimit = Game.TargetFps, presentInterval = device.PresentationParameters.PresentationInterval.ToString(),
                    msaaSamples = device.PresentationParameters.MultiSampleCount, gpu = device.Adapter.Description },
                resident3DBefore = _qualarexLastDrawWas3D,
                firstDrawSnapshot = _qualarexCaptureFirstSnapshot, motionEndSnapshot = _qualarexMotionEndSnapshot,
                gameTimeTotalSeconds = gameTime.TotalGameTime.TotalSeconds, elapsedSeconds = _qualarexCaptureWait,
                backBufferWidth = width, backBufferHeight = height,
                offline = _networkManager.IsLocalOnly, connected = _networkManager.IsConnected,
                snapshot = state, readyCriteriaSatisfied = clothSnapshotReady, resident3D = ready, ready3D = ready
            });
            File.WriteAllText(Path.Combine(_qualarexCaptureDirectory!, "report.json"),
                JsonSerializer.Serialize(_qualarexCaptureRecords, new JsonSerializerOptions { WriteIndented = true }));
            LogFile.Write($"[QualarexTest] Captured {fileName}, resident={ready}, output={_qualarexCaptureDirectory}");
            _qualarexCaptureIndex++;
            // After the last animation and direction pair, fixed-pose runs start a return-to-Idle
            // probe facing West instead of finishing. The probe clears the waiting state but
            // leaves the measured timing lists as they are.
            if (_qualarexCaptureIndex >= QualarexCaptureAnimations.Length * QualarexCaptureDirections.Length)
            {
                if (_qualarexQa.FixedPoseEnabled)
                {
                    _qualarexReturnIdleProbe = true;
                    _qualarexTransitionFrom = _qualarexSelectedAnimation.ToString();
                    _qualarexPoseClock.Restart();
                    SetQualarexPreviewAnimation(QualarexPreviewAnimation.Idle);
                    SetQualarexFacing(ConquerAngle.West);
                    _qualarexCaptureFirstSnapshot = null;
                    _qualarexCaptureWait = 0;
                    _qualarexTransitionDrawTimes.Clear();
                    _qualarexLoadingFrames = 0; _qualarexBenchmarkStartApplied = false;
                    _qualarexFixedCapturePending = false; _qualarexFixedCaptureApplied = false;
                    return;
                }
                FinishQualarexCapture();
                return;
            }
            // Otherwise the next pair is applied and waiting starts again on the following call.
            ApplyQualarexCapturePose();
        }

        private void FinishQualarexCapture()
        {
            // Setting the finished flag ends both the capture sequence and the input block in
            // HandleQualarexOfflineInput. The preview then returns to Idle facing West, and the
            // game exits if configured to.
            _qualarexCaptureFinished = true;
            SetQualarexPreviewAnimation(QualarexPreviewAnimation.Idle);
            SetQualarexFacing(ConquerAngle.West);
            LogFile.Write("[QualarexTest] CAPTURE_COMPLETE " + _qualarexCaptureDirectory);
            if (QualarexLocalPreviewOptions.ExitAfterCapture)
                Game.Exit();
        }
    }
}
