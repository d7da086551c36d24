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
    /// <summary>
    /// The map's NPCs, one of each kind the game has a window for (Type is the game's NpcType:
    /// 1 shopkeeper, 2 task, 3 storage, 5 face, 6 forge, 16 booth flag). UID 10002 is the stylist
    /// the game's appearance editor belongs to; mesh 250 is the beautician of its face picker.
    /// </summary>
    public List<NpcSettings> Npcs { get; set; } =
    [
        new()
        {
            Uid = 500001, Name = "Qualarex", Mesh = 50010, X = 434, Y = 374, Type = 1,
            Goods = [Good(1000000, 20), Good(4009000, 10), Good(4009001, 5), Good(410002, 300), Good(130002, 250), Good(111002, 200), Good(730001, 100)],
        },
        new()
        {
            Uid = 500002, Name = "Guide", Mesh = 1080, X = 426, Y = 374, Type = 2,
            Pages =
            [
                Page("Welcome, traveller. What would you know?", Option("Who are you?", 1), Option("Ask my name", 2), Option("Read the notice", 3), Option("Goodbye")),
                Page("I guide newcomers. The folk here keep goods, forge, cook, bank materials and style hair.", Option("Back", 0), Option("Goodbye")),
                new() { Text = "What is your name?", Input = 16, Options = [Option("Answer", 4)] },
                new() { Text = "The market flag stands south of here: set up a booth there.", Box = true },
                Page("Well met, {reply}.", Option("Goodbye")),
            ],
        },
        new() { Uid = 500003, Name = "Warehouseman", Mesh = 1090, X = 430, Y = 382, Type = 3, Pages = [Page("I keep what you leave with me.", Option("Open my warehouse", open: "warehouse"), Option("Goodbye"))] },
        new()
        {
            Uid = 500004, Name = "Blacksmith", Mesh = 1100, X = 422, Y = 378, Type = 6,
            Pages = [Page("Bring gear and a +stone to compose, or materials to craft.", Option("Compose", open: "compose"), Option("Craft", open: "crafting"), Option("Goodbye"))],
        },
        new() { Uid = 500005, Name = "Cook", Mesh = 1110, X = 438, Y = 374, Type = 2, Pages = [Page("Put your ingredients in my pot.", Option("Cook", open: "cooking"), Option("Goodbye"))] },
        new() { Uid = 500006, Name = "MaterialBanker", Mesh = 1120, X = 438, Y = 378, Type = 3, Pages = [Page("I bank materials and food by kind.", Option("Open the bank", open: "matbank"), Option("Goodbye"))] },
        new() { Uid = 10002, Name = "Stylist", Mesh = 1130, X = 422, Y = 370, Type = 2, Pages = [Page("Shall I change your hairstyle?", Option("Yes", open: "salon"), Option("Goodbye"))] },
        new() { Uid = 500007, Name = "Beautician", Mesh = 250, X = 430, Y = 370, Type = 5, Pages = [Page("Pick a new face from my book.", Option("Goodbye"))] },
        new() { Uid = 500008, Name = "Market", Mesh = 1140, X = 432, Y = 386, Type = 16 },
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
    public byte Direction { get; set; }
    /// <summary>The game's NpcType of the NPC (1 shopkeeper, 14 a player's booth, 16 a booth flag ...).</summary>
    public ushort Type { get; set; }
    public List<ShopGood> Goods { get; set; } = [];
    /// <summary>Its dialog; the first page answers a click.</summary>
    public List<NpcPage> Pages { get; set; } = [];
}

/// <summary>An item type a shop NPC sells and its price in silver.</summary>
public sealed class ShopGood
{
    public uint ItemId { get; set; }
    public uint Price { get; set; }
}
