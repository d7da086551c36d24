/*
 * Builds GPU vertices for hair by extending the 8-influence skin vertex with guide indices, guide
 * blend weights, a freedom derivative and a spatial gradient. Pack pairs each output vertex with a
 * binding from the hair asset, going through the LOD index map when the mesh is an LOD of the
 * bound mesh. HairGpuGeometry records the source arrays and bone count it was built from, so
 * Matches can report when its buffer no longer fits. Fail records the exception, drops the buffer
 * and logs it.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using RenraDex.Game;
using RenraDex.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering.Hair;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct HairGpuVertex : IVertexType
{
    public ModernSkin8Vertex Skin;
    public Vector4 GuideIndices, GuideBlend;
    public float FreedomDerivative;
    public Vector4 SpatialGradient;
    /// <summary>Bytes per packed vertex.</summary>
    public const int Stride = 148;
    /// <summary>
    /// Appends texture coordinate channels 1 to 4 after the skin elements at offsets 96, 112, 128
    /// and 132; the last Vector4 ends at 132 + 16 = 148, matching Stride, so the sequential field
    /// order must not change.
    /// </summary>
    public static readonly VertexDeclaration Declaration = new((ModernSkin8Vertex.Declaration.GetVertexElements()
        .Concat([
            new VertexElement(96, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 1),
            new VertexElement(112, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 2),
            new VertexElement(128, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 3),
            new VertexElement(132, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 4)])).ToArray());
    VertexDeclaration IVertexType.VertexDeclaration => Declaration;
}

internal sealed class HairGpuGeometry : IDisposable
{
    private readonly VertexPositionNormalTextureSkinned[] _vertices;
    private readonly VertexSkinInfluences[] _influences;
    private readonly int _boneCount;
    public VertexBuffer Buffer;
    public bool Ready;
    public string Failure;
    internal HairGpuGeometry(LoadedMesh mesh, int bones) => (_vertices, _influences, _boneCount) = (mesh.SourceVertices, mesh.FullSkinInfluences, bones);
    /// <summary>
    /// Compares array references rather than contents, and is false after a failure, after disposal
    /// or when the buffer belongs to another device.
    /// </summary>
    internal bool Matches(LoadedMesh mesh, int bones, GraphicsDevice device)
        => Ready && Failure is null && bones == _boneCount && mesh.SourceVertices == _vertices
            && mesh.FullSkinInfluences == _influences && Buffer is { IsDisposed: false } && Buffer.GraphicsDevice == device;
    internal static HairGpuVertex[] Pack(LoadedModel model, LoadedMesh mesh)
    {
        var asset = HairMotionInstance.GetBindingAsset(model, mesh) ?? throw new InvalidDataException("Hair binding absent.");
        // The mesh must be either the bound mesh itself or an LOD whose LodSourceMesh is the bound
        // mesh; anything else throws.
        bool lod = ReferenceEquals(mesh.LodSourceMesh, asset.Mesh); if (!lod && !ReferenceEquals(mesh, asset.Mesh)) throw new InvalidDataException("Hair source identity differs.");
        // An LOD needs exactly one source index per vertex.
        if (lod && mesh.LodSourceVertexIndices?.Length != mesh.SourceVertices?.Length) throw new InvalidDataException("Hair LOD map size differs.");
        var skin = ModernSkin8Policy.PackVertices(mesh, model.Skeleton.Bones.Count);
        var result = new HairGpuVertex[skin.Length];
        for (int i = 0; i < result.Length; i++)
        {
            // For an LOD, vertex i reads its source vertex's data: if LodSourceVertexIndices[i] is
            // 40, it takes Bindings[40] and Gradients[40].
            int source = lod ? mesh.LodSourceVertexIndices[i] : i;
            // The unsigned cast makes a negative index fail this check as well.
            if ((uint)source >= asset.Bindings.Length) throw new InvalidDataException("Hair LOD map outside source.");
            var b = asset.Bindings[source];
            // SpatialGradient gets w = 1 when the asset has gradients and is all zeros when it
            // does not.
            result[i] = new HairGpuVertex { Skin = skin[i], GuideIndices = new(b.A, b.B, b.C, b.D), GuideBlend = new(b.U, b.V, b.Freedom, b.HeightDerivative),
                FreedomDerivative = b.FreedomDerivative, SpatialGradient = asset.Gradients is { } g ? new(g[source], 1) : Vector4.Zero };
        }
        return result;
    }
    /// <summary>
    /// Leaves Failure non-null, so Matches stays false for this instance.
    /// </summary>
    internal void Fail(Exception e) { Failure = e.ToString(); Dispose(); LogFile.Write($"[HAIR-GPU] Optional upload failed: {Failure}"); }
    public void Dispose() { Ready = false; Buffer?.Dispose(); Buffer = null; }
}
