/*
 * Shows a draggable window that lists .glb animation files found under the modern animations
 * content folders and plays the clicked one on a target NPC mesh. Toggle scans the disk once, and
 * ApplyFilter then builds the visible list from that scan, the chosen folder and the typed text.
 * Update runs each frame: it handles dragging, closing, typed filter keys, folder buttons,
 * scrolling, hover and clicks by comparing the current input with the previous frame's input. Draw
 * paints the same layout from the shared state, and ApplyAnimation tries the mesh's animation
 * controller before falling back to loading the file directly.
 */
using RenraDex.Core;
using RenraDex.Game;
using RenraDex.Game.Rendering;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI;

/// <summary>
/// Animation Browser for Modern Models. Shows results, logs to file.
/// </summary>
public class ModernAnimationBrowser : IUiSurface
{
    private const int WindowWidth = 360;
    private const int TitleBarHeight = 36;
    private const int SearchBarHeight = 32;
    private const int FilterBarHeight = 28;
    private const int BorderWidth = 2;
    private static readonly int ListStartY = 100;
    private const int RowHeight = 24;
    private const int RowPadding = 1;
    private const int VisibleRows = 18;
    /// <summary>
    /// 18 rows of 25 pixels give a 450-pixel list, so WindowHeight comes to 100 + 450 + 30 = 580.
    /// </summary>
    private static readonly int ListHeight = VisibleRows * (RowHeight + RowPadding);
    private static readonly int WindowHeight = ListStartY + ListHeight + 30;
    private const int ListPadX = 8;
    private const int FooterHeight = 30;

    private bool _isVisible;
    private Vector2 _position;
    private bool _isDragging;
    private Vector2 _dragOffset;
    private MouseState _previousMouseState;
    private KeyboardState _previousKeyState;
    /// <summary>
    /// Index in _filteredAnims of the top visible row, kept between 0 and Count - VisibleRows (or 0
    /// when the list fits).
    /// </summary>
    private int _scrollOffset;
    /// <summary>
    /// Absolute index into _filteredAnims, scroll offset already added; -1 means no row is under
    /// the mouse.
    /// </summary>
    private int _hoveredRow = -1;
    private string _filterText = "";
    private string _currentFolder = "all"; // "all", "male", "female" or "unknown"
    private int _targetNpcMesh;
    private bool _scanned;
    private bool _closeButtonHovered;
    private string _lastAppliedName = "";

    private record AnimEntry(string Name, string FilePath, string Folder);
    private List<AnimEntry> _allAnims = new();
    private List<AnimEntry> _filteredAnims = new();

    private readonly GraphicsDevice _graphicsDevice;
    private readonly CharacterModelManager _characterModelManager;

    public bool IsVisible => _isVisible;

    public ModernAnimationBrowser(GraphicsDevice gd, CharacterModelManager manager)
    {
        _graphicsDevice = gd;
        _characterModelManager = manager;
        _position = new Vector2(10, 100);
    }

    /// <summary>
    /// Flips visibility but stores the mesh id on every call, including the one that hides the
    /// window. The disk scan runs only on the first opening; later openings reuse _allAnims.
    /// </summary>
    public void Toggle(int targetNpcMesh)
    {
        _isVisible = !_isVisible;
        _targetNpcMesh = targetNpcMesh;
        if (_isVisible && !_scanned)
        {
            ScanAnimations();
            ApplyFilter();
        }
    }
    public void Hide() => _isVisible = false;
    public void Close() => _isVisible = false;
    public bool IsMouseOver(int mouseX, int mouseY)
    {
        if (!_isVisible) return false;
        var bounds = new Rectangle((int)_position.X, (int)_position.Y, WindowWidth, WindowHeight);
        return bounds.Contains(mouseX, mouseY);
    }

    /// <summary>
    /// Rebuilds _allAnims from the three subfolders in the order male, female, unknown, with files
    /// sorted by path inside each one. A missing folder is skipped, so an empty or absent content
    /// tree gives an empty list.
    /// </summary>
    private void ScanAnimations()
    {
        _allAnims.Clear();
        string animsRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "models", "modern", "animations");

