/*
 * Encodes and decodes companion status packets with packet id 1162. Each packet has a 9-byte
 * header (length, id, companion UID, action byte) and a body that starts with a format version
 * byte. Every packet Build produces also ends with an 8-byte ASCII trailer that the length field
 * does not count. Query with no body is the client request, Configure carries preferences, and a
 * snapshot reuses the Query action with a full state body. Every builder goes through Build, and
 * both readers go through Reader, ReadVersion and RequireEnd, so a packet is accepted only when
 * header, version, field limits and exact body length all match.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace RenraDex.Core.Companions;

public static class CompanionStatusProtocol
{
    /// <summary>
    /// Action codes go in header byte 8, and Version is the first body byte; Query marks both the
    /// empty client request and a full snapshot.
    /// </summary>
    public const byte Query = 9, Configure = 10, Version = 1;
    public const ushort PacketId = 1162;

    /// <summary>
    /// Header-only request: the length field is 9, so with the "TQClient" trailer the array is 17
    /// bytes.
    /// </summary>
    public static byte[] CreateQuery(uint uid) => Build(uid, Query, null, false);

    /// <summary>
    /// Invalid preferences throw ArgumentException before any byte is written; the body is the
    /// version byte followed by the preference block.
    /// </summary>
    public static byte[] CreateConfigure(uint uid, CompanionPreferences preferences)
    {
        if (!preferences.IsValid) throw new ArgumentException("Invalid companion preferences.");
        return Build(uid, Configure, writer =>
        {
            writer.Write(Version);
            WritePreferences(writer, preferences);
        }, false);
    }

    /// <summary>
    /// Fields carry no tags, so this write order must match ReadSnapshot exactly; the packet is
    /// sealed with the server trailer.
    /// </summary>
    public static byte[] CreateSnapshot(CompanionStatusSnapshot state)
        => Build(state.UID, Query, writer =>
        {
            writer.Write(Version); writer.Write(state.OwnerUID); WriteString(writer, state.Name);
            writer.Write(state.Level); writer.Write(state.Bond); writer.Write(state.Mood);
            writer.Write(state.Behavior); writer.Write(state.ActiveCommands); writer.Write(state.Health);
            writer.Write(state.MaxHealth); writer.Write(state.MinAttack); writer.Write(state.MaxAttack);
            writer.Write(state.Defense); writer.Write(state.MagicDefense); WritePreferences(writer, state.Preferences);
            // The count goes out as one byte, and ReadSnapshot rejects more than 4, so writer and
            // reader share the limit.
            if (state.Skills.Length > 4) throw new InvalidDataException("Too many companion skills.");
            writer.Write((byte)state.Skills.Length);
            foreach (var skill in state.Skills)
            {
                writer.Write(skill.Id); WriteString(writer, skill.Name); writer.Write(skill.RequiredBond);
                writer.Write(skill.CooldownPercent); writer.Write(skill.CooldownSeconds); writer.Write(skill.Effect);
                writer.Write(skill.Target); writer.Write(skill.Value); writer.Write(skill.DurationSeconds);
            }
        }, true);

    public static CompanionPreferences ReadConfiguration(byte[] data)
    {
        using var reader = Reader(data, Configure);
        ReadVersion(reader);
        var value = ReadPreferences(reader);
        RequireEnd(reader);
        return value;
    }

    /// <summary>
    /// A header-only query packet fails here at ReadVersion with EndOfStreamException, because its
    /// body is empty.
    /// </summary>
    public static CompanionStatusSnapshot ReadSnapshot(byte[] data)
    {
        using var reader = Reader(data, Query);
        ReadVersion(reader);
        // UID comes from header bytes 4 to 7 of the raw array, not from the body reader, which
        // starts at byte 9.
        var snapshot = new CompanionStatusSnapshot
        {
            UID = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)),
            OwnerUID = reader.ReadUInt32(), Name = ReadString(reader), Level = reader.ReadUInt16(),
            Bond = reader.ReadByte(), Mood = reader.ReadByte(), Behavior = reader.ReadByte(),
            ActiveCommands = reader.ReadByte(), Health = reader.ReadUInt32(), MaxHealth = reader.ReadUInt32(),
            MinAttack = reader.ReadUInt16(), MaxAttack = reader.ReadUInt16(), Defense = reader.ReadUInt32(),
            MagicDefense = reader.ReadUInt32(), Preferences = ReadPreferences(reader)
        };
        // The count is checked before the array is allocated, so a bad byte cannot size it past 4.
        int count = reader.ReadByte();
        if (count > 4)
            throw new InvalidDataException("Invalid companion skill count.");
        snapshot.Skills = new CompanionSkillStatus[count];
        for (int i = 0; i < count; i++)
            snapshot.Skills[i] = new CompanionSkillStatus
            {
                Id = reader.ReadByte(), Name = ReadString(reader), RequiredBond = reader.ReadByte(),
                CooldownPercent = reader.ReadByte(), CooldownSeconds = reader.ReadUInt16(),
                Effect = reader.ReadByte(), Target = reader.ReadByte(), Value = reader.ReadInt32(),
                DurationSeconds = reader.ReadUInt16()
            };
        RequireEnd(reader);
        return snapshot;
    }

    private static BinaryReader Reader(byte[] data, byte action)
    {
        // The full 9-byte header must be present before any header field is read.
        if (data.Length < 9) throw new InvalidDataException("Truncated companion packet.");
        int length = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(0));
        // The length counts header and body but not the trailer, so it may be below data.Length;
        // for example a 17-byte query has length 9 and passes. The 1000 cap matches Build's limit.
        if (length < 9 || length > data.Length || length > 1000 ||
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2)) != PacketId || data[8] != action)
            throw new InvalidDataException("Invalid companion packet.");
        // The stream covers only bytes 9 up to length and is read-only, so the trailer is never
        // parsed and reading past the body throws EndOfStreamException.
        return new BinaryReader(new MemoryStream(data, 9, length - 9, false), Encoding.UTF8);
    }

    private static void ReadVersion(BinaryReader r)
    {
        if (r.ReadByte() != Version) throw new InvalidDataException("Unsupported companion packet version.");
    }

    private static void RequireEnd(BinaryReader r)
    {
        // Leftover body bytes mean writer and reader disagree on layout or sizes, so they are
        // rejected rather than ignored.
        if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Unexpected companion packet data.");
    }

    private static void WritePreferences(BinaryWriter w, CompanionPreferences p)
    {
        // This check also covers snapshots, whose preferences CreateConfigure never sees.
        if (!p.IsValid) throw new InvalidDataException("Invalid companion preferences.");
        w.Write(p.Commands); w.Write(p.Categories); WriteIds(w, p.Include); WriteIds(w, p.Exclude);
    }
    /// <summary>
    /// Block layout: commands byte, categories byte, then the include and exclude lists, each a
    /// count byte followed by little-endian uints.
    /// </summary>
    private static CompanionPreferences ReadPreferences(BinaryReader r)
    {
        var p = new CompanionPreferences
        {
            Commands = r.ReadByte(),
            Categories = r.ReadByte(),
            Include = ReadIds(r),
            Exclude = ReadIds(r)
        };
        if (!p.IsValid) throw new InvalidDataException("Invalid companion preferences.");
        return p;
    }
    private static void WriteIds(BinaryWriter w, uint[] ids) { w.Write((byte)ids.Length); foreach (var id in ids) w.Write(id); }
    /// <summary>
    /// A list may hold 0 to 16 ids; a count of 0 yields an empty array.
    /// </summary>
    private static uint[] ReadIds(BinaryReader r) { int n = r.ReadByte(); if (n > 16) throw new InvalidDataException("Too many companion item filters."); var ids = new uint[n]; for (int i = 0; i < n; i++) ids[i] = r.ReadUInt32(); return ids; }
    private static void WriteString(BinaryWriter w, string value)
    {
        // The 96 limit counts UTF-8 bytes, not characters, so non-ASCII names reach it sooner.
        var bytes = Encoding.UTF8.GetBytes(value); if (bytes.Length > 96) throw new InvalidDataException("Companion label too long.");
        w.Write((byte)bytes.Length); w.Write(bytes);
    }
    private static string ReadString(BinaryReader r)
    {
        int n = r.ReadByte(); if (n > 96) throw new InvalidDataException("Companion label too long."); byte[] bytes = r.ReadBytes(n);
        // ReadBytes returns fewer bytes at end of stream instead of throwing, so the short read is
        // turned into an exception here.
        if (bytes.Length != n) throw new EndOfStreamException();
        return Encoding.UTF8.GetString(bytes);
    }
    private static byte[] Build(uint uid, byte action, Action<BinaryWriter>? body, bool server)
    {
        using var ms = new MemoryStream();
        // Writes a zero placeholder, then header and body, and checks the size. The length is
        // taken before the trailer is appended, then written over the placeholder at position 0.
        // For example, a header-only packet gets length 9 and is 17 bytes in total.
        using (var w = new BinaryWriter(ms, Encoding.UTF8, true)) { w.Write((ushort)0); w.Write(PacketId); w.Write(uid); w.Write(action); body?.Invoke(w); if (ms.Length > 1000) throw new InvalidDataException("Companion packet too large."); ushort length = (ushort)ms.Length; w.Write(Encoding.ASCII.GetBytes(server ? "TQServer" : "TQClient")); ms.Position = 0; w.Write(length); }
        return ms.ToArray();
    }
}
