/*
 * Parses ANI text into a map from item ids to paths, plus one default path, and answers id lookups
 * through a chain of fallback ids. Parsed tables are cached in static state shared by every
 * loader, keyed by the exact content string, and the oldest entry is evicted first. Each instance
 * holds one immutable Table that is swapped under a lock, so readers use Volatile.Read without
 * locking. Loading more content into a non-empty loader merges it, and ids and the default path
 * that are already present win over new ones.
 */
using System.Collections.Concurrent;

namespace RenraDex.Core.Models.Items;

/// <summary>
/// Loads item-to-ANI path mappings from ANI content.
/// Sections named [ItemNNN] map item NNN to the path in their first FrameN= entry;
/// [ItemDefault] supplies the default path.
/// </summary>
public class AniMappingLoader
{
    private const int MaximumCachedTables = 4;
    /// <summary>
    /// Content longer than this bypasses the cache and is parsed again on every call.
    /// </summary>
    private const int MaximumCachedCharacters = 4 * 1024 * 1024;
    private readonly object _loadLock = new();
    /// <summary>
    /// Empty is a sentinel: LoadFromContent compares against it by reference to detect a loader
    /// that has never been loaded or has been cleared.
    /// </summary>
    private Table _table = Empty;
    private static readonly Table Empty = new(new Dictionary<uint, string>(), null);
    private static readonly object CacheLock = new();
    /// <summary>
    /// Values are Lazy so that parsing runs outside CacheLock, and concurrent callers with the same
    /// content share one parse.
    /// </summary>
    private static readonly Dictionary<string, Lazy<Table>> Tables = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds insertion order only; lookups never reorder it, so eviction is first-in first-out
    /// rather than least-recently-used.
    /// </summary>
    private static readonly Queue<string> TableOrder = new();

    private sealed record Table(Dictionary<uint, string> Mappings, string? DefaultPath);

    public int Count => Volatile.Read(ref _table).Mappings.Count;
    public string? DefaultPath => Volatile.Read(ref _table).DefaultPath;

    public bool LoadFromFile(string aniFilePath)
    {
        var content = Content.ContentFile.ReadAllText(aniFilePath);
        if (content == null)
        {
            LogFile.Write($"[AniMappingLoader] ANI file not found: {aniFilePath}");
            return false;
        }

        // The full path becomes sourceName, but the parse log prints only its file name.
        return LoadFromContent(content, aniFilePath);
    }

    /// <summary>Parses ANI content and merges its mappings into the current table.</summary>
    public bool LoadFromContent(string content, string sourceName = "content")
    {
        try
        {
            var parsed = GetTable(content, sourceName);
            lock (_loadLock)
            {
                var current = Volatile.Read(ref _table);
                // The first load adopts the cached table itself, which other loaders may share, so
                // merges below always copy it and never mutate it.
                if (ReferenceEquals(current, Empty))
                {
                    Volatile.Write(ref _table, parsed);
                    return true;
                }

                if (ReferenceEquals(current, parsed))
                    return true;

                // TryAdd keeps existing entries. For example, current {410000:a} merged with
                // parsed {410000:b, 420000:c} gives {410000:a, 420000:c}.
                var mappings = new Dictionary<uint, string>(current.Mappings);
                foreach (var mapping in parsed.Mappings)
                    mappings.TryAdd(mapping.Key, mapping.Value);
                Volatile.Write(ref _table, new Table(mappings, current.DefaultPath ?? parsed.DefaultPath));
            }

            return true;
        }
        catch (Exception ex)
        {
            LogFile.Write($"[AniMappingLoader] Error loading ANI content: {ex.Message}");
            return false;
        }
    }

    /// <summary>Parses and caches ANI content ahead of use.</summary>
    public static bool PrepareContent(string content, string sourceName = "content")
    {
        // Warms the cache, so a later LoadFromContent with the identical string skips parsing
        // while the entry is still cached.
        try { GetTable(content, sourceName); return true; }
        catch (Exception ex) { LogFile.Write($"[AniMappingLoader] Error preparing ANI content: {ex.Message}"); return false; }
    }

    private static Table GetTable(string content, string sourceName)
    {
        if (content.Length > MaximumCachedCharacters)
            return Parse(content, sourceName);
        Lazy<Table> cachedTable;
        lock (CacheLock)
        {
            if (!Tables.TryGetValue(content, out cachedTable!))
            {
                // Evicting until the count is below the cap keeps at most four entries after the
                // add.
                while (Tables.Count >= MaximumCachedTables)
                    Tables.Remove(TableOrder.Dequeue());
                // The sourceName captured here belongs to the first caller. With
                // ExecutionAndPublication, an exception thrown by Parse is cached and rethrown to
                // every caller of this entry until it is evicted.
                cachedTable = new Lazy<Table>(() => Parse(content, sourceName), LazyThreadSafetyMode.ExecutionAndPublication);
                Tables.Add(content, cachedTable);
                TableOrder.Enqueue(content);
            }
        }
        return cachedTable.Value;
    }

