/*
 * Enforces a per-slice limit on GPU upload work: a time window measured from construction, a byte
 * cap and an operation cap. Callers ask CanRun before each operation and call Charge after it, so
 * the totals keep growing until a new budget is created.
 */
using System;
using System.Diagnostics;

namespace RenraDex.Game.Rendering;

public sealed class GpuUploadBudget
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    public GpuUploadBudget(double milliseconds = 2, long maxBytes = 4L << 20, int maxOperations = 128)
    {
        if (!double.IsFinite(milliseconds) || milliseconds <= 0 || maxBytes <= 0 || maxOperations <= 0)
            throw new ArgumentOutOfRangeException(nameof(milliseconds));
        Milliseconds = milliseconds; MaxBytes = maxBytes; MaxOperations = maxOperations;
    }

    public double Milliseconds { get; }
    public long MaxBytes { get; }
    public int MaxOperations { get; }
    public long Bytes { get; private set; }
    public int Operations { get; private set; }
    public double ElapsedMilliseconds => _clock.Elapsed.TotalMilliseconds;

    /// <summary>
    /// The first operation always passes the time and byte checks. For example, a 6 MiB operation
    /// against the default 4 MiB cap still runs alone rather than stalling forever.
    /// </summary>
    internal bool CanRun(long bytes) =>
        Operations < MaxOperations && (bytes == 0 || Bytes < MaxBytes) &&
        (Operations == 0 || (ElapsedMilliseconds < Milliseconds && bytes <= MaxBytes - Bytes));
    internal void Charge(long bytes) { Bytes += bytes; Operations++; }
}

public sealed record GpuUploadOperation(string Name, long Bytes, Action Execute)
{
    internal Func<long>? ActualBytes { get; init; }
}
