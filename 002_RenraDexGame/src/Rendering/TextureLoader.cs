/*
 * Turns image bytes into GPU textures, either in one call on the render thread (Load, LoadTexture,
 * LoadTextureFromContent) or in two steps where Prepare* methods decode to a PreparedTextureData
 * on any thread and FinalizeTexture later uploads it. Every path goes through Decode, which reads
 * DDS headers itself and sends everything else to ImageSharp; DXT blocks are kept compressed
 * unless RGBA bytes are needed for premultiplying, preserved pixel data or an icon. A static weak
 * table records which textures already hold premultiplied colour, so EnsurePremultiplied returns
 * those unchanged instead of darkening them a second time.
 */
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Game.Content;
using SixLabors.ImageSharp.PixelFormats;
using Color = Microsoft.Xna.Framework.Color;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Decodes DDS (DXT1/3/5, 24/32-bit), PNG, JPEG, BMP and TGA into textures, either at once on
/// the render thread or in two steps: Prepare* decodes on any thread, FinalizeTexture uploads.
/// Textures it premultiplied are remembered, so EnsurePremultiplied never applies it twice.
/// </summary>
public class TextureLoader
{
    /// <summary>
    /// Keyed weakly: an entry does not keep its texture alive and vanishes once the texture is
    /// collected. AddOrUpdate is used everywhere because Add throws when the same texture is
    /// recorded twice.
    /// </summary>
    private static readonly ConditionalWeakTable<Texture2D, object> Premultiplied = new();
    private readonly GraphicsDevice _device;

    /// <summary>Message of the last failed load.</summary>
    public string? LastError { get; private set; }

    public TextureLoader(GraphicsDevice device) => _device = device;

    /// <summary>Loads a premultiplied texture from a file, then from the content store.</summary>
    public Texture2D? Load(string path) => LoadTexture(path, true) ?? LoadTextureFromContent(path, true);

    /// <summary>Loads a texture file; null when missing or undecodable (LastError says why).</summary>
    public Texture2D? LoadTexture(string path, bool premultiplyAlpha = false, bool mipmap = false, bool preservePixelData = false)
    {
        // A missing file sets LastError and returns null, so Load can fall back to the content
        // store.
        if (!ContentFile.Exists(path)) { LastError = "File not found: " + path; return null; }
        return Create(ContentFile.ReadAllBytes(path), path, premultiplyAlpha, preservePixelData);
    }

    /// <summary>Loads a texture from the content store by its relative path.</summary>
    public Texture2D? LoadTextureFromContent(string relativePath, bool premultiplyAlpha = false, bool mipmap = false, bool preservePixelData = false)
    {
        // When the content manager is not initialized, this is treated like a missing entry and
        // returns null.
        byte[]? bytes = GameContentManager.IsInitialized ? GameContentManager.ReadFile(relativePath) : null;
        if (bytes == null) { LastError = "Not in content: " + relativePath; return null; }
        return Create(bytes, relativePath, premultiplyAlpha, preservePixelData);
    }

    /// <summary>Loads a texture file with premultiplied alpha.</summary>
    public Texture2D? LoadTexturePremultiplied(string path) => LoadTexture(path, true);

    /// <summary>
    /// Shared tail of the file and content loaders. Compressed blocks are kept only when neither
    /// premultiplying nor preserved pixel data is asked for, since PremultiplyBytes needs plain
    /// RGBA bytes.
    /// </summary>
    private Texture2D? Create(byte[] bytes, string path, bool premultiply, bool preservePixelData)
    {
        try
        {
            var data = Decode(bytes, path, keepCompressed: !premultiply && !preservePixelData);
            if (premultiply) PremultiplyBytes(data.Data);
            var texture = FinalizeTexture(data);
            // Recorded after upload so a later EnsurePremultiplied on this texture returns it
            // untouched.
            if (premultiply) Premultiplied.AddOrUpdate(texture, true);
            return texture;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LastError = $"Failed to decode '{path}': {ex.Message}";
            LogFile.Write("[TextureLoader] " + LastError);
            return null;
        }
    }

