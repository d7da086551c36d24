namespace RenraDex.Core.Models.Items;

/// <summary>
/// Item rarity/color enumeration from Conquer Online.
/// </summary>
public enum ItemColor : uint
{
    None = 0,
    Black = 2,
    Orange = 3,
    LightBlue = 4,
    Red = 5,
    Blue = 6,
    Yellow = 7,
    Purple = 8,
    White = 9,
}
