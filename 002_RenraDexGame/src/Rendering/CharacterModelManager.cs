/*
 * Tracks and draws character models. It keeps one ManagedCharacter per player UID, picks a mesh
 * LOD from ground distance to a reference point scaled by camera zoom, and chooses walk or run
 * clips from player move speed. It also runs an opt-in live 3D mode for the NPC cache entry keyed
 * 50010: EnableLocalQualarex3D checks a marker file, then reuses a cached model or queues a
 * background load. Once that entry is ready, a LiveCompanionAnimator is created per UID on first
 * use, then updated and drawn through DrawNpcCore. Update finalizes async loads within a 4 ms
 * budget, then advances animation only for characters inside the view frustum.
 */
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Models.Entities;
using RenraDex.Game.Rendering.Animation;
using RenraDex.Game.Rendering.Cloth;
using RenraDex.Game.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Spine;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

public partial class CharacterModelManager : IDisposable
{
    /// <summary>
    /// Created on the first call to DrawCompanionLoadingPlaceholder and reused after that.
    /// </summary>
    private CompanionLoadingPlaceholderRenderer _companionPlaceholder;
    private readonly GraphicsDevice _graphicsDevice;
    private readonly ModelResourceManager _resourceManager;
    private readonly SkinnedModelRenderer _skinnedRenderer;
    private readonly WeaponGlowSystem _weaponGlowSystem;
    private readonly ShadowSystem _shadowSystem;

    /// <summary>
    /// Keyed by player UID. Entries are added by GetOrCreateCharacter and disposed by
    /// RemoveCharacter.
    /// </summary>
    private readonly Dictionary<uint, ManagedCharacter> _characters = new();
    /// <summary>
    /// Saved facing per UID, copied into a character when GetOrCreateCharacter first builds it, and
    /// dropped by RemoveCharacter even when no character exists.
    /// </summary>
    private readonly Dictionary<uint, CharacterVisualRotation> _visualRotations = new();
    private uint _localPlayerUid;
    private string _configPath = string.Empty;
    private string _modelPath = string.Empty;
    private string _texturePath = string.Empty;
    /// <summary>
    /// Starts true and is cleared only when one of the Initialize overloads finishes without
    /// throwing.
    /// </summary>
    private bool _useFallbackRendering = true;
    private AnimationResolver _animResolver;

    private const float MonsterAnimationSpeedMultiplier = 0.5f;

    /// <summary>
    /// Exact float equality is used, so only those two precise speeds take the fixed-rate branch,
    /// and only when UsesSlowMovement is false. With baseSpeed 1, MoveSpeed 6.6666665 gives Run at
    /// 2.0 and 3.3333333 gives Walk at 1.25.
    /// </summary>
    internal static (AnimationType Animation, float Speed) GetLegacyGroundAnimation(
        Player player,
        float baseSpeed)
    {
        if (!player.UsesSlowMovement
            && (player.MoveSpeed == 3.3333333f
                || player.MoveSpeed == 6.6666665f))
        {
            var isRun = player.MoveSpeed == 6.6666665f;
            return (isRun ? AnimationType.Run : AnimationType.Walk,
                (isRun ? 2f : 1.25f) * baseSpeed);
        }
        // Proportional fallback: speeds above 3 run, others walk, and playback rate is MoveSpeed /
        // 4. With baseSpeed 1, MoveSpeed 5 gives Run at 1.25, MoveSpeed 2 gives Walk at 0.5, and
        // MoveSpeed 0 gives Walk at rate 0.
        return (player.MoveSpeed > 3f ? AnimationType.Run : AnimationType.Walk,
            player.MoveSpeed / 4f * baseSpeed);
    }

    // ── Debug: LOD visual indicator ──
    public static bool ForceLowLOD { get; set; }
    public static bool ShowLodDebug { get; set; }
    public bool IsInitialized { get; private set; }
    public string LastError { get; private set; }
    public List<(Vector2 ScreenPos, int LodLevel, float Distance, int TotalVertices)> LodDebugData { get; } = new();
    public List<(Vector2 ScreenPos, string Animation, string Source, int BoneCount)> AnimDebugData { get; } = new();

    /// <summary>
    /// LOD reference position — distance for LOD is measured from this position, not the camera.
    /// </summary>
    public Vector3 LodReferencePosition { get; set; }
    /// <summary>
    /// Current camera zoom level for LOD threshold scaling.
    /// </summary>
    public float LodCameraZoom { get; set; } = 1f;

    // ── Mesh LOD ──────────────────────────────────────────────────────────────
    //
    // Distances are measured from LodReferencePosition.

