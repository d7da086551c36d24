/*
 * Builds and parses 1102 warehouse packets. The three Create methods write NPC id, action and a
 * third uint: zero for a show request, or an item UID for a deposit or withdraw request. Parse
 * reads the same three uints back and keeps the third as both ItemCount and ItemUID, since only
 * the action tells which one it means. For show and deposit actions it then reads that many
 * fixed-size item records into WarehouseItem objects. Callers turn those into GameItem values with
 * ToGameItem. The Is*Action predicates group the four chest kinds by operation and are what Parse
 * uses to decide whether item records follow.
 */
using System.Buffers;
using RenraDex.Core.Models.Items;

namespace RenraDex.Core.Network.Packets
{
    /// <summary>
    /// MsgWarehouse - Handles warehouse operations (deposit, withdraw, show items)
    /// Packet ID: 1102
    /// </summary>
    public class MsgWarehouse
    {
        public const ushort PacketId = 1102;

        /// <summary>
        /// Warehouse action types
        /// </summary>
        public enum WarehouseAction : uint
        {
            /// <summary>Show normal warehouse items</summary>
            Show = 0xA00,

            /// <summary>Show quick-open warehouse items</summary>
            Show_WH_House = 0x1400,

            /// <summary>Show sash chest items</summary>
            ShashShow = 0x1E00,

            /// <summary>Deposit inventory item into normal warehouse</summary>
            DepositItem = 0xA01,

            /// <summary>Deposit into quick-open warehouse</summary>
            DepositItem_WH_House = 0x1401,

            /// <summary>Deposit into sash chest</summary>
            ShashDepositItem = 0x1E01,

            /// <summary>Withdraw item from normal warehouse</summary>
            WithdrawItem = 0xA02,

            /// <summary>Withdraw item from quick-open warehouse</summary>
            WithdrawItem_WH_House = 0x1402,

            /// <summary>Withdraw item from sash chest</summary>
            ShashWithdrawItem = 0x1E02,

            /// <summary>Show inventory-sash chest items</summary>
            ShowInventorySash = 0x2800,

            /// <summary>Deposit item into inventory-sash chest</summary>
            InventorySashDepositItem = 0x2801,

            /// <summary>Withdraw item from inventory-sash chest</summary>
            InventorySashWithdrawItem = 0x2802,
            /// <summary>
            /// ActionShowItems has the same value as Show, so the two names compare equal. Each
            /// chest kind owns a base value (0xA00, 0x1400, 0x1E00 and 0x2800), and the low byte
            /// selects the operation: 0 is show, 1 is deposit and 2 is withdraw.
            /// </summary>
            ActionShowItems = Show
        }

        /// <summary>
        /// NPC ID for the warehouse NPC
        /// </summary>
        public uint NpcID { get; set; }

        /// <summary>
        /// Warehouse action type
        /// </summary>
        public WarehouseAction Action { get; set; }

        /// <summary>
        /// Number of items in packet
        /// </summary>
        public int ItemCount { get; set; }

        /// <summary>
        /// Item UID (for deposit/withdraw operations)
        /// </summary>
        public uint ItemUID { get; set; }

        /// <summary>
        /// List of items (for Show action)
        /// </summary>
        public List<WarehouseItem> Items { get; set; } = new();

        /// <summary>
        /// Warehouse item structure
        /// </summary>
        public class WarehouseItem
        {
            /// <summary>
            /// These properties keep the raw widths read from the wire; type conversions happen
            /// only in ToGameItem.
            /// </summary>
            public uint UID { get; set; }
            public uint ItemID { get; set; }
            public byte SocketOne { get; set; }
            public byte SocketTwo { get; set; }
            public ushort Effect { get; set; }
            public byte Plus { get; set; }
            public byte Bless { get; set; }
            public byte Bound { get; set; }
            public ushort Enchant { get; set; }
            public byte Locked { get; set; }
            public byte Color { get; set; }
            public uint SocketProgress { get; set; }
            public uint PlusProgress { get; set; }
            public byte Inscribed { get; set; }

            /// <summary>
            /// Maps wire values to GameItem types. Bound becomes true for any nonzero byte, and
            /// Enchant is narrowed to a byte, so a value of 0x0105 would give 5.
            /// </summary>
            public GameItem ToGameItem()
            {
                return new GameItem
                {
                    UID = UID,
                    ItemID = ItemID,
                    SocketOne = (GemType)SocketOne,
                    SocketTwo = (GemType)SocketTwo,
                    Effect = (ItemEffect)Effect,
                    Plus = Plus,
                    Bless = Bless,
                    Bound = Bound != 0,
                    Enchant = (byte)Enchant,
                    Locked = Locked,
                    Color = (ItemColor)Color,
                    SocketProgress = SocketProgress,
                    PlusProgress = PlusProgress,
                    Inscribed = Inscribed
                };
            }
        }

        /// <summary>
        /// Create a warehouse show request packet
        /// </summary>
        public static byte[] CreateShowRequest(uint npcId, WarehouseAction action = WarehouseAction.Show)
        {
            // This constructor reserves the four header bytes, and Finalize later fills in the
            // length and the type.
            var packet = new PacketWriter(PacketId);
            packet.Write(npcId);
            packet.Write((uint)action);
            // The third uint is always written as zero here, while a show reply from Parse puts
            // the item count in this slot.
            packet.Write((uint)0); // Count not used in request
            return packet.Finalize();
        }

