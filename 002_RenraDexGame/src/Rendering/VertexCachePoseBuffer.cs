/*
 * Holds one animated pose for the meshes of a vertex cache, and exposes its positions and normals
 * through Pose. SampleTrack writes cache samples into each mesh's scratch vertices, and
 * CopySamples then moves them into the Positions and Normals arrays that Pose reads. For a
 * crossfade, call CaptureFrom with the outgoing buffer first, sample the new clip, and then call
 * BlendFromSnapshot. BlendFromSnapshot throws until a capture has happened.
 */
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering;

public sealed class VertexCachePoseBuffer
{
    /// <summary>
    /// Each entry is reached by the mesh itself through _meshes and by its LOD source through
    /// _sourceMeshes.
    /// </summary>
    private readonly Dictionary<LoadedMesh, MeshData> _meshes = new();
    private readonly Dictionary<LoadedMesh, MeshData> _sourceMeshes = new();
    private bool _hasSnapshot;

    public VertexCacheSet Owner { get; }
    public ModernPoseOverride Pose { get; } = new();
    public long ResidentBytes { get; }

    internal VertexCachePoseBuffer(VertexCacheSet owner,
        Dictionary<LoadedMesh, VertexPositionNormalTextureSkinned[]> rest,
        IReadOnlyList<LoadedMesh>? selectedMeshes = null)
    {
        Owner = owner;
        // If no meshes are selected, every mesh with rest data is used. A mesh whose source has no
        // rest data is skipped.
        foreach (var mesh in selectedMeshes ?? rest.Keys.ToArray())
        {
            var source = mesh.LodSourceMesh ?? mesh;
            if (!rest.TryGetValue(source, out var original))
                continue;

            var selected = mesh.LodSourceVertexIndices;
            // An LOD mesh keeps only its listed source vertices, in list order. Otherwise it gets
            // a full copy of the rest vertices.
            var scratch = selected is null
                ? (VertexPositionNormalTextureSkinned[])original.Clone()
                : selected.Select(i => original[i]).ToArray();
            var vertexCount = scratch.Length;
            var data = new MeshData
            {
                Scratch = scratch,
                SourceIndices = selected,
                Positions = new Vector3[vertexCount],
                Normals = new Vector3[vertexCount],
                FromPositions = new Vector3[vertexCount],
                FromNormals = new Vector3[vertexCount],
            };
            _meshes.Add(mesh, data);
            // Two meshes that share one source would make this Add throw.
            _sourceMeshes.Add(source, data);

            Pose.Add(mesh, data.Positions, data.Normals);
            // The 48 bytes are the four Vector3 arrays at 12 bytes per vertex each.
            ResidentBytes += vertexCount * (System.Runtime.InteropServices.Marshal.SizeOf<VertexPositionNormalTextureSkinned>() + 48L);
        }

        // Seeds the output arrays with the rest pose.
        CopySamples();
    }

    internal void SampleTrack(LoadedMesh source, VertexCacheTrack track, float time, bool loop)
    {
        if (!_sourceMeshes.TryGetValue(source, out var data))
            return;

        // A mesh with a vertex subset passes its indices to the track. Full meshes choose wrapping
        // or clamped time from loop.
        if (data.SourceIndices is { } indices)
            track.SampleSelected(time, indices, data.Scratch, loop);
        else if (loop)
            track.Sample(time, data.Scratch);
        else
            track.SampleClamped(time, data.Scratch);
    }

    internal void CopySamples()
    {
        foreach (var mesh in _meshes.Values)
        {
            for (var i = 0; i < mesh.Scratch.Length; i++)
            {
                mesh.Positions[i] = mesh.Scratch[i].Position;
                mesh.Normals[i] = mesh.Scratch[i].Normal;
            }
        }
    }

    public void Sample(string clipName, float time) => Owner.SamplePose(this, clipName, time);

    public void CaptureFrom(VertexCachePoseBuffer source)
    {
        // Meshes are matched by key, so both buffers must come from the same cache and hold the
        // same meshes.
        if (!ReferenceEquals(Owner, source.Owner) ||
            !_meshes.Keys.ToHashSet().SetEquals(source._meshes.Keys))
            throw new ArgumentException("Snapshot belongs to another cache or LOD layout.");

        foreach (var (mesh, destination) in _meshes)
        {
            var origin = source._meshes[mesh];
            // Only the output arrays of the source are copied, so the source's scratch data plays
            // no part in the blend.
            Array.Copy(origin.Positions, destination.FromPositions, destination.Positions.Length);
            Array.Copy(origin.Normals, destination.FromNormals, destination.Normals.Length);
        }

        _hasSnapshot = true;
    }

    public void BlendFromSnapshot(float weight)
    {
        if (!_hasSnapshot) throw new InvalidOperationException("Capture an outgoing pose first.");
        if (!float.IsFinite(weight) || weight is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(weight));
        // A weight of 1 shows the new sample only. A weight of 0 shows the snapshot only.
        if (weight == 1f)
        {
            CopySamples();
            return;
        }

        foreach (var mesh in _meshes.Values)
        {
            for (var i = 0; i < mesh.Positions.Length; i++)
            {
                if (weight == 0f)
                {
                    mesh.Positions[i] = mesh.FromPositions[i];
                    mesh.Normals[i] = mesh.FromNormals[i];
                    continue;
                }
                // Worked example: from (0,0,0) to (4,0,0) at weight 0.25 gives (1,0,0).
                mesh.Positions[i] = Vector3.Lerp(mesh.FromPositions[i], mesh.Scratch[i].Position, weight);
                var normal = Vector3.Lerp(mesh.FromNormals[i], mesh.Scratch[i].Normal, weight);
                // Opposite normals cancel out at the midpoint, for example (1,0,0) and (-1,0,0) at
                // weight 0.5. In that case Up stands in for the zero-length vector.
                mesh.Normals[i] = normal.LengthSquared() > 1e-12f ? Vector3.Normalize(normal) : Vector3.Up;
            }
        }
    }

    private sealed class MeshData
    {
        /// <summary>
        /// Scratch holds full sampled vertices. Positions and Normals are the arrays registered
        /// with Pose. The From arrays hold the captured snapshot.
        /// </summary>
        public required VertexPositionNormalTextureSkinned[] Scratch;
        public int[]? SourceIndices;
        public required Vector3[] Positions;
        public required Vector3[] Normals;
        public required Vector3[] FromPositions;
        public required Vector3[] FromNormals;
    }
}
