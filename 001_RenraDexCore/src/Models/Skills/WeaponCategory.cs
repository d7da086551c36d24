/*
 * Weapon grip groups: one-handed, two-handed and others, numbered 0 to 2.
 */
namespace RenraDex.Core.Models.Skills;

public enum WeaponCategory
{
    OneHand = 0,
    TwoHand = 1,
    Others = 2
}
