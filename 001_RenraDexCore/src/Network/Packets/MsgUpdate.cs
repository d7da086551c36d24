using System.Buffers;
using System.Collections.Generic;

namespace RenraDex.Core.Network.Packets
{
    /// <summary>
    /// Status details carried by AzureShield and DefensiveStance updates in MsgUpdate.
    /// </summary>
    public readonly record struct SkillStatusMetadata(uint FlagIndex, uint DurationSeconds, uint Amount, uint Rank)
    {
        public bool HasAuthoritativeDuration { get; init; } = true;
    }
    
    /// <summary>
    /// MsgUpdate packet - Updates attribute values for a character.
    /// Packet ID: 10017
    /// Used to update character attributes like stats, status flags, mesh, level, etc.
    /// </summary>
    public class MsgUpdate
    {
        public const ushort PacketId = 10017;

        /// <summary>
        /// Data type of attribute being updated
        /// </summary>
        public enum DataType : uint
        {
            Hitpoints = 0,              // Character's hit points (HP)
            MaxHitpoints = 1,           // Character's maximum hit points
            Mana = 2,                   // Character's mana amount
            MaxMana = 3,                // Character's maximum mana amount
            Money = 4,                  // Amount of gold in inventory
            Experience = 5,             // Character's total experience
            PKPoints = 6,               // Character's PK points
            Class = 7,                  // Profession class ID
            Stamina = 8,                // Character's stamina
            WHMoney = 9,                // Warehouse money amount
            Attributes = 10,            // Character's stat point amount
            Mesh = 11,                  // Character's current model identifier
            Level = 12,                 // Character's level
            Spirit = 13,                // Spirit stat
            Vitality = 14,              // Vitality stat
            Strength = 15,              // Strength stat
            Agility = 16,               // Agility stat
            HeavensBlessing = 17,
            DoubleExpTimer = 18,        // Duration of double EXP boost
            CursedTimer = 20,
            Reborn = 22,                // Character's reincarnation progress
            VirtuePoints = 23,
            StatusFlag = 25,            // Value to indicate a status flag
            HairStyle = 26,
            XPCircle = 27,              // XP skill advancement circle
            LuckyTimeTimer = 28,        // Duration of lucky time boost
            ConquerPoints = 29,         // Account conquer points amount
            OnlineTraining = 31,
            ExtraBattlePower = 36,
            MinAttack = 80,             // Character's minimum attack amount
            MaxAttack = 81,             // Character's maximum attack amount
            MagicAttack = 82,           // Character's magic attack amount
            Defence = 83,               // Character's defense value
            MagicDefence = 84,          // Character's magic defense value
            Dodge = 85,                 // Character's dodge percentage
            BattlePower = 86,           // Character's battle power
            ArsenalBp = 37,             // Attribute of Arsenal Bp
            Merchant = 38,              // Character is merchant
            VIPLevel = 39,
            QuizPoints = 40,            // Character quiz points that can be exchanged for gifts
            EnlightPoints = 41,         // Enlighten received
            ClanShareBp = 42,           // Clan share battle power
            GuildBattlePower = 44,      // Guild battle power
            BoundConquerPoints = 45,    // Same as ConquerPoints but soulbound
            RaceShopPoints = 47,        // Race shop points
            Contestant = 48,
            AzureShield = 49,
            FirstRebornClass = 51,      // First rebirth profession
            SecondRebornClass = 50,     // Second rebirth profession
            Team = 52,                  // Team assignment
            SoulShackle = 54,
            Fatigue = 55,               // Craft equipment fatigue value
            DefensiveStance = 56,       // Skill defensive stance marker
            ExpRequired = 57,            // Required experience for next level-up
            Profession = Class, FirstReborn = FirstRebornClass, SecondReborn = SecondRebornClass, Silver = Money, WarehouseMoney = WHMoney, AttributePoints = Attributes, Defense = Defence, MagicDefense = MagicDefence, MeshUpdate = Mesh, SkillStatusMetadata = AzureShield, GhostPlusMetadata = DefensiveStance, StatusDuration = 32
        }

        /// <summary>
        /// Represents a single attribute update in the packet
        /// </summary>
        public struct AttributeUpdate
        {
            public DataType Type;
            public ulong Value;
            public ulong StatusFlagsHigh;
            public ulong StatusFlagsThird;
            public SkillStatusMetadata? SkillStatusMetadata;
        }

        private const int AttributeUpdateSize = 12;
        private const int ParsePerAttributeLayoutLimit = 65536;

        /// <summary>Character unique ID</summary>
        public uint UID { get; set; }

        /// <summary>Number of attribute updates in this packet</summary>
        public uint Count { get; set; }

        /// <summary>Array of attribute updates</summary>
        public AttributeUpdate[] Updates { get; set; } = Array.Empty<AttributeUpdate>();

