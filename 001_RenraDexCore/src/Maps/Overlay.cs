using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps;

/// <summary>
/// An overlay is an object that's larger than 1x1 tiles.
/// </summary>
public class Overlay
{
    /// <summary>
    /// X coordinate on the map.
    /// </summary>
    [JsonPropertyName("x")]
    public int X { get; set; }

    /// <summary>
    /// Y coordinate on the map.
    /// </summary>
    [JsonPropertyName("y")]
    public int Y { get; set; }

    /// <summary>
    /// Path to the texture image.
    /// </summary>
    [JsonPropertyName("texture_path")]
    public string? TexturePath { get; set; }

    /// <summary>
    /// The cover's identifier name (e.g. "up-arrow"), set for covermap-placed
    /// overlays. Null for regular static overlays.
    /// </summary>
    [JsonPropertyName("cover_name")]
    public string? CoverName { get; set; }

    /// <summary>
    /// Tileset group index referencing the atlas partition.
    /// </summary>
    [JsonPropertyName("tileset")]
    public ushort TilesetIndex { get; set; }

    /// <summary>
    /// Tile identifier within the tileset.
    /// </summary>
    [JsonPropertyName("tile")]
    public int TileId { get; set; }

    /// <summary>
    /// Region of the tileset image to draw, in pixels, paired with the size in the next two
    /// properties.
    /// </summary>
    [JsonPropertyName("src_x")]
    public int SourceX { get; set; }

    [JsonPropertyName("src_y")]
    public int SourceY { get; set; }

    [JsonPropertyName("src_width")]
    public int SourceWidth { get; set; }

    [JsonPropertyName("src_height")]
    public int SourceHeight { get; set; }

    /// <summary>
    /// Draw offset from the map position in X and Y.
    /// </summary>
    [JsonPropertyName("offset_x")]
    public int OffsetX { get; set; }

    [JsonPropertyName("offset_y")]
    public int OffsetY { get; set; }

    [JsonPropertyName("sort_order")]
    public int SortOrder { get; set; }

    [JsonPropertyName("blocks_movement")]
    public bool BlocksMovement { get; set; }

    /// <summary>
    /// Defaults to fully opaque, so data that omits alpha draws normally.
    /// </summary>
    [JsonPropertyName("alpha")]
    public float Alpha { get; set; } = 1f;

    /// <summary>
    /// Defaults to all bits set, so data without a color draws with no tint.
    /// </summary>
    [JsonPropertyName("color")]
    public uint Color { get; set; } = 0xFFFFFFFF;

    /// <summary>
    /// Written only when true, so JSON stays short for the common unflipped case.
    /// </summary>
    [JsonPropertyName("flip_h")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool FlipH { get; set; }

    /// <summary>
    /// The short key "be" must stay as is to read existing data; written only when true.
    /// </summary>
    [JsonPropertyName("be")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool BelowEntities { get; set; }

    /// <summary>
    /// Defaults to -1 when no coverset is referenced.
    /// </summary>
    [JsonPropertyName("coverset")]
    public int CoversetIndex { get; set; } = -1;

    /// <summary>
    /// Left out of JSON when null; omitted on read it stays null.
    /// </summary>
    [JsonPropertyName("native_scene")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NativeScene { get; set; }

    [JsonPropertyName("native_scene_order")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int NativeSceneOrder { get; set; }
}
