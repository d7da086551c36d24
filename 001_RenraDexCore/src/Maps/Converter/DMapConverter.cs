/*
 * Turns a legacy .dmap map, read through DMapReader, into a MapData object, and can also replace
 * its tiles with a .puzzle grid. The path-based overloads load the readers and hand them to the
 * in-memory Convert. That method fills the header and tilesets, then builds each layer from the
 * reader in turn. ApplyTerrainScenes runs after the walkable and overlay layers exist because it
 * edits both: it adds scene-part overlays and stacks scene heights onto the movement cells. Portal
 * targets come from a portals.ini file looked up on disk. The ConvertToFile and ConvertToJson
 * wrappers save the result through MapSerializer.
 */
using RenraDex.Core.Maps;

namespace RenraDex.Core.Maps.Converter;

/// <summary>
/// Converts DMapReader data to Map Engine 2.0 MapData format.
/// </summary>
public class DMapConverter
{
    /// <summary>
    /// Convert a DMapReader instance to MapData.
    /// </summary>
    /// <param name="dmapPath">Path to the .dmap file.</param>
    /// <param name="mapId">Map ID identifier.</param>
    /// <param name="mapName">Map name.</param>
    /// <param name="clientRoot">Optional client content root used when loading the .dmap file.</param>
    public static MapData Convert(string dmapPath, int mapId, string mapName, string? clientRoot = null)
    {
        var dmap = new DMapReader();
        // The optional client root is passed to the reader, and the reader may keep it as
        // dmap.ClientRoot. ApplyTerrainScenes later falls back to that value when it resolves
        // scene files.
        dmap.Load(dmapPath, clientRoot);
        return Convert(dmap, mapId, mapName);
    }

    /// <summary>
    /// Convert a .dmap file directly plus a separate .puzzle file.
    /// The .puzzle file supplies the tileset name, the tileset dimensions
    /// and the tile grid that replace the converted map's tiles.
    /// </summary>
    public static MapData ConvertWithPuzzle(string dmapPath, string puzzlePath, int mapId, string mapName, string? clientRoot = null)
    {
        var dmap = new DMapReader();
        dmap.Load(dmapPath, clientRoot);

        var puz = new PuzzleReader();
        puz.Load(puzzlePath);

        // Loading is done here so that the in-memory overload can be reused by callers that
        // already hold both readers.
        return ConvertWithPuzzle(dmap, puz, mapId, mapName);
    }

    /// <summary>
    /// Convert from an in-memory .dmap (already loaded) + .puzzle in one call.
    /// </summary>
    public static MapData ConvertWithPuzzle(DMapReader dmap, PuzzleReader puzzle, int mapId, string mapName)
    {
        // The full dmap conversion runs first. This overload then throws away its tilesets and
        // tile grid and rebuilds both from the puzzle, while the header, walkable data and other
        // layers stay as Convert made them.
        var map = Convert(dmap, mapId, mapName);
        string tilesetName = puzzle.GetTilesetName();
        // The column and row counts come from the puzzle reader and describe the atlas laid out in
        // 256 by 256 tiles.
        var (colCount, rowCount) = puzzle.CalculateTilesetDimensions();

        // Replace any puzzle tileset entries with the canonical tileset
        map.Tilesets.Clear();
        // Exactly one tileset remains afterwards, and its id, name and texture reference all use
        // the puzzle's tileset name.
        map.Tilesets.Add(new MapTileset
        {
            Id = tilesetName,
            Name = tilesetName,
            TexturePath = $"Tilesets/{tilesetName}",
            TileWidth = 256,
            TileHeight = 256,
            Columns = colCount,
            Rows = rowCount,
        });

        // Render every (x,y) with the puzzle tile id
        map.Tiles = new TileLayer();
        // The grid takes the puzzle's own size, which can differ from the dmap Width and Height
        // kept in the header and walkable layer.
        map.Tiles.Initialize(puzzle.Width, puzzle.Height);
        for (int y = 0; y < puzzle.Height; y++)
        {
            for (int x = 0; x < puzzle.Width; x++)
            {
                // Each cell takes the tile index the puzzle stores at the same x and y.
                ushort tile = puzzle.GetTileIndex(x, y);
                map.Tiles.SetCell(x, y, new TileCell(0, tile));
            }
        }
        return map;
    }

