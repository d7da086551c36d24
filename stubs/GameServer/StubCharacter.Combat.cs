// Stand-in for the game server's character record, combat and journal part: attributes and the
// points left to spend, hit points, the counters quests and achievements read, item locks, the
// daily streak, offline time and the companion's orders. Kept in accounts.json.
using System.Text.Json.Serialization;
using RenraDex.Core.Companions;

namespace RenraDex.Stubs.GameServer;

public sealed partial class StubCharacter
{
    public ushort Strength { get; set; } = 10;
    public ushort Agility { get; set; } = 10;
    public ushort Vitality { get; set; } = 10;
    public ushort Spirit { get; set; } = 10;
    /// <summary>The power of a physical hit, and of a cast before its skill's power; a monster's hit loses the defence.</summary>
    [JsonIgnore] public int Attack => 2 * Strength;
    [JsonIgnore] public int MagicAttack => 2 * Spirit;
    [JsonIgnore] public int Defense => Vitality;
    /// <summary>Points a new character has to spend in the Status window.</summary>
    public ushort AttributePoints { get; set; } = 5;
    public ulong Experience { get; set; }
    /// <summary>Current hit points; full again at every map entry.</summary>
    [JsonIgnore] public int HitPoints { get; set; }
    public uint Kills { get; set; }
    public uint Pickups { get; set; }
    public uint Crafts { get; set; }
    /// <summary>Item types the character has picked up or crafted, for the material log.</summary>
    public List<uint> Obtained { get; set; } = [];
    /// <summary>Locked items: 1 locked, else the yyyymmdd date their unlock completes.</summary>
    public Dictionary<uint, uint> ItemLocks { get; set; } = [];
    public List<uint> ClaimedAchievements { get; set; } = [];
    public List<uint> CompletedQuests { get; set; } = [];
    public uint Streak { get; set; }
    public uint MaxStreak { get; set; }
    /// <summary>Day number (DateOnly.DayNumber) of the last daily chest claim.</summary>
    public int LastDailyClaim { get; set; }
    /// <summary>Unix seconds the character last left the world; 0 while it is in the world
    /// (so only the first map entry after a login counts time away) and before the first time.</summary>
    public long LastSeen { get; set; }
    public uint OfflineGold { get; set; }
    public ulong OfflineExperience { get; set; }
    /// <summary>The companion's follow, hunt, loot and butcher bits (MsgCivilianAction flags).</summary>
    public byte CompanionFlags { get; set; } = 1;
    public CompanionPreferences CompanionPreferences { get; set; } = new();
}
