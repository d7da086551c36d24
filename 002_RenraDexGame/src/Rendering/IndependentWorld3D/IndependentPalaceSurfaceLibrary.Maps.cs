/*
 * Reads the surface library. Parse turns the JSON definition into checked profiles, and PrepareMap
 * later reads and decodes one texture map on a worker. Maps are addressed by a flat index, four
 * per profile in MapNames order, so profile p's maps are indices 4p to 4p+3. JSON shape and type
 * errors in Parse come out as InvalidDataException, the same type as its own range checks.
 */
using System.Text.Json;
using Microsoft.Xna.Framework;
using RenraDex.Core.Content;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

internal sealed partial class IndependentPalaceSurfaceLibrary
{
    /// <summary>
    /// This order fixes each map's slot in PrepareMap: color 0, normal 1, arm 2, height 3.
    /// </summary>
    private static readonly string[] MapNames = ["color", "normal", "arm", "height"];

    /// <summary>
    /// Parses the surface definition: a "profiles" array, each with id, names, spanMetres,
    /// heightMetres, normalScale, roughnessScale, aoStrength, tint [r,g,b], optional
    /// stochasticTiling, and four maps (color, normal, arm, height) as {path, sha256}.
    /// </summary>
    internal static Definition Parse(byte[] bytes)
    {
        try
        {
            // MaxDepth 16 limits nesting. The document is disposed on leaving the try, after all
            // values have been read out of it.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 });
            var profiles = new List<ProfileDefinition>();
            foreach (var profile in document.RootElement.GetProperty("profiles").EnumerateArray())
            {
                string id = profile.GetProperty("id").GetString() ?? "";
                // A null name becomes an empty string rather than failing.
                var names = profile.GetProperty("names").EnumerateArray().Select(n => n.GetString() ?? "").ToArray();
                var tint = profile.GetProperty("tint");
                var maps = profile.GetProperty("maps");
                // Select runs lazily inside ToArray, still within the try. A missing map makes
                // GetProperty throw KeyNotFoundException, which the catch below rewraps.
                var references = MapNames.Select(name =>
                {
                    var map = maps.GetProperty(name);
                    string path = map.GetProperty("path").GetString() ?? "";
                    string sha256 = map.GetProperty("sha256").GetString() ?? "";
                    // Each path is validated here, at parse time, before any map is read.
                    BoundedContentPath.ValidateRelative(path, false);
                    // A hash must be exactly 64 hex digits, the length of a SHA-256 in hex.
                    // Uri.IsHexDigit accepts either letter case.
                    if (sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))
                        throw new InvalidDataException("Invalid surface map identity: " + path);
                    return new IndependentPalaceMeasuredAssets.Reference(path, sha256);
                }).ToArray();
                // The id must be 1 to 64 characters and the tint exactly three numbers. These are
                // checked after the maps, so bad maps are reported first.
                if (id.Length is < 1 or > 64 || tint.GetArrayLength() != 3)
                    throw new InvalidDataException("Invalid surface profile: " + id);
                // Each scalar is read through Number with the bounds written beside it. Stochastic
                // tiling defaults to true when absent; a non-boolean value throws and is
                // rewrapped.
                profiles.Add(new ProfileDefinition(id, names,
                    Number(profile, "spanMetres", 0.01f, 100f), Number(profile, "heightMetres", 0f, 10f),
                    Number(profile, "normalScale", 0f, 8f), Number(profile, "roughnessScale", 0f, 8f),
                    Number(profile, "aoStrength", 0f, 4f),
                    new Vector3(tint[0].GetSingle(), tint[1].GetSingle(), tint[2].GetSingle()), references,
                    !profile.TryGetProperty("stochasticTiling", out var tiling) || tiling.GetBoolean()));
            }
            // This runs after the loop, so an empty array, or one with more than 64 profiles,
            // fails only after every entry has parsed.
            if (profiles.Count is < 1 or > 64) throw new InvalidDataException("Surface library profile count out of range.");
            return new Definition(profiles);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            // The original exception is kept as the inner exception.
            throw new InvalidDataException("Malformed surface library.", exception);
        }
    }

    /// <summary>
    /// Reads and decodes map <paramref name="index"/> (four per profile: colour in sRGB, then
    /// normal, ARM and height in linear space) on a worker, verified against its hash.
    /// </summary>
    internal static PreparedMap PrepareMap(IBoundedContentProvider provider, Definition source, int index, CancellationToken token)
    {
        // Checked before reading, so a load cancelled before this point reads no file.
        token.ThrowIfCancellationRequested();
        // For example, index 9 is profile 2 (9 / 4) and slot 1 (9 % 4), the normal map.
        var reference = source.Profiles[index / 4].Maps[index % 4];
        // A map file may be up to 64 MiB and must match its sha256.
        byte[] bytes = IndependentPalaceImportedAssetManifest.Verified(provider, reference.Path, reference.Sha256, 64 * 1024 * 1024, token);
        token.ThrowIfCancellationRequested();
        // Files ending in .dds, in any letter case, take the DDS path. Every other file is decoded
        // as an RGBA image.
        if (reference.Path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
            return new PreparedMap(index, IndependentPalacePreparedTexture.Dds(reference.Path, bytes));
        using var stream = new MemoryStream(bytes, false);
        // The flag is true only for slot 0, the colour map that the summary marks sRGB. The stream
        // is disposed once the decode returns.
        return new PreparedMap(index, IndependentPalacePreparedTexture.Rgba(null, stream, index % 4 == 0, token, 4096));
    }
}
