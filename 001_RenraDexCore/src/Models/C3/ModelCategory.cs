/*
 * Model kinds numbered 0 to 10, with Unknown as the zero default.
 */
namespace RenraDex.Core.Models.C3;

public enum ModelCategory
{
    Unknown = 0,
    Body = 1,
    Head = 2,
    Weapon = 3,
    Armor = 4,
    Effect = 5,
    Mount = 6,
    Npc = 7,
    Monster = 8,
    Object = 9,
    Animation = 10
}
