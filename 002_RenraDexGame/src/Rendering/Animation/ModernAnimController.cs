/*
 * Drives one entity's skeleton animator by named state, resolving each state to a clip on first
 * request and caching the result, including failures. When the model has a manifest, states map to
 * embedded clips by exact name. In embedded-only mode, the model's own clips are searched.
 * Otherwise AnimationResolver's file fallback chain is used, and clips from a foreign skeleton go
 * through BoneRemapper. Only SetState, and PlayDefault through it, change what the animator plays.
 */
using RenraDex.Core;
using RenraDex.Core.Modern;

namespace RenraDex.Game.Rendering.Animation;

/// <summary>
/// Per-entity animation controller. Tracks the current state and uses the resolver; lazily resolves
/// animations on first SetState (so instancing creation doesn't pay for unused states).
/// </summary>
public class ModernAnimController
{
    private readonly AnimationResolver _resolver;
    private readonly LoadedModel _model;
    private readonly LoadedSkeleton _modelSkeleton;
    private readonly SkeletonAnimator _animator;
    private readonly int _lookfaceId;
    private readonly string _gender;
    private readonly bool _embeddedOnly;

    // Lazily resolved: state name → LoadedAnimation (remapped to model skeleton)
    private Dictionary<string, LoadedAnimation> _resolvedAnims = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each state name to a label of where its clip came from; SetState reports it through
    /// CurrentSource.
    /// </summary>
    private Dictionary<string, string> _resolvedSources = new(StringComparer.OrdinalIgnoreCase);

    private string _currentState = "";
    private string _defaultState = "Idle";
    private string _currentSource = "";

    public string CurrentState => _currentState;
    public string CurrentSource => _currentSource;
    public SkeletonAnimator Animator => _animator;

    public ModernAnimController(
        int lookfaceId,
        LoadedModel model,
        SkeletonAnimator animator,
        AnimationResolver resolver,
        string gender = "unknown",
        bool embeddedOnly = false)
    {
        _lookfaceId = lookfaceId;
        _model = model;
        _modelSkeleton = model.Skeleton;
        _animator = animator;
        _resolver = resolver;
        _gender = gender;
        _embeddedOnly = embeddedOnly;

        // With a manifest, cached lookups become case-sensitive, so a state that differs only in
        // case is a separate entry.
        if (model.ModernManifest != null)
        {
            _resolvedAnims = new Dictionary<string, LoadedAnimation>(StringComparer.Ordinal);
            _resolvedSources = new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    public void SetDefaultState(string state) => _defaultState = state;

    /// <summary>
    /// Switch to the named state. Resolves the animation if not already cached.
    /// Returns false if no animation available for this state.
    /// </summary>
    public bool SetState(string state)
    {
        var manifest = _model.ModernManifest;
        // A manifest model accepts only the states its manifest lists; any other state fails
        // before any resolving.
        if (manifest != null && !manifest.Animations.ContainsKey(state))
        {
            return false;
        }

        // Asking for the current state again (ignoring case) returns true without rewinding
        // playback.
        if (string.Equals(_currentState, state, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A cached null records an earlier failed attempt, which is not retried.
        var anim = ResolveAndCache(state);
        if (anim == null) return false;

        // Speed and looping come only from a manifest binding and are set before SetAnimation.
        // Without a manifest, the animator keeps its previous values.
        if (manifest != null && manifest.Animations.TryGetValue(state, out var binding))
        {
            _animator.AnimationSpeed = binding.Speed;
            _animator.LoopingOverride = binding.Loop;
        }

        _animator.SetAnimation(anim);
        _animator.Play();
        _currentState = state;
        _currentSource = _resolvedSources.GetValueOrDefault(state, "unknown");
        return true;
    }

    public bool PlayDefault() => SetState(_defaultState);

    /// <summary>
    /// Resolving here caches the result, so a later SetState for the same name reuses any file load
    /// or remap.
    /// </summary>
    public bool HasState(string state) => ResolveAndCache(state) != null;

    public List<string> GetAvailableStates()
    {
        if (_model.ModernManifest != null)
            return _model.ModernManifest.Animations.Keys.ToList();

        // Entity clip files on disk, unless restricted to clips embedded in the model.
        var available = _embeddedOnly
            ? new List<string>()
            : _resolver.ScanEntityAnimations(_lookfaceId);

        // Add any animations from the LoadedModel itself (embedded)
        foreach (var anim in _model.Animations)
        {
            // Disk names come from Anim_<name>.glb files with the prefix stripped. An embedded
            // name matching one of them in any case is not added a second time.
            if (!available.Contains(anim.Name, StringComparer.OrdinalIgnoreCase))
                available.Add(anim.Name);
        }

        return available;
    }

    private LoadedAnimation? ResolveAndCache(string state)
    {
        // Hits and misses are both stored, so each state is resolved at most once per controller.
        if (_resolvedAnims.TryGetValue(state, out var cached)) return cached;

        var manifest = _model.ModernManifest;
        if (manifest != null)
        {
            // The binding's Clip must exactly equal an embedded clip name; a state missing from
            // the manifest resolves to null.
            var clip = manifest.Animations.TryGetValue(state, out var binding)
                ? _model.Animations.FirstOrDefault(animation => animation.Name.Equals(binding.Clip, StringComparison.Ordinal))
                : null;
            _resolvedAnims[state] = clip;
            _resolvedSources[state] = clip == null ? "missing-manifest-state" : $"manifest:{clip.Name}";
            return clip;
        }

        if (_embeddedOnly)
        {
            // An exact case-insensitive name match beats a substring match. For example, state
            // Walk picks clip Walk over WalkFast even when WalkFast comes first.
            var embedded = _model.Animations.FirstOrDefault(a =>
                a.Name.Equals(state, StringComparison.OrdinalIgnoreCase))
                ?? _model.Animations.FirstOrDefault(a => a.Name.Contains(state, StringComparison.OrdinalIgnoreCase));
            _resolvedSources[state] = embedded == null ? "missing-embedded" : $"embedded:{embedded.Name}";
            _resolvedAnims[state] = embedded;
            return embedded;
        }

        var (anim, animSkeleton, source) = _resolver.Resolve(_lookfaceId, state, _gender, _model);

        if (anim != null)
        {
            // If the animation came from a different skeleton than the model, remap by bone name
            if (animSkeleton != null && animSkeleton != _modelSkeleton)
            {
                // No matching bones leaves the state without an animation
                var remapped = BoneRemapper.Remap(anim, animSkeleton, _modelSkeleton);
                anim = remapped;
                if (remapped != null)
                {
                    LogFile.Write($"[AnimController] Loaded '{state}' for {_lookfaceId} from {source} (remapped {remapped.BoneAnimations.Count} bones)");
                }
            }
            else
            {
                LogFile.Write($"[AnimController] Loaded '{state}' for {_lookfaceId} from {source}");
            }
        }

        // The resolver's source label is kept even when remapping produced null.
        _resolvedAnims[state] = anim;
        _resolvedSources[state] = source;
        return anim;
    }
}
