/*
 * Handles NPC- and player-related server packets for the world scene. NPC mesh lists and SobNpc
 * spawns queue asset discovery and portrait preloads, and mesh IDs are buffered while the model
 * managers do not exist yet. Dialog packets are routed to the dialog system, the appearance
 * editor, the material banker window or message boxes. Update packets write stats, mesh and status
 * flags onto players. The handlers share scene state such as the current NPC UID and mesh, the
 * early mesh queue with its preload flags, and the spell saved before Chain Bolt. Status flag
 * updates compare values captured before ApplyStatusSnapshot against the new ones, then drive
 * TriggerStatusEffects and UpdateChainBoltSelection.
 */
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using CharacterClass = RenraDex.Core.Models.Entities.CharacterClass;
using RenraDex.Core.Models.Skills;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Audio;
using RenraDex.Game.AI;
using RenraDex.Game.Combat;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.Effects;
using RenraDex.Game.UI;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RenraDex.Game.Scenes
{
    public partial class WorldScene : Scene
    {
        /// <summary>
        /// Parses the mesh ID list and either queues it, when the character model manager is null,
        /// or hands it straight to FlushNpcMeshPreload. An empty list returns at once and leaves
        /// the preload flags untouched.
        /// </summary>
        private void HandleNpcMeshList(PacketReader reader)
        {
            try
            {
                var meshPacket = MsgNpcMeshList.Parse(reader.Buffer);
                if (meshPacket.MeshIds.Count == 0) return;

                // If managers aren't available yet (login scene), store list for later flush
                if (_characterModelManager == null)
                {
                    // This replaces any list queued earlier instead of merging with it, so a
                    // second early packet discards the first list's IDs. The timeout counter
                    // restarts from zero.
                    _earlyNpcMeshList = new List<ushort>(meshPacket.MeshIds);
                    _npcPreloadRequested = true;  // prevent spawn handler from trying discovery
                    _npcPreloadTimeout = 0;
                    LogFile.Write($"[WorldScene] NPC mesh list queued (early arrival, {meshPacket.MeshIds.Count} meshes) — waiting for managers");
                    return;
                }

                var meshList = meshPacket.MeshIds;
                // Only the model manager was checked above; FlushNpcMeshPreload also checks the
                // simulated NPC system and may still defer the list.
                FlushNpcMeshPreload(meshList);
            }
            catch (Exception ex)
            {
                DebugConsole.Instance.LogError($"Error parsing NpcMeshList: {ex.Message}");
            }
        }

        /// <summary>
        /// Once both the character model manager and the simulated NPC system exist, this queues
        /// asset discovery and static portrait preloads for each mesh ID. Otherwise it merges the
        /// IDs into the early queue for a later flush. Example: a queue of {101, 102} plus incoming
        /// {102, 103} becomes {101, 102, 103}.
        /// </summary>
        private void FlushNpcMeshPreload(List<ushort> meshIds)
        {
            if (_characterModelManager == null || _simulatedNpcSystem == null)
            {
                // Still not ready — buffer for a later flush
                if (_earlyNpcMeshList == null)
                    _earlyNpcMeshList = new List<ushort>();
                // Duplicates are skipped here, unlike the early-arrival path in HandleNpcMeshList,
                // which replaces the whole queue.
                foreach (var meshId in meshIds)
                    if (!_earlyNpcMeshList.Contains(meshId))
                        _earlyNpcMeshList.Add(meshId);
                LogFile.Write($"[WorldScene] FlushNpcMeshPreload deferred — managers not ready (queued {meshIds.Count} mesh IDs for stage 1 flush, total queue={_earlyNpcMeshList.Count})");
                return;
            }

            // The ushort ID is widened to int for the companion policy and the discovery queue.
            // Only discovery skips modern companion meshes; the portrait loop below still preloads
            // every ID, and it loads nothing when the dialog system is null.
            foreach (ushort npcMeshId in meshIds)
            {
                int npcMesh = npcMeshId;

                // Modern 3D portrait companions use portrait manager only, never gameplay pet animation.
                if (Companion3DPolicy.IsModernCompanionMesh(npcMesh))
                    continue;

                QueueNpcAssetDiscovery(npcMesh);
            }

            // Pre-load portraits for all received mesh IDs (cached, won't reload)
            foreach (ushort npcMeshId in meshIds)
                _dialogSystem?.PreloadPortraitStatic(npcMeshId);

            // Setting the requested flag and zeroing the timeout matches the early-arrival path,
            // so both routes leave the same flag state once a list has arrived.
            _npcPreloadRequested = true;
            _npcPreloadTimeout = 0;  // reset timeout counter
            LogFile.Write($"[WorldScene] NPC mesh preload: discovery queued for {meshIds.Count} mesh IDs");
        }

        // SobNpc spawn — vendors get a booth cover; other NPCs queue asset discovery
        // for their mesh so it is extracted without blocking gameplay.
        private void HandleSobNpcSpawn(PacketReader reader)
        {
            try
            {
                var spawn = MsgSobNpcInfo.Parse(reader.Buffer);
                // The world state records the entity from the parsed packet, and the returned
                // object supplies every field used below.
                var sobNpc = _worldState.SpawnSobNpc(spawn);
                bool isVendor = sobNpc.IsVendor;
                DebugConsole.Instance.LogPacket(
                    $"SobNpc spawned: {sobNpc.Name} (UID={sobNpc.UID}) at ({sobNpc.X}, {sobNpc.Y}) " +
                    $"Mesh={sobNpc.Mesh} HP={sobNpc.HitPoints}/{sobNpc.MaxHitPoints}");

                // A vendor gets a booth cover only when the cover system exists. With no cover
                // system, a vendor falls through to the mesh branch and is handled like any other
                // NPC.
                if (isVendor && _composedCoverSystem != null)
                {
                    // Spawn booth cover for vendor SobNpc using UID as correlation handle
                    int coverId = _composedCoverSystem.SpawnCover("playerBooth", sobNpc.X, sobNpc.Y);
                    // A negative cover ID is not stored, so no booth mapping exists for that UID,
                    // but the log line below still reports the returned value.
                    if (coverId >= 0)
                    {
                        // The map is keyed by UID, so a repeat spawn for the same vendor
                        // overwrites the stored cover ID.
                        _vendorBoothCoverIds[sobNpc.UID] = coverId;
                    }
                    LogFile.Write($"[Vendor] Spawned booth cover for UID={sobNpc.UID} at ({sobNpc.X},{sobNpc.Y}) coverId={coverId}");
                }
                else if (sobNpc.Mesh > 0)
                {
                    // Mesh 0 skips both discovery and the portrait preload. The spawn direction is
                    // passed along with the mesh.
                    QueueNpcAssetDiscovery(sobNpc.Mesh, (int)sobNpc.Direction);
                    // Preload portrait when NPC spawns
                    _dialogSystem.PreloadPortrait(sobNpc.Mesh);
                }
            }
            catch (Exception ex)
            {
                DebugConsole.Instance.LogError($"Error parsing SobNpcInfo: {ex.Message}");
            }
        }

        /// <summary>
        /// Routes one dialog packet. Salon-marked text goes to the appearance editor, and material
        /// banker markers drive the banker window's batched list. Every other action builds or
        /// shows the standard NPC dialog, which is filled by several packets (text, options,
        /// avatar) and displayed when Finish arrives.
        /// </summary>
        private void HandleNpcDialog(PacketReader reader)
        {
            try
            {
                var dialog = MsgNpcDialog.Parse(reader.Buffer);

                // $SALON$ prefix intercept
                // NPC sends avatar customization dialog with $SALON$ marker.
                // Route to AppearanceEditorWindow instead of standard dialog UI.
                if (dialog.Text.StartsWith("$SALON$", StringComparison.Ordinal))
                {
                    // The salon check runs before the action switch, so a packet of any action
                    // type is intercepted when its text carries the marker. The text 'open' opens
                    // the editor for the current NPC; any other text goes to the editor as a
                    // reply, for example '$SALON$ok' passes 'ok'.
                    var salonPayload = dialog.Text.Substring("$SALON$".Length);
                    if (salonPayload == "open")
                    {
                        TryOpenAppearanceEditor(_currentNpcUID, _currentNpcMesh);
                    }
                    else
                    {
                        _appearanceEditor?.ReceiveReply(salonPayload);
                    }
                    // Returning here also skips the packet log at the end of the method.
                    return;
                }

                switch (dialog.Action)
                {
                    // Text packets are tested against the three banker markers first; only text
                    // matching none of them reaches the standard dialog.
                    case DialogAction.Text:
                        // Material Banker update: batched list rebuild
                        if (dialog.Text.StartsWith("$MATBANK_BEGIN$"))
                        {
                            // The window's item update and the scene's batch tracking both start
                            // before any item arrives.
                            _materialBankerWindow?.BeginItemUpdate();
                            BeginMaterialBankBatch();

                            // Open the banker window if it isn't already up,
                            // UNLESS this is a background/silent fetch (the
                            // "Find" search covers every material this item
                            // needs). Silent fetches still run the normal
                            // BeginItemUpdate/Add/EndItemUpdate flow so the
                            // window's internal list stays current — just not
                            // drawn, so the player never sees the extra
                            // fetches happening behind the Find window.
                            if (_materialBankerWindow != null
                                && !_materialBankerWindow.IsVisible
                                && !SilentMaterialBankFetchActive)
                            {
                                // Get NPC name for the window
                                var npcName = "Material Banker";
                                // UID 0 means there is no current NPC, so the default title is
                                // kept; an NPC with an empty name also keeps it.
                                if (_currentNpcUID != 0)
                                {
                                    var npc = _worldState.GetNpc(_currentNpcUID);
                                    if (npc != null && !string.IsNullOrEmpty(npc.Name))
                                        npcName = npc.Name;
                                }

                                // Show the window with NPC info
                                _materialBankerWindow.Show(_currentNpcUID, _currentNpcMesh, npcName);

                                // Position it
                                var viewport = Game.GraphicsDevice.Viewport;
                                // Places the window 20 pixels from the left and centres a
                                // 520-pixel-tall box vertically. With a 1080-pixel viewport, (1080
                                // - 520) / 2 = 280 in integer math; a viewport shorter than 520
                                // gives a negative Y.
                                _materialBankerWindow.Position = new Vector2(20, (viewport.Height - 520) / 2);

                                // Flavor fires only on this first-open path, never on silent
                                // fetches or when the window is already visible.
                                TriggerShopFlavor(
                                    _currentNpcUID,
                                    _currentNpcMesh,
                                    npcName,
                                    ShopFlavorService.ShopArchetype.MaterialBanker);
                            }

                            // Breaking here means BEGIN text never reaches the standard dialog,
                            // even when the banker window is null.
                            break;
                        }

                        if (dialog.Text.StartsWith("$MATBANK_ITEM$"))
                        {
                            // Everything after the marker goes to the window to parse; with no
                            // window the item is dropped.
                            var payload = dialog.Text.Substring("$MATBANK_ITEM$".Length);
                            _materialBankerWindow?.AddItemFromPacket(payload);
                            break;
                        }

                        // END must match exactly, while BEGIN and ITEM only need the prefix, so
                        // END followed by extra characters falls through to the normal dialog.
                        if (dialog.Text == "$MATBANK_END$")
                        {
                            _materialBankerWindow?.EndItemUpdate();
                            // Clearing the silent fetch here means the next BEGIN can open the
                            // window visibly again.
                            ClearSilentMaterialBankFetch();
                            LogFile.Write($"[NpcDialog] Material Banker update complete");
                            break;
                        }

                        // A text packet that arrives while the dialog is open starts a fresh page
                        // instead of appending to the previous one.
                        if (_dialogSystem.IsVisible)
                        {
                            _dialogSystem.ResetForNewDialogPage();
                            LogFile.Write($"[NpcDialog] Reset dialog content for new page (dialog was already visible)");
                        }
                        _dialogSystem.AddText(dialog.Text);
                        break;
                    case DialogAction.Option:
                        // Don't add options for Material Banker - it handles dialogs via MATBANK packets
                        if (_materialBankerWindow == null || !_materialBankerWindow.IsVisible)
                        {
                            // Options are dropped while the banker window is visible, so option
                            // packets cannot build a dialog behind it.
                            _dialogSystem.AddOption(dialog.OptionID, dialog.Text);
                        }
                        break;
                    case DialogAction.Input:
                        _dialogSystem.ShowInput(dialog.InputMaxLength, dialog.OptionID);
                        break;
                    case DialogAction.Avatar:
                        // Set the avatar mesh for the current dialog
                        _dialogSystem.SetAvatar(_currentNpcMesh);
                        break;
                    case DialogAction.Voice:
                        _dialogSystem.PlayVoice(dialog.Text);
                        break;
                    case DialogAction.MessageBox:
                        // Null or empty text shows no box, but the cooking check below still runs,
                        // so a bare MessageBox can still end a locked cooking animation.
                        if (_messageBoxUI != null && !string.IsNullOrEmpty(dialog.Text))
                        {
                            _messageBoxUI.Show(dialog.Text);
                            LogFile.Write($"[NpcDialog] Showing MessageBox: {dialog.Text}");
                        }

                        // Check if this is a cooking response (locked state awaiting server response)
                        if (_cookingWindow != null && _cookingWindow.IsCookingLocked)
                        {
                            // Any MessageBox that arrives while cooking is locked counts as the
                            // cooking result; its content is not checked.
                            _cookingWindow.OnCookingResponseReceived();
                            LogFile.Write("[NpcDialog] Cooking response received, ending animation");
                        }
                        break;
                    case DialogAction.Finish:
                        // The batch check comes first, so a banker batch's trailing Finish never
                        // reaches the visible-window check or the show path.
                        if (ConsumeMaterialBankBatchFinish())
                        {
                            // Trailing packet of a completed Material Banker
                            // batch — not a real Finish. Suppress it wholesale
                            // so it can neither toast "Required Materials"
                            // placeholder content nor tear down the banker
                            // window.
                            LogFile.Write("[NpcDialog] Suppressed Finish — trailing packet of a Material Banker batch");
                            break;
                        }
                        // Don't show dialog if Material Banker window is active
                        if (_materialBankerWindow != null && _materialBankerWindow.IsVisible)
                        {
                            LogFile.Write("[NpcDialog] Suppressed Finish dialog — Material Banker window is active");
                        }
                        else
                        {
                            // Set NPC name before showing dialog
                            SetDialogNpcName(_currentNpcUID);
                            // If the server never sent an Avatar action, use the
                            // mesh we cached when the dialog originally opened.
                            if (_currentNpcMesh > 0 && _dialogSystem.AvatarMesh == 0)
                            {
                                // AvatarMesh 0 means no Avatar action set one for this dialog; if
                                // the stored mesh is also 0, the avatar stays unset.
                                _dialogSystem.SetAvatar(_currentNpcMesh);
                                LogFile.Write($"[NpcDialog] Auto-set avatar from stored mesh {_currentNpcMesh} (server sent no Avatar action)");
                            }
                            // The dialog is shown only here and in the default case; the text,
                            // option and avatar packets before Finish only fill it.
                            _dialogSystem.Show(_currentNpcUID);
                        }
                        break;
                    default:
                        DebugConsole.Instance.Log($"Unknown dialog action: {(byte)dialog.Action}");
                        // Unknown actions are shown to the player as '[Unknown Action N] text'
                        // with their numeric code, and the dialog opens immediately instead of
                        // waiting for Finish.
                        _dialogSystem.AddText($"[Unknown Action {(byte)dialog.Action}] {dialog.Text}");
                        SetDialogNpcName(_currentNpcUID);
                        _dialogSystem.Show(_currentNpcUID);
                        break;
                }

                // This log runs after the switch for every action except salon text, which
                // returned early.
                DebugConsole.Instance.LogPacket($"NpcDialog: Action={dialog.Action} Data={dialog.Data}");
            }
            catch (Exception ex)
            {
                // The console gets only the message, while the log file also records the stack
                // trace.
                DebugConsole.Instance.LogError($"Error parsing NpcDialog: {ex.Message}");
                LogFile.Error($"Error parsing NpcDialog: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Set the NPC name in the dialog window by looking up the NPC entity
        /// </summary>
        private void SetDialogNpcName(uint npcUID)
        {
            // UID 0 is treated as no NPC and leaves the dialog's current name unchanged.
            if (npcUID == 0) return;

            // Search in Npcs list first (standard NPCs)
            var npc = _worldState.Npcs.FirstOrDefault(n => n.UID == npcUID);
            // Standard NPCs are searched before SobNpcs, so a UID present in both lists takes the
            // standard NPC's name. Both lookups are linear scans.
            if (npc != null)
            {
                var name = !string.IsNullOrEmpty(npc.Name) ? npc.Name : "NPC";
                _dialogSystem.SetNpcName(name);
                LogFile.Write($"[NpcDialog] Set NPC name to: {name} (UID={npcUID}, Mesh={npc.Mesh})");
                return;
            }

            // Also check SobNpcs list
            var sobNpc = _worldState.SobNpcs.FirstOrDefault(s => s.UID == npcUID);
            if (sobNpc != null)
            {
                var name = !string.IsNullOrEmpty(sobNpc.Name) ? sobNpc.Name : "NPC";
                _dialogSystem.SetNpcName(name);
                LogFile.Write($"[NpcDialog] Set SobNPC name to: {name} (UID={npcUID}, Mesh={sobNpc.Mesh})");
                return;
            }

            // When neither list holds the UID, the dialog keeps whatever name it already had.
            LogFile.Write($"[NpcDialog] Could not find NPC with UID={npcUID} to set name");
        }

        /// <summary>
        /// Applies each attribute in an update packet to the local player or to a player GetPlayer
        /// resolves, in packet order. Class, reborn, HP, level, mesh, hair, stamina and status are
        /// written for any player. Money, mana, experience and combat stats are written only for
        /// the local player, though most of those cases still log for others.
        /// </summary>
        private void HandleUpdate(PacketReader reader)
        {
            try
            {
                var update = MsgUpdate.Parse(reader.Buffer);

                // Find the entity to update - check LocalPlayer first, then RemotePlayers
                var isLocalPlayer = update.UID == _worldState.LocalPlayer?.UID;
                var target = isLocalPlayer
                    ? (Player?)_worldState.LocalPlayer
                    : _worldState.GetPlayer(update.UID);

                // If neither the local player nor GetPlayer matches the UID, the whole packet is
                // dropped.
                if (target == null)
                {
                    LogFile.Write($"[Update] Received update for unknown UID={update.UID}");
                    return; // Can't update what we don't have
                }

                // A later entry of the same type overwrites an earlier one. An exception mid-loop
                // leaves the earlier entries already applied.
                foreach (var attr in update.Updates)
                {
                    switch (attr.Type)
                    {
                        case MsgUpdate.DataType.Profession:
                            // The value is narrowed to a byte before the enum cast, so only its
                            // low 8 bits select the class.
                            target.Class = (CharacterClass)(byte)attr.Value;
                            break;
                        case MsgUpdate.DataType.Reborn:
                            target.Reborn = (byte)attr.Value;
                            break;
                        case MsgUpdate.DataType.FirstReborn:
                            target.FirstClass = (byte)attr.Value;
                            break;
                        case MsgUpdate.DataType.SecondReborn:
                            target.SecondClass = (byte)attr.Value;
                            break;
                        case MsgUpdate.DataType.Hitpoints:
                            target.HitPoints = (uint)attr.Value;
                            LogFile.Write($"[Update] UID={update.UID} HP updated to {attr.Value}");
                            break;
                        case MsgUpdate.DataType.MaxHitpoints:
                            target.MaxHitPoints = (uint)attr.Value;
                            LogFile.Write($"[Update] UID={update.UID} MaxHP updated to {attr.Value}");
                            break;
                        case MsgUpdate.DataType.Mana:
                            // Mana is cut to 16 bits before widening, so 70000 becomes 4464, while
                            // MaxMana keeps 32 bits.
                            if (isLocalPlayer) target.Mana = (uint)(ushort)attr.Value;
                            LogFile.Write($"[Update] UID={update.UID} Mana updated to {attr.Value}");
                            break;
                        case MsgUpdate.DataType.MaxMana:
                            if (isLocalPlayer) target.MaxMana = (uint)attr.Value;
                            LogFile.Write($"[Update] UID={update.UID} MaxMana updated to {attr.Value}");
                            break;
                        case MsgUpdate.DataType.Silver:
                            if (isLocalPlayer)
                            {
                                target.Money = (uint)attr.Value;
                                // The inventory window receives the value as a long, while the
                                // player's Money holds the uint-cast copy.
                                _inventoryWindow?.SetSilver((long)attr.Value);
                            }
                            LogFile.Write($"[Update] UID={update.UID} Money updated to {attr.Value}");
                            break;

                        case MsgUpdate.DataType.WarehouseMoney:
                            // Warehouse money is kept separate from inventory silver so
                            // deposit/withdrawal can never mutate carried gold locally.
                            if (isLocalPlayer)
                            {
                                // Only the local player's value is stored, and unlike most cases
                                // here nothing is logged for other players.
                                _warehouseSilverBalance = (long)attr.Value;
                                _warehouseWindow?.SetSilver(_warehouseSilverBalance);
                                LogFile.Write($"[Update] UID={update.UID} WHMoney updated to {attr.Value}");
                            }
                            break;
                        case MsgUpdate.DataType.Experience:
                            if (isLocalPlayer)
                            {
                                // The old value is read before it is overwritten so the gain can
                                // be shown. Going from 1200 to 1500 floats +300 at the player's
                                // visual position; a drop or no change shows nothing.
                                var oldExperience = target.Experience;
                                target.Experience = attr.Value;
                                var gainedExperience = (long)(attr.Value - oldExperience);
                                if (gainedExperience > 0 && _worldState.LocalPlayer != null)
                                {
                                    _damageDisplay.AddExperience(
                                        (uint)gainedExperience,
                                        new Vector2(_worldState.LocalPlayer.VisualX, _worldState.LocalPlayer.VisualY));
                                }
                            }
                            LogFile.Write($"[Update] UID={update.UID} Experience updated to {attr.Value}");
                            break;
                        case MsgUpdate.DataType.ExpRequired:
                            if (isLocalPlayer)
                            {
                                target.ExpRequired = attr.Value;
                            }
                            LogFile.Write($"[Update] UID={update.UID} ExpRequired updated to {attr.Value}");
                            break;
                        case MsgUpdate.DataType.Level:
                            // Level is applied for every player, so remote level-ups also play the
                            // effects; the sound and the HUD reaction are for the local player
                            // only.
                            target.Level = (byte)attr.Value;
                            // Play the level-up effects under all of their aliases.
                            _effectManager?.Play("LevelUp", update.UID);
                            _effectManager?.Play("level_up", update.UID);
                            _effectManager?.Play("LevelUp-5", update.UID);

                            if (isLocalPlayer)
                            {
                                SoundManager.Instance.PlayLevelUp();
                                _bottomHud?.OnLevelUp();
                            }
                            LogFile.Write($"[Update] UID={update.UID} Level updated to {attr.Value}");
                            break;
                        case MsgUpdate.DataType.ConquerPoints:
                            if (isLocalPlayer)
                            {
                                target.ConquerPoints = (uint)attr.Value;
                                _inventoryWindow?.SetCps((uint)attr.Value);
                            }
                            LogFile.Write($"[Update] UID={update.UID} ConquerPoints updated to {attr.Value}");
                            break;
                        case MsgUpdate.DataType.Strength:
                            // Base attributes and the combat stats below are ignored for remote
                            // players and are not logged.
                            if (!isLocalPlayer)
                                break;
                            target.Strength = (ushort)attr.Value;
                            break;
                        case MsgUpdate.DataType.Agility:
                            if (!isLocalPlayer)
                                break;
                            target.Agility = (ushort)attr.Value;
                            break;
                        case MsgUpdate.DataType.Vitality:
                            if (!isLocalPlayer)
                                break;
                            target.Vitality = (ushort)attr.Value;
                            break;
                        case MsgUpdate.DataType.Spirit:
                            if (!isLocalPlayer)
                                break;
                            target.Spirit = (ushort)attr.Value;
                            break;
                        case MsgUpdate.DataType.AttributePoints:
                            if (isLocalPlayer)
                                target.AttributePoints = (ushort)attr.Value;
                            LogFile.Write($"[Update] UID={update.UID} AttributePoints updated to {attr.Value}");
                            break;
                        case MsgUpdate.DataType.MinAttack:
                            if (!isLocalPlayer)
                                break;
                            target.MinAttack = (uint)attr.Value;
                            break;
                        case MsgUpdate.DataType.MaxAttack:
                            if (!isLocalPlayer)
                                break;
                            target.MaxAttack = (uint)attr.Value;
                            break;
                        case MsgUpdate.DataType.MagicAttack:
                            if (!isLocalPlayer)
                                break;
                            target.MagicAttack = (uint)attr.Value;
                            break;
                        case MsgUpdate.DataType.Defense:
                            if (!isLocalPlayer)
                                break;
                            target.Defense = (uint)attr.Value;
                            break;
                        case MsgUpdate.DataType.MagicDefense:
                            if (!isLocalPlayer)
                                break;
                            target.MagicDefense = (uint)attr.Value;
                            break;
                        case MsgUpdate.DataType.Dodge:
                            if (!isLocalPlayer)
                                break;
                            target.Dodge = (ushort)attr.Value;
                            break;
                        case MsgUpdate.DataType.BattlePower:
                            if (!isLocalPlayer)
                                break;
                            target.BattlePower = (uint)attr.Value;
                            break;
                        case MsgUpdate.DataType.MeshUpdate:
                            // Mesh update for character visual changes
                            var newMesh = (uint)attr.Value;
                            // The previous mesh is kept only for the log line.
                            var oldMesh = target.Mesh;
                            target.Mesh = newMesh;

                            // Decode mesh components
                            target.Body = newMesh % 10_000u;
                            target.Face = (ushort)((newMesh / 10_000u) % 1_000u);
                            target.TransformationID = (ushort)(newMesh / 10_000_000u);

                            // Ghost soul-form overlay (TransformationID 98 = GhostMale, 99 = GhostFemale).
                            bool isGhostMesh = target.TransformationID == 98 || target.TransformationID == 99;
                            // Monsters never toggle ghost state. Nothing happens when the ghost
                            // flag already matches, so a repeated ghost mesh does not replay the
                            // effect.
                            if (!target.IsMonster && target.IsGhost != isGhostMesh)
                            {
                                target.IsGhost = isGhostMesh;
                                if (isGhostMesh)
                                {
                                    _effectManager?.PlayLegacy("ghost", update.UID);
                                }
                                else
                                {
                                    // Leaving ghost form is treated as a revive: the revive is
                                    // confirmed, and the death-animation flag, the animation state
                                    // and the attached effects are reset.
                                    ConfirmSkillRevive(update.UID);
                                    target.DeathAnimationComplete = false;
                                    _characterModelManager?.ResetCharacterAnimation(update.UID);
                                    _effectManager?.RemoveEntityEffects(update.UID);
                                }
                            }

                            LogFile.Write($"[Update] UID={update.UID} Mesh updated: {oldMesh} -> {newMesh} (Body={target.Body}, Face={target.Face}, Transform={target.TransformationID}, IsGhost={target.IsGhost})");

                            // The model is refreshed for every mesh update, even when the value
                            // did not change.
                            _characterModelManager?.UpdateCharacter(target);
                            break;
                        case MsgUpdate.DataType.HairStyle:
                            target.Hair = (ushort)attr.Value;
                            LogFile.Write($"[Update] UID={update.UID} HairStyle updated to {attr.Value}");

                            _characterModelManager?.UpdateCharacter(target);
                            break;
                        case MsgUpdate.DataType.Stamina:
                            target.Stamina = (ushort)attr.Value;
                            LogFile.Write($"[Update] UID={update.UID} Stamina updated to {attr.Value}");
                            break;
                        case MsgUpdate.DataType.XPCircle:
                            if (isLocalPlayer)
                            {
                                // The HUD receives both the new and the previous circle counts.
                                var oldXPCircles = target.XPCircles;
                                target.XPCircles = (int)attr.Value;
                                _bottomHud?.OnXPCircleUpdate(target.XPCircles, oldXPCircles);
                            }
                            LogFile.Write($"[Update] UID={update.UID} XPCircle updated to {attr.Value}");
                            break;
                        case MsgUpdate.DataType.StatusFlag:
                            // Apply raw status flags from server
                            // This is the authoritative source for XP status (bit 0x0010 = StarOfAccuracy)
                            var oldFlags = target.StatusFlags;
                            // The old flags and Chain Bolt state must be read before
                            // ApplyStatusSnapshot overwrites them, because the checks below
                            // compare against them.
                            var oldChainBoltActive = target.IsChainBoltActive;
                            // The snapshot takes all three flag words, but the edge checks in this
                            // case and in TriggerStatusEffects look only at the low word.
                            target.ApplyStatusSnapshot(attr.Value, attr.StatusFlagsHigh, attr.StatusFlagsThird);

                            // A falling edge on bit 0x20, set before and clear now, confirms a
                            // revive for this UID; a packet that keeps the bit clear does not.
                            if ((oldFlags & 0x00000000_00000020UL) != 0
                                && (attr.Value & 0x00000000_00000020UL) == 0)
                            {
                                ConfirmSkillRevive(update.UID);
                            }

                            // Update HUD XP status if this is the local player
                            if (isLocalPlayer)
                            {
                                // The HUD's star mode is set from bit 0x10 on every status packet,
                                // not only when the bit changes.
                                var isXPActive = (attr.Value & 0x00000000_00000010UL) != 0;
                                _bottomHud?.OnXPStarModeChanged(isXPActive);
                                // Selection follows the entity's IsChainBoltActive before and
                                // after the snapshot, not a raw bit.
                                UpdateChainBoltSelection(oldChainBoltActive, target.IsChainBoltActive);
                            }

                            // Effects run for every entity, local or remote.
                            TriggerStatusEffects(update.UID, oldFlags, attr.Value);

                            LogFile.Write($"[Update] UID={update.UID} StatusFlags updated to 0x{attr.Value:X}");
                            break;
                        case MsgUpdate.DataType.SkillStatusMetadata:
                        case MsgUpdate.DataType.GhostPlusMetadata:
                            // Both metadata types go through the same apply path.
                            target.ApplySkillStatusMetadata(attr.SkillStatusMetadata);
                            break;
                        case MsgUpdate.DataType.StatusDuration:
                            // A bare duration is wrapped in a metadata record whose first field is
                            // 32 and last two fields are zero. Values above uint.MaxValue are
                            // clamped to uint.MaxValue, not wrapped.
                            target.ApplySkillStatusMetadata(new Core.Network.Packets.SkillStatusMetadata(
                                32u,
                                (uint)Math.Min(attr.Value, uint.MaxValue),
                                0, 0));
                            break;
                        default:
                            // Unhandled types are logged and skipped, and the remaining attributes
                            // in the packet still apply.
                            LogFile.Write($"[Update] UID={update.UID} Unhandled attribute type: {attr.Type} = {attr.Value}");
                            break;
                    }
                }

                // This runs only after every attribute was applied without an exception.
                DebugConsole.Instance.LogPacket($"Update: UID={update.UID} Count={update.Count}");
            }
            catch (Exception ex)
            {
                DebugConsole.Instance.LogError($"Error parsing Update: {ex.Message}");
                LogFile.Error($"Error parsing Update: {ex.Message}\n{ex.StackTrace}");
            }
        }

        // Chain Bolt selection follows the Chain Bolt status transitions:
        // activation saves the current spell and auto-selects Chain Bolt;
        // deactivation restores the saved spell, or clears the selection when
        // Chain Bolt is still selected and nothing can be restored.
        private void UpdateChainBoltSelection(bool wasActive, bool isActive)
        {
            // Activation acts only on the rising edge and only if spell 10309 is known; a second
            // active snapshot leaves the selection alone.
            if (isActive && !wasActive && _skillManager.HasSpell(10309))
            {
                _spellBeforeChainBolt = _skillManager.SelectedSpell?.Data.ID;
                // If 10309 was already selected there is nothing earlier to go back to, so the
                // saved ID is cleared instead of pointing at Chain Bolt itself.
                if (_spellBeforeChainBolt == 10309) _spellBeforeChainBolt = null;

                // If the selection was already cleared while awaiting the
                // reconnect spell list, fall back to the spell restored from
                // that reconnect.
                if (!_spellBeforeChainBolt.HasValue &&
                    _awaitingReconnectSpells &&
                    _reconnectSelectedSpellId != 0)
                {
                    // The reconnect fallback applies only when nothing was saved above and the
                    // reconnect ID is nonzero.
                    _spellBeforeChainBolt = _reconnectSelectedSpellId;
                }

                // Selecting after saving keeps the saved ID pointing at the spell in use before
                // Chain Bolt.
                _skillManager.SelectSpell(10309);
            }
            else if (!isActive)
            {
                // Only restore if we still have Chain Bolt selected — if the
                // player chose another spell while in XP mode, respect that.
                if (_skillManager.SelectedSpell?.Data.ID == 10309)
                {
                    // Restore the saved spell, or clear the selection if it can't be restored.
                    if (!_spellBeforeChainBolt.HasValue
                        || !_skillManager.SelectSpell(_spellBeforeChainBolt.Value))
                        _skillManager.ClearSelection();
                }
                // This branch runs on every snapshot with the status off, not only on the falling
                // edge, and the saved spell is discarded each time.
                _spellBeforeChainBolt = null;
            }
        }

        // The server confirmed our attribute allocation click. The local point
        // projection was already applied optimistically; the Update packets the
        // server follows this with carry the authoritative totals.
        private void HandleAttributeAllot(PacketReader reader)
        {
            try
            {
                // The message is parsed from the reader itself rather than from its buffer, unlike
                // the other handlers here.
                var allot = MsgAllot.Parse(reader);
                var local = _worldState.LocalPlayer;
                // With no local player nothing is logged. This handler never changes stats in
                // either case.
                if (local == null)
                    return;

                // The points shown are the local player's current value, which may not yet include
                // the server's follow-up Update.
                LogFile.Write($"[Allot] Confirmed Str+{allot.Strength} Agi+{allot.Agility} Vit+{allot.Vitality} Spi+{allot.Spirit}; authoritative points={local.AttributePoints}");
            }
            catch (Exception ex)
            {
                LogFile.Error($"[Allot] Error handling attribute allocation echo: {ex.Message}");
            }
        }

        /// <summary>
        /// Compares the low 64-bit flag words and drives effects on their edges: cleared bits turn
        /// persistent auras off, and newly set bits play one-shot effects or turn auras on.
        /// Example: old 0x80 and new 0x200 remove the 'buffed' aura and add 'power_aura'.
        /// </summary>
        private void TriggerStatusEffects(uint uid, ulong oldFlags, ulong newFlags)
        {
            var removedFlags = oldFlags & ~newFlags;
            // Removals are handled before the early return below, so a packet that only clears
            // bits still turns auras off. This test uses the same mask as removedFlags.
            if ((oldFlags & ~newFlags & 0x00000000_00000200UL) != 0)
            {
                _effectManager?.SetPersistentStatusAura("power_aura", uid, false);
            }
            if ((removedFlags & 0x00000000_00000080UL) != 0)
            {
                _effectManager?.SetPersistentStatusAura("buffed", uid, false);
            }
            if ((removedFlags & 0x00000000_08000000UL) != 0)
            {
                _effectManager?.SetPersistentStatusAura("speed_trail", uid, false);
            }

            // Despite its name this holds only newly set bits, so bits that stayed set replay
            // nothing.
            var changedFlags = newFlags & ~oldFlags;
            if (changedFlags == 0)
                return;

            // Each rising bit acts on its own, so several bits rising in one packet play several
            // effects, in this order.
            if ((changedFlags & 0x00000000_00000010UL) != 0)
            {
                _effectManager?.Play("xp", uid);
            }

            if ((changedFlags & 0x00000000_00040000UL) != 0)
            {
                _effectManager?.Play("SuperXp", uid);
            }

            if ((changedFlags & 0x00000000_00800000UL) != 0)
            {
                _effectManager?.Play("SuperXp-3", uid);
            }

            if ((changedFlags & 0x00008000_00000000UL) != 0)
            {
                _effectManager?.Play("endureXPappear", uid);
            }

            if ((changedFlags & 0x00000000_00000200UL) != 0)
            {
                _effectManager?.SetPersistentStatusAura("power_aura", uid, true);
            }
            if ((changedFlags & 0x00000000_00000100UL) != 0)
            {
                _effectManager?.Play("Aegis1", uid);
            }
            if ((changedFlags & 0x00000000_00000080UL) != 0)
            {
                _effectManager?.SetPersistentStatusAura("buffed", uid, true);
            }
            // Flashing name applies a speed-trail aura on the rising edge and
            // clears it when the bit drops.
            if ((changedFlags & 0x00000000_08000000UL) != 0)
            {
                _effectManager?.SetPersistentStatusAura("speed_trail", uid, true);
            }
        }
    }
}
