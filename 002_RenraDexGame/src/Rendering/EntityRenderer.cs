/*
 * Produces posed vertex data for fully skinned meshes. The CPU path blends up to eight bone
 * influences per vertex. ModernPoseGeometry is cached on each mesh, and Prepare picks one path for
 * it: a cache-GPU frame, a hair-GPU frame, an eight-bone palette for a GPU effect, or CPU vertices
 * uploaded to a dynamic buffer. ModernPoseGeometryScope gives one draw exclusive use of a model's
 * prepared geometry through a nonzero scope id, prepares each qualifying mesh, and releases them
 * on Dispose. ModernPoseOverride supplies externally computed positions and normals, looked up
 * through LOD or secondary-motion source meshes and a fallback chain.
 */
using System.IO;
using RenraDex.Game.Rendering.Effects;
using RenraDex.Game.Rendering.Hair;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

public readonly struct VertexSkinInfluences
{
    public readonly Vector4 Joints0;
    public readonly Vector4 Weights0;
    public readonly Vector4 Joints1;
    public readonly Vector4 Weights1;

    public VertexSkinInfluences(
        Vector4 joints0,
        Vector4 weights0,
        Vector4 joints1,
        Vector4 weights1)
    {
        Joints0 = joints0;
        Weights0 = weights0;
        Joints1 = joints1;
        Weights1 = weights1;
    }

    /// <summary>
    /// Slots 0–3 read the first vector and 4–7 the second, with i &amp; 3 picking the component;
    /// for example, i = 6 reads Joints1.Z. Joint indices are stored as floats and truncated to int.
    /// </summary>
    public int Joint(int i) => (int)Component(i < 4 ? Joints0 : Joints1, i & 3);

    public float Weight(int i) => Component(i < 4 ? Weights0 : Weights1, i & 3);

    private static float Component(Vector4 v, int i) => i switch
    {
        0 => v.X,
        1 => v.Y,
        2 => v.Z,
        _ => v.W,
    };
}

public static class ModernMeshDeformation
{
    /// <summary>
    /// Blends the source position and normal over up to eight influences, skipping
    /// non-finite or non-positive weights and out-of-range joints. When no influence
    /// applies, the source vertex and normal are kept.
    /// </summary>
    public static void DeformVertex(
        LoadedMesh mesh,
        int index,
        Matrix[] boneMatrices,
        out Vector3 position,
        out Vector3 normal)
    {
        var source = mesh.SourceVertices[index];
        position = source.Position;
        normal = source.Normal;

        // An active vertex cache or missing influence data returns the unposed source vertex
        // without touching the bone matrices.
        if (mesh.VertexCacheActive || mesh.FullSkinInfluences is not { } influences) return;

        var influence = influences[index];
        var weightedPosition = Vector3.Zero;
        var weightedNormal = Vector3.Zero;
        var totalWeight = 0.0f;

        for (var i = 0; i < 8; i++)
        {
            var weight = influence.Weight(i);
            var joint = influence.Joint(i);
            if (!float.IsFinite(weight) || weight <= 0.0f || joint < 0 || joint >= boneMatrices.Length) continue;
            weightedPosition += Vector3.Transform(source.Position, boneMatrices[joint]) * weight;
            weightedNormal += Vector3.TransformNormal(source.Normal, boneMatrices[joint]) * weight;
            totalWeight += weight;
        }

        // Dividing by the summed weight renormalizes, so weights need not add to one: weights 0.5
        // and 0.25 on positions (2,0,0) and (4,0,0) give (1+1, 0, 0) / 0.75 = (2.667, 0, 0).
        if (totalWeight <= 1e-8f) return;
        position = weightedPosition / totalWeight;
        // If the weighted normals cancel to nearly zero length, the source normal is kept instead
        // of normalizing a degenerate vector.
        normal = weightedNormal.LengthSquared() > 1e-12f ? Vector3.Normalize(weightedNormal) : source.Normal;
    }

