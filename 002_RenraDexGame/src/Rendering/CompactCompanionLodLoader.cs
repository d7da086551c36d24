/*
 * Builds a complete replacement LOD level 2 for a loaded model from a compiled graph package, and
 * publishes it only after every check passes. Install first checks that the model came from the
 * authenticated base directory and that nothing has been uploaded to the GPU yet. It then loads
 * the dependency, rehashes and parses the graph, and authenticates the source. For each dependency
 * record it evaluates new positions, normals and UVs, derives per-vertex anchors from the graph,
 * and creates a mesh. It then applies the material policy and decodes any owned texture into
 * pending pixels. Only then does it swap model.LodMeshes[2]; on failure it disposes the meshes
 * built so far and rethrows.
 */
using RenraDex.Core;
using RenraDex.Game.Rendering.Compact;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System.Security.Cryptography;
using System.Text.Json;
using Color = Microsoft.Xna.Framework.Color;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Installs runtime185 as ordinary independent LOD2 source meshes. The new
/// array is complete and atomic (never an incremental resident/shared append),
/// every replacement source primitive is replayed from the compiled graph, and
/// there are no proxy, fallback, casing, silhouette or two-profile authorities.
/// </summary>
public static class CompactCompanionLodLoader
{
    /// <summary>
    /// Summary returned to the caller; PendingRgbaBytes sums width*height*4 over decoded textures,
    /// and GraphSha256 is the dependency's declared graph hash.
    /// </summary>
    public sealed record Installation(
        int Character, int Meshes, int RenderVertices, int Triangles,
        int IndependentTextures, long PendingRgbaBytes, string GraphSha256);

