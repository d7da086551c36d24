namespace RenraDex.Game.Rendering;

/// <summary>
/// One floor-loot item's pose for a frame. Fully computable from its spawn time, looted state and
/// rendered UID.
/// </summary>
internal readonly record struct FloorLootPose(
    float X,
    float Y,
    float Height,
    float LandingProgress);

/// <summary>
/// Pure functions shaping the floor-loot visuals.
///
/// A fresh drop plays a parabolic arc out of its spawn point to its destination, then bounces
/// briefly and springs a shadow out of the ground. Looted or settled items rest at the
/// destination. The arc reads no clock and no world state.
/// </summary>
internal static class FloorLootAnimation
{
    /// <summary>
    /// The item's pose <paramref name="ageSeconds"/> after it appeared. A fresh drop arcs from the
    /// spawn point to the destination and springs a shadow out once it lands; looted (or already
    /// settled) items rest at the destination, with no arc and no shadow.
    ///
    /// uid seeds a small per-drop stagger of the flight start. It is the icon's rendered UID.
    /// </summary>
    internal static FloorLootPose Sample(
        bool fresh,
        double ageSeconds,
        uint uid,
        float originX,
        float originY,
        float destinationX,
        float destinationY)
    {
        if (!fresh)
        {
            // LandingProgress -1 means no shadow; non-fresh items skip the arc and settle
            // immediately.
            return new FloorLootPose(destinationX, destinationY, 0f, LandingProgress: -1f);
        }

        // uid % 4 staggers starts by 0, 0.025, 0.05 or 0.075 s; the Max keeps stagger from making
        // age negative.
        double age = System.Math.Max(0d, ageSeconds - (uid % FixedAltitudeStaggerSteps * FixedAltitudeStaggerStep));
        if (age < FlightDurationSeconds)
        {
            float progress = (float)(age / FlightDurationSeconds);
            return new FloorLootPose(
                X: originX + ((destinationX - originX) * progress),
                Y: originY + ((destinationY - originY) * progress),
                Height: ArcApex * progress * (1f - progress),
                LandingProgress: -1f);
        }

        double settleAge = age - FlightDurationSeconds;

        // Half a sine wave over 0.12 s, peaking at 7 at 0.06 s and back to 0 at the end.
        float height = settleAge < SettleDurationSeconds
            ? ImpactBounceHeight * (float)System.Math.Sin(System.Math.PI * settleAge / SettleDurationSeconds)
            : 0f;

        // Runs 0 to 1 over 0.22 s, past the bounce's end, then returns -1 once the shadow is fully
        // out.
        float landingProgress = settleAge < ShadowDurationSeconds ? (float)(settleAge / ShadowDurationSeconds) : -1f;
        return new FloorLootPose(destinationX, destinationY, height, landingProgress);
    }

    internal const float ArcApex = 136f;
    internal const float ImpactBounceHeight = 7f;

    internal const double FlightDurationSeconds = 0.4d;
    internal const double SettleDurationSeconds = 0.12d;
    internal const double ShadowDurationSeconds = 0.22d;

    private const double FixedAltitudeStaggerStep = 0.025d;
    private const uint FixedAltitudeStaggerSteps = 4u;
}
