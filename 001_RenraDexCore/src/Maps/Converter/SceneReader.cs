using System.Text;

namespace RenraDex.Core.Maps.Converter;

/// <summary>
/// Reads a layered terrain ".scene" file: parts, each an ANI image with its own movement cells.
/// </summary>
public class SceneReader
{
    /// <summary>Length of an ANI path field.</summary>
    public const int AniPathLength = 256;
    /// <summary>Length of an ANI entry name field.</summary>
    public const int AniNameLength = 64;

    /// <summary>Scene parts in file order.</summary>
    public List<ScenePart> Parts { get; } = new();

    /// <summary>Reads a .scene file.</summary>
    public void Load(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream, Encoding.Latin1);
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            var part = new ScenePart
            {
                AniPath = DMapReader.ReadString(reader, AniPathLength),
                AniName = DMapReader.ReadString(reader, AniNameLength),
                OffsetX = reader.ReadInt32(),
                OffsetY = reader.ReadInt32(),
            };
            reader.ReadInt32(); // frame interval
            part.Width = reader.ReadInt32();
            part.Height = reader.ReadInt32();
            reader.ReadInt32(); // thickness
            part.TileOffsetX = reader.ReadInt32();
            part.TileOffsetY = reader.ReadInt32();
            reader.ReadInt32(); // height offset
            if (part.Width < 0 || part.Height < 0)
                throw new InvalidDataException($"Invalid scene part size {part.Width}x{part.Height}.");
            part.Cells = new DMapCell[part.Width * part.Height];
            for (int c = 0; c < part.Cells.Length; c++)
                part.Cells[c] = new DMapCell((int)reader.ReadUInt32(), (int)reader.ReadUInt32(), (short)reader.ReadInt32());
            Parts.Add(part);
        }
    }
}

/// <summary>One part of a scene: image, pixel offset, anchor offset and cells (row-major).</summary>
public class ScenePart
{
    /// <summary>ANI file path.</summary>
    public string AniPath { get; set; } = "";
    /// <summary>ANI entry name.</summary>
    public string AniName { get; set; } = "";
    /// <summary>Image pixel offset X.</summary>
    public int OffsetX { get; set; }
    /// <summary>Image pixel offset Y.</summary>
    public int OffsetY { get; set; }
    /// <summary>Width in cells.</summary>
    public int Width { get; set; }
    /// <summary>Height in cells.</summary>
    public int Height { get; set; }
    /// <summary>Anchor offset X in cells from the scene position.</summary>
    public int TileOffsetX { get; set; }
    /// <summary>Anchor offset Y in cells from the scene position.</summary>
    public int TileOffsetY { get; set; }
    /// <summary>Movement cells, Width per row.</summary>
    public DMapCell[] Cells { get; set; } = Array.Empty<DMapCell>();
}
