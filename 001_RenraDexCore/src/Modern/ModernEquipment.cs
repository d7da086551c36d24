/*
 * Turns a UTF-8 JSON equipment descriptor into an immutable definition with one variant per body
 * profile, and defines the small effect records that go with it. Parse reads the root fields,
 * limits capabilities by schema version and then walks each variant. Every payload file passes
 * through a local File helper that merges repeated paths and keeps a running byte total.
 * Components and their fits come from ParseComponents and ParseFit. After all variants are read,
 * each optional capability must be declared exactly when some variant uses it. GetVariant later
 * picks the variant whose body profile matches exactly.
 */
using System.Collections.ObjectModel;
using System.Text.Json;

namespace RenraDex.Core.Modern;

/// <summary>Exact weapon or armor attachment profile carried by one rig.</summary>
public sealed class ModernEquipmentDefinition
{
    public const int MaxBytes = 1024 * 1024;
    public const int MaxVariants = 16;
    public const int MaxComponents = 128;
    public const int MaxSelectors = 4096;
    /// <summary>
    /// Default per-file cap used by the File helper for .glb models and LOD meshes; the JSON
    /// payloads pass a 1 MiB cap instead.
    /// </summary>
    public const long MaxModelBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Cap on the sum of distinct payload files across all variants; a repeated path counts only
    /// once.
    /// </summary>
    public const long MaxPayloadBytes = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// Absolute bound on each fit translation axis in ParseFit, so a rigid fit of (0, 1200, 0) is
    /// rejected.
    /// </summary>
    public const float MaxFitTranslation = 1000;

    public string Format => "forge-equipment";
    /// <summary>
    /// Parse only assigns values from 1 through 6.
    /// </summary>
    public int SchemaVersion { get; private init; } = 1;
    public string AssetId { get; private init; } = "";
    public string Revision { get; private init; } = "";
    /// <summary>
    /// Kept in document order; Parse rejects any capability that appears twice.
    /// </summary>
    public IReadOnlyList<string> RequiredCapabilities { get; private init; }
    public IReadOnlyList<ModernEquipmentVariant> Variants { get; private init; }

    /// <summary>
    /// Private so that instances come only from Parse's object initializer.
    /// </summary>
    private ModernEquipmentDefinition()
    {
    }

    /// <summary>
    /// Matches the body profile ordinally and case-sensitively, so "Adult" does not find "adult".
    /// Parse makes body profiles unique ignoring case, so at most one variant can match. A miss
    /// throws rather than returning null.
    /// </summary>
    public ModernEquipmentVariant GetVariant(string bodyProfile)
        => Variants.FirstOrDefault(v => string.Equals(v.BodyProfile, bodyProfile, StringComparison.Ordinal))
            ?? throw ModernEquipmentJson.Bad($"Equipment has no exact variant for body profile: {bodyProfile}");

