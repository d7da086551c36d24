using System;
using System.Collections.Generic;
using System.Linq;
using RenraDex.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Manages equipment attachment, bone detection, and hand bone identification for characters.
/// </summary>
public class CharacterEquipmentSystem
{
    private readonly ModelResourceManager _resourceManager;
    private readonly Dictionary<EquipmentSlot, EquippedItem> _equipment = new();
    private CharacterClass _characterClass = CharacterClass.Trojan;
    private bool _isMale = true;
    private int _body = 0;
    private int _look = 0;
    private int _rightHandBoneIndex = -1;
    private int _leftHandBoneIndex = -1;
    private int _headBoneIndex = -1;
    private int _backBoneIndex = -1;
    /// <summary>
    /// Set true by the fixed-index branch of SetupBoneAttachments and by a successful
    /// DetectHandBonesFromMesh. While it is true, UpdateBoneAttachmentsFromAnimator returns without
    /// touching the hand indices.
    /// </summary>
    private bool _useHardcodedBoneIndices; // Skips dynamic detection when hand bone indices are locked

    public CharacterClass CharacterClass
    {
        get => _characterClass;
        set => _characterClass = value;
    }

    public bool IsMale
    {
        get => _isMale;
        set => _isMale = value;
    }

    public int Body
    {
        get => _body;
        set => _body = value;
    }

    public int Look
    {
        get => _look;
        set => _look = value;
    }

    /// <summary>
    /// Gets the body type prefix for mesh lookup.
    /// Maps character body (2001, 2002, 1003, 1004) to item prefix (1, 2, 3, 4).
    /// </summary>
    private int GetBodyTypePrefix()
    {
        // Known bodies map to prefixes 1 to 4. Any other body falls back on gender: male gives 3
        // and female gives 1.
        return _body switch
        {
            2001 => 1,
            2002 => 2,
            1003 => 3,
            1004 => 4,
            _ => _isMale ? 3 : 1 // Default fallback
        };
    }

    public CharacterEquipmentSystem(ModelResourceManager resourceManager)
    {
        _resourceManager = resourceManager;
    }

