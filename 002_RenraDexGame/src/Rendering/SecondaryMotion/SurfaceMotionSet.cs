/*
 * Holds one avatar's secondary motion: an instance for each surface-motion binding that has
 * visible meshes, plus rigid garment motions. The constructor decides whether breast motion is
 * allowed and pairs each binding with the visible meshes drawn from it. Advance runs at most once
 * per frame serial. It resets or steps each instance, gathering the GPU frames and active counts
 * that the renderer reads through Frames and RigidFrames.
 */
using System.Runtime.CompilerServices;
using RenraDex.Core.Modern;
using RenraDex.Game.Rendering.Hair;
using RenraDex.Game.Rendering.ModernAssets;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.SecondaryMotion;

/// <summary>Avatar-owned execution state. Lease lending never lends a body surface's state onward.</summary>
internal sealed class SurfaceMotionSet
{
    private readonly (HairMotionInstance Motion, LoadedMesh[] Meshes)[] _entries;
    private readonly List<HairGpuFrame> _frames = new();
    /// <summary>
    /// True only when the body declares a breast contract and every torso-covering package at this
    /// LOD declares the same contract.
    /// </summary>
    private readonly bool _breastAllowed;
    private readonly int _lod;
    /// <summary>
    /// The last frame serial advanced; -1 lets the first call always run.
    /// </summary>
    private long _lastFrame = -1;
    private readonly RigidHairMotionInstance[] _rigid;
    /// <summary>
    /// Filled by the rigid garment instances, which receive this dictionary when they are created.
    /// </summary>
    internal Dictionary<LoadedMesh, HairGpuFrame> RigidFrames { get; } = new();
    internal IReadOnlyList<HairGpuFrame> Frames => _frames;
    internal int ActiveHair { get; private set; }
    internal int ActiveBreastPrimitives { get; private set; }
    internal object GetSnapshot() => new
    {
        Hair = ActiveHair,
        Breast = ActiveBreastPrimitives,
        BreastContract = _breastAllowed,
        Lod = _lod,
        Instances = _entries.Select(e => new { Source = e.Motion.SourceMesh.SourceNodeName, Breast = e.Motion.IsBreastProxy, State = e.Motion.GetSnapshot() }).ToArray(),
        RigidGarments = _rigid.Select(r => r.GetSnapshot()).ToArray()
    };

    internal SurfaceMotionSet(LoadedModel body, IReadOnlyList<ModernEquipmentPackage> packages, IReadOnlyList<LoadedMesh> visible, int lod)
        : this(body, packages, visible, lod, null)
    {
    }

    internal SurfaceMotionSet(LoadedModel body, IReadOnlyList<ModernEquipmentPackage> packages, IReadOnlyList<LoadedMesh> visible, int lod, IReadOnlyList<ModernEquipmentRigidGroup>? rigidGroups)
    {
        _lod = lod;
        string? breastContract = SurfaceMotionAsset.For(body)?.BreastContract;
        _breastAllowed = breastContract is not null;
        foreach (var package in packages)
        {
            // A package matters here if any component is in the armor, garment or coat slot, or
            // hides the torso.
            if (package.Variant.Components.Any(c => c.Slot is "armor" or "garment" or "coat" ||
                c.HiddenBodyRegions.Contains(ModernBodyRegion.Torso)))
            {
                _breastAllowed &= SurfaceMotionAsset.For(package.ModelsByLod[_lod])?.BreastContract == breastContract;
            }
        }

        var list = new List<(HairMotionInstance, LoadedMesh[])>();
        // The body is handled first, then each package's model at the chosen LOD.
        foreach (var model in packages.Select(p => p.ModelsByLod[_lod]).Prepend(body))
        {
            if (SurfaceMotionAsset.For(model) is not { } asset) continue;
            foreach (var pair in asset.Bindings)
            {
                // A visible mesh belongs to a binding if it is the bound mesh, its LOD source, or
                // its secondary-motion source.
                var meshes = visible.Where(m => ReferenceEquals(m, pair.Key) || ReferenceEquals(m.LodSourceMesh, pair.Key) ||
                    ReferenceEquals(m.SecondaryMotionSourceMesh, pair.Key)).ToArray();
                if (meshes.Length == 0) continue;
                // Each instance is sized by the body skeleton's bone count, including those bound
                // from equipment models.
                list.Add((HairMotionInstance.CreateExplicit(pair.Value, body.Skeleton!.Bones.Count), meshes));
            }
        }
        _entries = list.ToArray();
        _frames.Capacity = _entries.Length;
        var rigid = new List<RigidHairMotionInstance>();
        foreach (var package in packages)
        {
            if (RigidHairMotionAsset.For(package.ModelsByLod[_lod]) is not { } asset) continue;
            // With no rigid groups given, no rigid motion is created.
            foreach (var group in rigidGroups ?? Array.Empty<ModernEquipmentRigidGroup>())
                if (asset.Matches(body, package.Variant.BodyProfile, group)) rigid.Add(new(asset, group, RigidFrames));
        }
        _rigid = rigid.ToArray();
    }
    internal void Advance(long frameSerial, SkinnedModelRenderer renderer, SkeletonAnimator animator, Matrix metres, float seconds, ModernMotionMode mode, uint entityUid, uint localUid, float distance, ModernPoseOverride? bodyPose, bool enabled = true)
    {
        // Repeated calls with the same serial return early, so the frames and counts from that
        // frame stay as they were.
        if (_lastFrame == frameSerial) return;
        _lastFrame = frameSerial;
        _frames.Clear();
        ActiveHair = ActiveBreastPrimitives = 0;
        // Full simulation is used only at LOD 0 or 1, within 12 units, and when the motion policy
        // accepts this entity.
        bool budget = _lod <= 1 && float.IsFinite(distance) && distance <= 12f &&
            ModernSecondaryMotionPolicy.ShouldSimulate(mode, ModernMotionSubject.Player, entityUid, 0, localUid);
        foreach (var (motion, meshes) in _entries)
        {
            if (!enabled)
            {
                motion.Reset();
                continue;
            }
            // Breast proxies are reset whenever the contract disallows them or the budget is off;
            // hair still runs without the budget.
            if (motion.IsBreastProxy && (!_breastAllowed || !budget))
            {
                motion.Reset();
                continue;
            }
            bool supported = true;
            foreach (LoadedMesh mesh in meshes)
            {
                // One mesh that cannot use the surface GPU path, or that the body pose overrides,
                // disables the whole instance for this frame.
                if (!renderer.CanUseSurfaceGpu(mesh, animator.BoneCount) ||
                    bodyPose?.TryGetForRenderMesh(mesh, out _, out _) == true) { supported = false; break; }
            }
            if (!supported) { motion.Reset(); continue; }
            motion.Configure(budget);
            // Counts rise only when a frame is actually produced, so a configured instance that
            // yields nothing is not counted.
            if (motion.TryPrepareSurfaceGpu(seconds, animator, metres, out var frame))
            {
                frame.BodyPose = bodyPose;
                _frames.Add(frame);
                if (motion.IsBreastProxy) ActiveBreastPrimitives++; else ActiveHair++;
            }
        }
        foreach (var r in _rigid)
        {
            // Rigid garments take the same enabled flag and budget, and each active one adds to
            // the hair count.
            r.Advance(renderer, animator, metres, seconds, budget, enabled);
            if (r.Active) ActiveHair++;
        }
    }
}
