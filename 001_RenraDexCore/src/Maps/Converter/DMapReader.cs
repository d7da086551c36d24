using System.Text;

namespace RenraDex.Core.Maps.Converter;

/// <summary>
/// Reads a legacy binary .dmap: cell grid, portals, map objects and backdrop layers.
/// All numbers are little-endian; strings are fixed-size, zero-padded.
/// </summary>
public class DMapReader
{
    /// <summary>Length of a path field.</summary>
    public const int PathLength = 260;
    /// <summary>Length of an ANI entry name field.</summary>
    public const int AniNameLength = 128;
    /// <summary>Length of an effect name field.</summary>
    public const int EffectNameLength = 64;

    /// <summary>Client content root that scene and ANI paths resolve against, when known.</summary>
    public string? ClientRoot { get; private set; }

    /// <summary>Main puzzle (ground art) file.</summary>
    public string PuzzleFile { get; private set; } = "";

    /// <summary>Map width in cells.</summary>
    public int Width { get; private set; }

    /// <summary>Map height in cells.</summary>
    public int Height { get; private set; }

    /// <summary>Cells indexed [x, y].</summary>
    public DMapCell[,] Tiles { get; private set; } = new DMapCell[0, 0];

    /// <summary>Portal cells.</summary>
    public List<DMapPortal> Portals { get; } = new();

    /// <summary>Cover (ANI image) objects.</summary>
    public List<DMapCover> Covers { get; } = new();

    /// <summary>Effect objects.</summary>
    public List<DMapEffect> Effects { get; } = new();

    /// <summary>Sound objects.</summary>
    public List<DMapSound> Sounds { get; } = new();

    /// <summary>Terrain scene objects.</summary>
    public List<DMapTerrainScene> TerrainScenes { get; } = new();

    /// <summary>Extra puzzle files from the backdrop layers.</summary>
    public List<string> Puzzles { get; } = new();

    /// <summary>Backdrop layers with their scroll rates.</summary>
    public List<DMapSceneLayer> SceneLayers { get; } = new();

    /// <summary>
    /// Reads a .dmap file. A relative path is taken under <paramref name="clientRoot"/> when given;
    /// without one, the root is the nearest folder above the file that holds the first scene file.
    /// </summary>
    public void Load(string path, string? clientRoot = null)
    {
        if (clientRoot != null && !Path.IsPathRooted(path))
            path = Path.Combine(clientRoot, path);
        using (var stream = File.OpenRead(path))
            Read(stream);
        ClientRoot = clientRoot ?? FindClientRoot(path);
    }

    /// <summary>Reads .dmap data from a stream.</summary>
    public void Read(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.Latin1, leaveOpen: true);
        reader.ReadUInt32(); // version
        reader.ReadUInt32(); // data flag
        PuzzleFile = ReadString(reader, PathLength);
        Width = reader.ReadInt32();
        Height = reader.ReadInt32();
        if (Width < 0 || Height < 0)
            throw new InvalidDataException($"Invalid DMap size {Width}x{Height}.");

