using System;

namespace RenraDex.Core.Movement;

/// <summary>
/// Distance-scaled timing/height model for jumps. Durations
/// make near hops brisk and long hops readable.
/// </summary>
public static class JumpMotion
{
    public const float MinDuration = .6f, MaxDuration = 1.1f;
    public const float MinDistance = 1f, MaxDistance = 20f;
    public const float MinHeight = 3f, MaxHeight = 12f;
    public static (float Duration, float PeakHeight) ForDistance(float distance)
    {
        // Distances are clamped to 1..20. A 10.5 distance gives t = 0.5, which means 0.85 s and
        // 7.5 height.
        float t = Math.Clamp((distance - MinDistance) / (MaxDistance - MinDistance), 0, 1);
        return (MinDuration + t * (MaxDuration - MinDuration),
            MinHeight + t * (MaxHeight - MinHeight));
    }
}
