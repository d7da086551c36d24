/*
 * Shows a draggable window that lists monster names and sends a locate query for the chosen one.
 * Names come from the _getNames callback on Show and every 0.2 seconds while the window is open.
 * They are deduplicated and sorted case-insensitively, then narrowed by case-insensitive substring
 * match against the typed text. Typed characters arrive through OnTextInput, while Update handles
 * blinking, the "Searching" dots, Esc, dragging, list hover, wheel scrolling and clicks once per
 * frame. Locate passes the trimmed text to _sendQuery and keeps the dots cycling until SetResult
 * reports a reply. Draw must run after Update, because its hover highlights read the mouse state
 * that Update last stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenraDex.Core.Network.Packets;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// /mli locator window: a searchable list of monsters on the current map (built from
    /// MsgMapMob kinds the client has received). Type to filter, click a name then Locate to
    /// auto-walk and target the nearest live instance.
    /// </summary>
    public class MonsterLocatorWindow : IUiSurface
    {
        // ── Layout constants (Taming-menu style fixed rects around _windowRect) ──
        private const int WindowWidth = 360;
        private const int WindowHeight = 440;
        private const int TitleBarHeight = 28;
        private const int Padding = 12;
        private const int InputHeight = 28;
        private const int ListItemHeight = 22;
        private const int ButtonHeight = 30;
        private const int ResultAreaHeight = 56;
        /// <summary>
        /// Stacked from the top, the window holds the title bar, the input field, this label, the
        /// list, the result area and the Locate button, each separated by Padding.
        /// </summary>
        private const int ListLabelHeight = 16; // "N monsters nearby:" above the list

        // ── State ──
        private readonly Theme _theme;
        private bool _isVisible;
        private Rectangle _windowRect;
        private string _input = "";
        private bool _caretVisible = true;
        private float _caretBlink;
        private List<string> _allNames = new List<string>();
        /// <summary>
        /// When the input is blank, this list is the same instance as _allNames. Both lists are
        /// only ever replaced, never changed in place.
        /// </summary>
        private List<string> _filteredNames = new List<string>();
        private int _scrollOffset;     // first visible row index into _filteredNames
        /// <summary>
        /// Index into _filteredNames of the row under the cursor, or -1 when there is none. Update
        /// recomputes it every visible frame.
        /// </summary>
        private int _hoveredIndex = -1;
        private string _resultMessage = "";
        /// <summary>
        /// Colour for _resultMessage. It is set by Show, Locate and SetResult.
        /// </summary>
        private Color _resultColor;
        /// <summary>
        /// Previous-frame input used for press edge detection. After Update returns, it also holds
        /// the current mouse, which Draw uses for button hover.
        /// </summary>
        private MouseState _prevMouse;
        private KeyboardState _prevKeys;
        /// <summary>
        /// Cleared at the start of every Update. It is true when the window used this frame's mouse
        /// press, so the caller can skip world interaction.
        /// </summary>
        private bool _consumedClick;
        /// <summary>
        /// Fallback screen size used for drag clamping until Show supplies the real one.
        /// </summary>
        private int _screenWidth = 1920;
        private int _screenHeight = 1080;

        // Drag state — handled locally (the mli window is not tracked by NpcWindowManager)
        private bool _isDragging;
        /// <summary>
        /// Cursor position relative to the window's top-left corner when the drag began. Keeping it
        /// stops the window from jumping to the cursor.
        /// </summary>
        private Point _dragOffset;

        // Callbacks wired by Game1 when constructing the window.
        private readonly Func<IReadOnlyList<string>> _getNames;
        /// <summary>
        /// Receives the trimmed search text. The reply is expected to come back through SetResult.
        /// </summary>
        private readonly Action<string> _sendQuery;

        // Searching animation state — dots cycle while the server walks to find the monster.
        private bool _isWaitingForResponse;
        /// <summary>
        /// Grows by 4 per second while waiting. Its integer part modulo 4 gives the number of dots.
        /// </summary>
        private float _pendingDots;
        // Live name refresh — re-fetch the nearby-monster list at a steady cadence
        // while the window is open, so entity binding catches mobs the server-side
        // filter accepted but the client hadn't materialised at the moment of the
        // /mli trigger.
        private const float NameRefreshIntervalSeconds = 0.2f;
        private float _nameRefreshTimer;

        public bool IsVisible => _isVisible;
        /// <summary>
        /// Valid only for the frame of the most recent Update call.
        /// </summary>
        public bool ConsumedClick => _consumedClick;

        // ───────────────────────────────────────────────────────────────────────────
        public MonsterLocatorWindow(Func<IReadOnlyList<string>> getMonsterNames, Action<string> sendLocateQuery, Theme theme)
        {
            _getNames = getMonsterNames;
            _sendQuery = sendLocateQuery;
            _theme = theme;
        }

        /// <summary>Populated from the server MsgName reply.</summary>
        public void SetResult(string message, Color color)
        {
            // A null message is stored as empty, which Draw treats as having no result to show.
            _resultMessage = message ?? string.Empty;
            _resultColor = color;
            // Clearing this stops Update from overwriting _resultMessage with the dots.
            _isWaitingForResponse = false; // stop the "Searching…" animation
        }

        /// <summary>True when (mouseX, mouseY) is over the locator window — Game1 uses this
        /// to suppress game-world clicks while the window is focused.</summary>
        public bool IsMouseOver(int mouseX, int mouseY)
            => _isVisible && _windowRect.Contains(mouseX, mouseY);

        // Called by Game1 when the user runs /mli or /mobs.
        public void Show(int screenWidth, int screenHeight)
        {
            // Each opening starts with empty input, no result, the top of the list and no drag in
            // progress. The position is re-centred every time.
            _isVisible = true;
            _input = "";
            _resultMessage = "";
            _resultColor = _theme.Palette.InkDark;
            _scrollOffset = 0;
            _isDragging = false;
            // A zero timer makes the next automatic refresh happen 0.2 s after opening. The names
            // are also fetched right away below.
            _nameRefreshTimer = 0f;
            _screenWidth = screenWidth;
            _screenHeight = screenHeight;
            RefreshNames();
            // Centred on screen. For example, at 1920×1080 the window opens at (780, 320).
            _windowRect = new Rectangle(
                (screenWidth - WindowWidth) / 2,
                (screenHeight - WindowHeight) / 2,
                WindowWidth, WindowHeight);
        }

        /// <summary>
        /// Only visibility changes here. Input and results stay as they are until the next Show
        /// resets them.
        /// </summary>
        public void Hide() => _isVisible = false;

        // Routed from chat system text input.
        public void OnTextInput(char c)
        {
            // Characters that arrive while the window is hidden are ignored, so chat typing does
            // not leak into the search field.
            if (!_isVisible) return;

            // Backspace
            if (c == '\b')
            {
                // Does nothing when the input is empty, but the scroll and result are still reset
                // below.
                if (_input.Length > 0) _input = _input[..^1];
                // The filter changes with the text, so the list returns to its first row.
                _scrollOffset = 0;
                _resultMessage = "";
                return;
            }

            // Enter
            if (c == '\r' || c == '\n')
            {
                // Enter takes the same path as the Locate button, including the empty-input
                // message.
                Locate();
                return;
            }

            // Filter printable characters
            if (c < 32 || c == 127) return;
            // Input is capped at 40 characters, and any further characters are dropped without
            // notice.
            if (_input.Length >= 40) return;
            _input += c;
            _scrollOffset = 0;
            _resultMessage = "";
        }

        // Drag-move the window by its title bar.
        public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState)
        {
            // While hidden, the input snapshots are still stored. This keeps a button held at the
            // moment of Show from counting as a new press.
            _consumedClick = false;
            if (!_isVisible) { _prevMouse = mouseState; _prevKeys = keyState; return; }

            // Caret blink
            _caretBlink += (float)gameTime.ElapsedGameTime.TotalSeconds;
            // The caret toggles every 0.5 s, so one full blink cycle lasts 1 s.
            if (_caretBlink >= 0.5f) { _caretBlink = 0f; _caretVisible = !_caretVisible; }

            // Searching animation: cycle "Searching…" dots while waiting for the server's
            // reply. Stops once SetResult is called.
            if (_isWaitingForResponse)
            {
                _pendingDots += (float)gameTime.ElapsedGameTime.TotalSeconds * 4f; // 4 dots/sec
                // After 0.6 s, _pendingDots is 2.4, giving "Searching..". At 1.0 s it reaches 4,
                // and 4 % 4 wraps back to no dots.
                int dotCount = (int)_pendingDots % 4;
                _resultMessage = "Searching" + new string('.', dotCount);
            }

            // Names are refreshed on a timer even while the user is typing. The filter and scroll
            // clamp are reapplied after each refresh.
            _nameRefreshTimer += (float)gameTime.ElapsedGameTime.TotalSeconds;
            if (_nameRefreshTimer >= NameRefreshIntervalSeconds)
            {
                _nameRefreshTimer = 0f;
                RefreshNames();
            }

            // Close on Esc
            if (keyState.IsKeyDown(Keys.Escape) && _prevKeys.IsKeyDown(Keys.Escape) == false)
            {
                // This returns right away so that no hover or click handling runs on the frame the
                // window closes. The saved key state stops a held Esc from firing again.
                Hide();
                _prevMouse = mouseState;
                _prevKeys = keyState;
                return;
            }

            // Recompute filtered list any frame input changed
            UpdateFilteredNames();

            var mousePoint = new Point(mouseState.X, mouseState.Y);
            bool mouseDown = mouseState.LeftButton == ButtonState.Pressed;
            bool mousePrevDown = _prevMouse.LeftButton == ButtonState.Pressed;
            // Only the transition from released to pressed counts as a click. Holding the button
            // never repeats it.
            bool mouseClick = mouseDown && !mousePrevDown;

            // Title bar drag
            var titleRect = new Rectangle(_windowRect.X, _windowRect.Y, _windowRect.Width, TitleBarHeight);
            if (_isDragging)
            {
                // Releasing the button anywhere ends the drag.
                if (!mouseDown) _isDragging = false;
                else
                {
                    _windowRect.X = mousePoint.X - _dragOffset.X;
                    _windowRect.Y = mousePoint.Y - _dragOffset.Y;
                    // The clamp keeps at least 80 px of the window on screen horizontally. With a
                    // 360 px window, X stays between -280 and screenWidth-80. Y keeps the title
                    // bar between the top edge and the bottom edge.
                    int minX = -_windowRect.Width + 80, maxX = _screenWidth - 80;
                    int minY = 0, maxY = _screenHeight - TitleBarHeight;
                    _windowRect.X = Math.Clamp(_windowRect.X, minX, maxX);
                    _windowRect.Y = Math.Clamp(_windowRect.Y, minY, maxY);
                    // Every frame of a drag counts as consumed, so the game world does not react
                    // while the window is moving.
                    _consumedClick = true;
                }
            }
            else if (mouseClick && titleRect.Contains(mousePoint))
            {
                // Title bar X close-button check (delegated below); otherwise start drag
                if (!GetCloseButtonRect().Contains(mousePoint))
                {
                    // The close button sits inside the title strip, so a press on it skips this
                    // branch and is handled by the click handlers below.
                    _isDragging = true;
                    _dragOffset = new Point(mousePoint.X - _windowRect.X, mousePoint.Y - _windowRect.Y);
                    _consumedClick = true;
                    _prevMouse = mouseState;
                    _prevKeys = keyState;
                    // This returns early so the press that starts a drag cannot also trigger a
                    // click handler.
                    return;
                }
            }

            // List hover/scroll
            var listRect = GetListRect();
            _hoveredIndex = -1;
            if (listRect.Contains(mousePoint))
            {
                // The row comes from the offset inside the list. For example, rel = 50 with
                // _scrollOffset = 3 gives row 3 + 50/22 = 5.
                int rel = mousePoint.Y - listRect.Y;
                int row = _scrollOffset + (rel / ListItemHeight);
                if (row >= 0 && row < _filteredNames.Count) _hoveredIndex = row;
            }
            int scrollDelta = mouseState.ScrollWheelValue - _prevMouse.ScrollWheelValue;
            if (scrollDelta != 0 && listRect.Contains(mousePoint))
            {
                // The wheel delta is divided by 120 per notch, and integer division drops smaller
                // deltas. A positive delta (wheel up) lowers the offset and scrolls toward the
                // top.
                int wheelClicks = scrollDelta / 120;
                _scrollOffset = Math.Clamp(_scrollOffset - wheelClicks, 0,
                    Math.Max(0, _filteredNames.Count - VisibleListRows()));
            }

            // Click handlers — order top to bottom
            if (mouseClick)
            {
                // Handlers are checked in this order and at most one runs. A list row wins over
                // the other regions.
                if (_hoveredIndex >= 0 && _hoveredIndex < _filteredNames.Count)
                {
                    // One click → fill field AND fire Locate that instant.
                    _input = _filteredNames[_hoveredIndex];
                    Locate();
                    _consumedClick = true;
                }
                else if (GetLocateButtonRect().Contains(mousePoint))
                {
                    Locate();
                    _consumedClick = true;
                }
                else if (GetCloseButtonRect().Contains(mousePoint))
                {
                    Hide();
                    _consumedClick = true;
                }
                else if (_windowRect.Contains(mousePoint))
                {
                    // Any other press inside the window is still claimed so that it does not reach
                    // the game world.
                    _consumedClick = true; // clicked inside window — block game-world click
                }
            }

            // These snapshots must be stored on every path through Update, or the next frame's
            // edge detection would compare against stale input.
            _prevMouse = mouseState;
            _prevKeys = keyState;
        }

        // ───────────────────────────────────────────────────────────────────────────
        // Naming + filtering
        // ───────────────────────────────────────────────────────────────────────────
        private void RefreshNames()
        {
            // Distinct keeps the first casing it meets for each name. A null return from _getNames
            // would throw here.
            _allNames = _getNames()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Filtering runs again so the visible list tracks newly fetched names without waiting
            // for input to change.
            UpdateFilteredNames();
        }

        private void UpdateFilteredNames()
        {
            // Whitespace-only input shows every name. Other input is matched as typed, so
            // surrounding spaces take part in the match.
            if (string.IsNullOrWhiteSpace(_input))
            {
                _filteredNames = _allNames;
            }
            else
            {
                _filteredNames = _allNames
                    .Where(n => n.Contains(_input, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            // Clamp scroll offset if it walked past the new list end
            int maxScroll = Math.Max(0, _filteredNames.Count - VisibleListRows());
            // For example, with 10 visible rows, an offset of 20 and a list that shrinks to 12
            // matches, the offset drops to 2.
            if (_scrollOffset > maxScroll) _scrollOffset = maxScroll;
        }

        // ───────────────────────────────────────────────────────────────────────────
        // Locate (server dispatch)
        // ───────────────────────────────────────────────────────────────────────────
        private void Locate()
        {
            if (string.IsNullOrWhiteSpace(_input))
            {
                // An empty query is never sent. Only a hint is shown, and any running dots
                // animation stops.
                _resultMessage = "Type a monster name first.";
                _resultColor = new Color(_theme.Palette.InkDark, 0.6f);
                _isWaitingForResponse = false;
                return;
            }
            // Reset animation each press so the dots start from zero.
            _resultMessage = "Searching";
            _resultColor = new Color(_theme.Palette.InkDark, 0.6f);
            // Pressing Locate again while a reply is pending restarts the dots and sends another
            // query.
            _isWaitingForResponse = true;
            _pendingDots = 0f;
            // Only the trimmed text is sent. The filter still uses the untrimmed _input.
            _sendQuery(_input.Trim());
        }

        // ───────────────────────────────────────────────────────────────────────────
        // Layout helpers
        // ───────────────────────────────────────────────────────────────────────────
        private int VisibleListRows() => Math.Max(1, GetListRect().Height / ListItemHeight);

        /// <summary>
        /// Full-width field below the title bar, inset by Padding on every side.
        /// </summary>
        private Rectangle GetInputRect() => new Rectangle(
            _windowRect.X + Padding,
            _windowRect.Y + TitleBarHeight + Padding,
            _windowRect.Width - Padding - Padding,
            InputHeight);

        /// <summary>
        /// At the default 440 px height, the list runs from Y+96 to Y+318. That gives 222 px, or 10
        /// visible rows of 22 px each.
        /// </summary>
        private Rectangle GetListRect()
        {
            int top = GetInputRect().Bottom + Padding + ListLabelHeight; // skip the "N monsters nearby:" line
            // The button, result area and padding are reserved below the list. Its height never
            // drops below one row.
            int bottom = _windowRect.Bottom - Padding - ButtonHeight - Padding - ResultAreaHeight - Padding;
            return new Rectangle(
                _windowRect.X + Padding,
                top,
                _windowRect.Width - Padding - Padding,
                Math.Max(ListItemHeight, bottom - top));
        }

        private Rectangle GetLocateButtonRect()
        {
            // Anchored to the bottom of the window, so every rect above it is laid out relative to
            // it.
            int y = _windowRect.Bottom - Padding - ButtonHeight;
            return new Rectangle(_windowRect.X + Padding, y,
                _windowRect.Width - Padding - Padding, ButtonHeight);
        }

        private Rectangle GetResultRect()
        {
            // Sits directly above the Locate button. At default size this is from Y+330 to Y+386.
            int bottom = GetLocateButtonRect().Y - Padding;
            return new Rectangle(_windowRect.X + Padding, bottom - ResultAreaHeight,
                _windowRect.Width - Padding - Padding, ResultAreaHeight);
        }

        /// <summary>
        /// Top-right square of 22×20 px, fully inside the 28 px title bar.
        /// </summary>
        private Rectangle GetCloseButtonRect()
            => new Rectangle(_windowRect.Right - 26, _windowRect.Y + 4, 22, 20);

        // ───────────────────────────────────────────────────────────────────────────
        // Drawing
        // ───────────────────────────────────────────────────────────────────────────
        public void Draw(SpriteBatch sb, Texture2D pixel, FontSystem fontSystem)
        {
            // Draws nothing without the 1×1 texture, because every fill depends on it.
            if (!_isVisible || pixel == null) return;

            var p = _theme.Palette;
            // Falls back to the font system passed in when the Cinzel font system is unavailable.
            FontSystem cinzelFont = Game1.Instance?.CinzelFontSystem ?? fontSystem;
            DynamicSpriteFont bodyFont = fontSystem.GetFont(14);
            DynamicSpriteFont smallFont = fontSystem.GetFont(12);

            // Window background
            ProceduralUI.DrawPanel(sb, pixel, _windowRect, p, _theme.PanelEffect,
                _theme.NoiseTexture, _theme.StainTexture);

            // ── Title cartouche ──
            var titleCart = new Rectangle(
                _windowRect.X + (_windowRect.Width - 180) / 2,
                _windowRect.Y - 16,
                180, 32);
            // The cartouche starts 16 px above the window, so it straddles the top edge.
            ProceduralUI.DrawCartouche(sb, pixel, titleCart, p, "LOCATOR", cinzelFont);

            // ── Close button ──
            var closeRect = GetCloseButtonRect();
            // Hover is read from _prevMouse, which after Update holds this frame's mouse position.
            var closeState = closeRect.Contains(new Point(_prevMouse.X, _prevMouse.Y))
                ? ProceduralUI.ButtonState.Hovered : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawButton(sb, pixel, closeRect, p, closeState);
            var xFont = cinzelFont.GetFont(13);
            Vector2 xSize = xFont.MeasureString("X");
            ProceduralUI.DrawTextSmooth(sb, xFont, "X",
                new Vector2(closeRect.X + (closeRect.Width - xSize.X) / 2,
                            closeRect.Y + (closeRect.Height - xSize.Y) / 2 - 1),
                p.InkDark);
            // ── Input field ──
            var inputRect = GetInputRect();
            sb.Draw(pixel, inputRect, p.ParchmentDark);
            // A brighter border shows that text is present, while the placeholder keeps the deeper
            // tone.
            Color borderColor = string.IsNullOrEmpty(_input) ? p.GoldDeep : p.Gold;
            DrawBorder(sb, pixel, inputRect, borderColor, 1);
            string displayText = string.IsNullOrEmpty(_input) ? "Type a monster name..." : _input;
            Color textColor = string.IsNullOrEmpty(_input)
                ? new Color(p.InkDark, 0.45f) : p.InkDark;
            bodyFont.DrawText(sb, displayText,
                new Vector2(inputRect.X + 6, inputRect.Y + 5), textColor);
            if (_caretVisible && !string.IsNullOrEmpty(_input))
            {
                Vector2 size = bodyFont.MeasureString(_input);
                // The caret is placed 1 px after the measured width of the typed text. It is
                // hidden when the field shows the placeholder.
                int caretX = inputRect.X + 6 + (int)size.X + 1;
                sb.Draw(pixel, new Rectangle(caretX, inputRect.Y + 4, 1, 20), p.Gold);
            }

            // ── List label (above the list) ──
            var listRect = GetListRect();
            string listLabel = _filteredNames.Count == 0
                ? "No matches — monster not nearby."
                : $"{_filteredNames.Count} monster(s) nearby:";
            smallFont.DrawText(sb, listLabel,
                new Vector2(listRect.X, listRect.Y - ListLabelHeight),
                new Color(p.InkDark, 0.6f));

            // ── List rows ──
            sb.Draw(pixel, listRect, p.ParchmentDark);
            DrawBorder(sb, pixel, listRect, p.GoldDeep, 1);

            // The loop stops early when the filtered list ends before the visible rows are used
            // up.
            int visibleRows = VisibleListRows();
            for (int row = 0; row < visibleRows; row++)
            {
                int filteredIdx = _scrollOffset + row;
                if (filteredIdx >= _filteredNames.Count) break;
                int rowY = listRect.Y + row * ListItemHeight;
                var rowRect = new Rectangle(listRect.X, rowY, listRect.Width, ListItemHeight);

                Color bg;
                // The hovered row overrides the alternating stripe colours.
                if (filteredIdx == _hoveredIndex) bg = p.Parchment;
                else if (row % 2 == 0) bg = new Color(p.ParchmentDark, 0.85f);
                else bg = new Color(p.Parchment, 0.55f);
                sb.Draw(pixel, rowRect, bg);

                Color textCol = filteredIdx == _hoveredIndex ? p.Gold : p.InkDark;
                bodyFont.DrawText(sb, _filteredNames[filteredIdx],
                    new Vector2(rowRect.X + 6, rowRect.Y + 3), textCol);
            }

            // ── Scroll indicator ──
            if (_filteredNames.Count > visibleRows)
            {
                // For example, 25 names with offset 10 and 10 rows shows "11–20 / 25".
                string indicator = $"{_scrollOffset + 1}–{Math.Min(_filteredNames.Count, _scrollOffset + visibleRows)} / {_filteredNames.Count}";
                Vector2 indicatorSize = smallFont.MeasureString(indicator);
                smallFont.DrawText(sb, indicator,
                    new Vector2(listRect.Right - indicatorSize.X - 4, listRect.Bottom - ListLabelHeight),
                    new Color(p.InkDark, 0.5f));
            }

            // ── Result area ──
            var resultRect = GetResultRect();
            sb.Draw(pixel, resultRect, p.ParchmentDark);
            DrawBorder(sb, pixel, resultRect, p.GoldDeep, 1);

            if (!string.IsNullOrEmpty(_resultMessage))
            {
                // Wrapped to the result width minus Padding. The text is drawn 6 px in from the
                // left.
                var lines = WrapText(_resultMessage, bodyFont, resultRect.Width - Padding);
                int lineY = resultRect.Y + 6;
                foreach (var line in lines)
                {
                    bodyFont.DrawText(sb, line,
                        new Vector2(resultRect.X + 6, lineY), _resultColor);
                    lineY += 16;
                    // Lines are 16 px apart, and drawing stops once the next line would start past
                    // Bottom-14. In the 56 px area that allows at most 3 lines, at offsets 6, 22
                    // and 38.
                    if (lineY > resultRect.Bottom - 14) break;
                }
            }

            // ── Locate button ──
            var locateRect = GetLocateButtonRect();
            var locateState = locateRect.Contains(new Point(_prevMouse.X, _prevMouse.Y))
                ? ProceduralUI.ButtonState.Hovered : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawIconButton(sb, pixel, locateRect, p, locateState,
                UiIcon.Search, "Locate", cinzelFont);
        }

        /// <summary>
        /// Greedy wrap on single spaces. A word wider than maxWidth still gets its own unbroken
        /// line, and empty text yields one empty line.
        /// </summary>
        private static List<string> WrapText(string text, SpriteFontBase font, float maxWidth)
        {
            string[] words = text.Split(' ');
            var lines = new List<string>();
            string current = "";
            foreach (var word in words)
            {
                string test = string.IsNullOrEmpty(current) ? word : current + " " + word;
                var size = font.MeasureString(test);
                if (size.X > maxWidth && current.Length > 0)
                {
                    lines.Add(current);
                    current = word;
                }
                else current = test;
            }
            if (!string.IsNullOrEmpty(current)) lines.Add(current);
            return lines;
        }

        /// <summary>
        /// All four edges are drawn inside rect, so the border does not grow the drawn area.
        /// </summary>
        private static void DrawBorder(SpriteBatch sb, Texture2D pixel, Rectangle rect, Color color, int thickness)
        {
            sb.Draw(pixel, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
            sb.Draw(pixel, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
            sb.Draw(pixel, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
            sb.Draw(pixel, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
        }

        // ─── IUiSurface ────────────────────────────────────────────────────────────
        bool IUiSurface.UiVisible => IsVisible;
        Rectangle IUiSurface.UiBounds => _windowRect;
        /// <summary>
        /// Empty drag bounds leave dragging to this window's own title-bar handling.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds => Rectangle.Empty;            // drags by its own title bar
        /// <summary>
        /// Moves the rect directly, without the clamping applied to title-bar drags.
        /// </summary>
        void IUiSurface.UiMove(Point d) { _windowRect.Offset(d); }
    }
}
