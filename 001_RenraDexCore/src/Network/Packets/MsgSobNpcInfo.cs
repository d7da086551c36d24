namespace RenraDex.Core.Network.Packets;

/// <summary>
/// MsgSobNpcInfo (1109) — Synthetic NPC spawn packet. Emitted by
/// <c>ConquerServer/.../DynamicNpc.cs</c> for handler-driven NPCs
/// (animal-gate portal, class-online backup, …) where an on-disk .dmap
/// wouldn't make sense. The client constructs a synthetic Npc with the
/// given UID / mesh / position and renders it via the standard NPC path.
///
/// Wire layout (payload):
///   [0..3]   u32 UID
///   [4..7]   i32 MaxHitPoints
///   [8..11]  i32 HitPoints
///   [12..13] u16 X
///   [14..15] u16 Y
///   [16..17] u16 Mesh
///   [18..19] u16 NpcType
///   [20..21] u16 Sort
///   [22]     u8  Direction
///   [23]     u8  pad
///   [24..25] u16 Scale
///   trailing: WriteStringList — [0]=Name
/// </summary>
public class MsgSobNpcInfo
{
    public const ushort PacketId = 1109;

    public uint UID { get; set; }
    public int MaxHitPoints { get; set; }
    public int HitPoints { get; set; }
    public ushort X { get; set; }
    public ushort Y { get; set; }
    public ushort Mesh { get; set; }
    public ushort NpcType { get; set; }
    public ushort Sort { get; set; }
    public byte Direction { get; set; }
    public ushort Scale { get; set; } = 100;
    public string Name { get; set; } = string.Empty;

    public static MsgSobNpcInfo Parse(byte[] data)
    {
        var r = new PacketReader(data);
        var p = new MsgSobNpcInfo
        {
            UID = r.ReadUInt32(),
            MaxHitPoints = r.ReadInt32(),
            HitPoints = r.ReadInt32(),
            X = r.ReadUInt16(),
            Y = r.ReadUInt16(),
            Mesh = r.ReadUInt16(),
            NpcType = r.ReadUInt16(),
            Sort = r.ReadUInt16()
        };
        p.Direction = r.ReadUInt8();
        r.ReadUInt8(); // pad
        // Unlike MsgNpcInfo, Scale follows the direction and pad bytes here, and HP fields come
        // before the position.
        p.Scale = r.ReadUInt16();

        // Trailing WriteStringList — extract Name only when present so the
        // synthetic NPCs (class-online backup, animal-gate portal) can be
        // labelled in UI listings / click prompts.
        if (data.Length - r.Position > 8)
        {
            var names = r.ReadStringList();
            if (names.Length > 0 && !string.IsNullOrEmpty(names[0]))
                p.Name = names[0];
        }
        return p;
    }
}
