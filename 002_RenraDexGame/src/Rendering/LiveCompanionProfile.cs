/*
 * Maps four fixed mesh ids to singleton profiles. Each profile reads a JSON marker that sits
 * beside a model file and turns it into either a legacy three-clip package or a full package with
 * jump timing, a death clip and motion flags. Packages are tied to loaded models through a weak
 * table, so a model carries its package without being kept alive by it. Validation checks the
 * model's clips, skeleton and cloth sidecars against that package, and CreateAnimator validates
 * before building, using the legacy package when none is bound.
 */
using System.Text.Json;
using RenraDex.Game.Rendering.Cloth;
using RenraDex.Game.Rendering.SecondaryMotion;

namespace RenraDex.Game.Rendering;

/// <summary>Stable live-model identity used for local companions and multiplayer replicas.</summary>
public sealed class LiveCompanionProfile
{
    /// <summary>
    /// Built once for all four ids; ForMesh returns null for any other id, so these are the only
    /// profile instances.
    /// </summary>
    private static readonly Dictionary<int, LiveCompanionProfile> Profiles =
        new[] { 50010, 50020, 50030, 50040 }.ToDictionary(id => id, id => new LiveCompanionProfile(id));
    /// <summary>
    /// Weak, reference-keyed table: an entry disappears with its model, and two models with equal
    /// content still get separate entries.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<LoadedModel, LiveCompanionPackage> Packages =
        new();

    private LiveCompanionProfile(int meshId) => MeshId = meshId;

    /// <summary>Live3D mesh identity.</summary>
    public int MeshId { get; }
    /// <summary>Accepts an exact live profile mesh identifier.</summary>
    public static LiveCompanionProfile? ForMesh(int meshId) => Profiles.GetValueOrDefault(meshId);
    /// <summary>Stable streamed pet profiles indexed by mesh id.</summary>
    public static IReadOnlyCollection<int> MeshIds => Profiles.Keys;
    /// <summary>True when absent package metadata retains the original three-clip marker contract.</summary>
    public bool SupportsLegacy => MeshId is 50020 or 50040;
    /// <summary>
    /// Each read builds a new non-full package: death clip Death, no staff motion, preserved skin
    /// ancestor transforms, and these fixed jump fractions.
    /// </summary>
    private LiveCompanionPackage Legacy => new(MeshId, false, "Death", false, true,
        new CompanionJumpTiming(0.3265306f, 0.46938777f, 0.64285713f));

    internal static LiveCompanionPackage? PackageFor(LoadedModel model) =>
        Packages.TryGetValue(model, out var package) ? package : null;

    internal static void BindPackage(LoadedModel model, LiveCompanionPackage package)
    {
        // ConditionalWeakTable.Add throws when the key is already present, so removing first lets
        // a rebind replace the earlier package.
        Packages.Remove(model);
        Packages.Add(model, package);
        // Only full packages try the surface motion attach, and only when the model knows its
        // source path.
        if (package.Full && !string.IsNullOrEmpty(model.SourcePath))
            SurfaceMotionAsset.TryAttach(model, model.SourcePath);
    }

    /// <summary>Defensively parses a bounded sibling marker.</summary>
    public LiveCompanionPackage ReadPackage(string modelPath)
    {
        // The metrics scope is disposed when the method returns or throws.
        using var scope = CompanionLoadMetrics.Measure("package.read", 0L, 1L);
        // The model file only has to exist; what gets parsed is companion-live3d.json in the same
        // directory.
        if (!RenraDex.Core.Content.ContentFile.Exists(modelPath))
            throw new InvalidDataException("model.glb is missing.");
        using var stream = RenraDex.Core.Content.ContentFile.OpenRead(Path.Combine(Path.GetDirectoryName(modelPath)!,
            "companion-live3d.json")) ?? throw new InvalidDataException("companion-live3d.json is missing.");
        return ReadPackage(stream);
    }

