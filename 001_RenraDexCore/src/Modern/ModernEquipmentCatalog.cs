using System.Collections.ObjectModel;

namespace RenraDex.Core.Modern;

/// <summary>One catalog row: the authenticated equipment descriptor drawn for a gameplay item.</summary>
public sealed record ModernEquipmentCatalogEntry(string AssetId, string Revision, ModernAssetFile Descriptor);

/// <summary>
/// Item-to-equipment catalog named by the player visual registry ("forge-equipment-catalog"):
/// a revision plus items of itemId, assetId, revision and descriptor file.
/// </summary>
public sealed class ModernEquipmentCatalog
{
    public const int MaxItems = 4096;
    private readonly IReadOnlyDictionary<uint, ModernEquipmentCatalogEntry> _entries;

    /// <summary>Catalog revision; the registry must name the same one.</summary>
    public string Revision { get; }

    private ModernEquipmentCatalog(string revision, Dictionary<uint, ModernEquipmentCatalogEntry> entries)
    {
        Revision = revision;
        _entries = new ReadOnlyDictionary<uint, ModernEquipmentCatalogEntry>(entries);
    }

    /// <summary>The entry for a gameplay item, or null when the catalog has none.</summary>
    public ModernEquipmentCatalogEntry? Find(uint itemId) => _entries.GetValueOrDefault(itemId);

    /// <summary>Parses the UTF-8 JSON catalog; unknown fields, duplicate items and unsafe paths are rejected.</summary>
    public static ModernEquipmentCatalog Parse(ReadOnlySpan<byte> utf8)
    {
        using var document = ModernEquipmentJson.Document(utf8, "equipment catalog");
        var root = document.RootElement;
        ModernEquipmentJson.Fields(root, "format", "schemaVersion", "revision", "items");
        if (ModernEquipmentJson.Text(root, "format") != "forge-equipment-catalog" || ModernEquipmentJson.Integer(root, "schemaVersion", 1, 1) != 1)
            throw ModernEquipmentJson.Bad("Unsupported equipment catalog format/version.");
        var revision = ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(root, "revision"));
        var entries = new Dictionary<uint, ModernEquipmentCatalogEntry>();
        foreach (var item in ModernEquipmentJson.Array(root, "items", MaxItems))
        {
            ModernEquipmentJson.Fields(item, "itemId", "assetId", "revision", "descriptor");
            var itemId = ModernEquipmentJson.ItemId(item);
            var entry = new ModernEquipmentCatalogEntry(
                ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(item, "assetId")),
                ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(item, "revision")),
                ModernEquipmentJson.File(item.GetProperty("descriptor"), ModernEquipmentDefinition.MaxBytes, ".json"));
            if (!entries.TryAdd(itemId, entry)) throw ModernEquipmentJson.Bad("Duplicate equipment catalog item: " + itemId);
        }
        return new(revision, entries);
    }
}
