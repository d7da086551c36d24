using RenraDex.Core;
using RenraDex.Core.Content;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RenraDex.Game.Content;

/// <summary>
/// Hybrid content provider with two tiers.
/// 1. Loose file provider (raw files in the content root directory)
/// 2. Chunk provider (*.chunk archive files)
///
/// Lookup order: loose files first, then each loaded chunk.
/// This allows mixed-mode operation — some files loose, some packed.
/// </summary>
public class HybridContentProvider : IBoundedContentProvider
{
    private readonly LooseFileProvider _looseFiles;
    private readonly Dictionary<string, ChunkReader> _chunks = new();
    private readonly Dictionary<string, string> _prefixToChunk = new(); // Maps chunk prefix -> chunk path for path resolution
    private bool _disposed;

    public LooseFileProvider LooseFiles => _looseFiles;
    public int ChunkCount => _chunks.Count;

    public HybridContentProvider(string contentRoot)
    {
        _looseFiles = new LooseFileProvider(contentRoot);
    }

    /// <summary>
    /// Load a chunk file by absolute path. The chunk will provide files
    /// for its prefix (e.g. "Terrain/" chunk provides all files starting with "Terrain/").
    /// </summary>
    public bool LoadChunk(string chunkPath, string prefix)
    {
        // A chunk is refused when either its prefix or its file name names a retired folder, so
        // renaming the file alone does not bring retired content back.
        if (ProductionContentPolicy.IsRetired(prefix) ||
            ProductionContentPolicy.IsRetired(Path.GetFileNameWithoutExtension(chunkPath))) return false;
        var chunk = new ChunkReader();
        // A reader that fails to open is disposed here because it never reaches _chunks, and only
        // _chunks readers are disposed in Dispose.
        if (!chunk.Open(chunkPath))
        {
            chunk.Dispose();
            return false;
        }

        // Normalize prefix (lowercase, forward slashes, no trailing slash)
        var normalizedPrefix = prefix.ToLowerInvariant().Replace('\\', '/').TrimEnd('/');
        // Loading a second chunk under the same normalized prefix replaces the first reader
        // without disposing it.
        _chunks[normalizedPrefix] = chunk;
        _prefixToChunk[normalizedPrefix] = chunkPath;
        return true;
    }

