/*
 * Drives one live modern companion's skeletal animation and supplies the per-frame poses that
 * drawing needs. ApplyGameplayState turns gameplay input into locomotion or action clips. Update
 * advances the animator and the time pools for cloth, hair, surface motion and yaw, and it
 * invalidates the frames prepared for the last draw. The Prepare* methods then build pose
 * overrides from the baked vertex cache, on the GPU or the CPU, from the compact pose, or from
 * hair and surface motion. UpdateSerial ties these together, so hair and yaw are each resolved
 * once per update. Baked and GPU buffers are cached against the mesh list reference from
 * SelectRenderLod.
 */
using RenraDex.Core;

namespace RenraDex.Game.Rendering;

using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using RenraDex.Core.Modern;
using RenraDex.Game.Rendering.Cloth;
using RenraDex.Game.Rendering.Hair;
using RenraDex.Game.Rendering.ModernAssets;
using RenraDex.Game.Rendering.SecondaryMotion;
using Microsoft.Xna.Framework;
///<summary>Clip/cloth orchestration for one live modern companion instance.</summary>

public sealed class LiveCompanionAnimator
{
    /// <summary>
    /// GPU cache frame bound to one bank, clip and mesh list. It is rebuilt by
    /// RefreshCacheGpuBindings and stays null whenever the GPU cache path cannot be used.
    /// </summary>
    private CacheGpuFrame? _cacheGpuCandidate;
    /// <summary>
    /// The mesh list the candidate was built for, compared by reference, so a new list from
    /// SelectRenderLod forces a rebind on the next refresh.
    /// </summary>
    private IReadOnlyList<LoadedMesh>? _cacheGpuLayout;
    /// <summary>
    /// GPU-prepared baked frame. Materialize CPU mesh once per frame
    /// during compact stream-out.
    /// </summary>
    public CacheGpuFrame? PreparedCacheGpuFrame { get; private set; }
    /// <summary>
    /// Exposes the bound frame even before Prepare succeeds; PreparedCacheGpuFrame is set only
    /// after a successful Prepare in the same draw.
    /// </summary>
    internal CacheGpuFrame? CacheGpuCandidate => _cacheGpuCandidate;

    /// <summary>
    /// Runs at the end of every Update. It keeps the existing frame while bank, clip name and mesh
    /// list are unchanged. Otherwise it rebuilds the frame, or leaves both fields null so drawing
    /// falls back to the CPU cache.
    /// </summary>
    public void RefreshCacheGpuBindings()
    {
        // The GPU cache needs the policy switch, a full package and no cloth request.
        if (!CacheGpuPolicy.Enabled || !_fullPackage || ClothRequested)
        {
            _cacheGpuCandidate = null;
            _cacheGpuLayout = null;
            return;
        }

        var bank = _model.CacheGpuBank;
        var set = _model.VertexCache;
        var animation = Animator.CurrentAnimation;
        if (bank == null || set == null || !set.IsReady || animation == null)
        {
            _cacheGpuCandidate = null;
            _cacheGpuLayout = null;
            return;
        }

        var meshes = SelectedMeshes;
        // Same bank instance, same clip name and same list reference: keep the current frame and
        // its prepared state.
        if (_cacheGpuCandidate?.Bank == bank &&
            _cacheGpuCandidate.Clip == animation.Name &&
            ReferenceEquals(_cacheGpuLayout, meshes))
        {
            return;
        }

        // Cleared before the attempt, so an exception or an empty mesh match leaves no stale
        // binding behind.
        _cacheGpuCandidate = null;
        _cacheGpuLayout = null;
        try
        {
            // The set of meshes the vertex cache can feed to the GPU, matched by reference.
            var sources = set.CaptureGpuSources()
                .Select(source => source.Mesh)
                .ToHashSet();
            // Reduced-LOD meshes match through LodSourceMesh, and full meshes match themselves.
            // For example, with five selected meshes of which three map to sources, the frame
            // covers three.
            var cacheMeshes = meshes
                .Where(mesh => sources.Contains(mesh.LodSourceMesh ?? mesh))
                .ToArray();
            if (cacheMeshes.Length == 0)
                return;
            // The delegate gives the frame a CPU sampling route over the whole selected list, not
            // just cacheMeshes.
            _cacheGpuCandidate = new CacheGpuFrame(
                bank, animation.Name, cacheMeshes,
                (name, time) => SampleStableCachePose(name, time, meshes));
            _cacheGpuLayout = meshes;
        }
        catch (Exception ex) when (ex is ArgumentException or
            InvalidDataException or ObjectDisposedException)
        {
            // Only these three exception types are caught. The binding stays null, so drawing uses
            // the CPU baked path.
            LogFile.Write("[CACHE-GPU] Binding fallback: " + ex.Message);
        }
    }

