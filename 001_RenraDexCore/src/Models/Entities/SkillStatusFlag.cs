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
    MagicDefender  = 128
}
