using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using HalfVector4 = Microsoft.Xna.Framework.Graphics.PackedVector.HalfVector4;
using RenraDex.Game.Rendering.ModernAssets;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Owns one GPU texture and uploads regions of half-precision data into it.
/// </summary>
public interface IVertexCacheGpuTexture : IDisposable
{
    Texture2D Texture { get; }

    /// <summary>
    /// HalfVector4 packs four 16-bit halves, 8 bytes per element. At one element per texel, a 16x16
    /// region takes 256 elements, or 2048 bytes.
    /// </summary>
    void Upload(Microsoft.Xna.Framework.Rectangle region,HalfVector4[] data,int count);
}

public interface IVertexCacheGpuTextureFactory
{
    /// <summary>
    /// The result is IDisposable; disposing it releases the texture it owns.
    /// </summary>
    IVertexCacheGpuTexture Create(VertexCacheGpuLayout layout);
}
