using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using RenraDex.Core.Chat;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.AI;
using RenraDex.Game.Scenes;
using RenraDex.Game.UI;
using RenraDex.Stubs.HttpServices;
using RenraDex.Tests.Stubs;

namespace RenraDex.Tests.Game;

/// <summary>The game's sign-in and its HTTP clients, run against the server stand-ins on this machine.</summary>
[Collection(StandInsCollection.Name)]
public sealed class OnlineTests : IDisposable
{
    private readonly StandInServers _servers = new();
    private readonly WebApplication _http;
    private readonly string _url;

    public OnlineTests()
    {
        // Blocks on the start because a constructor cannot await; port 0 lets the host take a free
        // port, which is read back from Urls below.
        _http = HttpServicesHost.StartAsync(new HttpServicesOptions
        {
            Port = 0, DataFolder = _servers.Data, AccountPort = _servers.AccountPort, GamePort = _servers.GamePort,
        }).GetAwaiter().GetResult();
        _url = _http.Urls.First();
        // All three clients are pointed at the one host; the variables are process-wide, so each
        // new instance overwrites the previous address.
        foreach (var name in new[] { "FORGE_REPORTS_URL", "FORGE_FORGE_LOG_URL", "FORGE_CHAT_URL" })
            Environment.SetEnvironmentVariable(name, _url);
    }

