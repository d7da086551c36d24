/*
 * Reads and builds the item-usage packet (id 1009), which carries one action code plus numeric
 * arguments for many unrelated operations such as equipping, dropping, shop trades, warehouse
 * silver and vending stalls. Every builder writes the same four-uint body: a subject UID or 0, an
 * argument, the UsageType code and a millisecond tick stamp, then lets PacketWriter finish the
 * packet. CreateBuyItem alone appends a fifth count field. Parse reads that body back and picks up
 * to three trailing extra uints only when room remains.
 */
namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Item Usage message - used for equipping, unequipping, using items
/// </summary>
public class MsgItemUsage
{
    public const ushort PacketId = 1009;

    public uint ItemUID { get; set; }
    public uint dwParam { get; set; } // Equipment position for equip/unequip
    public UsageType Action { get; set; }
    public uint Timestamp { get; set; }
    public uint dwExtraInfo { get; set; }
    public uint dwExtraInfo2 { get; set; }
    public uint dwExtraInfo3 { get; set; }

    /// <summary>
    /// Reads the four fixed uints at offsets 4, 8, 12 and 16; data shorter than 20 bytes throws
    /// from BitConverter.
    /// </summary>
    public static MsgItemUsage Parse(byte[] data)
    {
        var msg = new MsgItemUsage();
        int pos = 4; // Skip header
        
        msg.ItemUID = BitConverter.ToUInt32(data, pos);
        pos += 4;
        msg.dwParam = BitConverter.ToUInt32(data, pos);
        pos += 4;
        msg.Action = (UsageType)BitConverter.ToUInt32(data, pos);
        pos += 4;
        msg.Timestamp = BitConverter.ToUInt32(data, pos);
        pos += 4;
        
        // Optional extra fields
        if (pos + 4 <= data.Length - 8)
        {
            // Each extra is read only if its four bytes end no later than 8 bytes before the array
            // end, so the final 8 bytes are never taken as fields. For a 32-byte array, pos 20
            // gives 24 <= 24 and dwExtraInfo is read; then 28 <= 24 fails and both later extras
            // stay 0.
            msg.dwExtraInfo = BitConverter.ToUInt32(data, pos);
            pos += 4;
        }
        if (pos + 4 <= data.Length - 8)
        {
            msg.dwExtraInfo2 = BitConverter.ToUInt32(data, pos);
            pos += 4;
        }
        if (pos + 4 <= data.Length - 8)
        {
            msg.dwExtraInfo3 = BitConverter.ToUInt32(data, pos);
        }

        return msg;
    }
    
    /// <summary>
    /// The ushort position enum is widened into the uint argument slot. The timestamp is
    /// Environment.TickCount reinterpreted as uint, so its bit pattern is kept even after the int
    /// wraps to negative values.
    /// </summary>
    public static byte[] CreateEquip(uint itemUID, EquipPosition position)
    {
        var packet = new PacketWriter((ushort)1009); // MsgItemUsage
        packet.Write(itemUID);
        packet.Write((uint)position);
        packet.Write((uint)UsageType.Equip);
        packet.Write((uint)Environment.TickCount);
        return packet.Finalize();
    }
    
    /// <summary>
    /// Identical to CreateEquip apart from the Unequip code 6, so the position argument names the
    /// slot being cleared.
    /// </summary>
    public static byte[] CreateUnequip(uint itemUID, EquipPosition position)
    {
        var packet = new PacketWriter((ushort)1009); // MsgItemUsage
        packet.Write(itemUID);
        packet.Write((uint)position);
        packet.Write((uint)UsageType.Unequip);
        packet.Write((uint)Environment.TickCount);
        return packet.Finalize();
    }
    
    /// <summary>
    /// Sends the Equip code 4 with argument 0, the value of EquipPosition.Inventory, so it matches
    /// a CreateEquip call whose position is Inventory.
    /// </summary>
    public static byte[] CreateUse(uint itemUID)
    {
        var packet = new PacketWriter((ushort)1009);
        packet.Write(itemUID);
        packet.Write(0u);                                   // dwParam: 0
        packet.Write((uint)UsageType.Equip);  // dwData2: 4 (Equip/use action)
        packet.Write((uint)Environment.TickCount);           // timestamp
        return packet.Finalize();
    }
    
    public static byte[] CreateDrop(uint itemUID, ushort x, ushort y)
    {
        // dwParam=(y<<16)|x, dwData2=37
        var packet = new PacketWriter((ushort)1009);
        packet.Write(itemUID);
        // Packs y into the high 16 bits and x into the low 16: x=300, y=200 gives 200*65536+300 =
        // 13107500.
        packet.Write((uint)((y << 16) | x));  // dwParam
        packet.Write((uint)UsageType.DropItem); // dwData2 = 37
        packet.Write((uint)Environment.TickCount);
        return packet.Finalize();
    }

