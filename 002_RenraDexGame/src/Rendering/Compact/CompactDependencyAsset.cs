/*
 * Loads a compact dependency package from a directory and refuses it with InvalidDataException
 * unless every part checks out. The package is either a runtime graph, chosen when graph.json has
 * a "format" key, or a prototype graph. The runtime form hashes base geometry files under a
 * separate base directory and accepts only content-addressed PNG payloads. The prototype form also
 * checks source attributes, a selected animation cache and rig files. Both forms hash every
 * manifested payload first, then check each mesh's triangles, channel graphs, UVs, bounds and
 * textures, and both build CompactMesh records. A loaded asset exposes its meshes, character id
 * and the SHA-256 of its graph bytes, and it can create an evaluator over itself.
 */
#nullable enable

using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Compact;

/// <summary>
/// Immutable result of a successful load; instances are built only through Load, so every instance
/// has passed all of LoadCore's checks.
/// </summary>
public sealed class CompactDependencyAsset
{
    public int CharacterId { get; }
    /// <summary>
    /// Indexed by meshIndex; LoadCore fills every slot because each mesh's index is distinct and
    /// lies in [0, mesh count).
    /// </summary>
    public IReadOnlyList<CompactMesh> Meshes { get; }
    /// <summary>
    /// Lowercase hex SHA-256 of the raw graph.json bytes as read, not of any re-serialized form.
    /// </summary>
    public string GraphSha256 { get; }

    private CompactDependencyAsset(int character, CompactMesh[] meshes, string hash)
    {
        // Array.AsReadOnly wraps the array rather than copying it, so the meshes array must not be
        // changed after construction.
        CharacterId = character; Meshes = Array.AsReadOnly(meshes); GraphSha256 = hash;
    }

    /// <summary>
    /// The evaluator receives this asset itself, so it shares the validated meshes.
    /// </summary>
    public CompactDependencyEvaluator CreateEvaluator() => new(this);

    /// <summary>
    /// The single failure path for validation: every failed check becomes an InvalidDataException
    /// carrying the given message, which LoadChecked lets through unwrapped.
    /// </summary>
    internal static void Require(bool value, string message)
    {
        if (!value) throw new InvalidDataException(message);
    }

    internal static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
    internal static bool Finite(Vector2 v) => float.IsFinite(v.X) && float.IsFinite(v.Y);
    /// <summary>
    /// The length limit is checked before any element is read; a non-integer element makes GetInt32
    /// throw, and LoadChecked turns that into InvalidDataException.
    /// </summary>
    internal static int[] Ints(System.Text.Json.JsonElement a, int max = 2_000_000)
    {
        Require(a.ValueKind == System.Text.Json.JsonValueKind.Array && a.GetArrayLength() <= max, "Array limit");
        return a.EnumerateArray().Select(v => v.GetInt32()).ToArray();
    }

    /// <summary>
    /// A whitelist only: a property that is absent passes here, and required properties are
    /// enforced later when GetProperty throws KeyNotFoundException on them.
    /// </summary>
    internal static void Keys(System.Text.Json.JsonElement e, params string[] allowed)
    {
        Require(e.ValueKind == System.Text.Json.JsonValueKind.Object, "Object required");
        var seen = new HashSet<string>();
        foreach (var p in e.EnumerateObject())
            Require(seen.Add(p.Name) && allowed.Contains(p.Name), "Duplicate/unknown property: " + p.Name);
    }

    /// <summary>
    /// Walks the whole tree recursively; every number must read as a finite double, and any object
    /// with a repeated key name is refused.
    /// </summary>
    internal static void JsonFinite(System.Text.Json.JsonElement e)
    {
        if (e.ValueKind == System.Text.Json.JsonValueKind.Number) Require(double.IsFinite(e.GetDouble()), "Nonfinite JSON");
        else if (e.ValueKind == System.Text.Json.JsonValueKind.Array) foreach (var v in e.EnumerateArray()) JsonFinite(v);
        else if (e.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            var seen = new HashSet<string>();
            foreach (var p in e.EnumerateObject()) { Require(seen.Add(p.Name), "Duplicate JSON key"); JsonFinite(p.Value); }
        }
    }

    /// <summary>
    /// Every relative path in the package goes through CompactContentReader.Resolve before it is
    /// opened.
    /// </summary>
    private static string Safe(string root, string relative) =>
        CompactContentReader.Resolve(root, relative);

