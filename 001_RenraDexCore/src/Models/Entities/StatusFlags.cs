namespace RenraDex.Core.Models.Entities;

/// <summary>
/// Unified client-side entity status flags (ulong).
/// Used by CharacterEntity and Monster for consistent multi-effect display.
/// </summary>
[Flags]
public enum StatusFlags : ulong
{
    None             = 0UL,

    // === Binary Status Flags (0-50) ===
    FlashingName     = 1UL << 0,
    /// <summary>
    /// This shares bit 0 with FlashingName, so setting either one sets both.
    /// </summary>
    Blue             = 1UL << 0,
    Poisoned         = 1UL << 1,
    Invisible        = 1UL << 2,
    XpFull           = 1UL << 4,
    Dead             = 1UL << 5,
    TeamLeader       = 1UL << 6,
    StarOfAccuracy   = 1UL << 7,
    Shield           = 1UL << 8,
    Stigma           = 1UL << 9,
    Ghost            = 1UL << 10,
    FadeAway         = 1UL << 11,
    RedName          = 1UL << 14,
    BlackName        = 1UL << 15,
    ReflectMelee     = 1UL << 17,
    Superman         = 1UL << 18,
    Invisibility     = 1UL << 22,
    Cyclone          = 1UL << 23,
    Dodge            = 1UL << 26,
    Fly              = 1UL << 27,
    Intensify        = 1UL << 28,
    CastPray         = 1UL << 30,
    Praying          = 1UL << 31,
    /// <summary>
    /// Bits 32 and above need the ulong base type, because a uint would truncate them.
    /// </summary>
    Cursed           = 1UL << 32,
    HeavenBlessing   = 1UL << 33,
    TopGuildLeader     = 1UL << 34,
    TopDeputyLeader    = 1UL << 35,
    MonthlyPkChampion  = 1UL << 36,
    WeeklyPkChampion   = 1UL << 37,
    TopWarrior       = 1UL << 38,
    TopTrojan        = 1UL << 39,
    TopArcher        = 1UL << 40,
    TopWaterTaoist   = 1UL << 41,
    TopFireTaoist    = 1UL << 42,
    TopNinja         = 1UL << 43,
    ShurikenVortex   = 1UL << 46,
    FatalStrike      = 1UL << 47,
    /// <summary>
    /// This is bit 50, the highest defined. Bits such as 3 and 12 have no name.
    /// </summary>
    Ride             = 1UL << 50,

    // Names the status icons use for the same bits.
    Flashing = FlashingName, Cloaked = Invisible, XPList = XpFull, MagicShield = Shield, OrangeName = Stigma, Pray = Cyclone,
    Flying = Fly, XpSkillFlag = XpFull,
    // Game-side names for two of the unnamed bits (attack-speed Lightning status, a pose flag).
    Lightning = 1UL << 12, Flag2 = 1UL << 3,
    // Names the world scene's aura and dance rules use (bits from TriggerStatusEffects' masks).
    SuperXp = Superman, SuperCyclone = FatalStrike, PowerfulAura = Stigma, HaloPrefix = Blue, ToxicFog = Poisoned,
    EarthAura = Dodge, HeavenAura = Fly, HeavensBlessing = HeavenBlessing, BlackSpotColdBlood = ShurikenVortex, BlackSpotTeam = FatalStrike,
}
