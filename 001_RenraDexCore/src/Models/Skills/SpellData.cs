/*
 * Holds spell and weapon proficiency data. SpellData is a catalog record keyed by ID and Level,
 * with flags derived from its MagicSort type, deduplicated effect and sound lists, and a full copy
 * through Clone. LearnedSpell wraps a SpellData with the player's experience and last-use time and
 * computes cooldown and experience progress from the catalog values, while Spell carries its own
 * cost and cooldown fields. WeaponProficiency turns a weapon type code and level into a name, a
 * hand category, an item id and a percentage measured against a fixed experience table.
 */
using System.Runtime.CompilerServices;

namespace RenraDex.Core.Models.Skills;

/// <summary>
/// Represents a spell that the player has learned
/// </summary>
public class Spell
{
    public ushort ID { get; set; }
    public string Name { get; set; } = string.Empty;
    public MagicSort Type { get; set; }
    public byte Level { get; set; }
    public uint Experience { get; set; }
    public uint NextLevelExp { get; set; }
    public ushort ManaCost { get; set; }
    public byte StaminaCost { get; set; }
    public ushort ArrowCost { get; set; }
    public uint Damage { get; set; }
    public byte Range { get; set; }
    public ushort Sector { get; set; }
    public byte MaxTargets { get; set; }
    public uint Duration { get; set; }
    public uint Cooldown { get; set; }
    /// <summary>
    /// LastUsed is compared against DateTime.UtcNow, so it must hold a UTC time. The default
    /// DateTime.MinValue makes elapsed time huge, so a spell that was never used is off cooldown.
    /// </summary>
    public DateTime LastUsed { get; set; }
    public ushort RequiredLevel { get; set; }
    public uint RequiredWeaponType { get; set; }
    
    /// <summary>
    /// Checks if the spell is currently on cooldown
    /// </summary>
    public bool IsOnCooldown => (DateTime.UtcNow - LastUsed).TotalMilliseconds < Cooldown;
    
    /// <summary>
    /// Gets the remaining cooldown time in milliseconds
    /// </summary>
    public double RemainingCooldown
    {
        get
        {
            var elapsed = (DateTime.UtcNow - LastUsed).TotalMilliseconds;
            // Cooldown minus the elapsed milliseconds gives a double. For example, Cooldown 3000
            // with 1200 ms elapsed gives 1800, while elapsed time past 3000 goes negative and is
            // clamped to 0. A zero Cooldown has no separate branch here; it simply clamps to 0.
            return Math.Max(0, Cooldown - elapsed);
        }
    }
}

/// <summary>
/// Represents spell data from the spell catalog
/// </summary>
public class SpellData
{
    public ushort ID { get; set; }
    public string Name { get; set; } = string.Empty;
    public MagicSort Type { get; set; }
    public byte Level { get; set; }
    /// <summary>
    /// Feeds RequiresTarget: a ground-targeted spell never requires a target.
    /// </summary>
    public bool IsGroundTarget { get; set; }
    public bool IsMultiTarget { get; set; }
    /// <summary>
    /// SkillTreeDefinition.CanAssign falls back to this flag for spells that are absent from the
    /// skill tree.
    /// </summary>
    public bool IsPassive { get; set; }
    /// <summary>
    /// IsSelfCast tests this field only for the value 2.
    /// </summary>
    public byte TargetType { get; set; }

    public ushort ManaCost { get; set; }
    public byte StaminaCost { get; set; }
    public ushort ArrowCost { get; set; }
    public uint Power { get; set; }
    public uint BaseDamage { get; set; }
    public byte Range { get; set; }
    public ushort Sector { get; set; }
    public byte MaxTargets { get; set; }
    public byte Width { get; set; }

    public uint StatusEffect { get; set; }
    public uint StatusDuration { get; set; }
    public byte StatusChance { get; set; }
    public byte StatusPower { get; set; }
    public long CatalogStatusValue { get; set; }
    public uint CatalogWeaponValue { get; set; }
    public uint AuthoredAction { get; set; }
    public uint Duration { get; set; }
    public uint Cooldown { get; set; }

