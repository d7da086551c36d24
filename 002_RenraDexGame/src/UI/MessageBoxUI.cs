/*
 * Shows a modal single-button message box that fades in, swallows clicks inside its panel, and
 * closes on OK, Enter or Escape. Show sets the text and restarts the fade. Update should run each
 * frame before other UI reads ClickConsumed, and it hit-tests against the rectangles stored by the
 * previous Draw. Draw measures the text, sizes and centres the box, lets the current layout
 * rearrange it, then stores the final box and button rectangles. The IUiSurface members expose the
 * bounds and a drag strip, and apply drag offsets that persist across frames.
 */
using System;
using RenraDex.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Modal message box with a single OK button.
    /// </summary>
    public class MessageBoxUI : IUiSurface
    {
        private const int MaxWidth = 400;
        private const int MinWidth = 200;
        private const int Padding = 20;
        private const int ButtonWidth = 80;
        private const int ButtonHeight = 32;
        private const int BorderWidth = 2;
        /// <summary>
        /// At 6 per second the box reaches full opacity in about 0.17 seconds.
        /// </summary>
        private const float FadeSpeed = 6f;

        private bool _isVisible;
        private string _message = string.Empty;
        private string _title = string.Empty;
        private float _fadeAlpha;
        private bool _isHovered;
        private MouseState _previousMouseState;
        private Rectangle _boxRect;
        private Rectangle _buttonRect;
        private bool _clickConsumed;
        /// <summary>
        /// Accumulated drag offset, added to the centred position on every Draw.
        /// </summary>
        private Point _uiOffset;

        public bool ClickConsumed => _clickConsumed;
        public bool IsVisible => _isVisible;

        public void Show(string message, string title = "")
        {
            _message = message.Replace('~', ' ');
            _title = title;
            _isVisible = true;
            // Each Show restarts the fade from fully transparent.
            _fadeAlpha = 0f;
            LogFile.Write("[MessageBoxUI] Showing message: " + _message);
        }

        public void Close()
        {
            _isVisible = false;
            _message = string.Empty;
            _title = string.Empty;
            _fadeAlpha = 0f;
        }

        public bool IsMouseOver(int mouseX, int mouseY)
        {
            if (!_isVisible)
                return false;
            return _boxRect.Contains(mouseX, mouseY);
        }

        public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState)
        {
            // Reset every frame, even while hidden, so a click swallowed once is not reported
            // again later.
            _clickConsumed = false;

            if (!_isVisible)
                return;

            float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
            _fadeAlpha = Math.Min(1f, _fadeAlpha + deltaTime * FadeSpeed);

            // Uses the button rectangle from the last Draw; before the first Draw it is empty and
            // matches nothing.
            _isHovered = _buttonRect.Contains(mouseState.X, mouseState.Y);

            bool isMouseOverBox = _boxRect.Contains(mouseState.X, mouseState.Y);
            // A click is the press edge: pressed now and released on the previous visible frame.
            bool isClicking = mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released;

            // Clicking OK closes the box, any other click inside the box is swallowed but leaves
            // it open, and clicks outside are not consumed.
            if (isClicking && _isHovered)
            {
                _clickConsumed = true;
                Close();
            }
            else if (isClicking && isMouseOverBox)
            {
                _clickConsumed = true;
            }

            if (keyState.IsKeyDown(Keys.Enter) || keyState.IsKeyDown(Keys.Escape))
            {
                // The key closes the box unless the mouse button was held on the previous frame.
                if (_previousMouseState.LeftButton != ButtonState.Pressed)
                {
                    Close();
                }
            }

            _previousMouseState = mouseState;
        }

        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, SpriteFontBase titleFont, int screenWidth, int screenHeight)
        {
            if (!_isVisible || font == null)
                return;

            string[] lines = _message.Split('\n');
            float textWidth = 0f;
            float textHeight = 0f;

            foreach (string line in lines)
            {
                var size = font.MeasureString(line);
                textWidth = Math.Max(textWidth, size.X);
                // Each line adds its own height plus 4 pixels of spacing.
                textHeight += size.Y + 4f;
            }

            float titleHeight = 0f;
            float titleWidth = 0f;
            if (!string.IsNullOrEmpty(_title) && titleFont != null)
            {
                var titleSize = titleFont.MeasureString(_title);
                titleHeight = titleSize.Y + 10;
                titleWidth = titleSize.X;
            }

            // Width is the wider of text and title plus 40 of padding, clamped to 200..400; text
            // 100 wide gives 140, which becomes 200.
            int boxWidth = (int)Math.Max(MinWidth, Math.Min(MaxWidth, Math.Max(textWidth, titleWidth) + Padding * 2));
            // Two 20-pixel lines with no title give 48 + 40 + 32 + 20 = 140 pixels high.
            int boxHeight = (int)(titleHeight + textHeight + Padding * 2 + ButtonHeight + Padding);

            int boxX = (screenWidth - boxWidth) / 2 + _uiOffset.X;
            int boxY = (screenHeight - boxHeight) / 2 + _uiOffset.Y;

            _boxRect = new Rectangle(boxX, boxY, boxWidth, boxHeight);
            // The layout may move _boxRect, so the position is read back from it afterwards.
            UiSurfaceLayout.Current?.ArrangeMeasured(this);
            boxX = _boxRect.X;
            boxY = _boxRect.Y;
            int alphaByte = (int)(255 * _fadeAlpha);

            // The dimming overlay fades in up to an alpha of 100.
            spriteBatch.Draw(pixel, new Rectangle(0, 0, screenWidth, screenHeight), new Color(0, 0, 0, (int)(100 * _fadeAlpha)));

            var palette = new ThemePalette();
            ProceduralUI.DrawPanel(spriteBatch, pixel, _boxRect, palette, null, null, null, _fadeAlpha);

            float currentY = boxY + Padding;

            if (!string.IsNullOrEmpty(_title) && titleFont != null)
            {
                ProceduralUI.DrawCartouche(
                    spriteBatch, pixel,
                    new Rectangle(boxX + 10, boxY + 8, boxWidth - Padding, 30),
                    palette, _title, titleFont, null, UiIcon.Chat, _fadeAlpha);
                currentY += titleHeight;
            }

            foreach (string line in lines)
            {
                var lineSize = font.MeasureString(line);
                // Each line is centred on its own measured width.
                float lineX = boxX + (boxWidth - lineSize.X) / 2;
                font.DrawText(spriteBatch, line, new Vector2(lineX, currentY), new Color(220, 220, 220, alphaByte));
                currentY += lineSize.Y + 4f;
            }

            int buttonX = boxX + (boxWidth - ButtonWidth) / 2;
            // The button sits one Padding above the bottom edge of the box.
            int buttonY = boxY + boxHeight - Padding - ButtonHeight;
            // Stored for the next Update's hover and click tests.
            _buttonRect = new Rectangle(buttonX, buttonY, ButtonWidth, ButtonHeight);

            ProceduralUI.DrawButton(
                spriteBatch, pixel, _buttonRect, palette,
                _isHovered ? ProceduralUI.ButtonState.Hovered : ProceduralUI.ButtonState.Normal,
                _fadeAlpha);

            string okText = "OK";
            var okSize = font.MeasureString(okText);
            float okX = buttonX + (ButtonWidth - okSize.X) / 2;
            float okY = buttonY + (ButtonHeight - okSize.Y) / 2;
            Color okTextColor = _isHovered ? new Color(255, 255, 255, alphaByte) : new Color(200, 200, 200, alphaByte);
            font.DrawText(spriteBatch, okText, new Vector2(okX, okY), okTextColor);
        }

        bool IUiSurface.UiVisible => IsVisible;

        Rectangle IUiSurface.UiBounds => _boxRect;

        Rectangle IUiSurface.UiDragBounds =>
            new(_boxRect.X, _boxRect.Y, Math.Max(0, _boxRect.Width - 44), ButtonHeight);

        void IUiSurface.UiMove(Point d)
        {
            // The offset is kept so the next Draw's recentring keeps the drag, and both rectangles
            // are shifted now so hit tests match before the redraw.
            _uiOffset += d;
            _boxRect.Offset(d);
            _buttonRect.Offset(d);
        }
    }
}
