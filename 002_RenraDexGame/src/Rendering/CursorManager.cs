using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using RenraDex.Core;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Manages Windows hardware cursors for legacy gameplay cursor styles.
/// Loads .ani and .cur Win32 cursor data and exposes it through MouseCursor.
/// </summary>
public class CursorManager : IDisposable
{
    /// <summary>
    /// Only used to read the viewport size for the in-window test; the window handle passed to the
    /// constructor is not kept.
    /// </summary>
    private readonly GraphicsDevice _graphicsDevice;
    
    // Current cursor state
    private CursorType _currentCursor = CursorType.Normal;
    private readonly Dictionary<CursorType, CursorFrameSet> _cursors = new();
    /// <summary>
    /// Set by every constructor call, so the last manager built wins; Instance is null before any
    /// is built or after this one is disposed.
    /// </summary>
    private static CursorManager? _instance;
    /// <summary>
    /// Starts true so the first Update pushes a cursor to the OS even when the first frame index
    /// matches nothing applied yet.
    /// </summary>
    private bool _cursorDirty = true; // Force apply on first frame
    
    // Cursor subpath relative to content root.
    private const string CursorRelativePath = "cursor";
    
    /// <summary>
    /// Returns true if the mouse cursor is currently within the game window bounds.
    /// </summary>
    public bool IsMouseInWindow()
    {
        var mouseState = Microsoft.Xna.Framework.Input.Mouse.GetState();
        var viewport = _graphicsDevice.Viewport;
        return mouseState.X >= 0 && mouseState.X < viewport.Width &&
               mouseState.Y >= 0 && mouseState.Y < viewport.Height;
    }
    
    /// <summary>
    /// Gets the CursorManager singleton instance.
    /// </summary>
    public static CursorManager Instance => _instance!;
    
    /// <summary>
    /// Gets or sets whether the cursor is visible.
    /// </summary>
    public bool IsVisible { get; set; } = true;
    
    /// <summary>
    /// Gets or sets the cursor scale factor.
    /// </summary>
    public float Scale { get; set; } = 1.0f;
    
    /// <summary>
    /// Gets the current cursor type.
    /// </summary>
    public CursorType CurrentCursor
    {
        get => _currentCursor;
        set
        {
            // Assigning the same type again keeps the animation running, so calling this every
            // frame does not restart the animation.
            if (_currentCursor != value)
            {
                _currentCursor = value;
                // Reset animation when switching cursors
                if (_cursors.TryGetValue(value, out var frameSet))
                {
                    frameSet.Reset();
                }
                // Set even when the new type was never loaded, so Update still reapplies the
                // Normal fallback cursor.
                _cursorDirty = true; // Force cursor refresh on next frame
            }
        }
    }
    
    /// <summary>
    /// Creates a new CursorManager instance.
    /// </summary>
    public CursorManager(GraphicsDevice graphicsDevice, IntPtr windowHandle)
    {
        _graphicsDevice = graphicsDevice;
        _instance = this;
    }

    /// <summary>
    /// Loads cursor textures from the content directory.
    /// </summary>
    public void LoadCursors()
    {
        LogFile.Write("[Cursor] Loading hardware cursors via MouseCursor API");

        var loader = new AniCursorLoader(_graphicsDevice);

        LoadCursor(loader, CursorType.Normal,   "Normal.ani");
        LoadCursor(loader, CursorType.Pickup,   "pickup.ani");
        LoadCursor(loader, CursorType.Butcher,  "pk.ani");
        LoadCursor(loader, CursorType.Npc,      "Npc.ani");
        LoadCursor(loader, CursorType.Trade,    "trade.ani");
        LoadCursor(loader, CursorType.Attack,   "Hostility.ani");
        LoadCursor(loader, CursorType.Magnifier,"Descyr.cur");

        LogFile.Write($"[Cursor] Loaded {_cursors.Count} hardware cursors");
    }
    
    /// <summary>
    /// Loads a cursor from an .ani or .cur file.
    /// </summary>
    private void LoadCursor(AniCursorLoader loader, CursorType type, string filename)
    {
        string candidatePath = $"{CursorRelativePath}/{filename}";

        // A missing file leaves that type out of the dictionary; Update then falls back to Normal
        // for it.
        if (!RenraDex.Game.Content.GameContentManager.FileExists(candidatePath))
        {
            LogFile.Write($"[Cursor] Cursor file not found: {filename}");
            return;
        }

        AniCursorLoader.AnimatedCursor? animated = null;

        if (filename.EndsWith(".ani", StringComparison.OrdinalIgnoreCase))
            animated = loader.Load(candidatePath);
        else if (filename.EndsWith(".cur", StringComparison.OrdinalIgnoreCase))
            animated = loader.LoadCur(candidatePath);

        // Unknown extensions and failed or empty decodes are skipped the same way as missing
        // files.
        if (animated == null || animated.Frames.Length == 0)
            return;

        // Convert decoded frames to hardware cursors.
        var mouseCursors = new MouseCursor[animated.Frames.Length];

        for (int i = 0; i < animated.Frames.Length; i++)
        {
            var frame = animated.Frames[i];

            // Each decoded frame becomes its own OS cursor, so switching frames is a SetCursor
            // call rather than a redraw.
            mouseCursors[i] = MouseCursor.FromTexture2D(
                frame.Texture,
                frame.HotspotX,
                frame.HotspotY);
        }

        // Build per-Sequence-entry durations for correct ANI animation timing.
        var seqDurations = new float[animated.Sequence.Length];

        for (int i = 0; i < animated.Sequence.Length; i++)
        {
            int fi = animated.Sequence[i];
            // Sequence entries pointing outside the frame array still take 0.1 s, so the loop
            // timing matches the file's step count.
            seqDurations[i] = (fi >= 0 && fi < animated.Frames.Length)
                ? animated.Frames[fi].Duration
                : 0.1f;
        }

        _cursors[type] = new CursorFrameSet
        {
            Frames        = mouseCursors,
            Sequence      = animated.Sequence,
            Durations     = seqDurations,
            TotalDuration = animated.TotalDuration,
        };

        LogFile.Write($"[Cursor] Loaded {type}: {filename} ({animated.Frames.Length} frames, hardware)");

        // Safe to release the decoded data here because the MouseCursor objects already hold their
        // own copies of the frame images.
        animated.Dispose();
    }
    
