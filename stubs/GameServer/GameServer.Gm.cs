// Stand-in for the game server's answers to GM commands, the map editor's uploads and NPC edits, and portals.
// A moderator (StubAccount.Permission 2 or more, --moderator) gets permission 2 in MsgHeroInfo and the
// [GM] tag in its character's name, which the game's GM window and map editor read. Maps are the
// uploaded ones in the data folder's maps/, else the game's shipped ones copied beside the stand-in.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using RenraDex.Core;
using RenraDex.Core.Maps;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Stubs.GameServer;

public sealed partial class GameServer
{
    private readonly ConcurrentDictionary<uint, MapData?> _maps = new();
    private readonly ConditionalWeakTable<GameConnection, MapUpload> _uploads = new();

    /// <summary>A map upload under way: its BEGIN fields and the chunks received so far.</summary>
    private sealed record MapUpload(uint MapId, int TotalSize, byte[][] Chunks, byte[] Md5);

    private static bool IsModerator(GameConnection connection) => connection.Account?.Permission >= 2;

    /// <summary>The map the stand-in knows by id, or null when none is uploaded or shipped.</summary>
    private MapData? Map(uint mapId) => _maps.GetOrAdd(mapId, id =>
        new[] { Path.Combine(_store.Folder, "maps", $"map{id}.map"), Path.Combine(AppContext.BaseDirectory, "Maps", $"map{id}.map") }
            .Where(File.Exists).Select(MapSerializer.Load).FirstOrDefault());

    /// <summary>A moderator's character carries the [GM] tag in its name: the map editor opens for that name alone.</summary>
    private void TagModerator(StubAccount account)
    {
        var character = account.Character;
        if (account.Permission >= 2 && character != null && !character.Name.Contains("[GM]") && !character.Name.Contains("[PM]"))
            _store.Update(() => character.Name += "[GM]");
    }

    /// <summary>Packets of this area by type; false when the type is not one of them.</summary>
    private bool HandleGmPacket(GameConnection connection, GamePackets type, byte[] packet)
    {
        switch (type)
        {
            case GamePackets.MsgMapUpload: HandleMapUpload(connection, packet); return true;
            case GamePackets.MsgNpcInfo: HandleNpcEdit(connection, packet); return true;
            default: return false;
        }
    }

    /// <summary>MsgAction requests of this area; false when the action is not one of them.</summary>
    private bool HandleGmAction(GameConnection connection, MsgAction action)
    {
        if (action.Action != MsgAction.ActionType.ChangeMap)
            return false;
        // The portal is looked up where the server has the character, the way the game finds it
        // (MapLoader.GetTeleportAt: the nearest enabled zone whose centre lies within 2 cells).
        // With none, no answer: the game's own wait times out and fades back in.
        var character = connection.Character!;
        float Distance(Teleport t) => MathF.Pow(character.X - (t.X + t.Width / 2f), 2) + MathF.Pow(character.Y - (t.Y + t.Height / 2f), 2);
        var portal = Map(character.MapId)?.Teleports.Teleports.Where(t => t.Enabled && Distance(t) <= 4f).MinBy(Distance);
        if (portal == null || Map((uint)portal.TargetMapId) == null)
        {
            LogFile.Write($"[GameServer] {character.Name} asks for a map change at ({character.X}, {character.Y}) on map {character.MapId}: no portal leads on");
            return true;
        }
        Travel(connection, (uint)portal.TargetMapId, (ushort)portal.TargetX, (ushort)portal.TargetY);
        LogFile.Write($"[GameServer] {character.Name} takes portal {portal.Id} to map {character.MapId} ({character.X}, {character.Y})");
        return true;
    }

    /// <summary>What this area sends when a character enters a map.</summary>
    private void EnterMapGm(GameConnection connection, StubCharacter character) { }

