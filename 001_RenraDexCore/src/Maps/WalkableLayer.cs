using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps;

/// <summary>
/// Row-major grid of movement cells.
/// </summary>
public class WalkableLayer
{
    /// <summary>Width in cells.</summary>
    [JsonPropertyName("width")]
    public int Width { get; set; }

    /// <summary>Height in cells.</summary>
    [JsonPropertyName("height")]
    public int Height { get; set; }

    /// <summary>Cells, index y * Width + x.</summary>
    [JsonPropertyName("cells")]
    public WalkableCell[] Cells { get; set; } = Array.Empty<WalkableCell>();

    /// <summary>Sizes the grid; every cell starts walkable.</summary>
    public void Initialize(int width, int height)
    {
        Width = width;
        Height = height;
        Cells = new WalkableCell[width * height];
    }

    /// <summary>Returns the cell; outside the grid a blocked cell.</summary>
    public WalkableCell GetCell(int x, int y)
        => InBounds(x, y) ? Cells[y * Width + x] : new WalkableCell(noAccess: true);

    /// <summary>Sets the cell; writes outside the grid are ignored.</summary>
    public void SetCell(int x, int y, WalkableCell cell)
    {
        if (InBounds(x, y)) Cells[y * Width + x] = cell;
    }

    /// <summary>True when the cell lies on the map and does not block movement.</summary>
    public bool IsWalkable(int x, int y) => InBounds(x, y) && !Cells[y * Width + x].NoAccess;

    private bool InBounds(int x, int y)
        => x >= 0 && y >= 0 && x < Width && y < Height && y * Width + x < Cells.Length;
}
