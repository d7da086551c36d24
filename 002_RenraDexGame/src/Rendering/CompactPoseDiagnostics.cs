/*
 * Immutable counts and byte totals reported by compact pose evaluation.
 */
namespace RenraDex.Game.Rendering;

public sealed record CompactPoseDiagnostics(int InputVertices, int RenderVertices, long CachePoseBytes,
    long PoseBytes, long Evaluations, long EvaluatedInputVertices, long EvaluatedHairVertices);
