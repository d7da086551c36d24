using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Mesh simplification via iterative shortest-edge collapse.
/// Reduces triangle count while preserving visual shape — used for LOD generation.
/// </summary>
public static class MeshDecimator
{
    /// <summary>
    /// Creates a decimated version of the source mesh.
    /// </summary>
    /// <param name="sourceMesh">Original loaded mesh with CPU-side vertex/index data</param>
    /// <param name="targetRatio">Fraction of original triangles to keep (0.0-1.0)</param>
    /// <param name="graphicsDevice">MonoGame GPU device for buffer creation</param>
    /// <param name="lodLevel">LOD tier index for naming</param>
    /// <returns>New LoadedMesh with reduced geometry, or null if decimation failed</returns>
    public static LoadedMesh Decimate(LoadedMesh sourceMesh, float targetRatio, GraphicsDevice graphicsDevice, int lodLevel)
    {
        if (sourceMesh.SourceVertices == null || sourceMesh.SourceIndices == null)
            return null;

        var srcVerts = sourceMesh.SourceVertices;
        var srcIndices = sourceMesh.SourceIndices;
        int origTriCount = srcIndices.Length / 3;

        if (origTriCount < 32)
            return null; // Too small to decimate

        // Truncation toward zero, floored at 4: 100 triangles at 0.37 gives 37, and 40 triangles
        // at 0.05 gives 4, not 2.
        int targetTriCount = Math.Max(4, (int)(origTriCount * targetRatio));
        // A ratio of 1.0 or more, or a floor of 4 that is not below the original count, leaves
        // nothing to remove, so no LOD is built.
        if (targetTriCount >= origTriCount)
            return null;

        // Edge-collapse decimation
        var result = CollapseEdges(srcVerts, srcIndices, targetTriCount);
        var newVerts = result.vertices;
        var newIndices = result.indices;

        // Collapsing can drop more triangles than asked, because one merge may kill several at
        // once, so the result is checked again here.
        if (newIndices.Length < 12) // Less than 4 triangles — degenerate
            return null;

        // Build GPU buffers
        bool useUInt32 = newVerts.Length > 65535;
        var vb = new VertexBuffer(
            graphicsDevice,
            VertexPositionNormalTextureSkinned.VertexDeclaration,
            newVerts.Length,
            BufferUsage.WriteOnly);
        vb.SetData(newVerts);

        IndexBuffer ib;
        if (useUInt32)
        {
            ib = new IndexBuffer(graphicsDevice, IndexElementSize.ThirtyTwoBits, newIndices.Length, BufferUsage.WriteOnly);
            ib.SetData(newIndices);
        }
        else
        {
            // Narrowing to ushort only runs when every vertex index fits in 0..65535, since
            // indices never exceed newVerts.Length - 1.
            var uint16 = Array.ConvertAll(newIndices, i => (ushort)i);
            ib = new IndexBuffer(graphicsDevice, IndexElementSize.SixteenBits, uint16.Length, BufferUsage.WriteOnly);
            ib.SetData(uint16);
        }

        // Bounds are copied from the source rather than recomputed; averaged positions stay
        // between their two endpoints, so the original box still encloses them.
        return new LoadedMesh
        {
            Name = $"{sourceMesh.Name}_LOD{lodLevel}",
            VertexBuffer = vb,
            IndexBuffer = ib,
            PrimitiveCount = newIndices.Length / 3,
            TextureId = sourceMesh.TextureId,
            BoundsMin = sourceMesh.BoundsMin,
            BoundsMax = sourceMesh.BoundsMax,
            SourceVertices = newVerts,
            SourceIndices = newIndices,
            InitialMatrix = sourceMesh.InitialMatrix,
            Texture = sourceMesh.Texture,
            IsModern = sourceMesh.IsModern,
            MaterialDoubleSided = sourceMesh.MaterialDoubleSided,
            NeedsAlphaBlend = sourceMesh.NeedsAlphaBlend,
            UsesAlphaMask = sourceMesh.UsesAlphaMask,
            LodLevel = lodLevel,
        };
    }