        string[] folders = new[] { "male", "female", "unknown" };
        foreach (var folder in folders)
        {
            string dir = Path.Combine(animsRoot, folder);
            if (!Directory.Exists(dir)) continue;

            foreach (var file in Directory.GetFiles(dir, "*.glb").OrderBy(f => f))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                _allAnims.Add(new AnimEntry(name, file, folder));
            }
        }
        _scanned = true;
        LogFile.Write($"[ANIM-BROWSER] Scanned {_allAnims.Count} modern animations");
    }

    /// <summary>
    /// Folder and text filters combine, so "male" plus "run" keeps only male entries whose name
    /// contains "run", ignoring case. The clamp keeps the scroll valid when the list shrinks: with
    /// 30 matches the top row can be at most 12, and with 18 or fewer it drops to 0.
    /// </summary>
    private void ApplyFilter()
    {
        IEnumerable<AnimEntry> filtered = _allAnims;

        if (_currentFolder != "all")
        {
            filtered = filtered.Where(a => a.Folder == _currentFolder);
        }

        if (!string.IsNullOrEmpty(_filterText))
        {
            filtered = filtered.Where(a => a.Name.Contains(_filterText, StringComparison.OrdinalIgnoreCase));
        }

        _filteredAnims = filtered.ToList();
        _scrollOffset = Math.Clamp(_scrollOffset, 0, Math.Max(0, _filteredAnims.Count - VisibleRows));
    }

    private void ApplyAnimation(AnimEntry entry)
    {
        // Use the short name (strip Anim_/MF_/MM_ prefix) for AnimController lookup
        string stateName = entry.Name;
        // Only the first matching prefix is removed, so "MF_Walk" becomes "Walk" while
        // "MF_Anim_Walk" becomes "Anim_Walk".
        if (stateName.StartsWith("Anim_", StringComparison.OrdinalIgnoreCase))
            stateName = stateName["Anim_".Length..];
        else if (stateName.StartsWith("MF_", StringComparison.OrdinalIgnoreCase))
            stateName = stateName["MF_".Length..];
        else if (stateName.StartsWith("MM_", StringComparison.OrdinalIgnoreCase))
            stateName = stateName["MM_".Length..];

        // Try AnimController first (manifest-based state change)
        var npcData = _characterModelManager.GetNpcModelData(_targetNpcMesh);
        // The controller path counts as success only when SetState returns true; a missing model,
        // missing controller or unknown state name all fall through to the direct load.
        if (npcData?.AnimController != null && npcData.AnimController.SetState(stateName))
        {
            _lastAppliedName = entry.Name + " (controller)";
            LogFile.Write($"[ANIM-BROWSER] Applied '{stateName}' via AnimController to mesh {_targetNpcMesh}");
            return;
        }

        // Fallback: direct file load with full name
        bool success = _characterModelManager.LoadTestAnimation(entry.FilePath, _targetNpcMesh);
        // A failed direct load only changes the footer text to "(failed)" and writes no log line.
        _lastAppliedName = success ? entry.Name + " (direct)" : "(failed)";
        if (success)
            LogFile.Write($"[ANIM-BROWSER] Applied '{entry.Name}' via direct load to mesh {_targetNpcMesh}");
    }

    public void Update(MouseState mouse, KeyboardState keyboard)
    {
        if (!_isVisible) return;

        int winX = (int)_position.X;
        int winY = (int)_position.Y;

        // Dragging
        if (mouse.LeftButton == ButtonState.Pressed)
        {
            // A drag starts only on the frame the button goes down and only inside the title bar
            // strip, so holding the button and sliding onto the bar does not grab the window.
            if (!_isDragging && _previousMouseState.LeftButton == ButtonState.Released)
            {
                if (mouse.X >= winX && mouse.X <= winX + WindowWidth &&
                    mouse.Y >= winY && mouse.Y <= winY + TitleBarHeight)
                {
                    _isDragging = true;
                    // Storing where inside the window the grab happened keeps that point under the
                    // cursor while the window moves.
                    _dragOffset = new Vector2(mouse.X - winX, mouse.Y - winY);
                }
            }
            if (_isDragging)
                _position = new Vector2(mouse.X - _dragOffset.X, mouse.Y - _dragOffset.Y);
        }
        else
        {
            _isDragging = false;
        }

        // Close button
        int closeButtonX = winX + WindowWidth - FilterBarHeight;
        int closeButtonY = winY + 8;
        _closeButtonHovered = mouse.X >= closeButtonX && mouse.X <= closeButtonX + 20 &&
                               mouse.Y >= closeButtonY && mouse.Y <= closeButtonY + 20;
        if (_closeButtonHovered && mouse.LeftButton == ButtonState.Pressed &&
            _previousMouseState.LeftButton == ButtonState.Released)
        {
            _isVisible = false;
            // Update does nothing while hidden, so the states saved here are what the first frame
            // after reopening compares against.
            _previousMouseState = mouse;
            _previousKeyState = keyboard;
            return;
        }

        // === KEYBOARD FILTER (A-Z) - PRIMARY INPUT ===
        foreach (var key in keyboard.GetPressedKeys())
        {
            // Keys act only on the frame they go down, so holding a key adds one character rather
            // than one per frame.
            if (!_previousKeyState.IsKeyDown(key))
            {
                if (key == Keys.Back)
                {
                    if (_filterText.Length > 0)
                    {
                        // Backspace does not reset the scroll; ApplyFilter clamps it instead, so
                        // the view stays near its place as the list grows.
                        _filterText = _filterText[..^1];
                        ApplyFilter();
                    }
                }
                else if (key >= Keys.A && key <= Keys.Z)
                {
                    _filterText += key.ToString().ToLowerInvariant();
                    ApplyFilter();
                    _scrollOffset = 0;
                }
                else if (key >= Keys.D0 && key <= Keys.D9)
                {
                    // D0 to D9 are consecutive enum values, so the distance from D0 gives the
                    // digit; D7 adds '7'.
                    _filterText += (char)('0' + (key - Keys.D0));
                    ApplyFilter();
                    _scrollOffset = 0;
                }
                else if (key == Keys.OemMinus || key == Keys.OemPeriod)
                {
                    // The minus key types an underscore rather than a hyphen.
                    _filterText += key == Keys.OemMinus ? "_" : ".";
                    ApplyFilter();
                    _scrollOffset = 0;
                }
                else if (key == Keys.Delete)
                {
                    _filterText = "";
                    ApplyFilter();
                    _scrollOffset = 0;
                }
            }
        }

        // Tab key to cycle folders
        if (keyboard.IsKeyDown(Keys.Tab) && !_previousKeyState.IsKeyDown(Keys.Tab))
        {
            // Tab cycles all → male → female → unknown → all; any other value goes back to "all".
            var idx = _currentFolder switch { "all" => "male", "male" => "female", "female" => "unknown", _ => "all" };
            _currentFolder = idx;
            ApplyFilter();
            _scrollOffset = 0;
        }

        // Filter bar click - folder filter
        if (mouse.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
        {
            // These positions repeat Draw's folder bar: it starts 8 pixels in, below the title bar
            // and search bar, and each button is 83 pixels wide with a 4-pixel gap, which is (344
            // - 12) / 4 from Draw.
            int filterBarY = winY + TitleBarHeight + SearchBarHeight + 2;
            int filterBarX = winX + 8;
            int filterBtnW = 83;

            string[] btns = { "all", "male", "female", "unknown" };
            for (int i = 0; i < 4; i++)
            {
                int btnX = filterBarX + i * (filterBtnW + 4);
                if (mouse.X >= btnX && mouse.X <= btnX + filterBtnW &&
                    mouse.Y >= filterBarY && mouse.Y <= filterBarY + FilterBarHeight)
                {
                    _currentFolder = btns[i];
                    ApplyFilter();
                    _scrollOffset = 0;
                    break;
                }
            }
        }

        // Scroll wheel
        int scrollDelta = mouse.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
        // Wheel input counts only while the mouse is over the window, so scrolling elsewhere
        // leaves the list alone.
        if (scrollDelta != 0 && IsMouseOver(mouse.X, mouse.Y))
        {
            // One notch usually reports 120, so each notch moves one row; wheel-up gives a
            // positive delta and scrolls toward the top.
            _scrollOffset -= scrollDelta / 120;
            _scrollOffset = Math.Clamp(_scrollOffset, 0, Math.Max(0, _filteredAnims.Count - VisibleRows));
        }

        // Hovering
        int listTop = winY + ListStartY;
        _hoveredRow = -1;
        if (mouse.X >= winX + ListPadX && mouse.X <= winX + WindowWidth - ListPadX &&
            mouse.Y >= listTop && mouse.Y < listTop + ListHeight)
        {
            // With the mouse 60 pixels below the list top and a scroll offset of 5, the row is 60
            // / 25 + 5 = 7; rows past the end of a short list reset to -1.
            _hoveredRow = (mouse.Y - listTop) / (RowHeight + RowPadding) + _scrollOffset;
            if (_hoveredRow >= _filteredAnims.Count) _hoveredRow = -1;
        }

        // Click to apply
        if (mouse.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
        {
            // Clicks use the hover index worked out above in this same frame, so a click on an
            // empty area or on the gap past the last row does nothing.
            if (_hoveredRow >= 0 && _hoveredRow < _filteredAnims.Count)
            {
                ApplyAnimation(_filteredAnims[_hoveredRow]);
            }
        }

        // Saving both states last gives every edge check in the next frame this frame's input to
        // compare against.
        _previousMouseState = mouse;
        _previousKeyState = keyboard;
    }

    public void Draw(SpriteBatch spriteBatch, FontSystem fontSystem)
    {
        if (!_isVisible || fontSystem == null) return;

        var pixel = Game1.Instance.Pixel;
        var serifFont = Game1.Instance.CinzelFontSystem;
        // The title font falls back to the regular font system when no serif font is loaded.
        var titleFont = serifFont?.GetFont(14f) ?? fontSystem.GetFont(14f);
        var rowFont = fontSystem.GetFont(13f);
        var subFont = fontSystem.GetFont(11f);

        int x = (int)_position.X;
        int y = (int)_position.Y;

        // Panel
        var palette = new ThemePalette();
        ProceduralUI.DrawPanel(spriteBatch, pixel, new Rectangle(x, y, WindowWidth, WindowHeight),
            palette, null, null, null, 1f);
        ProceduralUI.DrawCartouche(spriteBatch, pixel, new Rectangle(x + 10, y + 3, 314, FooterHeight), palette, "Animation Browser", serifFont ?? fontSystem, null, UiIcon.Skills, 1f);

        // Close X
        int closeX = x + WindowWidth - FilterBarHeight;
        int closeY = y + 8;
        var closeBg = _closeButtonHovered ? new Color(180, 60, 60) : new Color(120, 40, 40, 200);
        spriteBatch.Draw(pixel, new Rectangle(closeX, closeY, 20, 20), closeBg);
        DrawBorder(spriteBatch, pixel, closeX, closeY, 20, 20, new Color(180, 80, 80), 1);
        titleFont.DrawText(spriteBatch, "X", new Vector2(closeX + 5, closeY + 1), Color.White);

        // Search bar - shows typed text (A-Z keyboard filter, no text box needed)
        int rowY = y + TitleBarHeight + 2;
        int searchX = x + 8;
        int searchW = WindowWidth - 16;
        spriteBatch.Draw(pixel, new Rectangle(searchX, rowY, searchW, FilterBarHeight), new Color(15, 18, 28, 220));
        DrawBorder(spriteBatch, pixel, searchX, rowY, searchW, FilterBarHeight, new Color(60, 55, 90), 1);
        // The trailing underscore acts as a text cursor; the hint appears only while the filter is
        // empty.
        string filterDisplay = _filterText.Length > 0 ? _filterText + "_" : "Type to filter... (Del=clear)";
        var filterColor = _filterText.Length > 0 ? new Color(220, 220, 220) : new Color(100, 100, 120);
        titleFont.DrawText(spriteBatch, filterDisplay, new Vector2(searchX + 6, rowY + 5), filterColor);

        // Count on right
        string countStr = $"{_filteredAnims.Count}/{_allAnims.Count}";
        Vector2 countSize = subFont.MeasureString(countStr);
        subFont.DrawText(spriteBatch, countStr, new Vector2(searchX + searchW - countSize.X - 6, rowY + 8),
            new Color(100, 100, 140));

        // Folder filter bar
        int filterY = rowY + SearchBarHeight;
        string[] labels = { "all", "male", "female", "unknown" };
        // (344 - 12) / 4 = 83 pixels per button, leaving room for three 4-pixel gaps; Update's
        // click test hardcodes the same 83.
        int btnW = (searchW - 12) / 4;
        for (int i = 0; i < 4; i++)
        {
            int btnX = searchX + i * (btnW + 4);
            bool selected = _currentFolder == labels[i];
            var bg = selected ? new Color(50, 50, 90) : new Color(25, 30, 45);
            var border = selected ? new Color(120, 100, 200) : new Color(50, 45, 70);
            spriteBatch.Draw(pixel, new Rectangle(btnX, filterY, btnW, RowHeight), bg);
            DrawBorder(spriteBatch, pixel, btnX, filterY, btnW, RowHeight, border, 1);
            string label = labels[i] switch { "all" => "All", "male" => "M", "female" => "F", "unknown" => "?", _ => "" };
            var labelColor = selected ? new Color(200, 180, 255) : new Color(120, 120, 140);
            Vector2 lsz = subFont.MeasureString(label);
            subFont.DrawText(spriteBatch, label, new Vector2(btnX + (btnW - lsz.X) / 2, filterY + 4), labelColor);
        }

        // List
        int listTop = y + ListStartY;
        // Only the window of up to 18 entries starting at _scrollOffset is drawn, each placed by
        // its position within that window.
        for (int i = _scrollOffset; i < Math.Min(_scrollOffset + VisibleRows, _filteredAnims.Count); i++)
        {
            var anim = _filteredAnims[i];
            int rowIdx = i - _scrollOffset;
            int rowY2 = listTop + rowIdx * (RowHeight + RowPadding);
            bool isHovered = (i == _hoveredRow);

            // Hover takes priority over the alternating stripe shading of even and odd rows.
            var rowBg = isHovered ? new Color(40, 45, 70) :
                        ((rowIdx % 2 == 0) ? new Color(25, 30, 42) : new Color(22, 27, 38));
            spriteBatch.Draw(pixel, new Rectangle(x + ListPadX, rowY2, WindowWidth - ListPadX * 2, RowHeight), rowBg);

            var folderColor = anim.Folder == "male" ? new Color(80, 130, 255) : new Color(255, 110, 170);
            string folderIcon = anim.Folder == "male" ? "M" : "F";
            subFont.DrawText(spriteBatch, folderIcon, new Vector2(x + ListPadX + 4, rowY2 + 5), folderColor);

            var nameColor = isHovered ? Color.White : new Color(190, 190, 200);
            rowFont.DrawText(spriteBatch, anim.Name, new Vector2(x + ListPadX + 20, rowY2 + 4), nameColor);
        }

        // Scrollbar
        if (_filteredAnims.Count > VisibleRows)
        {
            int barX = x + WindowWidth - ListPadX - 4;
            int barH = ListHeight;
            // The thumb's share of the track equals the share of rows visible, with a 16-pixel
            // minimum. With 30 matches it is 450 × 18 / 30 = 270 tall, and thumbY runs from 0 at
            // offset 0 to 180 at the largest offset of 12, which sets the thumb's bottom on the
            // track's end.
            int thumbH = Math.Max(16, barH * VisibleRows / _filteredAnims.Count);
            int thumbY = listTop + (barH - thumbH) * _scrollOffset /
                Math.Max(1, _filteredAnims.Count - VisibleRows);
            spriteBatch.Draw(pixel, new Rectangle(barX, listTop, 4, barH),
                new Color(30, 35, 50));
            spriteBatch.Draw(pixel, new Rectangle(barX, thumbY, 4, thumbH),
                new Color(80, 75, 120));
        }

        // Bottom bar
        int bottomY = listTop + ListHeight + 4;
        // The footer sits 4 pixels below the list and shows the mesh id last passed to Toggle.
        string targetInfo = $"Target: mesh {_targetNpcMesh}";
        subFont.DrawText(spriteBatch, targetInfo, new Vector2(x + ListPadX, bottomY + 2), new Color(100, 100, 140));
        if (!string.IsNullOrEmpty(_lastAppliedName))
        {
            // The text is right-aligned by its measured width, so it ends ListPadX pixels from the
            // window's right edge.
            string lastStr = $"Playing: {_lastAppliedName}";
            Vector2 sz = subFont.MeasureString(lastStr);
            subFont.DrawText(spriteBatch, lastStr,
                new Vector2(x + WindowWidth - ListPadX - sz.X, bottomY + 2), new Color(100, 200, 130));
        }
    }

    /// <summary>
    /// Draws the top, bottom, left and right strips as separate rectangles inside the given box, so
    /// a thickness of 1 outlines a w by h area without growing it.
    /// </summary>
    private static void DrawBorder(SpriteBatch sb, Texture2D pixel, int x, int y, int w, int h, Color color, int thickness)
    {
        sb.Draw(pixel, new Rectangle(x, y, w, thickness), color);
        sb.Draw(pixel, new Rectangle(x, y + h - thickness, w, thickness), color);
        sb.Draw(pixel, new Rectangle(x, y, thickness, h), color);
        sb.Draw(pixel, new Rectangle(x + w - thickness, y, thickness, h), color);
    }

    bool IUiSurface.UiVisible => IsVisible;
    Rectangle IUiSurface.UiBounds => new((int)_position.X, (int)_position.Y, WindowWidth, WindowHeight);
    /// <summary>
    /// An empty drag area is reported through the interface; dragging is handled by Update's
    /// title-bar logic instead.
    /// </summary>
    Rectangle IUiSurface.UiDragBounds => Rectangle.Empty;
    /// <summary>
    /// Moves the window by a pixel offset; this position is the one Update and Draw read at the
    /// start of each frame.
    /// </summary>
    void IUiSurface.UiMove(Point d) => _position += d.ToVector2();
}
