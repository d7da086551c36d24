/*
 * Serves one map scene package and loads its daylight environment probe. The content provider
 * looks for a loose file under the package root first and falls back to a shared chunk archive,
 * which it opens lazily and caches. It counts in-flight operations so that Dispose can defer
 * closing the chunk until the last operation leaves. The environment class reads hash-verified
 * bytes and parses them into nine diffuse coefficients and nine half-float mip levels. Its Upload
 * iterator must then be enumerated to the end before Bind works.
 */
using System.Buffers.Binary;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core.Content;
using RenraDex.Game.Content;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

/// <summary>
/// Opens only generated MapScenes/61002 content, from loose files or its mapscenes chunk.
/// </summary>
internal sealed class IndependentPalaceMeasuredContent : IBoundedContentProvider, IDisposable
{
    private const int MaximumAssetBytes = 128 * 1024 * 1024;
    private const int MaximumIndexBytes = 16 * 1024 * 1024;
    private const uint MaximumEntries = 65_536;
    private const string ChunkPrefix = "61002/";
    /// <summary>
    /// Absolute package root with any trailing separator removed; loose paths are combined under
    /// it.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Stays null unless the root is a 61002 folder directly inside MapScenes, in which case reads
    /// can fall back to the chunk.
    /// </summary>
    private readonly string? _chunkPath;
    private readonly object _lifetimeGate = new();
    private readonly object _chunkGate = new();
    private ChunkReader? _chunk;
    private bool _chunkChecked;
    private bool _disposed;
    /// <summary>
    /// Number of public calls currently between Enter and Leave, guarded by _lifetimeGate.
    /// </summary>
    private int _operations;

    internal static IndependentPalaceMeasuredContent Open(string packageRoot) => new(packageRoot);