    private static Table Parse(string content, string sourceName)
    {
        var mappings = new Dictionary<uint, string>();
        string? defaultPath = null;
        uint currentItem = 0;
        bool inItemSection = false;
        bool inDefaultSection = false;
        int totalMappings = 0;

        // Parse ANI content
        foreach (var line in content.Split('\r', '\n'))
        {
            var trimmed = line.Trim();
            if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(";") || trimmed.StartsWith("#"))
                continue;

            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                var sectionName = trimmed[1..^1];
                if (sectionName.Equals("ItemDefault", StringComparison.OrdinalIgnoreCase))
                {
                    inDefaultSection = true;
                    inItemSection = false;
                }
                else if (sectionName.StartsWith("Item", StringComparison.OrdinalIgnoreCase))
                {
                    // [Item410001] yields id 410001. A name like [ItemX] fails to parse and closes
                    // both sections, so its Frame lines are ignored.
                    if (uint.TryParse(sectionName.AsSpan(4), out var itemId))
                    {
                        currentItem = itemId;
                        inItemSection = true;
                        inDefaultSection = false;
                    }
                    else
                    {
                        inItemSection = false;
                        inDefaultSection = false;
                    }
                }
                else
                {
                    inItemSection = false;
                    inDefaultSection = false;
                }
            }
            else
            {
                int eqIndex = trimmed.IndexOf('=');
                // Skips lines with no '=' and lines whose key would be empty.
                if (eqIndex <= 0) continue;

                var key = trimmed[..eqIndex].Trim();
                var value = trimmed[(eqIndex + 1)..].Trim();

                // Check for Frame=path (Frame1=, Frame2=, etc.)
                if (key.StartsWith("Frame", StringComparison.OrdinalIgnoreCase) &&
                    !key.Equals("FrameAmount", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first Frame key counts. Later frames, and repeated sections for an
                    // id already mapped, are ignored. FrameAmount is excluded because it also
                    // starts with Frame.
                    if (inDefaultSection && defaultPath == null)
                    {
                        defaultPath = NormalizePath(value);
                    }
                    else if (inItemSection && !mappings.ContainsKey(currentItem))
                    {
                        mappings[currentItem] = NormalizePath(value);
                        totalMappings++;
                    }
                }
            }
        }

        LogFile.Write($"[AniMappingLoader] Loaded {totalMappings} mappings from {Path.GetFileName(sourceName)}");

        var parsed = new Table(mappings, defaultPath);
        return parsed;
    }

    /// <summary>
    /// Gets the ANI path for an item ID.
    /// Lookup order:
    ///   1. Exact match on full itemId.
    ///   2. itemId with its last digit cleared.
    ///   3. Plus tier buckets (tier*1000000 + id) for tiers 3-9.
    ///   4. itemId with its last three digits cleared.
    /// If nothing hits, returns null.
    /// </summary>
    public string? GetPath(uint itemId)
    {
        // Reading the table once means every step searches the same snapshot, even if a load swaps
        // the table meanwhile.
        var mappings = Volatile.Read(ref _table).Mappings;

        // Step 1: Exact match
        if (mappings.TryGetValue(itemId, out var path))
            return path;

        // Step 2: Clear the last digit
        uint normalized = itemId / 10 * 10;
        // For example, 410338 becomes 410330.
        if (mappings.TryGetValue(normalized, out path))
            return path;

        // Step 3: Plus tier bucket (tier*1000000 + id)
        for (int tier = 3; tier <= 9; tier++)
        {
            // For 410338 with tier 3, the ids tried are 3410338 and then 3410330.
            uint bucketId = (uint)(tier * 1000000 + itemId);
            if (mappings.TryGetValue(bucketId, out path)) return path;

            bucketId = (uint)(tier * 1000000 + normalized);
            if (mappings.TryGetValue(bucketId, out path)) return path;
        }

        // Step 4: Clear the last three digits
        uint truncated = itemId / 1000 * 1000;
        // For example, 410338 becomes 410000.
        if (mappings.TryGetValue(truncated, out path))
            return path;

        return null;
    }

    /// <summary>
    /// Checks only the exact id, without the fallbacks that GetPath uses.
    /// </summary>
    public bool HasMapping(uint itemId) => Volatile.Read(ref _table).Mappings.ContainsKey(itemId);

    public void Clear()
    {
        // After Clear, the next load adopts its parsed table directly instead of merging.
        lock (_loadLock)
            Volatile.Write(ref _table, Empty);
    }

    private static string NormalizePath(string path)
    {
        // Both slash kinds end up as the platform separator. On Windows, "a/b\c" becomes "a\b\c".
        return path.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
    }
}
