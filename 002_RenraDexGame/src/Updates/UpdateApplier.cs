/*
 * Downloads, verifies and installs game updates. StageUpdateAsync turns an UpdateResult and its
 * remote manifest into payload files under _update_staging. It fetches them in parallel through
 * DownloadWithRetryAsync and DownloadOnceAsync and reuses any staged payload that still verifies.
 * It then checks each manifest chunk and non-user-state file, and writes manifest.json,
 * deletions.json and finally complete.marker. ApplyStagedUpdate hands the staged set to
 * UpdateTransaction.Apply and removes the stage on success, and RestartGame relaunches the
 * executable. IsUpdateStaged and LastApplyFailed are the shared static flags, and DescribeFailure
 * turns any exception into a player-facing message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using RenraDex.Core;

namespace RenraDex.Game.Updates;

public static class UpdateApplier
{
    /// <summary>
    /// Base URL that CurrentUrl in StageUpdateAsync prefixes onto both blob and legacy payload
    /// paths; it is read once from UpdateService.FeedBase when the class initialises.
    /// </summary>
    private static readonly string CDN_BASE = UpdateService.FeedBase;
    /// <summary>
    /// Stage folder under the game base dir; every staged path is built as STAGING_DIR plus "/"
    /// plus a relative path and passed through UpdateTransaction.SafePath.
    /// </summary>
    private const string STAGING_DIR = "_update_staging";
    /// <summary>
    /// Upper bound for Parallel.ForEachAsync in PrepareManyAsync, so at most four payloads are
    /// prepared at once within one call.
    /// </summary>
    private const int MaxConcurrentDownloads = 4;
    /// <summary>
    /// Total tries per payload, the first included: DownloadWithRetryAsync retries only while
    /// attempt is below this, so a transient error on the fifth try propagates.
    /// </summary>
    private const int MaxDownloadAttempts = 5;
    /// <summary>
    /// Longest silence allowed between reads in DownloadOnceAsync; the timer is re-armed before
    /// each read, so a slow but steady transfer never trips it.
    /// </summary>
    internal static TimeSpan StallTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Backoff is 2 &lt;&lt; (attempt - 1) seconds, capped at 30. Retries follow attempts 1 to 4,
    /// which wait 2, 4, 8 and 16 seconds, so with five attempts the cap is never reached.
    /// </summary>
    internal static Func<int, TimeSpan> RetryDelay =
        attempt => TimeSpan.FromSeconds(Math.Min(30, 2 << (attempt - 1)));
    /// <summary>
    /// When set, PrepareAsync calls this instead of DownloadWithRetryAsync, with no retries; the
    /// bytes it returns still go through UpdateTransaction.VerifyBytes.
    /// </summary>
    internal static Func<string, CancellationToken, Task<byte[]>>? DownloadOverride;
    /// <summary>
    /// Shared client for all payload requests, with a five-minute HttpClient timeout. A timeout
    /// from it arrives as an OperationCanceledException while the caller's token is not cancelled,
    /// which IsTransient treats as retryable.
    /// </summary>
    private static readonly HttpClient _httpClient = UpdateHttpClient.Create(TimeSpan.FromMinutes(5));

    /// <summary>
    /// Set to false at the start of each StageUpdateAsync run and to true only after
    /// complete.marker has been written.
    /// </summary>
    public static bool IsUpdateStaged { get; private set; }

    /// <summary>
    /// Launches a new instance of the running executable and ends this process with exit code 0. If
    /// the process path is unknown it only logs and returns, leaving the current process running.
    /// </summary>
    public static void RestartGame()
    {
        string? exePath = Environment.ProcessPath;
        if (exePath == null)
        {
            LogFile.Error("[UpdateApplier] Cannot restart — Environment.ProcessPath is null");
            return;
        }
        LogFile.Write("[UpdateApplier] Restarting game...");
        // Flushed before launching so pending log lines are written before Environment.Exit ends
        // the process.
        LogFile.Flush();
        Process.Start(new ProcessStartInfo
        {
            FileName = exePath,
            UseShellExecute = true
        });
        Environment.Exit(0);
    }

    /// <summary>
    /// Set when <see cref="ApplyStagedUpdate(string)"/> fails.
    /// Game startup is blocked in that case.
    /// </summary>
    public static bool LastApplyFailed { get; private set; }

    /// <summary>
    /// Same as the two-argument overload with no progress reporting.
    /// </summary>
    public static bool ApplyStagedUpdate(string baseDir) => ApplyStagedUpdate(baseDir, null);

    /// <summary>
    /// Returns the result of UpdateTransaction.Apply. A false return without an exception leaves
    /// LastApplyFailed false. Only an exception sets it, keeps the staging and recovery data in
    /// place, and becomes a false return.
    /// </summary>
    public static bool ApplyStagedUpdate(string baseDir, IProgress<ApplyProgress>? progress)
    {
        // Cleared first so a failure from an earlier call does not outlive a later apply.
        LastApplyFailed = false;
        try
        {
            var timer = Stopwatch.StartNew();
            bool applied = UpdateTransaction.Apply(baseDir, progress);
            if (applied)
                LogFile.Write($"[UpdateApplier] Update installed in {timer.Elapsed.TotalSeconds:0.0}s");
            if (applied)
            {
                // The stage is removed only after a successful apply. A cleanup error is logged,
                // and the method still returns true with LastApplyFailed left false.
                try { DeleteVerifiedStage(baseDir); }
                catch (Exception e)
                {
                    LogFile.Error("[UpdateApplier] Applied; staging cleanup deferred: " + e.Message);
                }
            }
            return applied;
        }
        catch (Exception e)
        {
            LastApplyFailed = true;
            LogFile.Error("[UpdateApplier] Transaction failed; game startup blocked; staging/recovery retained: " + e);
            return false;
        }
    }

    /// <summary>
    /// Requires updateResult.RemoteManifest and holds _update_apply.lock with FileShare.None for
    /// the whole run, so any other opener of that lock file fails meanwhile. Throws if
    /// complete.marker already exists. An exception inside the main try removes complete.marker and
    /// is rethrown. Cancellation is checked between payloads, during verification and before the
    /// marker is written.
    /// </summary>
    public static async Task StageUpdateAsync(string baseDir, UpdateResult updateResult, IProgress<StagingProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var manifest = updateResult.RemoteManifest
            ?? throw new InvalidDataException("Missing remote manifest.");
        UpdateTransaction.ValidateManifest(baseDir, manifest);
        using var stagingLock = new FileStream(UpdateTransaction.SafePath(baseDir, "_update_apply.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string stagePath = UpdateTransaction.SafePath(baseDir, STAGING_DIR);
        // Never mutate the only complete snapshot while the launcher is applying it.
        if (File.Exists(UpdateTransaction.SafePath(baseDir, STAGING_DIR + "/complete.marker")))
            throw new IOException("A complete update is pending application; do not overwrite it.");
        // Recover runs before the stage is touched, and IsUpdateStaged drops to false because the
        // stage is about to change.
        UpdateTransaction.Recover(baseDir);
        IsUpdateStaged = false;
        // Counters shared by the parallel PrepareAsync calls: reused is bumped with Interlocked,
        // while downloaded and completed change only under progressLock.
        long downloaded = 0; int completed = 0, reused = 0;
        object progressLock = new();
        // Expected item count: updated files minus local user state, plus sections. Verification
        // can prepare extra files beyond this, which is why reports use Math.Max(total,
        // completed).
        int total = updateResult.FilesToUpdate.Count(path => !UpdateTransaction.IsLocalUserState(path)) + updateResult.SectionsToUpdate.Count;

        // With layout sha256-v1 a payload is fetched by content, as blobs/ plus the lowercased
        // hash. Otherwise it comes from its legacy path with the hash as a query, e.g. CDN_BASE +
        // "files/a.dat?h=" + hash.
        string CurrentUrl(string legacy, string hash) =>
            manifest.PayloadLayout == "sha256-v1"
                ? CDN_BASE + "blobs/" + hash.ToLowerInvariant()
                : CDN_BASE + legacy + "?h=" + hash;
        var payloads = new List<(string Url, string Relative, string Hash, long Size)>();
        foreach (var path in updateResult.FilesToUpdate.Where(path => !UpdateTransaction.IsLocalUserState(path)))
        {
            // Single throws if the manifest lists the path zero times or more than once; the match
            // is ordinal and case-sensitive.
            var file = manifest.Files.Single(f => f.Path == path);
            payloads.Add((CurrentUrl("files/" + path, file.Hash), "files/" + path, file.Hash, file.Size));
        }
        foreach (var (path, index) in updateResult.SectionsToUpdate)
        {
            var chunk = manifest.Chunks.Single(c => c.Path == path);
            var section = chunk.Sections.Single(s => s.Index == index);
            // Sections are named by a zero-padded four-digit index, e.g. chunk Data/pak with index
            // 7 gives Data/pak/section_0007. They are stored under sections/ in the stage and
            // fetched under chunks/ in the legacy layout.
            string relative = path + $"/section_{section.Index:D4}";
            payloads.Add((CurrentUrl("chunks/" + relative, section.Hash), "sections/" + relative, section.Hash, section.Size));
        }
        // Only reuse payloads named by the remote manifest; orphaned files from older builds are pruned.
        if (Directory.Exists(stagePath))
            PruneStageForResume(baseDir, new HashSet<string>(payloads.Select(p => p.Relative), StringComparer.OrdinalIgnoreCase));
        Directory.CreateDirectory(stagePath);

        // Makes one payload present and verified in the stage and counts it in progress. A target
        // file that passes IsVerified is reused, with its manifest size counted as downloaded.
        // Otherwise the file is deleted, fetched, checked with VerifyBytes and only then written.
        async Task PrepareAsync(string url, string relative, string hash, long size, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var target = UpdateTransaction.SafePath(baseDir, STAGING_DIR + "/" + relative);
            long additional;
            if (File.Exists(target) && IsVerified(target, hash, size))
            {
                // Resume: this payload survived a crashed or cancelled staging.
                additional = size;
                Interlocked.Increment(ref reused);
            }
            else
            {
                if (File.Exists(target)) File.Delete(target); // corrupt leftover from a previous attempt
                var bytes = DownloadOverride is not null
                    ? await DownloadOverride(url, token)
                    : await DownloadWithRetryAsync(url, size, token);
                token.ThrowIfCancellationRequested();
                // Bytes are verified in memory, so a payload with the wrong hash or size never
                // reaches the stage.
                UpdateTransaction.VerifyBytes(bytes, hash, size);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await File.WriteAllBytesAsync(target, bytes, token);
                additional = bytes.Length;
            }
            // Totals are raised to the running counts so the reported progress cannot exceed its
            // total when more is prepared than estimated.
            lock (progressLock)
            {
                downloaded += additional;
                ReportProgress(progress, ++completed, Math.Max(total, completed), downloaded, Math.Max(updateResult.TotalDownloadSize, downloaded), relative);
            }
        }

        async Task PrepareManyAsync(IEnumerable<(string Url, string Relative, string Hash, long Size)> downloads)
        {
            // Payloads are prepared in parallel, bounded by MaxConcurrentDownloads.
            await Parallel.ForEachAsync(downloads,
                new ParallelOptions { MaxDegreeOfParallelism = MaxConcurrentDownloads, CancellationToken = cancellationToken },
                async (payload, token) => await PrepareAsync(payload.Url, payload.Relative, payload.Hash, payload.Size, token));
        }
        // Duplicate relative paths, compared case-insensitively, are collapsed so two parallel
        // tasks never prepare the same target file.
        var payloadByRelative = payloads.DistinctBy(p => p.Relative, StringComparer.OrdinalIgnoreCase).ToList();
        try
        {
            ReportProgress(progress, 0, total, 0, updateResult.TotalDownloadSize, "");
            await PrepareManyAsync(payloadByRelative);
            // reused is read only after every parallel task has finished.
            if (reused > 0)
                LogFile.Write($"[UpdateApplier] Resumed staging: reused {reused} verified payload(s) from a previous attempt");

            var verifyWatch = Stopwatch.StartNew();
            long workDone = 0, lastSent = 0;
            // Verification work in bytes: what PrepareChunkWork reports for each chunk plus the
            // size of every non-user-state file.
            long workTotal = manifest.Chunks.Sum(c => UpdateTransaction.PrepareChunkWork(baseDir, c))
                + manifest.Files.Where(f => !UpdateTransaction.IsLocalUserState(f.Path)).Sum(f => f.Size);
            string currentItem = "";
            // Sends a verifying-phase report and records workDone as the last reported point;
            // WorkDone is clamped to workTotal.
            void ReportVerify(string? current)
            {
                lastSent = workDone;
                progress?.Report(new StagingProgress
                {
                    Phase = StagingPhase.Verifying,
                    FilesCompleted = completed, FilesTotal = Math.Max(total, completed),
                    BytesDownloaded = downloaded, BytesTotal = Math.Max(updateResult.TotalDownloadSize, downloaded),
                    WorkDone = Math.Min(workDone, workTotal), WorkTotal = workTotal,
                    CurrentFile = current
                });
            }
            void AddWork(long bytes)
            {
                // Checking here lets a cancel interrupt long chunk and file verification between
                // progress callbacks.
                cancellationToken.ThrowIfCancellationRequested();
                workDone += bytes;
                // Throttles reports to one per 16 MiB of new work, e.g. after a report at 10 MiB
                // the next is sent once workDone reaches 26 MiB.
                if (workDone - lastSent >= 16 * 1024 * 1024) ReportVerify(currentItem);
            }
            ReportVerify("");

            foreach (var chunk in manifest.Chunks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                currentItem = chunk.Path;
                ReportVerify(currentItem);
                try
                {
                    // PrepareChunk takes AddWork as its progress callback. An InvalidDataException
                    // from it triggers one repair pass, and a second failure propagates out of
                    // staging.
                    UpdateTransaction.PrepareChunk(baseDir, chunk, AddWork);
                }
                catch (InvalidDataException)
                {
                    // A section may have been ruined after it passed this run's attempt (interruption, bad sectors).
                    // Re-download only the suspect sections and re-verify the whole chunk once.
                    await PrepareManyAsync(chunk.Sections.Select(s => (
                        CurrentUrl("chunks/" + chunk.Path + $"/section_{s.Index:D4}", s.Hash),
                        "sections/" + chunk.Path + $"/section_{s.Index:D4}", s.Hash, (long)s.Size)));
                    UpdateTransaction.PrepareChunk(baseDir, chunk, AddWork);
                }
            }
            foreach (var file in manifest.Files.Where(f => !UpdateTransaction.IsLocalUserState(f.Path)))
            {
                currentItem = file.Path;
                string stagedPath = UpdateTransaction.SafePath(baseDir, STAGING_DIR + "/files/" + file.Path);
                // A staged copy that fails VerifyFile is not repaired here; its exception ends
                // staging.
                if (File.Exists(stagedPath))
                    UpdateTransaction.VerifyFile(stagedPath, file.Hash, file.Size, AddWork);
                else
                {
                    // Trust the install only when it fully verifies; the download below overrides a partially changed one.
                    try { UpdateTransaction.VerifyFile(UpdateTransaction.SafePath(baseDir, file.Path), file.Hash, file.Size, AddWork); }
                    catch (InvalidDataException) { await PrepareAsync(CurrentUrl("files/" + file.Path, file.Hash), "files/" + file.Path, file.Hash, file.Size, cancellationToken); }
                }
            }
            ReportVerify("");
            LogFile.Write($"[UpdateApplier] Verified {workTotal / (1024.0 * 1024.0):0} MB of game files in {verifyWatch.Elapsed.TotalSeconds:0.0}s");
            // Written only after all verification has passed. complete.marker comes last, after a
            // final cancellation check, so a present marker means both JSON files were fully
            // written.
            await File.WriteAllTextAsync(UpdateTransaction.SafePath(baseDir, STAGING_DIR + "/manifest.json"),
                JsonSerializer.Serialize(manifest), cancellationToken);
            await File.WriteAllTextAsync(UpdateTransaction.SafePath(baseDir, STAGING_DIR + "/deletions.json"),
                JsonSerializer.Serialize(updateResult.FilesToDelete.Where(path => !UpdateTransaction.IsLocalUserState(path))), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // The marker's content is the manifest version.
            await File.WriteAllTextAsync(UpdateTransaction.SafePath(baseDir, STAGING_DIR + "/complete.marker"), manifest.Version, cancellationToken);
            IsUpdateStaged = true;
        }
        catch (Exception e)
        {
            LogFile.Error("[UpdateApplier] Staging failed: " + e);
            // Removing the marker on failure keeps a half-finished stage from being seen as
            // complete; the payload files stay for a later resume.
            var complete = UpdateTransaction.SafePath(baseDir, STAGING_DIR + "/complete.marker");
            if (File.Exists(complete)) File.Delete(complete);
            throw;
        }
    }

    /// <summary>
    /// Turns a VerifyFile mismatch into false; other exceptions, such as I/O errors, still
    /// propagate.
    /// </summary>
    private static bool IsVerified(string path, string hash, long size)
    {
        try { UpdateTransaction.VerifyFile(path, hash, size); return true; }
        catch (InvalidDataException) { return false; }
    }

    /// <summary>Removes staging entries that are not part of this remote manifest (e.g. left from an older build).</summary>
    private static void PruneStageForResume(string root, HashSet<string> keep)
    {
        // Walks the stage depth-first with an explicit stack, deleting unlisted files on the way
        // and collecting every directory for the final pass.
        string stagePath = UpdateTransaction.SafePath(root, STAGING_DIR);
        var directories = new List<string>();
        var stack = new Stack<string>();
        stack.Push(stagePath);
        while (stack.Count > 0)
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(stack.Pop()))
            {
                var relative = Path.GetRelativePath(stagePath, entry).Replace('\\', '/');
                // Each entry goes through SafePath before it can be deleted. Its result is unused,
                // so only an exception from it matters, and that stops the prune.
                UpdateTransaction.SafePath(root, STAGING_DIR + "/" + relative);
                if (Directory.Exists(entry))
                {
                    stack.Push(entry);
                    directories.Add(entry);
                }
                else if (!keep.Contains(relative))
                    File.Delete(entry);
            }
        }
        // Longest paths first, so a child directory is removed before its parent is checked; a
        // parent emptied that way is then deleted too.
        foreach (var directory in directories.OrderByDescending(d => d.Length))
            if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
    }

    /// <summary>
    /// Why an update failed, in the player's language. Disk space and write access
    /// problems are looked for along the whole <c>InnerException</c> chain; anything
    /// else is classified by the base exception.
    /// </summary>
    public static string DescribeFailure(Exception error)
    {
        // Walks from the outer exception inward, so a disk-full or access error wrapped in another
        // exception still gets its specific message.
        for (var node = error; node != null; node = node.InnerException)
        {
            // The two HResult values tested here are the ones this method reports as lack of disk
            // space.
            if (node is IOException io && (io.HResult == unchecked((int)0x80070027) || io.HResult == unchecked((int)0x80070070)))
                return "There is not enough free disk space.";
            if (node is UnauthorizedAccessException)
                return "The game folder could not be written to.";
        }
        // The TimeoutException from DownloadWithRetryAsync wraps an OperationCanceledException,
        // and both give the timeout text. A null error skips the loop and gets the default
        // message.
        return error?.GetBaseException() switch
        {
            TimeoutException or OperationCanceledException =>
                "The connection to the download server timed out.",
            HttpRequestException or SocketException or IOException =>
                "The download server could not be reached.",
            InvalidDataException =>
                "Downloaded game files failed verification.",
            _ => "The download could not be completed.",
        };
    }

    /// <summary>
    /// Checks every stage entry with SafePath before anything is removed, then deletes the whole
    /// stage recursively. An exception from any check leaves the stage untouched.
    /// </summary>
    private static void DeleteVerifiedStage(string root)
    {
        string stage = UpdateTransaction.SafePath(root, STAGING_DIR);
        var stack = new Stack<string>();
        stack.Push(stage);
        while (stack.Count > 0)
            foreach (var entry in Directory.EnumerateFileSystemEntries(stack.Pop()))
            {
                UpdateTransaction.SafePath(root, Path.GetRelativePath(root, entry));
                if (Directory.Exists(entry)) stack.Push(entry);
            }
        Directory.Delete(stage, true);
    }

    /// <summary>
    /// Downloads a payload with bounded retries.
    /// Transient failures are network errors, timeouts and CDN 5xx / 408 / 429 responses;
    /// anything else (e.g. a 404) fails immediately. Every attempt re-downloads from scratch,
    /// so no partial data can survive into the verification that follows.
    /// A stalled transfer is abandoned after <see cref="StallTimeout"/>.
    /// </summary>
    internal static async Task<byte[]> DownloadWithRetryAsync(string url, long expectedSize, CancellationToken ct)
    {
        // The wait between attempts also honours ct. On the last attempt, an
        // OperationCanceledException not caused by ct is rethrown as TimeoutException. Every other
        // error on the last attempt propagates unchanged, and so does any non-transient error.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return await DownloadOnceAsync(url, expectedSize, ct);
            }
            catch (Exception ex) when (attempt < MaxDownloadAttempts && IsTransient(ex, ct))
            {
                LogFile.Write($"[UpdateApplier] Download failed (attempt {attempt}/{MaxDownloadAttempts}): {url} — {ex.GetType().Name}: {ex.Message}");
                await Task.Delay(RetryDelay(attempt), ct);
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"Download timed out after {MaxDownloadAttempts} attempts: {url}", ex);
            }
        }
    }

    /// <summary>
    /// A cancellation not caused by ct counts as a timeout, and HTTP status failures are retryable
    /// only for 408, 429 and 5xx. Any HttpRequestException without a status, and any IOException
    /// such as the early-end error, is retryable. InvalidDataException is not an IOException, so
    /// out-of-range or oversized payloads fail at once.
    /// </summary>
    private static bool IsTransient(Exception error, CancellationToken ct) => error switch
    {
        OperationCanceledException => !ct.IsCancellationRequested,
        TimeoutException => true,
        HttpRequestException { StatusCode: { } status } =>
            status == System.Net.HttpStatusCode.RequestTimeout ||
            status == System.Net.HttpStatusCode.TooManyRequests ||
            (int)status >= 500,
        HttpRequestException => true,
        IOException => true,
        _ => false
    };

    /// <summary>
    /// Streams the body into a buffer of exactly expectedSize bytes. Once the buffer is full, reads
    /// go into a one-byte probe: a zero read confirms the end, and any byte means the body is too
    /// long. E.g. expectedSize 10 with 11 bytes sent: ten fill the buffer, the probe reads one, and
    /// the size error is thrown.
    /// </summary>
    private static async Task<byte[]> DownloadOnceAsync(string url, long expectedSize, CancellationToken ct)
    {
        // A size above Array.MaxLength cannot be held in one byte array, so it is rejected before
        // any request is made.
        if (expectedSize < 0 || expectedSize > Array.MaxLength)
            throw new InvalidDataException("Payload size is out of range.");
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[expectedSize];
        var probe = new byte[1];
        int received = 0;
        // Linked to ct so a stall can be told apart from caller cancellation in the catch below.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            while (true)
            {
                // Re-armed before every read, making the timeout per read rather than per
                // download.
                stall.CancelAfter(StallTimeout);
                var target = received < buffer.Length ? buffer.AsMemory(received) : probe;
                int read = await stream.ReadAsync(target, stall.Token);
                if (read == 0) break;                 // connection ended
                if (received == buffer.Length)
                    throw new InvalidDataException("Downloaded payload is larger than the manifest size.");
                received += read;
            }
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"No data received for {StallTimeout.TotalSeconds:0}s ({received}/{expectedSize} bytes).", ex);
        }
        // A body that ends early, e.g. 6 of 10 bytes, fails as IOException, which IsTransient
        // retries.
        if (received != expectedSize)
            throw new IOException($"Download ended early ({received}/{expectedSize} bytes).");
        return buffer;
    }

    /// <summary>
    /// Sends a download-phase report; Phase is left at its default, unlike the reports from
    /// ReportVerify.
    /// </summary>
    private static void ReportProgress(IProgress<StagingProgress>? progress, int completed, int total, long bytesDownloaded, long bytesTotal, string currentFile)
    {
        progress?.Report(new StagingProgress
        {
            FilesCompleted = completed,
            FilesTotal = total,
            BytesDownloaded = bytesDownloaded,
            BytesTotal = bytesTotal,
            CurrentFile = currentFile
        });
    }
}

internal static class UpdateHttpClient
{
    /// <summary>
    /// The connect callback opens the TCP socket itself. On a failed connect the socket is disposed
    /// before rethrowing, and on success the returned NetworkStream owns it.
    /// </summary>
    public static HttpClient Create(TimeSpan timeout)
    {
        var handler = new SocketsHttpHandler
        {
            // Connect over IPv4 only.
            ConnectCallback = async (context, cancellationToken) =>
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    await socket.ConnectAsync(context.DnsEndPoint, cancellationToken);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            }
        };
        return new HttpClient(handler) { Timeout = timeout };
    }
}
