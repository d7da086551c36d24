/*
 * Prepares and draws a bare player body for two body profiles, with no equipment packages.
 * PrepareAsync starts one shared preparation that borrows each profile's body and binds seven
 * Unarmed actions to clips. It then builds budgeted LOD 2 and 3 views and GPU-prepares them. Only
 * a complete set is published, under _gate, and that switches State to Ready. TryDraw poses the
 * profile's shared animator and draws the chosen view while holding _gate, so a draw and Dispose
 * never overlap. Dispose cancels a running preparation and releases the published views.
 */
using System.IO;
using RenraDex.Core;
using RenraDex.Core.Modern;
using RenraDex.Game.UI;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.ModernAssets;
public sealed class ModernPlayerBootstrapPresentation : IDisposable
{
    /// <summary>
    /// Guards _state, _profiles, _failure, _drawing and _preparation; every public member takes it
    /// before touching them.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Cancelled by Dispose; its token is linked into the preparation, so disposal aborts in-flight
    /// borrowing, binding and GPU work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly ModernPlayerVisualRegistry _registry;
    private readonly Func<ModernPlayerBody, CancellationToken, Task<ModernWardrobeAssembly>> _borrowBody;
    private readonly Func<ModernEquipmentSelection, IReadOnlyList<ModernEquipmentPackage>, CancellationToken, Task> _prepare;
    /// <summary>
    /// Set by the first PrepareAsync and never cleared, so later calls get the same task back, even
    /// after failure or cancellation, rather than retrying.
    /// </summary>
    private Task? _preparation;
    /// <summary>
    /// Replaced as a whole on publish; it stays empty until a preparation succeeds.
    /// </summary>
    private Dictionary<string, Profile> _profiles = new(StringComparer.Ordinal);
    private ModernPlayerBootstrapState _state;
    private Exception? _failure;
    private bool _drawing;

