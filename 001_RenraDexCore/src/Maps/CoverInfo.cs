using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps;

/// <summary>
/// One cover image inside a coverset atlas.
/// </summary>
public class CoverInfo
{
    /// <summary>Cover name (ANI entry name).</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>Atlas page holding the cover.</summary>
    [JsonPropertyName("page")]
    public int PageIndex { get; set; }

    /// <summary>Left edge on the page, in pixels.</summary>
    [JsonPropertyName("atlas_x")]
    public int AtlasX { get; set; }

    /// <summary>Top edge on the page, in pixels.</summary>
    [JsonPropertyName("atlas_y")]
    public int AtlasY { get; set; }

    /// <summary>Width in pixels.</summary>
    [JsonPropertyName("width")]
    public int Width { get; set; }

    /// <summary>Height in pixels.</summary>
    [JsonPropertyName("height")]
    public int Height { get; set; }

    /// <summary>Anchor point X within the image.</summary>
    [JsonPropertyName("hotspot_x")]
    public int HotspotX { get; set; }

    /// <summary>Anchor point Y within the image.</summary>
    [JsonPropertyName("hotspot_y")]
    public int HotspotY { get; set; }

    /// <summary>Overlap X used for draw ordering.</summary>
    [JsonPropertyName("overlap_x")]
    public int OverlapX { get; set; }

    /// <summary>Overlap Y used for draw ordering.</summary>
    [JsonPropertyName("overlap_y")]
    public int OverlapY { get; set; }
}
