/*
 * Provides the map editor tab for choosing a tile from the current map's tilesets and then
 * painting, erasing or picking tiles in the map's tile grid. Update turns the mouse position into
 * a tile coordinate through the renderer's screen-to-world transform and a grid origin centred on
 * the map. It paints while the left button is held, and hit-tests the panel rectangles that Draw
 * stored on the previous frame. Draw lays out the panel and the tile palette, and DrawWorldOverlay
 * shows the brush square with a translucent ghost of the selected tile. PlaceTile and RemoveTile
 * write cells across the brush square and invalidate the renderer's precomputed tiles. Initialize
 * must run before the overlay can draw, and RefreshData must run before the tileset list is
 * filled.
 */
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Game.Maps;
using RenraDex.Game.UI;
using RenraDex.Core.Maps;

namespace RenraDex.Game.MapEditor.Tabs;

/// <summary>
/// Editor tab for placing and removing individual map tiles.
/// </summary>
public class TileEditorTab : IEditorTab, IDisposable
{
    public string TabName => "Tiles";

    /// <summary>
    /// Every method reads CurrentMap fresh from the loader, so work always targets whichever map is
    /// loaded at that moment; a null map makes most methods return early.
    /// </summary>
    private readonly MapLoader _mapLoader;
    private readonly MapRenderer _mapRenderer;
    /// <summary>
    /// A 1x1 white texture created in Initialize. Only the world overlay uses it; the panel draws
    /// with the pixel texture passed to Draw.
    /// </summary>
    private Texture2D? _pixel;

    // Tileset/tile selection
    private List<string> _tilesetIds = new();
    /// <summary>
    /// Indexes both map.Tilesets and _tilesetIds. RefreshData can set it to -1 when there are no
    /// tilesets, so every reader checks the range first.
    /// </summary>
    private int _selectedTilesetIndex;
    /// <summary>
    /// A tile ID inside the selected tileset, not a slot in the palette; switching tilesets resets
    /// it to 0.
    /// </summary>
    private int _selectedTileId;
    /// <summary>
    /// Kept between 1 and 10 by the buttons and the wheel. Brush loops use a radius of size / 2, so
    /// sizes 2 and 3 both cover a 3x3 square.
    /// </summary>
    private int _brushSize = 1;
    /// <summary>
    /// Quarter turns from 0 to 3. It is shown as degrees (value * 90) and converted to radians when
    /// drawn.
    /// </summary>
    private byte _rotation;
    private bool _flipH;
    private bool _flipV;
    /// <summary>
    /// The first visible palette row. The wheel and SelectTile keep it at zero or above.
    /// </summary>
    private int _tilePreviewScroll;

    /// <summary>
    /// Palette cells are 48 px square, so the five-column grid is 240 px wide.
    /// </summary>
    private const int TilePreviewSize = 48;
    private const int TileGridColumns = 5;

    // Tile hover and painting state
    private int _hoveredTileId = -1;
    /// <summary>
    /// The last tile painted during the current drag. int.MinValue means none yet, so the first
    /// held frame always paints; both values are reset on release.
    /// </summary>
    private int _lastPaintTileX = int.MinValue;
    private int _lastPaintTileY = int.MinValue;
    private bool _isPainting;
    /// <summary>
    /// These coordinates are valid only while _hasHoveredWorldTile is true. OnMapClick,
    /// OnMapRightClick and the overlay all rely on the values from the last Update.
    /// </summary>
    private int _hoveredWorldTileX = -1;
    private int _hoveredWorldTileY = -1;
    private bool _hasHoveredWorldTile;

    // Tile preview grid rect
    private Rectangle _tileGridRect;

    // UI rects
    private Rectangle _prevTilesetBtn;
    /// <summary>
    /// Each frame Draw rebuilds these button rectangles, and the next Update hit-tests against
    /// them. Before the first Draw they are empty and match no point.
    /// </summary>
    private Rectangle _nextTilesetBtn;
    private Rectangle _brushMinusBtn;
    private Rectangle _brushPlusBtn;
    private Rectangle _rotMinusBtn;
    private Rectangle _rotPlusBtn;
    private Rectangle _flipHBtn;
    private Rectangle _flipVBtn;

    // Input state
    private MouseState _previousMouseState;
    /// <summary>
    /// Holds the previous frame's input so clicks and key presses register only on the transition
    /// edge.
    /// </summary>
    private KeyboardState _previousKeyState;

    // Colors
    private static readonly Color LabelColor = new Color(200, 200, 210);
    private static readonly Color ValueColor = new Color(150, 200, 255);
    private static readonly Color ButtonBg = new Color(45, 45, 65);
    private static readonly Color ButtonHoverBg = new Color(60, 70, 95);
    private static readonly Color TileGridBg = new Color(25, 25, 35);
    private static readonly Color TileSelectedBorder = new Color(255, 200, 0);
    private static readonly Color TileHoveredBorder = new Color(150, 200, 255);
    /// <summary>
    /// The brush fill is mostly transparent (alpha 80) so the map shows through, while the outline
    /// is nearly opaque (alpha 200).
    /// </summary>
    private static readonly Color GridHighlightColor = new Color(255, 255, 0, 80);
    private static readonly Color GridOutlineColor = new Color(255, 255, 0, 200);

