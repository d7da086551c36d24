/*
 * Draws one frame of the world scene as a fixed stack of layers. If loading is still in progress,
 * only a loading screen is drawn. Otherwise it renders the off-screen previews and billboards,
 * creates the map renderer on the first frame it can, then draws the world layers: tiles, shadows,
 * floor effects, entities, overlays and weapon trails. When post-processing needs a render target,
 * those world layers are drawn inside a post-processing capture. Night glow holes and light glows
 * follow, then one screen-space UI batch and the transition overlays. Each layer opens and closes
 * its own SpriteBatch pass with its own blend state, so the order of the passes sets what covers
 * what.
 */
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Game.Maps;
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using FontStashSharp;
using RenraDex.Game.Rendering.ModernAssets;

namespace RenraDex.Game.Scenes
{
    public partial class WorldScene : Scene
    {
        /// <summary>
        /// Settings and system references are read fresh each frame, so a toggle in
        /// PerformanceSettings takes effect on the next Draw without any reset.
        /// </summary>
        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            RecordFrameLoadingState();
            ArrangeUiSurfaces();
            // These per-frame values are cleared before any early return, so both loading paths
            // and the full path start with a false flag and an empty set.
            _qualarexLastDrawWas3D = false;
            _qualarexDefaultDrawnThisFrame.Clear();

            // Until deferred loading finishes and the admission reports ready, only the loading
            // screen is drawn, and no world state is touched.
            if (!_deferredLoadingComplete || !_modernAdmission.Ready)
            {
                DrawModernLoading(gameTime, spriteBatch);
                return;
            }
            // A requested measured map that is not active yet shows the palace loading screen
            // instead. Past this point, MeasuredMapRequested being set implies MeasuredMapActive.
            if (MeasuredMapRequested && !MeasuredMapActive)
            {
                DrawIndependentPalaceLoading(spriteBatch);
                return;
            }

            // Portrait preparation, the character preview, the mesh preview and the screenshot
            // captures all run before any world pass begins. Their own drawing is therefore
            // finished before the layered frame starts.
            _appearanceEditor?.PreparePortraits();

            // Update/refresh self character texture for UI preview (useful when equipment/model changes)
            if (_characterModelManager != null && _statusWindow.IsEquipmentTabActive)
            {
                // Runs only while the equipment tab is showing. The frame's elapsed seconds are
                // passed as the preview's time step.
                _statusWindow.RenderCharacterPreview(Game.GraphicsDevice,
                    _characterModelManager,
                    (float)gameTime.ElapsedGameTime.TotalSeconds,
                    _characterModelManager.Renderer);
            }

            RenderMeshViewerPreview();

            DrawNpcScreenshotCapture();
            DrawMonsterScreenshotCapture();

            // Billboard generation is timed under its own diagnostics section and is skipped when
            // there is no model manager.
            using (FrameDiagnostics.Measure("NpcBillboard"))
                _characterModelManager?.GeneratePendingBillboards(Game.GraphicsDevice);