    public int GetLodLevel(Vector3 worldPosition)
    {
        // The debug override skips the distance test and returns the coarsest level, 2.
        if (ForceLowLOD)
            return 2;

        // Measure distance from the reference position, NOT camera.
        var dx = worldPosition.X - LodReferencePosition.X;
        // Only X and Z are used, so height differences never change the LOD level.
        var dz = worldPosition.Z - LodReferencePosition.Z;
        // The squared distance is compared against squared thresholds, which avoids a square root.
        var distSq = dx * dx + dz * dz;

        // Scale LOD thresholds by camera zoom level.
        // The zoom factor is cubed to make the effect more aggressive at extreme zoom levels.
        var zoomFactor = MathHelper.Clamp(LodCameraZoom, 0.10f, 4.0f);
        // Because the zoom is clamped to 0.1–4, the scale ranges from 0.001 to 64. Zoom 2
        // multiplies both thresholds by 8, and zoom 0.5 multiplies them by 0.125.
        var zoomScale = zoomFactor * zoomFactor * zoomFactor; // zoom^3 for aggressive scaling
        // Example: with LodDistance1 at 100 and zoom 1, level 1 starts beyond 15 units.
        var lod1EffectiveDist = LodDistance1 * 0.15f * zoomScale;
        var lod2EffectiveDist = LodDistance2 * 0.33f * zoomScale;

        // The coarsest threshold is tested first. With LodDistance2 at 100 and zoom 1, the level 2
        // threshold is 33, so a point 40 units away (distSq 1600 > 1089) returns 2.
        if (distSq > lod2EffectiveDist * lod2EffectiveDist) return 2;
        if (distSq > lod1EffectiveDist * lod1EffectiveDist) return 1;
        return 0;
    }

    /// <summary>
    /// A 90° turn about X, applied to every source format except Modern.
    /// </summary>
    public static Matrix GetModelRotation()
        => Matrix.CreateRotationX(MathHelper.ToRadians(90f));

    /// <summary>
    /// Modern models are drawn with no extra rotation. Every other format gets the X rotation
    /// above.
    /// </summary>
    public static Matrix GetModelRotation(ModelSourceFormat format)
        => format == ModelSourceFormat.Modern
            ? Matrix.Identity
            : GetModelRotation();

    public static void ConfigureAnimatorForModel(
        SkeletonAnimator animator,
        LoadedModel model)
    {
        // Only Modern models change animator settings. For other formats the animator keeps
        // whatever flags it already had.
        if (model.SourceFormat == ModelSourceFormat.Modern)
        {
            animator.UseParentHierarchy = true;
            animator.UseInverseBindPose = true;
            animator.MirrorAnimationX = false;
        }
    }

    /// <summary>
    /// True only for id 50010, and only when live mode is on or the cached entry is flagged live or
    /// already has a vertex cache.
    /// </summary>
    private bool UsesLiveQualarexAsset(int lookfaceId)
        => lookfaceId == 50010
            && (_localQualarex3DEnabled
                || (_npcModelCache.TryGetValue(lookfaceId, out var state)
                    && (state.IsLiveQualarex || state.Model?.VertexCache != null)));

    public bool IsLocalQualarex3DEnabled => _localQualarex3DEnabled;
    public string LocalQualarex3DError => _localQualarex3DError;
    /// <summary>
    /// Every condition must hold: a Ready Modern model with a skeleton and a ready vertex cache, at
    /// least one mesh with a vertex buffer on each mesh, and an animator that has a clip and is
    /// playing. GetLiveQualarexInstance refuses to create instances until this is true.
    /// </summary>
    public bool IsLocalQualarex3DReady
        => _localQualarex3DEnabled
            && _npcModelCache.TryGetValue(50010, out var state)
            && state.LoadState == NpcLoadState.Ready
            && state.Model?.SourceFormat == ModelSourceFormat.Modern
            && state.Model.HasSkeleton
            && state.Model.VertexCache?.IsReady == true
            && state.Model.Meshes.Count > 0
            && state.Model.Meshes.All(mesh => mesh.VertexBuffer != null)
            && state.Animator?.CurrentAnimation != null
            && state.Animator.IsPlaying;

