using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

/// <summary>
/// Textures shared by key between imported assets, reference counted: Add and TryAcquire take a
/// reference, Release drops one and disposes the texture with the last.
/// </summary>
internal sealed class IndependentPalaceTexturePool : IDisposable
{
    private sealed class Entry(Texture2D texture, long bytes)
    {
        public Texture2D Texture { get; } = texture;
        public long Bytes { get; } = bytes;
        public int References { get; set; } = 1;
    }

    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private bool _disposed;

    /// <summary>Bytes held by all pooled textures.</summary>
    public long Bytes { get; private set; }
    /// <summary>Number of pooled textures.</summary>
    public int Count => _entries.Count;

    /// <summary>Looks a texture up without taking a reference.</summary>
    public bool TryGet(string key, out Texture2D? texture)
    {
        texture = _entries.TryGetValue(key, out var entry) ? entry.Texture : null;
        return texture is not null;
    }

    /// <summary>Takes one more reference on a pooled texture.</summary>
    public bool TryAcquire(string key, out Texture2D? texture)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_entries.TryGetValue(key, out var entry)) { texture = null; return false; }
        entry.References++;
        texture = entry.Texture;
        return true;
    }

    /// <summary>Hands a new texture to the pool; the caller holds its first reference.</summary>
    public void Add(string key, Texture2D texture, long bytes)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _entries.Add(key, new Entry(texture, bytes));
        Bytes += bytes;
    }

    /// <summary>Drops one reference; the last one disposes the texture.</summary>
    public void Release(string key)
    {
        if (!_entries.TryGetValue(key, out var entry) || --entry.References > 0) return;
        _entries.Remove(key);
        Bytes -= entry.Bytes;
        entry.Texture.Dispose();
    }

    /// <summary>The description of every pooled texture, for workers that skip resident keys.</summary>
    public Dictionary<string, IndependentPalacePreparedTexture.Info> Snapshot()
        => _entries.ToDictionary(pair => pair.Key, pair => new IndependentPalacePreparedTexture.Info(pair.Value.Texture.Width,
            pair.Value.Texture.Height, pair.Value.Texture.Format, pair.Value.Texture.LevelCount, pair.Value.Bytes), StringComparer.Ordinal);

    /// <summary>Bytes of a texture and its mip chain in its surface format.</summary>
    public static long Size(Texture2D texture)
    {
        long total = 0;
        for (int level = 0; level < texture.LevelCount; level++)
        {
            long width = Math.Max(1, texture.Width >> level), height = Math.Max(1, texture.Height >> level);
            total += texture.Format switch
            {
                SurfaceFormat.Dxt1 or SurfaceFormat.Dxt1SRgb or SurfaceFormat.Dxt1a => ((width + 3) / 4) * ((height + 3) / 4) * 8,
                SurfaceFormat.Dxt3 or SurfaceFormat.Dxt3SRgb or SurfaceFormat.Dxt5 or SurfaceFormat.Dxt5SRgb => ((width + 3) / 4) * ((height + 3) / 4) * 16,
                SurfaceFormat.HalfVector4 or SurfaceFormat.Rgba64 => width * height * 8,
                SurfaceFormat.Vector4 => width * height * 16,
                SurfaceFormat.Alpha8 => width * height,
                SurfaceFormat.Bgr565 or SurfaceFormat.Bgra5551 or SurfaceFormat.Bgra4444 or SurfaceFormat.HalfSingle => width * height * 2,
                _ => width * height * 4
            };
        }
        return total;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var entry in _entries.Values) entry.Texture.Dispose();
        _entries.Clear();
        Bytes = 0;
    }
}
