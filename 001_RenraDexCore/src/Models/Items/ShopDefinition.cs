using System.Collections.Generic;

namespace RenraDex.Core.Models.Items;

/// <summary>
/// Shop definition containing general information about a specific shop
/// and the list of item IDs available for sale in this shop.
/// </summary>
public class ShopDefinition
{
    /// <summary>
    /// Unique identifier for this shop.
    /// </summary>
    public uint ShopID { get; set; }

    /// <summary>
    /// Money type for this shop transaction.
    /// 0=Gold, 1=CPs (Conquer Points), 2=Honor, 3=Bound CPs
    /// </summary>
    public byte MoneyType { get; set; }

    /// <summary>
    /// Item IDs available for purchase in this shop.
    /// </summary>
    public List<uint> ItemIDs { get; set; } = new();

    /// <summary>
    /// Gets the money type as a readable string.
    /// Values: 0=Gold, 1=CPs, 2=Honor, 3=BoundCPs (other values are shown as Gold)
    /// </summary>
    /// <returns>Human-readable currency name (e.g., "Gold", "CPs", "Honor", "Bound CPs")</returns>
    public string MoneyTypeName => MoneyType switch
    {
        0 => "Gold",
        1 => "CPs",
        2 => "Honor",
        3 => "Bound CPs",
        _ => "Gold" // Default to Gold for unknown types
    };
}
