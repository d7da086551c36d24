namespace RenraDex.Core.Models.Items;

/// <summary>
/// Item quality, numbered by the last decimal digit of the item id (see GameItem.GetQuality).
/// The other names are aliases the UI and effect code use for the same tiers; Epic, Immortal
/// and Legend rank above Super.
/// </summary>
public enum ItemQuality
{
    Fixed = 0,
    Common = 0,
    Other = 1,
    Normal = 2,
    NormalV1 = 3,
    NormalV2 = 4,
    NormalV3 = 5,
    Refined = 6,
    NormalPlus = 6,
    Quality6 = 6,
    Flaming = 6,
    Red = 6,
    TrasuradoNormal = 6,
    Unique = 7,
    Quality7 = 7,
    Blue = 7,
    TrasuradoRefinado = 7,
    Elite = 8,
    Quality8 = 8,
    Black = 8,
    TrasuradoOptimo = 8,
    Super = 9,
    Quality9 = 9,
    Fire = 9,
    TrasuradoExcelente = 9,
    Epic = 10,
    Immortal = 11,
    Legend = 12,
}