    /// <summary>
    /// Carries no item or argument; only the Ping code and the tick stamp vary.
    /// </summary>
    public static byte[] CreatePing()
    {
        var packet = new PacketWriter((ushort)1009);
        packet.Write(0u);
        packet.Write(0u);
        packet.Write((uint)UsageType.Ping);
        packet.Write((uint)Environment.TickCount);
        return packet.Finalize();
    }

    public static byte[] CreateShowWarehouseMoney()
    {
        var packet = new PacketWriter((ushort)1009);
        packet.Write(0u);
        packet.Write(0u);
        packet.Write((uint)UsageType.ShowWarehouseMoney);
        packet.Write((uint)Environment.TickCount);
        return packet.Finalize();
    }

    /// <summary>
    /// The ulong amount is cast to uint, keeping only the low 32 bits, so 5,000,000,000 goes out as
    /// 705,032,704.
    /// </summary>
    public static byte[] CreateDepositWarehouse(ulong amount)
    {
        var packet = new PacketWriter((ushort)1009);
        packet.Write(0u);
        packet.Write((uint)amount);
        packet.Write((uint)UsageType.DepositWarehouse);
        packet.Write((uint)Environment.TickCount);
        return packet.Finalize();
    }

    /// <summary>
    /// Same layout and same 32-bit cast of amount as CreateDepositWarehouse; only the action code
    /// 11 differs.
    /// </summary>
    public static byte[] CreateWarehouseWithdraw(ulong amount)
    {
        var packet = new PacketWriter((ushort)1009);
        packet.Write(0u);
        packet.Write((uint)amount);
        packet.Write((uint)UsageType.WarehouseWithdraw);
        packet.Write((uint)Environment.TickCount);
        return packet.Finalize();
    }

    /// <summary>
    /// This is the only builder with a fifth uint, at offset 20. Parse reads that slot as
    /// dwExtraInfo only when the array is at least 32 bytes long.
    /// </summary>
    public static byte[] CreateBuyItem(uint shopNpcUid, uint itemId, uint count = 1)
    {
        var packet = new PacketWriter((ushort)1009);
        packet.Write(shopNpcUid);                              // Shop NPC UID
        packet.Write(itemId);                                  // Item ID to purchase
        packet.Write((uint)UsageType.BuyItem);                 // Sub-type = 1
        packet.Write((uint)Environment.TickCount);             // Timestamp
        packet.Write(count);                                   // Quantity
        return packet.Finalize();
    }

    public static byte[] CreateSellItem(uint shopNpcUid, uint playerItemUid)
    {
        var packet = new PacketWriter((ushort)1009);
        packet.Write(shopNpcUid);                              // Shop NPC UID
        packet.Write(playerItemUid);                           // Player's inventory item UID to sell
        packet.Write((uint)UsageType.SellItem);                // Sub-type = 2
        packet.Write((uint)Environment.TickCount);             // Timestamp
        return packet.Finalize();
    }

    /// <summary>Add item from inventory to your own vending stall. useCPs=true sells for ConquerPoints.</summary>
    public static byte[] CreateAddVendingItem(uint itemUID, uint price, bool useCPs)
    {
        // The price sits in the argument slot as a plain uint with no currency field of its own;
        // useCPs alone chooses action 29 instead of 22.
        var packet = new PacketWriter((ushort)1009);
        packet.Write(itemUID);                                            // dwParam = item UID
        packet.Write(price);                                              // data = price
        packet.Write(useCPs ? (uint)UsageType.AddVendingItemConquerPts
                            : (uint)UsageType.AddVendingItemGold);        // data2 = sub-type
        packet.Write((uint)Environment.TickCount);
        return packet.Finalize();
    }

    /// <summary>Remove an item from your own vending stall.</summary>
    public static byte[] CreateRemoveVendingItem(uint itemUID)
    {
        // Writes 0 as the argument, so the stall entry is identified by the item UID alone.
        var packet = new PacketWriter((ushort)1009);
        packet.Write(itemUID);
        packet.Write(0u);
        packet.Write((uint)UsageType.RemoveVendingItem);
        packet.Write((uint)Environment.TickCount);
        return packet.Finalize();
    }

    /// <summary>Request to view another player's vending stall.</summary>
    public static byte[] CreateShowVendingList(uint vendorNpcUID)
    {
        // Here the vendor UID goes in the first slot, where the item builders put the item UID.
        var packet = new PacketWriter((ushort)1009);
        packet.Write(vendorNpcUID);                         // dwParam = vendor NPC UID
        packet.Write(0u);
        packet.Write((uint)UsageType.ShowVendingList);
        packet.Write((uint)Environment.TickCount);
        return packet.Finalize();
    }