            // The renderer is created lazily here because its constructor needs the SpriteBatch
            // that Draw receives. While _mapRenderer stays set, the null check keeps this block
            // from running again.
            if (_mapRenderer == null && _mapLoader != null)
            {
                _mapRenderer = new MapRenderer(_mapLoader, spriteBatch, Game.GraphicsDevice, Game.Pixel);
                _mapRenderer.LoadSkyShader(Game.Content);
                LogFile.Write("[WorldScene] MapRenderer initialized");

                // Wire up no-scope notification
                _mapRenderer.OnZoomBlockedNoScope += OnZoomBlockedNoScope;

                // Set camera bounds if map is already loaded
                if (_mapLoader.CurrentMap != null)
                {
                    // The bounds are in tiles, taken from the map header. A 200 by 150 map, for
                    // example, gives camera bounds of 200x150.
                    int width  = _mapLoader.CurrentMap.Header.Width;
                    int height = _mapLoader.CurrentMap.Header.Height;
                    _mapRenderer.SetMapBounds(width, height);
                    LogFile.Write($"[WorldScene] Camera bounds set on MapRenderer init: {width}x{height} tiles");
                }

                // Generate minimap now that renderer is ready
                if (_minimap != null && _mapLoader.IsMapLoaded)
                {
                    // BeginSection and EndSection bracket the call by hand; they must stay paired
                    // for the section timing to close.
                    FrameDiagnostics.BeginSection("MinimapGenerate");
                    _minimap.GenerateFromMap(_mapLoader, _mapRenderer);
                    FrameDiagnostics.EndSection("MinimapGenerate");
                    LogFile.Write("[WorldScene] Minimap generated after MapRenderer init");
                }
            }
            if (_postProcessingManager?.IsInitialized == true)
            {
                // Bloom is forced off while a measured map is active, even when the setting is on.
                // Ambient removal and irradiance both follow the single post-processing switch.
                _postProcessingManager.GaussianBloomEnabled = PerformanceSettings.EnableBloom && !MeasuredMapActive;
                _postProcessingManager.AmbientRemoveEnabled = PerformanceSettings.EnablePostProcessing;
                _postProcessingManager.LSPOIrradianceEnabled = PerformanceSettings.EnablePostProcessing;
                _postProcessingManager.RenderScale = PerformanceSettings.RenderScaleFloat;
            }
            // This is read after the settings are pushed, so it reflects this frame's toggles. It
            // is false when there is no manager, which makes the null-forgiving calls below
            // reachable only with a manager present.
            bool needsCapture = _postProcessingManager?.NeedsRenderTarget ?? false;

            if (needsCapture)
            {
                // The capture starts before any world layer, so tiles, entities and effects all go
                // to the post-processing target.
                using (FrameDiagnostics.Measure("SceneCaptureBegin"))
                _postProcessingManager!.BeginSceneCapture();
            }

            if (_mapLoader?.IsMapLoaded == true && _mapRenderer != null)
            {
                // The camera tracks the player's Visual coordinates, using the frame's elapsed
                // seconds as the time step. While a measured map is requested, both camera
                // following and the renderer Update are skipped.
                if (!MeasuredMapRequested && _worldState.LocalPlayer != null)
                {
                    float camDt = (float)gameTime.ElapsedGameTime.TotalSeconds;
                    _mapRenderer.FollowEntity(_worldState.LocalPlayer.VisualX, _worldState.LocalPlayer.VisualY, camDt);
                }
                _mapRenderer.SetCutTreeOverlays(_cutStaticOverlays, _cutAnimatedOverlays);

                if (!MeasuredMapRequested) _mapRenderer.Update(gameTime);
                _mapRenderer.SetRenderScale(PerformanceSettings.RenderScaleFloat);
                var renderDist = PerformanceSettings.RenderDistance;
                var localPlayer = _worldState.LocalPlayer;
                // Without a local player, the culling centre is (0,0) and the distance passed is
                // 0.
                _mapRenderer.SetRenderDistanceCulling(
                    localPlayer?.X ?? 0,
                    localPlayer?.Y ?? 0,
                    localPlayer != null ? renderDist : 0);
                _mapRenderer.SetNightMode(_weatherSystem?.IsNightWeather ?? false);
                using (FrameDiagnostics.Measure("DrawTiles"))
                {
                    // Because of the earlier return, a requested measured map is always active
                    // here, so exactly one of these two tile paths runs.
                    if (MeasuredMapActive) DrawMeasuredMap(gameTime);
                    else if (!MeasuredMapRequested) _mapRenderer.DrawTilesOnly();
                }

                // The editor floor overlay gets its own batch right after the tiles, so entities
                // and effects drawn later cover it.
                if (_mapEditorModule?.IsVisible == true)
                {
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
                    _mapEditorModule.DrawFloorOverlay(spriteBatch);
                    spriteBatch.End();
                }
            }
            else
            {
                // With no loaded map or no renderer, a ground grid is drawn through the scene
                // camera's transform instead of tiles.
                using (FrameDiagnostics.Measure("GroundFallback"))
                {
                    spriteBatch.Begin(
                        SpriteSortMode.Deferred,
                        null,
                        null,
                        null,
                        null,
                        null,
                        transformMatrix: _camera.TransformMatrix);

                    var pixel = Game.Pixel;
                    DrawGroundGrid(spriteBatch, pixel);
                    spriteBatch.End();
                }
            }

