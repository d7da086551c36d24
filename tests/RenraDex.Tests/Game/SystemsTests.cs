/*
 * Builds content chunks, loose folders and map files in a per-test temporary folder and checks how
 * the game reads them, then checks the combat death queue. WriteChunk writes a chunk in the layout
 * ChunkReader expects, and the reader and provider tests open it. The map tests save a map and
 * load it or paint it through MapLoader. The death queue tests drive the queue with Update steps
 * and captured impact callbacks.
 */
using System.IO.Compression;
using System.Text;
using RenraDex.Core.Content;
using RenraDex.Core.Maps;
using RenraDex.Game.Combat;
using RenraDex.Game.Content;
using RenraDex.Game.MapEditor;
using RenraDex.Game.MapEditor.Tabs;
using RenraDex.Game.Maps;
using Xunit;

namespace RenraDex.Tests.Game;

/// <summary>Content chunks and providers, map loading by id, and the combat death queue.</summary>
public class SystemsTests : IDisposable
{
    /// <summary>
    /// A new folder for each test, because xUnit builds a new instance per test; Dispose deletes
    /// the folder and everything in it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"rdx_sys_{Guid.NewGuid():N}");

    public SystemsTests() => Directory.CreateDirectory(Path.Combine(_root, "chunks"));

    public void Dispose() => Directory.Delete(_root, true);

    // A Deflate chunk keeping exact paths: header, data from byte 24, index, then the paths.
    private string WriteChunk(string name, params (string Path, string Text)[] files)
    {
        using var data = new MemoryStream();
        var entries = new List<ChunkIndexEntry>();
        foreach (var (path, text) in files)
        {
            var raw = Encoding.UTF8.GetBytes(text);
            using var packed = new MemoryStream();
            // The deflate stream is closed before packed.Length is read so its last compressed
            // bytes are flushed.
            using (var deflate = new DeflateStream(packed, CompressionLevel.Optimal, leaveOpen: true)) deflate.Write(raw);
            // Each entry's offset is 24 plus the bytes already written, so the first entry lands
            // right after the header.
            entries.Add(new ChunkIndexEntry(ChunkHasher.HashPath(path), 24 + data.Length, (uint)packed.Length, (uint)raw.Length));
            data.Write(packed.ToArray());
        }
        string file = Path.Combine(_root, "chunks", name);
        using var w = new BinaryWriter(File.Create(file));
        w.Write(ChunkHeader.ExpectedMagic); w.Write(ChunkHeader.CurrentVersion);
        w.Write((byte)ChunkCompressionType.Deflate); w.Write((byte)(ChunkFlags.HasStringTable | ChunkFlags.PreserveExact)); w.Write((ushort)0);
        // The file count, then the index offset, which is 24 plus all the data, so the index
        // follows the last entry directly.
        w.Write((uint)files.Length); w.Write(24 + data.Length);
        w.Write(data.ToArray());
        foreach (var e in entries) { w.Write(e.PathHash); w.Write(e.DataOffset); w.Write(e.CompressedSize); w.Write(e.UncompressedSize); }
        // The paths go last, each as a ushort byte length followed by UTF-8 bytes, in the same
        // order as the index.
        foreach (var (path, _) in files) { var bytes = Encoding.UTF8.GetBytes(path); w.Write((ushort)bytes.Length); w.Write(bytes); }
        return file;
    }

    [Fact]
    public void ChunkReader_ReadsEntriesFromItsIndex_AndRefusesBadFiles()
    {
        using var reader = new ChunkReader();
        Assert.True(reader.Open(WriteChunk("ui.chunk", ("a.txt", "first entry"), ("sub/b.txt", "second"))));
        Assert.Equal(2, reader.FileCount);
        // Loose lookups fold case and backslashes; exact ones keep the stored path.
        Assert.Equal("second", Encoding.UTF8.GetString(reader.ReadAllBytes("SUB\\b.TXT")));
        Assert.True(reader.ExistsExact("a.txt"));
        Assert.Null(reader.ReadAllBytes("missing.txt"));
        // a.txt holds 11 bytes, so opening it with a bound of 4 throws.
        Assert.Throws<InvalidDataException>(() => reader.OpenReadBounded("a.txt", 4));

        string bad = Path.Combine(_root, "bad.chunk");
        File.WriteAllBytes(bad, new byte[40]);
        // A file of 40 zero bytes is refused and leaves the reader closed.
        Assert.False(reader.Open(bad));
        Assert.False(reader.IsOpen);
    }

    [Fact]
    public void ContentProviders_PreferLooseFiles_ThenChunksByPrefix_AndSkipRetiredFolders()
    {
        WriteChunk("ui.chunk", ("a.txt", "from chunk"), ("b.txt", "only in chunk"));
        Directory.CreateDirectory(Path.Combine(_root, "ui"));
        File.WriteAllText(Path.Combine(_root, "ui", "a.txt"), "loose");
        Directory.CreateDirectory(Path.Combine(_root, "TerrainV2"));
        File.WriteAllText(Path.Combine(_root, "TerrainV2", "t.txt"), "retired");

        var loose = new LooseFileProvider(_root);
        // Loose files resolve under the root by their relative path, while the TerrainV2 file is
        // hidden even though it exists on disk.
        Assert.Equal("loose", loose.ReadAllText("ui/a.txt"));
        Assert.False(loose.Exists("TerrainV2/t.txt"));

        var hybrid = new HybridContentProvider(_root);
        Assert.Equal(1, hybrid.LoadChunksFromDirectory(Path.Combine(_root, "chunks")));
        // ui.chunk serves paths under ui/; a.txt also exists as a loose file and the loose copy
        // wins, while b.txt, found only in the chunk, resolves even when UI is in capitals.
        Assert.Equal("loose", hybrid.ReadAllText("ui/a.txt"));
        Assert.Equal("only in chunk", hybrid.ReadAllText("UI/b.txt"));
        Assert.False(hybrid.Exists("ui/c.txt"));
        Assert.False(hybrid.Exists("TerrainV2/t.txt"));
        // Loading the same chunk again under another prefix is refused.
        Assert.False(hybrid.LoadChunk(Path.Combine(_root, "chunks", "ui.chunk"), "World3D"));
        hybrid.Dispose();
    }

