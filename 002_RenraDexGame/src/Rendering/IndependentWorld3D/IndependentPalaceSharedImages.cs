/*
 * Caches encoded shared images by upper-cased SHA-256 digest under a 256 MiB byte budget, loading
 * each one at most once through a lazy, verified read. BeginPreparation opens the only active
 * preparation for one model: it checks that model's declared images and evicts cached images the
 * model does not reference until the model fits, and while it stays open Read accepts only the
 * declared paths. Read reserves budget and registers an entry under the lock but loads outside it,
 * counting active readers so that a new preparation or ClearIdle cannot run during a load. A
 * failed load releases its entry so a later Read can retry.
 */
using System.IO;
using RenraDex.Core.Content;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

internal sealed class IndependentPalaceSharedImages : IDisposable
{
    internal const long MaximumBytes = 256L * 1024 * 1024;
    private sealed record Entry(int Bytes, Lazy<byte[]> Data);
    /// <summary>
    /// Interlocked.Exchange makes Dispose end the preparation at most once, even if it is called
    /// repeatedly or from several threads.
    /// </summary>
    private sealed class Preparation(IndependentPalaceSharedImages owner) : IDisposable
    {
        private IndependentPalaceSharedImages? _owner = owner;
        public void Dispose() =>
            Interlocked.Exchange(ref _owner, null)?.EndPreparation(this);
    }

    private readonly Dictionary<string, Entry> _images = new(
        StringComparer.Ordinal);
    private readonly object _gate = new();
    private long _bytes;
    private int _readers;
    private bool _disposed;
    private Preparation? _preparation;
    /// <summary>
    /// Path to byte count for the open preparation; null means Read accepts any path.
    /// </summary>
    private Dictionary<string, int>? _declaredPaths;

    internal long Bytes
    {
        get
        {
            lock (_gate) return _bytes;
        }
    }

