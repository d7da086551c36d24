using System.Text;

namespace RenraDex.Core.Content;

/// <summary>
/// Reads a chunk's index: FileCount entries at IndexOffset, followed, when the chunk keeps its
/// paths, by one length-prefixed (UInt16) UTF-8 path per entry in the same order.
/// </summary>
public static class ChunkFormat
{
    /// <summary>Reads every index record of the chunk the header belongs to.</summary>
    public static ChunkFileRecord[] ReadIndex(BinaryReader reader, ChunkHeader header)
    {
        if (!header.IsValid) throw new InvalidDataException("Invalid chunk header.");
        if ((header.Flags & ChunkFlags.CryptoPresent) != 0) throw new InvalidDataException("Encrypted chunk indexes are not supported.");
        var stream = reader.BaseStream;
        // The count is checked against the bytes left, so a corrupt count fails before allocating.
        if (header.IndexOffset > stream.Length || header.FileCount > (stream.Length - header.IndexOffset) / ChunkIndexEntry.Size)
            throw new InvalidDataException("Chunk index exceeds the file.");
        stream.Position = header.IndexOffset;
        var records = new ChunkFileRecord[header.FileCount];
        for (int i = 0; i < records.Length; i++)
            records[i] = new ChunkFileRecord(new ChunkIndexEntry(reader.ReadUInt32(), reader.ReadInt64(), reader.ReadUInt32(), reader.ReadUInt32()), null);
        if ((header.Flags & (ChunkFlags.HasStringTable | ChunkFlags.PreserveExact)) != 0)
            for (int i = 0; i < records.Length; i++)
                records[i] = records[i] with { Path = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16())) };
        return records;
    }
}
