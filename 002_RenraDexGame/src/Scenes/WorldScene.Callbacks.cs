using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using RenraDex.Core;
using RenraDex.Game.Audio;
using RenraDex.Game.Combat;
using RenraDex.Core.Network;
using RenraDex.Core.Network.Packets;
using RenraDex.Core.Models;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Models.Skills;
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;
using Microsoft.Win32;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using EquipmentSlot = RenraDex.Core.Models.Items.EquipmentSlot;

namespace RenraDex.Game.Scenes;

public partial class WorldScene : Scene
{
    /// <summary>
    /// Applies day/night weather effects to the world.
    /// Removes ALL time-of-day weathers first, then adds the correct one.
    /// </summary>
    private void ApplyTimeOfDayVisuals(MsgDayCycleInfo.TimeOfDay timeOfDay)
    {
        // The requested value is recorded before the always-day override below. The stored state
        // therefore reflects the server cycle, not the look that is drawn.
        _lastAppliedTimeOfDay = timeOfDay;

        // Some maps keep their source always-day look and must not darken at night.
        uint currentMapId = _worldState.CurrentMapID;
        // On these maps the value is forced to Day, so every overlay is removed below and roofs
        // get Day transparency.
        if (_alwaysDayMaps.Contains(currentMapId))
        {
            timeOfDay = MsgDayCycleInfo.TimeOfDay.Day;
        }

        if (_weatherSystem != null)
        {
            // ALWAYS remove ALL time-of-day weathers first to clear stale overlays
            _weatherSystem.RemoveWeather(WeatherType.Night);
            // All three overlays are removed on every call, whatever came before. Switching Sunset
            // to Night then never leaves two overlays stacked, and a repeated call does not add a
            // duplicate.
            _weatherSystem.RemoveWeather(WeatherType.Sunset);
            _weatherSystem.RemoveWeather(WeatherType.Sunrise);
            // Day has no weather overlay — map is viewed at full brightness

            // Add the correct time-of-day weather effect
            switch (timeOfDay)
            {
                case MsgDayCycleInfo.TimeOfDay.Night:
                    _weatherSystem.AddWeather(WeatherType.Night);
                    break;
                case MsgDayCycleInfo.TimeOfDay.Sunset:
                    _weatherSystem.AddWeather(WeatherType.Sunset);
                    break;
                case MsgDayCycleInfo.TimeOfDay.Sunrise:
                    _weatherSystem.AddWeather(WeatherType.Sunrise);
                    break;
                // Day: no overlay needed, map is at full source brightness
            }
        }

        // Update composed cover (roof) transparency based on time of day
        if (_composedCoverSystem != null)
        {
            // Maps the network enum onto the renderer's own TimeOfDay. Any value not listed,
            // including Day, falls back to Day.
            var renderTimeOfDay = timeOfDay switch
            {
                MsgDayCycleInfo.TimeOfDay.Night => RenraDex.Game.Rendering.TimeOfDay.Night,
                MsgDayCycleInfo.TimeOfDay.Sunset => RenraDex.Game.Rendering.TimeOfDay.Sunset,
                MsgDayCycleInfo.TimeOfDay.Sunrise => RenraDex.Game.Rendering.TimeOfDay.Sunrise,
                _ => RenraDex.Game.Rendering.TimeOfDay.Day
            };
            _composedCoverSystem.SetTimeOfDay(renderTimeOfDay);
        }

        LogFile.Write($"[WorldScene] Applied time-of-day visuals: {timeOfDay}");
    }

