/*
 * Holds a map's bridge placements under the JSON key "items", starting as an empty list.
 */
using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps
{
    public class BridgeLayer
    {
        [JsonPropertyName("items")]
        public List<BridgeInstance> Items { get; set; } = new();
    }
}
