/*
 * Describes one animated overlay entry as read from map JSON; each property binds to a snake_case
 * key, and the initializers supply its value whenever that key is absent.
 */
using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps
{
    public class AnimatedOverlay
    {
        [JsonPropertyName("x")]
        public int X { get; set; }

        [JsonPropertyName("y")]
        public int Y { get; set; }

        [JsonPropertyName("animation_id")]
        public string AnimationId { get; set; } = "";

        /// <summary>
        /// Unlike AnimationId, which starts as an empty string, TexturePath and CoverName have no
        /// initializer and stay null when their keys are missing.
        /// </summary>
        [JsonPropertyName("texture_path")]
        public string TexturePath { get; set; }

        [JsonPropertyName("cover_name")]
        public string CoverName { get; set; }

        /// <summary>
        /// Stays -1 when "coverset" is absent, a value outside any zero-based index range.
        /// </summary>
        [JsonPropertyName("coverset")]
        public int CoversetIndex { get; set; } = -1;

        [JsonPropertyName("frame_width")]
        public int FrameWidth { get; set; }

        [JsonPropertyName("frame_height")]
        public int FrameHeight { get; set; }

        /// <summary>
        /// FrameCount starts at 1 and FrameRate at 10, so an entry omitting both still has one
        /// frame and a nonzero rate.
        /// </summary>
        [JsonPropertyName("frame_count")]
        public int FrameCount { get; set; } = 1;

        [JsonPropertyName("frame_rate")]
        public float FrameRate { get; set; } = 10f;

        [JsonPropertyName("loop")]
        public bool Loop { get; set; } = true;

        [JsonPropertyName("alpha")]
        public float Alpha { get; set; } = 1f;

        [JsonPropertyName("color")]
        public uint Color { get; set; } = 0xFFFFFFFF;

        [JsonPropertyName("sort_order")]
        public int SortOrder { get; set; } = 0;

        [JsonPropertyName("offset_x")]
        public int OffsetX { get; set; }

        [JsonPropertyName("offset_y")]
        public int OffsetY { get; set; }

        [JsonPropertyName("speed")]
        public float Speed { get; set; } = 1f;

        [JsonPropertyName("start_frame")]
        public int StartFrame { get; set; } = 0;
    }
}
