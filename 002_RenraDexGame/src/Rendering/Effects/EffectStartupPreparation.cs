/*
 * Runs a caller-supplied catalog preparation on a background task, keeping at most one running
 * request and one queued replacement per instance. A static semaphore lets only one preparation
 * run at a time across all instances. Begin bumps a version, queues the request and cancels the
 * running one. TryTake polls for completion, starts the queued request, and hands back a result
 * only when it carries the current version.
 */
using System.Runtime.ExceptionServices;

namespace RenraDex.Game.Rendering.Effects;

/// <summary>Owns startup-only metadata/source preparation. The exclusive startup gate bounds at most
/// one request in flight and one waiting replacement, allowing a small fixed number of live DTOs.</summary>
internal sealed class EffectStartupPreparation : IDisposable
{
    /// <summary>
    /// Static, so preparations from every instance queue on this single slot.
    /// </summary>
    private static readonly SemaphoreSlim Worker = new(1, 1);
    private sealed record Request(long Version, Func<CancellationToken, EffectStartupCatalog> Prepare, Action Validate);
    private sealed record Result(Request Request, EffectStartupCatalog? Catalog, Exception? Error);

    private Request? _waiting;
    private Task<Result>? _active;
    private CancellationTokenSource? _cancellation;
    private long _version;
    private bool _disposed;

    internal void Begin(Func<CancellationToken, EffectStartupCatalog> prepare, Action validate)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Overwriting _waiting drops any earlier queued request that never started, and the
        // pre-increment makes this request current.
        _waiting = new Request(++_version, prepare, validate);
        _cancellation?.Cancel();
        StartWaiting();
    }

    private void StartWaiting()
    {
        if (_disposed || _active is not null || _waiting is null) return;
        var request = _waiting;
        _waiting = null;
        var source = new CancellationTokenSource();
        var token = (_cancellation = source).Token;
        _active = Task.Run(async () =>
        {
            try
            {
                // Waiting with the token lets a cancelled request leave the queue without holding
                // the semaphore; the exception becomes an error Result.
                await Worker.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    token.ThrowIfCancellationRequested();
                    var result = request.Prepare(token);
                    // A catalog finished after cancellation is turned into an error instead of
                    // being returned.
                    token.ThrowIfCancellationRequested();
                    return new Result(request, result, null);
                }
                finally
                {
                    Worker.Release();
                }
            }
            catch (Exception ex)
            {
                return new Result(request, null, ex);
            }
        });
    }

    internal bool TryTake(out EffectStartupCatalog? catalog)
    {
        catalog = null;
        // Returns false until the task has finished, so GetResult below never blocks.
        if (_disposed || _active?.IsCompleted != true) return false;
        var result = _active.GetAwaiter().GetResult();
        _active = null;
        _cancellation?.Dispose();
        _cancellation = null;
        StartWaiting();
        // Example: Begin twice gives versions 1 and 2; version 1's result is discarded here, after
        // version 2 was started above.
        if (result.Request.Version != _version) return false;
        if (result.Error is not null)
            ExceptionDispatchInfo.Capture(result.Error).Throw();
        result.Request.Validate();
        catalog = result.Catalog;
        return true;
    }

    internal void Cancel()
    {
        // Makes any result still in flight look stale to TryTake.
        _version++;
        _waiting = null;
        _cancellation?.Cancel();
    }

    public void Dispose()
    {
        if (_disposed) return;
        Cancel();
        _disposed = true;
        var active = _active;
        var cancellation = _cancellation;
        _active = null;
        _cancellation = null;
        if (active is null)
        {
            cancellation?.Dispose();
            return;
        }
        // The source is disposed only once the task ends, since the task still uses its token;
        // reading Exception marks a fault as observed.
        _ = active.ContinueWith(done =>
        {
            _ = done.Exception;
            cancellation?.Dispose();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
}