    /// <summary>
    /// Live mode requires the model file plus a marker file named qualarex-live3d.json in the same
    /// folder. The marker must parse as JSON with integer schemaVersion 1 and boolean enabled true.
    /// </summary>
    internal static bool ValidateLocalQualarexManifest(
        string modelPath, out string error)
    {
        // Left null on success. Every failure path sets it before returning false.
        error = null;
        try
        {
            // The marker is looked up in the model file's own folder. If either file is missing,
            // the method fails before any JSON is read.
            var marker = Path.Combine(Path.GetDirectoryName(modelPath), "qualarex-live3d.json");
            if (!ContentFile.Exists(modelPath) || !ContentFile.Exists(marker))
            {
                error = "Qualarex requires model.glb and the explicit qualarex-live3d.json marker.";
                return false;
            }
            using var stream = ContentFile.OpenRead(marker);
            // Disposing the JsonDocument returns its pooled buffers. Malformed JSON throws here
            // and ends up in the catch below.
            using var document = System.Text.Json.JsonDocument.Parse(stream);
            var root = document.RootElement;
            // schemaVersion must read as a 32-bit integer equal to 1. enabled must be the JSON
            // literal true, so a string "true" or a number fails.
            if (!root.TryGetProperty("schemaVersion", out var schema)
                || !schema.TryGetInt32(out var version) || version != 1
                || !root.TryGetProperty("enabled", out var enabled)
                || enabled.ValueKind != System.Text.Json.JsonValueKind.True)
            {
                error = "Qualarex live3D marker must contain schemaVersion:1 and enabled:true.";
                return false;
            }
            return true;
        }
        catch (Exception exception)
        {
            // Any exception, from file access, path handling or parsing, is reported through its
            // message, and the method returns false.
            error = exception.Message;
            return false;
        }
    }

    // ── Qualarex 3D live GLB ──

    public bool IsLiveQualarex3DEnabled => IsLocalQualarex3DEnabled;
    public bool IsLiveQualarex3DReady => IsLocalQualarex3DReady;

    /// <summary>
    /// Returns null until the cached model is ready, so callers must tolerate null. Each UID gets
    /// one animator, kept until RemoveLiveQualarex3D or DisableLocalQualarex3D drops it.
    /// </summary>
    private LiveCompanionAnimator GetLiveQualarexInstance(uint uid)
    {
        if (!IsLiveQualarex3DReady)
            return null;
        if (!_liveQualarexInstances.TryGetValue(uid, out var instance))
        {
            // Every instance wraps the same cached LoadedModel from the 50010 entry. Only the
            // animator state is per UID.
            instance = new LiveCompanionAnimator(
                _npcModelCache[50010].Model);
            _liveQualarexInstances.Add(uid, instance);
        }
        return instance;
    }

    public void ConfigureLiveQualarexCloth(uint uid, bool simulateOwnedCloth)
    {
        // When the model is not ready the instance is null and the call does nothing.
        var instance = GetLiveQualarexInstance(uid);
        instance?.ConfigureCloth(simulateOwnedCloth);
    }

    public bool TryGetLiveQualarexClothTimings(uint uid, out double simulationMs, out double transferMs)
    {
        // Outputs are zeroed first, so callers see 0 on every false return.
        simulationMs = transferMs = 0;
        // Fails when no instance exists, when cloth is absent or has a FailureReason, or when the
        // cloth draw serial differs from the instance's update serial.
        if (!_liveQualarexInstances.TryGetValue(uid, out var instance)
            || instance.Cloth is not { FailureReason: null } cloth
            || instance.ClothDrawUpdateSerial != instance.UpdateSerial)
            return false;
        simulationMs = cloth.SimulationMilliseconds;
        transferMs = cloth.TransferMilliseconds;
        return true;
    }

    /// <summary>
    /// Applies a named state, then advances the animation. It does nothing while the model is not
    /// ready.
    /// </summary>
    public void UpdateLiveQualarex3D(uint uid, string state, float deltaTime)
    {
        var instance = GetLiveQualarexInstance(uid);
        if (instance == null)
            return;
        instance.SetState(state);
        instance.Update(deltaTime);
    }

    /// <summary>
    /// Uses TryGetValue, so an unknown UID is ignored and no instance is created.
    /// </summary>
    public void ResetLiveQualarexGameplayObservation(uint uid)
    {
        if (_liveQualarexInstances.TryGetValue(uid, out var instance))
            instance.ResetGameplayObservation();
    }

    /// <summary>
    /// Same order as UpdateLiveQualarex3D, but it applies a structured gameplay state instead of a
    /// state name.
    /// </summary>
    public void UpdateLiveQualarexGameplay(uint uid,
        LiveCompanionState state, float deltaTime)
    {
        var instance = GetLiveQualarexInstance(uid);
        if (instance == null)
            return;
        instance.ApplyGameplayState(state);
        instance.Update(deltaTime);
    }

    /// <summary>
    /// Returns false without drawing while the model is not ready. Otherwise it draws the shared
    /// 50010 model through DrawNpcCore, using this UID's own animator and instance.
    /// </summary>
    public bool DrawLiveQualarex3D(uint uid, Vector3 position, float yaw, float modelScale, string state, float alpha = 1f)
    {
        var instance = GetLiveQualarexInstance(uid);
        if (instance == null)
            return false;
        instance.SetState(state);
        // The instance can adjust the caller's yaw before it is used as the draw orientation.
        var orientation = instance.ResolveRenderYaw(yaw);
        return DrawNpcCore(
            50010,
            position,
            orientation,
            modelScale,
            false,
            false,
            alpha,
            instance.Animator,
            instance,
            null);
    }