    /// <summary>
    /// Computes the box around all deformed vertices; a mesh without vertices
    /// keeps its stored bounds.
    /// </summary>
    public static BoundingBox ComputeBounds(LoadedMesh mesh, Matrix[] boneMatrices)
    {
        var vertices = mesh.SourceVertices;
        if (vertices is null || vertices.Length <= 0) return new BoundingBox(mesh.BoundsMin, mesh.BoundsMax);

        // Starting the corners at opposite infinities lets the first deformed vertex set both of
        // them.
        var min = new Vector3(float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity);
        for (var i = 0; i < vertices.Length; i++)
        {
            DeformVertex(mesh, i, boneMatrices, out var position, out _);
            min = Vector3.Min(min, position);
            max = Vector3.Max(max, position);
        }
        return new BoundingBox(min, max);
    }
}

/// <summary>
/// Posed geometry cached on one mesh and reused across draws. Each Prepare call ties it to a scope
/// id, and Deactivate or Dispose release it. The counters record how often each preparation path
/// and upload ran.
/// </summary>
public sealed class ModernPoseGeometry : IDisposable
{
    public Microsoft.Xna.Framework.Graphics.VertexPositionNormalTexture[] Vertices { get; private set; }
        = System.Array.Empty<Microsoft.Xna.Framework.Graphics.VertexPositionNormalTexture>();

    public DynamicVertexBuffer? Buffer { get; private set; }
    public int VertexCount { get; private set; }
    private Matrix[] _boneMatrices = System.Array.Empty<Matrix>();
    internal Matrix[] Skin8Palette { get; private set; } = System.Array.Empty<Matrix>();
    /// <summary>
    /// Scope whose vertices are currently in Buffer; zero means the buffer content belongs to no
    /// active preparation.
    /// </summary>
    private long _uploadedScopeId;
    internal long ScopeId;
    internal SkeletonAnimator? Animator;
    private CompiledSkinInfluences? _compiledSkin;
    private long _skin8ScopeId;
    /// <summary>
    /// Stored by Prepare so the EnsureCacheCpu and EnsureHairCpu paths can rerun it later without
    /// the caller passing these again.
    /// </summary>
    private Func<Vector2, Vector2>? _lastTransformUv;
    private GraphicsDevice? _lastDevice;

    public bool HasCurrentGpuBuffer
    {
        get
        {
            // Prepare resets the uploaded scope to zero before choosing a path, so GPU-frame,
            // palette and device-less preparations all leave this false.
            return ScopeId != 0
                && _uploadedScopeId == ScopeId
                && Buffer is { IsDisposed: false };
        }
    }

    public long PreparationCount { get; private set; }
    public long UploadCount { get; private set; }
    internal bool HasCurrentSkin8Palette => ScopeId != 0 && _skin8ScopeId == ScopeId;
    internal int Skin8BoneCount { get; private set; }
    public long Skin8PreparationCount { get; private set; }
    internal CacheGpuFrame? CacheFrame { get; private set; }
    public long CacheGpuPreparationCount { get; private set; }
    internal HairGpuFrame? HairFrame { get; private set; }
    public long HairGpuPreparationCount { get; private set; }

