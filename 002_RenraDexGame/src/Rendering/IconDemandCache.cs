/*
 * Loads icon textures on demand. A request that misses starts background preparation, and a later
 * per-frame Pump uploads finished results within an upload count and time limit. Uploaded icons
 * stay resident under count and byte caps. A frame counter, advanced only by Pump, stamps each
 * request so that eviction and staleness favour recently requested icons. Keys that prepare to
 * null are remembered as missing, and failed keys wait out a retry delay. The dictionaries have no
 * locks; only the prepare delegate runs on pool threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenraDex.Core.Models.Icons;

namespace RenraDex.Game.Rendering{
    internal sealed class IconDemandCache<TPrepared, TResource>:IDisposable where TPrepared:class where TResource:class
    {
        private sealed class Pending(Task<TPrepared> task,long frame){internal readonly Task<TPrepared> Task=task;internal long RequestedFrame=frame;}
        private sealed class Resident(TResource resource,long bytes,long frame){internal readonly TResource Resource=resource;internal readonly long Bytes=bytes;internal long RequestedFrame=frame;}
        /// <summary>
        /// This is a static field of a generic class, so at most two preparations run at once
        /// across every cache with the same type arguments.
        /// </summary>
        private static readonly SemaphoreSlim Workers=new(2,2);
        private readonly Func<IconTextureRequest,CancellationToken,TPrepared> _prepare;
        private readonly Func<TPrepared,TResource> _upload;
        private readonly Func<TPrepared,long> _size;
        private readonly Action<TResource> _dispose;
        private readonly Func<long> _milliseconds;
        private readonly int _pendingLimit,_residentLimit;
        private readonly long _byteLimit;
        private readonly Dictionary<string,Pending> _pending=new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string,Resident> _resident=new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// _missing maps each key to the last frame it was requested; _retryAfter maps each key to
        /// a millisecond deadline read from _milliseconds.
        /// </summary>
        private readonly Dictionary<string,long> _missing=new(StringComparer.OrdinalIgnoreCase),_retryAfter=new(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource _cancel=new();
        private long _frame,_residentBytes;
        private bool _disposed;

        internal IconDemandCache(Func<IconTextureRequest,CancellationToken,TPrepared> prepare,Func<TPrepared,TResource> upload,Func<TPrepared,long> size,Action<TResource> dispose,int pendingLimit=16,int residentLimit=512,long byteLimit=128L<<20,Func<long>? milliseconds=null){_prepare=prepare;_upload=upload;_size=size;_dispose=dispose;_pendingLimit=pendingLimit;_residentLimit=residentLimit;_byteLimit=byteLimit;_milliseconds=milliseconds??(()=>Environment.TickCount64);}
        internal int PendingCount=>_pending.Count; internal int ResidentCount=>_resident.Count; internal long ResidentBytes=>_residentBytes;

        /// <summary>
        /// Returns the resident resource at once. Returns null while the icon is missing, still
        /// loading, waiting out a retry delay or could not be started. Every hit refreshes the
        /// key's frame stamp.
        /// </summary>
        internal TResource? GetOrRequest(IconTextureRequest request)
        {
            if(_disposed)return null;
            if(_resident.TryGetValue(request.Key,out var resident)){resident.RequestedFrame=_frame;return resident.Resource;}
            if(_missing.ContainsKey(request.Key)){_missing[request.Key]=_frame;return null;}
            if(_pending.TryGetValue(request.Key,out var pending)){pending.RequestedFrame=_frame;return null;}
            if(_retryAfter.TryGetValue(request.Key,out var notBefore)&&_milliseconds()<notBefore)return null;
            // When the pending table is full, only a finished entry not requested in this or the
            // previous frame is dropped to make space. If there is none, the request is refused
            // and a later call tries again.
            if(_pending.Count>=_pendingLimit){
                var stale=_pending.FirstOrDefault(pair=>pair.Value.Task.IsCompleted && pair.Value.RequestedFrame<_frame-1);
                if(stale.Value is null)return null;
                if(stale.Value.Task.IsFaulted)Defer(stale.Key);
                Observe(stale.Value.Task);
                _pending.Remove(stale.Key);
            }
            var token=_cancel.Token;
            var task=Task.Run(async()=>{
                await Workers.WaitAsync(token).ConfigureAwait(false);
                // Cancellation is checked after a worker slot is won and again after preparing, so
                // a Dispose during preparation ends the task as canceled.
                try{token.ThrowIfCancellationRequested();var prepared=_prepare(request,token);token.ThrowIfCancellationRequested();return prepared;}
                finally{Workers.Release();}
            },token);
            _pending.Add(request.Key,new Pending(task,_frame));
            return null;
        }

        /// <summary>
        /// Call once per frame. It advances the frame, then walks finished work from most to least
        /// recently requested so that current icons upload first.
        /// </summary>
        internal void Pump(int maxUploads=2,double milliseconds=2.0)
        {
            if(_disposed)return;
            _frame++;
            var clock=Stopwatch.GetTimestamp();
            var uploads=0;
            foreach(var entry in _pending.OrderByDescending(pair=>pair.Value.RequestedFrame).ToArray())
            {
                if(!entry.Value.Task.IsCompleted)continue;
                if(entry.Value.Task.IsFaulted||entry.Value.Task.IsCanceled)
                {
                    Observe(entry.Value.Task);
                    Defer(entry.Key);
                    _pending.Remove(entry.Key);
                    continue;
                }
                // Work not requested for over 120 frames is discarded; at frame 500, an entry
                // stamped 379 is dropped.
                if(entry.Value.RequestedFrame<_frame-120){_pending.Remove(entry.Key);continue;}
                var prepared=entry.Value.Task.Result;
                if(prepared is null)
                {
                    // When 1024 keys are already marked missing, the key requested longest ago is
                    // forgotten first.
                    if(_missing.Count>=1024)_missing.Remove(_missing.MinBy(entry=>entry.Value).Key);
                    _missing[entry.Key]=_frame;_pending.Remove(entry.Key);continue;
                }
                // Limits are checked only before a real upload, so faulted, stale and missing
                // entries are still cleared after the budget is spent. The uploads counter
                // includes attempts that fail.
                if(uploads>=maxUploads||Stopwatch.GetElapsedTime(clock).TotalMilliseconds>=milliseconds)break;
                if(_retryAfter.TryGetValue(entry.Key,out var notBefore)&&_milliseconds()<notBefore)continue;
                var bytes=_size(prepared);
                if(!MakeRoom(bytes))continue;
                uploads++;
                // On failure the entry stays pending, so a later Pump retries the upload once the
                // one-second delay has passed.
                if(!TextureUploadGuard.TryCreate(()=>_upload(prepared),out var resource)){Defer(entry.Key);continue;}
                _resident.Add(entry.Key,new Resident(resource,bytes,entry.Value.RequestedFrame));
                _residentBytes+=bytes;_pending.Remove(entry.Key);_retryAfter.Remove(entry.Key);
            }
        }

        /// <summary>
        /// Evicts residents from the oldest request stamp upward, skipping any requested in this or
        /// the previous frame; returns false if that frees too little. With a 128 MiB limit, 127
        /// MiB resident and a 2 MiB upload, icons are evicted until at most 126 MiB remain.
        /// </summary>
        private bool MakeRoom(long bytes)
        {
            if(bytes>_byteLimit)return false;
            while(_resident.Count>=_residentLimit||_residentBytes+bytes>_byteLimit)
            {
                var oldest=_resident.Where(pair=>pair.Value.RequestedFrame<_frame-1).OrderBy(pair=>pair.Value.RequestedFrame).FirstOrDefault();
                if(oldest.Value is null)return false;_dispose(oldest.Value.Resource);
                _residentBytes-=oldest.Value.Bytes;_resident.Remove(oldest.Key);
            }
            return true;
        }
        /// <summary>
        /// Sets the retry deadline one second ahead. When 1024 keys are already deferred, the one
        /// with the earliest deadline is forgotten.
        /// </summary>
        private void Defer(string key){if(!_retryAfter.ContainsKey(key)&&_retryAfter.Count>=1024)_retryAfter.Remove(_retryAfter.MinBy(pair=>pair.Value).Key);_retryAfter[key]=_milliseconds()+1000;}
        /// <summary>
        /// Reading Exception marks a faulted task's exception as observed, so it is not raised as
        /// an unobserved task exception.
        /// </summary>
        private static void Observe(Task<TPrepared> task)=>_=task.Exception;
        public void Dispose()
        {
            if(_disposed)return;_disposed=true;_cancel.Cancel();
            // Running tasks are not awaited; a continuation observes any fault that happens later.
            foreach(var pending in _pending.Values)pending.Task.ContinueWith(Observe,CancellationToken.None,TaskContinuationOptions.OnlyOnFaulted|TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
            foreach(var resident in _resident.Values)_dispose(resident.Resource);
            _pending.Clear();_resident.Clear();_missing.Clear();_retryAfter.Clear();_residentBytes=0;
        }
    }
}
