using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Packets;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenraDex.Game.Rendering;

public partial class CharacterModelManager
{
    private void UpdateCharacterAnimation(ManagedCharacter character, Player player)
        {
            // Monsters play all state animations at half speed; this applies to every branch that
            // passes speedMod.
            float speedMod = player.IsMonster ? 0.5f : 1.0f;

            // Flight animation override helper - maps normal animations to flight variants
            bool isFlying = player.HasStatus(StatusFlags.Fly);

            // Maps animations only when flying (used in combat/movement branches below)
            AnimationType MapFly(AnimationType normal)
            {
                if (!isFlying) return normal;
                return normal switch
                {
                    AnimationType.Idle => AnimationType.FlyIdle,
                    AnimationType.Walk or AnimationType.Run => AnimationType.FlyMove,
                    AnimationType.Attack1 or AnimationType.Attack2 or AnimationType.Attack3 => AnimationType.FlyAttack,
                    AnimationType.FightStance => AnimationType.FlyIdle,
                    _ => normal
                };
            }

            // HIGHEST PRIORITY: ghost animation overrides death/combat.
            if (player.IsGhost)
            {
                // Returns before the death and revive checks, so a ghost never plays Death,
                // DeathLoop or the revive reset to Idle.
                character.PlayGhostIdle();
                return;
            }
            // Runs on every non-ghost frame, so leaving ghost state drops the ghost animation
            // right away.
            character.ClearGhostAnimation();

            // Clear stale death animation when player has revived
            if (!player.IsDead && (character.CurrentAnimation == AnimationType.Death ||
                                   character.CurrentAnimation == AnimationType.DeathLoop))
            {
                LogFile.Write($"[REVIVE-ANIM] Revive detected: CurrentAnimation={character.CurrentAnimation}, forcing Idle");
                // The last argument forces a restart; without it, a revived character could stay
                // on the frozen death pose until some other branch changed the animation.
                character.SetAnimation(AnimationType.Idle, -1f, speedMod, true);
                return;
            }

            // HIGHEST PRIORITY: Death animation (player or monster)
            if (player.IsDead)
            {
                if (player.DeathAnimationComplete)
                {
                    // Death animation finished — freeze on the death loop
                    character.SetAnimation(AnimationType.DeathLoop, -1f, 0f, false);
                }
                else
                {
                    character.SetAnimation(AnimationType.Death, -1f, speedMod, false);
                    // Completion is checked only after Death has been requested, and the latch is
                    // set once; it is never cleared in this method.
                    if (character.IsAnimationComplete())
                        player.DeathAnimationComplete = true;
                }
                return;
            }

            // Monster jump animation (highest priority after death)
            // Check both IsJumping AND MonsterLeapWindupRemaining to prevent flickering
            if (player.IsMonster && (player.IsJumping || player.MonsterLeapWindupRemaining > 0))
            {
                // Progress goes 0-1 over the whole jump duration
                character.SetAnimation(AnimationType.Jump, player.IsJumping ? player.JumpProgress : 0f, speedMod: 0f);
                return;
            }

            // Hit/stagger animation (monsters only — players should be fully uninterruptible)
            // Only during cooldown — don't interrupt follow-up attack animations (e.g. skill + basic attack)
            if (player.IsMonster && player.IsBeingHit && player.HitTimer > 0 &&
                !player.IsAttacking && player.AttackAnimationLockTimer <= 0)
            {
                character.SetAnimation(AnimationType.Hit, speedMod: speedMod);
                // Always already zero or less because of the condition above; this makes sure a
                // hit never leaves a lock behind.
                player.AttackAnimationLockTimer = 0f;
                return;
            }

            // Interrupt attack/spell animations when player moves, jumps, or is knocked back.
            if (!player.IsMonster && (player.IsMoving || player.IsJumping || player.IsKnockedBack))
            {
                if (player.IsAttacking || player.AttackAnimationLockTimer > 0)
                {
                    player.IsAttacking = false;
                    player.IsCastingSpell = false;
                    player.AttackTimer = 0f;
                    player.AttackAnimationLockTimer = 0f;
                    player.QueuedAttackSwings = 0;
                    // Only starts the stance timer if it is not already running, so a timer that
                    // is counting down is not reset.
                    if (player.BattleModeTimer <= 0)
                        player.BattleModeTimer = 15f; // Brief fight stance after interrupting
                }
            }

            // High priority: Attack animation (physical or spell cast)
            if (player.IsAttacking && player.AttackTimer > 0)
            {
                AnimationType attackAnimType;
                if (player.IsCastingSpell)
                {
                    // Spells use loop cast animations
                    attackAnimType = AnimationType.CastLoop;
                }
                else if (player.AttackAnimationIndex == 0)
                {
                    attackAnimType = AnimationType.Attack1;
                }
                else if (player.AttackAnimationIndex == 1)
                {
                    attackAnimType = AnimationType.Attack2;
                }
                else if (player.AttackAnimationIndex == 2)
                {
                    attackAnimType = AnimationType.Attack3;
                }
                else
                {
                    // Any index outside 0 to 2 falls back to the first swing.
                    attackAnimType = AnimationType.Attack1;
                }

                float attackPlaybackSpeed = speedMod;

                if (player.HasStatus(StatusFlags.Lightning))
                {
                    // The Lightning status speeds up attack playback 3.3 times. For a player that
                    // is 3.3; for a monster it is 0.5 × 3.3 = 1.65.
                    attackPlaybackSpeed *= 3.3f;
                }

                character.SetAnimation(MapFly(attackAnimType), speedMod: attackPlaybackSpeed);
                // The lock is copied from AttackTimer only once per attack, so the hold below
                // lasts at least as long as the attack's original timer.
                if (player.AttackAnimationLockTimer <= 0f)
                    player.AttackAnimationLockTimer = player.AttackTimer;
                return;
            }

            // Attack timer expired — hold attack animation until visually complete
            if (player.AttackAnimationLockTimer > 0f)
            {
                // Once AttackTimer runs out, the last animation is held until it visually ends, so
                // a swing is not cut off partway through.
                if (character.IsAnimationComplete())
                {
                    player.AttackAnimationLockTimer = 0f;
                    // Attack finished — enter fight stance for a few seconds
                    if (player.BattleModeTimer <= 0)
                        player.BattleModeTimer = 15f;
                    // Fall through to movement/idle branches below
                }
                else
                {
                    return; // Hold current animation until visually complete
                }
            }

            // Jump animation - normal speed
            if (player.IsJumping)
            {
                player.IsSitting = false;
                // Players always jump at speed 1, even though monsters get 0.5 elsewhere;
                // JumpProgress drives the pose.
                character.SetAnimation(AnimationType.Jump, player.JumpProgress, speedMod: 1f);
                return;
            }

            // Clear wave/sit flags when movement starts
            if (player.IsMoving || player.IsKnockedBack)
            {
                // These flags are cleared before the sit and wave checks, so starting to move
                // cancels those poses in the same frame.
                player.IsSitting = false;
                player.IsWaving = false;
            }

            // Sitting animation - stationary pose
            if (player.IsSitting)
            {
                character.SetAnimation(AnimationType.Sit, speedMod: speedMod);
                return;
            }

            // Wave emotion - emote animation
            if (player.IsWaving)
            {
                character.SetAnimation(AnimationType.Emote1, speedMod: speedMod);
                return;
            }

            // Normal movement animation
            if (player.IsMoving || player.IsKnockedBack)
            {
                // Cycle-completion latches for Walk/Gallop/Run one-shots.
                // When the animation finishes a full cycle and the source
                // movement flag has latched off, clear MovementType.
                character.CheckAnimationCycleComplete();

                if (player.IsCivilian && !player.CivilianIsFollowing)
                {
                    // Civilians walk with half speed while wandering
                    float walkSpeed = 0.5f * speedMod;
                    character.SetAnimation(MapFly(AnimationType.Walk), speedMod: walkSpeed);
                }
                else
                {
                    // Legacy ground locomotion — Stand/Walk/Run picked from
                    // controller flags + player.Speed threshold, bypassing the
                    // bogus MovementType backlatch path entirely.
                    var (legacyAnim, legacyMult) = GetLegacyGroundAnimation(player, speedMod);
                    character.SetAnimation(MapFly(legacyAnim), speedMod: legacyMult);
                }
            }
            // Hit animation (player taking damage — only during hit cooldown window)
            else if (player.IsBeingHit && player.HitTimer > 0)
            {
                character.SetAnimation(AnimationType.Hit, speedMod: speedMod);
            }
            // Pickup animation
            else if (player.PickupAnimationTimer > 0)
            {
                character.SetAnimation(AnimationType.Pickup, speedMod: speedMod);
            }
            else
            {
                // Idle (or fight stance if in battle mode after attacking)
                // Reset foot tracking so walk→idle uses correct starting foot
                character.ResetFootTracking();

                // After-attack battle mode uses FightStance (separate pose before IDLE).
                // BattleModeTimer is set when attack finishes (attack branch above).
                if (player.BattleModeTimer > 0)
                {
                    character.SetAnimation(MapFly(AnimationType.FightStance), speedMod: speedMod);
                }
                else
                {
                    character.SetAnimation(MapFly(AnimationType.Idle), speedMod: speedMod);
                }
            }
        }