    /// <summary>
    /// Updates cursor animation. Call this each frame.
    /// </summary>
    public void Update(float deltaTime)
    {
        // Get current cursor frame set
        if (!_cursors.TryGetValue(_currentCursor, out var frameSet))
        {
            // Fallback to Normal cursor
            if (!_cursors.TryGetValue(CursorType.Normal, out frameSet))
                return;
        }

        // The time is still advanced when the dirty flag alone causes the refresh, so the
        // animation keeps its phase.
        var newCursor = frameSet.GetCurrentFrame(deltaTime, out bool changed);

        // Only call SetCursor when the cursor actually changed or needs refresh
        if (changed || _cursorDirty)
        {
            Microsoft.Xna.Framework.Input.Mouse.SetCursor(newCursor);
            _cursorDirty = false;
        }
    }
    
    /// <summary>
    /// Draws the cursor at the current mouse position.
    /// </summary>
    public void Draw(float deltaTime)
    {
        // Hardware cursor rendering is handled by the OS. No SpriteBatch action needed.
    }
    
    /// <summary>
    /// Sets the cursor type for the current frame.
    /// </summary>
    public void SetCursorThisFrame(CursorType type)
    {
        CurrentCursor = type;
    }
    
    /// <summary>
    /// Resets cursor to normal.
    /// </summary>
    public void ResetToNormal()
    {
        CurrentCursor = CursorType.Normal;
    }
    
    /// <summary>
    /// Gets info about loaded cursors.
    /// </summary>
    public string GetCursorInfo(CursorType type)
    {
        if (_cursors.TryGetValue(type, out var frameSet))
            return $"{type}: {frameSet.Frames.Length} frames, {frameSet.TotalDuration:F2}s (hardware)";
        return $"{type}: not loaded";
    }
    
    /// <summary>
    /// Disposes the loaded cursors.
    /// </summary>
    public void Dispose()
    {
        foreach (var frameSet in _cursors.Values)
            frameSet.Dispose();

        _cursors.Clear();

        // Only clears the singleton if it still points here, so disposing a replaced manager
        // leaves the newer one reachable.
        if (_instance == this)
            _instance = null;
    }

    // ── Hardware cursor frame set ─────────────────────────────────────────────
    
    private class CursorFrameSet : IDisposable
    {
        public MouseCursor[] Frames = Array.Empty<MouseCursor>();
        public int[] Sequence = Array.Empty<int>();
        /// <summary>Per-Sequence-entry durations (seconds).</summary>
        public float[] Durations = Array.Empty<float>();
        public float TotalDuration;
        public float CurrentTime;
        public int LastAppliedIndex = -1;

        public MouseCursor GetCurrentFrame(float deltaTime, out bool changed)
        {
            changed = false;
            if (Frames.Length == 0)
                return MouseCursor.Arrow;
            
            // Single-frame cursors skip timing, so a .cur with zero TotalDuration never reaches
            // the modulo.
            if (Frames.Length == 1)
            {
                changed = (LastAppliedIndex != 0);
                LastAppliedIndex = 0;
                return Frames[0];
            }

            CurrentTime += deltaTime;
            // Wraps rather than resets, keeping the overshoot: with TotalDuration 0.5 and
            // CurrentTime 0.62, play resumes at 0.12.
            if (CurrentTime >= TotalDuration && TotalDuration > 0f)
                CurrentTime %= TotalDuration;

            float elapsed  = 0f;
            int   bestFrameIndex = 0;

            for (int i = 0; i < Sequence.Length; i++)
            {
                float seqDuration = Durations[i];
                if (CurrentTime < elapsed + seqDuration)
                {
                    int fi = Sequence[i];
                    bestFrameIndex = (fi >= 0 && fi < Frames.Length) ? fi : 0;
                    break;
                }
                
                elapsed += seqDuration;
                // If time runs past every entry, for example when Durations sum to less than
                // TotalDuration, the last valid sequence frame is held.
                bestFrameIndex = (Sequence[i] >= 0 && Sequence[i] < Frames.Length)
                    ? Sequence[i]
                    : 0;
            }

            // Reset sets LastAppliedIndex to -1, so the first frame after a switch always reports
            // changed.
            changed = (bestFrameIndex != LastAppliedIndex);
            LastAppliedIndex = bestFrameIndex;

            return Frames[bestFrameIndex];
        }

        /// <summary>Resets animation to the beginning (used when cursor type changes).</summary>
        public void Reset()
        {
            CurrentTime = 0f;
            LastAppliedIndex = -1;
        }

        public void Dispose()
        {
            foreach (var mc in Frames)
                mc?.Dispose();
            Frames = Array.Empty<MouseCursor>();
        }
    }
}