    /// <summary>
    /// Called when damage is received from the network (NpcHP packet)
    /// </summary>
    private void OnDamageReceived(uint attackerUID, uint targetUID, uint damage, MsgAttack.AttackEffect effect)
    {
        LogFile.Write($"[Combat] OnDamageReceived: attacker={attackerUID} target={targetUID} dmg={damage} effect={effect}");
        // Parse attack effect flags
        bool isCritical = (effect & MsgAttack.AttackEffect.Critical) != 0;
        // A miss is only zero damage with no flags at all. Zero damage that carries Critical or
        // Dodge is not a miss: with Dodge it shows as a block, otherwise it shows as a numeric 0.
        bool isMiss = damage == 0 && effect == MsgAttack.AttackEffect.None;
        bool isDodge = (effect & MsgAttack.AttackEffect.Dodge) != 0;

        // Determine damage type
        string damageType = isMiss ? "MISS" :
                           isDodge ? "BLOCK" :
                           isCritical ? "CRITICAL" : "PHYSICAL";
        LogFile.Write($"[Combat] OnDamageReceived: damageType={damageType}");

        // Skip combat audio when monsters are involved (monster animations already produce sound)
        Player? targetPlayer = _worldState.GetPlayer(targetUID);
        Player? attackerPlayer = _worldState.GetPlayer(attackerUID);
        bool targetIsMonster = targetPlayer?.IsMonster ?? false;
        bool attackerIsMonster = attackerPlayer?.IsMonster ?? false;

        // Miss and block sounds play only when both sides are known non-monsters. A UID that
        // GetPlayer cannot find counts as non-monster here, so the sound still plays.
        if (!targetIsMonster && !attackerIsMonster)
        {
            if (isMiss)
            {
                SoundManager.Instance.PlayMiss();
            }
            else if (isDodge)
            {
                SoundManager.Instance.PlayBlock();
            }
        }

        // Local player check
        bool isLocalPlayerTarget = _worldState.LocalPlayer != null &&
            targetUID == _worldState.LocalPlayer.UID;

        // Try to find target entity (check Players dictionary first)
        Player? targetEntity = _worldState.Players.FirstOrDefault(p => p.UID == targetUID);
        // A target found in Players uses the Self colours when it is the local player, and the
        // ordinary colours otherwise.
        if (targetEntity != null)
        {
            LogFile.Write($"[Combat] OnDamageReceived: Found target in Players - {targetEntity.Name} at ({targetEntity.VisualX},{targetEntity.VisualY})");
            // Add visual damage indicator
            if (isMiss)
            {
                _damageDisplay.AddMiss(targetEntity.VisualX, targetEntity.VisualY);
                LogFile.Write($"[Combat] DamageDisplay.AddMiss at ({targetEntity.VisualX},{targetEntity.VisualY})");
            }
            else if (isDodge)
            {
                _damageDisplay.AddBlock(targetEntity.VisualX, targetEntity.VisualY);
                LogFile.Write($"[Combat] DamageDisplay.AddBlock at ({targetEntity.VisualX},{targetEntity.VisualY})");
            }
            else
            {
                // Pick colour: self-damage gets distinct colours so local player is easy to spot
                if (isCritical)
                {
                    var critType = isLocalPlayerTarget
                        ? DamageType.SelfCritical   // red-orange
                        : DamageType.Critical;      // orange
                    _damageDisplay.AddDamage(targetEntity.VisualX, targetEntity.VisualY, (int)damage, critType);
                    LogFile.Write($"[Combat] DamageDisplay.AddDamage {(isLocalPlayerTarget ? "SELF_CRITICAL" : "CRITICAL")} {damage} at ({targetEntity.VisualX},{targetEntity.VisualY})");
                }
                else
                {
                    var normalType = isLocalPlayerTarget
                        ? DamageType.Self           // yellow
                        : DamageType.Physical;      // white
                    _damageDisplay.AddDamage(targetEntity.VisualX, targetEntity.VisualY, (int)damage, normalType);
                    LogFile.Write($"[Combat] DamageDisplay.AddDamage {(isLocalPlayerTarget ? "SELF" : "PHYSICAL")} {damage} at ({targetEntity.VisualX},{targetEntity.VisualY})");
                }
            }
        }
        else if (isLocalPlayerTarget && _worldState.LocalPlayer != null)
        {
            // Target is local player but not yet in Players dictionary
            var localPlayer = _worldState.LocalPlayer;
            LogFile.Write($"[Combat] OnDamageReceived: Target is LocalPlayer at ({localPlayer.VisualX},{localPlayer.VisualY})");
            // This fallback runs only when the local player is the target but is not listed in
            // Players. It uses the Outgoing damage types, not the Self types from the branch
            // above.
            if (isMiss)
            {
                _damageDisplay.AddMiss(localPlayer.VisualX, localPlayer.VisualY);
                LogFile.Write($"[Combat] DamageDisplay.AddMiss (LocalPlayer)");
            }
            else if (isDodge)
            {
                _damageDisplay.AddBlock(localPlayer.VisualX, localPlayer.VisualY);
                LogFile.Write($"[Combat] DamageDisplay.AddBlock (LocalPlayer)");
            }
            else if (isCritical)
            {
                _damageDisplay.AddDamage(localPlayer.VisualX, localPlayer.VisualY, (int)damage, DamageType.OutgoingCritical);
                LogFile.Write($"[Combat] DamageDisplay.AddDamage SELF_CRITICAL {damage} (LocalPlayer)");
            }
            else
            {
                _damageDisplay.AddDamage(localPlayer.VisualX, localPlayer.VisualY, (int)damage, DamageType.Outgoing);
                LogFile.Write($"[Combat] DamageDisplay.AddDamage SELF {damage} (LocalPlayer)");
            }
        }
        else
        {
            LogFile.Write($"[Combat] OnDamageReceived: WARNING - Target UID={targetUID} not found in Players or LocalPlayer!");
            LogFile.Write($"[Combat] Known Players count: {_worldState.Players.Count()}");
            // Only the first five known players are logged, to keep the warning short.
            foreach (var p in _worldState.Players.Take(5))
            {
                LogFile.Write($"[Combat]   Player: UID={p.UID} Name={p.Name} IsMonster={p.IsMonster}");
            }
        }
    }

