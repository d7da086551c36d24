/*
 * Places and draws a character's equipped items on its animated skeleton each frame. DrawEquipment
 * walks every equipped slot, picks a hand or head transform, then chooses a skinned, two-pass or
 * plain draw and adds a quality glow for weapons. It also records where a right-hand bow was
 * drawn, so TryGetRenderedBowOrigin can return that point until the next draw or until
 * ClearRenderedBowOrigin is called. GetAttachmentTransform builds a hand or body-item matrix from
 * a body bone, an optional anchor point on the body mesh and the item's own init and anchor
 * matrices. GetHairAttachmentTransform does the same for head items, using a chosen head bone and
 * per-body-type or manual offsets. Diagnostic logging is gated by sets and a flag, so a message
 * stops repeating once its slot or key has been recorded.
 */
using System;
using RenraDex.Core;
using RenraDex.Core.Models.Items;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Game.UI;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Character representation that keeps per-character model, equipment and
/// transform state together.
/// </summary>
public partial class ManagedCharacter : IDisposable
{
    /// <summary>
    /// Draws each equipped item for one frame. world is the character's world matrix. When
    /// ghostTint is set, every item is tinted, the additive weapon pass is skipped and the bow
    /// origin is not recorded, so a ghost draw never moves the projectile launch point.
    /// </summary>
    private void DrawEquipment(SkinnedModelRenderer renderer, Matrix world, WeaponGlowSystem glowSystem = null, Color? ghostTint = null)
    {
        // Reset every draw; only a bow rendered this frame may set it again.
        _renderedBowOrigin = null;

        // Without equipment nothing is drawn, and the bow origin stays null, so
        // TryGetRenderedBowOrigin returns false.
        if (_equipmentSystem == null)
            return;

        foreach (var (slot, item) in _equipmentSystem.GetAllEquipment())
        {
            if (slot == EquipmentSlot.None)
                continue;

            // With a bow the right-hand item is held in the left hand, and the
            // left-hand item (the arrow) only shows in the right hand while attacking.
            EquipmentSlot renderSlot = slot;
            if (_hasBowEquipped)
            {
                if (slot == EquipmentSlot.RightHand)
                {
                    renderSlot = EquipmentSlot.LeftHand;
                }
                else if (slot == EquipmentSlot.LeftHand)
                {
                    // While the character is not attacking, the arrow is skipped entirely: it gets
                    // no draw, no glow and no diagnostics.
                    if (!_isAttacking)
                        continue;
                    renderSlot = EquipmentSlot.RightHand;
                }
            }

            if (item.Model == null)
            {
                // Logged once per slot, not per item, so a second item in the same slot with a
                // null model is not reported again.
                if (!_loggedMissingEquipment.Contains(slot))
                {
                    LogFile.Write($"[C3] DrawEquipment: UID={_uid}, Slot={slot}, ItemId={item.ItemId} - Model is NULL (weapon not loaded)");
                    _loggedMissingEquipment.Add(slot);
                }
                continue;
            }

            // Weapon status follows the real slot, not renderSlot, so a bow moved to the left hand
            // still counts as a weapon.
            bool isWeapon = slot == EquipmentSlot.RightHand || slot == EquipmentSlot.LeftHand;

            Matrix weaponWorld = world;
            // When the whole model is mirrored in X, weapons get an extra X flip applied before
            // the world matrix; head and body items keep the plain world.
            if (SkinnedModelRenderer.MirrorModelX && isWeapon)
                weaponWorld = Matrix.CreateScale(-1f, 1f, 1f) * world;

            // Head items use the hair placement with helmet offsets; every other slot, including a
            // swapped bow hand, is placed on the bone for renderSlot.
            Matrix attachment = renderSlot == EquipmentSlot.Head
                ? GetHairAttachmentTransform(world, SkinnedModelRenderer.MirrorModelX, item.Model, true)
                : GetAttachmentTransform(renderSlot, weaponWorld, item.Model, item.ItemId);

            // The key combines item id and slot, so the diagnostics run again when a different
            // weapon is equipped or the same one moves to another slot.
            string diagKey = $"weapon_{item.ItemId}_{slot}";
            if (isWeapon && !_loggedWeaponDiag.Contains(diagKey))
            {
                _loggedWeaponDiag.Add(diagKey);

                int boneIndex = _equipmentSystem.GetAttachmentBoneIndex(slot);
                Matrix initMatrix = item.Model.Meshes.Count > 0 ? item.Model.Meshes[0].InitialMatrix : Matrix.Identity;
                initMatrix.Decompose(out Vector3 initScale, out _, out Vector3 initTrans);

                Vector3 boundsMin = new Vector3(float.MaxValue);
                Vector3 boundsMax = new Vector3(float.MinValue);
                int vertexCount = 0;
                foreach (LoadedMesh mesh in item.Model.Meshes)
                {
                    if (mesh.SourceVertices == null)
                        continue;
                    foreach (VertexPositionNormalTextureSkinned vertex in mesh.SourceVertices)
                    {
                        boundsMin = Vector3.Min(boundsMin, vertex.Position);
                        boundsMax = Vector3.Max(boundsMax, vertex.Position);
                        vertexCount++;
                    }
                }

                // With no source vertices the bounds would still hold their MaxValue and MinValue
                // seeds, so the size is forced to zero instead.
                Vector3 bounds = vertexCount > 0 ? boundsMax - boundsMin : Vector3.Zero;
                float maxDim = Math.Max(Math.Max(bounds.X, bounds.Y), bounds.Z);
                // The weapon class is the thousands group of the id: for 410026, 410026 / 1000 =
                // 410 and 410 % 1000 = 410.
                int weaponClass = item.ItemId / 1000 % 1000;

                LogFile.Write($"[C3] WEAPON DIAG: ItemId={item.ItemId}, WeaponClass={weaponClass}, Slot={slot}");
                LogFile.Write($"[C3] WEAPON DIAG:   InitMatrix Scale=({initScale.X:F4},{initScale.Y:F4},{initScale.Z:F4})");
                LogFile.Write($"[C3] WEAPON DIAG:   InitMatrix Trans=({initTrans.X:F2},{initTrans.Y:F2},{initTrans.Z:F2})");
                LogFile.Write($"[C3] WEAPON DIAG:   VertexBounds=({bounds.X:F2},{bounds.Y:F2},{bounds.Z:F2}), MaxDim={maxDim:F2}, Verts={vertexCount}");
                LogFile.Write($"[C3] WEAPON DIAG:   BoneIndex={boneIndex}, Meshes={item.Model.Meshes.Count}");
            }

            // Only non-weapon, non-head items that carry their own skeleton are skinned with the
            // character's animator; weapons and head items are drawn rigidly on their attachment
            // matrix.
            bool drawSkinned = _animator != null
                && item.Model.HasSkeleton
                && item.Model.Skeleton != null
                && !isWeapon
                && slot != EquipmentSlot.Head;

            if (drawSkinned)
            {
                renderer.DrawSkinnedModel(item.Model, attachment, _animator, item.Texture, ghostTint, ghostTint.HasValue, null, 1f, false);
            }
            else if (isWeapon && item.BaseTexture is not null)
            {
                // Weapons with a base texture are drawn twice: first the base pass, then
                // item.Texture added on top at 0.4 strength. A ghost draw keeps only the tinted
                // base pass.
                renderer.DrawModel(item.Model, attachment, item.BaseTexture, !ghostTint.HasValue, ghostTint, ghostTint.HasValue, null, 1f, true, false);
                if (!ghostTint.HasValue)
                    renderer.DrawModelAdditive(item.Model, attachment, item.Texture, 0.4f);
            }
            else
            {
                renderer.DrawModel(item.Model, attachment, item.Texture, isWeapon && !ghostTint.HasValue, ghostTint, ghostTint.HasValue, null, 1f, true, false);
            }

            // Capture the bow's rendered origin so projectiles launch from it.
            if (_hasBowEquipped && slot == EquipmentSlot.RightHand && !ghostTint.HasValue)
            {
                // The origin is the attachment matrix applied to the model's local zero point. It
                // is stored with the item id and the model reference that TryGetRenderedBowOrigin
                // checks against.
                _renderedBowOrigin = Vector3.Transform(Vector3.Zero, attachment);
                _renderedBowItemId = item.ItemId;
                _renderedBowModel = item.Model;
            }

            if (isWeapon && glowSystem != null && item.Model != null)
            {
                // The last digit of the id selects the quality: 410026 gives 6, which maps to
                // Refined. Digits below 6 get no glow.
                int qualityDigit = item.ItemId % 10;
                if (qualityDigit >= 6)
                {
                    ItemQuality quality = qualityDigit switch
                    {
                        6 => ItemQuality.Refined,
                        7 => ItemQuality.Unique,
                        8 => ItemQuality.Elite,
                        9 => ItemQuality.Super,
                        _ => ItemQuality.Normal,
                    };
                    // The hand index follows the drawn hand, so a bow held in the left hand glows
                    // as hand 1.
                    int handIndex = renderSlot == EquipmentSlot.RightHand ? 0 : 1;
                    glowSystem.DrawWeaponGlow(renderer, item.Model, attachment, item.Texture, quality, _uid, handIndex, item.ItemId);
                }
            }
        }
    }

