/*
 * Holds a map's animated overlays under the JSON key "items", starting as an empty list.
 */
using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps
{
    public class AnimatedOverlayLayer
    {
        [JsonPropertyName("items")]
        public List<AnimatedOverlay> Items { get; set; } = new();
    }
}