    /// <summary>
    /// Called when a spell animation is received - play the correct spell sound only.
    /// </summary>
    private void OnSpellAnimationReceived(ushort spellID, uint casterUID, uint targetUID, ushort x, ushort y, ushort spellLevel)
    {
        // Prefer level-specific SPELL_ID:LEVEL from MagicType; fallback to base level and finally level-0 DA2 XML
        SpellData? spell = MagicTypeLoader.GetSpell(spellID, (byte)spellLevel) ??
                           MagicTypeLoader.GetSpell(spellID, 0);
        // Lookup order is the exact level, then level 0, then the first entry of any level. If all
        // three find nothing, no sound or effect plays.
        if (spell == null)
        {
            // Last resort: use any available level entry from MagicType
            var levels = MagicTypeLoader.GetSpellLevels(spellID);
            if (levels != null && levels.Count > 0)
                spell = levels[0];
        }

        if (spell != null)
        {
            foreach (var sound in spell.GetSounds())
            {
                SoundManager.Instance.PlayMagic(sound);
            }
        }

        // Play Magic_<Effect> animation VFX from GAME client
        if (spell != null && _effectManager != null)
        {
            // One caster may trigger several effects. Each is anchored to the caster, except spell
            // 6000, which is aimed from the caster toward the target.
            foreach (string magicEffectId in spell.GetCastEffects())
            {
                // BlazingSword (6000) is the default attack — play the projectile flying across
                if (spellID == 6000)
                    _effectManager.PlayFacingTarget(magicEffectId, casterUID, targetUID);
                else
                    _effectManager.Play(magicEffectId, casterUID);
            }
        }

        DebugConsole.Instance.Log($"Spell animation: SpellID={spellID} from caster={casterUID} to target={targetUID} at ({x}, {y})");
    }

    /// <summary>
    /// Handles a double-clicked spell from SkillBoxWindow — picks the casting target.
    /// </summary>
    private void OnSkillBoxSkillUsed(LearnedSpell spell)
    {
        if (_worldState.LocalPlayer == null)
            return;

        // Locked target if it is known, otherwise self
        if (_targetUID.HasValue)
        {
            // When a locked target UID is no longer in Players, nothing is cast; the code does not
            // fall back to self. Self-cast happens only when no target is locked at all.
            var targetPlayer = _worldState.Players.FirstOrDefault(p => p.UID == _targetUID.Value);
            if (targetPlayer != null)
            {
                UseSkillOnTarget(targetPlayer.UID, targetPlayer.X, targetPlayer.Y);
                return;
            }
        }
        else
        {
            // No locked target — use self
            UseSkillOnTarget(0, _worldState.LocalPlayer.X, _worldState.LocalPlayer.Y);
        }
    }