    public static ModernEquipmentDefinition Parse(ReadOnlySpan<byte> utf8)
    {
        // The document is disposed when Parse returns, so every JsonElement has to be read before
        // then.
        using var parsed = ModernEquipmentJson.Document(utf8, "equipment descriptor");
        var root = parsed.RootElement;
        ModernEquipmentJson.Fields(root, "format", "schemaVersion", "assetId", "revision", "requiredCapabilities", "variants");
        // The version is read before the format string is checked, so an out-of-range version
        // fails first.
        var version = ModernEquipmentJson.Integer(root, "schemaVersion", 1, 6);
        if (ModernEquipmentJson.Text(root, "format") != "forge-equipment") throw ModernEquipmentJson.Bad("Unsupported equipment format/version.");
        var asset = ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(root, "assetId"));
        var revision = ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(root, "revision"));
        var capabilities = new HashSet<string>(StringComparer.Ordinal);
        var requiredCapabilities = new List<string>();
        // The entry limit equals the number of capabilities that the version allows: 4 for schemas
        // 1–2, then 5, 6, 7 and 10 for schemas 3, 4, 5 and 6.
        foreach (var item in ModernEquipmentJson.Array(root, "requiredCapabilities", version >= 6 ? 10 : version >= 5 ? 7 : version == 4 ? 6 : version == 3 ? 5 : 4))
        {
            var capability = ModernEquipmentJson.String(item);
            // A capability must be known and allowed at this version. The duplicate check runs
            // last, so the HashSet is only added to after the other checks pass.
            if (capability is not ("rigid-v1" or "skinned-v1" or "body-regions-v1" or "surface-coverage-v1" or "cloth-v1" or "effects-v1" or "equipment-colors-v1" or "secondary-motion-v1" or "rigid-hair-motion-v1" or "arm-pose-fit-v1") || (version < 3 && capability == "cloth-v1") || (version < 4 && capability == "effects-v1") || (version < 5 && capability == "equipment-colors-v1") || (version < 6 && capability is "secondary-motion-v1" or "rigid-hair-motion-v1" or "arm-pose-fit-v1") || !capabilities.Add(capability)) throw ModernEquipmentJson.Bad($"Unsupported or duplicate equipment capability: {capability}");
            requiredCapabilities.Add(capability);
        }
        // Equality makes the capability required from schema 2 on and forbidden at schema 1.
        if (capabilities.Contains("surface-coverage-v1") != (version >= 2)) throw ModernEquipmentJson.Bad("Surface coverage requires schema 2 or later and its capability.");
        // In the same way, schema 5 and later must declare equipment colors, and earlier schemas
        // must not.
        if (capabilities.Contains("equipment-colors-v1") != (version >= 5)) throw ModernEquipmentJson.Bad("Equipment colors require schema 5 and its capability.");
        // Payload paths are keyed ignoring case, so "A.glb" and "a.glb" are treated as the same
        // file.
        var files = new Dictionary<string, ModernAssetFile>(StringComparer.OrdinalIgnoreCase);
        long payloadBytes = 0;
        // Shared by models, LODs, motion, effects, color variants and secondary motion. This gives
        // them one path table and one byte total.
        ModernAssetFile File(JsonElement item, long maxBytes = MaxModelBytes, string extension = ".glb")
        {
            var file = ModernEquipmentJson.File(item, maxBytes, extension);
            // A path seen before must describe an equal file, otherwise Parse throws; such a
            // repeat adds nothing to the total.
            if (files.TryGetValue(file.Path, out var existing)) { if (existing != file) throw ModernEquipmentJson.Bad($"Conflicting equipment payload path: {file.Path}"); }
            else { if (file.Bytes > MaxPayloadBytes - payloadBytes) throw ModernEquipmentJson.Bad("Equipment exceeds the 2 GiB payload limit."); payloadBytes += file.Bytes; files.Add(file.Path, file); }
            return file;
        }
        var variants = new List<ModernEquipmentVariant>();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var bodies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in ModernEquipmentJson.Array(root, "variants", MaxVariants, 1))
        {
            // Each schema step widens the allowed variant fields. The arm list applies only to
            // schema 6 variants that actually carry "armPoseFits".
            var basicFields = new[] { "id", "bodyProfile", "rigSignature", "model", "lods", "components" };
            var motionFields = new[] { "id", "bodyProfile", "rigSignature", "model", "lods", "components", "motion" };
            var effectFields = new[] { "id", "bodyProfile", "rigSignature", "model", "lods", "components", "motion", "effects" };
            var colorFields = new[] { "id", "bodyProfile", "rigSignature", "model", "lods", "components", "motion", "effects", "colorVariants" };
            var secondaryFields = new[] { "id", "bodyProfile", "rigSignature", "model", "lods", "components", "motion", "effects", "colorVariants", "secondaryMotion" };
            var armFields = new[] { "id", "bodyProfile", "rigSignature", "model", "lods", "components", "motion", "effects", "colorVariants", "secondaryMotion", "armPoseFits" };
            // The property is probed only on objects, so a non-object variant is never queried for
            // it.
            var hasArm = item.ValueKind == JsonValueKind.Object && item.TryGetProperty("armPoseFits", out _);
            if (version >= 6 && hasArm) ModernEquipmentJson.Fields(item, armFields);
            else if (version >= 6) ModernEquipmentJson.Fields(item, secondaryFields);
            else if (version >= 5) ModernEquipmentJson.Fields(item, colorFields);
            else if (version == 4) ModernEquipmentJson.Fields(item, effectFields);
            else if (version == 3) ModernEquipmentJson.Fields(item, motionFields);
            else ModernEquipmentJson.Fields(item, basicFields);
            var id = ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(item, "id", 256));
            var body = ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(item, "bodyProfile", 256));
            // IDs and body profiles are each unique within the descriptor, ignoring case.
            if (!ids.Add(id) || !bodies.Add(body)) throw ModernEquipmentJson.Bad("Duplicate equipment variant ID or body profile.");
            var signatureElement = item.GetProperty("rigSignature");
            // A null signature is kept as null; any other value must be text that passes the hash
            // check.
            var rigSignature = signatureElement.ValueKind == JsonValueKind.Null ? null : ModernEquipmentJson.Hash(ModernEquipmentJson.Text(item, "rigSignature", 256));
            var model = File(item.GetProperty("model"));
            // Below schema 3 the "motion" key is never looked up. From schema 3 it must exist,
            // because GetProperty throws when a key is absent.
            var motion = version < 3 || item.GetProperty("motion").ValueKind == JsonValueKind.Null ? null : File(item.GetProperty("motion"), 1024 * 1024, ".json");
            var effects = version < 4 || item.GetProperty("effects").ValueKind == JsonValueKind.Null ? null : File(item.GetProperty("effects"), 1024 * 1024, ".json");
            var lods = new List<ModernEquipmentLod>();
            var lodLevels = new HashSet<int>();
            // Zero to three LOD entries, each with a level from 1 to 3. Level 0 is the base model
            // and is never listed here.
            foreach (var lodElement in ModernEquipmentJson.Array(item, "lods", 3, 0))
            {
                ModernEquipmentJson.Fields(lodElement, "level", "file");
                int level = ModernEquipmentJson.Integer(lodElement, "level", 1, 3);
                if (!lodLevels.Add(level)) throw ModernEquipmentJson.Bad("Duplicate equipment LOD level.");
                lods.Add(new ModernEquipmentLod(level, File(lodElement.GetProperty("file"))));
            }
            // The levels passed on include the implicit base, so authored LODs 1 and 3 give {0, 1,
            // 3}.
            var components = ParseComponents(item, capabilities, version, new[] { 0 }.Concat(lodLevels));
            bool hasSkinned = components.Any(c => c.Mode == ModernEquipmentMode.Skinned);
            // A rig signature must be present exactly when at least one component is skinned.
            if (hasSkinned != (rigSignature != null)) throw ModernEquipmentJson.Bad("Skinned variants require a rig signature; rigid-only variants require null.");
            // Color variants receive the same File helper, so their payloads join the shared dedup
            // and byte limit.
            var colors = version < 5 ? null : ModernEquipmentColorVariant.Parse(item, new[] { 0 }.Concat(lodLevels), File);
            var secondaryPayloads = new Dictionary<int, ModernAssetFile>();
            // Up to four entries with levels 0–3. A level must be 0 or an authored LOD and may
            // appear only once. File is called only after the level check passes.
            if (version >= 6) foreach (var sec in ModernEquipmentJson.Array(item, "secondaryMotion", 4)) { ModernEquipmentJson.Fields(sec, "level", "file"); int lvl = ModernEquipmentJson.Integer(sec, "level", 0, 3); if ((lvl != 0 && !lodLevels.Contains(lvl)) || !secondaryPayloads.TryAdd(lvl, File(sec.GetProperty("file"), 1024 * 1024, ".json"))) throw ModernEquipmentJson.Bad("Secondary motion has an absent or duplicate LOD."); }
            bool secondaryRequired = secondaryPayloads.Count != 0;
            // If secondary motion exists, a rigid-only variant must declare rigid-hair-motion-v1.
            // The bound levels must equal the authored LODs plus 0, so LODs {1, 2} need exactly
            // {0, 1, 2}.
            if (secondaryRequired && (!hasSkinned && !capabilities.Contains("rigid-hair-motion-v1") || !secondaryPayloads.Keys.ToHashSet().SetEquals(lodLevels.Append(0)))) throw ModernEquipmentJson.Bad("Secondary motion must bind every authored LOD and declare its exact rigid capability.");
            // Under the rigid-hair capability, a variant with secondary motion cannot mix rigid
            // and skinned components.
            if (secondaryRequired && capabilities.Contains("rigid-hair-motion-v1") && hasSkinned && components.Any(c => c.Mode == ModernEquipmentMode.Rigid)) throw ModernEquipmentJson.Bad("Rigid hair motion does not support mixed rigid/skinned variants.");
            // Needs a skinned component whose slot is exactly "armor" with ordinal comparison,
            // even though slot uniqueness ignores case.
            if (hasArm && !components.Any(c => c.Slot == "armor" && c.Mode == ModernEquipmentMode.Skinned)) throw ModernEquipmentJson.Bad("Arm pose fits require skinned armor.");
            // Variants that have the key must list one or two fits. Variants without it get an
            // empty array.
            var armFits = hasArm ? ModernEquipmentJson.Array(item, "armPoseFits", 2, 1).Select(ReadArmFit).ToArray() : [];
            // Each clip may appear once, compared ordinally.
            if (armFits.Select(f => f.Clip).Distinct(StringComparer.Ordinal).Count() != armFits.Length) throw ModernEquipmentJson.Bad("Duplicate clip in arm pose fits.");
            variants.Add(new(id, body, rigSignature, model, lods.AsReadOnly(), components, motion, effects, colors, new ReadOnlyDictionary<int, ModernAssetFile>(secondaryPayloads)) { ArmPoseFits = Array.AsReadOnly(armFits) });
        }
        // The checks after the loop make each optional capability declared exactly when some
        // variant uses its data.
        if (capabilities.Contains("arm-pose-fit-v1") != variants.Any(v => v.ArmPoseFits.Count != 0)) throw ModernEquipmentJson.Bad("Arm pose fits and capability must be declared together.");
        // Below schema 3 motion is always null and cloth-v1 was already refused, so only schema 3
        // and later can satisfy this.
        if (capabilities.Contains("cloth-v1") != variants.Any(v => v.Motion != null)) throw ModernEquipmentJson.Bad("Equipment motion requires schema 3 or later and an exact cloth capability declaration.");
        if (capabilities.Contains("effects-v1") != variants.Any(v => v.Effects != null)) throw ModernEquipmentJson.Bad("Equipment effects require schema 4 or later and an exact effects capability declaration.");
        if (capabilities.Contains("secondary-motion-v1") != variants.Any(v => v.SecondaryMotion.Count != 0)) throw ModernEquipmentJson.Bad("Secondary motion requires schema 6 and its exact capability declaration.");
        // Rigid-hair motion must match a variant that has secondary motion and only rigid
        // components.
        if (capabilities.Contains("rigid-hair-motion-v1") != variants.Any(v => v.SecondaryMotion.Count != 0 && v.Components.All(c => c.Mode == ModernEquipmentMode.Rigid))) throw ModernEquipmentJson.Bad("Rigid hair motion capability must match an explicitly bound rigid variant.");
        return new() { SchemaVersion = version, AssetId = asset, Revision = revision, RequiredCapabilities = requiredCapabilities.AsReadOnly(), Variants = variants.AsReadOnly() };
    }

    /// <summary>
    /// Reads one clip name with right and left rotations, each a four-component vector.
    /// </summary>
    static ModernArmPoseFit ReadArmFit(JsonElement fit)
    {
        IReadOnlyList<float> Rot(string side)
        {
            var value = ModernEquipmentJson.Vector(fit, side, 4);
            // The squared length must lie within 0.001 of 1. (0, 0, 0, 0.99) gives 0.9801 and is
            // rejected.
            if (Math.Abs(value.Sum(n => (double)n * n) - 1) > 0.001) throw ModernEquipmentJson.Bad("Arm pose fits require unit quaternions.");
            return value;
        }
        ModernEquipmentJson.Fields(fit, "clip", "right", "left");
        return new ModernArmPoseFit(ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(fit, "clip", 256)), Rot("right"), Rot("left"));
    }

    /// <summary>
    /// Builds the components of one variant. The selector set spans all components of the variant,
    /// so each node/primitive pair belongs to at most one component.
    /// </summary>
    static IReadOnlyList<ModernEquipmentComponent> ParseComponents(JsonElement variant, HashSet<string> capabilities, int version, IEnumerable<int> levels)
    {
        var result = new List<ModernEquipmentComponent>();
        var componentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var slots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var selectors = new HashSet<ModernPrimitiveSelector>();
        foreach (var item in ModernEquipmentJson.Array(variant, "components", MaxComponents, 1))
        {
            // Only schema 2 and later allow the "coverage" field.
            if (version >= 2) ModernEquipmentJson.Fields(item, "id", "slot", "mode", "socket", "fit", "hiddenBodyRegions", "meshes", "coverage");
            else ModernEquipmentJson.Fields(item, "id", "slot", "mode", "socket", "fit", "hiddenBodyRegions", "meshes");
            var componentId = ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(item, "id", 256));
            var slot = ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(item, "slot", 256));
            // Component IDs and slots must each be unique within the variant, ignoring case.
            if (!componentIds.Add(componentId) || !slots.Add(slot)) throw ModernEquipmentJson.Bad("Duplicate equipment component ID or slot.");
            var mode = ModernEquipmentJson.Text(item, "mode") switch { "rigid" => ModernEquipmentMode.Rigid, "skinned" => ModernEquipmentMode.Skinned, _ => throw ModernEquipmentJson.Bad("Unsupported equipment attachment mode.") };
            var required = mode == ModernEquipmentMode.Rigid ? "rigid-v1" : "skinned-v1";
            // Each component's mode must have its capability declared, so a skinned part without
            // skinned-v1 fails.
            if (!capabilities.Contains(required)) throw ModernEquipmentJson.Bad($"Equipment uses undeclared capability: {required}");
            var socket = item.GetProperty("socket").ValueKind == JsonValueKind.Null ? null : ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(item, "socket", 256));
            // A rigid component needs a socket, and a skinned one must have a null socket.
            if ((mode == ModernEquipmentMode.Rigid) != (socket != null)) throw ModernEquipmentJson.Bad("Rigid components require a socket; skinned components require null.");
            var fit = ParseFit(item.GetProperty("fit"), mode);
            var hidden = new List<ModernBodyRegion>();
            // Up to ten regions. Any region at all needs body-regions-v1, and a region cannot
            // repeat within a component.
            foreach (var regionElement in ModernEquipmentJson.Array(item, "hiddenBodyRegions", 10, 0))
            {
                var region = ModernEquipmentJson.Region(ModernEquipmentJson.String(regionElement));
                if (!capabilities.Contains("body-regions-v1") || hidden.Contains(region)) throw ModernEquipmentJson.Bad("Undeclared body-region capability or duplicate hidden region.");
                hidden.Add(region);
            }
            var meshes = new List<ModernPrimitiveSelector>();
            foreach (var meshElement in ModernEquipmentJson.Array(item, "meshes", MaxSelectors, 1))
            {
                ModernEquipmentJson.Fields(meshElement, "node", "primitive");
                var nodeName = ModernEquipmentJson.Text(meshElement, "node");
                // Node names containing path separators, or equal to "." or "..", are refused.
                if (nodeName.Contains('/') || nodeName.Contains('\\') || nodeName is "." or "..") throw ModernEquipmentJson.Bad("Unsafe equipment source node name.");
                var selector = new ModernPrimitiveSelector(nodeName, ModernEquipmentJson.Integer(meshElement, "primitive", 0, int.MaxValue));
                // The count check sees the running total across every component of the variant,
                // not just this one.
                if (!selectors.Add(selector) || selectors.Count > MaxSelectors) throw ModernEquipmentJson.Bad("Duplicate equipment primitive ownership or too many selectors.");
                meshes.Add(selector);
            }
            var component = new ModernEquipmentComponent(componentId, slot, mode, socket, fit, hidden.AsReadOnly(), meshes.AsReadOnly());
            // Coverage is checked against this component's meshes and the variant's levels,
            // including 0.
            if (version >= 2) component.Coverage = ModernSurfaceCoverage.Parse(item.GetProperty("coverage"), component.Meshes, levels);
            result.Add(component);
        }
        return result.AsReadOnly();
    }

    /// <summary>
    /// Validates the translation, rotation quaternion and scale of one component fit.
    /// </summary>
    static ModernEquipmentTransform ParseFit(JsonElement item, ModernEquipmentMode mode)
    {
        ModernEquipmentJson.Fields(item, "translation", "rotation", "scale");
        var translation = ModernEquipmentJson.Vector(item, "translation", 3);
        var rotation = ModernEquipmentJson.Vector(item, "rotation", 4);
        var scale = ModernEquipmentJson.Vector(item, "scale", 3);
        double quatLength = rotation.Sum(x => (double)x * x);
        // Each translation axis must be within MaxFitTranslation, the squared quaternion length
        // within 0.001 of 1, and every scale axis greater than 0.
        if (translation.Any(x => Math.Abs(x) > MaxFitTranslation) || Math.Abs(quatLength - 1) > 0.001 || scale.Any(x => x <= 0)) throw ModernEquipmentJson.Bad("Equipment fit requires bounded translation, unit quaternion and positive scale.");
        // Skinned fits must be exact identity: zero translation, unit scale and rotation (0, 0, 0,
        // ±1).
        if (mode == ModernEquipmentMode.Skinned && (translation.Any(x => x != 0) || scale.Any(x => x != 1) || rotation[0] != 0 || rotation[1] != 0 || rotation[2] != 0 || Math.Abs(rotation[3]) != 1)) throw ModernEquipmentJson.Bad("Skinned equipment must author identity fit.");
        return new(translation, rotation, scale);
    }
}

