using System.Security.Cryptography;

namespace RenraDex.Core.Network.Cryptography;

/// <summary>
/// Game stream cipher: Triple DES in 64-bit cipher feedback mode, with one feedback register per
/// direction so each direction's stream carries on across calls.
/// </summary>
public sealed class GameCryptography
{
    private const int BlockSize = 8;
    private readonly TripleDES _cipher = TripleDES.Create();
    private readonly FeedbackState _encrypt = new(), _decrypt = new();

    private sealed class FeedbackState
    {
        public readonly byte[] Register = new byte[BlockSize];
        public readonly byte[] KeyStream = new byte[BlockSize];
        public int Position;

        public void Reset(byte[] iv)
        {
            if (iv.Length != BlockSize) throw new ArgumentException("The cipher needs an 8-byte IV.", nameof(iv));
            iv.CopyTo(Register, 0);
            Position = 0;
        }
    }

    /// <summary>
    /// Sets the key and resets both directions to zero IVs. Any key length works: it is stretched
    /// through SHA-256 to the 24 bytes Triple DES takes.
    /// </summary>
    public void SetKey(byte[] key)
    {
        _cipher.Key = SHA256.HashData(key).AsSpan(0, 24).ToArray();
        _encrypt.Reset(new byte[BlockSize]);
        _decrypt.Reset(new byte[BlockSize]);
    }

    /// <summary>
    /// Sets the IVs of both directions and restarts their streams. The client passes its own IV
    /// first; a server end passes the same two swapped.
    /// </summary>
    public void SetIvs(byte[] encryptIv, byte[] decryptIv)
    {
        _encrypt.Reset(encryptIv);
        _decrypt.Reset(decryptIv);
    }

    /// <summary>Encrypts the buffer in place, continuing the outgoing stream.</summary>
    public void Encrypt(byte[] buffer) => Process(_encrypt, buffer, true);

    /// <summary>Decrypts the buffer in place, continuing the incoming stream.</summary>
    public void Decrypt(byte[] buffer) => Process(_decrypt, buffer, false);

    private void Process(FeedbackState state, byte[] buffer, bool encrypt)
    {
        for (int i = 0; i < buffer.Length; i++)
        {
            // A new key-stream block is made from the register, which by then holds the previous
            // ciphertext block (or the IV).
            if (state.Position == 0)
                _cipher.EncryptEcb(state.Register, state.KeyStream, PaddingMode.None);
            byte input = buffer[i];
            buffer[i] = (byte)(input ^ state.KeyStream[state.Position]);
            state.Register[state.Position] = encrypt ? buffer[i] : input;
            state.Position = (state.Position + 1) % BlockSize;
        }
    }
}
