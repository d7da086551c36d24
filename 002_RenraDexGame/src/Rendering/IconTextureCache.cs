/*
 * Keeps one icon texture provider bound to the current graphics device and publishes it through
 * IconTextureServices. Requests go to an IconDemandCache whose Prepare step reads candidate files
 * and decodes the first usable one. ProcessPendingUploads advances the cache's pending work. The
 * provider disposes itself with its device and then clears the shared references that still point
 * to it.
 */
using RenraDex.Core.Content;
using RenraDex.Core.Models.Icons;
using RenraDex.Game.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

public static class IconTextureCache
{
    private const long MaxIconBytes = 67108864L;

    private static Provider? _current;

    public static void Initialize(GraphicsDevice device)
    {
        // A repeat call with the same device keeps the existing provider and its resident
        // textures; a different device replaces it.
        if (ReferenceEquals(_current?.Device, device))
            return;
        _current?.Dispose();
        _current = new Provider(device);
        IconTextureServices.Provider = _current;
    }

    public static void ProcessPendingUploads()
    {
        // Does nothing until Initialize has created a provider.
        _current?.Cache.Pump(2, 2d);
    }

    public static int PendingCount => _current?.Cache.PendingCount ?? 0;
    public static int ResidentCount => _current?.Cache.ResidentCount ?? 0;

    private sealed class Provider : IIconTextureProvider, IDisposable
    {
        internal readonly GraphicsDevice Device;
        internal readonly IconDemandCache<PreparedTextureData, Texture2D> Cache;
        private readonly TextureLoader _loader;
        private bool _disposed;

        internal Provider(GraphicsDevice device)
        {
            Device = device;
            _loader = new TextureLoader(device);
            // The cache sizes prepared data by its byte length, counting null data as 0, and
            // releases textures through GraphicsResource.Dispose.
            Cache = new IconDemandCache<PreparedTextureData, Texture2D>(
                Prepare,
                _loader.FinalizeTexture,
                data => data.Data?.Length ?? 0,
                texture => ((GraphicsResource)texture).Dispose(),
                16,
                512,
                134217728L,
                null);
            // Ties the provider's lifetime to the device, so cached textures are released along
            // with it.
            device.Disposing += OnDeviceDisposing;
        }

        public object? GetOrRequest(IconTextureRequest request)
        {
            return Cache.GetOrRequest(request);
        }

        private PreparedTextureData? Prepare(IconTextureRequest request, CancellationToken token)
        {
            // Per-request memo so the existence probe given to ResolvePaths and the later load
            // read each file once. Missing files are stored as null too.
            var files = new Dictionary<string, byte[]?>(StringComparer.OrdinalIgnoreCase);
            byte[]? Load(string path)
            {
                token.ThrowIfCancellationRequested();
                if (!files.TryGetValue(path, out byte[]? data))
                    files[path] = data = ReadIcon(path);
                return data;
            }
            Func<string, bool> exists = path => Load(path) is not null;
            // Read errors other than a missing file, and cancellation, occur outside the try below
            // and propagate out of Prepare.
            foreach (string path in request.ResolvePaths(exists))
            {
                byte[]? data = Load(path);
                if (data is null)
                    continue;
                token.ThrowIfCancellationRequested();
                try
                {
                    // A null result or a decoding error moves on to the next candidate path. Null
                    // is returned when no candidate decodes.
                    PreparedTextureData? prepared = _loader.PrepareUiIcon(data, path, request.Rounded);
                    if (prepared is not null)
                        return prepared;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
                {
                    // Missing or malformed variants fall through to the next candidate path.
                }
            }
            return null;
        }

        private static byte[]? ReadIcon(string path)
        {
            if (GameContentManager.IsInitialized)
            {
                // Paths that map into the content root go through the content manager first. If
                // there is no mapping or no data, the disk is tried.
                if (ContentRelativePath(path, GameContentManager.ContentRoot) is { } relative && GameContentManager.ReadFileForBackground(relative, MaxIconBytes) is { } bytes)
                    return bytes;
            }
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    // Length is checked before allocating and again after copying, so a file that
                    // grows during the read is still rejected.
                    if (stream.Length > MaxIconBytes)
                        throw new InvalidDataException("Icon file exceeds the preparation limit.");
                    using (var output = new MemoryStream((int)stream.Length))
                    {
                        stream.CopyTo(output);
                        if (output.Length > MaxIconBytes)
                            throw new InvalidDataException("Icon file exceeds the preparation limit.");
                        return output.ToArray();
                    }
                }
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }

        private void OnDeviceDisposing(object? sender, EventArgs e)
        {
            Dispose();
        }

        public void Dispose()
        {
            // Disposal runs only once, since both the device event and Initialize can dispose the
            // same provider.
            if (_disposed)
                return;
            _disposed = true;
            Device.Disposing -= OnDeviceDisposing;
            Cache.Dispose();
            // Shared references are cleared only if they still point here, so a replacement
            // provider is left in place.
            if (ReferenceEquals(IconTextureServices.Provider, this))
                IconTextureServices.Provider = null;
            if (ReferenceEquals(_current, this))
                _current = null;
        }
    }

    internal static string? ContentRelativePath(string path, string root)
    {
        if (!Path.IsPathRooted(path))
        {
            // Relative paths are only converted to forward slashes and stripped of a leading
            // "Content/" segment.
            string relative = path.Replace('\\', '/');
            return relative.StartsWith("Content/", StringComparison.OrdinalIgnoreCase)
                ? relative["Content/".Length..] : relative;
        }
        // The trailing separator stops a sibling such as "/game/Content2" from matching root
        // "/game/Content". For example, "/game/Content/ui/a.png" gives "ui/a.png", and paths
        // outside the root give null.
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(path);
        return full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)
            ? full[fullRoot.Length..].Replace('\\', '/') : null;
    }
}
