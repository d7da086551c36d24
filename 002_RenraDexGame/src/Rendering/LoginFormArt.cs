/*
 * Generates login panel and button pixels in code. Each one is a corner-cut frame over stone
 * texture, with gold and dark bands chosen by distance from the edge. The panel also receives two
 * 18-row strips copied from the curtain art along its top and bottom.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

public static class LoginFormArt
{
    private const int CurtainStripWidth = 1408;

    public static Color[] CreatePanelPixels(Color[]? curtainStrip = null)
    {
        curtainStrip ??= LoginCurtainArt.CreatePixels(false);
        var pixels = CreateFrame(LoginFormLayout.Width, LoginFormLayout.Height, button: false, pressed: false);
        // Copies columns 0–431 of the first 18 strip rows into panel rows 12–29 and, mirrored,
        // into rows 427 down to 410. The strip must therefore hold at least 18 rows of 1408
        // pixels.
        for (int y = 0; y < 18; y++)
            for (int x = 14; x < LoginFormLayout.Width - 14; x++)
            {
                var strip = curtainStrip[y * CurtainStripWidth + x - 14];
                pixels[(12 + y) * LoginFormLayout.Width + x] = strip;
                pixels[(LoginFormLayout.Height - 13 - y) * LoginFormLayout.Width + x] = strip;
            }
        return pixels;
    }

    public static Color[] CreateButtonPixels(bool pressed) =>
        CreateFrame(LoginFormLayout.ButtonWidth, LoginFormLayout.ButtonHeight, button: true, pressed);

    private static Color[] CreateFrame(int width, int height, bool button, bool pressed)
    {
        var pixels = new Color[width * height];
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            float fromLeft = x + .5f, fromTop = y + .5f;
            float fromRight = width - fromLeft, fromBottom = height - fromTop;
            float distance = MathF.Min(MathF.Min(fromLeft, fromRight), MathF.Min(fromTop, fromBottom));
            float corners = MathF.Min(MathF.Min(fromLeft + fromTop, fromRight + fromTop),
                                       MathF.Min(fromLeft + fromBottom, fromRight + fromBottom));
            // Corners are cut at 45°: the distance to the line where fromLeft+fromTop equals 11 (7
            // for buttons) is scaled by 1/√2 and used when smaller. At pixel (0,0) this gives
            // (1-11)*.7071 ≈ -7.1, so alpha clamps to 0.
            distance = MathF.Min(distance, (corners - (button ? 7 : 11)) * .7071f);
            // Adding 0.5 gives a one-pixel antialiased edge: a border pixel, whose centre is 0.5
            // from the edge, comes out fully opaque.
            float alpha = Math.Clamp(distance + .5f, 0, 1);

            Vector3 color = LoginCurtainArt.Stone(x + (button ? 310 : 0), 28 + y * (button ? .30f : .14f), y + .5f);
            // This is near 1 at the top row and falls toward 0 at the bottom; pressing flips it so
            // the light comes from below.
            float catch_ = 1f - (y + .5f) / height;
            if (pressed) catch_ = 1 - catch_;
            if (button)
                color = color * 1.25f + new Vector3(15, 10, 4) * (.4f + catch_ * .6f);

            // Uniform inset keeps continuous gold at all four rounded corners.
            // Carved shadow and inner highlight both flank a 1px lip.
            if (distance < 1)
                color = new Vector3(45, 30, 13);
            else if (distance < 2.5f)
                color = new Vector3(220, 166, 80) * (.42f + catch_ * .50f);
            else if (distance < 4)
                color = new Vector3(25, 18, 8);
            else if (distance > 6 && distance < 7.2f)
                color = new Vector3(112, 79, 34) * (.50f + catch_ * .35f);

            // Channels are clamped because the brightened button colour can exceed 255.
            pixels[y * width + x] = new Color(
                (int)Math.Clamp(color.X, 0, 255),
                (int)Math.Clamp(color.Y, 0, 255),
                (int)Math.Clamp(color.Z, 0, 255),
                (int)(alpha * 255));
        }
        return pixels;
    }
}