    /// <summary>
    /// The height of the panel buttons. It is also reserved below the palette for the hint line.
    /// </summary>
    private const int BtnH = 20;

    public TileEditorTab(MapLoader mapLoader, MapRenderer mapRenderer)
    {
        _mapLoader = mapLoader;
        _mapRenderer = mapRenderer;
    }

    public void Initialize(GraphicsDevice graphicsDevice)
    {
        // Fills the texture with white so that tinting it in Draw produces any solid colour.
        _pixel = new Texture2D(graphicsDevice, 1, 1);
        _pixel.SetData(new[] { Color.White });
    }

    /// <summary>
    /// Rebuilds the list of tileset IDs from the current map. With no map the list stays empty and
    /// the selected index is left as it is.
    /// </summary>
    public void RefreshData()
    {
        _tilesetIds.Clear();
        var map = _mapLoader.CurrentMap;
        if (map == null) return;

        foreach (var tileset in map.Tilesets)
        {
            _tilesetIds.Add(tileset.Id);
        }

        // Resets an index that no longer fits: for example, an index of 3 with only 2 tilesets
        // becomes 0, and with none it becomes -1.
        if (_selectedTilesetIndex >= _tilesetIds.Count)
            _selectedTilesetIndex = _tilesetIds.Count > 0 ? 0 : -1;
    }

    // ---- Coordinate conversion helpers ----

    /// <summary>Get tile grid origin in world space.</summary>
    private void GetTileOffset(out float offsetX, out float offsetY, out int tilePixelW, out int tilePixelH)
    {
        var map = _mapLoader.CurrentMap;
        // With no map, returns a zero origin and a 256 px tile so callers still get usable
        // numbers.
        if (map == null) { offsetX = offsetY = 0; tilePixelW = tilePixelH = 256; return; }

        // Tile pixel size comes from the first tileset alone, falling back to 256 when the map has
        // no tilesets.
        tilePixelW = map.Tilesets.Count > 0 ? map.Tilesets[0].TileWidth : 256;
        tilePixelH = map.Tilesets.Count > 0 ? map.Tilesets[0].TileHeight : 256;

        // Centres the tile grid on the map's centre in world space. For example, a grid 10 tiles
        // wide with 32 px tiles spans 320 px, so a centre at x 500 gives offsetX 340.
        var center = _mapRenderer.EntityToWorld(map.Header.Width / 2, map.Header.Height / 2);
        float tileTotalWidth = map.Tiles.Width * tilePixelW;
        float tileTotalHeight = map.Tiles.Height * tilePixelH;
        offsetX = center.X - tileTotalWidth / 2;
        offsetY = center.Y - tileTotalHeight / 2;
    }

    /// <summary>Convert world position to tile coordinates.</summary>
    private (int tileX, int tileY) WorldToTile(Vector2 worldPos)
    {
        GetTileOffset(out float offsetX, out float offsetY, out int tilePixelW, out int tilePixelH);
        // Floor, rather than a plain cast, makes positions left of or above the grid give negative
        // indices. A local x of -10 with 32 px tiles floors to -1, where truncation would give 0
        // and count as tile 0.
        int tileX = (int)MathF.Floor((worldPos.X - offsetX) / tilePixelW);
        int tileY = (int)MathF.Floor((worldPos.Y - offsetY) / tilePixelH);
        return (tileX, tileY);
    }

    /// <summary>Convert tile coordinates to world position (top-left corner of tile).</summary>
    private Vector2 TileToWorld(int tileX, int tileY)
    {
        // The inverse of WorldToTile: it returns the top-left world corner of the given tile,
        // using the same origin and tile size.
        GetTileOffset(out float offsetX, out float offsetY, out int tilePixelW, out int tilePixelH);
        return new Vector2(tileX * tilePixelW + offsetX, tileY * tilePixelH + offsetY);
    }

    /// <summary>Convert screen position to tile coordinates.</summary>
    private (int tileX, int tileY) ScreenToTile(Vector2 screenPos)
    {
        // Goes from screen to world through the renderer's camera transform, then into the centred
        // tile grid.
        Vector2 worldPos = _mapRenderer.ScreenToWorld(screenPos);
        return WorldToTile(worldPos);
    }

    // ---- Tileset metadata ----

