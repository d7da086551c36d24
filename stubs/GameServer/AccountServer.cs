// Stand-in for the game's account (login) server: sends the password seed (PasswordCryptographySeed),
// checks the Authentication packet against the stand-in's store and answers with Forward, which
// names the game server stand-in or carries the refusal code.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using RenraDex.Core;
using RenraDex.Core.Network.Cryptography;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Stubs.GameServer;

/// <summary>Logins the account server has let through, waiting for MsgLogin on the game server: key to account id.</summary>
public sealed class LoginTickets
{
    private readonly ConcurrentDictionary<uint, uint> _tickets = new();

    /// <summary>Issues a one-time key for the account.</summary>
    public uint Issue(uint accountId)
    {
        uint key;
        do key = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue);
        while (!_tickets.TryAdd(key, accountId));
        return key;
    }

    /// <summary>Takes the key back; true with the account id when it was issued for that account.</summary>
    public bool Redeem(uint key, uint accountId) => _tickets.TryRemove(new KeyValuePair<uint, uint>(key, accountId));
}

/// <summary>The account server: one short exchange per connection.</summary>
public sealed class AccountServer : IDisposable
{
    private static readonly object SeedLock = new();
    private readonly StubStore _store;
    private readonly LoginTickets _tickets;
    private readonly string _gameHost;
    private readonly Func<int> _gamePort;
    private TcpListener? _listener;

    public AccountServer(StubStore store, LoginTickets tickets, string gameHost, Func<int> gamePort)
    {
        _store = store;
        _tickets = tickets;
        _gameHost = gameHost;
        _gamePort = gamePort;
    }

    /// <summary>Starts listening; returns the port (0 picks a free one).</summary>
    public int Start(IPAddress address, int port)
    {
        _listener = TcpAcceptor.Start(address, port, Serve);
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            int seed = RandomNumberGenerator.GetInt32(int.MaxValue);
            var seedPacket = new byte[PasswordCryptographySeed.PacketSize];
            BitConverter.GetBytes((ushort)PasswordCryptographySeed.PacketSize).CopyTo(seedPacket, 0);
            BitConverter.GetBytes(PasswordCryptographySeed.PacketId).CopyTo(seedPacket, 2);
            BitConverter.GetBytes(seed).CopyTo(seedPacket, 4);
            await stream.WriteAsync(seedPacket);

            var auth = new byte[Authentication.PacketSize];
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await stream.ReadExactlyAsync(auth, timeout.Token);
            await stream.WriteAsync(Answer(auth, seed));
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException)
        {
            LogFile.Write("[AccountServer] Connection dropped: " + ex.Message);
        }
    }

    /// <summary>Checks one Authentication packet and builds the Forward answer.</summary>
    private byte[] Answer(byte[] auth, int seed)
    {
        if (BitConverter.ToUInt16(auth, 0) != Authentication.PacketSize || BitConverter.ToUInt16(auth, 2) != Authentication.PacketId)
            return BuildForward(0, (uint)Forward.ForwardType.InvalidAuthenticationProtocol, "", 0);

        string name = Field(auth, 4);
        var account = _store.Find(name);
        if (account == null)
        {
            LogFile.Write($"[AccountServer] Unknown account '{name}'");
            return BuildForward(0, (uint)Forward.ForwardType.WrongAccount, "", 0);
        }

        // The client sends the stored block enveloped in RC5 under a key drawn from the seed; the
        // same envelope over the stored block must give the same 16 bytes.
        byte[] expected;
        lock (SeedLock)
        {
            MsvcrtRandom.Srand(seed);
            var salt = new byte[16];
            for (int i = 0; i < 16; i++)
                salt[i] = (byte)MsvcrtRandom.Rand();
            expected = new RC5(salt).Encrypt(Convert.FromHexString(account.PasswordBlock));
        }
        if (!CryptographicOperations.FixedTimeEquals(expected.AsSpan(0, 16), auth.AsSpan(132, 16)))
        {
            LogFile.Write($"[AccountServer] Wrong password for '{account.Name}'");
            return BuildForward(0, (uint)Forward.ForwardType.InvalidInfo, "", 0);
        }

        uint key = _tickets.Issue(account.Id);
        LogFile.Write($"[AccountServer] '{account.Name}' forwarded to {_gameHost}:{_gamePort()} (server field '{Field(auth, 260)}')");
        return BuildForward(key, account.Id, _gameHost, _gamePort());
    }

    private static string Field(byte[] data, int offset) => Encoding.UTF8.GetString(data, offset, 16).TrimEnd('\0');

    /// <summary>The 32-byte Forward layout Forward.Deserialize reads.</summary>
    private static byte[] BuildForward(uint identifier, uint stateOrType, string ip, int port)
    {
        var packet = new byte[Forward.PacketSize];
        BitConverter.GetBytes((ushort)packet.Length).CopyTo(packet, 0);
        BitConverter.GetBytes(Forward.PacketId).CopyTo(packet, 2);
        BitConverter.GetBytes(identifier).CopyTo(packet, 4);
        BitConverter.GetBytes(stateOrType).CopyTo(packet, 8);
        var ipBytes = Encoding.ASCII.GetBytes(ip);
        Array.Copy(ipBytes, 0, packet, 12, Math.Min(ipBytes.Length, 16));
        BitConverter.GetBytes(port).CopyTo(packet, 28);
        return packet;
    }

    public void Dispose() => _listener?.Stop();
}
