/*
 * Builds half-precision vertex cache textures on the GPU and serves per-frame lookups from them.
 * VertexCacheGpuBankPlan.TryCreate validates a set of clip/mesh tracks, computes one layout per
 * track and reserves their total bytes from a VRAM budget. Repeated Advance calls then create each
 * texture and upload its texels in row-aligned chunks, each call limited by a byte budget. Once
 * IsComplete, TakeCompletedBank moves the textures and the reservation into a VertexCacheGpuBank,
 * which maps (clip, mesh) to a track, issues bindings and resolves a time to a
 * VertexCacheGpuFrame. Both Dispose methods keep the reservation if any texture fails to dispose,
 * so a later Dispose call retries.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using System.Diagnostics;

namespace RenraDex.Game.Rendering;

/// <summary>Stable, read-only view of one resident bank and immutable resource.</summary>
public readonly record struct VertexCacheGpuFrame(
    IVertexCacheGpuTexture Resource,
    VertexCacheGpuLayout Layout,
    VertexCacheFrameSelection Samples,
    VertexCacheGpuBinding Binding)
{
    public Texture2D Texture => Resource.Texture;

    /// <summary>
    /// Frames A and B both come from the selection made by Track.ResolveFrames, and the output
    /// vertex is first mapped through the binding to its source vertex.
    /// </summary>
    public int GetTexelIndexA(int outputVertex, bool normal) =>
        Layout.TexelIndex(Samples.FrameA, Binding.SourceVertex(outputVertex), normal);

    public int GetTexelIndexB(int outputVertex, bool normal) =>
        Layout.TexelIndex(Samples.FrameB, Binding.SourceVertex(outputVertex), normal);
}

/// <summary>Multiple already-uploaded clips sharing one format/reservation.</summary>
public sealed class VertexCacheGpuBank : IDisposable
{
    private readonly VertexCacheGpuSource[] _sources;
    private readonly VertexCacheGpuLayout[] _layouts;
    private readonly IVertexCacheGpuTexture[] _textures;
    /// <summary>
    /// Maps each clip name and mesh pair to its index in the parallel source, layout and texture
    /// arrays.
    /// </summary>
    private readonly Dictionary<(string Clip, LoadedMesh Mesh), int> _lookup = new();
    private IDisposable? _reservation;
    private bool _disposed;
    public bool HasReservation => _reservation is not null;
    public long ResidentBytes { get; }
    public int TrackCount => _sources.Length;

    internal VertexCacheGpuBank(
        VertexCacheGpuSource[] sources,
        VertexCacheGpuLayout[] layouts,
        IVertexCacheGpuTexture[] textures,
        IDisposable reservation)
    {
        _sources = sources;
        _layouts = layouts;
        _textures = textures;
        _reservation = reservation;
        // Add throws on a repeated pair; TryCreate already rejects duplicates before a bank can be
        // built.
        for (int i = 0; i < sources.Length; i++) _lookup.Add((sources[i].ClipName, sources[i].Mesh), i);
        // Sums the same layouts the plan reserved, so this equals the plan's ReservedBytes.
        ResidentBytes = layouts.Sum(static l => l.Bytes);
    }

    /// <summary>Binds a pre-unskinning vertex map without altering the clip bank.</summary>
    public VertexCacheGpuBinding CreateBinding(string clip, LoadedMesh sourceMesh, int[]? sourceVertexMap = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_lookup.TryGetValue((clip, sourceMesh), out int index))
            throw new ArgumentException("GPU cache clip/mesh is unavailable.");
        // The binding records this bank and the track index, and TryResolve later rejects bindings
        // whose owner is a different bank.
        return new(this, index, _sources[index].Track.VertexCount, sourceVertexMap);
    }

    /// <summary>Allocation-free bank/track lookup and frame selection.</summary>
    public bool TryResolve(VertexCacheGpuBinding binding, float time, bool stablePose,
        bool physicalOwner, out VertexCacheGpuFrame frame)
    {
        frame = default;
        // Fails without throwing when the bank is disposed, the pose is not stable, the caller is
        // the physical owner, or the binding is null or belongs to another bank.
        if (_disposed || !stablePose || physicalOwner || binding is null ||
            !ReferenceEquals(binding.Owner, this)) return false;
        int index = binding.TrackIndex;
        VertexCacheGpuSource source = _sources[index];
        frame = new(_textures[index], _layouts[index],
            source.Track.ResolveFrames(time, source.Loop), binding);
        return true;
    }

    public void Dispose()
    {
        // Returns early only once disposal has fully succeeded; a bank still holding its
        // reservation goes through disposal again.
        if (_disposed && _reservation is null) return;
        _disposed = true;
        Exception? first = null;
        for (int i = 0; i < _textures.Length; i++)
        {
            // A slot is nulled only after its Dispose succeeds, so a retry skips textures already
            // released and disposes again only those that threw.
            try { _textures[i]?.Dispose(); _textures[i] = null!; }
            catch (Exception ex) { first ??= ex; }
        }
        // The reservation is released only when every texture disposed; otherwise the first
        // failure is wrapped and thrown and HasReservation stays true.
        if (first is null) { _reservation?.Dispose(); _reservation = null; }
        else throw new InvalidOperationException(
            "GPU cache bank resource disposal failed; reservation retained until retry.", first);
    }
}

/// <summary>Creates one exact-size immutable resource per token.</summary>
public sealed class VertexCacheGpuTextureFactory : IVertexCacheGpuTextureFactory
{
    private GraphicsDevice _device;

    public VertexCacheGpuTextureFactory(GraphicsDevice device) => _device = device;

    public IVertexCacheGpuTexture Create(VertexCacheGpuLayout layout)
    {
        // HalfVector4 textures are refused on any profile other than HiDef.
        if (_device.GraphicsProfile != GraphicsProfile.HiDef)
            throw new NotSupportedException("Half cache banks require HiDef.");
        // Texture size matches the layout exactly and has no mipmaps, so uploads target level 0
        // only.
        return new TextureResource(new Texture2D(
            _device, layout.Width, layout.Height, false, SurfaceFormat.HalfVector4));
    }

    private sealed class TextureResource : IVertexCacheGpuTexture
    {
        private Texture2D _texture;
        public TextureResource(Texture2D texture) => _texture = texture;
        public Texture2D Texture => _texture;
        /// <summary>
        /// Writes the first count elements of data into region at mip level 0.
        /// </summary>
        public void Upload(Rectangle region, HalfVector4[] data, int count) =>
            _texture.SetData(0, region, data, 0, count);
        public void Dispose() => _texture.Dispose();
    }
}

/// <summary>Budgeted creation/upload plan that hands its reservation to the completed bank.</summary>
public sealed class VertexCacheGpuBankPlan : IDisposable
{
    /// <summary>
    /// At 8 bytes per HalfVector4 texel this caps one upload at 32768 texels, which is also the
    /// scratch buffer size.
    /// </summary>
    public const int MaximumUploadBytes = 262144;
    private readonly VertexCacheGpuSource[] _sources;
    private readonly VertexCacheGpuLayout[] _layouts;
    private readonly IVertexCacheGpuTexture[] _textures;
    private readonly IVertexCacheGpuTextureFactory _factory;
    private HalfVector4[]? _scratch = new HalfVector4[MaximumUploadBytes / 8];
    private IDisposable? _reservation;
    /// <summary>
    /// Upload cursor: the track being processed and the next row-major texel within its texture.
    /// </summary>
    private int _track;
    private int _texelOffset;
    private bool _disposed;
    /// <summary>
    /// Set by TakeCompletedBank; after that, Dispose leaves the textures alone because the bank
    /// owns them.
    /// </summary>
    private bool _transferred;

    public bool IsComplete { get; private set; }
    public string? Failure { get; private set; }
    public bool HasReservation => _reservation is not null;
    public long ReservedBytes { get; }
    public long UploadedBytes { get; private set; }
    public long CompletedOperations { get; private set; }
    public double MaximumOperationMilliseconds { get; private set; }
    public double MaximumTextureCreationMilliseconds { get; private set; }
    public double MaximumAdvanceMilliseconds { get; private set; }

    private VertexCacheGpuBankPlan(VertexCacheGpuSource[] sources, VertexCacheGpuLayout[] layouts,
        IVertexCacheGpuTextureFactory factory, IDisposable reservation)
    {
        _sources = sources;
        _layouts = layouts;
        _factory = factory;
        _reservation = reservation;
        _textures = new IVertexCacheGpuTexture[sources.Length];
        ReservedBytes = layouts.Sum(static l => l.Bytes);
    }

    public static bool TryCreate(VertexCacheSet source, IVertexCacheGpuTextureFactory factory,
        VertexCacheGpuBudget budget, VertexCacheGpuOptions options,
        out VertexCacheGpuBankPlan? plan, out string? reason)
    {
        plan = null;
        if (!options.Enabled) { reason = "GPU cache banks are disabled."; return false; }
        if (!source.IsReady) { reason = "CPU cache is not ready."; return false; }
        // Captures the sources only after both checks pass, then validates through the list
        // overload.
        return TryCreate(source.CaptureGpuSources(), factory, budget, options, out plan, out reason);
    }

    public static bool TryCreate(IReadOnlyList<VertexCacheGpuSource> sources,
        IVertexCacheGpuTextureFactory factory, VertexCacheGpuBudget budget,
        VertexCacheGpuOptions options, out VertexCacheGpuBankPlan? plan, out string? reason)
    {
        // Null arguments throw here because they are checked outside the try; every other
        // rejection is returned as a reason.
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(budget);
        ArgumentNullException.ThrowIfNull(options);
        plan = null; reason = null;
        if (!options.Enabled) { reason = "GPU cache banks are disabled."; return false; }
        IDisposable? reservation = null;
        try
        {
            if (sources.Count == 0) throw new InvalidDataException("Empty cache bank.");
            var orderedSources = sources.ToArray();
            var layouts = new VertexCacheGpuLayout[orderedSources.Length];
            var identities = new HashSet<(string Clip, LoadedMesh Mesh)>();
            long total = 0;
            for (int i = 0; i < orderedSources.Length; i++)
            {
                var item = orderedSources[i];
                // A null SourceVertices array also fails the length comparison, and a clip/mesh
                // pair seen earlier fails the HashSet Add.
                if (item is null || string.IsNullOrWhiteSpace(item.ClipName) || item.Mesh is null ||
                    item.Track is null || !identities.Add((item.ClipName, item.Mesh)) ||
                    item.Mesh.SourceVertices?.Length != item.Track.VertexCount)
                    throw new InvalidDataException("Invalid or duplicate GPU cache track.");
                // Uploads copy existing Half values only; a track without them is rejected rather
                // than converted.
                if (item.Track.ResidentHalfValues.IsEmpty)
                    throw new InvalidDataException("GPU cache bank requires existing Half residency; no implicit quantization.");
                layouts[i] = VertexCacheGpuLayout.Create(item.Track.VertexCount,
                    item.Track.SampleCount, options.MaxTextureDimension, options.PreferredWidth);
                // Checked addition turns an overflowing total into an OverflowException, which the
                // filter below reports as a reason.
                total = checked(total + layouts[i].Bytes);
            }
            reservation = budget.TryReserve(total);
            if (reservation is null) { reason = $"Additional cache VRAM budget unavailable ({total} bytes required)."; return false; }
            plan = new VertexCacheGpuBankPlan(orderedSources, layouts, factory, reservation);
            // Clearing the local hands ownership to the plan; on every other path the finally
            // block releases any reservation taken.
            reservation = null;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or OverflowException or OutOfMemoryException)
        { reason = ex.Message; return false; }
        finally { reservation?.Dispose(); }
    }

    /// <summary>Advances until complete/failed or one caller-supplied byte budget exhausts.</summary>
    public bool Advance(GpuUploadBudget budget, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(budget);
        // A failed or disposed plan keeps returning false, while a completed plan keeps returning
        // true without doing work.
        if (_disposed || Failure is not null) return false;
        if (IsComplete) return true;
        long frameStart = Stopwatch.GetTimestamp();
        try
        {
            while (_track < _sources.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // CanRun(0) asks only whether the budget allows another operation before any bytes
                // are committed.
                if (!budget.CanRun(0)) return false;
                // Texture creation counts as its own zero-byte operation, and continue makes the
                // budget be checked again before the first upload into it.
                if (_textures[_track] is null)
                {
                    long start = Stopwatch.GetTimestamp();
                    try
                    {
                        _textures[_track] = _factory.Create(_layouts[_track])
                            ?? throw new InvalidOperationException("Texture backend returned no resource.");
                    }
                    finally
                    {
                        double elapsed = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
                        MaximumTextureCreationMilliseconds = Math.Max(MaximumTextureCreationMilliseconds, elapsed);
                        Charge(budget, 0, elapsed);
                    }
                    continue;
                }

                // Remaining budget bytes are capped at MaximumUploadBytes, converted to texels and
                // rounded down to an even count; an exhausted or negative remainder ends the call.
                int maxTexels = (int)(Math.Min(MaximumUploadBytes, budget.MaxBytes - budget.Bytes) / 8);
                maxTexels -= maxTexels % 2;
                if (maxTexels < 2) return false;
                var layout = _layouts[_track];
                int x = _texelOffset % layout.Width;
                int y = _texelOffset / layout.Width;
                int width, height;
                // Whole rows are sent when the cursor is at a row start and the budget covers a
                // row; for example, width 1024, height 40 and 100000 bytes left give 12500 texels,
                // rounded to 12500, so 12 rows (12288 texels, 98304 bytes) and the cursor moves to
                // row 12.
                if (x == 0 && maxTexels >= layout.Width)
                {
                    width = layout.Width;
                    height = Math.Min(layout.Height - y, maxTexels / width);
                }
                else { width = Math.Min(layout.Width - x, maxTexels); height = 1; }
                int texels = checked(width * height);
                int bytes = texels * 8;
                // The exact chunk cost is checked before packing; if it is refused, the cursor is
                // unchanged and the next call resumes here.
                if (!budget.CanRun(bytes)) return false;
                long start2 = Stopwatch.GetTimestamp();
                // Charge runs in the finally block, so a pack or upload that throws still uses up
                // budget before the catch below marks the plan failed.
                try
                {
                    Pack(_sources[_track].Track, _texelOffset, _scratch.AsSpan(0, texels));
                    cancellationToken.ThrowIfCancellationRequested();
                    _textures[_track].Upload(new Rectangle(x, y, width, height), _scratch!, texels);
                }
                finally { Charge(budget, bytes, Stopwatch.GetElapsedTime(start2).TotalMilliseconds); }
                UploadedBytes += bytes;
                _texelOffset += texels;
                // The cursor covers the full padded texture, including texels beyond the track's
                // data that Pack fills with zeros.
                if (_texelOffset == layout.Width * layout.Height) { _track++; _texelOffset = 0; }
            }
            cancellationToken.ThrowIfCancellationRequested();
            IsComplete = true;
            // The scratch buffer is needed only while uploading.
            _scratch = null;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception ends the plan permanently; Dispose then releases the textures already
            // created and, if that works, the reservation.
            Failure = ex is OperationCanceledException ? "GPU cache upload cancelled." : ex.ToString();
            Dispose();
            return false;
        }
        finally
        {
            MaximumAdvanceMilliseconds = Math.Max(MaximumAdvanceMilliseconds,
                Stopwatch.GetElapsedTime(frameStart).TotalMilliseconds);
        }
    }

    private void Charge(GpuUploadBudget budget, long bytes, double elapsed)
    {
        budget.Charge(bytes);
        CompletedOperations++;
        MaximumOperationMilliseconds = Math.Max(MaximumOperationMilliseconds, elapsed);
    }

    private static void Pack(VertexCacheTrack source, int firstTexel, Span<HalfVector4> destination)
    {
        var resident = source.ResidentHalfValues;
        // Each vertex sample takes two texels, so this counts the texels that hold real data.
        long valueCount = (long)source.VertexCount * source.SampleCount * 2;
        for (int i = 0; i < destination.Length; i++)
        {
            long selectedIndex = firstTexel + i;
            if (selectedIndex >= valueCount) { destination[i].PackedValue = 0; continue; }
            // Six halves per vertex sample: even texels read halves 0 to 2 and odd texels halves 3
            // to 5; texel 5 gives 5 / 2 * 6 + 3 = 15, reading halves 15 to 17.
            int floatIndex = checked((int)(selectedIndex / 2 * 6 +
                (selectedIndex % 2 == 0 ? 0 : 3)));
            // The three halves go into X, Y and Z and W stays zero.
            destination[i].PackedValue =
                BitConverter.HalfToUInt16Bits(resident[floatIndex]) |
                (ulong)BitConverter.HalfToUInt16Bits(resident[floatIndex + 1]) << 16 |
                (ulong)BitConverter.HalfToUInt16Bits(resident[floatIndex + 2]) << 32;
        }
    }

    public VertexCacheGpuBank TakeCompletedBank()
    {
        if (_disposed || !IsComplete || _transferred)
            throw new InvalidOperationException("GPU cache bank is not available for transfer.");
        // The bank gets its own copy of the texture array; the plan's copy is cleared below so the
        // two never share slots.
        var bank = new VertexCacheGpuBank(_sources, _layouts, _textures.Select(static t => t).ToArray(), _reservation!);
        _transferred = true; _reservation = null;
        Array.Clear(_textures);
        return bank;
    }

    public void Dispose()
    {
        // Same re-entry rule as the bank: while a reservation is still held, a repeated call tries
        // the cleanup again.
        if (_disposed && _reservation is null) return;
        _disposed = true;
        _scratch = null;
        // After transfer the textures belong to the bank and _reservation is already null, so
        // nothing is released here.
        bool releaseReservation = true;
        if (!_transferred)
        {
            for (int i = 0; i < _textures.Length; i++)
            {
                // A failing texture stays in its slot for the next Dispose, and Failure keeps its
                // first value, such as an upload error set by Advance.
                try { _textures[i]?.Dispose(); _textures[i] = null!; }
                catch (Exception ex) { releaseReservation = false; Failure ??= $"GPU cache cleanup failed; reservation retained: {ex.Message}"; }
            }
        }
        // Released only when every texture disposed; otherwise HasReservation stays true.
        if (releaseReservation) { _reservation?.Dispose(); _reservation = null; }
    }
}
