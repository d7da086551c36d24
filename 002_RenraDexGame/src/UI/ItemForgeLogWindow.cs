using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// In-game "Forge Log" window. Lists the recorded events for one item, fetched via
    /// <see cref="ForgeLogClient"/>, scrollable with draggable window chrome (a cartouche title bar
    /// with an embedded icon + close button).
    /// </summary>
    public class ItemForgeLogWindow : IUiSurface
    {
        private const int WindowWidth = 480;
        private const int WindowHeight = 420;
        private const int TitleBarHeight = 28;
        private const int FooterHeight = 22;
        private const int RowHeight = 18;
        private const int BodyPadding = 6;

        private Vector2 _position;               // top-left of the window.

        public bool IsVisible { get; private set; }
        private uint _itemUid;                    // the exact row being shown.
        private uint _itemId;                     // for the title bar only.

        public uint ItemUid => _itemUid;
        private string _loadingMessage = "";
        private List<ForgeLogRow> _rows = new();
        private Task<ForgeLogResult>? _pendingFetch;

        private int _scrollOffset;   // first visible row index.
        private bool _isDragging;
        private Vector2 _dragOffset;

        private MouseState _previousMouseState;

        private int BodyY => (int)_position.Y + TitleBarHeight;
        private int BodyHeight => WindowHeight - TitleBarHeight - FooterHeight;

        /// <summary>Screen rect of the window.</summary>
        public Rectangle Bounds => new Rectangle((int)_position.X, (int)_position.Y, WindowWidth, WindowHeight);

        /// <summary>Whether a screen point lands inside the window (for HUD input gating).</summary>
        public bool IsMouseOver(int x, int y) => IsVisible && Bounds.Contains(x, y);

        /// <summary>Position the window at the given top-left corner.</summary>
        public void SetPosition(Vector2 pos) => _position = pos;

        /// <summary>Open the window for a specific item, issuing the async fetch.</summary>
        public void OpenFor(uint itemUid, uint itemId)
        {
            _itemUid = itemUid;
            _itemId = itemId;
            _rows.Clear();
            _scrollOffset = 0;
            _loadingMessage = "Loading…";
            IsVisible = true;
            _isDragging = false;

            // Opening again while a fetch is still pending replaces the task, so only the latest
            // item's result is ever applied.
            _pendingFetch = ForgeLogClient.FetchItemHistoryAsync(itemUid);
        }

        /// <summary>Close the window and clear state; allows re-opening.</summary>
        public void Close()
        {
            IsVisible = false;
            _isDragging = false;
            _scrollOffset = 0;
            _loadingMessage = "";
            _rows.Clear();
            _pendingFetch = null;
        }

        /// <summary>Per-frame update: checks fetch completion, handles input (close, drag, scroll).</summary>
        public void Update(MouseState mouse, KeyboardState keys, KeyboardState prevKeys)
        {
            if (!IsVisible)
                return;

            // Check if the async fetch has completed.
            if (_pendingFetch != null && _pendingFetch.IsCompleted)
            {
                // The task has completed here, so Result returns at once instead of blocking the
                // frame; a faulted task would rethrow from this line.
                var result = _pendingFetch.Result;
                // Cleared before the result is applied so the completion is handled only once;
                // Close also nulls it, so a fetch still running when the window closes is never
                // applied.
                _pendingFetch = null;
                if (result.Success)
                {
                    // Copied into a new list so the rows shown are independent of the result's
                    // collection.
                    _rows = new List<ForgeLogRow>(result.Rows);
                    // An empty message selects the row list in Draw; any non-empty text replaces
                    // the whole body.
                    _loadingMessage = _rows.Count == 0 ? "No forge history found." : "";
                }
                else
                {
                    _rows.Clear();
                    _loadingMessage = result.Message;         // result.Success false → show the error/empty message.
                }
            }

            // Esc to close.
            if (keys.IsKeyDown(Keys.Escape) && prevKeys.IsKeyUp(Keys.Escape))
            {
                Close();
                // The mouse state is recorded on every early return so the next frame's press edge
                // and wheel delta compare against this frame.
                _previousMouseState = mouse;
                return;
            }

            // Title-bar mini close button (top-right corner).
            Rectangle closeRect = new Rectangle((int)_position.X + WindowWidth - 24, (int)_position.Y + 4, 20, 20);

            // While dragging, the window follows the cursor and ignores clicks and scrolling until
            // the button is released.
            if (_isDragging)
            {
                if (mouse.LeftButton == ButtonState.Pressed)
                {
                    // Keeping the grab offset stops the window jumping so its corner is under the
                    // cursor; grabbing at (30, 10) keeps the pointer 30 px right and 10 px down
                    // from the corner.
                    _position = new Vector2(mouse.X - _dragOffset.X, mouse.Y - _dragOffset.Y);
                }
                else
                {
                    _isDragging = false;
                }
                _previousMouseState = mouse;
                return;
            }

            // Mouse handling (only on mouse-down edge).
            if (mouse.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
            {
                // Check if click hit the mini close button.
                if (closeRect.Contains(mouse.X, mouse.Y))
                {
                    Close();
                    _previousMouseState = mouse;
                    return;
                }

                // Check if click hit the title bar (for dragging).
                Rectangle titleBarRect = new Rectangle((int)_position.X, (int)_position.Y, WindowWidth, TitleBarHeight);
                // The close button lies inside the title bar, so it is tested first; otherwise a
                // click on it would start a drag.
                if (titleBarRect.Contains(mouse.X, mouse.Y))
                {
                    _isDragging = true;
                    _dragOffset = new Vector2(mouse.X - _position.X, mouse.Y - _position.Y);
                    _previousMouseState = mouse;
                    return;
                }
            }

            // Mouse wheel scroll over the body region.
            Rectangle bodyRect = new Rectangle((int)_position.X, BodyY, WindowWidth, BodyHeight);
            if (bodyRect.Contains(mouse.X, mouse.Y))
            {
                // The wheel value is cumulative, so only the change since last frame scrolls.
                int scrollDelta = mouse.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
                if (scrollDelta != 0)
                {
                    // With a 370 px body and 18 px rows this is 20 whole rows; a partial row at
                    // the bottom is not counted.
                    int visibleRows = BodyHeight / RowHeight;
                    int maxOffset = Math.Max(0, _rows.Count - visibleRows);
                    // One standard wheel notch is 120 units, so each notch moves one row and
                    // scrolling up lowers the offset; deltas under 120 are lost by integer
                    // division.
                    _scrollOffset -= scrollDelta / 120;
                    // Clamped so the last page stays full; with 25 rows and 20 visible the offset
                    // runs from 0 to 5.
                    _scrollOffset = Math.Clamp(_scrollOffset, 0, maxOffset);
                }
            }

            _previousMouseState = mouse;
        }

        /// <summary>Per-frame draw: background, title bar, close button, rows list, footer count.</summary>
        public void Draw(SpriteBatch sb, Texture2D pixel, SpriteFontBase titleFont, SpriteFontBase rowFont)
        {
            if (!IsVisible)
                return;

            Rectangle panelRect = new Rectangle((int)_position.X, (int)_position.Y, WindowWidth, WindowHeight);

            // Background panel.
            var palette = new ThemePalette();
            ProceduralUI.DrawPanel(sb, pixel, panelRect, palette);

            // Title bar — a procedural cartouche with an embedded icon and the window title.
            string title = $"Forge Log — Item #{_itemId} (UID {_itemUid})";
            ProceduralUI.DrawCartouche(
                sb,
                pixel,
                new Rectangle(panelRect.X + 8, panelRect.Y + 2, panelRect.Width - 40, TitleBarHeight - 2),
                palette,
                title,
                titleFont,
                null,
                UiIcon.Craft);

            // Mini close button (X) at top-right — a procedural button with an "X" text label.
            Rectangle closeButtonRect = new Rectangle(panelRect.Right - 24, panelRect.Y + 4, 20, 20);
            ProceduralUI.DrawButton(sb, pixel, closeButtonRect, palette, ProceduralUI.ButtonState.Normal);
            titleFont.DrawText(sb, "X", new Vector2(closeButtonRect.X + 5, closeButtonRect.Y + 1), Color.White);

            // Row list (scrollable).
            int contentX = panelRect.X + BodyPadding;
            int contentY = BodyY + BodyPadding;
            int visibleRows = BodyHeight / RowHeight;

            // A non-empty message means loading, error or no rows, so the list and scroll bar are
            // skipped.
            if (!string.IsNullOrEmpty(_loadingMessage))
            {
                // Single centered line while loading or on error.
                Vector2 msgSize = rowFont.MeasureString(_loadingMessage);
                rowFont.DrawText(sb, _loadingMessage,
                    new Vector2(panelRect.X + (WindowWidth - msgSize.X) / 2, BodyY + (BodyHeight - msgSize.Y) / 2),
                    new Color(180, 180, 180));
            }
            else
            {
                // Draw visible rows.
                for (int i = 0; i < visibleRows && _scrollOffset + i < _rows.Count; i++)
                {
                    var row = _rows[_scrollOffset + i];
                    int rowY = contentY + i * RowHeight;

                    // Alternating background slat.
                    if (i % 2 == 0)
                    {
                        sb.Draw(pixel, new Rectangle(panelRect.X + 1, rowY - 1, WindowWidth - 2, RowHeight), new Color(30, 28, 38, 100));
                    }

                    // Format the row: [timestamp] action_type by player — details
                    string timestamp = row.CreatedAt != default(DateTime) ? row.CreatedAt.ToString("yyyy-MM-dd HH:mm") : "????-??-?? ??:??";
                    // ActionType is left-padded to 20 characters so the "by" column lines up for
                    // short names.
                    string line = $"[{timestamp}] {row.ActionType,-20} by {row.PlayerName} — {row.Details}";

                    rowFont.DrawText(sb, line, new Vector2(contentX, rowY), Color.White);
                }

                // Thin scroll indicator on the right edge when the list overflows.
                if (_rows.Count > visibleRows)
                {
                    // Math.Max guards the divide only; this branch runs only when rows exceed the
                    // visible count, so the divisor is at least 1.
                    float scrollFraction = (float)_scrollOffset / Math.Max(1, _rows.Count - visibleRows);
                    int indicatorHeight = BodyHeight - 4;
                    // The thumb shrinks with the share of rows visible but never below 20 px, so
                    // it stays grabbable on long lists; 20 of 200 rows on a 366 px track gives 36
                    // px.
                    int indicatorThumbHeight = Math.Max(20, (int)(indicatorHeight * ((float)visibleRows / _rows.Count)));
                    // At offset 0 the thumb sits at the top of the track, and at the maximum
                    // offset its bottom meets the track's end.
                    int indicatorY = BodyY + 2 + (int)((indicatorHeight - indicatorThumbHeight) * scrollFraction);

                    // Track.
                    sb.Draw(pixel, new Rectangle(panelRect.Right - 5, BodyY + 2, 3, indicatorHeight), new Color(60, 55, 70));
                    // Thumb.
                    sb.Draw(pixel, new Rectangle(panelRect.Right - 5, indicatorY, 3, indicatorThumbHeight), new Color(180, 160, 100));
                }
            }

            // Footer count line.
            // Top border line, then the count, left-aligned.
            int footerTopY = panelRect.Bottom - FooterHeight;
            sb.Draw(pixel, new Rectangle(panelRect.X, footerTopY, WindowWidth, 1), new Color(80, 75, 90));
            // Nothing is shown while loading or on error because the row list is empty then.
            string footerText = _rows.Count == 0 ? "" : $"{_rows.Count} entries";
            rowFont.DrawText(sb, footerText, new Vector2(panelRect.X + BodyPadding, footerTopY + 3), new Color(150, 145, 160));
        }

        // --- IUiSurface ----------------------------------------------------------
        bool IUiSurface.UiVisible => IsVisible;
        /// <summary>Window bounds including a 16px strip above the window's top edge.</summary>
        Rectangle IUiSurface.UiBounds => new Rectangle((int)_position.X, (int)_position.Y - 16, WindowWidth, WindowHeight + 16);
        /// <summary>Top strip of the surface (excluding the area on the right).</summary>
        Rectangle IUiSurface.UiDragBounds => new Rectangle(((IUiSurface)this).UiBounds.X + 8, ((IUiSurface)this).UiBounds.Y, System.Math.Max(0, ((IUiSurface)this).UiBounds.Width - 56), 16);
        /// <summary>
        /// Moves made through the surface interface shift the same position the internal drag uses,
        /// so both stay in step.
        /// </summary>
        void IUiSurface.UiMove(Point d) => _position += d.ToVector2();
    }
}