/// <summary>Bounded data-authored visual response to a semantic equipment condition.</summary>
public sealed class ModernEquipmentEffectRule
{
    public string Activation { get; }
    public float Start { get; }
    public float End { get; }
    public float MaxDistance { get; }
    public IReadOnlyList<float> Color { get; }
    public float Intensity { get; }

    /// <summary>
    /// Stores the values exactly as given; any range checks are left to the internal caller that
    /// builds the rule.
    /// </summary>
    internal ModernEquipmentEffectRule(string activation, float start, float end, float maxDistance, IReadOnlyList<float> color, float intensity)
    {
        Activation = activation;
        Start = start;
        End = end;
        MaxDistance = maxDistance;
        Color = color;
        Intensity = intensity;
    }
}

/// <summary>An existing rig socket used as an effect position.</summary>
public sealed class ModernEquipmentEffectAnchor
{
    public string Id { get; }
    public string Component { get; }
    public IReadOnlyList<float> Position { get; }

    /// <summary>
    /// Holds the anchor ID, the name of its owning component and a position list, without checking
    /// them.
    /// </summary>
    internal ModernEquipmentEffectAnchor(string id, string component, IReadOnlyList<float> position)
    {
        Id = id;
        Component = component;
        Position = position;
    }
}

/// <summary>Renderer-owned emissive overlay for exact declared equipment primitives.</summary>
public sealed class ModernEquipmentEmission
{
    public string Id { get; }
    public string Component { get; }
    public IReadOnlyList<ModernPrimitiveSelector> Meshes { get; }
    public ModernEquipmentEffectRule Rule { get; }