    /// <summary>
    /// Prime the selected bank and, when allowed, compute its exact
    /// matrices on GPU.
    /// On miss -- or any non-GPU direct caller -- fall back to CPU cache.
    /// </summary>
    public ModernPoseOverride? PrepareBakedPoseForDrawGpu(
        IReadOnlyList<LoadedMesh> meshes, bool allowGpu)
    {
        // Reset first so a frame from the previous draw is never reused when the GPU conditions
        // fail.
        PreparedCacheGpuFrame = null;
        // Outside a pose transition, any pending baked blend timing is dropped.
        if (!Animator.IsPoseTransitioning)
            _bakedBlendDuration = _bakedBlendElapsed = 0f;
        // Quantized sampling is offered only when no animator transition and no baked blend are
        // running.
        bool quantizable = !Animator.IsPoseTransitioning &&
            _bakedBlendDuration <= 0f;
        // GPU use needs the bound list reference, a clip still matching the binding, and a
        // successful Prepare. Returning null tells the caller to draw from PreparedCacheGpuFrame.
        if (allowGpu && ReferenceEquals(meshes, _cacheGpuLayout) &&
            _cacheGpuCandidate is { } bank &&
            Animator.CurrentAnimation?.Name == bank.Clip &&
            bank.Prepare(Animator.AnimationTime, quantizable, ClothRequested))
        {
            PreparedCacheGpuFrame = bank;
            return null;
        }

        // Any GPU miss samples the CPU vertex cache for the same meshes.
        return PrepareBakedPoseForDraw(meshes);
    }

    /// <summary>
    /// Shares _bakedPose with PrepareBakedPoseForDraw and rebuilds it only when the list reference
    /// changes. It samples the clip and time handed in by the GPU frame, and it never blends from a
    /// snapshot.
    /// </summary>
    private ModernPoseOverride SampleStableCachePose(string clip, float time,
        IReadOnlyList<LoadedMesh> meshes)
    {
        // A pose is always returned, so a missing cache throws instead of yielding null.
        var cache = _model.VertexCache
            ?? throw new InvalidOperationException("CPU cache fallback unavailable.");
        if (_bakedPose == null || !ReferenceEquals(_bakedLayout, meshes))
        {
            _bakedPose = cache.CreatePoseBuffer(meshes);
            _bakedLayout = meshes;
        }
        _bakedPose.Sample(clip, time);
        // The same counter the CPU draw path increments.
        BakedPoseSampleCount++;
        return _bakedPose.Pose;
    }
    /// <summary>Runtime-owned bounded cache truth for the package validator.</summary>
    public CompactPoseDiagnostics? CompactPoseSnapshot => _compactPose?.Snapshot;
    /// <summary>
    /// True only at LOD level 2 with a compact instance, while cloth is absent or has failed. A
    /// live cloth solver keeps the full pose path.
    /// </summary>
    internal bool UsesCompactPose =>
        _compactPose != null && RenderLodLevel == 2 &&
        Cloth is not { FailureReason: null };

    /// <summary>Prime cache/table history and optionally materialise its pose.</summary>
    public ModernPoseOverride? PrepareCompactPoseForDraw(Matrix world) =>
        UsesCompactPose ? _compactPose!.Prepare(this, world) : null;
    /// <summary>Optional metadata-only ponytail motion.</summary>
    public HairMotionInstance? Hair { get; }

    /// <summary>
    /// Returns null when the model has no surface asset. Otherwise it advances the surface set once
    /// with all surface time pooled since the last call and returns its frames.
    /// </summary>
    internal IReadOnlyList<HairGpuFrame>? PrepareSurfaceMotionForDraw(
        SkinnedModelRenderer renderer, Matrix world,
        ModernPoseOverride? bodyPose)
    {
        if (SurfaceMotionAsset.For(_model) == null)
            return null;
        // Built lazily over the full model meshes with no equipment. ConfigureCloth,
        // ResetGameplayObservation and cloth discontinuities null it, so the next draw starts
        // fresh history here.
        _surface ??= new SurfaceMotionSet(_model, Array.Empty<ModernEquipmentPackage>(),
            _model.Meshes, 0);
        // Consumes the pooled time, which Update caps at 1 second, so a second call before the
        // next Update advances by 0.
        float dt = _surfaceDeltaTime;
        _surfaceDeltaTime = 0;
        // The motion mode follows ClothRequested. The LOD argument is 0 at levels 0 and 1 and 100
        // above that.
        _surface.Advance(UpdateSerial, renderer, Animator, world, dt,
            ClothRequested
                ? ModernMotionMode.GpuCloth
                : ModernMotionMode.CpuProxy, 1, 1,
            RenderLodLevel <= 1
                ? 0
                : 100, bodyPose, true);
        return _surface.Frames;
    }
    /// <summary>Full and reduced meshes for movement without a package copy.</summary>
    public List<LoadedMesh> SelectedMeshes => _selectedMeshes ?? _model.Meshes;
    /// <summary>Conservative integer GPU submesh sampling level.</summary>
    public int RenderLodLevel => _lodSelection.Level;
    /// <summary>
    /// Choose one render detail for the instance. Walk/run owners remain sharp; stationary
    /// idle companions step through precise projected-height bands, then a faster projected-
    /// ratio boundary reaches the 90% cache payload.
    /// </summary>
    public void SelectRenderLod(float projectedHeight, float seconds,
        bool physicalOwner)
    {
        // A physical owner and a model whose CompanionLodStatus is not "ready" are passed as one
        // flag, together with the transition state.
        int level = _lodSelection.Update(projectedHeight, seconds, physicalOwner ||
            _model.CompanionLodStatus != "ready", Animator.IsPoseTransitioning);
        var meshes = _model.GetMeshesForLod(level);
        // The same list reference means buffers and bindings are still valid.
        if (ReferenceEquals(meshes, SelectedMeshes))
            return;
        // A new layout drops the baked buffer and its blend because the buffer is sized for the
        // old meshes. The GPU binding rebinds on the next refresh through its reference check.
        _selectedMeshes = meshes;
        _bakedPose = null;
        _bakedLayout = null;
        _bakedBlendDuration = _bakedBlendElapsed = 0f;
    }
    /// <summary>Monotonic update counter for this object.</summary>
    internal long UpdateSerial { get; private set; }
    /// <summary>Bounded cape/ribbon solver after fail-closed creation.</summary>
    public LiveClothInstance? Cloth { get; private set; }
    /// <summary>
    /// Can be true while Cloth is null, when the model has no cloth physics. It also disables GPU
    /// cache binding and selects GpuCloth surface mode.
    /// </summary>
    public bool ClothRequested { get; private set; }
    /// <summary>Enable or remove simulation from this object only.</summary>
    public void ConfigureCloth(bool enabled)
    {
        // Setting the same value is a no-op, so repeated calls do not wipe solver history.
        if (ClothRequested == enabled)
            return;
        ClothRequested = enabled;
        // Toggling invalidates surface, hair, facing and cloth draw history, since their state was
        // built under the other mode.
        _surface = null;
        _surfaceDeltaTime = 0;
        Hair?.Configure(enabled);
        _hairDrawUpdateSerial = -1;
        _hairPoseReady = false;
        _hairDeltaTime = 0;
        ResetFacing();
        // Turning cloth off also cuts any in-flight animator transition short.
        if (!enabled)
            Animator.CancelPoseTransition();
        ClothDrawUpdateSerial = -1;
        // A fresh solver is created, with a pooled time of zero, only when enabled and the model
        // carries cloth physics.
        Cloth = enabled && _model.ClothPhysics != null
            ? new LiveClothInstance(_model.ClothPhysics, _model.ClothPhysics.Material)
            : null;
        _clothDeltaTime = 0;
    }

