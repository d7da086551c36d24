/*
 * Describes a half-open cell rectangle, Left to Right and Top to Bottom with the far edges
 * excluded, and tests or clips other rectangles given as a position plus a size against it.
 */
namespace RenraDex.Game.Maps;

/// <summary>
/// Half-open rectangular range of map cells.
/// </summary>
public readonly record struct GroundCellRange(int Left, int Top, int Right, int Bottom)
{
    public bool Intersects(int x, int y, int width, int height) =>
        width > 0 && height > 0 && x < Right && x + width > Left && y < Bottom && y + height > Top;

    /// <summary>
    /// When the inputs do not overlap, the result has IsEmpty true.
    /// </summary>
    public GroundCellRange Intersect(int x, int y, int width, int height) =>
        new(
            Math.Max(Left, x),
            Math.Max(Top, y),
            Math.Min(Right, x + width),
            Math.Min(Bottom, y + height));

    public bool IsEmpty => Right <= Left || Bottom <= Top;
}
