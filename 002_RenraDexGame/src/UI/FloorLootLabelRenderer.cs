/*
 * Draws one floor loot label scaled from its stored coordinates: a slot box and, when selected, a
 * gold connector line to the label's anchor plus a highlight fill, with the text shortened by an
 * ellipsis to fit and centered in the box.
 */
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using RenraDex.Game.Rendering;

namespace RenraDex.Game.UI;

public static class FloorLootLabelRenderer
{
    public static void Draw(
        SpriteBatch batch,
        Texture2D pixel,
        DynamicSpriteFont font,
        ThemePalette palette,
        FloorLootFocus.Label label,
        string text,
        Color color,
        bool selected,
        float scale)
    {
        var rectangle = new Rectangle(
            (int)MathF.Round(label.X * scale),
            (int)MathF.Round(label.Y * scale),
            (int)MathF.Round(label.Width * scale),
            (int)MathF.Round(label.Height * scale));

        if (selected)
        {
            var anchor = new Vector2(label.AnchorX, label.AnchorY) * scale;
            var target = new Vector2(
                Math.Clamp(anchor.X, rectangle.Left, rectangle.Right),
                rectangle.Bottom) - anchor;
            // The line runs from the anchor to the box's bottom edge at the anchor's x, clamped
            // into the box; a one-pixel texture is rotated by atan2 and stretched to the line's
            // length, at least one pixel thick.
            batch.Draw(pixel, anchor, null, palette.Gold * 0.65f, MathF.Atan2(target.Y, target.X),
                Vector2.Zero, new Vector2(target.Length(), Math.Max(1f, scale)), SpriteEffects.None, 0);
        }

        ProceduralUI.DrawSlot(batch, pixel, rectangle, palette);
        if (selected)
            batch.Draw(pixel, new Rectangle(rectangle.X + 2, rectangle.Y + 2, rectangle.Width - 4, rectangle.Height - 4), palette.Highlight);

        float maxWidth = rectangle.Width - 12f * scale;
        if (font.MeasureString(text).X > maxWidth)
        {
            // Trims one character at a time until the text plus the ellipsis fits within the box
            // width less 12 scaled pixels, always keeping at least one character.
            while (text.Length > 1 && font.MeasureString(text + "...").X > maxWidth)
                text = text[..^1];
            text += "...";
        }

        Vector2 size = font.MeasureString(text);
        var position = new Vector2(MathF.Round(rectangle.Center.X - size.X / 2f), MathF.Round(rectangle.Center.Y - size.Y / 2f));
        font.DrawText(batch, text, position, selected ? palette.InkDark : color);
    }
}
