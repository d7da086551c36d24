using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps;

/// <summary>
/// Row-major grid of tile cells.
/// </summary>
public class TileLayer
{
    /// <summary>Width in cells.</summary>
    [JsonPropertyName("width")]
    public int Width { get; set; }

    /// <summary>Height in cells.</summary>
    [JsonPropertyName("height")]
    public int Height { get; set; }

    /// <summary>Cells, index y * Width + x.</summary>
    [JsonPropertyName("cells")]
    public TileCell[] Cells { get; set; } = Array.Empty<TileCell>();

    /// <summary>Sizes the grid and clears every cell.</summary>
    public void Initialize(int width, int height)
    {
        Width = width;
        Height = height;
        Cells = new TileCell[width * height];
    }

    /// <summary>Returns the cell, or an empty cell outside the grid.</summary>
    public TileCell GetCell(int x, int y)
        => InBounds(x, y) ? Cells[y * Width + x] : default;

    /// <summary>Sets the cell; writes outside the grid are ignored.</summary>
    public void SetCell(int x, int y, TileCell cell)
    {
        if (InBounds(x, y)) Cells[y * Width + x] = cell;
    }

    private bool InBounds(int x, int y)
        => x >= 0 && y >= 0 && x < Width && y < Height && y * Width + x < Cells.Length;
}
