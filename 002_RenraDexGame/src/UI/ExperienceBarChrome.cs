/*
 * Draws the HUD experience bar from a 1x1 pixel texture, with every input passed in by the caller
 * each frame, and computes the fill fraction it takes. ExperienceProgress.Fraction turns raw
 * experience into the 0..1 progress value. ExperienceBarChrome.Draw layers an optional gain glow,
 * a panel, a parchment track, a shaded fill with a moving dark sweep, a hover outline and small
 * gold end markers.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Procedural XP bar used by the responsive HUD.  It deliberately owns no
    /// geometry or session state: the caller supplies placement, live
    /// experience, release timing, and hover state every frame.
    /// </summary>
    public static class ExperienceBarChrome
    {
        public static void Draw(
            SpriteBatch batch,
            Texture2D pixel,
            Rectangle bounds,
            ThemePalette palette,
            float progress,
            float time,
            float gain,
            bool hovered)
        {
            // Smaller bounds are skipped, since the track is inset 3 px on each side.
            if (bounds.Width < 8 || bounds.Height < 8) return;

            gain = Math.Clamp(gain, 0f, 1f);

            // Gain draws up to three fading outlines outside the bounds. At gain 1 their alphas
            // are 0.18, 0.09 and 0.06, from inside out.
            if (gain > 0f)
            {
                for (int step = 1; step <= 3; step++)
                {
                    Border(batch, pixel,
                        new Rectangle(bounds.X - step, bounds.Y - step,
                                      bounds.Width + step * 2, bounds.Height + step * 2),
                        palette.Gold * (gain * 0.18f / step));
                }
            }

            ProceduralUI.DrawPanel(batch, pixel, bounds, palette);

            var track = new Rectangle(bounds.X + 3, bounds.Y + 3,
                                      bounds.Width - 6, bounds.Height - 6);
            batch.Draw(pixel, track, palette.ParchmentDark);

            // Progress is clamped, so out-of-range values draw an empty or full bar. Example: 0.5
            // on a 194 px track fills 97 px.
            int fillWidth = (int)MathF.Round(track.Width * Math.Clamp(progress, 0f, 1f));
            if (fillWidth > 0)
            {
                for (int row = 0; row < track.Height; row++)
                {
                    // Each row's color follows a sine over the track height: edge rows stay near
                    // GoldDeep and the middle rows reach Gold. Gain darkens every row by up to 25%
                    // toward InkDark.
                    float lift = MathF.Sin((row + 0.5f) / track.Height * MathF.PI);
                    Color color = Color.Lerp(palette.GoldDeep, palette.Gold, lift);
                    color = Color.Lerp(color, palette.InkDark, gain * 0.25f);
                    batch.Draw(pixel,
                        new Rectangle(track.X, track.Y + row, fillWidth, 1), color);
                }

                batch.Draw(pixel, new Rectangle(track.X, track.Y, fillWidth, 1),
                           palette.InkDark * 0.45f);

                // A 44 px dark band sweeps across once every 5 seconds, from 40 px left of the
                // track to 40 px past it, clipped to the filled part. Example: time 2.5 on a 200
                // px track puts its center at 0.5 × 280 − 40 = 100.
                float sweepX = ((time % 5f) / 5f) * (track.Width + 80) - 40;
                int from = Math.Max(0, (int)sweepX - 22);
                int to = Math.Min(fillWidth, (int)sweepX + 22);
                for (int x = from; x < to; x++)
                {
                    float falloff = 1f - Math.Abs(x - sweepX) / 22f;
                    batch.Draw(pixel,
                        new Rectangle(track.X + x, track.Y, 1, track.Height),
                        palette.InkDark * (falloff * 0.55f));
                }

                // A darker one-pixel line marks the fill's leading edge.
                batch.Draw(pixel,
                    new Rectangle(track.X + fillWidth - 1, track.Y, 1, track.Height),
                    palette.InkDark * 0.8f);
            }

            if (hovered) Border(batch, pixel, bounds, palette.Gold);

            // Rows of width 1, 2, 3, 2 and 1 form a small gold diamond at each end, centered
            // vertically.
            for (int diamond = 0; diamond < 5; diamond++)
            {
                int width = 3 - Math.Abs(diamond - 2);
                batch.Draw(pixel, new Rectangle(bounds.X + 1, bounds.Center.Y - 2 + diamond, width, 1), palette.Gold);
                batch.Draw(pixel, new Rectangle(bounds.Right - 1 - width, bounds.Center.Y - 2 + diamond, width, 1), palette.Gold);
            }
        }

        /// <summary>
        /// One-pixel outline drawn inside the given rectangle.
        /// </summary>
        private static void Border(
            SpriteBatch batch, Texture2D pixel, Rectangle bounds, Color color)
        {
            batch.Draw(pixel, new Rectangle(bounds.X, bounds.Y, bounds.Width, 1), color);
            batch.Draw(pixel, new Rectangle(bounds.X, bounds.Bottom - 1, bounds.Width, 1), color);
            batch.Draw(pixel, new Rectangle(bounds.X, bounds.Y, 1, bounds.Height), color);
            batch.Draw(pixel, new Rectangle(bounds.Right - 1, bounds.Y, 1, bounds.Height), color);
        }
    }

    /// <summary>
    /// Numerically-safe XP fraction used by the HUD.  Keep this pure so the hot
    /// UI path cannot allocate while protecting against zero requirements.
    /// </summary>
    public static class ExperienceProgress
    {
        /// <summary>
        /// A zero requirement returns 0 instead of dividing by zero. Otherwise the ratio is
        /// computed in double and clamped, so 150 of 100 gives 1.
        /// </summary>
        public static float Fraction(ulong experience, ulong required)
        {
            return required == 0
                ? 0f
                : (float)Math.Clamp((double)experience / required, 0d, 1d);
        }
    }
}
