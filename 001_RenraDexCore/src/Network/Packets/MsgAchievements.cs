/*
 * Builds the outgoing achievement query and claim packets and parses the server's achievement list
 * into immutable rows. ParseResponse reads the payload strictly in sequence with one PacketReader,
 * so the field order and widths here must match the sender exactly.
 */
namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Wire format for achievements:
///   1173 C->S query: empty body.
///   1174 S->C response: [u32 ownGold][u32 ownCps][u8 count][rows...]
///   1175 C->S claim: [u32 achievementId]
/// </summary>
public static class MsgAchievements
{
    /// <summary>Request the player's full achievement list.</summary>
    public static byte[] BuildQuery()
    {
        var w = new PacketWriter((GamePackets)1173);
        return w.Finalize();
    }

    /// <summary>Claim a completed-but-unclaimed achievement by id.</summary>
    public static byte[] BuildClaim(uint achievementId)
    {
        var w = new PacketWriter((GamePackets)1175);
        // The id is the only body field; claimability is not checked here, so callers can filter
        // with Row.IsClaimable first.
        w.Write(achievementId);
        return w.Finalize();
    }

    /// <summary>
    /// Progress and Target are kept as raw 64-bit values, with no ratio or clamping applied.
    /// </summary>
    public readonly struct Row
    {
        public readonly uint Id;
        public readonly Category Cat;
        public readonly ulong Progress;
        public readonly ulong Target;
        public readonly bool IsCompleted;
        public readonly bool IsClaimed;
        public readonly uint RewardGold;
        public readonly uint RewardCps;
        public readonly string Name;
        public readonly string Description;

        public Row(uint id, Category cat, ulong progress, ulong target,
            bool completed, bool claimed, uint gold, uint cps, string name, string description)
        {
            Id = id; Cat = cat; Progress = progress; Target = target;
            IsCompleted = completed; IsClaimed = claimed;
            RewardGold = gold; RewardCps = cps;
            // A null name or description becomes an empty string.
            Name = name ?? ""; Description = description ?? "";
        }

        /// <summary>True when the row is completed but the player hasn't claimed yet.</summary>
        public bool IsClaimable => IsCompleted && !IsClaimed;
    }

    /// <summary>Server -> client response payload for the query.</summary>
    public readonly struct Response
    {
        public readonly uint OwnGold;
        public readonly uint OwnCps;
        public readonly System.Collections.Generic.List<Row> Rows;
        public Response(uint gold, uint cps, System.Collections.Generic.List<Row> rows)
        { OwnGold = gold; OwnCps = cps; Rows = rows; }
    }

    public enum Category : byte
    {
        Combat = 1,
        Progression = 2,
        Economy = 3,
        Social = 4,
        Exploration = 5,
    }

    public static Response ParseResponse(byte[] data)
    {
        var rd = new PacketReader(data);
        uint gold = rd.ReadUInt32();
        uint cps  = rd.ReadUInt32();
        // The row count is one byte, so a response holds at most 255 rows; zero yields an empty
        // list.
        byte count = rd.ReadUInt8();
        var rows = new System.Collections.Generic.List<Row>(count);
        for (int i = 0; i < count; i++)
        {
            // Each row is u32 id, u8 category, u64 progress, u64 target, u8 flags, u32 gold reward
            // and u32 cps reward, then name and description, each preceded by a one-byte length
            // passed to ReadString.
            uint id = rd.ReadUInt32();
            // The category is cast without checking, so bytes outside 1 to 5 become unnamed
            // Category values.
            byte cat = rd.ReadUInt8();
            ulong progress = rd.ReadUInt64();
            ulong target = rd.ReadUInt64();
            byte flags = rd.ReadUInt8();
            uint rGold = rd.ReadUInt32();
            uint rCps = rd.ReadUInt32();
            byte len = rd.ReadUInt8();
            string name = len > 0 ? rd.ReadString(len) : "";
            byte dlen = rd.ReadUInt8();
            string desc = dlen > 0 ? rd.ReadString(dlen) : "";
            // Bit 0 marks completed and bit 1 marks claimed; other bits are ignored. Flags 0x01
            // give a claimable row, and 0x03 a row that is already claimed.
            bool completed = (flags & 0x01) != 0;
            bool claimed = (flags & 0x02) != 0;
            rows.Add(new Row(id, (Category)cat, progress, target, completed, claimed,
                rGold, rCps, name, desc));
        }
        return new Response(gold, cps, rows);
    }
}
