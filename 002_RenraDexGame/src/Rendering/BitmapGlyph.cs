/*
 * Holds one bitmap font glyph: its id, its source rectangle, its draw offset and its advance.
 */
namespace RenraDex.Game.Rendering
{
    public struct BitmapGlyph
    {
        public int Id;
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public int XOffset;
        public int YOffset;
        public int XAdvance;
    }
}
