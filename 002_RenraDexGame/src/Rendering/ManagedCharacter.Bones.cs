using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using RenraDex.Core;
using RenraDex.Game;
using RenraDex.Game.Rendering.Effects;
using RenraDex.Game.UI;



using DiscordRPC;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// Character/Monster 3D ħ 
    /// </summary>
    public partial class ManagedCharacter : IDisposable
    {
        /// <summary>
        /// Get or compute weapon orientation correction by measuring mesh vertex distribution.
        /// Heuristic: the blade end (tip) has a distinct shape. We measure:
        ///   1. Distance from longest axis MIN vs MAX to the OBB center — the anchor is near one end
        ///   2. Cross-sectional thickness at each end — the blade is thinner than the handle
        /// This is geometry-based and works across all weapon types without hardcoded corrections.
        /// </summary>
        private static Matrix GetWeaponOrientationCorrection(LoadedModel model, int itemId)
        {
            if (model == null || model.Meshes.Count == 0) return Matrix.Identity;

            string modelName = model.Name ?? $"weapon_{itemId}";
            // The cache is keyed by model name, not item id, so every item sharing a model reuses
            // the first correction computed, including that first item's expected direction.
            if (_weaponOrientationCorrections.TryGetValue(modelName, out var cached))
                return cached;

            // Step 1: Expected blade direction from ItemId category
            int weaponClass = (itemId / 1000) % 1000;
            // The weapon class is the thousands group of the item id, e.g. 410123 / 1000 = 410,
            // then 410 % 1000 = 410. Classes not in the table fall back to +Y.
            if (!WeaponCategoryExpectedBladeDir.TryGetValue(weaponClass, out var expectedDir))
                expectedDir = Vector3.UnitY;

            // Step 2: Measure actual vertex distribution
            Vector3 min = new Vector3(float.MaxValue);
            // Min and max start at opposite extremes so the first vertex sets both bounds.
            Vector3 max = new Vector3(float.MinValue);
            int vertexCount = 0;

            foreach (var mesh in model.Meshes)
            {
                if (mesh.SourceVertices == null) continue;
                foreach (var v in mesh.SourceVertices)
                {
                    min = Vector3.Min(min, v.Position);
                    max = Vector3.Max(max, v.Position);
                    vertexCount++;
                }
            }

            // A model with no vertex data caches Identity, so later calls return early instead of
            // rescanning.
            if (vertexCount == 0)
            {
                _weaponOrientationCorrections[modelName] = Matrix.Identity;
                return Matrix.Identity;
            }

            Vector3 extent = max - min;
            Vector3 center = (min + max) * 0.5f;

            // Step 3: Find longest axis (OBB direction)
            int longestIdx = 0;
            float longestVal = extent.X;
            // The strict comparisons resolve ties toward the earlier axis, so a cube-shaped extent
            // picks X.
            if (extent.Y > longestVal) { longestIdx = 1; longestVal = extent.Y; }
            if (extent.Z > longestVal) { longestIdx = 2; longestVal = extent.Z; }

            Vector3 longestAxis = longestIdx switch
            {
                0 => Vector3.UnitX,
                1 => Vector3.UnitY,
                2 => Vector3.UnitZ,
                _ => Vector3.UnitY
            };

            // Step 4: Measure TWO independent heuristics about blade end:
            //   H1: Anchor proximity — the non-tip end is near the anchor
            //   H2: Thickness — blades are thinner than handles at their ends

            float minAxisVal, maxAxisVal;
            switch (longestIdx)
            {
                case 0: minAxisVal = min.X; maxAxisVal = max.X; break;
                case 1: minAxisVal = min.Y; maxAxisVal = max.Y; break;
                case 2: minAxisVal = min.Z; maxAxisVal = max.Z; break;
                default: minAxisVal = min.Y; maxAxisVal = max.Y; break;
            }

            // For example, an axis from -2 to 8 gives a length of 10 and an end band of 1.5.
            // Vertices below -0.5 count toward the min end and vertices above 6.5 toward the max
            // end.
            float axisLength = maxAxisVal - minAxisVal;
            // Use 15% of length as "end band" width for measuring properties at each end
            float endBand = axisLength * 0.15f;

            // Collect vertices and classify: near min end, near max end
            float sumThicknessMin = 0f, sumThicknessMax = 0f;
            int countMin = 0, countMax = 0;

            foreach (var mesh in model.Meshes)
            {
                if (mesh.SourceVertices == null) continue;
                foreach (var v in mesh.SourceVertices)
                {
                    float axisVal = longestIdx switch
                    {
                        0 => v.Position.X,
                        1 => v.Position.Y,
                        2 => v.Position.Z,
                        _ => v.Position.Y
                    };

                    // Cross-sectional distance from center axis
                    Vector3 offset = v.Position - center;
                    float crossSection = longestIdx switch
                    {
                        0 => MathF.Sqrt(offset.Y * offset.Y + offset.Z * offset.Z),
                        1 => MathF.Sqrt(offset.X * offset.X + offset.Z * offset.Z),
                        2 => MathF.Sqrt(offset.X * offset.X + offset.Y * offset.Y),
                        _ => 0f
                    };

                    // With bands of 15% each, the two ends never overlap. The else-if still
                    // guarantees each vertex is counted at most once, and middle vertices count
                    // toward neither end.
                    if (axisVal < minAxisVal + endBand)
                    {
                        sumThicknessMin += crossSection;
                        countMin++;
                    }
                    else if (axisVal > maxAxisVal - endBand)
                    {
                        sumThicknessMax += crossSection;
                        countMax++;
                    }
                }
            }

            // An empty band averages to 0, which makes that end look thinnest in the thickness
            // tests below.
            float avgThicknessMin = countMin > 0 ? sumThicknessMin / countMin : 0f;
            float avgThicknessMax = countMax > 0 ? sumThicknessMax / countMax : 0f;

            // H1: Anchor position on axis (0 = near min, 1 = near max)
            float anchorT = (0f - minAxisVal) / axisLength;
            // The anchor is the model origin. For example, min -2 and max 8 give (0 + 2) / 10 =
            // 0.2, which is below 0.3, so the blade is taken to point toward +axis. An origin
            // outside the bounds clamps to 0 or 1.
            anchorT = Math.Clamp(anchorT, 0f, 1f);

            // Absolute distance from origin (backup)
            float minDist = MathF.Abs(minAxisVal);
            float maxDist = MathF.Abs(maxAxisVal);

            // Combined decision: anchor-based first, then thickness fallback
            Vector3 actualBladeDir;
            string heuristicResult;
            // Anchor proximity takes priority. Thickness is only consulted when the origin lies in
            // the middle 40% of the axis.
            if (anchorT < 0.3f)
            {
                // Anchor near min end → blade at max end
                actualBladeDir = longestAxis;
                heuristicResult = "ANCHOR_NEAR_MIN";
            }
            else if (anchorT > 0.7f)
            {
                // Anchor near max end → blade at min end
                actualBladeDir = -longestAxis;
                heuristicResult = "ANCHOR_NEAR_MAX";
            }
            else if (avgThicknessMin < avgThicknessMax * 0.9f)
            {
                // Min end significantly thinner → min end is blade tip
                actualBladeDir = -longestAxis;
                heuristicResult = "THICKNESS_MIN_THINNER";
            }
            else if (avgThicknessMax < avgThicknessMin * 0.9f)
            {
                // Max end significantly thinner → max end is blade tip
                actualBladeDir = longestAxis;
                heuristicResult = "THICKNESS_MAX_THINNER";
            }
            else
            {
                // No clear signal — fallback to distance from origin
                actualBladeDir = maxDist > minDist ? longestAxis : -longestAxis;
                heuristicResult = "DIST_FALLBACK";
            }

            // Step 5: Compute correction matrix to rotate actual blade dir to expected
            Matrix correction = Matrix.Identity;
            // Both vectors are unit length, so the dot product is the cosine of the angle between
            // them. 1 means aligned and -1 means opposite.
            float alignment = Vector3.Dot(actualBladeDir, expectedDir);

            // For opposite vectors the cross product is near zero, so no axis can be taken from
            // it. UnitX is used as the axis for the half turn.
            if (alignment < -0.9f)
            {
                // Nearly opposite directions — 180 degree rotation needed
                Vector3 rotAxis = Vector3.Cross(actualBladeDir, expectedDir);
                if (rotAxis.LengthSquared() < 0.001f)
                    rotAxis = Vector3.UnitX;
                else
                    rotAxis = Vector3.Normalize(rotAxis);

                // Any axis perpendicular to the blade gives a 180° turn that maps the direction
                // onto its opposite.
                correction = Matrix.CreateFromAxisAngle(rotAxis, MathF.PI);
            }
            else if (alignment < 0.9f)
            {
                // Different directions — rotate actual toward expected
                Vector3 rotAxis = Vector3.Cross(actualBladeDir, expectedDir);
                // A near-zero cross product here leaves the correction as Identity.
                if (rotAxis.LengthSquared() > 0.001f)
                {
                    rotAxis = Vector3.Normalize(rotAxis);
                    // The clamp keeps float rounding just past ±1 from sending Acos to NaN.
                    float angle = MathF.Acos(Math.Clamp(alignment, -1f, 1f));
                    correction = Matrix.CreateFromAxisAngle(rotAxis, angle);
                }
            }
            // If alignment >= 0.9, no correction needed

            _weaponOrientationCorrections[modelName] = correction;

            // Diagnostic logging (once per weapon type)
            if (!_loggedWeaponOrientation.Contains(modelName))
            {
                // Each model name is logged only once, even though the correction itself is cached
                // separately.
                _loggedWeaponOrientation.Add(modelName);
                // Uses the same ±0.9 thresholds as the branches above, so the label matches the
                // correction that was built.
                string corrType = alignment < -0.9f ? "180° FLIP" : alignment < 0.9f ? "ANGLE FIX" : "NONE";
                LogFile.Write($"[C3] WEAPON ORIENT: ItemId={itemId}, Class={weaponClass}, " +
                    $"LongestAxis={longestIdx}, ActualDir=({actualBladeDir.X:F2},{actualBladeDir.Y:F2},{actualBladeDir.Z:F2}), " +
                    $"ExpectedDir=({expectedDir.X:F2},{expectedDir.Y:F2},{expectedDir.Z:F2}), " +
                    $"Alignment={alignment:F3}, Correction={corrType}, Heuristic={heuristicResult}, " +
                    $"AnchorT={anchorT:F2}, MinDist={minDist:F2}, MaxDist={maxDist:F2}, " +
                    $"MinThickness={avgThicknessMin:F2}, MaxThickness={avgThicknessMax:F2}");
            }

            return correction;
        }

        // --- Diagnostic debug accessors ---

        /// <summary>Number of skeleton bones (0 if no skeleton/animator)</summary>
        public int GetBoneCount()
        {
            // Returns 0 when no animator is present, so callers can loop to this count without a
            // null check.
            return _animator?.BoneCount ?? 0;
        }

        /// <summary>Get the currently configured right-hand bone index</summary>
        public int GetCurrentRightHandBoneIndex()
        {
            // A missing equipment system also reports 0, which cannot be told apart from a real
            // bone index 0.
            return _equipmentSystem?.GetRightHandBoneIndex() ?? 0; // Default to 0 if not set
        }

        /// <summary>
        /// Get the bone name for a given bone index (falls back to "Bone_N")
        /// Uses mesh skeleton bone names for proper bone naming
        /// </summary>
        public string GetBoneName(int boneIndex)
        {
            // Use skeleton bone names instead of hardcoded names
            if (_bodyModel?.Skeleton?.Bones is { } bones && boneIndex >= 0 && boneIndex < bones.Count)
            {
                // Falls back to a generated name when the bone's own name is null, as well as when
                // the index is out of range.
                return bones[boneIndex].Name ?? $"Bone_{boneIndex}";
            }
            return $"Bone_{boneIndex}";
        }

        /// <summary>Set the right-hand bone index at runtime for debugging</summary>
        public void SetRightHandBoneIndex(int boneIndex)
        {
            _equipmentSystem?.SetRightHandBoneIndex(boneIndex);
        }

        /// <summary>
        /// Get bone world position using the SkinnedModelRenderer's formula.
        /// This uses the same calculation as character rendering and bone visualization.
        /// </summary>
        /// <param name="boneIndex">Bone index</param>
        /// <param name="baseWorld">Base world transform (from CalculateWorldTransform)</param>
        /// <returns>Bone position in world space</returns>
        public Vector3 GetBoneWorldPosition(int boneIndex, Matrix baseWorld)
        {
            // Bad input returns Vector3.Zero, which is also a legal bone position, so the result
            // alone does not signal failure.
            if (_animator == null || boneIndex < 0 || boneIndex >= _animator.BoneCount)
                return Vector3.Zero;

            var bodyInitialMatrix = GetBodyInitialMatrix();
            var boneTransform = _animator.GetBoneTransform(boneIndex);
            // With MonoGame's row-vector convention, the body InitialMatrix is applied first and
            // the animated bone transform second.
            var combinedMatrix = bodyInitialMatrix * boneTransform;

            // Extract bone position relative to model origin
            var localBonePosition = combinedMatrix.Translation;

            // Apply X-mirror if needed (matches modern renderer's per-vertex mirroring).
            // Modern models have embedded negative scale in InitialMatrix, so they don't need this.
            if (SkinnedModelRenderer.MirrorModelX)
            {
                // A null body model counts as not modern and is therefore mirrored, matching the
                // needsMirror rule in GetAllBoneWorldPositions.
                bool isModern = _bodyModel != null && _bodyModel.SourceFormat == ModelSourceFormat.Modern;
                if (!isModern)
                    localBonePosition.X = -localBonePosition.X;
            }

            // Apply world transform to get final world position
            return Vector3.Transform(localBonePosition, baseWorld);
        }

        /// <summary>
        /// Get all bone world positions in a single call.
        /// More efficient than calling GetBoneWorldPosition once per bone.
        /// </summary>
        /// <param name="baseWorld">Base world transform</param>
        /// <returns>Array of bone positions in world space</returns>
        public Vector3[] GetAllBoneWorldPositions(Matrix baseWorld)
        {
            if (_animator == null)
                return Array.Empty<Vector3>();

            var bodyInitialMatrix = GetBodyInitialMatrix();
            // The mirror decision is computed once here and must stay equal to the per-bone rule
            // in GetBoneWorldPosition.
            bool needsMirror = SkinnedModelRenderer.MirrorModelX &&
                               (_bodyModel == null || _bodyModel.SourceFormat != ModelSourceFormat.Modern);

            // The array index equals the bone index, so the result lines up with
            // GetBoneParentIndices only while both skeletons have the same bone order.
            var positions = new Vector3[_animator.BoneCount];
            for (int i = 0; i < _animator.BoneCount; i++)
            {
                var boneTransform = _animator.GetBoneTransform(i);
                var combinedMatrix = bodyInitialMatrix * boneTransform;

                var localBonePosition = combinedMatrix.Translation;
                if (needsMirror)
                    localBonePosition.X = -localBonePosition.X;

                positions[i] = Vector3.Transform(localBonePosition, baseWorld);
            }

            return positions;
        }

        /// <summary>
        /// Get the body mesh's InitialMatrix (first mesh, typically Body001).
        /// This is used to check if model scaling affects bone positions.
        /// </summary>
        /// <returns>The InitialMatrix of the first body mesh (typically Body001), or Identity if no meshes</returns>
        public Matrix GetBodyInitialMatrix()
        {
            // Only the first mesh's InitialMatrix is used for every bone, so a body whose meshes
            // carry different InitialMatrix values uses mesh 0's.
            if (_bodyModel == null || _bodyModel.Meshes.Count == 0)
                return Matrix.Identity;

            // First mesh is typically Body001
            return _bodyModel.Meshes[0].InitialMatrix;
        }

        /// <summary>
        /// Get the parent bone indices for all bones in the skeleton.
        /// Returns -1 for root bones (no parent).
        /// </summary>
        public int[] GetBoneParentIndices()
        {
            if (_bodyModel?.Skeleton == null)
                return Array.Empty<int>();

            // The length follows the mesh skeleton, which can differ from the animator's BoneCount
            // used by GetAllBoneWorldPositions.
            var parentIndices = new int[_bodyModel.Skeleton.Bones.Count];
            for (int i = 0; i < _bodyModel.Skeleton.Bones.Count; i++)
            {
                // A negative value marks a root bone.
                parentIndices[i] = _bodyModel.Skeleton.Bones[i].ParentIndex;
            }
            return parentIndices;
        }

        /// <summary>
        /// Get the base world transform matrix used for rendering this character.
        /// This includes scale, rotation, and translation to match SkinnedModelRenderer's calculation.
        /// </summary>
        /// <param name="worldPosition">World position of character</param>
        /// <param name="rotation">Character rotation in radians</param>
        /// <param name="modelScale">Model scale factor</param>
        /// <returns>Base world transform matrix</returns>
        public Matrix GetBaseWorldTransform(Vector3 worldPosition, float rotation, float modelScale = 1.0f)
        {
            // Must match SkinnedModelRenderer.CalculateWorldTransform exactly
            return Matrix.CreateScale(modelScale) *
                   CharacterModelManager.GetModelRotation() *
                   Matrix.CreateRotationY(rotation) *
                   Matrix.CreateTranslation(worldPosition);
        }

        /// <summary>
        /// Diagnostic logging for bone positions vs skinned positions.
        /// Helps debug bone position extraction issues.
        /// </summary>
        /// <param name="boneIndex">Bone index to analyze (default: 15 = HandRight)</param>
        public void LogBoneVsSkinMatrixDiagnostics(int boneIndex = 15)
        {
            // Returns before touching any model data, so calling this costs nothing when verbose
            // logging is off.
            if (!LogFile.Verbose) return;

            if (_animator == null || _bodyModel == null)
            {
                LogFile.WriteVerbose($"[BONE-DIAG] Cannot log diagnostics: animator={_animator != null}, bodyModel={_bodyModel != null}");
                return;
            }

            // The animator's BoneCount is checked here and the mesh skeleton's count just below,
            // because the two are independent and the index must be valid in both.
            if (boneIndex < 0 || boneIndex >= _animator.BoneCount)
            {
                LogFile.WriteVerbose($"[BONE-DIAG] Invalid bone index {boneIndex}, BoneCount={_animator.BoneCount}");
                return;
            }

            var skeleton = _bodyModel.Skeleton;
            if (skeleton == null || boneIndex >= skeleton.Bones.Count)
            {
                LogFile.WriteVerbose($"[BONE-DIAG] No skeleton or invalid bone index");
                return;
            }

            var bone = skeleton.Bones[boneIndex];
            var initialMatrix = GetBodyInitialMatrix();

            // Detailed InitialMatrix analysis
            LogFile.WriteVerbose($"[BONE-DIAG] === InitialMatrix Analysis ===");
            LogFile.WriteVerbose($"[BONE-DIAG] InitMatrix full 4x4:");
            LogMatrix4x4(initialMatrix, "[BONE-DIAG]   ");

            // Decompose fails on matrices that cannot be split into scale, rotation and
            // translation. The else branch logs that instead of throwing.
            if (initialMatrix.Decompose(out var initScale, out var initRot, out var initTrans))
            {
                LogFile.WriteVerbose($"[BONE-DIAG] InitMatrix Decomposed: Scale=({initScale.X:F4},{initScale.Y:F4},{initScale.Z:F4}), Trans=({initTrans.X:F2},{initTrans.Y:F2},{initTrans.Z:F2})");
                var initRotEuler = QuaternionToEuler(initRot);
                LogFile.WriteVerbose($"[BONE-DIAG] InitMatrix Rotation (degrees): ({initRotEuler.X:F1},{initRotEuler.Y:F1},{initRotEuler.Z:F1})");
            }
            else
            {
                LogFile.WriteVerbose($"[BONE-DIAG] InitMatrix Decompose FAILED (singular matrix?)");
            }

            // Log ALL mesh InitialMatrix values
            LogFile.WriteVerbose($"[BONE-DIAG] === All Mesh InitialMatrix Values ===");
            LogFile.WriteVerbose($"[BONE-DIAG] BodyModel has {_bodyModel.Meshes.Count} meshes");
            for (int i = 0; i < _bodyModel.Meshes.Count; i++)
            {
                var mesh = _bodyModel.Meshes[i];
                var meshInitMatrix = mesh.InitialMatrix;
                // Meshes whose InitialMatrix cannot be decomposed are skipped silently.
                if (meshInitMatrix.Decompose(out var meshScale, out var meshRot, out var meshTrans))
                {
                    LogFile.WriteVerbose($"[BONE-DIAG] Mesh[{i}] '{mesh.Name}': Scale=({meshScale.X:F4},{meshScale.Y:F4},{meshScale.Z:F4}), Trans=({meshTrans.X:F2},{meshTrans.Y:F2},{meshTrans.Z:F2})");
                }
            }

            // Compare BoneTransform vs SkinMatrix
            var boneTransform = _animator.GetBoneTransform(boneIndex);
            var skinMatrix = _animator.GetSkinMatrix(boneIndex);
            var bindPose = bone.BindPose;
            var invBindPose = bone.InverseBindPose;

            // Log specific bone's full info
            var boneTransTrans = boneTransform.Translation;
            var skinMatrixTrans = skinMatrix.Translation;
            var combinedBoneTrans = (initialMatrix * boneTransform).Translation;
            var combinedSkinTrans = (initialMatrix * skinMatrix).Translation;
            // Both multiplication orders are logged because matrix products do not commute.
            // Comparing each to BoneTransform shows which order reproduces the bone position.
            var derivedFromSkinMinusBind = (skinMatrix * bindPose).Translation;
            var derivedFromBindMinusSkin = (bindPose * skinMatrix).Translation;

            LogFile.WriteVerbose($"[BONE-DIAG] === Bone {boneIndex} ({bone.Name}) Transform Diagnostics ===");
            LogFile.WriteVerbose($"[BONE-DIAG] BoneTransform.Translation: ({boneTransTrans.X:F2}, {boneTransTrans.Y:F2}, {boneTransTrans.Z:F2})");
            LogFile.WriteVerbose($"[BONE-DIAG] SkinMatrix.Translation: ({skinMatrixTrans.X:F2}, {skinMatrixTrans.Y:F2}, {skinMatrixTrans.Z:F2})");
            LogFile.WriteVerbose($"[BONE-DIAG] BindPose.Translation: ({bindPose.Translation.X:F2}, {bindPose.Translation.Y:F2}, {bindPose.Translation.Z:F2})");
            LogFile.WriteVerbose($"[BONE-DIAG] (InitMatrix * BoneTransform).Translation: ({combinedBoneTrans.X:F2}, {combinedBoneTrans.Y:F2}, {combinedBoneTrans.Z:F2})");
            LogFile.WriteVerbose($"[BONE-DIAG] (InitMatrix * SkinMatrix).Translation: ({combinedSkinTrans.X:F2}, {combinedSkinTrans.Y:F2}, {combinedSkinTrans.Z:F2})");
            LogFile.WriteVerbose($"[BONE-DIAG] Reconstructed (skin * bind): ({derivedFromSkinMinusBind.X:F2}, {derivedFromSkinMinusBind.Y:F2}, {derivedFromSkinMinusBind.Z:F2})");
            LogFile.WriteVerbose($"[BONE-DIAG] Reconstructed (bind * skin): ({derivedFromBindMinusSkin.X:F2}, {derivedFromBindMinusSkin.Y:F2}, {derivedFromBindMinusSkin.Z:F2})");

            // Calculate distances
            var skinMinusBindDist = Vector3.Distance(derivedFromSkinMinusBind, boneTransTrans);
            var bindMinusSkinDist = Vector3.Distance(derivedFromBindMinusSkin, boneTransTrans);
            LogFile.WriteVerbose($"[BONE-DIAG] Distance from BoneTransform: skin*bind={skinMinusBindDist:F4}, bind*skin={bindMinusSkinDist:F4}");

            // Check parent chain
            var animatorSkeleton = _animator.Skeleton;
            // The animator's skeleton is checked separately from the mesh skeleton, so a
            // difference in parent links between the two shows up in the log.
            if (boneIndex < animatorSkeleton.Bones.Count)
            {
                var animatorBone = animatorSkeleton.Bones[boneIndex];
                // The parent index is range-checked before use. A negative or out-of-range index
                // is reported as a root bone.
                if (animatorBone.ParentIndex >= 0 && animatorBone.ParentIndex < animatorSkeleton.Bones.Count)
                {
                    var parentAnimBone = animatorSkeleton.Bones[animatorBone.ParentIndex];
                    var parentTransform = _animator.GetBoneTransform(animatorBone.ParentIndex);
                    LogFile.WriteVerbose($"[BONE-DIAG] Parent (from animator): {animatorBone.ParentIndex} ({parentAnimBone.Name}), ParentTransform.Translation: ({parentTransform.Translation.X:F2}, {parentTransform.Translation.Y:F2}, {parentTransform.Translation.Z:F2})");
                }
                else
                {
                    LogFile.WriteVerbose($"[BONE-DIAG] Parent (from animator): None (root bone), ParentIndex={animatorBone.ParentIndex}");
                }
            }

            // Check skeleton parent chain for comparison
            if (bone.ParentIndex >= 0 && bone.ParentIndex < skeleton.Bones.Count)
            {
                var skeletonParent = skeleton.Bones[bone.ParentIndex];
                LogFile.WriteVerbose($"[BONE-DIAG] Parent (from mesh): {bone.ParentIndex} ({skeletonParent.Name})");
            }
            else
            {
                LogFile.WriteVerbose($"[BONE-DIAG] Parent (from mesh): None (root bone), ParentIndex={bone.ParentIndex}");
            }

            // Matrix comparison summary
            LogFile.WriteVerbose($"[BONE-DIAG] BoneTransform 4x4:");
            LogMatrix4x4(boneTransform, "[BONE-DIAG]   ");
            LogFile.WriteVerbose($"[BONE-DIAG] SkinMatrix 4x4:");
            LogMatrix4x4(skinMatrix, "[BONE-DIAG]   ");
            LogFile.WriteVerbose($"[BONE-DIAG] BindPose 4x4:");
            LogMatrix4x4(bindPose, "[BONE-DIAG]   ");
            LogFile.WriteVerbose($"[BONE-DIAG] InverseBindPose 4x4:");
            LogMatrix4x4(invBindPose, "[BONE-DIAG]   ");

            // Try to find a vertex influenced by this bone and transform it
            // This helps verify if the rendered position matches our calculations
            if (_bodyModel.Meshes.Count > 0)
            {
                // Only mesh 0 is searched.
                var mesh = _bodyModel.Meshes[0];
                if (mesh.SourceVertices != null && mesh.SourceVertices.Length > 0)
                {
                    // Find first vertex influenced by our bone
                    for (int i = 0; i < Math.Min(mesh.SourceVertices.Length, 100); i++)
                    {
                        // At most the first 100 vertices are checked, and only the primary bone
                        // slot with a weight above 0.5, so this section may log nothing.
                        var v = mesh.SourceVertices[i];
                        int boneIdx = (int)v.BoneIndex1;
                        if (boneIdx == boneIndex && v.BoneWeight1 > 0.5f)
                        {
                            var originalPos = v.Position;

                            // Transform using our SkinMatrix approach
                            var skinnedPos = Vector3.Transform(originalPos, initialMatrix * skinMatrix);

                            LogFile.WriteVerbose($"[BONE-DIAG] TEST VERTEX: Original=({originalPos.X:F2},{originalPos.Y:F2},{originalPos.Z:F2}), Skinned=({skinnedPos.X:F2},{skinnedPos.Y:F2},{skinnedPos.Z:F2})");
                            LogFile.WriteVerbose($"[BONE-DIAG] TEST VERTEX: BoneIndex={boneIdx}, Weight={v.BoneWeight1:F2}");
                            // Only the first matching vertex is logged.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Extract rotation from a combined transform matrix by normalizing its
        /// basis vectors. This avoids mixing rotation with scale/translation.
        /// </summary>
        private static Quaternion ExtractRotationFromMatrix(Matrix matrix)
        {
            // These are the basis rows of a MonoGame matrix. Their lengths are the per-axis scale
            // factors.
            Vector3 col0 = new Vector3(matrix.M11, matrix.M12, matrix.M13);
            Vector3 col1 = new Vector3(matrix.M21, matrix.M22, matrix.M23);
            Vector3 col2 = new Vector3(matrix.M31, matrix.M32, matrix.M33);

            float len0 = col0.Length();
            float len1 = col1.Length();
            float len2 = col2.Length();

            // A near-zero basis vector is replaced by its unit axis to avoid dividing by zero. A
            // degenerate matrix still yields a valid rotation.
            if (len0 > 0.0001f) col0 /= len0; else col0 = Vector3.UnitX;
            if (len1 > 0.0001f) col1 /= len1; else col1 = Vector3.UnitY;
            if (len2 > 0.0001f) col2 /= len2; else col2 = Vector3.UnitZ;

            Matrix rotMatrix = new Matrix(
                col0.X, col0.Y, col0.Z, 0f,
                col1.X, col1.Y, col1.Z, 0f,
                col2.X, col2.Y, col2.Z, 0f,
                0f, 0f, 0f, 1f);

            // The result is only a pure rotation when the normalized bases are mutually
            // perpendicular. Skew in the input carries into the quaternion.
            return Quaternion.CreateFromRotationMatrix(rotMatrix);
        }

        /// <summary>
        /// Convert quaternion to Euler angles (pitch, yaw, roll) in degrees
        /// </summary>
        private static Vector3 QuaternionToEuler(Quaternion q)
        {
            // Pitch (X-axis rotation)
            float sinr_cosp = 2 * (q.W * q.X + q.Y * q.Z);
            float cosr_cosp = 1 - 2 * (q.X * q.X + q.Y * q.Y);
            // Atan2 covers the full -180..180 range without dividing by zero.
            float pitch = MathF.Atan2(sinr_cosp, cosr_cosp);

            // Yaw (Y-axis rotation)
            float sinp = 2 * (q.W * q.Y - q.Z * q.X);
            // Values of sinp at or past ±1 are pinned to ±90°, so rounding cannot push Asin
            // outside its domain.
            float yaw = MathF.Abs(sinp) >= 1 ? MathF.CopySign(MathF.PI / 2, sinp) : MathF.Asin(sinp);

            // Roll (Z-axis rotation)
            float siny_cosp = 2 * (q.W * q.Z + q.X * q.Y);
            float cosy_cosp = 1 - 2 * (q.Y * q.Y + q.Z * q.Z);
            float roll = MathF.Atan2(siny_cosp, cosy_cosp);

            return new Vector3(
                MathHelper.ToDegrees(pitch),
                MathHelper.ToDegrees(yaw),
                MathHelper.ToDegrees(roll));
        }

        /// <summary>
        /// Log a full 4x4 matrix with formatted values
        /// </summary>
        private void LogMatrix4x4(Matrix m, string prefix)
        {
            // Writes unconditionally with LogFile.Write. LogBoneVsSkinMatrixDiagnostics calls it
            // only after its Verbose check.
            LogFile.Write($"{prefix}[{m.M11:F4}, {m.M12:F4}, {m.M13:F4}, {m.M14:F4}]");
            LogFile.Write($"{prefix}[{m.M21:F4}, {m.M22:F4}, {m.M23:F4}, {m.M24:F4}]");
            LogFile.Write($"{prefix}[{m.M31:F4}, {m.M32:F4}, {m.M33:F4}, {m.M34:F4}]");
            LogFile.Write($"{prefix}[{m.M41:F4}, {m.M42:F4}, {m.M43:F4}, {m.M44:F4}]");
        }
    }
}
