using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace RenraDex.Core.Network.Cryptography;

/// <summary>RC5-32 block cipher (12 rounds) over 8-byte blocks, keyed by the given bytes.</summary>
public sealed class RC5
{
    private const int BlockSize = 8;
    private readonly RC532Engine _engine = new();

    /// <summary>Creates the cipher for encryption with the given key.</summary>
    public RC5(byte[] key) => _engine.Init(true, new RC5Parameters(key, 12));

    /// <summary>Encrypts the data block by block; a partial last block is zero-padded.</summary>
    public byte[] Encrypt(byte[] data)
    {
        var output = new byte[(data.Length + BlockSize - 1) / BlockSize * BlockSize];
        data.CopyTo(output, 0);
        for (int i = 0; i < output.Length; i += BlockSize)
            _engine.ProcessBlock(output, i, output, i);
        return output;
    }
}
