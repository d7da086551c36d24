/*
 * Shows a faded-in modal popup with a title, two action buttons and a Cancel button over a dimmed
 * screen, and turns the player's choice into one of two callbacks. Draw recomputes the layout
 * every frame and stores the button rectangles, and Update hit-tests against whatever the last
 * Draw stored, so no button can be clicked before the first Draw. Update reacts to a fresh left
 * click or a fresh D, W or Escape press, compared against the previous visible frame. The
 * IUiSurface members let a shared layout system position and drag the panel through an offset that
 * persists across Show calls.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// A modern dialog for Silver Pouch management (Deposit / Withdraw).
    /// </summary>
    public class SilverChoiceDialog : IUiSurface
    {
        private bool _isVisible;
        private string _title = string.Empty;
        /// <summary>
        /// Opacity from 0 to 1 that scales every colour drawn, including the overlay.
        /// </summary>
        private float _fadeAlpha;

        // Layout constants
        private const int MinWidth = 280;
        private const int Padding = 20;
        private const int ButtonWidth = 100;
        private const int ButtonHeight = 36;
        private const int ButtonSpacing = 20;
        private const int BorderWidth = 2;
        /// <summary>
        /// Units of opacity per second, so a full fade-in takes 1/8 s; at 60 fps alpha climbs by
        /// about 0.133 per frame and is clamped to 1 on the eighth frame.
        /// </summary>
        private const float FadeSpeed = 8f;

        // Hover state
        private bool _depositHovered;
        private bool _withdrawHovered;
        private bool _cancelHovered;

        // Input state
        private MouseState _previousMouseState;
        /// <summary>
        /// Kept only while the dialog is visible, because Update returns before storing them when
        /// hidden.
        /// </summary>
        private KeyboardState _previousKeyState;

        // Layout rects
        private Rectangle _boxRect;
        private Rectangle _depositButtonRect;
        private Rectangle _withdrawButtonRect;
        private Rectangle _cancelButtonRect;

        // Callbacks
        private Action? _onDeposit;
        private Action? _onWithdraw;
        
        // Drag offset
        private Point _uiOffset = Point.Zero;

        public bool IsVisible => _isVisible;

        /// <summary>
        /// Restarts the fade from transparent each time; the button rectangles keep their old
        /// values until the next Draw.
        /// </summary>
        public void Show(string title, Action onDeposit, Action onWithdraw)
        {
            _title = title;
            _onDeposit = onDeposit;
            _onWithdraw = onWithdraw;
            _isVisible = true;
            _fadeAlpha = 0f;
        }

        /// <summary>
        /// Clearing the callbacks means any later trigger in the same Update finds null and invokes
        /// nothing.
        /// </summary>
        public void Hide()
        {
            _isVisible = false;
            _onDeposit = null;
            _onWithdraw = null;
        }

        public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState)
        {
            if (!_isVisible) return;

            // Animate fade in
            if (_fadeAlpha < 1f)
                _fadeAlpha = Math.Min(1f, _fadeAlpha + (float)gameTime.ElapsedGameTime.TotalSeconds * FadeSpeed);

            var mousePoint = new Point(mouseState.X, mouseState.Y);

            // Update hover states
            _depositHovered = _depositButtonRect.Contains(mousePoint);
            _withdrawHovered = _withdrawButtonRect.Contains(mousePoint);
            _cancelHovered = _cancelButtonRect.Contains(mousePoint);

            // Handle clicks
            if (mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
            {
                if (_depositHovered)
                {
                    // The callback is copied before Hide nulls the field and invoked after it, so
                    // a callback that calls Show again is not undone by this Hide.
                    var callback = _onDeposit;
                    Hide();
                    callback?.Invoke();
                }
                else if (_withdrawHovered)
                {
                    var callback = _onWithdraw;
                    Hide();
                    callback?.Invoke();
                }
                else if (_cancelHovered)
                {
                    Hide();
                }
            }

            // Handle keyboard shortcuts
            bool dKeyPressed = keyState.IsKeyDown(Keys.D) && !_previousKeyState.IsKeyDown(Keys.D);
            bool wKeyPressed = keyState.IsKeyDown(Keys.W) && !_previousKeyState.IsKeyDown(Keys.W);
            bool escPressed = keyState.IsKeyDown(Keys.Escape) && !_previousKeyState.IsKeyDown(Keys.Escape);

            // Keys are checked even if a click already hid the dialog this frame; with callbacks
            // cleared, a second trigger runs nothing.
            if (dKeyPressed)
            {
                var callback = _onDeposit;
                Hide();
                callback?.Invoke();
            }
            else if (wKeyPressed)
            {
                var callback = _onWithdraw;
                Hide();
                callback?.Invoke();
            }
            else if (escPressed)
            {
                Hide();
            }

            // Stored after all handling, including on the frame the dialog hides itself.
            _previousMouseState = mouseState;
            _previousKeyState = keyState;
        }

        public bool IsMouseOver(int mouseX, int mouseY)
        {
            // Hit area is the whole panel, not the dimmed overlay that covers the screen.
            return _isVisible && _boxRect.Contains(mouseX, mouseY);
        }

        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.SpriteFontBase font, FontStashSharp.SpriteFontBase titleFont, int screenWidth, int screenHeight)
        {
            if (!_isVisible || pixel == null || font == null) return;

            // Calculate content width based on buttons
            int contentWidth = (2 * ButtonWidth) + ButtonSpacing;
            // Two 100 px buttons plus 20 px spacing give 220; with 40 px margin that is 260, so
            // the 280 minimum wins.
            int dialogWidth = Math.Max(MinWidth, contentWidth + 40);

            // Calculate heights
            int contentHeight = string.IsNullOrEmpty(_title) ? 0 : 35;
            int buttonSectionHeight = ButtonHeight + 40; // buttons + spacing
            // With a title: 35 + 76 + 40 = 151 px tall; without one, 116 px.
            int dialogHeight = contentHeight + buttonSectionHeight + 40;

            // Calculate position (center of screen, with offset)
            int x = (screenWidth - dialogWidth) / 2 + _uiOffset.X;
            // On a 1280x720 screen with no drag: x = (1280 - 280) / 2 = 500, y = (720 - 151) / 2 =
            // 284 after integer division.
            int y = (screenHeight - dialogHeight) / 2 + _uiOffset.Y;

            _boxRect = new Rectangle(x, y, dialogWidth, dialogHeight);

            // Let the shared layout adjust the measured panel
            UiSurfaceLayout.Current?.ArrangeMeasured(this);
            // The shared layout may reposition _boxRect, so the origin is read back from it; width
            // and height stay as the local values computed above.
            x = _boxRect.X;
            y = _boxRect.Y;

            // Calculate button positions
            int buttonY = y + contentHeight + 20;
            // Centres the button pair: (280 - 220) / 2 puts the first button 30 px in from the
            // left edge.
            int buttonsStartX = x + (dialogWidth - contentWidth) / 2;

            _depositButtonRect = new Rectangle(buttonsStartX, buttonY, ButtonWidth, ButtonHeight);
            _withdrawButtonRect = new Rectangle(buttonsStartX + ButtonWidth + ButtonSpacing, buttonY, ButtonWidth, ButtonHeight);

            // Cancel button (small, centered below)
            int cancelWidth = 80;
            int cancelY = buttonY + ButtonHeight + 10;
            // Cancel sits 10 px below the action buttons and, being 80 px wide, starts 100 px in
            // from the left of a 280 px panel.
            _cancelButtonRect = new Rectangle(x + (dialogWidth - cancelWidth) / 2, cancelY, cancelWidth, 28);

            // Draw overlay background
            spriteBatch.Draw(pixel, new Rectangle(0, 0, screenWidth, screenHeight), Color.Black * (0.6f * _fadeAlpha));

            var palette = new ThemePalette();

            // Draw procedural dialog box
            ProceduralUI.DrawPanel(spriteBatch, pixel, _boxRect, palette, null, null, null, _fadeAlpha);

            // Draw title cartouche with silver icon
            if (!string.IsNullOrEmpty(_title) && titleFont != null)
            {
                // Inset 10 px horizontally and 8 px from the top; it is only drawn when a title
                // font is given, though the height reserved for it depends only on the title.
                ProceduralUI.DrawCartouche(spriteBatch, pixel, new Rectangle(_boxRect.X + 10, _boxRect.Y + 8, dialogWidth - 20, 30), palette, _title, titleFont, null, UiIcon.Silver, _fadeAlpha);
            }

            // Deposit button
            ProceduralUI.DrawButton(spriteBatch, pixel, _depositButtonRect, palette, _depositHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal, _fadeAlpha);

            // Deposit icon
            UiIcons.Draw(spriteBatch, UiIcon.Storage, new Rectangle(_depositButtonRect.X + 4, _depositButtonRect.Center.Y - 10, 20, 20), Color.White * _fadeAlpha);

            // Deposit text
            const string depositText = "Deposit";
            var depositSize = font.MeasureString(depositText);
            // Centres the label within the part of the button right of the 24 px icon strip, not
            // across the full width.
            int depositTextX = _depositButtonRect.X + 24 + (_depositButtonRect.Width - 24 - (int)depositSize.X) / 2;
            int depositTextY = _depositButtonRect.Y + (_depositButtonRect.Height - (int)depositSize.Y) / 2;
            font.DrawText(spriteBatch, depositText, new Vector2(depositTextX, depositTextY), Color.White * _fadeAlpha);

            // Withdraw button
            ProceduralUI.DrawButton(spriteBatch, pixel, _withdrawButtonRect, palette, _withdrawHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal, _fadeAlpha);

            // Withdraw icon
            UiIcons.Draw(spriteBatch, UiIcon.Silver, new Rectangle(_withdrawButtonRect.X + 4, _withdrawButtonRect.Center.Y - 10, 20, 20), Color.White * _fadeAlpha);

            // Withdraw text
            const string withdrawText = "Withdraw";
            var withdrawSize = font.MeasureString(withdrawText);
            int withdrawTextX = _withdrawButtonRect.X + 24 + (_withdrawButtonRect.Width - 24 - (int)withdrawSize.X) / 2;
            int withdrawTextY = _withdrawButtonRect.Y + (_withdrawButtonRect.Height - (int)withdrawSize.Y) / 2;
            font.DrawText(spriteBatch, withdrawText, new Vector2(withdrawTextX, withdrawTextY), Color.White * _fadeAlpha);

            // Cancel button
            ProceduralUI.DrawButton(spriteBatch, pixel, _cancelButtonRect, palette, _cancelHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal, _fadeAlpha);

            const string cancelText = "Cancel";
            var cancelSize = font.MeasureString(cancelText);
            // No icon on Cancel, so its label is centred across the whole button.
            int cancelTextX = _cancelButtonRect.X + (_cancelButtonRect.Width - (int)cancelSize.X) / 2;
            int cancelTextY = _cancelButtonRect.Y + (_cancelButtonRect.Height - (int)cancelSize.Y) / 2;
            font.DrawText(spriteBatch, cancelText, new Vector2(cancelTextX, cancelTextY), new Color(180, 180, 180) * _fadeAlpha);
        }

        // IUiSurface: visibility, popup bounds and title bar dragging.
        bool IUiSurface.UiVisible => IsVisible;
        Microsoft.Xna.Framework.Rectangle IUiSurface.UiBounds => _boxRect;
        /// <summary>
        /// Drag handle is the top 32 px strip minus 44 px on the right, clamped to zero width for
        /// very narrow panels.
        /// </summary>
        Microsoft.Xna.Framework.Rectangle IUiSurface.UiDragBounds => new Microsoft.Xna.Framework.Rectangle(_boxRect.X, _boxRect.Y, Math.Max(0, _boxRect.Width - 44), 32);
        /// <summary>
        /// Every stored rectangle is shifted at once so hit-testing stays correct before the next
        /// Draw rebuilds the layout from the new offset.
        /// </summary>
        void IUiSurface.UiMove(Microsoft.Xna.Framework.Point d) { _uiOffset += d; _boxRect.Offset(d); _depositButtonRect.Offset(d); _withdrawButtonRect.Offset(d); _cancelButtonRect.Offset(d); }
    }
}
