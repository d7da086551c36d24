/*
 * Parses a map and queues loads for its tileset pages, coverset pages and overlay images as
 * actions that AdvanceLoad runs in short time slices, then answers texture, cover, walkability,
 * teleport and sound-region lookups against that map. BeginLoadMapById instead runs a second
 * instance in CPU preparation mode on a worker task, which reads XNB bytes and decodes raw
 * overlays ahead of time. TryCompleteMapPreparation adopts that instance's lookups and queue, and
 * from then on AdvanceLoad performs one upload per call once its data is ready. A nested content
 * manager serves the prepared bytes and keeps textures for the two latest maps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Maps;
using RenraDex.Game.Content;
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;

namespace RenraDex.Game.Maps;

public class MapLoader : IDisposable
{
    /// <summary>
    /// Content manager that every XNB load goes through. In a preparation worker this is the shared
    /// PreparedMapContentManager, so loads read the bytes that the native queue actions supply.
    /// </summary>
    private readonly ContentManager _content;
    private readonly GraphicsDevice _graphicsDevice;
    private MapData? _currentMap;
    private int _currentMapId;
    /// <summary>
    /// Maps a tileset id to its texture: the single texture, or page 0 of a multi-page tileset. It
    /// is filled only when the queued uploads run, so lookups return null until then.
    /// </summary>
    private Dictionary<string, Texture2D> _tilesetTextures = new();
    /// <summary>
    /// Maps a tileset id to its page textures. Multi-page lists are created at queue time and grow
    /// as page uploads succeed.
    /// </summary>
    private Dictionary<string, List<Texture2D>> _tilesetPageTextures = new();
    /// <summary>
    /// Maps an overlay path to its texture. A null value is stored for a path that failed every
    /// route, and GetOverlayTexture returns it without retrying until ClearOverlayTextureCache
    /// removes the key.
    /// </summary>
    private Dictionary<string, Texture2D> _overlayTextures = new();
    /// <summary>
    /// Maps a coverset id to its page textures. The list is registered when the coverset is queued
    /// and filled by later uploads, so callers can see an empty or partial list mid-load.
    /// </summary>
    private Dictionary<string, List<Texture2D>> _coversetPageTextures = new();
    /// <summary>
    /// Maps a coverset id to its definition plus a cover-name lookup; GetCoverInfo reads from here.
    /// </summary>
    private Dictionary<string, CoversetData> _coversetData = new();
    /// <summary>
    /// Upload actions that AdvanceLoad runs in FIFO order. On a preparation worker it holds one
    /// native action per distinct texture path instead of one action per upload.
    /// </summary>
    private Queue<Action> _pendingLoadOps = new();
    private bool _disposed;
    private TextureLoader? _textureLoader;
    /// <summary>
    /// Shared by all instances. It is written once under CoverLibraryInitialization and read
    /// without the lock, hence volatile. It stays null when no coverset JSON files are found.
    /// </summary>
    private static volatile CoverLibrary? _globalCoverLibrary;
    private static readonly object CoverLibraryInitialization = new();
    /// <summary>
    /// Set even when no files are found, so the Coversets folder is enumerated at most once per
    /// process.
    /// </summary>
    private static bool _coverLibraryInitialized = false;
    /// <summary>
    /// Queue length right after staging, used as the denominator of LoadProgress; zero makes
    /// progress read 1.0.
    /// </summary>
    private int _initialLoadOpsCount;
    /// <summary>
    /// Used in preparation mode only. Maps a texture path to whether any upload for it came from
    /// the overlay loader. The keys are the map's texture set handed to ActivateMap; the flag
    /// decides whether raw overlay pixels are prepared as well.
    /// </summary>
    private readonly Dictionary<string, bool> _preparationPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used in preparation mode only. Holds the per-path staging record, created on the first
    /// EnqueueTextureLoad for that path.
    /// </summary>
    private readonly Dictionary<string, PreparedMapTexture> _preparedTextures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Textures made by TextureLoader rather than by a content manager; this instance disposes them
    /// itself when it unloads or clears the cache.
    /// </summary>
    private readonly HashSet<Texture2D> _ownedOverlayTextures = new();
    /// <summary>
    /// Overlay textures taken from a replaced published worker. AdvanceLoad disposes one per call
    /// and Dispose drains the rest.
    /// </summary>
    private readonly Queue<Texture2D> _retiringOverlayTextures = new();
    /// <summary>
    /// Preparation mode: paths cleared by ClearOverlayTextureCache. The next GetOverlayTexture for
    /// each path removes it and loads once through the ordinary route instead of from prepared
    /// data.
    /// </summary>
    private readonly HashSet<string> _editorReloadPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Snapshot of the paths the prepared content manager already had loaded when preparation
    /// began. PrepareTexture reads no bytes for these, because the manager can serve them from its
    /// own cache.
    /// </summary>
    private HashSet<string> _cachedPreparedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a native action to its staging record. AdvanceLoad looks up the queue head here and
    /// waits while that record is not Ready.
    /// </summary>
    private readonly Dictionary<Action, PreparedMapTexture> _nativeReadiness = new();
    /// <summary>
    /// Static, so only one map preparation runs at a time across all loaders.
    /// </summary>
    private static readonly SemaphoreSlim MapPreparationWorker = new(1, 1);
    /// <summary>
    /// Static, so only one texture read and decode runs at a time across all loaders.
    /// </summary>
    private static readonly SemaphoreSlim MapTextureWorker = new(1, 1);
    /// <summary>
    /// Per worker. A texture prepared by StartTexturePreparation holds this slot until its native
    /// action runs and releases it, so at most one such texture's bytes wait for upload at a time.
    /// </summary>
    private readonly SemaphoreSlim _texturePreparationSlot = new(1, 1);
    private CancellationTokenSource? _mapPreparationCancellation;
    private Task<MapLoader>? _mapPreparation;
    /// <summary>
    /// True only on the worker instance that BeginLoadMapById creates; it switches enqueueing,
    /// overlay lookup and logging to the staged path.
    /// </summary>
    private bool _cpuPreparationMode;
    /// <summary>
    /// Registry entry looked up on the calling thread before the worker starts; LoadMapById uses it
    /// instead of querying MapRegistry.
    /// </summary>
    private MapEntry? _preparationRegistryEntry;
    /// <summary>
    /// Content provider captured at BeginLoadMapById and compared by reference with the current
    /// one; any difference cancels or discards the preparation.
    /// </summary>
    private object? _preparationProvider;
    /// <summary>
    /// Worker adopted by TryCompleteMapPreparation. Its native actions and overlay cache stay live,
    /// so overlay lookups, cache clears and residency counts go through it until UnloadMap drops
    /// it.
    /// </summary>
    private MapLoader? _publishedPreparation;
    /// <summary>
    /// Created by the first BeginLoadMapById and reused by later ones, so assets can be kept across
    /// consecutive maps.
    /// </summary>
    private PreparedMapContentManager? _preparedContent;
    private CancellationTokenSource? _texturePreparationCancellation;
    private Task? _texturePreparation;
    /// <summary>
    /// Path whose native action is running right now. While other operations are still queued,
    /// FinalizePreparedOverlay finalizes only this path.
    /// </summary>
    private string? _executingPreparedTexture;
    /// <summary>
    /// Highest byte total that MapTextureResidency has observed; only that getter raises it.
    /// </summary>
    private long _mapTexturePeakBytes;

    /// <summary>
    /// Staging record for one texture path. The background task fills Xnb and Raw, then sets Ready.
    /// The render thread reads Ready before it touches the data, and volatile keeps the earlier
    /// writes visible to it. MetadataChecked marks overlay paths that PrepareMapTextures has
    /// visited. SlotOwned is 1 while the path holds the texture preparation slot. Uploads collects
    /// every upload queued for the path, and one native action runs them all.
    /// </summary>
    private sealed class PreparedMapTexture
    {
        internal byte[]? Xnb;
        internal PreparedTextureData? Raw;
        internal volatile bool Ready;
        internal bool MetadataChecked;
        internal int SlotOwned;
        internal readonly List<Action> Uploads = new();
    }
    
    /// <summary>
    /// Returns the current map data.
    /// </summary>
    public MapData? CurrentMap => _currentMap;

    /// <summary>
    /// Returns the current map ID.
    /// </summary>
    public int CurrentMapId => _currentMapId;
    
    /// <summary>
    /// Gets the loading progress (0.0 to 1.0).
    /// </summary>
    public float LoadProgress
    {
        get
        {
            // Example: 40 operations staged with 10 left gives 1 - 10/40 = 0.75. With no staged
            // count, progress is 1.0; that includes right after UnloadMap and after
            // LoadMap(MapData), which does not capture a count.
            if (_initialLoadOpsCount <= 0) return 1.0f;
            int remaining = _pendingLoadOps.Count;
            return 1.0f - ((float)remaining / _initialLoadOpsCount);
        }
    }
    
    /// <summary>
    /// Returns true if the map is loaded and no pending load operations remain.
    /// </summary>
    public bool IsMapLoaded => !IsMapPreparationPending && _currentMap != null && _pendingLoadOps.Count == 0;

    /// <summary>
    /// Returns the global cover library.
    /// </summary>
    public static CoverLibrary? GlobalCoverLibrary => _globalCoverLibrary;

    /// <summary>
    /// Workers pass false, but LoadMapById still calls the initializer, which returns at once when
    /// the library is already built.
    /// </summary>
    public MapLoader(ContentManager content, GraphicsDevice graphicsDevice, bool initializeCoverLibrary = true)
    {
        _content = content;
        _graphicsDevice = graphicsDevice;
        if (initializeCoverLibrary)
            InitializeGlobalCoverLibrary();
    }

    /// <summary>
    /// Initializes the global cover library from content files.
    /// </summary>
    private void InitializeGlobalCoverLibrary()
    {
        // The lock keeps concurrent callers, including a preparation worker, from building the
        // library twice; the flag makes every call after the first return immediately.
        lock (CoverLibraryInitialization)
        {
            if (_coverLibraryInitialized) return;

            var jsonFiles = GameContentManager.EnumerateFiles("Coversets/*.json").ToList();

            // With no files the library stays null, so coverset resolution by texture path is
            // skipped for the rest of the process.
            if (jsonFiles.Count == 0)
            {
                LogFile.Write("[MapLoader] Coversets directory not found or empty");
                _coverLibraryInitialized = true;
                return;
            }

            var library = new CoverLibrary();
            // Each readable file is registered under its name without extension; files that read
            // as null are skipped silently.
            foreach (var file in jsonFiles)
            {
                string? content = GameContentManager.ReadText(file);
                if (content != null)
                {
                    var filename = Path.GetFileNameWithoutExtension(file);
                    library.LoadFromJsonContent(filename, content);
                }
            }

            _globalCoverLibrary = library;
            _coverLibraryInitialized = true;
            LogFile.Write($"[MapLoader] Global cover library initialized: {library.CoversetCount} coversets, {library.TotalCoverCount} covers");
        }
    }

    /// <summary>
    /// Loads a map by its numeric ID from the MapRegistry.
    /// </summary>
    public bool LoadMapById(int mapId)
    {
        // Called again here because instances built with initializeCoverLibrary false can reach
        // this point before any library exists.
        InitializeGlobalCoverLibrary();

        var totalSw = System.Diagnostics.Stopwatch.StartNew();
        LogFile.Write($"[MapLoader] LoadMapById called for map ID: {mapId}");
        MapLog($"LoadMapById requested for map ID: {mapId}");

        // A preparation worker uses the entry that BeginLoadMapById captured before the task
        // started, instead of querying MapRegistry from the worker thread.
        var entry = _cpuPreparationMode ? _preparationRegistryEntry : MapRegistry.GetMapEntry(mapId);

        if (entry == null)
        {
            LogFile.Write($"[MapLoader] WARNING: Map ID {mapId} is not registered in MapRegistry!");
            MapLog($"ERROR: Map ID {mapId} NOT REGISTERED in MapRegistry!");
            return false;
        }

        LogFile.Write($"[MapLoader] Found map entry: {entry.DisplayName} -> {entry.FilePath}");
        MapLog($"Registry entry found: '{entry.DisplayName}' -> '{entry.FilePath}'");

        // Check for edited version in Content/Maps/Edited/
        var editedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "Maps", "Edited", $"map{mapId:D4}.map");
        // An edited copy under the application folder takes priority over the registry path; for
        // map 7 it is Content/Maps/Edited/map0007.map (format D4). If loading it throws, UnloadMap
        // has already run and execution falls through to the original file.
        if (ContentFile.Exists(editedPath))
        {
            LogFile.Write($"[MapLoader] Found edited map: {editedPath}");
            MapLog($"Using EDITED map: {editedPath}");
            
            try
            {
                UnloadMap();
                using var stream = ContentFile.OpenRead(editedPath);
                if (stream == null)
                    throw new FileNotFoundException($"Could not open edited map from chunks or disk: {editedPath}");
                _currentMap = MapSerializer.Load(stream);
                _currentMapId = mapId;
                    
                // Coversets are queued before overlays because overlay resolution appends library
                // coversets to the map and loads them itself. Running it first would make the
                // coverset pass queue those coversets again.
                LoadTilesetTextures();
                LoadCoversetTextures();
                LoadOverlayTextures();
                // Capture the initial queue size for loading progress display.
                _initialLoadOpsCount = _pendingLoadOps.Count;
                
                LogFile.Write($"[MapLoader] Successfully loaded edited map ID {mapId}");
                LogFile.Write($"[MapLoader]   Size: {_currentMap?.Header.Width}x{_currentMap?.Header.Height}");
                LogFile.Write($"[MapLoader]   Tilesets: {_currentMap?.Tilesets.Count}");
                LogFile.Write($"[MapLoader]   Coversets: {_currentMap?.Overlays.Coversets.Count}");
                LogFile.Write($"[MapLoader]   Overlays: {_currentMap?.Overlays.Items.Count}");
                LogFile.Write($"[MapLoader]   Animated: {_currentMap?.AnimatedOverlays.Items.Count}");
                LogFile.Write($"[MapLoader]   ComposedCovers: {_currentMap?.ComposedCovers.Items.Count}");
                LogFile.Write($"[MapLoader]   Sounds: {_currentMap?.Sounds.Regions.Count}");
                LogFile.Write($"[MapLoader]   Teleports: {_currentMap?.Teleports.Teleports.Count}");
                
                MapLog($"SUCCESS: Loaded edited map ID {mapId}");
                MapLog($"  Overlays: {_currentMap?.Overlays.Items.Count}, Animated: {_currentMap?.AnimatedOverlays.Items.Count}, ComposedCovers: {_currentMap?.ComposedCovers.Items.Count}");

                totalSw.Stop();
                LogFile.Write($"[PERF] LoadMapById({mapId}): {totalSw.ElapsedMilliseconds}ms total");
                return true;
            }
            catch (Exception ex)
            {
                LogFile.Write($"[MapLoader] ERROR loading edited map: {ex.Message}");
                MapLog($"ERROR: Failed to load edited map - {ex.Message}");
                // Fall through to load original
            }
        }

        // Load original map from MapRegistry path
        var relativePath = entry.FilePath.Replace('\\', '/');
        
        // Remove "Content/" prefix if present (paths from XMLs are usually like "Content/Maps/Original/MapCache/map00001.map")
        if (relativePath.StartsWith("Content/", StringComparison.OrdinalIgnoreCase))
        {
            // Backslashes were turned into slashes above, so Content\Maps\X.map also becomes
            // Maps/X.map here.
            relativePath = relativePath.Substring("Content/".Length);
        }
        
        LogFile.Write($"[MapLoader] Using original map: {relativePath}");
        MapLog($"Relative path: {relativePath}");
        
        // Unless the edited branch already unloaded, a missing file returns false with the
        // previous map still loaded.
        bool mapExists = GameContentManager.FileExists(relativePath);
        if (!mapExists)
        {
            LogFile.Write($"[MapLoader] ERROR: Map file not found: {relativePath}");
            MapLog($"ERROR: Map file NOT FOUND: {relativePath}");
            return false;
        }
        
        MapLog($"Map file EXISTS: {relativePath}");
        
        try
        {
            LoadMapFromContent(relativePath);
            // The id is set only after the content load returns. LoadMapFromContent can return
            // without a map when the read yields null; BeginLoadMapById checks _currentMap
            // separately for that case.
            _currentMapId = mapId;
            
            LogFile.Write($"[MapLoader] Successfully loaded map ID {mapId} ({entry.DisplayName})");
            LogFile.Write($"[MapLoader]   Size: {_currentMap?.Header.Width}x{_currentMap?.Header.Height}");
            LogFile.Write($"[MapLoader]   Tilesets: {_currentMap?.Tilesets.Count}");
            LogFile.Write($"[MapLoader]   Overlays: {_currentMap?.Overlays.Items.Count}");
            LogFile.Write($"[MapLoader]   Animated: {_currentMap?.AnimatedOverlays.Items.Count}");
            LogFile.Write($"[MapLoader]   Sounds: {_currentMap?.Sounds.Regions.Count}");
            LogFile.Write($"[MapLoader]   Teleports: {_currentMap?.Teleports.Teleports.Count}");
            
            MapLog($"SUCCESS: Loaded map ID {mapId} ({entry.DisplayName})");
            MapLog($"  Header: {_currentMap?.Header.Width}x{_currentMap?.Header.Height}, Name='{_currentMap?.Header.Name}'");
            MapLog($"  TileLayer: {_currentMap?.Tiles.Width}x{_currentMap?.Tiles.Height}, Cells={_currentMap?.Tiles.Cells?.Length ?? 0}");
            MapLog($"  Tilesets: {_currentMap?.Tilesets.Count}, Overlays: {_currentMap?.Overlays.Items.Count}, Animated: {_currentMap?.AnimatedOverlays.Items.Count}");

            totalSw.Stop();
            LogFile.Write($"[PERF] LoadMapById({mapId}): {totalSw.ElapsedMilliseconds}ms total");
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions from parsing or staging are logged and reported as false rather than
            // thrown.
            LogFile.Write($"[MapLoader] ERROR loading map: {ex.Message}");
            MapLog($"ERROR loading map: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Loads a map from ContentManager (for maps in Content directory).
    /// </summary>
    public void LoadMapFromContent(string relativePath)
    {
        LogFile.Write($"[MapLoader] LoadMapFromContent called: {relativePath}");
        // Unloads first, so a failed read below leaves no map loaded.
        UnloadMap();

        byte[]? fileContent = GameContentManager.ReadFile(relativePath);
        if (fileContent == null)
        {
            LogFile.Write($"[MapLoader] ERROR: Failed to read map file: {relativePath}");
            return;
        }

        // MapSerializer.Load expects a Stream, so we wrap the file bytes in a MemoryStream
        using var stream = new MemoryStream(fileContent);
        _currentMap = MapSerializer.Load(stream);
        LogFile.Write($"[MapLoader] Map data loaded from content");

        LoadTilesetTextures();
        LoadCoversetTextures();
        LoadOverlayTextures();

        // Capture the initial queue size for loading progress display.
        _initialLoadOpsCount = _pendingLoadOps.Count;
        LogFile.Write($"[MapLoader] Map loading complete");
    }

    /// <summary>
    /// Loads a map from a specific file path.
    /// </summary>
    public void LoadMap(string mapPath)
    {
        LogFile.Write($"[MapLoader] LoadMap called: {mapPath}");
        UnloadMap();

        // Reads straight from a file path through MapSerializer, bypassing GameContentManager.
        _currentMap = MapSerializer.Load(mapPath);
        LogFile.Write($"[MapLoader] Map data loaded from file");

        LoadTilesetTextures();
        LoadCoversetTextures();
        LoadOverlayTextures();
        
        // Capture the initial queue size for loading progress display.
        _initialLoadOpsCount = _pendingLoadOps.Count;
        LogFile.Write($"[MapLoader] Map loading complete");
    }

    /// <summary>
    /// Loads a map from pre-loaded map data (for cases where map is already parsed).
    /// </summary>
    public void LoadMap(MapData mapData)
    {
        // Stores the caller's MapData object itself as the current map. Staging later rewrites
        // fields on it, such as tileset column counts, page infos and overlay coverset links.
        UnloadMap();
        _currentMap = mapData;

        LoadTilesetTextures();
        LoadCoversetTextures();
        LoadOverlayTextures();
    }

    /// <summary>
    /// Unloads the current map and releases resources.
    /// </summary>
    public void UnloadMap()
    {
        // Cancelling first clears the pending task, so TryCompleteMapPreparation can no longer
        // adopt a worker started for an earlier request. ReleaseOwnedOverlayTextures then also
        // drops any published worker.
        CancelMapPreparation();
        ReleaseOwnedOverlayTextures();
        // Content-owned tileset and coverset pages stay with the content manager;
        // only the lookups are cleared here.
        _pendingLoadOps.Clear();
        _initialLoadOpsCount = 0;
        _tilesetTextures.Clear();
        _tilesetPageTextures.Clear();
        _coversetPageTextures.Clear();
        _coversetData.Clear();
        _overlayTextures.Clear();
        _currentMap = null;
    }

    /// <summary>
    /// Gets the texture for a tileset by ID.
    /// Returns null if not found.
    /// </summary>
    public Texture2D? GetTilesetTexture(string tilesetId)
    {
        return _tilesetTextures.TryGetValue(tilesetId, out var texture) ? texture : null;
    }

    /// <summary>
    /// Gets the texture for a tileset by index.
    /// </summary>
    public Texture2D? GetTilesetTexture(int index)
    {
        // Returns null for an out-of-range index or when no map is loaded. A valid index still
        // yields null until that tileset's upload has run.
        if (_currentMap == null || index < 0 || index >= _currentMap.Tilesets.Count)
            return null;

        var tileset = _currentMap.Tilesets[index];
        return GetTilesetTexture(tileset.Id);
    }

    /// <summary>
    /// Gets the pages for a multi-page tileset by ID.
    /// Returns null if tileset not found.
    /// </summary>
    public List<Texture2D>? GetTilesetPageTextures(string tilesetId)
    {
        return _tilesetPageTextures.TryGetValue(tilesetId, out var pages) ? pages : null;
    }

    /// <summary>
    /// Gets the pages for a multi-page tileset by index.
    /// </summary>
    public List<Texture2D>? GetTilesetPageTextures(int index)
    {
        if (_currentMap == null || index < 0 || index >= _currentMap.Tilesets.Count)
            return null;

        var tileset = _currentMap.Tilesets[index];
        return GetTilesetPageTextures(tileset.Id);
    }

    /// <summary>
    /// Gets an overlay texture by path.
    /// Returns null if not found.
    /// </summary>
    public Texture2D? GetOverlayTexture(string texturePath)
    {
        // Once a background load is published, the worker owns the staging records and its native
        // actions call its own GetOverlayTexture. The host forwards here to get the same cache and
        // finalize behaviour.
        if (_publishedPreparation != null)
            return _publishedPreparation.GetOverlayTexture(texturePath);
        if (string.IsNullOrEmpty(texturePath))
            return null;

        // A cached null means every route already failed; it is returned without retrying.
        if (_overlayTextures.TryGetValue(texturePath, out var texture))
            return texture;

        // CPU staging finalizes prepared data instead of loading directly; a path
        // cleared for an editor reload is loaded again through the normal route.
        if (_cpuPreparationMode && !_editorReloadPaths.Remove(texturePath))
            return FinalizePreparedOverlay(texturePath);

        try
        {
            // Textures from the content manager are not added to the owned set; the manager keeps
            // ownership of them.
            texture = _content.Load<Texture2D>(texturePath);
            _overlayTextures[texturePath] = texture;
            return texture;
        }
        catch
        {
            // Content is XNB, so loading a raw .png/.dds would throw.
            // Load raw PNG, DDS, or QTEX from ContentUnpacked as a fallback.
            try
            {
                _textureLoader ??= new TextureLoader(_graphicsDevice);
                // Raw loads are converted to premultiplied alpha and recorded as owned, so
                // UnloadMap or ClearOverlayTextureCache disposes them.
                texture = _textureLoader.LoadTextureFromContent(texturePath, mipmap: true);
                if (texture != null)
                {
                    texture = ConvertToPremultipliedAlpha(texture);
                    _overlayTextures[texturePath] = texture;
                    _ownedOverlayTextures.Add(texture);
                    return texture;
                }
            }
            catch { /* fall through to direct file attempt */ }

            // Try direct filesystem path as last resort (e.g., editor exported custom textures)
            try
            {
                var rawPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ContentUnpacked", texturePath);
                if (File.Exists(rawPath))
                {
                    _textureLoader ??= new TextureLoader(_graphicsDevice);
                    texture = _textureLoader.LoadTexture(rawPath, mipmap: true);
                    if (texture != null)
                    {
                        texture = ConvertToPremultipliedAlpha(texture);
                        _overlayTextures[texturePath] = texture;
                        _ownedOverlayTextures.Add(texture);
                        return texture;
                    }
                }
            }
            catch { /* silently ignore */ }

            // The failure is cached as null, so later calls skip all three routes for this path.
            _overlayTextures[texturePath] = null!;
            return null;
        }
    }

    /// <summary>
    /// Gets the map background texture.
    /// </summary>
    public Texture2D? GetBackgroundTexture()
    {
        // Only a non-null background path is looked up. It then resolves like any overlay,
        // including the forwarding to a published worker.
        if (_currentMap?.Background?.TexturePath == null)
            return null;

        return GetOverlayTexture(_currentMap.Background.TexturePath);
    }

    /// <summary>
    /// Checks if a tile position is walkable.
    /// </summary>
    public bool IsWalkable(int x, int y)
    {
        // Without a map, every tile counts as not walkable.
        return _currentMap?.Walkable.IsWalkable(x, y) ?? false;
    }

    /// <summary>
    /// Gets the walkable cell data at the specified position.
    /// </summary>
    public WalkableCell GetWalkableCell(int x, int y)
    {
        // Without a map, the caller gets a cell marked NoAccess rather than null.
        return _currentMap?.Walkable.GetCell(x, y) ?? new WalkableCell { NoAccess = true };
    }

    /// <summary>
    /// Gets the total number of teleports in the map.
    /// </summary>
    public int GetTeleportCount()
    {
        return _currentMap?.Teleports.Teleports.Count ?? 0;
    }
    
    /// <summary>
    /// Gets a teleport at a given position.
    /// Returns the closest teleport within 2 pixels of the specified position.
    /// </summary>
    /// <param name="x">X coordinate in map pixels.</param>
    /// <param name="y">Y coordinate in map pixels.</param>
    /// <returns>The teleport in the current map, or null if none found.</returns>
    public Teleport? GetTeleportAt(int x, int y)
    {
        if (_currentMap == null)
            return null;

        Teleport? closest = null;
        float closestDist = float.MaxValue;

        foreach (var teleport in _currentMap.Teleports.Teleports)
        {
            if (!teleport.Enabled)
                continue;

            // Distance is measured to the rectangle's centre and kept squared, so dist <= 4 means
            // within 2 pixels. Example: X=10, Y=10, size 4x4 gives centre (12,12). A query at
            // (13,13) gives 2 and matches; (14,13) gives 5 and does not.
            float centerX = (float)teleport.X + (float)teleport.Width / 2f;
            float centerY = (float)teleport.Y + (float)teleport.Height / 2f;

            float dx = (float)x - centerX;
            float dy = (float)y - centerY;
            float dist = (dx * dx) + (dy * dy);
            // The strict < keeps the first teleport on a tie; disabled teleports were already
            // skipped above.
            if (dist <= 4f && dist < closestDist)
            {
                closest = teleport;
                closestDist = dist;
            }
        }

        return closest;
    }

    /// <summary>
    /// Gets the sound regions at a specific position.
    /// Returns regions that contain the position, or an empty enumerator if none found.
    /// </summary>
    /// <param name="x">X coordinate in map pixels.</param>
    /// <param name="y">Y coordinate in map pixels.</param>
    /// <returns>An enumerator of sound regions containing the position.</returns>
    public IEnumerable<SoundRegion> GetSoundRegionsAt(int x, int y)
    {
        // This is an iterator method, so the null check and the scan run when the caller
        // enumerates, against whatever map is current at that moment.
        if (_currentMap == null)
            yield break;

        foreach (var region in _currentMap.Sounds.Regions)
        {
            int dx = x - region.X;
            int dy = y - region.Y;
            int distSquared = dx * dx + dy * dy;
            // Inclusive circle test on squared integers. Example: a region at (0,0) with radius 5
            // contains (3,4), since 9 + 16 = 25 <= 25, but not (4,4), which gives 32.
            int radiusSquared = region.Radius * region.Radius;

            if (distSquared <= radiusSquared)
            {
                yield return region;
            }
        }
    }

    /// <summary>
    /// Queues one upload per tileset, or one per page when a JSON page manifest is found. Nothing
    /// is loaded here; textures, page lists and corrected dimensions appear only when AdvanceLoad
    /// runs the queued actions.
    /// </summary>
    private void LoadTilesetTextures()
    {
        if (_currentMap == null) return;

        MapLog($"Queueing {_currentMap.Tilesets.Count} tilesets (staged)");

        foreach (var tileset in _currentMap.Tilesets)
        {
            // A tileset without a texture path gets no entry, so its lookups return null.
            if (string.IsNullOrEmpty(tileset.TexturePath))
            {
                MapLog($"  Tileset '{tileset.Id}': SKIPPED (empty TexturePath)");
                continue;
            }

            // Normalise the map's texture path into a Content-rooted asset name.
            string tsAssetName = NormalizeTilesetPath(tileset.TexturePath);

            // When a tileset has a JSON page manifest, queue every physical page.
            string jsonAsset = tsAssetName + ".json";
            bool isMultiPage = false;
            // If the manifest has no pages array or fails to parse, TryQueueMultiPageTileset
            // returns false and the tileset falls back to a single texture at tsAssetName.
            if (GameContentManager.FileExists(jsonAsset))
            {
                // Queue page uploads one at a time.
                isMultiPage = TryQueueMultiPageTileset(tileset, tsAssetName, jsonAsset);
            }

            if (!isMultiPage)
            {
                var t = tileset;
                var asset = tsAssetName;
                EnqueueTextureLoad(asset, overlay: false, upload: () =>
                {
                    try
                    {
                        // The texture is loaded and stored before the size check. If TileWidth or
                        // TileHeight is zero, the division below throws after the texture is
                        // stored; the catch logs it, and PageInfos and the page list stay unset.
                        var tex = _content.Load<Texture2D>(asset);
                        _tilesetTextures[t.Id] = tex;

                        // Reconcile metadata with the actual texture size.
                        int actualCols = Math.Max(1, tex.Width / t.TileWidth);
                        int actualRows = Math.Max(1, tex.Height / t.TileHeight);
                        if (actualCols != t.Columns || actualRows != t.Rows)
                        {
                            LogFile.Write(
                                $"[MapLoader] Tileset '{t.Id}': metadata says {t.Columns}x{t.Rows} but texture fits {actualCols}x{actualRows} — using actual dimensions");
                            t.Columns = actualCols;
                            t.Rows = actualRows;
                        }

                        LogFile.Write($"[MapLoader] Loaded tileset '{t.Id}': {asset} ({tex.Width}x{tex.Height}px, {tex.Format})");
                        // A one-entry PageInfos and page list give single-texture tilesets the
                        // same shape as multi-page ones.
                        t.PageInfos = new List<TilesetPageInfo>
                        {
                            new() { Name = asset, Columns = t.Columns, Rows = t.Rows }
                        };
                        _tilesetPageTextures[t.Id] = new List<Texture2D> { tex };
                    }
                    catch (Exception ex)
                    {
                        LogFile.Write($"[MapLoader] ERROR: Failed to load tileset '{t.Id}' at '{asset}': {ex.Message}");
                    }
                });
            }
        }

        LogFile.Write($"[MapLoader] Queued tileset texture ops: {_pendingLoadOps.Count} pending");
    }

    /// <summary>
    /// Runs one step of staged loading and returns whether operations remain. Each call does one
    /// kind of work, in this priority: discard a broken published preparation, retire one
    /// prepared-content asset, dispose one retiring overlay texture, wait on an unready prepared
    /// texture, or run uploads.
    /// </summary>
    public bool AdvanceLoad(float timeBudgetMs = 4f)
    {
        var preparation = _publishedPreparation;
        // A provider change, or a texture task that faulted or was cancelled, discards the
        // published destination. Everything is unloaded and false is returned, the same value as
        // for an empty queue.
        if (preparation != null && (preparation._preparationProvider != GameContentManager.Provider
            || preparation._texturePreparation?.IsFaulted == true
            || preparation._texturePreparation?.IsCanceled == true))
        {
            LogFile.Write("[MapLoader] Map texture preparation was interrupted; discarding the incomplete destination.");
            UnloadMap();
            return false;
        }
        // Retirement uses up the whole call; no upload runs when an asset was retired.
        if (_preparedContent?.RetireOne() == true)
            return _pendingLoadOps.Count > 0;
        if (_retiringOverlayTextures.TryDequeue(out var retiring))
        {
            retiring.Dispose();
            return _pendingLoadOps.Count > 0;
        }
        if (_pendingLoadOps.Count == 0)
            return false;
        // The queue head is a native action whose data the background task has not finished.
        // Returning true without running it keeps FIFO order, and the caller polls again.
        if (_publishedPreparation?._nativeReadiness.TryGetValue(_pendingLoadOps.Peek(), out var readiness) == true
            && !readiness.Ready)
            return true;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var uploads = 0;
        // The do/while runs at least one operation even with a zero budget. Without a published
        // worker it continues until the queue empties or the elapsed whole milliseconds reach the
        // budget. Example: with a 4 ms budget and 1.5 ms uploads, elapsed reads 1, then 3, then 4,
        // so the loop stops after three. With a published worker, the uploads < 1 test ends the
        // loop after one.
        do
        {
            _pendingLoadOps.Dequeue()();
            if (_publishedPreparation != null)
                _ = MapTextureResidency;
            // A prepared map submits one texture operation per call, then yields.
            uploads++;
        }
        while (_pendingLoadOps.Count > 0 && sw.ElapsedMilliseconds < timeBudgetMs
            && (_publishedPreparation == null || uploads < 1));
        if (_pendingLoadOps.Count == 0)
        {
            var residency = MapTextureResidency;
            LogFile.Write($"[MapLoader] AdvanceLoad: queue drained, map ready; " +
                $"resident={residency.Resident}, retiring={residency.Retiring}, " +
                $"bytes={residency.Bytes}, peakBytes={residency.PeakBytes}");
        }
        return _pendingLoadOps.Count > 0;
    }

    /// <summary>
    /// Reads a page manifest and queues one upload per page, then stores the page list, tile
    /// mapping and page texture list on the tileset immediately. Returns false when the manifest
    /// cannot be read, has no pages array, or throws while parsing, for example for a page without
    /// name, columns or rows. Uploads queued before such an exception stay queued.
    /// </summary>
    private bool TryQueueMultiPageTileset(MapTileset tileset, string assetName, string jsonRelativePath)
    {
        try
        {
            // Read JSON via GameContentManager.
            string? jsonText = GameContentManager.ReadText(jsonRelativePath);
            if (jsonText == null)
            {
                LogFile.Write($"[MapLoader] ERROR: Failed to read tileset JSON: {jsonRelativePath}");
                return false;
            }

            using var jsonDoc = System.Text.Json.JsonDocument.Parse(jsonText);
            var root = jsonDoc.RootElement;

            if (!root.TryGetProperty("pages", out var pagesElement)
                || pagesElement.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                MapLog($"    JSON found but no 'pages' array - using legacy sparse format");
                return false; // Caller falls back to single-page load.
            }

            var pages = new List<TilesetPageInfo>();
            var pageTextures = new List<Texture2D>();

            foreach (var pageEl in pagesElement.EnumerateArray())
            {
                string name = pageEl.GetProperty("name").GetString() ?? "";
                int columns = pageEl.GetProperty("columns").GetInt32();
                int rows = pageEl.GetProperty("rows").GetInt32();

                // The index is taken before the page is added, so it matches the page's position
                // in the manifest.
                int pageIndex = pages.Count;
                bool isFirst = pageIndex == 0;
                pages.Add(new TilesetPageInfo { Name = name, Columns = columns, Rows = rows });

                // Defer the actual texture load so each page gets its own load step.
                var capturedTileset = tileset;
                var capturedPageName = name;
                var capturedPageColumns = columns;
                var capturedPageRows = rows;
                var capturedPageIndex = pageIndex;
                var capturedIsFirstPage = isFirst;
                var capturedPages = pages;
                // Both lists are shared by every page closure. pages is the same object assigned
                // to PageInfos below, so later dimension corrections show through it. Textures are
                // appended in upload order, so the texture list lines up with page indices only
                // while every earlier page load succeeds.
                var capturedPageTextures = pageTextures;

                EnqueueTextureLoad(capturedPageName, overlay: false, upload: () =>
                {
                    try
                    {
                        var tex = _content.Load<Texture2D>(capturedPageName);
                        capturedPageTextures.Add(tex);
                        // Page 0 doubles as the tileset's main texture for GetTilesetTexture.
                        if (capturedIsFirstPage)
                            _tilesetTextures[capturedTileset.Id] = tex;
                        // Reconcile page metadata with the actual texture size.
                        int actualCols = Math.Max(1, tex.Width / capturedTileset.TileWidth);
                        int actualRows = Math.Max(1, tex.Height / capturedTileset.TileHeight);
                        if (actualCols != capturedPageColumns || actualRows != capturedPageRows)
                        {
                            LogFile.Write(
                                $"[MapLoader] Page '{capturedPageName}': JSON says {capturedPageColumns}x{capturedPageRows} but texture fits {actualCols}x{actualRows} — using actual");
                            // Replaces the list entry rather than mutating it; the new object
                            // carries the counts derived from the texture size.
                            capturedPages[capturedPageIndex] = new TilesetPageInfo
                            {
                                Name = capturedPageName,
                                Columns = actualCols,
                                Rows = actualRows,
                            };
                        }
                        MapLog($"    Loaded page '{capturedPageName}': {tex.Width}x{tex.Height}px");
                    }
                    catch (Exception ex)
                    {
                        LogFile.Write($"[MapLoader] ERROR: Failed to load page texture '{capturedPageName}': {ex.Message}");
                    }
                });
            }

            // Parse tile mapping dictionary.
            var tileMapping = new Dictionary<int, TilePageLocation>();
            // tiles maps an original tile index to a page and a packed position; a repeated
            // originalIndex keeps the last entry. Without a tiles array the mapping stays empty.
            if (root.TryGetProperty("tiles", out var tilesElement)
                && tilesElement.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var tileEl in tilesElement.EnumerateArray())
                {
                    int originalIndex = tileEl.GetProperty("originalIndex").GetInt32();
                    int page = tileEl.GetProperty("page").GetInt32();
                    int packedIndex = tileEl.GetProperty("packedIndex").GetInt32();

                    tileMapping[originalIndex] = new TilePageLocation
                    {
                        Page = page,
                        PackedIndex = packedIndex,
                    };
                }
            }

            tileset.PageInfos = pages;
            tileset.TilePageMapping = tileMapping;
            _tilesetPageTextures[tileset.Id] = pageTextures;

            // tileSize only feeds the log line and falls back to TileWidth when absent.
            int tileSize = root.TryGetProperty("tileSize", out var ts) ? ts.GetInt32() : tileset.TileWidth;
            LogFile.Write($"[MapLoader] Loaded multi-page tileset '{tileset.Id}': {pages.Count} pages, {tileMapping.Count} tile mappings, tileSize={tileSize}");
            MapLog($"    SUCCESS (multi-page): {pages.Count} pages, {tileMapping.Count} tile mappings");
            return true;
        }
        catch (Exception ex)
        {
            LogFile.Write($"[MapLoader] ERROR: Failed to parse multi-page tileset JSON '{jsonRelativePath}': {ex.Message}");
            MapLog($"    FAILED to parse JSON: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Normalise a texture path the map declares into a ContentManager
    /// asset name rooted at "Content/".
    ///
    /// Accepts:
    ///   "Content/Tilesets/Town/Default"    -> "Tilesets/Town/Default"
    ///   "Tilesets/Town/Default"            -> "Tilesets/Town/Default"
    ///   "Town/Default"                     -> "Tilesets/Town/Default"
    ///   "Tilesets\ani\Town_ani_bottom1"    -> "Tilesets/Town_ani_bottom1"
    /// </summary>
    private static string NormalizeTilesetPath(string raw)
    {
        // Null, empty or whitespace input is returned unchanged.
        if (string.IsNullOrWhiteSpace(raw)) return raw;

        // Separators are unified first, so the prefix tests and the split below see only slashes.
        // Town/Default lacks the Tilesets root and gains it, after any leading slash is trimmed.
        string normalized = raw.Replace('\\', '/');

        // Strip leading "Content/" if the map author wrote it.
        if (normalized.StartsWith("Content/", StringComparison.OrdinalIgnoreCase))
            normalized = normalized.Substring("Content/".Length);

        // Ensure Tilesets/ root (the maps sometimes omit it).
        if (!normalized.StartsWith("Tilesets/", StringComparison.OrdinalIgnoreCase))
            normalized = "Tilesets/" + normalized.TrimStart('/');

        // Drop the "ani" sub-directory some .map files use; those sheets
        // live directly under Tilesets/.
        var parts = normalized.Split('/');
        // Only a second segment named ani is removed, and only when something follows it. Trace:
        // Tilesets\ani\Town_ani_bottom1 becomes Tilesets/ani/Town_ani_bottom1, splits into
        // Tilesets, ani, Town_ani_bottom1, and is rebuilt as Tilesets/Town_ani_bottom1. A
        // lowercase tilesets/ prefix passes the earlier case-insensitive test and is rewritten as
        // Tilesets/ here.
        if (parts.Length >= 3
            && parts[0].Equals("Tilesets", StringComparison.OrdinalIgnoreCase)
            && parts[1].Equals("ani", StringComparison.OrdinalIgnoreCase))
        {
            normalized = "Tilesets/" + string.Join("/", parts.Skip(2));
        }

        return normalized;
    }

    /// <summary>
    /// Strips residual magenta key-color and near-transparent pixels from a tileset texture.
    /// Only RGBA8888 textures are patched in place; DXT textures are passed to the
    /// texture loader's premultiply step and other formats are returned unchanged.
    /// </summary>
    private Texture2D StripMagentaFringe(Texture2D texture)
    {
        // Width and height are the base level's, so only that level is read and rewritten.
        int w = texture.Width;
        int h = texture.Height;

        // Only RGBA8888 is practical to rewrite directly.
        Color[]? data = null;
        if (texture.Format == SurfaceFormat.Color)
        {
            data = new Color[w * h];
            texture.GetData(data);
        }
        else if (texture.Format == SurfaceFormat.Dxt1
              || texture.Format == SurfaceFormat.Dxt3
              || texture.Format == SurfaceFormat.Dxt5)
        {
            _textureLoader ??= new TextureLoader(_graphicsDevice);
            return _textureLoader.EnsurePremultiplied(texture, false);
        }
        else
        {
            // Other formats are returned unchanged.
            return texture;
        }

        int fixedCount = 0;
        // Example: (230, 40, 220, 255) matches the magenta test and becomes transparent. (10, 10,
        // 10, 20) is near-transparent and is also cleared. (10, 10, 10, 0) is left alone because A
        // = 0 fails A > 0.
        for (int i = 0; i < data.Length; i++)
        {
            var c = data[i];
            // Magenta key color, with some tolerance.
            if (c.R > 200 && c.G < 60 && c.B > 200)
            {
                data[i] = Color.Transparent;
                fixedCount++;
            }
            // Near-transparent fringe.
            else if (c.A > 0 && c.A < 32)
            {
                data[i] = Color.Transparent;
                fixedCount++;
            }
        }

        // SetData runs only when something changed, so a clean texture costs one read and no
        // upload.
        if (fixedCount > 0)
        {
            texture.SetData(data);
            LogFile.Write($"[MapLoader] Stripped {fixedCount} magenta fringe pixels from tileset ({w}x{h})");
        }

        return texture;
    }

    /// <summary>
    /// Loads all coverset textures for the current map from OverlayInfo.
    /// </summary>
    private void LoadCoversetTextures()
    {
        // Queues page uploads for each coverset in the map's list, reading its JSON atlas first.
        // Metadata is applied immediately; only textures wait for the queue. In preparation mode,
        // LoadSingleCoverset reuses this method by swapping the list for a one-item list.
        if (_currentMap == null)
            return;

        var coversets = _currentMap.Overlays.Coversets;
        if (coversets.Count == 0)
            return;

        LogFile.Write($"[MapLoader] Queueing {coversets.Count} coversets (staged)");
        MapLog($"Queueing {coversets.Count} coversets (staged)");

        foreach (var coverset in coversets)
        {
            if (string.IsNullOrEmpty(coverset.TexturePath))
            {
                LogFile.Write($"[MapLoader] Coverset '{coverset.Id}': SKIPPED (empty TexturePath)");
                continue;
            }

            var texturePath = coverset.TexturePath;

            // Parse the JSON atlas metadata first; page textures are queued.
            var jsonPath = texturePath + ".json";

            LogFile.Write($"[MapLoader] Queueing coverset '{coverset.Id}': {texturePath}");
            var pages = new List<Texture2D>();
            bool hasMetadata = false;
            if (GameContentManager.FileExists(jsonPath))
            {
                try
                {
                    string? json = GameContentManager.ReadText(jsonPath);
                    if (json == null) { LogFile.Write($"[MapLoader] ERROR: Failed to read coverset JSON: {jsonPath}"); }
                    var jsonData = json != null ? System.Text.Json.JsonSerializer.Deserialize<CoversetJsonData>(json) : null;

                    // Deserialized data overwrites the definition's atlas size and replaces its
                    // cover list, so cover entries from the map are discarded when JSON is
                    // present. The lookup built next uses the default comparer and matches names
                    // case-sensitively, whereas LoadSingleCoverset builds its lookups ignoring
                    // case.
                    if (jsonData != null)
                    {
                        // Update definition with JSON data
                        coverset.AtlasWidth = jsonData.AtlasWidth;
                        coverset.AtlasHeight = jsonData.AtlasHeight;
                        coverset.Covers.Clear();
                        foreach (var cover in jsonData.Covers)
                        {
                            coverset.Covers.Add(new CoverInfo
                            {
                                Name = cover.Name,
                                PageIndex = cover.Page,
                                AtlasX = cover.AtlasX,
                                AtlasY = cover.AtlasY,
                                Width = cover.Width,
                                Height = cover.Height,
                                HotspotX = cover.HotspotX,
                                HotspotY = cover.HotspotY,
                                OverlapX = cover.OverlapX,
                                OverlapY = cover.OverlapY
                            });
                        }
                        _coversetData[coverset.Id] = new CoversetData
                        {
                            Definition = coverset,
                            CoverLookup = coverset.Covers.ToDictionary(c => c.Name, c => c)
                        };

                        // Handle multi-page coversets
                        if (jsonData.Pages.Count > 0)
                        {
                            // Multi-page atlas: load all pages
                            LogFile.Write($"[MapLoader] Loaded coverset JSON: {coverset.Covers.Count} covers, {jsonData.Pages.Count} pages");

                            // Compute directory prefix so the pages resolve via
                            // the same Content/-rooted name as the JSON itself.
                            string dirPrefix = Path.GetDirectoryName(texturePath)?.Replace('\\', '/') ?? "";

                            foreach (var page in jsonData.Pages)
                            {
                                // Defer each page load to its own load step.
                                var capturedPageList = pages;
                                // Pages resolve next to the texture. Example: texturePath
                                // Coversets/Forest/forest with page forest_0 gives
                                // Coversets/Forest/forest_0. A texturePath with no directory uses
                                // the page name as it is.
                                var capturedPagePath = string.IsNullOrEmpty(dirPrefix) ? page.Name : dirPrefix + "/" + page.Name;
                                EnqueueTextureLoad(capturedPagePath, overlay: false, upload: () =>
                                {
                                    try
                                    {
                                        var tex = _content.Load<Texture2D>(capturedPagePath);
                                        capturedPageList.Add(tex);
                                        LogFile.Write($"[MapLoader] Loaded coverset page '{capturedPagePath}': {tex.Width}x{tex.Height}px");
                                    }
                                    catch (Exception ex)
                                    {
                                        LogFile.Write($"[MapLoader] ERROR: Failed to load coverset page '{capturedPagePath}': {ex.Message}");
                                    }
                                });
                                // hasMetadata becomes true only when at least one page was queued,
                                // so JSON with an empty pages array still takes the single-texture
                                // fallback below.
                                hasMetadata = true;
                            }
                        }
                        else
                        {
                            // Single-page atlas
                            LogFile.Write($"[MapLoader] Loaded coverset JSON: {coverset.Covers.Count} covers, {coverset.AtlasWidth}x{coverset.AtlasHeight}px (single page)");
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogFile.Write($"[MapLoader] ERROR: Failed to parse coverset JSON '{jsonPath}': {ex.Message}");
                }
            }
            else
            {
                LogFile.Write($"[MapLoader] WARNING: Coverset JSON not found: {jsonPath}");
            }

            // Fall back to single-page texture if no page metadata was used.
            if (!hasMetadata)
            {
                // TryAdd keeps an entry already built from JSON. Otherwise the lookup is built
                // from the covers the map itself declared.
                _coversetData.TryAdd(coverset.Id, new CoversetData
                {
                    Definition = coverset,
                    CoverLookup = coverset.Covers.ToDictionary(c => c.Name, c => c)
                });
                var capturedAssetName = texturePath;
                var capturedPageList = pages;
                var capturedCoversetId = coverset.Id;
                EnqueueTextureLoad(capturedAssetName, overlay: false, upload: () =>
                {
                    try
                    {
                        var tex = _content.Load<Texture2D>(capturedAssetName);
                        capturedPageList.Add(tex);
                        LogFile.Write($"[MapLoader] Loaded coverset texture '{capturedCoversetId}': {tex.Width}x{tex.Height}px");
                    }
                    catch (Exception ex)
                    {
                        LogFile.Write($"[MapLoader] ERROR: Failed to load coverset texture '{capturedAssetName}': {ex.Message}");
                    }
                });
            }

            // The list is registered before any upload runs and is the same object the closures
            // fill, so GetCoverTexture returns null for a cover until its page has loaded.
            _coversetPageTextures[coverset.Id] = pages;
        }

        LogFile.Write($"[MapLoader] Queued coverset texture ops: {_pendingLoadOps.Count} pending total (incl. tilesets)");
    }

    /// <summary>
    /// Gets all texture pages for a coverset by ID.
    /// Returns null if coverset not found.
    /// </summary>
    public List<Texture2D>? GetCoversetPageTextures(string coversetId)
    {
        return _coversetPageTextures.TryGetValue(coversetId, out var pages) ? pages : null;
    }

    /// <summary>
    /// Gets the texture pages for a coverset by index.
    /// </summary>
    public List<Texture2D>? GetCoversetPageTextures(int coversetIndex)
    {
        if (_currentMap == null || coversetIndex < 0 || coversetIndex >= _currentMap.Overlays.Coversets.Count)
            return null;

        var coverset = _currentMap.Overlays.Coversets[coversetIndex];
        return GetCoversetPageTextures(coverset.Id);
    }

    /// <summary>
    /// Gets the texture page for a specific cover within a coverset.
    /// </summary>
    public Texture2D? GetCoverTexture(string coversetId, string coverName)
    {
        var cover = GetCoverInfo(coversetId, coverName);
        if (cover == null)
            return null;

        var pages = GetCoversetPageTextures(coversetId);
        // The page index is checked against the pages loaded so far; a page that failed or has not
        // uploaded yet gives null rather than an exception.
        if (pages == null || cover.PageIndex < 0 || cover.PageIndex >= pages.Count)
            return null;

        return pages[cover.PageIndex];
    }

    /// <summary>
    /// Gets the texture page for a specific cover within a coverset by index.
    /// </summary>
    public Texture2D? GetCoverTexture(int coversetIndex, string coverName)
    {
        if (_currentMap == null || coversetIndex < 0 || coversetIndex >= _currentMap.Overlays.Coversets.Count)
            return null;

        var coverset = _currentMap.Overlays.Coversets[coversetIndex];
        return GetCoverTexture(coverset.Id, coverName);
    }

    /// <summary>
    /// Gets cover information by name.
    /// </summary>
    public CoverInfo? GetCoverInfo(string coversetId, string coverName)
    {
        // Whether the name match ignores case depends on which loader built the entry:
        // LoadCoversetTextures or LoadSingleCoverset.
        if (_coversetData.TryGetValue(coversetId, out var data) &&
            data.CoverLookup.TryGetValue(coverName, out var cover))
        {
            return cover;
        }
        return null;
    }

    /// <summary>
    /// Gets cover information by name for a specific coverset index.
    /// </summary>
    public CoverInfo? GetCoverInfo(int coversetIndex, string coverName)
    {
        if (_currentMap == null || coversetIndex < 0 || coversetIndex >= _currentMap.Overlays.Coversets.Count)
            return null;

        var coverset = _currentMap.Overlays.Coversets[coversetIndex];
        return GetCoverInfo(coverset.Id, coverName);
    }

    private void LoadOverlayTextures()
    {
        // Resolution comes first. Overlays that a library coverset covers lose their TexturePath
        // there, so they are drawn from coverset pages and skipped by the collection below.
        if (_currentMap == null) return;

        // First, resolve any overlays with texture paths to use coversets instead
        ResolveOverlaysToCoversets();

        // Collect unique texture paths used by overlays
        var texturePaths = new HashSet<string>();

        // Add background texture if present
        if (!string.IsNullOrEmpty(_currentMap.Background.TexturePath))
        {
            // The HashSet uses the default case-sensitive comparer, so each distinct spelling is
            // queued once. The background is collected like any other overlay path.
            texturePaths.Add(_currentMap.Background.TexturePath);
        }

        // Add overlay tile textures
        foreach (var overlay in _currentMap.Overlays.Items)
        {
            // Only load texture path if overlay doesn't use a coverset
            if (overlay.CoversetIndex < 0 && !string.IsNullOrEmpty(overlay.TexturePath))
                texturePaths.Add(overlay.TexturePath);
        }

        // Add animated overlay textures
        foreach (var overlay in _currentMap.AnimatedOverlays.Items)
        {
            // Unlike static overlays, animated overlays are added whenever they still have a path,
            // whatever their CoversetIndex.
            if (!string.IsNullOrEmpty(overlay.TexturePath))
                texturePaths.Add(overlay.TexturePath);
        }

        // Load overlay textures through the content loader first, with raw
        // content as a fallback.
        foreach (var texturePath in texturePaths)
        {
            var capturedPath = texturePath;
            // overlay: true marks the path for raw-pixel preparation in a worker. On upload, if
            // every texture route returns null, one more attempt maps the path to a library
            // coverset, which can add that coverset to the map mid-load.
            EnqueueTextureLoad(capturedPath, overlay: true, upload: () =>
            {
                if (GetOverlayTexture(capturedPath) != null) return;

                // Otherwise try to resolve the texture through a library coverset.
                if (TryResolveCoversetFromPath(capturedPath))
                {
                    LogFile.Write($"[MapLoader] Resolved overlay texture '{capturedPath}' from coverset");
                    return;
                }

                LogFile.Write($"[MapLoader] Failed to load overlay texture '{capturedPath}' through XNB, raw content or editor fallbacks");
            });
        }

        LogFile.Write($"[MapLoader] Queued overlay texture ops: {_pendingLoadOps.Count} pending total (incl. tilesets + coversets)");
    }

    /// <summary>
    /// Attempts to resolve a texture path to use a coverset from the global library.
    /// </summary>
    private bool TryResolveCoversetFromPath(string texturePath)
    {
        // Returns true when the path maps to a coverset that is now usable. A coverset already on
        // the map counts only if its data is registered. A newly added one counts once it has been
        // appended and LoadSingleCoverset has run, whether or not its pages loaded.
        if (string.IsNullOrEmpty(texturePath) || _globalCoverLibrary == null || _currentMap == null)
            return false;

        if (!_globalCoverLibrary.TryResolveTexturePath(texturePath, out var location) || location == null)
            return false;

        // Check if this coverset is already in the map
        int existingIndex = _currentMap.Overlays.Coversets.FindIndex(c =>
            c.Id.Equals(location.CoversetId, StringComparison.OrdinalIgnoreCase));

        if (existingIndex >= 0)
        {
            // Already loaded, texture should be available
            return _coversetData.ContainsKey(location.CoversetId);
        }

        // Need to add and load this coverset
        var coverset = _globalCoverLibrary.GetCoversetDefinition(location.CoversetId);
        if (coverset == null)
            return false;

        // The coverset is appended at the end, so the coverset indices that overlays already hold
        // stay valid.
        _currentMap.Overlays.Coversets.Add(coverset);
        int newIndex = _currentMap.Overlays.Coversets.Count - 1;

        LogFile.Write($"[MapLoader] Dynamically added coverset '{location.CoversetId}' at index {newIndex}");

        // Load this coverset's textures and metadata
        LoadSingleCoverset(coverset);

        return true;
    }

    /// <summary>
    /// Loads a single coverset's textures and metadata.
    /// This is used for dynamically added coversets after initial load.
    /// </summary>
    private void LoadSingleCoverset(Core.Maps.CoversetDefinition coverset)
    {
        // In preparation mode, the map's coverset list is swapped for a one-item list so
        // LoadCoversetTextures queues only this coverset through the staged path. The finally
        // block restores the original list even when queueing throws.
        if (_cpuPreparationMode)
        {
            var original = _currentMap!.Overlays.Coversets;
            try
            {
                _currentMap.Overlays.Coversets = new List<CoversetDefinition> { coverset };
                LoadCoversetTextures();
            }
            finally { _currentMap.Overlays.Coversets = original; }
            return;
        }

        // Outside preparation mode, pages load synchronously on the calling thread instead of
        // being queued.
        if (string.IsNullOrEmpty(coverset.TexturePath))
            return;

        var texturePath = coverset.TexturePath;
        var jsonPath = texturePath + ".json";
        LogFile.Write($"[MapLoader] Loading coverset '{coverset.Id}': {texturePath}");

        var pages = new List<Texture2D>();

        // Try JSON
        if (GameContentManager.FileExists(jsonPath))
        {
            try
            {
                string? json = GameContentManager.ReadText(jsonPath);
                // If the JSON read yields null, the method returns outright and skips the
                // single-texture fallback.
                if (json == null) { LogFile.Write($"[MapLoader] ERROR: Failed to read coverset JSON: {jsonPath}"); return; }
                var jsonData = System.Text.Json.JsonSerializer.Deserialize<CoversetJsonData>(json);
                // Unlike LoadCoversetTextures, this path keeps the definition's own covers and
                // atlas size and takes only page names from the JSON; lookups here ignore case.
                // JSON with no pages goes to the single-texture fallback.
                if (jsonData != null && jsonData.Pages.Count > 0)
                {
                    _coversetData[coverset.Id] = new CoversetData
                    {
                        Definition = coverset,
                        CoverLookup = coverset.Covers.ToDictionary(c => c.Name, c => c, StringComparer.OrdinalIgnoreCase)
                    };

                    string dirPrefix = Path.GetDirectoryName(texturePath)?.Replace('\\', '/') ?? "";

                    foreach (var page in jsonData.Pages)
                    {
                        try
                        {
                            string assetName = string.IsNullOrEmpty(dirPrefix) ? page.Name : dirPrefix + "/" + page.Name;
                            var tex = _content.Load<Texture2D>(assetName);
                            pages.Add(tex);
                            LogFile.Write($"[MapLoader] Loaded coverset page '{assetName}': {tex.Width}x{tex.Height}px");
                        }
                        catch (Exception ex)
                        {
                            LogFile.Write($"[MapLoader] ERROR: Failed to load coverset page '{page.Name}': {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogFile.Write($"[MapLoader] ERROR: Failed to parse coverset JSON '{jsonPath}': {ex.Message}");
            }
        }

        // Fallback: single-page texture
        if (pages.Count == 0)
        {
            try
            {
                var tex = _content.Load<Texture2D>(texturePath);
                pages.Add(tex);
                LogFile.Write($"[MapLoader] Loaded coverset texture '{coverset.Id}': {tex.Width}x{tex.Height}px");

                _coversetData[coverset.Id] = new CoversetData
                {
                    Definition = coverset,
                    CoverLookup = coverset.Covers.ToDictionary(c => c.Name, c => c, StringComparer.OrdinalIgnoreCase)
                };
            }
            catch (Exception ex)
            {
                LogFile.Write($"[MapLoader] ERROR: Failed to load coverset texture '{texturePath}': {ex.Message}");
            }
        }

        // Pages are registered only if at least one loaded, so for a failed coverset
        // GetCoversetPageTextures returns null.
        if (pages.Count > 0)
        {
            _coversetPageTextures[coverset.Id] = pages;
        }
    }

    /// <summary>
    /// Resolves overlays to use coversets instead of individual texture paths.
    /// </summary>
    private void ResolveOverlaysToCoversets()
    {
        if (_currentMap == null)
            return;

        int resolvedCount = 0;

        foreach (var overlay in _currentMap.Overlays.Items)
        {
            // Only overlays with no coverset and a path are candidates. On a match, clearing the
            // path is what excludes the overlay from texture queueing in LoadOverlayTextures.
            if (overlay.CoversetIndex < 0 && !string.IsNullOrEmpty(overlay.TexturePath))
            {
                // A miss leaves the overlay unchanged. A hit may append a library coverset to the
                // map and load it; later overlays from the same coverset then find it by id.
                var (coversetIndex, coverName) = TryFindCoversetForOverlay(overlay.TexturePath);
                if (coversetIndex >= 0 && !string.IsNullOrEmpty(coverName))
                {
                    overlay.CoversetIndex = coversetIndex;
                    overlay.CoverName = coverName;
                    overlay.TexturePath = null; // Clear the texture path since we're using coverset

                    resolvedCount++;
                }
            }
        }

        if (resolvedCount > 0)
        {
            LogFile.Write($"[MapLoader] Resolved {resolvedCount} overlays to use coversets");
        }

        // Debug: Count how many coverset overlays we have now
        int coversetOverlays = _currentMap.Overlays.Items.Count(o => o.CoversetIndex >= 0);
        int textureOverlays = _currentMap.Overlays.Items.Count(o => !string.IsNullOrEmpty(o.TexturePath));
        LogFile.Write($"[OverlayDebug] Overlays total={_currentMap.Overlays.Items.Count}, using coversets={coversetOverlays}, using texturePath={textureOverlays}");

        // Output some sample overlays for debugging
        foreach (var overlay in _currentMap.Overlays.Items.Take(10))
        {
            LogFile.Write($"[OverlayDebug] X={overlay.X}, Y={overlay.Y}, " +
                $"CoversetIndex={overlay.CoversetIndex}, CoverName={overlay.CoverName ?? "null"}, " +
                $"TexturePath={overlay.TexturePath ?? "null"}, Offset=({overlay.OffsetX},{overlay.OffsetY})");
        }


        // Animated overlays are resolved after static ones, so coversets added for static overlays
        // are reused by index.
        ResolveAnimatedOverlaysToCoversets();
    }

    /// <summary>
    /// Resolves animated overlays to use coversets instead of individual texture paths.
    /// </summary>
    private void ResolveAnimatedOverlaysToCoversets()
    {
        if (_currentMap == null)
            return;

        int resolvedCount = 0;

        // Fix animated overlays that have texture paths by trying to find them in coversets
        foreach (var overlay in _currentMap.AnimatedOverlays.Items)
        {
            if (overlay.CoversetIndex < 0 && !string.IsNullOrEmpty(overlay.TexturePath))
            {
                var (coversetIndex, coverName) = TryFindCoversetForOverlay(overlay.TexturePath);
                if (coversetIndex >= 0 && !string.IsNullOrEmpty(coverName))
                {
                    overlay.CoversetIndex = coversetIndex;
                    overlay.CoverName = coverName;
                    overlay.TexturePath = null; // Clear the texture path since we're using coverset
                    resolvedCount++;
                }
            }
        }

        if (resolvedCount > 0)
        {
            LogFile.Write($"[MapLoader] Resolved {resolvedCount} animated overlays to use coversets");
        }

        // Debug: Count how many coverset animated overlays we have now
        int coversetOverlays = _currentMap.AnimatedOverlays.Items.Count(o => o.CoversetIndex >= 0);
        int textureOverlays = _currentMap.AnimatedOverlays.Items.Count(o => !string.IsNullOrEmpty(o.TexturePath));
        LogFile.Write($"[OverlayDebug] Animated overlays total={_currentMap.AnimatedOverlays.Items.Count}, using coversets={coversetOverlays}, using texturePath={textureOverlays}");

        // Output some sample animated overlays for debugging
        foreach (var overlay in _currentMap.AnimatedOverlays.Items.Take(10))
        {
            LogFile.Write($"[OverlayDebug] Animated: X={overlay.X}, Y={overlay.Y}, " +
                $"CoversetIndex={overlay.CoversetIndex}, CoverName={overlay.CoverName ?? "null"}, " +
                $"TexturePath={overlay.TexturePath ?? "null"}");
        }
    }

    /// <summary>
    /// Tries to find which coverset and cover an overlay texture belongs to.
    /// Returns (coversetIndex, coverName) or (-1, null) if not found.
    /// </summary>
    private (int coversetIndex, string? coverName) TryFindCoversetForOverlay(string texturePath)
    {
        // Returns the coverset's index in the map plus the cover name. An id already on the map,
        // compared ignoring case, is reused; otherwise the library definition is appended and
        // loaded, and its new index is returned. (-1, null) covers four cases: no map, no library,
        // an unresolved path, or an id the library has no definition for.
        if (string.IsNullOrEmpty(texturePath) || _currentMap == null || _globalCoverLibrary == null)
            return (-1, null);

        if (!_globalCoverLibrary.TryResolveTexturePath(texturePath, out var location) || location == null)
            return (-1, null);

        // Check if this coverset is already in the map
        int existingIndex = _currentMap.Overlays.Coversets.FindIndex(c =>
            c.Id.Equals(location.CoversetId, StringComparison.OrdinalIgnoreCase));

        if (existingIndex >= 0)
        {
            return (existingIndex, location.CoverInfo.Name);
        }

        // Need to add and load this coverset
        var coverset = _globalCoverLibrary.GetCoversetDefinition(location.CoversetId);
        if (coverset == null)
            return (-1, null);

        _currentMap.Overlays.Coversets.Add(coverset);
        int newIndex = _currentMap.Overlays.Coversets.Count - 1;

        LogFile.Write($"[MapLoader] Dynamically added coverset '{location.CoversetId}' at index {newIndex} for overlay resolution");

        // Load this coverset's textures and metadata
        LoadSingleCoverset(coverset);

        return (newIndex, location.CoverInfo.Name);
    }

    /// <summary>
    /// Adds a new coverset to the current map that is not already referenced.
    /// This is used when overlays reference textures from coversets not included
    /// in the map's Coversets list.
    /// </summary>
    /// <param name="coversetId">The coverset ID to add.</param>
    /// <returns>The new coverset index, or -1 if it could not be added.</returns>
    public int AddCoversetFromLibrary(string coversetId)
    {
        // Repeated calls with the same id, compared ignoring case, return the index from the first
        // call. The result is -1 when there is no map, no library, or no definition for the id.
        if (_currentMap == null || _globalCoverLibrary == null)
            return -1;

        // Check if already loaded
        int existingIndex = _currentMap.Overlays.Coversets.FindIndex(c =>
            c.Id.Equals(coversetId, StringComparison.OrdinalIgnoreCase));

        if (existingIndex >= 0)
            return existingIndex;

        // Add from library
        var coverset = _globalCoverLibrary.GetCoversetDefinition(coversetId);
        if (coverset == null)
            return -1;

        _currentMap.Overlays.Coversets.Add(coverset);
        int newIndex = _currentMap.Overlays.Coversets.Count - 1;

        LogFile.Write($"[MapLoader] AddCoversetFromLibrary: added '{coversetId}' at index {newIndex}");

        // Load this coverset's textures and metadata
        LoadSingleCoverset(coverset);

        return newIndex;
    }

    /// <summary>
    /// Converts a straight-alpha texture to premultiplied alpha for correct GPU blending.
    /// </summary>
    private Texture2D ConvertToPremultipliedAlpha(Texture2D source)
    {
        // Color textures are modified in place and the same object is returned. DXT textures are
        // read back, the source is disposed and a new uncompressed texture is returned, so callers
        // must keep only the returned reference.
        if (source.Format == SurfaceFormat.Color)
        {
            // RGBA8888 textures are premultiplied in place.
            TextureLoader.PremultiplyAlpha(source);
            return source;
        }

        // Decompress block-compressed textures into premultiplied RGBA8888
        var format = source.Format;
        int w = source.Width, h = source.Height;

        if (format == SurfaceFormat.Dxt1 || format == SurfaceFormat.Dxt3 || format == SurfaceFormat.Dxt5)
        {
            // Example: a 100x60 DXT1 texture has 25x15 = 375 blocks of 8 bytes, 3000 bytes for the
            // base level. DXT3 and DXT5 use 16 bytes per block.
            int blockBytes = format == SurfaceFormat.Dxt1 ? 8 : 16;
            int totalBlocks = Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4);
            var compressed = new byte[totalBlocks * blockBytes];
            source.GetData(compressed);
            source.Dispose();

            var pixels = DecompressDxt(compressed, w, h, format);
            // Premultiply
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = pixels[i];
                // Opaque pixels are left as they are; others scale RGB by A/255 with truncation.
                // Example: (200, 100, 50, 128) becomes (100, 50, 25, 128).
                if (c.A < 255)
                {
                    float a = c.A / 255f;
                    pixels[i] = new Color(
                        (byte)(c.R * a),
                        (byte)(c.G * a),
                        (byte)(c.B * a),
                        c.A);
                }
            }

            // The replacement texture has a single level because mipmap is false.
            var result = new Texture2D(_graphicsDevice, w, h, false, SurfaceFormat.Color);
            result.SetData(pixels);
            return result;
        }

        // Unknown format — return as-is
        return source;
    }

    // ===== DXT1/3/5 block decompression =====

    /// <summary>Decompresses DXT1/3/5 block-compressed data to Color[].</summary>
    private static Color[] DecompressDxt(byte[] data, int width, int height, SurfaceFormat format)
    {
        // Output is row-major, width times height. Block counts round up, so a 10x6 image uses 3x2
        // blocks, and the pixels of edge blocks that fall outside the image are skipped.
        var result = new Color[width * height];
        int blockCountX = Math.Max(1, (width + 3) / 4);
        int blockCountY = Math.Max(1, (height + 3) / 4);
        int offset = 0;

        for (int by = 0; by < blockCountY; by++)
        {
            for (int bx = 0; bx < blockCountX; bx++)
            {
                int alphaOffset = offset;
                int colorOffset = offset;
                // DXT3 and DXT5 blocks store 8 alpha bytes before the 8-byte colour block; DXT1
                // blocks hold colour only.
                if (format == SurfaceFormat.Dxt3 || format == SurfaceFormat.Dxt5)
                {
                    colorOffset = offset + 8; // Skip alpha block
                }

                // Read color block
                ushort c0 = (ushort)(data[colorOffset] | (data[colorOffset + 1] << 8));
                ushort c1 = (ushort)(data[colorOffset + 2] | (data[colorOffset + 3] << 8));

                Color[] colors = new Color[4];
                colors[0] = Rgb565ToColor(c0);
                colors[1] = Rgb565ToColor(c1);

                // Four-colour mode places two colours at thirds between the endpoints. DXT1 with
                // c0 <= c1, equal endpoints included, switches to three colours plus transparent
                // black at index 3. DXT3 and DXT5 always use four colours.
                if (c0 > c1 || format != SurfaceFormat.Dxt1)
                {
                    colors[2] = LerpColor(colors[0], colors[1], 1f / 3f);
                    colors[3] = LerpColor(colors[0], colors[1], 2f / 3f);
                }
                else
                {
                    colors[2] = LerpColor(colors[0], colors[1], 0.5f);
                    colors[3] = new Color(0, 0, 0, 0);
                }

                // Read index block (32 bits for DXT1/3, same for DXT5 color part)
                uint indices = (uint)(data[colorOffset + 4] |
                    (data[colorOffset + 5] << 8) |
                    (data[colorOffset + 6] << 16) |
                    (data[colorOffset + 7] << 24));

                // Write 4x4 block
                for (int py = 0; py < 4; py++)
                {
                    for (int px = 0; px < 4; px++)
                    {
                        int x = bx * 4 + px;
                        int y = by * 4 + py;
                        if (x >= width || y >= height)
                        {
                            // Pixels outside the image still consume their two index bits, so
                            // later pixels in the block stay aligned.
                            indices >>= 2;
                            continue;
                        }

                        // Indices take 2 bits per pixel, row by row, lowest bits first.
                        int idx = (int)(indices & 0x3);
                        indices >>= 2;

                        Color c = colors[idx];

                        // Handle alpha
                        if (format == SurfaceFormat.Dxt3)
                        {
                            // DXT3 stores 4 bits per pixel, low nibble first. Multiplying by 17
                            // maps 0-15 onto 0-255 (15 x 17 = 255).
                            int alphaBitIdx = py * 4 + px;
                            int rawAlpha = data[alphaOffset + alphaBitIdx / 2];
                            int alpha4 = alphaBitIdx % 2 == 0 ? (rawAlpha & 0xF) : (rawAlpha >> 4);
                            c.A = (byte)(alpha4 * 17);
                        }
                        else if (format == SurfaceFormat.Dxt5)
                        {
                            // DXT5 uses two endpoint bytes followed by 48 bits of 3-bit indices,
                            // read little-endian.
                            byte a0 = data[alphaOffset];
                            byte a1 = data[alphaOffset + 1];
                            ulong alphaBits = 0;
                            for (int b = 0; b < 6; b++)
                            {
                                alphaBits |= ((ulong)data[alphaOffset + 2 + b] << (b * 8));
                            }
                            int bitIdx = py * 4 + px;
                            int aIdx = (int)((alphaBits >> (bitIdx * 3)) & 0x7);

                            byte alpha;
                            // Example with a0 = 255 and a1 = 0: index 2 gives (6 x 255 + 1 x 0) /
                            // 7 = 218. When a0 <= a1, only six points are interpolated, and
                            // indices 6 and 7 are fixed at 0 and 255.
                            if (aIdx == 0) alpha = a0;
                            else if (aIdx == 1) alpha = a1;
                            else if (a0 > a1) alpha = (byte)(((8 - aIdx) * a0 + (aIdx - 1) * a1) / 7);
                            else
                            {
                                if (aIdx < 6) alpha = (byte)(((6 - aIdx) * a0 + (aIdx - 1) * a1) / 5);
                                else if (aIdx == 6) alpha = 0;
                                else alpha = 255;
                            }

                            c.A = alpha;
                        }

                        result[y * width + x] = c;
                    }
                }

                // Advances by one block: 8 bytes for DXT1, 16 otherwise.
                offset += format == SurfaceFormat.Dxt1 ? 8 : 16;
            }
        }

        return result;
    }

    private static Color Rgb565ToColor(ushort v)
    {
        // The 5-6-5 fields are scaled to 0-255 with rounding. Example: r = 16 gives (4080 + 15) /
        // 31 = 132, and the maxima 31 and 63 both give 255.
        int r = (v >> 11) & 0x1F;
        int g = (v >> 5) & 0x3F;
        int b = v & 0x1F;

        return new Color(
            (byte)((r * 255 + 15) / 31),
            (byte)((g * 255 + 31) / 63),
            (byte)((b * 255 + 15) / 31),
            (byte)255);
    }

    private static Color LerpColor(Color a, Color b, float t)
    {
        // The byte cast truncates. Example: endpoints 0 and 255 give 85 at t = 1/3 and 170 at t =
        // 2/3.
        return new Color(
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t),
            (byte)(a.A + (b.A - a.A) * t));
    }

    public void ClearOverlayTextureCache(string prefix)
    {
        // Forwards to a published worker, whose overlay dictionary this host shares.
        if (_publishedPreparation != null)
        {
            _publishedPreparation.ClearOverlayTextureCache(prefix);
            return;
        }
        // Prefixes match ignoring case. The keys are copied first because entries are removed
        // inside the loop. Only textures this instance owns are disposed; content-manager textures
        // are just dropped from the cache and stay loaded in their manager.
        foreach (var key in _overlayTextures.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            var texture = _overlayTextures[key];
            if (texture != null && _ownedOverlayTextures.Remove(texture))
                texture.Dispose();
            _overlayTextures.Remove(key);
            // In preparation mode the path is also marked, so the next lookup loads through the
            // ordinary route instead of from prepared data.
            if (_cpuPreparationMode)
                _editorReloadPaths.Add(key);
        }
    }
    public void Dispose()
    {
        // A second call returns at the flag. UnloadMap moves a published worker's owned textures
        // into the retiring queue, which is drained here all at once rather than one per
        // AdvanceLoad call, before the prepared content manager is disposed.
        if (_disposed) return;
        
        UnloadMap();
        // Dispose overlay textures that are still waiting to be retired.
        while (_retiringOverlayTextures.TryDequeue(out var retiring))
            retiring.Dispose();
        _preparedContent?.Dispose();
        
        _disposed = true;
    }

    /// <summary>
    /// True from BeginLoadMapById until TryCompleteMapPreparation consumes the finished task or
    /// UnloadMap cancels it; IsMapLoaded stays false during that time.
    /// </summary>
    public bool IsMapPreparationPending => _mapPreparation != null;

    public (int Resident, int Retiring, long Bytes, long PeakBytes) MapTextureResidency
    {
        get
        {
            // Count prepared content textures plus owned and retiring overlay textures.
            var prepared = _preparedContent?.Residency ?? default;
            // Resident counts prepared-content textures, the owned overlay textures of the
            // published worker (or of this instance), and the retiring overlay textures. Retiring
            // counts both retirement queues. Bytes use TextureBytes over every mip level, and
            // reading the getter raises the stored peak.
            var owned = (_publishedPreparation?._ownedOverlayTextures ?? _ownedOverlayTextures)
                .Concat(_retiringOverlayTextures);
            var bytes = prepared.Bytes + owned.Sum(PreparedMapContentManager.TextureBytes);
            _mapTexturePeakBytes = Math.Max(_mapTexturePeakBytes, bytes);
            return (prepared.Resident + owned.Count(), prepared.Retiring
                + _retiringOverlayTextures.Count, bytes,
                Math.Max(_mapTexturePeakBytes, prepared.PeakBytes));
        }
    }

    public bool BeginLoadMapById(int mapId)
    {
        // Returns false only when disposed; later failures surface through
        // TryCompleteMapPreparation. The registry entry and provider are captured here on the
        // caller's thread, before UnloadMap cancels any earlier preparation.
        if (_disposed) return false;
        // The worker loader only prepares CPU-side data; GPU uploads stay
        // queued for the render thread.
        MapEntry? registryEntry = MapRegistry.GetMapEntry(mapId);
        var provider = GameContentManager.Provider;

        UnloadMap();

        // The prepared content manager outlives individual maps. Its cached path set is copied
        // now, so the worker reads a stable snapshot.
        _preparedContent ??= new PreparedMapContentManager(_content.ServiceProvider);
        var cachedPaths = _preparedContent.CachedPaths();
        var cancellation = _mapPreparationCancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        var preparedContent = _preparedContent;
        _mapPreparation = Task.Run(async () =>
        {
            // The static semaphore serializes preparations process-wide. A cancel while waiting
            // here ends the task as canceled.
            await MapPreparationWorker.WaitAsync(token).ConfigureAwait(false);
            try
            {
                token.ThrowIfCancellationRequested();
                // The worker uses the shared prepared content manager as its own content source,
                // so its uploads load from the bytes the native actions supply.
                var worker = new MapLoader(preparedContent, _graphicsDevice, initializeCoverLibrary: false)
                {
                    _cpuPreparationMode = true,
                    _preparedContent = preparedContent,
                    _cachedPreparedPaths = cachedPaths,
                    _preparationRegistryEntry = registryEntry,
                    _preparationProvider = provider,
                };
                // Map parsing and staging run on the worker thread inside the provider lifetime
                // wrapper, after a provider check. A false result or a missing map throws, which
                // faults the task so that TryCompleteMapPreparation reports the message.
                if (!GameContentManager.ReadWithProviderLifetime(() =>
                {
                    worker.CheckPreparationProvider();
                    return worker.LoadMapById(mapId);
                }) || worker._currentMap == null)
                    throw new InvalidDataException($"Could not prepare map {mapId}.");
                // Overlay paths that may belong to library coversets are settled before the
                // background texture task starts, so the coversets they add are in the path set it
                // snapshots.
                worker.PrepareMapTextures(token);
                token.ThrowIfCancellationRequested();
                worker.StartTexturePreparation(token);
                // The worker is returned while texture data is still being prepared; AdvanceLoad
                // later waits on Ready for each texture.
                return worker;
            }
            finally
            {
                // Released even on failure or cancellation, so the next preparation can start.
                MapPreparationWorker.Release();
            }
        }, token);
        return true;
    }

    public bool TryCompleteMapPreparation(out bool success, out string? error)
    {
        success = false;
        error = null;
        var task = _mapPreparation;
        // false means there is nothing to report yet: either no preparation or one still running.
        // Once this returns true, the task is consumed and success and error describe its outcome.
        if (task == null || !task.IsCompleted) return false;
        _mapPreparation = null;
        _mapPreparationCancellation?.Dispose();
        _mapPreparationCancellation = null;
        if (!task.IsCompletedSuccessfully)
        {
            // A canceled task has no Exception, hence the fixed message.
            error = task.Exception?.GetBaseException().Message ?? "Map preparation was canceled.";
            LogFile.Write("[MapLoader] Map preparation failed: " + error);
            return true;
        }

        var prepared = task.Result;
        // The provider can change after the task has finished. In that case the worker's texture
        // task is cancelled and nothing is adopted.
        if (prepared._preparationProvider != GameContentManager.Provider)
        {
            prepared.CancelTexturePreparation();
            error = "Content provider changed during map preparation.";
            return true;
        }
        // Activation registers the worker's texture paths under this map id and queues retirement
        // of cached assets that the two most recent maps no longer use.
        _preparedContent!.ActivateMap(prepared._currentMapId, prepared._preparationPaths.Keys);
        _currentMap = prepared._currentMap;
        _currentMapId = prepared._currentMapId;
        // The dictionaries and the queue are taken by reference, so from here on the host and the
        // worker read and write the same objects. The owned-texture set stays on the worker and is
        // reached through _publishedPreparation.
        _tilesetTextures = prepared._tilesetTextures;
        _tilesetPageTextures = prepared._tilesetPageTextures;
        _coversetData = prepared._coversetData;
        _coversetPageTextures = prepared._coversetPageTextures;
        _overlayTextures = prepared._overlayTextures;
        _pendingLoadOps = prepared._pendingLoadOps;
        _initialLoadOpsCount = _pendingLoadOps.Count;
        _publishedPreparation = prepared;
        success = true;
        LogFile.Write($"[MapLoader] Prepared map {_currentMapId} published; {_pendingLoadOps.Count} native operations remain.");
        return true;
    }

    private void CancelMapPreparation()
    {
        // The task reference is cleared first, so IsMapPreparationPending turns false at once. The
        // continuation handles a task that finishes later: a worker built in time has its texture
        // task cancelled, and a failed task's exception is read so that it is observed.
        var task = _mapPreparation;
        _mapPreparation = null;
        _mapPreparationCancellation?.Cancel();
        _mapPreparationCancellation?.Dispose();
        _mapPreparationCancellation = null;
        if (task != null)
            _ = task.ContinueWith(t =>
            {
                if (t.IsCompletedSuccessfully) t.Result.CancelTexturePreparation();
                else
                {
                    _ = t.Exception;
                }
            }, CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private void MapLog(string message)
    {
        // Keep Debug Console tracing on the gameplay loader only. Background
        // staging must not touch the UI; its logs go to disk.
        if (_cpuPreparationMode) LogFile.Write("[MAP-PREPARE] " + message);
        else DebugConsole.Instance.LogMapLoad(message);
    }

    private void EnqueueTextureLoad(string path, bool overlay, Action upload)
    {
        // Outside preparation mode the upload is queued unchanged.
        if (!_cpuPreparationMode) { _pendingLoadOps.Enqueue(upload); return; }
        // Once any caller marks a path as overlay it stays overlay; a later tileset or coverset
        // upload for the same path cannot clear the flag. Keys compare ignoring case.
        _preparationPaths[path] = overlay || _preparationPaths.GetValueOrDefault(path);
        // A repeated path adds its upload to the existing record, so two tilesets sharing one
        // sheet produce a single native action that runs both uploads.
        if (_preparedTextures.TryGetValue(path, out var data)) data.Uploads.Add(upload);
        else
        {
            data = _preparedTextures[path] = new PreparedMapTexture();
            data.Uploads.Add(upload);
            // The native action is what AdvanceLoad runs. It supplies the prepared XNB bytes under
            // the path so that _content.Load inside the uploads reads them, and marks the path as
            // executing for FinalizePreparedOverlay. It then runs every upload in order. Its
            // finally block withdraws the bytes, drops both prepared buffers and releases a held
            // slot, whether or not an upload threw.
            Action native = () =>
            {
                _preparedContent!.Supply(path, data.Xnb);
                _executingPreparedTexture = path;
                try
                {
                    foreach (var op in data.Uploads) op();
                }
                finally
                {
                    _executingPreparedTexture = null;
                    _preparedContent.Unsupply(path);
                    data.Xnb = null;
                    data.Raw = null;
                    // Release the preparation slot reserved for this texture.
                    if (Interlocked.Exchange(ref data.SlotOwned, 0) != 0)
                        _texturePreparationSlot.Release();
                }
            };
            // Registered for AdvanceLoad's readiness check on the queue head.
            _nativeReadiness.Add(native, data);
            _pendingLoadOps.Enqueue(native);
        }
    }

    private void PrepareMapTextures(CancellationToken token)
    {
        // Each pass searches from the start for the first overlay path not yet checked. The search
        // restarts every time because coverset resolution can add entries to _preparationPaths and
        // _preparedTextures, which would break an open enumeration. The loop ends when
        // FirstOrDefault returns the default pair, whose key is null.
        while (true)
        {
            var next = _preparationPaths.FirstOrDefault(p => p.Value && !_preparedTextures[p.Key].MetadataChecked);
            if (next.Key == null) break;
            token.ThrowIfCancellationRequested();
            CheckPreparationProvider();
            var data = _preparedTextures[next.Key];
            data.MetadataChecked = true;
            // Overlay paths that belong to a library coverset not yet on the map
            // are resolved to that coverset when no texture data can be prepared.
            if (_globalCoverLibrary?.TryResolveTexturePath(next.Key, out var location) == true
                && !_currentMap!.Overlays.Coversets.Any(c => c.Id.Equals(location!.CoversetId, StringComparison.OrdinalIgnoreCase)))
            {
                // Only overlay paths that the library maps to a coverset absent from the map are
                // prepared here. If no XNB or raw data exists and the path was not cached, the
                // coverset is added now so its pages join the staged queue. Other overlay paths
                // are left for the background task.
                PrepareTexture(next.Key, data, true, token);
                if (data.Xnb == null && data.Raw == null && !_cachedPreparedPaths.Contains(next.Key))
                    GameContentManager.ReadWithProviderLifetime(() => TryResolveCoversetFromPath(next.Key));
            }
            CheckPreparationProvider();
        }
    }

    private void StartTexturePreparation(CancellationToken parent)
    {
        // Linked to the preparation token, so cancelling either the map preparation or this source
        // stops the task.
        _texturePreparationCancellation = CancellationTokenSource.CreateLinkedTokenSource(parent);
        var token = _texturePreparationCancellation.Token;
        // The path set is snapshotted, so paths added after this point are not prepared by this
        // task.
        var paths = _preparationPaths.ToArray();
        // GPU upload remains owned by the render thread; this worker only
        // reads and prepares texture data.
        _texturePreparation = Task.Run(async () =>
        {
            foreach (var path in paths)
            {
                var data = _preparedTextures[path.Key];
                // Paths already prepared by PrepareMapTextures are skipped without taking the
                // slot.
                if (data.Ready) continue;
                // The slot stays held until this texture's native action runs and releases it, so
                // the next texture is prepared only after the previous one has been consumed. The
                // global worker semaphore is held only during the preparation itself.
                await _texturePreparationSlot.WaitAsync(token).ConfigureAwait(false);
                data.SlotOwned = 1;
                await MapTextureWorker.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    PrepareTexture(path.Key, data, path.Value, token);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException
                    and not OperationCanceledException)
                {
                    // A failed texture is marked Ready with no data, so AdvanceLoad stops waiting
                    // on it; its uploads then fail or fall back as they would for a missing asset.
                    // Out-of-memory and cancellation are not caught; they end the task, which
                    // AdvanceLoad treats as an interrupted preparation.
                    data.Ready = true;
                    LogFile.Write($"[MapLoader] Texture preparation failed for '{path.Key}': {ex.Message}");
                }
                finally
                {
                    MapTextureWorker.Release();
                }
            }
        }, token);
        // Reads the exception of a faulted task so that it is observed; successful and canceled
        // runs skip this continuation.
        _ = _texturePreparation.ContinueWith(t =>
        {
            _ = t.Exception;
        }, CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
            | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private void PrepareTexture(string path, PreparedMapTexture data, bool overlay, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        CheckPreparationProvider();
        // Cached paths get neither XNB bytes nor raw pixels, because the prepared content manager
        // serves them from its cache. Raw pixels are prepared only for overlay paths, in addition
        // to their XNB bytes.
        byte[]? xnb = _cachedPreparedPaths.Contains(path) ? null
            : ReadMapAsset(NormalizeAssetPath(path, xnb: true));
        PreparedTextureData? raw = overlay && !_cachedPreparedPaths.Contains(path)
            ? PrepareRawOverlay(path, token) : null;
        token.ThrowIfCancellationRequested();
        CheckPreparationProvider();
        // Ready is written last. Because it is volatile, it cannot be seen as true before Xnb and
        // Raw are stored.
        data.Xnb = xnb; data.Raw = raw; data.Ready = true;
    }

    private byte[]? ReadMapAsset(string path)
    {
        // Reads the whole file into memory; a missing file gives null. The provider is checked
        // inside the wrapper before the file is opened.
        return GameContentManager.ReadWithProviderLifetime(() =>
        {
            CheckPreparationProvider();
            using var stream = GameContentManager.OpenFile(path);
            if (stream is null) return null;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        });
    }
    private void CancelTexturePreparation()
    {
        // Cancels, then waits for the task to end on any outcome before dropping prepared buffers
        // and disposing the token source, so nothing is cleared while the task can still write.
        // Without a task, only the cancel happens.
        _texturePreparationCancellation?.Cancel();
        var task = _texturePreparation;
        if (task != null)
            _ = task.ContinueWith(_ =>
            {
                foreach (var prepared in _preparedTextures.Values)
                {
                    prepared.Xnb = null; prepared.Raw = null;
                }
                _texturePreparationCancellation?.Dispose();
            }, TaskScheduler.Default);
    }

    private void CheckPreparationProvider()
    {
        // Reference comparison. Throwing OperationCanceledException lets it pass through the
        // preparation catch filters the same way a cancellation does.
        if (_preparationProvider != GameContentManager.Provider)
            throw new OperationCanceledException("Content provider changed during map preparation.");
    }

    private static string NormalizeAssetPath(string path, bool xnb)
    {
        // Example: Content\Overlays\tree gives Overlays/tree.xnb with xnb true and Overlays/tree
        // with xnb false. A name already ending in .xnb is not extended.
        path = path.Replace('\\', '/');
        if (path.StartsWith("Content/", StringComparison.OrdinalIgnoreCase))
            path = path.Substring("Content/".Length);
        if (!xnb || path.EndsWith(".xnb", StringComparison.OrdinalIgnoreCase))
            return path;
        return path + ".xnb";
    }

    private PreparedTextureData? PrepareRawOverlay(string path, CancellationToken token)
    {
        _textureLoader ??= new TextureLoader(_graphicsDevice);
        // Tries the asset path without the .xnb suffix through the content provider first, then a
        // file under ContentUnpacked.
        var prepared = PrepareRaw(ReadMapAsset(NormalizeAssetPath(path, xnb: false)));
        if (prepared != null)
            return prepared;
        token.ThrowIfCancellationRequested();

        // Try the unpacked content folder as a fallback.
        var rawPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ContentUnpacked", path);
        if (!File.Exists(rawPath))
            return null;
        using var file = File.OpenRead(rawPath);
        // checked throws OverflowException for a file larger than int.MaxValue bytes. That
        // exception is raised outside PrepareRaw's catch, so it propagates to the caller.
        var bytes = new byte[checked((int)file.Length)];
        file.ReadExactly(bytes);
        return PrepareRaw(bytes);

        PreparedTextureData? PrepareRaw(byte[]? encoded)
        {
            if (encoded == null)
                return null;
            token.ThrowIfCancellationRequested();
            try
            {
                // Decoding happens here on the background thread; the GPU texture is created later
                // by FinalizeTexture inside FinalizePreparedOverlay.
                var data = _textureLoader!.PrepareEffectTexture(encoded, path);
                if (data == null || data.Data == null)
                    return null;

                // Block-compressed data is expanded to RGBA8888 so it can be premultiplied.
                if (data.Format is SurfaceFormat.Dxt1 or SurfaceFormat.Dxt3 or SurfaceFormat.Dxt5)
                {
                    var pixels = DecompressDxt(data.Data, data.Width, data.Height, data.Format);
                    var rgba = new byte[checked(pixels.Length * 4)];
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        rgba[i * 4] = pixels[i].R;
                        rgba[i * 4 + 1] = pixels[i].G;
                        rgba[i * 4 + 2] = pixels[i].B;
                        rgba[i * 4 + 3] = pixels[i].A;
                    }
                    data.Data = rgba;
                    data.Format = SurfaceFormat.Color;
                    // Decompressed data holds only the base level, so mipmaps are turned off.
                    data.UseMipmaps = false;
                }

                if (data.Format == SurfaceFormat.Color)
                {
                    // Premultiplies each RGBA byte quad in place; the i + 3 bound ignores a
                    // trailing partial quad. Example: (200, 100, 50, 128) becomes (100, 50, 25,
                    // 128), and fully opaque pixels are unchanged.
                    for (int i = 0; i + 3 < data.Data.Length; i += 4)
                    {
                        float a = data.Data[i + 3] / 255f;
                        data.Data[i] = (byte)(data.Data[i] * a);
                        data.Data[i + 1] = (byte)(data.Data[i + 1] * a);
                        data.Data[i + 2] = (byte)(data.Data[i + 2] * a);
                    }
                }
                return data;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException
                and not OperationCanceledException)
            {
                // Decode failures other than out-of-memory and cancellation yield null, so the
                // overlay depends on its XNB data alone.
                LogFile.Write($"[MapLoader] Raw texture preparation failed for '{path}': {ex.Message}");
                return null;
            }
        }
    }

    private Texture2D? FinalizePreparedOverlay(string path)
    {
        // Paths that were never staged return null. An unready path, or one other than the running
        // native action while operations remain queued, also returns null without being cached,
        // because its bytes are not supplied yet; the lookup is tried again on a later call.
        if (!_preparedTextures.TryGetValue(path, out var data))
            return null;
        // Only the texture whose native operation is running, or any texture once
        // the queue has drained, may be finalized.
        if (!data.Ready || (_pendingLoadOps.Count > 0
            && !string.Equals(path, _executingPreparedTexture, StringComparison.OrdinalIgnoreCase)))
            return null;

        Texture2D? texture = null;
        try
        {
            // The XNB route comes first. It succeeds when the native action supplied bytes or when
            // the manager still holds the asset. A ContentLoadException, which OpenStream throws
            // for unsupplied bytes, switches to the raw pixels.
            texture = _content.Load<Texture2D>(path);
        }
        catch (ContentLoadException)
        {
            if (data.Raw != null)
            {
                texture = _textureLoader!.FinalizeTexture(data.Raw);
                if (texture != null)
                    _ownedOverlayTextures.Add(texture);
            }
        }
        // The result is cached, null included, so a failed overlay is not retried.
        _overlayTextures[path] = texture!;
        return texture;
    }

    private void ReleaseOwnedOverlayTextures()
    {
        // A published worker's owned textures go to the retirement queue, where AdvanceLoad
        // disposes one per call, instead of being disposed immediately. This instance's own owned
        // textures are disposed right away below.
        if (_publishedPreparation != null)
        {
            var published = _publishedPreparation;
            published.CancelTexturePreparation();
            // Retire published overlay textures one per AdvanceLoad call.
            foreach (var texture in published._ownedOverlayTextures)
                _retiringOverlayTextures.Enqueue(texture);
            published._ownedOverlayTextures.Clear();
            _publishedPreparation = null;
        }
        // Also cancels this instance's background texture task, which exists only on a worker
        // created by BeginLoadMapById.
        CancelTexturePreparation();
        foreach (var texture in _ownedOverlayTextures)
            texture.Dispose();
        _ownedOverlayTextures.Clear();
    }

    /// <summary>Content manager that loads XNB assets from bytes supplied by map preparation.</summary>
    private sealed class PreparedMapContentManager : ContentManager
    {
        /// <summary>
        /// _supplied holds bytes only while a native action runs. _cached lists loaded assets that
        /// are still kept, and _native tracks loaded textures for byte counts. _maps and _recent
        /// record which paths the last two activated maps use, and _retiring holds paths waiting
        /// for RetireOne.
        /// </summary>
        private long _peakBytes;
        private readonly Dictionary<string, byte[]> _supplied = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _cached = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Texture2D> _native = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, HashSet<string>> _maps = new();
        private readonly LinkedList<int> _recent = new();
        private readonly Queue<string> _retiring = new();

        public PreparedMapContentManager(IServiceProvider services) : base(services) { }

        internal (int Resident, int Retiring, long Bytes, long PeakBytes) Residency
            => (_native.Count, _retiring.Count, _native.Values.Sum(TextureBytes), _peakBytes);

        internal static long TextureBytes(Texture2D t)
        {
            // Include every mip level, not only the base level.
            long result = 0;
            int width = t.Width, height = t.Height;
            for (int level = 0; level < t.LevelCount; level++)
            {
                result += t.Format == SurfaceFormat.Dxt1
                    ? Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4) * 8L
                    : t.Format == SurfaceFormat.Dxt3 || t.Format == SurfaceFormat.Dxt5
                    ? Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4) * 16L
                    : (long)width * height * 4L;
                width = Math.Max(1, width / 2);
                height = Math.Max(1, height / 2);
            }
            return result;
        }
        internal void ActivateMap(int id, IEnumerable<string> paths)
        {
            // Moves the id to the newest end, replaces its path set, and forgets maps beyond the
            // two newest. Example: with A then B active, activating C drops A; cached paths used
            // only by A move to the retiring queue, while paths that B or C also use stay cached.
            _recent.Remove(id);
            _recent.AddLast(id);
            _maps[id] = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            while (_recent.Count > 2)
            {
                int oldest = _recent.First!.Value;
                _recent.RemoveFirst();
                _maps.Remove(oldest);
            }

            var retained = new HashSet<string>(_maps.Values.SelectMany(p => p), StringComparer.OrdinalIgnoreCase);
            foreach (var path in _cached.Where(p => !retained.Contains(p)).ToArray())
            {
                _cached.Remove(path);
                _retiring.Enqueue(path);
            }
        }

        internal bool RetireOne()
        {
            // Returns false when nothing is waiting. A path that a kept map uses again, for
            // instance after its map was re-activated, goes back to the cache; otherwise the asset
            // is unloaded and its texture forgotten.
            if (!_retiring.TryDequeue(out var path)) return false;
            if (_maps.Values.Any(p => p.Contains(path))) _cached.Add(path);
            else
            {
                UnloadAsset(path);
                _native.Remove(path);
            }
            return true;
        }

        /// <summary>
        /// Returns a copy, so the worker's snapshot is unaffected by later changes on the render
        /// thread.
        /// </summary>
        internal HashSet<string> CachedPaths()
            => new(_cached, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only separators are normalized; case is handled by the dictionary comparer.
        /// </summary>
        private static string Key(string path) => path.Replace('\\', '/');

        internal void Supply(string path, byte[]? bytes)
        {
            // Null bytes, as for cached paths, are ignored; loads for those paths then rely on the
            // base manager's cache.
            if (bytes != null) _supplied[Key(path)] = bytes;
        }

        internal void Unsupply(string path) => _supplied.Remove(Key(path));

        protected override Stream OpenStream(string assetName)
        {
            // The base Load calls this only for assets it has not cached. Unsupplied names throw
            // ContentLoadException, the type that FinalizePreparedOverlay catches to fall back to
            // raw pixels.
            if (!_supplied.TryGetValue(Key(assetName), out var bytes))
                throw new ContentLoadException("Prepared XNB asset not found: " + assetName);
            return new MemoryStream(bytes, writable: false);
        }

        public override T Load<T>(string assetName)
        {
            // Every successful load is recorded as cached, and textures are also recorded in
            // _native. The peak is then recomputed over all resident textures.
            var result = base.Load<T>(assetName);
            _cached.Add(assetName);
            if (result is Texture2D retained)
            {
                _native[assetName] = retained;
                _peakBytes = Math.Max(_peakBytes, _native.Values.Sum(TextureBytes));
            }
            return result;
        }
    }
}
