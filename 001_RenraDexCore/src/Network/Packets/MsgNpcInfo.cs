namespace RenraDex.Core.Network.Packets;

/// <summary>
/// MsgNpcInfo (2030) — Server → client spawn packet for a bot-owned NPC
/// (i.e. one with UID &gt;= DynamicNpc.BotUidStart). The server emits this
/// from DynamicNpc.BotSpawn so the NEW-UNHIDE shop / service vendor appears
/// in the wood world without needing a matching .dmap entry. (1109 MsgSobNpcInfo
/// is the HP-bar layout — this packet uses the older 18-byte fixed layout.)
///
/// Wire layout (server: PacketHandler.NpcSpawn) — 18-byte fixed header:
///   [4]  UID                  // vendor's UID (NewUnhideUidBase + slot)
///   [2]  Xpos                 // mesh-tile X
///   [2]  Ypos                 // mesh-tile Y
///   [2]  Face                 // raw Mesh
///   [2]  NpcType              // 0 = vendor
///   [2]  Sort                 // 0 = no special colour
///   [2]  Scale                // raw Scale (100 = 1.0x)
///   [1]  Direction (0)
///   [1]  pad
///   [&gt;=0] trailing WriteStringList: [0]=name
/// </summary>
public class MsgNpcInfo
{
    public const ushort PacketId = 2030;

    public uint UID { get; set; }
    public ushort X { get; set; }
    public ushort Y { get; set; }
    public ushort Mesh { get; set; }
    public ushort NpcType { get; set; }
    public ushort Sort { get; set; }
    /// <summary>
    /// Raw value as sent; 100 means 1.0x, so 150 draws the NPC at one and a half times size.
    /// </summary>
    public ushort Scale { get; set; } = 100;
    public byte Direction { get; set; }
    public string Name { get; set; } = string.Empty;

    public static MsgNpcInfo Parse(byte[] data)
    {
        var r = new PacketReader(data);
        var p = new MsgNpcInfo
        {
            UID = r.ReadUInt32(),
            X = r.ReadUInt16(),
            Y = r.ReadUInt16(),
            Mesh = r.ReadUInt16(),
            NpcType = r.ReadUInt16(),
            Sort = r.ReadUInt16(),
            Scale = r.ReadUInt16()
        };
        // Direction and the pad byte close the 18-byte fixed header; reading the pad keeps the
        // reader aligned on the string list.
        p.Direction = r.ReadUInt8();
        r.ReadUInt8(); // pad

        // Optional trailing WriteStringList for the NPC name.  Skip when the
        // packet ends at the 18-byte fixed header — older builds and pure
        // monster spawns path through this parser, so null/empty names must
        // stay harmless.
        if (data.Length - r.Position > 8)
        {
            // The name list is optional, so a packet that ends at the fixed header keeps Name as
            // the empty default.
            var names = r.ReadStringList();
            // An empty or missing first entry leaves Name at string.Empty rather than null.
            if (names.Length > 0 && !string.IsNullOrEmpty(names[0]))
                p.Name = names[0];
        }
        return p;
    }
}
