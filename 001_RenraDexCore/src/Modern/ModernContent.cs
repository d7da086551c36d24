/*
 * Declares immutable records for modern content: coordinate conventions, a runtime adapter
 * contract, capability flags, joint sockets and animation bindings that nest further bindings.
 */
using System.Collections.Generic;

namespace RenraDex.Core.Modern;

public sealed record ModernCoordinates(string Units, string Up, string Forward);

public sealed record ModernRuntimeContract(string Adapter, bool PreserveSkinAncestorTransforms);

public sealed record ModernJumpPhases(float Takeoff, float Apex, float Landing, float Recovery);

/// <summary>
/// A binding can hold other bindings in Variants, RunningVariants and Sequence, so bindings can
/// nest to any depth.
/// </summary>
public sealed record ModernAnimationBinding(
    string Clip,
    bool Loop,
    float Speed)
{
    /// <summary>
    /// A null SpeedDiagonal or JumpTiming means the value is unset; they can only be given in an
    /// object initializer after the positional Clip, Loop and Speed.
    /// </summary>
    public float? SpeedDiagonal { get; init; }
    public ModernJumpPhases? JumpTiming { get; init; }
    public string? VariantGroup { get; init; }
    /// <summary>
    /// These lists default to empty arrays, so readers can enumerate them without null checks when
    /// an initializer leaves them out.
    /// </summary>
    public IReadOnlyList<ModernAnimationBinding> Variants { get; init; } = System.Array.Empty<ModernAnimationBinding>();
    public IReadOnlyList<ModernAnimationBinding> RunningVariants { get; init; } = System.Array.Empty<ModernAnimationBinding>();
    public IReadOnlyList<ModernAnimationBinding> Sequence { get; init; } = System.Array.Empty<ModernAnimationBinding>();
}

public readonly record struct ModernAnimationSelection(
    ModernAnimationBinding Binding,
    bool UsesAppearanceTuning);

public sealed record ModernCapabilities(bool Cloth, bool Hair, bool Lod);

public sealed record ModernSocket(
    string Joint,
    IReadOnlyList<float> Translation,
    IReadOnlyList<float> Rotation,
    IReadOnlyList<float> Scale);
