using System.Collections.Concurrent;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Core.Network.Connection;

/// <summary>
/// This has the same name as Handlers.ConnectionState, but its values differ, because Connected is
/// 2 here. Do not cast between the two.
/// </summary>
public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,       // TCP connected but not authenticated
    Authenticated    // IDs exchanged, handshake complete
}
