/*
 * Decodes the item-view packet (id 1108) describing an offered item with its price and vendor, and
 * tolerates short packets by filling only the fields whose bytes are present. Parse reads four
 * fixed uints, then a chain of guarded groups that each need a set number of remaining bytes.
 * Fields in any group that does not fit keep their zero defaults. IsViewEquip is derived from
 * CostType rather than read.
 */
namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Item View message — server sends this to show a shop item's details before purchase.
/// </summary>
public class MsgItemView
{
    public const ushort PacketId = 1108;

    public uint     ItemUID         { get; set; }  // Shop item template UID
    public uint     VendorUID       { get; set; }  // NPC UID (identifies which shop)
    public uint     Cost            { get; set; }  // Purchase cost
    public uint     ItemID          { get; set; }
    public ushort   Durability      { get; set; }
    public ushort   MaxDurability   { get; set; }
    public CostMode CostType        { get; set; }
    public ushort   Position        { get; set; }
    public uint     SocketProgress  { get; set; }
    public byte     SocketOne       { get; set; }
    public byte     SocketTwo       { get; set; }
    public byte     Effect          { get; set; }
    public byte     Plus            { get; set; }
    public byte     Bless           { get; set; }
    public byte     Bound           { get; set; }
    public byte     Enchant         { get; set; }
    public byte     Locked          { get; set; }
    public uint     Color           { get; set; }
    public uint     PlusProgress    { get; set; }
    public byte     Inscribed       { get; set; }
    
    /// <summary>
    /// True when this is the shop-item view. Caller must not trust Position as a
    /// buy-confirmation signal unless IsViewEquip == true.
    /// </summary>
    public bool     IsViewEquip     { get; set; }
    
    public static MsgItemView Parse(byte[] data)
    {
        var msg = new MsgItemView();
        int pos = 4; // Skip header
        
        // Below 20 bytes nothing is read, and every field, IsViewEquip included, stays zero or
        // false.
        if (data.Length < 20)
            return msg;
        
        msg.ItemUID = BitConverter.ToUInt32(data, pos); pos += 4;
        msg.VendorUID = BitConverter.ToUInt32(data, pos); pos += 4;
        msg.Cost = BitConverter.ToUInt32(data, pos); pos += 4;
        msg.ItemID = BitConverter.ToUInt32(data, pos); pos += 4;
        
        // Each guard checks room for a whole group before reading it, so a packet ending mid-group
        // drops that group entirely. For example, 22 bytes leaves Durability and MaxDurability at
        // 0.
        if (pos + 4 <= data.Length)
        {
            msg.Durability = BitConverter.ToUInt16(data, pos); pos += 2;
            msg.MaxDurability = BitConverter.ToUInt16(data, pos); pos += 2;
        }
        
        if (pos + 4 <= data.Length)
        {
            msg.CostType = (CostMode)BitConverter.ToUInt16(data, pos); pos += 2;
            // CostMode 4 marks the view case; Gold, Trade and CPs (1 to 3) leave this false.
            msg.IsViewEquip = msg.CostType == CostMode.ViewEquip;
            msg.Position = BitConverter.ToUInt16(data, pos); pos += 2;
        }
        
        if (pos + 4 <= data.Length)
        {
            msg.SocketProgress = BitConverter.ToUInt32(data, pos); pos += 4;
        }
        
        if (pos + 4 <= data.Length)
        {
            msg.SocketOne = data[pos++];
            msg.SocketTwo = data[pos++];
            msg.Effect = data[pos++];
            // The byte after Effect, at offset 35, is skipped. Offsets 40 to 45 below and 47 after
            // Locked are passed over in the same way.
            pos++;
        }
        
        if (pos + 4 <= data.Length)
        {
            msg.Plus = data[pos++];
            msg.Bless = data[pos++];
            msg.Bound = data[pos++];
            msg.Enchant = data[pos++];
        }
        
        if (pos + 4 <= data.Length)
        {
            pos += 4; // Skip 4 bytes
        }
        
        if (pos + 2 <= data.Length)
        {
            pos++; // Skip 1 byte
            pos++; // Skip 1 byte
        }
        
        if (pos + 2 <= data.Length)
        {
            msg.Locked = data[pos++];
            pos++;
        }
        
        if (pos + 4 <= data.Length)
        {
            // Color is kept as a raw uint here, whereas MsgItem casts the same kind of value to
            // ItemColor.
            msg.Color = BitConverter.ToUInt32(data, pos); pos += 4;
        }
        
        if (pos + 4 <= data.Length)
        {
            msg.PlusProgress = BitConverter.ToUInt32(data, pos); pos += 4;
        }
        
        if (pos + 1 <= data.Length)
        {
            // This is the last field, at offset 56, so a full view is 57 bytes; anything after it
            // is ignored.
            msg.Inscribed = data[pos];
        }

        return msg;
    }

    /// <summary>
    /// Cost type for purchase transactions.
    /// </summary>
    public enum CostMode : ushort
    {
        Gold       = 1,
        Trade      = 2,
        CPs        = 3,
        ViewEquip  = 4,
    }
}
