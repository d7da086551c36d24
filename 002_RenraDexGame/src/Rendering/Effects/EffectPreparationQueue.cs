/*
 * Works out where a delayed, possibly looping effect is at a given age, and prepares effects by
 * key on background tasks. Callers request keys and poll TryGetReady for a finished task. They
 * then call Complete to drop that task and, if needed, bar its key for good.
 */
using RenraDex.Game.Content;

namespace RenraDex.Game.Rendering.Effects;
internal readonly record struct EffectPendingClock(float ElapsedMs, float DelayMs, int CompletedLoops, bool Finished) {
    /// <summary>
    /// Example: delay 200, duration 500, interval 250 and age 1400 give driving 1200, period 750,
    /// elapsed 450 and one loop done, so the effect is 450 ms into its second loop.
    /// </summary>
    internal static EffectPendingClock At(float ageMs, float initialDelayMs, float durationMs, float loopIntervalMs, int loopCount, bool projectileOwnsLifetime) {
        float driving = Math.Max(0f, ageMs - initialDelayMs);
        float delay = Math.Max(0f, initialDelayMs - ageMs);
        if (projectileOwnsLifetime) return new(driving % durationMs, delay, 0, false);
        float period = durationMs + Math.Max(0f, loopIntervalMs), elapsed = driving % period;
        int completed = (int)(driving / period);
        // With loopCount 2, age 1550 gives elapsed 600, past the 500 duration on the last loop, so
        // the effect is finished. A loopCount of 0 or less never finishes. In the gap between
        // loops, the remaining gap is reported as delay.
        if (loopCount > 0 && (completed >= loopCount || (completed == loopCount - 1 && elapsed >= durationMs))) return new(0, 0, completed, true);
        return !(elapsed >= durationMs) ? new(elapsed, delay, completed, false) : new(0, period-elapsed, completed+1, false);
    }
}
internal sealed class EffectPreparationQueue<T> : IDisposable where T : class {
    private readonly Dictionary<string,Task<T>> _pending=new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _missing=new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _cancel=new();
    private readonly Func<string,CancellationToken,T> _prepare; private readonly SemaphoreSlim _workers; private readonly int _capacity; private bool _disposed;
    public EffectPreparationQueue(Func<string,CancellationToken,T> prepare,int capacity=16,int workers=2){_prepare=prepare;_capacity=capacity;_workers=new(workers,workers);}
    public int Count=>_pending.Count;
    public bool IsMissing(string key)=>_missing.Contains(key);
    public bool Request(string key) {
        if(_disposed||_missing.Contains(key))return false;
        if(_pending.ContainsKey(key))return true;
        if(_pending.Count>=_capacity)return false;
        var token=_cancel.Token;
        // The semaphore caps how many preparations run at once. Release runs only once a slot was
        // taken, and a cancel during the wait ends the task as canceled.
        _pending.Add(key,Task.Run(async()=>{await _workers.WaitAsync(token).ConfigureAwait(false);try{token.ThrowIfCancellationRequested();return _prepare(key,token);}finally{_workers.Release();}},token));
        return true;
    }
    public bool TryGetReady(out string key,out T prepared,out Exception? error){
        // A canceled task carries no exception, so it yields a null result and a null error. The
        // same entry is returned again until Complete removes it.
        foreach(var item in _pending) if(item.Value.IsCompleted){key=item.Key;prepared=item.Value.IsCompletedSuccessfully?item.Value.Result:default!;error=item.Value.Exception?.GetBaseException();return true;}
        key="";prepared=default!;error=null;return false;
    }
    public void Complete(string key,bool missing){_pending.Remove(key);if(missing)_missing.Add(key);}
    public void Dispose(){if(_disposed)return;_disposed=true;_cancel.Cancel();foreach(var item in _pending.Values)_=item.ContinueWith(t=>t.Exception,CancellationToken.None,TaskContinuationOptions.NotOnRanToCompletion|TaskContinuationOptions.NotOnCanceled|TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);_pending.Clear();_missing.Clear();}
}
