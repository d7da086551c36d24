/*
 * Parses a UTF-8 JSON equipment motion descriptor into a read-only definition, and later picks
 * which of its combinations applies to the other equipment being worn. Parse checks the top-level
 * fields, then walks each combination, its equipment list, its LODs, and each LOD's bakes and
 * initialization clips. Any malformed or conflicting input is rejected by throwing the exception
 * built by ModernEquipmentJson.Bad. Every payload file passes through Track, which shares one
 * PayloadBudget across the whole parse so hashes, paths and the total byte count stay consistent.
 * ResolveCombination works only on the Combinations list that Parse built.
 */
using System.Text.Json;

namespace RenraDex.Core.Modern;

public sealed class ModernEquipmentMotionDefinition
{
    /// <summary>
    /// Size and count ceilings used by Parse. MaxBakes is also the length cap passed to every Text
    /// read, not only the bake count.
    /// </summary>
    public const int MaxBytes = 1_048_576;
    public const int MaxPhysicsBytes = 4_194_304;
    public const int MaxSurfaceBytes = 4_194_304;
    public const int MaxCombinations = 16;
    public const int MaxEquipment = 32;
    public const int MaxLods = 4;
    public const int MaxBakes = 256;
    public const long MaxBinaryBytes = 256L * 1024 * 1024;
    public const double MaxDuration = 600;
    public string Format => "forge-equipment-motion";
    public int SchemaVersion => 1;
    public string AssetId { get; private init; } = "";
    public string Revision { get; private init; } = "";
    public string BodyProfile { get; private init; } = "";
    public string RigSignature { get; private init; } = "";
    public string BodyModelSha256 { get; private init; } = "";
    public string Fallback { get; private init; } = "";
    public IReadOnlyList<ModernEquipmentMotionCombination> Combinations { get; private init; } = [];
    /// <summary>
    /// Private, so instances come only from Parse's object initializer.
    /// </summary>
    private ModernEquipmentMotionDefinition()
    {
    }

    /// <summary>
    /// Prefers the exact-equipment combination whose (AssetId, Revision) set equals the caller's
    /// set, and falls back to the single body-scope combination, or null. Order and duplicates in
    /// the input do not matter because of ToHashSet. Tuple matching uses default case-sensitive
    /// string equality. For example, {(hat, r1)} matches a combination listing only hat r1, but
    /// adding (cape, r2) stops that match. Parse keeps exact identities and the body entry unique,
    /// so SingleOrDefault finds at most one match.
    /// </summary>
    public ModernEquipmentMotionCombination? ResolveCombination(IEnumerable<(string AssetId, string Revision)> otherEquipment)
    {
        var identities = otherEquipment.ToHashSet();
        return Combinations.SingleOrDefault(c => c.CollisionScope == "exact-equipment" &&
                                                 c.Equipment.Select(e => (e.AssetId, e.Revision)).ToHashSet().SetEquals(identities))
               ?? Combinations.SingleOrDefault(c => c.CollisionScope == "body");
    }

