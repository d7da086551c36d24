/*
 * Reads content from loose files on disk or from a configured provider, and handles a packed chunk
 * format. ChunkSegmentRecipe writes and reads a shared-segment recipe: a magic-and-count header
 * followed by 48-byte entries, each checked against the chunk's index offset and the entry's
 * decoded size. ChunkHasher reduces a path to a 32-bit value after lowercasing it and normalising
 * its slashes. ContentFile tries disk before the provider and maps paths under the configured root
 * to forward-slash relative paths. Its bounded methods also validate each path through
 * BoundedContentPath and require a provider with exact bounded reads. Configure must run first,
 * since an empty root makes every provider lookup return null or nothing.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RenraDex.Core.Content;

public readonly record struct ChunkFileRecord(ChunkIndexEntry Entry, string Path);
public readonly record struct ChunkSegment(long Offset, int PackedSize, int Size, byte[] Sha256);
public static class ChunkSegmentRecipe
{
    /// <summary>
    /// The header holds the magic and the segment count at four bytes each; an entry is an 8-byte
    /// offset, 4-byte packed size, 4-byte size and 32-byte digest.
    /// </summary>
    public const uint Magic = 0x31475343; public const int HeaderSize = 8, EntrySize = 48;
    /// <summary>
    /// MaxSize is 8 + 16384 × 48 = 786,440 bytes, the largest recipe Read accepts.
    /// </summary>
    public const int MaxSegments = 16 * 1024; public const int MaxSize = HeaderSize + MaxSegments * EntrySize;
    public static ChunkSegment[] Read(Stream stream, ChunkHeader header, ChunkIndexEntry entry)
    {
        // The chunk must use shared segments, and the recipe must lie wholly between offset 24 and
        // the index: IndexOffset 1000 with CompressedSize 100 allows DataOffset up to 900.
        if ((header.Flags & ChunkFlags.SharedSegments)==0 || entry.CompressedSize<HeaderSize || entry.CompressedSize>MaxSize || entry.DataOffset<24 || entry.DataOffset>header.IndexOffset-entry.CompressedSize) throw new InvalidDataException("Shared recipe exceeds data bounds.");
        // After the MaxSize test the checked cast cannot overflow. The whole recipe is read into
        // memory, and ReadExactly throws if the stream ends early.
        var bytes=new byte[checked((int)entry.CompressedSize)]; stream.Position=entry.DataOffset; stream.ReadExactly(bytes);
        var magic=BinaryPrimitives.ReadUInt32LittleEndian(bytes); var count=BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4));
        // The count must fill the buffer exactly: count 2 needs 8 + 2 × 48 = 104 bytes, so both
        // trailing bytes and short buffers are rejected.
        if (magic!=Magic || count>MaxSegments || checked((long)(HeaderSize+count*EntrySize))!=bytes.Length) throw new InvalidDataException("Invalid shared recipe header.");
        var result=new ChunkSegment[checked((int)count)]; long total=0;
        // Entry fields are little-endian: offset at byte 0, packed size at 8, decoded size at 12,
        // digest from 16 to the end of the entry.
        for(int i=0;i<result.Length;i++){ var s=bytes.AsSpan(HeaderSize+i*EntrySize,EntrySize); long offset=BinaryPrimitives.ReadInt64LittleEndian(s); uint packed=BinaryPrimitives.ReadUInt32LittleEndian(s[8..]), size=BinaryPrimitives.ReadUInt32LittleEndian(s[12..]);
            // Each segment must be non-empty and no larger than the whole entry. Its packed size
            // must not exceed its decoded size, and its packed bytes must lie between offset 24
            // and the index. The running total is checked per entry, so a recipe fails as soon as
            // it overshoots.
            if(size==0||size>entry.UncompressedSize||packed==0||packed>size||offset<24||offset>header.IndexOffset-packed) throw new InvalidDataException("Invalid shared segment bounds."); total+=size; if(total>entry.UncompressedSize) throw new InvalidDataException("Shared segments exceed decoded limit."); result[i]=new ChunkSegment(offset,(int)packed,(int)size,s[16..].ToArray()); }
        // Sizes must sum exactly: with UncompressedSize 300, segments of 100 and 150 fail here,
        // while 100, 150 and 50 pass.
        if(total!=entry.UncompressedSize) throw new InvalidDataException("Shared recipe decoded size mismatch.");
        return result;
    }
    /// <summary>
    /// Writes the layout Read parses, little-endian through BinaryWriter. Only the segment count
    /// and digest length are checked here; Read checks offsets and sizes.
    /// </summary>
    public static byte[] Encode(IReadOnlyList<ChunkSegment> segments)
    {
        if(segments.Count>MaxSegments) throw new InvalidDataException("Too many shared segments.");
        using var output=new MemoryStream(); using var writer=new BinaryWriter(output);
        // The count is written as a 4-byte int, which Read takes back as a uint.
        writer.Write(Magic); writer.Write(segments.Count); foreach(var s in segments){ if(s.Sha256.Length!=32) throw new InvalidDataException("Invalid segment digest."); writer.Write(s.Offset); writer.Write(s.PackedSize); writer.Write(s.Size); writer.Write(s.Sha256); }
        return output.ToArray();
    }
}
public static class ChunkHasher
{
    /// <summary>
    /// Lowercasing and the backslash swap make 'A\B.dat' and 'a/b.dat' hash alike.
    /// </summary>
    public static uint HashPath(string path)
    {
        path = path.ToLowerInvariant().Replace('\\', '/');

        uint rotating = 0xF4FA8928;
        uint low = 0;
        uint high = 0;
        uint hashA = 0x37A8470E;
        uint hashB = 0x7758B42B;

        // ASCII encoding turns non-ASCII characters into '?'. The bytes are zero-padded to a
        // multiple of four, so a 5-byte path becomes 8 bytes ending in three zeros.
        byte[] bytes = Encoding.ASCII.GetBytes(path);
        int padding = (4 - (bytes.Length % 4)) % 4;
        byte[] paddedBytes = new byte[bytes.Length + padding];
        Array.Copy(bytes, paddedBytes, bytes.Length);

        List<uint> vals = new List<uint>();
        // BitConverter reads each word in the machine's byte order.
        for (int i = 0; i < paddedBytes.Length; i += 4)
            vals.Add(BitConverter.ToUInt32(paddedBytes, i));

        // Two fixed words always follow the path words, so an empty path still runs two mixing
        // rounds.
        vals.Add(0x9BE74448);
        vals.Add(0x66F42C48);

        // Each round folds one word into both accumulators, then replaces each with a folded
        // product of itself and a masked multiplier derived from the rotating value and the other
        // accumulator.
        for (int i = 0; i < vals.Count; i++)
        {
            int mixKey = 0x267B0B11;
            // Rotating left by one bit each round makes the same word mix differently at different
            // positions.
            rotating = (rotating << 1) | (rotating >> 31);
            int mixed = mixKey ^ (int)rotating;
            low = vals[i];
            hashA ^= low;
            hashB ^= low;
            high = (uint)mixed;
            high += hashB;
            high |= 0x02040801;
            high &= 0xBFEF7FDF;
            ulong firstProduct = (ulong)high * (ulong)hashA;
            low = (uint)firstProduct;
            high = (uint)(firstProduct >> 32);
            // A non-zero high half adds one, and a sum that overflows 32 bits adds one more.
            if (high != 0)
                low++;
            ulong firstSum = (ulong)low + (ulong)high;
            low = (uint)firstSum;
            if ((firstSum >> 32) != 0)
                low++;
            high = (uint)mixed;
            // This multiplier uses hashA from before this round's update below.
            high += hashA;
            high |= 0x00804021;
            high &= 0x7DFEFBFF;
            hashA = low;
            ulong secondProduct = (ulong)hashB * (ulong)high;
            low = (uint)secondProduct;
            high = (uint)(secondProduct >> 32);
            // The high half is doubled. A lost top bit adds one to low, and an overflowing final
            // sum adds two.
            ulong doubled = (ulong)high + (ulong)high;
            high = (uint)doubled;
            if ((doubled >> 32) != 0)
                low++;
            ulong secondSum = (ulong)low + (ulong)high;
            low = (uint)secondSum;
            if ((secondSum >> 32) != 0)
                low += 2;
            hashB = low;
        }

        return hashA ^ hashB;
    }
}
public static class ContentFile
{
    /// <summary>
    /// A null provider means lookups use disk only. The root is empty until Configure runs; after
    /// that it is a full path ending in exactly one separator.
    /// </summary>
    static IContentProvider _provider;
    static string _contentRoot = "";

    /// <summary>
    /// Configures the unified content system with an embedded asset provider.
    /// </summary>
    public static void Configure(IContentProvider provider, string contentRoot)
    {
        _provider = provider;
        // A single trailing separator makes prefix tests match whole directory names only, so root
        // C:\data\ does not claim C:\database\x.
        _contentRoot = Path.GetFullPath(contentRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Routes existence check first to legacy disk, then to configured provider.
    /// </summary>
    public static bool Exists(string path)
    {
        // A loose file on disk takes priority over provider content at the same path.
        if (File.Exists(path))
            return true;
        return ExistsInProvider(path);
    }

    /// <summary>
    /// Opens a stream to content first from legacy disk, then from configured provider.
    /// Caller is responsible for disposing the stream.
    /// </summary>
    public static Stream OpenRead(string path)
    {
        if (File.Exists(path))
            return File.OpenRead(path);

        return OpenFromProvider(path);
    }

    /// <summary>
    /// Reads all bytes from a content file. Checks disk first, then embedded assets.
    /// </summary>
    public static byte[] ReadAllBytes(string path)
    {
        if (File.Exists(path))
            return File.ReadAllBytes(path);

        return ReadBytesFromProvider(path);
    }

    /// <summary>
    /// Reads all text from a content file. Checks disk first, then embedded assets.
    /// </summary>
    public static string ReadAllText(string path)
    {
        if (File.Exists(path))
            return File.ReadAllText(path);

        return ReadTextFromProvider(path);
    }

    /// <summary>
    /// Reads all lines from a content file. Checks disk first, then embedded assets.
    /// </summary>
    public static string[] ReadAllLines(string path)
    {
        if (File.Exists(path))
            return File.ReadAllLines(path);

        var text = ReadTextFromProvider(path);
        if (text == null)
            return null;

        // Splitting on '\n' and trimming '\r' treats CRLF and LF text alike. A final newline
        // leaves a trailing empty element, which File.ReadAllLines would not return.
        return text.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
    }

    /// <summary>
    /// Return whether the exact path, or its canonical package path, exists without falling back to general-purpose content search.
    /// </summary>
    public static bool ExistsExact(string path)
    {
        // The provider is resolved before disk is checked, so a configured provider without
        // bounded support throws even when the loose file exists.
        var bounded = GetBoundedProvider();
        // Disk is checked with the path as given. The provider sees only a validated relative
        // path, and an ambiguous path throws instead of returning false.
        return File.Exists(path) || ToStrictRelativePath(path) is { } relative && bounded != null && bounded.ExistsExact(relative);
    }

    /// <summary>
    /// Open a loose file or package resource only when its reported length is <paramref name="maxBytes"/> or smaller.
    /// </summary>
    public static Stream OpenReadBounded(string path, long maxBytes)
    {
        if (maxBytes < 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        var bounded = GetBoundedProvider(); FileStream file = null;
        // Opening directly lets only a missing file or directory fall through to the provider;
        // other open failures propagate.
        try { file = File.OpenRead(path); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        // An oversized loose stream is disposed before the exception leaves, so the caller owns
        // only a stream that is returned.
        if (file != null) { try { if (file.Length > maxBytes) throw new InvalidDataException("Loose content exceeds its byte limit."); return file; } catch { file.Dispose(); throw; } }
        // The result is null when the path is rooted outside the root or no provider is
        // configured.
        if (ToStrictRelativePath(path) is not { } relative || bounded == null) return null;
        return bounded.OpenReadBounded(relative, maxBytes);
    }

    /// <summary>
    /// Enumerate files below a configured content directory using only paths owned by the active root or provider.
    /// </summary>
    public static IEnumerable<string> GetProviderFilesUnder(string directory)
    {
        var bounded = GetBoundedProvider();
        // allowRoot maps the root itself to the empty prefix, which asks for every provider file.
        if (ToStrictRelativePath(directory, true) is not { } prefix || bounded == null) return Array.Empty<string>();
        string slashPrefix = prefix.Length == 0 ? "" : prefix + "/"; var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each entry must be a canonical relative path under the requested prefix and must resolve
        // inside the root. Two entries that resolve to the same full path, ignoring case, throw as
        // ambiguous instead of being merged.
        foreach (var entry in bounded.EnumerateFilesUnder(prefix)) { BoundedContentPath.ValidateRelative(entry); if (!entry.StartsWith(slashPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Provider enumeration escaped the requested directory."); string full = Path.GetFullPath(Path.Combine(_contentRoot, entry.Replace('/', Path.DirectorySeparatorChar))); if (!full.StartsWith(_contentRoot, StringComparison.OrdinalIgnoreCase) || !results.Add(full)) throw new InvalidDataException("Provider returned an ambiguous content path."); }
        return results.ToArray();
    }
    /// <summary>
    /// Returns null without a provider and throws when the provider lacks IBoundedContentProvider.
    /// </summary>
    static IBoundedContentProvider GetBoundedProvider() => _provider == null ? null : _provider as IBoundedContentProvider ?? throw new NotSupportedException("The configured content provider does not support exact bounded reads.");
    /// <summary>
    /// Maps a path strictly. The root yields "" only with allowRoot, paths under the root lose that
    /// prefix and become slash-separated, other rooted paths yield null, and unrooted paths are
    /// validated as given. Invalid paths throw instead of returning null.
    /// </summary>
    static string ToStrictRelativePath(string path, bool allowRoot = false)
    {
        if (string.IsNullOrEmpty(_contentRoot)) return null;
        string full = Path.GetFullPath(path), root = _contentRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (allowRoot && full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Equals(root, StringComparison.OrdinalIgnoreCase)) return "";
        if (full.StartsWith(_contentRoot, StringComparison.OrdinalIgnoreCase)) return BoundedContentPath.ValidateRelative(full[_contentRoot.Length..].Replace('\\', '/'), allowRoot);
        return Path.IsPathRooted(path) ? null : BoundedContentPath.ValidateRelative(path, allowRoot);
    }

    /// <summary>
    /// Routes directory existence check first to legacy disk, then checks provider for matching files.
    /// </summary>
    public static bool DirectoryExists(string path)
    {
        if (System.IO.Directory.Exists(path))
            return true;
        return DirectoryExistsInProvider(path);
    }

    /// <summary>
    /// Routes file enumeration first to legacy disk, then enumerates from provider.
    /// Returns a merged array of unique file paths from both sources, rooted at the content root when from provider.
    /// </summary>
    public static string[] GetFiles(string path, string searchPattern = "*", System.IO.SearchOption searchOption = System.IO.SearchOption.TopDirectoryOnly)
    {
        // The case-insensitive set merges names that differ only in case. Disk entries keep the
        // form Directory.GetFiles returns; provider entries are rebuilt under the root.
        var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Disk files
        if (System.IO.Directory.Exists(path))
        {
            foreach (var diskFile in System.IO.Directory.GetFiles(path, searchPattern, searchOption))
                results.Add(diskFile);
        }

        // Provider files
        if (_provider != null)
        {
            var relativePath = ToRelativePath(path);
            if (relativePath != null)
            {
                // The directory's prefix for the pattern; the content root itself has none.
                var dir = relativePath.Length == 0 ? "" : relativePath.TrimEnd('/') + "/";
                var providerPattern = searchOption == System.IO.SearchOption.AllDirectories
                    ? dir + "**/" + searchPattern
                    : dir + searchPattern;

                foreach (var providerFile in _provider.EnumerateFiles(providerPattern))
                {
                    // Convert relative path back to absolute path rooted at the content root
                    var absolutePath = Path.Combine(_contentRoot.TrimEnd(Path.DirectorySeparatorChar), providerFile.Replace('/', Path.DirectorySeparatorChar));
                    results.Add(absolutePath);
                }
            }
        }

        return results.ToArray();
    }

    /// <summary>
    /// Routes directory enumeration first to legacy disk, then enumerates unique directories from provider.
    /// </summary>
    public static string[] GetDirectories(string path, string searchPattern = "*")
    {
        var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Disk directories
        if (System.IO.Directory.Exists(path))
        {
            foreach (var diskDir in System.IO.Directory.GetDirectories(path, searchPattern))
                results.Add(diskDir);
        }

        // Provider directories
        if (_provider != null)
        {
            var relativePath = ToRelativePath(path);
            if (relativePath != null)
            {
                var basePrefix = relativePath.Length == 0 ? "" : relativePath.TrimEnd('/') + "/";

                // Find provider files under this directory, extract unique immediate subdirectory names
                foreach (var file in _provider.EnumerateFiles(basePrefix + "*"))
                {
                    var remainder = file.Substring(basePrefix.Length);
                    var firstSlash = remainder.IndexOf('/');
                    if (firstSlash > 0)
                    {
                        var dirName = remainder.Substring(0, firstSlash);
                        if (searchPattern == "*" || MatchesSimplePattern(dirName, searchPattern))
                        {
                            var absolutePath = Path.Combine(_contentRoot.TrimEnd(Path.DirectorySeparatorChar), relativePath.Replace('/', Path.DirectorySeparatorChar), dirName);
                            results.Add(absolutePath);
                        }
                    }
                }
            }
        }

        return results.ToArray();
    }

    /// <summary>
    /// Each non-empty piece between '*' marks is found at its first case-insensitive occurrence
    /// after the previous piece. A leading piece must sit at the start and a trailing piece must
    /// end the name, so a*z matches abz but not abzq, and *ab* matches xaby.
    /// </summary>
    private static bool MatchesSimplePattern(string name, string pattern)
    {
        if (pattern == "*")
            return true;
        if (!pattern.Contains('*'))
            return name.Equals(pattern, StringComparison.OrdinalIgnoreCase);
        // Simple prefix/suffix wildcard matching
        var parts = pattern.Split('*');
        int lastIndex = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            if (string.IsNullOrEmpty(parts[i]))
                continue;
            var idx = name.IndexOf(parts[i], lastIndex, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return false;
            if (i == 0 && idx != 0) return false;
            if (i == parts.Length - 1 && (idx + parts[i].Length) != name.Length) return false;
            lastIndex = idx + parts[i].Length;
        }
        return true;
    }

    #region Provider Resolver Helpers

    private static bool DirectoryExistsInProvider(string path)
    {
        if (_provider == null)
            return false;

        var relativePath = ToRelativePath(path);
        if (relativePath == null)
            return false;

        // Check if any files exist under this path prefix
        var prefix = relativePath.Length == 0 ? "" : relativePath.TrimEnd('/') + "/";

        // The loop returns on the first entry, so the provider is not enumerated further.
        foreach (var file in _provider.EnumerateFiles(prefix + "*"))
            return true;
        return false;
    }

    private static bool ExistsInProvider(string path)
    {
        if (_provider == null)
            return false;

        var relativePath = ToRelativePath(path);
        if (relativePath == null)
            return false;

        return _provider.Exists(relativePath);
    }

    private static Stream OpenFromProvider(string path)
    {
        if (_provider == null)
            return null;

        var relativePath = ToRelativePath(path);
        if (relativePath == null)
            return null;

        return _provider.OpenRead(relativePath);
    }

    private static byte[] ReadBytesFromProvider(string path)
    {
        if (_provider == null)
            return null;

        var relativePath = ToRelativePath(path);
        if (relativePath == null)
            return null;

        return _provider.ReadAllBytes(relativePath);
    }

    private static string ReadTextFromProvider(string path)
    {
        if (_provider == null)
            return null;

        var relativePath = ToRelativePath(path);
        if (relativePath == null)
            return null;

        return _provider.ReadAllText(relativePath);
    }

    /// <summary>
    /// Lenient mapping used by the non-bounded methods. Unlike ToStrictRelativePath it validates
    /// nothing and returns null instead of throwing.
    /// </summary>
    private static string ToRelativePath(string path)
    {
        if (string.IsNullOrEmpty(_contentRoot))
            return null;

        // An unrooted path is first resolved against the current directory; it is passed through
        // as given only when that full path is not under the root.
        var full = Path.GetFullPath(path);
        // The root given without its trailing separator maps to the root itself.
        if ((full + Path.DirectorySeparatorChar).Equals(_contentRoot, StringComparison.OrdinalIgnoreCase))
            full = _contentRoot;
        
        // If path starts with content root, return relative portion
        if (full.StartsWith(_contentRoot, StringComparison.OrdinalIgnoreCase))
        {
            return full.Substring(_contentRoot.Length).Replace('\\', '/');
        }

        // Accept paths already relative to content root
        if (!Path.IsPathRooted(path))
        {
            return path.Replace('\\', '/');
        }

        return null;
    }

    #endregion
}
public static class BoundedContentPath
{
    /// <summary>
    /// Only forward-slash relative paths pass. Rejected are a leading slash, any backslash, control
    /// or DEL characters, any of :*?"&lt;&gt;|, more than 4096 characters, and empty, '.', '..' or
    /// dot- or space-terminated segments. 'maps//a.dat' and 'maps/a.' both throw.
    /// </summary>
    public static string ValidateRelative(string path, bool allowEmpty = false)
    {
        if (path == null || (path.Length == 0 && !allowEmpty)) throw new InvalidDataException("A canonical relative content path is required.");
        // An empty path gets here only when allowEmpty is set, and it means the root.
        if (path.Length==0) return path;
        if (path.Length>4096 || path[0]=='/' || path.Contains('\\') || path.Any(c=>c<' ' || c==127 || ":*?\"<>|".Contains(c))) throw new InvalidDataException("Invalid relative content path.");
        // The text before a segment's first dot is compared with reserved device names, so
        // 'nul.txt' and 'com1.dat' throw while 'console.txt' passes. COM and LPT also accept
        // superscript one, two and three as their digit.
        foreach (var segment in path.Split('/')) { if (segment.Length==0 || segment=="." || segment=="..") throw new InvalidDataException("Content paths cannot contain ambiguous segments."); if (segment.EndsWith('.') || segment.EndsWith(' ')) throw new InvalidDataException("Content paths cannot contain ambiguous segments."); var first=segment.Split('.')[0]; bool reserved=first.Equals("CON",StringComparison.OrdinalIgnoreCase)||first.Equals("PRN",StringComparison.OrdinalIgnoreCase)||first.Equals("AUX",StringComparison.OrdinalIgnoreCase)||first.Equals("NUL",StringComparison.OrdinalIgnoreCase)||(first.Length==4&&(first.StartsWith("COM",StringComparison.OrdinalIgnoreCase)||first.StartsWith("LPT",StringComparison.OrdinalIgnoreCase))&&first[3] is >= '0' and <= '9' or '\u00B2' or '\u00B3' or '\u00B9'); if(reserved) throw new InvalidDataException("Reserved device name in content path."); }
        return path;
    }
}
