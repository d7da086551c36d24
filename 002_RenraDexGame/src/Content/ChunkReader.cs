/*
 * Reads a chunk archive. Open parses the header and index from one read-only FileStream and builds
 * a lowercase, slash-normalized path table plus a path-hash table; for solid chunks it also
 * decompresses the whole data block up front. The loose calls (Exists, ReadAllBytes,
 * EnumerateFiles) try the normalized path and then fall back to the hash. The bounded calls
 * (ExistsExact, ReadBytesBounded, EnumerateFilesUnder) go through a strict index that is built
 * lazily under _readLock. Every read of file data ends in ReadEntry, which copies from the solid
 * buffer, reassembles shared segments, or seeks to and decodes a single blob. Close resets all
 * state, so Open can be called again on the same instance.
 */
using System.IO.Compression;
using RenraDex.Core.Content;
using ZstdSharp;

namespace RenraDex.Game.Content;

/// <summary>
/// Chunk file reader. Loads a chunk file and provides file lookup by path or path hash.
/// Zero interpretation: only stores and decompresses binary blobs.
/// </summary>
public class ChunkReader : IBoundedContentProvider, IDisposable
{
    /// <summary>
    /// The data region starts right after the header; in solid mode the bytes from here up to
    /// IndexOffset form one compressed block.
    /// </summary>
    private const long HeaderSize = 24;

    /// <summary>
    /// A null stream means closed; the lookup methods test it first, and ReopenForRetry can replace
    /// it while a reader is open.
    /// </summary>
    private FileStream _stream;
    private ChunkHeader _header;
    private ChunkFileRecord[] _records = [];
    /// <summary>
    /// Keyed by PathHash; if two records share a hash, the later record overwrites the earlier one.
    /// </summary>
    private Dictionary<uint, ChunkIndexEntry> _indexByHash = new();
    /// <summary>
    /// Keys are lowercased and use '/' separators; records without a path can only be reached
    /// through the hash table.
    /// </summary>
    private Dictionary<string, ChunkIndexEntry> _indexByPath = new();
    /// <summary>
    /// Stays null until the first bounded call; _strictIndexFailure keeps the failure message so
    /// later calls rethrow it without rebuilding.
    /// </summary>
    private Dictionary<string, ChunkIndexEntry> _strictIndex;
    private string _strictIndexFailure;
    /// <summary>
    /// Non-null only for solid chunks; ReadEntry copies slices from it without taking the lock.
    /// </summary>
    private byte[] _solidBuffer;
    /// <summary>
    /// Guards the stream position, stream replacement and the strict index build.
    /// </summary>
    private readonly object _readLock = new();
    private bool _disposed;

    /// <summary>Whether a chunk is open.</summary>
    public bool IsOpen => _stream != null;

    internal IReadOnlyList<ChunkFileRecord> Records => _records;

    /// <summary>Total number of files in the chunk.</summary>
    public int FileCount => (int)_header.FileCount;

    /// <summary>Compression type used.</summary>
    public ChunkCompressionType Compression => _header.Compression;

    /// <summary>Whether the chunk uses solid mode.</summary>
    public bool IsSolid => _header.Flags.HasFlag(ChunkFlags.Solid);

    /// <summary>
    /// When set, an entry is rebuilt from digest-checked segments rather than read as one
    /// contiguous blob.
    /// </summary>
    public bool HasSharedSegments => (_header.Flags & ChunkFlags.SharedSegments) != 0;