    /// <summary>
    /// Ties emission to an ID, a component name and the selected primitives, with one rule deciding
    /// when it shows.
    /// </summary>
    internal ModernEquipmentEmission(string id, string component, IReadOnlyList<ModernPrimitiveSelector> meshes, ModernEquipmentEffectRule rule)
    {
        Id = id;
        Component = component;
        Meshes = meshes;
        Rule = rule;
    }
}

/// <summary>Local visual light attached to one declared rig anchor.</summary>
public sealed class ModernEquipmentLight
{
    public string Id { get; }
    public string Anchor { get; }
    public float Radius { get; }
    public ModernEquipmentEffectRule Rule { get; }

    /// <summary>
    /// The anchor is stored as an ID string and is not resolved against any anchor list here.
    /// </summary>
    internal ModernEquipmentLight(string id, string anchor, float radius, ModernEquipmentEffectRule rule)
    {
        Id = id;
        Anchor = anchor;
        Radius = radius;
        Rule = rule;
    }
}

/// <summary>Temporal cosmetic ribbon between two declared anchors.</summary>
public sealed class ModernEquipmentTrail
{
    public string Id { get; }
    public string BaseAnchor { get; }
    public string TipAnchor { get; }
    public float Lifetime { get; }
    public ModernEquipmentEffectRule Rule { get; }

    /// <summary>
    /// Stores the base and tip anchor IDs, the lifetime and the rule as given.
    /// </summary>
    internal ModernEquipmentTrail(string id, string baseAnchor, string tipAnchor, float lifetime, ModernEquipmentEffectRule rule)
    {
        Id = id;
        BaseAnchor = baseAnchor;
        TipAnchor = tipAnchor;
        Lifetime = lifetime;
        Rule = rule;
    }
}
