/*
 * Provides the male-companion side of the character model manager (draw, load-status and teardown
 * calls), the setup that attaches animation to a freshly loaded NPC model, and the data types
 * those loads pass around. Companion calls read three shared stores: `_maleDrawData` for models
 * ready to draw, `_maleInstances` for the live entity each uid maps to, and `_maleAssets` for
 * loads in progress. On a map change `ResetMaleCompanionLoadsForMap` drops unfinished loads; at
 * teardown `DisposeMaleCompanions` releases everything. `LoadNpcAnimationData` runs after a model
 * is loaded and picks one of several animation set-ups, recording the choice in `NpcModelData`.
 * Background loads carry their results in `NpcBackgroundLoadResult` and can be cancelled through
 * `NpcLoadRequest`.
 */
using System.Collections.Concurrent;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Models.C3;
using RenraDex.Core.Models.Entities;
using RenraDex.Game.Rendering.Animation;

namespace RenraDex.Game.Rendering;

public partial class CharacterModelManager : IDisposable
{
    // LOD configuration
    public static float LodDistance1 { get; set; } = 80f * 8f;   // Beyond this: LOD1
    /// <summary>
    /// Both thresholds are written as a base value times 8, so they start at 640 and 1280. Being
    /// static, a change applies to every manager at once.
    /// </summary>
    public static float LodDistance2 { get; set; } = 160f * 8f;  // Beyond this: LOD2

    /// <summary>
    /// Flattens the matrix row by row, giving 16 floats from M11 through M44. Each call allocates a
    /// new array.
    /// </summary>
    internal static float[] MatrixToFloatArray(Matrix m) => new[]
    {
        m.M11, m.M12, m.M13, m.M14,
        m.M21, m.M22, m.M23, m.M24,
        m.M31, m.M32, m.M33, m.M34,
        m.M41, m.M42, m.M43, m.M44
    };

    /// <summary>
    /// Measures how many pixels tall a companion appears on screen. The model height is scaled the
    /// same way as in drawing; the base point and the top point are each projected through
    /// View*Projection. It returns +infinity when the mesh has no draw data or model, or when the
    /// viewport height is zero or negative.
    /// </summary>
    public float GetCompanionProjectedHeight(int meshId, Vector3 worldPosition, float modelScale, int viewportHeight)
    {
        if (!_maleDrawData.TryGetValue(meshId, out var data) || data.Model == null || viewportHeight <= 0)
            return float.PositiveInfinity;
        // BoundsSize.Y is multiplied by 100, by the per-entity scale and by LiveCompanionScale,
        // matching the scale that DrawMaleCompanion passes to DrawNpcCore.
        float worldHeight = data.Model.BoundsSize.Y * 100f * modelScale * LiveCompanionScale;
        var transform = _skinnedRenderer.View * _skinnedRenderer.Projection;
        var origin = Vector4.Transform(new Vector4(worldPosition, 1f), transform);
        var top = Vector4.Transform(new Vector4(worldPosition + Vector3.Up * worldHeight, 1f), transform);
        // A W of zero or less means the point is at or behind the camera plane. Dividing by it
        // would give a meaningless or flipped Y, so this case is reported as +infinity.
        if (origin.W <= 0f || top.W <= 0f) return float.PositiveInfinity;
        float originScreenY = origin.Y / origin.W;
        float topScreenY = top.Y / top.W;
        // NDC Y spans 2 units over the full viewport, so half the viewport height converts NDC to
        // pixels. For example, a 0.5 NDC span on a 1080-pixel viewport gives 0.5 * 1080 * 0.5 =
        // 270 pixels.
        return MathF.Abs(topScreenY - originScreenY) * viewportHeight * 0.5f;
    }