    /// <summary>
    /// Splits the resolved path back into directory and file name for CompactContentReader, passing
    /// max as the byte limit; callers pass the manifested size and then compare Length themselves.
    /// </summary>
    private static Stream OpenBounded(string path, long max)
    {
        string directory = Path.GetDirectoryName(path)!;
        return CompactContentReader.OpenRead(directory, Path.GetFileName(path), max);
    }

    private static byte[] ReadBounded(string path, long max)
    {
        string directory = Path.GetDirectoryName(path)!;
        return CompactContentReader.ReadBytes(directory, Path.GetFileName(path), max);
    }

    /// <summary>
    /// Needs exactly n pairs, one per render vertex, each made of two finite floats; a non-array
    /// makes GetArrayLength throw, which LoadChecked wraps.
    /// </summary>
    internal static Vector2[] UV(System.Text.Json.JsonElement e, int n)
    {
        Require(e.GetArrayLength() == n, "UV cardinality");
        var a = new Vector2[n]; int i = 0;
        foreach (var v in e.EnumerateArray()) { Require(v.GetArrayLength() == 2, "UV dimension"); a[i] = new(v[0].GetSingle(), v[1].GetSingle()); Require(Finite(a[i++]), "UV finite"); }
        return a;
    }

    /// <summary>
    /// Without a base directory, only prototype graphs can load, because the runtime branch
    /// requires baseDirectory.
    /// </summary>
    public static CompactDependencyAsset Load(string directory) => LoadChecked(directory, null);

    public static CompactDependencyAsset Load(string directory, string baseDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        return LoadChecked(directory, baseDirectory);
    }

    /// <summary>
    /// Turns JSON, missing-key, parse, overflow and range exceptions into InvalidDataException;
    /// other exceptions, such as I/O errors, pass through unchanged.
    /// </summary>
    private static CompactDependencyAsset LoadChecked(string directory, string? baseDirectory)
    {
        try { return LoadCore(directory, baseDirectory); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or KeyNotFoundException or FormatException or OverflowException or InvalidOperationException or ArgumentOutOfRangeException)
        {
            throw new InvalidDataException("Malformed compact dependency package", ex);
        }
    }

