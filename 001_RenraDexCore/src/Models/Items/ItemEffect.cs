/*
 * Item effect codes; Horse is 100, below the 200-range effects.
 */
namespace RenraDex.Core.Models.Items;

public enum ItemEffect : uint
{
    None = 0,
    Poison = 200,
    Stigma = 201,
    MP = 202,
    Shield = 203,
    Horse = 100,
}
