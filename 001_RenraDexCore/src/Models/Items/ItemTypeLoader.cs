using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using RenraDex.Core.Content;

namespace RenraDex.Core.Models.Items;

/// <summary>
/// Represents item definition data loaded from ItemType.txt
/// </summary>
public class ItemTypeData
{
    public uint ItemID { get; set; }
    public string Name { get; set; } = "";
    public ushort RequiredProfession { get; set; }
    public ushort RequiredLevel { get; set; }
    public ushort RequiredSex { get; set; }
    public ushort RequiredStrength { get; set; }
    public ushort RequiredAgility { get; set; }
    public ushort RequiredVitality { get; set; }
    public ushort RequiredSpirit { get; set; }
    public int PhysicalAttackMin { get; set; }
    public int PhysicalAttackMax { get; set; }
    public int MagicAttackMin { get; set; }
    public int MagicAttackMax { get; set; }
    public int PhysicalDefense { get; set; }
    public int MagicDefense { get; set; }
    public int Dodge { get; set; }
    public int Accuracy { get; set; }
    public int HP { get; set; }
    public int MP { get; set; }
    public uint Price { get; set; }
    public ushort MaxDurability { get; set; }
    public ushort StackLimit { get; set; }
    public string TypeString { get; set; } = "";
    public byte ActionRange { get; set; }
    public string Description { get; set; } = "";
    
    /// <summary>
    /// Get the item quality from the ItemID suffix
    /// </summary>
    public ItemQuality Quality => GameItem.GetQuality(ItemID);
    
    /// <summary>
    /// Get the equipment slot for this item
    /// </summary>
    public EquipmentSlot EquipmentSlot => GameItem.GetEquipmentSlot(ItemID);
    
    /// <summary>
    /// Get the display name with special characters replaced
    /// </summary>
    public string DisplayName => Name.Replace('`', ' ').Replace('~', ' ');
    
    /// <summary>
    /// Get the formatted description with special characters replaced
    /// </summary>
    public string FormattedDescription => Description.Replace('~', ' ').Replace('`', ' ');
    
    /// <summary>
    /// Check if this is a weapon (based on equipment slot)
    /// </summary>
    public bool IsWeapon => EquipmentSlot == EquipmentSlot.RightWeapon || EquipmentSlot == EquipmentSlot.LeftWeapon;
    
    /// <summary>
    /// Check if this is equipment (wearable gear)
    /// </summary>
    public bool IsEquipment => EquipmentSlot != EquipmentSlot.None;
    
    /// <summary>
    /// Check if this is a consumable item (Potion, Food, RawFood)
    /// </summary>
    public bool IsConsumable => TypeString.Equals("Potion", StringComparison.OrdinalIgnoreCase) ||
                                 TypeString.Equals("Food", StringComparison.OrdinalIgnoreCase) ||
                                 TypeString.Equals("RawFood", StringComparison.OrdinalIgnoreCase);
    
    /// <summary>
    /// Check if this is a gem
    /// </summary>
    public bool IsGem => TypeString.Equals("Gem", StringComparison.OrdinalIgnoreCase);
    
    /// <summary>
    /// Check if this is a material
    /// </summary>
    public bool IsMaterial => TypeString.Equals("Material", StringComparison.OrdinalIgnoreCase);
    
    /// <summary>
    /// Check if this is armor/equippable gear (Head, Necklace, Armor, Ring, Boots)
    /// </summary>
    public bool IsArmor => EquipmentSlot switch
    {
        EquipmentSlot.Head => true,
        EquipmentSlot.Necklace => true,
        EquipmentSlot.Armor => true,
        EquipmentSlot.Ring => true,
        EquipmentSlot.Boots => true,
        _ => false
    };
    