    /// <summary>
    /// The next ResolveRenderYaw snaps to its target instead of turning toward it.
    /// </summary>
    private void ResetFacing()
    {
        _yawInitialized = false;
        _yawDeltaTime = 0;
        _yawResolvedSerial = -1;
    }

    /// <summary>
    /// Move toward World's intentional facing without exceeding a beautiful
    /// angular-velocity cap. Call once per rendered companion in world-space
    /// stream-out order before bounded cloth integration.
    /// </summary>
    public float ResolveRenderYaw(float targetYaw)
    {
        // A NaN or infinite target is rejected before any state changes.
        if (!float.IsFinite(targetYaw))
            throw new ArgumentOutOfRangeException(nameof(targetYaw));
        // Smoothing runs only while a cloth solver exists without failure. Otherwise the target
        // passes straight through and facing resets, so re-enabling snaps.
        if (Cloth is not { FailureReason: null })
        {
            ResetFacing();
            return targetYaw;
        }

        // The first call after a reset snaps to the target and marks this update as resolved.
        if (!_yawInitialized)
        {
            _yawInitialized = true;
            _renderYaw = targetYaw;
            _yawDeltaTime = 0;
            _yawResolvedSerial = UpdateSerial;
            return _renderYaw;
        }
        // Resolved once per UpdateSerial: extra calls in the same update return the same yaw
        // without consuming time.
        if (_yawResolvedSerial == UpdateSerial)
            return _renderYaw;

        // Time pooled by Update since the last resolve, capped at 1 second.
        double observed = _yawDeltaTime;
        _yawDeltaTime = 0;
        _yawResolvedSerial = UpdateSerial;
        // A gap over 0.1 second snaps to the target. Zero pooled time leaves the yaw unchanged.
        if (observed > 0.1 + 0.000001) _renderYaw = targetYaw;
        else if (observed > 0)
        {
            // Example: current 170°, target -170°. The wrapped difference is +20°, not -340°. At
            // 1/60 second the step is 6°, so yaw moves to 176°.
            float current = MathHelper.WrapAngle(_renderYaw);
            float difference = MathHelper.WrapAngle(MathHelper.WrapAngle(targetYaw) - current);
            float step = MathHelper.ToRadians(MaxRenderYawDegreesPerSecond) *
                (float)observed;
            // When the target is within one step it is taken exactly, so the yaw does not
            // overshoot.
            _renderYaw = MathF.Abs(difference) <= step
                ? targetYaw
                : MathHelper.WrapAngle(current + MathF.CopySign(step, difference));
        }
        return _renderYaw;
    }

    /// <summary>
    /// Hands the pooled cloth time to the caller and clears it. Update pools time only while Cloth
    /// exists, capped at 1 second.
    /// </summary>
    public float ConsumeClothDeltaTime()
    {
        float value = _clothDeltaTime;
        _clothDeltaTime = 0;
        return value;
    }
    /// <summary>Owned runtime; GPU never mutates it concurrently.</summary>
    public SkeletonAnimator Animator { get; }
    /// <summary>True while a gameplay attack has captured an observed world anchor.</summary>
    public bool IsAttackLocked => State == "Attack" && Animator.IsPlaying;
    /// <summary>Anchored attack world position, if live; otherwise null.</summary>
    public Vector3? AttackRenderAnchor => _attackPositionHeld ? _attackRenderPosition : null;

