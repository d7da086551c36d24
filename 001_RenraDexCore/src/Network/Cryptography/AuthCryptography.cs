/*
 * Encrypts and decrypts byte buffers in place with a byte-wise cipher. Its keystream comes from
 * two 256-byte tables that the static constructor builds once and every instance shares. Each
 * instance keeps separate send and receive counters. The low byte of a counter picks an entry from
 * the first table and the high byte picks one from the second, so both peers must process the same
 * bytes in the same order for their counters to stay in step.
 */
using System.Security.Cryptography;

namespace RenraDex.Core.Network.Cryptography
{
    /// <summary>
    /// Counter-based stream encryption for the login exchange
    /// </summary>
    public class AuthCryptography
    {
        private static readonly byte[] CryptKey1;
        private static readonly byte[] CryptKey2;
        private static bool _initialized;

        /// <summary>
        /// Counters are ushort, so after 65536 bytes they wrap to zero and the keystream repeats.
        /// </summary>
        private ushort _encryptCounter;
        private ushort _decryptCounter;

        static AuthCryptography()
        {
            CryptKey1 = new byte[256];
            CryptKey2 = new byte[256];
            PrepareKeys();
        }

        private static void PrepareKeys()
        {
            if (_initialized) return;

            byte c1 = 157;  // 0x9D
            byte c2 = 98;   // 0x62

            for (int i = 0; i < 256; i++)
            {
                CryptKey1[i] = c1;
                CryptKey2[i] = c2;

                // Each table entry derives from the previous one, and the byte casts keep every
                // intermediate result modulo 256.
                c1 = unchecked((byte)(((byte)(c1 * 250) + 15) * c1 + 19));
                c2 = unchecked((byte)((121 - (byte)(c2 * 92)) * c2 + 109));
            }

            _initialized = true;
        }

        public AuthCryptography()
        {
            _encryptCounter = 0;
            _decryptCounter = 0;
        }

        /// <summary>
        /// Zeroes both directions at once; the peer must reset at the same point in the stream, or
        /// later bytes decode wrongly.
        /// </summary>
        public void Reset()
        {
            _encryptCounter = 0;
            _decryptCounter = 0;
        }

        /// <summary>
        /// Encrypt buffer
        /// </summary>
        public void Encrypt(byte[] buffer)
        {
            Encrypt(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Changes the buffer in place, and a zero or negative length changes nothing and leaves
        /// the counter alone. For example, a counter of 0x0102 gives b1 = 2 and b2 = 1, so the byte
        /// is XORed with CryptKey1[2] ^ CryptKey2[1].
        /// </summary>
        public void Encrypt(byte[] buffer, int offset, int length)
        {
            for (int i = 0; i < length; i++)
            {
                byte b1 = unchecked((byte)(_encryptCounter & 0xFF));
                byte b2 = unchecked((byte)(_encryptCounter >> 8));

                // Step 1: XOR with 0xAB (the reverse of Decrypt's steps, so Decrypt undoes it)
                buffer[offset + i] = unchecked((byte)(buffer[offset + i] ^ 0xAB));
                // Step 2: Swap nibbles + bit rotate
                buffer[offset + i] = unchecked((byte)((buffer[offset + i] >> 4) | (buffer[offset + i] << 4)));
                // Step 3: XOR with keys
                buffer[offset + i] = unchecked((byte)(buffer[offset + i] ^ (CryptKey1[b1] ^ CryptKey2[b2])));
                _encryptCounter++;
            }
        }

        /// <summary>
        /// Decrypt buffer
        /// </summary>
        public void Decrypt(byte[] buffer)
        {
            Decrypt(buffer, 0, buffer.Length);
        }

        public void Decrypt(byte[] buffer, int offset, int length)
        {
            // Applies Encrypt's three steps in reverse order, and each step is its own inverse, so
            // with equal counters the original byte comes back.
            for (int i = 0; i < length; i++)
            {
                byte b1 = unchecked((byte)(_decryptCounter & 0xFF));
                byte b2 = unchecked((byte)(_decryptCounter >> 8));

                // Step 1: XOR with keys
                buffer[offset + i] = unchecked((byte)(buffer[offset + i] ^ (CryptKey1[b1] ^ CryptKey2[b2])));
                // Step 2: Swap nibbles + bit rotate
                buffer[offset + i] = unchecked((byte)((buffer[offset + i] >> 4) | (buffer[offset + i] << 4)));
                // Step 3: XOR with 0xAB
                buffer[offset + i] = unchecked((byte)(buffer[offset + i] ^ 0xAB));
                _decryptCounter++;
            }
        }
    }
}
