namespace RenraDex.Game.Rendering;

/// <summary>
/// Summary of one completed companion load, with its outcome, elapsed time and per-phase totals.
/// </summary>
public sealed record CompanionLoadSnapshot(
    int MeshId,
    string Outcome,
    double ElapsedMilliseconds,
    string ElapsedKind,
    string Nesting,
    int MaxPhases,
    long DroppedMeasurements,
    long InvalidLabels,
    long CounterOverflows,
    CompanionLoadPhase[] Phases);

/// <summary>
/// Totals recorded for one named phase of a companion load.
/// </summary>
public sealed record CompanionLoadPhase(
    string Name,
    long Calls,
    long TimedCalls,
    long Bytes,
    long Items,
    double TotalMilliseconds,
    double MaxMilliseconds);
