/*
 * Represents equipment assembled onto a body. A selection owns coverage mesh views and keeps track
 * of the motion and effects instances it creates. Rigid groups place socketed meshes in the world
 * using the body's animator. Each instance receives the selection's body and packages, plus a
 * callback that removes it from the selection's tracking set. Disposing the selection disposes
 * every instance still tracked, then the views. A rigid group can be moved to another joint for
 * presentation and later reset to its socket.
 */
using RenraDex.Core.Modern;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenraDex.Game.Rendering.ModernAssets;
public readonly record struct ModernEquipmentPlacement(string PackageId, byte AttachmentSlot = 0);
public sealed class ModernEquipmentSelection : IDisposable
{
    private readonly IReadOnlyList<ModernCoverageMeshView> _views;
    /// <summary>
    /// Live instances from the Create methods; each instance gets a callback that removes it from
    /// its set.
    /// </summary>
    private readonly HashSet<ModernEquipmentMotionInstance> _motionInstances = new();
    private readonly HashSet<ModernEquipmentEffectsInstance> _effectInstances = new();
    private bool _disposed;
    private readonly LoadedModel _body;
    private readonly IReadOnlyList<ModernEquipmentMotionBinding> _motion;
    private readonly IReadOnlyList<ModernEquipmentPackage> _effectOwners;
    public int CoverageViewCount => _views.Count;
    /// <summary>
    /// True when there are no views, since All over an empty list is true.
    /// </summary>
    public bool CoverageGpuReady => _views.All(v => v.IsGpuReady);
    public void PrepareCoverageGpu(GraphicsDevice device)
    {
        foreach (var view in _views) view.PrepareGpu(device);
    }

    internal RenraDex.Game.Rendering.SecondaryMotion.SurfaceMotionSet CreateSurfaceMotionInstance()
        => new(_body, _effectOwners, SkinnedMeshes, Lod, RigidGroups);
    public ModernEquipmentEffectsInstance CreateEffectsInstance(ModernEquipmentEffectsBudget budget)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The lambda lets the instance drop itself from _effectInstances, so Dispose only reaches
        // instances that have not yet called it.
        var instance = new ModernEquipmentEffectsInstance(_body, _effectOwners, RigidGroups, budget, i => _effectInstances.Remove(i));
        _effectInstances.Add(instance);
        return instance;
    }
    public ModernEquipmentMotionInstance CreateMotionInstance(ModernEquipmentMotionBudget budget)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var instance = new ModernEquipmentMotionInstance(_body, _motion, budget, i => _motionInstances.Remove(i));
        _motionInstances.Add(instance);
        return instance;
    }
    internal ModernEquipmentSelection(string[] ids, List<LoadedMesh> skin, List<ModernEquipmentRigidGroup> rigid,
        ModernBodyRegion[] visible, ModernEquipmentPlan plan, int lod,
        IReadOnlyList<ModernCoverageMeshView> views, LoadedModel body,
        IReadOnlyList<ModernEquipmentMotionBinding> motion,
        IReadOnlyList<ModernEquipmentPackage> effectOwners)
    { _body = body; _motion = motion; _effectOwners = effectOwners;
      // SingleOrDefault throws if more than one package has a non-empty fit list, and yields null
      // when none does.
      ArmPoseFits = effectOwners.Select(package => package.Variant.ArmPoseFits).SingleOrDefault(fits => fits.Count != 0);
        _views = views;
        PackageIds = Array.AsReadOnly(ids); SkinnedMeshes = skin.AsReadOnly(); RigidGroups = rigid.AsReadOnly();
        VisibleBodyRegions = Array.AsReadOnly(visible); Plan = plan; Lod = lod;
        // The totals cover skinned meshes plus every mesh of every rigid group. The lazy sequence
        // is enumerated once per count.
        var meshes = skin.Concat(rigid.SelectMany(g => g.Meshes));
        VertexCount = ModernWardrobeAssembly.Vertices(meshes);
        TriangleCount = ModernWardrobeAssembly.Triangles(meshes);
    }
    public void Dispose()
    {
        // Repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;
        // Iterate over copies, because an instance's removal callback would otherwise change the
        // set during enumeration.
        foreach (var instance in _motionInstances.ToArray()) instance.Dispose();
        foreach (var instance in _effectInstances.ToArray()) instance.Dispose();
        foreach (var view in _views) view.Dispose();
    }
    public IReadOnlyList<string> PackageIds { get; }
    public IReadOnlyList<RenraDex.Core.Modern.ModernArmPoseFit> ArmPoseFits { get; }
    public IReadOnlyList<LoadedMesh> SkinnedMeshes { get; }
    public IReadOnlyList<ModernEquipmentRigidGroup> RigidGroups { get; }
    public IReadOnlyList<ModernBodyRegion> VisibleBodyRegions { get; }
    public ModernEquipmentPlan Plan { get; }
    public int Lod { get; }
    public int VertexCount { get; }
    public int TriangleCount { get; }
}
public sealed class ModernEquipmentRigidGroup
{
    private readonly LoadedSkeleton _skeleton;
    private readonly ModernEquipmentPackage _owner;
    private int? _presentationJoint;
    private Matrix _presentationLocal;
    public string PieceId { get; }
    public string ComponentId { get; }
    public string PackageId => _owner.Id;
    public string PackageAssetId => _owner.Definition.AssetId;
    public string PackageRevision => _owner.Definition.Revision;
    public string Socket { get; }
    public byte AttachmentSlot { get; }
    public int JointIndex { get; }
    public Matrix SocketLocalTransform { get; }
    public Matrix FitTransform { get; }
    public IReadOnlyList<LoadedMesh> Meshes { get; }
    internal ModernEquipmentRigidGroup(ModernEquipmentPackage owner, string pieceId, string componentId, string socket,
        int joint, Matrix local, LoadedSkeleton skeleton, LoadedMesh[] meshes, byte attachmentSlot = 0,
        Matrix? fit = null)
    { _owner = owner; _skeleton = skeleton; PieceId = pieceId; Socket = socket; JointIndex = joint;
      ComponentId = componentId;
      SocketLocalTransform = local; Meshes = Array.AsReadOnly(meshes); AttachmentSlot = attachmentSlot;
        // With no fit supplied, the group uses identity, leaving the socket transform unchanged.
        FitTransform = fit ?? Matrix.Identity; }

