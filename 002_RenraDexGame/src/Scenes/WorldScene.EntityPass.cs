/*
 * Draws the world scene's ground, its debug grids, and the depth-sorted pass of players, NPCs,
 * SobNpcs, map overlays, composed covers and combat effects. The ground is either a fixed 4x3
 * block of smith tiles with an isometric outline grid drawn over it, or a checkerboard of grass
 * textures or flat colours around the local player. The entity pass caches the camera once for the
 * frame and builds culled render lists per entity type. It merges those with overlays, covers and
 * effects into `_sceneItems` keyed by Y, sorts them, and draws billboard shadows. It then walks
 * the sorted items, opening and closing the overlay, cover, billboard, simulated-NPC and character
 * batches as the item type changes, and ends any batch still open at the end. The shadow pass
 * reads the render lists built earlier in the same frame, and each `_sceneItems` index points into
 * one of those lists.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using RenraDex.Core.Models.Entities;
using RenraDex.Game.UI;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.Effects;
using RenraDex.Game.Maps;
using FontStashSharp;
using RenraDex.Game.Audio;
using Mat4 = Microsoft.Xna.Framework.Matrix;
using MathHelper = Microsoft.Xna.Framework.MathHelper;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Vec2 = Microsoft.Xna.Framework.Vector2;


namespace RenraDex.Game.Scenes
{
    public partial class WorldScene : Scene
    {
        /// <summary>
        /// Draw health bar border (1px outline in the given color)
        /// </summary>
        private void DrawHealthBarBorder(SpriteBatch spriteBatch, float x, float y, float width, float height, Color color)
        {
            // Every edge is `Game.Pixel` stretched into a 1px-thick rectangle, so nothing is drawn
            // while that texture is not set.
            var pixel = Game.Pixel;
            if (pixel == null) return;

            // Position and size are truncated separately, so x=10.7 and width=50.9 give ix=10 and
            // w=50, and the right edge lands at column 59, inside the rectangle.
            int ix = (int)x;
            int iy = (int)y;
            int w = (int)width;
            int h = (int)height;

            // Top border
            spriteBatch.Draw(pixel, new Rectangle(ix, iy, w, 1), color);
            // Bottom border
            spriteBatch.Draw(pixel, new Rectangle(ix, iy + h - 1, w, 1), color);
            // Left border
            spriteBatch.Draw(pixel, new Rectangle(ix, iy, 1, h), color);
            // Right border
            spriteBatch.Draw(pixel, new Rectangle(ix + w - 1, iy, 1, h), color);
        }

        private void DrawGroundGrid(SpriteBatch spriteBatch, Texture2D? pixel)
        {
            // Only slot 0 decides which ground mode is used; any later slot that is null is simply
            // skipped inside the loop.
            if (_smithTiles[0] != null)
            {
                for (int ty = 0; ty < 3; ty++)
                {
                    for (int tx = 0; tx < 4; tx++)
                    {
                        // Row-major index into the 12 tile slots: ty=2, tx=3 gives 2*4+3 = 11, the
                        // last slot.
                        int idx = ty * 4 + tx;
                        var tile = _smithTiles[idx];
                        if (tile == null) continue;

                        // Smith tiles are placed at fixed screen pixel positions rather than
                        // through `WorldToScreen`, so they do not follow the player or the camera.
                        var destRect = new Rectangle(tx * SmithTileSize, ty * SmithTileSize, SmithTileSize, SmithTileSize);
                        spriteBatch.Draw(tile, destRect, Color.White);
                    }
                }

                // The outline grid is drawn over the smith tiles, and the return keeps the grass
                // path from also running.
                DrawIsometricGrid(spriteBatch, pixel);
                return;
            }

            if (_worldState.LocalPlayer == null) return;

            int playerX = (int)_worldState.LocalPlayer.VisualX;
            int playerY = (int)_worldState.LocalPlayer.VisualY;

            // The window is centred on the truncated player cell; range 10 covers 21 x 21 = 441
            // tiles per frame.
            int range = 10;
            for (int y = playerY - range; y <= playerY + range; y++)
            {
                for (int x = playerX - range; x <= playerX + range; x++)
                {
                    Vector2 screenPos = WorldToScreen(x, y);

                    if (_grassTexture1 != null || _grassTexture2 != null)
                    {
                        // Parity gives a checkerboard; for a negative odd sum C# `%` yields -1,
                        // which is still not 0, so those cells also take the second texture.
                        Texture2D? grassTexture = (x + y) % 2 == 0 ? _grassTexture1 : _grassTexture2;
                        // If the chosen texture is null, whichever texture is loaded is used, so a
                        // single loaded texture fills every tile.
                        grassTexture ??= _grassTexture1 ?? _grassTexture2;
                        if (grassTexture != null)
                            DrawGrassTile(spriteBatch, grassTexture, screenPos);
                    }
                    else
                    {
                        // Without any grass texture, the same parity alternates between two dark
                        // greens drawn as flat diamonds.
                        var tileColor = (x + y) % 2 == 0
                            ? new Color(40, 60, 40)
                            : new Color(35, 55, 35);
                        DrawIsometricTile(spriteBatch, pixel, screenPos, tileColor);
                    }
                }
            }
        }

        private void DrawIsometricGrid(SpriteBatch spriteBatch, Texture2D? pixel)
        {
            if (_worldState.LocalPlayer == null) return;

            int playerX = (int)_worldState.LocalPlayer.VisualX;
            int playerY = (int)_worldState.LocalPlayer.VisualY;

            // Alpha values keep the yellow outlines faint while the origin and player markers
            // stand out more strongly.
            var gridColor = new Color(255, 255, 0, 80);
            var originColor = new Color(255, 0, 0, 150);
            var playerColor = new Color(0, 255, 0, 150);

            // `GridRadius` cells on each side of the player cell, so (2*GridRadius+1)² diamonds
            // are drawn.
            for (int y = playerY - GridRadius; y <= playerY + GridRadius; y++)
            {
                for (int x = playerX - GridRadius; x <= playerX + GridRadius; x++)
                {
                    Vector2 screenPos = WorldToScreen(x, y);

                    // The half extents 32 and 16 match the 64x32 diamond that `DrawGrassTile`
                    // uses, so the outlines trace the grass tiles.
                    int halfW = 32;
                    int halfH = 16;

                    Vector2 top = new Vector2(screenPos.X, screenPos.Y - halfH);
                    Vector2 right = new Vector2(screenPos.X + halfW, screenPos.Y);
                    Vector2 bottom = new Vector2(screenPos.X, screenPos.Y + halfH);
                    Vector2 left = new Vector2(screenPos.X - halfW, screenPos.Y);

                    DrawLine(spriteBatch, pixel, top, right, gridColor);
                    DrawLine(spriteBatch, pixel, right, bottom, gridColor);
                    DrawLine(spriteBatch, pixel, bottom, left, gridColor);
                    DrawLine(spriteBatch, pixel, left, top, gridColor);

                    // A 6x6 square offset by 3 is centred on the screen position of world cell
                    // (0,0), but only while that cell is inside the window.
                    if (x == 0 && y == 0)
                    {
                        spriteBatch.Draw(pixel, new Rectangle((int)screenPos.X - 3, (int)screenPos.Y - 3, 6, 6), originColor);
                    }

                    if (x == playerX && y == playerY)
                    {
                        // The 8x8 player marker is drawn after that cell's outline, so it sits on
                        // top; the player cell is always in the loop range.
                        spriteBatch.Draw(pixel, new Rectangle((int)screenPos.X - 4, (int)screenPos.Y - 4, 8, 8), playerColor);
                    }
                }
            }
        }

        private void Draw2DEntityGrid(SpriteBatch spriteBatch, Texture2D? pixel)
        {
            // Unlike `DrawIsometricGrid`, every point here goes through `_mapRenderer`, so the
            // grid follows its entity-to-world mapping and camera.
            if (_worldState.LocalPlayer == null || _mapRenderer == null) return;

            int playerX = (int)_worldState.LocalPlayer.VisualX;
            int playerY = (int)_worldState.LocalPlayer.VisualY;

            var gridColor = new Color(255, 255, 0, 100);
            var originColor = new Color(255, 128, 0, 180);
            var playerColor = new Color(255, 255, 0, 180);

            for (int y = playerY - GridRadius; y <= playerY + GridRadius; y++)
            {
                for (int x = playerX - GridRadius; x <= playerX + GridRadius; x++)
                {
                    Vector2 entityCenter = _mapRenderer.EntityToWorld(x, y);
                    Vector2 screenPos = _mapRenderer.WorldToScreen(entityCenter);

                    int halfW = 32;
                    int halfH = 16;

                    // Corner offsets are applied in world space before projection, so the map
                    // renderer's zoom also scales the diamond.
                    Vector2 topLocal = new Vector2(entityCenter.X, entityCenter.Y - halfH);
                    Vector2 rightLocal = new Vector2(entityCenter.X + halfW, entityCenter.Y);
                    Vector2 bottomLocal = new Vector2(entityCenter.X, entityCenter.Y + halfH);
                    Vector2 leftLocal = new Vector2(entityCenter.X - halfW, entityCenter.Y);

                    Vector2 top = _mapRenderer.WorldToScreen(topLocal);
                    Vector2 right = _mapRenderer.WorldToScreen(rightLocal);
                    Vector2 bottom = _mapRenderer.WorldToScreen(bottomLocal);
                    Vector2 left = _mapRenderer.WorldToScreen(leftLocal);

                    DrawLine(spriteBatch, pixel, top, right, gridColor);
                    DrawLine(spriteBatch, pixel, right, bottom, gridColor);
                    DrawLine(spriteBatch, pixel, bottom, left, gridColor);
                    DrawLine(spriteBatch, pixel, left, top, gridColor);

                    if (x == 0 && y == 0)
                    {
                        spriteBatch.Draw(pixel, new Rectangle((int)screenPos.X - 3, (int)screenPos.Y - 3, 6, 6), originColor);
                    }

                    if (x == playerX && y == playerY)
                    {
                        spriteBatch.Draw(pixel, new Rectangle((int)screenPos.X - 4, (int)screenPos.Y - 4, 8, 8), playerColor);
                    }
                }
            }
        }

        private void Draw3DFloorGrid(SpriteBatch spriteBatch, Texture2D? pixel)
        {
            // Projects the grid through the character model manager's 3D camera on the ground
            // plane (third argument 0), so it shows where the 3D pass puts each cell.
            if (_worldState.LocalPlayer == null || _characterModelManager == null || _mapRenderer == null) return;

            int playerX = (int)_worldState.LocalPlayer.VisualX;
            int playerY = (int)_worldState.LocalPlayer.VisualY;

            var gridColor = new Color(0, 255, 255, 100);
            var originColor = new Color(255, 0, 255, 180);
            var playerColor = new Color(0, 255, 128, 180);

            for (int y = playerY - GridRadius; y <= playerY + GridRadius; y++)
            {
                for (int x = playerX - GridRadius; x <= playerX + GridRadius; x++)
                {
                    Vector2 entityCenter = _mapRenderer.EntityToWorld(x, y);
                    // X and Y are negated in the same way `CacheFrameCameraMatrices` negates the
                    // camera focus, which keeps this grid in the 3D pass's space.
                    Vector2 screenPos = _characterModelManager.WorldToScreen(-entityCenter.X, -entityCenter.Y, 0);

                    int halfW = 32;
                    int halfH = 16;

                    Vector2 topWorld = _mapRenderer.EntityToWorld(x, y);
                    Vector2 rightWorld = new Vector2(topWorld.X + halfW, topWorld.Y);
                    Vector2 bottomWorld = new Vector2(topWorld.X, topWorld.Y + halfH);
                    Vector2 leftWorld = new Vector2(topWorld.X - halfW, topWorld.Y);

                    // Corner offsets are added after negation, so the "right" corner uses -X -
                    // halfW and the "left" corner uses -X + halfW.
                    Vector2 top = _characterModelManager.WorldToScreen(-topWorld.X, -topWorld.Y - halfH, 0);
                    Vector2 right = _characterModelManager.WorldToScreen(-topWorld.X - halfW, -topWorld.Y, 0);
                    Vector2 bottom = _characterModelManager.WorldToScreen(-topWorld.X, -topWorld.Y + halfH, 0);
                    Vector2 left = _characterModelManager.WorldToScreen(-topWorld.X + halfW, -topWorld.Y, 0);

                    DrawLine(spriteBatch, pixel, top, right, gridColor);
                    DrawLine(spriteBatch, pixel, right, bottom, gridColor);
                    DrawLine(spriteBatch, pixel, bottom, left, gridColor);
                    DrawLine(spriteBatch, pixel, left, top, gridColor);

                    if (x == 0 && y == 0)
                    {
                        spriteBatch.Draw(pixel, new Rectangle((int)screenPos.X - 3, (int)screenPos.Y - 3, 6, 6), originColor);
                    }

                    if (x == playerX && y == playerY)
                    {
                        spriteBatch.Draw(pixel, new Rectangle((int)screenPos.X - 4, (int)screenPos.Y - 4, 8, 8), playerColor);
                    }
                }
            }
        }

        private void DrawLine(SpriteBatch spriteBatch, Texture2D? pixel, Vector2 start, Vector2 end, Color color)
        {
            // Draws the segment by stretching a 1px texture to the segment's length and rotating
            // it about its top-left origin, so the line starts exactly at start.
            Vector2 diff = end - start;
            float angle = MathF.Atan2(diff.Y, diff.X);
            // For start (0,0) and end (32,16), the angle is atan2(16,32) ≈ 0.464 rad and the
            // length ≈ 35.78, which is truncated to 35 px below.
            float length = diff.Length();

            spriteBatch.Draw(pixel,
                new Rectangle((int)start.X, (int)start.Y, (int)length, 1),
                null,
                color,
                angle,
                Vector2.Zero,
                SpriteEffects.None,
                0);
        }

        private void DrawGrassTile(SpriteBatch spriteBatch, Texture2D grassTexture, Vector2 screenPos)
        {
            // AO 地砖菱形模式：宽 64px，高 32px（2:1 等距比例）
            int tileWidth = 64;
            int tileHeight = 32;

            // 计算目标矩形，使菱形坐标系中心位于屏幕
            var destRect = new Rectangle(
                (int)(screenPos.X - tileWidth / 2),
                (int)(screenPos.Y - tileHeight / 2),
                tileWidth,
                tileHeight);
            spriteBatch.Draw(grassTexture, destRect, Color.White);
        }

        /// <summary>Cache camera matrices once per frame. Called before entity drawing.</summary>
        private void CacheFrameCameraMatrices()
        {
            // The 3D target mirrors the map focus: X is negated, Y becomes depth scaled by
            // `DepthScale`, and height comes from `MeasuredActorHeight`.
            Vector2 worldFocus = new Vector2(_mapRenderer.CameraPosition.X, _mapRenderer.CameraPosition.Y);
            _cachedCameraTarget = new Vector3(-worldFocus.X, MeasuredActorHeight(worldFocus), -worldFocus.Y * SkinnedModelRenderer.DepthScale);
            // The camera position keeps a fixed offset from the target, so the view direction is
            // the same every frame and only the focus moves.
            _cachedCameraPosition = _cachedCameraTarget + CachedRotatedOffset;

            var viewport = Game.GraphicsDevice.Viewport;
            float effectiveZoom = _mapRenderer.EffectiveZoom;
            // The orthographic extent is the viewport divided by zoom: a 1280x720 viewport at zoom
            // 2 gives a 640x360 view.
            _cachedOrthoWidth = viewport.Width / effectiveZoom;
            _cachedOrthoHeight = viewport.Height / effectiveZoom;
            _cameraMatricesCachedThisFrame = true;
            // Mouse state is read once here, so every billboard this frame is checked against the
            // same mouse position.
            _cachedBillboardMouseState = Mouse.GetState();
            // LOD inputs are set and the per-frame debug lists are cleared before
            // `UpdateModernPlayerLod` runs, so that call sees this frame's camera and starts from
            // empty data.
            _characterModelManager!.LodReferencePosition = _cachedCameraTarget;
            _characterModelManager.LodCameraZoom = effectiveZoom;
            _characterModelManager.LodDebugData.Clear();
            _drawnModernPlayerLods.Clear();
            _characterModelManager.AnimDebugData.Clear();
            UpdateModernPlayerLod();
        }

        /// <summary>Apply cached camera matrices and begin batch. Call before drawing each entity.</summary>
        private void ApplyCachedCamera()
        {
            // Relies on the values cached by `CacheFrameCameraMatrices` this frame; calling it
            // before that call would apply stale or unset matrices.
            _characterModelManager!.SetOrthographicCamera(_cachedOrthoWidth, _cachedOrthoHeight, _cachedCameraPosition, _cachedCameraTarget);
            _characterModelManager.Begin();
        }

        /// <summary>
        /// Interleaved entity + overlay drawing sorted by entity Y.
        ///
        /// Draw order is controlled by depth only. Topmost objects first; bottommost last.
        /// </summary>
        private void DrawEntitiesAndOverlaysInterleaved()
        {
            // Hover targets are cleared and the map id is captured before the null checks, so even
            // a frame that draws nothing leaves no stale targets from the previous frame.
            _monsterScreenTargets.Clear();
            _monsterHoverMapId = _worldState.CurrentMapID;

            if (_characterModelManager == null || _mapRenderer == null) return;

            FrameDiagnostics.BeginSection("EntityListBuild");

            // Cache camera matrices ONCE for this entire frame — avoids per-entity recomputation
            CacheFrameCameraMatrices();

            _sceneItems.Clear();

            // === Range Culling: Nur Entities in der Nähe des LocalPlayers rendern ===
            int renderDistance = PerformanceSettings.RenderDistance;
            float localPlayerX = _worldState.LocalPlayer?.VisualX ?? 0f;
            float localPlayerY = _worldState.LocalPlayer?.VisualY ?? 0f;

            // Alloc-freies Sortieren: vorhandene Listen leeren und wiederverwenden
            // LocalPlayer hinzufügen
            _entityRenderList.Clear();
            // When the local player is added, it sits at index 0, and the draw limit below uses
            // index 0 to always draw the primary entity.
            if (_worldState.LocalPlayer != null && !_qualarexOffline)
                _entityRenderList.Add(_worldState.LocalPlayer);

            // Andere Spieler hinzufügen (mit Range Culling)
            foreach (var player in EnumeratePlayersForRendering())
            {
                // Owned companions and companion meshes are never distance-culled, so they stay
                // visible however far they wander.
                bool retainedCompanion = CompanionMinimapState.IsOwned(player, _worldState.LocalPlayer)
                    || (_companionSystem != null && _companionSystem.IsCompanionMesh((int)player.Mesh));
                // Culling: Distanz zum LocalPlayer prüfen
                if (renderDistance > 0 && !retainedCompanion)
                {
                    float dx = player.VisualX - localPlayerX;
                    float dy = player.VisualY - localPlayerY;
                    // Squared distances avoid a square root: with distance 18, dx=10 and dy=15
                    // give 100+225 = 325 > 324, so the player is culled.
                    if (dx * dx + dy * dy > renderDistance * renderDistance) continue;
                }
                _entityRenderList.Add(player);
            }

            for (int i = 0; i < _entityRenderList.Count; i++)
            {
                // Each item is (sort key, type, index into its own render list); VisualY + 1 is
                // the key used for players, NPCs and SobNpcs.
                _sceneItems.Add((_entityRenderList[i].VisualY + 1f, SceneItemType.Entity, i));
            }

            // NPCs mit Culling — snapshot batch queue
            _npcRenderList.Clear();
            foreach (var npc in _worldState.Npcs)
            {
                // NPCs backed by simulated assets are exempt from culling, like companions.
                bool assetOwned = _simulatedNpcSystem != null && _simulatedNpcSystem.HasSimulatedAssets(npc.Mesh);
                if (renderDistance > 0 && !assetOwned)
                {
                    float dx = npc.VisualX - localPlayerX;
                    float dy = npc.VisualY - localPlayerY;
                    if (dx * dx + dy * dy > renderDistance * renderDistance) continue;
                }
                _npcRenderList.Add(npc);
            }
            for (int i = 0; i < _npcRenderList.Count; i++)
            {
                _sceneItems.Add((_npcRenderList[i].VisualY + 1f, SceneItemType.Npc, i));
            }

            // SobNpcs mit Culling — snapshot batch queue
            _sobNpcRenderList.Clear();
            foreach (var sobNpc in _worldState.SobNpcs)
            {
                bool assetOwned = _simulatedNpcSystem != null && _simulatedNpcSystem.HasSimulatedAssets(sobNpc.Mesh);
                if (renderDistance > 0 && !assetOwned)
                {
                    float dx = sobNpc.VisualX - localPlayerX;
                    float dy = sobNpc.VisualY - localPlayerY;
                    if (dx * dx + dy * dy > renderDistance * renderDistance) continue;
                }
                _sobNpcRenderList.Add(sobNpc);
            }
            for (int i = 0; i < _sobNpcRenderList.Count; i++)
            {
                _sceneItems.Add((_sobNpcRenderList[i].VisualY + 1f, SceneItemType.SobNpc, i));
            }

            // Overlays hinzufügen
            if (PerformanceSettings.EnableCovers)
            {
                // Overlays supply their own sort keys, and the animated flag decides which overlay
                // draw call is used later.
                foreach (var (sortKey, isAnimated, idx) in _mapRenderer.GetVisibleOverlaysForZOrdering())
                    _sceneItems.Add((sortKey, isAnimated ? SceneItemType.AnimatedOverlay : SceneItemType.Overlay, idx));
            }

            // Composed covers hinzufügen
            if (PerformanceSettings.EnableComposedCovers && _composedCoverSystem != null)
            {
                // Cover culling uses the local player's X/Y (not the visual position) and the same
                // render distance; with no local player it centres on (0,0).
                foreach (var (sortKey, idx) in _composedCoverSystem.GetCoversForZOrdering(
                    _worldState.LocalPlayer?.X ?? 0, _worldState.LocalPlayer?.Y ?? 0, PerformanceSettings.RenderDistance))
                    _sceneItems.Add((sortKey, SceneItemType.ComposedCover, idx));
            }

            // Combat effects hinzufügen (sortY aus Emitter)
            if (PerformanceSettings.EnableCombatEffects && _effectManager != null)
            {
                // `BeginInterleavedEffects` runs before the effects are collected, and each
                // returned index is handed back to `DrawSortedEffect` when its turn comes.
                _effectManager.BeginInterleavedEffects();
                _effectSortItems.Clear();
                _effectManager.GetSortableEffectItems(_effectSortItems);
                foreach (var (sortY, halfIdx) in _effectSortItems)
                    _sceneItems.Add((sortY, SceneItemType.ModernEffect, halfIdx));
            }

            // === Z-ORDER SORT BY ENTITY-SPACE Y ===
            _sceneItems.Sort(_sceneItemComparer);

            FrameDiagnostics.SetCounter("Players", _entityRenderList.Count);
            FrameDiagnostics.SetCounter("NPCs", _npcRenderList.Count);
            FrameDiagnostics.SetCounter("SobNPCs", _sobNpcRenderList.Count);
            FrameDiagnostics.SetCounter("SceneItems", _sceneItems.Count);

            FrameDiagnostics.EndSection("EntityListBuild");

            using (FrameDiagnostics.Measure("BillboardShadows"))
            {
                // === BILLBOARD SHADOWS (drawn before the 3D entity pass) ===
                // NPCs, SobNpcs and companion billboards each project their own contact shadow.
                // Player avatars use the mesh shadow path instead.
                DrawBillboardShadowsPass();
            }

            // These flags record which batch the loop has open, so consecutive items of one kind
            // share a batch and a kind change closes it first.
            bool characterBatchBegun = false;
            bool overlayBatchBegun = false;
            bool composedCoverBatchBegun = false;
            int drawnBillboardIndex = 0;
            // A limit of 0 or less means billboard entities are never skipped.
            int overlayBillboardLimit = PerformanceSettings.EntityDrawLimit;

            foreach (var item in _sceneItems)
            {
                var type = item.type;
                var idx = item.index;
                // Each item is timed under a diagnostics section named for its kind; every
                // remaining type counts as an overlay.
                string sectionName = type switch
                {
                    SceneItemType.Entity => "RenderPlayer",
                    SceneItemType.Npc => "RenderNpc",
                    SceneItemType.SobNpc => "RenderSobNpc",
                    SceneItemType.ModernEffect => "RenderEffect",
                    SceneItemType.ComposedCover => "RenderCover",
                    _ => "RenderOverlay",
                };
                using var renderItemSection = FrameDiagnostics.Measure(sectionName);

                bool isOverlay = type == SceneItemType.Overlay || type == SceneItemType.AnimatedOverlay;
                bool isComposedCover = type == SceneItemType.ComposedCover;
                bool isBillboardEntity = type == SceneItemType.Entity || type == SceneItemType.Npc || type == SceneItemType.SobNpc;

                // Effects: close every open batch, then draw the effect directly.
                if (type == SceneItemType.ModernEffect)
                {
                    // All batches are closed so the effect draws with none of them open, and
                    // resetting `characterBatchBegun` makes the next character item reapply the
                    // camera.
                    if (composedCoverBatchBegun) { _composedCoverSystem?.EndCoverBatch(); composedCoverBatchBegun = false; }
                    if (overlayBatchBegun) { _mapRenderer.EndOverlayBatch(); overlayBatchBegun = false; }
                    if (_billboardBatchOpen && _billboardSpriteBatch != null) { _billboardSpriteBatch.End(); _billboardBatchOpen = false; }
                    _simulatedNpcSystem?.EndDraw();
                    characterBatchBegun = false;
                    _effectManager?.DrawSortedEffect(idx, _mapRenderer, _playerModelZoom);
                    continue;
                }

                // Once `drawnBillboardIndex` reaches the limit, further players, NPCs and SobNpcs
                // are skipped, except entity index 0, which is still drawn.
                if (isBillboardEntity && overlayBillboardLimit > 0)
                {
                    bool isPrimaryEntity = type == SceneItemType.Entity && idx == 0;
                    if (!isPrimaryEntity && drawnBillboardIndex >= overlayBillboardLimit)
                        continue;
                }

                if (isOverlay)
                {
                    // Buildings/trees: drawn inside the overlay batch.
                    if (composedCoverBatchBegun) { _composedCoverSystem?.EndCoverBatch(); composedCoverBatchBegun = false; }
                    if (characterBatchBegun)
                    {
                        characterBatchBegun = false;
                    }

                    // The overlay batch is opened lazily and kept across consecutive overlays
                    // until another kind of item closes it.
                    if (!overlayBatchBegun)
                    {
                        _mapRenderer.BeginOverlayBatch();
                        overlayBatchBegun = true;
                    }

                    if (type == SceneItemType.Overlay)
                        _mapRenderer.DrawSingleOverlay(idx);
                    else
                        _mapRenderer.DrawSingleAnimatedOverlay(idx);
                }
                else if (isComposedCover)
                {
                    // Composed Conquer Online cover — draw one cover immediately.
                    if (overlayBatchBegun)
                    {
                        _mapRenderer.EndOverlayBatch();
                        overlayBatchBegun = false;
                    }

                    if (characterBatchBegun)
                    {
                        characterBatchBegun = false;
                    }

                    // The cover batch opens only when a cover system exists; otherwise the draw
                    // call below is skipped by `?.`.
                    if (!composedCoverBatchBegun && _composedCoverSystem != null)
                    {
                        _composedCoverSystem.BeginCoverBatch();
                        composedCoverBatchBegun = true;
                    }

                    // The map renderer's projection and zoom are passed in, so covers are placed
                    // with the same transform as overlays.
                    _composedCoverSystem?.DrawSingleCover(idx, _mapRenderer.WorldToScreen, _mapRenderer.EffectiveZoom);
                }
                else if (isBillboardEntity)
                {
                    // The count rises before drawing, including for the primary entity, so the
                    // primary entity uses up one slot of the limit.
                    drawnBillboardIndex++;

                    // Entity/NPC/SobNpc — need depth buffer for 3D billboard
                    if (composedCoverBatchBegun) { _composedCoverSystem?.EndCoverBatch(); composedCoverBatchBegun = false; }
                    if (overlayBatchBegun)
                    {
                        _mapRenderer.EndOverlayBatch();
                        overlayBatchBegun = false;
                    }

                    if (!characterBatchBegun)
                    {
                        // The camera is reapplied on the first character item after any other
                        // kind, using the matrices cached for the frame.
                        ApplyCachedCamera();
                        characterBatchBegun = true;
                    }

                    if (type == SceneItemType.Entity)
                    {
                        var player = _entityRenderList[idx];
                        // Qualarex and male-companion players reopen the character batch themselves
                        // after closing the billboard and simulated-NPC batches. Those batches
                        // would otherwise still be open while the 3D model draws.
                        bool isQualarex = CanDrawLiveQualarex(player);
                        bool isMaleCompanion = IsMaleCompanionCandidate(player);
                        // Both special player kinds close the billboard and simulated-NPC batches
                        // and begin the character batch before drawing.
                        if (isQualarex || isMaleCompanion)
                        {
                            if (_billboardBatchOpen && _billboardSpriteBatch != null) { _billboardSpriteBatch.End(); _billboardBatchOpen = false; }
                            if (_simulatedNpcSystem != null) _simulatedNpcSystem.EndDraw();
                            _characterModelManager!.Begin();
                            characterBatchBegun = true;
                            if (isMaleCompanion)
                            {
                                // When the companion model cannot be drawn, a placeholder is drawn
                                // in its place.
                                if (!TryDrawMaleCompanion(player))
                                {
                                    TryDrawMaleCompanionPlaceholder(player);
                                }
                            }
                            else if (!TryDrawLiveQualarexDefault(player))
                            {
                                // If the live Qualarex draw fails, TryDrawLiveQualarexDefault may have
                                // started the simulated NPC batch. It is ended and the character
                                // batch is begun again before the fallback 3D draw.
                                if (_simulatedNpcSystem != null) { _simulatedNpcSystem.EndDraw(); _characterModelManager!.Begin(); }
                                // Fallback 3D draw of the player when the live default draw
                                // returns false.
                                DrawSingleEntity3D(player);
                            }
                        }
                        else
                        {
                            if (_billboardBatchOpen && _billboardSpriteBatch != null) { _billboardSpriteBatch.End(); _billboardBatchOpen = false; }
                            // Ending the simulated-NPC batch is followed by a fresh `Begin`, so
                            // the 3D draw below runs in an open character batch.
                            if (_simulatedNpcSystem != null) { _simulatedNpcSystem.EndDraw(); _characterModelManager!.Begin(); }
                            if (!characterBatchBegun) { _characterModelManager!.Begin(); characterBatchBegun = true; }
                            DrawSingleEntity3D(player);
                        }
                    }
                    else if (type == SceneItemType.Npc)
                    {
                        var npc = _npcRenderList[idx];
                        FrameDiagnostics.SetCounter("RenderNpcMesh", npc.Mesh);
                        // `ShouldUseBillboard` chooses between the 2D sprite path and the 3D model
                        // path for each NPC.
                        if (ShouldUseBillboard(npc))
                        {
                            // Billboard NPC - end 3D batch, draw as 2D sprite
                            if (characterBatchBegun) { characterBatchBegun = false; }
                            if (!_billboardBatchOpen && _billboardSpriteBatch != null)
                            {
                                // Deferred, alpha-blended, with default states; the batch stays
                                // open across consecutive billboard NPCs until a 3D item or effect
                                // ends it.
                                _billboardSpriteBatch.Begin(
                                    SpriteSortMode.Deferred,
                                    BlendState.AlphaBlend,
                                    null, null, null, null, null);
                                _billboardBatchOpen = true;
                            }
                            DrawNpcBillboard(npc);
                        }
                        else
                        {
                            if (_billboardBatchOpen && _billboardSpriteBatch != null) { _billboardSpriteBatch.End(); _billboardBatchOpen = false; }
                            if (_simulatedNpcSystem != null) { _simulatedNpcSystem.EndDraw(); _characterModelManager!.Begin(); }
                            if (!characterBatchBegun) { _characterModelManager!.Begin(); characterBatchBegun = true; }
                            // The 3D NPC path closes the billboard batch first so that sprite
                            // drawing and the model draw do not overlap.
                            DrawSingleNpc3D(npc);
                        }
                    }
                    else
                    {
                        // SobNpc - end simulated NPC batch before entering 3D
                        var sobNpc = _sobNpcRenderList[idx];
                        if (_billboardBatchOpen && _billboardSpriteBatch != null) { _billboardSpriteBatch.End(); _billboardBatchOpen = false; }
                        if (_simulatedNpcSystem != null) { _simulatedNpcSystem.EndDraw(); _characterModelManager!.Begin(); }
                        // SobNpcs always take the 3D path after the billboard and simulated-NPC
                        // batches are closed.
                        DrawSingleSobNpc3D(sobNpc);
                    }
                }
            }

            // Flush open SpriteBatches AFTER all entities drawn
            using (FrameDiagnostics.Measure("EntityBatchFlush"))
            {
                // After the loop, every batch still open is ended, so none stays open when the
                // next drawing step starts.
                _simulatedNpcSystem?.EndDraw();
                if (_billboardBatchOpen && _billboardSpriteBatch != null) { _billboardSpriteBatch.End(); _billboardBatchOpen = false; }
                if (composedCoverBatchBegun) _composedCoverSystem?.EndCoverBatch();
                if (overlayBatchBegun) _mapRenderer.EndOverlayBatch();
            }
        }

        /// <summary>
        /// Draws ground shadows for every visible simulated NPC, SobNpc and companion billboard.
        /// Runs before the 3D entity pass.
        /// </summary>
        private void DrawBillboardShadowsPass()
        {
            // Reads the render lists filled by `DrawEntitiesAndOverlaysInterleaved`, so it must
            // run after those lists are built in the same frame.
            if (_simulatedNpcSystem == null || _shadowSpriteBatch == null) return;

            var mapRenderer = _mapRenderer;
            if (mapRenderer == null) return;
            // If the shadow batch cannot begin, the pass draws nothing and `EndShadowBatch` is not
            // called.
            if (!_simulatedNpcSystem.BeginShadowBatch(_shadowSpriteBatch)) return;

            // The finally block ends the shadow batch even if a shadow draw throws.
            try
            {
                foreach (var npc in _npcRenderList)
                {
                    if (_simulatedNpcSystem.HasSimulatedAssets(npc.Mesh))
                    {
                        // Shadows use the same entity-to-world-to-screen chain as the 2D grid,
                        // scaled by the current zoom.
                        var screenPosition = mapRenderer.WorldToScreen(mapRenderer.EntityToWorld(npc.VisualX, npc.VisualY));
                        _simulatedNpcSystem.DrawNpcShadow(_shadowSpriteBatch!, npc.Mesh, (int)npc.Direction, npc.UID, screenPosition, mapRenderer.EffectiveZoom);
                    }
                }

                foreach (var sobNpc in _sobNpcRenderList)
                {
                    if (_simulatedNpcSystem.HasSimulatedAssets(sobNpc.Mesh))
                    {
                        var screenPosition = mapRenderer.WorldToScreen(mapRenderer.EntityToWorld(sobNpc.VisualX, sobNpc.VisualY));
                        _simulatedNpcSystem.DrawNpcShadow(_shadowSpriteBatch!, sobNpc.Mesh, (int)sobNpc.Direction, sobNpc.UID, screenPosition, mapRenderer.EffectiveZoom);
                    }
                }

                if (_companionSystem != null)
                {
                    foreach (var player in _entityRenderList)
                    {
                        // These players are skipped because their full model casts its own shadow,
                        // so drawing one here would give two shadows.
                        if (IsQualarex3DPreview(player) || CanDrawLiveQualarex(player) || IsMaleCompanionCandidate(player))
                        {
                            continue; // Full-resolution avatar / male companion mesh casts its own contact shadow.
                        }

                        if (_companionSystem.IsCompanionMesh((int)player.Mesh))
                        {
                            // The local preview player uses the fixed mesh value 50010; other
                            // companions use `_companionModelOverride` when it is positive,
                            // otherwise their own mesh.
                            int companionMesh = ReferenceEquals(player, _qualarexLocalPreviewPlayer)
                                ? 50010
                                : (_companionModelOverride > 0 ? _companionModelOverride : (int)player.Mesh);
                            var screenPosition = mapRenderer.WorldToScreen(mapRenderer.EntityToWorld(player.VisualX, player.VisualY));
                            _companionSystem.DrawCompanionShadow(_shadowSpriteBatch!, companionMesh, player.UID, screenPosition, mapRenderer.EffectiveZoom);
                        }
                    }
                }
            }
            finally
            {
                _simulatedNpcSystem.EndShadowBatch(_shadowSpriteBatch);
            }
        }
    }
}
