using System.Buffers;

namespace RenraDex.Core.Network.Packets
{
    /// <summary>
    /// MsgVoiceData packet - Voice messaging and audio data transfer (ID: 1050)
    /// </summary>
    public class MsgVoiceData
    {
        public const ushort PacketId = 1050;

        /// <summary>Sender character unique ID</summary>
        public uint SenderUID { get; set; }

        /// <summary>Voice flags and status</summary>
        public byte Flags { get; set; }

        /// <summary>Voice data payload (variable length)</summary>
        public byte[] OpusData { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// True while the talking flag is set
        /// </summary>
        public bool IsTalkingFlag => (Flags & 0x01) != 0;

        public static MsgVoiceData Parse(byte[] data)
        {
            var reader = new PacketReader(data);

            var voice = new MsgVoiceData
            {
                SenderUID = reader.ReadUInt32(),
                Flags = reader.ReadUInt8()
            };

            // Read voice data only if a payload length is given
            var remainingData = reader.ReadUInt16();
            if (remainingData <= 0) return voice;

            // ReadBytes returns an empty array when the stated length overruns the buffer.
            voice.OpusData = reader.ReadBytes(remainingData);

            return voice;
        }

        public byte[] ToBytes()
        {
            var packet = new PacketWriter(PacketId);
            packet.Write(SenderUID);
            packet.Write(Flags);
            // The length goes out as a ushort. The writer silently drops bytes beyond its
            // 1024-byte buffer.
            packet.Write((ushort)OpusData.Length);
            if (OpusData.Length != 0) packet.WriteBytes(OpusData);

            return packet.Finalize();
        }
    }
}
