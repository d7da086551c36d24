/*
 * Writes throttled presentation diagnostics to the log. ObserveWindow records the window, back
 * buffer, viewport and, on Windows, native window, monitor and DPI state. ObserveSceneOutput
 * compares the scene texture size with the viewport. Each method samples at most once per second
 * using its own next-sample timestamp. It writes a line only when the formatted text differs from
 * the last one it logged, so a steady state appears once. Both format size ratios through Scale.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;

namespace RenraDex.Game.Rendering;

internal static class PresentationDiagnostics
{
    /// <summary>
    /// Stopwatch tick count before which ObserveWindow returns at once; it starts at zero, so the
    /// first call always samples.
    /// </summary>
    private static long _nextWindowSample;
    private static long _nextSceneSample;
    private static string? _lastWindow;
    private static string? _lastScene;
    /// <summary>
    /// Set by the first exception in ObserveWindow; after that the method never probes again.
    /// </summary>
    private static bool _windowProbeFailed;

    /// <summary>
    /// Sequential layout keeps the fields in the Left, Top, Right, Bottom order of the native RECT
    /// that the user32 calls fill.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
        /// <summary>
        /// For example, Left 10, Top 20, Right 1930, Bottom 1100 prints "10,20,1920x1080".
        /// </summary>
        public override readonly string ToString() => $"{Left},{Top},{Width}x{Height}";
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        /// <summary>
        /// GetMonitorInfo requires this to hold the marshalled byte size of the struct, which
        /// ObserveWindow sets before the call.
        /// </summary>
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    [DllImport("user32.dll")] private static extern bool GetClientRect(nint hwnd, out NativeRect rect);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out NativeRect rect);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Auto)] private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern nint GetWindowDpiAwarenessContext(nint hwnd);
    [DllImport("user32.dll")] private static extern int GetAwarenessFromDpiAwarenessContext(nint context);
    [DllImport("user32.dll")] private static extern bool IsZoomed(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);

    public static void ObserveWindow(GameWindow window, GraphicsDeviceManager manager)
    {
        long timestamp = Stopwatch.GetTimestamp();
        if (_windowProbeFailed || timestamp < _nextWindowSample)
            return;
        // Stopwatch.Frequency is the tick count of one second, so the next sample is due a second
        // after this one.
        _nextWindowSample = timestamp + Stopwatch.Frequency;

        try
        {
            var device = manager.GraphicsDevice;
            var pp = device.PresentationParameters;
            var clientBounds = window.ClientBounds;
            var viewport = device.Viewport;
            string native = "native=unavailable";
            if (OperatingSystem.IsWindows())
            {
                nint handle = window.Handle;
                bool hasClient = GetClientRect(handle, out var client);
                bool hasWindow = GetWindowRect(handle, out var windowRect);
                var monitorInfo = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                // Flag 2 asks MonitorFromWindow for the monitor nearest the window, so a handle is
                // returned even when the window is off screen.
                bool hasMonitor = GetMonitorInfo(MonitorFromWindow(handle, 2), ref monitorInfo);
                // Index -16 reads the window style; the unchecked cast keeps the bit pattern so it
                // prints as eight hex digits.
                uint style = unchecked((uint)GetWindowLong(handle, -16));
                native =
                    $"nativeClient={(hasClient ? client.ToString() : "unavailable")} " +
                    $"windowRect={(hasWindow ? windowRect.ToString() : "unavailable")} " +
                    $"monitor={(hasMonitor ? monitorInfo.Monitor.ToString() : "unavailable")} " +
                    $"workArea={(hasMonitor ? monitorInfo.Work.ToString() : "unavailable")} " +
                    $"dpi={GetDpiForWindow(handle)} dpiAwareness={GetAwarenessFromDpiAwarenessContext(GetWindowDpiAwarenessContext(handle))} " +
                    $"style=0x{style:X8} thickFrame={(style & 0x00040000) != 0} " +
                    $"maximized={IsZoomed(handle)} minimized={IsIconic(handle)}";
                // The back buffer to client ratio is added only when the client rect was read,
                // because Scale needs its width and height.
                if (hasClient)
                    native += " backbufferToClient=" + Scale(
                        pp.BackBufferWidth, pp.BackBufferHeight, client.Width, client.Height);
            }

            string current =
                $"fullscreen={manager.IsFullScreen} hardwareSwitch={manager.HardwareModeSwitch} " +
                $"clientBounds={clientBounds} backbuffer={pp.BackBufferWidth}x{pp.BackBufferHeight} " +
                $"preferred={manager.PreferredBackBufferWidth}x{manager.PreferredBackBufferHeight} " +
                $"viewport={viewport.X},{viewport.Y},{viewport.Width}x{viewport.Height} " +
                $"presentInterval={pp.PresentationInterval} msaa={pp.MultiSampleCount} {native}";
            // Identical text is skipped, so only changes are logged.
            if (current != _lastWindow)
            {
                _lastWindow = current;
                LogFile.Write("[PresentationDiag/window] " + current);
            }
        }
        catch (Exception ex)
        {
            // The flag disables all later window probes, even if the failure was a one-off.
            _windowProbeFailed = true;
            LogFile.Write("[PresentationDiag/window] Probe unavailable: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    public static void ObserveSceneOutput(GraphicsDevice device, Texture2D source, float renderScale)
    {
        long timestamp = Stopwatch.GetTimestamp();
        // There is no catch or failure flag here, so an exception from the device or texture
        // reaches the caller.
        if (timestamp < _nextSceneSample)
            return;
        _nextSceneSample = timestamp + Stopwatch.Frequency;

        var viewport = device.Viewport;
        var pp = device.PresentationParameters;
        string current =
            $"source={source.Width}x{source.Height} destination={viewport.X},{viewport.Y},{viewport.Width}x{viewport.Height} " +
            System.FormattableString.Invariant($"backbuffer={pp.BackBufferWidth}x{pp.BackBufferHeight} configuredRenderScale={renderScale:F3} ") +
            "sourceToDestination=" + Scale(source.Width, source.Height, viewport.Width, viewport.Height);
        if (current == _lastScene)
            return;
        _lastScene = current;
        LogFile.Write("[PresentationDiag/scene] " + current);
    }

    /// <summary>
    /// Returns destination size divided by source size per axis. For example, a 1280x720 source
    /// drawn to 1920x1080 gives "1.500000x1.500000". Any size of zero or less gives "unavailable"
    /// instead of dividing by zero.
    /// </summary>
    private static string Scale(int sourceWidth, int sourceHeight, int destWidth, int destHeight)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0 || destWidth <= 0 || destHeight <= 0)
            return "unavailable";
        return System.FormattableString.Invariant(
            $"{(double)destWidth / sourceWidth:F6}x{(double)destHeight / sourceHeight:F6}");
    }
}
