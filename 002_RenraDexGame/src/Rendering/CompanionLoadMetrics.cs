/*
 * Collects opt-in timing and counter statistics for one companion mesh load, grouped by named
 * phase. Begin creates a Session only when the PRIVONEX_COMPANION_LOAD_PROFILE environment
 * variable is exactly "1", stores it in an AsyncLocal and links it to the session that was current
 * before it. Measure and Add find that session through the AsyncLocal, so instrumented code needs
 * no reference to it; with no session they return a default Scope or do nothing. Each Session
 * method that reads or changes aggregates runs under one lock. Once Finish has run, new scopes and
 * counters are ignored and Snapshot reports a frozen duration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using RenraDex.Core.Content;

namespace RenraDex.Game.Rendering;

public class CompanionLoadMetrics
{
    public const int MaxPhases = 64;
    public const int MaxPhaseNameLength = 64;

    /// <summary>
    /// Times one call of a phase from construction until Dispose. A default Scope has no session,
    /// so its Dispose returns at once.
    /// </summary>
    public struct Scope : IDisposable
    {
        private Session? _session;
        private readonly int _index;
        private readonly long _started;
        private readonly long _bytes;
        private readonly long _items;

        internal Scope(Session session, int index, long bytes, long items)
        {
            _session = session;
            _index = index;
            _bytes = bytes;
            _items = items;
            _started = Stopwatch.GetTimestamp();
        }

        public void Dispose()
        {
            // The field is swapped for null, so a second Dispose on the same Scope variable finds
            // null and records nothing.
            var session = Interlocked.Exchange(ref _session, null);
            if (session is null) return;
            double elapsed = Stopwatch.GetElapsedTime(_started).TotalMilliseconds;
            session.CompleteScope(_index, elapsed, _bytes, _items);
        }
    }

    public sealed class Session : IDisposable
    {
        /// <summary>
        /// Running totals for one phase. TimedCalls counts only completed scopes, while Calls also
        /// counts AddCounters.
        /// </summary>
        private sealed class Aggregate
        {
            internal readonly string Name;
            internal long Calls;
            internal long TimedCalls;
            internal long Bytes;
            internal long Items;
            internal double TotalMilliseconds;
            internal double MaxMilliseconds;

            public Aggregate(string name) { Name = name; }
        }

        private readonly int _meshId;
        /// <summary>
        /// The session that was current when this one began. Dispose walks this chain to pick the
        /// session to restore.
        /// </summary>
        private readonly Session? _previous;
        private readonly object _gate = new();
        private readonly long _started = Stopwatch.GetTimestamp();
        private readonly Dictionary<string, int> _indices = new(MaxPhases, StringComparer.Ordinal);
        private readonly Aggregate[] _phases = new Aggregate[MaxPhases];
        private int _count;
        private long _dropped;
        private long _invalidLabels;
        private long _counterOverflows;
        private volatile bool _finished;
        private int _disposed;
        private string _outcome = "running";
        private long _ended;

        internal Session(int meshId, Session? previous)
        {
            _meshId = meshId;
            _previous = previous;
        }

        private static bool ValidPhase(string? phase)
        {
            // A label must be 1 to 64 characters drawn from ASCII letters, digits, '-', '_' and
            // '.'. Anything else counts as an invalid label.
            if (string.IsNullOrEmpty(phase) || phase.Length > MaxPhaseNameLength) return false;
            foreach (char c in phase)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.'))
                    return false;
            return true;
        }

        /// <summary>
        /// Stops at long.MaxValue instead of wrapping to a negative value.
        /// </summary>
        private static void Increment(ref long value) { if (value < long.MaxValue) value++; }

        private void Accumulate(ref long total, long value)
        {
            // Zero or negative values are ignored. Example: total = long.MaxValue - 5 and value =
            // 10 leaves total at long.MaxValue and adds one to _counterOverflows.
            if (value <= 0) return;
            if (long.MaxValue - total < value) { total = long.MaxValue; Increment(ref _counterOverflows); }
            else total += value;
        }

        private int FindPhase(string phase)
        {
            if (!ValidPhase(phase))
            {
                Increment(ref _invalidLabels);
                return -1;
            }
            if (_indices.TryGetValue(phase, out int existing)) return existing;
            // After 64 distinct phases, new labels are counted in _dropped and get -1, so nothing
            // is recorded for them. Labels already known still resolve.
            if (_count == MaxPhases)
            {
                Increment(ref _dropped);
                return -1;
            }
            int result = _count++;
            _indices.Add(phase, result);
            _phases[result] = new Aggregate(phase);
            return result;
        }

        internal Scope BeginScope(string phase, long bytes, long items)
        {
            lock (_gate)
            {
                // After Finish, callers get a default Scope, so late work is not timed.
                if (_finished) return default;
                int index = FindPhase(phase);
                return index < 0 ? default : new Scope(this, index, bytes, items);
            }
        }

        internal void AddCounters(string phase, long bytes, long items)
        {
            lock (_gate)
            {
                if (_finished) return;
                int index = FindPhase(phase);
                if (index < 0) return;
                var aggregate = _phases[index];
                Increment(ref aggregate.Calls);
                Accumulate(ref aggregate.Bytes, bytes);
                Accumulate(ref aggregate.Items, items);
            }
        }

        internal void CompleteScope(int index, double elapsed, long bytes, long items)
        {
            lock (_gate)
            {
                if (_finished) return;
                var aggregate = _phases[index];
                Increment(ref aggregate.Calls);
                Increment(ref aggregate.TimedCalls);
                Accumulate(ref aggregate.Bytes, bytes);
                Accumulate(ref aggregate.Items, items);
                aggregate.TotalMilliseconds += elapsed;
                aggregate.MaxMilliseconds = Math.Max(aggregate.MaxMilliseconds, elapsed);
            }
        }

        public void Finish(string outcome)
        {
            lock (_gate)
            {
                if (_finished) return;
                // Fixing the end time makes Snapshot report the same duration from now on.
                _ended = Stopwatch.GetTimestamp();
                // A null outcome or one longer than 16 characters becomes "", and any value not in
                // the list becomes "other". For example, "Ready" is stored as "ready", while
                // "timeout" is stored as "other" and counted as one invalid label.
                string requested = outcome is { Length: <= 16 } ? outcome.ToLowerInvariant() : "";
                _outcome = requested switch
                {
                    "cpuprepared" or "ready" or "error" or "completed" or "cancelled"
                        or "abandoned" or "success" or "failed" or "canceled" or "disposed" => requested,
                    _ => "other",
                };
                if (_outcome == "other") Increment(ref _invalidLabels);
                _finished = true;
            }
        }

        public CompanionLoadSnapshot Snapshot()
        {
            lock (_gate)
            {
                // Phases are copied under the lock, so the snapshot does not change as later
                // scopes complete.
                var phases = new CompanionLoadPhase[_count];
                for (int i = 0; i < _count; i++)
                {
                    var phase = _phases[i];
                    phases[i] = new CompanionLoadPhase(
                        phase.Name, phase.Calls, phase.TimedCalls, phase.Bytes, phase.Items,
                        phase.TotalMilliseconds, phase.MaxMilliseconds);
                }
                long currentTimestamp = _finished ? _ended : Stopwatch.GetTimestamp();
                var duration = Stopwatch.GetElapsedTime(_started, currentTimestamp);
                return new CompanionLoadSnapshot(
                    _meshId, _outcome, duration.TotalMilliseconds,
                    "wall-clock; not CPU usage",
                    "inclusive and possibly concurrent; do not sum phase durations",
                    MaxPhases, _dropped, _invalidLabels, _counterOverflows, phases);
            }
        }

        public void Dispose()
        {
            // Only the first Dispose calls Finish. Finish returns early if an earlier call already
            // set another outcome.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) Finish("disposed");
            // Only the session that is current in this async flow restores a predecessor. A
            // session disposed out of order leaves Current unchanged.
            if (!ReferenceEquals(Current.Value, this)) return;
            var candidate = _previous;
            // Skips predecessors that are already disposed or finished. Current falls back to the
            // nearest session still collecting, or to null.
            while (candidate != null &&
                   (Volatile.Read(ref candidate._disposed) != 0 || candidate._finished))
                candidate = candidate._previous;
            Current.Value = candidate;
        }
    }

    /// <summary>
    /// Holds the current session per async flow. A value set here is seen by code that continues
    /// from that flow.
    /// </summary>
    private static readonly AsyncLocal<Session?> Current = new();

    public static Session? Begin(int meshId)
    {
        // Returns null unless the variable is exactly "1", so callers must handle null and
        // profiling stays off by default.
        if (Environment.GetEnvironmentVariable("PRIVONEX_COMPANION_LOAD_PROFILE") != "1")
            return null;
        var session = new Session(meshId, Current.Value);
        Current.Value = session;
        return session;
    }

    public static Scope Measure(string phase, long bytes = 0, long items = 0)
    {
        var session = Current.Value;
        return session is null ? default : session.BeginScope(phase, bytes, items);
    }

    public static void Add(string phase, long bytes = 0, long items = 0)
    {
        Current.Value?.AddCounters(phase, bytes, items);
    }
}
