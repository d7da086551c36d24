/*
 * Decodes optional HUD images on a thread-pool worker and hands them to a consumer one at a time
 * through a single-item channel. The field initializers snapshot the content provider and root
 * before the constructor starts the worker. The worker probes for the HP bar folder, streams its
 * slots, writes a sentinel at HpEndSlot, then streams the twelve menu images. Each write first
 * takes a one-count semaphore, so the consumer must call TryTake and then Acknowledge for every
 * asset before the next one is produced. A static semaphore serializes provider access across all
 * instances.
 */
using RenraDex.Game.UI;
using RenraDex.Game.Content;
using RenraDex.Core;
using System.Threading.Channels;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace RenraDex.Game.UI;

/// <summary>
/// Owns the bounded worker decode path for optional HUD art. The worker never
/// creates or mutates a graphics resource and never publishes a stale provider.
/// </summary>
internal sealed class HudTexturePreparation : IDisposable
{
    /// <summary>
    /// Index of the completion sentinel, equal to the number of HP bar slots (0 to 193): two fixed
    /// images plus bar000 to bar191. Menu images follow at 195 to 206.
    /// </summary>
    internal const int HpEndSlot = 194;
    internal const int MaxEncodedBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Caps width times height. A 4096x4096 image is exactly 16,777,216 pixels and passes, while
    /// 8192x8192 passes MaxDimension but fails here.
    /// </summary>
    internal const int MaxPixels = 16 * 1024 * 1024;
    internal const int MaxDimension = 8192;
    /// <summary>
    /// Static, so it serializes provider reads across every instance, not just this worker.
    /// </summary>
    private static readonly SemaphoreSlim SharedReader = new(1, 1);

    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Production handshake with a count of 1. The worker takes it before each write, and
    /// Acknowledge returns it. Because the maximum is 1, an Acknowledge without a matching taken
    /// asset throws SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _slot = new(1, 1);
    private readonly Channel<Asset> _ready = Channel.CreateBounded<Asset>(new BoundedChannelOptions(capacity: 1)
    {
        SingleReader = true,
        SingleWriter = true
    });
    /// <summary>
    /// Captured by field initializers, which run before the constructor body starts the worker, so
    /// the worker compares against the provider that existed at creation.
    /// </summary>
    private readonly object? _provider = GameContentManager.Provider;
    private readonly string? _providerRoot = GameContentManager.ContentRoot;

    internal Task Completion { get; }
    /// <summary>
    /// Provider identity is compared by reference; the root is compared case-insensitively.
    /// </summary>
    internal bool IsCurrent => ReferenceEquals(_provider, GameContentManager.Provider)
                               && string.Equals(_providerRoot, GameContentManager.ContentRoot,
                                   StringComparison.OrdinalIgnoreCase);

