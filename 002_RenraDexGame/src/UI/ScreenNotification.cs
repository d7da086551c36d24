/*
 * Shows one centred message at a time that fades in, holds and fades out, driven by the elapsed
 * seconds passed to Update; Draw renders nothing once the cycle ends or after Clear. Show restarts
 * the cycle and replaces any message still on screen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Content;
using FontStashSharp;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Screen notification that displays messages in the center of the game client
    /// </summary>
    public class ScreenNotification
    {
        private string _message = string.Empty;
        private float _timer;
        private float _alpha;
        private bool _isActive;
        /// <summary>
        /// One cycle lasts 0.3 + 2.0 + 0.5 = 2.8 seconds.
        /// </summary>
        private const float FadeInDuration = 0.3f;
        private const float HoldDuration = 2.0f;
        private const float FadeOutDuration = 0.5f;
        private float TotalDuration => FadeInDuration + HoldDuration + FadeOutDuration;
        public bool IsActive => _isActive;

        public void Show(string message)
        {
            _message = message;
            _timer = 0f;
            _alpha = 0f;
            _isActive = true;
        }

        public void Clear()
        {
            _isActive = false;
            _message = string.Empty;
            _timer = 0f;
            _alpha = 0f;
        }

        public void Update(float deltaTime)
        {
            if (!_isActive)
                return;

            _timer += deltaTime;

            // Alpha depends only on accumulated time: at 0.15 s it is 0.5, from 0.3 to 2.3 s it is
            // 1, and at 2.55 s the fade-out progress is (2.55 - 2.3) / 0.5 = 0.5, which gives 0.5
            // again.
            if (_timer < FadeInDuration)
            {
                _alpha = _timer / FadeInDuration;
            }
            else if (_timer < FadeInDuration + HoldDuration)
            {
                _alpha = 1.0f;
            }
            else if (_timer < TotalDuration)
            {
                float fadeOutProgress = (_timer - FadeInDuration - HoldDuration) / FadeOutDuration;
                _alpha = 1.0f - fadeOutProgress;
            }
            else
            {
                // At or past 2.8 s the notification deactivates; a single large delta can jump
                // straight here, and then no fade is drawn.
                _isActive = false;
                _message = string.Empty;
            }
        }

        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, int screenWidth, int screenHeight)
        {
            // A null font or an empty message also draws nothing.
            if (!_isActive || font == null || string.IsNullOrEmpty(_message))
                return;

            var textSize = font.MeasureString(_message);
            float centerX = screenWidth / 2f;
            float centerY = screenHeight / 2f;
            float textX = centerX - textSize.X / 2f;
            float textY = centerY - textSize.Y / 2f;
            // Alpha scales every layer: the text and border reach full opacity, while the
            // background box peaks at 180 of 255.
            int alphaByte = (int)(255 * _alpha);

            int padding = 20;
            int boxWidth = (int)textSize.X + padding * 2;
            int boxHeight = (int)textSize.Y + padding * 2;
            // The box is padded by 20 pixels on each side of the measured text and centred on the
            // screen.
            int boxX = (int)(centerX - boxWidth / 2f);
            int boxY = (int)(centerY - boxHeight / 2f);

            Color bgColor = new Color(0, 0, 0, (int)(180 * _alpha));
            spriteBatch.Draw(pixel, new Rectangle(boxX, boxY, boxWidth, boxHeight), bgColor);

            Color borderColor = new Color(180, 150, 80, alphaByte);
            int borderWidth = 2;
            spriteBatch.Draw(pixel, new Rectangle(boxX, boxY, boxWidth, borderWidth), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(boxX, boxY + boxHeight - borderWidth, boxWidth, borderWidth), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(boxX, boxY, borderWidth, boxHeight), borderColor);
            spriteBatch.Draw(pixel, new Rectangle(boxX + boxWidth - borderWidth, boxY, borderWidth, boxHeight), borderColor);

            Color shadowColor = new Color(0, 0, 0, alphaByte);
            // A black copy offset 2 pixels down and right is drawn first as a drop shadow under
            // the gold text.
            font.DrawText(spriteBatch, _message, new Vector2(textX + 2, textY + 2), shadowColor);

            Color textColor = new Color(255, 220, 100, alphaByte);
            font.DrawText(spriteBatch, _message, new Vector2(textX, textY), textColor);
        }
    }
}
