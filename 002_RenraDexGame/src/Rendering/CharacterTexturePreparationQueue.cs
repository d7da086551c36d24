/*
 * Prepares values for string keys on background tasks and tracks them so callers can poll and
 * reuse the result. Each key, compared case-insensitively, has at most one tracked task, and at
 * most the capacity are tracked; a static semaphore lets only two preparations run at once for
 * each T. A faulted or canceled task, or a DelayRetry call, blocks new work for that key for one
 * second. Callers Request a task, check IsCurrent or CanFinalize before using it, and Release it
 * afterwards, which frees the slot and clears the cooldown; Dispose cancels work and makes Request
 * return null.
 */
using System.Runtime.CompilerServices;

namespace RenraDex.Game.Rendering;

internal sealed class CharacterTexturePreparationQueue<T> : IDisposable where T : class
{
    private static readonly SemaphoreSlim Workers = new(2, 2);
    private readonly Func<string, CancellationToken, T?> _prepare;
    private readonly Func<long> _milliseconds;
    private readonly int _capacity;
    private readonly Dictionary<string, Task<T?>> _tasks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each issued task to its key and a flag, so a failure is recorded only once and a task
    /// evicted from _tasks still counts as current until released.
    /// </summary>
    private readonly ConditionalWeakTable<Task<T?>, IssuedTask> _issued = new();
    /// <summary>
    /// Key to the clock value from which a retry is allowed again.
    /// </summary>
    private readonly Dictionary<string, long> _retryAfter = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _cancellation = new();
    private bool _disposed;

    internal CharacterTexturePreparationQueue(Func<string, CancellationToken, T?> prepare, int capacity = 16,
        Func<long>? milliseconds = null)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        _prepare = prepare;
        _capacity = capacity;
        _milliseconds = milliseconds ?? (() => Environment.TickCount64);
    }

    internal Task<T?>? Request(string key)
    {
        if (_disposed) return null;
        if (_tasks.TryGetValue(key, out var existing))
        {
            // Pending or successful tasks are shared; a failed one starts the cooldown once and is
            // handed back until the cooldown passes.
            if (!existing.IsFaulted && !existing.IsCanceled) return existing;
            ObserveFailure(key, existing);
            if (!RetryAllowed(key)) return existing;
            _tasks.Remove(key);
        }
        if (!RetryAllowed(key)) return null;
        // When full, the first completed task in enumeration order is evicted; with capacity 16
        // and 16 unfinished tasks, the request gets null.
        if (_tasks.Count >= _capacity)
        {
            var completed = _tasks.FirstOrDefault(pair => pair.Value.IsCompleted);
            if (completed.Value == null) return null;
            if (!completed.Value.IsCompletedSuccessfully) ObserveFailure(completed.Key, completed.Value);
            _tasks.Remove(completed.Key);
        }
        var token = _cancellation.Token;
        var task = Task.Run(async () =>
        {
            // Bound decode parallelism rather than letting an arbitrary
            // sweep occupy the whole CPU pool.
            await Workers.WaitAsync(token).ConfigureAwait(false);
            // The second token check discards a value prepared after Dispose.
            try { token.ThrowIfCancellationRequested(); var value = _prepare(key, token); token.ThrowIfCancellationRequested(); return value; }
            finally { Workers.Release(); }
        }, token);
        _tasks.Add(key, task);
        _issued.Add(task, new IssuedTask(key));
        return task;
    }

    internal bool IsCurrent(string key, Task<T?> task) =>
        !_disposed && _issued.TryGetValue(task, out var issued) && StringComparer.OrdinalIgnoreCase.Equals(key, issued.Key);

    internal bool CanFinalize(string key, Task<T?> task) =>
        IsCurrent(key, task) && task.IsCompletedSuccessfully && RetryAllowed(key);

    internal void DelayRetry(string key, Task<T?> task)
    {
        if (IsCurrent(key, task)) RecordFailure(key);
    }

    private bool RetryAllowed(string key) =>
        !_retryAfter.TryGetValue(key, out long until) || _milliseconds() >= until;

    private void ObserveFailure(string key, Task<T?> task)
    {
        _ = task.Exception;
        if (_issued.TryGetValue(task, out var issued) && !issued.FailureObserved)
        {
            issued.FailureObserved = true;
            RecordFailure(key);
        }
    }

    private void RecordFailure(string key)
    {
        const int entryLimit = 1024;
        // At 1024 entries the entry with the earliest deadline is dropped; a failure at clock 5000
        // allows a retry from 6000.
        if (!_retryAfter.ContainsKey(key) && _retryAfter.Count >= entryLimit) _retryAfter.Remove(_retryAfter.MinBy(pair => pair.Value).Key);
        _retryAfter[key] = _milliseconds() + 1000;
    }

    internal void Release(string key, Task<T?> task)
    {
        if (!IsCurrent(key, task)) return;
        // The reference check keeps a newer task for the same key.
        if (_tasks.TryGetValue(key, out var active) && ReferenceEquals(active, task)) _tasks.Remove(key);
        _issued.Remove(task);
        _retryAfter.Remove(key);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cancellation.Cancel();
        // Observe faulted tasks so their exceptions don't surface through
        // UnobservedTaskException.
        foreach (var task in _tasks.Values)
            task.ContinueWith<AggregateException?>(
                t => t.Exception, CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        _tasks.Clear(); _issued.Clear(); _retryAfter.Clear();
    }

    private sealed class IssuedTask(string key) { internal readonly string Key = key; internal bool FailureObserved; }
}
