namespace RenraDex.Game.Content;

/// <summary>
/// Static facade for game content loading.
/// Supports both standalone files and chunk files transparently.
/// </summary>
public static class GameContentManager
{
    /// <summary>
    /// The write lock guards swapping or disposing the provider; bounded background reads take the
    /// read lock so the provider cannot be disposed under them.
    /// </summary>
    private static readonly System.Threading.ReaderWriterLockSlim ProviderLifetime = new();
    private static HybridContentProvider _provider;
    private static string _contentRoot = "";
    private static bool _initialized;

    /// <summary>Whether the content system has been initialized.</summary>
    public static bool IsInitialized => _initialized;

    /// <summary>The content root directory.</summary>
    public static string ContentRoot => _contentRoot;

    /// <summary>The underlying content provider.</summary>
    public static RenraDex.Core.Content.IContentProvider Provider => _provider;

    /// <summary>
    /// Access the underlying hybrid provider for advanced operations.
    /// Returns null if not initialized.
    /// </summary>
    public static HybridContentProvider HybridProvider => _provider;

    /// <summary>
    /// Initialize the content system with the specified root directory.
    /// Optionally loads chunk files from the chunks/ subdirectory.
    /// </summary>
    public static int Initialize(string contentRoot, bool loadChunks = true)
    {
        ProviderLifetime.EnterWriteLock();
        try
        {
            // Re-initializing disposes the old provider first so its chunk file handles are
            // released before new ones open.
            if (_initialized)
                _provider?.Dispose();

            _contentRoot = Path.GetFullPath(contentRoot);
            _provider = new HybridContentProvider(_contentRoot);
            _initialized = true;

            string chunksDir = Path.Combine(_contentRoot, "chunks");
            return loadChunks ? _provider.LoadChunksFromDirectory(chunksDir) : 0;
        }
        finally
        {
            ProviderLifetime.ExitWriteLock();
        }
    }

    /// <summary>
    /// Load an additional chunk file at runtime.
    /// </summary>
    public static bool LoadChunk(string chunkPath, string prefix)
    {
        ProviderLifetime.EnterWriteLock();
        try
        {
            EnsureInitialized();
            return _provider.LoadChunk(chunkPath, prefix);
        }
        finally
        {
            ProviderLifetime.ExitWriteLock();
        }
    }

    /// <summary>Check if a file exists.</summary>
    public static bool FileExists(string relativePath)
    {
        // The plain read methods take no lifetime lock, so they may run during Initialize or
        // Shutdown; background threads should use the bounded reads.
        EnsureInitialized();
        return _provider.Exists(relativePath);
    }

    /// <summary>Open a file for reading.</summary>
    public static Stream OpenFile(string relativePath)
    {
        EnsureInitialized();
        return _provider.OpenRead(relativePath);
    }

    /// <summary>Read all bytes from a file.</summary>
    public static byte[] ReadFile(string relativePath)
    {
        EnsureInitialized();
        return _provider.ReadAllBytes(relativePath);
    }

    internal static T ReadWithProviderLifetime<T>(Func<T> read)
    {
        ProviderLifetime.EnterReadLock();
        // Callers get the initialized check and the read inside one read lock, so the provider
        // stays alive for the whole delegate.
        try { EnsureInitialized(); return read(); }
        finally { ProviderLifetime.ExitReadLock(); }
    }

    public static byte[] ReadFileBoundedForBackground(string relativePath, long maxBytes)
    {
        // Bounded background reads are capped at 4 MiB, tighter than the general 64 MiB background
        // limit.
        if (maxBytes <= 0 || maxBytes > 4L * 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        return ReadFileForBackground(relativePath, maxBytes);
    }

    public static byte[] ReadFileForBackground(string relativePath, long maxBytes = 32L * 1024 * 1024)
    {
        // The limit must be between 1 byte and 64 MiB; the default is 32 MiB.
        if (maxBytes <= 0 || maxBytes > 64L * 1024 * 1024)
            throw new ArgumentOutOfRangeException(nameof(maxBytes));
        ProviderLifetime.EnterReadLock();
        try
        {
            EnsureInitialized();
            using var stream = _provider.OpenReadBounded(relativePath, maxBytes);
            if (stream == null) return null;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            // The copy is checked again because the provider's stream is not guaranteed to respect
            // the limit it was given.
            if (memory.Length > maxBytes)
                throw new InvalidDataException("Background content exceeds its byte limit.");
            return memory.ToArray();
        }
        finally { ProviderLifetime.ExitReadLock(); }
    }

    /// <summary>Read a text file as a string.</summary>
    public static string ReadText(string relativePath)
    {
        EnsureInitialized();
        return _provider.ReadAllText(relativePath);
    }

    /// <summary>Enumerate files matching a pattern.</summary>
    public static IEnumerable<string> EnumerateFiles(string pattern)
    {
        EnsureInitialized();
        return _provider.EnumerateFiles(pattern);
    }

    /// <summary>Convert a relative path to absolute using the content root.</summary>
    public static string GetAbsolutePath(string relativePath)
    {
        return Path.Combine(_contentRoot, relativePath.Replace('\\', '/'));
    }

    /// <summary>Convert an absolute path to relative (strip content root).</summary>
    public static string GetRelativePath(string absolutePath)
    {
        absolutePath = Path.GetFullPath(absolutePath);
        // The prefix is checked as text without a separator boundary, so a sibling folder starting
        // with the root's name also matches; paths outside the root come back absolute.
        if (absolutePath.StartsWith(_contentRoot, StringComparison.OrdinalIgnoreCase))
        {
            return absolutePath[_contentRoot.Length..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');
        }
        return absolutePath;
    }

    /// <summary>Shut down the content system.</summary>
    public static void Shutdown()
    {
        ProviderLifetime.EnterWriteLock();
        try
        {
            _provider?.Dispose();
            _provider = null;
            // Resetting the root to empty makes GetAbsolutePath return the relative path unchanged
            // after shutdown.
            _contentRoot = "";
            _initialized = false;
        }
        finally
        {
            ProviderLifetime.ExitWriteLock();
        }
    }

    private static void EnsureInitialized()
    {
        if (!_initialized)
            throw new InvalidOperationException("GameContentManager has not been initialized. Call Initialize() first.");
    }
}