    /// <summary>Gets source rect and texture for a tile by tileset index and tile ID.</summary>
    private (Texture2D? texture, Rectangle sourceRect) GetTileVisual(int tilesetIndex, int tileId)
    {
        // Returns a null texture whenever a lookup fails; callers then draw a numbered placeholder
        // instead of an image.
        var map = _mapLoader.CurrentMap;
        if (map == null || tilesetIndex < 0 || tilesetIndex >= map.Tilesets.Count)
            return (null, Rectangle.Empty);

        var tileset = map.Tilesets[tilesetIndex];

        // Resolves a tile ID into a page and a packed index within that page. An unknown ID yields
        // no visual.
        if (!tileset.TryGetTileLocation(tileId, out var location))
            return (null, Rectangle.Empty);

        // Get page-specific texture
        Texture2D? pageTexture = null;
        int columns = tileset.Columns;
        // Per-page textures take priority. A page's own column count replaces the tileset's when
        // that page has PageInfos; otherwise the single tileset texture is used with the tileset's
        // columns.
        var pageTextures = _mapLoader.GetTilesetPageTextures(tilesetIndex);
        if (pageTextures != null && location.Page < pageTextures.Count)
        {
            pageTexture = pageTextures[location.Page];
            // Get columns from page-specific pagefile if available
            if (tileset.PageInfos != null && location.Page < tileset.PageInfos.Count)
                columns = tileset.PageInfos[location.Page].Columns;
        }
        else
        {
            pageTexture = _mapLoader.GetTilesetTexture(tilesetIndex);
        }

        // A non-positive column count would make the division below fail, so it is treated as
        // having no visual.
        if (pageTexture == null || columns <= 0)
            return (null, Rectangle.Empty);

        // Source rect with page-specific columns
        int col = location.PackedIndex % columns;
        int row = location.PackedIndex / columns;
        var sourceRect = new Rectangle(
            col * tileset.TileWidth,
            row * tileset.TileHeight,
            tileset.TileWidth,
            tileset.TileHeight);

        return (pageTexture, sourceRect);
    }

    /// <summary>Get the number of tiles in a tileset (count of actual tile entries).</summary>
    private int GetTileCount(int tilesetIndex)
    {
        // Counts tiles with the same source priority as GetTileIds: page mapping first, then the
        // sparse mapping, then TileCount.
        var map = _mapLoader.CurrentMap;
        if (map == null || tilesetIndex < 0 || tilesetIndex >= map.Tilesets.Count)
            return 0;

        var tileset = map.Tilesets[tilesetIndex];

        // Use page mapping if available
        if (tileset.TilePageMapping != null && tileset.TilePageMapping.Count > 0)
            return tileset.TilePageMapping.Count;

        if (tileset.IsSparse && tileset.TileMapping != null)
            return tileset.TileMapping.Count;

        return tileset.TileCount;
    }

    /// <summary>Get list of tile IDs available in a tileset, sorted for browsing.</summary>
    private List<int> GetTileIds(int tilesetIndex)
    {
        // Builds a new list on every call, and Update and Draw call it each frame. The mapping
        // keys are sorted so palette order is stable; a dense tileset lists 0 to TileCount - 1.
        var map = _mapLoader.CurrentMap;
        var ids = new List<int>();
        if (map == null || tilesetIndex < 0 || tilesetIndex >= map.Tilesets.Count)
            return ids;

        var tileset = map.Tilesets[tilesetIndex];

        // Prefer page mapping for complete tile ID set
        if (tileset.TilePageMapping != null && tileset.TilePageMapping.Count > 0)
        {
            ids.AddRange(tileset.TilePageMapping.Keys);
            ids.Sort();
        }
        else if (tileset.IsSparse && tileset.TileMapping != null)
        {
            ids.AddRange(tileset.TileMapping.Keys);
            ids.Sort();
        }
        else
        {
            for (int i = 0; i < tileset.TileCount; i++)
                ids.Add(i);
        }

        return ids;
    }

    // ---- Update ----

