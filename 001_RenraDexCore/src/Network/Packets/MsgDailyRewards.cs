/*
 * Parses the daily-reward offer into read-only structs and builds the two requests, claim and
 * query, which carry no body. ParseOffer reads the 11-byte header fields in wire order
 * (4+4+1+1+1). It then reads exactly as many 16-byte day records as the count byte gives.
 */
using System.Collections.Generic;

namespace RenraDex.Core.Network.Packets
{
    /// <summary>
    /// Daily-login reward packets.
    ///
    /// Offer layout:
    ///     uint32 current streak
    ///     uint32 max streak reached
    ///     uint8  offline-training exp multiplier
    ///     uint8  pending claim day
    ///     uint8  record count N
    ///   Then N records of { uint32 gold; uint64 exp; uint32 cps }.
    /// </summary>
    public static class MsgDailyRewards
    {
        public readonly struct DayReward
        {
            public readonly uint Gold;
            public readonly ulong Exp;
            public readonly uint ConquerPoints;
            public DayReward(uint gold, ulong exp, uint cps)
            {
                Gold = gold;
                Exp = exp;
                ConquerPoints = cps;
            }
        }

        /// <summary>
        /// The struct is readonly, but Days is a List reference, so copies of an Offer share and
        /// can change the same list.
        /// </summary>
        public readonly struct Offer
        {
            public readonly uint CurrentStreak;
            public readonly uint MaxStreakReached;
            public readonly byte OfflineMultiplier;
            public readonly byte PendingClaimDay;
            public readonly List<DayReward> Days;
            public Offer(uint cur, uint max, byte mult, byte pending, List<DayReward> days)
            {
                CurrentStreak = cur;
                MaxStreakReached = max;
                OfflineMultiplier = mult;
                PendingClaimDay = pending;
                Days = days;
            }
        }

        public static Offer ParseOffer(byte[] data)
        {
            var r = new PacketReader(data);
            uint cur = r.ReadUInt32();
            uint max = r.ReadUInt32();
            byte mult = r.ReadUInt8();
            byte pending = r.ReadUInt8();
            byte recordCount = r.ReadUInt8();
            // The count is a single byte, so at most 255 records are read. A count of 0 gives an
            // empty list, not null.
            var days = new List<DayReward>(recordCount);
            // Records are read in wire order, so Days[0] is the first record. For example, a count
            // of 3 takes 3 × 16 = 48 bytes after the header.
            for (int i = 0; i < recordCount; ++i)
            {
                uint gold = r.ReadUInt32();
                ulong exp = r.ReadUInt64();
                uint cps = r.ReadUInt32();
                days.Add(new DayReward(gold, exp, cps));
            }
            return new Offer(cur, max, mult, pending, days);
        }

        public static byte[] BuildClaim()
        {
            // The packet id alone tells claim apart from query; nothing is written after the
            // header.
            var w = new PacketWriter(GamePackets.DailyRewardsClaim);
            return w.Finalize();
        }

        public static byte[] BuildQuery()
        {
            var w = new PacketWriter(GamePackets.DailyRewardsQuery);
            return w.Finalize();
        }
    }
}
