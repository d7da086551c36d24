using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps;

/// <summary>
/// A lean walkable cell for the dedicated walkable map.
/// No texture/animation data.
/// </summary>
public struct WalkableCell
{
    /// <summary>
    /// True if this cell blocks movement (walls, water, buildings, etc.)
    /// </summary>
    [JsonPropertyName("no_access")]
    public bool NoAccess { get; set; }

    /// <summary>
    /// Floor type read from the map. 0 = no floor data.
    /// </summary>
    [JsonPropertyName("floor_type")]
    public short FloorType { get; set; }

    /// <summary>
    /// Terrain height at this cell. 0 = no altitude data.
    /// </summary>
    [JsonPropertyName("altitude")]
    public short Altitude { get; set; }

    /// <summary>
    /// Floor type and altitude default to 0, meaning no data, so blocked flags alone are enough.
    /// </summary>
    public WalkableCell(bool noAccess, short floorType = 0, short altitude = 0)
    {
        NoAccess = noAccess;
        FloorType = floorType;
        Altitude = altitude;
    }
}
