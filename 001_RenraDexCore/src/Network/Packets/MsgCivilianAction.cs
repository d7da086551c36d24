/*
 * Reads and builds packet 1162, which acts on civilians and companions. Parse checks the header,
 * reads the UID and the action byte, then branches on the action: a companion status snapshot,
 * advice text, or state-sync fields. Any other action returns with only UID and Action set. The
 * outgoing factories each write the UID and one action byte, and the advice request adds one more
 * byte. The flag properties read bits of Flags, and only the state-sync branch fills Flags.
 */
using System;
using RenraDex.Core.Companions;

namespace RenraDex.Core.Network.Packets
{
    public class MsgCivilianAction
    {
        public const ushort PacketId = 1162;

        public uint UID { get; set; }
        public CivilianAction Action { get; set; }
        public uint MasterUID { get; set; }
        public uint HireCost { get; set; }
        public byte Affinity { get; set; }
        public ushort AttackPower { get; set; }
        public byte Flags { get; set; }
        public byte AdviceMilestone { get; set; }
        public byte PendingAdviceCount { get; set; }
        public string AdviceText { get; set; } = string.Empty;
        public CompanionStatusSnapshot? CompanionStatus { get; set; }
        public byte BehaviorState { get; set; }
        /// <summary>
        /// This array is always four entries. It is filled only when Parse reads the extended
        /// state-sync tail; otherwise it stays zeroed.
        /// </summary>
        public byte[] SkillCooldowns { get; set; } = new byte[4];
        public byte ActiveSkillId { get; set; }

        public bool IsFollowing => (Flags & 0x01) != 0;
        public bool IsHunting => (Flags & 0x02) != 0;
        public bool IsLooting => (Flags & 0x04) != 0;
        public bool IsButchering => (Flags & 0x08) != 0;
        /// <summary>
        /// Needs both bit 0x10 and bit 0x80. Bit 0x80 is the same bit that gates the extended
        /// state-sync tail in Parse, so Flags 0x10 alone reads false, while 0x90 reads true.
        /// </summary>
        public bool HasPendingAdvice => (Flags & 0x10) != 0 && (Flags & 0x80) != 0;

        public static MsgCivilianAction Parse(byte[] data)
        {
            // Nine bytes is the smallest legal packet: a 2-byte length, a 2-byte id, a 4-byte UID
            // and a 1-byte action. Checking data.Length first keeps the header reads below in
            // range.
            if (data.Length < 9)
            {
                throw new System.IO.InvalidDataException("Truncated civilian action packet.");
            }

            int length = BitConverter.ToUInt16(data, 0);
            int packetId = BitConverter.ToUInt16(data, 2);
            // The declared length may be shorter than the buffer but never longer. Every later
            // size check measures against this declared length, not data.Length, so bytes past it
            // are never used.
            if (length < 9 || length > data.Length || packetId != PacketId)
            {
                throw new System.IO.InvalidDataException("Invalid civilian action packet header.");
            }

            var pkt = new MsgCivilianAction();
            int off = 4;
            pkt.UID = BitConverter.ToUInt32(data, off); off += 4;
            pkt.Action = (CivilianAction)data[off]; off += 1;
            if (pkt.Action == CivilianAction.CompanionStatus)
            {
                // Only the buffer is handed over, not the current offset, so the snapshot reader
                // finds its own fields. This method reads nothing past the action byte on this
                // path.
                pkt.CompanionStatus = CompanionStatusProtocol.ReadSnapshot(data);
                return pkt;
            }
            if (pkt.Action == CivilianAction.CompanionAdvice)
            {
                // Needs the milestone byte, the pending count and the 2-byte text length, which
                // are 4 bytes past the action byte. So the declared length must be at least 13.
                if (length < off + 4)
                {
                    throw new System.IO.InvalidDataException("Truncated companion advice.");
                }

                pkt.AdviceMilestone = data[off++];
                pkt.PendingAdviceCount = data[off++];
                int textLength = BitConverter.ToUInt16(data, off);
                off += 2;
                // The text must fill the rest of the declared packet exactly, with no terminator.
                // For example, length 20 leaves 20 - 13 = 7 bytes, so textLength must be 7; 6 or 8
                // throws.
                if (textLength != length - off)
                {
                    throw new System.IO.InvalidDataException("Invalid companion advice text length.");
                }

                pkt.AdviceText = System.Text.Encoding.UTF8.GetString(data, off, textLength);
                return pkt;
            }

            if (pkt.Action == CivilianAction.StateSync)
            {
                // Twelve bytes cover the master UID, hire cost, affinity, attack power and flags
                // (4+4+1+2+1), so the declared length must be at least 21.
                if (length < off + 12)
                {
                    throw new System.IO.InvalidDataException("Truncated civilian state sync.");
                }

                pkt.MasterUID = BitConverter.ToUInt32(data, off); off += 4;
                pkt.HireCost = BitConverter.ToUInt32(data, off); off += 4;
                pkt.Affinity = data[off]; off += 1;
                pkt.AttackPower = BitConverter.ToUInt16(data, off); off += 2;
                pkt.Flags = data[off]; off += 1;
                // The six-byte tail (behavior state, active skill, four cooldowns) is read only
                // when bit 0x80 is set and the length reaches 21 + 6 = 27. If bit 0x80 is set but
                // the length is 24, the tail is skipped silently and these fields keep 0.
                if ((pkt.Flags & 0x80) != 0 && length >= off + 6)
                {
                    pkt.BehaviorState = data[off]; off += 1;
                    pkt.ActiveSkillId = data[off]; off += 1;
                    pkt.SkillCooldowns[0] = data[off]; off += 1;
                    pkt.SkillCooldowns[1] = data[off]; off += 1;
                    pkt.SkillCooldowns[2] = data[off]; off += 1;
                    pkt.SkillCooldowns[3] = data[off]; off += 1;
                }
            }

            // State sync and any unhandled action end here. Unhandled actions get no size check
            // beyond the 9-byte header.
            return pkt;
        }