    [Fact]
    public void MapLoader_LoadsARegisteredMapById()
    {
        const int id = 987654;
        string contentRoot = Path.Combine(AppContext.BaseDirectory, "Content");
        string mapFile = Path.Combine(contentRoot, "Maps", $"map{id}.map");
        // The map is saved into the Maps folder of the content root beside the test binaries and
        // deleted in finally.
        Directory.CreateDirectory(Path.GetDirectoryName(mapFile));
        var map = new MapData { Header = new MapHeader { Name = "Yard", MapId = id, Width = 2, Height = 2 } };
        map.Walkable.Initialize(2, 2);
        // true here marks the cell as blocked: IsWalkable(1, 0) is false below while the untouched
        // (0, 0) is walkable.
        map.Walkable.SetCell(1, 0, new WalkableCell(true));
        MapSerializer.Save(map, mapFile);
        try
        {
            GameContentManager.Initialize(contentRoot, loadChunks: false);
            var loader = new MapLoader(null, null);
            // An id with no saved map returns false.
            Assert.False(loader.LoadMapById(id + 1));
            Assert.True(loader.LoadMapById(id));
            Assert.Equal(("Yard", id), (loader.CurrentMap.Header.Name, loader.CurrentMapId));
            Assert.False(loader.CurrentMap.Walkable.IsWalkable(1, 0));
            Assert.True(loader.CurrentMap.Walkable.IsWalkable(0, 0));
            Assert.True(loader.IsMapLoaded);
        }
        finally
        {
            File.Delete(mapFile);
        }
    }

    [Fact]
    public void DeathQueue_WaitsForTheLinkedImpact_OrTimesOut_AndAppliesOnce()
    {
        var queue = new DeferredCombatDeathQueue();
        var victim = new object();
        int linked = 0, unlinked = 0;

        var impact = queue.CaptureImpact(7, victim, 1, deathFollowsResult: true);
        queue.Enqueue(7, victim, 1, () => linked++);
        queue.Enqueue(8, victim, 1, () => unlinked++);
        // A second of Update applies neither death: 7 waits on its captured impact and 8 is still
        // waiting.
        queue.Update(1.0f);
        Assert.Equal((0, 0), (linked, unlinked));

        impact();
        // Calling the impact twice applies the linked death only once.
        impact();
        Assert.Equal(1, linked);

        queue.Update(0.6f);
        // 8 has no impact to wait for and is applied by the time 6.6 seconds have passed in all,
        // after which the queue is empty.
        queue.Update(5f);
        Assert.Equal((1, 1), (linked, unlinked));
        Assert.Equal(0, queue.Count);
    }

    [Fact]
    public void DeathQueue_DeathTakenByACapturedImpact_WaitsForThatImpact()
    {
        var queue = new DeferredCombatDeathQueue();
        var victim = new object();
        int applied = 0;

        queue.Enqueue(7, victim, 1, () => applied++);
        // The impact is captured after the death was queued, with deathFollowsResult false, yet
        // two seconds pass without the death and calling the impact applies it.
        var impact = queue.CaptureImpact(7, victim, 1, deathFollowsResult: false);
        queue.Update(2f);
        Assert.Equal(0, applied);

        impact();
        Assert.Equal(1, applied);
    }

    [Fact]
    public void ContentProviders_ListLooseFilesUnderAFolder_AndByRecursivePattern()
    {
        WriteChunk("ui.chunk", ("a.txt", "from chunk"));
        Directory.CreateDirectory(Path.Combine(_root, "ui", "sub"));
        File.WriteAllText(Path.Combine(_root, "ui", "sub", "c.txt"), "loose only");

        // Loose listings come back with forward slashes, relative to the root, and the ** pattern
        // searches every folder.
        Assert.Equal(new[] { "ui/sub/c.txt" }, new LooseFileProvider(_root).EnumerateFiles("**/c.txt").ToArray());

        var hybrid = new HybridContentProvider(_root);
        hybrid.LoadChunksFromDirectory(Path.Combine(_root, "chunks"));
        // The chunk's a.txt and the loose c.txt are merged; Order sorts them so the assert does
        // not depend on listing order.
        Assert.Equal(new[] { "ui/a.txt", "ui/sub/c.txt" }, hybrid.EnumerateFilesUnder("ui").Order().ToArray());
        hybrid.Dispose();
    }

    [Fact]
    public void WalkablePaint_KeepsTheCellsAltitude()
    {
        var map = new MapData { Header = new MapHeader { Name = "Hill", MapId = 1, Width = 2, Height = 2 } };
        map.Walkable.Initialize(2, 2);
        // Cell (1, 0) starts blocked, with altitude 7.
        map.Walkable.SetCell(1, 0, new WalkableCell(true, altitude: 7));
        var loader = new MapLoader(null, null, initializeCoverLibrary: false);
        loader.LoadMap(map);
        // The Add tool clears the block on that cell and must keep its altitude.
        new WalkableEditorTab(loader, null).OnMapClick(1, 0, ToolType.Add);
        var cell = map.Walkable.GetCell(1, 0);
        Assert.Equal((false, (short)7), (cell.NoAccess, cell.Altitude));
    }
}
