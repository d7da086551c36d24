/*
 * Works out where hair and held items attach on a character by averaging or boxing the mesh
 * vertices skinned to the hand and head bones, and loads fallback body meshes, monster meshes and
 * animation skeletons when the usual sources are missing. ComputeHandAnchorsFromMesh expands each
 * hand and head bone into its descendants, gathers the matching vertices, and stores the results
 * in shared anchor fields along with flags that tell later code which anchors exist.
 * ComputeHeadAnchorForBone repeats the head step for any one bone and returns the point rather
 * than storing it. The loaders try a fixed list of candidates in order, keep the first that has
 * meshes, and leave _bodyModel as it was when every candidate fails, so anchors should be computed
 * after a body model is in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenraDex.Core;
using RenraDex.Game.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

public partial class ManagedCharacter : IDisposable
{
    /// <summary>
    /// Compute hand anchor points from body mesh vertices weighted to hand bones.
    /// Anchors are computed at runtime from the vertices weighted to the right/left hand bones.
    /// </summary>
    private void ComputeHandAnchorsFromMesh()
    {
        // Both the mesh and the bone indices from the equipment system are needed; without them
        // every anchor flag keeps its previous value.
        if (_bodyModel == null || _equipmentSystem == null)
            return;

        // Head bones and head vertices come from the nude body when one is loaded, while the hand
        // bones and hand vertices always come from _bodyModel.
        var skeletonModel = _nudeBodyModel ?? _bodyModel;
        int rightHandBone = _equipmentSystem.GetRightHandBoneIndex();
        int leftHandBone = _equipmentSystem.GetLeftHandBoneIndex();

        int headBone = GetDefaultHairBoneIndex();
        // When the default hair bone is past the end of the skeleton, the head slot's attachment
        // bone is used instead. A negative index never triggers this fallback, and it then also
        // stays out of headBones.
        if (skeletonModel.Skeleton == null || skeletonModel.Skeleton.Bones.Count <= headBone)
            headBone = _equipmentSystem.GetAttachmentBoneIndex(EquipmentSlot.Head);

        LogFile.WriteVerbose($"[C3] ComputeAnchorsFromMesh: Using headBone={headBone} for body type {_body}, usingNudeBodyForHead={skeletonModel == _nudeBodyModel}");

        // Each set starts with the hand bone itself, because the parent walk below only adds bones
        // that lie beneath it.
        var rightHandBones = new HashSet<int> { rightHandBone };
        var leftHandBones = new HashSet<int> { leftHandBone };
        var headBones = new HashSet<int>();
        if (headBone >= 0) headBones.Add(headBone);

        if (_bodyModel.Skeleton != null)
        {
            foreach (var bone in _bodyModel.Skeleton.Bones)
            {
                // The walk starts at the parent, so a bone counts only through an ancestor, never
                // through itself.
                int checkIdx = bone.ParentIndex;
                // The walk climbs at most 10 levels and stops at a root (parent index below zero).
                // The nearest matching ancestor wins and the loop then breaks, so a bone joins at
                // most one hand set.
                for (int depth = 0; checkIdx >= 0 && depth < 10; depth++)
                {
                    if (checkIdx == rightHandBone) { rightHandBones.Add(bone.Index); break; }
                    if (checkIdx == leftHandBone) { leftHandBones.Add(bone.Index); break; }
                    // The parent index is used directly as a position in Bones, so the walk
                    // depends on each bone's index matching its place in the list.
                    checkIdx = _bodyModel.Skeleton.Bones[checkIdx].ParentIndex;
                }
            }
            LogFile.WriteVerbose($"[C3] ComputeAnchorsFromMesh: RightHandBones={string.Join(",", rightHandBones)}, LeftHandBones={string.Join(",", leftHandBones)}");
        }

        if (skeletonModel.Skeleton != null)
        {
            foreach (var bone in skeletonModel.Skeleton.Bones)
            {
                int checkIdx = bone.ParentIndex;
                // This is the same bounded 10-level walk as for the hands, but over the head
                // skeleton's bones.
                for (int depth = 0; checkIdx >= 0 && depth < 10; depth++)
                {
                    if (checkIdx == headBone) { headBones.Add(bone.Index); break; }
                    checkIdx = skeletonModel.Skeleton.Bones[checkIdx].ParentIndex;
                }
            }
            LogFile.WriteVerbose($"[C3] ComputeAnchorsFromMesh: HeadBones={string.Join(",", headBones)} (from nude body model)");
        }

        var rightHandVertices = new List<Vector3>();
        var leftHandVertices = new List<Vector3>();
        // These hold the last mesh that contributed a vertex to each hand, not the mesh that
        // contributed the most.
        int rightMeshIdx = 0, leftMeshIdx = 0;

        // First, log top bone references in mesh for diagnostics
        var boneReferenceCount = new Dictionary<int, int>();  // bone -> vertex count

        // A single pass over every vertex of the body mesh does two jobs: it fills the diagnostic
        // bone histogram and it sorts out the hand vertices.
        for (int i = 0; i < _bodyModel.Meshes.Count; i++)
        {
            var mesh = _bodyModel.Meshes[i];
            // Meshes without source vertices contribute nothing.
            if (mesh.SourceVertices == null) continue;

            foreach (var v in mesh.SourceVertices)
            {
                // Only the first two bone influences of each vertex are examined.
                int boneIdx1 = (int)v.BoneIndex1;
                int boneIdx2 = (int)v.BoneIndex2;

                // Count top bone references
                if (v.BoneWeight1 > 0.1f)
                {
                    if (!boneReferenceCount.ContainsKey(boneIdx1)) boneReferenceCount[boneIdx1] = 0;
                    boneReferenceCount[boneIdx1]++;
                }
                // The histogram counts influences above 0.1. A vertex with both influences over
                // that weight is counted once under each bone.
                if (v.BoneWeight2 > 0.1f)
                {
                    if (!boneReferenceCount.ContainsKey(boneIdx2)) boneReferenceCount[boneIdx2] = 0;
                    boneReferenceCount[boneIdx2]++;
                }

                // A vertex joins a hand only when one of its two influences is on that hand's bone
                // set with a weight above 0.3. The checks are independent, so a single vertex can
                // land in both lists.
                bool isRight = (rightHandBones.Contains(boneIdx1) && v.BoneWeight1 > 0.3f) ||
                              (rightHandBones.Contains(boneIdx2) && v.BoneWeight2 > 0.3f);
                bool isLeft = (leftHandBones.Contains(boneIdx1) && v.BoneWeight1 > 0.3f) ||
                             (leftHandBones.Contains(boneIdx2) && v.BoneWeight2 > 0.3f);

                if (isRight)
                {
                    rightHandVertices.Add(v.Position);
                    rightMeshIdx = i;
                }
                if (isLeft)
                {
                    leftHandVertices.Add(v.Position);
                    leftMeshIdx = i;
                }
            }
        }

        // Log top bone references
        var topBones = boneReferenceCount.OrderByDescending(kv => kv.Value).Take(20).ToList();
        // The 20 bones with the most vertices are logged; the list only feeds diagnostics.
        LogFile.WriteVerbose($"[C3] ComputeAnchorsFromMesh: Top bones by vertex count: {string.Join(", ", topBones.Select(kv => $"{kv.Key}:{kv.Value}"))}");

        // Compute head anchor from node_head* weighted vertices from nude body model
        var headVertices = new List<Vector3>();
        int headMeshIdx = 0;
        // Head vertices use the same two-influence test with the same 0.3 weight threshold, taken
        // from the head skeleton's own meshes.
        if (skeletonModel.Meshes != null)
        {
            for (int i = 0; i < skeletonModel.Meshes.Count; i++)
            {
                var mesh = skeletonModel.Meshes[i];
                if (mesh.SourceVertices == null) continue;

                foreach (var v in mesh.SourceVertices)
                {
                    int boneIdx1 = (int)v.BoneIndex1;
                    int boneIdx2 = (int)v.BoneIndex2;

                    bool isHead = (headBones.Contains(boneIdx1) && v.BoneWeight1 > 0.3f) ||
                                  (headBones.Contains(boneIdx2) && v.BoneWeight2 > 0.3f);

                    if (isHead)
                    {
                        headVertices.Add(v.Position);
                        headMeshIdx = i;
                    }
                }
            }
        }

        // The three flags are always overwritten. An anchor vector and mesh index change only when
        // its flag is true, so a missing anchor keeps its older value.
        _hasRightHandAnchor = rightHandVertices.Count > 0;
        _hasLeftHandAnchor = leftHandVertices.Count > 0;
        _hasHeadAnchor = headVertices.Count > 0;

        if (_hasRightHandAnchor)
        {
            _rightHandAnchor = Vector3.Zero;
            // The hand anchor is the plain mean of the vertex positions. For example, vertices at
            // (0,0,0) and (2,4,6) give (1,2,3).
            foreach (var v in rightHandVertices) _rightHandAnchor += v;
            _rightHandAnchor /= rightHandVertices.Count;
            _rightHandAnchorMeshIndex = rightMeshIdx;
        }

        if (_hasLeftHandAnchor)
        {
            _leftHandAnchor = Vector3.Zero;
            foreach (var v in leftHandVertices) _leftHandAnchor += v;
            _leftHandAnchor /= leftHandVertices.Count;
            _leftHandAnchorMeshIndex = leftMeshIdx;
        }

        // Compute head anchor - hair (head accessory slot) should attach to the head/face area
        // For C3 models, compute the actual head bounding box
        if (_hasHeadAnchor)
        {
            // Calculate head bounding box from weighted vertices
            float minX = headVertices.Min(v => v.X);
            // The head box is built from every head vertex, with no outlier rejection.
            float maxX = headVertices.Max(v => v.X);
            float minY = headVertices.Min(v => v.Y);
            float maxY = headVertices.Max(v => v.Y);
            float minZ = headVertices.Min(v => v.Z);
            float maxZ = headVertices.Max(v => v.Z);

            // Hair attaches at the CENTER of the head's TOP surface (XZ centered, Y at top)
            // Apply body-specific offset
            Vector3 headOffset = _body switch
            {
                2001 or 2002 => new Vector3(0f, 0f, 10f),  // warrior male/female
                1003 => new Vector3(0f, -2f, 25f),          // trojan male
                1004 => new Vector3(0f, 0f, 50f),           // archer female
                _ => new Vector3(0f, 0f, 10f)
            };
            // Worked example: with X from -4 to 6, Y from -2 to 2, minZ of -30 and body 1004, the
            // anchor is (1, 0, 20). For body 1003 this method also shifts Y by -2 and adds 25 to
            // Z, while ComputeHeadAnchorForBone uses 10 on Z for that body.
            _headAnchor = new Vector3(
                (minX + maxX) / 2f + headOffset.X,
                (minY + maxY) / 2f + headOffset.Y,
                minZ + headOffset.Z);  // Z is usually height in this client

            // Store bbox for debug anchor overlay
            _headBBoxMin = new Vector3(minX, minY, minZ);
            // These bounds and _hasHeadBBox are shared with ComputeHeadAnchorForBone, so whichever
            // of the two runs last decides what the debug overlay shows.
            _headBBoxMax = new Vector3(maxX, maxY, maxZ);
            _hasHeadBBox = true;
            LogFile.WriteVerbose($"[C3] ComputeAnchorsFromMesh: Using CENTER-TOP of head bbox for hair anchor, bbox=[({minX:F2},{minY:F2},{minZ:F2}) to ({maxX:F2},{maxY:F2},{maxZ:F2})], anchor=({_headAnchor.X:F2},{_headAnchor.Y:F2},{_headAnchor.Z:F2})");
            _headAnchorMeshIndex = headMeshIdx;
            // The head bone is recorded only when a head anchor was found; otherwise
            // _headBoneIndex keeps its earlier value.
            _headBoneIndex = headBone;
        }

        // Only the hand anchors set this flag; having a head anchor alone leaves it false.
        _hasComputedHandAnchors = _hasRightHandAnchor || _hasLeftHandAnchor;

        // The positions logged for an anchor whose flag is false are leftovers from earlier state,
        // not results of this call.
        LogFile.WriteVerbose($"[C3] ComputeAnchorsFromMesh: RightHand={rightHandVertices.Count} verts (hasAnchor={_hasRightHandAnchor}) at ({_rightHandAnchor.X:F2},{_rightHandAnchor.Y:F2},{_rightHandAnchor.Z:F2}) mesh[{_rightHandAnchorMeshIndex}], " +
                     $"LeftHand={leftHandVertices.Count} verts (hasAnchor={_hasLeftHandAnchor}) at ({_leftHandAnchor.X:F2},{_leftHandAnchor.Y:F2},{_leftHandAnchor.Z:F2}) mesh[{_leftHandAnchorMeshIndex}]");
        LogFile.WriteVerbose($"[C3] ComputeAnchorsFromMesh: Head={headVertices.Count} verts (hasAnchor={_hasHeadAnchor}) at ({_headAnchor.X:F2},{_headAnchor.Y:F2},{_headAnchor.Z:F2}) mesh[{_headAnchorMeshIndex}], headBone={_headBoneIndex}");
    }

    /// <summary>
    /// Compute head anchor for a specific bone index. Used when hair uses a different bone than body head.
    /// </summary>
    private Vector3 ComputeHeadAnchorForBone(int boneIndex)
    {
        // Clear debug vertices
        _headBBoxVertices.Clear();

        // The debug vertex list is always cleared first, so an early return leaves it empty and
        // the box flagged absent.
        if (_bodyModel == null)
        {
            _hasHeadBBox = false;
            return Vector3.Zero;
        }

        // The bone and its descendants up to 10 levels deep are taken from _bodyModel, not from
        // the nude body that ComputeHandAnchorsFromMesh prefers for the head.
        var headBones = new HashSet<int> { boneIndex };
        if (_bodyModel.Skeleton != null)
        {
            // Find all bones that are child of this bone
            foreach (var bone in _bodyModel.Skeleton.Bones)
            {
                int checkIdx = bone.ParentIndex;
                for (int depth = 0; checkIdx >= 0 && depth < 10; depth++)
                {
                    if (checkIdx == boneIndex) { headBones.Add(bone.Index); break; }
                    checkIdx = _bodyModel.Skeleton.Bones[checkIdx].ParentIndex;
                }
            }
        }

        // Compute head bounding box from all vertices with any weight on the head bones
        var headVertices = new List<Vector3>();
        int totalVertices = 0;
        int weightedVerts = 0;
        int medWeightVerts = 0;
        int lowWeightVerts = 0;
        float maxWeight = 0f;

        foreach (var mesh in _bodyModel.Meshes)
        {
            if (mesh.SourceVertices == null) continue;

            foreach (var v in mesh.SourceVertices)
            {
                int boneIdx1 = (int)v.BoneIndex1;
                int boneIdx2 = (int)v.BoneIndex2;

                // The vertex's strongest influence among the head bones decides whether it is
                // included, and any weight above zero counts. This is looser than the 0.3
                // threshold used in ComputeHandAnchorsFromMesh.
                float maxBoneWeight = 0f;
                if (headBones.Contains(boneIdx1)) maxBoneWeight = Math.Max(maxBoneWeight, v.BoneWeight1);
                if (headBones.Contains(boneIdx2)) maxBoneWeight = Math.Max(maxBoneWeight, v.BoneWeight2);

                if (maxBoneWeight > 0f)
                {
                    totalVertices++;
                    maxWeight = Math.Max(maxWeight, maxBoneWeight);
                    // The three weight buckets only feed the log line; every vertex with a
                    // positive weight goes into the box whatever its bucket.
                    if (maxBoneWeight > 0.3f) { weightedVerts++; }
                    else if (maxBoneWeight > 0.1f) { medWeightVerts++; }
                    else { lowWeightVerts++; }
                    headVertices.Add(v.Position);
                }
            }
        }

        LogFile.Write($"[C3] ComputeHeadAnchorForBone: bone {boneIndex} weight distribution: " +
                     $"total={totalVertices}, >0.3={weightedVerts}, 0.1-0.3={medWeightVerts}, <0.1={lowWeightVerts}, maxWeight={maxWeight:F3}");

        // A return of Vector3.Zero cannot be told apart from a real anchor at the origin; callers
        // can check _hasHeadBBox, which is false on both zero-returning paths.
        if (headVertices.Count == 0)
        {
            _hasHeadBBox = false;
            LogFile.Write($"[C3] ComputeHeadAnchorForBone: bone {boneIndex} has 0 vertices weighted at any level");
            return Vector3.Zero;
        }

        // Store subset of vertices for debug rendering
        _headBBoxVertices.AddRange(headVertices.Take(100));

        float minX = headVertices.Min(v => v.X);
        float maxX = headVertices.Max(v => v.X);
        float minY = headVertices.Min(v => v.Y);
        float maxY = headVertices.Max(v => v.Y);
        float minZ = headVertices.Min(v => v.Z);
        float maxZ = headVertices.Max(v => v.Z);

        _headBBoxMin = new Vector3(minX, minY, minZ);
        _headBBoxMax = new Vector3(maxX, maxY, maxZ);
        _hasHeadBBox = true;

        LogFile.Write($"[C3] ComputeHeadAnchorForBone: bone {boneIndex} has {headVertices.Count} vertices, bbox=[({minX:F2},{minY:F2},{minZ:F2}) to ({maxX:F2},{maxY:F2},{maxZ:F2})]");

        // Body-specific hair attachment offset - positions hair on top of head
        Vector3 headOffset = _body switch
        {
            2001 or 2002 => new Vector3(0f, 0f, 10f),  // warrior male/female
            1003 => new Vector3(0f, 0f, 10f),           // trojan male
            1004 => new Vector3(0f, 0f, 50f),           // archer female
            _ => new Vector3(0f, 0f, 10f)
        };

        // Return CENTER X, mid Y, Z at the top of the head (minimum Z)
        return new Vector3(
            (minX + maxX) / 2f + headOffset.X,
            (minY + maxY) / 2f + headOffset.Y,
            minZ + headOffset.Z);
    }

    /// <summary>
    /// Loads a body mesh from fixed equipment IDs derived from the body code alone; the argument
    /// does not affect which IDs are tried.
    /// </summary>
    private void TryLoadDefaultBodyMesh(int bodyMeshId)
    {
        // Unknown body codes fall back on the gender flag: male maps to prefix 3 and female to
        // prefix 1.
        int bodyPrefix = _body switch
        {
            2001 => 1,  // warrior male
            2002 => 2,  // warrior female
            1003 => 3,  // trojan male
            1004 => 4,  // archer female
            _ => _isMale ? 3 : 1
        };

        // For example, body 2002 gives prefix 2 and nude body ID 2000000.
        int nudeBodyId = bodyPrefix * 1000000;
        LogFile.Write($"[C3] TryLoadDefaultBodyMesh: body={_body} prefix={bodyPrefix}, trying nude body {nudeBodyId}");

        // Try the nude body first
        try
        {
            var (nudeModel, nudeTexture) = _resourceManager.LoadEquipment(nudeBodyId, false, 0, false);
            // A model counts as loaded only when it has at least one mesh; otherwise the next
            // candidate is tried.
            if (nudeModel != null && nudeModel.Meshes.Count > 0)
            {
                _bodyModel = nudeModel;
                _bodyTexture = nudeTexture;
                LogFile.Write($"[C3] TryLoadDefaultBodyMesh: Loaded nude body {nudeBodyId} - Meshes={nudeModel.Meshes.Count}");
                return;  // Success, exit method
            }
        }
        catch (Exception ex)
        {
            LogFile.Write($"[C3] TryLoadDefaultBodyMesh: Exception loading nude body {nudeBodyId}: {ex.Message}");
        }

        // Fallback options (these still have meshes for rendering if nude body fails)
        int[] fallbackArmors = { 134070, 137050, 143000, 145000, 184340, 134000 };
        for (int i = 0; i < fallbackArmors.Length; i++)
        {
            int armorMeshId = fallbackArmors[i];
            // The prefix is prepended to the six-digit armor ID, so prefix 2 with 134070 gives
            // 2134070.
            int fullArmorId = bodyPrefix * 1000000 + armorMeshId;

            // Exceptions from the fallback loads are dropped without logging, and the loop moves
            // on to the next armor.
            try
            {
                var (armorModel, armorTexture) = _resourceManager.LoadEquipment(fullArmorId, false, 0, false);

                if (armorModel != null && armorModel.Meshes.Count > 0)
                {
                    _bodyModel = armorModel;
                    _bodyTexture = armorTexture;
                    LogFile.Write($"[C3] TryLoadDefaultBodyMesh: Loaded fallback armor {fullArmorId} - Meshes={armorModel.Meshes.Count}");
                    return;
                }
            }
            catch { }
        }

        // When everything fails, _bodyModel and _bodyTexture are left as they were.
        LogFile.Write("[C3] TryLoadDefaultBodyMesh: All fallback options exhausted - no mesh available");
    }

    /// <summary>
    /// Try to load mesh geometry for a monster/NPC when no equipment record exists.
    /// Monster mesh IDs are 4-5 digit codes (e.g., 425, 8200) that map to Models/monster/{id}/{id}000000.c3
    /// </summary>
    private void TryLoadMonsterMeshGeometry(int monsterMeshId)
    {
        LogFile.Write($"[C3] TryLoadMonsterMeshGeometry: Looking for mesh geometry for monster {monsterMeshId}");
        // A folder already resolved elsewhere takes priority over the numeric ID. The alternate
        // folder appends "N" unless the name already ends with it.
        string folder = _resolvedMonsterFolder ?? monsterMeshId.ToString();
        string nFolder = folder.EndsWith("N") ? folder : folder + "N";

        // Try formats in order of likelihood:
        // 1. Models/monster/{folder}/{monsterId}000000.c3 (standard)
        // 2. Models/monster/{nFolder}/{monsterId}000000.c3 (alternate)
        // 3. Models/monster/{folder}/phy.c3 and {nFolder}/phy.c3 (physics mesh)
        // 4. Models/monster/{folder}/{id:D9}.c3 and {nFolder}/{id:D9}.c3 (zero-padded 9-digit)
        // 5. Enumerate the directory to find a matching file
        string[] patterns = new[]
        {
            $"monster/{folder}/{monsterMeshId}000000.c3",      // standard
            $"monster/{nFolder}/{monsterMeshId}000000.c3",      // alternate
            $"monster/{folder}/phy.c3",                         // physics mesh
            $"monster/{nFolder}/phy.c3",                        // physics mesh alt
            $"monster/{folder}/{monsterMeshId:D9}.c3",         // zero-padded
            $"monster/{nFolder}/{monsterMeshId:D9}.c3"         // zero-padded alt
        };

        // Try each pattern in order; the first valid mesh wins
        foreach (var modelPath in patterns)
        {
            LogFile.Write("[C3] TryLoadMonsterMeshGeometry: Trying pattern: " + modelPath);

            // Check if file exists first
            string fullPath = "Models/" + modelPath;
            // An uninitialized content manager causes every pattern to be skipped and the
            // enumeration below to be skipped as well.
            if (!GameContentManager.IsInitialized || !GameContentManager.FileExists(fullPath))
                continue;

            var model = _resourceManager.LoadModel(modelPath);
            // Only _bodyModel is set here; no texture is assigned for monster meshes.
            if (model != null && model.Meshes != null && model.Meshes.Count > 0)
            {
                _bodyModel = model;
                LogFile.Write($"[C3] TryLoadMonsterMeshGeometry: SUCCESS - Loaded mesh from {modelPath} - Meshes={model.Meshes.Count}");
                return;
            }

            LogFile.Write("[C3] TryLoadMonsterMeshGeometry: File found but no mesh geometry: " + modelPath);
        }

        // Still failed - try enumerating files to find the mesh
        if (GameContentManager.IsInitialized)
        {
            // The wildcard after the folder name matches any folder that starts with it, such as
            // 425, 425N and 4250.
            string folderPattern = $"Models/monster/{folder}*/*.c3";
            var files = GameContentManager.EnumerateFiles(folderPattern).ToList();
            LogFile.Write($"[C3] TryLoadMonsterMeshGeometry: Enumerating {folderPattern}, found {files.Count} files");

            foreach (var file in files)
            {
                // Filter out weapon/adornment files (3-digit numeric names) - only load body meshes
                string fileName = Path.GetFileNameWithoutExtension(file);
                // Files whose names parse as integers from 100 to 999 are skipped; all other
                // names, numeric or not, are tried.
                bool isWeaponMesh = int.TryParse(fileName, out int nameValue) && (nameValue >= 100 && nameValue < 1000);
                if (!isWeaponMesh)
                {
                    // Convert full path to resource manager format ("monster/...")
                    string resourcePath = file.StartsWith("Models/", StringComparison.OrdinalIgnoreCase)
                        ? file.Substring(7)  // Remove "Models/" prefix
                        : file;
                    LogFile.Write("[C3] TryLoadMonsterMeshGeometry: Trying enumerated file: " + resourcePath);
                    // Unlike the fixed patterns, enumerated files are loaded without a separate
                    // existence check, in the order the enumeration returns them.
                    var model = _resourceManager.LoadModel(resourcePath);
                    if (model != null && model.Meshes != null && model.Meshes.Count > 0)
                    {
                        _bodyModel = model;
                        LogFile.Write($"[C3] TryLoadMonsterMeshGeometry: SUCCESS - Loaded mesh from {resourcePath} - Meshes={model.Meshes.Count}");
                        return;
                    }
                }
            }
        }

        LogFile.Write($"[C3] TryLoadMonsterMeshGeometry: No mesh geometry found for monster {monsterMeshId} - monster will not render");
    }

    /// <summary>
    /// Try to load a skeleton with enough bones from the body's animation files
    /// </summary>
    private LoadedSkeleton TryLoadSkeletonFromAnimation(int bodyMeshId, int requiredBoneCount)
    {
        // Map body code (1003, 2002, etc.) to animation directory format (0001, 0002)
        int bodyInt = bodyMeshId % 10000;
        int bodyCode = GetSingleDigitBody(bodyInt);
        // The code is placed after three zeros, so a code of 2 gives "0002". A code with more than
        // one digit gives a longer folder name.
        string animDir = $"000{bodyCode}";

        LogFile.Write($"[C3] TryLoadSkeletonFromAnimation: Looking for skeleton from animation for body {bodyInt} (bodyCode={bodyCode}, animDir={animDir}, requiredBones>{requiredBoneCount})");

        // Try direct module paths
        var paths = new List<string>
        {
            $"{animDir}/000/100.c3",
            $"{animDir}/000/101.c3",
            $"{animDir}/410/100.c3",
            $"{bodyInt}/000/100.c3"   // fallback: try direct body path
        };

        // The paths are tried in order, and an exception on one path is logged before moving on to
        // the next.
        foreach (var path in paths)
        {
            LogFile.Write($"[C3] TryLoadSkeletonFromAnimation: Trying animation path: {path}");
            try
            {
                var anim = _resourceManager.LoadC3Model(path);
                if (anim != null && anim.HasSkeleton)
                {
                    // A model that reports a skeleton but has a null Skeleton is treated as having
                    // zero bones.
                    int boneCount = anim.Skeleton?.Bones.Count ?? 0;
                    LogFile.Write($"[C3] TryLoadSkeletonFromAnimation: Found skeleton in {path} with {boneCount} bones");
                    // The bone count must be strictly greater than the requirement, so exactly
                    // requiredBoneCount bones is rejected.
                    if (boneCount > requiredBoneCount)
                    {
                        LogFile.Write($"[C3] TryLoadSkeletonFromAnimation: SUCCESS - Using skeleton from {path} (bones={boneCount}, required>{requiredBoneCount})");
                        return anim.Skeleton;
                    }
                    else
                    {
                        LogFile.Write($"[C3] TryLoadSkeletonFromAnimation: Skeleton has insufficient bones ({boneCount} <= {requiredBoneCount})");
                    }
                }
                else
                {
                    LogFile.Write($"[C3] TryLoadSkeletonFromAnimation: No skeleton in {path}");
                }
            }
            catch (Exception ex)
            {
                LogFile.Write($"[C3] TryLoadSkeletonFromAnimation: Exception loading {path}: {ex.Message}");
            }
        }

        LogFile.Write($"[C3] TryLoadSkeletonFromAnimation: No suitable skeleton found from animations");
        // Null means no path produced a large enough skeleton; callers need to handle it.
        return null;
    }
}
