/*
 * Shows the server's achievements, grouped into category sub-tabs, as a scrollable list, and lets
 * the player claim rewards that are ready. OpenAndRequest clears any cached reply and sends a
 * query, and ApplyResponse stores the answer; until then Draw shows only a loading message and
 * Update ignores the list. Update is polled each frame with the content rectangle. It handles tab
 * clicks, wheel scrolling, and hovering or clicking claim buttons, reacting only on the frame a
 * button goes down. Draw rebuilds the same layout from the shared constants and scroll offset, so
 * clickable areas line up with drawn rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenraDex.Core;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI
{
    public class AchievementsView
    {
        private readonly NetworkManager _networkManager;
        private readonly Theme _theme;

        /// <summary>
        /// The selected tab starts on Combat and survives OpenAndRequest, which resets only the
        /// response and the scroll.
        /// </summary>
        private MsgAchievements.Category _activeCategory = MsgAchievements.Category.Combat;
        /// <summary>
        /// Null means no reply has arrived yet; scrolling, claiming and list drawing all wait on
        /// this.
        /// </summary>
        private MsgAchievements.Response? _response;

        private const int SubTabBarHeight = 28;
        private const int RowHeight       = 64;
        private const int RowGap          = 6;
        private const int ClaimWidth      = 96;
        private const int ClaimHeight     = 28;
        /// <summary>
        /// Pixel distance the list is shifted upward, subtracted from every row's y in both
        /// hit-testing and drawing.
        /// </summary>
        private float _scrollOffset;

        /// <summary>
        /// Zero means no claim button is under the cursor; Update recomputes it every frame and
        /// DrawRow reads it to pick the hovered look.
        /// </summary>
        private uint _hoveredClaimId;
        private Rectangle _lastContentRect;
        /// <summary>
        /// Mouse state from the previous Update, used to detect a press edge and a change in the
        /// wheel value.
        /// </summary>
        private MouseState _previousMouseState;

        /// <summary>
        /// Arguments are the claim button's centre, the reward gold and the reward CPs; it is
        /// raised right after the claim is sent, without waiting for the server.
        /// </summary>
        public event Action<Vector2, uint, uint>? OnClaimAnimation;

        public AchievementsView(NetworkManager networkManager, Theme theme)
        {
            _networkManager = networkManager ?? throw new ArgumentNullException(nameof(networkManager));
            _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        }

        public bool HasData => _response != null;

        public void OpenAndRequest()
        {
            // Clearing the reply puts Draw back into its loading state and disables list input
            // until ApplyResponse runs.
            _response = null;
            _scrollOffset = 0;
            // A send failure is logged and swallowed, so the view stays in the loading state
            // unless a reply arrives anyway.
            try { _networkManager.SendRaw(MsgAchievements.BuildQuery()); }
            catch (Exception ex) { LogFile.Error($"[Achievements] Query send failed: {ex.Message}"); }
        }

        public void ApplyResponse(MsgAchievements.Response response)
        {
            // Replaces the whole reply at once; the scroll offset is not re-clamped here.
            _response = response;
        }

        public void Update(GameTime gameTime, Rectangle contentRect)
        {
            _lastContentRect = contentRect;
            var mouse = Mouse.GetState();
            // Reset first so a hover holds only while the cursor is over a claimable button this
            // frame.
            _hoveredClaimId = 0;

            var cats = AllCategories();
            for (int i = 0; i < cats.Length; i++)
            {
                var rect = GetSubTabRect(contentRect, i);
                // Pressed now and released last frame, so holding the button switches tabs once,
                // not every frame.
                if (rect.Contains(mouse.X, mouse.Y) && mouse.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
                {
                    _activeCategory = cats[i];
                    _scrollOffset = 0;
                }
            }

            if (_response != null && contentRect.Contains(mouse.X, mouse.Y))
            {
                // Wheel values are cumulative, so only the change since last frame counts; one
                // notch of 120 moves the list by 30 pixels, and wheel-up lowers the offset.
                int scrollDelta = mouse.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
                if (scrollDelta != 0)
                {
                    _scrollOffset -= scrollDelta * 0.25f;
                    ClampScroll(contentRect);
                }
            }

            if (_response != null)
            {
                int rowIdx = 0;
                // rowIdx counts only rows in the active category, the same index Draw gives each
                // row, so button rectangles match what is on screen.
                foreach (var row in FilteredRows())
                {
                    var claimRect = GetClaimRectForRow(contentRect, rowIdx);
                    if (row.IsClaimable && claimRect.Contains(mouse.X, mouse.Y))
                    {
                        _hoveredClaimId = row.Id;
                        if (mouse.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
                        {
                            SendClaim(row.Id);
                            // Centre of the clicked button, e.g. a 96x28 button at (400, 300)
                            // gives (448, 314).
                            Vector2 burstOrigin = new(claimRect.X + claimRect.Width / 2f, claimRect.Y + claimRect.Height / 2f);
                            OnClaimAnimation?.Invoke(burstOrigin, row.RewardGold, row.RewardCps);
                        }
                    }
                    rowIdx++;
                }
            }

            // Stored last so the next frame's edge and wheel checks compare against this frame.
            _previousMouseState = mouse;
        }

        private void SendClaim(uint id)
        {
            // The success line is written only after SendRaw returns without throwing.
            try { _networkManager.SendRaw(MsgAchievements.BuildClaim(id)); LogFile.Write($"[Achievements] Claim sent for #{id}"); }
            catch (Exception ex) { LogFile.Error($"[Achievements] Claim send failed: {ex.Message}"); }
        }

        private IEnumerable<MsgAchievements.Row> FilteredRows()
        {
            // Yields lazily in the reply's own order; nothing when no reply exists.
            if (_response == null)
                yield break;
            foreach (var r in _response.Value.Rows)
                if (r.Cat == _activeCategory)
                    yield return r;
        }

        private void ClampScroll(Rectangle contentRect)
        {
            if (_response == null)
            {
                _scrollOffset = 0;
                return;
            }
            // Example: 10 rows make 700 pixels; with a 400-pixel content height the visible part
            // is 400 - 28 - 8 = 364, so the offset is capped at 336.
            int n = _response.Value.Rows.Count(r => r.Cat == _activeCategory);
            int totalH = n * (RowHeight + RowGap);
            int visibleH = contentRect.Height - SubTabBarHeight - 8;
            // When the rows fit, the cap is zero and the list cannot scroll.
            float maxScroll = Math.Max(0, totalH - visibleH);
            if (_scrollOffset < 0) _scrollOffset = 0;
            if (_scrollOffset > maxScroll) _scrollOffset = maxScroll;
        }

        /// <summary>
        /// Array order sets the left-to-right tab order and the index used by GetSubTabRect.
        /// </summary>
        private static MsgAchievements.Category[] AllCategories()
            => new[] { MsgAchievements.Category.Combat, MsgAchievements.Category.Progression,
                       MsgAchievements.Category.Economy,  MsgAchievements.Category.Social,
                       MsgAchievements.Category.Exploration };

        /// <summary>
        /// Values outside the five known categories fall back to the enum's own name.
        /// </summary>
        private static string CategoryLabel(MsgAchievements.Category c) => c switch
        {
            MsgAchievements.Category.Combat      => "COMBAT",
            MsgAchievements.Category.Progression => "PROGRESSION",
            MsgAchievements.Category.Economy     => "ECONOMY",
            MsgAchievements.Category.Social      => "SOCIAL",
            MsgAchievements.Category.Exploration => "EXPLORATION",
            _ => c.ToString(),
        };

        private static Rectangle GetSubTabRect(Rectangle content, int index)
        {
            int count = AllCategories().Length;
            // Integer division: a 503-pixel area gives five 100-pixel tabs and leaves 3 pixels
            // uncovered on the right.
            int w = content.Width / count;
            return new Rectangle(content.X + index * w, content.Y, w, SubTabBarHeight);
        }

        private Rectangle GetClaimRectForRow(Rectangle content, int rowIdx)
        {
            // Same y formula as a row in Draw. Example: content.Y 100, row 2, no scroll gives 100
            // + 28 + 8 + 140 = 276; the button then sits 18 pixels lower and 6 pixels in from the
            // right edge.
            int y = (int)(content.Y + SubTabBarHeight + 8 + rowIdx * (RowHeight + RowGap) - _scrollOffset);
            return new Rectangle(content.Right - ClaimWidth - 6, y + 18, ClaimWidth, ClaimHeight);
        }

        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem, Rectangle contentRect)
        {
            // Uses the game's Cinzel font system when the game instance exists, otherwise the one
            // passed in.
            var font  = (Game1.Instance?.CinzelFontSystem ?? fontSystem).GetFont(13f);
            var nameF = (Game1.Instance?.CinzelFontSystem ?? fontSystem).GetFont(15f);
            var otherF= (Game1.Instance?.CinzelFontSystem ?? fontSystem).GetFont(11f);
            var prog  = (Game1.Instance?.CinzelFontSystem ?? fontSystem).GetFont(11f);

            if (_response == null)
            {
                var msgSize = font.MeasureString("Loading…");
                ProceduralUI.DrawTextSmooth(spriteBatch, font, "Loading…",
                    new Vector2(contentRect.X + (contentRect.Width - msgSize.X) / 2f, contentRect.Y + contentRect.Height / 2f - msgSize.Y / 2f),
                    _theme.Palette.InkDark * 0.7f);
                return;
            }

            var cats = AllCategories();
            for (int i = 0; i < cats.Length; i++)
            {
                var tab = GetSubTabRect(contentRect, i);
                bool active = cats[i] == _activeCategory;
                spriteBatch.Draw(pixel, tab, active ? _theme.Palette.Highlight : _theme.Palette.ParchmentDark * 0.5f);
                if (active) spriteBatch.Draw(pixel, new Rectangle(tab.X, tab.Bottom - 2, tab.Width, 2), _theme.Palette.Gold);
                string label = CategoryLabel(cats[i]);
                var labelSize = font.MeasureString(label);
                ProceduralUI.DrawTextSmooth(spriteBatch, font, label,
                    new Vector2(tab.X + (tab.Width - labelSize.X) / 2f, tab.Y + (tab.Height - labelSize.Y) / 2f),
                    _theme.Palette.InkDark * (active ? 1f : 0.65f));
            }

            int left      = contentRect.X;
            int right     = contentRect.Right;
            int listTop   = contentRect.Y + SubTabBarHeight + 8;
            int listBot   = contentRect.Bottom;
            var rows      = FilteredRows().ToList();

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                int rowY = (int)(listTop + i * (RowHeight + RowGap) - _scrollOffset);
                // Rows are ordered by y, so rows wholly above the list are skipped and the loop
                // stops at the first row starting below the bottom.
                if (rowY + RowHeight < listTop) continue;
                if (rowY > listBot) break;
                var rowRect = new Rectangle(left, rowY, right - left, RowHeight);
                // Passes the filtered index i so DrawRow places the claim button with the same
                // formula Update hit-tests.
                DrawRow(spriteBatch, pixel, nameF, otherF, prog, Game1.Instance?.CinzelFontSystem ?? fontSystem, rowRect, row, i, contentRect);
            }

            // Drawn below the tabs when the active category has no rows.
            if (rows.Count == 0)
            {
                var emptySize = otherF.MeasureString("No achievements in this category.");
                ProceduralUI.DrawTextSmooth(spriteBatch, otherF, "No achievements in this category.",
                    new Vector2(contentRect.X + (contentRect.Width - emptySize.X) / 2f, listTop + 40),
                    _theme.Palette.InkDark * 0.6f);
            }
        }

        private void DrawRow(SpriteBatch sb, Texture2D pixel, SpriteFontBase nameFont, SpriteFontBase descFont,
                             SpriteFontBase progFont, FontSystem fonts, Rectangle rowRect,
                             MsgAchievements.Row row, int rowIdx, Rectangle contentRect)
        {
            // Claimable rows get the highlight colour so rewards ready to collect stand out.
            Color rowBg = row.IsClaimable ? _theme.Palette.Highlight : _theme.Palette.ParchmentDark * 0.45f;
            sb.Draw(pixel, rowRect, rowBg);
            sb.Draw(pixel, new Rectangle(rowRect.X, rowRect.Y, rowRect.Width, 1), _theme.Palette.Gold);
            sb.Draw(pixel, new Rectangle(rowRect.X, rowRect.Bottom - 1, rowRect.Width, 1), _theme.Palette.Gold);

            var nameColor = ClaimedFade(row, _theme.Palette.InkDark);
            var descColor = ClaimedFade(row, _theme.Palette.InkDark * 0.65f);
            ProceduralUI.DrawTextSmooth(sb, nameFont, row.Name, new Vector2(rowRect.X + 10, rowRect.Y + 6), nameColor);
            ProceduralUI.DrawTextSmooth(sb, descFont, row.Description, new Vector2(rowRect.X + 10, rowRect.Y + 26), descColor);

            int barX = rowRect.X + 10;
            int barY = rowRect.Bottom - 16;
            // Leaves 130 pixels for the progress label plus room for the claim button; a wide row
            // of 600 gives a 374-pixel bar.
            int barW = rowRect.Width - 130 - ClaimWidth;
            int barH = 6;
            var trackRect = new Rectangle(barX, barY, barW, barH);
            sb.Draw(pixel, trackRect, _theme.Palette.ParchmentDark * 0.7f);
            // A zero target gives an empty bar instead of dividing by zero, and progress past the
            // target is capped at full; 30 of 120 fills a quarter.
            float pct = row.Target == 0 ? 0 : Math.Min(1f, (float)row.Progress / row.Target);
            var fillRect = new Rectangle(barX, barY, (int)(barW * pct), barH);
            sb.Draw(pixel, fillRect, row.IsCompleted ? _theme.Palette.Gold : _theme.Palette.GoldDeep);

            string progLabel = $"{row.Progress:N0} / {row.Target:N0}";
            ProceduralUI.DrawTextSmooth(sb, progFont, progLabel, new Vector2(barX + barW + 8, barY - 4), ClaimedFade(row, _theme.Palette.InkDark * 0.75f));

            // Gold is shortened but CPs are not, e.g. "+1.5K gold · +20 CPs".
            string rewardLabel = $"+{FormatNumber(row.RewardGold)} gold · +{row.RewardCps} CPs";
            var rewardSize = progFont.MeasureString(rewardLabel);
            ProceduralUI.DrawTextSmooth(sb, progFont, rewardLabel,
                new Vector2(rowRect.Right - 10 - rewardSize.X, rowRect.Y + 8),
                ClaimedFade(row, _theme.Palette.InkDark * 0.7f));

            var claimRect = GetClaimRectForRow(contentRect, rowIdx);
            ProceduralUI.ButtonState cs;
            string cl;
            // Claimed takes precedence over claimable; any other row shows as in progress and
            // disabled.
            if (row.IsClaimed) { cs = ProceduralUI.ButtonState.Disabled; cl = "CLAIMED"; }
            else if (row.IsClaimable) { cs = _hoveredClaimId == row.Id ? ProceduralUI.ButtonState.Hovered : ProceduralUI.ButtonState.Normal; cl = "CLAIM"; }
            else { cs = ProceduralUI.ButtonState.Disabled; cl = "IN PROGRESS"; }
            ProceduralUI.DrawIconButton(sb, pixel, claimRect, _theme.Palette, cs,
                row.IsClaimable || row.IsClaimed ? UiIcon.Success : UiIcon.ArrowRight, cl, fonts, 12);
        }

        private static Color ClaimedFade(MsgAchievements.Row row, Color baseColor)
        {
            // Claimed rows keep their layout but all text is dimmed to 55%.
            if (row.IsClaimed) return baseColor * 0.55f;
            return baseColor;
        }

        private static string FormatNumber(uint n)
        {
            // Examples: 2,000,000 becomes "2M", 1500 becomes "1.5K", and 999 stays "999".
            if (n >= 1000000) return (n / 1_000_000.0).ToString("0.#") + "M";
            if (n >= 1000)    return (n / 1000.0).ToString("0.#")    + "K";
            return n.ToString();
        }
    }
}
