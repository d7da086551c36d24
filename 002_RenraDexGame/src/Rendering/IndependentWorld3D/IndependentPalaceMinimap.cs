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
    public void Verify(byte[] scene, byte[] navigation, byte[] image)
    {
        // Size caps run before hashing so oversized input is rejected without hashing it; any byte
        // difference in the three files changes its hash and fails.
        if(scene.Length > 4194304 || navigation.Length > 4194304 || image.Length > 2097152 || Hash(scene)!=SceneSha256 || Hash(navigation)!=NavigationSha256 || Hash(image)!=ImageSha256)
            throw new InvalidDataException("Independent minimap does not match the current scene, navigation or image.");
        ReadOnlySpan<byte> png=[137,80,78,71,13,10,26,10];
        // A PNG starts with the 8-byte signature, then the IHDR chunk: 4-byte length 13, the
        // "IHDR" tag, then big-endian width at offset 16 and height at 20. 33 bytes covers
        // signature plus the whole IHDR chunk with its CRC.
        if(image.Length<33 || !image.AsSpan(0,8).SequenceEqual(png) || BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(8))!=13 || !image.AsSpan(12,4).SequenceEqual("IHDR"u8) || BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(16))!=Width || BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(20))!=Height)
            throw new InvalidDataException("Independent minimap PNG dimensions differ from its registration.");
    }
    /// <summary>
    /// Linear map from world bounds to pixels; with MinX 0, MaxX 200, Width 100, x 50 gives pixel
    /// 25. Equal bounds divide by zero.
    /// </summary>
    public (float X, float Y) ToPixel(float x, float y)=>((x-MinX)*Width/(MaxX-MinX),(y-MinY)*Height/(MaxY-MinY));
    /// <summary>
    /// Inverse of ToPixel: pixel 25 maps back to world 50 with the same bounds.
    /// </summary>
    public (float X, float Y) ToEntity(float x, float y)=>(MinX+x*(MaxX-MinX)/Width,MinY+y*(MaxY-MinY)/Height);
    private static bool HashValid(string s)=>s.Length==64 && s.All(c=>c is >='0' and <='9' or >='a' and <='f');
    /// <summary>
    /// Lowercase hex, so the stored hashes must be lowercase to compare equal.
    /// </summary>
    private static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
