using System.Buffers;
using System.Collections.Concurrent;
using RenraDex.Core;
using RenraDex.Core.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace RenraDex.Game.UI;

/// <summary>
/// Plays a .fcseq image sequence file as video through a SpriteBatch.
/// Used for CAPTCHA backgrounds, intro sequences, and manual animation content.
///
/// FCSQ format: magic "FCSQ" + uint32 LE frame_count + uint32 LE fps×100 + uint32 LE width + uint32 LE height,
///              then uint32 LE frame sizes array, then WebP frame data (concatenated).
/// </summary>
public class SequencePlayer : IDisposable
{
    private static readonly byte[] Magic = "FCSQ"u8.ToArray();
    private const int HeaderSize = 4 + 4 + 4 + 4 + 4; // magic + frameCount + fps + width + height = 20

    private readonly GraphicsDevice _graphicsDevice;
    private Stream? _fileStream;
    private Thread? _decoderThread;
    private volatile bool _disposed;
    private volatile bool _stopping;

    private uint[]? _frameSizes;
    private long _dataStartOffset;
    private double _frameDurationMs;
    private double _elapsedMs;
    private int _framesDisplayed;

    // Decoder → main-thread pixel handoff.
    private readonly ConcurrentQueue<Color[]> _frameQueue = new();
    private readonly ConcurrentQueue<Color[]> _framePool = new();
    // Semaphores are cancel-safe (SetResult race in BlockingCollection with CancellationToken is not).
    private readonly SemaphoreSlim _queueSpace = new(MaxQueuedFrames); // permits = free queue slots
    private readonly SemaphoreSlim _framesAvailable = new(0);          // permits = queued frames
    private const int MaxQueuedFrames = 3;

    // Display
    private Texture2D? _displayTexture;
    private bool _hasFrame;
    private bool _uploadErrorLogged;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public double Fps { get; private set; }
    public int FrameCount { get; private set; }
    public bool IsPlaying { get; private set; }
    public bool IsFinished { get; private set; }
    public bool Loop { get; set; }

    public event Action? OnPlaybackComplete;

    public SequencePlayer(GraphicsDevice graphicsDevice)
    {
        _graphicsDevice = graphicsDevice;
    }

