/*
 * Holds one selected primitive's identifiers, index buffer, vertex map, fallback material UVs and
 * its compiled position, normal and optional UV graphs. The arrays are stored as passed and
 * exposed only as read-only spans. The node counts let the evaluator size its shared scratch
 * buffer.
 */
namespace RenraDex.Game.Rendering.Compact;

using System.Text.Json;
using Microsoft.Xna.Framework;

/// <summary>A compact selected primitive.  Its vertex remap/topology are immutable and independent.</summary>
public sealed class CompactMesh
{
    private readonly int[] map;
    private readonly int[] indices;
    private readonly Vector2[] materialUV;

    public int MeshIndex { get; }
    public string NodeName { get; }
    public int PrimitiveIndex { get; }
    public int SourceVertexCount { get; }
    public int RenderVertexCount { get; }
    public ReadOnlySpan<int> SourceMap => map;
    public ReadOnlySpan<int> Indices => indices;
    public ReadOnlySpan<Vector2> MaterialUV => materialUV;
    /// <summary>
    /// Decides whether the evaluator runs UVGraph or copies MaterialUV into the output.
    /// </summary>
    public bool HasGeometricUVGraph => UVGraph != null;
    public int PositionNodeCount => P.Nodes.Length;
    public int NormalNodeCount => N.Nodes.Length;
    /// <summary>
    /// This is zero when there is no UV graph, so a missing graph never raises the scratch size.
    /// </summary>
    public int UVNodeCount => UVGraph?.Nodes.Length ?? 0;

    internal CompiledGraph P { get; }
    internal CompiledGraph N { get; }
    internal CompiledGraph? UVGraph { get; }

    internal CompactMesh(int mi, string name, int pi, int sc, int n, int[] sm, int[] ix, Vector2[] uv,
        CompiledGraph p, CompiledGraph normal, CompiledGraph? ug)
    {
        MeshIndex = mi; NodeName = name; PrimitiveIndex = pi; SourceVertexCount = sc; RenderVertexCount = n;
        map = sm; indices = ix; materialUV = uv; P = p; N = normal; UVGraph = ug;
    }
}