    /// <summary>
    /// Applied left to right under XNA's row-vector convention: the local offset, then the joint's
    /// world pose, then the avatar's world matrix. It throws if the owning package is disposed or
    /// the animator drives a different skeleton.
    /// </summary>
    public Matrix GetWorldTransform(SkeletonAnimator animator, Matrix avatarWorld)
    {
        _owner.ThrowIfDisposed();
        if (animator == null || animator.Skeleton != _skeleton)
            throw new InvalidDataException("Equipment requires the body's animator.");
        ModernEquipmentRigBinding.RequireAffine(avatarWorld);
        // While a presentation joint is set, it replaces both the socket joint and the socket
        // offset. FitTransform is not part of this product.
        var local = _presentationJoint is null ? SocketLocalTransform : _presentationLocal;
                return local * animator.GetBoneWorldTransform(_presentationJoint ?? JointIndex) * avatarWorld;
    }

    /// <summary>Replaces only reversible presentation animation. Revision
    /// socket and fit semantics remain immutable asset metadata.</summary>
    internal void ResetPresentationAttachment() => _presentationJoint = null;

    internal void SetPresentationAttachment(int joint, Matrix local)
    {
        // The uint cast also rejects negatives, for example -1 becomes 4294967295, which fails the
        // bounds check.
        if ((uint)joint >= _skeleton.Bones.Count)
            throw new InvalidDataException("Unknown presentation joint.");
        ModernEquipmentRigBinding.RequireAffine(local);
        // ResetPresentationAttachment clears only the joint. The stale _presentationLocal is
        // ignored until the next Set call overwrites it.
        _presentationJoint = joint;
        _presentationLocal = local;
    }
}
