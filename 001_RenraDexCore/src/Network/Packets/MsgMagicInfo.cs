/*
 * Decodes the spell-info packet (id 1103) into experience, spell id, level and an action code,
 * read at offsets 4, 8, 10 and 12 after the header.
 */
namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Magic Info packet containing spell data for the player.
/// </summary>
public class MsgMagicInfo
{
    public const ushort PacketId = 1103;

    public uint Experience { get; set; }
    public ushort SpellId { get; set; }
    public ushort Level { get; set; }
    public SpellAction Action { get; set; }

    /// <summary>
    /// Reads 14 bytes in total; a shorter array throws from BitConverter.
    /// </summary>
    public static MsgMagicInfo Parse(byte[] data)
    {
        var msg = new MsgMagicInfo();
        int pos = 4; // Skip header

        msg.Experience = BitConverter.ToUInt32(data, pos);
        pos += 4;
        msg.SpellId = BitConverter.ToUInt16(data, pos);
        pos += 2;
        msg.Level = BitConverter.ToUInt16(data, pos);
        pos += 2;
        msg.Action = (SpellAction)BitConverter.ToUInt16(data, pos);

        return msg;
    }

    public override string ToString()
    {
        return $"MsgMagicInfo: SpellId={SpellId}, Level={Level}, Exp={Experience}, Action={Action}";
    }
    
    public enum SpellAction : ushort
    {
        None = 0,
        Add = 1,            // New spell learned
        Remove = 2,
        Update = 3,         // Spell level up/update
        /// <summary>
        /// Learn, Forget and Sync alias 1 to 3; LearnAccepted (4) is the only code outside those
        /// names.
        /// </summary>
        Learn = Add, Forget = Remove, Sync = Update, LearnAccepted = 4
    }
}
