/*
 * Queues diagnostic lines from any thread and hands them in batches to one background worker,
 * which joins them and passes the text to an append callback; LogFile points that callback at a
 * log file on disk. Write only enqueues under a single lock. The worker wakes when a batch fills,
 * when a flush is requested, when lines have waited about one interval since the last batch, or on
 * shutdown. The queue, the accepted and completed counters and the flags share one monitor, which
 * carries wakeups in both directions. When the queue is full, new lines are dropped and a count is
 * reported with the next batch.
 */
namespace RenraDex.Core;

public sealed class BufferedLogWriter : IDisposable
{
    /// <summary>
    /// Longer lines are cut before queueing, so a 20000-character line becomes its first 16384
    /// characters plus the truncation marker.
    /// </summary>
    private const int MaxLineLength = 16 * 1024;

    private readonly object _gate = new();
    private readonly Queue<string> _pending = new();
    private readonly Action<string> _append;
    private readonly int _capacity;
    private readonly int _batchSize;
    private readonly int _flushIntervalMs;
    private readonly Task _worker;
    /// <summary>
    /// Set by Flush and cleared by the worker only once the queue is empty, so a pending flush
    /// keeps the worker writing batch after batch without waiting out the interval.
    /// </summary>
    private bool _flushRequested;
    private bool _stopping;
    /// <summary>
    /// Flush waits for _completed to reach the _accepted value it saw; dropped lines count in
    /// neither, so they never hold a flush back.
    /// </summary>
    private long _accepted;
    private long _completed;
    private long _dropped;
    /// <summary>
    /// Drops since the last batch was taken; the worker reads and zeroes it under the lock and
    /// appends a one-line notice to that batch.
    /// </summary>
    private long _unreportedDrops;
    private long _failedBatches;

    public long DroppedMessages => Interlocked.Read(ref _dropped);
    public long FailedBatches => Interlocked.Read(ref _failedBatches);

    public BufferedLogWriter(Action<string> append, int capacity = 2048, int batchSize = 64, int flushIntervalMs = 1000)
    {
        ArgumentNullException.ThrowIfNull(append);
        if (capacity < 1 || batchSize < 1 || flushIntervalMs < 1)
        {
            throw new ArgumentOutOfRangeException();
        }

        _append = append;
        _capacity = capacity;
        // With batch 64 and capacity 10 the batch becomes 10; otherwise the queue could never
        // reach the size that triggers the wakeup in Write.
        _batchSize = Math.Min(batchSize, capacity);
        _flushIntervalMs = flushIntervalMs;
        // LongRunning asks the default scheduler for a dedicated thread, since Run spends its
        // whole life blocking in Monitor.Wait.
        _worker = Task.Factory.StartNew(
            Run,
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    public void Write(string line)
    {
        if (line.Length > MaxLineLength)
        {
            line = string.Concat(line.AsSpan(0, MaxLineLength), " [log line truncated]");
        }

        lock (_gate)
        {
            // After Dispose, lines are discarded without being counted as drops.
            if (_stopping)
            {
                return;
            }

            if (_pending.Count >= _capacity)
            {
                Interlocked.Increment(ref _dropped);
                _unreportedDrops++;
                return;
            }

            _pending.Enqueue(line);
            _accepted++;

            // Do not force an I/O wakeup on every line during a packet burst.
            if (_pending.Count >= _batchSize)
            {
                Monitor.PulseAll(_gate);
            }
        }
    }

    /// <summary>
    /// Returns true once every line accepted before the call has reached the callback, whether or
    /// not the callback threw. With the default zero wait it only signals the worker and reports
    /// whether that was already true.
    /// </summary>
    public bool Flush(int waitMilliseconds = 0)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        lock (_gate)
        {
            var target = _accepted;
            _flushRequested = true;
            Monitor.PulseAll(_gate);
            while (_completed < target)
            {
                // The budget shrinks across wakeups: with a 500 ms wait woken after 320 ms, the
                // next wait is 180 ms.
                var remaining = waitMilliseconds - (int)stopwatch.ElapsedMilliseconds;
                if (remaining <= 0)
                {
                    return false;
                }

                Monitor.Wait(_gate, remaining);
            }

            return true;
        }
    }

    private void Run()
    {
        var age = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            string[] batch;
            long drops;
            lock (_gate)
            {
                // Example with the 1000 ms interval: one line pending 400 ms after the timer
                // restarted leads to a 600 ms wait, then that single line is written.
                while (!_stopping && !_flushRequested && _pending.Count < _batchSize)
                {
                    var remaining = _flushIntervalMs - (int)age.ElapsedMilliseconds;
                    if (_pending.Count > 0 && remaining <= 0)
                    {
                        break;
                    }

                    // An empty queue with an expired timer waits a full interval rather than
                    // passing a zero or negative timeout.
                    Monitor.Wait(_gate, remaining > 0 ? remaining : _flushIntervalMs);
                }

                // A flush or shutdown found nothing queued: the flag is cleared, shutdown ends the
                // loop only now that the queue is drained, and otherwise the timer restarts.
                if (_pending.Count == 0)
                {
                    _flushRequested = false;
                    if (_stopping)
                    {
                        break;
                    }

                    age.Restart();
                    continue;
                }

                // With a 150-line backlog and batch 64, two batches of 64 go out at once; the last
                // 22 wait for the timer unless a flush or shutdown is pending.
                var count = Math.Min(_batchSize, _pending.Count);
                batch = new string[count];
                for (var index = 0; index < count; index++)
                {
                    batch[index] = _pending.Dequeue();
                }

                drops = _unreportedDrops;
                _unreportedDrops = 0;
            }

            try
            {
                // Formatting and the callback run outside the lock, so writers never wait on file
                // I/O. Every line, including the drop notice, ends with a newline.
                var content = string.Concat(string.Join(Environment.NewLine, batch), Environment.NewLine);
                if (drops > 0)
                {
                    content += $"[Log] Storage backlog: dropped {drops} diagnostic messages.{Environment.NewLine}";
                }

                _append(content);
            }
            catch
            {
                // A diagnostic sink must never become a gameplay exception path.
                Interlocked.Increment(ref _failedBatches);
            }

            lock (_gate)
            {
                // A batch counts as completed even when the callback threw, so Flush waiters are
                // released.
                _completed += batch.Length;
                if (_pending.Count == 0)
                {
                    _flushRequested = false;
                }

                Monitor.PulseAll(_gate);
            }

            age.Restart();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _stopping = true;
            Monitor.PulseAll(_gate);
        }

        // Returns after at most one second, even if the worker is still draining.
        _worker.Wait(TimeSpan.FromSeconds(1));
    }
}

