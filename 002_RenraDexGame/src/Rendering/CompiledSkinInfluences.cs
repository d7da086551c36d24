using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoGameMatrix = Microsoft.Xna.Framework.Matrix;
using SpriteBatch = Microsoft.Xna.Framework.Graphics.SpriteBatch;
using TextureFilter = Microsoft.Xna.Framework.Graphics.TextureFilter;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// Compiled owner for one mesh's immutable sparse skin influences. The record owns its offset and
    /// packed arrays outright. Only populated bones with finite positive weight participate; a
    /// degenerate source keeps its rest pose rather than dividing by an absent denominator.
    /// </summary>
    public sealed class CompiledSkinInfluences
    {
        private readonly VertexSkinInfluences[] _source;
        private readonly int[] _offsets;
        private readonly float[] _totals;
        private readonly Influence[] _active;

        /// <summary>Resolved runtime/model bone capacity. The renderer drops joints outside this range.</summary>
        public int BoneCount { get; }

        /// <summary>Number of source vertices this compiled record covers.</summary>
        public int VertexCount => _source.Length;

        /// <summary>Total active joint-weight pairs across all vertices.</summary>
        public int ActiveInfluenceCount => _active.Length;

        public CompiledSkinInfluences(VertexSkinInfluences[] source, int boneCount)
        {
            ArgumentNullException.ThrowIfNull(source);
            ArgumentOutOfRangeException.ThrowIfNegative(boneCount);

            _source = source;
            BoneCount = boneCount;
            // One extra slot lets vertex v read its range as _offsets[v] to _offsets[v + 1]
            // without a bounds special case; the last entry is set after the loop.
            _offsets = new int[source.Length + 1];
            _totals = new float[source.Length];

            // Capacity assumes about two influences per vertex; more only triggers list growth.
            List<Influence> active = new(source.Length * 2);
            for (int v = 0; v < source.Length; v++)
            {
                _offsets[v] = active.Count;
                VertexSkinInfluences influences = source[v];
                float total = 0f;
                // Every vertex exposes exactly eight joint/weight slots.
                for (int slot = 0; slot < 8; slot++)
                {
                    float weight = influences.Weight(slot);
                    int joint = influences.Joint(slot);
                    // NaN, infinite, zero or negative weights and joints outside [0, boneCount)
                    // are dropped, so a vertex whose slots all fail gets an empty range and a zero
                    // total.
                    if (!float.IsFinite(weight)
                        || weight <= 0f
                        || joint < 0
                        || joint >= boneCount)
                    {
                        continue;
                    }

                    active.Add(new Influence(joint, weight));
                    // The total is the sum of kept weights only; weights 0.5 and 0.25 give 0.75,
                    // and dividing by it rescales them to two thirds and one third.
                    total += weight;
                }

                _totals[v] = total;
            }

            _offsets[source.Length] = active.Count;
            _active = active.ToArray();
        }

        /// <summary>
        /// True when this compiled record still owns the current influence source and resolved pose size.
        /// Reference identity is the source-data invalidation boundary.
        /// </summary>
        public bool Matches(VertexSkinInfluences[] source, int boneCount)
            => ReferenceEquals(_source, source) && BoneCount == boneCount;

        /// <summary>
        /// Applies this snapshot's normalized influence sum. Cached meshes and meshes without full
        /// influences keep their source pose verbatim; full meshes divide by accumulated influence
        /// rather than assuming 1.0.
        /// </summary>
        public void DeformVertex(
            LoadedMesh mesh,
            int index,
            MonoGameMatrix[] boneMatrices,
            out Vector3 position,
            out Vector3 normal)
        {
            VertexPositionNormalTextureSkinned vertex = mesh.SourceVertices[index];
            position = vertex.Position;
            normal = vertex.Normal;

            if (mesh.VertexCacheActive || mesh.FullSkinInfluences is null)
            {
                return;
            }

            float total = _totals[index];
            // A total at or near zero means no usable influence, so the rest pose is kept rather
            // than dividing by it.
            if (total <= 0.00000001f)
            {
                return;
            }

            Vector3 weightedPosition = Vector3.Zero;
            Vector3 weightedNormal = Vector3.Zero;
            for (int i = _offsets[index], end = _offsets[index + 1]; i < end; i++)
            {
                Influence influence = _active[i];
                // Joints were checked against BoneCount at compile time, so boneMatrices must hold
                // at least that many entries.
                MonoGameMatrix boneMatrix = boneMatrices[influence.Joint];
                weightedPosition += Vector3.Transform(vertex.Position, boneMatrix) * influence.Weight;
                weightedNormal += Vector3.TransformNormal(vertex.Normal, boneMatrix) * influence.Weight;
            }

            position = weightedPosition / total;
            // Normals are renormalized instead of divided by the total; a near-zero blend falls
            // back to the rest normal.
            normal = weightedNormal.LengthSquared() > 0.000000000001f
                ? Vector3.Normalize(weightedNormal)
                : vertex.Normal;
        }

        private readonly record struct Influence(int Joint, float Weight);
    }
}
