using System;
using System.Collections.Concurrent;
using System.IO;
using RenraDex.Core.Content;

namespace RenraDex.Core.Models.Items;

/// <summary>
/// A single +N stat bonus row from ItemAdd.ini.
/// Each row specifies the bonus an item receives when upgraded to plus N.
///
/// Row format: ID  Plus  HP  MinAttack  MaxAttack  PhysDef  MagicAtk  MagicDef  Dex  Dodge
/// </summary>
public sealed class ItemPlusStat
{
    public uint   BaseItemID;   // ID column from file
    public byte   PlusLevel;
    public ushort HP;
    public uint   MinAttack;    // MinAttack from file
    public uint   MaxAttack;    // MaxAttack from file
    public ushort PhysicalDefence;
    public ushort MagicAttack;
    public ushort MagicDefence;
    public ushort Dexterity;
    public byte   Dodge;
}

/// <summary>
/// Loads ItemAdd.ini and provides +N bonus lookups for inventory items.
///
/// Lookups normalize the item ID with GetBaseID, try the exact (base, plus) entry,
/// then fall back to the +10 and +20 neighbors.
/// </summary>
public static class ItemPlusStatLoader
{
    // Key = (ID from file, plusLevel).
    private static readonly ConcurrentDictionary<(uint BaseID, byte Plus), ItemPlusStat> _byKey = new();
    /// <summary>
    /// Set true even when no rows parsed; GetBonus then returns null for every lookup.
    /// </summary>
    private static bool _loaded;

    public static bool IsLoaded => _loaded;
    public static int  Count     => _byKey.Count;

    /// <summary>
    /// Returns the stat bonus for an item at the given plus level, or null if not found.
    /// Normalizes itemId to its base form first, then tries the
    /// exact (plus,base) entry before falling back to a +10 then +20 neighbor.
    /// </summary>
    public static ItemPlusStat? GetBonus(uint itemId, byte plus)
    {
        // Plus 0 never has a bonus, so no lookup is made.
        if (plus == 0 || !_loaded) return null;

        uint baseId = GetBaseID(itemId);

        // 1) Strict exact hit on the normalized key.
        if (_byKey.TryGetValue((baseId, plus), out var exact))
            return exact;

        // 2) Neighbor tolerance: try +10 then +20.
        if (_byKey.TryGetValue((baseId + 10, plus), out var up10))
            return up10;
        if (_byKey.TryGetValue((baseId + 20, plus), out var up20))
            return up20;

        return null;
    }

    /// <summary>
    /// Load ItemAdd.ini from a string content (for .pak loading).
    /// </summary>
    public static int LoadFromContent(string content, string sourceName = "ItemAdd.ini")
    {
        // Reloading replaces all entries; a failure mid-parse leaves a partial table with _loaded
        // unchanged from before.
        _byKey.Clear();
        int loaded = 0;

        try
        {
            var lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Rows with fewer than the ten columns are skipped silently; unparsable stat
                // columns become 0.
                if (parts.Length < 10) continue;

                if (uint.TryParse(parts[0], out var baseId) &&
                    byte.TryParse(parts[1], out var pl))
                {
                    var entry = new ItemPlusStat
                    {
                        BaseItemID      = baseId,
                        PlusLevel       = pl,
                        HP              = ushort.TryParse(parts[2], out var hp) ? hp : (ushort)0,
                        MinAttack       = (uint)(uint.TryParse(parts[3], out var ma) ? ma : 0),
                        MaxAttack       = (uint)(uint.TryParse(parts[4], out var xa) ? xa : 0),
                        PhysicalDefence = ushort.TryParse(parts[5], out var pd) ? pd : (ushort)0,
                        MagicAttack     = ushort.TryParse(parts[6], out var mgA) ? mgA : (ushort)0,
                        MagicDefence    = ushort.TryParse(parts[7], out var mgD) ? mgD : (ushort)0,
                        Dexterity       = ushort.TryParse(parts[8], out var dx) ? dx : (ushort)0,
                        Dodge           = byte.TryParse(parts[9], out var dg) ? dg : (byte)0,
                    };
                    // Stored under the ID as written in the file.
                    _byKey[(baseId, pl)] = entry;
                    loaded++;
                }
            }

            _loaded = true;
            LogFile.Write($"[ItemPlusStatLoader] Loaded {loaded} plus entries from {sourceName}");
        }
        catch (Exception ex)
        {
            LogFile.Write($"[ItemPlusStatLoader] Error loading: {ex.Message}");
        }

        return loaded;
    }

    /// <summary>
    /// Load ItemAdd.ini from a file path.
    /// </summary>
    public static int Load(string filePath)
    {
        var content = ContentFile.ReadAllText(filePath);
        if (content is null)
        {
            LogFile.Write($"[ItemPlusStatLoader] File not found: {filePath}");
            return 0;
        }
        return LoadFromContent(content, filePath);
    }

    /// <summary>
    /// Normalize an item ID to its base form.
    /// </summary>
    public static uint GetBaseID(uint id)
    {
        // 300000 is returned unchanged before any digit arithmetic.
        if (id == 300000) return id;
        // a is the leading digits above the last four, truncated to a byte; b is the id without
        // its last three digits.
        int a = (int)((byte)(id / 10000));
        int b = (int)(id / 1000);
        if (a == 11 || a == 12 || a == 13 || a == 14 || a == 15 ||
            a == 16 || a == 20 || a == 42 || a == 90)
        {
            // Within these groups, b equal to 420 skips the last-digit rounding and falls through
            // to the general formula.
            if (b != 420)
                return id - id % 10;
        }
        else if (a == 60 || a == 61 || a == 62)
        {
            return id - id % 10;
        }
        byte num = (byte)(id / 100000);
        // Repeats the top digit into the next two places and keeps the hundreds and tens; e.g.
        // 480123 gives 4 repeated: 444120.
        return (uint)((num * 100000) + (num * 10000) + (num * 1000) + (id % 1000 - id % 10));
    }
}
