/*
 * Holds the verbose-only skeleton and skinning diagnostics for a character, the world-space weapon
 * trail endpoints, a check for attack animations, and teardown of pending loads and the legacy
 * animation request. Both diagnostic methods write through Core.LogFile only when verbose logging
 * is on, and each marks itself as done before its checks so its output appears once: the BigFemale
 * report once per character via a flag, the bone comparison once per body id recorded in
 * _loggedBodyTypeBones. The trail method builds a bounding box from the equipped right-hand
 * model's vertices, takes the two ends of its longest axis, and moves them through the same
 * attachment transform used for the weapon. Dispose clears the legacy animation state through
 * ResetLegacyAnimationRequest, then drops the pending task references and the animator and
 * equipment links.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;
using Microsoft.Xna.Framework.Content;

namespace RenraDex.Game.Rendering
{
    public partial class ManagedCharacter : IDisposable
    {
        /// <summary>
        /// Diagnostic logging for BigFemale skinning issues.
        /// </summary>
        public void LogBigFemaleSkinningDiagnostics()
        {
            // Guards run from cheapest to most specific. The flag is set before the animator and
            // model checks, so a character that is missing either writes its ERROR line once and
            // then returns silently on every later call.
            if (!Core.LogFile.Verbose) return;
            if (_body != 2002) return;
            if (_loggedBigFemaleSkinningDiagnostics) return;
            _loggedBigFemaleSkinningDiagnostics = true;

            Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN] ========== BigFemale Skinning Diagnostics ==========");
            Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN] UID={_uid}, Body={_body}, Mesh={_mesh}");

            if (_animator == null)
            {
                Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN] ERROR: No animator available");
                return;
            }

            if (_bodyModel == null)
            {
                Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN] ERROR: No body model available");
                return;
            }

            // The skeleton's bone count sets the range used below to flag vertices whose bone
            // index is invalid.
            var skeleton = _animator.Skeleton;
            Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN] Skeleton: {skeleton.Bones.Count} bones");
            Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN] Animation: {_animator.CurrentAnimation?.Name ?? "none"}");

            // Log bone hierarchy and transforms
            Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN] --- Bone Hierarchy (first 20) ---");
            // Only up to the first 20 bones are dumped. A 12-bone skeleton logs all 12, and a
            // 60-bone one logs bones 0 to 19.
            for (int i = 0; i < Math.Min(20, skeleton.Bones.Count); i++)
            {
                var bone = skeleton.Bones[i];
                var boneTransform = _animator.GetBoneTransform(i);
                var skinMatrix = _animator.GetSkinMatrix(i);
                
                // Decompose splits each matrix into scale, rotation and translation so the log can
                // show the scale and position parts. The skin matrix is decomposed the same way on
                // the next line.
                boneTransform.Decompose(out var boneScale, out var boneRot, out var boneTrans);
                skinMatrix.Decompose(out var skinScale, out var skinRot, out var skinTrans);
                
                Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN] Bone[{i}] '{bone.Name}' Parent={bone.ParentIndex}");
                Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN]   BoneTransform: Scale=({boneScale.X:F3},{boneScale.Y:F3},{boneScale.Z:F3}), Trans=({boneTrans.X:F1},{boneTrans.Y:F1},{boneTrans.Z:F1})");
                Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN]   SkinMatrix: Scale=({skinScale.X:F3},{skinScale.Y:F3},{skinScale.Z:F3}), Trans=({skinTrans.X:F1},{skinTrans.Y:F1},{skinTrans.Z:F1})");
                
                // Check for problematic scales (too small or too large)
                if (boneScale.X < 0.1f || boneScale.Y < 0.1f || boneScale.Z < 0.1f || 
                    boneScale.X > 10f || boneScale.Y > 10f || boneScale.Z > 10f)
                {
                    // Fires when any axis of the decomposed bone scale is below 0.1 or above 10.
                    // For example, (1, 0.05, 1) warns, while exactly 0.1 or 10 does not. The skin
                    // matrix check below uses the same bounds.
                    Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN]   WARNING: Unusual bone scale detected!");
                }
                if (skinScale.X < 0.1f || skinScale.Y < 0.1f || skinScale.Z < 0.1f || 
                    skinScale.X > 10f || skinScale.Y > 10f || skinScale.Z > 10f)
                {
                    Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN]   WARNING: Unusual skin matrix scale detected!");
                }
            }

            // Log mesh skinning info
            Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN] --- Mesh Vertex Weights ---");
            foreach (var mesh in _bodyModel.Meshes)
            {
                // Meshes with null or empty SourceVertices are reported and skipped. This
                // guarantees the weight loop runs at least once, so the min/max sentinels below
                // are always replaced by real weights before they are logged.
                if (mesh.SourceVertices == null || mesh.SourceVertices.Length == 0)
                {
                    Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN] Mesh '{mesh.Name}': No source vertices");
                    continue;
                }
                
                // Analyze bone weight distribution
                var boneUsage = new System.Collections.Generic.Dictionary<int, int>();
                int invalidBoneCount = 0;
                int zeroWeightCount = 0;
                float minWeight = float.MaxValue;
                float maxWeight = float.MinValue;
                
                foreach (var vert in mesh.SourceVertices)
                {
                    // Only the first bone index and weight of each vertex are examined. The
                    // dictionary becomes a histogram of how many vertices name each BoneIndex1.
                    int boneIdx = (int)vert.BoneIndex1;
                    if (!boneUsage.ContainsKey(boneIdx)) boneUsage[boneIdx] = 0;
                    boneUsage[boneIdx]++;
                    
                    // An out-of-range index is still added to the histogram. It is also counted
                    // here, so the log shows both where the index points and how many vertices are
                    // affected.
                    if (boneIdx < 0 || boneIdx >= skeleton.Bones.Count)
                        invalidBoneCount++;
                    
                    // Weights under 0.01 count as zero. For example, 0.005 is counted and 0.01 is
                    // not.
                    if (vert.BoneWeight1 < 0.01f)
                        zeroWeightCount++;
                    
                    minWeight = Math.Min(minWeight, vert.BoneWeight1);
                    maxWeight = Math.Max(maxWeight, vert.BoneWeight1);
                }
                
                Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN] Mesh '{mesh.Name}': {mesh.SourceVertices.Length} verts, {boneUsage.Count} unique bones");
                Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN]   Weight range: [{minWeight:F3}, {maxWeight:F3}], ZeroWeight={zeroWeightCount}, InvalidBone={invalidBoneCount}");
                
                // Log top used bones
                foreach (var kv in boneUsage.OrderByDescending(kv => kv.Value).Take(5))
                {
                    // Keys at or past the skeleton's bone count print as INVALID instead of
                    // indexing past the list.
                    string boneName = kv.Key < skeleton.Bones.Count ? skeleton.Bones[kv.Key].Name : "INVALID";
                    Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN]   Bone[{kv.Key}] '{boneName}': {kv.Value} vertices");
                }
                
                // Log a few sample vertices with their skinning info
                Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN]   Sample vertices:");
                // The sample skinned position applies the mesh's initial matrix and then the skin
                // matrix of the first bone alone, as if its weight were 1. For example, a vertex
                // at (0,10,0) with an identity initial matrix and a skin translation of (5,0,0)
                // logs (5,10,0).
                var initialMatrix = mesh.InitialMatrix;
                for (int i = 0; i < Math.Min(5, mesh.SourceVertices.Length); i++)
                {
                    var vert = mesh.SourceVertices[i];
                    int boneIdx = (int)vert.BoneIndex1;
                    
                    // Indices at or beyond the animator's bone count fall back to the identity
                    // matrix, so the sample stays printable.
                    Matrix skinMatrix = boneIdx < _animator.BoneCount 
                        ? _animator.GetSkinMatrix(boneIdx) 
                        : Matrix.Identity;
                    
                    var skinnedPos = Vector3.Transform(vert.Position, initialMatrix * skinMatrix);
                    
                    Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN]     Vert[{i}]: Pos=({vert.Position.X:F1},{vert.Position.Y:F1},{vert.Position.Z:F1}), " +
                                              $"Bone={boneIdx}, Weight={vert.BoneWeight1:F2}, " +
                                              $"Skinned=({skinnedPos.X:F1},{skinnedPos.Y:F1},{skinnedPos.Z:F1})");
                }
            }
            
            // Check specific head bone transform
            int headBoneIdx = 6; // Default head bone
            // The head bone is 6 unless BodyTypeHeadBone has an entry for this body id. The
            // bone-count check below keeps a configured index outside the skeleton from being
            // read.
            if (BodyTypeHeadBone.TryGetValue((int)_body, out int confHeadBone)) headBoneIdx = confHeadBone;
            
            if (headBoneIdx < skeleton.Bones.Count)
            {
                var headBone = skeleton.Bones[headBoneIdx];
                var headBoneTransform = _animator.GetBoneTransform(headBoneIdx);
                var headSkinMatrix = _animator.GetSkinMatrix(headBoneIdx);
                
                headBoneTransform.Decompose(out var headBoneScale, out var headBoneRot, out var headBoneTrans);
                
                // Convert quaternion to euler for readability
                var headEuler = QuaternionToEuler(headBoneRot);
                
                Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN] --- Head Bone Analysis (bone {headBoneIdx}) ---");
                Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN] HeadBone '{headBone.Name}': Parent={headBone.ParentIndex}");
                Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN]   Scale=({headBoneScale.X:F3},{headBoneScale.Y:F3},{headBoneScale.Z:F3})");
                Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN]   Translation=({headBoneTrans.X:F1},{headBoneTrans.Y:F1},{headBoneTrans.Z:F1})");
                Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN]   Rotation (euler)=({headEuler.X:F1},{headEuler.Y:F1},{headEuler.Z:F1})");
                
                // Warns when the magnitude of any Euler component returned by QuaternionToEuler
                // exceeds 45. For example, (10, 50, 0) triggers it and (45, 0, 0) does not.
                if (Math.Abs(headEuler.X) > 45f || Math.Abs(headEuler.Y) > 45f || Math.Abs(headEuler.Z) > 45f)
                {
                    Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN]   WARNING: Head bone has significant rotation - this may cause hair to appear flat/cardboard!");
                }
            }

            Core.LogFile.WriteVerbose($"[BIGFEMALE-SKIN] ========== End BigFemale Diagnostics ==========");
        }

        /// <summary>
        /// Comprehensive diagnostic logging for body type bone analysis.
        /// Logs all bones, mesh info, vertex counts, and hierarchy for each body type.
        /// </summary>
        public void LogBodyTypeBoneDiagnostics()
        {
            // The body id is recorded before the animator and model checks, so a body type lacking
            // either logs its ERROR once per id.
            if (!Core.LogFile.Verbose) return;
            int bodyId = (int)_body;
            if (_loggedBodyTypeBones.Contains(bodyId)) return;
            _loggedBodyTypeBones.Add(bodyId);
            
            // Only the four listed ids get names. Any other id is labelled Unknown followed by the
            // number.
            string bodyTypeName = bodyId switch
            {
                2001 => "SmallFemale",
                2002 => "BigFemale",
                1003 => "SmallMale",
                1004 => "BigMale",
                _ => $"Unknown({bodyId})"
            };
            
            Core.LogFile.WriteVerbose($"[BONE-COMPARE] ========== {bodyTypeName} (Body {bodyId}) Bone Structure ==========");
            
            if (_animator == null)
            {
                Core.LogFile.WriteVerbose($"[BONE-COMPARE] ERROR: No animator available for {bodyTypeName}");
                return;
            }
            
            if (_bodyModel == null)
            {
                Core.LogFile.WriteVerbose($"[BONE-COMPARE] ERROR: No body model available for {bodyTypeName}");
                return;
            }
            
            var skeleton = _animator.Skeleton;
            Core.LogFile.WriteVerbose($"[BONE-COMPARE] [{bodyTypeName}] Total bones: {skeleton.Bones.Count}");
            
            // Get head bone from configuration
            int configuredHeadBone = 6;
            if (BodyTypeHeadBone.TryGetValue(bodyId, out int hb)) configuredHeadBone = hb;
            Core.LogFile.WriteVerbose($"[BONE-COMPARE] [{bodyTypeName}] Configured head bone: {configuredHeadBone}");
            
            // Log all bones with their hierarchy and transforms
            Core.LogFile.WriteVerbose($"[BONE-COMPARE] [{bodyTypeName}] --- Full Bone Hierarchy ---");
            for (int i = 0; i < skeleton.Bones.Count; i++)
            {
                var bone = skeleton.Bones[i];
                var boneTransform = _animator.GetBoneTransform(i);
                
                boneTransform.Decompose(out var boneScale, out var boneRot, out var boneTrans);
                var euler = QuaternionToEuler(boneRot);
                
                // Markers are exclusive and checked in order. If the configured head bone is 0, it
                // shows HEAD rather than ROOT. Hand and foot use case-insensitive substring
                // matches on the bone name.
                string marker = "";
                if (i == configuredHeadBone) marker = " [HEAD]";
                else if (i == 0) marker = " [ROOT]";
                else if (bone.Name.Contains("hand", StringComparison.OrdinalIgnoreCase)) marker = " [HAND]";
                else if (bone.Name.Contains("foot", StringComparison.OrdinalIgnoreCase)) marker = " [FOOT]";
                
                Core.LogFile.WriteVerbose($"[BONE-COMPARE] [{bodyTypeName}] Bone[{i:D2}] '{bone.Name}' Parent={bone.ParentIndex:D2}{marker}");
                Core.LogFile.WriteVerbose($"[BONE-COMPARE] [{bodyTypeName}]   Scale=({boneScale.X:F3},{boneScale.Y:F3},{boneScale.Z:F3}) Trans=({boneTrans.X:F1},{boneTrans.Y:F1},{boneTrans.Z:F1}) Rot=({euler.X:F1},{euler.Y:F1},{euler.Z:F1})");
            }
            
            // Log mesh info and bone usage
            Core.LogFile.WriteVerbose($"[BONE-COMPARE] [{bodyTypeName}] --- Mesh Info ---");
            foreach (var mesh in _bodyModel.Meshes)
            {
                // A null vertex array is reported as 0 vertices, and such a mesh skips the usage
                // analysis.
                int vertexCount = mesh.SourceVertices?.Length ?? 0;
                Core.LogFile.WriteVerbose($"[BONE-COMPARE] [{bodyTypeName}] Mesh '{mesh.Name}': {vertexCount} vertices");
                
                if (mesh.SourceVertices != null && mesh.SourceVertices.Length > 0)
                {
                    // Analyze bone usage
                    var boneUsage = new System.Collections.Generic.Dictionary<int, int>();
                    foreach (var vert in mesh.SourceVertices)
                    {
                        int boneIdx = (int)vert.BoneIndex1;
                        if (!boneUsage.ContainsKey(boneIdx)) boneUsage[boneIdx] = 0;
                        boneUsage[boneIdx]++;
                    }
                    
                    // Lists the ten bones that own the most vertices, with each one's share of the
                    // mesh. For example, 250 of 1000 vertices prints 25.0%.
                    foreach (var kv in boneUsage.OrderByDescending(kv => kv.Value).Take(10))
                    {
                        string boneName = kv.Key < skeleton.Bones.Count ? skeleton.Bones[kv.Key].Name : "INVALID";
                        Core.LogFile.WriteVerbose($"[BONE-COMPARE] [{bodyTypeName}]   Bone[{kv.Key:D2}] '{boneName}': {kv.Value} verts ({100.0*kv.Value/mesh.SourceVertices.Length:F1}%)");
                    }
                }
            }
            
            // Log mesh bone parent indices if available
            if (_bodyModel.Meshes.Count > 0 && _bodyModel.Meshes[0].BoneParentIndices != null && _bodyModel.Meshes[0].BoneParentIndices.Count > 0)
            {
                // Only the first mesh's BoneParentIndices are printed, capped at 20 entries.
                Core.LogFile.WriteVerbose($"[BONE-COMPARE] [{bodyTypeName}] --- Mesh Bone Parent Indices ---");
                var parentIndices = _bodyModel.Meshes[0].BoneParentIndices;
                for (int i = 0; i < Math.Min(20, parentIndices.Count); i++)
                {
                    Core.LogFile.WriteVerbose($"[BONE-COMPARE] [{bodyTypeName}] MeshParent[{i:D2}] = {parentIndices[i]}");
                }
            }
            else
            {
                Core.LogFile.WriteVerbose($"[BONE-COMPARE] [{bodyTypeName}] No mesh bone parent indices available");
            }
            
            Core.LogFile.WriteVerbose($"[BONE-COMPARE] ========== End {bodyTypeName} Bone Structure ==========");
        }

        public bool IsInAttackAnimation()
        {
            // True only for the four Attack animation types.
            return _currentAnimation == AnimationType.Attack1
                || _currentAnimation == AnimationType.Attack2
                || _currentAnimation == AnimationType.Attack3
                || _currentAnimation == AnimationType.Attack4;
        }

        /// <summary>
        /// Returns the weapon tip and base positions in world space, computed from the current
        /// animation pose. Returns false if no weapon is equipped or the attachment bone can't be found.
        /// </summary>
        public bool GetWeaponTrailPositions(Matrix baseWorld, out Vector3 tipPosition, out Vector3 basePosition)
        {
            // Both outputs are zeroed first, so every false return leaves them at Vector3.Zero.
            tipPosition = Vector3.Zero;
            basePosition = Vector3.Zero;

            if (_animator == null || _equipmentSystem == null)
                return false;

            var weapon = _equipmentSystem.GetEquippedItem(EquipmentSlot.RightHand);
            if (weapon == null || weapon.Model == null)
                return false;

            // The attachment index must fall inside the animator's bone range. Otherwise no trail
            // is produced.
            int attachBone = _equipmentSystem.GetAttachmentBoneIndex(EquipmentSlot.RightHand);
            if (attachBone < 0 || attachBone >= _animator.BoneCount)
                return false;

            bool canMirror = true;
            // When MirrorModelX is set, local X is flipped before baseWorld is applied, and that
            // mirrored matrix is what GetAttachmentTransform receives.
            Matrix renderWorld = canMirror && SkinnedModelRenderer.MirrorModelX
                ? Matrix.CreateScale(-1f, 1f, 1f) * baseWorld
                : baseWorld;
            Matrix attachTransform = GetAttachmentTransform(EquipmentSlot.RightHand, renderWorld, weapon.Model, weapon.ItemId);

            // The box is accumulated in the weapon model's local space over the vertices of every
            // mesh. Meshes without source vertices add nothing.
            Vector3 minBounds = new Vector3(float.MaxValue);
            Vector3 maxBounds = new Vector3(float.MinValue);

            foreach (var mesh in weapon.Model.Meshes)
            {
                if (mesh.SourceVertices != null)
                {
                    foreach (var vertex in mesh.SourceVertices)
                    {
                        minBounds = Vector3.Min(minBounds, vertex.Position);
                        maxBounds = Vector3.Max(maxBounds, vertex.Position);
                    }
                }
            }

            // If no mesh supplied a vertex, the minimum X is still MaxValue, and no trail can be
            // derived.
            if (minBounds.X == float.MaxValue)
                return false;

            Vector3 dimensions = maxBounds - minBounds;
            Vector3 center = (minBounds + maxBounds) * 0.5f;

            Vector3 localTip, localBase;
            // The tip and base are the max and min ends of the longest box axis, centered on the
            // other two axes. Ties favour Y, then X. For a box measuring 0.2 by 1.5 by 0.1, the
            // tip is (center.X, maxBounds.Y, center.Z).
            if (dimensions.Y >= dimensions.X && dimensions.Y >= dimensions.Z)
            {
                localTip = new Vector3(center.X, maxBounds.Y, center.Z);
                localBase = new Vector3(center.X, minBounds.Y, center.Z);
            }
            else if (dimensions.X >= dimensions.Y && dimensions.X >= dimensions.Z)
            {
                localTip = new Vector3(maxBounds.X, center.Y, center.Z);
                localBase = new Vector3(minBounds.X, center.Y, center.Z);
            }
            else
            {
                localTip = new Vector3(center.X, center.Y, maxBounds.Z);
                localBase = new Vector3(center.X, center.Y, minBounds.Z);
            }

            // Transforming by the attachment transform places both local points where the weapon
            // is drawn in world space for the current pose.
            tipPosition = Vector3.Transform(localTip, attachTransform);
            basePosition = Vector3.Transform(localBase, attachTransform);
            return true;
        }

        public AnimationType CurrentAnimation => _currentAnimation;

        public void Dispose()
        {
            // The legacy request is cleared first. The pending task references are then dropped
            // without waiting on them, and the body texture id is reset to 0.
            ResetLegacyAnimationRequest();
            _pendingHairModelTask = null;
            _pendingHairTextureTask = null;
            _pendingBodyTextureTask = null;
            _pendingBodyTextureId = 0;
            _animator = null;
            _equipmentSystem = null;
        }

        public System.Collections.Generic.IEnumerable<WeaponGlowPosition> GetWeaponGlowPositions(WeaponGlowSystem glowSystem)
        {
            yield break;
        }

        /// <summary>
        /// True while a legacy plan exists, has not been published, and nothing is playing. A null
        /// animator also satisfies the last test, because the null-conditional read yields null.
        /// </summary>
        private bool IsInitialLegacyAnimationPending =>
            _legacyAnimationPlan != null
            && !_legacyAnimationPublished
            && _animator?.CurrentAnimation == null;

        private void ResetLegacyAnimationRequest()
        {
            _legacyAnimationPlan = null;
            _legacyAnimationTask = null;
            _legacyAnimationBody = null;
            // Together with the null assignments, setting the generation to -1 and clearing the
            // published flag makes IsInitialLegacyAnimationPending false until a new plan is set.
            _legacyAnimationGeneration = -1;
            _legacyAnimationPublished = false;
            _legacyInitialPoseReady = null;
        }
    }
}