    /// <summary>
    /// Protect the one observed attack world position. World owns tile
    /// authority; the animator never predicts or owns a fake move.
    /// </summary>
    public Vector3 ResolveRenderPosition(Vector3 position)
    {
        // Non-finite positions are rejected before the hold state is touched.
        if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) ||
            !float.IsFinite(position.Z))
        {
            throw new ArgumentOutOfRangeException(nameof(position));
        }
        // Outside an attack the hold is released, so the next attack captures a fresh anchor.
        if (!IsAttackLocked)
        {
            _attackPositionHeld = false;
            return position;
        }
        // The first position seen during a locked attack is held until the lock ends, and later
        // positions are ignored. ChangeClip also releases it.
        if (!_attackPositionHeld)
        {
            _attackRenderPosition = position;
            _attackPositionHeld = true;
        }
        return _attackRenderPosition;
    }

    /// <summary>
    /// No continuous transitions, staff motion on and no package.
    /// </summary>
    public LiveCompanionAnimator(LoadedModel model)
        : this(model, false, true)
    {
    }

    public LiveCompanionAnimator(LoadedModel model, bool continuousTransitionsWithoutCloth,
        bool enableStaffMotion)
        : this(model, continuousTransitionsWithoutCloth, enableStaffMotion, null)
    {
    }

    public LiveCompanionAnimator(LoadedModel model,
        bool continuousTransitionsWithoutCloth, bool enableStaffMotion,
        LiveCompanionPackage? package)
    {
        // Without a package: not a full package, default jump timing from the constants, and no
        // variants.
        _fullPackage = package?.Full ?? false;
        // Run playback drops to 0.6 for this one package mesh id and is 1 for every other.
        _runPlaybackSpeed = package?.MeshId == 50020 ? 0.6f : 1f;
        _jump = package?.Jump ?? new CompanionJumpTiming(
            JumpTakeoffFraction, JumpLandingFraction, JumpRecoveryFraction);
        _jumpVariants = package?.JumpVariants ?? Array.Empty<CompanionJumpVariant>();
        _continuousTransitionsWithoutCloth = continuousTransitionsWithoutCloth;
        // Thrown before any model state is stored.
        if (model.SourceFormat != ModelSourceFormat.Modern || !model.HasSkeleton)
            throw new InvalidDataException("A live companion requires a modern skeleton.");
        _model = model;
        // Hair motion is attempted only for full packages and may still come back null.
        Hair = _fullPackage ? HairMotionInstance.TryCreate(model) : null;
        _clips = new Dictionary<string, LoadedAnimation>(StringComparer.Ordinal);
        // Idle, Walk and Run are required. A missing clip, or a non-finite or non-positive
        // duration, throws.
        foreach (string state in new[] { "Idle", "Walk", "Run" })
        {
            LoadedAnimation? clip = model.Animations.FirstOrDefault(a => a.Name == state);
            if (clip == null || !float.IsFinite(clip.Duration) || clip.Duration <= 0)
                throw new InvalidDataException("Live companion clip missing or invalid: " + state + ".");
            _clips.Add(state, clip);
        }
        // Actions are optional. A missing or invalid clip is omitted, so SetState and BeginAction
        // return false for it. Death uses the package's DeathClip name but is stored under the key
        // "Death".
        foreach (string state in new[] { "Attack", "Hurt", "Jump", "Death" })
        {
            LoadedAnimation? clip = model.Animations.FirstOrDefault(
                a => a.Name == (state == "Death" ? package?.DeathClip ?? "Death" : state));
            if (clip != null && float.IsFinite(clip.Duration) && clip.Duration > 0)
                _clips.Add(state, clip);
        }
        _staff = enableStaffMotion ? CompanionStaffMotion.TryCreate(model) : null;
        _propMotion = CompanionPropMotion.TryCreate(model, package);
        // The animator works on the model skeleton and is configured before the first clip is set.
        Animator = new SkeletonAnimator(model.Skeleton);
        CharacterModelManager.ConfigureAnimatorForModel(Animator, model);
        _compactPose = CompactCompanionAsset.CreateInstance(model);
        // Idle is guaranteed above. With State still "", this goes through ChangeClip.
        SetState("Idle");
    }
    /// <summary>
    /// Empty only until the constructor's SetState call.
    /// </summary>
    public string State { get; private set; } = "";

    private static bool IsLocomotion(string state) =>
        state == "Idle" || state == "Walk" || state == "Run";
    private static bool IsAction(string state) =>
        state == "Attack" || state == "Hurt" || state == "Jump" || state == "Death";
    /// <summary>Clear one-shot history for a new companion lifetime.</summary>
    public void ResetGameplayObservation()
    {
        // The animator clip, State, the death hold and the cloth solver are kept. Only
        // per-lifetime observation history is cleared.
        _surface = null;
        _surfaceDeltaTime = 0;
        _gameplayInitialized = false;
        _jumpWasActive = false;
        _attackPositionHeld = false;
        // With _gameplayInitialized false, the next input decides attack and hurt from its flags
        // rather than comparing serials.
        _lastAttackSerial = _lastHurtSerial = 0;
        _input = default;
        Hair?.Reset();
        PreparedHairGpuFrame = null;
        _hairDeltaTime = 0;
        _hairDrawUpdateSerial = -1;
        _hairPoseReady = false;
    }

    /// <summary>
    /// Drive movement, jump and attack from exact WorldAvatar evidence.
    /// One serial starts an authority-locked attack; Busy/SkillLock can never
    /// inspect Activity.
    /// </summary>
    public void ApplyGameplayState(LiveCompanionState input)
    {
        // Non-finite speed or jump progress throws before any history is updated.
        if (!float.IsFinite(input.MoveSpeed) || !float.IsFinite(input.JumpProgress))
            throw new ArgumentOutOfRangeException(nameof(input));
        // A real gameplay serial is authoritative even on its first
        // observation. A non-zero Hurt/Attack payload is the compact package's
        // producer-maintained serial contract; Priest and each other class
        // therefore receive an action independent of a run's creature set.
        bool attackStart = _gameplayInitialized
            ? input.AttackSerial != _lastAttackSerial
            : input.Attacking && (_fullPackage || input.AttackSerial != 0);
        // After the first observation, any serial change starts a hurt, a decrease included. On
        // the first, it needs the Hurt flag plus a full package or a non-zero serial.
        bool hurtStart = _gameplayInitialized
            ? input.HurtSerial != _lastHurtSerial
            : input.Hurt && (_fullPackage || input.HurtSerial != 0);
        // A new jump when jumping just began, or when progress falls by more than 0.001 while
        // still jumping. For example, 0.8 followed by 0.05 restarts the clip.
        bool jumpStart = input.Jumping && (!_jumpWasActive ||
            input.JumpProgress + 0.001f < _input.JumpProgress);
        bool jumpEnded = _jumpWasActive && !input.Jumping;
        // History is stored before any early return, so frames spent dead still track serials and
        // jump state.
        _lastAttackSerial = input.AttackSerial;
        _lastHurtSerial = input.HurtSerial;
        _gameplayInitialized = true;
        _jumpWasActive = input.Jumping;
        _input = input;
        // Speeds above 6.5 run. Exactly 6.5 walks.
        _locomotion = !input.Moving ? "Idle" :
            input.MoveSpeed > 6.5f ? "Run" : "Walk";
        // Death starts once and is held. Later dead inputs only refresh history.
        if (input.Dead)
        {
            _attackPositionHeld = false;
            if (!_deathHeld)
                BeginAction("Death", true);
            return;
        }
        // Leaving death suppresses actions reported in the same frame and restarts locomotion
        // without a blend.
        if (_deathHeld)
        {
            _deathHeld = false;
            _attackPositionHeld = false;
            attackStart = hurtStart = false;
            // A corpse->idle return is a real discontinuity for the solver.
            ResetClothAfterDiscontinuity();
            ChangeClip(_locomotion, true, false);
        }
        // During a locked attack nothing else starts. The locomotion choice was already recorded
        // above.
        if (IsAttackLocked) return;
        // Attack outranks jump, and jump outranks hurt.
        if (attackStart && _clips.ContainsKey("Attack"))
        {
            BeginAction("Attack", true);
        }
        else if (input.Jumping && _clips.ContainsKey("Jump"))
        {
            // The clip also restarts when the state is not Jump, for example when the jump began
            // during a locked attack.
            if (jumpStart || State != "Jump")
            {
                BeginAction("Jump", true);
                // Applied after BeginAction because ChangeClip restarts the clip at 0. Update then
                // holds the airborne pose from JumpProgress.
                Animator.SetNormalizedTime(_jump.Takeoff);
                PreparePoseForDraw();
            }
        }
        else
        {
            // On landing, time jumps to the landing fraction and resumes, since Update paused the
            // clip while airborne.
            if (jumpEnded && State == "Jump")
            {
                Animator.SetNormalizedTime(_jump.Landing);
                Animator.Play();
            }
            // A hurt can start only when not attacking or jumping.
            if (hurtStart && _clips.ContainsKey("Hurt")) BeginAction("Hurt", true);
            else if (State == "Jump" && input.Moving)
                // World lands before the final recovery frames. Let an
                // authoritative walk/run reclaim the clip once per serial.
                ChangeClip(_locomotion, false, true);
            else if (!IsAction(State)) SetState(_locomotion);
        }
    }

    /// <summary>
    /// Returns false only when no clip exists for the state. While death is held or an attack is
    /// locked, locomotion requests are only remembered.
    /// </summary>
    public bool SetState(string state)
    {
        if (!_clips.ContainsKey(state)) return false;
        if (state != "Death" && (_deathHeld || IsAttackLocked))
        {
            if (IsLocomotion(state)) _locomotion = state;
            return true;
        }
        if (IsLocomotion(state))
        {
            _locomotion = state;
            // During an action, locomotion is just remembered, and Update returns to it when the
            // action ends.
            if (IsAction(State) || _deathHeld) return true;
            if (State == state) return true;
            ChangeClip(state, false);
            return true;
        }
        if (State == state) return true;
        // Requesting the current action again does not restart it.
        return BeginAction(state, false);
    }

    private bool BeginAction(string state, bool restart)
    {
        if (!_clips.ContainsKey(state)) return false;
        // Variants rotate in order. With 3 variants, successive jumps use 0, 1, 2, 0. Single
        // throws unless exactly one animation has the variant's clip name.
        if (state == "Jump" && _jumpVariants.Count > 0)
        {
            CompanionJumpVariant variant =
                _jumpVariants[(int)(_nextJumpVariant++ % (ulong)_jumpVariants.Count)];
            _jump = variant.Timing;
            _clips["Jump"] = _model.Animations.Single(a => a.Name == variant.Clip);
        }
        // Any action other than Death clears the death hold.
        _deathHeld = state == "Death";
        ChangeClip(state, restart);
        return true;
    }

    private void ChangeClip(string state, bool restart, bool blend = true)
    {
        // Ordinary movement changes keep their normalized phase. Action clips
        // intentionally restart from the beginning.
        LoadedAnimation clip = _clips[state];
        // Phase carries over only between Walk and Run states without a restart. For example, Walk
        // at 0.75 of a 1.5-second clip gives 0.5, and Run then starts at half its length.
        float? phase = !restart && State is "Walk" or "Run" && state is "Walk" or "Run" &&
                Animator.CurrentAnimation is { Duration: > 0 } current
            ? Animator.AnimationTime / current.Duration % 1f
            : null;
        // Any clip change releases the attack anchor.
        _attackPositionHeld = false;
        // A baked snapshot blend needs a full package, a ready cache, no working cloth and an
        // outgoing clip.
        bool hasPose = blend && _fullPackage &&
            _model.VertexCache is { IsReady: true } &&
            Cloth is not { FailureReason: null } &&
            Animator.CurrentAnimation != null;
        // The compact pose sees the outgoing animator state before it changes.
        _compactPose?.BeforeClipChange(Animator, hasPose, restart);
        if (hasPose && !UsesCompactPose)
        {
            // Samples the outgoing clip, then the buffer captures its own pose as the snapshot
            // that PrepareBakedPoseForDraw fades from. The same conditions as hasPose guarantee
            // the buffer exists.
            PrepareBakedPoseForDraw();
            _bakedPose!.CaptureFrom(_bakedPose);
        }
        // Restarts blend over 0.12 second, or 0.18 for varied jumps. Non-restart changes always
        // use 0.18.
        float transition = state == "Jump" && _jumpVariants.Count > 0 ? 0.18f : 0.12f;
        _bakedBlendElapsed = 0;
        // For example, restarting Attack with a baked pose sets a 0.12-second blend, and Update
        // advances the elapsed time.
        _bakedBlendDuration = hasPose ? (restart ? transition : 0.18f) : 0;
        bool transitioning = blend && (hasPose
            || _continuousTransitionsWithoutCloth
            || Cloth is { SimulationSteps: > 0, FailureReason: null });
        // Actions are forced non-looping so the animator stops and Update can return to
        // locomotion. Null keeps the clip's own looping.
        Animator.LoopingOverride = IsAction(state) ? false : null;
        if (restart) Animator.RestartAnimationWithTransition(clip, transitioning ? transition : 0);
        else if (transitioning) Animator.SetAnimationWithTransition(clip, 0.18f);
        else Animator.SetAnimation(clip);
        if (phase.HasValue) Animator.SetNormalizedTime(phase.Value);
        Animator.AnimationSpeed = state == "Run" ? _runPlaybackSpeed : 1;
        Animator.Play();
        // Forcing the pose makes the new clip visible in the same frame, before the next Update.
        Animator.ForceUpdatePose();
        State = state;
        // Staff, prop and capsule settings follow the new state immediately.
        PreparePoseForDraw();
    }

    private void ResetClothAfterDiscontinuity()
    {
        _surface = null;
        _surfaceDeltaTime = 0;
        // A fresh solver is created only when cloth is requested and physics exist; otherwise
        // Cloth is left as it is.
        if (ClothRequested && _model.ClothPhysics != null)
            Cloth = new LiveClothInstance(_model.ClothPhysics, _model.ClothPhysics.Material);
        Hair?.Reset();
        PreparedHairGpuFrame = null;
        _hairDeltaTime = 0;
        _hairDrawUpdateSerial = -1;
        _hairPoseReady = false;
        _clothDeltaTime = 0;
        ClothDrawUpdateSerial = -1;
        ResetFacing();
    }

    /// <summary>
    /// Return the baked vertex-cache pose for the selected LOD. Full LOD samples the whole
    /// cache; reduced LOD samples the selected mesh subset.
    /// </summary>
    public ModernPoseOverride? PrepareBakedPoseForDraw() =>
        PrepareBakedPoseForDraw(SelectedMeshes);

    public ModernPoseOverride? PrepareBakedPoseForDraw(IReadOnlyList<LoadedMesh> meshes)
    {
        // Null means the caller has no baked pose and uses another path.
        if (!_fullPackage || _model.VertexCache is not { IsReady: true } set ||
            Animator.CurrentAnimation == null)
        {
            return null;
        }
        if (_bakedPose == null || !ReferenceEquals(_bakedLayout, meshes))
        {
            // The full model list uses the whole-cache buffer, and any other list builds a subset
            // buffer. A new buffer has no snapshot, so blending resets.
            _bakedPose = ReferenceEquals(meshes, _model.Meshes)
                ? set.CreatePoseBuffer()
                : set.CreatePoseBuffer(meshes);
            _bakedLayout = meshes;
            _bakedBlendDuration = _bakedBlendElapsed = 0;
        }
        _bakedPose.Sample(Animator.CurrentAnimation.Name, Animator.AnimationTime);
        BakedPoseSampleCount++;
        // The blend weight is elapsed over duration, for example 0.06 / 0.12 gives 0.5. Once the
        // animator's transition ends, the timers clear.
        if (_bakedBlendDuration > 0 && Animator.IsPoseTransitioning)
            _bakedPose.BlendFromSnapshot(Math.Clamp(
                _bakedBlendElapsed / _bakedBlendDuration, 0, 1));
        else
            _bakedBlendDuration = _bakedBlendElapsed = 0;
        return _bakedPose.Pose;
    }

    /// <summary>Number of baked pose samples since creation.</summary>
    public long BakedPoseSampleCount { get; private set; }
    /// <summary>Resident managed history capacity for present companions.</summary>
    public long BakedPoseResidentBytes => _bakedPose?.ResidentBytes ?? 0;
    /// <summary>GPU-prepared hair frame. CPU mesh materializes
    /// only during compact stream-out.</summary>
    internal HairGpuFrame? PreparedHairGpuFrame { get; private set; }

    /// <summary>
    /// Exact current cable solve first. Live absence/failure disables this
    /// object's hair; it never loads cache and never falls back to CPU bones.
    /// Call after all clips, cloth hits and Activity locks have resolved.
    /// </summary>
    public ModernPoseOverride PrepareHairPoseForDraw(ModernPoseOverride bodyPose,
        Matrix world) =>
        PrepareHairPoseForDrawGpu(bodyPose, world, false);

    /// <summary>
    /// Returns bodyPose unchanged whenever hair is absent, unbound or not ready. The simulation
    /// advances at most once per UpdateSerial.
    /// </summary>
    internal ModernPoseOverride PrepareHairPoseForDrawGpu(ModernPoseOverride bodyPose,
        Matrix world, bool allowGpu)
    {
        if (Hair == null) return bodyPose;
        var surface = SurfaceMotionAsset.For(_model);
        // A hair mesh bound without proxy centers disables hair for this draw and discards its
        // pending time and frames.
        if (surface != null && surface.Bindings.TryGetValue(Hair.SourceMesh, out var binding) &&
            binding.ProxyCenters == null)
        {
            _hairDeltaTime = 0;
            PreparedHairGpuFrame = null;
            _hairPoseReady = false;
            return bodyPose;
        }
        // The first call in this update consumes the pooled hair time, and later calls reuse the
        // result.
        if (_hairDrawUpdateSerial != UpdateSerial)
        {
            _hairDrawUpdateSerial = UpdateSerial;
            float dt = _hairDeltaTime;
            _hairDeltaTime = 0;
            PreparedHairGpuFrame = null;
            _hairPoseReady = false;
            // The cached GPU route is used only when allowed and the hair is not realtime.
            // Otherwise a successful CPU advance marks the pose ready.
            if (allowGpu && !Hair.Realtime)
            {
                if (Hair.TryPrepareCachedGpu(dt, Animator, world, out var frame))
                    PreparedHairGpuFrame = frame;
            }
            else
                _hairPoseReady = Hair.TryAdvance(dt, Animator, world);
        }
        // An appearance change may leave the main cloth solve before the
        // prepared stream-in frame. Materialize cold proxies so startup and
        // hot-swap stay truthful; working CPU cloth keeps its pose.
        if (PreparedHairGpuFrame is { IsReady: true } frame2)
        {
            // In GPU mode a frame that is not CPU-ready stays prepared for the GPU. Otherwise it
            // is materialized on the CPU and consumed.
            frame2.BodyPose = bodyPose;
            if (allowGpu && !frame2.CpuReady) return bodyPose;
            frame2.MaterializeCpuPose();
            _hairPoseReady = true;
            PreparedHairGpuFrame = null;
        }
        if (!_hairPoseReady) return bodyPose;
        // Keep the padded body visible if a rare authored proxy has no source
        // influence. Current GPU uses the exact sim target; its CPU mirror
        // uses body compatibility until compact happens.
        Hair.Pose.UseFallback(bodyPose);
        return Hair.Pose;
    }
    public void PreparePoseForDraw()
    {
        // Runs after every clip change and every Update, so staff and prop adjustments always
        // match the current State.
        _staff?.Apply(Animator, State);
        _propMotion?.Apply(Animator, State);
        // In Death, capsules prefixed "staff_" are disabled once AnimationTime reaches 0.65, and
        // re-enabled in any other case.
        if (Cloth != null)
            Cloth.DisabledCapsulePrefix = _staff != null && State == "Death" &&
                Animator.AnimationTime >= 0.65f ? "staff_" : null;
    }

    public void Update(float seconds)
    {
        // The previous draw's prepared frames are invalidated first, so they cannot outlive this
        // update.
        PreparedCacheGpuFrame?.Invalidate();
        PreparedCacheGpuFrame = null;
        if (!float.IsFinite(seconds) || seconds < 0)
            throw new ArgumentOutOfRangeException(nameof(seconds));
        PreparedHairGpuFrame?.Invalidate();
        PreparedHairGpuFrame = null;
        // Hair and yaw compare against this value to resolve once per update.
        UpdateSerial++;
        // Every time pool is capped at 1 second, so a long stall cannot feed one huge step.
        _surfaceDeltaTime = Math.Min(1f, _surfaceDeltaTime + seconds);
        if (Hair != null) _hairDeltaTime = Math.Min(1f, _hairDeltaTime + seconds);
        if (_bakedBlendDuration > 0)
            _bakedBlendElapsed = MathF.Min(_bakedBlendDuration, _bakedBlendElapsed + seconds);
        _compactPose?.Advance(seconds);
        // A non-looping clip is not played again once its final sample
        // latches, so return to the promised locomotion here.
        Animator.Update(seconds);
        // While airborne, the jump pose follows JumpProgress and stays paused. After landing,
        // passing the recovery fraction returns to locomotion.
        if (State == "Jump" && _gameplayInitialized)
        {
            if (_input.Jumping)
            {
                Animator.SetNormalizedTime(_jump.AirborneTime(_input.JumpProgress));
                Animator.Pause();
            }
            else if (Animator.AnimationTime >= _clips["Jump"].Duration * _jump.Recovery)
                ChangeClip(_locomotion, false);
        }
        // Other actions end when the animator stops. Death never returns on its own.
        if (IsAction(State) && State != "Death" && !Animator.IsPlaying
            && (State != "Jump" || !_input.Jumping))
            ChangeClip(_locomotion, false);
        PreparePoseForDraw();
        if (Cloth != null)
            _clothDeltaTime = Math.Min(1f, _clothDeltaTime + seconds);
        // Yaw time is pooled only while a working cloth solver makes ResolveRenderYaw smooth.
        if (Cloth is { FailureReason: null })
            _yawDeltaTime = Math.Min(1, _yawDeltaTime + seconds);
        // Refreshed last, so the GPU binding matches any clip chosen during this update.
        RefreshCacheGpuBindings();
    }
    /// <summary>Exact landing only; deterministic airborne pose owns the middle.</summary>
    public const float JumpTakeoffFraction = 0.3265306f;
    /// <summary>
    /// Default normalized jump timing, used when no package supplies its own.
    /// </summary>
    public const float JumpLandingFraction = 0.46938777f;
    public const float JumpRecoveryFraction = 0.64285713f;
    /// <summary>Maximum render yaw turning speed, in degrees per second.</summary>
    public const float MaxRenderYawDegreesPerSecond = 360f;

    private readonly CompanionLodSelection _lodSelection = new();
    private CompactCompanionInstance? _compactPose;
    private readonly Dictionary<string, LoadedAnimation> _clips;
    private readonly LoadedModel _model;
    /// <summary>
    /// The last requested locomotion, which actions and death return to.
    /// </summary>
    private string _locomotion = "Idle";
    private float _clothDeltaTime;
    private float _hairDeltaTime;
    /// <summary>
    /// -1 never equals UpdateSerial, so the next hair draw always advances.
    /// </summary>
    private long _hairDrawUpdateSerial = -1;
    private bool _hairPoseReady;
    private SurfaceMotionSet? _surface;
    private float _surfaceDeltaTime;
    /// <summary>
    /// Reset to -1 whenever the cloth solver is replaced or reconfigured.
    /// </summary>
    internal long ClothDrawUpdateSerial { get; set; } = -1;
    private readonly CompanionStaffMotion? _staff;
    private readonly CompanionPropMotion? _propMotion;
    private readonly bool _continuousTransitionsWithoutCloth;
    private CompanionJumpTiming _jump;
    private readonly IReadOnlyList<CompanionJumpVariant> _jumpVariants;
    /// <summary>
    /// Counts jumps to pick the next variant; wraps as an unsigned value.
    /// </summary>
    private uint _nextJumpVariant;
    private readonly bool _fullPackage;
    private readonly float _runPlaybackSpeed;
    private VertexCachePoseBuffer? _bakedPose;
    private List<LoadedMesh>? _selectedMeshes;
    /// <summary>
    /// The mesh list _bakedPose was built for, compared by reference.
    /// </summary>
    private IReadOnlyList<LoadedMesh>? _bakedLayout;
    private float _bakedBlendDuration;
    private float _bakedBlendElapsed;
    private bool _gameplayInitialized;
    private bool _jumpWasActive;
    /// <summary>
    /// Set only by a Death action. It blocks other states until a live input clears it.
    /// </summary>
    private bool _deathHeld;
    private bool _attackPositionHeld;
    private long _yawResolvedSerial = -1;
    private Vector3 _attackRenderPosition;
    private long _lastAttackSerial;
    private long _lastHurtSerial;
    /// <summary>
    /// The previous gameplay input, used to detect jump restarts and to drive airborne timing in
    /// Update.
    /// </summary>
    private LiveCompanionState _input;
    private double _yawDeltaTime;
    private float _renderYaw;
    private bool _yawInitialized;
}
