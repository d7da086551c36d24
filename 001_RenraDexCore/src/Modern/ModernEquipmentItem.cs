namespace RenraDex.Core.Modern;

/// <summary>
/// One resolved equipment selection: the item, its authored color (null draws the default model),
/// the normal variant to fall back on and the hand it attaches to (0 means its own slot).
/// </summary>
public sealed record ModernEquipmentItem(uint ItemId, ushort? Color = null)
{
    /// <summary>0 for the item's own slot, Shield for a weapon drawn in the off hand.</summary>
    public byte AttachmentSlot { get; init; }

    /// <summary>Normal (uncolored) family variant drawn when the colored one is not authored.</summary>
    public uint? NormalFallbackItemId { get; init; }
}
