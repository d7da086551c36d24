using System.Diagnostics;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

/// <summary>Scoped worker measurement. Target code that is not being measured pays one thread-static load.</summary>
internal static class IndependentPalacePreparationDiagnostics
{
    /// <summary>
    /// Thread-static, so each worker sees only its own session and nested measurements never cross
    /// threads.
    /// </summary>
    [ThreadStatic] private static Session? _current;

    /// <summary>Starts one worker-local collector. Disposing the session detaches it from the worker.</summary>
    internal static Session Begin() =>
        _current is null ? _current = new Session() : throw new InvalidOperationException("A preparation diagnostic session is already active on this worker.");

    /// <summary>Measures one named region without altering results or control flow.</summary>
    internal static Measurement? Measure(string name) =>
        _current is { } session ? new Measurement(session, name) : null;

    /// <summary>Adds work-volume information without changing target results.</summary>
    internal static void Count(string name, long value = 1)
    {
        if (_current is { } session)
            session.Counters[name] = session.Counters.GetValueOrDefault(name) + value;
    }

    /// <summary>
    /// Exclusive time is inclusive time minus time spent in directly nested measurements of the
    /// same session.
    /// </summary>
    internal sealed record Stage(string Name, int Calls, double InclusiveMilliseconds, double ExclusiveMilliseconds);
    internal sealed record Report(Stage[] Stages, Dictionary<string, long> Counters);

    /// <summary>One worker's live measurements. Disposal detaches it from the worker.</summary>
    internal sealed class Session : IDisposable
    {
        /// <summary>
        /// Ordinal keys keep stage names that differ only by case or culture as distinct entries.
        /// </summary>
        internal readonly Dictionary<string, (int Calls, long InclusiveTicks, long ExclusiveTicks)> Totals =
            new(StringComparer.Ordinal);
        internal readonly Dictionary<string, long> Counters = new(StringComparer.Ordinal);
        internal Measurement? Active;

        /// <summary>
        /// Stages are sorted by name so reports compare stably, and counters are copied so later
        /// counting cannot change a captured report.
        /// </summary>
        internal Report Capture() => new(
            Totals.OrderBy(p => p.Key).Select(p => new Stage(p.Key, p.Value.Calls,
                p.Value.InclusiveTicks * 1000d / Stopwatch.Frequency,
                p.Value.ExclusiveTicks * 1000d / Stopwatch.Frequency)).ToArray(),
            new(Counters));

        public void Dispose()
        {
            // Only the session that is current on this thread detaches it; disposing on another
            // worker or twice leaves that worker's session alone.
            if (ReferenceEquals(_current, this)) _current = null;
        }
    }

    /// <summary>A single measured region that credits elapsed time to its parent exactly once.</summary>
    internal sealed class Measurement : IDisposable
    {
        private readonly Session _session;
        private readonly string _name;
        private readonly Measurement? _parent;
        private readonly long _start = Stopwatch.GetTimestamp();
        private long _childTicks;
        private bool _disposed;

        /// <summary>Starts the measured region and makes it the session's active region.</summary>
        internal Measurement(Session session, string name)
        {
            _session = session;
            _name = name;
            _parent = session.Active;
            session.Active = this;
        }

        public void Dispose()
        {
            // A second dispose is ignored so time is credited to the totals and to the parent only
            // once.
            if (_disposed) return;
            _disposed = true;
            var elapsed = Stopwatch.GetTimestamp() - _start;
            var previous = _session.Totals.TryGetValue(_name, out var t) ? t : default;
            _session.Totals[_name] = (
                previous.Calls + 1,
                previous.InclusiveTicks + elapsed,
                previous.ExclusiveTicks + Math.Max(0, elapsed - _childTicks));
            if (_parent is not null) _parent._childTicks += elapsed;
            // Restores the parent as active, so regions must be disposed in reverse order of
            // creation to keep nesting correct.
            _session.Active = _parent;
        }
    }
}