        public static float DirectionToRotation(ConquerAngle direction)
        {
            int deltaX = MsgWalk.GetDeltaX((uint)direction, false);
            int deltaY = MsgWalk.GetDeltaY((uint)direction, false);
            // Converts the tile step into screen space for a 2:1 isometric grid. Each tile axis
            // moves 32 px across and 16 px down, and the vertical part is scaled by √3
            // (1.7320508). For example, dX=1, dY=0 gives screenX = -32 and screenY ≈ -27.7.
            float screenX = (deltaY - deltaX) * 32f;
            float screenY = -(deltaX + deltaY) * 16f * 1.7320508f;
            // Atan2 takes (x, y) in that order, so the angle is measured from screen +Y. Adding π
            // turns the model to face the direction of the step.
            return MathF.Atan2(screenX, screenY) + MathF.PI;
        }

        public static float CardinalDirectionToRotation(int direction)
        {
            // Any int is reduced modulo 8 before the cast. A negative input stays negative after
            // %, and the byte cast wraps it; for example, -1 becomes 255.
            return DirectionToRotation((ConquerAngle)(byte)(direction % 8));
        }

        public Vector2 WorldToScreen(Vector3 worldPosition)
        {
            return _skinnedRenderer.WorldToScreen(worldPosition);
        }

