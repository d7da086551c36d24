// Stand-in for the game server's world: map entry and spawns (MsgAction SetLocation, MsgSpawnPlayer,
// MsgNpcInfo, MsgSobNpcInfo), walking and jumping (MsgWalk, MsgAction Jump), chat (MsgMessage),
// items and a shop (MsgItemUsage, MsgItem, MsgItemView, MsgUpdate) and the chat token.
using RenraDex.Core;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Stubs.GameServer;

public sealed partial class GameServer
{
    /// <summary>How long a companion-chat token stays valid.</summary>
    private static readonly TimeSpan TokenLife = TimeSpan.FromHours(12);

    /// <summary>The other connections whose characters stand in the world (on the same map when asked).</summary>
    private IEnumerable<GameConnection> Others(GameConnection self, bool sameMap) =>
        _connections.Keys.Where(c => c != self && c.InWorld && c.Character != null &&
                                     (!sameMap || c.Character.MapId == self.Character!.MapId));

    private void HandleAction(GameConnection connection, MsgAction action)
    {
        var character = connection.Character;
        if (character == null)
            return;
        switch (action.Action)
        {
            case MsgAction.ActionType.SetLocation:
                EnterMap(connection, character);
                break;
            case MsgAction.ActionType.CompleteLogin:
                int count = Others(connection, false).Count() + 1;
                connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem,
                    $"Welcome, {character.Name}. {count} player(s) in the world."));
                break;
            case MsgAction.ActionType.Jump:
                int dx = action.JumpTargetX - character.X, dy = action.JumpTargetY - character.Y;
                if (Math.Max(Math.Abs(dx), Math.Abs(dy)) > _world.MaxJump)
                {
                    // Too far: the client is put back where the server has it.
                    connection.Send(Location(character, MsgAction.ActionType.SetLocation));
                    break;
                }
                _store.Update(() => (character.X, character.Y) = (action.JumpTargetX, action.JumpTargetY));
                action.ObjId = character.Uid;
                Broadcast(connection, action.ToBytes(), sameMap: true);
                break;
            case MsgAction.ActionType.ChangeDirection:
                action.ObjId = character.Uid;
                Broadcast(connection, action.ToBytes(), sameMap: true);
                break;
            default:
                if (!HandleNpcAction(connection, action) && !HandleCombatAction(connection, action) && !HandleGmAction(connection, action))
                    LogFile.Write($"[GameServer] Action {action.Action} from {character.Name} not handled by the stand-in");
                break;
        }
    }

    /// <summary>SetLocation: places the character and sends it the map's NPCs, players, its items, stats and chat token.</summary>
    private void EnterMap(GameConnection connection, StubCharacter character, MsgAction.ActionType arrival = MsgAction.ActionType.SetLocation)
    {
        connection.Send(Location(character, arrival));
        connection.InWorld = true;
        if (character.MapId == _world.MapId)
        {
            foreach (var npc in _world.Npcs)
                connection.Send(ServerPackets.NpcInfo(npc));
            foreach (var npc in _world.SobNpcs)
                connection.Send(ServerPackets.SobNpcInfo(npc));
        }
        foreach (var other in Others(connection, sameMap: true))
            connection.Send(ServerPackets.SpawnPlayer(other.Character!, 0));
        Broadcast(connection, ServerPackets.SpawnPlayer(character, 0), sameMap: true);
        foreach (var item in character.Items)
            connection.Send(ServerPackets.Item(item, MsgItem.ItemMode.AddItem));
        connection.Send(ServerPackets.Update(character.Uid,
            [(MsgUpdate.DataType.Money, character.Money),
            (MsgUpdate.DataType.Hitpoints, ServerPackets.MaxHitPoints(character)),
            (MsgUpdate.DataType.MaxHitpoints, ServerPackets.MaxHitPoints(character)),
            (MsgUpdate.DataType.Level, character.Level), .. ServerPackets.CombatStats(character)]));
        connection.Send(ServerPackets.ChatToken(ChatTokens.Issue(StubStore.TokenSecret(_store.Folder), character.Uid, character.Name, TokenLife)));
        EnterMapNpcs(connection, character);
        EnterMapCombat(connection, character);
        EnterMapGm(connection, character);
        _store.WritePlayerCount(Others(connection, false).Count() + 1);
    }

    private static byte[] Location(StubCharacter character, MsgAction.ActionType type) => new MsgAction
    {
        ObjId = character.Uid, DwParam = character.MapId, Action = type,
        X = character.X, Y = character.Y, Timestamp = (uint)Environment.TickCount,
    }.ToBytes();

    /// <summary>MsgWalk: one step in the sent direction, passed on to the players around.</summary>
    private void HandleWalk(GameConnection connection, byte[] packet)
    {
        var character = connection.Character;
        if (character == null || !connection.InWorld)
            return;
        var walk = MsgWalk.Parse(packet);
        // The client sends its direction turned one step on (d + 1) & 7; turning it back gives
        // the direction its step tables use.
        uint direction = walk.Direction < 8 ? (walk.Direction + 7) & 7 : walk.Direction;
        bool mounted = walk.Running == MsgWalk.Steed;
        _store.Update(() =>
        {
            character.X = (ushort)(character.X + MsgWalk.GetDeltaX(direction, mounted));
            character.Y = (ushort)(character.Y + MsgWalk.GetDeltaY(direction, mounted));
        });
        var relay = (byte[])packet.Clone();
        BitConverter.GetBytes(character.Uid).CopyTo(relay, 8);
        Broadcast(connection, relay, sameMap: true);
    }

    /// <summary>MsgMessage: whispers go to the named player, talk to the map, other channels to everyone.</summary>
    private void HandleChat(GameConnection connection, MsgMessage message)
    {
        var character = connection.Character;
        if (character == null)
            return;
        message.From = character.Name;
        message.MessageUID1 = character.Uid;
        if (message.Mode == MsgMessage.ChatMode.Whisper)
        {
            var target = Others(connection, false).FirstOrDefault(c => c.Character!.Name == message.To);
            if (target != null)
                target.Send(message.ToBytes());
            else
                connection.Send(ServerPackets.Message(MsgMessage.ChatMode.Whisper, $"{message.To} is not online.", "SYSTEM", character.Name));
            return;
        }
        if (HandleGmChat(connection, message))
            return;
        Broadcast(connection, message.ToBytes(), sameMap: message.Mode == MsgMessage.ChatMode.Talk);
    }

    /// <summary>MsgItemUsage: equip, unequip, ping, a shop's list, buying and selling.</summary>
    private void HandleItemUsage(GameConnection connection, MsgItemUsage usage)
    {
        var character = connection.Character;
        if (character == null)
            return;
        switch (usage.Action)
        {
            case MsgItemUsage.UsageType.Equip when usage.dwParam is >= 1 and <= 12:
            {
                var item = character.Items.FirstOrDefault(i => i.Uid == usage.ItemUID && i.Position == 0);
                if (item == null)
                    return;
                _store.Update(() =>
                {
                    foreach (var worn in character.Items.Where(i => i.Position == usage.dwParam))
                        worn.Position = 0;
                    item.Position = (ushort)usage.dwParam;
                });
                connection.Send(Usage(usage.ItemUID, usage.dwParam, usage.Action));
                Broadcast(connection, ServerPackets.SpawnPlayer(character, 0), sameMap: true);
                break;
            }
            case MsgItemUsage.UsageType.Unequip:
            {
                var item = character.Items.FirstOrDefault(i => i.Position == usage.dwParam && usage.dwParam != 0);
                if (item == null)
                    return;
                _store.Update(() => item.Position = 0);
                connection.Send(Usage(item.Uid, usage.dwParam, usage.Action));
                Broadcast(connection, ServerPackets.SpawnPlayer(character, 0), sameMap: true);
                break;
            }
            case MsgItemUsage.UsageType.Ping:
                connection.Send(Usage(0, 0, usage.Action));
                break;
            case MsgItemUsage.UsageType.ShowVendingList when _world.Npcs.Any(n => n.Uid == usage.ItemUID):
            {
                var shop = _world.Npcs.First(n => n.Uid == usage.ItemUID);
                for (int i = 0; i < shop.Goods.Count; i++)
                    connection.Send(ServerPackets.ItemView(shop.Uid * 100 + (uint)i, shop.Uid, shop.Goods[i].Price, shop.Goods[i].ItemId));
                break;
            }
            case MsgItemUsage.UsageType.BuyItem:
            {
                var good = _world.Npcs.FirstOrDefault(n => n.Uid == usage.ItemUID)?.Goods.FirstOrDefault(g => g.ItemId == usage.dwParam);
                uint amount = Math.Clamp(usage.dwExtraInfo, 1u, 40u);
                if (good == null)
                    return;
                if (character.Money < good.Price * amount)
                {
                    connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, $"Not enough silver: {good.Price * amount} needed."));
                    return;
                }
                _store.Update(() => character.Money -= good.Price * amount);
                for (int i = 0; i < amount; i++)
                    connection.Send(ServerPackets.Item(GiveItem(character, good.ItemId, "buy", $"bought from NPC {usage.ItemUID} for {good.Price}"), MsgItem.ItemMode.AddItem));
                connection.Send(ServerPackets.Update(character.Uid, (MsgUpdate.DataType.Money, character.Money)));
                break;
            }
            case MsgItemUsage.UsageType.SellItem:
            {
                var shop = _world.Npcs.FirstOrDefault(n => n.Uid == usage.ItemUID);
                var item = character.Items.FirstOrDefault(i => i.Uid == usage.dwParam && i.Position == 0);
                if (shop == null || item == null)
                    return;
                // A shop pays half its own price for what it sells, and 1 silver for anything else.
                uint price = Math.Max(1, (shop.Goods.FirstOrDefault(g => g.ItemId == item.ItemId)?.Price ?? 0) / 2);
                _store.Update(() =>
                {
                    character.Items.Remove(item);
                    character.Money += price;
                });
                _store.AppendForgeLog("sell", item.Uid, character, $"sold to NPC {shop.Uid} for {price}");
                connection.Send(Usage(item.Uid, price, usage.Action));
                connection.Send(ServerPackets.Update(character.Uid, (MsgUpdate.DataType.Money, character.Money)));
                break;
            }
            default:
                if (!HandleNpcItemUsage(connection, usage) && !HandleCombatItemUsage(connection, usage))
                    LogFile.Write($"[GameServer] Item usage {usage.Action} not handled by the stand-in");
                break;
        }
    }

    private static byte[] Usage(uint itemUid, uint param, MsgItemUsage.UsageType action)
    {
        var w = new PacketWriter(MsgItemUsage.PacketId);
        w.Write(itemUid);
        w.Write(param);
        w.Write((uint)action);
        w.Write((uint)Environment.TickCount);
        return w.Finalize();
    }

    private void Broadcast(GameConnection from, byte[] packet, bool sameMap)
    {
        foreach (var other in Others(from, sameMap))
            other.Send(packet);
    }

    /// <summary>Sends the packet to the connection and to the players on its map.</summary>
    private void SendMap(GameConnection connection, byte[] packet)
    {
        connection.Send(packet);
        Broadcast(connection, packet, sameMap: true);
    }

    /// <summary>A player leaving: the others drop it, and the server list's count goes down.</summary>
    private void Leave(GameConnection connection)
    {
        if (!connection.InWorld || connection.Character == null)
            return;
        connection.InWorld = false;
        LeaveCombat(connection);
        LeaveNpcs(connection);
        Broadcast(connection, ServerPackets.RemoveEntity(connection.Character.Uid), sameMap: true);
        _store.WritePlayerCount(_connections.Keys.Count(c => c.InWorld));
    }
}
