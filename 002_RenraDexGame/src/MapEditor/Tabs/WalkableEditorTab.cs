/*
 * Provides the map editor's "Walkable" tab, which paints cells of the current map's walkable layer
 * as walkable or blocked and sets a floor type on each painted cell. Each frame, Update reads
 * mouse and keyboard state to paint cells, drive the transparency slider, toggle the overlay,
 * choose a floor type and change the brush size. Draw then lays out the side panel and records the
 * floor-type button rectangles that the next Update hit-tests against. DrawWorldOverlay works out
 * which cells the viewport covers and hands that area to the editor renderer. All edits go through
 * SetWalkable, which reads each cell, sets its access flag and floor type, and writes it back.
 */
using System;
using RenraDex.Game.Maps;
using RenraDex.Game.UI;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.MapEditor.Tabs;

/// <summary>
/// Editor tab for painting walkable/blocked cells into the current map's walkable layer, with floor
/// type and brush size applied to every painted cell; a painted cell keeps its altitude.
/// </summary>
public class WalkableEditorTab : IEditorTab, IDisposable
{
    /// <summary>
    /// Label shown for this tab in the editor.
    /// </summary>
    public string TabName => "Walkable";
    
    /// <summary>
    /// Source of the map being edited; every method reads CurrentMap again and does nothing when it
    /// is null.
    /// </summary>
    private readonly MapLoader _mapLoader;
    private readonly MapRenderer _mapRenderer;
    
    /// <summary>
    /// One-pixel texture created in Initialize and released in Dispose; Draw uses the pixel texture
    /// passed in by the caller.
    /// </summary>
    private Texture2D? _pixel;
    private bool _showOverlay = true;
    /// <summary>
    /// Brush side length, kept between 1 and 5 by the +/- key handling in Update.
    /// </summary>
    private int _brushSize = 1;
    /// <summary>
    /// Overlay opacity from 0 to 1, set by the slider and exposed through OverlayTransparency.
    /// </summary>
    private float _overlayTransparency = 0.5f;
    /// <summary>
    /// True on frames where the left button is held over a map cell; Update then paints at the
    /// hovered cell.
    /// </summary>
    private bool _paintMode = false;
    /// <summary>
    /// Index into the nine floor-type buttons; stored as the FloorType of every painted cell.
    /// </summary>
    private int _selectedFloorType = 0;
    private short _paintAltitude = 0;
    /// <summary>
    /// Floor-type button under the mouse, or -1 when there is none; Draw uses it for the hover
    /// colour.
    /// </summary>
    private int _hoveredFloorType = -1;
    
    // Overlay rendering settings
    private const int OverlayRadius = 15;
    
    // UI element rects
    private Rectangle _overlayToggleRect;
    private Rectangle _transparencySliderRect;
    private Rectangle _brushSizeRect;
    /// <summary>
    /// Nine button rectangles filled in by Draw. Until the first Draw they are empty, so the hit
    /// tests in Update match nothing.
    /// </summary>
    private Rectangle[] _floorTypeRects = new Rectangle[9];
    /// <summary>
    /// Stays true while the button is held after a press on the slider, so dragging keeps working
    /// when the mouse leaves the bar.
    /// </summary>
    private bool _isDraggingSlider = false;
    /// <summary>
    /// Previous frames' input, used to catch the first frame of a press instead of every frame it
    /// is held.
    /// </summary>
    private MouseState _previousMouseState;
    private KeyboardState _previousKeyState;
    
    public bool ShowOverlay => _showOverlay;
    public float OverlayTransparency => _overlayTransparency;
    
    public WalkableEditorTab(MapLoader mapLoader, MapRenderer mapRenderer)
    {
        _mapLoader = mapLoader;
        _mapRenderer = mapRenderer;
    }
    
    public void Initialize(GraphicsDevice graphicsDevice)
    {
        _pixel = new Texture2D(graphicsDevice, 1, 1);
        _pixel.SetData(new[] { Color.White });
    }
    