    /// <summary>
    /// True only when an instance exists for the uid and it reports IsAttackLocked. An unknown uid
    /// gives false.
    /// </summary>
    public bool IsCompanionAttackLocked(uint uid) => _maleInstances.Get(uid)?.IsAttackLocked == true;
    /// <summary>
    /// Also drops the uid from the GPU cache demand set, if that set exists, so the removed entity
    /// no longer holds cached GPU data.
    /// </summary>
    public void RemoveMaleCompanion(uint uid) { _maleInstances.Remove(uid); _companionGpuCacheDemand?.Remove(uid); }
    /// <summary>
    /// Builds a diagnostic anonymous object for one uid. Each field looks the instance up again.
    /// For an unknown uid, nullable fields are null, the counters are 0 and both loaded flags are
    /// false. DrawnVertices sums SourceVertices lengths over SelectedMeshes only.
    /// </summary>
    public object GetMaleCompanionSnapshot(uint uid) => new
    {
        EntityId = uid,
        MeshId = _maleInstances.MeshIdFor(uid),
        State = _maleInstances.Get(uid)?.State,
        AnimationTime = _maleInstances.Get(uid)?.Animator.AnimationTime,
        Duration = _maleInstances.Get(uid)?.Animator.CurrentAnimation?.Duration,
        BakedPoseMiB = _maleInstances.Get(uid)?.BakedPoseResidentBytes ?? 0L,
        LodLevel = _maleInstances.Get(uid)?.RenderLodLevel ?? 0,
        DrawnVertices = _maleInstances.Get(uid)?.SelectedMeshes.Sum(m => m.SourceVertices?.Length ?? 0) ?? 0,
        AttackLocked = _maleInstances.Get(uid)?.IsAttackLocked == true,
        AttackAnchor = _maleInstances.Get(uid)?.AttackRenderAnchor is { } anchor ? new { X = anchor.X, Y = anchor.Y, Z = anchor.Z } : null,
        Hair = _maleInstances.Get(uid)?.Hair?.GetSnapshot(),
        HasCpuCloth = _maleInstances.Get(uid)?.Cloth != null,
        Cloth = _maleInstances.Get(uid)?.Cloth?.GetSnapshot(),
        FullyLoaded = _maleInstances.MeshIdFor(uid) is int m && IsFullCompanionReady(m),
        SkinnedLoaded = _maleInstances.MeshIdFor(uid) is int skinnedMesh && IsMaleCompanionReady(skinnedMesh)
    };
    /// <summary>
    /// An existing asset reports its own progress. Otherwise the status is "Queued" if a load
    /// request is recorded and "NotRequested" if not, with every counter zero.
    /// </summary>
    public CompanionLoadProgress GetCompanionLoadProgress(int meshId)
        => _maleAssets.TryGetValue(meshId, out var asset) ? asset.ReadLoadProgress()
            : new CompanionLoadProgress(_maleLoadRequests.ContainsKey(meshId) ? "Queued" : "NotRequested", 0, 0, 0, 0, 0, 0);
    /// <summary>
    /// Null when no asset has been created for the mesh id.
    /// </summary>
    public object? GetCompanionPreparationProfile(int meshId)
        => _maleAssets.GetValueOrDefault(meshId)?.CpuPreparationProfile;
    /// <summary>
    /// Returns one row per mesh id in LiveCompanionProfile.MeshIds. Status uses the same order of
    /// precedence as GetCompanionLoadProgress. Permanent is the recorded request value, or the
    /// default when none exists. DrainingLoads is the same global count repeated on every row.
    /// </summary>
    public object GetMaleCompanionLoadSnapshot() => LiveCompanionProfile.MeshIds.Select(id => new
    { MeshId = id, Status = _maleAssets.TryGetValue(id, out var a) ? a.Status : _maleLoadRequests.ContainsKey(id) ? "Queued" : "NotRequested",
      Failure = _maleAssets.GetValueOrDefault(id)?.FailureReason, Permanent = _maleLoadRequests.GetValueOrDefault(id), GpuProgress = _maleAssets.GetValueOrDefault(id)?.GpuProgress, DrainingLoads = _maleDrainingLoads.Count }).ToArray();
    public static float CompanionDirectionToRotation(ConquerAngle direction)
    {
        // The tile step for the direction is mapped to world X/Z the way isometric tiles are laid
        // out: 32 half-width and 16 half-depth, with depth scaled by DepthScale.
        int dx = DirectionHelper.GetDeltaX(direction), dy = DirectionHelper.GetDeltaY(direction);
        const float halfWidth = 32f, halfDepth = 16f;
        float x = (dy - dx) * halfWidth, z = -(dx + dy) * halfDepth * SkinnedModelRenderer.DepthScale;
        // Atan2(x, z) gives a yaw about Y where 0 faces +Z. For example, dx=1, dy=-1 gives x=-64
        // and z=0, so the yaw is -π/2. dx=1, dy=1 gives x=0 and a negative z, so the yaw is π.
        return MathF.Atan2(x, z);
    }

