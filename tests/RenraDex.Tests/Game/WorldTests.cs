/*
 * Calls WorldScene's private movement, pickup and tint methods through reflection on a scene built
 * without a constructor. Scene fills in only the world state, network manager and movement
 * controller, and further fields are added per test with Set. FindWalkableDirection falls back to
 * a neighbouring direction when a step is blocked. TryGetDashStep moves one tile toward a target.
 * Floor items are picked up within one tile, or a far one is held as pending until the walk ends.
 * A night colour from the server replaces an earlier light tint.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using RenraDex.Core.Maps;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Movement;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game;
using RenraDex.Game.Rendering;
using RenraDex.Game.Scenes;
using Xunit;

namespace RenraDex.Tests.Game;

public class WorldTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// A world scene holding only what its movement and pickup rules read (no window or device):
    /// the local player at (5,5) on an 11x11 map whose listed tiles are blocked.
    /// </summary>
    private static WorldScene Scene(out WorldState world, params (int X, int Y)[] blocked)
    {
        var layer = new WalkableLayer();
        layer.Initialize(11, 11);
        // NoAccess marks a listed tile blocked for the MovementController that reads the layer.
        foreach (var (x, y) in blocked) layer.SetCell(x, y, new WalkableCell { NoAccess = true });
        world = new WorldState();
        world.SetLocalPlayer(new MsgHeroInfo { UID = 1, Name = "Tester", HitPoints = 100 });
        world.SetLocalPlayerPosition(5, 5, 1002);
        var scene = (WorldScene)RuntimeHelpers.GetUninitializedObject(typeof(WorldScene));
        Set(scene, "_worldState", world);
        Set(scene, "_networkManager", new NetworkManager(true));
        Set(scene, "_movementController", new MovementController(layer));
        return scene;
    }

    private static void Set(object scene, string field, object value) => typeof(WorldScene).GetField(field, Private)!.SetValue(scene, value);
    /// <summary>
    /// Casting a null field to a value type throws, so Get is used only on fields that are set or
    /// are value types.
    /// </summary>
    private static T Get<T>(object scene, string field) => (T)typeof(WorldScene).GetField(field, Private)!.GetValue(scene)!;
    private static object Call(object scene, string method, params object[] args) => typeof(WorldScene).GetMethod(method, Private)!.Invoke(scene, args);

    [Fact]
    public void BlockedStepTurnsToTheFreeNeighbourDirectionOrStops()
    {
        // Direction 0 steps to (4,6); its neighbours are 1 -> (4,5) and 7 -> (5,6).
        var open = Scene(out _, (4, 6));
        // Only (4,6) is blocked, so the first neighbour, direction 1, is returned.
        Assert.Equal((ConquerAngle)1, Call(open, "FindWalkableDirection", (ConquerAngle)0, 5, 5));
        var leftBlocked = Scene(out _, (4, 6), (4, 5));
        // With direction 1's tile (4,5) also blocked, the other neighbour, direction 7, is chosen.
        Assert.Equal((ConquerAngle)7, Call(leftBlocked, "FindWalkableDirection", (ConquerAngle)0, 5, 5));
        var walledIn = Scene(out _, (4, 6), (4, 5), (5, 6));
        // When both neighbours are blocked too, the method returns null instead of a direction.
        Assert.Null(Call(walledIn, "FindWalkableDirection", (ConquerAngle)0, 5, 5));
    }

    [Fact]
    public void DashStepsOneTileTowardTheTargetOnlyOntoWalkableGround()
    {
        // The last two entries are out parameters. Invoke writes them back into args, which is why
        // the array is kept. From (5,5) toward (9,2), one step of +1 in x and -1 in y lands on
        // (6,4).
        var args = new object[] { 9, 2, 0, 0 };
        Assert.True((bool)Call(Scene(out _), "TryGetDashStep", args));
        Assert.Equal((6, 4), ((int)args[2], (int)args[3]));
        // The step tile (6,4) is blocked, so the dash is refused.
        Assert.False((bool)Call(Scene(out _, (6, 4)), "TryGetDashStep", new object[] { 9, 2, 0, 0 }));
        // A target on the player's own tile yields no step.
        Assert.False((bool)Call(Scene(out _), "TryGetDashStep", new object[] { 5, 5, 0, 0 }));
    }

    [Fact]
    public void FloorItemIsPickedUpWithinOneTileAndAFarOneIsDroppedWhenTheWalkEndsOutOfReach()
    {
        var scene = Scene(out var world);
        var effect = world.SpawnFloorItem(new MsgFloorItem { UID = 7, ItemID = 1, X = 6, Y = 6, HasLootMetadata = true, ItemType = FloorItemType.Effect });
        Call(scene, "StartFloorItemPickup", effect);
        // An Effect-type floor item does not start the pickup animation; the timer stays 0.
        Assert.Equal(0f, world.LocalPlayer.PickupAnimationTimer);

        var near = world.SpawnFloorItem(new MsgFloorItem { UID = 8, ItemID = 1088000, X = 6, Y = 6 });
        Call(scene, "StartFloorItemPickup", near);
        // (6,6) is one diagonal tile away, so pickup starts at once with a 0.4 s animation, while
        // _isPickingUpItem stays false.
        Assert.Equal(0.4f, world.LocalPlayer.PickupAnimationTimer);
        Assert.False(Get<bool>(scene, "_isPickingUpItem"));

        var far = world.SpawnFloorItem(new MsgFloorItem { UID = 9, ItemID = 1088000, X = 9, Y = 9 });
        Call(scene, "StartFloorItemPickup", far);
        // (9,9) is out of reach, so its UID is kept as the pending pickup.
        Assert.Equal(9u, Get<uint>(scene, "_pendingPickupItemUID"));
        Get<MovementController>(scene, "_movementController").ClearPath();
        // With the path cleared the walk counts as ended, and the player is still at (5,5), out of
        // reach. The pending UID is reset to 0 without a pickup.
        Call(scene, "CheckPendingFloorItemPickup");
        Assert.Equal(0u, Get<uint>(scene, "_pendingPickupItemUID"));
        Assert.False(Get<bool>(scene, "_isPickingUpItem"));
    }

    [Fact]
    public void AServerNightTintReplacesAnEarlierLightTint()
    {
        var scene = Scene(out _);
        var weather = new WeatherSystem();
        // A light tint (brightness 220-249) set earlier, then the server's night colour.
        weather.SetWeather(WeatherType.TimeTintDay, instant: true);
        Set(scene, "_weatherSystem", weather);
        // Each channel of 0xB5B5B5 is 181, below the 220–249 light band, so the weather switches
        // to night.
        Call(scene, "HandleSetMapColor", 0xB5B5B5u);
        Assert.True(weather.IsNightWeather);
    }
}
