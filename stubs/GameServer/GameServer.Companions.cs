// Stand-in for the game server's companions: every character has one, spawned beside it as the game
// expects a companion (a civilian player with a companion's mesh, MsgSpawnPlayer), with the
// character as its master (MsgCivilianAction StateSync). Its menu's orders toggle its state; its
// status window asks for and saves the CompanionStatusProtocol snapshot and settings.
using RenraDex.Core.Companions;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Stubs.GameServer;

public sealed partial class GameServer
{
    /// <summary>Companions take the UIDs the game keeps for civilians, 2,000,000 above their masters'.</summary>
    private static uint CompanionUid(StubCharacter master) => master.Uid + 2_000_000;

    /// <summary>The character's companion for this connection and the others on the map, and theirs for it.</summary>
    private void EnterMapCompanions(GameConnection connection, StubCharacter character)
    {
        foreach (var packet in CompanionPackets(character))
            SendMap(connection, packet);
        foreach (var other in Others(connection, sameMap: true))
            foreach (var packet in CompanionPackets(other.Character!))
                connection.Send(packet);
    }

    private IEnumerable<byte[]> CompanionPackets(StubCharacter master)
    {
        yield return ServerPackets.SpawnEntity(CompanionUid(master), _world.CompanionMesh, (ushort)(master.X + 1), (ushort)(master.Y + 1),
            master.Level, _world.CompanionName, civilian: true);
        yield return ServerPackets.CompanionState(CompanionUid(master), master.Uid, master.CompanionFlags, 50);
    }

    /// <summary>MsgCivilianAction for a companion: its state, the four orders, its status and its settings.</summary>
    private bool HandleCompanionPacket(GameConnection connection, StubCharacter character, byte[] packet)
    {
        uint uid = BitConverter.ToUInt32(packet, 4);
        var action = (CivilianAction)packet[8];
        var master = uid == CompanionUid(character) ? character
            : Others(connection, sameMap: true).Select(c => c.Character!).FirstOrDefault(c => CompanionUid(c) == uid);
        if (master == null)
            return false;
        if (action != CivilianAction.Query && master != character)
        {
            connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, $"{_world.CompanionName} follows {master.Name}, not you."));
            return true;
        }
        switch (action)
        {
            case CivilianAction.Query:
                connection.Send(ServerPackets.CompanionState(uid, master.Uid, master.CompanionFlags, 50));
                return true;
            case >= CivilianAction.ToggleFollow and <= CivilianAction.ToggleButcher:
                _store.Update(() => character.CompanionFlags ^= (byte)(1 << (action - CivilianAction.ToggleFollow)));
                SendMap(connection, ServerPackets.CompanionState(uid, character.Uid, character.CompanionFlags, 50));
                return true;
            case CivilianAction.CompanionConfigure:
                var preferences = CompanionStatusProtocol.ReadConfiguration(packet);
                _store.Update(() => character.CompanionPreferences = preferences);
                goto case CivilianAction.CompanionStatus;
            case CivilianAction.CompanionStatus:
                ushort maxHealth = ServerPackets.MaxHitPoints(character);
                connection.Send(CompanionStatusProtocol.CreateSnapshot(new CompanionStatusSnapshot
                {
                    UID = uid, OwnerUID = character.Uid, Name = _world.CompanionName, Level = character.Level, Bond = 50, Mood = 1,
                    ActiveCommands = (byte)(character.CompanionFlags & 0x0F), Health = maxHealth, MaxHealth = maxHealth,
                    MinAttack = (ushort)(5 * character.Level), MaxAttack = (ushort)(8 * character.Level), Defense = character.Level,
                    MagicDefense = character.Level, Preferences = character.CompanionPreferences,
                }));
                return true;
            default:
                return false;
        }
    }
}
