using Microsoft.AspNetCore.Builder;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.AI;
using RenraDex.Game.UI;
using RenraDex.Stubs.HttpServices;

namespace RenraDex.Tests.Stubs;

/// <summary>The game's HTTP clients against the HTTP services stand-in, pointed at it by their settings.</summary>
public sealed class HttpServicesTests : IDisposable
{
    private readonly StandInServers _servers = new();
    private readonly WebApplication _http;
    private readonly string _url;

    public HttpServicesTests()
    {
        _http = HttpServicesHost.StartAsync(new HttpServicesOptions
        {
            Port = 0, DataFolder = _servers.Data, AccountPort = _servers.AccountPort, GamePort = _servers.GamePort,
        }).GetAwaiter().GetResult();
        _url = _http.Urls.First();
        foreach (var name in new[] { "FORGE_REPORTS_URL", "FORGE_FORGE_LOG_URL", "FORGE_CHAT_URL" })
            Environment.SetEnvironmentVariable(name, _url);
    }

    [Fact]
    public async Task ServerList_NamesTheGameServer_WithItsPing()
    {
        var entry = Assert.Single(await ServerListFetcher.FetchAsync(_url));
        Assert.Equal(("127.0.0.1", _servers.AccountPort, _servers.GamePort), (entry.ServerIp, entry.AccountServerPort, entry.GameServerPort));
        Assert.True(entry.PingMs >= 0);
    }

    [Fact]
    public async Task BugReport_IsAcceptedWithAnId()
    {
        var result = await BugReportSubmitter.SubmitAsync("Hero1", "Stuck", "Cannot walk past the bridge", [1, 2, 3]);
        Assert.True(result.Success, result.Message);
        Assert.False(string.IsNullOrEmpty(result.ReportId));
    }

    [Fact]
    public async Task ForgeLog_ListsTheStartingItemsCreation()
    {
        using var session = await _servers.EnterWorldAsync("alpha", "pw1", "Alpha");
        var item = MsgItem.Parse(await session.WaitFor(GamePackets.Item));
        var result = await ForgeLogClient.FetchItemHistoryAsync(item.UID);
        Assert.True(result.Success, result.Message);
        Assert.Equal(("create", "Alpha"), (Assert.Single(result.Rows).ActionType, result.Rows[0].PlayerName));
    }

    [Fact]
    public async Task CompanionChat_AnswersOnlyWithTheGameServersToken()
    {
        using var session = await _servers.EnterWorldAsync("alpha", "pw1", "Alpha");
        var chat = new CompanionChatService();
        chat.OpenConversation("Alpha", "Qualarex");

        ChatTokenManager.SetToken("forged.claims.signature");
        Assert.Null(await chat.SendMessageAsync("hello"));

        ChatTokenManager.SetToken(MsgChatToken.Parse(await session.WaitFor(GamePackets.ChatToken)).Token);
        Assert.Contains("where is the market", await chat.SendMessageAsync("where is the market"));
        chat.CloseConversation();
    }

    public void Dispose()
    {
        _http.StopAsync().GetAwaiter().GetResult();
        _servers.Dispose();
    }
}
