/*
 * Holds one equipment variant's asset files, detail levels, components and color options, and
 * decides which color requests it accepts. SupportsColor and GetColorVariant share one rule: no
 * color, or color 0 when no color list was given, means the default with no variant record.
 */
using System.Numerics;

namespace RenraDex.Core.Modern;

public sealed class ModernEquipmentVariant
{
    /// <summary>
    /// True whenever a list was passed, even an empty one, which then rejects color 0.
    /// </summary>
    private readonly bool _explicitColors;

    internal ModernEquipmentVariant(string id, string bodyProfile, string rigSignature, ModernAssetFile model,
        IReadOnlyList<ModernEquipmentLod> lods, IReadOnlyList<ModernEquipmentComponent> components,
        ModernAssetFile? motion = null, ModernAssetFile? effects = null,
        IReadOnlyList<ModernEquipmentColorVariant>? colorVariants = null,
        IReadOnlyDictionary<int, ModernAssetFile>? secondaryMotion = null)
    {
        Id = id;
        BodyProfile = bodyProfile;
        RigSignature = rigSignature;
        Model = model;
        Lods = lods;
        Components = components;
        Motion = motion;
        Effects = effects;
        _explicitColors = colorVariants != null;
        ColorVariants = colorVariants ?? [];
        SecondaryMotion = secondaryMotion ?? new Dictionary<int, ModernAssetFile>();
    }
    public string Id { get; }
    public string BodyProfile { get; }
    public string RigSignature { get; }
    public ModernAssetFile Model { get; }
    public ModernAssetFile? Motion { get; }
    public ModernAssetFile? Effects { get; }
    public IReadOnlyDictionary<int, ModernAssetFile> SecondaryMotion { get; }
    public IReadOnlyList<ModernEquipmentLod> Lods { get; }
    public IReadOnlyList<ModernEquipmentComponent> Components { get; }
    public IReadOnlyList<ModernEquipmentColorVariant> ColorVariants { get; }
    public IReadOnlyList<ModernArmPoseFit> ArmPoseFits { get; internal init; } = Array.Empty<ModernArmPoseFit>();

    /// <summary>
    /// Example: with no list given, SupportsColor(0) is true; with colors 3 and 5 listed, 0 is
    /// false and 5 is true.
    /// </summary>
    public bool SupportsColor(ushort? color)
        => !color.HasValue || (!_explicitColors && color.Value == 0) || ColorVariants.Any(v => v.Color == color.Value);

    public ModernEquipmentColorVariant? GetColorVariant(ushort? color)
    {
        if (!color.HasValue || (!_explicitColors && color.Value == 0)) return null;
        // Throws for any color SupportsColor rejects, so checking SupportsColor first avoids the
        // exception.
        return ColorVariants.FirstOrDefault(v => v.Color == color.Value)
            ?? throw new InvalidDataException($"legacy: unsupported equipment color {color} for {BodyProfile}");
    }
}
