using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace RenraDex.Game.UI;

/// <summary>
/// Draws procedural UI primitives from runtime pixel and noise textures.
/// </summary>
public static class ProceduralUI
{
    /// <summary>
    /// Corner selector for <see cref="DrawCorner(SpriteBatch, Texture2D, Rectangle, ThemePalette, Corner)"/>.
    /// </summary>
    public enum Corner
    {
        /// <summary>Top-left corner.</summary>
        TL,
        /// <summary>Top-right corner.</summary>
        TR,
        /// <summary>Bottom-left corner.</summary>
        BL,
        /// <summary>Bottom-right corner.</summary>
        BR
    }

    /// <summary>
    /// Visual state selector for <see cref="DrawButton(SpriteBatch, Texture2D, Rectangle, ThemePalette, ButtonState, float)"/>.
    /// </summary>
    public enum ButtonState
    {
        /// <summary>Default state.</summary>
        Normal,
        /// <summary>Pointer is hovering.</summary>
        Hover,
        /// <summary>Button is being pressed.</summary>
        Pressed,
        /// <summary>Button is disabled.</summary>
        Disabled,
        /// <summary>Names some windows use for the same looks: an active or selected toggle reads as pressed.</summary>
        Default = Normal,
        Hovered = Hover,
        Active = Pressed,
        Selected = Pressed
    }

    /// <summary>
    /// Draws text with a 1-px black outline for legibility.
    /// </summary>
    /// <param name="sb">Sprite batch.</param>
    /// <param name="font">Font to use.</param>
    /// <param name="text">Text to draw.</param>
    /// <param name="position">Top-left position.</param>
    /// <param name="textColor">Text color.</param>
    /// <param name="outlineColor">Outline color.</param>
    public static void DrawTextOutlined(SpriteBatch sb, DynamicSpriteFont font, string text, Vector2 position, Color textColor, Color outlineColor)
    {
        // Draws the text eight times at every neighbouring offset, skipping only (0,0), to build a
        // 1-px ring. The fill is drawn last so it sits on top. That makes nine draw calls per
        // string.
        for (int ox = -1; ox <= 1; ox++)
            for (int oy = -1; oy <= 1; oy++)
                if (ox != 0 || oy != 0)
                    font.DrawText(sb, text, position + new Vector2(ox, oy), outlineColor);
        font.DrawText(sb, text, position, textColor);
    }