    /// <summary>
    /// Returns a premultiplied version: RGBA textures are changed in place, block-compressed ones
    /// are expanded into a new RGBA texture (the source is disposed when disposeSource is set).
    /// </summary>
    public Texture2D? EnsurePremultiplied(Texture2D? texture, bool disposeSource = false)
    {
        // Null and already recorded textures come back as they are, which keeps repeated calls
        // from multiplying alpha in again.
        if (texture == null || Premultiplied.TryGetValue(texture, out _)) return texture;
        Texture2D result = texture;
        if (texture.Format == SurfaceFormat.Color) PremultiplyAlpha(texture);
        else if (texture.Format is SurfaceFormat.Dxt1 or SurfaceFormat.Dxt3 or SurfaceFormat.Dxt5)
        {
            // Each 4x4 block is 8 bytes in DXT1 and 16 in DXT3/5; a 10x6 DXT1 texture reads 3 x 2
            // x 8 = 48 bytes.
            int blockBytes = texture.Format == SurfaceFormat.Dxt1 ? 8 : 16;
            var blocks = new byte[((texture.Width + 3) / 4) * ((texture.Height + 3) / 4) * blockBytes];
            texture.GetData(blocks);
            var rgba = DecompressDxt(blocks, texture.Width, texture.Height, texture.Format);
            PremultiplyBytes(rgba);
            // Block formats cannot be premultiplied in place, so a new uncompressed texture
            // replaces them; the caller then owns both unless disposeSource is set.
            result = new Texture2D(_device, texture.Width, texture.Height, false, SurfaceFormat.Color);
            result.SetData(rgba);
            if (disposeSource) texture.Dispose();
        }
        else return texture;
        Premultiplied.AddOrUpdate(result, true);
        return result;
    }

    /// <summary>Premultiplies an RGBA8888 texture in place; other formats are left alone.</summary>
    public static void PremultiplyAlpha(Texture2D texture)
    {
        // Only RGBA8888 is touched; callers of compressed textures go through EnsurePremultiplied.
        if (texture.Format != SurfaceFormat.Color) return;
        var pixels = new byte[texture.Width * texture.Height * 4];
        texture.GetData(pixels);
        PremultiplyBytes(pixels);
        texture.SetData(pixels);
        Premultiplied.AddOrUpdate(texture, true);
    }

    /// <summary>
    /// Scales R, G and B by alpha/255 with rounding; e.g. red 200 at alpha 128 gives (200 x 128 +
    /// 127) / 255 = 100. Fully opaque pixels are skipped because they would not change, and
    /// trailing bytes short of a whole pixel are ignored.
    /// </summary>
    private static void PremultiplyBytes(byte[] rgba)
    {
        for (int i = 0; i + 3 < rgba.Length; i += 4)
        {
            int a = rgba[i + 3];
            if (a == 255) continue;
            rgba[i] = (byte)((rgba[i] * a + 127) / 255);
            rgba[i + 1] = (byte)((rgba[i + 1] * a + 127) / 255);
            rgba[i + 2] = (byte)((rgba[i + 2] * a + 127) / 255);
        }
    }

    /// <summary>Reads and decodes a texture file off the render thread, keeping DXT blocks as they are.</summary>
    public PreparedTextureData? PrepareTextureCpuOnly(string path)
    {
        // Rooted paths skip the content store; relative ones try it first and fall back to a loose
        // file of the same path.
        byte[]? bytes = GameContentManager.IsInitialized && !Path.IsPathRooted(path) ? GameContentManager.ReadFile(path) : null;
        if (bytes == null && ContentFile.Exists(path)) bytes = ContentFile.ReadAllBytes(path);
        // Null when neither source has the file; otherwise any decode error handling is left to
        // PrepareEffectTexture.
        return bytes == null ? null : PrepareEffectTexture(bytes, path);
    }

