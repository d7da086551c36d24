namespace RenraDex.Core.Models.Entities;

/// <summary>
/// The values are not in numeric order. Appear is 3, and LegacyRemoveEffect is 11.
/// </summary>
public enum FloorItemDropType : byte
{
    Drop = 1,
    Remove = 2,
    Effect = 10,
    RemoveEffect = 12,
    LegacyRemoveEffect = 11,
    Appear = 3,
    /// <summary>Name the game uses for Drop.</summary>
    Add = Drop,
    Owner = 4,
    ServerRemove = 5,
    Cache = 6
}
