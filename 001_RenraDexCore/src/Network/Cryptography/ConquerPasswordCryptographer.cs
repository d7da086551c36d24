using System.Security.Cryptography;
using System.Text;

namespace RenraDex.Core.Network.Cryptography;

/// <summary>
/// Encrypts the 16-byte password block under a key drawn from the account name (AES-128 over the
/// SHA-256 of the name), so the same password differs between accounts.
/// </summary>
public sealed class ConquerPasswordCryptographer
{
    private readonly byte[] _key;

    /// <summary>Keys the cryptographer with the account name.</summary>
    public ConquerPasswordCryptographer(string username) =>
        _key = SHA256.HashData(Encoding.UTF8.GetBytes(username)).AsSpan(0, 16).ToArray();

    /// <summary>Encrypts whole 16-byte blocks; the caller passes one zero-padded block.</summary>
    public byte[] Encrypt(byte[] block)
    {
        using var aes = Aes.Create();
        aes.Key = _key;
        return aes.EncryptEcb(block, PaddingMode.None);
    }
}