        // --- Factory methods for outgoing packets ---

        public static byte[] CreateQuery(uint civilianUID)
        {
            var w = new PacketWriter(PacketId);
            w.Write(civilianUID);
            w.Write((byte)CivilianAction.Query);
            return w.Finalize();
        }

        public static byte[] CreateHire(uint civilianUID)
        {
            var w = new PacketWriter(PacketId);
            w.Write(civilianUID);
            w.Write((byte)CivilianAction.Hire);
            return w.Finalize();
        }

        public static byte[] CreateDismiss(uint civilianUID)
        {
            var w = new PacketWriter(PacketId);
            w.Write(civilianUID);
            w.Write((byte)CivilianAction.Dismiss);
            return w.Finalize();
        }

        public static byte[] CreateToggleFollow(uint civilianUID)
        {
            // Each toggle factory shares this body layout, a 4-byte UID then one action byte, and
            // differs only in the action value.
            var w = new PacketWriter(PacketId);
            w.Write(civilianUID);
            w.Write((byte)CivilianAction.ToggleFollow);
            return w.Finalize();
        }

        public static byte[] CreateToggleHunt(uint civilianUID)
        {
            var writer = new PacketWriter(PacketId);
            writer.Write(civilianUID);
            writer.Write((byte)CivilianAction.ToggleHunt);
            return writer.Finalize();
        }

        public static byte[] CreateToggleLoot(uint civilianUID)
        {
            var writer = new PacketWriter(PacketId);
            writer.Write(civilianUID);
            writer.Write((byte)CivilianAction.ToggleLoot);
            return writer.Finalize();
        }

        public static byte[] CreateToggleButcher(uint civilianUID)
        {
            var writer = new PacketWriter(PacketId);
            writer.Write(civilianUID);
            writer.Write((byte)CivilianAction.ToggleButcher);
            return writer.Finalize();
        }

        public static byte[] CreateCompanionChat(uint companionUID)
        {
            var writer = new PacketWriter(PacketId);
            writer.Write(companionUID);
            writer.Write((byte)CivilianAction.CompanionChat);
            return writer.Finalize();
        }

        public static byte[] CreateCompanionAdvice(uint companionUID, byte acknowledgedMilestone = 0)
        {
            var writer = new PacketWriter(PacketId);
            writer.Write(companionUID);
            writer.Write((byte)CivilianAction.CompanionAdvice);
            // Only the advice request adds a third field. When the caller passes nothing, 0 is
            // written, so its body is always 6 bytes: UID, action and milestone.
            writer.Write(acknowledgedMilestone);
            return writer.Finalize();
        }
    }
}
