namespace RenraDex.Core.Network.Packets;

/// <summary>
/// MsgRegister (1001): Client → server, signals "I have transferred
/// from the login connection; complete the game handshake".
///
/// Outbound layout:
/// [len][action=1001][16 bytes zero][Char[16] Name][16 bytes zero][UInt16 Body][UInt8 Class]
///
/// Body is u16 and Class is written as u8 — see <see cref="Bodies"/> and <see cref="Classes"/>.
/// </summary>
public class MsgRegister
{
    public const ushort PacketId = 1001;

    public string Name { get; set; } = "";
    public ushort Body { get; set; }       // u16 wire
    public ushort Class { get; set; }      // written as u8
    public uint AccountId { get; set; }    // For inbound parsing (unused on outbound)

    /// <summary>
    /// Serialize to wire format.
    /// Layout:
    ///   [header  len + action = 1001]
    ///   [16 bytes zero   — name reservation pad]
    ///   [16 bytes (Name CSTR)]
    ///   [16 bytes zero   — Register reserved pad]
    ///   [u16]  Body
    ///   [u8]   Class
    /// </summary>
    public byte[] ToBytes()
    {
        // Total payload after the header is 16 + 16 + 16 + 2 + 1 = 51 bytes.
        var w = new PacketWriter(PacketId);                   // header [len][proto=1001]
        w.ZeroFill(16);                                       // name-reservation pad
        // Name is written into a fixed 16-byte field, so the field size stays 16 whatever the name
        // length.
        w.Write(Name, 16);                                    // CSTR(16)
        w.ZeroFill(16);                                       // Register reserved pad
        w.Write(Body);                                        // u16
        // Class is a ushort in memory but only its low byte goes on the wire, so values above 255
        // would be truncated; every listed class fits.
        w.Write((byte)Class);                                 // u8 (Class is the only u8 field)
        return w.Finalize();
    }

    /// <summary>
    /// Body type constants:
    ///   MaleSlim=1003   MaleMuscular=1004   FemaleSlim=2001   FemaleCurvy=2002
    /// </summary>
    public static class Bodies
    {
        public const ushort MaleSlim     = 1003;
        public const ushort MaleMuscular = 1004;
        public const ushort FemaleSlim   = 2001;
        public const ushort FemaleCurvy  = 2002;
    }

    public static class Classes
    {
        public const ushort Trojan  = 10;
        public const ushort Warrior = 20;
        public const ushort Archer  = 40;
        public const ushort Ninja   = 50;
        public const ushort Taoist  = 100;
    }
}