    /// <summary>Buy an item from another player's vending stall.</summary>
    public static byte[] CreateBuyVendingItem(uint itemUID, uint vendorNpcUID)
    {
        // The order is item UID then vendor UID, the reverse of CreateShowVendingList's first
        // slot, so swapping the arguments sends a different request.
        var packet = new PacketWriter((ushort)1009);
        packet.Write(itemUID);                              // dwParam = item UID in vendor stall
        packet.Write(vendorNpcUID);                         // data = vendor NPC UID
        packet.Write((uint)UsageType.BuyVendingItem);
        packet.Write((uint)Environment.TickCount);
        return packet.Finalize();
    }

    /// Item usage action IDs.
    public enum UsageType : uint
    {
        /// <summary>
        /// These are wire values with gaps, such as 12, 13 and 16, that have no name here.
        /// </summary>
        BuyItem                 = 1,    // Buying from shop
        SellItem                = 2,    // Selling to shop
        RemoveInventory         = 3,
        Equip                   = 4,
        SetEquipPosition        = 5,
        Unequip                 = 6,
        UpgradeEnchant          = 7,
        ArrowReload             = 8,
        ShowWarehouseMoney      = 9,    // Show warehouse balance
        DepositWarehouse        = 10,   // Deposit money
        WarehouseWithdraw       = 11,   // Withdraw money
        RepairItem              = 14,
        RepairItemVIP           = 15,
        UpdateDurability        = 17,
        RemoveEquipment         = 18,
        UpgradeDragonball       = 19,
        UpgradeMeteor           = 20,
        ShowVendingList         = 21,   // View another player's vending stall
        AddVendingItemGold      = 22,   // Add item to own vending stall (gold price)
        RemoveVendingItem       = 23,
        BuyVendingItem          = 24,
        UpdateArrowCount        = 25,
        ParticleEffect          = 26,
        Ping                    = 27,
        UpdateEnchant           = 28,
        AddVendingItemConquerPts = 29,  // Add item to own vending stall (CPs price)
        UpdatePurity            = 35,
        DropItem                = 37,
        DropGold                = 38,
        RedeemGear              = 32,
        ClaimGear               = 33,
        SocketTalismanWithItem  = 35,
        SocketTalismanWithCPs   = 36,
        GemCompose              = 39,
        AddBless                = 40,
        ActiveItems             = 41,
        CreateSocketItem        = 43,
        UnAlternante            = 44,
        Alternante              = 45,
        MergeStackableItems     = 48,
        SplitStack              = 49,
        ReturnedItems           = 50,
        ToristSuper             = 51,
        ShowItem                = 52,
        GarmentShop             = 53,
        DegradeEquipment        = 54,
        BuyItemFromForging      = 55,
        OpenInventorySash       = 56,

        Craft = 1028,
        /// <summary>
        /// Sell, GetSilverInWarehouse, DepositSilver and WithdrawSilver alias 2, 9, 10 and 11, so
        /// code using either name sends the same number.
        /// </summary>
        Sell = SellItem, GetSilverInWarehouse = ShowWarehouseMoney, DepositSilver = DepositWarehouse, WithdrawSilver = WarehouseWithdraw, EquipAlone = 44
    }

    /// <summary>
    /// Equipment positions.
    /// </summary>
    public enum EquipPosition : ushort
    {
        /// <summary>
        /// These match the Position values MsgItem reports, where 1 to 12 count as equipped. Values
        /// 13 and above fall outside MsgItem.IsEquipment, and 14 has no name.
        /// </summary>
        Inventory              = 0,
        Helmet                 = 1,
        Necklace               = 2,
        Armor                  = 3,
        RightWeapon            = 4,   // Primary weapon
        LeftWeapon             = 5,   // Shield/secondary weapon
        Ring                   = 6,
        Talisman               = 7,
        Boots                  = 8,
        Garment                = 9,
        AttackTalisman         = 10,
        DefenseTalisman        = 11,
        Steed                  = 12,
        SteedArmor             = 13,
        RightWeaponAccessory   = 15,
        LeftWeaponAccessory    = 16,
        SteedCrop              = 17,
        // Names the UI and world scene use for the same positions.
        Headwear = Helmet, Coat = Armor, WeaponR = RightWeapon, RightHand = RightWeapon, WeaponL = LeftWeapon, LeftHand = LeftWeapon,
        /// <summary>
        /// Bottle and Gourd both resolve to 7 and DefensiveTalisman to 11, so ToString on 7 may
        /// print any of the names sharing it.
        /// </summary>
        Bottle = Talisman, Gourd = Talisman, DefensiveTalisman = DefenseTalisman,
    }
}
