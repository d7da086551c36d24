using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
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
        var scene = (WorldScene)RuntimeHelpers.GetUninitializedObject(typeof(WorldScene));
        typeof(WorldScene).GetField("_networkManager", Private)!.SetValue(scene, net);
        typeof(WorldScene).GetField("_dialogSystem", Private)!.SetValue(scene, new DialogSystem(net));
        return scene;
    }

    private static object Call(object scene, string method, params object[] args) => typeof(WorldScene).GetMethod(method, Private)!.Invoke(scene, args);

    [Fact]
    public void ClickingAnNpcSendsTheNpcRequestWithItsPacketType()
    {
        // A manager marked connected with no socket keeps what it is handed in its send queue.
        var net = new NetworkManager();
        typeof(NetworkManager).GetProperty("State")!.SetValue(net, ConnectionState.Connected);
        Call(Scene(net), "SendNpcInteraction", 12345u, (ushort)9001, (byte)0, (byte)0, (byte)0, "");
        var sent = (ConcurrentQueue<byte[]>)typeof(NetworkManager).GetField("_outgoingPackets", Private)!.GetValue(net)!;
        Assert.True(sent.TryDequeue(out var packet));
        Assert.Equal((ushort)GamePackets.MsgNpcReply, BitConverter.ToUInt16(packet, 2));
        Assert.Equal(12345u, BitConverter.ToUInt32(packet, 4));
    }

    [Fact]
    public void TypedTextReachesOnlyTheWindowThatTakesIt()
    {
        var scene = Scene(new NetworkManager(true));
        var dialog = (DialogSystem)typeof(WorldScene).GetField("_dialogSystem", Private)!.GetValue(scene)!;
        void Type(string text) { foreach (char c in text) Call(scene, "TypeIntoFocusedWindow", new TextInputEventArgs(c)); }
        Type("lost");
        dialog.ShowInput(8, 1);
        Type("ok!\b?");
        Assert.Equal("ok?", typeof(DialogSystem).GetField("_inputText", Private)!.GetValue(dialog));
    }
}
