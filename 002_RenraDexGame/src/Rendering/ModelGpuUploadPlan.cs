/*
 * Runs a model's GPU upload steps in order across several frames. Each Advance executes steps
 * until the supplied budget refuses the next one, and the following call resumes at that same
 * step. After the last step the commit callback runs. If the plan is disposed early or a step
 * throws, the abort callback runs instead. Timing per call and the slowest step, overall and per
 * kind, are recorded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RenraDex.Game.Rendering;

public sealed class ModelGpuUploadPlan : IDisposable
{
    private readonly List<GpuUploadOperation> _operations;
    private readonly Action? _commit, _abort;
    private int _next;
    private bool _disposed;

    public ModelGpuUploadPlan(IReadOnlyList<GpuUploadOperation> operations, Action? commit = null, Action? abort = null)
    {
        if (operations.Any(o => o is null || o.Bytes < 0 || o.Execute is null))
            throw new ArgumentException("Invalid GPU operation.");
        // The steps are copied so that finished slots can be cleared without touching the caller's
        // list.
        _operations = operations.Select(o => o).ToList();
        TotalOperations = operations.Count;
        _commit = commit; _abort = abort;
    }

    public bool IsComplete { get; private set; }
    public int TotalOperations { get; }
    public int CompletedOperations => _next;
    public long UploadedBytes { get; private set; }
    public int AdvanceCount { get; private set; }
    public double LastAdvanceMilliseconds { get; private set; }
    public double MaxAdvanceMilliseconds { get; private set; }
    public double MaxOperationMilliseconds { get; private set; }
    public string MaxOperationName { get; private set; } = string.Empty;
    private readonly Dictionary<string, double> _maxOperationByKind = new();
    public IReadOnlyDictionary<string, double> MaxOperationMillisecondsByKind => _maxOperationByKind;

    /// <summary>
    /// Returns false when the budget stops progress, and true once every step has run; later calls
    /// simply return true.
    /// </summary>
    public bool Advance(GpuUploadBudget budget)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsComplete) return true;
        var clock = Stopwatch.StartNew();
        AdvanceCount++;
        // Any exception, including one from commit, disposes the plan, which calls abort because
        // IsComplete is still false. The exception is then rethrown.
        try
        {
            while (_next < _operations.Count)
            {
                var operation = _operations[_next];
                // A step may report a smaller charge than it declared, never a larger one.
                var actual = operation.ActualBytes?.Invoke() ?? operation.Bytes;
                if (actual < 0 || actual > operation.Bytes)
                    throw new InvalidOperationException("Invalid GPU operation byte charge.");
                if (!budget.CanRun(actual)) return false;
                var start = Stopwatch.GetTimestamp();
                try { operation.Execute(); }
                finally
                {
                    double ms = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
                    if (ms > MaxOperationMilliseconds) { MaxOperationMilliseconds = ms; MaxOperationName = operation.Name; }
                    // Kind is the first two space-separated words of the name, so "Upload mesh
                    // head" and "Upload mesh body" share the kind "Upload mesh".
                    var kind = string.Join(" ", operation.Name.Split(' ', 3).Take(2));
                    _maxOperationByKind[kind] = Math.Max(_maxOperationByKind.GetValueOrDefault(kind), ms);
                    // Charging inside finally means a step that throws still counts against the
                    // budget.
                    budget.Charge(actual);
                }
                UploadedBytes += actual;
                _operations[_next++] = null!;
            }
            _commit?.Invoke();
            IsComplete = true;
            _operations.Clear();
            return true;
        }
        catch { Dispose(); throw; }
        finally
        {
            LastAdvanceMilliseconds = clock.Elapsed.TotalMilliseconds;
            MaxAdvanceMilliseconds = Math.Max(MaxAdvanceMilliseconds, LastAdvanceMilliseconds);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _operations.Clear();
        if (!IsComplete) _abort?.Invoke();
    }
}
