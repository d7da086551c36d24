using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps;

/// <summary>
/// Static overlays and the coversets their covers come from.
/// </summary>
public class OverlayLayer
{
    /// <summary>Coversets referenced by <see cref="Overlay.CoversetIndex"/>.</summary>
    [JsonPropertyName("coversets")]
    public List<CoversetDefinition> Coversets { get; set; } = new();

    /// <summary>Overlay items.</summary>
    [JsonPropertyName("items")]
    public List<Overlay> Items { get; set; } = new();
}