    public static ModernEquipmentMotionDefinition Parse(ReadOnlySpan<byte> utf8)
    {
        using var document = ModernEquipmentJson.Document(utf8, "equipment motion descriptor");
        var root = document.RootElement;
        ModernEquipmentJson.Fields(root, ["format", "schemaVersion", "assetId", "revision", "bodyProfile", "rigSignature", "bodyModelSha256", "fallback", "combinations"]);
        if (ModernEquipmentJson.Text(root, "format", MaxBakes) != "forge-equipment-motion" ||
            ModernEquipmentJson.Integer(root, "schemaVersion", 1, 1) != 1)
        {
            throw ModernEquipmentJson.Bad("Unsupported equipment motion format/version.");
        }

        var assetId = ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(root, "assetId", MaxBakes));
        var revision = ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(root, "revision", MaxBakes));
        var bodyProfile = ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(root, "bodyProfile", MaxBakes));
        var rig = ModernEquipmentJson.Hash(ModernEquipmentJson.Text(root, "rigSignature", MaxBakes));
        var body = ModernEquipmentJson.Hash(ModernEquipmentJson.Text(root, "bodyModelSha256", MaxBakes));
        var fallback = ModernEquipmentJson.Text(root, "fallback", MaxBakes);
        // Only "skinned" is accepted, so Fallback always holds that value on a parsed definition.
        if (fallback != "skinned") throw ModernEquipmentJson.Bad("Equipment motion requires explicit skinned fallback.");

        // Paths are compared ignoring case, so two paths that differ only in case count as one
        // payload. Hashes are compared ordinally.
        PayloadBudget budget = new()
        {
            Paths = new(StringComparer.OrdinalIgnoreCase),
            HashSizes = new(StringComparer.Ordinal),
            PayloadBytes = 0
        };
        List<ModernEquipmentMotionCombination> combinations = [];
        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase), identities = new(StringComparer.Ordinal);
        var bodyOnly = false;
        foreach (var combination in ModernEquipmentJson.Array(root, "combinations", MaxCombinations, 1))
        {
            // collisionScope is optional and defaults to exact-equipment. The allowed field list
            // depends on whether it is present.
            var hasScope = combination.TryGetProperty("collisionScope", out _);
            if (hasScope) ModernEquipmentJson.Fields(combination, ["id", "equipment", "lods", "collisionScope"]);
            else ModernEquipmentJson.Fields(combination, ["id", "equipment", "lods"]);
            var scope = hasScope ? ModernEquipmentJson.Text(combination, "collisionScope", MaxBakes) : "exact-equipment";
            if (scope is not ("exact-equipment" or "body")) throw ModernEquipmentJson.Bad("Unsupported equipment motion collision scope.");
            var id = ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(combination, "id", MaxBakes));
            if (!ids.Add(id)) throw ModernEquipmentJson.Bad("Duplicate equipment motion combination ID.");
            List<ModernEquipmentMotionIdentity> equipment = [];
            HashSet<string> slotIdentities = new(StringComparer.OrdinalIgnoreCase);
            foreach (var item in ModernEquipmentJson.Array(combination, "equipment", MaxEquipment, 0))
            {
                ModernEquipmentJson.Fields(item, ["assetId", "revision"]);
                var asset = ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(item, "assetId", MaxBakes));
                var rev = ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(item, "revision", MaxBakes));
                // Asset IDs must be unique within a combination, ignoring case, and must not
                // repeat the descriptor's own assetId.
                if (!slotIdentities.Add(asset) || string.Equals(asset, assetId, StringComparison.OrdinalIgnoreCase))
                    throw ModernEquipmentJson.Bad("Equipment motion combination must contain unique other equipment IDs.");
                equipment.Add(new(asset, rev));
            }

            // Order-independent key, sorted ordinally by AssetId. For example, [(hat, r1), (cape,
            // r2)] becomes "cape:r2|hat:r1".
            var identity = string.Join("|", equipment.OrderBy(e => e.AssetId, StringComparer.Ordinal).Select(e => e.AssetId + ":" + e.Revision));
            if (scope == "body")
            {
                // At most one body combination is allowed, and its equipment list must be empty.
                // It is kept out of identities, so it can coexist with an exact combination whose
                // equipment list is empty.
                if (bodyOnly || equipment.Count != 0) throw ModernEquipmentJson.Bad("Body-only motion requires one fallback with an empty equipment set.");
                bodyOnly = true;
            }
            else if (!identities.Add(identity)) throw ModernEquipmentJson.Bad("Duplicate exact equipment motion combination.");

            List<ModernEquipmentMotionLod> lods = [];
            HashSet<int> levels = [];
            foreach (var item in ModernEquipmentJson.Array(combination, "lods", MaxLods, 1))
            {
                // seeds, surface and initializationClips are optional. Each one is added to the
                // allowed field list only when present.
                var hasSeeds = item.TryGetProperty("seeds", out var seedsElement);
                var hasSurface = item.TryGetProperty("surface", out var surfaceElement);
                var hasInitialization = item.TryGetProperty("initializationClips", out _);
                List<string> fields = ["level", "physics", "geometry", "binding", "bakes"];
                if (hasSeeds) fields.Add("seeds");
                if (hasSurface) fields.Add("surface");
                if (hasInitialization) fields.Add("initializationClips");
                ModernEquipmentJson.Fields(item, fields.ToArray());
                if (hasInitialization && !hasSeeds) throw ModernEquipmentJson.Bad("Initialization clips require a seed payload.");
                // Levels run from 0 to 3 and must be unique within a combination. Level 0 is
                // required after the loop ends.
                var level = ModernEquipmentJson.Integer(item, "level", 0, 3);
                if (!levels.Add(level)) throw ModernEquipmentJson.Bad("Duplicate equipment motion LOD level.");
                // Caps are 4 MiB for the physics .json, 512 MiB for the geometry .glb, 256 MiB for
                // the binding .bin, 64 MiB for the seeds .bin and 4 MiB for the surface .json.
                // budget is passed by ref because PayloadBudget is a struct; without ref,
                // PayloadBytes would grow only on a copy.
                var physics = Track(item.GetProperty("physics"), MaxPhysicsBytes, ".json", ref budget);
                var geometry = Track(item.GetProperty("geometry"), 512L * 1024 * 1024, ".glb", ref budget);
                var binding = Track(item.GetProperty("binding"), MaxBinaryBytes, ".bin", ref budget);
                var seeds = hasSeeds ? Track(seedsElement, 64L * 1024 * 1024, ".bin", ref budget) : null;
                var surface = hasSurface ? Track(surfaceElement, MaxSurfaceBytes, ".json", ref budget) : null;

                List<ModernEquipmentMotionBake> bakes = [];
                // The bake key is (clip, node, primitive), compared case-sensitively.
                HashSet<(string Clip, string Node, int Primitive)> selectors = [];
                foreach (var bakeElement in ModernEquipmentJson.Array(item, "bakes", MaxBakes, 0))
                {
                    ModernEquipmentJson.Fields(bakeElement, ["clip", "clipSha256", "physicsSha256", "duration", "loop", "node", "primitive", "file"]);
                    var clip = ModernEquipmentJson.Text(bakeElement, "clip", MaxBakes);
                    var clipSha = ModernEquipmentJson.Hash(ModernEquipmentJson.Text(bakeElement, "clipSha256", MaxBakes));
                    var physicsSha = ModernEquipmentJson.Hash(ModernEquipmentJson.Text(bakeElement, "physicsSha256", MaxBakes));
                    var durationElement = bakeElement.GetProperty("duration");
                    // duration must be a JSON number, finite, above zero and at most MaxDuration.
                    if (durationElement.ValueKind != JsonValueKind.Number || !durationElement.TryGetDouble(out var duration) || !double.IsFinite(duration) || duration <= 0 || duration > MaxDuration)
                        throw ModernEquipmentJson.Bad("Equipment motion bake requires duration greater than zero and at most 600 seconds.");
                    var loop = bakeElement.GetProperty("loop");
                    if (loop.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                        throw ModernEquipmentJson.Bad("Equipment motion bake requires a boolean loop flag.");
                    var node = ModernEquipmentJson.Text(bakeElement, "node", MaxBakes);
                    // The node name is rejected if it contains a slash or backslash, or is "." or
                    // "..".
                    if (node.Contains('/') || node.Contains('\\') || node is "." or "..")
                        throw ModernEquipmentJson.Bad("Unsafe equipment motion source node name.");
                    var primitive = ModernEquipmentJson.Integer(bakeElement, "primitive", 0, int.MaxValue);
                    if (!selectors.Add((clip, node, primitive)))
                        throw ModernEquipmentJson.Bad("Duplicate equipment motion bake selector.");
                    var file = Track(bakeElement.GetProperty("file"), MaxBinaryBytes, ".bin", ref budget);
                    bakes.Add(new(clip, clipSha, physicsSha, duration, loop.GetBoolean(), node, primitive, file));
                }
                List<ModernEquipmentInitializationClip> initializationClips = [];
                if (hasInitialization)
                {
                    HashSet<string> initClips = new(StringComparer.Ordinal);
                    foreach (var clipElement in ModernEquipmentJson.Array(item, "initializationClips", 128, 1))
                    {
                        ModernEquipmentJson.Fields(clipElement, ["clip", "clipSha256", "duration", "loop"]);
                        var clip = ModernEquipmentJson.Text(clipElement, "clip", MaxBakes);
                        var hash = ModernEquipmentJson.Hash(ModernEquipmentJson.Text(clipElement, "clipSha256", MaxBakes));
                        var durationElement = clipElement.GetProperty("duration");
                        var loop = clipElement.GetProperty("loop");
                        // Clip names must be unique within the list. Duration and loop are checked
                        // the same way as for bakes.
                        if (!initClips.Add(clip) || durationElement.ValueKind != JsonValueKind.Number || !durationElement.TryGetDouble(out var duration) || !double.IsFinite(duration) ||
                            duration <= 0 || duration > MaxDuration || loop.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                            throw ModernEquipmentJson.Bad("Invalid or duplicate equipment initialization clip.");
                        // If a bake records the same clip, its hash, duration and loop must match
                        // exactly. Clips with no bake are not cross-checked.
                        if (bakes.Any(b => b.Clip == clip && (b.ClipSha256 != hash || b.Duration != duration || b.Loop != loop.GetBoolean())))
                            throw ModernEquipmentJson.Bad("Initialization and recorded body clip contracts disagree.");
                        initializationClips.Add(new(clip, hash, duration, loop.GetBoolean()));
                    }
                }
                // A live surface excludes seeds and bakes. Because initialization clips require
                // seeds, a surface also excludes them.
                if (hasSurface && (hasSeeds || bakes.Count != 0))
                    throw ModernEquipmentJson.Bad("Live contact surfaces cannot use recorded motion or pose seeds.");
                lods.Add(new(level, physics, geometry, binding, bakes.AsReadOnly(), seeds, initializationClips.AsReadOnly(), surface));
            }
            if (!levels.Contains(0)) throw ModernEquipmentJson.Bad("Equipment motion combination requires LOD zero.");
            combinations.Add(new(id, equipment.AsReadOnly(), lods.AsReadOnly(), scope));
        }
        return new() { AssetId = assetId, Revision = revision, BodyProfile = bodyProfile, RigSignature = rig, BodyModelSha256 = body, Fallback = fallback, Combinations = combinations.AsReadOnly() };
    }

    /// <summary>
    /// Validates one file reference through ModernEquipmentJson.File and records it in the shared
    /// budget. A given SHA-256 must carry the same byte count everywhere it appears. The hash size
    /// is recorded before the path check runs.
    /// </summary>
    private static ModernAssetFile Track(JsonElement item, long maxBytes, string extension, ref PayloadBudget budget)
    {
        var file = ModernEquipmentJson.File(item, maxBytes, extension);
        if (budget.HashSizes.TryGetValue(file.Sha256, out var bytes) && bytes != file.Bytes)
            throw ModernEquipmentJson.Bad("Conflicting equipment motion hash byte count: " + file.Path);
        budget.HashSizes[file.Sha256] = file.Bytes;
        // A reused path must compare equal to its first entry and is counted toward the total only
        // once.
        if (budget.Paths.TryGetValue(file.Path, out var existing))
        {
            if (existing != file) throw ModernEquipmentJson.Bad("Conflicting equipment motion payload path: " + file.Path);
        }
        else
        {
            // The check is written as a subtraction so the sum cannot overflow. For example, with
            // 1.5 GiB already used, a new 600 MiB file is rejected because only 512 MiB remain.
            if (file.Bytes > 2L * 1024 * 1024 * 1024 - budget.PayloadBytes)
                throw ModernEquipmentJson.Bad("Equipment motion exceeds the 2 GiB payload limit.");
            budget.PayloadBytes += file.Bytes;
            budget.Paths.Add(file.Path, file);
        }
        return file;
    }

    /// <summary>
    /// Mutable state for one Parse call. It is a struct, so Track must receive it by ref to keep
    /// PayloadBytes updates.
    /// </summary>
    private struct PayloadBudget
    {
        public Dictionary<string, long> HashSizes;
        public Dictionary<string, ModernAssetFile> Paths;
        public long PayloadBytes;
    }
}
