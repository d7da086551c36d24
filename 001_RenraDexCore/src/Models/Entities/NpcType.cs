namespace RenraDex.Core.Models.Entities;

/// <summary>
/// Static NPC types (from MsgNpcInfo.NpcType field).
/// Determines visual sprite and dialog capabilities.
/// </summary>
public enum NpcType : ushort
{
    None          = 0,
    Shopkeeper    = 1,
    Task          = 2,
    Storage       = 3,
    Trunk         = 4,
    Face          = 5,
    Forge         = 6,
    Embed         = 7,
    Statuary      = 9,
    RoleStatuary   = 10,
    RoleStatusTrojan   = 11,
    RoleStatusWarrior  = 12,
    RoleStatusTaoist   = 13,
    Booth         = 14,
    /// <summary>
    /// This shares 14 with Booth, so ToString and switch statements cannot tell the two apart.
    /// </summary>
    RoleStatusArcher   = 14, // same value as Booth
    RoleStatusNinja    = 15,
    ShopFlag      = 16,
    /// <summary>
    /// This shares 16 with ShopFlag, so it is indistinguishable from ShopFlag at runtime.
    /// </summary>
    RoleStatusMonk     = 16, // same value as ShopFlag
    RoleStatusPirate   = 17,
    Gambling      = 19,
    SynFlag       = 21,
    Scarecrow     = 22,
    SynNpc        = 23,
    LinkNpc       = 25,
    Talker        = 26,
    Furniture     = 27
}
