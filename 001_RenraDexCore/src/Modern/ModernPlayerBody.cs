/*
 * Immutable records carrying a player body's asset description, keyed by its legacy body number,
 * plus per-slot item data with colour values.
 */
using System.Collections.ObjectModel;

namespace RenraDex.Core.Modern;

public sealed record ModernPlayerBody(
    uint LegacyBody,
    string AssetId,
    string Revision,
    string Profile,
    ModernAssetFile Manifest,
    float Scale,
    float YawDegrees,
    IReadOnlyList<uint> Defaults,
    IReadOnlyDictionary<ushort, IReadOnlyList<uint>> HairStyles,
    IReadOnlyList<uint> WeaponFamilies)
{
    public bool UseBodyForUnmappedHair { get; init; }
    /// <summary>
    /// Defaults to an empty read-only map, so the property is not null when an initializer omits
    /// it.
    /// </summary>
    public IReadOnlyDictionary<ushort, ushort> HairColors { get; init; } =
        new ReadOnlyDictionary<ushort, ushort>(new Dictionary<ushort, ushort>());
}

public sealed record ModernPlayerItem(
    uint ItemId,
    byte Slot,
    IReadOnlyList<ushort> Colors);
