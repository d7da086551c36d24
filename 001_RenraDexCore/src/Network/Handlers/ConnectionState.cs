namespace RenraDex.Core.Network.Handlers;

/// <summary>
/// Connected is 5 here but 2 in the Connection namespace enum of the same name, so convert between
/// them by name, not by value.
/// </summary>
public enum ConnectionState
{
    Disconnected,
    Connecting,       // TCP connection established, awaiting MsgConnect
    Handshaking,      // MsgConnect received, awaiting DH parameters
    Authenticating,   // DH exchange done, awaiting MsgConnectEx
    LoggingIn,        // Auth done, awaiting MsgTalk / MsgUserInfo
    Connected,        // Fully logged in, can send game commands
    InGame            // Receiving in-game updates
}