            // These player values feed every culled effect draw below. With no player, the
            // distance is 0 and the centre is (0,0).
            var playerRenderDist = _worldState.LocalPlayer != null ? PerformanceSettings.RenderDistance : 0;
            float playerX = _worldState.LocalPlayer?.X ?? 0;
            float playerY = _worldState.LocalPlayer?.Y ?? 0;

            // The whole 3D world block needs the model manager, a local player and the map
            // renderer. Without them, only the tiles or grid and the later layers are drawn.
            if (_characterModelManager != null && _worldState.LocalPlayer != null && _mapRenderer != null)
            {
                var camPos = _mapRenderer.CameraPosition;
                // The camera target comes from the map camera: X is negated, Y is scaled by
                // DepthScale onto the Z axis, and height comes from MeasuredActorHeight. Rotating
                // the offset (-500,500,-500) by -45 degrees about Y gives about (0,500,-707), so
                // the eye sits 500 above the target and about 707 back along -Z.
                var camEnd = new Vector3(-camPos.X, MeasuredActorHeight(camPos), -camPos.Y * SkinnedModelRenderer.DepthScale);
                var relativeCamPos = new Vector3(-500, 500, -500);
                float camYawDeg = -45f;
                var rotatedCampos = Vector3.Transform(relativeCamPos, Matrix.CreateRotationY(MathHelper.ToRadians(camYawDeg)));
                var camPosAbsolute = camEnd + rotatedCampos;

                var viewport = Game.GraphicsDevice.Viewport;
                
                // The orthographic volume shrinks as zoom grows. A 1920x1080 viewport at
                // EffectiveZoom 2 gives a 960x540 world-unit view.
                float viewportWidth = viewport.Width / _mapRenderer.EffectiveZoom;
                float viewportHeight = viewport.Height / _mapRenderer.EffectiveZoom;
                _characterModelManager.SetOrthographicCamera(viewportWidth, viewportHeight, camPosAbsolute, camEnd);
                // The manager is begun with this camera before shadows and entities, which rely on
                // it.
                _characterModelManager.Begin();

                if (PerformanceSettings.EnableShadows) DrawEntityShadows(spriteBatch);

                float teleScale = PerformanceSettings.RenderScaleFloat;
                bool nightForPowerBalls = _weatherSystem?.IsNightWeather ?? false;
                // Teleport effects are drawn here only by day, scaled by the render scale. At
                // night they are drawn later, above the weather tint, through the native screen
                // mapping.
                if (_teleportEffectSystem != null && _mapRenderer != null && !nightForPowerBalls)
                {
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive);
                    _teleportEffectSystem.Draw(spriteBatch, _mapRenderer.WorldToScreen,
                        playerX, playerY, playerRenderDist, teleScale);
                    spriteBatch.End();
                }

                if (PerformanceSettings.EnableCombatEffects && _combatEffectSystem != null && _mapRenderer != null)
                {
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
                    _combatEffectSystem.DrawFloorEffects(spriteBatch, _mapRenderer.WorldToScreen,
                        playerX, playerY, playerRenderDist, teleScale);
                    spriteBatch.End();
                }
                if (_monsterAttackIndicatorSystem != null && _mapRenderer != null)
                {
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
                    _monsterAttackIndicatorSystem.Draw(spriteBatch, _mapRenderer.WorldToScreen, teleScale);
                    spriteBatch.End();
                }

                // The smoke font size follows the render scale; at scale 1.5 the 10-point font
                // becomes 15.
                var campfireSmokeFont = Game.FontSystem.GetFont(10f * PerformanceSettings.RenderScaleFloat);
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
                DrawCampfires(spriteBatch, Game.Pixel, campfireSmokeFont);
                spriteBatch.End();

                // Effects are split around the entity pass: DrawBelow runs before it, Draw runs
                // after it, and DrawAboveTint runs after the weather.
                if (PerformanceSettings.EnableCombatEffects && _effectManager != null && _mapRenderer != null)
                {
                    _effectManager.DrawBelow(_mapRenderer, _playerModelZoom);
                }

                DrawFloorItems(spriteBatch, gameTime);

