namespace RenraDex.Core.Content;

/// <summary>
/// One 20-byte index entry: path hash, data offset, stored and decoded sizes. In solid chunks the
/// offset is into the decoded block.
/// </summary>
public readonly record struct ChunkIndexEntry(uint PathHash, long DataOffset, uint CompressedSize, uint UncompressedSize)
{
    /// <summary>Entry length in bytes.</summary>
    public const int Size = 20;
}
