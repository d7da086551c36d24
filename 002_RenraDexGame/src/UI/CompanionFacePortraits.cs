/*
 * Loads a fixed set of companion portrait PNGs on a background task, decodes and shrinks them into
 * CPU pixel arrays, and lets the render side turn them into textures. LoadAsync starts Prepare
 * once. Prepare publishes its finished dictionary into _pending under _loadLock. Update takes that
 * dictionary once and uploads it with the given GraphicsDevice. TryDraw draws only meshes whose
 * upload succeeded, and Dispose stops further publishing and releases the textures. Missing or
 * invalid files are logged and skipped, so some meshes may never get a texture.
 */
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Models.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace RenraDex.Game.UI;

/// <summary>
/// Character-specific companion portraits, independent of their appearance-based mesh.
/// </summary>
public sealed class CompanionFacePortraits : IDisposable
{
    private const int TextureSize = 128;

    private static readonly uint[] Meshes = { 50010, 50020, 50030, 50040 };

    private readonly Dictionary<uint, Texture2D> _textures = new();
    private readonly object _loadLock = new();
    private Dictionary<uint, PreparedPortrait>? _pending;
    private Task? _loadTask;
    private bool _disposed;

    public Task LoadAsync(string? contentRoot = null)
    {
        lock (_loadLock)
        {
            if (_disposed)
                return Task.CompletedTask;

            // The ??= inside the lock makes repeated calls return the same task, so preparation
            // runs at most once; after Dispose no work is started.
            return _loadTask ??= Task.Run(() =>
                Prepare(contentRoot ?? Path.Combine(AppContext.BaseDirectory, "Content")));
        }
    }

    private void Prepare(string contentRoot)
    {
        var prepared = new Dictionary<uint, PreparedPortrait>();

        foreach (uint mesh in Meshes)
        {
            // Disposal is checked before each file so a Dispose during loading ends the loop and
            // nothing is published.
            lock (_loadLock)
            {
                if (_disposed)
                    return;
            }

            try
            {
                string path = Path.Combine(contentRoot, "NpcFace", "Companions",
                    $"{mesh}.png");
                using var stream = ContentFile.OpenRead(path);

                if (stream is null)
                {
                    LogFile.Write($"[CompanionFacePortraits] Portrait {mesh} missing: {path}");
                    continue;
                }

                var info = Image.Identify(stream);
                // Identify reads only the header, so bad sizes are rejected before a full decode;
                // 256x256 passes, while 300x200 or 4096x4096 throws and is logged by the catch
                // below.
                if (info.Width != info.Height || info.Width is < 1 or > 2048)
                    throw new InvalidDataException(
                        "Companion portrait must be square and at most 2048 pixels wide.");

                // Identify advanced the stream, so it is rewound before the full load.
                stream.Position = 0;
                using var image = Image.Load<Rgba32>(stream);

                // This only shrinks: 512x512 becomes 128x128, but a 64x64 image keeps its size, so
                // textures may be smaller than TextureSize.
                if (image.Width > TextureSize)
                    image.Mutate(x => x.Resize(TextureSize, TextureSize));

                Color[] pixels = new Color[image.Width * image.Height];
                image.ProcessPixelRows(rows =>
                {
                    for (int y = 0; y < rows.Height; y++)
                    {
                        var row = rows.GetRowSpan(y);
                        for (int x = 0; x < row.Length; x++)
                        {
                            var pixel = row[x];
                            // The row-major index y * Width + x matches the order SetData expects,
                            // and FromNonPremultiplied converts straight alpha into the
                            // premultiplied form used for blending.
                            pixels[y * image.Width + x] =
                                Color.FromNonPremultiplied(pixel.R, pixel.G, pixel.B, pixel.A);
                        }
                    }
                });

                prepared.Add(mesh, new PreparedPortrait(image.Width, image.Height, pixels));
            }
            catch (Exception exception)
            {
                LogFile.Write($"[CompanionFacePortraits] Portrait {mesh} unavailable: " +
                              exception.Message);
            }
        }

        lock (_loadLock)
        {
            if (!_disposed)
                _pending = prepared;
        }
    }

    public void Update(GraphicsDevice graphicsDevice)
    {
        Dictionary<uint, PreparedPortrait>? prepared;

        lock (_loadLock)
        {
            if (_disposed || _pending is null)
                return;

            // Taking and clearing _pending under the lock hands each prepared batch to exactly one
            // Update call.
            prepared = _pending;
            _pending = null;
        }

        foreach (var (mesh, portrait) in prepared)
        {
            Texture2D? texture = null;
            try
            {
                texture = new Texture2D(
                    graphicsDevice, portrait.Width, portrait.Height);
                texture.SetData(portrait.Pixels);
                _textures.Add(mesh, texture);
            }
            catch (Exception exception)
            {
                // Disposes a texture that was created before SetData or Add threw, so a failed
                // mesh leaks no GPU memory.
                texture?.Dispose();
                LogFile.Write($"[CompanionFacePortraits] GPU upload {mesh} failed: " +
                              exception.Message);
            }
        }
    }

    public static bool HasDedicatedPortrait(Player player)
    {
        // These mesh numbers must match the Meshes array, or TryDraw will report no portrait even
        // when a texture exists.
        return player.IsCompanion && player.Mesh is 50010 or 50020 or 50030 or 50040;
    }

    public bool TryDraw(
        SpriteBatch spriteBatch,
        Player player,
        Vector2 position,
        float opacity,
        float renderScale)
    {
        if (_disposed || !HasDedicatedPortrait(player) ||
            !_textures.TryGetValue(player.Mesh, out var texture))
        {
            return false;
        }

        // Draws a square 28 * renderScale wide whatever the texture size; a scale of 1.5 gives 42
        // pixels.
        int size = (int)(28 * renderScale);
        spriteBatch.Draw(
            texture,
            new Rectangle((int)position.X, (int)position.Y, size, size),
            Color.White * opacity);
        return true;
    }

    public void Dispose()
    {
        lock (_loadLock)
        {
            if (_disposed)
                return;

            // _disposed is set under the lock before the textures are released, which stops
            // Prepare from publishing and Update from uploading afterwards.
            _disposed = true;
            _pending = null;
        }

        foreach (var texture in _textures.Values)
            texture.Dispose();
        _textures.Clear();
    }

    private sealed record PreparedPortrait(int Width, int Height, Color[] Pixels);
}
