using System.Buffers.Binary;
using System.Text.Json;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

/// <summary>
/// Stair treads over the walking grid: flat rectangles in floor coordinates, each at one height.
/// The file is "STP1", an Int32 count, then per tread five little-endian Singles (min X, min Z,
/// max X, max Z, height).
/// </summary>
internal sealed class IndependentPalaceStepSurface
{
    /// <summary>Screen pixels per unit of height, as in the walking surface's projection.</summary>
    private const double PixelsPerHeight = 39.191837310791016;
    private const double K = PixelsPerHeight / 32.0;
    private readonly record struct Tread(float MinX, float MinZ, float MaxX, float MaxZ, float Height);
    private readonly Tread[] _treads;

    public float MinHeight { get; }
    public float MaxHeight { get; }

    private IndependentPalaceStepSurface(Tread[] treads)
    {
        _treads = treads;
        MinHeight = treads.Min(t => t.Height);
        MaxHeight = treads.Max(t => t.Height);
    }

    /// <summary>
    /// Reads the optional "steps" entry of the scene manifest through <paramref name="read"/>
    /// (path, sha256, byte limit); null when the scene has no steps.
    /// </summary>
    public static IndependentPalaceStepSurface? Load(JsonElement scene, Func<string, string, int, byte[]> read)
    {
        if (!scene.TryGetProperty("steps", out var steps) || steps.ValueKind == JsonValueKind.Null) return null;
        string path = steps.GetProperty("path").GetString() ?? "";
        string hash = steps.GetProperty("sha256").GetString() ?? "";
        if (path != "steps.bin") throw new InvalidDataException("Unexpected measured step surface path.");
        return Parse(read(path, hash, 4 * 1024 * 1024));
    }

    /// <summary>Parses the tread list; at least one tread, finite, non-inverted, heights within ±100.</summary>
    public static IndependentPalaceStepSurface Parse(byte[] bytes)
    {
        if (bytes.Length < 8 || !bytes.AsSpan(0, 4).SequenceEqual("STP1"u8))
            throw new InvalidDataException("Invalid step surface header");
        int count = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4));
        if (count is < 1 or > 65536 || bytes.Length != 8L + count * 20L)
            throw new InvalidDataException("Invalid step surface size");
        var treads = new Tread[count];
        for (int i = 0; i < count; i++)
        {
            var span = bytes.AsSpan(8 + i * 20);
            var t = new Tread(BinaryPrimitives.ReadSingleLittleEndian(span), BinaryPrimitives.ReadSingleLittleEndian(span[4..]),
                BinaryPrimitives.ReadSingleLittleEndian(span[8..]), BinaryPrimitives.ReadSingleLittleEndian(span[12..]),
                BinaryPrimitives.ReadSingleLittleEndian(span[16..]));
            if (!float.IsFinite(t.MinX + t.MinZ + t.MaxX + t.MaxZ + t.Height) || t.MinX > t.MaxX || t.MinZ > t.MaxZ ||
                t.Height is < -100f or > 100f)
                throw new InvalidDataException("Invalid step tread");
            treads[i] = t;
        }
        return new IndependentPalaceStepSurface(treads);
    }

    /// <summary>The highest tread over floor point (x, z).</summary>
    public bool TryHeight(double x, double z, out float height)
    {
        height = float.NegativeInfinity;
        foreach (var t in _treads)
            if (x >= t.MinX && x <= t.MaxX && z >= t.MinZ && z <= t.MaxZ && t.Height > height) height = t.Height;
        if (float.IsNegativeInfinity(height)) { height = 0; return false; }
        return true;
    }

    /// <summary>
    /// The highest tread height the screen pixel's ray meets: at height t the ray stands over floor
    /// point (x0 + k·t, z0 + k·t).
    /// </summary>
    public bool TryRayHeight(Vector2 pixel, out double height)
    {
        double x0 = pixel.X / 64.0 + pixel.Y / 32.0, z0 = pixel.Y / 32.0 - pixel.X / 64.0;
        height = double.NegativeInfinity;
        foreach (var t in _treads)
        {
            double x = x0 + K * t.Height, z = z0 + K * t.Height;
            if (x >= t.MinX && x <= t.MaxX && z >= t.MinZ && z <= t.MaxZ && t.Height > height) height = t.Height;
        }
        if (double.IsNegativeInfinity(height)) { height = 0; return false; }
        return true;
    }

    /// <summary>The floor pixel under the screen pixel where its ray meets the highest tread.</summary>
    public bool TryQuantizedRayPoint(Vector2 pixel, out Vector2 point)
    {
        point = default;
        if (!TryRayHeight(pixel, out double height)) return false;
        point = new Vector2(pixel.X, (float)(pixel.Y + height * PixelsPerHeight));
        return true;
    }
}
