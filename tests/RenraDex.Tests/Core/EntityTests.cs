/*
 * Tests that the world state and entity models react to packets. A hand-built NPC packet is
 * parsed, placed on the current map, marks its tile occupied and is removed again. Floor items are
 * classified, named and kept by UID until despawned. Walk deltas map back to directions, and
 * companion attack notifications are counted by type.
 */
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Movement;
using RenraDex.Core.Network.Packets;
using Xunit;

namespace RenraDex.Tests.Core;

public class EntityTests
{
    [Fact]
    public void NpcSpawnPacketLandsInWorldStateAndLeavesOnDespawn()
    {
        // 4-byte header, then UID, X, Y, Mesh, NpcType (16 = shop flag), Sort, Scale, Direction, pad.
        var bytes = new List<byte>();
        // The first ushort is the total size: 4 header bytes, 4 for the UID, 12 for six ushorts,
        // then direction and pad, 22 in all.
        bytes.AddRange(BitConverter.GetBytes((ushort)22));
        bytes.AddRange(BitConverter.GetBytes(MsgNpcInfo.PacketId));
        bytes.AddRange(BitConverter.GetBytes(777u));
        // In the header comment's order: X=50, Y=60, Mesh=9010, NpcType=16 (shop flag), Sort=0,
        // Scale=120.
        foreach (ushort v in new ushort[] { 50, 60, 9010, 16, 0, 120 })
            bytes.AddRange(BitConverter.GetBytes(v));
        // The direction byte 5 must come back as ConquerAngle.East; the 0 is padding.
        bytes.AddRange(new byte[] { 5, 0 });
        // The NPC takes its map from the world, not the packet, so its MapID is asserted as 1002.
        var world = new WorldState { CurrentMapID = 1002 };

        world.SpawnNpc(MsgNpcInfo.Parse(bytes.ToArray()));

        var npc = Assert.IsType<Npc>(world.GetEntity(777));
        Assert.Equal((50, 60, ConquerAngle.East, 1002u, EntityType.Npc), (npc.X, npc.Y, npc.Direction, npc.MapID, npc.Type));
        Assert.True(npc.IsShopFlag);
        // Spawning marks the NPC's tile as occupied, and despawning must clear it again.
        Assert.True(world.IsOccupied(50, 60));
        world.DespawnNpc(777);
        Assert.Null(world.GetEntity(777));
        Assert.False(world.IsOccupied(50, 60));
    }

    [Fact]
    public void FloorItemSpawnClassifiesMoneyAndNamesIt()
    {
        var world = new WorldState();
        // The money item's amount goes in front of its name ("500 Gold"), and the weapon's Plus
        // goes after it ("Blade +3").
        var gold = world.SpawnFloorItem(new MsgFloorItem { UID = 1, ItemID = 1090000, Amount = 500, X = 3, Y = 4 }, "Gold");
        var blade = world.SpawnFloorItem(new MsgFloorItem { UID = 2, ItemID = 410339, Plus = 3 }, "Blade");

        Assert.True(gold.IsMoney);
        Assert.Equal("500 Gold", gold.GetDisplayName());
        Assert.True(blade.IsItem);
        Assert.Equal(9, blade.Quality);
        Assert.Equal("Blade +3", blade.GetDisplayName());
        // Floor items can also be found by tile, here X=3, Y=4.
        Assert.Same(gold, world.GetFloorItemAt(3, 4));
    }

    [Fact]
    public void FloorItemResentKeepsObjectUntilDespawned()
    {
        var world = new WorldState();
        var packet = new MsgFloorItem { UID = 9, ItemID = 410339 };
        // With no name passed, the display name falls back to "Item " plus the ItemID.
        var first = world.SpawnFloorItem(packet);
        Assert.Equal("Item 410339", first.GetDisplayName());

        // Resending the same UID gives back the same object and only takes on the new name.
        Assert.Same(first, world.SpawnFloorItem(packet, "Blade"));
        Assert.Equal("Blade", first.Name);

        world.DespawnFloorItem(9);
        Assert.False(first.Alive);
        // Once despawned, the old object is marked dead and the same UID builds a new one.
        Assert.NotSame(first, world.SpawnFloorItem(packet));
    }

    [Fact]
    public void ConquerAngleFollowsTheWalkDeltaTables()
    {
        // For every angle, the walk deltas taken from (10,10) must map back to that same angle.
        foreach (var angle in Enum.GetValues<ConquerAngle>())
        {
            int dx = MsgWalk.GetDeltaX((byte)angle), dy = MsgWalk.GetDeltaY((byte)angle);
            Assert.Equal(angle, MovementController.GetDirectionTo(10, 10, 10 + dx, 10 + dy));
        }
    }

    [Fact]
    public void GameAttackNamesCountAsCompanionSwings()
    {
        var player = new Player();
        player.NotifyCompanionAttack(MsgAttack.AttackType.Melee);
        player.NotifyCompanionAttack(MsgAttack.AttackType.Kill);
        // Two notifications leave the serial at 1, so only one of these two attack types counts as
        // a swing.
        Assert.Equal(1, player.CompanionAttackSerial);
    }
}
