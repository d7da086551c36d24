
/*
 * Immutable value record reporting a cloth projection's convergence, material pass counts, solver
 * metrics and maximum edge penetration.
 */
namespace RenraDex.Game.Rendering.Cloth;

public readonly record struct ClothAuthoringProjectionResult(
    bool Converged,
    int MaterialPasses,
    int InitialMaterialPasses,
    int MaximumMaterialPasses,
    ClothSolverMetrics Metrics,
    float MaxEdgePenetration);
