namespace RenraDex.Core.Network.Packets
{
    /// <summary>
    /// Password Cryptography Seed packet from server.
    /// This packet contains a seed used for password encryption.
    /// </summary>
    public class PasswordCryptographySeed
    {
        public const ushort PacketId = 1059;
        /// <summary>
        /// The packet is exactly 8 bytes with no seal, which is why PacketReader is not used.
        /// </summary>
        public const int PacketSize = 8; // Fixed 8 bytes: Length(2) + Type(2) + Seed(4)

        /// <summary>
        /// Seed value used for password encryption
        /// </summary>
        public int Seed { get; set; }

        /// <summary>
        /// Deserialize from byte array (Little-Endian)
        /// </summary>
        public static PasswordCryptographySeed Deserialize(byte[] buffer)
        {
            if (buffer.Length < PacketSize)
                throw new ArgumentException($"Buffer too small for PasswordCryptographySeed packet. Expected {PacketSize}, got {buffer.Length}");

            // BitConverter follows host byte order, which is little-endian on the usual .NET
            // targets. The length field at offset 0 is not checked.
            var packetId = BitConverter.ToUInt16(buffer, 2);

            if (packetId != PacketId)
                throw new ArgumentException($"Invalid packet ID. Expected {PacketId}, got {packetId}");

            return new PasswordCryptographySeed
            {
                Seed = BitConverter.ToInt32(buffer, 4)
            };
        }
    }
}