    /// <summary>
    /// Returns the world matrix for an item on the bone assigned to slot, or baseWorld unchanged
    /// when there is no animator, no equipment system or the bone index is out of range. Read left
    /// to right, the result applies the item's own init, then any mirror fix, then the bone
    /// rotation, then a move to the animated anchor, then baseWorld.
    /// </summary>
    private Matrix GetAttachmentTransform(EquipmentSlot slot, Matrix baseWorld, LoadedModel equipmentModel = null, int itemId = 0)
    {
        if (_animator == null || _equipmentSystem == null)
            return baseWorld;

        int boneIndex = _equipmentSystem.GetAttachmentBoneIndex(slot);
        if (boneIndex < 0 || boneIndex >= _animator.BoneCount)
            return baseWorld;

        bool isWeapon = slot == EquipmentSlot.RightHand || slot == EquipmentSlot.LeftHand;
        bool useAnchor = false;
        Vector3 anchorPoint = Vector3.Zero;
        // The anchor mesh index also selects which body mesh's InitialMatrix is used below;
        // without a hand anchor it stays 0.
        int anchorMeshIndex = 0;

        if (isWeapon)
        {
            if (slot == EquipmentSlot.RightHand && _hasRightHandAnchor)
            {
                anchorPoint = _rightHandAnchor;
                anchorMeshIndex = _rightHandAnchorMeshIndex;
                useAnchor = true;
            }
            else if (slot == EquipmentSlot.LeftHand && _hasLeftHandAnchor)
            {
                anchorPoint = _leftHandAnchor;
                anchorMeshIndex = _leftHandAnchorMeshIndex;
                useAnchor = true;
            }
        }

        // A missing body or an out-of-range mesh index falls back to identity rather than
        // throwing.
        Matrix bodyInit = _bodyModel != null && anchorMeshIndex < _bodyModel.Meshes.Count
            ? _bodyModel.Meshes[anchorMeshIndex].InitialMatrix
            : Matrix.Identity;

        Matrix equipmentInit = Matrix.Identity;
        if (isWeapon && equipmentModel != null && equipmentModel.Meshes.Count > 0)
        {
            equipmentInit = equipmentModel.Meshes[0].InitialMatrix;

            // Carry the body's uniform scale over to the weapon.
            if (bodyInit.Decompose(out Vector3 bodyScale, out _, out _))
            {
                // Averages the three axis scales: a body init scale of (2,2,2) gives 2, which
                // scales the weapon by 2 before its init. Scales within 0.01 of 1 are left alone.
                float uniformScale = (bodyScale.X + bodyScale.Y + bodyScale.Z) / 3f;
                if (Math.Abs(uniformScale - 1f) > 0.01f)
                    equipmentInit = Matrix.CreateScale(uniformScale) * equipmentInit;
            }

            if (equipmentModel.WeaponAnchorMatrix.HasValue)
            {
                Matrix anchor = equipmentModel.WeaponAnchorMatrix.Value;

                // Extra multiplier on the anchor by body type: 2001 uses 0.8, 2002 uses 1.4 and
                // any other body uses 2.
                float bodyAnchorScale = _body switch
                {
                    2001 => 0.8f,
                    2002 => 1.4f,
                    _ => 2f,
                };
                anchor = Matrix.CreateScale(bodyAnchorScale) * anchor;

                // A value set from the weapon browser window multiplies the anchor further; values
                // within 0.001 of 1 are ignored.
                float overrideScale = WeaponBrowserWindow.AnchorScaleOverride;
                if (Math.Abs(overrideScale - 1f) > 0.001f)
                    anchor = Matrix.CreateScale(overrideScale) * anchor;

                // The scaled anchor is applied before the item's own init matrix.
                equipmentInit = anchor * equipmentInit;

                // Logged once per slot. The body scale is recomputed here only for the message.
                if (!_loggedWeaponInitMatrix.Contains(slot))
                {
                    float loggedBodyScale = 1f;
                    if (bodyInit.Decompose(out Vector3 initScale, out _, out _))
                        loggedBodyScale = (initScale.X + initScale.Y + initScale.Z) / 3f;

                    anchor.Decompose(out Vector3 anchorScale, out _, out Vector3 anchorTrans);
                    LogFile.Write($"[C3] Weapon KKEY anchor: ItemId={itemId}, BodyScale={loggedBodyScale:F3}, " +
                        $"AnchorScale=({anchorScale.X:F3},{anchorScale.Y:F3},{anchorScale.Z:F3}), " +
                        $"AnchorTrans=({anchorTrans.X:F2},{anchorTrans.Y:F2},{anchorTrans.Z:F2}), Slot={slot}");
                    _loggedWeaponInitMatrix.Add(slot);
                }
            }
            else if (!_loggedWeaponInitMatrix.Contains(slot))
            {
                LogFile.Write($"[C3] WARNING: Weapon {itemId} missing KKEY anchor matrix, no transform applied. Slot={slot}");
                _loggedWeaponInitMatrix.Add(slot);
            }
        }

        Vector3 animatedAnchor;
        // With a hand anchor, that point on the body mesh is moved by the bone's skin matrix, so
        // the weapon follows that point of the skinned body. Otherwise the origin of the bone
        // itself is used.
        if (useAnchor)
        {
            Matrix skinMatrix = _animator.GetSkinMatrix(boneIndex);
            Matrix animatedBone = bodyInit * skinMatrix;
            animatedAnchor = Vector3.Transform(anchorPoint, animatedBone);
        }
        else
        {
            Matrix rawBone = _animator.GetBoneTransform(boneIndex);
            Matrix animatedBone = bodyInit * rawBone;
            animatedAnchor = animatedBone.Translation;

            // This check shares _loggedAttachmentTransform with the final log further down, and
            // only that final log adds the slot.
            if (isWeapon && !_loggedAttachmentTransform.Contains(slot))
            {
                Vector3 withBodyInit = animatedBone.Translation;
                Vector3 withoutBodyInit = rawBone.Translation;
                bodyInit.Decompose(out Vector3 bodyInitScale, out _, out Vector3 bodyInitTrans);
                LogFile.Write($"[C3] PIVOT DIAG: BoneIndex={boneIndex}, " +
                    $"WithBodyInit=({withBodyInit.X:F2},{withBodyInit.Y:F2},{withBodyInit.Z:F2}), " +
                    $"WithoutBodyInit=({withoutBodyInit.X:F2},{withoutBodyInit.Y:F2},{withoutBodyInit.Z:F2}), " +
                    $"BodyInitScale=({bodyInitScale.X:F3},{bodyInitScale.Y:F3},{bodyInitScale.Z:F3}), " +
                    $"BodyInitTrans=({bodyInitTrans.X:F2},{bodyInitTrans.Y:F2},{bodyInitTrans.Z:F2})");
            }
        }

        // Rotation always comes from the raw bone transform, even when the position came from the
        // skin matrix. The translation part is discarded and replaced by animatedAnchor.
        Matrix boneWorld = bodyInit * _animator.GetBoneTransform(boneIndex);
        // If this matrix cannot be decomposed, the fallback at the end keeps the position but
        // drops both the bone rotation and the mirror fix.
        if (boneWorld.Decompose(out _, out Quaternion boneRotation, out _))
        {
            // The mirrored model flips the hands, so the weapons are turned back.
            Matrix mirrorFix = Matrix.Identity;
            if (SkinnedModelRenderer.MirrorModelX && isWeapon)
            {
                // The right hand is turned 180 degrees about Z and then about Y; the left hand is
                // turned only about Z.
                mirrorFix = slot == EquipmentSlot.RightHand
                    ? Matrix.CreateRotationZ(MathHelper.Pi) * Matrix.CreateRotationY(MathHelper.Pi)
                    : Matrix.CreateRotationZ(MathHelper.Pi);
            }

            Matrix attachmentLocal = equipmentInit * mirrorFix * Matrix.CreateFromQuaternion(boneRotation) * Matrix.CreateTranslation(animatedAnchor);
            Matrix result = attachmentLocal * baseWorld;

            if (isWeapon && !_loggedAttachmentTransform.Contains(slot))
            {
                Vector3 finalPos = result.Translation;
                float determinant = result.Determinant();
                Vector3 basePos = baseWorld.Translation;
                Vector3 localPos = attachmentLocal.Translation;
                Vector3 relative = finalPos - basePos;
                LogFile.Write($"[C3] GetAttachmentTransform: Slot={slot}, BoneIndex={boneIndex}, useAnchor={useAnchor}, " +
                    $"AnchorPoint=({anchorPoint.X:F2},{anchorPoint.Y:F2},{anchorPoint.Z:F2}), " +
                    $"AnimatedAnchor=({animatedAnchor.X:F2},{animatedAnchor.Y:F2},{animatedAnchor.Z:F2}), " +
                    $"AttachmentLocal=({localPos.X:F2},{localPos.Y:F2},{localPos.Z:F2}), " +
                    $"BaseWorld=({basePos.X:F2},{basePos.Y:F2},{basePos.Z:F2}), " +
                    $"FinalPos=({finalPos.X:F2},{finalPos.Y:F2},{finalPos.Z:F2}), " +
                    $"RelativeOffset=({relative.X:F2},{relative.Y:F2},{relative.Z:F2}), " +
                    $"Determinant={determinant:F4}");
                _loggedAttachmentTransform.Add(slot);
            }

            return result;
        }

        // Fallback with no rotation and no mirror fix: only the item init and the anchor position
        // are applied.
        return equipmentInit * Matrix.CreateTranslation(animatedAnchor) * baseWorld;
    }

