using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using RenraDex.Core.Content;
using RenraDex.Core.Models.Icons;

namespace RenraDex.Core.Models.Items;

/// <summary>
/// Item icon loader using the ItemMinIcon mapping or directory.
///
/// Directory lookup order:
/// 1. File named as-is: {itemId}.dds
/// 2. Base 10 path: itemId / 10 * 10 + ".dds"
/// 3. Colors 3-9: 1,000,000 * color + itemId (or its base 10 id) + ".dds"
/// 4. Item type only: itemId / 1000 * 1000 + ".dds"
/// </summary>
public class ItemIconLoader
{
    /// <summary>
    /// Holds loaded textures, including null for items that failed, so a miss is not retried until
    /// ClearCache; colour entries share it under a key with the colour in the top byte.
    /// </summary>
    private readonly ConcurrentDictionary<uint, object?> _iconCache = new();
    private readonly ConcurrentDictionary<uint, string> _iconPathCache = new();
    private string _basePath = "";
    private string _contentRoot = "";
    private readonly AniMappingLoader _aniMapping = new();
    private bool _initialized;
    private bool _useAniMapping;
    /// <summary>
    /// Pending background requests keyed by (item, colour); the whole map is dropped once it
    /// reaches 2048 entries rather than evicting one at a time.
    /// </summary>
    private readonly Dictionary<(uint ItemId, int Color), IconTextureRequest> _asyncRequests = new();
    /// <summary>
    /// Bumped on every initialize and cache clear and baked into each request key, so requests
    /// built before a reset never match the keys made after it.
    /// </summary>
    private int _asyncGeneration;
    private Func<string, object?>? _textureLoader;
    private object? RequestIcon(uint itemId, int color)
    {
        if (!_asyncRequests.TryGetValue((itemId, color), out var request))
        {
            // Paths are resolved now, on the calling thread, so the background resolver only sees
            // these captured values and not fields a later Initialize might change.
            var root = _contentRoot; var mapped = _useAniMapping ? _aniMapping.GetPath(itemId) ?? _aniMapping.DefaultPath : null; var scanned = mapped is null ? GetIconPathFromDirectory(itemId) : null;
            // The key covers root, item, colour, chosen path and generation; any change in these
            // yields a distinct request.
            request = new IconTextureRequest($"item|{root}|{itemId}|{color}|{mapped ?? scanned}|{_asyncGeneration}", false,
                exists => ResolveCapturedItem(root, mapped, scanned, color, exists));
            if (_asyncRequests.Count >= 2048) _asyncRequests.Clear();
            _asyncRequests[(itemId, color)] = request;
        }
        return IconTextureServices.Provider.GetOrRequest(request);
    }
    /// <summary>
    /// Returns candidate paths in preference order: the colour variant first if it exists, then the
    /// base icon; empty when nothing was found.
    /// </summary>
    private static IReadOnlyList<string> ResolveCapturedItem(string root, string? mapped, string? scanned, int color, Func<string,bool> exists)
    {
        string? first = scanned;
        if (mapped is not null)
        {
            var rel = mapped.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            // Strips the leading "Content" folder plus separator (8 characters) because root
            // already points at that folder.
            if (rel.StartsWith("Content" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) rel = rel[8..];
            first = Path.Combine(root, rel);
            if (!exists(first)) { var name = Path.GetFileName(rel); var a = Path.Combine(root, "items", name); var b = Path.Combine(root, "data", "ItemMinIcon", name); if (exists(a)) first = a; else if (exists(b)) first = b; }
        }
        if (first is null) return Array.Empty<string>();
        // Colour variant, e.g. icon 130105 with colour 3: 130000 + 300 + 5 = 130305.dds in the
        // same directory.
        if (color >= 2 && color <= 9 && uint.TryParse(Path.GetFileNameWithoutExtension(first), out var id) && Path.GetDirectoryName(first) is { } d)
        { var var = id / 1000 * 1000 + (uint)(color * 100) + id % 100; var p = Path.Combine(d, $"{var}.dds"); if (exists(p)) return new[]{p,first}; }
        return new[]{first};
    }
    public void Initialize(string basePath, Func<string, object?> textureLoader)
    {
        // Clearing requests and bumping the generation before swapping paths keeps stale lookups
        // from being served under the new configuration.
        _asyncRequests.Clear(); _asyncGeneration++;
        _basePath = basePath;
        _textureLoader = textureLoader;
        _initialized = true;
        // Derived after _basePath is set; ScanIcons then fills the path cache from _basePath.
        _contentRoot = DetermineContentRoot(basePath);
        ScanIcons();
        LogFile.Write($"[ItemIconLoader] Initialized with base path: {basePath}");
    }

    /// <summary>
    /// Initialize using ItemMinIcon.ini mapping
    /// </summary>
    public void InitializeWithAni(string aniFilePath, string contentRoot, Func<string, object?> textureLoader)
    {
        _asyncRequests.Clear(); _asyncGeneration++;
        _contentRoot = contentRoot;
        _basePath = contentRoot;
        _textureLoader = textureLoader;

        // On success the directory scan is skipped, so IconCount reports mapping entries instead
        // of scanned files.
        if (_aniMapping.LoadFromFile(aniFilePath))
        {
            _useAniMapping = true;
            LogFile.Write($"[ItemIconLoader] Initialized with ANI file: {aniFilePath} ({_aniMapping.Count} mappings)");
        }
        else
        {
            LogFile.Write($"[ItemIconLoader] Failed to load ANI file, falling back to directory scan");
            var dir = Path.Combine(contentRoot, "data", "ItemMinIcon");
            if (ContentFile.DirectoryExists(dir))
                _basePath = dir;
            ScanIcons();
        }

        _initialized = true;
    }

    /// <summary>
    /// Initialize using ItemMinIcon.ini from in-memory content.
    /// Skips the disk probe.
    /// </summary>
    public void InitializeWithAniContent(string aniContent, string contentRoot, Func<string, object?> textureLoader)
    {
        _asyncRequests.Clear(); _asyncGeneration++;
        _contentRoot = contentRoot;
        _basePath = contentRoot;
        _textureLoader = textureLoader;

        // Unlike the file variant, a failed parse here does no directory scan, so lookups then
        // rely on whatever _iconPathCache already holds.
        if (_aniMapping.LoadFromContent(aniContent, "ItemMinIcon.ini"))
        {
            _useAniMapping = true;
            LogFile.Write($"[ItemIconLoader] Initialized with ANI content ({_aniMapping.Count} mappings)");
        }
        else
        {
            LogFile.Write($"[ItemIconLoader] Failed to load ANI content");
        }

        _initialized = true;
    }

    /// <summary>
    /// Determine the Content root directory from the base icon path.
    /// Walks up from basePath looking for a "data" or "items" directory, then steps to the parent
    /// so the correct root is found in both the data/ItemMinIcon and items/ layouts.
    /// </summary>
    private static string DetermineContentRoot(string basePath)
    {
        // Walks up ancestors; e.g. C:\g\Content\data\ItemMinIcon gives C:\g\Content. With no
        // "data" or "items" ancestor the base path is used as is.
        var dir = new DirectoryInfo(basePath);
        while (dir != null)
        {
            if (dir.Name.Equals("data", StringComparison.OrdinalIgnoreCase)
                || dir.Name.Equals("items", StringComparison.OrdinalIgnoreCase))
            {
                return dir.Parent?.FullName ?? basePath;
            }
            dir = dir.Parent;
        }
        return basePath;
    }

    public bool IsInitialized => _initialized;
    /// <summary>
    /// Counts mapping entries when the ANI file loaded, otherwise scanned files.
    /// </summary>
    public int IconCount => _useAniMapping ? _aniMapping.Count : _iconPathCache.Count;

    private void ScanIcons()
    {
        if (!ContentFile.DirectoryExists(_basePath))
        {
            LogFile.Write($"[ItemIconLoader] Icon directory not found: {_basePath}");
            return;
        }

        try
        {
            var files = ContentFile.GetFiles(_basePath, "*.dds", SearchOption.TopDirectoryOnly);
            foreach (var file in files)
            {
                var name = Path.GetFileNameWithoutExtension(file);
                // Only purely numeric file names are indexed; other .dds files are ignored.
                if (uint.TryParse(name, out var itemId))
                {
                    _iconPathCache[itemId] = file;
                }
            }

            LogFile.Write($"[ItemIconLoader] Found {_iconPathCache.Count} icon files");
        }
        catch (Exception ex)
        {
            LogFile.Write($"[ItemIconLoader] Error scanning icons: {ex.Message}");
        }
    }

    /// <summary>
    /// Get the icon file path for an item.
    /// Uses ANI mapping if available, otherwise falls back to directory scan.
    /// </summary>
    public string? GetIconPath(uint itemId)
    {
        // Use ANI mapping
        if (_useAniMapping)
        {
            var aniPath = _aniMapping.GetPath(itemId);
            if (aniPath != null)
                return ResolveAniPath(aniPath);

            // ANI has no entry for this item — fall back to DefaultPath
            if (_aniMapping.DefaultPath != null)
                return ResolveAniPath(_aniMapping.DefaultPath);
        }

        // Fallback: simple directory scan (files named directly as {itemId}.dds)
        return GetIconPathFromDirectory(itemId);
    }

    /// <summary>
    /// Convert an ANI relative path to an absolute file system path.
    /// ANI paths are relative to the Content folder (e.g., "data\ItemMinIcon\xxx.dds").
    /// If the file isn't in the primary location, checks alternate locations.
    /// </summary>
    private string ResolveAniPath(string aniPath)
    {
        var aniPathClean = aniPath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        // Paths written as Content\data\... would otherwise double the Content folder when
        // combined with _contentRoot.
        if (aniPathClean.StartsWith("Content" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            aniPathClean = aniPathClean[("Content".Length + 1)..];

        var primary = Path.Combine(_contentRoot, aniPathClean);
        // When no alternate exists the primary path is still returned, so callers may get a path
        // to a missing file.
        if (!ContentFile.Exists(primary))
        {
            // Alternate: flat items/ directory
            var fileName = Path.GetFileName(aniPathClean);
            var itemsDir = Path.Combine(_contentRoot, "items", fileName);
            if (ContentFile.Exists(itemsDir)) return itemsDir;

            // Alternate: data/ItemMinIcon/
            var minIconDir = Path.Combine(_contentRoot, "data", "ItemMinIcon", fileName);
            if (ContentFile.Exists(minIconDir)) return minIconDir;
        }
        return primary;
    }

    /// <summary>
    /// Simple directory scan: look for file named {itemId}.dds directly
    /// </summary>
    private string? GetIconPathFromDirectory(uint itemId)
    {
        if (_iconPathCache.TryGetValue(itemId, out var path))
            return path;

        // Try base 10 path (strip last digit)
        var baseItemId = (itemId / 10) * 10;
        if (_iconPathCache.TryGetValue(baseItemId, out path))
            return path;

        // Try with colors 3-9
        for (int color = 3; color <= 9; color++)
        {
            // E.g. colour 3 for 410337 tries 3410337, then 3410330.
            var coloredItemId = (uint)(color * 1000000 + itemId);
            if (_iconPathCache.TryGetValue(coloredItemId, out path))
                return path;

            var coloredBase = (uint)(color * 1000000 + baseItemId);
            if (_iconPathCache.TryGetValue(coloredBase, out path))
                return path;
        }

        // Try without last 3 digits (item type only)
        var itemType = (itemId / 1000) * 1000;
        if (_iconPathCache.TryGetValue(itemType, out path))
            return path;

        return null;
    }

    /// <summary>
    /// Get or load icon texture for an item. Returns null if not found or not initialized.
    /// </summary>
    public object? GetIcon(uint itemId)
    {
        if (!_initialized || _textureLoader == null)
        {
            if (_loggedItems.Add(itemId))
                LogFile.Write($"[ItemIconLoader] GetIcon({itemId}): Not initialized or no texture loader");
            return null;
        }

        // With a background provider present, loading is delegated and neither _iconCache nor the
        // synchronous loader is used.
        if (IconTextureServices.Provider != null) return RequestIcon(itemId, 0);
            // Check cache
        if (_iconCache.TryGetValue(itemId, out var cached))
            return cached;

        var path = GetIconPath(itemId);
        if (path == null)
        {
            if (_loggedItems.Add(itemId))
                LogFile.Write($"[ItemIconLoader] GetIcon({itemId}): No icon path found");
            // Misses are cached as null so repeated lookups skip the path search.
            _iconCache[itemId] = null;
            return null;
        }

        try
        {
            var texture = _textureLoader(path);
            if (texture == null)
            {
                if (_loggedItems.Add(itemId))
                    LogFile.Write($"[ItemIconLoader] GetIcon({itemId}): Texture loader returned null for path: {path}");
            }
            else
            {
                if (_loggedItems.Add(itemId))
                    LogFile.Write($"[ItemIconLoader] GetIcon({itemId}): Loaded icon from {path}");
            }
            _iconCache[itemId] = texture;
            return texture;
        }
        catch (Exception ex)
        {
            if (_loggedItems.Add(itemId))
                LogFile.Write($"[ItemIconLoader] GetIcon({itemId}): Error loading from {path}: {ex.Message}");
            _iconCache[itemId] = null;
            return null;
        }
    }

    // Track items already logged to prevent log spam (one log per unique item)
    private readonly HashSet<uint> _loggedItems = new();
    private readonly HashSet<(uint, int)> _loggedColoredItems = new();

    /// <summary>
    /// Clear the icon cache.
    /// </summary>
    public void ClearCache()
    {
        _iconCache.Clear();
        _asyncRequests.Clear(); _asyncGeneration++;
    }

    /// <summary>
    /// Preload icons for a list of item IDs.
    /// </summary>
    public void PreloadIcons(IEnumerable<uint> itemIds)
    {
        foreach (var itemId in itemIds)
        {
            GetIcon(itemId);
        }
    }

    /// <summary>
    /// Get or load icon texture for an item with color variant.
    /// Color values: 2-9=variants (equipment quality).
    /// </summary>
    public object? GetIcon(uint itemId, int color)
    {
        // Only head, armor and glove items get color variants
        var equipSlot = GameItem.GetEquipmentSlot(itemId);
        // Item IDs 900000 to 900999 also count as colourable, besides head and armor slots.
        bool isEquipment = equipSlot is Items.EquipmentSlot.Head or Items.EquipmentSlot.Armor
            || itemId / 1000 == 900; // Glove

        if (!isEquipment)
        {
            // Non-equipment — no color variants
            return GetIcon(itemId);
        }

        if (!_initialized || _textureLoader == null)
        {
            if (_loggedColoredItems.Add((itemId, color)))
                LogFile.Write($"[ItemIconLoader] GetIcon({itemId}, color={color}): Not initialized or no texture loader");
            return null;
        }

        if (IconTextureServices.Provider != null) return RequestIcon(itemId, color);
            // Create a unique cache key that includes color
        // Use itemId + (color << 24) to avoid collisions between different colors
        var cacheKey = (uint)(color << 24) | (itemId & 0xFFFFFF);

        // Check cache
        if (_iconCache.TryGetValue(cacheKey, out var cached))
            return cached;

        object? texture = null;
        string? loadedPath = null;

        // Try color variant first (colors 2-9)
        if (color >= 2 && color <= 9)
        {
            // The base path may come from the ANI mapping or any of the directory fallbacks; the
            // variant is built from that file's name, not from itemId.
            var basePath = GetIconPath(itemId);
            if (basePath != null)
            {
                var fileName = Path.GetFileNameWithoutExtension(basePath);
                if (uint.TryParse(fileName, out var baseIcon))
                {
                    // Color variant formula: (icon/1000)*1000 + color*100 + icon%100
                    var coloredIcon = (baseIcon / 1000) * 1000 + (uint)(color * 100) + (baseIcon % 100);
                    var directory = Path.GetDirectoryName(basePath);
                    if (directory != null)
                    {
                        var coloredPath = Path.Combine(directory, $"{coloredIcon}.dds");
                        if (ContentFile.Exists(coloredPath))
                        {
                            try
                            {
                                texture = _textureLoader(coloredPath);
                                if (texture != null)
                                {
                                    loadedPath = coloredPath;
                                    if (_loggedColoredItems.Add((itemId, color)))
                                        LogFile.Write($"[ItemIconLoader] GetIcon({itemId}, color={color}): Loaded color-variant icon {coloredIcon} from {coloredPath}");
                                    _iconCache[cacheKey] = texture;
                                    return texture;
                                }
                            }
                            catch (Exception ex)
                            {
                                if (_loggedColoredItems.Add((itemId, color)))
                                    LogFile.Write($"[ItemIconLoader] GetIcon({itemId}, color={color}): Error loading color-variant {coloredIcon}: {ex.Message}");
                            }
                        }
                        else
                        {
                            if (_loggedColoredItems.Add((itemId, color)))
                                LogFile.Write($"[ItemIconLoader] GetIcon({itemId}, color={color}): Color-variant file not found: {coloredPath}");
                        }
                    }
                }
            }
        }

        // Fallback: load base icon without color
        if (texture == null)
        {
            var basePath = GetIconPath(itemId);
            if (basePath != null)
            {
                try
                {
                    texture = _textureLoader(basePath);
                    if (texture != null)
                    {
                        if (_loggedColoredItems.Add((itemId, color)))
                            LogFile.Write($"[ItemIconLoader] GetIcon({itemId}, color={color}): Using base icon from {basePath}");
                    }
                }
                catch (Exception ex)
                {
                    if (_loggedColoredItems.Add((itemId, color)))
                        LogFile.Write($"[ItemIconLoader] GetIcon({itemId}, color={color}): Error loading base icon: {ex.Message}");
                }
            }
        }

        if (texture == null)
        {
            if (_loggedColoredItems.Add((itemId, color)))
                LogFile.Write($"[ItemIconLoader] GetIcon({itemId}, color={color}): No icon found");
        }

        // Null results are cached too, so a failed colour lookup is not retried until ClearCache.
        _iconCache[cacheKey] = texture;
        return texture;
    }
}
