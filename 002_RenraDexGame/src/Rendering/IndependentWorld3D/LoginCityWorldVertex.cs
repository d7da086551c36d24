using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

/// <summary>
/// The 44-byte world vertex of the palace meshes: position, normal, colour, UV, then the material
/// id and the wind-sway weight the world shader reads.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal record struct LoginCityWorldVertex(Vector3 Position, Vector3 Normal, Color Color,
    Vector2 TextureCoordinate, float Material, float Sway = 0f) : IVertexType
{
    /// <summary>Element layout matching the field order, 44 bytes per vertex.</summary>
    public static readonly VertexDeclaration Declaration = new(
        new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
        new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
        new VertexElement(24, VertexElementFormat.Color, VertexElementUsage.Color, 0),
        new VertexElement(28, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
        new VertexElement(36, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 1));

    readonly VertexDeclaration IVertexType.VertexDeclaration => Declaration;
}

/// <summary>
/// Turns an unindexed triangle list into an indexed one by merging identical vertices.
/// </summary>
internal static class LoginCityIndexedMesh
{
    /// <summary>
    /// Moves each distinct vertex to the front of <paramref name="vertices"/> in first-seen order,
    /// writes one index per input vertex into <paramref name="indices"/>, and returns the number of
    /// distinct vertices.
    /// </summary>
    public static int Compact(LoginCityWorldVertex[] vertices, int[] indices)
    {
        if (indices.Length != vertices.Length) throw new ArgumentException("One index slot is needed per vertex.", nameof(indices));
        var seen = new Dictionary<LoginCityWorldVertex, int>(vertices.Length);
        int count = 0;
        for (int i = 0; i < vertices.Length; i++)
        {
            var vertex = vertices[i];
            if (!seen.TryGetValue(vertex, out int index))
            {
                index = count++;
                seen.Add(vertex, index);
                vertices[index] = vertex;
            }
            indices[i] = index;
        }
        return count;
    }
}
