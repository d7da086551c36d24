namespace RenraDex.Core.Models.Skills;

/// <summary>
/// Spell sort, the byte in column 1 of the magic type table (MagicTypeLoader). Duplicate names
/// are aliases the UI uses for the same sort.
/// </summary>
public enum MagicSort : byte
{
    Attack = 1,
    Recruit = 2,
    Cross = 3,
    CircleRow = 3,
    Sector = 4,
    Attached = 4,
    Bomb = 5,
    Scatter = 5,
    AttachStatus = 6,
    MagicOfAttack = 6,
    DefenceMagic = 7,
    Square = 8,
    JumpAttack = 9,
    DispatchXp = 11,
    Line = 14,
    Chant = 14,
    AttackStatus = 16,
    Transform = 19,
    TransformationAttack = 19,
    Hide = 20,
    Dance = 22,
    ExperienceSkill = 24,
    ChargingVortex = 28,
    Perseverance = 30,
}
