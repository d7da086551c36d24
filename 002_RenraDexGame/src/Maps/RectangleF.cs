/*
 * A mutable floating-point rectangle with half-open edges. Contains includes the left and top
 * edges but not the right and bottom, and Intersects needs real overlap, so rectangles that only
 * touch do not intersect.
 */
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Maps
{
    /// <summary>
    /// Floating-point rectangle structure (similar to System.Drawing.RectangleF)
    /// </summary>
    public struct RectangleF
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;

        public float Left => X;
        public float Top => Y;
        public float Right => X + Width;
        public float Bottom => Y + Height;

        public RectangleF(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public bool Contains(float x, float y)
        {
            // Example: a 10x10 rectangle at (0, 0) contains (0, 0) but not (10, 5).
            return x >= X && x < X + Width && y >= Y && y < Y + Height;
        }

        public bool Intersects(RectangleF other)
        {
            return Left < other.Right && Right > other.Left && Top < other.Bottom && Bottom > other.Top;
        }
    }
}
