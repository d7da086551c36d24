// ============================================================================
// CharacterMeshPreparationQueue.cs - Background preparation of character meshes
// ============================================================================

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Prepares character meshes by id on background workers and remembers
/// the source path of each prepared mesh.
/// </summary>
internal sealed class CharacterMeshPreparationQueue : IDisposable
{
    // At most two preparations run at the same time.
    private static readonly SemaphoreSlim Workers = new(2);
    /// <summary>
    /// Both constructors reduce to this one delegate, which takes the mesh id and the queue's
    /// cancellation token.
    /// </summary>
    private readonly Func<int, CancellationToken, PreparedModelData?> _prepare;
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Repeated requests for an id share one task until ReleasePrepared or Dispose removes it.
    /// </summary>
    private readonly Dictionary<int, Task<PreparedModelData?>> _tasks = new();
    /// <summary>
    /// Written from worker threads, hence the concurrent map.
    /// </summary>
    private readonly ConcurrentDictionary<int, string> _paths = new();

    public CharacterMeshPreparationQueue(Func<int, string?> resolve, Func<string, PreparedModelData?> prepare)
    {
        _prepare = (id, token) =>
        {
            string? path = resolve(id);
            // Cancellation is checked between resolving and preparing. An unresolved id yields
            // null without preparing anything.
            token.ThrowIfCancellationRequested();
            return path is null ? null : prepare(path);
        };
    }

    /// <summary>
    /// This form ignores the token, so cancellation is only observed around the call.
    /// </summary>
    public CharacterMeshPreparationQueue(Func<int, PreparedModelData?> prepare) =>
        _prepare = (id, _) => prepare(id);

    public bool TryGetPath(int meshId, out string path) => _paths.TryGetValue(meshId, out path!);

    public Task<PreparedModelData?> Request(int meshId)
    {
        // A cached task is returned even when it finished with null.
        if (_tasks.TryGetValue(meshId, out var existing)) return existing;
        CancellationToken token = _cancellation.Token;
        var task = Task.Run<PreparedModelData?>(async () =>
        {
            bool acquired = false;
            try
            {
                // The semaphore is static, so the two-slot limit spans every queue instance.
                await Workers.WaitAsync(token).ConfigureAwait(false);
                // Release runs only after a successful wait; a cancelled wait must not free a slot
                // it never took.
                acquired = true;
                token.ThrowIfCancellationRequested();
                PreparedModelData? prepared = _prepare(meshId, token);
                // A result that finishes after Dispose is dropped and its path is not recorded.
                if (token.IsCancellationRequested) return null;
                if (prepared is not null) _paths[meshId] = prepared.SourcePath;
                return prepared;
            }
            catch (OperationCanceledException) { return null; }
            catch (Exception error)
            {
                // Failures are logged and become null, so the task itself does not fault.
                RenraDex.Core.LogFile.Write($"[C3] Character background discovery failed for mesh {meshId}: {error.Message}");
                return null;
            }
            finally
            {
                if (acquired) Workers.Release();
            }
        });
        _tasks[meshId] = task;
        return task;
    }

    /// <summary>
    /// The next Request for this id starts a new preparation; the recorded path is kept.
    /// </summary>
    public void ReleasePrepared(int meshId) => _tasks.Remove(meshId);
    /// <summary>
    /// After a release and a new request, the old task no longer owns the id.
    /// </summary>
    public bool OwnsTask(int meshId, Task<PreparedModelData?> task) =>
        _tasks.TryGetValue(meshId, out Task<PreparedModelData?>? owned) && owned == task;

    /// <summary>
    /// A match needs a successfully completed task whose result equals prepared under ==.
    /// </summary>
    public bool Owns(int meshId, PreparedModelData prepared) =>
        _tasks.TryGetValue(meshId, out Task<PreparedModelData?>? owned) &&
        owned.IsCompletedSuccessfully && owned.Result == prepared;

    /// <summary>
    /// Cancels pending work and forgets every task and path.
    /// </summary>
    public void Dispose() { _cancellation.Cancel(); _tasks.Clear(); _paths.Clear(); }
}
