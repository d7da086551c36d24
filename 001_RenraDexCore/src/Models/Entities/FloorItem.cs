using RenraDex.Core.Models.Items;

namespace RenraDex.Core.Models.Entities;

/// <summary>
/// Loot, money or a map effect lying on a tile, from MsgFloorItem.
/// </summary>
public class FloorItem : Entity
{
    /// <summary>Creates a floor item entity.</summary>
    public FloorItem() { Type = EntityType.FloorItem; }

    /// <summary>False once despawned; a holder of the old object then sees it as gone.</summary>
    public bool Alive { get; set; } = true;

    /// <summary>Item type id.</summary>
    public uint ItemID { get; set; }

    /// <summary>Item colour.</summary>
    public byte Color { get; set; }

    /// <summary>Drop type the item arrived with.</summary>
    public FloorItemDropType DropType { get; set; }

    /// <summary>What lies on the floor: item, money, CPs or an effect.</summary>
    public FloorItemType ItemType { get; set; }

    /// <summary>Money or CP amount.</summary>
    public uint Amount { get; set; }

    /// <summary>UID of the player the loot is reserved for; 0 for anyone.</summary>
    public uint OwnerUID { get; set; }

    /// <summary>Plus level of the item.</summary>
    public byte Plus { get; set; }

    /// <summary>Display X position.</summary>
    public float VisualX { get; set; }

    /// <summary>Display Y position.</summary>
    public float VisualY { get; set; }

    /// <summary>Local time the item was spawned.</summary>
    public DateTime SpawnTime { get; set; }

    /// <summary>Stopwatch timestamp of the spawn, for the drop animation.</summary>
    public long DropSpawnTimestamp { get; set; }

    /// <summary>True when the item was just dropped (plays the drop animation).</summary>
    public bool IsFreshDrop { get; set; }

    /// <summary>True when DropOriginX/Y hold the tile the drop flew from.</summary>
    public bool HasDropOrigin { get; set; }

    /// <summary>Tile X the drop flew from.</summary>
    public ushort DropOriginX { get; set; }

    /// <summary>Tile Y the drop flew from.</summary>
    public ushort DropOriginY { get; set; }

    /// <summary>True for silver.</summary>
    public bool IsMoney => ItemType == FloorItemType.Money;

    /// <summary>True for CPs.</summary>
    public bool IsCps => ItemType == FloorItemType.Cps;

    /// <summary>True for a visual-only map effect.</summary>
    public bool IsEffect => ItemType == FloorItemType.Effect;

    /// <summary>True for a real item.</summary>
    public bool IsItem => ItemType == FloorItemType.Item;

    /// <summary>Quality digit of the item id (last decimal digit, 0-9).</summary>
    public int Quality => (int)(ItemID % 10);

    /// <summary>
    /// Sets Name to the given name, or, when none is given and Name is empty, to the item
    /// type's name.
    /// </summary>
    public void RefreshName(string? itemName)
    {
        if (!string.IsNullOrEmpty(itemName))
            Name = itemName;
        else if (string.IsNullOrEmpty(Name))
            Name = ItemTypeLoader.GetItemType(ItemID)?.DisplayName ?? string.Empty;
    }

    /// <summary>
    /// Name shown on the floor: money and CPs with their amount, items with their plus level,
    /// "Item {id}" when no name is known.
    /// </summary>
    public string GetDisplayName()
    {
        string name = string.IsNullOrEmpty(Name) ? $"Item {ItemID}" : Name;
        if ((IsMoney || IsCps) && Amount > 0)
            return $"{Amount} {name}";
        return Plus > 0 ? $"{name} +{Plus}" : name;
    }
}