    /// <summary>
    /// Open a .fcseq file and prepare for playback.
    /// </summary>
    public bool Open(string filePath)
    {
        if (!ContentFile.Exists(filePath))
        {
            LogFile.Write($"[SequencePlayer] File not found: {filePath}");
            return false;
        }

        try
        {
            _fileStream = File.Exists(filePath)
                // Sequential-scan hint lets Windows prefetch readahead so the streaming
                // WebP decoder never stalls on disk seeks.
                ? new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                    bufferSize: 256 * 1024, FileOptions.SequentialScan)
                : ContentFile.OpenRead(filePath);
            if (_fileStream == null) { LogFile.Write($"[SequencePlayer] Failed to open stream: {filePath}"); return false; }

            // Read header
            byte[] header = new byte[HeaderSize];
            if (_fileStream.Read(header, 0, HeaderSize) != HeaderSize) { LogFile.Write("[SequencePlayer] Failed to read header"); return false; }
            if (header[0] != Magic[0] || header[1] != Magic[1] || header[2] != Magic[2] || header[3] != Magic[3])
            { LogFile.Write("[SequencePlayer] Invalid magic bytes"); return false; }

            FrameCount = (int)BitConverter.ToUInt32(header, 4);
            int fpsX100 = (int)BitConverter.ToUInt32(header, 8);
            Width = (int)BitConverter.ToUInt32(header, 12);
            Height = (int)BitConverter.ToUInt32(header, 16);
            // The fps is stored as hundredths. For example, 2997 gives 29.97 fps and a frame
            // duration of about 33.37 ms. A stored value of 0 makes the duration infinite, so no
            // frame ever becomes due.
            Fps = fpsX100 / 100.0;
            _frameDurationMs = 1000.0 / Fps;

            // Read frame size index
            _frameSizes = new uint[FrameCount];
            // The index holds one little-endian uint32 per frame, directly after the 20-byte
            // header. It is read in full before any frame data.
            byte[] indexBuf = new byte[FrameCount * 4];
            if (_fileStream.Read(indexBuf, 0, indexBuf.Length) != indexBuf.Length)
            { LogFile.Write("[SequencePlayer] Failed to read frame index"); return false; }

            for (int i = 0; i < FrameCount; i++)
                _frameSizes[i] = BitConverter.ToUInt32(indexBuf, i * 4);

            // Mark where frame data starts
            _dataStartOffset = _fileStream.Position;

            // Create display texture
            _displayTexture = new Texture2D(_graphicsDevice, Width, Height, false, SurfaceFormat.Color);

            // Pre-allocate a small pixel pool (queue depth + a couple in flight) — no per-frame allocation.
            int pixelCount = Width * Height;
            for (int i = 0; i < MaxQueuedFrames + 1; i++)
                _framePool.Enqueue(new Color[pixelCount]);

            LogFile.Write($"[SequencePlayer] Opened {filePath} ({Width}x{Height} @ {Fps}fps, {FrameCount} frames)");
            return true;
        }
        catch (Exception ex)
        {
            LogFile.Write($"[SequencePlayer] Failed to open: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Start playback.
    /// </summary>
    public void Play()
    {
        if (_decoderThread != null)
        {
            // Stop the previous decoder and reset the handoff state before starting again.
            _stopping = true;
            _decoderThread.Join();
            while (_frameQueue.TryDequeue(out var stale)) _framePool.Enqueue(stale);
            while (_framesAvailable.Wait(0)) { }
            while (_queueSpace.Wait(0)) { }
            _queueSpace.Release(MaxQueuedFrames);
        }
        _stopping = false;
        IsPlaying = true;
        IsFinished = false;
        _elapsedMs = 0;
        _framesDisplayed = 0;

        // Start decoder thread
        _decoderThread = new Thread(DecoderLoop) { IsBackground = true, Name = "SequenceDecoder" };
        _decoderThread.Start();
    }

    /// <summary>
    /// Call from GameWindow.Update().
    /// </summary>
    public void Update(GameTime gameTime)
    {
        if (!IsPlaying || IsFinished || _displayTexture == null) return;

        _elapsedMs += gameTime.ElapsedGameTime.TotalMilliseconds;

        // How many frames should be displayed by now
        int targetFrame = (int)(_elapsedMs / _frameDurationMs);

        // Drain from the queue
        while (_framesDisplayed < targetFrame)
        {
            // Each permit on _framesAvailable pairs with one enqueued frame, except the single
            // extra permit the decoder's finally releases at the end. That extra permit finds the
            // queue empty, so control falls to the end-of-stream checks below instead of waiting
            // for a frame that will never come.
            if (_framesAvailable.Wait(0)) // non-blocking — never stall the game loop on a decoder hiccup
            {
                if (_frameQueue.TryDequeue(out var pixels))
                {
                    try
                    {
                        _displayTexture.SetData(pixels);
                        _hasFrame = true;
                    }
                    catch (Exception ex)
                    {
                        // An unbound texture read crashes the D3D11 device — stop cleanly instead.
                        if (!_uploadErrorLogged)
                        {
                            LogFile.Error("[SequencePlayer] SetData failed — stopping playback: " + ex.Message);
                            _uploadErrorLogged = true;
                        }
                        // The buffer and its queue slot are handed back on failure too. Otherwise
                        // the decoder would wait forever for space that never frees.
                        _framePool.Enqueue(pixels);
                        _queueSpace.Release();
                        IsPlaying = false;
                        IsFinished = true;
                        break;
                    }
                    // Recycling the buffer and releasing a queue slot happen together. This keeps
                    // at most MaxQueuedFrames decoded frames waiting, so the pool of
                    // MaxQueuedFrames + 1 buffers only rarely runs dry.
                    _framePool.Enqueue(pixels); // recycle the buffer
                    _queueSpace.Release();
                    _framesDisplayed++;
                }
                continue;
            }

            // Nothing queued yet
            if (!_stopping && _framesDisplayed < FrameCount)
            {
                // The target frame can run ahead of the decoder. The missing frames are drained on
                // later updates, so playback catches up rather than skipping frames.
                break; // decoder is just behind
            }

            // This branch is reached only once the decoder has stopped or every frame has been
            // shown. While looping, the decoder restarts at frame 0 by itself, so only the clock
            // and the count are reset here.
            if (Loop && !_stopping)
            {
                _framesDisplayed = 0;
                _elapsedMs = 0;
                return;
            }

            IsFinished = true;
            IsPlaying = false;
            OnPlaybackComplete?.Invoke();
            return;
        }
    }

    /// <summary>
    /// Draw the current frame covering the whole viewport (CAPTCHA background style).
    /// </summary>
    public void DrawFullscreen(SpriteBatch spriteBatch, int screenWidth, int screenHeight, float alpha = 1f, bool cover = true)
    {
        if (!_hasFrame || _displayTexture == null) return;

        // cover=true crops the video (zoom-style); cover=false fits the whole frame
        // inside the viewport, leaving margins around it.
        float scaleX = (float)screenWidth / Width;
        float scaleY = (float)screenHeight / Height;
        // For example, a 640x360 video on an 800x800 screen gets a cover scale of 2.22, which
        // overflows the width and is cropped. It gets a fit scale of 1.25, which leaves top and
        // bottom margins.
        float scale = cover ? Math.Max(scaleX, scaleY) : Math.Min(scaleX, scaleY);

        int drawWidth = (int)(Width * scale);
        int drawHeight = (int)(Height * scale);
        // A negative offset here centres an oversized cover frame, so its overflow is cut evenly
        // on both sides.
        int x = (screenWidth - drawWidth) / 2;
        int y = (screenHeight - drawHeight) / 2;

        spriteBatch.Draw(_displayTexture, new Rectangle(x, y, drawWidth, drawHeight), Color.White * alpha);
    }

    private void DecoderLoop()
    {
        if (_fileStream == null || _frameSizes == null) return;

        int pixelCount = Width * Height;
        long dataOffset = _dataStartOffset;

        try
        {
            // Repeats while Loop is set — works for both one-shot and looping playback.
            // Frames are decoded with ImageSharp's WebP decoder.
            do
            {
                dataOffset = _dataStartOffset;
                // Every pass, including each loop restart, begins at the first frame. dataOffset
                // is then advanced by exactly one frame size per frame.
                _fileStream.Position = dataOffset;
                for (int i = 0; i < FrameCount && !(_stopping || _disposed); i++)
                {
                    // Timed wait so shutdown can never hang behind a full queue
                    if (!_queueSpace.Wait(100)) { i--; continue; }
                    if (_stopping || _disposed) break;

                    uint byteLen = _frameSizes[i];
                    // The rented array may be longer than byteLen. Only the first byteLen bytes
                    // are handed to the decoder.
                    byte[] compressed = ArrayPool<byte>.Shared.Rent((int)byteLen);
                    try
                    {
                        _fileStream.Position = dataOffset;
                        int read = 0;
                        while (read < byteLen)
                        {
                            int r = _fileStream.Read(compressed, read, (int)byteLen - read);
                            // A short read at end of stream stops the copy. The partial bytes are
                            // still passed to the decoder, which may then throw; any exception
                            // ends the decoder.
                            if (r == 0) break;
                            read += r;
                        }
                        dataOffset += byteLen;

                        // The pool can be empty while a buffer is still held by Update. In that
                        // case one extra buffer is allocated, and it later joins the pool when it
                        // is recycled.
                        if (!_framePool.TryDequeue(out var pixels))
                            pixels = new Color[pixelCount];

                        using Image<Rgba32> img = SixLabors.ImageSharp.Image.Load<Rgba32>(compressed.AsSpan(0, (int)byteLen));
                        img.ProcessPixelRows(accessor =>
                        {
                            for (int y = 0; y < accessor.Height; y++)
                            {
                                var row = accessor.GetRowSpan(y);
                                // The destination row stride is the header Width. This assumes
                                // each decoded frame has the same size as the header dimensions.
                                int dst = y * Width;
                                for (int x = 0; x < accessor.Width; x++)
                                {
                                    var p = row[x];
                                    // The ImageSharp Rgba32 channels are copied one by one into
                                    // the XNA Color layout that SetData expects.
                                    pixels[dst + x] = new Color(p.R, p.G, p.B, p.A);
                                }
                            }
                        });

                        _frameQueue.Enqueue(pixels);
                        _framesAvailable.Release();
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(compressed);
                    }
                }
            } while (Loop && !_stopping && !_disposed);
        }
        catch (Exception ex)
        {
            if (!_stopping && !_disposed) LogFile.Write($"[SequencePlayer] Decoder error: {ex.Message}");
        }
        finally
        {
            // _stopping is set even on a normal end of a one-shot play. Update uses it to tell
            // "decoder finished" apart from "decoder is behind".
            _stopping = true;
            _framesAvailable.Release(); // wake the drain loop so it sees the end
        }
    }

    /// <summary>
    /// Pack a directory of .webp frames into a .fcseq file.
    /// </summary>
    public static void PackFrames(string framesDirectory, string outputPath, int fpsX100, int width, int height)
    {
        string[] frameFiles = Directory.GetFiles(framesDirectory, "*.webp");
        // Frame order comes from a case-insensitive ordinal filename sort. Names need zero-padded
        // numbers so that, for example, 10 does not sort before 2.
        Array.Sort(frameFiles, StringComparer.OrdinalIgnoreCase);

        LogFile.Write($"[SequencePlayer.Pack] Packing {frameFiles.Length} frames from {framesDirectory}");

        using var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);

        // Write header
        output.Write(Magic);
        // BitConverter writes in host byte order. This matches the little-endian layout only on
        // little-endian machines.
        output.Write(BitConverter.GetBytes((uint)frameFiles.Length));
        output.Write(BitConverter.GetBytes((uint)fpsX100));
        output.Write(BitConverter.GetBytes((uint)width));
        output.Write(BitConverter.GetBytes((uint)height));

        // Read all frame data first (to compute sizes)
        byte[][] frameData = new byte[frameFiles.Length][];
        uint[] frameSizes = new uint[frameFiles.Length];
        // All frames are held in memory at once so their sizes can be written into the index
        // before the data itself.
        for (int i = 0; i < frameFiles.Length; i++)
        {
            frameData[i] = File.ReadAllBytes(frameFiles[i]);
            frameSizes[i] = (uint)frameData[i].Length;
        }

        // Write frame size index
        for (int i = 0; i < frameSizes.Length; i++)
            output.Write(BitConverter.GetBytes(frameSizes[i]));

        // Write frame data
        for (int i = 0; i < frameData.Length; i++)
            output.Write(frameData[i]);

        LogFile.Write($"[SequencePlayer.Pack] Written {outputPath} ({output.Length / 1024 / 1024}MB)");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stopping = true;
        // Nudge a decoder blocked in semaphore wait (timeout covers the rest)
        _queueSpace.Release();
        // The join is bounded. If the decoder does not finish within 3 s, the stream and
        // semaphores are disposed while it may still be running.
        _decoderThread?.Join(3000);
        _fileStream?.Dispose();
        _displayTexture?.Dispose();
        _queueSpace.Dispose();
        _framesAvailable.Dispose();
    }
}
