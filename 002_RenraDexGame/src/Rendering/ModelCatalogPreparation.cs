/*
 * Loads the model configuration catalog on a background task and hands the result to one consumer.
 * Begin captures a ModelCatalogSource, whose reads go to the content provider first and fall back
 * to the config directory only when the provider yields no files. ModelCatalogPreparation runs
 * that work behind a process-wide gate, so only one preparation runs at a time. The resulting
 * PreparedModelCatalog is checked again when taken and when claimed, so a provider swap or
 * content-root change since capture surfaces as OperationCanceledException. TakeResult may only be
 * called after the task completes, and Claim succeeds once per catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RenraDex.Core.Models.C3;
using RenraDex.Game.Content;

namespace RenraDex.Game.Rendering;

internal sealed class ModelCatalogPreparation : IDisposable
{
    /// <summary>
    /// A single-slot static semaphore: preparations from every instance run one after another, and
    /// a preparation cancelled while waiting never runs its work.
    /// </summary>
    private static readonly SemaphoreSlim Readers = new(1, 1);
    private static long _nextGeneration;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly Task<PreparedModelCatalog> _task;
    private bool _disposed;
    private bool _taken;

    /// <summary>
    /// Each instance takes the next number from the shared counter, so later preparations always
    /// carry larger numbers; it is passed into the prepared catalog to tie the result to the
    /// preparation that produced it.
    /// </summary>
    internal long Generation { get; } = Interlocked.Increment(ref _nextGeneration);
    internal bool IsCompleted => _task.IsCompleted;

    internal static ModelCatalogPreparation Begin(
        string configPath,
        string modelPath,
        string texturePath,
        string contentRoot)
    {
        var source = ModelCatalogSource.Capture(configPath, contentRoot);
        return new ModelCatalogPreparation(
            (token, generation) => PreparedModelCatalog.Prepare(
                configPath,
                modelPath,
                texturePath,
                source.ReadProvider,
                source.ReadDirectory,
                source.Validate,
                token,
                generation));
    }

    internal ModelCatalogPreparation(
        Func<CancellationToken, long, PreparedModelCatalog> prepare)
    {
        var cancellation = _cancellation.Token;
        // The token goes to both Task.Run and WaitAsync, so a Dispose before start or while queued
        // cancels without calling prepare; the check after acquiring covers a cancellation that
        // arrives between the wait and the call.
        _task = Task.Run(async () =>
        {
            await Readers.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                cancellation.ThrowIfCancellationRequested();
                return prepare(cancellation, Generation);
            }
            finally
            {
                Readers.Release();
            }
        }, cancellation);
    }

    /// <summary>
    /// GetResult rethrows a preparation failure directly rather than wrapped in AggregateException,
    /// then the source is revalidated; _taken is set only after both succeed, so a call that failed
    /// validation can be repeated.
    /// </summary>
    internal PreparedModelCatalog TakeResult()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_taken)
            throw new InvalidOperationException("Model catalogs have already been transferred.");
        if (!_task.IsCompleted)
            throw new InvalidOperationException("Model catalog preparation is still pending.");
        var result = _task.GetAwaiter().GetResult();
        result.Validate();
        _taken = true;
        return result;
    }

    /// <summary>
    /// Cancels without waiting; the continuation reads the task's exception so it is not left
    /// unobserved, and disposes the token source only after the task ends, because the running work
    /// still uses its token.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cancellation.Cancel();
        _task.ContinueWith(completed =>
        {
            _ = completed.Exception;
            _cancellation.Dispose();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}

/// <summary>
/// Snapshot of one loaded catalog together with the source check and token it was built with; the
/// path dictionaries are copies, so later changes to the config manager's maps do not reach them.
/// </summary>
internal sealed class PreparedModelCatalog
{
    private readonly Action _validateSource;
    private readonly CancellationToken _token;
    private int _claimed;

    internal string ConfigPath { get; }
    internal string ModelPath { get; }
    internal string TexturePath { get; }
    internal long Generation { get; }
    internal ModelConfigManager Config { get; }
    internal Dictionary<int, string> TexturePaths { get; }
    internal Dictionary<int, string> MeshPaths { get; }
    internal int ProviderFilesLoaded { get; }

    private PreparedModelCatalog(
        string configPath,
        string modelPath,
        string texturePath,
        ModelConfigManager config,
        int providerFilesLoaded,
        Action validate,
        CancellationToken token,
        long generation)
    {
        ConfigPath = configPath;
        ModelPath = modelPath;
        TexturePath = texturePath;
        Config = config;
        ProviderFilesLoaded = providerFilesLoaded;
        _validateSource = validate;
        _token = token;
        Generation = generation;
        TexturePaths = new(config.TextureConfig.TexturePaths);
        // Effect-object meshes are merged with TryAdd, so an ID present in both configs keeps the
        // object-config path.
        MeshPaths = new(config.ObjConfig.MeshPaths);
        foreach (var kvp in config.EffectObjConfig.MeshPaths)
            MeshPaths.TryAdd(kvp.Key, kvp.Value);
    }

    internal static PreparedModelCatalog Prepare(
        string configPath,
        string modelPath,
        string texturePath,
        Func<string, CancellationToken, byte[]> readProvider,
        Func<string, CancellationToken, byte[]> readDirectory,
        Action validate,
        CancellationToken token,
        long generation)
    {
        // Cancellation is checked before and after each read; a null read is passed on as a null
        // stream rather than an empty one.
        Stream Open(Func<string, CancellationToken, byte[]> read, string fileName)
        {
            token.ThrowIfCancellationRequested();
            var bytes = read(fileName, token);
            token.ThrowIfCancellationRequested();
            return bytes == null ? null : new MemoryStream(bytes, writable: false);
        }

        var config = new ModelConfigManager();
        var loadedFromProvider = config.LoadFromStreamProvider(name => Open(readProvider, name));
        // The directory is read only when the provider loaded zero files; ProviderFilesLoaded then
        // stays 0 even if the directory supplied files.
        if (loadedFromProvider == 0)
            config.LoadFromStreamProvider(name => Open(readDirectory, name));
        token.ThrowIfCancellationRequested();
        // Validation runs after loading, so a source change during the reads discards the whole
        // result.
        validate();
        return new PreparedModelCatalog(
            configPath, modelPath, texturePath, config, loadedFromProvider, validate, token, generation);
    }

    internal void Validate()
    {
        _token.ThrowIfCancellationRequested();
        _validateSource();
    }

    /// <summary>
    /// Validation runs first, so a stale catalog fails without being claimed; the atomic exchange
    /// lets exactly one caller move _claimed from 0 to 1, and any later caller on any thread gets
    /// InvalidOperationException.
    /// </summary>
    internal void Claim()
    {
        Validate();
        if (Interlocked.Exchange(ref _claimed, 1) != 0)
            throw new InvalidOperationException("Model catalogs already belong to a resource manager.");
    }
}

/// <summary>
/// Records where catalog files come from: the full config directory path, the normalized content
/// root and, when the content manager is initialized, the hybrid provider current at capture.
/// </summary>
internal sealed class ModelCatalogSource
{
    /// <summary>
    /// 32 MiB per file, applied to both provider and directory reads.
    /// </summary>
    private const int MaximumBytes = 32 * 1024 * 1024;
    private readonly string _configPath;
    private readonly string _contentRoot;
    private readonly HybridContentProvider _provider;

    private ModelCatalogSource(string configPath, string contentRoot, HybridContentProvider provider)
    {
        _configPath = configPath;
        _contentRoot = contentRoot;
        _provider = provider;
    }

    internal static ModelCatalogSource Capture(string configPath, string contentRoot)
    {
        configPath = Path.GetFullPath(configPath);
        contentRoot = Normalize(contentRoot);
        // Without an initialized content manager the source has no provider: ReadProvider returns
        // null for every name and Validate does nothing.
        if (!GameContentManager.IsInitialized)
            return new ModelCatalogSource(configPath, contentRoot, null);
        return WithProvider(() =>
        {
            // Roots are compared after normalization and case-insensitively, so "Content/" and
            // "content" count as the same root.
            if (!string.Equals(contentRoot, Normalize(GameContentManager.ContentRoot), StringComparison.OrdinalIgnoreCase))
                throw new OperationCanceledException("Model catalog content root changed.");
            return new ModelCatalogSource(configPath, contentRoot, GameContentManager.HybridProvider);
        });
    }

    internal void Validate()
    {
        if (_provider != null)
            WithProvider<bool>(() =>
            {
                ValidateProvider();
                return true;
            });
    }

    private void ValidateProvider()
    {
        // Reference comparison: a replaced provider counts as changed even if it serves the same
        // files.
        if (!ReferenceEquals(_provider, GameContentManager.HybridProvider) ||
            !string.Equals(_contentRoot, Normalize(GameContentManager.ContentRoot), StringComparison.OrdinalIgnoreCase))
        {
            throw new OperationCanceledException("Model catalog provider changed.");
        }
    }

    internal byte[] ReadProvider(string name, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_provider == null) return null;
        return WithProvider(() =>
        {
            ValidateProvider();
            // The name is tried under "config/" first, then on its own.
            using var stream = _provider.OpenReadBounded("config/" + name, MaximumBytes) ??
                               _provider.OpenReadBounded(name, MaximumBytes);
            return stream == null ? null : CopyBounded(stream, token);
        });
    }

    internal byte[] ReadDirectory(string name, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Directory reads also check the captured provider, so a provider swap aborts the
        // directory fallback too.
        Validate();
        try
        {
            using var stream = File.OpenRead(Path.Combine(_configPath, name));
            return CopyBounded(stream, token);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Seekable streams are rejected up front by length; others are checked before each chunk is
    /// written, so the buffer never exceeds MaximumBytes: a file of exactly 32 MiB passes, one byte
    /// more throws.
    /// </summary>
    private static byte[] CopyBounded(Stream stream, CancellationToken token)
    {
        if (stream.CanSeek && stream.Length > MaximumBytes)
            throw new InvalidDataException("Model catalog exceeds its byte limit.");
        using var buffer = new MemoryStream();
        var chunk = new byte[80 * 1024];
        int read;
        while ((read = stream.Read(chunk, 0, chunk.Length)) != 0)
        {
            token.ThrowIfCancellationRequested();
            if (buffer.Length + read > MaximumBytes)
                throw new InvalidDataException("Model catalog exceeds its byte limit.");
            buffer.Write(chunk, 0, read);
        }
        token.ThrowIfCancellationRequested();
        return buffer.ToArray();
    }

    /// <summary>
    /// An InvalidOperationException from the provider lifetime is turned into
    /// OperationCanceledException, so callers handle a vanished provider the same way as a
    /// cancelled preparation.
    /// </summary>
    private static T WithProvider<T>(Func<T> read)
    {
        try
        {
            return GameContentManager.ReadWithProviderLifetime(read);
        }
        catch (InvalidOperationException exception)
        {
            throw new OperationCanceledException("Model catalog provider became unavailable.", exception);
        }
    }

    /// <summary>
    /// Full path with trailing separators trimmed, so "a/b/" and "a/b" normalize alike.
    /// </summary>
    private static string Normalize(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
