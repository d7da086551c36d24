/*
 * Packs the player face portraits into one atlas texture in two stages. LoadAsync runs Prepare
 * once on the thread pool: it decodes each face image, shrinks it to 64x64, lays it into a pixel
 * array of 16 columns and records each face's slot. Update, called later on the graphics thread,
 * turns that array into the texture. Drawing works only after Update has uploaded it. _gate guards
 * the slot map, the pending pixels and the disposed flag that pass between the threads.
 */
using RenraDex.Core;
using RenraDex.Core.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace RenraDex.Game.UI;

/// <summary>
/// Player face portraits (faces 1-49 and 201-250, Content/NpcFace/Faces/{face}.png), decoded in
/// the background and packed into one atlas texture on the game thread.
/// </summary>
public sealed class PlayerFaceAtlas : IDisposable
{
    private const int Cell = 64;
    private const int Columns = 16;
    private readonly object _gate = new();
    private readonly Dictionary<int, int> _slots = new();
    private Color[]? _pending;
    private int _pendingRows;
    private Task? _loadTask;
    private Texture2D? _atlas;
    private bool _disposed;

    /// <summary>True once the atlas texture is on the GPU.</summary>
    public bool IsLoaded => _atlas != null;

    /// <summary>Starts decoding the face images once; later calls return the same task.</summary>
    public Task LoadAsync(string? contentRoot = null)
    {
        // Assigning under the lock means concurrent first calls share one task.
        lock (_gate)
            return _loadTask ??= Task.Run(() => Prepare(contentRoot ?? Path.Combine(AppContext.BaseDirectory, "Content")));
    }

    /// <summary>The face ids that exist in the game's face range.</summary>
    internal static IEnumerable<int> FaceIds => Enumerable.Range(1, 49).Concat(Enumerable.Range(201, 50));

    private void Prepare(string contentRoot)
    {
        var faces = new List<(int Face, Rgba32[] Pixels)>();
        foreach (int face in FaceIds)
        {
            string path = Path.Combine(contentRoot, "NpcFace", "Faces", $"{face}.png");
            // Missing files are skipped and failed decodes are logged, so only faces that loaded
            // get a slot and HasFace stays false for the rest.
            if (!ContentFile.Exists(path)) continue;
            try
            {
                using var stream = ContentFile.OpenRead(path);
                using var image = Image.Load<Rgba32>(stream);
                image.Mutate(x => x.Resize(Cell, Cell));
                var pixels = new Rgba32[Cell * Cell];
                image.CopyPixelDataTo(pixels);
                faces.Add((face, pixels));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                LogFile.Write($"[PlayerFaceAtlas] Face {face} unavailable: {ex.Message}");
            }
        }
        // Rows are rounded up and kept at 1 or more, so the texture is never zero-sized even with
        // no faces. With 99 faces, (99 + 15) / 16 gives 7 rows, a 1024x448 atlas.
        int rows = Math.Max(1, (faces.Count + Columns - 1) / Columns);
        var atlas = new Color[Columns * Cell * rows * Cell];
        var slots = new Dictionary<int, int>();
        for (int i = 0; i < faces.Count; i++)
        {
            slots[faces[i].Face] = i;
            // Slot i sits at column i % 16, row i / 16; slot 17 starts at pixel (64, 64).
            int ox = i % Columns * Cell, oy = i / Columns * Cell;
            for (int y = 0; y < Cell; y++)
                for (int x = 0; x < Cell; x++)
                {
                    var p = faces[i].Pixels[y * Cell + x];
                    // The decoded colours are converted to premultiplied alpha.
                    atlas[(oy + y) * Columns * Cell + ox + x] = Color.FromNonPremultiplied(p.R, p.G, p.B, p.A);
                }
        }
        LogFile.Write($"[PlayerFaceAtlas] Prepared {faces.Count} faces");
        lock (_gate)
        {
            // After Dispose the prepared data is dropped instead of published.
            if (_disposed) return;
            foreach (var (face, slot) in slots) _slots[face] = slot;
            _pending = atlas;
            _pendingRows = rows;
        }
    }

    /// <summary>Uploads the prepared atlas; call on the thread that owns the device.</summary>
    public void Update(GraphicsDevice graphicsDevice)
    {
        Color[] pixels;
        int rows;
        lock (_gate)
        {
            if (_disposed || _pending is null) return;
            pixels = _pending;
            rows = _pendingRows;
            // Clearing the pending array makes the upload happen once. The texture is created
            // outside the lock.
            _pending = null;
        }
        var texture = new Texture2D(graphicsDevice, Columns * Cell, rows * Cell);
        texture.SetData(pixels);
        _atlas = texture;
    }

    /// <summary>True when the face has a portrait (known only after loading).</summary>
    public bool HasFace(int face)
    {
        lock (_gate) return _slots.ContainsKey(face);
    }

    private bool TrySource(int face, out Rectangle source)
    {
        source = default;
        int slot;
        lock (_gate)
            if (_atlas == null || !_slots.TryGetValue(face, out slot)) return false;
        source = new Rectangle(slot % Columns * Cell, slot / Columns * Cell, Cell, Cell);
        return true;
    }

    /// <summary>Draws a face 28 pixels wide times renderScale at position.</summary>
    public void DrawFace(SpriteBatch spriteBatch, int face, Vector2 position, float opacity, float renderScale)
    {
        // With renderScale 1.5 the face is drawn 42 pixels square.
        int size = (int)(28 * renderScale);
        DrawFaceRect(spriteBatch, face, new Rectangle((int)position.X, (int)position.Y, size, size), opacity);
    }

    /// <summary>Draws a face stretched into a rectangle.</summary>
    public void DrawFaceRect(SpriteBatch spriteBatch, int face, Rectangle destination, float opacity = 1f)
    {
        if (TrySource(face, out var source))
            spriteBatch.Draw(_atlas, destination, source, Color.White * opacity);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Setting the flag under the lock makes a Prepare still running drop its result and
            // makes Update do nothing.
            _disposed = true;
            _pending = null;
        }
        _atlas?.Dispose();
        _atlas = null;
    }
}
