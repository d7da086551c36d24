/*
 * Asks the server for the quest list, keeps the last parsed reply and draws it under one of three
 * sub-tabs (active, available, completed) as a scrollable list. OpenAndRequest clears the stored
 * reply and sends a query, and ApplyResponse stores the reply that later arrives; until then Draw
 * shows only a loading message and the daily chest button. Update turns mouse edges into sub-tab
 * switches, wheel scrolling and the daily-rewards event, comparing against the mouse state saved
 * on the previous frame. Update and Draw must receive the same content rectangle, because both
 * derive their hit and layout rectangles from it through the shared layout helpers.
 */
using System;
using System.Collections.Generic;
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
    /// Full-width content panel for the Quests tab inside QuestsWindow.
    /// Renders the parsed MSG_QUESTS response in three sub-tabs:
    /// Active, Available and Completed.
    /// </summary>
    public class QuestsView
    {
        /// <summary>
        /// The values 0 to 2 match the loop index used for the sub-tab rectangles, so Update's cast
        /// of the index to SubTab depends on this order.
        /// </summary>
        public enum SubTab : byte { Active = 0, Available = 1, Completed = 2 }

        private readonly NetworkManager _networkManager;
        private readonly Theme _theme;

        /// <summary>
        /// The header strip is where the daily chest button sits; the sub-tab row starts
        /// HeaderHeight + HeaderGap below the content top.
        /// </summary>
        private const int HeaderHeight = 32;
        private const int HeaderGap = 8;
        private const int SubTabBarHeight = 28;
        /// <summary>
        /// A row is 76 pixels so that the title at +6, the location line at +28, the reward line at
        /// +44 and the progress bar at 12 pixels from the bottom all fit.
        /// </summary>
        private const int RowHeight = 76;
        private const int RowGap = 6;
        private const int DailyButtonWidth = 156;

        /// <summary>
        /// Null means no reply has arrived since the last request, and Draw shows "Loading…" for
        /// that case.
        /// </summary>
        private MsgQuests.Response? _response;
        private SubTab _activeSubTab = SubTab.Active;
        /// <summary>
        /// Pixels subtracted from every row's top. All sub-tabs share this value, so it is reset to
        /// 0 whenever the sub-tab changes.
        /// </summary>
        private float _scrollOffset;

        private bool _dailyButtonHovered;
        /// <summary>
        /// A click counts only when the button is pressed now and was released on the previous
        /// frame, so holding the button down does not repeat the action.
        /// </summary>
        private MouseState _previousMouseState;

        /// <summary>
        /// Request the per-character daily rewards panel (RewardsView).
        /// Fired when the player taps the chest icon in this window's top-right.
        /// </summary>
        public event Action? OnDailyRewardsRequested;

        public QuestsView(NetworkManager networkManager, Theme theme)
        {
            _networkManager = networkManager ?? throw new ArgumentNullException(nameof(networkManager));
            _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        }

        public bool HasData => _response != null;

        /// <summary>
        /// Clearing the reply first puts the view into its loading state and makes HasData false
        /// until ApplyResponse runs. A send failure is logged and swallowed, which leaves the view
        /// showing "Loading…".
        /// </summary>
        public void OpenAndRequest()
        {
            _response = null;
            _scrollOffset = 0;
            try
            {
                _networkManager.SendRaw(MsgQuests.BuildQuery());
            }
            catch (Exception ex)
            {
                LogFile.Error($"[Quests] Query send failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces the whole reply and leaves the selected sub-tab and the scroll offset as they
        /// are.
        /// </summary>
        public void ApplyResponse(MsgQuests.Response response)
        {
            _response = response;
        }

        public void Update(GameTime gameTime, Rectangle contentRect)
        {
            MouseState mouse = Mouse.GetState();

            // Daily-rewards chest button (top-right of content area).
            Rectangle dailyBtn = GetDailyButtonRect(contentRect);
            // Draw also reads this flag to choose the button's hover look.
            _dailyButtonHovered = dailyBtn.Contains(mouse.X, mouse.Y);
            if (_dailyButtonHovered && mouse.LeftButton == ButtonState.Pressed
                && _previousMouseState.LeftButton == ButtonState.Released)
            {
                // A handler that throws is logged, so the rest of this frame's input handling
                // (sub-tabs, scrolling, saving the mouse state) still runs.
                try { OnDailyRewardsRequested?.Invoke(); }
                catch (Exception ex) { LogFile.Error($"[Quests] OnDailyRewardsRequested threw: {ex.Message}"); }
            }

            // Sub-tab buttons (three thirds of the row below the header)
            for (int i = 0; i < 3; i++)
            {
                // Sub-tab clicks are accepted even while the reply is still loading, so the chosen
                // tab is already set when the data arrives.
                Rectangle tabRect = GetSubTabRect(contentRect, i);
                if (tabRect.Contains(mouse.X, mouse.Y) &&
                    mouse.LeftButton == ButtonState.Pressed &&
                    _previousMouseState.LeftButton == ButtonState.Released)
                {
                    _activeSubTab = (SubTab)i;
                    _scrollOffset = 0;
                }
            }

            // Mouse wheel while hovering the content area → scroll the list
            if (_response != null && contentRect.Contains(mouse.X, mouse.Y))
            {
                // The wheel value is cumulative, so the per-frame change is the difference from
                // last frame. Scrolling up gives a positive delta and lowers the offset; for
                // example, a delta of 120 moves the list by 30 pixels.
                int delta = mouse.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
                if (delta != 0)
                {
                    _scrollOffset -= delta * 0.25f;
                    ClampScroll(contentRect);
                }
            }

            // Saved last, so next frame's edge checks compare against this frame.
            _previousMouseState = mouse;
        }

        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem, Rectangle contentRect)
        {
            // Uses the game's Cinzel font system when the game instance has one and falls back to
            // the font system passed in.
            FontSystem fonts = RenraDex.Game.Game1.Instance?.CinzelFontSystem ?? fontSystem;
            DynamicSpriteFont headerFont = fonts.GetFont(13f);
            DynamicSpriteFont nameFont = fonts.GetFont(15f);
            DynamicSpriteFont smallFont = fonts.GetFont(11f);

            // Chest button in the top-right of the content rect — lives above
            // the sub-tab row.
            DrawDailyButton(spriteBatch, pixel, fonts, contentRect);

            // With no reply there is nothing to list, so only the centred loading text is drawn
            // and the sub-tab strip is skipped.
            if (_response == null)
            {
                Vector2 loadingSize = headerFont.MeasureString("Loading…");
                ProceduralUI.DrawTextSmooth(spriteBatch, headerFont, "Loading…",
                    new Vector2(contentRect.X + (contentRect.Width - loadingSize.X) / 2f,
                                contentRect.Y + contentRect.Height / 2f - loadingSize.Y / 2f),
                    _theme.Palette.InkDark * 0.7f);
                return;
            }

            MsgQuests.Response response = _response.Value;

            // Sub-tab strip
            string[] tabLabels =
            {
                $"ACTIVE ({response.Active.Count})",
                $"AVAILABLE ({response.Available.Count})",
                $"COMPLETED ({response.Completed.Count})",
            };
            // Each label carries its section's count. The active tab gets the highlight fill and a
            // 2-pixel gold underline, and inactive labels are dimmed to 65%.
            for (int i = 0; i < 3; i++)
            {
                Rectangle tabRect = GetSubTabRect(contentRect, i);
                bool isActive = (int)_activeSubTab == i;
                spriteBatch.Draw(pixel, tabRect,
                    isActive ? _theme.Palette.Highlight : _theme.Palette.ParchmentDark * 0.5f);
                if (isActive)
                {
                    spriteBatch.Draw(pixel, new Rectangle(tabRect.X, tabRect.Bottom - 2, tabRect.Width, 2), _theme.Palette.Gold);
                }
                Vector2 labelSize = headerFont.MeasureString(tabLabels[i]);
                ProceduralUI.DrawTextSmooth(spriteBatch, headerFont, tabLabels[i],
                    new Vector2(tabRect.X + (tabRect.Width - labelSize.X) / 2f,
                                tabRect.Y + (tabRect.Height - labelSize.Y) / 2f),
                    _theme.Palette.InkDark * (isActive ? 1f : 0.65f));
            }

            int x = contentRect.X;
            int usableW = contentRect.Right - x;
            // The list begins below the header, the sub-tab row and two gaps, that is 32 + 8 + 28
            // + 8 = 76 pixels under the content top.
            int yStart = contentRect.Y + HeaderHeight + HeaderGap + SubTabBarHeight + HeaderGap;
            int yMax = contentRect.Bottom;

            // The list is drawn first, and the empty-state message is drawn only when that section
            // has no rows.
            switch (_activeSubTab)
            {
                case SubTab.Active:
                    DrawRowList(spriteBatch, pixel, nameFont, smallFont, response.Active, x, yStart, usableW, yMax);
                    if (response.Active.Count == 0)
                        DrawEmpty(spriteBatch, smallFont, contentRect, yStart, "You have no active quests. Talk to an NPC to start one.");
                    break;
                case SubTab.Available:
                    DrawRowList(spriteBatch, pixel, nameFont, smallFont, response.Available, x, yStart, usableW, yMax);
                    if (response.Available.Count == 0)
                        DrawEmpty(spriteBatch, smallFont, contentRect, yStart, "No quests available for your level and class.");
                    break;
                case SubTab.Completed:
                    DrawCompletedList(spriteBatch, pixel, nameFont, response.Completed, x, yStart, usableW, yMax);
                    if (response.Completed.Count == 0)
                        DrawEmpty(spriteBatch, smallFont, contentRect, yStart, "You haven't completed any quests yet.");
                    break;
            }
        }

        private void DrawRowList(SpriteBatch sb, Texture2D pixel, SpriteFontBase nameFont, SpriteFontBase smallFont,
                                 List<MsgQuests.Row> rows, int x, int yStart, int width, int yMax)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                // Row i sits at yStart + i × 82 minus the scroll offset; with offset 0, row 2
                // starts 164 pixels below yStart. Rows that end above yStart are skipped. Because
                // rows only move downward as i grows, the loop stops at the first row starting
                // below yMax. Rows that cross either edge are drawn whole and are not clipped.
                int rowTop = (int)(yStart + i * (RowHeight + RowGap) - _scrollOffset);
                if (rowTop + RowHeight < yStart) continue;
                if (rowTop > yMax) break;
                DrawRow(sb, pixel, nameFont, smallFont, new Rectangle(x, rowTop, width, RowHeight), rows[i]);
            }
        }

        /// <summary>
        /// Active rows get the highlight fill and other rows a dimmed parchment fill. Every row has
        /// a 1-pixel gold line at its top and bottom, and each text line below sits at a fixed
        /// offset inside the 76-pixel row.
        /// </summary>
        private void DrawRow(SpriteBatch sb, Texture2D pixel, SpriteFontBase nameFont, SpriteFontBase smallFont,
                             Rectangle rowRect, MsgQuests.Row row)
        {
            // Parchment row background + gold border.
            Color bg = row.Status == MsgQuests.Section.Active
                ? _theme.Palette.Highlight
                : _theme.Palette.ParchmentDark * 0.45f;
            sb.Draw(pixel, rowRect, bg);
            sb.Draw(pixel, new Rectangle(rowRect.X, rowRect.Y, rowRect.Width, 1), _theme.Palette.Gold);
            sb.Draw(pixel, new Rectangle(rowRect.X, rowRect.Bottom - 1, rowRect.Width, 1), _theme.Palette.Gold);

            // Title
            string title = string.IsNullOrEmpty(row.Name) ? $"#{row.Id}" : row.Name;
            // A row with no name shows its id as "#id".
            ProceduralUI.DrawTextSmooth(sb, nameFont, title,
                new Vector2(rowRect.X + 10, rowRect.Y + 6),
                _theme.Palette.InkDark);

            // Level-range badge on the right
            string lvlRange = row.LevelRangeLabel;
            // The level badge is right-aligned 10 pixels from the row's right edge, on the title's
            // line.
            Vector2 lvlSize = smallFont.MeasureString(lvlRange);
            ProceduralUI.DrawTextSmooth(sb, smallFont, lvlRange,
                new Vector2(rowRect.Right - 10 - lvlSize.X, rowRect.Y + 8),
                _theme.Palette.Gold);

            // Location line — "Talk to <npc> (<map>)" / "Turn in to <npc> (<map>)"
            string locText = BuildLocationLine(row);
            // BuildLocationLine returns an empty string when there is nothing to show, and that
            // skips the line.
            if (!string.IsNullOrEmpty(locText))
            {
                ProceduralUI.DrawTextSmooth(sb, smallFont, locText,
                    new Vector2(rowRect.X + 10, rowRect.Y + 28),
                    _theme.Palette.InkDark * 0.75f);
            }

            // Reward line
            string rewardText = BuildRewardLine(row);
            if (!string.IsNullOrEmpty(rewardText))
            {
                ProceduralUI.DrawTextSmooth(sb, smallFont, rewardText,
                    new Vector2(rowRect.X + 10, rowRect.Y + 44),
                    _theme.Palette.InkDark * 0.7f);
            }

            // Progress bar
            if (row.HasProgress)
            {
                // A 5-pixel track spans the row width less 10 pixels on each side, and the gold
                // fill is drawn over it in proportion to progress.
                int barX = rowRect.X + 10;
                int barY = rowRect.Bottom - 12;
                int barW = rowRect.Width - 20;
                int barH = 5;
                sb.Draw(pixel, new Rectangle(barX, barY, barW, barH), _theme.Palette.ParchmentDark * 0.7f);
                // For example, 3 of 10 gives a ratio of 0.3, so the fill is 30% of the track
                // width. A current value above the target is capped at a full bar.
                float ratio = (float)row.GoalCurrent / row.GoalTarget;
                if (ratio > 1f) ratio = 1f;
                sb.Draw(pixel, new Rectangle(barX, barY, (int)(barW * ratio), barH), _theme.Palette.Gold);

                // The "current / target" text is right-aligned just above the bar.
                string progText = $"{row.GoalCurrent} / {row.GoalTarget}";
                Vector2 progSize = smallFont.MeasureString(progText);
                ProceduralUI.DrawTextSmooth(sb, smallFont, progText,
                    new Vector2(rowRect.Right - 10 - progSize.X, barY - progSize.Y - 1),
                    _theme.Palette.InkDark * 0.7f);
            }
        }

        private void DrawCompletedList(SpriteBatch sb, Texture2D pixel, SpriteFontBase nameFont,
                                       List<MsgQuests.CompletedRow> rows, int x, int yStart, int width, int yMax)
        {
            // Completed rows are compact: 30 pixels high with a 2-pixel gap, a step of 32, which
            // is the per-row height ClampScroll uses for this tab. The culling matches
            // DrawRowList.
            int compactRowH = 30;
            int compactRowGap = 2;
            for (int i = 0; i < rows.Count; i++)
            {
                int rowTop = (int)(yStart + i * (compactRowH + compactRowGap) - _scrollOffset);
                if (rowTop + compactRowH < yStart) continue;
                if (rowTop > yMax) break;
                var rowRect = new Rectangle(x, rowTop, width, compactRowH);
                sb.Draw(pixel, rowRect, _theme.Palette.ParchmentDark * 0.4f);
                sb.Draw(pixel, new Rectangle(rowRect.X, rowRect.Bottom - 1, rowRect.Width, 1), _theme.Palette.GoldDeep);
                string title = string.IsNullOrEmpty(rows[i].Name) ? $"#{rows[i].Id}" : rows[i].Name;
                ProceduralUI.DrawTextSmooth(sb, nameFont, title,
                    new Vector2(rowRect.X + 10, rowRect.Y + 6),
                    _theme.Palette.InkDark * 0.75f);
                // A check mark is right-aligned 14 pixels from the row edge.
                Vector2 checkSize = nameFont.MeasureString("✔");
                ProceduralUI.DrawTextSmooth(sb, nameFont, "✔",
                    new Vector2(rowRect.Right - 14 - checkSize.X, rowRect.Y + 4),
                    _theme.Palette.Gold);
            }
        }

        /// <summary>
        /// The message is centred horizontally, 60 pixels below the list top.
        /// </summary>
        private void DrawEmpty(SpriteBatch sb, SpriteFontBase font, Rectangle content, int yStart, string message)
        {
            Vector2 size = font.MeasureString(message);
            ProceduralUI.DrawTextSmooth(sb, font, message,
                new Vector2(content.X + (content.Width - size.X) / 2f, yStart + 60),
                _theme.Palette.InkDark * 0.6f);
        }

        // -------- data formatting helpers --------

        private static string BuildLocationLine(MsgQuests.Row row)
        {
            // A side counts as present if either its NPC or its map name is non-empty; a missing
            // half is then shown as "?", e.g. an active row with only a finish NPC gives "Turn in
            // to <npc> (?)". Active rows use the finish side, available rows the begin side, and
            // any other status or missing side gives "".
            bool hasBegin = !string.IsNullOrEmpty(row.BeginNpcName) || !string.IsNullOrEmpty(row.BeginMapName);
            bool hasFinish = !string.IsNullOrEmpty(row.FinishNpcName) || !string.IsNullOrEmpty(row.FinishMapName);

            if (row.Status == MsgQuests.Section.Active && hasFinish)
            {
                string npc = string.IsNullOrEmpty(row.FinishNpcName) ? "?" : row.FinishNpcName;
                string map = string.IsNullOrEmpty(row.FinishMapName) ? "?" : row.FinishMapName;
                return $"Turn in to {npc} ({map})";
            }
            if (row.Status == MsgQuests.Section.Available && hasBegin)
            {
                string npc = string.IsNullOrEmpty(row.BeginNpcName) ? "?" : row.BeginNpcName;
                string map = string.IsNullOrEmpty(row.BeginMapName) ? "?" : row.BeginMapName;
                return $"Talk to {npc} ({map})";
            }
            return "";
        }

        private static string BuildRewardLine(MsgQuests.Row row)
        {
            // Only positive amounts are listed, so exp 1500 and gold 0 give "Reward: +1.5K exp".
            // When both are zero the result is "", and DrawRow then skips the line.
            var parts = new List<string>(2);
            if (row.RewardExp > 0) parts.Add("+" + FormatNumber(row.RewardExp) + " exp");
            if (row.RewardGold > 0) parts.Add("+" + FormatNumber(row.RewardGold) + " gold");
            if (parts.Count == 0) return "";
            return "Reward: " + string.Join(" · ", parts);
        }

        // -------- layout helpers --------

        private void ClampScroll(Rectangle contentRect)
        {
            // With no reply there is nothing to scroll, so the offset is pinned to 0.
            if (_response == null) { _scrollOffset = 0; return; }
            int count;
            switch (_activeSubTab)
            {
                case SubTab.Active: count = _response.Value.Active.Count; break;
                case SubTab.Available: count = _response.Value.Available.Count; break;
                case SubTab.Completed: count = _response.Value.Completed.Count; break;
                default: count = 0; break;
            }
            // Completed rows use HeaderHeight (32) per row, which equals the 30 + 2 step in
            // DrawCompletedList. Other tabs use 82 per row, so 5 active rows need 410 pixels.
            int totalH = count * (_activeSubTab == SubTab.Completed ? HeaderHeight : (RowHeight + RowGap));
            int visibleH = contentRect.Height - HeaderHeight - HeaderGap - SubTabBarHeight - HeaderGap;
            // The limit is never negative, so a list that fits keeps the offset at 0. For example,
            // with a 464-pixel content area the visible height is 388, and 410 pixels of rows
            // allow up to 22 pixels of scroll.
            float max = Math.Max(0, totalH - visibleH);
            if (_scrollOffset < 0) _scrollOffset = 0;
            if (_scrollOffset > max) _scrollOffset = max;
        }

        private static Rectangle GetSubTabRect(Rectangle content, int index)
        {
            // Integer division gives each tab a third of the width, e.g. 684 / 3 = 228. Any
            // remainder is left empty on the right.
            int tabW = content.Width / 3;
            int tabY = content.Y + HeaderHeight + HeaderGap;
            return new Rectangle(content.X + index * tabW, tabY, tabW, SubTabBarHeight);
        }

        /// <summary>
        /// The button hugs the right edge of the header strip, inset 3 pixels top and bottom, so it
        /// is 156 × 26 for the 32-pixel header.
        /// </summary>
        private static Rectangle GetDailyButtonRect(Rectangle content)
        {
            return new Rectangle(
                content.Right - DailyButtonWidth,
                content.Y + 3,
                DailyButtonWidth,
                HeaderHeight - 6);
        }

        private void DrawDailyButton(SpriteBatch sb, Texture2D pixel, FontSystem fonts, Rectangle content)
        {
            Rectangle btn = GetDailyButtonRect(content);
            ProceduralUI.DrawIconButton(
                sb, pixel, btn, _theme.Palette,
                _dailyButtonHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal,
                UiIcon.Rewards, "DAILY CHEST", fonts);
        }

        /// <summary>
        /// Widens to ulong so that both integer sizes share one formatter.
        /// </summary>
        private static string FormatNumber(uint n) => FormatNumber((ulong)n);

        private static string FormatNumber(ulong n)
        {
            // Values below 1000 print as they are. Larger values are scaled to K, M or B with at
            // most one decimal: 1500 gives "1.5K" and 2,000,000 gives "2M", because "0.#" drops a
            // zero decimal.
            if (n < 1_000) return n.ToString();
            if (n < 1_000_000) return (n / 1000.0).ToString("0.#") + "K";
            if (n < 1_000_000_000) return (n / 1_000_000.0).ToString("0.#") + "M";
            return (n / 1_000_000_000.0).ToString("0.#") + "B";
        }
    }
}