    /// <summary>
    /// Only removes the per-UID entry. If the model is still ready, the next update or draw for
    /// this UID builds a fresh instance.
    /// </summary>
    public void RemoveLiveQualarex3D(uint uid)
    {
        _liveQualarexInstances.Remove(uid);
    }

    /// <summary>
    /// With no skin matrices, FirstOrDefault yields a default Matrix whose elements are all zero,
    /// and that is what FirstMatrix shows.
    /// </summary>
    public object GetLiveQualarexInstancesSnapshot()
        => _liveQualarexInstances.Select(kvp => new {
                Uid = kvp.Key,
                State = kvp.Value.State,
                AnimTime = kvp.Value.Animator.AnimationTime,
                IsPlaying = kvp.Value.Animator.IsPlaying,
                FirstMatrix = kvp.Value.Animator.SkinMatrices.FirstOrDefault().ToString(),
            }).ToArray();

    public object GetLiveQualarex3DSnapshot(uint uid)
    {
        if (!_liveQualarexInstances.TryGetValue(uid, out var instance))
            return new { Uid = uid, HasInstance = false };
        double checksum = 0;
        var finiteChecksum = true;
        // Each element is weighted by its bone index plus one, so swapped bones change the sum.
        // For two identity matrices, bone 0 adds 4 and bone 1 adds 8, giving 12.
        for (var boneIndex = 0; boneIndex < instance.Animator.SkinMatrices.Length; boneIndex++)
        {
            var matrix = instance.Animator.SkinMatrices[boneIndex];
            foreach (float value in new[] { matrix.M11, matrix.M12, matrix.M13, matrix.M14, matrix.M21, matrix.M22, matrix.M23, matrix.M24, matrix.M31, matrix.M32, matrix.M33, matrix.M34, matrix.M41, matrix.M42, matrix.M43, matrix.M44 })
            {
                // This turns false if any element is NaN or infinite, and it stays false for the
                // rest of the loop.
                finiteChecksum &= float.IsFinite(value);
                checksum += value * (boneIndex + 1);
            }
        }

        // HasInstance reports overall model readiness, not just whether this UID has an entry,
        // which the early return already checked.
        return new {
            Uid = uid,
            HasInstance = IsLiveQualarex3DReady,
            instance.State,
            instance.Animator.AnimationTime,
            Checksum = checksum,
            instance.Animator.IsPlaying,
            instance.Animator.BoneCount,
            FiniteChecksum = finiteChecksum,
            Deformation = _npcModelCache[50010].Model
                ?.VertexCache?.GetSnapshot(),
            ClothRequested = instance.ClothRequested,
            Cloth = instance.Cloth?.GetSnapshot(),
            ClothConfigured = _npcModelCache[50010].Model
                ?.ClothPhysics != null,
            ClothConfigurationError = _npcModelCache[50010].Model
                ?.ClothPhysicsError,
        };
    }

    /// <summary>
    /// The steps run in a fixed order: refuse during shutdown, return early if already on, then
    /// validate the marker before setting the flag. A failed validation leaves live mode off, with
    /// the reason in _localQualarex3DError.
    /// </summary>
    public bool EnableLocalQualarex3D()
    {
        // While NPC loading is shutting down, enabling is refused and nothing else changes.
        if (_npcLoadsShuttingDown)
            return false;
        if (_localQualarex3DEnabled)
            return true;
        // Fixed location under the application base directory. It is logged only when a background
        // load gets queued.
        var modelPath = Path.Combine(AppContext.BaseDirectory, "Content",
            "models", "modern", "characters", "npcs", "50010", "model.glb");
        // On failure the reason is written straight into _localQualarex3DError, and live mode
        // stays off.
        if (!ValidateLocalQualarexManifest(modelPath, out _localQualarex3DError))
            return false;
        _localQualarex3DEnabled = true;
        if (_npcModelCache.TryGetValue(
            50010, out var state))
        {
            // A Ready entry with a ready vertex cache is reused as is and just flagged live.
            if (state.LoadState == NpcLoadState.Ready
                && state.Model?.VertexCache?.IsReady == true)
            {
                state.IsLiveQualarex = true;
                return true;
            }
            // Any other existing entry is discarded. Its load is cancelled, its shadow buffer
            // disposed, and its key removed from the dedupe set so QueueNpcModelLoad can queue it
            // again.
            state.LoadRequest?.Cancel();
            state.ShadowVertexBuffer?.Dispose();
            _npcModelCache.Remove(50010);
            _backgroundLoadQueueSet.Remove(50010);
        }
        // If the resource manager already holds the model, the entry is built synchronously and is
        // Ready without any queueing.
        if (_resourceManager.TryGetCachedLiveQualarexModel(out var model))
        {
            var data = new NpcModelData { Model = model, IsLiveQualarex = true };
            LoadNpcAnimationData(50010, data, model, null);
            // The first mesh that has a texture supplies the entry texture. If no mesh has one, it
            // stays null.
            data.Texture = model.Meshes.FirstOrDefault(mesh => mesh.Texture != null)?.Texture;
            data.LoadState = NpcLoadState.Ready;
            _npcModelCache[50010] = data;
            return true;
        }
        // Otherwise the model loads in the background, and IsLocalQualarex3DReady stays false
        // until that load publishes a Ready entry.
        QueueNpcModelLoad(50010, 0);
        LogFile.Write("[Qualarex3D] Explicit skinned GLB enabled: " + modelPath);
        return true;
    }