        Tiles = new DMapCell[Width, Height];
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
                Tiles[x, y] = new DMapCell(reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadInt16());
            reader.ReadUInt32(); // row checksum
        }

        int portals = reader.ReadInt32();
        for (int i = 0; i < portals; i++)
            Portals.Add(new DMapPortal { X = reader.ReadInt32(), Y = reader.ReadInt32(), Id = reader.ReadInt32() });

        int objects = reader.ReadInt32();
        for (int i = 0; i < objects; i++)
        {
            if (!ReadObject(reader)) return;
        }

        // The backdrop layer section is optional.
        if (stream.Position + 4 > stream.Length) return;
        int layers = reader.ReadInt32();
        for (int i = 0; i < layers; i++)
        {
            reader.ReadInt32(); // layer index
            var type = (DMapObjectType)reader.ReadInt32();
            if (type != DMapObjectType.Puzzle)
            {
                LogFile.Write($"[DMapReader] Unsupported layer type {(int)type}; remaining layers skipped");
                return;
            }
            string puzzle = ReadString(reader, PathLength);
            var layer = new DMapSceneLayer { MoveRateX = reader.ReadInt32(), MoveRateY = reader.ReadInt32() };
            layer.Puzzles.Add(puzzle);
            Puzzles.Add(puzzle);
            SceneLayers.Add(layer);
        }
    }

    /// <summary>Reads one map object; false for a type whose size is unknown, which ends the list.</summary>
    private bool ReadObject(BinaryReader reader)
    {
        var type = (DMapObjectType)reader.ReadInt32();
        switch (type)
        {
            case DMapObjectType.Terrain:
                TerrainScenes.Add(new DMapTerrainScene
                {
                    SceneFile = ReadString(reader, PathLength),
                    X = reader.ReadInt32(),
                    Y = reader.ReadInt32(),
                });
                return true;
            case DMapObjectType.Cover:
                Covers.Add(new DMapCover
                {
                    AniPath = ReadString(reader, PathLength),
                    AniName = ReadString(reader, AniNameLength),
                    X = reader.ReadInt32(),
                    Y = reader.ReadInt32(),
                    BaseWidth = reader.ReadInt32(),
                    BaseHeight = reader.ReadInt32(),
                    OffsetX = reader.ReadInt32(),
                    OffsetY = reader.ReadInt32(),
                    AnimationInterval = reader.ReadInt32(),
                });
                return true;
            case DMapObjectType.Effect:
            case DMapObjectType.EffectNew:
                Effects.Add(new DMapEffect
                {
                    EffectName = ReadString(reader, EffectNameLength),
                    X = reader.ReadInt32(),
                    Y = reader.ReadInt32(),
                });
                return true;
            case DMapObjectType.Sound:
                Sounds.Add(new DMapSound
                {
                    SoundFile = ReadString(reader, PathLength),
                    X = reader.ReadInt32(),
                    Y = reader.ReadInt32(),
                    Volume = reader.ReadInt32(),
                    Range = reader.ReadInt32(),
                });
                return true;
            default:
                LogFile.Write($"[DMapReader] Unsupported object type {(int)type}; remaining objects skipped");
                return false;
        }
    }

    private string? FindClientRoot(string path)
    {
        if (TerrainScenes.Count == 0) return null;
        string scene = TerrainScenes[0].SceneFile.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        for (var dir = Path.GetDirectoryName(Path.GetFullPath(path)); dir != null; dir = Path.GetDirectoryName(dir))
        {
            if (File.Exists(Path.Combine(dir, scene))) return dir;
        }
        return null;
    }

    /// <summary>Reads a fixed-size, zero-terminated string field.</summary>
    internal static string ReadString(BinaryReader reader, int length)
    {
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new EndOfStreamException();
        int end = Array.IndexOf(bytes, (byte)0);
        return Encoding.Latin1.GetString(bytes, 0, end < 0 ? length : end);
    }
}

/// <summary>One movement cell of a DMap or scene part.</summary>
public readonly record struct DMapCell(int NoAccess, int Surface, short Height);

/// <summary>A portal cell of a DMap.</summary>
public class DMapPortal
{
    /// <summary>Cell X.</summary>
    public int X { get; set; }
    /// <summary>Cell Y.</summary>
    public int Y { get; set; }
    /// <summary>Portal index.</summary>
    public int Id { get; set; }
}

/// <summary>A cover object: an ANI image placed on the map.</summary>
public class DMapCover
{
    /// <summary>ANI file path.</summary>
    public string AniPath { get; set; } = "";
    /// <summary>ANI entry name.</summary>
    public string AniName { get; set; } = "";
    /// <summary>Cell X.</summary>
    public int X { get; set; }
    /// <summary>Cell Y.</summary>
    public int Y { get; set; }
    /// <summary>Footprint width in cells.</summary>
    public int BaseWidth { get; set; }
    /// <summary>Footprint height in cells.</summary>
    public int BaseHeight { get; set; }
    /// <summary>Pixel offset X.</summary>
    public int OffsetX { get; set; }
    /// <summary>Pixel offset Y.</summary>
    public int OffsetY { get; set; }
    /// <summary>Frame interval in ms; 0 or 1 means static.</summary>
    public int AnimationInterval { get; set; }
}

/// <summary>An effect object at a pixel position.</summary>
public class DMapEffect
{
    /// <summary>Effect name.</summary>
    public string EffectName { get; set; } = "";
    /// <summary>Pixel X.</summary>
    public int X { get; set; }
    /// <summary>Pixel Y.</summary>
    public int Y { get; set; }
}

/// <summary>An ambient sound object at a pixel position.</summary>
public class DMapSound
{
    /// <summary>Sound file path.</summary>
    public string SoundFile { get; set; } = "";
    /// <summary>Pixel X.</summary>
    public int X { get; set; }
    /// <summary>Pixel Y.</summary>
    public int Y { get; set; }
    /// <summary>Volume, 0-100.</summary>
    public int Volume { get; set; }
    /// <summary>Audible range.</summary>
    public int Range { get; set; }
}

/// <summary>A backdrop layer: its puzzles and scroll rates in percent.</summary>
public class DMapSceneLayer
{
    /// <summary>Horizontal scroll rate, percent.</summary>
    public int MoveRateX { get; set; }
    /// <summary>Vertical scroll rate, percent.</summary>
    public int MoveRateY { get; set; }
    /// <summary>Puzzle files drawn in this layer.</summary>
    public List<string> Puzzles { get; } = new();
}
