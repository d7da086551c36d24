namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Login message (MSG_LOGIN = 1052)
/// Client uses this to login with Key and AccountHash
/// </summary>
public class MsgLogin
{
    public const ushort PacketId = 1052;
    
    /// <summary>
    /// Login key
    /// </summary>
    public uint Key { get; set; }
    
    /// <summary>
    /// Account hash
    /// </summary>
    public uint AccountHash { get; set; }

    /// <summary>
    /// Key must be written before AccountHash; FromBytes reads them back in that order.
    /// </summary>
    public byte[] ToBytes()
    {
        var writer = new PacketWriter(MsgLogin.PacketId);
        // Key first, then AccountHash
        writer.Write(Key);
        writer.Write(AccountHash);
        return writer.Finalize();
    }
    
    public static MsgLogin FromBytes(byte[] data)
    {
        var reader = new PacketReader(data);
        
        return new MsgLogin
        {
            Key = reader.ReadUInt32(),
            AccountHash = reader.ReadUInt32()
        };
    }
}