    /// <summary>
    /// Finds bones in the skeleton that correspond to attachment points.
    /// </summary>
    /// <param name="skeleton">The skeleton to search.</param>
    /// <param name="bodyType">Body type ID (1003, 1004, 2001, 2002) used for fixed hand indices. 0 = auto-detect.</param>
    public void SetupBoneAttachments(LoadedSkeleton skeleton, int bodyType = 0)
    {
        // Log bone count for debugging index mapping
        RenraDex.Core.LogFile.WriteVerbose($"[C3] SetupBoneAttachments: Skeleton has {skeleton.Bones.Count} bones, bodyType={bodyType}");

        // Detect if bones use generic naming (Bone_0, Bone_1, etc.) - happens with non-skinned models
        bool isGenericNaming = skeleton.Bones.Count > 0 &&
            skeleton.Bones[0].Name.StartsWith("Bone_", StringComparison.OrdinalIgnoreCase);

        // This loop only writes log lines. It selects nothing, so changing the name tests here has
        // no effect on attachment.
        for (int i = 0; i < skeleton.Bones.Count; i++)
        {
            var boneName = skeleton.Bones[i].Name;
            // Log hand-related bones and first 20 bones
            bool isHandRelated = boneName.IndexOf("hand", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                boneName.IndexOf("wrist", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                boneName.IndexOf("weapon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                boneName.IndexOf("arm", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                boneName.IndexOf("finger", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                boneName.StartsWith("r_", StringComparison.OrdinalIgnoreCase) ||
                                boneName.StartsWith("l_", StringComparison.OrdinalIgnoreCase) ||
                                boneName.Contains("Bip01", StringComparison.OrdinalIgnoreCase);

            if (isHandRelated || i < 20)
            {
                RenraDex.Core.LogFile.WriteVerbose($"[C3] SetupBoneAttachments: Bone[{i}] = '{boneName}'{(isHandRelated ? " [RELEVANT]" : "")}");
            }
        }

        // Find hand bones by exact name match first
        _rightHandBoneIndex = FindBoneByName(skeleton, "R_Hand", "Bip01 R Hand", "Bip01_R_Hand", "r_hand",
            "Bip01 R Finger0", "RightHand", "mixamorig:RightHand", "Right_Hand", "hand_R") ?? -1;
        // Names are tried in argument order, so an earlier name wins even if a later name sits at
        // a lower bone index. A miss becomes -1, which the fallbacks below replace.
        _leftHandBoneIndex = FindBoneByName(skeleton, "L_Hand", "Bip01 L Hand", "Bip01_L_Hand", "l_hand",
            "Bip01 L Finger0", "LeftHand", "mixamorig:LeftHand", "Left_Hand", "hand_L") ?? -1;
        _headBoneIndex = FindBoneByName(skeleton, "Head", "Bip01 Head", "Bip01_Head", "head",
            "mixamorig:Head", "Head_M") ?? -1;
        _backBoneIndex = FindBoneByName(skeleton, "Spine2", "Bip01 Spine2", "Bip01_Spine2", "spine2",
            "mixamorig:Spine2", "Spine2_M") ?? -1;

        // If using generic naming and exact match failed, use position-based heuristic
        if (isGenericNaming)
        {
            // The position heuristic runs only for generic "Bone_" names. Named skeletons that
            // miss every alias go straight to the numeric fallbacks.
            if (_rightHandBoneIndex < 0 || _leftHandBoneIndex < 0)
            {
                RenraDex.Core.LogFile.WriteVerbose("[C3] SetupBoneAttachments: Using position-based heuristic for generic bone names");
                FindHandBonesByPosition(skeleton);
            }
        }

        // Known bodies with generic bone names use fixed hand bone indices:
        //   body 2001 uses RightHand=18, LeftHand=12
        //   bodies 1003, 1004 and 2002 use RightHand=19, LeftHand=11
        bool useHardcodedIndices = isGenericNaming &&
            (bodyType == 1003 || bodyType == 1004 || bodyType == 2001 || bodyType == 2002);
        if (useHardcodedIndices)
        {
            if (bodyType == 2001)
            {
                _rightHandBoneIndex = 18;
                _leftHandBoneIndex = 12;
            }
            else
            {
                _rightHandBoneIndex = 19;
                _leftHandBoneIndex = 11;
            }
            // This locks the hands so that the animator heuristic cannot move them later.
            _useHardcodedBoneIndices = true;
            RenraDex.Core.LogFile.WriteVerbose($"[C3] SetupBoneAttachments: Using hardcoded indices for body {bodyType} ({skeleton.Bones.Count} bones): RightHand={_rightHandBoneIndex}, LeftHand={_leftHandBoneIndex} (locked)");
        }
        else
        {
            // Use fallback indices only if needed
            if (_rightHandBoneIndex < 0)
                _rightHandBoneIndex = skeleton.Bones.Count > 15 ? 15 : 0;
            if (_leftHandBoneIndex < 0)
                _leftHandBoneIndex = skeleton.Bones.Count > 12 ? 12 : 0;
        }

        if (_headBoneIndex < 0)
            _headBoneIndex = skeleton.Bones.Count > 8 ? 8 : 0;
        if (_backBoneIndex < 0)
            _backBoneIndex = skeleton.Bones.Count > 5 ? 5 : 0;

        // Only the upper bound is checked, because the steps above never leave an index below 0.
        // The fixed indices 18 and 19 can still exceed a short skeleton.
        var rightBoneName = _rightHandBoneIndex < skeleton.Bones.Count ? skeleton.Bones[_rightHandBoneIndex].Name : "OUT_OF_RANGE";
        var leftBoneName = _leftHandBoneIndex < skeleton.Bones.Count ? skeleton.Bones[_leftHandBoneIndex].Name : "OUT_OF_RANGE";
        RenraDex.Core.LogFile.WriteVerbose($"[C3] SetupBoneAttachments: RightHand={_rightHandBoneIndex} ('{rightBoneName}'), LeftHand={_leftHandBoneIndex} ('{leftBoneName}'), Head={_headBoneIndex}, Back={_backBoneIndex}");
    }

    /// <summary>
    /// Updates hand bone indices using animator world transforms and a position heuristic
    /// that favours bones far from the skeleton center (on the hands).
    /// Skipped when the hand bone indices are locked.
    /// </summary>
    public void UpdateBoneAttachmentsFromAnimator(SkeletonAnimator animator, LoadedSkeleton? skeleton = null)
    {
        // Fewer than two bones cannot give a median, a width and two sides, so there is nothing to
        // score.
        if (animator == null || animator.BoneCount < 2) return;

        // Locked indices are not overridden by the heuristic
        if (_useHardcodedBoneIndices)
        {
            LogFile.WriteVerbose($"[C3] UpdateBoneAttachmentsFromAnimator: Skipping - using hardcoded bone indices (RightHand={_rightHandBoneIndex}, LeftHand={_leftHandBoneIndex})");
            return;
        }

        // Build parent array from skeleton bind pose for depth analysis.
        // Animator doesn't store parent indices (animation only affects local transforms),
        // so we need to read from the skeleton's static bind pose data.
        int boneCount = animator.BoneCount;
        int[] childCount = new int[boneCount];
        int[] depth = new int[boneCount];
        int[] parentIdx = new int[boneCount];
        for (int i = 0; i < boneCount; i++) parentIdx[i] = -1;

        // When no skeleton is given, or its bone count differs from the animator's, all parents
        // stay -1. Every bone then has depth 0 and no children, so every bone counts as a leaf and
        // the leaf-parent step below is skipped.
        if (skeleton != null && skeleton.Bones.Count == boneCount)
        {
            // Read parent relationships from bind pose
            for (int i = 0; i < boneCount; i++)
            {
                parentIdx[i] = skeleton.Bones[i].ParentIndex;
                int pi = skeleton.Bones[i].ParentIndex;
                if (pi >= 0 && pi < boneCount)
                    childCount[pi]++;
            }

            // Calculate depths (max 100 to prevent infinite loops)
            for (int i = 0; i < boneCount; i++)
            {
                int d = 0;
                int idx = i;
                // The cap of 100 stops the walk if parent links form a cycle, so such a bone
                // reports depth 100.
                while (parentIdx[idx] >= 0 && parentIdx[idx] < boneCount && d < 100)
                {
                    d++;
                    idx = parentIdx[idx];
                }
                depth[i] = d;
            }
        }

        // Get world transforms for all bones at current animation
        var worldPositions = new List<(int Index, Vector3 Position, int Children, int Depth, bool IsLeaf)>();
        for (int i = 0; i < boneCount; i++)
        {
            var worldMatrix = animator.GetBoneWorldTransform(i);
            var position = worldMatrix.Translation;
            bool isLeaf = childCount[i] == 0;
            worldPositions.Add((i, position, childCount[i], depth[i], isLeaf));
        }

        // Find character center and range
        float minX = float.MaxValue, maxX = float.MinValue;
        float minY = float.MaxValue, maxY = float.MinValue;

        foreach (var wp in worldPositions)
        {
            if (wp.Position.X < minX) minX = wp.Position.X;
            if (wp.Position.X > maxX) maxX = wp.Position.X;
            if (wp.Position.Y < minY) minY = wp.Position.Y;
            if (wp.Position.Y > maxY) maxY = wp.Position.Y;
        }

        // Use median X as character center (more robust than average)
        float characterWidth = maxX - minX;
        float characterHeight = maxY - minY;
        var sortedByX = worldPositions.OrderBy(wp => wp.Position.X).ToList();
        // The median is the element at index Count/2 of the X-sorted list. With 10 bones, for
        // example, that is the sixth lowest X.
        float medianX = sortedByX[sortedByX.Count / 2].Position.X;

        // Head threshold: bones significantly above the feet level
        float headThreshold = minY + characterHeight * 0.9f; // Top 10% of height = head
        // For example, a width of 50 gives 10, so a side candidate must be more than 10 units from
        // the median X.
        float minDistFromCenter = characterWidth * 0.2f;

        LogFile.WriteVerbose($"[C3] UpdateBoneAttachmentsFromAnimator: minY={minY:F1}, maxY={maxY:F1}, CharHeight={characterHeight:F1}");
        LogFile.WriteVerbose($"[C3] UpdateBoneAttachmentsFromAnimator: minX={minX:F1}, maxX={maxX:F1}, CharWidth={characterWidth:F1}, MedianX={medianX:F1}");
        LogFile.WriteVerbose($"[C3] UpdateBoneAttachmentsFromAnimator: MinDistFromCenter={minDistFromCenter:F1}, HeadThreshold={headThreshold:F1}");

        int maxDepth = worldPositions.Max(b => b.Depth);
        // Forcing 1 avoids dividing by zero when every depth is 0, which happens whenever no
        // matching skeleton was given.
        if (maxDepth == 0) maxDepth = 1;

        // Scoring system based on multiple factors:
        //   30% horizontal distance from center (left/right position)
        //   40% depth in hierarchy
        //   0.3 bonus if leaf, 0.15 if at most one child
        //   -0.5 penalty if too high (head)
        var rightCandidates = worldPositions
            .Where(bp => bp.Position.X > medianX && bp.Position.X - medianX > minDistFromCenter)
            .Select(bp =>
            {
                float xScore = (bp.Position.X - medianX) / characterWidth;
                float depthScore = (float)bp.Depth / maxDepth; // Higher = deeper = more priority
                float leafBonus = bp.IsLeaf ? 0.3f : (bp.Children <= 1 ? 0.15f : 0f);
                float yPenalty = bp.Position.Y > headThreshold ? -0.5f : 0f; // Heavy penalty if head height
                // Worked example: xScore 0.5, depth 4 of 8 and a leaf give 0.15 + 0.2 + 0.3 =
                // 0.65. A head-height bone drops by 0.5.
                float score = xScore * 0.3f + depthScore * 0.4f + leafBonus + yPenalty;
                return (bp.Index, bp.Position, bp.Children, bp.Depth, bp.IsLeaf, Score: score);
            })
            .OrderByDescending(b => b.Score)
            .ToList();

        var leftCandidates = worldPositions
            .Where(bp => bp.Position.X < medianX && medianX - bp.Position.X > minDistFromCenter)
            .Select(bp =>
            {
                float xScore = (medianX - bp.Position.X) / characterWidth;
                float depthScore = (float)bp.Depth / maxDepth;
                float leafBonus = bp.IsLeaf ? 0.3f : (bp.Children <= 1 ? 0.15f : 0f);
                float yPenalty = bp.Position.Y > headThreshold ? -0.5f : 0f;
                float score = xScore * 0.3f + depthScore * 0.4f + leafBonus + yPenalty;
                return (bp.Index, bp.Position, bp.Children, bp.Depth, bp.IsLeaf, Score: score);
            })
            .OrderByDescending(b => b.Score)
            .ToList();

        LogFile.WriteVerbose($"[C3] UpdateBoneAttachmentsFromAnimator: RightCandidates={rightCandidates.Count}, LeftCandidates={leftCandidates.Count}, MaxDepth={maxDepth}");
        if (rightCandidates.Count > 0)
        {
            var top5 = rightCandidates.Take(5).Select(c => $"{c.Index}(X={c.Position.X:F1},Y={c.Position.Y:F1},depth={c.Depth},children={c.Children},leaf={c.IsLeaf},score={c.Score:F2})");
            LogFile.WriteVerbose($"[C3] UpdateBoneAttachmentsFromAnimator: Top5 RightCandidates: {string.Join(", ", top5)}");
        }
        if (leftCandidates.Count > 0)
        {
            var top5 = leftCandidates.Take(5).Select(c => $"{c.Index}(X={c.Position.X:F1},Y={c.Position.Y:F1},depth={c.Depth},children={c.Children},leaf={c.IsLeaf},score={c.Score:F2})");
            LogFile.WriteVerbose($"[C3] UpdateBoneAttachmentsFromAnimator: Top5 LeftCandidates: {string.Join(", ", top5)}");
        }

        // Update hand bones using scored candidates
        if (rightCandidates.Count > 0)
        {
            var best = rightCandidates[0];

            // If best candidate is a leaf, use its parent instead (leaf is just Helper/IK)
            int attachIdx = best.Index;
            // parentIdx is only filled from a matching skeleton. Otherwise it stays -1 and the
            // test fails, so the leaf itself is used.
            if (best.IsLeaf && skeleton != null && parentIdx[best.Index] >= 0)
            {
                // Verify parent is on hand side
                int pIdx = parentIdx[best.Index];
                // Every bone index was added to worldPositions, so this lookup always finds the
                // parent.
                var parentPos = worldPositions.FirstOrDefault(b => b.Index == pIdx);
                // The parent replaces the leaf only if it lies on the same side of the median.
                // Otherwise the leaf is kept.
                if (parentPos.Position.X > medianX) // Right hand: X > median
                {
                    attachIdx = pIdx;
                    LogFile.WriteVerbose($"[C3] UpdateBoneAttachmentsFromAnimator: RightHand using parent of leaf: {best.Index} -> {attachIdx}");
                }
            }

            _rightHandBoneIndex = attachIdx;
            LogFile.WriteVerbose($"[C3] UpdateBoneAttachmentsFromAnimator: Updated RightHand={_rightHandBoneIndex} (score={best.Score:F2}, depth={best.Depth}, children={best.Children})");
        }
        else
        {
            // With no candidate on a side, that side keeps the index from SetupBoneAttachments or
            // an earlier update.
            LogFile.WriteVerbose($"[C3] UpdateBoneAttachmentsFromAnimator: No good right hand candidate, keeping existing index {_rightHandBoneIndex}");
        }

        if (leftCandidates.Count > 0)
        {
            var best = leftCandidates[0];

            // Same as right hand - use parent if leaf is just a helper
            int attachIdx = best.Index;
            if (best.IsLeaf && skeleton != null && parentIdx[best.Index] >= 0)
            {
                // Verify parent is on hand side
                int pIdx = parentIdx[best.Index];
                var parentPos = worldPositions.FirstOrDefault(b => b.Index == pIdx);
                if (parentPos.Position.X < medianX) // Left hand: X < median
                {
                    attachIdx = pIdx;
                    LogFile.WriteVerbose($"[C3] UpdateBoneAttachmentsFromAnimator: LeftHand using parent of leaf: {best.Index} -> {attachIdx}");
                }
            }

            _leftHandBoneIndex = attachIdx;
            LogFile.WriteVerbose($"[C3] UpdateBoneAttachmentsFromAnimator: Updated LeftHand={_leftHandBoneIndex} (score={best.Score:F2}, depth={best.Depth}, children={best.Children})");
        }
        else
        {
            LogFile.WriteVerbose($"[C3] UpdateBoneAttachmentsFromAnimator: No good left hand candidate, keeping existing index {_leftHandBoneIndex}");
        }
    }

    /// <summary>
    /// Uses bind pose positions to find hand bones when bones have generic names (Bone_0, Bone_1, etc.).
    /// Hand bones are typically the leaf bones that are furthest from the skeleton's center on X axis.
    /// </summary>
    private void FindHandBonesByPosition(LoadedSkeleton skeleton)
    {
        // Compute world-space bind pose for each bone (accounting for parent transforms)
        var worldBindPoses = new Matrix[skeleton.Bones.Count];
        var computed = new bool[skeleton.Bones.Count];

        // Results are memoised through computed, so each bone is evaluated once. A bone listed as
        // its own parent, or with an out-of-range parent, is treated as a root.
        void ComputeWorldBindPose(int boneIndex)
        {
            if (boneIndex < 0 || boneIndex >= skeleton.Bones.Count || computed[boneIndex])
                return;

            var bone = skeleton.Bones[boneIndex];

            if (bone.ParentIndex >= 0 && bone.ParentIndex < skeleton.Bones.Count && bone.ParentIndex != boneIndex)
            {
                ComputeWorldBindPose(bone.ParentIndex);
                // Local bind pose times parent world transform
                worldBindPoses[boneIndex] = bone.BindPose * worldBindPoses[bone.ParentIndex];
            }
            else
            {
                worldBindPoses[boneIndex] = bone.BindPose;
            }
            computed[boneIndex] = true;
        }

        // Compute all world-space bind poses
        for (int i = 0; i < skeleton.Bones.Count; i++)
        {
            ComputeWorldBindPose(i);
        }

        // Collect which bones are leaves (no children)
        var hasChild = new bool[skeleton.Bones.Count];
        // Any bone named as a parent is not a leaf. Out-of-range parent indices are ignored.
        foreach (var bone in skeleton.Bones)
        {
            if (bone.ParentIndex >= 0 && bone.ParentIndex < skeleton.Bones.Count)
                hasChild[bone.ParentIndex] = true;
        }

        // Get leaf bone positions in world space
        var leafPositions = new List<(int Index, Vector3 Position)>();
        for (int i = 0; i < skeleton.Bones.Count; i++)
        {
            if (!hasChild[i])
            {
                // Position is the translation of the world bind pose
                Vector3 worldPos = worldBindPoses[i].Translation;
                leafPositions.Add((i, worldPos));
            }
        }

        // Two leaves are needed to pick distinct extremes. With fewer, the name-based or -1
        // indices stand, and later fallbacks handle them.
        if (leafPositions.Count < 2)
        {
            LogFile.WriteVerbose($"[C3] SetupBoneAttachments: Not enough leaf bones ({leafPositions.Count}) for position heuristic");
            return;
        }

        // Log a sample of world positions
        LogFile.WriteVerbose($"[C3] SetupBoneAttachments: Found {leafPositions.Count} leaf bones, sampling world positions:");
        for (int i = 0; i < Math.Min(5, leafPositions.Count); i++)
        {
            var bp = leafPositions[i];
            LogFile.WriteVerbose($"[C3] SetupBoneAttachments:   Leaf[{bp.Index}] WorldPos=({bp.Position.X:F2},{bp.Position.Y:F2},{bp.Position.Z:F2})");
        }

        // Sort by X position (left to right in model space)
        leafPositions.Sort((a, b) => a.Position.X.CompareTo(b.Position.X));

        // Hand bones are typically at extreme left and right
        var leftBone = leafPositions[0];
        var rightBone = leafPositions[leafPositions.Count - 1];

        // Check if they're significantly different in X position
        float xDiff = rightBone.Position.X - leftBone.Position.X;
        // A spread of 10 units or less is treated as too narrow to tell the hands apart.
        if (xDiff > 10.0f) // Arbitrary threshold
        {
            _leftHandBoneIndex = leftBone.Index;
            _rightHandBoneIndex = rightBone.Index;
            LogFile.WriteVerbose($"[C3] SetupBoneAttachments: Position heuristic found LeftHand={_leftHandBoneIndex} (X={leftBone.Position.X:F2}), RightHand={_rightHandBoneIndex} (X={rightBone.Position.X:F2}), XRange={xDiff:F2}");
        }
        else
        {
            // X range too small with leaf bones only - try all bones, not just leaves
            LogFile.WriteVerbose($"[C3] SetupBoneAttachments: Position heuristic failed - X range too small ({xDiff:F2}), trying all bones instead of just leaves");

            // This fallback considers every bone, including roots and inner joints, so the
            // extremes may not be end bones.
            var allBonePositions = new List<(int Index, Vector3 Position)>();
            for (int i = 0; i < skeleton.Bones.Count; i++)
            {
                Vector3 worldPos = worldBindPoses[i].Translation;
                allBonePositions.Add((i, worldPos));
            }

            // Sort by X position (left to right)
            allBonePositions.Sort((a, b) => a.Position.X.CompareTo(b.Position.X));

            var leftBoneAll = allBonePositions[0];
            var rightBoneAll = allBonePositions[allBonePositions.Count - 1];

            float xDiffAll = rightBoneAll.Position.X - leftBoneAll.Position.X;
            if (xDiffAll > 10.0f)
            {
                _leftHandBoneIndex = leftBoneAll.Index;
                _rightHandBoneIndex = rightBoneAll.Index;
                LogFile.WriteVerbose($"[C3] SetupBoneAttachments: All-bones heuristic found LeftHand={_leftHandBoneIndex} (X={leftBoneAll.Position.X:F2}), RightHand={_rightHandBoneIndex} (X={rightBoneAll.Position.X:F2}), XRange={xDiffAll:F2}");
            }
            else
            {
                LogFile.WriteVerbose($"[C3] SetupBoneAttachments: All-bones heuristic also failed - X range too small ({xDiffAll:F2})");
            }
        }
    }

    /// <summary>
    /// Finds a bone by name (case-insensitive).
    /// </summary>
    private int? FindBoneByName(LoadedSkeleton skeleton, params string[] names)
    {
        // Matching ignores case, so "head" and "Head" in the alias lists match the same bone. The
        // outer loop gives the first listed alias priority.
        foreach (var name in names)
        {
            for (int i = 0; i < skeleton.Bones.Count; i++)
            {
                if (skeleton.Bones[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
        }
        return null;
    }

    /// <summary>
    /// Equips an item to a specific slot.
    /// </summary>
    public void EquipItem(EquipmentSlot slot, int itemId, int color = 0)
    {
        // An item ID of 0 means the slot is emptied, not equipped.
        if (itemId == 0)
        {
            UnequipItem(slot);
            return;
        }

        var equippedItem = new EquippedItem { ItemId = itemId };

        // Load the model and texture based on slot type
        bool isWeapon = slot == EquipmentSlot.RightHand || slot == EquipmentSlot.LeftHand;
        bool isHelmet = slot == EquipmentSlot.Head;

        RenraDex.Core.LogFile.WriteVerbose($"[C3] EquipItem: Slot={slot}, ItemId={itemId}, IsWeapon={isWeapon}, IsHelmet={isHelmet}, Color={color}");

        // First try direct lookup
        var (model, texture) = _resourceManager.LoadEquipment(itemId, isWeapon, color, isHelmet);

        // If not found and this is not a weapon, try a mesh ID built from the body type prefix
        if (model == null && !isWeapon)
        {
            int bodyType = GetBodyTypePrefix();
            // The last digit of the item is dropped and the body prefix is placed in the millions.
            // For example, prefix 3 with item 123456 gives 3000000 + 123450 = 3123450.
            int meshId = (bodyType * 1000000) + (itemId / 10 * 10);
            RenraDex.Core.LogFile.WriteVerbose($"[C3] EquipItem: Direct lookup failed for item {itemId}, trying mesh ID {meshId} (body={_body}, prefix={bodyType})");

            (model, texture) = _resourceManager.LoadEquipment(meshId, isWeapon, color, isHelmet);

            if (model != null)
            {
                // MeshId records the ID that actually loaded. If no model loads, it stays at its
                // default.
                equippedItem.MeshId = meshId;
                RenraDex.Core.LogFile.WriteVerbose($"[C3] EquipItem: Successfully loaded mesh {meshId} for item {itemId}");
            }
        }
        else if (model != null)
        {
            // Mesh was found via direct lookup - store the item ID as mesh ID
            equippedItem.MeshId = itemId;
        }

        if (model != null)
        {
            equippedItem.Model = model;
            equippedItem.Texture = texture;
            equippedItem.SourceBlend = (int)model.RenderProperties.SourceBlend;
            equippedItem.DestBlend = (int)model.RenderProperties.DestBlend;

            // For quality weapons (subtype >= 6), also load a base weapon texture
            int weaponSubtype = itemId % 10;
            if (isWeapon && weaponSubtype >= 6)
            {
                // Base weapon family ID (same mesh, subtype 0)
                int baseWeaponFamily = (itemId / 10) * 10;

                Microsoft.Xna.Framework.Graphics.Texture2D? baseTexture = null;
                int baseItemId = 0;

                // Try subtypes in descending order: 5, 4, 3
                foreach (int trySubtype in new[] { 5, 4, 3 })
                {
                    baseItemId = baseWeaponFamily + trySubtype;
                    // The base lookup always uses color 0 and non-helmet mode, whatever color the
                    // item itself was equipped with.
                    var (_, tryTexture) = _resourceManager.LoadEquipment(baseItemId, isWeapon, 0, false);

                    // Only use base texture different from quality texture
                    if (tryTexture != null && tryTexture != texture)
                    {
                        baseTexture = tryTexture;
                        break;
                    }
                }

                if (baseTexture != null)
                {
                    // Store base texture for layered rendering
                    equippedItem.BaseTexture = baseTexture;
                    RenraDex.Core.LogFile.WriteVerbose($"[C3] EquipItem: Loaded base texture for quality weapon - ItemId={itemId}, BaseItemId={baseItemId}, Quality={weaponSubtype}");
                }
                else
                {
                    RenraDex.Core.LogFile.WriteVerbose($"[C3] EquipItem: No suitable base texture found for quality weapon - ItemId={itemId}, FamilyBase={baseWeaponFamily}");
                }
            }

            RenraDex.Core.LogFile.WriteVerbose($"[C3] EquipItem: SUCCESS - Slot={slot}, ItemId={itemId}, Model loaded with {model.Meshes.Count} meshes, HasTexture={texture != null}, HasBaseTexture={equippedItem.BaseTexture != null}");
        }
        else
        {
            RenraDex.Core.LogFile.WriteVerbose($"[C3] EquipItem: FAILED - Slot={slot}, ItemId={itemId}, Model is NULL (weapon.ini lookup failed or mesh file not found)");
        }

        // The item is stored even when no model loaded, so the slot counts as occupied and
        // GetBodyMeshId or GetHeadMeshId return its MeshId.
        _equipment[slot] = equippedItem;
    }

    /// <summary>
    /// Unequips an item from a slot.
    /// </summary>
    public void UnequipItem(EquipmentSlot slot)
    {
        _equipment.Remove(slot);
    }

    /// <summary>
    /// Gets the equipped item for a slot.
    /// </summary>
    public EquippedItem? GetEquippedItem(EquipmentSlot slot)
    {
        return _equipment.TryGetValue(slot, out var item) ? item : null;
    }

    /// <summary>
    /// Gets all equipped items.
    /// </summary>
    public IEnumerable<KeyValuePair<EquipmentSlot, EquippedItem>> GetAllEquipment()
    {
        // This returns the live dictionary, so callers see later equips, and enumerating it while
        // equipping or unequipping throws.
        return _equipment;
    }

    /// <summary>
    /// Gets the weapon type from an item ID.
    /// </summary>
    public static WeaponType GetWeaponType(int itemId)
    {
        // Integer division keeps the digits above the thousands. For example, item 410336 gives
        // type 410.
        return (WeaponType)(itemId / 1000);
    }

    /// <summary>
    /// Checks if a weapon type is two-handed.
    /// </summary>
    public static bool IsTwoHandedWeapon(WeaponType type)
    {
        return type == WeaponType.TwoHandedBlade ||
               type == WeaponType.TwoHandedSword ||
               type == WeaponType.TwoHandedAxe ||
               type == WeaponType.TwoHandedHammer ||
               type == WeaponType.TwoHandedClub ||
               type == WeaponType.Polearm ||
               type == WeaponType.Glaive ||
               type == WeaponType.Halbert ||
               type == WeaponType.Bow;
    }

    /// <summary>
    /// Gets the character type ID based on class and gender.
    /// </summary>
    public int GetCharacterTypeId()
    {
        int baseId = _isMale ? 1000 : 2000;
        int offset = _characterClass switch
        {
            CharacterClass.Trojan => 0,
            CharacterClass.Warrior => 1,
            CharacterClass.Archer => 2,
            CharacterClass.Taoist => 3,
            CharacterClass.Ninja => 4,
            CharacterClass.Monk => 5,
            CharacterClass.Pirate => 6,
            CharacterClass.DragonWarrior => 7,
            CharacterClass.WindWalker => 8,
            _ => 0
        };
        // For example, a female Taoist gives 2000 + 3 = 2003.
        return baseId + offset;
    }

    /// <summary>
    /// Gets the body mesh ID.
    /// </summary>
    public int GetBodyMeshId()
    {
        var equippedBody = GetEquippedItem(EquipmentSlot.Body);
        // An equipped body overrides Look, even if its model failed to load.
        if (equippedBody != null)
            return equippedBody.MeshId;

        // Default body based on gender and class
        if (_look <= 0)
            return GetCharacterTypeId() * 1000;

        return _look;
    }

    /// <summary>
    /// Gets the head mesh ID.
    /// </summary>
    public int GetHeadMeshId()
    {
        var equippedHead = GetEquippedItem(EquipmentSlot.Head);
        if (equippedHead != null)
            return equippedHead.MeshId;

        if (_look <= 0)
            return GetCharacterTypeId() * 1000 + 100;

        // The head mesh sits 100 above the Look value. For example, Look 1003005 gives 1003105.
        return _look + 100;
    }

    /// <summary>
    /// Gets the bone index for an equipment slot attachment.
    /// </summary>
    public int GetAttachmentBoneIndex(EquipmentSlot slot)
    {
        // Slots without a bone mapping return -1, and callers must treat that as "no attachment
        // point".
        return slot switch
        {
            EquipmentSlot.RightHand => _rightHandBoneIndex,
            EquipmentSlot.LeftHand => _leftHandBoneIndex,
            EquipmentSlot.Head => _headBoneIndex,
            EquipmentSlot.Back => _backBoneIndex,
            _ => -1
        };
    }

    /// <summary>
    /// Clears all equipment.
    /// </summary>
    public void ClearEquipment()
    {
        _equipment.Clear();
    }

    /// <summary>
    /// Manually sets the right hand bone index (for debugging).
    /// </summary>
    public void SetRightHandBoneIndex(int index)
    {
        // This does not set the lock, so a later animator update can replace a manually chosen
        // index.
        _rightHandBoneIndex = index;
        RenraDex.Core.LogFile.WriteVerbose($"[C3] DEBUG: Manually set RightHandBoneIndex={index}");
    }

    /// <summary>
    /// Manually sets the left hand bone index (for debugging).
    /// </summary>
    public void SetLeftHandBoneIndex(int index)
    {
        _leftHandBoneIndex = index;
        RenraDex.Core.LogFile.WriteVerbose($"[C3] DEBUG: Manually set LeftHandBoneIndex={index}");
    }

    /// <summary>
    /// Gets the current right hand bone index.
    /// </summary>
    public int GetRightHandBoneIndex() => _rightHandBoneIndex;

    /// <summary>
    /// Gets the current left hand bone index.
    /// </summary>
    public int GetLeftHandBoneIndex() => _leftHandBoneIndex;

    /// <summary>
    /// Detects hand bones from body mesh vertex bone influences.
    /// Analyzes which bones affect vertices on the left and right sides of the model.
    /// Called after body mesh is loaded to verify/correct bone indices.
    /// </summary>
    public void DetectHandBonesFromMesh(LoadedModel bodyModel)
    {
        if (bodyModel == null || bodyModel.Meshes.Count == 0)
            return;

        // Collect bone influence data from all vertices
        // Map bone index -> list of positions weighted for that bone
        var boneVertexPositions = new Dictionary<int, List<Vector3>>();

        foreach (var mesh in bodyModel.Meshes)
        {
            if (mesh.SourceVertices == null) continue;

            // Skinned vertices have BoneIndex1/Weight1 and BoneIndex2/Weight2
            foreach (var vertex in mesh.SourceVertices)
            {
                // Get dominant bone based on weight
                int dominantBone = vertex.BoneWeight1 >= vertex.BoneWeight2 
                    ? (int)vertex.BoneIndex1 
                    : (int)vertex.BoneIndex2;

                float maxWeight = Math.Max(vertex.BoneWeight1, vertex.BoneWeight2);

                // Skip vertices with very low weight (shared influence)
                if (maxWeight < 0.3f) continue;

                if (!boneVertexPositions.ContainsKey(dominantBone))
                    boneVertexPositions[dominantBone] = new List<Vector3>();

                boneVertexPositions[dominantBone].Add(vertex.Position);
            }
        }

        if (boneVertexPositions.Count == 0)
        {
            LogFile.WriteVerbose("[C3] DetectHandBonesFromMesh: No bone vertices found");
            return;
        }

        // Calculate average position and vertex count for each bone
        var bonePositions = new Dictionary<int, (Vector3 AvgPos, int Count)>();
        foreach (var kvp in boneVertexPositions)
        {
            var positions = kvp.Value;
            Vector3 avgPos = Vector3.Zero;
            foreach (var pos in positions)
                avgPos += pos;
            // Each list has at least one position, because lists are created only when a vertex is
            // added, so this never divides by zero.
            avgPos /= positions.Count;

            bonePositions[kvp.Key] = (avgPos, positions.Count);
        }

        // Find leftmost and rightmost bones (X axis = left/right)
        // Left side = negative X, Right side = positive X
        float minX = float.MaxValue;
        float maxX = float.MinValue;

        foreach (var kvp in bonePositions)
        {
            if (kvp.Value.AvgPos.X < minX) minX = kvp.Value.AvgPos.X;
            if (kvp.Value.AvgPos.X > maxX) maxX = kvp.Value.AvgPos.X;
        }

        float meshWidth = maxX - minX;
        // Use thresholds relative to mesh width (30%)
        float leftThreshold = minX + meshWidth * 0.30f;
        float rightThreshold = maxX - meshWidth * 0.30f;

        // Find outermost bones (candidates for left and right hand)
        var leftCandidates = new List<(int BoneIndex, float AvgX, int VertexCount)>();
        var rightCandidates = new List<(int BoneIndex, float AvgX, int VertexCount)>();

        foreach (var kvp in bonePositions)
        {
            int boneIndex = kvp.Key;
            var (avgPos, vertexCount) = kvp.Value;

            // Only consider bones with significant vertex influence
            if (vertexCount < 5 || vertexCount > 1000) continue;

            if (avgPos.X <= leftThreshold)
            {
                leftCandidates.Add((boneIndex, avgPos.X, vertexCount));
            }
            // This is not an else branch. When the width is small, one bone can fall in both
            // lists, which is why the two picks must differ below.
            if (avgPos.X >= rightThreshold)
            {
                rightCandidates.Add((boneIndex, avgPos.X, vertexCount));
            }
        }

        // Sort by X position (left-most for left hand, right-most for right hand)
        leftCandidates.Sort((a, b) => a.AvgX.CompareTo(b.AvgX));
        rightCandidates.Sort((a, b) => b.AvgX.CompareTo(a.AvgX));

        LogFile.WriteVerbose($"[C3] DetectHandBonesFromMesh: MeshWidth={meshWidth:F2}, LeftThreshold={leftThreshold:F2}, RightThreshold={rightThreshold:F2}");
        LogFile.WriteVerbose($"[C3] DetectHandBonesFromMesh: Left candidates: {string.Join(", ", leftCandidates.Take(5).Select(c => $"Bone{c.BoneIndex}(x={c.AvgX:F2},v={c.VertexCount})"))}");
        LogFile.WriteVerbose($"[C3] DetectHandBonesFromMesh: Right candidates: {string.Join(", ", rightCandidates.Take(5).Select(c => $"Bone{c.BoneIndex}(x={c.AvgX:F2},v={c.VertexCount})"))}");

        // Update bone indices if both sides were found and differ
        int? detectedLeft = leftCandidates.Count > 0 ? leftCandidates[0].BoneIndex : null;
        int? detectedRight = rightCandidates.Count > 0 ? rightCandidates[0].BoneIndex : null;

        if (detectedLeft.HasValue && detectedRight.HasValue && detectedLeft != detectedRight)
        {
            _leftHandBoneIndex = detectedLeft.Value;
            _rightHandBoneIndex = detectedRight.Value;
            // Success locks the indices, so UpdateBoneAttachmentsFromAnimator will skip from now
            // on. Failure leaves both the indices and the lock as they were.
            _useHardcodedBoneIndices = true; // Mark as detected
            LogFile.WriteVerbose($"[C3] DetectHandBonesFromMesh: AUTO-DETECTED LeftHand={_leftHandBoneIndex}, RightHand={_rightHandBoneIndex}");
        }
        else
        {
            LogFile.WriteVerbose($"[C3] DetectHandBonesFromMesh: Detection failed or ambiguous - keeping current values (LeftHand={_leftHandBoneIndex}, RightHand={_rightHandBoneIndex})");
        }
    }
}