    /// <summary>
    /// Convert from already-loaded DMapReader.
    /// </summary>
    public static MapData Convert(DMapReader dmap, int mapId, string mapName)
    {
        // The steps below run in order. ApplyTerrainScenes needs Walkable and Overlays to be
        // assigned first, because it checks the walkable size against the dmap and merges scene
        // parts into the overlay list.
        var map = new MapData();

        // 1. Convert Header
        map.Header = new MapHeader
        {
            MapId = mapId,
            Name = mapName,
            Width = dmap.Width,
            Height = dmap.Height,
            EnterEffect = null,
            EnterSound = null,
            MusicList = new List<string>(),
            TypeFlags = MapTypeFlags.Normal,
            RebornMap = mapId,
            RebornX = 0,
            RebornY = 0,
            MapColor = 0xFFFFFFFF
        };

        // 2. Convert Tilesets (from puzzle list)
        if (!string.IsNullOrEmpty(dmap.PuzzleFile))
        {
            // The main puzzle gets the id "puzzle_main". Extra puzzles are numbered by the tileset
            // count at the moment they are added. With PuzzleFile set and Puzzles ["a", "", "b"],
            // the ids are puzzle_main, puzzle_1 and puzzle_2. Without PuzzleFile, the first extra
            // puzzle gets puzzle_0.
            map.Tilesets.Add(new MapTileset
            {
                Id = "puzzle_main",
                TexturePath = ConvertPuzzlePath(dmap.PuzzleFile),
                TileWidth = 64,
                TileHeight = 32,
                Columns = 4,
                Rows = 8
            });
        }

        // Add additional puzzle tilesets
        foreach (var puz in dmap.Puzzles)
        {
            // Empty entries are skipped and do not use up a number.
            if (!string.IsNullOrEmpty(puz))
            {
                map.Tilesets.Add(new MapTileset
                {
                    Id = $"puzzle_{map.Tilesets.Count}",
                    TexturePath = ConvertPuzzlePath(puz),
                    TileWidth = 64,
                    TileHeight = 32,
                    Columns = 4,
                    Rows = 8
                });
            }
        }

        // 3. Convert Walkable layer (movement data from tiles)
        map.Walkable = ConvertWalkableLayer(dmap);

        // 4. Convert Overlay layer (covers from addmap.ini)
        map.Overlays = ConvertOverlayLayer(dmap);

        // 4a. Apply native terrain '.scene' covers, which include their own ANI
        // surface heights and are part of the legacy map's movement data.
        ApplyTerrainScenes(map, dmap);

        // 5. Convert AnimatedOverlay layer (effects/covers with intervals)
        map.AnimatedOverlays = ConvertAnimatedOverlayLayer(dmap);

        // 6. Convert Sound layer
        map.Sounds = ConvertSoundLayer(dmap);

        // 7. Convert Teleport layer
        map.Teleports = ConvertTeleportLayer(dmap, mapId);

        // 8. Convert Background layer (scenes from backdrop.ini)
        map.Background = ConvertBackgroundLayer(dmap);

        // 9. Empty tile layer sized to the map.
        map.Tiles = new TileLayer
        {
            Width = dmap.Width,
            Height = dmap.Height,
            Cells = new TileCell[dmap.Width * dmap.Height]
        };

        // The Cells array holds default TileCell values, one per dmap cell. For a 100 by 80 map
        // that is 8000 entries.
        return map;
    }

    /// <summary>
    /// Copies each dmap tile into a movement cell at the same x and y. Any nonzero NoAccess value
    /// counts as blocked, Surface becomes FloorType and Height becomes Altitude unchanged.
    /// </summary>
    private static WalkableLayer ConvertWalkableLayer(DMapReader dmap)
    {
        var walkable = new WalkableLayer();
        walkable.Initialize(dmap.Width, dmap.Height);

        for (int y = 0; y < dmap.Height; y++)
        {
            for (int x = 0; x < dmap.Width; x++)
            {
                var tile = dmap.Tiles[x, y];
                walkable.SetCell(x, y, new WalkableCell
                {
                    NoAccess = tile.NoAccess != 0,
                    FloorType = (short)tile.Surface,
                    Altitude = tile.Height
                });
            }
        }

        return walkable;
    }

