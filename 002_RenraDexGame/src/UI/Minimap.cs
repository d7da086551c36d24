using System;
using System.Collections.Generic;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Game.Maps;
using RenraDex.Core.Maps;
using RenraDex.Game.Content;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// HUD minimap: renders the current map's tile layer and map objects into a
    /// render target using the game's isometric projection, and shows a zoomable,
    /// player-centred portion of it in the top-right corner. It also hosts the
    /// zoom buttons, the walk/run toggle, an optional GM tools button, and
    /// player, campfire and companion markers. Clicking the map requests travel
    /// to the clicked entity coordinates.
    /// </summary>
    public partial class Minimap : IDisposable, RenraDex.Game.UI.IUiSurface
    {
        private readonly GraphicsDevice _graphicsDevice;
        private RenderTarget2D? _minimapRenderTarget;
        private Texture2D _pixel;
        private Texture2D? _skyGradient;
        private SpriteBatch? _minimapSpriteBatch;

        private const int MaxMinimapSize = 512;
        private const int MinimapPadding = 10;
        private const int PlayerMarkerSize = 8;
        private const int DisplaySize = 150;  // Fixed size for top-right corner
        private const int ButtonSize = 16;    // Zoom button size
        private const int ButtonSpacing = 2;  // Spacing between buttons

        // Zoom levels: 1x (normal) to 4x (max zoom out to see more of map)
        private const float MinZoom = 1f;
        private const float MaxZoom = 4f;
        private const float ZoomStep = 0.5f;

        private int _minimapWidth;
        private int _minimapHeight;
        private float _zoomLevel = 1f;
        private float _aspectRatio = 1f;

        // Map dimensions for position tracking
        private int _mapWidth;
        private int _mapHeight;

        // Full tile layer dimensions (may differ from the walkable grid)
        private int _tileLayerWidth;
        private int _tileLayerHeight;

        // Isometric tile dimensions used for the projection:
        // iso x = (x - y) * 32, iso y = (x + y) * 16 (a 64×32 diamond).
        private const float IsometricTileWidth = 64f;   // Screen width of tile in pixels
        private const float IsometricTileHeight = 32f;  // Screen height of tile in pixels

        // World-to-minimap transformation data
        private float _renderScale;
        private float _renderOffsetX;
        private float _renderOffsetY;
        private float _tileOffsetX;
        private float _tileOffsetY;
        private float _tileLayerPixelWidth;
        private float _tileLayerPixelHeight;

        // Map data storage for re-rendering
        private int _currentMapId = -1;

        // Tile pixel size taken from the first tileset (defaults used when the map has none)
        private int _tilePixelWidth = 32;
        private int _tilePixelHeight = 32;

        // Player position tracking (entity/server coordinates)
        private float _playerX;
        private float _playerY;

        // Zoom button hover state
        private bool _zoomInHovered;
        private bool _zoomOutHovered;
        private Rectangle _zoomInButtonRect;
        private Rectangle _zoomOutButtonRect;

        // GM tools button, placed beside the minimap
        private Rectangle _gmButtonRect;
        private bool _gmHovered;
        public bool CanOpenGmMenu { get; set; }
        public Rectangle GmButtonBounds => _gmButtonRect;
        /// <summary>Raised when the GM tools button is clicked.</summary>
        public event Action? OnGmMenuRequested;

        // Walk/run toggle button, placed beside the minimap
        private Rectangle _movementModeRect;
        private bool _movementModeHovered;
        public Rectangle MovementModeBounds => _movementModeRect;
        public event Action<bool>? OnMovementModeChanged;

        // Display rectangle (screen coordinates)
        private Rectangle _minimapDisplayRect;
        private int _lastScreenWidth;

        public Rectangle DisplayBounds => _minimapDisplayRect;

        /// <summary>
        /// Whether the point lies on the minimap or one of its buttons
        /// </summary>
        public bool ContainsPoint(Point point)
        {
            // A click only counts when a map has been rendered. The GM button area is ignored
            // unless the menu may be opened, so the rectangle's stale bounds never swallow clicks.
            return IsVisible && _minimapRenderTarget != null &&
                   (_minimapDisplayRect.Contains(point) ||
                    _zoomInButtonRect.Contains(point) ||
                    _zoomOutButtonRect.Contains(point) ||
                    _movementModeRect.Contains(point) ||
                    (CanOpenGmMenu && _gmButtonRect.Contains(point)));
        }

        // Campfire markers (x, y coordinates)
        private List<(int x, int y)> _campfireMarkers = new List<(int x, int y)>();
        private readonly CompanionMinimapState _companions = new CompanionMinimapState();
        private Point _uiOffset;
        public void SetCompanions(IEnumerable<RenraDex.Core.Models.Entities.Player>? players,
            RenraDex.Core.Models.Entities.Player? owner, uint mapId) => _companions.Update(players, owner, mapId);

        public bool IsRunning { get; set; } = true;
        public bool IsVisible { get; set; } = true;

        private bool _needsRegeneration = true;

        public Minimap(GraphicsDevice graphicsDevice, Texture2D pixel)
        {
            _graphicsDevice = graphicsDevice;
            _pixel = pixel;
            _minimapSpriteBatch = new SpriteBatch(graphicsDevice);
            _minimapWidth = MaxMinimapSize;
            _minimapHeight = MaxMinimapSize;

            // gradient backdrop.
            _skyGradient = CreateSkyGradient(graphicsDevice, MaxMinimapSize, MaxMinimapSize);

        }

        /// <summary>Softly varying sky: lighter blue toward the top, deeper toward the bottom, with low-frequency cloud banding. Generated once as a baked gradient stretched behind the tiles.</summary>
        private static Texture2D CreateSkyGradient(GraphicsDevice gd, int width, int height)
        {
            var tex = new Texture2D(gd, width, height);
            var data = new Color[width * height];

            // Define a smooth gradient from light blue (top) to deeper blue (bottom)
            Color skyTop = new Color(135, 190, 230);
            Color skyMid = new Color(100, 160, 200);
            Color skyBottom = new Color(70, 130, 160);

            for (int y = 0; y < height; y++)
            {
                float vTop = y / (float)height;
                Color rowTint = vTop < 0.5f
                    ? Color.Lerp(skyTop, skyMid, vTop * 2)
                    : Color.Lerp(skyMid, skyBottom, (vTop - 0.5f) * 2);

                for (int x = 0; x < width; x++)
                {
                    // A little cloud banding and light variance for atmosphere
                    float cloud = (MathF.Sin(x * 0.05f + y * 0.03f) * 0.5f +
                                   MathF.Sin(x * 0.02f - y * 0.07f + 1.3f) * 0.3f +
                                   MathF.Sin(x * 0.08f + y * 0.01f + 2.7f) * 0.2f + 0.2f) * 0.3f;
                    cloud = MathHelper.Clamp(cloud, 0f, 0.25f);

                    Color c = Color.Lerp(rowTint, Color.White, cloud); // subtle brightening for clouds
                    data[y * width + x] = c;
                }
            }

            tex.SetData(data);
            return tex;
        }

        /// <summary>
        /// Set the player position for tracking
        /// </summary>
        public void SetPlayerPosition(float x, float y)
        {
            _playerX = x;
            _playerY = y;
        }

        /// <summary>
        /// Generate minimap texture from map data, sized to the tile layer's aspect ratio.
        /// </summary>
        public void GenerateFromMap(MapLoader mapLoader, MapRenderer mapRenderer)
        {
            var map = mapLoader.CurrentMap;
            if (map == null) return;

            // The map is re-rendered only on a map change, after Clear, or after Invalidate.
            // Otherwise the existing render target is reused.
            if (_currentMapId == mapLoader.CurrentMapId && _minimapRenderTarget != null && !_needsRegeneration)
            {
                return; // Same map, don't re-render
            }

            _currentMapId = mapLoader.CurrentMapId;
            _needsRegeneration = false;

            // 1. Get Actual Walkability Dimensions
            _mapWidth = map.Walkable.Width;
            _mapHeight = map.Walkable.Height;

            // Falls back to the tile layer size, then to 100×100, so later divisions and clamps to
            // _mapWidth - 1 never see zero.
            if (_mapWidth <= 0 || _mapHeight <= 0)
            {
                _mapWidth = map.Tiles.Width > 0 ? map.Tiles.Width : 100;
                _mapHeight = map.Tiles.Height > 0 ? map.Tiles.Height : 100;
            }

            // Map 61002 uses a verified pre-rendered overview image instead of tile rendering.
            _independentPalaceMinimap = null;
            if (TryGenerateIndependentPalace())
            {
                return;
            }
            // 2. Get Full Tile Layer Dimensions
            var (tileW, tileH) = mapRenderer.GetTileLayerDimensions();
            _tileLayerWidth = tileW;
            _tileLayerHeight = tileH;
            if (map.Tilesets.Count > 0)
            {
                _tilePixelWidth = map.Tilesets[0].TileWidth;
                _tilePixelHeight = map.Tilesets[0].TileHeight;
            }

            // 3. Calculate aspect ratio from the tile layer's pixel size,
            // falling back to 64x32 per walkable cell
            float pixelWidth = _tileLayerWidth * _tilePixelWidth;
            float pixelHeight = _tileLayerHeight * _tilePixelHeight;

            // If the tile layer has no size, a 64×32 diamond per walkable cell is used instead.
            // For example, a 100×100 grid gives 6400×3200, an aspect ratio of 2.
            if (pixelWidth <= 0 || pixelHeight <= 0)
            {
                pixelWidth = _mapWidth * IsometricTileWidth;
                pixelHeight = _mapHeight * IsometricTileHeight;
            }

            _aspectRatio = pixelWidth / pixelHeight;

            // 4. Determine Texture Size based on Aspect Ratio
            if (_aspectRatio >= 1f)
            {
                _minimapWidth = MaxMinimapSize;
                _minimapHeight = (int)(MaxMinimapSize / _aspectRatio);
            }
            else
            {
                _minimapHeight = MaxMinimapSize;
                _minimapWidth = (int)(MaxMinimapSize * _aspectRatio);
            }

            // Ensure minimum texture size
            _minimapWidth = Math.Max(_minimapWidth, 64);
            _minimapHeight = Math.Max(_minimapHeight, 64);

            // Create render target at the "True" aspect ratio
            _minimapRenderTarget?.Dispose();
            _minimapRenderTarget = new RenderTarget2D(
                _graphicsDevice,
                _minimapWidth,
                _minimapHeight,
                false,
                SurfaceFormat.Color,
                DepthFormat.None
            );

            // 5. Render the FULL tile layer (Matching in-game view, not just walkable)
            RenderMapToMinimap(mapLoader, mapRenderer, map);

            DebugConsole.Instance.Log($"Minimap rendered for map {_currentMapId}: entity {_mapWidth}x{_mapHeight}, tiles {_tileLayerWidth}x{_tileLayerHeight} -> {_minimapWidth}x{_minimapHeight}");
        }

        /// <summary>
        /// Render the map tiles to the minimap texture.
        /// Uses the same isometric projection as the main game rendering.
        /// </summary>
        private void RenderMapToMinimap(MapLoader mapLoader, MapRenderer mapRenderer, MapData map)
        {
            if (_minimapRenderTarget == null || _minimapSpriteBatch == null) return;

            // Store current render target to restore later
            var previousTargets = _graphicsDevice.GetRenderTargets();

            _graphicsDevice.SetRenderTarget(_minimapRenderTarget);
            _graphicsDevice.Clear(Color.Transparent);

            // Draw baked sky gradient first (opaque) as backdrop
            if (_skyGradient != null)
            {
                // Opaque blending writes the gradient over the transparent clear. The tiles then
                // alpha-blend on top of it, so empty cells show sky.
                _minimapSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearClamp);
                _minimapSpriteBatch.Draw(_skyGradient, new Rectangle(0, 0, _minimapWidth, _minimapHeight), Color.White);
                _minimapSpriteBatch.End();
            }

            // The tile layer is scaled uniformly to fit the render target and
            // centred, letterboxing the smaller dimension.
            _tileLayerPixelWidth = _tileLayerWidth * _tilePixelWidth;
            _tileLayerPixelHeight = _tileLayerHeight * _tilePixelHeight;

            if (_tileLayerPixelWidth <= 0 || _tileLayerPixelHeight <= 0)
            {
                _tileLayerPixelWidth = _mapWidth * IsometricTileWidth;
                _tileLayerPixelHeight = _mapHeight * IsometricTileHeight;
            }

            float scaleX = _minimapWidth / _tileLayerPixelWidth;
            float scaleY = _minimapHeight / _tileLayerPixelHeight;
            // Uniform scale means the smaller ratio wins. For example, a 4096×2048 layer into a
            // 512×256 target gives scale 0.125 on both axes with no letterbox. A 4096×4096 layer
            // into the same target gives 0.0625, leaving 128 px bars on each side.
            _renderScale = Math.Min(scaleX, scaleY);

            float scaledWidth = _tileLayerPixelWidth * _renderScale;
            float scaledHeight = _tileLayerPixelHeight * _renderScale;
            _renderOffsetX = (_minimapWidth - scaledWidth) / 2f;
            _renderOffsetY = (_minimapHeight - scaledHeight) / 2f;

            // Iso-space position of the map centre, used to align entity coordinates
            // with the centred tile layer.
            float layerCentre = _mapWidth / 2f;
            float layerCentreY = _mapHeight / 2f;
            // Uses 32 and 16, which equal the 64×32 diamond's half-width and half-height. This
            // matches EntityToMinimapRt and its inverse.
            float tileOffsetX = (layerCentre - layerCentreY) * IsometricTileHeight;
            float tileOffsetY = (layerCentre + layerCentreY) * (IsometricTileHeight / 2f);

            _tileOffsetX = tileOffsetX - _tileLayerPixelWidth / 2f;  // Centered
            _tileOffsetY = tileOffsetY - _tileLayerPixelHeight / 2f; // Centered

            var tileRenderMatrix =
                Matrix.CreateScale(_renderScale) *
                Matrix.CreateTranslation(_renderOffsetX, _renderOffsetY, 0);

            _minimapSpriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                SamplerState.PointClamp
            );

            var tiles = map.Tiles;
            if (tiles.Cells != null && tiles.Cells.Length > 0)
            {
                for (int y = 0; y < _tileLayerHeight; y++)
                {
                    for (int x = 0; x < _tileLayerWidth; x++)
                    {
                        int cellIndex = y * _tileLayerWidth + x;
                        // Cells beyond the array are skipped, in case the layer dimensions
                        // overstate the stored cell count.
                        if (cellIndex >= tiles.Cells.Length) continue;

                        var cell = tiles.Cells[cellIndex];
                        // 0xFFFF marks an empty cell; such cells are skipped and the sky shows
                        // through.
                        if (cell.TileId == 0xFFFF) continue;
                        if (cell.TilesetIndex >= map.Tilesets.Count) continue;

                        var tileset = map.Tilesets[cell.TilesetIndex];
                        if (!tileset.TryGetTileLocation(cell.TileId, out var location)) continue;

                        // Get the appropriate page texture for this tile, using the
                        // page's own column count when the tileset has several pages.
                        var pageTextures = mapLoader.GetTilesetPageTextures(cell.TilesetIndex);
                        Texture2D pageTexture = null!;
                        // Multi-page tilesets index tiles within the page, so the page's own
                        // column count must be used for the source position. The tileset's column
                        // count applies when there is no page info.
                        int pageColumns = tileset.Columns;
                        if (pageTextures != null && location.Page < pageTextures.Count)
                        {
                            pageTexture = pageTextures[location.Page];
                            if (tileset.PageInfos != null && location.Page < tileset.PageInfos.Count)
                                pageColumns = tileset.PageInfos[location.Page].Columns;
                        }
                        else
                        {
                            pageTexture = mapLoader.GetTilesetTexture(cell.TilesetIndex);
                        }

                        if (pageTexture == null) continue;

                        int srcX = (location.PackedIndex % pageColumns) * tileset.TileWidth;
                        int srcY = (location.PackedIndex / pageColumns) * tileset.TileHeight;
                        var sourceRect = new Rectangle(srcX, srcY, tileset.TileWidth, tileset.TileHeight);

                        // Cell position in tile-layer pixels
                        int gridX = x;
                        int gridY = y;

                        float posX = gridX * _tilePixelWidth;
                        float posY = gridY * _tilePixelHeight;

                        var flip = SpriteEffects.None;
                        if (cell.FlipHorizontal) flip |= SpriteEffects.FlipHorizontally;
                        if (cell.FlipVertical) flip |= SpriteEffects.FlipVertically;

                        float rotation = cell.Rotation * (float)Math.PI / 180f;

                        // Destination corners rounded to whole pixels so neighbouring tiles meet without gaps
                        float s0x = _renderOffsetX + posX * _renderScale;
                        float s0y = _renderOffsetY + posY * _renderScale;
                        float s1x = _renderOffsetX + (posX + tileset.TileWidth) * _renderScale;
                        float s1y = _renderOffsetY + (posY + tileset.TileHeight) * _renderScale;
                        int x0 = (int)MathF.Round(s0x), y0 = (int)MathF.Round(s0y);
                        int x1 = (int)MathF.Round(s1x), y1 = (int)MathF.Round(s1y);
                        var destRect = new Rectangle(x0, y0, x1 - x0, y1 - y0);

                        // At small scales a tile can round to zero width or height; drawing it
                        // would be pointless.
                        if (destRect.Width <= 0 || destRect.Height <= 0) continue;

                        _minimapSpriteBatch.Draw(
                            pageTexture,
                            destRect,
                            sourceRect,
                            Color.White,
                            rotation,
                            Vector2.Zero,
                            flip,
                            0
                        );
                    }
                }
            }

            _minimapSpriteBatch.End();

            // Draw MapObjects (adventure buildings/decorations) using world coordinates.
            // DrawMapObjectsForMinimap handles its own camera positioning so we draw directly.
            var renderMatrix = Matrix.CreateTranslation(-_tileOffsetX, -_tileOffsetY, 0) * tileRenderMatrix;
            _minimapSpriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                SamplerState.PointClamp,
                null, null, null,
                renderMatrix
            );

            mapRenderer.DrawMapObjectsForMinimap(_minimapSpriteBatch);

            _minimapSpriteBatch.End();

            // Restore previous render target
            _graphicsDevice.SetRenderTargets(previousTargets);
        }

        // ===== ZOOM AND INPUT METHODS =====
        /// <summary>
        /// Calculate display dimensions based on aspect ratio (for 150x150 top-right display)
        /// </summary>
        private (int displayWidth, int displayHeight) GetDisplayDimensions()
        {
            int displayWidth, displayHeight;

            // The render target preserves the map aspect ratio.
            // For 150x150 display, fit the content with letterboxing/pillarboxing as needed
            if (_aspectRatio >= 1f)
            {
                displayWidth = DisplaySize;
                displayHeight = (int)(DisplaySize / _aspectRatio);
            }
            else
            {
                displayHeight = DisplaySize;
                displayWidth = (int)(DisplaySize * _aspectRatio);
            }

            // Ensure minimum display size
            displayWidth = Math.Max(displayWidth, 50);
            displayHeight = Math.Max(displayHeight, 50);

            return (displayWidth, displayHeight);
        }

        /// <summary>
        /// Convert entity coordinates to minimap render-target pixels.
        /// </summary>
        private (float X, float Y) EntityToMinimapRt(float entityX, float entityY)
        {
            // When the overview image is active, its manifest supplies the mapping and the iso
            // projection is bypassed.
            var independentPalace = _independentPalaceMinimap; if (independentPalace != null) return independentPalace.ToPixel(entityX, entityY);

            // Forward projection: iso x = (x - y) * 32, iso y = (x + y) * 16. For example, entity
            // (10, 4) gives iso (192, 224).
            float isoX = (entityX - entityY) * IsometricTileHeight;
            float isoY = (entityX + entityY) * (IsometricTileHeight * 0.5f);

            // Convert to iso-map-relative position
            float isoRelX = isoX - _tileOffsetX;
            float isoRelY = isoY - _tileOffsetY;

            // Apply render scale and offset (same as RenderMapToMinimap)
            float rtX = isoRelX * _renderScale + _renderOffsetX;
            float rtY = isoRelY * _renderScale + _renderOffsetY;

            return (rtX, rtY);
        }

        /// <summary>
        /// Get the source rectangle for displaying the cropped minimap portion
        /// </summary>
        private Rectangle GetSourceRect()
        {
            // Calculate the visible portion based on zoom
            // Zoom 1x = show full map, Zoom 4x = show 1/4 of map area
            float visibleWidth = _minimapWidth / _zoomLevel;
            float visibleHeight = _minimapHeight / _zoomLevel;

            var (centerX, centerY) = EntityToMinimapRt(_playerX, _playerY);

            float startX = centerX - visibleWidth / 2f;
            float startY = centerY - visibleHeight / 2f;

            // Clamp to map bounds
            startX = Math.Clamp(startX, 0, _minimapWidth - visibleWidth);
            startY = Math.Clamp(startY, 0, _minimapHeight - visibleHeight);

            return new Rectangle(
                (int)startX,
                (int)startY,
                (int)visibleWidth,
                (int)visibleHeight
            );
        }

        /// <summary>
        /// Convert screen coordinates to entity coordinates.
        /// </summary>
        private (int x, int y) ScreenToEntityCoordinates(int screenX, int screenY)
        {
            var (displayWidth, displayHeight) = GetDisplayDimensions();

            int displayStartX = _minimapDisplayRect.X;
            int displayStartY = _minimapDisplayRect.Y;

            // This normalises against the display size rather than _minimapDisplayRect. It matches
            // because UpdateLayout sizes the rectangle from the same dimensions.
            float normX = (float)(screenX - displayStartX) / displayWidth;
            float normY = (float)(screenY - displayStartY) / displayHeight;

            // Get visible source rectangle
            var sourceRect = GetSourceRect();

            // Convert to render target pixels
            float rtX = sourceRect.X + normX * sourceRect.Width;
            float rtY = sourceRect.Y + normY * sourceRect.Height;

            var independentPalace = _independentPalaceMinimap;
            if (independentPalace != null)
            {
                var coordinate = independentPalace.ToEntity(rtX, rtY);
                return (
                    Math.Clamp((int)MathF.Round(coordinate.X), 0, _mapWidth - 1),
                    Math.Clamp((int)MathF.Round(coordinate.Y), 0, _mapHeight - 1)
                );
            }

            // Convert from minimap render pixels back to isometric space
            // Reverse the scale and offset
            float isoRelX = (rtX - _renderOffsetX) / _renderScale;
            float isoRelY = (rtY - _renderOffsetY) / _renderScale;

            // Add back the tile offset
            float isoX = isoRelX + _tileOffsetX;
            float isoY = isoRelY + _tileOffsetY;

            // Reverse isometric projection: (x - y) * 64/2 = isoX, (x + y) * 32/2 = isoY
            float wx = isoX / IsometricTileHeight;
            float wy = isoY / (IsometricTileHeight / 2f);

            float entityX = (wx + wy) / 2f;
            float entityY = (wy - wx) / 2f;

            // Clamp to map bounds
            int clampedX = Math.Clamp((int)entityX, 0, _mapWidth - 1);
            int clampedY = Math.Clamp((int)entityY, 0, _mapHeight - 1);

            return (clampedX, clampedY);
        }

        /// <summary>
        /// Update the display layout based on screen width
        /// </summary>
        public void UpdateLayout(int screenWidth)
        {
            _lastScreenWidth = screenWidth;

            // The minimap keeps its compact display size, pinned to the top-right corner.
            var (dw, dh) = GetDisplayDimensions();
            int mmWidth = dw;
            int mmHeight = dh;

            // _uiOffset holds the user's drag offset. It is added after the corner anchor so
            // dragging survives screen width changes.
            int mmX = screenWidth - mmWidth - MinimapPadding + _uiOffset.X;
            int mmY = MinimapPadding + Game1.TitleBarHeight + _uiOffset.Y;

            _minimapDisplayRect = new Rectangle(mmX, mmY, mmWidth, mmHeight);
            // The walk/run button sits 78 px left of the map: a 72 px width plus a 6 px gap. The
            // GM button is stacked 6 px below it.
            _movementModeRect = new Rectangle(mmX - 78, mmY, 72, 28);
            _gmButtonRect = new Rectangle(_movementModeRect.X, _movementModeRect.Bottom + 6, 72, 28);

            // Zoom buttons sit in a row below the map, right-aligned under it.
            int buttonY = mmY + mmHeight + 3;
            int buttonXOff = mmX + mmWidth - (ButtonSize * 2 + ButtonSpacing) - 2;

            _zoomOutButtonRect = new Rectangle(buttonXOff, buttonY, ButtonSize, ButtonSize);
            _zoomInButtonRect = new Rectangle(buttonXOff + ButtonSize + ButtonSpacing, buttonY, ButtonSize, ButtonSize);
        }

        /// <summary>
        /// Zoom in by 0.5x increment (up to 4x)
        /// </summary>
        public void ZoomIn()
        {
            _zoomLevel = Math.Min(_zoomLevel + ZoomStep, MaxZoom);
        }

        /// <summary>
        /// Zoom out by 0.5x increment (down to 1x)
        /// </summary>
        public void ZoomOut()
        {
            _zoomLevel = Math.Max(_zoomLevel - ZoomStep, MinZoom);
        }

        /// <summary>
        /// Handle mouse input for zooming and travel
        /// </summary>
        public bool HandleInput(MouseState mouseState, MouseState previousMouseState, int screenWidth)
        {
            if (!IsVisible || _minimapRenderTarget == null) return false;

            // Update layout if screen width changed
            if (screenWidth != _lastScreenWidth)
            {
                UpdateLayout(screenWidth);
            }

            bool clicked = mouseState.LeftButton == ButtonState.Pressed &&
                           previousMouseState.LeftButton == ButtonState.Released;

            var mousePos = new Point(mouseState.X, mouseState.Y);

            // Update hover states
            _zoomInHovered = _zoomInButtonRect.Contains(mousePos);
            _zoomOutHovered = _zoomOutButtonRect.Contains(mousePos);
            _movementModeHovered = _movementModeRect.Contains(mousePos);
            _gmHovered = CanOpenGmMenu && _gmButtonRect.Contains(mousePos);

            // Button checks come first and return true while hovered, so hovering a button
            // consumes input even without a click.
            if (_gmHovered)
            {
                if (clicked) OnGmMenuRequested?.Invoke();
                return true;
            }
            if (_movementModeHovered)
            {
                if (clicked)
                {
                    IsRunning = !IsRunning;
                    OnMovementModeChanged?.Invoke(IsRunning);
                }
                return true;
            }

            // Check zoom button clicks
            if (_zoomInHovered && clicked && _zoomLevel < MaxZoom)
            {
                ZoomIn();
                return true;
            }

            if (_zoomOutHovered && clicked && _zoomLevel > MinZoom)
            {
                ZoomOut();
                return true;
            }

            // Check minimap area clicks (for travel)
            bool hoveringMap = _minimapDisplayRect.Contains(mousePos);

            // Only a fresh press counts as a click: pressed now and released last frame. Holding
            // the button therefore sends one travel request.
            if (hoveringMap && clicked && !_zoomInHovered && !_zoomOutHovered)
            {
                var (entityX, entityY) = ScreenToEntityCoordinates(mouseState.X, mouseState.Y);
                OnTravelRequested?.Invoke(entityX, entityY);
                return true;
            }

            return hoveringMap || _zoomInHovered || _zoomOutHovered;
        }

        /// <summary>
        /// Raised when the user clicks a location on the minimap, with the clicked
        /// entity coordinates.
        /// </summary>
        public event Action<int, int>? OnTravelRequested;

        /// <summary>
        /// Add a campfire marker to the minimap
        /// </summary>
        public void AddCampfireMarker(int x, int y)
        {
            // Duplicate positions are ignored, so adding the same campfire twice still draws one
            // marker.
            if (!_campfireMarkers.Contains((x, y)))
            {
                _campfireMarkers.Add((x, y));
            }
        }

        /// <summary>
        /// Remove a campfire marker from the minimap
        /// </summary>
        public void RemoveCampfireMarker(int x, int y)
        {
            _campfireMarkers.Remove((x, y));
        }

        /// <summary>
        /// Clear the minimap for map changes
        /// </summary>
        public void Clear()
        {
            _independentPalaceMinimap = null;
            _minimapRenderTarget?.Dispose();
            _minimapRenderTarget = null;
            _currentMapId = -1;
            _mapWidth = 0;
            _mapHeight = 0;
            _needsRegeneration = true;
            // A map change resets zoom to 1× and drops markers that belonged to the old map.
            _zoomLevel = 1f;
            _campfireMarkers.Clear();
            _companions.Clear();
        }

        /// <summary>
        /// Force regeneration on next GenerateFromMap call
        /// </summary>
        public void Invalidate()
        {
            _needsRegeneration = true;
        }

        public void Dispose()
        {
            _independentPalaceMinimap = null;
            _minimapRenderTarget?.Dispose();
            _minimapRenderTarget = null;
            _companions.Clear();
            _skyGradient?.Dispose();
            _skyGradient = null;
            _minimapSpriteBatch?.Dispose();
            _minimapSpriteBatch = null;
        }

        bool IUiSurface.UiVisible => IsVisible;
        /// <summary>
        /// The outer bounds for hit-testing and dragging. The zoom-out button stands in when GM is
        /// hidden, so the union still covers the zoom row.
        /// </summary>
        Rectangle IUiSurface.UiBounds => Rectangle.Union(Rectangle.Union(_minimapDisplayRect, _movementModeRect), Rectangle.Union(_zoomInButtonRect, CanOpenGmMenu ? _gmButtonRect : _zoomOutButtonRect));
        /// <summary>
        /// Only a 12 px strip along the map's top edge acts as the drag handle.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds => new Rectangle(_minimapDisplayRect.X, _minimapDisplayRect.Y, _minimapDisplayRect.Width, 12);
        /// <summary>
        /// Layout is recomputed at once so the move shows without waiting for a width change.
        /// </summary>
        void IUiSurface.UiMove(Point d) { _uiOffset += d; UpdateLayout(_lastScreenWidth); }
    }
}
