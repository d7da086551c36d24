using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

internal static class ClothBindPoseInitialization
{
    internal const int MaximumSteps = 64;
    private const int SettlingSteps = 4;
    private const float RelativeRadiusPerStep = 1.5f;
    private const float PathMargin = 1.25f;

    private static Vector3 BindEndpoint(
        ClothAnchorInfluence anchor, ClothAnchorInfluence[] influences)
    {
        // Without influences the anchor's own bind position is used; otherwise the weighted sum,
        // which assumes the weights add to one.
        if (influences == null) return anchor.BindPosition;
        Vector3 position = Vector3.Zero;
        foreach (ClothAnchorInfluence influence in influences)
            position += influence.BindPosition * influence.Weight;
        return position;
    }

    internal sealed record Plan(
        Vector3[] Positions, ClothCapsule[] Capsules, int TransitionSteps)
    {
        internal int CompletedSteps;
        /// <summary>
        /// One initial step, then the transition, then four fixed settling steps. Example:
        /// TransitionSteps 10 gives 15.
        /// </summary>
        internal int Steps => 1 + TransitionSteps + SettlingSteps;
    }
}
