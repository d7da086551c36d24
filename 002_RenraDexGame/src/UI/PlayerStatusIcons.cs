/*
 * Defines the client's table of player status icons, each with a key, display name, activity test,
 * texture path and the status bit indices behind it. Table order sets icon order, because Collect
 * walks Definitions in sequence and the HUD draws in that order. Low builds definitions from the
 * StatusFlags bitmask, High builds them from one SkillStatusFlag, and a few use custom tests such
 * as transformation IDs. Layout turns an icon count into 32x32 grid positions that fit the
 * available area. The tooltip code uses Find and StatusBits to look up a definition and work out
 * its timers.
 */
using RenraDex.Core.Models.Entities;

namespace RenraDex.Game.UI;

/// <summary>Local-player status metadata for loose icon PNG assets.</summary>
public static class PlayerStatusIcons
{
    public static IReadOnlyList<Definition> Definitions { get; } = Array.AsReadOnly(
    [
        Low("stigma", "Stigma", StatusFlags.OrangeName),
        Low("magic-shield", "Magic Shield", StatusFlags.MagicShield),
        Low("star-of-accuracy", "Star of Accuracy", StatusFlags.StarOfAccuracy),
        Low("invisibility", "Invisibility",
            StatusFlags.Invisibility | StatusFlags.Cloaked),
        High("azure-shield", "Azure Shield", SkillStatusFlag.Superman),
        Low("poisoned", "Poisoned", StatusFlags.Poisoned),
        Low("dodge", "Dodge", StatusFlags.EarthAura),
        High("shield-block", "Shield Block", SkillStatusFlag.SpeedDash),
        High("defensive-stance", "Defensive Stance", SkillStatusFlag.Oblivion),
        High("magic-defender", "Magic Defender", SkillStatusFlag.AdvanceDeath),
        Low("cyclone", "Cyclone", StatusFlags.Pray),
        Low("superman", "Superman", StatusFlags.Superman),
        Low("fly", "Fly", StatusFlags.HeavenAura),
        Low("fatal-strike", "Fatal Strike", StatusFlags.BlackSpotTeam),
        Low("shuriken-vortex", "Shuriken Vortex", StatusFlags.BlackSpotColdBlood),
        High("poison-star", "Poison Star", SkillStatusFlag.AdvanceOath),
        new Definition("frozen", "Frozen",
            p => p.SkillStatuses.Contains((int)SkillStatusFlag.Frozen))
        {
            // The frozen flag is stored as a single skill-status bit, so it lists that bit
            // directly and tests SkillStatuses rather than the StatusFlags mask.
            StatusBits = [(int)SkillStatusFlag.Frozen]
        },
        Low("cursed", "Cursed", StatusFlags.Cursed),
        Low("heavens-blessing", "Heaven's Blessing", StatusFlags.HeavensBlessing),
        Low("bless", "Gathering Lucky Time",
            StatusFlags.CastPray | StatusFlags.Praying),
        Low("xp-ready", "XP Ready", StatusFlags.XPList),
        new Definition("golem", "Golem", p => p.TransformationID is 214 or 274),
        new Definition("water-elf", "Water Elf", p => p.TransformationID is 213 or 273),
        new Definition("divine-hare", "Divine Hare", p => p.TransformationID is 207 or 267),
        new Definition("night-devil", "Night Devil", p => p.TransformationID is 217 or 277),
        Low("blue-name", "Blue Name", StatusFlags.Flashing),
        Low("red-name", "Red Name", StatusFlags.RedName),
        Low("black-name", "Black Name", StatusFlags.BlackName),
        new Definition("counter-kill", "Counter Kill", p => p.IsCounterKillActive)
    ]);

    /// <summary>
    /// The icon is active if any of the given flags is set. StatusBits lists the index of every set
    /// bit, so Invisibility | Cloaked gives two indices.
    /// </summary>
    private static Definition Low(string key, string name, StatusFlags flags) => new(key, name,
        p => (p.StatusFlags & (ulong)flags) != 0)
    { StatusBits = Array.AsReadOnly(Enumerable.Range(0, 64)
        .Where(bit => ((long)flags & (1L << bit)) != 0).ToArray()) };

    /// <summary>
    /// A High definition has exactly one status bit, the enum value itself, and is tested through
    /// Player.HasStatus.
    /// </summary>
    private static Definition High(string key, string name, SkillStatusFlag flag) => new(key,
        name, p => p.HasStatus(flag)) { StatusBits = [(int)flag] };

    /// <summary>
    /// Linear search by exact key; returns null for an unknown key.
    /// </summary>
    public static Definition? Find(string key) =>
        Definitions.FirstOrDefault(d => d.Key == key);

    /// <summary>
    /// The destination is cleared first, so a null player leaves it empty rather than holding stale
    /// keys.
    /// </summary>
    public static void Collect(Player? player, List<string> destination)
    {
        destination.Clear();
        if (player is null) return;
        foreach (var definition in Definitions)
            if (definition.IsActive(player)) destination.Add(definition.Key);
    }

    /// <summary>Lays out 32x32 icons in rows starting at the origin.</summary>
    public static IEnumerable<(int X, int Y, int Size)> Layout(int width, int height,
        int originX, int originY, int count)
    {
        // Below 48 pixels in either dimension nothing is laid out, since one 32-pixel icon plus
        // 8-pixel margins would not fit.
        if (width < 48 || height < 48) yield break;
        const int Size = 32, Gap = 4, Margin = 8;
        // The origin is pulled into the margin. With width 800 and origin x 0, x becomes 8, and x
        // never goes past 800-8-32=760.
        int x = Math.Clamp(originX, Margin, width - Margin - Size);
        int y = Math.Max(Margin, originY);
        // If even one row would overflow the bottom margin, nothing is yielded.
        if (y > height - Margin - Size) yield break;
        // Columns count how many 36-pixel steps fit, with the trailing gap added back. For width
        // 800 and x 8 that gives (800-8-8+4)/36 = 21, and at least one column is kept.
        int columns = Math.Max(1, (width - Margin - x + Gap) / (Size + Gap));
        int rows = (height - Margin - y + Gap) / (Size + Gap);
        // A negative count yields nothing, and extra icons past columns*rows are dropped.
        // Positions fill row by row, so with 21 columns icon 21 starts the second row at y+36.
        int visible = Math.Min(Math.Max(0, count), columns * rows);
        for (int i = 0; i < visible; i++)
            yield return (x + i % columns * (Size + Gap), y + i / columns * (Size + Gap), Size);
    }

    /// <summary>Client metadata for one status icon.</summary>
    public sealed record Definition(string Key, string Name,
        Func<Player, bool> IsActive)
    {
        /// <summary>
        /// The texture path is derived from Key alone, so renaming a key also changes the asset
        /// file that is looked up.
        /// </summary>
        public string TexturePath => $"Interface/StatusIcons/{Key}.png";
        /// <summary>
        /// Definitions that set no StatusBits get an empty list.
        /// </summary>
        public IReadOnlyList<int> StatusBits { get; init; } = Array.Empty<int>();
    }
}