    public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState,
        ToolType tool, int hoveredEntityX, int hoveredEntityY, bool hasHoveredPosition,
        Rectangle contentRect)
    {
        var mousePos = new Point(mouseState.X, mouseState.Y);

        // A click is the frame the button goes down, and a release is the frame it comes up; held
        // is true on every frame the button is down.
        bool leftClick = mouseState.LeftButton == ButtonState.Pressed &&
                         _previousMouseState.LeftButton == ButtonState.Released;
        bool leftHeld = mouseState.LeftButton == ButtonState.Pressed;
        bool leftRelease = mouseState.LeftButton == ButtonState.Released &&
                           _previousMouseState.LeftButton == ButtonState.Pressed;

        // Convert mouse position to tile coordinates for drag painting
        Vector2 screenPos = new Vector2(mouseState.X, mouseState.Y);
        // Converts the mouse position on every frame, even over the panel. The contentRect check
        // below keeps panel clicks from painting.
        var (mouseTileX, mouseTileY) = ScreenToTile(screenPos);

        var map = _mapLoader.CurrentMap;
        // Checks that the hovered tile lies inside the tile grid, which has its own width and
        // height, separate from the header's entity dimensions.
        bool isOverMap = map != null && mouseTileX >= 0 && mouseTileX < map.Tiles.Width &&
                         mouseTileY >= 0 && mouseTileY < map.Tiles.Height;

        // Track world-space hover tile
        if (isOverMap && hasHoveredPosition)
        {
            _hoveredWorldTileX = mouseTileX;
            _hoveredWorldTileY = mouseTileY;
            _hasHoveredWorldTile = true;
        }
        else
        {
            _hasHoveredWorldTile = false;
        }

        // Paint tool: place tile on mouse down (including drag)
        if (leftHeld && _hasHoveredWorldTile && tool == ToolType.Add && !contentRect.Contains(mousePos))
        {
            // Paints only when the hovered tile changes, so holding the button on one tile does
            // not rewrite the same brush area every frame.
            if (_hoveredWorldTileX != _lastPaintTileX || _hoveredWorldTileY != _lastPaintTileY)
            {
                PlaceTile(_hoveredWorldTileX, _hoveredWorldTileY);
                _lastPaintTileX = _hoveredWorldTileX;
                _lastPaintTileY = _hoveredWorldTileY;
                _isPainting = true;
            }
        }

        // Reset paint tracking on mouse up
        if (leftRelease)
        {
            // Clearing the last painted tile lets the next press paint again, even on the same
            // tile.
            _isPainting = false;
            _lastPaintTileX = int.MinValue;
            _lastPaintTileY = int.MinValue;
        }

        // Handle UI button clicks
        if (leftClick)
        {
            // Tileset browser
            if (_prevTilesetBtn.Contains(mousePos))
            {
                // The index stops at the first tileset, but the tile ID and scroll reset even when
                // the index did not move.
                if (_selectedTilesetIndex > 0) _selectedTilesetIndex--;
                _selectedTileId = 0;
                _tilePreviewScroll = 0;
            }
            else if (_nextTilesetBtn.Contains(mousePos))
            {
                if (_selectedTilesetIndex < _tilesetIds.Count - 1) _selectedTilesetIndex++;
                _selectedTileId = 0;
                _tilePreviewScroll = 0;
            }
            // Brush size
            else if (_brushMinusBtn.Contains(mousePos)) { _brushSize = Math.Max(1, _brushSize - 1); }
            else if (_brushPlusBtn.Contains(mousePos)) { _brushSize = Math.Min(10, _brushSize + 1); }
            // Rotation
            else if (_rotMinusBtn.Contains(mousePos)) { _rotation = (byte)((_rotation + 3) % 4); }
            else if (_rotPlusBtn.Contains(mousePos)) { _rotation = (byte)((_rotation + 1) % 4); }
            // Flip
            else if (_flipHBtn.Contains(mousePos)) { _flipH = !_flipH; }
            else if (_flipVBtn.Contains(mousePos)) { _flipV = !_flipV; }
        }

        // Tile preview grid hover + selection
        if (_tileGridRect.Width > 0 && _tileGridRect.Contains(mousePos))
        {
            // Turns the mouse position into a palette slot. Local (100, 60) with scroll 2 gives
            // column 2 and row 3, so the slot is 3 * 5 + 2 = 17.
            int localX = mousePos.X - _tileGridRect.X;
            int localY = mousePos.Y - _tileGridRect.Y;
            int col = localX / TilePreviewSize;
            int row = localY / TilePreviewSize + _tilePreviewScroll;
            if (col < TileGridColumns)
            {
                var ids = GetTileIds(_selectedTilesetIndex);
                int idx = row * TileGridColumns + col;
                // Slots past the end of the ID list count as hovering nothing (-1), so clicking
                // them changes nothing.
                _hoveredTileId = idx < ids.Count ? ids[idx] : -1;

                if (leftClick && _hoveredTileId >= 0)
                    _selectedTileId = _hoveredTileId;
            }
            else
            {
                _hoveredTileId = -1;
            }
        }
        else
        {
            _hoveredTileId = -1;
        }

        // Keyboard shortcuts
        bool rKeyPressed = keyState.IsKeyDown(Keys.R) && !_previousKeyState.IsKeyDown(Keys.R);
        bool hKeyPressed = keyState.IsKeyDown(Keys.H) && !_previousKeyState.IsKeyDown(Keys.H);
        bool vKeyPressed = keyState.IsKeyDown(Keys.V) && !_previousKeyState.IsKeyDown(Keys.V);

        // The R key only rotates forward; backward rotation needs the panel's minus button.
        if (rKeyPressed) _rotation = (byte)((_rotation + 1) % 4);
        if (hKeyPressed) _flipH = !_flipH;
        if (vKeyPressed) _flipV = !_flipV;

        // Scroll wheel: brush size when over map, tile list scroll when over preview grid
        int scrollDelta = (_previousMouseState.ScrollWheelValue - mouseState.ScrollWheelValue) / 120;
        // Subtracts current from previous, so scrolling down, where the wheel value falls, gives a
        // positive delta. Dividing by 120 counts whole notches and drops partial amounts.
        if (scrollDelta != 0)
        {
            if (_tileGridRect.Contains(mousePos))
            {
                // Over the palette the wheel scrolls rows; over the map it resizes the brush,
                // clamped to 1 through 10.
                _tilePreviewScroll = Math.Max(0, _tilePreviewScroll + scrollDelta);
            }
            else if (_hasHoveredWorldTile)
            {
                _brushSize = Math.Clamp(_brushSize + scrollDelta, 1, 10);
            }
        }

        // Saved last so that every edge check in this frame compared against the previous frame.
        _previousMouseState = mouseState;
        _previousKeyState = keyState;
    }

    // ---- Draw panel UI ----

    public void Draw(SpriteBatch spriteBatch, FontSystem fontSystem, Rectangle contentRect, Texture2D pixel)
    {
        var smallFont = fontSystem.GetFont(12);
        var tinyFont = fontSystem.GetFont(10);

        int y = contentRect.Y;
        int left = contentRect.X;
        int w = contentRect.Width;
        // Reads the mouse directly, only to colour buttons under the cursor.
        var mousePos = Mouse.GetState().Position;

        // === Tileset Browser ===
        smallFont.DrawText(spriteBatch, "Tileset:", new Vector2(left, y), LabelColor);

        int btnW2 = 22;
        // Right-aligns the two tileset buttons, with a 4 px gap between them.
        _prevTilesetBtn = new Rectangle(left + w - btnW2 * 2 - 4, y - 1, btnW2, BtnH);
        _nextTilesetBtn = new Rectangle(left + w - btnW2, y - 1, btnW2, BtnH);

        DrawButton(spriteBatch, pixel, smallFont, _prevTilesetBtn, "<", mousePos);
        DrawButton(spriteBatch, pixel, smallFont, _nextTilesetBtn, ">", mousePos);
        y += 22;

        // With no valid index it shows "(none)". The counter shows the index plus one, so an index
        // of -1 reads 0/0.
        string tilesetName = (_selectedTilesetIndex >= 0 && _selectedTilesetIndex < _tilesetIds.Count)
            ? _tilesetIds[_selectedTilesetIndex] : "(none)";
        // Names longer than 28 characters become their first 25 plus "...", which is 28 again.
        if (tilesetName.Length > 28) tilesetName = tilesetName[..25] + "...";
        tinyFont.DrawText(spriteBatch, $" {tilesetName} ({_selectedTilesetIndex + 1}/{_tilesetIds.Count})",
            new Vector2(left, y), ValueColor);
        y += 16;

        y += 4;

        // === Brush / Rotation / Flip controls ===
        int halfW = (w - 8) / 3;

        // Brush size
        smallFont.DrawText(spriteBatch, $"Brush: {_brushSize}", new Vector2(left, y), LabelColor);
        // halfW is a third of the width after 8 px of gaps; a 300 px panel gives 97 px for each of
        // the brush, rotation and flip columns.
        _brushMinusBtn = new Rectangle(left + halfW - btnW2 * 2 - 2, y - 1, btnW2, BtnH);
        _brushPlusBtn = new Rectangle(left + halfW - btnW2, y - 1, btnW2, BtnH);
        DrawButton(spriteBatch, pixel, smallFont, _brushMinusBtn, "-", mousePos);
        DrawButton(spriteBatch, pixel, smallFont, _brushPlusBtn, "+", mousePos);

        // Rotation
        int col2 = left + halfW + 4;
        smallFont.DrawText(spriteBatch, $"Rot:{_rotation * 90}", new Vector2(col2, y), LabelColor);
        _rotMinusBtn = new Rectangle(col2 + halfW - btnW2 * 2 - 2, y - 1, btnW2, BtnH);
        _rotPlusBtn = new Rectangle(col2 + halfW - btnW2, y - 1, btnW2, BtnH);
        DrawButton(spriteBatch, pixel, smallFont, _rotMinusBtn, "-", mousePos);
        DrawButton(spriteBatch, pixel, smallFont, _rotPlusBtn, "+", mousePos);

        // Flip toggles
        int col3 = left + halfW * 2 + 8;
        // The flip toggles are fixed at 28 px wide, 2 px apart, at the start of the third column.
        _flipHBtn = new Rectangle(col3, y - 1, 28, BtnH);
        _flipVBtn = new Rectangle(col3 + 30, y - 1, 28, BtnH);
        DrawToggle(spriteBatch, pixel, smallFont, _flipHBtn, "H", _flipH, mousePos);
        DrawToggle(spriteBatch, pixel, smallFont, _flipVBtn, "V", _flipV, mousePos);
        y += 26;

        // Hovered tile info
        if (_hasHoveredWorldTile)
        {
            tinyFont.DrawText(spriteBatch, $"Cursor: tile ({_hoveredWorldTileX}, {_hoveredWorldTileY})",
                new Vector2(left, y), new Color(130, 130, 150));
            y += 14;
        }

        smallFont.DrawText(spriteBatch, $"Selected: {_selectedTileId}", new Vector2(left, y), LabelColor);
        y += 18;

        // === Selected tile preview ===
        var (selTex, selSrc) = GetTileVisual(_selectedTilesetIndex, _selectedTileId);
        // Shows the selected tile large, with the current flips and rotation, so the user sees
        // what will be placed.
        if (selTex != null)
        {
            int previewSize = 64;
            var previewRect = new Rectangle(left, y, previewSize, previewSize);
            DrawRect(spriteBatch, pixel, previewRect, TileGridBg);

            var effects = SpriteEffects.None;
            if (_flipH) effects |= SpriteEffects.FlipHorizontally;
            if (_flipV) effects |= SpriteEffects.FlipVertically;
            float rotationRad = _rotation * MathF.PI / 2f;
            // Rotating about the tile's centre keeps it inside the box. The scale fits the longer
            // side into 64 px, so a 32x32 tile draws at scale 2.
            Vector2 origin = new Vector2(selSrc.Width / 2f, selSrc.Height / 2f);
            float scale = (float)previewSize / Math.Max(selSrc.Width, selSrc.Height);
            Vector2 drawPos = new Vector2(previewRect.X + previewSize / 2f, previewRect.Y + previewSize / 2f);

            spriteBatch.Draw(selTex, drawPos,
                new Rectangle(selSrc.X, selSrc.Y, selSrc.Width, selSrc.Height),
                Color.White, rotationRad, origin, scale, effects, 0f);

            DrawBorder(spriteBatch, pixel, previewRect, TileSelectedBorder, 2);
            y += previewSize + 6;
        }
        else
        {
            y += 4;
        }

        // === Tile preview palette ===
        smallFont.DrawText(spriteBatch, "Tile Palette:", new Vector2(left, y), LabelColor);
        y += 16;

        // Reserves BtnH below the palette for the hint line, yet always keeps at least one row
        // even when no space remains.
        int remainingHeight = contentRect.Bottom - y - BtnH;
        int gridRows = Math.Max(1, remainingHeight / TilePreviewSize);

        int gridW = TileGridColumns * TilePreviewSize;
        _tileGridRect = new Rectangle(left, y, gridW, gridRows * TilePreviewSize);

        DrawRect(spriteBatch, pixel, _tileGridRect, TileGridBg);

        var tileIds = GetTileIds(_selectedTilesetIndex);

        for (int row = 0; row < gridRows; row++)
        {
            for (int col = 0; col < TileGridColumns; col++)
            {
                // Adds the scroll to the row before mapping to a list index. Once the list runs
                // out, break ends the row, and every later row breaks at its first column.
                int idx = (_tilePreviewScroll + row) * TileGridColumns + col;
                if (idx >= tileIds.Count) break;

                int tileId = tileIds[idx];
                var cellRect = new Rectangle(
                    _tileGridRect.X + col * TilePreviewSize,
                    _tileGridRect.Y + row * TilePreviewSize,
                    TilePreviewSize, TilePreviewSize);

                var (tileTex, tileSrc) = GetTileVisual(_selectedTilesetIndex, tileId);
                if (tileTex != null)
                {
                    // Fits the longer side into 46 px, leaving a 1 px margin, while keeping the
                    // aspect of non-square tiles.
                    float scale = (float)(TilePreviewSize - 2) / Math.Max(tileSrc.Width, tileSrc.Height);
                    var drawRect = new Rectangle(
                        cellRect.X + 1, cellRect.Y + 1,
                        (int)(tileSrc.Width * scale), (int)(tileSrc.Height * scale));
                    spriteBatch.Draw(tileTex, drawRect,
                        new Rectangle(tileSrc.X, tileSrc.Y, tileSrc.Width, tileSrc.Height), Color.White);
                }
                else
                {
                    // Tiles without a texture show their ID centred on a dark cell.
                    DrawRect(spriteBatch, pixel, new Rectangle(cellRect.X + 1, cellRect.Y + 1,
                        TilePreviewSize - 2, TilePreviewSize - 2), new Color(40, 40, 55));
                    string tileText = tileId.ToString();
                    var textSize = tinyFont.MeasureString(tileText);
                    tinyFont.DrawText(spriteBatch, tileText,
                        new Vector2(cellRect.X + (TilePreviewSize - textSize.X) / 2,
                                   cellRect.Y + (TilePreviewSize - textSize.Y) / 2),
                        LabelColor);
                }

                // The selected border wins over the hover border when both apply to one cell.
                if (tileId == _selectedTileId)
                    DrawBorder(spriteBatch, pixel, cellRect, TileSelectedBorder, 2);
                else if (tileId == _hoveredTileId)
                    DrawBorder(spriteBatch, pixel, cellRect, TileHoveredBorder, 1);
            }
        }

        // Places the hint line under the grid, in the space reserved by BtnH.
        y = _tileGridRect.Bottom + 4;
        tinyFont.DrawText(spriteBatch, "R:Rot  H/V:Flip  Wheel:Brush",
            new Vector2(left, y), new Color(130, 130, 150));
    }

    // ---- World overlay ----

    public void DrawWorldOverlay(SpriteBatch spriteBatch, FontSystem fontSystem, MapRenderer mapRenderer, MapEditorRenderer editorRenderer)
    {
        // Draws nothing until Initialize has made the pixel and the mouse is over a valid tile.
        if (_pixel == null || !_hasHoveredWorldTile) return;
        var map = _mapLoader.CurrentMap;
        if (map == null) return;

        // Get tile grid origin and dimensions in world space
        GetTileOffset(out float offsetX, out float offsetY, out int tilePixelW, out int tilePixelH);

        // Draw brush preview (square area around the hovered tile)
        int brushRadius = _brushSize / 2;
        // Uses the same radius and loop bounds as PlaceTile and RemoveTile, so the preview matches
        // the cells that will change.
        for (int dy = -brushRadius; dy <= brushRadius; dy++)
        {
            for (int dx = -brushRadius; dx <= brushRadius; dx++)
            {
                int previewTileX = _hoveredWorldTileX + dx;
                int previewTileY = _hoveredWorldTileY + dy;

                if (previewTileX < 0 || previewTileX >= map.Tiles.Width ||
                    previewTileY < 0 || previewTileY >= map.Tiles.Height)
                    continue;

                // World-space corners of this tile
                Vector2 worldTL = new Vector2(previewTileX * tilePixelW + offsetX, previewTileY * tilePixelH + offsetY);
                Vector2 worldBR = new Vector2((previewTileX + 1) * tilePixelW + offsetX, (previewTileY + 1) * tilePixelH + offsetY);

                // Transform to screen space
                Vector2 screenTL = mapRenderer.WorldToScreenNative(worldTL);
                // Corners go through the renderer's native world-to-screen transform, and the cell
                // size is their difference, so camera zoom is reflected.
                Vector2 screenBR = mapRenderer.WorldToScreenNative(worldBR);

                int sw = (int)(screenBR.X - screenTL.X);
                int sh = (int)(screenBR.Y - screenTL.Y);

                var drawRect = new Rectangle((int)screenTL.X, (int)screenTL.Y, sw, sh);
                spriteBatch.Draw(_pixel, drawRect, GridHighlightColor);
                DrawBorder(spriteBatch, _pixel, drawRect, GridOutlineColor, 1);

                // Show tile preview for center cell only
                if (dx == 0 && dy == 0)
                {
                    // Only the centre cell shows a ghost of the selected tile, at alpha 120. It is
                    // stretched separately in x and y to fill the cell, then flipped and rotated
                    // about its centre.
                    var (texture, sourceRect) = GetTileVisual(_selectedTilesetIndex, _selectedTileId);
                    if (texture != null)
                    {
                        SpriteEffects effects = SpriteEffects.None;
                        if (_flipH) effects |= SpriteEffects.FlipHorizontally;
                        if (_flipV) effects |= SpriteEffects.FlipVertically;
                        float rotationRad = _rotation * MathF.PI / 2f;

                        Vector2 origin = new Vector2(sourceRect.Width / 2f, sourceRect.Height / 2f);
                        float drawScaleX = (float)sw / sourceRect.Width;
                        float drawScaleY = (float)sh / sourceRect.Height;
                        Vector2 drawPos = new Vector2(drawRect.X + sw / 2f, drawRect.Y + sh / 2f);

                        spriteBatch.Draw(texture, drawPos,
                            new Rectangle(sourceRect.X, sourceRect.Y, sourceRect.Width, sourceRect.Height),
                            new Color(255, 255, 255, 120), rotationRad, origin,
                            new Vector2(drawScaleX, drawScaleY), effects, 0f);
                    }
                }
            }
        }
    }

    // ---- Map click handling ----

    public void OnMapClick(int entityX, int entityY, ToolType tool)
    {
        // Ignores the entity coordinates and acts on the tile hovered in the last Update.
        if (!_hasHoveredWorldTile) return;

        switch (tool)
        {
            case ToolType.Add:
                PlaceTile(_hoveredWorldTileX, _hoveredWorldTileY);
                break;
            case ToolType.Remove:
                RemoveTile(_hoveredWorldTileX, _hoveredWorldTileY);
                break;
            case ToolType.Select:
                SelectTile(_hoveredWorldTileX, _hoveredWorldTileY);
                break;
        }
    }

    /// <summary>
    /// A right click works as an eyedropper, whatever tool is active.
    /// </summary>
    public void OnMapRightClick(int entityX, int entityY)
    {
        if (_hasHoveredWorldTile)
            SelectTile(_hoveredWorldTileX, _hoveredWorldTileY);
    }

    // ---- Tile operations ----

    private void PlaceTile(int tileX, int tileY)
    {
        var map = _mapLoader.CurrentMap;
        // Does nothing without a valid selected tileset, so a -1 index never reaches the ushort
        // cast.
        if (map == null || _selectedTilesetIndex < 0 || _selectedTilesetIndex >= map.Tilesets.Count)
            return;

        // A brush of size n covers a square of side 2 * (n / 2) + 1, centred on the clicked tile,
        // with out-of-grid cells skipped.
        int brushRadius = _brushSize / 2;
        bool tilesChanged = false;

        for (int dy = -brushRadius; dy <= brushRadius; dy++)
        {
            for (int dx = -brushRadius; dx <= brushRadius; dx++)
            {
                int px = tileX + dx;
                int py = tileY + dy;

                if (px < 0 || px >= map.Tiles.Width || py < 0 || py >= map.Tiles.Height)
                    continue;

                // Every cell in the brush gets the same tileset, tile, rotation and flips.
                var cell = new TileCell
                {
                    TilesetIndex = (ushort)_selectedTilesetIndex,
                    TileId = (ushort)_selectedTileId,
                    Rotation = _rotation,
                    FlipHorizontal = _flipH,
                    FlipVertical = _flipV
                };

                map.Tiles.SetCell(px, py, cell);
                tilesChanged = true;
            }
        }

        // The renderer's precomputed tiles are rebuilt only when at least one cell was written; a
        // brush entirely off the grid leaves them alone.
        if (tilesChanged)
            _mapRenderer.InvalidatePrecomputedTiles();
    }

    private void RemoveTile(int tileX, int tileY)
    {
        // Erasing works with no selected tileset, since it does not use the selection.
        var map = _mapLoader.CurrentMap;
        if (map == null) return;

        int brushRadius = _brushSize / 2;
        bool tilesChanged = false;

        for (int dy = -brushRadius; dy <= brushRadius; dy++)
        {
            for (int dx = -brushRadius; dx <= brushRadius; dx++)
            {
                int px = tileX + dx;
                int py = tileY + dy;

                if (px < 0 || px >= map.Tiles.Width || py < 0 || py >= map.Tiles.Height)
                    continue;

                // Writes tileset index 0 and tile ID 0 with the other fields left at their
                // defaults, which clears any rotation or flips.
                var emptyCell = new TileCell
                {
                    TilesetIndex = 0,
                    TileId = 0
                };

                map.Tiles.SetCell(px, py, emptyCell);
                tilesChanged = true;
            }
        }

        if (tilesChanged)
            _mapRenderer.InvalidatePrecomputedTiles();
    }

    /// <summary>
    /// Copies the tile, tileset, rotation and flips of a map cell into the current selection.
    /// </summary>
    private void SelectTile(int tileX, int tileY)
    {
        var map = _mapLoader.CurrentMap;
        if (map == null) return;

        if (tileX < 0 || tileX >= map.Tiles.Width || tileY < 0 || tileY >= map.Tiles.Height)
            return;

        var cell = map.Tiles.GetCell(tileX, tileY);
        _selectedTilesetIndex = cell.TilesetIndex;
        _selectedTileId = cell.TileId;
        _rotation = cell.Rotation;
        _flipH = cell.FlipHorizontal;
        _flipV = cell.FlipVertical;

        // Auto-scroll the tile preview palette to show the selected tile
        var tileIds = GetTileIds(_selectedTilesetIndex);
        // When the picked tile is outside the visible rows, the palette scrolls to centre it.
        // Index 37 is row 7; with 4 visible rows and scroll 0, the scroll becomes 7 - 2 = 5,
        // showing rows 5 to 8.
        int selectedIndex = tileIds.IndexOf(_selectedTileId);
        if (selectedIndex >= 0)
        {
            int selectedRow = selectedIndex / TileGridColumns;
            int gridRows = Math.Max(1, _tileGridRect.Height / TilePreviewSize);
            if (selectedRow < _tilePreviewScroll || selectedRow >= _tilePreviewScroll + gridRows)
                _tilePreviewScroll = Math.Max(0, selectedRow - gridRows / 2);
        }

        DebugConsole.Instance.Log($"Picked tile {_selectedTileId} from tileset {_selectedTilesetIndex} at ({tileX},{tileY})");
    }

    // ---- Drawing helpers ----

    private void DrawRect(SpriteBatch sb, Texture2D px, Rectangle r, Color c)
        => sb.Draw(px, r, c);

    /// <summary>
    /// Draws four strips of thickness t along the inside edges of the rectangle, so the border
    /// never extends past r.
    /// </summary>
    private void DrawBorder(SpriteBatch sb, Texture2D px, Rectangle r, Color c, int t)
    {
        sb.Draw(px, new Rectangle(r.X, r.Y, r.Width, t), c);
        sb.Draw(px, new Rectangle(r.X, r.Bottom - t, r.Width, t), c);
        sb.Draw(px, new Rectangle(r.X, r.Y, t, r.Height), c);
        sb.Draw(px, new Rectangle(r.Right - t, r.Y, t, r.Height), c);
    }

    /// <summary>
    /// Draws a button with a lighter background under the cursor and its label centred from the
    /// measured text size.
    /// </summary>
    private void DrawButton(SpriteBatch sb, Texture2D px, SpriteFontBase font, Rectangle r, string text, Point mousePos)
    {
        var bg = r.Contains(mousePos) ? ButtonHoverBg : ButtonBg;
        DrawRect(sb, px, r, bg);
        DrawBorder(sb, px, r, new Color(80, 80, 100), 1);
        var textSize = font.MeasureString(text);
        font.DrawText(sb, text, new Vector2(r.X + (r.Width - textSize.X) / 2, r.Y + (r.Height - textSize.Y) / 2), LabelColor);
    }

    private void DrawToggle(SpriteBatch sb, Texture2D px, SpriteFontBase font, Rectangle r, string text, bool active, Point mousePos)
    {
        // An active toggle keeps its highlight colour regardless of hover, and its label turns
        // white.
        var bg = active ? new Color(70, 100, 140) : (r.Contains(mousePos) ? ButtonHoverBg : ButtonBg);
        DrawRect(sb, px, r, bg);
        DrawBorder(sb, px, r, active ? new Color(100, 140, 200) : new Color(80, 80, 100), 1);
        var textSize = font.MeasureString(text);
        font.DrawText(sb, text, new Vector2(r.X + (r.Width - textSize.X) / 2, r.Y + (r.Height - textSize.Y) / 2),
            active ? Color.White : LabelColor);
    }

    public void Dispose()
    {
        // Releases the overlay pixel if Initialize created it; the pixel texture passed to Draw is
        // not disposed here.
        _pixel?.Dispose();
    }
}
