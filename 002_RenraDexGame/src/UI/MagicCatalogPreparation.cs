/*
 * Reads spell-type text on a worker thread and adopts it on the owning thread. Each instance takes
 * the next value of a static generation counter, so only the newest request passes Validate, and a
 * static one-slot semaphore lets only one preparation read at a time. Validate runs before and
 * after reading and again in Complete, and cancels when the request is disposed, is replaced by a
 * newer one, or its source stops being current. Complete adopts the result into MagicTypeLoader
 * and stores an Adoption, which HasCurrentCatalog uses later to check that the same root is still
 * current and still loaded.
 */
using RenraDex.Core;
using RenraDex.Core.Models.Skills;

namespace RenraDex.Game.UI;

/// <summary>Prepares spell rules away from the graphics thread and validates provider generations at handoff.</summary>
internal sealed class MagicCatalogPreparation : IDisposable
{
    private static readonly SemaphoreSlim Readers = new(1, 1);
    private static long _generation;
    private static Adoption? _adopted;
    private readonly Task<MagicTypeLoader.PreparedCatalog?> _task;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly Func<bool> _isCurrent;
    private readonly string _root;
    private readonly long _requestGeneration;
    private readonly int _ownerThread = Environment.CurrentManagedThreadId;
    private bool _disposed;
    private bool _completed;

    internal bool IsCompleted => _task.IsCompleted;

    internal static MagicCatalogPreparation Begin(string contentRoot)
    {
        var source = new MagicCatalogSource(contentRoot);
        return new MagicCatalogPreparation(
            token => PrepareCatalog(source.ReadText, source.Exists, source.ReadText, token),
            source.IsCurrent, source.Root);
    }

    internal static bool HasCurrentCatalog(string contentRoot)
    {
        var adopted = Volatile.Read(ref _adopted);
        // All three must hold: the roots match, ignoring case, the source still reports current,
        // and the loader still holds the adopted catalog instance.
        return adopted != null
            && string.Equals(adopted.Root, MagicCatalogSource.Normalize(contentRoot), StringComparison.OrdinalIgnoreCase)
            && adopted.IsCurrent()
            && ReferenceEquals(adopted.Catalog, MagicTypeLoader.CurrentCatalog);
    }

    internal MagicCatalogPreparation(
        Func<CancellationToken, MagicTypeLoader.PreparedCatalog?> prepare,
        Func<bool> isCurrent,
        string root)
    {
        _root = MagicCatalogSource.Normalize(root);
        _isCurrent = isCurrent;
        _requestGeneration = Interlocked.Increment(ref _generation);
        var token = _cancellation.Token;
        // The token is passed both to the wait and to Task.Run, so an early Dispose can cancel the
        // task before it ever takes the semaphore.
        _task = Task.Run(async () =>
        {
            await Readers.WaitAsync(token).ConfigureAwait(false);
            try
            {
                Validate();
                var prepared = prepare(token);
                Validate();
                return prepared;
            }
            finally { Readers.Release(); }
        }, token);
    }

    internal static MagicTypeLoader.PreparedCatalog? PrepareCatalog(
        Func<string, CancellationToken, string?> readProvider,
        Func<string, CancellationToken, bool> exists,
        Func<string, CancellationToken, string?> readFallback,
        CancellationToken token)
    {
        MagicTypeLoader.PreparedCatalog? prepared = null;
        // The first path whose provider text is not null is prepared, and the loop stops there
        // even if that text yields no entries.
        foreach (var providerPath in new[] { "config/MagicType.txt", "ini/MagicType.txt" })
        {
            token.ThrowIfCancellationRequested();
            var content = readProvider(providerPath, token);
            if (content == null) continue;
            prepared = MagicTypeLoader.PrepareContent(content, providerPath, token);
            break;
        }
        // A null or empty result falls back to a file read. For example, if the provider returns
        // null for both paths and config/MagicType.txt exists, the fallback reads that file; if it
        // does not exist, ini is used only if that file exists.
        if (prepared is not { Count: > 0 })
        {
            token.ThrowIfCancellationRequested();
            var legacyPath = exists("config/MagicType.txt", token) ? "config/MagicType.txt" : "ini/MagicType.txt";
            if (exists(legacyPath, token))
            {
                var content = readFallback(legacyPath, token);
                if (content != null) prepared = MagicTypeLoader.PrepareContent(content, legacyPath, token);
            }
        }
        token.ThrowIfCancellationRequested();
        return prepared;
    }

    internal int Complete()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_ownerThread != Environment.CurrentManagedThreadId)
            throw new InvalidOperationException("Spell catalogs must be adopted on the owner thread.");
        if (_completed) throw new InvalidOperationException("Spell catalog already adopted.");
        if (!_task.IsCompleted)
            throw new InvalidOperationException("Spell catalog preparation is still pending.");
        // GetResult rethrows the task's exception, including a cancellation.
        var prepared = _task.GetAwaiter().GetResult();
        Validate();
        // With no prepared result, the loader's existing catalog is what gets recorded as adopted.
        if (prepared != null) MagicTypeLoader.Adopt(prepared);
        Volatile.Write(ref _adopted, new Adoption(_root, _isCurrent, MagicTypeLoader.CurrentCatalog!));
        _completed = true;
        return prepared?.Count ?? 0;
    }

    private void Validate()
    {
        _cancellation.Token.ThrowIfCancellationRequested();
        if (_requestGeneration != Volatile.Read(ref _generation) || !_isCurrent())
            throw new OperationCanceledException("Spell catalog content or request changed during preparation.");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cancellation.Cancel();
        // The token source is disposed only after the task finishes. Reading Exception marks a
        // fault as observed.
        _task.ContinueWith(completed =>
            {
                _ = completed.Exception;
                _cancellation.Dispose();
            }, CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private sealed record Adoption(
        string Root,
        Func<bool> IsCurrent,
        MagicTypeLoader.PreparedCatalog Catalog);
}
