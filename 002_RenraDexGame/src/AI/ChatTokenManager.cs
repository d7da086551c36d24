namespace RenraDex.Game.AI;

/// <summary>
/// Stores the per-session NPC chat auth token pushed by the server.
/// An empty token is allowed; callers keep working when none has been pushed.
/// </summary>
public static class ChatTokenManager
{
    private static string _token = string.Empty;
    private static readonly object _lock = new();

    /// <summary>True once a token has been pushed for this session (informational only).</summary>
    public static bool HasToken
    {
        // Both null and empty count as no token, since SetToken stores null as empty.
        get { lock (_lock) return !string.IsNullOrEmpty(_token); }
    }

    /// <summary>The current token, or empty when none has been pushed yet.</summary>
    public static string Token
    {
        get { lock (_lock) return _token; }
    }

    /// <summary>
    /// Stores the token. Thread-safe. Never logs the signature segment, only
    /// the part of the token before it.
    /// </summary>
    public static void SetToken(string? token)
    {
        lock (_lock)
            _token = token ?? string.Empty;
        // The token parameter is checked here, not the field, so a null or empty value stores
        // empty and logs nothing.
        if (!string.IsNullOrEmpty(token))
        {
            // Log the (non-secret) claim payload segment only, never the signature.
            var dot = token.IndexOf('.');
            var second = dot >= 0 ? token.IndexOf('.', dot + 1) : -1;
            // Everything before the second dot is logged; a token with fewer than two dots is
            // logged only as malformed.
            var claims = second > 0 ? token[..second] : "(malformed)";
            Core.LogFile.Write($"[ChatToken] Received token for {claims}.<sig…>");
        }
    }

    /// <summary>
    /// Forget the token.
    /// </summary>
    public static void Clear()
    {
        lock (_lock)
            _token = string.Empty;
    }
}
