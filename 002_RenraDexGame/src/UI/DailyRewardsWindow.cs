using System;
using System.Buffers.Binary;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using FontStashSharp;

namespace RenraDex.Game.UI;

/// <summary>
/// Procedural-UI daily streak popup. Shows the offer received from the server;
/// claim sends the claim packet when a day is pending.
/// </summary>
public class DailyRewardsWindow : IUiSurface
{
    // -- Tunables --------------------------------------------------------
    private const int WindowWidth = 700;
    private const int WindowHeight = 460;
    private const int Padding = 18;
    private const int CardCount = 7;
    private const int CardSpacing = 6;
    private const int CardHeight = 150;
    private const int ButtonHeight = 38;
    private const int ButtonWidth = 150;
    private const int ButtonGap = 8;

    // -- State -----------------------------------------------------------
    private readonly NetworkManager _networkManager;
    private readonly Theme _theme;
    private bool _isVisible;
    private MsgDailyRewards.Offer? _offer;
    private bool _claimHovered;
    private bool _leaderboardHovered;
    private bool _achievementsHovered;
    private bool _closeHovered;
    private MouseState _previousMouseState;

    // Floating-window drag offset
    private Point _uiOffset = Point.Zero;
    public bool IsVisible => _isVisible;

    public bool IsMouseOver(int mx, int my)
    {
        // Hidden, it claims no clicks, so input reaches whatever lies beneath.
        if (_isVisible) return GetWindowRect().Contains(mx, my);
        return false;
    }

    /// <summary>Hook: caller fires leaderboard packet when player clicks the
    /// "TOP 100" button.</summary>
    public event Action? OnLeaderboardRequested;

    /// <summary>Hook: caller fires the Achievements query when player clicks
    /// the "ACHIEVEMENTS" button.</summary>
    public event Action? OnAchievementsRequested;

    /// <summary>Fires on a claim: (panel-local button centre, gold,
    /// CPs) so the caller can project the centre and spawn the reward burst.</summary>
    public event Action<Vector2, uint, uint>? OnClaimAnimation;

    public DailyRewardsWindow(NetworkManager networkManager, Theme theme)
    {
        _networkManager = networkManager ?? throw new ArgumentNullException(nameof(networkManager));
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
    }

    public void Show(MsgDailyRewards.Offer offer)
    {
        _offer = offer;
        _isVisible = true;
    }

    public void Hide()
    {
        _isVisible = false;
    }

    /// <summary>Shows or hides the window with the offer it holds.</summary>
    public bool Visible { get => _isVisible; set => _isVisible = value; }

    /// <summary>Asks the server for the current offer; its reply arrives through <see cref="Show"/>.</summary>
    public void RequestData()
    {
        try { _networkManager.SendRaw(MsgDailyRewards.BuildQuery()); }
        catch (Exception ex) { LogFile.Error("[DailyRewards] Query send failed: " + ex.Message); }
    }

