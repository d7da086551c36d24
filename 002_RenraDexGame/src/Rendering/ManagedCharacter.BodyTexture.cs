using System;
using System.Collections.Generic;
using System.Linq;
using RenraDex.Game.Rendering.Animation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Models.C3;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// Represents a character model (body + optional armor overlay).
    /// Uses shared ModelResourceManager for model and texture caching.
    /// </summary>
    public partial class ManagedCharacter : IDisposable
    {
        /// <summary>
        /// Applies parent indices from mesh BONEWEIGHTS blocks to skeleton bones.
        /// C3 format stores hierarchy info in mesh IDX entries, not in skeleton SETTRACK blocks.
        /// </summary>
        private void ApplyMeshBoneParentIndicesToSkeleton(LoadedSkeleton skeleton, LoadedModel bodyModel)
        {
            // A missing skeleton or model is a no-op rather than an error, so callers may pass
            // either without checking first.
            if (skeleton == null || bodyModel == null)
                return;

            // Find first mesh with bone parent indices
            List<int> parentIndices = null;
            // Only the first mesh with a non-empty list is used, and lists on later meshes are
            // ignored. Meshes are assumed to share one bone ordering, so the first list found is
            // applied to every bone.
            foreach (var mesh in bodyModel.Meshes)
            {
                if (mesh.BoneParentIndices != null && mesh.BoneParentIndices.Count > 0)
                {
                    parentIndices = mesh.BoneParentIndices;
                    LogFile.WriteVerbose($"[C3] ApplyMeshBoneParentIndicesToSkeleton: Found {parentIndices.Count} parent indices from mesh '{mesh.Name}'");
                    break;
                }
            }

            // When no mesh supplies indices, the skeleton is returned unchanged. This is the case
            // that leaves it with a flat hierarchy.
            if (parentIndices == null || parentIndices.Count == 0)
            {
                LogFile.WriteVerbose("[C3] ApplyMeshBoneParentIndicesToSkeleton: No parent indices found in mesh - skeleton will have flat hierarchy");
                return;
            }

            // Apply parent indices to skeleton bones
            int applied = 0;
            int skipped = 0;

            // The loop stops at the shorter of the two lists. If the mesh lists fewer entries than
            // the skeleton has bones, the remaining bones keep whatever parent they already had.
            for (int i = 0; i < skeleton.Bones.Count && i < parentIndices.Count; i++)
            {
                var bone = skeleton.Bones[i];
                int parentIdx = parentIndices[i];

                // Only an in-range index other than the bone's own is taken, so a bone never
                // becomes its own parent. Any other negative value, or an index past the bone
                // count, is counted as skipped and leaves the bone's existing parent untouched.
                if (parentIdx >= 0 && parentIdx < skeleton.Bones.Count && parentIdx != i)
                {
                    // Only real changes are counted, so "applied" excludes bones that already had
                    // the same parent.
                    if (bone.ParentIndex != parentIdx)
                    {
                        bone.ParentIndex = parentIdx;
                        applied++;
                    }
                }
                else if (parentIdx == -1)
                {
                    // Root bone - ensure it's marked as such
                    bone.ParentIndex = -1;
                }
                else
                {
                    skipped++;
                }
            }

            // Count bones with valid parents vs roots
            int rootCount = skeleton.Bones.Count(b => b.ParentIndex == -1);

            LogFile.WriteVerbose($"[C3] ApplyMeshBoneParentIndicesToSkeleton: Applied {applied} parent indices, skipped {skipped} invalid, {rootCount} root bones");

            // Debug: print first 5 bone parent indices
            for (int i = 0; i < Math.Min(5, skeleton.Bones.Count); i++)
            {
                var bone = skeleton.Bones[i];
                LogFile.WriteVerbose($"[C3] ApplyMeshBoneParentIndicesToSkeleton: Bone[{i}] '{bone.Name}' Parent={bone.ParentIndex}");
            }
        }

        private Texture2D TryLoadBodyTexture(int bodyMeshId)
        {
            LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Looking for texture for mesh {bodyMeshId}, ArmorId={_armorId}");

            var configManager = _resourceManager.ConfigManager;

            // For monsters: mesh ID 9 -> texture ID 9000000
            // MonType.ini BodyMeshID=9 maps to texture 009000000.dds
            if (bodyMeshId > 0 && bodyMeshId < 1000)
            {
                // Monster meshes below 1000 map to a texture ID a million times larger, for
                // example mesh 9 gives 9000000. The bound keeps the product within int range and
                // separates monsters from human bodies such as 1003 or 2001.
                int derivedTextureId = bodyMeshId * 1000000;
                LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Monster mesh {bodyMeshId}, trying derived texture ID {derivedTextureId}");

                // Try loading via 3DTexture.ini config first
                var monsterTexture = _resourceManager.LoadTextureById(derivedTextureId);
                // Every lookup in this method treats the manager's missing-texture placeholder as
                // a miss. Without that check a placeholder would stop the fallback chain before a
                // real file was tried.
                if (monsterTexture != null && !IsPlaceholderTexture(monsterTexture))
                {
                    LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Loaded monster texture via 3DTexture.ini (derived ID {derivedTextureId})");
                    return monsterTexture;
                }

                // Fallback: try texture/{ID}.dds (without leading zeros)
                monsterTexture = _resourceManager.LoadTexture($"texture/{derivedTextureId}.dds");
                if (monsterTexture != null && !IsPlaceholderTexture(monsterTexture))
                {
                    LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Loaded monster texture from texture/{derivedTextureId}.dds");
                    return monsterTexture;
                }

                // Fallback: try texture/{ID:D9}.dds (with leading zeros)
                var derivedTextureIdStr = derivedTextureId.ToString("D9");
                monsterTexture = _resourceManager.LoadTexture($"texture/{derivedTextureIdStr}.dds");
                if (monsterTexture != null && !IsPlaceholderTexture(monsterTexture))
                {
                    LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Loaded monster texture from texture/{derivedTextureIdStr}.dds");
                    return monsterTexture;
                }

                // A monster that finds no texture falls through to the armour and mesh searches
                // below rather than returning.
                LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Monster texture not found for derived ID {derivedTextureId}");
            }

            // 1. First try Armor.ini lookup by armorId (the ItemID from packet)
            if (_armorId > 0 && configManager?.ArmorConfig != null)
            {
                // Only the first part of an armour entry supplies the texture. Entries with no
                // parts are skipped.
                if (configManager.ArmorConfig.Equipment.TryGetValue((int)_armorId, out var armorEquip) &&
                    armorEquip.Parts.Count > 0)
                {
                    int textureId = armorEquip.Parts[0].TextureId;
                    LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Found TextureID {textureId} for ArmorId {_armorId} in Armor.ini");

                    // Try loading via 3DTexture.ini config first
                    var armorTexture = _resourceManager.LoadTextureById(textureId);
                    if (armorTexture != null && !IsPlaceholderTexture(armorTexture))
                    {
                        LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Loaded texture via Armor.ini (ItemID) -> 3DTexture.ini");
                        return armorTexture;
                    }

                    // Fallback: try loading directly from texture/{textureId}.dds
                    armorTexture = _resourceManager.LoadTexture($"texture/{textureId}.dds");
                    if (armorTexture != null && !IsPlaceholderTexture(armorTexture))
                    {
                        LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Loaded texture from texture/{textureId}.dds");
                        return armorTexture;
                    }

                    // Also try with leading zeros (item 6000100 -> 006000100.dds)
                    var textureIdStr = textureId.ToString("D9");
                    armorTexture = _resourceManager.LoadTexture($"texture/{textureIdStr}.dds");
                    if (armorTexture != null && !IsPlaceholderTexture(armorTexture))
                    {
                        LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Loaded texture from texture/{textureIdStr}.dds");
                        return armorTexture;
                    }
                }
            }

            // 2. Search Armor.ini for entry whose MeshID matches our body mesh ID
            if (configManager?.ArmorConfig != null)
            {
                // This walks every armour entry and takes the first whose first part uses this
                // mesh. Which entry wins therefore depends on the dictionary's enumeration order.
                // This step does not try the zero-padded file name.
                foreach (var (itemId, eq) in configManager.ArmorConfig.Equipment)
                {
                    if (eq.Parts.Count > 0 && eq.Parts[0].MeshId == bodyMeshId)
                    {
                        int textureId = eq.Parts[0].TextureId;
                        LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Found TextureID {textureId} for MeshID {bodyMeshId} in Armor.ini (item {itemId})");

                        // Try loading via 3DTexture.ini config first
                        var armorTextureByMesh = _resourceManager.LoadTextureById(textureId);
                        if (armorTextureByMesh != null && !IsPlaceholderTexture(armorTextureByMesh))
                        {
                            LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Loaded texture via Armor.ini (MeshID) -> 3DTexture.ini");
                            return armorTextureByMesh;
                        }

                        // Fallback: try loading directly from texture/{textureId}.dds
                        armorTextureByMesh = _resourceManager.LoadTexture($"texture/{textureId}.dds");
                        if (armorTextureByMesh != null && !IsPlaceholderTexture(armorTextureByMesh))
                        {
                            LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Loaded texture from texture/{textureId}.dds");
                            return armorTextureByMesh;
                        }
                    }
                }
            }

            // 3. If no armor-specific texture found, use default body texture based on body mesh
            // The default texture depends on body type:
            // - 男1 (Male Warrior, BODY 1003): 003000000.dds
            // - 男2 (Male Trojan, BODY 1004): 004000000.dds
            // - 女1 (Female Archer, BODY 2001): 001000000.dds
            // - 女2 (Female Mage, BODY 2002): 002000000.dds
            if (_armorId == 0)
            {
                // Nude body - use hardcoded default texture
                int defaultTextureId = GetDefaultBodyTextureId();
                if (defaultTextureId > 0)
                {
                    LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Nude body (ArmorId=0), trying default body texture ID {defaultTextureId}");

                    var defaultTexture = _resourceManager.LoadTextureById(defaultTextureId);
                    if (defaultTexture != null && !IsPlaceholderTexture(defaultTexture))
                    {
                        LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Loaded default body texture via 3DTexture.ini");
                        return defaultTexture;
                    }

                    // Fallback: try loading directly from texture/{textureId}.dds with leading zeros
                    var defaultTextureIdStr = defaultTextureId.ToString("D9");
                    defaultTexture = _resourceManager.LoadTexture($"texture/{defaultTextureIdStr}.dds");
                    if (defaultTexture != null && !IsPlaceholderTexture(defaultTexture))
                    {
                        LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Loaded default body texture from texture/{defaultTextureIdStr}.dds");
                        return defaultTexture;
                    }
                }
            }

            // 4. Armored characters: try the body mesh ID itself as a texture ID.
            if (_armorId > 0)
            {
                // Returning null rather than a placeholder leaves the choice of what to draw to
                // the caller.
                var directBodyTexture = _resourceManager.LoadTextureById(bodyMeshId);
                if (directBodyTexture != null && !IsPlaceholderTexture(directBodyTexture))
                {
                    LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Found texture using mesh ID {bodyMeshId} directly");
                    return directBodyTexture;
                }

                directBodyTexture = _resourceManager.LoadTexture($"texture/{bodyMeshId}.dds");
                if (directBodyTexture != null && !IsPlaceholderTexture(directBodyTexture))
                {
                    LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Found texture at texture/{bodyMeshId}.dds");
                    return directBodyTexture;
                }

                // Also try with common offsets.
                int[] offsets = { 0, 9, 300 };
                foreach (int offset in offsets)
                {
                    int variantId = bodyMeshId + offset;
                    var variantTexture = _resourceManager.LoadTextureById(variantId);
                    if (variantTexture != null && !IsPlaceholderTexture(variantTexture))
                    {
                        LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Found texture using ID {variantId} (offset +{offset})");
                        return variantTexture;
                    }

                    variantTexture = _resourceManager.LoadTexture($"texture/{variantId}.dds");
                    if (variantTexture != null && !IsPlaceholderTexture(variantTexture))
                    {
                        LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Found texture at texture/{variantId}.dds (offset +{offset})");
                        return variantTexture;
                    }
                }
            }

            // 5. Fallback: Armored body was not found but a default body texture may still match.
            // This handles cases where armorId is invalid or texture is in a different location.
            if (_armorId > 0)
            {
                int defaultTextureId = GetDefaultBodyTextureId();
                if (defaultTextureId > 0)
                {
                    LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Armor lookup failed, trying default body texture ID {defaultTextureId}");

                    var defaultTexture = _resourceManager.LoadTextureById(defaultTextureId);
                    if (defaultTexture != null && !IsPlaceholderTexture(defaultTexture))
                    {
                        LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Loaded default body texture via 3DTexture.ini");
                        return defaultTexture;
                    }

                    // Fallback: try loading directly from texture/{textureId}.dds with leading zeros
                    var defaultTextureIdStr = defaultTextureId.ToString("D9");
                    defaultTexture = _resourceManager.LoadTexture($"texture/{defaultTextureIdStr}.dds");
                    if (defaultTexture != null && !IsPlaceholderTexture(defaultTexture))
                    {
                        LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: Loaded default body texture from texture/{defaultTextureIdStr}.dds");
                        return defaultTexture;
                    }
                }
            }

            LogFile.WriteVerbose($"[C3] TryLoadBodyTexture: No texture found for mesh {bodyMeshId}, using fallback");
            return null;
        }

        /// <summary>
        /// Gets the default body texture ID based on the body mesh ID.
        /// - 男1 (Male Warrior, BODY 1003): 1003 -> 003000000.dds
        /// - 男2 (Male Trojan, BODY 1004): 1004 -> 004000000.dds
        /// - 女1 (Female Archer, BODY 2001): 2001 -> 001000000.dds
        /// - 女2 (Female Mage, BODY 2002): 2002 -> 002000000.dds
        /// - Any other body: 0 (no default)
        /// </summary>
        private int GetDefaultBodyTextureId()
        {
            // The default texture is keyed on _body and not on the bodyMeshId parameter, so the
            // two can differ if a caller passes a different mesh.
            int bodyMeshId = (int)_body;

            // Human bodies: mesh IDs are 1003 (male 1), 1004 (male 2), 2001 (female 1), 2002 (female 2)
            // Default texture IDs are 3000000, 4000000, 1000000, 2000000 respectively
            // No multiplication needed - just map directly
            int textureId = bodyMeshId switch
            {
                1003 => 3000000,  // 男1 (Male Warrior)
                1004 => 4000000,  // 男2 (Male Trojan)
                2001 => 1000000,  // 女1 (Female Archer)
                2002 => 2000000,  // 女2 (Female Mage)
                _ => 0
            };

            return textureId;
        }

        /// <summary>
        /// Checks whether a texture is the resource manager's missing-texture placeholder rather than real content.
        /// </summary>
        private bool IsPlaceholderTexture(Texture2D texture)
        {
            return _resourceManager.IsMissingTexture(texture);
        }

        /// <summary>
        /// Starts the dead ghost's idle pose, using the body model's first animation as a looping clip.
        /// </summary>
        public void PlayGhostIdle()
        {
            if (_animator == null || _bodyModel?.Animations == null || _bodyModel.Animations.Count == 0)
            {
                return;
            }

            // If the ghost clip is already playing, only the speed is restored. The clip is not
            // restarted, so repeated calls do not snap the pose back to frame zero.
            if (_ghostAnimationActive && ReferenceEquals(_animator.CurrentAnimation, _bodyModel.Animations[0]))
            {
                _animator.AnimationSpeed = 1.0f;
                return;
            }

            var idleAnimation = _bodyModel.Animations[0];
            // Any pending legacy request is cleared before the switch, so a legacy load that
            // finishes later cannot replace the ghost pose.
            ResetLegacyAnimationRequest();
            _animator.LoopingOverride = true;
            // Both the animator override and the clip's own flag are set to loop, so the pose
            // stays looping whichever of the two the animator reads.
            idleAnimation.IsLooping = true;
            _animator.SetAnimation(idleAnimation);
            _animator.AnimationSpeed = 1.0f;
            _ghostAnimationActive = true;
            // Recording Idle means a later SetAnimation(Idle) counts as no change, unless force is
            // passed or the action code differs.
            _currentAnimation = AnimationType.Idle;
        }

        /// <summary>
        /// Clears the temporary ghost idle pose before a live packet drives animation selection.
        /// </summary>
        public void ClearGhostAnimation()
        {
            // Only the flag is cleared; the animator keeps playing the ghost clip until the next
            // SetAnimation call actually switches clips.
            _ghostAnimationActive = false;
        }

        /// <summary>
        /// Sets the current animation based on animation type and progress.
        /// </summary>
        public void SetAnimation(AnimationType animation, float normalizedProgress = -1f, float speedMod = 1f, bool force = false)
        {
            // Bodies that are not Modern, or have no animations, go through the legacy async path,
            // and none of the logic below runs for them.
            if (_bodyModel?.SourceFormat != ModelSourceFormat.Modern || !_bodyModel.HasAnimations)
            {
                SetLegacyAnimationAsync(animation, normalizedProgress, speedMod, force);
                return;
            }

            // Leaving a legacy plan means dropping its pending request and clearing the looping
            // override that the legacy or ghost path may have set.
            if (_legacyAnimationPlan != null)
            {
                ResetLegacyAnimationRequest();
                if (_animator != null)
                {
                    _animator.LoopingOverride = null;
                }
            }

            // Calculate actual action code with default mapping
            int actionCode = GetActionCode(animation);

            // Only change animation if it's different or force is true
            if (force || _currentAnimation != animation || _currentActionCode != actionCode)
            {
                _currentAnimation = animation;
                _currentActionCode = actionCode;
                _animationTime = 0f;

                // Update the skeleton animator with the new animation
                if (_animator != null && _bodyModel != null)
                {
                    var loadedAnimation = FindAnimation(animation);

                    // Fallback: if the requested animation is not found, try a simple fallback
                    if (loadedAnimation == null)
                    {
                        if (animation != AnimationType.Idle)
                        {
                            LogFile.Write($"[C3] SetAnimation: Animation {animation} not found, trying Idle fallback");
                            loadedAnimation = FindAnimation(AnimationType.Idle);
                        }
                    }

                    // Last resort fallback - try common animation names
                    if (loadedAnimation == null)
                    {
                        // The fallbacks are tried in order Walk, Run, Attack1. A fallback clip
                        // still gets the looping rule of the requested type, not of the clip
                        // actually found.
                        var fallbackTypes = new[] { AnimationType.Walk, AnimationType.Run, AnimationType.Attack1 };
                        foreach (var fallbackType in fallbackTypes)
                        {
                            LogFile.Write($"[C3] SetAnimation: Trying fallback animation {fallbackType}");
                            loadedAnimation = FindAnimation(fallbackType);
                            if (loadedAnimation != null)
                                break;
                        }
                    }

                    if (loadedAnimation != null)
                    {
                        // Most animations should loop, except death, attacks, pickup and hit which play once
                        bool shouldLoop = animation != AnimationType.Death &&
                                         animation != AnimationType.DeathLoop &&
                                         animation != AnimationType.Attack1 &&
                                         animation != AnimationType.Attack2 &&
                                         animation != AnimationType.Attack3 &&
                                         animation != AnimationType.Attack4 &&
                                         animation != AnimationType.Pickup &&
                                         animation != AnimationType.Hit;

                        // The loop flag is written onto the shared clip object, so it affects
                        // every other user of the same clip.
                        loadedAnimation.IsLooping = shouldLoop;

                        _animator.SetAnimation(loadedAnimation);
                        // Monster bodies below 1000 replay attack and cast clips from the start on
                        // every switch, rather than keeping the animator's current playback
                        // position.
                        if (_body > 0 && _body < 1000
                            && (animation == AnimationType.Attack1 || animation == AnimationType.Attack2
                                || animation == AnimationType.Attack3 || animation == AnimationType.CastLoop))
                        {
                            _animator.SetNormalizedTime(0f);
                            _animator.Play();
                        }
                    }
                    else
                    {
                        // Log warning - model will show T-pose but at least it's visible
                        LogFile.Write($"[C3] SetAnimation: WARNING - No animation found, model will show T-pose");
                    }
                }
            }

            // Set animation speed from packet (or default)
            if (_animator != null)
            {
                _animator.AnimationSpeed = speedMod;
            }

            // Handle progress for jump animation
            if (animation == AnimationType.Jump && normalizedProgress >= 0f)
            {
                if (_animator?.CurrentAnimation != null)
                {
                    // Jump progress is a fraction from 0 to 1 of the clip duration. For example
                    // 0.5 on a 2 second clip gives an _animationTime of 1. A negative value means
                    // no progress was given.
                    float duration = _animator.CurrentAnimation.Duration;
                    _animationTime = normalizedProgress * duration;
                    _animator.SetNormalizedTime(normalizedProgress);
                }
            }
        }

        /// <summary>
        /// Loads a debug animation for the animation browser.
        /// Replaces the current animation with the specified one.
        /// </summary>
        /// <param name="animationPath">Path to the animation file (e.g., "ani/001000000.lgp/ATTACK 1.GTS")</param>
        public void LoadDebugAnimation(string animationPath)
        {
            if (_animator == null || _bodyModel == null)
            {
                LogFile.Write("[ANIM-BROWSER] Cannot load debug animation - no animator or body model");
                return;
            }

            LogFile.Write($"[ANIM-BROWSER] Loading debug animation: {animationPath}");

            // Load the new animation bundle while keeping the current body model
            var animModel = _resourceManager.LoadModel(animationPath);
            // Only the first clip in the loaded bundle is used. The body model and skeleton stay
            // as they are, so the bone tracks must match the current skeleton.
            if (animModel != null && animModel.HasAnimations && animModel.Animations.Count > 0)
            {
                var loadedAnimation = animModel.Animations[0];
                ResetLegacyAnimationRequest();
                // Clearing the override lets the debug clip use its own looping flag instead of a
                // forced loop left from the ghost pose.
                _animator.LoopingOverride = null;
                _animator.SetAnimation(loadedAnimation);
                _animationTime = 0f;
                LogFile.Write($"[ANIM-BROWSER] Loaded animation '{loadedAnimation.Name}' with {loadedAnimation.BoneAnimations.Count} bone tracks");
            }
            else
            {
                LogFile.Write($"[ANIM-BROWSER] Failed to load animation from '{animationPath}'");
            }
        }
    }
}
