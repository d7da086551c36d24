using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using FontStashSharp;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// A browser-style custom title bar drawn at the top of the window:
    /// a dark strip with a gold bottom rule, the game name on the left, and a
    /// close-X on the right that turns red on hover.
    ///
    /// The close button exits the game.
    /// </summary>
    public class CustomTitleBar
    {
        /// <summary>Height of the title bar strip in pixels.</summary>
        public const int Height = 32;

        /// <summary>Width of the close-button hit area (browser-style red strip).</summary>
        public const int CloseBtnWidth = 46;
        /// <summary>
        /// Left inset of the title text from the window edge.
        /// </summary>
        private const int TextPaddingLeft = 12;

        // Explicit colors — no system-color palette, no theme dependency.
        private static readonly Color BgColor = new Color(25, 20, 18); // dark brown-tan
        private static readonly Color SeparatorColor = new Color(180, 150, 80); // brownish-Gold
        private static readonly Color TitleColor = new Color(180, 150, 80);
        private static readonly Color CloseBtnHoverBg = new Color(200, 60, 60);
        private static readonly Color CloseXColor = new Color(220, 220, 220);

        /// <summary>
        /// Read by Draw, so Update must run first in each frame or the hover fill lags one frame.
        /// </summary>
        private bool _closeHovered;

        /// <summary>
        /// Call once per frame, before drawing. Refreshes hover tracking and
        /// fires Game.Exit() on a close-button click.
        /// </summary>
        public void Update(MouseState mouseState, MouseState prevMouseState, bool windowActive)
        {
            // Only process interactions while the window is active.
            if (!windowActive)
            {
                // Cleared so the red hover fill does not stick while the window is in the
                // background.
                _closeHovered = false;
                return;
            }

            int mx = mouseState.X;
            int my = mouseState.Y;
            // Measured each frame so the close button follows the right edge after a resize.
            int vpW = Game1.Instance.GraphicsDevice.Viewport.Width;

            // Inside the title bar strip (top 32 px of the viewport).
            bool inBar = my >= 0 && my < Height;

            // Close button occupies the rightmost CloseBtnWidth px.
            bool overClose = inBar && mx >= vpW - CloseBtnWidth && mx < vpW;

            // Hover is tracked even without a click, so Draw can show the red strip.
            _closeHovered = overClose;

            if (overClose)
            {
                // Counts only the press edge, so holding the button down exits once, not every
                // frame.
                bool clicked = mouseState.LeftButton == ButtonState.Pressed
                            && prevMouseState.LeftButton == ButtonState.Released;
                if (clicked)
                    Game1.Instance.Exit();
            }
        }

        /// <summary>
        /// Renders the title bar. Call in the SpriteBatch.Begin/End block.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
        {
            int vpW = Game1.Instance.GraphicsDevice.Viewport.Width;

            // ---- 1. Background strip + gold separator ----
            spriteBatch.Draw(pixel, new Rectangle(0, 0, vpW, Height), BgColor);
            // Row 31 is the last row of the 32-pixel strip, so the gold rule sits at its bottom
            // edge.
            spriteBatch.Draw(pixel, new Rectangle(0, 31, vpW, 1), SeparatorColor);

            // ---- 2. Title text ----
            DynamicSpriteFont titleFont = fontSystem.GetFont(14f);
            // Y of 9 roughly centres 14-point text in the 32-pixel bar.
            titleFont.DrawText(spriteBatch, "Forge & Conquer", new System.Numerics.Vector2(TextPaddingLeft, 9f), TitleColor);

            // ---- 3. Close button ----
            if (_closeHovered)
            {
                spriteBatch.Draw(pixel,
                    new Rectangle(vpW - CloseBtnWidth, 0, CloseBtnWidth, Height),
                    CloseBtnHoverBg);
            }


            // ---- 4. X glyph — manually centered in the close-button strip ----
            DynamicSpriteFont xFont = fontSystem.GetFont(16f);
            Vector2 xSize = xFont.MeasureString("X");
            // Centred from the measured glyph, e.g. a 10-wide X on a 1280 viewport lands at 1234 +
            // 18 = 1252.
            float xCtrX = vpW - CloseBtnWidth + (CloseBtnWidth - xSize.X) / 2f;
            float xCtrY = (Height - xSize.Y) / 2f;
            xFont.DrawText(spriteBatch, "X", new System.Numerics.Vector2(xCtrX, xCtrY), CloseXColor);
        }

        /// <summary>
        /// Returns true when the mouse is inside the title bar strip.
        /// </summary>
        public bool IsMouseOver(int mouseX, int mouseY)
            => mouseY >= 0 && mouseY < Height;
    }
}
