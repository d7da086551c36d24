/*
 * Draws the login form into a SpriteBatch the caller has already begun: shadow, panel art or a
 * flat fallback, titles, field frames, the caps-lock warning, both buttons and the ornament sheen.
 * It then ends that batch, draws field text and the caret in an alpha-blended batch, and leaves a
 * NonPremultiplied batch open. Positions are given in the 460x440 design space and pass through
 * LoginFormLayout, while font sizes are scaled separately with lower bounds.
 */
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

public static class LoginFormRenderer
{
    /// <summary>
    /// Width of the top and bottom ornament bands: the panel width minus 14 on each side.
    /// </summary>
    private const int Cols = 432;

    private static readonly Color Gold = new(204, 163, 93);
    private static readonly Color Ink = new(222, 218, 201);
    private static readonly Color Muted = new(167, 151, 122);

    public static void Draw(SpriteBatch batch, Texture2D pixel, Texture2D? panel, Texture2D? button,
        Texture2D? pressedButton, Texture2D? goldMask,
        FontSystem displayFonts, FontSystem textFonts, LoginFormLayout layout, string username,
        string password, int selectedField, LoginButtonVisualState state, bool capsLock, double timeSeconds,
        LoginButtonVisualState registerState = LoginButtonVisualState.Normal)
    {
        bool connecting = state == LoginButtonVisualState.Connecting;

        void DrawButton(Rectangle rect, LoginButtonVisualState visual, string caption, bool secondary)
        {
            bool disabled = visual == LoginButtonVisualState.Connecting;
            bool pressedButtonVisual = visual == LoginButtonVisualState.Pressed;
            bool hover = visual == LoginButtonVisualState.Hover;
            var art = pressedButtonVisual ? pressedButton ?? button : button;
            // A connecting button dims to 115, the secondary button idles at 180, and either
            // brightens to full on hover or press.
            byte tone = disabled ? (byte)115 : secondary && !hover && !pressedButtonVisual ? (byte)180 : (byte)255;
            if (art != null) batch.Draw(art, rect, new Color(tone, tone, tone));
            else { batch.Draw(pixel, rect, new Color(30, 25, 16)); Outline(batch, pixel, rect, Gold); }
            if (hover)
            {
                var lift = rect; lift.Inflate(-Math.Max(1, (int)(4 * layout.Scale)), -Math.Max(1, (int)(4 * layout.Scale)));
                Outline(batch, pixel, lift, new(163, 127, 65));
            }
            var f = displayFonts.GetFont(Math.Max(10, (int)MathF.Round((caption == "CONNECTING..." ? 16 : 20) * layout.Scale)));
            var size = f.MeasureString(caption);
            // Pressed captions sit 2 design pixels lower than the normal 15.
            var pos = new Vector2(MathF.Round(rect.Center.X - size.X / 2), MathF.Round(rect.Y + (pressedButtonVisual ? 17 : 15) * layout.Scale));
            f.DrawText(batch, caption, pos, disabled ? Muted : secondary ? Gold : new Color(233, 203, 144));
            if (disabled) return;
            // The highlight moves at 100 px/s from -174 to 526 and restarts every 7 s, so it is
            // only over the 10–158 column range for part of each cycle.
            float highlightX = (float)(timeSeconds * 100 % 700) - 174;
            for (int x = 10; x < LoginFormLayout.ButtonWidth - 10; x += 2)
            {
                float extra = (x - highlightX) / 42f;
                // Gaussian falloff: at highlightX the alpha is 0.5 (0.8 while hovering), 42
                // columns away it is about 0.18, and columns below 0.004 are skipped.
                float a = MathF.Exp(-extra * extra) * (hover ? .8f : .5f);
                if (a < .004f) continue;
                var line = new Color(255, 244, 207, (int)(a * 255));
                int x0 = (int)MathF.Round(rect.X + x * layout.Scale), x1 = (int)MathF.Round(rect.X + (x + 2) * layout.Scale);
                batch.Draw(pixel, new Rectangle(x0, rect.Y + 1, x1 - x0, 1), line);
                batch.Draw(pixel, new Rectangle(x0, rect.Bottom - 2, x1 - x0, 1), line);
            }
        }

        void Center(string text, float y, SpriteFontBase font, Color color) =>
            font.DrawText(batch, text, layout.Point(LoginFormLayout.Width / 2f - font.MeasureString(text).X / 2, y), color, 0, default, new Vector2(layout.Scale));

        void Label(string text, float y)
        {
            var font = displayFonts.GetFont(Math.Max(12, (int)MathF.Round(22 * layout.Scale)));
            var pos = layout.Point(54, y);
            font.DrawText(batch, text, new Vector2(MathF.Round(pos.X), MathF.Round(pos.Y)), new Color(196, 178, 144));
        }
        void FieldBackground(Rectangle rect, bool focused)
        {
            batch.Draw(pixel, rect, new Color(6, 8, 8));
            Outline(batch, pixel, rect, focused ? new Color(168, 127, 60) : new Color(61, 53, 36));
            // Carved top shadow.
            batch.Draw(pixel, new Rectangle(rect.X + 1, rect.Y + 1, rect.Width - 2, Math.Max(1, (int)(2 * layout.Scale))), Color.Black);
        }
        void FieldText(Rectangle rect, string text, bool focused)
        {
            var f = textFonts.GetFont(Math.Max(9, (int)MathF.Round(20 * layout.Scale)));
            // Leading characters are dropped until the text fits with 32 scaled pixels to spare,
            // so the end being typed stays visible.
            while (text.Length > 0 && f.MeasureString(text).X > rect.Width - 32 * layout.Scale)
                text = text[1..];
            var p = new Vector2(MathF.Round(rect.X + 13 * layout.Scale), MathF.Round(rect.Y + 9 * layout.Scale));
            f.DrawText(batch, text, p, Ink);
            // The caret shows for 0.65 s of every 1.1 s and is hidden while connecting.
            if (focused && !connecting && timeSeconds % 1.1 < .65)
                batch.Draw(pixel, new Rectangle((int)(p.X + f.MeasureString(text).X + 2), (int)(p.Y + 2 * layout.Scale), 1, Math.Max(1, (int)(19 * layout.Scale))), Gold);
        }

        // Three dark layers, inflated by 6, 4 and 2 and shifted 3 px down, stack so the shadow
        // darkens toward the panel.
        for (int i = 3; i > 0; i--)
        {
            var sh = layout.Panel;
            sh.Offset(0, 3);
            sh.Inflate(i * 2, i * 2);
            batch.Draw(pixel, sh, new Color(0, 0, 0, 24));
        }
        if (panel != null)
            batch.Draw(panel, layout.Panel, Color.White);
        else
        {
            batch.Draw(pixel, layout.Panel, new Color(12, 14, 13));
            Outline(batch, pixel, layout.Panel, Gold);
        }
        Center("Welcome back", 54, displayFonts.GetFont(38), Gold);
        Center("FORGE CONQUER", 101, displayFonts.GetFont(14), Muted);
        batch.Draw(pixel, layout.Rect(54, 127, 150, 1), new Color(82, 61, 30));
        batch.Draw(pixel, layout.Rect(256, 127, 150, 1), new Color(82, 61, 30));
        var jewel = layout.Point(230, 127);
        // The 1x1 pixel is rotated 45° around its centre and scaled into a 4-pixel diamond between
        // the two divider lines.
        batch.Draw(pixel, jewel, null, Gold, MathF.PI / 4, new Vector2(.5f), 4 * layout.Scale, SpriteEffects.None, 0);
        Label("USERNAME", 135);
        Label("PASSWORD", 219);
        FieldBackground(layout.Username, selectedField == 0);
        FieldBackground(layout.Password, selectedField == 1);
        if (capsLock)
            Center("CAPS LOCK IS ON", 298, textFonts.GetFont(12), new Color(232, 178, 88));
        DrawButton(layout.Button, state, connecting ? "CONNECTING..." : "LOGIN", false);
        DrawButton(layout.Register, registerState, "REGISTER", true);
        if (goldMask != null)
            DrawOrnamentShine(batch, goldMask, layout, timeSeconds);
        // Field text is drawn last so it lies on top. The final Begin reopens a NonPremultiplied
        // batch with no rasterizer state or effect.
        batch.End();
        // Field text and caret draw with alpha blending.
        batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
            SamplerState.LinearClamp, null, null);
        FieldText(layout.Username, username, selectedField == 0);
        // Only the password's length reaches the screen.
        FieldText(layout.Password, new string('*', password.Length), selectedField == 1);
        batch.End();
        batch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied,
            SamplerState.LinearClamp, null, null);
    }

    private static void Outline(SpriteBatch batch, Texture2D pixel, Rectangle r, Color color)
    {
        batch.Draw(pixel, new Rectangle(r.X, r.Y, r.Width, 1), color);
        batch.Draw(pixel, new Rectangle(r.X, r.Bottom - 1, r.Width, 1), color);
        batch.Draw(pixel, new Rectangle(r.X, r.Y, 1, r.Height), color);
        batch.Draw(pixel, new Rectangle(r.Right - 1, r.Y, 1, r.Height), color);
    }

    private static void DrawOrnamentShine(SpriteBatch batch, Texture2D mask,
        LoginFormLayout layout, double time)
    {
        // The sweep moves 100 px/s from -195 to 655 and wraps every 8.5 s, so it crosses the 432
        // columns and then stays off them for part of the cycle.
        float x = (float)(time * 100 % 850) - 195;
        for (int column = 0; column < Cols; column += 2)
        {
            float extra = (column - x) / 45f;
            float a = MathF.Exp(-extra * extra) * .52f;
            if (a < .004f) continue;
            int width = Math.Min(2, Cols - column);
            var source = new Rectangle(column, 0, width, 18);
            var tint = new Color(1f, 1f, 1f, a);
            // Two-column slices of the mask's top 18 rows go onto panel rows 12–29 and, flipped,
            // onto rows 410–427, matching the mirrored strips LoginFormArt copies into the panel.
            batch.Draw(mask, layout.Rect(14 + column, 12, width, 18),
                source, tint);
            batch.Draw(mask, layout.Rect(14 + column, 410, width, 18),
                source, tint, 0, Vector2.Zero, SpriteEffects.FlipVertically, 0);
        }
    }
}
