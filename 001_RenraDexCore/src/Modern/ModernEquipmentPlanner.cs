/*
 * Builds an equipment plan for one body by checking each piece in turn and collecting the accepted
 * pieces, the union of body regions they hide, and vertex totals. Plan walks the input once and
 * throws InvalidDataException at the first bad piece, so a plan is returned only when every piece
 * passed. PlanAtLod runs Plan with the default budget and then stamps a geometry LOD on the
 * result. The budget limits the body and each piece separately, while the summed count is only
 * reported.
 */
using System.Collections.Frozen;

namespace RenraDex.Core.Modern;

public sealed record ModernPlannedEquipment(string AssetId, string Slot,
    ModernEquipmentMode Mode, string? Socket, string? Joint, int Lod0Vertices,
    IReadOnlyList<ModernBodyRegion> HiddenBodyRegions);

public sealed record ModernEquipmentPlan(string BodyAssetId, string BodyProfile,
    IReadOnlyList<ModernPlannedEquipment> Pieces,
    IReadOnlyList<ModernBodyRegion> HiddenBodyRegions,
    int Lod0Vertices, int VertexBudget)
{
    public int GeometryLod { get; init; }

    /// <summary>
    /// Alias of the summed LOD0 count of the body plus every piece, not the count of a single
    /// model.
    /// </summary>
    public int Vertices => Lod0Vertices;

    /// <summary>
    /// Largest single LOD0 count among the body and its pieces; for a 12000-vertex body with pieces
    /// of 8000 and 30000 this is 30000, while Lod0Vertices is 50000.
    /// </summary>
    public int MaximumModelVertices { get; init; }
}

/// <summary>
/// Selects up to 128 equipment pieces for a body and checks each against the body's
/// fit profile, rig signature, declared sockets and per-model vertex budget.
/// </summary>
public static class ModernEquipmentPlanner
{
    public const int DefaultVertexBudget = 40_000;
    public const int MaxPieces = 128;

    public static ModernEquipmentPlan PlanAtLod(ModernAssetManifest body, int bodyVertices, IEnumerable<ModernEquipmentPiece> pieces, int lod)
    {
        // Only levels 0 to 3 are accepted; the LOD is recorded on the plan and does not change the
        // vertex figures, which stay LOD0.
        if (lod is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(lod));
        return Plan(body, bodyVertices, pieces) with { GeometryLod = lod };
    }

    public static ModernEquipmentPlan Plan(ModernAssetManifest body, int bodyLod0Vertices, IEnumerable<ModernEquipmentPiece> pieces, int vertexBudget = DefaultVertexBudget)
    {
        if (body is null || string.IsNullOrEmpty(body.BodyProfile)) throw Invalid("The body must declare its modular body profile.");
        if (pieces is null || bodyLod0Vertices <= 0 || vertexBudget <= 0 || bodyLod0Vertices > vertexBudget) throw Invalid("Invalid collection, body vertex count, or per-model budget.");
        // The running total is a long so the overflow test below can compare against int.MaxValue
        // before the final cast to int.
        long aggregate = bodyLod0Vertices; int maximum = bodyLod0Vertices;
        var slots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var selected = new List<ModernPlannedEquipment>(); var hidden = new SortedSet<ModernBodyRegion>();
        foreach (var piece in pieces)
        {
            // The count is checked before a piece is handled, so the 129th piece throws rather
            // than being dropped.
            if (selected.Count >= MaxPieces || piece is null) throw Invalid("Too many equipment pieces or a null piece.");
            Identifier(piece.AssetId); Identifier(piece.Slot);
            // Slots compare case-insensitively, so "Head" and "head" count as the same slot.
            if (!slots.Add(piece.Slot)) throw Invalid("An equipment slot is occupied more than once.");
            if (!string.Equals(piece.BodyProfile, body.BodyProfile, StringComparison.Ordinal)) throw Invalid("Equipment does not match the body's fit profile.");
            if (piece.Lod0Vertices <= 0 || piece.Lod0Vertices > vertexBudget) throw Invalid("Equipment part exceeds the per-model vertex budget or has an invalid count.");
            if (aggregate + piece.Lod0Vertices > int.MaxValue) throw Invalid("Aggregate diagnostic vertex count overflows.");
            string? joint = null;
            switch (piece.Mode)
            {
                case ModernEquipmentMode.Skinned:
                    if (!string.Equals(piece.RigSignature, body.Rig.Signature, StringComparison.Ordinal)) throw Invalid("Skinned equipment must match the body's exact rig signature.");
                    if (piece.Socket is not null) throw Invalid("Skinned equipment cannot also select a rigid socket.");
                    break;
                case ModernEquipmentMode.Rigid:
                    // The socket name must exist in the body's declared socket table; the joint of
                    // that declared socket is copied onto the planned piece.
                    if (piece.Socket is null || !body.Sockets.TryGetValue(piece.Socket, out var declared)) throw Invalid("Rigid equipment requires an exact declared socket.");
                    joint = declared.Joint;
                    break;
                default: throw Invalid("Unknown equipment attachment mode.");
            }
            // Each piece may list at most 10 regions; duplicates collapse in the sorted set, so
            // the stored mask is ordered and unique.
            if (piece.HiddenBodyRegions is null || piece.HiddenBodyRegions.Count > 10) throw Invalid("Invalid body-region mask.");
            var pieceHidden = new SortedSet<ModernBodyRegion>();
            foreach (var region in piece.HiddenBodyRegions) { if (!Enum.IsDefined(region)) throw Invalid("Unknown hidden body region."); pieceHidden.Add(region); }
            hidden.UnionWith(pieceHidden); aggregate += piece.Lod0Vertices;
            maximum = Math.Max(maximum, piece.Lod0Vertices);
            selected.Add(new(piece.AssetId, piece.Slot, piece.Mode, piece.Socket, joint, piece.Lod0Vertices,
                Array.AsReadOnly(pieceHidden.ToArray())));
        }
        return new(body.AssetId, body.BodyProfile, selected.AsReadOnly(), Array.AsReadOnly(hidden.ToArray()), (int)aggregate, vertexBudget){MaximumModelVertices=maximum};
    }

    private static InvalidDataException Invalid(string message) => new(message);
    private static void Identifier(string value)
    {
        // Identifiers must be 1 to 128 characters of ASCII letters, digits, underscore, hyphen,
        // dot or slash.
        if (string.IsNullOrEmpty(value) || value.Length > 128 || value.Any(c => char.IsAsciiLetterOrDigit(c) is false && c is not ('_' or '-' or '.' or '/')))
            throw Invalid("Invalid equipment asset or slot identifier.");
    }
}
