using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Scenes;
using RenraDex.Stubs.HttpServices;
using RenraDex.Tests.Stubs;

namespace RenraDex.Tests.Game;

/// <summary>The screens before sign-in.</summary>
[Collection(StandInsCollection.Name)]
public class FrontTests
{
    /// <summary>
    /// Flags for the private instance members every test here reaches by name; if a member is
    /// renamed, GetField or GetMethod returns null and the call after it throws.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    [Fact]
    public async Task AFailedRefreshDropsTheShownListSoTheErrorShows()
    {
        using var servers = new StandInServers();
        var http = await HttpServicesHost.StartAsync(new HttpServicesOptions
            { Port = 0, DataFolder = servers.Data, AccountPort = servers.AccountPort, GamePort = servers.GamePort });
        // Set before the scene is built so the fetch started by LoadContent reads this host's
        // address; port 0 lets the host pick a free port, which is why the URL is read back from
        // Urls.
        Environment.SetEnvironmentVariable("FORGE_SERVER_LIST_URL", http.Urls.First());
        var scene = new ServerSelectScene(null);
        scene.LoadContent();
        // A function rather than a stored task because FetchServers puts a new task in the field,
        // so each call reads the current one.
        Task Fetch() => (Task)typeof(ServerSelectScene).GetField("_fetchTask", Private)!.GetValue(scene)!;
        await Fetch();
        Assert.Single((List<ServerEntry>)typeof(ServerSelectScene).GetField("_servers", Private)!.GetValue(scene)!);

        // Stopping the host makes the second fetch fail, and that failure must clear the one entry
        // left from the first fetch.
        await http.DisposeAsync();
        typeof(ServerSelectScene).GetMethod("FetchServers", Private)!.Invoke(scene, null);
        await Fetch();
        // Draw shows the error for the Error state with an empty list.
        Assert.Equal("Error", typeof(ServerSelectScene).GetField("_state", Private)!.GetValue(scene)!.ToString());
        Assert.Empty((List<ServerEntry>)typeof(ServerSelectScene).GetField("_servers", Private)!.GetValue(scene)!);
    }

    [Fact]
    public async Task EnterOnACharacterSendsTheEnterWorldRequest()
    {
        using var servers = new StandInServers();
        servers.Store.SetAccount("picker", "secret1");
        using var session = await servers.LoginAsync("picker", "secret1");
        await session.WaitFor(GamePackets.Message);
        // The new account has no character yet, so one is registered, and the hero info the server
        // sends back supplies the UID and name to pick.
        session.Net.SendRaw(new MsgRegister { Name = "Picker", Body = MsgRegister.Bodies.MaleSlim, Class = MsgRegister.Classes.Trojan }.ToBytes());
        var hero = MsgHeroInfo.Parse(await session.WaitFor(GamePackets.HeroInfo));
        var scene = new CharacterSelectScene(null, session.Client, session.Net);
        typeof(CharacterSelectScene).GetMethod("SelectCharacter", Private)!.Invoke(scene,
            new object[] { new CharacterSelectScene.CharacterInfo { UID = hero.UID, Name = hero.Name } });
        // The server answers the location request with the hero's map.
        await session.WaitFor(GamePackets.Action);
    }

    [Fact]
    public void TypingAGIntoTheNameKeepsTheChosenGenderAndBody()
    {
        var scene = new CharacterCreateScene(null, null, null, null, 1u);
        void Set(string field, object value) => typeof(CharacterCreateScene).GetField(field, Private)!.SetValue(scene, value);
        T Get<T>(string field) => (T)typeof(CharacterCreateScene).GetField(field, Private)!.GetValue(scene)!;
        // Female with the second body chosen, then "g" typed into the focused name field.
        Set("_isMale", false);
        Set("_selectedBodyIndex", 1);
        // Keys.G is held with a default mouse state, so the only input is the keystroke meant for
        // the name field.
        typeof(CharacterCreateScene).GetMethod("UpdateNameAndBody", Private)!.Invoke(scene,
            new object[] { new KeyboardState(Keys.G), default(MouseState), new Point(-1, -1), 0f });
        Assert.Equal("g", Get<string>("_characterName"));
        Assert.False(Get<bool>("_isMale"));
        Assert.Equal(1, Get<int>("_selectedBodyIndex"));
    }
}
