/*
 * Accumulates durations into 0.25 ms buckets up to 1000 ms, with one overflow bucket, alongside
 * count, sum, maximum and tallies over 16.667, 33 and 50 ms. Read derives the mean and
 * bucket-based percentiles into a FrameDurationSummary, and Reset clears everything for the next
 * window.
 */
using System;

namespace RenraDex.Game.UI;

public sealed class FrameDurationHistogram
{
    private long _count, _over16, _over33, _over50;
    private double _sum, _max;
    /// <summary>
    /// Buckets 0 to 4000 hold ceil(ms * 4) for values up to 1000 ms; 4001 is overflow.
    /// </summary>
    private readonly long[] _buckets = new long[4002];

    public void Add(double ms)
    {
        // NaN, infinite and negative values are ignored and are not counted.
        if (!double.IsFinite(ms) || ms < 0) return;
        // 2.1 ms maps to ceil(8.4) = 9, which reports as an upper bound of 2.25 ms; exactly 1000
        // ms maps to bucket 4000.
        int bucket = ms > 1000 ? 4001 : (int)Math.Ceiling(ms * 4);
        _buckets[bucket]++; _count++; _sum += ms; _max = Math.Max(_max, ms);
        if (ms > 16.667) _over16++;
        if (ms > 33) _over33++;
        if (ms > 50) _over50++;
    }

    public FrameDurationSummary Read() => new(
        _count, _count == 0 ? 0 : _sum / _count, _max,
        Percentile(0.50), Percentile(0.95), Percentile(0.99), _over16, _over33, _over50);

    private double Percentile(double fraction)
    {
        if (_count == 0) return 0;
        // The target rank is ceil(count * fraction). For 10 samples, p95 needs a cumulative 10, so
        // it lands in the bucket holding the largest sample.
        long target = (long)Math.Ceiling(_count * fraction), cumulative = 0;
        for (int bucket = 0; bucket < _buckets.Length; ++bucket)
        {
            cumulative += _buckets[bucket];
            if (cumulative >= target)
                return bucket == 4001 ? _max : bucket * 0.25;
        }
        return _max;
    }

    public void Reset()
    {
        Array.Clear(_buckets);
        _count = _over16 = _over33 = _over50 = 0;
        _sum = _max = 0;
    }
}
