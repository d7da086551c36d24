/*
 * Defines the root map document and its header as deserialized from JSON: each top-level section
 * maps to a snake_case key and owns one layer object, and the header carries the map's name, id,
 * size, flags, reborn map and position, color and music list.
 */
using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps
{
    /// <summary>
    /// Root data structure for map configuration.
    /// </summary>
    public class MapData
    {
        /// <summary>
        /// Every section is created with new(), so a document missing a section still yields an
        /// empty layer object instead of null, unless the JSON sets it to null explicitly.
        /// </summary>
        [JsonPropertyName("header")]
        public MapHeader Header { get; set; } = new();

        [JsonPropertyName("tilesets")]
        public List<MapTileset> Tilesets { get; set; } = new();

        [JsonPropertyName("background")]
        public BackgroundLayer Background { get; set; } = new();

        [JsonPropertyName("tiles")]
        public TileLayer Tiles { get; set; } = new();

        [JsonPropertyName("walkable")]
        public WalkableLayer Walkable { get; set; } = new();

        [JsonPropertyName("overlays")]
        public OverlayLayer Overlays { get; set; } = new();

        [JsonPropertyName("animated_overlays")]
        public AnimatedOverlayLayer AnimatedOverlays { get; set; } = new();

        [JsonPropertyName("sounds")]
        public SoundLayer Sounds { get; set; } = new();

        [JsonPropertyName("teleports")]
        public TeleportLayer Teleports { get; set; } = new();

        [JsonPropertyName("composed_covers")]
        public ComposedCoverLayer ComposedCovers { get; set; } = new();

        [JsonPropertyName("bridges")]
        public BridgeLayer Bridges { get; set; } = new();
    }

    /// <summary>
    /// Map header containing metadata about map dimensions and type.
    /// </summary>
    public class MapHeader
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("map_id")]
        public int MapId { get; set; }

        /// <summary>
        /// EnterEffect and EnterSound have no initializer and are null when omitted, unlike Name,
        /// which defaults to an empty string.
        /// </summary>
        [JsonPropertyName("enter_effect")]
        public string EnterEffect { get; set; }

        [JsonPropertyName("enter_sound")]
        public string EnterSound { get; set; }

        [JsonPropertyName("width")]
        public int Width { get; set; }

        [JsonPropertyName("height")]
        public int Height { get; set; }

        [JsonPropertyName("type_flags")]
        public MapTypeFlags TypeFlags { get; set; }

        /// <summary>
        /// RebornMap, RebornX and RebornY each default to 0 when their keys are absent.
        /// </summary>
        [JsonPropertyName("reborn_map")]
        public int RebornMap { get; set; }

        [JsonPropertyName("reborn_x")]
        public int RebornX { get; set; }

        [JsonPropertyName("reborn_y")]
        public int RebornY { get; set; }

        [JsonPropertyName("map_color")]
        public uint MapColor { get; set; }

        /// <summary>
        /// MusicList starts empty, so callers can enumerate it even when the key is missing.
        /// </summary>
        [JsonPropertyName("music_list")]
        public List<string> MusicList { get; set; } = new();
    }
}
