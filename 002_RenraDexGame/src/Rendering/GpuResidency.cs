/*
 * Decides which companion models get a GPU vertex-cache bank within a byte budget, then builds
 * those banks a step at a time across frames. The demand tracker keeps the latest mesh and model
 * for each UID. Its Collect output feeds the scheduler's SetDemand, which marks entries as
 * requested or retiring. Each Pump call first retires entries, then either starts one upload or
 * moves the current one forward. The scheduler's shared state is the model-keyed entry table, the
 * single in-flight entry held in _active, and a release epoch that controls when failed starts are
 * retried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Options record for the scheduler. With the default constructor arguments the scheduler is
/// disabled, has a zero byte budget and uses a 30-second idle time.
/// </summary>
public sealed record CompanionGpuCacheSchedulingOptions
{
    public CompanionGpuCacheSchedulingOptions(
        bool Enabled = false,
        long MaxBytes = 0,
        double IdleTtlSeconds = 30)
    {
        this.Enabled = Enabled; this.MaxBytes = MaxBytes; this.IdleTtlSeconds = IdleTtlSeconds;
    }
    public bool Enabled { get; init; }
    public long MaxBytes { get; init; }
    public double IdleTtlSeconds { get; init; }

    /// <summary>
    /// Rejects a negative byte budget and an idle time that is negative or not finite. The
    /// scheduler constructor calls this before it sizes the budget.
    /// </summary>
    internal void Validate()
    {
        if (MaxBytes < 0 || !double.IsFinite(IdleTtlSeconds) || IdleTtlSeconds < 0)
            throw new ArgumentOutOfRangeException(nameof(MaxBytes));
    }

    /// <summary>
    /// Enabled only when the bank variable is exactly "1" and the budget variable parses to 1
    /// through 16384 MiB. For example, 512 becomes 512 * 1024 * 1024 = 536870912 bytes. Any other
    /// input gives a disabled, zero-byte result, and the idle time always stays at its default.
    /// </summary>
    public static CompanionGpuCacheSchedulingOptions FromEnvironment()
    {
        if (Environment.GetEnvironmentVariable(
                "FORGECONQUER_COMPANION_GPU_CACHE_BANK") != "1"
            || !long.TryParse(
                Environment.GetEnvironmentVariable("FORGECONQUER_COMPANION_GPU_CACHE_BUDGET_MIB"),
                out long mib)
            || mib is <= 0 or > 16384)
            return new CompanionGpuCacheSchedulingOptions(false, 0);
        return new CompanionGpuCacheSchedulingOptions(true, mib * 1024L * 1024);
    }
}

/// <summary>Stable physical mesh and source-model demand (not ambiguous entity display ids).</summary>
public readonly record struct CompanionGpuCacheDemand(int MeshId, LoadedModel Model);

/// <summary>
/// Snapshot returned by GetProgress for one mesh id. State holds the entry's current phase string,
/// and Failure holds the last recorded error message.
/// </summary>
public readonly record struct CompanionGpuCacheProgress(
    int MeshId,
    string State,
    long ReservedBytes,
    long UploadedBytes,
    double MaximumOperationMilliseconds,
    double MaximumTextureCreationMilliseconds,
    string? Failure);

/// <summary>
/// Stores the latest actual request for every physical companion UID. The
/// visible command list lets one UID replace its previous mesh. Removal on
/// unsubscribe, release, teleport, or character transition prevents stale
/// actors from recreating unbounded families.
/// </summary>
public sealed class CompanionGpuCacheDemandTracker
{
    /// <summary>
    /// One entry per UID, so a UID that changes mesh replaces its old demand instead of adding a
    /// second one.
    /// </summary>
    private readonly Dictionary<uint, CompanionGpuCacheDemand> _uids = new();

    /// <summary>
    /// A UID that is the physical owner, or whose family is not requested, is dropped. Otherwise it
    /// overwrites whatever that UID held before.
    /// </summary>
    public void Observe(uint uid, int meshId, LoadedModel model,
        bool physicalOwner, bool familyRequested)
    {
        if (physicalOwner || !familyRequested)
            _uids.Remove(uid);
        else
            _uids[uid] = new CompanionGpuCacheDemand(meshId, model);
    }

    public void Remove(uint uid) => _uids.Remove(uid);
    public void Clear() => _uids.Clear();

    /// <summary>
    /// Only the keys of requestedFamilies are checked, so a family mapped to false still passes.
    /// When several UIDs share one model, DistinctBy keeps only the first in dictionary enumeration
    /// order.
    /// </summary>
    public IReadOnlyList<CompanionGpuCacheDemand> Collect(
        IReadOnlyDictionary<int, bool> requestedFamilies)
        => _uids.Values.Where(d => requestedFamilies.ContainsKey(d.MeshId))
            .DistinctBy(d => d.Model).ToArray();
}

/// <summary>
/// Schedules normal-priority full-geometry companion GPU banks for a bounded
/// demand-owned mesh set. Source geometry remains resident; a bank entry is two
/// native objects per LOD and the resident model is the renderer's only bank.
/// </summary>
public sealed class CompanionGpuCacheScheduler : IDisposable
{
    private readonly IVertexCacheGpuTextureFactory _factory;
    private readonly GraphicsDevice? _geometryDevice;
    private readonly CompanionGpuCacheSchedulingOptions _options;
    private readonly VertexCacheGpuBudget _budget;
    private readonly Dictionary<LoadedModel, Entry> _entries = new();
    /// <summary>
    /// The single entry whose plan or geometry is being uploaded. Only one companion advances in
    /// any one Pump.
    /// </summary>
    private Entry? _active;
    private bool _disposed;
    /// <summary>
    /// Goes up whenever reserved bytes are given back. An entry that failed to start is only tried
    /// again once this value differs from its RetryEpoch.
    /// </summary>
    private long _releaseEpoch;

    private sealed class Entry
    {
        public readonly CompanionGpuCacheDemand Demand;
        public bool Requested, Retiring, PermanentFailure, KeepFallback;
        public double LastDemand;
        /// <summary>
        /// Starts at -1 so the first attempt runs while the epoch is still 0.
        /// </summary>
        public long RetryEpoch = -1;
        public string State = "Queued";
        public string? Failure;
        public VertexCacheGpuBankPlan? Plan;
        public VertexCacheGpuBank? Bank;
        public CacheGpuGeometrySet? Geometry;
        public long UploadedBytes;
        public double MaximumOperationMilliseconds, MaximumTextureCreationMilliseconds;
        public Entry(CompanionGpuCacheDemand demand) { Demand = demand; }
    }

    /// <summary>
    /// Bytes currently held in the shared budget by all plans, banks and geometry sets.
    /// </summary>
    public long ReservedBytes => _budget.ReservedBytes;
    public bool HasPendingCleanup => _entries.Values.Any(e => e.Retiring);

    public CompanionGpuCacheScheduler(
        IVertexCacheGpuTextureFactory factory,
        CompanionGpuCacheSchedulingOptions options,
        GraphicsDevice? geometryDevice = null)
    {
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        _factory = factory;
        _geometryDevice = geometryDevice;
        _options = options;
        // Every plan, bank and geometry set this scheduler creates draws from this one budget.
        _budget = new VertexCacheGpuBudget(options.MaxBytes);
    }

    /// <summary>
    /// Call once per frame before Pump. Entries that are not in the demand list this time lose
    /// Requested and may be marked to retire.
    /// </summary>
    public void SetDemand(IReadOnlyList<CompanionGpuCacheDemand> demands, double nowSeconds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!double.IsFinite(nowSeconds) || nowSeconds < 0)
            throw new ArgumentOutOfRangeException(nameof(nowSeconds));
        // Cleared before the scan, so if the scheduler is disabled every entry becomes unrequested
        // and drifts toward retirement.
        foreach (Entry entry in _entries.Values) entry.Requested = false;
        if (_options.Enabled)
        {
            foreach (CompanionGpuCacheDemand demand in demands)
            {
                // A demand is skipped unless its mesh has a live profile, its vertex cache is
                // ready and the model needs no GPU finalization.
                if (LiveCompanionProfile.ForMesh(demand.MeshId) == null
                    || demand.Model?.VertexCache is not { IsReady: true }
                    || demand.Model.NeedsGpuFinalization)
                    continue;
                if (!_entries.TryGetValue(demand.Model, out Entry? entry))
                {
                    // New entries are admitted only while fewer than four exist. A model that
                    // already has a published bank is not taken over.
                    if (_entries.Count >= 4
                        || demand.Model.CacheGpuBank != null)
                        continue;
                    _entries.Add(demand.Model, entry = new Entry(demand));
                }
                // Entries are keyed by model, so reusing one model under a second mesh id is
                // rejected outright.
                if (entry.Demand.MeshId != demand.MeshId)
                    throw new ArgumentException("One model cannot represent two companion identities.");
                entry.Requested = true;
                entry.LastDemand = nowSeconds;
            }
        }
        foreach (Entry entry in _entries.Values)
        {
            // An unrequested entry retires if it has no bank, if its bank is no longer the one
            // published on the model, or once it has been idle for the full TTL. For example, with
            // a TTL of 30 and LastDemand of 100, it retires at 130 but keeps its bank at 129.9.
            if (!entry.Requested && (entry.Bank == null
                || !ReferenceEquals(entry.Demand.Model.CacheGpuBank, entry.Bank)
                || nowSeconds - entry.LastDemand >= _options.IdleTtlSeconds))
            {
                entry.Retiring = true;
                entry.State = "Retiring";
            }
        }
    }

    /// <summary>
    /// Retirement runs before any new work, so freed bytes can go to a new plan in the same call.
    /// New uploads wait while primaryBusy is set.
    /// </summary>
    public void Pump(GpuUploadBudget frameBudget, bool primaryBusy)
    {
        ArgumentNullException.ThrowIfNull(frameBudget);
        if (_disposed) return;

        // Snapshotted with ToArray because Retire can remove entries from the dictionary during
        // the loop.
        foreach (Entry entry in _entries.Values.Where(e => e.Retiring).ToArray())
        {
            // Each retirement is charged as a zero-cost operation, so the frame budget limits how
            // many run per frame.
            if (!frameBudget.CanRun(0)) return;
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            try { Retire(entry); }
            finally
            {
                frameBudget.Charge(0);
                entry.MaximumOperationMilliseconds = Math.Max(entry.MaximumOperationMilliseconds,
                    System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds);
            }
        }
        if (!_options.Enabled || primaryBusy || !frameBudget.CanRun(0)) return;

        // Picks the first eligible entry in dictionary order. Entries that fail to start fall back
        // and the scan moves on to the next one.
        if (_active == null)
        {
            foreach (Entry entry in _entries.Values)
            {
                if (entry.Requested && !entry.Retiring && entry.Bank == null
                    && !entry.PermanentFailure && entry.RetryEpoch != _releaseEpoch)
                {
                    // Set before the attempt, so a plain budget refusal is not retried every
                    // frame. It waits until some release bumps the epoch.
                    entry.RetryEpoch = _releaseEpoch;
                    try
                    {
                        if (!VertexCacheGpuBankPlan.TryCreate(
                            entry.Demand.Model.VertexCache, _factory, _budget,
                            new VertexCacheGpuOptions(true, 8192, 2048),
                            out VertexCacheGpuBankPlan? newPlan, out string? failure))
                        {
                            entry.State = "Fallback";
                            entry.Failure = failure;
                            continue;
                        }
                        if (_geometryDevice is not null && CacheGpuPolicy.Enabled)
                        {
                            try
                            {
                                // After the plan has reserved its bytes, the full geometry set
                                // must also fit in what is left. If it does not, the plan is
                                // disposed so its reservation goes back to the budget.
                                if (CacheGpuGeometrySet.RequiredBytes(entry.Demand.Model)
                                    > _budget.LimitBytes - _budget.ReservedBytes)
                                {
                                    newPlan.Dispose();
                                    entry.State = "Fallback";
                                    entry.Failure = "Bank plus cache geometry exceeds VRAM budget.";
                                    continue;
                                }
                            }
                            catch { newPlan.Dispose(); throw; }
                        }
                        entry.Plan = newPlan;
                        entry.State = "Uploading";
                        entry.Failure = null;
                        _active = entry;
                        break;
                    }
                    catch (Exception exception)
                    {
                        entry.State = "Fallback";
                        entry.Failure = exception.Message;
                        entry.PermanentFailure = true;
                    }
                }
            }
        }
        Entry? active = _active;
        if (active == null) return;
        // Geometry phase, step one: the bank has been taken but no geometry set exists yet. The
        // set is only created on this pump and starts uploading on a later one.
        if (active.Bank != null && active.Plan == null && active.Geometry == null)
        {
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                // The null-forgiving operator holds because this phase is only reached when the
                // device was non-null at completion.
                active.Geometry = new CacheGpuGeometrySet(
                    active.Demand.Model, _geometryDevice!, _budget);
                active.State = "UploadingGeometry";
            }
            catch (Exception exception)
            {
                active.Failure = exception.Message;
                active.PermanentFailure = true;
                // KeepFallback lets Retire keep a still-requested entry in Fallback instead of
                // removing it. PermanentFailure stops it from being started again.
                active.KeepFallback = true;
                active.Retiring = true;
                active.State = "Retiring";
                _active = null;
            }
            finally
            {
                active.MaximumOperationMilliseconds = Math.Max(
                    active.MaximumOperationMilliseconds,
                    System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds);
                frameBudget.Charge(0);
            }
            return;
        }
        CacheGpuGeometrySet? activeGeometry = active.Geometry;
        if (activeGeometry != null)
        {
            try
            {
                // Returns until the geometry set reports it is finished. Publication happens only
                // after that.
                if (!activeGeometry.Advance(frameBudget)) return;
                active.MaximumOperationMilliseconds = Math.Max(
                    active.MaximumOperationMilliseconds,
                    activeGeometry.MaximumOperationMilliseconds);
                // Adds the geometry bytes to the bank bytes that the plan phase already recorded.
                active.UploadedBytes += activeGeometry.UploadedBytes;
                activeGeometry.Publish();
                // The bank is published to the model only after the geometry, so the renderer
                // never sees the bank without its geometry.
                active.Demand.Model.CacheGpuBank = active.Bank;
                active.State = "Ready";
                _active = null;
            }
            catch (Exception exception)
            {
                active.Failure = exception.Message;
                active.PermanentFailure = true;
                active.KeepFallback = true;
                active.Retiring = true;
                active.State = "Retiring";
                _active = null;
            }
            return;
        }
        VertexCacheGpuBankPlan plan = active.Plan!;
        // Bank phase: the plan advances within the frame budget. Its statistics are copied to the
        // entry on every call.
        bool complete = plan.Advance(frameBudget, default);
        active.UploadedBytes = plan.UploadedBytes;
        active.MaximumOperationMilliseconds = plan.MaximumOperationMilliseconds;
        active.MaximumTextureCreationMilliseconds = plan.MaximumTextureCreationMilliseconds;
        if (plan.Failure != null)
        {
            active.Failure = plan.Failure;
            active.State = "Fallback";
            active.PermanentFailure = true;
            _active = null;
            // A partially acquired reservation must remain active for the
            // resident bank or for the already-published model wrapper.
            if (plan.HasReservation)
            {
                active.KeepFallback = true;
                active.Retiring = true;
                active.State = "Retiring";
            }
            else
            {
                // The plan holds no reservation, so it can be freed at once. The epoch bump lets
                // other fallback entries try again.
                plan.Dispose();
                active.Plan = null;
                _releaseEpoch++;
            }
        }
        else if (complete)
        {
            // Keep the same logical+GPU byte ownership across fallback-to-bank
            // publication. Disposing a satisfied zero-texture plan here would
            // briefly return both bytes to the shared budget and could admit
            // another heavy companion before the primary flip condition.
            try
            {
                // The bank is taken before the plan is disposed, so the bytes pass from plan to
                // bank without going back to the budget.
                VertexCacheGpuBank bank = plan.TakeCompletedBank();
                active.Bank = bank;
                plan.Dispose();
                active.Plan = null;
                if (_geometryDevice is not null && CacheGpuPolicy.Enabled)
                {
                    // The first vertex-cache snapshot is already resident and
                    // now borrowable; model+animation resources stay together.
                    // Vertex geometry waits for a later idle pump.
                    active.State = "PreparingGeometry";
                }
                else
                {
                    active.Demand.Model.CacheGpuBank = bank;
                    active.State = "Ready";
                    _active = null;
                }
            }
            catch (Exception exception)
            {
                active.Failure = exception.Message;
                active.PermanentFailure = true;
                active.KeepFallback = true;
                active.Retiring = true;
                active.State = "Retiring";
                _active = null;
            }
        }
    }

    /// <summary>
    /// Returns false, and leaves the entry retiring so a later Pump tries again, if disposal throws
    /// or any part still reports a reservation.
    /// </summary>
    private bool Retire(Entry entry)
    {
        if (ReferenceEquals(_active, entry)) _active = null;
        // The model's bank is cleared only if it is still this entry's bank, so a bank published
        // by someone else is left alone.
        if (ReferenceEquals(entry.Demand.Model.CacheGpuBank, entry.Bank))
            entry.Demand.Model.CacheGpuBank = null;
        try
        {
            entry.Plan?.Dispose();
            entry.Geometry?.Dispose();
            entry.Bank?.Dispose();
            // Checked after the Dispose calls. A part that still holds bytes keeps its reference
            // so the release can be tried again.
            if (entry.Plan?.HasReservation == true
                || entry.Bank?.HasReservation == true
                || entry.Geometry?.HasReservation == true)
                return false;
            entry.Plan = null;
            entry.Bank = null;
            entry.Geometry = null;
            // A failed entry that is still requested stays in the table as Fallback. Otherwise the
            // entry is removed, and a later demand can create it again.
            if (entry.KeepFallback && entry.Requested)
            {
                entry.Retiring = false;
                entry.KeepFallback = false;
                entry.State = "Fallback";
            }
            else
                _entries.Remove(entry.Demand.Model);
            _releaseEpoch++;
            return true;
        }
        catch (Exception exception)
        {
            entry.Failure = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Forces every entry to retire and be removed. Returns false if any entry could not release
    /// its bytes and is still in the table.
    /// </summary>
    public bool Clear()
    {
        foreach (Entry entry in _entries.Values.ToArray())
        {
            entry.KeepFallback = false;
            entry.Retiring = true;
            entry.State = "Retiring";
            Retire(entry);
        }
        return _entries.Count == 0;
    }

    /// <summary>
    /// Reports the first entry with this mesh id. Reserved bytes come from the bank if it holds a
    /// reservation, otherwise from the plan, plus any geometry reservation.
    /// </summary>
    public CompanionGpuCacheProgress GetProgress(int meshId)
    {
        foreach (Entry entry in _entries.Values)
        {
            if (entry.Demand.MeshId != meshId) continue;
            return new CompanionGpuCacheProgress(meshId, entry.State,
                (entry.Bank?.HasReservation == true ? entry.Bank.ResidentBytes
                    : entry.Plan?.HasReservation == true ? entry.Plan.ReservedBytes : 0)
                + (entry.Geometry?.HasReservation == true ? entry.Geometry.ReservedBytes : 0),
                entry.UploadedBytes, entry.MaximumOperationMilliseconds,
                entry.MaximumTextureCreationMilliseconds, entry.Failure);
        }
        return new CompanionGpuCacheProgress(meshId,
            _options.Enabled ? "NotRequested" : "Disabled", 0, 0, 0, 0, null);
    }

    /// <summary>
    /// The flag is set first, so SetDemand throws and Pump does nothing even if Clear leaves some
    /// entries behind.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Clear();
    }
}
