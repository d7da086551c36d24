/*
 * Computes per-vertex normals for a fixed triangle list by adding the unnormalized face cross
 * products around each vertex, which weights each face by its area, and then normalizing. Where
 * the faces around a vertex mostly cancel, or none exist, a supplied fallback normal is used
 * instead. Indices are checked and copied once in the constructor, and the two scratch arrays are
 * reused on every call.
 */
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

public sealed class ClothSurfaceNormals
{
    /// <summary>
    /// If the summed normal's length is at most 1e-4 times the sum of the face magnitudes, the
    /// surface is treated as folded. Two equal faces facing opposite ways sum to zero and use the
    /// fallback.
    /// </summary>
    private const float MinimumAreaCoherence = 0.0001f;
    private readonly int[] _indices;
    private readonly Vector3[] _sums;
    private readonly float[] _unsignedAreas;

    public int VertexCount => _sums.Length;

    public ClothSurfaceNormals(int vertexCount, int[] indices)
    {
        ArgumentNullException.ThrowIfNull(indices);
        if (vertexCount <= 0) throw new ArgumentOutOfRangeException(nameof(vertexCount));
        if (indices.Length % 3 != 0) throw new ArgumentException("Expected triangle indices.", nameof(indices));
        foreach (var index in indices)
        {
            if ((uint)index >= (uint)vertexCount) throw new ArgumentOutOfRangeException(nameof(indices));
        }
        // Cloned so that later edits to the caller's array cannot reach this object.
        _indices = (int[])indices.Clone();
        _sums = new Vector3[vertexCount];
        _unsignedAreas = new float[vertexCount];
    }

    public void Recalculate(ReadOnlySpan<Vector3> positions, ReadOnlySpan<Vector3> fallbackNormals, Span<Vector3> output)
    {
        if (positions.Length != VertexCount || fallbackNormals.Length != VertexCount || output.Length != VertexCount)
            throw new ArgumentException("Surface normal buffer counts differ.");
        if (positions.Overlaps(output))
            throw new ArgumentException("Output must not alias positions.");
        // Sharing the same start allows in-place use, because each fallback value is read just
        // before its own output slot is written.
        if (fallbackNormals.Overlaps(output, out var fallbackOffset) && fallbackOffset != 0)
            throw new ArgumentException("Fallback and output may only overlap with an identical start.");

        // All inputs are checked before any output is written.
        for (var i = 0; i < VertexCount; i++)
        {
            if (!FiniteVector(positions[i]) || !FiniteVector(fallbackNormals[i]))
                throw new ArgumentException("Surface normal inputs must be finite.");
        }

        Array.Clear(_sums);
        Array.Clear(_unsignedAreas);
        for (var i = 0; i < _indices.Length; i += 3)
        {
            var a = _indices[i];
            var b = _indices[i + 1];
            var c = _indices[i + 2];
            var cross = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
            _sums[a] += cross;
            _sums[b] += cross;
            _sums[c] += cross;
            // Computed in double so that squaring large components cannot overflow.
            var magnitude = (float)Math.Sqrt((double)cross.X * cross.X + (double)cross.Y * cross.Y + (double)cross.Z * cross.Z);
            _unsignedAreas[a] += magnitude;
            _unsignedAreas[b] += magnitude;
            _unsignedAreas[c] += magnitude;
        }

        for (var i = 0; i < VertexCount; i++)
        {
            var sum = _sums[i];
            var lengthSquared = sum.LengthSquared();
            if (!FiniteVector(sum) || !float.IsFinite(lengthSquared) || !float.IsFinite(_unsignedAreas[i]))
                throw new ArgumentException("Surface normal accumulation overflowed.");

            var threshold = (double)MinimumAreaCoherence * _unsignedAreas[i];
            if (lengthSquared <= 0.00000000000000000001f || lengthSquared <= threshold * threshold)
            {
                sum = fallbackNormals[i];
                // Dividing by the largest component first keeps normalization safe for very small
                // or very large fallbacks. A zero fallback yields UnitY.
                var scale = MathF.Max(MathF.Abs(sum.X), MathF.Max(MathF.Abs(sum.Y), MathF.Abs(sum.Z)));
                sum = scale > 0 ? Vector3.Normalize(sum / scale) : Vector3.UnitY;
            }
            else
            {
                sum /= MathF.Sqrt(lengthSquared);
            }
            output[i] = sum;
        }
    }

    private static bool FiniteVector(Vector3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}
