/*
 * Advances a particle cloth one fixed step at a time with a compliant position-based solver, then
 * audits the result against contact and material bounds. StepCore validates the inputs and builds
 * one PreparedCapsule per collider, pairing each capsule with its previous pose. It integrates
 * free particles, snaps fully pinned particles to their animated targets, and records where each
 * particle's start position would move with every capsule. It then runs repeated sweeps over soft
 * pins, distances, hinges, tethers, edge and surface contacts, max-distance limits and point
 * contacts, followed by bounded strain-limit passes and an optional surface finishing phase.
 * Finally it rebuilds velocities with friction from the per-particle contact normal and velocity
 * sums, recomputes normals and publishes metrics.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

/// <summary>
/// Position-based cloth solver with compliant distance constraints, pins, maximum distance limits,
/// full-cloth swept capsule collision and inextensible material auditing.
/// </summary>
public sealed partial class XpbdClothSolver
{
    /// <summary>
    /// Guard for near-zero lengths and denominators; values at or below it are treated as
    /// degenerate rather than divided by.
    /// </summary>
    private const float Epsilon = 1e-8f;
    private const float EdgeBroadphasePadding = 0.025f;
    /// <summary>
    /// previous holds positions at the start of the current step and drives velocity reconstruction
    /// and swept tests. reference keeps the rest shape, which supplies a distance gradient when two
    /// endpoints coincide. pinLambda accumulates soft-pin corrections per particle. contactNormals
    /// and contactVelocities are unnormalized sums that are only read at the end of StepCore.
    /// </summary>
    private readonly Vector3[] positions, normals, velocities, previous, predictedVelocity, contactNormals, pinLambda, reference, contactVelocities;
    /// <summary>
    /// Number of contributions summed into contactVelocities for each particle, used to average
    /// them into one surface velocity.
    /// </summary>
    private readonly int[] contactCounts;
    /// <summary>
    /// pins lie in [0,1]. inverseMass is 0 for a pin of exactly 1 and 1 for every other particle,
    /// so the mass is uniform. maxDistances holds positive infinity when no limits were supplied.
    /// </summary>
    private readonly float[] pins, inverseMass, distanceLambda, tetherLambda, maxDistances;
    private readonly ClothDistanceConstraint[] distances;
    private readonly ClothAngularBend[] angularBends;
    private readonly float[] angularLambda, angularRestScale;
    private readonly ClothTriangle[] triangles;
    private readonly ClothTether[] tethers;
    private readonly ClothSolverSettings settings;
    /// <summary>
    /// Strain-limit ratio and pass count actually used by ProjectStrainLimit; SetActionStrainLimit
    /// can override the settings values.
    /// </summary>
    private float activeStrainLimitRatio;
    private int activeStrainLimitPasses;
    /// <summary>
    /// Base sweep count per step, already clamped to 2–4 by ValidateSettings; adaptive iterations
    /// can extend it within a step.
    /// </summary>
    private readonly int iterations;
    private readonly int capsuleCapacity;
    /// <summary>
    /// sweptStarts is a flat particle-by-capsule buffer sized for the full capacity. StepCore fills
    /// it with a stride equal to the number of colliders in that step, and ApplyEdgeContact must
    /// read it with the same stride.
    /// </summary>
    private readonly Vector3[] sweptStarts, sweptStartMinimum, sweptStartMaximum, edgeBroadphaseMinimum, edgeBroadphaseMaximum;
    private readonly bool[] edgeBroadphaseValid, edgeCapsuleCandidates;
    /// <summary>
    /// Each edge owns edgeCandidateWords consecutive words, and bit c marks capsule c as a
    /// candidate; NextEdgeCandidate scans these bits.
    /// </summary>
    private readonly ulong[] edgeCandidateMasks;
    /// <summary>
    /// Rounded-up word count for the capsule capacity: 256 gives 4 words, 65 gives 2, and 0 gives
    /// 0.
    /// </summary>
    private readonly int edgeCandidateWords;
    /// <summary>
    /// Per-particle candidate bits laid out the same way as the edge masks and scanned by
    /// NextParticleCandidate.
    /// </summary>
    private readonly ulong[] particleCandidateMasks;
    private readonly Vector3[] particleBroadphaseMinimum, particleBroadphaseMaximum;
    private readonly bool[] particleBroadphaseValid;
    private readonly EdgeSweepStart[] edgeSweepStarts;
    /// <summary>
    /// Allocated only once a surface aggregate is set, so they stay null for cloth without triangle
    /// surfaces.
    /// </summary>
    private Vector3[] surfaceRollbackPositions, surfaceRollbackVelocities, surfaceRollbackNormals, surfaceRejectedPositions;

    /// <summary>
    /// Per-step snapshot of one collider. It holds the thickness-inflated radius, a bounding box,
    /// and the scales and rotation that map the previous capsule pose onto the current one, so
    /// points can be carried along with the capsule's motion.
    /// </summary>
    internal readonly struct PreparedCapsule
    {
        public readonly ClothCapsule Capsule, OldCapsule;
        public readonly Vector3 Axis, UnitAxis, Minimum, Maximum, OldAxis, OldUnitAxis;
        public readonly float Length, InverseLengthSquared, Radius, RadiusSquared, OldLength, AxialScale, RadialScale;
        public readonly Vector3 OldA;
        public readonly Quaternion Rotation;
        public readonly bool Moving, HasEllipse;
        public readonly EllipseMetric Ellipse, OldEllipse;

        public PreparedCapsule(ClothCapsule capsule, ClothCapsule old, float thickness)
        {
            // Axis is the unnormalized A-to-B vector; Closest and EdgeCapsuleDelta work with it
            // directly.
            Capsule = capsule; OldCapsule = old; Axis = capsule.B - capsule.A; Length = Axis.Length();
            // Elliptical cross-sections are used only when both RadiusU and RadiusV are positive;
            // otherwise the capsule is round.
            HasEllipse = capsule.RadiusU > 0f && capsule.RadiusV > 0f;
            Ellipse = HasEllipse ? new EllipseMetric(capsule, thickness) : default;
            OldEllipse = HasEllipse ? new EllipseMetric(old, thickness) : default;
            // A zero-length capsule is a sphere. It gets Up as its unit axis and a zero inverse
            // length squared, so Closest returns A for every point.
            UnitAxis = Length > Epsilon ? Axis / Length : Vector3.Up;
            InverseLengthSquared = Length > Epsilon ? 1f / (Length * Length) : 0f;
            // Collision thickness is added once here, so every later radius test already includes
            // the cloth skin.
            Radius = capsule.Radius + thickness; RadiusSquared = Radius * Radius;
            // The box extent uses the largest of the round radius and the ellipse radii, so the
            // box bounds whichever shape is active.
            var extent = new Vector3(HasEllipse ? MathF.Max(Radius, MathF.Max(Ellipse.Ru, Ellipse.Rv)) : Radius);
            Minimum = Vector3.Min(capsule.A, capsule.B) - extent; Maximum = Vector3.Max(capsule.A, capsule.B) + extent;
            OldA = old.A; OldAxis = old.B - old.A; OldLength = OldAxis.Length();
            OldUnitAxis = OldLength > Epsilon ? OldAxis / OldLength : UnitAxis;
            // Ratio of new to old axis length. Example: old length 0.2 and new 0.3 give 1.5, so a
            // point 0.1 along the old axis maps to 0.15 along the new one.
            AxialScale = OldLength > Epsilon ? Length / OldLength : 1f;
            // Radial offsets scale by the ratio of the inflated radii. For example, old 0.04 and
            // new 0.05 with zero thickness give 1.25.
            RadialScale = old.Radius + thickness > Epsilon ? Radius / (old.Radius + thickness) : 1f;
            Moving = old.A != capsule.A || old.B != capsule.B || old.Radius != capsule.Radius;
            float dot = MathHelper.Clamp(Vector3.Dot(OldUnitAxis, UnitAxis), -1f, 1f);
            // Near-opposite axes make the half-angle construction below collapse. In that case a
            // half turn about an axis perpendicular to the old axis is used, crossing with Z or
            // Right, whichever is less parallel.
            if (dot < -0.9999f)
            {
                Vector3 side = Vector3.Cross(OldUnitAxis, MathF.Abs(OldUnitAxis.Z) < 0.8f ? Vector3.UnitZ : Vector3.Right);
                Rotation = Quaternion.CreateFromAxisAngle(Vector3.Normalize(side), MathF.PI);
            }
            else Rotation = Quaternion.Normalize(new Quaternion(Vector3.Cross(OldUnitAxis, UnitAxis), 1f + dot));
        }

        /// <summary>
        /// Projects p onto the segment with its parameter clamped to [0,1]. For example, a point
        /// beyond B maps to B.
        /// </summary>
        public Vector3 Closest(Vector3 p)
        {
            float t = MathHelper.Clamp(Vector3.Dot(p - Capsule.A, Axis) * InverseLengthSquared, 0f, 1f);
            return Capsule.A + Axis * t;
        }

        /// <summary>
        /// Pose at a fraction of the step: time 0 gives the previous capsule and 1 the current one,
        /// with every pose parameter blended linearly.
        /// </summary>
        public ClothCapsule AtTime(float time) => Capsule with
        {
            A = Vector3.Lerp(OldCapsule.A, Capsule.A, time),
            B = Vector3.Lerp(OldCapsule.B, Capsule.B, time),
            Radius = OldCapsule.Radius + (Capsule.Radius - OldCapsule.Radius) * time,
            RadiusU = OldCapsule.RadiusU + (Capsule.RadiusU - OldCapsule.RadiusU) * time,
            RadiusV = OldCapsule.RadiusV + (Capsule.RadiusV - OldCapsule.RadiusV) * time,
            AxisU = Vector3.Lerp(OldCapsule.AxisU, Capsule.AxisU, time)
        };

        /// <summary>
        /// Carries a point that is fixed relative to the old pose into the new pose. The clamped
        /// axial coordinate is scaled by AxialScale, and the remaining radial offset is rotated and
        /// scaled by RadialScale. Example: a round capsule that only moved by (0,1,0) maps
        /// (0.5,0.2,0) to (0.5,1.2,0). Elliptical capsules use the ellipse metric, and a capsule
        /// that has not moved returns the point unchanged.
        /// </summary>
        public Vector3 Transport(Vector3 p)
        {
            if (HasEllipse) return Ellipse.TransportFrom(p, OldEllipse);
            if (!Moving) return p;
            var relative = p - OldA;
            // Because the axial coordinate is clamped, the part of an offset beyond either end
            // stays in the radial term and is rotated with it.
            float along = OldLength > Epsilon ? MathHelper.Clamp(Vector3.Dot(relative, OldUnitAxis), 0f, OldLength) : 0f;
            var radial = relative - OldUnitAxis * along;
            return Capsule.A + UnitAxis * (along * AxialScale) + Vector3.Transform(radial, Rotation) * RadialScale;
        }

        /// <summary>
        /// Conservative box rejection: true proves the segment's box misses the capsule box, while
        /// false does not prove contact.
        /// </summary>
        public bool OutsideSegmentBounds(Vector3 a, Vector3 b)
        {
            return MathF.Min(a.X, b.X) > Maximum.X || MathF.Max(a.X, b.X) < Minimum.X ||
                MathF.Min(a.Y, b.Y) > Maximum.Y || MathF.Max(a.Y, b.Y) < Minimum.Y ||
                MathF.Min(a.Z, b.Z) > Maximum.Z || MathF.Max(a.Z, b.Z) < Minimum.Z;
        }

        public bool OutsidePointBounds(Vector3 p)
            => p.X > Maximum.X || p.X < Minimum.X || p.Y > Maximum.Y || p.Y < Minimum.Y || p.Z > Maximum.Z || p.Z < Minimum.Z;
    }

    /// <summary>
    /// Convenience overload without angular hinges; it forwards an empty hinge span to the full
    /// constructor.
    /// </summary>
    public XpbdClothSolver(ReadOnlySpan<Vector3> referencePositions, ReadOnlySpan<float> pinStrength,
        ReadOnlySpan<ClothDistanceConstraint> constraints, ReadOnlySpan<ClothTriangle> triangles,
        ReadOnlySpan<ClothTether> tethers = default, ReadOnlySpan<float> maxDistances = default,
        ClothSolverSettings? settings = null, int capsuleCapacity = 256)
        : this(referencePositions, pinStrength, constraints, triangles, default, tethers, maxDistances, settings, capsuleCapacity) { }

    /// <summary>
    /// Copies all inputs, validates every index and coefficient, sizes the per-particle, per-edge
    /// and per-capsule buffers, and finally resets the cloth to the reference pose.
    /// </summary>
    public XpbdClothSolver(ReadOnlySpan<Vector3> referencePositions, ReadOnlySpan<float> pinStrength,
        ReadOnlySpan<ClothDistanceConstraint> constraints, ReadOnlySpan<ClothTriangle> triangles,
        ReadOnlySpan<ClothAngularBend> angularBends, ReadOnlySpan<ClothTether> tethers = default,
        ReadOnlySpan<float> maxDistances = default, ClothSolverSettings? settings = null,
        int capsuleCapacity = 256)
    {
        int count = referencePositions.Length;
        // At least one particle is required; pin strengths must match the particle count, and max
        // distances are either empty or one per particle.
        if (count == 0 || pinStrength.Length != count || (!maxDistances.IsEmpty && maxDistances.Length != count)) throw new ArgumentException("Particle, pin and optional max-distance counts must agree and be nonzero.");
        // The unsigned cast also rejects negative capacities. A capacity of 0 is accepted, and
        // StepCore then rejects any collider.
        if ((uint)capsuleCapacity > 256u) throw new ArgumentOutOfRangeException(nameof(capsuleCapacity), "Use a capsule capacity from 0 to 256.");
        this.capsuleCapacity = capsuleCapacity;
        ValidateVectors(referencePositions);
        // The stored settings are the clamped copy returned by ValidateSettings, not the caller's
        // instance.
        this.settings = ValidateSettings(settings ?? new ClothSolverSettings());
        // Starts with the strain limit from the settings until an action override is set.
        SetActionStrainLimit(null);
        iterations = this.settings.Iterations;
        reference = referencePositions.ToArray(); positions = referencePositions.ToArray();
        // The checked multiplication throws on overflow instead of allocating a wrapped size.
        sweptStarts = new Vector3[checked(count * capsuleCapacity)];
        sweptStartMinimum = new Vector3[count]; sweptStartMaximum = new Vector3[count];
        normals = new Vector3[count]; velocities = new Vector3[count]; previous = new Vector3[count];
        predictedVelocity = new Vector3[count]; contactNormals = new Vector3[count]; pinLambda = new Vector3[count];
        contactVelocities = new Vector3[count];
        contactCounts = new int[count];
        pins = pinStrength.ToArray(); inverseMass = new float[count]; this.maxDistances = new float[count];
        for (int i = 0; i < count; i++)
        {
            if (!float.IsFinite(pins[i]) || pins[i] < 0f || pins[i] > 1f) throw new ArgumentException("Pin strengths must be finite in [0,1].");
            // Only an exact pin of 1 makes a particle kinematic. Partial pins keep unit inverse
            // mass and are pulled toward their targets by the soft-pin step.
            inverseMass[i] = pins[i] == 1 ? 0 : 1;
            float maxDistance = maxDistances.IsEmpty ? float.PositiveInfinity : maxDistances[i];
            // Positive infinity passes this test, which disables the max-distance clamp for that
            // particle.
            if (float.IsNaN(maxDistance) || maxDistance < 0f) throw new ArgumentException("Max distances must be nonnegative, or positive infinity.");
            this.maxDistances[i] = maxDistance;
        }
        distances = constraints.ToArray(); this.triangles = triangles.ToArray(); this.tethers = tethers.ToArray();
        this.angularBends = angularBends.ToArray(); angularLambda = new float[angularBends.Length]; angularRestScale = new float[angularBends.Length];
        for (int i = 0; i < angularBends.Length; i++)
        {
            ClothAngularBend bend = angularBends[i];
            ValidateIndex(bend.A, count); ValidateIndex(bend.B, count); ValidateIndex(bend.C, count); ValidateIndex(bend.D, count);
            // A hinge needs four different particles and a finite rest angle whose magnitude stays
            // within the bound below.
            if (bend.A == bend.B || bend.A == bend.C || bend.A == bend.D || bend.B == bend.C ||
                bend.B == bend.D || bend.C == bend.D || !float.IsFinite(bend.RestAngle) || MathF.Abs(bend.RestAngle) > 3.1416926f)
                throw new ArgumentException("Angular hinges require four distinct vertices and a finite signed rest angle in [-pi,pi].");
            ValidateNonnegative(bend.Compliance);
            // Rest scale comes from the reference shape. If the rest hinge is degenerate, the
            // scale stays 0, and both the solver and the audit skip that hinge.
            if (SignedDihedral.TryEvaluate(reference[bend.A], reference[bend.B], reference[bend.C], reference[bend.D], out SignedDihedral.Evaluation restHinge))
                angularRestScale[i] = SignedDihedral.RestScale(in restHinge);
            else DegenerateRestAngularBends++;
        }
        edgeBroadphaseMinimum = new Vector3[distances.Length]; edgeBroadphaseMaximum = new Vector3[distances.Length];
        edgeBroadphaseValid = new bool[distances.Length]; edgeCapsuleCandidates = new bool[checked(distances.Length * capsuleCapacity)];
        // Word count per edge and per particle in the candidate bit masks.
        edgeCandidateWords = (capsuleCapacity + 63) / 64; edgeCandidateMasks = new ulong[checked(distances.Length * edgeCandidateWords)];
        particleCandidateMasks = new ulong[checked(count * edgeCandidateWords)];
        particleBroadphaseMinimum = new Vector3[count]; particleBroadphaseMaximum = new Vector3[count]; particleBroadphaseValid = new bool[count];
        // Sweep-start caches are allocated only when edge-capsule collision is enabled; otherwise
        // the array is empty.
        edgeSweepStarts = new EdgeSweepStart[this.settings.EdgeCapsuleCollision ? checked(distances.Length * capsuleCapacity) : 0];
        distanceLambda = new float[constraints.Length]; tetherLambda = new float[tethers.Length];
        // A self constraint is allowed only with zero rest length, which keeps it trivially
        // satisfied.
        foreach (var c in distances) { ValidateIndex(c.A, count); ValidateIndex(c.B, count); ValidateNonnegative(c.RestLength); ValidateNonnegative(c.Compliance); if (c.A == c.B && c.RestLength != 0) throw new ArgumentException("A self constraint must have zero rest length."); }
        foreach (var t in this.triangles) { ValidateIndex(t.A, count); ValidateIndex(t.B, count); ValidateIndex(t.C, count); }
        foreach (var t in this.tethers) { ValidateIndex(t.Particle, count); ValidateIndex(t.Anchor, count); ValidateNonnegative(t.MaxDistance); ValidateNonnegative(t.Compliance); }
        // Reset clears the buffers just allocated and computes normals and metrics for the
        // reference pose.
        Reset(referencePositions);
    }

    /// <summary>
    /// Read-only views over the live arrays; they reflect the most recent step or reset.
    /// </summary>
    public ReadOnlySpan<Vector3> Positions => positions; public ReadOnlySpan<Vector3> Normals => normals; public ReadOnlySpan<Vector3> Velocities => velocities;
    public ClothSolverMetrics Metrics { get; private set; }
    public int LastStepIterations { get; private set; }
    public int LastStrainLimitPasses { get; private set; }
    public float MaxEdgePenetration { get; private set; }
    internal float MaxTriangleSurfaceResidual { get; private set; }
    public int AngularBendCount => angularBends.Length;
    public int DegenerateRestAngularBends { get; private set; }
    public int LastDegenerateAngularBendEvaluations { get; private set; }

    /// <summary>
    /// Passing null restores the ratio and pass count from the settings, and a value replaces both
    /// until the next call.
    /// </summary>
    internal void SetActionStrainLimit((float Ratio, int Passes)? limit)
    {
        activeStrainLimitRatio = limit?.Ratio ?? settings.StrainLimitRatio;
        activeStrainLimitPasses = limit?.Passes ?? settings.StrainLimitPasses;
    }

    /// <summary>
    /// Empty by default, so every surface phase in the step is skipped.
    /// </summary>
    private TriangleSurface[] triangleSurfaces = Array.Empty<TriangleSurface>();
    internal bool HasSurfaceRejectedState { get; private set; }
    internal ReadOnlySpan<Vector3> SurfaceRejectedPositions
        => surfaceRejectedPositions ?? Array.Empty<Vector3>();
    // Continuous sweeps are authoritative only on the first public-step sweep.
    private bool continuousSurfaceProjection = true;

    /// <summary>
    /// Accepts zero or one surface aggregate, and zero disables the surface phases. The array is
    /// cloned, and the rollback buffers are created once on the first non-empty call and then
    /// reused.
    /// </summary>
    internal void SetTriangleSurfaces(params TriangleSurface[] surfaces)
    {
        if (surfaces.Length > 1 || surfaces.Any(surface => surface == null))
            throw new ArgumentException("Only one globally arbitrated surface aggregate is supported");
        triangleSurfaces = (TriangleSurface[])surfaces.Clone();
        if (surfaces.Length != 0)
        {
            surfaceRollbackPositions ??= new Vector3[positions.Length];
            surfaceRollbackVelocities ??= new Vector3[positions.Length];
            surfaceRollbackNormals ??= new Vector3[positions.Length];
            surfaceRejectedPositions ??= new Vector3[positions.Length];
        }
    }

    /// <summary>
    /// Places both positions and previous on the targets, so no velocity is implied. It clears all
    /// multipliers, contact sums and broadphase flags, and restarts the metrics at zero steps.
    /// </summary>
    public void Reset(ReadOnlySpan<Vector3> targets)
    {
        ValidateTargets(targets); targets.CopyTo(positions); targets.CopyTo(previous);
        MaxEdgePenetration = 0f;
        MaxTriangleSurfaceResidual = 0f;
        LastStepIterations = 0;
        LastStrainLimitPasses = 0;
        Array.Clear(velocities); Array.Clear(predictedVelocity); Array.Clear(contactNormals);
        Array.Clear(contactVelocities); Array.Clear(contactCounts); Array.Clear(pinLambda); Array.Clear(distanceLambda); Array.Clear(tetherLambda);
        Array.Clear(angularLambda);
        LastDegenerateAngularBendEvaluations = 0;
        Array.Clear(edgeBroadphaseValid); Array.Clear(particleBroadphaseValid); Array.Clear(edgeCapsuleCandidates);
        RecalculateNormals(); Metrics = new ClothSolverMetrics(0, true, 0, distances.Length, tethers.Length, 0, 0, MeasureStretch(), 0, 0);
    }

    /// <summary>
    /// Shifts current positions, start positions and every cached swept start by the same offset.
    /// Position differences are unchanged, so velocities derived from them are unaffected.
    /// </summary>
    internal void TranslateState(Vector3 offset)
    {
        if (!Finite(offset)) throw new ArgumentException("Cloth state translation must be finite.", nameof(offset));
        if (offset == Vector3.Zero) return;
        for (int i = 0; i < positions.Length; i++)
        {
            positions[i] += offset; previous[i] += offset;
        }
        // The whole buffer is shifted, including slots beyond the current collider count.
        for (int i = 0; i < sweptStarts.Length; i++) sweptStarts[i] += offset;
    }

    /// <summary>
    /// Runs one fixed step: prediction, iterative projection, strain-limit and surface repair,
    /// velocity reconstruction with friction, then audits and metrics.
    /// </summary>
    private void StepCore(float fixedDt, ReadOnlySpan<Vector3> animatedTargets, ReadOnlySpan<ClothCapsule> colliders,
        Vector3 gravity, Vector3 wind, float floorY, ReadOnlySpan<ClothCapsule> previousColliders)
    {
        // Accepted step length is 1e-5 to 0.05 seconds; non-finite values are rejected.
        if (!float.IsFinite(fixedDt) || fixedDt < 1e-5f || fixedDt > .05f) throw new ArgumentOutOfRangeException(nameof(fixedDt), "Use a fixed step between 10 microseconds and 50 milliseconds.");
        ValidateTargets(animatedTargets);
        // floorY may be negative infinity, which disables the floor, but not NaN or positive
        // infinity.
        if (!Finite(gravity) || !Finite(wind) || float.IsNaN(floorY) || float.IsPositiveInfinity(floorY)) throw new ArgumentException("Acceleration, air velocity and enabled floor must be finite.");
        // An empty previous-collider span means the capsules did not move; otherwise the previous
        // and current counts must match.
        if (colliders.Length > capsuleCapacity || (!previousColliders.IsEmpty && previousColliders.Length != colliders.Length)) throw new ArgumentException("Capsules must fit the configured capacity and have matching current/previous counts.");
        ValidateCapsules(colliders); ValidateCapsules(previousColliders);
        // Up to 256 prepared capsules live on the stack for this step only.
        Span<PreparedCapsule> prepared = stackalloc PreparedCapsule[colliders.Length];
        // Without previous colliders, the old pose equals the current one, so a round capsule
        // counts as not moving and transports points unchanged.
        for (int i = 0; i < colliders.Length; i++) prepared[i] = new PreparedCapsule(colliders[i], previousColliders.IsEmpty ? colliders[i] : previousColliders[i], settings.CollisionThickness);
        // invDt2 turns compliance into the per-step alpha. Example: compliance 1e-4 at dt 1/60
        // gives alpha 0.36.
        float h = fixedDt, invDt = 1f / h, invDt2 = invDt * invDt;
        // Exponential decay factors that do not depend on step length. Example: DampingRate 2 at
        // dt 0.01 keeps exp(-0.02), about 98% of the velocity.
        float velocityDamp = MathF.Exp(-settings.DampingRate * h), dragDamp = MathF.Exp(-settings.DragRate * h);
        // Multipliers restart at zero each step, so compliant accumulation spans only this step's
        // sweeps.
        Array.Clear(distanceLambda); Array.Clear(tetherLambda); Array.Clear(pinLambda); Array.Clear(contactNormals); Array.Clear(angularLambda); LastDegenerateAngularBendEvaluations = 0;
        Array.Clear(contactVelocities); Array.Clear(contactCounts);
        Array.Clear(edgeBroadphaseValid); Array.Clear(particleBroadphaseValid); Array.Clear(edgeSweepStarts);
        for (int i = 0; i < positions.Length; i++)
        {
            // The start position is saved before prediction; velocity reconstruction and all swept
            // tests measure from it.
            previous[i] = positions[i];
            // Kinematic particles jump to their animated target, and their predicted velocity is
            // the target's motion divided by dt.
            if (inverseMass[i] == 0) { positions[i] = animatedTargets[i]; predictedVelocity[i] = (positions[i] - previous[i]) * invDt; continue; }
            // After damping, drag relaxes velocity toward the wind velocity and gravity is added.
            // Example: v=(2,0,0), zero wind and dragDamp 0.9 give (1.8,0,0) plus gravity times h.
            var v = velocities[i] * velocityDamp; v = wind + (v - wind) * dragDamp + gravity * h;
            // Speed is limited before the position is advanced, so the predicted displacement
            // stays within MaxSpeed times h.
            predictedVelocity[i] = LimitSpeed(v); positions[i] += predictedVelocity[i] * h;
        }
        // For each particle and capsule, stores where the start position moves when carried with
        // that capsule, plus a box around those points. Disabled capsules store the untransported
        // start and do not widen the box.
        for (int particle = 0; particle < positions.Length; particle++)
        {
            // The stride is the current collider count, matching the index ApplyEdgeContact reads.
            int buffer = particle * prepared.Length;
            Vector3 min = previous[particle], max = previous[particle];
            for (int c = 0; c < prepared.Length; c++)
            {
                Vector3 time = prepared[c].Capsule.Enabled ? prepared[c].Transport(previous[particle]) : previous[particle];
                sweptStarts[buffer + c] = time;
                if (prepared[c].Capsule.Enabled) { min = Vector3.Min(min, time); max = Vector3.Max(max, time); }
            }
            sweptStartMinimum[particle] = min; sweptStartMaximum[particle] = max;
        }
        int contactCorrections = 0;
        // Can grow during the loop when adaptive iterations extend the final sweep.
        int sweepCount = iterations;
        for (int sweep = 0; sweep < sweepCount; sweep++)
        {
            // Surface contacts are projected along the previous-to-current path only on the first
            // sweep; later sweeps use current-state projection.
            continuousSurfaceProjection = sweep == 0;
            for (int i = 0; i < positions.Length; i++)
            {
                float pin = pins[i];
                // Only partial pins are softened here; free particles have no target pull, and
                // full pins were already snapped.
                if (pin <= 0f || pin >= 1f) continue;
                // Softer pins get more compliance through (1-pin)/pin: pin 0.5 gives a factor of 1
                // and pin 0.8 gives 0.25. With SoftPinCompliance 0 the pull is rigid.
                float compliance = settings.SoftPinCompliance == 0 ? 0f : settings.SoftPinCompliance * ((1 - pin) / pin) * invDt2;
                float denominator = 1f + compliance;
                // Compliant update with unit inverse mass, equal to (target - position -
                // alpha*lambda)/(1+alpha). Alpha 0 snaps to the target, and alpha 0.01 first
                // closes about 99% of the gap.
                Vector3 correction = (animatedTargets[i] - positions[i]) / denominator - pinLambda[i] * (1f - 1f/denominator);
                pinLambda[i] += correction; positions[i] += correction;
            }
            // Bilateral distances resist both stretch and compression, with alpha equal to
            // compliance divided by dt squared.
            for (int c = 0; c < distances.Length; c++) { var dc = distances[c]; SolveDistance(dc.A, dc.B, dc.RestLength, dc.Compliance * invDt2, ref distanceLambda[c], false); }
            for (int b = 0; b < angularBends.Length; b++) SolveAngularBend(b, invDt2);
            // Tethers are unilateral and only resist growing past MaxDistance.
            for (int t = 0; t < tethers.Length; t++) { var tc = tethers[t]; SolveDistance(tc.Particle, tc.Anchor, tc.MaxDistance, tc.Compliance * invDt2, ref tetherLambda[t], true); }
            if (settings.EdgeCapsuleCollision)
                contactCorrections += ProjectEdgeContacts(prepared, invDt);
            if (triangleSurfaces.Length != 0)
                contactCorrections += ProjectSurfaceEdges(invDt);
            // Max-distance clamps and point contacts run last in each sweep, so they override the
            // material corrections of that sweep.
            for (int i = 0; i < positions.Length; i++) if (inverseMass[i] != 0)
            {
                var delta = positions[i] - animatedTargets[i]; float distance = delta.Length();
                // Projects onto the sphere around the target. Example: max distance 0.1 and
                // distance 0.3 scale the offset by 1/3.
                if (distance > maxDistances[i] && distance > Epsilon) positions[i] = animatedTargets[i] + delta * (maxDistances[i] / distance);
                contactCorrections += ProjectContacts(i, prepared, floorY, invDt);
            }
            // On the last sweep, a stretch ratio above 2 adds up to two more sweeps. The check
            // repeats at each new last sweep, so with 4 base and 32 maximum iterations the count
            // can climb 4, 6, 8 and on up to 32.
            if (settings.EnableAdaptiveIterations && sweep + 1 == sweepCount && sweepCount < settings.MaximumIterations && MeasureStretch() > 2f)
                sweepCount += Math.Min(2, settings.MaximumIterations - sweepCount);
        }
        // Strain limiting runs with current-state surface projection; the flag is restored to
        // continuous afterward.
        continuousSurfaceProjection = false;
        contactCorrections += ProjectStrainLimit(prepared, animatedTargets, floorY, invDt);
        if (triangleSurfaces.Length != 0)
            contactCorrections += FinishSurfaceStep(prepared, animatedTargets, floorY, invDt);
        continuousSurfaceProjection = true;
        LastStepIterations = sweepCount;
        int invalid = 0; float maxSpeed = 0;
        for (int i = 0; i < positions.Length; i++)
        {
            // Kinematic particles are re-snapped, since contact and material phases may have moved
            // them.
            if (inverseMass[i] == 0) positions[i] = animatedTargets[i];
            // Velocity is the net displacement over the step, including every projection
            // correction.
            var v = (positions[i] - previous[i]) * invDt;
            if (inverseMass[i] != 0)
            {
                // A nonzero normal sum means contacts touched this particle this step; the
                // averaged direction is used for the friction split.
                var normal = contactNormals[i]; float length = normal.Length();
                if (length > Epsilon)
                {
                    normal /= length;
                    // A held particle keeps its animated velocity. Seed with the surface
                    // velocity and solve only the relative exchange so a sliding collar
                    // is not clamped to stationary despite its fixed actor contact.
                    var surface = contactVelocities[i] / contactCounts[i];
                    // Works in the contact surface's frame so a moving collider is not treated as
                    // stationary.
                    v -= surface;
                    // The predicted approach speed relative to the surface is negative when the
                    // particle was heading into the contact.
                    float normalVelocity = Vector3.Dot(predictedVelocity[i] - surface, normal);
                    // Outward normal motion is kept only up to the separating speed predicted
                    // before contact. Example: a push giving 0.5 outward against a predicted -1
                    // leaves 0, so depenetration adds no bounce.
                    float normalMotion = MathF.Min(MathF.Max(Vector3.Dot(v, normal), 0f), MathF.Max(normalVelocity, 0f));
                    var tangential = v - normal * Vector3.Dot(v, normal); float tangentLength = tangential.Length();
                    // The friction budget is Friction times the approach speed. Example: friction
                    // 0.5 and approach 2 give a budget of 1, so a tangential speed of 3 shrinks to
                    // 2, and any speed up to 1 stops.
                    float budget = settings.Friction * MathF.Max(-normalVelocity, 0f);
                    if (tangentLength > Epsilon) tangential *= MathF.Max(0, 1 - budget / tangentLength);
                    // The surface velocity is added back so the particle keeps moving with the
                    // collider.
                    v = tangential + normal * normalMotion + surface;
                }
                v = LimitSpeed(v);
            }
            // A non-finite position or velocity is recovered by returning to the animated target
            // at zero velocity and is counted as invalid.
            if (!Finite(positions[i]) || !Finite(v)) { invalid++; positions[i] = animatedTargets[i]; v = Vector3.Zero; }
            velocities[i] = v; maxSpeed = MathF.Max(maxSpeed, v.Length());
        }
        RecalculateNormals();
        int actorViolations = 0; float maxCapsulePenetration = 0;
        for (int i = 0; i < positions.Length; i++)
        {
            // Penetration on kinematic particles is counted as an actor violation, because the
            // solver cannot move them; free particles feed the maximum penetration.
            float pen = Penetration(i, prepared, floorY);
            if (inverseMass[i] == 0) { if (pen > 1e-6f) actorViolations++; }
            else maxCapsulePenetration = MathF.Max(maxCapsulePenetration, pen);
        }
        // Edge penetration is measured only when edge-capsule collision is enabled.
        MaxEdgePenetration = settings.EdgeCapsuleCollision ? MeasureEdgePenetration(prepared) : 0;
        Metrics = new ClothSolverMetrics(Metrics.Steps + 1, invalid == 0, invalid, distances.Length, tethers.Length, contactCorrections, actorViolations, MeasureStretch(), maxCapsulePenetration, maxSpeed);
    }

    /// <summary>
    /// Repeats strain-limit passes until StrainLimitBoundsSatisfied holds or the pass budget runs
    /// out. Example: with 8 passes allowed and bounds met after 3, LastStrainLimitPasses is 3.
    /// </summary>
    private int ProjectStrainLimit(ReadOnlySpan<PreparedCapsule> prepared, ReadOnlySpan<Vector3> targets,
        float floorY, float invDt)
    {
        LastStrainLimitPasses = 0;
        if (activeStrainLimitPasses == 0) return 0;
        int corrections = 0;

        // Bounds are checked before each pass, so an already satisfied state runs zero passes.
        for (int pass = 0; pass < activeStrainLimitPasses &&
                           !StrainLimitBoundsSatisfied(targets, prepared, floorY, invDt * invDt); pass++)
        {
            LastStrainLimitPasses++;
            corrections += ProjectStrainLimitPass(prepared, targets, floorY, invDt);
        }
        return corrections;
    }

    /// <summary>
    /// One pass runs several upper-bound-only material sweeps with alternating edge order, then
    /// contacts once, so contacts have the final say.
    /// </summary>
    private int ProjectStrainLimitPass(ReadOnlySpan<PreparedCapsule> prepared, ReadOnlySpan<Vector3> targets,
        float floorY, float invDt)
    {
        int corrections = 0;
        for (int sweep = 0; sweep < settings.MaterialSweepsPerContact; sweep++)
        {
            for (int c = 0; c < distances.Length; c++)
            {
                // Even sweeps go forward and odd sweeps backward, which reduces bias from the
                // order of the Gauss-Seidel updates.
                ClothDistanceConstraint distance = distances[(sweep & 1) == 0 ? c : distances.Length - 1 - c];
                // Only measured edges with positive rest length are limited, to rest length times
                // the active ratio. Compression is left alone.
                if (distance.MeasureStretch && distance.RestLength > Epsilon)
                    ProjectUpperDistance(distance.A, distance.B, distance.RestLength * activeStrainLimitRatio);
            }
            for (int t = 0; t < tethers.Length; t++) { var tether = tethers[t]; ProjectUpperDistance(tether.Particle, tether.Anchor, tether.MaxDistance); }
            // Hinges join the strain phase only when a triangle surface is present.
            if (triangleSurfaces.Length != 0)
                for (int b = 0; b < angularBends.Length; b++) SolveAngularBend(b, invDt * invDt);
        }
        if (settings.EdgeCapsuleCollision)
            corrections += ProjectEdgeContacts(prepared, invDt);
        if (triangleSurfaces.Length != 0)
            corrections += ProjectSurfaceEdges(invDt);
        // Max distance and point contacts are reapplied last to undo any intrusion the material
        // sweeps caused.
        for (int i = 0; i < positions.Length; i++)
        {
            if (inverseMass[i] == 0) continue;
            var delta = positions[i] - targets[i]; float distance = delta.Length();
            if (distance > maxDistances[i] && distance > Epsilon)
                positions[i] = targets[i] + delta * (maxDistances[i] / distance);
            corrections += ProjectContacts(i, prepared, floorY, invDt);
        }
        return corrections;
    }

    /// <summary>
    /// Returns false at the first violated bound; the checks are stretch, hinges, tethers, targets
    /// and max distances, point and edge contacts, then the surface residual.
    /// </summary>
    private bool StrainLimitBoundsSatisfied(ReadOnlySpan<Vector3> targets,
        ReadOnlySpan<PreparedCapsule> prepared, float floorY, float inverseDtSquared)
    {
        // Example: ratio 1.1 with tolerance 0.005 fails once any measured edge exceeds 1.105 times
        // its rest length.
        if (MeasureStretch() > activeStrainLimitRatio + settings.StrainRatioTolerance) return false;
        if (triangleSurfaces.Length != 0 && !AngularMaterialSatisfied(inverseDtSquared)) return false;
        foreach (var tether in tethers)
            if (Vector3.Distance(positions[tether.Particle], positions[tether.Anchor]) - tether.MaxDistance > settings.ConstraintTolerance) return false;
        for (int i = 0; i < positions.Length; i++)
        {
            if (inverseMass[i] == 0)
            {
                // Kinematic particles must sit within 1e-6 of their target.
                if (Vector3.Distance(positions[i], targets[i]) > 1e-6f) return false;
                continue;
            }
            if (Vector3.Distance(positions[i], targets[i]) - maxDistances[i] > settings.ConstraintTolerance) return false;
            if (Penetration(i, prepared, floorY) > settings.ConstraintTolerance) return false;
        }
        if (settings.EdgeCapsuleCollision && !EdgeContactsSatisfied(prepared)) return false;
        // The surface residual uses a fixed threshold of 2e-6, independent of ConstraintTolerance.
        if (triangleSurfaces.Length != 0 && MeasureCurrentTriangleResidual() > 2e-6f) return false;
        return true;
    }

    /// <summary>
    /// Checks the compliant hinge residual, the scaled wrapped angle error plus alpha times lambda,
    /// against ConstraintTolerance. Hinges with a degenerate rest shape or four kinematic vertices
    /// are skipped, while a hinge that is degenerate now fails.
    /// </summary>
    private bool AngularMaterialSatisfied(float inverseDtSquared)
    {
        for (int b = 0; b < angularBends.Length; b++)
        {
            float sign = angularRestScale[b];
            ClothAngularBend bend = angularBends[b];
            if (sign == 0 || inverseMass[bend.A] + inverseMass[bend.B] + inverseMass[bend.C] + inverseMass[bend.D] == 0) continue;
            if (!SignedDihedral.TryEvaluate(positions[bend.A], positions[bend.B], positions[bend.C], positions[bend.D], out var hinge)) return false;
            float residual = sign * SignedDihedral.Wrap(hinge.Angle - bend.RestAngle) +
                bend.Compliance * inverseDtSquared * angularLambda[b];
            if (!float.IsFinite(residual) || MathF.Abs(residual) > settings.ConstraintTolerance) return false;
        }
        return true;
    }

    /// <summary>
    /// With embedded anchors allowed, returns the index within the edge (0 or 1) of its single
    /// kinematic endpoint, and -1 when neither or both endpoints are kinematic.
    /// </summary>
    private int AttachedRoot(int a, int b)
    {
        if (!settings.AllowEmbeddedAnchors) return -1;
        if (inverseMass[a] == 0 && inverseMass[b] > 0) return 0;
        if (inverseMass[b] == 0 && inverseMass[a] > 0) return 1;
        return -1;
    }

    /// <summary>
    /// Edges with both ends kinematic under embedded anchors are left out of surface and capsule
    /// audits.
    /// </summary>
    private bool CoveredKinematicEdge(int a, int b) => settings.AllowEmbeddedAnchors && inverseMass[a] == 0 && inverseMass[b] == 0;

    /// <summary>
    /// Largest current-pose surface residual over free particles, each passed as a point pair, and
    /// over measured edges that are not fully kinematic.
    /// </summary>
    private float MeasureCurrentTriangleResidual()
    {
        float residual=0f;
        foreach (var surface in triangleSurfaces)
        {
            for (int i = 0; i < positions.Length; i++) if (!settings.AllowEmbeddedAnchors||inverseMass[i]>0f)
                    residual = MathF.Max(residual, surface.MeasureCurrentResidual(positions[i], positions[i], false, -1));
            foreach (var distance in distances) if (distance.MeasureStretch && distance.A != distance.B && !CoveredKinematicEdge(distance.A, distance.B))
                residual = MathF.Max(residual, surface.MeasureCurrentResidual(
                    positions[distance.A], positions[distance.B], true, AttachedRoot(distance.A, distance.B)));
        }
        return residual;
    }

    /// <summary>
    /// Certifies that every considered particle and edge moved from previous to current without
    /// crossing the surface; any state other than Clear fails.
    /// </summary>
    private bool FullSurfacePathsClear()
    {
        foreach (var surface in triangleSurfaces)
        {
            for (int i = 0; i < positions.Length; i++) if (!settings.AllowEmbeddedAnchors||inverseMass[i]>0f)
                    if (surface.CertifyTrajectory(previous[i], previous[i], positions[i], positions[i], false, -1).State != SurfaceSweepState.Clear)
                        return false;
            foreach (var distance in distances) if (distance.MeasureStretch && distance.A != distance.B && !CoveredKinematicEdge(distance.A, distance.B) &&
                surface.CertifyTrajectory(previous[distance.A], previous[distance.B], positions[distance.A],
                    positions[distance.B], true, AttachedRoot(distance.A, distance.B)).State != SurfaceSweepState.Clear)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Alternates continuous surface projection and point contacts with a strain-limit phase,
    /// returning once all paths are clear. Example: clear on the second pass means two projections
    /// and one strain phase. If four passes never clear, it throws, and the step does not complete
    /// normally.
    /// </summary>
    private int FinishSurfaceStep(ReadOnlySpan<PreparedCapsule> prepared,
        ReadOnlySpan<Vector3> targets, float floorY, float invDt)
    {
        const int maxPasses = 4;
        int corrections = 0;
        for (int pass = 0; pass < maxPasses; pass++)
        {
            continuousSurfaceProjection = true;
            corrections += ProjectSurfaceEdges(invDt);
            for (int i = 0; i < positions.Length; i++) if (inverseMass[i] > 0f)
                corrections += ProjectContacts(i, prepared, floorY, invDt);
            if (FullSurfacePathsClear()) return corrections;
            continuousSurfaceProjection = false;
            corrections += ProjectStrainLimit(prepared, targets, floorY, invDt);
        }
        throw new ClothContactRejectedException("Physical-step contact/material repair did not converge within four passes");
    }

    /// <summary>
    /// Largest surface residual measured along the motion from start to current position, for
    /// particles and for measured edges.
    /// </summary>
    private float MeasureTriangleResidual()
    {
        float residual = 0f;
        foreach (var surface in triangleSurfaces)
        {
            for (int i = 0; i < positions.Length; i++) if (!settings.AllowEmbeddedAnchors||inverseMass[i] > 0f)
                    residual = MathF.Max(residual, surface.MeasurePointResidual(previous[i], positions[i]));
            foreach (var distance in distances) if (distance.MeasureStretch && distance.A != distance.B && !CoveredKinematicEdge(distance.A, distance.B))
                residual = MathF.Max(residual, surface.MeasureEdgeResidual(previous[distance.A], previous[distance.B],
                    positions[distance.A], positions[distance.B], AttachedRoot(distance.A, distance.B)));
        }
        return residual;
    }

    /// <summary>
    /// Pushes the contact point at edge parameter t out by depth, sharing the push between the
    /// endpoints. Example: t=0.25, both free, depth 0.01 give a denominator of 0.625 and a
    /// correction of 0.016. A then moves 0.012 and B 0.004, which moves the contact point 0.01.
    /// </summary>
    private bool ApplyOrderedEdgeContact(ClothDistanceConstraint edge, int capsule,
        ReadOnlySpan<PreparedCapsule> capsules, float t, Vector3 normal, float depth,
        float invDt)
    {
        float wa = 1f - t, wb = t;
        float denominator = wa * wa * inverseMass[edge.A] + wb * wb * inverseMass[edge.B];
        // An edge whose weighted inverse mass is near zero, such as one with both ends kinematic,
        // gets no push.
        if (denominator <= Epsilon) return false;
        float movingWeight = MathF.Max(wa * inverseMass[edge.A], wb * inverseMass[edge.B]);
        // The larger endpoint move is capped at the capsule radius, which limits one contact's
        // kick per call.
        float correction = MathF.Min(depth / denominator, capsules[capsule].Radius / movingWeight);
        ApplyEdgeContact(edge.A, wa * inverseMass[edge.A] * correction, normal, capsule, capsules.Length, invDt);
        ApplyEdgeContact(edge.B, wb * inverseMass[edge.B] * correction, normal, capsule, capsules.Length, invDt);
        return true;
    }

    /// <summary>
    /// Returns the first candidate capsule at or after first, or activeCount when none remain.
    /// Example: first=70 masks off the low 6 bits of word 1.
    /// </summary>
    private int NextEdgeCandidate(int edgeIndex, int first, int activeCount)
    {
        if (first >= activeCount) return activeCount;
        int word = first / 64, edgeWordBase = edgeIndex * edgeCandidateWords;
        ulong bits = edgeCandidateMasks[edgeWordBase + word] & (ulong.MaxValue << first % 64);
        while (true)
        {
            // Math.Min clips bits set beyond activeCount in the last word.
            if (bits != 0) return Math.Min(activeCount, word * 64 + System.Numerics.BitOperations.TrailingZeroCount(bits));
            // Scanning stops at the words needed for activeCount, not the full capacity.
            if (++word >= (activeCount + 63) / 64) return activeCount;
            bits = edgeCandidateMasks[edgeWordBase + word];
        }
    }

    /// <summary>
    /// Closed box test: points on the boundary count as inside.
    /// </summary>
    private static bool Inside(Vector3 point, Vector3 minimum, Vector3 maximum)
        => point.X >= minimum.X && point.X <= maximum.X && point.Y >= minimum.Y && point.Y <= maximum.Y && point.Z >= minimum.Z && point.Z <= maximum.Z;

    /// <summary>
    /// Convenience overload that uses Any mode and discards the hit time.
    /// </summary>
    private bool EdgeContact(int edgeIndex, ClothDistanceConstraint edge, int capsule,
        ReadOnlySpan<PreparedCapsule> capsules, out float t, out Vector3 normal, out float depth) => EdgeContact(edgeIndex, edge, capsule, capsules, out t, out normal, out depth, out _, EdgeContactMode.Any);

    /// <summary>
    /// Conservative advancement of a moving edge against the capsule. Starting from a cached
    /// separation, it steps time forward by the gap divided by the largest endpoint travel and
    /// recomputes the gap, until the gap is under 2e-6 or time passes 1. It reports depth at the
    /// end pose.
    /// </summary>
    private static bool SweepEdge(Vector3 startA, Vector3 startB, Vector3 endA, Vector3 endB,
        in PreparedCapsule cap, in EdgeSweepStart start, out float edgeT, out Vector3 normal, out float depth,
        out float hitTime, out Vector3 hitPoint)
    {
        edgeT = 0f; normal = Vector3.Zero; depth = 0f; hitTime = 0f; hitPoint = Vector3.Zero;
        // The start state must be separated: a zero or non-finite distance, or one inside the
        // radius by more than 1e-4, is rejected.
        if (!float.IsFinite(start.Distance) || start.Distance <= Epsilon || start.Distance < cap.Radius - .0001f)
            return false;
        // Box of all four endpoints versus the capsule box; a miss rules out contact for the whole
        // sweep.
        if (cap.OutsideSegmentBounds(Vector3.Min(Vector3.Min(startA, startB), Vector3.Min(endA, endB)),
            Vector3.Max(Vector3.Max(startA, startB), Vector3.Max(endA, endB)))) return false;
        var travelA = endA - startA; var travelB = endB - startB;
        // Every point on the edge moves at most span during the step, so advancing by gap/span
        // cannot jump past the surface.
        float span = MathF.Max(travelA.Length(), travelB.Length());
        if (span <= Epsilon) return false;
        float time = 0f;
        for (int pass = 0; pass < 24; pass++)
        {
            var rootA = startA + travelA * time; var rootB = startB + travelB * time;
            Vector3 delta;
            float distance;
            // The first pass reuses the cached start data instead of recomputing the closest
            // points.
            if (pass == 0) { delta = start.Radial; edgeT = start.EdgeT; distance = start.Distance; }
            else
            {
                delta = EdgeCapsuleDelta(rootA, rootB, cap, out edgeT);
                distance = delta.Length();
            }
            if (!float.IsFinite(distance) || distance <= Epsilon || (time == 0 && distance < cap.Radius - .0001f)) return false;
            normal = pass == 0 ? start.Normal : delta / distance;
            var closest = pass == 0 ? start.Center : Vector3.Lerp(rootA, rootB, edgeT) - delta;
            // If both end positions finish at least a radius out along this normal from the
            // closest axis point, the edge ends clear on this side, so there is no hit.
            float entryA = Vector3.Dot(endA - closest, normal), entryB = Vector3.Dot(endB - closest, normal);
            if (MathF.Min(entryA, entryB) >= cap.Radius + 1e-5f) return false;
            float remaining = distance - cap.Radius;
            if (remaining <= 2e-6f)
            {
                // Depth is how far the end position at edgeT lies inside the radius plus a 1e-5
                // skin.
                depth = cap.Radius + 1e-5f - Vector3.Dot(Vector3.Lerp(endA, endB, edgeT) - closest, normal);
                hitTime = time; hitPoint = Vector3.Lerp(rootA, rootB, edgeT);
                return depth > 1e-6f;
            }
            // Example: gap 0.08, radius 0.05 and span 0.3 advance time by 0.1.
            time += remaining / span;
            if (time > 1) return false;
        }
        return false;
    }

    /// <summary>
    /// Moves the particle along the normal and records the contact. The surface velocity is the
    /// transported start minus the start, over dt, read with the same collider-count stride used to
    /// fill sweptStarts.
    /// </summary>
    private void ApplyEdgeContact(int particle, float correction, Vector3 normal, int capsule,
        int capsuleCount, float invDt)
    {
        if (correction == 0) return;
        positions[particle] += normal * correction;
        contactNormals[particle] += normal;
        contactVelocities[particle] += (
            sweptStarts[particle * capsuleCount + capsule] - previous[particle]) * invDt;
        contactCounts[particle]++;
    }

    /// <summary>
    /// Final audit: a swept hit deeper than 1e-6 or a discrete hit deeper than ConstraintTolerance
    /// on any candidate fails, with a message naming the edge, capsule and depth.
    /// </summary>
    private bool FinalCapsuleContactsSatisfied(ReadOnlySpan<PreparedCapsule> capsules, out string failure)
    {
        failure = null;
        for (int e = 0; e < distances.Length; e++)
        {
            var edge = distances[e];
            if (!edge.MeasureStretch || edge.A == edge.B || CoveredKinematicEdge(edge.A, edge.B)) continue;
            EnsureEdgeBroadphase(e, edge, capsules);
            // c is replaced by the next candidate index, and the loop increment resumes the scan
            // just after it.
            for (int c = 0; ; c++)
            {
                c = NextEdgeCandidate(e, c, capsules.Length);
                if (c >= capsules.Length) break;
                if (EdgeContact(e, edge, c, capsules, out float t, out var n, out float depth, out float time, EdgeContactMode.Sweep)
                    && depth > 1e-6f)
                {
                    failure = $"Unresolved final swept capsule edge {edge.A}/{edge.B}, capsule {c}, time {time}, depth {depth}m";
                    return false;
                }
                if (EdgeContact(e, edge, c, capsules, out t, out n, out depth, out float unusedTime, EdgeContactMode.Discrete)
                    && depth > settings.ConstraintTolerance)
                {
                    failure = $"Unresolved final discrete capsule edge {edge.A}/{edge.B}, capsule {c}, depth {depth}m, tolerance {settings.ConstraintTolerance}m";
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Fails on the first candidate edge contact deeper than 1e-6; edges with both ends kinematic
    /// are skipped.
    /// </summary>
    private bool EdgeContactsSatisfied(ReadOnlySpan<PreparedCapsule> capsules)
    {
        for (int e = 0; e < distances.Length; e++)
        {
            var edge = distances[e];
            if (!edge.MeasureStretch || edge.A == edge.B || inverseMass[edge.A] + inverseMass[edge.B] == 0) continue;
            EnsureEdgeBroadphase(e, edge, capsules);
            for (int c = 0; ; c++)
            {
                c = NextEdgeCandidate(e, c, capsules.Length);
                if (c >= capsules.Length) break;
                if (EdgeContact(e, edge, c, capsules, out float t, out var n, out float depth) && depth > 1e-6f)
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Closest points between the edge and the capsule axis, computed in double precision. s is the
    /// edge parameter and t the axis parameter, and the result points from the axis point to the
    /// edge point.
    /// </summary>
    private static Vector3 EdgeCapsuleDelta(Vector3 a, Vector3 b, in PreparedCapsule cap, out float edgeT)
    {
        static double Dot(Vector3 x, Vector3 y) => (double)x.X * y.X + (double)x.Y * y.Y + (double)x.Z * y.Z;
        var d1 = b - a; var d2 = cap.Axis; var r = a - cap.Capsule.A;
        double aa = Dot(d1, d1), ss = Dot(d2, d2), bs = Dot(d1, d2), fr = Dot(d1, r), sr = Dot(d2, r);
        double denominator = aa * ss - bs * bs, s, t;
        // A zero-length edge projects onto the axis, and a zero-length axis projects onto the
        // edge.
        if (aa <= 1e-16) { s = 0; t = ss <= 1e-16 ? 0 : Math.Clamp(sr/ss,0,1); }
        else if (ss <= 1e-16) { t = 0; s = Math.Clamp(-fr/aa,0,1); }
        else
        {
            // Near-parallel segments, where the cross term is tiny relative to the lengths, take
            // s=0 and let the clamp step below fix t.
            s = denominator > 1e-14 * aa * ss ? Math.Clamp((bs*sr-fr*ss)/denominator,0,1) : 0;
            t = (bs*s+sr)/ss;
            // When t leaves [0,1], it is clamped and s is recomputed as the closest edge point to
            // that axis end.
            if (t < 0) { t = 0; s = Math.Clamp(-fr/aa,0,1); }
            else if (t > 1) { t = 1; s = Math.Clamp((bs-fr)/aa,0,1); }
        }
        edgeT = (float)s;
        return a+d1*edgeT-(cap.Capsule.A+d2*(float)t);
    }

    /// <summary>
    /// Direction to push along when the edge touches the axis exactly: perpendicular to both if
    /// they cross, else perpendicular to the edge, or to the capsule axis for a zero-length edge.
    /// </summary>
    private static Vector3 EdgeContactFallback(Vector3 edge, in PreparedCapsule cap)
    {
        var side = Vector3.Cross(edge, cap.Axis); float sideLength = side.Length();
        if (float.IsFinite(sideLength) && sideLength > Epsilon) return side / sideLength;
        if (edge.LengthSquared() > 1e-16f) return CapsuleFallback(new ClothCapsule(Vector3.Zero, edge, 0f));
        return CapsuleFallback(cap.Capsule);
    }

    /// <summary>
    /// Hard upper limit split by inverse mass. Example: two free particles 1.2 apart with a maximum
    /// of 1 each move 0.1 toward the other.
    /// </summary>
    private void ProjectUpperDistance(int a, int b, float maximum)
    {
        float sum = inverseMass[a] + inverseMass[b];
        if (sum == 0) return;
        var delta = positions[b] - positions[a]; float length = delta.Length();
        if (length <= maximum || length <= Epsilon) return;
        var correction = delta * ((length - maximum) / (length * sum));
        positions[a] += correction * inverseMass[a];
        positions[b] -= correction * inverseMass[b];
    }

    /// <summary>
    /// Compliant correction of one signed dihedral hinge. The hinge gradients are weighted by
    /// inverse mass and scaled by the rest-scale sign, which is zero for hinges skipped as
    /// degenerate.
    /// </summary>
    private void SolveAngularBend(int index, float inverseDtSquared)
    {
        float sign = angularRestScale[index];
        if (sign == 0) return;
        ClothAngularBend b = angularBends[index];
        float wa = inverseMass[b.A], wb = inverseMass[b.B], wc = inverseMass[b.C], wd = inverseMass[b.D];
        if (wa + wb + wc + wd == 0) return;
        if (!SignedDihedral.TryEvaluate(positions[b.A], positions[b.B], positions[b.C], positions[b.D], out var hinge))
        { LastDegenerateAngularBendEvaluations++; return; }
        // The effective inverse mass of the hinge is sign squared times the sum of each vertex's
        // inverse mass times its squared gradient.
        float denominator = sign * sign * (wa * hinge.A.LengthSquared() + wb * hinge.B.LengthSquared() +
            wc * hinge.C.LengthSquared() + wd * hinge.D.LengthSquared());
        float alpha = b.Compliance * inverseDtSquared;
        if (denominator <= Epsilon || !float.IsFinite(denominator + alpha)) return;
        // Standard compliant multiplier update on the wrapped angle error.
        float deltaLambda = (-(sign*SignedDihedral.Wrap(hinge.Angle-b.RestAngle)) - alpha * angularLambda[index]) / (denominator + alpha);
        float angleCorrection = deltaLambda * denominator / sign;
        // Keep one hinge from collapsing an unresolved sliver and producing a
        // huge normal kick before the next sweep. This is not a blanket
        // positional safe zone; 20 degrees per adjacent hinge per sweep.
        const float MaximumBendRadians = 20f / 180f * MathF.PI;
        // Example: a predicted correction of 0.7 rad against the limit of about 0.349 rad halves
        // deltaLambda.
        if (MathF.Abs(angleCorrection) > MaximumBendRadians) deltaLambda *= MaximumBendRadians / MathF.Abs(angleCorrection);
        angularLambda[index] += deltaLambda;
        float multiplier = sign * deltaLambda;
        positions[b.A] += hinge.A * (wa * multiplier);
        positions[b.B] += hinge.B * (wb * multiplier);
        positions[b.C] += hinge.C * (wc * multiplier);
        positions[b.D] += hinge.D * (wd * multiplier);
    }

    /// <summary>
    /// Compliant distance constraint: deltaLambda equals (-C - alpha*lambda)/(w_a + w_b + alpha).
    /// In unilateral mode lambda is kept at or below zero, so it only pulls the ends together and
    /// can release what it accumulated once slack.
    /// </summary>
    private void SolveDistance(int a, int b, float rest, float alpha, ref float lambda, bool unilateral)
    {
        float sum = inverseMass[a] + inverseMass[b];
        if (sum == 0) return;
        var delta = positions[b] - positions[a]; float length = delta.Length(), c = length - rest;
        // A slack unilateral constraint with nothing accumulated has nothing to do.
        if (unilateral && c <= 0 && lambda == 0) return;
        Vector3 grad; float invDenom, deltaLambda;
        if (length > Epsilon) grad = delta / length;
        else
        {
            // Coincident endpoints with zero rest length are already satisfied.
            if (rest == 0) return;
            // Coincident endpoints with a nonzero rest length separate along the rest-shape
            // direction, or along Right if that is also degenerate.
            var referenceDelta = reference[b] - reference[a]; float referenceLength = referenceDelta.Length();
            grad = referenceLength > Epsilon ? referenceDelta / referenceLength : Vector3.Right;
        }
        invDenom = 1f / (sum + alpha); deltaLambda = -c * invDenom - lambda * (1 - sum * invDenom);
        if (unilateral) { float candidate = MathF.Min(0, lambda + deltaLambda); deltaLambda = candidate - lambda; lambda = candidate; }
        else lambda += deltaLambda;
        positions[a] -= grad * (inverseMass[a] * deltaLambda);
        positions[b] += grad * (inverseMass[b] * deltaLambda);
    }

    /// <summary>
    /// Per-particle counterpart of NextEdgeCandidate, scanning particleCandidateMasks.
    /// </summary>
    private int NextParticleCandidate(int particle, int first, int activeCount)
    {
        if (first >= activeCount) return activeCount;
        int word = first / 64, wordBase = particle * edgeCandidateWords;
        ulong bits = particleCandidateMasks[wordBase + word] & (ulong.MaxValue << first % 64);
        while (true)
        {
            if (bits != 0) return Math.Min(activeCount, word * 64 + System.Numerics.BitOperations.TrailingZeroCount(bits));
            if (++word >= (activeCount + 63) / 64) return activeCount;
            bits = particleCandidateMasks[wordBase + word];
        }
    }

    /// <summary>
    /// With embedded anchors allowed, free particles are projected on their own first; then each
    /// measured edge with a free end is projected. Continuous mode uses the start-to-current path,
    /// otherwise only current positions. The return value counts projections that moved something.
    /// </summary>
    private int ProjectSurfaceEdges(float invDt)
    {
        int corrections = 0;
        if (settings.AllowEmbeddedAnchors)
            for (int particle = 0; particle < positions.Length; particle++) if (inverseMass[particle] > 0f)
                foreach (var surface in triangleSurfaces)
                {
                    var projection = continuousSurfaceProjection
                        ? surface.ProjectPoint(previous[particle], positions[particle], inverseMass[particle], invDt)
                        : surface.ProjectCurrent(positions[particle], positions[particle], false, inverseMass[particle], 0, invDt, -1);
                    // A zero delta means this surface found no contact for the particle.
                    if (projection.DeltaA == Vector3.Zero) continue;
                    positions[particle] += projection.DeltaA; contactNormals[particle] += projection.Normal;
                    contactVelocities[particle] += projection.SurfaceVelocity; contactCounts[particle]++;
                    corrections++;
                }
        foreach (var edge in distances)
        {
            if (!edge.MeasureStretch || edge.A == edge.B || inverseMass[edge.A] + inverseMass[edge.B] == 0) continue;
            foreach (var surface in triangleSurfaces)
            {
                var projection = continuousSurfaceProjection
                    ? surface.ProjectEdge(previous[edge.A], previous[edge.B], positions[edge.A], positions[edge.B],
                        inverseMass[edge.A], inverseMass[edge.B], invDt, AttachedRoot(edge.A, edge.B))
                    : surface.ProjectCurrent(positions[edge.A], positions[edge.B], true,
                        inverseMass[edge.A], inverseMass[edge.B], invDt, AttachedRoot(edge.A, edge.B));
                if (projection.DeltaA == Vector3.Zero && projection.DeltaB == Vector3.Zero) continue;
                // Deltas for kinematic endpoints are dropped, so only free ends move and record
                // contact data.
                if (inverseMass[edge.A] > 0)
                {
                    positions[edge.A] += projection.DeltaA; contactNormals[edge.A] += projection.Normal;
                    contactVelocities[edge.A] += projection.SurfaceVelocity; contactCounts[edge.A]++;
                }
                if (inverseMass[edge.B] > 0)
                {
                    positions[edge.B] += projection.DeltaB; contactNormals[edge.B] += projection.Normal;
                    contactVelocities[edge.B] += projection.SurfaceVelocity; contactCounts[edge.B]++;
                }
                corrections++;
            }
        }
        return corrections;
    }

    /// <summary>
    /// Total lexicographic order over a capsule's current and previous pose and its shape,
    /// returning 0 only when every compared field ties.
    /// </summary>
    private static int CompareCapsules(in PreparedCapsule a, in PreparedCapsule b)
    {
        int c = CompareVector(a.Capsule.A, b.Capsule.A);
        if (c != 0) return c;
        c = CompareVector(a.Capsule.B, b.Capsule.B);
        if (c != 0) return c;
        c = a.Radius.CompareTo(b.Radius);
        if (c != 0) return c;
        c = CompareVector(a.OldA, b.OldA);
        if (c != 0) return c;
        c = CompareVector(a.OldAxis, b.OldAxis);
        if (c != 0) return c;
        c = a.RadialScale.CompareTo(b.RadialScale);
        if (c != 0) return c;
        c = a.Capsule.RadiusU.CompareTo(b.Capsule.RadiusU);
        if (c != 0) return c;
        c = a.Capsule.RadiusV.CompareTo(b.Capsule.RadiusV);
        if (c != 0) return c;
        return CompareVector(a.Capsule.AxisU, b.Capsule.AxisU);
    }

    /// <summary>
    /// Orders by X, then Y, then Z.
    /// </summary>
    private static int CompareVector(Vector3 a, Vector3 b)
    {
        int value = a.X.CompareTo(b.X);
        if (value != 0) return value;
        value = a.Y.CompareTo(b.Y);
        return value != 0 ? value : a.Z.CompareTo(b.Z);
    }

    /// <summary>
    /// Sweeps a point against a round capsule, or delegates to the ellipse metric. On a hit, the
    /// point is placed on the surface at entry, keeps the rest of its motion minus the inward
    /// normal part, and gets a 1e-5 skin. It returns false when the start is inside, the point does
    /// not move, or there is no entry.
    /// </summary>
    private static bool SweepCapsule(Vector3 start, Vector3 end, in PreparedCapsule cap, out Vector3 projected, out Vector3 normal, out float time)
    {
        if (cap.HasEllipse)
            return cap.Ellipse.SweepPoint(start, end, out projected, out normal, out time);
        projected = end; normal = Vector3.Zero; time = float.PositiveInfinity;
        var from = start - cap.Closest(start);
        float d0 = from.Length();
        if (d0 < cap.Radius - .0001f) return false;
        var travel = end - start;
        if (travel.LengthSquared() < 1e-16f) return false;
        // Touching band from radius-1e-4 to radius+1e-5: a start there counts as a time-0 contact
        // only when moving inward.
        if (d0 <= cap.Radius + .00001f && d0 > Epsilon)
        {
            normal = from / d0;
            if (Vector3.Dot(travel, normal) >= 0) return false;
            time = 0;
        }
        else
        {
            time = float.PositiveInfinity;
            if (cap.Length > Epsilon)
            {
                var relativeOrigin = start - cap.Capsule.A;
                float origin = Vector3.Dot(relativeOrigin, cap.UnitAxis);
                float along = Vector3.Dot(travel, cap.UnitAxis);
                var radialOrigin = relativeOrigin - cap.UnitAxis * origin;
                var radialTravel = travel - cap.UnitAxis * along;
                float radialAlong = radialTravel.LengthSquared();
                float coupling = Vector3.Dot(radialOrigin, radialTravel);
                float radial = radialOrigin.LengthSquared() - cap.RadiusSquared;
                // Side entry solves |radialOrigin + s*radialTravel| = R; the earlier root counts
                // only if s and its axial position fall within the step and the segment. The end
                // spheres cover the caps.
                float discriminant = coupling * coupling - radialAlong * radial;
                if (radialAlong > 1e-16f && discriminant >= 0)
                {
                    float side = (-coupling - MathF.Sqrt(discriminant)) / radialAlong;
                    float axisProjection = origin + side * along;
                    if (side >= 0 && side <= 1 && axisProjection >= 0 && axisProjection <= cap.Length) time = side;
                }
            }
            time = MathF.Min(time, SphereEntry(start, travel, cap.Capsule.A, cap.RadiusSquared));
            time = MathF.Min(time, SphereEntry(start, travel, cap.Capsule.B, cap.RadiusSquared));
            if (!float.IsFinite(time)) return false;
            var boundary = start + travel * time;
            normal = boundary - cap.Closest(boundary);
            float distance = normal.Length();
            if (distance < Epsilon) return false;
            normal /= distance;
        }
        var contact = start + travel * time;
        contact = cap.Closest(contact) + normal * cap.Radius;
        var remainder = end - contact;
        float negative = MathF.Min(0, Vector3.Dot(remainder, normal));
        // Example: remainder (0.3,-0.1,0) with normal (0,1,0) removes the -0.1 and ends at contact
        // plus (0.3,1e-5,0).
        projected = contact + remainder - normal * negative + normal * 1e-5f;
        return true;
    }

    /// <summary>
    /// First parameter in [0,1] where the moving point reaches the sphere. A start inside gives a
    /// negative root and reports no entry.
    /// </summary>
    private static float SphereEntry(Vector3 start, Vector3 travel, Vector3 center, float radiusSquared)
    {
        var relative = start - center;
        float a = travel.LengthSquared(), b = Vector3.Dot(relative, travel);
        float c = relative.LengthSquared() - radiusSquared, discriminant = b * b - a * c;
        if (a < 1e-16f || discriminant < 0) return float.PositiveInfinity;
        float root = (-b - MathF.Sqrt(discriminant)) / a;
        return root >= 0 && root <= 1 ? root : float.PositiveInfinity;
    }

    /// <summary>
    /// Unit vector perpendicular to the capsule axis, crossing with Z unless the axis is mostly
    /// along Z; a zero-length axis gives Right.
    /// </summary>
    private static Vector3 CapsuleFallback(ClothCapsule capsule)
    {
        var axis = capsule.B - capsule.A; float length = axis.Length(); if (length < Epsilon) return Vector3.Right; axis /= length;
        return Vector3.Normalize(Vector3.Cross(axis, MathF.Abs(axis.Z) < .8f ? Vector3.UnitZ : Vector3.Right));
    }

    /// <summary>
    /// Keeps the direction and caps the magnitude: MaxSpeed 10 halves a velocity of length 20.
    /// </summary>
    private Vector3 LimitSpeed(Vector3 velocity)
    {
        float speed = velocity.Length();
        return speed <= settings.MaxSpeed ? velocity : velocity * (settings.MaxSpeed / speed);
    }

    /// <summary>
    /// Largest absolute overshoot over measured edges. Example: rest 0.1, ratio 1.1 and length 0.12
    /// give 0.01. Returns 0 if no edge exceeds the ratio, and infinity for a non-finite length.
    /// </summary>
    internal float MaximumStretchExcess(float ratio)
    {
        if (!float.IsFinite(ratio) || ratio < 1f) throw new ArgumentException("Invalid stretch safety ratio");
        float maximum=0f;
        foreach (var d in distances) if (d.MeasureStretch && d.RestLength>Epsilon) { float length=Vector3.Distance(positions[d.A],positions[d.B]); if(!float.IsFinite(length)) return float.PositiveInfinity; maximum=MathF.Max(maximum,length-ratio*d.RestLength); }
        return maximum;
    }
    /// <summary>
    /// Maximum length over rest length for measured edges with positive rest, with a floor of 1 so
    /// compression never lowers it.
    /// </summary>
    private float MeasureStretch()
    {
        float value = 1f;
        for (int i = 0; i < distances.Length; i++)
        {
            var d = distances[i];
            if (!d.MeasureStretch || d.RestLength <= Epsilon) continue;
            value = MathF.Max(value, Vector3.Distance(positions[d.A], positions[d.B]) / d.RestLength);
        }
        return value;
    }

    /// <summary>
    /// Area-weighted vertex normals from summed face cross products. Faces with non-finite cross
    /// products are skipped, and vertices with no usable faces get Up.
    /// </summary>
    private void RecalculateNormals()
    {
        Array.Clear(normals);
        for (int i = 0; i < triangles.Length; i++)
        {
            var t = triangles[i];
            var face = Vector3.Cross(positions[t.B] - positions[t.A], positions[t.C] - positions[t.A]);
            if (!Finite(face)) continue;
            normals[t.A] += face; normals[t.B] += face; normals[t.C] += face;
        }
        for (int i = 0; i < normals.Length; i++) { float length = normals[i].Length(); normals[i] = float.IsFinite(length) && length > Epsilon ? normals[i] / length : Vector3.Up; }
    }

    /// <summary>
    /// Rejects invalid coefficients, then returns a copy with iterations clamped to 2–4, maximum
    /// iterations to 4–32 and friction to [0,1], so a negative friction becomes 0.
    /// </summary>
    private static ClothSolverSettings ValidateSettings(ClothSolverSettings value)
    {
        if (value.MaterialSweepsPerContact is < 1 or > 16)
            throw new ArgumentException("Material sweeps per contact must be1-16.");
        ValidateNonnegative(value.DampingRate); ValidateNonnegative(value.DragRate); ValidateNonnegative(value.CollisionThickness);
        ValidateNonnegative(value.SoftPinCompliance);
        if (!float.IsFinite(value.Friction) || !float.IsFinite(value.MaxSpeed) || value.MaxSpeed <= 0)
            throw new ArgumentException("Friction must be finite and maximum speed positive and finite.");
        if (!float.IsFinite(value.StrainRatioTolerance) || value.StrainRatioTolerance < 0 || value.StrainRatioTolerance > .01f ||
            !float.IsFinite(value.ConstraintTolerance) || value.ConstraintTolerance < 0 || value.ConstraintTolerance > .001f)
            throw new ArgumentException("Convergence tolerances must be finite, nonnegative, and no greater than 1% strain / 1 mm.");
        // The strain limit is either off (ratio 0 with 0 passes) or on with a ratio in [1,2] and
        // 1–64 passes.
        if (!float.IsFinite(value.StrainLimitRatio) ||
            !((value.StrainLimitRatio == 0 && value.StrainLimitPasses == 0) ||
              (value.StrainLimitRatio >= 1 && value.StrainLimitRatio <= 2 && value.StrainLimitPasses is >= 1 and <= 64)))
            throw new ArgumentException("Material strain limit must be disabled (0/0) or ratio [1,2] with 1-64 passes.");
        // Edge-capsule collision is accepted only together with an enabled strain phase.
        if (value.EdgeCapsuleCollision && value.StrainLimitPasses == 0)
            throw new ArgumentException("Edge capsule collision requires the bounded material strain phase.");
        return value with { Iterations = Math.Clamp(value.Iterations, 2, 4), MaximumIterations = Math.Clamp(value.MaximumIterations, 4, 32), Friction = Math.Clamp(value.Friction, 0, 1) };
    }
    private void ValidateTargets(ReadOnlySpan<Vector3> targets) { if (targets.Length != positions.Length) throw new ArgumentException("Target count must match the proxy."); ValidateVectors(targets); }
    private static void ValidateVectors(ReadOnlySpan<Vector3> values) { for (int i = 0; i < values.Length; i++) if (!Finite(values[i])) throw new ArgumentException("Positions must be finite."); }
    private static void ValidateIndex(int index, int count) { if ((uint)index >= (uint)count) throw new ArgumentException("Constraint or triangle index outside proxy."); }
    private static void ValidateNonnegative(float value) { if (!float.IsFinite(value) || value < 0) throw new ArgumentException("Expected a finite nonnegative constraint or setting."); }
    private static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    /// <summary>
    /// Selects which tests EdgeContact runs: swept only, discrete only, or either.
    /// </summary>
    private enum EdgeContactMode { Any=0, Sweep=1, Discrete=2 }

    /// <summary>
    /// Cached separation between one edge and one capsule at the start of a step. It holds the
    /// radial offset, push normal, closest axis point, distance and edge parameter, and SweepEdge's
    /// first pass reads it. The cache is cleared at the start of every step.
    /// </summary>
    private struct EdgeSweepStart
    {
        public Vector3 Radial, Normal, Center;
        public float Distance, EdgeT;
        public bool Valid;
    }
}
