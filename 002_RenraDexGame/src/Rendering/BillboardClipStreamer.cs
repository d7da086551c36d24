/*
 * Streams NPC billboard atlases: asking for a clip by path starts a background read that parses
 * the header and payload off the main thread, and the main thread later turns that payload into a
 * texture in PumpMainThreadUploads. Each clip moves from Unloaded to Loading to AwaitingUpload to
 * Resident, or to Failed, and eviction puts it back to Unloaded so a later request reloads it.
 * Eviction frees the least recently touched unpinned clips until resident bytes fit the budget. A
 * generation counter bumped by EvictAll and Dispose makes loads started before the bump drop their
 * results. BeginFrame must run once per frame before Pin and texture requests, because it advances
 * the access clock and clears the pin set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RenraDex.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Owns the .npctex atlases for in-world shared-renderer NPC
/// billboards.
///
/// Threading model:
///   * IO thread (Task.Run): OpenRead -> Load -> publishes a parsed
///     payload byte[] + header onto the ClipHandle.
///   * MAIN thread: during update/draw, drains published payloads
///     (<=1/frame by default) creating the GPU Texture2D via SetData,
///     then evicts least recently used unpinned clips over the VRAM budget.
/// </summary>
public sealed class BillboardClipStreamer : IDisposable
{
    public sealed class ClipHandle
    {
        public string Path { get; }
        public ClipState State;
        public Texture2D Atlas;
        public ushort FrameW, FrameH, FrameCount, Cols;
        public float FrameDelay;
        public byte BBoxTop, BBoxBottom, BBoxCenterX;
        /// <summary>
        /// Counted as the raw payload length, not derived from the atlas size, and reset to zero
        /// when the clip is evicted.
        /// </summary>
        internal long VramBytes;
        /// <summary>
        /// Value of the frame counter at the last Touch; eviction sorts on it, oldest first.
        /// </summary>
        internal long LastAccessFrame;
        /// <summary>
        /// Set by the load task and cleared on the main thread once the upload succeeds or fails.
        /// </summary>
        internal byte[] PendingPayload;
        internal ushort PendingAtlasW, PendingAtlasH;

        internal ClipHandle(string path) { Path = path; }
    }

    public enum ClipState { Unloaded, Loading, AwaitingUpload, Resident, Failed }

    private readonly GraphicsDevice _graphicsDevice;

    /// <summary>
    /// Only checked after an upload, so lowering the budget through the setter does not evict
    /// anything until the next upload.
    /// </summary>
    private long _vramBudgetBytes;
    private long _residentVramBytes;

    /// <summary>
    /// Keyed by the path string exactly as given; two spellings of one file get two separate
    /// handles.
    /// </summary>
    private readonly Dictionary<string, ClipHandle> _clips = new();
    /// <summary>
    /// Pins last only until the next BeginFrame, so callers must pin again every frame.
    /// </summary>
    private readonly HashSet<string> _pinned = new();
    
    /// <summary>
    /// Counts clips from the start of a load until their upload finishes or fails; the load task
    /// changes it too, hence the Interlocked calls.
    /// </summary>
    private int _pendingLoadCount;
    private long _frameCounter;

    private int _generation;

    public BillboardClipStreamer(GraphicsDevice gd, long vramBudgetBytes)
    {
        if (vramBudgetBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(vramBudgetBytes), vramBudgetBytes, "VRAM budget must be positive.");
        _graphicsDevice = gd ?? throw new ArgumentNullException(nameof(gd));
        _vramBudgetBytes = vramBudgetBytes;
    }

    public long VramBudgetBytes
    {
        get => _vramBudgetBytes;
        set
        {
            if (value <= 0)
                throw new ArgumentOutOfRangeException(nameof(value), value, "VRAM budget must be positive.");
            _vramBudgetBytes = value;
        }
    }

    public long CurrentBytes => _residentVramBytes;
    public int PendingLoadCount => _pendingLoadCount;

    public void BeginFrame()
    {
        _frameCounter++;
        _pinned.Clear();
    }

    public ClipHandle GetOrCreate(string npctexPath)
    {
        if (!_clips.TryGetValue(npctexPath, out var clip))
        {
            clip = new ClipHandle(npctexPath);
            _clips[npctexPath] = clip;
        }
        return clip;
    }

    public bool TryGetHandle(string npctexPath, out ClipHandle clip) => _clips.TryGetValue(npctexPath, out clip);

    /// <summary>
    /// Only an Unloaded clip starts a load, so a Failed clip stays failed until EvictAll or Dispose
    /// clears the table.
    /// </summary>
    public void EnsureLoading(string npctexPath)
    {
        var clip = GetOrCreate(npctexPath);
        if (clip.State != ClipState.Unloaded)
            return;

        clip.State = ClipState.Loading;
        Interlocked.Increment(ref _pendingLoadCount);
        // Captured so the task can tell whether EvictAll or Dispose ran while it was reading.
        var capturedGen = _generation;

        _ = Task.Run(() => LoadClipAsync(clip, npctexPath, capturedGen));
    }

    private void LoadClipAsync(ClipHandle clip, string path, int generation)
    {
        try
        {
            using var fs = RenraDex.Core.Content.ContentFile.OpenRead(path)
                           ?? throw new FileNotFoundException("Missing .npctex clip.", path);
            var (hdr, payload) = NpctexReader.Load(fs);

            // Checked after the slow read and before any handle field is written, so a cleared
            // streamer never receives stale data.
            if (Volatile.Read(ref _generation) != generation)
            {
                DecrementPending();
                return;
            }

            clip.FrameW = hdr.FrameW;
            clip.FrameH = hdr.FrameH;
            clip.FrameCount = hdr.FrameCount;
            clip.Cols = hdr.Cols;
            clip.FrameDelay = hdr.FrameDelay;
            clip.BBoxTop = hdr.BBoxTop;
            clip.BBoxBottom = hdr.BBoxBottom;
            clip.BBoxCenterX = hdr.BBoxCenterX;
            clip.PendingPayload = payload;
            // For example, Cols 4 and FrameW 64 give a width of 256, and Rows 3 and FrameH 96 give
            // a height of 288; the ushort casts wrap above 65535.
            clip.PendingAtlasW = (ushort)(hdr.Cols * hdr.FrameW);
            clip.PendingAtlasH = (ushort)(hdr.Rows * hdr.FrameH);
            clip.State = ClipState.AwaitingUpload;
        }
        catch (Exception ex)
        {
            LogFile.Write($"[BillboardClipStreamer] Load failed {path}: {ex.Message}");
            if (Volatile.Read(ref _generation) == generation)
                clip.State = ClipState.Failed;
            DecrementPending();
        }
    }

    /// <summary>
    /// Stops at zero instead of going negative; EvictAll and Dispose reset the count to zero while
    /// older loads may still call this.
    /// </summary>
    private void DecrementPending()
    {
        while (true)
        {
            var observed = Volatile.Read(ref _pendingLoadCount);
            if (observed <= 0) return;
            if (Interlocked.CompareExchange(ref _pendingLoadCount,
                    observed - 1, observed) == observed) return;
        }
    }

    /// <summary>
    /// Returns null until the clip is Resident, starting a load on the first request; Rows is
    /// rebuilt from the atlas height instead of being stored.
    /// </summary>
    public Texture2D TryGetClipTexture(string npctexPath, out NpctexReader.Header header)
    {
        header = default;
        var clip = GetOrCreate(npctexPath);
        if (clip.State == ClipState.Unloaded)
            EnsureLoading(npctexPath);

        if (clip.State != ClipState.Resident || clip.Atlas is null)
            return null;

        header.FrameW = clip.FrameW;
        header.FrameH = clip.FrameH;
        header.FrameCount = clip.FrameCount;
        header.Cols = clip.Cols;
        // For example, an atlas height of 288 and FrameH 96 give 3 rows; a FrameH of zero yields 0
        // instead of dividing.
        header.Rows = clip.FrameH != 0 ? (ushort)(clip.Atlas.Height / clip.FrameH) : (ushort)0;
        header.FrameDelay = clip.FrameDelay;
        header.BBoxTop = clip.BBoxTop;
        header.BBoxBottom = clip.BBoxBottom;
        header.BBoxCenterX = clip.BBoxCenterX;
        
        Touch(clip);
        return clip.Atlas;
    }

    public void Touch(ClipHandle clip)
    {
        if (clip != null)
            clip.LastAccessFrame = _frameCounter;
    }

    public void Pin(string npctexPath) => _pinned.Add(npctexPath);

    /// <summary>
    /// Frames run row by row; with Cols 4 and 64x96 frames, frame 6 is column 2, row 1, at (128,
    /// 96). Cols must be nonzero.
    /// </summary>
    public static Rectangle FrameSourceRect(in NpctexReader.Header header, int frameIndex)
    {
        int col = frameIndex % header.Cols;
        int row = frameIndex / header.Cols;
        return new Rectangle(col * header.FrameW, row * header.FrameH, header.FrameW, header.FrameH);
    }

    /// <summary>
    /// Stops early when no clip is waiting; a failed upload still counts toward maxPerFrame.
    /// </summary>
    public void PumpMainThreadUploads(int maxPerFrame = 1)
    {
        for (int i = 0; i < maxPerFrame; i++)
        {
            if (!TryUploadOne())
                break;
        }
    }

    private bool TryUploadOne()
    {
        ClipHandle upload = null;
        // Takes the first waiting clip in dictionary enumeration order, not the oldest request.
        foreach (var (_, clip) in _clips)
        {
            if (clip.State == ClipState.AwaitingUpload && clip.PendingPayload != null)
            {
                upload = clip;
                break;
            }
        }
        if (upload == null) return false;

        Texture2D tex;
        try
        {
            tex = new Texture2D(_graphicsDevice, upload.PendingAtlasW, upload.PendingAtlasH,
                                false, 
                                SurfaceFormat.Dxt5); 
            
            tex.SetData(upload.PendingPayload);
        }
        catch (Exception ex)
        {
            LogFile.Write($"[BillboardClipStreamer] UPLOAD FAILED {Path.GetFileName(upload.Path)} " +
                $"({upload.PendingAtlasW}x{upload.PendingAtlasH}, {upload.PendingPayload?.Length ?? 0} bytes, " +
                $"residentMB={_residentVramBytes / (1024 * 1024)}): {ex.GetType().Name}: {ex.Message}");
            upload.PendingPayload = null;
            upload.State = ClipState.Failed;
            DecrementPending();
            // Returning true lets PumpMainThreadUploads go on to the next waiting clip.
            return true;
        }

        upload.Atlas = tex;
        upload.VramBytes = upload.PendingPayload.Length;
        upload.PendingPayload = null;
        upload.State = ClipState.Resident;
        Touch(upload);
        _residentVramBytes += upload.VramBytes;
        
        DecrementPending();
        LogFile.Write($"[BillboardClipStreamer] uploaded {Path.GetFileName(upload.Path)} " +
                      $"({upload.PendingAtlasW}x{upload.PendingAtlasH}) residentMB={_residentVramBytes / (1024 * 1024)}");
        // Eviction only runs here, right after a successful upload; the clip just uploaded was
        // touched, so it sorts last among candidates.
        MaybeEvict();
        return true;
    }

    private void MaybeEvict()
    {
        if (_residentVramBytes <= _vramBudgetBytes) return;

        var candidates = new List<ClipHandle>(_clips.Count);
        foreach (var (_, clip) in _clips)
        {
            if (clip.State == ClipState.Resident && !_pinned.Contains(clip.Path))
                candidates.Add(clip);
        }

        // Oldest LastAccessFrame first, so clips not drawn for the longest time go first.
        candidates.Sort((a, b) => a.LastAccessFrame.CompareTo(b.LastAccessFrame));

        foreach (var victim in candidates)
        {
            if (_residentVramBytes <= _vramBudgetBytes)
                break;
            victim.Atlas?.Dispose();
            victim.Atlas = null;
            _residentVramBytes -= victim.VramBytes;
            victim.VramBytes = 0;
            // Back to Unloaded, so the next TryGetClipTexture starts a fresh load.
            victim.State = ClipState.Unloaded;
        }
    }

    public void EvictAll()
    {
        // Bumped before clearing, so loads already in flight see a new generation and discard
        // their results.
        Interlocked.Increment(ref _generation);

        foreach (var (_, clip) in _clips)
            clip.Atlas?.Dispose();

        _clips.Clear();
        _pinned.Clear();
        _residentVramBytes = 0;
        _pendingLoadCount = 0;
    }

    public void Dispose()
    {
        Interlocked.Increment(ref _generation);

        foreach (var (_, clip) in _clips)
            clip.Atlas?.Dispose();

        _clips.Clear();
        _pinned.Clear();
        _residentVramBytes = 0;
        _pendingLoadCount = 0;
    }
}
