using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Core.Network.Handlers;

/// <summary>
/// Interface for packet handlers. Each handler processes a specific packet type.
/// </summary>
public interface IPacketHandler
{
    /// <summary>
    /// Each handler is selected by this packet type.
    /// </summary>
    GamePackets PacketType { get; }
    /// <summary>
    /// The data argument holds the raw packet bytes.
    /// </summary>
    void Handle(byte[] data, PacketHandlerContext context);
}
