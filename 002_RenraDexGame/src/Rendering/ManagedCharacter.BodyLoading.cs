using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace RenraDex.Game.Rendering;

public partial class ManagedCharacter : IDisposable
{
    /// <summary>
    /// Loads the body model from mesh ID
    /// </summary>
    private void LoadBodyModel()
    {
        // State from an earlier load is cleared first so a failed load leaves no old model or
        // texture behind.
        _bodyModel = null;
        _bodyTexture = null;
        _loggedHairAttachment = false;

        // ── Track what we've loaded ──
        bool usedArmorAsBody = false;
        bool usedGhostTransform = false;

        // ── Step 0: Ghost transform detection (mesh family 98 or 99) ──
        int meshFamily = (int)(_mesh / 10000000);
        if (meshFamily == 98 || meshFamily == 99)
        {
            string ghostC3 = $"ghost/{meshFamily:D3}/100.c3";
            string ghostTex = $"ghost/{meshFamily:D3}/1.dds";
            Core.LogFile.Write($"[C3] LoadBodyModel: Ghost transform {meshFamily} → {ghostC3}");

            _bodyModel = _resourceManager.LoadModel(ghostC3);
            if (_bodyModel != null)
            {
                // Use ghost model's own skeleton + mesh geometry + animations.
                if (_bodyModel.Meshes != null && _bodyModel.Meshes.Count > 0)
                {
                    _nudeBodyModel = _bodyModel;  // Hair/head attachment skeleton
                }
                _bodyTexture = _resourceManager.LoadTexture(ghostTex);
                Core.LogFile.Write($"[C3] LoadBodyModel: Ghost texture {(_bodyTexture != null ? "loaded" : "MISSING")} from '{ghostTex}'");
                usedGhostTransform = true;
                // Setting usedArmorAsBody stops the armor step and the mesh-ID load from replacing
                // the ghost model; the mesh ID is still resolved below to drive skeleton and
                // animation setup.
                usedArmorAsBody = true; // skip mesh 0 and armor

                Core.LogFile.Write($"[C3] LoadBodyModel: Ghost mesh loaded — Meshes={_bodyModel.Meshes?.Count ?? 0}, Animations={_bodyModel.Animations?.Count ?? 0}");
            }
            else
            {
                Core.LogFile.Write($"[C3] LoadBodyModel: Failed to load ghost mesh from '{ghostC3}' — falling through to normal resolution");
            }
        }

        // ── Step 1: If we have an equipped armor model, prefer it as the body model ──
        if (!usedGhostTransform && _armorId > 0 && _equipmentSystem != null)
        {
            var armorEquip = _equipmentSystem.GetEquippedItem(EquipmentSlot.Body);
            if (armorEquip?.Model != null && armorEquip.Model.Meshes != null && armorEquip.Model.Meshes.Count > 0)
            {
                Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: Using armor mesh as body model. UID={_uid}, ArmorId={_armorId}, ArmorMeshId={armorEquip.MeshId}");
                _bodyModel = armorEquip.Model;
                _bodyTexture = armorEquip.Texture;
                usedArmorAsBody = true;
            }
            else
            {
                Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: Armor equipped but model not loaded. UID={_uid}, ArmorId={_armorId}, falling back to nude body");
            }
        }

        // Determine BodyMeshId using _mesh field (set at spawn from DB or equipped armor)
        int bodyMeshId = (int)_mesh;
        // The two reductions keep only the low four digits, e.g. 980001234 becomes 1234 after both
        // steps; values of 10000000 or less skip the first and are cut by the second alone.
        if (bodyMeshId > 10000000)
        {
            // Strip version prefix
            bodyMeshId %= 10000000;
        }
        if (bodyMeshId >= 10000)
        {
            bodyMeshId %= 10000;
        }
        // This also catches negative values, since % keeps the sign of a negative _mesh.
        if (bodyMeshId <= 0)
        {
            // Last resort: try equipment system's own tracking
            bodyMeshId = _equipmentSystem?.GetBodyMeshId() ?? 0;
        }

        Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: UID={_uid}, Mesh={_mesh}, BodyMeshId={bodyMeshId}, Class={this._class}, IsMale={_isMale}, ArmorId={_armorId}, usedArmorAsBody={usedArmorAsBody}");
        
        if (bodyMeshId > 0)
        {
            // ── Step 2: Determine animation model source ──
            bool isMonsterMesh = bodyMeshId > 0 && bodyMeshId < 1000;
            
            // Pre-compute the resolved monster folder for later use
            if (isMonsterMesh)
            {
                string resolvedMeshPath = _resourceManager.GetResolvedMeshPath(bodyMeshId);
                // This is kept in _resolvedMonsterFolder for later use and may be null when the
                // resolved path yields no folder.
                _resolvedMonsterFolder = ModelResourceManager.ExtractMonsterFolderFromPath(resolvedMeshPath);
                if (_resolvedMonsterFolder != null)
                {
                    Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: Monster mesh {bodyMeshId} resolved to folder '{_resolvedMonsterFolder}' from path '{resolvedMeshPath}'");
                }
            }
            
            LoadedModel? animModel = null;

            // ── Step 5: Load animation source model ──
            if (!usedArmorAsBody)
            {
                _bodyModel = _resourceManager.LoadModelById(bodyMeshId);
                if (_bodyModel?.Meshes != null && _bodyModel.Meshes.Count > 0)
                {
                    _nudeBodyModel = _bodyModel; // Same thing, used for hair/head attachment
                }
            }
            else
            {
                // The current body model is the render model.
                // Animation model is loaded separately below for skeleton/bone data.
                animModel = _resourceManager.LoadModelById(bodyMeshId);
                if (!usedGhostTransform && animModel?.Meshes != null && animModel.Meshes.Count > 0)
                {
                    _nudeBodyModel = animModel;
                }
                Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: Loaded animation model for skeleton (armor is render model), nudeBodyHasGeometry={(_nudeBodyModel != null)}");
            }

            // ── Step 6: Model source for skeleton extraction ──
            // With armor (usedArmorAsBody), the skeleton comes from the animation
            // model, not the armor. Without armor, _bodyModel itself is the animation model.
            LoadedModel? modelForSkeleton = usedGhostTransform ? _bodyModel : (usedArmorAsBody ? animModel : _bodyModel);
            if (usedGhostTransform)
            {
                Core.LogFile.Write($"[C3] LoadBodyModel: Ghost mode — using ghost mesh's own skeleton (bones={modelForSkeleton?.Skeleton?.Bones.Count ?? 0}, anims={modelForSkeleton?.Animations?.Count ?? 0})");
            }

            // Only reached when the mesh-ID load gave nothing, so armor and ghost paths never take
            // the NPC fallback.
            if (!usedArmorAsBody && _bodyModel == null)
            {
                Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: Failed to load model for mesh ID {bodyMeshId} - {_resourceManager.LastError}");
                
                // ── NPC lookface fallback ──
                // When mesh ID is NPC-family (1000-9999) and ModelResourceManager can't load it,
                // try the NPC lookface path as a geometry fallback.
                
                bool isMonsterMesh2 = bodyMeshId > 0 && bodyMeshId < 1000;
                
                if (bodyMeshId >= 1000 && bodyMeshId < 10000)
                {
                    Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: Trying NPC lookface fallback for mesh {bodyMeshId}");
                    var (npcModel, npcTexture) = _resourceManager.LoadNpcModel(bodyMeshId);
                    if (npcModel != null)
                    {
                        _bodyModel = npcModel;
                        _bodyTexture = npcTexture;
                        // The NPC model becomes both render and skeleton source, since
                        // modelForSkeleton was the null _bodyModel until here.
                        modelForSkeleton = npcModel;
                        Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: NPC lookface fallback succeeded - Meshes={npcModel.Meshes?.Count ?? 0}");
                    }
                    else
                    {
                        Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: NPC lookface fallback also failed for mesh {bodyMeshId}");
                    }
                }
                else if (isMonsterMesh2)
                {
                    Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: Mesh {bodyMeshId} is a monster mesh - monster mesh not found in monster directory");
                }
            }
            
            if (modelForSkeleton != null)
            {
                int animMeshCount = modelForSkeleton.Meshes?.Count ?? 0;
                int animVertexCount = modelForSkeleton.Meshes?.Sum(m => m.VertexBuffer?.VertexCount ?? 0) ?? 0;
                Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: Animation model for mesh ID {bodyMeshId} - Meshes={animMeshCount}, Vertices={animVertexCount}, HasSkeleton={modelForSkeleton.HasSkeleton}, usedArmorAsBody={usedArmorAsBody}");
                
                var originalSkeleton = modelForSkeleton.Skeleton;
                var originalAnims = modelForSkeleton.Animations;
                int originalBoneCount = originalSkeleton?.Bones.Count ?? 0;
                Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: Original skeleton bones={originalBoneCount}");
                
                // ── Step 3 & 4: Body model without geometry ──
                if (!usedArmorAsBody && animMeshCount == 0 && _armorId > 0)
                {
                    Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: Body model has no geometry, trying armor mesh {_armorId} as body");
                    
                    var armorEquip = _equipmentSystem?.GetEquippedItem(EquipmentSlot.Body);
                    // Meshes is read without a null check here, unlike the armor check in Step 1.
                    if (armorEquip?.Model != null && armorEquip.Model.Meshes.Count > 0)
                    {
                        _bodyModel = armorEquip.Model;
                        _bodyTexture = armorEquip.Texture;
                        Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: Using armor model as body - Meshes={_bodyModel.Meshes.Count}");
                    }
                }
                else if (!usedArmorAsBody && animMeshCount == 0)
                {
                    // Nude mesh with no geometry - try alternative approaches
                    
                    if (isMonsterMesh)
                    {
                        Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: Monster model {bodyMeshId} has no geometry in 100.c3, trying alternative mesh files");
                        TryLoadMonsterMeshGeometry(bodyMeshId);
                    }
                    else
                    {
                        Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: Body model has no geometry and no armor equipped, trying default body mesh");
                        TryLoadDefaultBodyMesh(bodyMeshId);
                    }
                }
                
                // Load texture from model data if we don't have one yet
                if (_bodyTexture == null)
                {
                    _bodyTexture = TryLoadBodyTexture(bodyMeshId);
                }
                
                // ── Step 7.1: Skeleton validation — max bone index analysis ──
                int maxBoneIndex = 0;
                if (_bodyModel?.Meshes != null)
                {
                    foreach (var mesh in _bodyModel.Meshes)
                    {
                        if (mesh.SourceVertices != null)
                        {
                            foreach (var v in mesh.SourceVertices)
                            {
                                // A vertex is skinned by two bones, so both indices count; the
                                // result is the highest bone index any vertex refers to, and it
                                // stays 0 when no mesh has source vertices.
                                maxBoneIndex = Math.Max(maxBoneIndex, Math.Max((int)v.BoneIndex1, (int)v.BoneIndex2));
                            }
                        }
                    }
                    Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: Mesh max bone index={maxBoneIndex}");
                }
                
                // ── Step 7.2: Skeleton validation — test each candidate ──
                int animBoneCount = modelForSkeleton.Skeleton?.Bones.Count ?? 0;
                
                // Each candidate skeleton must have enough bones to cover the mesh's max index.
                // Priority: (a) animation model's own skeleton, (b) original skeleton, (c) attempt extraction
                LoadedSkeleton? skeletonToUse;
                // A skeleton covers the mesh only when its bone count is strictly greater than the
                // highest index, e.g. max index 41 needs at least 42 bones.
                if (animBoneCount > maxBoneIndex)
                {
                    skeletonToUse = modelForSkeleton.Skeleton!;
                    Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: Using animation model skeleton (bones={animBoneCount}, covers maxIndex={maxBoneIndex})");
                }
                else if (originalBoneCount > maxBoneIndex)
                {
                    skeletonToUse = originalSkeleton!;
                    Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: Using ORIGINAL skeleton (bones={originalBoneCount}, covers maxIndex={maxBoneIndex})");
                }
                else
                {
                    // Neither standard skeleton covers the mesh — attempt extraction from animations
                    skeletonToUse = TryLoadSkeletonFromAnimation(bodyMeshId, maxBoneIndex);
                    if (skeletonToUse == null)
                    {
                        // No better option — use whatever we have and let the animation pipeline handle bone mapping
                        skeletonToUse = modelForSkeleton.Skeleton ?? originalSkeleton;
                        Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: WARNING - No skeleton covers maxIndex={maxBoneIndex}, using animation model skeleton (bones={animBoneCount})");
                    }
                }
                
                if (skeletonToUse != null)
                {
                    // ── Step 8: Initialize SkeletonAnimator ──
                    var skelForAnimator = skeletonToUse;
                    
                    // Apply mesh BoneParentIndices to the skeleton bones.
                    var meshForParents = usedArmorAsBody && _nudeBodyModel != null
                        ? _nudeBodyModel
                        : _bodyModel;
                    // Parent indices must be applied before the animator is built from this
                    // skeleton.
                    ApplyMeshBoneParentIndicesToSkeleton(skelForAnimator, meshForParents);

                    _animator = new SkeletonAnimator(skelForAnimator);
                    CharacterModelManager.ConfigureAnimatorForModel(_animator, _bodyModel);
                    
                    // Apply mesh-specific bone deformations from BoneBaseMatrices
                    if (meshForParents.Meshes.Count > 0 && meshForParents.Meshes[0].BoneBaseMatrices.Count > 0)
                    {
                        _animator.SetBoneBaseMatrices(meshForParents.Meshes[0].BoneBaseMatrices);
                        Core.LogFile.Write($"[C3] LoadBodyModel: Applied {meshForParents.Meshes[0].BoneBaseMatrices.Count} BoneBaseMatrices to animator");
                    }
                    
                    Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: Created animator with skeleton (bones={skeletonToUse.Bones.Count}, fromOriginal={skeletonToUse == originalSkeleton})");
                    
                    // Set up bone attachments for equipment AFTER animator creation,
                    // using the skeleton the animator runs on.
                    _equipmentSystem?.SetupBoneAttachments(skelForAnimator, (int)_body);

                    // ── Step 9: Set initial animation and attach bone attachments ──
                    _legacyInitialPoseReady = () =>
                    {
                        _equipmentSystem?.UpdateBoneAttachmentsFromAnimator(_animator, skelForAnimator);
                    };
                    SetAnimation(AnimationType.Idle, -1f, 1f, true);
                    // A zero-time update puts the idle pose on the bones without advancing time,
                    // so attachments can be read from it.
                    _animator.Update(0f);
                    
                    // When an animation already started, attachments are updated now and the
                    // callback cleared so it does not run a second time.
                    if (_animator.CurrentAnimation != null)
                    {
                        _equipmentSystem?.UpdateBoneAttachmentsFromAnimator(_animator, skelForAnimator);
                        _legacyInitialPoseReady = null;
                    }
                }
                else
                {
                    Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: No skeleton available - model will render without animation");
                }
            }
            else
            {
                Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: modelForSkeleton is null - cannot set up skeleton/animator");
            }
        }
        else
        {
            Core.LogFile.WriteVerbose($"[C3] LoadBodyModel: No valid mesh ID for UID={_uid}");
        }
        
        // Compute hand anchor positions from mesh geometry AFTER body model + textures are ready
        ComputeHandAnchorsFromMesh();

        if (Core.LogFile.Verbose)
        {
            LogBodyTypeBoneDiagnostics();
        }
    }
}
