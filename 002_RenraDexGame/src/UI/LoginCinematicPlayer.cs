/*
 * Plays a muted, looping MP4 through the Media Engine into a render target that MonoGame can draw.
 * On the graphics thread, Update starts the engine the first time it is asked to be active,
 * switches between play and pause, and reads the frame-ready result through a reflected delegate.
 * Each new frame is copied into the native texture behind the render target. The media callback
 * only stores a pending error message; the next Update turns it into Fail, which releases
 * everything and leaves the player inert for good. A device reset releases the native objects and
 * clears _started, so the next active Update builds them again. A generation counter makes
 * callbacks from released engines do nothing, and DeviceProtection shares reference-counted
 * multithread protection for each D3D device.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Xna.Framework.Graphics;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.Mathematics.Interop;
using SharpDX.MediaFoundation;
using DxFormat = SharpDX.DXGI.Format;
using Texture2D = Microsoft.Xna.Framework.Graphics.Texture2D;
using NativeTexture2D = SharpDX.Direct3D11.Texture2D;

namespace RenraDex.Game.UI;

/// <summary>Presents the login MP4 with Microsoft's D3D11-managed Media Engine.</summary>
public sealed class LoginCinematicPlayer : IDisposable
{
    private readonly GraphicsDevice _graphics;
    private readonly string _path;
    private MediaEngine? _engine;
    private MediaEngineNotifyDelegate? _callback;
    private VideoTick? _videoTick;
    /// <summary>
    /// Incremented by each Start and each ReleaseResources; a callback acts only if the value it
    /// captured at Start is still current.
    /// </summary>
    private int _generation;
    private DXGIDeviceManager? _manager;
    private DeviceProtection? _protection;
    private RenderTarget2D? _frame;
    private NativeTexture2D? _nativeFrame;
    private bool _foundationStarted;
    private bool _started, _active;
    /// <summary>
    /// An int rather than a bool so it can be read and set through Volatile and Interlocked.
    /// </summary>
    private int _disposed;
    private string? _pendingFailure;
    private long _lastUpdate;
    /// <summary>
    /// Seconds spent active without a frame; playback fails once this passes 15.
    /// </summary>
    private double _waitingSeconds;
    private readonly int _ownerThread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// long.MinValue guarantees the first reported presentation time counts as new.
    /// </summary>
    private long _lastPresentationTime = long.MinValue;

    /// <summary>
    /// Null until the first transfer, and again after a failure, dispose or device reset, because
    /// ReleaseResources clears HasFrame.
    /// </summary>
    public Texture2D? CurrentFrame => HasFrame && !IsDisposed && !IsFailed ? _frame : null;
    public bool HasFrame { get; private set; }
    public bool IsFailed => FailureReason != null;
    public string? FailureReason { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;
    public bool IsPaused => !_active;
    public TimeSpan PlayPosition { get; private set; }
    public long PresentedFrames { get; private set; }

    public LoginCinematicPlayer(GraphicsDevice graphics, string absoluteMp4Path)
    {
        _graphics = graphics ?? throw new ArgumentNullException(nameof(graphics));
        _path = absoluteMp4Path ?? throw new ArgumentNullException(nameof(absoluteMp4Path));
        _graphics.DeviceResetting += OnDeviceResetting;
    }

    /// <summary>
    /// With no frame yet, the first call starts and plays the movie; if that produces a frame, the
    /// second call pauses it, so the first frame is left showing. If a frame already existed, both
    /// calls just pause.
    /// </summary>
    public void PrepareFirstFrame()
    {
        Update(!HasFrame);
        if (HasFrame) Update(false);
    }

    public void Update(bool active)
    {
        if (IsDisposed || IsFailed) return;
        RequireGraphicsThread();

        try
        {
            // The media callback may race with the UI loop, but native objects and
            // GraphicsDevice interactions stay confined to the graphics thread.
            var pending = Interlocked.Exchange(ref _pendingFailure, null);
            if (pending != null) { Fail(pending); return; }

            var now = Stopwatch.GetTimestamp();
            // The time since the previous Update counts only while playback was already active and
            // no frame had arrived; a _lastUpdate of zero marks the first call, or the first call
            // after a reset.
            if (_active && !HasFrame && _lastUpdate != 0)
                _waitingSeconds += Stopwatch.GetElapsedTime(_lastUpdate, now).TotalSeconds;
            _lastUpdate = now;

            if (!_started)
            {
                // A player that is never active creates no native objects.
                if (!active) return;
                Start();
            }
            // Play and Pause are called only on a change of state; the engine is created with
            // AutoPlay off, so this is what first starts playback.
            if (_active != active)
            {
                if (active) _engine!.Play(); else _engine!.Pause();
                _active = active;
            }
            if (!active) return;
            if (_waitingSeconds > 15)
            { Fail("The login movie did not produce a frame within 15 seconds."); return; }
            // HasVideo stays false until the source has loaded far enough; the timeout above still
            // runs meanwhile.
            if (!_engine!.HasVideo()) return;

            var tickResult = _videoTick!(out long presentationTime);
            // CheckError throws on failure codes, which the catch below turns into Fail. A success
            // code other than Ok, or an unchanged presentation time, means no new frame, so
            // nothing is copied.
            tickResult.CheckError();
            if (tickResult != Result.Ok || presentationTime == _lastPresentationTime) return;

            // The target is created at the first ready frame, when the native video size is known.
            if (_frame == null) CreateFrame();
            _engine.TransferVideoFrame(_nativeFrame, null,
                new RawRectangle(0, 0, Width, Height), null);
            _lastPresentationTime = presentationTime;
            HasFrame = true;
            PresentedFrames++;
            PlayPosition = TimeSpan.FromSeconds(Math.Max(0, _engine.CurrentTime));
        }
        catch (Exception exception)
        {
            // Any exception here, including one thrown by Start, ends playback for good through
            // Fail.
            Fail($"Login movie playback is unavailable: {exception.Message}");
        }
    }

    /// <summary>
    /// Order matters: multithread protection is turned on before the device goes to the DXGI
    /// manager. The engine outputs B8G8R8A8 to match the Bgra32 render target. Fields are assigned
    /// as they are created, so a failure partway through still lets ReleaseResources free what
    /// exists, and _foundationStarted makes sure a Shutdown call is paired only with a Startup that
    /// ran.
    /// </summary>
    private void Start()
    {
        int generation;
        if (!Path.IsPathFullyQualified(_path) || !File.Exists(_path))
            throw new FileNotFoundException("The local login movie was not found.", _path);
        if (_graphics.Handle is not Device device)
            throw new NotSupportedException("Login movie playback requires the Windows DirectX renderer.");

        MediaFactory.Startup(0x20070, 0);
        _foundationStarted = true;
        _protection = DeviceProtection.Acquire(device);
        _manager = new DXGIDeviceManager();
        _manager.ResetDevice(device);

        using var mediaEngineFactory = new MediaEngineClassFactory();
        using var attributes = new MediaEngineAttributes();
        attributes.VideoOutputFormat = (int)DxFormat.B8G8R8A8_UNorm;
        attributes.DxgiManager = _manager;
        generation = Interlocked.Increment(ref _generation);
        // The lambda captures this start's generation, so events from an engine released later are
        // ignored.
        _callback = (mediaEvent, parameter1, parameter2) =>
            OnMediaEvent(generation, mediaEvent, parameter1, parameter2);
        _engine = new MediaEngine(mediaEngineFactory, attributes, MediaEngineCreateFlags.None, _callback);
        _engine.Muted = true;
        _engine.Volume = 0;
        _engine.Loop = true;
        _engine.AutoPlay = false;
        _engine.Preload = MediaEnginePreload.Automatic;
        // SharpDX exposes the frame-ready HRESULT through this internal method.
        var tick = typeof(MediaEngine).GetMethod(
                       "OnVideoStreamTick_",
                       BindingFlags.Instance | BindingFlags.NonPublic)
                   ?? throw new NotSupportedException("The media dependency does not expose frame readiness results.");
        // The delegate is bound to this engine instance and returns the raw result instead of
        // throwing.
        _videoTick = tick.CreateDelegate<VideoTick>(_engine);
        _engine.Source = new Uri(Path.GetFullPath(_path)).AbsoluteUri;
        _engine.Load();
        _started = true;
    }

    private void CreateFrame()
    {
        _engine!.GetNativeVideoSize(out var width, out var height);
        // Only sizes from 1 to 4096 pixels on each side are accepted.
        if (width <= 0 || height <= 0 || width > 4096 || height > 4096)
            throw new InvalidDataException("The login movie has unsupported frame dimensions.");
        Width = width; Height = height;
        _frame = new RenderTarget2D(_graphics, width, height, false,
            SurfaceFormat.Bgra32, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
        var nativeGetter = typeof(Texture).GetMethod(
                               "GetTexture", BindingFlags.Instance | BindingFlags.NonPublic)
                           ?? throw new NotSupportedException("The graphics dependency does not expose its native texture.");
        var getNative = nativeGetter.CreateDelegate<Func<Resource>>(_frame);
        // QueryInterface gives a separate COM reference to the render target's texture;
        // ReleaseResources disposes it before the render target.
        _nativeFrame = ((ComObject)getNative()).QueryInterface<NativeTexture2D>();
    }

    private void OnMediaEvent(int generation, MediaEngineEvent mediaEvent, long parameter1, int parameter2)
    {
        // Transfers happen only on update(), so this callback never touches MonoGame.
        if (!IsDisposed && generation == Volatile.Read(ref _generation)
            && mediaEvent == MediaEngineEvent.Error)
        {
            // CompareExchange against null keeps the first error until Update takes it.
            Interlocked.CompareExchange(
                ref _pendingFailure,
                $"Windows could not decode the login movie (media error {parameter1}, HRESULT 0x{parameter2:X8}).",
                null);
        }
    }

    private void Fail(string reason)
    {
        // The first reason wins, including one recorded earlier by ReleaseNative.
        FailureReason ??= reason;
        ReleaseResources();
    }

    /// <summary>Releases native video handles before MonoGame replaces its renderer resources.</summary>
    private void OnDeviceResetting(object? sender, EventArgs args)
    {
        if (IsDisposed || IsFailed || !_started) return;
        RequireGraphicsThread();
        // ReleaseResources also increments _generation, so any final Media Engine
        // callback for these objects is harmlessly ignored. MonoGame then resets
        // with no MediaEngine-owned DXGI manager still holding its managed device.
        ReleaseResources();
        // Errors from the old engine are dropped, and the state is reset so the next active Update
        // starts a fresh engine and timeout. If a release fails here, ReleaseNative sets
        // FailureReason, and the player stays failed.
        Interlocked.Exchange(ref _pendingFailure, null);
        _started = false;
        _lastPresentationTime = long.MinValue;
        _lastUpdate = 0;
        _waitingSeconds = 0;
    }

    public void Dispose()
    {
        if (IsDisposed) return;
        RequireGraphicsThread();
        // The flag is set before releasing, so callbacks fired during teardown see IsDisposed and
        // do nothing.
        Interlocked.Exchange(ref _disposed, 1);
        _graphics.DeviceResetting -= OnDeviceResetting;
        ReleaseResources();
    }

    /// <summary>
    /// Each field is set to null before its object is released, so a repeated call releases nothing
    /// twice. The engine goes first, then the frame textures, the DXGI manager and the protection
    /// lease, and Media Foundation shuts down last.
    /// </summary>
    private void ReleaseResources()
    {
        // SharpDX may fire final callbacks while releasing native objects.
        Interlocked.Increment(ref _generation);
        var engine = _engine;
        _engine = null;
        _videoTick = null;
        if (engine != null)
        {
            engine.PlaybackEvent -= _callback;
            ReleaseNative(engine.Shutdown);
            ReleaseNative(engine.Dispose);
        }
        _callback = null;
        var nativeFrame = _nativeFrame;
        _nativeFrame = null;
        if (nativeFrame != null) ReleaseNative(nativeFrame.Dispose);
        var frame = _frame;
        _frame = null;
        if (frame != null) ReleaseNative(frame.Dispose);
        var manager = _manager;
        _manager = null;
        if (manager != null) ReleaseNative(manager.Dispose);
        var protection = _protection;
        _protection = null;
        if (protection != null) ReleaseNative(protection.Dispose);
        if (_foundationStarted)
        {
            _foundationStarted = false;
            ReleaseNative(MediaFactory.Shutdown);
        }
        HasFrame = false;
        _active = false;
    }

    // DirectX release can fail while D3D is tearing down; never let cleanup mask the original scene result.
    private void ReleaseNative(Action release)
    {
        // Only these two exception types are caught; they set FailureReason only if it is still
        // empty, and anything else propagates.
        try { release(); } catch (SharpDXException exception) { FailureReason ??= $"Windows could not release a login movie resource: {exception.Message}"; }
        catch (ObjectDisposedException exception) { FailureReason ??= $"A login movie resource was already released: {exception.Message}"; }
    }

    private void RequireGraphicsThread()
    {
        // The owner is the thread that built the player.
        if (Environment.CurrentManagedThreadId != _ownerThread)
            throw new InvalidOperationException("Login cinematic operations must run on the graphics thread.");
    }

    /// <summary>
    /// Keyed by native device pointer. The first lease turns on multithread protection and
    /// remembers the previous setting; the last Dispose restores that setting. All counting happens
    /// under a lock on Leases.
    /// </summary>
    private sealed class DeviceProtection : IDisposable
    {
        private static readonly Dictionary<nint, DeviceProtection> Leases = new();
        private readonly nint _device;
        private readonly DeviceMultithread _multithread;
        private readonly bool _previous;
        private int _references = 1;

        private DeviceProtection(Device device)
        {
            _device = device.NativePointer;
            _multithread = device.QueryInterface<DeviceMultithread>();
            try
            {
                _previous = _multithread.SetMultithreadProtected(true);
            }
            catch
            {
                // If turning protection on throws, the interface is released here, because no
                // lease will exist to release it later.
                _multithread.Dispose();
                throw;
            }
        }

        public static DeviceProtection Acquire(Device device)
        {
            lock (Leases)
            {
                if (Leases.TryGetValue(device.NativePointer, out var existing))
                {
                    existing._references++;
                    return existing;
                }
                var created = new DeviceProtection(device);
                Leases.Add(device.NativePointer, created);
                return created;
            }
        }

        public void Dispose()
        {
            lock (Leases)
            {
                if (--_references != 0) return;
                Leases.Remove(_device);
                try { _multithread.SetMultithreadProtected(_previous); }
                finally { _multithread.Dispose(); }
            }
        }
    }
    /// <summary>
    /// Matches the reflected engine method: it returns the result code and gives the presentation
    /// time through an out parameter.
    /// </summary>
    private delegate Result VideoTick(out long presentationTime);
}