    internal HudTexturePreparation(string contentPath, Func<string, byte[]?>? read = null,
        Func<bool>? hasHpBar = null)
    {
        read ??= Read;
        hasHpBar ??= HasHpBar;
        Completion = Task.Run(() => Prepare(contentPath, read, hasHpBar, _cancellation.Token));
        // Reads the exception of a faulted worker so it does not surface as an unobserved task
        // exception.
        Completion.ContinueWith(t => { _ = t.Exception; },
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Non-blocking. It returns false both while the worker is still decoding and after the channel
    /// completes.
    /// </summary>
    internal bool TryTake(out Asset asset) => _ready.Reader.TryRead(out asset!);
    internal void Acknowledge() => _slot.Release();

    private async Task Prepare(string contentPath, Func<string, byte[]?> read,
        Func<bool> hasHpBar, CancellationToken token)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            // Provider selection, whole-file reads, and optional PKG decodes
            // mutate one shared Stream/BinaryReader-backed cursor beneath each
            // open package. CancellationToken cannot serialize that state.
            await SharedReader.WaitAsync(token).ConfigureAwait(false);
            // Only the existence probe runs under the shared lock; each decode takes the lock
            // again per file, so other instances can interleave between files.
            bool hasBar;
            try
            {
                EnsureCurrent();
                token.ThrowIfCancellationRequested();
                hasBar = hasHpBar();
            }
            finally { SharedReader.Release(); }
            if (hasBar)
            {
                for (int slot = 0; slot < HpEndSlot; slot++)
                {
                    // Slot 2 maps to bar000.png and slot 193 to bar191.png.
                    string file = slot == 0 ? "empty.png" : slot == 1 ? "bar_mask.png" : $"bar{slot - 2:D3}.png";
                    // A failed or missing file yields an empty asset rather than stopping the
                    // loop. A provider change surfaces as an OperationCanceledException and ends
                    // the worker.
                    await DecodeNextAsync(slot, $"Interface/HPBar/{file}", token);
                }
            }
            else LogFile.Write("[HPBarRenderer] HPBar directory not found: Interface/HPBar");

            // The legacy HPBar texture group is initialized before the 12 menu controls and
            // cannot be replaced by them. Publish the completion sentinel in that order.
            await _slot.WaitAsync(token).ConfigureAwait(false);
            // Waiting on _slot first means the consumer must acknowledge the last HP asset before
            // the sentinel appears. When no HP bar exists, nothing has been taken, so the wait
            // passes at once.
            await _ready.Writer.WriteAsync(new Asset(HpEndSlot, "HPBar complete", 0, 0, null), token).ConfigureAwait(false);
            for (int i = 0; i < MenuFiles.Length; i++)
            {
                // Menu paths are rooted under contentPath; Read converts them to provider-relative
                // form.
                await DecodeNextAsync(HpEndSlot + 1 + i, Path.Combine(contentPath, "Interface", MenuFiles[i]), token);
            }
        }
        finally { _ready.Writer.TryComplete(); }

        async Task DecodeNextAsync(int index, string path, CancellationToken ct)
        {
            // Blocks until the previous asset is acknowledged, which bounds
            // prepared-but-unconsumed data to one asset.
            await _slot.WaitAsync(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            await SharedReader.WaitAsync(ct).ConfigureAwait(false);
            Asset asset;
            try
            {
                try
                {
                    EnsureCurrent();
                    byte[]? bytes = read(path);
                    ct.ThrowIfCancellationRequested();
                    EnsureCurrent();
                    // The second check catches a provider swap that happened during the read,
                    // before decoding stale bytes.
                    asset = bytes == null ? new Asset(index, path, 0, 0, null) : Decode(index, path, bytes, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    LogFile.Write($"[BottomHud] Could not prepare '{path}': {ex.Message}");
                    // A Pixels value of null with zero size marks a slot that could not be
                    // prepared, so the consumer still sees every index in order.
                    asset = new Asset(index, path, 0, 0, null);
                }
            }
            finally { SharedReader.Release(); }
            // Written after releasing SharedReader, so a slow consumer does not hold up other
            // instances' reads.
            await _ready.Writer.WriteAsync(asset, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Checks size limits before allocating pixel memory, then returns RGBA bytes with
    /// premultiplied alpha.
    /// </summary>
    internal static Asset Decode(int slot, string name, byte[] bytes, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (bytes.Length > MaxEncodedBytes)
            throw new InvalidDataException("HUD image exceeds the encoded preparation limit.");
        // Identify reads only the stream header. Load later receives bytes
        // already owned by this immutable-file request.
        IImageInfo info = Image.Identify(bytes);
        if (info.Width <= 0 || info.Height <= 0 || info.Width > MaxDimension
            || info.Height > MaxDimension || (long)info.Width * info.Height > MaxPixels)
            throw new InvalidDataException("HUD image exceeds the decoded preparation limit.");
        using Image<Rgba32> image = Image.Load<Rgba32>(bytes);
        // Within MaxPixels, the byte count is at most 64 MiB, so the int multiplication cannot
        // overflow.
        byte[] pixels = new byte[image.Width * image.Height * 4];
        image.CopyPixelDataTo(pixels);
        for (int i = 0; i < pixels.Length; i += 4)
        {
            // With i stepping by 4, this checks cancellation every 16,384 pixels.
            if ((i & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            if (pixels[i + 3] != 255)
            {
                // The colour is multiplied by alpha and truncated. For example, (200,100,50) at
                // alpha 128 becomes (100,50,25).
                float alpha = pixels[i + 3] / 255f;
                pixels[i] = (byte)(pixels[i] * alpha);
                pixels[i + 1] = (byte)(pixels[i + 1] * alpha);
                pixels[i + 2] = (byte)(pixels[i + 2] * alpha);
            }
        }
        return new Asset(slot, name, image.Width, image.Height, pixels);
    }

    /// <summary>
    /// True if either the empty image or the first bar image is present.
    /// </summary>
    private bool HasHpBar() => WithProvider(() =>
        GameContentManager.FileExists("Interface/HPBar/empty.png")
        || GameContentManager.FileExists("Interface/HPBar/bar000.png"));

    /// <summary>
    /// Reads the whole file into memory under the provider-lifetime guard. Null means the file was
    /// found nowhere.
    /// </summary>
    private byte[]? Read(string path) => WithProvider(() =>
    {
        // BottomHud provider convention: GameContentManager.Provider.OpenRead rejects rooted paths.
        string providerPath = Path.IsPathRooted(path) ? GameContentManager.GetRelativePath(path) : path.Replace('\\', '/');
        // Removes the eight-character "Content/" prefix so the path is relative to the provider
        // root.
        if (providerPath.StartsWith("Content/", StringComparison.OrdinalIgnoreCase))
            providerPath = providerPath[8..];
        // PackageContentProvider decompresses packaged HUD images through
        // BinaryReader-backed GameItem streams. BottomHudRenderer and editor
        // preview must not place that provider call on the MonoGame UI thread.
        Stream? found = Path.IsPathRooted(providerPath) ? null
            : GameContentManager.HybridProvider.OpenReadBounded(providerPath, MaxEncodedBytes);
        using Stream? stream = found ?? OpenDirectBounded(path);
        if (stream == null) return null;
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        int bytesRead;
        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            _cancellation.Token.ThrowIfCancellationRequested();
            // Enforced during the copy as well, because a provider stream may not report its
            // length in advance.
            if (memory.Length + bytesRead > MaxEncodedBytes)
                throw new InvalidDataException("HUD image exceeds the encoded preparation limit.");
            memory.Write(buffer, 0, bytesRead);
        }
        return memory.ToArray();
    });

    /// <summary>
    /// A missing file or directory returns null, and an oversized file is disposed before the
    /// exception propagates. Other open errors propagate unchanged.
    /// </summary>
    private static Stream? OpenDirectBounded(string path)
    {
        FileStream stream;
        try { stream = File.OpenRead(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        try
        {
            if (stream.Length > MaxEncodedBytes)
                throw new InvalidDataException("HUD image exceeds the encoded preparation limit.");
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }

    /// <summary>
    /// Reports a provider swap as cancellation, so DecodeNextAsync does not log it as an ordinary
    /// file failure.
    /// </summary>
    private void EnsureCurrent()
    {
        if (!IsCurrent)
            throw new OperationCanceledException("HUD content provider changed during preparation.");
    }

    private T WithProvider<T>(Func<T> read)
    {
        EnsureCurrent();
        try
        {
            // The check is repeated inside the lifetime scope because the provider can change
            // between the outer check and entering the scope.
            return GameContentManager.ReadWithProviderLifetime(() =>
            {
                EnsureCurrent();
                return read();
            });
        }
        catch (InvalidOperationException) when (!IsCurrent)
        { throw new OperationCanceledException("HUD content provider closed during preparation."); }
    }

    /// <summary>
    /// Pixels is null for the sentinel and for slots that could not be prepared; Width and Height
    /// are then 0.
    /// </summary>
    internal sealed record Asset(int Slot, string Name, int Width, int Height, byte[]? Pixels);

    internal static readonly string[] MenuFiles =
    {
        "Menu.png", "MenuLeft.png", "MenuRight.png", "MenuLeftSideConnector.png",
        "MenuRightSideConnector.png", "MenuButton.png", "ButtonSmall.png", "chatInput.png",
        "chatTarget.png", "StaminaFull.png", "StaminaEmpty.png", "HotKey.png"
    };

    private bool _disposed;

    /// <summary>
    /// Idempotent. It cancels the worker but defers freeing resources until Completion ends, so the
    /// running worker never touches a disposed semaphore or token source.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cancellation.Cancel();
        Completion.ContinueWith(_ =>
        {
            // Drains any unconsumed asset so its pixel buffer is no longer held by the channel.
            while (_ready.Reader.TryRead(out var _)) { }
            _slot.Dispose();
            _cancellation.Dispose();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
}