    /// <summary>Moves a character to a map cell: the players it leaves drop it, its client gets the Teleport and the map.</summary>
    private void Travel(GameConnection connection, uint mapId, ushort x, ushort y)
    {
        var character = connection.Character!;
        Broadcast(connection, ServerPackets.RemoveEntity(character.Uid), sameMap: true);
        _store.Update(() => (character.MapId, character.X, character.Y) = (mapId, x, y));
        EnterMap(connection, character, MsgAction.ActionType.Teleport);
    }

    /// <summary>The text of a travel refused, or null when the cell is on a known map and walkable.</summary>
    private string? TravelRefusal(uint mapId, int x, int y) =>
        Map(mapId) is not { } map ? $"Map {mapId} is not on this server." :
        !map.Walkable.IsWalkable(x, y) ? $"Map {mapId} has no walkable cell at ({x}, {y})." : null;

    private static void Reply(GameConnection connection, string text) =>
        connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, text));

    /// <summary>GM chat commands; true when the message was one and is not passed on as chat.</summary>
    private bool HandleGmChat(GameConnection connection, MsgMessage message)
    {
        if (!message.Message.StartsWith('!') || !IsModerator(connection))
            return false;
        var character = connection.Character!;
        var words = message.Message.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        uint Number(int i) => i < words.Length && uint.TryParse(words[i], out uint n) ? n : 0;
        var named = words.Length > 1 ? Others(connection, false).FirstOrDefault(c => c.Character!.Name.Equals(words[1], StringComparison.OrdinalIgnoreCase)) : null;
        string? refusal;
        LogFile.Write($"[GameServer] GM command from {character.Name}: {message.Message}");
        switch (words[0].ToLowerInvariant())
        {
            case "!rev" when character.HitPoints <= 0:
                SendRevive(connection, character);
                goto case "!life";
            case "!life":
            case "!rev":
                character.HitPoints = ServerPackets.MaxHitPoints(character);
                connection.Send(ServerPackets.Update(character.Uid, (MsgUpdate.DataType.Hitpoints, (ulong)character.HitPoints)));
                Reply(connection, $"Hit points restored: {character.HitPoints} / {character.HitPoints}.");
                break;
            case "!tele":
                if ((refusal = TravelRefusal(Number(1), (int)Number(2), (int)Number(3))) != null)
                {
                    Reply(connection, refusal);
                    break;
                }
                Reply(connection, $"Travelling to map {Number(1)} ({Number(2)}, {Number(3)}).");
                Travel(connection, Number(1), (ushort)Number(2), (ushort)Number(3));
                break;
            case "!scroll" when words.Length > 1 && words[1] == "tc":
                Reply(connection, $"Travelling to the arrival point of map {_world.MapId}.");
                Travel(connection, _world.MapId, _world.X, _world.Y);
                break;
            case "!scroll":
                Reply(connection, "This server has an arrival point on map " + _world.MapId + " (tc) alone.");
                break;
            case "!trace" or "!bring" or "!kick" when named == null:
                Reply(connection, $"Nobody named {(words.Length > 1 ? words[1] : "")} is online.");
                break;
            case "!trace":
                Reply(connection, $"Travelling to {named!.Character!.Name}.");
                Travel(connection, named.Character.MapId, named.Character.X, named.Character.Y);
                break;
            case "!bring":
                Reply(connection, $"{named!.Character!.Name} is brought to you.");
                Travel(named, character.MapId, character.X, character.Y);
                break;
            case "!kick":
                Reply(connection, $"{named!.Character!.Name} is disconnected.");
                named.Dispose();
                break;
            case "!item" when Number(1) != 0:
                uint count = Math.Clamp(Number(7), 1u, 40u);
                for (int i = 0; i < count; i++)
                    connection.Send(ServerPackets.Item(GiveItem(character, Number(1), "gm", "created by a GM command"), MsgItem.ItemMode.AddItem));
                Reply(connection, $"Created {count} x item {Number(1)}.");
                break;
            case "!clear":
                var bag = character.Items.Where(i => i.Position == 0).ToList();
                _store.Update(() => character.Items.RemoveAll(bag.Contains));
                // The game takes an item out of its bag on a sale's confirmation.
                foreach (var item in bag)
                    connection.Send(Usage(item.Uid, 0, MsgItemUsage.UsageType.SellItem));
                Reply(connection, $"Inventory cleared: {bag.Count} item(s) removed.");
                break;
            case "!body" when Bodies.Contains((ushort)Number(1)):
                _store.Update(() => character.Body = (ushort)Number(1));
                SendMap(connection, ServerPackets.Update(character.Uid, (MsgUpdate.DataType.Mesh, character.Mesh)));
                Reply(connection, $"Body changed to {character.Body}.");
                break;
            case "!gmequip":
                // Free equipment lasts the session; the stand-in sets no equipment requirements to skip.
                if (words.Length > 1 && words[1] is "on" or "off")
                    character.FreeEquipment = words[1] == "on";
                Reply(connection, "Free equipment is " + (character.FreeEquipment ? "on." : "off."));
                break;
            case "!money":
                _store.Update(() => character.Money = Number(1));
                connection.Send(ServerPackets.Update(character.Uid, (MsgUpdate.DataType.Money, character.Money)));
                Reply(connection, $"Silver set to {character.Money}.");
                break;
            case "!map":
                Reply(connection, $"Map {character.MapId} at ({character.X}, {character.Y}), {Others(connection, true).Count() + 1} player(s) here, " +
                    $"portals: {string.Join(", ", Map(character.MapId)?.Teleports.Teleports.Select(t => $"({t.X}, {t.Y}) to map {t.TargetMapId}") ?? [])}.");
                break;
            case "!online":
                Reply(connection, "Online: " + string.Join(", ", _connections.Keys.Where(c => c.InWorld).Select(c => c.Character!.Name)));
                break;
            case "!bc":
                foreach (var other in _connections.Keys.Where(c => c.InWorld))
                    other.Send(ServerPackets.Message(MsgMessage.ChatMode.GmBroadcast, message.Message[3..].Trim()));
                break;
            default:
                Reply(connection, $"{message.Message} is not kept by this stand-in.");
                break;
        }
        return true;
    }

    /// <summary>MsgMapUpload from the map editor: BEGIN, then the chunks; the last one is answered with the ack the panel waits for.</summary>
    private void HandleMapUpload(GameConnection connection, byte[] packet)
    {
        using var reader = new PacketReader(packet);
        var sub = (MsgMapUpload.SubAction)reader.ReadUInt8();
        uint mapId = reader.ReadUInt32();
        if (!IsModerator(connection))
        {
            if (sub == MsgMapUpload.SubAction.Begin)
                connection.Send(ServerPackets.MapUploadAck(mapId, MsgMapUpload.ResultCode.AuthFailure));
            return;
        }
        if (sub == MsgMapUpload.SubAction.Begin)
        {
            int totalSize = (int)reader.ReadUInt32();
            ushort chunks = reader.ReadUInt16();
            _uploads.AddOrUpdate(connection, new MapUpload(mapId, totalSize, new byte[chunks][], reader.ReadBytes(16)));
            LogFile.Write($"[GameServer] Map {mapId} upload begins: {totalSize} bytes in {chunks} chunks");
            return;
        }
        if (sub != MsgMapUpload.SubAction.Chunk || !_uploads.TryGetValue(connection, out var upload) || upload.MapId != mapId)
            return;
        ushort index = reader.ReadUInt16(), length = reader.ReadUInt16();
        if (index < upload.Chunks.Length)
            upload.Chunks[index] = reader.ReadBytes(length);
        if (upload.Chunks.Any(c => c == null))
            return;
        _uploads.Remove(connection);
        connection.Send(ServerPackets.MapUploadAck(mapId, KeepMap(upload)));
    }

    /// <summary>Checks an upload's size and MD5, reads it as a map and keeps it in the data folder's maps/.</summary>
    private MsgMapUpload.ResultCode KeepMap(MapUpload upload)
    {
        var bytes = upload.Chunks.SelectMany(c => c).ToArray();
        MapData map;
        try
        {
            if (bytes.Length != upload.TotalSize || !MD5.HashData(bytes).SequenceEqual(upload.Md5))
                throw new InvalidDataException("size or MD5 differs");
            map = MapSerializer.Load(new MemoryStream(bytes));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or System.Text.Json.JsonException)
        {
            LogFile.Write($"[GameServer] Map {upload.MapId} upload refused: {ex.Message}");
            return MsgMapUpload.ResultCode.DataError;
        }
        try
        {
            Directory.CreateDirectory(Path.Combine(_store.Folder, "maps"));
            File.WriteAllBytes(Path.Combine(_store.Folder, "maps", $"map{upload.MapId}.map"), bytes);
        }
        catch (IOException ex)
        {
            LogFile.Write($"[GameServer] Map {upload.MapId} upload not kept: {ex.Message}");
            return MsgMapUpload.ResultCode.IoError;
        }
        _maps[upload.MapId] = map;
        LogFile.Write($"[GameServer] Map {upload.MapId} uploaded and kept ({bytes.Length} bytes, {map.Teleports.Teleports.Count} portal(s))");
        return MsgMapUpload.ResultCode.Success;
    }

    /// <summary>
    /// The map editor's NPC tools (MsgNpcInfo from the client: UID, two values, action): 0 move to
    /// (x, y), 1 remove, 2 turn to direction x, 4 set mesh x, 5 add mesh x at the moderator (the
    /// UID slot is 1 for an NPC with hit points). The change is kept in world.json and shown to the map.
    /// </summary>
    private void HandleNpcEdit(GameConnection connection, byte[] packet)
    {
        using var reader = new PacketReader(packet);
        uint uid = reader.ReadUInt32();
        ushort x = reader.ReadUInt16(), y = reader.ReadUInt16();
        byte action = reader.ReadUInt8();
        var character = connection.Character;
        if (character == null || !IsModerator(connection))
            return;
        if (character.MapId != _world.MapId)
        {
            Reply(connection, $"The stand-in's NPCs stand on map {_world.MapId} alone.");
            return;
        }
        var npc = action == 5
            ? new NpcSettings { Uid = _world.Npcs.Concat(_world.SobNpcs).Select(n => n.Uid).DefaultIfEmpty(500000u).Max() + 1, Name = "NPC" + x, Mesh = x, X = character.X, Y = character.Y, HitPoints = uid == 1 ? 10000 : 0 }
            : _world.Npcs.Concat(_world.SobNpcs).FirstOrDefault(n => n.Uid == uid);
        if (npc == null)
            return;
        bool sob = action == 5 ? uid == 1 : _world.SobNpcs.Contains(npc);
        // The lists are replaced, not changed in place, so a map entry reading them meanwhile is not disturbed.
        switch (action)
        {
            case 0: (npc.X, npc.Y) = (x, y); break;
            case 1 when sob: _world.SobNpcs = _world.SobNpcs.Where(n => n != npc).ToList(); break;
            case 1: _world.Npcs = _world.Npcs.Where(n => n != npc).ToList(); break;
            case 2: npc.Direction = (byte)(x & 7); break;
            case 4: npc.Mesh = x; break;
            case 5 when sob: _world.SobNpcs = [.. _world.SobNpcs, npc]; break;
            case 5: _world.Npcs = [.. _world.Npcs, npc]; break;
            default:
                LogFile.Write($"[GameServer] NPC edit {action} on {uid} not kept by the stand-in");
                return;
        }
        _world.Save(_store.Folder);
        SendMap(connection, action == 1 ? ServerPackets.RemoveEntity(npc.Uid) : sob ? ServerPackets.SobNpcInfo(npc) : ServerPackets.NpcInfo(npc));
        LogFile.Write($"[GameServer] NPC {npc.Uid} edit {action} by {character.Name}: mesh {npc.Mesh} at ({npc.X}, {npc.Y}) direction {npc.Direction}");
    }
}
