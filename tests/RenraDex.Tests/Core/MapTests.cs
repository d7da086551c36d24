/*
 * Exercises map persistence, DMap conversion and pathfinding. A MapData built in memory is saved
 * with each compression type and loaded back. Hand-written binary DMap and puzzle files, laid out
 * with the Fixed and Ints helpers, are fed through DMapReader and DMapConverter, and the converted
 * MapData is checked. A Pathfinder is run against a WalkableLayer with a wall in it. Every
 * temporary file gets a unique name and is deleted in a finally block, even when an assertion
 * fails.
 */
using System.Text;
using System.Text.Json;
using RenraDex.Core.Maps;
using RenraDex.Core.Maps.Converter;
using RenraDex.Core.Movement;
using Xunit;

namespace RenraDex.Tests.Core;

public class MapTests
{
    /// <summary>
    /// A GUID in "N" format is 32 hex digits with no hyphens, so parallel tests never share a path.
    /// Only the name is built here; the caller creates the file.
    /// </summary>
    private static string TempFile(string ext) => Path.Combine(Path.GetTempPath(), $"rdx_{Guid.NewGuid():N}{ext}");

    /// <summary>
    /// Writes exactly length bytes: the ASCII text, then zero padding, which is the fixed-width
    /// string form the readers expect. A string longer than length makes CopyTo throw
    /// ArgumentException.
    /// </summary>
    private static void Fixed(BinaryWriter w, string s, int length)
    {
        var bytes = new byte[length];
        Encoding.ASCII.GetBytes(s).CopyTo(bytes, 0);
        w.Write(bytes);
    }

    /// <summary>
    /// BinaryWriter writes each int as four little-endian bytes, so a call writes 4 × values.Length
    /// bytes in argument order.
    /// </summary>
    private static void Ints(BinaryWriter w, params int[] values)
    {
        foreach (var v in values) w.Write(v);
    }