    /// <summary>
    /// Builds the static overlay list from covers whose AnimationInterval is 1 or less; covers with
    /// a larger interval are left to ConvertAnimatedOverlayLayer. The first pass groups static
    /// covers that have an ANI path by coverset id, the second creates one coverset per group, and
    /// the third creates one overlay item per static cover.
    /// </summary>
    private static OverlayLayer ConvertOverlayLayer(DMapReader dmap)
    {
        var layer = new OverlayLayer();

        // Group static covers by coverset
        var coversetCovers = new Dictionary<string, List<DMapCover>>();
        foreach (var cover in dmap.Covers)
        {
            // Covers with an empty AniPath are not grouped. They still get an item in the third
            // pass.
            if (cover.AnimationInterval <= 1 && !string.IsNullOrEmpty(cover.AniPath))
            {
                var coversetId = GetCoversetId(cover.AniPath);
                if (!coversetCovers.ContainsKey(coversetId))
                {
                    coversetCovers[coversetId] = new List<DMapCover>();
                }
                coversetCovers[coversetId].Add(cover);
            }
        }

        // One coverset definition per group
        var coversetIndices = new Dictionary<string, int>();
        foreach (var (coversetId, _) in coversetCovers)
        {
            // The index recorded here is the position in layer.Coversets, which the items below
            // store as CoversetIndex.
            coversetIndices[coversetId] = layer.Coversets.Count;
            // The atlas size is left at zero and the cover list is empty; only the id and texture
            // reference are filled in here.
            layer.Coversets.Add(new CoversetDefinition
            {
                Id = coversetId,
                TexturePath = "Coversets/" + coversetId,
                AtlasWidth = 0,
                AtlasHeight = 0,
                Covers = new List<CoverInfo>()
            });
        }

        // Build item list; covers without a coverset fall back to their own texture
        foreach (var cover in dmap.Covers)
        {
            if (cover.AnimationInterval <= 1)
            {
                // Static cover - add to overlay layer
                bool hasCoverset = coversetIndices.TryGetValue(GetCoversetId(cover.AniPath), out int coversetIndex);
                // Position and sort order are the truncated cover cell. The source size is in
                // cells scaled by 64 by 32, so BaseWidth 2 and BaseHeight 3 give 128 by 96.
                layer.Items.Add(new Overlay
                {
                    X = (int)cover.X,
                    Y = (int)cover.Y,
                    CoversetIndex = hasCoverset ? coversetIndex : -1,
                    CoverName = cover.AniName,
                    TilesetIndex = 0,
                    TileId = -1,
                    TexturePath = hasCoverset ? null : ConvertAniPath(cover.AniPath, cover.AniName),
                    SourceX = 0,
                    SourceY = 0,
                    SourceWidth = (int)cover.BaseWidth * 64,
                    SourceHeight = (int)cover.BaseHeight * 32,
                    OffsetX = cover.OffsetX,
                    OffsetY = cover.OffsetY,
                    SortOrder = (int)cover.Y,
                    Alpha = 1.0f,
                    Color = 0xFFFFFFFF,
                    BlocksMovement = false
                });
            }
        }

        return layer;
    }

