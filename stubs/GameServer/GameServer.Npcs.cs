// Stand-in for the game server's answers to NPC dialogs, the windows NPCs open, shops, booths, trade and inspect.
using RenraDex.Core;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Stubs.GameServer;

public sealed partial class GameServer
{
    /// <summary>Packets of this area by type; false when the type is not one of them.</summary>
    private bool HandleNpcPacket(GameConnection connection, GamePackets type, byte[] packet) => false;

    /// <summary>MsgAction requests of this area; false when the action is not one of them.</summary>
    private bool HandleNpcAction(GameConnection connection, MsgAction action) => false;

    /// <summary>MsgItemUsage requests of this area; false when the usage is not one of them.</summary>
    private bool HandleNpcItemUsage(GameConnection connection, MsgItemUsage usage) => false;

    /// <summary>What this area sends when a character enters a map.</summary>
    private void EnterMapNpcs(GameConnection connection, StubCharacter character) { }
}
