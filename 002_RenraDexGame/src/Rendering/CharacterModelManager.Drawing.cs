using RenraDex.Core;
using RenraDex.Core.Models.C3;
using RenraDex.Core.Models.Entities;
using RenraDex.Game.Rendering.ModernAssets;
using RenraDex.Game.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Drawing side of the manager: NPCs, pets and legacy (monster) characters, their facing and
/// screen bounds.
/// </summary>
public partial class CharacterModelManager
{
    /// <summary>
    /// Hair ids with a hair mesh in the loaded 3DObj config (mesh id body × 1000000 + 119000 +
    /// hair), each with the first such mesh id. Filled by Initialize; empty before.
    /// </summary>
    public static IReadOnlyDictionary<ushort, int> HairRemap { get; private set; } = new Dictionary<ushort, int>();

    private void BuildHairRemap()
    {
        var remap = new SortedDictionary<ushort, int>();
        foreach (var meshId in _resourceManager.ConfigManager?.ObjConfig.MeshPaths.Keys ?? Enumerable.Empty<int>())
        {
            int hair = meshId % 1000000 - 119000;
            if (meshId / 1000000 is >= 1 and <= 4 && hair is > 0 and < 1000) remap.TryAdd((ushort)hair, meshId);
        }
        HairRemap = new Dictionary<ushort, int>(remap);
    }

    /// <summary>Log sink handed to debug viewers.</summary>
    public Action<string> DebugLogger { get; } = message => LogFile.Write("[MeshViewer] " + message);

    /// <summary>
    /// Draws an NPC model by lookface: queues its load on first sight and returns false until it
    /// is ready. shouldWarmBones recomputes the pose before drawing (captures); loadRelatedParts
    /// records the billboard request for the lookface.
    /// </summary>
    public bool DrawNpc(int lookfaceId, Vector3 position, float rotation, float scale,
        bool shouldWarmBones = false, bool loadRelatedParts = true, float alpha = 1f,
        SkeletonAnimator? animatorOverride = null)
    {
        if (!_npcModelCache.TryGetValue(lookfaceId, out var data) || data.LoadState == NpcLoadState.NotLoaded)
        {
            if (loadRelatedParts) QueueNpcModelLoad(lookfaceId);
            else if (!_npcModelCache.ContainsKey(lookfaceId) && !_backgroundLoadQueueSet.Contains(lookfaceId) && !_npcLoadsShuttingDown)
            {
                _backgroundLoadQueue.Enqueue(lookfaceId);
                _backgroundLoadQueueSet.Add(lookfaceId);
                _npcModelCache[lookfaceId] = new NpcModelData { LoadState = NpcLoadState.Queued };
            }
            return false;
        }
        if (data.LoadState != NpcLoadState.Ready) return false;
        _visibleNpcLookfaces.Add(lookfaceId);
        return DrawNpcCore(lookfaceId, position, rotation, scale, shouldWarmBones, loadRelatedParts, alpha,
            animatorOverride, null, data);
    }

    /// <summary>Portrait draw used by the dialog window: the portrait clip when one was loaded.</summary>
    public bool DrawNpc(int lookfaceId, Vector3 position, float rotation, float scale,
        bool animate, bool portraitMode, float opacity)
    {
        var animator = portraitMode && _npcModelCache.TryGetValue(lookfaceId, out var data) ? data.PortraitAnimator : null;
        return DrawNpc(lookfaceId, position, rotation, scale, !animate, true, opacity, animator);
    }

    /// <summary>Draws a monster-pet model (civilian transformations below 1000), loading it on first use.</summary>
    public bool DrawMonsterPet(int meshId, Vector3 position, float rotation, float scale)
    {
        if (!_petMonsterCache.TryGetValue(meshId, out var data))
            _petMonsterCache[meshId] = data = LoadMonsterPet(meshId);
        if (data.LoadState != NpcLoadState.Ready) return false;
        _visiblePetMonsterIds.Add(meshId);
        return DrawNpcCore(meshId, position, rotation, scale, false, false, 1f, null, null, data);
    }

    private NpcModelData LoadMonsterPet(int meshId)
    {
        var data = new NpcModelData { LoadState = NpcLoadState.Failed };
        if (_resourceManager.ConfigManager is not { } config) return data;
        var result = LoadMonsterMeshOnBackgroundThread(meshId, config, _modelPath, _texturePath,
            _resourceManager.TextureLoader, new NpcBackgroundLoadResult { LookfaceId = meshId });
        if (!result.Success) return data;
        FinalizeNpcModel(result, data);
        // Pets have no NpcType motions; an embedded clip plays on the model's own skeleton.
        if (data.Model is { HasSkeleton: true } model && data.Animator == null && model.Animations.Count > 0)
        {
            data.Animator = new SkeletonAnimator(model.Skeleton!);
            ConfigureAnimatorForModel(data.Animator, model);
            data.Animator.SetAnimation(model.Animations[0]);
            data.Animator.Play();
            data.Animator.ForceUpdatePose();
        }
        return data;
    }