    [Fact]
    public async Task SignInShowsTheRefusalAndANewAccountReachesTheWorld()
    {
        _servers.Store.SetAccount("tester", "secret1");
        var login = new LoginScene(null, "127.0.0.1", _servers.AccountPort);
        var signIn = typeof(LoginScene).GetMethod("SignInAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // The wrong password must end with the refusal text in the scene's status field.
        await (Task)signIn.Invoke(login, ["tester", "wrong"])!;
        Assert.Equal("Invalid username or password", typeof(LoginScene).GetField("_status", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(login));

        // Signs in with the right password, creates Hero1 and enters the world; the client's name,
        // map and position must match what the store saved for the new character.
        using var session = await _servers.EnterWorldAsync("tester", "secret1", "Hero1");
        var character = _servers.Store.Find("tester")!.Character!;
        Assert.True(session.Client.IsLoggedIn);
        Assert.Equal(("Hero1", character.MapId, character.X, character.Y),
            (session.Client.PlayerName, session.Client.MapId, session.Client.X, session.Client.Y));
    }

    [Fact]
    public async Task ServerListBugReportAndForgeLogReachTheGame()
    {
        var entry = Assert.Single(await ServerListFetcher.FetchAsync(_url));
        Assert.Equal(("127.0.0.1", _servers.AccountPort, _servers.GamePort), (entry.ServerIp, entry.AccountServerPort, entry.GameServerPort));

        // Goes to the FORGE_REPORTS_URL host; on failure Message is passed to the assert so it
        // shows in the test output.
        var report = await BugReportSubmitter.SubmitAsync("Hero1", "Stuck", "Cannot walk past the bridge", [1, 2, 3]);
        Assert.True(report.Success, report.Message);

        using var session = await _servers.EnterWorldAsync("alpha", "pw1", "Alpha");
        var item = MsgItem.Parse(await session.WaitFor(GamePackets.Item));
        // The first item packet after entering the world names an item whose history must hold
        // exactly one create row by Alpha.
        var history = await ForgeLogClient.FetchItemHistoryAsync(item.UID);
        Assert.True(history.Success, history.Message);
        Assert.Equal(("create", "Alpha"), (Assert.Single(history.Rows).ActionType, history.Rows[0].PlayerName));
    }

    [Fact]
    public async Task CompanionChatAnswersWithTheGameServersToken()
    {
        using var session = await _servers.EnterWorldAsync("alpha", "pw1", "Alpha");
        // The token the game server sends after entering the world is what the chat service
        // presents to the proxy.
        ChatTokenManager.SetToken(MsgChatToken.Parse(await session.WaitFor(GamePackets.ChatToken)).Token);
        var chat = new CompanionChatService();
        chat.OpenConversation("Alpha", "Qualarex");
        Assert.Contains("where is the market", await chat.SendMessageAsync("where is the market"));
        chat.CloseConversation();

        // A reply that comes after the player closed the chat and opened another is dropped.
        // (Checked here: the chat service keeps the first FORGE_CHAT_URL it reads.)
        var dialog = new DialogSystem(null!);
        dialog.OpenCompanionChat(0, "Qualarex", "Alpha");
        var reply = (Task)typeof(DialogSystem).GetMethod("HandleChatResponseAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(dialog, ["where is the market"])!;
        dialog.Close();
        dialog.OpenCompanionChat(0, "Ying", "Alpha");
        await reply;
        Assert.Empty((List<string>)typeof(DialogSystem).GetField("_textLines", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dialog)!);
        dialog.Close();
    }

    /// <summary>
    /// Says "hello" to the companion Qualarex (UID 501), then "follow me" to Ying (502), in a world scene with
    /// no bubble display, so each send stops before it asks the chat proxy. Returns the chat service and the
    /// conversation that was open after "hello".
    /// </summary>
    private static (CompanionChatService Chat, object? QualarexTalk) TalkToQualarexThenYing(NetworkManager net)
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        var world = new WorldState();
        world.SpawnPlayer(new MsgSpawnPlayer { UID = 501, Name = "Qualarex", Mesh = 50010, IsCivilian = true });
        world.SpawnPlayer(new MsgSpawnPlayer { UID = 502, Name = "Ying", Mesh = 50030, IsCivilian = true });
        // GetUninitializedObject skips WorldScene's constructor, so only the three fields set next
        // hold values and every other field stays at its default.
        var scene = (WorldScene)RuntimeHelpers.GetUninitializedObject(typeof(WorldScene));
        foreach (var (field, value) in new (string, object)[] { ("_worldState", world), ("_networkManager", net), ("_chatManager", new ChatManager(net)) })
            typeof(WorldScene).GetField(field, Private)!.SetValue(scene, value);
        // Set for the two sends and cleared before returning, because the token manager is static
        // and shared by every test in the process.
        ChatTokenManager.SetToken("token");
        var talk = typeof(WorldScene).GetMethod("HandleCompanionChatMessage", Private)!;
        talk.Invoke(scene, ["hello", "Qualarex"]);
        var chat = (CompanionChatService)typeof(WorldScene).GetField("_worldChatService", Private)!.GetValue(scene)!;
        // Captured after the first send so the caller can compare it by reference with the
        // conversation after the second send.
        var qualarexTalk = chat.Messages;
        talk.Invoke(scene, ["follow me", "Ying"]);
        ChatTokenManager.SetToken(null);
        return (chat, qualarexTalk);
    }

    [Fact]
    public void CompanionActionsGoToTheCompanionAddressedLast()
    {
        // A manager marked connected with no socket keeps what it is handed in its send queue.
        var net = new NetworkManager();
        typeof(NetworkManager).GetProperty("State")!.SetValue(net, ConnectionState.Connected);
        var (chat, _) = TalkToQualarexThenYing(net);

        // The proxy's reply to "follow me" carries set_follow.
        chat.ActionsReceived!([new CompanionAction("set_follow", true)]);
        // The first queued packet is the follow action; the four bytes from offset 4 must read
        // 502, Ying's UID, rather than 501, Qualarex's, because Ying was addressed last.
        var sent = (ConcurrentQueue<byte[]>)typeof(NetworkManager).GetField("_outgoingPackets", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(net)!;
        Assert.True(sent.TryDequeue(out var packet));
        Assert.Equal(502u, BitConverter.ToUInt32(packet, 4));
    }

    [Fact]
    public void AddressingAnotherCompanionOpensItsOwnConversation()
    {
        // Ying's line must not be sent, answered or kept as part of the talk with Qualarex.
        var (chat, qualarexTalk) = TalkToQualarexThenYing(new NetworkManager(true));
        // A different list object after the second send shows Ying's line started a new
        // conversation instead of extending Qualarex's.
        Assert.NotSame(qualarexTalk, chat.Messages);
    }

    public void Dispose()
    {
        _http.StopAsync().GetAwaiter().GetResult();
        _servers.Dispose();
    }
}
