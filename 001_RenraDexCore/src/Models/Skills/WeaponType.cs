/*
 * Weapon kind codes grouped by range. One-handed kinds lie in 410 to 493 and two-handed kinds in
 * 500 to 580. Newer kinds take 601 to 626, and MagicSword and Shield sit above them. Boxing shares
 * 0 with None, so a value of 0 cannot tell them apart.
 */
namespace RenraDex.Core.Models.Skills;

public enum WeaponType : uint
{
    None        = 0,

    // One-Handed
    Boxing      = 0,
    Blade       = 410,
    Sword       = 420,
    Backsword   = 421,
    Hook        = 430,
    Whip        = 440,
    Mace        = 441,
    Axe         = 450,
    Hammer      = 460,
    Crutch      = 470,
    Club        = 480,
    Scepter     = 481,
    Dagger      = 490,
    Prod        = 491,
    Fan         = 492,
    Flute       = 493,

    // Two-Handed
    Bow         = 500,
    Glaive      = 510,
    Scythe      = 511,
    Epee        = 520,
    Zither      = 521,
    Lute        = 522,
    Poleaxe     = 530,
    LongHammer  = 540,
    Spear       = 560,
    Wand        = 561,
    Pickaxe     = 562,
    Spade       = 570,
    Halbert     = 580,

    // New weapons
    NinjaSword   = 601,
    PrayerBeads  = 610,
    Rapier       = 611,
    Pistol       = 612,
    ThrowingKnife = 613,
    CrossSaber   = 614,
    TwistedClaw  = 616,
    Nunchaku     = 617,
    Fist         = 624,
    WindFan      = 626,

    // Other weapons
    MagicSword  = 721,
    Shield      = 900
}
