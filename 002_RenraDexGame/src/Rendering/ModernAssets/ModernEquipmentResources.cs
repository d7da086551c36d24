/*
 * Loads equipment packages listed in a catalog, shares each import among callers through
 * reference-counted leases, and swaps the active equipment set as reference-counted snapshots.
 * Catalog and descriptor bytes are checked for exact length, and descriptors are also checked for
 * SHA-256, before parsing. Imports are keyed by descriptor identity, body profile, color and
 * resolved fallback, so concurrent requests for one combination share a single background task,
 * and the last lease released removes, cancels and disposes it. The controller leases every
 * requested item, binds and selects placements off-thread, awaits a caller-supplied preparation
 * step, then publishes a new snapshot only if no newer request has started.
 */
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Modern;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace RenraDex.Game.Rendering.ModernAssets;

/// <summary>
/// Thrown when a new import would exceed 128 resident entries; requests that join an existing entry
/// never raise it.
/// </summary>
public sealed class ModernEquipmentCapacityException : IOException
{
    internal ModernEquipmentCapacityException() : base("Too many concurrently resident equipment packages.") { }
}

public sealed class ModernEquipmentCatalogLoader : IDisposable
{
    /// <summary>
    /// Guards _entries, _disposed and every entry's References count.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _directory;
    private readonly GltfModelLoader _loader;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    // Caps concurrent model imports.
    private readonly SemaphoreSlim _imports = new(2);
    private bool _disposed;
    /// <summary>
    /// Incremented each time a fully released entry leaves _entries, so a changed value shows a
    /// slot has freed since it was last read.
    /// </summary>
    private long _capacityReleaseVersion;

    internal long CapacityReleaseVersion => Interlocked.Read(ref _capacityReleaseVersion);
    /// <summary>
    /// Uses the same 128-entry limit as AcquireResolvedAsync and reports false after disposal; the
    /// answer can be stale once the lock is dropped.
    /// </summary>
    internal bool HasAvailableCapacity
    {
        get
        {
            lock (_gate)
                return !_disposed && _entries.Count < 128;
        }
    }

    public ModernEquipmentCatalogLoader(string catalogPath, GltfModelLoader loader,
        ModernEquipmentCatalog? authenticatedCatalog = null)
    {
        ArgumentNullException.ThrowIfNull(loader);
        // Descriptor paths from the catalog are resolved relative to the catalog file's own
        // directory.
        _directory = Path.GetDirectoryName(Path.GetFullPath(catalogPath))!;
        _loader = loader;
        // A supplied catalog skips the read; otherwise the catalog file is read under a 1 MiB cap
        // with no expected hash, so only the length checks apply.
        Catalog = authenticatedCatalog ?? ModernEquipmentCatalog.Parse(
            ReadSnapshot(Path.GetFullPath(catalogPath), 1_048_576, expected: null, default));
    }

    public ModernEquipmentCatalog Catalog { get; }

    public Task<ModernEquipmentLease?> AcquireAsync(uint itemId, string bodyProfile,
        CancellationToken cancellationToken = default)
        => AcquireColorAsync(itemId, bodyProfile, color: null, cancellationToken);

    public async Task<ModernEquipmentLease?> AcquireColorAsync(uint itemId, string bodyProfile,
        ushort? color, CancellationToken cancellationToken = default)
        => await AcquireResolvedAsync(new ModernEquipmentItem(itemId, color), bodyProfile, cancellationToken)
            .ConfigureAwait(false);

