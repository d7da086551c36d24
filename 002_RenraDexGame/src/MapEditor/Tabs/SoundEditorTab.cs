/*
 * Provides a map-editor panel for adding, selecting, moving, editing and deleting circular sound
 * regions held in the current map's Sounds.Regions list. Draw lays out the panel each frame and
 * records each clickable rectangle with its action in _buttons. The next Update tests a fresh left
 * click against those rectangles, then handles list hover, wheel scrolling and row selection. Map
 * clicks arrive through OnMapClick and OnMapRightClick, which act according to the active tool,
 * and typed characters arrive through OnTextInput while the Sound ID field has focus. The paths
 * share the selected region index, which list removals keep in step, and a set of new-region
 * defaults that is overwritten whenever a region's values are loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FontStashSharp;
using FontStashSharp.RichText;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Core.Maps;
using RenraDex.Game.Maps;

namespace RenraDex.Game.MapEditor.Tabs;

/// <summary>
/// Editor tab for managing sound regions on a map.
/// </summary>
public class SoundEditorTab : IEditorTab, IDisposable
{
    /// <summary>
    /// Source of CurrentMap, which is read again on every call and checked for null rather than
    /// cached, so a replaced map is picked up at once.
    /// </summary>
    private readonly MapLoader _mapLoader;
    private readonly MapRenderer _mapRenderer;

    /// <summary>
    /// 1x1 white texture created by Initialize and released by Dispose.
    /// </summary>
    private Texture2D? _pixel;

    // Dropdown presets for the Sound ID field
    private static readonly string[] Presets =
    {
        "sound/wind.wav",
        "sound/water.wav",
        "sound/fire.wav",
        "sound/bird.wav",
        "sound/firework1.wav",
        "sound/firework2.wav"
    };

    private static readonly Color LabelColor = new(200, 200, 210);
    private static readonly Color ValueColor = new(150, 200, 255);
    private static readonly Color ItemBg = new(35, 35, 50);
    private static readonly Color ItemHoverBg = new(50, 60, 80);
    private static readonly Color ItemSelectedBg = new(70, 90, 130);
    private static readonly Color ButtonBg = new(50, 60, 80);
    private static readonly Color ButtonHoverBg = new(70, 90, 130);
    private static readonly Color ButtonBorder = new(120, 140, 180);
    /// <summary>
    /// Alpha 235 leaves the properties panel slightly see-through over whatever lies behind it.
    /// </summary>
    private static readonly Color SelectedPanelBg = new(28, 32, 48, 235);
    private static readonly Color SelectedPanelBorder = new(120, 160, 220);

    public string TabName => "Sounds";

    // Properties
    private string _soundId = "sound/wind.wav";
    /// <summary>
    /// New-region defaults: AddSoundRegion copies these into each region it creates, and
    /// LoadSelectedRegionProperties overwrites them from whichever region gets selected.
    /// </summary>
    private int _radius = 10;
    private int _innerRadius = 5;
    private float _volume = 1f;
    /// <summary>
    /// Pitch and category have no control in the panel; they change only when a region's values are
    /// loaded and then pass on to regions added afterwards.
    /// </summary>
    private float _pitch = 0f;
    private bool _loop = true;
    private SoundCategory _category = SoundCategory.Ambient;

    // Selection
    private int _hoveredIndex = -1;
    /// <summary>
    /// Index into Regions, or null for no selection; it can fall out of range if the list changes
    /// elsewhere, which is why readers check it against Count.
    /// </summary>
    private int? _selectedRegionIndex;

    // Move mode: user clicks a marker first, then clicks the destination.
    private bool _movePending = false;

    // Click-to-edit: which region's Sound ID is currently being edited (-1 = new-region defaults).
    private int? _editingSoundIdFor;
    /// <summary>Whether the Sound ID field has focus and takes the typed text.</summary>
    public bool EditingSoundId => _editingSoundIdFor.HasValue;
    /// <summary>
    /// Seconds into the current one-second blink cycle; the caret shows during the first half.
    /// </summary>
    private float _caretBlinkTime;

    // Overlay
    private bool _showOverlay = true;

    // List scrolling
    private int _scrollOffset = 0;
    /// <summary>
    /// Used both to draw rows and to map a mouse Y offset back to a row, so the two always agree.
    /// </summary>
    private const int ItemHeight = 24;

    // Button size
    private const int ButtonW = 22;
    private const int ButtonH = 18;

    // Clickable rects (drawn during Draw, consumed next Update)
    private readonly List<(Rectangle Rect, Action OnClick)> _buttons = new();
    /// <summary>
    /// Set by Draw and read by the next Update for hover, scroll and row hit tests.
    /// </summary>
    private Rectangle _listRect;

    /// <summary>
    /// Last frame's mouse, used for click edge detection, wheel deltas and button hover during
    /// Draw.
    /// </summary>
    private MouseState _previousMouseState;

    public SoundEditorTab(MapLoader mapLoader, MapRenderer mapRenderer)
    {
        _mapLoader = mapLoader;
        _mapRenderer = mapRenderer;
    }

    public void Initialize(GraphicsDevice graphicsDevice)
    {
        // The texture is filled with white so that drawing it with a tint colour gives a solid
        // rectangle of that colour.
        _pixel = new Texture2D(graphicsDevice, 1, 1);
        _pixel.SetData(new[] { Color.White });
    }

    /// <summary>
    /// Drops the selection, any pending move and text focus so that no old index points into a
    /// different region list; defaults and scroll position are kept.
    /// </summary>
    public void RefreshData()
    {
        _selectedRegionIndex = null;
        _movePending = false;
        _editingSoundIdFor = null;
    }

    public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState,
        ToolType tool, int hoveredEntityX, int hoveredEntityY, bool hasHoveredPosition, Rectangle contentRect)
    {
        Point mousePoint = new(mouseState.X, mouseState.Y);
        // True only on the frame the left button goes from released to pressed, so holding the
        // button fires once.
        bool clicked = mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released;

        // Caret blinking for the inline Sound ID editor.
        if (_editingSoundIdFor.HasValue)
        {
            _caretBlinkTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
            // Subtracting one instead of zeroing keeps the blink phase steady when a frame is
            // long.
            if (_caretBlinkTime > 1f) _caretBlinkTime -= 1f;
        }

        // Button clicks take precedence over world tool use.
        if (clicked)
        {
            // These rectangles come from the previous Draw; the first one containing the mouse
            // runs and the loop stops, so one click triggers at most one action.
            for (int i = 0; i < _buttons.Count; i++)
            {
                var (rect, action) = _buttons[i];
                if (rect.Contains(mousePoint))
                {
                    _buttons[i].OnClick();
                    break;
                }
            }
        }

        // List clicking
        _hoveredIndex = -1;
        if (_listRect.Contains(mousePoint))
        {
            int relY = mousePoint.Y - _listRect.Y;
            // Each Update with a nonzero wheel change moves the list by exactly one row, whatever
            // the size of the change, because only its sign is used.
            int wheel = mouseState.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
            // Highest scroll offset that still fills the list; with 10 regions and a 120 px list
            // (5 rows) it is 5, and with fewer regions than rows it is 0.
            int maxOffset = Math.Max(0, (_mapLoader.CurrentMap?.Sounds.Regions.Count ?? 0) - _listRect.Height / ItemHeight);
            if (wheel != 0) _scrollOffset -= Math.Sign(wheel);
            _scrollOffset = Math.Clamp(_scrollOffset, 0, maxOffset);
            // Example: offset 2 and a mouse 50 px below the list top gives row 2 + 50/24 = 4.
            int rowIdx = (_scrollOffset + relY / ItemHeight);
            var map = _mapLoader.CurrentMap;
            if (map != null && rowIdx >= 0 && rowIdx < map.Sounds.Regions.Count)
            {
                _hoveredIndex = rowIdx;
                if (clicked)
                {
                    _selectedRegionIndex = rowIdx;
                    // Selecting a row also copies its values into the new-region defaults.
                    LoadSelectedRegionProperties();
                }
            }
        }

        // Stored last so every check above compares against the previous frame.
        _previousMouseState = mouseState;
    }

    /// <summary>
    /// Steps through Presets with wraparound; adding Presets.Length keeps the sum non-negative,
    /// e.g. index 0 with dir -1 gives (0-1+6)%6 = 5. A value not in the list, such as a typed
    /// custom path, jumps to the first preset instead of stepping.
    /// </summary>
    private static string NextPreset(string current, int dir)
    {
        int idx = Array.IndexOf(Presets, current);
        if (idx < 0) idx = 0;
        else idx = (idx + dir + Presets.Length) % Presets.Length;
        return Presets[idx];
    }

    /// <summary>
    /// Returns null when there is no map, no selection, or the stored index is outside the current
    /// list.
    /// </summary>
    private SoundRegion? GetSelectedRegion()
    {
        var map = _mapLoader.CurrentMap;
        if (map == null || !_selectedRegionIndex.HasValue) return null;
        int idx = _selectedRegionIndex.Value;
        if (idx < 0 || idx >= map.Sounds.Regions.Count) return null;
        return map.Sounds.Regions[idx];
    }

    /// <summary>
    /// Copies every property of the selected region into the new-region defaults; does nothing if
    /// the selection does not resolve.
    /// </summary>
    private void LoadSelectedRegionProperties()
    {
        var region = GetSelectedRegion();
        if (region == null) return;

        _soundId = region.SoundId;
        _radius = region.Radius;
        _innerRadius = region.InnerRadius;
        _volume = region.Volume;
        _pitch = region.Pitch;
        _loop = region.Loop;
        _category = region.Category;
    }

    /// <summary>
    /// Deletes the selected region and clears selection, pending move and text focus, since indices
    /// after it shift down by one.
    /// </summary>
    private void RemoveSelectedRegion()
    {
        var map = _mapLoader.CurrentMap;
        if (map == null || !_selectedRegionIndex.HasValue) return;
        int idx = _selectedRegionIndex.Value;
        if (idx < 0 || idx >= map.Sounds.Regions.Count) return;

        var removed = map.Sounds.Regions[idx];
        map.Sounds.Regions.RemoveAt(idx);
        _selectedRegionIndex = null;
        _movePending = false;
        _editingSoundIdFor = null;

        // The removed region was read before RemoveAt so its ID and position can still be logged.
        UI.DebugConsole.Instance.Log($"Removed sound region: {removed.SoundId} at ({removed.X},{removed.Y})");
    }

    /// <summary>
    /// Cleared first so _buttons holds only what this frame draws; Update acts on it before the
    /// next Draw rebuilds it.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, FontSystem fontSystem, Rectangle contentRect, Texture2D pixel)
    {
        _buttons.Clear();

        var font = fontSystem.GetFont(12);
        var smallFont = fontSystem.GetFont(11);

        int y = contentRect.Y;
        int x = contentRect.X;
        int width = contentRect.Width;

        // Title
        font.DrawText(spriteBatch, "Sound Region Editor", new Vector2(x, y), LabelColor);
        y += 22;

        // Show overlay toggle
        string overlayText = _showOverlay ? "[x] Show Sound Regions" : "[ ] Show Sound Regions";
        font.DrawText(spriteBatch, overlayText, new Vector2(x, y), LabelColor);
        y += 22;

        // ---- Properties panel: selected region or new-region defaults ----
        var selected = GetSelectedRegion();
        // A resolvable selection shows its editable properties; otherwise the panel edits the
        // defaults for regions yet to be added.
        if (selected != null)
        {
            y = DrawSelectedRegionPanel(spriteBatch, pixel, font, smallFont, x, y, width, selected);
        }
        else
        {
            y = DrawNewRegionDefaults(spriteBatch, pixel, font, smallFont, x, y, width);
        }

        // ---- Scrollable list ----
        var map = _mapLoader.CurrentMap;
        int count = map?.Sounds.Regions.Count ?? 0;
        font.DrawText(spriteBatch, $"Sound Regions ({count}):", new Vector2(x, y), LabelColor);
        // ButtonH doubles as the header height here.
        y += ButtonH;

        // Fills the remaining height but reserves 50 px for the footer hint, with a floor of 60 px
        // (two 24 px rows) on small areas.
        int listHeight = Math.Max(60, contentRect.Height - (y - contentRect.Y) - 50);
        _listRect = new Rectangle(x, y, width, listHeight);
        DrawRect(spriteBatch, pixel, _listRect, ItemBg);

        if (map != null)
        {
            // Integer division, so a partly visible last row is not drawn; 130 px shows 5 rows.
            int visibleCount = listHeight / ItemHeight;
            for (int i = 0; i < visibleCount; i++)
            {
                int idx = _scrollOffset + i;
                if (idx >= map.Sounds.Regions.Count) break;

                var region = map.Sounds.Regions[idx];
                var rowRect = new Rectangle(_listRect.X, _listRect.Y + i * ItemHeight, _listRect.Width, ItemHeight);

                Color bg = ItemBg;
                // Selected colour wins over hover when the same row is both.
                if (idx == _selectedRegionIndex) bg = ItemSelectedBg;
                else if (idx == _hoveredIndex) bg = ItemHoverBg;
                DrawRect(spriteBatch, pixel, rowRect, bg);

                string fileName = Path.GetFileName(region.SoundId);
                string row = $"({region.X},{region.Y}) {region.InnerRadius}/{region.Radius}  {fileName}";
                // Rows longer than 38 characters keep their first 35 plus "...", so a 50-character
                // row becomes 38 characters.
                if (row.Length > 38) row = row[..35] + "...";
                smallFont.DrawText(spriteBatch, row,
                    new Vector2(rowRect.X + 5, rowRect.Y + (ItemHeight - smallFont.LineHeight) / 2),
                    LabelColor);
            }
        }

        y += listHeight + 5;

        smallFont.DrawText(spriteBatch,
            "Add: left-click on map  ·  Remove: right-click  ·  Click the ID field to type a custom sound path",
            new Vector2(x, y), new Color(150, 150, 160));
    }

    // =========================================================================
    // Properties panels (selection / new-region defaults)
    // =========================================================================

    private int DrawSelectedRegionPanel(SpriteBatch sb, Texture2D pixel, SpriteFontBase font, SpriteFontBase small,
        int x, int y, int width, SoundRegion region)
    {
        // Tinted panel for the selected region.
        var panelRect = new Rectangle(x, y, width, 154);
        // Fixed 154 px panel holding a title, four property rows and the Deselect/Delete row.
        DrawRect(sb, pixel, panelRect, SelectedPanelBg);
        DrawBorder(sb, pixel, panelRect, SelectedPanelBorder);

        // Anchor every control to a single shared label column / value column so spacing is uniform.
        const int labelW = 70;
        // Labels start 8 px inside the panel and every control starts 70 px after that.
        int innerX = x + 8;
        int controlX = innerX + labelW;
        int rowY = y + 6;

        font.DrawText(sb, "Selected Region", new Vector2(innerX, rowY), new Color(255, 220, 120));
        rowY += ButtonH;

        // ---- Sound ID row ----
        small.DrawText(sb, "Sound ID:", new Vector2(innerX, rowY + 3), LabelColor);
        const int presetBtn = ButtonW;
        const int sidGap = 6;
        // These actions capture the region object itself, so a click applied next Update changes
        // that region directly through its properties.
        AddButton(sb, pixel, small, controlX, rowY, "<", () => { region.SoundId = NextPreset(region.SoundId, -1); });
        AddButton(sb, pixel, small, controlX + presetBtn + 2, rowY, ">", () => { region.SoundId = NextPreset(region.SoundId, +1); });
        // The key is only compared against _editingSoundIdFor; the selection is known to exist
        // here, so the -2 fallback is not used.
        DrawSoundIdField(sb, pixel, small, controlX + presetBtn * 2 + sidGap, rowY, region.SoundId,
            _selectedRegionIndex ?? -2, isDefaults: false);
        rowY += 22;

        // ---- Inner / Outer / Volume rows ----
        small.DrawText(sb, "Inner:", new Vector2(innerX, rowY + 3), LabelColor);
        small.DrawText(sb, region.InnerRadius.ToString(), new Vector2(controlX + presetBtn * 2 + sidGap, rowY + 3), ValueColor);
        AddButton(sb, pixel, small, controlX, rowY, "-", () => region.InnerRadius = Math.Max(region.InnerRadius - 1, 0));
        // Keeps inner below outer: with outer 10 and inner 9, "+" leaves inner at 9; "-" stops at
        // 0.
        AddButton(sb, pixel, small, controlX + ButtonW + 2, rowY, "+", () => region.InnerRadius = Math.Min(region.InnerRadius + 1, region.Radius - 1));
        rowY += 22;

        small.DrawText(sb, "Outer:", new Vector2(innerX, rowY + 3), LabelColor);
        small.DrawText(sb, region.Radius.ToString(), new Vector2(controlX + presetBtn * 2 + sidGap, rowY + 3), ValueColor);
        // Keeps outer above inner: with inner 5 and outer 6, "-" leaves outer at 6; "+" stops at
        // 100.
        AddButton(sb, pixel, small, controlX, rowY, "-", () => region.Radius = Math.Max(region.Radius - 1, region.InnerRadius + 1));
        AddButton(sb, pixel, small, controlX + ButtonW + 2, rowY, "+", () => region.Radius = Math.Min(region.Radius + 1, 100));
        rowY += 22;

        small.DrawText(sb, "Vol:", new Vector2(innerX, rowY + 3), LabelColor);
        small.DrawText(sb, region.Volume.ToString("F1"), new Vector2(controlX + presetBtn * 2 + sidGap, rowY + 3), ValueColor);
        // Volume moves in 0.1 steps clamped to 0..1; float steps are not exact, so the F1 display
        // rounds them.
        AddButton(sb, pixel, small, controlX, rowY, "-", () => region.Volume = Math.Clamp(region.Volume - 0.1f, 0f, 1f));
        AddButton(sb, pixel, small, controlX + ButtonW + 2, rowY, "+", () => region.Volume = Math.Clamp(region.Volume + 0.1f, 0f, 1f));

        const int loopBtnW = 96;
        // Right-aligned on the Vol row, 14 px from the panel edge.
        AddButton(sb, pixel, small, x + width - loopBtnW - 14, rowY,
            region.Loop ? "Loop: On" : "Loop: Off",
            () => region.Loop = !region.Loop, loopBtnW);

        rowY += 22;

        // Also drops text focus so typing does not carry on into a region that is no longer shown.
        AddButton(sb, pixel, small, innerX, rowY, "Deselect", () => { _selectedRegionIndex = null; _editingSoundIdFor = null; }, 70);

        const int removeBtnW = 70;
        AddButton(sb, pixel, small, x + width - removeBtnW - 8, rowY, "Delete", () => RemoveSelectedRegion(), removeBtnW);

        // Returns the Y where the next section starts, 8 px below the panel.
        return panelRect.Bottom + 8;
    }

    private int DrawNewRegionDefaults(SpriteBatch sb, Texture2D pixel, SpriteFontBase font, SpriteFontBase small,
        int x, int y, int width)
    {
        // Same layout as the selected panel but shorter (130 px) because it has no Deselect/Delete
        // row, and its controls write the default fields.
        var panelRect = new Rectangle(x, y, width, 130);
        DrawRect(sb, pixel, panelRect, SelectedPanelBg);
        DrawBorder(sb, pixel, panelRect, new Color(80, 100, 130));

        const int labelW = 70;
        int innerX = x + 8;
        int controlX = innerX + labelW;
        int rowY = y + 6;

        font.DrawText(sb, "New Region Defaults", new Vector2(innerX, rowY), LabelColor);
        rowY += ButtonH;

        // Sound ID
        small.DrawText(sb, "Sound ID:", new Vector2(innerX, rowY + 3), LabelColor);
        // -1 is the key that marks the defaults as the text-edit target.
        DrawSoundIdField(sb, pixel, small, controlX + ButtonW * 2 + 6, rowY, _soundId, -1, isDefaults: true);
        AddButton(sb, pixel, small, controlX, rowY, "<", () => _soundId = NextPreset(_soundId, -1));
        AddButton(sb, pixel, small, controlX + ButtonW + 2, rowY, ">", () => _soundId = NextPreset(_soundId, +1));
        rowY += 22;

        // Inner / Outer / Volume rows
        small.DrawText(sb, "Inner:", new Vector2(innerX, rowY + 3), LabelColor);
        small.DrawText(sb, _innerRadius.ToString(), new Vector2(controlX + ButtonW * 2 + 6, rowY + 3), ValueColor);
        AddButton(sb, pixel, small, controlX, rowY, "-", () => _innerRadius = Math.Max(_innerRadius - 1, 0));
        // Same inner/outer clamps as the selected panel, applied to the default fields.
        AddButton(sb, pixel, small, controlX + ButtonW + 2, rowY, "+", () => _innerRadius = Math.Min(_innerRadius + 1, _radius - 1));
        rowY += 22;

        small.DrawText(sb, "Outer:", new Vector2(innerX, rowY + 3), LabelColor);
        small.DrawText(sb, _radius.ToString(), new Vector2(controlX + ButtonW * 2 + 6, rowY + 3), ValueColor);
        AddButton(sb, pixel, small, controlX, rowY, "-", () => _radius = Math.Max(_radius - 1, _innerRadius + 1));
        AddButton(sb, pixel, small, controlX + ButtonW + 2, rowY, "+", () => _radius = Math.Min(_radius + 1, 100));
        rowY += 22;

        small.DrawText(sb, "Vol:", new Vector2(innerX, rowY + 3), LabelColor);
        small.DrawText(sb, _volume.ToString("F1"), new Vector2(controlX + ButtonW * 2 + 6, rowY + 3), ValueColor);
        AddButton(sb, pixel, small, controlX, rowY, "-", () => _volume = Math.Clamp(_volume - 0.1f, 0f, 1f));
        AddButton(sb, pixel, small, controlX + ButtonW + 2, rowY, "+", () => _volume = Math.Clamp(_volume + 0.1f, 0f, 1f));

        const int loopBtnW = 96;
        AddButton(sb, pixel, small, x + width - loopBtnW - 14, rowY,
            _loop ? "Loop: On" : "Loop: Off", () => _loop = !_loop, loopBtnW);

        rowY += 22;

        return panelRect.Bottom + 8;
    }

    /// <summary>
    /// Inline editable Sound ID field.
    /// Click to start typing; click again or press Enter to stop editing.
    /// </summary>
    private void DrawSoundIdField(SpriteBatch sb, Texture2D pixel, SpriteFontBase font, int x, int y,
        string currentValue, int fieldKey, bool isDefaults)
    {
        // Defaults always use key -1; a region field uses its index.
        int targetKey = isDefaults ? -1 : fieldKey;
        // The field looks focused only when the active key matches this field's key.
        bool isEditing = _editingSoundIdFor == targetKey;

        const int w = 200;
        var rect = new Rectangle(x, y, w, ButtonH);
        var bg = isEditing ? new Color(20, 30, 50) : new Color(15, 18, 28);
        DrawRect(sb, pixel, rect, bg);
        DrawBorder(sb, pixel, rect, isEditing ? new Color(120, 200, 255) : new Color(80, 90, 110), 1);

        // Focused shows the full path so it can be edited; otherwise only the file name after the
        // last separator.
        string display = isEditing ? currentValue : Path.GetFileName(currentValue);
        if (string.IsNullOrEmpty(display)) display = "(empty)";
        var size = font.MeasureString(display);
        float displayX = rect.X + 4;
        // When the focused text is wider than the field, it is shifted left so its end sits 4 px
        // inside the right edge: 260 px of text in a 200 px field at x=100 starts at 300-4-260 =
        // 36.
        if (size.X > rect.Width - 8 && isEditing)
        {
            // Keep the caret end visible while typing
            displayX = rect.Right - 4 - size.X;
        }
        font.DrawText(sb, display, new Vector2(displayX, rect.Y + (rect.Height - size.Y) / 2f),
            isEditing ? Color.White : ValueColor);

        // Blinking caret
        if (isEditing && _caretBlinkTime < 0.5f)
        {
            // Caret sits 1 px after the text but no further right than 3 px inside the field.
            int caretX = (int)Math.Min(displayX + size.X + 1, rect.Right - 3);
            sb.Draw(pixel, new Rectangle(caretX, rect.Y + 3, 1, rect.Height - 6), Color.White);
        }

        // isEditing is captured at draw time, so clicking a focused field drops focus, and
        // clicking an unfocused one focuses it and restarts the caret blink.
        _buttons.Add((rect, () =>
        {
            _editingSoundIdFor = isEditing ? null : targetKey;
            _caretBlinkTime = 0f;
        }));
    }

    /// <summary>
    /// Forward typed characters to the editor. Backspace removes; Enter commits the edit.
    /// </summary>
    public void OnTextInput(char c)
    {
        // Ignored unless a Sound ID field has focus.
        if (!_editingSoundIdFor.HasValue) return;

        if (c == '\b' /* backspace */)
        {
            var s = GetEditingTarget();
            // Removes the last character; an empty value stays empty.
            if (s.Length > 0) SetEditingTarget(s[..^1]);
            return;
        }
        // Enter, as either CR or LF, only drops focus; the text has been written to its target as
        // it was typed.
        if (c == '\r' || c == '\n')
        {
            _editingSoundIdFor = null;
            return;
        }
        // Other control characters below 32 and DEL are dropped rather than put into the path.
        if (c < 32 || c == 127) return; // strip control chars

        var current = GetEditingTarget();
        // Every character is written straight into the target, so a region's SoundId changes as it
        // is typed.
        SetEditingTarget(current + c);
    }

    /// <summary>
    /// Key -1 reads the default ID; any other key reads the currently selected region, empty when
    /// there is none.
    /// </summary>
    private string GetEditingTarget()
    {
        if (!_editingSoundIdFor.HasValue) return string.Empty;
        if (_editingSoundIdFor.Value == -1) return _soundId;
        return GetSelectedRegion()?.SoundId ?? string.Empty;
    }

    /// <summary>
    /// Routes a new value to the same place GetEditingTarget reads from; with no selected region a
    /// value for a region key is dropped.
    /// </summary>
    private void SetEditingTarget(string value)
    {
        if (!_editingSoundIdFor.HasValue) return;
        if (_editingSoundIdFor.Value == -1) { _soundId = value; return; }
        var region = GetSelectedRegion();
        if (region != null) region.SoundId = value;
    }

    // =========================================================================
    // Button helpers
    // =========================================================================

    private void AddButton(SpriteBatch sb, Texture2D pixel, SpriteFontBase font, int x, int y, string label, Action onClick, int widthOverride = ButtonW)
    {
        var rect = new Rectangle(x, y, widthOverride, ButtonH);
        // Hover uses the mouse position stored by the last Update, not a fresh read.
        var hovered = rect.Contains(_previousMouseState.X, _previousMouseState.Y);
        DrawRect(sb, pixel, rect, hovered ? ButtonHoverBg : ButtonBg);
        DrawBorder(sb, pixel, rect, ButtonBorder);
        var size = font.MeasureString(label);
        // Label is centred both ways in the button.
        font.DrawText(sb, label,
            new Vector2(rect.X + (rect.Width - size.X) / 2f, rect.Y + (rect.Height - size.Y) / 2f),
            Color.White);
        // Registers the rectangle and action for the next Update's click test.
        _buttons.Add((rect, onClick));
    }

    public void DrawWorldOverlay(SpriteBatch spriteBatch, FontSystem fontSystem, MapRenderer mapRenderer, MapEditorRenderer editorRenderer)
    {
        // Overlay is skipped when hidden or when no map is loaded.
        if (!_showOverlay) return;
        var map = _mapLoader.CurrentMap;
        if (map == null) return;

        editorRenderer.DrawSoundRegions(spriteBatch, mapRenderer, map.Sounds);

        // Outline the selected region's origin tile so Move / Select are unambiguous.
        if (_selectedRegionIndex.HasValue && _selectedRegionIndex.Value < map.Sounds.Regions.Count)
        {
            // The index is checked against Count before use because it can be stale.
            var selected = map.Sounds.Regions[_selectedRegionIndex.Value];
            editorRenderer.DrawIsometricTileOutline(spriteBatch, mapRenderer,
                selected.X, selected.Y, Color.White, 3, false);
        }
    }

    public void OnMapClick(int entityX, int entityY, ToolType tool)
    {
        // Tools without a case leave the map unchanged.
        switch (tool)
        {
            case ToolType.Add:
                AddSoundRegion(entityX, entityY);
                break;

            case ToolType.Remove:
                RemoveSoundRegionAt(entityX, entityY);
                break;

            case ToolType.Select:
                SelectSoundRegionAt(entityX, entityY);
                break;

            case ToolType.Move:
                HandleMoveClick(entityX, entityY);
                break;
        }
    }

    public void OnMapRightClick(int entityX, int entityY)
    {
        // A right-click during a pending move only cancels it; otherwise it removes a region near
        // the click.
        if (_movePending)
        {
            _movePending = false;
            UI.DebugConsole.Instance.Log("Move cancelled");
            return;
        }
        RemoveSoundRegionAt(entityX, entityY);
    }

    private void HandleMoveClick(int entityX, int entityY)
    {
        var map = _mapLoader.CurrentMap;
        if (map == null) return;

        // Two-click move: the first click picks a region under the cursor and arms the move, the
        // second sets its position.
        if (!_movePending)
        {
            // First click — pick the source region
            int idx = FindRegionAt(entityX, entityY);
            if (idx < 0)
            {
                UI.DebugConsole.Instance.Log("No sound region under cursor — Move ignored");
                return;
            }
            _selectedRegionIndex = idx;
            // Picking a source also selects it and loads its values into the defaults.
            LoadSelectedRegionProperties();
            _movePending = true;
            UI.DebugConsole.Instance.Log($"Click destination to move sound region");
            return;
        }

        // Second click — commit the move
        var region = GetSelectedRegion();
        // If the selection vanished between clicks, the move is dropped quietly.
        if (region == null)
        {
            _movePending = false;
            return;
        }
        int oldX = region.X;
        int oldY = region.Y;
        // Only the centre changes; radius and other properties stay.
        region.X = entityX;
        region.Y = entityY;
        _movePending = false;
        UI.DebugConsole.Instance.Log($"Moved sound region from ({oldX},{oldY}) → ({entityX},{entityY})");
    }

    /// <summary>Returns the index of the first region whose circle contains (entityX, entityY), or -1.</summary>
    private int FindRegionAt(int entityX, int entityY)
    {
        var map = _mapLoader.CurrentMap;
        if (map == null) return -1;
        for (int i = 0; i < map.Sounds.Regions.Count; i++)
        {
            var r = map.Sounds.Regions[i];
            int dx = r.X - entityX;
            int dy = r.Y - entityY;
            // Distance check in squared integers: for a region at (10,10) with radius 3, (12,12)
            // gives 8 <= 9 and hits, while (13,12) gives 13 > 9 and misses. The earliest match in
            // list order wins.
            if (dx * dx + dy * dy <= r.Radius * r.Radius) return i;
        }
        return -1;
    }

    private void AddSoundRegion(int entityX, int entityY)
    {
        var map = _mapLoader.CurrentMap;
        if (map == null) return;

        // New regions take every current default, including pitch and category.
        var region = new SoundRegion
        {
            X = entityX,
            Y = entityY,
            Radius = _radius,
            InnerRadius = _innerRadius,
            SoundId = _soundId,
            Volume = _volume,
            Pitch = _pitch,
            Loop = _loop,
            Category = _category
        };

        map.Sounds.Regions.Add(region);
        // The new region becomes the selection so it can be edited at once.
        _selectedRegionIndex = map.Sounds.Regions.Count - 1;
        LogFile.Write($"[SoundEditorTab] Added sound region at ({entityX}, {entityY}) with sound '{_soundId}'");
        UI.DebugConsole.Instance.Log($"Added sound: {_soundId} at ({entityX}, {entityY}) radius {_radius}");
    }

    private void RemoveSoundRegionAt(int entityX, int entityY)
    {
        var map = _mapLoader.CurrentMap;
        if (map == null) return;

        // Scans from the end so the most recently added region near the click goes first; only one
        // region is removed per click.
        for (int i = map.Sounds.Regions.Count - 1; i >= 0; i--)
        {
            var region = map.Sounds.Regions[i];
            int dx = Math.Abs(region.X - entityX);
            int dy = Math.Abs(region.Y - entityY);
            // Hit area is the 3x3 tiles around the region's centre, not its radius.
            if (dx <= 1 && dy <= 1)
            {
                map.Sounds.Regions.RemoveAt(i);
                // Keeps the selection on the same region: if selection 4 is kept and region 2 is
                // removed, the selection becomes 3.
                if (_selectedRegionIndex == i) _selectedRegionIndex = null;
                else if (_selectedRegionIndex > i) _selectedRegionIndex--;
                UI.DebugConsole.Instance.Log($"Removed sound region at ({region.X}, {region.Y})");
                return;
            }
        }
    }

    private void SelectSoundRegionAt(int entityX, int entityY)
    {
        var map = _mapLoader.CurrentMap;
        if (map == null) return;

        for (int i = 0; i < map.Sounds.Regions.Count; i++)
        {
            var region = map.Sounds.Regions[i];
            int dx = Math.Abs(region.X - entityX);
            int dy = Math.Abs(region.Y - entityY);
            // Uses a square of half-width Radius, so for radius 3 at (10,10) a click at (13,13)
            // selects here although FindRegionAt's circle misses it (18 > 9).
            if (dx <= region.Radius && dy <= region.Radius)
            {
                _selectedRegionIndex = i;
                LoadSelectedRegionProperties();
                UI.DebugConsole.Instance.Log($"Selected sound region: {region.SoundId}");
                return;
            }
        }

        // A click on empty ground clears the selection.
        _selectedRegionIndex = null;
    }

    // Drawing helpers
    private static void DrawRect(SpriteBatch sb, Texture2D pixel, Rectangle rect, Color color)
    {
        sb.Draw(pixel, rect, color);
    }

    private static void DrawBorder(SpriteBatch sb, Texture2D pixel, Rectangle rect, Color color, int thickness = 1)
    {
        // Four strips of the given thickness, drawn inside the rectangle's edges.
        sb.Draw(pixel, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
        sb.Draw(pixel, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
        sb.Draw(pixel, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
        sb.Draw(pixel, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
    }

    public void Dispose()
    {
        // Null-conditional because Initialize may never have run.
        _pixel?.Dispose();
    }
}
