/*
 * Decodes the server's item packet (id 1008) from a raw byte array into a flat set of properties,
 * reading fixed offsets after a 4-byte header, and offers small derived views of the result. Parse
 * is the only way data enters. It casts raw numbers into the nested enums without range checks, so
 * unknown codes survive as plain numeric enum values. Equipped items (positions 1 to 12) also get
 * a log line showing the raw colour bytes beside the decoded colour.
 */
namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Item message packet (4-byte header)
/// </summary>
public class MsgItem
{
    public const ushort PacketId = 1008;

    public uint UID { get; set; }
    public uint ItemID { get; set; }
    public ushort Durability { get; set; }
    public ushort MaxDurability { get; set; }
    public ItemMode Mode { get; set; }
    public ushort Position { get; set; }
    public uint SocketProgress { get; set; }
    public GemType SocketOne { get; set; }
    public GemType SocketTwo { get; set; }
    public ItemEffect Effect { get; set; }
    public byte Plus { get; set; }
    public byte Bless { get; set; }
    public byte Bound { get; set; }
    public byte Enchant { get; set; }
    public uint AntiMonsterProgress { get; set; }
    public byte Locked { get; set; }
    public ItemColor Color { get; set; }
    public uint PlusProgress { get; set; }
    public byte Inscribed { get; set; }
    public ushort StackSize { get; set; }

    /// <summary>
    /// Reads fields in wire order with BitConverter, which uses the platform's byte order. The last
    /// read is data[48], so the array must hold at least 49 bytes or a read throws. Offsets are UID
    /// 4, ItemID 8, Durability 12, MaxDurability 14, Mode 16, Position 18, SocketProgress 20,
    /// sockets 24 and 25, Effect 26, Plus to Enchant 28 to 31, AntiMonsterProgress 32, Locked 38,
    /// Color 40, PlusProgress 44. StackSize is not read here and stays 0.
    /// </summary>
    public static MsgItem Parse(byte[] data)
    {
        var item = new MsgItem();
        int pos = 4; // Skip header
        
        item.UID = BitConverter.ToUInt32(data, pos); pos += 4;
        item.ItemID = BitConverter.ToUInt32(data, pos); pos += 4;
        item.Durability = BitConverter.ToUInt16(data, pos); pos += 2;
        item.MaxDurability = BitConverter.ToUInt16(data, pos); pos += 2;
        item.Mode = (ItemMode)BitConverter.ToUInt16(data, pos); pos += 2;
        item.Position = BitConverter.ToUInt16(data, pos); pos += 2;
        item.SocketProgress = BitConverter.ToUInt32(data, pos); pos += 4;
        item.SocketOne = (GemType)data[pos++];
        item.SocketTwo = (GemType)data[pos++];
        item.Effect = (ItemEffect)data[pos++];
        pos++; // Skip byte
        item.Plus = data[pos++];
        item.Bless = data[pos++];
        item.Bound = data[pos++];
        item.Enchant = data[pos++];
        item.AntiMonsterProgress = BitConverter.ToUInt32(data, pos); pos += 4;
        pos++; pos++; // Skip 2 bytes
        item.Locked = data[pos]; pos++;
        pos++; // Skip byte
        item.Color = (ItemColor)BitConverter.ToUInt32(data, pos); pos += 4;
        item.PlusProgress = BitConverter.ToUInt32(data, pos); pos += 4;
        item.Inscribed = data[pos]; pos++;

        // This is the same range as IsEquipment. ColorBytes@40 are the four bytes Color was just
        // read from, so the log lets the hex and the decoded enum be compared.
        if (item.Position is >= 1 and <= 12)
        {
            string colorRaw = data.Length >= 44 ? $"{data[40]:X2}-{data[41]:X2}-{data[42]:X2}-{data[43]:X2}" : "N/A";
            uint colorDword = data.Length >= 44 ? BitConverter.ToUInt32(data, 40) : 0;
            LogFile.Write($"[MsgItem] Equipment UID={item.UID}, ID={item.ItemID}, Pos={item.Position}, PacketLen={data.Length}, ColorBytes@40={colorRaw}, ColorRaw={colorDword}, Color={item.Color}");
        }

        return item;
    }
    
    /// <summary>
    /// Quality = last digit of item ID.
    /// </summary>
    public int Quality => (int)(ItemID % 10);

    /// <summary>
    /// Whether this is an equipped slot item (position 1-12).
    /// </summary>
    public bool IsEquipment => Position > 0 && Position <= 12;

    /// <summary>
    /// Get a display name for the item (generic fallback).
    /// </summary>
    public string GetDisplayName()
    {
        return $"Item #{ItemID}";
    }
    
    /// <summary>
    /// New, TradePartner and Equip are aliases sharing the values 1, 2 and 4, so ToString on such a
    /// value may print either name.
    /// </summary>
    public enum ItemMode : ushort
    {
        None = 0,
        AddItem = 1,
        Trade = 2,
        Update = 3,
        View = 4,
        Active = 5,
        AddItemReturned = 8,
        ChatItem = 9,
        Auction = 12,
        New = AddItem, TradePartner = Trade, Equip = View
    }

    /// <summary>
    /// Codes group by tens: the tens digit picks the gem kind and the last digit (1, 2 or 3) the
    /// grade, so 72 is RefinedTortoiseGem.
    /// </summary>
    public enum GemType : byte
    {
        None = 0,
        NormalPhoenixGem = 1,
        RefinedPhoenixGem = 2,
        SuperPhoenixGem = 3,
        NormalDragonGem = 11,
        RefinedDragonGem = 12,
        SuperDragonGem = 13,
        NormalFuryGem = 21,
        RefinedFuryGem = 22,
        SuperFuryGem = 23,
        NormalRainbowGem = 31,
        RefinedRainbowGem = 32,
        SuperRainbowGem = 33,
        NormalKylinGem = 41,
        RefinedKylinGem = 42,
        SuperKylinGem = 43,
        NormalVioletGem = 51,
        RefinedVioletGem = 52,
        SuperVioletGem = 53,
        NormalMoonGem = 61,
        RefinedMoonGem = 62,
        SuperMoonGem = 63,
        NormalTortoiseGem = 71,
        RefinedTortoiseGem = 72,
        SuperTortoiseGem = 73,
        NormalThunderGem = 101,
        RefinedThunderGem = 102,
        SuperThunderGem = 103,
        NormalGloryGem = 121,
        RefinedGloryGem = 122,
        SuperGloryGem = 123,
    }

    public enum ItemColor : uint
    {
        None = 0,
        Black = 2,
        Orange = 3,
        LightBlue = 4,
        Red = 5,
        Blue = 6,
        Yellow = 7,
        Purple = 8,
        White = 9,
    }
    
    /// <summary>
    /// Declared as uint flags but filled from one byte in Parse, so only the low eight bits can
    /// ever be set; a byte of 24 reads as Reflect | Heal.
    /// </summary>
    [Flags]
    public enum ItemEffect : uint
    {
        None = 0,
        Poison = 1,
        Stigma = 2,
        Shield = 4,
        Reflect = 8,
        Heal = 16,
    }
}
