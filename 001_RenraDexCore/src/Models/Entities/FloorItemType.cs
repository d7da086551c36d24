namespace RenraDex.Core.Models.Entities;

/// <summary>
/// Zero, Item, is the default value.
/// </summary>
public enum FloorItemType
{
    Item = 0,
    Money = 1,
    Cps = 2,
    Effect = 3,
    /// <summary>Name the game uses for Cps.</summary>
    ConquerPoints = Cps,
    MoneyBag = 4,
}
