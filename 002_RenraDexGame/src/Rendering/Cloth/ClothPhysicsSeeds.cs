/*
 * Loads a binary bank of per-vertex cloth proxy positions, checks it against a JSON definition,
 * the verified model hash and the clip timings, and then serves positions by clip time.
 * LoadWithContext checks the schema and model hash, resolves the bank path inside the model
 * directory, reads the bytes and checks their SHA-256. It then checks each clip's timing and
 * parses each track's byte range into vectors, and finally requires the ranges to tile the whole
 * file. When a cache, snapshot opener and motion clips are all supplied, the result is stored
 * under a hash of those inputs and shared by later loads. After loading, TrySample interpolates
 * between stored samples, and ValidateComplete compares clip coverage with the model's animations.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using RenraDex.Core.Content;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

/// <summary>Immutable, validated seed bank of sampled positions for the authored cloth proxies.</summary>
public sealed class ClothPhysicsSeeds
{
    /// <summary>
    /// Values is sample-major: vertex v of sample s sits at s * VertexCount + v.
    /// </summary>
    private sealed record Track(int VertexCount, Vector3[] Values);
    /// <summary>
    /// Duration comes from the source animation or motion clip, not from the seed entry. Tracks is
    /// indexed by proxy index, and every slot is filled during loading.
    /// </summary>
    private sealed record Clip(float Duration, int SampleCount, Track[] Tracks, bool Loop);
    private readonly Dictionary<string, Clip> _clips;
    /// <summary>
    /// Size in bytes of the whole seed bank file, which is always a multiple of 12.
    /// </summary>
    public long ByteLength { get; }
    public int ClipCount => _clips.Count;
    public int ProxyCount { get; }

    private ClothPhysicsSeeds(Dictionary<string, Clip> clips, long byteLength, int proxyCount)
    {
        _clips = clips;
        ByteLength = byteLength;
        ProxyCount = proxyCount;
    }

    /// <summary>
    /// Returns false instead of throwing for a null or unknown clip, a non-finite time, an
    /// out-of-range proxy, or a destination whose length differs from the track's vertex count.
    /// </summary>
    public bool TrySample(string clip, float time, int proxyIndex, Span<Vector3> destination)
    {
        // The uint cast makes a negative proxyIndex fail the same bound check as one that is too
        // large.
        if (clip == null || !float.IsFinite(time) || !_clips.TryGetValue(clip, out var seed) || (uint)proxyIndex >= (uint)seed.Tracks.Length) return false;
        var track = seed.Tracks[proxyIndex];
        if (destination.Length != track.VertexCount) return false;

        // Looping clips wrap time into one period, and other clips hold their first or last pose
        // outside [0, Duration].
        double phase = seed.Loop
            ? (double)time % seed.Duration
            : Math.Clamp(time, 0d, seed.Duration);
        // The % operator keeps the dividend's sign, so a negative time is shifted into range. For
        // example, time -0.25 with duration 1 gives -0.25, which becomes 0.75.
        if (phase < 0) phase += seed.Duration;
        // Maps the phase onto the sample index range. With duration 2, 61 samples and phase 0.51,
        // source is 0.51 / 2 * 60 = 15.3, so a is 15, b is 16 and the weight is 0.3.
        double source = phase / seed.Duration * (seed.SampleCount - 1);
        int a = Math.Clamp((int)source, 0, seed.SampleCount - 1);
        // At the final sample b equals a, so the result is that sample with no read past the
        // track.
        int b = Math.Min(a + 1, seed.SampleCount - 1);
        float weight = (float)(source - a);
        int offsetA = a * track.VertexCount;
        int offsetB = b * track.VertexCount;
        for (int i = 0; i < destination.Length; i++)
        {
            destination[i] = Vector3.Lerp(track.Values[offsetA + i], track.Values[offsetB + i], weight);
        }
        return true;
    }

    /// <summary>
    /// The required names must match the loaded clip set exactly. Single throws unless the model
    /// has exactly one animation with each name. Only Idle, Walk and Run are expected to loop.
    /// </summary>
    public void ValidateComplete(LoadedModel model, IReadOnlyCollection<string> names)
    {
        if (_clips.Count != names.Count || names.Any(name => !_clips.ContainsKey(name))) throw Invalid("Full package seed coverage differs from required clips");
        foreach (var name in names)
        {
            var clip = _clips[name];
            var source = model.Animations.Single(a => a.Name == name);
            bool loop = name is "Idle" or "Walk" or "Run";
            if (MathF.Abs(clip.Duration - source.Duration) > .0001f || clip.Loop != loop) throw Invalid("Full package seed duration/loop differs: " + name);
        }
    }

    /// <summary>
    /// This path passes no opener, motion clips or cache, so durations come from the model's
    /// animations and nothing is cached.
    /// </summary>
    internal static ClothPhysicsSeeds Load(string directory, JsonElement definition, LoadedModel model, ClothProxyDefinition[] proxies, string verifiedModelHash)
    {
        return LoadWithContext(
            directory,
            definition,
            model,
            proxies,
            verifiedModelHash,
            null,
            null,
            null);
    }

    internal static ClothPhysicsSeeds LoadWithContext(
        string directory,
        JsonElement definition,
        LoadedModel model,
        ClothProxyDefinition[] proxies,
        string verifiedModelHash,
        Func<string, Stream> openSnapshot,
        IReadOnlyDictionary<string, (float Duration, bool Loop)> motionClips = null,
        Dictionary<string, ClothPhysicsSeeds> cache = null)
    {
        if (Integer(definition, "schemaVersion") != 1 || Text(definition, "coordinateSpace") != "gltf-model-local-metres")
        {
            throw Invalid("Unsupported seed schema or coordinates");
        }

        if (!string.Equals(Text(definition, "sourceModelSha256"), verifiedModelHash, StringComparison.OrdinalIgnoreCase))
        {
            throw Invalid("Seed source model hash differs");
        }

        // The file name from the definition is confined to the model directory before any open.
        var file = BoundedPath(directory, Text(definition, "file"));
        // Without an opener, a null from ContentFile.OpenRead becomes a "Missing seed bank" error.
        using var stream = openSnapshot == null
            ? ContentFile.OpenRead(file) ?? throw Invalid("Missing seed bank")
            : openSnapshot(file);
        // Each position is three 32-bit floats (12 bytes), and the bank is capped at 64 MiB, which
        // also keeps the int cast below in range.
        if (stream.Length == 0 || stream.Length > 64L * 1024 * 1024 || stream.Length % 12 != 0)
        {
            throw Invalid("Seed bank length is outside limits");
        }

        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        string expectedHash = Text(definition, "sha256");
        // The expected hash must be exactly 64 hex digits before it is compared,
        // case-insensitively, with the hash of the bytes.
        if (expectedHash.Length != 64 || !expectedHash.All(Uri.IsHexDigit)
            || !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), expectedHash,
                StringComparison.OrdinalIgnoreCase))
        {
            throw Invalid("Seed bank hash differs");
        }

        // The cache key is computed only when the cache, opener and motion clips are all present.
        // It covers the model hash, the raw definition, each proxy's vertex count and the clips
        // sorted ordinally, so dictionary order cannot change the key. A hit returns the shared
        // instance without parsing.
        string motionHash = null;
        if (cache != null && openSnapshot != null && motionClips != null)
        {
            motionHash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
            {
                modelSha256 = verifiedModelHash.ToLowerInvariant(),
                seedDefinition = definition,
                proxyCounts = proxies.Select(p => p.ReferencePositions.Length).ToArray(),
                clips = motionClips.OrderBy(c => c.Key, StringComparer.Ordinal)
                    .Select(c => new { name = c.Key, duration = c.Value.Duration, loop = c.Value.Loop }).ToArray()
            })));
            if (cache.TryGetValue(motionHash, out var cached)) return cached;
        }
        var clips = Array(definition, "clips", 1, 128);
        var clipAssets = new Dictionary<string, Clip>(StringComparer.Ordinal);
        // Byte ranges are collected across all clips so that overlaps and later gaps are detected
        // over the whole file.
        var ranges = new List<(long Start, long End)>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in clips.EnumerateArray())
        {
            string name = Text(item, "name");
            if (!names.Add(name)) throw Invalid("Duplicate seed clip");
            // A clip loops unless its entry says "loop": false.
            bool loop = OptionalBoolean(item, "loop", true);
            float duration;
            // Authenticated motion clips, when given, override the model's animations and must
            // agree on the loop flag.
            if (motionClips != null)
            {
                if (!motionClips.TryGetValue(name, out var motion) || motion.Loop != loop) throw Invalid("Seed clip/loop differs from authenticated equipment motion");
                duration = motion.Duration;
            }
            else
            {
                var source = model.Animations.Where(a => a.Name == name).ToArray();
                if (source.Length != 1) throw Invalid("Seed clip does not match a unique source animation");
                duration = source[0].Duration;
            }
            if (!float.IsFinite(duration) || duration <= 0) throw Invalid("Invalid source animation duration");
            float seedDuration = Number(item, "duration");
            float fps = Number(item, "fps");
            int samples = Integer(item, "sampleCount");
            // The samples must span the duration: (sampleCount - 1) / fps has to equal it within
            // 1e-4. For example, 61 samples at 30 fps give 2.0 seconds.
            if (samples is < 2 or > 10_000 || seedDuration <= 0 || fps <= 0 || MathF.Abs(seedDuration - duration) > .0001f || MathF.Abs((samples - 1) / fps - seedDuration) > .0001f)
            {
                throw Invalid("Seed timing differs from the source clip");
            }

            // Exactly one track per proxy is allowed, and the seen flags below reject repeats, so
            // every proxy slot ends up filled.
            var seedTracks = Array(item, "tracks", proxies.Length, proxies.Length);
            var tracks = new Track[proxies.Length];
            var seen = new bool[proxies.Length];
            foreach (var trackElement in seedTracks.EnumerateArray())
            {
                int proxy = Integer(trackElement, "proxyIndex");
                int vertices = Integer(trackElement, "vertexCount");
                long offset = Long(trackElement, "byteOffset");
                long length = Long(trackElement, "byteLength");
                if ((uint)proxy >= (uint)proxies.Length || seen[proxy] || vertices != proxies[proxy].ReferencePositions.Length)
                {
                    throw Invalid("Seed proxy identity or vertex count differs");
                }

                // For example, 10 vertices and 61 samples need 10 * 61 * 12 = 7320 bytes.
                long expectedLength = (long)vertices * samples * 12;
                // Comparing offset with bytes.Length - length avoids the overflow that offset +
                // length could cause.
                if (vertices <= 0 || offset < 0 || offset % 12 != 0 || length != expectedLength
                    || length > 64L * 1024 * 1024 || offset > bytes.Length - length)
                {
                    throw Invalid("Seed byte range is invalid");
                }

                // This is a half-open interval test, so ranges that only touch end to start do not
                // count as overlapping.
                if (ranges.Any(r => offset < r.End && offset + length > r.Start)) throw Invalid("Overlapping seed ranges");
                seen[proxy] = true;
                var values = new Vector3[vertices * samples];
                int cursor = checked((int)offset);
                for (int i = 0; i < values.Length; i++)
                {
                    var value = new Vector3(
                        BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(cursor, 4)),
                        BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(cursor + 4, 4)),
                        BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(cursor + 8, 4)));
                    if (!float.IsFinite(value.X) || !float.IsFinite(value.Y) || !float.IsFinite(value.Z))
                        throw Invalid("Nonfinite seed position");
                    values[i] = value;
                    cursor += 12;
                }

                // For looping clips, every vertex in the last sample must match the first sample
                // within a distance of 1e-6, so wrapping from the end back to the start does not
                // jump.
                for (int vertex = 0; vertex < vertices; vertex++)
                {
                    if (loop && Vector3.DistanceSquared(values[vertex], values[(samples - 1) * vertices + vertex]) > 1e-12f)
                        throw Invalid("Seed closure sample differs");
                }
                tracks[proxy] = new Track(vertices, values);
                ranges.Add((offset, offset + length));
            }
            clipAssets.Add(name, new Clip(duration, samples, tracks, loop));
        }

        // The sorted ranges must start at 0 and follow one another without gaps, and the last must
        // end at the file length.
        long expectedOffset = 0;
        foreach (var range in ranges.OrderBy(r => r.Start))
        {
            if (range.Start != expectedOffset) throw Invalid("Seed ranges overlap or contain gaps");
            expectedOffset = range.End;
        }
        if (expectedOffset != bytes.Length) throw Invalid("Unclaimed seed data");
        var loaded = new ClothPhysicsSeeds(clipAssets, bytes.Length, proxies.Length);
        if (motionHash != null) cache.Add(motionHash, loaded);
        return loaded;
    }

    /// <summary>
    /// A missing key yields the fallback, but a present key that is not a JSON boolean is an error.
    /// </summary>
    private static bool OptionalBoolean(JsonElement item, string key, bool fallback)
    {
        if (!item.TryGetProperty(key, out var value)) return fallback;
        if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Invalid("Invalid " + key);
        return value.GetBoolean();
    }

    private static JsonElement Required(JsonElement item, string key)
    {
        // A non-object element is reported as a missing key.
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(key, out var value)) throw Invalid("Missing " + key);
        return value;
    }

    private static string Text(JsonElement item, string key)
    {
        var value = Required(item, key);
        // Empty or whitespace-only strings are rejected.
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString())) throw Invalid("Invalid " + key);
        return value.GetString();
    }

    private static int Integer(JsonElement item, string key)
    {
        var value = Required(item, key);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result)) throw Invalid("Invalid " + key);
        return result;
    }

    private static long Long(JsonElement item, string key)
    {
        var value = Required(item, key);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var result)) throw Invalid("Invalid " + key);
        return result;
    }

    private static float Number(JsonElement item, string key)
    {
        var value = Required(item, key);
        // Values that do not fit a finite float are rejected.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetSingle(out var result) || !float.IsFinite(result)) throw Invalid("Invalid " + key);
        return result;
    }

    private static JsonElement Array(JsonElement item, string key, int min, int max)
    {
        var value = Required(item, key);
        // Both min and max are inclusive bounds on the element count.
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() < min || value.GetArrayLength() > max) throw Invalid("Invalid " + key);
        return value;
    }

    /// <summary>
    /// Rejects rooted paths, colons, empty segments, "." and "..". It then checks that the full
    /// path starts with the directory plus a trailing separator, so a sibling such as "models2"
    /// does not match "models". Finally it rejects any existing component that is a reparse point.
    /// </summary>
    private static string BoundedPath(string directory, string relative)
    {
        if (Path.IsPathRooted(relative) || relative.Contains(':')) throw Invalid("Seed path must be relative");
        var parts = relative.Replace('\\', '/').Split('/');
        if (parts.Any(p => p.Length == 0 || p == "." || p == "..")) throw Invalid("Seed path may not traverse directories");
        string path = Path.GetFullPath(Path.Combine(directory, relative));
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar;
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw Invalid("Seed path escapes model directory");
        string probe = directory;
        foreach (string part in parts)
        {
            probe = Path.Combine(probe, part);
            try
            {
                // Components that do not exist yet are skipped, so a missing file only fails later
                // when it is opened.
                if ((File.GetAttributes(probe) & FileAttributes.ReparsePoint) != 0) throw Invalid("Seed path may not follow links");
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
        }

        return path;
    }

    /// <summary>
    /// Every validation failure uses this one exception type with a shared message prefix.
    /// </summary>
    private static InvalidDataException Invalid(string message) => new("Invalid cloth initialization seeds: " + message);
}
