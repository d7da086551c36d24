using System.Text;

namespace RenraDex.Core.Maps.Converter;

/// <summary>
/// Reads a legacy ".pul" puzzle: the ground art grid of one tileset.
/// Layout: 8-byte signature, ANI path (256), width and height (uint32), then one ushort tile id
/// per cell, row by row; 0xFFFF is an empty cell.
/// </summary>
public class PuzzleReader
{
    /// <summary>Length of the ANI path field.</summary>
    public const int AniPathLength = 256;
    /// <summary>Tile id of an empty cell.</summary>
    public const ushort EmptyTile = 0xFFFF;

    private ushort[] _grid = Array.Empty<ushort>();
    private string _path = "";

    /// <summary>ANI file that names the puzzle's tiles.</summary>
    public string AniFile { get; private set; } = "";

    /// <summary>Grid width in tiles.</summary>
    public int Width { get; private set; }

    /// <summary>Grid height in tiles.</summary>
    public int Height { get; private set; }

    /// <summary>Reads a .pul file.</summary>
    public void Load(string path)
    {
        _path = path;
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream, Encoding.Latin1);
        var signature = DMapReader.ReadString(reader, 8);
        if (!signature.StartsWith("PUZZLE", StringComparison.Ordinal))
            throw new InvalidDataException("Invalid puzzle file: signature mismatch");
        AniFile = DMapReader.ReadString(reader, AniPathLength);
        Width = checked((int)reader.ReadUInt32());
        Height = checked((int)reader.ReadUInt32());
        _grid = new ushort[checked(Width * Height)];
        for (int i = 0; i < _grid.Length; i++)
            _grid[i] = reader.ReadUInt16();
    }

    /// <summary>Tile id at a cell; empty outside the grid.</summary>
    public ushort GetTileIndex(int x, int y)
        => x >= 0 && y >= 0 && x < Width && y < Height ? _grid[y * Width + x] : EmptyTile;

    /// <summary>Tileset name: the ANI file's name, else the puzzle file's name.</summary>
    public string GetTilesetName()
    {
        var source = string.IsNullOrEmpty(AniFile) ? _path : AniFile;
        return Path.GetFileNameWithoutExtension(source.Replace('\\', '/'));
    }

    /// <summary>
    /// A near-square atlas holding every tile id used (highest id + 1 tiles), at least 1x1.
    /// </summary>
    public (int Columns, int Rows) CalculateTilesetDimensions()
    {
        int count = 0;
        foreach (var tile in _grid)
            if (tile != EmptyTile && tile + 1 > count) count = tile + 1;
        if (count == 0) return (1, 1);
        int columns = (int)Math.Ceiling(Math.Sqrt(count));
        return (columns, (count + columns - 1) / columns);
    }
}