    public float? GetLiveCompanionNameHeight(int meshId, float modelScale)
    {
        if (!_maleDrawData.TryGetValue(meshId, out var data) || data.Model is not { } model) return null;
        // Bounds height uses the same scaling as GetCompanionProjectedHeight, plus a fixed offset
        // of 8 so the name sits above the model. Returns null while no model is loaded.
        return (model.BoundsMax.Y - model.BoundsMin.Y) * (100f * modelScale * LiveCompanionScale) + 8f;
    }

    public bool DrawMaleCompanion(uint uid, int meshId, Vector3 position, float yaw,
        float scale, float alpha = 1f, bool yawAlreadyResolved = false)
    {
        // Refuses to draw when there is no draw data, when the uid's instance is registered under
        // a different mesh id, or when there is no instance. The caller sees false in each case.
        if (!_maleDrawData.TryGetValue(meshId, out var data) || _maleInstances.MeshIdFor(uid) != meshId
            || _maleInstances.Get(uid) is not { } instance)
            return false;
        // Unless the caller says the yaw is already resolved, the instance adjusts it through
        // ResolveRenderYaw. The instance's own animator supplies the pose.
        return DrawNpcCore(meshId, position, yawAlreadyResolved ? yaw : instance.ResolveRenderYaw(yaw),
            scale * LiveCompanionScale, false, false, alpha, instance.Animator, instance, data);
    }

    public void ClearMaleCompanionInstances()
    {
        // Instances are cleared before the GPU caches they may reference.
        _maleInstances.Clear();
        ClearCompanionGpuCaches();
    }

    // Male companions are map-scoped: a successful CPU decode from the previous map
    // must not publish GPU resources into a different map/device cycle.
    private void ResetMaleCompanionLoadsForMap()
    {
        // Does nothing when male companions are disabled, which leaves all stores as they are.
        if (!_maleEnabled) return;
        ClearCompanionGpuCaches();
        _maleInstances.Clear();
        _maleLoadRequests.Clear();
        // Only assets whose status is not "Ready" are discarded, so finished companions survive
        // the map change. The keys are copied with ToArray because entries are removed from
        // `_maleAssets` inside the loop.
        foreach (int id in _maleAssets.Where(p => p.Value.Status != "Ready").Select(p => p.Key).ToArray())
        {
            var asset = _maleAssets[id];
            asset.Dispose();
            // A worker that has not finished may still touch the asset. It is kept in
            // `_maleDrainingLoads` so it stays tracked after leaving `_maleAssets`.
            if (!asset.WorkerCompleted) _maleDrainingLoads.Add(asset);
            _maleAssets.Remove(id);
            _maleLoadLogged.Remove(id);
        }
    }

    private void DisposeMaleCompanions()
    {
        // The disposed flag is set first. GPU caches are cleared and disposed even when male
        // companions are disabled; the rest runs only when they are enabled.
        _maleDisposed = true;
        ClearCompanionGpuCaches();
        _companionGpuCaches?.Dispose();
        if (!_maleEnabled) return;

        _maleInstances.Clear();
        _maleDrawData.Clear();
        foreach (var asset in _maleAssets.Values) asset.Dispose();
        _maleAssets.Clear();
        _commonProfileRequests.Clear();
        _maleLoadRequests.Clear();
        foreach (var asset in _maleDrainingLoads) asset.Dispose();
        _maleDrainingLoads.Clear();
    }

