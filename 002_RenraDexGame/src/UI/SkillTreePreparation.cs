/*
 * Loads and parses a skill tree on the thread pool, with one request running at a time, and hands
 * back the newest result when the caller polls. Request stores a versioned request, replacing any
 * that has not started, and StartWaiting runs it under a semaphore shared by all instances.
 * TryTake consumes the finished task, drops results from older versions, reports errors and starts
 * the next waiting request. Dispose cancels work and bumps the version so nothing is delivered
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenraDex.Core.Models.Skills;

namespace RenraDex.Game.UI;

internal sealed class SkillTreePreparation : IDisposable
{
    readonly Func<string, string> _read;
    readonly Action<Exception> _report;
    readonly CancellationTokenSource _cancellation;
    /// <summary>
    /// Static, so only one read-and-parse runs at a time across every instance.
    /// </summary>
    static readonly SemaphoreSlim Readers = new(1, 1);
    RequestData _waiting;
    Task<Result> _active;
    /// <summary>
    /// Bumped by each request and by Dispose. If v1 is running when v2 arrives, v1's result is
    /// dropped in TryTake because 1 != 2, and then v2 starts.
    /// </summary>
    long _version;
    bool _disposed;

    public SkillTreePreparation(Func<string, string> read, Action<Exception> report)
    {
        _read = read;
        _report = report;
        _cancellation = new();
    }

    internal bool IsPending => !_disposed
        && (_active != null || _waiting != null);

    internal void Request(string path, IEnumerable<ushort> known, Func<string, CancellationToken, string> requestRead = null, Action validate = null)
    {
        if (_disposed) return;
        // The known ids are copied, so later changes to the source sequence do not affect the
        // parse. The default reader ignores the token.
        _waiting = new(++_version, path, known.ToArray(),
            requestRead ?? ((string value, CancellationToken _) => _read(value)), validate);
        StartWaiting();
    }

    Result Prepare(RequestData request, CancellationToken token)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            // Validation runs between stages. Its exception, like any other, becomes the Result's
            // error.
            request.Validate?.Invoke();
            var json = request.Read(request.Path, token);
            if (json == null) throw new InvalidDataException("SkillTree.json is missing.");
            token.ThrowIfCancellationRequested();
            request.Validate?.Invoke();
            var tree = SkillTreeDefinition.Parse(json, request.Known);
            token.ThrowIfCancellationRequested();
            request.Validate?.Invoke();
            return new Result(request, tree, null);
        }
        catch (Exception ex) { return new Result(request, null, ex); }
    }

    void StartWaiting()
    {
        if (_disposed || _active != null || _waiting == null) return;
        var request = _waiting;
        _waiting = null;
        var token = _cancellation.Token;
        _active = Task.Run(async () =>
        {
            try
            {
                await Readers.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    token.ThrowIfCancellationRequested();
                    return Prepare(request, token);
                }
                finally { Readers.Release(); }
            }
            catch (OperationCanceledException) { return new Result(request, null, null); }
        });
    }

    internal bool TryTake(out SkillTreeDefinition tree)
    {
        tree = null;
        // Only a completed task is consumed, so GetResult does not block.
        if (_disposed || _active?.IsCompleted != true) return false;
        var result = _active.GetAwaiter().GetResult();
        _active = null;
        if (result.Request.Version == _version)
        {
            if (result.Error != null) _report(result.Error);
            else if (result.Tree != null)
            {
                try
                {
                    // Validation runs again at take time. If it throws, the exception is reported
                    // and no tree is returned.
                    result.Request.Validate?.Invoke();
                    tree = result.Tree;
                }
                catch (Exception ex) { _report(ex); }
            }
        }
        // The next request starts even when this result was stale.
        StartWaiting();
        return tree != null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        var active = _active;
        _disposed = true;
        _version++;
        _waiting = null;
        _active = null;
        _cancellation.Cancel();
        if (active == null) { _cancellation.Dispose(); return; }
        // The token source is disposed only after the running task ends, because that task still
        // uses its token. Reading Exception marks a fault as observed.
        active.ContinueWith(completed =>
        {
            _ = completed.Exception;
            _cancellation.Dispose();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
    sealed record RequestData(long Version, string Path, ushort[] Known,
        Func<string, CancellationToken, string> Read, Action Validate);
    sealed record Result(RequestData Request, SkillTreeDefinition Tree, Exception Error);
}
