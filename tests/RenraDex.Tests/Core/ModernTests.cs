/*
 * Parses small JSON documents for the equipment catalog, the player-visual registry and an
 * equipment descriptor, then checks lookups, validation errors and appearance resolution. The JSON
 * is written with single quotes and converted by Utf8. Catalog and Registry agree on catalog
 * revision "r1" and on item ids 500000 and 1050000. Look uses the registry's only body (1003,
 * "male", "b1", "p1"), so Resolve reaches the item rules. ModernAppearanceTracker is checked for
 * rejecting a snapshot it has already accepted.
 */
using System.Text;
using RenraDex.Core.Modern;
using Xunit;

namespace RenraDex.Tests.Core;

public class ModernTests
{
    /// <summary>
    /// Sixty-four hex digits, the length of a SHA-256 digest in hex, so every file reference has a
    /// well-formed hash field.
    /// </summary>
    const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    /// <summary>
    /// Built with real double quotes, so it stays valid JSON when spliced into text that Utf8 later
    /// converts.
    /// </summary>
    static string File(string path) => $"{{\"path\":\"{path}\",\"sha256\":\"{Hash}\",\"bytes\":10}}";
    /// <summary>
    /// Every apostrophe becomes a double quote, so no value in these documents can contain an
    /// apostrophe.
    /// </summary>
    static byte[] Utf8(string json) => Encoding.UTF8.GetBytes(json.Replace('\'', '"'));
    static ModernEquipmentCatalog Catalog(string items) => ModernEquipmentCatalog.Parse(Utf8(
        "{'format':'forge-equipment-catalog','schemaVersion':1,'revision':'r1','items':[" + items + "]}"));
    /// <summary>
    /// Every item points at asset "bow", revision "v2". The path parameter lets one case pass a
    /// descriptor path that climbs out of its folder.
    /// </summary>
    static string Item(uint id, string path = "bow/equipment.json") => $"{{'itemId':{id},'assetId':'bow','revision':'v2','descriptor':{File(path)}}}";

    [Fact]
    public void CatalogFindsItsEntriesAndFeedsRegistryValidation()
    {
        var catalog = Catalog(Item(500000) + "," + Item(1050000));
        Assert.Equal(("bow", "v2", "bow/equipment.json"), (catalog.Find(1050000)!.AssetId, catalog.Find(1050000)!.Revision, catalog.Find(1050000)!.Descriptor.Path));
        Assert.Null(catalog.Find(410000));
        // A catalog covering both registry items validates without throwing. One holding only
        // 500000 lacks the registry's 1050000 and throws InvalidDataException.
        Registry().ValidateCatalog(catalog);
        Assert.Throws<InvalidDataException>(() => Registry().ValidateCatalog(Catalog(Item(500000))));
    }

    /// <summary>
    /// A repeated itemId and a descriptor path starting with "../" are each rejected while the
    /// catalog is parsed, before any lookup.
    /// </summary>
    [Theory]
    [InlineData(true)]   // duplicate item
    [InlineData(false)]  // unsafe descriptor path
    public void CatalogRejectsDuplicateItemsAndUnsafePaths(bool duplicate)
        => Assert.Throws<InvalidDataException>(() => Catalog(duplicate ? Item(1) + "," + Item(1) : Item(1, "../x.json")));

    /// <summary>
    /// One body with weapon family 500 and two items: 500000 in slot 4 and 1050000 in slot 5.
    /// Resolve reads these when matching a snapshot's items.
    /// </summary>
    static ModernPlayerVisualRegistry Registry() => ModernPlayerVisualRegistry.Parse(Utf8(
        "{'format':'forge-player-visuals','schemaVersion':1,'catalogRevision':'r1','equipmentCatalog':" + File("catalog.json") +
        ",'bodies':[{'legacyBody':1003,'assetId':'male','revision':'b1','profile':'p1','manifest':" + File("male/model.json") +
        ",'scale':1,'yawDegrees':0,'defaults':[],'hairStyles':[],'weaponFamilies':[500],'unmappedHair':'body-default'}]," +
        "'items':[{'itemId':500000,'slot':4,'colors':[0]},{'itemId':1050000,'slot':5,'colors':[0]}]}"));

    static ModernAppearanceSnapshot Look(params ModernAppearanceItem[] items)
        => new(Guid.NewGuid(), 7, 1, 1, "r1", 1003, 0, ModernTransformation.Normal, "male", "b1", "p1", items);

