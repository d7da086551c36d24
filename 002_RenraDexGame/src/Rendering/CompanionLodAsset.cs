/*
 * Loads an optional JSON sidecar that describes up to three reduced levels of detail for a model.
 * It checks the sidecar against hashes of the model and its geometry files, and against each
 * source mesh's own vertex and index data. For each accepted primitive it builds a reduced mesh
 * that shares the source's material and bone data. TryAttach runs these checks in a fixed order,
 * using VerifyFile, Relative, IndexHash and CreateMesh along the way, and writes levels into
 * model.LodMeshes only after every level has passed. On failure it disposes what it built, records
 * the reason in CompanionLodStatus and logs a fallback to LOD0. CompanionLodSelection then picks a
 * level from projected screen height, using hysteresis bands and a short dwell before each switch.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenraDex.Core;
using RenraDex.Core.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

public static class CompanionLodAsset
{
  /// <summary>
  /// Reading stops with an error as soon as the buffered total would pass this cap, so an oversized
  /// file is never held whole.
  /// </summary>
  private const int MaximumBytes = 64 * 1024 * 1024;

  public static void TryAttach(LoadedModel model, string modelPath)
  {
    // For example, "hero.glb" becomes "hero.lod.json".
    string sidecar = Path.ChangeExtension(modelPath, ".lod.json");
    // Holds every level built in this call so the catch block can dispose them; it stays apart
    // from model.LodMeshes until all levels pass.
    Dictionary<int, List<LoadedMesh>> built = [];
    try
    {
      using Stream? stream = ContentFile.OpenRead(sidecar);
      // A missing sidecar is not an error: the method returns and leaves CompanionLodStatus
      // untouched.
      if (stream == null)
        return;
      using MemoryStream buffer = new();
      byte[] chunk = new byte[64 * 1024];
      int count;
      while ((count = stream.Read(chunk, 0, chunk.Length)) != 0)
      {
        // The check runs before the write, so 64 MiB minus 10 bytes already buffered plus one more
        // 64 KiB chunk throws.
        if (buffer.Length + count > MaximumBytes)
          throw new InvalidDataException("LOD sidecar exceeds 64 MiB.");
        buffer.Write(chunk, 0, count);
      }
      using JsonDocument document = JsonDocument.Parse(buffer.ToArray(), new() { MaxDepth = 12 });
      JsonElement root = document.RootElement;
      if (root.GetProperty("schemaVersion").GetInt32() != 1)
        throw new InvalidDataException("Unknown companion LOD schema.");
      // The model file's own bytes must match the recorded SHA-256, so a sidecar made for
      // different model data is refused.
      VerifyFile(modelPath, root.GetProperty("modelSha256").GetString());
      string folder = Path.GetDirectoryName(modelPath)!;
      JsonElement hashes = root.GetProperty("geometrySha256");
      // The set ignores case, so two hash entries whose names differ only in case count as
      // duplicates.
      HashSet<string> coveredVertexFiles = new(StringComparer.OrdinalIgnoreCase);
      foreach (JsonProperty hash in hashes.EnumerateObject())
      {
        if (!coveredVertexFiles.Add(hash.Name))
          throw new InvalidDataException("Duplicate LOD geometry hash.");
        string path = Relative(folder, hash.Name);
        VerifyFile(path, hash.Value.GetString());
      }

      // When a vertex cache manifest exists, its geometryFiles list must equal the hashed set
      // exactly, ignoring order and case. A manifest without that property passes.
      using (Stream? cacheManifest = ContentFile.OpenRead(Path.ChangeExtension(modelPath, ".vertexcache.json")))
      {
        if (cacheManifest != null)
        {
          using JsonDocument source = JsonDocument.Parse(
            cacheManifest,
            new() { MaxDepth = 12 });
          JsonElement sourceRoot = source.RootElement;
          if (sourceRoot.TryGetProperty("geometryFiles", out JsonElement geometry) &&
            !coveredVertexFiles.SetEquals(geometry.EnumerateArray().Select(f => f.GetString()!)))
          {
            throw new InvalidDataException("LOD supplemental geometry coverage differs from cache manifest.");
          }
        }
      }

      // ToDictionary throws on a repeated (node, primitive) pair, and the catch block turns that
      // into the fallback.
      Dictionary<(string Name, int Primitive), LoadedMesh> sources =
        model.Meshes.ToDictionary(m => (m.SourceNodeName, m.PrimitiveIndex));
      JsonElement levels = root.GetProperty("levels");
      int levelCount = levels.GetArrayLength();
      if (levelCount is < 1 or > 3)
        throw new InvalidDataException("Expected one to three reduced LOD levels.");
      foreach (JsonElement levelElement in levels.EnumerateArray())
      {
        int level = levelElement.GetProperty("level").GetInt32();
        // Level numbers must be 1 to 3 and distinct, but they need not be contiguous or ordered; a
        // lone level 2 is accepted.
        if (level is < 1 or > 3 || built.ContainsKey(level))
          throw new InvalidDataException("Invalid or duplicate LOD level.");
        List<LoadedMesh> compact = [];
        // The list is registered before any mesh is built, so a failure midway still lets the
        // catch block find and dispose partial meshes.
        built.Add(level, compact);
        JsonElement meshes = levelElement.GetProperty("meshes");
        // The equal count, together with the bySource duplicate check below, makes each source
        // primitive appear exactly once per level.
        if (meshes.GetArrayLength() != sources.Count)
          throw new InvalidDataException("LOD must cover every source primitive.");
        Dictionary<LoadedMesh, LoadedMesh> bySource = [];
        foreach (JsonElement item in meshes.EnumerateArray())
        {
          (string, int) key = (item.GetProperty("nodeName").GetString()!,
            item.GetProperty("primitiveIndex").GetInt32());
          if (!sources.TryGetValue(key, out LoadedMesh? source) || bySource.ContainsKey(source) ||
            source.SourceVertices is not { Length: > 0 } vertices ||
            source.SourceIndices is not { Length: > 0 } indices)
          {
            throw new InvalidDataException("LOD primitive identity differs from source.");
          }
          // Vertex count, index count and the IndexHash of the source indices must all match, so
          // the map and indices refer to this exact topology.
          if (item.GetProperty("sourceVertexCount").GetInt32() != vertices.Length ||
            item.GetProperty("sourceIndexCount").GetInt32() != indices.Length ||
            !string.Equals(IndexHash(indices), item.GetProperty("sourceIndexSha256").GetString(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("LOD source topology differs.");
          float error = item.GetProperty("error").GetSingle();
          if (!float.IsFinite(error) || error < 0)
            throw new InvalidDataException("Invalid LOD error.");
          // The offset is optional and defaults to 0. It may not exceed 0.03, and any non-zero
          // value is refused when the model has a vertex cache or cloth physics.
          float normalOffset = item.TryGetProperty("normalOffset", out JsonElement offsetElement) ? offsetElement.GetSingle() : 0;
          if (!float.IsFinite(normalOffset) || normalOffset < 0 || normalOffset > 0.03f ||
            normalOffset != 0 && (model.VertexCache != null || model.ClothPhysics != null))
          {
            throw new InvalidDataException("Invalid garment clearance or incompatible pose override.");
          }
          // keepOriginal maps the source mesh to itself. The catch block disposes only meshes with
          // LodSourceMesh set, which every CreateMesh result has.
          if (item.TryGetProperty("keepOriginal", out JsonElement keep) && keep.GetBoolean())
          {
            if (normalOffset != 0) throw new InvalidDataException("Original geometry cannot carry reduced-LOD clearance.");
            bySource.Add(source, source);
            continue;
          }
          JsonElement mapArray = item.GetProperty("compactToSourceVertex");
          JsonElement indexArray = item.GetProperty("indices");
          // At least one triangle is required, with neither array longer than its source array and
          // the index count a multiple of 3.
          if (mapArray.GetArrayLength() is < 3 || mapArray.GetArrayLength() > vertices.Length ||
            indexArray.GetArrayLength() is < 3 || indexArray.GetArrayLength() > indices.Length ||
            indexArray.GetArrayLength() % 3 != 0)
          {
            throw new InvalidDataException("Invalid compact LOD dimensions.");
          }
          int[] map = mapArray.EnumerateArray().Select(n => n.GetInt32()).ToArray();
          // The uint cast folds negatives into huge values, so -1 becomes 4294967295, and one
          // comparison rejects both negatives and out-of-range values.
          if (map.Distinct().Count() != map.Length || map.Any(i => (uint)i >= vertices.Length))
            throw new InvalidDataException("LOD vertex map is not a unique source subset.");
          int[] compactIndices = indexArray.EnumerateArray().Select(n => n.GetInt32()).ToArray();
          if (compactIndices.Any(i => (uint)i >= map.Length))
            throw new InvalidDataException("LOD index out of range.");
          // Corners are sorted, so (2,0,1) and (0,1,2) share a key and a repeated triangle is
          // caught whatever its winding.
          HashSet<(int A, int B, int C)> triangles = [];
          for (int i = 0; i < compactIndices.Length; i += 3)
          {
            int x = compactIndices[i];
            int y = compactIndices[i + 1];
            int z = compactIndices[i + 2];
            if (x == y || x == z || y == z) throw new InvalidDataException("Degenerate LOD triangle.");
            int[] triangle = [x, y, z];
            Array.Sort(triangle);
            if (!triangles.Add((triangle[0], triangle[1], triangle[2])))
              throw new InvalidDataException("Duplicate LOD triangle.");
          }
          // All indices are already below map.Length, so this distinct count equals map.Length
          // only if every compact vertex is referenced.
          if (compactIndices.Distinct().Count() != map.Length)
            throw new InvalidDataException("LOD map contains unused vertices.");
          LoadedMesh mesh = CreateMesh(source, level, map, compactIndices, normalOffset);
          compact.Add(mesh);
          bySource.Add(source, mesh);
        }
        // The meshes were collected in JSON order. Rebuilding the list in model.Meshes order makes
        // entry i correspond to model.Meshes[i], and the indexer cannot miss because every source
        // is covered.
        compact.Clear();
        compact.AddRange(model.Meshes.Select(m => bySource[m]));
      }
      // Published only after all levels pass; this overwrites entries with the same level numbers
      // and leaves other keys as they are.
      foreach (KeyValuePair<int, List<LoadedMesh>> verified in built)
        model.LodMeshes[verified.Key] = verified.Value;
      model.CompanionLodStatus = "ready";
    }
    catch (Exception ex) when (ex is not OutOfMemoryException)
    {
      // Distinct ensures no mesh is disposed twice.
      foreach (LoadedMesh mesh in built.Values.SelectMany(m => m).Distinct())
        if (mesh.LodSourceMesh != null) mesh.Dispose();
      model.CompanionLodStatus = $"invalid: {ex.Message}";
      LogFile.Write($"[CompanionLOD] LOD0 fallback: {ex.Message}");
    }
  }

  /// <summary>
  /// Compact vertex k is gathered from source vertex map[k], and skin influences are gathered the
  /// same way. Texture, material and bone data are taken from the source mesh, not rebuilt.
  /// Use32BitIndices is set when map.Length exceeds ushort.MaxValue, so 70000 compact vertices get
  /// 32-bit indices.
  /// </summary>
  internal static LoadedMesh CreateMesh(
    LoadedMesh source, int level, int[] map, int[] indices, float normalOffset = 0)
  {
    return new()
    {
      Name = $"{source.Name}_LOD{level}", SourceNodeName = source.SourceNodeName,
      PrimitiveIndex = source.PrimitiveIndex, IsModern = source.IsModern,
      UseFullSkinning = true, LodLevel = level, LodSourceMesh = source,
      LodSourceVertexIndices = map,
      SourceVertices = map.Select(i =>
      {
        VertexPositionNormalTextureSkinned vertex = source.SourceVertices![i];
        if (normalOffset != 0)
        {
          float normalLength = vertex.Normal.Length();
          if (!float.IsFinite(normalLength) || normalLength < 1E-6f)
            throw new InvalidDataException("Garment clearance requires finite normals.");
          // Dividing by the normal's length makes the push exactly normalOffset along the normal:
          // with a normal of length 2 and offset 0.01, the vertex moves 0.01.
          vertex.Position += vertex.Normal * (normalOffset / normalLength);
        }
        return vertex;
      }).ToArray(),
      SourceIndices = indices,
      FullSkinInfluences = source.FullSkinInfluences == null ? null :
        map.Select(i => source.FullSkinInfluences[i]).ToArray(),
      PrimitiveCount = indices.Length / 3, Use32BitIndices = map.Length > ushort.MaxValue,
      Texture = source.Texture, TextureId = source.TextureId,
      MaterialName = source.MaterialName, MaterialDoubleSided = source.MaterialDoubleSided,
      BaseColorFactor = source.BaseColorFactor, TextureAddressU = source.TextureAddressU,
      TextureAddressV = source.TextureAddressV, NeedsAlphaBlend = source.NeedsAlphaBlend,
      UsesAlphaMask = source.UsesAlphaMask,
      BorrowsEnhancedTexture = true, MaterialTextureResourceKey = source.MaterialTextureResourceKey,
      InitialMatrix = source.InitialMatrix, BoneBaseMatrices = source.BoneBaseMatrices,
      BoneParentIndices = source.BoneParentIndices, BoundsMin = source.BoundsMin,
      BoundsMax = source.BoundsMax
    };
  }

  /// <summary>
  /// Hashes each index as 4 little-endian bytes in order and returns lowercase hex, so [1] hashes
  /// the bytes 01 00 00 00. The caller compares the result without regard to case.
  /// </summary>
  public static string IndexHash(int[] indices)
  {
    using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    Span<byte> bytes = stackalloc byte[sizeof(int)];
    foreach (int value in indices)
    {
      BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
      hash.AppendData(bytes);
    }
    return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
  }

  /// <summary>
  /// A missing file, a null value or a value not exactly 64 characters long all throw.
  /// Convert.ToHexString yields uppercase, so the comparison ignores case.
  /// </summary>
  private static void VerifyFile(string path, string? expected)
  {
    using Stream source = ContentFile.OpenRead(path) ??
      throw new InvalidDataException("LOD source is missing.");
    if (expected is not { Length: 64 } ||
      !string.Equals(Convert.ToHexString(SHA256.HashData(source)), expected, StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("LOD source hash differs.");
  }

  /// <summary>
  /// Rejects blank and rooted names, then resolves ".." segments; "../other/x.bin" lands outside
  /// the folder and throws. The trailing separator keeps a sibling such as "models2" from matching
  /// "models".
  /// </summary>
  private static string Relative(string folder, string relative)
  {
    if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
      throw new InvalidDataException("LOD path must be relative.");
    string full = Path.GetFullPath(Path.Combine(folder, relative));
    string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) +
      Path.DirectorySeparatorChar;
    if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("LOD path leaves package.");
    return full;
  }
}

/// <summary>
/// Keeps the current level, a pending candidate level and how long that candidate has been wanted.
/// </summary>
public sealed class CompanionLodSelection
{
  private int _candidate;
  private float _dwell;
  public int Level { get; private set; }

  /// <summary>
  /// Returns the level to draw. forceOriginal, or a non-finite or negative height, drops to 0 at
  /// once with no dwell. While transitioning is true, the current level holds and the candidate
  /// resets.
  /// </summary>
  public int Update(float projectedHeight, float seconds, bool forceOriginal, bool transitioning)
  {
    if (!float.IsFinite(seconds) || seconds < 0)
      throw new ArgumentOutOfRangeException(nameof(seconds));
    if (forceOriginal || !float.IsFinite(projectedHeight) || projectedHeight < 0)
    {
      _candidate = Level = 0;
      _dwell = 0;
      return Level;
    }
    if (transitioning) { _candidate = Level; _dwell = 0; return Level; }
    // From 0 it drops to 1 below 160. From 1 it returns to 0 above 190 and drops to 2 below 80.
    // From 2 it returns to 0 above 190 and rises to 1 above 100. The 160 to 190 gap keeps heights
    // near one boundary from flickering. Only 0, 1 and 2 are ever chosen, and 0 never jumps
    // straight to 2.
    int desired = Level switch
    {
      0 => projectedHeight < 160 ? 1 : 0,
      1 => projectedHeight > 190 ? 0 : projectedHeight < 80 ? 2 : 1,
      _ => projectedHeight > 190 ? 0 : projectedHeight > 100 ? 1 : 2
    };
    if (desired == Level) { _candidate = Level; _dwell = 0; return Level; }
    // A new candidate restarts the timer, so the target must stay the same for the whole dwell.
    if (_candidate != desired) { _candidate = desired; _dwell = 0; }
    // Each frame adds at most 0.25 s. At 60 frames per second, about a dozen steady frames reach
    // the 0.2 s threshold.
    _dwell += MathF.Min(seconds, 0.25f);
    if (_dwell >= 0.2f) { Level = desired; _dwell = 0; }
    return Level;
  }
}
