/*
 * Positional record grouping one equipment piece's asset, slot, mode, body and rig fit, and hidden
 * regions.
 */
namespace RenraDex.Core.Modern;

public sealed record ModernEquipmentPiece(string AssetId, string Slot, ModernEquipmentMode Mode,
    string BodyProfile, string RigSignature, string Socket, int Lod0Vertices,
    IReadOnlyList<ModernBodyRegion> HiddenBodyRegions);
