using System;

namespace RenraDex.Core.Network.Packets
{
    public class MsgHandshake
    {
        /// <summary>Parsed from server handshake: client IV.</summary>
        public byte[] ClientIV { get; set; } = new byte[8];
        /// <summary>Parsed from server handshake: server IV.</summary>
        public byte[] ServerIV { get; set; } = new byte[8];
        /// <summary>DH prime modulus.</summary>
        public string P { get; set; } = "";
        /// <summary>DH generator.</summary>
        public string G { get; set; } = "";
        /// <summary>Server's DH public key.</summary>
        public string ServerPublicKey { get; set; } = "";

        /// <summary>
        /// Parse the server's handshake packet which contains P, G, ServerPubKey, and IVs.
        /// </summary>
        public static MsgHandshake Parse(byte[] data)
        {
            var pkt = new MsgHandshake();
            // The first 11 bytes are skipped, the same length as the random prefix CreateResponse
            // writes.
            int offset = 11;

            // Skip padding (4) + useless length (4)
            offset += 4;
            // The length of this field is still checked before its bytes are skipped.
            int uselessLen = ReadFieldLength(data, ref offset);
            offset += uselessLen;

            // Client IV
            int civLen = ReadFieldLength(data, ref offset);
            pkt.ClientIV = new byte[civLen];
            Array.Copy(data, offset, pkt.ClientIV, 0, civLen);
            offset += civLen;

            // Server IV
            int sivLen = ReadFieldLength(data, ref offset);
            pkt.ServerIV = new byte[sivLen];
            Array.Copy(data, offset, pkt.ServerIV, 0, sivLen);
            offset += sivLen;

            // P (DH prime)
            int pLen = ReadFieldLength(data, ref offset);
            pkt.P = System.Text.Encoding.ASCII.GetString(data, offset, pLen);
            offset += pLen;

            // G (DH generator)
            int gLen = ReadFieldLength(data, ref offset);
            pkt.G = System.Text.Encoding.ASCII.GetString(data, offset, gLen);
            offset += gLen;

            // Server public key
            int skLen = ReadFieldLength(data, ref offset);
            pkt.ServerPublicKey = System.Text.Encoding.ASCII.GetString(data, offset, skLen);

            return pkt;
        }

        private static int ReadFieldLength(byte[] data, ref int offset)
        {
            // The offset must leave 4 bytes for the length prefix.
            if (offset < 0 || offset > data.Length - 4)
            {
                throw new System.IO.InvalidDataException("Truncated handshake packet.");
            }

            int length = BitConverter.ToInt32(data, offset);
            offset += 4;
            // A negative length, or one longer than the remaining bytes, throws. Later copies and
            // decodes rely on this.
            if (length < 0 || length > data.Length - offset)
            {
                throw new System.IO.InvalidDataException("Invalid handshake field length.");
            }

            return length;
        }

        /// <summary>
        /// Build the client's handshake response containing our DH public key.
        /// </summary>
        public static byte[] CreateResponse(string clientPublicKey)
        {
            var keyBytes = System.Text.Encoding.ASCII.GetBytes(clientPublicKey);
            // Response: length(4) + type(4) + padding(12) + keyLen(4) + key + "TQClient"(8 ASCII)
            int respLen = 24 + keyBytes.Length + "TQClient".Length;

            var result = new byte[11 + respLen]; // 11 random bytes + packet
            var rng = new Random();
            int offset = 0;

            // 11 random bytes
            rng.NextBytes(result.AsSpan(0, 11));
            offset = 11;

            // Length field (response length minus 4)
            BitConverter.GetBytes(respLen - 4).CopyTo(result, offset); offset += 4;

            // Type = 12
            BitConverter.GetBytes(12).CopyTo(result, offset); offset += 4;

            // Random padding (12 bytes)
            rng.NextBytes(result.AsSpan(offset, 12)); offset += 12;

            // Key length + Key
            BitConverter.GetBytes(keyBytes.Length).CopyTo(result, offset); offset += 4;
            keyBytes.CopyTo(result, offset); offset += keyBytes.Length;

            // Client name "TQClient" (8 bytes)
            System.Text.Encoding.ASCII.GetBytes("TQClient").CopyTo(result, offset);

            return result;
        }
    }
}