        public Vector2 WorldToScreen(float worldX, float worldY, float heightOffset = 0f)
        {
            // The world's 2D Y becomes the 3D Z axis, scaled by DepthScale, and heightOffset goes
            // on the vertical axis. This must match how the renderer places characters, or
            // overlays drift away from them.
            var worldPosition = new Vector3(worldX, heightOffset, worldY * SkinnedModelRenderer.DepthScale);
            return _skinnedRenderer.WorldToScreen(worldPosition);
        }

        public (int, int, int) GetStats()
        {
            var cacheStats = _resourceManager.GetCacheStats();
            return (_characters.Count, cacheStats.Item1, cacheStats.Item2);
        }

        public void ClearCharacters()
        {
            foreach (var character in _characters.Values)
                character.Dispose();
            // Every character is disposed before the map is cleared, so no GPU resources are left
            // without an owner.
            _characters.Clear();
            _visualRotations.Clear();
        }

        public void ResetCharacterAnimation(uint uid)
        {
            // The live asset for this uid is removed even when no managed character exists for it.
            RemoveLiveQualarex3D(uid);
            if (_characters.TryGetValue(uid, out var character))
                character.ResetAnimationState();
        }

        public ManagedCharacter GetCharacterForTrail(uint uid)
        {
            return _characters.TryGetValue(uid, out var character) ? character : null;
        }

        public void ForcePlayerDirection(uint uid, ConquerAngle direction)
        {
            if (_visualRotations.TryGetValue(uid, out var rotation))
                rotation.ForceDirection(direction);
            if (_characters.TryGetValue(uid, out var character))
                character.ForceDirection(direction);
        }

        public void LoadDebugAnimation(uint uid, string animationPath)
        {
            if (_characters.TryGetValue(uid, out var character))
            {
                character.LoadDebugAnimation(animationPath);
                return;
            }
            LogFile.Write($"[ANIM-BROWSER] Character {uid} not found");
        }

        public float BillboardCaptureScale
        {
            set => _captureModelScale = value;
        }

        public bool IsPreloading => _isPreloading;

        public bool HasCharactersLoading
        {
            get
            {
                foreach (var character in _characters.Values)
                {
                    if (character.IsAsyncLoading)
                        return true;
                }
                return false;
            }
        }

    public bool IsNpcModelModern(int lookfaceId)
        {
            return _npcModelCache.TryGetValue(lookfaceId, out var data) &&
                   data.LoadState == NpcLoadState.Ready &&
                   data.Model != null &&
                   data.Model.SourceFormat == ModelSourceFormat.Modern;
        }

