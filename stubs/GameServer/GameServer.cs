// Stand-in for the game's game server: takes the client after the account server's Forward,
// checks MsgLogin against the login tickets, sends NEW_ROLE or ANSWER_OK plus MsgHeroInfo, and
// creates characters from MsgRegister. The world part is in GameServer.World.cs.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using RenraDex.Core;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Stubs.GameServer;

/// <summary>The game server stand-in: login hand-over, characters and the world.</summary>
public sealed partial class GameServer : IDisposable
{
    private static readonly ushort[] Bodies = [MsgRegister.Bodies.MaleSlim, MsgRegister.Bodies.MaleMuscular, MsgRegister.Bodies.FemaleSlim, MsgRegister.Bodies.FemaleCurvy];
    private static readonly ushort[] Classes = [MsgRegister.Classes.Trojan, MsgRegister.Classes.Warrior, MsgRegister.Classes.Archer, MsgRegister.Classes.Ninja, MsgRegister.Classes.Taoist];

    private readonly StubStore _store;
    private readonly LoginTickets _tickets;
    private readonly WorldSettings _world;
    private readonly ConcurrentDictionary<GameConnection, byte> _connections = new();
    private readonly CancellationTokenSource _stop = new();
    private TcpListener? _listener;

    public GameServer(StubStore store, LoginTickets tickets, WorldSettings world)
    {
        _store = store;
        _tickets = tickets;
        _world = world;
    }

    /// <summary>Starts listening; returns the port (0 picks a free one).</summary>
    public int Start(IPAddress address, int port)
    {
        _listener = TcpAcceptor.Start(address, port, client => Serve(new GameConnection(client)));
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    private async Task Serve(GameConnection connection)
    {
        _connections[connection] = 0;
        try
        {
            await connection.RunAsync(Handle, _stop.Token);
        }
        catch (Exception ex) when (ex is IOException or SocketException or InvalidDataException or OperationCanceledException or ArgumentException)
        {
            // A client that leaves mid-handshake or closes its socket lands here; the socket is
            // the only thing held for it.
        }
        finally
        {
            _connections.TryRemove(connection, out _);
            Leave(connection);
            connection.Dispose();
        }
    }

    /// <summary>Hands one decrypted packet to its handler by type.</summary>
    private void Handle(GameConnection connection, byte[] packet)
    {
        var type = (GamePackets)BitConverter.ToUInt16(packet, 2);
        if (connection.Account == null && type != GamePackets.MsgLoginClient)
            return;
        switch (type)
        {
            case GamePackets.MsgLoginClient: HandleLogin(connection, packet); break;
            case GamePackets.Register: HandleRegister(connection, packet); break;
            case GamePackets.Action: HandleAction(connection, MsgAction.Parse(packet)); break;
            case GamePackets.Movement: HandleWalk(connection, packet); break;
            case GamePackets.Message: HandleChat(connection, MsgMessage.Parse(packet)); break;
            case GamePackets.ItemUsage: HandleItemUsage(connection, MsgItemUsage.Parse(packet)); break;
            case GamePackets.MsgTick:
                if (connection.Character != null)
                    connection.Send(ServerPackets.Tick(connection.Character.Uid));
                break;
            default:
                if (!HandleNpcPacket(connection, type, packet) && !HandleCombatPacket(connection, type, packet) &&
                    !HandleGmPacket(connection, type, packet))
                    LogFile.Write($"[GameServer] Packet {(ushort)type} not handled by the stand-in");
                break;
        }
    }

    /// <summary>MsgLogin: the key and account the account server's Forward carried.</summary>
    private void HandleLogin(GameConnection connection, byte[] packet)
    {
        var login = MsgLogin.FromBytes(packet);
        var account = _tickets.Redeem(login.Key, login.AccountHash) ? _store.FindById(login.AccountHash) : null;
        if (account == null)
        {
            connection.Send(ServerPackets.Message(MsgMessage.ChatMode.Dialog, "Login key refused. Log in again."));
            LogFile.Write($"[GameServer] MsgLogin refused for account {login.AccountHash}");
            return;
        }

        // A second login of the same account takes over: the older connection is closed.
        foreach (var other in _connections.Keys.Where(c => c != connection && c.Account?.Id == account.Id))
            other.Dispose();
        connection.Account = account;
        LogFile.Write($"[GameServer] Account '{account.Name}' logged in");
        if (account.Character == null)
            connection.Send(ServerPackets.Message(MsgMessage.ChatMode.Dialog, "NEW_ROLE"));
        else
            SendCharacter(connection);
    }

    /// <summary>MsgRegister: creates the account's character when the name and choices are valid.</summary>
    private void HandleRegister(GameConnection connection, byte[] packet)
    {
        var account = connection.Account!;
        using var reader = new PacketReader(packet);
        reader.Seek(20);
        string name = reader.ReadString(16);
        reader.Seek(52);
        ushort body = reader.ReadUInt16();
        byte job = reader.ReadUInt8();

        string? refusal =
            account.Character != null ? "This account already has a character." :
            name.Length is < 3 or > 16 || !name.All(char.IsLetterOrDigit) ? "Names are 3 to 16 letters or digits." :
            !Bodies.Contains(body) || !Classes.Contains(job) ? "Unknown body or class." :
            _store.CharacterNameTaken(name) ? $"The name {name} is taken." : null;
        if (refusal != null)
        {
            connection.Send(ServerPackets.Message(MsgMessage.ChatMode.PopUp, refusal));
            return;
        }

        uint uid = _store.NextUid(1_000_001);
        var character = new StubCharacter
        {
            Uid = uid, Name = name, Body = body, Class = job, Money = _world.StartMoney,
            MapId = _world.MapId, X = _world.X, Y = _world.Y,
        };
        _store.Update(() => account.Character = character);
        foreach (var itemType in _world.StarterItems)
            GiveItem(character, itemType, "create", "starting kit");
        LogFile.Write($"[GameServer] Character '{name}' created for '{account.Name}'");
        SendCharacter(connection);
    }

    /// <summary>ANSWER_OK, then the character's MsgHeroInfo.</summary>
    private void SendCharacter(GameConnection connection)
    {
        TagModerator(connection.Account!);
        connection.Send(ServerPackets.Message(MsgMessage.ChatMode.Dialog, "ANSWER_OK"));
        connection.Send(ServerPackets.HeroInfo(connection.Character!, connection.Account!.Permission));
    }

    /// <summary>Adds a new item to the character's bag and logs it.</summary>
    private StubItem GiveItem(StubCharacter character, uint itemType, string action, string details)
    {
        var item = new StubItem { Uid = _store.NextUid(50_000_001), ItemId = itemType };
        _store.Update(() => character.Items.Add(item));
        _store.AppendForgeLog(action, item.Uid, character, details);
        return item;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener?.Stop();
        foreach (var connection in _connections.Keys)
            connection.Dispose();
    }
}