    /// <summary>
    /// Check if this is a cooked food item (TypeString = "CookedFood")
    /// </summary>
    public bool IsCookedFood => TypeString.Equals("CookedFood", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Check if this is a talisman (AttackTalisman or DefenseTalisman)
    /// </summary>
    public bool IsTalisman => TypeString.Equals("AttackTalisman", StringComparison.OrdinalIgnoreCase) ||
                              TypeString.Equals("DefenseTalisman", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Check if this item's icon should show quality (+N) overlay
    /// </summary>
    public bool HasQualityEffect => IsWeapon || IsArmor || IsGem || IsTalisman || IsCookedFood;
}

/// <summary>
/// Loads and parses ItemType.txt into a dictionary for client item descriptions.
///
/// ItemType.txt is space-separated. Fields are read in order (ItemID, Name, profession,
/// requirements, price, attack, dodge, HP, MP, durability); Type and Description are
/// taken from the third- and second-to-last columns.
///
/// Usage: Item descriptions in inventory/equipment UI
/// </summary>
public static class ItemTypeLoader
{
    private static readonly ConcurrentDictionary<uint, ItemTypeData> _itemTypes = new();
    private static bool _loaded = false;
    
    /// <summary>
    /// Get item type data by ItemID
    /// </summary>
    /// <param name="itemId">The item ID to look up</param>
    /// <returns>ItemTypeData if found, null otherwise</returns>
    public static ItemTypeData? GetItemType(uint itemId)
    {
        return _itemTypes.TryGetValue(itemId, out var data) ? data : null;
    }
    
    /// <summary>
    /// Check if ItemType data is loaded
    /// </summary>
    public static bool IsLoaded => _loaded;
    
    /// <summary>
    /// Get count of loaded items
    /// </summary>
    public static int Count => _itemTypes.Count;
    
    /// <summary>
    /// Get all loaded item types (for iteration)
    /// </summary>
    public static IEnumerable<ItemTypeData> All => _itemTypes.Values;
    
    /// <summary>
    /// Load ItemType.txt from file path
    /// </summary>
    public static int Load(string filePath)
    {
        var content = ContentFile.ReadAllText(filePath);
        if (content is null)
        {
            LogFile.Write($"[ItemTypeLoader] File not found: {filePath}");
            return 0;
        }
        return LoadFromContent(content, filePath);
    }
    
    /// <summary>
    /// Load ItemType.txt from string content
    /// </summary>
    public static int LoadFromContent(string content, string sourceName = "content")
    {
        // Load replaces the table; later duplicate ItemIDs overwrite earlier ones, while loaded
        // still counts both.
        _itemTypes.Clear();
        int loaded = 0;

        try
        {
            var lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                // Lines starting "Amount=" are header lines, not item rows.
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("Amount=")) continue;

                var item = ParseLine(line);
                if (item != null)
                {
                    _itemTypes[item.ItemID] = item;
                    loaded++;
                }
            }

            _loaded = true;
            LogFile.Write($"[ItemTypeLoader] Loaded {loaded} item types from {sourceName}");
        }
        catch (Exception ex)
        {
            LogFile.Write($"[ItemTypeLoader] Error loading item types: {ex.Message}");
        }

        return loaded;
    }

    /// <summary>
    /// Marks the table loaded after the item list step, even when no list was found, so code
    /// waiting on IsLoaded goes on (with an empty table).
    /// </summary>
    public static void EnsureLoaded() => _loaded = true;

