/*
 * Checks a compact dependency package against a loaded model and its installed LOD2 render meshes,
 * then keeps per-model input meshes and render bindings for later pose evaluation. Attach builds
 * at most one asset per model and stores it in a weak table keyed by that model; CreateInstance
 * hands out evaluators from it, and Release disposes and forgets it. The constructor checks the
 * graph hash, authenticates the source, and optionally hashes the source model file. For each
 * graph mesh it then proves that the render views cover the graph's output vertices exactly once
 * and rebuild its index list in order. On any failure it disposes the input meshes built so far
 * and rethrows.
 */
using System.Runtime.CompilerServices;
using RenraDex.Game.Rendering.Compact;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering;

public sealed class CompactCompanionAsset : IDisposable
{
    /// <summary>
    /// Entries are keyed by model reference and do not keep the model alive, so an asset is dropped
    /// along with its model.
    /// </summary>
    private static readonly ConditionalWeakTable<LoadedModel, CompactCompanionAsset> Assets = new();
    internal readonly LoadedModel Model;
    internal readonly CompactDependencyAsset Graph;
    internal readonly List<LoadedMesh> Inputs = new(), Outputs;
    internal readonly List<RenderBinding> RenderBindings = [];
    internal readonly Vector2[][] InputUV;
    internal readonly int InputVertexCount, OutputVertexCount;