    public ModernPlayerBootstrapPresentation(ModernPlayerVisualRegistry registry,
        Func<ModernPlayerBody, CancellationToken, Task<ModernWardrobeAssembly>> borrowBody,
        Func<ModernEquipmentSelection, IReadOnlyList<ModernEquipmentPackage>, CancellationToken, Task> prepare)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _borrowBody = borrowBody ?? throw new ArgumentNullException(nameof(borrowBody));
        _prepare = prepare ?? throw new ArgumentNullException(nameof(prepare));
    }
    public ModernPlayerBootstrapState State { get { lock (_gate) return _state; } }
    public ModernPlayerBootstrapDiagnostics GetDiagnostics()
    {
        // Reports the profile count and the total views across profiles (two per published
        // profile), plus the last failure's message if any.
        lock (_gate)
            return new ModernPlayerBootstrapDiagnostics(_state, 0, _profiles.Count, _profiles.Values.Sum(p => p.Views.Count), _failure?.Message);
    }
    public Task PrepareAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // Disposal is checked inside the lock, so a preparation cannot start once Dispose has
            // set the state.
            ObjectDisposedException.ThrowIf(_state == ModernPlayerBootstrapState.Disposed, this);
            if (_preparation is not null) return _preparation;
            _state = ModernPlayerBootstrapState.Preparing;
            return _preparation = PrepareCoreAsync(cancellationToken);
        }
    }
    private async Task PrepareCoreAsync(CancellationToken cancellationToken)
    {
        // Either the caller's token or Dispose cancels the work.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, cancellationToken);
        var token = cancel.Token;
        // Built privately and assigned to _profiles only at the end, so TryDraw never sees a
        // half-prepared set.
        var profiles = new Dictionary<string, Profile>(StringComparer.Ordinal);
        var published = false;
        try
        {
            var groups = _registry.Bodies.GroupBy(b => b.Profile, StringComparer.Ordinal).ToArray();
            // Bodies sharing a profile name are aliases, and the registry must yield exactly two
            // distinct names. For example, three bodies over two names pass, while three names
            // fail.
            if (groups.Length != 2) throw new InvalidDataException("Bootstrap requires exactly two approved body profiles.");
            foreach (var group in groups)
            {
                token.ThrowIfCancellationRequested();
                var definition = group.First();
                // All aliases must agree on asset, revision and manifest, so the first one can
                // stand for the whole group.
                if (group.Any(b => b.AssetId != definition.AssetId || b.Revision != definition.Revision || b.Manifest != definition.Manifest))
                    throw new InvalidDataException("Bootstrap aliases disagree on the approved body.");
                var borrowed = await _borrowBody(definition, token).ConfigureAwait(false);
                var body = borrowed;
                token.ThrowIfCancellationRequested();
                var bodyManifest = body.Model.ModernManifest;
                // Checks what the borrow delegate returned against the registry definition, both
                // on the model's manifest and on the wardrobe's own definition.
                if (bodyManifest is null || bodyManifest.AssetId != definition.AssetId ||
                    bodyManifest.BodyProfile != definition.Profile || body.Definition.BodyProfile != definition.Profile)
                    throw new InvalidDataException("Borrowed bootstrap body identity mismatch.");
                if (!bodyManifest.AnimationSets.ContainsKey("Unarmed"))
                    throw new InvalidDataException("Bootstrap body requires its approved Unarmed animation set.");
                var profile = new Profile(definition, body);
                profiles.Add(definition.Profile, profile);
                foreach (var action in new[] { "Idle", "Walk", "Run", "Jump", "Attack", "Hurt", "Death" })
                {
                    // Each action is looked up in the Unarmed set first, then in the manifest's
                    // top-level animations. The named clip must exist (SingleOrDefault throws if
                    // the name matches more than one clip) and have a finite, positive duration.
                    ModernAnimationBinding? binding = null;
                    if (bodyManifest.AnimationSets.TryGetValue("Unarmed", out var bindings))
                        bindings.TryGetValue(action, out binding);
                    if (binding is null) bodyManifest.Animations.TryGetValue(action, out binding);
                    if (binding is null) throw new InvalidDataException("Bootstrap body lacks approved " + action + " animation.");
                    var clip = body.Model.Animations.SingleOrDefault(c => c.Name == binding.Clip);
                    if (clip is null || !float.IsFinite(clip.Duration) || clip.Duration <= 0f)
                        throw new InvalidDataException("Bootstrap animation clip is unavailable.");
                    profile.Actions.Add(action, (binding, clip));
                }
                // With an empty package list, the views show the bare body; the same empty list is
                // passed to _prepare.
                var packages = Array.Empty<ModernEquipmentPackage>();
                // Binding, LOD selection and posing run on the thread pool under the linked token.
                await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    var assembly = ModernEquipmentAssembly.Bind(body, packages);
                    foreach (var lod in new[] { 2, 3 })
                    {
                        token.ThrowIfCancellationRequested();
                        var selection = assembly.SelectBudgeted([], lod);
                        // A selection is accepted only if it is exactly the requested LOD, carries
                        // no packages or rigid groups, has vertices, and its plan stays at or
                        // below 40000 model vertices. A rejected selection is disposed here
                        // because no View owns it yet.
                        if (selection.Lod != lod || selection.PackageIds.Count != 0 || selection.RigidGroups.Count != 0 ||
                            selection.VertexCount <= 0 || selection.Plan.MaximumModelVertices > 40000)
                        { selection.Dispose(); throw new InvalidDataException("Bootstrap base body lacks exact budgeted LOD" + lod + "."); }
                        profile.Views.Add(lod, new View(selection));
                    }
                    // Runs PreparePose once for each bound action, then once more for Idle, so the
                    // animator is left holding the Idle clip at its start.
                    foreach (var action in profile.Actions.Keys) PreparePose(profile, new ModernPlayerBootstrapPose(action, 0, 0, 0, false));
                    PreparePose(profile, new ModernPlayerBootstrapPose("Idle", 0, 0, 0, false));
                }, token).ConfigureAwait(false);
                foreach (var view in profile.Views.Values)
                {
                    // Views are GPU-prepared one after another, and each must report
                    // CoverageGpuReady afterwards.
                    await _prepare(view.Selection, packages, token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    if (!view.Selection.CoverageGpuReady) throw new InvalidOperationException("Bootstrap coverage was not GPU prepared.");
                }
            }
            // Publishing is refused if Dispose ran in the meantime; published then stays false, so
            // the finally releases the views instead.
            lock (_gate)
            {
                token.ThrowIfCancellationRequested();
                if (_state == ModernPlayerBootstrapState.Disposed) throw new OperationCanceledException(token);
                _profiles = profiles;
                _state = ModernPlayerBootstrapState.Ready;
                published = true;
            }
        }
        catch (Exception ex)
        {
            // A failure after disposal is not recorded, which keeps State at Disposed. Otherwise
            // cancellation maps to Canceled and anything else to Failed, and the exception is
            // rethrown to every awaiter of the shared task.
            lock (_gate) if (_state != ModernPlayerBootstrapState.Disposed) { _failure = ex; _state = ex is OperationCanceledException ? ModernPlayerBootstrapState.Canceled : ModernPlayerBootstrapState.Failed; }
            throw;
        }
        finally
        {
            // Unpublished profiles are released here; published ones are released later by
            // Dispose.
            if (!published) foreach (var profile in profiles.Values) profile.Dispose();
        }
    }
    /// <summary>
    /// Returns false for a null or unbound action, which TryDraw reports as UnsupportedAction;
    /// non-finite or negative loop times throw instead.
    /// </summary>
    private static bool PreparePose(Profile profile, ModernPlayerBootstrapPose pose)
    {
        if (pose.Action is null || !profile.Actions.TryGetValue(pose.Action, out var item)) return false;
        if (!double.IsFinite(pose.LoopSeconds) || pose.LoopSeconds < 0 || !float.IsFinite(pose.ActionSeconds) || !float.IsFinite(pose.JumpProgress)) throw new ArgumentOutOfRangeException(nameof(pose));
        var binding = item.Binding;
        // Diagonal movement uses SpeedDiagonal when it is set, otherwise Speed.
        var speed = pose.Diagonal ? binding.SpeedDiagonal ?? binding.Speed : binding.Speed;
        // Jump takes its normalized time from the binding's jump timing at JumpProgress. Looping
        // clips wrap LoopSeconds: 3 s at speed 1 on a 2 s clip gives 3 % 2 / 2 = 0.5. One-shot
        // clips scale ActionSeconds and clamp it: 1 s at speed 2 on a 1.5 s clip gives 1.33,
        // clamped to 1.
        var time = pose.Action == "Jump"
            ? ModernPlayerJumpTiming.ForBinding(binding).AirborneTime(pose.JumpProgress)
            : binding.Loop ? (float)(pose.LoopSeconds * speed % item.Clip.Duration / item.Clip.Duration) : Math.Clamp(pose.ActionSeconds * speed / item.Clip.Duration, 0, 1);
        profile.Animator.SetAnimation(item.Clip);
        profile.Animator.LoopingOverride = binding.Loop;
        profile.Animator.AnimationSpeed = speed;
        profile.Animator.SetNormalizedTime(time);
        // Pausing makes the animator hold exactly this frame for the draw instead of advancing.
        profile.Animator.Pause();
        return true;
    }
    /// <summary>
    /// Checks run in this order: not Ready, then a mismatched body (profile name, asset, revision
    /// and manifest must all match), then a bad lod, re-entry and an unsupported action. Renderer
    /// and transform arguments are validated only after posing.
    /// </summary>
    public ModernPlayerBootstrapDrawResult TryDraw(ModernPlayerBody body, int lod, ModernPlayerBootstrapPose pose,
        SkinnedModelRenderer renderer, Vector3 position, float yaw, float zoom, ShadowSystem? shadows = null)
    {
        lock (_gate)
        {
            if (_state != ModernPlayerBootstrapState.Ready) return ModernPlayerBootstrapDrawResult.NotReady;
            if (!_profiles.TryGetValue(body.Profile, out var profile) || profile.Definition.AssetId != body.AssetId ||
                profile.Definition.Revision != body.Revision || profile.Definition.Manifest != body.Manifest)
                return ModernPlayerBootstrapDrawResult.UnsupportedBody;
            if (lod is not (2 or 3)) throw new ArgumentOutOfRangeException(nameof(lod));
            // A C# lock is re-entrant on the same thread, so this flag is what rejects a nested
            // TryDraw, made from inside a draw call, on the shared animator.
            if (_drawing) throw new InvalidOperationException("Bootstrap poses require sequential draw scopes.");
            if (!PreparePose(profile, pose)) return ModernPlayerBootstrapDrawResult.UnsupportedAction;
            ArgumentNullException.ThrowIfNull(renderer);
            if (!float.IsFinite(yaw) || !float.IsFinite(zoom) || zoom <= 0 || !float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z)) throw new ArgumentOutOfRangeException(nameof(position));
            var view = profile.Views[lod];
            var animator = profile.Animator;
            // XNA row-vector order: scale first, then rotate by the caller's yaw plus the body's
            // own yaw offset, then translate to the position.
            var world = Matrix.CreateScale(body.Scale * zoom * 1.2f) * Matrix.CreateRotationY(yaw + MathHelper.ToRadians(body.YawDegrees)) * Matrix.CreateTranslation(position);
            _drawing = true;
            try
            {
                // The geometry scope lives until the end of the try, covering both the shadow pass
                // and the main pass.
                using var geometry = renderer.BeginSharedModernPoseSelected(profile.Body, view.Meshes, animator, null);
                // The shadow pass runs only when a shadow system is given and enabled and shadows
                // are on globally; EndShadowPass runs even if drawing throws.
                if (shadows is { Enabled: true } && PerformanceSettings.EnableShadows)
                {
                    shadows.BeginShadowPass(renderer.View, renderer.Projection, false);
                    try { shadows.DrawSkinnedModelShadow(profile.Body, world, animator, false, view.Meshes); }
                    finally { shadows.EndShadowPass(); }
                }
                renderer.DrawSkinnedModel(profile.Body, world, animator, null, null, false, view.Meshes);
                return ModernPlayerBootstrapDrawResult.Drawn;
            }
            finally { _drawing = false; }
        }
    }
    public void Dispose()
    {
        lock (_gate)
        {
            if (_state == ModernPlayerBootstrapState.Disposed) return;
            _state = ModernPlayerBootstrapState.Disposed;
            // Cancel can throw AggregateException from registered callbacks; it is logged so that
            // releasing the profiles still proceeds.
            try { _lifetime.Cancel(); } catch (AggregateException exception) { LogFile.Write("[ModernBootstrap] Cancellation observer: " + exception.Message); }
            foreach (var profile in _profiles.Values) profile.Dispose();
            _profiles.Clear();
            var preparation = _preparation;
            // While preparation is still running, the lifetime source is disposed only after it
            // completes, since that preparation's linked token source was created from it.
            if (preparation is { IsCompleted: false })
                preparation.ContinueWith(_ => _lifetime.Dispose(), TaskScheduler.Default);
            else _lifetime.Dispose();
        }
    }
    private sealed class View : IDisposable
    {
        public readonly ModernEquipmentSelection Selection; public readonly List<LoadedMesh> Meshes;
        public View(ModernEquipmentSelection selection) { Selection = selection; Meshes = selection.SkinnedMeshes.ToList(); }
        public void Dispose() => Selection.Dispose();
    }
    /// <summary>
    /// Holds one body's animator, action table and views; the single animator is shared by both
    /// LODs and every draw, which is why draws must not nest.
    /// </summary>
    private sealed class Profile : IDisposable
    {
        public readonly ModernPlayerBody Definition; public readonly LoadedModel Body; public readonly SkeletonAnimator Animator;
        public readonly Dictionary<int, View> Views; public readonly Dictionary<string, (ModernAnimationBinding Binding, LoadedAnimation Clip)> Actions;
        public Profile(ModernPlayerBody definition, ModernWardrobeAssembly body) { Definition = definition; Body = body.Model; Animator = new SkeletonAnimator(body.Model.Skeleton) { UseParentHierarchy = true, UseInverseBindPose = true }; Views = new(); Actions = new(StringComparer.Ordinal); }
        /// <summary>
        /// Only the views' selections are released; the borrowed model is not disposed here.
        /// </summary>
        public void Dispose() { foreach (var view in Views.Values) view.Dispose(); Views.Clear(); }
    }
}