    /// <summary>
    /// Load is given only the path, so for all three compression types it must recover the
    /// compression from the file itself.
    /// </summary>
    [Theory]
    [InlineData(MapSerializer.CompressionType.GZip)]
    [InlineData(MapSerializer.CompressionType.Mheta)]
    [InlineData(MapSerializer.CompressionType.Deflate)]
    public void MapSerializerSaveLoadRoundTrips(MapSerializer.CompressionType compression)
    {
        // Each layer gets one distinctive value so the targeted asserts after the JSON comparison
        // can point at a failing field. Tile id 9 at (1,1) matches the tileset mapping of id 9 to
        // page 1, packed index 3.
        var map = new MapData { Header = new MapHeader { Name = "Arena", MapId = 7, Width = 2, Height = 2 } };
        map.Tilesets.Add(new MapTileset { Id = "t", TileWidth = 64, TileHeight = 32, Columns = 2, Rows = 2,
            TilePageMapping = new() { [9] = new TilePageLocation { Page = 1, PackedIndex = 3 } } });
        map.Tiles.Initialize(2, 2);
        map.Tiles.SetCell(1, 1, new TileCell(0, 9));
        map.Walkable.Initialize(2, 2);
        // The first argument true marks the cell blocked: after loading, IsWalkable(0, 1) is
        // expected to be false.
        map.Walkable.SetCell(0, 1, new WalkableCell(true, 2, -5));
        map.Overlays.Coversets.Add(new CoversetDefinition { Id = "Stone", Covers = { new CoverInfo { Name = "rock", HotspotX = 4 } } });
        map.Overlays.Items.Add(new Overlay { X = 1, CoversetIndex = 0, CoverName = "rock" });
        map.Teleports.Teleports.Add(new Teleport { Id = 3, X = 1, TargetMapId = 1002, ConfirmMessage = "Go?" });
        var path = TempFile(".map");
        try
        {
            MapSerializer.Save(map, path, compression);
            var loaded = MapSerializer.Load(path);

            // Serializing both graphs to JSON compares every public property in one assert,
            // including nested lists and dictionaries.
            Assert.Equal(JsonSerializer.Serialize(map), JsonSerializer.Serialize(loaded));
            Assert.Equal(9, loaded.Tiles.GetCell(1, 1).TileId);
            Assert.False(loaded.Walkable.IsWalkable(0, 1));
            Assert.True(loaded.Tilesets[0].TryGetTileLocation(9, out var location));
            Assert.Equal((1, 3), (location.Page, location.PackedIndex));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void MapSerializerRejectsForeignAndTruncatedFiles()
    {
        // Seventeen ASCII bytes that Save never produced must fail with InvalidDataException
        // rather than another exception type.
        Assert.Throws<InvalidDataException>(() => MapSerializer.Load(new MemoryStream(Encoding.ASCII.GetBytes("MCTI0000000000000"))));
        var ms = new MemoryStream();
        MapSerializer.Save(new MapData(), ms, MapSerializer.CompressionType.GZip);
        // [..^3] drops the last three bytes of a valid GZip save. Load must report the truncated
        // stream as InvalidDataException too.
        var cut = ms.ToArray()[..^3];
        Assert.Throws<InvalidDataException>(() => MapSerializer.Load(new MemoryStream(cut)));
    }

    /// <summary>3x2 DMap: blocked cell (1,0), one portal, a cover, an effect, a sound, one backdrop layer.</summary>
    private static string WriteDMap()
    {
        // The write order below is the byte layout DMapReader.Load reads: two ints, the puzzle
        // path, width and height, the cell rows, portals, objects, then backdrop layers.
        var path = TempFile(".dmap");
        using var w = new BinaryWriter(File.Create(path));
        Ints(w, 1, 0);
        Fixed(w, @"map\puzzle\arena.pul", DMapReader.PathLength);
        // Width 3 and height 2 become the header's Width and Height after conversion.
        Ints(w, 3, 2);
        for (int y = 0; y < 2; y++)
        {
            for (int x = 0; x < 3; x++)
            {
                // Only cell (1,0) gets 1 in its first ushort, and it converts to the one blocked
                // cell. The short written after it is x × 10, so cell (2,1) reads back with
                // altitude 20.
                w.Write((ushort)(x == 1 && y == 0 ? 1 : 0));
                w.Write((ushort)4);
                w.Write((short)(x * 10));
            }
            // A four-byte value closes each row after its three cells.
            w.Write(0u);
        }
        // One portal follows. The converter yields a teleport with Id 5 at (2,1) from these
        // values.
        Ints(w, 1, 2, 1, 5);
        // Three objects follow, each led by its DMapObjectType. For the cover, the file name Stone
        // becomes the coverset Id, rock01 becomes the cover name, and the ints give X 2, Y 1 and
        // OffsetX -8.
        Ints(w, 3, (int)DMapObjectType.Cover);
        Fixed(w, @"ani\Stone.ani", DMapReader.PathLength);
        Fixed(w, "rock01", DMapReader.AniNameLength);
        Ints(w, 2, 1, 1, 2, -8, 16, 0);
        Ints(w, (int)DMapObjectType.Effect);
        Fixed(w, "fire", DMapReader.EffectNameLength);
        Ints(w, 130, 40);
        // The sound region converts to SoundId "wind" at tile (1,1).
        Ints(w, (int)DMapObjectType.Sound);
        Fixed(w, @"sound\wind.wav", DMapReader.PathLength);
        Ints(w, 64, 32, 50, 200);
        // One backdrop layer of type Puzzle. Its first int after the path, 50, comes back as
        // ParallaxX 0.5f.
        Ints(w, 1, 0, (int)DMapObjectType.Puzzle);
        Fixed(w, @"map\puzzle\sky.pul", DMapReader.PathLength);
        Ints(w, 50, 25);
        return path;
    }

    [Fact]
    public void DMapReaderFeedsConverter()
    {
        var path = WriteDMap();
        try
        {
            var dmap = new DMapReader();
            dmap.Load(path);
            // No puzzle file is read here. The tileset's texture path is derived from the puzzle
            // path string alone.
            var map = DMapConverter.Convert(dmap, 9, "Arena");

            Assert.Equal((3, 2), (map.Header.Width, map.Header.Height));
            Assert.False(map.Walkable.IsWalkable(1, 0));
            Assert.True(map.Walkable.IsWalkable(2, 1));
            Assert.Equal((short)20, map.Walkable.GetCell(2, 1).Altitude);
            // The backslash path map\puzzle\arena.pul is rewritten to the forward-slash form
            // "maps/puzzles/arena", without its extension.
            Assert.Equal("maps/puzzles/arena", map.Tilesets[0].TexturePath);
            var overlay = Assert.Single(map.Overlays.Items);
            Assert.Equal(("rock01", 2, 1, -8), (overlay.CoverName, overlay.X, overlay.Y, overlay.OffsetX));
            // CoversetIndex indexes Overlays.Coversets, so the overlay and its coverset must be
            // created together.
            Assert.Equal("Stone", map.Overlays.Coversets[overlay.CoversetIndex].Id);
            Assert.Equal("fire", Assert.Single(map.AnimatedOverlays.Items).AnimationId);
            Assert.Equal(("wind", 1, 1), (map.Sounds.Regions[0].SoundId, map.Sounds.Regions[0].X, map.Sounds.Regions[0].Y));
            Assert.Equal((5, 2, 1), (map.Teleports.Teleports[0].Id, map.Teleports.Teleports[0].X, map.Teleports.Teleports[0].Y));
            Assert.Equal(("maps/puzzles/sky", 0.5f), (map.Background.TexturePath, map.Background.ParallaxX));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void PuzzleReplacesTilesWithItsGrid()
    {
        var dmapPath = WriteDMap();
        var pulPath = TempFile(".pul");
        try
        {
            using (var w = new BinaryWriter(File.Create(pulPath)))
            {
                // Puzzle layout: an 8-byte ASCII tag, the fixed-width ani path, grid width and
                // height as uints, then one ushort tile per cell in row order. A 2×2 grid of 0, 1,
                // 4 and EmptyTile puts tile 4 at (0,1) and the empty tile at (1,1).
                Fixed(w, "PUZZLE2", 8);
                Fixed(w, @"ani\Arena.ani", PuzzleReader.AniPathLength);
                w.Write(2u); w.Write(2u);
                foreach (ushort t in new ushort[] { 0, 1, 4, PuzzleReader.EmptyTile }) w.Write(t);
            }

            // ConvertWithPuzzle reads both files. The single tileset takes its Id from the ani
            // file name "Arena" in place of anything derived from the DMap.
            var map = DMapConverter.ConvertWithPuzzle(dmapPath, pulPath, 9, "Arena");

            var tileset = Assert.Single(map.Tilesets);
            Assert.Equal(("Arena", 3, 2), (tileset.Id, tileset.Columns, tileset.Rows));
            Assert.Equal(4, map.Tiles.GetCell(0, 1).TileId);
            Assert.True(tileset.TryGetTileLocation(4, out var location));
            Assert.Equal(4, location.PackedIndex);
            // The EmptyTile cell converts to a tile id that has no location in the tileset.
            Assert.False(tileset.TryGetTileLocation(map.Tiles.GetCell(1, 1).TileId, out _));
        }
        finally { File.Delete(dmapPath); File.Delete(pulPath); }
    }

    [Fact]
    public void PathfinderRoutesAroundBlockedCellsOfTheWalkableLayer()
    {
        var layer = new WalkableLayer();
        layer.Initialize(5, 5);
        // The wall at x = 2 covers rows 0 to 3, so (2,4) is the only gap. A route from (0,0) to
        // (4,0) must detour down through row 4.
        for (int y = 0; y < 4; y++) layer.SetCell(2, y, new WalkableCell(true));
        var pathfinder = new Pathfinder(layer);

        var path = pathfinder.FindPath(0, 0, 4, 0);

        Assert.NotEmpty(path);
        Assert.Equal((4, 0), (path[^1].X, path[^1].Y));
        Assert.All(path, node => Assert.True(layer.IsWalkable(node.X, node.Y)));
        // Coordinates outside the layer return false rather than throwing.
        Assert.False(pathfinder.IsWalkable(-1, 0));
        // Closing (2,4) seals the wall. With no route at all, FindPath on a fresh Pathfinder
        // returns an empty path instead of throwing.
        layer.SetCell(2, 4, new WalkableCell(true));
        Assert.Empty(new Pathfinder(layer).FindPath(0, 0, 4, 0));
    }
}
