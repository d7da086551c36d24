// Stand-in for the game server's answers to GM commands, the map editor's uploads and NPC edits, and portals.
using RenraDex.Core;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Stubs.GameServer;

public sealed partial class GameServer
{
    /// <summary>Packets of this area by type; false when the type is not one of them.</summary>
    private bool HandleGmPacket(GameConnection connection, GamePackets type, byte[] packet) => false;

    /// <summary>MsgAction requests of this area; false when the action is not one of them.</summary>
    private bool HandleGmAction(GameConnection connection, MsgAction action) => false;

    /// <summary>GM chat commands; true when the message was one and is not passed on as chat.</summary>
    private bool HandleGmChat(GameConnection connection, MsgMessage message) => false;

    /// <summary>What this area sends when a character enters a map.</summary>
    private void EnterMapGm(GameConnection connection, StubCharacter character) { }
}