    public async Task<ModernEquipmentLease?> AcquireResolvedAsync(ModernEquipmentItem item,
        string bodyProfile, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(bodyProfile))
            throw new ArgumentException("An exact body profile is required.", nameof(bodyProfile));
        // Example: item 1234 with fallback 1231 passes, since 1231 / 10 = 123 = 1234 / 10 and 1231
        // % 10 = 1. Fallback 1237 fails on 7 > 5, 1221 fails on 122 ≠ 123, and 0 always fails.
        if (item.NormalFallbackItemId is { } fallback
            && (fallback == 0 || fallback % 10 > 5 || fallback / 10 != item.ItemId / 10))
            throw new InvalidDataException("Normal fallback must preserve the equipment design and tier.");
        Entry entry;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var definition = Catalog.Find(item.ItemId);
            if (definition is null)
                return null;
            var fallbackEntry = item.NormalFallbackItemId is { } id ? Catalog.Find(id) : null;
            // Include the resolved fallback chain: a late normal helper must not reuse a coverage-only package.
            var key = definition.Descriptor.Path + "\n" + definition.Descriptor.Sha256 + "\n" + bodyProfile
                + "\n" + (item.Color?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "authored")
                + "\n" + (fallbackEntry is not null
                    ? fallbackEntry.Descriptor.Path + "\n" + fallbackEntry.Descriptor.Sha256
                    : item.NormalFallbackItemId?.ToString() ?? "");
            if (!_entries.TryGetValue(key, out entry!))
            {
                if (_entries.Count >= 128)
                    throw new ModernEquipmentCapacityException();
                // Each entry has its own source, not linked to any caller's token, so one caller
                // cancelling cannot abort an import other callers share; only the last Release or
                // Dispose cancels it.
                var cancellation = new CancellationTokenSource();
                entry = new Entry
                {
                    Key = key,
                    Cancellation = cancellation,
                    Work = Task.Run(async () =>
                    {
                        await _imports.WaitAsync(cancellation.Token).ConfigureAwait(false);
                        try { return Load(definition, bodyProfile, item.Color, item.NormalFallbackItemId, cancellation.Token); }
                        finally { _imports.Release(); }
                    })
                };
                _entries.Add(key, entry);
            }
            // Counted under the lock before awaiting, so another caller's last Release cannot
            // remove this entry while this caller is about to wait on it.
            entry.References++;
        }

        try
        {
            // WaitAsync stops only this caller's wait. The catch then drops its reference, and a
            // faulted import is removed once every waiter has released it.
            var package = await entry.Work.WaitAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // The release delegate drops the reference taken above; the lease guarantees it runs
            // at most once.
            return new ModernEquipmentLease(package, () => Release(entry));
        }
        catch
        {
            Release(entry);
            throw;
        }
    }

    /// <summary>
    /// If the body profile has no variant, or that variant rejects the color, and a fallback id
    /// exists, the fallback entry is loaded with its authored color and no further fallback, so
    /// recursion is at most one level deep.
    /// </summary>
    private ModernEquipmentPackage Load(ModernEquipmentCatalogEntry entry, string bodyProfile,
        ushort? color, uint? normalFallbackItemId, CancellationToken token)
    {
        ModernAssetPath.Validate(entry.Descriptor.Path);
        var descriptorPath = Path.GetFullPath(Path.Combine(_directory, entry.Descriptor.Path));
        // The descriptor must match the catalog's byte count and hash, and its parsed asset id and
        // revision must match the catalog entry.
        var definition = ModernEquipmentDefinition.Parse(ReadSnapshot(descriptorPath, 1_048_576, entry.Descriptor, token));
        if (definition.AssetId != entry.AssetId || definition.Revision != entry.Revision)
            throw new InvalidDataException("Catalog identity differs from authenticated equipment descriptor.");
        static bool Supports(ModernEquipmentVariant variant, ushort? color)
            => variant.SupportsColor(color);
        var variantSelection = definition.Variants.FirstOrDefault(v => v.BodyProfile == bodyProfile);
        if ((variantSelection is null || !Supports(variantSelection, color))
            && normalFallbackItemId is { } fallbackItemId)
        {
            var fallback = Catalog.Find(fallbackItemId)
                ?? throw new InvalidDataException("Normal fallback has no catalog entry: " + fallbackItemId);
            return Load(fallback, bodyProfile, color: null, normalFallbackItemId: null, token);
        }
        return ModernEquipmentPackage.LoadColor(Path.GetDirectoryName(descriptorPath)!, definition,
            variantSelection ?? definition.GetVariant(bodyProfile), _loader, color, token);
    }

    /// <summary>
    /// Reads a whole file into memory in 64 KiB chunks, checking cancellation between chunks. When
    /// expected is given, its byte count and SHA-256 must both match exactly.
    /// </summary>
    private static byte[] ReadSnapshot(string path, long limit, ModernAssetFile? expected, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A declared size of zero or above the limit fails before the file is opened.
        if (expected is not null && (expected.Bytes <= 0 || expected.Bytes > limit))
            throw new InvalidDataException("Equipment descriptor exceeds its byte limit.");
        using Stream stream = ContentFile.OpenReadBounded(path, expected?.Bytes ?? limit)
            ?? throw new InvalidDataException("Missing equipment catalog or descriptor: " + path);
        if (!stream.CanRead || !stream.CanSeek || stream.Length <= 0 || stream.Length > limit
            || expected is not null && stream.Length != expected.Bytes)
            throw new InvalidDataException("Equipment catalog or descriptor length mismatch.");
        // The limit keeps the length far below int range, so the checked cast cannot overflow
        // here.
        var bytes = new byte[checked((int)stream.Length)];
        var offset = 0;
        while (offset < bytes.Length)
        {
            token.ThrowIfCancellationRequested();
            var read = stream.Read(bytes, offset, Math.Min(65_536, bytes.Length - offset));
            if (read == 0)
                throw new InvalidDataException("Truncated equipment metadata.");
            offset += read;
        }
        // ReadByte must report end of stream and Length must be unchanged, rejecting a file that
        // grew during the read; the hex digest is compared case-insensitively.
        if (stream.ReadByte() != -1 || stream.Length != bytes.Length
            || expected is not null && !Convert.ToHexString(SHA256.HashData(bytes))
                .Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Equipment metadata hash or length mismatch.");
        token.ThrowIfCancellationRequested();
        return bytes;
    }

    /// <summary>
    /// Only the last reference removes the map slot, and only if the slot still holds this exact
    /// entry rather than a newer one under the same key.
    /// </summary>
    private void Release(Entry entry)
    {
        lock (_gate)
        {
            if (--entry.References != 0)
                return;
            if (_entries.TryGetValue(entry.Key, out var current) && ReferenceEquals(current, entry))
            {
                _entries.Remove(entry.Key);
                Interlocked.Increment(ref _capacityReleaseVersion);
            }
        }
        // Cancelling and starting disposal happen outside the lock; DisposeWhenReady is
        // deliberately not awaited.
        entry.Cancellation.Cancel();
        _ = DisposeWhenReady(entry);
    }

    /// <summary>
    /// Waits for the import in any state, disposes a package that completed, ignores cancellation
    /// and logs any other failure.
    /// </summary>
    private static async Task DisposeWhenReady(Entry entry)
    {
        try
        {
            var package = await entry.Work.ConfigureAwait(false);
            package.Dispose();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { LogFile.Write("[Equipment] Released import: " + ex.Message); }
        finally { entry.Cancellation.Dispose(); }
    }

    /// <summary>
    /// Marks the loader disposed and cancels every import but leaves entries mapped, so outstanding
    /// leases still release and dispose normally; a source already disposed by DisposeWhenReady is
    /// ignored.
    /// </summary>
    public void Dispose()
    {
        Entry[] entries;
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            entries = _entries.Values.ToArray();
        }
        foreach (var entry in entries)
            try { entry.Cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
    }

    // Work owns Cancellation; its observer disposes only after the import has observed cancellation.
    private sealed class Entry
    {
        /// <summary>
        /// Kept so Release can locate and remove the map slot.
        /// </summary>
        public required string Key;
        public required Task<ModernEquipmentPackage> Work;
        public required CancellationTokenSource Cancellation;
        /// <summary>
        /// Changed only under the loader's _gate.
        /// </summary>
        public int References;
    }
}

// A lease holds one reference to a loaded package.
public sealed class ModernEquipmentLease : IDisposable
{
    /// <summary>
    /// Exchanging to null means only the first Dispose, from any thread, invokes the release.
    /// </summary>
    private Action? _release;
    public ModernEquipmentPackage Package { get; }
    internal ModernEquipmentLease(ModernEquipmentPackage package, Action release)
    {
        Package = package;
        _release = release;
    }
    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}

public sealed class ModernEquipmentController : IDisposable
{
    private readonly object _gate = new();
    private readonly ModernWardrobeAssembly _body;
    private readonly ModernEquipmentCatalogLoader _resources;
    /// <summary>
    /// Awaited with the selection and deduplicated packages; afterwards selection.CoverageGpuReady
    /// must be true or the replacement fails.
    /// </summary>
    private readonly Func<ModernEquipmentSelection, IReadOnlyList<ModernEquipmentPackage>, CancellationToken, Task> _prepare;
    private EquipmentSnapshotState? _current;
    private CancellationTokenSource? _pending;
    /// <summary>
    /// Incremented by each replace request; only the request holding the latest value may publish.
    /// </summary>
    private long _revision;
    private bool _disposed;

    public ModernEquipmentController(ModernWardrobeAssembly body,
        ModernEquipmentCatalogLoader resources,
        Func<ModernEquipmentSelection, IReadOnlyList<ModernEquipmentPackage>, CancellationToken, Task> prepareForUse)
    {
        _body = body ?? throw new ArgumentNullException(nameof(body));
        _resources = resources ?? throw new ArgumentNullException(nameof(resources));
        _prepare = prepareForUse ?? throw new ArgumentNullException(nameof(prepareForUse));
        // Starts at revision 0 with an empty binding and no leases, so AcquireSnapshot works
        // before any replacement.
        _current = new EquipmentSnapshotState(0,
            ModernEquipmentAssembly.Bind(body,
                Array.Empty<ModernEquipmentPackage>()).Select(Array.Empty<string>()),
            Array.Empty<ModernEquipmentLease>());
    }

    /// <summary>
    /// Retaining under the same lock as the swap prevents a snapshot from retaining a state a
    /// concurrent replacement has already released.
    /// </summary>
    public ModernEquipmentSnapshot AcquireSnapshot()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _current!.Retain();
            return new ModernEquipmentSnapshot(_current);
        }
    }

    public Task<bool> ReplaceAsync(IReadOnlyList<uint>? itemIds, int lod = 0,
        CancellationToken cancellationToken = default)
    {
        if (itemIds is null)
            throw new InvalidDataException("Invalid equipped item IDs.");
        // Plain ids become items with no color, fallback or explicit slot.
        return ReplaceItemsAsync(itemIds.Select(id => new ModernEquipmentItem(id)).ToArray(), lod, cancellationToken);
    }

    public async Task<bool> ReplaceItemsAsync(IReadOnlyList<ModernEquipmentItem>? items, int lod = 0,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Reject the complete malformed placement set before any work.
        if (items is null || items.Count > 128
            || items.Any(item => item.ItemId == 0)
            || items.Select(item => (item.ItemId, item.AttachmentSlot)).Distinct().Count() != items.Count)
            throw new InvalidDataException("Invalid or duplicate equipped item IDs.");
        var requested = items.ToArray();
        CancellationTokenSource request;
        CancellationTokenSource? previous;
        long revision;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            revision = ++_revision;
            request = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            previous = _pending;
            _pending = request;
        }
        // Starting a request cancels the previous pending one, outside the lock.
        Cancel(previous);

        var leases = new List<ModernEquipmentLease>();
        EquipmentSnapshotState? candidate = null;
        ModernEquipmentSelection? selection = null;
        try
        {
            foreach (var item in requested)
            {
                request.Token.ThrowIfCancellationRequested();
                // Items are leased one at a time; an item missing from the catalog fails the whole
                // set instead of being skipped.
                var lease = await _resources.AcquireResolvedAsync(item, _body.Definition.BodyProfile, request.Token)
                    .ConfigureAwait(false)
                    ?? throw new InvalidDataException("Selected item has no modern catalog entry: " + item.ItemId);
                leases.Add(lease);
            }

            // Placements stay index-aligned with requested, while packages are deduplicated by Id
            // because repeated items share one package.
            var placements = leases.Select((lease, index) => new ModernEquipmentPlacement(
                lease.Package.Id, requested[index].AttachmentSlot)).ToArray();
            var packages = new ReadOnlyCollection<ModernEquipmentPackage>(leases.Select(lease => lease.Package)
                .DistinctBy(package => package.Id).ToArray());
            selection = await Task.Run(() =>
            {
                request.Token.ThrowIfCancellationRequested();
                var assembly = ModernEquipmentAssembly.Bind(_body, packages);
                request.Token.ThrowIfCancellationRequested();
                // The LOD is resolved against the body's LOD keys plus 0 and each package's
                // available LOD keys.
                var resolvedLod = ModernPlayerLodPolicy.ResolveSupported(lod,
                    _body.Model.LodMeshes.Keys.Append(0), packages.Select(package => package.ModelsByLod.Keys));
                return assembly.SelectPlacementsBudgeted(placements, resolvedLod);
            }, request.Token).ConfigureAwait(false);

            request.Token.ThrowIfCancellationRequested();
            await _prepare(selection, packages, request.Token).ConfigureAwait(false);
            if (!selection.CoverageGpuReady)
                throw new InvalidOperationException("Coverage GPU preparation was not completed.");
            request.Token.ThrowIfCancellationRequested();
            // The candidate now owns the selection and leases, so clearing both locals keeps
            // finally from disposing them a second time.
            candidate = new EquipmentSnapshotState(revision, selection, leases.ToArray());
            selection = null;
            leases.Clear();
            EquipmentSnapshotState retired;
            lock (_gate)
            {
                // A newer request, disposal or cancellation discards this result; candidate stays
                // set so finally releases it.
                if (_disposed || revision != _revision || request.IsCancellationRequested)
                    return false;
                retired = _current!;
                _current = candidate;
                candidate = null;
            }
            // The retired state is released outside the lock and survives until every snapshot
            // holding it is disposed.
            retired.Release();
            return true;
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        finally
        {
            candidate?.Release();
            selection?.Dispose();
            foreach (var lease in leases)
                lease.Dispose();
            lock (_gate)
            {
                // A newer request may already own _pending, so only this request's own source is
                // cleared.
                if (ReferenceEquals(_pending, request))
                    _pending = null;
            }
            request.Dispose();
        }
    }

    public void Dispose()
    {
        EquipmentSnapshotState? current;
        CancellationTokenSource? pending;
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            current = _current;
            _current = null;
            pending = _pending;
            _pending = null;
        }
        Cancel(pending);
        // Drops only the controller's reference; snapshots still held keep the state alive.
        current?.Release();
    }

    private static void Cancel(CancellationTokenSource? source)
    {
        if (source is null)
            return;
        // A source may already be disposed by its finished request; exceptions from cancellation
        // callbacks are logged instead of thrown.
        try { source.Cancel(); }
        catch (ObjectDisposedException) { }
        catch (AggregateException ex)
        {
            LogFile.Write("[Equipment] Cancellation observer failed: " + ex.Message);
        }
    }
}