        /// <summary>
        /// Create a deposit request packet
        /// </summary>
        public static byte[] CreateDepositRequest(uint npcId, uint itemUid)
        {
            // The builders hard-code the normal warehouse action; a quick-open, sash or
            // inventory-sash deposit would need CreateShowRequest-style action selection.
            var packet = new PacketWriter(PacketId);
            packet.Write(npcId);
            packet.Write((uint)WarehouseAction.DepositItem);
            packet.Write(itemUid);
            return packet.Finalize();
        }

        /// <summary>
        /// Create a withdraw request packet
        /// </summary>
        public static byte[] CreateWithdrawRequest(uint npcId, uint itemUid)
        {
            var packet = new PacketWriter(PacketId);
            packet.Write(npcId);
            packet.Write((uint)WarehouseAction.WithdrawItem);
            packet.Write(itemUid);
            return packet.Finalize();
        }

        /// <summary>
        /// Show, deposit and withdraw each have one value per chest kind, so every predicate lists
        /// four values.
        /// </summary>
        public static bool IsShowAction(WarehouseAction action) =>
            action == WarehouseAction.Show ||
            action == WarehouseAction.Show_WH_House ||
            action == WarehouseAction.ShashShow ||
            action == WarehouseAction.ShowInventorySash;

        public static bool IsDepositAction(WarehouseAction action) =>
            action == WarehouseAction.DepositItem ||
            action == WarehouseAction.DepositItem_WH_House ||
            action == WarehouseAction.ShashDepositItem ||
            action == WarehouseAction.InventorySashDepositItem;

        public static bool IsWithdrawAction(WarehouseAction action) =>
            action == WarehouseAction.WithdrawItem ||
            action == WarehouseAction.WithdrawItem_WH_House ||
            action == WarehouseAction.ShashWithdrawItem ||
            action == WarehouseAction.InventorySashWithdrawItem;

        /// <summary>
        /// A PacketReader created over the whole buffer has already consumed the length and type,
        /// so these reads start at offset 4.
        /// </summary>
        public static MsgWarehouse Parse(byte[] data)
        {
            var reader = new PacketReader(data);

            uint npcId = reader.ReadUInt32();
            var action = (WarehouseAction)reader.ReadUInt32();
            // The same uint is stored twice because an item UID and an item count share this slot.
            uint countOrItemUid = reader.ReadUInt32();

            // A count above int.MaxValue turns negative in the int cast, so the item loop below is
            // skipped and only ItemUID is meaningful.
            var msg = new MsgWarehouse
            {
                NpcID = npcId,
                Action = action,
                ItemCount = (int)countOrItemUid,
                ItemUID = countOrItemUid
            };

            // For Show action, parse the items
            if (msg.ItemCount > 0 && (IsShowAction(msg.Action) || IsDepositAction(msg.Action)))
            {
                // Each record is 33 bytes: UID 4, ItemID 4, one unused byte, two socket bytes,
                // Effect 2, Plus, Bless and Bound, Enchant 2, four unused bytes, Locked, Color,
                // SocketProgress 4, PlusProgress 4, and Inscribed.
                for (int i = 0; i < msg.ItemCount; i++)
                {
                    // The loop stops once the read position reaches the end of the buffer, even if
                    // fewer records than ItemCount were read. A record cut short still gets added,
                    // with zeros in the missing fields, because the reader returns 0 past the end.
                    if (reader.Position >= reader.Size)
                        break;

                    try
                    {
                        var item = new WarehouseItem
                        {
                            UID = reader.ReadUInt32(),
                            ItemID = reader.ReadUInt32()
                        };
                        reader.ReadUInt8(); // Unused
                        item.SocketOne = reader.ReadUInt8();
                        item.SocketTwo = reader.ReadUInt8();
                        item.Effect = reader.ReadUInt16();
                        item.Plus = reader.ReadUInt8();
                        item.Bless = reader.ReadUInt8();
                        item.Bound = reader.ReadUInt8();
                        // The wire field is two bytes wide, but only its low byte is kept.
                        item.Enchant = (byte)reader.ReadUInt16();
                        reader.ReadUInt8(); // Unused
                        reader.ReadUInt8(); // Unused
                        reader.ReadUInt16(); // Unused
                        item.Locked = reader.ReadUInt8();
                        item.Color = reader.ReadUInt8();
                        item.SocketProgress = reader.ReadUInt32();
                        item.PlusProgress = reader.ReadUInt32();
                        item.Inscribed = reader.ReadUInt8();
                        msg.Items.Add(item);
                    }
                    catch (Exception ex)
                    {
                        // On an exception the item is logged and parsing stops, and any records
                        // already read stay in Items.
                        LogFile.Write($"[MsgWarehouse] Error parsing item {i}: {ex.Message}");
                        break;
                    }
                }
            }

            // For withdraw actions, and for a count of zero, Items stays empty.
            return msg;
        }
    }
}
