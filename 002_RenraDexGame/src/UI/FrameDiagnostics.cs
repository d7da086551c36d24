/*
 * Times the game loop in CPU/wall milliseconds. BeginFrame at the start of Update resets per-frame
 * sections and counters. Callers then add named durations through RecordDuration,
 * Measure/BeginSection/EndSection or the Set* helpers. EndFrame derives app work, fills a
 * 240-frame history, computes GC deltas and logs a line when a frame stutters. When
 * FORGE_FRAME_CAPTURE is "1", each frame's values also feed per-name histograms that FlushCapture
 * writes out roughly every five seconds. Draw renders an overlay while Enabled is set. All state
 * is static and shared, with no locking, and each name collection stops accepting new names at
 * MaxMetrics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FontStashSharp;
using RenraDex.Core;

namespace RenraDex.Game.UI;

public static class FrameDiagnostics
{
    // Fixed cardinality at 64 distinct metric names.
    private const int MaxMetrics = 64;
    /// <summary>
    /// Read once at type initialization; only the exact value "1" turns capture on.
    /// </summary>
    private static readonly bool _capture =
        Environment.GetEnvironmentVariable("FORGE_FRAME_CAPTURE") == "1";
    /// <summary>
    /// Histograms live across frames and are emptied, but not removed, on each FlushCapture.
    /// </summary>
    private static readonly Dictionary<string, FrameDurationHistogram> _intervals = new();
    private static readonly Stopwatch _intervalTimer = Stopwatch.StartNew();
    /// <summary>
    /// Timestamp of the previous BeginFrame. Zero means none yet, so the first frame records no
    /// cadence sample.
    /// </summary>
    private static long _previousStart;
    private static bool _previousActive;
    // Per-frame state
    private static bool _active;
    private static string _scene = "Unknown";
    private static bool _loading;
    private static double _pacingMs;
    private static double _endDrawMs;
    /// <summary>
    /// GC collections summed across frames since the last capture flush.
    /// </summary>
    private static int _intervalGc0, _intervalGc1, _intervalGc2;

    // Per-section timing — named points measured in ms
    private static readonly Dictionary<string, Stopwatch> _activeTimers = new();
    /// <summary>
    /// Millisecond totals per section name, cleared at every BeginFrame.
    /// </summary>
    private static readonly Dictionary<string, double> _sectionMs = new();
    /// <summary>
    /// Never cleared, so names keep their first-seen order across frames. The overlay's panel
    /// height grows with this list.
    /// </summary>
    private static readonly List<string> _sectionOrder = new();

    // Per-frame counters
    private static readonly Dictionary<string, int> _counters = new();
    private static readonly List<string> _counterOrder = new();

    // Timing
    private static readonly Stopwatch _frameTimer = new();
    private static double _frameMs;
    private static double _updateMs;
    private static double _drawMs;

    // Rolling frame history for graph visualization
    private const int HistorySize = 240;
    /// <summary>
    /// Circular buffer: _historyIndex only increases, and reads and writes take it modulo
    /// HistorySize.
    /// </summary>
    private static readonly double[] _frameHistory = new double[HistorySize];
    private static int _historyIndex;

    // GC tracking per frame
    private static readonly int[] _lastGcCounts = new int[3];
    /// <summary>
    /// Collections per generation since the previous EndFrame.
    /// </summary>
    private static readonly int[] _gcDelta = new int[3];

    // Stutter detection counters
    private const double StutterThresholdMs = 33.0; // anything over this is a visible freeze
    private static int _stutterCount;

    public static bool Enabled { get; set; }

    static FrameDiagnostics()
    {
        // Logged once at type initialization. The GC baseline is taken here so the first EndFrame
        // counts only collections after this point.
        string cfg = typeof(FrameDiagnostics).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration ?? "Unknown";
        LogFile.Write($"[FRAME DIAGNOSTICS] DebuggerAttached={Debugger.IsAttached} Runtime={Environment.Version} Configuration={cfg} Process64Bit={Environment.Is64BitProcess} Capture={_capture}; CPU/wall measurements, not GPU duration or displayed FPS.");
        for (int i = 0; i < 3; i++) _lastGcCounts[i] = GC.CollectionCount(i);
    }

    /// <summary>Call once at the very beginning of Game.Update. Records update-start cadence and resets per-frame state.</summary>
    public static void BeginFrame(bool active = true, string scene = "Unknown", bool loading = false)
    {
        long now = Stopwatch.GetTimestamp();
        // The cadence is the gap between successive BeginFrame calls. For example, 10,000 ticks at
        // a Frequency of 10,000,000 gives 1.0 ms. It is labelled Active only when both this frame
        // and the previous one were active.
        if (_previousStart != 0)
            Sample(active && _previousActive ? "UpdateStartCadence.Active" : "UpdateStartCadence.Inactive", (now - _previousStart) * 1000.0 / Stopwatch.Frequency);
        _previousStart = now;
        _previousActive = active;
        _active = active;
        _scene = scene;
        _loading = loading;
        // Zeroed so a setter that is not called this frame cannot carry an older value into
        // EndFrame's arithmetic.
        _updateMs = _drawMs = _endDrawMs = _pacingMs = 0;
        _frameTimer.Restart();
        _sectionMs.Clear();
        _counters.Clear();
        _counterOrder.Clear();
    }

    /// <summary>Marks a frame as loading when a state transition occurs mid-update.</summary>
    public static void SetLoading(bool loading) => _loading |= loading;

    /// <summary>Records the wait produced by the application frame pacer.</summary>
    public static void SetPacingMs(double ms) { _pacingMs = ms; RecordDuration("FramePacer", ms); }

    /// <summary>Records the synchronous runtime draw/present return for the most recent render.</summary>
    public static void SetEndDrawMs(double ms) { _endDrawMs = ms; RecordDuration("EndDrawWall", ms); }

    /// <summary>Accumulates a duration under a stable metric name.</summary>
    public static void RecordDuration(string name, double ms)
    {
        // A new name is dropped when 64 names are already recorded this frame or the all-time
        // order list is full. Repeated calls under one name add up, so 1.5 and 2.0 give 3.5.
        if (!_sectionMs.ContainsKey(name) && _sectionMs.Count >= MaxMetrics) return;
        if (!_sectionOrder.Contains(name))
        {
            if (_sectionOrder.Count >= MaxMetrics) return;
            _sectionOrder.Add(name);
        }
        _sectionMs.TryGetValue(name, out double v); _sectionMs[name] = v + ms;
    }

    private static void Sample(string name, double ms)
    {
        // Without capture, sampling does nothing and no histograms are created.
        if (!_capture) return;
        FrameDurationHistogram histogram;
        if (!_intervals.TryGetValue(name, out histogram))
        {
            // Once 64 distinct names exist, samples for any further new name are silently
            // discarded.
            if (_intervals.Count >= MaxMetrics)
            {
                return;
            }
            _intervals[name] = histogram = new FrameDurationHistogram();
        }
        histogram.Add(ms);
    }

    public static void SetCounter(string name, int value)
    {
        if (!_counters.ContainsKey(name) && _counters.Count >= MaxMetrics) return;
        if (!_counters.ContainsKey(name)) _counterOrder.Add(name);
        // Last write wins within a frame; counters are not summed.
        _counters[name] = value;
    }

    /// <summary>Call at the very end of Game.Draw. Snapshots the frame and writes one line if the frame stuttered.</summary>
    public static void EndFrame(GameTime? gameTime = null)
    {
        // App work is the time since BeginFrame minus the pacer wait and the EndDraw return. For
        // example, 20 ms elapsed, 4 ms pacing and 3 ms end-draw gives 13 ms; a negative result is
        // clamped to 0.
        _frameMs = Math.Max(0.0, _frameTimer.Elapsed.TotalMilliseconds - _pacingMs - _endDrawMs);
        Sample("AppWork", _frameMs);
        // The same value is also sampled under one of three state buckets: inactive, active while
        // loading, or active while playing.
        Sample(!_active ? "AppWork.Inactive" : _loading ? "AppWork.Active.Loading" : "AppWork.Active.Playing", _frameMs);
        // Section totals are sampled once per frame, so a section's histogram n counts frames in
        // which it was recorded, not individual calls.
        foreach (var section in _sectionMs) Sample(section.Key, section.Value);

        // Update history circular buffer
        _frameHistory[_historyIndex % HistorySize] = _frameMs;
        _historyIndex++;

        // Compute GC deltas
        bool hadGc = false;
        for (int i = 0; i < 3; i++)
        {
            int current = GC.CollectionCount(i);
            // Counts come from GC.CollectionCount, so a delta shows that collections happened
            // between two EndFrame calls, not where in the frame they happened.
            _gcDelta[i] = current - _lastGcCounts[i];
            if (_gcDelta[i] > 0) hadGc = true;
            _lastGcCounts[i] = current;
        }

        _intervalGc0 += _gcDelta[0];
        _intervalGc1 += _gcDelta[1];
        _intervalGc2 += _gcDelta[2];

        // Emit a log line when the frame exceeds the stutter threshold.
        bool isStutter = _frameMs > StutterThresholdMs || _endDrawMs > StutterThresholdMs;
        if (isStutter)
        {
            _stutterCount++;

            _sectionMs.TryGetValue("UpdateWall", out double updWall);
            _sectionMs.TryGetValue("DrawWall", out double drawWall);
            var sb = new StringBuilder();
            sb.Append($"[STUTTER #{_stutterCount}] {_frameMs:F1}ms |");
            sb.Append($" UpdateWall={updWall:F1}ms DrawWall={drawWall:F1}ms SceneUpdate={_updateMs:F1}ms SceneDraw={_drawMs:F1}ms FramePacer={_pacingMs:F1}ms EndDrawWall={_endDrawMs:F1}ms active={_active} scene={_scene} loading={_loading}");
            foreach (var section in _sectionOrder)
            {
                // These names are already printed in the fixed header. Every other section is
                // listed only if it took more than 1 ms.
                if (section is "UpdateWall" or "DrawWall" or "SceneUpdate" or "SceneDraw" or "FramePacer" or "EndDrawWall") continue;
                if (_sectionMs.TryGetValue(section, out double ms) && ms > 1.0)
                    sb.Append($" {section}={ms:F1}ms");
            }
            if (hadGc)
                sb.Append($" | GC-overlap (correlation): gen0={_gcDelta[0]} gen1={_gcDelta[1]} gen2={_gcDelta[2]}");
            if (_counters.Count > 0)
            {
                sb.Append(" |");
                foreach (var name in _counterOrder)
                    if (_counters.TryGetValue(name, out int v))
                        sb.Append($" {name}={v}");
            }
            LogFile.Write(sb.ToString());
        }

        // The check runs only at EndFrame, so each capture window lasts at least 5 seconds and
        // ends on a frame boundary.
        if (_capture && _intervalTimer.Elapsed.TotalSeconds >= 5.0) FlushCapture();
    }

    public static void FlushCapture()
    {
        if (!_capture) return;
        var sb = new StringBuilder(4096);
        // Invariant formatting keeps '.' as the decimal separator whatever the current culture.
        sb.Append(FormattableString.Invariant($"[FRAME CAPTURE] window={_intervalTimer.Elapsed.TotalSeconds:F3}s CPU/wall ms; p50/p95/p99 are 0.25ms bucket upper bounds (overflow=max); n=observed calls/frames; nested phases overlap, UpdateWall includes FramePacer; cadence/EndDrawWall are not GPU duration or displayed FPS; GC-overlap={_intervalGc0}/{_intervalGc1}/{_intervalGc2}"));
        foreach (var item in _intervals)
        {
            var s = item.Value.Read();
            // Names with no samples in this window are left out of the line but are still reset.
            if (s.Count > 0) sb.Append(FormattableString.Invariant($"\n  {item.Key}: n={s.Count} mean={s.MeanMs:F3} p50<={s.P50UpperMs:F2} p95<={s.P95UpperMs:F2} p99<={s.P99UpperMs:F2} max={s.MaxMs:F3} over16.667/33/50={s.Over16Ms}/{s.Over33Ms}/{s.Over50Ms}"));
            item.Value.Reset();
        }
        LogFile.Write(sb.ToString());
        // GC totals and the window timer restart together, so the next line covers only the new
        // window.
        _intervalGc0 = _intervalGc1 = _intervalGc2 = 0;
        _intervalTimer.Restart();
    }

    // === Public measurement API ===

    /// <summary>Disposable scope that times a named section.</summary>
    public readonly struct SectionMeasurement : IDisposable
    {
        private readonly string _name;
        /// <summary>
        /// The constructor starts the timer and Dispose stops it, so a using block around Measure
        /// times exactly its body.
        /// </summary>
        internal SectionMeasurement(string name) { _name = name; BeginSection(name); }
        public void Dispose() => EndSection(_name);
    }

    public static void BeginSection(string name)
    {
        // Past 64 timer names no stopwatch is created; the matching EndSection then finds none and
        // records nothing.
        if (!_activeTimers.TryGetValue(name, out var sw))
        {
            if (_activeTimers.Count >= MaxMetrics) return;
            sw = new Stopwatch(); _activeTimers[name] = sw;
        }
        // Restart means a second BeginSection before EndSection discards the first start time.
        sw.Restart();
    }

    /// <summary>Returns RAII scope; EndSection fires on Dispose.</summary>
    public static SectionMeasurement Measure(string name) => new(name);

    public static void EndSection(string name)
    {
        // The IsRunning check makes an unmatched or repeated EndSection a no-op, because the first
        // call stops the watch.
        if (_activeTimers.TryGetValue(name, out var sw) && sw.IsRunning)
        {
            sw.Stop();
            RecordDuration(name, sw.Elapsed.TotalMilliseconds);
        }
    }

    /// <summary>
    /// These values also go into the sections list, so they appear in the overlay, in capture
    /// histograms and in the stutter header.
    /// </summary>
    public static void SetUpdateMs(double ms) { _updateMs = ms; RecordDuration("SceneUpdate", ms); }
    public static void SetDrawMs(double ms) { _drawMs = ms; RecordDuration("SceneDraw", ms); }

    public static void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
    {
        // Frame time and history come from the most recent EndFrame. Section values are whatever
        // has been recorded since the last BeginFrame.
        if (!Enabled) return;

        var font = fontSystem.GetFont(13f);
        int x = 10, y = 40 + Game1.TitleBarHeight;
        int lineH = 16;
        int panelW = 340;
        // Height is a fixed 180 px plus 16 px per known section name; for example, 5 names give
        // 260 px.
        int panelH = 120 + _sectionOrder.Count * lineH + 60;

        spriteBatch.Draw(pixel, new Rectangle(x - 5, y - 5, panelW, panelH), Color.Black * 0.85f);

        // Perf color for total frame time
        var frameColor = _frameMs > 18.0 ? Color.Red : (_frameMs > 12.0 ? Color.Yellow : Color.Lime);
        font.DrawText(spriteBatch, $"APP WORK: {_frameMs:F2}ms  Update:{_updateMs:F2}ms  Draw:{_drawMs:F2}ms", new Vector2(x, y), frameColor);
        y += lineH + 2;

        var gcColor = _gcDelta[0] > 0 || _gcDelta[1] > 0 || _gcDelta[2] > 0 ? Color.Orange : Color.Gray;
        // The heap size is whole megabytes from integer division, so F0 adds no rounding.
        font.DrawText(spriteBatch, $"GC: Gen0={GC.CollectionCount(0)} Gen1={GC.CollectionCount(1)} Gen2={GC.CollectionCount(2)}  Heap={GC.GetTotalMemory(false)/(1024*1024):F0}MB", new Vector2(x, y), gcColor);
        y += lineH;

        // A gen2 warning takes precedence, so at most one warning line is drawn.
        if (_gcDelta[2] > 0)
        {
            font.DrawText(spriteBatch, $"  !! GEN2 GC THIS FRAME !!", new Vector2(x, y), Color.Red);
            y += lineH;
        }
        else if (_gcDelta[1] > 0)
        {
            font.DrawText(spriteBatch, $"  ! Gen1 GC this frame", new Vector2(x, y), Color.Orange);
            y += lineH;
        }

        y += 4;
        font.DrawText(spriteBatch, "--- Sections ---", new Vector2(x, y), Color.White * 0.6f);
        y += lineH;

        foreach (var name in _sectionOrder)
        {
            if (_sectionMs.TryGetValue(name, out double ms))
            {
                var color = ms > 4.0 ? Color.Red : (ms > 2.0 ? Color.Yellow : Color.Lime);
                // One bar character per 0.1 ms, capped at 40 characters (4 ms).
                string bar = new('|', Math.Min((int)(ms * 10), 40));
                font.DrawText(spriteBatch, $"{name,-24} {ms,6:F2}ms {bar}", new Vector2(x, y), color);
                y += lineH;
            }
        }

        y += 6;
        font.DrawText(spriteBatch, "--- Frame History ---", new Vector2(x, y), Color.White * 0.6f);
        y += lineH;

        // Draw a mini frame-time graph (flatline = healthy)
        int graphX = x, graphY = y, graphH = 30, graphW = Math.Min(HistorySize, panelW - 10);
        // A reference line marks 16.6 ms on a 40 ms scale: 16.6 * 30 / 40 = 12.45, which truncates
        // to 12 px above the graph bottom.
        spriteBatch.Draw(pixel, new Rectangle(graphX, graphY + graphH - (int)(16.6 * graphH / 40.0), graphW, 1), Color.Green * 0.3f);

        for (int i = 0; i < graphW; i++)
        {
            // Walks from oldest to newest. With _historyIndex 300 and graphW 240, i = 0 reads slot
            // 60, and the last bar reads slot 59, the most recent write. Until the buffer fills,
            // unwritten slots hold 0 and draw no bar.
            int idx = (_historyIndex - graphW + i + HistorySize) % HistorySize;
            if (idx < 0) idx += HistorySize;
            double ms = _frameHistory[idx];
            // A 20 ms frame draws 15 px; anything at or above 40 ms fills the full 30 px.
            int barH = Math.Min((int)(ms * graphH / 40.0), graphH); // clamp at 40ms
            var barColor = ms > 18.0 ? Color.Red : (ms > 12.0 ? Color.Yellow : Color.Lime);
            spriteBatch.Draw(pixel, new Rectangle(graphX + i, graphY + graphH - barH, 1, barH), barColor * 0.8f);
        }

        y += graphH + 6;
    }
}
