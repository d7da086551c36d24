/*
 * Builds little-endian packets in a fixed buffer. The usual order of calls is to construct with a
 * packet type, which reserves the 4 header bytes, write the payload, then call Finalize. Finalize
 * appends the 8-byte seal, fixes Size, and goes back to write the length and type. Every Write
 * checks the buffer end and silently drops a value that does not fit, so an oversized payload gets
 * truncated rather than raising an error. ToArray copies only the first Size bytes, and Size stays
 * 0 until one of the Finalize overloads runs.
 */
using System.Buffers;

namespace RenraDex.Core.Network.Packets
{
    /// <summary>
    /// Little-endian PacketWriter designed for Conquer Online packets.
    /// Writes packets with format: [Length(2)] [PacketType(2)] [Data...] [Seal(8)]
    /// </summary>
    public class PacketWriter : IDisposable
    {
        public const int MaxSize = 1024;
        public const int SealSize = 8;
        public const string SealString = "TQClient";

        private readonly byte[] _buffer;
        private int _position;
        private bool _disposed;
        private readonly ushort _packetType;

        /// <summary>
        /// Current write position
        /// </summary>
        public int Position => _position;

        /// <summary>
        /// Total buffer size
        /// </summary>
        public int Size { get; private set; }

        /// <summary>
        /// Raw buffer access
        /// </summary>
        public byte[] Buffer => _buffer;

        public PacketWriter() : this(MaxSize)
        {
        }

        /// <summary>
        /// Writing starts at offset 0 here and _packetType is 0, so call InitWriter before writing
        /// payload and use Finalize(packetType). Otherwise the header would overwrite the first
        /// four payload bytes.
        /// </summary>
        public PacketWriter(int size)
        {
            _buffer = new byte[size];
            _position = 0;
            _packetType = 0;
        }

        /// <summary>
        /// Only writers built this way can use the parameterless Finalize that returns bytes.
        /// </summary>
        public PacketWriter(ushort packetType) : this(MaxSize)
        {
            _packetType = packetType;
            Seek(4); // Skip length and type - they'll be filled in on Finalize
        }

        public PacketWriter(GamePackets packetType) : this((ushort)packetType)
        {
        }

        public void InitWriter()
        {
            Seek(4);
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

        public void Write(byte value)
        {
            // The check uses >=, so a write that would end exactly at the buffer end is dropped
            // too. With 1024 bytes, a uint at position 1020 is skipped, and the last byte of the
            // buffer is never filled.
            if (_position + 1 >= _buffer.Length) return;
            _buffer[_position++] = value;
        }

        public void Write(sbyte value)
        {
            Write((byte)value);
        }

        public void Write(ushort value)
        {
            if (_position + 2 >= _buffer.Length) return;
            _buffer[_position++] = (byte)(value & 0xFF);
            _buffer[_position++] = (byte)((value >> 8) & 0xFF);
        }

        public void Write(short value)
        {
            Write((ushort)value);
        }

        public void Write(uint value)
        {
            if (_position + 4 >= _buffer.Length) return;
            _buffer[_position++] = (byte)(value & 0xFF);
            _buffer[_position++] = (byte)((value >> 8) & 0xFF);
            _buffer[_position++] = (byte)((value >> 16) & 0xFF);
            _buffer[_position++] = (byte)((value >> 24) & 0xFF);
        }

        public void Write(int value)
        {
            Write((uint)value);
        }

        public void Write(ulong value)
        {
            if (_position + 8 >= _buffer.Length) return;
            _buffer[_position++] = (byte)(value & 0xFF);
            _buffer[_position++] = (byte)((value >> 8) & 0xFF);
            _buffer[_position++] = (byte)((value >> 16) & 0xFF);
            _buffer[_position++] = (byte)((value >> 24) & 0xFF);
            _buffer[_position++] = (byte)((value >> 32) & 0xFF);
            _buffer[_position++] = (byte)((value >> 40) & 0xFF);
            _buffer[_position++] = (byte)((value >> 48) & 0xFF);
            _buffer[_position++] = (byte)((value >> 56) & 0xFF);
        }

        public void Write(long value)
        {
            Write((ulong)value);
        }

        /// <summary>
        /// Write a fixed-length ASCII string
        /// </summary>
        public void Write(string value, int length)
        {
            // The string is ASCII-encoded, cut to length and padded with zeros. For example, "abc"
            // written with length 5 gives 61 62 63 00 00.
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(value);
            int bytesToWrite = Math.Min(bytes.Length, length);
            
            for (int i = 0; i < bytesToWrite; i++)
            {
                Write(bytes[i]);
            }
            
            // ZeroFill writes nothing if the padding would reach the buffer end, so the field can
            // come out shorter than length.
            ZeroFill(length - bytesToWrite);
        }

        /// <summary>
        /// Write a length-prefixed string (1 byte length + data)
        /// </summary>
        public void WriteStringWithLength(string value)
        {
            // The prefix is the character count cast to byte, so a 300-character string gets a
            // prefix of 44 while all 300 bytes are still written.
            Write((byte)value.Length);
            Write(value, value.Length);
        }

        /// <summary>
        /// Write multiple length-prefixed strings
        /// </summary>
        public void Write(params string[] values)
        {
            // The counterpart of PacketReader.ReadStringList. A null or empty entry is written as
            // a single zero length byte with no text.
            Write((byte)values.Length);
            foreach (string value in values)
            {
                if (string.IsNullOrEmpty(value))
                    Write((byte)0);
                else
                {
                    Write((byte)value.Length);
                    Write(value, value.Length);
                }
            }
        }

        /// <summary>
        /// Write raw bytes
        /// </summary>
        public void WriteBytes(byte[] data)
        {
            foreach (byte b in data)
            {
                Write(b);
            }
        }

        /// <summary>
        /// Fill with zeros
        /// </summary>
        public void ZeroFill(int amount)
        {
            // The whole fill is skipped, not partly written, when it would not fit.
            if (_position + amount >= _buffer.Length) return;
            for (int i = 0; i < amount; i++)
            {
                _buffer[_position++] = 0;
            }
        }

        public void WriteSeal()
        {
            Write(SealString, SealSize);
        }

        /// <summary>
        /// Finalize the packet - writes length at position 0 and packet type at position 2,
        /// then adds the seal at the end. Returns the complete packet as byte array.
        /// </summary>
        public byte[] Finalize()
        {
            // A type of 0 means the writer came from the size or default constructor; those
            // writers must call Finalize(packetType) and then ToArray.
            if (_packetType == 0)
                throw new InvalidOperationException("PacketWriter was not created with a packet type. Use Finalize(packetType) instead.");
            
            Finalize(_packetType);
            return ToArray();
        }

        /// <summary>
        /// Finalize with a specific packet type
        /// </summary>
        public void Finalize(GamePackets packetType)
        {
            Finalize((ushort)packetType);
        }

        public void Finalize(ushort packetType)
        {
            // The seal goes at the current end first, so Size counts it. For 8 payload bytes the
            // position moves 4 to 12, the seal takes it to 20, Size becomes 20, and the length
            // field gets 12.
            WriteSeal();
            Size = _position;
            Seek(0);
            // After this call the position is 4, so any further Write overwrites the payload
            // rather than appending.
            Write((ushort)(Size - 8));
            Write(packetType);
        }

        /// <summary>
        /// Convert to byte array
        /// </summary>
        public byte[] ToArray()
        {
            // Before any Finalize, Size is 0 and this returns an empty array.
            byte[] result = new byte[Size];
            Array.Copy(_buffer, result, Size);
            return result;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }
}
