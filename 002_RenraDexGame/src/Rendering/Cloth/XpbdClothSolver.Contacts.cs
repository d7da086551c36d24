/*
 * Advances the cloth with capsule and floor collisions, and restores the whole step when a
 * triangle surface rejects it. Step takes a snapshot of positions, velocities and normals, runs
 * StepCore, and on ClothContactRejectedException copies the snapshot back before rethrowing.
 * Particle contacts try a swept test from sweptStarts before a discrete projection. Edge contacts
 * first refresh a per-edge cached candidate set with EnsureEdgeBroadphase, which also stores each
 * edge's sweep start per capsule, and then walk it with NextEdgeCandidate. sweptStarts uses a
 * stride of the prepared capsule count, while the per-edge arrays use a stride of capsuleCapacity.
 */
using System;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

public sealed partial class XpbdClothSolver
{
    /// <summary>
    /// Advances the cloth one fixed step toward the animated targets, colliding with the capsules
    /// (swept from <paramref name="previousColliders"/>) and the floor. With a triangle surface,
    /// a step the surface rejects is rolled back, its positions kept in SurfaceRejectedPositions,
    /// and the rejection rethrown.
    /// </summary>
    public void Step(float fixedDt, ReadOnlySpan<Vector3> animatedTargets, ReadOnlySpan<ClothCapsule> colliders,
        Vector3 gravity, Vector3 wind, float floorY, ReadOnlySpan<ClothCapsule> previousColliders = default)
    {
        // Without surfaces there is nothing that can reject the step, so no snapshot is taken and
        // any exception passes through untouched.
        if (triangleSurfaces.Length == 0)
        {
            StepCore(fixedDt, animatedTargets, colliders, gravity, wind, floorY, previousColliders);
            return;
        }
        // The snapshot is taken before the budgets open, so a rollback returns to exactly the
        // pre-step state.
        positions.CopyTo(surfaceRollbackPositions, 0);
        velocities.CopyTo(surfaceRollbackVelocities, 0);
        normals.CopyTo(surfaceRollbackNormals, 0);
        foreach (var surface in triangleSurfaces) surface.BeginStepBudget();
        try
        {
            StepCore(fixedDt, animatedTargets, colliders, gravity, wind, floorY, previousColliders);
            // The residual and the cleared rejected flag are recorded only when the whole step
            // succeeds.
            MaxTriangleSurfaceResidual = MeasureTriangleResidual();
            HasSurfaceRejectedState = false;
        }
        catch (ClothContactRejectedException)
        {
            // The rejected positions are copied out before the snapshot overwrites them, so they
            // stay available for inspection.
            positions.CopyTo(surfaceRejectedPositions, 0);
            HasSurfaceRejectedState = true;
            surfaceRollbackPositions.CopyTo(positions, 0);
            // previous is reset to the same snapshot as positions, so after rollback the two
            // agree.
            surfaceRollbackPositions.CopyTo(previous, 0);
            surfaceRollbackVelocities.CopyTo(velocities, 0);
            surfaceRollbackNormals.CopyTo(normals, 0);
            throw;
        }
        finally
        {
            foreach (var surface in triangleSurfaces) surface.EndStepBudget();
        }
    }

    /// <summary>
    /// Rejects any capsule with a non-finite point or axis, or a negative or NaN radius.
    /// </summary>
    private static void ValidateCapsules(ReadOnlySpan<ClothCapsule> capsules)
    {
        foreach (var c in capsules)
            if (!Finite(c.A) || !Finite(c.B) || !Finite(c.AxisU) || !float.IsFinite(c.Radius) || c.Radius < 0f ||
                !float.IsFinite(c.RadiusU) || c.RadiusU < 0f || !float.IsFinite(c.RadiusV) || c.RadiusV < 0f)
                throw new ArgumentException("Capsules must be finite with nonnegative radii.");
    }

