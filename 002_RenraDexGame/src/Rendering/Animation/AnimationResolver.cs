using RenraDex.Core;
using RenraDex.Core.Content;

namespace RenraDex.Game.Rendering.Animation;

/// <summary>
/// Resolves the animation to use for an entity-state, walking a 4-step fallback chain:
/// entity .glb → gender generic .glb → neutral generic .glb → embedded clip in LoadedModel.
/// Caches loaded animation GLBs per path.
/// </summary>
public class AnimationResolver
{
    private readonly string _contentPath;
    private readonly GltfModelLoader _gltfLoader;
    private readonly Dictionary<string, LoadedModel> _glbCache = new();

    public AnimationResolver(string contentPath, GltfModelLoader gltfLoader)
    {
        _contentPath = contentPath;
        _gltfLoader = gltfLoader;
    }

    /// <summary>
    /// Resolve animation for an entity/state. Returns the animation, its source skeleton
    /// (for bone remapping by caller), and a source label.
    /// </summary>
    public (LoadedAnimation? anim, LoadedSkeleton? skeleton, string source) Resolve(
        int lookfaceId, string state, string gender, LoadedModel model)
    {
        // Step 1: Entity-specific animation: characters/npcs/{id}/Anim_{State}.glb
        string entityPath = Path.Combine(_contentPath, "models", "modern",
            "characters", "npcs", lookfaceId.ToString(), $"Anim_{state}.glb");
        // Each step returns on the first file that yields any clip, so a later source is only
        // consulted when every earlier file is absent or has no clips.
        var entityAnim = TryLoadFromGlb(entityPath, state);
        if (entityAnim.anim != null) return (entityAnim.anim, entityAnim.skeleton, $"entity:{entityPath}");

        // Step 2: Gender-based generic: animations/{gender}/Anim_{State}.glb
        if (!string.IsNullOrEmpty(gender) && gender != "unknown")
        {
            string genericPath = Path.Combine(_contentPath, "models", "modern",
                "animations", gender, $"Anim_{state}.glb");
            var genericAnim = TryLoadFromGlb(genericPath, state);
            if (genericAnim.anim != null) return (genericAnim.anim, genericAnim.skeleton, $"generic:{genericPath}");
        }

        // Step 3: Neutral generic: animations/generic/Anim_{State}.glb
        string neutralPath = Path.Combine(_contentPath, "models", "modern",
            "animations", "generic", $"Anim_{state}.glb");
        var neutralAnim = TryLoadFromGlb(neutralPath, state);
        if (neutralAnim.anim != null) return (neutralAnim.anim, neutralAnim.skeleton, $"generic:{neutralPath}");

        // Step 4: Embedded clips in the model itself
        if (model.HasAnimations)
        {
            // Substring match, so state "Run" also takes a clip named "RunFast"; the first
            // matching clip in model order wins.
            var embedded = model.Animations.FirstOrDefault(a =>
                a.Name.Contains(state, StringComparison.OrdinalIgnoreCase));
            if (embedded != null)
                return (embedded, model.Skeleton, "embedded");
        }

        return (null, null, "none");
    }

    /// <summary>
    /// Scan directory for available animation files for an entity.
    /// </summary>
    public List<string> ScanEntityAnimations(int lookfaceId)
    {
        var available = new List<string>();
        string dir = Path.Combine(_contentPath, "models", "modern",
            "characters", "npcs", lookfaceId.ToString());
        if (!Directory.Exists(dir)) return available;

        // The "Anim_*.glb" filter is case-insensitive on some file systems, so the prefix is
        // checked again before slicing off its 5 characters.
        foreach (string file in Directory.GetFiles(dir, "Anim_*.glb"))
        {
            string name = Path.GetFileNameWithoutExtension(file);
            if (name.StartsWith("Anim_", StringComparison.OrdinalIgnoreCase))
                available.Add(name[5..]); // Strip "Anim_" prefix
        }
        return available;
    }

    private (LoadedAnimation? anim, LoadedSkeleton? skeleton) TryLoadFromGlb(string path, string stateName)
    {
        // A missing file is not cached, so a file added later is picked up on the next call.
        if (!ContentFile.Exists(path)) return (null, null);

        // A null load result is cached too, so a failed or clip-less file is loaded only once per
        // path.
        if (!_glbCache.TryGetValue(path, out var loaded))
        {
            loaded = _gltfLoader.Load(path, skipLodGeneration: true, cpuOnly: true);
            _glbCache[path] = loaded;
        }

        if (loaded == null || loaded.Animations.Count == 0) return (null, null);

        // Prefer animation matching state name, else first animation
        var anim = loaded.Animations.FirstOrDefault(a =>
            a.Name.Contains(stateName, StringComparison.OrdinalIgnoreCase))
            ?? loaded.Animations[0];

        return (anim, loaded.Skeleton);
    }
}