    /// <summary>
    /// Chooses how a loaded NPC model animates. Modern (glTF) models use a ModernAnimController,
    /// falling back to an embedded clip. Other models read idle, blaze and rest motions from the
    /// NPC type config, or from preparedMotions when the background thread supplied them. It then
    /// tries, in order: the base skeleton, the pose skeleton on the base mesh, the pose skeleton on
    /// the pose mesh, a static pose mesh, and finally a static base mesh. Only the path that
    /// reaches the end sets AnimationLoaded. The Modern branch and the missing-config returns leave
    /// it unchanged.
    /// </summary>
    private void LoadNpcAnimationData(int lookfaceId, NpcModelData data, LoadedModel model,
        NpcMotionPreparation? preparedMotions = null)
    {
        if (model.SourceFormat == ModelSourceFormat.Modern)
        {
            // An animator that already exists is reused rather than replaced.
            if (model.HasSkeleton && data.Animator == null)
            {
                data.Animator = new SkeletonAnimator(model.Skeleton!);
                ConfigureAnimatorForModel(data.Animator, model);
            }

            if (data.Animator != null && _animResolver != null)
            {
                var gender = DetectModelGender(lookfaceId);
                // The last argument is true only for lookface 50010 when the local Qualarex flag
                // is on.
                data.AnimController = new ModernAnimController(
                    lookfaceId, model, data.Animator, _animResolver, gender,
                    _localQualarex3DEnabled && lookfaceId == 50010);

                if (data.AnimController.PlayDefault())
                {
                    // The pose is forced at once so the first frame drawn is not the bind pose.
                    data.Animator.ForceUpdatePose();
                    LogFile.Write($"[GLTF] AnimController for lookface {lookfaceId}: playing default '{data.AnimController.CurrentState}'");
                }
                else if (model.HasAnimations)
                {
                    // Prefers a clip named "idle", matched without regard to case. HasAnimations
                    // guarantees that index 0 exists as the fallback.
                    data.IdleAnimation = model.Animations.FirstOrDefault(a => a.Name.Equals("idle", StringComparison.OrdinalIgnoreCase)) ?? model.Animations[0];
                    data.Animator.SetAnimation(data.IdleAnimation);
                    data.Animator.Play();
                    data.Animator.ForceUpdatePose();
                    LogFile.Write($"[GLTF] AnimController fallback: using embedded '{data.IdleAnimation.Name}' for lookface {lookfaceId}");
                }
            }

            if (!model.HasSkeleton)
                LogFile.Write($"[GLTF] Modern model without skeleton for lookface {lookfaceId} - rendering as static mesh");
            return;
        }
        if (_resourceManager.ConfigManager is not { } configManager)
        {
            LogFile.Write($"[NPC-ANIM] No config manager for lookface {lookfaceId}");
            return;
        }
        // Prepared motions bring their own config, so the config manager is not queried again on
        // that path.
        NpcTypeDefinition? npcType = preparedMotions != null ? preparedMotions.Config : configManager.GetNpcType(lookfaceId);
        if (npcType == null)
        {
            LogFile.Write($"[NPC-ANIM] No NpcType found for lookface {lookfaceId}");
            return;
        }

        LogFile.Write($"[NPC-ANIM] Found NpcType {npcType.TypeId} '{npcType.Name}' for lookface {lookfaceId}: StandByMotion={npcType.StandByMotion}, BlazeMotion={npcType.BlazeMotion}, RestMotion={npcType.RestMotion}");

        // Load animations
        if (npcType.StandByMotion > 0)
        {
            // A motion id of 0 or less means the slot is unused. Prepared motions are read by
            // slot: 0 is stand-by, 1 is blaze and 2 is rest.
            var (anim, pose) = preparedMotions == null ? LoadNpcMotion((int)npcType.StandByMotion) : preparedMotions.GetMotion(0);
            data.IdleAnimation = anim;
            data.IdlePoseModel = pose;
        }
        if (npcType.BlazeMotion > 0)
        {
            var (anim, pose) = preparedMotions == null ? LoadNpcMotion((int)npcType.BlazeMotion) : preparedMotions.GetMotion(1);
            data.BlazeAnimation = anim;
            data.BlazePoseModel = pose;
        }
        if (npcType.RestMotion > 0)
        {
            var (anim, pose) = preparedMotions == null ? LoadNpcMotion((int)npcType.RestMotion) : preparedMotions.GetMotion(2);
            data.RestAnimation = anim;
            data.RestPoseModel = pose;
        }

        // Determine max bone index used by mesh
        int maxBoneIndex = 0;
        // Each vertex names two bones, and the larger of the two counts. With no vertices the
        // result stays 0, so any skeleton with at least one bone passes the check below.
        if (model.Meshes.Count > 0)
        {
            foreach (var mesh in model.Meshes)
            {
                if (mesh.SourceVertices != null)
                {
                    foreach (var v in mesh.SourceVertices)
                    {
                        maxBoneIndex = Math.Max(maxBoneIndex, Math.Max((int)v.BoneIndex1, (int)v.BoneIndex2));
                    }
                }
            }
        }

        // Try to create animator - check if skeletons are compatible with the mesh bone indices
        // First check BASE skeleton (for IDL/SKIN/ENT characters)
        if (model.HasSkeleton && data.IdleAnimation != null)
        {
            var baseSkeletonBoneCount = model.Skeleton!.Bones.Count;
            // Bone indices start at zero, so a skeleton needs more bones than the highest index.
            // For example, a maxBoneIndex of 23 needs at least 24 bones.
            if (baseSkeletonBoneCount > maxBoneIndex)
            {
                // Base skeleton IS compatible - use it for animation
                data.Animator = new SkeletonAnimator(model.Skeleton);
                ConfigureAnimatorForModel(data.Animator, model);
                // Base matrices are taken from the first mesh only.
                if (model.Meshes.Count > 0 && model.Meshes[0].BoneBaseMatrices.Count > 0)
                    data.Animator.SetBoneBaseMatrices(model.Meshes[0].BoneBaseMatrices);

                data.Animator.SetAnimation(data.IdleAnimation);
                data.Animator.Play();
                data.Animator.ForceUpdatePose();
                data.UseModelSwap = false; // Use BASE model WITH animation

                LogFile.Write($"[NPC-ANIM] Using SKELETAL animation on BASE model for lookface {lookfaceId}:");
                LogFile.Write($"[NPC-ANIM]   Skeleton: {baseSkeletonBoneCount} bones, mesh maxBoneIndex={maxBoneIndex}");
            }
            else
            {
                LogFile.Write($"[NPC-ANIM] WARNING: Base skeleton too small ({baseSkeletonBoneCount} bones < maxBoneIndex {maxBoneIndex}), falling through");
            }
        }

        // If base skeleton wasn't compatible, try the idle pose model's skeleton
        // This handles PHY+MOTI case: base mesh has bone weights but no skeleton, pose model has both
        if (data.Animator == null && data.IdleAnimation != null && data.IdlePoseModel != null)
        {
            // Reached only when the base-skeleton path did not create an animator. A missing pose
            // skeleton counts as 0 bones, which fails both compatibility checks.
            var poseSkeleton = data.IdlePoseModel.Skeleton;
            var poseSkeletonBoneCount = poseSkeleton?.Bones.Count ?? 0;

            // Get the max bone index from the pose mesh too
            int poseMaxBoneIndex = 0;
            foreach (var mesh in data.IdlePoseModel.Meshes)
            {
                if (mesh.SourceVertices != null)
                {
                    foreach (var v in mesh.SourceVertices)
                    {
                        poseMaxBoneIndex = Math.Max(poseMaxBoneIndex, Math.Max((int)v.BoneIndex1, (int)v.BoneIndex2));
                    }
                }
            }

            LogFile.Write($"[NPC-ANIM] PHY+MOTI case for lookface {lookfaceId}:");
            LogFile.Write($"[NPC-ANIM]   Base mesh: {model.Meshes.Count} meshes, maxBoneIndex={maxBoneIndex}");
            LogFile.Write($"[NPC-ANIM]   Pose mesh: {data.IdlePoseModel.Meshes.Count} meshes, maxBoneIndex={poseMaxBoneIndex}");
            LogFile.Write($"[NPC-ANIM]   Animation skeleton: {poseSkeletonBoneCount} bones");

            // IMPORTANT: Prefer the BASE mesh (body parts) with animations from pose's skeleton
            // The base mesh has the actual body parts (head, body, arms, legs)
            // The pose mesh may only have a subset (e.g., just legs)

            // Check if base mesh can use pose's skeleton
            bool baseMeshCompatible = model.Meshes.Count > 0 &&
                                      poseSkeletonBoneCount > maxBoneIndex;

            // Alternative: Check if pose mesh can use pose's skeleton (full animation on pose mesh)
            bool poseMeshCompatible = data.IdlePoseModel.Meshes.Count > 0 &&
                                      poseSkeletonBoneCount > poseMaxBoneIndex;

            // The base mesh is tried before the pose mesh because it holds the complete body. Both
            // checks also require the pose skeleton to be non-null.
            if (baseMeshCompatible && poseSkeleton != null)
            {
                // BEST CASE: Use base mesh (full body) with animations from pose mesh
                data.Animator = new SkeletonAnimator(poseSkeleton);
                ConfigureAnimatorForModel(data.Animator, model);
                if (model.Meshes.Count > 0 && model.Meshes[0].BoneBaseMatrices.Count > 0)
                {
                    data.Animator.SetBoneBaseMatrices(model.Meshes[0].BoneBaseMatrices);
                }
                data.Animator.SetAnimation(data.IdleAnimation);
                data.Animator.Play();
                data.Animator.ForceUpdatePose();
                data.UseModelSwap = false; // Use BASE model WITH animation!
                LogFile.Write($"[NPC-ANIM]   -> Using BASE mesh with animation (skeleton covers bone indices)");
            }
            else if (poseMeshCompatible && poseSkeleton != null)
            {
                // Second best: Use pose mesh with animations
                data.Animator = new SkeletonAnimator(poseSkeleton);
                // Configured against the pose model, since that is the mesh being drawn here.
                ConfigureAnimatorForModel(data.Animator, data.IdlePoseModel);
                if (data.IdlePoseModel.Meshes.Count > 0 && data.IdlePoseModel.Meshes[0].BoneBaseMatrices.Count > 0)
                {
                    data.Animator.SetBoneBaseMatrices(data.IdlePoseModel.Meshes[0].BoneBaseMatrices);
                }
                data.Animator.SetAnimation(data.IdleAnimation);
                data.Animator.Play();
                data.Animator.ForceUpdatePose();
                data.UseModelSwap = true; // Use pose mesh WITH animation
                LogFile.Write($"[NPC-ANIM]   -> Using POSE mesh with animation (base mesh incompatible)");
            }
            else
            {
                // Neither mesh has compatible skeleton - try to use pose mesh as static
                data.UseModelSwap = true; // Use pose mesh (static)
                // No animator is created here, so the pose mesh is drawn as it is stored.
                LogFile.Write($"[NPC-ANIM]   -> Using POSE mesh STATIC (no compatible skeleton)");
            }
        }
        else if (data.Animator == null && data.IdlePoseModel != null)
        {
            // We have a pose model but no idle animation
            data.UseModelSwap = true;

            // The primitive totals are used only for the log lines below.
            int baseTotal = model.Meshes.Sum(m => m.PrimitiveCount);
            int poseTotal = data.IdlePoseModel.Meshes.Sum(m => m.PrimitiveCount);

            LogFile.Write($"[NPC-ANIM] Using MODEL SWAP (static) for lookface {lookfaceId}:");
            LogFile.Write($"[NPC-ANIM]   Base model: meshes={model.Meshes.Count}, primitives={baseTotal}, hasSkeleton={model.HasSkeleton}, bones={model.Skeleton?.Bones.Count ?? 0}");
            LogFile.Write($"[NPC-ANIM]   Pose model: meshes={data.IdlePoseModel.Meshes.Count}, primitives={poseTotal}, hasSkeleton={data.IdlePoseModel.HasSkeleton}, bones={data.IdlePoseModel.Skeleton?.Bones.Count ?? 0}");

            // For static model swap, still need a skeleton for the shader's bone lookup
            // Try to use pose model's skeleton in bind pose
            if (data.IdlePoseModel.HasSkeleton && data.IdlePoseModel.Skeleton != null)
            {
                // No clip is set on this animator, so ForceUpdatePose yields bind-pose matrices
                // only.
                data.Animator = new SkeletonAnimator(data.IdlePoseModel.Skeleton);
                ConfigureAnimatorForModel(data.Animator, data.IdlePoseModel);
                // Set BoneBaseMatrices for proper pivot point animation (knees, elbows)
                if (data.IdlePoseModel.Meshes.Count > 0 && data.IdlePoseModel.Meshes[0].BoneBaseMatrices.Count > 0)
                {
                    data.Animator.SetBoneBaseMatrices(data.IdlePoseModel.Meshes[0].BoneBaseMatrices);
                }

                data.Animator.ForceUpdatePose(); // Compute bind pose bone matrices
                LogFile.Write($"[NPC-ANIM]   Created animator for pose model skeleton (will use bind pose)");
            }
        }
        else if (data.Animator == null)
        {
            // Reached when there is neither an animator nor a pose model, so the base model is
            // drawn static.
            data.UseModelSwap = false;
            LogFile.Write($"[NPC-ANIM] No animation available for lookface {lookfaceId} - rendering static");
        }

        data.AnimationLoaded = true;
    }


