namespace RenraDex.Core.Network.Packets;

/// <summary>
/// MsgTick (1012): Bidirectional keep-alive / synchronization packet.
/// Sent both ways — server to client and client to server.
/// 
/// Wire format (8 bytes):
///   [0-3] Int32 server time (LE)
///   [4-7] UInt32 player UID
/// </summary>
public class MsgTick
{
    public const ushort PacketId = 1012;

    public int Time { get; set; }
    public uint UID { get; set; }

    /// <summary>
    /// Serialize to wire format (client to server).
    /// </summary>
    public byte[] ToBytes()
    {
        var w = new PacketWriter(PacketId); // [len][1012]
        // Time is a signed Int32; Environment.TickCount wraps to negative after about 24.9 days,
        // and that value is sent as is.
        w.Write(Time);                      // [4..7] Int32 LE
        w.Write(UID);                       // [8..11] UInt32 LE
        return w.Finalize();
    }

    /// <summary>
    /// Create a keep-alive tick with current time.
    /// </summary>
    public static MsgTick Create(uint uid)
    {
        return new MsgTick
        {
            Time = Environment.TickCount,
            UID = uid
        };
    }

    /// <summary>
    /// Parse from inbound wire bytes (server to client).
    /// </summary>
    public static MsgTick Parse(byte[] data)
    {
        var r = new PacketReader(data);
        return new MsgTick
        {
            Time = r.ReadInt32(),
            UID = r.ReadUInt32()
        };
    }
}
