namespace RenraDex.Core.Models.Entities;

/// <summary>
/// Scene NPC from MsgSobNpcInfo (signs, targets, vendor booths); may carry hit points.
/// </summary>
public class SobNpc : Entity
{
    /// <summary>Creates a scene NPC entity.</summary>
    public SobNpc() { Type = EntityType.SobNpc; }

    /// <summary>Model mesh id.</summary>
    public ushort Mesh { get; set; }

    /// <summary>Function of the NPC; Booth marks a player vendor.</summary>
    public NpcType NpcType { get; set; }

    /// <summary>Server sort value.</summary>
    public ushort Sort { get; set; }

    /// <summary>Model scale in percent.</summary>
    public ushort Scale { get; set; } = 100;

    /// <summary>Current hit points.</summary>
    public int HitPoints { get; set; }

    /// <summary>Maximum hit points.</summary>
    public int MaxHitPoints { get; set; }

    /// <summary>Display X position.</summary>
    public float VisualX { get; set; }

    /// <summary>Display Y position.</summary>
    public float VisualY { get; set; }

    /// <summary>True for a player vendor booth.</summary>
    public bool IsVendor => NpcType == NpcType.Booth;
}
