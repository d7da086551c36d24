/*
 * Kinds of world entity; Unknown is -1, so a default value reads as Player.
 */
namespace RenraDex.Core.Models.Entities;

public enum EntityType
{
    Unknown    = -1,
    Player     = 0,
    Monster    = 1,
    SobNpc     = 2,
    StaticRole = 3,
    FloorItem  = 4,
    Npc        = 5,
    PokerTable = 6,
    Bot        = 7
}
