/*
 * Plays layered 3D effect animations that are attached to an entity, placed on a map cell or
 * placed at raw world pixels. The spawn methods get a template from GetOrLoadTemplate, which
 * returns either a cached ready template or a shared not-ready placeholder while the preparation
 * queue builds the real one. Each Update pumps finished preparations into the cache, swaps them
 * into waiting effects and ages those effects by the time they waited. Update then advances
 * delays, elapsed time and loops, and drops finished, failed or orphaned effects. Draw resolves
 * each effect's position and draws particle streams, shape ribbons or animated meshes, sampling
 * per-frame visibility, UV cell and alpha tracks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenraDex.Core;
using RenraDex.Core.Models.C3;
using RenraDex.Core.Models.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering.Effects;

/// <summary>
/// Manages and plays 3D C3 effect animations (hit sparks, buffs, etc.).
/// Templates are loaded lazily on first play and cached for reuse.
/// </summary>
public partial class Effect3DSystem : IDisposable
{
    /// <summary>
    /// Device whose blend, depth, rasterizer and sampler states Draw and DrawParticleSystem change
    /// and then restore.
    /// </summary>
    private readonly GraphicsDevice _graphicsDevice;
    private readonly ModelResourceManager _resourceManager;
    private readonly SkinnedModelRenderer _renderer;
    /// <summary>
    /// Builds templates off the upload path; PumpPreparedTemplates collects its results, and
    /// Complete must be called for each key it hands out.
    /// </summary>
    private readonly EffectPreparationQueue<PreparedEffectTemplate> _preparations;
    /// <summary>
    /// Prepared template whose GPU upload is in progress, paired with _uploadingKey; it survives
    /// across Update calls until UploadNext reports done or throws, and is null otherwise.
    /// </summary>
    private PreparedEffectTemplate _uploading;
    private bool _disposed;

    /// <summary>
    /// Caps effects whose template is still pending; once reached, spawns of not-ready templates
    /// return -1, while spawns of ready templates are never refused by this limit.
    /// </summary>
    private const int MaxPendingEffects = 512;
    public int ActiveEffectCount => _activeEffects.Count;

    /// <summary>
    /// Linear scan over the active list, so cost grows with the number of playing effects.
    /// </summary>
    internal bool IsEffectActive(int id)
    {
        return _activeEffects.Any(effect => effect.EffectId == id);
    }

    public int LoadedTemplateCount => _templateCache.Count;
    public int PendingTemplateCount => _preparations.Count;
    /// <summary>
    /// Recounted on every spawn of a not-ready template by scanning all active effects.
    /// </summary>
    public int PendingEffectCount => _activeEffects.Count(e => !e.Template.IsReady);

    // Template cache
    private readonly Dictionary<string, EffectTemplate> _templateCache = new(StringComparer.OrdinalIgnoreCase);

    // Currently playing effects
    private readonly List<ActiveEffect3D> _activeEffects = new();
    /// <summary>
    /// Ids the preparation reported as absent; no path in this class removes entries, so
    /// GetOrLoadTemplate keeps returning null for them and HasEffect keeps returning false.
    /// </summary>
    private readonly HashSet<string> _loggedMissing = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One placeholder per id in preparation, shared by every effect spawned meanwhile, so
    /// FailPreparation can mark all of them failed by flagging a single object.
    /// </summary>
    private readonly Dictionary<string, EffectTemplate> _pendingTemplates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Environment.TickCount64 deadline in milliseconds after a failed preparation;
    /// GetOrLoadTemplate refuses the id until the deadline passes.
    /// </summary>
    private readonly Dictionary<string, long> _retryAfter = new(StringComparer.OrdinalIgnoreCase);
    private string _uploadingKey = "";

    public Effect3DSystem(GraphicsDevice graphicsDevice, ModelResourceManager resourceManager, SkinnedModelRenderer renderer)
    {
        _graphicsDevice = graphicsDevice;
        _resourceManager = resourceManager;
        _renderer = renderer;
        // The queue is given the resource manager's PrepareEffectTemplate as its worker, so
        // template building runs through that method.
        _preparations = new EffectPreparationQueue<PreparedEffectTemplate>(resourceManager.PrepareEffectTemplate, 16, 2);
    }

    public void Initialize()
    {
        // Only counts and logs the known definitions; nothing is loaded here, and a null
        // ConfigManager yields 0.
        int count = _resourceManager.ConfigManager?.EffectConfig.GetAllEffectNames().Count ?? 0;
        LogFile.Write($"[Effect3DSystem] Initialized — {count} effect definitions available (lazy-loaded on demand)");
    }

    /// <summary>
    /// Detects one effect whose two animated meshes and four particle emitters all slide along X at
    /// one constant per-frame speed, and records that speed and frame count so
    /// GetProjectileRootCorrection can cancel the drift. Every check must pass; any mismatch
    /// returns early with ProjectileRootMotionFrames left at 0, which disables the correction.
    /// </summary>
    internal static void ConfigureProjectileRootMotion(EffectTemplate template)
    {
        // Reset first so a template that fails a later check carries no value from an earlier run.
        template.ProjectileRootMotionFrames = 0;
        if (template.Definition.EffectId != "zf2-e008")
        {
            return;
        }

        var models = new List<LoadedModel>();
        var particles = new List<DirectC3Loader.LoadedParticleSystem>();
        // Sorts sub-models into particle systems and animated meshes; a shape or a mesh without
        // animation aborts detection.
        foreach (var layer in template.Layers)
        foreach (var model in layer.SubModels)
        {
            if (model.LegacyParticles != null)
            {
                particles.Add(model.LegacyParticles);
            }
            else if (model.LegacyShape == null && model.Meshes.Count > 0 && model.Animations.Count > 0)
            {
                models.Add(model);
            }
            else
            {
                return;
            }
        }
        // Requires exactly two meshes and four particle systems.
        if (models.Count != 2 || particles.Count != 4)
        {
            return;
        }

        var anim = models[0].Animations[0];
        int frameCount = anim.FrameCount;
        // More than 8 frames are needed because the particle check below compares frames 8 apart.
        if (frameCount <= 8 || anim.BoneAnimations.Count != 1)
        {
            return;
        }
        var bone = anim.BoneAnimations[0];
        if (!bone.HasRawMatrices || bone.Keyframes.Count < 2)
        {
            return;
        }
        var start = bone.GetRawMatrixAtTime(0f).Translation;
        // Speed is the X travel between the first and last frame divided by the frame steps,
        // sampling at 30 frames per second. Example: 31 frames with X moving 0 to 60 samples at 1
        // s and gives 60 / 30 = 2 units per frame.
        float speed = (bone.GetRawMatrixAtTime((frameCount - 1) / 30f).Translation.X - start.X) / (frameCount - 1);
        if (!float.IsFinite(speed) || speed == 0f)
        {
            return;
        }

        // Each mesh must match the reference frame count and move only along X at exactly speed
        // per frame at every keyframe, within 0.001; keyframe.Time * 30 turns seconds into frames.
        foreach (var model in models)
        {
            var modelAnim = model.Animations[0];
            if (modelAnim.FrameCount != frameCount || modelAnim.BoneAnimations.Count != 1)
            {
                return;
            }
            var modelBone = modelAnim.BoneAnimations[0];
            if (!modelBone.HasRawMatrices || modelBone.Keyframes.Count < 2)
            {
                return;
            }
            var modelStart = modelBone.GetRawMatrixAtTime(0f).Translation;
            foreach (var keyframe in modelBone.Keyframes)
            {
                if (!keyframe.RawMatrix.HasValue)
                {
                    return;
                }
                var delta = keyframe.RawMatrix.Value.Translation - modelStart;
                if (!float.IsFinite(delta.X) || !float.IsFinite(delta.Y) || !float.IsFinite(delta.Z)
                    || Math.Abs(delta.X - speed * keyframe.Time * 30f) > 0.001f
                    || Math.Abs(delta.Y) > 0.001f || Math.Abs(delta.Z) > 0.001f)
                {
                    return;
                }
            }
        }
        // Each emitter must advance speed * 8 along X between frames 8 apart and not move on Y or
        // Z; frame pairs where either frame has no particles are skipped, but at least one pair
        // must be compared.
        foreach (var system in particles)
        {
            if (system.FrameCount != frameCount || system.Frames.Count != frameCount)
            {
                return;
            }
            int outwardFrames = 0;
            for (int frame = 8; frame < frameCount; ++frame)
            {
                var before = system.Frames[frame - 8];
                var after = system.Frames[frame];
                if (before.Positions.Count == 0 || after.Positions.Count == 0)
                {
                    continue;
                }
                var delta = after.Emitter.Translation - before.Emitter.Translation;
                if (!float.IsFinite(delta.X) || !float.IsFinite(delta.Y) || !float.IsFinite(delta.Z)
                    || Math.Abs(delta.X - speed * 8f) > 0.001f
                    || Math.Abs(delta.Y) > 0.001f || Math.Abs(delta.Z) > 0.001f)
                {
                    return;
                }
                outwardFrames++;
            }
            if (outwardFrames == 0)
            {
                return;
            }
        }

        template.ProjectileRootMotionPerFrame = new Vector3(speed, 0f, 0f);
        template.ProjectileRootMotionFrames = frameCount;
    }

    /// <summary>
    /// Returns a translation that undoes the drift accumulated up to sampleFrame, scaled by
    /// positionScale. Example: speed 2, frame 10, scale 1 gives (-20, 0, 0). It is identity unless
    /// the projectile owns the lifetime, drift was detected and the id matches.
    /// </summary>
    internal static Matrix GetProjectileRootCorrection(ActiveEffect3D effect, float sampleFrame, float positionScale)
    {
        if (!effect.ProjectileOwnsLifetime || effect.Template.ProjectileRootMotionFrames == 0
            || effect.Template.Definition.EffectId != "zf2-e008")
        {
            return Matrix.Identity;
        }
        // Clamped to the last frame, so 31 recorded frames allow at most 30 frames of correction.
        sampleFrame = Math.Clamp(sampleFrame, 0f, effect.Template.ProjectileRootMotionFrames - 1);
        return Matrix.CreateTranslation(
            -effect.Template.ProjectileRootMotionPerFrame * sampleFrame * positionScale);
    }

    public bool HasEffect(string effectId)
    {
        // Answers without starting a load: cached ids are true, ids known missing are false, and
        // otherwise the answer is whether config holds a definition, so an id in its retry window
        // still reports true.
        if (_templateCache.ContainsKey(effectId)) return true;
        if (_loggedMissing.Contains(effectId)) return false;
        return _resourceManager.ConfigManager?.EffectConfig.GetEffect(effectId) != null;
    }

    public IReadOnlyCollection<string> GetAvailableEffectNames()
    {
        return _resourceManager.ConfigManager?.EffectConfig.GetAllEffectNames() ?? Array.Empty<string>();
    }

    public int SpawnOnEntity(string effectId, uint entityUID, float yaw = 0)
    {
        // Each spawn method returns -1 when no template is available or the pending cap is hit,
        // and otherwise a fresh instance id from EffectInstanceIds.Next.
        EffectTemplate? template = GetOrLoadTemplate(effectId);
        if (template == null) return -1;
        if (!template.IsReady && PendingEffectCount >= MaxPendingEffects) return -1;

        var effect = new ActiveEffect3D
        {
            Template = template,
            EntityUID = entityUID,
            EntityYaw = yaw,
            DelayRemainingMs = template.Definition.Delay,
            EffectId = EffectInstanceIds.Next()
        };

        _activeEffects.Add(effect);
        return effect.EffectId;
    }

    public int SpawnAtPosition(string effectId, ushort worldX, ushort worldY)
    {
        // Cell coordinates are stored as given and converted through mapRenderer.EntityToWorld at
        // draw time.
        EffectTemplate? template = GetOrLoadTemplate(effectId);
        if (template == null) return -1;
        if (!template.IsReady && PendingEffectCount >= MaxPendingEffects) return -1;

        var effect = new ActiveEffect3D
        {
            Template = template,
            WorldX = worldX,
            WorldY = worldY,
            DelayRemainingMs = template.Definition.Delay,
            EffectId = EffectInstanceIds.Next()
        };

        _activeEffects.Add(effect);
        return effect.EffectId;
    }

    /// <summary>
    /// Spawn an effect at raw world pixel coordinates (used by spell projectiles).
    /// </summary>
    public int SpawnAtWorldPixels(string effectId, float worldPixelX, float worldPixelY, bool projectileOwnsLifetime = false)
    {
        // With projectileOwnsLifetime the effect ignores LoopTime and loops until removed, wraps
        // without LoopInterval and may get drift correction, so the caller must end it with
        // RemoveEffect.
        EffectTemplate? template = GetOrLoadTemplate(effectId);
        if (template == null) return -1;
        if (!template.IsReady && PendingEffectCount >= MaxPendingEffects) return -1;

        var effect = new ActiveEffect3D
        {
            Template = template,
            WorldPixelX = worldPixelX,
            WorldPixelY = worldPixelY,
            UseWorldPixels = true,
            ProjectileOwnsLifetime = projectileOwnsLifetime,
            DelayRemainingMs = template.Definition.Delay,
            EffectId = EffectInstanceIds.Next()
        };

        _activeEffects.Add(effect);
        return effect.EffectId;
    }

    /// <summary>
    /// Remove a playing effect by its instance ID.
    /// </summary>
    public bool RemoveEffect(int id)
    {
        // Walks from the end and stops at the first matching id found.
        for (int i = _activeEffects.Count - 1; i >= 0; i--)
        {
            if (_activeEffects[i].EffectId == id)
            {
                _activeEffects.RemoveAt(i);
                return true;
            }
        }
        return false;
    }

    internal void UpdateChoreographyFacing(
        int effectId, float deltaWorldX, float deltaWorldY)
    {
        // A zero delta is ignored so the previous facing stays instead of Atan2(0, 0) snapping yaw
        // to 0.
        if (deltaWorldX == 0f && deltaWorldY == 0f)
        {
            return;
        }
        for (int i = 0; i < _activeEffects.Count; ++i)
        {
            var effect = _activeEffects[i];
            if (effect.EffectId != effectId)
            {
                continue;
            }
            // Only these listed effect ids turn to follow movement; any other id leaves
            // ChoreographyYaw unchanged.
            if (effect.Template.Definition.EffectId is not (
                "sector" or "zf2-e336" or "zf2-e066" or "zf2-e337"
                or "zf2-e067" or "zf2-e338" or "zf2-e068" or "zf2-e339"
                or "zf2-e069" or "zf2-e070" or "zf2-e071" or "zf2-e072"
                or "lancelight"))
            {
                return;
            }
            // Y is scaled by DepthScale and negated to match Draw, which places world Y at Z =
            // -worldY * DepthScale.
            effect.ChoreographyYaw = MathF.Atan2(
                -deltaWorldY * SkinnedModelRenderer.DepthScale, deltaWorldX);
            return;
        }
    }

    internal void UpdateProjectileFacing(
        int effectId, float deltaWorldX, float deltaWorldY)
    {
        if (deltaWorldX == 0f && deltaWorldY == 0f)
        {
            return;
        }
        for (int i = 0; i < _activeEffects.Count; ++i)
        {
            var effect = _activeEffects[i];
            if (effect.EffectId != effectId)
            {
                continue;
            }
            // The direction is stored before the id checks so PumpPreparedTemplates can reapply it
            // once a pending template is ready.
            effect.ProjectileDirectionX = deltaWorldX;
            effect.ProjectileDirectionY = deltaWorldY;
            // Yaw is applied only to the two fireball ids, or to the drift-corrected case when the
            // projectile owns the lifetime and drift was detected.
            if ((effect.Template.Definition.EffectId != "zf2-e008"
                 || !effect.ProjectileOwnsLifetime
                 || effect.Template.ProjectileRootMotionFrames == 0)
                && effect.Template.Definition.EffectId
                    is not ("fireball-fly" or "fireball-fly2"))
            {
                return;
            }
            // X is negated because Draw places effects at -worldX.
            effect.ProjectileYaw = MathF.Atan2(
                deltaWorldY * SkinnedModelRenderer.DepthScale, -deltaWorldX);
            return;
        }
    }

    public bool UpdateEffectWorldPixels(int effectId, float worldPixelX, float worldPixelY)
    {
        for (int i = 0; i < _activeEffects.Count; i++)
        {
            if (_activeEffects[i].EffectId == effectId)
            {
                _activeEffects[i].WorldPixelX = worldPixelX;
                _activeEffects[i].WorldPixelY = worldPixelY;
                // Switches the effect to pixel placement even if it was spawned on a cell; an
                // entity-attached effect still follows its entity, because Draw checks EntityUID
                // first.
                _activeEffects[i].UseWorldPixels = true;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Remove all effects attached to a specific entity.
    /// </summary>
    public void RemoveEntityEffects(uint entityUID)
    {
        // Walks backwards so RemoveAt does not shift indices still to be visited; every match is
        // removed.
        for (int i = _activeEffects.Count - 1; i >= 0; i--)
        {
            if (_activeEffects[i].EntityUID == entityUID)
            {
                _activeEffects.RemoveAt(i);
            }
        }
    }

    public void ClearAllEffects()
    {
        // Only playing effects are cleared; cached templates, placeholders and queued preparations
        // stay.
        _activeEffects.Clear();
    }

    #region Template Loading

    /// <summary>
    /// Checks in order: disposed, cached, known missing, inside the retry window, no definition,
    /// queue refusing the request; each of these returns null except the cache hit. Otherwise it
    /// returns the existing placeholder for the id or creates one with IsReady false, so the spawn
    /// counts toward PendingEffectCount.
    /// </summary>
    private EffectTemplate? GetOrLoadTemplate(string effectId)
    {
        if (_disposed) return null;
        if (_templateCache.TryGetValue(effectId, out var template)) return template;
        if (_loggedMissing.Contains(effectId) || _preparations.IsMissing(effectId)) return null;
        if (_retryAfter.TryGetValue(effectId, out long retryAt)
            && Environment.TickCount64 < retryAt)
        {
            return null;
        }

        var definition = _resourceManager.ConfigManager?.EffectConfig.GetEffect(effectId);
        if (definition == null)
            return null;
        if (!_preparations.Request(effectId))
        {
            return null;
        }
        if (!_pendingTemplates.TryGetValue(effectId, out template))
        {
            template = new EffectTemplate { Definition = definition, IsReady = false };
            _pendingTemplates.Add(effectId, template);
        }
        return template;
    }

    /// <summary>
    /// Spends at most four loop passes and about 2 ms per call. Each pass either takes the next
    /// ready preparation or uploads one more piece of the current one, so a large template can span
    /// several Updates through _uploading.
    /// </summary>
    private void PumpPreparedTemplates()
    {
        if (_disposed) return;
        var time = System.Diagnostics.Stopwatch.StartNew();
        for (int uploads = 0;
            uploads < 4 && time.Elapsed.TotalMilliseconds < 2.0;
            ++uploads)
        {
            if (_uploading == null)
            {
                // False means nothing is ready, so the loop stops. A ready entry with a null
                // result is a failed preparation, where a null error means the effect was not
                // found.
                if (!_preparations.TryGetReady(out _uploadingKey, out _uploading,
                    out var error))
                {
                    break;
                }
                if (_uploading == null)
                {
                    FailPreparation(_uploadingKey, error);
                    // A failed entry still uses up one of the four passes.
                    continue;
                }
            }
            try
            {
                // False means more pieces remain; the template stays in _uploading for the next
                // pass or the next Update.
                if (!_uploading.UploadNext(_resourceManager))
                {
                    continue;
                }
                var template = _uploading.Template;
                _templateCache[_uploadingKey] = template;
                // Effects spawned while the template was pending hold the placeholder; they are
                // matched by definition id, ignoring case, and switched to the real template.
                foreach (var effect in _activeEffects)
                {
                    if (!effect.Template.IsReady
                        && string.Equals(
                            effect.Template.Definition.EffectId, _uploadingKey,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        effect.Template = template;
                        // Converts the time already spent waiting into delay, elapsed and loop
                        // state so a late template does not restart the effect.
                        AgePreparedEffect(effect);
                        // Tells Update to skip advancing this effect this frame, since aging
                        // already counted the frame's time.
                        effect.PreparedThisUpdate = true;
                        UpdateProjectileFacing(
                            effect.EffectId, effect.ProjectileDirectionX,
                            effect.ProjectileDirectionY);
                    }
                }
                _pendingTemplates.Remove(_uploadingKey);
                // Passes false, the same flag FailPreparation sets only for a missing effect.
                _preparations.Complete(_uploadingKey, false);
                _uploading = null;
            }
            catch (Exception ex)
            {
                // An upload that throws has its partly uploaded models disposed and is treated as
                // a failed preparation, which starts the 5 s retry window.
                _uploading?.DisposeModels();
                _uploading = null;
                FailPreparation(_uploadingKey, ex);
            }
        }
    }

    /// <summary>
    /// Marks the shared placeholder failed so Update drops every effect using it. A null error
    /// means the effect was not found: it is logged once and refused from then on. A non-null error
    /// blocks the id for 5000 ms of TickCount64 before GetOrLoadTemplate may request it again.
    /// </summary>
    private void FailPreparation(string key, Exception? error)
    {
        if (_pendingTemplates.Remove(key, out var template))
        {
            template.IsFailed = true;
        }
        _preparations.Complete(key, error == null);
        if (error == null)
        {
            if (_loggedMissing.Add(key))
            {
                LogFile.Write($"[Effect3DSystem] Effect not found: '{key}'");
            }
        }
        else
        {
            _retryAfter[key] = Environment.TickCount64 + 5000;
            LogFile.Write($"[Effect3DSystem] Preparation failed for '{key}': {error.Message}");
        }
    }

    /// <summary>
    /// One cycle lasts max(1, frames) times the frame interval, defaulting to 41 ms; for example,
    /// 20 frames give 820 ms. EffectPendingClock.At maps PendingElapsedMs onto delay, elapsed,
    /// completed loops and finished, using the same delay, loop and projectile rules as Update.
    /// </summary>
    internal static void AgePreparedEffect(ActiveEffect3D effect)
    {
        var definition = effect.Template.Definition;
        float duration = Math.Max(1, GetMaxFrameCount(effect.Template))
            * (definition.FrameInterval > 0 ? definition.FrameInterval : 41f);
        var clock = EffectPendingClock.At(
            effect.PendingElapsedMs, definition.Delay, duration,
            definition.LoopInterval, definition.LoopTime,
            effect.ProjectileOwnsLifetime);
        effect.DelayRemainingMs = clock.DelayMs;
        effect.ElapsedMs = clock.ElapsedMs;
        effect.CurrentLoop = clock.CompletedLoops;
        effect.IsFinished = clock.Finished;
    }

    #endregion

    #region Update

    /// <summary>
    /// Update all active effect animations.
    /// </summary>
    public void Update(float deltaTimeSeconds, WorldState worldState)
    {
        float deltaMs = deltaTimeSeconds * 1000f;

        // Waiting time is added before pumping so an effect whose template arrives now is aged
        // with this frame included.
        foreach (var effect in _activeEffects)
        {
            if (!effect.Template.IsReady)
            {
                effect.PendingElapsedMs += deltaMs;
            }
        }
        PumpPreparedTemplates();
        // Walks backwards so RemoveAt does not skip entries.
        for (int i = _activeEffects.Count - 1; i >= 0; i--)
        {
            var effect = _activeEffects[i];
            // Effects with a failed placeholder or marked finished by aging are dropped here.
            if (effect.Template.IsFailed || effect.IsFinished)
            {
                _activeEffects.RemoveAt(i);
                continue;
            }
            if (!effect.Template.IsReady)
            {
                continue;
            }
            if (effect.PreparedThisUpdate)
            {
                effect.PreparedThisUpdate = false;
                continue;
            }
            // While the delay counts down, elapsed time does not advance, and the frame that
            // crosses zero discards the overshoot. Example: delay 10 with a 16 ms frame leaves -6,
            // and time starts on the next frame.
            if (effect.DelayRemainingMs > 0)
            {
                effect.DelayRemainingMs -= deltaMs;
                continue;
            }

            effect.ElapsedMs += deltaMs;

            // Check if animation is complete
            var def = effect.Template.Definition;
            float frameInterval = def.FrameInterval > 0 ? def.FrameInterval : 41f;
            int maxFrames = GetMaxFrameCount(effect.Template);
            if (maxFrames <= 0) maxFrames = 1;
            // Example: 12 frames with an unset interval use 41 ms, so one cycle is 492 ms.
            float totalDuration = maxFrames * frameInterval;

            // A LoopTime of 0 or less loops forever; LoopTime 3 finishes when the third cycle
            // completes. Projectile-owned effects keep the overshoot through the modulo and loop
            // with no delay, while the others restart at 0 after LoopInterval.
            if (effect.ElapsedMs >= totalDuration)
            {
                effect.CurrentLoop++;
                if (!effect.ProjectileOwnsLifetime
                    && def.LoopTime > 0 && effect.CurrentLoop >= def.LoopTime)
                {
                    effect.IsFinished = true;
                }
                else
                {
                    // Loop again; projectile-owned effects wrap without a loop interval.
                    effect.ElapsedMs = effect.ProjectileOwnsLifetime
                        ? effect.ElapsedMs % totalDuration
                        : 0;
                    effect.DelayRemainingMs = effect.ProjectileOwnsLifetime
                        ? 0 : def.LoopInterval;
                }
            }

            if (effect.IsFinished)
            {
                _activeEffects.RemoveAt(i);
            }
        }

        // Remove entity-attached effects if entity no longer exists
        for (int i = _activeEffects.Count - 1; i >= 0; i--)
        {
            var effect = _activeEffects[i];
            if (effect.EntityUID > 0 &&
                !TryGetEntityPosition(worldState, effect.EntityUID, out _, out _, out _))
            {
                _activeEffects.RemoveAt(i);
            }
        }
    }

    #endregion

    #region Draw

    /// <summary>
    /// Draw all active effects. Must be called within the game's 3D render pipeline.
    /// </summary>
    public void Draw(
        RenraDex.Game.Maps.MapRenderer mapRenderer,
        float modelScale,
        WorldState worldState)
    {
        // Returning here skips all render state changes when nothing plays.
        if (_activeEffects.Count == 0)
        {
            return;
        }

        // Save blend/depth state
        var prevBlend = _graphicsDevice.BlendState;
        var prevDepth = _graphicsDevice.DepthStencilState;
        var prevRasterizer = _graphicsDevice.RasterizerState;

        // C3 effects are translucent: they read depth so the scene in front occludes them,
        // but never write it, so overlapping particles don't clip each other.
        _graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
        // Culling is off so flat cards and particle quads show from either side.
        _graphicsDevice.RasterizerState = RasterizerState.CullNone;

        // The inverted view is the camera's world matrix; its Right and Up axes build
        // camera-facing particle quads in DrawParticleSystem.
        var cameraWorld = Matrix.Invert(_renderer.View);
        _camRight = Vector3.Normalize(cameraWorld.Right);
        _camUp = Vector3.Normalize(cameraWorld.Up);
        _camForward = Vector3.Normalize(cameraWorld.Forward);

        foreach (var effect in _activeEffects)
        {
            if (!effect.Template.IsReady || effect.IsFinished
                || effect.DelayRemainingMs > 0 || effect.IsFinished)
            {
                continue;
            }

            // Resolve world position
            float worldX, worldY, heightOffset = 0f;
            // Entity position takes priority over pixel and cell placement; an entity that cannot
            // be found is skipped for this frame.
            if (effect.EntityUID > 0)
            {
                if (!TryGetEntityPosition(worldState, effect.EntityUID,
                    out float entX, out float entY, out float jumpOffset))
                    continue;
                var ew = mapRenderer.EntityToWorld(entX, entY);
                worldX = ew.X;
                worldY = ew.Y;
                // The entity's jump offset is scaled by 32 into world height.
                heightOffset = jumpOffset * 32f;
            }
            else if (effect.UseWorldPixels)
            {
                worldX = effect.WorldPixelX;
                worldY = effect.WorldPixelY;
            }
            else
            {
                var ew = mapRenderer.EntityToWorld((int)effect.WorldX, (int)effect.WorldY);
                worldX = ew.X;
                worldY = ew.Y;
            }

            // Build world matrix for this effect instance. A jumping entity lifts it by its
            // jump height.
            Vector3 position = new Vector3(-worldX, heightOffset, -worldY * SkinnedModelRenderer.DepthScale);
            // XNA applies the leftmost factor first: scale, mirrored on X when MirrorModelX is
            // set, then model rotation, then summed projectile, choreography and entity yaw, then
            // translation.
            Matrix worldMatrix =
                Matrix.CreateScale(SkinnedModelRenderer.MirrorModelX ? -modelScale : modelScale, modelScale, modelScale) *
                CharacterModelManager.GetModelRotation() *
                Matrix.CreateRotationY(effect.ProjectileYaw
                    + effect.ChoreographyYaw + effect.EntityYaw) *
                Matrix.CreateTranslation(position);

            var definition = effect.Template.Definition;
            var offset = definition.Offset;
            if (offset != System.Numerics.Vector3.Zero)
            {
                // The definition's offset is applied in model space, before the world matrix, so
                // it is scaled and turned with the effect.
                worldMatrix =
                    Matrix.CreateTranslation(offset.X, offset.Y, offset.Z) * worldMatrix;
            }

            // Frame index from elapsed time
            float frameInterval = definition.FrameInterval > 0 ? definition.FrameInterval : 41f;
            foreach (var layer in effect.Template.Layers)
            foreach (var model in layer.SubModels)
            {
                // Particle streams and shape ribbons have their own draw paths; only meshes
                // continue past these checks.
                if (model.LegacyParticles != null)
                {
                    // Procedural GEN/PTC2 particle stream, drawn with the layer's blend mode,
                    // Scale and texture.
                    DrawParticleSystem(model.LegacyParticles, worldMatrix, modelScale, layer.Scale,
                        layer.Texture, layer.SourceBlend, layer.DestBlend,
                        effect.ElapsedMs, frameInterval, _camRight, _camUp, effect);
                    continue;
                }
                if (model.LegacyShape != null)
                {
                    DrawShapeRibbon(model.LegacyShape, worldMatrix, layer.Scale, layer.Texture,
                        layer.SourceBlend, layer.DestBlend, effect.ElapsedMs, frameInterval, _camRight, _camUp);
                    continue;
                }

                // Get animation frame transform from the first bone track.
                Matrix boneTransform = Matrix.Identity;
                float runtimeFrame = 0f;
                // Frame = elapsed / interval, wrapped by the frame count. Example: 500 ms at 41 ms
                // per frame is 12.19; with 10 frames this wraps to 2.19, sampled at 2.19 / 30 s
                // when raw matrices exist, or else at keyframe index 2.
                if (model.HasAnimations && model.Animations[0].BoneAnimations.Count > 0)
                {
                    var anim = model.Animations[0];
                    var boneAnim = anim.BoneAnimations[0];
                    int animFrameCount = anim.FrameCount > 0 ? anim.FrameCount : boneAnim.Keyframes.Count;

                    if (animFrameCount > 0 && boneAnim.Keyframes.Count > 0)
                    {
                        float currentFrame = (frameInterval > 0
                            ? effect.ElapsedMs / frameInterval
                            : effect.ElapsedMs / 1000f * 30f) % animFrameCount;
                        runtimeFrame = currentFrame;
                        boneTransform = boneAnim.HasRawMatrices
                            ? boneAnim.GetRawMatrixAtTime(currentFrame / 30f)
                            : boneAnim.Keyframes[(int)currentFrame % boneAnim.Keyframes.Count].RawMatrix
                                ?? Matrix.Identity;
                    }
                }

                Matrix scaleMatrix = layer.Scale != 1f
                    ? Matrix.CreateScale(layer.Scale) : Matrix.Identity;
                // Mesh initial matrix, then bone motion, then layer scale, all before the effect's
                // world matrix.
                Matrix localTransform = model.Meshes.Count > 0
                    ? model.Meshes[0].InitialMatrix * boneTransform * scaleMatrix
                    : boneTransform * scaleMatrix;
                if (effect.ProjectileOwnsLifetime
                    && effect.Template.ProjectileRootMotionFrames > 0)
                {
                    // The correction is multiplied after the layer scale, so it is scaled by
                    // layer.Scale to cancel the drift in the same units.
                    localTransform *= GetProjectileRootCorrection(
                        effect, runtimeFrame, layer.Scale);
                }
                Matrix finalWorld = localTransform * worldMatrix;

                // Visibility track: when the mesh declares one, draw this frame only while its
                // sampled flag is on.
                var mesh0 = model.Meshes.Count > 0 ? model.Meshes[0] : null;
                // Visibility, cell and alpha tracks share one frame position from the first
                // animation's frame count, or 1 when there is none.
                int boneAnimFCount = model.HasAnimations && model.Animations[0].FrameCount > 0
                    ? model.Animations[0].FrameCount : 1;
                float boneAnimFramePosition = (frameInterval > 0
                    ? effect.ElapsedMs / frameInterval
                    : effect.ElapsedMs / 1000f * 30f) % boneAnimFCount;
                int boneAnimFrameIndex = (int)boneAnimFramePosition;
                var drawTrack = mesh0?.DrawTrack;
                if (drawTrack == null || drawTrack.Count == 0
                    || SampleDrawTrack(drawTrack, boneAnimFrameIndex))
                {
                // Sheet frame-cell tracks: offset UVs by the delta between the current cell and
                // the authored base cell.
                var sheet = mesh0?.Sheet;
                var cellTrack = mesh0?.CellTrack;
                var uvStep = mesh0?.UvStep ?? Vector2.Zero;
                if (sheet != null && sheet.CellCount > 1 && cellTrack != null && cellTrack.Count > 0)
                {
                    // Example: cell 5 on a 4-column sheet is column 1, row 1; with the base at 0,0
                    // the UV offset grows by one PitchW and one PitchH.
                    int cellIndex = SampleCellTrack(cellTrack, boneAnimFrameIndex) % sheet.CellCount;
                    int curCol = cellIndex % sheet.Cols;
                    int curRow = cellIndex / sheet.Cols;
                    uvStep += new Vector2(
                        (curCol - sheet.BaseCol) * sheet.PitchW,
                        (curRow - sheet.BaseRow) * sheet.PitchH);
                }
                // The offset lives on the shared renderer, so the finally block below resets it to
                // zero even if drawing throws.
                _renderer.EffectUvOffset = uvStep;
                // Sheet alpha tracks are sampled in frames.
                var alphaTrack = mesh0?.AlphaTrack;
                float alphaMul = 1f;
                if (alphaTrack != null && alphaTrack.Count > 0)
                    alphaMul = SampleAlphaTrack(alphaTrack, boneAnimFramePosition);
                try
                {
                    // Alpha at 0.999 or above draws untinted; additive models fade by a grey tint,
                    // and others fade by alpha without writing depth.
                    if (alphaMul >= 0.999f)
                    {
                        // Fast path: full alpha, default tint.
                        _renderer.DrawModel(
                            model, finalWorld, layer.Texture,
                            colorTint: null, allowAlphaBlend: true, alpha: 1f);
                    }
                    else if (model.RenderProperties.Additive)
                    {
                        // Additive layers brighten the scene, so a darker tint is an honest fade.
                        _renderer.DrawModel(
                            model, finalWorld, layer.Texture,
                            colorTint: new Color(alphaMul, alphaMul, alphaMul), allowAlphaBlend: true, alpha: 1f);
                    }
                    else
                    {
                        // Translucent layers keep a white tint and fade via alpha.
                        _renderer.DrawModel(
                            model, finalWorld, layer.Texture,
                            colorTint: null, allowAlphaBlend: true, alpha: alphaMul,
                            depthWrite: false, legacyStraightAlphaOpacity: true);
                    }
                }
                finally
                {
                    _renderer.EffectUvOffset = Vector2.Zero;
                }
                }
            }
        }

        // Restore state
        _graphicsDevice.BlendState = prevBlend;
        // Restores what was saved above; the sampler is restored separately inside
        // DrawParticleSystem.
        _graphicsDevice.DepthStencilState = prevDepth;
        _graphicsDevice.RasterizerState = prevRasterizer;
    }

    /// <summary>
    /// Resolves the world-space attachment position for an entity-keyed effect.
    /// </summary>
    internal static bool TryGetEntityPosition(WorldState worldState, uint uid,
        out float visualX, out float visualY, out float jumpHeightOffset)
    {
        // Outputs are zeroed first so a miss returns 0 for all three.
        visualX = visualY = jumpHeightOffset = 0;
        // Lookup order is local player, other players, NPCs, then Sob NPCs; only players supply a
        // jump offset, and the others keep 0.
        if (worldState.LocalPlayer?.UID == uid)
        {
            visualX = worldState.LocalPlayer.VisualX;
            visualY = worldState.LocalPlayer.VisualY;
            jumpHeightOffset = worldState.LocalPlayer.JumpHeightOffset;
            return true;
        }
        if (worldState.GetPlayer(uid) is { } p)
        {
            visualX = p.VisualX;
            visualY = p.VisualY;
            jumpHeightOffset = p.JumpHeightOffset;
            return true;
        }
        if (worldState.GetNpc(uid) is { } n)
        {
            visualX = n.VisualX;
            visualY = n.VisualY;
            return true;
        }
        if (worldState.GetSobNpc(uid) is { } sob)
        {
            visualX = sob.VisualX;
            visualY = sob.VisualY;
            return true;
        }
        return false;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Takes the longest of every sub-model's animation frames (or its largest keyframe count when
    /// FrameCount is 0), particle frames and shape frame matrices. A template with none of these
    /// gives 0, which the callers raise to 1.
    /// </summary>
    private static int GetMaxFrameCount(EffectTemplate template)
    {
        int maxFrames = 0;
        foreach (var layer in template.Layers)
        foreach (var model in layer.SubModels)
        {
            if (model.HasAnimations)
            {
                var anim = model.Animations[0];
                int frames = anim.FrameCount > 0 ? anim.FrameCount : MaxKeyframeCount(anim);
                if (frames > maxFrames) maxFrames = frames;
            }
            if (model.LegacyParticles != null && model.LegacyParticles.FrameCount > maxFrames)
                maxFrames = model.LegacyParticles.FrameCount;
            if (model.LegacyShape != null && model.LegacyShape.FrameMatrices.Count > maxFrames)
                maxFrames = model.LegacyShape.FrameMatrices.Count;
        }
        return maxFrames;
    }

    private static int MaxKeyframeCount(LoadedAnimation anim)
    {
        int max = 0;
        foreach (var ba in anim.BoneAnimations)
            if (ba.Keyframes.Count > max) max = ba.Keyframes.Count;
        return max;
    }

    /// <summary>Step track: the last entry with frame &lt;= frame wins.</summary>
    private static int SampleCellTrack(List<(int frame, int cell)> track, int frame)
    {
        // Expects a non-empty track sorted by frame; frames before the first key take the first
        // cell. Example: [(0,2),(5,7)] gives 2 at frame 3 and 7 at frame 6.
        int cell = track[0].cell;
        for (int i = 0; i < track.Count && track[i].frame <= frame; i++) cell = track[i].cell;
        return cell;
    }

    /// <summary>Step track: the last entry with frame &lt;= frame wins; default true.</summary>
    private static bool SampleDrawTrack(List<(int frame, bool draw)> track, int frame)
    {
        // Frames before the first key draw; example: [(4,false),(9,true)] hides frames 4 to 8 and
        // shows frame 9 onwards.
        bool draw = true;
        for (int i = 0; i < track.Count && track[i].frame <= frame; i++) draw = track[i].draw;
        return draw;
    }

    /// <summary>Linear track: 1.0 when empty, the first/last value outside the keyed span, else a
    /// straight lerp between the bracketing keyframes.</summary>
    private static float SampleAlphaTrack(List<(int frame, float value, bool decel)> track, float frame)
    {
        // Example: keys (0, 0) and (10, 1) at frame 2.5 give 0.25; frames at or past the last key
        // keep its value.
        int n = track.Count;
        if (n == 0) return 1f;
        if (frame <= track[0].frame) return track[0].value;
        if (frame >= track[n - 1].frame) return track[n - 1].value;
        for (int s = 0; s < n - 1; s++)
        {
            if (frame >= track[s].frame && frame < track[s + 1].frame)
            {
                float span = track[s + 1].frame - track[s].frame;
                float fr = span > 0f ? (frame - track[s].frame) / span : 0f;
                return MathHelper.Lerp(track[s].value, track[s + 1].value, fr);
            }
        }
        return track[n - 1].value;
    }

    private static Vector3 Vec(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// Copies each element in place; both matrix types use the same row-vector layout, so no
    /// transpose is needed.
    /// </summary>
    private static Matrix ToXna(System.Numerics.Matrix4x4 m) => new(
        m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
        m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44);

    /// <summary>
    /// Unknown modes fall back to Blend.One.
    /// </summary>
    private static Blend MapBlend(BlendMode m) => m switch
    {
        BlendMode.Zero => Blend.Zero,
        BlendMode.One => Blend.One,
        BlendMode.SourceColor => Blend.SourceColor,
        BlendMode.InverseSourceColor => Blend.InverseSourceColor,
        BlendMode.SourceAlpha => Blend.SourceAlpha,
        BlendMode.InverseSourceAlpha => Blend.InverseSourceAlpha,
        BlendMode.DestinationAlpha => Blend.DestinationAlpha,
        BlendMode.InverseDestinationAlpha => Blend.InverseDestinationAlpha,
        BlendMode.DestinationColor => Blend.DestinationColor,
        BlendMode.InverseDestinationColor => Blend.InverseDestinationColor,
        BlendMode.SourceAlphaSaturation => Blend.SourceAlphaSaturation,
        _ => Blend.One,
    };

    /// <summary>
    /// One BlendState per source and destination pair, reused across frames with the same factors
    /// for color and alpha; Dispose releases them.
    /// </summary>
    private readonly Dictionary<(BlendMode src, BlendMode dst), BlendState> _blendCache = new();
    private BlendState GetBlend(BlendMode src, BlendMode dst)
    {
        if (_blendCache.TryGetValue((src, dst), out var bs))
            return bs;
        bs = new BlendState
        {
            ColorSourceBlend = MapBlend(src), AlphaSourceBlend = MapBlend(src),
            ColorDestinationBlend = MapBlend(dst), AlphaDestinationBlend = MapBlend(dst),
            ColorBlendFunction = BlendFunction.Add, AlphaBlendFunction = BlendFunction.Add,
        };
        _blendCache[(src, dst)] = bs;
        return bs;
    }

    private void ConfigureBillboardEffect(Texture2D texture)
    {
        var fx = _renderer.Effect;
        // World is identity because particle vertices are already transformed into world space
        // before drawing.
        fx.World = Matrix.Identity;
        fx.View = _renderer.View;
        fx.Projection = _renderer.Projection;
        fx.LightingEnabled = false;
        fx.VertexColorEnabled = false;
        fx.TextureEnabled = texture != null;
        if (texture != null) fx.Texture = texture;
        fx.Alpha = 1f;
        fx.DiffuseColor = Vector3.One;
    }

    /// <summary>
    /// Reused for every quad so drawing builds no new vertex arrays; each call overwrites all four
    /// entries.
    /// </summary>
    private readonly VertexPositionTexture[] _quadVerts = new VertexPositionTexture[4];

    private readonly VertexPositionColorTexture[] _particleQuadVerts = new VertexPositionColorTexture[4];

    /// <summary>
    /// Replaced at the start of each Draw from the current view.
    /// </summary>
    private Vector3 _camRight = Vector3.Right;
    private Vector3 _camUp = Vector3.Up;
    private Vector3 _camForward = Vector3.Forward;
    /// <summary>
    /// Two triangles over vertices in the order top-left, top-right, bottom-left, bottom-right.
    /// </summary>
    private static readonly short[] QuadIndices = { 0, 1, 2, 2, 1, 3 };

    /// <summary>
    /// Draws one GEN/PTC2 particle stream as camera-facing quads; the layer Scale multiplies each
    /// particle's own authored size.
    /// </summary>
    private void DrawParticleSystem(DirectC3Loader.LoadedParticleSystem ps, Matrix baseWorld, float modelScale,
        float layerScale, Texture2D? texture, BlendMode src, BlendMode dst, float elapsedMs,
        float frameInterval, Vector3 camRight, Vector3 camUp, ActiveEffect3D effect)
    {
        if (ps.FrameCount <= 0 || ps.Frames.Count == 0) return;
        // Same frame formula as mesh animation, wrapped by the stream's frame count and clamped to
        // the recorded frames.
        int frame = (int)((frameInterval > 0 ? elapsedMs / frameInterval : elapsedMs / 1000f * 30f) % ps.FrameCount);
        if (frame < 0) frame += ps.FrameCount;
        if (frame >= ps.Frames.Count) frame = ps.Frames.Count - 1;
        var pframe = ps.Frames[frame];
        if (pframe.Positions.Count == 0) return;

        var fx = _renderer.Effect;
        ConfigureBillboardEffect(texture);
        _graphicsDevice.BlendState = GetBlend(src, dst);

        // Sample atlas cells with linear clamped filtering.
        var prevSampler = _graphicsDevice.SamplerStates[0];
        // The previous sampler is restored at the end of this method.
        _graphicsDevice.SamplerStates[0] = SamplerState.LinearClamp;

        var emitter = ToXna(pframe.Emitter);
        if (effect.ProjectileOwnsLifetime
            && effect.Template.ProjectileRootMotionFrames > 0)
        {
            // Correction uses scale 1 because it is applied to the emitter before baseWorld
            // applies modelScale.
            emitter *= GetProjectileRootCorrection(effect, frame, 1f);
        }
        var world = emitter * baseWorld;
        float k = modelScale * layerScale;
        // The grid is clamped to 1 through 16 cells per side, and each cell spans 1 / grid in UV.
        int grid = Math.Clamp(ps.GridN, 1, 16);
        int cell2 = grid * grid;
        float cs = 1f / grid;

        // Atlas cell from the frame's position within the live span.
        Vector2 uv0 = new(0f, 0f), uv1 = new(1f, 0f), uv2 = new(0f, 1f), uv3 = new(1f, 1f);
        if (grid > 1)
        {
            // Example: a 4 by 4 grid has 16 cells; with live frames 10 to 25 (span 16), frame 14
            // gives 4 * 16 / 16 = 4, so column 0, row 1.
            int span = Math.Max(1, ps.LastLiveFrame - ps.FirstLiveFrame + 1);
            int cell = (int)((long)Math.Max(0, frame - ps.FirstLiveFrame) * cell2 / span);
            if (cell >= cell2) cell = cell2 - 1;
            int gc = cell % grid, gr = cell / grid;
            float u0 = gc * cs, v0 = gr * cs, u1 = u0 + cs, v1 = v0 + cs;
            uv0 = new(u0, v0); uv1 = new(u1, v0); uv2 = new(u0, v1); uv3 = new(u1, v1);
        }

        // Fade length is one eighth of the live span, kept between 2 and 8 frames. Example: a
        // 40-frame span gives 5, so one frame before LastLiveFrame the fade-out alpha is 2 / 5 =
        // 0.4.
        float fade = Math.Clamp(Math.Max(1, ps.LastLiveFrame - ps.FirstLiveFrame + 1) / 8f, 2f, 8f);
        // Birth frames drive the fade-in only for streams without Ptc3 data.
        var birth = ps.Ptc3 == null ? ps.BirthFrames : Array.Empty<int>();
        float alpha = MathHelper.Clamp((ps.LastLiveFrame - frame + 1) / fade, 0f, 1f);
        fx.VertexColorEnabled = ps.Ptc3 != null;
        for (int i = 0; i < pframe.Positions.Count; i++)
        {
            // Ptc3 streams choose an atlas cell per particle instead of one per frame.
            if (ps.Ptc3 != null && grid > 1)
            {
                int atlasCell = ps.GetPtc3AtlasCell(pframe, i);
                int gc = atlasCell % grid;
                int gr = atlasCell / grid;
                float u0 = gc * cs, v0 = gr * cs;
                uv0 = new(u0, v0);
                uv1 = new(u0 + cs, v0);
                uv2 = new(u0, v0 + cs);
                uv3 = new(u0 + cs, v0 + cs);
            }
            var center = Vector3.Transform(Vec(pframe.Positions[i]), world);
            // Particles without a recorded birth frame fade in from FirstLiveFrame.
            float born = i < birth.Length ? birth[i] : ps.FirstLiveFrame;
            float life = MathHelper.Clamp((frame - born + 1f) / fade, 0f, 1f);
            float birthAlpha = life * alpha;
            var ptc3 = ps.Ptc3;
            // Ptc3 opacity goes into the vertex color alpha, while other streams fade through
            // fx.Alpha.
            byte opacity = ptc3?.GetOpacityByte(frame, ps.FrameCount,
                i < pframe.AtlasProgress.Count ? pframe.AtlasProgress[i] : float.NaN) ?? 255;
            if (ps.Ptc3 == null && birthAlpha <= 0.002f) continue;
            fx.Alpha = ps.Ptc3 == null ? birthAlpha : 1f;
            float size = i < pframe.Sizes.Count ? pframe.Sizes[i] : 0f;
            // Particles without a finite positive size are skipped.
            if (!float.IsFinite(size) || size <= 0f) continue;
            float half = size * k * 0.5f;
            if (ps.Ptc3 != null)
            {
                DrawParticleQuad(fx, new Color((byte)255, (byte)255, (byte)255, opacity),
                    center - camRight * half + camUp * half, center + camRight * half + camUp * half,
                    center - camRight * half - camUp * half, center + camRight * half - camUp * half,
                    uv0, uv1, uv2, uv3);
            }
            else
            {
                DrawQuad(fx,
                    center - camRight * half + camUp * half, center + camRight * half + camUp * half,
                    center - camRight * half - camUp * half, center + camRight * half - camUp * half, uv0, uv1, uv2, uv3);
            }
        }
        // The shared effect is reset so later mesh draws do not inherit particle alpha or vertex
        // colors.
        fx.Alpha = 1f;
        fx.VertexColorEnabled = false;
        _graphicsDevice.SamplerStates[0] = prevSampler;
    }

    private void DrawParticleQuad(
        BasicEffect fx, Color color,
        Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3,
        Vector2 uv0, Vector2 uv1, Vector2 uv2, Vector2 uv3)
    {
        _particleQuadVerts[0] = new VertexPositionColorTexture(v0, color, uv0);
        _particleQuadVerts[1] = new VertexPositionColorTexture(v1, color, uv1);
        _particleQuadVerts[2] = new VertexPositionColorTexture(v2, color, uv2);
        _particleQuadVerts[3] = new VertexPositionColorTexture(v3, color, uv3);
        foreach (var p in fx.CurrentTechnique.Passes)
        {
            p.Apply();
            _graphicsDevice.DrawUserIndexedPrimitives(
                PrimitiveType.TriangleList, _particleQuadVerts, 0, 4, QuadIndices, 0, 2);
        }
    }

    private void DrawQuad(BasicEffect fx, Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3,
        Vector2 uv0, Vector2 uv1, Vector2 uv2, Vector2 uv3)
    {
        _quadVerts[0] = new VertexPositionTexture(v0, uv0);
        _quadVerts[1] = new VertexPositionTexture(v1, uv1);
        _quadVerts[2] = new VertexPositionTexture(v2, uv2);
        _quadVerts[3] = new VertexPositionTexture(v3, uv3);
        foreach (var pass in fx.CurrentTechnique.Passes)
        {
            pass.Apply();
            _graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
                _quadVerts, 0, 4, QuadIndices, 0, 2);
        }
    }

    #endregion

    /// <summary>
    /// Safe to call twice. It stops the queue first, then disposes the in-progress upload, every
    /// cached model and each blend state; afterwards GetOrLoadTemplate returns null and
    /// PumpPreparedTemplates does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _preparations.Dispose();
        _uploading?.DisposeModels();
        _uploading = null;
        foreach (var template in _templateCache.Values)
            foreach (var layer in template.Layers)
                foreach (var model in layer.SubModels)
                    model.Dispose();
        foreach (var blend in _blendCache.Values)
            blend.Dispose();
        _blendCache.Clear();
        _activeEffects.Clear();
        _templateCache.Clear();
        _pendingTemplates.Clear();
        _retryAfter.Clear();
    }
}
