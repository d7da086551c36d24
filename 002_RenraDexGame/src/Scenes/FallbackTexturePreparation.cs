/*
 * Loads a fixed list of fallback textures on a background task and hands them one at a time to a
 * consumer that polls TryTake and calls Acknowledge after each asset. Prepare walks the slots in
 * order. For each slot it waits for credit, holds a process-wide reader lock, reads the file
 * directly or through the captured hybrid provider, decodes it to RGBA bytes, and writes the
 * result to a one-item channel. A missing file skips its slot without waiting on the consumer.
 * Cancellation or a change of the global provider or content root ends the loop, and the channel
 * is completed in every case.
 */
using RenraDex.Game.Content;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace RenraDex.Game.Scenes;

/// <summary>
/// Builds a bounded batch of the scene's requested fallback pixels outside the game thread.
/// Each slot is passed to the game thread exactly once, preserving id-to-slot assignment.
/// Pixel ownership transfers with the emitted asset; the producer never retains access after
/// emission or cancellation.
/// </summary>
internal sealed class FallbackTexturePreparation : IDisposable
{
    /// <summary>
    /// One byte cap of 16,777,216 bytes (16 MiB) is shared by the file length check, the streamed
    /// read and Decode.
    /// </summary>
    internal const int MaximumEncodedBytes = 16777216;
    /// <summary>
    /// The pixel cap is tighter than the dimension limit alone, so 8192 by 2048 passes but 8192 by
    /// 2049 is rejected.
    /// </summary>
    internal const int MaximumPixels = 16777216;
    internal const int MaximumDimension = 8192;
    /// <summary>
    /// Slots are indexes into this array: the three named files are slots 0 to 2, so slot 3 is
    /// smith000.png and slot 14 is smith011.png.
    /// </summary>
    internal static readonly string[] Paths = new[]
    {
        "assets/tiles/grass_01.png", "assets/tiles/grass_02.png", "assets/sprites/player_idle.png"
    }.Concat(Enumerable.Range(0, 12).Select(i => $"assets/tiles/smith/smith{i:D3}.png")).ToArray();

    /// <summary>
    /// Because it is static, only one preparation across all instances reads and decodes at a time.
    /// </summary>
    private static readonly SemaphoreSlim SharedReader = new(1, 1);

    private readonly string _contentRoot;
    private readonly HybridContentProvider _provider = GameContentManager.HybridProvider;
    private readonly string _providerRoot = GameContentManager.ContentRoot;
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// It starts at one, so Prepare emits one asset and then waits until Acknowledge hands the
    /// credit back.
    /// </summary>
    private readonly SemaphoreSlim _credit = new(1, 1);
    private readonly Channel<Asset> _ready = Channel.CreateBounded<Asset>(new BoundedChannelOptions(1)
    { SingleWriter = true, SingleReader = true });
    private bool _disposed;

    internal Task Completion { get; }
    /// <summary>
    /// True only while the global provider is the same object, and the root the same path ignoring
    /// case, as captured by the field initializers when this instance was built.
    /// </summary>
    internal bool IsCurrent => ReferenceEquals(_provider, GameContentManager.HybridProvider)
        && string.Equals(_providerRoot, GameContentManager.ContentRoot, System.StringComparison.OrdinalIgnoreCase);

