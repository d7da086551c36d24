/*
 * Shows a death panel that counts down until a revive becomes possible, then raises
 * OnReviveClicked when the revive button is clicked after the delay. Show records the death time
 * and resets input tracking, and Hide resets it again. Update does nothing while the panel is
 * hidden; otherwise it re-anchors the panel every frame before testing the button. The remaining
 * time is derived from the local clock on every read instead of being counted down, so Update and
 * Draw agree without sharing a timer.
 */
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Parchment panel shown when the player has died. The revive button becomes
    /// available once the revive delay has elapsed since the time of death.
    /// </summary>
    public class ReviveButton : IUiSurface
    {
        public bool IsVisible { get; set; }
        public DateTime DeathTime { get; set; }
        /// <summary>
        /// Recomputed from DateTime.Now on each read and floored at zero; twelve seconds after
        /// death it returns 18.
        /// </summary>
        public float RemainingSeconds => MathF.Max(0f, 30f - (float)(DateTime.Now - DeathTime).TotalSeconds);

        private const int PanelWidth = 320;
        private const int PanelHeight = 218;
        private const int ButtonWidth = 224;
        private const int ButtonHeight = 38;
        private const float ReviveDelaySeconds = 30f;

        private Vector2 _position;
        private bool _isHovered;
        private MouseState _previousMouseState;
        private Point _uiOffset;
        private UiClickGesture _clickGesture;

        /// <summary>
        /// Requires the panel to be visible as well as the delay to have passed.
        /// </summary>
        public bool CanRevive => IsVisible && RemainingSeconds <= 0f;
        /// <summary>
        /// The button is centred horizontally, (320 - 224) / 2 = 48 pixels from the panel's left
        /// edge, and sits 153 pixels below its top.
        /// </summary>
        public Rectangle Bounds => new Rectangle((int)_position.X + (PanelWidth - ButtonWidth) / 2, (int)_position.Y + 153, ButtonWidth, ButtonHeight);
        public Rectangle PanelBounds => new Rectangle((int)_position.X, (int)_position.Y, PanelWidth, PanelHeight);
        private Rectangle TitleBounds => new Rectangle((int)_position.X + 20, (int)_position.Y + 24, PanelWidth - 40, 34);

        public event Action<bool>? OnReviveClicked;

        public ReviveButton()
        {
            _position = new Vector2(100, 100);
        }

        /// <summary>
        /// Centres the panel horizontally and places it a third of the way down minus 100, adds the
        /// accumulated drag offset, then clamps it into an 8-pixel margin (40 at the top). The
        /// Math.Max calls keep the upper bound from falling below the lower one on tiny screens. On
        /// a 1280x720 screen the anchor is (480, 140) and x is clamped to at most 952.
        /// </summary>
        public void SetPosition(int screenWidth, int screenHeight)
        {
            int minX = 8;
            int minY = 40;
            int maxX = Math.Max(minX, screenWidth - PanelWidth - 8);
            int maxY = Math.Max(minY, screenHeight - PanelHeight - 8);
            int anchoredX = Math.Clamp((screenWidth - PanelWidth) / 2, minX, maxX);
            int anchoredY = Math.Clamp(screenHeight / 3 - 100, minY, maxY);
            _position = new Vector2(Math.Clamp(anchoredX + _uiOffset.X, minX, maxX), Math.Clamp(anchoredY + _uiOffset.Y, minY, maxY));
        }

        public bool IsMouseOver(int mouseX, int mouseY)
        {
            return IsVisible && PanelBounds.Contains(mouseX, mouseY);
        }

        /// <summary>
        /// Resets the click gesture, hover and previous mouse state so input from an earlier
        /// showing does not carry into this one.
        /// </summary>
        public void Show(DateTime deathTime)
        {
            IsVisible = true;
            DeathTime = deathTime;
            _clickGesture = default;
            _isHovered = false;
            _previousMouseState = default;
        }

        public void Hide()
        {
            IsVisible = false;
            _clickGesture = default;
            _isHovered = false;
            _previousMouseState = default;
        }

        public void Update(GameTime gameTime, MouseState mouseState, int screenWidth, int screenHeight)
        {
            if (!IsVisible) return;

            // Runs every frame, so a screen resize re-anchors the panel and any position set only
            // by UiMove would be recalculated here; for that reason UiMove also adds to _uiOffset.
            SetPosition(screenWidth, screenHeight);
            _isHovered = Bounds.Contains(mouseState.Position);
            // The click gesture is updated even while the delay is running, but the event is
            // raised only if CanRevive holds at that moment.
            if (_clickGesture.Update(mouseState, Bounds) && CanRevive)
                OnReviveClicked?.Invoke(false);
            _previousMouseState = mouseState;
        }

        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, SpriteFontBase largeFont, Theme theme = null)
        {
            if (!IsVisible) return;
            // The theme comes from the argument, then from the game instance. Without either, a
            // default palette and the passed fonts are used, and the panel effect and textures are
            // passed as null.
            if (theme == null) theme = Game1.Instance?.Theme;
            var palette = theme?.Palette ?? FallbackPalette;
            var title = theme?.Fonts.Title(20) ?? largeFont;
            var body = theme?.Fonts.Body(14) ?? font;
            var control = theme?.Fonts.Body(16) ?? font;
            var smallTitle = theme?.Fonts.Title(16) ?? largeFont;
            var panel = PanelBounds;
            float remaining = RemainingSeconds;
            bool ready = remaining <= 0f;
            ProceduralUI.DrawPanel(spriteBatch, pixel, panel, palette, theme?.PanelEffect, theme?.NoiseTexture, theme?.StainTexture);
            ProceduralUI.DrawCartouche(spriteBatch, pixel, TitleBounds, palette, "You have fallen", title);
            DrawCentered(spriteBatch, body, "Return to your respawn point.", panel.Y + 75, palette.InkDark * 0.8f);
            // The countdown rounds up, so 17.2 seconds left shows "18s".
            string status = ready ? "Ready to revive" : $"Revive available in {(int)MathF.Ceiling(remaining)}s";
            DrawCentered(spriteBatch, control, status, panel.Y + 103, ready ? palette.Gold : palette.InkDark);
            var meterOuter = new Rectangle(panel.X + 36, panel.Y + 132, panel.Width - 72, 6);
            spriteBatch.Draw(pixel, meterOuter, palette.GoldDeep);
            var meterInner = new Rectangle(meterOuter.X + 1, meterOuter.Y + 1, meterOuter.Width - 2, meterOuter.Height - 2);
            spriteBatch.Draw(pixel, meterInner, palette.ParchmentDark);
            // The fill is the elapsed fraction of the delay: with 15 seconds left, the 246-pixel
            // inner bar (320 - 72 - 2) fills 123 pixels. The clamp keeps the fraction between 0
            // and 1.
            int fillWidth = (int)MathF.Round(meterInner.Width * Math.Clamp(1f - remaining / ReviveDelaySeconds, 0f, 1f));
            if (fillWidth > 0) spriteBatch.Draw(pixel, new Rectangle(meterInner.X, meterInner.Y, fillWidth, meterInner.Height), palette.Gold);
            // Disabled until the delay has passed; after that the button is pressed when hovered
            // with the left button down as last seen by Update, otherwise hovered, otherwise
            // normal.
            var state = !ready ? ProceduralUI.ButtonState.Disabled
                : _isHovered && _previousMouseState.LeftButton == ButtonState.Pressed ? ProceduralUI.ButtonState.Pressed
                : _isHovered ? ProceduralUI.ButtonState.Hovered
                : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawIconButton(spriteBatch, pixel, Bounds, palette, state, UiIcon.Character, "Revive", smallTitle);
        }

        private void DrawCentered(SpriteBatch spriteBatch, SpriteFontBase font, string text, int y, Color color)
        {
            var size = font.MeasureString(text);
            // X is rounded to a whole pixel around the panel's centre; y is used as given.
            font.DrawText(spriteBatch, text, new Vector2(MathF.Round(PanelBounds.Center.X - size.X / 2f), y), color);
        }

        /// <summary>
        /// Default-constructed palette, used only when no theme is available.
        /// </summary>
        private static readonly ThemePalette FallbackPalette = new();

        // ── UI language ──────────────────────────────────────────────────
        bool IUiSurface.UiVisible => IsVisible;
        Rectangle IUiSurface.UiBounds => PanelBounds;
        /// <summary>
        /// Dragging is limited to the title cartouche area.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds => TitleBounds;
        /// <summary>
        /// Updates both the offset, which SetPosition applies again on every Update, and the
        /// current position, so the move shows before the next Update.
        /// </summary>
        void IUiSurface.UiMove(Point d) { _uiOffset += d; _position += d.ToVector2(); }
    }
}
