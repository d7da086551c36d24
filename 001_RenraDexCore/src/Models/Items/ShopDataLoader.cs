using System.Collections.Concurrent;
using RenraDex.Core.Content;

namespace RenraDex.Core.Models.Items;

/// <summary>
/// Loads shops.ini and looks shops up by id (the shopkeeper NPC's UID or the shop id the server
/// sends). Each [section] with an ID= key is one shop; MoneyType= sets its currency and every
/// ItemN= key (ItemAmount aside) adds an item id for sale.
/// </summary>
public static class ShopDataLoader
{
    private static readonly ConcurrentDictionary<uint, ShopDefinition> _shops = new();

    /// <summary>Number of shops loaded.</summary>
    public static int Count => _shops.Count;

    /// <summary>The shop with this id, or null when none is loaded.</summary>
    public static ShopDefinition? GetShop(uint shopId) => _shops.TryGetValue(shopId, out var shop) ? shop : null;

    /// <summary>Load shops.ini from a file path; 0 when the file is missing.</summary>
    public static int Load(string filePath)
    {
        var content = ContentFile.ReadAllText(filePath);
        if (content is null)
        {
            LogFile.Write($"[ShopDataLoader] File not found: {filePath}");
            return 0;
        }
        return LoadFromContent(content, filePath);
    }

    /// <summary>Load shops.ini from string content; replaces the shops loaded before.</summary>
    public static int LoadFromContent(string content, string sourceName = "shops.ini")
    {
        _shops.Clear();
        ShopDefinition? current = null;
        bool hasId = false;
        void Flush()
        {
            if (current != null && hasId) _shops[current.ShopID] = current;
        }

        foreach (var raw in content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            if (line.StartsWith('['))
            {
                Flush();
                current = new ShopDefinition();
                hasId = false;
                continue;
            }
            int eq = line.IndexOf('=');
            if (current == null || eq <= 0) continue;
            string key = line[..eq].Trim();
            string value = line[(eq + 1)..].Trim();
            if (key.Equals("ID", StringComparison.OrdinalIgnoreCase) && uint.TryParse(value, out var id))
            {
                current.ShopID = id;
                hasId = true;
            }
            else if (key.Equals("MoneyType", StringComparison.OrdinalIgnoreCase) && byte.TryParse(value, out var money))
                current.MoneyType = money;
            else if (key.StartsWith("Item", StringComparison.OrdinalIgnoreCase) && key.Length > 4 && char.IsDigit(key[4])
                     && uint.TryParse(value, out var itemId))
                current.ItemIDs.Add(itemId);
        }
        Flush();
        LogFile.Write($"[ShopDataLoader] Loaded {_shops.Count} shops from {sourceName}");
        return _shops.Count;
    }
}