    public uint CastDelay { get; set; }
    public string EffectResource { get; set; } = string.Empty;
    public string SoundFile { get; set; } = string.Empty;
    public string IntoneEffect { get; set; } = string.Empty;
    public string GroundEffect { get; set; } = string.Empty;
    public string TraceEffect { get; set; } = string.Empty;
    /// <summary>
    /// These slots, together with IntoneEffect and SoundFile, feed GetCastEffects and GetSounds.
    /// EffectResource, GroundEffect and TraceEffect are in neither list.
    /// </summary>
    public string EffectSlot36 { get; set; } = string.Empty;
    public string EffectSlot38 { get; set; } = string.Empty;
    public string SoundSlot37 { get; set; } = string.Empty;
    public string SoundSlot39 { get; set; } = string.Empty;
    public string SoundSlot42 { get; set; } = string.Empty;

    /// <summary>
    /// Argument order sets priority: within a group of duplicates, the first non-empty reference is
    /// the one returned.
    /// </summary>
    public IEnumerable<string> GetCastEffects() =>
        DistinctReferences(EffectSlot36, EffectSlot38, IntoneEffect);

    public IEnumerable<string> GetSounds() =>
        DistinctReferences(SoundSlot37, SoundSlot39, SoundSlot42, SoundFile);

    /// <summary>
    /// The property values are captured when GetCastEffects or GetSounds is called, but the
    /// filtering runs lazily on enumeration. Blank values and the literal NULL in any case are
    /// skipped. Duplicates are matched case-insensitively after backslashes become slashes, yet the
    /// original spelling is yielded. For example, "Sound\\hit.wav" followed by "sound/HIT.wav"
    /// yields only the first.
    /// </summary>
    private static IEnumerable<string> DistinctReferences(params string[] references)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var reference in references)
        {
            if (!string.IsNullOrWhiteSpace(reference) &&
                !reference.Equals("NULL", StringComparison.OrdinalIgnoreCase) &&
                seen.Add(reference.Replace('\\', '/')))
                yield return reference;
        }
    }
    public ushort RequiredLevel { get; set; }
    public uint RequiredWeaponType { get; set; }
    public uint RequiredProfession { get; set; }
    public uint Experience { get; set; }
    public uint NextLevelExp { get; set; }

    public uint FloorAttribute { get; set; }
    public byte Crime { get; set; }
    public byte AutoActive { get; set; }
    public byte AutoLearn { get; set; }
    public byte DropWeapon { get; set; }
    public byte UseInMarket { get; set; }
    public uint NextMagic { get; set; }
    public uint TargetDelayMs { get; set; }
    public byte UseXp { get; set; }
    public byte WeaponSubType { get; set; }
    public uint ActiveTimes { get; set; }
    public string Description { get; set; } = string.Empty;
    public string ShortDescription { get; set; } = string.Empty;
    /// <summary>
    /// Only the exact value 1 makes IsXpSkill true; any other nonzero value counts as not XP.
    /// </summary>
    public byte IsXpSkillFlag { get; set; }

    /// <summary>
    /// Gets a unique key for this spell level
    /// </summary>
    public uint UniqueKey => ID * 10u + Level;
    
    /// <summary>
    /// Checks if this is an attack spell
    /// </summary>
    public bool IsAttackSpell => Type == MagicSort.Attack || 
                                  Type == MagicSort.Sector || 
                                  Type == MagicSort.Bomb ||
                                  Type == MagicSort.Line ||
                                  Type == MagicSort.Cross ||
                                  Type == MagicSort.Square ||
                                  Type == MagicSort.AttackStatus;
    
    /// <summary>
    /// Checks if this is a healing spell
    /// </summary>
    public bool IsHealSpell => Type == MagicSort.Recruit;
    
    /// <summary>
    /// Checks if this is a buff spell
    /// </summary>
    public bool IsBuffSpell => Type == MagicSort.AttachStatus;
    
    /// <summary>
    /// Checks if this spell requires a target
    /// </summary>
    public bool RequiresTarget => !IsGroundTarget && Type != MagicSort.AttachStatus;
    
    /// <summary>
    /// Checks if this is a self-cast spell
    /// </summary>
    public bool IsSelfCast => TargetType == 2 && !IsXpSkill;
    
    /// <summary>
    /// Checks if this is an XP skill triggered by the XP skill hotkey
    /// </summary>
    public bool IsXpSkill => IsXpSkillFlag == 1;
    
    /// <summary>
    /// Creates a copy of this spell data
    /// </summary>
    public SpellData Clone()
    {
        // Copies every property one by one. All are value types or immutable strings, so the copy
        // shares no mutable state with the source. A property added to SpellData is not copied
        // unless it is also listed here.
        return new SpellData
        {
            ID = ID,
            Name = Name,
            Type = Type,
            Level = Level,
            IsGroundTarget = IsGroundTarget,
            IsMultiTarget = IsMultiTarget,
            IsPassive = IsPassive,
            TargetType = TargetType,
            ManaCost = ManaCost,
            StaminaCost = StaminaCost,
            ArrowCost = ArrowCost,
            Power = Power,
            BaseDamage = BaseDamage,
            Range = Range,
            Sector = Sector,
            MaxTargets = MaxTargets,
            Width = Width,
            StatusEffect = StatusEffect,
            StatusDuration = StatusDuration,
            StatusChance = StatusChance,
            StatusPower = StatusPower,
            CatalogStatusValue = CatalogStatusValue,
            CatalogWeaponValue = CatalogWeaponValue,
            AuthoredAction = AuthoredAction,
            Duration = Duration,
            Cooldown = Cooldown,
            CastDelay = CastDelay,
            RequiredLevel = RequiredLevel,
            RequiredWeaponType = RequiredWeaponType,
            RequiredProfession = RequiredProfession,
            Experience = Experience,
            NextLevelExp = NextLevelExp,
            EffectResource = EffectResource,
            SoundFile = SoundFile,
            IntoneEffect = IntoneEffect,
            EffectSlot36 = EffectSlot36,
            EffectSlot38 = EffectSlot38,
            SoundSlot37 = SoundSlot37,
            SoundSlot39 = SoundSlot39,
            SoundSlot42 = SoundSlot42,
            GroundEffect = GroundEffect,
            TraceEffect = TraceEffect,
            Description = Description,
            ShortDescription = ShortDescription,
            FloorAttribute = FloorAttribute,
            Crime = Crime,
            AutoActive = AutoActive,
            AutoLearn = AutoLearn,
            DropWeapon = DropWeapon,
            UseInMarket = UseInMarket,
            NextMagic = NextMagic,
            TargetDelayMs = TargetDelayMs,
            UseXp = UseXp,
            WeaponSubType = WeaponSubType,
            ActiveTimes = ActiveTimes,
            IsXpSkillFlag = IsXpSkillFlag
        };
    }
}

