namespace RenraDex.Core.Models.Entities;

/// <summary>
/// Skill-based status flags used in MsgInteract with Action-09 (attach status).
/// </summary>
public enum SkillStatusFlag
{
    ChainBolt      = 92,
    AzureShield    = 93,
    ShieldBlock    = 113,
    PoisonStar     = 119,
    DefensiveStance = 126,
    MagicDefender  = 128,
    // Names the status icons use for the same statuses.
    Starter = ChainBolt, Shield = AzureShield, Blocking = ShieldBlock, Poison = PoisonStar, Defensive = DefensiveStance,
    Superman = AzureShield, SpeedDash = ShieldBlock, Oblivion = DefensiveStance, AdvanceDeath = MagicDefender, AdvanceOath = PoisonStar,
    /// <summary>Frozen's status bit, chosen here: no file fixes it, and no other flag uses 130.</summary>
    Frozen = 130,
}
