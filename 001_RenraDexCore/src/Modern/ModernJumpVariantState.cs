/*
 * Tracks one jump at a time and picks, then keeps, the animation variant played for it. Callers
 * report ground movement, start a jump with Begin or BeginFromMovement, then call Resolve or
 * ResolveForBody, which hash the jump's seed into the binding's variant pool and cache the pick
 * until the next jump or a different body.
 */
namespace RenraDex.Core.Modern;

public sealed class ModernJumpVariantState
{
    private uint _seed;
    private ModernAnimationSelection? _selection;
    private ModernAssetManifest? _body;
    private bool _lastGroundWasRunning;
    private long _lastGroundMotion = long.MinValue;

    public ulong EventSerial { get; private set; }
    public bool RunningAtTakeoff { get; private set; }

    public void ObserveGroundMovement(bool running, long nowMilliseconds)
    {
        _lastGroundWasRunning = running;
        _lastGroundMotion = nowMilliseconds;
    }

    public void BeginFromMovement(uint seed, bool moving, float speed, long nowMilliseconds)
    {
        // When not moving, a run counts only if it was seen at most 100 ms earlier and not later
        // than now: seen at 1000, a takeoff at 1080 is running, one at 1150 is not.
        var recentlyRunning = _lastGroundWasRunning && nowMilliseconds >= _lastGroundMotion
            && nowMilliseconds - _lastGroundMotion <= 100;
        Begin(seed, moving ? speed > 6.5f : recentlyRunning);
    }

    public ModernAnimationSelection ResolveForBody(ModernAnimationSelection fallback, ModernAssetManifest body)
    {
        // Bodies are compared by reference, so a new manifest instance drops the cached pick even
        // if its contents are equal.
        if (!ReferenceEquals(_body, body))
        {
            _body = body;
            _selection = null;
        }

        return Resolve(fallback);
    }

    public void Begin(uint seed, bool running)
    {
        EventSerial++;
        RunningAtTakeoff = running;
        _seed = seed;
        _selection = null;
    }

    public ModernAnimationSelection Resolve(ModernAnimationSelection fallback)
    {
        if (_selection is { } existing) return existing;
        var binding = fallback.Binding;
        var pool = RunningAtTakeoff && binding.RunningVariants.Count > 0
            ? binding.RunningVariants : binding.Variants;
        // An empty pool returns the fallback without caching it.
        if (pool.Count == 0) return fallback;

        var hash = Mix(_seed);
        ModernAnimationBinding selected;
        // Grouped pools use one hash to choose a group, in order of first appearance, and a second
        // mixed hash to choose a member within it.
        if (pool[0].VariantGroup is not null)
        {
            var groups = pool.GroupBy(c => c.VariantGroup!, StringComparer.Ordinal).ToArray();
            var group = groups[hash % (uint)groups.Length].ToArray();
            var second = Mix(hash ^ 0x9E3779B9u);
            selected = group[second % (uint)group.Length];
        }
        else selected = pool[(int)(hash % (uint)pool.Count)];
        _selection = new ModernAnimationSelection(selected, fallback.UsesAppearanceTuning);
        return _selection.Value;
    }

    private static uint Mix(uint value)
    {
        value ^= value >> 16; value *= 0x7FEB352Du;
        value ^= value >> 15; value *= 0x846CA68Bu;
        value ^= value >> 16;
        return value;
    }
}