    [Fact]
    public void BowAmmunitionResolvesOnlyBesideASupportedBow()
    {
        var bow = new ModernAppearanceItem(4, 500000, 1, 0);
        var arrows = new ModernAppearanceItem(5, 1050000, 2, 0);
        // The bow and the arrows together resolve as ready, and EquipmentItems keeps both in slot
        // order.
        var resolved = Registry().Resolve(Look(bow, arrows));
        Assert.True(resolved.Ready, resolved.Reason);
        Assert.Equal(new[] { 500000u, 1050000u }, resolved.EquipmentItems.Select(i => i.ItemId));
        // Arrows without the bow do not resolve, and Reason names the unsupported ammunition.
        Assert.Equal("legacy: unsupported bow ammunition", Registry().Resolve(Look(arrows)).Reason);
    }

    /// <summary>
    /// A schema-5 descriptor with one variant for profile p1. Its base model and one level-1 LOD
    /// give it levels 0 and 1. It has one rigid component and a single color variant, color 3,
    /// whose materials each case supplies.
    /// </summary>
    static byte[] Equipment(string materials) => Utf8(
        "{'format':'forge-equipment','schemaVersion':5,'assetId':'bow','revision':'v2','requiredCapabilities':['rigid-v1','surface-coverage-v1','equipment-colors-v1']," +
        "'variants':[{'id':'v','bodyProfile':'p1','rigSignature':null,'model':" + File("bow.glb") + ",'lods':[{'level':1,'file':" + File("bow1.glb") + "}]," +
        "'components':[{'id':'c','slot':'weapon','mode':'rigid','socket':'weapon-right','fit':{'translation':[0,0,0],'rotation':[0,0,0,1],'scale':[1,1,1]}," +
        "'hiddenBodyRegions':[],'meshes':[{'node':'Bow','primitive':0}],'coverage':{'surface':'none','regions':[],'hides':[],'hideHair':false}}]," +
        "'motion':null,'effects':null,'colorVariants':[{'color':3,'materials':[" + materials + "]}]}]}");

    [Fact]
    public void ColorVariantsParseWithTheirDescriptor()
    {
        var variant = ModernEquipmentDefinition.Parse(Equipment("{'material':'Wood','lods':[0,1],'baseColorFactor':[1,0,0,1],'textures':[]}")).GetVariant("p1");
        var material = variant.GetColorVariant(3)!.Materials.Single();
        // BaseColorFactor [1,0,0,1] keeps its order, so index 1 is 0.
        Assert.Equal(("Wood", "0,1", 0f), (material.Material, string.Join(",", material.Lods), material.BaseColorFactor![1]));
        // Only color 3 is authored, so color 0 is unsupported.
        Assert.False(variant.SupportsColor(0));
        // A component written with mode "rigid" parses as ModernEquipmentMode.Socketed.
        Assert.Equal(ModernEquipmentMode.Socketed, variant.Components[0].Mode);
    }

    /// <summary>
    /// Each material may list only levels the variant has (0 and 1). Textures must cover every
    /// level the material lists, so one texture for level 0 with lods [0,1] fails.
    /// </summary>
    [Theory]
    [InlineData("{'material':'Wood','lods':[2],'baseColorFactor':null,'textures':[]}")] // level the variant lacks
    [InlineData("{'material':'Wood','lods':[0,1],'baseColorFactor':null,'textures':[{'level':0,'file':" + "{'path':'w.png','sha256':'" + Hash + "','bytes':10}}]}")] // texture for one of two levels
    public void ColorVariantsRejectUnauthoredLevels(string material)
        => Assert.Throws<InvalidDataException>(() => ModernEquipmentDefinition.Parse(Equipment(material)));

    [Fact]
    public void TrackerNamesARepeatedRevisionAba()
    {
        var tracker = new ModernAppearanceTracker();
        var look = Look();
        tracker.BeginSession(look.Epoch, "r1");
        tracker.Spawn(7);
        // The first snapshot after BeginSession and Spawn is accepted. Offering the same snapshot
        // again is rejected with AbaRevision.
        Assert.True(tracker.TryAccept(look));
        Assert.False(tracker.TryAccept(look, out var reason));
        Assert.Equal(ModernAppearanceRejectionReason.AbaRevision, reason);
    }
}
