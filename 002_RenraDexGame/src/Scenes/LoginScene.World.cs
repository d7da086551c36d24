using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Game.Scenes;

/// <summary>The hand-over from the login screen to the world scene.</summary>
public partial class LoginScene
{
    /// <summary>
    /// The world scene takes the connection and a world state holding the hero. The login
    /// confirmations go out first (the world scene re-sends the same ones after a reconnect); the
    /// answers wait in the connection's queue until the world scene reads it.
    /// </summary>
    partial void EnterWorld()
    {
        var network = _network!;
        var hero = _hero!;
        LogFile.Write($"[LoginScene] Entering the world as {hero.Name}");
        network.OnPacketReceived -= RoutePacket;
        var world = new WorldState();
        world.SetLocalPlayer(hero);
        network.SendRaw(MsgAction.CreateSetLocation(hero.UID, 0, 0, 0).ToBytes());
        network.SendRaw(MsgAction.CreateConfirmAssociates(hero.UID).ToBytes());
        network.SendRaw(MsgAction.CreateConfirmProficiencies(hero.UID).ToBytes());
        network.SendRaw(MsgAction.CreateConfirmSpells(hero.UID).ToBytes());
        network.SendRaw(MsgAction.CreateConfirmGuild(hero.UID).ToBytes());
        network.SendRaw(MsgAction.CreateCompleteLogin(hero.UID).ToBytes());

        var scene = new WorldScene(Game, network, world);
        _barTop ??= CreateBar(false);
        _barBottom ??= CreateBar(true);
        // The world scene owns the curtain textures from here and releases them.
        scene.SetCurtainTransition(_background!, _barTop, _barBottom);
        _background = _barTop = _barBottom = null;
        _network = null;
        _hero = null;
        Game.SceneManager.ChangeScene(scene);
    }
}
