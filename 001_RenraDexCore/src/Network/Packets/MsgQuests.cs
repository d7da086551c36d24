namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Quest journal protocol (1176 request / response). The request has no
/// body, mirroring how most "give me your state" opcodes are shaped in
/// this codebase.
///
/// Response layout (variable length). All strings are length-prefixed:
/// [1 len][N bytes ascii — not NUL-terminated]. Empty name → [0x00].
///   [1]  recipient level
///   [1]  recipient class
///   [2]  active count A
///   [per active row]:
///     [4] QuestId
///     [1] Section (1=Active)
///     [2] LevelMin
///     [2] LevelMax
///     [4] GoalCurrent
///     [4] GoalTarget
///     [4] RewardGold
///     [8] RewardExp
///     [2] BeginMap
///     [2] BeginX
///     [2] BeginY
///     [1+n] Name
///     [1+n] BeginNpcName
///     [1+n] BeginMapName
///     [1+n] FinishNpcName
///     [1+n] FinishMapName
///   [2] available count V   (same per-row shape)
///   [2] completed count C
///   [per completed]:
///     [4] QuestId
///     [1+n] Name
/// </summary>
public static class MsgQuests
{
    public static byte[] BuildQuery()
    {
        // The query has no body, so the server must answer from the sender's own state.
        var w = new PacketWriter((GamePackets)1176);
        return w.Finalize();
    }

    public readonly struct Response
    {
        public readonly byte PlayerLevel;
        public readonly byte PlayerClass;
        public readonly List<Row> Active;
        public readonly List<Row> Available;
        public readonly List<CompletedRow> Completed;

        public Response(byte lvl, byte cls, List<Row> active, List<Row> available, List<CompletedRow> completed)
        {
            PlayerLevel = lvl;
            PlayerClass = cls;
            Active = active;
            Available = available;
            Completed = completed;
        }
    }

    /// <summary>Single quest row used by Active and Available lists.</summary>
    public readonly struct Row
    {
        public readonly uint Id;
        public readonly Section Status;
        public readonly ushort LevelMin;
        public readonly ushort LevelMax;
        public readonly uint GoalCurrent;
        public readonly uint GoalTarget;
        public readonly uint RewardGold;
        public readonly ulong RewardExp;
        public readonly ushort BeginMap;
        public readonly ushort BeginX;
        public readonly ushort BeginY;
        public readonly string Name;
        public readonly string BeginNpcName;
        public readonly string BeginMapName;
        public readonly string FinishNpcName;
        public readonly string FinishMapName;

        public Row(uint id, Section status, ushort lvMin, ushort lvMax,
                   uint goalCur, uint goalTarget,
                   uint gold, ulong exp, ushort bMap, ushort bX, ushort bY,
                   string name, string beginNpc, string beginMap, string finishNpc, string finishMap)
        {
            Id = id; Status = status;
            LevelMin = lvMin; LevelMax = lvMax;
            GoalCurrent = goalCur; GoalTarget = goalTarget;
            RewardGold = gold; RewardExp = exp;
            BeginMap = bMap; BeginX = bX; BeginY = bY;
            Name = name ?? ""; BeginNpcName = beginNpc ?? "";
            BeginMapName = beginMap ?? ""; FinishNpcName = finishNpc ?? "";
            FinishMapName = finishMap ?? "";
        }

        public string LevelRangeLabel
        {
            get
            {
                // Zero and 0xFFFF both mean there is no upper bound, so LevelMin 40 with either
                // shows "Lv 40+"; otherwise 40 and 60 show "Lv 40-60".
                if (LevelMax == 0 || LevelMax == 0xFFFF) return $"Lv {LevelMin}+";
                return $"Lv {LevelMin}-{LevelMax}";
            }
        }

        /// <summary>
        /// Only active quests with a nonzero target count as having progress, which also keeps a
        /// later current/target ratio from dividing by zero.
        /// </summary>
        public bool HasProgress => Status == Section.Active && GoalTarget > 0;
    }

    public readonly struct CompletedRow
    {
        public readonly uint Id;
        public readonly string Name;
        public CompletedRow(uint id, string name) { Id = id; Name = name ?? ""; }
    }

    /// <summary>
    /// Values are single flags (1, 2, 4); an unlisted byte from the wire still casts without error.
    /// </summary>
    public enum Section : byte
    {
        Active = 1,
        Available = 2,
        Completed = 4,
    }

    public static Response ParseResponse(byte[] data)
    {
        var r = new PacketReader(data);
        byte lvl = r.ReadUInt8();
        byte cls = r.ReadUInt8();

        // The three sections come back to back in a fixed order, active then available then
        // completed, each with its own u16 count; reading them out of order misaligns every later
        // field.
        ushort activeCount = r.ReadUInt16();
        var active = new List<Row>(activeCount);
        for (int i = 0; i < activeCount; i++)
            active.Add(ReadRow(r));

        ushort availCount = r.ReadUInt16();
        var avail = new List<Row>(availCount);
        for (int i = 0; i < availCount; i++)
            avail.Add(ReadRow(r));

        ushort completedCount = r.ReadUInt16();
        var completed = new List<CompletedRow>(completedCount);
        for (int i = 0; i < completedCount; i++)
        {
            uint qid = r.ReadUInt32();
            byte nlen = r.ReadUInt8();
            // A zero length means an empty name and consumes no further bytes.
            string nm = nlen > 0 ? r.ReadString(nlen) : "";
            completed.Add(new CompletedRow(qid, nm));
        }

        return new Response(lvl, cls, active, avail, completed);
    }

    /// <summary>Read one quest row using the wire layout above.</summary>
    private static Row ReadRow(PacketReader r)
    {
        // Field order must match the wire layout exactly; each row's strings are variable length,
        // so one misread shifts every row after it.
        uint id        = r.ReadUInt32();
        byte status    = r.ReadUInt8();
        ushort lvMin   = r.ReadUInt16();
        ushort lvMax   = r.ReadUInt16();
        uint goalCur   = r.ReadUInt32();
        uint goalTrg   = r.ReadUInt32();
        uint gold      = r.ReadUInt32();
        ulong exp      = r.ReadUInt64();
        ushort bMap    = r.ReadUInt16();
        ushort bX      = r.ReadUInt16();
        ushort bY      = r.ReadUInt16();
        string nm      = ReadByteLen(r);
        string bNpc    = ReadByteLen(r);
        string bMapN   = ReadByteLen(r);
        string fNpc    = ReadByteLen(r);
        string fMapN   = ReadByteLen(r);
        return new Row(id, (Section)status, lvMin, lvMax, goalCur, goalTrg,
                       gold, exp, bMap, bX, bY, nm, bNpc, bMapN, fNpc, fMapN);
    }

    /// <summary>Read [1 length prefix][N bytes] and decode as ASCII. Empty → "".</summary>
    private static string ReadByteLen(PacketReader r)
    {
        byte n = r.ReadUInt8();
        // Zero is the only empty case for a byte, so it returns "" without reading.
        if (n <= 0) return "";
        return r.ReadString(n);
    }
}
