/*
 * Tests item data loading and item packet handling. The item type table loader is checked on
 * header lines, short rows, unreadable columns and equipment price floors. Inventory packets are
 * routed by mode and position, and compose previews are checked at the level cap. Effect and
 * equipment ini files are parsed into layers and parts with blend defaults.
 */
using System.Text;
using RenraDex.Core.Models.C3;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network.Packets;
using Xunit;

namespace RenraDex.Tests.Core;

public class ItemTests
{
    /// <summary>
    /// Wraps a string as a UTF-8 stream for the parsers that read streams.
    /// </summary>
    private static MemoryStream Text(string s) => new(Encoding.UTF8.GetBytes(s));

    [Fact]
    public void ItemTypeTableLoadsRowsAndRaisesEquipmentPriceFloor()
    {
        // A unique temp name keeps runs apart; the finally block deletes the file and clears the
        // loader's static table.
        var path = Path.Combine(Path.GetTempPath(), $"itemtype_{Guid.NewGuid():N}.txt");
        // The "Amount=2" header and the "123 too short" row are not counted, so Load returns 2.
        File.WriteAllText(path, string.Join('\n',
            "Amount=2",
            "410006 Blade 21 0 10 0 0 0 0 0 0 0 50 0 20 30 0 0 0 0 0 2000 Weapon Nice~blade 0",
            "1000000 Potion 0 0 1 0 0 0 0 0 0 0 25 0 0 0 0 0 0 70 0 0 Potion Heals 0",
            "123 too short"));
        try
        {
            Assert.Equal(2, ItemTypeLoader.Load(path));
            var blade = ItemTypeLoader.GetItemType(410006)!;
            Assert.Equal((ushort)10, blade.RequiredLevel);
            Assert.Equal(30, blade.PhysicalAttackMax);
            Assert.Equal("Weapon", blade.TypeString);
            Assert.Equal(ItemQuality.Refined, blade.Quality);
            Assert.True(blade.IsWeapon);
            // Tier 6 floor: (10000 + 10 levels * 500) * 0.3.
            Assert.Equal(4500u, blade.Price);

            // The potion isn't equipment, so its listed 25 stands, while the blade's listed 50 is
            // raised to the floor.
            var potion = ItemTypeLoader.GetItemType(1000000)!;
            Assert.False(potion.IsEquipment);
            Assert.True(potion.IsConsumable);
            Assert.Equal(25u, potion.Price);
        }
        finally
        {
            // The loader's table is static, so it is cleared to keep these rows from leaking into
            // other tests.
            ItemTypeLoader.Clear();
            File.Delete(path);
        }
    }

    [Fact]
    public void ItemTypeRowWithUnreadableColumnKeepsLaterColumnsInPlace()
    {
        try
        {
            // Profession "-1" is no ushort; the columns after it must still land in their fields.
            ItemTypeLoader.LoadItemTypeDataFromContent(
                "410016 Blade -1 0 15 0 0 0 0 0 0 0 50 0 20 30 0 0 0 0 0 2000 Weapon Nice~blade 0", "test");
            // Required level 15, attack max 30 and durability 2000 sit after the bad column, so
            // each checks that no shift happened.
            var blade = ItemTypeLoader.GetItemType(410016)!;
            Assert.Equal((ushort)15, blade.RequiredLevel);
            Assert.Equal(30, blade.PhysicalAttackMax);
            Assert.Equal((ushort)2000, blade.MaxDurability);
        }
        finally
        {
            ItemTypeLoader.Clear();
        }
    }

    [Fact]
    public void ItemPacketsFillBagAndEquipmentByModeAndPosition()
    {
        var inventory = new Inventory();
        ushort equippedAt = 0;
        inventory.OnItemEquipped += (_, pos) => equippedAt = pos;

        // With no position the potion goes to the bag; the blade at Position 4 is equipped
        // instead, so the bag holds only UID 1.
        inventory.ProcessItemPacket(new MsgItem { UID = 1, ItemID = 1000000, Mode = MsgItem.ItemMode.AddItem });
        inventory.ProcessItemPacket(new MsgItem { UID = 2, ItemID = 410006, Position = 4, Mode = MsgItem.ItemMode.AddItem });
        Assert.Equal(1u, Assert.Single(inventory.Items).UID);
        Assert.Equal(4, equippedAt);
        Assert.Equal(EquipmentSlot.RightWeapon, (EquipmentSlot)equippedAt);

        // Trade mode on a bag item's UID removes it from the bag.
        inventory.ProcessItemPacket(new MsgItem { UID = 1, ItemID = 1000000, Mode = MsgItem.ItemMode.Trade });
        Assert.Empty(inventory.Items);
    }

    [Theory]
    [InlineData(0, 0u, 3, 3, 0u)]    // a +3 stone is worth 120 points: 20 + 20 + 80 climbs three levels
    [InlineData(12, 5u, 1, 12, 0u)]  // already at the cap: no progress
    public void ComposePreviewClimbsLevelsAndStopsAtCap(byte plus, uint progress, byte stonePlus, byte expectedPlus, uint expectedProgress)
    {
        // Preview returns (plus, progress); at the cap, progress 5 drops to 0.
        Assert.Equal((expectedPlus, expectedProgress), ComposeMath.Preview(plus, progress, stonePlus, 0));
    }

    [Fact]
    public void EffectIniBuildsLayersWithBlendAndDefaults()
    {
        var parser = new EffectIniParser();
        // Amount=1 names one layer, but Scale1 adds a second; layer 0 keeps the default scale 100,
        // and ASB 5 / ADB 2 map to SourceAlpha and One.
        parser.Parse(Text("[Fire]\nAmount=1\nEffectId0=100\nTextureId0=200\nASB0=5\nADB0=2\nDelay=30\nOffsetY=2\nBillboard=1\nScale1=50\n"));

        // The lookup ignores case ("fire" finds [Fire]), and an unknown id gives null.
        var fire = parser.GetEffect("fire")!;
        Assert.Equal(2, fire.Layers.Count);
        Assert.Equal(100, fire.Layers[0].EffectMeshId);
        Assert.Equal(BlendMode.SourceAlpha, fire.Layers[0].SourceBlend);
        Assert.Equal(BlendMode.One, fire.Layers[0].DestBlend);
        Assert.Equal(100, fire.Layers[0].Scale);
        Assert.Equal(50, fire.Layers[1].Scale);
        Assert.Equal(30, fire.Delay);
        Assert.Equal(2f, fire.Offset.Y);
        Assert.True(fire.Billboard);
        Assert.Null(parser.GetEffect(42));
    }

    [Fact]
    public void EquipmentIniSkipsNonNumericSectionsAndPadsParts()
    {
        var parser = new EquipmentIniParser();
        // [name] is skipped as non-numeric; Texture2 pads the part list to 3 while PartCount stays
        // 1, and Asb0=5 maps to SrcAlpha.
        parser.Parse(Text("[name]\nMesh0=1\n[137005]\nPart=1\nMesh0=1370050\nTexture2=99\nMaterial0=default\nAsb0=5\n"));

        var def = parser.GetEquipment(137005)!;
        Assert.Single(parser.Equipment);
        Assert.Equal(1, def.PartCount);
        Assert.Equal(3, def.Parts.Count);
        Assert.Equal(1370050, def.Parts[0].MeshId);
        Assert.Equal("default", def.Parts[0].Material);
        Assert.Equal(BlendMode.SrcAlpha, def.Parts[0].SourceBlend);
        Assert.Equal(99, def.Parts[2].TextureId);
    }
}
