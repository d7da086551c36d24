/*
 * Handles floor-item pickup, footstep sounds and the separate 3D map shown for map ID 61002. A
 * pickup either fires at once when the item is within one tile or walks there and is finished by
 * CheckPendingFloorItemPickup once movement stops; _pendingPickupItemUID and _isPickingUpItem
 * carry that request between frames. For map 61002, UpdateIndependentPalaceMap drives
 * UpdateMeasuredMapPreview each frame: a first call schedules a background walk-surface load and
 * shader preparation, later calls collect the results, build the renderer and stream regions. The
 * map counts as active only once both the renderer and the surface projection are ready.
 * DisposeMeasuredMapPreview tears all of it down on leaving.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Audio;
using RenraDex.Game.Content;
using RenraDex.Game.Maps;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.IndependentWorld3D;
using RenraDex.Game.UI;

namespace RenraDex.Game.Scenes
{
    public partial class WorldScene
    {
        /// <summary>
        /// Draws three columns of three stacked coins each, out of rectangles offset from center
        /// and scaled by scale; column x offsets are -13, -5 and 3, and the middle column sits 5
        /// units higher. For the middle column the layers land at y 0, -3 and -6.
        /// </summary>
        private static void DrawFloorCoinPile(SpriteBatch spriteBatch, Texture2D pixel, Vector2 center, bool cps, float opacity, float scale)
        {
            // cps picks one of two colour pairs, and both colours are multiplied by opacity so the
            // pile fades as a whole.
            Color rim = (cps ? new Color(32, 99, 119) : new Color(112, 82, 30)) * opacity;
            Color face = (cps ? Color.LightCyan : new Color(224, 218, 179)) * opacity;
            for (int column = 0; column < 3; column++)
            {
                int xBase = -13 + column * 8;
                int yBase = 5 - (column == 1 ? 5 : 0);
                for (int step = 0; step < 3; step++)
                {
                    DrawLootRectangle(spriteBatch, pixel, center, xBase, yBase - step * 3, 11, 5, rim, scale);
                    // The face strip is inset by one unit and drawn after the rim so it covers the
                    // top of each 11x5 coin.
                    DrawLootRectangle(spriteBatch, pixel, center, xBase + 1, yBase - step * 3, 9, 2, face, scale);
                }
            }
        }

        /// <summary>
        /// Starts a pickup either at once or after walking; effect items, dead items and a missing
        /// player or movement controller are ignored.
        /// </summary>
        private void StartFloorItemPickup(FloorItem floorItem)
        {
            if (_worldState.LocalPlayer == null || _movementController == null || !floorItem.Alive || floorItem.IsEffect)
                return;

            // The pending state is set before the range check; PerformFloorItemPickup clears it
            // again on the immediate path.
            _pendingPickupItemUID = floorItem.UID;
            _isPickingUpItem = true;

            int distX = Math.Abs(_worldState.LocalPlayer.X - floorItem.X);
            int distY = Math.Abs(_worldState.LocalPlayer.Y - floorItem.Y);

            // Chebyshev distance, so all eight neighbouring tiles count as in range: player
            // (10,10) and item (11,9) give max(1,1)=1 and pick up at once.
            if (Math.Max(distX, distY) <= 1)
            {
                PerformFloorItemPickup(floorItem);
                return;
            }

            // When MoveTo returns false no path was started, so the pending state is cleared right
            // away instead of waiting for CheckPendingFloorItemPickup.
            if (_movementController.MoveTo((int)_worldState.LocalPlayer.X, (int)_worldState.LocalPlayer.Y, (int)floorItem.X, (int)floorItem.Y))
            {
                RenraDex.Game.UI.DebugConsole.Instance.Log($"Walking to pick up: {floorItem.GetDisplayName()} at ({floorItem.X}, {floorItem.Y})");
                LogFile.Write($"[FloorItem] Walking to pick up: UID={floorItem.UID} Name={floorItem.GetDisplayName()} at ({floorItem.X}, {floorItem.Y})");
            }
            else
            {
                _pendingPickupItemUID = 0;
                _isPickingUpItem = false;
                RenraDex.Game.UI.DebugConsole.Instance.Log($"Cannot reach item: {floorItem.GetDisplayName()}");
                LogFile.Write($"[FloorItem] Cannot reach item: UID={floorItem.UID} - no path found");
            }
        }

        /// <summary>
        /// Drops a pending walk-to-pickup and clears the path being followed; it does nothing when
        /// no pickup is pending, so an unrelated path is left alone.
        /// </summary>
        private void CancelPendingFloorItemPickup()
        {
            if (!_isPickingUpItem)
                return;

            _pendingPickupItemUID = 0;
            _isPickingUpItem = false;
            _movementController?.ClearPath();
        }

        /// <summary>
        /// Sends the pickup request and starts local feedback; the pickup sound plays straight
        /// after the packet is sent, with no wait for any reply in this code.
        /// </summary>
        private void PerformFloorItemPickup(FloorItem floorItem)
        {
            if (_worldState.LocalPlayer == null || !floorItem.Alive || floorItem.IsEffect)
                return;

            // Clearing the pending state first stops CheckPendingFloorItemPickup from sending a
            // second packet for the same item.
            _pendingPickupItemUID = 0;
            _isPickingUpItem = false;

            _worldState.LocalPlayer.PickupAnimationTimer = 0.4f;
            LogFile.Write($"[FloorItem] Playing pickup animation for player UID={_worldState.LocalPlayer.UID}");

            byte[] pickupPacket = MsgFloorItem.CreatePickupPacket(floorItem.UID);
            _networkManager.SendRaw(pickupPacket);
            
            SoundManager.Instance.PlayItemPickup();
            RenraDex.Game.UI.DebugConsole.Instance.Log($"Picking up: {floorItem.GetDisplayName()}");
            LogFile.Write($"[FloorItem] Sent pickup packet: UID={floorItem.UID} Name={floorItem.GetDisplayName()}");
        }

        /// <summary>
        /// Finishes a walk-to-pickup once the player has stopped; it returns early while the player
        /// is still moving or following a path.
        /// </summary>
        private void CheckPendingFloorItemPickup()
        {
            if (!_isPickingUpItem || _pendingPickupItemUID == 0 || _worldState.LocalPlayer == null)
                return;

            if (_worldState.LocalPlayer.IsMoving || (_movementController?.IsFollowingPath == true))
                return;

            // The item is looked up again by UID because it may have vanished or been removed
            // during the walk; a missing or dead item silently drops the request.
            FloorItem floorItem = _worldState.GetFloorItem(_pendingPickupItemUID);
            if (floorItem == null || !floorItem.Alive)
            {
                _pendingPickupItemUID = 0;
                _isPickingUpItem = false;
                return;
            }

            int distX = Math.Abs(_worldState.LocalPlayer.X - floorItem.X);
            int distY = Math.Abs(_worldState.LocalPlayer.Y - floorItem.Y);

            // Same one-tile Chebyshev range as StartFloorItemPickup; stopping further away, for
            // example when the path was cut short, cancels instead of retrying.
            if (Math.Max(distX, distY) <= 1)
            {
                PerformFloorItemPickup(floorItem);
            }
            else
            {
                _pendingPickupItemUID = 0;
                _isPickingUpItem = false;
                RenraDex.Game.UI.DebugConsole.Instance.Log("Pickup cancelled - not in range");
            }
        }

        /// <summary>
        /// Plays walk or run sounds based on how far the visual position has moved, limited by a
        /// minimum gap in time between steps.
        /// </summary>
        private void UpdateFootstepSounds(bool wasGroundMoving, bool wasJumping)
        {
            Player player = _worldState.LocalPlayer;
            // When gait calibration exists and the player is a plain, untransformed, non-monster,
            // non-civilian character, no sound plays here, and the tracking is reset so that no
            // stored distance remains for later.
            if (_modernPlayers?.GaitCalibration != null && !player.IsMonster && !player.IsCivilian && player.TransformationID == 0)
            {
                _lastFootstepVisualX = player.VisualX;
                _lastFootstepVisualY = player.VisualY;
                _footstepDistanceAccumulator = 0f;
                return;
            }

            // wasGroundMoving keeps the last frame of a move counted even if IsMoving has already
            // turned false.
            bool isMoving = player.IsMoving || wasGroundMoving;
            
            if (isMoving && !wasJumping && !player.IsJumping && !player.IsDead)
            {
                // Calculate distance moved from last footstep
                float dx = player.VisualX - _lastFootstepVisualX;
                float dy = player.VisualY - _lastFootstepVisualY;
                // Manhattan distance on visual coordinates: a frame moving dx=0.15, dy=0.1 adds
                // 0.25, so about four such frames reach the 1.0 threshold.
                float distMoved = Math.Abs(dx) + Math.Abs(dy);
                _footstepDistanceAccumulator += distMoved;
                _lastFootstepVisualX = player.VisualX;
                _lastFootstepVisualY = player.VisualY;
                
                // Only play sound when accumulated distance threshold is met
                if (_footstepDistanceAccumulator >= 1.0f)
                {
                    var now = DateTime.UtcNow;
                    // Steps are at least 150 ms apart; when this gate blocks, the accumulator is
                    // kept, so the sound plays on the first frame after the gap.
                    if ((now - _lastFootstepTime).TotalMilliseconds >= 150)
                    {
                        // Speeds above 6.5 count as running.
                        if (player.MoveSpeed > 6.5f)
                            SoundManager.Instance.PlayRun();
                        else
                            SoundManager.Instance.PlayWalk();

                        _lastFootstepTime = now;
                        _footstepDistanceAccumulator = 0f; // Reset accumulator only after sound is played
                    }
                }
            }
            else
            {
                // Standing still, jumping or being dead clears the distance so no footstep bursts
                // out on landing or on the next move.
                _lastFootstepVisualX = player.VisualX;
                _lastFootstepVisualY = player.VisualY;
                _footstepDistanceAccumulator = 0f;
            }
        }

        /// <summary>
        /// Requested depends only on the world's map ID, while Active below also needs the loader
        /// on the same map, a ready renderer and a loaded projection.
        /// </summary>
        private bool MeasuredMapRequested => _worldState.CurrentMapID == 61002;
        private bool MeasuredMapActive => MeasuredMapRequested && _mapLoader?.CurrentMapId == 61002
            && _mapLoader.IsMapLoaded && _measuredMap?.IsReady == true && _measuredProjection != null;

        /// <summary>
        /// Runs once per frame while map 61002 is requested and advances loading in steps that each
        /// return early until their input is ready.
        /// </summary>
        private void UpdateMeasuredMapPreview()
        {
            if (!MeasuredMapRequested)
            {
                DisposeMeasuredMapPreview();
                _measuredMapFailed = false;
                return;
            }
            // After a failure nothing is retried until the map is left, since leaving resets
            // _measuredMapFailed.
            if (_mapRenderer == null || _measuredMapFailed)
                return;

            // Captured before this frame's work so that a change into or out of the active state
            // can be logged once.
            bool measuredWasActive = MeasuredMapActive;
            try
            {
                // First stage: start the walk-surface load on the thread pool and begin shader
                // preparation, then return so the frame is not blocked.
                if (_measuredMap == null && _measuredShaderPreparation == null)
                {
                    long foregroundStart = System.Diagnostics.Stopwatch.GetTimestamp();
                    _measuredLoadClock.Restart();
                    string root = Path.Combine(GameContentManager.ContentRoot, "MapScenes/61002");
                    _measuredSurfaceCancellation = new CancellationTokenSource();
                    CancellationToken cancellation = _measuredSurfaceCancellation.Token;
                    _measuredSurfaceLoad = Task.Run(() => LoadMeasuredProjection(root, cancellation), cancellation);
                    // Reading task.Exception marks a faulted load as observed; the fault itself
                    // still reaches the catch below when GetResult is called on the finished task.
                    _measuredSurfaceLoad.ContinueWith(task => { _ = task.Exception; },
                        CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion
                        | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                    _measuredShaderPreparation = new IndependentPalaceMeasuredShaderPreparation(null);
                    LogFile.Write("[MeasuredMap] Loading independent palace map; The independent map remains closed during loading.");
                    LogFile.Write(FormattableString.Invariant(
                        $"[MeasuredMap] Background preparation scheduled in {System.Diagnostics.Stopwatch.GetElapsedTime(foregroundStart).TotalMilliseconds:F3}ms."));
                    return;
                }

                // True on the frame the renderer gets built; the timestamps taken under this flag
                // feed one timing log line.
                bool measuredRendererCreated = _measuredMap == null;
                long rendererTimingStart = measuredRendererCreated ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
                // The projection is collected only after the task has completed, so GetResult does
                // not block; a faulted load rethrows here and ends in the catch.
                if (_measuredProjection == null && _measuredSurfaceLoad?.IsCompleted == true)
                {
                    _measuredProjection = _measuredSurfaceLoad.GetAwaiter().GetResult();
                    _measuredSurfaceLoad = null;
                    _measuredSurfaceCancellation?.Dispose();
                    _measuredSurfaceCancellation = null;
                }

                long projectionTimingEnd = measuredRendererCreated ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
                double shaderReadAsyncMs = 0;
                long rendererConstructionStart = 0L, rendererConstructionEnd = 0L;
                if (measuredRendererCreated)
                {
                    // TryTake fails while shader bytes are still being read, so the renderer waits
                    // for a later frame.
                    if (!_measuredShaderPreparation.TryTake(out byte[] preparedShaderBytes))
                        return;
                    shaderReadAsyncMs = _measuredShaderPreparation.ReadMilliseconds;
                    _measuredShaderPreparation.Dispose();
                    _measuredShaderPreparation = null;
                    string root = Path.Combine(GameContentManager.ContentRoot, "MapScenes/61002");
                    rendererConstructionStart = System.Diagnostics.Stopwatch.GetTimestamp();
                    _measuredMap = new IndependentPalaceMeasuredRenderer(
                        Game.GraphicsDevice, root, preparedShaderBytes) { Wildlife = false, SunAngle = -MathF.PI / 3f };
                    rendererConstructionEnd = System.Diagnostics.Stopwatch.GetTimestamp();
                }
                (Matrix view, Matrix projection, Vector3 target, Vector3 eye) = MeasuredMapCamera(forStreaming: true);
                _measuredMap.Shadows = UI.PerformanceSettings.EnableShadows;
                _measuredMap.SetStreamingView(view, projection, IndependentPalaceGameplayProjection.ActorWorld(SkinnedModelRenderer.DepthScale), target, eye);
                long firstPumpStart = measuredRendererCreated ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
                // Advances streaming by one step each frame; the map becomes ready over several
                // calls.
                _measuredMap.PumpLoad();
                if (measuredRendererCreated)
                {
                    long firstPumpEnd = System.Diagnostics.Stopwatch.GetTimestamp();
                    LogFile.Write(FormattableString.Invariant(
                        $"[MeasuredMap] Initialization timing: totalMs={System.Diagnostics.Stopwatch.GetElapsedTime(rendererTimingStart, firstPumpEnd).TotalMilliseconds:F3}, shaderReadAsyncMs={shaderReadAsyncMs:F3}, rendererNewMs={System.Diagnostics.Stopwatch.GetElapsedTime(rendererConstructionStart, rendererConstructionEnd).TotalMilliseconds:F3}, projectionPollMs={System.Diagnostics.Stopwatch.GetElapsedTime(rendererTimingStart, projectionTimingEnd).TotalMilliseconds:F3}, firstPumpMs={System.Diagnostics.Stopwatch.GetElapsedTime(firstPumpStart, firstPumpEnd).TotalMilliseconds:F3}; renderer {_measuredMap.InitializationTimingSummary}."));
                }

                // The first move into the active state logs full load stats once per visit; later
                // moves log a nearby-region message.
                if (MeasuredMapActive)
                {
                    if (!measuredWasActive)
                    {
                        if (!_measuredFirstRegionLogged)
                        {
                            _measuredLoadClock.Stop();
                            _measuredFirstRegionLogged = true;
                            LogFile.Write(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                                $"[MeasuredMap] Ready in {_measuredLoadClock.Elapsed.TotalSeconds:F1}s; scene={_measuredMap.SceneSha256}; " +
                                $"assets={_measuredMap.AssetCount}, placements={_measuredMap.PlacementCount}, geometry={_measuredMap.GeometryBytes}, textures={_measuredMap.TextureBytes}; spatial={_measuredMap.IsStreaming}."));
                        }
                        else
                        {
                            LogFile.Write(FormattableString.Invariant(
                                $"[MeasuredMap] Nearby region ready; assets={_measuredMap.AssetCount}, banks={_measuredMap.BankCount}, geometry={_measuredMap.GeometryBytes}, textures={_measuredMap.TextureBytes}."));
                        }
                    }
                    // ??= keeps delegates that are already set; they point at the projection
                    // loaded for this visit.
                    _mapRenderer.SurfaceProjection ??= _measuredProjection.Project;
                    _mapRenderer.SurfaceUnprojection ??= _measuredProjection.Unproject;
                }
                else
                {
                    // A term obtained while another map was open may not be reused by a later visit.
                    _mapRenderer.SurfaceProjection = null;
                    _mapRenderer.SurfaceUnprojection = null;
                    // Going from active to inactive means the renderer is streaming a new area, so
                    // the surface delegates were dropped just above.
                    if (measuredWasActive)
                        LogFile.Write("[MeasuredMap] Preparing destination neighborhood; the independent map is loading.");
                }
            }
            catch (Exception ex)
            {
                // Any failure disposes everything and sets the failed flag, which the status texts
                // show.
                LogFile.Write($"[MeasuredMap] Independent map unavailable: {ex}");
                DisposeMeasuredMapPreview();
                _measuredMapFailed = true;
            }
        }

        /// <summary>
        /// Runs on the thread pool: reads scene.json (limit 4 MiB), checks that the surface entry
        /// names walk-surface.bin, loads that file against the SHA-256 from the scene (limit 32
        /// MiB), then adds an optional step surface.
        /// </summary>
        private static IndependentPalaceGameplayProjection LoadMeasuredProjection(string root, CancellationToken cancellation)
        {
            // Cancellation is checked between stages, so a disposal during loading ends the task
            // at the next check.
            cancellation.ThrowIfCancellationRequested();
            using var provider = IndependentPalaceMeasuredContent.Open(root);
            using JsonDocument sceneDocument = JsonDocument.Parse(
                IndependentPalaceImportedAssetManifest.Read(provider, "scene.json", 4 * 1024 * 1024));
            JsonElement surface = sceneDocument.RootElement.GetProperty("surface");
            if (surface.GetProperty("path").GetString() != "walk-surface.bin")
                throw new InvalidDataException("Unexpected measured walking surface path.");
            cancellation.ThrowIfCancellationRequested();
            byte[] surfaceBytes = IndependentPalaceImportedAssetManifest.Verified(
                provider, "walk-surface.bin", surface.GetProperty("sha256").GetString() ?? "", 32 * 1024 * 1024, default);
            cancellation.ThrowIfCancellationRequested();
            var walkSurface = IndependentPalaceWalkSurface.Parse(surfaceBytes);
            // Step-surface files are loaded through this callback, which checks cancellation and
            // passes the token to the hash-checked read.
            IndependentPalaceStepSurface? stepSurface = IndependentPalaceStepSurface.Load(
                sceneDocument.RootElement,
                (path, hash, limit) =>
                {
                    cancellation.ThrowIfCancellationRequested();
                    return IndependentPalaceImportedAssetManifest.Verified(
                        provider, path, hash, limit, cancellation);
                });
            if (stepSurface != null)
                walkSurface = walkSurface.WithSteps(stepSurface);
            var projection = new IndependentPalaceGameplayProjection(walkSurface);
            cancellation.ThrowIfCancellationRequested();
            return projection;
        }

        /// <summary>
        /// Height is 0 until the map is active, so actors stay on the flat plane while loading.
        /// </summary>
        private float MeasuredActorHeight(Vector2 pixel)
            => MeasuredMapActive ? _measuredProjection.ActorHeight(pixel) : 0f;

        /// <summary>
        /// Builds an orthographic camera looking at the map camera focus, with 2D y turned into
        /// depth by DepthScale and x negated.
        /// </summary>
        private (Matrix View, Matrix Projection, Vector3 Target, Vector3 Eye) MeasuredMapCamera(bool forStreaming = false)
        {
            Vector2 focus = _mapRenderer.CameraPosition;
            // Before the projection has loaded, the focus height falls back to 0.
            float cameraHeight = _measuredProjection?.ActorHeight(focus) ?? 0f;
            Vector3 target = new(-focus.X, cameraHeight, -focus.Y * SkinnedModelRenderer.DepthScale);
            Vector3 eye = target + CachedRotatedOffset;
            Viewport viewport = Game.GraphicsDevice.Viewport;
            float zoom = _mapRenderer.EffectiveZoom;
            Matrix view = Matrix.CreateLookAt(eye, target, Vector3.Up);
            float width = forStreaming ? Game.GraphicsDevice.PresentationParameters.BackBufferWidth * UI.PerformanceSettings.RenderScaleFloat : viewport.Width;
            float height = forStreaming ? Game.GraphicsDevice.PresentationParameters.BackBufferHeight * UI.PerformanceSettings.RenderScaleFloat : viewport.Height;
            // The view size is divided by zoom: a width of 1920 times a render scale of 0.5 at
            // zoom 2 gives 480 world units across.
            Matrix projection = Matrix.CreateOrthographic(width / zoom, height / zoom, 0.1f, 2000f);
            return (view, projection, target, eye);
        }

        /// <summary>
        /// Draws with the current viewport's camera, which can differ from the back-buffer-based
        /// streaming camera used in UpdateMeasuredMapPreview.
        /// </summary>
        private void DrawMeasuredMap(GameTime gameTime)
        {
            _mapRenderer.SetProjectionViewport(Game.GraphicsDevice.Viewport.Bounds);
            (Matrix view, Matrix projection, Vector3 target, Vector3 eye) = MeasuredMapCamera();
            _measuredMap.Shadows = UI.PerformanceSettings.EnableShadows;
            _measuredMap.Draw((float)gameTime.TotalGameTime.TotalSeconds, view, projection,
                IndependentPalaceGameplayProjection.ActorWorld(SkinnedModelRenderer.DepthScale), target, eye);
        }

        private void DrawMeasuredMapStatus(SpriteBatch batch, Vector2 position)
        {
            if (!MeasuredMapRequested)
                return;
            // Failure wins; while inactive, a ready renderer means only the ground projection is
            // missing; once active, the label shows whether the map is local.
            string message = _measuredMapFailed ? "Independent 3D map unavailable. See the client log."
                : !MeasuredMapActive ? (_measuredMap?.IsReady == true ? "Preparing 3D ground" : (_measuredMap?.LoadStatus ?? "Loading 3D world"))
                : _independentPalaceLocal ? "Palace 61002 | Offline prototype" : "Palace 61002 | Prototype";
            var font = Game.FontSystem.GetFont(11f);
            batch.DrawString(font, message, position + Vector2.One, Color.Black);
            batch.DrawString(font, message, position, new Color(185, 215, 225));
        }

        /// <summary>
        /// Cancels and forgets the background load, disposes the shader preparation and renderer,
        /// and clears the surface delegates so the 2D map stops using them.
        /// </summary>
        private void DisposeMeasuredMapPreview()
        {
            _measuredShaderPreparation?.Dispose();
            _measuredShaderPreparation = null;
            _measuredSurfaceCancellation?.Cancel();
            _measuredSurfaceCancellation?.Dispose();
            _measuredSurfaceCancellation = null;
            // The task reference is dropped without waiting; the task ends at its next
            // cancellation check.
            _measuredSurfaceLoad = null;
            if (_mapRenderer != null)
            {
                _mapRenderer.SurfaceProjection = null;
                _mapRenderer.SurfaceUnprojection = null;
            }
            _measuredMap?.Dispose();
            _measuredMap = null;
            _measuredProjection = null;
            // Reset so the next visit logs its ready message again.
            _measuredFirstRegionLogged = false;
        }

        /// <summary>
        /// Per-frame entry for map 61002: disposes leftovers once the map is left, creates a
        /// MapRenderer on demand, keeps the camera on the player, then runs
        /// UpdateMeasuredMapPreview.
        /// </summary>
        private void UpdateIndependentPalaceMap(GameTime time)
        {
            if (!MeasuredMapRequested)
            {
                if (_measuredMap != null || _measuredSurfaceLoad != null || _measuredShaderPreparation != null)
                    DisposeMeasuredMapPreview();
                _measuredMapFailed = false;
                return;
            }
            // Nothing loads until the map loader has map 61002 loaded, even if the world already
            // reports that ID.
            if (_mapLoader?.CurrentMapId != 61002 || !_mapLoader.IsMapLoaded || _measuredMapFailed)
                return;

            if (_mapRenderer == null)
            {
                _mapRenderer = new MapRenderer(_mapLoader, Game.SpriteBatch, Game.GraphicsDevice, Game.Pixel);
                _mapRenderer.LoadSkyShader(Game.Content);
                _mapRenderer.OnZoomBlockedNoScope += OnZoomBlockedNoScope;
                _mapRenderer.SetMapBounds(_mapLoader.CurrentMap.Header.Width, _mapLoader.CurrentMap.Header.Height);
            }
            Player localPlayer = _worldState.LocalPlayer;
            if (localPlayer != null)
                _mapRenderer.FollowEntity(localPlayer.VisualX, localPlayer.VisualY, (float)time.ElapsedGameTime.TotalSeconds);
            _mapRenderer.Update(time);
            _mapRenderer.SetRenderScale(UI.PerformanceSettings.RenderScaleFloat);
            // The provisional/game2D ground has a different aspect; inverse-project the menu with
            // the full renderer instead of the independent map's current PostFX projection.
            PresentationParameters backBufferParameters = Game.GraphicsDevice.PresentationParameters;
            // The render scale is applied only when post-processing is initialized; Math.Max keeps
            // each side at least 1 pixel for very small scales.
            float menuProjectionScale = _postProcessingManager?.IsInitialized == true
                ? UI.PerformanceSettings.RenderScaleFloat : 1f;
            _mapRenderer.SetProjectionViewport(new Rectangle(
                0, 0,
                Math.Max(1, (int)(backBufferParameters.BackBufferWidth * menuProjectionScale)),
                Math.Max(1, (int)(backBufferParameters.BackBufferHeight * menuProjectionScale))));
            using (UI.FrameDiagnostics.Measure("IndependentMapUploads"))
                UpdateMeasuredMapPreview();
        }

        /// <summary>
        /// Draws a centred status line on a black screen while the palace map is not shown; it also
        /// clears the set of player LODs drawn this frame.
        /// </summary>
        private void DrawIndependentPalaceLoading(SpriteBatch batch)
        {
            // Keep the cleared frame out of main-map sprite batching.
            Game.GraphicsDevice.Clear(Color.Black);
            _drawnModernPlayerLods.Clear();
            var font = Game.FontSystem.GetFont(16f);
            string status = _measuredMapFailed ? "Palace map could not be loaded. Press Esc to close."
                : (_measuredMap?.LoadStatus ?? "Preparing palace map...");
            Vector2 size = font.MeasureString(status);
            Viewport viewport = Game.GraphicsDevice.Viewport;
            batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            // Horizontally centred by measured width; the vertical position uses the viewport's
            // integer half-height.
            batch.DrawString(font, status, new Vector2((viewport.Width - size.X) / 2f, viewport.Height / 2), Color.White);
            batch.End();
        }
        /// <summary>
        /// Draws the small status label near the top-left corner in its own sprite batch, and does
        /// so only while map 61002 is requested.
        /// </summary>
        public void DrawIndependentPalaceStatus()
        {
            if (!MeasuredMapRequested)
                return;
            SpriteBatch batch = Game.SpriteBatch;
            batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            DrawMeasuredMapStatus(batch, new Vector2(16, Game1.TitleBarHeight + 78));
            batch.End();
        }

    }
}