/// <summary>
/// Represents a learned spell in the player's skill book
/// </summary>
public class LearnedSpell
{
    /// <summary>
    /// The null! initializer only silences nullable warnings. Data must be set before any other
    /// member is read, because every computed property dereferences it.
    /// </summary>
    public SpellData Data { get; set; } = null!;
    public uint CurrentExp { get; set; }
    /// <summary>
    /// Compared against DateTime.UtcNow, so it must be stored as UTC; the default MinValue reads as
    /// long off cooldown.
    /// </summary>
    public DateTime LastUsed { get; set; }
    /// <summary>The spell type id (its data's ID) the status window selects by.</summary>
    public ushort Type => Data.ID;
    
    /// <summary>
    /// Checks if spell is on cooldown
    /// </summary>
    public bool IsOnCooldown => Data.Cooldown > 0 && 
        (DateTime.UtcNow - LastUsed).TotalMilliseconds < Data.Cooldown;
    
    /// <summary>
    /// Gets remaining cooldown in milliseconds
    /// </summary>
    public double RemainingCooldown
    {
        get
        {
            // A zero cooldown short-circuits to 0. Otherwise the result matches Spell: Cooldown
            // 5000 with 2000 ms elapsed gives 3000.
            if (Data.Cooldown == 0) return 0;
            var elapsed = (DateTime.UtcNow - LastUsed).TotalMilliseconds;
            return Math.Max(0, Data.Cooldown - elapsed);
        }
    }
    
    /// <summary>
    /// Gets cooldown progress (0.0 - 1.0)
    /// </summary>
    public float CooldownProgress
    {
        get
        {
            // A zero cooldown reports fully ready. For example, Cooldown 4000 with 1000 ms
            // remaining gives 1 - 0.25 = 0.75; once elapsed time passes Cooldown, remaining clamps
            // to 0 and progress is 1.
            if (Data.Cooldown == 0) return 1.0f;
            var remaining = RemainingCooldown;
            return 1.0f - (float)(remaining / Data.Cooldown);
        }
    }
    
    /// <summary>
    /// Gets experience progress towards next level
    /// </summary>
    public float ExpProgress
    {
        get
        {
            // A zero threshold counts as complete and also avoids dividing by zero. For example,
            // CurrentExp 150 of NextLevelExp 600 gives 0.25; experience above the threshold is
            // capped at 1.
            if (Data.NextLevelExp == 0) return 1.0f;
            var progress = (float)CurrentExp / Data.NextLevelExp;
            return Math.Min(1.0f, progress);
        }
    }
}