    /// <summary>
    /// Draws text with smooth (non-pixelated) rendering: rounds the position to whole pixels, then temporarily switches
    /// the sprite batch to a linear-sampler range so glyph edges aren't point-sampled. On a low-res UI backbuffer point
    /// sampling produces the jagged "pixel stair" edges; this keeps the font's own anti-aliasing. Rounding also kills the
    /// shimmer as something scrolls. Restores <c>SamplerState.PointClamp</c> after drawing.
    /// </summary>
    /// <param name="sb">Sprite batch.</param>
    /// <param name="font">Font to draw with.</param>
    /// <param name="text">Text to draw.</param>
    /// <param name="position">Top-left origin.</param>
    /// <param name="color">Text color.</param>
    public static void DrawTextSmooth(SpriteBatch sb, SpriteFontBase font, string text, Vector2 position, Color color)
    {
        // Rounding to whole pixels keeps linear sampling from blurring the glyphs across two
        // texels. For example, X = 10.5 rounds to 10 and X = 10.6 rounds to 11.
        position.X = MathF.Round(position.X);
        position.Y = MathF.Round(position.Y);
        // Ends the caller's batch and begins a new one, so everything queued so far is flushed
        // first. The caller must be inside Begin, and afterwards the batch is always Deferred,
        // AlphaBlend and PointClamp, whatever sort mode, blend, sampler or transform the caller
        // had set.
        sb.End();
        sb.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp);
        font.DrawText(sb, text, position, color);
        sb.End();
        // Reopens with point sampling so sprites drawn after the text stay crisp. Any other state
        // the caller began with is not restored.
        sb.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
    }

    /// <summary>
    /// Draws a framed window panel: soft drop shadow, stone block, brass outline, and top/bottom trim on large panels.
    /// </summary>
    /// <param name="sb">Sprite batch.</param>
    /// <param name="pixel">1x1 white pixel.</param>
    /// <param name="dest">Destination rectangle.</param>
    /// <param name="palette">Active theme palette.</param>
    /// <param name="panelEffect">Panel effect.</param>
    /// <param name="noiseTexture">Optional noise texture.</param>
    /// <param name="stainTexture">Optional stain texture.</param>
    /// <param name="opacity">Panel opacity in \[0,1].</param>
    public static void DrawPanel(SpriteBatch sb, Texture2D pixel, Rectangle dest, ThemePalette palette, Effect? panelEffect = null, Texture2D? noiseTexture = null, Texture2D? stainTexture = null, float opacity = 1f)
    {
        // Opacity is clamped first so negative or over-1 values cannot invert or overdrive the
        // tints. Zero then skips all drawing.
        opacity = Math.Clamp(opacity, 0f, 1f);
        if (dest.Width <= 0 || dest.Height <= 0 || opacity <= 0f) return;

        // 1) Soft drop shadow spanning 6 px on all sides.
        for (int i = 0; i < 6; i++)
        {
            // Each ring is one pixel further out and fainter. Alpha runs from 0.30 at i = 0 down
            // to 0.05 at i = 5, so the shadow fades over 6 px.
            Color c = Color.Black * (0.30f * (1f - i / 6f) * opacity);
            Border(sb, pixel, new Rectangle(dest.X - i - 1, dest.Y - i - 1, dest.Width + (i * 2) + 2, dest.Height + (i * 2) + 2), c);
        }
        // 2) Stone block.
        CurtainWindowStyle win = CurtainWindowStyle.For(sb.GraphicsDevice);
        win.DrawStone(sb, dest, Color.White * opacity);
        // 3) Brass outline: up to 3 rings, the middle one bright gold.
        {
            // Uses at most three rings, and never more than half the shorter side, so the rings
            // cannot cross. A 4-px-tall panel gets only 2 rings.
            int brass = Math.Min(3, Math.Min(dest.Width, dest.Height) / 2);
            for (int i = 0; i < brass; i++)
            {
                Rectangle r = new(dest.X + i, dest.Y + i, dest.Width - (i * 2), dest.Height - (i * 2));
                Color c = i == 1 ? palette.Gold : (palette.GoldDeep * 0.7f);
                Border(sb, pixel, r, c * opacity);
            }
        }
        // 4) Top and bottom trim on large panels.
        if (dest.Width >= 100 && dest.Height >= 100)
        {
            // The trim is 18 px tall and inset by 3 px to sit inside the brass rings. It is drawn
            // only on panels of 100x100 or more so the top and bottom strips never overlap.
            win.DrawTrim(sb, new Rectangle(dest.X + 3, dest.Y + 3, dest.Width - 6, 18), false, Color.White * opacity);
            win.DrawTrim(sb, new Rectangle(dest.X + 3, dest.Bottom - 3 - 18, dest.Width - 6, 18), true, Color.White * opacity);
        }
    }

    /// <summary>
    /// Draws a chamfered title plate with an optional left-side icon and a centred label, shrinking the font size
    /// until the label fits.
    /// </summary>
    public static void DrawCartouche(SpriteBatch sb, Texture2D pixel, Rectangle dest, ThemePalette palette, string label,
        FontSystem fontSystem, Texture2D? noiseTexture = null, UiIcon? icon = null, float opacity = 1f)
    {
        // The icon is resolved before measuring, so the width reservation matches what will
        // actually be drawn.
        icon ??= UiIcons.ForTitle(label);
        int titleFontSize = Math.Clamp((int)(dest.Height * 0.55f), 10, 17);
        // Must reserve the same icon width as the drawing overload, which is min(28, Height - 6) +
        // 3. Otherwise a label sized here can still be scaled down there.
        int availableWidth = TitleTextWidth(dest, icon);
        // Shrinks one point at a time down to a floor of 10. Below 10, a label that still
        // overflows is left to the fit scale in the other overload.
        while (titleFontSize > 10 && fontSystem.GetFont(titleFontSize).MeasureString(label).X > availableWidth)
            titleFontSize--;
        DrawCartouche(sb, pixel, dest, palette, label, fontSystem.GetFont(titleFontSize), noiseTexture, icon, opacity);
    }

    public static void DrawCartouche(SpriteBatch sb, Texture2D pixel, Rectangle dest, ThemePalette palette, string label,
        SpriteFontBase font, Texture2D? noiseTexture = null, UiIcon? icon = null, float opacity = 1f)
    {
        opacity = Math.Clamp(opacity, 0f, 1f);
        // Returns for plates under 8 px on either axis, which keeps the 3-px inner inset and the
        // Height - 8 text box positive.
        if (dest.Width < 8 || dest.Height < 8 || opacity <= 0f) return;
        icon ??= UiIcons.ForTitle(label);
        // The chamfer depth is capped at a quarter of the height so the corners of short plates
        // never meet. For example, Height 20 gives cut 5, while Height 40 and above gives 8.
        int cut = Math.Min(8, dest.Height / 4);

        // Lower cast shadow, then layered chamfered gold and leather bevels.
        Chamfer(sb, pixel, new Rectangle(dest.X - 2, dest.Y + 2, dest.Width + 4, dest.Height + 2),
            cut + 1, Color.Black * 0.80f, Color.Black * 0.80f, opacity);
        Chamfer(sb, pixel, dest, cut, palette.Gold, palette.GoldDeep, opacity);
        // Each inner layer shrinks the cut along with the rectangle so the bevels stay parallel.
        // The innermost cut is clamped at 0, because at cut 1 the third ring would otherwise go
        // negative.
        Chamfer(sb, pixel, new Rectangle(dest.X + 1, dest.Y + 1, dest.Width - 2, dest.Height - 2),
            cut - 1, new Color(73, 58, 34), new Color(23, 22, 17), opacity);
        Chamfer(sb, pixel, new Rectangle(dest.X + 3, dest.Y + 3, dest.Width - 6, dest.Height - 6),
            Math.Max(0, cut - 2), new Color(29, 31, 26), new Color(8, 12, 10), opacity);

        // Etched ledge under the plate.
        if (dest.Width > 32)
            sb.Draw(pixel, new Rectangle(dest.X + 16, dest.Bottom - 5, dest.Width - 32, 1), palette.GoldDeep * (0.65f * opacity));

        // Uses the same expression as TitleTextWidth. Change both together or the pre-sizing pass
        // will disagree with the layout.
        int iconSize = Math.Min(28, dest.Height - 6);
        int textLeft = dest.X + 14;
        if (icon.HasValue)
        {
            UiIcons.Draw(sb, icon.Value, new Rectangle(textLeft - 4, dest.Center.Y - iconSize / 2, iconSize, iconSize),
                Color.White * opacity);
            textLeft += iconSize + 3;
        }
        int textRight = dest.Right - 14;
        Vector2 textSize = font.MeasureString(label);
        // The fit scale is never above 1, so text is only ever shrunk, never enlarged. It is
        // limited by both the free width and the height less 8 px. The divisors are floored at 1
        // so an empty label never divides by zero.
        float fit = Math.Min(1f, Math.Min(Math.Max(1, textRight - textLeft) / Math.Max(1f, textSize.X),
            (dest.Height - 8) / Math.Max(1f, textSize.Y)));
        // Centres the scaled width between textLeft and textRight. The extra -1 lifts the label
        // one pixel above true centre so it clears the etched ledge.
        Vector2 textPosition = new(MathF.Round(textLeft + ((textRight - textLeft - (textSize.X * fit)) / 2f)),
            MathF.Round(dest.Center.Y - ((textSize.Y * fit) / 2f) - 1f));
        // A black copy offset by (1,1) gives a drop shadow and is drawn before the fill colour.
        font.DrawText(sb, label, textPosition + Vector2.One, Color.Black * opacity, 0f, Vector2.Zero, new Vector2(fit));
        font.DrawText(sb, label, textPosition, new Color(255, 236, 189) * opacity, 0f, Vector2.Zero, new Vector2(fit));
    }

    private static int TitleTextWidth(Rectangle dest, UiIcon? icon)
        => Math.Max(1, dest.Width - 28 - (icon.HasValue ? Math.Min(28, dest.Height - 6) + 3 : 0));

    /// <summary>
    /// Command button with an icon and centred label. Uses <see cref="DrawButton(SpriteBatch, Texture2D, Rectangle, ThemePalette, ButtonState, float)"/>
    /// for the background (so every UI button tints consistently from the active theme), then overlays the icon and the
    /// label, shrinking the font size until the label fits.
    /// </summary>
    /// <param name="sb">Sprite batch.</param>
    /// <param name="pixel">1x1 white pixel.</param>
    /// <param name="dest">Destination rectangle.</param>
    /// <param name="palette">Active theme palette.</param>
    /// <param name="state">Visual state.</param>
    /// <param name="icon">Icon kind to draw on the left side.</param>
    /// <param name="label">Visible label.</param>
    /// <param name="fonts">Font system.</param>
    /// <param name="fontSize">Starting font size.</param>
    /// <param name="opacity">Button opacity in \[0,1].</param>
    public static void DrawIconButton(SpriteBatch sb, Texture2D pixel, Rectangle dest, ThemePalette palette, ButtonState state,
        UiIcon icon, string label, FontSystem fonts, int fontSize = 14, float opacity = 1f)
    {
        // Must match iconSize in the font overload. The 14 reserves the 9-px gap before the text
        // plus 5 px of right padding, matching textLeft and textRight there.
        int iconSize = Math.Min(30, Math.Max(8, dest.Height - 4));
        int availableWidth = Math.Max(1, dest.Width - iconSize - 14);
        while (fontSize > 10 && fonts.GetFont(fontSize).MeasureString(label).X > availableWidth)
            fontSize--;
        DrawIconButton(sb, pixel, dest, palette, state, icon, label, fonts.GetFont(fontSize), opacity);
    }

    /// <summary>Draws an icon command button using an already-sized font.</summary>
    /// <param name="sb">Sprite batch.</param>
    /// <param name="pixel">1x1 white pixel.</param>
    /// <param name="dest">Destination rectangle.</param>
    /// <param name="palette">Active theme palette.</param>
    /// <param name="state">Visual state.</param>
    /// <param name="icon">Icon kind.</param>
    /// <param name="label">Visible label.</param>
    /// <param name="font">Pre-sized text font.</param>
    /// <param name="opacity">Button opacity in \[0,1].</param>
    public static void DrawIconButton(SpriteBatch sb, Texture2D pixel, Rectangle dest, ThemePalette palette, ButtonState state,
        UiIcon icon, string label, SpriteFontBase font, float opacity = 1f)
    {
        opacity = Math.Clamp(opacity, 0f, 1f);
        if (dest.Width <= 0 || dest.Height <= 0 || opacity <= 0f) return;

        // Background first (handles bevel, hover / pressed / disabled tints).
        DrawButton(sb, pixel, dest, palette, state, opacity);

        int iconSize = Math.Min(30, Math.Max(8, dest.Height - 4));
        // A pressed button shifts the icon and label by one pixel down and right, which gives the
        // sunken look.
        int iconInset = state == ButtonState.Pressed ? 1 : 0;
        // The disabled dimming also multiplies the label colour below, so text and icon fade
        // together.
        float iconOpacity = (state == ButtonState.Disabled ? 0.42f : 1f) * opacity;

        // Subtle inset shadow under the icon (drawn before so the icon reads on top).
        sb.Draw(pixel,
            new Rectangle(dest.X + 1, dest.Y + 2, iconSize + 4, Math.Max(1, dest.Height - 4)),
            Color.Black * (0.28f * opacity));
        UiIcons.Draw(sb, icon,
            new Rectangle(dest.X + 3 + iconInset, dest.Center.Y - (iconSize / 2) + iconInset, iconSize, iconSize),
            Color.White * iconOpacity);

        int textLeft = dest.X + iconSize + 9;
        int textRight = dest.Right - 5;
        Vector2 textSize = font.MeasureString(label);
        // The height budget here is Height - 6, floored at 1, so even tiny buttons never produce a
        // zero or negative scale.
        float fit = Math.Min(1f, Math.Min(Math.Max(1, textRight - textLeft) / Math.Max(1f, textSize.X),
            Math.Max(1, dest.Height - 6) / Math.Max(1f, textSize.Y)));
        Vector2 textPosition = new(
            MathF.Round(textLeft + ((textRight - textLeft - (textSize.X * fit)) / 2f) + iconInset),
            MathF.Round(dest.Center.Y - ((textSize.Y * fit) / 2f) + iconInset));
        // Hover swaps to light text because the lightened lacquer behind it would wash out the
        // dark ink.
        Color labelColor = (state == ButtonState.Hover ? new Color(255, 239, 198) : palette.InkDark) * iconOpacity;
        font.DrawText(sb, label, textPosition, labelColor, 0f, Vector2.Zero, new Vector2(fit));
    }

    /// <summary>
    /// Draws a horizontal divider between two sections: brass diamond ornament flanked by gold lines.
    /// </summary>
    /// <param name="sb">Sprite batch.</param>
    /// <param name="pixel">1x1 white pixel.</param>
    /// <param name="x">Left edge.</param>
    /// <param name="y">Y of the divider's centre line.</param>
    /// <param name="width">Divider width.</param>
    /// <param name="palette">Active theme palette.</param>
    public static void DrawDivider(SpriteBatch sb, Texture2D pixel, int x, int y, int width, ThemePalette palette)
    {
        int centreX = x + (width / 2);
        int gap = 14;
        // The lines stop 14 px either side of the centre, leaving room for the diamond with a
        // halfSize of 6. On a divider 40 px or narrower, both lines are skipped.
        int leftEnd = centreX - gap;
        int rightStart = centreX + gap;
        // The stud is centred 2 px outside each line end, so its tip touches the line.
        int leftFadeStart = x + 6;
        int rightFadeEnd = x + width - 6;

        // Gold lines on either side of the ornament.
        if (leftEnd > leftFadeStart)
            sb.Draw(pixel, new Rectangle(leftFadeStart, y, leftEnd - leftFadeStart, 1), palette.Gold);
        if (rightFadeEnd > rightStart)
            sb.Draw(pixel, new Rectangle(rightStart, y, rightFadeEnd - rightStart, 1), palette.Gold);

        // Centre diamond ornament: gold with a dark-brass core.
        Diamond(sb, pixel, centreX, y, 6, palette.Gold);
        Diamond(sb, pixel, centreX, y, 2, palette.GoldDeep);

        // Pin studs at the outer ends of the lines.
        Diamond(sb, pixel, leftFadeStart - 2, y, 2, palette.Gold);
        Diamond(sb, pixel, rightFadeEnd + 2, y, 2, palette.Gold);
    }

    /// <summary>
    /// Wax-seal medallion: red circle with a darker inner ring and a brass key-hole in the centre.
    /// </summary>
    /// <param name="sb">Sprite batch.</param>
    /// <param name="pixel">1x1 white pixel.</param>
    /// <param name="dest">Medallion bounding box (square assumed).</param>
    /// <param name="palette">Active theme palette.</param>
    public static void DrawSeal(SpriteBatch sb, Texture2D pixel, Rectangle dest, ThemePalette palette)
    {
        // Red wax body.
        Circle(sb, pixel, dest, palette.RedLacquer);
        // Works from the shorter side, so a non-square box gets a circle centred in it. The ring's
        // 4-px inset assumes halfSize > 4, or its size becomes zero or negative.
        int halfSize = Math.Min(dest.Width, dest.Height) / 2;
        int cx = dest.X + (dest.Width / 2);
        int cy = dest.Y + (dest.Height / 2);
        // Inner ring of darker lacquer.
        Rectangle ring = new(cx - halfSize + 4, cy - halfSize + 4, (halfSize - 4) * 2, (halfSize - 4) * 2);
        Circle(sb, pixel, ring, new Color(palette.RedLacquerLo, 0.5f));
        // Brass key-hole: a vertical disk plus a narrowing lower stub.
        int keySize = (int)(halfSize * 1.10f);
        Keyhole(sb, pixel, cx, cy, keySize, palette.Gold);
    }

    private static void Keyhole(SpriteBatch sb, Texture2D pixel, int cx, int cy, int size, Color c)
    {
        // The head radius is about a fifth of the size, raised by a sixth of the size. For size 22
        // this gives r = 4 and headCy = cy - 3.
        int r = size * 19 / 100;
        int headCy = cy - (size / 6);
        Rectangle head = new(cx - r, headCy - r, r * 2, r * 2);
        Circle(sb, pixel, head, c);
        // Stub below the head: 4 horizontal rows tapering from the head's width down to a thin neck.
        const int segs = 4;
        // The neck starts halfway into the head so the stub overlaps it with no gap. It runs down
        // to cy + size/2.
        int neckY = headCy + (r / 2);
        int neckH = (cy + (size / 2)) - neckY;
        int stepH = Math.Max(1, neckH / segs);
        int topW = (int)(r * 1.4f);
        int bottomW = (int)(r * 0.7f);
        for (int i = 0; i < segs; i++)
        {
            float t = i / (float)Math.Max(1, segs - 1);
            int width = (int)Math.Round(topW + ((bottomW - topW) * t));
            int y = neckY + (i * stepH);
            // Middle rows are one pixel taller to cover rounding seams. The last row takes the
            // remainder so the stub ends exactly at neckH.
            int h = i == segs - 1 ? neckH - (i * stepH) : stepH + 1;
            sb.Draw(pixel, new Rectangle(cx - width / 2, y, width, h), c);
        }
    }

    /// <summary>
    /// Corner ornament: 2 px arm (horizontal + vertical) plus a small diamond tip near the corner inset.
    /// </summary>
    /// <param name="sb">Sprite batch.</param>
    /// <param name="pixel">1x1 white pixel.</param>
    /// <param name="dest">Destination rectangle.</param>
    /// <param name="palette">Active theme palette.</param>
    /// <param name="corner">Corner selector.</param>
    public static void DrawCorner(SpriteBatch sb, Texture2D pixel, Rectangle dest, ThemePalette palette, Corner corner)
    {
        Rectangle horiz, vert;
        int tipCx, tipCy;
        switch (corner)
        {
            case Corner.TL:
                horiz = new Rectangle(dest.X, dest.Y, dest.Width, 2);
                vert = new Rectangle(dest.X, dest.Y, 2, dest.Height);
                tipCx = dest.X + 2 + 2;
                tipCy = dest.Y + 2 + 2;
                break;
            case Corner.TR:
                horiz = new Rectangle(dest.X, dest.Y, dest.Width, 2);
                vert = new Rectangle(dest.Right - 2, dest.Y, 2, dest.Height);
                // Right and bottom tips sit one pixel further in (3 versus 2). This is because
                // Right and Bottom are exclusive while X and Y are inclusive, so the diamond stays
                // symmetric inside the arm.
                tipCx = dest.Right - 2 - 3;
                tipCy = dest.Y + 2 + 2;
                break;
            case Corner.BL:
                horiz = new Rectangle(dest.X, dest.Bottom - 2, dest.Width, 2);
                vert = new Rectangle(dest.X, dest.Y, 2, dest.Height);
                tipCx = dest.X + 2 + 2;
                tipCy = dest.Bottom - 2 - 3;
                break;
            default:
                horiz = new Rectangle(dest.X, dest.Bottom - 2, dest.Width, 2);
                vert = new Rectangle(dest.Right - 2, dest.Y, 2, dest.Height);
                tipCx = dest.Right - 2 - 3;
                tipCy = dest.Bottom - 2 - 3;
                break;
        }
        Fill(sb, pixel, horiz, palette.Gold);
        Fill(sb, pixel, vert, palette.Gold);
        Diamond(sb, pixel, tipCx, tipCy, 2, palette.Gold);
    }

    /// <summary>
    /// Inventory cell: parchment-dark plate with inset shadow on top/left and gilded highlight on bottom/right.
    /// </summary>
    /// <param name="sb">Sprite batch.</param>
    /// <param name="pixel">1x1 white pixel.</param>
    /// <param name="dest">Destination rectangle.</param>
    /// <param name="palette">Active theme palette.</param>
    /// <param name="noiseTexture">Optional noise overlay texture.</param>
    public static void DrawSlot(SpriteBatch sb, Texture2D pixel, Rectangle dest, ThemePalette palette, Texture2D? noiseTexture = null)
    {
        // The corner radius of 4 is reduced automatically for slots smaller than 8 px.
        RoundedRect(sb, pixel, dest, palette.ParchmentDark, 4);
        if (noiseTexture != null)
            sb.Draw(noiseTexture, dest, null, new Color(255, 255, 255, 30));
        Color shadowCol = new(0, 0, 0, 130);
        Color gildedCol = new(255, 230, 180, 90);
        // The shadow on the top and left with the highlight on the bottom and right makes the cell
        // read as recessed. The gold border is drawn last so it covers the edge pixels of both.
        sb.Draw(pixel, new Rectangle(dest.X + 1, dest.Y + 1, dest.Width - 2, 2), shadowCol);
        sb.Draw(pixel, new Rectangle(dest.X + 1, dest.Y + 1, 2, dest.Height - 2), shadowCol);
        sb.Draw(pixel, new Rectangle(dest.X + 1, dest.Bottom - 2, dest.Width - 2, 1), gildedCol);
        sb.Draw(pixel, new Rectangle(dest.Right - 2, dest.Y + 1, 1, dest.Height - 2), gildedCol);
        Border(sb, pixel, dest, palette.Gold, 1);
    }

    /// <summary>
    /// Modern interactive button: gradient red lacquer with semantic hover/pressed/disabled variants and gilded border.
    /// </summary>
    /// <param name="sb">Sprite batch.</param>
    /// <param name="pixel">1x1 white pixel.</param>
    /// <param name="dest">Destination rectangle.</param>
    /// <param name="palette">Active theme palette.</param>
    /// <param name="state">Visual state.</param>
    /// <param name="opacity">Button opacity in \[0,1], multiplied into all tints.</param>
    public static void DrawButton(SpriteBatch sb, Texture2D pixel, Rectangle dest, ThemePalette palette, ButtonState state, float opacity = 1f)
    {
        opacity = Math.Clamp(opacity, 0f, 1f);
        if (dest.Width <= 0 || dest.Height <= 0 || opacity <= 0f) return;
        Color topCol, botCol, midCol, borderCol;
        bool doHighlight = true, doPressedShade = false;
        switch (state)
        {
            case ButtonState.Hover:
                // Hover lifts each channel 18% of the way toward white. For example, a channel of
                // 100 becomes 100 + 155 × 0.18 ≈ 127.
                topCol = Lighten(palette.RedLacquerHi, 0.18f);
                botCol = Lighten(palette.RedLacquer, 0.18f);
                midCol = Lighten(palette.RedLacquerLo, 0.18f);
                borderCol = palette.Gold;
                break;
            case ButtonState.Pressed:
                // Pressed reverses the gradient, dark on top, so the bevel appears pushed in.
                topCol = palette.RedLacquerLo;
                botCol = palette.RedLacquer;
                midCol = palette.RedLacquerHi;
                borderCol = palette.Gold;
                doHighlight = false;
                doPressedShade = true;
                break;
            case ButtonState.Disabled:
                topCol = Desaturate(palette.RedLacquerHi);
                botCol = Desaturate(palette.RedLacquer);
                midCol = Desaturate(palette.RedLacquerLo);
                borderCol = new Color(palette.GoldDeep, 0.5f);
                doHighlight = false;
                break;
            default:
                topCol = palette.RedLacquerHi;
                botCol = palette.RedLacquer;
                midCol = palette.RedLacquerLo;
                borderCol = palette.Gold;
                break;
        }
        // Fold the button's shared opacity into every tint so the whole button fades as one.
        topCol *= opacity;
        botCol *= opacity;
        midCol *= opacity;
        borderCol *= opacity;
        // Two-segment vertical gradient: topCol->botCol upper half, botCol->midCol lower half (depth illusion).
        int half = dest.Height / 2;
        Rectangle halfTop = new(dest.X, dest.Y, dest.Width, half);
        Rectangle halfBot = new(dest.X, dest.Y + half, dest.Width, dest.Height - half);
        VerticalGradient(sb, pixel, halfTop, topCol, botCol);
        VerticalGradient(sb, pixel, halfBot, botCol, midCol);
        // Faint stone texture over the lacquer.
        CurtainWindowStyle.For(sb.GraphicsDevice).DrawStone(sb, dest, Color.White * (0.30f * opacity));
        if (doHighlight)
        {
            Color highlight = new Color(255, 255, 255, 76) * opacity;
            sb.Draw(pixel, new Rectangle(dest.X + 1, dest.Y + 1, dest.Width - 2, 1), highlight);
        }
        if (doPressedShade)
        {
            Color shade = new Color(0, 0, 0, 102) * opacity;
            sb.Draw(pixel, new Rectangle(dest.X + 1, dest.Y + 1, dest.Width - 2, 1), shade);
            sb.Draw(pixel, new Rectangle(dest.X + 1, dest.Y + 1, 1, dest.Height - 2), shade);
        }
        Border(sb, pixel, dest, borderCol, 1);
        // The disabled veil is drawn last so it dims the border as well.
        if (state == ButtonState.Disabled)
            sb.Draw(pixel, dest, new Color(0, 0, 0, 64) * opacity);
    }

    private static Color Lighten(Color c, float t)
    {
        // t is expected to be in [0,1]. The Min guards against rounding past 255. Alpha is left as
        // it is.
        byte lift(byte ch) => (byte)Math.Min(255, ch + ((255 - ch) * t));
        return new Color(lift(c.R), lift(c.G), lift(c.B), c.A);
    }

    private static Color Desaturate(Color c)
    {
        // Uses the 30/59/11 luma weights, so greens read brighter than blues. Integer division
        // truncates.
        int grey = ((c.R * 30) + (c.G * 59) + (c.B * 11)) / 100;
        return new Color((byte)grey, (byte)grey, (byte)grey, c.A);
    }

    private static void Fill(SpriteBatch sb, Texture2D pixel, Rectangle r, Color c) => sb.Draw(pixel, r, c);

    private static void Chamfer(SpriteBatch sb, Texture2D pixel, Rectangle rect, int cut, Color top, Color bottom, float opacity)
    {
        for (int y = 0; y < rect.Height; y++)
        {
            // Measures the distance to the nearer horizontal edge. The inset shrinks by 1 per row,
            // which gives 45° corners. Rows narrower than twice the inset are skipped instead of
            // being drawn with negative width.
            int cornerDepth = Math.Min(y, rect.Height - 1 - y);
            int inset = Math.Max(0, cut - cornerDepth);
            if (rect.Width <= inset * 2) continue;
            // The colour runs from top to bottom over the full height. A single-row rect uses the
            // top colour only.
            float progress = y / (float)Math.Max(1, rect.Height - 1);
            sb.Draw(pixel, new Rectangle(rect.X + inset, rect.Y + y, rect.Width - (inset * 2), 1),
                Color.Lerp(top, bottom, progress) * opacity);
        }
    }

    /// <summary>
    /// Corners are drawn twice, so translucent colours show darker corner pixels.
    /// </summary>
    private static void Border(SpriteBatch sb, Texture2D pixel, Rectangle r, Color c, int thickness = 1)
    {
        sb.Draw(pixel, new Rectangle(r.X, r.Y, r.Width, thickness), c);
        sb.Draw(pixel, new Rectangle(r.X, r.Bottom - thickness, r.Width, thickness), c);
        sb.Draw(pixel, new Rectangle(r.X, r.Y, thickness, r.Height), c);
        sb.Draw(pixel, new Rectangle(r.Right - thickness, r.Y, thickness, r.Height), c);
    }

    private static void VerticalGradient(SpriteBatch sb, Texture2D pixel, Rectangle r, Color top, Color bottom)
    {
        if (r.Height <= 0 || r.Width <= 0) return;
        for (int i = 0; i < r.Height; i++)
        {
            // The last row gets exactly the bottom colour. A one-row gradient gets the top colour.
            float t = i / (float)Math.Max(1, r.Height - 1);
            Color c = Color.Lerp(top, bottom, t);
            sb.Draw(pixel, new Rectangle(r.X, r.Y + i, r.Width, 1), c);
        }
    }

    private static void RoundedRect(SpriteBatch sb, Texture2D pixel, Rectangle r, Color c, int radius)
    {
        // The radius is capped at half the shorter side, so the three fill strips never get
        // negative sizes.
        radius = Math.Min(radius, Math.Min(r.Width, r.Height) / 2);
        if (radius <= 0)
        {
            Fill(sb, pixel, r, c);
            return;
        }
        Fill(sb, pixel, new Rectangle(r.X, r.Y + radius, r.Width, r.Height - (2 * radius)), c);
        Fill(sb, pixel, new Rectangle(r.X + radius, r.Y, r.Width - (2 * radius), radius), c);
        Fill(sb, pixel, new Rectangle(r.X + radius, r.Bottom - radius, r.Width - (2 * radius), radius), c);
        FillCornerQuadrant(sb, pixel, r.X, r.Y, radius, c, -1, -1);
        FillCornerQuadrant(sb, pixel, r.Right - radius, r.Y, radius, c, 1, -1);
        FillCornerQuadrant(sb, pixel, r.X, r.Bottom - radius, radius, c, -1, 1);
        FillCornerQuadrant(sb, pixel, r.Right - radius, r.Bottom - radius, radius, c, 1, 1);
    }

    private static void FillCornerQuadrant(SpriteBatch sb, Texture2D pixel, int x, int y, int radius, Color c, int sx, int sy)
    {
        // The quadrant's box is radius × radius. sx and sy choose which box corner is the arc
        // centre, so pixels outside the circle are left out on the outer side.
        int centerX = sx < 0 ? x + radius : x;
        int centerY = sy < 0 ? y + radius : y;
        int r2 = radius * radius;
        for (int j = 0; j < radius; j++)
            for (int i = 0; i < radius; i++)
            {
                int px = x + i;
                int py = y + j;
                int dx = px - centerX;
                int dy = py - centerY;
                if (dx * dx + dy * dy <= r2) sb.Draw(pixel, new Rectangle(px, py, 1, 1), c);
            }
    }

    private static void Circle(SpriteBatch sb, Texture2D pixel, Rectangle r, Color c)
    {
        // Uses integer radius and centre, so odd-sized boxes give a circle one pixel wider than
        // the box is tall. A circle of radius r spans 2r+1 pixels.
        int radius = Math.Min(r.Width, r.Height) / 2;
        int cx = r.X + (r.Width / 2);
        int cy = r.Y + (r.Height / 2);
        int r2 = radius * radius;
        for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                if (dx * dx + dy * dy <= r2) sb.Draw(pixel, new Rectangle(cx + dx, cy + dy, 1, 1), c);
            }
    }

    private static void Diamond(SpriteBatch sb, Texture2D pixel, int cx, int cy, int halfSize, Color c)
    {
        for (int r = -halfSize; r <= halfSize; r++)
        {
            // Each row narrows by one pixel per step from the centre. halfSize 2 gives row widths
            // 1, 3, 5, 3, 1.
            int red = halfSize - Math.Abs(r);
            sb.Draw(pixel, new Rectangle(cx - red, cy + r, (red * 2) + 1, 1), c);
        }
    }

    private static void Star5(SpriteBatch sb, Texture2D pixel, int cx, int cy, int outerRadius, Color c)
    {
        float outerR = outerRadius;
        // Uses ten points that alternate between outer and inner radius, starting straight up at
        // -90°, 36° apart.
        float innerR = outerRadius * 0.42f;
        (float X, float Y)[] pts = new (float, float)[10];
        for (int i = 0; i < 10; i++)
        {
            float angle = (float)(-Math.PI / 2 + (i * Math.PI / 5));
            float r = i % 2 == 0 ? outerR : innerR;
            pts[i] = (cx + (r * (float)Math.Cos(angle)), cy + (r * (float)Math.Sin(angle)));
        }
        int minX = cx - outerRadius;
        int maxX = cx + outerRadius;
        int minY = cy - outerRadius;
        int maxY = cy + outerRadius;
        // Scan converter sampling each pixel's centre.
        for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
            {
                // Sampling pixel centres keeps the star symmetric and avoids double-counting
                // pixels that fall on an edge.
                if (PointInPolygon(x + 0.5f, y + 0.5f, pts)) sb.Draw(pixel, new Rectangle(x, y, 1, 1), c);
            }
    }

    private static bool PointInPolygon(float x, float y, (float X, float Y)[] poly)
    {
        bool inside = false;
        int n = poly.Length;
        int j = n - 1;
        for (int i = 0; i < n; j = i++)
        {
            // Classic crossing test along the horizontal line y=test.
            if (poly[i].Y > y != poly[j].Y > y)
            {
                float xInt = ((poly[j].X - poly[i].X) * (y - poly[i].Y) / (poly[j].Y - poly[i].Y)) + poly[i].X;
                if (x < xInt) inside = !inside;
            }
        }
        return inside;
    }
}
