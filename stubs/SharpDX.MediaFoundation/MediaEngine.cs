// Stand-in for SharpDX.MediaFoundation (Windows Media Foundation), which no registry here serves.
// Plain stand-in with only the members the game calls: it decodes nothing and never reports
// video, so the game's no-video path runs (the login movie shows its still fallback).
using SharpDX.Mathematics.Interop;

namespace SharpDX.MediaFoundation;

/// <summary>Engine events the game listens for.</summary>
public enum MediaEngineEvent
{
    LoadStart = 1,
    Error = 5,
}

/// <summary>Engine creation flags.</summary>
[Flags]
public enum MediaEngineCreateFlags
{
    None = 0,
}

/// <summary>How much of the source the engine loads ahead.</summary>
public enum MediaEnginePreload
{
    Empty = 0,
    None = 1,
    Metadata = 2,
    Automatic = 3,
}

/// <summary>Callback for engine events.</summary>
public delegate void MediaEngineNotifyDelegate(MediaEngineEvent mediaEvent, long param1, int param2);

/// <summary>Starts and stops Media Foundation; the stand-in only counts the starts.</summary>
public static class MediaFactory
{
    private static int _started;

    /// <summary>Starts Media Foundation.</summary>
    public static void Startup(int version, int flags) => Interlocked.Increment(ref _started);

    /// <summary>Stops Media Foundation.</summary>
    public static void Shutdown() => Interlocked.Decrement(ref _started);
}

/// <summary>Shares a Direct3D device with the engine.</summary>
public sealed class DXGIDeviceManager : IDisposable
{
    /// <summary>The device the engine would decode on.</summary>
    public ComObject? Device { get; private set; }

    /// <summary>Sets the shared device.</summary>
    public void ResetDevice(ComObject device) => Device = device;

    /// <summary>Releases the device.</summary>
    public void Dispose() => Device = null;
}

/// <summary>Factory the engine is made from.</summary>
public sealed class MediaEngineClassFactory : IDisposable
{
    /// <summary>Releases the factory.</summary>
    public void Dispose() { }
}

/// <summary>Creation settings of an engine.</summary>
public sealed class MediaEngineAttributes : IDisposable
{
    /// <summary>DXGI format of the frames the engine transfers.</summary>
    public int VideoOutputFormat { get; set; }
    /// <summary>Device manager the engine decodes with.</summary>
    public DXGIDeviceManager? DxgiManager { get; set; }

    /// <summary>Releases the attributes.</summary>
    public void Dispose() { }
}

/// <summary>Media engine stand-in: it holds its settings but decodes no stream, so HasVideo stays false.</summary>
public sealed class MediaEngine : IDisposable
{
    /// <summary>Raised for engine events; the stand-in raises none.</summary>
    public event MediaEngineNotifyDelegate? PlaybackEvent;

    /// <summary>Makes an engine that reports its events through callback.</summary>
    public MediaEngine(MediaEngineClassFactory factory, MediaEngineAttributes attributes,
        MediaEngineCreateFlags flags, MediaEngineNotifyDelegate? callback)
    {
        PlaybackEvent = callback;
    }

    public bool Muted { get; set; }
    public double Volume { get; set; } = 1;
    public bool Loop { get; set; }
    public bool AutoPlay { get; set; }
    public MediaEnginePreload Preload { get; set; }
    /// <summary>URI of the source.</summary>
    public string? Source { get; set; }
    /// <summary>Playback position in seconds; nothing plays, so it stays 0.</summary>
    public double CurrentTime => 0;

    /// <summary>Loads the source; the stand-in decodes nothing.</summary>
    public void Load() { }
    public void Play() { }
    public void Pause() { }
    /// <summary>Whether a video stream was decoded: never here.</summary>
    public bool HasVideo() => false;

    /// <summary>Size of the decoded video: none here.</summary>
    public void GetNativeVideoSize(out int width, out int height) { width = 0; height = 0; }

    /// <summary>Copies the current frame into destination; the stand-in has no frame to copy.</summary>
    public void TransferVideoFrame(ComObject? destination, RawRectangleF? sourceRectangle,
        RawRectangle destinationRectangle, RawColorBGRA? borderColor) { }

    /// <summary>Stops the engine.</summary>
    public void Shutdown() { }

    public void Dispose() { PlaybackEvent = null; }
}