    /// <summary>
    /// Draws a flat-coloured double pyramid, 6 vertices and 8 triangles, at a companion's place
    /// while it loads. Blend, depth and raster state are saved before drawing and restored in the
    /// finally block, so other renderers keep their device state.
    /// </summary>
    private sealed class CompanionLoadingPlaceholderRenderer : IDisposable
    {
        private readonly GraphicsDevice _device;
        private readonly BasicEffect _effect;
        public CompanionLoadingPlaceholderRenderer(GraphicsDevice device)
        {
            _device = device;
            _effect = new BasicEffect(device) { VertexColorEnabled = true, LightingEnabled = false };
        }
        public void Draw(int meshId, Vector3 position, float yaw, float scale,
            Matrix view, Matrix projection)
        {
            var previousBlend = _device.BlendState;
            var previousDepth = _device.DepthStencilState;
            var previousRaster = _device.RasterizerState;
            try
            {
                _device.BlendState = BlendState.Opaque;
                _device.DepthStencilState = DepthStencilState.Default;
                _device.RasterizerState = RasterizerState.CullNone;
                // Mesh ids 50010, 50020, 50030 and 50040 keep the full width; every other id is
                // drawn at 0.9 width.
                float hairHead = meshId is 50010 or 50020 or 50030 or 50040 ? 1f : 0.9f;
                const float bodyWidth = 18f, bodyHeight = 42f, footprint = 18f;
                // The unit shape spans -1..1 in Y. Scaling by bodyHeight and lifting it by the
                // same amount puts the bottom tip at the position. At scale 1 it spans Y 0..84,
                // with corners about ±9.9 out in X and Z.
                _effect.World = Matrix.CreateScale(bodyWidth * scale * hairHead, bodyHeight * scale, footprint * scale)
                    * Matrix.CreateRotationY(yaw)
                    * Matrix.CreateTranslation(position + Vector3.Up * bodyHeight * scale);
                _effect.View = view;
                _effect.Projection = projection;
                foreach (var pass in _effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    // Indices.Length / 3 gives 8 triangles.
                    _device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
                        Vertices, 0, Vertices.Length, Indices, 0, Indices.Length / 3);
                }
            }
            finally
            {
                _device.BlendState = previousBlend;
                _device.DepthStencilState = previousDepth;
                _device.RasterizerState = previousRaster;
            }
        }
        public void Dispose() => _effect.Dispose();
        /// <summary>
        /// Vertex 0 is the top apex, vertices 1–4 are the corners around the middle, and vertex 5
        /// is the bottom apex. The colours darken from top to bottom.
        /// </summary>
        private static readonly VertexPositionColor[] Vertices =
        {
            new(new Vector3(0, 1, 0), new Color(110, 190, 255)),
            new(new Vector3(-.55f,0,-.55f), new Color(45,95,145)),
            new(new Vector3(.55f,0,-.55f), new Color(65,125,180)),
            new(new Vector3(.55f,0,.55f), new Color(80,145,200)),
            new(new Vector3(-.55f,0,.55f), new Color(55,110,165)),
            new(new Vector3(0,-1,0), new Color(30,65,105))
        };
        /// <summary>
        /// The upper four faces share vertex 0 and the lower four share vertex 5, wound the
        /// opposite way. Culling is turned off while drawing, so winding does not hide either half.
        /// </summary>
        private static readonly short[] Indices = { 0,1,2, 0,2,3, 0,3,4, 0,4,1, 5,2,1, 5,3,2, 5,4,3, 5,1,4 };
    }

    /// <summary>
    /// Carries one background load and its cancellation. A token source is created only for live
    /// Qualarex requests; other requests get CancellationToken.None. The `_cancelled` flag works
    /// for both kinds.
    /// </summary>
    internal sealed class NpcLoadRequest
    {
        public readonly int LookfaceId; public readonly NpcModelData Target; public readonly bool LiveQualarex;
        private readonly CancellationTokenSource? _cancellation;
        private int _cancelled;
        public bool IsCancelled => Volatile.Read(ref _cancelled) != 0;
        public CancellationToken Token => _cancellation?.Token ?? CancellationToken.None;
        public NpcLoadRequest(int lookfaceId, NpcModelData target, bool liveQualarex)
        {
            LookfaceId = lookfaceId; Target = target; LiveQualarex = liveQualarex;
            if (liveQualarex) _cancellation = new CancellationTokenSource();
        }
        public void Cancel()
        {
            // The flag is set first, so polling code sees the cancel even when there is no token
            // source. A token source that Finish already disposed throws ObjectDisposedException,
            // which is swallowed, so Cancel after Finish is harmless.
            Interlocked.Exchange(ref _cancelled, 1);
            try { _cancellation?.Cancel(); }
            catch (ObjectDisposedException) { }
        }
        /// <summary>
        /// Disposes the token source, if any. The request should not be used for new cancellation
        /// after this.
        /// </summary>
        public void Finish() => _cancellation?.Dispose();
    }

    /// <summary>
    /// Carries what a background worker produced back to the thread that creates GPU resources: a
    /// parsed glTF model or parsed C3 mesh and animation, decoded or prepared texture data, and the
    /// NPC type config and motions.
    /// </summary>
    private class NpcBackgroundLoadResult
    {
        public NpcLoadRequest? Request { get; set; }
        public bool OwnsPrivateModernModel { get; set; }
        public int LookfaceId { get; set; }
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }

        // Modern glTF data from background thread (file bytes + parsed model)
        public string? ModernModelPath { get; set; }
        public LoadedModel? ParsedModernModel { get; set; }

        // Parsed 3D data from background thread (C3/PHY-MOT path)
        public DirectC3Loader.LoadedMesh? ParsedMesh { get; set; }
        public DirectC3Loader.LoadedAnimation? ParsedAnimation { get; set; }

        // Decoded texture data from background thread
        public byte[]? TextureData { get; set; } // RGBA pixels
        /// <summary>
        /// The width and height of the pixels in TextureData.
        /// </summary>
        public int TextureWidth { get; set; }
        public int TextureHeight { get; set; }
        public string? TexturePath { get; set; }
        public PreparedTextureData? PreparedTexture { get; set; }

        // NPC type config and motions (from background thread, if available)
        public NpcTypeDefinition? NpcTypeConfig { get; set; }
        public NpcMotionPreparation? PreparedMotions { get; set; }

        public int MeshId { get; set; }
        public int TextureId { get; set; }
    }

    // Cached data for an NPC mesh type
    internal class NpcModelData
    {
        /// <summary>
        /// Links the cached model to the background request loading it, so that load can be
        /// cancelled.
        /// </summary>
        public NpcLoadRequest? LoadRequest { get; set; }
        public bool IsLiveQualarex { get; set; }
        public NpcLoadState LoadState { get; set; }
        public LoadedModel? Model { get; set; }
        public Texture2D? Texture { get; set; }

        // Skeletal animation data (when available)
        public LoadedAnimation? IdleAnimation { get; set; }      // Current idle animation
        public LoadedAnimation? BlazeAnimation { get; set; }     // Battle stance animation
        public LoadedAnimation? RestAnimation { get; set; }      // Sitting animation
        public SkeletonAnimator? Animator { get; set; }          // Animation player instance
        public ModernAnimController? AnimController { get; set; } // Modern glTF animation controller

        // Separate skeleton for swap-based animation
        public LoadedModel? IdlePoseModel { get; set; }          // Model with bone indices for animation
        public LoadedModel? BlazePoseModel { get; set; }
        public LoadedModel? RestPoseModel { get; set; }
        /// <summary>
        /// Set to true by LoadNpcAnimationData when IdlePoseModel is drawn in place of Model, with
        /// or without an animator.
        /// </summary>
        public bool UseModelSwap { get; set; }                   // True if using model swap (static meshes)

        // NPC portrait animation (from C3 Load directory)
        public LoadedAnimation? PortraitAnimation { get; set; }
        public SkeletonAnimator? PortraitAnimator { get; set; }

        // Animation timing
        public float AnimationTime { get; set; }
        public bool AnimationLoaded { get; set; }

        // Pre-allocated vertex buffer for instanced shadow rendering (avoids per-frame allocation)
        public VertexBuffer? ShadowVertexBuffer { get; set; }

        // Closest visible instance to camera (for LOD/hover checks)
        public Vector3 ClosestInstancePosition { get; set; }
        /// <summary>
        /// Starts at float.MaxValue so the first real distance measured is always smaller and
        /// replaces it.
        /// </summary>
        public float ClosestInstanceDistanceSq { get; set; } = float.MaxValue;
    }
    /// <summary>
    /// The states run in load order from NotLoaded to Ready, with Failed last.
    /// </summary>
    internal enum NpcLoadState { NotLoaded, Queued, LoadingCPU, LoadingGPU, Ready, Failed }

    // Billboard data for sprite-type NPCs
    private class BillboardData
    {
        /// <summary>
        /// The texture and its size, plus the origin offsets used to place a sprite-type NPC.
        /// </summary>
        public Texture2D? Texture { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float OriginX { get; set; }
        public float OriginY { get; set; }
    }

}