    private IndependentPalaceMeasuredContent(string packageRoot)
    {
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(packageRoot));
        string? parent = Path.GetDirectoryName(_root);
        // Both folder names are compared case-insensitively. For example, /data/MapScenes/61002
        // yields /data/chunks/mapscenes.chunk.
        if (Path.GetFileName(_root).Equals("61002", StringComparison.OrdinalIgnoreCase) &&
            parent is not null && Path.GetFileName(parent).Equals("MapScenes", StringComparison.OrdinalIgnoreCase))
        {
            string? assetRoot = Path.GetDirectoryName(parent);
            if (assetRoot is not null)
                _chunkPath = Path.Combine(assetRoot, "chunks", "mapscenes.chunk");
        }
    }

    public Stream? OpenReadBounded(string relativePath, long maxBytes)
    {
        Validate(relativePath, maxBytes);
        Enter();
        try
        {
            // Loose files take precedence, so a loose copy replaces the chunk entry with the same
            // path.
            if (OpenLoose(relativePath, maxBytes) is { } loose) return loose;
            byte[]? fromChunk = GetChunk()?.ReadBytesBounded(ChunkPrefix + relativePath, maxBytes);
            // Chunk bytes are wrapped in a read-only stream, so callers see the same Stream
            // contract as for loose files.
            return fromChunk is null ? null : new MemoryStream(fromChunk, writable: false);
        }
        finally { Leave(); }
    }

    internal byte[]? ReadBytesBounded(string relativePath, int maxBytes, CancellationToken cancellation = default)
    {
        Validate(relativePath, maxBytes);
        Enter();
        try
        {
            // The loose attempt gets the same byte limit and token, and the factory opens the file
            // only when the helper invokes it.
            if (IndependentPalaceLooseRead.Read(() => OpenLoose(relativePath, maxBytes), maxBytes, cancellation) is { } loose)
                return loose;
            // Cancellation is checked again before the possibly slower chunk fallback.
            cancellation.ThrowIfCancellationRequested();
            return GetChunk()?.ReadBytesBounded(ChunkPrefix + relativePath, maxBytes);
        }
        finally { Leave(); }
    }

    public bool ExistsExact(string relativePath)
    {
        Validate(relativePath, MaximumAssetBytes);
        Enter();
        try
        {
            using FileStream? loose = OpenLoose(relativePath, MaximumAssetBytes);
            return loose is not null || GetChunk()?.ExistsExact(ChunkPrefix + relativePath) == true;
        }
        finally { Leave(); }
    }

    public IEnumerable<string> EnumerateFilesUnder(string relativeDirectory)
    {
        BoundedContentPath.ValidateRelative(relativeDirectory, allowEmpty: true);
        Enter();
        try
        {
            ChunkReader? chunk = GetChunk();
            // Only chunk entries are listed. Loose files never appear, and without a chunk the
            // result is empty.
            if (chunk is null) return Array.Empty<string>();
            // An empty directory maps to the package folder itself ("61002"). Otherwise the prefix
            // is added, e.g. "Meshes" becomes "61002/Meshes".
            string directory = relativeDirectory.Length == 0 ? ChunkPrefix.TrimEnd('/') : ChunkPrefix + relativeDirectory;
            // The prefix is stripped so results are package-relative. ToArray runs before Leave,
            // so the chunk cannot be disposed under a lazy enumeration.
            return chunk.EnumerateFilesUnder(directory).Select(path => path[ChunkPrefix.Length..]).ToArray();
        }
        finally { Leave(); }
    }

    public bool Exists(string path) => ExistsExact(path);
    public Stream? OpenRead(string path) => OpenReadBounded(path, MaximumAssetBytes);
    public byte[]? ReadAllBytes(string path) => ReadBytesBounded(path, MaximumAssetBytes);

    public string? ReadAllText(string path)
    {
        byte[]? data = ReadAllBytes(path);
        return data is null ? null : System.Text.Encoding.UTF8.GetString(data);
    }

    public IEnumerable<string> EnumerateFiles(string pattern)
        => throw new NotSupportedException("Measured packages use canonical directory enumeration.");

    private static void Validate(string path, long maxBytes)
    {
        BoundedContentPath.ValidateRelative(path);
        // Accepts 0 through 128 MiB. Zero is allowed and admits only empty files.
        if (maxBytes < 0 || maxBytes > MaximumAssetBytes)
            throw new ArgumentOutOfRangeException(nameof(maxBytes));
    }

    private FileStream? OpenLoose(string relativePath, long maxBytes)
    {
        FileStream opened;
        try
        {
            // Forward slashes become the platform separator. Only a missing file or missing
            // directory means absence; other I/O errors propagate.
            opened = new FileStream(Path.Combine(_root, relativePath.Replace('/', Path.DirectorySeparatorChar)), FileMode.Open,
                FileAccess.Read, FileShare.Read, 65_536, FileOptions.SequentialScan);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }

        try
        {
            // A file larger than the limit is closed and reported as corrupt rather than
            // truncated.
            if (opened.Length > maxBytes) throw new InvalidDataException("Measured loose content exceeds its byte limit: " + relativePath);
            return opened;
        }
        catch { opened.Dispose(); throw; }
    }

    private ChunkReader? GetChunk()
    {
        lock (_chunkGate)
        {
            // A cached absence is returned too. Failures below leave _chunkChecked false, so the
            // next call tries again.
            if (_chunkChecked) return _chunk;
            if (_chunkPath is null) { _chunkChecked = true; return null; }
            FileStream header;
            try
            {
                header = new FileStream(_chunkPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (FileNotFoundException) { _chunkChecked = true; return null; }
            catch (DirectoryNotFoundException) { _chunkChecked = true; return null; }
            using (header)
            using (var reader = new BinaryReader(header, System.Text.Encoding.UTF8, leaveOpen: true))
            {
                ChunkHeader value = ChunkHeader.Read(reader);
                // The header must be valid, unencrypted and stored as per-file chunks. Anything
                // else is rejected before the reader opens the file.
                if (!value.IsValid || value.Flags.HasFlag(ChunkFlags.CryptoPresent) ||
                    !value.Flags.HasFlag(ChunkFlags.PerFileChunksPresent))
                    throw new InvalidDataException("Measured MapScenes content requires a canonical per-file chunk.");
                // Limits the file count to 65,536 and requires the index offset to lie between
                // byte 24 and the end of the file. The index, from that offset to the end, may
                // take at most 16 MiB.
                if (value.FileCount > MaximumEntries || value.IndexOffset < 24 ||
                    value.IndexOffset > header.Length || header.Length - value.IndexOffset > MaximumIndexBytes)
                    throw new InvalidDataException("Measured MapScenes chunk index exceeds its bounds.");
                var chunk = new ChunkReader();
                try
                {
                    if (!chunk.Open(_chunkPath))
                        throw new InvalidDataException("Invalid measured MapScenes chunk.");
                    // The reader is cached only after this enumeration completes without throwing.
                    // On any failure it is disposed and nothing is cached.
                    _ = chunk.EnumerateFilesUnder("61002").ToArray();
                    _chunk = chunk;
                    _chunkChecked = true;
                    return chunk;
                }
                catch { chunk.Dispose(); throw; }
            }
        }
    }

    private void Enter()
    {
        lock (_lifetimeGate)
        {
            // New operations are refused once Dispose has run, while operations already inside may
            // finish.
            ObjectDisposedException.ThrowIf(_disposed, this);
            _operations++;
        }
    }

    private void Leave()
    {
        ChunkReader? chunk = null;
        lock (_lifetimeGate)
        {
            _operations--;
            // When Dispose ran during an operation, the last operation to leave takes ownership of
            // the chunk and closes it.
            if (_disposed && _operations == 0) { chunk = _chunk; _chunk = null; }
        }
        // The chunk is disposed outside the lock so other threads waiting on the gate are not held
        // up.
        chunk?.Dispose();
    }

    public void Dispose()
    {
        ChunkReader? chunk = null;
        lock (_lifetimeGate)
        {
            // Repeated Dispose calls are ignored.
            if (_disposed) return;
            _disposed = true;
            // With operations still active, closing is left to the final Leave.
            if (_operations == 0) { chunk = _chunk; _chunk = null; }
        }
        chunk?.Dispose();
    }
}

/// <summary>Prefiltered HDR daylight environment probe, uploaded in bounded steps.</summary>
internal sealed class IndependentPalaceMeasuredEnvironment : IDisposable
{
    /// <summary>
    /// FileBytes is the 128-byte header plus TextureBytes. The header holds 8 magic bytes, three
    /// Int32 dimensions and 9×3 floats: 8+12+108 = 128.
    /// </summary>
    internal const int Width = 256, Height = 128, Levels = 9, HeaderBytes = 128, FileBytes = 349_656;
    /// <summary>
    /// The sum over nine HalfVector4 levels (8 bytes per pixel) from 256×128 down to 1×1 is
    /// 262,144+65,536+…+16+8 = 349,528.
    /// </summary>
    internal const long TextureBytes = 349_528L;
    internal sealed record Prepared(Vector3[] DiffuseSh, byte[][] SpecularMips);
    private const int BytesPerStep = 256 * 1024;
    private Texture2D? _texture;
    private Vector3[]? _sh;
    private bool _ready;
    private bool _disposed;
    public bool IsReady => _ready;
    /// <summary>
    /// Reports the full texture size as soon as the texture exists, including while it is still
    /// uploading.
    /// </summary>
    public long Bytes => _texture is null ? 0 : TextureBytes;

    internal static Prepared Prepare(IBoundedContentProvider provider, IndependentPalaceMeasuredAssets.Reference reference,
        CancellationToken token)
    {
        // Verify first: manifest decoding, byte allocation and Half conversion are proportional to unproven content.
        token.ThrowIfCancellationRequested();
        // The file is fetched through the manifest verifier with its expected hash and size before
        // any parsing.
        byte[] bytes = IndependentPalaceImportedAssetManifest.Verified(provider, reference.Path, reference.Sha256, FileBytes);
        token.ThrowIfCancellationRequested();
        return Parse(bytes, token);
    }
    internal static Prepared Parse(byte[] bytes, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Requires the exact total length and the magic bytes. This makes later fixed-size reads
        // unable to run past the buffer.
        if (bytes.Length != FileBytes || !bytes.AsSpan(0, 8).SequenceEqual("FCENV001"u8))
            throw new InvalidDataException("Invalid daylight environment container.");
        using var stream = new MemoryStream(bytes, writable: false);
        using var reader = new BinaryReader(stream);
        stream.Position = 8;
        if (reader.ReadInt32() != Width || reader.ReadInt32() != Height || reader.ReadInt32() != Levels)
            throw new InvalidDataException("Unsupported daylight environment dimensions or mip count.");
        var sh = new Vector3[9];
        for (int i = 0; i < sh.Length; i++)
        {
            sh[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            // Each coefficient component must be finite and have an absolute value of at most 16.
            if (!IndependentPalaceMeasuredAssets.Finite(sh[i]) ||
                MathF.Abs(sh[i].X) > 16f || MathF.Abs(sh[i].Y) > 16f || MathF.Abs(sh[i].Z) > 16f)
                throw new InvalidDataException("Daylight diffuse coefficients exceed their finite bounds.");
        }
        byte[][] mips = new byte[Levels][];
        for (int level = 0; level < Levels; level++)
        {
            token.ThrowIfCancellationRequested();
            // Level sizes halve and clamp to 1. Level 8 is 1×1 because 128 >> 8 is 0.
            int width = Math.Max(1, Width >> level), height = Math.Max(1, Height >> level);
            int length = width * height * 8;
            mips[level] = reader.ReadBytes(length);
            for (int i = 0; i < length; i += 2)
            {
                // Channels are read as little-endian Halfs. (i/2)%4 == 3 selects the fourth Half
                // of each pixel, the alpha channel.
                float value = (float)BitConverter.UInt16BitsToHalf(BinaryPrimitives.ReadUInt16LittleEndian(mips[level].AsSpan(i, 2)));
                // Every channel stays finite and within linear bounds; alpha must be exactly one.
                if (!float.IsFinite(value) || value < 0f || value > 16f || (i / 2) % 4 == 3 && value != 1f)
                    throw new InvalidDataException("Daylight specular data exceeds its finite linear bounds.");
            }
        }
        // Valid streams end exactly after the last packed Half mip.
        if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected trailing daylight environment data.");
        // Parsing touches no graphics state, so it can run away from the device thread.
        return new Prepared(sh, mips);
    }
    /// <summary>
    /// Nothing happens until enumeration starts, and each yielded value marks one SetData step.
    /// Abandoning the enumerator early runs the finally block and discards the partial texture.
    /// </summary>
    internal System.Collections.Generic.IEnumerable<bool> Upload(GraphicsDevice device, Prepared prepared)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A second Upload is refused while a texture exists, even when it is only partially
        // filled.
        if (_texture is not null) throw new InvalidOperationException("Daylight environment is already uploading or ready.");
        _texture = new Texture2D(device, Width, Height, mipmap: true, SurfaceFormat.HalfVector4);
        bool completed = false;
        try
        {
            for (int level = 0; level < Levels; level++)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                int width = Math.Max(1, Width >> level), height = Math.Max(1, Height >> level), rowBytes = width * 8;
                // With a 256 KiB step, level 0 has 2,048-byte rows and 128 rows per step, which
                // equals its height. Every level therefore goes up in one full-level step, nine
                // steps in all.
                int rowsPerStep = Math.Max(1, BytesPerStep / rowBytes);
                for (int start = 0; start < height; start += rowsPerStep)
                {
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    int rows = Math.Min(rowsPerStep, height - start);
                    // A null rectangle uploads the whole level. A sub-rectangle is used only when
                    // a level needs several steps.
                    Rectangle? bounds = start == 0 && rows == height ? null : new Rectangle(0, start, width, rows);
                    _texture.SetData(level, bounds, prepared.SpecularMips[level], start * rowBytes, rows * rowBytes);
                    yield return true;
                }
            }
            // The coefficients are published and the probe marked ready only after every level is
            // uploaded.
            _sh = prepared.DiffuseSh;
            _ready = true;
            completed = true;
        }
        finally
        {
            // Covers exceptions, including disposal detected mid-upload, and early abandonment.
            // The probe returns to having no texture.
            if (!completed)
            {
                _texture?.Dispose();
                _texture = null;
                _sh = null;
                _ready = false;
            }
        }
    }
    /// <summary>Binds the ready environment to the scene effect.</summary>
    internal void Bind(Effect effect, float intensity = 1f)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_ready) throw new InvalidOperationException("Daylight environment is not ready.");
        // Intensity must be finite and between 0 and 4, inclusive.
        if (!float.IsFinite(intensity) || intensity < 0f || intensity > 4f) throw new ArgumentOutOfRangeException(nameof(intensity));
        // Each parameter is set only if the effect declares it. EnvironmentMaxLod 8 is the last
        // mip index (Levels − 1).
        effect.Parameters["EnvironmentSH"]?.SetValue(_sh);
        effect.Parameters["EnvironmentSpecular"]?.SetValue(_texture);
        effect.Parameters["EnvironmentMaxLod"]?.SetValue(8f);
        effect.Parameters["EnvironmentIntensity"]?.SetValue(intensity);
    }
    public void Dispose()
    {
        // Idempotent. Any Upload still running will throw ObjectDisposedException at its next
        // step.
        if (_disposed) return;
        _disposed = true;
        _ready = false;
        _texture?.Dispose();
        _texture = null;
        _sh = null;
    }
}
