using System.Text;

namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Monster Locate Request/Response (1163/1164)
/// </summary>
public class MsgMonsterLocate
{
    /// <summary>Packet ID for query (Client → Server)</summary>
    public const ushort QueryPacketId = 1163;

    /// <summary>Packet ID for response (Server → Client)</summary>
    public const ushort ResponsePacketId = 1164;

    /// <summary>Fixed buffer sizes of the name and message fields</summary>
    private const int NameBufferSize = 64;
    /// <summary>
    /// Parse always consumes exactly this many bytes, whatever text they hold.
    /// </summary>
    private const int MessageBufferSize = 192;

    /// <summary>
    /// Create a query packet to locate a monster by name.
    /// The name is a 64-byte fixed-width string.
    /// </summary>
    public static byte[] CreateQuery(string monsterName)
    {
        using var w = new PacketWriter(MsgMonsterLocate.QueryPacketId);
        // Write monster name as fixed-width string (64 bytes)
        w.Write(monsterName ?? string.Empty, NameBufferSize);
        return w.Finalize();
    }

    /// <summary>
    /// Query packet for item location (type 1181) with raw uint32 ItemID.
    /// </summary>
    public static byte[] CreateItemQuery(uint itemId)
    {
        // Uses type 1181, not the monster query ID.
        using var w = new PacketWriter((GamePackets)1181);
        w.Write(itemId);
        return w.Finalize();
    }

    /// <summary>
    /// Parse a server response into structured data.
    /// </summary>
    public static Response Parse(byte[] data)
    {
        var reader = new PacketReader(data);
        var response = new Response
        {
            Status = (MonsterLocateStatus)reader.ReadUInt8(),
            Direction = reader.ReadUInt8(),
        };

        // Read fixed-width (192) message buffer and trim at first 0x00
        var buffer = new byte[MsgMonsterLocate.MessageBufferSize];
        for (var i = 0; i < MessageBufferSize; i++)
            buffer[i] = reader.ReadUInt8();

        var length = 0;
        // Stops at the first zero byte, or at 192 with no terminator; bytes after the first zero
        // are dropped.
        while (length < MessageBufferSize && buffer[length] != 0)
            length++;
        response.Message = Encoding.UTF8.GetString(buffer, 0, length);

        return response;
    }

    /// <summary>Parsed response payload</summary>
    public class Response
    {
        public MonsterLocateStatus Status { get; set; }
        public byte Direction { get; set; }
        /// <summary>
        /// Only 0 to 3 have names; any other value gives an empty string.
        /// </summary>
        public string DirectionName => Direction switch
        {
            0 => "north",
            1 => "south",
            2 => "east",
            3 => "west",
            _ => string.Empty,
        };

        public string Message { get; set; } = string.Empty;
    }
}
