/*
 * Checks that equipment geometry is well-formed and that skinned equipment carries exactly the
 * body's rig. ValidateSkeleton checks each bone's identity, parent, local TRS and bind matrices,
 * then builds global matrices by walking each bone up its parents with cycle detection. Validate
 * runs it on both skeletons and compares them joint by joint within a fixed tolerance.
 * ValidateMesh checks triangles, index ranges, finite vertices and either complete skin weights or
 * no skin data at all. Every failure throws InvalidDataException.
 */
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.ModernAssets;

/// <summary>Validates and binds regular skinned equipment to the exact authored body rig.</summary>
public static class ModernEquipmentRigBinding
{
    /// <summary>
    /// Absolute per-element tolerance for matrix comparisons and affine checks; it is also the
    /// allowed deviation of a rotation quaternion's squared length from 1.
    /// </summary>
    public const float MatrixTolerance = 1.0e-5f;
    /// <summary>
    /// Bones are compared by position: name, index, parent, local, global, inverse-bind and bind
    /// matrices must all agree at the same slot, so a reordered but otherwise identical rig fails.
    /// </summary>
    public static void Validate(LoadedSkeleton body, LoadedSkeleton piece)
    {
        ArgumentNullException.ThrowIfNull(body); ArgumentNullException.ThrowIfNull(piece);
        var bodyGlobals = ValidateSkeleton(body); var pieceGlobals = ValidateSkeleton(piece);
        if (body.Bones.Count != piece.Bones.Count) throw Bad("Equipment palette count differs from body.");
        for (int i = 0; i < body.Bones.Count; i++)
        {
            LoadedBone a = body.Bones[i], b = piece.Bones[i];
            if (a.Name != b.Name || a.Index != b.Index || a.ParentIndex != b.ParentIndex ||
                !Near(Local(a), Local(b)) || !Near(bodyGlobals[i], pieceGlobals[i]) || !Near(a.InverseBindPose, b.InverseBindPose) || !Near(a.BindPose, b.BindPose))
                throw Bad("Equipment canonical rig differs at joint " + i + " (" + a.Name + ").");
        }
    }

