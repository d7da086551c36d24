/*
 * Moves a cloth solver from its bind pose to the current animated targets over a bounded number of
 * steps, instead of placing it there at once. Prepare finds the largest distance any particle
 * target or capsule end must travel and turns it into a step count. Run resets the solver to the
 * bind positions and drives it along straight-line targets and capsules, then holds the final pose
 * so the cloth can settle. A null plan means nothing needs to move.
 */
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

internal static class ClothBindPoseInitialization
{
    /// <summary>
    /// Hard cap on the total steps in a plan; Prepare throws rather than exceed it.
    /// </summary>
    internal const int MaximumSteps = 64;
    private const int SettlingSteps = 4;
    private const float RelativeRadiusPerStep = 1.5f;
    private const float PathMargin = 1.25f;

    private static Vector3 BindEndpoint(
        ClothAnchorInfluence anchor, ClothAnchorInfluence[] influences)
    {
        // Endpoints without influences use their own bind position; otherwise the influence bind
        // positions are blended by weight.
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
        /// Step indices run from 0 to TransitionSteps + 4. Index 0 is the bind pose, and every
        /// index from TransitionSteps on uses the final pose, which gives five steps at the target.
        /// </summary>
        internal int Steps => 1 + TransitionSteps + SettlingSteps;
    }

    /// <summary>
    /// Plans the move from the bind pose to the current targets and capsules: enough transition
    /// steps that no particle or capsule end travels more than 1.5 smallest capsule radii (with a
    /// 1.25 path margin) per step. Null when the current pose already is the bind pose.
    /// </summary>
    internal static Plan Prepare(ClothProxyDefinition definition, ClothCapsuleDefinition[] capsuleDefinitions,
        ReadOnlySpan<Vector3> targets, ReadOnlySpan<ClothCapsule> capsules, Matrix world)
        => Prepare(definition, capsuleDefinitions, targets, capsules, world, false);

    internal static Plan Prepare(ClothProxyDefinition definition, ClothCapsuleDefinition[] capsuleDefinitions,
        ReadOnlySpan<Vector3> targets, ReadOnlySpan<ClothCapsule> capsules, Matrix world, bool always)
    {
        if (targets.Length != definition.Anchors.Length || capsules.Length != capsuleDefinitions.Length)
            throw new InvalidDataException("Bind initialization needs one target per particle and one capsule per definition.");
        var positions = new Vector3[targets.Length];
        float travel = 0f;
        for (int i = 0; i < positions.Length; i++)
        {
            Vector3 local = Vector3.Zero;
            foreach (var influence in definition.Anchors[i]) local += influence.BindPosition * influence.Weight;
            positions[i] = Vector3.Transform(local, world);
            // travel is the largest displacement over all particles and, below, over all capsule
            // ends.
            travel = MathF.Max(travel, Vector3.Distance(positions[i], targets[i]));
        }
        var bind = new ClothCapsule[capsules.Length];
        float radius = float.PositiveInfinity;
        for (int i = 0; i < bind.Length; i++)
        {
            var definitionI = capsuleDefinitions[i];
            bind[i] = capsules[i] with
            {
                A = Vector3.Transform(BindEndpoint(definitionI.A, definitionI.AInfluences), world),
                B = Vector3.Transform(BindEndpoint(definitionI.B, definitionI.BInfluences), world)
            };
            travel = MathF.Max(travel, MathF.Max(Vector3.Distance(bind[i].A, capsules[i].A), Vector3.Distance(bind[i].B, capsules[i].B)));
            // Only enabled capsules with a positive radius set the allowed step length.
            if (capsules[i].Enabled && capsules[i].Radius > 0f) radius = MathF.Min(radius, capsules[i].Radius);
        }
        if (!float.IsFinite(travel)) throw new InvalidDataException("Bind initialization pose is not finite.");
        if (!always && travel < 1e-6f) return null;
        // Example: a travel of 0.6 with a smallest radius of 0.04 gives a perStep of 0.06, and
        // ceil(0.75 / 0.06) = 13 transition steps, 18 steps in all. With no usable capsule the
        // step length is a fixed 0.05.
        float perStep = float.IsFinite(radius) ? RelativeRadiusPerStep * radius : 0.05f;
        int transition = Math.Max(1, (int)MathF.Ceiling(travel * PathMargin / perStep));
        // At most 59 transition steps keep the total within MaximumSteps.
        if (transition > MaximumSteps - 1 - SettlingSteps)
            throw new InvalidDataException("Bind initialization exceeds its bounded physical work budget.");
        return new Plan(positions, bind, transition);
    }

    /// <summary>
    /// Resets the solver to the bind pose and steps it along the straight path to the current
    /// targets and capsules, then lets it settle there.
    /// </summary>
    internal static void Run(Plan plan, ClothProxyDefinition definition, XpbdClothSolver solver,
        ReadOnlySpan<Vector3> finalTargets, ReadOnlySpan<ClothCapsule> finalCapsules, float dt, float floor,
        Vector3 wind, CancellationToken token)
    {
        var target = new Vector3[finalTargets.Length];
        var capsules = new ClothCapsule[finalCapsules.Length];
        // Capsules of the previous step, starting from the bind capsules, passed to the solver
        // next to the current ones.
        var previous = plan.Capsules.ToArray();
        solver.Reset(plan.Positions);
        for (int step = 0; step < plan.Steps; step++)
        {
            token.ThrowIfCancellationRequested();
            float t = Math.Min(1f, step / (float)plan.TransitionSteps);
            for (int i = 0; i < target.Length; i++) target[i] = Vector3.Lerp(plan.Positions[i], finalTargets[i], t);
            for (int i = 0; i < capsules.Length; i++)
                capsules[i] = finalCapsules[i] with
                {
                    A = Vector3.Lerp(plan.Capsules[i].A, finalCapsules[i].A, t),
                    B = Vector3.Lerp(plan.Capsules[i].B, finalCapsules[i].B, t)
                };
            // Gravity is fixed here at 9.81 downward along Y.
            solver.Step(dt, target, capsules, new Vector3(0f, -9.81f, 0f), wind, floor, previous);
            // Incremented before validation, so the count includes a step that then fails
            // ValidateStep.
            plan.CompletedSteps++;
            ClothSurfaceInitialization.ValidateStep(solver, definition.Name);
            capsules.CopyTo(previous, 0);
        }
    }
}
