/*
 * Places one named composed cover at integer map coordinates, with a scale defaulting to 1, a
 * horizontal flip flag and fractional offsets.
 */
using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps
{
    public class ComposedCoverPlacement
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("x")]
        public int X { get; set; }

        [JsonPropertyName("y")]
        public int Y { get; set; }

        [JsonPropertyName("scale")]
        public float Scale { get; set; } = 1.0f;

        [JsonPropertyName("flip_horizontal")]
        public bool FlipHorizontal { get; set; }

        /// <summary>
        /// Offsets are floats while X and Y are integers, so fractional shifts survive
        /// deserialization.
        /// </summary>
        [JsonPropertyName("offset_x")]
        public float OffsetX { get; set; }

        [JsonPropertyName("offset_y")]
        public float OffsetY { get; set; }

        /// <summary>
        /// Optional depth offset for sorting.
        /// </summary>
        [JsonPropertyName("depth_offset")]
        public float? DepthOffset { get; set; }
    }
}
