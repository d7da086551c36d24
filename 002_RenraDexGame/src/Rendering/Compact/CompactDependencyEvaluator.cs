/*
 * Evaluates a mesh's compiled position, normal and optional UV graphs over caller-supplied
 * selected source values and writes one result per render vertex. A single scratch buffer, sized
 * at construction to the largest graph of any mesh, is shared by all three graph runs. Each run's
 * outputs are therefore copied out before the next run overwrites it. Run walks nodes in stored
 * order, and Mix fixes the float arithmetic order.
 */
namespace RenraDex.Game.Rendering.Compact;

using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

/// <summary>
/// Independent per-primitive evaluator of the emitted finite operation graph.
/// </summary>
public sealed class CompactDependencyEvaluator
{
    private readonly CompactDependencyAsset asset;
    private readonly Vector3[] scratch;

    /// <summary>
    /// The cast to long before multiplying keeps the byte count from overflowing int; each Vector3
    /// is 12 bytes.
    /// </summary>
    public long ScratchBytes => (long)scratch.Length * Unsafe.SizeOf<Vector3>();

    internal CompactDependencyEvaluator(CompactDependencyAsset a)
    {
        asset = a;
        // Max over an empty mesh list throws, so the asset needs at least one mesh; slot i of
        // scratch holds node i of whichever graph is running.
        scratch = new Vector3[a.Meshes.Max(m => Math.Max(m.PositionNodeCount, Math.Max(m.NormalNodeCount, m.UVNodeCount)))];
    }

    public void EvaluateMesh(int meshIndex, ReadOnlySpan<Vector3> selectedP, ReadOnlySpan<Vector3> selectedN, ReadOnlySpan<Vector2> selectedUV,
        Span<Vector3> outP, Span<Vector3> outN, Span<Vector2> outUV)
    {
        // The uint cast folds negative indices into the same upper-bound check.
        if ((uint)meshIndex >= asset.Meshes.Count) throw new ArgumentOutOfRangeException(nameof(meshIndex));
        var m = asset.Meshes[meshIndex];
        int selected = m.SourceMap.Length, n = m.RenderVertexCount;
        if (selectedP.Length != selected || selectedN.Length != selected || (m.HasGeometricUVGraph && selectedUV.Length != selected)
            || outP.Length < n || outN.Length < n || outUV.Length < n)
            throw new ArgumentException("Selected input/output cardinality");
        // Outputs are written while inputs are still being read, so overlapping spans are
        // rejected.
        if (selectedP.Overlaps(outP) || selectedP.Overlaps(outN) || selectedN.Overlaps(outP) || selectedN.Overlaps(outN)
            || outP.Overlaps(outN) || selectedUV.Overlaps(outUV))
            throw new ArgumentException("Input/output spans must not alias");

        Run(m.P, selectedP, default);
        // The copy has to happen here, because the normal run below reuses and overwrites scratch.
        for (int i = 0; i < n; i++) outP[i] = scratch[m.P.Outputs[i]];
        Run(m.N, selectedN, default);
        for (int i = 0; i < n; i++) outN[i] = scratch[m.N.Outputs[i]];
        var uvg = m.UVGraph;
        if (uvg != null)
        {
            // An empty source span makes source nodes read from uv instead, with Z set to 0; Z of
            // each result is dropped below.
            Run(uvg, default, selectedUV);
            for (int i = 0; i < n; i++) { var v = scratch[uvg.Outputs[i]]; outUV[i] = new Vector2(v.X, v.Y); }
        }
        else m.MaterialUV.CopyTo(outUV);
    }

    private void Run(CompiledGraph g, ReadOnlySpan<Vector3> source, ReadOnlySpan<Vector2> uv)
    {
        for (int i = 0; i < g.Nodes.Length; i++)
        {
            var node = g.Nodes[i];
            Vector3 v;
            switch (node.Op)
            {
                case 0: v = source.IsEmpty ? new Vector3(uv[node.A], 0) : source[node.A]; break;
                case 1:
                {
                    var a = scratch[node.A]; var b = scratch[node.B]; var c2 = scratch[node.C];
                    // Weighted sum per component: X values 1, 2 and 4 with weights 0.5, 0.25 and
                    // 0.25 give 0.5 + 0.5 + 1 = 2.
                    v = new Vector3(Mix(a.X, b.X, c2.X, node.X, node.Y, node.Z), Mix(a.Y, b.Y, c2.Y, node.X, node.Y, node.Z), Mix(a.Z, b.Z, c2.Z, node.X, node.Y, node.Z));
                    break;
                }
                // Rounds each component to half precision and back to float.
                case 2: { var a = scratch[node.A]; v = new((float)(Half)a.X, (float)(Half)a.Y, (float)(Half)a.Z); break; }
                default:
                {
                    // Passing a as both values and weights yields the squared length; for (3,4,0)
                    // len is 25, inv is 0.2 and the result is (0.6,0.8,0).
                    var a = scratch[node.A]; float len = Mix(a.X, a.Y, a.Z, a.X, a.Y, a.Z);
                    if (!float.IsFinite(len) || len < 1e-20f) throw new InvalidDataException("Invalid normal length");
                    float inv = 1f / MathF.Sqrt(len); v = new(a.X * inv, a.Y * inv, a.Z * inv); break;
                }
            }
            if (!CompactDependencyAsset.Finite(v)) throw new InvalidDataException("Nonfinite graph evaluation");
            // Inputs always have lower indices, so earlier iterations of this loop have already
            // filled the slots being read.
            scratch[i] = v;
        }
    }

    // Strict binary32 order.  No implicit/fused multiply-add may alter any bit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static float Mix(float a, float b, float c, float x, float y, float z)
    {
        // The sum evaluates as (p+q)+r, the left-add order that Parse requires in the arithmetic
        // tag.
        float p = a * x; float q = b * y; float r = c * z;
        return p + q + r;
    }
}
