// Part of the server stand-ins: the listen-and-accept loop the account and game server share.
using System.Net;
using System.Net.Sockets;

namespace RenraDex.Stubs.GameServer;

internal static class TcpAcceptor
{
    /// <summary>Listens on the address (port 0 picks a free one) and serves each client on its own task.</summary>
    public static TcpListener Start(IPAddress address, int port, Func<TcpClient, Task> serve)
    {
        var listener = new TcpListener(address, port);
        listener.Start();
        _ = AcceptLoop(listener, serve);
        return listener;
    }

    private static async Task AcceptLoop(TcpListener listener, Func<TcpClient, Task> serve)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => serve(client));
        }
    }
}