    /// <summary>
    /// Pushes particle <paramref name="i"/> out of every enabled capsule, first along its swept
    /// path from the transported previous position, then by discrete projection, and up onto the
    /// floor; returns the number of contacts applied.
    /// </summary>
    private int ProjectContacts(int i, ReadOnlySpan<PreparedCapsule> prepared, float floorY, float invDt)
    {
        // Particles with zero inverse mass are pinned and never get a contact.
        if (inverseMass[i] == 0) return 0;
        int corrections = 0;
        for (int c = 0; c < prepared.Length; c++)
        {
            ref readonly PreparedCapsule cap = ref prepared[c];
            if (!cap.Capsule.Enabled) continue;
            Vector3 start = sweptStarts[i * prepared.Length + c];
            // Skips capsules whose bounds miss the segment from the sweep start to the current
            // position.
            if (cap.OutsideSegmentBounds(start, positions[i])) continue;
            Vector3 projected = positions[i], normal = Vector3.Zero;
            // The sweep runs only for continuous capsules. A miss falls back to the discrete tests
            // below.
            bool hit = cap.Capsule.ContinuousCollision && SweepCapsule(start, positions[i], cap, out projected, out normal, out _);
            if (!hit)
            {
                if (cap.HasEllipse) hit = cap.Ellipse.ProjectPoint(positions[i], out projected, out normal);
                else
                {
                    // Round capsule: the point is pushed to the closest axis point plus the radius
                    // along the outward direction. For example, with radius 0.5, a particle 0.3
                    // from the axis moves out to 0.5. A zero-length delta has no direction, so a
                    // fallback normal is used. projected is computed even on a miss but is
                    // discarded at the continue.
                    Vector3 closest = cap.Closest(positions[i]), delta = positions[i] - closest; float length = delta.Length();
                    hit = length < cap.Radius;
                    normal = length > Epsilon ? delta / length : CapsuleFallback(cap.Capsule);
                    projected = closest + normal * cap.Radius;
                }
            }
            if (!hit) continue;
            positions[i] = projected; contactNormals[i] += normal;
            // The velocity added is the gap between the sweep start and previous[i], divided by
            // the step. Normals, velocities and counts accumulate across all contacts of the
            // particle.
            contactVelocities[i] += (start - previous[i]) * invDt; contactCounts[i]++;
            corrections++;
        }
        // The floor is a hard clamp and counts as one more contact with an upward normal.
        if (positions[i].Y < floorY)
        {
            positions[i].Y = floorY; contactNormals[i] += Vector3.Up; contactCounts[i]++;
            corrections++;
        }
        return corrections;
    }

    /// <summary>Deepest remaining overlap of particle <paramref name="i"/> with a capsule or the floor; 0 when clear.</summary>
    private float Penetration(int i, ReadOnlySpan<PreparedCapsule> prepared, float floorY)
    {
        Vector3 p = positions[i];
        // The floor term seeds the maximum. For example, floorY 0 and p.Y -0.2 give 0.2; a point
        // above the floor gives 0.
        float deepest = MathF.Max(0f, floorY - p.Y);
        foreach (ref readonly PreparedCapsule cap in prepared)
        {
            if (!cap.Capsule.Enabled || cap.OutsidePointBounds(p)) continue;
            // A negative depth means the point is clear; non-finite depths are dropped rather than
            // letting them poison the maximum.
            float depth = cap.HasEllipse ? -cap.Ellipse.PointGap(p) : cap.Radius - (p - cap.Closest(p)).Length();
            if (float.IsFinite(depth)) deepest = MathF.Max(deepest, depth);
        }
        return deepest;
    }

    /// <summary>Pushes each material edge out of the capsules it sweeps into or overlaps.</summary>
    private int ProjectEdgeContacts(ReadOnlySpan<PreparedCapsule> prepared, float invDt)
    {
        int corrections = 0;
        for (int e = 0; e < distances.Length; e++)
        {
            var edge = distances[e];
            // Skips edges that do not measure stretch, degenerate edges and fully pinned edges.
            if (!edge.MeasureStretch || edge.A == edge.B || inverseMass[edge.A] + inverseMass[edge.B] == 0) continue;
            // The broadphase must be refreshed before NextEdgeCandidate reads this edge's masks.
            EnsureEdgeBroadphase(e, edge, prepared);
            for (int c = 0; ; c++)
            {
                // The loop ends only once the returned index reaches prepared.Length. The loop's
                // c++ resumes the search just after the candidate handled.
                c = NextEdgeCandidate(e, c, prepared.Length);
                if (c >= prepared.Length) break;
                // Short-circuiting applies the contact only for positive depth, and counts it only
                // if ApplyOrderedEdgeContact reports success.
                if (EdgeContact(e, edge, c, prepared, out float t, out var normal, out float depth) && depth > 0f &&
                    ApplyOrderedEdgeContact(edge, c, prepared, t, normal, depth, invDt))
                    corrections++;
            }
        }
        return corrections;
    }

    /// <summary>Deepest discrete edge-capsule overlap left after the step.</summary>
    private float MeasureEdgePenetration(ReadOnlySpan<PreparedCapsule> prepared)
    {
        float deepest = 0f;
        for (int e = 0; e < distances.Length; e++)
        {
            var edge = distances[e];
            // Unlike projection, measurement does not skip pinned edges; it skips covered
            // kinematic edges instead.
            if (!edge.MeasureStretch || edge.A == edge.B || CoveredKinematicEdge(edge.A, edge.B)) continue;
            EnsureEdgeBroadphase(e, edge, prepared);
            for (int c = 0; ; c++)
            {
                c = NextEdgeCandidate(e, c, prepared.Length);
                if (c >= prepared.Length) break;
                if (EdgeContact(e, edge, c, prepared, out _, out _, out float depth, out _, EdgeContactMode.Discrete))
                    deepest = MathF.Max(deepest, depth);
            }
        }
        return deepest;
    }