    /// <summary>
    /// Open a chunk file.
    /// </summary>
    public bool Open(string filePath)
    {
        // Closing first keeps records, indexes or a buffer from a previous chunk from mixing with
        // the new one.
        Close();

        try
        {
            // FileShare.ReadWrite lets another writer keep the file open; ReopenForRetry later
            // detects whether the index changed.
            _stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // leaveOpen keeps _stream usable after the reader is disposed at the end of the try
            // block.
            using var reader = new BinaryReader(_stream, System.Text.Encoding.UTF8, leaveOpen: true);
            _header = ChunkHeader.Read(reader);
            _records = ChunkFormat.ReadIndex(reader, _header);

            // Build lookup tables
            _indexByHash.EnsureCapacity(_records.Length);
            _indexByPath.EnsureCapacity(_records.Length);

            foreach (var file in _records)
            {
                _indexByHash[file.Entry.PathHash] = file.Entry;
                // This normalization must match what Exists and ReadAllBytes apply to incoming
                // paths.
                if (file.Path != null)
                    _indexByPath[file.Path.ToLowerInvariant().Replace('\\', '/')] = file.Entry;
            }

            // Pre-load solid buffer if needed
            if (_header.Flags.HasFlag(ChunkFlags.Solid))
                LoadSolidBuffer();

            return true;
        }
        catch
        {
            // Any failure, such as a bad header, a bad index or a solid block that fails to
            // decode, resets to the closed state and returns false instead of throwing.
            Close();
            return false;
        }
    }

    private void LoadSolidBuffer()
    {
        if (_stream == null) return;

        // The buffer size is the highest end offset over all entries. For example, entries 0+100
        // and 100+50 give 150; no records give 0.
        long totalSize = 0;
        foreach (var file in _records)
            totalSize = Math.Max(totalSize, file.Entry.DataOffset + file.Entry.UncompressedSize);

        // Read solid block
        long blockCompressedSize = _header.IndexOffset - HeaderSize;
        // Checked before the cast to int, which would otherwise overflow.
        if (blockCompressedSize > Array.MaxLength)
            throw new InvalidDataException("Solid chunk data is too large.");
        _stream.Seek(HeaderSize, SeekOrigin.Begin);
        byte[] compressed = new byte[(int)blockCompressedSize];
        _stream.ReadExactly(compressed);

        // Decompress demands exactly totalSize decoded bytes, so a block of any other size makes
        // Open fail.
        _solidBuffer = Decompress(compressed, _header.Compression, (int)totalSize);
    }

    /// <summary>
    /// Close the currently open chunk.
    /// </summary>
    public void Close()
    {
        _stream?.Dispose();
        _records = [];
        _stream = null;
        _solidBuffer = null;
        _indexByHash.Clear();
        _indexByPath.Clear();
        _strictIndex = null;
        _strictIndexFailure = null;
        _header = default;
    }

    /// <summary>Whether a file with the given relative path exists in the open chunk.</summary>
    public bool Exists(string relativePath)
    {
        if (_stream == null) return false;

        // Check path index first
        string normalized = relativePath.ToLowerInvariant().Replace('\\', '/');
        // On a miss the hash fallback uses the caller's original string, so its match depends on
        // how ChunkHasher.HashPath treats case and separators.
        if (_indexByPath.ContainsKey(normalized)) return true;

        // Fall back to hash
        uint hash = ChunkHasher.HashPath(relativePath);
        return _indexByHash.ContainsKey(hash);
    }

    /// <summary>
    /// Open a read stream for a file by relative path.
    /// </summary>
    public Stream OpenRead(string relativePath)
    {
        byte[] buf = ReadAllBytes(relativePath);
        if (buf == null) return null;
        // The stream wraps a full in-memory copy, so later reads do not touch the chunk file.
        return new MemoryStream(buf, writable: false);
    }

    /// <summary>Read all bytes of a file by relative path. Returns null if not found.</summary>
    public byte[] ReadAllBytes(string relativePath)
    {
        // No lock is taken here; ReadEntry takes _readLock itself for non-solid reads.
        if (_stream == null) return null;

        string normalized = relativePath.ToLowerInvariant().Replace('\\', '/');
        if (!_indexByPath.TryGetValue(normalized, out var entry))
        {
            uint hash = ChunkHasher.HashPath(relativePath);
            if (!_indexByHash.TryGetValue(hash, out entry))
                return null;
        }

        return ReadEntry(entry);
    }

