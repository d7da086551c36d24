using System;
using System.Runtime.InteropServices;

namespace RenraDex.Core.Network.Packets
{
    /// <summary>
    /// MsgAttack (Packet 1022) -- Combat attack packet.
    /// Also used for counter kill switch (type=44), death (type=14), and scapegoat (type=43).
    /// </summary>
    public class MsgAttack
    {
        public const ushort PacketId = 1022;

        public enum AttackType : uint
        {
            None = 0,
            Physical = 2,      // Normal attack
            Magic = 24,        // Spell attack
            Archer = 28,       // Ranged attack
            RequestMarriage = 8,
            AcceptMarriage = 9,
            Death = 14,        // Character death notification
            Reflect = 26,      // Reflect damage notification
            Dash = 27,         // Rush/Dash movement
            AcceptMerchant = 33,
            UpdateHunterJar = 36,
            InitialMerchant = 40,
            CancelMerchant = 41,
            MerchantProgress = 42,
            CounterKillSwitch = 44,  // Counter Kill Switch proc
            Scapegoat = 43,          // Artisan Scapegoat
            FatalStrike = 45,
            InteractionRequest = 46,
            InteractionAccept = 47,
            InteractionRefuse = 48,
            InteractionEffect = 49,
            InteractionStopEffect = 50,
            InMoveSpell = 53,        // In-move spell
            BlueDamage = 55,
            BackFire = 57,
            SuperCrash = 58,         // Ranged-style crash hit, resolved on arrow impact
            Jump = 59,               // OpponentUID carries the map destination, not a UID
            // Names the game uses for the values above
            Attack = Physical,
            Melee = Physical,
            RangedAttack = Archer,
            JumpAttack = InMoveSpell,
            Kill = Death,
            CounterKill = CounterKillSwitch
        }

        [Flags]
        public enum AttackEffect : uint
        {
            None = 0,
            Normal = None,
            Block = 1,
            Penetration = 2,
            CriticalStrike = 4,
            Immunity = 8,
            Break = 10,
            ResistMetal = 16,
            ResistWood = 32,
            ResistWater = 64,
            ResistFire = 128,
            ResistEarth = 256,
            AddStudyPoint = 512,
            LuckyStrike = 1024,
            Critical = CriticalStrike, Dodge = Block, Blunt = 2048
        }

        public int TimeStamp { get; set; }
        public uint UID { get; set; }
        public uint OpponentUID { get; set; }
        public ushort X { get; set; }
        public ushort Y { get; set; }
        public AttackType AtkType { get; set; }
        public ushort SpellID { get; set; }
        public ushort SpellLevel { get; set; }
        public uint ResponseDamage { get; set; }
        public AttackEffect Effect { get; set; }
        public uint Unknown { get; set; }

        // Damage in 1022 packet uses 4 bytes: 2 bytes SpellID + 2 bytes SpellLevel
        public int Damage
        {
            // SpellID is the low word and SpellLevel the high word. For example, SpellID 1000 with
            // SpellLevel 2 gives 0x000203E8, which is 132072.
            get => (int)(SpellID | ((uint)SpellLevel << 16));
            set
            {
                SpellID = (ushort)((uint)value & 0xFFFF);
                SpellLevel = (ushort)((uint)value >> 16);
            }
        }

        /// <summary>
        /// Parse MsgAttack from decrypted payload.
        /// </summary>
        public static MsgAttack Parse(byte[] data)
        {
            var pkt = new MsgAttack();
            // The offset skips the 2-byte length and 2-byte type header, so field offsets match
            // the "DWORD at N" notes in the writers.
            int off = 4; // Skip length(2) + type(2)
            pkt.TimeStamp = BitConverter.ToInt32(data, off); off += 4;
            pkt.UID = BitConverter.ToUInt32(data, off); off += 4;
            pkt.OpponentUID = BitConverter.ToUInt32(data, off); off += 4;
            pkt.X = BitConverter.ToUInt16(data, off); off += 2;
            pkt.Y = BitConverter.ToUInt16(data, off); off += 2;
            pkt.AtkType = (AttackType)BitConverter.ToUInt32(data, off); off += 4;
            pkt.SpellID = BitConverter.ToUInt16(data, off); off += 2;
            pkt.SpellLevel = BitConverter.ToUInt16(data, off); off += 2;
            pkt.ResponseDamage = BitConverter.ToUInt32(data, off); off += 4;
            pkt.Effect = (AttackEffect)BitConverter.ToUInt32(data, off); off += 4;
            // The trailing DWORD is read only if it ends at least 8 bytes before the end of the
            // buffer. Otherwise Unknown stays 0.
            if (off + 4 <= data.Length - 8)
                pkt.Unknown = BitConverter.ToUInt32(data, off);
            return pkt;
        }

        /// <summary>
        /// Create a physical attack packet.
        /// </summary>
        public static byte[] CreatePhysicalAttack(uint attackerUID, uint targetUID, ushort x, ushort y)
        {
            var writer = new PacketWriter(PacketId);
            // TickCount is signed and wraps, so this field can be negative.
            writer.Write(Environment.TickCount); // DWORD at 4
            writer.Write(attackerUID);          // DWORD at 8
            writer.Write(targetUID);            // DWORD at 12
            writer.Write(x);                    // WORD at 16
            writer.Write(y);                    // WORD at 18
            writer.Write((uint)AttackType.Physical); // DWORD at 20
            writer.Write((ushort)0);            // WORD at 24 - SpellID
            writer.Write((ushort)0);            // WORD at 26 - SpellLevel
            writer.Write((uint)0);              // DWORD at 28 - ResponseDamage
            writer.Write((uint)0);              // DWORD at 32 - Effect
            writer.Write((uint)0);              // ExtraDWORD at 36
            return writer.Finalize();
        }

