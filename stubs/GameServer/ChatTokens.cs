// Stand-in for the game server's companion-chat token issuer and the chat proxy's token check:
// header.claims.signature, HMAC-SHA256 over the first two parts with the stand-ins' shared secret.
// Shared with stubs/HttpServices (linked there).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenraDex.Stubs.GameServer;

/// <summary>Issues and checks the signed chat tokens the game server pushes in MsgChatToken.</summary>
public static class ChatTokens
{
    private static readonly string Header = Encode(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));

    /// <summary>A token for this character, valid for the given time.</summary>
    public static string Issue(byte[] secret, uint uid, string name, TimeSpan life)
    {
        var claims = JsonSerializer.SerializeToUtf8Bytes(new
        {
            sub = name,
            uid,
            exp = DateTimeOffset.UtcNow.Add(life).ToUnixTimeSeconds(),
        });
        var unsigned = Header + "." + Encode(claims);
        return unsigned + "." + Encode(HMACSHA256.HashData(secret, Encoding.ASCII.GetBytes(unsigned)));
    }

    /// <summary>The character name a valid, unexpired token was issued for; null otherwise.</summary>
    public static string? Verify(byte[] secret, string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3)
            return null;
        var expected = Encode(HMACSHA256.HashData(secret, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(parts[2])))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(Decode(parts[1]));
            if (doc.RootElement.GetProperty("exp").GetInt64() < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return null;
            return doc.RootElement.GetProperty("sub").GetString();
        }
        catch (Exception) { return null; }
    }

    private static string Encode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Decode(string text)
    {
        var b64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
    }
}
