/*
 * Checks that a byte array is a single-surface BC3 DDS with power-of-two sides no larger than 2048
 * and a complete mip chain, records each mip level's byte size, then copies those levels unchanged
 * into a Dxt5 texture. Inspect must run first on the same bytes, because Upload takes every offset
 * and size from the Layout it returns.
 */
using System.Buffers.Binary;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

/// <summary>Strict direct model DDS loader. It does not stretch PNG probes, pad textures, or regenerate mips.</summary>
internal static class IndependentPalaceDdsTexture
{
    internal sealed record Layout(int Width, int Height, int[] MipBytes)
    {
        /// <summary>
        /// Summed as long so the total cannot overflow int before it is compared with the file
        /// length.
        /// </summary>
        public long Bytes => MipBytes.Sum(static b => (long)b);
    }

    /// <summary>Strictly bounds and parses a direct BC3 DDS mip chain.</summary>
    internal static Layout Inspect(byte[] bytes)
    {
        if (bytes.Length < 128) throw new InvalidDataException("Truncated model DDS header");
        int I(int offset) => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset, 4));
        int width = I(16), height = I(12), mips = I(28);
        if (I(0) != 0x20534444 || I(4) != 124 || I(76) != 32 || (I(80) & 0x4) == 0 ||
            I(84) != 0x35545844 || I(112) != 0 || I(24) > 1 ||
            width is < 1 or > 2048 || height is < 1 or > 2048 ||
            (width & (width - 1)) != 0 || (height & (height - 1)) != 0)
            throw new InvalidDataException("Model textures must be bounded 2D BC3 DDS images");
        // Exact for powers of two: a 256x64 image gives 1 + 8 = 9 levels, down to 1x1.
        int expectedMips = 1 + (int)Math.Log2(Math.Max(width, height));
        if (mips != expectedMips) throw new InvalidDataException("Model DDS must include the complete mip chain");
        var sizes = new int[mips];
        for (int i = 0; i < mips; i++)
            sizes[i] = Math.Max(1, ((width >> i) + 3) / 4) * Math.Max(1, ((height >> i) + 3) / 4) * 16;
        var layout = new Layout(width, height, sizes);
        // The 128-byte header plus the mip sizes must equal the file length exactly, so trailing
        // data is rejected as well as truncation.
        if (bytes.Length != 128L + layout.Bytes)
            throw new InvalidDataException("Truncated or excessive model DDS mip payload");
        return layout;
    }

    /// <summary>Uploads each body mip directly. No Texture2D.FromStream or PNG fallback is involved.</summary>
    internal static Microsoft.Xna.Framework.Graphics.Texture2D Upload(
        Microsoft.Xna.Framework.Graphics.GraphicsDevice device, byte[] bytes, Layout layout)
    {
        var texture = new Microsoft.Xna.Framework.Graphics.Texture2D(
            device, layout.Width, layout.Height, true,
            Microsoft.Xna.Framework.Graphics.SurfaceFormat.Dxt5);
        try
        {
            int offset = 128;
            for (int m = 0; m < layout.MipBytes.Length; m++)
            {
                int size = layout.MipBytes[m];
                texture.SetData(m, null, bytes, offset, size);
                offset += size;
            }
            return texture;
        }
        catch
        {
            // Frees the partly filled texture on any failure. On success the caller owns it.
            texture.Dispose();
            throw;
        }
    }
}