                using (FrameDiagnostics.Measure("DrawEntities"))
                {
                    // If the player presentation throws, admission is failed and the back buffer
                    // is bound again. A scene capture may have set another target, so the loading
                    // screen is drawn to the back buffer. The return also skips the capture end
                    // below.
                    try { DrawEntitiesAndOverlaysInterleaved(); }
                    catch (ModernPlayerPresentationException ex)
                    {
                        FailModernAdmission(ex.Message);
                        Game.GraphicsDevice.SetRenderTarget(null);
                        DrawModernLoading(gameTime, spriteBatch);
                        return;
                    }
                }
                if (PerformanceSettings.EnableCombatEffects && _effectManager != null && _mapRenderer != null)
                {
                    // The manager is begun again after the entity pass, so the effect meshes and
                    // projectiles are drawn from a fresh Begin with the same camera.
                    _characterModelManager.Begin();
                    _effectManager.Draw(_mapRenderer, _playerModelZoom);
                    _effectManager.DrawMeshProjectiles(_characterModelManager.Renderer, _mapRenderer, _playerModelZoom);
                }

                using (FrameDiagnostics.Measure("EntityNames"))
                    DrawEntityNames(spriteBatch, gameTime);
                
                // Campfire labels use point sampling, unlike the other alpha-blended passes in
                // this block.
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
                DrawCampfireLabels(spriteBatch);
                spriteBatch.End();

                // Footprints share the dust batch, so they appear only when dust particles are
                // enabled and the dust system exists.
                if (PerformanceSettings.EnableDustParticles && _dustParticleSystem != null && _mapRenderer != null)
                {
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
                    _footprintSystem?.Draw(spriteBatch, _mapRenderer.WorldToScreen, teleScale);
                    _dustParticleSystem.Draw(spriteBatch, _mapRenderer.WorldToScreen,
                        playerX, playerY, playerRenderDist, teleScale);
                    spriteBatch.End();
                }

                // The overlay combat effects follow the same day-only rule as the teleport
                // effects; the night copies are drawn above the tint.
                if (PerformanceSettings.EnableCombatEffects && _combatEffectSystem != null && _mapRenderer != null && !nightForPowerBalls)
                {
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
                    _combatEffectSystem.DrawOverlayEffects(spriteBatch, _mapRenderer.WorldToScreen,
                        playerX, playerY, playerRenderDist, teleScale);
                    spriteBatch.End();
                }

                if (PerformanceSettings.EnableWeaponEffects &&
                    _weaponTrailSystem != null &&
                    _characterModelManager != null &&
                    _mapRenderer != null)
                {
                    // This rebuilds the same eye and target as the entity camera. The projection
                    // width divides by EffectiveZoom only while a measured map is active;
                    // otherwise it uses the raw viewport size. The far plane is 2000 on measured
                    // maps and 10000 elsewhere.
                    var trailCamPos = _mapRenderer.CameraPosition;
                    var effectCamEnd = new Vector3(-trailCamPos.X, MeasuredActorHeight(trailCamPos), -trailCamPos.Y * SkinnedModelRenderer.DepthScale);
                    var effectRelativeCamPos = new Vector3(-500, 500, -500);
                    float effectCamYawDeg = -45f;
                    var effectRotatedCampos = Vector3.Transform(
                        effectRelativeCamPos, Matrix.CreateRotationY(MathHelper.ToRadians(effectCamYawDeg)));
                    var effectCamPos = effectCamEnd + effectRotatedCampos;

                    var effectViewport = Game.GraphicsDevice.Viewport;
                    float effectViewportWidth =
                        effectViewport.Width / (MeasuredMapActive ? _mapRenderer.EffectiveZoom : 1f);
                    float effectViewportHeight =
                        effectViewport.Height / (MeasuredMapActive ? _mapRenderer.EffectiveZoom : 1f);

                    var effectView = Matrix.CreateLookAt(effectCamPos, effectCamEnd, Vector3.Up);
                    var effectProj = Matrix.CreateOrthographic(
                        effectViewportWidth, effectViewportHeight, 0.1f, MeasuredMapActive ? 2000f : 10000f);

                    _weaponTrailSystem.Draw(effectView, effectProj);
                }
            }

            // The capture ends after every world layer. Weather, glows and UI drawn below are
            // therefore not post-processed.
            if (needsCapture)
            {
                using (FrameDiagnostics.Measure("ScenePostEffects"))
                _postProcessingManager!.EndSceneCaptureAndApplyEffects();
            }

