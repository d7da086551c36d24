/*
 * Describes texture pixel data prepared ahead of upload, and wraps resource creation so that
 * failures leave nothing undisposed. CreateAndPopulate disposes a created resource when filling it
 * throws. TryCreate turns ordinary creation failures into a false result.
 */
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Diagnostics.CodeAnalysis;

namespace RenraDex.Game.Rendering;

public class PreparedTextureData
{
    public int Width;
    public int Height;
    public SurfaceFormat Format;
    public byte[] Data;
    public string Extension = string.Empty;
    public bool UseMipmaps;
    public bool IsRawFileFormat;
    public byte[]? RawFileBytes;
}

internal static class TextureUploadGuard
{
    /// <summary>
    /// If populate throws, the new resource is disposed before the exception is rethrown, so the
    /// caller receives either a filled resource or nothing.
    /// </summary>
    internal static T CreateAndPopulate<T>(Func<T> create, Action<T> populate)
        where T : IDisposable
    {
        var resource = create();
        try { populate(resource); return resource; }
        catch { resource.Dispose(); throw; }
    }

    /// <summary>
    /// A null result counts as failure. Out-of-memory and cancellation exceptions still propagate,
    /// while any other exception yields false with a null resource.
    /// </summary>
    internal static bool TryCreate<T>(Func<T> create, [NotNullWhen(true)] out T? resource)
        where T : class
    {
        try { resource = create(); return resource != null; }
        catch (OutOfMemoryException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch { resource = null; return false; }
    }
}
