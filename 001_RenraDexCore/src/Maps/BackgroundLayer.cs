/*
 * Binds a map's background settings to snake_case JSON keys; Enabled, Type and Color fall to their
 * zero defaults when keys are absent.
 */
using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps
{
    /// <summary>
    /// Background layer configuration for a map.
    /// </summary>
    public class BackgroundLayer
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        [JsonPropertyName("type")]
        public BackgroundType Type { get; set; }

        [JsonPropertyName("color")]
        public uint Color { get; set; }

        /// <summary>
        /// TexturePath and AnimationId have no initializer, so they are null rather than empty when
        /// omitted.
        /// </summary>
        [JsonPropertyName("texture_path")]
        public string TexturePath { get; set; }

        [JsonPropertyName("animation_id")]
        public string AnimationId { get; set; }

        /// <summary>
        /// Both parallax factors default to 0.5.
        /// </summary>
        [JsonPropertyName("parallax_x")]
        public float ParallaxX { get; set; } = 0.5f;

        [JsonPropertyName("parallax_y")]
        public float ParallaxY { get; set; } = 0.5f;

        [JsonPropertyName("tile")]
        public bool Tile { get; set; } = true;

        [JsonPropertyName("frame_rate")]
        public float FrameRate { get; set; } = 10f;
    }
}
