/*
 * Process-wide static store for the last login's credentials, server address, ports and region, so
 * a later reconnect can reuse them. The six properties are set one at a time with no locking.
 * Clear resets strings to empty and ports to zero.
 */
namespace RenraDex.Core.Network.Connection;

public static class ReconnectionState
{
    public static string Username { get; private set; } = "";
    public static string Password { get; private set; } = "";
    public static string ServerIp { get; private set; } = "";
    public static int AccountServerPort { get; private set; }
    public static int GameServerPort { get; private set; }
    public static string Region { get; private set; } = "";

    /// <summary>
    /// Only username, password and server IP are checked. Zero ports or an empty region still count
    /// as having credentials.
    /// </summary>
    public static bool HasCredentials => !string.IsNullOrEmpty(Username) &&
                                         !string.IsNullOrEmpty(Password) &&
                                         !string.IsNullOrEmpty(ServerIp);

    public static void StoreCredentials(string username, string password,
        string serverIp, int accountServerPort, int gameServerPort, string region)
    {
        Username = username;
        Password = password;
        ServerIp = serverIp;
        AccountServerPort = accountServerPort;
        GameServerPort = gameServerPort;
        Region = region;
    }

    public static void Clear()
    {
        Username = "";
        Password = "";
        ServerIp = "";
        AccountServerPort = 0;
        GameServerPort = 0;
        Region = "";
    }
}
