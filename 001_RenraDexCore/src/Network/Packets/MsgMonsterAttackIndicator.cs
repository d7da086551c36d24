/*
 * Decodes the monster attack indicator packet (id 1160) with a BinaryReader over the whole buffer.
 * It yields the attacker, its position, the target point, the phase, the shape, a duration and a
 * range.
 */
using System.IO;

namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Server-driven monster attack telegraph (boss cone, pie, etc.) before execute.
/// </summary>
public class MsgMonsterAttackIndicator
{
    public const ushort PacketId = 1160;

    public enum IndicatorType : byte
    {
        Start = 0,
        Execute = 1,
        Cancel = 2,
    }

    public enum IndicatorShape : byte
    {
        Cone = 0,
        Circle = 1,
        Line = 2,
    }

    public uint MonsterUID { get; set; }
    public ushort MonsterX { get; set; }
    public ushort MonsterY { get; set; }
    public ushort TargetX { get; set; }
    public ushort TargetY { get; set; }
    public IndicatorType Type { get; set; }
    public IndicatorShape Shape { get; set; }
    public ushort DurationMs { get; set; }
    public byte AttackRange { get; set; }

    public static MsgMonsterAttackIndicator Parse(byte[] buffer)
    {
        var msg = new MsgMonsterAttackIndicator();
        // The fields fill exactly 21 bytes. A shorter buffer returns all zeros, which read as Type
        // Start and Shape Cone, so these fields alone cannot tell a short packet from a real
        // zero-valued one.
        if (buffer.Length < 21)
            return msg;

        using var ms = new MemoryStream(buffer);
        using var r = new BinaryReader(ms);
        // BinaryReader reads little-endian. The first four bytes are passed over as two uint16
        // reads, so MonsterUID starts at offset 4.
        r.ReadUInt16();
        r.ReadUInt16();
        msg.MonsterUID = r.ReadUInt32();
        msg.MonsterX = r.ReadUInt16();
        msg.MonsterY = r.ReadUInt16();
        msg.TargetX = r.ReadUInt16();
        msg.TargetY = r.ReadUInt16();
        msg.Type = (IndicatorType)r.ReadByte();
        msg.Shape = (IndicatorShape)r.ReadByte();
        msg.DurationMs = r.ReadUInt16();
        msg.AttackRange = r.ReadByte();
        return msg;
    }
}