            // LSPO weather: register light source positions as glow holes
            if (PerformanceSettings.EnableWeather && (_weatherSystem?.IsNightWeather ?? false))
            {
                if (_teleportEffectSystem != null && _mapRenderer != null)
                {
                    var teleportPositions = _teleportEffectSystem.GetActiveEffectPositions(
                        playerX, playerY, playerRenderDist);
                    foreach (var pos in teleportPositions)
                    {
                        var screenPos = _mapRenderer.WorldToScreenNative(pos);
                        _weatherSystem.RegisterGlowHole(screenPos, 2f, 1f);
                    }
                }
                if (_combatEffectSystem != null && _mapRenderer != null)
                {
                    var combatPositions = _combatEffectSystem.GetActiveEffectPositions(
                        playerX, playerY, playerRenderDist);
                    foreach (var pos in combatPositions)
                    {
                        var screenPos = _mapRenderer.WorldToScreenNative(pos);
                        _weatherSystem.RegisterGlowHole(screenPos, 1.5f, 1f);
                    }
                }
                if (_characterModelManager != null)
                {
                    // Weapon glow positions are used as given, with no world-to-screen conversion,
                    // unlike the other sources.
                    foreach (var glowPos in _characterModelManager.GetActiveWeaponGlowPositions())
                    {
                        _weatherSystem.RegisterGlowHole(glowPos.Position, 2.0f, 1f);
                    }
                }
                if (_mapRenderer != null)
                {
                    foreach (var campfireData in _campfireNpcIds.Values)
                    {
                        // Only campfires whose status is 0 register a hole; the same test picks
                        // the campfires that glow further down.
                        if (campfireData.status == 0)
                        {
                            var entityWorldPos = _mapRenderer.EntityToWorld(campfireData.x, campfireData.y);
                            var screenPos = _mapRenderer.WorldToScreenNative(entityWorldPos);
                            _weatherSystem.RegisterGlowHole(screenPos, 3f, 1f);
                        }
                    }
                }
                if (_composedCoverSystem != null && _mapRenderer != null)
                {
                    var lightPositions = _composedCoverSystem.GetLightPositionsWithDetails(playerX, playerY, playerRenderDist);
                    foreach (var (location, _, radius, intensity) in lightPositions)
                    {
                        var screenPos = _mapRenderer.WorldToScreenNative(location);
                        _weatherSystem.RegisterGlowHole(screenPos, radius, intensity);
                    }
                }
            }

            // Weather draws whenever it is enabled, day or night; only the holes and glows depend
            // on night weather.
            if (PerformanceSettings.EnableWeather) _weatherSystem?.Draw(spriteBatch);

            // Above-tint cover decorations — drawn above weather/tint
            if (PerformanceSettings.EnableComposedCovers && _composedCoverSystem != null && _mapRenderer != null)
            {
                // The cover decorations take the unzoomed Zoom value here, not EffectiveZoom.
                _composedCoverSystem.DrawAboveTint(_mapRenderer.WorldToScreenNative, _mapRenderer.Zoom,
                    playerX, playerY, playerRenderDist);
            }

            // Above-tint combat effects — drawn above weather/tint layers
            if (PerformanceSettings.EnableCombatEffects && _effectManager != null && _mapRenderer != null)
            {
                _effectManager.DrawAboveTint(_mapRenderer, _playerModelZoom, _mapRenderer.WorldToScreenNative);
            }

