using System;
using System.Text.Json;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

/// <summary>
/// Step counting for the current-pose presentation mode.  A movement or
/// animation callback may cover more than one fixed simulation step, and that
/// must not be confused with a root transform that is absent in a test host.
/// </summary>
internal static class ClothCurrentPoseTiming {
    internal static int CountSteps(float deltaTime, int fixedStepHz, int maximumSteps) {
        if (deltaTime <= 0) return 0;
        // At 60 Hz a 1/30 s delta can round above 2.0 in double, and the next check brings it back
        // to 2 steps.
        int steps = (int)Math.Ceiling((double)deltaTime * fixedStepHz);
        // A delta that is already an exact multiple must map to that many
        // integration steps rather than receiving a spurious identity tail.
        if (steps > 1 && deltaTime <= (float)((steps - 1) / (double)fixedStepHz)) steps--;
        return Math.Min(maximumSteps, steps);
    }
}
