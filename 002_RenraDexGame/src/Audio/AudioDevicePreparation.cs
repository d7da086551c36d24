/*
 * Starts the audio device initializer once on a thread-pool task, so the game can poll for the
 * outcome instead of blocking on it. Begin launches the work under the lock. TryComplete and
 * InitializationMilliseconds read the finished task. CompleteForShutdown marks the instance
 * closing, so no later Begin starts anything, then waits for any initializer already running.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace RenraDex.Game.Audio;

/// <summary>
/// Runs the platform audio-device constructor once, outside the first sound
/// playback. This owns only short-effect initialization; streaming BGM retains
/// its separate stream/resampler lifecycle.
/// </summary>
public sealed class AudioDevicePreparation
{
    /// <summary>
    /// Process-wide instance whose initializer is MonoGame's SoundEffect.Initialize; the internal
    /// constructor lets other code supply a different delegate.
    /// </summary>
    public static AudioDevicePreparation Shared { get; } = new(
        Microsoft.Xna.Framework.Audio.SoundEffect.Initialize);

    private readonly Action _initialize;
    private readonly object _sync = new();
    /// <summary>
    /// Stays null until Begin runs and is never replaced afterwards, so the initializer runs at
    /// most once per instance.
    /// </summary>
    private Task? _initialization;
    private bool _closing;
    private long _elapsedTicks;
    private int _threadId;

    internal AudioDevicePreparation(Action initialize)
    {
        _initialize = initialize;
    }

    public void Begin()
    {
        lock (_sync)
        {
            if (_closing || _initialization is not null) return;
            _initialization = Task.Run(() =>
            {
                // Recorded as the worker starts, so InitializationThreadId reads 0 before that.
                Volatile.Write(ref _threadId, Environment.CurrentManagedThreadId);
                var started = Stopwatch.GetTimestamp();
                try
                {
                    _initialize();
                }
                finally
                {
                    // Written in finally, so the duration is stored even when the initializer
                    // throws.
                    Interlocked.Exchange(
                        ref _elapsedTicks,
                        Stopwatch.GetTimestamp() - started);
                }
            });
            // The game observes startup completion explicitly. Retain a faulted
            // task and keep this observed terminal state out of finalizer checks.
            _ = _initialization.ContinueWith(static task => _ = task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion |
                    TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Returns true only after a successful run. False with a null error means the work has not
    /// started or is still running; closing, a fault (its base exception message) or cancellation
    /// set the error.
    /// </summary>
    public bool TryComplete(out string? error)
    {
        Task? initialization;
        lock (_sync)
        {
            error = _closing ? "Audio device preparation is closing." : null;
            if (_closing) return false;
            initialization = _initialization;
        }
        if (initialization is null || !initialization.IsCompleted) return false;
        if (initialization.IsCompletedSuccessfully) return true;
        error = initialization.Exception?.GetBaseException().Message ??
            "Audio device initialization was canceled.";
        return false;
    }

    public double? InitializationMilliseconds
    {
        get
        {
            lock (_sync)
            {
                // Null until the task finishes. Ticks convert through Stopwatch.Frequency: for
                // example, 2,500,000 ticks at 10,000,000 per second gives 250 ms.
                return _initialization?.IsCompleted == true
                    ? Interlocked.Read(ref _elapsedTicks) * 1000.0 /
                        Stopwatch.Frequency
                    : null;
            }
        }
    }

    public int InitializationThreadId =>
        Volatile.Read(ref _threadId);

    public void CompleteForShutdown()
    {
        Task? initialization;
        lock (_sync)
        {
            _closing = true;
            initialization = _initialization;
        }
        if (initialization is null) return;
        try
        {
            // Blocks the caller until the worker returns; a fault rethrown here is discarded
            // below.
            initialization.GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // Shutdown only needs the worker to leave platform APIs.
        }
    }
}