    /// <summary>
    /// Called when the player clicks Revive button on the death screen
    /// </summary>
    private void OnReviveClicked(bool reviveHere)
    {
        if (_worldState.LocalPlayer == null)
            return;

        LogFile.Write($"[Revive] Revive button clicked. ReviveHere={reviveHere}");
        DebugConsole.Instance.Log($"Requesting revive (ReviveHere={reviveHere})...");

        byte[] revivePacket = MsgAction.CreateRevive(
            _worldState.LocalPlayer.UID,
            _worldState.LocalPlayer.X,
            _worldState.LocalPlayer.Y,
            reviveHere ? 1u : 0u
        );
        // This only asks the server to revive. The death screen and player state wait for the
        // server's reply.
        _networkManager.SendRaw(revivePacket);

        LogFile.Write("[Revive] Sent revive request packet.");
    }

    /// <summary>
    /// Called when player tries to zoom out past 5x without a scope equipped
    /// </summary>
    private void OnZoomBlockedNoScope()
    {
        DebugConsole.Instance.Log("You need a scope to zoom out further");
        _screenNotification?.Show("You need a scope to zoom out further");
    }

    /// <summary>
    /// Called when an item is equipped via inventory window
    /// Updates status window display
    /// </summary>
    private void OnInventoryItemEquipped(GameItem item, ushort position)
    {
        try
        {
            // The inventory position is cast straight to EquipmentSlot. This relies on both enums
            // sharing numbering.
            var slot = (EquipmentSlot)position;
            _statusWindow.SetEquipment(slot, item);
            DebugConsole.Instance.Log($"Equipment updated: {item.ItemID} equipped to slot {slot}");
            LogFile.Write($"[Equipment] Item {item.ItemID} (UID={item.UID}) equipped to slot {slot}");
            SoundManager.Instance.PlayEquip();

            // Sync to LocalPlayer entity so sprite updates
            SyncEquipmentToLocalPlayer(slot, item.ItemID, (ushort)item.Color);
        }
        catch (Exception ex)
        {
            LogFile.Error($"[Equipment] Error handling equip event: {ex.Message}");
        }
    }

    /// <summary>
    /// Syncs equipment from status window to LocalPlayer entity
    /// </summary>
    private void SyncEquipmentToLocalPlayer(EquipmentSlot slot, uint itemId, ushort color = 0)
    {
        if (_worldState.LocalPlayer == null)
            return;

        // Only slots that change the sprite write to LocalPlayer. Weapon, Garment and Steed carry
        // no colour, so the colour argument is ignored for them.
        switch (slot)
        {
            case EquipmentSlot.Armor:
                _worldState.LocalPlayer.Armor = itemId;
                _worldState.LocalPlayer.ColorArmor = color;
                LogFile.Write($"[Equipment] Synced LocalPlayer.Armor = {itemId}, ColorArmor = {color}");
                break;
            case EquipmentSlot.Helmet:
                _worldState.LocalPlayer.HeadGear = itemId;
                _worldState.LocalPlayer.ColorHelmet = color;
                LogFile.Write($"[Equipment] Synced LocalPlayer.HeadGear = {itemId}, ColorHelmet = {color}");
                break;
            case EquipmentSlot.Weapon:
                _worldState.LocalPlayer.RightWeapon = itemId;
                LogFile.Write($"[Equipment] Synced LocalPlayer.RightWeapon = {itemId}");
                break;
            case EquipmentSlot.Shield:
                _worldState.LocalPlayer.LeftWeapon = itemId;
                _worldState.LocalPlayer.ColorShield = color;
                LogFile.Write($"[Equipment] Synced LocalPlayer.LeftWeapon = {itemId}, ColorShield = {color}");
                break;
            case EquipmentSlot.Garment:
                _worldState.LocalPlayer.Garment = itemId;
                LogFile.Write($"[Equipment] Synced LocalPlayer.Garment = {itemId}");
                break;
            case EquipmentSlot.Steed:
                _worldState.LocalPlayer.Steed = itemId;
                LogFile.Write($"[Equipment] Synced LocalPlayer.Steed = {itemId}");
                break;
            // Non-visual slots - no sprite update needed
            case EquipmentSlot.Necklace:
            case EquipmentSlot.Ring:
            case EquipmentSlot.Bottle:
            case EquipmentSlot.Boots:
                // These don't affect sprite appearance
                break;
        }

        // Trigger sprite update in renderer
        if (_characterModelManager != null)
        {
            // The model is rebuilt even for non-visual slots. That is harmless, because the fields
            // read from LocalPlayer are unchanged.
            _characterModelManager.UpdateCharacter(_worldState.LocalPlayer);
            LogFile.Write($"[Equipment] Triggered character model update for LocalPlayer");
        }
    }

