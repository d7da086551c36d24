/*
 * Decides when a mesh may use eight-influence GPU skinning, packs its vertices into a 96-byte
 * layout, and holds per-mesh upload state. ModernSkin8Policy checks an environment switch, the
 * profile, the bone count and mesh flags. Pack checks eligibility, then PackVertices cleans and
 * renormalises the weights. ModernSkin8Vertex declares the layout the shader reads, with two
 * BlendIndices and two BlendWeight vectors per vertex. ModernSkin8Geometry records the source
 * arrays and bone count it was built from, so Matches can reject stale or disposed buffers.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

public static partial class ModernSkin8Policy {
	public const int MaxBones = 384;
	/// <summary>
	/// Enabled unless the variable is exactly "0"; an unset variable gives null, which is not "0",
	/// so it counts as enabled.
	/// </summary>
	public static bool Enabled { get; set; } = DefaultEnabled(Environment.GetEnvironmentVariable("FORGECONQUER_COMPANION_GPU_SKIN8"));
	public static bool DefaultEnabled(string environmentValue) => environmentValue != "0";
	public static bool CanUse(LoadedMesh mesh, int boneCount, bool hasOverride, bool hiDef)
		=> hiDef && boneCount is > 0 and <= MaxBones && mesh.IsModern && mesh.UseFullSkinning && !mesh.NeedsAlphaBlend
			&& !mesh.UsesAlphaMask && !mesh.VertexCacheActive && !hasOverride
			&& mesh.SourceVertices is { Length: > 0 } v && mesh.FullSkinInfluences?.Length == v.Length;
	public static ModernSkin8Vertex[] Pack(LoadedMesh mesh, int boneCount) {
		// Passing hasOverride false and hiDef true means only the mesh and bone count are checked
		// here.
		if (!CanUse(mesh, boneCount, false, true)) throw new ArgumentException("Mesh is not eligible for modern GPU skinning.");
		return PackVertices(mesh, boneCount);
	}
	/// <summary>
	/// Packs each source vertex with its eight influences; invalid slots (non-finite or
	/// non-positive weight, joint outside 0..boneCount-1) are zeroed and the rest renormalised to 1,
	/// as the CPU deformer does. A non-finite vertex or one with no usable influence throws.
	/// </summary>
	internal static ModernSkin8Vertex[] PackVertices(LoadedMesh mesh, int boneCount) {
		var source = mesh.SourceVertices!; var influences = mesh.FullSkinInfluences!;
		var result = new ModernSkin8Vertex[source.Length];
		// Stack buffers reused for every vertex; all eight slots are overwritten each time.
		Span<float> joints = stackalloc float[8]; Span<float> weights = stackalloc float[8];
		for (int i = 0; i < source.Length; i++) {
			var v = source[i]; var influence = influences[i];
			if (!Finite(v.Position) || !Finite(v.Normal)) throw new ArgumentException("Non-finite vertex in GPU skin mesh.");
			float total = 0;
			for (int slot = 0; slot < 8; slot++) {
				float weight = influence.Weight(slot); int joint = influence.Joint(slot);
				bool valid = float.IsFinite(weight) && weight > 0 && joint >= 0 && joint < boneCount;
				// A rejected slot becomes joint 0 with weight 0, so it adds nothing to the blend.
				joints[slot] = valid ? joint : 0; weights[slot] = valid ? weight : 0; total += weights[slot];
			}
			// Example: weights 0.6 on joint 1 and 0.2 on joint 500 with boneCount 384 drop the
			// second, so the total is 0.6 and joint 1 ends with weight 1.0.
			if (total <= 1e-8f) throw new ArgumentException("GPU skin vertex has no usable influence.");
			for (int slot = 0; slot < 8; slot++) weights[slot] /= total;
			result[i] = new ModernSkin8Vertex {
				Position = v.Position, Normal = v.Normal, TextureCoordinate = v.TextureCoordinate,
				Joints0 = new(joints[0], joints[1], joints[2], joints[3]), Joints1 = new(joints[4], joints[5], joints[6], joints[7]),
				Weights0 = new(weights[0], weights[1], weights[2], weights[3]), Weights1 = new(weights[4], weights[5], weights[6], weights[7]) };
		}
		return result;
	}
	static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
}

/// <summary>
/// Sequential layout with Pack 4 puts the fields at 0, 12, 24, 32, 48, 64 and 80, matching
/// Declaration; 12+12+8+4×16 gives the 96-byte Stride.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
public struct ModernSkin8Vertex : IVertexType {
	public Vector3 Position; public Vector3 Normal; public Vector2 TextureCoordinate;
	public Vector4 Joints0; public Vector4 Joints1; public Vector4 Weights0; public Vector4 Weights1;
	/// <summary>Bytes per packed vertex.</summary>
	public const int Stride = 96;
	VertexDeclaration IVertexType.VertexDeclaration => Declaration;
	public static readonly VertexDeclaration Declaration = new(
		new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
		new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
		new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
		new VertexElement(32, VertexElementFormat.Vector4, VertexElementUsage.BlendIndices, 0),
		new VertexElement(48, VertexElementFormat.Vector4, VertexElementUsage.BlendIndices, 1),
		new VertexElement(64, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0),
		new VertexElement(80, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 1));
}

internal sealed class ModernSkin8Geometry : IDisposable {
	readonly VertexPositionNormalTextureSkinned[] _vertices; readonly VertexSkinInfluences[] _influences;
	public VertexBuffer? Buffer; public bool Ready; public string? Failure;
	public int BoneCount { get; } public Matrix[] Palette { get; }
	public ModernSkin8Geometry(LoadedMesh mesh, int boneCount) { _vertices = mesh.SourceVertices!; _influences = mesh.FullSkinInfluences!; BoneCount = boneCount; Palette = new Matrix[boneCount]; }
	/// <summary>
	/// Compares array references, not contents, so replacing either source array on the mesh
	/// invalidates this geometry; the buffer must also belong to the given device.
	/// </summary>
	public bool Matches(LoadedMesh mesh, int boneCount, GraphicsDevice device) => Ready && Failure is null && BoneCount == boneCount && _vertices == mesh.SourceVertices && _influences == mesh.FullSkinInfluences && Buffer is { IsDisposed: false } && ReferenceEquals(Buffer.GraphicsDevice, device);
	public void Fail(Exception error) { Failure = error.ToString(); Dispose(); RenraDex.Core.LogFile.Write("[MODERN-SKIN8] Optional upload failed; CPU fallback: " + Failure); }
	/// <summary>
	/// Clearing Ready makes Matches false from then on; Fail also comes through here.
	/// </summary>
	public void Dispose() { Ready = false; Buffer?.Dispose(); Buffer = null; }
}
