namespace RenraDex.Core.Content;

/// <summary>
/// The 24-byte chunk file header: magic "CHK1", version, compression, flags, two reserved bytes,
/// file count and the offset of the index, all little-endian.
/// </summary>
public readonly record struct ChunkHeader(uint Magic, uint Version, ChunkCompressionType Compression, ChunkFlags Flags, uint FileCount, long IndexOffset)
{
    /// <summary>"CHK1" read as a little-endian integer.</summary>
    public const uint ExpectedMagic = 0x314B4843;
    /// <summary>The only format version this reader knows.</summary>
    public const uint CurrentVersion = 1;
    /// <summary>Header length in bytes; file data starts here.</summary>
    public const int Size = 24;

    /// <summary>Whether magic, version and compression are known and the index lies past the header.</summary>
    public bool IsValid => Magic == ExpectedMagic && Version == CurrentVersion && Enum.IsDefined(Compression) && IndexOffset >= Size;

    /// <summary>Reads the header from the start of the reader's stream.</summary>
    public static ChunkHeader Read(BinaryReader reader)
    {
        reader.BaseStream.Position = 0;
        uint magic = reader.ReadUInt32(), version = reader.ReadUInt32();
        var compression = (ChunkCompressionType)reader.ReadByte();
        var flags = (ChunkFlags)reader.ReadByte();
        reader.ReadUInt16();
        return new ChunkHeader(magic, version, compression, flags, reader.ReadUInt32(), reader.ReadInt64());
    }
}
