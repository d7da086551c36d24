using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps;

/// <summary>
/// A cover atlas: its texture and the covers packed in it.
/// </summary>
public class CoversetDefinition
{
    /// <summary>Coverset id, e.g. the ANI file name.</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>Content path of the atlas (a ".json" manifest sits beside it).</summary>
    [JsonPropertyName("texture_path")]
    public string TexturePath { get; set; } = "";

    /// <summary>Atlas width in pixels.</summary>
    [JsonPropertyName("atlas_width")]
    public int AtlasWidth { get; set; }

    /// <summary>Atlas height in pixels.</summary>
    [JsonPropertyName("atlas_height")]
    public int AtlasHeight { get; set; }

    /// <summary>Covers in the atlas.</summary>
    [JsonPropertyName("covers")]
    public List<CoverInfo> Covers { get; set; } = new();
}
