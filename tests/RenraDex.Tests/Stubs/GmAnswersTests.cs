/*
 * Drives StandInServers through real client sessions and checks its GM, map-upload, NPC-edit and
 * portal answers by parsing them with the game's own packet classes. ModeratorAsync raises an
 * account's permission before it enters the world. Answer sends a GM chat line and waits for the
 * exact SYSTEM reply, and Action waits for an action packet of one type. Each test gets fresh
 * servers from the field initializer and tears them down in Dispose. The collection attribute
 * keeps these tests from running in parallel with the others in StandInsCollection.
 */
using RenraDex.Core.Maps;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.MapEditor;
using RenraDex.Game.UI;
using RenraDex.Stubs.GameServer;

namespace RenraDex.Tests.Stubs;

/// <summary>The game server stand-in's GM, map editor and portal answers, read with the game's own packet code.</summary>
[Collection(StandInsCollection.Name)]
public sealed class GmAnswersTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test starts from its own servers and store.
    /// </summary>
    private readonly StandInServers _servers = new();

    /// <summary>Makes the account a moderator, as --moderator does, and enters the world with it.</summary>
    private Task<ClientSession> ModeratorAsync(string account)
    {
        var moderator = _servers.Store.SetAccount(account, "secret1");
        // Permission 2 is the value the first test reads back as hero.AccountPermission and passes
        // to GmMenuCommands.CanOpen.
        _servers.Store.Update(() => moderator.Permission = 2);
        // The character is named after the account, so "keeper" enters as "keeperHero".
        return _servers.EnterWorldAsync(account, "secret1", account + "Hero");
    }

    /// <summary>Sends a GM command as GmCommandWindow does and waits for the SYSTEM line it reads.</summary>
    private static async Task Answer(ClientSession session, string command, string expected)
    {
        // The line goes out in GM chat mode to "ALL", carrying the player's name and UID, as the
        // command window sends it.
        session.Net.SendRaw(new MsgMessage { Mode = MsgMessage.ChatMode.GM, From = session.Client.PlayerName, To = "ALL", MessageUID1 = session.Client.PlayerUID, Message = command }.ToBytes());
        // Only a SYSTEM message with exactly the expected text matches, so a differently worded
        // answer leaves the wait unmatched.
        await session.WaitFor(GamePackets.Message, p => MsgMessage.Parse(p) is { From: "SYSTEM" } m && m.Message == expected);
    }

    /// <summary>
    /// Action packets of other types are skipped until one of the requested type arrives.
    /// </summary>
    private static async Task<MsgAction> Action(ClientSession session, MsgAction.ActionType type) =>
        MsgAction.Parse(await session.WaitFor(GamePackets.Action, p => MsgAction.Parse(p).Action == type));

    [Fact]
    public async Task AModeratorOpensTheGmToolsAndItsCommandsChangeThePlayer()
    {
        (await ModeratorAsync("keeper")).Dispose();
        // The first session only creates the moderator character and is closed. A fresh login then
        // reads the HeroInfo sent at login.
        using var session = await _servers.LoginAsync("keeper", "secret1");
        var hero = MsgHeroInfo.Parse(await session.WaitFor(GamePackets.HeroInfo));
        Assert.True(GmMenuCommands.CanOpen(hero.AccountPermission, null));
        // The editor module is built with null dependencies because only its access check runs
        // here.
        Assert.True(new MapEditorModule(null, null, null, null).CanAccessEditor(new Player { Name = hero.Name }));
        // The test waits for the SetLocation answer before sending any command, so the player is
        // placed first.
        session.Net.SendRaw(MsgAction.CreateSetLocation(hero.UID, 0, 0, 0).ToBytes());
        await Action(session, MsgAction.ActionType.SetLocation);

        // After "!life" the server reports 110 / 110 and also sends a Hitpoints update whose first
        // entry is 110.
        await Answer(session, "!life", "Hit points restored: 110 / 110.");
        Assert.Equal(110ul, MsgUpdate.Parse(await session.WaitFor(GamePackets.Update, p => MsgUpdate.Parse(p).Updates[0].Type == MsgUpdate.DataType.Hitpoints)).Updates[0].Value);
        // The command text comes from GmMenuCommands.Item, so the server's parser is checked
        // against the game's own builder.
        await Answer(session, GmMenuCommands.Item(1000000, 0, 0, 0, 0, 0, 2, 0), "Created 2 x item 1000000.");
        Assert.Equal(1000000u, MsgItem.Parse(await session.WaitFor(GamePackets.Item, p => MsgItem.Parse(p).ItemID == 1000000)).ItemID);
        await Answer(session, "!body 2001", "Body changed to 2001.");
        Assert.Equal(2001ul, MsgUpdate.Parse(await session.WaitFor(GamePackets.Update, p => MsgUpdate.Parse(p).Updates[0].Type == MsgUpdate.DataType.MeshUpdate)).Updates[0].Value);
        // A target without a walkable cell is refused, so only the second "!tele" yields the
        // Teleport action awaited below.
        await Answer(session, "!tele 1002 9999 1", "Map 1002 has no walkable cell at (9999, 1).");
        await Answer(session, "!tele 1003 60 60", "Travelling to map 1003 (60, 60).");
        var arrival = await Action(session, MsgAction.ActionType.Teleport);
        Assert.Equal((1003u, (ushort)60, (ushort)60), (arrival.Data, arrival.X, arrival.Y));
    }

    [Fact]
    public async Task AnUploadedMapIsAcknowledgedAndKeptAndOneFromAPlayerIsRefused()
    {
        // A 60 by 60 map has 3600 cells to fill below.
        var map = new MapData { Header = { MapId = 1003, Width = 60, Height = 60 } };
        map.Walkable.Initialize(60, 60);
        // A fixed seed gives the same altitudes, and so the same compressed bytes, on every run.
        var random = new Random(7);
        // Random altitudes keep the compressed map over several 900-byte chunks.
        for (int i = 0; i < map.Walkable.Cells.Length; i++)
            map.Walkable.Cells[i].Altitude = (short)random.Next();
        // This teleport's Id 9 is what the assertion looks for after the map is read back from
        // disk.
        map.Teleports.Teleports.Add(new Teleport { Id = 9, X = 5, Y = 5, TargetMapId = 1002, TargetX = 430, TargetY = 378 });

        using var session = await ModeratorAsync("builder");
        await MsgMapUpload.SendMapToServerAsync(session.Net, map);
        // The acknowledgement carries the map id with the result code.
        Assert.Equal((1003, MsgMapUpload.ResultCode.Success), MsgMapUpload.ParseAck(new PacketReader(await session.WaitFor(GamePackets.MsgMapUpload))));
        // The accepted upload is stored as maps/map1003.map under the servers' data directory.
        Assert.Equal(9, MapSerializer.Load(Path.Combine(_servers.Data, "maps", "map1003.map")).Teleports.Teleports.Single().Id);

        // "visitor" never gets its permission raised, so the same upload gets AuthFailure.
        using var player = await _servers.EnterWorldAsync("visitor", "secret1", "Visitor");
        await MsgMapUpload.SendMapToServerAsync(player.Net, map);
        Assert.Equal(MsgMapUpload.ResultCode.AuthFailure, MsgMapUpload.ParseAck(new PacketReader(await player.WaitFor(GamePackets.MsgMapUpload))).Code);
    }

    [Fact]
    public async Task NpcEditsAreKeptInTheWorldAndShownToThePlayersOnTheMap()
    {
        using var session = await ModeratorAsync("decorator");
        using var watcher = await _servers.EnterWorldAsync("watcher", "secret1", "Watcher");
        // The first NpcInfo the watcher receives after entering is the NPC that the edits below
        // change.
        var npc = MsgNpcInfo.Parse(await watcher.WaitFor(GamePackets.MsgNpcInfo));
        // The map editor's NpcToolsTab layout: UID (or the SobNpc flag), two values, the action.
        void Edit(uint uid, ushort first, ushort second, byte action)
        {
            // The request reuses the MsgNpcInfo packet id, laid out as UID, two ushorts and an
            // action byte.
            var w = new PacketWriter(GamePackets.MsgNpcInfo);
            w.Write(uid);
            w.Write(first);
            w.Write(second);
            w.Write(action);
            session.Net.Send(w);
        }

        // Action 0 carries a position and action 2 a direction. The watcher's update with
        // direction 3 must still show (432, 370).
        Edit(npc.UID, 432, 370, 0);
        Edit(npc.UID, 3, 0, 2);
        var turned = MsgNpcInfo.Parse(await watcher.WaitFor(GamePackets.MsgNpcInfo, p => MsgNpcInfo.Parse(p).Direction == 3));
        Assert.Equal((npc.UID, (ushort)432, (ushort)370), (turned.UID, turned.X, turned.Y));
        // UID 0 with action 5 adds an NPC. The added NPC is recognized by mesh 2000.
        Edit(0, 2000, 2, 5);
        var added = MsgNpcInfo.Parse(await watcher.WaitFor(GamePackets.MsgNpcInfo, p => MsgNpcInfo.Parse(p).Mesh == 2000));
        // Action 1 removes the first NPC, and the watcher gets a RemoveEntity action for its UID.
        Edit(npc.UID, 0, 0, 1);
        Assert.Equal(npc.UID, (await Action(watcher, MsgAction.ActionType.RemoveEntity)).Identity);

        // Reloading WorldSettings from the data directory checks that both edits were written to
        // disk.
        var kept = WorldSettings.Load(_servers.Data).Npcs;
        Assert.DoesNotContain(kept, n => n.Uid == npc.UID);
        Assert.Contains(kept, n => n.Uid == added.UID && n.Mesh == 2000);
    }

    [Fact]
    public async Task WalkingOntoThePortalTakesThePlayerToTheOtherMapAndBack()
    {
        using var session = await _servers.EnterWorldAsync("walker", "secret1", "Walker");
        // The record is fetched once, and the final MapId check relies on it reflecting the
        // server's later moves.
        var hero = _servers.Store.Find("walker")!.Character!;
        async Task<MsgAction> Enter(Teleport portal)
        {
            // The game sends the change of map standing within reach of the zone's centre.
            _servers.Store.Update(() => (hero.X, hero.Y) = ((ushort)(portal.X + 1), (ushort)portal.Y));
            // The ChangeMap packet carries the coordinates just stored for the hero.
            session.Net.SendRaw(MsgAction.CreateChangeMap(hero.Uid, hero.X, hero.Y));
            var arrival = await Action(session, MsgAction.ActionType.Teleport);
            Assert.Equal(((uint)portal.TargetMapId, (ushort)portal.TargetX, (ushort)portal.TargetY), (arrival.Data, arrival.X, arrival.Y));
            return arrival;
        }
        // Each shipped map must hold exactly one teleport, because Single throws otherwise.
        Teleport Portal(uint mapId) => MapSerializer.Load(Path.Combine(AppContext.BaseDirectory, "Content", "Maps", $"map{mapId}.map")).Teleports.Teleports.Single();

        // The arrival's Data is the target map id. It is used to load that map's portal for the
        // way back.
        var there = await Enter(Portal(1002));
        await Enter(Portal(there.Data));
        Assert.Equal(1002u, hero.MapId);
    }

    /// <summary>
    /// Disposing the servers ends the sessions' counterpart after every test.
    /// </summary>
    public void Dispose() => _servers.Dispose();
}
