using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps;

/// <summary>
/// A tileset atlas referenced by tile cells and tile overlays; single-page, sparse or paged.
/// </summary>
public class MapTileset
{
    /// <summary>Identifier the loader keys textures by.</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>Display name.</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>Content path of the atlas texture (or of its page manifest, without ".json").</summary>
    [JsonPropertyName("texture_path")]
    public string TexturePath { get; set; } = "";

    /// <summary>Tile width in pixels.</summary>
    [JsonPropertyName("tile_width")]
    public int TileWidth { get; set; }

    /// <summary>Tile height in pixels.</summary>
    [JsonPropertyName("tile_height")]
    public int TileHeight { get; set; }

    /// <summary>Tile columns in the atlas.</summary>
    [JsonPropertyName("columns")]
    public int Columns { get; set; }

    /// <summary>Tile rows in the atlas.</summary>
    [JsonPropertyName("rows")]
    public int Rows { get; set; }

    /// <summary>Number of tiles a dense atlas holds.</summary>
    [JsonIgnore]
    public int TileCount => Columns * Rows;

    /// <summary>True when tile ids are remapped through <see cref="TileMapping"/>.</summary>
    [JsonPropertyName("is_sparse")]
    public bool IsSparse { get; set; }

    /// <summary>Original tile id to packed atlas index, for sparse tilesets.</summary>
    [JsonPropertyName("tile_mapping")]
    public Dictionary<int, int>? TileMapping { get; set; }

    /// <summary>Physical pages of a paged tileset, in page order.</summary>
    [JsonPropertyName("page_infos")]
    public List<TilesetPageInfo>? PageInfos { get; set; }

    /// <summary>Original tile id to page and packed index, for paged tilesets.</summary>
    [JsonPropertyName("tile_page_mapping")]
    public Dictionary<int, TilePageLocation>? TilePageMapping { get; set; }

    /// <summary>
    /// Finds where a tile id is drawn from: the page mapping first, then the sparse mapping, else
    /// the id itself on page 0 when the dense atlas holds it.
    /// </summary>
    public bool TryGetTileLocation(int tileId, out TilePageLocation location)
    {
        if (TilePageMapping != null && TilePageMapping.Count > 0)
            return TilePageMapping.TryGetValue(tileId, out location);

        location = new TilePageLocation();
        if (IsSparse && TileMapping != null)
        {
            if (!TileMapping.TryGetValue(tileId, out int packed)) return false;
            location.PackedIndex = packed;
            return true;
        }

        if (tileId < 0 || tileId >= TileCount) return false;
        location.PackedIndex = tileId;
        return true;
    }
}

/// <summary>
/// One physical page of a paged tileset.
/// </summary>
public class TilesetPageInfo
{
    /// <summary>Content asset name of the page texture.</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>Tile columns on this page.</summary>
    [JsonPropertyName("columns")]
    public int Columns { get; set; }

    /// <summary>Tile rows on this page.</summary>
    [JsonPropertyName("rows")]
    public int Rows { get; set; }
}

/// <summary>
/// Where a tile sits: its page and its index on that page.
/// </summary>
public struct TilePageLocation
{
    /// <summary>Page index.</summary>
    [JsonPropertyName("page")]
    public int Page { get; set; }

    /// <summary>Tile index within the page, row-major.</summary>
    [JsonPropertyName("packed_index")]
    public int PackedIndex { get; set; }
}
