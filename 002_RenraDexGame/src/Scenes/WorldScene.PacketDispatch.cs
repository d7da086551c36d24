/*
 * Routes each packet the world scene receives to a handler chosen by its packet type, and draws a
 * status bar while NPC or companion screenshot capture runs. OnPacketReceived reads the type from
 * the reader and calls one handler; unknown types are only logged. Most handlers parse the
 * payload, either field by field from the reader or through a packet class's Parse on the raw
 * buffer, then pass the result to a scene window, overlay or system held in a field. Those targets
 * are null-checked, so a packet that arrives before its window exists is parsed and then dropped.
 * Each handler catches its own exceptions and logs them, so one bad packet does not stop the
 * handling of later ones.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraDex.Core;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Models.Skills;
using RenraDex.Core.Chat;
using RenraDex.Game.Rendering;
using RenraDex.Game.Audio;
using RenraDex.Game.Audio.TTS;
using RenraDex.Game.UI;
using FontStashSharp;

using RenraDex.Game.AI;

namespace RenraDex.Game.Scenes;

/// <summary>
/// Main world scene for gameplay
/// </summary>
public partial class WorldScene : Scene
{
    /// <summary>
    /// Builds one status line from the capture state fields and draws it at the top of the screen.
    /// Nothing is drawn while the state is Idle.
    /// </summary>
    private void DrawNpcScreenshotOverlay(SpriteBatch spriteBatch)
    {
        if (_npcScreenshotState == NpcScreenshotState.Idle)
            return;

        var font = Game.FontSystem.GetFont(20f);
        var viewport = Game.GraphicsDevice.Viewport;
        string status;

        // Done takes priority over the companion flag, so a finished companion run shows the DONE
        // line with the mesh count and not the per-direction progress.
        if (_npcScreenshotState == NpcScreenshotState.Done)
        {
            string mode = _lastCaptureWasCompanion ? "Companion Capture" : "NPC Screenshot Mode";
            status = $"{mode}: DONE ({_npcMeshIds?.Count ?? 0} meshes)";
        }
        else if (_companionCaptureMode)
        {
            int total = _npcMeshIds?.Count ?? 0;
            // An index past the end of the mesh list shows mesh 0 instead of throwing. A null list
            // likewise gives a total of 0.
            int mesh = _npcMeshIds != null && _npcScreenshotIndex < _npcMeshIds.Count ? _npcMeshIds[_npcScreenshotIndex] : 0;
            // A direction index past the end of CompanionCaptureDirs shows Dir-1. The displayed
            // step is the index plus one, out of 8, so index 0 reads as 1/8.
            int dir = _companionDirIndex < CompanionCaptureDirs.Length ? CompanionCaptureDirs[_companionDirIndex] : -1;
            status = $"Capturing Companion {_npcScreenshotIndex + 1}/{total} — Mesh {mesh} Dir{dir} ({_companionDirIndex + 1}/8, frame {_npcScreenshotWaitFrames})";
        }
        else
        {
            int total = _npcMeshIds?.Count ?? 0;
            int mesh = _npcMeshIds != null && _npcScreenshotIndex < _npcMeshIds.Count ? _npcMeshIds[_npcScreenshotIndex] : 0;
            status = $"Capturing NPC {_npcScreenshotIndex + 1}/{total} — Mesh {mesh} (frame {_npcScreenshotWaitFrames})";
        }

        var pixel = Game.Pixel;
        // The translucent 36-pixel backing bar needs the shared pixel texture. The text is still
        // drawn without it, just with no background.
        if (pixel != null)
        {
            spriteBatch.Draw(pixel, new Rectangle(0, 0, viewport.Width, 36), Color.Black * 0.75f);
        }

        font.DrawText(spriteBatch, status, new Vector2(10f, 8f), Color.Yellow);
    }

    /// <summary>
    /// The reader arrives with its type already known, and each handler reads the payload from it
    /// or from its buffer. To support a new message, add a case here. A type with no case is
    /// written to the packet log and otherwise ignored.
    /// </summary>
    private void OnPacketReceived(PacketReader reader)
    {
        ushort packetType = reader.PacketType;

        switch (packetType)
        {
            case PacketType.MSG_APPEARANCE_CAPABILITIES:
                HandleModernAppearanceCapabilities(reader);
                break;
            case PacketType.MSG_APPEARANCE_SNAPSHOT:
                HandleModernAppearanceSnapshot(reader);
                break;
            case PacketType.MSG_USER_SPAWN:
                HandleSpawnPlayer(reader);
                break;
            case PacketType.MSG_MOVE:
                HandleMovement(reader);
                break;
            case PacketType.MSG_TALK:
                HandleMessage(reader);
                break;
            case PacketType.MSG_USER_ATTRIB:
                HandleHeroInfo(reader);
                break;
            case PacketType.MSG_ACTION:
                HandleAction(reader);
                break;
            case PacketType.MSG_ATTACK:
                HandleAttack(reader);
                break;
            case PacketType.MSG_ITEM_INFO:
                HandleItem(reader);
                break;
            case PacketType.MSG_ITEM_USAGE:
                HandleItemUsage(reader);
                break;
            case PacketType.MSG_NPC_INFO:
                HandleNpcSpawn(reader);
                break;
            case PacketType.MSG_NPC_MESH_LIST:
                HandleNpcMeshList(reader);
                break;
            case PacketType.MSG_SOB_NPC_INFO:
                HandleSobNpcSpawn(reader);
                break;
            case PacketType.MSG_NPC_DIALOG:
                HandleNpcDialog(reader);
                break;
            case PacketType.MSG_UPDATE:
                HandleUpdate(reader);
                break;
            case PacketType.MSG_ADDATTRIB:
                HandleAttributeAllot(reader);
                break;
            case PacketType.MSG_FLOOR_ITEM:
                HandleFloorItem(reader);
                break;
            case PacketType.MSG_WAREHOUSE:
                HandleWarehouse(reader);
                break;
            case PacketType.MSG_MAGIC_INFO:
                HandleMagicInfo(reader);
                break;
            case PacketType.MSG_MAGIC_EFFECT:
                HandleSpellAnimation(reader);
                break;
            case PacketType.MSG_MONSTER_ATTACK_INDICATOR:
                HandleMonsterAttackIndicator(reader);
                break;
            case PacketType.MSG_DAY_CYCLE_INFO:
                HandleDayCycleInfo(reader);
                break;
            case PacketType.MSG_MONSTER_LOCATE_RESPONSE:
                HandleMonsterLocateResponse(reader);
                break;
            case PacketType.MSG_CHAT_TOKEN:
                HandleChatToken(reader);
                break;
            case PacketType.MSG_MATERIAL_LOG:
                HandleMaterialLog(reader);
                break;
            case PacketType.MSG_OFFLINE_REWARDS_OFFER:
                HandleOfflineRewardsOffer(reader);
                break;
            case PacketType.MSG_DAILY_REWARDS_OFFER:
                HandleDailyRewardsOffer(reader);
                break;
            case PacketType.MSG_STREAK_LEADERBOARD_RESPONSE:
                HandleStreakLeaderboardResponse(reader);
                break;
            case PacketType.MSG_ACHIEVEMENTS_RESPONSE:
                HandleAchievementsResponse(reader);
                break;
            case PacketType.MSG_QUESTS_RESPONSE:
                HandleQuestsResponse(reader);
                break;
            case PacketType.MSG_RECIPE_CATALOG_RESPONSE:
                HandleRecipeCatalogResponse(reader);
                break;
            case PacketType.MSG_MONSTER_VOICE:
                HandleMonsterVoice(reader);
                break;
            case PacketType.MSG_STRING_PACKET:
                HandleString(reader);
                break;
            case PacketType.MSG_SERVER_INFO:
                HandleServerInfo(reader);
                break;
            case PacketType.MSG_BATTLE_SKILL:
                HandleWeaponSkill(reader);
                break;
            case PacketType.MSG_CIVILIAN_ACTION_RESPONSE:
                HandleCivilianAction(reader);
                break;
            case PacketType.MSG_VOICE_DATA:
                HandleVoiceData(reader);
                break;
            case PacketType.MSG_TRADE:
                HandleTrade(reader);
                break;
            case PacketType.MSG_ITEM_VIEW:
                HandleItemView(reader);
                break;
            case PacketType.MSG_MAP_UPLOAD_ACK:
                HandleMapUploadAck(reader);
                break;
            case PacketType.MSG_ITEM_LOCK:
                HandleItemLock(reader);
                break;
            default:
                DebugConsole.Instance.LogPacket($"World: Unhandled packet {packetType}");
                break;
        }
    }

    /// <summary>
    /// Parsing is done by MsgVoiceData on the whole buffer. The parsed packet is dropped when no
    /// voice chat manager exists.
    /// </summary>
    private void HandleVoiceData(PacketReader reader)
    {
        try
        {
            var voicePacket = MsgVoiceData.Parse(reader.Buffer);
            _voiceChatManager?.ReceiveVoicePacket(voicePacket);
        }
        catch (Exception ex)
        {
            LogFile.Write($"[WorldScene] Error handling VoiceData: {ex.Message}");
        }
    }

    /// <summary>
    /// Plays a voice emote for an NPC at its world position, relative to the local player.
    /// </summary>
    private void HandleMonsterVoice(PacketReader reader)
    {
        try
        {
            // Every field is read before the null checks below. Each read advances the reader, so
            // the field order here must match the payload exactly: uid, UTF-8 name with a 16-bit
            // length, personality byte, then 16-bit X and Y.
            uint npcUid = reader.ReadUInt32();
            ushort nameLen = reader.ReadUInt16();
            byte[] nameBytes = reader.ReadBytes(nameLen);
            string npcName = System.Text.Encoding.UTF8.GetString(nameBytes);
            byte personalityIdx = reader.ReadUInt8();
            ushort worldX = reader.ReadUInt16();
            ushort worldY = reader.ReadUInt16();

            // Without a voice player or a local player there is no listener position, so the emote
            // is skipped.
            if (_monsterVoice == null || _worldState?.LocalPlayer == null)
                return;

            var npcWorld = new Vector2(worldX, worldY);
            var playerWorld = new Vector2(_worldState.LocalPlayer.X, _worldState.LocalPlayer.Y);
            float sfxVol = RenraDex.Game.Audio.SoundManager.Instance.SFXVolume;
            // Play receives both world positions and the current SFX volume, so placement relative
            // to the listener is done inside the voice player.
            _monsterVoice.Play(npcUid, npcName, personalityIdx, npcWorld, playerWorld, sfxVol);
        }
        catch (Exception ex)
        {
            LogFile.Error("[MonsterVoice] handler failed: " + ex.Message);
        }
    }

    private void HandleMapUploadAck(PacketReader reader)
    {
        try
        {
            // ParseAck reads the map id and result from the reader. The ack reaches the map editor
            // panel only if the module and its panel both exist.
            var (mapId, result) = MsgMapUpload.ParseAck(reader);
            _mapEditorModule?.Panel?.HandleUploadAck(mapId, result);
        }
        catch (Exception ex)
        {
            LogFile.Write($"[WorldScene] Error handling MapUploadAck: {ex.Message}");
        }
    }

    /// <summary>
    /// Handles the trade flow driven by the server. A request shows a confirm dialog, and accepting
    /// it sends a request back. A later OpenWindow message opens the window, and the remaining
    /// actions update or close it. DwParam means something different for each action: a player UID,
    /// an amount or an item id.
    /// </summary>
    private void HandleTrade(PacketReader reader)
    {
        try
        {
            var msg = MsgTrade.Parse(reader.Buffer);
            DebugConsole.Instance.LogPacket($"Trade: Action={msg.Action} Param={msg.DwParam}");

            switch (msg.Action)
            {
                case MsgTrade.TradeID.Request:
                {
                    // A player is requesting to trade with us
                    uint fromUID = msg.DwParam;
                    // The sender may not be in the local player list, for example when out of
                    // view. In that case the name falls back to "Player <uid>".
                    var fromPlayer = _worldState.Players.FirstOrDefault(p => p.UID == fromUID);
                    string fromName = fromPlayer?.Name ?? $"Player {fromUID}";
                    _screenNotification?.Show($"{fromName} wants to trade with you!");
                    _tradeConfirmDialog?.Show(
                        $"{fromName} wants to trade with you.\nAccept?",
                        "Trade Request",
                        onConfirm: () =>
                        {
                            // Accepting replies with a trade request naming the sender and records
                            // the partner UID. The window itself opens only when the server
                            // answers with OpenWindow.
                            _networkManager.SendRaw(MsgTrade.CreateTradeRequest(fromUID));
                            _tradePartnerUID = fromUID;
                        },
                        onCancel: () => DebugConsole.Instance.Log($"Trade: Declined request from {fromName}"),
                        yesLabel: "Accept",
                        noLabel: "Decline"
                    );
                    break;
                }

                case MsgTrade.TradeID.OpenWindow:
                {
                    // Both players accepted - open trade window
                    uint partnerUID = msg.DwParam;
                    var partner = _worldState.Players.FirstOrDefault(p => p.UID == partnerUID);
                    string partnerName = partner?.Name ?? $"Player {partnerUID}";
                    // Recording the partner here as well covers the side that sent the first
                    // request. For that side the Request case never ran, so the partner UID was
                    // not set yet.
                    _tradePartnerUID = partnerUID;
                    _tradeSelectMode = false;
                    _tradeWindow?.Show(partnerUID, partnerName);
                    _tradeWindow?.CenterOnScreen(
                        Game.GraphicsDevice.Viewport.Width,
                        Game.GraphicsDevice.Viewport.Height);

                    // Auto-open inventory so player can see and pick items
                    if (_inventoryWindow != null && !_inventoryWindow.IsVisible)
                    {
                        _inventoryWindow.IsVisible = true;
                        _inventoryWindow.PositionTopRight(
                            Game.GraphicsDevice.Viewport.Width,
                            Game.GraphicsDevice.Viewport.Height);
                    }

                    DebugConsole.Instance.Log($"Trade: Window opened with {partnerName}");
                    break;
                }

                case MsgTrade.TradeID.Close:
                    _tradeWindow?.Close();
                    // Clearing the partner UID to 0 and leaving select mode returns the scene to
                    // its no-trade state.
                    _tradePartnerUID = 0;
                    _tradeSelectMode = false;
                    DebugConsole.Instance.Log("Trade: Window closed by server");
                    break;

                case MsgTrade.TradeID.SilverReceived:
                    _tradeWindow?.SetPartnerSilver(msg.DwParam);
                    DebugConsole.Instance.Log($"Trade: Partner offering {msg.DwParam:N0} silver");
                    break;

                case MsgTrade.TradeID.ConquerPointsReceived:
                    _tradeWindow?.SetPartnerConquerPoints(msg.DwParam);
                    DebugConsole.Instance.Log($"Trade: Partner offering {msg.DwParam:N0} CPs");
                    break;

                case MsgTrade.TradeID.ConfirmPartner:
                    _tradeWindow?.SetPartnerConfirmed();
                    DebugConsole.Instance.Log("Trade: Partner confirmed");
                    break;

                case MsgTrade.TradeID.RemoveItem:
                    // RemoveItem takes the item id from DwParam and removes it from the local
                    // player's own offered items.
                    _tradeWindow?.RemoveMyItem(msg.DwParam);
                    DebugConsole.Instance.Log($"Trade: Item {msg.DwParam} removed from trade");
                    // Actions with no case here are ignored without being logged.
                    break;
            }
        }
        catch (Exception ex)
        {
            LogFile.Write($"[Trade] Error handling trade packet: {ex.Message}");
            DebugConsole.Instance.LogError($"Error handling trade: {ex.Message}");
        }
    }

    private void HandleMonsterAttackIndicator(PacketReader reader)
    {
        try
        {
            var packet = MsgMonsterAttackIndicator.Parse(reader.Buffer);
            // Logging happens after the hand-off, so when there is no indicator system the packet
            // is still logged but not acted on.
            _monsterAttackIndicatorSystem?.HandlePacket(packet);

            DebugConsole.Instance.LogPacket(
                $"MonsterAttackIndicator: Monster={packet.MonsterUID} Type={packet.Type} " +
                $"Target=({packet.TargetX},{packet.TargetY})");
        }
        catch (Exception ex)
        {
            LogFile.Write($"[WorldScene] Error handling MonsterAttackIndicator: {ex.Message}");
        }
    }

    /// <summary>
    /// Handle a server-issued chat token and cache it in ChatTokenManager.
    /// </summary>
    private void HandleChatToken(PacketReader reader)
    {
        try
        {
            var packet = MsgChatToken.Parse(reader.Buffer);
            // The token is stored through the static ChatTokenManager and not in a scene field.
            ChatTokenManager.SetToken(packet.Token);
        }
        catch (Exception ex)
        {
            LogFile.Write($"[WorldScene] Error handling ChatToken: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads a material log result field by field in a fixed order: family id, name with a one-byte
    /// length, collected and possible counts, two flag bytes, then two lists. Each list has a
    /// one-byte count followed by entries of a 4-byte item id and a 1-byte flag. The result is
    /// queued on the overlay at a screen position.
    /// </summary>
    private void HandleMaterialLog(PacketReader reader)
    {
        try
        {
            var result = new MaterialLogResult();

            result.FamilyID = reader.ReadUInt32();

            byte nameLen = reader.ReadUInt8();
            // A zero length yields an empty name without calling ReadString.
            result.FamilyName = nameLen > 0 ? reader.ReadString(nameLen) : "";

            result.CollectedCount = reader.ReadUInt8();
            result.TotalPossible = reader.ReadUInt8();
            // Any nonzero byte counts as true for both flags.
            result.FamilyComplete = reader.ReadUInt8() != 0;
            result.FamilyJustCompleted = reader.ReadUInt8() != 0;

            byte obtainedCount = reader.ReadUInt8();
            for (int i = 0; i < obtainedCount; i++)
            {
                uint itemId = reader.ReadUInt32();
                bool dropped = reader.ReadUInt8() != 0;
                result.ObtainedItems.Add((itemId, dropped));
            }

            byte dropCount = reader.ReadUInt8();
            for (int i = 0; i < dropCount; i++)
            {
                uint itemId = reader.ReadUInt32();
                bool obtained = reader.ReadUInt8() != 0;
                result.FamilyDrops.Add((itemId, obtained));
            }

            // The default anchor is the local player's drawn position converted to screen space.
            // With no local player it is the screen origin.
            Vector2 screenPos = _worldState.LocalPlayer != null
                ? WorldToScreen(_worldState.LocalPlayer.VisualX, _worldState.LocalPlayer.VisualY)
                : Vector2.Zero;

            // Optional extension block: tag (4 bytes) + flag (1 byte) + 4 skipped bytes + X (2 bytes) + Y (2 bytes)
            if (reader.Length - reader.Position >= 13 && reader.Length <= reader.Size &&
                reader.ReadUInt32() == 0x544F4F4C && reader.ReadUInt8() == 1)
            {
                reader.ReadUInt32();
                ushort worldX = reader.ReadUInt16();
                ushort worldY = reader.ReadUInt16();
                // When the block is present, the overlay is anchored at the world tile it names
                // and not at the player.
                screenPos = WorldToScreen(worldX, worldY);
            }

            _materialLogOverlay?.Enqueue(result, screenPos);
        }
        catch (Exception ex)
        {
            LogFile.Write($"[WorldScene] Error handling MaterialLog: {ex.Message}");
        }
    }

    private void HandleOfflineRewardsOffer(PacketReader reader)
    {
        try
        {
            // The fields come in this order: 32-bit gold, 64-bit exp, 32-bit duration in seconds.
            // The duration becomes a TimeSpan for the window, so 3600 becomes one hour.
            uint gold = reader.ReadUInt32();
            ulong exp = reader.ReadUInt64();
            uint durationSec = reader.ReadUInt32();
            LogFile.Write($"[WorldScene] OfflineRewards offer: gold={gold} exp={exp} duration={durationSec}s");
            _offlineRewardsWindow?.Show(gold, exp, TimeSpan.FromSeconds(durationSec));
        }
        catch (Exception ex)
        {
            LogFile.Error($"[WorldScene] Error handling OfflineRewardsOffer: {ex.Message}");
        }
    }

    private void HandleDailyRewardsOffer(PacketReader reader)
    {
        try
        {
            // The header is two 32-bit streak values followed by three bytes: multiplier, pending
            // day and day count.
            uint streak = reader.ReadUInt32();
            uint maxStreak = reader.ReadUInt32();
            byte multiplier = reader.ReadUInt8();
            byte pendingDay = reader.ReadUInt8();
            // The day count is a byte, so at most 255 days are read. Each day takes 16 bytes: 4
            // for gold, 8 for exp and 4 for CPs.
            byte dayCount = reader.ReadUInt8();

            // The list capacity is set to the count read, so the list does not grow during the
            // loop.
            var days = new List<MsgDailyRewards.DayReward>(dayCount);
            for (int i = 0; i < dayCount; i++)
            {
                uint gold = reader.ReadUInt32();
                ulong exp = reader.ReadUInt64();
                uint cps = reader.ReadUInt32();
                days.Add(new MsgDailyRewards.DayReward(gold, exp, cps));
            }

            var offer = new MsgDailyRewards.Offer(streak, maxStreak, multiplier, pendingDay, days);
            LogFile.Write($"[WorldScene] DailyRewards offer: streak={streak} max={maxStreak} mult=x{multiplier} pending=day{pendingDay}");
            _dailyRewardsWindow?.Show(offer);
        }
        catch (Exception ex)
        {
            LogFile.Error($"[WorldScene] Error handling DailyRewardsOffer: {ex.Message}");
        }
    }

    private void HandleStreakLeaderboardResponse(PacketReader reader)
    {
        try
        {
            uint ownRank = reader.ReadUInt32();
            uint ownStreak = reader.ReadUInt32();
            // At most 255 entries. Each entry is rank, streak and a name whose length fits in one
            // byte.
            byte entryCount = reader.ReadUInt8();

            var entries = new List<MsgStreakLeaderboard.Entry>(entryCount);
            for (int i = 0; i < entryCount; i++)
            {
                uint rank = reader.ReadUInt32();
                uint streak = reader.ReadUInt32();
                byte nameLen = reader.ReadUInt8();
                // A zero name length gives an empty name without calling ReadString.
                string name = nameLen > 0 ? reader.ReadString(nameLen) : "";
                entries.Add(new MsgStreakLeaderboard.Entry(rank, streak, name));
            }

            var resp = new MsgStreakLeaderboard.Response(ownRank, ownStreak, entries);
            LogFile.Write($"[WorldScene] LeaderboardResponse: rank={ownRank} ownStreak={ownStreak} entries={entryCount}");
            _streakLeaderboardWindow?.Show(resp);
        }
        catch (Exception ex)
        {
            LogFile.Error($"[WorldScene] Error handling StreakLeaderboardResponse: {ex.Message}");
        }
    }

    private void HandleAchievementsResponse(PacketReader reader)
    {
        try
        {
            // Achievements and quests both go to the quests window, through separate apply
            // methods.
            var resp = RenraDex.Core.Network.Packets.MsgAchievements.ParseResponse(reader.Buffer);
            LogFile.Write($"[WorldScene] AchievementsResponse: rows={resp.Rows.Count} gold={resp.OwnGold} cps={resp.OwnCps}");
            _questsWindow?.ApplyAchievementsResponse(resp);
        }
        catch (Exception ex)
        {
            LogFile.Error($"[WorldScene] Error handling AchievementsResponse: {ex.Message}");
        }
    }

    private void HandleQuestsResponse(PacketReader reader)
    {
        try
        {
            var resp = RenraDex.Core.Network.Packets.MsgQuests.ParseResponse(reader.Buffer);
            LogFile.Write($"[WorldScene] QuestsResponse: active={resp.Active.Count} avail={resp.Available.Count} done={resp.Completed.Count}");
            _questsWindow?.ApplyQuestsResponse(resp);
        }
        catch (Exception ex)
        {
            LogFile.Error($"[WorldScene] Error handling QuestsResponse: {ex.Message}");
        }
    }

    private void HandleRecipeCatalogResponse(PacketReader reader)
    {
        try
        {
            var resp = RenraDex.Core.Network.Packets.MsgRecipeCatalog.ParseResponse(reader.Buffer);
            LogFile.Write($"[WorldScene] RecipeCatalogResponse: category={resp.Category} page={resp.Page} recipes={resp.Recipes.Count} total={resp.TotalAvailable}");
            // The catalog page goes to the static RecipeCatalogCache and not to a window, so it is
            // stored even when no catalog UI is open.
            RenraDex.Game.Content.RecipeCatalogCache.ApplyResponse(resp);
        }
        catch (Exception ex)
        {
            LogFile.Error($"[WorldScene] Error handling RecipeCatalogResponse: {ex.Message}");
        }
    }

    private void HandleMonsterLocateResponse(PacketReader reader)
    {
        try
        {
            var resp = RenraDex.Core.Network.Packets.MsgMonsterLocate.Parse(reader.Buffer);
            // Each locate status gets a text colour. NotOnMap and NotVisible share the same red,
            // and any other status gets light grey.
            var color = resp.Status switch
            {
                RenraDex.Core.Network.Packets.MonsterLocateStatus.Found => new Color(120, 230, 140),
                RenraDex.Core.Network.Packets.MonsterLocateStatus.NearbyHint => new Color(230, 210, 110),
                RenraDex.Core.Network.Packets.MonsterLocateStatus.SameMapOutOfRange => new Color(180, 150, 230),
                RenraDex.Core.Network.Packets.MonsterLocateStatus.NotOnMap => new Color(230, 120, 120),
                RenraDex.Core.Network.Packets.MonsterLocateStatus.NotVisible => new Color(230, 120, 120),
                _ => new Color(230, 230, 230),
            };
            _monsterLocatorWindow?.SetResult(resp.Message, color);
            // The message is shown both in the locator window and as an on-screen notification.
            _screenNotification?.Show(resp.Message);
        }
        catch (Exception ex)
        {
            LogFile.Write($"[WorldScene] Error handling MonsterLocate: {ex.Message}");
            // On failure, only the locator window receives a fixed error text, in the same red
            // used for the not-found statuses. No screen notification is shown.
            _monsterLocatorWindow?.SetResult(
                "Server error while locating monster.",
                new Color(230, 120, 120));
        }
    }

    private void HandleDayCycleInfo(PacketReader reader)
    {
        try
        {
            var packet = MsgDayCycleInfo.Parse(reader.Buffer);
            // The clock is updated first, then background music is switched to the packet's
            // current time of day. Music follows even when no clock exists.
            _dayCycleClock?.UpdateFromPacket(packet);
            BGMSystem.Instance.SetTimeOfDay(packet.CurrentTimeOfDay);

            LogFile.Write($"[DayCycleInfo] TimeOfDay={packet.CurrentTimeOfDayName} Elapsed={packet.ElapsedSecondsInPhase}s " +
                $"Durations: Sunrise={packet.SunriseDurationMinutes}min Day={packet.DayDurationMinutes}min " +
                $"Dusk={packet.DuskDurationMinutes}min Night={packet.NightDurationMinutes}min " +
                $"CurrentPhaseDuration={packet.CurrentPhaseDurationMinutes}min Remaining={packet.RemainingSecondsInPhase}s Enabled={packet.IsEnabled}");
            DebugConsole.Instance.LogPacket($"DayCycleInfo: TimeOfDay={packet.CurrentTimeOfDayName} Elapsed={packet.ElapsedSecondsInPhase}s Enabled={packet.IsEnabled}");
        }
        catch (Exception ex)
        {
            LogFile.Write($"[WorldScene] Error handling DayCycleInfo: {ex.Message}");
        }
    }

    private void HandleSpawnPlayer(PacketReader reader)
    {
        try
        {
            var packet = MsgSpawnPlayer.Parse(reader.Buffer);
            // The world state creates or updates the entity from the parsed packet and returns it.
            var player = _worldState.SpawnPlayer(packet);

            // For monsters, use their actual Mesh to load HP from config
            if (player.IsMonster && _characterModelManager != null)
            {
                // Config lookup by mesh. Unknowns fall back to 100.
                var monsterConfig = _characterModelManager.GetMonsterConfig(player.Name, (int)player.Mesh);
                int actualMaxHP = monsterConfig?.MaxLife ?? 100;
                player.MaxHitPoints = (uint)actualMaxHP;
                player.HitPoints = (uint)actualMaxHP;
                LogFile.Write($"[SpawnPlayer] Monster {player.Name} HP initialized to {actualMaxHP}");
            }

            DebugConsole.Instance.LogPacket($"Spawned player: {player.Name} (UID={player.UID}) at ({player.X}, {player.Y})");
        }
        catch (Exception ex)
        {
             DebugConsole.Instance.LogError($"Error parsing SpawnPlayer: {ex.Message}");
        }
    }

    private void HandleMovement(PacketReader reader)
    {
        try
        {
            // The full buffer is parsed before the local-player check, so a malformed packet is
            // logged as an error even when it is the local player's own echo.
            var packet = MsgWalk.Parse(reader.Buffer);
            
            // Only remote entities are moved here; the local player's own movement is ignored
            if (packet.UID != _worldState.LocalPlayer?.UID)
            {
                // Log direction mapping for bots/civilians
                if (packet.UID >= 2000000)
                {
                     LogFile.Write($"[Movement] Bot/Civilian UID={packet.UID} Dir={packet.Direction} Running={packet.Running} (Walk=0, Run=1, Steed=9)");
                }

                // Shift the server direction by one step to match the client's animation direction mapping.
                uint originalDir = packet.Direction;
                // Directions 0 to 7 are shifted back one step, wrapping within the low three bits:
                // 3 becomes 2, and 0 becomes 7. Values of 8 or more are passed through unchanged.
                if (originalDir < 8) { packet.Direction = (originalDir + 7) & 7; }
                _worldState.HandleMovement(packet);
                // A movement-driven mount must not inherit a fixed one-way
                // mirror from an old static MsgAction idle override.
                if (packet.Running != 9)
                    LiveCompanionFacing.RestoreMovementHeading(_worldState.GetPlayer(packet.UID), originalDir);
            }
        }
        catch (Exception ex)
        {
             DebugConsole.Instance.LogError($"Error parsing Movement: {ex.Message}");
        }
    }

    private void HandleMessage(PacketReader reader)
    {
        try
        {
            var msg = MsgMessage.Parse(reader.Buffer);
            DebugConsole.Instance.LogPacket($"Chat: [{msg.Mode}] {msg.From}: {msg.Message}");
            
            // Add to Chat UI
            _chatManager.AddMessage(msg);

            // Center broadcast: Mode 2017 with non-empty text.
            if ((int)msg.Mode == (int)ChatMode.CenterBroadcast && !string.IsNullOrWhiteSpace(msg.Message))
            {
                _centerBroadcastText = msg.Message;
                _centerBroadcastTimer = CenterBroadcastDuration;
            }
            // Center top message: Mode 2011 with non-empty text.
            else if ((int)msg.Mode == (int)ChatMode.CenterTopMessage && !string.IsNullOrWhiteSpace(msg.Message))
            {
                _centerTopText = msg.Message;
                _centerTopTimer = CenterTopDuration;
            }

            // Create Chat Bubble if target UID is set
            if (msg.MessageUID1 != 0 && !string.IsNullOrEmpty(msg.Message))
            {
                // Only show for nearby chat types
                if ((int)msg.Mode == (int)ChatMode.Talk || // Local chat
                    (int)msg.Mode == (int)ChatMode.Normal || // Nearby chat
                    (int)msg.Mode == (int)ChatMode.Trade || // Trade shout (2003)
                    (int)msg.Mode == (int)ChatMode.Yell || // Shout (2004)
                    (int)msg.Mode == (int)ChatMode.Dialog) // NPC dialog
                {
                    // Font size and bubble width scale with the render scale. At scale 1.5 the
                    // font is 21 and the width 300.
                    float scale = PerformanceSettings.RenderScaleFloat;
                    var chatFont = Game.CinzelFontSystem.GetFont(14 * scale);
                    _chatBubbleDisplay.AddBubble(msg.MessageUID1, msg.Message, chatFont, 200 * scale);

                    // Mode 2001 lines only get the bubble; other modes from civilians may also be spoken.
                    if ((int)msg.Mode != (int)ChatMode.Normal)
                    {
                        var speaker = _worldState.GetPlayer(msg.MessageUID1);
                        if (speaker != null && speaker.IsCivilian)
                        {
                            // A missing local player counts as UID 0. A master UID of 0 means the
                            // companion has no owner, so it is not treated as owned by someone
                            // else.
                            uint localTtsUID = _worldState.LocalPlayer?.UID ?? 0;

                            // Companions owned by another player stay silent here.
                            bool ownedCompanionSpeaker = speaker.IsCompanion &&
                                                         speaker.CivilianMasterUID != 0 &&
                                                         speaker.CivilianMasterUID != localTtsUID;
                            bool speakerTransformed = speaker.TransformationID > 0;
                            if (ownedCompanionSpeaker || speakerTransformed)
                            {
                                // Owned companion and/or transformed monster: never
                                // play canned civilian/channel TTS.
                            }
                            else if (speaker.IsCompanion &&
                                     _serverTTSService != null &&
                                     _serverTTSService.IsInitialized &&
                                     ServerTTSService.IsSupported((int)speaker.Mesh))
                            {
                                // Companion line -> server TTS.
                                _ = PlayCompanionReactionTTS(msg.Message, (int)speaker.Mesh);
                            }
                            else if (_civilianChatterSystem != null)
                            {
                                _civilianChatterSystem.SpeakMessage(speaker.UID, speaker.Body, msg.Message);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
             DebugConsole.Instance.LogError($"Error parsing Message: {ex.Message}");
        }
    }

    /// <summary>
    /// Plays a TTS line for a companion's chat message through the server TTS service.
    /// </summary>
    private async Task PlayCompanionReactionTTS(string text, int npcMesh)
    {
        try
        {
            await _serverTTSService!.SpeakAsync(text, npcMesh);
        }
        catch (Exception ex)
        {
            LogFile.Write("[CompanionTTS] Error: " + ex.Message);
        }
    }
}