        public static MsgUpdate Parse(byte[] data)
        {
            using var reader = new PacketReader(data);
            // Length is the header's own value and excludes the 8-byte seal. It must cover at
            // least the 12-byte header (length, type, UID, count) and fit inside the buffer that
            // was actually received.
            if (reader.Length < 12 || reader.Length > data.Length)
                throw new FormatException("Truncated attribute packet.");

            var message = new MsgUpdate
            {
                UID = reader.ReadUInt32(),
                Count = reader.ReadUInt32()
            };

            int readerLength = reader.Length;
            // Every record is at least 12 bytes, so the count is capped by the space after the
            // header. For example, a Length of 36 allows at most 2 records.
            if (message.Count > (uint)((readerLength - 12) / AttributeUpdateSize))
                throw new FormatException("Invalid attribute count.");

            message.Updates = new AttributeUpdate[message.Count];

            // Finds how the records fit the body. Records have different widths (StatusFlag is 28
            // or 12 bytes, AzureShield and DefensiveStance are 36, all others 12). Step i maps
            // each reachable end offset to the record that reached it. Step 0 starts at offset 12,
            // right after the header.
            var layouts = new List<Dictionary<int, (int Start, int Width)>>
            {
                new Dictionary<int, (int, int)>
                {
                    [12] = (0, 0)
                }
            };
            int totalLayouts = 1;

            for (int index = 0; index < (int)message.Count; index++)
            {
                var current = new Dictionary<int, (int Start, int Width)>();
                foreach (int start in layouts[index].Keys)
                {
                    // A start too close to the end cannot hold even a minimal record, so that path
                    // is dropped.
                    if (start + AttributeUpdateSize > readerLength)
                        continue;

                    // The type is read straight from the raw array, because the reader's position
                    // is not used until the spans are fixed.
                    var type = (DataType)BitConverter.ToUInt32(data, start);
                    int[] widths = type == DataType.StatusFlag
                        ? [28, 12]
                        : type == DataType.AzureShield || type == DataType.DefensiveStance
                            ? [36]
                            : [12];

                    foreach (int width in widths)
                    {
                        int end = start + width;
                        long remainingAfterEnd = readerLength - (long)start - width;
                        // The bytes left after this record must still hold the remaining records
                        // at 12 bytes each. Paths that could never finish are pruned here.
                        long remainingUpdateBytes = ((long)message.Count - index - 1) * AttributeUpdateSize;
                        if (end <= readerLength && remainingAfterEnd >= remainingUpdateBytes)
                            current.TryAdd(end, (start, width));
                    }
                }

                totalLayouts += current.Count;
                // This caps the total number of tracked offsets, so a hostile count cannot blow up
                // time or memory.
                if (totalLayouts > ParsePerAttributeLayoutLimit)
                    throw new FormatException("Attribute layout exceeds parsing bounds.");

                layouts.Add(current);
            }

            // A valid packet has a path whose last record ends exactly at Length. For example,
            // Count 2 with Length 52 fits a 28-byte StatusFlag followed by a 12-byte record (12 +
            // 28 + 12).
            if (!layouts[^1].ContainsKey(readerLength))
                throw new FormatException("Invalid attribute layout.");

            var spans = new (int Start, int Width)[(int)message.Count];
            int nextBoundary = readerLength;
            // Walks back from Length through the stored starts to recover each record's span.
            for (int i = spans.Length - 1; i >= 0; i--)
            {
                var layout = layouts[i + 1][nextBoundary];
                spans[i] = (layout.Start, layout.Width);
                nextBoundary = layout.Start;
            }

            for (int index = 0; index < spans.Length; index++)
            {
                // Seek to each span's start, so any unread trailing bytes of a wider record are
                // skipped.
                reader.Seek(spans[index].Start);
                var update = new AttributeUpdate
                {
                    Type = (DataType)reader.ReadUInt32(),
                    Value = reader.ReadUInt64()
                };

                // A 12-byte StatusFlag carries no extra words, so the high and third flag fields
                // stay 0.
                if (update.Type == DataType.StatusFlag && spans[index].Width == 28)
                {
                    update.StatusFlagsHigh = reader.ReadUInt64();
                    update.StatusFlagsThird = reader.ReadUInt64();
                }
                else if (update.Type == DataType.AzureShield || update.Type == DataType.DefensiveStance)
                {
                    // The 64-bit value is split: the low 32 bits become FlagIndex and the high 32
                    // bits become DurationSeconds. The next two uints are Amount and Rank.
                    update.SkillStatusMetadata = new SkillStatusMetadata(
                        (uint)update.Value,
                        (uint)(update.Value >> 32),
                        reader.ReadUInt32(),
                        reader.ReadUInt32())
                    {
                        HasAuthoritativeDuration = update.Type != DataType.AzureShield ||
                                                   (uint)update.Value != 93
                    };
                }

                message.Updates[index] = update;
            }

            return message;
        }
    }
}