    /// <summary>
    /// Turns a cache-GPU preparation into CPU vertices by rerunning Prepare with the frame's
    /// materialized pose as override and no GPU effects. CacheFrame is set only by a Prepare in the
    /// current scope, which also stored the UV transform and device. Prepare then clears
    /// CacheFrame, so a second call does nothing.
    /// </summary>
    internal void EnsureCacheCpu(LoadedMesh mesh, SkeletonAnimator animator)
    {
        var frame = CacheFrame;
        if (frame is null) return;
        Prepare(
            ScopeId,
            mesh,
            animator,
            _lastTransformUv!,
            _lastDevice!,
            frame.MaterializeCpuPose(),
            null,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Same fallback as EnsureCacheCpu, but for a hair-GPU preparation.
    /// </summary>
    internal void EnsureHairCpu(LoadedMesh mesh, SkeletonAnimator animator)
    {
        var frame = HairFrame;
        if (frame is null) return;
        var pose = frame.MaterializeCpuPose();
        Prepare(
            ScopeId,
            mesh,
            animator,
            _lastTransformUv!,
            _lastDevice!,
            pose,
            null,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Paths are tried in a fixed order: cache GPU, hair GPU, eight-bone palette, then CPU
    /// vertices. The first that accepts the mesh returns early. A cache or hair frame that cannot
    /// go to the GPU replaces poseOverride with its own CPU pose.
    /// </summary>
    internal void Prepare(
        long scopeId,
        LoadedMesh mesh,
        SkeletonAnimator animator,
        Func<Vector2, Vector2> transformUv,
        GraphicsDevice? graphicsDevice,
        ModernPoseOverride? poseOverride,
        ModernSkin8Effect? skin8 = null,
        HairGpuFrame? hairFrame = null,
        HairGpuEffect? hairGpu = null,
        CacheGpuFrame? cacheFrame = null,
        CacheGpuEffect? cacheGpu = null)
    {
        // Every per-scope marker is cleared first, so an early return leaves only the marker of
        // the path it took.
        ScopeId = scopeId;
        CacheFrame = null;
        HairFrame = null;
        _lastTransformUv = transformUv;
        _lastDevice = graphicsDevice;
        _uploadedScopeId = 0;
        _skin8ScopeId = 0;
        Skin8BoneCount = 0;
        Animator = animator;
        var sourceVertices = mesh.SourceVertices;
        VertexCount = sourceVertices.Length;
        // The cache path needs the frame to contain this mesh, have data for it, and the effect to
        // accept the mesh's GPU vertex cache; otherwise the frame's CPU pose replaces any supplied
        // override.
        if (cacheFrame?.ContainsMesh(mesh) == true)
        {
            if (cacheFrame.TryGet(mesh, out _) && cacheGpu?.CanPrepare(mesh, mesh.CachedVertexGpu) == true)
            {
                CacheFrame = cacheFrame;
                CacheGpuPreparationCount++;
                return;
            }
            poseOverride = cacheFrame.MaterializeCpuPose();
        }
        if (hairFrame is { IsReady: true } && hairFrame.Matches(mesh))
        {
            // A frame whose CPU data is ready, or an effect that cannot handle this mesh and bone
            // count, falls through to the CPU path using the frame's pose.
            if (!hairFrame.CpuReady && hairGpu?.CanPrepare(mesh, animator.BoneCount) == true)
            {
                HairFrame = hairFrame;
                HairGpuPreparationCount++;
                return;
            }
            poseOverride = hairFrame.MaterializeCpuPose();
        }
        ModernPoseOverride.MeshPose posePair = default;
        var sourceLayoutOverride = false;
        var hasOverride = poseOverride is not null && poseOverride.TryGetForRenderMesh(
            mesh,
            out posePair,
            out sourceLayoutOverride);
        // A pose found through the LOD source mesh is in that mesh's layout, so its arrays must
        // match the source vertex count, not this mesh's.
        var expectedPoseVertexCount = sourceLayoutOverride
            ? mesh.LodSourceMesh!.SourceVertices.Length
            : VertexCount;
        if (hasOverride
            && (posePair.Positions.Length != expectedPoseVertexCount
                || posePair.Normals.Length != expectedPoseVertexCount))
            throw new InvalidDataException("Physical mesh binding no longer matches its vertex count.");

        // The eight-bone path keeps no CPU vertices or buffer; it only publishes a palette and
        // bone count for the GPU effect.
        if (skin8?.CanPrepare(mesh, animator.BoneCount, hasOverride) == true)
        {
            Skin8BoneCount = animator.BoneCount;
            // With an identity initial matrix and no base matrices, the animator's skin matrices
            // are used directly. Otherwise each entry is InitialMatrix × skin × base, with
            // identity past the base list, written into the mesh's own palette array.
            if (mesh.InitialMatrix == Matrix.Identity && mesh.BoneBaseMatrices.Count == 0)
                Skin8Palette = animator.SkinMatrices;
            else
            {
                Skin8Palette = mesh.ModernSkin8.Palette;
                for (var i = 0; i < Skin8BoneCount; i++)
                {
                    Skin8Palette[i] = mesh.InitialMatrix
                        * animator.GetSkinMatrix(i)
                        * (i < mesh.BoneBaseMatrices.Count ? mesh.BoneBaseMatrices[i] : Matrix.Identity);
                }
            }
            _skin8ScopeId = scopeId;
            Skin8PreparationCount++;
            return;
        }

        // The vertex array only grows, so it can be longer than VertexCount; readers must stop at
        // VertexCount.
        if (Vertices.Length < VertexCount) Vertices = new VertexPositionNormalTexture[VertexCount];
        if (!hasOverride && !mesh.VertexCacheActive && mesh.FullSkinInfluences is not null)
        {
            if (_boneMatrices.Length != animator.BoneCount) _boneMatrices = new Matrix[animator.BoneCount];
            for (var b = 0; b < _boneMatrices.Length; b++)
            {
                // Same composition as the palette path; under XNA's row-vector convention the
                // initial matrix is applied first and the base matrix last.
                _boneMatrices[b] = mesh.InitialMatrix * animator.GetSkinMatrix(b)
                    * (b < mesh.BoneBaseMatrices.Count ? mesh.BoneBaseMatrices[b] : Matrix.Identity);
            }
            // The compiled influences are rebuilt only when the influence data or bone count no
            // longer match.
            if (_compiledSkin is null || !_compiledSkin.Matches(mesh.FullSkinInfluences, animator.BoneCount))
                _compiledSkin = new CompiledSkinInfluences(mesh.FullSkinInfluences, animator.BoneCount);
        }

        // Same condition as the block above, so the compiled skin and bone matrices exist whenever
        // this is true. In the remaining non-override case, DeformVertex returns the source vertex
        // before reading the bone matrices.
        var compiledFast = !hasOverride && !mesh.VertexCacheActive && mesh.FullSkinInfluences is not null;
        for (var i = 0; i < VertexCount; i++)
        {
            Vector3 position, normal;
            if (hasOverride)
            {
                // For a source-layout pose, each LOD vertex maps to its source-mesh vertex index.
                var index = sourceLayoutOverride ? mesh.LodSourceVertexIndices[i] : i;
                position = posePair.Positions[index];
                normal = posePair.Normals[index];
            }
            else if (compiledFast)
                _compiledSkin!.DeformVertex(mesh, i, _boneMatrices, out position, out normal);
            else ModernMeshDeformation.DeformVertex(mesh, i, _boneMatrices, out position, out normal);
            // A near-zero normal is replaced by Vector3.Up, so every stored normal has unit
            // length.
            if (normal.LengthSquared() > 0.0001f) normal.Normalize(); else normal = Vector3.Up;
            Vertices[i] = new VertexPositionNormalTexture(position, normal, transformUv(sourceVertices[i].TextureCoordinate));
        }

        PreparationCount++;
        // Without a device only CPU vertices exist, and HasCurrentGpuBuffer stays false.
        if (graphicsDevice is null) return;
        // The buffer is recreated only when missing, disposed, too small or created on another
        // device; otherwise a larger buffer is reused.
        if (Buffer is null
            || Buffer.IsDisposed
            || Buffer.VertexCount < VertexCount
            || Buffer.GraphicsDevice != graphicsDevice)
        {
            Buffer?.Dispose();
            Buffer = new DynamicVertexBuffer(
                graphicsDevice,
                typeof(VertexPositionNormalTexture),
                VertexCount,
                BufferUsage.WriteOnly);
        }
        // Discard lets the driver hand back fresh storage instead of waiting for draws still
        // reading the previous contents.
        Buffer.SetData(Vertices, 0, VertexCount, SetDataOptions.Discard);
        UploadCount++;
        _uploadedScopeId = scopeId;
    }

    internal void Deactivate(long scopeId)
    {
        // Only the scope that prepared this geometry can release it, so an older scope's Dispose
        // leaves a newer preparation intact. Buffers and arrays are kept for reuse.
        if (ScopeId != scopeId) return;
        ScopeId = 0;
        Animator = null;
        CacheFrame = null;
        HairFrame = null;
        _lastTransformUv = null;
        _lastDevice = null;
    }

    public void Dispose()
    {
        ScopeId = 0;
        Animator = null;
        Buffer?.Dispose();
        Buffer = null;
        Vertices = System.Array.Empty<VertexPositionNormalTexture>();
        _boneMatrices = System.Array.Empty<Matrix>();
        _compiledSkin = null;
        Skin8Palette = System.Array.Empty<Matrix>();
        _skin8ScopeId = 0;
        Skin8BoneCount = 0;
        CacheFrame = null;
        HairFrame = null;
        _lastTransformUv = null;
        _lastDevice = null;
        VertexCount = 0;
    }
}

/// <summary>Couples posed geometry and its bone palette to the draw call that consumes it.</summary>
public readonly struct ModernPoseGeometryScope : IDisposable
{
    /// <summary>
    /// Shared by all scopes and advanced atomically, so each Begin gets a distinct id.
    /// </summary>
    private static long _nextScopeId;
    private readonly LoadedModel? _model;
    private readonly IReadOnlyList<LoadedMesh>? _meshes;
    private readonly long _scopeId;
    private ModernPoseGeometryScope(LoadedModel model, IReadOnlyList<LoadedMesh> meshes, long scopeId)
    {
        _model = model;
        _meshes = meshes;
        _scopeId = scopeId;
    }

    public static ModernPoseGeometryScope Begin(
        LoadedModel model,
        SkeletonAnimator animator,
        Func<Vector2, Vector2> transformUv,
        GraphicsDevice? graphicsDevice = null)
        => BeginCore(model, animator, transformUv, graphicsDevice, null);

    public static ModernPoseGeometryScope BeginWithOverride(
        LoadedModel model,
        SkeletonAnimator animator,
        Func<Vector2, Vector2> transformUv,
        GraphicsDevice graphicsDevice,
        ModernPoseOverride poseOverride)
    {
        ArgumentNullException.ThrowIfNull(poseOverride);
        return BeginCore(model, animator, transformUv, graphicsDevice, poseOverride);
    }

    public static ModernPoseGeometryScope BeginSelected(
        LoadedModel model,
        IReadOnlyList<LoadedMesh> selectedMeshes,
        SkeletonAnimator animator,
        Func<Vector2, Vector2> transformUv,
        GraphicsDevice? graphicsDevice = null,
        ModernPoseOverride? poseOverride = null)
        => BeginCore(
            model,
            animator,
            transformUv,
            graphicsDevice,
            poseOverride,
            selectedMeshes);

    internal static ModernPoseGeometryScope BeginSelectedSkin8(
        LoadedModel model,
        IReadOnlyList<LoadedMesh> meshes,
        SkeletonAnimator animator,
        Func<Vector2, Vector2> transformUv,
        GraphicsDevice graphicsDevice,
        ModernPoseOverride? poseOverride,
        ModernSkin8Effect? skin8)
        => BeginCore(
            model,
            animator,
            transformUv,
            graphicsDevice,
            poseOverride,
            meshes,
            skin8);

    internal static ModernPoseGeometryScope BeginSelectedGpu(
        LoadedModel model,
        IReadOnlyList<LoadedMesh> meshes,
        SkeletonAnimator animator,
        Func<Vector2, Vector2> transformUv,
        GraphicsDevice graphicsDevice,
        ModernPoseOverride? poseOverride,
        ModernSkin8Effect? skin8,
        HairGpuFrame? hairFrame,
        HairGpuEffect? hairGpu)
        => BeginCore(
            model,
            animator,
            transformUv,
            graphicsDevice,
            poseOverride,
            meshes,
            skin8,
            hairFrame,
            hairGpu);

    internal static ModernPoseGeometryScope BeginSelectedCacheGpu(
        LoadedModel model,
        IReadOnlyList<LoadedMesh> meshes,
        SkeletonAnimator animator,
        Func<Vector2, Vector2> transformUv,
        GraphicsDevice graphicsDevice,
        ModernPoseOverride? poseOverride,
        ModernSkin8Effect? skin8,
        HairGpuFrame? hairFrame,
        HairGpuEffect? hairGpu,
        CacheGpuFrame? cacheFrame = null,
        CacheGpuEffect? cacheGpu = null,
        IReadOnlyList<HairGpuFrame>? surfaceFrames = null)
        => BeginCore(
            model,
            animator,
            transformUv,
            graphicsDevice,
            poseOverride,
            meshes,
            skin8,
            hairFrame,
            hairGpu,
            cacheFrame,
            cacheGpu,
            surfaceFrames);

    internal static ModernPoseGeometryScope BeginSelectedSurfaceGpu(
        LoadedModel model,
        IReadOnlyList<LoadedMesh> meshes,
        SkeletonAnimator animator,
        Func<Vector2, Vector2> transformUv,
        GraphicsDevice graphicsDevice,
        ModernPoseOverride? poseOverride,
        ModernSkin8Effect? skin8,
        IReadOnlyList<HairGpuFrame> frames,
        HairGpuEffect? hairGpu)
        => BeginCore(
            model,
            animator,
            transformUv,
            graphicsDevice,
            poseOverride,
            meshes,
            skin8,
            null,
            hairGpu,
            null,
            null,
            frames);

    private static ModernPoseGeometryScope BeginCore(
        LoadedModel model,
        SkeletonAnimator animator,
        Func<Vector2, Vector2> transformUv,
        GraphicsDevice? graphicsDevice,
        ModernPoseOverride? poseOverride,
        IReadOnlyList<LoadedMesh>? selectedMeshes = null,
        ModernSkin8Effect? skin8 = null,
        HairGpuFrame? hairFrame = null,
        HairGpuEffect? hairGpu = null,
        CacheGpuFrame? cacheFrame = null,
        CacheGpuEffect? cacheGpu = null,
        IReadOnlyList<HairGpuFrame>? surfaceFrames = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(animator);
        ArgumentNullException.ThrowIfNull(transformUv);
        // A model already claimed by an undisposed scope cannot be claimed again.
        if (model.PreparedModernScopeId != 0)
            throw new InvalidOperationException("An entity draw already owns this model's prepared geometry.");

        var meshes = selectedMeshes ?? model.Meshes;
        foreach (var mesh in meshes)
        {
            // A selected mesh whose shared geometry is still held by another scope also blocks
            // this scope, even when this model is free.
            if (mesh.UseFullSkinning
                && mesh.SharedModernPose is { ScopeId: not 0 })
            {
                throw new InvalidOperationException("An entity draw already owns this model's prepared geometry.");
            }
        }
        var scopeId = System.Threading.Interlocked.Increment(ref _nextScopeId);
        // Zero means "no scope", so if the counter wraps to zero the next value is taken.
        if (scopeId == 0) scopeId = System.Threading.Interlocked.Increment(ref _nextScopeId);
        var scope = new ModernPoseGeometryScope(model, meshes, scopeId);
        // The model is claimed before any preparation, so a failure inside Prepare is undone by
        // the Dispose in the catch.
        model.PreparedModernMeshes = meshes;
        model.PreparedModernScopeId = scopeId;
        try
        {
            foreach (var mesh in meshes)
            {
                if (!mesh.UseFullSkinning
                    || mesh.SourceVertices is not { Length: > 0 })
                {
                    continue;
                }

                // Geometry is created lazily on first use and stays on the mesh.
                var geometry = mesh.SharedModernPose ??= new ModernPoseGeometry();
                // A mesh listed twice is prepared only once per scope.
                if (geometry.ScopeId == scopeId) continue;
                var frame = hairFrame;
                // The first surface frame that matches this mesh replaces the shared hair frame
                // for it.
                if (surfaceFrames is not null)
                {
                    for (var i = 0; i < surfaceFrames.Count; i++)
                    {
                        if (surfaceFrames[i].Matches(mesh))
                        {
                            frame = surfaceFrames[i];
                            break;
                        }
                    }
                }
                geometry.Prepare(
                    scopeId,
                    mesh,
                    animator,
                    transformUv,
                    graphicsDevice,
                    poseOverride,
                    skin8,
                    frame,
                    hairGpu,
                    cacheFrame,
                    cacheGpu);
            }
            return scope;
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    public static bool IsPrepared(LoadedModel model, SkeletonAnimator animator)
    {
        // True only when at least one mesh uses full skinning and every such mesh is prepared for
        // this same animator.
        if (animator is null) return false;
        var exposedSkinning = false;
        foreach (var mesh in model.PreparedModernMeshes ?? model.Meshes)
        {
            if (!mesh.UseFullSkinning) continue;
            exposedSkinning = true;
            if (!TryGet(mesh, animator, out _)) return false;
        }
        return exposedSkinning;
    }

    public static bool TryGet(LoadedMesh mesh, SkeletonAnimator animator, out ModernPoseGeometry? geometry)
    {
        // The animator is compared by reference, so geometry prepared for one animator is not
        // reported for another.
        if (mesh.UseFullSkinning
            && mesh.SharedModernPose is { ScopeId: not 0 } shared
            && ReferenceEquals(shared.Animator, animator))
        {
            geometry = shared;
            return true;
        }
        geometry = null;
        return false;
    }

    public void Dispose()
    {
        // A default-constructed scope holds no meshes, so disposing it does nothing.
        if (_meshes is null) return;
        for (var i = 0; i < _meshes.Count; i++)
            _meshes[i].SharedModernPose?.Deactivate(_scopeId);
        // The model is released only if this scope still owns it.
        if (_model is not null && _model.PreparedModernScopeId == _scopeId)
        {
            _model.PreparedModernScopeId = 0;
            _model.PreparedModernMeshes = null;
        }
    }
}

/// <summary>Posed positions and normals per render mesh, with an optional fallback chain.</summary>
public sealed class ModernPoseOverride
{
    /// <summary>
    /// Keyed by mesh instance; each mesh may be added once.
    /// </summary>
    private readonly Dictionary<LoadedMesh, MeshPose> _meshes = [];
    private ModernPoseOverride? _fallback;

    public ModernPoseOverride() { }

    public void Add(LoadedMesh mesh, Vector3[] positions, Vector3[] normals)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(normals);
        var source = mesh.SourceVertices;
        if (source is null || source.Length <= 0
            || positions.Length != source.Length
            || normals.Length != source.Length)
        {
            throw new ArgumentException("Physical output must match the render mesh vertex count.");
        }
        // Dictionary.Add throws when the mesh already has a pose, so a second Add for it fails.
        _meshes.Add(mesh, new MeshPose(positions, normals));
    }

    public void UseFallback(ModernPoseOverride fallback)
    {
        // Walks the proposed chain; for example, after B.UseFallback(A), calling A.UseFallback(B)
        // reaches A and throws.
        for (var cursor = fallback; cursor is not null; cursor = cursor._fallback)
            if (ReferenceEquals(cursor, this)) throw new ArgumentException("Pose fallback cannot form a cycle.", nameof(fallback));
        _fallback = fallback;
    }

    internal bool TryGetForRenderMesh(
        LoadedMesh mesh,
        out MeshPose pose,
        out bool sourceLayout)
    {
        // Lookup order is the mesh itself, then its secondary-motion source for non-LOD meshes
        // (same layout), then its LOD source (source layout), then the fallback chain.
        sourceLayout = false;
        if (_meshes.TryGetValue(mesh, out pose)) return true;
        if (mesh.LodSourceMesh is null
            && mesh.SecondaryMotionSourceMesh is { } sourceSecondaryMesh
            && _meshes.TryGetValue(sourceSecondaryMesh, out pose))
        {
            return true;
        }
        if (mesh.LodSourceMesh is { } sourceMesh && _meshes.TryGetValue(sourceMesh, out pose))
        {
            sourceLayout = true;
            return true;
        }
        if (_fallback is not null) return _fallback.TryGetForRenderMesh(mesh, out pose, out sourceLayout);
        pose = default;
        return false;
    }

    /// <summary>
    /// Unlike TryGetForRenderMesh, this matches only the exact mesh, through the fallback chain,
    /// with no source-mesh lookup.
    /// </summary>
    internal bool TryGet(LoadedMesh mesh, out MeshPose pose)
    {
        if (_meshes.TryGetValue(mesh, out pose)) return true;
        if (_fallback is not null) return _fallback.TryGet(mesh, out pose);
        pose = default;
        return false;
    }

    internal readonly record struct MeshPose(Vector3[] Positions, Vector3[] Normals);
}
