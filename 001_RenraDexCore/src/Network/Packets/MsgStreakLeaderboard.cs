/*
 * Requests and decodes the class-dungeon streak leaderboard. BuildQuery sends a header-only 1171
 * request, and ParseResponse reads the caller's own rank and streak, followed by a list of ranked
 * entries.
 */
namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Class-dungeon streak leaderboard protocol.
///
/// Request  (Client→Server, 1171): header only.
///
/// Response (Server→Client, variable):
///   [4] ownRank
///   [4] ownStreak          [1] count
///   count × {
///       [4] uid [4] streak [1] nameLen + name[N]
///   }
/// </summary>
public static class MsgStreakLeaderboard
{
    public static byte[] BuildQuery()
    {
        // Request protocol = 1171.
        var w = new PacketWriter((GamePackets)1171);
        return w.Finalize();
    }

    public readonly struct Entry
    {
        public readonly uint UID;
        public readonly uint Streak;
        public readonly string Name;
        public Entry(uint uid, uint streak, string name) { UID = uid; Streak = streak; Name = name ?? ""; }
    }

    public readonly struct Response
    {
        public readonly uint OwnRank;
        public readonly uint OwnStreak;
        public readonly List<Entry> Entries;
        /// <summary>
        /// Entries is stored as passed; ParseResponse always supplies a list, even when it is
        /// empty.
        /// </summary>
        public Response(uint rank, uint streak, List<Entry> entries) { OwnRank = rank; OwnStreak = streak; Entries = entries; }
    }

    public static Response ParseResponse(byte[] data)
    {
        var r = new PacketReader(data);
        uint rank = r.ReadUInt32();
        uint streak = r.ReadUInt32();
        // The count is one byte, so at most 255 entries arrive, and zero gives an empty list.
        byte count = r.ReadUInt8();
        var entries = new List<Entry>(count);
        for (int i = 0; i < count; i++)
        {
            uint uid = r.ReadUInt32();
            uint sk  = r.ReadUInt32();
            byte nlen = r.ReadUInt8();
            // Name length is one byte; zero skips the read and yields an empty name, which Entry
            // also substitutes for null.
            string nm = nlen > 0 ? r.ReadString(nlen) : "";
            entries.Add(new Entry(uid, sk, nm));
        }
        return new Response(rank, streak, entries);
    }
}
