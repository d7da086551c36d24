using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Game.UI;
using RenraDex.Game.Content;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// Manages a character entity for rendering, including model, textures, and animations.
    /// Equipment and hair are loaded asynchronously to avoid blocking the main thread.
    /// </summary>
    public partial class ManagedCharacter : IDisposable
    {
        private void SetLegacyAnimationAsync(AnimationType animation, float progress, float speed, bool force)
        {
            // Stored before the early return below so IsAnimationComplete can re-issue the same
            // request later, even if no animator or body existed at the time of this call.
            _legacyRequestedProgress = progress;
            _legacyRequestedSpeed = speed;
            int actionCode = GetActionCode(animation);
            if (_animator == null || _bodyModel == null)
                return;

            // The plan is rebuilt only when some input has changed: a forced request, a different
            // animation or action code, another body model instance, a newer character load, or an
            // invalidated resource-manager animation cache. Otherwise the pending or published
            // plan is reused across frames.
            if (force
                || _legacyAnimationPlan == null
                || _legacyRequestedAnimation != animation
                || _legacyRequestedAction != actionCode
                || !ReferenceEquals(_legacyAnimationBody, _bodyModel)
                || _legacyAnimationGeneration != _loadGeneration
                || _legacyAnimationManagerGeneration != _resourceManager.LegacyAnimationGeneration)
            {
                // These cached keys must be refreshed together with the plan. The comparison above
                // depends on all of them matching the plan that was actually built.
                _legacyRequestedAnimation = animation;
                _legacyRequestedAction = actionCode;
                _legacyAnimationBody = _bodyModel;
                _legacyAnimationGeneration = _loadGeneration;
                // Clearing the published flag and the task makes the block below request and
                // publish the new plan from scratch.
                _legacyAnimationPublished = false;
                _legacyAnimationTask = null;
                _legacyAnimationPlan = _resourceManager.CreateLegacyAnimationPlan(
                    (int)_body, GetSingleDigitBody((int)_body), (int)(_rightWeaponId / 1000),
                    _resolvedMonsterFolder, animation, actionCode,
                    GetActionCode(AnimationType.Run), _bodyModel.HasAnimations);
                // The manager generation is read after creating the plan, so an invalidation
                // raised during creation still triggers a rebuild on the next call.
                _legacyAnimationManagerGeneration = _resourceManager.LegacyAnimationGeneration;
            }

            if (!_legacyAnimationPublished)
            {
                // The previous task is passed back in so the manager can keep using an in-flight
                // load instead of starting another one.
                _legacyAnimationTask = _resourceManager.RequestLegacyAnimation(_legacyAnimationPlan, _legacyAnimationTask);
                // When the load has not finished yet, the method returns and the animator keeps
                // its current clip. Later calls, including those from IsAnimationComplete, poll
                // again.
                if (_legacyAnimationTask == null ||
                    !_resourceManager.TryGetLegacyAnimation(_legacyAnimationPlan, _legacyAnimationTask, out var result))
                    return;

                // UseEmbedded picks the body model's first embedded clip instead of a separately
                // loaded one. A null result leaves clip null.
                var clip = result?.UseEmbedded == true
                    ? _bodyModel.Animations.FirstOrDefault()
                    : result?.Animation;
                if (clip != null)
                {
                    // Captured before SetAnimation, because afterwards CurrentAnimation is no
                    // longer null.
                    bool initializingPose = _animator.CurrentAnimation == null;
                    // Attacks, hits, death and pickup play once. Every other animation loops.
                    _animator.LoopingOverride = animation is not (AnimationType.Attack1 or AnimationType.Attack2
                        or AnimationType.Attack3 or AnimationType.Attack4 or AnimationType.Hit
                        or AnimationType.Death or AnimationType.DeathLoop or AnimationType.Pickup);
                    _animator.SetAnimation(clip);
                    bool startsPaused = _body > 0 && _body < 1000
                        && animation is >= AnimationType.Cast1 and <= AnimationType.Cast3
                        or AnimationType.CastLoop;
                    if (startsPaused)
                    {
                        // The clip is rewound to its start and played explicitly.
                        _animator.SetNormalizedTime(0f);
                        _animator.Play();
                    }
                    // Only the very first clip ever set on this animator reaches this branch.
                    if (initializingPose)
                    {
                        // Publish the first pose as soon as the initial clip is set.
                        _animator.Update(0f);
                        // The callback fires at most once. It is cleared right after so later clip
                        // changes don't invoke it again.
                        _legacyInitialPoseReady?.Invoke();
                        _legacyInitialPoseReady = null;
                    }
                }
                // These are recorded as published even when no clip was found. This stops the same
                // missing animation from being requested again every frame.
                _currentAnimation = animation;
                _currentActionCode = actionCode;
                _animationTime = 0f;
                _legacyAnimationPublished = true;
            }
            // Speed is applied on every call once the clip is published. A speed change alone
            // therefore needs no plan rebuild.
            _animator.AnimationSpeed = speed;
            // For Jump, a non-negative progress scrubs the clip to that point instead of letting
            // it play. A negative value leaves playback alone.
            if (animation == AnimationType.Jump && progress >= 0f && _animator.CurrentAnimation != null)
            {
                // Progress is normalized, so 0.5 on a clip lasting 2 seconds gives an animation
                // time of 1 second.
                _animationTime = progress * _animator.CurrentAnimation.Duration;
                _animator.SetNormalizedTime(progress);
            }
        }

        /// <summary>
        /// Checks if the current animation has finished playing.
        /// </summary>
        public bool IsAnimationComplete()
        {
            // A plan that is still loading is polled from here. Until it publishes, the animation
            // is reported as not complete, so callers won't advance past a pose that never
            // started.
            if (_legacyAnimationPlan != null && !_legacyAnimationPublished)
            {
                SetLegacyAnimationAsync(_legacyRequestedAnimation, _legacyRequestedProgress, _legacyRequestedSpeed, false);
                if (!_legacyAnimationPublished)
                    return false;
            }
            // Finished when there is no animator or nothing is playing
            return _animator == null || !_animator.IsPlaying;
        }

        /// <summary>Clears the current animation so the next request is applied fresh.</summary>
        public void ResetAnimationState()
        {
            // The pending plan request is dropped first, so a late-loading clip cannot overwrite
            // the cleared state.
            ResetLegacyAnimationRequest();
            LogFile.Write($"[REVIVE-ANIM] ResetAnimationState: was {_currentAnimation}, animator={(_animator != null ? "yes" : "null")}, isPlaying={_animator?.IsPlaying}");
            // -1 is used as "no animation". It differs from any requested type and action code, so
            // the next request is always applied.
            _currentAnimation = (AnimationType)(-1);
            _currentActionCode = -1;
            _animationTime = 0f;
            if (_animator != null)
            {
                // The null-forgiving operator only silences the nullable warning. A null clip is
                // passed on purpose to clear the animator.
                _animator.SetAnimation((LoadedAnimation)null!);
                // Speed goes back to normal so the next clip doesn't inherit a previous speed.
                _animator.AnimationSpeed = 1f;
            }
        }

        /// <summary>Captures prepared hair paths without making blocking decrypt/texture reads on the frame thread.</summary>
        private void KickOffHairLoads()
        {
            // Every pending hair field is reset here, so a restart after a generation change never
            // mixes old paths with new tasks.
            _pendingHairPath = ResolveHairMeshPath();
            _pendingHairTexturePath = null;
            _pendingHairTextureTask = null;
            _pendingHairDefaultTexturePath = null;
            _pendingHairModelTask = null;
            _hairFinalizeStage = 0;
            // The generation is recorded even when there is no hair. This keeps
            // TryFinalizePreparedHair from restarting in a loop.
            _hairManagerGeneration = _resourceManager.LegacyHairGeneration;
            // With no hair mesh path, finalization reports done immediately.
            if (_pendingHairPath == null)
                return;
            _pendingHairModelTask = _resourceManager.RequestLegacyHairModel(_pendingHairPath, null);
            // Read again after the request, in case the request itself bumped the generation.
            _hairManagerGeneration = _resourceManager.LegacyHairGeneration;
            _pendingHairTexturePath = LegacyHairSelection.TexturePath(_pendingHairPath, _hairId, (int)_body, _isMale);
            _pendingHairDefaultTexturePath = LegacyHairSelection.DefaultTexturePath(_pendingHairPath, _hairId, (int)_body, _isMale);
            // The default texture path is only captured here. It is loaded later, and only if the
            // chosen texture turns out empty.
            _pendingHairTextureTask = _resourceManager.LoadCharacterTextureByPathAsync(_pendingHairTexturePath, null);
        }

        /// <summary>Frame-thread finishing stage for hair. It publishes the mesh
        /// and then the texture, one step per call, falling back to the
        /// default texture when the chosen one is empty.</summary>
        private bool TryFinalizePreparedHair()
        {
            // The manager dropped its hair cache, so every load is restarted. The method then
            // reports not done for this frame.
            if (_hairManagerGeneration != _resourceManager.LegacyHairGeneration)
            {
                KickOffHairLoads();
                return false;
            }
            if (_pendingHairPath == null)
                return true;

            // Stages: 0 publishes the mesh, 1 publishes the texture, 2 means finished. Each call
            // advances at most one stage, which spreads the GPU work across frames.
            if (_hairFinalizeStage == 0)
            {
                _pendingHairModelTask = _resourceManager.RequestLegacyHairModel(_pendingHairPath, _pendingHairModelTask);
                if (_pendingHairModelTask == null ||
                    !_resourceManager.TryFinalizeLegacyHairModel(_pendingHairPath, _pendingHairModelTask))
                    return false;
                _pendingHairModelTask = null;
                _hairFinalizeStage = 1;
                // This returns false even on success, so the texture upload happens on a later
                // frame.
                return false;
            }
            if (_hairFinalizeStage == 1)
            {
                _pendingHairTextureTask = _resourceManager.LoadCharacterTextureByPathAsync(
                    _pendingHairTexturePath!, _pendingHairTextureTask);
                if (_pendingHairTextureTask == null ||
                    !_resourceManager.TryFinalizeCharacterTexturePath(
                        _pendingHairTexturePath!, _pendingHairTextureTask, out var hairTexture))
                    return false;
                _pendingHairTextureTask = null;
                _hairFinalizeStage = 2;
                // The stage is already set to 2. It goes back to 1 only when a different default
                // texture exists. Clearing the default path means this fallback is tried at most
                // once.
                if (hairTexture == null || hairTexture.Width <= 0)
                {
                    if (_pendingHairDefaultTexturePath != null &&
                        _pendingHairDefaultTexturePath != _pendingHairTexturePath)
                    {
                        _pendingHairTexturePath = _pendingHairDefaultTexturePath;
                        _pendingHairDefaultTexturePath = null;
                        _hairFinalizeStage = 1;
                    }
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Advances the non-blocking load by one stage per call: body model, body texture,
        /// equipment, hair. Returns true once the load has completed.
        /// </summary>
        public bool TryFinalize()
        {
            // Calls before a load starts, and after it has finished or failed, do nothing.
            if (_loadState != CharacterLoadState.Loading) return false;

            // Frame-diag: slice body publish / texture bind and equipment composition separately
            // so the profiler shows where character finalisation time actually goes.
            string sectionName = _finalizeStage switch
            {
                0 => "CharacterBodyPublish",
                1 => "CharacterTexturePublish",
                2 => "CharacterEquipmentSetup",
                _ => "CharacterHairPublish",
            };
            using var diagSection = FrameDiagnostics.Measure(sectionName);
            // The generation is captured at entry so a newer load started during the wait can be
            // detected.
            int gen = _loadGeneration;

            if (_finalizeStage == 0)
            {
                // Stage 0: Await the body model
                LogFile.WriteVerbose($"[C3] TryFinalize stage 0 (body GPU): UID={_uid}, Gen={gen}");

                // Hot-swap race: if the in-flight body task was keyed to a now-stale body ID,
                // drop the stale task and schedule a fresh load matching the current body.
                if (_pendingBodyModelId != 0 && _pendingBodyModelTask != null
                    && !_resourceManager.IsCurrentCharacterModelTask(_pendingBodyModelId, _pendingBodyModelTask))
                {
                    // The stale task is not awaited. Its result would publish a model for the
                    // wrong body.
                    _pendingBodyModelTask = _resourceManager.LoadModelByIdAsync(_pendingBodyModelId);
                }

                // Wait for body model task
                if (_pendingBodyModelTask != null && !_pendingBodyModelTask.IsCompleted)
                    return false;

                // Drop pending work if a newer load has started
                if (gen != _loadGeneration)
                {
                    _pendingBodyModelTask = null;
                    _pendingHairModelTask = null;
                    return false;
                }

                int bodyMeshId = (int)_mesh;
                // The mesh ID is reduced to its last digits. 12345678 becomes 2345678, then 5678.
                // An ID of 1003 is left unchanged.
                if (bodyMeshId > 10000000) bodyMeshId %= 10000000;
                if (bodyMeshId >= 10000) bodyMeshId %= 10000;

                if (_pendingBodyModelTask?.Result is { } bodyData)
                {
                    // A null from FinalizeAsyncModel means the data could not be published. The
                    // model is loaded again and the stage stays at 0.
                    if (_resourceManager.FinalizeAsyncModel(bodyMeshId, bodyData) == null &&
                        _pendingBodyModelId != 0)
                    {
                        _pendingBodyModelTask = _resourceManager.LoadModelByIdAsync(_pendingBodyModelId);
                        return false;
                    }
                }
                // Reached also when there was no task or no result. The load still moves on, and
                // stage 3 later marks it Failed if no body model exists.
                _pendingBodyModelTask = null;

                // Advance to texture stage
                _finalizeStage = 1;
                return false;
            }
            else if (_finalizeStage == 1)
            {
                if (_pendingBodyTextureId != 0)
                {
                    if (_pendingBodyTextureTask == null)
                        _pendingBodyTextureTask = _resourceManager.LoadCharacterTextureByIdAsync(_pendingBodyTextureId);
                    // A body texture ID of zero skips this stage entirely.
                    if (_pendingBodyTextureTask == null || !_pendingBodyTextureTask.IsCompleted)
                        return false;
                    {
                        // When finalizing fails, the completed task is handed back so the manager
                        // can decide whether to reload it. The method then retries next frame.
                        if (!_resourceManager.TryFinalizeCharacterTexture(
                                _pendingBodyTextureId, _pendingBodyTextureTask, out _))
                        {
                            _pendingBodyTextureTask =
                                _resourceManager.LoadCharacterTextureByIdAsync(_pendingBodyTextureId, _pendingBodyTextureTask);
                            return false;
                        }
                    }
                    _pendingBodyTextureTask = null;
                }

                _finalizeStage = 2;
                return false;
            }
            else if (_finalizeStage == 2)
            {
                LogFile.WriteVerbose($"[C3] TryFinalize stage 2 (equipment + body): UID={_uid}");
                // Equipment is set up in a single frame, between the body texture and hair stages.
                LoadEquipment();
                _finalizeStage = 3;
                return false;
            }
            else if (_finalizeStage == 3)
            {
                if (!TryFinalizePreparedHair())
                    return false;
                LogFile.WriteVerbose($"[C3] TryFinalize stage 3 (hair): UID={_uid}");
                // Called only after the prepared hair mesh and texture are published, so this step
                // can use them without blocking.
                LoadHairModel();

                // Release pending player data
                _pendingPlayer = null;
                // The load counts as Ready only when a body model exists. Missing equipment or
                // hair doesn't fail it.
                _loadState = _bodyModel != null ? CharacterLoadState.Ready : CharacterLoadState.Failed;
                _finalizeStage = 4;

                LogFile.WriteVerbose($"[C3] TryFinalize complete: UID={_uid}, State={_loadState}, HasModel={HasModel}");
                return true;
            }

            // Reached only when the stage is past 3 while the state is still Loading.
            return _loadState == CharacterLoadState.Ready;
        }

        /// <summary>
        /// Get action code for animation type.
        /// - 100: Stand
        /// - 110: Walk
        /// - 120/121: Run
        /// - 401-403: Attack
        /// - 901/903: Cast and skills
        /// </summary>
        private int GetActionCode(AnimationType animation)
        {
            // The Run code alternates between 120 and 121 with IsLeftFootStep. Codes that are not
            // listed fall back to the stand code 100.
            return animation switch
            {
                AnimationType.Idle => 100,
                AnimationType.Walk => 110,
                AnimationType.Run => IsLeftFootStep ? 120 : 121,
                AnimationType.Jump => 130,
                AnimationType.Attack1 => 401,
                AnimationType.Attack2 => 402,
                AnimationType.Attack3 => 403,
                AnimationType.Attack4 => 401,
                AnimationType.Skill1 => 903,
                AnimationType.Skill2 => 903,
                AnimationType.CastStart => 901,
                AnimationType.CastLoop => 903,
                AnimationType.XpSkill1 => 901,
                AnimationType.XpSkill2 => 903,
                AnimationType.XpSkill3 => 903,
                AnimationType.XpSkill4 => 901,
                AnimationType.Hit => 320,
                AnimationType.HitBack => 320,
                AnimationType.Death => 330,
                AnimationType.DeathLoop => 331,
                AnimationType.FightStance => 300,
                AnimationType.MountIdle => 100,
                AnimationType.MountWalk => 110,
                AnimationType.MountRun => 120,
                AnimationType.Sit => 250,
                AnimationType.Emote1 => 190,
                AnimationType.Pickup => 280,
                _ => 100
            };
        }

        /// <summary>
        /// Maps a body ID to a single digit (1-4).
        /// 1003=3, 1004=4, 2001=1, 2002=2.
        /// </summary>
        private int GetSingleDigitBody(int bodyId)
        {
            // Known body IDs
            return bodyId switch
            {
                1003 => 3, // small male
                1004 => 4, // big male
                2001 => 1, // Small female
                2002 => 2, // Big female
                _ => bodyId % 10 <= 2
                    ? (bodyId < 2000 ? 3 : 1) // male=3, female=1
                    : (bodyId < 2000 ? 4 : 2) // male=4, female=2
            };
        }
        
        /// <summary>
        /// Gets the bone ID used for hair attachment based on body type.
        /// Different body types have different skeleton structures, so the hair
        /// should be attached to the appropriate head bone.
        /// </summary>
        private static readonly Dictionary<int, int> BodyTypeHeadBone = new()
        {
            { 2001, 7 }, // small female
            { 2002, 6 }, // big female
            { 1003, 6 }, // small male
            { 1004, 6 },  // big male
        };

        /// <summary>
        /// Vertex bias per body type applied to hair meshes.
        /// </summary>
        private static readonly Dictionary<int, (Vector3 floor1002, Vector3 floor1003, Vector3 floor1004)>
            BodyTypeHairOffset = new()
        {
            { 1004, (new Vector3(0f, 0f, -191f), Vector3.Zero, new Vector3(0f, 0f, 191f)) },   // big male
            { 1003, (new Vector3(0f, 2f, -174f), Vector3.Zero, new Vector3(0f, -2f, 174f)) },    // small male
            { 2001, (new Vector3(0f, -2f, -158f), Vector3.Zero, new Vector3(0f, 2f, 158f)) },    // small female
            { 2002, (new Vector3(0f, 3f, -165f), Vector3.Zero, new Vector3(0f, -3f, 165f)) },    // big female
        };

        /// <summary>
        /// Helmet counterpart to the hair offsets, using the same values per body type.
        /// </summary>
        private static readonly Dictionary<int, (Vector3 floor1002, Vector3 floor1003, Vector3 floor1004)>
            BodyTypeHelmetOffset = new()
        {
            { 1004, (new Vector3(0f, 0f, -191f), Vector3.Zero, new Vector3(0f, 0f, 191f)) },   // big male
            { 1003, (new Vector3(0f, 2f, -174f), Vector3.Zero, new Vector3(0f, -2f, 174f)) },    // small male
            { 2001, (new Vector3(0f, -2f, -158f), Vector3.Zero, new Vector3(0f, 2f, 158f)) },    // small female
            { 2002, (new Vector3(0f, 3f, -165f), Vector3.Zero, new Vector3(0f, -3f, 165f)) },    // big female
        };

        /// <summary>
        /// Candidate clip names for each animation type in modern models.
        /// </summary>
        private static readonly Dictionary<AnimationType, string[]> ModernAnimationNames = new()
        {
            { AnimationType.Idle, new[] { "idle", "Idle" } },
            { AnimationType.Walk, new[] { "walk", "Walk" } },
            { AnimationType.Run, new[] { "run", "Run" } },
            { AnimationType.Attack1, new[] { "attack1", "attack", "Attack1", "Attack" } },
            { AnimationType.Attack2, new[] { "attack2", "Attack2" } },
            { AnimationType.Attack3, new[] { "attack3", "Attack3" } },
            { AnimationType.Jump, new[] { "jump", "Jump" } },
            { AnimationType.Death, new[] { "death", "Death", "die", "Die" } },
            { AnimationType.Hit, new[] { "hit", "Hit", "damage", "Damage" } },
            { AnimationType.CastStart, new[] { "cast", "Cast", "spell", "Spell", "caststart", "CastStart" } },
            { AnimationType.Pickup, new[] { "pickup", "Pickup" } },
        };

        /// <summary>
        /// Debug flags for drawing the skeleton.
        /// </summary>
        internal static bool DrawSkeletonInSamePass { get; set; } = false;
        internal static uint DrawSkeletonForUID { get; set; } = 0;

        /// <summary>
        /// Manual bone override for hair attachment (-1 = auto per body type).
        /// </summary>
        internal static int HairBoneOverride { get; set; } = -1;
        /// <summary>Manual hair position offset in body-type character space.</summary>
        internal static Vector3 HairManualOffset { get; set; } = Vector3.Zero;
        internal static bool UseManualHairOffset { get; set; } = false;
        /// <summary>Manual hair rotation.</summary>
        internal static Vector3 HairManualRotation { get; set; } = Vector3.Zero;
        /// <summary>Manual hair scale.</summary>
        internal static float HairManualScale { get; set; } = 1f;
        /// <summary>Vertex-space pivot around which the optional offset rotation is applied.</summary>
        internal static Vector3 HairRotationPivot { get; set; } = Vector3.Zero;
        /// <summary>Debug offset precision mode.</summary>
        internal static int HairOffsetPrecisionMode { get; set; } = 0;
        /// <summary>Override body type for hair offset/bone selection. -1 = auto.</summary>
        internal static int HairDebugBodyType { get; set; } = -1;

        /// <summary>Manual helmet position offset in body-type character space.</summary>
        internal static bool UseManualHelmetOffset { get; set; } = false;
        internal static Vector3 HelmetManualOffset { get; set; } = Vector3.Zero;
        internal static Vector3 HelmetManualRotation { get; set; } = Vector3.Zero;
        internal static Vector3 HelmetRotationPivot { get; set; } = Vector3.Zero;
        internal static float HelmetManualScale { get; set; } = 1f;

        /// <summary>Draw local hair attachment markers.</summary>
        internal static bool DrawHairDebugMarkers { get; set; } = false;
        /// <summary>Draw local weapon attachment markers (hands, base, tip, forward) for scale/pivot calibration.</summary>
        internal static bool DrawWeaponDebugMarkers { get; set; } = false;
        internal static int HairDebugBodyTypeIndex { get; set; } = 0;
        /// <summary>
        /// Parallel to DebugBodyTypeNames, both indexed by HairDebugBodyTypeIndex. The two arrays
        /// must keep the same order and length.
        /// </summary>
        public static readonly int[] DebugBodyTypes = { 2001, 2002, 1003, 1004 };
        public static readonly string[] DebugBodyTypeNames = { "SmallFemale", "BigFemale", "SmallMale", "BigMale" };

        private static bool _loggedSamePassSkeletonDiag = false;

        /// <summary>
        /// Target weapon length per weapon category.
        /// </summary>
        private static readonly Dictionary<int, float> WeaponCategoryTargetLengths = new()
        {
            { 410, 240f }, { 420, 240f }, { 421, 240f }, { 422, 220f }, { 430, 220f },
            { 440, 260f }, { 450, 220f }, { 460, 220f }, { 480, 200f }, { 481, 200f },
            { 490, 140f }, { 510, 580f }, { 511, 580f }, { 530, 540f }, { 540, 520f },
            { 560, 580f }, { 561, 450f }, { 580, 580f }, { 500, 420f }, { 520, 180f },
            { 601, 480f }, { 610, 160f }, { 900, 120f },
        };

        /// <summary>Largest mesh-space extent measured for each weapon variant.</summary>
        private static readonly Dictionary<string, float> _weaponMeasuredLengths = new();

        /// <summary>Logged-once guard for [WEAPONFIX] so per-frame draw paths don't spam.</summary>
        private static readonly HashSet<string> _loggedWeaponNormalization = new();

        /// <summary>
        /// Per-equipment runtime orientation correction.
        /// </summary>
        private static readonly Dictionary<string, Matrix> _weaponOrientationCorrections = new();

        /// <summary>Logged-once guard for [WEAPON-ORIENT] so per-frame draws don't spam.</summary>
        private static readonly HashSet<string> _loggedWeaponOrientation = new();

        /// <summary>Per-category expected blade direction in the local weapon space.</summary>
        private static readonly Dictionary<int, Vector3> WeaponCategoryExpectedBladeDir = new()
        {
            // +Y categories
            { 410, Vector3.UnitY }, { 420, Vector3.UnitY }, { 421, Vector3.UnitY }, { 422, Vector3.UnitY },
            { 430, Vector3.UnitY }, { 440, Vector3.UnitY }, { 450, Vector3.UnitY }, { 460, Vector3.UnitY },
            { 480, Vector3.UnitY }, { 481, Vector3.UnitY }, { 490, Vector3.UnitY }, { 520, Vector3.UnitY },
            { 610, Vector3.UnitY }, { 900, Vector3.UnitY },
            // -Y categories
            { 500, -Vector3.UnitY }, { 510, -Vector3.UnitY }, { 511, -Vector3.UnitY }, { 530, -Vector3.UnitY },
            { 540, -Vector3.UnitY }, { 560, -Vector3.UnitY }, { 561, -Vector3.UnitY }, { 580, -Vector3.UnitY },
            { 601, -Vector3.UnitY },
        };

        /// <summary>Logged-once guard for [BONEDIAG] so per-frame draws don't spam.</summary>
        private static bool _loggedBoneDiagnostics = false;

        /// <summary>Body types whose bones have already been logged.</summary>
        private static HashSet<int> _loggedBodyTypeBones = new();

        /// <summary>
        /// The explicit values fix the numeric meaning of each state.
        /// </summary>
        private enum CharacterLoadState : int
        {
            NotLoaded = 0,
            Loading = 1,
            Ready = 2,
            Failed = 3
        }
    }
}