    // Colors
    private static readonly Color LabelColor = new Color(200, 200, 210);
    private static readonly Color ValueColor = new Color(150, 200, 255);
    private static readonly Color ButtonBg = new Color(45, 45, 65);
    private static readonly Color ButtonHoverBg = new Color(60, 70, 95);
    private static readonly Color ButtonActiveBg = new Color(70, 100, 140);
    
    public void RefreshData()
    {
        // No data refresh needed - walkable data is read from MapLoader.CurrentMap directly
    }
    
    /// <summary>
    /// Runs once per frame. The toggle and slider rectangles are rebuilt here with the same offsets
    /// Draw uses: the slider sits 46 pixels below the toggle, which is 28 for the toggle row plus
    /// 18 for the transparency label.
    /// </summary>
    public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState,
        ToolType tool, int hoveredEntityX, int hoveredEntityY, bool hasHoveredPosition,
        Rectangle contentRect)
    {
        Point mousePos = new Point(mouseState.X, mouseState.Y);
        int y = contentRect.Y;
        
        // Check UI interactions
        _overlayToggleRect = new Rectangle(contentRect.X, y, contentRect.Width, 24);
        y += 46;
        _transparencySliderRect = new Rectangle(contentRect.X, y, contentRect.Width, 16);
        
        // Handle painting
        _paintMode = mouseState.LeftButton == ButtonState.Pressed && hasHoveredPosition;

        // Painting happens every frame the button is held, so dragging across the map paints a
        // continuous stroke. Tools other than Add and Remove do not paint here.
        if (_paintMode && tool == ToolType.Add)
        {
            SetWalkable(hoveredEntityX, hoveredEntityY, true);
        }
        else if (_paintMode && tool == ToolType.Remove)
        {
            SetWalkable(hoveredEntityX, hoveredEntityY, false);
        }
        
        // Check floor type hover
        _hoveredFloorType = -1;
        for (int i = 0; i < _floorTypeRects.Length; i++)
        {
            if (_floorTypeRects[i].Contains(mousePos))
            {
                _hoveredFloorType = i;
                break;
            }
        }
        
        // Handle slider dragging
        if (mouseState.LeftButton == ButtonState.Pressed)
        {
            // Maps the mouse X position across the bar to a 0 to 1 value. For example, on a
            // 200-pixel bar with the mouse 50 pixels in, the value is 0.25. Positions outside the
            // bar are clamped.
            if (_transparencySliderRect.Contains(mousePos) || _isDraggingSlider)
            {
                _isDraggingSlider = true;
                float sliderPos = mousePos.X - _transparencySliderRect.X;
                _overlayTransparency = Math.Clamp(sliderPos / _transparencySliderRect.Width, 0f, 1f);
            }
        }
        else
        {
            _isDraggingSlider = false;
        }
        
        // Handle toggle overlay click
        if (mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
        {
            // Handled only on the frame the button goes down, so a held click flips the overlay
            // once rather than every frame.
            if (_overlayToggleRect.Contains(mousePos))
            {
                _showOverlay = !_showOverlay;
            }
            for (int i = 0; i < _floorTypeRects.Length; i++)
            {
                if (_floorTypeRects[i].Contains(mousePos))
                {
                    _selectedFloorType = i;
                }
            }
        }
        // Stored after every mouse check that reads the previous state, so those checks compare
        // against the last frame.
        _previousMouseState = mouseState;
        
        // Brush size with +/- keys
        if (IsNewKeyPress(keyState, Keys.OemPlus) || IsNewKeyPress(keyState, Keys.Add))
            _brushSize = Math.Min(_brushSize + 1, 5);
        // The main-keyboard keys and the numeric-keypad keys both change the size. Each press
        // moves it one step within 1 to 5.
        if (IsNewKeyPress(keyState, Keys.OemMinus) || IsNewKeyPress(keyState, Keys.Subtract))
            _brushSize = Math.Max(_brushSize - 1, 1);
        _previousKeyState = keyState;
    }
    
    /// <summary>
    /// Detects a key that is down now but was up in the state saved at the end of the last Update.
    /// </summary>
    private bool IsNewKeyPress(KeyboardState keyState, Keys key)
    {
        return keyState.IsKeyDown(key) && !_previousKeyState.IsKeyDown(key);
    }
    
    /// <summary>
    /// Draws the panel from top to bottom. It also rebuilds the toggle, slider and floor-type
    /// rectangles, and the next Update hit-tests against those.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, FontSystem fontSystem, Rectangle contentRect, Texture2D pixel)
    {
        var font = fontSystem.GetFont(12f);
        var smallFont = fontSystem.GetFont(11f);
        
        int y = contentRect.Y;
        int x = contentRect.X;
        int width = contentRect.Width;
        
        // ========== SECTION 1: OVERLAY TOGGLE ==========
        _overlayToggleRect = new Rectangle(x, y, width, 24);
        DrawRect(spriteBatch, pixel, _overlayToggleRect, _showOverlay ? ButtonActiveBg : ButtonBg);
        string toggleText = _showOverlay ? "[x] Show Walkable Overlay" : "[ ] Show Walkable Overlay";
        font.DrawText(spriteBatch, toggleText, new Vector2(x + 8, y + 4), LabelColor);
        y += 28;
        
        // ========== SECTION 2: TRANSPARENCY SLIDER ==========
        font.DrawText(spriteBatch, $"Transparency: {(int)(_overlayTransparency * 100)}%", 
            new Vector2(x, y), LabelColor);
        y += 18;
        
        _transparencySliderRect = new Rectangle(x, y, width, 16);
        DrawRect(spriteBatch, pixel, _transparencySliderRect, new Color(30, 30, 40));
        
        // The fill width and handle follow the stored value. At 0.5 on a 200-pixel bar, the fill
        // is 100 pixels and the 6-pixel handle is centred on it, starting at x + 97.
        int sliderFill = (int)(_transparencySliderRect.Width * _overlayTransparency);
        DrawRect(spriteBatch, pixel, new Rectangle(x, y, sliderFill, 16), new Color(80, 120, 180));
        
        // Slider handle
        int handleX = x + sliderFill - 3;
        DrawRect(spriteBatch, pixel, new Rectangle(handleX, y - 2, 6, 20), Color.White);
        y += 24;
        
        // ========== SECTION 3: BRUSH SIZE ==========
        font.DrawText(spriteBatch, $"Brush Size: {_brushSize}  (+/- to change)", new Vector2(x, y), LabelColor);
        y += 24;
        
        // ========== SECTION 4: ALTITUDE DISPLAY ==========
        font.DrawText(spriteBatch, $"Altitude: {_paintAltitude}", new Vector2(x, y), LabelColor);
        y += 30;
        
        // ========== SECTION 6: FLOOR TYPE PICKER ==========
        font.DrawText(spriteBatch, "Floor Type:", new Vector2(x, y), LabelColor);
        y += 20;
        
        string[] floorTypeNames = { "Normal", "Water", "Lava", "Ice", "Sand", "Grass", "Stone", "Wood", "Metal" };
        // Three columns with 5-pixel gaps share the width minus 10. For example, a 310-pixel panel
        // gives 100-pixel buttons at offsets 0, 105 and 210, and the rows are 26 pixels apart.
        int floorCellWidth = (width - 10) / 3;
        int floorCellHeight = 22;
        
        for (int i = 0; i < 9; i++)
        {
            int col = i % 3;
            int row = i / 3;
            _floorTypeRects[i] = new Rectangle(
                x + col * (floorCellWidth + 5),
                y + row * (floorCellHeight + 4),
                floorCellWidth,
                floorCellHeight
            );
            
            Color bgColor = ButtonBg;
            if (_selectedFloorType == i)
                bgColor = ButtonActiveBg;
            else if (_hoveredFloorType == i)
                bgColor = ButtonHoverBg;
                
            DrawRect(spriteBatch, pixel, _floorTypeRects[i], bgColor);
            
            Vector2 nameSize = smallFont.MeasureString(floorTypeNames[i]);
            smallFont.DrawText(spriteBatch, floorTypeNames[i],
                new Vector2(_floorTypeRects[i].X + (_floorTypeRects[i].Width - nameSize.X) / 2f,
                           _floorTypeRects[i].Y + (_floorTypeRects[i].Height - nameSize.Y) / 2f),
                _selectedFloorType == i ? ValueColor : LabelColor);
        }
        
        // Moves past the three button rows (3 × 26 = 78) plus a 15-pixel margin.
        y += 3 * (floorCellHeight + 4) + 15;
        
        // ========== SECTION 7: INSTRUCTIONS ==========
        font.DrawText(spriteBatch, "Left click: Make walkable", new Vector2(x, y), LabelColor);
        y += 18;
        font.DrawText(spriteBatch, "Right click: Make blocked", new Vector2(x, y), LabelColor);
        y += 18;
        font.DrawText(spriteBatch, "Hold to paint continuously", new Vector2(x, y), new Color(150, 150, 160));
        
        // ========== SECTION 5: STATUS ==========
        var map = _mapLoader.CurrentMap;
        if (map != null)
        {
            // Pinned 40 pixels above the bottom of the content area, whatever the y position
            // reached by the sections above.
            y = contentRect.Bottom - 40;
            font.DrawText(spriteBatch, $"Walkable Layer: {map.Walkable.Width}x{map.Walkable.Height}", 
                new Vector2(x, y), new Color(120, 120, 140));
        }
    }
    
    /// <summary>
    /// Returns early when the overlay is hidden or no map is loaded. Otherwise it passes the
    /// renderer a centre cell and a radius that cover the visible map.
    /// </summary>
    public void DrawWorldOverlay(SpriteBatch spriteBatch, FontSystem fontSystem, MapRenderer mapRenderer, MapEditorRenderer editorRenderer)
    {
        if (!_showOverlay) return;

        var map = _mapLoader.CurrentMap;
        if (map == null) return;

        // Calculate visible entity range based on the viewport corners
        var viewport = spriteBatch.GraphicsDevice.Viewport;
        // Converts all four screen corners to cells and takes the minimum and maximum over them,
        // so the bounds cover the view whatever the orientation of the screen-to-cell projection.
        // The bounds are then padded by 2 cells.
        var (minCellX, minCellY) = mapRenderer.ScreenToEntity(new Vector2(0, 0));
        var (maxCellX, maxCellY) = mapRenderer.ScreenToEntity(new Vector2(viewport.Width, 0));
        var (minCellX2, minCellY2) = mapRenderer.ScreenToEntity(new Vector2(0, viewport.Height));
        var (maxCellX2, maxCellY2) = mapRenderer.ScreenToEntity(new Vector2(viewport.Width, viewport.Height));
        
        int minX = Math.Min(Math.Min(minCellX, maxCellX), Math.Min(minCellX2, maxCellX2)) - 2;
        int maxX = Math.Max(Math.Max(minCellX, maxCellX), Math.Max(minCellX2, maxCellX2)) + 2;
        int minY = Math.Min(Math.Min(minCellY, maxCellY), Math.Min(minCellY2, maxCellY2)) - 2;
        int maxY = Math.Max(Math.Max(minCellY, maxCellY), Math.Max(minCellY2, maxCellY2)) + 2;

        // Clamp to map bounds
        minX = Math.Max(0, minX);
        minY = Math.Max(0, minY);
        maxX = Math.Min(map.Walkable.Width - 1, maxX);
        maxY = Math.Min(map.Walkable.Height - 1, maxY);
        
        // Use viewport-aware radius (larger of width/height extent)
        int centerX = (minX + maxX) / 2;
        int centerY = (minY + maxY) / 2;
        int radius = Math.Max(maxX - centerX, maxY - centerY);

        // Draw walkable cell overlay - pass viewport bounds
        editorRenderer.DrawWalkableOverlay(spriteBatch, mapRenderer,
            map.Walkable, centerX, centerY, radius);
    }
    
    /// <summary>
    /// A single click with Add or Remove paints like a held drag, and Select logs the cell. Other
    /// tools do nothing.
    /// </summary>
    public void OnMapClick(int entityX, int entityY, ToolType tool)
    {
        switch (tool)
        {
            case ToolType.Add:
                SetWalkable(entityX, entityY, true);
                break;
            case ToolType.Remove:
                SetWalkable(entityX, entityY, false);
                break;
            case ToolType.Select:
                // Show cell info
                ShowCellInfo(entityX, entityY);
                break;
        }
    }
    
    /// <summary>
    /// A right-click always blocks, whatever tool is selected.
    /// </summary>
    public void OnMapRightClick(int entityX, int entityY)
    {
        SetWalkable(entityX, entityY, false);
    }
    
    /// <summary>
    /// Paints a square centred on the given cell. The half-width is the brush size divided by 2 in
    /// integer maths, so sizes 1, 2/3 and 4/5 cover 1×1, 3×3 and 5×5 cells. Cells outside the layer
    /// are skipped.
    /// </summary>
    private void SetWalkable(int centerX, int centerY, bool walkable)
    {
        var map = _mapLoader.CurrentMap;
        if (map == null) return;
        
        int halfBrush = _brushSize / 2;
        
        for (int dy = -halfBrush; dy <= halfBrush; dy++)
        {
            for (int dx = -halfBrush; dx <= halfBrush; dx++)
            {
                int cellX = centerX + dx;
                int cellY = centerY + dy;
                
                if (cellX < 0 || cellX >= map.Walkable.Width || 
                    cellY < 0 || cellY >= map.Walkable.Height)
                    continue;
                
                // Each cell is read, its access flag and floor type are changed, and it is written
                // back through SetCell. Altitude and any other fields keep the values they had.
                var cell = map.Walkable.GetCell(cellX, cellY);
                cell.NoAccess = !walkable;
                cell.FloorType = (short)_selectedFloorType;
                map.Walkable.SetCell(cellX, cellY, cell);
            }
        }
    }
    
    /// <summary>
    /// Writes the cell's access state, floor name and altitude to the debug console.
    /// </summary>
    private void ShowCellInfo(int entityX, int entityY)
    {
        var map = _mapLoader.CurrentMap;
        if (map == null) return;
        
        var cell = map.Walkable.GetCell(entityX, entityY);
        string walkableStatus = cell.NoAccess ? "Blocked" : "Walkable";
        
        string[] floorTypeNames = { "Normal", "Water", "Lava", "Ice", "Sand", "Grass", "Stone", "Wood", "Metal" };
        // A floor value outside the nine named types is shown as Unknown(n) instead of causing an
        // index error.
        string floorTypeName = cell.FloorType >= 0 && cell.FloorType < floorTypeNames.Length 
            ? floorTypeNames[cell.FloorType] 
            : $"Unknown({cell.FloorType})";
        
        DebugConsole.Instance.Log($"Cell ({entityX}, {entityY}): {walkableStatus}, Floor: {floorTypeName}, Alt: {cell.Altitude}");
    }
    
    private void DrawRect(SpriteBatch spriteBatch, Texture2D pixel, Rectangle rect, Color color)
    {
        spriteBatch.Draw(pixel, rect, color);
    }
    
    public void Dispose()
    {
        // The null check allows Dispose to be called when Initialize never created the texture.
        _pixel?.Dispose();
    }
}