    private CompactCompanionAsset(LoadedModel model, string directory)
    {
        Model = model;
        Graph = CompactDependencyAsset.Load(directory, Path.GetDirectoryName(Path.GetFullPath(model.SourcePath))!);
        // The graph file is read again, capped at 64 MiB, and hashed against the hash recorded by
        // Load, so a file that changed between the two reads is rejected.
        byte[] graph = CompactContentReader.ReadBytes(directory, "graph.json", 64L * 1024 * 1024);
        if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(graph)).Equals(Graph.GraphSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Compact graph changed during attachment.");
        using var json = System.Text.Json.JsonDocument.Parse(graph);
        string modelDirectory = Path.GetDirectoryName(Path.GetFullPath(model.SourcePath))!;
        CompactSourceAuthentication.Verify(model, json.RootElement, modelDirectory);
        if (json.RootElement.TryGetProperty("sourceModelSha256", out var sourceHash))
        {
            // The source model is hashed only when the graph names a hash; the read is capped at
            // 512 MiB.
            using var sourceModel = CompactContentReader.OpenRead(modelDirectory, Path.GetFileName(model.SourcePath), 512L * 1024 * 1024);
            if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(sourceModel))
                .Equals(sourceHash.GetString(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Compact dependencies require the authenticated source model.");
        }
        // LOD2 must already be installed, with at least one view per graph mesh, at most 32 extra
        // split views, and a base mesh list the same length as the graph's.
        if (!model.LodMeshes.TryGetValue(2, out var accepted) || accepted.Count < Graph.Meshes.Count ||
            accepted.Count > Graph.Meshes.Count + 32 || model.Meshes.Count != Graph.Meshes.Count)
            throw new InvalidDataException("Accepted compact LOD2 render layout must be installed first.");
        Outputs = accepted;
        InputUV = new Vector2[Graph.Meshes.Count][];
        try
        {
            foreach (var mesh in Graph.Meshes)
            {
                LoadedMesh original = model.Meshes[mesh.MeshIndex];
                if (original.SourceNodeName != mesh.NodeName || original.PrimitiveIndex != mesh.PrimitiveIndex ||
                    original.SourceVertices?.Length != mesh.SourceVertexCount)
                    throw new InvalidDataException("Compact source identity differs from accepted layout.");
                // The views of a graph mesh are the accepted meshes whose LodSourceMesh is this
                // original, compared by reference.
                LoadedMesh[] views = [.. accepted.Where(m => ReferenceEquals(m.LodSourceMesh, original))];
                if (views.Length == 0 || views.Distinct().Count() != views.Length)
                    throw new InvalidDataException("Missing or repeated compact render view.");
                bool[] seen = new bool[mesh.RenderVertexCount];
                List<int> reconstructed = [];
                foreach (var view in views)
                {
                    if (view.SourceNodeName != mesh.NodeName || view.PrimitiveIndex != mesh.PrimitiveIndex || view.SourceIndices is null)
                        throw new InvalidDataException("Compact render identity differs.");
                    int[]? map = view.CompactGraphVertexMap;
                    // A view without a map uses graph output vertices one-to-one, so it must be
                    // the only view of that mesh.
                    int count = map?.Length ?? mesh.RenderVertexCount;
                    if (view.SourceVertices?.Length != count || (map is null && views.Length != 1))
                        throw new InvalidDataException("Compact render view dimensions differ.");
                    for (int vertex = 0; vertex < count; vertex++)
                    {
                        int output = map is null ? vertex : map[vertex];
                        // Each graph output vertex may be claimed once; for example, views mapped
                        // [0,1,2] and [2,3] both claim vertex 2 and throw.
                        if ((uint)output >= (uint)seen.Length || seen[output])
                            throw new InvalidDataException("Compact view overlaps or leaves graph output bounds.");
                        seen[output] = true;
                    }
                    foreach (int index in view.SourceIndices)
                    {
                        if ((uint)index >= (uint)count)
                            throw new InvalidDataException("Compact view index outside vertices.");
                        // Indices are translated to graph vertex numbers and appended in view
                        // order, so concatenated views must equal mesh.Indices exactly.
                        reconstructed.Add(map is null ? index : map[index]);
                    }
                    RenderBindings.Add(new(view, mesh.MeshIndex, map));
                }
                if (seen.Any(value => !value) || !mesh.Indices.SequenceEqual(reconstructed.ToArray()))
                    throw new InvalidDataException("Compact views must reconstruct every original vertex and triangle in order.");

                // The map is copied, so the created mesh does not share the graph's SourceMap
                // array.
                int[] map2to1 = [.. mesh.SourceMap];
                var input = CompanionLodAsset.CreateMesh(original, 2, map2to1, [], 0f);
                input.Name = original.Name + "_COMPACT_INPUT";
                Inputs.Add(input);
                // UVs are stored under the graph's mesh index and later read by the instance as
                // constant input to the evaluator.
                InputUV[mesh.MeshIndex] = input.SourceVertices.Select(v => v.TextureCoordinate).ToArray();
                InputVertexCount += map2to1.Length;
                OutputVertexCount += mesh.RenderVertexCount;
            }
            // Every accepted LOD2 mesh must belong to some graph mesh; a leftover one leaves the
            // binding count short.
            if (RenderBindings.Count != Outputs.Count)
                throw new InvalidDataException("Unbound compact render view.");
        }
        catch
        {
            // Frees the input meshes created before the failure.
            Dispose();
            throw;
        }
    }

    public static void Attach(LoadedModel model, string packageDirectory)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (Assets.TryGetValue(model, out _))
            throw new InvalidOperationException("Compact dependencies already attached.");
        var asset = new CompactCompanionAsset(model, packageDirectory);
        // If Add throws because the key is already present, the new asset is disposed before
        // rethrowing.
        try { Assets.Add(model, asset); }
        catch { asset.Dispose(); throw; }
    }

    /// <summary>
    /// Returns null when no package is attached, and each call makes a new instance over the shared
    /// asset.
    /// </summary>
    internal static CompactCompanionInstance? CreateInstance(LoadedModel model) =>
        Assets.TryGetValue(model, out var asset) ? new(asset) : null;

    internal static void Release(LoadedModel model)
    {
        // The asset is disposed before being removed.
        if (Assets.TryGetValue(model, out var asset)) { asset.Dispose(); Assets.Remove(model); }
    }

    /// <summary>
    /// A null Map means view vertex i is graph output vertex i; otherwise view vertex i reads graph
    /// vertex Map[i].
    /// </summary>
    internal sealed record RenderBinding(LoadedMesh Mesh, int GraphIndex, int[]? Map);

    /// <summary>
    /// Only the input meshes are owned here; Outputs stay with the model.
    /// </summary>
    public void Dispose()
    {
        foreach (var mesh in Inputs) mesh.Dispose();
        Inputs.Clear();
    }
}
