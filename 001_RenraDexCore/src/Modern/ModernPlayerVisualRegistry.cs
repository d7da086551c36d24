/*
 * Parses a size-limited JSON registry that maps gameplay bodies, hair styles and item IDs to
 * modern equipment asset packages, and throws on any unknown field, out-of-range value or
 * duplicate. Resolve turns an appearance snapshot into an ordered list of equipment item IDs, or
 * into an empty result whose reason starts with "legacy:" or "content-update-required:".
 * ResolveForPresentation calls Resolve again with fewer items when the failure came from an item
 * mapping. ValidateCatalog and ValidateGameplay check a parsed registry against a catalog and
 * against installed gameplay item data. A separate policy decides which actors get GPU
 * secondary-motion simulation.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace RenraDex.Core.Modern;

public sealed class ModernPlayerVisualRegistry
{
    public const int MaxBytes = 1024 * 1024;
    /// <summary>
    /// Keyed by ItemId for lookups in Resolve. Parse rejects duplicate item IDs before the
    /// constructor runs, so ToDictionary does not meet duplicate keys.
    /// </summary>
    private readonly Dictionary<uint, ModernPlayerItem> _items;
    public string CatalogRevision { get; }
    public ModernAssetFile EquipmentCatalog { get; }
    public IReadOnlyList<ModernPlayerBody> Bodies { get; }
    public IReadOnlyList<ModernPlayerItem> Items { get; }
    private ModernPlayerVisualRegistry(string revision, ModernAssetFile catalog, List<ModernPlayerBody> bodies, List<ModernPlayerItem> items)
    { CatalogRevision = revision; EquipmentCatalog = catalog; Bodies = bodies.AsReadOnly(); Items = items.AsReadOnly(); _items = items.ToDictionary(i => i.ItemId); }
    public static ModernPlayerVisualRegistry Parse(ReadOnlySpan<byte> bytes)
    {
        using var doc = ModernEquipmentJson.Document(bytes, "player visuals"); var root = doc.RootElement;
        ModernEquipmentJson.Fields(root, "format", "schemaVersion", "catalogRevision", "equipmentCatalog", "bodies", "items");
        if (ModernEquipmentJson.Text(root, "format", 256) != "forge-player-visuals" || ModernEquipmentJson.Integer(root, "schemaVersion", 1, 1) != 1) throw ModernEquipmentJson.Bad("Unsupported player visual registry.");
        var revision = WireIdentifier(ModernEquipmentJson.Text(root, "catalogRevision", 256));
        var catalog = ModernEquipmentJson.File(root.GetProperty("equipmentCatalog"), 1024L * 1024, ".json");
        var bodies = new List<ModernPlayerBody>();
        foreach (var b in ModernEquipmentJson.Array(root, "bodies", 4))
        {
            // The optional "unmappedHair" field also changes which fields are allowed.
            // "body-default" lets hair styles without a mapping resolve with no hair items.
            // "legacy" keeps the legacy fallback.
            var unmapped=false; if(b.TryGetProperty("unmappedHair",out var policy)){ModernEquipmentJson.Fields(b,"legacyBody","assetId","revision","profile","manifest","scale","yawDegrees","defaults","hairStyles","weaponFamilies","unmappedHair");unmapped=ModernEquipmentJson.Text(b,"unmappedHair",256) switch{"body-default"=>true,"legacy"=>false,_=>throw ModernEquipmentJson.Bad("Unsupported unmapped hair policy.")};} else ModernEquipmentJson.Fields(b,"legacyBody","assetId","revision","profile","manifest","scale","yawDegrees","defaults","hairStyles","weaponFamilies");
            // Only these four legacy body IDs are accepted, and the "bodies" array is capped at
            // four entries.
            var body = UInt(b.GetProperty("legacyBody")); if (body is not (1003u or 1004u or 2001u or 2002u)) throw ModernEquipmentJson.Bad("Unsupported gameplay body.");
            var scale=Number(b,"scale",1,500); var yaw=Number(b,"yawDegrees",-360,360);
            // "color" is optional for each hair style. Hair IDs must be unique within a body, and
            // the checked casts throw when a hair or color value does not fit in a ushort.
            var hair = new Dictionary<ushort, IReadOnlyList<uint>>(); var colors=new Dictionary<ushort,ushort>(); foreach (var h in ModernEquipmentJson.Array(b, "hairStyles", max: 512)) { var hasColor=h.TryGetProperty("color",out _); ModernEquipmentJson.Fields(h,hasColor?["hair","items","color"]:["hair","items"]); var id = checked((ushort)ModernEquipmentJson.Integer(h, "hair")); if (!hair.TryAdd(id, Ids(h, "items"))) throw ModernEquipmentJson.Bad("Duplicate hair style."); if(hasColor)colors.Add(id,checked((ushort)ModernEquipmentJson.Integer(h,"color"))); }
            // The manifest must name a model.json file inside a package directory. A bare
            // "model.json" has no leading slash and is rejected.
            var manifest = ModernEquipmentJson.File(b.GetProperty("manifest"), 1024L * 1024, ".json"); if (!manifest.Path.EndsWith("/model.json", StringComparison.Ordinal)) throw ModernEquipmentJson.Bad("Body manifest must name model.json in its package.");
            bodies.Add(new ModernPlayerBody(body, WireIdentifier(ModernEquipmentJson.Text(b, "assetId", 256)), WireIdentifier(ModernEquipmentJson.Text(b, "revision", 256)), WireIdentifier(ModernEquipmentJson.Text(b, "profile", 256)), manifest, scale, yaw, Ids(b, "defaults"), new ReadOnlyDictionary<ushort, IReadOnlyList<uint>>(hair), Ids(b, "weaponFamilies")){UseBodyForUnmappedHair=unmapped,HairColors=new ReadOnlyDictionary<ushort,ushort>(colors)});
        }
        // LegacyBody must be unique, so each legacy body ID selects at most one entry.
        if (bodies.Count == 0 || bodies.Select(b => b.LegacyBody).Distinct().Count() != bodies.Count) throw ModernEquipmentJson.Bad("Body entries must be nonempty and unique.");
        // Slots run from 1 to 12, must be visible and must not be Arrow. Each item lists between
        // one and sixteen distinct ushort colors.
        var items = new List<ModernPlayerItem>(); foreach (var i in ModernEquipmentJson.Array(root, "items", 4096)) { ModernEquipmentJson.Fields(i, "itemId", "slot", "colors"); var id = UInt(i.GetProperty("itemId")); var slot=(byte)ModernEquipmentJson.Integer(i,"slot",1,12); if(!IsVisualSlot(slot)||slot==(byte)ModernEquipmentSlot.Arrow)throw ModernEquipmentJson.Bad("Item mapping must use a supported visible gameplay slot."); var colors = ModernEquipmentJson.Array(i, "colors", 16).Select(c => { if (c.ValueKind != JsonValueKind.Number || !c.TryGetUInt16(out var value)) throw ModernEquipmentJson.Bad("Invalid item color."); return value; }).ToArray(); if (colors.Length == 0 || colors.Distinct().Count() != colors.Length) throw ModernEquipmentJson.Bad("Colors must be explicit and unique."); items.Add(new ModernPlayerItem(id, slot, Array.AsReadOnly(colors))); }
        if (items.Select(i => i.ItemId).Distinct().Count() != items.Count) throw ModernEquipmentJson.Bad("Duplicate gameplay item mapping.");
        return new ModernPlayerVisualRegistry(revision, catalog, bodies, items);
    }
    public ModernPlayerVisualResolution Resolve(ModernAppearanceSnapshot appearance)
    {
        static ModernPlayerVisualResolution No(string why)=>new(null,Array.Empty<uint>(),why);
        // Checks run in a fixed order: catalog revision, then transformation, then empty body
        // identity, then body lookup. The first failing check decides the reason.
        if (appearance.CatalogRevision != CatalogRevision) return No("content-update-required: catalog revision");
        if (appearance.Transformation != default) return No("legacy: transformed actor");
        if (appearance.BodyAssetId.Length == 0 && appearance.BodyRevision.Length == 0 && appearance.BodyProfile.Length == 0) return No("legacy: server selected existing appearance");
        // All four identity fields must match. Because LegacyBody is unique, at most one body can
        // qualify.
        var body = Bodies.SingleOrDefault(b => b.LegacyBody == appearance.LegacyBody && b.AssetId == appearance.BodyAssetId && b.Revision == appearance.BodyRevision && b.Profile == appearance.BodyProfile);
        if (body == null) return No("content-update-required: body identity");
        var hair = HairAppearanceCatalog.ResolveDisplayHair(body, appearance.Hair);
        // If the hair is unmapped and the body allows the body default, resolution goes on with no
        // hair items.
        if (!body.HairStyles.TryGetValue(hair, out var hairItems)){if(!body.UseBodyForUnmappedHair)return No("legacy: unsupported hair style");hairItems=Array.Empty<uint>();}
        // The authored hair color is applied only to hair items. Default items carry a null color.
        var hairColor=body.HairColors.TryGetValue(hair,out var authoredHairColor)?(ushort?)authoredHairColor:null;
        // The order is body defaults first, then hair items, then appearance items in snapshot
        // order.
        var ordered = body.Defaults.Select(id => new ModernEquipmentItem(id, null)).Concat(hairItems.Select(id => new ModernEquipmentItem(id, hairColor))).ToList();
        foreach (var item in appearance.Items)
        {
            // Item IDs in the 1050xxx range are bow ammunition, for example 1050000 / 1000 = 1050.
            var bow=item.ItemId/1000u==1050u;
            // Ammunition must sit in the Shield slot on a body with a supported bow. Unmapped
            // ammunition is skipped without failing, and only 1050000 has an accepted visual.
            if (bow) { if(item.Slot!=(byte)ModernEquipmentSlot.Shield || !ModernBowAmmunitionPolicy.HasSupportedBow(appearance,body))return No("legacy: unsupported bow ammunition"); if(!_items.ContainsKey(item.ItemId))continue; if(item.ItemId!=1050000u)return No("legacy: unsupported bow ammunition visual");}
            // Items in slots that are not visible add nothing to the result.
            if (!IsVisualSlot(item.Slot)) continue;
            _items.TryGetValue(item.ItemId, out var visual);
            if (visual != null && !SupportsSlot(visual, item.Slot)) return No("legacy: unmapped visual item/slot");
            // Ammunition has no normal-variant lookup, so its fallback is its own mapping.
            var normalFallback=bow?visual:FindNormalItem(item.ItemId,item.Slot);
            // If the snapshot color is not among the mapped colors, the normal variant is used
            // without color. For example, 480017 with an unlisted color falls back to the first of
            // 480010 to 480015 that supports the slot. A matching color keeps that color and
            // records the fallback ID for later use.
            if (visual == null || visual.Colors.All(c => c != item.Color)) { if(normalFallback==null) return No("legacy: unmapped normal visual item/slot"); visual=normalFallback; ordered.Add(new ModernEquipmentItem(visual.ItemId,null){AttachmentSlot=AttachmentSlot(visual,item.Slot)}); } else ordered.Add(new ModernEquipmentItem(visual.ItemId,item.Color){NormalFallbackItemId=normalFallback?.ItemId,AttachmentSlot=AttachmentSlot(visual,item.Slot)});
            // Weapon and shield items need their family (ItemId / 1000) in the body's weapon
            // families. This check runs after the item was added, so any failure throws away the
            // whole result.
            if (item.Slot is (byte)ModernEquipmentSlot.Weapon or (byte)ModernEquipmentSlot.Shield && !bow && !body.WeaponFamilies.Contains(item.ItemId / 1000)) return No("legacy: unsupported weapon animation family");
        }
        // At most 32 entries are allowed. The same item may appear twice only with different
        // attachment slots, such as a weapon mapping also attached in the shield slot.
        var ids = ordered.Select(item => item.ItemId).ToList(); if (ids.Count > 32 || ordered.Select(item => (item.ItemId, item.AttachmentSlot)).Distinct().Count() != ids.Count) return No("legacy: conflicting visual selection");
        return new ModernPlayerVisualResolution(body, ids.AsReadOnly(), "") { EquipmentItems=ordered.AsReadOnly() };
    }

    public ModernPlayerVisualResolution ResolveForPresentation(ModernAppearanceSnapshot appearance)
    { ModernAppearanceSnapshot WithItems(IReadOnlyList<ModernAppearanceItem> items)=>new(appearance.Epoch,appearance.ActorUid,appearance.Incarnation,appearance.Revision,appearance.CatalogRevision,appearance.LegacyBody,appearance.Hair,appearance.Transformation,appearance.BodyAssetId,appearance.BodyRevision,appearance.BodyProfile,items);
      // Only item-related failures are retried. Revision, body and hair failures are returned
      // unchanged.
      var resolution=Resolve(appearance); if(resolution.Ready||!(resolution.Reason.StartsWith("legacy: unmapped",StringComparison.Ordinal)||resolution.Reason is "legacy: unsupported weapon animation family"||resolution.Reason.StartsWith("legacy: unsupported bow ammunition",StringComparison.Ordinal)))return resolution;
      // Items are accepted one at a time, and each one that makes Resolve fail is dropped.
      // Ammunition (family 1050) is tried last, after the other items. If an item in slot 3 or 9
      // cannot be kept, the original failure is returned. Each step calls Resolve again, so the
      // work grows with the square of the item count.
      var accepted=new List<ModernAppearanceItem>(); foreach(var item in appearance.Items.OrderBy(i=>i.ItemId/1000==1050?1:0)){accepted.Add(item);if(!Resolve(WithItems(accepted)).Ready){accepted.RemoveAt(accepted.Count-1);if(item.Slot is 3 or 9)return resolution;}}return Resolve(WithItems(accepted));}
    private ModernPlayerItem? FindNormalItem(uint itemId,byte slot)
    {
        // Variants ending in 0 to 5 count as normal and are used directly when they support the
        // slot. Higher last digits fall through to the family search.
        if(itemId%10<=5&&_items.TryGetValue(itemId,out var direct)&&SupportsSlot(direct,slot))return direct;
        var family=itemId/10*10;
        // The family base clears the last digit (480017 becomes 480010), and the lowest mapped
        // variant that supports the slot wins.
        for(uint variant=0;variant<=5;variant++)if(_items.TryGetValue(family+variant,out var item)&&SupportsSlot(item,slot))return item;
        return null;
    }
    /// <summary>
    /// A weapon mapping may also serve the Shield slot, but only for families 410 to 490 and 601 to
    /// 624.
    /// </summary>
    private static bool SupportsSlot(ModernPlayerItem item,byte slot)=>item.Slot==slot||(item.Slot==(byte)ModernEquipmentSlot.Weapon&&slot==(byte)ModernEquipmentSlot.Shield&&item.ItemId/1000 is >=601 and<=624 or >=410 and<=490);
    /// <summary>
    /// A nonzero value marks a weapon mapping shown in the Shield slot. Every other placement gets
    /// 0.
    /// </summary>
    private static byte AttachmentSlot(ModernPlayerItem item,byte slot)=>item.Slot==(byte)ModernEquipmentSlot.Weapon&&slot==(byte)ModernEquipmentSlot.Shield?(byte)ModernEquipmentSlot.Shield:(byte)0;
    public void ValidateCatalog(ModernEquipmentCatalog catalog)
    {
        if (catalog.Revision != CatalogRevision) throw ModernEquipmentJson.Bad("Player registry/catalog revision mismatch.");
        // Every mapped item, body default and hair item must exist in the catalog. The first
        // missing ID is named in the exception.
        foreach (var id in Items.Select(i => i.ItemId).Concat(Bodies.SelectMany(b => b.Defaults.Concat(b.HairStyles.Values.SelectMany(x => x))))) if (catalog.Find(id) == null) throw ModernEquipmentJson.Bad("Player registry references missing catalog item: " + id);
    }
    public void ValidateGameplay(Func<uint,byte?> slotForItem,Func<uint,bool> twoHanded)
    {
        // The installed slot must be nonzero and equal the mapped slot. The one exception is an
        // item installed as Weapon, mapped to Shield and not two-handed.
        foreach(var item in Items){var installed=slotForItem(item.ItemId);if(installed.HasValue&&installed!=0&&(installed==item.Slot||(installed==(byte)ModernEquipmentSlot.Weapon&&item.Slot==(byte)ModernEquipmentSlot.Shield&&!twoHanded(item.ItemId))))continue;throw ModernEquipmentJson.Bad("Player visual mapping conflicts with installed gameplay item/slot: "+item.ItemId);}
    }
    public static bool IsVisualSlot(byte slot) => slot is 1 or 3 or (byte)ModernEquipmentSlot.Weapon or (byte)ModernEquipmentSlot.Shield or 8 or 9 or (byte)ModernEquipmentSlot.Arrow;
    /// <summary>
    /// Accepts only finite JSON numbers that fit a float, within the inclusive range [min, max].
    /// </summary>
    private static float Number(JsonElement root,string name,float min,float max){var v=root.GetProperty(name);if(v.ValueKind!=JsonValueKind.Number||!v.TryGetSingle(out var n)||!float.IsFinite(n)||n<min||n>max)throw ModernEquipmentJson.Bad("Invalid number: "+name);return n;}
    private static string WireIdentifier(string value)
    {
        // The length limit is checked on the raw text, before Identifier runs.
        if (value.Length > 96)
            throw ModernEquipmentJson.Bad("Player identity exceeds protocol limit.");
        return ModernEquipmentJson.Identifier(value);
    }
    /// <summary>
    /// Zero, negative, fractional and non-numeric values are all rejected.
    /// </summary>
    private static uint UInt(JsonElement value) { if (value.ValueKind != JsonValueKind.Number || !value.TryGetUInt32(out var v) || v == 0) throw ModernEquipmentJson.Bad("Expected nonzero item/body ID."); return v; }
    /// <summary>
    /// Allows up to 32 distinct nonzero IDs, in authored order.
    /// </summary>
    private static IReadOnlyList<uint> Ids(JsonElement root,string name){var values=ModernEquipmentJson.Array(root,name,32).Select(UInt).ToArray();if(values.Distinct().Count()!=values.Length)throw ModernEquipmentJson.Bad("Duplicate cosmetic package key.");return Array.AsReadOnly(values);}
}
public static class ModernSecondaryMotionPolicy
{
    public static bool ShouldSimulate(ModernMotionMode mode, ModernMotionSubject subject, uint entityUid, uint ownerUid, uint localUid)
        => mode == ModernMotionMode.Gpu && localUid != 0 && (subject == ModernMotionSubject.Avatar ? entityUid == localUid : subject == ModernMotionSubject.Companion && ownerUid == localUid);
}