    /// <summary>
    /// Called when an item is unequipped via inventory window
    /// </summary>
    private void OnInventoryItemUnequipped(ushort position)
    {
        try
        {
            var slot = (EquipmentSlot)position;
            _statusWindow.SetEquipment(slot, null);
            DebugConsole.Instance.Log($"Equipment updated: slot {slot} unequipped");
            LogFile.Write($"[Equipment] Slot {slot} unequipped");
            SoundManager.Instance.PlayUnequip();

            // Sync to LocalPlayer entity so sprite updates
            SyncEquipmentToLocalPlayer(slot, 0, 0);
        }
        catch (Exception ex)
        {
            LogFile.Error($"[Equipment] Error handling unequip event: {ex.Message}");
        }
    }

    /// <summary>
    /// Called when unequip is requested from status window equipment panel
    /// </summary>
    private void OnStatusWindowUnequipRequested(GameItem item, EquipmentSlot slot)
    {
        // Nothing changes locally here. The status window and sprite update later, through
        // OnInventoryItemUnequipped, once the server confirms.
        try
        {
            // Convert EquipmentSlot to EquipPosition
            MsgItemUsage.EquipPosition position = slot switch
            {
                EquipmentSlot.Helmet => MsgItemUsage.EquipPosition.Helmet,
                EquipmentSlot.Necklace => MsgItemUsage.EquipPosition.Necklace,
                EquipmentSlot.Armor => MsgItemUsage.EquipPosition.Armor,
                EquipmentSlot.Weapon => MsgItemUsage.EquipPosition.RightWeapon,
                EquipmentSlot.Shield => MsgItemUsage.EquipPosition.LeftWeapon,
                EquipmentSlot.Ring => MsgItemUsage.EquipPosition.Ring,
                EquipmentSlot.Bottle => MsgItemUsage.EquipPosition.Bottle,
                EquipmentSlot.Boots => MsgItemUsage.EquipPosition.Boots,
                EquipmentSlot.Garment => MsgItemUsage.EquipPosition.Garment,
                EquipmentSlot.RightWeaponAccessory => MsgItemUsage.EquipPosition.RightWeaponAccessory,
                EquipmentSlot.LeftWeaponAccessory => MsgItemUsage.EquipPosition.LeftWeaponAccessory,
                EquipmentSlot.Steed => MsgItemUsage.EquipPosition.Steed,
                _ => default
            };

            // Send unequip packet (IsEquipment=1)
            byte[] unequipPacket = MsgItemUsage.CreateUnequip(item.UID, position);
            _networkManager.SendRaw(unequipPacket);

            DebugConsole.Instance.Log($"Unequip request sent: {item.ItemID} from slot {slot}");
            LogFile.Write($"[Equipment] Unequip request sent: Item {item.ItemID} (UID={item.UID}) from slot {slot}");
        }
        catch (Exception ex)
        {
            LogFile.Error($"[Equipment] Error sending unequip request: {ex.Message}");
        }
    }

    /// <summary>
    /// Called when a player shift+clicks an item in inventory.
    /// Routes to open warehouse or material banker depending on which is active.
    /// </summary>
    private void OnInventoryItemShiftClicked(GameItem item)
    {
        // The material banker wins when both it and the warehouse are open.
        if (_materialBankerWindow != null && _materialBankerWindow.IsVisible)
        {
            _materialBankerWindow.DepositItem(item);
            LogFile.Write($"[ShiftClick] Item {item.ItemID} (UID={item.UID}) deposited to MaterialBankerWindow");
        }
        else if (_warehouseWindow != null && _warehouseWindow.IsVisible)
        {
            _warehouseWindow.DepositItem(item);
            LogFile.Write($"[ShiftClick] Item {item.ItemID} (UID={item.UID}) deposited to WarehouseWindow");
        }
        else if (_shopWindow != null && _shopWindow.IsVisible)
            _shopWindow.SellPlayerItem(item.UID);
        else
        {
            LogFile.Write($"[ShiftClick] Item {item.ItemID} (UID={item.UID}) — no warehouse open, ignored");
        }
    }