    internal FallbackTexturePreparation(string contentRoot, Func<string, byte[]?>? read = null)
    {
        _contentRoot = Path.GetFullPath(contentRoot);
        read ??= Read;
        // Work starts at once, because the first credit wait succeeds without any consumer call.
        Completion = Task.Run(() => Prepare(read, _cancellation.Token));
        // Runs only for a faulted task and reads its exception, so the failure counts as observed.
        Completion.ContinueWith(t => _ = t.Exception, CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    internal bool TryTake(out Asset? asset) => _ready.Reader.TryRead(out asset);
    internal void Acknowledge() => _credit.Release();
    internal void Cancel() => _cancellation.Cancel();

    private async Task Prepare(Func<string, byte[]?> read, CancellationToken token)
    {
        try
        {
            for (int slot = 0; slot < Paths.Length; slot++)
            {
                // Cancellation ends this wait even if the consumer never acknowledges.
                await _credit.WaitAsync(token).ConfigureAwait(false);
                await SharedReader.WaitAsync(token).ConfigureAwait(false);
                Asset? asset;
                try
                {
                    token.ThrowIfCancellationRequested();
                    EnsureCurrent();
                    string absolutePath = Path.Combine(_contentRoot, Paths[slot]);
                    byte[]? bytes = read(absolutePath);
                    // These checks after the read and after the decode drop the work if a cancel
                    // or a provider change happened during it.
                    token.ThrowIfCancellationRequested();
                    EnsureCurrent();
                    asset = bytes is null ? null : Decode(slot, Paths[slot], bytes, token);
                    token.ThrowIfCancellationRequested();
                    EnsureCurrent();
                }
                finally
                {
                    SharedReader.Release();
                }
                // A missing file gives null here, so the credit is returned and the next slot
                // starts without a consumer round trip.
                if (asset is null)
                {
                    _credit.Release();
                    continue;
                }
                await _ready.Writer.WriteAsync(asset, token).ConfigureAwait(false);
            }
        }
        finally
        {
            // Runs on normal end, cancellation and failure alike, so the reader sees the end of
            // the items and the drain in Dispose is final.
            _ready.Writer.TryComplete();
        }
    }

    internal static Asset Decode(int slot, string path, byte[] bytes, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (bytes.Length > MaximumEncodedBytes)
            throw new InvalidDataException("Fallback texture exceeds the encoded preparation limit.");
        var information = Image.Identify(bytes);
        // Only the header is read here, and the product is taken in long, so a large width times
        // height cannot overflow before the full decode.
        if (information.Width <= 0 || information.Height <= 0 ||
            information.Width > MaximumDimension || information.Height > MaximumDimension ||
            (long)information.Width * information.Height > MaximumPixels)
            throw new InvalidDataException("Fallback texture exceeds the decoded preparation limit.");
        using var image = Image.Load<Rgba32>(bytes);
        // The buffer holds four RGBA bytes per pixel, so within the limits it holds at most
        // 67,108,864 bytes.
        var pixels = new byte[checked(image.Width * image.Height * 4)];
        image.CopyPixelDataTo(pixels);
        for (int i = 0; i < pixels.Length; i += 4)
        {
            // This checks cancellation every 65,536 bytes, which is every 16,384 pixels.
            if ((i & 0xffff) == 0)
                token.ThrowIfCancellationRequested();
            // The color of fully transparent pixels is zeroed, so any pixel with alpha 0 becomes
            // 0,0,0,0.
            if (pixels[i + 3] == 0)
                pixels[i] = pixels[i + 1] = pixels[i + 2] = 0;
        }
        token.ThrowIfCancellationRequested();
        return new Asset(slot, path, image.Width, image.Height, pixels);
    }

    private byte[]? Read(string path)
    {
        // Without a provider, the file is read directly with no provider-lifetime wrapper.
        if (_provider is null)
        {
            EnsureCurrent();
            return ReadBounded(path);
        }
        EnsureCurrent();
        try
        {
            return GameContentManager.ReadWithProviderLifetime(() =>
            {
                EnsureCurrent();
                return ReadBounded(path);
            });
        }
        catch (InvalidOperationException) when (!IsCurrent)
        {
            // An InvalidOperationException raised once the provider is no longer current is
            // reported as cancellation, matching EnsureCurrent.
            throw new OperationCanceledException("Fallback texture provider closed during preparation.");
        }
    }

    private byte[]? ReadBounded(string path)
    {
        // The direct file is tried first, and the provider only when that file or its directory is
        // missing.
        using var stream = OpenDirectBounded(path) ?? OpenCapturedProvider(path);
        if (stream is null)
            return null;
        using var buffer = new MemoryStream();
        byte[] chunk = new byte[81920];
        int read;
        while ((read = stream.Read(chunk, 0, chunk.Length)) != 0)
        {
            _cancellation.Token.ThrowIfCancellationRequested();
            // The check runs before writing, so the buffer never grows past the cap even when the
            // stream reports no length.
            if (buffer.Length + read > MaximumEncodedBytes)
                throw new InvalidDataException("Fallback texture exceeds the encoded preparation limit.");
            buffer.Write(chunk, 0, read);
        }
        _cancellation.Token.ThrowIfCancellationRequested();
        return buffer.ToArray();
    }

    private Stream? OpenCapturedProvider(string path)
    {
        if (_provider is null)
            return null;
        // A path outside the provider root comes back as "..", starts with "../", or is rooted
        // when it lies on another drive, and each of these returns null.
        string relative = Path.GetRelativePath(_providerRoot, path).Replace('\\', '/');
        if (relative == ".." || relative.StartsWith("../", System.StringComparison.Ordinal) ||
            Path.IsPathRooted(relative))
            return null;
        return _provider.OpenReadBounded(relative, MaximumEncodedBytes);
    }

    private static Stream? OpenDirectBounded(string path)
    {
        FileStream stream;
        // A missing file or directory gives null, while other open errors propagate.
        try { stream = File.OpenRead(path); } catch (FileNotFoundException) { return null; } catch (DirectoryNotFoundException) { return null; }
        try
        {
            if (stream.Length > MaximumEncodedBytes)
                throw new InvalidDataException("Fallback texture exceeds the encoded preparation limit.");
            return stream;
        }
        catch
        {
            // The stream is disposed if the length check throws, because the caller never receives
            // it.
            stream.Dispose();
            throw;
        }
    }

    private void EnsureCurrent()
    {
        if (!IsCurrent)
            throw new OperationCanceledException("Fallback texture provider changed during preparation.");
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _cancellation.Cancel();
        // Cleanup waits until the Prepare task has finished.
        Completion.ContinueWith(completed =>
        {
            // Only a task that has actually completed has no more writers, so draining here adds no
            // main-thread wait and cannot ad infinitum wait for a slow file or decoder.
            while (_ready.Reader.TryRead(out _)) { }
            _credit.Dispose();
            _cancellation.Dispose();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Slot indexes Paths, and Pixels holds Width times Height times four RGBA bytes that the
    /// receiver owns.
    /// </summary>
    internal sealed record Asset(int Slot, string Path, int Width, int Height, byte[] Pixels);
}