    public bool ExistsExact(string relativePath)
    {
        BoundedContentPath.ValidateRelative(relativePath, false);
        // Lookup ignores case through the strict index comparer but does not rewrite backslashes.
        lock (_readLock)
            return _stream != null && GetStrictIndex().ContainsKey(relativePath);
    }

    public Stream OpenReadBounded(string relativePath, long maxBytes)
    {
        byte[] data = ReadBytesBounded(relativePath, maxBytes);
        return data != null ? new MemoryStream(data, writable: false) : null;
    }

    internal byte[] ReadBytesBounded(string relativePath, long maxBytes)
    {
        // A limit of zero allows only empty entries.
        if (maxBytes < 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        BoundedContentPath.ValidateRelative(relativePath, false);

        lock (_readLock)
        {
            // Returns null when closed or missing. GetStrictIndex may throw if the chunk lacks
            // PreserveExact or has inconsistent records.
            if (_stream == null || !GetStrictIndex().TryGetValue(relativePath, out ChunkIndexEntry entry)) return null;

            // Checked before any allocation; with maxBytes 1000, an entry of 1200 decoded bytes
            // throws even if it packs to 300. Shared-segment entries skip the compressed-size test
            // because their stored bytes come from segments.
            if (entry.UncompressedSize > maxBytes || (!HasSharedSegments && entry.CompressedSize > maxBytes)) throw new InvalidDataException("Chunk entry exceeds its compressed or decoded byte limit.");

            // ReadEntry locks _readLock again, which works because Monitor locks are reentrant.
            return ReadEntry(entry);
        }
    }

    public IEnumerable<string> EnumerateFilesUnder(string relativeDirectory)
    {
        BoundedContentPath.ValidateRelative(relativeDirectory, allowEmpty: true);

        lock (_readLock)
        {
            if (_stream == null) return [];
            // A directory "textures" becomes the prefix "textures/", which excludes "textures2/a";
            // an empty directory matches every path.
            string prefix = relativeDirectory.Length == 0 ? string.Empty : relativeDirectory + '/';
            // ToArray builds the result inside the lock, so the caller's enumeration does not
            // touch the index after the lock is released.
            return GetStrictIndex().Keys.Where(path => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray();
        }
    }

    private Dictionary<string, ChunkIndexEntry> GetStrictIndex()
    {
        // After a failed build, every call throws the same message until Close clears it.
        if (_strictIndexFailure != null) throw new InvalidDataException(_strictIndexFailure);
        if (_strictIndex != null) return _strictIndex;
        try
        {
            if ((_header.Flags & ChunkFlags.PreserveExact) == 0)
                throw new InvalidDataException("Exact content reads require canonical path records.");
            var index = new Dictionary<string, ChunkIndexEntry>(_records.Length, StringComparer.OrdinalIgnoreCase);
            var hashes = new HashSet<uint>();
            foreach (ChunkFileRecord record in _records)
            {
                // Each record path must pass the same validation as caller paths, and the
                // validated value becomes the key.
                string path = BoundedContentPath.ValidateRelative(record.Path, false);
                // Tying the hash to the path means hash and path lookups cannot reach different
                // entries.
                if (record.Entry.PathHash != ChunkHasher.HashPath(path))
                    throw new InvalidDataException("Chunk path hash does not match its canonical path.");
                // Rejects paths that are equal when case is ignored, and distinct paths that share
                // a hash.
                if (!index.TryAdd(path, record.Entry) || !hashes.Add(record.Entry.PathHash))
                    throw new InvalidDataException("Duplicate or ambiguous chunk path record.");
            }
            _strictIndex = index;
            return index;
        }
        catch (InvalidDataException ex)
        {
            // Only InvalidDataException is cached; other exceptions propagate and allow a fresh
            // attempt on the next call.
            _strictIndexFailure = ex.Message;
            throw;
        }
    }

    internal byte[] ReadEntry(ChunkIndexEntry entry)
    {
        if (_stream == null) throw new InvalidOperationException("The chunk is closed.");

        // Solid mode: copy from pre-decompressed buffer
        if (_solidBuffer != null)
        {
            // The slice is taken at DataOffset for UncompressedSize bytes, the same bounds used to
            // size the buffer in LoadSolidBuffer.
            byte[] result = new byte[entry.UncompressedSize];
            Buffer.BlockCopy(_solidBuffer, (int)entry.DataOffset, result, 0, (int)entry.UncompressedSize);
            return result;
        }

        lock (_readLock)
        {
            if (HasSharedSegments)
            {
                // An I/O error other than end-of-stream gets one retry on a reopened stream; a
                // truncated file is not retried, and a second failure propagates.
                try { return ReadSharedEntry(entry); }
                catch (IOException ex) when (ex is not EndOfStreamException)
                { ReopenForRetry(); return ReadSharedEntry(entry); }
            }
            byte[] compressed = new byte[entry.CompressedSize];
            try
            {
                _stream.Seek(entry.DataOffset, SeekOrigin.Begin);
                _stream.ReadExactly(compressed);
            }
            catch (IOException ex) when (ex is not EndOfStreamException)
            {
                // The retry reads from the new _stream installed by ReopenForRetry.
                ReopenForRetry();
                _stream.Seek(entry.DataOffset, SeekOrigin.Begin);
                _stream.ReadExactly(compressed);
            }

            // Stored-as-is entries return their raw bytes; equal sizes without this flag still go
            // through Decompress.
            if ((_header.Flags & ChunkFlags.StoredIncompressible) != 0 && entry.CompressedSize == entry.UncompressedSize)
                return compressed;
            return Decompress(compressed, _header.Compression, (int)entry.UncompressedSize);
        }
    }

    private byte[] ReadSharedEntry(ChunkIndexEntry entry)
    {
        // The recipe is read through the current stream; segments are copied in order at a running
        // offset, so parts of 4096 and 100 bytes land at 0 and 4096.
        ChunkSegment[] recipe = ChunkSegmentRecipe.Read(_stream, _header, entry);
        var output = new byte[entry.UncompressedSize];
        int offset = 0;
        foreach (ChunkSegment segment in recipe)
        {
            byte[] part = ReadSharedSegment(_stream, segment);
            part.CopyTo(output, offset);
            offset += part.Length;
        }
        return output;
    }

    internal static byte[] ReadSharedSegment(Stream stream, ChunkSegment segment)
    {
        byte[] packed = new byte[segment.PackedSize];
        stream.Position = segment.Offset;
        stream.ReadExactly(packed);
        // Equal packed and unpacked sizes mean a raw segment; otherwise the segment is always
        // Zstd, whatever the header's compression is.
        byte[] bytes = segment.PackedSize == segment.Size ? packed : Decompress(packed, ChunkCompressionType.Zstd, segment.Size);
        // The SHA-256 digest is checked on the decoded bytes, so both a damaged raw segment and a
        // damaged Zstd segment are caught.
        if (!System.Security.Cryptography.SHA256.HashData(bytes).AsSpan().SequenceEqual(segment.Sha256))
            throw new InvalidDataException("Shared chunk segment digest mismatch.");
        return bytes;
    }

    private void ReopenForRetry()
    {
        // Reopens by the current file name and re-reads the header and index, which must equal the
        // loaded ones; if they do not, the new stream is disposed and the old one stays.
        var freshStream = new FileStream(_stream.Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            using var reader = new BinaryReader(freshStream, System.Text.Encoding.UTF8, leaveOpen: true);
            ChunkHeader freshHeader = ChunkHeader.Read(reader);
            ChunkFileRecord[] freshRecords = ChunkFormat.ReadIndex(reader, freshHeader);
            if (!_header.Equals(freshHeader) || !_records.SequenceEqual(freshRecords))
                throw new InvalidDataException("Chunk index changed while recovering a failed read; reload the content provider.");
        }
        catch
        {
            freshStream.Dispose();
            throw;
        }
        // The swap happens only after validation, and the old stream is disposed only once the new
        // one is installed.
        FileStream previous = _stream;
        _stream = freshStream;
        previous.Dispose();
    }

    /// <summary>Read a file as a UTF-8 string.</summary>
    public string ReadAllText(string relativePath)
    {
        byte[] buf = ReadAllBytes(relativePath);
        if (buf == null) return null;
        return System.Text.Encoding.UTF8.GetString(buf);
    }

    private static byte[] Decompress(byte[] data, ChunkCompressionType compression, int uncompressedSize)
    {
        if (compression == ChunkCompressionType.None)
        {
            // Stored data is returned as-is, without a copy, after its length is checked.
            if (data.Length != uncompressedSize) throw new InvalidDataException("Stored chunk size mismatch.");
            return data;
        }

        byte[] output = new byte[uncompressedSize];
        if (compression == ChunkCompressionType.Zstd)
        {
            using var decoder = new ZstdSharp.Decompressor();
            // Unwrap writes into a fixed-size buffer, and a short write is rejected below.
            int bytesWritten = decoder.Unwrap(data, output);
            if (bytesWritten != output.Length)
                throw new InvalidDataException("Zstd chunk size mismatch.");
            return output;
        }

        using var input = new MemoryStream(data, writable: false);
        using Stream decodedStream = compression switch
        {
            ChunkCompressionType.Deflate => new DeflateStream(input, CompressionMode.Decompress),
            ChunkCompressionType.Brotli => new BrotliStream(input, CompressionMode.Decompress),
            _ => throw new InvalidDataException("Unsupported chunk compression."),
        };
        // ReadExactly throws if the stream decodes too few bytes, and the ReadByte probe rejects
        // any extra data.
        decodedStream.ReadExactly(output);
        if (decodedStream.ReadByte() != -1)
            throw new InvalidDataException("Decoded chunk exceeds declared size.");
        return output;
    }

    /// <summary>Get all file paths matching a pattern.</summary>
    public IEnumerable<string> EnumerateFiles(string pattern)
    {
        // As an iterator, this method runs its checks only when enumeration starts, and a closed
        // chunk yields nothing.
        if (_stream == null) yield break;

        pattern = pattern.ToLowerInvariant().Replace('\\', '/');
        var parts = pattern.Split('*');

        foreach (var path in _indexByPath.Keys)
        {
            if (MatchesPattern(path, parts))
                yield return path;
        }
    }

    /// <summary>
    /// Without '*' the match is exact. "data/a.json" matches because "data/" is found at 0 and
    /// ".json" at 6, ending at length 11; empty parts are skipped, so a leading '*' drops the start
    /// anchor.
    /// </summary>
    private static bool MatchesPattern(string path, string[] patternParts)
    {
        // Simple glob: * acts as wildcard
        if (patternParts.Length == 1)
            return path.Equals(patternParts[0], StringComparison.OrdinalIgnoreCase);

        int searchFrom = 0;
        for (int i = 0; i < patternParts.Length; i++)
        {
            string part = patternParts[i];
            if (string.IsNullOrEmpty(part)) continue;

            int found = path.IndexOf(part, searchFrom, StringComparison.OrdinalIgnoreCase);
            if (found < 0) return false;
            if (i == 0 && found != 0) return false; // Must match from start
            if (i == patternParts.Length - 1 && found + part.Length != path.Length) return false; // Must match to end
            searchFrom = found + part.Length;
        }
        return true;
    }

    public void Dispose()
    {
        // Repeated Dispose calls close the chunk only once.
        if (!_disposed)
        {
            Close();
            _disposed = true;
        }
    }
}