    /// <summary>
    /// Adds the rows of ItemType.dat (the same row format) to the table, without clearing the
    /// rows the item list loaded; a repeated ItemID replaces the earlier row.
    /// </summary>
    public static int LoadItemTypeDataFromContent(string content, string sourceName)
    {
        int added = 0;
        foreach (var line in content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.StartsWith("Amount=") || ParseLine(line) is not { } item) continue;
            _itemTypes[item.ItemID] = item;
            added++;
        }
        _loaded = true;
        LogFile.Write($"[ItemTypeLoader] Added {added} item types from {sourceName}");
        return added;
    }

    /// <summary>Adds ItemType.dat rows from a file; 0 when the file is missing.</summary>
    public static int LoadItemTypeData(string filePath) =>
        ContentFile.ReadAllText(filePath) is { } content ? LoadItemTypeDataFromContent(content, filePath) : 0;

    /// <summary>
    /// Parse a single line from ItemType.txt
    /// </summary>
    private static ItemTypeData? ParseLine(string line)
    {
        try
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Ten fields are the floor; shorter lines yield no entry.
            if (parts.Length < 10) return null; // Need at least core fields

            var item = new ItemTypeData();
            int idx = 0;
            
            // [0] ItemID
            if (!uint.TryParse(parts[idx++], out var itemId)) return null;
            item.ItemID = itemId;
            
            // [1] Name
            item.Name = parts[idx++];
            
            // [2] Profession (read as integer)
            if (idx < parts.Length && ushort.TryParse(parts[idx++], out var profRaw))
            {
                item.RequiredProfession = profRaw;
            }
            
            // [3] Unknown (skip)
            if (idx < parts.Length)
            {
                idx++; // Skip unknown field
            }
            
            // [4] RequiredLevel
            if (idx < parts.Length && ushort.TryParse(parts[idx++], out var reqLevel))
            {
                item.RequiredLevel = reqLevel;
            }
            
            // [5] RequiredSex
            if (idx < parts.Length && ushort.TryParse(parts[idx++], out var reqSex))
            {
                item.RequiredSex = reqSex;
            }
            
            // [6] RequiredStrength
            if (idx < parts.Length && ushort.TryParse(parts[idx++], out var reqStr))
            {
                item.RequiredStrength = reqStr;
            }
            
            // [7] RequiredAgility
            if (idx < parts.Length && ushort.TryParse(parts[idx++], out var reqAgi))
            {
                item.RequiredAgility = reqAgi;
            }
            
            // [8] RequiredVitality
            if (idx < parts.Length && ushort.TryParse(parts[idx++], out var reqVit))
            {
                item.RequiredVitality = reqVit;
            }
            
            // [9] RequiredSpirit
            if (idx < parts.Length && ushort.TryParse(parts[idx++], out var reqSpi))
            {
                item.RequiredSpirit = reqSpi;
            }
            
            // [10] Unknown
            if (idx < parts.Length)
            {
                idx++; // Skip unknown field
            }
            
            // [11] Unknown
            if (idx < parts.Length)
            {
                idx++; // Skip unknown field
            }
            
            // [12] Price
            if (idx < parts.Length && uint.TryParse(parts[idx++], out var price))
            {
                item.Price = price;
            }
            
            // [13] Unknown
            if (idx < parts.Length)
            {
                idx++; // Skip unknown field
            }
            
            // [14] PhysicalAttackMin
            if (idx < parts.Length && int.TryParse(parts[idx++], out var physAtkMin))
            {
                item.PhysicalAttackMin = physAtkMin;
            }
            
            // [15] PhysicalAttackMax (also used as PhysicalDefense)
            if (idx < parts.Length && int.TryParse(parts[idx++], out var physAtkMax))
            {
                item.PhysicalAttackMax = physAtkMax;
                // PhysicalDefense always mirrors this column; no separate defence column is read.
                item.PhysicalDefense = physAtkMax;
            }
            
            // [16] Unknown
            if (idx < parts.Length)
            {
                idx++; // Skip unknown field
            }
            
            // [17] Dodge
            if (idx < parts.Length && int.TryParse(parts[idx++], out var dodge))
            {
                item.Dodge = dodge;
            }
            
            // [18] Unknown
            if (idx < parts.Length)
            {
                idx++; // Skip unknown field
            }
            
            // [19] HP (bonus)
            if (idx < parts.Length && int.TryParse(parts[idx++], out var hp))
            {
                item.HP = hp;
            }
            
            // [20] MP (bonus)
            if (idx < parts.Length && int.TryParse(parts[idx++], out var mp))
            {
                item.MP = mp;
            }

            // [21] Durability (max)
            if (idx < parts.Length && ushort.TryParse(parts[idx++], out var maxDura))
            {
                item.MaxDurability = maxDura;
            }
            
            // Work backwards from the end:
            // Description is second-to-last, Type is third-to-last
            if (parts.Length >= 3)
            {
                // Type and Description are taken from the end regardless of how many middle fields
                // parsed, so they may overlap columns already read above.
                int descIdx = parts.Length - 2;
                int typeIdx = parts.Length - 3;
                
                if (typeIdx >= 0)
                {
                    item.TypeString = parts[typeIdx];
                }
                if (descIdx >= 0)
                {
                    item.Description = parts[descIdx];
                }
            }

            // Equipment has a minimum price based on quality tier and required level
            if (item.IsEquipment)
            {
                // Tier is the last digit of the ID; 9 and above maps to 1,000,000, and 5 or below
                // to 100.
                int tier = ((int)item.ItemID) % 10;
                int mult3 = tier switch
                {
                    >= 9 => 1000000,
                    8 => 500000,
                    7 => 100000,
                    6 => 10000,
                    _ => 100,
                };
                
                int prerequirements = 0;
                // Adds 500 per level up to 119 and 100,000 per level from 120 on.
                for (int i = 1; i <= item.RequiredLevel; i++)
                {
                    prerequirements += i < 120 ? 500 : 100000;
                }
                
                int val1 = mult3 + prerequirements;
                double mult2 = 0.3;
                // E.g. tier 8 at level 10: (500000 + 5000) * 0.3 = 151500. The int sum can
                // overflow for very high required levels.
                uint minPrice = (uint)(val1 * mult2);
                
                // Only raises the price; a file price above the floor is kept.
                if (item.Price < minPrice)
                    item.Price = minPrice;
            }

            return item;
        }
        catch
        {
            // Any parse exception drops just this line; the rest of the file still loads.
            return null;
        }
    }
    
    /// <summary>
    /// Clear all loaded item types
    /// </summary>
    public static void Clear()
    {
        _itemTypes.Clear();
        _loaded = false;
    }
}
