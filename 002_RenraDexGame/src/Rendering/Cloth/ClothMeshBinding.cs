
/*
 * Holds a loaded mesh with its proxy index, per-vertex cloth bindings and init-only settings for
 * transfer, clearance, contact normals and fixed vertices.
 */
namespace RenraDex.Game.Rendering.Cloth;

/// <summary>
/// Record equality compares the array members by reference, so two bindings with equal but separate
/// arrays are not equal.
/// </summary>
public sealed record ClothMeshBinding(LoadedMesh Mesh, int ProxyIndex, ClothVertexBinding[] Vertices)
{
	internal TabardGuide FrontTabard { get; init; }

	internal ClothSkinOffset SkinOffset { get; init; }

	public string TransferMode { get; init; }

	public float RenderClearance { get; init; }

	public float[] VertexClearance { get; init; }

	public int InterpolationSourceCount { get; init; }

	public string ContactNormalMode { get; init; }

	internal ClothSurfaceFineBinding SurfaceTransfer { get; init; }

	internal bool[] FineFixedVertices { get; init; }
}
