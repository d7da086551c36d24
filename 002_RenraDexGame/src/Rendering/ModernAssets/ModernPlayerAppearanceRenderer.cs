/*
 * Presents modern player and companion appearances: it keeps one Actor per player UID, loads each
 * body once per manifest path, verifies content by size and SHA-256, and hands GPU uploads to a
 * queue that BeginFrame drains under a per-frame time budget. TryDraw creates or refreshes the
 * actor, asks the equipment controller for a selection at the requested LOD, and draws only after
 * BeginFrame has published a finished selection into the actor. BeginFrame must run once per frame
 * before the draws, because actors compare their LastFrame with the frame counter to decide
 * suspension and removal. _bodies and the upload queue are shared with background tasks under
 * _gate, while _actors is used only by the frame and draw calls.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Modern;
using RenraDex.Core.Movement;
using RenraDex.Game.Rendering.SecondaryMotion;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering.ModernAssets;

/// <summary>
/// Renders a replicated modern player or companion appearance beside the legacy visual store.
/// </summary>
public sealed class ModernPlayerAppearanceRenderer : IDisposable
{
    private readonly GraphicsDevice _device;
    private readonly GltfModelLoader _loader;
    private readonly string _root;
    /// <summary>
    /// One texture pool handed to every upload plan that UploadModel builds, so models can share
    /// textures; only Dispose releases it, ClearActors leaves it alone.
    /// </summary>
    private readonly SharedMaterialTexturePool<Texture2D> _texturePool = new();
    private readonly ModernEquipmentCatalogLoader _catalog;
    /// <summary>
    /// Actors keyed by player UID; read and changed by BeginFrame, TryDraw and the removal members
    /// without taking _gate.
    /// </summary>
    private readonly Dictionary<uint, Actor> _actors = [];
    /// <summary>
    /// One import task per body manifest path, shared by every actor using that body; guarded by
    /// _gate, and faulted or cancelled entries are dropped by RetryBootstrap so a later GetBody
    /// starts a fresh import.
    /// </summary>
    private readonly Dictionary<string, Task<BodyResource>> _bodies = new(StringComparer.Ordinal);
    /// <summary>
    /// Lets a single LoadBody import run at a time; other body loads wait here.
    /// </summary>
    private readonly SemaphoreSlim _bodyImports = new(1, 1);
    /// <summary>
    /// Keyed weakly by model so each LoadedModel gets one lazily started upload task that every
    /// later caller shares.
    /// </summary>
    private readonly ConditionalWeakTable<LoadedModel, Lazy<Task>> _uploads = new();
    /// <summary>
    /// Filled from background continuations and drained only by BeginFrame, which runs each
    /// upload's plan and Finish action.
    /// </summary>
    private readonly ConcurrentQueue<Upload> _queue = new();
    /// <summary>
    /// Guards _bodies, the disposed flag checked by GetBody and Enqueue, and the moment Dispose
    /// sets that flag.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Cancelled by Dispose; its token stops waiting body imports, the bootstrap preparation and
    /// upload plan creation.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Shared by all actors; every motion instance is created against this budget and returns its
    /// share when disposed.
    /// </summary>
    private readonly ModernEquipmentMotionBudget _motionBudget = new(2, 4096);
    private readonly ModernEquipmentEffectsBudget _effectsBudget = new(4, 16);
    /// <summary>
    /// Created by StartBootstrap and replaced by RetryBootstrap; null until the first start.
    /// </summary>
    private ModernPlayerBootstrapPresentation? _bootstrap;
    /// <summary>
    /// User-facing failure text; once set, TryDrawAwaitingAppearance throws it on every call until
    /// RetryBootstrap clears it.
    /// </summary>
    private string? _bootstrapDrawFailure;
    /// <summary>
    /// The upload BeginFrame was advancing when its budget ran out; it is resumed before anything
    /// new is dequeued.
    /// </summary>
    private Upload? _activeUpload;
    private ModernPlayerAnimationPreview? _animationPreview;
    private bool _disposed;
    /// <summary>
    /// Incremented by each BeginFrame; actors store the value of the frame they were last drawn and
    /// last posed in.
    /// </summary>
    private int _frame;
    /// <summary>
    /// Frame delta clamped to 0–0.1 s and used for animation, equipment motion and effects; a 0.5 s
    /// hitch advances them by only 0.1 s.
    /// </summary>
    private float _delta;
    /// <summary>Present delta, clamped to one second, used only for surface motion.</summary>
    private float _surfaceDelta;
    /// <summary>
    /// Market proxies are scaled to 1.2× their 3ds Max basis.  The port's
    /// existing NPC scale is authored relative to the actual 2.2 m legacy
    /// body, so the modern player and equipment must share that baseline too.
    /// </summary>
    public const float ModelScaleMultiplier = 1.2f;

    /// <summary>
    /// Passed through to the surface motion update on every full draw.
    /// </summary>
    public bool SecondaryMotionEnabled { get; set; } = true;

    /// <summary>Tuned travel and swing speeds for the local player's Character.ini body.</summary>
    public RenraDex.Core.Movement.PlayerLocomotionTuning LocalLocomotionTuning { get; set; }
        = RenraDex.Core.Movement.PlayerLocomotionTuning.Default;

    /// <summary>
    /// Adopts a catalog that was prepared elsewhere; validation happens before any field is
    /// assigned, so a rejected catalog leaves nothing to dispose.
    /// </summary>
    public ModernPlayerAppearanceRenderer(GraphicsDevice device, PreparedModernPlayerCatalog prepared)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        prepared.ValidateForAdoption();
        _device = device;
        _loader = new GltfModelLoader(device);
        _root = prepared.Root;
        Registry = prepared.Registry;
        _catalog = new ModernEquipmentCatalogLoader(prepared.EquipmentPath, _loader, prepared.Equipment);
    }

    /// <summary>
    /// Builds everything from a registry file: the registry is read up to 1 MiB, then the equipment
    /// catalog it names is read with size and hash checks and validated against the registry.
    /// </summary>
    public ModernPlayerAppearanceRenderer(GraphicsDevice device, string registryPath)
    {
        _device = device;
        _loader = new GltfModelLoader(device);
        // Content paths in the registry are resolved relative to the registry's own directory.
        _root = Path.GetDirectoryName(Path.GetFullPath(registryPath))!;
        // A null stream, meaning the bounded open found nothing usable, is turned into a
        // missing-registry error.
        using var stream = ContentFile.OpenReadBounded(registryPath, 1024 * 1024)
            ?? throw new InvalidDataException("Missing modern player registry.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        Registry = ModernPlayerVisualRegistry.Parse(buffer.ToArray());
        var catalog = ModernEquipmentCatalog.Parse(ReadVerified(Registry.EquipmentCatalog));
        _catalog = new ModernEquipmentCatalogLoader(Resolve(Registry.EquipmentCatalog.Path), _loader, catalog);
        // The constructor throws here without returning an object, so the catalog loader it
        // already built must be disposed before rethrowing.
        try { Registry.ValidateCatalog(_catalog.Catalog); }
        catch
        {
            _catalog.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Base Character.ini quaternions run with the forward character
    /// convention, while this modern scene has yaw zero facing screen-north
    /// and the historical render path adds another half turn. The finished
    /// hand/body transform therefore needs a detachable local correction of
    /// exactly a half turn that preserves the authored 180-degree hand twist.
    /// </summary>
    public static float FromLegacyCharacterYaw(float yaw) => yaw - MathF.PI;

    public ModernPlayerVisualRegistry Registry { get; }
    /// <summary>
    /// Used only when drawing the local player; it scales walk and run speed and reports footsteps
    /// through CalibratedFootstep.
    /// </summary>
    public ModernGaitCalibration? GaitCalibration { get; set; }

    /// <summary>
    /// Raised from AdvancePose with true for a Run step and false for a Walk step, only while the
    /// local player is moving, not jumping and not dead.
    /// </summary>
    public event Action<bool>? CalibratedFootstep;

    public int ResidentActors => _actors.Count;
    public int ActiveLights => _effectsBudget.Lights.Count;
    public int ActiveCloth => _motionBudget.ActiveInstances;
    /// <summary>
    /// Ready needs both a finished bootstrap and no failure recorded from drawing.
    /// </summary>
    public bool BootstrapReady => _bootstrap?.State == ModernPlayerBootstrapState.Ready && _bootstrapDrawFailure is null;
    /// <summary>
    /// A failure recorded while drawing takes precedence over the bootstrap's own diagnostic
    /// failure.
    /// </summary>
    public string? BootstrapFailure => _bootstrapDrawFailure ?? _bootstrap?.GetDiagnostics().Failure;
    public ModernPlayerBootstrapDiagnostics? BootstrapDiagnostics => _bootstrap?.GetDiagnostics();
    public ModernMotionMode MotionMode { get; set; }
    /// <summary>
    /// Setting a preview validates its rates first, so an invalid preview throws and the previous
    /// one stays; null clears it.
    /// </summary>
    public ModernPlayerAnimationPreview? AnimationPreview
    {
        get => _animationPreview;
        set
        {
            value?.Rates.Validate();
            _animationPreview = value;
        }
    }

    /// <summary>
    /// Returns null for an unknown UID; otherwise reports whether the shown appearance is the
    /// requested revision with its pending request already published.
    /// </summary>
    public ModernPlayerAppearanceDiagnostics? GetDiagnostics(uint uid)
    {
        if (!_actors.TryGetValue(uid, out var actor)) return null;
        var current = actor.Ready
            && actor.VisibleAppearance?.Revision == actor.RequestedAppearance.Revision
            && actor.Pending is { Published: true }
            && !actor.PreparationFailed
            && actor.CapacityWaitVersion is null;
        // Still pending while not failed and either no request exists yet, the request has not
        // been consumed by BeginFrame, or a capacity wait is in progress.
        var pending = !actor.Failed && !actor.PreparationFailed
            && (actor.Pending is null || !actor.Pending.Consumed || actor.CapacityWaitVersion is not null);
        return new ModernPlayerAppearanceDiagnostics(
            current,
            actor.RequestedAppearance.Revision,
            actor.Animator?.AnimationTime ?? 0f,
            actor.Visible?.Selection.Lod ?? actor.Lod,
            actor.Visible?.Selection.VertexCount ?? 0,
            actor.Motion?.LiveItemCount ?? 0,
            actor.Motion?.BakedItemCount ?? 0,
            actor.Motion?.FallbackItemCount ?? 0,
            actor.Action,
            actor.WorldYaw,
            actor.VisibleAppearance?.Revision,
            pending,
            actor.PreparationFailed,
            actor.Lod,
            actor.Ready,
            actor.Visible?.Selection.Plan.MaximumModelVertices ?? 0);
    }

    /// <summary>
    /// Does nothing if a bootstrap already exists; its body loader shares the GetBody cache and its
    /// preparation uses the same GPU queue as actors.
    /// </summary>
    public void StartBootstrap()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_bootstrap is not null) return;
        _bootstrap = new ModernPlayerBootstrapPresentation(
            Registry,
            async (definition, token) => (await GetBody(definition).WaitAsync(token).ConfigureAwait(false)).Wardrobe,
            PrepareSelection);
        // The preparation task is handed to an observer rather than awaited, so its exceptions are
        // logged instead of going unobserved.
        ObserveBootstrap(_bootstrap.PrepareAsync(_lifetime.Token));
    }

    /// <summary>
    /// Cancellation from Dispose is expected and swallowed; any other failure is logged only, since
    /// the bootstrap's own state reports it.
    /// </summary>
    private static async Task ObserveBootstrap(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception exception) { LogFile.Write($"[ModernBootstrap] Preparation failed: {exception.Message}"); }
    }

    /// <summary>
    /// Ignored while the bootstrap is still preparing; otherwise it discards the bootstrap,
    /// recorded failure and all actors before starting again.
    /// </summary>
    public void RetryBootstrap()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_bootstrap?.State == ModernPlayerBootstrapState.Preparing) return;
        _bootstrap?.Dispose();
        _bootstrap = null;
        _bootstrapDrawFailure = null;
        ClearActors();
        // Only faulted or cancelled body imports are forgotten; bodies that loaded are kept and
        // reused by the new bootstrap.
        lock (_gate)
            foreach (var key in _bodies.Where(p => p.Value.IsFaulted || p.Value.IsCanceled).Select(p => p.Key).ToArray())
                _bodies.Remove(key);
        StartBootstrap();
    }

    /// <summary>
    /// Returns the cached import for the manifest path or starts one; the check and insert share
    /// the lock so two callers never start two imports for one path.
    /// </summary>
    private Task<BodyResource> GetBody(ModernPlayerBody definition)
    {
        lock (_gate)
        {
            // Checked inside the lock so no new import can start after Dispose has set the flag.
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_bodies.TryGetValue(definition.Manifest.Path, out var task)) _bodies.Add(definition.Manifest.Path, task = LoadBody(definition));
            return task;
        }
    }

    /// <summary>
    /// Per-frame housekeeping: suspends actors that were skipped, spends a small budget on queued
    /// GPU uploads, then resumes or publishes at most one actor.
    /// </summary>
    public void BeginFrame(float deltaTime)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Non-finite deltas become zero for surface motion; finite ones are clamped to 0–1 s, so
        // 2.5 s becomes 1 s.
        _surfaceDelta = float.IsFinite(deltaTime) ? Math.Clamp(deltaTime, 0f, 1f) : 0f;
        _frame++;
        _delta = Math.Clamp(deltaTime, 0f, .1f);
        // TryDraw stamps LastFrame with the current counter; after the increment above, a gap
        // larger than one means the actor was not drawn last frame, so its motion and effects are
        // released while its visible snapshot is kept for Resume.
        foreach (var actor in _actors.Values)
            if (_frame - actor.LastFrame > 1) actor.Suspend();
        // One budget covers every upload advanced during this call.
        var budget = new GpuUploadBudget(2, 4L * 1024 * 1024, 64);
        // Continues the unfinished upload first, then takes new ones in queue order.
        while (_activeUpload is not null || _queue.TryDequeue(out _activeUpload))
        {
            var upload = _activeUpload!;
            try
            {
                // A plan that cannot finish within the budget stays as the active upload and
                // resumes next frame; uploads without a plan only run their Finish action.
                if (upload.Plan is not null && !upload.Plan.Advance(budget)) break;
                upload.Finish?.Invoke();
                upload.Plan?.Dispose();
                // Completion sources are created with asynchronous continuations, so code awaiting
                // the upload does not run inline inside this loop.
                upload.Completion.TrySetResult();
            }
            catch (Exception exception)
            {
                upload.Plan?.Dispose();
                upload.Completion.TrySetException(exception);
            }
            _activeUpload = null;
            // Stops starting new uploads once two milliseconds have been spent.
            if (budget.ElapsedMilliseconds >= 2) break;
        }
        // Actor publishing only happens on frames where uploads left time.
        if (budget.ElapsedMilliseconds < 2)
            foreach (var actor in _actors.Values)
            {
                // Skips failed actors, actors whose animations could not be resolved, and actors
                // not drawn last frame.
                if (actor.Failed || !actor.Supported || _frame - actor.LastFrame > 1) continue;
                // True when a request exists, has not been taken yet, and its task has finished,
                // so publishing would replace the visible snapshot anyway.
                var publishable = actor.Pending?.Consumed == false && actor.Pending.Task?.IsCompleted == true;
                // Resuming is skipped when a finished request is about to be published instead;
                // either way only one actor is handled per frame because of the break.
                if (!actor.Ready && actor.Visible is not null && !publishable)
                {
                    try { actor.Resume(_motionBudget, _effectsBudget); }
                    catch (Exception exception) { actor.ReleaseVisible(); actor.Failed = true; LogFile.Write($"[ModernAppearance] Resume failed: {exception.Message}"); }
                    break;
                }
                // Needs a controller and an unconsumed request whose task has completed.
                if (actor.Controller is null || actor.Pending?.Consumed != false || actor.Pending.Task?.IsCompleted != true) continue;
                var request = actor.Pending;
                // A request made for an older appearance is left alone here; UpdateAppearance
                // cancels it and TryDrawFull issues a new one.
                if (!ReferenceEquals(request.Appearance, actor.RequestedAppearance)) continue;
                ModernEquipmentSnapshot? prepared = null; ModernEquipmentMotionInstance? motion = null;
                ModernEquipmentEffectsInstance? effects = null;
                try
                {
                    // Marked consumed first so a task that faulted or returned false is not looked
                    // at again on later frames.
                    request.Consumed = true;
                    // ObserveReplacement maps cancellation and logged errors to false, so false
                    // means the selection could not be prepared.
                    if (!request.Task.GetAwaiter().GetResult())
                    {
                        actor.FailPreparation();
                        continue;
                    }
                    // The snapshot and its motion and effects instances are owned locally until
                    // Publish takes them.
                    prepared = actor.Controller.AcquireSnapshot();
                    motion = prepared.Selection.CreateMotionInstance(_motionBudget);
                    effects = prepared.Selection.CreateEffectsInstance(_effectsBudget);
                    actor.EffectsRenderer ??= new ModernEquipmentEffectsRenderer(_device);
                    actor.EffectsRenderer.Prepare(prepared.Selection);
                    // On a successful publish the actor owns these objects, so the locals are
                    // cleared and the finally block does not dispose them.
                    if (actor.Publish(request, prepared, motion, effects))
                    {
                        prepared = null;
                        motion = null;
                        effects = null;
                    }
                    break;
                }
                catch (ModernEquipmentCapacityException)
                {
                    // Records the catalog's capacity release version and a retry time one second
                    // ahead; TryDrawFull retries when either changes, and the flags are cleared so
                    // this is not treated as a failure.
                    actor.CapacityWaitVersion = _catalog.CapacityReleaseVersion;
                    actor.CapacityRetryAt = Environment.TickCount64 + 1000;
                    actor.Failed = actor.PreparationFailed = false;
                    break;
                }
                catch (Exception exception)
                {
                    actor.FailPreparation();
                    LogFile.Write($"[ModernAppearance] GPU preparation failed: {exception.Message}");
                    break;
                }
                finally
                {
                    // Runs on every exit, including the continue above: disposes whatever was not
                    // handed to the actor and the request's cancellation source.
                    motion?.Dispose();
                    effects?.Dispose();
                    prepared?.Dispose();
                    request.Cancellation.Dispose();
                }
            }
        // Actors not drawn for more than 180 frames are removed and disposed; the keys are copied
        // first because Remove changes the dictionary.
        foreach (var uid in _actors.Where(p => _frame - p.Value.LastFrame > 180).Select(p => p.Key).ToArray()) Remove(uid);
    }

    /// <summary>
    /// Removing an unknown UID does nothing.
    /// </summary>
    public void Remove(uint uid) { if (_actors.Remove(uid, out var actor)) actor.Dispose(); }

    /// <summary>Immediately releases non-observable presentation state after an authoritative appearance removal.</summary>
    public void Invalidate(uint uid) => Remove(uid);

    /// <summary>Releases resident actor GPU resources while retaining shared models and textures.</summary>
    public void ClearActors()
    {
        // Only actor resources are released; cached bodies, uploads and the texture pool stay
        // resident.
        foreach (var actor in _actors.Values) actor.Dispose();
        _actors.Clear();
    }

    /// <summary>
    /// Monsters are never eligible; civilians only when they are neither companions nor
    /// transformed; every other player is eligible, companions included.
    /// </summary>
    private static bool Eligible(Player player) => !player.IsMonster && (!player.IsCivilian || (!player.IsCompanion && player.TransformationID == 0));

    public static bool MatchesPlayerIdentity(Player player, ModernAppearanceSnapshot? appearance)
        => appearance is not null
            && appearance.ActorUid == player.UID
            && appearance.LegacyBody == player.Body
            && appearance.Transformation == player.TransformationID;

    /// <summary>
    /// Only affects an existing actor; any identity change (epoch, incarnation, body asset,
    /// revision, profile or legacy body) removes it so the next draw rebuilds it from scratch.
    /// </summary>
    public void UpdateAppearance(Player player, ModernAppearanceSnapshot appearance)
    {
        if (!_actors.TryGetValue(player.UID, out var actor)) return;
        var previous = actor.RequestedAppearance;
        if (!Eligible(player) || !ReferenceEquals(actor.Player, player)
            || previous.Epoch != appearance.Epoch || previous.Incarnation != appearance.Incarnation
            || previous.BodyAssetId != appearance.BodyAssetId
            || previous.BodyRevision != appearance.BodyRevision
            || previous.BodyProfile != appearance.BodyProfile
            || previous.LegacyBody != appearance.LegacyBody
            || appearance.LegacyBody != player.Body || appearance.ActorUid != player.UID) { Remove(player.UID); return; }
        // Same or older revisions are ignored: a request at revision 5 following 5 changes
        // nothing, while 6 proceeds.
        if (appearance.Revision <= previous.Revision) return;
        // If the new appearance cannot be resolved yet, the actor is removed rather than keeping
        // the outdated one.
        var resolution = Registry.ResolveForPresentation(appearance);
        if (!resolution.Ready) { Remove(player.UID); return; }
        // The old request and controller are dropped so TryDrawFull creates a new controller and
        // request; the visible snapshot stays on screen until the new one publishes.
        actor.CancelPending();
        actor.Controller?.Dispose();
        actor.Controller = null;
        actor.RequestedAppearance = appearance;
        actor.RequestedResolution = resolution;
        actor.Failed = actor.PreparationFailed = false;
        actor.CapacityWaitVersion = null;
    }

    /// <summary>
    /// The origin is cleared at the start of each TryDraw and set only while drawing, so it is
    /// valid only for the current frame and only if it belongs to the shown appearance and the
    /// player's current right weapon.
    /// </summary>
    public bool TryGetRenderedBowOrigin(Player player, out Vector3 position)
    {
        position = default;
        if (_actors.TryGetValue(player.UID, out var actor)
            && ReferenceEquals(actor.Player, player) && actor.Ready
            && actor.RenderedBowOrigin is { } origin
            && ReferenceEquals(actor.VisibleAppearance, actor.RenderedBowAppearance)
            && actor.RenderedBowItem == player.RightWeapon)
        {
            position = origin;
            return true;
        }
        return false;
    }

    /// <summary>
    /// True for eligible players whose legacy body has at least one modern body definition in the
    /// registry.
    /// </summary>
    public bool HandlesPlayer(Player player) => !_disposed
        && Eligible(player)
        && Registry.Bodies.Any(b => b.LegacyBody == player.Body);

    /// <summary>
    /// Throws only when the local actor has failed with nothing visible; a player already showing
    /// an older appearance keeps it. The stored text also makes later awaiting draws throw.
    /// </summary>
    public void ThrowIfInitialLoadFailed(uint localUid)
    {
        if (!_actors.TryGetValue(localUid, out var actor) || !actor.Failed || actor.Visible is not null) return;
        _bootstrapDrawFailure = "Your character appearance could not be loaded. Retry loading the character content.";
        throw new ModernPlayerPresentationException(_bootstrapDrawFailure);
    }

    /// <summary>
    /// Returns true only when the modern model was drawn this call; false lets the caller fall back
    /// to its other presentation.
    /// </summary>
    public bool TryDraw(
        Player player,
        ModernAppearanceSnapshot appearance,
        SkinnedModelRenderer renderer,
        Vector3 position,
        float yaw,
        float zoom,
        float distanceMeters,
        int lod,
        uint localUid,
        ShadowSystem? shadows = null)
    {
        // Civilians are forced to LOD 3, the coarsest value TryDrawFull's clamp allows.
        if (player.IsCivilian) lod = 3;
        // Cleared before any drawing so a frame that draws nothing leaves no stale bow origin.
        if (_actors.TryGetValue(player.UID, out var existingForLod)) existingForLod.RenderedBowOrigin = null;
        // An appearance that belongs to a different actor, body or transformation invalidates the
        // actor.
        if (!MatchesPlayerIdentity(player, appearance))
        {
            Remove(player.UID);
            return TryDrawAwaitingAppearance(player, renderer, position, yaw, zoom, distanceMeters, lod, localUid, shadows);
        }
        // Once accepted, a return to the original legacy body is part of the modern replication
        // stream and therefore also a modern appearance, never a hidden legacy fallback.
        if (TryDrawFull(player, appearance, renderer, position, yaw, zoom, distanceMeters, lod, localUid, shadows)) return true;
        // Reached when the full draw did not happen, for example while content is still loading.
        if (_disposed || !Eligible(player) || appearance.ActorUid != player.UID || appearance.LegacyBody != player.Body)
            return false;
        var resolution = Registry.ResolveForPresentation(appearance);
        if (!resolution.Ready)
        {
            // A content-update reason during an active bootstrap is fatal: it is recorded and
            // thrown so the caller can show it.
            if (_bootstrap is not null
                && resolution.Reason.StartsWith("content-update-required:", StringComparison.Ordinal))
            {
                _bootstrapDrawFailure = "Modern character content needs an update. Restart the launcher to update.";
                throw new ModernPlayerPresentationException(_bootstrapDrawFailure);
            }
            return TryDrawAwaitingAppearance(player, renderer, position, yaw, zoom, distanceMeters, lod, localUid, shadows);
        }
        // The appearance resolves but is not drawable yet, so the caller keeps its fallback.
        return false;
    }

    /// <summary>
    /// Preserves loading for bodies that the server has not yet authorized a
    /// detached appearance for. A structurally valid but different authorized
    /// appearance has already discarded the old actor and returns false here, so
    /// the caller can resume the legacy presentation.
    /// </summary>
    public bool TryDrawAwaitingAppearance(
        Player player,
        SkinnedModelRenderer renderer,
        Vector3 position,
        float yaw,
        float zoom,
        float distanceMeters,
        int lod,
        uint localUid,
        ShadowSystem? shadows = null)
    {
        // Only the player matters here; the drawing parameters are accepted so both draw paths
        // share one signature.
        _ = renderer; _ = position; _ = yaw; _ = zoom; _ = distanceMeters; _ = lod; _ = localUid; _ = shadows;
        if (_disposed || !Eligible(player)) return false;
        // Once a loading failure has been recorded, every eligible draw attempt reports it.
        if (_bootstrapDrawFailure is not null) throw new ModernPlayerPresentationException(_bootstrapDrawFailure);
        // No placeholder is drawn; any actor for this UID is discarded.
        Remove(player.UID);
        return false;
    }

    /// <summary>
    /// Full draw path: keeps the actor alive, advances its pose, requests a selection when needed
    /// and draws body, equipment, shadows and effects once a selection is published.
    /// </summary>
    private bool TryDrawFull(
        Player player,
        ModernAppearanceSnapshot appearance,
        SkinnedModelRenderer renderer,
        Vector3 position,
        float yaw,
        float zoom,
        float distanceMeters,
        int lod,
        uint localUid,
        ShadowSystem? shadows)
    {
        if (_disposed || !Eligible(player) || appearance.ActorUid != player.UID || appearance.LegacyBody != player.Body)
        {
            Remove(player.UID);
            return false;
        }
        // May remove the actor if the identity changed, so the lookup below happens after it.
        UpdateAppearance(player, appearance);
        _actors.TryGetValue(player.UID, out var actor);
        var capacityRetry = false;
        // New actors start from the shared body import; nothing is drawn until that task finishes.
        if (actor is null)
        {
            var resolution = Registry.ResolveForPresentation(appearance);
            if (!resolution.Ready) return false;
            var definition = resolution.Body;
            var body = GetBody(definition);
            actor = new Actor
            {
                Player = player,
                RequestedAppearance = appearance,
                RequestedResolution = resolution,
                BodyTask = body,
                LastFrame = _frame
            };
            _actors.Add(player.UID, actor);
        }
        actor.LastFrame = _frame;
        // Failed actors stay failed until UpdateAppearance accepts a newer revision and clears the
        // flags.
        if (actor.Failed || !actor.BodyTask.IsCompleted) return false;
        // An actor suspended by BeginFrame but still holding a snapshot gets its motion and
        // effects back here.
        if (!actor.Ready && actor.Visible is not null)
        {
            try { actor.Resume(_motionBudget, _effectsBudget); }
            catch (Exception exception)
            {
                actor.ReleaseVisible();
                actor.Failed = true;
                LogFile.Write($"[ModernAppearance] Resume failed: {exception.Message}");
                return false;
            }
        }
        // While waiting on capacity, a retry is considered when the catalog's release version
        // changes or the one-second timer has passed; e.g. waiting on version 3 with the catalog
        // now at 4 checks at once.
        if (actor.CapacityWaitVersion is { } waitedVersion)
        {
            var version = _catalog.CapacityReleaseVersion;
            var now = Environment.TickCount64;
            if (version != waitedVersion || now >= actor.CapacityRetryAt)
            {
                // The wait is re-armed first, so without available capacity the next check is
                // another second away.
                actor.CapacityWaitVersion = version;
                actor.CapacityRetryAt = now + 1000;
                if (_catalog.HasAvailableCapacity)
                {
                    actor.CapacityWaitVersion = null;
                    // Forces a new request below even though LOD and request are unchanged.
                    capacityRetry = true;
                }
            }
        }
        // An actor without a published selection draws nothing while waiting; one already shown
        // keeps drawing its old selection.
        if (actor.CapacityWaitVersion is not null && !actor.Ready) return false;
        try
        {
            // The body task is known to be complete; a faulted import throws here and is handled
            // by the catch below.
            var body = actor.BodyTask.GetAwaiter().GetResult();
            // Created once per actor; UpdateAppearance and FailPreparation drop the controller so
            // a new one is built here.
            actor.Controller ??= new ModernEquipmentController(body.Wardrobe, _catalog, PrepareSelection);
            actor.Animator ??= new SkeletonAnimator(body.Model.Skeleton) { UseParentHierarchy = true, UseInverseBindPose = true };
            // ActionFor also changes the player's sitting, waving and pickup state.
            var action = ActionFor(player);
            var presentationAppearance = actor.VisibleAppearance ?? actor.RequestedAppearance;
            // The local player uses the tuned settings; others derive tuning from the appearance
            // currently shown, or the requested one before anything is shown.
            actor.LocomotionTuning = player.UID == localUid
                ? LocalLocomotionTuning
                : RenraDex.Core.Movement.PlayerLocomotionTuning.ForAppearance(presentationAppearance);
            // A preview applies only to the local player, when it targets this UID and body asset
            // and revision and the player is not transformed.
            actor.AnimationPreview = player.UID == localUid
                && _animationPreview is { } preview
                && preview.Uid == localUid && preview.BodyAssetId == appearance.BodyAssetId
                && preview.BodyRevision == appearance.BodyRevision && appearance.Transformation == 0
                ? preview.Rates
                : null;
            actor.IsLocalCalibration = player.UID == localUid && GaitCalibration is not null;
            // False means no animation could be resolved for the body, so the actor is discarded.
            actor.Supported = AdvancePose(actor, body, action);
            if (!actor.Supported) { Remove(player.UID); return false; }
            lod = Math.Clamp(lod, 0, 3);
            // A new request is made when none exists, the LOD changed, or capacity just became
            // available; the previous request is cancelled first.
            if (actor.CapacityWaitVersion is null
                && (actor.Pending is null || actor.Lod != lod || capacityRetry))
            {
                actor.CancelPending();
                actor.Lod = lod;
                actor.PreparationFailed = false;
                var cancellation = new CancellationTokenSource();
                actor.Pending = new PendingSelection(actor.RequestedAppearance, actor.RequestedResolution, lod, cancellation,
                    ObserveReplacement(actor.Controller.ReplaceItemsAsync(actor.RequestedResolution.EquipmentItems, lod, cancellation.Token)));
            }
            // Nothing is drawn until BeginFrame has published a selection.
            if (!actor.Ready) return false;
            var animator = actor.Animator!;
            var finalizedBody = actor.VisibleResolution!.Body;
            // The body definition's yaw offset in degrees is added to the caller's yaw.
            actor.WorldYaw = yaw + MathHelper.ToRadians(finalizedBody.YawDegrees);
            // Positions arrive in centimetres and are divided by 100, then world scales back by
            // 100; with body scale 1 and zoom 1, modelBase scales by 0.012 and world by 1.2 at the
            // original position.
            var modelBase = Matrix.CreateScale(finalizedBody.Scale * zoom * ModelScaleMultiplier / 100f)
                * Matrix.CreateRotationY(actor.WorldYaw)
                * Matrix.CreateTranslation(position / 100f);
            var world = modelBase * Matrix.CreateScale(100f);
            // Rigid groups take their transform from the animated skeleton and the final world
            // matrix.
            Matrix EquipmentWorld(ModernEquipmentRigidGroup group) => group.GetWorldTransform(animator, world);
            actor.Motion!.Advance(animator, modelBase, _delta, 0f, Vector3.Zero, new ModernEquipmentMotionContext(
                MotionMode, ModernMotionSubject.Player, player.UID,
                0, localUid, distanceMeters, true));
            var selection = actor.Visible!.Selection;
            var bodyOpacity = ModernStatusPresentation.Opacity(player.IsSeeThrough);
            // Bows use their ordinary presentation only outside battle mode and when not
            // attacking.
            var ordinaryBows = player.BattleModeTimer <= 0f && actor.Action != "Attack";
            foreach (var group in selection.RigidGroups)
                ModernWeaponAttachmentPresentation.Configure(
                    group, animator, actor.VisibleAppearance, actor.VisibleResolution, _catalog.Catalog, ordinaryBows);
            // An attack not yet confirmed by a companion attack serial is passed to effects as
            // "Unconfirmed".
            actor.Effects!.Advance(animator, modelBase, _delta, new ModernEquipmentEffectsContext(
                actor.Action == "Attack" && !actor.ConfirmedAttack ? "Unconfirmed" : actor.Action,
                actor.ActionSequence, distanceMeters, true));
            actor.SurfaceMotion!.Advance(_frame, renderer, animator, modelBase, _surfaceDelta, MotionMode,
                player.UID, localUid, distanceMeters, actor.Motion.Pose, SecondaryMotionEnabled);
            // The shared surface pose stays active for every draw in this block and ends when the
            // scope closes.
            using var _ = renderer.BeginSharedSurfacePose(body.Model, selection.SkinnedMeshes, animator,
                actor.Motion.Pose, actor.SurfaceMotion.Frames);
            // Shadows need both the caller's shadow system enabled and the global shadow setting
            // on.
            if (shadows is { Enabled: true } && RenraDex.Game.UI.PerformanceSettings.EnableShadows)
            {
                shadows.BeginShadowPass(renderer.View, renderer.Projection, false);
                try
                {
                    shadows.DrawSkinnedModelShadow(body.Model, world, animator, false, selection.SkinnedMeshes);
                    foreach (var group in selection.RigidGroups)
                        if (ModernBowAmmunitionPresentation.ShouldDraw(group.PackageAssetId, group.PackageRevision,
                            actor.VisibleAppearance, actor.VisibleResolution, _catalog.Catalog,
                            player.IsAttacking, player.AttackTimer))
                            shadows.DrawModelShadow(body.Model, EquipmentWorld(group), group.Meshes, actor.SurfaceMotion.RigidFrames);
                }
                finally { shadows.EndShadowPass(); }
            }
            // When the body is not fully opaque, the body and drawable equipment are first drawn
            // with modernDepthOnly set, and then drawn again normally at the same opacity.
            if (bodyOpacity < .999f)
            {
                renderer.DrawSkinnedModel(body.Model, world, animator,
                    alpha: bodyOpacity,
                    meshOverride: selection.SkinnedMeshes.ToList(),
                    modernDepthOnly: true);
                foreach (var group in selection.RigidGroups)
                    if (ModernBowAmmunitionPresentation.ShouldDraw(group.PackageAssetId, group.PackageRevision,
                        actor.VisibleAppearance, actor.VisibleResolution, _catalog.Catalog,
                        player.IsAttacking, player.AttackTimer))
                        renderer.DrawModernRigidMeshes(group.Meshes, EquipmentWorld(group),
                            actor.SurfaceMotion.RigidFrames, bodyOpacity, true);
            }
            renderer.DrawSkinnedModel(body.Model, world, animator, alpha: bodyOpacity, meshOverride: selection.SkinnedMeshes.ToList(),
                modernDepthOnly: false);
            // Picks the slot 4 item whose id divided by 1000 is 500; for 500123 that is 500, and
            // the last matching item wins.
            uint leftHandWeapon = 0;
            for (var index = 0; index < presentationAppearance.Items.Count; index++)
                if (presentationAppearance.Items[index].Slot == 4 && presentationAppearance.Items[index].ItemId / 1000 == 500) leftHandWeapon = presentationAppearance.Items[index].ItemId;
            // Counts groups on the left weapon socket; the bow origin is recorded only when
            // exactly one exists.
            var leftHandWeapons = 0;
            foreach (var weapon in selection.RigidGroups) if (weapon.Socket == "weapon-left") leftHandWeapons++;
            foreach (var group in selection.RigidGroups)
                if (ModernBowAmmunitionPresentation.ShouldDraw(group.PackageAssetId, group.PackageRevision,
                    actor.VisibleAppearance, actor.VisibleResolution, _catalog.Catalog,
                    player.IsAttacking, player.AttackTimer))
                {
                    var equipmentWorld = EquipmentWorld(group);
                    renderer.DrawModernRigidMeshes(group.Meshes, equipmentWorld, actor.SurfaceMotion.RigidFrames, bodyOpacity, false);
                    if (leftHandWeapon != 0 && leftHandWeapons == 1 && group.Socket == "weapon-left")
                    {
                        // The origin is the translation of the group's world matrix, i.e. where
                        // its local origin lands.
                        actor.RenderedBowOrigin = Vector3.Transform(Vector3.Zero, equipmentWorld);
                        actor.RenderedBowItem = leftHandWeapon;
                        actor.RenderedBowAppearance = actor.VisibleAppearance;
                    }
                }
            // The 100× world scale is folded into the view matrix because effects are positioned
            // with modelBase.
            actor.EffectsRenderer!.Draw(selection, animator, modelBase,
                Matrix.CreateScale(100f) * renderer.View, renderer.Projection,
                actor.Effects, _effectsBudget.Lights);
            return true;
        }
        catch (Exception exception)
        {
            // Any drawing failure drops the shown selection and marks the actor failed, so later
            // frames skip it until a newer revision arrives.
            actor.ReleaseVisible();
            actor.Failed = true;
            LogFile.Write($"[ModernAppearance] {player.UID}: modern reserve: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Maps player state to an action name in priority order: Death, Jump, Walk or Run, Idle while
    /// casting, Sit, Wave, Pickup, Attack, then Hurt; battle mode picks the Fight variants.
    /// </summary>
    private static string ActionFor(Player player)
    {
        // Any busy state cancels sitting, waving and a running pickup on the player object itself.
        if (player.IsDead || player.IsMoving || player.IsJumping || player.IsKnockedBack || player.IsAttacking || player.IsCastingSpell)
        {
            player.IsSitting = false;
            player.IsWaving = false;
            player.PickupAnimationTimer = 0;
        }
        player.InterruptAttackForMovement();
        var battleMode = player.BattleModeTimer > 0f;
        // A player with no active state idles, or holds FightStance while the battle timer runs.
        if (!player.IsDead && !player.IsJumping && !player.IsMoving && !player.IsKnockedBack && !player.IsCastingSpell
            && !player.IsSitting && !player.IsWaving && player.PickupAnimationTimer <= 0 && !player.IsAttacking && !player.IsBeingHit) return battleMode ? "FightStance" : "Idle";
        // Movement above 6.5 runs and anything else walks: speed 7 gives Run, exactly 6.5 gives
        // Walk; a knockback is treated as movement.
        return player.IsDead ? "Death" : player.IsJumping ? (battleMode ? "FightJump" : "Jump")
            : player.IsMoving || player.IsKnockedBack ? !(player.MoveSpeed > 6.5f)
            ? (battleMode ? "FightWalk" : "Walk") : (battleMode ? "FightRun" : "Run") : player.IsCastingSpell ? "Idle"
            : player.IsSitting ? "Sit" : player.IsWaving ? "Wave" : player.PickupAnimationTimer > 0 ? "Pickup"
            : player.IsAttacking ? "Attack" : (battleMode ? "FightReact" : "Hurt");
    }

    /// <summary>
    /// Poses the actor at most once per frame: resolves the action's clip, smooths walk-to-idle,
    /// drives jumps from jump progress, sets speeds and updates the skeleton. Returns false only
    /// when no animation selection exists.
    /// </summary>
    private bool AdvancePose(Actor actor, BodyResource body, string action)
    {
        if (actor.PoseFrame == _frame) return true;
        var manifest = body.Model.ModernManifest!;
        var appearance = actor.VisibleAppearance ?? actor.RequestedAppearance;
        var player = actor.Player;
        var animator = actor.Animator!;
        // The playback state may rewrite the action and can ask for a restart of the same clip.
        var selection = actor.ActionPlayback.Resolve(ref action, player, manifest, appearance, animator, out var restart);
        if (selection is null) return false;
        var legacyAction = action;
        action = ModernPlayerActionState.BaseAction(action);
        var binding = selection.Value.Binding;
        // A stop after walking or running keeps the locomotion clip until idle has lasted 0.1 s;
        // at 0.05 s per frame the first idle frame still walks and the second switches.
        if (action == "Idle" && actor.Action is "Walk" or "Run")
        {
            actor.GroundIdleSeconds += _delta;
            if (actor.GroundIdleSeconds < 0.1f)
            {
                action = actor.Action;
                selection = actor.GroundSelection ?? manifest.ResolvePlayerAnimation(action, appearance);
                if (selection is null) return false;
                binding = selection.Value.Binding;
            }
        }
        else actor.GroundIdleSeconds = 0f;
        if (action is "Walk" or "Run") actor.GroundSelection = selection;
        var jumping = action == "Jump";
        // A jump starts when it was not active last frame, the jump event serial changed, or
        // progress moved back by more than 0.001.
        var jumpBegan = jumping && (!actor.JumpWasActive
            || player.ModernJump.EventSerial != actor.JumpEventSerial
            || player.JumpProgress + .001f < actor.LastJumpProgress);
        // The jump clip is resolved once per jump, or whenever none is cached, using FightJump for
        // a battle jump.
        if (jumpBegan || actor.ActiveJump is null)
            actor.ActiveJump = manifest.ResolvePlayerAnimation(legacyAction == "FightJump" ? "FightJump" : "Jump", appearance) is { } jumpSelection
                ? player.ModernJump.ResolveForBody(jumpSelection, manifest)
                : null;
        var jumpBinding = actor.ActiveJump?.Binding;
        var jumpTiming = ModernPlayerJumpTiming.ForBinding(jumpBinding);
        if (jumping && actor.ActiveJump is { } jumpResolved) { selection = jumpResolved; binding = jumpResolved.Binding; }
        actor.JumpEventSerial = player.ModernJump.EventSerial;
        // Landing is the first frame after a Jump action where the player is no longer jumping.
        var landed = actor.JumpWasActive && !player.IsJumping && actor.Action == "Jump";
        actor.JumpWasActive = jumping;
        actor.LastJumpProgress = player.JumpProgress;
        var jumpPlayback = animator.CurrentAnimation?.Name == jumpBinding?.Clip;
        // On landing the jump clip skips to its landing point and plays on from there.
        if (landed && jumpTiming.HasRecovery && jumpPlayback)
        {
            animator.SetNormalizedTime(jumpTiming.Landing);
            animator.Play();
        }
        // After landing, Idle is held back as Jump until the clip passes its recovery fraction of
        // the duration.
        if (action == "Idle" && actor.Action == "Jump" && !player.IsJumping
            && jumpTiming.HasRecovery && jumpPlayback
            && animator.AnimationTime < animator.CurrentAnimation!.Duration * jumpTiming.Recovery)
        {
            action = "Jump";
            binding = jumpBinding!;
            selection = actor.ActiveJump;
        }
        // An attack counts as confirmed only when the companion attack serial increased since the
        // last pose.
        var attackBegan = action == "Attack" && player.CompanionAttackSerial > actor.AttackSerial;
        if (attackBegan) actor.ConfirmedAttack = true;
        // The clip changes on a new action, a different clip, a requested restart or a new jump;
        // restarts of the same action blend over 0.08 s or 0.12 s for jumps, other changes over
        // 0.12 s.
        if (actor.Action != action || animator.CurrentAnimation?.Name != binding.Clip || restart || jumpBegan)
        {
            var animation = body.Model.Animations.Single(clip => clip.Name == binding.Clip);
            if (restart && actor.Action == action) animator.RestartAnimationWithTransition(animation, 0.08f);
            else if (jumpBegan && actor.Action == action) animator.RestartAnimationWithTransition(animation, 0.12f);
            else animator.SetAnimationWithTransition(animation, 0.12f);
            animator.LoopingOverride = binding.Loop;
            animator.AnimationSpeed = binding.Speed;
            // Confirmation carries over only while the same attack continues without restart.
            if (action != "Attack" || actor.Action != "Attack" || restart) actor.ConfirmedAttack = attackBegan;
            actor.Action = action;
            actor.ActionSequence++;
        }
        actor.AttackSerial = player.CompanionAttackSerial;
        // Speed is the binding's speed, or its diagonal speed when moving diagonally, times the
        // appearance tuning when the selection uses it; a preview then replaces walk and run
        // speed, and calibration multiplies it.
        var diagonal = PlayerLocomotionTuning.IsScreenDiagonal(player.GroundMovementDirection ?? player.Direction);
        var plannedSpeed = (diagonal ? binding.SpeedDiagonal : null) ?? binding.Speed;
        var tuneSpeed = selection!.Value.UsesAppearanceTuning
            ? actor.LocomotionTuning.Animation(action, diagonal) : 1f;
        animator.AnimationSpeed = plannedSpeed * tuneSpeed;
        if (actor.AnimationPreview is { } preview && action is "Walk" or "Run")
            animator.AnimationSpeed = preview.Animation(action, diagonal);
        var calibrating = actor.IsLocalCalibration && GaitCalibration is not null && action is "Walk" or "Run";
        if (calibrating)
            animator.AnimationSpeed *= GaitCalibration!.AnimationMultiplier(player.Body, action, diagonal);
        // The time before updating lets calibration measure how far the clip advanced this frame.
        var previousTime = animator.AnimationTime;
        animator.Update(_delta);
        if (calibrating
            && GaitCalibration!.Advance(player.Body, action, animator.CurrentAnimation, previousTime,
                _delta * animator.AnimationSpeed, animator.AnimationTime, animator.AnimationSpeed)
            && player.IsMoving && !player.IsJumping && !player.IsDead)
            CalibratedFootstep?.Invoke(action == "Run");
        // Jump poses follow the jump progress directly with the clip paused; other actions just
        // refresh the pose.
        if (jumping) { animator.SetNormalizedTime(jumpTiming.AirborneTime(player.JumpProgress)); animator.Pause(); }
        else animator.ForceUpdatePose();
        actor.PoseFrame = _frame;
        return true;
    }
    /// <summary>
    /// Imports one body: waits for the import slot, parses and checks the verified manifest, loads
    /// model.glb beside it, checks the loaded identity, builds the wardrobe and uploads the model
    /// before returning.
    /// </summary>
    private async Task<BodyResource> LoadBody(ModernPlayerBody definition)
    {
        // Cancellation during this wait throws before the try, so the finally never releases a
        // slot that was not taken.
        await _bodyImports.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        LoadedModel? model = null;
        try
        {
            var body = await Task.Run(() =>
            {
                var manifest = ModernAssetManifest.Parse(ReadVerified(definition.Manifest));
                // The body must match the registry's asset and profile and use metres with +Y up.
                if (manifest.AssetId != definition.AssetId || manifest.BodyProfile != definition.Profile
                    || manifest.Coordinates.Units != "metres" || manifest.Coordinates.Up != "+Y")
                    throw new InvalidDataException("Body identity or coordinates mismatch.");
                var glb = Path.Combine(Path.GetDirectoryName(Resolve(definition.Manifest.Path))!, "model.glb");
                model = new GltfModelLoader(_device).Load(glb, true, true)
                    ?? throw new InvalidDataException("Body import failed.");
                if (model.ModernManifest?.AssetId != definition.AssetId
                    || model.ModernManifest.BodyProfile != definition.Profile)
                    throw new InvalidDataException("Loaded body identity changed.");
                // The manifest is read and checked again after the model load; a size or hash
                // mismatch now fails the import.
                ReadVerified(definition.Manifest);
                return new BodyResource(model, ModernWardrobeAssembly.Load(model, glb));
            }, _lifetime.Token).ConfigureAwait(false);
            // The body is returned only after its GPU upload has been processed by BeginFrame.
            await UploadModel(body.Model).ConfigureAwait(false);
            return body;
        }
        catch
        {
            // A model loaded before the failure is disposed because no BodyResource will own it.
            model?.Dispose();
            throw;
        }
        finally { _bodyImports.Release(); }
    }

    /// <summary>
    /// Uploads every distinct model of the packages at all LODs, then queues a Finish-only step so
    /// coverage GPU data is prepared inside BeginFrame.
    /// </summary>
    private async Task PrepareSelection(ModernEquipmentSelection selection, IReadOnlyList<ModernEquipmentPackage> packages, CancellationToken token)
    {
        foreach (var model in packages.SelectMany(p => p.ModelsByLod.Values).Distinct())
            await UploadModel(model).ConfigureAwait(false);
        // Checked after the uploads so a superseded request does not queue coverage work.
        token.ThrowIfCancellationRequested();
        await Enqueue(new Upload(null, () => selection.PrepareCoverageGpu(_device),
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously))).ConfigureAwait(false);
    }

    /// <summary>
    /// The plan is built on the thread pool and advanced by BeginFrame; the Lazy with
    /// ExecutionAndPublication makes concurrent callers share one task per model.
    /// </summary>
    private Task UploadModel(LoadedModel model)
    {
        return _uploads.GetValue(model, m => new Lazy<Task>(async () =>
        {
            var plan = await Task.Run(() => _loader.CreateGpuUploadPlan(m, _lifetime.Token, _texturePool)).ConfigureAwait(false);
            await Enqueue(new Upload(plan, null,
                new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously))).ConfigureAwait(false);
        }, LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    /// <summary>
    /// After Dispose nothing is queued: the plan is disposed and the returned task cancelled. The
    /// lock pairs with Dispose so an upload is either drained by Dispose or refused here.
    /// </summary>
    private Task Enqueue(Upload upload)
    {
        lock (_gate)
        {
            if (_disposed) { upload.Plan?.Dispose(); upload.Completion.TrySetCanceled(); return upload.Completion.Task; }
            _queue.Enqueue(upload);
        }
        return upload.Completion.Task;
    }

    /// <summary>
    /// Cancellation becomes false, capacity exceptions pass through so BeginFrame can wait for
    /// capacity, and other errors are logged and become false.
    /// </summary>
    private static async Task<bool> ObserveReplacement(Task<bool> task)
    {
        try { return await task.ConfigureAwait(false); }
        catch (OperationCanceledException) { return false; }
        catch (ModernEquipmentCapacityException) { throw; }
        catch (Exception exception) { LogFile.Write($"[ModernAppearance] Equipment preparation: {exception.Message}"); return false; }
    }
    private string Resolve(string path) => Compact.CompactContentReader.Resolve(_root, path);
    /// <summary>
    /// Opens at most the declared size, requires a seekable stream of exactly that length, reads
    /// every byte, rejects any trailing byte, and compares the SHA-256 hex case-insensitively.
    /// </summary>
    private byte[] ReadVerified(ModernAssetFile file)
    {
        using var stream = ContentFile.OpenReadBounded(Resolve(file.Path), file.Bytes)
            ?? throw new InvalidDataException("Missing player content: " + file.Path);
        if (!stream.CanSeek || stream.Length != file.Bytes) throw new InvalidDataException("Player content size mismatch.");
        // A declared size above int.MaxValue throws here through the checked conversion.
        var result = new byte[checked((int)file.Bytes)];
        stream.ReadExactly(result);
        if (stream.ReadByte() != -1 || !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(result)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Player content hash mismatch: " + file.Path);
        return result;
    }

    /// <summary>
    /// Only the first call does anything; it cancels background work, releases actors, bootstrap,
    /// catalog and texture pool, then cancels every queued upload.
    /// </summary>
    public void Dispose()
    {
        lock (_gate) { if (_disposed) return; _disposed = true; }
        _lifetime.Cancel();
        ClearActors();
        _bootstrap?.Dispose(); _bootstrap = null;
        _catalog.Dispose();
        _texturePool.Dispose();
        if (_activeUpload is not null)
        {
            _activeUpload.Plan?.Dispose();
            _activeUpload.Completion.TrySetCanceled();
            _activeUpload = null;
        }
        while (_queue.TryDequeue(out var upload))
        {
            upload.Plan?.Dispose();
            upload.Completion.TrySetCanceled();
        }
        // Body imports may still be running, so each model is disposed when its task completes;
        // reading a faulted task's exception keeps it from going unobserved.
        foreach (var task in _bodies.Values)
            task.ContinueWith(t =>
            {
                if (t.IsCompletedSuccessfully) t.Result.Model.Dispose();
                else _ = t.Exception;
            }, TaskScheduler.Default);
        _bodies.Clear();
    }

    private sealed record BodyResource(LoadedModel Model, ModernWardrobeAssembly Wardrobe);
    /// <summary>
    /// Plan is null for Finish-only steps; Completion is what callers of Enqueue await.
    /// </summary>
    private sealed record Upload(ModelGpuUploadPlan? Plan, Action? Finish, TaskCompletionSource Completion);
    /// <summary>
    /// One equipment request: Consumed is set when BeginFrame takes the result, Published when the
    /// actor shows it.
    /// </summary>
    private sealed record PendingSelection(ModernAppearanceSnapshot Appearance, ModernPlayerVisualResolution Resolution,
        int Lod, CancellationTokenSource Cancellation, Task<bool> Task)
    {
        public bool Consumed;
        public bool Published;

        /// <summary>
        /// BeginFrame disposes the cancellation source after consuming a request, so a later Cancel
        /// may meet a disposed source; exceptions from cancellation callbacks are logged, and the
        /// source is disposed in every case.
        /// </summary>
        public void Cancel()
        {
            try { Cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
            catch (AggregateException exception) { LogFile.Write($"[ModernAppearance] Cancellation observer: {exception.Message}"); }
            Cancellation.Dispose();
        }
    }
    /// <summary>
    /// Per-player presentation state; everything it owns is released by Dispose, and Suspend
    /// releases only what Resume can rebuild from Visible.
    /// </summary>
    private sealed class Actor : IDisposable
    {
        public required Player Player;
        public string Action = "";
        public required ModernAppearanceSnapshot RequestedAppearance;
        public required ModernPlayerVisualResolution RequestedResolution;
        public ModernAppearanceSnapshot? VisibleAppearance;
        public ModernPlayerVisualResolution? VisibleResolution;
        public required Task<BodyResource> BodyTask;
        public ModernEquipmentController? Controller;
        public ModernEquipmentSnapshot? Visible;
        public ModernEquipmentMotionInstance? Motion;
        public SurfaceMotionSet? SurfaceMotion;
        public ModernEquipmentEffectsInstance? Effects;
        public ModernEquipmentEffectsRenderer? EffectsRenderer;
        public SkeletonAnimator? Animator;
        public PendingSelection? Pending;
        /// <summary>
        /// Lod and PoseFrame start at -1 so the first draw always makes a request and poses the
        /// skeleton.
        /// </summary>
        public int Lod = -1; public int PoseFrame = -1; public ulong ActionSequence; public int LastFrame; public long AttackSerial;
        public readonly ModernPlayerActionState ActionPlayback = new();
        public ModernAnimationSelection? ActiveJump;
        public ModernAnimationSelection? GroundSelection;
        public float WorldYaw;
        public Vector3? RenderedBowOrigin;
        public ModernAppearanceSnapshot? RenderedBowAppearance;
        public uint RenderedBowItem;
        public float LastJumpProgress;
        public float GroundIdleSeconds;
        public PlayerLocomotionTuning LocomotionTuning = PlayerLocomotionTuning.Default;
        public PlayerLocomotionTuning? AnimationPreview;
        public bool IsLocalCalibration;
        public bool Supported = true; public bool JumpWasActive; public ulong JumpEventSerial;
        public bool Failed, Ready, PreparationFailed, ConfirmedAttack;
        /// <summary>
        /// Non-null while waiting for equipment capacity; holds the catalog release version seen
        /// when the wait was armed.
        /// </summary>
        public long? CapacityWaitVersion;
        public long CapacityRetryAt;
        /// <summary>
        /// Keeps Visible, VisibleAppearance and VisibleResolution so Resume can restore the same
        /// selection.
        /// </summary>
        public void Suspend() { Ready = false; Motion?.Dispose(); Motion = null; Effects?.Dispose(); Effects = null; SurfaceMotion = null; }
        public void ReleaseVisible() { Suspend(); Visible?.Dispose(); Visible = null; VisibleAppearance = null; VisibleResolution = null; }
        /// <summary>
        /// Recreates motion, effects and surface motion for the kept snapshot; if effects creation
        /// throws, the new motion instance is disposed and Ready stays false.
        /// </summary>
        public void Resume(ModernEquipmentMotionBudget motionBudget, ModernEquipmentEffectsBudget effectsBudget)
        {
            var motion = Visible!.Selection.CreateMotionInstance(motionBudget);
            try { Effects = Visible.Selection.CreateEffectsInstance(effectsBudget); }
            catch { motion.Dispose(); throw; }
            Motion = motion;
            SurfaceMotion = Visible.Selection.CreateSurfaceMotionInstance();
            Ready = true;
        }
        /// <summary>
        /// The field is cleared before cancelling so the actor never holds a request that has been
        /// cancelled.
        /// </summary>
        public void CancelPending()
        {
            var request = Pending; Pending = null;
            if (request is null) return;
            request.Cancel();
        }
        /// <summary>
        /// Failed is set only when nothing is visible, so a failed update keeps drawing the
        /// previously published appearance.
        /// </summary>
        public void FailPreparation()
        {
            PreparationFailed = true;
            Failed = Visible is null;
            Controller?.Dispose();
            Controller = null;
        }
        /// <summary>
        /// Rejects requests that were superseded, cancelled, already published or did not succeed;
        /// on success it takes ownership of the snapshot, motion and effects.
        /// </summary>
        public bool Publish(PendingSelection request, ModernEquipmentSnapshot visible,
            ModernEquipmentMotionInstance motion, ModernEquipmentEffectsInstance effects)
        {
            if (!ReferenceEquals(this.Pending, request) || !ReferenceEquals(RequestedAppearance, request.Appearance)
                || request.Published || request.Cancellation.IsCancellationRequested
                || !request.Task.IsCompletedSuccessfully || !request.Task.Result) return false;
            // Arm pose fits are applied before the old snapshot is released.
            Animator!.SetArmPoseFits(visible.Selection.ArmPoseFits);
            ReleaseVisible();
            Visible = visible; Motion = motion; Effects = effects;
            SurfaceMotion = visible.Selection.CreateSurfaceMotionInstance();
            VisibleAppearance = request.Appearance; VisibleResolution = request.Resolution;
            // Resetting PoseFrame makes the next AdvancePose run even within a frame already
            // posed.
            PoseFrame = -1; Ready = true; PreparationFailed = false; request.Published = true;
            return true;
        }
        /// <summary>
        /// Cancels any request first so no preparation continues for a disposed actor.
        /// </summary>
        public void Dispose()
        {
            CancelPending();
            ReleaseVisible();
            EffectsRenderer?.Dispose(); EffectsRenderer = null;
            Controller?.Dispose(); Controller = null;
        }
    }
}
