/*
 * Handles one group of server packets for the world scene: floor loot, warehouse contents, spell
 * learning, spell results, string-borne effects and sounds, server time and map tint. It also
 * holds an item-name helper and the world-state event callbacks. Each packet handler parses
 * reader.Buffer with its Msg type and then updates _worldState, the open windows, the skill and
 * combat managers and the effect managers. Each handler catches every exception and logs it, so a
 * bad packet never leaves the handler. The spell-animation path is the largest: it resolves spell
 * data, plays ground, trace and impact effects, poses and turns the caster, and applies the
 * server's per-target damage or heal. It shares per-packet UID sets between those steps so each
 * visual runs once per target. OnDisconnected only raises a flag for the game thread to act on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using RenraDex.Core;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network.Packets;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Models.Skills;
using RenraDex.Game.Audio;
using RenraDex.Game.Combat;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.Effects;
using RenraDex.Game.Scenes;
using RenraDex.Game.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Scenes;

/// <summary>
/// Main game scene handling isometric world rendering and player controls.
/// Supports multiple maps with .map files.
/// </summary>
/// <remarks>
/// <para><b>Handled Packets:</b></para>
/// <list type="bullet">
///   <item><description><b>MsgMapInfo (1004):</b> Loads map data (.map file)</description></item>
///   <item><description><b>MsgPlayer (1010):</b> Local player character data from server</description></item>
/// </list>
/// </remarks>
public partial class WorldScene : Scene
{
    #region Feature handlers — movement / combat / social / trade / world / quests

    /// <summary>MsgFloorItem (1101) — spawns or despawns a client‑side floor loot.</summary>
    private void HandleFloorItem(PacketReader reader)
    {
        // Everything runs inside try, so a malformed packet or missing state is written to the
        // debug console and the log file instead of escaping to the caller.
        try
        {
            var floorItem = MsgFloorItem.Parse(reader.Buffer);

            switch (floorItem.DropType)
            {
                // Add and Owner take the same spawn path; the owner variant is not treated
                // differently here.
                case FloorItemDropType.Add:
                case FloorItemDropType.Owner:
                {
                    string itemName = GetItemName(floorItem.ItemID);
                    // The presence check runs before SpawnFloorItem, because afterwards the UID
                    // would always be found. A repeated packet for a UID already on the ground
                    // therefore does not start the loot presentation again.
                    bool alreadySpawned = _worldState!.GetFloorItem(floorItem.UID) != null;
                    var item = _worldState!.SpawnFloorItem(floorItem, itemName);
                    if (!alreadySpawned)
                        StartFloorLootPresentation(item);
                    DebugConsole.Instance.LogPacket($"FloorItem spawned: UID={floorItem.UID} ItemID={floorItem.ItemID} at ({floorItem.X},{floorItem.Y}) Name={itemName}");
                    break;
                }
                // Remove, ServerRemove and Cache all despawn by UID alone; the item's position and
                // ItemID are not used.
                case FloorItemDropType.Remove:
                case FloorItemDropType.ServerRemove:
                case FloorItemDropType.Cache:
                    _worldState!.DespawnFloorItem(floorItem.UID);
                    DebugConsole.Instance.LogPacket($"FloorItem removed: UID={floorItem.UID}");
                    break;
                // Effect entries get the fixed name "Effect" instead of a GetItemName lookup and
                // never start the loot presentation.
                case FloorItemDropType.Effect:
                    // Spawn a visual-only floor item (used for map effects)
                    _worldState!.SpawnFloorItem(floorItem, "Effect");
                    DebugConsole.Instance.LogPacket($"FloorItem effect: UID={floorItem.UID} at ({floorItem.X},{floorItem.Y})");
                    break;
            }
        }
        catch (Exception ex)
        {
            DebugConsole.Instance.LogError($"Error parsing FloorItem: {ex.Message}");
            LogFile.Error($"Error parsing FloorItem: {ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>MsgWarehouse (1046) — open / deposit / withdraw flows.</summary>
    private void HandleWarehouse(PacketReader reader)
    {
        try
        {
            var ware = MsgWarehouse.Parse(reader.Buffer);
            LogFile.Write($"[Warehouse] Received: NpcID={ware.NpcID} Action={ware.Action} ItemCount={ware.ItemCount}");
            
            // The action is tested as show, then deposit, then withdraw. Any other action only
            // produces the log line above.
            if (MsgWarehouse.IsShowAction(ware.Action))
            {
                // When the window is already open for the same NPC, the packet's items are
                // appended and earlier entries stay. Otherwise Show replaces the contents with
                // this packet's list and binds the window to the new NPC id.
                if (_warehouseWindow != null && _warehouseWindow.IsVisible && _warehouseWindow.WarehouseNpcId == ware.NpcID)
                {
                    foreach (var warehouseItem in ware.Items)
                    {
                        _warehouseWindow.AddItem(warehouseItem.ToGameItem());
                    }
                }
                else
                {
                    var warehouseItems = new List<GameItem>();
                    foreach (var warehouseItem in ware.Items)
                        warehouseItems.Add(warehouseItem.ToGameItem());
                    _warehouseWindow?.Show(ware.NpcID, warehouseItems);
                    
                    // The inventory is opened together with the warehouse; if it is already
                    // visible, it is left as it is.
                    if (_inventoryWindow != null && !_inventoryWindow.IsVisible)
                    {
                        _inventoryWindow.IsVisible = true;
                    }
                }
                DebugConsole.Instance.Log($"Warehouse opened with {ware.ItemCount} items");
            }
            else if (MsgWarehouse.IsDepositAction(ware.Action))
            {
                // A deposit packet with an empty item list changes nothing and logs nothing.
                if (ware.Items.Count > 0)
                {
                    foreach (var warehouseItem in ware.Items)
                        _warehouseWindow?.AddItem(warehouseItem.ToGameItem());
                    DebugConsole.Instance.Log("Item deposited to warehouse");
                }
            }
            else if (MsgWarehouse.IsWithdrawAction(ware.Action))
            {
                // A withdraw is keyed by ItemUID, and a zero UID removes nothing.
                if (ware.ItemUID > 0)
                {
                    _warehouseWindow?.RemoveItem(ware.ItemUID);
                    DebugConsole.Instance.Log($"Item withdrawn from warehouse: {ware.ItemUID}");
                }
            }
        }
        catch (Exception ex)
        {
            DebugConsole.Instance.LogError($"Error parsing Warehouse: {ex.Message}");
            LogFile.Error($"Error parsing Warehouse: {ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>MsgMagicInfo (1060) — spell learn/forget/sync; drives the XP skill window.</summary>
    private void HandleMagicInfo(PacketReader reader)
    {
        try
        {
            var spellInfo = MsgMagicInfo.Parse(reader.Buffer);

            switch (spellInfo.Action)
            {
                case MsgMagicInfo.SpellAction.Learn:
                case MsgMagicInfo.SpellAction.LearnAccepted:
                case MsgMagicInfo.SpellAction.Sync:
                    // This is computed before LearnSpell, because afterwards HasSpell(10309) would
                    // already be true. It is true only when spell 10309 arrives while the skill
                    // manager lacks it.
                    var wasBowSkillAware = spellInfo.SpellId == 10309 && !_skillManager!.HasSpell(10309);
                    // If the learn succeeds and the local player already has chain bolt active,
                    // the selection is updated as if chain bolt had just been switched on. A
                    // failed learn only writes a log line. The XP skill list is refreshed in both
                    // cases.
                    if (_skillManager!.LearnSpell(spellInfo.SpellId, (byte)spellInfo.Level, spellInfo.Experience))
                    {
                        if (wasBowSkillAware && _worldState?.LocalPlayer?.IsChainBoltActive == true)
                            UpdateChainBoltSelection(wasActive: false, isActive: true);
                        DebugConsole.Instance.Log($"Spell learned/synced: ID={spellInfo.SpellId} Level={spellInfo.Level} Exp={spellInfo.Experience}");
                    }
                    else
                    {
                        LogFile.Write($"[SkillManager] Failed to learn spell {spellInfo.SpellId} - not found in MagicType.txt");
                    }
                    RefreshXpSkillList();
                    break;
                case MsgMagicInfo.SpellAction.Forget:
                    // Forget removes the spell. For spell 6003 it also clears the local player's
                    // IsCounterKillActive flag before the XP list is refreshed.
                    _skillManager!.RemoveSpell(spellInfo.SpellId);
                    if (spellInfo.SpellId == 6003 && _worldState.LocalPlayer is not null)
                        _worldState.LocalPlayer.IsCounterKillActive = false;
                    DebugConsole.Instance.Log($"Spell removed: ID={spellInfo.SpellId}");
                    RefreshXpSkillList();
                    break;
                // Actions other than learn, accept, sync and forget are logged and change no
                // state.
                default:
                    DebugConsole.Instance.LogPacket($"MagicInfo: Unknown action {spellInfo.Action} for spell {spellInfo.SpellId}");
                    break;
            }
        }
        catch (Exception ex)
        {
            DebugConsole.Instance.LogError($"Error parsing MagicInfo: {ex.Message}");
            LogFile.Error($"Error parsing MagicInfo: {ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>
    /// MsgSpellAnimation (1030) — server-authoritative spell results.
    /// The client plays the cast, trace and impact effects and applies the per-target
    /// damage or heal that the server already computed.
    /// </summary>
    private void HandleSpellAnimation(PacketReader reader)
    {
        try
        {
            var anim = MsgSpellAnimation.Parse(reader.Buffer);
            LogFile.Write($"[SpellAnimation] Received: Caster={anim.CasterUID} Spell={anim.SpellID} Level={anim.SpellLevel} Pos=({anim.X},{anim.Y}) Targets={anim.TargetCount}");

            // The first target UID is the server-assigned target.
            uint targetUID = anim.Targets.Count > 0 ? anim.Targets[0].UID : 0u;
            // Only the first target is passed to the combat manager, with 0 when the packet has no
            // targets. The Z argument is always 0.
            _combatManager!.HandleSpellAnimation(
                anim.SpellID, anim.CasterUID, targetUID, anim.X, anim.Y, 0, anim.SpellLevel);

            // Spell data is looked up in this order: the exact level, then level 0, then the first
            // entry of any level for the spell. For example, a cast at level 3 with only levels 0
            // to 2 defined uses the level 0 row. The result stays null when the spell is unknown.
            var spellLevelData = MagicTypeLoader.GetSpell(anim.SpellID, (byte)anim.SpellLevel);
            if (spellLevelData == null)
                spellLevelData = MagicTypeLoader.GetSpell(anim.SpellID, 0);
            if (spellLevelData == null)
            {
                var spellLevels = MagicTypeLoader.GetSpellLevels(anim.SpellID);
                if (spellLevels != null && spellLevels.Any())
                    spellLevelData = spellLevels.First();
            }

            // An empty EffectResource is treated like a missing one, so effectResource is either
            // null or a usable name.
            string? effectResource = (spellLevelData != null && !string.IsNullOrEmpty(spellLevelData.EffectResource))
                ? spellLevelData.EffectResource
                : null;
            bool isHealSpell = spellLevelData?.IsHealSpell ?? false;
            bool isSpell1195 = anim.SpellID == 1195;
            bool isPoisonStar = anim.SpellID == 6002 || anim.SpellID == 6004;
            bool isTransformation = IsTransformationResult(anim.SpellID, spellLevelData);
            // The aura group is every transformation result plus spell IDs 1020, 8002 and 8003.
            // Together with poison star and 1195, it stops before damage is applied in the target
            // loop below.
            bool isParasiteAura = isTransformation || anim.SpellID is 1020 or 8002 or 8003;
            // A miss effect exists only for spells 6002 or 6004 whose ground effect equals
            // "poisonmiss", compared ignoring case. That name is then used on missed targets, not
            // as a ground effect.
            string? poisonMissEffect = (isPoisonStar
                    && spellLevelData != null
                    && string.Equals(spellLevelData.GroundEffect, "poisonmiss", StringComparison.OrdinalIgnoreCase))
                ? spellLevelData.GroundEffect
                : null;

            // Every caster-based visual below (ground effect, trace origin, overlays, pose and
            // facing) is skipped when this lookup returns null.
            var casterMonkEffect = _worldState.GetPlayer(anim.CasterUID);
            // The ground effect runs from the caster's tile to the cast tile. It is suppressed
            // when the ground effect name serves as the poison miss effect.
            if (spellLevelData != null
                && !string.IsNullOrEmpty(spellLevelData.GroundEffect)
                && poisonMissEffect == null
                && _effectManager != null
                && casterMonkEffect != null)
            {
                _effectManager.PlayTme(
                    spellLevelData.GroundEffect,
                    casterMonkEffect.X,
                    casterMonkEffect.Y,
                    anim.X,
                    anim.Y);
            }

            // The first set gets every UID handled in the trace block, so the target loop later
            // skips the impact effect for those UIDs. The second set holds UIDs whose hit spark is
            // attached to a queued flight, so the loop does not spawn a second one.
            var missTargetUids = new HashSet<uint>();
            var earlyImpactEffectPlayed = new HashSet<uint>();
            if (spellLevelData != null
                && !string.IsNullOrEmpty(spellLevelData.TraceEffect)
                && _effectManager != null)
            {
                // These lines use the isometric projection, screen x = (x − y) × 32 and screen y =
                // (x + y) × 16. For example, tile (10, 4) maps to (192, 224). Without a caster,
                // the origin is (0, 0).
                float casterScreenX = casterMonkEffect != null ? (casterMonkEffect.VisualX - casterMonkEffect.VisualY) * 32f : 0;
                float casterScreenY = casterMonkEffect != null ? (casterMonkEffect.VisualX + casterMonkEffect.VisualY) * 16f : 0;

                // Targets are grouped by UID, so a target listed several times gets one flight. A
                // group counts as hit when any of its entries is a hit.
                var monkTargetsByUid = anim.Targets
                    .GroupBy(t => t.UID);
                foreach (var tg in monkTargetsByUid)
                {
                    var targetEntity = _worldState.GetEntity(tg.Key);
                    // A hit group uses the spell's impact effect. A miss group uses the poison
                    // miss effect, which is null for most spells, so their misses show no impact.
                    string? monkTargetEffect = tg.Any(t => t.IsHit)
                        ? effectResource
                        : poisonMissEffect;
                    bool trackedTraceHitQueued = false;

                    Action? trackedTraceHitEffect = null;
                    // A flight-impact hit spark is attached only for ordinary damage spells. The
                    // target must also be a monster and have at least one hit entry with non-zero
                    // damage.
                    if (!isHealSpell && !isPoisonStar && !isParasiteAura && !isSpell1195)
                    {
                        if (targetEntity is Player { IsMonster: true } monsterTarget
                            && tg.Any(t => t.IsHit && t.Damage != 0))
                        {
                            trackedTraceHitEffect = () => _combatEffectSystem?.SpawnHitEffect(
                                monsterTarget.VisualX, monsterTarget.VisualY, 0);
                        }
                    }

                    // A flight needs the caster, the target entity and a position from
                    // TryGetEntityPosition; the returned body Z is not used.
                    if (casterMonkEffect != null
                        && targetEntity != null
                        && Effect3DSystem.TryGetEntityPosition(
                            _worldState,
                            tg.Key,
                            out float recipX,
                            out float recipY,
                            out float recipBodyZ))
                    {
                        float recipScreenX = (recipX - recipY) * 32f;
                        float recipScreenY = (recipX + recipY) * 16f;
                        // PlayFlying reports whether the flight was queued. If it was, the impact
                        // effect and the onImpact callback run when it arrives, no sooner than
                        // TargetDelayMs.
                        trackedTraceHitQueued = _effectManager.PlayFlying(
                            spellLevelData.TraceEffect,
                            casterScreenX,
                            casterScreenY,
                            recipScreenX,
                            recipScreenY,
                            monkTargetEffect,
                            tg.Key,
                            targetEntity.X,
                            targetEntity.Y,
                            hitSound: null,
                            onImpact: trackedTraceHitEffect,
                            minimumImpactDelayMs: spellLevelData.TargetDelayMs);
                    }

                    // The early-impact mark is set only when a spark callback rode on a queued
                    // flight. Otherwise the target loop may still spawn the spark itself.
                    if (trackedTraceHitQueued && trackedTraceHitEffect != null)
                        earlyImpactEffectPlayed.Add(tg.Key);

                    // When no flight was queued, the impact effect plays directly on the target
                    // after the same delay.
                    if (!trackedTraceHitQueued && monkTargetEffect != null)
                        _effectManager.PlayTargetEffect(monkTargetEffect, tg.Key, spellLevelData.TargetDelayMs);
                    // The UID is recorded even when no effect played, so the target loop never
                    // plays this spell's impact effect on it.
                    missTargetUids.Add(tg.Key);
                }

                // For a cast with no targets, except poison star, the trace flies to the cast tile
                // with UID 0. If there is no caster, or the flight cannot start, the impact effect
                // plays at that tile instead.
                if (anim.Targets.Count == 0 && !isPoisonStar)
                {
                    float destScreenX = (float)(anim.X - anim.Y) * 32f;
                    float destScreenY = (float)(anim.X + anim.Y) * 16f;
                    if (casterMonkEffect == null
                        || !_effectManager.PlayFlying(
                            spellLevelData.TraceEffect,
                            casterScreenX,
                            casterScreenY,
                            destScreenX,
                            destScreenY,
                            effectResource,
                            0,
                            anim.X,
                            anim.Y,
                            minimumImpactDelayMs: spellLevelData.TargetDelayMs))
                    {
                        if (effectResource != null)
                            _effectManager.PlayTargetEffect(effectResource, anim.X, anim.Y, spellLevelData.TargetDelayMs);
                    }
                }
            }

            if (poisonMissEffect != null && _effectManager != null)
            {
                // Without a trace effect, the miss effect plays on every target that was not hit.
                if (string.IsNullOrEmpty(spellLevelData?.TraceEffect))
                {
                    var poisonMissTargetsByUid = anim.Targets
                        .GroupBy(t => t.UID);
                    foreach (var tg in poisonMissTargetsByUid)
                    {
                        // Only groups with no hit entry get the miss effect; hit targets are
                        // handled in the target loop.
                        if (!tg.Any(t => t.IsHit))
                            _effectManager.Play(poisonMissEffect, tg.Key);
                    }
                }
            }

            // Trigger 3D spell overlays on the caster.
            if (_effectManager != null && casterMonkEffect != null)
            {
                // The caster overlay names are fixed per spell ID; other spells add no overlay.
                switch (anim.SpellID)
                {
                    case 1040:
                        _effectManager.Play("SuperXp-4", casterMonkEffect.UID);
                        break;
                    case 10309:
                        _effectManager.Play("Thunder", casterMonkEffect.UID);
                        break;
                    case 10390:
                        _effectManager.Play("SuperXp-5", casterMonkEffect.UID);
                        break;
                    case 11050:
                        _effectManager.Play("SuperXp-2", casterMonkEffect.UID);
                        break;
                    case 11060:
                        _effectManager.Play("SuperXp-6", casterMonkEffect.UID);
                        break;
                }
            }

            if (casterMonkEffect != null)
            {
                // Start or restart the caster's cast pose.
                if (casterMonkEffect.IsMonster || !casterMonkEffect.IsAttacking)
                {
                    casterMonkEffect.IsAttacking = true;
                    casterMonkEffect.IsCastingSpell = !casterMonkEffect.IsMonster;
                    casterMonkEffect.AttackTimer = 1f;
                    // The animation index cycles 0, 1, 2, so an index of 2 wraps to 0.
                    casterMonkEffect.AttackAnimationIndex = (casterMonkEffect.AttackAnimationIndex + 1) % 3;
                    // Spell 6000 queues one extra swing after the current one.
                    if (anim.SpellID == 6000)
                        casterMonkEffect.QueuedAttackSwings = 1;
                }
            }

            // Turn the caster towards its target, or towards the cast position.
            if (casterMonkEffect != null)
            {
                // The caster faces the target entity when it is found; otherwise it faces the cast
                // tile. A cast tile of (0, 0) is treated as no position and leaves facing
                // unchanged.
                var casterFacingTarget = _worldState.GetEntity(targetUID);
                if (casterFacingTarget != null)
                    LiveCompanionFacing.FaceTarget(casterMonkEffect, casterFacingTarget.X, casterFacingTarget.Y);
                else if (anim.X != 0 || anim.Y != 0)
                    LiveCompanionFacing.FaceTarget(casterMonkEffect, anim.X, anim.Y);
            }
            // The caster's companion is notified on every cast, with the heal flag passed through.
            casterMonkEffect?.NotifyCompanionAttack(attackType: null, isHeal: isHealSpell);

            // These three sets are per packet. They make the companion hurt notice, the monster
            // hit spark and the receiver impact effect happen at most once per UID, even when a
            // target appears in several entries.
            var rhythmRecipientUids = new HashSet<uint>();
            var hitEffectSpawnedUids = new HashSet<uint>();
            var trackedTargetVisualEffectsRunning = new HashSet<uint>();
            foreach (var target in anim.Targets)
            {
                // Spell 8001 is handled wholly by PlayScatterArrow per target. None of the later
                // effect, damage or heal steps run for it here.
                if (anim.SpellID == 8001)
                {
                    PlayScatterArrow(anim.CasterUID, target);
                    continue;
                }

                // The receiver impact plays on a hit for heals, spell 1195 and transformations.
                // For other spells it plays only when damage is zero and the ID is 1050, 1075 or
                // 1100.
                bool missTargetPopulated = isHealSpell || isSpell1195 || isTransformation;
                bool missImpactAnimatesReceiver = missTargetPopulated;
                if (!missTargetPopulated)
                    missImpactAnimatesReceiver = target.Damage == 0 && anim.SpellID is 1050 or 1075 or 1100;
                // The effect is skipped when the trace block already handled the UID. The Add call
                // keeps a UID listed twice from playing it a second time.
                if (missImpactAnimatesReceiver
                    && target.IsHit && effectResource != null && _effectManager != null
                    && !missTargetUids.Contains(target.UID) && trackedTargetVisualEffectsRunning.Add(target.UID))
                {
                    _effectManager.PlayTargetEffect(effectResource, target.UID, spellLevelData?.TargetDelayMs ?? 0);
                }

                // These spell groups end with visuals; their targets receive no heal, damage, hit
                // state or HP change here.
                if (isPoisonStar || isParasiteAura || isSpell1195)
                    continue;

                // For heal spells, Damage carries the heal amount, and HP is capped at the
                // maximum. For example, 80/100 healed by 30 becomes 100.
                if (isHealSpell && target.Damage > 0 && target.IsHit)
                {
                    var healTargetEntity = _worldState.GetPlayer(target.UID);
                    if (healTargetEntity != null)
                    {
                        _damageDisplay!.AddDamage(
                            healTargetEntity.VisualX,
                            healTargetEntity.VisualY,
                            (int)target.Damage,
                            DamageType.Heal);
                        healTargetEntity.HitPoints = Math.Min(
                            healTargetEntity.HitPoints + target.Damage,
                            healTargetEntity.MaxHitPoints);
                    }
                }
                else if (target.Damage > 0 && target.IsHit)
                {
                    // The damage path first reports the hit through OnDamageReceived. The impact
                    // effect then plays only if the trace block did not cover this UID.
                    OnDamageReceived(anim.CasterUID, target.UID, target.Damage, MsgAttack.AttackEffect.Normal);

                    if (effectResource != null && _effectManager != null
                        && !missTargetUids.Contains(target.UID))
                    {
                        _effectManager.PlayTargetEffect(effectResource, target.UID, spellLevelData?.TargetDelayMs ?? 0);
                    }

                    if (_effectManager != null)
                    {
                        // Some spells add a second named effect on each damaged target; others add
                        // none.
                        switch (anim.SpellID)
                        {
                            case 10309:
                                _effectManager.Play("thunder1", target.UID);
                                break;
                            case 11050:
                                _effectManager.Play("bomb", target.UID);
                                break;
                            case 11060:
                                _effectManager.Play("bomb1", target.UID);
                                break;
                        }
                    }

                    var recipient = _worldState.GetPlayer(target.UID);
                    if (recipient != null)
                    {
                        // The target is marked as hit with a 0.3-second timer, restarted on every
                        // damaging entry.
                        recipient.IsBeingHit = true;
                        recipient.HitTimer = 0.3f;
                        // The companion hurt notice runs only for the first damaging entry per UID
                        // in this packet.
                        if (rhythmRecipientUids.Add(target.UID))
                        {
                            recipient.NotifyCompanionHurt(
                                target.Damage,
                                target.IsHit,
                                isHealSpell,
                                null);
                        }

                        if (recipient.IsMonster)
                        {
                            // A monster gets a hit spark here only if no flight callback will
                            // spawn one and none was spawned earlier in this packet.
                            if (!earlyImpactEffectPlayed.Contains(target.UID) && hitEffectSpawnedUids.Add(target.UID))
                            {
                                _combatEffectSystem?.SpawnHitEffect(recipient.VisualX, recipient.VisualY, 0);
                            }
                            // The monster hit sound is chosen by mesh and needs a positive mesh.
                            // Non-monster targets only get a hit sound when damage is above 1.
                            if (recipient.Mesh > 0)
                                SoundManager.Instance.PlayMonsterHit(recipient.Mesh);
                        }
                        else if (target.Damage > 1)
                        {
                            SoundManager.Instance.PlayHit(recipient);
                        }

                        // HP is clamped at zero instead of going below it. For example, 50 HP
                        // taking 70 damage ends at 0.
                        if (recipient.HitPoints >= target.Damage)
                            recipient.HitPoints -= target.Damage;
                        else
                            recipient.HitPoints = 0;

                        LogFile.Write($"[SpellAnimation] Target {recipient.Name} (UID={target.UID}) took {target.Damage} spell damage, HP now {recipient.HitPoints}/{recipient.MaxHitPoints}");
                    }

                    // If _pendingBowDeaths yields a callback for this target, recipient and
                    // caster, the callback runs after HP has been applied. The recipient may be
                    // null here.
                    if (_pendingBowDeaths.Remove(target.UID, recipient, anim.CasterUID, out var pendingDeath))
                        pendingDeath();
                }
            }
        }
        catch (Exception ex)
        {
            DebugConsole.Instance.LogError($"Error parsing SpellAnimation: {ex.Message}");
            LogFile.Error($"Error parsing SpellAnimation: {ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>
    /// Play the scatter-arrow form for one server target: a client flight from the
    /// caster to the target's actual position, with the arrow mesh/texture from the
    /// bow's left slot, followed by the impact.
    /// </summary>
    private void PlayScatterArrow(uint casterUID, MsgSpellAnimation.SpellTarget target)
    {
        var player = _worldState!.GetPlayer(casterUID);
        var recipient = _worldState.GetEntity(target.UID);
        // The recipient's life revision is captured before the flight and passed to the impact
        // handler; it is null when the recipient is not a Player.
        int? recipientLife = (recipient as Player)?.CombatLifeRevision;
        var targetUID = target.UID;
        uint damage = target.Damage;
        // Any pending bow death for this target and caster is removed here. Its callback is
        // discarded, not run.
        _pendingBowDeaths.Remove(targetUID, recipient, casterUID, out _);
        if (player != null && recipient != null && _effectManager != null)
        {
            LoadedModel? arrowModel = null;
            Texture2D? arrowTexture = null;
            if (_characterModelManager != null)
            {
                // The arrow model comes from the left weapon when that ID divided by 1000 is 1050,
                // otherwise from 1050000. For example, 1050123 / 1000 = 1050 keeps 1050123, and 0
                // falls back to 1050000.
                int bowType = player.LeftWeapon / 1000 == 1050 ? (int)player.LeftWeapon : 1050000;
                (arrowModel, arrowTexture) = _characterModelManager.ResourceManager.LoadEquipment(
                    bowType,
                    isWeapon: true);
            }

            // When the flight cannot start, the impact runs at once below.
            if (_effectManager.PlayFlyingArrow(
                    player.RightWeapon,
                    player.X,
                    player.Y,
                    recipient.X,
                    recipient.Y,
                    targetUID,
                    () => OnScatterImpact(targetUID, recipient, recipientLife, casterUID),
                    arrowModel,
                    arrowTexture,
                    player))
                return;
        }

        // This line is reached when the caster, recipient or effect manager is missing or the
        // flight did not start. The impact then runs at once, with the same arguments the flight
        // callback would use.
        OnScatterImpact(targetUID, recipient, recipientLife, casterUID);
    }

    /// <summary>
    /// Handle MsgString packet - generic string data used for various purposes.
    /// </summary>
    /// <remarks>
    /// StringType.OnJump (9): Play effect at XY position.
    /// StringType.EffectToOwner (10): Play effect on an entity.
    /// StringType.Music (20): Play a sound file.
    /// </remarks>
    private void HandleString(PacketReader reader)
    {
        try
        {
            var stringData = MsgString.Parse(reader.Buffer);
            switch (stringData.Type)
            {
                // The effect name comes from GetEffectName and is played on the entity with the
                // packet's UID. An empty name does nothing.
                case MsgString.StringType.EffectToOwner:
                    // Play effect on the entity
                    var effectName = stringData.GetEffectName();
                    if (!string.IsNullOrEmpty(effectName))
                    {
                        LogFile.Write($"[Effect] Effect received: {effectName} for UID={stringData.UID}");
                        _effectManager?.Play(effectName, stringData.UID);
                    }
                    break;
                case MsgString.StringType.OnJump:
                    // Play effect at XY position
                    var effectAtPos = stringData.Strings.Length > 0 ? stringData.Strings[0] : null;
                    // The first string is taken as an effect played at the packet's X and Y. A
                    // packet with no strings or an empty first string does nothing.
                    if (!string.IsNullOrEmpty(effectAtPos))
                    {
                        LogFile.Write($"[LocationEffect] Effect: {effectAtPos} at ({stringData.X}, {stringData.Y})");
                        _effectManager?.Play(effectAtPos, stringData.X, stringData.Y);
                    }
                    break;
                case MsgString.StringType.Music:
                    // Play the sound file named in the packet
                    var soundPath = stringData.GetSoundPath();
                    if (!string.IsNullOrEmpty(soundPath))
                    {
                        LogFile.Write($"[Sound] Playing sound: {soundPath}");
                        // The sound path is played at full volume, with the last two arguments
                        // passed as 0.
                        SoundManager.Instance.PlaySound(soundPath, 1.0f, 0f, 0f);
                    }
                    break;
                // Any other string type is only logged.
                default:
                    LogFile.Write($"[MsgString] Unhandled type: {stringData.Type}");
                    break;
            }
        }
        catch (Exception ex)
        {
            DebugConsole.Instance.LogError($"Error parsing MsgString: {ex.Message}");
            LogFile.Error($"Error parsing MsgString: {ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>
    /// Handle MsgServerInfo packet - server time information.
    /// </summary>
    /// <remarks>
    /// The server time is logged for diagnostics.
    /// </remarks>
    private void HandleServerInfo(PacketReader reader)
    {
        try
        {
            var packet = reader.Buffer;
            // Packets shorter than 36 bytes are rejected with a log line before any field is read.
            if (packet.Length < 36)
            {
                LogFile.Write($"[ServerInfo] Packet too short: {packet.Length} bytes");
                return;
            }

            // Server info packet structure:
            // offset 24: hour (uint)
            // offset 28: minute (uint)
            int hour = (int)BitConverter.ToUInt32(packet, 24);
            // Hour and minute are read as 32-bit values with BitConverter, so in the machine's
            // byte order. They are only logged and change no state.
            int minute = (int)BitConverter.ToUInt32(packet, 28);
            LogFile.Write($"[ServerInfo] Server time: {hour:D2}:{minute:D2}");
        }
        catch (Exception ex)
        {
            DebugConsole.Instance.LogError($"Error parsing ServerInfo: {ex.Message}");
            LogFile.Error($"Error parsing ServerInfo: {ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>
    /// Handle SetMapColor packet - map tint color.
    /// </summary>
    private void HandleSetMapColor(uint colorValue)
    {
        // The tint is logged even when there is no weather system to apply it to.
        LogFile.Write($"[SetMapColor] Received tint color: 0x{colorValue:X6}");
        
        if (_weatherSystem == null) return;
        
        // Decode the color to determine time of day
        WeatherType newWeather;
        
        // Four exact colours map directly to a weather. Any other value goes through the
        // brightness rule below.
        switch (colorValue)
        {
            case 0xFFF0E0: // 16773344 - Sunrise
                newWeather = WeatherType.Sunrise;
                break;
            case 0xFFFFFF: // 16777215 - Bright day
                newWeather = WeatherType.None;
                break;
            case 0xEEDACB: // 15653579 - Sunset
                newWeather = WeatherType.Sunset;
                break;
            case 0xB5B5B5: // 11908533 - Night
                newWeather = WeatherType.Night;
                break;
            default:
                // For unknown colors, analyze brightness
                int brightRed = (int)(colorValue >> 16) & 0xFF;
                int brightGreen = (int)(colorValue >> 8) & 0xFF;
                int brightBlue = (int)colorValue & 0xFF;
                // Brightness is the integer mean of the three channels. For example, 0xE0E8F0
                // gives (224 + 232 + 240) / 3 = 232, which falls in the 220 band, and red ≤ blue
                // selects TimeTintSunrise. A mean of 250 or more means no tint, 180 to 219 Sunset,
                // and below 180 Night.
                int brightness = (brightRed + brightGreen + brightBlue) / 3;
                
                if (brightness >= 250)
                    newWeather = WeatherType.None;
                else if (brightness >= 220)
                    newWeather = brightRed <= brightBlue
                        ? WeatherType.TimeTintSunrise
                        : WeatherType.TimeTintDay;
                else if (brightness >= 180)
                    newWeather = WeatherType.Sunset;
                else
                    newWeather = WeatherType.Night;
                
                LogFile.Write($"[SetMapColor] Unknown color 0x{colorValue:X6}, brightness={brightness}, mapped to {newWeather}");
                break;
        }
        
        // Only a time-of-day weather may be replaced by the tint
        var currentWeather = _weatherSystem.CurrentWeather;
        // The TimeTint values count as time-of-day here, so later tints still replace them.
        bool isTimeOfDayWeather = currentWeather is WeatherType.None
            or WeatherType.Sunrise
            or WeatherType.Sunset
            or WeatherType.Night
            or WeatherType.TimeTintSunrise
            or WeatherType.TimeTintDay;
        
        // Only update weather if:
        // 1. Current weather is None or a time-of-day type
        // 2. The new weather is actually different
        if (isTimeOfDayWeather && currentWeather != newWeather)
        {
            // The weather is changed only when the current weather is a time-of-day type and
            // differs from the new one. Any other weather is left in place.
            _weatherSystem.SetWeather(newWeather);
            LogFile.Write($"[SetMapColor] Weather changed from {currentWeather} to {newWeather}");
            
            // Also update composed cover system if time of day changed
            if (_composedCoverSystem != null)
            {
                // The cover system gets Night, Sunset or Sunrise directly. None and both TimeTint
                // values map to Day.
                var newTimeState = newWeather switch
                {
                    WeatherType.Night => TimeOfDay.Night,
                    WeatherType.Sunset => TimeOfDay.Sunset,
                    WeatherType.Sunrise => TimeOfDay.Sunrise,
                    _ => TimeOfDay.Day
                };
                _composedCoverSystem.SetTimeOfDay(newTimeState);
            }
        }
        else if (!isTimeOfDayWeather)
        {
            // An equal time-of-day weather needs no log; only a kept non-time-of-day weather is
            // reported.
            LogFile.Write($"[SetMapColor] Skipping weather change - manual weather {currentWeather} is active");
        }
    }
    

    #endregion

    /// <summary>
    /// Gets the item name from the item ID by looking it up in the item types.
    /// </summary>
    /// <param name="itemId">The item ID to look up.</param>
    /// <returns>Item name or display string.</returns>
    private string GetItemName(uint itemId)
    {
        // Special items
        if (itemId == 0 || (itemId >= 1090000 && itemId <= 1090020))
            return "Gold";
        
        // CPs 
        if (itemId >= 720653 && itemId <= 720681)
            return "CPs";
        
        // Lookup item type
        var itemType = ItemTypeLoader.GetItemType(itemId);
        // The range checks run before this lookup, so IDs inside them never reach it; for example,
        // 1090005 yields "Gold". An ID with no item type returns "Item " followed by the number.
        if (itemType != null)
            return itemType.DisplayName;
        
        // Fallback
        return $"Item {itemId}";
    }

    /// <summary>
    /// Handle player spawned event from world state.
    /// </summary>
    private void OnPlayerSpawned(Player player)
    {
        // The spawn callback only starts the appearance setup for the UID and logs the name.
        ModernAppearanceSpawn(player.UID);
        DebugConsole.Instance.Log($"Player spawned: {player.Name}");
    }

    /// <summary>
    /// Handle player despawned event from world state.
    /// </summary>
    private void OnPlayerDespawned(uint uid)
    {
        // Despawn tears down the appearance, the companion model entry and the live instance for
        // the UID, in that order.
        ModernAppearanceRemove(uid);
        DebugConsole.Instance.Log($"Player despawned: UID={uid}");
        
        // Remove from companion model rendering system
        _companionSystem?.OnCompanionRemoved(uid);

        RemoveLiveQualarexInstance(uid);
    }

    /// <summary>
    /// Handle player moved event from world state.
    /// </summary>
    private void OnPlayerMoved(Player player, uint direction)
    {
    }

    /// <summary>
    /// Handle disconnection from server.
    /// </summary>
    /// <remarks>
    /// Called from the socket read thread — only sets a flag that the game thread acts on.
    /// </remarks>
    private void OnDisconnected()
    {
        LogFile.Error("*** SOCKET DISCONNECTED *** - Connection to server was closed");
        DebugConsole.Instance.LogError("*** SOCKET DISCONNECTED *** - Connection to server was closed");
        // Only the flag is set here, and the game thread acts on it later. The log calls above run
        // on the socket thread.
        _disconnectDetected = true;
    }
}