    /// <summary>
    /// Shared NPC/companion draw: world transform, shadow, pose (live companions: cloth, baked,
    /// hair and surface motion) and the skinned draw.
    /// </summary>
    private bool DrawNpcCore(int meshId, Vector3 position, float yaw, float scale,
        bool shouldWarmBones, bool loadRelatedParts, float alpha, SkeletonAnimator? animator,
        LiveCompanionAnimator? instance, NpcModelData? data)
    {
        data ??= _npcModelCache.GetValueOrDefault(meshId);
        var baseModel = data?.Model;
        if (baseModel == null) return false;
        var model = data!.UseModelSwap && data.IdlePoseModel != null ? data.IdlePoseModel : baseModel;
        animator ??= data.Animator;
        if (shouldWarmBones) animator?.ForceUpdatePose();

        // Track the closest instance so animation throttling follows the nearest copy.
        var dx = position.X - LodReferencePosition.X;
        var dz = position.Z - LodReferencePosition.Z;
        var distSq = dx * dx + dz * dz;
        if (distSq < data.ClosestInstanceDistanceSq)
        {
            data.ClosestInstanceDistanceSq = distSq;
            data.ClosestInstancePosition = position;
        }

        bool modern = model.SourceFormat == ModelSourceFormat.Modern;
        var world = Matrix.CreateScale(scale * (modern ? 100f : 1f)) * GetModelRotation(model.SourceFormat)
            * Matrix.CreateRotationY(yaw) * Matrix.CreateTranslation(position);
        var meshes = instance?.SelectedMeshes ?? model.GetMeshesForLod(GetLodLevel(position));

        if (_shadowSystem.Enabled && PerformanceSettings.EnableShadows && alpha > 0.05f)
        {
            _shadowSystem.BeginShadowPass(_skinnedRenderer.View, _skinnedRenderer.Projection, _npcShadowBatchActive);
            try
            {
                if (animator == null && data.ShadowVertexBuffer != null)
                    _shadowSystem.DrawCachedModelShadow(data.ShadowVertexBuffer, model, world);
                else
                    _shadowSystem.DrawSkinnedModelShadow(model, world, animator, !modern, meshes);
            }
            finally { _shadowSystem.EndShadowPass(); }
        }

        ModernPoseOverride? pose = null;
        IReadOnlyList<Hair.HairGpuFrame>? surface = null;
        if (instance != null && animator != null)
        {
            instance.PreparePoseForDraw();
            // Cloth advances once per companion update, on the first draw after it.
            if (instance.Cloth is { FailureReason: null } cloth && instance.ClothDrawUpdateSerial != instance.UpdateSerial)
            {
                cloth.TryAdvance(instance.ConsumeClothDeltaTime(), animator, world, position.Y, ClothWindVelocity);
                instance.ClothDrawUpdateSerial = instance.UpdateSerial;
            }
            pose = instance.PrepareCompactPoseForDraw(world) ?? instance.PrepareBakedPoseForDraw(meshes);
            if (instance.Cloth is { FailureReason: null } working)
            {
                working.Pose.UseFallback(pose!);
                pose = working.Pose;
            }
            if (pose != null) pose = instance.PrepareHairPoseForDraw(pose, world);
            surface = instance.PrepareSurfaceMotionForDraw(_skinnedRenderer, world, pose);
        }

        using var scope = surface is { Count: > 0 }
            ? _skinnedRenderer.BeginSharedSurfacePose(model, meshes, animator, pose, surface)
            : _skinnedRenderer.BeginSharedModernPoseWithOverride(model, animator, pose);
        _skinnedRenderer.DrawSkinnedModel(model, world, animator, data.Texture, null, alpha < 0.999f,
            meshes, alpha);
        return true;
    }

    /// <summary>Model data of an NPC lookface once its load has started, else null.</summary>
    internal NpcModelData? GetNpcModelData(int lookfaceId)
        => _npcModelCache.TryGetValue(lookfaceId, out var data) ? data : null;

    /// <summary>Model-space bounds of a loaded NPC (or live companion) model, else null.</summary>
    public (Vector3 Min, Vector3 Max)? GetNpcModelBounds(int lookfaceId)
    {
        var model = GetNpcModelData(lookfaceId)?.Model ?? _maleDrawData.GetValueOrDefault(lookfaceId)?.Model;
        return model == null ? null : (model.BoundsMin, model.BoundsMax);
    }

