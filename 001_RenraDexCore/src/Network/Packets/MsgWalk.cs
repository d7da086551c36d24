using System.Buffers;

namespace RenraDex.Core.Network.Packets
{
    /// <summary>
    /// MsgWalk packet - Character movement (ID: 10005)
    /// </summary>
    public class MsgWalk
    {
        public const ushort PacketId = 10005;

        public const uint Walk = 0;
        public const uint Run = 1;
        public const uint Steed = 9;

        /// <summary>Character unique ID</summary>
        public uint UID { get; set; }

        /// <summary>Running state (0 = walk, 1 = run, 9 = steed)</summary>
        public uint Running { get; set; }

        /// <summary>Movement timestamp (Unix time)</summary>
        public uint TimeStamp { get; set; }

        /// <summary>
        /// Get next X position based on movement direction
        /// </summary>
        public static int GetDeltaX(uint direction, bool mounted = false)
        {
            // Mounted directions 0–23 use the 24-entry tables. Any direction outside the tables
            // gives a delta of 0.
            if (mounted && direction < DeltaMountX.Length)
            {
                return DeltaMountX[direction];
            }
            
            if (direction < 8)
            {
                return DeltaX[direction];
            }
            
            return 0;
        }

        /// <summary>
        /// Get next Y position based on movement direction
        /// </summary>
        public static int GetDeltaY(uint direction, bool mounted = false)
        {
            if (mounted && direction < DeltaMountY.Length)
            {
                return DeltaMountY[direction];
            }
            
            if (direction < 8)
            {
                return DeltaY[direction];
            }
            
            return 0;
        }

        /// <summary>Movement direction (0-7, cardinal and diagonal)</summary>
        public uint Direction { get; set; }

        public static MsgWalk Parse(byte[] data)
        {
            var reader = new PacketReader(data);
            
            // Fields are read in wire order: direction, UID, running, timestamp.
            return new MsgWalk
            {
                Direction = reader.ReadUInt32(),
                UID = reader.ReadUInt32(),
                Running = reader.ReadUInt32(),
                TimeStamp = reader.ReadUInt32()
            };
        }

        public byte[] ToBytes()
        {
            var packet = new PacketWriter(PacketId);
            // Directions 0–7 go out shifted by one, modulo 8. For example, 2 becomes 3 and 7
            // becomes 0. Values of 8 and above are sent unchanged.
            uint direction = Direction >= 8 ? Direction : (Direction + 1) & 7;

            packet.Write(direction);
            packet.Write(UID);
            packet.Write(Running);
            // The current UTC time in seconds is sent; the TimeStamp property is not written.
            packet.Write((uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            return packet.Finalize();
        }

        // Delta X values for movement directions (8 directions)
        public static readonly sbyte[] DeltaX = { -1, -1, -1, 0, 1, 1, 1, 0 };

        // Delta Y values for movement directions (8 directions)
        public static readonly sbyte[] DeltaY = { 1, 0, -1, -1, -1, 0, 1, 1 };

        // Delta X values for mount movement - 24 directions
        public static readonly sbyte[] DeltaMountX = 
        {
            0, -2, -2, -2, 0, 2, 2, 2,          // First 8 directions
            -1, -2, -2, -1, 1, 2, 2, 1,         // Next 8 directions  
            -1, -2, -2, -1, 1, 2, 2, 1          // Last 8 directions
        };

        // Delta Y values for mount movement - 24 directions  
        public static readonly sbyte[] DeltaMountY = 
        {
            2, 2, 0, -2, -2, -2, 0, 2,          // First 8 directions
            2, 1, -1, -2, -2, -1, 1, 2,         // Next 8 directions
            2, 1, -1, -2, -2, -1, 1, 2          // Last 8 directions
        };
    }
}