    /// <summary>
    /// Keeps, per edge, the capsules whose bounds meet the edge's padded box over its swept and
    /// current positions, and the edge's sweep start against each; rebuilt when an endpoint
    /// leaves the box.
    /// </summary>
    private void EnsureEdgeBroadphase(int e, ClothDistanceConstraint edge, ReadOnlySpan<PreparedCapsule> capsules)
    {
        Vector3 a = positions[edge.A], b = positions[edge.B];
        // The cached set stays valid while both endpoints remain inside the padded box.
        if (edgeBroadphaseValid[e] && Inside(a, edgeBroadphaseMinimum[e], edgeBroadphaseMaximum[e]) &&
            Inside(b, edgeBroadphaseMinimum[e], edgeBroadphaseMaximum[e])) return;
        // The box spans both current endpoints and the swept-start extents of both particles,
        // padded on every axis.
        Vector3 min = Vector3.Min(Vector3.Min(a, b), Vector3.Min(sweptStartMinimum[edge.A], sweptStartMinimum[edge.B]));
        Vector3 max = Vector3.Max(Vector3.Max(a, b), Vector3.Max(sweptStartMaximum[edge.A], sweptStartMaximum[edge.B]));
        min -= new Vector3(EdgeBroadphasePadding); max += new Vector3(EdgeBroadphasePadding);
        edgeBroadphaseMinimum[e] = min; edgeBroadphaseMaximum[e] = max; edgeBroadphaseValid[e] = true;
        // Each edge owns edgeCandidateWords ulongs of bits, cleared before rebuilding. For
        // example, capsule 70 sets bit 6 of word 1.
        int words = e * edgeCandidateWords;
        Array.Clear(edgeCandidateMasks, words, edgeCandidateWords);
        for (int c = 0; c < capsules.Length; c++)
        {
            bool candidate = capsules[c].Capsule.Enabled && !capsules[c].OutsideSegmentBounds(min, max);
            edgeCapsuleCandidates[e * capsuleCapacity + c] = candidate;
            if (!candidate) continue;
            edgeCandidateMasks[words + c / 64] |= 1UL << (c % 64);
            // A sweep start is computed only once per edge and capsule, while its Valid flag is
            // unset. A box rebuild does not recompute it.
            if (edgeSweepStarts.Length == 0 || edgeSweepStarts[e * capsuleCapacity + c].Valid) continue;
            Vector3 startA = sweptStarts[edge.A * capsules.Length + c], startB = sweptStarts[edge.B * capsules.Length + c];
            // The radial gap at the start positions gives the start distance and normal. Center is
            // the point on the edge less that gap, and a fallback normal covers zero distance.
            Vector3 radial = EdgeCapsuleDelta(startA, startB, capsules[c], out float edgeT);
            float distance = radial.Length();
            edgeSweepStarts[e * capsuleCapacity + c] = new EdgeSweepStart
            {
                Radial = radial, Distance = distance, EdgeT = edgeT, Valid = true,
                Normal = distance > Epsilon ? radial / distance : EdgeContactFallback(startB - startA, capsules[c]),
                Center = Vector3.Lerp(startA, startB, edgeT) - radial
            };
        }
    }

    /// <summary>
    /// Edge-capsule contact: a swept hit along the edge's path from its transported start, or,
    /// failing that, a discrete overlap at the current positions (time 1).
    /// </summary>
    private bool EdgeContact(int edgeIndex, ClothDistanceConstraint edge, int capsule, ReadOnlySpan<PreparedCapsule> capsules,
        out float t, out Vector3 normal, out float depth, out float time, EdgeContactMode mode)
    {
        // Outputs are defaulted, so every false return leaves zero values and time 1.
        t = 0f; normal = Vector3.Zero; depth = 0f; time = 1f;
        ref readonly PreparedCapsule cap = ref capsules[capsule];
        if (!cap.Capsule.Enabled) return false;
        Vector3 a = positions[edge.A], b = positions[edge.B];
        // The sweep needs a non-discrete mode, a continuous capsule and allocated sweep starts.
        if (mode != EdgeContactMode.Discrete && cap.Capsule.ContinuousCollision && edgeSweepStarts.Length != 0)
        {
            Vector3 startA = sweptStarts[edge.A * capsules.Length + capsule], startB = sweptStarts[edge.B * capsules.Length + capsule];
            bool swept = cap.HasEllipse
                ? cap.Ellipse.SweepEdge(startA, startB, a, b, out t, out normal, out depth, out time, out _)
                : SweepEdge(startA, startB, a, b, cap, edgeSweepStarts[edgeIndex * capsuleCapacity + capsule], out t, out normal, out depth, out time, out _);
            if (swept) return true;
        }
        // Sweep mode never falls back to the discrete test.
        if (mode == EdgeContactMode.Sweep) return false;
        // A failed sweep may have written time, so it is reset to 1.
        time = 1f;
        if (cap.HasEllipse) return cap.Ellipse.EdgeDiscrete(a, b, out t, out normal, out depth);
        Vector3 delta = EdgeCapsuleDelta(a, b, cap, out t);
        float length = delta.Length();
        if (length >= cap.Radius) { normal = Vector3.Zero; return false; }
        normal = length > Epsilon ? delta / length : EdgeContactFallback(b - a, cap);
        // For example, radius 0.5 with the edge 0.2 from the axis gives depth 0.3.
        depth = cap.Radius - length;
        return true;
    }
}
