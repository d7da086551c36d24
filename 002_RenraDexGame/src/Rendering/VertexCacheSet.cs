/*
 * Loads a per-vertex animation cache described by a JSON manifest beside a model, checks it
 * against the model's meshes and declared hashes, then reads the track files on a background task
 * and applies sampled poses to those meshes. The static Attach builds clip and track specs, copies
 * each tracked mesh's bind vertices, and stores the result on the model. PrepareAsync must finish
 * before Apply, SamplePose, CreatePoseBuffer or CaptureGpuSources do anything useful. All mutable
 * state sits behind one lock, and a string state moves from unprepared to loading and then to
 * ready, cancelled or error, with disposed as the final state.
 */
using RenraDex.Core.Content;
using RenraDex.Core.Modern;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenraDex.Game.Rendering;
/// <summary>
/// After cancelled or error, PrepareAsync can start a new load, because it only returns early for
/// ready and loading.
/// </summary>
public sealed class VertexCacheSet : IDisposable
{
    /// <summary>
    /// Guards every field below, including TrackSpec.Data, which the background load writes.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, ClipSpec> _clips = new(StringComparer.Ordinal);
    /// <summary>
    /// Bind-pose copy of each tracked mesh's SourceVertices, keyed by mesh reference; Apply copies
    /// it back on a clip change, and pose buffers receive it.
    /// </summary>
    private readonly Dictionary<LoadedMesh, VertexPositionNormalTextureSkinned[]> _rest = [];
    private string _state = "unprepared";
    /// <summary>
    /// Kept so that concurrent PrepareAsync calls join one load instead of starting another.
    /// </summary>
    private Task? _prepareTask;
    /// <summary>
    /// Kept so that Dispose can cancel a running load; the load's finally block clears it only if
    /// it still refers to that load's own source.
    /// </summary>
    private CancellationTokenSource? _prepareCancellation;
    private string? _error;
    private string? _activeClip;
    /// <summary>
    /// NaN means no pose applied yet; NaN equals nothing, so the first Apply never takes the
    /// unchanged-pose early return.
    /// </summary>
    private float _time = float.NaN;
    /// <summary>
    /// Set only when the owner model's hash was checked, on the full-package path or the modern
    /// path; ValidateComplete refuses to pass without it.
    /// </summary>
    private bool _verifiedSourceHash;
    public bool IsReady { get { lock (_gate) return _state == "ready"; } }
    /// <summary>
    /// ResidentBytes and PreparedTracks count only tracks whose data is loaded, and
    /// ActiveTrackCount is 0 when no clip is active.
    /// </summary>
    public object GetSnapshot()
    { lock (_gate) return new { Attached = true, State = _state, Ready = _state == "ready", Loading = _state == "loading", Error = _error, ActiveClip = _activeClip, Time = float.IsFinite(_time) ? _time : (float?)null, ResidentBytes = _clips.Values.SelectMany(c => c.Tracks).Sum(t => t.Data?.ResidentBytes ?? 0), Clips = _clips.Keys.ToArray(), PreparedTracks = _clips.Values.SelectMany(c => c.Tracks).Count(t => t.Data is not null), ActiveTrackCount = _activeClip is not null && _clips.TryGetValue(_activeClip, out ClipSpec? active) ? active.Tracks.Count(t => t.Data is not null) : 0 }; }
    /// <summary>
    /// Returns without attaching when the model has no cache, and throws InvalidDataException when
    /// a cache is declared but does not match. It accepts three routes: a modern manifest whose
    /// adapter is npc-v1, which must declare model.vertexcache.json; a model.glb with a companion
    /// marker whose package is full; or a qualarex-live3d.json with schemaVersion 1 and enabled
    /// true. model.VertexCache is set only after every clip and track has been checked.
    /// </summary>
    internal static void Attach(LoadedModel model, string modelPath, Func<string, LoadedModel?> loadGeometry)
    {
        string folder = Path.GetDirectoryName(modelPath)!;
        string manifestPath = Path.Combine(folder, Path.GetFileNameWithoutExtension(modelPath) + ".vertexcache.json");
        // A modern manifest with any other adapter counts as no manifest here, so the legacy
        // checks apply to it.
        ModernAssetManifest? modern = model.ModernManifest?.Runtime.Adapter == "npc-v1" ? model.ModernManifest : null;
        ModernAssetFile? modernCache = modern?.Dependencies.SingleOrDefault(file => file.Path == "model.vertexcache.json");
        // A modern model that does not declare the cache dependency has no cache, and the method
        // leaves before any mesh is changed.
        if (modern is not null && modernCache is null) return;
        bool full = false;
        string companionPath = Path.Combine(folder, "companion-live3d.json");
        // The companion marker is read only for a non-modern file named model.glb, matched without
        // regard to case.
        if (modern is null && string.Equals(Path.GetFileName(modelPath), "model.glb", StringComparison.OrdinalIgnoreCase) && ContentFile.Exists(companionPath))
        {
            using Stream stream = ContentFile.OpenRead(companionPath)!;
            using JsonDocument companion = JsonDocument.Parse(stream); var marker = companion.RootElement;
            if (marker.TryGetProperty("package", out var pk) && pk.ValueKind == JsonValueKind.String && pk.GetString() == "full")
            {
                var companionRoot = companion.RootElement;
                // meshId must parse as an int and map to a known profile, or this throws; the
                // profile's package read then decides whether the cache counts as full.
                LiveCompanionProfile profile = companionRoot.TryGetProperty("meshId", out var identity) && identity.TryGetInt32(out int meshId) && LiveCompanionProfile.ForMesh(meshId) is { } known ? known : throw new InvalidDataException("Full cache marker requires a known profile identity.");
                full = profile.ReadPackage(modelPath).Full;
            }
        }
        // A legacy model without the full package needs the opt-in file in the same folder; if
        // that file is missing, the cache is silently skipped.
        if (!full && modern is null)
        {
            using Stream? manifestStream = ContentFile.OpenRead(Path.Combine(folder, "qualarex-live3d.json"));
            if (manifestStream is null) return;
            using JsonDocument d = JsonDocument.Parse(manifestStream);
            // GetInt32 and GetBoolean throw if these properties have other JSON kinds, so a
            // malformed opt-in file fails instead of being skipped.
            if (d.RootElement.TryGetProperty("schemaVersion", out var schema) && schema.GetInt32() == 1 &&
                d.RootElement.TryGetProperty("enabled", out var e) && e.GetBoolean()) { }
            else return;
        }
        foreach (var mesh in model.Meshes) mesh.UseFullSkinning = true;
        // The modern route opens the hash-checked definition; otherwise the manifest is named
        // after the model, so Hero.glb reads Hero.vertexcache.json.
        Stream? manifest = modernCache is not null ? OpenModernCacheDefinition(folder, modernCache) : ContentFile.OpenRead(manifestPath);
        if (manifest is null) return;
        using var _ = manifest;
        using JsonDocument doc = JsonDocument.Parse(manifest, new JsonDocumentOptions { MaxDepth = modern is null ? 64 : 32 });
        var root = doc.RootElement;
        int version = root.GetProperty("schemaVersion").GetInt32();
        string format = root.TryGetProperty("cacheFormat", out var formatElement) ? formatElement.GetString()! : "YVC1";
        // Only two pairings are accepted: schema 1 with YVC1, which is the default when
        // cacheFormat is absent, and schema 2 with YVH1.
        if (!((version == 1 && format == "YVC1") || (version == 2 && format == "YVH1"))) throw new InvalidDataException("Unsupported vertex cache schema/format.");
        // Extra unskinned meshes from other files join the model, so tracks can target them;
        // modern caches may not use this, and a file may not name the model itself.
        if (root.TryGetProperty("geometryFiles", out var geom)) foreach (var item in geom.EnumerateArray())
        {
            if (modern is not null) throw new InvalidDataException("Modern cache geometry must belong to its single owning GLB.");
            string relative = item.GetString()!;
            string geometryPath = ResolveRelative(folder, relative);
            if (string.Equals(Path.GetFullPath(geometryPath), Path.GetFullPath(modelPath), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Vertex cache geometry cannot reference its owning model.");
            using var geometry = loadGeometry(geometryPath) ?? throw new InvalidDataException($"Cannot load cache geometry {geometryPath}.");
            if (geometry.HasSkeleton) throw new InvalidDataException("Cache geometry must be unskinned model-local meshes.");
            foreach (var mesh in geometry.Meshes) mesh.UseFullSkinning = true;
            model.Meshes.AddRange(geometry.Meshes);
            // The moved meshes are removed from the loaded geometry's list before it is disposed
            // at the end of this iteration.
            geometry.Meshes.Clear();
        }
        string encoding = root.TryGetProperty("residentEncoding", out var encodingElement) ? encodingElement.GetString()! : "float32";
        if (encoding is not ("float32" or "float16")) throw new InvalidDataException("Unknown cache resident encoding.");
        // YVH1 tracks use 12 bytes per vertex sample instead of 24, which matches the float16
        // requirement checked here.
        if (format == "YVH1" && encoding != "float16") throw new InvalidDataException("YVH1 requires float16 resident encoding.");
        var result = new VertexCacheSet();
        if (full)
        {
            // The model file is hashed here; a missing modelSha256 fails VerifyHash because it is
            // not 64 hex digits.
            string modelHash = root.TryGetProperty("modelSha256", out var h) ? h.GetString() ?? "" : "";
            using var ownerStream = ContentFile.OpenRead(modelPath) ?? throw new InvalidDataException("Cache owner model is missing.");
            VerifyHash(SHA256.HashData(ownerStream), modelHash, "cache owner model");
            result._verifiedSourceHash = true;
        }
        if (modern is not null)
        {
            // Here no file is hashed: the declared hash must equal the model hash already held by
            // the modern manifest.
            string modelHash = root.TryGetProperty("modelSha256", out var h) ? h.GetString() ?? "" : "";
            if (!string.Equals(modelHash, modern.Model.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Modern cache owner hash differs from the authenticated model.");
            result._verifiedSourceHash = true;
        }
        // Tracks find their mesh by (source node name, primitive index); ToDictionary throws if
        // two meshes share a key.
        var byNode = model.Meshes.ToDictionary(m => (m.SourceNodeName, m.PrimitiveIndex));
        foreach (var clip in root.GetProperty("clips").EnumerateArray())
        {
            string name = clip.GetProperty("name").GetString()!;
            // loop defaults to true when the property is absent.
            var spec = new ClipSpec { Duration = clip.GetProperty("duration").GetSingle(), Loop = !clip.TryGetProperty("loop", out var lp) || lp.GetBoolean() };
            if (string.IsNullOrWhiteSpace(name) || result._clips.ContainsKey(name) || !float.IsFinite(spec.Duration) || spec.Duration <= 0f) throw new InvalidDataException("Invalid or duplicate cache clip.");
            if (modern is not null)
            {
                // A modern clip needs at least one animation binding, every binding must share the
                // clip's loop flag, and exactly one model animation must have the same name with a
                // duration within 0.0001 s; SingleOrDefault throws on two such animations.
                var bindings = modern.Animations.Values.Where(binding => binding.Clip == name).ToArray();
                var animation = model.Animations.SingleOrDefault(animation => animation.Name == name);
                if (bindings.Length == 0 || bindings.Any(binding => binding.Loop != spec.Loop) || animation is null || MathF.Abs(animation.Duration - spec.Duration) > 0.0001f)
                    throw new InvalidDataException("Modern cache timing differs from its declared animation.");
            }
            // Each mesh may have at most one track per clip.
            var seenMeshes = new HashSet<LoadedMesh>();
            foreach (var track in clip.GetProperty("tracks").EnumerateArray())
            {
                string node = track.GetProperty("nodeName").GetString()!;
                int primitive = track.GetProperty("primitiveIndex").GetInt32();
                (string SourceNodeName, int PrimitiveIndex) key = (node, primitive);
                if (!byNode.TryGetValue(key, out LoadedMesh? mesh) || mesh.SourceVertices is null) throw new InvalidDataException($"Cache primitive not found: {key}.");
                int vertices = track.GetProperty("vertexCount").GetInt32(); int samples = track.GetProperty("sampleCount").GetInt32(); float rate = track.GetProperty("sampleRate").GetSingle();
                if (!seenMeshes.Add(mesh) || vertices <= 0 || mesh.SourceVertices.Length != vertices) throw new InvalidDataException($"Duplicate track or vertex count mismatch: {key}.");
                // The samples must span the clip exactly: 31 samples at 30 per second give (31 −
                // 1) / 30 = 1.0 s, which must match duration within 0.0001.
                if (samples < 2 || !float.IsFinite(rate) || rate <= 0f || Math.Abs((samples - 1d) / rate - spec.Duration) > 0.0001) throw new InvalidDataException($"Invalid cache sample timing: {key}.");
                // Optional size check: for 100 vertices and 30 samples, YVH1 expects 16 + 100 × 30
                // × 12 = 36016 bytes, and YVC1 expects 16 + 72000 = 72016.
                if (track.TryGetProperty("rawBytes", out var raw) && raw.GetInt64() != 16L + (long)vertices * samples * (format == "YVH1" ? 12 : 24)) throw new InvalidDataException($"Invalid cache raw byte length: {key}.");
                string compression = track.TryGetProperty("compression", out var c) ? c.GetString()! : "none";
                if (compression is not ("none" or "zstd")) throw new InvalidDataException("Unknown cache compression.");
                string? expectedHash = track.TryGetProperty("sha256", out var trackHash) ? trackHash.GetString() : null;
                // Full caches must carry a well-formed hash for every track; other legacy tracks
                // may omit it and are then not hashed when loaded.
                if (full && !ValidHash(expectedHash)) throw new InvalidDataException("Full cache track requires sha256.");
                string relative = track.GetProperty("file").GetString()!;
                ModernAssetFile? modernTrack = null;
                if (modern is not null)
                {
                    // A modern track must be a validated declared dependency with the same hash,
                    // and is limited to 256 MiB; its size later bounds the read.
                    ModernAssetPath.Validate(relative);
                    modernTrack = modern.Dependencies.SingleOrDefault(file => file.Path == relative) ?? throw new InvalidDataException("Modern cache track is not a declared dependency.");
                    if (!ValidHash(expectedHash) || !string.Equals(expectedHash, modernTrack.Sha256, StringComparison.OrdinalIgnoreCase) || modernTrack.Bytes > 256L * 1024 * 1024)
                        throw new InvalidDataException("Modern cache track hash or size differs from its dependency.");
                }
                // StoredBytes is read only under schema 2, and AuthenticatedBytes is set only for
                // modern tracks.
                spec.Tracks.Add(new TrackSpec { Mesh = mesh, Path = ResolveRelative(folder, relative), ExpectedHash = expectedHash, AuthenticatedBytes = modernTrack?.Bytes, Compressed = compression == "zstd", Encoding = encoding, Format = format, StoredBytes = version == 2 && track.TryGetProperty("compressedBytes", out var storedBytes) ? storedBytes.GetInt64() : null, Vertices = vertices, Samples = samples, Rate = rate });
                // The bind copy is made once per mesh, even when several clips animate it.
                if (!result._rest.ContainsKey(mesh)) result._rest[mesh] = (VertexPositionNormalTextureSkinned[])mesh.SourceVertices.Clone();
            }
            if (spec.Tracks.Count == 0) throw new InvalidDataException("Empty cache clip.");
            result._clips.Add(name, spec);
        }
        if (result._clips.Count == 0) throw new InvalidDataException("Empty vertex cache manifest.");
        model.VertexCache = result;
    }
    /// <summary>
    /// Data stays null until a load commits, and Dispose clears it.
    /// </summary>
    private sealed class TrackSpec
    {
        public required LoadedMesh Mesh;
        public required string Path;
        public bool Compressed;
        public string? ExpectedHash;
        public long? StoredBytes;
        public long? AuthenticatedBytes;
        public int Vertices;
        public int Samples;
        public float Rate;
        public string Encoding = "float32";
        public string Format = "YVC1";
        public VertexCacheTrack? Data;
    }
    private sealed class ClipSpec { public float Duration; public bool Loop = true; public readonly List<TrackSpec> Tracks = []; }
    /// <summary>Creates immutable full-pose sources for a GPU bank without
    /// closing over or disposing this cache, preserving it as CPU fallback.</summary>
    public IReadOnlyList<VertexCacheGpuSource> CaptureGpuSources()
    {
        lock (_gate) {
            if (_state != "ready") throw new InvalidOperationException("Cache must be resident before planning a GPU bank.");
            // One source per clip track; Data! holds because ready is set only after every track's
            // data has been assigned.
            return Array.AsReadOnly(_clips.SelectMany(c => c.Value.Tracks.Select(t => new VertexCacheGpuSource(c.Key, t.Mesh, c.Value.Loop, t.Data!))).ToArray());
        }
    }
    public VertexCachePoseBuffer CreatePoseBuffer()
    {
        // Passes null as the selection, so the buffer receives the full bind-pose map.
        lock (_gate) { if (_state != "ready") throw new InvalidOperationException("Cache must be resident before creating a pose buffer."); return new VertexCachePoseBuffer(this, _rest, null); }
    }
    /// <summary>Creates a pose target bounded to the meshes intentionally drawn
    /// by one skinned path. Full caches can cover more physical primitives than
    /// the visible body selection; an attack-light proxy must therefore not
    /// allocate bind-pose copies for unrelated clothing or geometry layers.</summary>
    public VertexCachePoseBuffer CreatePoseBuffer(IReadOnlyList<LoadedMesh> selectedMeshes)
    {
        ArgumentNullException.ThrowIfNull(selectedMeshes);
        lock (_gate) { if (_state != "ready") throw new InvalidOperationException("Cache must be resident before creating a pose buffer."); return new VertexCachePoseBuffer(this, _rest, selectedMeshes); }
    }
    /// <summary>
    /// Each track is sampled and CopySamples runs while the lock is held, so Dispose cannot clear
    /// track data partway through.
    /// </summary>
    internal void SamplePose(VertexCachePoseBuffer target, string clipName, float time)
    {
        if (!ReferenceEquals(target.Owner, this)) throw new ArgumentException("Pose buffer belongs to another cache.");
        lock (_gate) {
            if (_state != "ready" || !_clips.TryGetValue(clipName, out ClipSpec? clip)) throw new InvalidOperationException("Requested cache clip is unavailable.");
            foreach (TrackSpec track in clip.Tracks) target.SampleTrack(track.Mesh, track.Data!, time, clip.Loop);
            target.CopySamples();
        }
    }
    /// <summary>
    /// Reads the definition within its declared size, checks its length and hash, then confirms the
    /// stream still ends at that size before rewinding it for parsing. On any failure it disposes
    /// the stream before rethrowing.
    /// </summary>
    private static Stream OpenModernCacheDefinition(string folder, ModernAssetFile file)
    {
        if (file.Bytes > 1024 * 1024) throw new InvalidDataException("Modern cache definition exceeds 1MiB.");
        Stream stream = ContentFile.OpenReadBounded(ResolveRelative(folder, file.Path), file.Bytes) ?? throw new InvalidDataException("Declared modern cache definition is missing.");
        try
        {
            if (!stream.CanRead || !stream.CanSeek || stream.Length != file.Bytes) throw new InvalidDataException("Modern cache definition length mismatch.");
            VerifyHash(SHA256.HashData(stream), file.Sha256, "modern cache definition");
            // Parse exactly the descriptor snapshot consumed by the manifest hash.
            if (stream.Position != file.Bytes || stream.Length != file.Bytes) throw new InvalidDataException("Modern cache definition changed during read.");
            stream.Position = 0;
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }
    /// <summary>
    /// Accepts exactly 64 hex digits in either case.
    /// </summary>
    private static bool ValidHash(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
    private static void VerifyHash(byte[] actual, string? expected, string what)
    {
        // Convert.ToHexString returns uppercase, so the comparison ignores case.
        if (!ValidHash(expected) || !string.Equals(Convert.ToHexString(actual), expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SHA256 differs for " + what);
    }
    /// <summary>
    /// Checks that a hash-bound cache covers every named clip, and no others, for exactly the given
    /// set of physical meshes with hashed tracks. Each clip's duration must match its animation
    /// within 0.0001 s, and only Idle, Walk and Run may loop. Pass requireReady false to check the
    /// manifest before loading; Single throws unless exactly one animation has each name.
    /// </summary>
    public void ValidateComplete(LoadedModel model, IReadOnlyCollection<string> names, IEnumerable<LoadedMesh> physicalMeshes, bool requireReady = true) { lock (_gate) { if (!_verifiedSourceHash) throw new InvalidDataException("Full cache is not bound to the source model hash."); if (requireReady && _state != "ready") throw new InvalidDataException("Full cache is not resident."); var meshes = physicalMeshes.ToHashSet(); if (meshes.Count == 0 || _clips.Count != names.Count || names.Any(n => !_clips.ContainsKey(n))) throw new InvalidDataException("Full cache clip/mesh coverage is incomplete."); foreach (string name in names) { ClipSpec clip = _clips[name]; LoadedAnimation animation = model.Animations.Single(a => a.Name == name); bool badTiming = MathF.Abs(clip.Duration - animation.Duration) > .0001f || clip.Loop != (name is "Idle" or "Walk" or "Run"); if (badTiming) throw new InvalidDataException("Full cache duration/loop differs: " + name); if (!meshes.SetEquals(clip.Tracks.Select(t => t.Mesh)) || clip.Tracks.Any(t => !ValidHash(t.ExpectedHash))) throw new InvalidDataException("Full cache must cover each physical mesh with hashed tracks: " + name); } } }
    /// <summary>
    /// Rejects empty or rooted paths and any path that resolves outside the folder. For folder
    /// /m/a, ../b/t.bin resolves to /m/b/t.bin and is refused. The trailing separator stops /m/ab
    /// from passing as inside /m/a.
    /// </summary>
    private static string ResolveRelative(string folder, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) throw new InvalidDataException("Cache paths must be relative to the model.");
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(folder, relative));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Cache path leaves model folder.");
        return full;
    }
    /// <summary>
    /// Repeated calls are harmless: a ready cache completes at once, and a loading one returns the
    /// shared task. A caller's token then only stops that caller's wait through WaitAsync, not the
    /// shared load.
    /// </summary>
    public Task PrepareAsync(CancellationToken cancellationToken = default)
    {
        (TrackSpec Track, float Duration)[] requests;
        CancellationTokenSource cancellation;
        lock (_gate) {
            ObjectDisposedException.ThrowIf(_state == "disposed", this);
            if (cancellationToken.IsCancellationRequested) return Task.FromCanceled(cancellationToken);
            if (_state == "ready") return Task.CompletedTask;
            if (_state == "loading") return cancellationToken.CanBeCanceled ? _prepareTask!.WaitAsync(cancellationToken) : _prepareTask!;
            // Each track is paired with its clip's duration so the decoded header can be checked
            // against it.
            requests = _clips.Values.SelectMany(c => c.Tracks.Select(t => (t, c.Duration))).ToArray();
            // The linked source lets either the first caller's token or Dispose stop the load.
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _prepareCancellation = cancellation;
            _state = "loading";
            _error = null;
            _prepareTask = Task.Run(() => PrepareCoreAsync(requests, cancellation));
            return _prepareTask;
        }
    }
    /// <summary>
    /// Reads, checks and decodes tracks one by one into a local list, then publishes all data under
    /// the lock in one step, so no reader sees a half-loaded cache. Any failure leaves every track
    /// without data.
    /// </summary>
    private async Task PrepareCoreAsync((TrackSpec Track, float Duration)[] requests, CancellationTokenSource cancellation)
    {
        var loaded = new List<(TrackSpec Spec, VertexCacheTrack Data)>(requests.Length);
        CancellationToken stopping = cancellation.Token;
        try
        {
            foreach ((TrackSpec spec, float clipDuration) in requests) {
                stopping.ThrowIfCancellationRequested();
                byte[] bytes;
                using (CompanionLoadMetrics.Measure("cache.track.read")) {
                    // When a modern size is known, the open is bounded by it and the length is
                    // checked both before and after reading.
                    Stream? stream = spec.AuthenticatedBytes is { } exact ? ContentFile.OpenReadBounded(spec.Path, exact) : ContentFile.OpenRead(spec.Path);
                    if (stream is null) throw new FileNotFoundException("Vertex cache missing", spec.Path);
                    using (stream) using (MemoryStream buffered = new()) {
                        if (spec.AuthenticatedBytes is { } expected && stream.CanSeek && stream.Length != expected) throw new InvalidDataException("Modern cache track length changed before preparation.");
                        byte[] chunk = new byte[81920]; int read;
                        while ((read = await stream.ReadAsync(chunk, stopping).ConfigureAwait(false)) != 0)
                        {
                            // The limit is the authenticated size, or 256 MiB when none is
                            // declared.
                            if (buffered.Length + read > (spec.AuthenticatedBytes ?? 256L * 1024 * 1024)) throw new InvalidDataException("Cache exceeds per-track size limit.");
                            buffered.Write(chunk, 0, read);
                        }
                        if (spec.AuthenticatedBytes is { } declared && buffered.Length != declared) throw new InvalidDataException("Modern cache track length mismatch.");
                        bytes = buffered.ToArray();
                    }
                }
                CompanionLoadMetrics.Add("cache.track.bytes", bytes.Length);
                if (spec.Compressed && spec.StoredBytes is { } stored && stored != bytes.Length) throw new InvalidDataException("Cache compressed byte length mismatch.");
                // The hash covers the stored bytes as read, before decompression and decoding.
                if (spec.ExpectedHash is not null) using (CompanionLoadMetrics.Measure("cache.track.hash", bytes.Length)) VerifyHash(SHA256.HashData(bytes), spec.ExpectedHash, "cache track");
                VertexCacheTrack data;
                using (CompanionLoadMetrics.Measure("cache.track.decode", bytes.Length)) data = VertexCacheTrack.DecodeCancellableForStorage(bytes, spec.Compressed, spec.Encoding, stopping, spec.Format);
                // The decoded header must agree with the manifest's counts, rate and clip
                // duration.
                if (data.VertexCount != spec.Vertices || data.SampleCount != spec.Samples || MathF.Abs(data.SampleRate - spec.Rate) > .0001f || MathF.Abs(data.Duration - clipDuration) > .0001f)
                    throw new InvalidDataException("Cache header/manifest mismatch: " + spec.Path);
                loaded.Add((spec, data));
            }
            // Cancellation is checked again under the lock, and a dispose during the load is
            // reported as cancellation, so data is never published to a disposed cache.
            lock (_gate) { stopping.ThrowIfCancellationRequested(); if (_state == "disposed") throw new OperationCanceledException(stopping); foreach ((TrackSpec spec, VertexCacheTrack data) in loaded) spec.Data = data; _state = "ready"; }
        }
        catch (OperationCanceledException) { lock (_gate) if (_state != "disposed") _state = "cancelled"; throw; }
        catch (Exception exception) { lock (_gate) if (_state != "disposed") { _state = "error"; _error = exception.Message; } throw; }
        finally { loaded.Clear(); Array.Clear(requests); lock (_gate) if (ReferenceEquals(_prepareCancellation, cancellation)) _prepareCancellation = null; cancellation.Dispose(); }
    }
    /// <summary>
    /// Writes the pose straight into each tracked mesh's SourceVertices and bounds, and does
    /// nothing until the cache is ready or when clip and time are unchanged. On a clip change every
    /// tracked mesh first gets its bind vertices back. An unknown clip then leaves the meshes in
    /// bind pose with the cache marked inactive.
    /// </summary>
    public void Apply(string clipName, float animationTime)
    {
        if (!float.IsFinite(animationTime)) throw new ArgumentOutOfRangeException(nameof(animationTime));
        lock (_gate)
        {
            if (_state != "ready" || _activeClip == clipName && _time == animationTime) return;
            if (_activeClip != clipName)
            {
                // Restore the rest vertices before activating the new clip.
                foreach ((LoadedMesh mesh, VertexPositionNormalTextureSkinned[] rest) in _rest)
                { Array.Copy(rest, mesh.SourceVertices!, rest.Length); mesh.VertexCacheActive = false; }
                _activeClip = null;
                if (!_clips.ContainsKey(clipName)) { _time = animationTime; return; }
                _activeClip = clipName;
            }
            foreach (TrackSpec track in _clips[clipName].Tracks)
            {
                // Looping clips wrap the time, and others use SampleClamped; the returned pair
                // becomes the mesh bounds.
                var posed = _clips[clipName].Loop ? track.Data!.Sample(animationTime, track.Mesh.SourceVertices!) : track.Data!.SampleClamped(animationTime, track.Mesh.SourceVertices!);
                track.Mesh.VertexCacheActive = true; track.Mesh.BoundsMin = posed.Item1; track.Mesh.BoundsMax = posed.Item2;
            }
            _time = animationTime;
        }
    }
    /// <summary>
    /// Can be called more than once. Under the lock it marks the cache disposed and drops all clip
    /// data, then cancels any load outside the lock. ObjectDisposedException is ignored because the
    /// load's finally block may already have disposed that source.
    /// </summary>
    public void Dispose() { CancellationTokenSource? cancellation; lock (_gate) { if (_state == "disposed") return; _state = "disposed"; _error = null; cancellation = _prepareCancellation; foreach (ClipSpec clip in _clips.Values) foreach (TrackSpec track in clip.Tracks) track.Data = null; _clips.Clear(); _rest.Clear(); _activeClip = null; _time = float.NaN; _prepareTask = null; } try { cancellation?.Cancel(); } catch (ObjectDisposedException) { } }
}
