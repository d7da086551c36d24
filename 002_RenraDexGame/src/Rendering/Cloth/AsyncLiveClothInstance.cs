/*
 * Advances live cloth away from the render thread and presents the last finished result. Each
 * TryAdvance call stores the latest animation, world, floor, wind and skin matrices under one
 * lock. It schedules at most one worker loop, then presents the particle and pose snapshot the
 * worker last published. The worker copies those inputs, poses its own animator, steps a private
 * LiveClothInstance and fills the buffer that is not currently published. It then flips the
 * published index under the lock. Requests that arrive while the worker is busy merge into one job
 * spanning their total time, and a recorded failure makes later advances return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework;
using RenraDex.Core;

namespace RenraDex.Game.Rendering.Cloth;

/// <summary>
/// Runs real-time cloth on a thread-pool worker while presenting the
/// previous completed particle snapshot.
/// </summary>
public sealed class AsyncLiveClothInstance : IDisposable
{
    /// <summary>
    /// Guards every field shared by the caller and the worker; the worker's simulation, animator
    /// and working skin are used outside it, by the one loop that _running allows.
    /// </summary>
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cancellation = new();
    private readonly ClothPhysicsAsset _asset;
    private readonly ClothMaterialSettings _material;
    private readonly SkeletonAnimator _animator;
    private readonly Matrix[] _pendingSkin;
    private readonly Matrix[] _workingSkin;
    /// <summary>
    /// Two particle buffers the worker alternates between; the caller reads the one at
    /// _publishedBuffer under the lock while the worker fills the other outside it.
    /// </summary>
    private readonly Vector3[][][] _buffers;
    /// <summary>
    /// Caller-owned copy of the last published particles, so presentation never reads a buffer the
    /// worker may refill.
    /// </summary>
    private readonly Vector3[][] _presentation;
    private readonly ClothPoseSnapshot[] _poseBuffers;
    private readonly ClothPoseSnapshot _presentationPose;
    private readonly WaitCallback _run;
    private readonly Action<WaitCallback> _schedule;
    private LiveClothInstance _simulation;
    private bool _pending;
    private bool _running;
    private bool _disposed;
    private bool _warmed;
    private bool _published;
    private int _publishedBuffer;
    /// <summary>
    /// Sum of every caller delta; the worker turns the gap between successive job clocks into its
    /// step time, so merged frames lose no time.
    /// </summary>
    private double _clock;
    private double _pendingClock;
    private double _lastInputClock;
    /// <summary>
    /// Incremented per published job; the caller copies buffers only when it differs from
    /// _presentedVersion.
    /// </summary>
    private int _version;
    private int _presentedVersion;
    private string _failure;
    private long _completedSteps;
    private int _completedResets;
    private double _completedMilliseconds;
    private double _publishedClock;
    private float _completedStretch;
    private float _completedPenetration;
    private long _completedJobs;
    private long _coalescedRequests;
    private LoadedAnimation _pendingClip;
    private LoadedAnimation _sourceClip;
    private float _pendingAnimationTime;
    private float _pendingFloor;
    private Matrix _pendingWorld;
    private Vector3 _pendingWind;

    public LiveClothInstance Presentation { get; }
    public long SimulationSteps { get { lock (_gate) return _completedSteps; } }
    public int ResetCount { get { lock (_gate) return _completedResets; } }
    public string FailureReason { get { lock (_gate) return _failure; } }

    public AsyncLiveClothInstance(ClothPhysicsAsset asset, ClothMaterialSettings material,
        LoadedSkeleton skeleton)
        : this(asset, material, skeleton,
               callback => ThreadPool.QueueUserWorkItem(callback))
    {
    }

    /// <summary>
    /// The schedule delegate decides where Run executes; the public constructor queues it on the
    /// thread pool.
    /// </summary>
    internal AsyncLiveClothInstance(ClothPhysicsAsset asset, ClothMaterialSettings material,
        LoadedSkeleton skeleton, Action<WaitCallback> schedule)
    {
        // Assets that must follow the body's current pose need synchronous stepping, which this
        // worker cannot provide.
        if (asset.SynchronizeWithBody)
            throw new ArgumentException(
                "Current-pose cloth requires synchronous advancement.",
                nameof(asset));
        _asset = asset;
        _material = material;
        _schedule = schedule;
        Presentation = new LiveClothInstance(asset, material);
        // The worker's animator gets its own copy of every bone, so posing it on the worker never
        // changes the caller's skeleton.
        var clone = new LoadedSkeleton();
        foreach (var bone in skeleton.Bones)
            clone.Bones.Add(new LoadedBone
            {
                Index = bone.Index, Name = bone.Name, ParentIndex = bone.ParentIndex,
                BindPose = bone.BindPose, InverseBindPose = bone.InverseBindPose,
                LocalPosition = bone.LocalPosition, LocalRotation = bone.LocalRotation,
                LocalScale = bone.LocalScale, CurrentTransform = bone.CurrentTransform
            });
        _animator = new SkeletonAnimator(clone)
        { UseParentHierarchy = true, UseInverseBindPose = true };
        _pendingSkin = new Matrix[_animator.SkinMatrices.Length];
        _workingSkin = new Matrix[_pendingSkin.Length];
        _buffers = [Presentation.CreateParticleSnapshot(), Presentation.CreateParticleSnapshot()];
        _presentation = Presentation.CreateParticleSnapshot();
        _poseBuffers = [Presentation.CreatePoseSnapshot(), Presentation.CreatePoseSnapshot()];
        _presentationPose = Presentation.CreatePoseSnapshot();
        // Built once, so every scheduling passes the same delegate.
        _run = _ => Run();
    }

    /// <summary>
    /// Queues sequential fixed-rate simulation from the latest animation and
    /// body state. The caller presents the completed cloth before fragment
    /// skinning; no dependent GPU work is fenced or waited for.
    /// </summary>
    public bool TryAdvance(float deltaTime, SkeletonAnimator animator,
        Matrix world, float floor, Vector3 wind)
    {
        // Only the listed exception types become a prebaked fallback; ObjectDisposedException and
        // other types reach the caller.
        try
        {
            return TryAdvanceCore(deltaTime, animator, world, floor, wind);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or
            ArithmeticException or IndexOutOfRangeException)
        {
            lock (_gate) _failure = exception.Message;
            LogFile.Write($"[LiveCloth] Using prebaked fallback: {exception.Message}");
            return false;
        }
    }

    private bool TryAdvanceCore(float deltaTime, SkeletonAnimator animator,
        Matrix world, float floor, Vector3 wind)
    {
        if (!float.IsFinite(deltaTime) || deltaTime < 0 || !float.IsFinite(floor) ||
            !float.IsFinite(wind.X) || !float.IsFinite(wind.Y) || !float.IsFinite(wind.Z))
            throw new ArgumentException("Invalid cloth time or environment.");
        // The first successful call steps the presentation instance synchronously with zero time,
        // so a valid snapshot exists before any job publishes; if that step fails, warming is
        // retried on the next call.
        if (!_warmed)
        {
            if (!Presentation.TryAdvance(0, animator, world, floor, wind))
                return false;
            Presentation.CopyParticleSnapshot(_presentation);
            Presentation.CopyPoseSnapshot(_presentationPose);
            _warmed = true;
        }

        bool wakeWorker = false;
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(AsyncLiveClothInstance));
            if (_failure != null) return false;
            _clock += deltaTime;
            // A request still pending means the worker has not taken the last inputs; they are
            // overwritten, but _clock keeps the time. Example: three 0.016 s frames before the
            // worker wakes give one job that advances 0.048 s.
            if (_pending) _coalescedRequests++;
            _pending = true;
            _pendingClock = _clock;
            // A new clip reference is replaced by a copy holding only its name and timing fields;
            // the worker's animator receives this copy, and its skin matrices are later
            // overwritten with the caller's.
            if (!ReferenceEquals(_sourceClip, animator.CurrentAnimation))
            {
                _sourceClip = animator.CurrentAnimation;
                _pendingClip = _sourceClip == null ? null : new LoadedAnimation
                {
                    Name = _sourceClip.Name, Duration = _sourceClip.Duration,
                    FrameRate = _sourceClip.FrameRate, FrameCount = _sourceClip.FrameCount,
                    IsLooping = _sourceClip.IsLooping
                };
            }
            _pendingAnimationTime = animator.AnimationTime;
            _pendingWorld = world;
            _pendingFloor = floor;
            _pendingWind = wind;
            // Copied inside the lock so the worker never reads a half-written skin.
            animator.SkinMatrices.CopyTo(_pendingSkin, 0);
            // Moves the newest finished job into the caller-owned presentation arrays once per
            // version.
            if (_published && _presentedVersion != _version)
            {
                for (int i = 0; i < _presentation.Length; i++)
                    _buffers[_publishedBuffer][i].CopyTo(_presentation[i], 0);
                _poseBuffers[_publishedBuffer].CopyTo(_presentationPose);
                _presentedVersion = _version;
            }
            // Setting _running under the lock keeps at most one worker loop scheduled; the
            // schedule call itself happens after the lock is released.
            if (!_running)
            {
                _running = true;
                wakeWorker = true;
            }
        }
        if (wakeWorker)
            _schedule(_run);
        Presentation.PresentParticles(_presentation, _presentationPose,
            animator, world, floor, deltaTime, false);
        return true;
    }

    private void Run()
    {
        try
        {
            // Created on the first job and reused by later Run calls.
            if (_simulation == null)
            {
                _simulation = new LiveClothInstance(_asset, _material);
                _simulation.EnablePoseCapture();
            }
            while (true)
            {
                LoadedAnimation clip;
                float animationTime, floor;
                double clock;
                Matrix world;
                Vector3 wind;
                int completedBuffer;
                lock (_gate)
                {
                    // Clearing _running in the same lock that found no pending work means a
                    // request arriving afterwards sees the worker stopped and schedules a new one.
                    if (_disposed || !_pending)
                    {
                        _running = false;
                        return;
                    }
                    _pending = false;
                    clip = _pendingClip;
                    animationTime = _pendingAnimationTime;
                    floor = _pendingFloor;
                    clock = _pendingClock;
                    world = _pendingWorld;
                    wind = _pendingWind;
                    _pendingSkin.CopyTo(_workingSkin, 0);
                    // The target is the buffer the caller is not reading.
                    completedBuffer = 1 - _publishedBuffer;
                }
                _animator.SetAnimation(clip);
                // Animation seconds become a fraction of the clip length; 1.5 s of a 3 s clip
                // gives 0.5.
                if (clip != null) _animator.SetNormalizedTime(animationTime / clip.Duration);
                // The caller's skin matrices replace the animator's, so the skin matches the frame
                // that made the request.
                _workingSkin.CopyTo(_animator.SkinMatrices, 0);
                // Step time is the caller time gathered since the previous job, floored at zero;
                // the first job spans all time since construction.
                float steps = (float)Math.Max(0, clock - _lastInputClock);
                _lastInputClock = clock;
                if (!_simulation.TryAdvanceWorker(steps, _animator, world, floor, wind,
                        _cancellation.Token))
                {
                    lock (_gate)
                    {
                        _failure = _simulation.FailureReason;
                        _running = false;
                    }
                    return;
                }
                // Written outside the lock; the caller cannot read this buffer until the index
                // flips below.
                _simulation.CopyParticleSnapshot(_buffers[completedBuffer]);
                _simulation.CopyPoseSnapshot(_poseBuffers[completedBuffer]);
                lock (_gate)
                {
                    // A Dispose that happens during the step discards the result.
                    if (_disposed)
                    {
                        _running = false;
                        return;
                    }
                    _publishedBuffer = completedBuffer;
                    _publishedClock = clock;
                    _published = true;
                    _version++;
                    _completedSteps = _simulation.SimulationSteps;
                    _completedResets = _simulation.ResetCount;
                    _completedMilliseconds = _simulation.SimulationMilliseconds;
                    _completedStretch = _simulation.MaxStretchRatio;
                    _completedPenetration = _simulation.MaxPenetration;
                    _completedJobs++;
                }
            }
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
            lock (_gate) _running = false;
        }
        catch (Exception exception)
        {
            lock (_gate)
            {
                _failure = exception.Message;
                _running = false;
            }
        }
        finally
        {
            // When Dispose ran while the worker was active, it left the token source for the
            // worker to dispose here.
            lock (_gate)
                if (_disposed) _cancellation.Dispose();
        }
    }

    /// <summary>
    /// Diagnostics read under the lock. PresentedAgeMs is how far caller time runs ahead of the
    /// last published job: a clock of 2.50 s against 2.45 s gives 50 ms, and before any publish it
    /// equals the whole clock.
    /// </summary>
    public object GetSnapshot()
    {
        lock (_gate)
            return new
            {
                Mode = "RealTimeWorker", Running = _running, Pending = _pending, Disposed = _disposed,
                Failure = _failure, Steps = _completedSteps, Resets = _completedResets,
                Jobs = _completedJobs, CoalescedRequests = _coalescedRequests,
                SimulationMilliseconds = _completedMilliseconds,
                PresentedAgeMs = (_clock - _publishedClock) * 1000,
                MaxStretchRatio = _completedStretch, MaxPenetration = _completedPenetration
            };
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _pending = false;
            _cancellation.Cancel();
            // A running worker still holds the token, so its finally block disposes it instead.
            if (!_running) _cancellation.Dispose();
        }
    }
}