/// <summary>
/// Lightweight logging for debugging client behavior.
/// </summary>
public static class LogFile
{
    private static readonly BufferedLogWriter Writer =
        new(AppendBatch, capacity: 2048, batchSize: 64, flushIntervalMs: 1000);
    private static string? LogPath;
    public static bool Verbose;

    /// <summary>
    /// Runs only on the writer's single worker thread, so LogPath needs no lock. The first batch
    /// picks the location: each candidate in turn is created and overwritten with a header plus the
    /// batch, and the first success is kept.
    /// </summary>
    private static void AppendBatch(string content)
    {
        if (LogPath is null)
        {
            foreach (var candidate in new[]
            {
                Path.Combine(AppContext.BaseDirectory, "monoclient.log"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenraDex", "monoclient.log"),
                Path.GetFullPath("monoclient.log")
            })
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(candidate)!);
                    File.WriteAllText(candidate, $"=== MonoClient Log Started {DateTime.Now:yyyy-MM-dd HH:mm:ss} ==={Environment.NewLine}{content}");
                    LogPath = candidate;
                    return;
                }
                catch
                {
                    // Try the secondary path, and then a process-local path, before allowing
                    // the writer to count the batch as failed.
                }
            }

            // The writer counts this as a failed batch; LogPath stays null, so the next batch
            // tries every location again.
            throw new IOException("No writable client log location.");
        }

        File.AppendAllText(LogPath, content);
    }

    public static void Write(string message)
    {
        // The timestamp records call time, not when the batch reaches disk.
        Writer.Write($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
    }

    /// <summary>
    /// Request that every accepted line is written to storage.
    /// </summary>
    public static void Flush()
    {
        // Zero wait: this only wakes the worker, never blocks, and discards the result.
        Writer.Flush();
    }

    public static void Flush(int waitMilliseconds)
    {
        Writer.Flush(waitMilliseconds);
    }

    public static void WriteVerbose(string message)
    {
        if (Verbose)
        {
            Write(message);
        }
    }

    /// <summary>
    /// Interpolates diagnostic text only when verbose logging is active.
    /// Disabled packet diagnostics therefore avoid allocation and formatting.
    /// </summary>
    public static void WriteVerbose([System.Runtime.CompilerServices.InterpolatedStringHandlerArgument()] VerboseLogInterpolatedStringHandler handler)
    {
        if (Verbose)
        {
            Write(handler.ToStringAndClear());
        }
    }

    public static void Error(string message)
    {
        Write("ERROR: " + message);
    }

    public static void Network(string message)
    {
        Write("NET: " + message);
    }

    public static void Packet(string message)
    {
        Write("PKT: " + message);
    }
}

[System.Runtime.CompilerServices.InterpolatedStringHandler]
public ref struct VerboseLogInterpolatedStringHandler
{
    private System.Runtime.CompilerServices.DefaultInterpolatedStringHandler _inner;
    private readonly bool _enabled;

    /// <summary>
    /// The compiler calls this before any Append. A false shouldAppend makes it skip every Append
    /// call, so the hole expressions are not evaluated.
    /// </summary>
    public VerboseLogInterpolatedStringHandler(int literalLength, int formattedCount, out bool shouldAppend)
    {
        _enabled = LogFile.Verbose;
        shouldAppend = _enabled;
        _inner = _enabled
            ? new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(literalLength, formattedCount)
            : default;
    }

    public void AppendLiteral(string s) => _inner.AppendLiteral(s);
    public void AppendFormatted<T>(T value) => _inner.AppendFormatted(value);
    public void AppendFormatted<T>(T value, string? format) => _inner.AppendFormatted(value, format);
    public void AppendFormatted<T>(T value, int alignment) => _inner.AppendFormatted(value, alignment);
    public void AppendFormatted<T>(T value, int alignment, string? format) => _inner.AppendFormatted(value, alignment, format);
    public void AppendFormatted(string? value) => _inner.AppendFormatted(value);
    public void AppendFormatted(ReadOnlySpan<char> value) => _inner.AppendFormatted(value);

    /// <summary>
    /// When disabled, the default inner handler was never initialised, so an empty string is
    /// returned instead.
    /// </summary>
    internal string ToStringAndClear() => _enabled ? _inner.ToStringAndClear() : string.Empty;
}