    /// <summary>
    /// All per-UID instances are dropped. A Ready cache entry is kept; only an unfinished load is
    /// cancelled and removed, so a later enable can queue it again.
    /// </summary>
    public void DisableLocalQualarex3D()
    {
        _localQualarex3DEnabled = false;
        _liveQualarexInstances.Clear();

        if (_npcModelCache.TryGetValue(50010, out var state)
            && state.LoadState != NpcLoadState.Ready)
        {
            state.LoadRequest?.Cancel();
            _npcModelCache.Remove(50010);
            _backgroundLoadQueueSet.Remove(50010);
        }
    }

    public bool SetLocalQualarex3DState(string state)
    {
        // Only "Idle", "Walk" and "Run" are accepted, matched case-sensitively, and only while
        // live mode is on.
        if (!_localQualarex3DEnabled || (state != "Idle" && state != "Walk" && state != "Run"))
            return false;
        if (!_npcModelCache.TryGetValue(
                50010, out var data)
            || data.LoadState != NpcLoadState.Ready
            || data.Model?.SourceFormat != ModelSourceFormat.Modern
            || data.AnimController == null)
            return false;
        // Returns whether the controller's state actually changed. Animator speed is reset to 1
        // either way.
        var changed = data.AnimController.SetState(state);
        if (data.Animator != null)
            data.Animator.AnimationSpeed = 1f;
        return changed;
    }

    public bool SetLocalQualarex3DTime(float seconds)
    {
        // Negative, NaN and infinite times are rejected, as is any entry that is not a Ready
        // Modern model with a current clip.
        if (!_localQualarex3DEnabled || !float.IsFinite(seconds) || seconds < 0
            || !_npcModelCache.TryGetValue(
                50010, out var data)
            || data.LoadState != NpcLoadState.Ready
            || data.Model?.SourceFormat != ModelSourceFormat.Modern
            || data.Animator?.CurrentAnimation == null)
            return false;
        var duration = data.Animator.CurrentAnimation.Duration;
        // A zero or non-finite duration is refused, so the division below never divides by zero.
        if (!float.IsFinite(duration) || duration <= 0)
            return false;
        // The time wraps into the clip. With a 2 s clip, 5 s becomes 1 s, giving a normalized time
        // of 0.5.
        data.Animator.SetNormalizedTime((seconds % duration) / duration);
        return true;
    }

    public object GetLocalQualarex3DSnapshot()
    {
        static float[] MatrixValues(Matrix m) => new[] {
            m.M11, m.M12, m.M13, m.M14,
            m.M21, m.M22, m.M23, m.M24,
            m.M31, m.M32, m.M33, m.M34,
            m.M41, m.M42, m.M43, m.M44,
        };