    /// <summary>
    /// Called when detached item is dropped at screen position
    /// </summary>
    private void OnInventoryItemDroppedToFloor(GameItem item, Vector2 screenPosition)
    {
        try
        {
            // Check if dropped on a hotkey slot FIRST (before checking bottom bar bounds).
            var screenPoint = screenPosition.ToPoint();
            // Hotkey slots are tested before every window, so a drop onto a slot assigns the
            // hotkey and never reaches a window or the floor.
            for (int i = 0; i < BottomHud.HotkeySlotCount; i++)
            {
                if (_bottomHud.GetHotkeySlotBounds(i).Contains(screenPoint.X, screenPoint.Y))
                {
                    _bottomHud.AssignHotkeyItem(i, item.UID, item.ItemID, item.Color);
                    DebugConsole.Instance.Log($"Assigned item {item.ItemID} (UID={item.UID}) to F{i + 1}");
                    return;
                }
            }

            // Check lock window first (priority over trade window)
            if (_lockWindow != null && _lockWindow.TryDropItem(item, (int)screenPosition.X, (int)screenPosition.Y))
            {
                LogFile.Write($"[ItemDrop] Item {item.ItemID} (UID={item.UID}) routed to LockWindow slot");
                return;
            }

            // Check VendorSetupWindow
            if (_vendorSetupWindow != null && _vendorSetupWindow.IsVisible && _isVending &&
                _vendorSetupWindow.IsMouseOver((int)screenPosition.X, (int)screenPosition.Y))
            {
                OnVendorItemSelected(item);
                LogFile.Write($"[ItemDrop] Item {item.ItemID} (UID={item.UID}) routed to VendorSetupWindow");
                return;
            }

            // Check CraftingWindow first (priority over trade window)
            if (_craftingWindow != null && _craftingWindow.IsVisible &&
                _craftingWindow.HandleItemDrop(item, screenPosition))
            {
                LogFile.Write($"[ItemDrop] Item {item.ItemID} (UID={item.UID}) routed to CraftingWindow");
                return;
            }

            // Check CookingWindow
            if (_cookingWindow != null && _cookingWindow.IsVisible &&
                _cookingWindow.HandleItemDrop(item, screenPosition))
            {
                LogFile.Write($"[ItemDrop] Item {item.ItemID} (UID={item.UID}) routed to CookingWindow");
                return;
            }

            // Check ComposeWindow
            if (_composeWindow != null && _composeWindow.IsVisible &&
                _composeWindow.HandleItemDrop(item, screenPosition))
            {
                LogFile.Write($"[ItemDrop] Item {item.ItemID} (UID={item.UID}) routed to ComposeWindow");
                return;
            }

            // Check if TradeWindow is visible and if dropped over its "My Items" panel
            if (_tradeWindow != null && _tradeWindow.IsVisible &&
                _tradeWindow.IsOverMyPanel((int)screenPosition.X, (int)screenPosition.Y))
            {
                // Add item to trade window
                var addTradePacket = MsgTrade.CreateAddItem(item.UID);
                _networkManager.SendRaw(addTradePacket);
                _tradeWindow.AddMyItem(item);
                LogFile.Write($"[ItemDrop] Item {item.ItemID} (UID={item.UID}) added to trade");
                return;
            }

            // Check if MaterialBankerWindow is visible and if dropped over its inventory panel
            if (_materialBankerWindow != null && _materialBankerWindow.IsVisible &&
                _materialBankerWindow.IsMouseOver((int)screenPosition.X, (int)screenPosition.Y))
            {
                _materialBankerWindow.DepositItem(item);
                LogFile.Write($"[ItemDrop] Item {item.ItemID} (UID={item.UID}) deposited to MaterialBankerWindow");
                return;
            }

            // Check if WarehouseWindow is visible and if dropped over its inventory panel
            if (_warehouseWindow != null && _warehouseWindow.IsVisible &&
                _warehouseWindow.IsMouseOver((int)screenPosition.X, (int)screenPosition.Y))
            {
                _warehouseWindow.DepositItem(item);
                LogFile.Write($"[ItemDrop] Item {item.ItemID} (UID={item.UID}) deposited to WarehouseWindow");
                return;
            }

            // Check if dropped over any UI elements - if so, don't drop to floor
            if (IsPositionOverAnyUI((int)screenPosition.X, (int)screenPosition.Y))
                return;

            // Check if position is within game viewport
            var viewport = Game.GraphicsDevice.Viewport.Bounds;
            if (!viewport.Contains(screenPosition.ToPoint()))
                return;

            // Drop item to floor - send MsgItem packet with action=Drop
            if (_worldState.LocalPlayer == null || _mapRenderer == null)
            {
                LogFile.Write($"[ItemDrop] Cannot drop item - player or map not available");
                return;
            }

            // Convert screen position to map entity position
            var (entityX, entityY) = _mapRenderer.ScreenToEntity(screenPosition);

            // Clamp to map bounds
            ushort dropX = (ushort)Math.Max(0, Math.Min(65535, entityX));
            ushort dropY = (ushort)Math.Max(0, Math.Min(65535, entityY));

            // Send drop packet
            byte[] dropPacket = MsgItemUsage.CreateDrop(item.UID, dropX, dropY);
            _networkManager.SendRaw(dropPacket);

            SoundManager.Instance.PlayItemDrop();
            LogFile.Write($"[ItemDrop] Sent drop packet: Item {item.ItemID} (UID={item.UID}) at ({dropX}, {dropY})");
            DebugConsole.Instance.Log($"Dropped item {item.ItemID} at ({dropX}, {dropY})");
        }
        catch (Exception ex)
        {
            LogFile.Error($"[ItemDrop] Error dropping item: {ex.Message}");
        }
    }

