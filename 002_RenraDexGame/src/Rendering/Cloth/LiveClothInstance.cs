/*
 * Simulates a skinned character's cloth each frame and writes vertex positions and normals into
 * render arrays registered with Pose. The constructor picks one of two modes. With
 * ControlledMotion, bounded follow adds capped ClothBoundedFollow offsets to skinned vertices.
 * Otherwise each proxy gets an XPBD solver stepped at a fixed rate against interpolated anchors
 * and capsules, and particles reach the meshes through per-triangle frames. TryAdvance and
 * TryAdvanceWorker share TryAdvanceCore, which keeps last translation, scale and leftover time
 * between calls; the worker path skips geometry, which PresentParticles later builds from
 * snapshots. A caught failure sets FailureReason, and every later advance then returns false.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RenraDex.Core;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

/// <summary>
/// The mode is fixed at construction: bounded follow leaves _proxies empty and fills
/// _boundedProxies, while XPBD mode leaves _boundedProxies null. Methods branch on that null check.
/// </summary>
public sealed class LiveClothInstance
{
    /// <summary>
    /// Null selects the XPBD path in TryAdvanceCore, CreateParticleSnapshot and GetSnapshot.
    /// Non-null means bounded follow, with one entry per asset proxy in asset order, so a binding's
    /// ProxyIndex indexes it directly.
    /// </summary>
    private BoundedProxyState[] _boundedProxies;
    /// <summary>
    /// Per binding and per render vertex: the clamped displacement computed in the latest
    /// TransferBoundedGeometry. Interpolated vertices read entries of the same array, so a source
    /// index below the current vertex gets this frame's value and a higher one gets last frame's.
    /// </summary>
    private Vector3[][] _boundedRenderOffsets;
    /// <summary>
    /// Set only when the asset has a RearPanelGuide. TransferBoundedGeometry updates it from the
    /// bones once, then applies it to every vertex of every non-skin-offset binding.
    /// </summary>
    private HeelGuide.Pose _heelGuide;
    /// <summary>
    /// Seconds of simulation time one call may catch up. WouldExceedTimeBudget compares the pending
    /// accumulator against it, and exceeding it resets the cloth instead of running a long burst of
    /// steps.
    /// </summary>
    private const double CatchUpBudget = 0.1;
    /// <summary>
    /// Clip name last seen by TryAdvanceCore. A change of name is the only moment _transitionStepHz
    /// is recomputed.
    /// </summary>
    private string _timingClip;
    private readonly ClothPhysicsAsset _asset;
    private readonly ProxyState[] _proxies;
    private readonly RenderState[] _render;
    /// <summary>
    /// Distinct joints named by any proxy anchor influence. UpdateJointRotations reads only these.
    /// </summary>
    private readonly int[] _anchorJoints;
    /// <summary>
    /// Indexed by joint number, not by position in _anchorJoints, so it is sized to the largest
    /// anchor joint plus one and other slots stay unused.
    /// </summary>
    private readonly Quaternion[] _jointRotations;
    /// <summary>
    /// Once true it is never cleared here. From then on every UpdateTargets also writes model-space
    /// PoseTargets and PoseRotations, which CopyPoseSnapshot and PresentParticles rely on.
    /// </summary>
    private bool _capturePose;
    /// <summary>
    /// False until the first successful reset, so the first advance always resets whatever the time
    /// step.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Simulated time not yet consumed by fixed steps. It stays below one FixedStep after each XPBD
    /// advance and is zeroed by current-pose timing, resets and bounded follow.
    /// </summary>
    private double _accumulator;
    /// <summary>
    /// World translation divided by the uniform scale, so teleport detection and root inertia work
    /// in model units regardless of render scale.
    /// </summary>
    private Vector3 _lastTranslation;
    private float _lastScale;
    /// <summary>
    /// Floor plane for fine render projection, in the model's rotated-away frame. Distance already
    /// includes a 0.004 margin, and TransferGeometry adds each binding's RenderClearance on top.
    /// </summary>
    private Vector3 _modelFloorNormal;
    private float _modelFloorDistance;
    /// <summary>
    /// Running totals over every proxy step since construction. They only feed the averages and
    /// maxima reported by GetSnapshot.
    /// </summary>
    private long _proxySteps;
    private long _constraintIterations;
    private long _adaptiveProxySteps;
    private int _maximumConstraintIterations;
    private int _maximumStrainLimitPasses;
    private long _strainLimitPasses;
    private long _strainLimitedProxySteps;
    /// <summary>
    /// Builds bounded-mode render state. Each binding must keep its mesh's original source vertices
    /// with no vertex cache, because TransferBoundedGeometry re-skins every vertex from source data
    /// through ModernMeshDeformation. A null SourceVertices fails the length comparison and throws
    /// too.
    /// </summary>
    private RenderState[] CreateBoundedRender(ClothPhysicsAsset asset)
    {
        var rendered = new RenderState[asset.Bindings.Length];
        if (asset.RearPanelGuide is not null)
        {
            _heelGuide = new HeelGuide.Pose(asset.RearPanelGuide);
        }
        _boundedRenderOffsets = new Vector3[rendered.Length][];
        for (var i = 0; i < rendered.Length; i++)
        {
            var binding = asset.Bindings[i];
            if (binding.Mesh.SourceVertices?.Length != binding.Vertices.Length ||
                binding.Mesh.VertexCacheActive)
            {
                throw new InvalidDataException(
                    "Bounded follow requires original skinned mesh vertices without a vertex cache.");
            }
            rendered[i] = new RenderState
            {
                Binding = binding,
                Positions = new Vector3[binding.Vertices.Length],
                Normals = new Vector3[binding.Vertices.Length]
            };
            _boundedRenderOffsets[i] = new Vector3[binding.Vertices.Length];
            // Pose keeps these exact arrays. Later transfers write into them in place, so they
            // must never be replaced.
            Pose.Add(binding.Mesh, rendered[i].Positions, rendered[i].Normals);
        }
        return rendered;
    }

    /// <summary>
    /// Bounded follow does no fixed stepping: each call rebuilds anchor targets from the skin
    /// matrices in the rotated frame, then resets or advances ClothBoundedFollow once with the full
    /// frame time. It converts the resulting offsets back to model space for the render transfer.
    /// Only the listed exception types are caught and latched into FailureReason; anything else
    /// propagates.
    /// </summary>
    private bool TryAdvanceBounded(
        float seconds,
        SkeletonAnimator animator,
        Matrix renderWorld,
        float floorWorldY,
        Vector3 wind,
        bool transferGeometry,
        System.Threading.CancellationToken cancellationToken)
    {
        long simulationStart = Stopwatch.GetTimestamp();
        try
        {
            if (!float.IsFinite(seconds) || seconds < 0f || !float.IsFinite(floorWorldY) ||
                !Finite(wind))
            {
                throw new ArgumentException("Invalid bounded follow time or environment.");
            }
            // Decompose must succeed with positive, finite, uniform scale (axes within 0.001 of
            // each other), because all later math divides by scale.X alone and uses only the
            // rotation.
            if (!renderWorld.Decompose(
                    out var scale, out var rotation, out var worldTranslation) ||
                !Finite(scale) || !Finite(worldTranslation) || scale.X <= 0f ||
                MathF.Abs(scale.X - scale.Y) > 0.001f || MathF.Abs(scale.X - scale.Z) > 0.001f)
            {
                throw new InvalidDataException("Bounded follow requires a finite uniform model transform.");
            }
            var orientation = Matrix.CreateFromQuaternion(rotation);
            // Targets live in a frame with the model's rotation but no translation or scale.
            // toModel rotates results back so they can be added to skinned model-space vertices.
            var toModel = Matrix.Invert(orientation);
            if (!Finite(orientation.Right) || !Finite(orientation.Up) || !Finite(orientation.Backward))
            {
                throw new InvalidDataException("Nonfinite bounded follow orientation.");
            }
            var translation = worldTranslation / scale.X;
            var translationDelta = translation - _lastTranslation;
            var displacement = translationDelta.LengthSquared();
            // displacement is squared. More than 9 (a 3-unit jump) always counts as a teleport.
            // After initialization, more than 0.01 counts too when it beats 400·t², a speed of 20
            // units per second. At t = 1/60 that bound is about 0.111, so a jump over roughly
            // 0.333 units resets.
            var teleport = displacement > 9f ||
                _initialized &&
                displacement > 0.01f &&
                displacement > 400f * seconds * seconds;
            // Besides a teleport, a reset happens on the first call, on a frame longer than 0.1 s
            // (with a small tolerance), or when scale changes by more than 0.001.
            var reset = !_initialized || seconds > 0.100001f ||
                MathF.Abs(scale.X - _lastScale) > 0.001f || teleport;
            // Reallocated only when the skeleton's bone count changes. The matrices are copied
            // each call, so later use does not see the animator's array changing.
            if (_boundedBones.Length != animator.BoneCount)
            {
                _boundedBones = new Matrix[animator.BoneCount];
            }
            animator.SkinMatrices.CopyTo(_boundedBones, 0);
            // Per-frame diagnostics. MaxStretchRatio is pinned at 1 because bounded follow never
            // stretches a constraint, and the contact figures stay zero in this mode.
            MaxDisplacement = 0f;
            MaxStretchRatio = 1f;
            MaxPenetration = 0f;
            RenderMaxPenetration = 0f;
            CollisionContacts = 0;
            FineContactCorrections = 0;
            MaxFineContactCorrection = 0f;
            foreach (var proxy in _boundedProxies)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (var i = 0; i < proxy.Targets.Length; i++)
                {
                    var point = Vector3.Zero;
                    foreach (var influence in proxy.Definition.Anchors[i])
                    {
                        // Linear blend skinning of the anchor's bind position over its weighted
                        // joints. Only the rotation is applied afterwards, so world translation
                        // never enters the targets.
                        point += Vector3.Transform(influence.BindPosition, _boundedBones[influence.Joint]) *
                            influence.Weight;
                    }
                    proxy.Targets[i] = Vector3.Transform(point, orientation);
                    if (!Finite(proxy.Targets[i]))
                    {
                        throw new InvalidDataException("Nonfinite bounded follow anchor.");
                    }
                }
                if (reset)
                {
                    // Reset snaps the follow state onto the current targets. Advance integrates
                    // over the elapsed seconds and also receives the root movement so offsets can
                    // react to it.
                    proxy.Follow.Reset(proxy.Targets);
                }
                else
                {
                    proxy.Follow.Advance(seconds, proxy.Targets, translationDelta);
                }
                for (var i = 0; i < proxy.Targets.Length; i++)
                {
                    var offset = proxy.Follow.Offsets[i];
                    // A zero offset skips the transform and stays exactly zero, which later lets
                    // vertices skip the addition entirely.
                    proxy.ModelOffsets[i] = offset == Vector3.Zero
                        ? Vector3.Zero
                        : Vector3.TransformNormal(offset, toModel);
                    proxy.ModelPositions[i] = Vector3.Transform(proxy.Targets[i] + offset, toModel);
                    MaxDisplacement = MathF.Max(MaxDisplacement, offset.Length());
                }
            }
            // A reset counts as a reset, not a step, and a zero-length frame counts as neither.
            if (reset) { ResetCount++; _initialized = true; }
            else if (seconds > 0f) SimulationSteps++;
            _lastTranslation = translation;
            _lastScale = scale.X;
            // Bounded follow keeps no leftover time, so the accumulator reported by GetSnapshot
            // reads zero in this mode.
            _accumulator = 0.0;
            SimulationMilliseconds = Stopwatch.GetElapsedTime(simulationStart).TotalMilliseconds;
            long transferStart = Stopwatch.GetTimestamp();
            // Runs inside the try block, so a non-finite render vertex thrown here is latched like
            // any other failure. The worker path passes false and leaves the render arrays
            // untouched.
            if (transferGeometry) TransferBoundedGeometry();
            TransferMilliseconds = Stopwatch.GetElapsedTime(transferStart).TotalMilliseconds;
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or ArithmeticException or
            IndexOutOfRangeException)
        {
            FailureReason = exception.Message;
            SimulationMilliseconds = Stopwatch.GetElapsedTime(simulationStart).TotalMilliseconds;
            return false;
        }
    }

    /// <summary>
    /// Writes render vertices for bounded follow. Skin-offset bindings are skinned and shifted by
    /// one masked offset vector. Other bindings blend proxy offsets barycentrically, cap the length
    /// at ControlledMotion.MaxDistance, re-skin the source vertex, optionally re-pose tabard and
    /// heel regions, and finally add the displacement.
    /// </summary>
    private void TransferBoundedGeometry()
    {
        var maximumDistance = _asset.ControlledMotion.MaxDistance;
        _heelGuide?.Update(_boundedBones);
        for (var b = 0; b < _render.Length; b++)
        {
            var render = _render[b];
            var binding = render.Binding;
            var proxy = _boundedProxies[binding.ProxyIndex];
            if (binding.SkinOffset is { } skin)
            {
                // One offset vector per binding per frame. Each vertex adds it scaled by its mask
                // weight, so a mask of 0 leaves a vertex purely skinned.
                var offset = skin.CurrentVector(_boundedBones);
                for (var i = 0; i < render.Positions.Length; i++)
                {
                    ModernMeshDeformation.DeformVertex(
                        binding.Mesh, i, _boundedBones, out var position, out var normal);
                    if (skin.Mask[i] != 0f && offset != Vector3.Zero)
                    {
                        position += skin.Mask[i] * offset;
                    }
                    if (!Finite(position) || !Finite(normal))
                    {
                        throw new InvalidDataException("Nonfinite skin offset vertex.");
                    }
                    render.Positions[i] = position;
                    render.Normals[i] = normal;
                }
                continue;
            }
            var offsets = _boundedRenderOffsets[b];
            var tabard = binding.FrontTabard;
            var tabardBlend = 1f;
            // Fetched once per binding. Without a tabard the frame is identity and the blend stays
            // 1, though neither is then read.
            var tabardFrame = tabard?.CurrentFrame(_boundedBones, out tabardBlend) ?? Matrix.Identity;
            for (var i = 0; i < offsets.Length; i++)
            {
                var vertex = binding.Vertices[i];
                var convex = ClothBoundedFollow.ConvexWeights(vertex.Barycentric);
                Vector3 displacement;
                // Vertices at or past InterpolationSourceCount store three source vertex indices
                // as floats in RestFrameOffset and blend their already-computed offsets. Earlier
                // vertices read the proxy triangle they are bound to.
                if (binding.InterpolationSourceCount > 0 &&
                    i >= binding.InterpolationSourceCount)
                {
                    var source = vertex.RestFrameOffset;
                    displacement = offsets[(int)source.X] * convex.X +
                        offsets[(int)source.Y] * convex.Y +
                        offsets[(int)source.Z] * convex.Z;
                }
                else
                {
                    var triangle = proxy.Definition.Triangles[vertex.Triangle];
                    displacement = proxy.ModelOffsets[triangle[0]] * convex.X +
                        proxy.ModelOffsets[triangle[1]] * convex.Y +
                        proxy.ModelOffsets[triangle[2]] * convex.Z;
                }
                var length = displacement.Length();
                // Caps displacement length. With MaxDistance 0.05 and a length of 0.1, the vector
                // is scaled by 0.5. A non-positive MaxDistance zeroes any nonzero displacement.
                if (length > maximumDistance)
                {
                    displacement = maximumDistance > 0f
                        ? displacement * (maximumDistance / length)
                        : Vector3.Zero;
                }
                offsets[i] = displacement;
                // Skinning always starts from the mesh's original vertex, so tabard, heel and
                // follow adjustments are layered on a fresh skinned position every frame.
                ModernMeshDeformation.DeformVertex(
                    binding.Mesh, i, _boundedBones, out var position, out var normal);
                if (tabard is not null)
                {
                    // Only vertices with a free weight, or any vertex once a pelvis ramp exists,
                    // take the tabard path. Others keep the plain skinned result.
                    if (tabard.Free[i] > 0f || tabard.PelvisRamp.HasValue)
                    {
                        var rest = binding.Mesh.SourceVertices![i];
                        var intendedPosition = position;
                        var intendedNormal = normal;
                        if (tabard.PelvisRamp is { } ramp)
                        {
                            // Rest heights at or above ramp.Y give 0, and those at or below ramp.X
                            // give 1. Smoothstep then eases the value. With ramp (0.8, 1.0) and
                            // rest Y 0.9, load is 0.5 and attachment 0.5; at 0.95, load is 0.25
                            // and attachment about 0.156.
                            var load = MathHelper.Clamp((ramp.Y - rest.Position.Y) / (ramp.Y - ramp.X), 0f, 1f);
                            var attachment = load * load * (3f - 2f * load);
                            // Vertices are pulled toward their rest pose carried rigidly by the
                            // owner bone, in proportion to attachment.
                            var ownerBones = _boundedBones[tabard.Owner];
                            position = Vector3.Lerp(
                                position,
                                Vector3.Transform(rest.Position, ownerBones),
                                attachment);
                            normal = Vector3.Lerp(
                                normal,
                                Vector3.TransformNormal(rest.Normal, ownerBones),
                                attachment);
                            // Normalizes only above a tiny squared length, so a degenerate blend
                            // keeps its zero normal instead of producing NaN.
                            if (normal.LengthSquared() > 0.000000000001f) normal.Normalize();
                        }
                        // Free weight then moves the vertex toward its rest pose carried by the
                        // tabard frame, with 1 fully rigid to that frame.
                        position = Vector3.Lerp(
                            position,
                            Vector3.Transform(rest.Position, tabardFrame),
                            tabard.Free[i]);
                        normal = Vector3.Lerp(
                            normal,
                            Vector3.TransformNormal(rest.Normal, tabardFrame),
                            tabard.Free[i]);
                        // With a pelvis ramp, the whole tabard result is blended back toward the
                        // plain skinned pose by the frame's blend value. Without a ramp that value
                        // is ignored.
                        if (tabard.PelvisRamp.HasValue)
                        {
                            position = Vector3.Lerp(intendedPosition, position, tabardBlend);
                            normal = Vector3.Lerp(intendedNormal, normal, tabardBlend);
                        }
                        if (normal.LengthSquared() > 0.000000000001f) normal.Normalize();
                    }
                }
                if (_heelGuide is not null)
                {
                    // The guide works from the vertex's rest height and edits the skinned position
                    // and normal in place before displacement is added.
                    _heelGuide.Apply(
                        binding.Mesh.SourceVertices![i].Position.Y,
                        ref position,
                        ref normal);
                }
                render.Positions[i] = displacement == Vector3.Zero ? position : position + displacement;
                render.Normals[i] = normal;
                // Checks the final vertex so a bad frame throws before non-finite data lingers in
                // Pose's arrays beyond this vertex.
                if (!Finite(render.Positions[i]) || !Finite(normal))
                {
                    throw new InvalidDataException("Nonfinite bounded follow render vertex.");
                }
            }
        }
    }

    /// <summary>
    /// Recomputed on every read, so a change of _fixedStepHz immediately changes step length,
    /// catch-up count and the extrapolation in the render pass.
    /// </summary>
    private double FixedStep => 1.0 / _fixedStepHz;
    /// <summary>
    /// Steps fitting in 0.1 s at the current rate. At 120 Hz that is 12, matching CatchUpBudget.
    /// </summary>
    private int MaxStepsPerFrame => _fixedStepHz / 10;
    /// <summary>
    /// With 0.004 s pending and a 0.1 s frame, the sum exceeds 0.100001, so the frame resets
    /// instead of stepping.
    /// </summary>
    internal bool WouldExceedTimeBudget(float deltaTime) => _accumulator + deltaTime > CatchUpBudget + 0.000001;
    /// <summary>
    /// Capsules whose names start with this prefix (ordinal) are disabled both for solver collision
    /// and for render projection. Null or empty disables none.
    /// </summary>
    public string DisabledCapsulePrefix { get; set; }
    public ModernPoseOverride Pose { get; } = new();
    public long SimulationSteps { get; private set; }
    public int ResetCount { get; private set; }
    /// <summary>
    /// Counts resets in which at least one proxy started from a sampled seed instead of its
    /// anchors.
    /// </summary>
    public int InitialPoseSeedUses { get; private set; }
    public long InitializationSteps { get; private set; }
    public int InitializationRuns { get; private set; }
    public double InitializationMilliseconds { get; private set; }
    public string FailureReason { get; private set; }
    public double SimulationMilliseconds { get; private set; }
    public double TransferMilliseconds { get; private set; }
    public float MaxDisplacement { get; private set; }
    public float MaxStretchRatio { get; private set; }
    public float MaxPenetration { get; private set; }
    public float RenderMaxPenetration { get; private set; }
    public int CollisionContacts { get; private set; }
    public int FineContactCorrections { get; private set; }
    public float MaxFineContactCorrection { get; private set; }

    /// <summary>
    /// Bounded assets return early with empty XPBD arrays. Otherwise one XPBD solver is built per
    /// proxy from its stretch and bend data, tethers, matching capsules and solver profile, and
    /// render state is allocated per binding. Buffers are sized once here and reused every frame,
    /// so asset counts must not change afterwards.
    /// </summary>
    public LiveClothInstance(ClothPhysicsAsset asset, ClothMaterialSettings material)
    {
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(asset);
        _asset = asset;
        if (asset.ControlledMotion is not null)
        {
            _transitionStepHz = _fixedStepHz = asset.FixedStepHzForClip(null);
            _anchorJoints = [];
            _jointRotations = [];
            _proxies = [];
            _boundedProxies = asset.Proxies
                .Select(p => new BoundedProxyState(p, asset.ControlledMotion))
                .ToArray();
            _render = CreateBoundedRender(asset);
            return;
        }
        // Surface-contact cloth must run in current-pose timing and with bind-pose initialization;
        // any other combination is rejected here.
        if (asset.ContactSurface is not null &&
            (!asset.SynchronizeWithBody || !asset.InitializeFromBindPose))
        {
            throw new InvalidDataException(
                "Surface cloth requires current-pose presentation and physical bind preparation.");
        }

        _anchorJoints = asset.Proxies
            .SelectMany(p => p.Anchors)
            .SelectMany(a => a)
            .Select(a => a.Joint)
            .Distinct()
            .ToArray();
        // Max throws on an empty sequence, so XPBD assets need at least one anchor influence.
        _jointRotations = new Quaternion[_anchorJoints.Max() + 1];
        _transitionStepHz = _fixedStepHz = asset.FixedStepHzForClip(null);
        _proxies = new ProxyState[asset.Proxies.Length];
        for (var p = 0; p < _proxies.Length; p++)
        {
            var definition = asset.Proxies[p];
            // A rotation field is built only when some binding of this proxy transfers with
            // vertex-rotation-v1, and TransferGeometry calls it only for such bindings.
            var hasRotationBinding = asset.Bindings.Any(b =>
                b.ProxyIndex == p && b.TransferMode == "vertex-rotation-v1");
            var constraints = new List<ClothDistanceConstraint>(
                definition.Stretch.Length + definition.Bend.Length);
            foreach (var edge in definition.Stretch)
            {
                constraints.Add(new ClothDistanceConstraint(
                    edge.A, edge.B, edge.RestLength, material.StretchCompliance, true));
            }
            var angularBends = new List<ClothAngularBend>();
            foreach (var bend in definition.Bend)
            {
                // The signed dihedral profile turns each bend into an angular constraint. Other
                // profiles approximate bending with a distance constraint across the opposite
                // vertices at their reference distance, skipped when those coincide.
                if (definition.SolverProfile.BendModel ==
                    ClothBendModel.SignedDihedralNormalized)
                {
                    angularBends.Add(new ClothAngularBend(
                        bend.EdgeA, bend.EdgeB, bend.OppositeA, bend.OppositeB,
                        bend.RestAngle, material.BendCompliance));
                    continue;
                }
                var opposite = Vector3.Distance(
                    definition.ReferencePositions[bend.OppositeA],
                    definition.ReferencePositions[bend.OppositeB]);
                if (opposite > 0.000001f)
                {
                    constraints.Add(new ClothDistanceConstraint(
                        bend.OppositeA,
                        bend.OppositeB,
                        opposite,
                        material.BendCompliance,
                        false));
                }
            }
            var triangles = definition.Triangles
                .Select(t => new ClothTriangle(t[0], t[1], t[2]))
                .ToArray();
            var tethers = BuildTethers(definition, out var envelope);
            // Capsules are shared across proxies but filtered by collision group. Index i in every
            // per-proxy capsule array refers to CapsuleDefinitions[i].
            var capsuleDefinitions = asset.Capsules
                .Where(c => c.Groups.Contains(
                    definition.CollisionGroup,
                    StringComparer.Ordinal))
                .ToArray();
            // Positions in CapsuleDefinitions of capsules with a render radius;
            // ModelRenderCapsules and PreparedRenderCapsules follow this order.
            var renderIndices = Enumerable.Range(0, capsuleDefinitions.Length)
                .Where(i => capsuleDefinitions[i].RenderRadius > 0f)
                .ToArray();
            var referenceVertexCount = definition.ReferencePositions.Length;
            _proxies[p] = new ProxyState
            {
                Definition = definition,
                RotationField = hasRotationBinding
                    ? new ClothVertexRotationField(
                        definition.ReferencePositions,
                        definition.Triangles)
                    : null,
                Solver = new XpbdClothSolver(
                    definition.ReferencePositions,
                    definition.PinStrength,
                    constraints.ToArray(),
                    triangles,
                    angularBends.ToArray(),
                    tethers,
                    envelope,
                    new ClothSolverSettings
                    {
                        DampingRate = material.DampingRate,
                        DragRate = material.DragRate,
                        Iterations = 4,
                        EnableAdaptiveIterations = true,
                        MaximumIterations = definition.SolverProfile.MaximumIterations,
                        StrainLimitRatio = definition.SolverProfile.StrainLimitRatio,
                        StrainLimitPasses = definition.SolverProfile.StrainLimitPasses,
                        MaterialSweepsPerContact =
                            definition.SolverProfile.MaterialSweepsPerContact,
                        EdgeCapsuleCollision =
                            definition.SolverProfile.EdgeCapsuleCollision,
                        EdgeCapsuleUnion =
                            definition.SolverProfile.EdgeCapsuleUnion,
                        AllowEmbeddedAnchors =
                            definition.SolverProfile.AllowEmbeddedAnchors,
                        StrainRatioTolerance = 0.005f,
                        ConstraintTolerance = 0.0001f
                    },
                    capsuleDefinitions.Length),
                Targets = new Vector3[referenceVertexCount],
                PreviousTargets = new Vector3[referenceVertexCount],
                StepTargets = new Vector3[referenceVertexCount],
                ModelPositions = new Vector3[referenceVertexCount],
                PoseTargets = new Vector3[referenceVertexCount],
                PriorPoseTargets = new Vector3[referenceVertexCount],
                PoseRotations = new Quaternion[referenceVertexCount],
                PriorPoseRotations = new Quaternion[referenceVertexCount],
                CapsuleDefinitions = capsuleDefinitions,
                Capsules = new ClothCapsule[capsuleDefinitions.Length],
                PreviousCapsules = new ClothCapsule[capsuleDefinitions.Length],
                StepCapsules = new ClothCapsule[capsuleDefinitions.Length],
                LastSolverCapsules = new ClothCapsule[capsuleDefinitions.Length],
                Frames = new Frame[triangles.Length],
                RenderCapsuleIndices = renderIndices,
                ModelRenderCapsules = new ClothCapsule[renderIndices.Length],
                PreparedRenderCapsules = new PreparedRenderCapsule[renderIndices.Length]
            };
            // Only the proxy whose collision group equals SurfaceCollisionGroup gets the dynamic
            // surface, and its solver receives that surface's triangles for contact.
            var surface = asset.ContactSurface;
            if (surface is not null &&
                definition.CollisionGroup == asset.SurfaceCollisionGroup)
            {
                _proxies[p].ContactSurface = new LiveClothSurfaceState(surface);
                _proxies[p].Solver.SetTriangleSurfaces([
                    _proxies[p].ContactSurface.Surface
                ]);
            }
        }

        _render = new RenderState[asset.Bindings.Length];
        for (var b = 0; b < _render.Length; b++)
        {
            var binding = asset.Bindings[b];
            var render = new RenderState
            {
                Binding = binding,
                Positions = new Vector3[binding.Vertices.Length],
                Normals = new Vector3[binding.Vertices.Length]
            };
            // surface-v1 bindings recompute normals from render triangles after transfer, so the
            // mesh must supply indices or construction throws.
            if (binding.ContactNormalMode == "surface-v1")
            {
                render.SurfaceNormals = new ClothSurfaceNormals(
                    binding.Vertices.Length,
                    binding.Mesh.SourceIndices ??
                        throw new InvalidDataException(
                            "Surface normals require render triangle indices."));
            }
            // Clearance bindings get their own prepared capsules, inflated by the clearance, sized
            // to the proxy's render capsules.
            if (binding.RenderClearance > 0f)
            {
                render.LayerCapsules = new PreparedRenderCapsule[
                    _proxies[binding.ProxyIndex].ModelRenderCapsules.Length];
            }
            // Interpolated vertices read positions and normals of the leading
            // InterpolationSourceCount vertices, which TransferGeometry stores here during the
            // same pass.
            if (binding.InterpolationSourceCount > 0)
            {
                render.SourcePositions = new Vector3[binding.InterpolationSourceCount];
                render.SourceNormals = new Vector3[binding.InterpolationSourceCount];
            }
            // Surface-transfer bindings keep a pre-projection copy so follower vertices can be
            // transported and their correction measured.
            if (binding.SurfaceTransfer is not null)
            {
                render.RawSurfacePositions = new Vector3[binding.Vertices.Length];
                render.RawSurfaceNormals = new Vector3[binding.Vertices.Length];
            }
            Pose.Add(binding.Mesh, render.Positions, render.Normals);
            _render[b] = render;
        }
    }

    /// <summary>
    /// Starts empty and is sized on the first bounded advance to the animator's bone count.
    /// </summary>
    private Matrix[] _boundedBones = [];
    /// <summary>
    /// Placeholder rates; the constructor replaces both with the asset's default clip rate.
    /// </summary>
    private int _fixedStepHz = 120;
    private int _transitionStepHz = 120;
    /// <summary>
    /// Rotation and its inverse from the latest advance, used by the lining projection to move
    /// between model and contact space.
    /// </summary>
    private Matrix _modelToContact = Matrix.Identity;
    private Matrix _contactToModel = Matrix.Identity;

    /// <summary>
    /// Runs a multi-source Dijkstra over stretch edges from every fully pinned vertex (pin strength
    /// at least 1). Each reachable unpinned vertex is tethered to its nearest pinned vertex with
    /// slack. The per-vertex envelope scales with that graph distance.
    /// </summary>
    private static ClothTether[] BuildTethers(
        ClothProxyDefinition proxy,
        out float[] envelope)
    {
        var count = proxy.ReferencePositions.Length;
        var edges = new List<(int Target, float Length)>[count];
        for (var i = 0; i < count; i++) edges[i] = [];
        foreach (var edge in proxy.Stretch)
        {
            // Edges are undirected, so both ends list each other with the edge's rest length.
            edges[edge.A].Add((edge.B, edge.RestLength));
            edges[edge.B].Add((edge.A, edge.RestLength));
        }
        var distance = new float[count];
        Array.Fill(distance, float.PositiveInfinity);
        var anchor = new int[count];
        Array.Fill(anchor, -1);
        var queue = new PriorityQueue<int, float>();
        for (var i = 0; i < count; i++)
        {
            if (proxy.PinStrength[i] >= 1f)
            {
                distance[i] = 0f; anchor[i] = i; queue.Enqueue(i, 0f);
            }
        }
        while (queue.TryDequeue(out var vertex, out var measured))
        {
            // Entries whose recorded distance has since shrunk are stale and skipped instead of
            // being removed from the queue.
            if (measured > distance[vertex]) continue;
            foreach (var (target, length) in edges[vertex])
            {
                var measure = measured + length;
                // Equal distances keep the first anchor found, so ties go to whichever pinned
                // vertex reached the vertex first.
                if (measure >= distance[target]) continue;
                distance[target] = measure;
                anchor[target] = anchor[vertex];
                queue.Enqueue(target, distance[target]);
            }
        }
        var tethers = new List<ClothTether>(count);
        envelope = new float[count];
        for (var i = 0; i < count; i++)
        {
            // Pinned vertices get 0. Others get distance × EnvelopeScale clamped to [0.025,
            // EnvelopeMaxDistance]; with distance 0.5 and scale 0.2 that is 0.1. An unreachable
            // vertex has infinite distance and gets the maximum.
            envelope[i] = proxy.PinStrength[i] >= 1f ? 0f : Math.Clamp(
                distance[i] * proxy.SolverProfile.EnvelopeScale,
                0.025f,
                proxy.SolverProfile.EnvelopeMaxDistance);
            // Pinned vertices anchor themselves and unreachable ones keep -1; neither gets a
            // tether.
            if (anchor[i] >= 0 && anchor[i] != i)
            {
                // Maximum length is 4% over graph distance plus 0.004, so 0.5 gives 0.524.
                tethers.Add(new ClothTether(i, anchor[i], distance[i] * 1.04f + 0.004f, 0f));
            }
        }
        return tethers.ToArray();
    }

    /// <summary>
    /// Main-thread entry: steps the cloth and writes render geometry in the same call, with no
    /// cancellation.
    /// </summary>
    public bool TryAdvance(
        float deltaTime, SkeletonAnimator animator, Matrix renderWorld,
        float floorWorldY, Vector3 wind)
    {
        return TryAdvanceCore(
            deltaTime, animator, renderWorld, floorWorldY, wind, true, default);
    }

    /// <summary>
    /// Worker-thread entry: steps only the simulation and can be cancelled. Render geometry is
    /// produced later by PresentParticles from published snapshots.
    /// </summary>
    internal bool TryAdvanceWorker(
        float deltaTime, SkeletonAnimator animator, Matrix renderWorld,
        float floorWorldY, Vector3 wind, System.Threading.CancellationToken cancellationToken)
    {
        return TryAdvanceCore(
            deltaTime, animator, renderWorld, floorWorldY, wind, false, cancellationToken);
    }

    /// <summary>
    /// XPBD frame: validates inputs, picks the step rate and strain limit for the current clip, and
    /// rebuilds targets and capsules. It then either resets (seed, bind-pose or warm-up
    /// initialization) or shifts state for root motion. Next come the catch-up steps against
    /// interpolated targets, and last the writing of model-space particles, render capsules and
    /// frames.
    /// </summary>
    private bool TryAdvanceCore(
        float deltaTime, SkeletonAnimator animator, Matrix renderWorld,
        float floorWorldY, Vector3 wind, bool transferGeometry,
        System.Threading.CancellationToken cancellationToken)
    {
        // A latched failure is permanent; the caller keeps using its fallback from then on.
        if (FailureReason is not null) return false;
        if (_boundedProxies is not null)
        {
            return TryAdvanceBounded(
                deltaTime, animator, renderWorld, floorWorldY, wind, transferGeometry,
                cancellationToken);
        }
        long simulationStart = Stopwatch.GetTimestamp();
        // Initialization time is subtracted from SimulationMilliseconds and reported separately,
        // so it must be zero if no initialization runs.
        double preparationMilliseconds = 0.0;

        try
        {
            if (!float.IsFinite(deltaTime) || deltaTime < 0f || !Finite(wind) ||
                !float.IsFinite(floorWorldY))
            {
                throw new ArgumentException("Invalid cloth time or environment.");
            }
            if (!renderWorld.Decompose(
                    out Vector3 scale, out Quaternion rotation,
                    out Vector3 worldTranslation) ||
                !Finite(scale) || !Finite(worldTranslation) || scale.X <= 0f ||
                MathF.Abs(scale.X - scale.Y) > 0.001f || MathF.Abs(scale.X - scale.Z) > 0.001f)
            {
                throw new InvalidDataException("Cloth requires a finite uniform model transform.");
            }
            var clipStepHz = _asset.FixedStepHzForClip(animator.CurrentAnimation?.Name);
            var timingClip = animator.CurrentAnimation?.Name;
            // During a pose transition the stricter of both clips' limits applies: the smaller
            // ratio and the larger pass count. Current (1.1, 2) with source (1.05, 3) gives (1.05,
            // 3). Without a current limit the source's is used.
            var transitionLimit = _asset.StrainLimitForClip(timingClip);
            if (animator.IsPoseTransitioning)
            {
                var sourceLimit = _asset.StrainLimitForClip(
                    animator.PoseTransitionSourceAnimation?.Name);
                if (sourceLimit.HasValue)
                {
                    var source = sourceLimit.GetValueOrDefault();
                    transitionLimit = transitionLimit.HasValue
                        ? (
                            Math.Min(transitionLimit.GetValueOrDefault().Ratio, source.Ratio),
                            Math.Max(transitionLimit.GetValueOrDefault().Passes, source.Passes))
                        : source;
                }
            }
            foreach (var proxy in _proxies)
            {
                // Set every frame, including null, so a clip without a limit clears the previous
                // one.
                proxy.Solver.SetActionStrainLimit(transitionLimit);
            }
            // Latched when the clip name changes. If that happens mid-transition, the rate cannot
            // drop below the previous one. Leaving a 240 Hz clip for a 120 Hz one keeps 240 Hz
            // until the transition ends.
            if (_timingClip != timingClip)
            {
                _transitionStepHz = animator.IsPoseTransitioning
                    ? Math.Max(_fixedStepHz, clipStepHz)
                    : clipStepHz;
                _timingClip = timingClip;
            }
            _fixedStepHz = animator.IsPoseTransitioning
                ? Math.Max(_transitionStepHz, clipStepHz)
                : clipStepHz;
            var renderScale = scale.X;
            var physicsWorld = Matrix.CreateFromQuaternion(rotation);
            if (!Finite(physicsWorld.Right) || !Finite(physicsWorld.Up) ||
                !Finite(physicsWorld.Backward))
            {
                throw new InvalidDataException("Nonfinite cloth orientation.");
            }
            var toModel = Matrix.Invert(physicsWorld);
            _modelToContact = physicsWorld;
            _contactToModel = toModel;
            // Model units, matching _lastTranslation. The floor height is then relative to the
            // model origin along world Y: floor 0, world Y 2 and scale 2 give -1.
            var translation = worldTranslation / renderScale;
            var translationDelta = translation - _lastTranslation;
            var modelFloorY = floorWorldY / renderScale - translation.Y;
            // Second column of the rotation, which is world up expressed in the model's own axes,
            // since toModel is the rotation's transpose.
            _modelFloorNormal = new Vector3(
                physicsWorld.M12, physicsWorld.M22, physicsWorld.M32);
            _modelFloorDistance = modelFloorY + 0.004f;
            // Checked before this frame's time is added, so the decision uses the backlog plus
            // this frame.
            var tooMuchTime = WouldExceedTimeBudget(deltaTime);
            var displacement = Vector3.DistanceSquared(translation, _lastTranslation);
            var teleport = displacement > 9f ||
                (_initialized && displacement > 0.01f &&
                    displacement > 400f * deltaTime * deltaTime);
            var reset = !_initialized || tooMuchTime ||
                MathF.Abs(renderScale - _lastScale) > 0.001f || teleport;
            // A reset rebuilds cloth for one pose, so any blend in progress is cancelled before
            // the targets below are sampled.
            if (reset && animator.IsPoseTransitioning)
            {
                animator.CancelPoseTransition();
            }
            // Joint rotations must be current before UpdateTargets blends them into PoseRotations.
            if (_capturePose) UpdateJointRotations(animator);
            foreach (var state in _proxies)
            {
                UpdateTargets(state, animator, physicsWorld);
            }

            if (reset)
            {
                var usedInitialPose = false;
                for (var p = 0; p < _proxies.Length; p++)
                {
                    var proxy = _proxies[p];
                    var source = animator.CurrentAnimation;
                    // A seed fills ModelPositions in model space. Pinned vertices still start on
                    // their anchors, and the others are rotated into the physics frame before the
                    // solver reset.
                    if (source is not null &&
                        _asset.Seeds is not null &&
                        _asset.Seeds.TrySample(
                            source.Name, animator.AnimationTime, p, proxy.ModelPositions))
                    {
                        for (var i = 0; i < proxy.Targets.Length; i++)
                        {
                            proxy.StepTargets[i] = proxy.Definition.PinStrength[i] >= 1f
                                ? proxy.Targets[i]
                                : Vector3.Transform(proxy.ModelPositions[i], physicsWorld);
                        }
                        proxy.Solver.Reset(proxy.StepTargets);
                        usedInitialPose = true;
                    }
                    else
                    {
                        proxy.Solver.Reset(proxy.Targets);
                    }
                    // Previous buffers equal current ones after a reset, so the first step's
                    // interpolation does not sweep anchors or capsules from stale positions.
                    proxy.Targets.CopyTo(proxy.PreviousTargets, 0);
                    proxy.Capsules.CopyTo(proxy.PreviousCapsules, 0);
                    proxy.Capsules.CopyTo(proxy.LastSolverCapsules, 0);
                    proxy.ContactSurface?.ResetToCurrent();
                }
                if (_asset.InitializeFromBindPose)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    long preparationStart = Stopwatch.GetTimestamp();
                    InitializationRuns++;
                    var plans = _proxies.Select(proxy => proxy.ContactSurface is not null
                        ? ClothSurfaceInitialization.Prepare(
                            proxy.Definition, proxy.CapsuleDefinitions,
                            proxy.Targets, proxy.Capsules, physicsWorld)
                        : ClothBindPoseInitialization.Prepare(
                            proxy.Definition, proxy.CapsuleDefinitions,
                            proxy.Targets, proxy.Capsules, physicsWorld)).ToArray();
                    var surfaceProxies = _proxies.Count(p => p.ContactSurface is not null);
                    // Each plan's steps plus 8 per surface proxy must stay within 64. Two 20-step
                    // plans and one surface proxy give 48, so they run.
                    var expectedFrames = plans.Sum(plan => plan?.Steps ?? 0) +
                        surfaceProxies * 8;
                    if (expectedFrames > 64)
                    {
                        throw new InvalidDataException("Bind initialization exceeds its bounded physical work budget.");
                    }
                    var swingPath = surfaceProxies > 0
                        ? ClothSurfaceInitialization.CreatePath(animator)
                        : null;
                    try
                    {
                        for (var p = 0; p < _proxies.Length; p++)
                        {
                            var plan = plans[p];
                            if (plan is null) continue;
                            var proxy = _proxies[p];
                            var destructionFloor = proxy.Definition.SolverProfile.FloorCollision
                                ? modelFloorY
                                : float.NegativeInfinity;
                            if (proxy.ContactSurface is { } dynamicSurface)
                            {
                                ClothSurfaceInitialization.Run(
                                    plan, proxy.Definition, proxy.CapsuleDefinitions,
                                    proxy.Solver, dynamicSurface, proxy.Targets, proxy.Capsules,
                                    swingPath, animator.SkinMatrices.Length, physicsWorld,
                                    (float)FixedStep, destructionFloor, wind, cancellationToken);
                            }
                            else
                            {
                                ClothBindPoseInitialization.Run(
                                    plan, proxy.Definition, proxy.Solver,
                                    proxy.Targets, proxy.Capsules, (float)FixedStep,
                                    destructionFloor, wind, cancellationToken);
                            }
                        }
                    }
                    finally
                    {
                        // Runs even when a plan throws or is cancelled, so partial work is still
                        // counted and timed.
                        InitializationSteps += plans.Sum(plan => plan?.CompletedSteps ?? 0);
                        preparationMilliseconds =
                            Stopwatch.GetElapsedTime(preparationStart).TotalMilliseconds;
                        InitializationMilliseconds = preparationMilliseconds;
                    }
                }
                else if (_asset.InitializationSteps > 0)
                {
                    long preparationStart = Stopwatch.GetTimestamp();
                    InitializationRuns++;
                    try
                    {
                        for (var initial = 0; initial < _asset.InitializationSteps; initial++)
                        {
                            foreach (var proxy in _proxies)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                var destructionFloor = proxy.Definition.SolverProfile.FloorCollision
                                    ? modelFloorY
                                    : float.NegativeInfinity;
                                // Warm-up steps use the full current targets and capsules, not
                                // interpolated ones, with gravity along -Y of the rotated frame.
                                proxy.Solver.Step(
                                    (float)FixedStep, proxy.Targets, proxy.Capsules,
                                    new Vector3(0f, -9.81f, 0f), wind, destructionFloor,
                                    proxy.LastSolverCapsules);
                                proxy.Capsules.CopyTo(proxy.LastSolverCapsules, 0);
                                var initialMetrics = proxy.Solver.Metrics;
                                // Any non-finite value or a stretch ratio above 3.5 aborts the
                                // advance and latches the failure.
                                if (!initialMetrics.IsFinite ||
                                    initialMetrics.NonFiniteCount > 0 ||
                                    initialMetrics.MaxStretchRatio > 3.5f)
                                {
                                    throw new InvalidDataException(
                                        $"Cloth solver exceeded its finite deformation limits: {proxy.Definition.Name}, stretch={initialMetrics.MaxStretchRatio:F3}, nonfinite={initialMetrics.NonFiniteCount}.");
                                }
                            }
                            InitializationSteps++;
                        }
                    }
                    finally
                    {
                        preparationMilliseconds =
                            Stopwatch.GetElapsedTime(preparationStart).TotalMilliseconds;
                        InitializationMilliseconds = preparationMilliseconds;
                    }
                }
                if (usedInitialPose) InitialPoseSeedUses++;
                _accumulator = 0.0;
                _initialized = true;
                ResetCount++;
                // When the reset was caused by the time budget, the backlog is discarded and no
                // catch-up steps run this frame.
                if (tooMuchTime) deltaTime = 0f;
            }
            else if (translationDelta != Vector3.Zero)
            {
                // Targets carry no translation, so moving the root would otherwise drag the cloth
                // along rigidly. State shifts by the opposite of the motion, scaled by the clip's
                // inertia. Moving (0, 0, 0.1) with inertia 0.5 shifts everything by (0, 0, -0.05).
                // History buffers shift too, keeping step interpolation consistent.
                var offset = -translationDelta * _asset.RootInertiaForClip(timingClip);
                foreach (var proxy in _proxies)
                {
                    proxy.Solver.TranslateState(offset);
                    Translate(proxy.PreviousTargets, offset);
                    Translate(proxy.PreviousCapsules, offset);
                    Translate(proxy.LastSolverCapsules, offset);
                    proxy.ContactSurface?.TranslateHistory(offset);
                }
            }

            double oldAccumulator = _accumulator;
            _accumulator += deltaTime;
            bool currentPoseTiming = _asset.SynchronizeWithBody;
            // Current-pose timing splits this frame's time into a counted number of steps. Fixed
            // timing takes whole steps from the accumulator, capped by MaxStepsPerFrame. At 120
            // Hz, 0.004 pending plus a 0.02 frame gives floor(2.88) = 2 steps.
            int catchUpSteps = currentPoseTiming
                ? ClothCurrentPoseTiming.CountSteps(deltaTime, _fixedStepHz, MaxStepsPerFrame + 1)
                : Math.Min(
                    MaxStepsPerFrame,
                    (int)Math.Floor((_accumulator + 1e-9) / FixedStep));
            float currentPoseStep = currentPoseTiming && catchUpSteps > 0
                ? deltaTime / catchUpSteps
                : (float)FixedStep;
            for (var step = 0; step < catchUpSteps; step++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Alpha is where the end of the step falls within this frame. With 0.004 pending,
                // a 0.02 frame and 1/120 steps, step 0 gets about 0.217 and step 1 about 0.633. A
                // zero-length frame uses 1.
                var alpha = currentPoseTiming
                    ? (float)(step + 1) / catchUpSteps
                    : deltaTime > 0f
                        ? Math.Clamp((float)((FixedStep - oldAccumulator + step * FixedStep) / deltaTime),
                            0f,
                            1f)
                        : 1f;
                foreach (var proxy in _proxies)
                {
                    for (var i = 0; i < proxy.Targets.Length; i++)
                    {
                        proxy.StepTargets[i] = Vector3.Lerp(proxy.PreviousTargets[i],
                            proxy.Targets[i], alpha);
                    }
                    for (var i = 0; i < proxy.Capsules.Length; i++)
                    {
                        var old = proxy.PreviousCapsules[i];
                        var current = proxy.Capsules[i];
                        // Only endpoints are interpolated; radius and flags come from the current
                        // capsule.
                        proxy.StepCapsules[i] = current with
                        {
                            A = Vector3.Lerp(old.A, current.A, alpha),
                            B = Vector3.Lerp(old.B, current.B, alpha)
                        };
                    }
                    var destructionFloor = proxy.Definition.SolverProfile.FloorCollision
                        ? modelFloorY
                        : float.NegativeInfinity;
                    // The surface is posed at the same alpha before the solver step and committed
                    // only after all proxies have stepped.
                    proxy.ContactSurface?.PrepareStep(alpha);
                    proxy.Solver.Step(
                        currentPoseStep,
                        proxy.StepTargets,
                        proxy.StepCapsules,
                        new Vector3(0f, -9.81f, 0f),
                        wind,
                        destructionFloor,
                        proxy.LastSolverCapsules);
                    _proxySteps++;
                    _constraintIterations += proxy.Solver.LastStepIterations;
                    _strainLimitPasses += proxy.Solver.LastStrainLimitPasses;
                    if (proxy.Solver.LastStrainLimitPasses > 0) _strainLimitedProxySteps++;
                    _maximumStrainLimitPasses = Math.Max(
                        _maximumStrainLimitPasses,
                        proxy.Solver.LastStrainLimitPasses);
                    // Steps that needed more than the base 4 iterations count as adaptive.
                    if (proxy.Solver.LastStepIterations > 4) _adaptiveProxySteps++;
                    _maximumConstraintIterations = Math.Max(
                        _maximumConstraintIterations,
                        proxy.Solver.LastStepIterations);
                    // Next step receives these interpolated capsules as the previous solver
                    // capsules.
                    proxy.StepCapsules.CopyTo(proxy.LastSolverCapsules, 0);
                    var metrics = proxy.Solver.Metrics;
                    // Surface proxies use the surface-specific validation; other proxies abort
                    // above 3.5 stretch or on any non-finite value.
                    if (proxy.ContactSurface is not null)
                    {
                        ClothSurfaceInitialization.ValidateStep(
                            proxy.Solver, proxy.Definition.Name);
                    }
                    else if (!metrics.IsFinite || metrics.NonFiniteCount > 0 ||
                        metrics.MaxStretchRatio > 3.5f)
                    {
                        throw new InvalidDataException(
                            $"Cloth solver exceeded its finite deformation limits: {proxy.Definition.Name}, stretch={metrics.MaxStretchRatio:F3}, nonfinite={metrics.NonFiniteCount}.");
                    }
                }
                foreach (var proxy in _proxies)
                    proxy.ContactSurface?.CommitStep();
                SimulationSteps++;
            }
            // Whole steps taken are subtracted. If a capped backlog still holds a full step, it is
            // dropped rather than carried into the next frame.
            _accumulator = currentPoseTiming
                ? 0.0
                : Math.Max(0.0, _accumulator - catchUpSteps * FixedStep);
            if (_accumulator >= FixedStep) _accumulator = 0.0;
            _lastTranslation = translation;
            _lastScale = renderScale;
            SimulationMilliseconds = Math.Max(
                0.0,
                Stopwatch.GetElapsedTime(simulationStart).TotalMilliseconds -
                    preparationMilliseconds);
            long transferStart = Stopwatch.GetTimestamp();
            MaxDisplacement = 0f;
            // Starts at 0 in XPBD mode, whereas bounded follow reports 1.
            MaxStretchRatio = 0f;
            MaxPenetration = 0f;
            RenderMaxPenetration = 0f;
            CollisionContacts = 0;
            foreach (var proxy in _proxies)
            {
                var positions = proxy.Solver.Positions;
                var velocities = proxy.Solver.Velocities;
                var destructionFloor = proxy.Definition.SolverProfile.FloorCollision
                    ? modelFloorY
                    : float.NegativeInfinity;
                var metrics = proxy.Solver.Metrics;
                MaxStretchRatio = MathF.Max(MaxStretchRatio, metrics.MaxStretchRatio);
                MaxPenetration = MathF.Max(MaxPenetration, metrics.MaxPenetration);
                CollisionContacts += metrics.CollisionContacts;
                for (var i = 0; i < positions.Length; i++)
                {
                    // Pinned vertices render on their anchors. Others are extrapolated over the
                    // leftover time: 0.005 s at speed 2 puts the vertex 0.01 ahead. Current-pose
                    // timing leaves no leftover time.
                    var rendered = proxy.Definition.PinStrength[i] >= 1f
                        ? proxy.Targets[i]
                        : positions[i] + velocities[i] * (float)_accumulator;
                    if (proxy.Definition.PinStrength[i] < 1f)
                    {
                        // Non-surface proxies are pushed out of capsules and above the floor for
                        // display only; the solver state is not changed. Penetration is still
                        // measured for every unpinned vertex.
                        if (proxy.ContactSurface is null)
                        {
                            rendered = ProjectRenderedPoint(
                                rendered,
                                proxy.Capsules,
                                destructionFloor);
                        }
                        RenderMaxPenetration = MathF.Max(
                            RenderMaxPenetration,
                            MeasurePenetration(
                                rendered,
                                proxy.Capsules,
                                destructionFloor));
                    }
                    MaxDisplacement = MathF.Max(
                        MaxDisplacement,
                        Vector3.Distance(rendered, proxy.Targets[i]));
                    proxy.ModelPositions[i] = Vector3.Transform(rendered, toModel);
                }
                // Render capsules use RenderRadius and obey only the name prefix, not
                // PhysicalCollision.
                for (var i = 0; i < proxy.RenderCapsuleIndices.Length; i++)
                {
                    var capsuleIndex = proxy.RenderCapsuleIndices[i];
                    var capsule = proxy.Capsules[capsuleIndex];
                    proxy.ModelRenderCapsules[i] = new ClothCapsule(
                        Vector3.Transform(capsule.A, toModel),
                        Vector3.Transform(capsule.B, toModel),
                        proxy.CapsuleDefinitions[capsuleIndex].RenderRadius)
                    {
                        Enabled = !CapsuleDisabled(proxy.CapsuleDefinitions[capsuleIndex].Name)
                    };
                }
                MakeFrames(proxy);
                // Current targets and capsules become the next frame's interpolation start.
                proxy.Targets.CopyTo(proxy.PreviousTargets, 0);
                proxy.Capsules.CopyTo(proxy.PreviousCapsules, 0);
                proxy.ContactSurface?.CommitFrame();
            }
            if (transferGeometry) TransferGeometry();
            TransferMilliseconds = Stopwatch.GetElapsedTime(transferStart).TotalMilliseconds;
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or
            ArithmeticException or IndexOutOfRangeException or ClothContactRejectedException)
        {
            FailureReason = exception.Message;
            SimulationMilliseconds = Math.Max(
                0.0,
                Stopwatch.GetElapsedTime(simulationStart).TotalMilliseconds - preparationMilliseconds);
            LogFile.Write("[LiveCloth] Using prebaked fallback: " + FailureReason);
            return false;
        }
    }

    /// <summary>
    /// One buffer per proxy, shaped like ModelPositions, for CopyParticleSnapshot to fill; bounded
    /// mode shapes it from its own proxies.
    /// </summary>
    internal Vector3[][] CreateParticleSnapshot()
    {
        if (_boundedProxies is null)
        {
            return [.. _proxies.Select(p => new Vector3[p.ModelPositions.Length])];
        }
        return _boundedProxies
            .Select(p => new Vector3[p.ModelPositions.Length])
            .ToArray();
    }

    /// <summary>
    /// Destination must come from CreateParticleSnapshot on this instance so every inner array is
    /// long enough.
    /// </summary>
    internal void CopyParticleSnapshot(Vector3[][] destination)
    {
        if (_boundedProxies is not null)
        {
            for (var i = 0; i < _boundedProxies.Length; i++)
            {
                _boundedProxies[i].ModelPositions.CopyTo(destination[i], 0);
            }
            return;
        }
        for (var p = 0; p < _proxies.Length; p++)
            _proxies[p].ModelPositions.CopyTo(destination[p], 0);
    }

    internal void EnablePoseCapture() => _capturePose = true;

    /// <summary>
    /// Turns on pose capture, so PoseTargets hold data only after the next advance. Bounded mode
    /// has no XPBD proxies and gets an empty snapshot.
    /// </summary>
    internal ClothPoseSnapshot CreatePoseSnapshot()
    {
        EnablePoseCapture();
        return new ClothPoseSnapshot(_proxies.Select(
            proxy => proxy.ModelPositions.Length).ToArray());
    }

    /// <summary>
    /// Copies the model-space anchor positions and rotations from the latest UpdateTargets, for
    /// PresentParticles to transport particles out of.
    /// </summary>
    internal void CopyPoseSnapshot(ClothPoseSnapshot destination)
    {
        for (var index = 0; index < _proxies.Length; index++)
        {
            _proxies[index].PoseTargets.CopyTo(destination.Targets[index], 0);
            _proxies[index].PoseRotations.CopyTo(destination.Rotations[index], 0);
        }
    }

    /// <summary>
    /// Presents worker-produced particles at the current pose. For each unpinned vertex it carries
    /// the last shown position from the prior pose to the current one, and the worker's particle
    /// from its source pose to the current one. It blends the two, projects out of capsules and
    /// floor, and rebuilds frames and render geometry. Exceptions propagate to the caller and do
    /// not set FailureReason.
    /// </summary>
    internal void PresentParticles(
        Vector3[][] particles,
        ClothPoseSnapshot sourcePose,
        SkeletonAnimator animator,
        Matrix renderWorld,
        float floorWorldY,
        float deltaTime,
        bool firstPublication)
    {
        if (_asset.ContactSurface is not null)
            throw new InvalidDataException("Surface cloth requires synchronous current-pose presentation");
        long transferStart = Stopwatch.GetTimestamp();
        if (!float.IsFinite(floorWorldY) ||
            !renderWorld.Decompose(out var scale, out var rotation, out var world) ||
            !Finite(scale) || !Finite(world) || scale.X <= 0f ||
            MathF.Abs(scale.X - scale.Y) > 0.001f ||
            MathF.Abs(scale.X - scale.Z) > 0.001f)
        {
            throw new InvalidDataException("Invalid presentation transform.");
        }
        var physicsWorld = Matrix.CreateFromQuaternion(rotation);
        var toModel = Matrix.Invert(physicsWorld);
        if (!Finite(physicsWorld.Right) || !Finite(physicsWorld.Up) ||
            !Finite(physicsWorld.Backward))
        {
            throw new InvalidDataException("Nonfinite cloth presentation orientation.");
        }
        // Same model-unit floor height as TryAdvanceCore: (floor - world.Y) / scale.
        var modelFloorY = (floorWorldY - world.Y) / scale.X;
        _modelFloorNormal = new Vector3(
            physicsWorld.M12, physicsWorld.M22, physicsWorld.M32);
        _modelFloorDistance = modelFloorY + 0.004f;
        // Exponential smoothing with a 0.025 s time constant and frame time clamped to [0, 0.1].
        // At 1/60 s the blend is about 0.487. The first publication jumps straight to the worker's
        // result.
        var blend = firstPublication
            ? 1f
            : 1f - MathF.Exp(
                -Math.Clamp(deltaTime, 0f, 0.1f) / 0.025f);
        FineContactCorrections = 0;
        MaxFineContactCorrection = 0f;
        RenderMaxPenetration = 0f;
        UpdateJointRotations(animator);
        for (var proxyIndex = 0; proxyIndex < _proxies.Length; proxyIndex++)
        {
            var proxy = _proxies[proxyIndex];
            var destructionFloor = proxy.Definition.SolverProfile.FloorCollision
                ? modelFloorY
                : float.NegativeInfinity;
            // Prior pose is saved before UpdateTargets overwrites it, so held positions can be
            // carried from the old pose to the new one.
            proxy.PoseTargets.CopyTo(proxy.PriorPoseTargets, 0);
            proxy.PoseRotations.CopyTo(proxy.PriorPoseRotations, 0);
            UpdateTargets(proxy, animator, physicsWorld);
            for (var i = 0; i < proxy.ModelPositions.Length; i++)
            {
                var target = proxy.Targets[i];
                if (proxy.Definition.PinStrength[i] < 1f)
                {
                    var heldModel = ClothPoseTransport.Transport(
                        proxy.ModelPositions[i],
                        proxy.PriorPoseTargets[i],
                        proxy.PriorPoseRotations[i],
                        proxy.PoseTargets[i],
                        proxy.PoseRotations[i]);
                    var producedModel = ClothPoseTransport.Transport(
                        particles[proxyIndex][i],
                        sourcePose.Targets[proxyIndex][i],
                        sourcePose.Rotations[proxyIndex][i],
                        proxy.PoseTargets[i],
                        proxy.PoseRotations[i]);
                    var rendered = Vector3.Lerp(heldModel, producedModel, blend);
                    target = Vector3.Transform(rendered, physicsWorld);
                    target = ProjectRenderedPoint(
                        target,
                        proxy.Capsules,
                        destructionFloor);
                    RenderMaxPenetration = MathF.Max(
                        RenderMaxPenetration,
                        MeasurePenetration(
                            target,
                            proxy.Capsules,
                            destructionFloor));
                }
                proxy.ModelPositions[i] = Vector3.Transform(target, toModel);
            }
            for (var i = 0; i < proxy.RenderCapsuleIndices.Length; i++)
            {
                var capsuleIndex = proxy.RenderCapsuleIndices[i];
                var capsule = proxy.Capsules[capsuleIndex];
                proxy.ModelRenderCapsules[i] = new ClothCapsule(
                    Vector3.Transform(capsule.A, toModel),
                    Vector3.Transform(capsule.B, toModel),
                    proxy.CapsuleDefinitions[capsuleIndex].RenderRadius)
                {
                    Enabled = !CapsuleDisabled(proxy.CapsuleDefinitions[capsuleIndex].Name)
                };
            }
            MakeFrames(proxy);
        }
        TransferGeometry();
        SimulationMilliseconds = 0.0;
        TransferMilliseconds = Stopwatch.GetElapsedTime(transferStart).TotalMilliseconds;
    }

    /// <summary>
    /// Pushes a model-space point out of enabled prepared capsules and above the floor plane in at
    /// most two passes, stopping early when a pass moves nothing. A zero floor normal with
    /// negative-infinity distance disables the floor. Vertex clearance widens the bounds, the
    /// radius and the floor offset.
    /// </summary>
    private static Vector3 ProjectPreparedRenderedPoint(
        Vector3 point,
        PreparedRenderCapsule[] capsules,
        Vector3 floorNormal,
        float floorDistance,
        float vertexClearance = 0f)
    {
        for (var pass = 0; pass < 2; pass++)
        {
            var changed = false;
            for (var index = 0; index < capsules.Length; index++)
            {
                ref readonly var capsule = ref capsules[index];
                if (!capsule.Enabled ||
                    point.X < capsule.Minimum.X - vertexClearance ||
                    point.X > capsule.Maximum.X + vertexClearance ||
                    point.Y < capsule.Minimum.Y - vertexClearance ||
                    point.Y > capsule.Maximum.Y + vertexClearance ||
                    point.Z < capsule.Minimum.Z - vertexClearance ||
                    point.Z > capsule.Maximum.Z + vertexClearance) continue;
                var axis = capsule.Axis;
                var axisSquared = capsule.AxisLengthSquared;
                // Closest point on the segment, clamped to its ends. A zero-length axis treats the
                // capsule as a sphere at A.
                var amount = axisSquared > 0.000000000001f
                    ? Math.Clamp(
                        Vector3.Dot(point - capsule.A, axis) / axisSquared,
                        0f,
                        1f)
                    : 0f;
                var surface = capsule.A + axis * amount;
                var direction = point - surface;
                var distanceSquared = direction.LengthSquared();
                var radius = capsule.ExpandedRadius;
                var radiusSquared = capsule.RadiusSquared;
                if (vertexClearance > 0f)
                {
                    radius += vertexClearance;
                    radiusSquared = radius * radius;
                }
                if (distanceSquared >= radiusSquared) continue;
                // A point exactly on the axis has no direction, so it is pushed perpendicular to
                // the axis and world up, or along Right when the axis is vertical or zero.
                if (distanceSquared > 0.00000000000001f)
                    direction /= MathF.Sqrt(distanceSquared);
                else
                {
                    direction = Vector3.Cross(axis, Vector3.Up);
                    direction = direction.LengthSquared() < 0.000000000001f
                        ? Vector3.Right
                        : Vector3.Normalize(direction);
                }
                // With an expanded radius of 0.054, a point 0.03 from the axis lands 0.054 away.
                point = surface + direction * radius;
                changed = true;
            }
            var floor = (vertexClearance > 0f
                ? floorDistance + vertexClearance
                : floorDistance) - Vector3.Dot(point, floorNormal);
            if (floor > 0f)
            {
                point += floorNormal * floor;
                changed = true;
            }
            if (!changed) break;
        }
        return point;
    }

    /// <summary>
    /// Physics-frame counterpart for render output. It pushes the point out of each enabled capsule
    /// to radius + 0.004, then lifts Y to floor + 0.004. The second pass revisits capsules a later
    /// push may have re-entered, and a negative-infinity floor has no effect.
    /// </summary>
    private static Vector3 ProjectRenderedPoint(Vector3 point, ClothCapsule[] capsules, float floor)
    {
        for (var pass = 0; pass < 2; pass++)
        {
            foreach (var capsule in capsules)
            {
                if (!capsule.Enabled || !InsideCapsuleBounds(point, capsule)) continue;
                var axis = capsule.B - capsule.A;
                var lengthSquared = axis.LengthSquared();
                var amount = lengthSquared > 0.000000000001f
                    ? Math.Clamp(Vector3.Dot(point - capsule.A, axis) / lengthSquared, 0f, 1f)
                    : 0f;
                var surface = capsule.A + axis * amount;
                var direction = point - surface;
                var distanceSquared = direction.LengthSquared();
                var radius = capsule.Radius + 0.004f;
                if (distanceSquared >= radius * radius) continue;
                if (distanceSquared > 0.00000000000001f)
                    direction /= MathF.Sqrt(distanceSquared);
                else
                {
                    direction = Vector3.Cross(axis, Vector3.Up);
                    direction = direction.LengthSquared() < 0.000000000001f
                        ? Vector3.Right
                        : Vector3.Normalize(direction);
                }
                point = surface + direction * radius;
            }
            point.Y = MathF.Max(point.Y, floor + 0.004f);
        }
        return point;
    }

    /// <summary>
    /// Cheap rejection: box around the segment expanded by radius + 0.004.
    /// </summary>
    private static bool InsideCapsuleBounds(Vector3 point, ClothCapsule capsule)
    {
        var expansion = new Vector3(capsule.Radius + 0.004f);
        var minimum = Vector3.Min(capsule.A, capsule.B) - expansion;
        var maximum = Vector3.Max(capsule.A, capsule.B) + expansion;
        return point.X >= minimum.X && point.X <= maximum.X &&
            point.Y >= minimum.Y && point.Y <= maximum.Y &&
            point.Z >= minimum.Z && point.Z <= maximum.Z;
    }

    /// <summary>
    /// Deepest intrusion below the 0.004 margin of the floor or of any enabled capsule, never below
    /// 0. A point placed exactly on a margin by ProjectRenderedPoint measures 0.
    /// </summary>
    private static float MeasurePenetration(Vector3 point, ClothCapsule[] capsules, float floor)
    {
        var maximum = MathF.Max(0f, floor + 0.004f - point.Y);
        foreach (var capsule in capsules)
        {
            if (!capsule.Enabled || !InsideCapsuleBounds(point, capsule)) continue;
            var axis = capsule.B - capsule.A;
            var lengthSquared = axis.LengthSquared();
            var amount = lengthSquared > 0.000000000001f
                ? Math.Clamp(Vector3.Dot(point - capsule.A, axis) / lengthSquared, 0f, 1f)
                : 0f;
            var accepted = capsule.Radius + 0.004f;
            maximum = MathF.Max(
                maximum,
                accepted - Vector3.Distance(point, capsule.A + axis * amount));
        }
        return maximum;
    }

    private bool CapsuleDisabled(string name) =>
        !string.IsNullOrEmpty(DisabledCapsulePrefix) &&
        name.StartsWith(DisabledCapsulePrefix, StringComparison.Ordinal);

    private static void Translate(Vector3[] points, Vector3 offset)
    {
        for (var i = 0; i < points.Length; i++) points[i] += offset;
    }

    /// <summary>
    /// Capsules are rebuilt with moved endpoints, keeping radius and flags.
    /// </summary>
    private static void Translate(ClothCapsule[] capsules, Vector3 offset)
    {
        for (var i = 0; i < capsules.Length; i++)
        {
            capsules[i] = capsules[i] with
            {
                A = capsules[i].A + offset,
                B = capsules[i].B + offset
            };
        }
    }

    /// <summary>
    /// Stores the rotation part of each anchor joint's skin matrix at that joint's index in
    /// _jointRotations.
    /// </summary>
    private void UpdateJointRotations(SkeletonAnimator animator)
    {
        foreach (var joint in _anchorJoints)
        {
            _jointRotations[joint] = ClothPoseTransport.ExtractRotation(animator.GetSkinMatrix(joint));
        }
    }

    /// <summary>
    /// Anchor targets are weighted skinned bind positions, kept in model space for pose capture and
    /// rotated by world for the solver. Capsules are posed from the skin matrices and collide only
    /// when physical and not prefix-disabled. The contact surface follows the same pose.
    /// </summary>
    private void UpdateTargets(ProxyState proxy, SkeletonAnimator animator, Matrix world)
    {
        for (var i = 0; i < proxy.Targets.Length; i++)
        {
            var model = Vector3.Zero;
            foreach (var influence in proxy.Definition.Anchors[i])
            {
                model += Vector3.Transform(
                    influence.BindPosition, animator.GetSkinMatrix(influence.Joint)) * influence.Weight;
            }
            if (_capturePose)
            {
                proxy.PoseTargets[i] = model;
                proxy.PoseRotations[i] = ClothPoseTransport.BlendRotation(
                    proxy.Definition.Anchors[i],
                    _jointRotations);
            }
            proxy.Targets[i] = Vector3.Transform(model, world);
        }
        for (var i = 0; i < proxy.Capsules.Length; i++)
        {
            var definition = proxy.CapsuleDefinitions[i];
            var a = Vector3.Transform(definition.PoseA(animator.SkinMatrices), world);
            var b = Vector3.Transform(definition.PoseB(animator.SkinMatrices), world);
            proxy.Capsules[i] = new ClothCapsule(a, b, definition.Radius)
            {
                Enabled = definition.PhysicalCollision && !CapsuleDisabled(definition.Name),
                ContinuousCollision = definition.ContinuousCollision
            };
        }
        proxy.ContactSurface?.UpdatePose(animator.SkinMatrices, world);
    }

    /// <summary>
    /// Builds one frame per proxy triangle from ModelPositions. T lies along the first edge, N
    /// along the face normal and B completes the basis. Origin and edges always come from current
    /// positions. For a degenerate triangle the previous axes are kept when already set, otherwise
    /// the reference triangle's axes are used.
    /// </summary>
    private static void MakeFrames(ProxyState proxy)
    {
        proxy.RotationField?.Update(proxy.ModelPositions);
        for (var i = 0; i < proxy.Frames.Length; i++)
        {
            var indices = proxy.Definition.Triangles[i];
            var positions = proxy.ModelPositions;
            var origin = positions[indices[0]];
            var edge1 = positions[indices[1]] - origin;
            var edge2 = positions[indices[2]] - origin;
            var normal = Vector3.Cross(edge1, edge2);
            if (edge1.LengthSquared() < 0.00000000000001f ||
                normal.LengthSquared() < 0.0000000000000001f)
            {
                var previous = proxy.Frames[i];
                // Frames start zeroed, so squared lengths above 0.5 show the axes were set by an
                // earlier call.
                if (previous.T.LengthSquared() > 0.5f &&
                    previous.N.LengthSquared() > 0.5f)
                {
                    proxy.Frames[i] = new Frame(
                        origin,
                        edge1,
                        edge2,
                        previous.T,
                        previous.B,
                        previous.N);
                    continue;
                }
                var reference = proxy.Definition.ReferencePositions;
                edge1 = reference[indices[1]] - reference[indices[0]];
                edge2 = reference[indices[2]] - reference[indices[0]];
                normal = Vector3.Cross(edge1, edge2);
            }
            var tangent = Vector3.Normalize(edge1);
            normal = Vector3.Normalize(normal);
            proxy.Frames[i] = new Frame(
                origin,
                positions[indices[1]] - origin,
                positions[indices[2]] - origin,
                tangent,
                Vector3.Cross(normal, tangent),
                normal);
        }
    }

    /// <summary>
    /// Maps proxy frames to every render vertex. Frame-bound vertices add their rest offset in the
    /// T/B/N basis to a barycentric point; interpolated vertices blend source vertices stored
    /// earlier in the pass. Optional fine projection then corrects position and normal, and lining
    /// bindings project onto the contact surface. Surface presentation budgets opened at the start
    /// are always closed in the finally block.
    /// </summary>
    private void TransferGeometry()
    {
        FineContactCorrections = 0;
        MaxFineContactCorrection = 0f;
        try
        {
        foreach (var proxy in _proxies)
        {
            if (proxy.ContactSurface is { } surface)
            {
                proxy.PresentationSurface = surface.PreparePresentation();
                proxy.PresentationSurface.BeginStepBudget();
                proxy.PresentationBudgetActive = true;
            }
        }
        foreach (var proxy in _proxies)
        {
            // Prepared once per proxy per transfer and shared by every binding without its own
            // clearance.
            for (var i = 0; i < proxy.PreparedRenderCapsules.Length; i++)
            {
                proxy.PreparedRenderCapsules[i] =
                    new PreparedRenderCapsule(proxy.ModelRenderCapsules[i]);
            }
        }

        foreach (var render in _render)
        {
            var proxy = _proxies[render.Binding.ProxyIndex];
            var frames = proxy.Frames;
            var renderCapsules = proxy.PreparedRenderCapsules;
            if (render.LayerCapsules is not null)
            {
                for (var i = 0; i < render.LayerCapsules.Length; i++)
                {
                    render.LayerCapsules[i] = new PreparedRenderCapsule(
                        proxy.ModelRenderCapsules[i],
                        render.Binding.RenderClearance);
                }
                renderCapsules = render.LayerCapsules;
            }
            var continuousNormals = render.Binding.ContactNormalMode ==
                "continuous-v1";
            var bindings = render.Binding.Vertices;
            for (var v = 0; v < bindings.Length; v++)
            {
                ref readonly var binding = ref bindings[v];
                var rest = binding.RestFrameOffset;
                var restNormal = binding.RestFrameNormal;
                Vector3 rendered;
                Vector3 normal;
                Vector3 neutral;
                // The test holds only for vertices at or past InterpolationSourceCount. The three
                // indices come from RestFrameOffset, and the first source's normal is the
                // fallback.
                if (render.SourcePositions is not null && v >= render.SourcePositions.Length)
                {
                    var source = (int)rest.X;
                    var second = (int)rest.Y;
                    var opposite = (int)rest.Z;
                    var weights = binding.Barycentric;
                    rendered = render.SourcePositions[source] * weights.X +
                        render.SourcePositions[second] * weights.Y +
                        render.SourcePositions[opposite] * weights.Z;
                    normal = render.SourceNormals[source] * weights.X +
                        render.SourceNormals[second] * weights.Y +
                        render.SourceNormals[opposite] * weights.Z;
                    neutral = render.SourceNormals[source];
                }
                else
                {
                    ref var frame = ref frames[binding.Triangle];
                    neutral = frame.N;
                    if (render.Binding.TransferMode == "vertex-rotation-v1")
                    {
                        proxy.RotationField.Transfer(
                            binding.Triangle,
                            binding.Barycentric,
                            rest,
                            restNormal,
                            out rendered,
                            out normal);
                    }
                    else
                    {
                        // Barycentric Y and Z scale the current edges, so X is implied by the
                        // origin. The rest offset is then expressed in the triangle's orthonormal
                        // frame.
                        rendered = frame.Origin +
                            frame.E1 * binding.Barycentric.Y +
                            frame.E2 * binding.Barycentric.Z +
                            frame.T * rest.X +
                            frame.B * rest.Y +
                            frame.N * rest.Z;
                        normal = frame.T * restNormal.X +
                            frame.B * restNormal.Y +
                            frame.N * restNormal.Z;
                    }
                    // Source vertices record their result so interpolated vertices later in this
                    // loop can read it.
                    if (render.SourcePositions is not null)
                    {
                        render.SourcePositions[v] = rendered;
                        render.SourceNormals[v] = normal.LengthSquared() > 0.000000000001f
                            ? Vector3.Normalize(normal)
                            : neutral;
                    }
                }

                var fineGeometry = proxy.Definition.SolverProfile.FloorCollision &&
                    proxy.Definition.SolverProfile.FineFloorCollision;
                // Projects only vertices the fixed-vertex set allows, never on lining bindings,
                // and only when there are capsules or a fine floor.
                if (ClothFineFixedVertices.ShouldProject(
                        render.Binding.FineFixedVertices, v) &&
                    render.Binding.SurfaceTransfer is null &&
                    (renderCapsules.Length > 0 || fineGeometry))
                {
                    var collisionPoint = ProjectPreparedRenderedPoint(
                        rendered,
                        renderCapsules,
                        fineGeometry
                            ? _modelFloorNormal
                            : Vector3.Zero,
                        fineGeometry
                            ? _modelFloorDistance + render.Binding.RenderClearance
                            : float.NegativeInfinity,
                        render.Binding.VertexClearance is { } clearance
                            ? clearance[v]
                            : 0f);
                    var correction = collisionPoint - rendered;
                    var correctionLengthSquared = correction.LengthSquared();
                    if (correctionLengthSquared > 0.000000000001f)
                    {
                        var correctionLength = MathF.Sqrt(correctionLengthSquared);
                        var correctionNormal = correction / correctionLength;
                        if (render.SurfaceNormals is null)
                        {
                            // Without recomputed surface normals, the normal is replaced by the
                            // correction direction. Continuous mode resolves the two instead;
                            // otherwise the direction is flipped to the normal's hemisphere.
                            normal = continuousNormals
                                ? ClothContactNormals.Resolve(
                                    normal,
                                    correctionNormal,
                                    correctionLength)
                                : Vector3.Dot(normal, correctionNormal) < 0f
                                    ? -correctionNormal
                                    : correctionNormal;
                        }
                        rendered = collisionPoint;
                        FineContactCorrections++;
                        MaxFineContactCorrection = MathF.Max(
                            MaxFineContactCorrection,
                            correctionLength);
                    }
                }
                if (!Finite(rendered) || !Finite(normal))
                {
                    throw new InvalidDataException("Nonfinite cloth render binding.");
                }
                render.Positions[v] = rendered;
                // A degenerate normal falls back to the triangle's or source's neutral normal
                // instead of normalizing zero.
                render.Normals[v] = normal.LengthSquared() > 0.000000000001f
                    ? Vector3.Normalize(normal)
                    : neutral;
            }
            if (render.Binding.SurfaceTransfer is { } lining)
            {
                // Unprojected copies are kept so followers can be transported relative to them and
                // their final movement measured.
                render.Positions.CopyTo(render.RawSurfacePositions, 0);
                render.Normals.CopyTo(render.RawSurfaceNormals, 0);
                var fineGeometry = proxy.Definition.SolverProfile.FloorCollision &&
                    proxy.Definition.SolverProfile.FineFloorCollision;
                var (snaps, maximum) = lining.ProjectDirect(
                    proxy.PresentationSurface,
                    render.Positions,
                    _modelToContact,
                    _contactToModel,
                    fineGeometry ? _modelFloorDistance : float.NegativeInfinity);
                FineContactCorrections += snaps;
                MaxFineContactCorrection = MathF.Max(
                    MaxFineContactCorrection,
                    maximum);
                lining.TransportFollowers(
                    render.RawSurfacePositions,
                    render.RawSurfaceNormals,
                    render.Positions,
                    render.Normals);
                foreach (var follower in lining.Followers)
                {
                    var joint = Vector3.Distance(
                        render.Positions[follower.Vertex],
                        render.RawSurfacePositions[follower.Vertex]);
                    // A follower moved more than 0.025 from its unprojected position rejects the
                    // whole frame. TryAdvanceCore catches this; PresentParticles lets it
                    // propagate.
                    if (joint > 0.025f)
                    {
                        throw new ClothContactRejectedException(
                            "Fine lining correction exceeds25mm bound");
                    }
                    if (joint > 0.000001f)
                    {
                        FineContactCorrections++;
                        MaxFineContactCorrection = MathF.Max(
                            MaxFineContactCorrection,
                            joint);
                    }
                }
            }
            // Runs last so normals match the final projected positions; passing Normals twice
            // recomputes them in place.
            render.SurfaceNormals?.Recalculate(
                render.Positions,
                render.Normals,
                render.Normals);
        }
        }
        finally
        {
            foreach (var proxy in _proxies)
            {
                if (proxy.PresentationBudgetActive)
                {
                    proxy.PresentationSurface.EndStepBudget();
                    proxy.PresentationBudgetActive = false;
                }
            }
        }
    }

    private static bool Finite(Vector3 p) =>
        float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);

    /// <summary>
    /// Diagnostic view. Mode reports the fallback once any failure is latched. Iteration and pass
    /// budgets read 0 in bounded mode. Averages divide by proxy steps only when there were some.
    /// </summary>
    public object GetSnapshot() => new
    {
        Mode = FailureReason is null ? "RealTime" : "PreBakedFallback",
        FailureReason,
        MotionMode = _asset.MotionMode ?? "xpbd",
        SimulationSteps,
        ResetCount,
        FixedStepSeconds = FixedStep,
        CatchUpBudgetSeconds = CatchUpBudget,
        Timing = _asset.SynchronizeWithBody ? "current-pose" : "fixed-step",
        AccumulatorSeconds = _accumulator,
        ParticleCount = _asset.ParticleCount,
        RenderVertexCount = _asset.RenderVertexCount,
        BaseIterations = _boundedProxies is null ? 4 : 0,
        MaximumIterations = _boundedProxies is null ? _asset.Proxies.Max(p => p.SolverProfile.MaximumIterations) : 0,
        ProxySteps = _proxySteps,
        AdaptiveProxySteps = _adaptiveProxySteps,
        AverageIterations = _proxySteps > 0 ? (double)_constraintIterations / _proxySteps : 0.0,
        MaximumConstraintIterations = _maximumConstraintIterations,
        StrainLimitPassBudget = _boundedProxies is null ? _asset.Proxies.Max(p => p.SolverProfile.StrainLimitPasses) : 0,
        StrainLimitedProxySteps = _strainLimitedProxySteps,
        StrainLimitPasses = _strainLimitPasses,
        AverageStrainLimitPasses = _proxySteps > 0 ? (double)_strainLimitPasses / _proxySteps : 0.0,
        MaximumStrainLimitPasses = _maximumStrainLimitPasses,
        SimulationMilliseconds,
        TransferMilliseconds,
        InitializationSteps,
        InitializationRuns,
        InitializationMilliseconds,
        MaxDisplacement,
        MaxStretchRatio,
        MaxPenetration,
        RenderMaxPenetration,
        CollisionContacts,
        FineContactCorrections,
        MaxFineContactCorrection,
        InitialPoseSeedUsed = InitialPoseSeedUses > 0,
        InitialPoseSeedUses,
        Interpolated = false
    };

    /// <summary>
    /// Bounded-mode proxy: Targets are rotated-frame anchors, ModelOffsets the follow offsets in
    /// model space, and ModelPositions their sum rotated back. All arrays have one entry per
    /// reference vertex.
    /// </summary>
    private sealed class BoundedProxyState
    {
        public readonly ClothProxyDefinition Definition;
        public readonly ClothBoundedFollow Follow;
        public readonly Vector3[] Targets;
        public readonly Vector3[] ModelOffsets;
        public readonly Vector3[] ModelPositions;
        public BoundedProxyState(
            ClothProxyDefinition definition,
            ClothControlledMotionSettings settings)
        {
            Definition = definition;
            Follow = new ClothBoundedFollow(definition.PinStrength, settings);
            Targets = new Vector3[definition.ReferencePositions.Length];
            ModelOffsets = new Vector3[Targets.Length];
            ModelPositions = new Vector3[Targets.Length];
        }
    }

    /// <summary>
    /// Origin and edges E1, E2 are the current triangle; T, B, N form its orthonormal basis.
    /// </summary>
    private readonly record struct Frame(
        Vector3 Origin, Vector3 E1, Vector3 E2, Vector3 T, Vector3 B, Vector3 N);

    /// <summary>
    /// XPBD proxy state. Targets and Capsules are this frame's pose in the rotated frame, the
    /// Previous buffers last frame's, the Step buffers the interpolated values of one sub-step, and
    /// LastSolverCapsules the capsules of the latest solver step. ModelPositions is the presented
    /// output, and the Pose buffers hold model-space anchors for snapshot transport.
    /// </summary>
    private sealed class ProxyState
    {
        public required ClothProxyDefinition Definition;
        public required XpbdClothSolver Solver;
        public required Vector3[] Targets;
        public required Vector3[] PreviousTargets;
        public required Vector3[] StepTargets;
        public required Vector3[] ModelPositions;
        public required Vector3[] PoseTargets;
        public required Vector3[] PriorPoseTargets;
        public required Quaternion[] PoseRotations;
        public required Quaternion[] PriorPoseRotations;
        public required ClothCapsuleDefinition[] CapsuleDefinitions;
        public required ClothCapsule[] Capsules;
        public required ClothCapsule[] PreviousCapsules;
        public required ClothCapsule[] StepCapsules;
        public required ClothCapsule[] LastSolverCapsules;
        public required Frame[] Frames;
        public ClothVertexRotationField RotationField;
        public required int[] RenderCapsuleIndices;
        public required ClothCapsule[] ModelRenderCapsules;
        public required PreparedRenderCapsule[] PreparedRenderCapsules;
        public LiveClothSurfaceState ContactSurface;
        public TriangleSurface PresentationSurface;
        public bool PresentationBudgetActive;
    }

    /// <summary>
    /// Positions and Normals are the arrays Pose holds and must never be replaced. The optional
    /// buffers are allocated only for bindings that need clearance capsules, interpolation sources,
    /// recomputed normals or lining transfer.
    /// </summary>
    private sealed class RenderState
    {
        public required ClothMeshBinding Binding;
        public required Vector3[] Positions;
        public required Vector3[] Normals;
        public PreparedRenderCapsule[] LayerCapsules;
        public Vector3[] SourcePositions;
        public Vector3[] SourceNormals;
        public ClothSurfaceNormals SurfaceNormals;
        public Vector3[] RawSurfacePositions;
        public Vector3[] RawSurfaceNormals;
    }

    /// <summary>
    /// Capsule precomputed for repeated per-vertex projection. The radius includes the 0.004 margin
    /// plus clearance, so 0.05 with clearance 0.01 gives 0.064. The bounds box is expanded by that
    /// radius.
    /// </summary>
    private readonly struct PreparedRenderCapsule
    {
        public readonly Vector3 A, Axis, Minimum, Maximum;
        public readonly float AxisLengthSquared, ExpandedRadius, RadiusSquared;
        public readonly bool Enabled;

        public PreparedRenderCapsule(ClothCapsule capsule, float clearance = 0f)
        {
            Enabled = capsule.Enabled;
            A = capsule.A;
            Axis = capsule.B - capsule.A;
            AxisLengthSquared = Axis.LengthSquared();
            ExpandedRadius = capsule.Radius + 0.004f + clearance;
            RadiusSquared = ExpandedRadius * ExpandedRadius;
            var expansion = new Vector3(ExpandedRadius);
            Minimum = Vector3.Min(capsule.A, capsule.B) - expansion;
            Maximum = Vector3.Max(capsule.A, capsule.B) + expansion;
        }
    }
}
