/*
 * Debug panel that lists the effect names EffectManager reports, in two tabs. The user can narrow
 * them with a typed substring filter, select one, play it on the local player, or clear all
 * effects. Update must run every frame: it rebuilds each hit rectangle from the stored or default
 * position, detects mouse and key presses against the previous frame's input, and changes
 * selection, scroll and filter state. Draw only reads that state and those rectangles, so it
 * relies on Update having run while visible. Initialize must come first, since it creates the
 * pixel texture that all drawing uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Game.Rendering.Effects;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Debug UI window for testing effects. Toggle with F7.
    /// Displays lists of modern and legacy effects with play/clear buttons.
    /// </summary>
    public class EffectTesterUI : IUiSurface
    {
        // Panel dimensions
        private const int PanelWidth = 320;
        /// <summary>
        /// Fixed height: the stacked rows built in Update put the last info line at panelY + 433,
        /// inside these 500 px.
        /// </summary>
        private const int PanelHeight = 500;
        private const int Padding = 10;
        private const int TabHeight = 30;
        private const int ButtonHeight = 28;
        private const int ItemHeight = 24;
        private const int ScrollbarWidth = 12;
        private const int HeaderHeight = 35;
        private const int FilterHeight = 26;

        // Colors
        private static readonly Color PanelBg = new Color(20, 20, 30, 240);
        private static readonly Color TabBg = new Color(40, 40, 55, 255);
        private static readonly Color TabActiveBg = new Color(60, 80, 120, 255);
        private static readonly Color ItemBg = new Color(35, 35, 50, 255);
        private static readonly Color ItemHoverBg = new Color(50, 60, 80, 255);
        private static readonly Color ItemSelectedBg = new Color(70, 90, 130, 255);
        private static readonly Color ButtonBg = new Color(50, 100, 70, 255);
        private static readonly Color ButtonHoverBg = new Color(70, 130, 90, 255);
        private static readonly Color ClearButtonBg = new Color(120, 50, 50, 255);
        private static readonly Color ClearButtonHoverBg = new Color(150, 70, 70, 255);
        private static readonly Color BorderColor = new Color(80, 80, 100, 255);
        private static readonly Color TextColor = new Color(220, 220, 230, 255);
        private static readonly Color TextDimColor = new Color(150, 150, 160, 255);
        private static readonly Color ScrollbarBg = new Color(30, 30, 40, 255);
        private static readonly Color ScrollbarThumb = new Color(80, 80, 100, 255);

        // State
        private bool _isVisible;
        /// <summary>
        /// Hit rectangles are recomputed by Update on each visible frame and shifted in place by
        /// UiMove. Draw and IsMouseOver read whatever was last stored.
        /// </summary>
        private Rectangle _panelRect;
        private Rectangle _modernTabRect;
        private Rectangle _legacyTabRect;
        private Rectangle _listRect;
        private Rectangle _playButtonRect;
        private Rectangle _clearButtonRect;
        private Rectangle _reloadButtonRect;
        private Rectangle _scrollbarRect;
        private bool _isModernTab = true;
        /// <summary>
        /// _selectedIndex and _hoveredIndex index the filtered list being shown, not the full list,
        /// and -1 means none. Changes of tab, filter or reload reset the selection, because the
        /// same index would then name a different effect.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// Index of the first visible row, kept between 0 and the item count minus the visible
        /// rows.
        /// </summary>
        private int _scrollOffset = 0;
        private int _hoveredIndex = -1;
        private bool _playHovered;
        private bool _clearHovered;
        private bool _reloadHovered;
        private bool _modernTabHovered;
        private bool _legacyTabHovered;
        /// <summary>
        /// Null until the panel is dragged. While null, Update places the panel 20 px from the
        /// viewport's right edge at y = 100.
        /// </summary>
        private Point? _uiPosition;

        // Scrollbar drag state
        private bool _isDraggingScrollbar;
        /// <summary>
        /// Mouse Y and scroll offset captured when a drag starts. The offset during a drag comes
        /// from the total movement since then, not from frame-to-frame deltas.
        /// </summary>
        private int _scrollDragStartY;
        private int _scrollDragStartOffset;

        // Filter/search state
        private Rectangle _filterRect;
        private string _filterText = "";
        private bool _filterFocused;
        /// <summary>
        /// The tabs show these lists. With an empty filter they are the same list objects as the
        /// full lists, not copies.
        /// </summary>
        private List<string> _filteredModernEffects = new();
        private List<string> _filteredLegacyEffects = new();

        // Input state tracking
        private KeyboardState _previousKeyState;
        /// <summary>
        /// Previous frame's input, used to find presses that begin this frame.
        /// </summary>
        private MouseState _previousMouseState;

        // Effect lists
        private List<string> _modernEffects = new();
        private List<string> _legacyEffects = new();

        // Dependencies
        private readonly EffectManager _effectManager;
        /// <summary>
        /// Called each time Play is clicked, so it reflects the local player at that moment.
        /// </summary>
        private readonly Func<uint> _getLocalPlayerUID;
        private readonly GraphicsDevice _graphicsDevice;

        // Textures
        private Texture2D? _pixel;

        public bool IsVisible => _isVisible;

        /// <summary>
        /// Uses the panel rectangle from the last Update, so before the first visible Update the
        /// rectangle is empty and this returns false. Initialize registers this method with
        /// UIInputBlocker.
        /// </summary>
        public bool IsMouseOver(int mouseX, int mouseY)
        {
            if (!_isVisible) return false;
            return _panelRect.Contains(mouseX, mouseY);
        }

        /// <summary>
        /// Only stores dependencies. The texture and lists are created in Initialize.
        /// </summary>
        public EffectTesterUI(EffectManager effectManager, Func<uint> getLocalPlayerUID, GraphicsDevice graphicsDevice)
        {
            _effectManager = effectManager;
            _getLocalPlayerUID = getLocalPlayerUID;
            _graphicsDevice = graphicsDevice;
        }

        public void Initialize()
        {
            // Create 1x1 pixel texture
            _pixel = new Texture2D(_graphicsDevice, 1, 1);
            // A white texel lets spriteBatch.Draw with a tint paint solid rectangles in that tint.
            _pixel.SetData(new[] { Color.White });

            // Paired with the unregister in Dispose, which passes the same method.
            UIInputBlocker.RegisterMouseOverCheck(IsMouseOver);
            PopulateEffectLists();
        }

        /// <summary>
        /// Called by Toggle, by the Reload button and possibly from outside. It does not reset
        /// scroll or selection itself, so Toggle and the Reload handler do that afterwards.
        /// </summary>
        public void RefreshEffectLists()
        {
            // Reload modern effects from disk (picks up hot-reloaded changes)
            _effectManager.ReloadModernEffects();
            PopulateEffectLists();
        }

        /// <summary>
        /// Replaces both full lists with freshly sorted copies, then re-derives the filtered lists
        /// so they never refer to the old ones.
        /// </summary>
        private void PopulateEffectLists()
        {
            // Get all modern effects sorted alphabetically
            _modernEffects = _effectManager.GetModernEffects().OrderBy(e => e).ToList();

            // Get all legacy effects sorted alphabetically
            _legacyEffects = _effectManager.GetLegacyEffects().OrderBy(e => e).ToList();

            // Apply current filter (if any) while preserving it through reloads
            ApplyFilter();

            LogFile.Write($"[EffectTesterUI] Loaded {_modernEffects.Count} modern, {_legacyEffects.Count} legacy effects");
        }

        /// <summary>
        /// Case-insensitive substring match over each full list: the filter "fire" keeps "FireBall"
        /// and "campfire". An empty filter skips copying and shares the full lists.
        /// </summary>
        private void ApplyFilter()
        {
            if (string.IsNullOrEmpty(_filterText))
            {
                _filteredModernEffects = _modernEffects;
                _filteredLegacyEffects = _legacyEffects;
                return;
            }

            _filteredModernEffects = _modernEffects.Where(e =>
                e.Contains(_filterText, StringComparison.OrdinalIgnoreCase)).ToList();
            _filteredLegacyEffects = _legacyEffects.Where(e =>
                e.Contains(_filterText, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Opening clears the filter before refreshing, so PopulateEffectLists applies an empty
        /// filter; then scroll, selection and focus are reset. Closing leaves all state untouched.
        /// Show and Hide change visibility only and do none of this.
        /// </summary>
        public void Toggle()
        {
            _isVisible = !_isVisible;
            if (_isVisible)
            {
                _filterText = "";
                RefreshEffectLists();
                _scrollOffset = 0;
                _selectedIndex = -1;
                _filterFocused = false;
            }
        }

        public void Show() => _isVisible = true;
        public void Hide() => _isVisible = false;

        public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState, Rectangle viewport)
        {
            // Input is recorded even while hidden, so a button or key already held when the panel
            // opens is not seen as a new press.
            if (!_isVisible)
            {
                _previousMouseState = mouseState;
                _previousKeyState = keyState;
                return;
            }

            // Position panel (top right)
            int panelX = _uiPosition?.X ?? (viewport.Width - PanelWidth - 20);
            int panelY = _uiPosition?.Y ?? 100;
            _panelRect = new Rectangle(panelX, panelY, PanelWidth, PanelHeight);

            // Tab positions
            int contentX = panelX + Padding;
            // contentWidth = 320 − 20 = 300. Two tabs with a 5 px gap get (300 − 5) / 2 = 147 px
            // each.
            int contentWidth = PanelWidth - Padding * 2;
            int tabWidth = (contentWidth - 5) / 2;
            _modernTabRect = new Rectangle(contentX, panelY + HeaderHeight, tabWidth, TabHeight);
            _legacyTabRect = new Rectangle(contentX + tabWidth + 5, panelY + HeaderHeight, tabWidth, TabHeight);

            // Filter box position
            int filterY = panelY + HeaderHeight + TabHeight + 5;
            _filterRect = new Rectangle(contentX, filterY, contentWidth, FilterHeight);

            // List position - from filter to above buttons
            int listY = filterY + FilterHeight + 5;
            // 268 / ItemHeight 24 gives 11 whole visible rows; the remaining 4 px stay empty.
            int listHeight = 268;
            // The list gives up ScrollbarWidth plus a 2 px gap on its right for the scrollbar.
            _listRect = new Rectangle(contentX, listY, contentWidth - ScrollbarWidth - 2, listHeight);
            _scrollbarRect = new Rectangle(contentX + contentWidth - ScrollbarWidth, listY, ScrollbarWidth, listHeight);

            // Button positions
            int buttonY = listY + listHeight + Padding;
            int buttonWidth = (contentWidth - 20) / 3;
            _playButtonRect = new Rectangle(contentX, buttonY, buttonWidth, ButtonHeight);
            _clearButtonRect = new Rectangle(contentX + buttonWidth + Padding, buttonY, buttonWidth, ButtonHeight);
            _reloadButtonRect = new Rectangle(contentX + buttonWidth * 2 + Padding * 2, buttonY, buttonWidth, ButtonHeight);

            // Input handling
            var mousePoint = new Point(mouseState.X, mouseState.Y);
            // A click is the frame the left button goes from released to pressed. leftDragging is
            // true on every frame the button is held.
            bool leftClicked = mouseState.LeftButton == ButtonState.Pressed &&
                               _previousMouseState.LeftButton == ButtonState.Released;
            bool leftDragging = mouseState.LeftButton == ButtonState.Pressed;

            _modernTabHovered = _modernTabRect.Contains(mousePoint);
            _legacyTabHovered = _legacyTabRect.Contains(mousePoint);
            _playHovered = _playButtonRect.Contains(mousePoint);
            _clearHovered = _clearButtonRect.Contains(mousePoint);
            _reloadHovered = _reloadButtonRect.Contains(mousePoint);

            // Filter box focus and text input
            if (leftClicked)
            {
                _filterFocused = _filterRect.Contains(mousePoint);
            }

            if (_filterFocused)
            {
                bool filterChanged = false;
                // Only keys newly down this frame are handled, so holding a key types one
                // character with no repeat.
                foreach (var key in keyState.GetPressedKeys())
                {
                    if (_previousKeyState.IsKeyUp(key))
                    {
                        // Backspace on an empty filter does nothing and does not count as a
                        // change.
                        if (key == Keys.Back && _filterText.Length > 0)
                        {
                            _filterText = _filterText.Substring(0, _filterText.Length - 1);
                            filterChanged = true;
                        }
                        else if (key == Keys.Escape)
                        {
                            _filterText = "";
                            _filterFocused = false;
                            filterChanged = true;
                        }
                        else if (key >= Keys.A && key <= Keys.Z)
                        {
                            // Shift gives uppercase, but matching ignores case, so it only changes
                            // the displayed text.
                            bool shift = keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift);
                            char c = (char)('a' + (key - Keys.A));
                            if (shift) c = char.ToUpper(c);
                            _filterText += c;
                            filterChanged = true;
                        }
                        else if (key >= Keys.D0 && key <= Keys.D9)
                        {
                            _filterText += (char)('0' + (key - Keys.D0));
                            filterChanged = true;
                        }
                        else if (key == Keys.OemMinus || key == Keys.Subtract)
                        {
                            _filterText += "-";
                            filterChanged = true;
                        }
                        else if (key == Keys.OemPeriod)
                        {
                            _filterText += ".";
                            filterChanged = true;
                        }
                        else if (key == Keys.Space)
                        {
                            _filterText += " ";
                            filterChanged = true;
                        }
                    }
                }
                // Indices into the old filtered list mean nothing after refiltering, so scroll and
                // selection go back to the start.
                if (filterChanged)
                {
                    ApplyFilter();
                    _scrollOffset = 0;
                    _selectedIndex = -1;
                }
            }

            // Tab switching
            if (leftClicked)
            {
                if (_modernTabHovered && !_isModernTab)
                {
                    _isModernTab = true;
                    _scrollOffset = 0;
                    _selectedIndex = -1;
                }
                else if (_legacyTabHovered && _isModernTab)
                {
                    _isModernTab = false;
                    _scrollOffset = 0;
                    _selectedIndex = -1;
                }
            }

            // Get current list (use filtered lists)
            var currentList = _isModernTab ? _filteredModernEffects : _filteredLegacyEffects;
            int visibleItems = _listRect.Height / ItemHeight;
            int maxScroll = Math.Max(0, currentList.Count - visibleItems);

            // Scroll wheel support for list and scrollbar
            int scrollDelta = (_previousMouseState.ScrollWheelValue - mouseState.ScrollWheelValue) / 120;
            if (_listRect.Contains(mousePoint) || _scrollbarRect.Contains(mousePoint))
            {
                _scrollOffset = Math.Clamp(_scrollOffset + scrollDelta, 0, maxScroll);
            }

            // Scrollbar dragging
            if (leftClicked && _scrollbarRect.Contains(mousePoint))
            {
                _isDraggingScrollbar = true;
                _scrollDragStartY = mousePoint.Y;
                _scrollDragStartOffset = _scrollOffset;
            }

            if (_isDraggingScrollbar)
            {
                if (leftDragging)
                {
                    // Dragging the full list height scrolls through the whole item count. With 50
                    // items, dragging down 67 px gives ratio 0.25, so the offset becomes start +
                    // 12, then is clamped to 0..maxScroll.
                    float dragRatio = (float)(mousePoint.Y - _scrollDragStartY) / _listRect.Height;
                    _scrollOffset = Math.Clamp(_scrollDragStartOffset + (int)(dragRatio * currentList.Count), 0, maxScroll);
                }
                else
                {
                    // The drag ends on the first frame the button is up, even if the cursor has
                    // left the scrollbar.
                    _isDraggingScrollbar = false;
                }
            }

            // Item selection and hover
            _hoveredIndex = -1;
            if (_listRect.Contains(mousePoint))
            {
                int relativeY = mousePoint.Y - _listRect.Y;
                int itemIndex = _scrollOffset + (relativeY / ItemHeight);
                if (itemIndex >= 0 && itemIndex < currentList.Count)
                {
                    _hoveredIndex = itemIndex;
                    if (leftClicked)
                    {
                        _selectedIndex = itemIndex;
                    }
                }
            }

            // Play button
            if (leftClicked && _playHovered && _selectedIndex >= 0 && _selectedIndex < currentList.Count)
            {
                string effectName = currentList[_selectedIndex];
                uint playerUID = _getLocalPlayerUID();
                // A UID of 0 from the callback skips both playback and logging.
                if (playerUID != 0)
                {
                    if (_isModernTab)
                        _effectManager.PlayModern(effectName, playerUID);
                    else
                        _effectManager.PlayLegacy(effectName, playerUID);
                    LogFile.Write($"[EffectTesterUI] Playing '{effectName}' ({(_isModernTab ? "modern" : "legacy")}) on player UID={playerUID}");
                }
            }

            // Clear button
            if (leftClicked && _clearHovered)
            {
                _effectManager.ClearAllEffects();
            }

            // Reload button
            if (leftClicked && _reloadHovered)
            {
                RefreshEffectLists();
                _scrollOffset = 0;
                _selectedIndex = -1;
            }

            // Stored last, so the next frame's press checks compare against this frame.
            _previousMouseState = mouseState;
            _previousKeyState = keyState;
        }

        /// <summary>
        /// Only reads state prepared by Update. Returns early until Initialize has created the
        /// pixel texture.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, FontSystem fontSystem)
        {
            if (!_isVisible || _pixel == null) return;

            var font14 = fontSystem.GetFont(14);
            var font12 = fontSystem.GetFont(12);

            // Theme palette for procedural chrome
            var palette = new ThemePalette();

            // Panel background via procedural chrome
            ProceduralUI.DrawPanel(spriteBatch, _pixel, _panelRect, palette);

            // Cartouche header title
            var headerRect = new Rectangle(_panelRect.X + Padding, _panelRect.Y + 2, _panelRect.Width - 48, ButtonHeight);
            ProceduralUI.DrawCartouche(spriteBatch, _pixel, headerRect, palette, "Effect Tester (F7)", fontSystem, icon: UiIcon.Skills);

            // Tabs
            DrawRect(spriteBatch, _modernTabRect, _isModernTab ? TabActiveBg : (_modernTabHovered ? ItemHoverBg : TabBg));
            DrawRect(spriteBatch, _legacyTabRect, !_isModernTab ? TabActiveBg : (_legacyTabHovered ? ItemHoverBg : TabBg));

            // With a filter active, a tab shows matches over total, such as "Modern (3/40)";
            // otherwise it shows just the total.
            string modernLabel = string.IsNullOrEmpty(_filterText) ? $"Modern ({_modernEffects.Count})" : $"Modern ({_filteredModernEffects.Count}/{_modernEffects.Count})";
            string legacyLabel = string.IsNullOrEmpty(_filterText) ? $"Legacy ({_legacyEffects.Count})" : $"Legacy ({_filteredLegacyEffects.Count}/{_legacyEffects.Count})";
            var modernSize = font12.MeasureString(modernLabel);
            var legacySize = font12.MeasureString(legacyLabel);

            // Labels are centered by halving the difference between the tab size and the measured
            // text size.
            font12.DrawText(spriteBatch, modernLabel,
                new Vector2(_modernTabRect.X + (_modernTabRect.Width - modernSize.X) / 2, _modernTabRect.Y + (TabHeight - modernSize.Y) / 2),
                _isModernTab ? TextColor : TextDimColor);

            font12.DrawText(spriteBatch, legacyLabel,
                new Vector2(_legacyTabRect.X + (_legacyTabRect.Width - legacySize.X) / 2, _legacyTabRect.Y + (TabHeight - legacySize.Y) / 2),
                !_isModernTab ? TextColor : TextDimColor);

            // Filter box
            DrawRect(spriteBatch, _filterRect, _filterFocused ? new Color(45, 45, 60, 255) : ItemBg);
            DrawBorder(spriteBatch, _filterRect, _filterFocused ? TabActiveBg : BorderColor);
            // An empty, unfocused box shows a dim placeholder. A focused box appends a bar as a
            // caret after any text.
            string filterDisplay = string.IsNullOrEmpty(_filterText) ?
                (_filterFocused ? "|" : "Filter...") :
                (_filterText + (_filterFocused ? "|" : ""));
            var filterTextColor = string.IsNullOrEmpty(_filterText) && !_filterFocused ? TextDimColor : TextColor;
            font12.DrawText(spriteBatch, filterDisplay,
                new Vector2(_filterRect.X + 6, _filterRect.Y + (_filterRect.Height - font12.LineHeight) / 2),
                filterTextColor);

            // Effect list background
            DrawRect(spriteBatch, _listRect, ItemBg);

            // Effect list items
            var currentList = _isModernTab ? _filteredModernEffects : _filteredLegacyEffects;
            int visibleItems = _listRect.Height / ItemHeight;

            // Stops at whichever comes first, the 11 visible rows or the end of the list, so a
            // short list leaves the background showing below it.
            for (int i = 0; i < visibleItems && _scrollOffset + i < currentList.Count; i++)
            {
                int itemIndex = _scrollOffset + i;
                var itemRect = new Rectangle(_listRect.X, _listRect.Y + i * ItemHeight, _listRect.Width, ItemHeight);

                Color itemBg = ItemBg;
                // Selection wins over hover when both apply to the same row.
                if (itemIndex == _selectedIndex)
                    itemBg = ItemSelectedBg;
                else if (itemIndex == _hoveredIndex)
                    itemBg = ItemHoverBg;

                DrawRect(spriteBatch, itemRect, itemBg);

                // Truncate long names
                string name = currentList[itemIndex];
                // Names over 32 characters become their first 29 plus an ellipsis, exactly 32
                // characters.
                if (name.Length > 32)
                    name = name.Substring(0, 29) + "...";

                font12.DrawText(spriteBatch, name,
                    new Vector2(itemRect.X + 5, itemRect.Y + (ItemHeight - font12.LineHeight) / 2),
                    TextColor);
            }

            // Scrollbar
            DrawRect(spriteBatch, _scrollbarRect, ScrollbarBg);
            // No thumb is drawn when every item fits.
            if (currentList.Count > visibleItems)
            {
                // Thumb height is the visible fraction of the list, at least 20 px, and its
                // position maps offset 0..maxScroll onto the free track. Example: 11 of 44 items
                // gives 67 px, and offset 33 of 33 puts the thumb 201 px down, at the bottom.
                float scrollRatio = (float)visibleItems / currentList.Count;
                int thumbHeight = Math.Max(20, (int)(_scrollbarRect.Height * scrollRatio));
                float maxScroll = Math.Max(1, currentList.Count - visibleItems);
                float thumbPos = (float)_scrollOffset / maxScroll;
                int thumbY = _scrollbarRect.Y + (int)((_scrollbarRect.Height - thumbHeight) * thumbPos);
                var thumbRect = new Rectangle(_scrollbarRect.X + 2, thumbY, _scrollbarRect.Width - 4, thumbHeight);
                DrawRect(spriteBatch, thumbRect, ScrollbarThumb);
            }

            // Buttons using procedural chrome
            var playState = _playHovered ? ProceduralUI.ButtonState.Hovered : ProceduralUI.ButtonState.Normal;
            var clearState = _clearHovered ? ProceduralUI.ButtonState.Hovered : ProceduralUI.ButtonState.Normal;
            var reloadState = _reloadHovered ? ProceduralUI.ButtonState.Hovered : ProceduralUI.ButtonState.Normal;

            ProceduralUI.DrawIconButton(spriteBatch, _pixel, _playButtonRect, palette, playState, UiIcon.Skills, "Play", fontSystem, fontSize: 14);
            ProceduralUI.DrawIconButton(spriteBatch, _pixel, _clearButtonRect, palette, clearState, UiIcon.Settings, "Clear", fontSystem, fontSize: 14);
            ProceduralUI.DrawIconButton(spriteBatch, _pixel, _reloadButtonRect, palette, reloadState, UiIcon.Compose, "Reload", fontSystem, fontSize: 14);

            // Active effects info (row below buttons)
            int infoY = _clearButtonRect.Bottom + Padding;
            string activeInfo = $"Active: {_effectManager.ActiveModernEffectCount} effects, {_effectManager.TotalParticleCount} particles";
            font12.DrawText(spriteBatch, activeInfo, new Vector2(_panelRect.X + Padding, infoY), TextDimColor);

            // Selected effect name
            if (_selectedIndex >= 0 && _selectedIndex < currentList.Count)
            {
                string selectedName = "Selected: " + currentList[_selectedIndex];
                // Truncated to 38 characters in the same way as list names.
                if (selectedName.Length > 38) selectedName = selectedName.Substring(0, 35) + "...";
                font12.DrawText(spriteBatch, selectedName, new Vector2(_panelRect.X + Padding, infoY + 16), TextDimColor);
            }
        }

        /// <summary>
        /// Stretches the 1x1 white pixel over the rectangle, tinted with the color.
        /// </summary>
        private void DrawRect(SpriteBatch spriteBatch, Rectangle rect, Color color)
        {
            spriteBatch.Draw(_pixel, rect, color);
        }

        /// <summary>
        /// Draws four strips inside the rectangle's edges, so the border never enlarges its outer
        /// size.
        /// </summary>
        private void DrawBorder(SpriteBatch spriteBatch, Rectangle rect, Color color, int thickness = 1)
        {
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
        }

        /// <summary>
        /// Undoes Initialize. The pixel is null-checked because Dispose may run without Initialize.
        /// </summary>
        public void Dispose()
        {
            UIInputBlocker.UnregisterMouseOverCheck(IsMouseOver);
            _pixel?.Dispose();
        }

        // IUiSurface implementation
        bool IUiSurface.UiVisible => IsVisible;
        Rectangle IUiSurface.UiBounds => _panelRect;
        /// <summary>
        /// Only the top 280 × 35 strip, the header, acts as a drag handle.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds => new Rectangle(_panelRect.X, _panelRect.Y, 280, HeaderHeight);
        /// <summary>
        /// Stores the new position, so later Updates, which rebuild every rectangle from it, keep
        /// the panel where it was dropped. Also shifts the current rectangles so hit tests and
        /// drawing agree before that happens.
        /// </summary>
        void IUiSurface.UiMove(Point d)
        {
            _uiPosition = _panelRect.Location + d;
            _panelRect.Offset(d); _modernTabRect.Offset(d); _legacyTabRect.Offset(d);
            _listRect.Offset(d); _playButtonRect.Offset(d); _clearButtonRect.Offset(d);
            _reloadButtonRect.Offset(d); _scrollbarRect.Offset(d); _filterRect.Offset(d);
        }
    }
}