        // With no cache entry, a short object reports LoadState "NotQueued" along with the flag
        // and the last error.
        if (!_npcModelCache.TryGetValue(
                50010, out var data))
            return new {
                Enabled = false, REnabled = _localQualarex3DEnabled,
                Error = _localQualarex3DError, LoadState = "NotQueued" };
        var model = data.Model;
        var animator = data.Animator;
        // A missing animator gives an empty array. All on an empty array is true, so
        // finiteMatrices is true and the checksum is 0.
        var matrices = animator?.SkinMatrices ?? Array.Empty<Matrix>();
        var finiteMatrices = matrices.All(m => new[] {
            m.M11, m.M12, m.M13, m.M14,
            m.M21, m.M22, m.M23, m.M24,
            m.M31, m.M32, m.M33, m.M34,
            m.M41, m.M42, m.M43, m.M44,
        }.All(float.IsFinite));
        // Uses the same bone-weighted sum as GetLiveQualarex3DSnapshot, but it is reported as 0
        // when any element is not finite.
        double checksum = 0;
        for (var boneIndex = 0; boneIndex < matrices.Length; boneIndex++)
        {
            foreach (var value in new[] {
                matrices[boneIndex].M11, matrices[boneIndex].M12, matrices[boneIndex].M13, matrices[boneIndex].M14,
                matrices[boneIndex].M21, matrices[boneIndex].M22, matrices[boneIndex].M23, matrices[boneIndex].M24,
                matrices[boneIndex].M31, matrices[boneIndex].M32, matrices[boneIndex].M33, matrices[boneIndex].M34,
                matrices[boneIndex].M41, matrices[boneIndex].M42, matrices[boneIndex].M43, matrices[boneIndex].M44,
            })
                checksum += value * (boneIndex + 1);
        }
        // Samples the first three matrices plus every 24th index. For 50 matrices this gives 0, 1,
        // 2, 24 and 48.
        var matrixSamples = Enumerable.Range(0, matrices.Length)
            .Where(index => index < 3 || index % 24 == 0)
            .ToArray();
        // Enabled requires both full readiness and finite matrices. Sampled values that are not
        // finite are written as 0.
        return new {
            Enabled = IsLocalQualarex3DReady && finiteMatrices,
            REnabled = _localQualarex3DEnabled,
            Error = _localQualarex3DError,
            LoadState = data.LoadState.ToString(),
            SourceFormat = model?.SourceFormat.ToString(),
            SourcePath = model?.SourcePath,
            MeshCount = model?.Meshes.Count ?? 0,
            PrimitiveCount = model?.Meshes.Sum(mesh => mesh.PrimitiveCount) ?? 0,
            HasSkeleton = model?.HasSkeleton ?? false,
            BoneCount = animator?.BoneCount ?? 0,
            Animation = animator?.CurrentAnimation?.Name,
            AnimationTime = animator?.AnimationTime ?? 0,
            Duration = animator?.CurrentAnimation?.Duration ?? 0,
            AnimationSpeed = animator?.AnimationSpeed ?? 0,
            IsPlaying = animator?.IsPlaying ?? false,
            Source = data.AnimController?.CurrentSource,
            State = data.AnimController?.CurrentState,
            MatrixCount = matrices.Length,
            FiniteMatrices = finiteMatrices,
            Checksum = finiteMatrices ? checksum : 0,
            MatrixSamples = matrixSamples
                .Select(index => new
                {
                    Index = index,
                    Values = MatrixValues(matrices[index])
                        .Select(value => float.IsFinite(value) ? value : 0)
                        .ToArray(),
                })
                .ToArray(),
            Deformation = model?.GetDeformationSnapshot(),
        };
    }

    // NPC model cache
    private readonly Dictionary<int, NpcModelData> _npcModelCache = new();
    private readonly object _npcLoadPublicationGate = new();
    /// <summary>
    /// One animator per UID, all sharing the cached 50010 model.
    /// </summary>
    private readonly Dictionary<uint, LiveCompanionAnimator> _liveQualarexInstances = new();

    /// <summary>Cloth wind velocity (world-space).</summary>
    public Vector3 ClothWindVelocity { get; set; } = Vector3.Zero;

    private readonly HashSet<int> _visibleNpcLookfaces = new();
    private readonly Dictionary<int, NpcModelData> _petMonsterCache = new();
    private readonly HashSet<int> _visiblePetMonsterIds = new();
    // Background loading queue
    private readonly ConcurrentQueue<int> _backgroundLoadQueue = new();
    /// <summary>
    /// Kept in step with _backgroundLoadQueue. The enable and disable paths remove 50010 from it so
    /// the id can be queued again.
    /// </summary>
    private readonly HashSet<int> _backgroundLoadQueueSet = new(); // Prevent duplicates
    /// <summary>
    /// A ConcurrentQueue, so it can be filled from threads other than the one that drains it.
    /// </summary>
    private readonly ConcurrentQueue<NpcBackgroundLoadResult> _completedBackgroundLoads = new();
    private readonly Queue<LoadedModel> _pendingLodFinalization = new();
    private int _activeBackgroundTasks;
    private const int MaxConcurrentBackgroundTasks = 4; // Cap concurrent load+decode tasks
    private const float NpcLoadTimeBudgetMs = 2.0f;     // Max ms per frame spent dispatching NPC loads
    private bool _npcShadowBatchActive;
    /// <summary>
    /// Both flags are volatile, so reads on other threads see the latest write.
    /// </summary>
    private volatile bool _localQualarex3DEnabled;
    private volatile bool _npcLoadsShuttingDown;
    private string _localQualarex3DError;

    // ── Silhouette shadow cache ──
    private readonly Dictionary<int, Texture2D> _npcSilhouetteCache = new();
    private readonly Queue<int> _pendingSilhouetteQueue = new();
    private RenderTarget2D _silhouetteRT;
    private const int SilhouetteWidth = 128;
    private const int SilhouetteHeight = 192;
    private RenderTarget2D _billboardRT;
    private const int BillboardRTWidth = 256;
    private const int BillboardRTHeight = 384;
    public bool UseNpcSilhouetteShadow { get; set; } = true;