        public bool IsNpcModelFailed(int lookfaceId)
        {
            return _npcModelCache.TryGetValue(lookfaceId, out var data) &&
                   data.LoadState == NpcLoadState.Failed;
        }
        public void QueueNpcModelLoad(int lookfaceId, int direction = 0)
        {
            if (_npcLoadsShuttingDown)
                return;
            // The set mirrors the queue so membership can be checked quickly. Queue, set and the
            // Queued placeholder are always added together, and the placeholder stops repeat calls
            // from queuing the same ID twice.
            if (!_npcModelCache.ContainsKey(lookfaceId) && !_backgroundLoadQueueSet.Contains(lookfaceId))
            {
                _backgroundLoadQueue.Enqueue(lookfaceId);
                _backgroundLoadQueueSet.Add(lookfaceId);
                _npcModelCache[lookfaceId] = new NpcModelData { LoadState = NpcLoadState.Queued };
            }

            // Live-asset models return here, so they never record or queue billboard directions.
            if (UsesLiveQualarexAsset(lookfaceId))
                return;

            // The direction is reduced to 0 to 7 so equivalent directions share one billboard
            // cache key; a negative direction stays negative.
            var key = (lookfaceId, direction % 8);
            // The request is recorded even when the model is not ready yet, so the billboard can
            // be produced once loading finishes.
            _requestedBillboardDirections.Add(key);

            // If model already loaded but sprite not cached, queue immediately
            if (_npcModelCache.TryGetValue(lookfaceId, out var data) &&
                data.LoadState == NpcLoadState.Ready)
            {
                // Only modern formatted model is supported now
                if (data.Model?.SourceFormat == ModelSourceFormat.Modern &&
                    !data.Model.NeedsGpuFinalization &&
                    !_billboardCache.ContainsKey(key))
                {
                    // Only a modern-format model that has finished GPU setup is queued here. Other
                    // states rely on the recorded request above.
                    _pendingBillboardQueue.Enqueue(key);
                }
            }
        }

        /// <summary>
        /// Load a standalone test model from an absolute .glb path.
        /// Bypasses the monster config system.
        /// </summary>
        public bool LoadTestModelFromPath(string glbPath, int testId)
        {
            // The old entry is dropped before the file checks, so a failed reload still leaves
            // this ID with no model.
            if (_npcModelCache.ContainsKey(testId))
            {
                _npcModelCache.Remove(testId);
                LogFile.Write($"[TEST-MODEL] Removed previous test model for ID {testId}");
            }

            if (!File.Exists(glbPath))
            {
                LogFile.Write($"[TEST-MODEL] File not found: {glbPath}");
                return false;
            }

            var gltfLoader = _resourceManager.GltfLoader;
            var loadedModel = gltfLoader.Load(glbPath, false, false);

            if (loadedModel == null)
            {
                LogFile.Write($"[TEST-MODEL] Failed to load: {glbPath}");
                return false;
            }

            var texture = gltfLoader.ExtractTextureFromFile(glbPath);
            var modelData = new NpcModelData
            {
                Model = loadedModel,
                Texture = texture,
                LoadState = NpcLoadState.Ready
            };

            // Animation data is loaded before the animator is built, so IdleAnimation is already
            // set when the animator is configured below.
            LoadNpcAnimationData(testId, modelData, loadedModel, null);

            if (loadedModel.HasSkeleton)
            {
                modelData.Animator = new SkeletonAnimator(loadedModel.Skeleton);
                ConfigureAnimatorForModel(modelData.Animator, loadedModel);
                if (modelData.IdleAnimation != null)
                    modelData.Animator.SetAnimation(modelData.IdleAnimation);
            }

            _npcModelCache[testId] = modelData;
            LogFile.Write($"[TEST-MODEL] Loaded '{glbPath}' as ID {testId} — meshes={loadedModel.Meshes.Count}, skeleton={loadedModel.HasSkeleton}, anims={loadedModel.Animations?.Count ?? 0}");
            return true;
        }

        // Test animation.  Loads the first animation from a .glb file and
        // assigns it to the idle slot of a previously loaded test model.
        // The animation GLB's skeleton must have matching bone names.
        // Call after LoadTestModelFromPath so the model has a skeleton.
        public bool LoadTestAnimation(string animGlbPath, int testId)
        {
            if (!_npcModelCache.TryGetValue(testId, out var modelData) || modelData.Model == null)
            {
                LogFile.Write($"[TEST-MODEL] Cannot load animation — test model ID {testId} not found");
                return false;
            }
            if (!modelData.Model.HasSkeleton || modelData.Model.Skeleton == null)
            {
                LogFile.Write($"[TEST-MODEL] Model has no skeleton — cannot apply animation");
                return false;
            }
            if (!File.Exists(animGlbPath))
            {
                LogFile.Write($"[TEST-MODEL] Animation file not found: {animGlbPath}");
                return false;
            }

            var animModel = _resourceManager.GltfLoader.Load(animGlbPath, false, false);
            if (animModel == null || animModel.Animations.Count == 0)
            {
                LogFile.Write($"[TEST-MODEL] No animations found in: {animGlbPath}");
                return false;
            }

            // Use the first animation in the file (or match "idle" if available)
            var sourceAnim = animModel.Animations
                .FirstOrDefault(a => a.Name.Contains("idle", StringComparison.OrdinalIgnoreCase))
                ?? animModel.Animations[0];

            // ── Bone remapping ──
            // The animation file has its own skeleton with possibly different
            // bone names and FEWER bones.
            // We need:
            //   1. Remap matching bone indices
            //   2. For missing bones, collapse their transforms into the bone
            //      below them so the hierarchy doesn't drift
            // Without (2), skipping intermediate bones causes compounding
            // errors down the chain → arms and legs expand/contract.

            var modelSkeleton = modelData.Model.Skeleton;
            var animSkeleton = animModel.Skeleton;
            if (animSkeleton == null)
            {
                LogFile.Write("[TEST-MODEL] Animation GLB has no skeleton — cannot remap bones");
                return false;
            }

            // Step 1: Build model bone name → index lookup
            var modelBoneNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < modelSkeleton.Bones.Count; i++)
                modelBoneNames[modelSkeleton.Bones[i].Name] = i;