        /// <summary>
        /// Create a magic/skill attack packet.
        /// Target, coordinates and spell fields are encoded before sending.
        /// </summary>
        public static byte[] CreateMagicAttack(uint attackerUID, uint targetUID, ushort x, ushort y,
            ushort spellId, ushort spellLevel)
        {
            var writer = new PacketWriter(PacketId);
            int ts = Environment.TickCount;
            // The same ts value is both encoded here and written at offset 4. Reading TickCount a
            // second time would give fields that do not match.
            int encodedDamage = EncodeMagicDamage(spellId, spellLevel, attackerUID, ts);
            uint encodedTarget = EncodeMagicTarget(targetUID, attackerUID);
            ushort encodedX = EncodeMagicX(x, attackerUID);
            ushort encodedY = EncodeMagicY(y, attackerUID);

            writer.Write(ts);                                       // DWORD at 4 (common)
            writer.Write(attackerUID);                              // DWORD at 8 (common)
            writer.Write(encodedTarget);                            // DWORD at 12
            writer.Write(encodedX);                                 // WORD at 16
            writer.Write(encodedY);                                 // WORD at 18
            writer.Write((uint)AttackType.Magic);                   // DWORD at 20
            // The encoded value is split into its low word first, then its high word.
            writer.Write((ushort)(encodedDamage & 0xFFFF));         // WORD at 24
            writer.Write((ushort)(encodedDamage >> 16));            // WORD at 26
            writer.Write((uint)0);                                  // DWORD at 28
            writer.Write((uint)0);                                  // DWORD at 32
            writer.Write((uint)0);                                  // ExtraDWORD at 36
            return writer.Finalize();
        }
        public static byte[] CreateCounterKillSwitch(uint attackerUID, ushort x, ushort y, ushort spellLevel)
        {
            var writer = new PacketWriter(PacketId);
            writer.Write(Environment.TickCount); // DWORD at 4
            writer.Write(attackerUID);          // DWORD at 8
            // The target field repeats the attacker UID because this action has no separate
            // target.
            writer.Write(attackerUID);          // DWORD at 12
            writer.Write(x);                    // WORD at 16
            writer.Write(y);                    // WORD at 18
            writer.Write((uint)AttackType.CounterKillSwitch); // DWORD at 20 (44)
            writer.Write((ushort)6003);         // WORD at 24 - SpellID
            writer.Write(spellLevel);           // WORD at 26 - SpellLevel
            writer.Write((uint)0);              // DWORD at 28 - ResponseDamage
            writer.Write((uint)0);              // DWORD at 32 - Effect
            writer.Write((uint)0);              // ExtraDWORD at 36
            return writer.Finalize();
        }

        // ---------------------------------------------------------------
        // Encoding functions for magic attack packet fields
        // ---------------------------------------------------------------

        private static int EncodeMagicDamage(ushort spellId, ushort spellLevel, uint uid, int timestamp)
        {
            // The subtraction wraps in uint and only the low 16 bits survive ExchangeShortBits.
            // The uid XOR is then truncated back to 16 bits by the cast.
            ushort w2 = (ushort)(ExchangeShortBits(spellId - 5310u, 3) ^ uid ^ 0x915D);
            // Operator precedence makes this (spellLevel + 256 * (timestamp % 256)) ^ 0x3721. A
            // negative timestamp gives a negative remainder, which the ushort cast wraps.
            int w0 = (ushort)(spellLevel + 256 * (timestamp % 256) ^ 0x3721);
            return w2 | (w0 << 16);
        }

        private static uint EncodeMagicTarget(uint targetUID, uint uid)
        {
            return ExchangeLongBits((targetUID - 2341516570u) ^ uid ^ 0x5F2D2463u, 19);
        }

        private static ushort EncodeMagicX(ushort x, uint uid)
        {
            return (ushort)(ExchangeShortBits(x - 0xDD12u, 1) ^ uid ^ 0x2ED6);
        }

        private static ushort EncodeMagicY(ushort y, uint uid)
        {
            return (ushort)(ExchangeShortBits(y - 0x76DEu, 5) ^ uid ^ 0xB99B);
        }

        /// <summary>
        /// Rotates the low 16 bits right by the given number of bits, for example 0x0001 rotated by
        /// 1 gives 0x8000. Callers pass 1, 3 and 5.
        /// </summary>
        private static uint ExchangeShortBits(uint data, int bits)
        {
            data &= 0xFFFF;
            return ((data >> bits) | (data << (16 - bits))) & 0xFFFF;
        }

        /// <summary>
        /// Rotates all 32 bits right. With 19, bit 19 moves to bit 0.
        /// </summary>
        private static uint ExchangeLongBits(uint data, int bits)
        {
            return (data >> bits) | (data << (32 - bits));
        }
    }
}