    /// <summary>
    /// Reduces an ANI path to its bare file name without a case-insensitive ".ani" ending. For
    /// example, "ani\Cover01.ANI" becomes "ani/Cover01" and then "Cover01". Null or empty input
    /// gives "unknown".
    /// </summary>
    public static string GetCoversetId(string? aniPath)
    {
        if (string.IsNullOrEmpty(aniPath)) return "unknown";
        var normalized = aniPath.Replace('\\', '/');
        if (normalized.EndsWith(".ani", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[..^4];
        return Path.GetFileName(normalized);
    }

    /// <summary>
    /// Gathers covers with an AnimationInterval above 1, plus every map effect, as single-frame
    /// looping overlays.
    /// </summary>
    private static AnimatedOverlayLayer ConvertAnimatedOverlayLayer(DMapReader dmap)
    {
        var layer = new AnimatedOverlayLayer();

        // Convert dynamic covers (using aniInterval)
        foreach (var cover in dmap.Covers)
        {
            // The frame rate is 1000 divided by the interval, so an interval of 250 gives 4 frames
            // per second. The guard above 1 also keeps the divisor from being zero.
            if (cover.AnimationInterval > 1)
            {
                // Animated overlay with a single frame
                layer.Items.Add(new AnimatedOverlay
                {
                    X = (int)cover.X,
                    Y = (int)cover.Y,
                    AnimationId = cover.AniName,
                    TexturePath = ConvertAniPath(cover.AniPath, cover.AniName),
                    FrameWidth = (int)cover.BaseWidth * 64,
                    FrameHeight = (int)cover.BaseHeight * 32,
                    FrameCount = 1,
                    FrameRate = 1000f / cover.AnimationInterval,
                    Loop = true,
                    OffsetX = cover.OffsetX,
                    OffsetY = cover.OffsetY,
                    SortOrder = (int)cover.Y,
                    Alpha = 1.0f,
                    Color = 0xFFFFFFFF,
                    StartFrame = 0,
                    Speed = 1.0f
                });
            }
        }

        // Convert effects
        foreach (var effect in dmap.Effects)
        {
            // Effect positions are split into a cell and a remainder using 64 by 32 cells. An
            // effect at 200, 75 lands in cell 3, 2 with an offset of 8, 11.
            layer.Items.Add(new AnimatedOverlay
            {
                X = (int)(effect.X / 64),
                Y = (int)(effect.Y / 32),
                AnimationId = effect.EffectName,
                TexturePath = $"effects/{effect.EffectName}",
                FrameWidth = 64,
                FrameHeight = 64,
                FrameCount = 1,
                FrameRate = 10f,
                Loop = true,
                OffsetX = (int)(effect.X % 64),
                OffsetY = (int)(effect.Y % 32),
                SortOrder = (int)(effect.Y / 32),
                Alpha = 1.0f,
                Color = 0xFFFFFFFF,
                StartFrame = 0,
                Speed = 1.0f
            });
        }

        return layer;
    }

    /// <summary>
    /// Makes one ambient looping region per dmap sound. The position is split into 64 by 32 cells
    /// and the inner radius is half the range, so a range of 10 gives 5. The volume is divided by
    /// 100, so 80 becomes 0.8.
    /// </summary>
    private static SoundLayer ConvertSoundLayer(DMapReader dmap)
    {
        var layer = new SoundLayer();

        foreach (var sound in dmap.Sounds)
        {
            layer.Regions.Add(new SoundRegion
            {
                X = (int)(sound.X / 64),
                Y = (int)(sound.Y / 32),
                Radius = (int)sound.Range,
                InnerRadius = (int)(sound.Range / 2),
                SoundId = ConvertSoundPath(sound.SoundFile),
                Loop = true,
                Volume = sound.Volume / 100f,
                Pitch = 0f,
                Delay = 0f,
                DelayVariation = 0f,
                Interval = 0f,
                IntervalVariation = 0f,
                Category = SoundCategory.Ambient,
                Priority = 0
            });
        }

        return layer;
    }

    /// <summary>
    /// Two cases apply. If the dmap lists portals, each one keeps its own id and position and looks
    /// up its target in portals.ini. If the dmap has no portals, the ini entries for this map id
    /// become the teleports.
    /// </summary>
    private static TeleportLayer ConvertTeleportLayer(DMapReader dmap, int mapId)
    {
        var layer = new TeleportLayer();

        // 1. Load portal destinations from portals.ini
        var portalDestinations = LoadPortalDestinations(mapId);

        // 2. Convert dmap portals based on portals.ini destinations, or use portals.ini directly
        if (dmap.Portals.Count > 0)
        {
            // dmap has defined portals - use portals.ini for destinations
            foreach (var portal in dmap.Portals)
            {
                // A portal missing from portals.ini keeps map 0 at 0, 0 as its target and is still
                // added with Enabled set to true.
                int destMapId = 0, destX = 0, destY = 0;
                
                // Check if portals.ini has this portal
                if (portalDestinations.TryGetValue((mapId, (int)portal.X, (int)portal.Y), out var dest))
                {
                    destMapId = dest.destMapId;
                    destX = dest.destX;
                    destY = dest.destY;
                }

                layer.Teleports.Add(new Teleport
                {
                    Id = (int)portal.Id,
                    X = (int)portal.X,
                    Y = (int)portal.Y,
                    Width = 1,
                    Height = 1,
                    TargetMapId = destMapId,
                    TargetX = destX,
                    TargetY = destY,
                    Enabled = true
                });
            }
        }
        else if (portalDestinations.Count > 0)
        {
            // No dmap portals, but portals.ini has some - use them directly
            int id = 0;
            // Only entries whose source map is this map id are used, and their ids are numbered
            // from 0 in the order the dictionary enumerates them.
            foreach (var kvp in portalDestinations)
            {
                var src = kvp.Key;
                var dest = kvp.Value;
                if (src.mapId != mapId) continue;

                layer.Teleports.Add(new Teleport
                {
                    Id = id++,
                    X = src.x,
                    Y = src.y,
                    Width = 1,
                    Height = 1,
                    TargetMapId = dest.destMapId,
                    TargetX = dest.destX,
                    TargetY = dest.destY,
                    Enabled = true
                });
            }
        }

        return layer;
    }

    /// <summary>
    /// Reads portals.ini line by line. Each PortalExit line is paired with the PortalEnter line
    /// just before it. The result maps (source map, x, y) to (target map, x, y). A missing file
    /// gives an empty dictionary.
    /// </summary>
    private static Dictionary<(int mapId, int x, int y), (int destMapId, int destX, int destY)> LoadPortalDestinations(int mapId)
    {
        var portals = new Dictionary<(int, int, int), (int, int, int)>();

        string? portalsIni = FindPortalsIni();
        if (portalsIni == null)
            return portals; // File not found

        try
        {
            var lines = File.ReadAllLines(portalsIni);
            int count = 0;
            string? currentEnter = null;

            foreach (var line in lines)
            {
                // Lines are trimmed first, so the prefix checks below also accept indented keys.
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;

                // Section header: [MapId]
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    int.TryParse(trimmed.AsSpan(1, trimmed.Length - 2), out int _);
                    count = 0;
                    // A new section clears any PortalEnter line that was waiting for its exit, so
                    // pairs never cross section boundaries.
                    currentEnter = null;
                    continue;
                }

                // Count=N
                if (trimmed.StartsWith("Count="))
                {
                    int.TryParse(trimmed.AsSpan(6), out count);
                    continue;
                }

                // PortalEnter{N}={src_map} {x} {y}
                if (trimmed.StartsWith("PortalEnter"))
                {
                    // A second PortalEnter line before any exit replaces the first one, so only
                    // the latest one is paired.
                    currentEnter = trimmed;
                    continue;
                }

                // PortalExit{N}={dest_map} {x} {y}
                if (trimmed.StartsWith("PortalExit") && currentEnter != null)
                {
                    var enterParts = currentEnter.Split('=', 2);
                    var exitParts = trimmed.Split('=', 2);
                    
                    if (enterParts.Length == 2 && exitParts.Length == 2)
                    {
                        // Fields are split on single spaces, and the first three are read as map,
                        // x and y. For example, "PortalEnter0=1002 120 85" followed by
                        // "PortalExit0=1000 300 200" maps (1002, 120, 85) to (1000, 300, 200).
                        var enterCoords = enterParts[1].Split(' ');
                        var exitCoords = exitParts[1].Split(' ');

                        if (enterCoords.Length >= 3 && exitCoords.Length >= 3)
                        {
                            // A field that is not a number makes int.Parse throw. The catch below
                            // logs it, and the pairs already read stay in the returned dictionary.
                            int srcMap = int.Parse(enterCoords[0]);
                            int srcX = int.Parse(enterCoords[1]);
                            int srcY = int.Parse(enterCoords[2]);
                            int destMap = int.Parse(exitCoords[0]);
                            int destX = int.Parse(exitCoords[1]);
                            int destY = int.Parse(exitCoords[2]);

                            // A repeated source key overwrites the earlier target, so the last
                            // pair in the file wins.
                            portals[(srcMap, srcX, srcY)] = (destMap, destX, destY);
                        }
                    }
                    // The pending enter line is cleared even when the pair could not be parsed, so
                    // it is never reused.
                    currentEnter = null;
                    continue;
                }
            }
        }
        catch (Exception ex)
        {
            LogFile.Write($"[DMapConverter] Failed to load portals.ini: {ex.Message}");
        }

        return portals;
    }

    /// <summary>
    /// Tries a fixed list of candidate locations, relative to the application base directory and
    /// the current working directory. It returns the full path of the first one that exists, or
    /// null after logging that none were found.
    /// </summary>
    private static string? FindPortalsIni()
    {
        // Check multiple possible locations
        string[] possiblePaths = {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "portals.ini"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "COServer", "ServerFileDatabase", "portals.ini"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portals.ini"),
            Path.Combine(Environment.CurrentDirectory, "portals.ini"),
            Path.Combine(Environment.CurrentDirectory, "..", "COServer", "ServerFileDatabase", "portals.ini"),
            Path.Combine(Environment.CurrentDirectory, "COServer", "ServerFileDatabase", "portals.ini"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "..", "..", "COServer", "ServerFileDatabase", "portals.ini"),
        };

        foreach (var path in possiblePaths)
        {
            // Relative ".." segments are resolved first, so the logged path and the returned path
            // are absolute.
            string fullPath = Path.GetFullPath(path);
            if (File.Exists(fullPath))
            {
                LogFile.Write($"[DMapConverter] Found portals.ini at: {fullPath}");
                return fullPath;
            }
        }

        LogFile.Write("[DMapConverter] portals.ini not found — teleport destinations will be empty");
        return null;
    }

    /// <summary>
    /// Only the first scene layer is used. Its move rates are divided by 100 to get parallax
    /// factors, so 50 becomes 0.5. Its first puzzle, if any, becomes the texture.
    /// </summary>
    private static BackgroundLayer ConvertBackgroundLayer(DMapReader dmap)
    {
        var background = new BackgroundLayer();

        if (dmap.SceneLayers.Count > 0)
        {
            var sceneLayer = dmap.SceneLayers[0];
            background.Enabled = true;
            background.Type = BackgroundType.Parallax;
            background.ParallaxX = sceneLayer.MoveRateX / 100f;
            background.ParallaxY = sceneLayer.MoveRateY / 100f;

            if (sceneLayer.Puzzles.Count > 0)
            {
                background.TexturePath = ConvertPuzzlePath(sceneLayer.Puzzles[0]);
            }
        }
        else
        {
            // Default background
            background.Enabled = false;
            // Maps with no scene layers get a disabled black background.
            background.Type = BackgroundType.SolidColor;
            background.Color = 0xFF000000; // Black
        }

        return background;
    }

    // Path conversion helpers
    private static string ConvertPuzzlePath(string puzzlePath)
    {
        // Convert "Map/Indemap.pul" to a relative content-ref like
        // "maps/puzzles/Indemap".
        if (string.IsNullOrEmpty(puzzlePath)) return "";
        // Backslashes are turned into forward slashes before the file name is taken, so
        // Windows-style paths reduce to the same short name.
        var normalized = puzzlePath.Replace('\\', '/');
        if (normalized.EndsWith(".pul", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[..^4];
        var name = Path.GetFileName(normalized); // "Indemap"
        return $"maps/puzzles/{name}";
    }

    /// <summary>
    /// The result depends only on aniName. aniPath is checked only for being empty, and an empty
    /// path or name gives "". For example, "Tree01" becomes "Tree01.tga", while "Tree01.dds" stays
    /// as it is.
    /// </summary>
    public static string ConvertAniPath(string aniPath, string aniName)
    {
        // Convert the ANI entry name to a texture content-ref like
        // "AssassinatePLeft.tga"; names already ending in .tga/.dds are kept.
        if (string.IsNullOrEmpty(aniPath) || string.IsNullOrEmpty(aniName))
            return "";
        var name = aniName;
        if (!name.EndsWith(".tga", StringComparison.OrdinalIgnoreCase) &&
            !name.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
        {
            name += ".tga";
        }
        return name;
    }

    private static string ConvertScenePath(string scenePath)
    {
        // An empty path gives "". Otherwise "scene\house.scene" becomes "house.scene".
        if (string.IsNullOrEmpty(scenePath)) return "";
        var normalized = scenePath.Replace('\\', '/');
        // Only the file name is kept.
        return Path.GetFileName(normalized);
    }

    /// <summary>
    /// Removes a .wav ending and then a .mp3 ending, and keeps the file name. For example,
    /// "sound\wind.wav" becomes "wind".
    /// </summary>
    private static string ConvertSoundPath(string soundPath)
    {
        if (string.IsNullOrEmpty(soundPath)) return "";
        var normalized = soundPath.Replace('\\', '/');
        if (normalized.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[..^4];
        if (normalized.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[..^4];
        return Path.GetFileName(normalized);
    }

    /// <summary>
    /// Convert and save to a binary map file.
    /// </summary>
    public static void ConvertToFile(string dmapPath, string outputPath, int mapId, string mapName, MapSerializer.CompressionType compression = MapSerializer.CompressionType.Deflate)
    {
        // Uses the path-based Convert, so no client root is passed to the dmap loader here.
        var map = Convert(dmapPath, mapId, mapName);
        MapSerializer.Save(map, outputPath, compression);
    }

    /// <summary>
    /// Convert and save to JSON format (for debugging).
    /// </summary>
    public static void ConvertToJson(string dmapPath, string outputPath, int mapId, string mapName)
    {
        // Uses the path-based Convert with no client root, like ConvertToFile.
        var map = Convert(dmapPath, mapId, mapName);
        MapSerializer.ExportJson(map, outputPath);
    }

    /// <summary>
    /// Add native layered scenes to an already-converted map and apply their
    /// ANI-authored movement heights. Existing per-cell
    /// <see cref="WalkableCell.Altitude"/> values are used as the base.
    /// </summary>
    public static void ApplyTerrainScenes(MapData map, DMapReader dmap, string? clientRoot = null,
        Func<DMapTerrainScene, bool>? filter = null)
    {
        // Selected scenes are paired with their index in the full TerrainScenes list, so ids stay
        // the same whether or not a filter drops other scenes. Every change to map is made at the
        // end, after all scene files are read and checked, so any exception thrown earlier leaves
        // the map as it was.
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(dmap);

        var selected = dmap.TerrainScenes
            .Select((scene, index) => (Scene: scene, Index: index))
            .Where(item => filter == null || filter(item.Scene))
            .ToList();
        // Returns before the root check, so a map without selected scenes needs no client root.
        if (selected.Count == 0) return;

        string root = clientRoot ?? dmap.ClientRoot
            ?? throw new InvalidDataException("A client root is required to resolve DMap terrain scenes.");
        // Cells are later addressed as y * Width + x, so the walkable layer must have exactly the
        // dmap's layout.
        if (map.Walkable.Width != dmap.Width || map.Walkable.Height != dmap.Height ||
            map.Walkable.Cells.Length != (long)dmap.Width * dmap.Height)
        {
            throw new InvalidDataException("Terrain scenes require movement cells matching the source DMap dimensions.");
        }

        // These caches hold scene and ANI files by resolved path, case-insensitively, so each file
        // is read only once even when many scenes or parts use it.
        var readers = new Dictionary<string, SceneReader>(StringComparer.OrdinalIgnoreCase);
        var ani = new Dictionary<string, Dictionary<string, AniEntry>>(StringComparer.OrdinalIgnoreCase);
        // The coverset list starts as a copy of the existing one. New coversets are appended and
        // the copy replaces the original only at the end.
        var coversets = new List<CoversetDefinition>(map.Overlays.Coversets);
        // Pending movement cells are keyed by flat cell index. A cell covered by several parts is
        // stored once and builds on the previous part's result.
        var heights = new Dictionary<int, WalkableCell>();
        var sceneImages = new List<SceneImage>();

        // Fail if any whole part has already been converted.
        var existing = map.Overlays.Items
            .Where(item => item.NativeScene != null)
            .Select(item => item.NativeScene!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var (scene, sceneIndex) in selected)
        {
            string visualPath = ResolveSceneDependency(root, scene.SceneFile);
            if (!readers.TryGetValue(visualPath, out var visual))
            {
                visual = new SceneReader();
                visual.Load(visualPath);
                readers[visualPath] = visual;
            }

            for (int p = 0; p < visual.Parts.Count; p++)
            {
                var part = visual.Parts[p];
                // The native scene id joins the scene index, scene file and part index, for
                // example "2:scene/house.scene:0". Finding it already on an overlay means this
                // scene was applied before, and the method throws.
                string nativeScene = $"{sceneIndex}:{scene.SceneFile}:{p}";
                if (existing.Contains(nativeScene))
                {
                    throw new InvalidDataException("Terrain scene was already applied: " + nativeScene + ".");
                }

                string aniPath = ResolveSceneDependency(root, part.AniPath);
                if (!ani.TryGetValue(aniPath, out var entries))
                {
                    entries = ReadSceneAni(aniPath);
                    ani[aniPath] = entries;
                }
                // The entry must exist, must have a positive FrameAmount and must have a non-blank
                // Frame0. A FrameAmount that fails to parse reads as 0 and is rejected here.
                if (!entries.TryGetValue(part.AniName, out var entry) || entry.FrameCount <= 0 || string.IsNullOrWhiteSpace(entry.Frame0))
                {
                    throw new InvalidDataException($"Scene ANI entry '{part.AniName}' is missing or incomplete in '{part.AniPath}'.");
                }
                // Only single-frame entries are accepted; any other frame count throws
                // NotSupportedException.
                if (entry.FrameCount != 1)
                {
                    throw new NotSupportedException($"Scene ANI entry '{part.AniName}' has {entry.FrameCount} frames; animated scene conversion is not yet supported.");
                }

                // Checked arithmetic throws OverflowException rather than letting an anchor wrap
                // around.
                int anchorX = checked((int)(scene.X + part.TileOffsetX));
                int anchorY = checked((int)(scene.Y + part.TileOffsetY));
                string coversetId = GetCoversetId(part.AniPath);
                // Coversets are matched by id case-insensitively, so parts sharing an ANI file
                // name reuse one entry, including coversets made by ConvertOverlayLayer.
                int coversetIndex = coversets.FindIndex(set => set.Id.Equals(coversetId, StringComparison.OrdinalIgnoreCase));
                if (coversetIndex < 0)
                {
                    coversetIndex = coversets.Count;
                    coversets.Add(new CoversetDefinition
                    {
                        Id = coversetId,
                        TexturePath = "Coversets/" + coversetId,
                    });
                }

                // The part's pixel offsets are stored negated. BelowEntities and the native scene
                // id mark this overlay as scene terrain.
                var overlay = new Overlay
                {
                    X = anchorX,
                    Y = anchorY,
                    CoversetIndex = coversetIndex,
                    CoverName = part.AniName,
                    TileId = -1,
                    OffsetX = checked(-part.OffsetX),
                    OffsetY = checked(-part.OffsetY),
                    BelowEntities = true,
                    NativeScene = nativeScene,
                    Alpha = 1.0f,
                    Color = 0xFFFFFFFFu,
                };
                var prepared = new SceneImage(overlay, part.Width, part.Height);
                // This is an insertion sort. The new image goes in front of the first image it
                // must be drawn before, and at the end if there is none.
                int insertAt = sceneImages.FindIndex(other => SceneComesBefore(prepared, other));
                if (insertAt < 0)
                {
                    sceneImages.Add(prepared);
                }
                else
                {
                    sceneImages.Insert(insertAt, prepared);
                }

                // Each scene cell overrides the movement cell it covers, counted
                // back from the part's anchor; its height is added to the base
                // altitude. Cells outside the map are skipped.
                for (int relativeY = 0; relativeY < part.Height; relativeY++)
                {
                    // Cells run backwards from the anchor. With anchor 10, 20 and a part 3 wide
                    // and 2 high, the part covers x 8 to 10 and y 19 to 20, and part cell 0 lands
                    // on 10, 20.
                    long y = (long)anchorY - relativeY;
                    if (y < 0 || y >= map.Walkable.Height) continue;
                    for (int relativeX = 0; relativeX < part.Width; relativeX++)
                    {
                        long x = (long)anchorX - relativeX;
                        if (x < 0 || x >= map.Walkable.Width) continue;

                        int index = checked((int)(y * map.Walkable.Width + x));
                        // Heights stack when parts overlap. With a base altitude of 5, a first
                        // part of height 3 gives 8, and a second overlapping part of height 2
                        // gives 10. NoAccess and FloorType come from the latest part.
                        var baseCell = heights.TryGetValue(index, out var replaced)
                            ? replaced
                            : map.Walkable.Cells[index];
                        // Part cells are stored row by row, at relativeY * Width + relativeX.
                        var sourceCell = part.Cells[relativeY * part.Width + relativeX];

                        heights[index] = new WalkableCell
                        {
                            NoAccess = sourceCell.NoAccess != 0,
                            FloorType = (short)sourceCell.Surface,
                            Altitude = (short)(baseCell.Altitude + sourceCell.Height),
                        };
                    }
                }
            }
        }

        // Existing overlays are dropped when they stand in for a selected scene: same position, no
        // coverset, no native scene id, and a texture that names the scene file. The new scene
        // parts replace them.
        var overlays = map.Overlays.Items
            .Where(item => !selected.Any(selectedItem => item.X == selectedItem.Scene.X &&
                item.Y == selectedItem.Scene.Y && item.CoversetIndex < 0 && item.NativeScene == null &&
                IsScenePlaceholderPath(item.TexturePath, selectedItem.Scene.SceneFile)))
            .ToList();

        // Scene parts are appended after any existing native scenes, in painter order.
        int firstScene = overlays.Where(item => item.NativeScene != null).Select(item => item.NativeSceneOrder)
                             .DefaultIfEmpty(-1).Max() + 1;
        for (int i = 0; i < sceneImages.Count; i++)
        {
            sceneImages[i].Overlay.NativeSceneOrder = firstScene + i;
            overlays.Add(sceneImages[i].Overlay);
        }

        // The map is changed only from here on, once every part has been read and checked.
        map.Overlays.Coversets = coversets;
        map.Overlays.Items = overlays;
        foreach (var (index, cell) in heights)
        {
            map.Walkable.Cells[index] = cell;
        }
    }

    /// <summary>
    /// Matches a texture reference equal to the scene file name, either bare or under
    /// "maps/scenes/", ignoring case. For example, "scene\house.scene" matches "house.scene" and
    /// "maps/scenes/house.scene".
    /// </summary>
    private static bool IsScenePlaceholderPath(string? texturePath, string sceneFile)
    {
        string? normalized = texturePath?.Replace('\\', '/');
        string sceneName = ConvertScenePath(sceneFile);
        return string.Equals(normalized, sceneName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "maps/scenes/" + sceneName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Holds a prepared scene overlay together with its footprint in cells, which SceneComesBefore
    /// uses for ordering.
    /// </summary>
    private sealed record SceneImage(Overlay Overlay, int Width, int Height);

    /// <summary>
    /// Each footprint reaches from X - Width + 1 to X and from Y - Height + 1 to Y. If the x ranges
    /// overlap, the smaller Y is drawn first. If only the y ranges overlap, the smaller X is drawn
    /// first. Otherwise the smaller X + Y sum goes first. For example, spans 8 to 10 and 9 to 9
    /// overlap on x.
    /// </summary>
    private static bool SceneComesBefore(SceneImage candidate, SceneImage current)
    {
        var a = candidate.Overlay;
        var b = current.Overlay;
        // The long casts keep the range arithmetic from overflowing when coordinates are near the
        // int limits.
        if (!((long)a.X - candidate.Width + 1 > b.X || (long)b.X - current.Width + 1 > a.X))
            return a.Y < b.Y;
        if (!((long)a.Y - candidate.Height + 1 > b.Y || (long)b.Y - current.Height + 1 > a.Y))
            return a.X < b.X;
        return (long)a.X + a.Y < (long)b.X + b.Y;
    }

    /// <summary>
    /// Combines a relative client path with the root after turning both slash styles into the
    /// platform separator. The result must stay under the root and the file must exist; otherwise
    /// the method throws. Blank or rooted input is rejected up front.
    /// </summary>
    private static string ResolveSceneDependency(string clientRoot, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
        {
            throw new InvalidDataException("Scene dependency must be a relative client path: '" + relativePath + "'.");
        }
        string rootPath = Path.GetFullPath(clientRoot);
        string candidate = Path.GetFullPath(Path.Combine(rootPath,
            relativePath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar)));
        // The root gets a trailing separator before the prefix test, so a sibling folder whose
        // name only starts with the root name does not pass.
        if (!candidate.StartsWith(Path.TrimEndingDirectorySeparator(rootPath) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Scene dependency escapes its client root: '" + relativePath + "'.");
        }
        if (!File.Exists(candidate))
        {
            throw new FileNotFoundException("Required terrain dependency was not found: '" + relativePath + "'.", candidate);
        }
        return candidate;
    }

    /// <summary>
    /// Only the frame count and the first frame of an ANI section are kept.
    /// </summary>
    private sealed record AniEntry(int FrameCount, string? Frame0);

    /// <summary>
    /// Reads an INI-style ANI file into entries keyed by section name, ignoring case. Only the
    /// FrameAmount and Frame0 keys are kept. Lines starting with ';', lines before the first
    /// section, and lines without '=' are skipped.
    /// </summary>
    private static Dictionary<string, AniEntry> ReadSceneAni(string path)
    {
        var entries = new Dictionary<string, AniEntry>(StringComparer.OrdinalIgnoreCase);
        string? name = null;
        string? frame = null;
        int count = 0;
        // Save stores the section being read. It runs at each new header and once more after the
        // loop, so the last section is kept. A repeated section name replaces the earlier entry.
        void Save()
        {
            if (name != null) entries[name] = new AniEntry(count, frame);
        }

        foreach (string raw in File.ReadLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                Save();
                name = line[1..^1];
                count = 0;
                frame = null;
                continue;
            }
            int separator = line.IndexOf('=');
            if (name == null || separator < 0) continue;
            string key = line[..separator].Trim();
            string value = line[(separator + 1)..].Trim();
            if (key.Equals("FrameAmount", StringComparison.OrdinalIgnoreCase))
                int.TryParse(value, out count);
            else if (key.Equals("Frame0", StringComparison.OrdinalIgnoreCase))
                frame = value;
        }
        Save();
        return entries;
    }
}
