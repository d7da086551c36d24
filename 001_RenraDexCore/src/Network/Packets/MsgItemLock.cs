namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Item lock/unlock message (type 2048).
/// </summary>
public class MsgItemLock
{
    public enum TypeLock : byte
    {
        RequestLock   = 0,
        RequestUnlock = 1,
        UnlockDate    = 2,
        LockNow = RequestLock, LockWithTime = UnlockDate, ReLock = 3
    }

    public struct LockAck
    {
        public uint     UID;
        public TypeLock Typ;
        public byte     LockedMode;
        public uint     Param;
    }

    /// <summary>
    /// Build a client→server lock/unlock request.
    /// </summary>
    public static byte[] Build(uint uid, TypeLock typ)
    {
        // Writes 12 payload bytes: UID, type, a zero byte, a zero ushort and a zero uint param,
        // matching the layout Parse reads.
        var w = new PacketWriter((GamePackets)2048);
        w.Write(uid);    // UID
        w.Write((byte)typ);
        w.Write((byte)0); // unknown
        w.Write((ushort)0); // lock mode
        w.Write(0u);     // param
        return w.Finalize();
    }

    /// <summary>
    /// Parse a server→client item lock message (type 2048).
    /// Layout:
    ///   offset 0: u32  UID
    ///   offset 4: u8   Typ
    ///   offset 5: u8   LockedMode
    ///   offset 6: u16  unknown
    ///   offset 8: u32  Param
    /// </summary>
    public static LockAck Parse(byte[] data)
    {
        // Unlike MsgItem.Parse, offsets here count from the reader's start, so PacketReader is
        // relied on to sit past the header.
        var r = new PacketReader(data);
        var ack = new LockAck
        {
            UID        = r.ReadUInt32(),
            Typ        = (TypeLock)r.ReadUInt8(),
            LockedMode = r.ReadUInt8(),
        };
        // Two bytes between LockedMode and Param; they are read and dropped so Param lines up at
        // offset 8.
        r.ReadUInt16(); // skip 2-byte lockMode at offset 6
        ack.Param = r.ReadUInt32();
        return ack;
    }
}
