namespace RenraDex.Core.Models.Entities;

/// <summary>
/// Static NPC from MsgNpcInfo.
/// </summary>
public class Npc : Entity
{
    /// <summary>Creates an NPC entity.</summary>
    public Npc() { Type = EntityType.Npc; }

    /// <summary>False once the NPC has left the world.</summary>
    public bool Alive { get; set; } = true;

    /// <summary>Model mesh id.</summary>
    public ushort Mesh { get; set; }

    /// <summary>Function of the NPC (shop, storage, ...).</summary>
    public NpcType NpcType { get; set; }

    /// <summary>Server sort value.</summary>
    public ushort Sort { get; set; }

    /// <summary>Model scale in percent.</summary>
    public ushort Scale { get; set; } = 100;

    /// <summary>Display X position.</summary>
    public float VisualX { get; set; }

    /// <summary>Display Y position.</summary>
    public float VisualY { get; set; }

    /// <summary>True for a player shop flag NPC.</summary>
    public bool IsShopFlag => NpcType == NpcType.ShopFlag;
}
