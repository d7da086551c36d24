using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps;

/// <summary>
/// A single cell in the tile map.
/// </summary>
public struct TileCell
{
    /// <summary>
    /// Tileset group index referencing the atlas partition.
    /// </summary>
    [JsonPropertyName("tileset")]
    public ushort TilesetIndex { get; set; }

    /// <summary>
    /// Tile identifier within the tileset.
    /// </summary>
    [JsonPropertyName("tile")]
    public ushort TileId { get; set; }

    /// <summary>
    /// Tile rotation.
    /// </summary>
    [JsonPropertyName("rotation")]
    public byte Rotation { get; set; }

    /// <summary>
    /// Horizontal tile flip.
    /// </summary>
    [JsonPropertyName("flip_h")]
    public bool FlipHorizontal { get; set; }

    /// <summary>
    /// Vertical tile flip.
    /// </summary>
    [JsonPropertyName("flip_v")]
    public bool FlipVertical { get; set; }

    /// <summary>
    /// Builds an unrotated, unflipped cell. Every field is set here, as a struct constructor should
    /// assign all of them.
    /// </summary>
    public TileCell(ushort tilesetIndex, ushort tileId)
    {
        TilesetIndex = tilesetIndex;
        TileId = tileId;
        Rotation = 0;
        FlipHorizontal = false;
        FlipVertical = false;
    }
}
