/*
 * Shows a modal streak leaderboard centred on the screen. OpenAndRequest clears old data, shows a
 * loading state and sends a query through the NetworkManager; Show later stores the server's
 * Response and resets scrolling. Each frame, Update reads the mouse to scroll the list with the
 * wheel and to close the window on a fresh left press over the X button. Draw renders the dim
 * backdrop, the panel, the header line and only the rows inside the list area. The window
 * rectangle is rebuilt on every call from the viewport centre plus a drag offset moved through the
 * IUiSurface members, so hit tests and drawing stay aligned.
 */
using System;
using RenraDex.Core;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Leaderboard for streak unlocks, backed by MsgStreakLeaderboard.
    /// Shows the ranked entries plus the player's own rank and best streak.
    /// </summary>
    public class StreakLeaderboardWindow : IUiSurface
    {
        private readonly NetworkManager _networkManager;
        private readonly Theme _theme;
        /// <summary>
        /// Rows start HeaderHeight below the window top, sit RowHeight apart and end Padding above
        /// the bottom. That gives a list area of 600 - 92 - 18 = 490 px, room for about 18 full
        /// rows.
        /// </summary>
        private const int WindowWidth  = 480;
        private const int WindowHeight = 600;
        private const int Padding      = 18;
        private const int RowHeight    = 26;
        private const int HeaderHeight = 92;
        private const int FooterHeight = 0;

        // Visual state
        private bool _isVisible;
        /// <summary>
        /// Null means no reply has arrived yet: Draw shows the loading text, Update ignores the
        /// wheel, and ClampScroll forces the offset to zero.
        /// </summary>
        private MsgStreakLeaderboard.Response? _response;
        /// <summary>
        /// Pixels the row list is shifted upward. ClampScroll keeps it between zero and the
        /// overflow of the list.
        /// </summary>
        private float _scrollOffset;
        private bool _closeHovered;
        /// <summary>
        /// Saved at the end of each visible Update, so the wheel delta and the press edge are both
        /// measured against the previous frame.
        /// </summary>
        private MouseState _previousMouseState;

        public bool IsVisible => _isVisible;

        public bool IsMouseOver(int mx, int my)
        {
            // The whole window rectangle counts as "over", not just the list or the close button.
            return _isVisible && GetWindowRect().Contains(mx, my);
        }

        public StreakLeaderboardWindow(NetworkManager networkManager, Theme theme)
        {
            _networkManager = networkManager ?? throw new ArgumentNullException(nameof(networkManager));
            _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        }

        /// <summary>Shows the window with the leaderboard data received from the server.</summary>
        public void Show(MsgStreakLeaderboard.Response response)
        {
            _response = response;
            _scrollOffset = 0f;
            _isVisible = true;
        }

        /// <summary>Open + request fresh data from the server.</summary>
        public void OpenAndRequest()
        {
            // Clearing the old reply makes Draw show the loading text until Show delivers a new
            // one. If the send throws, the error is only logged and the window stays open in that
            // loading state.
            _response = null;
            _scrollOffset = 0f;
            _isVisible = true;
            try
            {
                _networkManager.SendRaw(MsgStreakLeaderboard.BuildQuery());
            }
            catch (Exception ex)
            {
                LogFile.Error("[Leaderboard] Query send failed: " + ex.Message);
            }
        }

        public void Hide() => _isVisible = false;

        /// <summary>Shows or hides the window with the ranks it holds.</summary>
        public bool Visible { get => _isVisible; set => _isVisible = value; }

        /// <summary>Asks the server for fresh ranks, as <see cref="OpenAndRequest"/>.</summary>
        public void RequestLeaderboard() => OpenAndRequest();

        public void Update(GameTime gameTime)
        {
            if (!_isVisible) return;
            MouseState mouse = Mouse.GetState();
            Rectangle win = GetWindowRect();
            Rectangle closeRect = GetCloseRect();
            // Hover is computed before the click test, so the close check uses the current frame's
            // position.
            _closeHovered = closeRect.Contains(mouse.X, mouse.Y);

            // Wheel scroll inside the list area
            if (_response.HasValue && win.Contains(mouse.X, mouse.Y))
            {
                // ScrollWheelValue is cumulative, so the difference from last frame is this
                // frame's movement. A delta of +120 changes the offset by -30, scrolling toward
                // the top.
                int deltaWheel = mouse.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
                if (deltaWheel != 0)
                {
                    _scrollOffset -= deltaWheel * 0.25f;
                    ClampScroll();
                }
            }

            // Requiring the button to have been released last frame makes a held button close the
            // window only once, on the press edge.
            if (mouse.LeftButton == ButtonState.Pressed &&
                _previousMouseState.LeftButton == ButtonState.Released &&
                _closeHovered)
            {
                _isVisible = false;
            }
            _previousMouseState = mouse;
        }

        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem,
                         int viewportWidth, int viewportHeight)
        {
            if (!_isVisible) return;
            // Uses the game's Cinzel font system when one exists, otherwise the font system passed
            // in.
            FontSystem cinzel = Game1.Instance?.CinzelFontSystem ?? fontSystem;
            var titleFont = cinzel.GetFont(20f);
            var bodyFont  = cinzel.GetFont(14f);
            var rowFont   = cinzel.GetFont(14f);
            var smallFont = cinzel.GetFont(13f);
            var xFont     = cinzel.GetFont(15f);
            Rectangle win = GetWindowRect();

            // Dim background
            spriteBatch.Draw(pixel, new Rectangle(0, 0, viewportWidth, viewportHeight), new Color(0, 0, 0, 140));

            // Panel
            ProceduralUI.DrawPanel(spriteBatch, pixel, win, _theme.Palette,
                _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture);

            // Title cartouche
            const int cartW = 230;
            const int cartH = 36;
            // Centres the title horizontally and lets it straddle the top edge by half its height.
            // With win.X = 720, x = 720 + (480 - 230) / 2 = 845 and y = win.Y - 18.
            var cartRect = new Rectangle(
                win.X + (win.Width - cartW) / 2,
                win.Y - cartH / 2,
                cartW,
                cartH);
            ProceduralUI.DrawCartouche(spriteBatch, pixel, cartRect,
                _theme.Palette, "TOP STREAKS", cinzel);

            // X close button
            Rectangle closeRect = GetCloseRect();
            ProceduralUI.DrawButton(spriteBatch, pixel, closeRect, _theme.Palette,
                _closeHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
            Vector2 xSz = xFont.MeasureString("X");
            ProceduralUI.DrawTextSmooth(spriteBatch, xFont, "X",
                new Vector2(closeRect.X + (closeRect.Width - xSz.X) / 2,
                            closeRect.Y + (closeRect.Height - xSz.Y) / 2 - 1),
                _theme.Palette.InkDark);

            // Header line: "Your rank: #19 · Your best streak: 12"
            if (!_response.HasValue)
            {
                // Without a reply, only the backdrop, panel, title and close button are drawn; the
                // return skips the header, the column titles and the rows.
                Vector2 loading = bodyFont.MeasureString("Loading…");
                ProceduralUI.DrawTextSmooth(spriteBatch, bodyFont, "Loading…",
                    new Vector2(win.X + (win.Width - loading.X) / 2, win.Y + win.Height / 2 - loading.Y / 2),
                    _theme.Palette.InkDark * 0.7f);
                return;
            }
            MsgStreakLeaderboard.Response r = _response.Value;
            // An OwnRank of zero or below is shown as unranked, with the streak still displayed.
            string header = r.OwnRank > 0
                ? $"Your rank: #{r.OwnRank}    ·    Your best streak: {r.OwnStreak}"
                : $"Unranked — streak: {r.OwnStreak}";
            Vector2 hSz = bodyFont.MeasureString(header);
            ProceduralUI.DrawTextSmooth(spriteBatch, bodyFont, header,
                new Vector2(win.X + (win.Width - hSz.X) / 2, win.Y + Padding + 30), _theme.Palette.InkDark);

            // Column header for the list
            int rowX = win.X + Padding;
            int rightX = win.Right - Padding;
            int listY = win.Y + HeaderHeight;
            int listBottom = win.Bottom - Padding;
            // Column titles sit 22 px above the first row, inside the HeaderHeight band.
            int listHeaderY = listY - 22;
            ProceduralUI.DrawTextSmooth(spriteBatch, rowFont, "#",      new Vector2(rowX, listHeaderY), _theme.Palette.InkDark * 0.55f);
            ProceduralUI.DrawTextSmooth(spriteBatch, rowFont, "PLAYER", new Vector2(rowX + 50, listHeaderY), _theme.Palette.InkDark * 0.55f);
            ProceduralUI.DrawTextSmooth(spriteBatch, rowFont, "STREAK", new Vector2(rightX - 80, listHeaderY), _theme.Palette.InkDark * 0.55f);

            // Rows
            for (int i = 0; i < r.Entries.Count; i++)
            {
                MsgStreakLeaderboard.Entry entry = r.Entries[i];
                // Example: row i = 3 with an offset of 40 gives y = listY + 78 - 40 = listY + 38.
                int y = (int)(listY + i * RowHeight - _scrollOffset);
                // A row is skipped only once it lies wholly above the list top; a partly hidden
                // row is still drawn. The loop can stop at the first row below listBottom because
                // y only grows with i.
                if (y + RowHeight < listY) continue;     // above clip
                if (y > listBottom) break;                // below clip — stop drawing

                // Highlight own row
                if (r.OwnRank > 0 && (i + 1) == r.OwnRank)
                {
                    // The player's row is found by position: the rank is taken as index + 1, so
                    // the order of Entries decides which row matches OwnRank.
                    spriteBatch.Draw(pixel, new Rectangle(rowX, y, rightX - rowX, RowHeight), _theme.Palette.Highlight);
                }

                // Rank — top three in gold, silver, bronze; everything else
                // stays plain dark ink.
                string rankStr = $"#{i + 1}";
                // Medal colours also follow list position, not any rank field in the entry.
                Color rankColor = i == 0 ? _theme.Palette.Gold
                                : i == 1 ? Color.Lerp(_theme.Palette.Gold, Color.White, 0.5f)
                                : i == 2 ? Color.Lerp(_theme.Palette.GoldDeep, _theme.Palette.Gold, 0.4f)
                                : _theme.Palette.InkDark;
                ProceduralUI.DrawTextSmooth(spriteBatch, smallFont, rankStr,
                    new Vector2(rowX, y + 5), rankColor);

                // Name
                ProceduralUI.DrawTextSmooth(spriteBatch, rowFont, entry.Name,
                    new Vector2(rowX + 50, y + 5), _theme.Palette.InkDark);

                // Streak (right-aligned)
                string streakStr = entry.Streak.ToString();
                // The width is measured so the number ends exactly at rightX.
                Vector2 sSz = rowFont.MeasureString(streakStr);
                ProceduralUI.DrawTextSmooth(spriteBatch, rowFont, streakStr,
                    new Vector2(rightX - sSz.X, y + 5), _theme.Palette.InkDark);
            }

            // The empty message sits 40 px under the first row position, below the column titles,
            // which are still drawn.
            if (r.Entries.Count == 0)
            {
                Vector2 empty = bodyFont.MeasureString("No streaks recorded yet.");
                ProceduralUI.DrawTextSmooth(spriteBatch, bodyFont, "No streaks recorded yet.",
                    new Vector2(win.X + (win.Width - empty.X) / 2, listY + 40), _theme.Palette.InkDark * 0.6f);
            }
        }

        /// <summary>
        /// The maximum offset is the total row height minus the 490 px list height, the same span
        /// Draw uses. With 30 entries, 780 - 490 = 290. With 10 entries the result is negative, so
        /// the maximum is 0 and the list cannot scroll.
        /// </summary>
        private void ClampScroll()
        {
            if (!_response.HasValue) { _scrollOffset = 0f; return; }
            int count = _response.Value.Entries.Count;
            int listH = WindowHeight - HeaderHeight - Padding;
            float maxScroll = Math.Max(0, count * RowHeight - listH);
            if (_scrollOffset < 0f) _scrollOffset = 0f;
            if (_scrollOffset > maxScroll) _scrollOffset = maxScroll;
        }

        /// <summary>
        /// Drag offset added to the centred position; it accumulates through UiMove.
        /// </summary>
        private Point _uiOffset;
        private Rectangle GetWindowRect()
        {
            // Falls back to 1920×1080 when there is no game instance or graphics device.
            int screenW = Game1.Instance?.GraphicsDevice?.Viewport.Width ?? 1920;
            int screenH = Game1.Instance?.GraphicsDevice?.Viewport.Height ?? 1080;
            return new Rectangle(
                (screenW - WindowWidth) / 2 + _uiOffset.X,
                (screenH - WindowHeight) / 2 + _uiOffset.Y,
                WindowWidth,
                WindowHeight);
        }

        private Rectangle GetCloseRect()
        {
            Rectangle w = GetWindowRect();
            // A 26×22 button inset 6 px from the right edge (Right - 32 + 26) and 6 px from the
            // top.
            return new Rectangle(w.Right - 32, w.Y + 6, 26, 22);
        }

        bool IUiSurface.UiVisible { get => IsVisible; }
        Rectangle IUiSurface.UiBounds { get => GetWindowRect(); }
        /// <summary>
        /// The drag handle is the top 36 px strip, minus the rightmost 48 px, so pressing the close
        /// button does not start a drag.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds => new Rectangle(GetWindowRect().X, GetWindowRect().Y, GetWindowRect().Width - 48, 36);
        void IUiSurface.UiMove(Point d) => _uiOffset += d;
    }
}
