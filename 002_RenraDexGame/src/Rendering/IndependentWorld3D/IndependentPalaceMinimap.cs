/*
 * Reads a JSON registration that gives a minimap image's pixel size, its world-space bounds and
 * SHA-256 digests of the scene, navigation and image data it was made from, and rejects it if any
 * value is out of range. Verify then checks real byte arrays against those digests and checks that
 * the PNG header's width and height match the registration. ToPixel and ToEntity are inverse
 * linear maps between world coordinates and image pixels, based on the bounds and size.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace RenraDex.Game.Rendering.IndependentWorld3D;
internal sealed class IndependentPalaceMinimap
{
    public int Width { get; private init; }
    public int Height { get; private init; }
    public float MinX { get; private init; }
    public float MaxX { get; private init; }
    public float MinY { get; private init; }
    public float MaxY { get; private init; }
    private string SceneSha256 { get; init; } = "";
    private string NavigationSha256 { get; init; } = "";
    private string ImageSha256 { get; init; } = "";
    /// <summary>
    /// Reads the registration: pixel size, world bounds and the lowercase SHA-256 of the scene,
    /// navigation and image files it was captured from.
    /// </summary>
    public static IndependentPalaceMinimap Parse(byte[] json)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            var map = new IndependentPalaceMinimap
            {
                Width = root.GetProperty("width").GetInt32(), Height = root.GetProperty("height").GetInt32(),
                MinX = root.GetProperty("minX").GetSingle(), MaxX = root.GetProperty("maxX").GetSingle(),
                MinY = root.GetProperty("minY").GetSingle(), MaxY = root.GetProperty("maxY").GetSingle(),
                SceneSha256 = root.GetProperty("sceneSha256").GetString() ?? "",
                NavigationSha256 = root.GetProperty("navigationSha256").GetString() ?? "",
                ImageSha256 = root.GetProperty("imageSha256").GetString() ?? ""
            };
            // Adding the four bounds gives a finite sum only when each one is finite, because NaN
            // and infinity carry through the sum. Very large finite bounds whose sum overflows are
            // also rejected.
            if (map.Width is < 1 or > 8192 || map.Height is < 1 or > 8192 || !float.IsFinite(map.MinX + map.MaxX + map.MinY + map.MaxY)
                || map.MaxX <= map.MinX || map.MaxY <= map.MinY || !HashValid(map.SceneSha256) || !HashValid(map.NavigationSha256) || !HashValid(map.ImageSha256))
                throw new InvalidDataException("Invalid independent minimap registration.");
            return map;
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException("Malformed independent minimap registration.", exception);
        }
    }
    public void Verify(byte[] scene, byte[] navigation, byte[] image)
    {
        // Size limits come first, so the short-circuit skips hashing oversized input. Digests are
        // compared as lowercase hex, which is the format HashValid requires.
        if(scene.Length > 4194304 || navigation.Length > 4194304 || image.Length > 2097152 || Hash(scene)!=SceneSha256 || Hash(navigation)!=NavigationSha256 || Hash(image)!=ImageSha256)
            throw new InvalidDataException("Independent minimap does not match the current scene, navigation or image.");
        ReadOnlySpan<byte> png=[137,80,78,71,13,10,26,10];
        // 33 bytes is the 8-byte signature plus the first chunk: a 4-byte length of 13, the IHDR
        // type, 13 data bytes and a 4-byte CRC. Width and height are big-endian at offsets 16 and
        // 20.
        if(image.Length<33 || !image.AsSpan(0,8).SequenceEqual(png) || BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(8))!=13 || !image.AsSpan(12,4).SequenceEqual("IHDR"u8) || BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(16))!=Width || BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(20))!=Height)
            throw new InvalidDataException("Independent minimap PNG dimensions differ from its registration.");
    }
    /// <summary>
    /// There is no clamping. Example: MinX=-10, MaxX=10, Width=200 maps x=0 to (0+10)*200/20=100.
    /// ToEntity maps 100 back to -10+100*20/200=0.
    /// </summary>
    public (float X, float Y) ToPixel(float x, float y)=>((x-MinX)*Width/(MaxX-MinX),(y-MinY)*Height/(MaxY-MinY));
    public (float X, float Y) ToEntity(float x, float y)=>(MinX+x*(MaxX-MinX)/Width,MinY+y*(MaxY-MinY)/Height);
    /// <summary>
    /// Accepts exactly 64 lowercase hex digits, the same format that Hash produces.
    /// </summary>
    private static bool HashValid(string s)=>s.Length==64 && s.All(c=>c is >='0' and <='9' or >='a' and <='f');
    private static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