    /// <summary>
    /// Returns a handle whose disposal ends the preparation; a second preparation, or one started
    /// during a Read, throws instead of waiting.
    /// </summary>
    internal IDisposable BeginPreparation(
        IEnumerable<IndependentPalaceImportedAssetManifest.SharedImageReference> references,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var byDigest = new Dictionary<string, int>(StringComparer.Ordinal);
        var paths = new Dictionary<string, int>(StringComparer.Ordinal);
        long declared = 0;
        foreach (IndependentPalaceImportedAssetManifest.SharedImageReference reference in
            references)
        {
            IndependentPalaceImportedAssetManifest.ValidateSharedImage(reference);
            // Digests are compared upper-cased and ordinal, so differently cased hex strings share
            // one entry.
            string digest = reference.Sha256.ToUpperInvariant();
            if (byDigest.TryGetValue(digest, out int bytes))
            {
                if (bytes != reference.Bytes)
                    throw new InvalidDataException("Shared image byte counts disagree.");
            }
            else
            {
                byDigest.Add(digest, reference.Bytes);
                declared += reference.Bytes;
            }
            // Paths may repeat; the last reference's byte count is what Read will require for that
            // path.
            paths[reference.Path] = reference.Bytes;
        }
        // Only distinct digests count toward the budget, so duplicates referenced by several paths
        // are charged once.
        if (declared > MaximumBytes)
            throw new InvalidDataException(
                "One model's shared encoded images exceed their preparation budget.");
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_preparation is not null || _readers != 0)
                throw new InvalidOperationException(
                    "Shared image preparations must not overlap.");
            token.ThrowIfCancellationRequested();
            // additional is the size still to be loaded: digests this model needs that are not yet
            // cached.
            long additional = 0;
            foreach ((string digest, int bytes) in byDigest)
            {
                if (_images.TryGetValue(digest, out Entry? current))
                {
                    if (current.Bytes != bytes)
                        throw new InvalidDataException("Shared image byte counts disagree.");
                }
                else
                    additional += bytes;
            }
            // Keys are copied first because entries are removed during the loop; only entries this
            // model does not reference are evicted, in dictionary order. Since declared already
            // fits the budget, evicting every such entry always leaves enough room, and an empty
            // reference list evicts everything.
            foreach (string digest in _images.Keys.ToArray())
            {
                if (byDigest.Count != 0 && _bytes + additional <= MaximumBytes) break;
                if (byDigest.ContainsKey(digest)) continue;
                _bytes -= _images[digest].Bytes;
                _images.Remove(digest);
            }
            _declaredPaths = paths;
            return _preparation = new(this);
        }
    }

    private void EndPreparation(Preparation owner)
    {
        lock (_gate)
        {
            // A stale handle cannot end a newer preparation, and after Dispose has cleared state
            // this is a no-op.
            if (ReferenceEquals(_preparation, owner))
            {
                _preparation = null;
                _declaredPaths = null;
            }
        }
    }

    internal byte[] Read(
        IBoundedContentProvider provider,
        IndependentPalaceImportedAssetManifest.SharedImageReference reference,
        CancellationToken token)
    {
        IndependentPalaceImportedAssetManifest.ValidateSharedImage(reference);
        token.ThrowIfCancellationRequested();
        string digest = reference.Sha256.ToUpperInvariant();
        Entry entry;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // During a preparation the requested path must be declared with the same byte count.
            if (_declaredPaths is not null &&
                (!_declaredPaths.TryGetValue(reference.Path, out int bytes) ||
                 bytes != reference.Bytes))
                throw new InvalidDataException(
                    "Shared image is outside the current model's declared closure.");
            if (_images.TryGetValue(digest, out Entry? existing))
            {
                if (existing.Bytes != reference.Bytes)
                    throw new InvalidDataException("Shared image byte counts disagree.");
                entry = existing;
            }
            else
            {
                // Written as a subtraction so the budget check cannot overflow, and the bytes are
                // reserved before the data exists.
                if (reference.Bytes > MaximumBytes - _bytes)
                    throw new InvalidDataException(
                        "Shared encoded images exceed their preparation budget.");
                entry = new(reference.Bytes, new Lazy<byte[]>(
                    () =>
                    {
                        token.ThrowIfCancellationRequested();
                        byte[] data = IndependentPalaceImportedAssetManifest.Verified(
                            provider,
                            reference.Path,
                            reference.Sha256,
                            reference.Bytes,
                            token);
                        if (data.Length != reference.Bytes)
                            throw new InvalidDataException(
                                "Shared image length differs from its identity.");
                        token.ThrowIfCancellationRequested();
                        return data;
                    },
                    LazyThreadSafetyMode.ExecutionAndPublication));
                _images.Add(digest, entry);
                _bytes += reference.Bytes;
            }
            // Counting readers keeps BeginPreparation and ClearIdle from running while a load
            // happens outside the lock.
            _readers++;
        }
        try
        {
            // Runs the verified load outside the lock, so other digests can be read meanwhile.
            byte[] data = entry.Data.Value;
            token.ThrowIfCancellationRequested();
            lock (_gate) ObjectDisposedException.ThrowIf(_disposed, this);
            return data;
        }
        catch
        {
            lock (_gate)
            {
                // Lazy caches the exception of a failed factory, so the entry is dropped and its
                // bytes released, but only if nothing has replaced it, letting a later Read retry
                // the load.
                if (!entry.Data.IsValueCreated &&
                    _images.TryGetValue(digest, out Entry? current) &&
                    ReferenceEquals(current, entry))
                {
                    _images.Remove(digest);
                    _bytes -= entry.Bytes;
                }
            }
            throw;
        }
        finally
        {
            lock (_gate) _readers--;
        }
    }

    /// <summary>
    /// Empties the cache only when no preparation is open and no Read is active; otherwise it
    /// throws.
    /// </summary>
    internal void ClearIdle()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_preparation is not null || _readers != 0)
                throw new InvalidOperationException("Shared images are not idle.");
            _images.Clear();
            _bytes = 0;
        }
    }

    /// <summary>
    /// After this, Read, BeginPreparation and ClearIdle throw ObjectDisposedException, and a
    /// surviving preparation handle's Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _images.Clear();
            _bytes = 0;
            _preparation = null;
            _declaredPaths = null;
        }
    }
}
