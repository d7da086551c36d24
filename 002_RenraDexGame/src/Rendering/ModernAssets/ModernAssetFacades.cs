/*
 * Supplies the pieces that the modern player renderer uses to load and draw the player. A catalog
 * loader runs in the background, and there are helpers for jump timing, LOD band choice, skinning
 * eligibility, the status overlay, and the wardrobe and attachment results. For the loader, Begin
 * records a versioned request and cancels any read in flight. A read starts only when the
 * process-wide worker slot is free, so callers must keep polling TryTake. TryTake collects the
 * finished result, starts the next queued request and drops results whose version no longer
 * matches.
 */
using System.Runtime.ExceptionServices;
using RenraDex.Core.Modern;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.ModernAssets;
public sealed class ModernPlayerCatalogPreparation : IDisposable
{
    /// <summary>
    /// The semaphore is static, so all instances share one slot and at most one catalog read runs
    /// at a time. The slot is released in the task's finally block.
    /// </summary>
    private static readonly SemaphoreSlim Worker = new(1, 1);
    /// <summary>
    /// Begin and Cancel increment this counter. A result is accepted only when the version it
    /// started with still equals it.
    /// </summary>
    private long _version;
    private Request? _waiting;
    private Task<Result>? _active;
    private CancellationTokenSource? _cancellation;
    private bool _disposed;
    private sealed record Request(long Version, string Path, IModernPlayerCatalogReader Reader);
    private sealed record Result(Request Request, ModernPlayerCatalogData? Data, Exception? Error);
    public bool IsPending => !_disposed && (_waiting is not null || _active is not null);
    public void Begin(string contentRoot, string registryPath) =>
        Begin(registryPath, new ModernPlayerCatalogContentReader(contentRoot));
    internal void Begin(string registryPath, IModernPlayerCatalogReader reader)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A new request replaces any queued one, so only the latest registry path is kept.
        _waiting = new Request(++_version, Path.GetFullPath(registryPath), reader);
        // This cancels the token of the read in flight. Its task still completes, and TryTake
        // collects it and then discards it by version.
        _cancellation?.Cancel();
        StartWaiting();
    }
    private void StartWaiting()
    {
        if (_disposed || _active is not null || _waiting is null) return;
        // Wait(0) does not block. When the slot is busy, the request stays in _waiting until a
        // later TryTake retries it.
        if (!Worker.Wait(0)) return;
        var request = _waiting; _waiting = null;
        // Each run gets a fresh token source, which TryTake disposes once the result is collected.
        var token = (_cancellation = new CancellationTokenSource()).Token;
        _active = Task.Run(() =>
        {
            // Failures, including cancellation, are stored in the Result instead of faulting the
            // task, so GetResult below does not throw.
            try { return new Result(request, ModernPlayerCatalogData.Read(request.Reader, request.Path, token), null); }
            catch (Exception exception) { return new Result(request, null, exception); }
            finally { Worker.Release(); }
        });
    }
    public bool TryTake(out PreparedModernPlayerCatalog? prepared)
    {
        prepared = null;
        if (_disposed) return false;
        // This retries a queued request that could not get the worker slot earlier.
        StartWaiting();
        if (_active?.IsCompleted != true) return false;
        var result = _active.GetAwaiter().GetResult();
        _active = null;
        _cancellation?.Dispose();
        _cancellation = null;
        // Clearing _active first lets the next queued request start right away.
        StartWaiting();
        // Example: Begin is called twice, making the version 2. The version-1 result is consumed
        // here and the method returns false.
        if (result.Request.Version != _version) return false;
        // The exception is rethrown with its original stack trace preserved.
        if (result.Error is not null) ExceptionDispatchInfo.Capture(result.Error).Throw();
        ValidateCurrent();
        // ValidateCurrent is passed along so the prepared catalog can recheck later. If Data is
        // null, the method returns true with prepared still null.
        if (result.Data is not null) prepared = new PreparedModernPlayerCatalog(result.Data, ValidateCurrent);
        return true;

        void ValidateCurrent()
        {
            // A later Begin, Cancel or Dispose supersedes the result.
            if (_disposed || result.Request.Version != _version) throw new OperationCanceledException("Modern player catalog preparation was superseded.");
            result.Request.Reader.Validate();
        }
    }
    /// <summary>
    /// _active is not cleared here, so TryTake still collects the cancelled task and discards it by
    /// version.
    /// </summary>
    public void Cancel() { _version++; _waiting = null; _cancellation?.Cancel(); }
    public void Dispose()
    {
        if (_disposed) return; Cancel(); _disposed = true;
        var active = _active; var cancellation = _cancellation; _active = null; _cancellation = null;
        // With no task running, the token source can be disposed at once.
        if (active is null) { cancellation?.Dispose(); return; }
        // The running task is not awaited. The continuation observes any exception and disposes
        // the token source only after the read has finished with the token.
        _ = active.ContinueWith(done => { _ = done.Exception; cancellation?.Dispose(); }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
}
/// <summary>Resolves authored jump phases from loaded animation metadata.</summary>
internal readonly record struct ModernPlayerJumpTiming(float Takeoff, float Apex, float Landing, float Recovery)
{
    /// <summary>Uses binding metadata when available, otherwise the loaded clip name.</summary>
    public static ModernPlayerJumpTiming ForBinding(ModernAnimationBinding? binding)
    { var timing = binding?.JumpTiming; return timing is null ? ForClip(binding?.Clip) : new(timing.Takeoff, timing.Apex, timing.Landing, timing.Recovery); }
    /// <summary>Reconstructs phase timing from a clip name when no metadata is available.</summary>
    public static ModernPlayerJumpTiming ForClip(string? clip) => clip == "Jump_Mixamo_Female_Game_v1"
        ? new ModernPlayerJumpTiming(0.360f, 0.510f, 0.650f, 0.870f)
        : new ModernPlayerJumpTiming(0f, 0.5f, 1f, 1f);
    /// <summary>Maps rendered airborne progress to normalized source-clip time.</summary>
    public float AirborneTime(float progress)
    {
        // The first half of progress moves from Takeoff to Apex, and the second half moves from
        // Apex to Landing. With the fallback (0.36, 0.51, 0.65) timing, progress 0.25 gives 0.435
        // and progress 0.75 gives 0.58.
        progress = Math.Clamp(progress, 0f, 1f);
        return progress <= 0.5f ? Takeoff + (Apex - Takeoff) * (progress * 2f)
            : Apex + (Landing - Apex) * ((progress - 0.5f) * 2f);
    }
    /// <summary>Whether a distinct recovery phase follows landing.</summary>
    public bool HasRecovery => Recovery > Landing;
}
public static class ModernPlayerLodPolicy
{
    public static int SelectLocal(float height, float zoom, float maxZoom, int previous = -1)
    {
        // Invalid input falls back to band 2.
        if (!float.IsFinite(height) || height < 0 ||
            !float.IsFinite(zoom) || zoom <= 0 || !float.IsFinite(maxZoom) || maxZoom <= 0) return 2;
        // At maximum zoom (within 0.001) the local player uses band 0. Otherwise the result is
        // clamped to 1..2, so band 3 is never returned.
        if (zoom >= maxZoom - 0.001f) return 0;
        return Math.Clamp(Select(height, previous), 1, 2);
    }
    public static int ForActor(int localLod, bool isLocal)
    {
        if (localLod is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(localLod));
        // Other actors use one band coarser than the local player, capped at 3. For example, 2
        // becomes 3 and 3 stays 3.
        return !isLocal ? Math.Min(localLod + 1, 3) : localLod;
    }
    /// <summary>Selects a source-pixel band with hysteresis.</summary>
    public static int Select(float height, int previous = -1)
    {
        if (!float.IsFinite(height) || height < 0) return 0;
        // Height bands are: 240 or more gives 0, 140 or more gives 1, 55 or more gives 2, and
        // anything lower gives 3.
        int raw = height >= 240 ? 0 : height >= 140 ? 1 : height >= 55 ? 2 : 3;
        if (previous is < 0 or > 3 || raw == previous) return raw;
        if (raw > previous)
        {
            // To move coarser, height must fall below a threshold under the band boundary. For
            // example, with previous 1, height 130 stays 1 and height 120 becomes 2.
            float threshold = previous switch { 0 => 220, 1 => 125, 2 => 48, _ => 0 };
            return height < threshold ? raw : previous;
        }
        // To move finer, height must exceed a ceiling above the band boundary. For example, with
        // previous 2, height 145 stays 2 and height 155 becomes 1.
        float ceiling = previous switch { 1 => 260, 2 => 150, 3 => 60, _ => float.PositiveInfinity };
        return height > ceiling ? raw : previous;
    }
    public static int ResolveSupported(int requested, IEnumerable<int> body, IEnumerable<IEnumerable<int>> items)
    {
        if (requested is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(requested));
        // Only body levels from 0 up to the requested level are kept. Each item's levels then
        // narrow the set further.
        var common = body.Where(level => level >= 0 && level <= requested).ToHashSet();
        foreach (var item in items) common.IntersectWith(item);
        if (common.Count == 0) throw new InvalidDataException("Body and equipment have no common authored LOD.");
        // The coarsest common level is chosen. Example: requested 2, body {0,1,2,3}, items {0,2}
        // and {2,3} give {2}, so the result is 2.
        return common.Max();
    }
}
public static class ModernRenderPolicy
{
    public static bool SupportsSkin8(LoadedModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // The model must be a Modern-format skinned model, plus one of the following: a manifest,
        // a verified companion, or a validated equipment package.
        return model.SourceFormat == ModelSourceFormat.Modern && model.HasSkeleton &&
            (model.ModernManifest is not null || HasVerifiedCompanionSecondaryMotion(model) || ModernEquipmentPackage.IsValidatedModel(model));
    }
    public static bool HasVerifiedCompanionSecondaryMotion(LoadedModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Only full companion packages whose mesh id has a profile qualify.
        if (model.SourceFormat == ModelSourceFormat.Modern && model.HasSkeleton &&
            LiveCompanionProfile.PackageFor(model) is { Full: true } package)
            return LiveCompanionProfile.ForMesh(package.MeshId) is not null;
        return false;
    }
}
public static class ModernStatusPresentation
{
    public static (int X, int Y, int Width, int Height, int Visible) Layout(int viewportWidth, int viewportHeight, int originX, int originY, int desiredWidth, int count)
    {
        // Each row is 19 pixels. Example: an 800x600 viewport, desired width 300 and 5 rows give
        // width 300, 5 visible rows and height 135.
        int width = Math.Min(desiredWidth, viewportWidth - 16), visible = Math.Min(count, (viewportHeight - 56) / 19);
        // The default tuple (all zeros) means there is no room for the panel.
        if (width < 64 || visible <= 0) return default;
        int height = visible * 19 + 40;
        // The earlier limits guarantee each clamp maximum is at least 8, so the panel stays 8
        // pixels inside the viewport.
        return (Math.Clamp(originX, 8, viewportWidth - width - 8), Math.Clamp(originY, 8, viewportHeight - height - 8), width, height, visible);
    }
    public static float Opacity(bool seeThrough) => seeThrough ? 0.40f : 1f;

    public static IReadOnlyList<string> BuildStatusRows(
        RenraDex.Core.Models.Entities.SkillStatusState statuses,
        bool invisible,
        bool counterKill,
        bool flying,
        double nowSeconds)
    {
        // The three flag rows come first, followed by skill statuses in enum value order.
        var rows = new List<string>(9);
        if (invisible) rows.Add("Invisibility");
        if (counterKill) rows.Add("Counter-Kill");
        if (flying) rows.Add("Flying");
        foreach (RenraDex.Core.Models.Entities.SkillStatusFlag status in Enum.GetValues<RenraDex.Core.Models.Entities.SkillStatusFlag>())
        {
            if (!statuses.Contains(status)) continue;
            string label = status switch
            {
                RenraDex.Core.Models.Entities.SkillStatusFlag.Starter => "Chain Bolt",
                RenraDex.Core.Models.Entities.SkillStatusFlag.Shield => "Azure Shield",
                RenraDex.Core.Models.Entities.SkillStatusFlag.Blocking => "Shield Block",
                RenraDex.Core.Models.Entities.SkillStatusFlag.Poison => "Poison Star",
                RenraDex.Core.Models.Entities.SkillStatusFlag.Defensive => "Defensive Stance",
                RenraDex.Core.Models.Entities.SkillStatusFlag.MagicDefender => "Magic Defender",
                _ => status.ToString()
            };
            double? remaining = statuses.RemainingSeconds(status, nowSeconds);
            // Remaining time is rounded up, so 0.2 seconds shows as "1s". A null or non-positive
            // remaining time adds nothing.
            if (remaining is > 0) label += " · " + Math.Ceiling(remaining.Value).ToString(System.Globalization.CultureInfo.InvariantCulture) + "s";
            var metadata = statuses.GetMetadata(status);
            if (metadata is { } typed)
            {
                if (status == RenraDex.Core.Models.Entities.SkillStatusFlag.Shield)
                    label += " · absorbs " + typed.Amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
                if (typed.Rank > 0)
                    label += " · rank " + typed.Rank.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            rows.Add(label);
        }
        return rows;
    }
}
public sealed class ModernWardrobeSelection
{
    internal ModernWardrobeSelection(string[] ids, List<LoadedMesh> skinned, List<ModernWardrobeRigidGroup> rigid,
        List<RenraDex.Core.Modern.ModernBodyRegion> visible, int lod, RenraDex.Core.Modern.ModernEquipmentPlan plan)
    {
        // AsReadOnly wraps the given list or array without copying it.
        PieceIds = Array.AsReadOnly(ids); SkinnedMeshes = skinned.AsReadOnly(); RigidGroups = rigid.AsReadOnly();
        VisibleBodyRegions = visible.AsReadOnly(); Lod = lod; Plan = plan;
        // Vertex and triangle counts include the skinned meshes and every rigid group's meshes,
        // and they are computed once here.
        var all = skinned.Concat(rigid.SelectMany(group => group.Meshes)).ToArray();
        VertexCount = ModernWardrobeAssembly.Vertices(all); TriangleCount = ModernWardrobeAssembly.Triangles(all);
    }
    public IReadOnlyList<string> PieceIds { get; }
    public IReadOnlyList<LoadedMesh> SkinnedMeshes { get; }
    /// <summary>Rigid equipment, one mesh group per gear piece.</summary>
    public IReadOnlyList<ModernWardrobeRigidGroup> RigidGroups { get; }
    public IReadOnlyList<RenraDex.Core.Modern.ModernBodyRegion> VisibleBodyRegions { get; }
    public int VertexCount { get; }
    public int TriangleCount { get; }
    public int Lod { get; }
    public RenraDex.Core.Modern.ModernEquipmentPlan Plan { get; }
}
/// <summary>An equipment asset attached to one joint of the library skeleton.</summary>
public sealed class ModernWardrobeRigidGroup
{
    private readonly LoadedSkeleton _skeleton;
    internal ModernWardrobeRigidGroup(string pieceId, string socket, int jointIndex, Matrix local, LoadedSkeleton skeleton,
        LoadedMesh[] meshes)
    { PieceId = pieceId; Socket = socket; JointIndex = jointIndex; SocketLocalTransform = local; _skeleton = skeleton; Meshes = Array.AsReadOnly(meshes); }
    public string PieceId { get; }
    public string Socket { get; }
    public int JointIndex { get; }
    /// <summary>Fixed relation from '{Socket}' to '{PieceId}': piece = Local * socket.</summary>
    public Matrix SocketLocalTransform { get; }
    public IReadOnlyList<LoadedMesh> Meshes { get; }
    /// <summary>World matrix = SocketLocalTransform * libraryJointWorld * avatarWorld.</summary>
    public Matrix GetWorldTransform(SkeletonAnimator animator, Matrix avatarWorld)
    {
        // The animator must drive the same skeleton instance (checked by reference) that this
        // group was built with.
        if (animator is null || !ReferenceEquals(animator.Skeleton, _skeleton))
            throw new InvalidDataException("Rigid attachment requires the library skeleton's animator.");
        // The transforms apply in order: socket-local first, then the joint's world transform,
        // then the avatar's world transform.
        return SocketLocalTransform * animator.GetBoneWorldTransform(JointIndex) * avatarWorld;
    }
}
