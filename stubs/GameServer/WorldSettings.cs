// Stand-in for the game server's world data: where new characters start, what they carry and
// which NPCs stand on the map. Read from world.json in the data folder, written there with these
// defaults on first start so it can be edited.
using System.Text.Json;

namespace RenraDex.Stubs.GameServer;

/// <summary>The stand-in world: spawn point, starting kit and NPCs.</summary>
public sealed partial class WorldSettings
{
    /// <summary>Map and cell new characters start on (the game's own local world starts there too).</summary>
    public uint MapId { get; set; } = 1002;
    public ushort X { get; set; } = 430;
    public ushort Y { get; set; } = 378;
    public uint StartMoney { get; set; } = 1000;
    /// <summary>Item types every new character gets in its bag.</summary>
    public List<uint> StarterItems { get; set; } = [4009000, 4009001];
    /// <summary>Farthest a jump may go, in cells.</summary>
    public int MaxJump { get; set; } = 16;
    public List<NpcSettings> Npcs { get; set; } =
    [
        new() { Uid = 500001, Name = "Qualarex", Mesh = 50010, X = 434, Y = 374, Goods = [new() { ItemId = 4009000, Price = 20 }, new() { ItemId = 4009001, Price = 15 }] },
    ];
    public List<NpcSettings> SobNpcs { get; set; } = [new() { Uid = 600001, Name = "PracticePost", Mesh = 1500, X = 438, Y = 382, HitPoints = 10000 }];

    /// <summary>Loads world.json from the folder, writing the defaults first when it is missing.</summary>
    public static WorldSettings Load(string folder)
    {
        var path = Path.Combine(folder, "world.json");
        if (!File.Exists(path))
            File.WriteAllText(path, JsonSerializer.Serialize(new WorldSettings(), new JsonSerializerOptions { WriteIndented = true }));
        return JsonSerializer.Deserialize<WorldSettings>(File.ReadAllText(path)) ?? new WorldSettings();
    }
}

/// <summary>One NPC of the stand-in world; Goods makes it a shop.</summary>
public sealed class NpcSettings
{
    public uint Uid { get; set; }
    public string Name { get; set; } = "";
    public ushort Mesh { get; set; }
    public ushort X { get; set; }
    public ushort Y { get; set; }
    public int HitPoints { get; set; }
    public List<ShopGood> Goods { get; set; } = [];
}

/// <summary>An item type a shop NPC sells and its price in silver.</summary>
public sealed class ShopGood
{
    public uint ItemId { get; set; }
    public uint Price { get; set; }
}