    /// <summary>
    /// Simplified edge-collapse: iteratively merge shortest edges until target triangle count is reached.
    /// Vertices are remapped through a deletion chain to avoid stale references.
    /// </summary>
    private static (VertexPositionNormalTextureSkinned[] vertices, int[] indices) CollapseEdges(
        VertexPositionNormalTextureSkinned[] srcVerts, int[] srcIndices, int targetTriCount)
    {
        // Positions are averaged into verts as collapses happen, while srcVerts and srcIndices are
        // never written.
        int vertCount = srcVerts.Length;
        int triCount = srcIndices.Length / 3;

        // Working copy of vertices — collapsed vertices update this
        var verts = new VertexPositionNormalTextureSkinned[vertCount];
        Array.Copy(srcVerts, verts, vertCount);

        // Copy indices
        var indices = new int[srcIndices.Length];
        Array.Copy(srcIndices, indices, srcIndices.Length);

        // remap[i] = index of the vertex that vertex i was collapsed INTO
        // Identity = vertex stays as-is
        var remap = new int[vertCount];
        for (int i = 0; i < vertCount; i++)
            remap[i] = i;

        // Build vertex-to-triangle adjacency
        var vertTris = new List<int>[vertCount];
        for (int i = 0; i < vertCount; i++)
            vertTris[i] = new List<int>();

        for (int t = 0; t < triCount; t++)
        {
            int idx = t * 3;
            vertTris[indices[idx]].Add(t);
            vertTris[indices[idx + 1]].Add(t);
            vertTris[indices[idx + 2]].Add(t);
        }

        // Track which triangles are alive
        var triAlive = new bool[triCount];
        Array.Fill(triAlive, true);
        int currentTriCount = triCount;

        // Build edge list (each edge stored once, min vertex first)
        var edgeSet = new HashSet<(int, int)>();
        for (int t = 0; t < triCount; t++)
        {
            int tri = t * 3;
            int v0 = indices[tri], v1 = indices[tri + 1], v2 = indices[tri + 2];
            edgeSet.Add(v0 < v1 ? (v0, v1) : (v1, v0));
            edgeSet.Add(v1 < v2 ? (v1, v2) : (v2, v1));
            edgeSet.Add(v0 < v2 ? (v0, v2) : (v2, v0));
        }

        // Edges are sorted once by their original lengths. Later collapses move vertices, but the
        // order is never updated, so "shortest" only refers to the starting geometry.
        var edges = edgeSet.ToList();
        edges.Sort((a, b) =>
        {
            float da = Vector3.DistanceSquared(verts[a.Item1].Position, verts[a.Item2].Position);
            float db = Vector3.DistanceSquared(verts[b.Item1].Position, verts[b.Item2].Position);
            return da.CompareTo(db);
        });

        int edgeIndex = 0;
        // The loop stops early when the edge list runs out, so the result can have more triangles
        // than targetTriCount.
        while (currentTriCount > targetTriCount && edgeIndex < edges.Count)
        {
            var (va, vb) = edges[edgeIndex++];

            // Follow collapse chains to find current representatives
            va = FollowRemap(remap, va);
            vb = FollowRemap(remap, vb);

            // Both ends have already been merged into the same vertex through earlier collapses.
            if (va == vb)
                continue;

            var vA = verts[va];
            var vB = verts[vb];
            var avgPos = (vA.Position + vB.Position) * 0.5f;

            // Bone indices: keep from higher-tri-count vertex
            var heavierVertex = vertTris[va].Count >= vertTris[vb].Count ? vA : vB;

            // Summed normal, renormalized
            var weightedNormal = vA.Normal + vB.Normal;
            float wnLen = weightedNormal.Length();
            // Opposite normals sum to roughly zero, which cannot be normalised, so the heavier
            // vertex's normal is used instead.
            var avgNormal = wnLen > 0.001f ? weightedNormal / wnLen : heavierVertex.Normal;

            verts[va] = new VertexPositionNormalTextureSkinned(
                avgPos, avgNormal, heavierVertex.TextureCoordinate,
                (int)heavierVertex.BoneIndex1, (int)heavierVertex.BoneIndex2,
                heavierVertex.BoneWeight1, heavierVertex.BoneWeight2);

            // vb now forwards to va. va is always a chain root here, so this link never forms a
            // cycle.
            remap[vb] = va;

            // Repoint triangles of the collapsed vertex — remove degenerate ones
            foreach (int t in vertTris[vb])
            {
                if (!triAlive[t])
                    continue;

                int base2 = t * 3;
                for (int s = 0; s < 3; s++)
                {
                    // Every corner is resolved to its chain root, so indices from earlier
                    // collapses are brought up to date along with vb.
                    if (FollowRemap(remap, indices[base2 + s]) == vb)
                        indices[base2 + s] = va;
                    else
                        indices[base2 + s] = FollowRemap(remap, indices[base2 + s]);
                }

                int i0 = indices[base2], i1 = indices[base2 + 1], i2 = indices[base2 + 2];
                // A triangle that has two corners on the same vertex has zero area, so it stops
                // counting toward currentTriCount.
                if (i0 == i1 || i1 == i2 || i0 == i2)
                {
                    triAlive[t] = false;
                    currentTriCount--;
                }
            }

            // vb's triangle list moves to va, including dead ones, which later passes skip by
            // checking triAlive. This keeps the adjacency complete for further collapses of va.
            vertTris[va].AddRange(vertTris[vb]);
            vertTris[vb].Clear();
        }

        // Compact: build final lean vertex array from surviving triangles
        var compact = new Dictionary<int, int>();
        var newIndices = new List<int>();

        for (int t = 0; t < triCount; t++)
        {
            if (!triAlive[t])
                continue;

            // Triangles that never touched a collapsed vertex still hold stale indices, so each
            // corner is resolved again here.
            int i0 = FollowRemap(remap, indices[t * 3]);
            int i1 = FollowRemap(remap, indices[t * 3 + 1]);
            int i2 = FollowRemap(remap, indices[t * 3 + 2]);

            if (i0 == i1 || i1 == i2 || i0 == i2)
                continue;

            // New indices are handed out in order of first use, so vertices that no surviving
            // triangle uses are dropped.
            if (!compact.TryGetValue(i0, out int ci0)) { ci0 = compact.Count; compact[i0] = ci0; }
            if (!compact.TryGetValue(i1, out int ci1)) { ci1 = compact.Count; compact[i1] = ci1; }
            if (!compact.TryGetValue(i2, out int ci2)) { ci2 = compact.Count; compact[i2] = ci2; }

            newIndices.Add(ci0);
            newIndices.Add(ci1);
            newIndices.Add(ci2);
        }

        var newVerts = new VertexPositionNormalTextureSkinned[compact.Count];
        foreach (var (oldIdx, newIdx) in compact)
            newVerts[newIdx] = verts[oldIdx];

        return (newVerts, newIndices.ToArray());
    }

    /// <summary>
    /// Follows the collapse chain to find the current representative of a vertex.
    /// </summary>
    private static int FollowRemap(int[] remap, int v)
    {
        // This terminates because links only point from a merged vertex to a root, so a chain
        // never revisits a vertex.
        while (remap[v] != v)
            v = remap[v];
        return v;
    }
}
