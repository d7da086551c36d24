using System.Threading;

namespace RenraDex.Game.Rendering.Effects;

/// <summary>Unique ids for "one spawn event".</summary>
internal static class EffectInstanceIds
{
    static int _lastId;

    /// <summary>
    /// Atomic across threads; first id is 1, and it wraps negative after int.MaxValue.
    /// </summary>
    internal static int Next() => Interlocked.Increment(ref _lastId);
}