    internal static Matrix[] ValidateSkeleton(LoadedSkeleton skeleton)
    {
        // Palettes from 1 to 384 bones are accepted.
        int count = skeleton.Bones.Count; if (count is < 1 or > 384) throw Bad("Unsupported equipment palette size.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // state marks each bone 0 (unvisited), 1 (on the current walk; seeing it again means a
        // cycle) or 2 (global already computed).
        var globals = new Matrix[count]; var state = new byte[count];
        Matrix Visit(int index)
        {
            if (state[index] == 1) throw Bad("Cyclic equipment hierarchy.");
            if (state[index] == 2) return globals[index]; state[index] = 1;
            // Global is local times the parent's global (XNA row-vector order). Example: a child
            // translated (0,1,0) under a root translated (2,0,0) gets global translation (2,1,0).
            var bone = skeleton.Bones[index]; globals[index] = bone.ParentIndex < 0 ? Local(bone) : Local(bone) * Visit(bone.ParentIndex); RequireAffine(globals[index]); state[index] = 2; return globals[index];
        }
        for (int i = 0; i < count; i++)
        {
            var b = skeleton.Bones[i];
            // The index must equal the slot, names must be non-blank and unique ignoring case, the
            // parent must be -1 or another in-range bone, and the rotation must be a unit
            // quaternion within tolerance.
            if (b.Index != i || string.IsNullOrWhiteSpace(b.Name) || !names.Add(b.Name) || b.ParentIndex < -1 || b.ParentIndex >= count || b.ParentIndex == i || !Finite(b.LocalPosition) || !Finite(b.LocalScale) || !float.IsFinite(b.LocalRotation.LengthSquared()) || MathF.Abs(b.LocalRotation.LengthSquared() - 1f) > MatrixTolerance)
                throw Bad("Invalid canonical joint identity, parent, or local TRS.");
            RequireAffine(Local(b)); RequireAffine(b.InverseBindPose); RequireAffine(b.BindPose); if (!ConsistentInverse(b.BindPose, b.InverseBindPose)) throw Bad("Bind/inverse-bind matrices are inconsistent.");
        }
        // Every bone is visited; memoisation means each global is computed once however many
        // children share it.
        for (int i = 0; i < count; i++) Visit(i); return globals;
    }

    internal static void ValidateMesh(LoadedMesh mesh, int boneCount, bool skinned)
    {
        // The mesh must be modern with an identity initial matrix, no legacy bone base matrices,
        // and non-empty vertices and indices forming whole triangles.
        if (!mesh.IsModern || mesh.InitialMatrix != Matrix.Identity || mesh.BoneBaseMatrices.Count != 0 || mesh.SourceVertices is not { Length: > 0 } vertices || mesh.SourceIndices is not { Length: > 0 } indices || indices.Length % 3 != 0) throw Bad("Equipment requires complete identity-authored triangle geometry.");
        // The uint cast also rejects negative indices.
        foreach (var index in indices) if ((uint)index >= (uint)vertices.Length) throw Bad("Equipment triangle index out of range.");
        foreach (var v in vertices) if (!Finite(v.Position) || !Finite(v.Normal) || !float.IsFinite(v.TextureCoordinate.X) || !float.IsFinite(v.TextureCoordinate.Y)) throw Bad("Nonfinite equipment vertex.");
        var influences = mesh.FullSkinInfluences;
        if (skinned && (influences is null || influences.Length != vertices.Length)) throw Bad("Skinned equipment requires complete weights.");
        if (!skinned && influences is not null) throw Bad("Rigid equipment must not carry skin attributes.");
        // Rigid meshes may have neither full influences nor non-zero legacy weights.
        if (!skinned) { foreach (var v in vertices) if (v.BoneWeight1 != 0 || v.BoneWeight2 != 0) throw Bad("Rigid equipment carries legacy weights."); return; }
        foreach (var v in influences!)
        {
            float total = 0;
            // Each vertex has 8 influences; every weight must be finite and non-negative, and
            // every joint must lie in 0..boneCount-1.
            for (int i = 0; i < 8; i++) { float weight = v.Weight(i); int joint = v.Joint(i); if (!float.IsFinite(weight) || weight < 0 || joint < 0 || joint >= boneCount) throw Bad("Invalid equipment skin influence."); total += weight; }
            // Example: weights 0.5, 0.25, 0.25 sum to 1 and pass; 0.5 and 0.4 sum to 0.9 and fail.
            if (!float.IsFinite(total) || MathF.Abs(total - 1f) > 0.0001f) throw Bad("Equipment vertex weights must sum to one.");
        }
    }
    /// <summary>
    /// Scale, then rotation, then translation, in XNA row-vector order.
    /// </summary>
    internal static Matrix Local(LoadedBone b) => Matrix.CreateScale(b.LocalScale) * Matrix.CreateFromQuaternion(b.LocalRotation) * Matrix.CreateTranslation(b.LocalPosition);
    internal static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
    /// <summary>
    /// Affine means a last column within tolerance of (0,0,0,1), a finite non-zero determinant and
    /// a finite inverse.
    /// </summary>
    internal static void RequireAffine(Matrix m) { if (!Finite(m) || MathF.Abs(m.M14) > MatrixTolerance || MathF.Abs(m.M24) > MatrixTolerance || MathF.Abs(m.M34) > MatrixTolerance || MathF.Abs(m.M44 - 1f) > MatrixTolerance || !float.IsFinite(m.Determinant()) || m.Determinant() == 0 || !Finite(Matrix.Invert(m))) throw Bad("Nonfinite, singular or non-affine equipment transform."); }
    private static bool Finite(Matrix m) => float.IsFinite(m.M11) && float.IsFinite(m.M12) && float.IsFinite(m.M13) && float.IsFinite(m.M14) && float.IsFinite(m.M21) && float.IsFinite(m.M22) && float.IsFinite(m.M23) && float.IsFinite(m.M24) && float.IsFinite(m.M31) && float.IsFinite(m.M32) && float.IsFinite(m.M33) && float.IsFinite(m.M34) && float.IsFinite(m.M41) && float.IsFinite(m.M42) && float.IsFinite(m.M43) && float.IsFinite(m.M44);
    /// <summary>
    /// Two checks. Inverting the inverse-bind must reproduce the bind within a relative tolerance.
    /// Then bind times inverse-bind, summed in double, must be near identity, with the allowed
    /// error scaled by the summed magnitude of each entry's terms.
    /// </summary>
    private static bool ConsistentInverse(Matrix bind, Matrix inverse)
    {
        var expected = Elements(bind); var inverted = Elements(Matrix.Invert(inverse));
        for (int i = 0; i < expected.Length; i++) if (!float.IsFinite(expected[i]) || !float.IsFinite(inverted[i]) || MathF.Abs(expected[i] - inverted[i]) > MatrixTolerance * MathF.Max(1f, MathF.Abs(expected[i]))) return false;
        var a = Elements(bind); var b = Elements(inverse);
        for (int row = 0; row < 4; row++) for (int column = 0; column < 4; column++)
        {
            double sum = 0, scale = 0;
            for (int k = 0; k < 4; k++) { double term = (double)a[row * 4 + k] * b[k * 4 + column]; sum += term; scale += Math.Abs(term); }
            if (Math.Abs(sum - (row == column ? 1 : 0)) > 1.9073486328125e-6 * Math.Max(1, scale)) return false;
        }
        return true;
    }
    /// <summary>
    /// Absolute element-wise comparison; any non-finite element makes the matrices unequal.
    /// </summary>
    internal static bool Near(Matrix a, Matrix b) { var ae = Elements(a); var be = Elements(b); for (int i = 0; i < ae.Length; i++) if (!float.IsFinite(ae[i]) || !float.IsFinite(be[i]) || MathF.Abs(ae[i] - be[i]) > MatrixTolerance) return false; return true; }
    private static float[] Elements(Matrix m) => [m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44];
    private static InvalidDataException Bad(string message) => new(message);
}