    internal LiveCompanionPackage ReadPackage(Stream stream)
    {
        // The 64 KiB cap applies only when the stream can report its length.
        if (stream.CanSeek && stream.Length > 64L * 1024L)
            throw new InvalidDataException("Companion marker exceeds64KiB.");
        // MaxDepth 8 makes the parser reject any marker nested deeper than eight levels.
        using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement;
        // schemaVersion must be the integer 1 and enabled must be the JSON literal true; a string
        // "true" is rejected.
        if (!root.TryGetProperty("schemaVersion", out var schema) || !schema.TryGetInt32(out var version) || version != 1 ||
            !root.TryGetProperty("enabled", out var enabled) || enabled.ValueKind != JsonValueKind.True)
            throw new InvalidDataException("Expected schemaVersion1 and enabled true.");
        // meshId is optional at this point, but if present it must equal this profile's id, so a
        // marker saying 50020 fails under profile 50010.
        if (root.TryGetProperty("meshId", out var markerMesh) &&
            (!markerMesh.TryGetInt32(out var markerMeshId) || markerMeshId != MeshId))
            throw new InvalidDataException("Companion marker meshId differs from selected profile.");
        string? propMotion = null;
        if (root.TryGetProperty("propMotion", out var propMotionElement))
        {
            // An explicit JSON null leaves propMotion null, the same as omitting the key.
            if (propMotionElement.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                throw new InvalidDataException("Invalid prop motion mode.");
            propMotion = propMotionElement.GetString();
        }
        // Without a package key the marker means the legacy contract, which only 50020 and 50040
        // accept.
        if (!root.TryGetProperty("package", out var packageElement))
        {
            if (!SupportsLegacy) throw new InvalidDataException("This profile requires a full package.");
            CompanionPropMotion.ValidateMode(MeshId, false, propMotion);
            return Legacy;
        }
        if (packageElement.ValueKind != JsonValueKind.String || packageElement.GetString() != "full")
            throw new InvalidDataException("Unknown companion package.");
        // A full package must carry meshId; its value was already checked against this profile
        // above.
        if (!root.TryGetProperty("meshId", out var markerMeshElement))
            throw new InvalidDataException("Full package requires meshId.");
        // Only the exact strings Death or Die are accepted as the death clip.
        var deathClip = root.TryGetProperty("deathClip", out var deathClipElement) && deathClipElement.ValueKind == JsonValueKind.String
                        && deathClipElement.GetString() is "Death" or "Die"
            ? deathClipElement.GetString()!
            : throw new InvalidDataException("Full package requires deathClip Death or Die.");
        if (!root.TryGetProperty("jump", out var jump) || jump.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Full package requires jump timing.");
        // Captures the jump object; a missing key, a non-number or an infinite or NaN value all
        // throw.
        float ReadFraction(string name)
        {
            if (!jump.TryGetProperty(name, out var element) || !element.TryGetSingle(out var value) || !float.IsFinite(value))
                throw new InvalidDataException("Invalid jump timing.");
            return value;
        }
        // An absent key yields the fallback, but a present key that is not a boolean throws rather
        // than falling back.
        bool ReadBool(string name, bool fallback)
        {
            if (!root.TryGetProperty(name, out var element)) return fallback;
            if (element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new InvalidDataException($"Invalid boolean {name}");
            return element.GetBoolean();
        }
        var timing = new CompanionJumpTiming(ReadFraction("takeoff"), ReadFraction("landing"), ReadFraction("recovery"));
        // Strict ordering: 0.2, 0.5, 0.8 passes; 0.5, 0.5, 0.8 fails because takeoff must be below
        // landing; recovery may equal 1.
        if (timing.Takeoff < 0f || timing.Takeoff >= timing.Landing || timing.Landing >= timing.Recovery || timing.Recovery > 1f)
            throw new InvalidDataException("Jump fractions must satisfy 0<=takeoff<landing<recovery<=1.");
        var staffMotion = ReadBool("staffMotion", false);
        // Staff motion is accepted only for mesh 50010.
        if (staffMotion && MeshId != 50010) throw new InvalidDataException("Staff motion belongs only to Qualarex.");
        CompanionPropMotion.ValidateMode(MeshId, true, propMotion);
        var variants = new List<CompanionJumpVariant>();
        if (root.TryGetProperty("jumpVariants", out var variantElements))
        {
            // Variants are allowed only for 50010 and 50030, as an array of one to four entries.
            if (MeshId is not (50010 or 50030) || variantElements.ValueKind != JsonValueKind.Array ||
                variantElements.GetArrayLength() is < 1 or > 4)
                throw new InvalidDataException("Invalid companion jump variants.");
            foreach (var variant in variantElements.EnumerateArray())
            {
                // A missing key or non-numeric value here throws the JsonElement exception rather
                // than InvalidDataException; ValidateMarker still catches it.
                float Read(string key) => variant.GetProperty(key).GetSingle();
                var clip = variant.GetProperty("clip").GetString() ?? throw new InvalidDataException("Missing jump clip.");
                // Names must run Jump, Jump1, Jump2, Jump3 in order; for example, the second entry
                // must be Jump1.
                if (clip != (variants.Count == 0 ? "Jump" : "Jump" + variants.Count.ToString()))
                    throw new InvalidDataException("Jump variants must start with Jump and use consecutive names.");
                // Variants also require an apex, which must fall strictly between takeoff and
                // landing.
                var item = new CompanionJumpTiming(Read("takeoff"), Read("landing"), Read("recovery")) { Apex = Read("apex") };
                if (!float.IsFinite(item.Takeoff) || !float.IsFinite(item.Apex!.Value) ||
                    !float.IsFinite(item.Landing) || !float.IsFinite(item.Recovery) || item.Takeoff < 0f ||
                    item.Takeoff >= item.Apex || item.Apex >= item.Landing || item.Landing >= item.Recovery ||
                    item.Recovery > 1f)
                    throw new InvalidDataException("Invalid jump variant contact phases.");
                variants.Add(new(clip, item));
            }
            // The first variant must repeat the top-level timing exactly; its apex is not
            // compared.
            if (variants[0].Timing.Takeoff != timing.Takeoff || variants[0].Timing.Landing != timing.Landing ||
                variants[0].Timing.Recovery != timing.Recovery)
                throw new InvalidDataException("Default jump timing differs from first variant.");
        }
        // Skin ancestor transforms are preserved by default for every profile except 50010.
        return new LiveCompanionPackage(MeshId, true, deathClip, staffMotion,
            ReadBool("preserveSkinAncestorTransforms", MeshId != 50010), timing)
        { PropMotion = propMotion, JumpVariants = variants.AsReadOnly() };
    }

    /// <summary>Validates sibling metadata without mutating any live state.</summary>
    public bool ValidateMarker(string modelPath, out string? error)
    {
        // Any exception from reading, including JSON parse errors, becomes a false result with its
        // message.
        try { ReadPackage(modelPath); error = null; return true; }
        catch (Exception exception) { error = exception.Message; return false; }
    }

    /// <summary>Confirms the imported model against its bound package, or the legacy package when none is bound.</summary>
    public void ValidateModel(LoadedModel model) => ValidatePackage(model, PackageFor(model) ?? Legacy);

    /// <summary>Confirms a complete model exposes the selected package's clips, bindings and caches.</summary>
    public void ValidatePackage(LoadedModel model, LiveCompanionPackage package) =>
        ValidateStructure(model, package, true);

    /// <summary>
    /// requireReady is passed on to the vertex cache check; ValidatePackage always passes true.
    /// </summary>
    internal void ValidateStructure(LoadedModel model, LiveCompanionPackage package, bool requireReady)
    {
        if (package.MeshId != MeshId) throw new InvalidDataException("Package profile differs.");
        // Prop motion is checked before the skeleton and format checks.
        CompanionPropMotion.Validate(model, package);
        if (model.SourceFormat != ModelSourceFormat.Modern || !model.HasSkeleton)
            throw new InvalidDataException("Companion requires a modern skeleton.");
        string[] required = package.Full
            ? ["Idle", "Walk", "Run", "Attack", "Hurt", "Jump", package.DeathClip]
            : ["Idle", "Walk", "Run"];
        // Variant clips after the first are added because the first is Jump, already listed; Jump,
        // Jump1 and Jump2 give nine required clips.
        required = [.. required, .. package.JumpVariants.Skip(1).Select(v => v.Clip)];
        // The clip count must match exactly, and each required name must appear once with a
        // positive finite duration, so an extra or duplicated clip fails.
        if (model.Animations.Count != required.Length || required.Any(name =>
                model.Animations.Count(a => a.Name == name && float.IsFinite(a.Duration) && a.Duration > 0f) != 1))
            throw new InvalidDataException("Expected exactly the embedded profile clips with positive finite durations.");
        if (!package.Full)
        {
            // Legacy packages must have no vertex cache or cloth physics, and only legacy-capable
            // profiles may use them.
            if (!SupportsLegacy || model.VertexCache != null || model.ClothPhysics != null)
                throw new InvalidDataException("Legacy three-clip package cannot contain cloth sidecars.");
            return;
        }
        // A full package needs the vertex cache, cloth physics and its seeds; the physics error
        // text is appended to explain a missing part.
        if (model.VertexCache == null || model.ClothPhysics == null || model.ClothPhysics.Seeds == null)
            throw new InvalidDataException($"Full package requires vertex cache, valid physics and seeds: {model.ClothPhysicsError}");
        // The cache must cover every required clip for each mesh bound to cloth physics.
        model.VertexCache.ValidateComplete(model, required,
            model.ClothPhysics.Bindings.Select(b => b.Mesh), requireReady);
        model.ClothPhysics.Seeds.ValidateComplete(model, required);
        // Staff motion is checked again against the loaded model, and a staff motion must actually
        // be creatable from its geometry.
        if (package.StaffMotion && (MeshId != 50010 || package.DeathClip != "Death" ||
                                    CompanionStaffMotion.TryCreate(model) == null))
            throw new InvalidDataException("Staff motion requires Qualarex's complete staff geometry, hand_l, Qualarex_Staff_Prop and canonical Death.");
    }

    /// <summary>True when the companion is not dead, jumping, attacking or hurt.</summary>
    public bool SupportsGameplay(LiveCompanionState state) =>
        !state.Dead && !state.Jumping && !state.Attacking && !state.Hurt;
    /// <summary>Full packages own locomotion/jumps; legacy profiles retain the strict gameplay restrictions.</summary>
    public bool SupportsModelGameplay(LoadedModel model, LiveCompanionState state) =>
        PackageFor(model)?.Full == true || SupportsGameplay(state);

    /// <summary>Creates the mandatory timing evaluator for the validated selected profile.</summary>
    public LiveCompanionAnimator CreateAnimator(LoadedModel model)
    {
        // Validation throws before any animator is built; the second argument tells the animator
        // the package is legacy.
        ValidateModel(model);
        var package = PackageFor(model) ?? Legacy;
        return new LiveCompanionAnimator(model, !package.Full, package.StaffMotion, package);
    }
}

/// <summary>Immutable scoped loader work reported before a frame advance.</summary>
public readonly record struct CompanionLoadProgress(string Phase, int TotalOperations, int CompletedOperations,
    long UploadedBytes, int Advances, double MaxAdvanceMilliseconds, double MaxOperationMilliseconds);
