using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps;

/// <summary>
/// A rectangular teleport zone and where it leads.
/// </summary>
public class Teleport
{
    /// <summary>Teleport id within the map.</summary>
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>Zone left cell.</summary>
    [JsonPropertyName("x")]
    public int X { get; set; }

    /// <summary>Zone top cell.</summary>
    [JsonPropertyName("y")]
    public int Y { get; set; }

    /// <summary>Zone width in cells.</summary>
    [JsonPropertyName("width")]
    public int Width { get; set; } = 1;

    /// <summary>Zone height in cells.</summary>
    [JsonPropertyName("height")]
    public int Height { get; set; } = 1;

    /// <summary>Destination map id.</summary>
    [JsonPropertyName("target_map_id")]
    public int TargetMapId { get; set; }

    /// <summary>Destination X.</summary>
    [JsonPropertyName("target_x")]
    public int TargetX { get; set; }

    /// <summary>Destination Y.</summary>
    [JsonPropertyName("target_y")]
    public int TargetY { get; set; }

    /// <summary>Lowest level allowed; 0 means none.</summary>
    [JsonPropertyName("min_level")]
    public int MinLevel { get; set; }

    /// <summary>Highest level allowed; 0 means none.</summary>
    [JsonPropertyName("max_level")]
    public int MaxLevel { get; set; }

    /// <summary>Ask the player before teleporting.</summary>
    [JsonPropertyName("require_confirmation")]
    public bool RequireConfirmation { get; set; }

    /// <summary>Text of the confirmation prompt.</summary>
    [JsonPropertyName("confirm_message")]
    public string? ConfirmMessage { get; set; }

    /// <summary>Whether the zone is active.</summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>No return teleport at the destination.</summary>
    [JsonPropertyName("one_way")]
    public bool OneWay { get; set; }

    /// <summary>Effect played on use.</summary>
    [JsonPropertyName("effect")]
    public string? Effect { get; set; }

    /// <summary>Sound played on use.</summary>
    [JsonPropertyName("sound")]
    public string? Sound { get; set; }

    /// <summary>Whether the cell lies in the zone (X..X+Width-1, Y..Y+Height-1).</summary>
    public bool Contains(int x, int y) => x >= X && x < X + Width && y >= Y && y < Y + Height;
}