    /// <summary>Decodes texture bytes, keeping DXT blocks as they are; null when the bytes are not an image.</summary>
    public PreparedTextureData? PrepareEffectTexture(byte[] bytes, string path)
    {
        // Only image-format errors are caught and turned into null; other exceptions reach the
        // caller, and no log line is written here.
        try { return Decode(bytes, path, keepCompressed: true); }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or SixLabors.ImageSharp.UnknownImageFormatException or SixLabors.ImageSharp.InvalidImageContentException)
        {
            LastError = $"Failed to decode '{path}': {ex.Message}";
            return null;
        }
    }

    /// <summary>Decodes an icon into premultiplied RGBA, with its corners cut round when asked.</summary>
    public PreparedTextureData? PrepareUiIcon(byte[] bytes, string path, bool rounded)
    {
        // Always decoded to RGBA because the corner cut and premultiply below write alpha bytes
        // directly; decode errors are not caught here.
        var data = Decode(bytes, path, keepCompressed: false);
        if (rounded)
        {
            // Corner radius is a sixth of the shorter side; a 48x48 icon gets radius 8.
            float radius = Math.Min(data.Width, data.Height) / 6f;
            for (int y = 0; y < data.Height; y++)
                for (int x = 0; x < data.Width; x++)
                {
                    // dx and dy are how far the pixel centre lies past the inner corner square.
                    // For pixel (0,0) at radius 8 both are 7.5, 112.5 > 64 so it is cleared; pixel
                    // (5,5) gives 2.5 each, 12.5 < 64, so it stays.
                    float dx = Math.Max(0, Math.Max(radius - x - 0.5f, x + 0.5f - (data.Width - radius)));
                    float dy = Math.Max(0, Math.Max(radius - y - 0.5f, y + 0.5f - (data.Height - radius)));
                    if (dx * dx + dy * dy > radius * radius) data.Data[(y * data.Width + x) * 4 + 3] = 0;
                }
        }
        // Runs after the cut, so cleared pixels also get black colour.
        PremultiplyBytes(data.Data);
        return data;
    }

    /// <summary>Uploads prepared pixels into a new texture; must run on the render thread.</summary>
    public Texture2D FinalizeTexture(PreparedTextureData prepared)
        => TextureUploadGuard.CreateAndPopulate(
            () => new Texture2D(_device, prepared.Width, prepared.Height, false, prepared.Format),
            texture => texture.SetData(prepared.Data));

    /// <summary>True when every pixel of the prepared texture has full alpha.</summary>
    public static bool EffectTextureIsFullyOpaque(PreparedTextureData prepared)
    {
        // DXT data is expanded to test its alpha; any format other than DXT or RGBA gives an empty
        // array and counts as opaque.
        byte[] rgba = prepared.Format is SurfaceFormat.Dxt1 or SurfaceFormat.Dxt3 or SurfaceFormat.Dxt5
            ? DecompressDxt(prepared.Data, prepared.Width, prepared.Height, prepared.Format)
            : prepared.Format == SurfaceFormat.Color ? prepared.Data : Array.Empty<byte>();
        if (rgba.Length == 0) return true;
        for (int i = 3; i < rgba.Length; i += 4)
            if (rgba[i] != 255) return false;
        return true;
    }

    /// <summary>Makes a two-colour checkerboard, used where a texture is missing.</summary>
    public Texture2D CreateCheckerboardTexture(int width, int height, Color a, Color b, int cellSize)
    {
        // cellSize must be positive (zero divides by zero below). With cellSize 8, pixel (9,3) has
        // 9/8 + 3/8 = 1, odd, so it gets colour b.
        var pixels = new Color[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                pixels[y * width + x] = ((x / cellSize) + (y / cellSize)) % 2 == 0 ? a : b;
        var texture = new Texture2D(_device, width, height);
        texture.SetData(pixels);
        return texture;
    }

    /// <summary>DDS by its magic, everything else through ImageSharp (PNG, JPEG, BMP, TGA, GIF).</summary>
    internal static PreparedTextureData Decode(byte[] bytes, string path, bool keepCompressed)
    {
        var prepared = new PreparedTextureData { Extension = Path.GetExtension(path).ToLowerInvariant() };
        // Requires a whole 128-byte header (4-byte magic plus 124-byte header) before the DDS
        // check, so shorter data goes to ImageSharp.
        if (bytes.Length >= 128 && BitConverter.ToUInt32(bytes, 0) == 0x20534444) // "DDS "
        {
            DecodeDds(bytes, prepared);
            // Uncompressed DDS is already RGBA here; only block formats need expanding when the
            // caller wants raw pixels.
            if (!keepCompressed && prepared.Format != SurfaceFormat.Color)
            {
                prepared.Data = DecompressDxt(prepared.Data, prepared.Width, prepared.Height, prepared.Format);
                prepared.Format = SurfaceFormat.Color;
            }
            return prepared;
        }
        // ImageSharp detects the format from the bytes and throws for data it cannot read, which
        // the callers' catch blocks handle.
        using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(bytes);
        prepared.Width = image.Width;
        prepared.Height = image.Height;
        prepared.Format = SurfaceFormat.Color;
        prepared.Data = new byte[image.Width * image.Height * 4];
        image.CopyPixelDataTo(prepared.Data);
        return prepared;
    }

    private static void DecodeDds(byte[] bytes, PreparedTextureData prepared)
    {
        // Fixed DDS header offsets: height at 12, width at 16, pixel-format flags at 80,
        // four-character code at 84, bit count at 88 and red mask at 92; pixel data starts after
        // the 128 header bytes.
        int height = BitConverter.ToInt32(bytes, 12), width = BitConverter.ToInt32(bytes, 16);
        uint pfFlags = BitConverter.ToUInt32(bytes, 80);
        string fourCc = System.Text.Encoding.ASCII.GetString(bytes, 84, 4);
        int bits = BitConverter.ToInt32(bytes, 88);
        uint rMask = BitConverter.ToUInt32(bytes, 92);
        const int offset = 128;
        prepared.Width = width;
        prepared.Height = height;
        // With flag bit 0x4 set, the pixel data is block-compressed and named by the
        // four-character code; only DXT1, DXT3 and DXT5 are accepted.
        if ((pfFlags & 0x4) != 0)
        {
            prepared.Format = fourCc switch
            {
                "DXT1" => SurfaceFormat.Dxt1,
                "DXT3" => SurfaceFormat.Dxt3,
                "DXT5" => SurfaceFormat.Dxt5,
                _ => throw new NotSupportedException("DDS format " + fourCc),
            };
            // The block data is copied out as-is, so it can be uploaded compressed; data past the
            // first level is not copied.
            int size = ((width + 3) / 4) * ((height + 3) / 4) * (prepared.Format == SurfaceFormat.Dxt1 ? 8 : 16);
            if (bytes.Length < offset + size) throw new InvalidDataException("DDS data is truncated.");
            prepared.Data = bytes.AsSpan(offset, size).ToArray();
            return;
        }
        // Otherwise only 24- and 32-bit uncompressed pixels are read.
        int bpp = bits / 8;
        if (bpp is not (3 or 4)) throw new NotSupportedException($"DDS with {bits} bits per pixel");
        if (bytes.Length < offset + width * height * bpp) throw new InvalidDataException("DDS data is truncated.");
        // A red mask of 0x00FF0000 puts red in the third byte of each little-endian pixel (BGR
        // order), so bytes 0 and 2 swap on the way to RGBA.
        bool bgr = rMask == 0x00FF0000;
        // Alpha is kept only for 32-bit pixels with flag bit 0x1; everything else becomes opaque
        // 255.
        bool alpha = bpp == 4 && (pfFlags & 0x1) != 0;
        var rgba = new byte[width * height * 4];
        for (int i = 0; i < width * height; i++)
        {
            int s = offset + i * bpp;
            rgba[i * 4] = bytes[s + (bgr ? 2 : 0)];
            rgba[i * 4 + 1] = bytes[s + 1];
            rgba[i * 4 + 2] = bytes[s + (bgr ? 0 : 2)];
            rgba[i * 4 + 3] = alpha ? bytes[s + 3] : (byte)255;
        }
        prepared.Format = SurfaceFormat.Color;
        prepared.Data = rgba;
    }

    /// <summary>Expands DXT1/3/5 blocks into RGBA8888.</summary>
    internal static byte[] DecompressDxt(byte[] blocks, int width, int height, SurfaceFormat format)
    {
        var rgba = new byte[width * height * 4];
        int blockBytes = format == SurfaceFormat.Dxt1 ? 8 : 16;
        int bw = (width + 3) / 4, bh = (height + 3) / 4;
        // Palette of four RGBA colours (16 bytes) and an eight-entry alpha table, reused across
        // blocks to avoid per-block allocation.
        Span<byte> colors = stackalloc byte[16];
        Span<byte> alphas = stackalloc byte[8];
        for (int by = 0; by < bh; by++)
            for (int bx = 0; bx < bw; bx++)
            {
                int b = (by * bw + bx) * blockBytes;
                // Stops when the block data runs out; pixels not yet reached stay zero.
                if (b + blockBytes > blocks.Length) return rgba;
                // DXT3 and DXT5 keep 8 alpha bytes ahead of the colour block.
                int c = format == SurfaceFormat.Dxt1 ? b : b + 8;
                ushort c0 = BitConverter.ToUInt16(blocks, c), c1 = BitConverter.ToUInt16(blocks, c + 2);
                Rgb565(c0, colors[..4]);
                Rgb565(c1, colors.Slice(4, 4));
                // DXT3/5 always use four colours; DXT1 does so only when c0 > c1, otherwise entry
                // 2 is the average and entry 3 is transparent black.
                bool fourColor = format != SurfaceFormat.Dxt1 || c0 > c1;
                for (int k = 0; k < 3; k++)
                {
                    // Four-colour mode blends at thirds, e.g. channels 0 and 255 give 85 and 170;
                    // three-colour mode gives the midpoint 127.
                    colors[8 + k] = (byte)(fourColor ? (2 * colors[k] + colors[4 + k]) / 3 : (colors[k] + colors[4 + k]) / 2);
                    colors[12 + k] = (byte)(fourColor ? (colors[k] + 2 * colors[4 + k]) / 3 : 0);
                }
                colors[11] = 255;
                colors[15] = (byte)(fourColor ? 255 : 0);
                uint indices = BitConverter.ToUInt32(blocks, c + 4);
                if (format == SurfaceFormat.Dxt5)
                {
                    alphas[0] = blocks[b];
                    alphas[1] = blocks[b + 1];
                    // With a0 > a1, six more steps interpolate in sevenths; otherwise four steps
                    // in fifths and then fixed 0 and 255.
                    for (int k = 2; k < 8; k++)
                        alphas[k] = alphas[0] > alphas[1]
                            ? (byte)(((8 - k) * alphas[0] + (k - 1) * alphas[1]) / 7)
                            : k < 6 ? (byte)(((6 - k) * alphas[0] + (k - 1) * alphas[1]) / 5) : (byte)(k == 6 ? 0 : 255);
                }
                // DXT5 drops the two endpoint bytes to leave 48 bits of 3-bit indices; DXT3 uses
                // all 64 bits as 4-bit alpha values.
                ulong alphaBits = format == SurfaceFormat.Dxt5 ? BitConverter.ToUInt64(blocks, b) >> 16
                    : format == SurfaceFormat.Dxt3 ? BitConverter.ToUInt64(blocks, b) : 0;
                for (int p = 0; p < 16; p++)
                {
                    int x = bx * 4 + (p & 3), y = by * 4 + (p >> 2);
                    // Edge blocks of textures whose size is not a multiple of 4 cover pixels
                    // outside the image, which are skipped.
                    if (x >= width || y >= height) continue;
                    int ci = (int)((indices >> (2 * p)) & 3) * 4;
                    int o = (y * width + x) * 4;
                    rgba[o] = colors[ci];
                    rgba[o + 1] = colors[ci + 1];
                    rgba[o + 2] = colors[ci + 2];
                    rgba[o + 3] = format switch
                    {
                        SurfaceFormat.Dxt3 => (byte)(((alphaBits >> (4 * p)) & 0xF) * 17),
                        SurfaceFormat.Dxt5 => alphas[(int)((alphaBits >> (3 * p)) & 7)],
                        _ => colors[ci + 3],
                    };
                }
            }
        return rgba;
    }

    /// <summary>
    /// Scales 5- and 6-bit fields to 0-255; red field 31 gives 255, 16 gives 131.
    /// </summary>
    private static void Rgb565(ushort c, Span<byte> rgba)
    {
        rgba[0] = (byte)(((c >> 11) & 31) * 255 / 31);
        rgba[1] = (byte)(((c >> 5) & 63) * 255 / 63);
        rgba[2] = (byte)((c & 31) * 255 / 31);
        rgba[3] = 255;
    }
}
