using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Maps;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenraDex.Game.Maps
{
    /// <summary>
    /// Renders Conquer Online maps with isometric view and overlays.
    /// </summary>
    public class MapRenderer : IDisposable
    {
        private const int MaximumTileTargetPixels = 8192;

        private readonly MapLoader _mapLoader;
        private readonly SpriteBatch _spriteBatch;
        private readonly GraphicsDevice _graphicsDevice;
        private readonly Texture2D _pixel;

        // Logging flags to avoid spam
        private bool _loggedNoMapOnce;
        private bool _loggedEmptyTilesOnce;
        private bool _loggedZeroVisibleOnce;
        private int _framesSinceLastRenderLog;
        private const int RenderLogInterval = 300; // Log every 5 seconds at 60fps

        private float[] _animationTimers = Array.Empty<float>();
        private int _animationTimerMapId = -1;
        private float _globalTime;

        // Sorted overlays for Y-order rendering (classic Conquer Online style)
        // Objects are sorted by Y position so objects higher on screen are drawn first
        private List<Overlay> _sortedOverlays;
        private List<(Overlay Overlay, int Index)> _sortedStaticOverlaysWithIndex; // Preserve index
        private List<(AnimatedOverlay Overlay, int Index)> _sortedAnimatedOverlays;
        private HashSet<int> _cutStaticOverlays;      // Static overlay indices of cut trees
        private HashSet<int> _cutAnimatedOverlays;   // Animated overlay indices of cut trees
        private int _sortedOverlaysMapId = -1;
        private int _cachedTilesetsMapId = -1;
        private int _precomputedTilesMapId = -1;

        // Cached tileset data to avoid per-frame recomputation
        private CachedTilesetData[] _cachedTilesets;
        
        // Precomputed tile draw info per cell
        private PrecomputedTileInfo[] _precomputedTiles;

        // Tile render target for full-map baking
        private RenderTarget2D _tileRenderTarget;
        private int _tileRenderTargetMapId = -1;
        private Vector2 _lastTileRenderCameraPos;
        private float _lastTileRenderZoom;

        // Sky background shader (day)
        private Effect _skyShaderEffect;
        // Night sky background shader
        private Effect _nightSkyShaderEffect;
        private bool _nightSkyShaderFailed;
        private bool _isNight;
        private RenderTarget2D _skyShaderRT;
        private float _skyTime;
        private bool _skyShaderFailed;
        private int _skyShaderRTWidth;
        private int _skyShaderRTHeight;
        private int _skyFrameCounter; // Frame skip counter for shader regeneration
        private const int SkyRenderInterval = 3; // Regenerate every N frames (20/s at 60fps)

        // Bounds
        private Vector2 _cameraPosition;
        private Rectangle _viewport;

        // Zoom easing state
        private float _zoom = 1.0f;
        private float _targetZoom = 1.0f;
        
        // Scale for dual-pass rendering (1.0 = full res, 0.5 = half res)
        // When rendering to a half-res buffer, this scale is applied to zoom
        // so that world coverage is doubled instead of making everything bigger
        private float _renderScale = 1.0f;
        
        // Zoom easing speed (higher = faster ease)
        private const float ZoomEaseStrength = 8f;
        private const float ZoomSnapThreshold = 0.001f;
        
        // Scope item min zoom — without a scope the player cannot zoom out
        // below this value.
        private const float MaxZoomOutWithoutScope = 0.7f;
        private bool _hasScope;
        private bool _forceUnlimitedZoom;
        
        public event Action OnZoomBlockedNoScope;
        
        private bool _hasTileBounds;
        private RectangleF _tileBoundsWorld;
        
        // Tile dimensions (Conquer Online uses 64x32 pixel tiles)
        private const int TileWidth = 64;
        private const int TileHeight = 32;

        // ==================== RENDER DISTANCE CULLING ====================
        private float _rdPlayerEntityX;
        private float _rdPlayerEntityY;
        private int _rdTiles; // 0 = no culling
        
        // ==================== CAMERA FOLLOW ====================
        private const float CameraFollowStrength = 10f; // Higher = faster following (10 = ~0.1s to reach target)
        private Vector2 _targetCameraPosition;
        
        private bool _hasCameraPosition;

        // Cut tree overlay indices - trees that were hit will be removed from rendering
        public void SetCutTreeOverlays(HashSet<int> cutStaticOverlays, HashSet<int> cutAnimatedOverlays)
        {
            // These sets are stored by reference, not copied. Static and animated indices refer to
            // each list's original map order.
            _cutStaticOverlays = cutStaticOverlays;
            _cutAnimatedOverlays = cutAnimatedOverlays;
        }

        /// <summary>Build tileset cache to avoid per-frame allocation.</summary>
        private void BuildTilesetCache(MapData map)
        {
            // The cache is keyed by map id alone, so a tileset change on the same map needs the
            // cache cleared, as ResetAnimations does.
            if (_cachedTilesetsMapId == _mapLoader.CurrentMapId && _cachedTilesets != null)
                return;

            _cachedTilesets = new CachedTilesetData[map.Tilesets.Count];
            for (int i = 0; i < map.Tilesets.Count; i++)
            {
                var ts = map.Tilesets[i];
                var data = new CachedTilesetData
                {
                    PageTextures = _mapLoader.GetTilesetPageTextures(i),
                    SingleTexture = _mapLoader.GetTilesetTexture(i),
                    DefaultColumns = ts.Columns
                };
                if (ts.PageInfos != null && ts.PageInfos.Count > 0)
                {
                    data.ColumnsPerPage = new int[ts.PageInfos.Count];
                    for (int j = 0; j < ts.PageInfos.Count; j++)
                    {
                        data.ColumnsPerPage[j] = ts.PageInfos[j].Columns;
                    }
                }
                else
                {
                    data.ColumnsPerPage = Array.Empty<int>();
                }
                _cachedTilesets[i] = data;
            }
            _cachedTilesetsMapId = _mapLoader.CurrentMapId;
        }

        /// <summary>Precompute tile draw info for all cells to avoid per-frame lookups.</summary>
        private void BuildPrecomputedTiles(MapData map)
        {
            if (_precomputedTilesMapId == _mapLoader.CurrentMapId && _precomputedTiles != null)
                return;

            BuildTilesetCache(map);

            var tiles = map.Tiles;
            if (tiles.Cells == null || tiles.Cells.Length == 0)
            {
                _precomputedTiles = Array.Empty<PrecomputedTileInfo>();
                _precomputedTilesMapId = _mapLoader.CurrentMapId;
                return;
            }

            _precomputedTiles = new PrecomputedTileInfo[tiles.Cells.Length];
            for (int i = 0; i < tiles.Cells.Length; i++)
            {
                var cell = tiles.Cells[i];
                var info = new PrecomputedTileInfo { IsValid = false };

                // Cells whose tileset, tile id, texture or source rectangle cannot be resolved are
                // stored as invalid. The draw loops skip them instead of failing per frame.
                if (cell.TilesetIndex >= map.Tilesets.Count || _cachedTilesets == null)
                {
                    _precomputedTiles[i] = info;
                    continue;
                }

                var tileset = map.Tilesets[cell.TilesetIndex];
                var cachedData = _cachedTilesets[cell.TilesetIndex];
                if (!tileset.TryGetTileLocation(cell.TileId, out var location))
                {
                    _precomputedTiles[i] = info;
                    continue;
                }

                Texture2D texture = null;
                int columns = cachedData.DefaultColumns;
                // Paged tilesets take both their texture and column count from the page. Otherwise
                // the single texture is used with the tileset's default columns.
                if (cachedData.PageTextures != null && location.Page < cachedData.PageTextures.Count)
                {
                    texture = cachedData.PageTextures[location.Page];
                    if (location.Page < cachedData.ColumnsPerPage.Length)
                    {
                        columns = cachedData.ColumnsPerPage[location.Page];
                    }
                }
                else
                {
                    texture = cachedData.SingleTexture;
                }

                if (texture == null)
                {
                    _precomputedTiles[i] = info;
                    continue;
                }

                // For example, PackedIndex 13 with 8 columns and 64x32 tiles gives column 5, row
                // 1, source (320, 32).
                int sourceColumn = location.PackedIndex % columns;
                int sourceRow = location.PackedIndex / columns;
                int sourceX = sourceColumn * tileset.TileWidth;
                int sourceY = sourceRow * tileset.TileHeight;

                // Rectangles that would read past the texture are rejected here.
                if (sourceX + tileset.TileWidth > texture.Width || sourceY + tileset.TileHeight > texture.Height)
                {
                    _precomputedTiles[i] = info;
                    continue;
                }

                info.Texture = texture;
                info.SourceRect = new Rectangle(sourceX, sourceY, tileset.TileWidth, tileset.TileHeight);
                info.IsValid = true;
                _precomputedTiles[i] = info;
            }

            _precomputedTilesMapId = _mapLoader.CurrentMapId;
            UI.DebugConsole.Instance.LogMapLoad($"Precomputed {_precomputedTiles.Length} tile draw infos");
        }

        public Vector2 CameraPosition
        {
            get => _cameraPosition;
            set => _cameraPosition = value;
        }
        
        public float Zoom
        {
            get => _zoom;
            set => SetTargetZoom(value); // Zoom now eases toward the target instead of snapping instantly
        }
        
        /// <summary>
        /// Effective zoom level applied to the rendering transform.
        /// Includes renderScale for dual-pass zoom distance compensation.
        /// </summary>
        public float EffectiveZoom => _zoom * _renderScale;

        /// <summary>
        /// Sets the render scale factor for dual-pass rendering.
        /// When rendering to a half-resolution SpriteStage, this should be 0.5 so that
        /// the actual zoom used for world coverage is doubled (EffectiveZoom = 2*_zoom).
        /// At default 1.0, rendering behavior is identical to before.
        /// </summary>
        public void SetRenderScale(float scale)
        {
            _renderScale = scale;
        }

        internal void SetProjectionViewport(Rectangle viewport)
        {
            _viewport = viewport;
        }

        /// <summary>
        /// Sets render distance culling parameters for the next draw pass.
        /// Objects beyond the radius are skipped (no draw call).
        /// Pass renderDistTiles=0 to disable culling.
        /// </summary>
        public void SetRenderDistanceCulling(float playerEntityX, float playerEntityY, int renderDistTiles)
        {
            _rdPlayerEntityX = playerEntityX;
            _rdPlayerEntityY = playerEntityY;
            _rdTiles = renderDistTiles;
        }
        
        /// <summary>
        /// Target zoom level that zoom actions ease toward.
        /// </summary>
        public float TargetZoom => _targetZoom;
        
        /// <summary>
        /// Sets whether the player has a scope item in inventory.
        /// Without a scope, zoom out is limited to MaxZoomOutWithoutScope.
        /// </summary>
        public void SetHasScope(bool hasScope)
        {
            _hasScope = hasScope;
            // If scope was removed, immediately clamp the target zoom
            if (!hasScope && !_forceUnlimitedZoom && _targetZoom < MaxZoomOutWithoutScope)
            {
                _targetZoom = MaxZoomOutWithoutScope;
            }
        }

        public bool ForceUnlimitedZoom
        {
            get => _forceUnlimitedZoom;
            set => _forceUnlimitedZoom = value;
        }
        
        private void SetTargetZoom(float targetZoom)
        {
            float clampedZoom = ClampZoom(targetZoom);
            
            // Enforce scope requirement: without a scope, zoom out is limited
            if (!_hasScope && !_forceUnlimitedZoom && clampedZoom < MaxZoomOutWithoutScope)
            {
                clampedZoom = MaxZoomOutWithoutScope;
                OnZoomBlockedNoScope?.Invoke();
            }
            
            _targetZoom = clampedZoom;
        }
        
        /// <summary>
        /// Sets the zoom level immediately, snapping both current and target.
        /// </summary>
        public void SetZoomImmediate(float zoom)
        {
            float clampedZoom = ClampZoom(zoom);
            
            // Enforce scope requirement
            if (!_hasScope && !_forceUnlimitedZoom && clampedZoom < MaxZoomOutWithoutScope)
            {
                clampedZoom = MaxZoomOutWithoutScope;
            }
            
            _zoom = clampedZoom;
            _targetZoom = clampedZoom;
        }
        
        public float GetMinZoom()
        {
            // Without tile bounds a fixed floor of 0.1 is used.
            if (!_hasTileBounds || _tileBoundsWorld.Width <= 0 || _tileBoundsWorld.Height <= 0)
                return 0.1f;

            // Effective zoom that results from the current render scale
            float effectiveScale = _renderScale > 0.001f ? _renderScale : 1.0f;

            // Dynamic min zoom: lowest zoom where full map bounds fit the current viewport
            // Inverse of: effectiveZoom = viewport.Dimension / (mapWorld.Dimension * effectiveScale)
            // So: minZoom = max(_viewport.Width / (mapWidth * effectiveScale),
            //                   _viewport.Height / (mapHeight * effectiveScale))
            float minZoomX = _viewport.Width / (_tileBoundsWorld.Width * effectiveScale);
            float minZoomY = _viewport.Height / (_tileBoundsWorld.Height * effectiveScale);

            return Math.Max(minZoomX, minZoomY);
        }

        public float GetMaxZoom()
        {
            // Effective zoom that results from the current render scale
            float effectiveScale = _renderScale > 0.001f ? _renderScale : 1.0f;

            // Dynamic max zoom: ensures at least ~100 world units of vertical coverage
            // 100 world units at zoom Z = 100 * effectiveScale * Z screen pixels tall
            // We need that to be at most _viewport.Height, so:
            // Z <= _viewport.Height / (100 * effectiveScale)
            return Math.Min(_viewport.Height / (100f * effectiveScale), 15.0f);
        }

        private float ClampZoom(float zoom)
        {
            float minZoom = GetMinZoom();
            float maxZoom = GetMaxZoom();
            // Math.Clamp throws if min exceeds max, so the lower bound is capped at the maximum
            // when the computed minimum zoom is above the maximum.
            return System.Math.Clamp(zoom, Math.Min(minZoom, maxZoom), maxZoom);
        }
        
        private int _lastLoggedMapId = -1;

        public MapRenderer(MapLoader mapLoader, SpriteBatch spriteBatch, GraphicsDevice graphicsDevice, Texture2D pixel)
        {
            _mapLoader = mapLoader;
            _spriteBatch = spriteBatch;
            _graphicsDevice = graphicsDevice;
            _pixel = pixel;
            _viewport = graphicsDevice.Viewport.Bounds;
        }
        
        public void SetNightMode(bool isNight)
        {
            _isNight = isNight;
        }

        /// <summary>Load sky background shaders. Call from LoadContent.</summary>
        public void LoadSkyShader(ContentManager content)
        {
            try
            {
                _skyShaderEffect = content.Load<Effect>("Shaders/SkyBackground");
                LogFile.Write("[MapRenderer] Sky background shader loaded");
            }
            catch (Exception ex)
            {
                LogFile.Error("[MapRenderer] Sky shader load failed: " + ex.Message);
                _skyShaderFailed = true;
            }
            try
            {
                _nightSkyShaderEffect = content.Load<Effect>("Shaders/NightSkyBackground");
                LogFile.Write("[MapRenderer] Night sky background shader loaded");
            }
            catch (Exception ex)
            {
                LogFile.Error("[MapRenderer] Night sky shader load failed: " + ex.Message);
                _nightSkyShaderFailed = true;
            }
        }

        public void Update(GameTime gameTime)
        {
            _viewport = _graphicsDevice.Viewport.Bounds;

            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            _globalTime += dt;
            _skyTime += dt;

            // Zoom easing toward target (exponential ease for smooth, frame-rate independent zoom)
            if (MathF.Abs(_zoom - _targetZoom) > ZoomSnapThreshold)
            {
                // 1 − e^(−k·dt) makes easing independent of frame rate. With k=8 and dt≈0.0167,
                // about 12.5% of the remaining gap closes each frame.
                float easeFactor = 1f - MathF.Exp(-ZoomEaseStrength * dt);
                _zoom = MathHelper.Lerp(_zoom, _targetZoom, easeFactor);
            }
            else
            {
                // Below the threshold, zoom snaps to the target exactly so easing ends instead of
                // creeping forever.
                _zoom = _targetZoom;
            }
            // Clamp animation timers if map changed
            var map = _mapLoader.CurrentMap;
            if (map == null)
                return;

            int staticsCount = map.AnimatedOverlays.Items.Count;
            // The timers are rebuilt when the map or the animated overlay count changes, and each
            // starts at its StartFrame.
            if (_animationTimerMapId != _mapLoader.CurrentMapId || _animationTimers.Length != staticsCount)
            {
                _animationTimers = new float[staticsCount];
                for (int i = 0; i < staticsCount; i++)
                {
                    _animationTimers[i] = map.AnimatedOverlays.Items[i].StartFrame;
                }
                _animationTimerMapId = _mapLoader.CurrentMapId;
            }

            for (int i = 0; i < staticsCount; i++)
            {
                var overlay = map.AnimatedOverlays.Items[i];
                // Advance timer by frame rate and speed
                _animationTimers[i] += dt * overlay.FrameRate * overlay.Speed;
                if (overlay.Loop && overlay.FrameCount > 0)
                {
                    // Only looping overlays wrap. Non-looping timers keep growing, and the drawing
                    // code wraps them modulo FrameCount anyway.
                    _animationTimers[i] %= overlay.FrameCount;
                }
            }
        }

        /// <summary>
        /// Draws the map (tiles and overlays) with isometric projection.
        /// </summary>
        public void Draw()
        {
            var map = _mapLoader.CurrentMap;
            if (map == null)
            {
                if (!_loggedNoMapOnce)
                {
                    UI.DebugConsole.Instance.LogMapRender("Draw() skipped: No map loaded (_currentMap is null)");
                    _loggedNoMapOnce = true;
                }
                return;
            }
            
            // Log map info once per maps
            if (_mapLoader.CurrentMapId != _lastLoggedMapId)
            {
                _loggedNoMapOnce = false;
                _loggedEmptyTilesOnce = false;
                _loggedZeroVisibleOnce = false;
                _lastLoggedMapId = _mapLoader.CurrentMapId;
                UI.DebugConsole.Instance.LogMapRender($"Rendering map ID {_mapLoader.CurrentMapId}: {map.Header.Name}");
                UI.DebugConsole.Instance.LogMapRender($"  TileLayer: {map.Tiles.Width}x{map.Tiles.Height}, Tilesets: {map.Tilesets.Count}");
            }

            _viewport = _graphicsDevice.Viewport.Bounds;

            var viewMatrix = GetViewTransform();

            _spriteBatch.Begin(
                transformMatrix: viewMatrix,
                blendState: BlendState.AlphaBlend,
                samplerState: SamplerState.LinearClamp
            );
            
            // Draw in order: Background -> Tiles -> Overlays (standard isometric layering)
            DrawBackground(map);
            DrawTileLayer(map);
            DrawOverlays(map);
            DrawAnimatedOverlays(map);
            
            _spriteBatch.End();
        }

        /// <summary>
        /// Draws the map background only, in its own SpriteBatch session without a view transform.
        /// </summary>
        public void DrawBackgroundOnly()
        {
            var map = _mapLoader.CurrentMap;
            if (map == null)
                return;
            
            _spriteBatch.Begin(
                transformMatrix: default,
                blendState: BlendState.AlphaBlend,
                samplerState: null
            );
            DrawBackground(map);
            _spriteBatch.End();
        }

        /// <summary>
        /// Draws the sky render target, the background and the tile layer in their own
        /// SpriteBatch session, without overlays.
        /// </summary>
        public void DrawTilesOnly()
        {
            var map = _mapLoader.CurrentMap;
            if (map == null)
            {
                if (!_loggedNoMapOnce)
                {
                    UI.DebugConsole.Instance.LogMapRender("DrawTilesOnly() skipped: No map loaded");
                    _loggedNoMapOnce = true;
                }
                return;
            }

            // Log first time
            if (_mapLoader.CurrentMapId != _lastLoggedMapId)
            {
                _loggedNoMapOnce = false;
                _loggedEmptyTilesOnce = false;
                _loggedZeroVisibleOnce = false;
                _lastLoggedMapId = _mapLoader.CurrentMapId;
            }

            _viewport = _graphicsDevice.Viewport.Bounds;
            
            // Generate sky shader into RT for compositing beneath the tiles
            DrawSkyToRT();

            var viewMatrix = GetViewTransform();

            _spriteBatch.Begin(
                transformMatrix: viewMatrix,
                blendState: BlendState.AlphaBlend,
                samplerState: SamplerState.LinearClamp
            );

            DrawBackground(map);
            DrawTileLayer(map);
            
            _spriteBatch.End();
        }

        /// <summary>
        /// Starts an overlay batch with the current view transform.
        /// Use this when you need to draw individual overlays with custom logic (e.g., Z-ordering with entities).
        /// Must call EndOverlayBatch() when done.
        /// </summary>
        public void BeginOverlayBatch()
        {
            var viewMatrix = GetViewTransform();
            _spriteBatch.Begin(
                transformMatrix: viewMatrix,
                blendState: BlendState.AlphaBlend,
                samplerState: SamplerState.LinearClamp
            );
        }

        /// <summary>
        /// Ends the overlay batch started by BeginOverlayBatch().
        /// </summary>
        public void EndOverlayBatch()
        {
            _spriteBatch.End();
        }
        
        /// <summary>
        /// Gets all visible overlays for Z-ordering.
        /// Returns a list of tuples: (worldY, isAnimated, index) where index is the overlay index.
        /// Used to interleave overlays with entities for correct rendering order.
        /// </summary>
        public List<(float WorldY, bool IsAnimated, int Index)> GetVisibleOverlaysForZOrdering()
        {
            var result = new List<(float WorldY, bool IsAnimated, int Index)>();
            var map = _mapLoader.CurrentMap;
            if (map == null) return result;

            EnsureOverlaysSorted(map);

            var bounds = GetVisibleWorldBounds();
            // A 512-unit margin keeps overlays whose anchor is outside the view but whose sprite
            // reaches into it.
            const float margin = 512f;
            var inflatedBounds = new RectangleF(
                bounds.X - margin,
                bounds.Y - margin,
                bounds.Width + margin * 2,
                bounds.Height + margin * 2);

            // Render distance squared (pre-calculated for comparison with entity delta)
            float rdSquared = _rdTiles * _rdTiles;

            // Add static overlays (y-sorted)
            if (_sortedOverlays != null)
            {
                for (int i = 0; i < _sortedOverlays.Count; i++)
                {
                    var o = _sortedOverlays[i];
                    // Skip overlays outside render distance
                    if (_rdTiles > 0)
                    {
                        float dx = o.X - _rdPlayerEntityX;
                        float dy = o.Y - _rdPlayerEntityY;
                        // The distance is measured in entity tiles, comparing squared values
                        // against _rdTiles squared to avoid a square root.
                        if (dx * dx + dy * dy > rdSquared) continue;
                    }
                    var worldPos = EntityToWorld(o.X, o.Y);
                    worldPos.X -= o.OffsetX;
                    worldPos.Y -= o.OffsetY;
                    // Every overlay path applies the same anchor: subtract the offsets, then drop
                    // half a tile. The visibility checks and draws depend on matching these
                    // values.
                    worldPos.Y += TileHeight / 2f;
                    if (worldPos.X < inflatedBounds.Left || worldPos.X > inflatedBounds.Right ||
                        worldPos.Y < inflatedBounds.Top || worldPos.Y > inflatedBounds.Bottom)
                        continue;
                    // Use extreme negative depth for native-scene overlays so they
                    // render below all entities (character, NPCs, monsters, effects).
                    float zDepth;
                    // A NativeScene overlay gets depth float.MinValue, which places it before
                    // every entity. A BelowEntities overlay is pushed 10000 rows earlier than its
                    // own Y.
                    if (o.NativeScene != null)
                        zDepth = float.MinValue;
                    else
                        zDepth = o.BelowEntities ? (o.Y - 10000f) : o.Y;
                    // Index i here is the position in the sorted static list, which
                    // DrawSingleOverlay expects. The animated index, by contrast, is the raw map
                    // index.
                    result.Add((zDepth, false, i));
                }
            }

            // Add animated overlays (y-sorted)
            if (_sortedAnimatedOverlays != null)
            {
                foreach (var entry in _sortedAnimatedOverlays)
                {
                    var ao = entry.Overlay;
                    var index = entry.Index;
                    // Skip animated overlays outside render distance
                    if (_rdTiles > 0)
                    {
                        float dx = ao.X - _rdPlayerEntityX;
                        float dy = ao.Y - _rdPlayerEntityY;
                        if (dx * dx + dy * dy > rdSquared) continue;
                    }
                    var worldPos = EntityToWorld(ao.X, ao.Y);
                    worldPos.X -= ao.OffsetX;
                    worldPos.Y -= ao.OffsetY;
                    worldPos.Y += TileHeight / 2f;
                    if (worldPos.X < inflatedBounds.Left || worldPos.X > inflatedBounds.Right ||
                        worldPos.Y < inflatedBounds.Top || worldPos.Y > inflatedBounds.Bottom)
                        continue;
                    
                    result.Add((ao.Y, true, index));
                }
            }

            return result;
        }
        
        /// <summary>
        /// Draws a single static overlay by its sorted index.
        /// Used for interleaved entity/overlay rendering.
        /// </summary>
        public void DrawSingleOverlay(int sortedIndex)
        {
            if (_mapLoader.CurrentMap == null || _sortedStaticOverlaysWithIndex == null)
                return;
            
            if (sortedIndex < 0 || sortedIndex >= _sortedStaticOverlaysWithIndex.Count)
                return;
                
            var (overlay, index) = _sortedStaticOverlaysWithIndex[sortedIndex];
            bool isCutTree = _cutStaticOverlays != null && _cutStaticOverlays.Contains(index);
            DrawOverlayItem(overlay, isCutTree);
        }
        
        /// <summary>
        /// Draws a single animated overlay by its index.
        /// Used for interleaved entity/overlay rendering.
        /// </summary>
        public void DrawSingleAnimatedOverlay(int index)
        {
            var map = _mapLoader.CurrentMap;
            if (map == null || index < 0 || index >= map.AnimatedOverlays.Items.Count)
                return;
                
            var overlay = map.AnimatedOverlays.Items[index];
            bool isCutTree = _cutAnimatedOverlays != null && _cutAnimatedOverlays.Contains(index);
            DrawAnimatedOverlayItem(overlay, index, isCutTree);
        }
        
        /// <summary>
        /// Invalidates the sorted overlay cache, forcing re-sort on next frame.
        /// </summary>
        public void InvalidateOverlaySort()
        {
            _sortedOverlays = null;
            _sortedStaticOverlaysWithIndex = null;
            _sortedAnimatedOverlays = null;
            _sortedOverlaysMapId = -1;
        }

        /// <summary>
        /// Invalidates the precomputed tile draw cache, forcing rebuild on next frame.
        /// Call this after tileset changes.
        /// </summary>
        public void InvalidatePrecomputedTiles()
        {
            _cachedTilesets = null;
            _cachedTilesetsMapId = -1;
            _precomputedTiles = null;
            _precomputedTilesMapId = -1;
        }

        /// <summary>
        /// Builds the sorted static and animated overlay lists for the current map if needed.
        /// </summary>
        private void EnsureOverlaysSorted(MapData map)
        {
            if (_sortedOverlaysMapId == _mapLoader.CurrentMapId && _sortedOverlays != null)
                return;

            // Keep index for treecutting identification
            _sortedStaticOverlaysWithIndex = map.Overlays.Items
                .Select((o, i) => (Overlay: o, Index: i))
                .OrderBy(x => x.Overlay.NativeScene == null ? 1 : 0)
                .ThenBy(x => x.Overlay.NativeScene != null
                    ? x.Overlay.NativeSceneOrder : x.Overlay.SortOrder)
                .ThenBy(x => x.Overlay.Y)
                .ToList();

            _sortedOverlays = _sortedStaticOverlaysWithIndex.Select(x => x.Overlay).ToList();

            _sortedAnimatedOverlays = map.AnimatedOverlays.Items
                .Select((o, i) => (Overlay: o, Index: i))
                .OrderBy(x => x.Overlay.SortOrder)
                .ThenBy(x => x.Overlay.Y)
                .ToList();

            _sortedOverlaysMapId = _mapLoader.CurrentMapId;
        }

        /// <summary>
        /// Draws a single overlay item (static or animated) into a specific SpriteBatch or the primary batch.
        /// </summary>
        private void DrawOverlayItem(Overlay overlay, bool isCutTree = false, SpriteBatch spriteBatch = null)
        {
            var map = _mapLoader.CurrentMap;
            if (map == null)
                return;

            var worldPos = EntityToWorld(overlay.X, overlay.Y);
            worldPos.X -= overlay.OffsetX;
            worldPos.Y -= overlay.OffsetY;
            worldPos.Y += TileHeight / 2f;

            Texture2D texture = null;
            Rectangle sourceRect;

            if (!string.IsNullOrEmpty(overlay.TexturePath))
            {
                texture = _mapLoader.GetOverlayTexture(overlay.TexturePath);
                sourceRect = new Rectangle(
                    overlay.SourceX,
                    overlay.SourceY,
                    overlay.SourceWidth > 0 ? overlay.SourceWidth : texture?.Width ?? 0,
                    overlay.SourceHeight > 0 ? overlay.SourceHeight : texture?.Height ?? 0);
            }
            else if (overlay.TileId >= 0 && overlay.TilesetIndex < map.Tilesets.Count)
            {
                var tileset = map.Tilesets[overlay.TilesetIndex];
                if (!tileset.TryGetTileLocation(overlay.TileId, out var location))
                    return;

                var sourceTileset = _mapLoader.GetTilesetPageTextures(overlay.TilesetIndex);
                int columns = tileset.Columns;
                if (sourceTileset != null && location.Page < sourceTileset.Count)
                {
                    texture = sourceTileset[location.Page];
                    if (tileset.PageInfos != null && location.Page < tileset.PageInfos.Count)
                    {
                        columns = tileset.PageInfos[location.Page].Columns;
                    }
                }
                else
                {
                    texture = _mapLoader.GetTilesetTexture(overlay.TilesetIndex);
                }

                int sourceColumn = location.PackedIndex % columns;
                int sourceRow = location.PackedIndex / columns;
                sourceRect = new Rectangle(
                    sourceColumn * tileset.TileWidth,
                    sourceRow * tileset.TileHeight,
                    tileset.TileWidth,
                    tileset.TileHeight);
            }
            else if (overlay.CoversetIndex >= 0 && !string.IsNullOrEmpty(overlay.CoverName))
            {
                // Decoration from coverset
                var coverInfo = _mapLoader.GetCoverInfo(overlay.CoversetIndex, overlay.CoverName);
                if (coverInfo == null)
                    return;

                var coversetPages = _mapLoader.GetCoversetPageTextures(overlay.CoversetIndex);
                if (coversetPages == null || coverInfo.PageIndex >= coversetPages.Count)
                    return;

                texture = coversetPages[coverInfo.PageIndex];
                sourceRect = new Rectangle(
                    coverInfo.AtlasX,
                    coverInfo.AtlasY,
                    coverInfo.Width,
                    coverInfo.Height);
            }
            else
            {
                return;
            }

            if (texture == null)
                return;

            // Overlay.Color supplies only RGB from its lower 24 bits. Opacity comes from Alpha in
            // 0..1, scaled to 0..255.
            var color = new Color(
                (byte)((overlay.Color >> 16) & 0xFF),
                (byte)((overlay.Color >> 8) & 0xFF),
                (byte)(overlay.Color & 0xFF),
                (byte)(overlay.Alpha * 255));

            // Cut tree - skip normal draw
            if (isCutTree)
                return;

            var batch = spriteBatch ?? _spriteBatch;
            if (overlay.FlipH)
            {
                batch.Draw(texture, worldPos, sourceRect, color,
                    0f, Vector2.Zero, 1f, SpriteEffects.FlipHorizontally, 0f);
            }
            else
            {
                batch.Draw(texture, worldPos, sourceRect, color);
            }
        }

        /// <summary>
        /// Draws a single animated overlay item into a specific SpriteBatch or the primary batch.
        /// </summary>
        private void DrawAnimatedOverlayItem(AnimatedOverlay overlay, int index, bool isCutTree = false, SpriteBatch spriteBatch = null, bool firstFrame = false)
        {
            if (_mapLoader.CurrentMap == null)
                return;

            var worldPos = EntityToWorld(overlay.X, overlay.Y);
            worldPos.X -= overlay.OffsetX;
            worldPos.Y -= overlay.OffsetY;
            worldPos.Y += TileHeight / 2f;

            Texture2D texture = null;
            Rectangle sourceRect;

            if (!string.IsNullOrEmpty(overlay.TexturePath))
            {
                texture = _mapLoader.GetOverlayTexture(overlay.TexturePath);
                if (texture == null)
                    return;

                int currentFrame = 0;
                // When firstFrame is set, frame 0 is always drawn, so the minimap gets a stable
                // image.
                if (!firstFrame && index < _animationTimers.Length)
                {
                    // The timer holds a fractional frame position. Casting truncates it to whole
                    // frames, and Math.Max keeps FrameCount=0 from dividing by zero. The frame is
                    // picked by stepping FrameWidth along a single row of the strip.
                    currentFrame = (int)_animationTimers[index] % Math.Max(1, overlay.FrameCount);
                }

                sourceRect = new Rectangle(
                    currentFrame * overlay.FrameWidth,
                    0,
                    overlay.FrameWidth > 0 ? overlay.FrameWidth : texture.Width,
                    overlay.FrameHeight > 0 ? overlay.FrameHeight : texture.Height);
            }
            else if (overlay.CoversetIndex >= 0 && !string.IsNullOrEmpty(overlay.CoverName))
            {
                // Animated decoration from coverset
                var coverInfo = _mapLoader.GetCoverInfo(overlay.CoversetIndex, overlay.CoverName);
                if (coverInfo == null)
                    return;

                var coversetPages = _mapLoader.GetCoversetPageTextures(overlay.CoversetIndex);
                if (coversetPages == null || coverInfo.PageIndex >= coversetPages.Count)
                    return;

                texture = coversetPages[coverInfo.PageIndex];
                sourceRect = new Rectangle(
                    coverInfo.AtlasX,
                    coverInfo.AtlasY,
                    coverInfo.Width,
                    coverInfo.Height);
            }
            else
            {
                return;
            }

            if (texture == null)
                return;

            var color = new Color(
                (byte)((overlay.Color >> 16) & 0xFF),
                (byte)((overlay.Color >> 8) & 0xFF),
                (byte)(overlay.Color & 0xFF),
                (byte)(overlay.Alpha * 255));

            // Cut tree - skip
            if (isCutTree)
                return;

            (spriteBatch ?? _spriteBatch).Draw(texture, worldPos, sourceRect, color);
        }
        
        /// <summary>
        /// Draws all map objects (overlays and animated overlays) z-sorted without treecutting.
        /// Used for minimap visuals. Uses the Surface's SpriteBatch directly to avoid nested Begin/End.
        /// </summary>
        public void DrawMapObjectsForMinimap(SpriteBatch spriteBatch)
        {
            var map = _mapLoader.CurrentMap;
            if (map == null)
                return;

            EnsureOverlaysSorted(map);

            var drawItems = new List<(float WorldY, bool IsAnimated, int Index)>();
            for (int i = 0; i < _sortedOverlays.Count; i++)
            {
                var o = _sortedOverlays[i];
                float zDepth = o.NativeScene != null ? float.MinValue
                    : o.BelowEntities ? (o.Y - 10000f) : o.Y;
                drawItems.Add((zDepth, false, i));
            }
            for (int i = 0; i < map.AnimatedOverlays.Items.Count; i++)
            {
                drawItems.Add((map.AnimatedOverlays.Items[i].Y, true, i));
            }

            // Entries are ordered by depth, then static before animated, then by index, giving a
            // deterministic draw order when depths are equal.
            drawItems.Sort((a, b) =>
            {
                int yOrder = a.WorldY.CompareTo(b.WorldY);
                if (yOrder != 0) return yOrder;
                int typeOrder = a.IsAnimated.CompareTo(b.IsAnimated);
                if (typeOrder != 0) return typeOrder;
                return a.Index.CompareTo(b.Index);
            });

            foreach (var item in drawItems)
            {
                if (item.IsAnimated)
                {
                    DrawAnimatedOverlayItem(map.AnimatedOverlays.Items[item.Index], item.Index, false, spriteBatch, true);
                }
                else
                {
                    DrawOverlayItem(_sortedOverlays[item.Index], false, spriteBatch);
                }
            }
        }

        /// <summary>
        /// Function applied to world coordinates before the generic camera/zoom matrix.
        /// It injects a surface-local fixed perspective without replacing OCI coordinates.
        /// </summary>
        internal Func<Vector2, Vector2> SurfaceProjection { get; set; }
        internal Func<Vector2, Vector2> SurfaceUnprojection { get; set; }

        /// <summary>
        /// Gets the transformation matrix for converting world coordinates to screen coordinates.
        /// </summary>
        public Matrix GetViewTransform()
        {
            // The surface projection is applied to the camera too, so world points and the camera
            // stay in the same projected space.
            var projected = SurfaceProjection?.Invoke(_cameraPosition) ?? _cameraPosition;
            return Matrix.CreateTranslation(-projected.X, -projected.Y, 0) * // Center on camera
                   Matrix.CreateScale(_zoom * _renderScale, _zoom * _renderScale, 1) *     // Zoom (scaled for dual-pass rendering)
                   Matrix.CreateTranslation(MathF.Floor(_viewport.Width / 2f), MathF.Floor(_viewport.Height / 2f), 0); // Center on screen
        }

        /// <summary>
        /// Converts screen coordinates to world coordinates.
        /// </summary>
        public Vector2 ScreenToWorld(Vector2 screenPos)
        {
            // Scale screen coords to match render-scaled coordinate space
            var scaledScreen = screenPos * _renderScale;
            var invTransform = Matrix.Invert(GetViewTransform());
            var transformed = Vector2.Transform(scaledScreen, invTransform);
            return SurfaceUnprojection?.Invoke(transformed) ?? transformed;
        }

        public Vector2 WorldToScreen(Vector2 worldPos)
        {
            return Vector2.Transform(SurfaceProjection?.Invoke(worldPos) ?? worldPos, GetViewTransform());
        }

        /// <summary>
        /// Projects a world-space point to screen space, divided by the render scale
        /// so that it matches native (unscaled) screen coordinates.
        /// </summary>
        public Vector2 WorldToScreenNative(Vector2 worldPos)
        {
            var screen = WorldToScreen(worldPos);
            // A zero or near-zero render scale would blow up the division, so the raw value is
            // returned instead.
            if (_renderScale <= 0.001f)
                return screen;
            return screen / _renderScale;
        }

        /// <summary>
        /// Converts entity tile coordinates to isometric world coordinates.
        /// Uses Conquer Online's specific isometric formula.
        /// </summary>
        public Vector2 EntityToWorld(int entityX, int entityY)
        {
            return EntityToWorld((float)entityX, (float)entityY);
        }

        public Vector2 EntityToWorld(float entityX, float entityY)
        {
            // Conquer Online isometric projection:
            // X_screen = (X_iso - Y_iso) * 32
            // Y_screen = (X_iso + Y_iso) * 16
            float worldX = (entityX - entityY) * (TileWidth / 2f);
            float worldY = (entityX + entityY) * (TileHeight / 2f);
            return new Vector2(worldX, worldY);
        }

        /// <summary>
        /// Converts world coordinates to entity tile coordinates.
        /// Inverse of EntityToWorld:
        /// - X = (wx / 32 + wy / 16) / 2
        /// - Y = (wy / 16 - wx / 32) / 2
        /// </summary>
        public (int X, int Y) WorldToEntity(Vector2 worldPos)
        {
            float tileWidth = TileWidth / 2f;
            float tileHeight = TileHeight / 2f;
            
            float entityX = (worldPos.X / tileWidth + worldPos.Y / tileHeight) / 2f;
            float entityY = (worldPos.Y / tileHeight - worldPos.X / tileWidth) / 2f;
            
            // Round to nearest int for better precision
            int roundedX = (int)System.Math.Round(entityX);
            int roundedY = (int)System.Math.Round(entityY);
            
            return (roundedX, roundedY);
        }

        /// <summary>
        /// Converts screen coordinates to entity tile coordinates.
        /// </summary>
        public (int entityX, int entityY) ScreenToEntity(Vector2 screenPos)
        {
            var worldPos = ScreenToWorld(screenPos);
            return WorldToEntity(worldPos);
        }

        /// <summary>
        /// Converts world coordinates to float entity tile coordinates.
        /// </summary>
        private (float X, float Y) WorldToEntityFloat(Vector2 worldPos)
        {
            float tileWidth = TileWidth / 2f;
            float tileHeight = TileHeight / 2f;

            float entityX = (worldPos.X / tileWidth + worldPos.Y / tileHeight) / 2f;
            float entityY = (worldPos.Y / tileHeight - worldPos.X / tileWidth) / 2f;
            return (entityX, entityY);
        }

        public void SetMapBounds(int mapWidth, int mapHeight)
        {
            var map = _mapLoader.CurrentMap;
            if (map == null)
            {
                _hasTileBounds = false;
                return;
            }

            var tiles = map.Tiles;
            if (tiles.Width <= 0 || tiles.Height <= 0)
            {
                _hasTileBounds = false;
                return;
            }

            // Both dimensions default to TileHeight when there are no tilesets, matching
            // CalculateVisibleGroundCellRange.
            int pixelWidth = TileHeight;
            int pixelHeight = TileHeight;
            if (map.Tilesets.Count > 0)
            {
                pixelWidth = map.Tilesets[0].TileWidth;
                pixelHeight = map.Tilesets[0].TileHeight;
            }

            // This uses the mapWidth and mapHeight arguments, whereas the ground-range code uses
            // the map header. Both must give the same centre for bounds and tiles to line up.
            Vector2 centerWorld = EntityToWorld(mapWidth / 2, mapHeight / 2);
            float worldWidth = tiles.Width * pixelWidth;
            float worldHeight = tiles.Height * pixelHeight;
            float left = centerWorld.X - (worldWidth / 2f);
            float top = centerWorld.Y - (worldHeight / 2f);
            _tileBoundsWorld = new RectangleF(left, top, worldWidth, worldHeight);
            _hasTileBounds = true;
        }

        public void ClearBounds()
        {
            _hasTileBounds = false;
        }

        private void ClampCameraPosition()
        {
            if (!_hasTileBounds)
                return;

            // Use effective zoom (including renderScale) so camera scrolling fills the
            // half-resolution render target correctly during dual-pass minimap rendering
            float effectiveZoom = _zoom * _renderScale;
            // The view extents shrink as zoom grows. For example, an 800-wide viewport at zoom 2
            // spans 200 world pixels to each side.
            float halfViewW = _viewport.Width / (2f * effectiveZoom);
            float halfViewH = _viewport.Height / (2f * effectiveZoom);

            // Calculate valid camera range (can't go beyond tile bounds edges)
            float minCamX = _tileBoundsWorld.Left + halfViewW;
            float maxCamX = _tileBoundsWorld.Right - halfViewW;
            float minCamY = _tileBoundsWorld.Top + halfViewH;
            float maxCamY = _tileBoundsWorld.Bottom - halfViewH;

            // If map is smaller than viewport, center the map
            if (minCamX > maxCamX)
            {
                _cameraPosition.X = _tileBoundsWorld.X + (_tileBoundsWorld.Width / 2f);
            }
            else
            {
                _cameraPosition.X = System.Math.Clamp(_cameraPosition.X, minCamX, maxCamX);
            }

            if (minCamY > maxCamY)
            {
                _cameraPosition.Y = _tileBoundsWorld.Y + (_tileBoundsWorld.Height / 2f);
            }
            else
            {
                _cameraPosition.Y = System.Math.Clamp(_cameraPosition.Y, minCamY, maxCamY);
            }
        }

        /// <summary>
        /// Instantly centers the camera on the specified entity.
        /// </summary>
        public void CenterOnEntity(int entityX, int entityY)
        {
            _cameraPosition = EntityToWorld(entityX, entityY);
            ClampCameraPosition();
            _targetCameraPosition = _cameraPosition;
            _hasCameraPosition = true;
        }

        /// <summary>
        /// Instantly centers the camera on the specified entity (float position).
        /// </summary>
        public void CenterOnEntity(float entityX, float entityY)
        {
            _cameraPosition = EntityToWorld(entityX, entityY);
            ClampCameraPosition();
            _targetCameraPosition = _cameraPosition;
            _hasCameraPosition = true;
        }

        /// <summary>
        /// Centers the camera on the specified entity with smooth Lerp transition.
        /// </summary>
        /// <param name="entityX">Entity X tile coordinate.</param>
        /// <param name="entityY">Entity Y tile coordinate.</param>
        /// <param name="deltaTime">Frame delta time in seconds.</param>
        public void FollowEntity(float entityX, float entityY, float deltaTime)
        {
            var targetWorldPos = EntityToWorld(entityX, entityY);
            
            // The first call snaps to the target, so the camera does not sweep in from the origin.
            if (!_hasCameraPosition)
            {
                // First-time initialization - snap to target
                _cameraPosition = targetWorldPos;
                ClampCameraPosition();
                _targetCameraPosition = _cameraPosition;
                _hasCameraPosition = true;
                return;
            }
            
            // Smooth Lerp using exponential decay for frame-rate independent smoothing
            // Adjust CameraFollowStrength (increase for faster following)
            _targetCameraPosition = targetWorldPos;
            // With strength 10 and dt≈0.0167, about 15% of the remaining distance closes per
            // frame, roughly 63% after 0.1s. dt=0 leaves the camera still.
            float lerpFactor = 1f - MathF.Exp(-CameraFollowStrength * deltaTime);
            _cameraPosition = Vector2.Lerp(_cameraPosition, _targetCameraPosition, lerpFactor);
            // Clamping is applied after the lerp, so the camera halts at the map edge even though
            // the target lies beyond it.
            ClampCameraPosition();
        }

        /// <summary>Render sky to RT with optional frame skipping.</summary>
        private void DrawSkyToRT()
        {
            if (!UI.PerformanceSettings.EnableSkyShader) return;
            var effect = _isNight && _nightSkyShaderEffect != null && !_nightSkyShaderFailed
                ? _nightSkyShaderEffect : _skyShaderEffect;
            if (effect == null || (_skyShaderFailed && effect == _skyShaderEffect)) return;

            // Frame skip optimization: skip regeneration on some frames
            _skyFrameCounter++;
            // The cached sky target is reused for at most SkyRenderInterval-1 frames in a row. It
            // is redrawn whenever its size no longer matches half the viewport.
            if (_skyFrameCounter < SkyRenderInterval && _skyShaderRT != null && _skyShaderRTWidth == _viewport.Width / 2 && _skyShaderRTHeight == _viewport.Height / 2)
            {
                return; // Use cached RT this frame
            }
            _skyFrameCounter = 0; // Reset counter

            // The sky is rendered at half resolution. For example, a 1920x1080 viewport gives a
            // 960x540 target, which is stretched back up when composited.
            int w = _viewport.Width / 2;
            int h = _viewport.Height / 2;
            if (_skyShaderRT == null || _skyShaderRTWidth != w || _skyShaderRTHeight != h)
            {
                _skyShaderRT?.Dispose();
                _skyShaderRT = new RenderTarget2D(_graphicsDevice, w, h);
                _skyShaderRTWidth = w;
                _skyShaderRTHeight = h;
            }

            // The active targets are captured before switching, so whatever target the scene was
            // drawing into is restored afterwards.
            var oldTargets = _graphicsDevice.GetRenderTargets();
            _graphicsDevice.SetRenderTarget(_skyShaderRT);
            _graphicsDevice.Clear(_isNight ? new Color(10, 10, 30) : new Color(51, 102, 153));
            try
            {
            var proj = Matrix.CreateOrthographicOffCenter(0, _skyShaderRT.Width, _skyShaderRT.Height, 0, 0, 1);
            effect.Parameters["MatrixTransform"]?.SetValue(proj);
            effect.Parameters["Time"]?.SetValue(_skyTime);
            effect.Parameters["Resolution"]?.SetValue(new Vector2(_skyShaderRT.Width, _skyShaderRT.Height));

            // Immediate mode applies the effect to this single quad. Opaque blending overwrites
            // the clear colour fully.
            _spriteBatch.Begin(
                sortMode: SpriteSortMode.Immediate,
                blendState: BlendState.Opaque,
                samplerState: SamplerState.LinearClamp,
                depthStencilState: DepthStencilState.None,
                rasterizerState: RasterizerState.CullNone,
                effect: effect,
                transformMatrix: null);
            _spriteBatch.Draw(_pixel,
                new Rectangle(0, 0, _skyShaderRT.Width, _skyShaderRT.Height),
                Color.White);
            _spriteBatch.End();
            }
            catch (Exception ex)
            {
                LogFile.Error("[MapRenderer] Sky shader render failed: " + ex.Message);
                // The failed shader is disabled so later frames do not retry it. The other shader
                // can still be picked up by the selection above.
                if (effect == _nightSkyShaderEffect)
                    _nightSkyShaderFailed = true;
                else
                    _skyShaderFailed = true;
                // Begin may have succeeded before the throw, so End is attempted and any error
                // from it is ignored.
                try { _spriteBatch.End(); } catch { }
            }

            // Only the first bound target is restored. With no prior target, drawing returns to
            // the back buffer.
            if (oldTargets.Length > 0 && oldTargets[0].RenderTarget is RenderTarget2D rt)
                _graphicsDevice.SetRenderTarget(rt);
            else
                _graphicsDevice.SetRenderTarget(null);
        }

        /// <summary>
        /// Draws the map background (solid color or image).
        /// Skipped entirely when a sky shader is available.
        /// </summary>
        private void DrawBackground(MapData map)
        {
            // The sky shader replaces the background layer
            bool hasSkyShader = _skyShaderEffect != null && !_skyShaderFailed;
            bool hasNightShader = _nightSkyShaderEffect != null && !_nightSkyShaderFailed;
            // When either sky shader loaded, the map background is never drawn. This holds even if
            // the sky is switched off in performance settings.
            if (hasSkyShader || hasNightShader)
                return;

            var bg = map.Background;
            if (!bg.Enabled)
                return;

            switch (bg.Type)
            {
                case BackgroundType.SolidColor:
                    DrawSolidBackground(bg);
                    break;
                case BackgroundType.Image:
                case BackgroundType.Image2:
                    DrawImageBackground(bg);
                    break;
                case BackgroundType.AnimatedImage:
                    DrawAnimatedBackground(bg);
                    break;
            }
        }

        private void DrawSolidBackground(BackgroundLayer bg)
        {
            // ARGB format: A R G B
            var color = new Color(
                (byte)((bg.Color >> 16) & 0xFF), // R
                (byte)((bg.Color >> 8) & 0xFF),  // G
                (byte)(bg.Color & 0xFF),         // B
                (byte)((bg.Color >> 24) & 0xFF)); // A
            
            _spriteBatch.Draw(_pixel, _viewport, color);
        }

        private void DrawImageBackground(BackgroundLayer bg)
        {
            var texture = _mapLoader.GetBackgroundTexture();
            if (texture == null)
                return;

            if (bg.Tile)
            {
                // Tile the background
                float offsetX = _cameraPosition.X * bg.ParallaxX;
                float offsetY = _cameraPosition.Y * bg.ParallaxY;

                // This starts one tile before the wrapped parallax offset, so the viewport is
                // covered from its left and top edges. C# % keeps the sign of a negative camera
                // offset, and the extra subtraction still leaves the start at or before zero.
                int startX = (int)(offsetX % texture.Width) - texture.Width;
                int startY = (int)(offsetY % texture.Height) - texture.Height;

                for (int y = startY; y < _viewport.Height; y += texture.Height)
                {
                    for (int x = startX; x < _viewport.Width; x += texture.Width)
                    {
                        _spriteBatch.Draw(texture, new Vector2(x, y), Color.White);
                    }
                }
            }
            else
            {
                // Single stretched background
                _spriteBatch.Draw(texture, _viewport, Color.White);
            }
        }

        private void DrawAnimatedBackground(BackgroundLayer bg)
        {
            // Animated backgrounds are drawn as a static image
            DrawImageBackground(bg);
        }

        public GroundCellRange GetVisibleGroundCellRange()
        {
            var map = _mapLoader.CurrentMap;
            _viewport = _graphicsDevice.Viewport.Bounds;
            if (map == null)
                return default;
            return CalculateVisibleGroundCellRange(map, out _, out _, out _, out _, out _);
        }

        private GroundCellRange CalculateVisibleGroundCellRange(
            MapData map,
            out float offsetX,
            out float offsetY,
            out int pixelWidth,
            out int pixelHeight,
            out RectangleF visibleBounds)
        {
            var tiles = map.Tiles;
            visibleBounds = GetVisibleWorldBounds();

            // When there is no tileset, TileHeight (32) is used for both dimensions, the same
            // fallback as SetMapBounds.
            pixelWidth = map.Tilesets.Count > 0 ? map.Tilesets[0].TileWidth : TileHeight;
            pixelHeight = map.Tilesets.Count > 0 ? map.Tilesets[0].TileHeight : TileHeight;

            // The tile grid is centred on the entity-space centre of the map header, so
            // layer-local pixel (0,0) sits at offsetX, offsetY in world space. SetMapBounds uses
            // the same origin, so the two must stay in step.
            Vector2 centerWorld = EntityToWorld(map.Header.Width / 2, map.Header.Height / 2);
            offsetX = centerWorld.X - (tiles.Width * pixelWidth / 2f);
            offsetY = centerWorld.Y - (tiles.Height * pixelHeight / 2f);

            float localLeft = visibleBounds.Left - offsetX;
            float localTop = visibleBounds.Top - offsetY;
            float localRight = visibleBounds.Right - offsetX;
            float localBottom = visibleBounds.Bottom - offsetY;

            // This clips the visible rectangle to a box of _rdTiles tiles around the player. For
            // example, _rdTiles=20 gives ±1280 by ±640 world pixels.
            if (_rdTiles > 0)
            {
                var player = EntityToWorld(_rdPlayerEntityX, _rdPlayerEntityY);
                float localPlayerX = player.X - offsetX;
                float localPlayerY = player.Y - offsetY;
                float maximumX = _rdTiles * TileWidth;
                float maximumY = _rdTiles * TileHeight;
                localLeft = Math.Max(localLeft, localPlayerX - maximumX);
                localTop = Math.Max(localTop, localPlayerY - maximumY);
                localRight = Math.Min(localRight, localPlayerX + maximumX);
                localBottom = Math.Min(localBottom, localPlayerY + maximumY);
            }

            // This pads by one cell before and two after, so tiles partly inside the view edge are
            // not dropped. The result is clamped to the layer, and Right and Bottom are exclusive.
            // It can come out empty (Left >= Right), which callers treat as nothing visible.
            return new GroundCellRange(
                Math.Max(0, (int)(localLeft / pixelWidth) - 1),
                Math.Max(0, (int)(localTop / pixelHeight) - 1),
                Math.Min(tiles.Width, (int)(localRight / pixelWidth) + 2),
                Math.Min(tiles.Height, (int)(localBottom / pixelHeight) + 2));
        }

        private void DrawTileLayer(MapData map)
        {
            var tiles = map.Tiles;
            if (tiles.Cells == null || tiles.Cells.Length == 0)
            {
                if (!_loggedEmptyTilesOnce)
                {
                    UI.DebugConsole.Instance.LogMapRender($"DrawTileLayer: NO CELLS (Cells={tiles.Cells?.Length ?? 0})");
                    _loggedEmptyTilesOnce = true;
                }
                return;
            }

            // Calculate visible tile range (viewport culling)
            GroundCellRange cellRange = CalculateVisibleGroundCellRange(
                map, out float offsetX, out float offsetY, out int pixelWidth, out int pixelHeight, out RectangleF visibleBounds);
            int drawMinX = cellRange.Left;
            int drawMinY = cellRange.Top;
            int drawMaxX = cellRange.Right;
            int drawMaxY = cellRange.Bottom;

            if (drawMinX >= drawMaxX || drawMinY >= drawMaxY)
            {
                if (!_loggedZeroVisibleOnce)
                {
                    UI.DebugConsole.Instance.LogMapRender($"DrawTileLayer: ZERO VISIBLE TILES");
                    UI.DebugConsole.Instance.LogMapRender($"  Camera: ({_cameraPosition.X:F0}, {_cameraPosition.Y:F0}), Zoom: {_zoom:F2}");
                    UI.DebugConsole.Instance.LogMapRender($"  VisibleBounds: ({visibleBounds.Left:F0},{visibleBounds.Top:F0}) to ({visibleBounds.Right:F0},{visibleBounds.Bottom:F0})");
                    UI.DebugConsole.Instance.LogMapRender($"  TileRange: X={drawMinX}-{drawMaxX}, Y={drawMinY}-{drawMaxY} (Layer: {tiles.Width}x{tiles.Height})");
                    _loggedZeroVisibleOnce = true;
                }
                return;
            }

            BuildPrecomputedTiles(map);

            int viewWidth = drawMaxX - drawMinX;
            int viewHeight = drawMaxY - drawMinY;
            int targetWidth = viewWidth * pixelWidth;
            int targetHeight = viewHeight * pixelHeight;

            // Past this size a single render target would exceed the cap, so tiles are drawn
            // straight into the outer batch instead of being baked. At 64x32 tiles the cap is
            // reached at 128 columns or 256 rows of visible cells.
            if (targetWidth > MaximumTileTargetPixels || targetHeight > MaximumTileTargetPixels)
            {
                DrawGroundDirect(map, cellRange, offsetX, offsetY, pixelWidth, pixelHeight);
                return;
            }

            // Create or reuse tile render target
            if (_tileRenderTarget == null ||
                _tileRenderTarget.Width != targetWidth ||
                _tileRenderTarget.Height != targetHeight ||
                _tileRenderTarget.IsDisposed)
            {
                _tileRenderTarget?.Dispose();
                _tileRenderTarget = new RenderTarget2D(
                    _graphicsDevice, targetWidth, targetHeight);
            }

            // Render tiles to offscreen target
            _spriteBatch.End();
            
            var oldTargets = _graphicsDevice.GetRenderTargets();
            _graphicsDevice.SetRenderTarget(_tileRenderTarget);
            _graphicsDevice.Clear(Color.Transparent);
            
            // This batch has no transform, so tiles are placed in target-local pixels relative to
            // drawMinX and drawMinY. The finished target is moved back to world space at
            // targetPosition.
            _spriteBatch.Begin(transformMatrix: null, blendState: BlendState.AlphaBlend, samplerState: SamplerState.PointClamp);
            
            int visible = 0;
            int drawn = 0;
            int skippedCount = 0;
            int columns = tiles.Width;

            for (int y = drawMinY; y < drawMaxY; y++)
            {
                for (int x = drawMinX; x < drawMaxX; x++)
                {
                    visible++;
                    // Cells are stored row-major at Tiles.Width per row. For example, on a
                    // 100-wide layer, cell (x=5, y=3) is at index 305.
                    int cellIndex = y * columns + x;
                    if (_precomputedTiles == null || cellIndex >= _precomputedTiles.Length)
                    {
                        skippedCount++;
                        continue;
                    }

                    var tileInfo = _precomputedTiles[cellIndex];
                    if (!tileInfo.IsValid || tileInfo.Texture == null)
                    {
                        skippedCount++;
                        continue;
                    }

                    var worldPos = new Vector2(
                        (x - drawMinX) * pixelWidth,
                        (y - drawMinY) * pixelHeight);

                    var cell = tiles.Cells[cellIndex];
                    var spriteEffects = SpriteEffects.None;
                    if (cell.FlipHorizontal)
                        spriteEffects |= SpriteEffects.FlipHorizontally;
                    if (cell.FlipVertical)
                        spriteEffects |= SpriteEffects.FlipVertically;

                    float rotation = cell.Rotation * MathF.PI / 180f;
                    
                    _spriteBatch.Draw(
                        tileInfo.Texture,
                        worldPos,
                        tileInfo.SourceRect,
                        Color.White,
                        rotation,
                        Vector2.Zero,
                        1f,
                        spriteEffects,
                        0f);
                    
                    drawn++;
                }
            }
            
            _spriteBatch.End();
            
            // Restore render target
            if (oldTargets.Length > 0 && oldTargets[0].RenderTarget != null)
                _graphicsDevice.SetRenderTarget((RenderTarget2D)oldTargets[0].RenderTarget);
            else
                _graphicsDevice.SetRenderTarget(null);

            // Composite sky shader into the scene target beneath the tiles so
            // semi-transparent tiles show sky through them
            CompositeSkyToSceneTarget();

            // Draw tile target to actual screen with the world transform
            var viewMatrix = GetViewTransform();
            _spriteBatch.Begin(
                transformMatrix: viewMatrix,
                blendState: BlendState.AlphaBlend,
                samplerState: SamplerState.LinearClamp
            );
            
            // This undoes the local origin used while baking. For example, drawMinX=10 with
            // 64-pixel tiles puts the target at 640 + offsetX.
            var targetPosition = new Vector2(
                drawMinX * pixelWidth + offsetX,
                drawMinY * pixelHeight + offsetY);
            _spriteBatch.Draw(_tileRenderTarget, targetPosition, Color.White);
            
            // Periodic debug logging, or immediately when no tiles were drawn
            _framesSinceLastRenderLog++;
            if (_framesSinceLastRenderLog >= RenderLogInterval || (drawn == 0 && visible > 0))
            {
                _framesSinceLastRenderLog = 0;
                UI.DebugConsole.Instance.LogMapRender($"TileLayer: drawn={drawn}/{visible}, skipped={skippedCount} (render-target)");
                
                if (drawn == 0 && visible > 0)
                {
                    UI.DebugConsole.Instance.LogMapRender($"  WARNING: 0 tiles drawn! Camera: ({_cameraPosition.X:F0}, {_cameraPosition.Y:F0}), Zoom: {_zoom:F2}");
                    UI.DebugConsole.Instance.LogMapRender($"  TileRange: X={drawMinX}-{drawMaxX}, Y={drawMinY}-{drawMaxY}, TileSize: {pixelWidth}x{pixelHeight}");
                }
            }
        }

        /// <summary>
        /// Draws the ground layer directly when a full-map render target would be
        /// both unsupported by GPU limits and GC-heavy on the hot path.
        /// </summary>
        private void DrawGroundDirect(
            MapData map,
            GroundCellRange range,
            float offsetX,
            float offsetY,
            int tileWidth,
            int tileHeight)
        {
            // This path runs inside the caller's open world batch. The batch has to be closed to
            // draw the sky untransformed, then reopened with the same settings so the caller's End
            // still pairs.
            if (ShouldCompositeSky())
            {
                _spriteBatch.End();
                CompositeSkyToSceneTarget();
                _spriteBatch.Begin(
                    transformMatrix: GetViewTransform(),
                    blendState: BlendState.AlphaBlend,
                    samplerState: SamplerState.LinearClamp);
            }

            var tiles = map.Tiles;
            for (int row = range.Top; row < range.Bottom; row++)
            {
                for (int column = range.Left; column < range.Right; column++)
                {
                    // The range is already clamped to [0, Width) and [0, Height) by
                    // CalculateVisibleGroundCellRange. The length check guards against a cache
                    // built for a differently sized layer.
                    int cellIndex = row * tiles.Width + column;
                    if (_precomputedTiles == null ||
                        cellIndex >= _precomputedTiles.Length)
                        continue;

                    var tile = _precomputedTiles[cellIndex];
                    if (!tile.IsValid || tile.Texture == null)
                        continue;

                    var cell = tiles.Cells[cellIndex];
                    var effects = SpriteEffects.None;
                    if (cell.FlipHorizontal)
                        effects |= SpriteEffects.FlipHorizontally;
                    if (cell.FlipVertical)
                        effects |= SpriteEffects.FlipVertically;

                    _spriteBatch.Draw(
                        tile.Texture,
                        new Vector2(column * tileWidth + offsetX, row * tileHeight + offsetY),
                        tile.SourceRect,
                        Color.White,
                        cell.Rotation * MathF.PI / 180f,
                        Vector2.Zero,
                        1f,
                        effects,
                        0f);
                }
            }
        }

        private bool ShouldCompositeSky()
        {
            return _skyShaderRT != null &&
                   UI.PerformanceSettings.EnableSkyShader &&
                   ((_skyShaderEffect != null && !_skyShaderFailed) ||
                    (_nightSkyShaderEffect != null && !_nightSkyShaderFailed));
        }

        private void CompositeSkyToSceneTarget()
        {
            if (!ShouldCompositeSky())
            {
                return;
            }

            _spriteBatch.Begin(
                transformMatrix: null,
                blendState: BlendState.Opaque,
                samplerState: SamplerState.LinearClamp);
            _spriteBatch.Draw(_skyShaderRT, _viewport, Color.White);
            _spriteBatch.End();
        }

        private void DrawOverlays(MapData map)
        {
            var overlays = map.Overlays.Items;
            if (overlays.Count == 0)
                return;
            
            // Ensure sorted overlays are built (classic Conquer Online Y-order rendering)
            if (_sortedOverlaysMapId != _mapLoader.CurrentMapId || _sortedStaticOverlaysWithIndex == null)
            {
                // Keep index for treecutting identification
                _sortedStaticOverlaysWithIndex = overlays
                    .Select((o, i) => (Overlay: o, Index: i))
                .OrderBy(x => x.Overlay.NativeScene == null ? 1 : 0)
                .ThenBy(x => x.Overlay.NativeScene != null
                    ? x.Overlay.NativeSceneOrder : x.Overlay.SortOrder)
                .ThenBy(x => x.Overlay.Y)
                    .ToList();
                
                // Also keep the simple list for compatibility
                _sortedOverlays = _sortedStaticOverlaysWithIndex.Select(x => x.Overlay).ToList();
                    
                // Build animated overlays with index for treecutting
                _sortedAnimatedOverlays = map.AnimatedOverlays.Items
                    .Select((o, i) => (Overlay: o, Index: i))
                    .OrderBy(x => x.Overlay.SortOrder)
                    .ThenBy(x => x.Overlay.Y)
                    .ToList();
                    
                _sortedOverlaysMapId = _mapLoader.CurrentMapId;
            }
            
            var bounds = GetVisibleWorldBounds();
            const float margin = 512f; // generous: overlays can be wider than tiles
            var inflatedBounds = new RectangleF(
                bounds.X - margin,
                bounds.Y - margin,
                bounds.Width + margin * 2,
                bounds.Height + margin * 2);

            // Draw sorted overlays (Y-ordered for classic Conquer Online rendering)
            foreach (var (o, index) in _sortedStaticOverlaysWithIndex)
            {
                var worldPos = EntityToWorld(o.X, o.Y);
                worldPos.X -= o.OffsetX;
                worldPos.Y -= o.OffsetY;
                worldPos.Y += TileHeight / 2f;
                
                // Check if this overlay is a cut tree
                bool isCutTree = _cutStaticOverlays != null && _cutStaticOverlays.Contains(index);
                
                // Check visibility
                if (worldPos.X < inflatedBounds.Left || worldPos.X > inflatedBounds.Right ||
                    worldPos.Y < inflatedBounds.Top || worldPos.Y > inflatedBounds.Bottom)
                    continue;

                Texture2D texture = null;
                Rectangle sourceRect;

                if (!string.IsNullOrEmpty(o.TexturePath))
                {
                    // DDS-based overlay with direct texture path
                    texture = _mapLoader.GetOverlayTexture(o.TexturePath);
                    sourceRect = new Rectangle(
                        o.SourceX,
                        o.SourceY,
                        o.SourceWidth > 0 ? o.SourceWidth : (texture?.Width ?? 0),
                        o.SourceHeight > 0 ? o.SourceHeight : (texture?.Height ?? 0));
                }
                else if (o.TileId >= 0 && o.TilesetIndex < map.Tilesets.Count)
                {
                    // Standard tileset-based overlay
                    var tileset = map.Tilesets[o.TilesetIndex];
                    if (!tileset.TryGetTileLocation(o.TileId, out var location))
                    {
                        continue;
                    }
                    var sourceTileset = _mapLoader.GetTilesetPageTextures(o.TilesetIndex);
                    int columns = tileset.Columns;
                    if (sourceTileset != null && location.Page < sourceTileset.Count)
                    {
                        texture = sourceTileset[location.Page];
                        if (tileset.PageInfos != null && location.Page < tileset.PageInfos.Count)
                        {
                            columns = tileset.PageInfos[location.Page].Columns;
                        }
                    }
                    else
                    {
                        texture = _mapLoader.GetTilesetTexture(o.TilesetIndex);
                    }

                    int sourceColumn = location.PackedIndex % columns;
                    int sourceRow = location.PackedIndex / columns;
                    sourceRect = new Rectangle(
                        sourceColumn * tileset.TileWidth,
                        sourceRow * tileset.TileHeight,
                        tileset.TileWidth,
                        tileset.TileHeight);
                }
                else if (o.CoversetIndex >= 0 && !string.IsNullOrEmpty(o.CoverName))
                {
                    // Decoration from coverset
                    var coverInfo = _mapLoader.GetCoverInfo(o.CoversetIndex, o.CoverName);
                    if (coverInfo == null)
                    {
                        continue;
                    }
                    
                    var coversetPages = _mapLoader.GetCoversetPageTextures(o.CoversetIndex);
                    if (coversetPages == null || coverInfo.PageIndex >= coversetPages.Count)
                    {
                        continue;
                    }
                    
                    texture = coversetPages[coverInfo.PageIndex];
                    sourceRect = new Rectangle(
                        coverInfo.AtlasX,
                        coverInfo.AtlasY,
                        coverInfo.Width,
                        coverInfo.Height);
                }
                else
                {
                    continue;
                }

                if (texture == null)
                {
                    continue;
                }

                var color = new Color(
                    (byte)((o.Color >> 16) & 0xFF),
                    (byte)((o.Color >> 8) & 0xFF),
                    (byte)(o.Color & 0xFF),
                    (byte)(o.Alpha * 255));

                // Cut tree - treecut appearance (only lower half of tree visible, trunk stays)
                if (isCutTree)
                {
                    // Show lower half of cut tree (trunk remains)
                    int halfHeight = sourceRect.Height / 2;
                    var treecutSourceRect = new Rectangle(sourceRect.X, sourceRect.Y + halfHeight, sourceRect.Width, halfHeight);
                    var treecutPos = new Vector2(worldPos.X, worldPos.Y + halfHeight);
                    
                    _spriteBatch.Draw(texture, treecutPos, treecutSourceRect, color);
                }
                else if (o.FlipH)
                {
                    _spriteBatch.Draw(texture, worldPos, sourceRect, color,
                        0f, Vector2.Zero, 1f, SpriteEffects.FlipHorizontally, 0f);
                }
                else
                {
                    _spriteBatch.Draw(texture, worldPos, sourceRect, color);
                }
            }
        }

        private void DrawAnimatedOverlays(MapData map)
        {
            // The sorted list is built here as well, so a map with no static overlays still
            // draws its animated overlays.
            EnsureOverlaysSorted(map);
            if (map.AnimatedOverlays.Items.Count == 0 || _sortedAnimatedOverlays == null)
                return;

            var bounds = GetVisibleWorldBounds();
            const float margin = 512f; // generous: overlays can be wider than tiles
            var inflatedBounds = new RectangleF(
                bounds.X - margin,
                bounds.Y - margin,
                bounds.Width + margin * 2,
                bounds.Height + margin * 2);

            // Draw sorted animated overlays (Y-ordered for classic Conquer Online rendering)
            foreach (var (overlay, index) in _sortedAnimatedOverlays)
            {
                var worldPos = EntityToWorld(overlay.X, overlay.Y);
                worldPos.X -= overlay.OffsetX;
                worldPos.Y -= overlay.OffsetY;
                worldPos.Y += TileHeight / 2f;
                
                // Check if this animated overlay is a cut tree
                bool isCutTree = _cutAnimatedOverlays != null && _cutAnimatedOverlays.Contains(index);
                
                if (worldPos.X < inflatedBounds.Left || worldPos.X > inflatedBounds.Right ||
                    worldPos.Y < inflatedBounds.Top || worldPos.Y > inflatedBounds.Bottom)
                    continue;

                Texture2D texture = null;
                Rectangle sourceRect;

                if (!string.IsNullOrEmpty(overlay.TexturePath))
                {
                    // Standard animated overlay with direct texture path
                    texture = _mapLoader.GetOverlayTexture(overlay.TexturePath);
                    if (texture == null)
                        continue;

                    int currentFrame = 0;
                    if (index < _animationTimers.Length)
                    {
                        currentFrame = (int)_animationTimers[index] % Math.Max(1, overlay.FrameCount);
                    }

                    sourceRect = new Rectangle(
                        currentFrame * overlay.FrameWidth,
                        0,
                        overlay.FrameWidth > 0 ? overlay.FrameWidth : texture.Width,
                        overlay.FrameHeight > 0 ? overlay.FrameHeight : texture.Height);
                }
                else if (overlay.CoversetIndex >= 0 && !string.IsNullOrEmpty(overlay.CoverName))
                {
                    // Animated decoration from coverset
                    var coverInfo = _mapLoader.GetCoverInfo(overlay.CoversetIndex, overlay.CoverName);
                    if (coverInfo == null)
                        continue;

                    var coversetPages = _mapLoader.GetCoversetPageTextures(overlay.CoversetIndex);
                    if (coversetPages == null || coverInfo.PageIndex >= coversetPages.Count)
                        continue;

                    texture = coversetPages[coverInfo.PageIndex];
                    sourceRect = new Rectangle(
                        coverInfo.AtlasX,
                        coverInfo.AtlasY,
                        coverInfo.Width,
                        coverInfo.Height);
                }
                else
                {
                    continue;
                }

                if (texture == null)
                    continue;

                var color = new Color(
                    (byte)((overlay.Color >> 16) & 0xFF),
                    (byte)((overlay.Color >> 8) & 0xFF),
                    (byte)(overlay.Color & 0xFF),
                    (byte)(overlay.Alpha * 255));

                // Cut tree - treecut appearance (only lower half of tree visible, trunk stays)
                if (isCutTree && sourceRect.Height > 0)
                {
                    // Show lower half of cut tree (trunk remains)
                    int halfHeight = sourceRect.Height / 2;
                    var treecutSourceRect = new Rectangle(sourceRect.X, sourceRect.Y + halfHeight, sourceRect.Width, halfHeight);
                    var treecutPos = new Vector2(worldPos.X, worldPos.Y + halfHeight);
                    
                    _spriteBatch.Draw(texture, treecutPos, treecutSourceRect, color);
                }
                else
                {
                    _spriteBatch.Draw(texture, worldPos, sourceRect, color);
                }
            }
        }

        private RectangleF GetVisibleWorldBounds()
        {
            // Use effective zoom so culling bounds match the render-scaled viewport
            float effectiveZoom = _zoom * _renderScale;
            float halfWidth = _viewport.Width / (2f * effectiveZoom);
            float halfHeight = _viewport.Height / (2f * effectiveZoom);
            return new RectangleF(
                _cameraPosition.X - halfWidth,
                _cameraPosition.Y - halfHeight,
                halfWidth * 2,
                halfHeight * 2);
        }

        public void ResetAnimations()
        {
            _animationTimers = Array.Empty<float>();
            _animationTimerMapId = -1;
            
            // Reset sorted overlays
            _sortedOverlays = null;
            _sortedStaticOverlaysWithIndex = null;
            _sortedAnimatedOverlays = null;
            _sortedOverlaysMapId = -1;
            
            // Reset tileset cache
            _cachedTilesets = null;
            _cachedTilesetsMapId = -1;
            _precomputedTiles = null;
            _precomputedTilesMapId = -1;
            
            _globalTime = 0f;
        }

        /// <summary>
        /// Rebuilds caches that depend on the currently loaded map before callers
        /// run high-frequency projection/inspection loops.
        /// </summary>
        public void PrepareForLoadedMap()
        {
            if (!_mapLoader.IsMapLoaded || _mapLoader.CurrentMap is not MapData map)
                return;

            BuildPrecomputedTiles(map);
            EnsureOverlaysSorted(map);
        }

        /// <summary>
        /// Gets the average color of a tile by sampling a block of up to 16x16 pixels
        /// at the center of its source rectangle, ignoring mostly transparent pixels.
        /// Used for minimap terrain rendering only — no game logic.
        /// </summary>
        public Color? GetTileColorForMinimap(int cellIndex)
        {
            var map = _mapLoader.CurrentMap;
            if (map == null) return null;
            BuildPrecomputedTiles(map);
            if (_precomputedTiles == null || cellIndex < 0 || cellIndex >= _precomputedTiles.Length)
                return null;
            var info = _precomputedTiles[cellIndex];
            if (!info.IsValid || info.Texture == null) return null;
            try
            {
                var tex = info.Texture;
                var src = info.SourceRect;
                int centerX = src.X + src.Width / 2;
                int centerY = src.Y + src.Height / 2;
                // Sample 16x16 center block — within the isometric diamond for 64x32 tiles
                int sampleSize = Math.Min(16, Math.Min(src.Width, src.Height));
                int sx = Math.Max(src.X, centerX - sampleSize / 2);
                int sy = Math.Max(src.Y, centerY - sampleSize / 2);
                sx = Math.Min(sx, src.X + src.Width - sampleSize);
                sy = Math.Min(sy, src.Y + src.Height - sampleSize);
                var srcRect = new Rectangle(sx, sy, sampleSize, sampleSize);
                var colors = new Color[sampleSize * sampleSize];
                tex.GetData(0, srcRect, colors, 0, colors.Length);
                long rSum = 0, gSum = 0, bSum = 0, count = 0;
                foreach (var c in colors)
                {
                    if (c.A > 128)
                    {
                        rSum += c.R; gSum += c.G; bSum += c.B; count++;
                    }
                }
                if (count > 0)
                    return new Color((byte)(rSum / count), (byte)(gSum / count), (byte)(bSum / count));
            }
            catch { }
            return null;
        }

        /// <summary>Gets tileLayer dimensions for minimap iteration.</summary>
        public (int Width, int Height) GetTileLayerDimensions()
        {
            var map = _mapLoader.CurrentMap;
            if (map == null) return (0, 0);
            return (map.Tiles.Width, map.Tiles.Height);
        }

        public void Dispose()
        {
            _tileRenderTarget?.Dispose();
            _tileRenderTarget = null;
            _skyShaderRT?.Dispose();
            _skyShaderRT = null;
        }

        private struct CachedTilesetData
        {
            public List<Texture2D> PageTextures;
            public Texture2D SingleTexture;
            public int[] ColumnsPerPage;
            public int DefaultColumns;
        }

        private struct PrecomputedTileInfo
        {
            public Texture2D Texture;
            public Rectangle SourceRect;
            public bool IsValid;
        }
    }
}
