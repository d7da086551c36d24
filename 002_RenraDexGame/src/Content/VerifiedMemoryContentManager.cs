/*
 * Serves exactly one named asset to the content pipeline from an in-memory byte array, throwing
 * ContentLoadException for any other name, until ReleaseSource drops the array.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Content;

internal sealed class VerifiedMemoryContentManager : ContentManager
{
    private readonly string _assetName;
    private byte[]? _bytes;

    public VerifiedMemoryContentManager(IServiceProvider services, string assetName, byte[] bytes)
        : base(services)
    {
        _assetName = assetName;
        _bytes = bytes;
    }

    /// <summary>
    /// Each open wraps the held array in a new read-only MemoryStream, so repeated loads read it
    /// afresh; after ReleaseSource they throw instead.
    /// </summary>
    protected override Stream OpenStream(string assetName)
    {
        if (!StringComparer.Ordinal.Equals(assetName, _assetName))
            throw new ContentLoadException("Unexpected Terrain V2 asset name.");
        var bytes = _bytes ?? throw new ContentLoadException("Terrain V2 source was already released.");
        return new MemoryStream(bytes, writable: false);
    }

    /// <summary>Release only the verified input bytes after synchronous parsing.</summary>
    public void ReleaseSource()
    {
        _bytes = null;
    }
}
