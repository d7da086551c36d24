using System.Reflection;
using RenraDex.Core.Network.Connection;
using RenraDex.Game.Scenes;
using RenraDex.Stubs.HttpServices;
using RenraDex.Tests.Stubs;

namespace RenraDex.Tests.Game;

/// <summary>The screens before sign-in.</summary>
[Collection(StandInsCollection.Name)]
public class FrontTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    [Fact]
    public async Task AFailedRefreshDropsTheShownListSoTheErrorShows()
    {
        using var servers = new StandInServers();
        var http = await HttpServicesHost.StartAsync(new HttpServicesOptions
            { Port = 0, DataFolder = servers.Data, AccountPort = servers.AccountPort, GamePort = servers.GamePort });
        Environment.SetEnvironmentVariable("FORGE_SERVER_LIST_URL", http.Urls.First());
        var scene = new ServerSelectScene(null);
        scene.LoadContent();
        Task Fetch() => (Task)typeof(ServerSelectScene).GetField("_fetchTask", Private)!.GetValue(scene)!;
        await Fetch();
        Assert.Single((List<ServerEntry>)typeof(ServerSelectScene).GetField("_servers", Private)!.GetValue(scene)!);

        await http.DisposeAsync();
        typeof(ServerSelectScene).GetMethod("FetchServers", Private)!.Invoke(scene, null);
        await Fetch();
        // Draw shows the error for the Error state with an empty list.
        Assert.Equal("Error", typeof(ServerSelectScene).GetField("_state", Private)!.GetValue(scene)!.ToString());
        Assert.Empty((List<ServerEntry>)typeof(ServerSelectScene).GetField("_servers", Private)!.GetValue(scene)!);
    }
}
