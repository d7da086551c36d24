/*
 * Parses floor-item packet 1101 and builds the pickup request. Parse checks the header and reads
 * the base fields. It then reads an optional loot extension only if the declared length allows it,
 * the next dword matches LootExtensionMagic, the following byte is 1 and the type byte is in
 * range. If any of these checks fails, the base item comes back with HasLootMetadata false and the
 * loot fields left at their defaults.
 */
using System.IO;
using RenraDex.Core.Models.Entities;

namespace RenraDex.Core.Network.Packets
{
    public class MsgFloorItem
    {
        public const ushort PacketId = 1101;
        /// <summary>
        /// Packs the characters L, O, O, T into one dword, with L in the lowest byte.
        /// </summary>
        public const uint LootExtensionMagic = (uint)'L' | ((uint)'O' << 8) | ((uint)'O' << 16) | ((uint)'T' << 24);

        private const int BasePayloadLength = 19;
        /// <summary>
        /// 19 is the 4-byte header plus UID, ItemID, X, Y, Color and DropType (4+4+2+2+2+1). 39
        /// adds the magic (4), the marker byte, the type byte, Amount, OwnerUID, the two origin
        /// words, the flags byte and Plus (1+1+4+4+2+2+1+1).
        /// </summary>
        private const int ExtendedPayloadLength = 39;

        public uint UID { get; set; }
        public uint ItemID { get; set; }
        public ushort X { get; set; }
        public ushort Y { get; set; }
        public ushort Color { get; set; }
        public FloorItemDropType DropType { get; set; }

        public bool HasLootMetadata { get; set; }
        public FloorItemType ItemType { get; set; }
        public uint Amount { get; set; }
        public uint OwnerUID { get; set; }
        public ushort DropOriginX { get; set; }
        public ushort DropOriginY { get; set; }
        public bool HasDropOrigin { get; set; }
        public bool IsFreshDrop { get; set; }
        public byte Plus { get; set; }

        public static MsgFloorItem Parse(byte[] data)
        {
            if (data.Length < BasePayloadLength)
            {
                throw new InvalidDataException("Truncated floor-item packet.");
            }

            using var reader = new PacketReader(data);
            if (reader.PacketType != PacketId || reader.Length < BasePayloadLength
                || reader.Length > data.Length)
            {
                throw new InvalidDataException("Invalid floor-item packet header.");
            }

            var item = new MsgFloorItem
            {
                UID = reader.ReadUInt32(),
                ItemID = reader.ReadUInt32(),
                X = reader.ReadUInt16(),
                Y = reader.ReadUInt16(),
                Color = reader.ReadUInt16(),
                DropType = (FloorItemDropType)reader.ReadUInt8()
            };

            // The || short-circuits, so the magic dword is read only when the declared length
            // covers the whole extension. A base-only packet is never read past byte 19.
            if (reader.Length < ExtendedPayloadLength || reader.ReadUInt32() != LootExtensionMagic)
            {
                return item;
            }

            if (reader.ReadUInt8() != 1)
            {
                return item;
            }

            byte itemType = reader.ReadUInt8();
            // Type bytes past Effect mean the item is treated as having no extension, not as an
            // error. This relies on Effect being the highest accepted enum value.
            if (itemType > (byte)FloorItemType.Effect)
            {
                return item;
            }

            item.HasLootMetadata = true;
            item.ItemType = (FloorItemType)itemType;
            item.Amount = reader.ReadUInt32();
            item.OwnerUID = reader.ReadUInt32();
            item.DropOriginX = reader.ReadUInt16();
            item.DropOriginY = reader.ReadUInt16();

            byte flags = reader.ReadUInt8();
            item.HasDropOrigin = (flags & 0x01) != 0;
            // A fresh drop needs flag bit 0x02, DropType Drop and a type other than Effect. For
            // example, flags 0x03 on an Effect item give HasDropOrigin true but IsFreshDrop false.
            item.IsFreshDrop = (flags & 0x02) != 0
                && item.DropType == FloorItemDropType.Drop
                && item.ItemType != FloorItemType.Effect;
            item.Plus = reader.ReadUInt8();
            return item;
        }

        public static byte[] CreatePickupPacket(uint itemUid)
        {
            // The floor item uid is written as a full 32-bit value.
            var writer = new PacketWriter(PacketId);
            writer.Write(itemUid);
            return writer.Finalize();
        }
    }
}