    // Billboard NPC rendering
    private readonly Dictionary<(int Lookface, int Direction), BillboardData> _billboardCache = new();
    private readonly HashSet<(int Lookface, int Direction)> _requestedBillboardDirections = new();
    private readonly Queue<(int Lookface, int Direction)> _pendingBillboardQueue = new();
    private float _captureModelScale = 0.6f;

    // ── Bounded GPU warmup ──
    private bool _isPreloading;
    private int _preloadTotal;
    private int _preloadCompleted;
    /// <summary>
    /// Read from environment settings once, when the manager is constructed.
    /// </summary>
    private CompanionGpuCacheSchedulingOptions _companionGpuCacheOptions =
        CompanionGpuCacheSchedulingOptions.FromEnvironment();
    private readonly CompanionGpuCacheDemandTracker _companionGpuCacheDemand =
        new();
    private readonly Stopwatch _companionGpuCacheClock = Stopwatch.StartNew();

    private CompanionGpuCacheScheduler _companionGpuCaches;

    private readonly Dictionary<int, LiveCompanionAssetSlot> _maleAssets = new();

    private readonly Dictionary<int, NpcModelData> _maleDrawData = new();

    private readonly LiveCompanionInstances _maleInstances = new();

    private readonly HashSet<int> _maleLoadLogged = new();

    private readonly HashSet<int> _commonProfileRequests = new();

    private readonly Dictionary<int, bool> _maleLoadRequests = new();

    private readonly List<LiveCompanionAssetSlot> _maleDrainingLoads = new();

    private bool _maleEnabled;

    private bool _maleDisposed;

    public const float LiveCompanionScale = 1.2f;

    /// <summary>
    /// Builds the rendering subsystems, and only the weapon glow system is initialized here.
    /// IsInitialized stays false until one of the Initialize overloads succeeds.
    /// </summary>
    public CharacterModelManager(GraphicsDevice graphicsDevice)
    {
        _graphicsDevice = graphicsDevice;
        _resourceManager = new ModelResourceManager(graphicsDevice);
        _skinnedRenderer = new SkinnedModelRenderer(graphicsDevice);
        _weaponGlowSystem = new WeaponGlowSystem();
        _weaponGlowSystem.Initialize(graphicsDevice);
        _shadowSystem = new ShadowSystem(graphicsDevice);
    }

    /// <summary>
    /// The paths are stored even if initialization fails. On any exception LastError is set,
    /// IsInitialized stays false, and fallback rendering stays on.
    /// </summary>
    public void Initialize(string configPath, string modelPath, string texturePath)
    {
        _configPath = configPath;
        _modelPath = modelPath;
        _texturePath = texturePath;
        try
        {
            _resourceManager.Initialize(configPath, modelPath, texturePath);
            _animResolver = new AnimationResolver(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content"),
                _resourceManager.GltfLoader);
            // The last step before the success flags. If it throws, the catch leaves the manager
            // uninitialized.
            BuildHairRemap();
            IsInitialized = true;
            _useFallbackRendering = false;
        }
        catch (Exception exception)
        {
            LastError = "Failed to initialize: " + exception.Message;
            _useFallbackRendering = true;
        }
    }

    /// <summary>
    /// Runs the same sequence as the path-based overload, but from a prepared catalog.
    /// </summary>
    internal void Initialize(PreparedModelCatalog prepared)
    {
        _configPath = prepared.ConfigPath;
        _modelPath = prepared.ModelPath;
        _texturePath = prepared.TexturePath;
        try
        {
            _resourceManager.Initialize(prepared);
            _animResolver = new AnimationResolver(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content"),
                _resourceManager.GltfLoader);
            BuildHairRemap();
            IsInitialized = true;
            _useFallbackRendering = false;
        }
        catch (Exception exception)
        {
            LastError = "Failed to initialize: " + exception.Message;
            _useFallbackRendering = true;
        }
    }

    public bool InitializeGpuSkinning(ContentManager content)
        => _skinnedRenderer.InitializeGpuSkinning(content);

    public bool GpuSkinningEnabled => _skinnedRenderer.GpuSkinningEnabled;

    public SkinnedModelRenderer Renderer => _skinnedRenderer;

    public ModelResourceManager ResourceManager => _resourceManager;

    public ShadowSystem ShadowSystem => _shadowSystem;

    /// <summary>
    /// Draws with the renderer's current view and projection, so the camera must be set first.
    /// Always returns true.
    /// </summary>
    public bool DrawCompanionLoadingPlaceholder(
        int meshId,
        Vector3 position,
        float yaw,
        float scale)
    {
        _companionPlaceholder ??= new(_graphicsDevice);
        _companionPlaceholder.Draw(
            meshId, position, yaw, scale,
            _skinnedRenderer.View, _skinnedRenderer.Projection);
        return true;
    }