/// <summary>
/// Represents a weapon proficiency level and experience
/// </summary>
public class WeaponProficiency
{
    /// <summary>
    /// ID is the weapon type code shared by GetName, GetCategory and RepresentativeItemId.
    /// </summary>
    public uint ID { get; set; }
    public uint Level { get; set; }
    public uint Experience { get; set; }
    
    /// <summary>
    /// Gets the weapon type name
    /// </summary>
    public string Name => GetName(ID);

    public WeaponCategory Category => GetCategory(ID);

    /// <summary>
    /// Scales the type code into an item id; for example, ID 410 gives 410000.
    /// </summary>
    public uint RepresentativeItemId => ID * 1000u;

    /// <summary>
    /// Gets experience progress towards next level (0-100%)
    /// </summary>
    public float ExperiencePercent
    {
        get
        {
            // Levels 20 and above get 0 from GetRequiredExperience and report 100. The ratio is
            // not clamped, so Experience beyond the threshold yields more than 100. For example,
            // Level 1 with 34000 experience gives 34000 / 68000 * 100 = 50.
            uint requiredExp = GetRequiredExperience(Level);
            if (requiredExp == 0) return 100f;
            return ((float)Experience / requiredExp) * 100f;
        }
    }
    
    /// <summary>
    /// Gets the name for a weapon type ID
    /// </summary>
    public static string GetName(uint id)
    {
        // Unlisted ids fall back to a generated name, so the result is never empty; for example,
        // 999 becomes "Weapon999".
        return id switch
        {
            0 => "Boxing",
            410 => "Blade",
            420 => "Sword",
            421 => "Backsword",
            430 => "Hook",
            440 => "Whip",
            441 => "Mace",
            450 => "Axe",
            460 => "Hammer",
            470 => "Crutch",
            480 => "Club",
            481 => "Scepter",
            490 => "Dagger",
            491 => "Prod",
            492 => "Fan",
            493 => "Flute",
            500 => "Bow",
            510 => "Glaive",
            511 => "Scythe",
            520 => "Epee",
            530 => "Poleaxe",
            540 => "LongHammer",
            560 => "Spear",
            561 => "Wand",
            562 => "Pickaxe",
            570 => "Spade",
            580 => "Halbert",
            601 => "NinjaSword",
            610 => "PrayerBeads",
            611 => "Rapier",
            612 => "Pistol",
            613 => "ThrowingKnife",
            614 => "CrossSaber",
            616 => "TwistedClaw",
            617 => "Nunchaku",
            624 => "Fist",
            626 => "WindFan",
            721 => "MagicSword",
            900 => "Shield",
            _ => $"Weapon{id}"
        };
    }
    
    /// <summary>
    /// The explicit Others list and the default arm give the same result, so any id outside the
    /// first two lists, including unknown ones, is Others.
    /// </summary>
    public static WeaponCategory GetCategory(uint id) => id switch
    {
        410 or 420 or 421 or 430 or 440 or 441 or 450 or 460 or 480 or 481 or 490 or 491 or 601 or 611 or 612 => WeaponCategory.OneHand,
        510 or 511 or 520 or 530 or 540 or 560 or 561 or 580 or 721 => WeaponCategory.TwoHand,
        0 or 470 or 492 or 493 or 500 or 562 or 570 or 610 or 613 or 614 or 616 or 617 or 624 or 626 or 900 => WeaponCategory.Others,
        _ => WeaponCategory.Others
    };

    /// <summary>
    /// Gets required experience for a specific level
    /// </summary>
    public static uint GetRequiredExperience(uint level)
    {
        // The thresholds cover levels 0 through 19 and all fit in uint. Any higher level returns
        // 0, which ExperiencePercent treats as maxed.
        return level switch
        {
            0 => 1200,
            1 => 68000,
            2 => 250000,
            3 => 640000,
            4 => 1600000,
            5 => 4000000,
            6 => 10000000,
            7 => 22000000,
            8 => 40000000,
            9 => 65000000,
            10 => 100000000,
            11 => 140000000,
            12 => 200000000,
            13 => 280000000,
            14 => 400000000,
            15 => 560000000,
            16 => 760000000,
            17 => 1000000000,
            18 => 1500000000,
            19 => 2100000000,
            _ => 0
        };
    }
}
