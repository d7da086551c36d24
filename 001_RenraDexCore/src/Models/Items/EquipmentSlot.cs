namespace RenraDex.Core.Models.Items;

/// <summary>
/// Equipment slot, numbered as the item position (MsgItemUsage.EquipPosition), so a packet
/// position casts straight to a slot. None and Inventory (0) mean the bag; the other duplicate
/// names are aliases used by different callers.
/// </summary>
public enum EquipmentSlot : ushort
{
    None = 0,
    Inventory = 0,
    Head = 1,
    Headgear = 1,
    Helmet = 1,
    Necklace = 2,
    Neckwear = 2,
    Armor = 3,
    RightWeapon = 4,
    RightHand = 4,
    Weapon = 4,
    WeaponR = 4,
    LeftWeapon = 5,
    LeftHand = 5,
    Shield = 5,
    WeaponL = 5,
    Ring = 6,
    Bottle = 7,
    Gourd = 7,
    Boots = 8,
    Garment = 9,
    TrojanRune = 10,
    WarriorRune = 11,
    Steed = 12,
    RightWeaponAccessory = 15,
    LeftWeaponAccessory = 16,
}
