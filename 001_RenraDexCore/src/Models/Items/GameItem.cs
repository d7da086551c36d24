using System.Runtime.InteropServices;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Core.Models.Items;

/// <summary>
/// Stone-based plus composition math (Compose/+N system).
/// </summary>
public static class ComposeMath
{
    public const byte MaxPlus = 12;
    public const byte MaxStonePlus = 8;
    public const uint StoneItemIdMin = 730001;
    public const uint StoneItemIdMax = 730009;

    /// <summary>
    /// Indexed by stone plus 0-8; each step from +1 up triples the previous value.
    /// </summary>
    private static readonly uint[] StonePoints = [1, 10, 40, 120, 360, 1080, 3240, 9720, 29160];
    /// <summary>
    /// Indexed by item plus 0-12; index 12 is only reached through the clamp and is never consumed
    /// in Preview.
    /// </summary>
    private static readonly uint[] ComposePoints = [20, 20, 80, 240, 720, 2160, 6480, 19440, 58320, 58320, 58320, 58320, 58320];

    public static bool IsComposeStone(uint itemId) =>
        itemId >= StoneItemIdMin && itemId <= StoneItemIdMax;

    public static uint StonePlusPoints(byte stonePlus)
    {
        // Out-of-range plus values are clamped instead of throwing an index error.
        if (stonePlus > MaxStonePlus) stonePlus = MaxStonePlus;
        return StonePoints[stonePlus];
    }

    public static uint ComposePlusPoints(byte itemPlus)
    {
        if (itemPlus > MaxPlus) itemPlus = MaxPlus;
        return ComposePoints[itemPlus];
    }

    /// <summary>
    /// Forward-simulates composition progress for a stone added to an item.
    /// </summary>
    public static (byte NewPlus, uint NewProgress) Preview(byte currentPlus, uint currentProgress, byte stonePlus, uint stoneProgress)
    {
        // An item already at the cap reports no progress, and the stone adds nothing.
        if (currentPlus >= MaxPlus)
            return (MaxPlus, 0);
        // Can wrap past uint.MaxValue if the progress inputs are huge.
        uint total = currentProgress + StonePlusPoints(stonePlus) + stoneProgress;
        byte plus = currentPlus;
        // Several levels can be gained at once, e.g. +0 with 0 progress and a +3 stone (120
        // points): 120-20=100, 100-20=80, 80-80=0, result +3 with 0 progress.
        while (plus < MaxPlus && total >= ComposePlusPoints(plus))
        {
            total -= ComposePlusPoints(plus);
            plus++;
            // Leftover points are dropped on reaching the cap.
            if (plus == MaxPlus)
                total = 0;
        }
        return (plus, total);
    }
}

/// <summary>
/// Represents a game item with all its properties.
/// </summary>
public class GameItem
{
    public uint UID { get; set; }
    public uint ItemID { get; set; }
    public ushort Durability { get; set; }
    public ushort MaxDurability { get; set; }
    public byte Plus { get; set; }           // 0-12
    public byte Bless { get; set; }
    public byte Enchant { get; set; }
    public uint PlusProgress { get; set; }
    public GemType SocketOne { get; set; }
    public GemType SocketTwo { get; set; }
    public uint SocketProgress { get; set; }
    public bool Bound { get; set; }
    public byte Locked { get; set; }
    public uint UnlockTimestamp { get; set; }
    public ItemEffect Effect { get; set; }
    public ItemColor Color { get; set; }
    public ushort StackSize { get; set; }
    public ushort Position { get; set; }
    public ItemMode Mode { get; set; }
    public uint Inscribed { get; set; }
    
    /// <summary>
    /// Gets the item quality based on ItemID last digit.
    /// </summary>
    public ItemQuality Quality => GetQuality(ItemID);
    
    /// <summary>
    /// Gets the equipment slot this item should equip to.
    /// </summary>
    public EquipmentSlot EquipmentSlot => GetEquipmentSlot(ItemID);
    
    /// <summary>
    /// Determines item quality from ItemID.
    /// </summary>
    public static ItemQuality GetQuality(uint itemId)
    {
        // Only the last decimal digit counts, so every value maps to 0-9 and the default arm is
        // never taken.
        var lastDigit = (byte)(itemId % 10);
        return lastDigit switch
        {
            0 => ItemQuality.Fixed,
            1 => ItemQuality.Other,
            2 => ItemQuality.Normal,
            3 => ItemQuality.NormalV1,
            4 => ItemQuality.NormalV2,
            5 => ItemQuality.NormalV3,
            6 => ItemQuality.Refined,
            7 => ItemQuality.Unique,
            8 => ItemQuality.Elite,
            9 => ItemQuality.Super,
            _ => ItemQuality.Normal
        };
    }

