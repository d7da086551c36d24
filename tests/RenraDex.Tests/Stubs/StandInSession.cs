using System.Net;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Handlers;
using RenraDex.Core.Network.Packets;
using RenraDex.Stubs.GameServer;

namespace RenraDex.Tests.Stubs;

/// <summary>
/// Tests that start the stand-ins run one at a time: the game's login code and the account server
/// stand-in share the protocol's one static random generator.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class StandInsCollection
{
    public const string Name = "Stand-ins";
}

/// <summary>The account and game server stand-ins, started in-process on free 127.0.0.1 ports with their own data folder.</summary>
public sealed class StandInServers : IDisposable
{
    public readonly string Data = Directory.CreateTempSubdirectory("renradex-stubs-").FullName;
    public readonly StubStore Store;
    public readonly int AccountPort, GamePort;
    private readonly GameServer _game;
    private readonly AccountServer _account;

    public StandInServers()
    {
        Store = new StubStore(Data);
        var tickets = new LoginTickets();
        _game = new GameServer(Store, tickets, WorldSettings.Load(Data));
        GamePort = _game.Start(IPAddress.Loopback, 0);
        _account = new AccountServer(Store, tickets, "127.0.0.1", () => GamePort);
        AccountPort = _account.Start(IPAddress.Loopback, 0);
    }

    /// <summary>Logs in the game's way (ReconnectionManager: account server, Forward, handshake, MsgLogin).</summary>
    public async Task<ClientSession> LoginAsync(string name, string password)
    {
        var result = await new ReconnectionManager("127.0.0.1", AccountPort, name, password).AttemptReconnectAsync();
        Assert.True(result.Success, result.ErrorMessage);
        return new ClientSession(result.NewNetworkManager!);
    }

    /// <summary>Logs in with a character and enters the map.</summary>
    public async Task<ClientSession> EnterWorldAsync(string name, string password, string character)
    {
        Store.SetAccount(name, password);
        var session = await LoginAsync(name, password);
        await session.WaitFor(GamePackets.Message);
        if (session.Client.RequiresCharacterCreation)
            session.Net.SendRaw(new MsgRegister { Name = character, Body = MsgRegister.Bodies.MaleSlim, Class = MsgRegister.Classes.Trojan }.ToBytes());
        var hero = MsgHeroInfo.Parse(await session.WaitFor(GamePackets.HeroInfo));
        session.Net.SendRaw(MsgAction.CreateSetLocation(hero.UID, 0, 0, 0).ToBytes());
        await session.WaitFor(GamePackets.Action);
        return session;
    }

    public void Dispose()
    {
        _account.Dispose();
        _game.Dispose();
    }
}

/// <summary>A client connection as the game runs it: NetworkManager feeding a PacketRouter and its GameClient.</summary>
public sealed class ClientSession : IDisposable
{
    public readonly NetworkManager Net;
    public readonly GameClient Client = new();
    private readonly PacketRouter _router;
    private readonly List<byte[]> _received = [];

    public ClientSession(NetworkManager net)
    {
        Net = net;
        _router = new PacketRouter(Client);
        net.OnPacketReceived += reader =>
        {
            var packet = reader.Buffer.ToArray();
            _received.Add(packet);
            _router.Route((GamePackets)reader.PacketType, packet);
        };
    }

    /// <summary>Processes packets until one of the type (and matching the test) has come, and returns it.</summary>
    public async Task<byte[]> WaitFor(GamePackets type, Func<byte[], bool>? match = null)
    {
        for (int i = 0; i < 500; i++)
        {
            Net.ProcessPackets();
            var hit = _received.FirstOrDefault(p => BitConverter.ToUInt16(p, 2) == (ushort)type && (match == null || match(p)));
            if (hit != null)
            {
                _received.Remove(hit);
                return hit;
            }
            await Task.Delay(10);
        }
        throw new TimeoutException("No packet " + type);
    }

    /// <summary>Waits for the next SYSTEM notice (top left) and returns its text.</summary>
    public async Task<string> Notice() =>
        MsgMessage.Parse(await WaitFor(GamePackets.Message, p => MsgMessage.Parse(p).Mode == MsgMessage.ChatMode.TopLeftSystem)).Message;

    public void Dispose() => Net.Dispose();
}
