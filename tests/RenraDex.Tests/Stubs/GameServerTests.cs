using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Tests.Stubs;

/// <summary>The game's login, character and world jobs, run against the server stand-ins.</summary>
public sealed class GameServerTests : IDisposable
{
    private readonly StandInServers _servers = new();

    [Fact]
    public async Task NewAccount_CreatesCharacter_AndEntersTheMap()
    {
        _servers.Store.SetAccount("tester", "secret1");
        using var session = await _servers.LoginAsync("tester", "secret1");
        await session.WaitFor(GamePackets.Message);
        Assert.True(session.Client.RequiresCharacterCreation);

        session.Net.SendRaw(new MsgRegister { Name = "Hero1", Body = MsgRegister.Bodies.FemaleSlim, Class = MsgRegister.Classes.Taoist }.ToBytes());
        var hero = MsgHeroInfo.Parse(await session.WaitFor(GamePackets.HeroInfo));
        Assert.True(session.Client.IsLoggedIn);
        Assert.Equal(("Hero1", (byte)100), (session.Client.PlayerName, hero.Class));

        session.Net.SendRaw(MsgAction.CreateSetLocation(hero.UID, 0, 0, 0).ToBytes());
        await session.WaitFor(GamePackets.Action);
        Assert.Equal((1002u, (ushort)430, (ushort)378), (session.Client.MapId, session.Client.X, session.Client.Y));
    }

    [Fact]
    public async Task WrongPassword_IsRefused()
    {
        _servers.Store.SetAccount("tester", "secret1");
        var result = await new ReconnectionManager("127.0.0.1", _servers.AccountPort, "tester", "secret2").AttemptReconnectAsync();
        Assert.True(result.IsAuthFailure);
        Assert.Equal("Invalid username or password", result.ErrorMessage);
    }

    [Fact]
    public async Task Players_SeeEachOthersWalkAndTalk()
    {
        using var first = await _servers.EnterWorldAsync("alpha", "pw1", "Alpha");
        using var second = await _servers.EnterWorldAsync("beta", "pw2", "Beta");
        uint alpha = first.Client.PlayerUID;

        first.Net.SendRaw(new MsgWalk { UID = alpha, Direction = 2 }.ToBytes());
        Assert.Equal(alpha, MsgWalk.Parse(await second.WaitFor(GamePackets.Movement)).UID);

        first.Net.SendRaw(new MsgMessage { Mode = MsgMessage.ChatMode.Talk, From = "Alpha", To = "ALL", Message = "hi there" }.ToBytes());
        var heard = MsgMessage.Parse(await second.WaitFor(GamePackets.Message, p => MsgMessage.Parse(p).Mode == MsgMessage.ChatMode.Talk));
        Assert.Equal(("Alpha", "hi there"), (heard.From, heard.Message));
    }

    public void Dispose() => _servers.Dispose();
}
