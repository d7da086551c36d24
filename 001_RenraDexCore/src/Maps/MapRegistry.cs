using System.Xml.Linq;
using RenraDex.Core.Content;

namespace RenraDex.Core.Maps;

/// <summary>
/// One registered map: its id, display name and content path.
/// </summary>
public class MapEntry
{
    /// <summary>Map id.</summary>
    public int Id { get; init; }

    /// <summary>Name shown to the player; null lets callers fall back to the map header.</summary>
    public string? DisplayName { get; init; }

    /// <summary>Map file path, such as "Content/Maps/map1002.map".</summary>
    public string FilePath { get; init; } = "";
}

/// <summary>
/// Maps ids to map files. Entries come from Content/Maps/MapRegistry.xml
/// (&lt;Map Id="1002" Name="..." File="Content/Maps/map1002.map"/&gt;) when it exists; an id it
/// lacks is registered once its map file stands at Content/Maps/map{id}.map. Paths are taken from
/// the executable's folder.
/// </summary>
public static class MapRegistry
{
    /// <summary>The registry file.</summary>
    public const string RegistryPath = "Content/Maps/MapRegistry.xml";

    private static readonly object Sync = new();
    private static Dictionary<int, MapEntry>? _entries;

    /// <summary>The entry for a map id, or null when the map is unknown.</summary>
    public static MapEntry? GetMapEntry(int mapId)
    {
        lock (Sync)
        {
            var entries = Load();
            if (entries.TryGetValue(mapId, out var entry))
                return entry;
            var path = $"Content/Maps/map{mapId}.map";
            if (!ContentFile.Exists(Path.Combine(AppContext.BaseDirectory, path)))
                return null;
            return entries[mapId] = new MapEntry { Id = mapId, FilePath = path };
        }
    }

    /// <summary>Every entry known so far, by map id.</summary>
    public static IReadOnlyDictionary<int, MapEntry> GetAllEntries()
    {
        lock (Sync)
            return new Dictionary<int, MapEntry>(Load());
    }

    private static Dictionary<int, MapEntry> Load()
    {
        if (_entries != null)
            return _entries;
        _entries = new Dictionary<int, MapEntry>();
        string registryFile = Path.Combine(AppContext.BaseDirectory, RegistryPath);
        try
        {
            if (!ContentFile.Exists(registryFile))
                return _entries;
            foreach (var map in XDocument.Parse(ContentFile.ReadAllText(registryFile)).Descendants("Map"))
            {
                if (!int.TryParse((string?)map.Attribute("Id"), out int id))
                    continue;
                _entries[id] = new MapEntry
                {
                    Id = id,
                    DisplayName = (string?)map.Attribute("Name"),
                    FilePath = (string?)map.Attribute("File") ?? $"Content/Maps/map{id}.map"
                };
            }
            LogFile.Write($"[MapRegistry] Loaded {_entries.Count} maps from {RegistryPath}");
        }
        catch (Exception ex)
        {
            LogFile.Write($"[MapRegistry] Failed to read {RegistryPath}: {ex.Message}");
        }
        return _entries;
    }
}
