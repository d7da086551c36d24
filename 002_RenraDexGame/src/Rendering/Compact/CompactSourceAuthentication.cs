/*
 * Ties each loaded mesh to a receipt for the source file it was parsed from, then checks those
 * receipts against the file list a compact graph declares. Record has to run before Verify for the
 * check to take effect. The table is keyed weakly by mesh, so its entries do not keep meshes
 * alive.
 */
namespace RenraDex.Game.Rendering.Compact;

using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using RenraDex.Game.Rendering;

// Runtime binding between a parsed compact dependency view and the exact runtime bytes parsed as its
// primitive sources.  These receipts identify the emitted source path/size/SHA-256.
internal static class CompactSourceAuthentication
{
    private sealed record Receipt(string Path, long Bytes, string Sha256);

    private static readonly ConditionalWeakTable<LoadedMesh, Receipt> Sources = new();

    internal static void Record(LoadedModel model, string path, long bytes, string sha256)
    {
        var receipt = new Receipt(Path.GetFullPath(path), bytes, sha256);
        // All meshes of a model share one receipt; Add throws if a mesh already has one.
        foreach (var mesh in model.Meshes) Sources.Add(mesh, receipt);
    }

    internal static void Verify(LoadedModel model, JsonElement graph, string baseDirectory)
    {
        // Verification is skipped when the graph lists no source files or no mesh of this model
        // was recorded.
        if (!graph.TryGetProperty("sourceFiles", out var files) || !model.Meshes.Any(mesh => Sources.TryGetValue(mesh, out _))) return;
        // Duplicate paths in sourceFiles make ToDictionary throw.
        var emitted = files.EnumerateArray().ToDictionary(
            x => x.GetProperty("path").GetString()!,
            x => new Receipt(CompactContentReader.Resolve(baseDirectory, x.GetProperty("path").GetString()!), x.GetProperty("bytes").GetInt64(), x.GetProperty("sha256").GetString()!),
            StringComparer.Ordinal);
        foreach (var item in graph.GetProperty("meshes").EnumerateArray())
        {
            int meshIndex = item.GetProperty("meshIndex").GetInt32();
            string source = item.GetProperty("sourceGeometry").GetString()!;
            // Each graph mesh must name a listed source and must match its recorded byte size
            // exactly, and its full path and hex hash ignoring case.
            if ((uint)meshIndex >= model.Meshes.Count || !emitted.TryGetValue(source, out var expected) || !Sources.TryGetValue(model.Meshes[meshIndex], out var actual)
                || actual.Bytes != expected.Bytes || !actual.Path.Equals(expected.Path, StringComparison.OrdinalIgnoreCase)
                || !actual.Sha256.Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Parsed compact source bytes differ from the authenticated source receipt.");
        }
    }
}
