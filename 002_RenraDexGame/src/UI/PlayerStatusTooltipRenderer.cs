/*
 * Draws a status tooltip near the pointer. It sizes the box from the title width and word-wraps
 * the remaining-time text, the description and each detail into one line list. It then asks
 * PlayerStatusTooltip.Layout for a placement and paints the panel, the title and as many lines as
 * fit. It returns the drawn rectangle, or Rectangle.Empty when the viewport is under 96x64 or
 * Layout gives no placement.
 */
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace RenraDex.Game.UI
{
    public static class PlayerStatusTooltipRenderer
    {
        private static readonly ThemePalette DefaultPalette = new ThemePalette();
        public static Rectangle Draw(SpriteBatch batch, Texture2D pixel, FontSystem fonts, Theme theme, PlayerStatusTooltipContent tooltip, Point pointer)
        {
            var viewport = batch.GraphicsDevice.Viewport;
            if (viewport.Width < 96 || viewport.Height < 64) return Rectangle.Empty;

            var titleFont = theme?.Fonts.Title(18) ?? fonts.GetFont(18);
            var font = theme?.Fonts.Body(13) ?? fonts.GetFont(13);
            ThemePalette palette = theme?.Palette ?? DefaultPalette;
            // Vertical padding above the title and below the last line; small viewports use 12
            // instead of 27.
            var titleInset = viewport.Height >= 108 ? 27 : 12;
            // Title width plus 12 px padding per side, clamped to 240..320, then capped at
            // viewport width minus 8; e.g. a 150 px title gives 174, raised to 240, and in a 200
            // px viewport becomes 192.
            var width = Math.Min(viewport.Width - 8, Math.Clamp((int)Math.Ceiling(titleFont.MeasureString(tooltip.Title).X) + 24, 240, 320));
            var textWidth = width - 24;
            var lines = new List<(string Text, bool Title)>();
            // Remaining-text lines are flagged true so they draw in gold like the title; every
            // other line uses InkDark.
            lines.AddRange(Wrap(tooltip.RemainingText, font, textWidth).Select(line => (line, true)));
            lines.AddRange(Wrap(tooltip.Description, font, textWidth).Select(line => (line, false)));
            foreach (var detail in tooltip.Details)
                lines.AddRange(Wrap(detail, font, textWidth).Select(line => (line, false)));

            var titleHeight = (int)Math.Ceiling(titleFont.MeasureString("Ag").Y);
            var lineHeight = (int)Math.Ceiling(font.MeasureString("Ag").Y) + 4;
            var bounds = PlayerStatusTooltip.Layout(viewport.Width, viewport.Height, pointer.X, pointer.Y, width, titleInset * 2 + titleHeight + 8 + lines.Count * lineHeight);
            if (!bounds.HasValue) return Rectangle.Empty;

            var bounds_ = new Rectangle(bounds.Value.X, bounds.Value.Y, bounds.Value.Width, bounds.Value.Height);
            ProceduralUI.DrawPanel(batch, pixel, bounds_, palette, theme?.PanelEffect, theme?.NoiseTexture, theme?.StainTexture);
            titleFont.DrawText(batch, Fit(tooltip.Title, titleFont, textWidth), new Vector2(bounds_.X + 12, bounds_.Y + titleInset), palette.Gold);

            var y = bounds_.Y + titleInset + titleHeight + 8;
            for (var i = 0; i < lines.Count && y + lineHeight <= bounds_.Bottom - titleInset; i++, y += lineHeight)
            {
                // When the line after this one would not fit, a middle line is drawn as "..." to
                // mark cut text; the first and final lines keep their real text.
                var text = i > 0 && i < lines.Count - 1 && y + lineHeight * 2 > bounds_.Bottom - titleInset ? "..." : lines[i].Text;
                font.DrawText(batch, text, new Vector2(bounds_.X + 12, y), lines[i].Title ? palette.Gold : palette.InkDark);
            }

            return bounds_;
        }

        /// <summary>
        /// Greedy wrap on spaces with empty words dropped; a single word wider than maxWidth is
        /// shortened by Fit, and empty text yields no lines.
        /// </summary>
        private static IEnumerable<string> Wrap(string text, SpriteFontBase font, int maxWidth)
        {
            var line = "";
            foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && font.MeasureString(candidate).X > maxWidth) { yield return Fit(line, font, maxWidth); line = word; }
                else line = candidate;
            }
            if (line.Length > 0) yield return Fit(line, font, maxWidth);
        }

        private static string Fit(string text, SpriteFontBase font, int width)
        {
            // Otherwise trims characters from the end until text plus "..." fits, which can leave
            // only "...".
            if (font.MeasureString(text).X <= width) return text;
            while (text.Length > 0 && font.MeasureString(text + "...").X > width) text = text[..^1];
            return text + "...";
        }
    }
}
