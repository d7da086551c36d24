using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Paints the carved-stone curtain bars of the login and world screens in code: a strip
/// StripWidth wide and Height rows tall, with a gold trim on the edge that faces the screen.
/// </summary>
public static class LoginCurtainArt
{
    public const int StripWidth = 1408;
    public const int Height = 36;

    /// <summary>
    /// Stone colour (0-255 per channel) at column x and row z; height lightens it (28 is the
    /// middle tone). Value noise at two scales gives the grain.
    /// </summary>
    public static Vector3 Stone(float x, float height, float z)
    {
        float grain = 0.65f * Noise(x / 23f, z / 9f) + 0.35f * Noise(x / 5f, z / 3f);
        float shade = Math.Clamp(0.55f + height / 56f * 0.5f, 0.2f, 1.4f);
        return new Vector3(74, 61, 46) * shade * (0.75f + 0.5f * grain);
    }

    /// <summary>The bar's pixels, StripWidth per row; the trim is at the bottom of the top bar, at the top of the bottom bar.</summary>
    public static Color[] CreatePixels(bool bottom)
    {
        var pixels = new Color[StripWidth * Height];
        for (int y = 0; y < Height; y++)
        {
            int fromEdge = bottom ? y : Height - 1 - y;
            for (int x = 0; x < StripWidth; x++)
            {
                Vector3 c = fromEdge switch
                {
                    0 => new Vector3(45, 30, 13),
                    1 or 2 => new Vector3(220, 166, 80) * (fromEdge == 1 ? 0.92f : 0.7f),
                    3 => new Vector3(25, 18, 8),
                    _ => Stone(x + 0.5f, 28f - fromEdge * 0.4f, y + 0.5f),
                };
                pixels[y * StripWidth + x] = new Color((int)Math.Clamp(c.X, 0, 255), (int)Math.Clamp(c.Y, 0, 255), (int)Math.Clamp(c.Z, 0, 255));
            }
        }
        return pixels;
    }

    private static float Noise(float x, float y)
    {
        int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y);
        float fx = x - xi, fy = y - yi;
        fx = fx * fx * (3 - 2 * fx);
        fy = fy * fy * (3 - 2 * fy);
        float top = MathHelper.Lerp(Hash(xi, yi), Hash(xi + 1, yi), fx);
        float bottom = MathHelper.Lerp(Hash(xi, yi + 1), Hash(xi + 1, yi + 1), fx);
        return MathHelper.Lerp(top, bottom, fy);
    }

    private static float Hash(int x, int y)
    {
        uint h = (uint)(x * 374761393 + y * 668265263);
        h = (h ^ (h >> 13)) * 1274126177;
        return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
    }
}

/// <summary>Draws the curtain bars and the light that sweeps along their trim.</summary>
public static class LoginCurtainRenderer
{
    /// <summary>Seconds one sweep of the shine takes.</summary>
    public const double ShinePeriod = 7.0;

    /// <summary>Stretches a bar across the screen width at row y.</summary>
    public static void DrawBar(SpriteBatch spriteBatch, Texture2D bar, int y, int width)
        => spriteBatch.Draw(bar, new Rectangle(0, y, width, bar.Height), Color.White);

    /// <summary>Where the shine starts at a time: it enters left of the screen and leaves right of it.</summary>
    public static float ShineX(int width, int shineWidth, double timeSeconds)
    {
        double phase = timeSeconds % ShinePeriod / ShinePeriod;
        return (float)(-shineWidth + phase * (width + shineWidth));
    }

    /// <summary>Draws the shine over the trim of a bar drawn at row y (the top bar runs it the other way).</summary>
    public static void DrawShine(SpriteBatch spriteBatch, Texture2D shine, int y, int width, bool isTop, double timeSeconds)
    {
        float x = ShineX(width, shine.Width, timeSeconds);
        if (!isTop) x = width - shine.Width - x;
        int trimY = isTop ? y + LoginCurtainArt.Height - 3 - shine.Height / 2 : y + 1 - shine.Height / 2;
        spriteBatch.Draw(shine, new Vector2(x, trimY), Color.White * 0.8f);
    }
}