    /// <summary>
    /// Perspective camera with near plane 0.1 and far plane 1000. The glow system copies the
    /// renderer's matrices, so it must be updated after the renderer.
    /// </summary>
    public void SetCamera(Vector3 position, Vector3 target, float fieldOfView = 45f)
    {
        _skinnedRenderer.SetCamera(position, target, fieldOfView, 0.1f, 1000f);
        _weaponGlowSystem.SetCamera(_skinnedRenderer.View, _skinnedRenderer.Projection);
    }

    /// <summary>
    /// Orthographic version with a far plane of 2000. The glow system again takes the renderer's
    /// resulting matrices.
    /// </summary>
    public void SetOrthographicCamera(float width, float height, Vector3 position, Vector3 target)
    {
        _skinnedRenderer.SetOrthographicCamera(width, height, position, target, 0.1f, 2000f);
        _weaponGlowSystem.SetCamera(_skinnedRenderer.View, _skinnedRenderer.Projection);
    }

    public ManagedCharacter GetOrCreateCharacter(Player player)
    {
        // An existing character is returned without being refreshed from the player passed in.
        if (_characters.TryGetValue(player.UID, out var existing))
            return existing;

        var character = new ManagedCharacter(player.UID, _resourceManager);
        // A saved facing is applied before the first UpdateFromPlayer.
        if (_visualRotations.TryGetValue(player.UID, out var facing))
            character.Facing = facing;
        character.UpdateFromPlayer(player);
        _characters[player.UID] = character;
        return character;
    }

    /// <summary>
    /// An unknown UID is ignored. Characters are only created by GetOrCreateCharacter.
    /// </summary>
    public void UpdateCharacter(Player player)
    {
        if (_characters.TryGetValue(player.UID, out var character))
        {
            character.UpdateFromPlayer(player);
        }
    }

    public void RemoveCharacter(uint uid)
    {
        _visualRotations.Remove(uid);
        if (_characters.TryGetValue(uid, out var character))
        {
            // The character is disposed before it leaves the dictionary.
            character.Dispose();
            _characters.Remove(uid);
        }
    }

    public void SetLocalPlayerUid(uint uid)
    {
        _localPlayerUid = uid;
    }

    public void Update(GameTime gameTime)
    {
        var deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

        // ALWAYS update animation for local player (no skipping)

        var trySw = Stopwatch.StartNew(); // whole-frame finalize budget

        // Finalize async loads within the frame budget
        foreach (var managed in _characters.Values)
        {
            // The budget is checked before each character. Once 4 whole milliseconds have passed,
            // the remaining async loads wait for a later frame.
            if (trySw.ElapsedMilliseconds >= 4) break;
            if (managed.IsAsyncLoading)
                managed.TryFinalize();
        }

        using (var animationSection = FrameDiagnostics.Measure("CharacterAnimation"))
        {
            foreach (var managed in _characters.Values)
            {
                // Characters more than a 5-unit radius outside the frustum skip Update entirely
                // this frame, whatever their distance or UID.
                if (!_skinnedRenderer.IsInFrustum(managed.LastWorldPosition, 5f))
                    continue;
                // Inside the frustum the local player always animates. Other characters animate
                // only when ShouldUpdateAnimation accepts their distance from the camera, and the
                // result is passed to managed.Update.
                var shouldUpdate = managed.UID == _localPlayerUid ||
                    SkinnedModelRenderer.ShouldUpdateAnimation(Vector3.Distance(managed.LastWorldPosition, _skinnedRenderer.CameraPosition));
                managed.Update(deltaTime, shouldUpdate);
            }
        }

        // Runs every frame, after all character updates.
        _weaponGlowSystem.Update(deltaTime);
    }
    /// <summary>
    /// Begin the skinned model rendering batch. Must be called before any Draw calls.
    /// </summary>
    public void Begin()
    {
        _skinnedRenderer.Begin();
    }

    public void BeginNpcShadowBatch()
    {
        // Does nothing unless both the shadow system and the shadow setting are on. Otherwise it
        // clears only the stencil buffer, to 0.
        if (!_shadowSystem.Enabled || !PerformanceSettings.EnableShadows)
            return;
        _npcShadowBatchActive = true;
        _graphicsDevice.Clear(
            ClearOptions.Stencil,
            Color.Black, 0f, 0);
    }

    public void EndNpcShadowBatch()
    {
        // Only clears the flag set by BeginNpcShadowBatch. Calling it without a matching begin
        // does nothing.
        if (!_npcShadowBatchActive)
            return;
        _npcShadowBatchActive = false;
    }

}