            // Step 2: Build anim skeleton index → name lookup
            var animBoneNames = new Dictionary<int, string>();
            for (int i = 0; i < animSkeleton.Bones.Count; i++)
                animBoneNames[i] = animSkeleton.Bones[i].Name;

            // Step 3: Build animation boneIndex → LoadedBoneAnimation lookup
            var animByBone = new Dictionary<int, LoadedBoneAnimation>();
            foreach (var boneAnim in sourceAnim.BoneAnimations)
                animByBone[boneAnim.BoneIndex] = boneAnim;

            // Step 4: Build per-bone parent chain for collapsing unmapped bones.
            // childrenOf[i] = list of animation bone indices that have bone i as
            // their parent (one level).
            var animChildrenOf = new Dictionary<int, List<int>>();
            for (int i = 0; i < animSkeleton.Bones.Count; i++)
            {
                int parent = animSkeleton.Bones[i].ParentIndex;
                if (parent >= 0)
                {
                    if (!animChildrenOf.TryGetValue(parent, out var list))
                        animChildrenOf[parent] = list = new List<int>();
                    list.Add(i);
                }
            }

            // Step 5: Find unmapped anim bones (no matching name in model skeleton)
            var unmappedBones = new HashSet<int>();
            for (int i = 0; i < animSkeleton.Bones.Count; i++)
            {
                if (!modelBoneNames.ContainsKey(animSkeleton.Bones[i].Name))
                    unmappedBones.Add(i);
            }

            // Step 6: For each MAPPED bone, build list of unmapped ancestors
            // between it and the nearest mapped ancestor. These unmapped
            // ancestors' animation will be collapsed into the mapped bone.
            var chainOfUnmapped = new Dictionary<int, List<int>>(); // mappedBoneIdx → list of unmapped ancestor indices (root → nearest)
            for (int i = 0; i < animSkeleton.Bones.Count; i++)
            {
                if (unmappedBones.Contains(i)) continue;
                // Repeats the check that built unmappedBones, so it never skips anything beyond
                // what the line above already skips.
                if (!modelBoneNames.ContainsKey(animSkeleton.Bones[i].Name)) continue;

                var chain = new List<int>();
                int p = animSkeleton.Bones[i].ParentIndex;
                // Climbs upward while the parents are unmapped, so only the unmapped run directly
                // above this bone is collected. The walk stops at the first mapped ancestor or at
                // the root (ParentIndex < 0).
                while (p >= 0 && unmappedBones.Contains(p))
                {
                    chain.Add(p);
                    p = animSkeleton.Bones[p].ParentIndex;
                }
                if (chain.Count > 0)
                {
                    // Reverse so chain is root → nearest
                    chain.Reverse();
                    chainOfUnmapped[i] = chain;
                }
            }

            // Step 7: Build remapped animation. For each anim bone:
            //   - If unmapped → skip (its animation gets collapsed into parent)
            //   - If mapped → composite its keyframes with all its unmapped
            //     ancestors' keyframes evaluated at the SAME time. The composite
            //     transform = parent_chain * child would be the correct result
            //     if we had the full skeleton, so we approximate by walking the
            //     chain: pos = sum(transform_i.pos), rot = product(transform_i.rot)
            var newAnim = new LoadedAnimation
            {
                Name = sourceAnim.Name,
                Duration = sourceAnim.Duration,
                FrameRate = sourceAnim.FrameRate,
                IsLooping = sourceAnim.IsLooping
            };