    /// <summary>
    /// Auto-discover and load chunks from a directory. Filename (without extension) becomes the prefix.
    /// e.g. "Terrain.chunk" -> prefix "Terrain/", "GameData.chunk" -> prefix "GameData/"
    ///
    /// Each chunk is opened in parallel on its own task.
    /// </summary>
    public int LoadChunksFromDirectory(string chunksDir)
    {
        if (!Directory.Exists(chunksDir)) return 0;

        // Retired chunk files are filtered before sizing and opening, so they never cost a file
        // open.
        var chunkFiles = Directory.GetFiles(chunksDir, "*.chunk")
            .Where(path => !ProductionContentPolicy.IsRetired(Path.GetFileNameWithoutExtension(path)))
            .ToArray();
        if (chunkFiles.Length == 0) return 0;

        // Open all chunks in parallel. Each Task does its own per-chunk timing and pushes
        // the result into a ConcurrentBag we read after the parallel-foreach completes.
        // Registration into _chunks happens in a separate single-threaded pass below.
        var openedChunks = new ConcurrentBag<(string Prefix, string ChunkPath, ChunkReader Reader, long OpenMs)>();

        // Sort largest-first so the parallel scheduler picks the slowest items up first
        // (classic LPT scheduling for parallel work). Useful when total file size >> available threads.
        var sortedPaths = chunkFiles
            .Select(p => (Path: p, Size: new FileInfo(p).Length))
            .OrderByDescending(x => x.Size)
            .Select(x => x.Path)
            .ToArray();

        // At least two workers even on a single-core machine, so one large chunk does not hold up
        // every other open.
        var opts = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount)
        };

        var sw = Stopwatch.StartNew();
        // Only openedChunks is touched inside the loop; the dictionaries are not thread-safe and
        // are filled after the loop ends.
        Parallel.ForEach(sortedPaths, opts, chunkPath =>
        {
            var perChunk = Stopwatch.StartNew();
            var chunk = new ChunkReader();
            if (chunk.Open(chunkPath))
            {
                perChunk.Stop();
                var prefix = Path.GetFileNameWithoutExtension(chunkPath);
                openedChunks.Add((prefix, chunkPath, chunk, perChunk.ElapsedMilliseconds));
            }
            else
            {
                perChunk.Stop();
                chunk.Dispose();
            }
        });
        sw.Stop();

        // Populate _chunks/_prefixToChunk ordered by open time, slowest first.
        int loadedCount = 0;
        // Registration order follows open time, and later lookups take the first matching prefix
        // in dictionary order, so order here can decide which chunk wins when prefixes overlap.
        foreach (var item in openedChunks.OrderByDescending(c => c.OpenMs))
        {
            // Same normalization as LoadChunk, so "Terrain.chunk" and a manual "Terrain/" prefix
            // land on the same key "terrain".
            var normalizedPrefix = item.Prefix.ToLowerInvariant().Replace('\\', '/').TrimEnd('/');
            _chunks[normalizedPrefix] = item.Reader;
            _prefixToChunk[normalizedPrefix] = item.ChunkPath;
            LogFile.Write($"[ChunkLoad] {item.Prefix,-16} {item.OpenMs,6}ms  ({new FileInfo(item.ChunkPath).Length / 1024.0 / 1024.0:F1} MB compressed)");
            loadedCount++;
        }

        LogFile.Write($"[ChunkLoad] All {loadedCount} chunks opened in {sw.ElapsedMilliseconds}ms wall-clock (max parallelism={opts.MaxDegreeOfParallelism})");
        return loadedCount;
    }
    
    /// <summary>
    /// Find which chunk handles a given path, if any.
    /// </summary>
    private ChunkReader? GetChunkForPath(string relativePath)
    {
        // Keys are stored lowercase, so the path is lowered too; the StartsWith below then relies
        // on both sides being lowercase.
        var normalizedPath = relativePath.ToLowerInvariant().Replace('\\', '/');

        foreach (var (prefix, chunk) in _chunks)
        {
            // Requiring the trailing "/" keeps prefix "terrain" from matching "terrainv2/x". The
            // first match in dictionary order is returned even if another prefix also fits.
            if (normalizedPath.StartsWith(prefix + "/") ||
                normalizedPath.Equals(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return chunk;
            }
        }
        return null;
    }

    /// <summary>
    /// Strip chunk prefix from a path (chunks store files relative to their prefix).
    /// For example: "Terrain/westdesert.tui/maps/file.dds" with prefix "Terrain" -> "westdesert.tui/maps/file.dds"
    /// </summary>
    private string GetPathWithinChunk(string relativePath, string prefix)
    {
        var normalizedPath = relativePath.Replace('\\', '/');
        // Compared ignoring case because the prefix passed in is the lowercase key while
        // relativePath keeps the caller's casing.
        if (normalizedPath.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
        {
            return normalizedPath[(prefix.Length + 1)..];
        }
        return normalizedPath;
    }

    public bool Exists(string relativePath)
    {
        if (ProductionContentPolicy.IsRetired(relativePath)) return false;
        // Loose files first
        if (_looseFiles.Exists(relativePath)) return true;

        // Then chunks
        var chunk = GetChunkForPath(relativePath);
        if (chunk != null)
        {
            // Looks the key up again by reader identity; this scans every chunk, so each lookup is
            // linear in the chunk count.
            var prefixKey = _chunks.First(kvp => kvp.Value == chunk).Key;
            var pathInChunk = GetPathWithinChunk(relativePath, prefixKey);
            return chunk.Exists(pathInChunk);
        }

        return false;
    }

    public Stream? OpenRead(string relativePath)
    {
        if (ProductionContentPolicy.IsRetired(relativePath)) return null;
        // Loose files first (allows overriding chunked content)
        var loose = _looseFiles.OpenRead(relativePath);
        // A loose file shadows any chunk entry with the same path.
        if (loose != null) return loose;

        // Then chunks
        var chunk = GetChunkForPath(relativePath);
        if (chunk != null)
        {
            var prefixKey = _chunks.First(kvp => kvp.Value == chunk).Key;
            var pathInChunk = GetPathWithinChunk(relativePath, prefixKey);
            return chunk.OpenRead(pathInChunk);
        }

        return null;
    }

    public byte[]? ReadAllBytes(string relativePath)
    {
        if (ProductionContentPolicy.IsRetired(relativePath)) return null;
        var loose = _looseFiles.ReadAllBytes(relativePath);
        if (loose != null) return loose;

        var chunk = GetChunkForPath(relativePath);
        if (chunk != null)
        {
            var prefixKey = _chunks.First(kvp => kvp.Value == chunk).Key;
            var pathInChunk = GetPathWithinChunk(relativePath, prefixKey);
            return chunk.ReadAllBytes(pathInChunk);
        }

        return null;
    }

    public string? ReadAllText(string relativePath)
    {
        if (ProductionContentPolicy.IsRetired(relativePath)) return null;
        var loose = _looseFiles.ReadAllText(relativePath);
        if (loose != null) return loose;

        var chunk = GetChunkForPath(relativePath);
        if (chunk != null)
        {
            var prefixKey = _chunks.First(kvp => kvp.Value == chunk).Key;
            var pathInChunk = GetPathWithinChunk(relativePath, prefixKey);
            return chunk.ReadAllText(pathInChunk);
        }

        return null;
    }

    public IEnumerable<string> EnumerateFiles(string pattern)
    {
        // The retired check runs on the pattern only; entries listed later are not checked one by
        // one.
        if (ProductionContentPolicy.IsRetired(pattern)) yield break;
        // Combine loose files and chunk files (avoid duplicates with loose-first priority)
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Loose first
        foreach (var file in _looseFiles.EnumerateFiles(pattern))
        {
            seen.Add(file);
            yield return file;
        }

        // Then chunks (only files NOT already seen as loose)
        var normalizedPattern = pattern.ToLowerInvariant().Replace('\\', '/');
        foreach (var (prefix, chunk) in _chunks)
        {
            // Check if this chunk might contain matching files
            if (normalizedPattern.StartsWith(prefix + "/") ||
                normalizedPattern.StartsWith(prefix + "*") ||
                normalizedPattern.StartsWith("*"))
            {
                var chunkPattern = normalizedPattern.StartsWith(prefix + "/")
                    ? normalizedPattern[(prefix.Length + 1)..]
                    : "*";

                foreach (var file in chunk.EnumerateFiles(chunkPattern))
                {
                    var fullPath = prefix + "/" + file;
                    // Chunk results are keyed as prefix + "/" + file, which matches loose entries
                    // only when both use forward slashes; the set ignores case.
                    if (!seen.Contains(fullPath))
                    {
                        seen.Add(fullPath);
                        yield return fullPath;
                    }
                }
            }
        }
    }

    public bool ExistsExact(string relativePath)
    {
        // Validation runs before the retired check so malformed or escaping paths throw here
        // rather than quietly returning false.
        BoundedContentPath.ValidateRelative(relativePath, allowEmpty: false);
        if (ProductionContentPolicy.IsRetired(relativePath)) return false;
        if (_looseFiles.Exists(relativePath)) return true;
        var (chunk, path) = GetStrictChunkForPath(relativePath);
        return chunk != null && chunk.ExistsExact(path);
    }

    public Stream OpenReadBounded(string relativePath, long maxBytes)
    {
        if (maxBytes < 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        BoundedContentPath.ValidateRelative(relativePath, allowEmpty: false);
        if (ProductionContentPolicy.IsRetired(relativePath)) return null;
        FileStream loose = null;
        // Path is joined under RootPath directly instead of through LooseFileProvider, so a
        // missing file or folder is caught and falls through to the chunks.
        try { loose = File.OpenRead(Path.Combine(_looseFiles.RootPath, relativePath.Replace('/', Path.DirectorySeparatorChar))); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
        if (loose != null)
        {
            // The stream is closed on any failure, including the size check, so the caller never
            // holds an oversized stream.
            try { if (loose.Length > maxBytes) throw new InvalidDataException("Loose content exceeds its byte limit."); return loose; }
            catch { loose.Dispose(); throw; }
        }
        var (chunk, path) = GetStrictChunkForPath(relativePath);
        // Null when no chunk prefix covers the path.
        return chunk?.OpenReadBounded(path, maxBytes);
    }

    public IEnumerable<string> EnumerateFilesUnder(string relativeDirectory)
    {
        BoundedContentPath.ValidateRelative(relativeDirectory, allowEmpty: true);
        if (ProductionContentPolicy.IsRetired(relativeDirectory)) return Array.Empty<string>();
        var prefix = relativeDirectory.Length == 0 ? "" : relativeDirectory + "/";
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (chunkPrefix, chunk) in _chunks)
        {
            // Prefixes are validated each call; a stored prefix that fails validation throws
            // instead of being skipped.
            var normalizedChunkPrefix = BoundedContentPath.ValidateRelative(chunkPrefix, allowEmpty: false);
            // isInside: the requested folder lies within this chunk, e.g. "terrain/maps" under
            // chunk "terrain" gives sub-path "maps".
            var isInside = relativeDirectory.StartsWith(normalizedChunkPrefix + "/", StringComparison.OrdinalIgnoreCase);
            // intersects: the chunk lies at or below the requested folder, so its whole content is
            // listed from the chunk root.
            var intersects = relativeDirectory.Length == 0 ||
                normalizedChunkPrefix.Equals(relativeDirectory, StringComparison.OrdinalIgnoreCase) ||
                normalizedChunkPrefix.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            if (!isInside && !intersects) continue;
            var subPath = isInside ? relativeDirectory[(normalizedChunkPrefix.Length + 1)..] : "";
            foreach (var file in chunk.EnumerateFilesUnder(subPath))
            {
                var fullPath = normalizedChunkPrefix + "/" + file;
                // A listed file outside the requested folder, or one reported twice across chunks,
                // makes the whole listing throw rather than return a partial or ambiguous set.
                if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !result.Add(fullPath))
                    throw new InvalidDataException("Ambiguous or escaped chunk namespace.");
            }
        }
        // Loose files are added after the chunks so a loose copy of a chunk entry merges with it
        // instead of counting as a duplicate; retired folders are skipped as in exact reads.
        foreach (var file in _looseFiles.EnumerateFiles(prefix + "**"))
            result.Add(file);
        return result.ToArray();
    }

    /// <summary>
    /// Unlike GetChunkForPath this checks every prefix and throws if two match, so the answer never
    /// hangs on dictionary order. A path equal to a prefix itself matches nothing.
    /// </summary>
    private (ChunkReader? Chunk, string Path) GetStrictChunkForPath(string relativePath)
    {
        ChunkReader? found = null;
        var subPath = "";
        foreach (var (prefix, chunk) in _chunks)
        {
            var normalizedPrefix = BoundedContentPath.ValidateRelative(prefix, allowEmpty: false);
            if (!relativePath.StartsWith(normalizedPrefix + "/", StringComparison.OrdinalIgnoreCase)) continue;
            if (found != null) throw new InvalidDataException("Overlapping chunk prefixes are ambiguous for exact reads.");
            found = chunk;
            subPath = relativePath[(normalizedPrefix.Length + 1)..];
        }
        return (found, subPath);
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            // Disposal is guarded by _disposed so a second call does nothing.
            foreach (var chunk in _chunks.Values)
            {
                chunk.Dispose();
            }
            _chunks.Clear();
            _prefixToChunk.Clear();
            _disposed = true;
        }
    }
}
