/*
 * Resolves a character's hair mesh from its body code and hair id through a chain of config id
 * lookups, loads the model and a matching texture, and derives placement data for the rest of the
 * partial class. The placement data is the local position of bone 0, an anchor matrix taken from
 * the first animation keyframe, the mesh bounding-box center, a vertex centroid and a
 * bottom-center attachment point with a hole diameter. LoadHairModel calls ComputeHairMeshCentroid
 * and then ComputeHairAttachmentPoint only after _hairModel holds a loaded model, because both
 * read that field. On the early-return and failure paths the model and texture are left null.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Models.C3;

namespace RenraDex.Game.Rendering
{
    public partial class ManagedCharacter : IDisposable
    {
        /// <summary>
        /// Builds the hair id, looks it up in up to four steps, loads the mesh, then picks a
        /// texture from the path the mesh resolved to, so that a fallback mesh gets a texture of
        /// the same style.
        /// </summary>
        private void LoadHairModel()
        {
            // Cleared first so that every early return below leaves the character with no hair
            // model or texture rather than with the previous ones.
            _hairModel = null;
            _hairTexture = null;
            
            // Mesh codes 1 to 999 count as monsters and get no hair; 0 and codes of 1000 or more
            // go on to the hair id check.
            if (_mesh > 0 && _mesh < 1000)
            {
                LogFile.WriteVerbose($"[C3] LoadHairModel: Skipping hair for monster mesh {_mesh}");
                return; 
            }
            
            // A hair id of 0 means the character has no hair to load.
            if (_hairId == 0)
            {
                LogFile.WriteVerbose($"[C3] LoadHairModel: No hair ID for UID={_uid}");
                return;
            }

            int bodyPrefix;
            // Only these four body codes map directly; any other body falls back to prefix 4 for
            // males and 2 for females.
            switch (_body)
            {
                case 2001: bodyPrefix = 1; break;
                case 2002: bodyPrefix = 2; break;
                case 1003: bodyPrefix = 3; break;
                case 1004: bodyPrefix = 4; break;
                default:   bodyPrefix = _isMale ? 4 : 2; break;
            }

            // Example: body 2001 gives prefix 1, and hair id 342 gives 1000000 + 119000 + 342 =
            // 1119342. A hair id of 1000 or more spills into the 119 digits.
            int fullHairId = bodyPrefix * 1000000 + 119000 + _hairId;

            LogFile.WriteVerbose($"[C3] LoadHairModel: UID={_uid}, HairId={_hairId}, Body={_body}, BodyPrefix={bodyPrefix}, FullHairId={fullHairId}");

            string? hairPath = null;
            var config = _resourceManager.ConfigManager;
            
            // Without a config manager, hairPath stays null and the method ends at the "no hair
            // mesh path" log.
            if (config != null)
            {
                // Priority 1: /hair/ directory
                hairPath = config.ObjConfig.GetMeshPath(fullHairId);
                if (hairPath != null)
                {
                    LogFile.WriteVerbose($"[C3] LoadHairModel: Found in /hair (119XXX): {fullHairId} -> {hairPath}");
                }
                else
                {
                    // The hundreds part is read as a color and the last two digits as a style.
                    int colorStart = _hairId / 100;
                    int styleIdx = _hairId % 100;         // 3 for 40003

                    // Priority 2: /mesh/ directory (1XXXXX pattern)
                int altId = bodyPrefix * 1000000 + 116000 + (colorStart + styleIdx);
                    // The color and style are added, not joined: hair id 342 gives 3 + 42 = 45, so
                    // prefix 1 looks up 1116045.
                    hairPath = config.ObjConfig.GetMeshPath(altId);
                    if (hairPath != null)
                    {
                        LogFile.WriteVerbose($"[C3] LoadHairModel: Found in /mesh (116XXX): {altId} -> {hairPath}");
                    }
                    else
                    {
                        // Priority 3: fallback to style 42 within the clamped color range
                        int fallbackId = 42;
                        // The color is clamped to 3..9. For example, hair id 215 becomes color 3
                        // and hair id 1250 becomes color 9 (1250 / 100 = 12), so prefix 2 looks up
                        // 2119342 or 2119942.
                        int fallbackColor = _hairId / 100;
                        if (fallbackColor < 3) fallbackColor = 3;
                        if (fallbackColor > 9) fallbackColor = 9;
                        int fallbackFullId = bodyPrefix * 1000000 + 119000 + fallbackColor * 100 + fallbackId;
                        hairPath = config.ObjConfig.GetMeshPath(fallbackFullId);
                        if (hairPath != null)
                        {
                            LogFile.WriteVerbose($"[C3] LoadHairModel: Using fallback style {fallbackId}: {fallbackFullId} -> {hairPath}");
                        }
                        else
                        {
                            // Priority 4: Ultimate fallback - style 342
                            int ultimateFallbackFullId = bodyPrefix * 1000000 + 119000 + 342;
                            // When the clamped color is 3, this id equals the priority 3 id, so
                            // the same lookup runs twice.
                            hairPath = config.ObjConfig.GetMeshPath(ultimateFallbackFullId);
                            if (hairPath != null)
                            {
                                LogFile.WriteVerbose($"[C3] LoadHairModel: Using default fallback: {ultimateFallbackFullId} -> {hairPath}");
                            }
                        }
                    }
                }
            }

            if (hairPath != null)
            {
                // Strip "c3/" prefix if present (config paths include it, but resource manager adds it)
                if (hairPath.StartsWith("c3/", StringComparison.OrdinalIgnoreCase))
                    hairPath = hairPath.Substring(3);
                
                // A null result skips all placement and texture work and is logged at the outer
                // else.
                _hairModel = _resourceManager.LoadC3Model(hairPath);
                if (_hairModel != null)
                {
                    // Log hair mesh info
                    int totalVertices = 0;
                    // The vertex total is only logged. Meshes with no source vertices add nothing.
                    foreach (var m in _hairModel.Meshes)
                    {
                        if (m.SourceVertices != null)
                            totalVertices += m.SourceVertices.Length;
                    }
                    LogFile.WriteVerbose($"[C3] LoadHairModel: Loaded hair mesh - Meshes={_hairModel.Meshes.Count}, TotalVerts={totalVertices}");
                    
                    // Log hair skeleton info
                    _hasHairBone0 = false;
                    // The bone 0 flags are reset on each load so that a hair model without a
                    // skeleton does not keep the previous model's bone position.
                    _hairBone0Position = Vector3.Zero;
                    if (_hairModel.HasSkeleton && _hairModel.Skeleton != null)
                    {
                        LogFile.WriteVerbose($"[C3] LoadHairModel: Hair has skeleton with {_hairModel.Skeleton.Bones.Count} bones");
                        // At most the first five bones are logged, whatever the skeleton size.
                        for (int i = 0; i < Math.Min(5, _hairModel.Skeleton.Bones.Count); i++)
                        {
                            var bone = _hairModel.Skeleton.Bones[i];
                            LogFile.WriteVerbose($"[C3] LoadHairModel: Bone[{i}] = {bone.Name}, Pos=({bone.LocalPosition.X:F2}, {bone.LocalPosition.Y:F2}, {bone.LocalPosition.Z:F2})");
                        }

                        // Get Bone_0 position for attachment
                        if (_hairModel.Skeleton.Bones.Count > 0)
                        {
                            var bone0 = _hairModel.Skeleton.Bones[0];
                            // This is the bone's local position as stored in the skeleton; no
                            // parent transform is applied here.
                            _hairBone0Position = bone0.LocalPosition;
                            _hasHairBone0 = true;
                            LogFile.WriteVerbose($"[C3] LoadHairModel: Using Bone_0 position ({_hairBone0Position.X:F2}, {_hairBone0Position.Y:F2}, {_hairBone0Position.Z:F2}) for attachment");
                        }
                    }
                    else
                    {
                        LogFile.WriteVerbose($"[C3] LoadHairModel: Hair has NO skeleton");
                    }
                    
                    // Extract anchor matrix from hair's first animation
                    if (_hairModel.Animations.Count > 0)
                    {
                        var hairAnim = _hairModel.Animations[0];
                        // Only the first bone animation of the first animation is examined. If any
                        // check fails, WeaponAnchorMatrix keeps whatever value the loader gave it.
                        if (hairAnim.BoneAnimations.Count >= 1 && hairAnim.BoneAnimations[0].HasRawMatrices)
                        {
                            var firstKf = hairAnim.BoneAnimations[0].Keyframes[0];
                            if (firstKf.RawMatrix.HasValue)
                            {
                                _hairModel.WeaponAnchorMatrix = firstKf.RawMatrix.Value;
                                LogFile.Write($"[C3] LoadHairModel: Extracted KKEY anchor matrix for hair");
                            }
                        }
                    }
                    
                    // Extract hair-only mesh centroid for head anchor positioning
                    ComputeHairMeshCentroid();

                    // Compute attachment point of the hair model
                    ComputeHairAttachmentPoint();

                    // Compute hair mesh bounding box
                    _hasHairBBox = false;
                    // Only the first mesh's stored bounds are used, even when the model has
                    // several meshes.
                    _hairBBoxCenter = Vector3.Zero;
                    if (_hairModel.Meshes.Count > 0)
                    {
                        // Use first mesh bounds (hair model should be single mesh typically)
                        var firstMesh = _hairModel.Meshes[0];
                        var bboxMin = firstMesh.BoundsMin;
                        var bboxMax = firstMesh.BoundsMax;

                        // Check if bounds are valid (not zero or NaN)
                        var bboxSize = bboxMax - bboxMin;
                        // Bounds whose diagonal is 0.1 or less are rejected. For example, min
                        // (0,0,0) and max (0.05,0.05,0.05) give a length of about 0.087, so
                        // _hasHairBBox stays false. A NaN length also fails the comparison.
                        if (bboxSize.Length() > 0.1f)
                        {
                            _hairBBoxCenter = (bboxMin + bboxMax) * 0.5f;
                            _hasHairBBox = true;
                            LogFile.WriteVerbose($"[C3] LoadHairModel: BBox Min=({bboxMin.X:F2},{bboxMin.Y:F2},{bboxMin.Z:F2}), " +
                                $"Max=({bboxMax.X:F2},{bboxMax.Y:F2},{bboxMax.Z:F2}), " +
                                $"Center=({_hairBBoxCenter.X:F2},{_hairBBoxCenter.Y:F2},{_hairBBoxCenter.Z:F2})");
                        }
                    }

                    // Hat/cap detection: path contains /mesh/ directory
                    // Example: mesh/000084.obj ← texture should be texture/000084.dds (same base name)
                    if (hairPath.Contains("/mesh/") || hairPath.Contains("\\mesh\\") ||
                        hairPath.StartsWith("mesh/", StringComparison.OrdinalIgnoreCase) ||
                        hairPath.StartsWith("mesh\\", StringComparison.OrdinalIgnoreCase))
                    {
                        // Both slash styles are checked because the config path may use either
                        // separator.
                        string meshBaseName = System.IO.Path.GetFileNameWithoutExtension(hairPath);
                        string meshTexturePath = $"texture/{meshBaseName}.dds";

                        // This branch never tries the hair/ texture directory. If the load fails,
                        // the texture stays null.
                        _hairTexture = _resourceManager.LoadTexture(meshTexturePath);
                        if (_hairTexture != null)
                        {
                            LogFile.WriteVerbose($"[C3] LoadHairModel: Loaded hat/cap texture from {meshTexturePath}");
                        }
                        else
                        {
                            LogFile.WriteVerbose($"[C3] LoadHairModel: Hat/cap texture not found at {meshTexturePath}");
                        }
                    }
                    else
                    {
                        // Try to load hair texture
                        // Map mesh style number back to texture style number when the mesh fell back
                        string meshFileName = System.IO.Path.GetFileNameWithoutExtension(hairPath);
                        // -1 marks a file name too short to parse, and it makes meshFellBack false
                        // below.
                        int meshStyleNum = -1;
                        // The last two digits of the mesh file name give the style it actually
                        // resolved to. A non-numeric tail makes TryParse set meshStyleNum to 0.
                        if (meshFileName.Length >= 3)
                            int.TryParse(meshFileName.Substring(meshFileName.Length - 2), out meshStyleNum);

                        int originalStyleId = _hairId % 100;
                        // Example: hair id 345 resolved through priority 3 to a file whose last
                        // two digits are 42, so 42 != 45 and the mesh fell back. A non-numeric
                        // tail parses as 0, which also counts as a fallback unless the original
                        // style is 0.
                        bool meshFellBack = meshStyleNum >= 0 && meshStyleNum != originalStyleId;

                        // This clamped color is used only when the mesh fell back. Otherwise the
                        // unclamped hair id is used as it is.
                        int colorStart = _hairId / 100;
                        if (colorStart < 3) colorStart = 3;
                        if (colorStart > 9) colorStart = 9;

                        int textureStyleId;
                        if (meshFellBack)
                        {
                            // Continuing the example, 3 * 100 + 42 gives texture style 342.
                            textureStyleId = colorStart * 100 + meshStyleNum;
                            LogFile.WriteVerbose($"[C3] LoadHairModel: Mesh fell back (style {originalStyleId} -> {meshStyleNum}), using texture style {textureStyleId}");
                        }
                        else
                        {
                            textureStyleId = _hairId;
                        }

                        // With prefix 1 and style 342, the file name is 001119342.dds. D3 only
                        // pads to at least three digits, so styles of 1000 or more make longer
                        // names.
                        string textureFileName = $"00{bodyPrefix}119{textureStyleId:D3}.dds";
                        string hairTexturePath = $"hair/{textureFileName}";
                        _hairTexture = _resourceManager.LoadTexture(hairTexturePath);

                        // Check if main texture exists and has valid dimensions
                        if (_hairTexture != null && _hairTexture.Width > 0)
                        {
                            // A texture counts as found only when it is non-null with a positive
                            // width. Otherwise the color-300 fallback below is tried.
                            LogFile.WriteVerbose($"[C3] LoadHairModel: Loaded hair texture from {hairTexturePath} ({_hairTexture.Width}x{_hairTexture.Height})");
                        }
                        else
                        {
                            // Fallback: default color range 300 with the same style
                            int fallbackColorStart = 300 + (meshStyleNum >= 0 ? meshStyleNum : originalStyleId);
                            // The parsed mesh style is preferred and the original style is used
                            // only when nothing was parsed: meshStyleNum 42 gives 342, so prefix 2
                            // tries hair/002119342.dds.
                            string fallbackTextureFileName = $"00{bodyPrefix}119{fallbackColorStart:D3}.dds";
                            string fallbackTexturePath = $"hair/{fallbackTextureFileName}";
                            _hairTexture = _resourceManager.LoadTexture(fallbackTexturePath);

                            if (_hairTexture != null && _hairTexture.Width > 0)
                            {
                                LogFile.WriteVerbose($"[C3] LoadHairModel: Using default color fallback {fallbackTexturePath} ({_hairTexture.Width}x{_hairTexture.Height})");
                            }
                            else
                            {
                                LogFile.WriteVerbose($"[C3] LoadHairModel: Hair texture not found at {hairTexturePath} or {fallbackTexturePath}");
                            }
                        }
                    }
                }
                else
                {
                    LogFile.WriteVerbose($"[C3] LoadHairModel: Failed to load hair mesh from {hairPath}");
                }
            }
            else
            {
                // Reached when the config is missing or all four id lookups return null.
                LogFile.WriteVerbose($"[C3] LoadHairModel: No hair mesh path found for HairId={_hairId}, FullHairId={fullHairId}");
            }
        }

        /// <summary>
        /// Compute the average of all hair-mesh vertex positions. Called once at load.
        /// </summary>
        private void ComputeHairMeshCentroid()
        {
            // The flag and centroid are reset before the null check, so a call with no model
            // reports no centroid.
            _hasHairMeshCentroid = false;
            _hairMeshCentroid = Vector3.Zero;
            if (_hairModel == null) return;

            Vector3 sum = Vector3.Zero;
            int count = 0;
            // The Y range is tracked only for the log line; it does not affect the centroid.
            float minY = float.MaxValue, maxY = float.MinValue;
            foreach (var m in _hairModel.Meshes)
            {
                if (m.SourceVertices == null) continue;
                foreach (var v in m.SourceVertices)
                {
                    // A Vector3 is rebuilt from the vertex position's components before summing.
                    sum += new Vector3(v.Position.X, v.Position.Y, v.Position.Z);
                    count++;
                    if (v.Position.Y < minY) minY = v.Position.Y;
                    if (v.Position.Y > maxY) maxY = v.Position.Y;
                }
            }
            // With no vertices in any mesh, the centroid stays zero and the flag stays false,
            // which avoids dividing by zero.
            if (count > 0)
            {
                _hairMeshCentroid = sum / count;
                _hasHairMeshCentroid = true;
                LogFile.WriteVerbose($"[C3] ComputeHairMeshCentroid: Centroid=({_hairMeshCentroid.X:F2}, {_hairMeshCentroid.Y:F2}, {_hairMeshCentroid.Z:F2}), " +
                    $"VertexCount={count}, Y-range=[{minY:F2}, {maxY:F2}]");
            }
            else
            {
                LogFile.Write($"[C3] ComputeHairMeshCentroid: No vertices found in hair mesh");
            }
        }

        /// <summary>
        /// Compute the hair attachment point (hole center) from the loaded hair mesh.
        /// Uses the center of the mesh bounding box at its minimum Y as the hole location.
        /// </summary>
        private void ComputeHairAttachmentPoint()
        {
            // All three outputs are reset first, so a missing model or a vertex-free model leaves
            // _hasHairAttachmentPoint false and the diameter 0.
            _hasHairAttachmentPoint = false;
            _hairAttachmentPoint = Vector3.Zero;
            _hairHoleDiameter = 0f;
            
            if (_hairModel == null) return;

            // Collect all vertex positions and find bounding box
            var allVertices = new System.Collections.Generic.List<Vector3>();
            // The min and max sentinels are only read after the count check guarantees that at
            // least one vertex replaced them.
            float minX = float.MaxValue, maxX = float.MinValue;
            float minY = float.MaxValue, maxY = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;

            foreach (var m in _hairModel.Meshes)
            {
                if (m.SourceVertices == null) continue;
                foreach (var v in m.SourceVertices)
                {
                    var pos = new Vector3(v.Position.X, v.Position.Y, v.Position.Z);
                    allVertices.Add(pos);
                    
                    if (pos.X < minX) minX = pos.X;
                    if (pos.X > maxX) maxX = pos.X;
                    if (pos.Y < minY) minY = pos.Y;
                    if (pos.Y > maxY) maxY = pos.Y;
                    if (pos.Z < minZ) minZ = pos.Z;
                    if (pos.Z > maxZ) maxZ = pos.Z;
                }
            }

            if (allVertices.Count == 0)
            {
                LogFile.Write($"[C3] ComputeHairAttachmentPoint: No vertices found in hair mesh");
                return;
            }

            // Hole center = bounding box center at minimum Y
            _hairAttachmentPoint = new Vector3(
                (minX + maxX) / 2f,
                minY,
                (minZ + maxZ) / 2f
            );
            // Example: X from -2 to 2, Y from 10 to 14 and Z from -1.5 to 1.5 give an attachment
            // point of (0, 10, 0) and a hole diameter of max(4, 3) = 4.
            _hasHairAttachmentPoint = true;
            
            // Estimate hole diameter as the larger horizontal extent
            _hairHoleDiameter = Math.Max(maxX - minX, maxZ - minZ);

            // Calculate centroid for logging comparison
            Vector3 sum = Vector3.Zero;
            // This average is the same value ComputeHairMeshCentroid stores. It is recomputed here
            // only so the log can show it beside the attachment point.
            foreach (var v in allVertices) sum += v;
            Vector3 centroid = sum / allVertices.Count;
            
            {
                // Logs the attachment point, centroid, full bounding box, hole diameter and vertex
                // count together for comparison.
                LogFile.WriteVerbose($"[C3] ComputeHairAttachmentPoint: AttachPoint=({_hairAttachmentPoint.X:F2}, {_hairAttachmentPoint.Y:F2}, {_hairAttachmentPoint.Z:F2}), " +
                    $"Centroid=({centroid.X:F2}, {centroid.Y:F2}, {centroid.Z:F2}), " +
                    $"BBox=[({minX:F2},{minY:F2},{minZ:F2}) to ({maxX:F2},{maxY:F2},{maxZ:F2})], " +
                    $"HoleDiameter={_hairHoleDiameter:F2}, VertCount={allVertices.Count}");
            }
        }
    }
}
