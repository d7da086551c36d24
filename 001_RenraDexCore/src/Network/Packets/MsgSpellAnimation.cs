namespace RenraDex.Core.Network.Packets
{
    /// <summary>
    /// Spell animation packet (cast + impact): fixed header followed by
    /// 12 bytes per target. Spell id/level is included so the caller can
    /// resolve the client-side spell catalog entry and play its animation set.
    /// </summary>
    public class MsgSpellAnimation
    {
        public const ushort PacketId = 1105;
        
        public uint CasterUID { get; set; }
        public ushort SpellID { get; set; }
        public ushort SpellLevel { get; set; }
        public ushort X { get; set; }
        public ushort Y { get; set; }
        public List<SpellTarget> Targets { get; set; } = new();
        /// <summary>Target count as declared by the packet.</summary>
        public uint TargetCount { get; set; }
        
        public static MsgSpellAnimation Parse(byte[] buffer)
        {
            var packet = new MsgSpellAnimation();

            // A buffer under 20 bytes returns an empty packet with zero target count instead of
            // throwing.
            if (buffer.Length < 20) return packet; // Below fixed header

            using var reader = new BinaryReader(new MemoryStream(buffer));
            // Header.
            reader.ReadUInt16();              // packet length
            reader.ReadUInt16();              // action type
            packet.CasterUID    = reader.ReadUInt32();
            packet.X            = reader.ReadUInt16();
            packet.Y            = reader.ReadUInt16();
            packet.SpellID      = reader.ReadUInt16();
            packet.SpellLevel   = reader.ReadUInt16();
            // TargetCount keeps the declared value even when fewer targets fit; callers should use
            // Targets.Count for what was read.
            packet.TargetCount  = reader.ReadUInt32();

            // Each target needs 12 bytes; the loop stops at the buffer end, so a huge declared
            // count cannot over-read.
            for (int i = 0; i < packet.TargetCount && reader.BaseStream.Position + 12 <= buffer.Length; i++)
            {
                var t = new SpellTarget
                {
                    UID    = reader.ReadUInt32(),
                    Damage = reader.ReadUInt32(),
                    Hit    = reader.ReadUInt32()
                };
                packet.Targets.Add(t);
            }

            return packet;
        }

        public static byte[] Create(uint casterUID, ushort spellId, ushort spellLevel,
                                    ushort x, ushort y, List<(uint uid, uint damage, uint hit)> targets)
        {
            var writer = new PacketWriter(PacketId);
            writer.Write(casterUID);
            writer.Write(x);
            writer.Write(y);
            writer.Write(spellId);
            writer.Write(spellLevel);
            // Count is written from the list, so it always matches the targets written after it.
            writer.Write((uint)targets.Count);
            foreach (var (uid, damage, hit) in targets)
            {
                writer.Write(uid);
                writer.Write(damage);
                writer.Write(hit);
            }
            return writer.Finalize();
        }
        public class SpellTarget
        {
            public uint UID { get; set; }
            public uint Damage { get; set; }
            public uint Hit { get; set; }
            
            /// <summary>
            /// Any nonzero Hit counts as a hit; IsHit and IsMiss are always opposites.
            /// </summary>
            public bool IsHit => Hit != 0;
            public bool IsMiss => Hit == 0;
        }
    }
}
