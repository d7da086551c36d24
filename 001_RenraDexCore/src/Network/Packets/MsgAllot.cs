namespace RenraDex.Core.Network.Packets;

/// <summary>
/// MsgAllot (1024) - Allocate SUB stat points
/// Used to distribute extra stat points earned from leveling
/// </summary>
public struct MsgAllot
{
    public const ushort PacketId = 1024;
    
    public byte Strength { get; set; }
    public byte Agility { get; set; }
    public byte Vitality { get; set; }
    public byte Spirit { get; set; }
    
    /// <summary>
    /// Create packet to allocate stat points
    /// </summary>
    public static byte[] Create(byte strength, byte agility, byte vitality, byte spirit)
    {
        var w = new PacketWriter(PacketId);
        w.Write(strength);
        w.Write(agility);
        w.Write(vitality);
        w.Write(spirit);
        return w.Finalize();
    }
    
    public static MsgAllot Parse(PacketReader reader)
    {
        return new MsgAllot
        {
            Strength = reader.ReadUInt8(),
            Agility = reader.ReadUInt8(),
            Vitality = reader.ReadUInt8(),
            Spirit = reader.ReadUInt8()
        };
    }
}
