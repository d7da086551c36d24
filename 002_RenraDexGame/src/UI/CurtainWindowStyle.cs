using System;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Game.Rendering;

namespace RenraDex.Game.UI
{
    /// <summary>Textures that let the in-game windows share the look of the login
    /// curtain: the same cut stone and the curtain's own band of gold trim.</summary>
    internal sealed class CurtainWindowStyle
    {
        /// <summary>
        /// Keyed weakly on the device, so an entry goes away with its device and each device gets
        /// exactly one style, whichever of Install or For runs first.
        /// </summary>
        private static readonly ConditionalWeakTable<GraphicsDevice, CurtainWindowStyle> Cache = new();

        readonly Texture2D _stone;   // 256x256, the stone wall
        readonly Texture2D _trim;    // 1408x18, the gold trim band

        /// <summary>The painted pixels, before any GPU texture exists — see
        /// <see cref="PreparePixels"/>.</summary>
        internal sealed record PreparedPixels(Color[] Stone, Color[] Trim);

        /// <summary>Paints both textures' pixels without a <see cref="GraphicsDevice"/>,
        /// so the work can happen before <see cref="Install"/>.</summary>
        internal static PreparedPixels PreparePixels()
        {
            // Row-major 256x256 buffer: pixel (x, y) lives at index y * 256 + x, so (3, 2) is
            // index 515.
            var stone = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    // Samples each pixel at its centre with a fixed 28 for the middle argument, so
                    // the tile is one flat slice of the curtain's stone.
                    var s = LoginCurtainArt.Stone(x + 0.5f, 28f, y + 0.5f);
                    stone[y * 256 + x] = new Color((int)s.X, (int)s.Y, (int)s.Z);
                }
            // The trim buffer may hold more than the texture uses; only the first 1408 * 18
            // entries are uploaded.
            return new PreparedPixels(stone, LoginCurtainArt.CreatePixels(false));
        }

        /// <summary>Uploads textures already painted off the game thread. No-op if one
        /// exists, matching <see cref="For"/>.</summary>
        internal static void Install(GraphicsDevice device, PreparedPixels pixels)
        {
            // GetValue only runs the factory when the device has no entry, so prepared pixels are
            // dropped if a style already exists.
            Cache.GetValue(device, d => new CurtainWindowStyle(d, pixels));
        }

        /// <summary>Shared style for <paramref name="device"/>, created on first use and
        /// disposed whenever the graphics device is.</summary>
        public static CurtainWindowStyle For(GraphicsDevice device)
        {
            return Cache.GetValue(device, d => new CurtainWindowStyle(d));
        }

        /// <summary>
        /// Paints on the calling thread when no prepared pixels were installed first.
        /// </summary>
        private CurtainWindowStyle(GraphicsDevice device) : this(device, PreparePixels())
        {
        }

        /// <summary>
        /// Each texture is disposed if a later step throws, so a failed build leaks no GPU memory
        /// and leaves nothing in the cache.
        /// </summary>
        private CurtainWindowStyle(GraphicsDevice device, PreparedPixels pixels)
        {
            _stone = new Texture2D(device, 256, 256);
            try
            {
                _stone.SetData(pixels.Stone);

                _trim = new Texture2D(device, 1408, 18);
                try
                {
                    // Count is given explicitly because the painted trim array can be longer than
                    // width times height.
                    _trim.SetData(pixels.Trim, 0, _trim.Width * _trim.Height);
                }
                catch
                {
                    _trim.Dispose();
                    throw;
                }
            }
            catch
            {
                _stone.Dispose();
                throw;
            }

            // Ties both textures' lifetime to the device; nothing else disposes them.
            device.Disposing += (_, _) =>
            {
                _stone.Dispose();
                _trim.Dispose();
            };
        }

        /// <summary>Stone tiled across <paramref name="dest"/>, drawn with
        /// <paramref name="tint"/>.</summary>
        public void DrawStone(SpriteBatch batch, Rectangle dest, Color tint)
        {
            // Tiles from the top-left; the last column and row are cropped to what is left, e.g. a
            // 600-wide dest draws 256, 256 and 88.
            for (int y = 0; y < dest.Height; y += _stone.Height)
                for (int x = 0; x < dest.Width; x += _stone.Width)
                {
                    // Source and destination share w and h, so partial tiles crop the texture
                    // rather than squash it.
                    int w = Math.Min(_stone.Width, dest.Width - x);
                    int h = Math.Min(_stone.Height, dest.Height - y);
                    batch.Draw(_stone, new Rectangle(dest.X + x, dest.Y + y, w, h), new Rectangle(0, 0, w, h), tint);
                }
        }

        /// <summary>The curtain's own band tiled across <paramref name="dest"/>'s width and
        /// stretched to <paramref name="dest"/>'s height.</summary>
        public void DrawTrim(SpriteBatch batch, Rectangle dest, bool flipped, Color? tint = null)
        {
            // Only the width is tiled; every piece is stretched to dest.Height, so the band scales
            // vertically.
            for (int x = 0; x < dest.Width; x += _trim.Width)
            {
                int w = Math.Min(_trim.Width, dest.Width - x);
                // With flipped set, each tile is mirrored on its own, so a dest wider than 1408
                // repeats the mirrored band instead of reversing the whole run.
                batch.Draw(_trim, new Rectangle(dest.X + x, dest.Y, w, dest.Height),
                    new Rectangle(0, 0, w, _trim.Height),
                    tint ?? Color.White, 0f, Vector2.Zero,
                    flipped ? SpriteEffects.FlipHorizontally : SpriteEffects.None, 0f);
            }
        }
    }
}
