/*
 * Loads one companion model on a background task and hands it to the caller in stages, with a
 * string status guarded by _gate. Begin starts the worker once. The worker reads the package,
 * loads and validates the model, prepares the vertex cache for full packages, binds the package
 * and builds an optional GPU upload plan, then parks the model in _pending. The caller then polls
 * Complete when no plan exists, or AdvanceGpu with a budget when one does; either moves _pending
 * into Model and sets Ready. Cancel, also reached through Dispose, can run at any point and
 * disposes whatever the slot still holds.
 */
namespace RenraDex.Game.Rendering;

public sealed class LiveCompanionAssetSlot : IDisposable
{
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cancel = new();
    private readonly LiveCompanionProfile _profile;
    private readonly string _path;
    private readonly Func<string, LiveCompanionPackage, CancellationToken, LoadedModel> _load;
    private readonly Func<LoadedModel, CancellationToken, ModelGpuUploadPlan> _prepareGpu;
    /// <summary>
    /// Model that finished CPU preparation and waits for Complete or AdvanceGpu; cleared when it
    /// moves to Model or is disposed.
    /// </summary>
    private LoadedModel? _pending;
    /// <summary>
    /// Whether a plan exists decides which of Complete or AdvanceGpu the caller must use.
    /// </summary>
    private ModelGpuUploadPlan? _gpuPlan;
    private Task? _worker;
    /// <summary>
    /// Moves from NotLoaded to Loading, then to Ready, Failed or Cancelled; every read and write
    /// happens under _gate.
    /// </summary>
    private string _status = "NotLoaded";

    public LiveCompanionAssetSlot(LiveCompanionProfile profile, string modelPath,
        Func<string, LiveCompanionPackage, CancellationToken, LoadedModel> load,
        Func<LoadedModel, CancellationToken, ModelGpuUploadPlan>? prepareGpu = null)
    { _profile = profile; _path = modelPath; _load = load; _prepareGpu = prepareGpu!; }

    /// <summary>
    /// Wraps a loader that ignores the package so both forms share the main constructor.
    /// </summary>
    public LiveCompanionAssetSlot(LiveCompanionProfile profile, string modelPath,
        Func<string, CancellationToken, LoadedModel> load,
        Func<LoadedModel, CancellationToken, ModelGpuUploadPlan>? prepareGpu = null) : this(profile, modelPath,
        (file, _, token) => load(file, token), prepareGpu)
    { }

    public string Status { get { lock (_gate) return _status; } }
    public object? CpuPreparationProfile { get; private set; }
    public string? FailureReason { get; private set; }
    public LoadedModel? Model { get; private set; }
    public object? GpuProgress
    {
        get
        {
            // Counters are copied into a new object while the lock is held, so one reading is
            // consistent; null until the worker stores a plan.
            lock (_gate) return _gpuPlan == null ? null :
                new { _gpuPlan.TotalOperations, _gpuPlan.CompletedOperations, _gpuPlan.UploadedBytes,
                    _gpuPlan.AdvanceCount, _gpuPlan.MaxAdvanceMilliseconds, _gpuPlan.MaxOperationMilliseconds,
                    _gpuPlan.MaxOperationName, _gpuPlan.MaxOperationMillisecondsByKind };
        }
    }
    /// <summary>
    /// True before Begin, and once the worker has ended in any way.
    /// </summary>
    public bool WorkerCompleted { get { lock (_gate) return _worker == null || _worker.IsCompleted; } }
    public CompanionLoadProgress ReadLoadProgress()
    {
        // Splits Loading into CpuPreparing until a plan is stored and Uploading after it. A model
        // prepared without a plan keeps reporting CpuPreparing until Complete runs. Counters read
        // 0 without a plan.
        lock (_gate) return new CompanionLoadProgress(
            _status == "Loading" ? _gpuPlan == null ? "CpuPreparing" : "Uploading" : _status,
            _gpuPlan?.TotalOperations ?? 0, _gpuPlan?.CompletedOperations ?? 0,
            _gpuPlan?.UploadedBytes ?? 0, _gpuPlan?.AdvanceCount ?? 0,
            _gpuPlan?.MaxAdvanceMilliseconds ?? 0, _gpuPlan?.MaxOperationMilliseconds ?? 0);
    }

