using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Core.Network.Cryptography;

/// <summary>
/// Diffie-Hellman key exchange over the prime and generator the server sends. Numbers travel as
/// hexadecimal ASCII strings.
/// </summary>
public sealed class DHKeyExchange
{
    private readonly BigInteger _p;
    private readonly BigInteger _privateKey;

    /// <summary>Creates a key pair for the given hex prime and generator.</summary>
    public DHKeyExchange(string p, string g)
    {
        _p = ParseHex(p);
        var generator = ParseHex(g);
        if (_p <= 3 || generator < 2 || generator >= _p) throw new ArgumentException("Invalid Diffie-Hellman parameters.");
        // Eight extra random bytes keep the reduction bias negligible; the key lies in [2, p-2].
        var random = RandomNumberGenerator.GetBytes(_p.GetByteCount(isUnsigned: true) + 8);
        _privateKey = new BigInteger(random, isUnsigned: true) % (_p - 3) + 2;
        PublicKey = BigInteger.ModPow(generator, _privateKey, _p).ToString("X");
    }

    /// <summary>This end's public key as a hex string.</summary>
    public string PublicKey { get; }

    /// <summary>Reads the server handshake: IVs, prime, generator and the server's public key.</summary>
    public static MsgHandshake ParseServerHandshake(byte[] data) => MsgHandshake.Parse(data);

    /// <summary>Computes the shared secret (big-endian bytes) from the other end's hex public key.</summary>
    public byte[] ComputeSharedSecret(string otherPublicKey)
    {
        var other = ParseHex(otherPublicKey);
        if (other < 2 || other > _p - 2) throw new InvalidDataException("Invalid Diffie-Hellman public key.");
        return BigInteger.ModPow(other, _privateKey, _p).ToByteArray(isUnsigned: true, isBigEndian: true);
    }

    /// <summary>Builds the client's handshake answer carrying this end's public key.</summary>
    public byte[] CreateClientResponse() => MsgHandshake.CreateResponse(PublicKey);

    // The leading zero keeps a high first digit from reading as a negative number.
    private static BigInteger ParseHex(string hex) => BigInteger.Parse("0" + hex.Trim(), NumberStyles.AllowHexSpecifier);
}
