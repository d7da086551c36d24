using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core.Network;
using RenraDex.Core.Network.Packets;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Movement;
using RenraDex.Game;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.Effects;
using RenraDex.Game.UI;

namespace RenraDex.Game.Scenes;

/// <summary>
/// Main game scene where the player walks around the map.
/// Matches Conquer Online behavior - instant updates based on server response.
/// </summary>
public partial class WorldScene : Scene
{
    #region Packet Handlers
    private void HandleAttack(PacketReader reader)
    {
        RenraDex.Core.LogFile.Write($"[Combat] HandleAttack ENTER - MsgAttack packet received from server");
        try
        {
            var attack = MsgAttack.Parse(reader.Buffer);
            if (TryHandleSkillControl(attack))
            {
                return;
            }
            
            // Jump/ride/fake-transform messages reuse the Attack header, but OpponentUID
            // is a map destination rather than a UID. This must not use the normal
            // one-tile movement interpolation: the entity is placed directly.
            if (attack.AtkType == MsgAttack.AttackType.Jump)
            {
                var jumpingEntity = _worldState.GetPlayer(attack.UID);
                if (jumpingEntity != null)
                {
                    ushort oldX = jumpingEntity.X;
                    ushort oldY = jumpingEntity.Y;
                    if (_worldState.SetPlayerJumpPosition(attack.UID, attack.X, attack.Y))
                    {
                        bool isLocalJump = ReferenceEquals(jumpingEntity, _worldState.LocalPlayer);
                        if (isLocalJump)
                        {
                            _movementController?.ClearPath();
                            _worldState.SetLocalPlayerPosition(attack.X, attack.Y, jumpingEntity.MapID);
                        }
                        if (oldX != attack.X || oldY != attack.Y)
                        {
                            jumpingEntity.Direction = MovementController.GetDirectionTo(oldX, oldY, attack.X, attack.Y);
                        }
                        
                        // Snap visual state to the destination tile
                        jumpingEntity.VisualX = jumpingEntity.StartX = jumpingEntity.TargetX = attack.X;
                        jumpingEntity.VisualY = jumpingEntity.StartY = jumpingEntity.TargetY = attack.Y;
                        jumpingEntity.IsMoving = false;
                        jumpingEntity.MoveProgress = 0f;
                        jumpingEntity.IsJumping = false;
                        jumpingEntity.JumpProgress = 0f;
                        jumpingEntity.JumpHeightOffset = 0f;
                        jumpingEntity.JumpStartX = jumpingEntity.JumpTargetX = attack.X;
                        jumpingEntity.JumpStartY = jumpingEntity.JumpTargetY = attack.Y;
                    }
                }
                return;
            }
            
            // CONQUER-STYLE: Server sends attack, we update immediately
            // No "client prediction" - what the server says happened, happened
            bool isAdd = attack.AtkType == MsgAttack.AttackType.Kill;
            // Kill packets carry no damage, so damage is forced to 0 for them. Otherwise
            // ResponseDamage wins when non-zero, else Damage clamped at 0 before the unsigned
            // cast; e.g. ResponseDamage=0, Damage=-5 gives 0, not a wrapped huge value.
            uint damage = (uint)(isAdd ? 0 : (attack.ResponseDamage != 0 ? (int)attack.ResponseDamage : System.Math.Max(0, attack.Damage)));
            string effectStr = attack.Effect != MsgAttack.AttackEffect.None ? $" [{attack.Effect}]" : "";
            RenraDex.Core.LogFile.Write($"[Combat] HandleAttack packet: {attack.UID}->{attack.OpponentUID} type={attack.AtkType} dmg={damage} (RespDmg={attack.ResponseDamage}, Damage={attack.Damage}){effectStr}");
            DebugConsole.Instance.LogPacket($"Attack: {attack.UID} -> {attack.OpponentUID} Type={attack.AtkType} Dmg={damage} (RespDmg={attack.ResponseDamage}, Damage={attack.Damage}){effectStr}");
            
            var attacker = _worldState.GetPlayer(attack.UID);
            // Weapon IDs are grouped by thousands, so integer division picks the weapon family;
            // e.g. 500123 / 1000 = 500 counts as a bow.
            bool isBowAttack = attacker != null && attacker.RightWeapon / 1000 == 500u; // Bow
            
            // Bow hits are resolved when the arrow arrives; kill packets carry no damage
            if (!isBowAttack && attack.AtkType != MsgAttack.AttackType.Kill)
            {
                OnDamageReceived(attack.UID, attack.OpponentUID, damage, attack.Effect);
            }
            
            // CONQUER-STYLE: Trigger attack animation (server confirmed it happened)
            if (attacker != null && !isAdd)
            {
                attacker.NotifyCompanionAttack(attack.AtkType);
                attacker.IsAttacking = true;
                attacker.AttackTimer = 1.0f; // 1 second attack animation
                attacker.IsCastingSpell = false;
                
                // Rotate animation index for next attack (client-side tracking)
                attacker.AttackAnimationIndex = (attacker.AttackAnimationIndex + 1) % 3; // 0, 1, or 2
                
                // LiveMOV companions use native attack facing; other sprites face the target.
                var attackTarget = _worldState.GetPlayer(attack.OpponentUID);
                if (attackTarget != null && !LiveCompanionFacing.FaceTarget(
                        attacker,
                        attackTarget.X,
                        attackTarget.Y))
                {
                    attacker.Direction = MovementController.GetDirectionTo(
                    attacker.X, attacker.Y, attackTarget.X, attackTarget.Y);
                }
                
                // AUDIO: Play monster attack sound
                if (attacker.IsMonster && attacker.Mesh > 0)
                {
                    Audio.SoundManager.Instance.PlayMonsterAttack(attacker.Mesh);
                }
                
                // RANGED WEAPON: On bow hit, fire arrow at the target
                if (isBowAttack)
                {
                    // Capture a snapshot of the values now; several arrows may be in
                    // flight at once and each must apply its own hit.
                    var rangedTarget = _worldState.GetPlayer(attack.OpponentUID);
                    if (rangedTarget != null)
                    {
                    uint capturedAttackerUID = attack.UID;
                    uint capturedTargetUID = attack.OpponentUID;
                    uint capturedDamage = damage;
                    var capturedAttackType = attack.AtkType;
                    MsgAttack.AttackEffect capturedEffect = attack.Effect;
                    uint capturedWeapon = attacker.RightWeapon;
                    float capturedAttackerVX = attacker.VisualX;
                    float capturedAttackerVY = attacker.VisualY;
                    // Registers the impact before the arrow flies so a deferred bow death for this
                    // target can be released when this arrow lands. The last argument marks ranged
                    // and SuperCrash hits.
                    var completeArrowDeath = _pendingBowDeaths.CaptureImpact(
                        capturedTargetUID,
                        rangedTarget,
                        capturedAttackerUID,
                        capturedAttackType == MsgAttack.AttackType.RangedAttack ||
                        capturedAttackType == MsgAttack.AttackType.SuperCrash);
                    
                    // Load arrow equipment model for the flying arrow
                    LoadedModel? weaponModel = null;
                    Texture2D? weaponTexture = null;
                    if (_characterModelManager != null)
                    {
                        // Arrow mesh from the left-hand slot, default arrow otherwise
                        int bowMeshId = (attacker.LeftWeapon / 1000 == 1050u) ? (int)attacker.LeftWeapon : 1050000;
                        (weaponModel, weaponTexture) = _characterModelManager.ResourceManager.LoadEquipment(bowMeshId, true, 0);
                    }
                    
                    // First hit classification belongs to this moment, but HP
                    // removal is tied to missile arrival. Capture the impact
                    // revision now so a later packet cannot revive this arrow.
                    int? impactLife = rangedTarget.CombatLifeRevision;
                    bool impactApplied = false;
                    // Can be reached twice, from the arrow callback and from the fallback below;
                    // the flag makes the hit apply at most once.
                    void ApplyArrowImpact()
                    {
                        if (impactApplied)
                            return;
                        impactApplied = true;
                        var impactTarget = _worldState.GetPlayer(capturedTargetUID);
                        // Rejects a target that left, was replaced by a new object under the same
                        // UID, is already dead, or changed life revision since launch.
                        if (impactTarget == null ||
                            !ReferenceEquals(impactTarget, rangedTarget) ||
                            impactTarget.IsDead ||
                            impactTarget.CombatLifeRevision != impactLife)
                        {
                            return;
                        }

                        // Play full hit sequence using the actual attacker and target positions
                        if (capturedAttackType == MsgAttack.AttackType.Kill && capturedDamage > 0)
                        {
                            _combatEffectSystem?.SpawnHitEffect(impactTarget.VisualX, impactTarget.VisualY, capturedWeapon);
                            _combatEffectSystem?.SpawnWeaponSlashEffect(impactTarget.VisualX, impactTarget.VisualY,
                                capturedAttackerVX, capturedAttackerVY, capturedWeapon);
                            DebugConsole.Instance.LogPacket($"[Arrow] Hit at ({impactTarget.VisualX:F1},{impactTarget.VisualY:F1}) from attacker ({capturedAttackerVX:F1},{capturedAttackerVY:F1})");
                            RenraDex.Core.LogFile.Write($"[Arrow] Hit at ({impactTarget.VisualX:F1},{impactTarget.VisualY:F1}) from attacker ({capturedAttackerVX:F1},{capturedAttackerVY:F1})");
                        }
                        impactTarget.IsBeingHit = true;
                        impactTarget.HitTimer = 0.3f;
                        impactTarget.NotifyCompanionHurt(
                            capturedDamage,
                            isHit: true,
                            isHeal: false,
                            attackType: capturedEffect == MsgAttack.AttackEffect.Blunt
                                ? MsgAttack.AttackType.Attack
                                : capturedAttackType);
                        
                        // Handle monster vs non-monster damage
                        if (impactTarget.IsMonster)
                        {
                            _effectManager?.Play("hit_impact", (uint)impactTarget.UID);
                            Audio.SoundManager.Instance.PlaySound("blunt_h01.wav");
                            if (impactTarget.Mesh > 0)
                                Audio.SoundManager.Instance.PlayMonsterHit(impactTarget.Mesh);
                        }
                        else if (capturedDamage > 1)
                        {
                            // Use HIT.wav (Audio\SoundEffect\HIT) for ranged
                            Audio.SoundManager.Instance.PlayHit(impactTarget);
                        }
                        
                        // Apply damage to target's health
                        if (impactTarget.HitPoints >= capturedDamage)
                            impactTarget.HitPoints -= capturedDamage;
                        else
                            impactTarget.HitPoints = 0;
                        DebugConsole.Instance.Log($"{impactTarget.Name} took {capturedDamage} damage (HP: {impactTarget.HitPoints}/{impactTarget.MaxHitPoints})");
                        RenraDex.Core.LogFile.Write($"[Combat] Target {impactTarget.Name} (UID={capturedTargetUID}) took {capturedDamage} damage, HP now {impactTarget.HitPoints}/{impactTarget.MaxHitPoints}");
                    }
                    // When there is no effect manager or the arrow cannot be launched, the impact
                    // is applied at once so damage is never lost.
                    if (_effectManager is null ||
                        !_effectManager.PlayFlyingArrow(
                            attacker.RightWeapon,
                            attacker.X,
                            attacker.Y,
                            rangedTarget.X,
                            rangedTarget.Y,
                            rangedTarget.UID,
                            ApplyArrowImpact,
                            weaponModel,
                            weaponTexture,
                            attacker))
                    {
                        ApplyArrowImpact();
                    }
                    }
                }
                
                RenraDex.Core.LogFile.Write($"[Combat] Set IsAttacking=true on attacker UID={attack.UID}, AnimIndex={attacker.AttackAnimationIndex}, facing={attacker.Direction}");
            }
            else if (attacker == null)
            {
                RenraDex.Core.LogFile.Write($"[Combat] WARNING: Attacker UID={attack.UID} not found in Players collection");
            }
            
            // CONQUER-STYLE: Trigger hit reaction on target
            // Target knows IMMEDIATELY (bow hits wait for the arrow)
            var targetEntity = _worldState.GetPlayer(attack.OpponentUID);
            // Bow hits skip this block; their flinch, sounds and HP loss come from the arrow
            // impact instead.
            if (!isBowAttack && targetEntity != null && damage > 0)
            {
                targetEntity.IsBeingHit = true;
                targetEntity.HitTimer = 0.3f; // Brief flinch animation
                targetEntity.NotifyCompanionHurt(damage, true, false, attack.AtkType);
                
                // Weapon slash effect when the attacker holds a weapon
                if (attacker?.RightWeapon > 0)
                {
                    _combatEffectSystem?.SpawnWeaponSlashEffect(
                        targetEntity.VisualX, targetEntity.VisualY,
                        attacker.VisualX, attacker.VisualY,
                        attacker.RightWeapon);
                }
                
                // Monster-specific hit effects
                if (targetEntity.IsMonster)
                {
                    _combatEffectSystem?.SpawnHitEffect(
                        targetEntity.VisualX, targetEntity.VisualY, 0);
                    _effectManager?.Play("hit_impact", (uint)targetEntity.UID);
                    
                    // AUDIO: Play monster hit sound
                    Audio.SoundManager.Instance.PlaySound("blunt_h01.wav");
                    
                    // ALSO play monster-specific hit sound if available
                    if (targetEntity.Mesh > 0)
                    {
                        Audio.SoundManager.Instance.PlayMonsterHit(targetEntity.Mesh);
                    }
                }
                else if (damage > 1)
                {
                    // AUDIO: Play player hit sound (1 = miss, >1 = hit)
                    Audio.SoundManager.Instance.PlayHit(targetEntity);
                }
                
                // Apply damage to target
                if (targetEntity.HitPoints >= damage)
                    targetEntity.HitPoints -= damage;
                else
                    targetEntity.HitPoints = 0;
                
                DebugConsole.Instance.Log($"{targetEntity.Name} took {damage} damage (HP: {targetEntity.HitPoints}/{targetEntity.MaxHitPoints})");
                RenraDex.Core.LogFile.Write($"[Combat] Target {targetEntity.Name} (UID={attack.OpponentUID}) took {damage} damage, HP now {targetEntity.HitPoints}/{targetEntity.MaxHitPoints}");
            }
            else if (targetEntity == null)
            {
                RenraDex.Core.LogFile.Write($"[Combat] WARNING: Target UID={attack.OpponentUID} not found in Players collection");
            }

            // isAdd excludes Kill packets, so a death message is not also reported as a hit.
            if (!isAdd && attack.OpponentUID == _worldState.LocalPlayer?.UID)
                DebugConsole.Instance.LogError($"You were hit for {damage} damage!");
            
            // CONQUER-STYLE: Handle death - entity dies IMMEDIATELY when server says so
            if (attack.AtkType == MsgAttack.AttackType.Kill)        // AtkType=14 dedicated death packet
            {
                RenraDex.Core.LogFile.Write($"[Death] Death packet received: killer={attack.UID}, victim={attack.OpponentUID}");
                
                // Check if this is the local player death
                if (attack.OpponentUID == _worldState.LocalPlayer?.UID)
                {
                    // LOCAL PLAYER DIED via Attack packet
                    RenraDex.Core.LogFile.Write($"[Death] Local player died! Showing revive button.");
                    DebugConsole.Instance.LogError("You have died!");
                    
                    // Local death is applied at once and never deferred for bow arrows, unlike
                    // other entities.
                    _worldState.LocalPlayer.IsDead = true;
                    _worldState.LocalPlayer.IsGhost = true;
                    _worldState.LocalPlayer.DeathTime = DateTime.Now;
                    _worldState.LocalPlayer.DeathAnimationComplete = false;
                    _reviveButton.Show(DateTime.Now);
                }
                else
                {
                    // OTHER ENTITY DIED (player or monster)
                    var killer = _worldState.GetPlayer(attack.UID);
                    bool killerIsBow = killer != null && killer.RightWeapon / 1000 == 500u;
                    uint victimUID = attack.OpponentUID;
                    uint killerUID = attack.UID;
                    var victim = _worldState.GetPlayer(victimUID);
                    // The victim instance and its revision are captured here so a deferred death
                    // cannot kill a respawned entity reusing the UID.
                    int? victimLife = victim?.CombatLifeRevision;
                    // Death time is stamped on receipt, not on arrow arrival, so corpse timing
                    // starts from the server's notice.
                    DateTime receivedDeathTime = DateTime.Now;
                    Action completeDeath = () =>
                    {
                        var target = _worldState.GetPlayer(victimUID);
                        // Same guard as the arrow impact: only the exact instance, still alive, on
                        // the same life revision, may die.
                        if (target == null || !ReferenceEquals(target, victim) ||
                            target.IsDead || target.CombatLifeRevision != victimLife)
                        {
                            return;
                        }

                        // Mark entity as dead
                        target.IsDead = true;
                        target.IsMoving = false;
                        target.IsAttacking = false;
                        target.IsBeingHit = false;
                        target.IsCastingSpell = false;
                        target.CorpseOpacity = 1.0f;
                        target.CorpseDisappearStarted = false;
                        target.DeathTime = receivedDeathTime;
                        target.DeathAnimationComplete = false;
                        RenraDex.Core.LogFile.Write($"[Death] Entity {target.Name} (UID={victimUID}) died.");

                        // AUDIO: Play monster death sound
                        if (target.IsMonster)
                        {
                            Audio.SoundManager.Instance.PlayMonsterDeath(target.Name, target.Mesh);
                        }

                        // Release the corpse's server-confirmed footprint before
                        // knockback starts, so a later respawn of the same monster
                        // UID can occupy the tile.
                        _worldState.ClearEntityOccupancy(target.X, target.Y);
                        target.DeathOccupancyReleased = true;

                        // CONQUER-STYLE: Monster knockback effect on death
                        // Calculate direction from attacker to victim
                        var killerEntity = _worldState.GetPlayer(killerUID);
                        if (target.IsMonster && killerEntity != null)
                        {
                            // Direction from killer to monster
                            float dx = target.X - killerEntity.X;
                            float dy = target.Y - killerEntity.Y;
                            float dist = MathF.Sqrt(dx * dx + dy * dy);
                            
                            // Normalize if distance > 0
                            if (dist < 0.1f)
                            {
                                // Same position - random knockback direction
                                var randAngle = (float)(System.Random.Shared.NextDouble() * MathF.PI * 2);
                                dx = MathF.Cos(randAngle);
                                dy = MathF.Sin(randAngle);
                            }
                            else
                            {
                                dx /= dist;
                                dy /= dist;
                            }
                            
                            // Random knockback distance: 2-8 units
                            float knockbackDist = 5.0f + (float)(System.Random.Shared.NextDouble() * 6.0 - 3.0); // 2-8
                            
                            // Face the attacker
                            target.Direction = MovementController.GetDirectionTo(target.X, target.Y, killerEntity.X, killerEntity.Y);
                            
                            // Start knockback slide animation (0.5s)
                            target.IsMoving = false;
                            target.MoveProgress = 0f;
                            target.IsKnockedBack = true;
                            target.KnockbackProgress = 0f;
                            target.KnockbackStartX = target.VisualX;
                            target.KnockbackStartY = target.VisualY;
                            // Knockback is added to the visual position, not the tile, so it only
                            // moves the drawn corpse.
                            target.KnockbackTargetX = target.VisualX + dx * knockbackDist;
                            target.KnockbackTargetY = target.VisualY + dy * knockbackDist;
                            target.KnockbackDuration = 0.5f; // 0.5s slide
                            
                            RenraDex.Core.LogFile.Write($"[Death] Monster knockback: from ({target.KnockbackStartX:F1},{target.KnockbackStartY:F1}) to ({target.KnockbackTargetX:F1},{target.KnockbackTargetY:F1}), distance={knockbackDist:F1}, facing={target.Direction}");
                            
                            // Blood spawn on knockback
                            _combatEffectSystem?.SpawnBloodEffect(target.VisualX, target.VisualY);
                        }
                    };

                    // A bow death usually arrives before its arrow has reached
                    // the target. Keep the victim alive until the arrow callback,
                    // then apply death plus knockback.
                    if (killerIsBow)
                    {
                        // The queued death runs when the matching arrow impact arrives; the victim
                        // stays alive on screen until then.
                        _pendingBowDeaths.Enqueue(victimUID, victim, killerUID, completeDeath);
                        RenraDex.Core.LogFile.Write($"[Death] Deferred bow kill death for UID={victimUID} until arrow arrives");
                    }
                    else
                    {
                        completeDeath();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            RenraDex.Core.LogFile.Write($"[Combat] ERROR parsing Attack: {ex.Message}");
            DebugConsole.Instance.LogError($"Error parsing Attack: {ex.Message}");
        }
    }
    private void HandleItem(PacketReader reader)
    {
        try
        {
            var item = MsgItem.Parse(reader.Buffer);
            
            // Equipment inspection - route packets when inspection window is open
            if (item.Mode == MsgItem.ItemMode.Equip && _inspectEquipWindow != null)
            {
                uint uid = item.UID;
                // Reopens the window only when it is hidden or showing another player; further
                // Equip packets for the same UID are appended to the open window.
                if (!_inspectEquipWindow.IsVisible || _inspectEquipWindow.TargetUid != uid)
                {
                    string playerName = "Player";
                    // Falls back to "Player" when the UID is not among known players or has no
                    // name.
                    foreach (var p in _worldState.Players)
                    {
                        if (p.UID == uid) 
                        { 
                            playerName = p.Name ?? "Player"; 
                            break; 
                        }
                    }
                    _inspectEquipWindow.OpenFor(uid, playerName);
                }
                // While the inspect window exists, every Equip packet goes to it and never reaches
                // the inventory.
                _inspectEquipWindow.AddItem(item);
                return;
            }
            
            // Route trade items to trade window if open
            if (item.Mode == MsgItem.ItemMode.TradePartner && _tradeWindow != null && _tradeWindow.IsVisible)
            {
                var gameItem = GameItem.FromPacket(item);
                _tradeWindow.AddPartnerItem(gameItem);
                DebugConsole.Instance.LogPacket($"Trade Item received: UID={item.UID} ID={item.ItemID}");
                return;
            }
            
            // Items that are not inspection or open-trade partner items fall through to the
            // inventory.
            _inventory.ProcessItemPacket(item);
            // A booth sale moves the item: gone from the seller's bag (Trade), into the buyer's
            // (AddItem), so it leaves the booth's list on both sides.
            if (item.Mode == MsgItem.ItemMode.Trade) _vendorSetupWindow?.RemoveItemFromSlot(item.UID);
            else if (item.Mode == MsgItem.ItemMode.AddItem) _vendorBrowseWindow?.RemoveItem(item.UID);
            DebugConsole.Instance.LogPacket($"Item: UID={item.UID} ID={item.ItemID} Mode={item.Mode} Pos={item.Position}");
            
            // Cooking response is an Item packet with Mode=New (1). Only respond when cooking is locked.
            if (_cookingWindow != null && _cookingWindow.IsCookingLocked &&
                item.Mode == MsgItem.ItemMode.New)
            {
                _cookingWindow.OnCookingResponseReceived();
                RenraDex.Core.LogFile.Write($"[HandleItem] Cooking response received (new item), ending animation");
            }
        }
        catch (Exception ex)
        {
            DebugConsole.Instance.LogError($"Error parsing Item: {ex.Message}");
        }
    }

    private void HandleItemLock(PacketReader reader)
    {
        try
        {
            var packet = MsgItemLock.Parse(reader.Buffer);
            var item = _inventory.GetItem(packet.UID);
            // Lock acks for items not in the inventory are ignored after logging.
            if (item == null)
            {
                RenraDex.Core.LogFile.Write($"[ItemLock] Received ack for unknown UID={packet.UID} Typ={packet.Typ}");
                return;
            }

            // Apply change based on Typ
            switch (packet.Typ)
            {
                case MsgItemLock.TypeLock.LockNow:
                    item.Locked = packet.LockedMode;
                    item.UnlockTimestamp = 0;
                    break;

                case MsgItemLock.TypeLock.LockWithTime:
                    item.Locked = packet.LockedMode;
                    item.UnlockTimestamp = packet.Param;
                    break;

                case MsgItemLock.TypeLock.ReLock:
                    // Just update timestamp
                    item.UnlockTimestamp = packet.Param;
                    break;
            }

            RenraDex.Core.LogFile.Write($"[ItemLock] UID={packet.UID} Typ={packet.Typ} LockedMode={packet.LockedMode} Param={packet.Param} => Locked={item.Locked} UnlockTimestamp={item.UnlockTimestamp}");
            RenraDex.Game.UI.DebugConsole.Instance.LogPacket($"ItemLock: UID={packet.UID} Typ={packet.Typ} Locked={item.Locked} Timestamp={item.UnlockTimestamp}");

            // Refresh LockBox if open
            _lockWindow?.OnItemLockStateChanged(item);
        }
        catch (Exception ex)
        {
            RenraDex.Core.LogFile.Write($"[WorldScene] Error handling ItemLock: {ex.Message}");
            DebugConsole.Instance.LogError($"Error parsing ItemLock: {ex.Message}");
        }
    }
    private void HandleItemUsage(PacketReader reader)
    {
        try
        {
            var data = reader.Buffer;
            var usage = MsgItemUsage.Parse(data);
            DebugConsole.Instance.LogPacket($"ItemUsage: UID={usage.ItemUID} Action={usage.Action} dwParam={usage.dwParam}");
            
            // Debug: Log all item usage actions
            RenraDex.Core.LogFile.Write($"[ItemUsage] Received: UID={usage.ItemUID} Action={usage.Action} dwParam={usage.dwParam}");
            
            // Check for NCast (ShowEquipment) packet first (Action=44, dwParam=46)
            if (usage.Action == MsgItemUsage.UsageType.EquipAlone && usage.dwParam == 46)
            {
                HandleShowEquipment(data);
                return;
            }
            
            if (usage.Action == MsgItemUsage.UsageType.Equip)
            {
                var item = _inventory.GetItem(usage.ItemUID);
                if (item != null)
                {
                    // dwParam is narrowed to ushort for the slot; higher bits are dropped.
                    _inventory.EquipItem(item, (ushort)usage.dwParam);
                    DebugConsole.Instance.Log($"Equipped item {item.ItemID} to slot {usage.dwParam}");
                }
            }
            else if (usage.Action == MsgItemUsage.UsageType.Unequip)
            {
                _inventory.UnequipItem((ushort)usage.dwParam);
                DebugConsole.Instance.Log($"Unequipped item from slot {usage.dwParam}");
            }
            else if (usage.Action == MsgItemUsage.UsageType.Sell)
            {
                // Server confirms sale complete - remove item from inventory
                if (_inventory.RemoveItem(usage.ItemUID))
                {
                    RenraDex.Core.LogFile.Write($"[ItemUsage] Removed item UID={usage.ItemUID} from inventory");
                    DebugConsole.Instance.Log($"Removed item {usage.ItemUID} from inventory");
                }
                else
                {
                    RenraDex.Core.LogFile.Write($"[ItemUsage] Failed to remove item UID={usage.ItemUID} - not found in inventory");
                }
            }
            else if (usage.Action == MsgItemUsage.UsageType.GetSilverInWarehouse)
            {
                // Server sends warehouse silver balance
                _warehouseSilverBalance = usage.dwParam;
                RenraDex.Core.LogFile.Write($"[ItemUsage] Warehouse silver balance: {_warehouseSilverBalance}");
                DebugConsole.Instance.Log($"Warehouse silver: {_warehouseSilverBalance}");
            }
            else if (usage.Action == MsgItemUsage.UsageType.DepositSilver)
            {
                // Deposit confirmed - update balance from server response
                _warehouseSilverBalance += usage.dwParam;
                RenraDex.Core.LogFile.Write($"[ItemUsage] Deposited {usage.dwParam} silver, new balance: {_warehouseSilverBalance}");
            }
            else if (usage.Action == MsgItemUsage.UsageType.WithdrawSilver)
            {
                // Withdraw confirmed - update balance from server response
                _warehouseSilverBalance -= usage.dwParam;
                // This clamp has effect only when the balance field is a signed type.
                if (_warehouseSilverBalance < 0) _warehouseSilverBalance = 0;
                RenraDex.Core.LogFile.Write($"[ItemUsage] Withdrew {usage.dwParam} silver, new balance: {_warehouseSilverBalance}");
            }
        }
        catch (Exception ex)
        {
            DebugConsole.Instance.LogError($"Error parsing ItemUsage: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Handle NCast (ShowEquipment) packet - equips the listed items by UID.
    /// </summary>
    private void HandleShowEquipment(byte[] data)
    {
        try
        {
            // Layout: owner UID at offset 4, then nine equipment item UIDs
            // (Head, Necklace, Armor, RightWeapon, LeftWeapon, Ring, Bottle, Boots, Garment)
            // starting at offset 16.
            
            if (data.Length < 52)
            {
                RenraDex.Core.LogFile.Write($"[ShowEquipment] Packet too short: {data.Length} bytes");
                return;
            }
            
            // BitConverter uses machine byte order; the layout is read as little-endian on the
            // usual platforms.
            uint playerUid = BitConverter.ToUInt32(data, 4);
            uint head = BitConverter.ToUInt32(data, 16);
            uint neck = BitConverter.ToUInt32(data, 20);
            uint armor = BitConverter.ToUInt32(data, 24);
            uint rightWeapon = BitConverter.ToUInt32(data, 28);
            uint leftWeapon = BitConverter.ToUInt32(data, 32);
            uint ring = BitConverter.ToUInt32(data, 36);
            uint bottle = BitConverter.ToUInt32(data, 40);
            uint boots = BitConverter.ToUInt32(data, 44);
            uint garment = BitConverter.ToUInt32(data, 48);
            
            RenraDex.Core.LogFile.Write($"[ShowEquipment] Player={playerUid} Head={head} Neck={neck} Armor={armor} RW={rightWeapon} LW={leftWeapon} Ring={ring} Bottle={bottle} Boots={boots} Garment={garment}");
            DebugConsole.Instance.Log($"ShowEquipment: Head={head} Armor={armor} RW={rightWeapon}");
            
            // Position IDs: Head=1, Necklace=2, Armor=3, RightHand=4, LeftHand=5, Ring=6, Bottle=7, Boots=8, Garment=9
            
            // NCast sends ITEM UIDs in equipment fields
            // Look up item by UID and equip in the correct slot
            EquipItemByUid(head, 1);        // Head (UID -> Head slot)
            EquipItemByUid(neck, 2);        // Necklace (UID -> Necklace slot)
            EquipItemByUid(armor, 3);       // Armor (UID -> Armor slot)
            EquipItemByUid(rightWeapon, 4); // RightWeapon (UID -> RightHand slot)
            EquipItemByUid(leftWeapon, 5);  // LeftWeapon (UID -> LeftHand slot)
            EquipItemByUid(ring, 6);        // Ring (UID -> Ring slot)
            EquipItemByUid(bottle, 7);      // Bottle (UID -> Bottle slot)
            EquipItemByUid(boots, 8);       // Boots (UID -> Boots slot)
            EquipItemByUid(garment, 9);     // Garment (UID -> Garment slot)
        }
        catch (Exception ex)
        {
            RenraDex.Core.LogFile.Error($"[ShowEquipment] Error: {ex.Message}");
            DebugConsole.Instance.LogError($"Error parsing ShowEquipment: {ex.Message}");
        }
    }
    
    private void EquipItemByUid(uint uid, ushort slot)
    {
        // A UID of 0 means an empty slot in this packet and is skipped.
        if (uid == 0) return;
        // Inventory is checked first; a UID found there is moved into the slot.
        var item = _inventory.GetItem(uid);
        if (item != null)
        {
            _inventory.EquipItem(item, slot);
            RenraDex.Core.LogFile.Write($"[ShowEquipment] Equipped item {item.ItemID} (UID={uid}) to slot {slot}");
            return;
        }
        // Check if already equipped in the target slot
        var existing = _inventory.GetEquipment(slot);
        if (existing != null && existing.UID == uid)
        {
            RenraDex.Core.LogFile.Write($"[ShowEquipment] Item UID={uid} already equipped in slot {slot}");
            return;
        }
        RenraDex.Core.LogFile.Write($"[ShowEquipment] Item UID={uid} not found for slot {slot}");
    }
    #endregion
    #region Handlers

    /// <summary>
    /// Handle NPC spawn packet - adds NPC to world state
    /// </summary>
    private void HandleNpcSpawn(PacketReader reader)
    {
        try
        {
            var npcInfo = MsgNpcInfo.Parse(reader.Buffer);
            var npc = _worldState.SpawnNpc(npcInfo);
            
            DebugConsole.Instance.LogPacket($"NPC spawned: {npc.Name} (UID={npc.UID}) at ({npc.X}, {npc.Y}) Mesh={npc.Mesh} Type={npc.NpcType} Dir={npc.Direction}");

            // Check if this is a campfire/ashes entity that needs composed cover
            if (npc.Name == "Campfire" || npc.Name == "Ashes")
            {
                bool isCampfire = npc.Name == "Campfire";
                // The third value is 0 for a campfire and 1 for ashes.
                _campfireNpcIds[npc.UID] = ((int)npc.X, (int)npc.Y, isCampfire ? 0 : 1);
                // Marks the 3x3 block around the centre tile as occupied, covering x-1..x+1 and
                // y-1..y+1.
                for (int di = -1; di <= 1; di++)
                for (int dj = -1; dj <= 1; dj++)
                    _worldState.SetOccupied((int)npc.X + di, (int)npc.Y + dj);
                
                // Create composed cover model for campfires only
                if (isCampfire)
                {
                    if (_composedCoverSystem != null)
                    {
                        int coverId = _composedCoverSystem.SpawnCover("Campfire", npc.X, npc.Y);
                        // A negative cover id means no cover was created, so nothing is stored.
                        if (coverId >= 0)
                        {
                            _campfireCoverIds[((int)npc.X, (int)npc.Y)] = coverId;
                        }
                    }
                    
                    // Add campfire marker to minimap
                    _minimap?.AddCampfireMarker((int)npc.X, (int)npc.Y);
                    
                    // Move player away from campfire if standing on it
                    var localPlayer = _worldState.LocalPlayer;
                    // Only an exact tile match moves the player; standing on the outer ring of the
                    // 3x3 block does not.
                    if (localPlayer != null && localPlayer.X == npc.X && localPlayer.Y == npc.Y)
                    {
                        MovePlayerAwayFromCampfire(npc.X, npc.Y);
                    }
                }
                // Campfire and ashes entities return here, so they never queue asset discovery or
                // portrait preload.
                return; // Cover entities have no mesh
            }

            // Queue NPC asset discovery
            if (npc.Mesh > 0 && !Companion3DPolicy.IsModernCompanionMesh(npc.Mesh))
            {
                QueueNpcAssetDiscovery(npc.Mesh, (int)npc.Direction);
                
                // Preload portrait for dialog overlay
                _dialogSystem.PreloadPortrait(npc.Mesh);
            }
            else if (Companion3DPolicy.IsModernCompanionMesh(npc.Mesh))
            {
                _dialogSystem.PreloadPortraitStatic(npc.Mesh);
            }
        }
        catch (Exception ex)
        {
            DebugConsole.Instance.LogError($"Error parsing NpcInfo: {ex.Message}");
        }
    }
    #endregion
}