    /// <summary>Smoothed facing for a player, kept per uid and shared with its managed character.</summary>
    public float GetVisualRotation(Player player, float deltaTime)
    {
        if (!_visualRotations.TryGetValue(player.UID, out var rotation))
        {
            rotation = new CharacterVisualRotation();
            _visualRotations[player.UID] = rotation;
        }
        if (_characters.TryGetValue(player.UID, out var character)) character.Facing = rotation;
        Vector2? jumpTravel = player.IsJumping
            ? new Vector2(player.JumpTargetX - player.JumpStartX, player.JumpTargetY - player.JumpStartY)
            : null;
        rotation.Update(player.VisualX, player.VisualY, deltaTime, player.Direction, jumpTravel);
        return rotation.Yaw;
    }

    /// <summary>Forgets the facing of one entity.</summary>
    public void RemoveVisualRotation(uint uid) => _visualRotations.Remove(uid);

    /// <summary>Forgets every stored facing (map change).</summary>
    public void ClearVisualRotations() => _visualRotations.Clear();

    /// <summary>
    /// Draws a legacy character (monsters and the status preview): animation from the player's
    /// state, then body, hair and equipment. False while its model is still loading.
    /// </summary>
    public bool DrawCharacter(Player player, Vector3 position, float rotation, float scale, bool seeThrough)
    {
        var character = GetOrCreateCharacter(player);
        UpdateCharacterAnimation(character, player);
        character.LastWorldPosition = position;
        character.CurrentLodLevel = GetLodLevel(position);
        var world = character.GetBaseWorldTransform(position, rotation, scale);
        return character.Draw(_skinnedRenderer, _shadowSystem, _weaponGlowSystem, world,
            seeThrough ? Color.White : null, ModernStatusPresentation.Opacity(seeThrough));
    }

    /// <summary>Draws the character, then a glow outline around its body (hovered monsters).</summary>
    public bool DrawCharacterWithOutline(Player player, Vector3 position, float rotation, Color outlineColor,
        float outlineIntensity, float scale, bool seeThrough)
    {
        if (!DrawCharacter(player, position, rotation, scale, seeThrough)) return false;
        var character = _characters[player.UID];
        if (character.BodyModel != null && character.Animator != null)
            _skinnedRenderer.DrawSkinnedModelGlowOutline(character.BodyModel,
                character.GetBaseWorldTransform(position, rotation, scale), character.Animator, outlineColor, outlineIntensity);
        return true;
    }

    /// <summary>Screen rectangle of a character's posed body bounds, or null before its model loads.</summary>
    public Rectangle? GetCharacterScreenBounds(Player player, Vector3 position, float rotation, float scale)
    {
        if (!_characters.TryGetValue(player.UID, out var character) || character.BodyModel is not { } model)
            return null;
        var world = character.GetBaseWorldTransform(position, rotation, scale);
        var box = new BoundingBox(model.BoundsMin, model.BoundsMax);
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (var corner in box.GetCorners())
        {
            var screen = _skinnedRenderer.WorldToScreen(Vector3.Transform(corner, world));
            minX = MathF.Min(minX, screen.X); minY = MathF.Min(minY, screen.Y);
            maxX = MathF.Max(maxX, screen.X); maxY = MathF.Max(maxY, screen.Y);
        }
        if (!float.IsFinite(minX) || !float.IsFinite(maxY)) return null;
        return new Rectangle((int)minX, (int)minY, (int)MathF.Ceiling(maxX - minX), (int)MathF.Ceiling(maxY - minY));
    }

    /// <summary>
    /// "male" for the live companion meshes (male bodies), else "unknown"; picks the generic
    /// animation folder for modern NPCs.
    /// </summary>
    private static string DetectModelGender(int lookfaceId)
        => LiveCompanionProfile.ForMesh(lookfaceId) != null ? "male" : "unknown";

    /// <summary>
    /// Loads one NpcType motion by id: its first clip, and the motion model itself when it carries
    /// meshes (the pose model for model swaps).
    /// </summary>
    private (LoadedAnimation? Animation, LoadedModel? PoseModel) LoadNpcMotion(int motionId)
    {
        var path = _resourceManager.ConfigManager?.GetMotionPath(motionId);
        var model = string.IsNullOrEmpty(path) ? null : _resourceManager.LoadModel(path);
        if (model == null) LogFile.Write($"[NPC-ANIM] Motion {motionId} not loaded (path={path ?? "none"})");
        return (model?.Animations.FirstOrDefault(), model?.Meshes.Count > 0 ? model : null);
    }

    private Matrix ConvertMatrix(System.Numerics.Matrix4x4 m) => _resourceManager.C3Loader.ConvertMatrix(m);

    private LoadedAnimation CreateAnimationFromParsed(DirectC3Loader.LoadedAnimation animation)
        => _resourceManager.C3Loader.CreateAnimation(animation);

    private LoadedSkeleton CreateSkeletonFromAnimation(DirectC3Loader.LoadedAnimation animation)
        => _resourceManager.C3Loader.CreateSkeletonFromAnimation(animation);
}
