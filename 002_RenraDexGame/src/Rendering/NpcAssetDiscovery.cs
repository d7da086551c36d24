using RenraDex.Core;
using RenraDex.Core.Content;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Checks exactly one NPC mesh route per newly seen NPC on ordinary worker threads.
///
/// GameScene retains unique NPC targets and receives completed route facts during
/// its bounded frame drain. This class deliberately performs no GPU load, object
/// allocation, renderable insertion, scene-graph mutation, expiry, teardown, or
/// focused acquisition. Duplicate IDs join one route task, NPC count never creates
/// tasks, and missing directories produce the established Model fallback.
/// </summary>
internal sealed class NpcAssetDiscovery : IDisposable
{
    /// <summary>
    /// Shared by every instance: across all of them at most two mesh checks run at once.
    /// </summary>
    private static readonly SemaphoreSlim Workers = new(2);
    private readonly string _contentRoot;
    private readonly Dictionary<int, Task<NpcAssetRoute>> _routes = new();
    private readonly Dictionary<(int, int), Task<NpcAssetRoute>> _pending = new();
    private CancellationTokenSource _cancellation = new();

    public NpcAssetDiscovery(string contentRoot)
    {
        _contentRoot = contentRoot;
    }

    public int PendingCount => _pending.Count;

    /// <summary>
    /// The first call for a mesh starts its one check; later calls with the same mesh, whatever the
    /// direction, reuse that task.
    /// </summary>
    public void Queue(int meshId, int direction)
    {
        if (!_routes.TryGetValue(meshId, out var task))
        {
            var token = _cancellation.Token;
            task = Task.Run(async () =>
            {
                var acquired = false;
                try
                {
                    await Workers.WaitAsync(token).ConfigureAwait(false);
                    acquired = true;
                    // Checked again after waiting, because the wait can end at about the same time
                    // as a Reset.
                    token.ThrowIfCancellationRequested();

                    var modernPath = Path.Combine(_contentRoot, "models", "modern",
                        "characters", "npcs", meshId.ToString(), "model.glb");
                    if (ContentFile.Exists(modernPath)) return NpcAssetRoute.Model;
                    token.ThrowIfCancellationRequested();

                    return ContentFile.DirectoryExists(Path.Combine(_contentRoot,
                        "models", "simulated", "npcs", meshId.ToString()))
                        ? NpcAssetRoute.Simulated : NpcAssetRoute.Model;
                }
                catch (OperationCanceledException) { return NpcAssetRoute.Model; }
                catch (Exception exception)
                {
                    LogFile.Write($"[NPC] Background asset discovery failed for mesh {meshId}: {exception.Message}");
                    return NpcAssetRoute.Model;
                }
                finally
                {
                    // Releases only a slot that was taken; a wait cancelled before it got a slot
                    // must not release.
                    if (acquired) Workers.Release();
                }
            });
            _routes.Add(meshId, task);
        }

        // The same mesh and direction pair is reported once until drained; repeated calls add
        // nothing.
        _pending.TryAdd((meshId, direction), task);
    }

    public void Drain(Action<int, int, NpcAssetRoute> dispatch)
    {
        // Takes a copy so entries can be removed while looping.
        foreach (var (key, task) in _pending.ToArray())
        {
            if (!task.IsCompleted) continue;
            _pending.Remove(key);
            // The task has already completed, so GetResult does not block.
            dispatch(key.Item1, key.Item2, task.GetAwaiter().GetResult());
        }
    }

    public void Reset()
    {
        // Tasks already running keep the old token and end as cancelled; the new source lets later
        // calls start fresh checks.
        _cancellation.Cancel();
        _cancellation = new CancellationTokenSource();
        _pending.Clear();
        _routes.Clear();
    }

    public void Dispose()
    {
        _cancellation.Cancel();
        _pending.Clear();
        _routes.Clear();
    }
}