    /// <summary>
    /// Every validation failure becomes an InvalidDataException, so the catch in Install handles it
    /// like any other error.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidDataException(message);
    }

    /// <summary>
    /// Produces lowercase hex, and callers compare it with ordinal ==, so declared hashes match
    /// only if they are also lowercase hex.
    /// </summary>
    private static string Hash(byte[] data) =>
        Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary> Private LoadedMesh writer is none in production; used only to avoid broadening mesh semantics. </summary>
    private static void Internal(LoadedMesh mesh, string property, object? value)
    {
        // The lookup includes non-public members; a missing property name throws instead of being
        // skipped silently.
        var field = typeof(LoadedMesh).GetProperty(
            property,
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic) ??
            throw new InvalidOperationException("Runtime185 property missing: " + property);
            field.SetValue(mesh, value);
    }

    /// <summary>
    /// Each anchor picks the source vertex that a render vertex is copied from; indices are the
    /// record's index data, passed through unchanged.
    /// </summary>
    private static LoadedMesh Create(
        LoadedMesh source, int[] anchors, int[] indices)
    {
        // Always builds LOD level 2 with no normal offset.
        return CompanionLodAsset.CreateMesh(
            source, 2, anchors, indices, normalOffset: 0f);
    }

    /// <summary>Validates and installs a complete, atomic LOD2 array before GPU upload.</summary>
    public static Installation Install(
        LoadedModel model, string packageDirectory, string baseDirectory)
    {
        ArgumentNullException.ThrowIfNull(model);

        // The package root supplies the graph and textures; the loaded root must be the directory
        // whose model.glb produced this model.
        string root = CompactContentReader.Root(packageDirectory);
        string loadedRoot = CompactContentReader.Root(baseDirectory);
        // Full paths are compared case-insensitively.
        Require(
            string.Equals(
                Path.GetFullPath(model.SourcePath),
                Path.Combine(loadedRoot, "model.glb"),
                StringComparison.OrdinalIgnoreCase),
            "Loaded source path does not match authenticated base model");
        // There must be at least one mesh, and none may have vertex or index buffers yet.
        Require(model.Meshes.Count > 0 && model.Meshes.All(m =>
                m.VertexBuffer is null && m.IndexBuffer is null),
            "Compact LOD must be installed before any source GPU upload");

        if (model.LodMeshes.TryGetValue(2, out var priorLod))
        {
            // A prior LOD2 array is replaceable only if each member is unuploaded, is not a base
            // mesh, owns no enhanced texture, and appears in no other LOD level. Those conditions
            // are what let it be disposed after the swap.
            Require(priorLod.All(m =>
                    m.VertexBuffer is null && m.IndexBuffer is null &&
                    !model.Meshes.Contains(m) &&
                    !m.OwnsEnhancedTexture &&
                    !model.LodMeshes.Where(p => p.Key != 2)
                        .Any(p => p.Value.Contains(m))),  "Cannot replace resident/shared/owned LOD2 geometry");
        }

        var dependency = CompactDependencyAsset.Load(root, loadedRoot);
        var graphBytes = CompactContentReader.ReadBytes(root, "graph.json", 67108864L);
        // Rehashing ties the parsed bytes to the exact graph the dependency was loaded against.
        Require(Hash(graphBytes) == dependency.GraphSha256, "Graph changed during installation");
        // JsonElements stay valid only while doc is alive, and every read happens inside this
        // method.
        using var doc = JsonDocument.Parse(graphBytes);
        var graph = doc.RootElement;
        CompactSourceAuthentication.Verify(model, graph, loadedRoot);

        // Verify and build the whole replacement before publishing/allocating
        // any GPU resources; a mid-array failure leaves only the loaded source.
        Require(graph.GetProperty("runtimeSchemaVersion").GetInt32() == 1 &&
            graph.GetProperty("format").GetString() == "companion-lod2-graph",
            "Runtime184 graph required");
        Require(model.Meshes.Count == dependency.Meshes.Count,  "Incomplete source identity coverage");
        // A duplicate meshIndex in the graph makes ToDictionary throw before any mesh is built.
        var meshes = graph.GetProperty("meshes").EnumerateArray()
            .ToDictionary(m => m.GetProperty("meshIndex").GetInt32());
        var evaluator = dependency.CreateEvaluator();
        // Holds every mesh built so far; this is the unit disposed on failure.
        var installed = new List<LoadedMesh>();
        var textures = 0;
        long bytes = 0;
        try
        {
            foreach (var record in dependency.Meshes)
            {
                var source = model.Meshes[record.MeshIndex];
                // If the graph has no entry for this MeshIndex, the lookup throws inside the try,
                // so earlier meshes are still disposed.
                var m = meshes[record.MeshIndex];
                Require(source.SourceNodeName == record.NodeName &&
                    source.PrimitiveIndex == record.PrimitiveIndex &&
                    source.SourceVertices?.Length == record.SourceVertexCount,
                    "Loaded source primitive identity/count differs");

                // SourceMap selects source vertices by index and may reorder or repeat them. For
                // example, SourceMap [2,0] gives [v2, v0]; an out-of-range index throws.
                var source0 = record.SourceMap.ToArray()
                    .Select(i => source.SourceVertices![i]).ToArray();
                var position = source0.Select(v => v.Position).ToArray();
                var normal = source0.Select(v => v.Normal).ToArray();
                var uv = source0.Select(v => v.TextureCoordinate).ToArray();
                // The evaluator fills these RenderVertexCount-sized buffers from the remapped
                // source attributes.
                var output0 = new Vector3[record.RenderVertexCount];
                var outputNormal = new Vector3[output0.Length];
                var outputUv = new Vector2[output0.Length];
                evaluator.EvaluateMesh(record.MeshIndex, position, normal, uv,
                    output0, outputNormal, outputUv);

                var channels = m.GetProperty("channels");
                int[] anchors = Anchors(channels.GetProperty("P"));
                // There must be one anchor per render vertex, each in [0, SourceVertexCount).
                Require(anchors.Length == record.RenderVertexCount &&
                    anchors.All(i => i >= 0 && i < record.SourceVertexCount),
                    "Invalid render attribute anchors");

                var replacement = Create(
                    source, anchors, record.Indices.ToArray());
                // The mesh is added before its vertices are written, so a later failure still
                // disposes it.
                installed.Add(replacement);
                // A non-empty MaterialUV overrides the evaluated UVs.
                var materialUv = record.MaterialUV.IsEmpty
                    ? outputUv : record.MaterialUV.ToArray();
                // Output index i lines up with anchor i, so each copied vertex receives its own
                // evaluated position, normal and UV.
                for (int i = 0; i < output0.Length; i++)
                {
                    replacement.SourceVertices![i].Position = output0[i];
                    replacement.SourceVertices[i].Normal = outputNormal[i];
                    replacement.SourceVertices[i].TextureCoordinate = materialUv[i];
                }

                if (m.TryGetProperty("materialPolicy", out var policy))
                    ApplyPolicy(replacement, policy);
                if (m.TryGetProperty("texture", out var texture))
                {
                    // Only this one alpha profile is accepted; anything else aborts the whole
                    // installation.
                    Require(texture.GetProperty("alphaProfile").GetString() == "straight-runtime-ready",
                        "Unknown owned texture alpha policy");
                    string path = texture.GetProperty("path").GetString()!;
                    var data = CompactContentReader.ReadBytes(root, path, 268435456L);
                    string declared = texture.GetProperty("sha256").GetString()!;
                    // The hash is checked before decoding, so only the declared bytes are ever
                    // decoded.
                    Require(Hash(data) == declared, "Texture changed during installation");
                    int width = texture.GetProperty("width").GetInt32();
                    int height = texture.GetProperty("height").GetInt32();
                    // Each side is capped at 4096, so width*height is at most 16,777,216 and the
                    // int multiplication below cannot overflow.
                    Require(width > 0 && height > 0 &&
                        width <= 4096 && height <= 4096,
                        "Owned texture size invalid");
                    using var image = Image.Load<Rgba32>(data);
                    Require(image.Width == width && image.Height == height,
                        "Decoded owned texture size differs");
                    var pixels = new Color[width * height];
                    // Copies the pixels into a row-major array with channel bytes unchanged. For
                    // example, width 4, row 1, col 2 lands at index 6.
                    image.ProcessPixelRows(rows =>
                    {
                        for (int row = 0; row < height; row++)
                        {
                            var ss = rows.GetRowSpan(row);
                            for (int col = 0; col < width; col++)
                            {
                                var pix = ss[col];
                                pixels[row * width + col] =
                                    new Color(pix.R, pix.G, pix.B, pix.A);
                            }
                        }
                    });
                    // Clears borrowed and owned texture state and marks the material independent,
                    // so the mesh holds only its pending pixels until upload.
                    replacement.Texture = null;
                    Internal(replacement, nameof(LoadedMesh.OwnedEnhancedTexture), null);
                    Internal(replacement, nameof(LoadedMesh.BorrowsEnhancedTexture), false);
                    Internal(replacement, nameof(LoadedMesh.MaterialTextureResourceKey), string.Empty);
                    Internal(replacement, nameof(LoadedMesh.HasIndependentLodMaterial), true);
                    replacement.PendingTexturePixels = pixels;
                    replacement.PendingTextureWidth = width;
                    replacement.PendingTextureHeight = height;
                    replacement.PendingTextureMipmap = texture.GetProperty("mipmaps").GetBoolean();
                    replacement.PendingTextureSourceSha256 = declared;
                    replacement.PendingTextureAlphaProfile = "straight-runtime-ready";
                    textures++;
                    // Four bytes per pixel; for example, 1024x1024 adds 4,194,304.
                    bytes += (long)pixels.Length * 4;
                }
            }
            // Requires exactly one replacement per source mesh, with total render vertices across
            // all of them at most 6000.
            Require(installed.Count == model.Meshes.Count &&
                installed.Sum(m => m.SourceVertices!.Length) <= 6000,
                "Output budget/identity differs");
            // priorLod is null when no LOD2 existed. The old array is disposed only after the new
            // one is assigned.
            var previous = priorLod;
            model.LodMeshes[2] = installed;
            if (previous is not null)
                foreach (var m in previous)
                    m.Dispose();
            return new Installation(
                dependency.CharacterId, installed.Count,
                installed.Sum(m => m.SourceVertices!.Length),
                installed.Sum(m => m.PrimitiveCount), textures, bytes,
                dependency.GraphSha256);
        }
        catch
        {
            // A failure before the assignment leaves model.LodMeshes as it was, holding only the
            // loaded source.
            foreach (var m in installed)
                m.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Walks the nodes in order. A "source" node takes sourceMap[sourceSlot]; any other node
    /// inherits the anchor of its first input, which must already be filled. Example: nodes [source
    /// slot 1, op with inputs[0]=0], sourceMap [7,9] gives values [9,9], so outputs [1] yields [9].
    /// </summary>
    private static int[] Anchors(JsonElement graph)
    {
        var nodes = graph.GetProperty("nodes");
        var sourceMap = graph.GetProperty("sourceMap");
        var values = new int[nodes.GetArrayLength()];
        int next = 0;
        foreach (var node in nodes.EnumerateArray())
        {
            string op = node.GetProperty("op").GetString()!;
            values[next] = op == "source"
                ? sourceMap[node.GetProperty("sourceSlot").GetInt32()].GetInt32()
                : values[node.GetProperty("inputs")[0].GetInt32()];
            next++;
        }
        return graph.GetProperty("outputs").EnumerateArray()
            .Select(i => values[i.GetInt32()]).ToArray();
    }

    /// <summary>
    /// Every policy field is optional; only the fields present are checked or applied.
    /// </summary>
    private static void ApplyPolicy(LoadedMesh mesh, JsonElement policy)
    {
        // Preserve the current loaded-material policy exactly. The generated
        // display albedo is verified as public/inert metadata only; it may not
        // become a second source of truth for a skin-dependent texture.
        if (policy.TryGetProperty("displayAlbedo", out var albedo))
        {
            // The display albedo must match the renderer's current base color factor within 1e-6
            // per component; it is verified, never written.
            Require(albedo.GetArrayLength() == 4,
                "Invalid display albedo dimension");
            var loaded = SkinnedModelRenderer.GetDisplayBaseColorFactor(mesh);
            var frozen = new[] { loaded.X, loaded.Y, loaded.Z, loaded.W };
            for (int i = 0; i < 4; i++)
                Require(MathF.Abs(frozen[i] - albedo[i].GetSingle()) <= 1e-6f,
                    "Frozen display albedo differs from source factor");
        }
        if (policy.TryGetProperty("addressU", out var u))
            mesh.TextureAddressU = Address(u.GetString());
        if (policy.TryGetProperty("addressV", out var v))
            mesh.TextureAddressV = Address(v.GetString());
        if (policy.TryGetProperty("alphaMode", out var alphaMode))
        {
            // The only mask policy accepted is MASK with reference 128 and Greater. It switches
            // the mesh to alpha masking and turns blending off.
            Require(alphaMode.GetString() == "MASK" &&
                policy.GetProperty("alphaReference").GetInt32() == 128 &&
                policy.GetProperty("comparison").GetString() == "Greater",
                "Unknown mask policy");
            mesh.UsesAlphaMask = true;
            mesh.NeedsAlphaBlend = false;
        }
    }

    /// <summary>
    /// Accepts exactly "Clamp" or "Wrap"; null or any other string throws.
    /// </summary>
    private static TextureAddressMode Address(string? value) => value switch
    {
        "Clamp" => TextureAddressMode.Clamp,
        "Wrap" => TextureAddressMode.Wrap,
        _ => throw new InvalidDataException("Unknown addressing policy"),
    };
}
