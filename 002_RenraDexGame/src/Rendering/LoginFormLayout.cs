/*
 * Fits the fixed 460x440 login design into a viewport and maps design coordinates to screen
 * pixels.
 */
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering;

public readonly struct LoginFormLayout
{
    public const int Width = 460, Height = 440, ButtonWidth = 168, ButtonHeight = 56;
    public float Scale { get; }
    public Rectangle Panel { get; }

    public LoginFormLayout(int viewportWidth, int viewportHeight)
    {
        // Leaves 16 px of margin per side horizontally and 32 vertically, and never scales above
        // 1; Max(1, …) keeps tiny viewports positive. At 800x480 the scale is 416/440 ≈ 0.945,
        // giving a 435x416 panel at (182, 32).
        Scale = Math.Min(1f, Math.Min(Math.Max(1, viewportWidth - 32) / (float)Width,
                                      Math.Max(1, viewportHeight - 64) / (float)Height));
        int w = (int)MathF.Round(Width * Scale), h = (int)MathF.Round(Height * Scale);
        Panel = new Rectangle((viewportWidth - w) / 2, (viewportHeight - h) / 2, w, h);
    }

    public Vector2 Point(float x, float y) => new(Panel.X + x * Scale, Panel.Y + y * Scale);

    public Rectangle Rect(float x, float y, float width, float height)
    {
        var a = Point(x, y); var b = Point(x + width, y + height);
        int left = (int)MathF.Round(a.X), top = (int)MathF.Round(a.Y);
        // Both corners are rounded before subtracting, so rectangles sharing a design edge meet
        // without gaps.
        return new Rectangle(left, top, (int)MathF.Round(b.X) - left, (int)MathF.Round(b.Y) - top);
    }

    public Rectangle Username => Rect(54, 163, 352, 42);
    public Rectangle Password => Rect(54, 247, 352, 42);
    public Rectangle Button => Rect(54, 328, ButtonWidth, ButtonHeight);
    public Rectangle Register => Rect(238, 328, ButtonWidth, ButtonHeight);
}
