namespace RenraDex.Game.UI;

/// <summary>Latency summary over a window of frames. Value type.</summary>
public readonly record struct FrameDurationSummary(
    long Count,
    double MeanMs,
    double MaxMs,
    double P50UpperMs,
    double P95UpperMs,
    double P99UpperMs,
    long Over16Ms,
    long Over33Ms,
    long Over50Ms);
