/*
 * Handles two kinds of incoming server packet for the world scene: the hero info packet and the
 * general action packet. HandleHeroInfo installs the local hero in _worldState and pushes it to
 * the status window, bottom HUD, appearance code and inventory money fields. When
 * _awaitingReconnectHero is set, it also wipes equipment, inventory and spells, records the spell
 * to reselect, and re-sends the login confirmation packets. HandleAction dispatches MsgAction by
 * type and consumes the reconnect state set in HandleHeroInfo (_awaitingReconnectSpells,
 * _reconnectSelectedSpellId) in its StudyAllSpells case. Both handlers catch every exception and
 * only log its message, so steps applied before a failure stay applied.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SixLabors.ImageSharp.PixelFormats;
using RenraDex.Core;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Core.Models.Entities;
using RenraDex.Game.UI;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.Effects;
using RenraDex.Game.Audio;
using RenraDex.Game.Maps;
using RenraDex.Core.Movement;
using RenraDex.Core.Models.Skills;
using RenraDex.Core.Models.Items;
using EquipmentSlot = RenraDex.Core.Models.Items.EquipmentSlot;
using RenraDex.Game.AI;

namespace RenraDex.Game.Scenes
{
    /// <summary>
    /// World scene where the game actually takes place.
    /// </summary>
    public partial class WorldScene : Scene
    {
        /// <summary>
        /// Handles the stats/vitality packet that anchors the local player in the world.
        /// </summary>
        /// <param name="reader">Raw packet payload containing the hero identity and vitals.</param>
        private void HandleHeroInfo(PacketReader reader)
        {
            // Any exception from parsing or from the UI and network calls below lands in the
            // catch, which logs the message and does not rethrow, so a bad packet never escapes
            // this handler.
            try
            {
                // The packet is parsed from the reader's whole buffer, not from the reader's
                // current position.
                MsgHeroInfo heroInfo = MsgHeroInfo.Parse(reader.Buffer);
                // SetLocalPlayer has to run first, because the UI calls that follow read
                // _worldState.LocalPlayer and use the null-forgiving operator on it.
                _worldState!.SetLocalPlayer(heroInfo);

                // Update UI windows
                _statusWindow?.SetPlayer(_worldState.LocalPlayer!);
                _bottomHud?.SetPlayer(_worldState.LocalPlayer!);

                // The hero's UID is used for the appearance spawn before modern appearance
                // negotiation is attempted.
                ModernAppearanceSpawn(heroInfo.UID);
                TryNegotiateModernAppearance();

                // Silver and CPs are refreshed on every HeroInfo packet, not only on the reconnect
                // path.
                _inventoryWindow?.SetSilver(heroInfo.Money);
                _inventoryWindow?.SetCps(heroInfo.ConquerPoints);

                // Post-ItemUsage 99 reconnect: server re-sends HeroInfo after reconnecting.
                // Clear the inventory and re-send confirm packets to complete login.
                if (_awaitingReconnectHero)
                {
                    // The flag is cleared first, so only the first HeroInfo after a reconnect runs
                    // this reset; later HeroInfo packets only refresh the player and UI.
                    _awaitingReconnectHero = false;

                    // Clear StatusWindow equipment display
                    foreach (var eq in _worldState.Inventory.Equipment)
                    {
                        // Each equipped item's Position is cast to an EquipmentSlot and that slot
                        // is blanked in the status window. This loop runs before Inventory.Clear
                        // so the equipment list still holds the slots that need blanking.
                        _statusWindow?.SetEquipment((EquipmentSlot)eq.Position, null!);
                    }

                    // The inventory is emptied because the server re-sends its contents after the
                    // reconnect.
                    _worldState.Inventory.Clear();

                    // Record the spell that must be re-selected after the server re-sends the spells.
                    // Chain Bolt (10309) is normally auto-deselected when casting ends; 
                    // restore the pre-Chain-Bolt spell instead in that case.
                    _reconnectSelectedSpellId = _skillManager!.SelectedSpell?.Data.ID == 10309
                        ? _spellBeforeChainBolt ?? 0
                        : _skillManager.SelectedSpell?.Data.ID ?? _reconnectSelectedSpellId;
                    // Example of the value recorded above: if the selected spell is 10309 and
                    // _spellBeforeChainBolt is null, 0 is recorded and nothing is reselected
                    // later; if no spell is selected, the previously recorded ID is kept. The
                    // StudyAllSpells case in HandleAction reads this flag and the ID, so both must
                    // be set before the skill list is cleared.
                    _awaitingReconnectSpells = true;
                    // Clear runs after the selected spell is read, because reading SelectedSpell
                    // afterwards would find nothing.
                    _skillManager.Clear();

                    // The XP skill list is rebuilt from the skill manager, which is now empty.
                    RefreshXpSkillList();

                    // Re-send the login-confirmation packets to complete the login flow.
                    _networkManager!.SendRaw(MsgAction.CreateSetLocation(heroInfo.UID, 0, 0, 0).ToBytes());
                    // The confirmations go out in a fixed order after SetLocation: associates,
                    // proficiencies, spells, guild, and CompleteLogin last. All of them carry the
                    // hero UID from this packet.
                    _networkManager.SendRaw(MsgAction.CreateConfirmAssociates(heroInfo.UID).ToBytes());
                    _networkManager.SendRaw(MsgAction.CreateConfirmProficiencies(heroInfo.UID).ToBytes());
                    _networkManager.SendRaw(MsgAction.CreateConfirmSpells(heroInfo.UID).ToBytes());
                    _networkManager.SendRaw(MsgAction.CreateConfirmGuild(heroInfo.UID).ToBytes());
                    _networkManager.SendRaw(MsgAction.CreateCompleteLogin(heroInfo.UID).ToBytes());
                }

                // Logged only when every step above has succeeded.
                DebugConsole.Instance.LogPacket($"HeroInfo: {heroInfo.Name} Level {heroInfo.Level}");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the stack trace is dropped.
                DebugConsole.Instance.LogError($"Error parsing HeroInfo: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Handles the general action packet (location, map change, teleport, jump, death,
        /// dialogs, shops, animations and booths).
        /// </summary>
        /// <param name="reader">Packet reader positioned at the start of MsgAction.</param>
        private void HandleAction(PacketReader reader)
        {
            // As in HandleHeroInfo, every exception inside the switch is caught and logged, so a
            // case that throws midway leaves its earlier steps applied.
            try
            {
                // The action is parsed from the full buffer. Its Action field selects the case,
                // and each case gives its own meaning to Identity, Data, DwParam, X and Y.
                var action = MsgAction.Parse(reader.Buffer);
                switch (action.Action)
                {
                    case MsgAction.ActionType.ConfirmStance:
                        // The stance value in DwParam is applied only when the player is known;
                        // for an unknown UID the null-conditional makes this a no-op.
                        _worldState!.GetPlayer(action.Identity)?.ApplyConfirmedStance(action.DwParam);
                        break;
                    case MsgAction.ActionType.StudyAllSpells:
                        // Only acted on while a reconnect is waiting for spells and only for the
                        // local player; any other StudyAllSpells packet does nothing.
                        if (_awaitingReconnectSpells && action.Identity == _worldState!.LocalPlayer?.UID)
                        {
                            _awaitingReconnectSpells = false;
                            // The spell is reselected only if an ID was recorded and nothing has
                            // been selected since. The ID is then reset to 0 either way, so on the
                            // next reconnect with no selection the fallback in HandleHeroInfo
                            // yields 0.
                            if (_reconnectSelectedSpellId != 0 && !_skillManager!.HasSelectedSpell)
                                _skillManager.SelectSpell(_reconnectSelectedSpellId);
                            _reconnectSelectedSpellId = 0;
                        }
                        break;
                    case MsgAction.ActionType.StudySpell:
                        // Spell removal applies only to the local player. The spell ID is the low
                        // 16 bits of Data; for example, Data 0x00011773 truncates to 0x1773 =
                        // 6003.
                        if (action.Identity == _worldState!.LocalPlayer?.UID)
                        {
                            _skillManager!.RemoveSpell((ushort)action.Data);
                            // Removing spell 6003 also turns off IsCounterKillActive, and the XP
                            // skill list is then rebuilt from the reduced skill set.
                            if ((ushort)action.Data == 6003)
                                _worldState.LocalPlayer!.IsCounterKillActive = false;
                            RefreshXpSkillList();
                        }
                        break;
                    case MsgAction.ActionType.SetLocation:
                        // Data carries the map ID here. Unlike ChangeMap and Teleport, this case
                        // does not call _worldState.Clear(), so known entities are kept. Only
                        // simulated NPCs are evicted before the map loads.
                        _worldState!.SetLocalPlayerPosition(action.X, action.Y, action.Data);
                        LogFile.Write($"SetLocation: Map={action.Data}, X={action.X}, Y={action.Y}");
                        DebugConsole.Instance.Log($"SetLocation: Map={action.Data}, X={action.X}, Y={action.Y}");
                        _simulatedNpcSystem?.EvictAll();
                        // The map ID is cast from uint to int for the loader.
                        LoadMapForId((int)action.Data);
                        if (_worldState.LocalPlayer != null)
                            _camera!.CenterOn(_worldState.LocalPlayer.X, _worldState.LocalPlayer.Y);
                        break;
                    case MsgAction.ActionType.ChangeMap:
                        // Ignore the server's echo of our own SetLocation (Data == X | Y<<16)
                        // and map IDs above 100000.
                        uint _caEchoPacked = ((uint)action.Y << 16) | (uint)action.X;
                        // Example: X=300, Y=400 packs to (400 << 16) | 300 = 26214400 + 300 =
                        // 26214700, so a ChangeMap whose Data equals 26214700 counts as an echo
                        // and is only logged. Any Data above 100000 is also skipped.
                        if (action.Data == _caEchoPacked || action.Data > 100000)
                        {
                            LogFile.Write($"ChangeMap (echo ignored): Data={action.Data}, X={action.X}, Y={action.Y} (packed={_caEchoPacked})");
                        }
                        else
                        {
                            // Server-driven map transition: reset the per-map state and load the new map.
                            ResetNpcAssetDiscovery();
                            // The new position and map are written before _worldState.Clear(). The
                            // per-map state is then reset in turn: appearance view, movement path,
                            // simulated NPCs and chat bubbles. The map is loaded last.
                            _worldState!.SetLocalPlayerPosition(action.X, action.Y, action.Data);
                            _worldState.Clear();
                            ClearModernAppearanceView();
                            _movementController?.ClearPath();
                            _simulatedNpcSystem?.EvictAll();
                            _chatBubbleDisplay!.Clear();
                            LogFile.Write($"ChangeMap: Map={action.Data}, X={action.X}, Y={action.Y}");
                            DebugConsole.Instance.Log($"ChangeMap: Map={action.Data}, X={action.X}, Y={action.Y}");
                            LoadMapForId((int)action.Data);
                        }
                        break;
                    // Side tables keyed by this UID (vendor browse window, booth cover, campfire
                    // data) are cleaned up before the entity itself is removed from the world
                    // state.
                    case MsgAction.ActionType.RemoveEntity:
                        // Close VendorBrowseWindow if this NPC is the vendor being browsed
                        if (_vendorBrowseWindow != null && _vendorBrowseWindow.IsVisible &&
                            _vendorBrowseWindow.VendorNpcUID == action.Identity)
                        {
                            // Only the browse window that is visible and shows this vendor's UID
                            // is closed.
                            _vendorBrowseWindow.Close();
                        }
                        // Remove booth cover if a vendor booth NPC is removed
                        if (_vendorBoothCoverIds!.TryGetValue(action.Identity, out int _cvrId))
                        {
                            // The booth cover is removed from the cover system, and its UID entry
                            // is dropped so a later removal of the same UID finds nothing.
                            _composedCoverSystem?.RemoveCover(_cvrId);
                            _vendorBoothCoverIds.Remove(action.Identity);
                            LogFile.Write($"[Vendor] Removed booth cover for UID={action.Identity}");
                        }
                        // Remove campfire cover if a campfire NPC is removed
                        if (_campfireNpcIds.TryGetValue(action.Identity, out var _campInfo))
                        {
                            // Campfire covers are keyed by tile coordinate rather than UID, so the
                            // NPC's stored (x, y) is used to find the cover.
                            var _campKey = (_campInfo.x, _campInfo.y);
                            if (_campfireCoverIds.TryGetValue(_campKey, out int _campCoverId))
                            {
                                _composedCoverSystem?.RemoveCover(_campCoverId);
                                _campfireCoverIds.Remove(_campKey);
                            }
                            // Occupancy is cleared in the 3x3 block centered on the campfire: a
                            // campfire at (100,200) clears x 99–101 and y 199–201, nine tiles in
                            // all.
                            for (int dy = -1; dy <= 1; dy++)
                                for (int dx = -1; dx <= 1; dx++)
                                    _worldState!.ClearEntityOccupancy(_campInfo.x + dx, _campInfo.y + dy);
                            _minimap?.RemoveCampfireMarker(_campInfo.x, _campInfo.y);
                            // The UID entry goes last, because the minimap and occupancy steps
                            // above still read its coordinates.
                            _campfireNpcIds.Remove(action.Identity);
                            DebugConsole.Instance.Log($"[Campfire] Removed campfire NPC UID={action.Identity}");
                        }
                        // Keep a dying monster visible during its death fade; otherwise remove it now.
                        if (!RetainMonsterForFade(action.Identity))
                            _worldState!.RemoveEntity(action.Identity);
                        // Logged whether the entity was removed now or kept for its fade.
                        DebugConsole.Instance.LogPacket($"RemoveEntity: UID={action.Identity}");
                        break;
                    case MsgAction.ActionType.Teleport:
                        LogFile.Write($"*** TELEPORT *** Map={action.Data}, X={action.X}, Y={action.Y}");
                        DebugConsole.Instance.Log($"*** TELEPORT *** Map={action.Data}, X={action.X}, Y={action.Y}");
                        // Unlike ChangeMap, the world state is cleared before CurrentMapID is set,
                        // and the player position is not written here; the destination X and Y go
                        // to the teleport transition or the pending tuple instead.
                        ResetNpcAssetDiscovery();
                        _worldState!.Clear();
                        _worldState.CurrentMapID = action.Data; // Ensure WorldState knows our new map
                        ClearModernAppearanceView();
                        _movementController?.ClearPath();
                        _simulatedNpcSystem?.EvictAll();
                        _chatBubbleDisplay!.Clear();

                        // Block portal detection for 0.5 seconds after teleport to prevent a loop
                        _lastTeleportId = -1;  // Reset tracking to force fresh lookup
                        // While this cooldown is positive, portal detection is blocked; resetting
                        // _lastTeleportId to -1 means the next portal lookup does not match the
                        // previous portal.
                        _teleportCooldown = 0.5f;  // Block portal detection for 0.5 seconds

                        // Server-commanded teleports must always show the black screen.
                        if (_teleportTransition != null && _teleportTransition.IsActive)
                        {
                            // Transition already loading from a previous portal -- piggyback on it
                            _teleportTransition.OnServerTeleportReceived((int)action.Data, action.X, action.Y);
                        }
                        else if (_mapLoader != null && _mapLoader.IsMapLoaded && _teleportTransition != null)
                        {
                            // Map loaded, transition idle -- start the transition and hand it the destination.
                            _teleportTransition.StartTransition();
                            // StartTransition must run before OnServerTeleportReceived so the
                            // destination is handed to an active transition.
                            _teleportTransition.OnServerTeleportReceived((int)action.Data, action.X, action.Y);
                        }
                        else
                        {
                            // Map not loaded yet -- show the black/loading presentation here
                            // and keep the teleport pending until the map is ready.
                            _teleportTransition?.StartFromBlack();
                            // The tuple holds map, X and Y until the map is ready. A second
                            // teleport that arrives before it is consumed overwrites the first.
                            _pendingServerTeleport = (action.Data, action.X, action.Y);
                        }

                        break;
                    case MsgAction.ActionType.MonsterLeapTo:
                    case MsgAction.ActionType.MonsterLeapToAtk:
                        // MonsterLeapTo (452) / MonsterLeapToAtk (453): monster leap packet,
                        // applied by WorldState.HandleMonsterLeap.
                        var leapApplied = _worldState!.HandleMonsterLeap(action);
                        LogFile.Write($"[MonsterLeap] {action.Action}: UID={action.Identity} target={action.DwParam} pos=({action.X},{action.Y}) applied={leapApplied}");
                        break;
                    case MsgAction.ActionType.Jump:
                        // The local player's own jump echo is skipped, because this case only
                        // animates other entities.
                        if (action.Identity == _worldState!.LocalPlayer?.UID)
                        {
                            // Local echo of own jump; skip
                            DebugConsole.Instance.LogPacket(
                                $"Jump (self, ignored): UID={action.Identity} to ({action.JumpTargetX},{action.JumpTargetY})");
                            break;
                        }
                        var otherPlayer = _worldState!.GetPlayer(action.Identity);
                        // A jump for an entity not in the world state is logged and dropped.
                        if (otherPlayer == null)
                        {
                            DebugConsole.Instance.LogPacket(
                                $"Jump for unknown entity UID={action.Identity} at ({action.JumpTargetX},{action.JumpTargetY})");
                            break;
                        }
                        // A dead or ghost entity keeps its current position; the jump is ignored
                        // entirely.
                        if (otherPlayer.IsDead || otherPlayer.IsGhost)
                        {
                            // Dead or ghost entities do not jump.
                            break;
                        }
                        {
                            // The jump target comes from the packet's dedicated jump fields, not
                            // from X and Y.
                            ushort jumpX = action.JumpTargetX;
                            ushort jumpY = action.JumpTargetY;

                            // The jump seed is Timestamp XOR UID XOR DwParam. IsMoving and
                            // MoveSpeed are read here, before they are reset further down, so the
                            // jump can start from the entity's walking state.
                            otherPlayer.ModernJump.BeginFromMovement(
                                action.Timestamp ^ otherPlayer.UID ^ action.DwParam,
                                otherPlayer.IsMoving,
                                otherPlayer.MoveSpeed,
                                Environment.TickCount64);

                            // Civilians jump from their current visual position;
                            // others snap to their logical position first.
                            if (otherPlayer.IsCivilian)
                            {
                                // A civilian starts the jump from where it is drawn, so a walk in
                                // progress is not snapped.
                                otherPlayer.JumpStartX = otherPlayer.VisualX;
                                otherPlayer.JumpStartY = otherPlayer.VisualY;
                            }
                            else
                            {
                                // Non-civilians snap both their drawn position and the jump start
                                // to the logical tile before jumping.
                                otherPlayer.VisualX = otherPlayer.X;
                                otherPlayer.VisualY = otherPlayer.Y;
                                otherPlayer.JumpStartX = otherPlayer.X;
                                otherPlayer.JumpStartY = otherPlayer.Y;
                            }
                            otherPlayer.JumpTargetX = jumpX;
                            otherPlayer.JumpTargetY = jumpY;
                            // Progress and height offset start at zero, so the arc begins on the
                            // ground at the start position.
                            otherPlayer.JumpProgress = 0f;
                            otherPlayer.IsJumping = true;
                            otherPlayer.JumpHeightOffset = 0f;

                            // Duration and height scale with distance. t is (dist −
                            // JumpMinDistance) / (JumpMaxDistance − JumpMinDistance), clamped to
                            // 0..1. At or below the minimum distance, t=0 gives JumpMinDuration
                            // and a peak of 3. At or above the maximum, t=1 gives
                            // JumpMinDuration+0.5 and a peak of 12. Halfway, t=0.5 gives +0.25 and
                            // 7.5.
                            float jdx = jumpX - otherPlayer.JumpStartX;
                            float jdy = jumpY - otherPlayer.JumpStartY;
                            float jumpDist = MathF.Sqrt(jdx * jdx + jdy * jdy);
                            float t = System.Math.Clamp((jumpDist - JumpMinDistance) / (JumpMaxDistance - JumpMinDistance), 0f, 1f);
                            otherPlayer.JumpDuration = JumpMinDuration + t * 0.5f;
                            otherPlayer.JumpPeakHeight = 3f + t * 9f;

                            // The walk is cancelled, so movement interpolation does not compete
                            // with the jump animation.
                            otherPlayer.IsMoving = false;
                            otherPlayer.MoveProgress = 0f;

                            // Move logical position to final target immediately
                            _worldState.SetPlayerJumpPosition(otherPlayer.UID, jumpX, jumpY);

                            // Setting TargetX/TargetY to the landing tile means later movement
                            // starts from the jump target, not from an old walk target.
                            otherPlayer.TargetX = jumpX;
                            otherPlayer.TargetY = jumpY;

                            // Snap facing to server direction (0-7)
                            otherPlayer.Direction = (ConquerAngle)(int)(byte)action.Facing;

                            // The start position shown is the one chosen above: the drawn position
                            // for civilians, the logical tile for others.
                            DebugConsole.Instance.LogPacket($"Remote Jump: UID={otherPlayer.UID} from ({otherPlayer.JumpStartX},{otherPlayer.JumpStartY}) to ({jumpX},{jumpY}), dist={jumpDist:F1}");
                        }
                        break;
                    case MsgAction.ActionType.Ghost:
                        // The Ghost action marks death. Local and remote entities are handled on
                        // separate paths.
                        LogFile.Write($"[Ghost] Ghost action received: UID={action.Identity}, X={action.X}, Y={action.Y}");
                        if (action.Identity == _worldState!.LocalPlayer?.UID)
                        {
                            LogFile.Write("[Ghost] Local player is now a ghost.");
                            // The local player is set both ghost and dead, gets the ghost effect,
                            // and gets the revive button if it is not already shown.
                            _worldState.LocalPlayer!.IsGhost = true;
                            _worldState.LocalPlayer!.IsDead = true;
                            _effectManager?.PlayLegacy("ghost", action.Identity);
                            // Check if the revive button isn't visible, then show it
                            if (!_reviveButton!.IsVisible)
                            {
                                // The button's time comes from the recorded DeathTime; an unset
                                // (default) DateTime falls back to the current time.
                                _reviveButton!.Show(_worldState.LocalPlayer!.DeathTime != default 
                                    ? _worldState.LocalPlayer!.DeathTime 
                                    : DateTime.Now);
                            }
                        }
                        else
                        {
                            // A remote entity that is unknown is ignored. A known monster is
                            // marked dead but not ghost, and gets no ghost effect.
                            var entityPlayer = _worldState!.GetPlayer(action.Identity);
                            if (entityPlayer != null)
                            {
                                // Only players become ghosts; monsters stay in death animation
                                if (!entityPlayer.IsMonster)
                                {
                                    entityPlayer.IsGhost = true;
                                    _effectManager?.PlayLegacy("ghost", action.Identity);
                                }
                                entityPlayer.IsDead = true; // Always ensure IsDead is set
                                LogFile.Write($"[Ghost] Entity {entityPlayer.Name} (UID={action.Identity}) is now a ghost.");
                            }
                        }
                        break;
                    case MsgAction.ActionType.Revive:
                        // Local and remote entities run the same sequence: ConfirmSkillRevive,
                        // reset DeathAnimationComplete, reset the character animation, then strip
                        // the entity's effects. Only the local path also hides the revive button.
                        LogFile.Write($"[Revive] Revive action received: UID={action.Identity}, X={action.X}, Y={action.Y}");
                        if (action.Identity == _worldState!.LocalPlayer?.UID)
                        {
                            LogFile.Write("[Revive] Local player has been revived!");
                            ConfirmSkillRevive(_worldState.LocalPlayer!.UID);
                            _worldState.LocalPlayer!.DeathAnimationComplete = false;
                            _characterModelManager?.ResetCharacterAnimation(_worldState.LocalPlayer!.UID);
                            _effectManager?.RemoveEntityEffects(_worldState.LocalPlayer!.UID);
                            _reviveButton!.Hide();
                            DebugConsole.Instance.Log("You have been revived!");
                        }
                        else
                        {
                            var entityPlayer = _worldState!.GetPlayer(action.Identity);
                            if (entityPlayer != null)
                            {
                                ConfirmSkillRevive(entityPlayer.UID);
                                entityPlayer.DeathAnimationComplete = false;
                                _characterModelManager?.ResetCharacterAnimation(action.Identity);
                                _effectManager?.RemoveEntityEffects(action.Identity);
                                LogFile.Write($"[Revive] Entity {entityPlayer.Name} (UID={action.Identity}) has been revived.");
                            }
                        }
                        break;
                    case MsgAction.ActionType.SetMapColor:
                        // The map color value travels in Data and is handed on unchanged.
                        HandleSetMapColor(action.Data);
                        break;
                    case MsgAction.ActionType.OpenDialog:
                        // Server sends this when NPC service completes or needs to open a dialog
                        LogFile.Write($"[OpenDialog] OpenDialog action received: UID={action.Identity}, dwParam={action.Data}");
                        // dwParam=4: open warehouse
                        // dwParam=2: open crafting
                        // dwParam=3: open cooking
                        // dwParam=1: open compose
                        if (action.Data == 4)
                        {
                            LogFile.Write($"[OpenDialog] Warehouse dialog command received, opening warehouse window for NPC {_currentNpcUID}");

                            // Layout example for a 1024x768 viewport: the warehouse goes at (20,
                            // (768−525)/2 = 121) with integer division. The backpack goes at x =
                            // 1024−276−20 = 728 and y = (768−476)/2 = 146.
                            int screenWidth = Game.GraphicsDevice.Viewport.Width;
                            int screenHeight = Game.GraphicsDevice.Viewport.Height;
                            
                             // The window opens empty; its items are filled from the server's
                             // reply to the request sent below.
                             _warehouseWindow?.Show(_currentNpcUID, new List<GameItem>()); // Empty list - server will send items
                            
                            // Position windows NEXT TO each other, not overlapping
                            // Warehouse: left side
                            if (_warehouseWindow != null)
                                _warehouseWindow.Position = new Vector2(20, (screenHeight - 525) / 2);
                            // Backpack: Right side (same height)
                            if (_inventoryWindow != null)
                            {
                                _inventoryWindow.IsVisible = true;
                                _inventoryWindow.Position = new Vector2(
                                    screenWidth - 276 - 20,
                                    (screenHeight - 476) / 2
                                );
                            }
                            
                            // Send warehouse request to server with the NPC's UID
                            byte[] warehouseRequest = MsgWarehouse.CreateShowRequest(
                                _currentNpcUID,
                                MsgWarehouse.WarehouseAction.ActionShowItems);
                            // The request asks for the items of the NPC in _currentNpcUID. If
                            // there is no network manager, nothing is sent but the window stays
                            // open.
                            _networkManager?.SendRaw(warehouseRequest);
                            LogFile.Write($"[OpenDialog] Sent warehouse show request for NPC {_currentNpcUID}");
                        }
                        else if (action.Data == 2) // 2 - Crafting
                        {
                            if (_craftingWindow != null)
                            {
                                // The NPC UID is passed for both arguments; the crafting and
                                // cooking windows open only when they exist.
                                _craftingWindow.Open(_currentNpcUID, _currentNpcUID);
                                LogFile.Write($"[OpenDialog] Opened crafting window for NPC ID={_currentNpcUID} (mesh={_currentNpcMesh})");
                            }
                        }
                        else if (action.Data == 3) // 3 - Cooking
                        {
                            if (_cookingWindow != null)
                            {
                                _cookingWindow.Open(_currentNpcUID, _currentNpcUID);
                                LogFile.Write($"[OpenDialog] Opened cooking window for NPC ID={_currentNpcUID} (mesh={_currentNpcMesh})");
                            }
                        }
                        else if (action.Data == 1)
                        {
                            // 1 - Open socket/compose dialog
                            if (_composeWindow != null)
                            {
                                _composeWindow.Open(_currentNpcUID);
                                int screenW = Game.GraphicsDevice.Viewport.Width;
                                int screenH = Game.GraphicsDevice.Viewport.Height;
                                // The compose window is centered in the viewport, and the backpack
                                // takes the same right-side position used for the warehouse.
                                _composeWindow.CenterOnScreen(screenW, screenH);
                                // Position backpack to the right of the Compose window
                                if (_inventoryWindow != null)
                                {
                                    _inventoryWindow.IsVisible = true;
                                    _inventoryWindow.Position = new Vector2(screenW - 276 - 20, (screenH - 476) / 2);
                                }
                                LogFile.Write($"[OpenDialog] Opened compose window for NPC ID={_currentNpcUID} (mesh={_currentNpcMesh})");
                            }
                        }
                        else
                        {
                            // Data values other than 1–4 are only logged.
                            LogFile.Write($"[OpenDialog] Unhandled dialog command: {action.Data}");
                        }
                        break;
                    case MsgAction.ActionType.OpenCustom:
                        // OpenCustom is sent by the server when an NPC shop window should open.
                        // Timestamp carries the shop ID.
                        uint shopId = action.Timestamp;
                        // The shop ID travels in Timestamp; dwParam is only logged.
                        LogFile.Write($"[OpenGuiNpc] Shop request: ShopID={shopId}, dwParam={action.Data}");
                        // With no shop definition for this ID, no window opens and the miss is
                        // logged.
                        ShopDefinition? shop = RenraDex.Core.Models.Items.ShopDataLoader.GetShop(shopId);
                        if (shop != null)
                        {
                            if (_shopWindow != null)
                            {
                                // Determine NPC mesh and name from the loaded world
                                RenraDex.Core.Models.Entities.Npc? npc = _worldState!.GetNpc(shopId);
                                // The NPC is looked up using the shop ID as its UID. If it is not
                                // found, mesh 0 and the name "Shopkeeper" are used, and
                                // TriggerShopFlavor is skipped.
                                uint npcMesh = (uint?)npc?.Mesh ?? 0;
                                string npcName = npc?.Name ?? "Shopkeeper";
                                
                                _shopWindow.Open(shop, shopId, npcMesh, npcName);
                                if (npc != null)
                                {
                                    TriggerShopFlavor(
                                        shopId,
                                        npcMesh,
                                        npcName,
                                        ShopFlavorService.ShopArchetype.Shopkeeper,
                                        shop);
                                }
                                // Open backpack next to it
                                int screenWidth = Game.GraphicsDevice.Viewport.Width;
                                int screenHeight = Game.GraphicsDevice.Viewport.Height;
                                // The shop takes the left-side slot and the backpack the right
                                // side, with the same numbers as the warehouse layout.
                                _shopWindow.Position = new Vector2(20, (screenHeight - 525) / 2);
                                if (_inventoryWindow != null)
                                {
                                    _inventoryWindow.IsVisible = true;
                                    _inventoryWindow.Position = new Vector2(
                                        screenWidth - 276 - 20,
                                        (screenHeight - 476) / 2
                                    );
                                }
                            }
                        }
                        else
                        {
                            LogFile.Write($"[OpenGuiNpc] No shop definition found for ShopID={shopId}");
                        }
                        break;
                    case MsgAction.ActionType.AllowAnimation:
                        // DwParam3 carries the animation code; 105 plays the eat animation.
                        uint animCode = action.DwParam3;
                        // The animation code travels in DwParam3; only code 105 plays anything.
                        LogFile.Write($"[AllowAnimation] UID={action.Identity} AnimCode={animCode}");

                        // The first branch wins whenever GetPlayer finds the UID and a model
                        // manager exists. The local-player branch below runs only when that lookup
                        // or the manager check fails.
                        var animPlayer = _worldState!.GetPlayer(action.Identity);
                        if (animPlayer != null && _characterModelManager != null)
                        {
                            var animChar = _characterModelManager.GetOrCreateCharacter(animPlayer);
                            if (animChar != null)
                            {
                                if (animCode == 105) // nCookPot
                                {
                                    animChar.SetAnimation(AnimationType.Eat, -1f, 1f, false);
                                    LogFile.Write($"[AllowAnimation] Triggered Eat animation for {animPlayer.Name}");
                                }
                                else
                                {
                                    LogFile.Write($"[AllowAnimation] Unknown animation code: {animCode}");
                                }
                            }
                        }
                        else if (action.Identity == _worldState!.LocalPlayer?.UID)
                        {
                            // In this fallback, any code other than 105 is dropped without a log
                            // line.
                            var localChar = _characterModelManager?.GetOrCreateCharacter(_worldState.LocalPlayer!);
                            if (localChar != null && animCode == 105)
                            {
                                localChar.SetAnimation(AnimationType.Eat, -1f, 1f, false);
                                LogFile.Write($"[AllowAnimation] Triggered Eat animation for local player");
                            }
                        }
                        break;
                    case MsgAction.ActionType.OpenBooth:
                        // OpenBooth carries the vendor UID in DwParam.
                        _vendorNpcUID = action.DwParam;
                        // Vending is marked active and the pending start is cleared, because the
                        // booth now exists on the server.
                        _isVending = true;
                        _pendingVendorStart = false; // already in booth
                        LogFile.Write($"[Vendor] Booth created: VendorUID={_vendorNpcUID}, pos=({action.X},{action.Y})");
                        DebugConsole.Instance.Log($"Booth open! VendorUID={_vendorNpcUID}");
                        // Stop moving, face the booth direction and play the wave animation.
                        if (_worldState.LocalPlayer != null)
                        {
                            // The path is cleared and walking stopped before facing East, so
                            // movement does not turn the player away again.
                            _movementController?.ClearPath();
                            _worldState.LocalPlayer.IsMoving = false;
                            _worldState.LocalPlayer.Direction = ConquerAngle.East;
                            _worldState.LocalPlayer.IsWaving = true;
                            // The model's direction is forced as well, so the drawn character
                            // matches the new Direction at once.
                            _characterModelManager?.ForcePlayerDirection(_worldState.LocalPlayer.UID, ConquerAngle.East);
                        }
                        // The setup window opens after the player state is updated, whether or not
                        // a local player exists.
                        _vendorSetupWindow?.Open();
                        break;
                    default:
                        // Unhandled action types are logged with both name and numeric value.
                        DebugConsole.Instance.LogPacket(
                            $"Action: Type={action.Action} ({(int)action.Action}), " +
                            $"UID={action.Identity}, Data={action.Data}, " +
                            $"X={action.X}, Y={action.Y}");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the switch's remaining work for this packet is
                // abandoned.
                DebugConsole.Instance.LogError($"Error parsing Action: {ex.Message}");
            }
        }
    }
}