            // LSPO light sources — drawn over the tint
            if (PerformanceSettings.EnableWeather && (_weatherSystem?.IsNightWeather ?? false))
            {
                // At night, every light source registered above is drawn again in one batch as a
                // coloured glow with the weather's glow blend state. The sources and radii mirror
                // the holes, so each light pairs its hole with a glow.
                spriteBatch.Begin(SpriteSortMode.Deferred, WeatherSystem.LightGlowBlendState);
                if (_teleportEffectSystem != null && _mapRenderer != null)
                {
                    var teleportPositions = _teleportEffectSystem.GetActiveEffectPositions(
                        playerX, playerY, playerRenderDist);
                    foreach (var pos in teleportPositions)
                    {
                        var screenPos = _mapRenderer.WorldToScreenNative(pos);
                        _weatherSystem.DrawLightSourceGlow(spriteBatch, screenPos, new Color(100, 200, 255), 2f);
                    }
                }
                if (_combatEffectSystem != null && _mapRenderer != null)
                {
                    var combatPositionsWithColors = _combatEffectSystem.GetActiveEffectPositionsWithColors(
                        playerX, playerY, playerRenderDist);
                    foreach (var (position, color) in combatPositionsWithColors)
                    {
                        var screenPos = _mapRenderer.WorldToScreenNative(position);
                        _weatherSystem.DrawLightSourceGlow(spriteBatch, screenPos, color, 1.5f);
                    }
                }
                if (_characterModelManager != null)
                {
                    foreach (var glowPos in _characterModelManager.GetActiveWeaponGlowPositions())
                    {
                        _weatherSystem.DrawLightSourceGlow(spriteBatch, glowPos.Position, glowPos.Color, 2.0f);
                    }
                }
                if (_mapRenderer != null)
                {
                    foreach (var campfireData in _campfireNpcIds.Values)
                    {
                        if (campfireData.status == 0)
                        {
                            var entityWorldPos = _mapRenderer.EntityToWorld(
                                campfireData.x, campfireData.y);
                            var screenPos = _mapRenderer.WorldToScreenNative(entityWorldPos);
                            _weatherSystem.DrawLightSourceGlow(spriteBatch, screenPos,
                                new Color(255, 150, 50), 3f);
                        }
                    }
                }
                if (_composedCoverSystem != null && _mapRenderer != null)
                {
                    var lightPositions = _composedCoverSystem.GetLightPositionsWithDetails(playerX, playerY, playerRenderDist);
                    foreach (var (location, color, radius, intensity) in lightPositions)
                    {
                        var screenPos = _mapRenderer.WorldToScreenNative(location);
                        _weatherSystem.DrawLightSourceGlow(spriteBatch, screenPos, color, radius, intensity);
                    }
                }
                spriteBatch.End();

                // At night, teleport and combat overlay effects are drawn here above the tint,
                // without a scale argument. Each call is made twice within one additive batch, so
                // the two draws add together.
                if (_teleportEffectSystem != null && _mapRenderer != null)
                {
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive);
                    _teleportEffectSystem.Draw(spriteBatch, _mapRenderer.WorldToScreenNative,
                        playerX, playerY, playerRenderDist);
                    _teleportEffectSystem.Draw(spriteBatch, _mapRenderer.WorldToScreenNative,
                        playerX, playerY, playerRenderDist);
                    spriteBatch.End();
                }
                if (_combatEffectSystem != null && _mapRenderer != null)
                {
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive);
                    _combatEffectSystem.DrawOverlayEffects(spriteBatch, _mapRenderer.WorldToScreenNative,
                        playerX, playerY, playerRenderDist);
                    _combatEffectSystem.DrawOverlayEffects(spriteBatch, _mapRenderer.WorldToScreenNative,
                        playerX, playerY, playerRenderDist);
                    spriteBatch.End();
                }
                if (_characterModelManager != null)
                {
                    // Weapon glow particles are drawn last among the night light sources.
                    _characterModelManager.DrawWeaponGlowParticlesAsLightSources();
                }
            }

            // The whole UI is one alpha-blended batch. _hideUI hides only the HUD group;
            // screenshot overlays, the FPS readout, status icons, drags, the editors and the
            // console still draw.
            using (FrameDiagnostics.Measure("SceneUi"))
            {
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
                DrawNpcScreenshotOverlay(spriteBatch);
                DrawMonsterScreenshotOverlay(spriteBatch);
                if (_mapEditorModule?.IsVisible == true && _mapRenderer != null)
                {
                    _mapEditorModule.DrawWorldOverlay(spriteBatch, Game.FontSystem);
                }
                if (!_hideUI)
                {
                    DrawUI(spriteBatch);
                    _bottomHud.Draw(spriteBatch, Game.Pixel, Game.FontSystem);
                    var bottomHudFont = Game.FontSystem.GetFont(10f);
                    _skillSlot.Draw(spriteBatch, Game.Pixel, bottomHudFont);
                    _skillBox.Draw(spriteBatch, Game.Pixel, Game.FontSystem);
                    // The map editor and the GM command window are drawn after the HUD, so they stay
                    // on top of every other overlay.
                    if (_mapEditorModule != null && _mapEditorModule.IsVisible)
                        _mapEditorModule.Draw(spriteBatch, Game.FontSystem);
                    if (_gmCommandWindow?.IsVisible == true)
                        _gmCommandWindow.Draw(spriteBatch, Game.FontSystem, Game.CinzelFontSystem);
                }
                DrawFpsOverlay(spriteBatch);
                DrawPlayerStatusIcons(spriteBatch);
                DrawPlayerStatusTooltip(spriteBatch);
                if (_skillBox.IsDraggingSkill && _skillBox.DraggedSpell != null)
                {
                    var dragged = _skillBox.DraggedSpell;
                    var dragPos = _skillBox.DragPosition;
                    // The dragged skill is a 36-pixel square centred on the drag point. A drag at
                    // (100,200) fills the square from (82,182) to (118,218).
                    int dragSize = 36;
                    int dragX = (int)dragPos.X - dragSize / 2;
                    int dragY = (int)dragPos.Y - dragSize / 2;
                    spriteBatch.Draw(Game.Pixel, new Rectangle(dragX, dragY, dragSize, dragSize), new Color(40, 40, 50, 180));
                    bool dragIconDrawn = false;
                    if (_sharedSkillIconLoader != null)
                    {
                        // The icon is looked up by the spell's ID. A missing loader or a null or
                        // non-texture result falls back to drawing text.
                        var dragIcon = _sharedSkillIconLoader.GetIcon((uint)dragged.Data.ID) as Texture2D;
                        if (dragIcon != null)
                        {
                            spriteBatch.Draw(dragIcon, new Rectangle(dragX, dragY, dragSize, dragSize), new Color(255, 255, 255, 200));
                            dragIconDrawn = true;
                        }
                    }
                    if (!dragIconDrawn)
                    {
                        var dragFont = Game.FontSystem.GetFont(9f);
                        // Names longer than four characters are cut to their first four; shorter
                        // names are drawn whole.
                        string shortName = dragged.Data.Name.Length > 4 ? dragged.Data.Name.Substring(0, 4) : dragged.Data.Name;
                        dragFont.DrawText(spriteBatch, shortName, new Vector2(dragX + 2, dragY + 10), Color.White);
                    }
                }
                if (_inventoryWindow != null && _inventoryWindow.IsDraggingItem)
                {
                    var dragFont = Game.FontSystem.GetFont(10f);
                    _inventoryWindow.DrawDraggedItem(spriteBatch, Game.Pixel, dragFont);
                }
                _appearanceEditor?.Draw(spriteBatch, Game.Pixel);
                _companionStatus?.Draw(spriteBatch, Game.Pixel, Game.FontSystem, Game.CinzelFontSystem);
                DebugConsole.Instance.Draw(spriteBatch, Game.Pixel, Game.FontSystem);
                spriteBatch.End();
                // These two are called after the UI batch ends, so they run outside it.
                DrawCenterBroadcast(spriteBatch);
                DrawCenterTopMessage(spriteBatch);

                // Draw teleport transition overlay
                if (_teleportTransition != null)
                {
                    int screenW = Game.GraphicsDevice.Viewport.Width;
                    int screenH = Game.GraphicsDevice.Viewport.Height;
                    // The transition covers the full viewport and draws after all the UI. The
                    // loading overlay is added only in the LoadingMap state, faded by the
                    // transition's overlay alpha.
                    _teleportTransition.Draw(spriteBatch, screenW, screenH);

                    // Draw loading overlay when loading new map
                    if (_teleportTransition.State == TeleportTransitionController.TransitionState.LoadingMap)
                    {
                        DrawLoadingScreenOverlay(spriteBatch, screenW, screenH, _teleportTransition.OverlayAlpha);
                    }
                }

                // The city intro effect is skipped whenever _qualarexOffline is set.
                if (!_qualarexOffline) _cityIntroEffect?.Draw();

                if (_reconnecting || _reconnectFailed)
                {
                    // The reconnect overlay shows both while reconnecting and after a failed
                    // reconnect.
                    DrawReconnectOverlay(spriteBatch);
                }

                // Curtain transition wipe.
                if (_curtainActive) DrawCurtainTransition(spriteBatch, gameTime.TotalGameTime.TotalSeconds);

                if (!_maleProbe) DrawQualarexLocalPreviewFooter(spriteBatch);
            }
        }
    }
}
