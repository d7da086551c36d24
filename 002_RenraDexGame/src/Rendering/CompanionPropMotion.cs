/*
 * Keeps a prop joint's skin matrix following either the right hand, a stowed parent joint, or a
 * separately sampled death clip, depending on the package's prop-motion mode. Validate and
 * TryCreate check the mode against the mesh profile, then GetDefinition builds or fetches one
 * Definition per LoadedModel and rejects later packages whose mode or death clip differ. Build
 * checks the skeleton and clip, and precomputes the hand-to-prop offset. Apply reads the current
 * bone transforms and overwrites only the prop's skin matrix, so it must run after the animator
 * has posed, and anything that later rebuilds SkinMatrices would replace the value.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using MatrixXna = Microsoft.Xna.Framework.Matrix;
using VectorXna = Microsoft.Xna.Framework.Vector3;

namespace RenraDex.Game.Rendering;

public sealed class CompanionPropMotion
{
    /// <summary>
    /// Per-model attachment data: bone indices, the prop's inverse bind, the hand-relative offset
    /// (identity outside the sword mode), and the death clip (only outside the sword mode).
    /// </summary>
    private sealed record Definition(
        string Mode,
        string DeathClip,
        int Prop,
        int Hand,
        int Stowed,
        MatrixXna InverseBind,
        MatrixXna HandToProp,
        LoadedAnimation? Death);

    /// <summary>
    /// Weakly keyed by model, so every motion created for the same model shares one Definition and
    /// the entry lives only as long as the model does.
    /// </summary>
    private static readonly ConditionalWeakTable<LoadedModel, Definition> Shared = new();

    private readonly Definition _definition;
    /// <summary>
    /// A separate animator for the death clip, so sampling the prop's pose never moves the animator
    /// that drives the visible character.
    /// </summary>
    private readonly SkeletonAnimator? _deathSampler;
    private MatrixXna _sampledGlobal;
    /// <summary>
    /// NaN never equals a clamped time, so the first death frame always samples.
    /// </summary>
    private float _sampledTime = float.NaN;

    private CompanionPropMotion(LoadedModel model, Definition definition)
    {
        _definition = definition;
        // Only the non-sword mode carries a death clip, so only it gets a sampler. Looping is
        // turned off so the clip holds its last pose.
        if (definition.Death is not null)
        {
            _deathSampler = new SkeletonAnimator(model.Skeleton!);
            CharacterModelManager.ConfigureAnimatorForModel(_deathSampler, model);
            _deathSampler.LoopingOverride = false;
            _deathSampler.SetAnimation(definition.Death);
        }
    }

    /// <summary>
    /// A null mode means no prop motion and passes. Otherwise the profile must be full and the mode
    /// must be paired with its own mesh id; for example, mesh 50040 with "lie-sword-v1" throws.
    /// </summary>
    internal static void ValidateMode(int meshId, bool full, string? mode)
    {
        if (mode is null) return;
        if (!full || !((meshId == 50020 && mode == "lie-sword-v1") || (meshId == 50040 && mode == "zhen-orb-v1")))
            throw new InvalidDataException("Prop motion must match its complete companion profile.");
    }

    internal static void Validate(LoadedModel model, LiveCompanionPackage package)
    {
        // GetDefinition runs Build, so skeleton and clip errors surface at validation time, and
        // the result is cached for TryCreate.
        ValidateMode(package.MeshId, package.Full, package.PropMotion);
        if (package.PropMotion is not null) GetDefinition(model, package);
    }

    internal static CompanionPropMotion? TryCreate(LoadedModel model, LiveCompanionPackage package)
    {
        if (package is null || package.PropMotion is null) return null;
        ValidateMode(package.MeshId, package.Full, package.PropMotion);
        return new CompanionPropMotion(model, GetDefinition(model, package));
    }

    private static Definition GetDefinition(LoadedModel model, LiveCompanionPackage package)
    {
        // Build runs only for the first package seen for a model. Later packages reuse that result
        // and must declare the same mode and death clip.
        var definition = Shared.GetValue(model, m => Build(m, package));
        if (definition.Mode != package.PropMotion || definition.DeathClip != package.DeathClip)
            throw new InvalidDataException("A shared model cannot change its prop attachment contract.");
        return definition;
    }

    private static Definition Build(LoadedModel model, LiveCompanionPackage package)
    {
        if (model.SourceFormat != ModelSourceFormat.Modern || model.Skeleton is null)
            throw new InvalidDataException("Prop motion requires a modern skeleton.");
        // Local helper: requires exactly one bone with the name and returns its index, so both
        // missing names and duplicate names throw.
        var bones = model.Skeleton.Bones;
        int Bone(string name)
        {
            int i = bones.FindIndex(b => b.Name == name);
            if (i < 0 || bones.Count(b => b.Name == name) != 1)
                throw new InvalidDataException($"Prop attachment requires one joint named {name}.");
            return i;
        }

        bool lie = package.PropMotion == "lie-sword-v1";
        int prop = Bone(lie ? "weapon_lie_r" : "prop_zhen_armillary");
        int hand = Bone("hand_r");
        // In the sword mode the prop is stowed on the spine; otherwise its parent is the hand
        // itself.
        int stowed = lie ? Bone("spine_04") : hand;
        // The prop must be a direct child of its parent and have no children, because Apply
        // rewrites only this one skin matrix.
        if (bones[prop].ParentIndex != stowed || bones.Any(b => b.ParentIndex == prop))
            throw new InvalidDataException("Prop attachment must be a leaf of its declared parent.");
        // The prop's bind and inverse bind must match its parent's within 1e-4 per element, so its
        // local bind is identity and the parent's global pose can stand in for the prop's.
        if (!FiniteAffine(bones[prop].BindPose) || !FiniteAffine(bones[prop].InverseBindPose) ||
            !Near(bones[prop].BindPose, bones[stowed].BindPose) || !Near(bones[prop].InverseBindPose, bones[stowed].InverseBindPose))
            throw new InvalidDataException("Prop attachment must have an identity local bind at its declared parent.");

        string sourceName = lie ? "Attack" : package.DeathClip!;
        // SingleOrDefault also throws if two clips share the name. The clip needs a positive
        // finite duration and at least one keyframe on the prop bone.
        var animation = model.Animations.SingleOrDefault(a => a.Name == sourceName);
        if (animation is null || !float.IsFinite(animation.Duration) || animation.Duration <= 0 ||
            !animation.BoneAnimations.Any(a => a.BoneIndex == prop && a.Keyframes.Count > 0))
            throw new InvalidDataException($"Prop attachment requires its authored {sourceName} track.");
        MatrixXna handToProp = MatrixXna.Identity;
        if (lie)
        {
            // Samples frame 0 of Attack in a throwaway animator. handToProp = p * inverse(h)
            // satisfies handToProp * h = p, so Apply can carry the prop at that same offset from
            // the hand through the whole attack.
            var sampler = new SkeletonAnimator(model.Skeleton);
            CharacterModelManager.ConfigureAnimatorForModel(sampler, model);
            sampler.LoopingOverride = false;
            sampler.SetAnimation(animation);
            sampler.SetNormalizedTime(0);
            sampler.ForceUpdatePose();
            MatrixXna h = sampler.GetBoneTransform(hand), p = sampler.GetBoneTransform(prop);
            if (!FiniteAffine(h) || !FiniteAffine(p))
                throw new InvalidDataException("Authored prop attachment is singular or nonfinite.");
            handToProp = p * MatrixXna.Invert(h);
            if (!FiniteAffine(handToProp))
                throw new InvalidDataException("Invalid hand-to-prop transform.");
        }
        return new Definition(package.PropMotion!, package.DeathClip!, prop, hand, stowed,
            bones[prop].InverseBindPose, handToProp, lie ? null : animation);
    }

    internal void Apply(SkeletonAnimator animator, string state)
    {
        var d = _definition;
        MatrixXna global;
        // Sword mode uses the hand-relative offset during Attack. In every other state it uses the
        // stowed joint's global pose, which is valid because of the identity local bind.
        if (d.Mode == "lie-sword-v1")
        {
            global = state == "Attack" ? d.HandToProp * animator.GetBoneTransform(d.Hand) : animator.GetBoneTransform(d.Stowed);
        }
        else if (state == "Death")
        {
            // Clamps to the clip's span and re-samples only when the time changes. For example,
            // with a 2 s clip and AnimationTime 3.5, t is 2 and the normalized time is 1, so the
            // prop holds the final pose.
            float t = Math.Clamp(animator.AnimationTime, 0, d.Death!.Duration);
            if (t != _sampledTime)
            {
                _deathSampler!.SetNormalizedTime(t / d.Death.Duration);
                _deathSampler.ForceUpdatePose();
                _sampledGlobal = _deathSampler.GetBoneTransform(d.Prop);
                _sampledTime = t;
            }
            global = _sampledGlobal;
        }
        else global = animator.GetBoneTransform(d.Hand);
        // The standard skinning form: the inverse bind takes vertices into joint space, and the
        // chosen global pose places them.
        animator.SkinMatrices![d.Prop] = d.InverseBind * global;
    }

    /// <summary>
    /// All 16 elements must be finite, the last column must be (0,0,0,1) within 1e-5, and the
    /// determinant magnitude must exceed 1e-12, so the matrix is affine and invertible.
    /// </summary>
    private static bool FiniteAffine(MatrixXna m) =>
        float.IsFinite(m.M11) && float.IsFinite(m.M12) && float.IsFinite(m.M13) && float.IsFinite(m.M14) &&
        float.IsFinite(m.M21) && float.IsFinite(m.M22) && float.IsFinite(m.M23) && float.IsFinite(m.M24) &&
        float.IsFinite(m.M31) && float.IsFinite(m.M32) && float.IsFinite(m.M33) && float.IsFinite(m.M34) &&
        float.IsFinite(m.M41) && float.IsFinite(m.M42) && float.IsFinite(m.M43) && float.IsFinite(m.M44) &&
        Math.Abs(m.M14) < 0.00001f && Math.Abs(m.M24) < 0.00001f && Math.Abs(m.M34) < 0.00001f &&
        Math.Abs(m.M44 - 1) < 0.00001f && Math.Abs(m.Determinant()) > 0.000000000001f;
    /// <summary>
    /// Element-wise equality within 1e-4.
    /// </summary>
    private static bool Near(MatrixXna a, MatrixXna b) =>
        Math.Abs(a.M11 - b.M11) < 0.0001f && Math.Abs(a.M12 - b.M12) < 0.0001f && Math.Abs(a.M13 - b.M13) < 0.0001f && Math.Abs(a.M14 - b.M14) < 0.0001f &&
        Math.Abs(a.M21 - b.M21) < 0.0001f && Math.Abs(a.M22 - b.M22) < 0.0001f && Math.Abs(a.M23 - b.M23) < 0.0001f && Math.Abs(a.M24 - b.M24) < 0.0001f &&
        Math.Abs(a.M31 - b.M31) < 0.0001f && Math.Abs(a.M32 - b.M32) < 0.0001f && Math.Abs(a.M33 - b.M33) < 0.0001f && Math.Abs(a.M34 - b.M34) < 0.0001f &&
        Math.Abs(a.M41 - b.M41) < 0.0001f && Math.Abs(a.M42 - b.M42) < 0.0001f && Math.Abs(a.M43 - b.M43) < 0.0001f && Math.Abs(a.M44 - b.M44) < 0.0001f;
}
