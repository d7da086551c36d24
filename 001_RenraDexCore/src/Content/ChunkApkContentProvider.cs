/*
 * Declares byte codes for chunk compression, bit flags for chunk features, and a content-provider
 * interface that adds exact-path checks, size-limited reads and directory listing.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenraDex.Core.Content;

public enum ChunkCompressionType : byte
{
    None = 0,
    Deflate = 1,
    Brotli = 2,
    Zstd = 3
}

[Flags]
public enum ChunkFlags : byte
{
    None = 0,
    HasStringTable = 1 << 0,
    SolidCompression = 1 << 1,
    StoredFiles = 1 << 2,
    SharedSegments = 1 << 3,
    CryptoPresent = 1 << 4,
    PerFileChunksPresent = 1 << 5,
    /// <summary>
    /// Solid and StoredIncompressible below reuse the SolidCompression and StoredFiles bits rather
    /// than adding new ones.
    /// </summary>
    PreserveExact = 1 << 6,
    Solid = SolidCompression,
    StoredIncompressible = StoredFiles
}

public interface IBoundedContentProvider : IContentProvider
{
    bool ExistsExact(string relativePath);
    Stream OpenReadBounded(string relativePath, long maxBytes);
    IEnumerable<string> EnumerateFilesUnder(string relativeDirectory);
}
