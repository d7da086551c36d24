/*
 * Modal amount-entry dialog. Show stores the title, message, cap and callbacks and clears the
 * typed digits. Update runs each frame while the dialog is visible: it fades the dialog in,
 * hit-tests the mouse against the rectangles the last Draw computed, takes digit keys only on the
 * frame they go down, and on OK/Enter or Cancel/Escape hides the dialog before invoking the saved
 * callback. Draw rebuilds the layout every frame, centred on screen plus any drag offset and
 * possibly moved by UiSurfaceLayout.Current, so mouse handling depends on Draw having run at least
 * once. UpdateTimer drives the cursor blink, and the IUiSurface members let an outside layout drag
 * every rectangle together.
 */
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Text;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Modal dialog for entering an amount with keyboard input
    /// </summary>
    public class AmountInputDialog : IUiSurface
    {
        // Dialog dimensions
        private const int DialogWidth = 300;
        private const int DialogHeight = 180;
        private const int Padding = 20;
        private const int ButtonWidth = 80;
        private const int ButtonHeight = 32;
        private const int ButtonSpacing = 20;
        private const int InputHeight = 30;
        private const int BorderWidth = 2;
        /// <summary>
        /// Opacity gained per second, so a fade from 0 reaches full opacity in 1/8 s.
        /// </summary>
        private const float FadeSpeed = 8f;
        
        private bool _isVisible;

        private string _title = string.Empty;
        private string _message = string.Empty;
        private StringBuilder _inputText = new StringBuilder();
        /// <summary>
        /// Upper bound for the entered value; TryAddDigit rejects digits that would exceed it and
        /// GetCurrentAmount clamps to it.
        /// </summary>
        private long _maxAmount;
        private float _fadeAlpha;
        
        // Hover states
        private bool _okHovered;
        private bool _cancelHovered;
        private bool _maxHovered;
        
        /// <summary>
        /// Previous input states give press-edge detection; they are saved only at the end of a
        /// visible Update, including the frame on which the dialog hides.
        /// </summary>
        private MouseState _previousMouseState;
        private KeyboardState _previousKeyState;
        
        // Button rectangles
        private Rectangle _dialogRect;
        private Rectangle _inputRect;
        private Rectangle _okButtonRect;
        private Rectangle _cancelButtonRect;
        private Rectangle _maxButtonRect;
        
        // Callbacks
        private Action<long> _onConfirm;
        private Action _onCancel;
        /// <summary>
        /// Accumulated seconds used only for the cursor blink; UpdateTimer advances it, not Update.
        /// </summary>
        private float gameTime_hack;
        /// <summary>
        /// Drag offset summed by UiMove and added to the centred position in every Draw, so a moved
        /// dialog stays where it was dragged.
        /// </summary>
        private Point _uiOffset;
        public bool IsVisible => _isVisible;

        /// <summary>
        /// Shows the dialog
        /// </summary>
        public void Show(string title, string message, long maxAmount, Action<long> onConfirm = null, Action onCancel = null)
        {
            // Any callbacks from an earlier Show are replaced without being invoked.
            _title = title;
            _message = message;
            _maxAmount = maxAmount;
            _onConfirm = onConfirm;
            _onCancel = onCancel;
            _inputText.Clear();
            _isVisible = true;
            // Resetting alpha restarts the fade-in each time the dialog is shown.
            _fadeAlpha = 0f;
        }

        /// <summary>
        /// Hides the dialog
        /// </summary>
        public void Hide()
        {
            _isVisible = false;
            // Clearing the callbacks means a later Update cannot fire them; title, message and
            // text stay until the next Show.
            _onConfirm = null;
            _onCancel = null;
        }

        /// <summary>
        /// Updates the dialog
        /// </summary>
        public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState)
        {
            if (!_isVisible) return;

            // Fade in animation
            if (_fadeAlpha < 1f)
            {
                // At 60 fps each frame adds about 0.0167 × 8 ≈ 0.13, so the dialog is fully opaque
                // after about 8 frames.
                _fadeAlpha = Math.Min(1f, _fadeAlpha + (float)gameTime.ElapsedGameTime.TotalSeconds * FadeSpeed);
            }

            // Check hover states
            var mousePos = new Point(mouseState.X, mouseState.Y);
            // These rectangles come from the previous Draw; before the first Draw they are empty
            // and nothing is hovered.
            _okHovered = _okButtonRect.Contains(mousePos);
            _cancelHovered = _cancelButtonRect.Contains(mousePos);
            _maxHovered = _maxButtonRect.Contains(mousePos);

            // Handle keyboard input for numbers
            foreach (var key in keyState.GetPressedKeys())
            {
                // Skip keys that were already down last frame, so holding a key enters its digit
                // once.
                if (!_previousKeyState.IsKeyUp(key))
                    continue;
                
                if (key >= Keys.D0 && key <= Keys.D9)
                {
                    // The digit keys are contiguous in the enum, so the offset from D0 is the
                    // digit, e.g. D7 − D0 = 7 gives '7'.
                    char digit = (char)('0' + (key - Keys.D0));
                    TryAddDigit(digit);
                }
                else if (key >= Keys.NumPad0 && key <= Keys.NumPad9)
                {
                    char digit = (char)('0' + (key - Keys.NumPad0));
                    TryAddDigit(digit);
                }
                else if (key == Keys.Back && _inputText.Length > 0)
                {
                    _inputText.Remove(_inputText.Length - 1, 1);
                }
                else if (key == Keys.Delete)
                {
                    // Delete clears the whole entry, not one character.
                    _inputText.Clear();
                }
            }

            // Handle mouse clicks
            if (mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
            {
                if (_okHovered)
                {
                    // Copy the callback first because Hide nulls the field before it is invoked.
                    var onConfirm = _onConfirm;
                    long amount = GetCurrentAmount();
                    Hide();
                    onConfirm?.Invoke(amount);
                }
                else if (_cancelHovered)
                {
                    var onCancel = _onCancel;
                    Hide();
                    onCancel?.Invoke();
                }
                else if (_maxHovered)
                {
                    _inputText.Clear();
                    // Fills the field with the full cap, bypassing TryAddDigit's length and
                    // leading-zero checks.
                    _inputText.Append(_maxAmount.ToString());
                }
            }

            // Handle Enter key
            bool enterPressed = keyState.IsKeyDown(Keys.Enter) && !_previousKeyState.IsKeyDown(Keys.Enter);
            bool escape = keyState.IsKeyDown(Keys.Escape) && !_previousKeyState.IsKeyDown(Keys.Escape);
            
            // Enter and Escape are checked after mouse clicks in the same frame and behave like OK
            // and Cancel.
            if (enterPressed)
            {
                var onConfirm = _onConfirm;
                long amount = GetCurrentAmount();
                Hide();
                onConfirm?.Invoke(amount);
            }
            else if (escape)
            {
                var onCancel = _onCancel;
                Hide();
                onCancel?.Invoke();
            }

            _previousMouseState = mouseState;
            _previousKeyState = keyState;
        }

        /// <summary>
        /// Appends a digit only if the text stays at most 15 characters, does not start with '0',
        /// and the new value is within the cap. For example, with a cap of 250 and text "25", '1'
        /// makes 251 and is rejected, while '0' makes 250 and is appended.
        /// </summary>
        private void TryAddDigit(char digit)
        {
            // Limit to prevent overflow
            if (_inputText.Length >= 15)
                return;

            // Don't allow leading zeros on first digit unless it's the only digit
            if (digit == '0' && _inputText.Length == 0)
                return;

            // Check if new value would exceed max
            string newText = _inputText.ToString() + digit;
            if (long.TryParse(newText, out long newValue))
            {
                if (newValue <= _maxAmount)
                {
                    _inputText.Append(digit);
                }
            }
        }

        /// <summary>
        /// Empty text or unparsable text yields 0; otherwise the value is clamped to the cap, which
        /// covers text set by the Max button.
        /// </summary>
        private long GetCurrentAmount()
        {
            if (_inputText.Length == 0)
                return 0L;
            
            if (long.TryParse(_inputText.ToString(), out long value))
            {
                return Math.Min(value, _maxAmount);
            }
            return 0L;
        }

        public bool IsMouseOver(int mouseX, int mouseY)
        {
            // Uses the rectangle from the last Draw, so it reports false before the dialog has
            // been drawn.
            return _isVisible && _dialogRect.Contains(mouseX, mouseY);
        }

        /// <summary>
        /// Draws the dialog
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, SpriteFontBase titleFont, int screenWidth, int screenHeight)
        {
            if (!_isVisible || pixel == null || font == null) return;

            // Center dialog
            int dialogX = (screenWidth - DialogWidth) / 2 + _uiOffset.X;
            // Centred before the offset; e.g. on 1280×720 the dialog starts at (490, 270) plus
            // _uiOffset.
            int dialogY = (screenHeight - DialogHeight) / 2 + _uiOffset.Y;
            _dialogRect = new Rectangle(dialogX, dialogY, DialogWidth, DialogHeight);
            // The shared layout may reposition _dialogRect, so the coordinates are read back and
            // all child rectangles follow the arranged position.
            UiSurfaceLayout.Current?.ArrangeMeasured(this);
            dialogX = _dialogRect.X;
            dialogY = _dialogRect.Y;

            // Calculate button positions
            int titleY = dialogY + Padding;
            int inputY = dialogY + Padding + 50;
            // Buttons sit 20 px above the bottom edge: dialogY + 180 − 32 − 20 = dialogY + 128.
            int buttonsY = dialogY + DialogHeight - ButtonHeight - Padding;
            
            // The input is 300 − 40 − 60 = 200 px wide, leaving a 10 px gap plus the 50 px Max
            // button, which ends at dialogX + 280, matching the right padding.
            _inputRect = new Rectangle(dialogX + Padding, inputY, DialogWidth - Padding * 2 - 60, InputHeight);
            _maxButtonRect = new Rectangle(_inputRect.Right + 10, inputY, 50, InputHeight);
            
            int totalButtonsWidth = ButtonWidth * 2 + ButtonSpacing;
            // The two buttons span 80 + 20 + 80 = 180 px, so OK starts at dialogX + 60 and Cancel
            // at dialogX + 160.
            int buttonsStartX = dialogX + (DialogWidth - totalButtonsWidth) / 2;
            _okButtonRect = new Rectangle(buttonsStartX, buttonsY, ButtonWidth, ButtonHeight);
            _cancelButtonRect = new Rectangle(buttonsStartX + ButtonWidth + ButtonSpacing, buttonsY, ButtonWidth, ButtonHeight);

            // Draw overlay (dimmed background)
            spriteBatch.Draw(pixel, new Rectangle(0, 0, screenWidth, screenHeight), Color.Black * (0.6f * _fadeAlpha));

            // Theme-aware palette + shared panel/cartouche/button pipeline.
            var palette = new ThemePalette();
            ProceduralUI.DrawPanel(spriteBatch, pixel, _dialogRect, palette, opacity: _fadeAlpha);

            // The title cartouche is skipped when the title is empty or no title font is given.
            if (!string.IsNullOrEmpty(_title) && titleFont != null)
            {
                // Title in a gilded cartouche for hierarchy.
                var titleBar = new Rectangle(_dialogRect.X + 10, _dialogRect.Y + 8, DialogWidth - 20, 30);
                ProceduralUI.DrawCartouche(spriteBatch, pixel, titleBar, palette, _title, titleFont,
                    icon: UiIcon.Silver, opacity: _fadeAlpha);
            }

            // Draw message
            var messageSize = font.MeasureString(_message);
            // The message is centred horizontally; a message wider than 300 px gets a negative
            // offset and starts left of the dialog edge.
            int messageX = dialogX + (DialogWidth - (int)messageSize.X) / 2;
            font.DrawText(spriteBatch, _message, new Vector2(messageX, titleY + 30), Color.White * _fadeAlpha);

            // Draw input box
            Color inputBg = new Color(20, 20, 30) * _fadeAlpha;
            spriteBatch.Draw(pixel, _inputRect, inputBg);
            // These four 1 px strips form the input box border: top, bottom, left and right.
            spriteBatch.Draw(pixel, new Rectangle(_inputRect.X, _inputRect.Y, _inputRect.Width, 1), new Color(60, 60, 80) * _fadeAlpha);
            spriteBatch.Draw(pixel, new Rectangle(_inputRect.X, _inputRect.Bottom - 1, _inputRect.Width, 1), new Color(60, 60, 80) * _fadeAlpha);
            spriteBatch.Draw(pixel, new Rectangle(_inputRect.X, _inputRect.Y, 1, _inputRect.Height), new Color(60, 60, 80) * _fadeAlpha);
            spriteBatch.Draw(pixel, new Rectangle(_inputRect.Right - 1, _inputRect.Y, 1, _inputRect.Height), new Color(60, 60, 80) * _fadeAlpha);

            // An empty entry displays "0", which matches the 0 that GetCurrentAmount returns for
            // empty text.
            string displayText = _inputText.Length > 0 ? _inputText.ToString() : "0";
            var textSize = font.MeasureString(displayText);
            int textX = _inputRect.X + 8;
            int textY = _inputRect.Y + (_inputRect.Height - (int)textSize.Y) / 2;
            font.DrawText(spriteBatch, displayText, new Vector2(textX, textY), new Color(255, 215, 0) * _fadeAlpha);

            // Draw cursor
            if ((int)(gameTime_hack * 2) % 2 == 0) // Blinking cursor
            {
                // The cursor shows while floor(2t) is even, giving 0.5 s on and 0.5 s off; it sits
                // after the displayed text, including the placeholder "0".
                int cursorX = textX + (int)textSize.X + 2;
                spriteBatch.Draw(pixel, new Rectangle(cursorX, textY, 2, (int)textSize.Y), Color.White * _fadeAlpha);
            }

            // Draw Max button
            ProceduralUI.DrawButton(spriteBatch, pixel, _maxButtonRect, palette,
                state: _maxHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal, opacity: _fadeAlpha);
            var maxText = "Max";
            var maxSize = font.MeasureString(maxText);
            int maxX = _maxButtonRect.X + (_maxButtonRect.Width - (int)maxSize.X) / 2;
            int maxY = _maxButtonRect.Y + (_maxButtonRect.Height - (int)maxSize.Y) / 2;
            font.DrawText(spriteBatch, maxText, new Vector2(maxX, maxY), new Color(255, 215, 0) * _fadeAlpha);

            // Draw OK button
            ProceduralUI.DrawButton(spriteBatch, pixel, _okButtonRect, palette,
                state: _okHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal, opacity: _fadeAlpha);
            var okText = "OK";
            var okTextSize = font.MeasureString(okText);
            int okX = _okButtonRect.X + (_okButtonRect.Width - (int)okTextSize.X) / 2;
            int okY = _okButtonRect.Y + (_okButtonRect.Height - (int)okTextSize.Y) / 2;
            font.DrawText(spriteBatch, okText, new Vector2(okX, okY), Color.White * _fadeAlpha);

            // Draw Cancel button
            ProceduralUI.DrawButton(spriteBatch, pixel, _cancelButtonRect, palette,
                state: _cancelHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal, opacity: _fadeAlpha);
            var cancelText = "Cancel";
            var cancelTextSize = font.MeasureString(cancelText);
            int cancelX = _cancelButtonRect.X + (_cancelButtonRect.Width - (int)cancelTextSize.X) / 2;
            int cancelY = _cancelButtonRect.Y + (_cancelButtonRect.Height - (int)cancelTextSize.Y) / 2;
            font.DrawText(spriteBatch, cancelText, new Vector2(cancelX, cancelY), Color.White * _fadeAlpha);
        }
        
        public void UpdateTimer(float deltaTime)
        {
            // If this is never called the timer stays at 0 and the cursor shows constantly.
            gameTime_hack += deltaTime;
        }
        bool IUiSurface.UiVisible => IsVisible;
        Rectangle IUiSurface.UiBounds => _dialogRect;
        /// <summary>
        /// The drag handle is a 32 px strip along the top of the dialog, minus 44 px on the right;
        /// e.g. a 300 px dialog gives a 256 px handle.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds => new Rectangle(_dialogRect.X, _dialogRect.Y, Math.Max(0, _dialogRect.Width - 44), ButtonHeight);
        void IUiSurface.UiMove(Microsoft.Xna.Framework.Point d)
        {
            // The offset persists for future Draw calls, and the rectangles are shifted now so hit
            // tests before the next Draw match the new position.
            _uiOffset += d;
            _dialogRect.Offset(d);
            _inputRect.Offset(d);
            _okButtonRect.Offset(d);
            _cancelButtonRect.Offset(d);
            _maxButtonRect.Offset(d);
        }
    }
}