    public void Begin()
    {
        lock (_gate)
        {
            // Only the first call starts a worker; later calls do nothing, even after Cancel.
            if (_status != "NotLoaded") return;
            _status = "Loading";
            _worker = Task.Run(async () =>
            {
                using CompanionLoadMetrics.Session? metrics = CompanionLoadMetrics.Begin(_profile.MeshId);
                LoadedModel? model = null;
                ModelGpuUploadPlan? plan = null;
                // Stays Failed unless one of the locked blocks below records another result.
                string result = "Failed";
                // Set once a locked block has recorded the outcome, so the finally block finishes
                // the metrics only when neither got that far.
                bool cpuComplete = false;
                try
                {
                    var cancellation = _cancel.Token;
                    // Cancellation is checked between stages, so a Cancel during a long step stops
                    // the worker before the next one.
                    cancellation.ThrowIfCancellationRequested();
                    LiveCompanionPackage selected = _profile.ReadPackage(_path);
                    using (CompanionLoadMetrics.Measure("slot.modelLoad"))
                        model = _load(_path, selected, _cancel.Token);
                    // A package carried by the loaded model must keep the selected contract, and
                    // it then replaces the selection for validation and binding.
                    LiveCompanionPackage? authenticated = LiveCompanionProfile.PackageFor(model);
                    if (authenticated != null)
                    {
                        if (!authenticated.HasSameContract(selected))
                            throw new InvalidDataException("Companion marker changed between selection and authenticated loading.");
                        selected = authenticated;
                    }
                    using (CompanionLoadMetrics.Measure("slot.structureValidation"))
                        _profile.ValidateStructure(model, selected, requireReady: false);
                    // Only full packages prepare the vertex cache, and they do so before package
                    // validation.
                    if (selected.Full)
                    {
                        using var cacheSpan = CompanionLoadMetrics.Measure("slot.cachePreparation");
                        await model.VertexCache.PrepareAsync(_cancel.Token).ConfigureAwait(false);
                    }
                    cancellation = _cancel.Token;
                    cancellation.ThrowIfCancellationRequested();
                    using (CompanionLoadMetrics.Measure("slot.packageValidation"))
                        _profile.ValidatePackage(model, selected);
                    LiveCompanionProfile.BindPackage(model, selected);
                    using (CompanionLoadMetrics.Measure("slot.gpuPlan", 0, _prepareGpu == null ? 0 : 1))
                        plan = _prepareGpu?.Invoke(model, _cancel.Token);
                    cancellation = _cancel.Token;
                    cancellation.ThrowIfCancellationRequested();
                    // Cancel may run while the worker holds no lock, so the status is checked
                    // again here before anything is published.
                    lock (_gate)
                    {
                        result = _status == "Cancelled" ? "Cancelled" : "CpuPrepared";
                        metrics?.Finish(result);
                        // ??= keeps the first profile recorded, whichever path records it.
                        CpuPreparationProfile ??= metrics?.Snapshot();
                        cpuComplete = true;
                        if (_status == "Cancelled")
                        {
                            plan?.Dispose();
                            if (plan == null) model.Dispose(); model = null; return;
                        }
                        // The slot now owns the model and plan; nulling the locals stops the catch
                        // block from disposing them.
                        _pending = model; _gpuPlan = plan; model = null; plan = null;
                    }
                }
                catch (Exception ex)
                {
                    plan?.Dispose(); if (plan == null) model?.Dispose();
                    lock (_gate)
                    {
                        result = _status == "Cancelled" ? "Cancelled" : "Failed";
                        metrics?.Finish(result);
                        CpuPreparationProfile ??= metrics?.Snapshot();
                        cpuComplete = true;
                        // A failure after Cancel keeps the Cancelled status and leaves
                        // FailureReason unset.
                        if (_status != "Cancelled") { FailureReason = ex.Message; _status = "Failed"; }
                    }
                }
                finally
                {
                    if (!cpuComplete)
                    {
                        metrics?.Finish(result);
                        CompanionLoadSnapshot? abandoned = metrics?.Snapshot();
                        lock (_gate) CpuPreparationProfile ??= abandoned;
                    }
                }
            });
        }
    }

    /// CPU-prepared data becomes visible after a successful GPU handoff.
    public bool Complete(Action<LoadedModel> finalize)
    {
        lock (_gate)
        {
            // Later calls after success return true. Any other state, or no pending model yet,
            // returns false, so the caller can keep polling.
            if (_status == "Ready") return true;
            if (_status != "Loading" || _pending == null) return false;
            // A model that has a plan must go through AdvanceGpu instead.
            if (_gpuPlan != null) throw new InvalidOperationException("Use AdvanceGpu for an incrementally prepared model.");
            LoadedModel model = _pending; _pending = null;
            try
            {
                // finalize runs while _gate is held, so a Cancel from another thread waits until
                // it returns.
                finalize(model);
                // The status can read Cancelled here only if finalize itself called Cancel on this
                // thread.
                if (_status == "Cancelled") { model.Dispose(); return false; }
                Model = model; _status = "Ready"; return true;
            }
            catch (Exception ex)
            { model.Dispose(); FailureReason = ex.Message; _status = "Failed"; return false; }
        }
    }

    public bool AdvanceGpu(GpuUploadBudget budget)
    {
        lock (_gate)
        {
            if (_status == "Ready") return true;
            if (_status != "Loading" || _pending == null) return false;
            try
            {
                // Thrown into the catch below, so a missing callback ends as Failed instead of
                // escaping.
                if (_gpuPlan == null) throw new InvalidOperationException("No GPU preparation callback was configured.");
                // While Advance returns false the model stays pending, and the caller calls again
                // with a new budget.
                if (!_gpuPlan.Advance(budget)) return false;
                Model = _pending; _pending = null; _status = "Ready"; return true;
            }
            catch (Exception ex)
            {
                if (_gpuPlan != null) _gpuPlan.Dispose(); else _pending.Dispose();
                _pending = null; FailureReason = ex.Message; _status = "Failed"; return false;
            }
        }
    }

    public void Cancel()
    {
        lock (_gate)
        {
            if (_status == "Cancelled") return;
            // Cancelling the token stops the worker at its next check; a second call returns at
            // once.
            _status = "Cancelled"; _cancel.Cancel();
            if (_gpuPlan != null && !_gpuPlan.IsComplete) _gpuPlan.Dispose(); else _pending?.Dispose(); _pending = null;
            Model?.Dispose(); Model = null;
        }
    }

    /// <summary>
    /// Same as Cancel, so disposing a Ready slot also disposes its Model.
    /// </summary>
    public void Dispose() => Cancel();
}
