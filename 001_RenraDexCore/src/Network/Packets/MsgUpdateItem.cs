/*
 * Builds the 2036 request that asks to compose a plus stone into a target item, identifying both
 * by UID. Only the Plus action has a builder here, and the bytes are laid out with PacketWriter.
 */
using System.Buffers;

namespace RenraDex.Core.Network.Packets
{
    /// <summary>
    /// MsgUpdateItem packet - Extended item update operations. Packet ID: 2036.
    /// </summary>
    public class MsgUpdateItem
    {
        public const ushort PacketId = 2036;

        public enum ActionType : byte
        {
            Plus = 0,
            CurrentSteed = 2,
            NewSteed = 3,
            ChanceUpgrade = 4,
            UpdateLevel = 6,
            UpdateQuality = 7
        }

        public static byte[] CreatePlusCompose(uint targetItemUid, uint stoneUid)
        {
            var packet = new PacketWriter(PacketId);
            packet.Write((byte)ActionType.Plus);
            // The payload is the action byte, a fixed 2, a zero ushort, then the target UID and
            // the stone UID. That is twelve bytes ahead of the seal.
            packet.Write((byte)2);
            packet.Write((ushort)0);
            packet.Write(targetItemUid);
            packet.Write(stoneUid);
            return packet.Finalize();
        }
    }
}