/// <summary>
/// Starts with one reference held by the controller's current state, each snapshot adds one, and
/// the last release disposes the selection and then every lease.
/// </summary>
internal sealed class EquipmentSnapshotState
{
    private readonly ModernEquipmentLease[] _leases;
    private int _references = 1;
    public long Revision { get; }
    public ModernEquipmentSelection Selection { get; }
    public IReadOnlyList<ModernEquipmentPackage> Packages { get; }
    public EquipmentSnapshotState(long revision, ModernEquipmentSelection selection,
        ModernEquipmentLease[] leases)
    {
        Revision = revision;
        Selection = selection;
        _leases = leases;
        // One package per lease without deduplication, unlike the set passed to the preparation
        // step.
        Packages = new ReadOnlyCollection<ModernEquipmentPackage>(leases.Select(lease => lease.Package).ToArray());
    }
    public void Retain() => Interlocked.Increment(ref _references);
    public void Release()
    {
        if (Interlocked.Decrement(ref _references) != 0)
            return;
        Selection.Dispose();
        foreach (var lease in _leases)
            lease.Dispose();
    }
}

public sealed class ModernEquipmentSnapshot : IDisposable
{
    private EquipmentSnapshotState? _state;
    private EquipmentSnapshotState State => _state
        ?? throw new ObjectDisposedException(nameof(ModernEquipmentSnapshot));
    public long Revision => State.Revision;
    public ModernEquipmentSelection Selection => State.Selection;
    public IReadOnlyList<ModernEquipmentPackage> Packages => State.Packages;
    internal ModernEquipmentSnapshot(EquipmentSnapshotState state) => _state = state;
    /// <summary>
    /// Only the first Dispose releases the state; afterwards every property throws
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _state, null)?.Release();
}
