// Stand-in for the game server's combat, skill, item and journal data: the monster on the map, the
// classes' starting skills, potions, crafting recipes, material families, the companion, quests,
// achievements, the daily chest and offline rewards. Part of world.json.
namespace RenraDex.Stubs.GameServer;

public sealed partial class WorldSettings
{
    public List<MonsterSettings> Monsters { get; set; } =
    [
        new() { Name = "Wild Boar", Mesh = 110, Level = 2, HitPoints = 60, Attack = 30, Defense = 5, X = 424, Y = 384, DropItem = 4009010, Experience = 20, RespawnSeconds = 10 },
    ];
    /// <summary>Skills a class starts with; Power adds to the caster's spirit-based damage.</summary>
    public List<SkillSettings> Skills { get; set; } =
    [
        new() { Id = 7001, Class = 10, Power = 30 }, new() { Id = 7002, Class = 20, Power = 30 },
        new() { Id = 7003, Class = 40, Power = 30 }, new() { Id = 7004, Class = 50, Power = 30 },
        new() { Id = 7005, Class = 100, Power = 40 },
    ];
    /// <summary>Item types that heal when used, and by how much.</summary>
    public List<PotionSettings> Potions { get; set; } = [new() { ItemId = 1000000, HitPoints = 70 }];
    public List<RecipeSettings> Recipes { get; set; } =
        [new() { Ingredients = [4009000, 4009001], Result = 1000000 }, new() { Ingredients = [4009010, 4009010], Result = 111002 }];
    /// <summary>Items collected together; the material log counts them.</summary>
    public List<MaterialFamily> MaterialFamilies { get; set; } =
    [
        new() { Id = 1, Name = "Survival Kit", Items = [4009000, 4009001, 4009010, 1000000] },
    ];
    /// <summary>Every character's companion (a name and mesh the game knows as a companion).</summary>
    public string CompanionName { get; set; } = "Ying";
    public ushort CompanionMesh { get; set; } = 50030;
    /// <summary>Counters the journal reads: kills, pickups, crafts, silver, level.</summary>
    public List<JournalGoal> Quests { get; set; } =
    [
        new() { Id = 1, Name = "Boar Trouble", Counter = "kills", Target = 3, Gold = 300, Experience = 100, Npc = "Qualarex", X = 434, Y = 374 },
        new() { Id = 2, Name = "Campfire Cook", Counter = "crafts", Target = 1, Gold = 200, Experience = 50, Npc = "Qualarex", X = 434, Y = 374 },
    ];
    public List<JournalGoal> Achievements { get; set; } =
    [
        new() { Id = 1, Category = 1, Name = "First Blood", Description = "Defeat a monster.", Counter = "kills", Target = 1, Gold = 100 },
        new() { Id = 2, Category = 3, Name = "Gatherer", Description = "Pick up 3 items.", Counter = "pickups", Target = 3, Gold = 150 },
        new() { Id = 3, Category = 2, Name = "Artisan", Description = "Craft an item.", Counter = "crafts", Target = 1, Gold = 150 },
    ];
    /// <summary>The daily chest's silver and experience, day 1 to day 7 and on.</summary>
    public List<DailyReward> DailyRewards { get; set; } =
        Enumerable.Range(1, 7).Select(day => new DailyReward { Gold = (uint)(100 * day), Experience = (ulong)(50 * day) }).ToList();
    /// <summary>Offline rewards per minute away, times the streak multiplier, up to the cap.</summary>
    public uint OfflineGoldPerMinute { get; set; } = 2;
    public uint OfflineExpPerMinute { get; set; } = 5;
    public uint OfflineCapMinutes { get; set; } = 480;
    /// <summary>Days a requested unlock takes.</summary>
    public int UnlockDays { get; set; } = 3;
}

/// <summary>A monster of the map: its look, stats, spot and drop.</summary>
public sealed class MonsterSettings
{
    public string Name { get; set; } = "";
    /// <summary>Below 1000, which is how the game tells monsters apart.</summary>
    public ushort Mesh { get; set; }
    public ushort Level { get; set; }
    public int HitPoints { get; set; }
    public int Attack { get; set; }
    public int Defense { get; set; }
    public ushort X { get; set; }
    public ushort Y { get; set; }
    public uint DropItem { get; set; }
    public uint Experience { get; set; }
    public int RespawnSeconds { get; set; }
}

public sealed class SkillSettings
{
    public ushort Id { get; set; }
    public byte Class { get; set; }
    public int Power { get; set; }
}

public sealed class PotionSettings
{
    public uint ItemId { get; set; }
    public int HitPoints { get; set; }
}

public sealed class RecipeSettings
{
    public List<uint> Ingredients { get; set; } = [];
    public uint Result { get; set; }
}

public sealed class MaterialFamily
{
    public uint Id { get; set; }
    public string Name { get; set; } = "";
    public List<uint> Items { get; set; } = [];
}

/// <summary>A quest or achievement: done when the named counter reaches the target.</summary>
public sealed class JournalGoal
{
    public uint Id { get; set; }
    public byte Category { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Counter { get; set; } = "";
    public uint Target { get; set; }
    public uint Gold { get; set; }
    public ulong Experience { get; set; }
    public ushort LevelMin { get; set; } = 1;
    public string Npc { get; set; } = "";
    public ushort X { get; set; }
    public ushort Y { get; set; }
}

public sealed class DailyReward
{
    public uint Gold { get; set; }
    public ulong Experience { get; set; }
}
