/*
 * Decodes a vertex-animation cache (an optionally Zstd-compressed buffer with a 16-byte header,
 * then per-sample position and normal triples for every vertex) and samples it over time.
 * DecodeCancellableForStorage validates the header, the dimensions and every value, then hands the
 * buffer to the constructor, which keeps it either as float32 bytes or as a Half array.
 * ResolveFrames maps a time to two neighbouring samples and a blend fraction. SampleCore
 * interpolates those samples into a caller-owned vertex array and returns the bounding box of the
 * positions it wrote.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Linq;
using ZstdSharp;

namespace RenraDex.Game.Rendering;

public sealed class VertexCacheTrack
{
    /// <summary>
    /// Caps both the compressed input and the decompressed size at 256 MiB.
    /// </summary>
    internal const int MaximumTrackBytes = 256 * 1024 * 1024;
    private readonly byte[] _bytes;
    /// <summary>
    /// Non-null only when the track is held as float16. The float32 path reads _bytes instead.
    /// </summary>
    private readonly Half[]? _half;
    /// <summary>
    /// When the track is float32 this is an empty span, because a null array converts to an empty
    /// span.
    /// </summary>
    internal ReadOnlySpan<Half> ResidentHalfValues => _half;
    public int VertexCount { get; }
    public int SampleCount { get; }
    public float SampleRate { get; }
    /// <summary>
    /// For example, 31 samples at rate 30 give a duration of 1.0 seconds.
    /// </summary>
    public float Duration => (SampleCount - 1) / SampleRate;
    /// <summary>
    /// For float32 this counts the whole buffer including its 16-byte header. For float16 it counts
    /// two bytes per Half value.
    /// </summary>
    public long ResidentBytes => _half == null ? _bytes.Length : (long)_half.Length * 2;

    /// <summary>
    /// Expects bytes that DecodeCancellableForStorage has already validated, with the payload
    /// starting at offset 16.
    /// </summary>
    private VertexCacheTrack(
        byte[] bytes,
        int vertices,
        int samples,
        float rate,
        string encoding,
        bool storedHalf)
    {
        VertexCount = vertices;
        SampleCount = samples;
        SampleRate = rate;
        if (storedHalf)
        {
            // A YVH1 payload is already Half, so it is copied out of the header-prefixed buffer.
            var source = MemoryMarshal.Cast<byte, Half>(bytes.AsSpan(16));
            _half = source.ToArray();
        }
        else if (encoding == "float32")
        {
            // The float32 buffer is kept as is, header included, so SampleCore skips the first 16
            // bytes.
            _bytes = bytes;
        }
        else
        {
            // This branch is a YVC1 float payload requested with float16 encoding, which converts
            // every value to Half and halves the memory.
            var source = MemoryMarshal.Cast<byte, float>(bytes.AsSpan(16));
            _half = new Half[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                _half[i] = (Half)source[i];
                // A finite float that exceeds the Half range converts to infinity, so such a track
                // is rejected rather than stored.
                if (!Half.IsFinite(_half[i]))
                    throw new InvalidDataException("Cache exceeds float16 storage range.");
            }
        }
    }

    public static VertexCacheTrack Decode(byte[] bytes, bool compressed) =>
        DecodeCancellable(bytes, compressed, default);

    /// <summary>
    /// With encoding "float16", YVC1 data is converted to Half and YVH1 data is accepted. With
    /// "float32", only YVC1 data is accepted.
    /// </summary>
    public static VertexCacheTrack DecodeForStorage(
        byte[] bytes,
        bool compressed,
        string encoding) => DecodeCancellableForStorage(
        bytes,
        compressed,
        encoding,
        default);

    /// <summary>
    /// Passes "float32", which makes a YVH1 buffer fail the encoding check further down.
    /// </summary>
    internal static VertexCacheTrack DecodeCancellable(byte[] bytes, bool compressed,
        CancellationToken cancellationToken) => DecodeCancellableForStorage(
        bytes,
        compressed,
        "float32",
        cancellationToken);

    internal static VertexCacheTrack DecodeCancellableForStorage(byte[] bytes, bool compressed,
        string encoding, CancellationToken cancellationToken,
        string? expectedFormat = null)
    {
        if (encoding != "float32" && encoding != "float16")
            throw new InvalidDataException("Unknown cache resident encoding.");
        cancellationToken.ThrowIfCancellationRequested();
        // The compressed input is limited here, and Unwrap below limits the decompressed output.
        if (bytes.Length > MaximumTrackBytes) throw new InvalidDataException("Cache exceeds per-track size limit.");
        if (compressed)
            try
            {
                using var decompressor = new Decompressor();
                bytes = decompressor.Unwrap(bytes, MaximumTrackBytes).ToArray();
            }
            catch (ZstdException exception)
            {
                // Zstd failures, including output beyond the size limit, surface as
                // InvalidDataException like every other format error.
                throw new InvalidDataException("Invalid or oversized compressed cache.", exception);
            }
        cancellationToken.ThrowIfCancellationRequested();
        // The header must be 'Y', 'V', then 'C' (float32) or 'H' (float16), then '1'.
        if (bytes.Length < 16 || bytes[0] != (byte)'Y' || bytes[1] != (byte)'V' ||
            (bytes[2] != (byte)'C' && bytes[2] != (byte)'H') || bytes[3] != (byte)'1')
            throw new InvalidDataException("Invalid vertex cache header.");
        bool half = bytes[2] == (byte)'H';
        string actual = half ? "YVH1" : "YVC1";
        // A manifest can pin the format. A mismatch fails even when the data would otherwise
        // decode.
        if (expectedFormat != null && expectedFormat != actual)
            throw new InvalidDataException("Cache format differs from manifest.");
        if (half && encoding != "float16")
            throw new InvalidDataException("YVH1 requires float16 resident encoding.");
        uint vertices = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4, 4));
        uint samples = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(8, 4));
        float rate = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(12, 4));
        // Each vertex sample holds six components (position xyz, then normal xyz), which is 24
        // bytes as float and 12 as Half.
        int vertexBytes = half ? 12 : 24;
        // The product check keeps the payload within the size limit before the exact length is
        // compared, so the ulong arithmetic cannot overflow. For example, 1000 vertices × 30
        // samples as float need exactly 16 + 720000 = 720016 bytes.
        if (vertices == 0 || vertices > int.MaxValue || samples < 2 || samples > int.MaxValue ||
            !float.IsFinite(rate) || rate <= 0 ||
            (ulong)vertices * samples > (uint)(MaximumTrackBytes - 16) / (uint)vertexBytes ||
            16UL + (ulong)vertices * samples * (uint)vertexBytes != (ulong)bytes.Length)
            throw new InvalidDataException(
                "Cache dimensions, sample rate or byte length mismatch.");
        int vertexCount = (int)vertices;
        int sampleCount = (int)samples;
        // A tiny positive rate can still overflow the duration to infinity, which would break the
        // modulo and clamp in ResolveFrames.
        if (!float.IsFinite((sampleCount - 1) / rate))
            throw new InvalidDataException("Cache duration is not finite.");
        if (half)
        {
            var geometry = MemoryMarshal.Cast<byte, Half>(bytes.AsSpan(16));
            for (int i = 0; i < geometry.Length; i++)
            {
                // Cancellation is polled once every 65536 values, so long scans stay responsive
                // without checking on each element.
                if ((i & 0xffff) == 0) cancellationToken.ThrowIfCancellationRequested();
                if (!Half.IsFinite(geometry[i]))
                    throw new InvalidDataException("YVH1 contains non-finite geometry.");
            }
        }
        else
        {
            var geometry = MemoryMarshal.Cast<byte, float>(bytes.AsSpan(16));
            for (int i = 0; i < geometry.Length; i++)
            {
                if ((i & 0xffff) == 0) cancellationToken.ThrowIfCancellationRequested();
                if (!float.IsFinite(geometry[i]))
                    throw new InvalidDataException("YVC1 contains non-finite geometry.");
            }
        }
        var track = new VertexCacheTrack(bytes, vertexCount, sampleCount, rate, encoding,
            half);
        cancellationToken.ThrowIfCancellationRequested();
        return track;
    }

    /// <summary>
    /// Maps each of the 65536 Half bit patterns to its float value. The table is built once, on
    /// first use, and lets SampleCore decode by table lookup.
    /// </summary>
    private static class HalfLookup
    {
        private static float[] Create()
        {
            var result = new float[65536];
            for (int i = 0; i < result.Length; i++)
                result[i] = (float)BitConverter.UInt16BitsToHalf((ushort)i);
            return result;
        }
        internal static readonly float[] Values = Create();
    }

    /// <summary>
    /// Returns the two samples that bracket the time and the blend weight between them. Throws on
    /// NaN or infinite time.
    /// </summary>
    public VertexCacheFrameSelection ResolveFrames(float time, bool loop)
    {
        if (!float.IsFinite(time)) throw new ArgumentOutOfRangeException(nameof(time));
        double duration = (SampleCount - 1) / (double)SampleRate;
        // Adding the duration before the second modulo wraps negative times. With 31 samples at 30
        // and loop on, time -0.25 gives 0.75 s, which is sample 22.5.
        double exactSample = (loop ? (time % duration + duration) % duration :
            Math.Clamp(time, 0, duration)) * SampleRate;
        // Sample 22.5 gives frame 22, frame 23 and fraction 0.5. Clamped time 2.0 gives sample 30,
        // so both frames are 30 and the fraction is 0.
        int frameA = Math.Min((int)exactSample, SampleCount - 1);
        int frameB = Math.Min(frameA + 1, SampleCount - 1);
        return new VertexCacheFrameSelection(frameA, frameB, (float)(exactSample - frameA));
    }
    public (Vector3 min, Vector3 max) Sample(float time, VertexPositionNormalTextureSkinned[] destination) =>
        SampleCore(time, destination, true);

    public (Vector3 min, Vector3 max) SampleClamped(float time,
        VertexPositionNormalTextureSkinned[] destination) =>
        SampleCore(time, destination, false);

    /// <summary>
    /// The unsigned cast also rejects negative indices. Output vertex i is read from cache vertex
    /// sourceVertexIndices[i].
    /// </summary>
    public (Vector3 min, Vector3 max) SampleSelected(float time, int[] sourceVertexIndices,
        VertexPositionNormalTextureSkinned[] destination, bool loop)
    {
        ArgumentNullException.ThrowIfNull(sourceVertexIndices);
        if (sourceVertexIndices.Any(i => (uint)i >= VertexCount))
            throw new InvalidDataException("Selected cache vertex is out of range.");
        return SampleCore(time, destination, loop, sourceVertexIndices);
    }

    private (Vector3 min, Vector3 max) SampleCore(float time,
        VertexPositionNormalTextureSkinned[] destination, bool loop,
        int[]? sourceVertexIndices = null)
    {
        // The destination must match the selection length, or the full vertex count when there is
        // no selection.
        int outputVertexCount = sourceVertexIndices?.Length ?? VertexCount;
        if (destination.Length != outputVertexCount)
            throw new InvalidDataException("Cache/GLB vertex count mismatch.");
        VertexCacheFrameSelection selection = ResolveFrames(time, loop);
        int frameA = selection.FrameA;
        int frameB = selection.FrameB;
        float fraction = selection.Fraction;
        // Samples are laid out frame after frame, each holding VertexCount six-component vertices,
        // so frame f starts at f × VertexCount × 6.
        int baseA = frameA * VertexCount * 6;
        int baseB = frameB * VertexCount * 6;
        // With an empty selection the loop never runs, and the returned bounds stay inverted (+∞
        // min, −∞ max).
        var min = new Vector3(float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity);
        if (_half != null)
        {
            // The Half values are reinterpreted as raw 16-bit patterns so they can index the
            // lookup table directly.
            var half = MemoryMarshal.Cast<Half, ushort>(_half);
            float[] decoded = HalfLookup.Values;
            for (int output = 0; output < outputVertexCount; output++)
            {
                int source = sourceVertexIndices == null ? output : sourceVertexIndices[output];
                int a = baseA + source * 6;
                int b = baseB + source * 6;
                var position = Vector3.Lerp(new Vector3(decoded[half[a]], decoded[half[a + 1]], decoded[half[a + 2]]),
                    new Vector3(decoded[half[b]], decoded[half[b + 1]], decoded[half[b + 2]]), fraction);
                destination[output].Position = position;
                var normal = Vector3.Lerp(new Vector3(decoded[half[a + 3]], decoded[half[a + 4]], decoded[half[a + 5]]),
                    new Vector3(decoded[half[b + 3]], decoded[half[b + 4]], decoded[half[b + 5]]), fraction);
                // Blending opposing normals can cancel them to near zero. Below a squared length
                // of 1e-12 the normal falls back to up instead of normalizing.
                destination[output].Normal = normal.LengthSquared() > 0.000000000001f ? Vector3.Normalize(normal) : Vector3.Up;
                min = Vector3.Min(min, position); max = Vector3.Max(max, position);
            }
        }
        else
        {
            // Skips the 16-byte header so that index 0 is the first component of frame 0, vertex
            // 0.
            var track = MemoryMarshal.Cast<byte, float>(_bytes.AsSpan(16));
            for (int output = 0; output < outputVertexCount; output++)
            {
                int source = sourceVertexIndices == null ? output : sourceVertexIndices[output];
                int a = baseA + source * 6;
                int b = baseB + source * 6;
                var position = Vector3.Lerp(new Vector3(track[a], track[a + 1], track[a + 2]), new Vector3(track[b], track[b + 1], track[b + 2]), fraction);
                destination[output].Position = position;
                var normal = Vector3.Lerp(new Vector3(track[a + 3], track[a + 4], track[a + 5]), new Vector3(track[b + 3], track[b + 4], track[b + 5]), fraction);
                destination[output].Normal = normal.LengthSquared() > 0.000000000001f ? Vector3.Normalize(normal) : Vector3.Up;
                min = Vector3.Min(min, position); max = Vector3.Max(max, position);
            }
        }
        // Only positions contribute to the bounds, and normals do not.
        return (min, max);
    }
}
