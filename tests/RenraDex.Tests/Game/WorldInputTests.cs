/*
 * Calls WorldScene's private input methods through reflection on a scene built with
 * GetUninitializedObject. No constructor runs, so only the fields set with SetValue exist, and the
 * methods under test must not touch any other field. The checks cover the packet an NPC click
 * sends, which window receives typed characters, and whether a held key walks the local player
 * while a window is open.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Maps;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Movement;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Combat;
using RenraDex.Game.MapEditor;
using RenraDex.Game.Scenes;
using RenraDex.Game.UI;
using Xunit;

namespace RenraDex.Tests.Game;

public class WorldInputTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>A world scene holding only the network manager and dialog its input reaches (no window or device).</summary>
    private static WorldScene Scene(NetworkManager net)
    {
        // Skips every constructor and field initializer, leaving all other fields null or zero.
        var scene = (WorldScene)RuntimeHelpers.GetUninitializedObject(typeof(WorldScene));
        typeof(WorldScene).GetField("_networkManager", Private)!.SetValue(scene, net);
        typeof(WorldScene).GetField("_dialogSystem", Private)!.SetValue(scene, new DialogSystem(net));
        return scene;
    }

    /// <summary>
    /// Any exception thrown by the target method comes out wrapped in TargetInvocationException.
    /// </summary>
    private static object Call(object scene, string method, params object[] args) => typeof(WorldScene).GetMethod(method, Private)!.Invoke(scene, args);

    [Fact]
    public void ClickingAnNpcSendsTheNpcRequestWithItsPacketType()
    {
        // A manager marked connected with no socket keeps what it is handed in its send queue.
        var net = new NetworkManager();
        // State is set through reflection so sends go to _outgoingPackets without a socket.
        typeof(NetworkManager).GetProperty("State")!.SetValue(net, ConnectionState.Connected);
        Call(Scene(net), "SendNpcInteraction", 12345u, (ushort)9001, (byte)0, (byte)0, (byte)0, "");
        var sent = (ConcurrentQueue<byte[]>)typeof(NetworkManager).GetField("_outgoingPackets", Private)!.GetValue(net)!;
        Assert.True(sent.TryDequeue(out var packet));
        // The packet type is read as a ushort at byte offset 2 and the NPC id as a uint at offset
        // 4. BitConverter uses the host's byte order, little-endian on common platforms.
        Assert.Equal((ushort)GamePackets.MsgNpcReply, BitConverter.ToUInt16(packet, 2));
        Assert.Equal(12345u, BitConverter.ToUInt32(packet, 4));
    }

    [Fact]
    public void TypedTextReachesOnlyTheWindowThatTakesIt()
    {
        var scene = Scene(new NetworkManager(true));
        var dialog = (DialogSystem)typeof(WorldScene).GetField("_dialogSystem", Private)!.GetValue(scene)!;
        // Sends each character as its own TextInputEventArgs, as the window system would deliver
        // it.
        void Type(string text) { foreach (char c in text) Call(scene, "TypeIntoFocusedWindow", new TextInputEventArgs(c)); }
        // Typed while no input dialog is shown, so "lost" is dropped and not buffered for later.
        Type("lost");
        dialog.ShowInput(8, 1);
        // The backspace removes the "!" before "?" arrives, so the dialog ends with "ok?".
        Type("ok!\b?");
        Assert.Equal("ok?", typeof(DialogSystem).GetField("_inputText", Private)!.GetValue(dialog));
    }

    [Fact]
    public void TypedKeyWalksOnlyWhileNoWindowHoldsTheText()
    {
        var net = new NetworkManager(true);
        var scene = Scene(net);
        void Set(string field, object value) => typeof(WorldScene).GetField(field, Private)!.SetValue(scene, value);
        var world = new WorldState();
        world.SetLocalPlayer(new MsgHeroInfo { UID = 1, Name = "Tester", HitPoints = 100 });
        world.SetLocalPlayerPosition(5, 5, 1002);
        var layer = new WalkableLayer();
        layer.Initialize(11, 11);
        Set("_worldState", world);
        Set("_movementController", new MovementController(layer));
        Set("_combatManager", new CombatManager(world, null!, net));
        // The pointer rests on a HUD panel, off the world; the HUD has no window behind it and no hotkey held.
        var layout = new UiSurfaceLayout();
        // The single tracked surface is always visible and covers (0,0) to (100,100), so the
        // pointer at (50,50) lies on it.
        layout.Track(new UiSurfaceBinding(() => true, () => new Rectangle(0, 0, 100, 100), _ => { }));
        Set("_uiLayout", layout);
        var hud = (BottomHud)RuntimeHelpers.GetUninitializedObject(typeof(BottomHud));
        // The uninitialized HUD still gets its hotkey drag cleared, so no drag is in progress when
        // input is handled.
        hud.CancelHotkeyDrag();
        Set("_bottomHud", hud);
        Set("_skillBox", RuntimeHelpers.GetUninitializedObject(typeof(SkillBox)));
        var locator = new MonsterLocatorWindow(() => new[] { "Wild Boar" }, _ => { }, new Theme { Palette = new(), Fonts = null! });
        Set("_monsterLocatorWindow", locator);
        // The mouse sits at (50,50) with no buttons pressed, on a 1280×720 viewport.
        void Press(Keys key) => Call(scene, "HandleInputSnapshot", new GameTime(), new KeyboardState(key),
            new MouseState(50, 50, 0, 0, 0, 0, 0, 0), true, new Viewport(0, 0, 1280, 720), null!, false);

        locator.Show(1280, 720);
        Press(Keys.W);
        // While the locator window is shown it takes the key, so the player stays at (5,5).
        Assert.Equal((5, 5), ((int)world.LocalPlayer.X, (int)world.LocalPlayer.Y));
        locator.Hide();
        // A GM opens the map editor and focuses none of its fields: keys still walk.
        var editor = (MapEditorModule)RuntimeHelpers.GetUninitializedObject(typeof(MapEditorModule));
        world.LocalPlayer.Name = "[GM]Tester";
        // The result is discarded; the call runs for its effect on the editor before Toggle opens
        // it.
        editor.CanAccessEditor(world.LocalPlayer);
        editor.Toggle();
        Set("_mapEditorModule", editor);
        Press(Keys.W);
        // The open editor has no focused field, so W reaches movement and the player leaves (5,5).
        Assert.NotEqual((5, 5), ((int)world.LocalPlayer.X, (int)world.LocalPlayer.Y));
    }
}