    /// <summary>
    /// Called when a player confirms buying an item from an NPC shop.
    /// Sends the buy packet to the server.
    /// </summary>
    private void OnShopBuyItem(uint shopNpcUid, uint itemId, uint count)
    {
        byte[] buyPacket = MsgItemUsage.CreateBuyItem(shopNpcUid, itemId, count);
        // The null-conditional means that with no network manager the packet is built but not
        // sent, and the log line is still written.
        _networkManager?.SendRaw(buyPacket);
        LogFile.Write($"[Shop] Sent BuyItem: shop={shopNpcUid}, item={itemId}, count={count}");
    }

    /// <summary>
    /// Called when a player right-clicks an item in their inventory to sell it to an NPC shop.
    /// Sends the sell packet to the server.
    /// </summary>
    private void OnShopSellItem(uint shopNpcUid, uint playerItemUid)
    {
        byte[] sellPacket = MsgItemUsage.CreateSellItem(shopNpcUid, playerItemUid);
        _networkManager?.SendRaw(sellPacket);
        LogFile.Write($"[Shop] Sent SellItem: shop={shopNpcUid}, itemUID={playerItemUid}");
    }

    /// <summary>
    /// Called when the player double-clicks an XP skill in the SkillBoxWindow.
    /// Sends CreateMagicAttack targeting the player (self-cast) to trigger the XP buff.
    /// </summary>
    private void OnXpSkillActivated(LearnedSpell skill)
    {
        if (_worldState.LocalPlayer == null)
            return;

        // XP skills are self-cast buffs - target self with spell ID
        var player = _worldState.LocalPlayer;
        // The player's own UID is passed as both attacker and target, which makes this a self-cast
        // at the player's tile.
        byte[] attackPacket = MsgAttack.CreateMagicAttack(
            player.UID,
            player.UID, // self-cast
            player.X,
            player.Y,
            skill.Data.ID,
            (ushort)skill.Data.Level);

        _networkManager.SendRaw(attackPacket);
        LogFile.Write($"[XP Skill] Activated: {skill.Data.Name} (ID={skill.Data.ID}, Level={skill.Data.Level})");
        DebugConsole.Instance.Log($"XP Skill activated: {skill.Data.Name}");
    }

    /// <summary>
    /// Refreshes the XP skill list in the bottom HUD from the skill manager.
    /// </summary>
    private void RefreshXpSkillList()
    {
        if (_skillManager == null || _bottomHud == null)
            return;

        var xpSkills = new System.Collections.Generic.List<LearnedSpell>();

        // The list is rebuilt from scratch each time, so a skill that is no longer learned
        // disappears from the HUD.
        foreach (var kvp in _skillManager.LearnedSpells)
        {
            if (kvp.Value.Data.IsXpSkill)
                xpSkills.Add(kvp.Value);
        }

        _bottomHud.SetXpSkillOptions(xpSkills);
    }

