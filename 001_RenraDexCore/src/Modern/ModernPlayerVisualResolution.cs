/*
 * Pairs a resolved body with its item ids.
 */
namespace RenraDex.Core.Modern;

public sealed record ModernPlayerVisualResolution(
    ModernPlayerBody? Body,
    IReadOnlyList<uint> ItemIds,
    string Reason)
{
    /// <summary>
    /// Built once from ItemIds at construction.
    /// </summary>
    public IReadOnlyList<ModernEquipmentItem> EquipmentItems { get; init; } = Array.AsReadOnly(ItemIds
        .Select(id => new ModernEquipmentItem(id))
        .ToArray());

    /// <summary>
    /// A non-empty Reason blocks readiness.
    /// </summary>
    public bool Ready => Body is not null && Reason.Length == 0;
}
