/*
 * Builds a copy of a body mesh with chosen triangles removed, reusing the source's vertices and
 * materials. The constructor checks the hidden triangle list and gathers the index triples that
 * remain. PrepareGpu copies the source's texture, skin and hair GPU data onto the view and uploads
 * the index buffer once. TopologyHash fingerprints a mesh's vertex count and index list.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering.ModernAssets;

/// <summary>A renderer-owned triangle-filtered index view of a body material's source vertices.</summary>
public sealed class ModernCoverageMeshView : IDisposable
{
    private readonly LoadedMesh _source;
    private bool _disposed;

    /// <summary>Draw with this; callers must not mutate the mesh or share it as a hair carrier.</summary>
    public LoadedMesh Mesh { get; }
    public bool IsGpuReady => !_disposed && Mesh.IndexBuffer is { IsDisposed: false };

    public ModernCoverageMeshView(LoadedMesh source, IReadOnlyList<int> hidden)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(hidden);
        int[] indices = source.SourceIndices ?? throw new InvalidDataException("Coverage requires source indices.");
        // At least one triangle must be hidden and at least one kept. A 4-triangle mesh accepts 1
        // to 3 hidden entries.
        if (source.SourceVertices is not { Length: > 0 } || indices.Length == 0 || indices.Length % 3 != 0 ||
            hidden.Count == 0 || hidden.Count >= indices.Length / 3)
            throw new InvalidDataException("A filtered view requires a nonempty proper triangle subset.");
        int last = -1;
        foreach (int triangle in hidden)
        {
            // Hidden triangle numbers must be strictly ascending and in range, which also rules
            // out duplicates.
            if (triangle <= last || triangle >= indices.Length / 3)
                throw new InvalidDataException("Invalid coverage triangle order/range.");
            last = triangle;
        }
        var ordered = hidden.ToHashSet();
        var retained = new int[indices.Length - hidden.Count * 3];
        int offset = 0;
        // The loop steps over index offsets, so triangle / 3 is the triangle number. With 12
        // indices and hidden {1, 3}, offsets 0–2 and 6–8 are kept, giving 6 indices.
        for (int triangle = 0; triangle < indices.Length; triangle += 3)
        {
            if (ordered.Contains(triangle / 3)) continue;
            retained[offset++] = indices[triangle];
            retained[offset++] = indices[triangle + 1];
            retained[offset++] = indices[triangle + 2];
        }
        _source = source;
        Mesh = source.CreateCoverageView(retained);
    }

    public void PrepareGpu(GraphicsDevice device)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A source whose texture pixels are still pending has not been uploaded, so the view
        // cannot borrow its texture yet.
        if (_source.PendingTexturePixels is not null && _source.Texture is null)
            throw new InvalidOperationException("Upload coverage source materials before preparing its view.");
        Texture2D? texture = _source.Texture;
        if (texture is { IsDisposed: true }) throw new ObjectDisposedException("Coverage source texture");
        // Material and skin references are recopied on every call, so the view follows the
        // source's latest textures and GPU caches.
        Mesh.Texture = _source.Texture;
        Mesh.MaterialTextureResourceKey = _source.MaterialTextureResourceKey;
        Mesh.ModernSkin8 = _source.ModernSkin8;
        Mesh.CachedHairGpu = _source.CachedHairGpu;
        // The index buffer is built only once; later calls just refresh the borrowed references.
        if (IsGpuReady) return;
        // Indices are stored as 32-bit, so vertex numbers above 65535 fit.
        var buffer = new IndexBuffer(device, IndexElementSize.ThirtyTwoBits, Mesh.SourceIndices!.Length, BufferUsage.WriteOnly);
        try
        {
            buffer.SetData(Mesh.SourceIndices!);
            Mesh.IndexBuffer = buffer;
        }
        catch
        {
            // If the upload fails, the new buffer is disposed and the view's index buffer is left
            // unchanged.
            buffer.Dispose();
            throw;
        }
    }

    public static string TopologyHash(LoadedMesh mesh)
    {
        int[] indices = mesh.SourceIndices ?? throw new InvalidDataException("No coverage index array.");
        if (mesh.SourceVertices is not { Length: > 0 } || indices.Length == 0 || indices.Length % 3 != 0)
            throw new InvalidDataException("Invalid coverage topology.");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Every value is written as four little-endian bytes, so the hash does not depend on
        // machine byte order.
        Span<byte> value = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(value, mesh.SourceVertices.Length);
        hash.AppendData(value);
        BinaryPrimitives.WriteInt32LittleEndian(value, indices.Length);
        hash.AppendData(value);
        foreach (int index in indices)
        {
            // The unsigned cast rejects negative indices and indices past the last vertex in one
            // comparison.
            if ((uint)index >= (uint)mesh.SourceVertices.Length) throw new InvalidDataException("Coverage index out of range.");
            BinaryPrimitives.WriteInt32LittleEndian(value, index);
            hash.AppendData(value);
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The skin and hair references borrowed from the source are cleared before the view mesh
        // is disposed, so the view no longer holds them.
        Mesh.ModernSkin8 = null;
        Mesh.CachedHairGpu = null;
        Mesh.Dispose();
    }
}
