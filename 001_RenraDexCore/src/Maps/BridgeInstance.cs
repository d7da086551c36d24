/*
 * Holds one bridge placement read from map JSON: a start and end point, a flip flag, sizing values
 * and three offset pairs for start, middle and end, each offset defaulting to 0.
 */
using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps
{
    public class BridgeInstance
    {
        /// <summary>
        /// Type defaults to "stone1" when the key is absent.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; } = "stone1";

        [JsonPropertyName("start_x")]
        public int StartX { get; set; }

        [JsonPropertyName("start_y")]
        public int StartY { get; set; }

        [JsonPropertyName("end_x")]
        public int EndX { get; set; }

        [JsonPropertyName("end_y")]
        public int EndY { get; set; }

        [JsonPropertyName("flipped")]
        public bool Flipped { get; set; }

        /// <summary>
        /// The property name differs from its JSON key "walk_width"; it defaults to 3, and
        /// PieceStep defaults to 8.
        /// </summary>
        [JsonPropertyName("walk_width")]
        public int WalkableWidth { get; set; } = 3;

        [JsonPropertyName("piece_step")]
        public int PieceStep { get; set; } = 8;

        [JsonPropertyName("start_offset_x")]
        public int StartOffsetX { get; set; }

        [JsonPropertyName("start_offset_y")]
        public int StartOffsetY { get; set; }

        [JsonPropertyName("mid_offset_x")]
        public int MidOffsetX { get; set; }

        [JsonPropertyName("mid_offset_y")]
        public int MidOffsetY { get; set; }

        [JsonPropertyName("end_offset_x")]
        public int EndOffsetX { get; set; }

        [JsonPropertyName("end_offset_y")]
        public int EndOffsetY { get; set; }
    }
}