            int mappedCount = 0, skippedCount = 0;
            var unmappedList = new List<string>();
            for (int animBoneIdx = 0; animBoneIdx < animSkeleton.Bones.Count; animBoneIdx++)
            {
                string boneName = animSkeleton.Bones[animBoneIdx].Name;
                // The name lookup ignores case, so "Spine" in the animation file matches "spine"
                // in the model.
                if (!modelBoneNames.TryGetValue(boneName, out int modelBoneIdx))
                {
                    skippedCount++;
                    unmappedList.Add(boneName);
                    continue;
                }

                if (!animByBone.TryGetValue(animBoneIdx, out var sourceBoneAnim))
                {
                    // Counted as mapped even though it gets no track, so mappedCount can be larger
                    // than the number of tracks actually written.
                    mappedCount++;  // mapped but no source keyframes — skip silently
                    continue;
                }

                // Check if this mapped bone has unmapped ancestors that need to be
                // baked into its animation.
                if (chainOfUnmapped.TryGetValue(animBoneIdx, out var unmappedAncestors))
                {
                    // Collapse: for each keyframe of the MAPPED bone, evaluate
                    // all unmapped ancestors at this time and compose.
                    // Composition (root → nearest):
                    //   pos_combined = pos_A + Rot_A * pos_B + Rot_A * Rot_B * ...
                    //   rot_combined = rot_A * rot_B * ...
                    var collapsedBoneAnim = new LoadedBoneAnimation
                    {
                        BoneIndex = modelBoneIdx
                    };

                    // The output keyframe times always follow the mapped bone's keyframes.
                    // Ancestor keys that fall between those times are sampled, not kept, so faster
                    // ancestor motion can be smoothed out.
                    foreach (var kf in sourceBoneAnim.Keyframes)
                    {
                        Vector3 accumPos = Vector3.Zero;
                        Quaternion accumRot = Quaternion.Identity;
                        Vector3 accumScale = Vector3.One;

                        // Walk ancestors root → nearest
                        foreach (int ancestorIdx in unmappedAncestors)
                        {
                            // An unmapped ancestor with no keyframes of its own adds nothing, so
                            // it is treated as identity here.
                            if (!animByBone.TryGetValue(ancestorIdx, out var ancestorAnim))
                                continue;

                            // Interpolate ancestor's keyframes at this time
                            var ancKf = SampleKeyframeAtTime(ancestorAnim, kf.Time);

                            // Compose: rotation = accumRot * ancKf.Rotation
                            //          position = accumPos + accumRot * ancKf.Position
                            accumPos += Vector3.Transform(ancKf.Position, Matrix.CreateFromQuaternion(accumRot));
                            // Order matters: accumRot is on the left, so each deeper ancestor
                            // rotates inside the frame of the ones above it. Swapping the operands
                            // would apply the ancestors in reverse order.
                            accumRot = accumRot * ancKf.Rotation;
                            // Scale is multiplied component-wise and is never rotated into the
                            // parent frame, so a non-uniform scale under a rotation is only
                            // approximated.
                            accumScale = accumScale * ancKf.Scale;
                        }

                        // Then apply this bone's own keyframe
                        Vector3 finalPos = accumPos + Vector3.Transform(kf.Position, Matrix.CreateFromQuaternion(accumRot));
                        Quaternion finalRot = accumRot * kf.Rotation;
                        Vector3 finalScale = accumScale * kf.Scale;

                        collapsedBoneAnim.Keyframes.Add(new LoadedKeyframe
                        {
                            Time = kf.Time,
                            Position = finalPos,
                            Rotation = finalRot,
                            Scale = finalScale
                        });
                    }

                    newAnim.BoneAnimations.Add(collapsedBoneAnim);
                    LogFile.Write($"[TEST-MODEL] Collapsed {unmappedAncestors.Count} missing ancestors into '{boneName}': {string.Join(" → ", unmappedAncestors.Select(c => animSkeleton.Bones[c].Name))} → {boneName}");
                }
                else
                {
                    // No unmapped ancestors — direct remap
                    var newBoneAnim = new LoadedBoneAnimation { BoneIndex = modelBoneIdx };
                    newBoneAnim.Keyframes.AddRange(sourceBoneAnim.Keyframes);
                    newAnim.BoneAnimations.Add(newBoneAnim);
                }
                mappedCount++;
            }

            modelData.IdleAnimation = newAnim;

