/*
 * Class codes in which each class's variants are consecutive numbers, base then master then star:
 * Trojan is 10, 11 and 12, and FireTaoist is 132, 133 and 134. Taoist 100 has no variants listed.
 */
namespace RenraDex.Core.Models.Entities;

/// <summary>
/// Character class and profession enumeration for Conquer Online.
/// </summary>
public enum CharacterClass : byte
{
    // Variant 1
    Trojan = 10,
    Warrior = 20,
    Archer = 40,
    Ninja = 50,
    Monk = 60,
    Pirate = 70,
    Taoist = 100,
    FireTaoist = 132,
    WaterTaoist = 142,

    // Variant 2
    TrojanMaster = 11,
    WarriorMaster = 21,
    ArcherMaster = 41,
    NinjaMaster = 51,
    MonkMaster = 61,
    PirateMaster = 71,
    FireTaoistMaster = 133,
    WaterTaoistMaster = 143,

    // Variant 3
    TrojanStar = 12,
    WarriorStar = 22,
    ArcherStar = 42,
    NinjaStar = 52,
    MonkStar = 62,
    PirateStar = 72,
    FireTaoistStar = 134,
    WaterTaoistStar = 144
}
