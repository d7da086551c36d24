/*
 * Immutable record structs that carry a cloth sub-step's continuous surface test results: the
 * contact found, a side-aware correction witness, a trajectory certificate and the displacements
 * at the contact instant. SurfaceContact is the only one with behavior.
 */
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

/// <summary>
/// One continuous exterior impact within a sub-step.
/// </summary>
internal readonly record struct SurfaceContact(
    SurfaceSweepState State,
    int Face,
    float Time,
    Vector3 Normal,
    Vector3 Barycentric,
    float EdgeT,
    int Iterations)
{
    /// <summary>
    /// Callers call this when they need a settled contact. Any state other than Miss or Hit throws,
    /// and the message reports that state with its face and time.
    /// </summary>
    public void RequireResolvedExterior()
    {
        if (State != SurfaceSweepState.Miss && State != SurfaceSweepState.Hit)
        {
            throw new ClothContactRejectedException(
                $"Surface contact requires resolution: {State}, face {Face}, time {Time}");
        }
    }
}

/// <summary>
/// Signed side-aware expansion witness.
/// </summary>
internal readonly record struct SurfaceResponseWitness(
    int Face,
    float Time,
    float EdgeT,
    float SignedSide,
    float Distance,
    float CorrectionDepth,
    Vector3 Direction,
    Vector3 TotalDeltaA,
    Vector3 TotalDeltaB);

/// <summary>
/// Sweep outcome for a trajectory, with the largest sampled constraint depth and the interval
/// count.
/// </summary>
internal readonly record struct SurfaceTrajectoryCertificate(
    SurfaceSweepState State,
    int Face,
    float Time,
    float MaximumSampledConstraintDepth,
    int Intervals);

/// <summary>
/// Material displacements at the contact instant.
/// </summary>
internal readonly record struct SurfaceProjection(
    SurfaceContact Contact,
    Vector3 DeltaA,
    Vector3 DeltaB,
    Vector3 Normal,
    Vector3 SurfaceVelocity);