    private static CompactDependencyAsset LoadCore(string directory, string? baseDirectory)
    {
        string root = CompactContentReader.Root(directory);
        // graph.json is read with a 64 MiB cap and parsed with nesting depth at most 64; these
        // same bytes are hashed at the end for GraphSha256.
        var graphBytes = ReadBounded(Safe(root, "graph.json"), 64L * 1024 * 1024);
        using var doc = System.Text.Json.JsonDocument.Parse(graphBytes.AsMemory(),
            new System.Text.Json.JsonDocumentOptions { MaxDepth = 64 });
        var r = doc.RootElement;
        JsonFinite(r);
        // The mere presence of "format" picks the runtime schema, and every later branch keys off
        // this flag.
        bool runtime = r.TryGetProperty("format", out var formatElement);
        // Manifest of verified payloads keyed by relative path, compared case-insensitively; Chk
        // looks references up here, so a file counts as usable only once its length and hash have
        // matched.
        var files = new Dictionary<string, (string Path, long Bytes, string Sha)>(StringComparer.OrdinalIgnoreCase);
        var requiredBaseGeometry = new HashSet<string>(StringComparer.Ordinal);

        if (runtime)
        {
            Keys(r, "format", "runtimeSchemaVersion", "character", "normalMode", "inheritSourceMaterial",
                "sourceGraph173Sha256", "sourceContractSha256", "sourceFiles", "meshes", "payloads");
            // Each of these fixed values must match exactly, or the graph is refused as an unknown
            // runtime policy.
            Require(formatElement.GetString() == "companion-lod2-graph" && r.GetProperty("runtimeSchemaVersion").GetInt32() == 1 &&
                r.GetProperty("normalMode").GetString() == "Float32" && r.GetProperty("inheritSourceMaterial").GetBoolean(), "Unknown runtime graph policy");
            Require(baseDirectory is not null, "Runtime graph requires explicit baseDirectory");
            string baseRoot = CompactContentReader.Root(baseDirectory!);
            foreach (string field in new[] { "sourceGraph173Sha256", "sourceContractSha256" })
                Require(IsHash(r.GetProperty(field).GetString()!), "Invalid runtime provenance hash");
            var sourceFiles = r.GetProperty("sourceFiles");
            int sourceCount = sourceFiles.GetArrayLength();
            // Takes one or two base geometry receipts.
            Require(sourceCount > 0 && sourceCount <= 2, "Base geometry manifest count");
            long baseAggregate = 0;
            foreach (var source in sourceFiles.EnumerateArray())
            {
                Keys(source, "path", "bytes", "sha256");
                string path = source.GetProperty("path").GetString()!;
                long count = source.GetProperty("bytes").GetInt64();
                string hash = source.GetProperty("sha256").GetString()!;
                // Allows only model.glb or cloth.glb, each once, sized 1 byte to 512 MiB and
                // totalling at most 1 GiB, with a checked sum so that overflow throws rather than
                // wraps.
                Require((path == "model.glb" || path == "cloth.glb") &&
                    requiredBaseGeometry.Add(path) && count > 0 && count <= 512L * 1024 * 1024 &&
                    (baseAggregate = checked(baseAggregate + count)) <= 1024L * 1024 * 1024 && IsHash(hash), "Invalid base geometry receipt");
                using var stream = OpenBounded(Safe(baseRoot, path), count);
                // Both length and hash must match the receipt; hex case is ignored in the
                // comparison.
                Require(stream.Length == count && Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream))
                    .Equals(hash, StringComparison.OrdinalIgnoreCase), "Base geometry hash/length mismatch");
            }
            // cloth.glb is optional but model.glb is not.
            Require(requiredBaseGeometry.Contains("model.glb"), "Missing base model geometry");
        }
        else
        {
            Keys(r, "schemaVersion", "scope", "character", "sourceContractSha256", "sourceModelSha256",
                "runtimeAuthoritySha256", "normalMode", "geometryStatus", "sourceStage", "ownerPolicy",
                "meshes", "parentsResolvedAtBuild", "evaluationPrerequisites", "payloads");
            Require(r.GetProperty("schemaVersion").GetInt32() == 1 && r.GetProperty("normalMode").GetString() == "Float32" &&
                r.GetProperty("scope").GetString() == "PRIVATE_COMPACT_DEPENDENCY_PROTOTYPE_NOT_RUNTIME_FORMAT", "Unknown package policy");
            foreach (string field in new[] { "sourceContractSha256", "sourceModelSha256", "runtimeAuthoritySha256" })
                Require(IsHash(r.GetProperty(field).GetString()!), "Invalid authority hash");
        }

        int character = r.GetProperty("character").GetInt32();
        Require(character is 50010 or 50020 or 50040, "Unknown character");
        long aggregate = 0;
        var payloads = r.GetProperty("payloads");
        // Up to 256 payloads for runtime graphs and up to 20,000 for prototype graphs.
        Require(payloads.GetArrayLength() <= (runtime ? 256 : 20_000), "Payload count limit");
        foreach (var p in payloads.EnumerateArray())
        {
            Keys(p, "path", "bytes", "sha256");
            string rel = p.GetProperty("path").GetString()!;
            long count = p.GetProperty("bytes").GetInt64();
            string hash = p.GetProperty("sha256").GetString()!;
            // Zero-byte payloads are allowed; each is capped at 256 MiB and all of them together
            // at 1 GiB.
            Require(IsHash(hash) && count >= 0 && count <= 256L * 1024 * 1024 &&
                (aggregate = checked(aggregate + count)) <= 1024L * 1024 * 1024, "Payload limit/hash");
            if (runtime)
                Require(rel == "textures/" + hash.ToLowerInvariant() + ".png", "Runtime payload must be an additional content-addressed PNG");
            string full = Safe(root, rel);
            // Because keys compare case-insensitively, two paths that differ only in case count as
            // duplicates.
            Require(files.TryAdd(rel, (full, count, hash)), "Duplicate payload");
            using var s = OpenBounded(full, count);
            Require(s.Length == count, "Payload length mismatch");
            Require(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s)).Equals(hash, StringComparison.OrdinalIgnoreCase), "Payload hash mismatch");
        }

        var meshes = r.GetProperty("meshes");
        int count2 = meshes.GetArrayLength();
        // Between 1 and 256 meshes per package.
        Require(count2 > 0 && count2 <= 256, "Mesh count limit");
        var outMeshes = new CompactMesh[meshes.GetArrayLength()];
        int outputTotal = 0, inputTotal = 0;
        var meshIdentities = new HashSet<(string Name, int Primitive)>();
        var textured = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sourceGeometry = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in meshes.EnumerateArray())
        {
            if (runtime) Keys(m, "meshIndex", "nodeName", "primitiveIndex", "sourceGeometry", "nodeIndex",
                "sourceVertexCount", "sourceMap", "indices", "renderVertices", "channels", "materialIndex", "sourceBounds", "materialUV", "texture", "materialPolicy");
            else Keys(m, "meshIndex", "nodeName", "primitiveIndex", "sourceGeometry", "nodeIndex", "sourceVertexCount",
                "sourceMap", "indices", "renderVertices", "channels", "materialIndex", "sourceBounds", "sourceAttributes", "loaderDefaults",
                "materialUV", "texture", "materialPolicy");
            int meshIndex = m.GetProperty("meshIndex").GetInt32();
            int renderClaim = m.GetProperty("renderVertices").GetInt32();
            int sourceClaim = m.GetProperty("sourceVertexCount").GetInt32();
            // The null check on the slot rejects a repeated meshIndex, and together with the range
            // check this means the mesh array ends up completely filled.
            Require(meshIndex >= 0 && meshIndex < outMeshes.Length && outMeshes[meshIndex] is null &&
                renderClaim is > 0 and <= 6000 && sourceClaim is > 0 and <= 1_000_000, "Mesh index/count");
            // The 6,000-vertex budget is shared across all meshes: meshes with 4,000 and 2,500
            // render vertices fail on the second one.
            outputTotal = checked(outputTotal + renderClaim); Require(outputTotal <= 6000, "Output vertex budget");
            string nodeName = m.GetProperty("nodeName").GetString()!;
            int primitiveIndex = m.GetProperty("primitiveIndex").GetInt32();
            // Each (nodeName, primitiveIndex) pair may appear only once in the package.
            Require(nodeName.Length is > 0 and < 1024 && primitiveIndex >= 0 &&
                meshIdentities.Add((nodeName, primitiveIndex)), "Mesh identity");
            string source = m.GetProperty("sourceGeometry").GetString()!;
            Require(source is "model.glb" or "cloth.glb", "Unknown source geometry identity");
            sourceGeometry.Add(m.GetProperty("sourceGeometry").GetString()!);
            int nodeIndex = m.GetProperty("nodeIndex").GetInt32();
            Require(nodeIndex >= 0 && nodeIndex < 1_000_000, "Source node index");
            var sourceMap = Ints(m.GetProperty("sourceMap"), 1_000_000);
            // Since the loop below forces strictly increasing values, checking only the first and
            // last entries bounds them all: [0,3,7] passes with sourceVertexCount 8 but fails with
            // 7.
            Require(sourceMap.Length > 0 && sourceMap[0] >= 0 && sourceMap[^1] < sourceClaim, "Source map bounds");
            for (int i = 1; i < sourceMap.Length; i++) Require(sourceMap[i] > sourceMap[i - 1], "Source map order");
            // The selected source vertices, summed over all meshes, may be at most 1,000,000.
            inputTotal += sourceMap.Length; Require(inputTotal <= 1_000_000, "Selected input budget");
            var indices = Ints(m.GetProperty("indices"), 1_200_000);
            Require(indices.Length > 0 && indices.Length % 3 == 0, "Triangle cardinality");
            // Marks each render vertex used by some triangle, so an index left unused can be
            // detected afterwards.
            var referenced = new bool[renderClaim];
            var edges = new HashSet<(int, int, int)>();
            for (int t = 0; t < indices.Length; t += 3)
            {
                int a = indices[t], b = indices[t + 1], c = indices[t + 2];
                Require(a >= 0 && a < renderClaim && b >= 0 && b < renderClaim && c >= 0 && c < renderClaim && a != b && a != c && b != c, "Triangle indices");
                referenced[a] = referenced[b] = referenced[c] = true;
                // The sorted key makes winding irrelevant: (5,2,9) and (9,5,2) both become
                // (2,5,9), the middle value being a+b+c-lo-hi, so a triangle repeated in another
                // order is refused.
                int lo = Math.Min(a, Math.Min(b, c)), hi = Math.Max(a, Math.Max(b, c));
                Require(edges.Add((lo, a + b + c - lo - hi, hi)), "Duplicate triangle");
            }
            Require(referenced.All(v => v), "Unreferenced output vertex");
            var channels = m.GetProperty("channels"); Keys(channels, "P", "N", "UV");
            // Position and normal graphs are required and have three components each; UV is
            // optional and has two; all three are parsed against this mesh's sourceMap and render
            // vertex count.
            var position = CompiledGraph.Parse(channels.GetProperty("P"), sourceMap, renderClaim, 3, "P");
            var normal = CompiledGraph.Parse(channels.GetProperty("N"), sourceMap, renderClaim, 3, "N");
            var uv = channels.TryGetProperty("UV", out var uvGraph) ? CompiledGraph.Parse(uvGraph, sourceMap, renderClaim, 2, "UV") : null;
            var materialUV = m.TryGetProperty("materialUV", out var ownUv) ? UV(ownUv, renderClaim) : Array.Empty<Vector2>();
            // A UV source is needed: either the UV channel graph, or materialUV, which UV() has
            // already forced to hold one pair per render vertex.
            Require(uv is not null || materialUV.Length == renderClaim, "Missing UV");

            if (!runtime)
            {
                var sourceAttributes = m.GetProperty("sourceAttributes");
                // Every prototype mesh must list POSITION among its source attributes, alongside
                // any others.
                Require(sourceAttributes.TryGetProperty("POSITION", out _), "Missing source positions");
                foreach (var property in sourceAttributes.EnumerateObject())
                {
                var attribute = property.Value; Keys(attribute, "path", "dtype", "shape", "componentType", "normalized");
                var shape = Ints(attribute.GetProperty("shape"), 2);
                // There is one row per selected source vertex, and each row has between 1 and 16
                // components.
                Require(shape.Length == 2 && shape[0] == sourceMap.Length && shape[1] is > 0 and <= 16, "Attribute shape");
                string dtype = attribute.GetProperty("dtype").GetString()!;
                // This switch also refuses any unknown dtype, so the fallback 5120 on the next
                // line can only match "|i1".
                int size = dtype switch { "<f4" or "<u4" => 4, "<u2" or "<i2" => 2, "|u1" or "|i1" => 1, _ => throw new InvalidDataException("Unknown attribute dtype") };
                int component = attribute.GetProperty("componentType").GetInt32();
                Require(component == (dtype switch { "<f4" => 5126, "<u4" => 5125, "<u2" => 5123, "<i2" => 5122, "|u1" => 5121, _ => 5120 }), "Attribute component mismatch");
                _ = attribute.GetProperty("normalized").GetBoolean();
                // The attribute file must be a verified payload whose size is component size ×
                // rows × columns, for example <f4 with shape [100,3] needs 1,200 bytes.
                var payload = Chk(attribute.GetProperty("path").GetString()!, ref files);
                Require(payload.Bytes == (long)size * shape[0] * shape[1], "Attribute byte cardinality");
                if (dtype == "<f4")
                {
                    // Float attributes are read in full and scanned four bytes at a time, so that
                    // a NaN or infinity is refused.
                    byte[] bytes = ReadBounded(payload.Path, 64L * 1024 * 1024);
                    for (int i = 0; i < bytes.Length; i += 4)
                        Require(BitConverter.ToSingle(bytes, i) is var v && float.IsFinite(v), "Nonfinite attribute");
                }
                }
            }

            var bounds = m.GetProperty("sourceBounds");
            var first = bounds.GetProperty("min"); var last = bounds.GetProperty("max");
            Require(first.GetArrayLength() == 3 && last.GetArrayLength() == 3, "Bounds dimension");
            // On each of the three axes, min and max must be finite and min ≤ max.
            for (int i = 0; i < 3; i++) Require(first[i].GetSingle() is var low && float.IsFinite(low) && last[i].GetSingle() is var high && float.IsFinite(high) && low <= high, "Bounds finite/order");
            if (m.TryGetProperty("texture", out var texture))
            {
                string texturePath = texture.GetProperty("path").GetString()!;
                // Every texture path must be a verified payload and is recorded, so that the
                // runtime closure check can see which payloads are used.
                var payload = Chk(texturePath, ref files); textured.Add(texturePath);
                if (runtime)
                {
                    Keys(texture, "path", "sha256", "width", "height", "alphaProfile", "mipmaps", "alphaCutoff");
                    int width = texture.GetProperty("width").GetInt32(), height = texture.GetProperty("height").GetInt32();
                    // Sizes from 1 to 16384 on each side; the declared sha256 must match the
                    // manifest entry for the file.
                    Require(width is > 0 and <= 16384 && height is > 0 and <= 16384 &&
                        texture.GetProperty("sha256").GetString()!.Equals(payload.Sha, StringComparison.OrdinalIgnoreCase) &&
                        texture.GetProperty("alphaProfile").GetString() == "straight-runtime-ready", "Texture metadata");
                    _ = texture.GetProperty("mipmaps").GetBoolean();
                    if (texture.TryGetProperty("alphaCutoff", out var cutoff)) { var alpha = cutoff.GetSingle(); Require(alpha is >= 0 and <= 1, "Texture alpha cutoff"); }
                    var header = new byte[24]; using var s = OpenBounded(payload.Path, payload.Bytes);
                    Require(s.Length >= 24, "PNG header length");
                    s.ReadExactly(header);
                    // The PNG signature, followed by the IHDR chunk tag, with big-endian width and
                    // height at offsets 16 and 20 that must equal the declared size.
                    Require(header.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) &&
                        header.AsSpan(12, 4).SequenceEqual("IHDR"u8) &&
                        System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(16, 4)) == width &&
                        System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(20, 4)) == height, "PNG header/dimensions");
                }
            }
            outMeshes[meshIndex] = new CompactMesh(meshIndex, nodeName, primitiveIndex, sourceClaim, renderClaim,
                sourceMap, indices, materialUV, position, normal, uv);
        }
        if (runtime)
        {
            // Each hashed base geometry file must be used by some mesh, and each mesh's source
            // file must have been hashed.
            Require(requiredBaseGeometry.SetEquals(sourceGeometry), "Base geometry reference closure");
            // In runtime graphs, every payload must be a texture that some mesh refers to; nothing
            // is left over.
            Require(textured.SetEquals(files.Keys), "Unreferenced runtime payload");
        }

        if (!runtime)
        {
            // selected-cache.json must itself be a manifested, verified payload; its contents are
            // read with a 16 MiB cap.
            var cacheDocument = ReadBounded(Chk("selected-cache.json", ref files).Path, 16L * 1024 * 1024);
            using var causewayDoc = System.Text.Json.JsonDocument.Parse(cacheDocument.AsMemory(), new System.Text.Json.JsonDocumentOptions { MaxDepth = 64 });
            JsonFinite(causewayDoc.RootElement);
            // Any "path" or "file" string anywhere in the cache must name a manifested payload.
            Chr(causewayDoc.RootElement, ref files);
            var cache = causewayDoc.RootElement;
            Require(cache.GetProperty("schemaVersion").GetInt32() == 2 && cache.GetProperty("residentEncoding").GetString() == "float16" && cache.GetProperty("cacheFormat").GetString() == "YVH1", "Unknown selected-cache policy");
            long residentTotal = 0;
        var clips = cache.GetProperty("clips"); var clipNames = new HashSet<string>();
        foreach (var clip in clips.EnumerateArray())
        {
            Require(clipNames.Add(clip.GetProperty("name").GetString()!), "Duplicate clip");
            double duration = clip.GetProperty("duration").GetDouble();
            Require(double.IsFinite(duration) && duration > 0 && duration <= 86400, "Clip duration limit");
            _ = clip.GetProperty("loop").GetBoolean();
            var seenTracks = new HashSet<int>();
            foreach (var track in clip.GetProperty("tracks").EnumerateArray())
            {
                int meshIndex = track.GetProperty("meshIndex").GetInt32();
                // Within one clip, each mesh may have at most one track; different clips may cover
                // the same meshes again.
                Require(meshIndex >= 0 && meshIndex < outMeshes.Length && seenTracks.Add(meshIndex), "Cache mesh index");
                var mesh = outMeshes[meshIndex];
                // vertexCount is compared to the selected source vertices (the sourceMap length),
                // not to sourceVertexCount.
                Require(track.GetProperty("nodeName").GetString() == mesh.NodeName &&
                    track.GetProperty("primitiveIndex").GetInt32() == mesh.PrimitiveIndex &&
                    track.GetProperty("vertexCount").GetInt32() == mesh.SourceMap.Length &&
                    track.GetProperty("sampleCount").GetInt32() > 0, "Cache identity/cardinality");
                int samples = track.GetProperty("sampleCount").GetInt32();
                double rate = track.GetProperty("sampleRate").GetDouble();
                // The expected decompressed size: for 1,000 vertices and 30 samples it is 16 + 12
                // × 1,000 × 30 = 360,016 bytes.
                long raw = 16L + 12L * mesh.SourceMap.Length * samples;
                var payload = Chk(track.GetProperty("file").GetString()!, ref files);
                Require(samples <= 1_000_000 && double.IsFinite(rate) && rate > 0 && rate <= 1000 &&
                    raw <= 256L * 1024 * 1024 && (residentTotal = checked(residentTotal + raw)) <= 1024L * 1024 * 1024, "Cache sample/size limit");
                // The declared compressed size and hash must match the manifest entry, which was
                // checked against the file on disk earlier.
                Require(track.GetProperty("compression").GetString() == "zstd" && track.GetProperty("rawBytes").GetInt64() == raw &&
                    track.GetProperty("compressedBytes").GetInt64() == payload.Bytes &&
                    track.GetProperty("sha256").GetString()!.Equals(payload.Sha, StringComparison.OrdinalIgnoreCase), "Cache payload metadata");
                if (track.TryGetProperty("includesClosingSample", out var closing)) _ = closing.GetBoolean();
            }
        }
            // Exactly seven clips, no more and no fewer; the last name is "Death" for character
            // 50010 and "Die" for the other two.
            Require(clipNames.SetEquals(new[] { "Idle", "Walk", "Run", "Attack", "Jump", "Hurt", character == 50010 ? "Death" : "Die" }), "Seven clip names");
        }

        if (!runtime)
        {
            // Rig files are found by a case-sensitive name suffix among the manifested payloads,
            // and each one is read with a 32 MiB cap.
            foreach (var entry in files.Where(k => k.Key.EndsWith("-rig.json", StringComparison.Ordinal)))
            {
                var rigBytes = ReadBounded(entry.Value.Path, 32L * 1024 * 1024);
                using var rigDoc = System.Text.Json.JsonDocument.Parse(rigBytes.AsMemory(), new System.Text.Json.JsonDocumentOptions { MaxDepth = 64 });
                JsonFinite(rigDoc.RootElement);
                var rig = rigDoc.RootElement;
                // Only the accessorPayloads and images sections of each rig are checked for
                // unmanifested references.
                Chr(rig.GetProperty("accessorPayloads"), ref files);
                Chr(rig.GetProperty("images"), ref files);
            }
        }

        return new CompactDependencyAsset(character, outMeshes,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(graphBytes)).ToLowerInvariant());
    }

    /// <summary>
    /// Accepts exactly 64 hex digits, in upper or lower case.
    /// </summary>
    private static bool IsHash(string h) => h.Length == 64 && h.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');

    /// <summary>
    /// The lookup is by relative path, so it is case-insensitive, and it returns the path, size and
    /// hash that were verified when the manifest was built.
    /// </summary>
    private static (string Path, long Bytes, string Sha) Chk(string rel, ref Dictionary<string, (string Path, long Bytes, string Sha)> files)
    {
        Require(files.TryGetValue(rel, out var v), "Unmanifested payload: " + rel); return v;
    }

    /// <summary>
    /// Walks the tree recursively; a property named "path" or "file" must be a string naming a
    /// manifested payload, and any other value is searched further down.
    /// </summary>
    private static void Chr(System.Text.Json.JsonElement e, ref Dictionary<string, (string Path, long Bytes, string Sha)> files)
    {
        if (e.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            foreach (var p in e.EnumerateObject())
            {
                if (p.Name is "path" or "file") Chk(p.Value.GetString()!, ref files);
                else Chr(p.Value, ref files);
            }
        }
        else if (e.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var v in e.EnumerateArray()) Chr(v, ref files);
    }
}
