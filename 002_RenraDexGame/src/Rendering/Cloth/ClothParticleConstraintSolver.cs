/*
 * Holds configuration for a cloth particle constraint solver as two immutable records with
 * init-only properties and defaults, plus a struct reporting the outcome of one solve.
 */
namespace RenraDex.Game.Rendering.Cloth;

/// <summary>
/// Shares the sweep, iteration-cap, strain-limit and edge-capsule fields of the settings record and
/// adds bend model, envelope and floor options; as a record it compares by value and can be varied
/// with a with expression.
/// </summary>
public sealed record ClothSolverProfile
{
    public int MaterialSweepsPerContact { get; init; } = 1;

    public int MaximumIterations { get; init; } = 8;

    public ClothBendModel BendModel { get; init; }

    public float StrainLimitRatio { get; init; }

    public int StrainLimitPasses { get; init; }

    public bool EdgeCapsuleCollision { get; init; }

    public bool EdgeCapsuleUnion { get; init; }

    public bool AllowEmbeddedAnchors { get; init; }

    /// <summary>
    /// Unset, the envelope uses 0.8 scale and 0.6 maximum distance, and floor collision is on while
    /// fine floor collision stays off.
    /// </summary>
    public float EnvelopeScale { get; init; } = 0.8f;

    public float EnvelopeMaxDistance { get; init; } = 0.6f;

    public bool FloorCollision { get; init; } = true;

    public bool FineFloorCollision { get; init; }
}

public sealed record ClothSolverSettings
{
    public int MaterialSweepsPerContact { get; init; } = 1;

    /// <summary>
    /// Defaults to 3 iterations beneath a MaximumIterations default of 8, with adaptive iterations
    /// off unless set.
    /// </summary>
    public int Iterations { get; init; } = 3;

    public bool EnableAdaptiveIterations { get; init; }

    public int MaximumIterations { get; init; } = 8;

    public float StrainLimitRatio { get; init; }

    public int StrainLimitPasses { get; init; }

    public bool EdgeCapsuleCollision { get; init; }

    public bool EdgeCapsuleUnion { get; init; }

    public bool AllowEmbeddedAnchors { get; init; }

    public float StrainRatioTolerance { get; init; } = 0.00001f;

    public float ConstraintTolerance { get; init; } = 0.000001f;

    public float DampingRate { get; init; } = 1.5f;

    public float DragRate { get; init; } = 0.8f;

    public float CollisionThickness { get; init; } = 0.004f;

    public float Friction { get; init; } = 0.15f;

    public float MaxSpeed { get; init; } = 8f;

    public float SoftPinCompliance { get; init; } = 0.0001f;
}

/// <summary>
///     Compact immutable completion state for one constraint solve.
/// </summary>
public readonly record struct ClothSolverMetrics(
    long Steps,
    bool IsFinite,
    int NonFiniteCount,
    int DistanceConstraintCount,
    int TetherCount,
    int CollisionContacts,
    int PinnedInsideColliderCount,
    float MaxStretchRatio,
    float MaxPenetration,
    float MaxSpeed);
