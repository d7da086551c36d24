/*
 * Shows a dimmed-screen "Welcome Back" panel with the experience, gold and time away passed to
 * Show, and sends a claim request when its button is clicked. Update reads the mouse itself with
 * Mouse.GetState and detects a fresh left press over the Claim button. The claim path sends a
 * packet through the NetworkManager, logs the outcome and hides the window whether or not the send
 * succeeded. The window position is recomputed from the current viewport on every call and shifted
 * by a drag offset that only IUiSurface.UiMove changes.
 */
using System;
using System.Globalization;
using RenraDex.Core;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI
{
    public class OfflineRewardsWindow : IUiSurface
    {
        private readonly NetworkManager _networkManager;
        private readonly Theme _theme;

        private const int WindowWidth = 460;
        private const int WindowHeight = 320;
        private const int Padding = 18;
        private const int RewardRowHeight = 44;
        private const int RewardRowGap = 10;
        private const int ClaimButtonWidth = 200;
        private const int ClaimButtonHeight = 44;

        private bool _isVisible;
        /// <summary>
        /// Reward values are kept only for display and logging. The claim packet is built without
        /// them.
        /// </summary>
        private uint _gold;
        private ulong _exp;
        private TimeSpan _duration;
        private bool _claimHovered;
        private MouseState _previousMouseState;

        /// <summary>
        /// Added to the centred position, so a drag survives viewport resizes and later Show calls.
        /// </summary>
        private Point _uiOffset; // cumulative drag offset applied on top of the centred base position

        public bool IsVisible => _isVisible;
        public bool IsMouseOver(int mx, int my)
            => _isVisible && GetWindowRect().Contains(mx, my);

        public OfflineRewardsWindow(NetworkManager networkManager, Theme theme)
        {
            // Both dependencies are required, so construction fails immediately instead of on a
            // later click or draw.
            _networkManager = networkManager ?? throw new ArgumentNullException(nameof(networkManager));
            _theme          = theme          ?? throw new ArgumentNullException(nameof(theme));
        }

        public void Show(uint gold, ulong exp, TimeSpan duration)
        {
            // Show does not reset _uiOffset, so the window reopens where it was last dragged.
            _gold     = gold;
            _exp      = exp;
            _duration = duration;
            _isVisible = true;
            _claimHovered = false;
        }

        public void Hide()
        {
            _isVisible = false;
        }

        public void Update(GameTime gameTime)
        {
            if (!_isVisible) return;

            // The mouse is polled directly instead of being passed in, and the previous state is
            // stored only while the window is visible.
            var mouseState = Mouse.GetState();
            Rectangle claimRect = GetClaimButtonRect();
            _claimHovered = claimRect.Contains(mouseState.X, mouseState.Y);

            // A claim fires only on the press edge while hovering. Holding the button from before
            // the hover does not claim.
            if (mouseState.LeftButton == ButtonState.Pressed &&
                _previousMouseState.LeftButton == ButtonState.Released &&
                _claimHovered)
            {
                OnClaimClicked();
            }

            _previousMouseState = mouseState;
        }

        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem,
            int viewportWidth, int viewportHeight)
        {
            // Nothing is drawn while hidden, including the backdrop.
            if (!_isVisible) return;

            var cinzelFont = Game1.Instance?.CinzelFontSystem ?? fontSystem;
            var titleFont  = cinzelFont.GetFont(28f);
            var bodyFont   = cinzelFont.GetFont(15f);
            var bigFont    = cinzelFont.GetFont(22f);
            var smallFont  = cinzelFont.GetFont(13f);

            // This matches the rect Update uses for hit-testing, because both come from
            // GetWindowRect.
            Rectangle windowRect = GetWindowRect();

            // Backdrop dim
            spriteBatch.Draw(pixel, new Rectangle(0, 0, viewportWidth, viewportHeight),
                new Color(0, 0, 0, 140));

            // Window panel
            ProceduralUI.DrawPanel(spriteBatch, pixel, windowRect,
                _theme.Palette, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture);

            // Title cartouche
            int cartWidth  = 280;
            int cartHeight = 38;
            var cartRect = new Rectangle(
                windowRect.X + (windowRect.Width - cartWidth) / 2,
                windowRect.Y - cartHeight / 2,
                cartWidth, cartHeight);
            // Centred horizontally and straddling the top edge by half its height.
            ProceduralUI.DrawCartouche(spriteBatch, pixel, cartRect,
                _theme.Palette, "WELCOME BACK", cinzelFont);

            // Subtitle line
            string subtitle = "While you were away, your character hunted for " + FormatDuration(_duration);
            // Measured so the subtitle can be centred, with no wrapping. Long durations simply
            // widen the line.
            var subSize = bodyFont.MeasureString(subtitle);
            ProceduralUI.DrawTextSmooth(spriteBatch, bodyFont, subtitle,
                new Vector2(windowRect.X + (windowRect.Width - subSize.X) / 2,
                            windowRect.Y + Padding + 24),
                _theme.Palette.InkDark);

            // Reward rows (Gold + EXP)
            int rowsTop    = windowRect.Y + Padding + 56;
            int rowX       = windowRect.X + 36;
            // The rows are inset 36 px on each side, giving 388 px at the default window width.
            int rowWidth   = windowRect.Right - 36 - rowX;

            DrawRewardRow(spriteBatch, pixel, bigFont, smallFont,
                "EXPERIENCE", "+" + FormatNumber(_exp),
                rowX, rowsTop, rowWidth, RewardRowHeight);
            // The second row sits one row height plus the gap below the first.
            DrawRewardRow(spriteBatch, pixel, bigFont, smallFont,
                "GOLD", "+" + FormatNumber(_gold),
                rowX, rowsTop + RewardRowHeight + RewardRowGap, rowWidth, RewardRowHeight);

            // Claim button
            Rectangle claimRect = GetClaimButtonRect();
            var claimState = _claimHovered
                ? ProceduralUI.ButtonState.Hovered
                : ProceduralUI.ButtonState.Normal;
            // The button reflects the hover state computed in the last Update, not in this draw.
            ProceduralUI.DrawIconButton(spriteBatch, pixel, claimRect, _theme.Palette,
                claimState, UiIcon.Rewards, "CLAIM", cinzelFont, Padding);
        }

        private void OnClaimClicked()
        {
            try
            {
                // Any exception from building or sending is logged, and the window still closes.
                byte[] packet = MsgOfflineRewards.BuildClaim();
                _networkManager.SendRaw(packet);
                LogFile.Write($"[OfflineRewards] Claim sent (gold={_gold}, exp={_exp})");
            }
            catch (Exception ex)
            {
                LogFile.Error("[OfflineRewards] Failed to send claim: " + ex.Message);
            }
            finally
            {
                // Hiding in finally means the window closes even when the send fails, so a failed
                // claim is only visible in the log.
                _isVisible = false;
            }
        }

        // ─── layout helpers ─────────────────────────────────────────────────────

        private Rectangle GetWindowRect()
        {
            var gd = Game1.Instance?.GraphicsDevice;
            // Falls back to 1920×1080 when the game instance or its device is unavailable.
            int viewportWidth  = gd?.Viewport.Width  ?? 1920;
            int viewportHeight = gd?.Viewport.Height ?? 1080;
            return new Rectangle(
                (viewportWidth  - WindowWidth)  / 2 + _uiOffset.X,
                (viewportHeight - WindowHeight) / 2 + _uiOffset.Y,
                WindowWidth, WindowHeight);
        }

        private Rectangle GetClaimButtonRect()
        {
            var w = GetWindowRect();
            // Centred horizontally, Padding above the window's bottom edge.
            return new Rectangle(
                w.X + (w.Width - ClaimButtonWidth) / 2,
                w.Bottom - Padding - ClaimButtonHeight,
                ClaimButtonWidth, ClaimButtonHeight);
        }

        private void DrawRewardRow(SpriteBatch sb, Texture2D pixel,
            SpriteFontBase valueFont, SpriteFontBase labelFont,
            string label, string value, int x, int y, int w, int h)
        {
            var bg = new Rectangle(x, y, w, h);
            // A translucent band with gold lines at the top and bottom.
            sb.Draw(pixel, bg, _theme.Palette.ParchmentDark * 0.55f);
            sb.Draw(pixel, new Rectangle(x, y, w, 1), _theme.Palette.Gold);
            sb.Draw(pixel, new Rectangle(x, y + h - 1, w, 1), _theme.Palette.Gold);

            // Icon per reward type.
            UiIcons.Draw(sb, label == "GOLD" ? UiIcon.GoldCoin : UiIcon.Experience,
                new Rectangle(x + 8, y + (h - 28) / 2, 28, 28));

            var labelSize = labelFont.MeasureString(label);
            ProceduralUI.DrawTextSmooth(sb, labelFont, label,
                new Vector2(x + 44, y + (h - labelSize.Y) / 2),
                _theme.Palette.InkDark * 0.65f);

            var valueSize = valueFont.MeasureString(value);
            // Right-aligned 12 px from the row's right edge, and vertically centred.
            ProceduralUI.DrawTextSmooth(sb, valueFont, value,
                new Vector2(x + w - 12 - valueSize.X, y + (h - valueSize.Y) / 2),
                _theme.Palette.InkDark);
        }

        private static string FormatDuration(TimeSpan d)
        {
            // Hours come from TotalHours, so days fold into the hour count. For example, 26 h 5
            // min shows "26 h 5 min", 90 min shows "1 h 30 min", and 45 s shows "0 min".
            if (d.TotalHours >= 1.0)
            {
                int hours = (int)Math.Floor(d.TotalHours);
                int mins  = d.Minutes;
                return mins > 0 ? $"{hours} h {mins} min" : $"{hours} h";
            }
            return $"{d.Minutes} min";
        }

        private static string FormatNumber(uint n)  => FormatNumber((ulong)n);
        /// <summary>
        /// Invariant culture gives comma grouping on every locale. For example, 1234567 becomes
        /// "1,234,567".
        /// </summary>
        private static string FormatNumber(ulong n) => n.ToString("N0", CultureInfo.InvariantCulture);

        // ─── IUiSurface ────────────────────────────────────────────────────────────
        bool IUiSurface.UiVisible => IsVisible;
        /// <summary>
        /// Clicks are blocked over the whole panel, while dragging uses the fixed 36 px title strip
        /// below.
        /// </summary>
        Rectangle IUiSurface.UiBounds => GetWindowRect();
        // Title bar strip: top 36px of the window.
        Rectangle IUiSurface.UiDragBounds => new Rectangle(GetWindowRect().X, GetWindowRect().Y, 412, 36);
        /// <summary>
        /// The offset accumulates, and there is no clamp, so the panel can be moved partly off
        /// screen.
        /// </summary>
        void IUiSurface.UiMove(Point d) { _uiOffset += d; }
    }
}