    /// <summary>
    /// Lets callers drop the captured bow point between draws, so a value from an earlier frame is
    /// not reused.
    /// </summary>
    internal void ClearRenderedBowOrigin()
    {
        _renderedBowOrigin = null;
    }

    /// <summary>
    /// Returns the bow tip captured during the last draw, but only when it was
    /// rendered from the bow that is currently equipped in the right hand.
    /// </summary>
    public bool TryGetRenderedBowOrigin(uint itemId, out Vector3 origin)
    {
        origin = default;

        EquippedItem current = _equipmentSystem?.GetEquippedItem(EquipmentSlot.RightHand);

        // All checks must hold: a point was captured, the requested id matches the drawn bow, and
        // the right hand still holds that id with the same model instance. A bow swapped after the
        // draw is therefore rejected.
        if (_renderedBowOrigin is Vector3 captured
            && itemId == _renderedBowItemId
            && current != null
            && current.ItemId == itemId
            && ReferenceEquals(current.Model, _renderedBowModel))
        {
            origin = captured;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Places the hair model, or overrideModel such as a helmet, on a head bone. useHelmetOffsets
    /// switches every manual setting and the offset table to the helmet set. Position and rotation
    /// come straight from the bone transform without the body InitialMatrix, and mirroring is
    /// applied to the bone values rather than through a flipped world.
    /// </summary>
    private Matrix GetHairAttachmentTransform(Matrix baseWorld, bool mirrorX = false, LoadedModel overrideModel = null, bool useHelmetOffsets = false)
    {
        LoadedModel model = overrideModel ?? _hairModel;
        if (_animator == null || _equipmentSystem == null || model == null)
            return baseWorld;

        int headBone;
        // Head bone priority: a valid HairBoneOverride, then the body-type table entry, then bone
        // 6 when the skeleton has more than 6 bones, then the equipment head bone, and finally
        // bone 0.
        if (HairBoneOverride >= 0 && HairBoneOverride < _animator.BoneCount)
        {
            headBone = HairBoneOverride;
        }
        else
        {
            // A HairDebugBodyType above zero replaces the character's body type for the table
            // lookups.
            int bodyType = (int)(HairDebugBodyType > 0 ? (uint)HairDebugBodyType : _body);
            if (BodyTypeHeadBone.TryGetValue(bodyType, out int tableBone) && tableBone < _animator.BoneCount)
            {
                headBone = tableBone;
            }
            else if (_animator.BoneCount > 6)
            {
                headBone = 6;
            }
            else
            {
                headBone = _equipmentSystem.GetAttachmentBoneIndex(EquipmentSlot.Head);
                if (headBone < 0 || headBone >= _animator.BoneCount)
                    headBone = 0;
            }
        }

        Matrix boneTransform = _animator.GetBoneTransform(headBone);
        Quaternion boneRotation = Quaternion.Identity;
        Vector3 bonePosition = boneTransform.Translation;
        // If decomposition fails, the rotation stays identity and the raw translation is kept.
        if (boneTransform.Decompose(out _, out Quaternion decomposedRotation, out Vector3 decomposedTranslation))
        {
            boneRotation = decomposedRotation;
            bonePosition = decomposedTranslation;
        }

        if (mirrorX)
        {
            // Mirroring across X negates the X position and the quaternion's Y and Z parts, which
            // reverses rotations about those two axes.
            bonePosition.X = -bonePosition.X;
            boneRotation = new Quaternion(boneRotation.X, -boneRotation.Y, -boneRotation.Z, boneRotation.W);
        }

        Matrix meshInit = model.Meshes.Count > 0 ? model.Meshes[0].InitialMatrix : Matrix.Identity;
        // An anchor matrix on the model is applied before its mesh init, as for weapons but with
        // no body-type scale.
        if (model.WeaponAnchorMatrix.HasValue)
            meshInit = model.WeaponAnchorMatrix.Value * meshInit;

        Matrix local = meshInit;

        bool useManual = useHelmetOffsets ? UseManualHelmetOffset : UseManualHairOffset;
        float manualScale = useHelmetOffsets ? HelmetManualScale : HairManualScale;
        Vector3 manualRotation = useHelmetOffsets ? HelmetManualRotation : HairManualRotation;

        if (useManual)
        {
            // The manual scale is applied after the mesh init and before any rotation.
            if (Math.Abs(manualScale - 1f) > 0.001f)
                local *= Matrix.CreateScale(manualScale);

            if (manualRotation.LengthSquared() > 0.001f)
            {
                // Euler angles in degrees, applied X first, then Y, then Z.
                local = local
                    * Matrix.CreateRotationX(MathHelper.ToRadians(manualRotation.X))
                    * Matrix.CreateRotationY(MathHelper.ToRadians(manualRotation.Y))
                    * Matrix.CreateRotationZ(MathHelper.ToRadians(manualRotation.Z));
            }
        }

        Vector3 offset;
        Vector3 pivot;
        if (useManual)
        {
            offset = useHelmetOffsets ? HelmetManualOffset : HairManualOffset;
            pivot = useHelmetOffsets ? HelmetRotationPivot : HairRotationPivot;
        }
        else
        {
            int bodyType = (int)(HairDebugBodyType > 0 ? (uint)HairDebugBodyType : _body);
            var offsetTable = useHelmetOffsets ? BodyTypeHelmetOffset : BodyTypeHairOffset;
            // Table entries hold an offset, a rotation and a pivot. A body type missing from the
            // table gets no offset, no pivot and no extra rotation.
            if (offsetTable.TryGetValue(bodyType, out var entry))
            {
                offset = entry.Item1;
                pivot = entry.Item3;

                Vector3 tableRotation = entry.Item2;
                if (tableRotation.LengthSquared() > 0.001f)
                {
                    local = local
                        * Matrix.CreateRotationX(MathHelper.ToRadians(tableRotation.X))
                        * Matrix.CreateRotationY(MathHelper.ToRadians(tableRotation.Y))
                        * Matrix.CreateRotationZ(MathHelper.ToRadians(tableRotation.Z));
                }
            }
            else
            {
                offset = Vector3.Zero;
                pivot = Vector3.Zero;
            }
        }

        // Offsets and pivots are given for the unmirrored model, so their X is flipped along with
        // the bone.
        if (mirrorX)
        {
            offset.X = -offset.X;
            pivot.X = -pivot.X;
        }

        // Rotate around the pivot with the head bone, then move to the head.
        local = local
            * Matrix.CreateTranslation(-pivot)
            * Matrix.CreateFromQuaternion(boneRotation)
            * Matrix.CreateTranslation(pivot)
            * Matrix.CreateTranslation(offset)
            * Matrix.CreateTranslation(bonePosition);

        Matrix result = local * baseWorld;

        // Logged once per character for whichever call comes first, hair or helmet.
        if (!_loggedHairAttachment)
        {
            _loggedHairAttachment = true;
            Vector3 boneEuler = QuaternionToEuler(boneRotation);
            LogFile.Write($"[HAIR-DIAG] GetHairAttachmentTransform: BodyType={_body}, HeadBone={headBone}, ArmorId={_armorId}");
            LogFile.Write($"[HAIR-DIAG]   rawBoneTransform.Translation=({boneTransform.Translation.X:F2},{boneTransform.Translation.Y:F2},{boneTransform.Translation.Z:F2}) (skeleton-space, no InitialMatrix)");
            LogFile.Write($"[HAIR-DIAG]   FINAL bonePos=({bonePosition.X:F2},{bonePosition.Y:F2},{bonePosition.Z:F2}), " +
                $"boneRot=({boneEuler.X:F1},{boneEuler.Y:F1},{boneEuler.Z:F1}), MirrorX={mirrorX}");
            LogFile.Write($"[HAIR-DIAG]   hairOffset=({offset.X:F2},{offset.Y:F2},{offset.Z:F2}), rotPivot=({pivot.X:F2},{pivot.Y:F2},{pivot.Z:F2})");
            LogFile.Write("[HAIR-DIAG]   bodyModel=" + (_bodyModel?.Name ?? "NULL"));
        }

        return result;
    }

    /// <summary>
    /// Returns a factor that brings a weapon's longest side to the target length for its class.
    /// Targets come from WeaponCategoryTargetLengths, with 300 as the default. A measured length of
    /// 150 against a target of 300 gives 2, while a measured 50 would give 6 and is clamped to 3.
    /// </summary>
    private static float GetWeaponNormalizationScale(LoadedModel model, int itemId)
    {
        if (model == null || model.Meshes.Count == 0)
            return 1f;

        int weaponClass = itemId / 1000 % 1000;
        if (!WeaponCategoryTargetLengths.TryGetValue(weaponClass, out float targetLength))
            targetLength = 300f;

        // Models without a name are cached under a key built from the item id instead.
        string cacheKey = model.Name ?? $"weapon_{itemId}";

        // Measure the source vertex bounds once per model and reuse the result.
        if (!_weaponMeasuredLengths.TryGetValue(cacheKey, out float measuredLength))
        {
            Vector3 boundsMin = new Vector3(float.MaxValue);
            Vector3 boundsMax = new Vector3(float.MinValue);
            int vertexCount = 0;
            foreach (LoadedMesh mesh in model.Meshes)
            {
                if (mesh.SourceVertices == null)
                    continue;
                foreach (VertexPositionNormalTextureSkinned vertex in mesh.SourceVertices)
                {
                    boundsMin = Vector3.Min(boundsMin, vertex.Position);
                    boundsMax = Vector3.Max(boundsMax, vertex.Position);
                    vertexCount++;
                }
            }

            if (vertexCount > 0)
            {
                Vector3 size = boundsMax - boundsMin;
                measuredLength = Math.Max(Math.Max(size.X, size.Y), size.Z);
            }
            else
            {
                // With no vertices, the measured length is set equal to the target, which gives a
                // factor of 1, and that value is cached too.
                measuredLength = targetLength;
            }

            _weaponMeasuredLengths[cacheKey] = measuredLength;
        }

        // Lengths of 0.1 or less count as unmeasurable and give 1. Any other factor is then
        // clamped to the range 0.3 to 3.
        float scale = measuredLength > 0.1f ? targetLength / measuredLength : 1f;
        scale = Math.Clamp(scale, 0.3f, 3f);

        // Logged once per cache key, so models that share a name share a single message.
        if (!_loggedWeaponNormalization.Contains(cacheKey))
        {
            _loggedWeaponNormalization.Add(cacheKey);
            LogFile.Write($"[C3] WEAPON NORMALIZE: ItemId={itemId}, Class={weaponClass}, " +
                $"Measured={measuredLength:F1}, Target={targetLength:F1}, Scale={scale:F3}");
        }

        return scale;
    }
}
