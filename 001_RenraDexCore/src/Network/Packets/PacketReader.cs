/*
 * Reads little-endian values in order from a packet buffer. Both constructors consume the 2-byte
 * length and the 2-byte type at once, so payload reads start at offset 4. Each read checks against
 * Size; a read past the end returns 0, an empty string or an empty array and does not move the
 * position. Seek and its relatives move the position without any bounds check, and later reads
 * catch any overrun.
 */
namespace RenraDex.Core.Network.Packets
{
    /// <summary>
    /// Little-endian PacketReader designed for Conquer Online packets.
    /// Reads packets with format: [Length(2)] [PacketType(2)] [Data...] [Seal(8)]
    /// </summary>
    public class PacketReader : IDisposable
    {
        public const int MaxSize = 1024;

        private readonly byte[] _buffer;
        private int _position;
        private bool _disposed;

        /// <summary>
        /// Current read position
        /// </summary>
        public int Position => _position;

        /// <summary>
        /// Total buffer size
        /// </summary>
        public int Size { get; }

        /// <summary>
        /// Packet length (excluding 8-byte seal)
        /// </summary>
        public ushort Length { get; private set; }

        /// <summary>
        /// Packet type/ID
        /// </summary>
        public ushort PacketType { get; private set; }

        /// <summary>
        /// Raw buffer access
        /// </summary>
        public byte[] Buffer => _buffer;

        /// <summary>
        /// This constructor reads the caller's array directly, so changes to that array show
        /// through. Size is the whole array, seal included.
        /// </summary>
        public PacketReader(byte[] data)
        {
            _buffer = data;
            Size = data.Length;
            _position = 0;

            Length = ReadUInt16();
            PacketType = ReadUInt16();
        }

        /// <summary>
        /// This constructor copies the slice from offset for the given length, so later changes to
        /// data do not affect it.
        /// </summary>
        public PacketReader(byte[] data, int offset, int length)
        {
            _buffer = new byte[length];
            Array.Copy(data, offset, _buffer, 0, length);
            Size = length;
            _position = 0;

            Length = ReadUInt16();
            PacketType = ReadUInt16();
        }

        public void Seek(int offset)
        {
            _position = offset;
        }

        public void SeekForward(int amount)
        {
            _position += amount;
        }

        public void SeekBackward(int amount)
        {
            _position -= amount;
        }

        public byte ReadUInt8()
        {
            // Every ReadX follows this rule: when the value does not fit before Size, it returns 0
            // and leaves the position unchanged.
            if (_position + 1 > Size) return 0;
            return _buffer[_position++];
        }

        public sbyte ReadInt8()
        {
            return (sbyte)ReadUInt8();
        }

        public ushort ReadUInt16()
        {
            if (_position + 2 > Size) return 0;
            ushort value = (ushort)(_buffer[_position] | (_buffer[_position + 1] << 8));
            _position += 2;
            return value;
        }

        public short ReadInt16()
        {
            return (short)ReadUInt16();
        }

        public uint ReadUInt32()
        {
            if (_position + 4 > Size) return 0;
            // The bytes are assembled in an int, so a high byte of 0x80 or more makes the value
            // negative. The cast to uint keeps the same bit pattern.
            int value = _buffer[_position] | (_buffer[_position + 1] << 8) |
                        (_buffer[_position + 2] << 16) | (_buffer[_position + 3] << 24);
            _position += 4;
            return (uint)value;
        }

        public int ReadInt32()
        {
            return (int)ReadUInt32();
        }

        public ulong ReadUInt64()
        {
            if (_position + 8 > Size) return 0;
            ulong value = (ulong)_buffer[_position] | ((ulong)_buffer[_position + 1] << 8) |
                          ((ulong)_buffer[_position + 2] << 16) | ((ulong)_buffer[_position + 3] << 24) |
                          ((ulong)_buffer[_position + 4] << 32) | ((ulong)_buffer[_position + 5] << 40) |
                          ((ulong)_buffer[_position + 6] << 48) | ((ulong)_buffer[_position + 7] << 56);
            _position += 8;
            return value;
        }

        public long ReadInt64()
        {
            return (long)ReadUInt64();
        }

        /// <summary>
        /// Read a fixed-length ASCII string
        /// </summary>
        public string ReadString(int length)
        {
            // The position advances by the full length even when a NUL cuts the text short. For
            // example, "ab\0cd" read with length 5 returns "ab" and moves the position 5 bytes.
            if (_position + length > Size) return string.Empty;
            string value = System.Text.Encoding.ASCII.GetString(_buffer, _position, length);
            _position += length;
            int terminator = value.IndexOf('\0');
            return terminator < 0 ? value : value[..terminator];
        }

        /// <summary>
        /// Read a length-prefixed string (1 byte length + data)
        /// </summary>
        public string ReadStringWithLength()
        {
            byte length = ReadUInt8();
            return ReadString(length);
        }

        /// <summary>
        /// Read multiple length-prefixed strings
        /// </summary>
        public string[] ReadStringList()
        {
            // The count byte, 0 to 255, is followed by that many strings, each with its own
            // one-byte length prefix.
            byte count = ReadUInt8();
            var strings = new string[count];
            for (int i = 0; i < count; i++)
            {
                strings[i] = ReadStringWithLength();
            }
            return strings;
        }

        /// <summary>
        /// Read raw bytes
        /// </summary>
        public byte[] ReadBytes(int length)
        {
            if (_position + length > Size) return Array.Empty<byte>();
            byte[] data = new byte[length];
            Array.Copy(_buffer, _position, data, 0, length);
            _position += length;
            return data;
        }

        /// <summary>
        /// Validate packet seal (TQClient or TQServer)
        /// </summary>
        public bool HasValidSeal()
        {
            // The seal is taken as the last 8 bytes of the whole buffer, not from the length
            // field.
            if (Size < 8) return false;
            string seal = System.Text.Encoding.ASCII.GetString(_buffer, Size - 8, 8);
            return seal == "TQClient" || seal == "TQServer";
        }

        /// <summary>
        /// There is nothing to release here; the method only records that Dispose was called.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }
}
