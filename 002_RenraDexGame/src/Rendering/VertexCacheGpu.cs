/*
 * Packs a per-vertex animation cache into a GPU texture and tracks how much of a byte limit has
 * been spent doing so. The layout sizes the texture and places the data frame by frame, then
 * vertex by vertex, with two slots per vertex: slot 1 for the normal and slot 0 otherwise. The
 * budget hands out disposable reservations under a lock. A binding maps the vertices a mesh
 * outputs to the source vertices stored in the cache. When its map is null, each output vertex
 * reads the source vertex with the same index.
 */
using System.Buffers;
using System.IO.Compression;
using System.Numerics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

public readonly record struct VertexCacheFrameSelection(int FrameA, int FrameB, float Fraction);

public sealed record VertexCacheGpuSource(
    string ClipName,
    LoadedMesh Mesh,
    bool Loop,
    VertexCacheTrack Track);

public sealed record VertexCacheGpuOptions(
    bool Enabled = false,
    int MaxTextureDimension = 8192,
    int PreferredWidth = 2048);

public readonly record struct VertexCacheGpuLayout(
    int Width, int Height, int VertexCount, int SampleCount)
{
    private const int ChannelsPerSample = 2;
    /// <summary>
    /// Worked example: a 2048 by 30 texture gives 2048 * 30 * 2 * 4 = 491520 bytes.
    /// </summary>
    public long Bytes => (long)Width * Height * ChannelsPerSample * sizeof(uint);
    public long DataTexels => (long)VertexCount * SampleCount * ChannelsPerSample;

    public static VertexCacheGpuLayout Create(
        int vertices, int samples, int maximumDimension, int preferredWidth)
    {
        // The minimums keep the payload at least 4 and the width at least 2.
        if (vertices <= 0 || samples < 2 ||
            maximumDimension is < 2 or > 16384 || preferredWidth < 2)
            throw new ArgumentOutOfRangeException(nameof(vertices));

        // Worked example: 1000 vertices and 30 samples with preferred width 2048 give a payload of
        // 60000. The width is min(60000, 2048) = 2048. The height is ceil(60000 / 2048) = 30.
        var payload = checked((long)vertices * samples * ChannelsPerSample);
        var width = (int)Math.Min(payload, Math.Min(preferredWidth, maximumDimension));
        // An even width keeps each vertex's pair of slots, which starts at an even index, in one
        // row.
        width -= width % ChannelsPerSample;
        var height = (payload + width - 1) / width;
        if (height > maximumDimension)
            throw new InvalidDataException("Cache track exceeds texture capacity.");
        return new VertexCacheGpuLayout(width, (int)height, vertices, samples);
    }

    public int TexelIndex(int frame, int sourceVertex, bool normal)
    {
        // The unsigned casts reject negative values and values that are too large in a single
        // comparison.
        if ((uint)frame >= (uint)SampleCount || (uint)sourceVertex >= (uint)VertexCount)
            throw new ArgumentOutOfRangeException(nameof(sourceVertex));
        return checked((frame * VertexCount + sourceVertex) * ChannelsPerSample + (normal ? 1 : 0));
    }
}

public sealed class VertexCacheGpuBudget
{
    private readonly object _gate = new();
    private long _reserved;

    public long LimitBytes { get; }
    public long ReservedBytes { get { lock (_gate) return _reserved; } }

    public VertexCacheGpuBudget(long limitBytes)
    {
        if (limitBytes < 0) throw new ArgumentOutOfRangeException(nameof(limitBytes));
        LimitBytes = limitBytes;
    }

    internal IDisposable? TryReserve(long bytes)
    {
        lock (_gate)
        {
            // Comparing against the remaining room, rather than adding bytes to _reserved, keeps
            // the sum from overflowing. Zero and negative requests get null.
            if (bytes <= 0 || bytes > LimitBytes - _reserved) return null;
            _reserved += bytes;
            return new Reservation(this, bytes);
        }
    }

    private sealed class Reservation(VertexCacheGpuBudget owner, long bytes) : IDisposable
    {
        private long _bytes = bytes;
        private VertexCacheGpuBudget? _owner = owner;

        public void Dispose()
        {
            // The exchange lets only the first Dispose call return the bytes, so a repeated
            // dispose can't release them twice.
            if (Interlocked.Exchange(ref _owner, null) is not { } budget) return;
            lock (budget._gate) budget._reserved -= _bytes;
        }
    }
}

public sealed class VertexCacheGpuBinding
{
    private readonly int[]? _map;

    internal VertexCacheGpuBank Owner { get; }
    internal int TrackIndex { get; }
    public int VertexCount { get; }
    public bool IsIdentity => _map is null;
    public ReadOnlyMemory<int> SourceVertexMap => _map;

    internal VertexCacheGpuBinding(
        VertexCacheGpuBank owner, int trackIndex, int sourceCount, int[]? map)
    {
        Owner = owner;
        TrackIndex = trackIndex;
        if (map is not null)
        {
            // Value-copy the caller's mapping so later changes to it have no effect here.
            if (map.Length == 0 || map.Any(i => (uint)i >= (uint)sourceCount))
                throw new InvalidDataException("Invalid GPU cache source vertex map.");
            _map = (int[])map.Clone();
        }
        // The map length decides the output count. Without a map, the output count equals the
        // source count.
        VertexCount = _map?.Length ?? sourceCount;
    }

    public int SourceVertex(int outputVertex)
    {
        if ((uint)outputVertex >= (uint)VertexCount)
            throw new ArgumentOutOfRangeException(nameof(outputVertex));
        return _map?[outputVertex] ?? outputVertex;
    }
}