    /// <summary>
    /// Called when a skill fails due to insufficient mana.
    /// Shows a funny random speech bubble above the player's head.
    /// </summary>
    private void OnInsufficientMana()
    {
        if (_worldState.LocalPlayer == null || _chatBubbleDisplay == null)
            return;

        // Font size and bubble width both scale with render scale. At scale 1.5 that gives a 21pt
        // font and a 300px width.
        float scale = PerformanceSettings.RenderScaleFloat;
        var font = Game.CinzelFontSystem.GetFont(14f * scale);
        // Random.Shared picks one line uniformly. The line array must not be empty, or Next would
        // return 0 and the index would be out of range.
        string line = _noManaLines[Random.Shared.Next(_noManaLines.Length)];
        // maxWidth must account for scale since bubble TextSize is in screen pixels
        _chatBubbleDisplay.AddBubble(_worldState.LocalPlayer.UID, line, font, maxWidth: 200f * scale);
    }

    /// <summary>
    /// Called when the player clicks a vendor flag in BottomHUD.
    /// Shows a confirmation dialog before starting the vend.
    /// </summary>
    private void OnShopFlagClicked(Npc shopFlag)
    {
        // Repeat clicks are ignored while a vend is already running.
        if (_isVending || _worldState.LocalPlayer == null)
            return;

        _vendorConfirmDialog?.Show(
            "Do you want to set up a vendor booth here?",
            "Vendor Booth",
            onConfirm: () =>
            {
                // The Yes click would otherwise also act as a click-to-move on release, sending
                // the player somewhere else.
                _suppressClickToMoveUntilRelease = true;

                // The booth stand spot is two tiles east of the flag on the same row.
                int standX = shopFlag.X + 2;
                int standY = shopFlag.Y;

                // The walk flag is reset so that CheckPendingVendorStart waits to see movement
                // begin again.
                _pendingVendorStart = true;
                _vendorWalkStarted = false;

                if (_movementController != null)
                {
                    int dx = Math.Abs(_worldState.LocalPlayer.X - standX);
                    int dy = Math.Abs(_worldState.LocalPlayer.Y - standY);

                    // If the player is already on the stand tile there is no walk, so vending
                    // starts immediately.
                    if (Math.Max(dx, dy) <= 0)
                    {
                        StartVending();
                    }
                    else
                    {
                        // If no path is found, the pending start is cleared so
                        // CheckPendingVendorStart never fires for this request.
                        if (!_movementController.MoveTo(_worldState.LocalPlayer.X, _worldState.LocalPlayer.Y, standX, standY))
                        {
                            _pendingVendorStart = false;
                            DebugConsole.Instance.Log("Cannot reach the vendor spot.");
                            return;
                        }
                        DebugConsole.Instance.Log("Walking to vendor spot...");
                    }
                }
            },
            null,
            "Yes",
            "No");
    }

    /// <summary>
    /// Checks each frame if a pending vendor start has arrived at its destination.
    /// </summary>
    private void CheckPendingVendorStart()
    {
        if (!_pendingVendorStart || _worldState.LocalPlayer == null)
            return;

        // The walk is confirmed in two phases. First wait until the player is seen moving, then
        // wait until movement stops. Without the first phase, the check on the frame right after
        // MoveTo could still see IsMoving false and start vending before the walk began.
        if (!_vendorWalkStarted)
        {
            if (_worldState.LocalPlayer.IsMoving)
                _vendorWalkStarted = true;
            return;
        }

        if (_worldState.LocalPlayer.IsMoving)
            return;

        // Arrived at vendor spot — start vending
        StartVending();
    }

    /// <summary>
    /// Starts the vend by sending StartVendor(8) and opening the setup window.
    /// </summary>
    private void StartVending()
    {
        // The pending flags are cleared before the null check, so a missing player still cancels
        // the pending start.
        _pendingVendorStart = false;
        _vendorWalkStarted = false;

        if (_worldState.LocalPlayer == null)
            return;

        // Only the request is sent. Whether the vend actually begins is decided by the server's
        // reply.
        _networkManager.SendRaw(MsgAction.CreateStartVendor(_worldState.LocalPlayer.UID));
        LogFile.Write("[Vendor] Sent StartVendor request");
    }
}