    /// <summary>
    /// Effect tier of an item. For cooked food the Plus byte selects the tier:
    /// 2=Unique, 3=Elite, 4=Super, otherwise Normal. Other items use Quality.
    /// </summary>
    public ItemQuality GetEffectQuality()
    {
        var type = ItemTypeLoader.GetItemType(ItemID);
        // Null when the id has no loaded type, which falls through to the id-based quality.
        if (type is { IsCookedFood: true })
        {
            return Plus switch
            {
                2 => ItemQuality.Unique,
                3 => ItemQuality.Elite,
                4 => ItemQuality.Super,
                _ => ItemQuality.Normal,
            };
        }
        return Quality;
    }
    
    /// <summary>
    /// Determines equipment slot from ItemID.
    /// </summary>
    public static EquipmentSlot GetEquipmentSlot(uint itemId)
    {
        // Item type is the ID divided by 1000
        var itemType = itemId / 1000;
        
        // Head slots
        if ((itemType >= 111 && itemType <= 118) || itemType == 123 || 
            (itemType >= 141 && itemType <= 148) || itemType == 170)
            return EquipmentSlot.Head;
        
        // Necklace
        if (itemType >= 120 && itemType <= 121) 
            return EquipmentSlot.Necklace;
        
        // Armor
        if ((itemType >= 130 && itemType <= 139) || itemType == 101)
            return EquipmentSlot.Armor;
        
        // Ring
        if (itemType >= 150 && itemType <= 152) 
            return EquipmentSlot.Ring;
        
        // Boots
        if (itemType == 160) 
            return EquipmentSlot.Boots;
        
        // Left weapon (shield)
        if (itemType == 900 || itemType == 1050) 
            return EquipmentSlot.LeftWeapon;
        
        // Right weapon
        if ((itemType >= 410 && itemType <= 580) || (itemType >= 601 && itemType <= 624))
            return EquipmentSlot.RightWeapon;
        
        // Garment
        if (itemType >= 181 && itemType <= 189)
            return EquipmentSlot.Garment;
        
        // Steed
        if (itemType == 300)
            return EquipmentSlot.Steed;
        
        // Bottle
        if (itemType >= 201 && itemType <= 204)
            return EquipmentSlot.Bottle;
        
        // Anything not matched, including ids that are not gear, is treated as a bag item.
        return EquipmentSlot.Inventory;
    }
    
    /// <summary>
    /// Checks if this is a two-handed weapon.
    /// </summary>
    public static bool IsTwoHanded(uint itemId)
    {
        var itemType = itemId / 1000;
        return itemType switch
        {
            500 or 510 or 511 or 530 or 540 or 560 or 561 or 580 => true,
            _ => false
        };
    }
    
    /// <summary>
    /// Checks if item can stack.
    /// </summary>
    public bool IsStackable => StackSize > 0 || ItemID >= 1000000;
    public static GameItem FromPacket(MsgItem packet)
    {
        return new GameItem
        {
            UID = packet.UID,
            ItemID = packet.ItemID,
            Durability = packet.Durability,
            MaxDurability = packet.MaxDurability,
            Position = packet.Position,
            SocketProgress = packet.SocketProgress,
            SocketOne = (GemType)packet.SocketOne,
            SocketTwo = (GemType)packet.SocketTwo,
            Effect = (ItemEffect)packet.Effect,
            Plus = packet.Plus,
            Bless = packet.Bless,
            Bound = packet.Bound != 0,
            Locked = packet.Locked,
            Enchant = packet.Enchant,
            Color = (ItemColor)packet.Color,
            PlusProgress = packet.PlusProgress,
            Inscribed = packet.Inscribed,
            StackSize = packet.StackSize,
            Mode = (ItemMode)packet.Mode
        };
    }
    
    /// <summary>
    /// Gets display name with plus (e.g., "Item #410001 +9").
    /// </summary>
    public string GetDisplayName()
    {
        var name = $"Item #{ItemID}";
        if (Plus > 0)
            name += $" +{Plus}";
        return name;
    }
}