    public void Update(GameTime gameTime)
    {
        // With no offer there is nothing to show, so hover and click tracking stop.
        if (!_isVisible || !_offer.HasValue) return;

        var mouse = Mouse.GetState();
        Rectangle claimRect = GetClaimButtonRect();
        Rectangle leaderboardRect = GetLeaderboardButtonRect();
        Rectangle achievementsRect = GetAchievementsButtonRect();
        Rectangle closeRect = GetCloseRect();

        // With no pending day the claim button never counts as hovered, so it cannot be clicked.
        _claimHovered = _offer.Value.PendingClaimDay > 0 && claimRect.Contains(mouse.X, mouse.Y);
        _leaderboardHovered = leaderboardRect.Contains(mouse.X, mouse.Y);
        _achievementsHovered = achievementsRect.Contains(mouse.X, mouse.Y);
        _closeHovered = closeRect.Contains(mouse.X, mouse.Y);

        // Acts only on the press edge; the earlier branches win if rects overlap, so claim beats
        // close.
        if (mouse.LeftButton == ButtonState.Pressed
            && _previousMouseState.LeftButton == ButtonState.Released)
        {
            if (_claimHovered) SendClaim();
            else if (_leaderboardHovered)
            {
                // Handlers are wrapped so a throwing subscriber is logged and the popup keeps
                // updating.
                try { OnLeaderboardRequested?.Invoke(); }
                catch (Exception ex) { LogFile.Error("[DailyRewards] OnLeaderboardRequested threw: " + ex.Message); }
            }
            else if (_achievementsHovered)
            {
                try { OnAchievementsRequested?.Invoke(); }
                catch (Exception ex) { LogFile.Error("[DailyRewards] OnAchievementsRequested threw: " + ex.Message); }
            }
            else if (_closeHovered) Hide();
        }

        // Stored whether or not a click happened, so the next frame's edge test sees this one.
        _previousMouseState = mouse;
    }

    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem, int viewportWidth, int viewportHeight)
    {
        if (!_isVisible || !_offer.HasValue) return;

        // Floating windows always draw with the Cinzel display face.
        FontSystem display = Game1.Instance?.CinzelFontSystem ?? fontSystem;
        DynamicSpriteFont charFont = display.GetFont(14);
        DynamicSpriteFont dayFont = display.GetFont(16);
        DynamicSpriteFont amountFont = display.GetFont(11);
        DynamicSpriteFont labelFont = display.GetFont(11);
        DynamicSpriteFont streakBigFont = display.GetFont(15);

        Rectangle win = GetWindowRect();
        var offer = _offer.Value;

        // Dim overlay
        spriteBatch.Draw(pixel, new Rectangle(0, 0, viewportWidth, viewportHeight),
            new Color(0, 0, 0, 140));

        // Warm parchment panel + atmospheric wash
        ProceduralUI.DrawPanel(spriteBatch, pixel, win,
            _theme.Palette, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture);

        // Title cartouche centered above the panel.
        int cartouW = 240, cartouH = 36;
        // Half the cartouche sits above the panel top so it straddles the border.
        var cartouRect = new Rectangle(win.X + (win.Width - cartouW) / 2, win.Y - cartouH / 2, cartouW, cartouH);
        ProceduralUI.DrawCartouche(spriteBatch, pixel, cartouRect, _theme.Palette,
            "DAILY STREAK", display);

        // Close button.
        var closeRect = GetCloseRect();
        ProceduralUI.DrawButton(spriteBatch, pixel, closeRect,
            _theme.Palette, _closeHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Default);
        Vector2 xMeasure = streakBigFont.MeasureString("X");
        ProceduralUI.DrawTextSmooth(spriteBatch, streakBigFont, "X",
            new Vector2(
                closeRect.X + (closeRect.Width - xMeasure.X) / 2f,
                closeRect.Y + (closeRect.Height - xMeasure.Y) / 2f - 1f),
            _theme.Palette.InkDark);

        // Summary line.
        string summary =
            $"Day {offer.CurrentStreak}    ·    Best: {offer.MaxStreakReached}    ·    Offline bonus ×{offer.OfflineMultiplier}";
        Vector2 sumSize = charFont.MeasureString(summary);
        ProceduralUI.DrawTextSmooth(spriteBatch, charFont, summary,
            new Vector2(win.X + (win.Width - sumSize.X) / 2f, win.Y + Padding + Padding),
            _theme.Palette.InkDark);

        // 7-day card grid.
        int cardsY = win.Y + Padding + 42 + 8;
        int availableWidth = win.Width - (Padding * 2);
        int totalSpacing = (CardCount - 1) * CardSpacing;
        // Integer split: (664 - 36) / 7 = 89 px per card; the 5 px remainder is left at the right.
        int cardWidth = (availableWidth - totalSpacing) / CardCount;

        for (int i = 0; i < CardCount; i++)
        {
            int day = i + 1;
            int cardX = win.X + Padding + (i * (cardWidth + CardSpacing));
            var cardRect = new Rectangle(cardX, cardsY, cardWidth, CardHeight);

            // The pending day is never also past, so one card does not get both the highlight and
            // the claimed tick.
            bool isPending = day == offer.PendingClaimDay;
            bool isPast = (uint)day <= offer.CurrentStreak && !isPending;
            // Days not yet reached are faded the most to convey progress.
            bool isFuture = (uint)day > offer.CurrentStreak;

            DrawDayCard(spriteBatch, pixel, dayFont, amountFont, labelFont,
                cardRect, day, offer.Days[i], isPending, isPast, isFuture);
        }

        // CLAIM button.
        var claimRect = GetClaimButtonRect();
        // PendingClaimDay of zero or less means nothing to claim, and the button is drawn
        // disabled.
        var claimState = offer.PendingClaimDay <= 0
            ? ProceduralUI.ButtonState.Disabled
            : (_claimHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Default);
        ProceduralUI.DrawIconButton(spriteBatch, pixel, claimRect,
            _theme.Palette, claimState, UiIcon.Rewards, "CLAIM", display, 15);

        // TOP 100 button.
        var leaderboardRect = GetLeaderboardButtonRect();
        ProceduralUI.DrawIconButton(spriteBatch, pixel, leaderboardRect,
            _theme.Palette,
            _leaderboardHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Default,
            UiIcon.Rewards, "TOP 100", display, 14);

        // ACHIEVEMENTS button (third slot, same row as CLAIM + TOP 100).
        var achievementsRect = GetAchievementsButtonRect();
        ProceduralUI.DrawIconButton(spriteBatch, pixel, achievementsRect,
            _theme.Palette,
            _achievementsHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Default,
            UiIcon.Quests, "ACHIEVEMENTS", display, 13);
    }

    private void SendClaim()
    {
        try
        {
            byte[] packet = MsgDailyRewards.BuildClaim();
            _networkManager.SendRaw(packet);
            LogFile.Write("[DailyRewards] Claim sent");

            // Fire before _offer is stamped PendingClaimDay = 0, while the pending
            // day's amount and the CLAIM button rect still describe the claim. The
            // caller projects the centre into screen pixels and spawns the burst.
            if (_offer.HasValue && _offer.Value.PendingClaimDay > 0)
            {
                // Days are 1-based on the wire; the index is checked against Days before use.
                int dayIdx = _offer.Value.PendingClaimDay - 1;
                if (dayIdx >= 0 && dayIdx < _offer.Value.Days.Count)
                {
                    MsgDailyRewards.DayReward day = _offer.Value.Days[dayIdx];
                    Rectangle claimRect = GetClaimButtonRect();
                    var center = new Vector2(
                        claimRect.X + claimRect.Width / 2f,
                        claimRect.Y + claimRect.Height / 2f);
                    // Centre is in panel-local coordinates, as computed by GetClaimButtonRect.
                    OnClaimAnimation?.Invoke(center, day.Gold, day.ConquerPoints);
                }
            }
        }
        catch (Exception ex)
        {
            LogFile.Error("[DailyRewards] Claim send failed: " + ex.Message);
        }
        finally
        {
            // Clear the VIEW's claimable state regardless of emit outcome.
            // Optimistic clear so the player can't double-click while the
            // server round-trip is in flight. If the server rejects the claim
            // and emits a refresh Offer with PendingClaimDay > 0, Show() will
            // overwrite _offer and re-enable the button.
            if (_offer.HasValue)
            {
                var o = _offer.Value;
                // Rebuilt with PendingClaimDay 0 and every other field kept, since the offer is
                // replaced whole rather than edited.
                _offer = new MsgDailyRewards.Offer(o.CurrentStreak, o.MaxStreakReached, o.OfflineMultiplier, 0, o.Days);
            }
        }
    }

    private void DrawDayCard(SpriteBatch sb, Texture2D pixel, SpriteFontBase dayFont, SpriteFontBase amountFont, SpriteFontBase labelFont,
        Rectangle card, int day, MsgDailyRewards.DayReward r, bool isPending, bool isPast, bool isFuture)
    {
        // Card body: every day shares the parchment tone except the pending one,
        // which gets the highlight colour and a gold frame.
        Color bodyColor = _theme.Palette.ParchmentDark * 0.55f;
        if (isPending) bodyColor = _theme.Palette.Highlight;
        sb.Draw(pixel, card, bodyColor);

        Color border = isPending ? _theme.Palette.Gold : _theme.Palette.GoldDeep;
        sb.Draw(pixel, new Rectangle(card.X, card.Y, card.Width, 1), border);
        sb.Draw(pixel, new Rectangle(card.X, card.Y + card.Height - 1, card.Width, 1), border);
        sb.Draw(pixel, new Rectangle(card.X, card.Y, 1, card.Height), border);
        sb.Draw(pixel, new Rectangle(card.X + card.Width - 1, card.Y, 1, card.Height), border);

        // Future days fade most, past days less, and the pending day draws at full strength.
        float textFade = isFuture ? 0.45f : (isPast ? 0.65f : 1.0f);

        // Day header.
        string dayLabel = day == 7 ? "DAY 7+" : $"DAY {day}";
        Vector2 dh = dayFont.MeasureString(dayLabel);
        ProceduralUI.DrawTextSmooth(sb, dayFont, dayLabel,
            new Vector2(card.X + (card.Width - dh.X) / 2f, card.Y + 8),
            _theme.Palette.InkDark * textFade);

        // Reward rows, starting below the day header.
        int row = card.Y + ButtonHeight;
        DrawRewardLine(sb, amountFont, labelFont, "GOLD", FormatNumber(r.Gold), card, ref row, textFade);
        DrawRewardLine(sb, amountFont, labelFont, "EXP", FormatNumber(r.Exp), card, ref row, textFade);
        DrawRewardLine(sb, amountFont, labelFont, "CPs", FormatNumber(r.ConquerPoints), card, ref row, textFade);

        // "Claimed" check: a stamped red tick near the card bottom, claimed days only.
        if (isPast)
            DrawClaimedBadge(sb, pixel, card, dayFont);
    }

    /// <summary>A seal with a stamped red check near the bottom of the card so the
    /// claimed state reads instantly. The check is built from two thick lines.</summary>
    private void DrawClaimedBadge(SpriteBatch sb, Texture2D pixel, Rectangle card, SpriteFontBase dayFont)
    {
        // Centered seal carrying the Rewards icon: a claimed day reads as
        // "paid out" at a glance.
        int cx = card.X + card.Width / 2;
        // Seal centre sits 20 px above the card bottom, so the 28-px icon ends 6 px from the edge.
        int circleCy = card.Bottom - 14 - 6;
        UiIcons.Draw(sb, UiIcon.Rewards,
            new Rectangle(cx - 14, circleCy - 14, 28, 28));

        // Stamp tick over the seal.
        Color stamp = _theme.Palette.RedLacquerLo;

        // Two strokes meet at (cx - 2, circleCy + 5), making the short and long arms of the tick.
        DrawThickLine(sb, pixel, cx - 6, circleCy + 1, cx - 2, circleCy + 5, stamp, 2);
        DrawThickLine(sb, pixel, cx - 2, circleCy + 5, cx + 7, circleCy - 4, stamp, 2);
    }

    /// <summary>Plain Bresenham-stamped thick line. Used only for the "Claimed" badge.</summary>
    private static void DrawThickLine(SpriteBatch sb, Texture2D pixel, int x0, int y0, int x1, int y1, Color color, int thickness)
    {
        // Integer Bresenham with dy kept negative, so err = dx + dy balances both axes and stays
        // in integers.
        int dx = Math.Abs(x1 - x0);
        int sx = x0 < x1 ? 1 : -1;
        int dy = -Math.Abs(y1 - y0);
        int sy = y0 < y1 ? 1 : -1;
        int err = dx + dy;

        int x = x0;
        int y = y0;
        while (true)
        {
            // Each step stamps a thickness-square from (x, y) down and right, so the line thickens
            // to that side.
            sb.Draw(pixel, new Rectangle(x, y, thickness, thickness), color);
            // The end point is always reached, so the loop always stops, even for a zero-length
            // line.
            if (x == x1 && y == y1) break;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x += sx; }
            if (e2 <= dx) { err += dx; y += sy; }
        }
    }

    private void DrawRewardLine(SpriteBatch sb, SpriteFontBase amountFont, SpriteFontBase labelFont,
        string label, string amount, Rectangle card, ref int y, float fade)
    {
        Vector2 lsz = labelFont.MeasureString(label);
        Vector2 asz = amountFont.MeasureString(amount);

        // Label captions are drawn lighter than the amounts.
        ProceduralUI.DrawTextSmooth(sb, labelFont, label,
            new Vector2(card.X + 8, y),
            _theme.Palette.InkDark * 0.55f * fade);

        ProceduralUI.DrawTextSmooth(sb, amountFont, amount,
            new Vector2(card.X + card.Width - 8 - asz.X, y),
            _theme.Palette.InkDark * fade);

        // Next row starts under the taller of the two texts, plus 3 px.
        y += (int)Math.Max(lsz.Y, asz.Y) + 3;
    }

    private Rectangle GetWindowRect()
    {
        // Falls back to 1920x1080 when there is no game instance, so layout still gives a
        // rectangle.
        int vpW = Game1.Instance?.GraphicsDevice.Viewport.Width ?? 1920;
        int vpH = Game1.Instance?.GraphicsDevice.Viewport.Height ?? 1080;
        return new Rectangle(
            (vpW - WindowWidth) / 2 + _uiOffset.X,
            (vpH - WindowHeight) / 2 + _uiOffset.Y,
            WindowWidth, WindowHeight);
    }

    private Rectangle GetClaimButtonRect() => GetButtonSlot(0);
    private Rectangle GetLeaderboardButtonRect() => GetButtonSlot(1);
    private Rectangle GetAchievementsButtonRect() => GetButtonSlot(2);

    private Rectangle GetButtonSlot(int index)
    {
        Rectangle win = GetWindowRect();
        // Three fixed slots: 3 * 150 + 2 * 8 = 466 px, centred in the 700-px panel at +117.
        int totalW = ButtonWidth * 3 + ButtonGap * 2;
        int startX = win.X + (win.Width - totalW) / 2;
        // The button row sits Padding above the panel bottom.
        int y = win.Bottom - Padding - ButtonHeight;
        return new Rectangle(startX + index * (ButtonWidth + ButtonGap), y, ButtonWidth, ButtonHeight);
    }

    private Rectangle GetCloseRect()
    {
        Rectangle win = GetWindowRect();
        // Inset from the panel's top-right corner so the button clears the border.
        return new Rectangle(win.Right - 32, win.Y + 6, 26, 22);
    }

    private static string FormatNumber(uint n) => FormatNumber((ulong)n);
    private static string FormatNumber(ulong n)
    {
        // Below 1000 the exact number shows; above, one decimal at most, e.g. 1500 gives "1.5K"
        // and 2,000,000 gives "2M".
        if (n < 1_000UL) return n.ToString();
        // Values just under a million can round up, e.g. 999,999 gives "1000K".
        if (n < 1_000_000UL) return (n / 1000.0).ToString("0.#") + "K";
        return (n / 1_000_000.0).ToString("0.#") + "M";
    }

    // Window dragging (shared IUiSurface behaviour).
    bool IUiSurface.UiVisible => IsVisible;
    Rectangle IUiSurface.UiBounds => GetWindowRect();
    Rectangle IUiSurface.UiDragBounds
    {
        get
        {
            var w = GetWindowRect();
            // The drag handle is the top 36 px across 652 of the 700 px, which keeps the close
            // button out of it.
            return new Rectangle(w.X, w.Y, 652, 36);
        }
    }
    /// <summary>
    /// Drags add up in the offset, and all rects are rebuilt from it each call.
    /// </summary>
    void IUiSurface.UiMove(Point d) => _uiOffset += d;
}
