/*
 * Decodes the player spawn payload into a flat property bag by reading fixed-offset fields in
 * order and skipping the byte ranges it does not keep with SeekForward. Every read advances the
 * same PacketReader, so each skip width matters: dropping or resizing one shifts every later
 * field, down to the string count at offset 155. The trailing strings supply Name and then
 * ClanName. The Body, Face, TransformationID and sex accessors are computed from Mesh on each
 * access rather than stored.
 */
namespace RenraDex.Core.Network.Packets;

/// <summary>
/// MsgSpawnPlayer (10014) S→C: full player spawn payload, sent whenever a
/// character enters / refreshes our view.
///
/// The packet carries mesh, flags, equipment, position, guild, clan and name,
/// followed by a string list holding the name and clan name.
/// </summary>
public class MsgSpawnPlayer
{
    public const ushort PacketId = 10014;

    public uint Mesh { get; set; }            // Composite mesh = (transformationId * 10_000_000) + (face*10_000) + body
    public uint UID { get; set; }
    public uint GuildID { get; set; }
    public uint GuildRank { get; set; }
    public ulong StatusFlags { get; set; }
    public uint HeadId { get; set; }
    public uint GarmentId { get; set; }
    public uint ArmorId { get; set; }
    public uint LeftWeaponId { get; set; }
    public uint RightWeaponId { get; set; }
    public uint SteedId { get; set; }
    public uint Hair { get; set; }
    public ushort X { get; set; }
    public ushort Y { get; set; }
    public byte Angle { get; set; }
    public byte Action { get; set; }
    public byte Reborn { get; set; }
    public ushort Level { get; set; }
    public byte WindowsView { get; set; }
    public byte Away { get; set; }
    public uint ExtraBattlePower { get; set; }
    public uint FlowerRank { get; set; }
    public uint NobilityRank { get; set; }
    public ushort ColorArmor { get; set; }
    public ushort ColorShield { get; set; }
    public ushort ColorHelmet { get; set; }
    public uint QuizPoints { get; set; }
    public byte SteedPlus { get; set; }
    public uint SteedColor { get; set; }
    public ushort Enlighten { get; set; }
    public uint ClanUID { get; set; }
    public uint ClanRank { get; set; }
    public uint ClanBattlePower { get; set; }
    public uint Title { get; set; }

    public bool IsCivilian { get; set; }

    // Convenience accessors derived from the encoded Mesh.
    // Encoding: Mesh = transformationId*10_000_000 + face*10_000 + body.
    // Body key: 1001/1002=TC_Male, 1003/1004=TC_Hunk, 2001/2002=TC_Female, 2003=TC_Vanguard.
    public ushort Body => (ushort)(Mesh % 10_000);
    /// <summary>
    /// Worked example: Mesh 31_101_003 gives Body 1003, Face 3110 % 1000 = 110 and TransformationID
    /// 3; the modulo keeps the transformation digits out of Face.
    /// </summary>
    public ushort Face => (ushort)((Mesh / 10_000) % 1_000);
    public ushort TransformationID => (ushort)(Mesh / 10_000_000);
    /// <summary>
    /// Sex is judged from Body alone, so a zero Mesh, as on a freshly constructed instance, reads
    /// as male.
    /// </summary>
    public bool IsMale => Body < 2000;
    public bool IsFemale => Body >= 2000;

    public string Name { get; set; } = "";
    public string ClanName { get; set; } = "";

    public static MsgSpawnPlayer Parse(byte[] data)
    {
        var r = new PacketReader(data);
        var p = new MsgSpawnPlayer
        {
            Mesh = r.ReadUInt32(),          // [4..7]
            UID = r.ReadUInt32(),           // [8..11]
            GuildID = r.ReadUInt32(),       // [12..15]
            GuildRank = r.ReadUInt32(),     // [16..19]
        };
        r.SeekForward(2);                   // [20..21] pad
        uint flagsLow = r.ReadUInt32();     // [22..25]
        uint flagsHigh = r.ReadUInt32();    // [26..29]
        // The two 32-bit halves form one 64-bit mask with the second word on top, so low 0x1 and
        // high 0x2 give 0x0000_0002_0000_0001.
        p.StatusFlags = ((ulong)flagsHigh << 32) | flagsLow;

        p.HeadId = r.ReadUInt32();          // [30..33]
        p.GarmentId = r.ReadUInt32();       // [34..37]
        p.ArmorId = r.ReadUInt32();         // [38..41]
        p.LeftWeaponId = r.ReadUInt32();    // [42..45]
        p.RightWeaponId = r.ReadUInt32();   // [46..49]
        p.SteedId = r.ReadUInt32();         // [50..53]

        r.SeekForward(4);                   // [54..57]
        r.SeekForward(4);                   // [58..61]
        // Hair is read as 16 bits and widened into the uint property.
        p.Hair = r.ReadUInt16();            // [62..63]

        p.X = r.ReadUInt16();               // [64..65]
        p.Y = r.ReadUInt16();               // [66..67]
        p.Angle = r.ReadUInt8();            // [68]
        p.Action = r.ReadUInt8();           // [69]

        r.SeekForward(4);                   // [70..73]
        p.Reborn = r.ReadUInt8();           // [74]
        p.Level = r.ReadUInt16();           // [75..76]
        p.WindowsView = r.ReadUInt8();      // [77]
        p.Away = r.ReadUInt8();             // [78]
        p.ExtraBattlePower = r.ReadUInt32();// [79..82]

        // Eight skipped bytes separate ExtraBattlePower from FlowerRank.
        r.SeekForward(8);                   // [83..90]
        p.FlowerRank = r.ReadUInt32();      // [91..94]
        p.NobilityRank = r.ReadUInt32();    // [95..98]
        p.ColorArmor = r.ReadUInt16();      // [99..100]
        p.ColorShield = r.ReadUInt16();     // [101..102]
        p.ColorHelmet = r.ReadUInt16();     // [103..104]
        p.QuizPoints = r.ReadUInt32();      // [105..108]
        p.SteedPlus = r.ReadUInt8();        // [109]
        // Four bytes follow SteedPlus, so SteedColor starts at offset 114.
        r.SeekForward(4);                   // [110..113] padding
        p.SteedColor = r.ReadUInt32();      // [114..117]
        // Any nonzero byte counts as civilian.
        p.IsCivilian = r.ReadUInt8() != 0;  // [118]
        p.Enlighten = r.ReadUInt16();       // [119..120]

        // The three skips total 10 bytes, which puts ClanUID at offset 131.
        r.SeekForward(4);
        r.SeekForward(2);
        r.SeekForward(4);                   // [121..130]

        p.ClanUID = r.ReadUInt32();         // [131..134]
        p.ClanRank = r.ReadUInt32();        // [135..138]
        p.ClanBattlePower = r.ReadUInt32(); // [139..142]
        p.Title = r.ReadUInt32();           // [143..146]
        r.SeekForward(8);                   // [147..154]

        // Only the first two strings are read; a count of 0 leaves Name and ClanName empty, and
        // any further strings stay unread.
        byte strCount = r.ReadUInt8();      // [155]
        if (strCount >= 1)
        {
            // Each string is a one-byte length followed by that many bytes, so a name is at most
            // 255 bytes.
            byte nLen = r.ReadUInt8();
            p.Name = r.ReadString(nLen);
        }
        if (strCount >= 2)
        {
            byte cLen = r.ReadUInt8();
            p.ClanName = r.ReadString(cLen);
        }
        return p;
    }
}
