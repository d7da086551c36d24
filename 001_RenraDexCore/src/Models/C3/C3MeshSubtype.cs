namespace RenraDex.Core.Models.C3;

/// <summary>
/// Values of C3Mesh.Subtype, the PHY section subtype byte that picks the vertex layout.
/// </summary>
public static class C3MeshSubtype
{
    /// <summary>0x20: 76-byte vertices with UV and skinning; exporters write normals for it.</summary>
    public const int Textured3D = 32;
}
