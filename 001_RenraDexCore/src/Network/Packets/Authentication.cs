using System.Text;
using RenraDex.Core.Network.Cryptography;

namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Authentication packet (1086) sent to login server
/// Contains the username and the encrypted password
/// </summary>
public class Authentication
{
    public const ushort PacketId = 1086;
    public const int PacketSize = 276;

    public int Seed { get; set; }  // Server sends this first (for RC5)

    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;

    /// <summary>
    /// Build the authentication packet
    /// </summary>
    public byte[] Serialize()
    {
        // Fixed 276-byte layout: size and id in the header, name at 4, password at 132, server at
        // 260. Fields longer than 16 bytes are silently cut, and shorter ones are zero-padded by
        // the new array.
        byte[] packet = new byte[PacketSize];
        
        BitConverter.GetBytes((ushort)PacketSize).CopyTo(packet, 0);
        BitConverter.GetBytes(PacketId).CopyTo(packet, 2);
        
        // Username at offset 4 (up to 16 bytes)
        byte[] usernameBytes = Encoding.ASCII.GetBytes(Username);
        // Username is ASCII-encoded here, while the password and server are UTF-8. Non-ASCII name
        // characters become '?'.
        Array.Copy(usernameBytes, 0, packet, 4, Math.Min(usernameBytes.Length, 16));
        
        // Password at offset 132 (16 bytes, encrypted with the legacy salt)
        byte[] encryptedPwd = EncryptPassword(Password, Username, Seed);
        // Only the first 16 bytes of the cipher output go on the wire.
        Array.Copy(encryptedPwd, 0, packet, 132, Math.Min(encryptedPwd.Length, 16));
        
        // Server name at offset 260 (16 bytes)
        byte[] serverBytes = Encoding.UTF8.GetBytes(Server);
        Array.Copy(serverBytes, 0, packet, 260, Math.Min(serverBytes.Length, 16));
        
        return packet;
    }

    /// <summary>
    /// Take the first 16 bytes of the password, encrypt them with the
    /// username-keyed password cryptographer, then RC5-encrypt the result with
    /// a key drawn from the legacy MSVCRT random sequence seeded by the server seed.
    /// </summary>
    private static byte[] EncryptPassword(string password, string username, int seed)
    {
        var pwdCipher = new ConquerPasswordCryptographer(username);
        var pwdBytes = Encoding.UTF8.GetBytes(password);
        var block = new byte[16];
        // Passwords longer than 16 UTF-8 bytes are truncated, and shorter ones are zero-padded to
        // the 16-byte block.
        Array.Copy(pwdBytes, 0, block, 0, Math.Min(pwdBytes.Length, 16));
        var encryptedPassword = pwdCipher.Encrypt(block);

        // Reseeds the shared MsgvcrtRandom state, so the 16 key bytes depend only on the seed; any
        // other Rand call between these lines would change the key.
        MsvcrtRandom.Srand(seed);
        var salt = new byte[16];
        for (int i = 0; i < 16; i++)
            salt[i] = (byte)MsvcrtRandom.Rand();
        var envelope = new RC5(salt);
        return envelope.Encrypt(encryptedPassword);
    }
}