            // A test model loaded without a skeleton animator gets one created here. The skeleton
            // check above guarantees modelSkeleton is not null.
            if (modelData.Animator == null)
            {
                modelData.Animator = new SkeletonAnimator(modelSkeleton);
                ConfigureAnimatorForModel(modelData.Animator, modelData.Model);
            }
            modelData.Animator.SetAnimation(newAnim);
            modelData.AnimationLoaded = true;
            LogFile.Write($"[TEST-MODEL] Loaded animation '{sourceAnim.Name}' ({sourceAnim.Duration:F2}s) from '{animGlbPath}' — remapped {mappedCount} bones, {skippedCount} skipped (model has {modelSkeleton.Bones.Count} bones, anim has {animSkeleton.Bones.Count})");
            if (unmappedList.Count > 0)
                LogFile.Write($"[TEST-MODEL] Unmapped animation bones: {string.Join(", ", unmappedList)}");

            var modelBoneList = new List<string>();
            for (int i = 0; i < modelSkeleton.Bones.Count; i++)
                modelBoneList.Add(modelSkeleton.Bones[i].Name);
            LogFile.Write($"[TEST-MODEL] Model skeleton bones ({modelSkeleton.Bones.Count}): {string.Join(", ", modelBoneList)}");

            var animBoneList = new List<string>();
            for (int i = 0; i < animSkeleton.Bones.Count; i++)
                animBoneList.Add(animSkeleton.Bones[i].Name);
            LogFile.Write($"[TEST-MODEL] Anim skeleton bones ({animSkeleton.Bones.Count}): {string.Join(", ", animBoneList)}");
            return true;
        }

        // Linear interpolation between keyframes of a bone animation at a given
        // time. Used by bone-remapping code to compose parent + child transforms
        // when collapsing a missing bone's animation into its ancestor.
        private static LoadedKeyframe SampleKeyframeAtTime(LoadedBoneAnimation boneAnim, float time)
        {
            var keyframes = boneAnim.Keyframes;
            // A bone with no keyframes yields the identity transform, so composing it into the
            // chain has no effect.
            if (keyframes.Count == 0)
                return new LoadedKeyframe { Position = Vector3.Zero, Rotation = Quaternion.Identity, Scale = Vector3.One };
            // A single keyframe, or a time before the first keyframe, clamps to the first keyframe
            // instead of extrapolating.
            if (keyframes.Count == 1 || time <= keyframes[0].Time)
                return keyframes[0];
            if (time >= keyframes[^1].Time)
                return keyframes[^1];

            // Find the two keyframes surrounding the time
            for (int k = 0; k < keyframes.Count - 1; k++)
            {
                if (time >= keyframes[k].Time && time <= keyframes[k + 1].Time)
                {
                    // The range check above guarantees keyframes[k].Time <= time <=
                    // keyframes[k+1].Time, so t stays in 0..1; if two keyframes share the same
                    // time this divides by zero and t becomes NaN.
                    float t = (time - keyframes[k].Time) / (keyframes[k + 1].Time - keyframes[k].Time);
                    return new LoadedKeyframe
                    {
                        Time = time,
                        Position = Vector3.Lerp(keyframes[k].Position, keyframes[k + 1].Position, t),
                        Rotation = Quaternion.Slerp(keyframes[k].Rotation, keyframes[k + 1].Rotation, t),
                        Scale = Vector3.Lerp(keyframes[k].Scale, keyframes[k + 1].Scale, t)
                    };
                }
            }
            // Reached only when no adjacent pair brackets the time, which happens if the keyframes
            // are not sorted by time; the last keyframe is used as the fallback.
            return keyframes[^1];
        }

        public void UnloadTestModel(int testId)
        {
            if (_npcModelCache.Remove(testId))
                LogFile.Write($"[TEST-MODEL] Unloaded test model ID {testId}");
        }
        public void PreloadNpcModels(IEnumerable<int> lookfaceIds)
        {
            // Duplicate IDs in the input are removed first, so the queued count reflects unique
            // new IDs only.
            var idSet = new HashSet<int>(lookfaceIds);
            int queuedCount = 0;

            foreach (var id in idSet)
            {
                if (_npcModelCache.ContainsKey(id))
                    continue;

                // Already in queue (queued or loading)
                if (_backgroundLoadQueueSet.Contains(id))
                    continue;

                _backgroundLoadQueue.Enqueue(id);
                _backgroundLoadQueueSet.Add(id);
                _npcModelCache[id] = new NpcModelData { LoadState = NpcLoadState.Queued };
                queuedCount++;
            }

            if (queuedCount > 0)
            {
                _isPreloading = true;
                // The total is the whole queue length, including items queued before this call,
                // while the completed count restarts at zero.
                _preloadTotal = _backgroundLoadQueue.Count;
                _preloadCompleted = 0;
                LogFile.Write($"[NPC-ASYNC] Queued {queuedCount} NPC models for background preload (total queue: {_preloadTotal})");
            }
        }

        public void ProcessNpcLoadQueue(float timeBudgetOverrideMs = -1f)
        {
            StartBackgroundLoadTasks();

            // A negative override means "use the default budget of 2 ms per call" for finalizing
            // loads on this thread.
            float budgetMs = timeBudgetOverrideMs >= 0 ? timeBudgetOverrideMs : 2.0f;

            FinalizeCompletedLoads(budgetMs);

            // Check if preload is complete
            if (_isPreloading &&
                _backgroundLoadQueue.IsEmpty &&
                _completedBackgroundLoads.IsEmpty &&
                _activeBackgroundTasks == 0)
            {
                LogFile.Write($"[NPC-ASYNC] Preload complete: {_preloadCompleted} models loaded");
                _isPreloading = false;
            }
        }

        private void StartBackgroundLoadTasks()
        {
            if (_npcLoadsShuttingDown)
                return;

            const int MaxConcurrentTasks = 4;
            // The shutdown flag is checked again on every pass so StopNpcLoads can halt dequeuing
            // partway through. At most 4 workers run at once; the count is changed by worker
            // threads, hence the Interlocked calls.
            while (!_npcLoadsShuttingDown &&
                   _activeBackgroundTasks < MaxConcurrentTasks &&
                   _backgroundLoadQueue.TryDequeue(out var lookfaceId))
            {
                // Removed from the set once it leaves the queue, so a later QueueNpcModelLoad can
                // queue the ID again if its cache entry has been removed.
                _backgroundLoadQueueSet.Remove(lookfaceId);

                if (!_npcModelCache.TryGetValue(lookfaceId, out var data))
                    continue;
                // Skips entries that were replaced or have already moved to another state while
                // they waited in the queue.
                if (data.LoadState != NpcLoadState.Queued)
                    continue;
                var request = new NpcLoadRequest(
                    lookfaceId,
                    data,
                    _localQualarex3DEnabled && lookfaceId == 50010);
                data.LoadRequest = request;
                data.IsLiveQualarex = request.LiveQualarex;
                data.LoadState = NpcLoadState.LoadingCPU;

                System.Threading.Interlocked.Increment(ref _activeBackgroundTasks);
                // Fields are copied into locals so the worker captures these values rather than
                // reading the fields later.
                var configManager = _resourceManager.ConfigManager;
                var modelBasePath = _modelPath;
                var textureBasePath = _texturePath;
                var textureLoader = _resourceManager.TextureLoader;

                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        var result = LoadNpcModelOnBackgroundThread(
                            lookfaceId,
                            configManager,
                            modelBasePath,
                            textureBasePath,
                            textureLoader,
                            request);

                        PublishNpcBackgroundLoad(result);
                    }
                    finally
                    {
                        request.Finish();
                        System.Threading.Interlocked.Decrement(ref _activeBackgroundTasks);
                    }
                });
            }
        }

        private static void DiscardPrivateNpcResult(NpcBackgroundLoadResult result)
        {
            // Only results that own their own model are disposed, so a model that is shared
            // elsewhere is never disposed here.
            if (!result.OwnsPrivateModernModel)
                return;

            // The fields are cleared before disposing, so a second discard of the same result does
            // nothing.
            var model = result.ParsedModernModel;
            result.ParsedModernModel = null;
            result.OwnsPrivateModernModel = false;
            model?.Dispose();
        }

        private void PublishNpcBackgroundLoad(NpcBackgroundLoadResult result)
        {
            bool discard;
            // Checking the flags and enqueuing under one lock shared with StopNpcLoads means a
            // result either reaches the queue before shutdown drains it, or is discarded here. It
            // can never slip in after the drain.
            lock (_npcLoadPublicationGate)
            {
                discard = _npcLoadsShuttingDown || result.Request?.IsCancelled == true;
                if (!discard)
                    _completedBackgroundLoads.Enqueue(result);
            }
            if (discard)
                DiscardPrivateNpcResult(result);
        }

        private void StopNpcLoads()
        {
            var discardedResults = new List<NpcBackgroundLoadResult>();
            lock (_npcLoadPublicationGate)
            {
                // The flag is set and the queue drained under the same lock as publishing, so no
                // worker can add a result after this point.
                _npcLoadsShuttingDown = true;
                while (_completedBackgroundLoads.TryDequeue(out var completed))
                    discardedResults.Add(completed);
            }

            foreach (var modelData in _npcModelCache.Values)
                modelData.LoadRequest?.Cancel();
            foreach (var result in discardedResults)
                DiscardPrivateNpcResult(result);

            while (_backgroundLoadQueue.TryDequeue(out _)) { }
            _backgroundLoadQueueSet.Clear();
        }
    }
