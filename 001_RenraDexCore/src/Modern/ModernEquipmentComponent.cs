namespace RenraDex.Core.Modern;

/// <summary>One attachable part of an equipment variant: its slot, mode, socket, fit and owned primitives.</summary>
public sealed class ModernEquipmentComponent
{
    internal ModernEquipmentComponent(string id, string slot, ModernEquipmentMode mode, string? socket,
        ModernEquipmentTransform fit, IReadOnlyList<ModernBodyRegion> hiddenBodyRegions,
        IReadOnlyList<ModernPrimitiveSelector> meshes)
    {
        Id = id;
        Slot = slot;
        Mode = mode;
        Socket = socket;
        Fit = fit;
        HiddenBodyRegions = hiddenBodyRegions;
        Meshes = meshes;
    }

    public string Id { get; }
    public string Slot { get; }
    public ModernEquipmentMode Mode { get; }
    /// <summary>Rig socket of a rigid component; null for skinned ones.</summary>
    public string? Socket { get; }
    /// <summary>Socket-local fit; identity for skinned components.</summary>
    public ModernEquipmentTransform Fit { get; }
    public IReadOnlyList<ModernBodyRegion> HiddenBodyRegions { get; }
    public IReadOnlyList<ModernPrimitiveSelector> Meshes { get; }
    /// <summary>Surface coverage (schema 2 and later); empty before that.</summary>
    public ModernSurfaceCoverage Coverage { get; internal set; } = ModernSurfaceCoverage.Empty;
}

/// <summary>Translation (3), rotation quaternion x,y,z,w (4) and scale (3) of a component fit.</summary>
public sealed record ModernEquipmentTransform(IReadOnlyList<float> Translation, IReadOnlyList<float> Rotation, IReadOnlyList<float> Scale);

/// <summary>An authored level of detail (1 to 3) or a per-level payload file.</summary>
public sealed record ModernEquipmentLod(int Level, ModernAssetFile File);

/// <summary>Upper-arm rotations (unit quaternions x,y,z,w) applied while the named clip plays.</summary>
public sealed record ModernArmPoseFit(string Clip, IReadOnlyList<float> Right, IReadOnlyList<float> Left);
