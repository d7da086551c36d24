using System.Net.Sockets;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Core.Network.Connection;

/// <summary>
/// Account server login over plain TCP: reads the password seed, sends the Authentication packet
/// and reads the Forward answer naming the game server.
/// </summary>
public sealed class AccountServerClient : IDisposable
{
    private readonly string _host;
    private readonly int _port;
    private TcpClient? _client;

    /// <summary>Creates a client for the given account server.</summary>
    public AccountServerClient(string host, int port)
    {
        _host = host;
        _port = port;
    }

    /// <summary>The server's answer once a login has got that far, else null.</summary>
    public Forward? ForwardResponse { get; private set; }

    /// <summary>Logs in; true when the server forwards the account to a game server.</summary>
    public async Task<bool> LoginAsync(string username, string password, string server)
    {
        try
        {
            _client = new TcpClient { NoDelay = true };
            await _client.ConnectAsync(_host, _port);
            var stream = _client.GetStream();
            var seedPacket = new byte[PasswordCryptographySeed.PacketSize];
            await stream.ReadExactlyAsync(seedPacket);
            var seed = PasswordCryptographySeed.Deserialize(seedPacket);
            var auth = new Authentication { Seed = seed.Seed, Username = username, Password = password, Server = server };
            await stream.WriteAsync(auth.Serialize());
            var forwardPacket = new byte[Forward.PacketSize];
            await stream.ReadExactlyAsync(forwardPacket);
            ForwardResponse = Forward.Deserialize(forwardPacket);
            return ForwardResponse.IsSuccess;
        }
        catch (Exception ex) when (ex is SocketException or IOException or ArgumentException)
        {
            LogFile.Error("[AccountServerClient] Login failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Closes the connection.</summary>
    public void Dispose() => _client?.Dispose();
}
