/*
 * Drives XpbdClothSolver through short runs and checks four things: a pinned particle tracks its
 * target, a distance edge keeps its rest length, free particles stay out of the floor and out of a
 * capsule, and oversized time steps are rejected. Constructor weights of 1 pin a particle and 0
 * leave it free. Targets passed to every Step are where pinned particles are placed.
 */
using Microsoft.Xna.Framework;
using RenraDex.Game.Rendering.Cloth;
using Xunit;

namespace RenraDex.Tests.Game;

public class ClothTests
{
    private static readonly Vector3 Gravity = new(0f, -9.81f, 0f);

    // Particle 0 is hard-pinned, particle 1 hangs 0.1 m below it on a rigid edge.
    private static XpbdClothSolver Pendulum(out Vector3[] targets)
    {
        // The targets double as starting positions and sit 0.1 m apart, matching the constraint's
        // rest length.
        targets = [new Vector3(0f, 1f, 0f), new Vector3(0f, 0.9f, 0f)];
        return new XpbdClothSolver(targets, [1f, 0f], [new ClothDistanceConstraint(0, 1, 0.1f)], []);
    }

    [Fact]
    public void StepKeepsPinnedParticleOnTargetAndEdgeAtRestLength()
    {
        var solver = Pendulum(out var targets);
        // Moving the pinned target 0.02 m sideways after construction makes Step drag the edge
        // along with it.
        targets[0] = new Vector3(0.02f, 1f, 0f);
        for (int i = 0; i < 10; i++) solver.Step(1f / 120f, targets, [], Gravity, Vector3.Zero, float.NegativeInfinity);
        // Exact equality: a pinned particle is placed on its target, not moved toward it.
        Assert.Equal(targets[0], solver.Positions[0]);
        Assert.InRange(Vector3.Distance(solver.Positions[0], solver.Positions[1]), 0.099f, 0.101f);
        Assert.True(solver.Metrics.IsFinite);
        Assert.Equal(10, solver.Metrics.Steps);
    }

    [Fact]
    public void StepHoldsFreeParticlesAboveTheFloor()
    {
        // A lone free particle starts 0.05 m up. With 0f as the floor argument, it must end with
        // no penetration.
        var solver = new XpbdClothSolver([new Vector3(0f, 0.05f, 0f)], [0f], [], []);
        for (int i = 0; i < 30; i++) solver.Step(1f / 60f, [new Vector3(0f, 0.05f, 0f)], [], Gravity, Vector3.Zero, 0f);
        Assert.True(solver.Positions[0].Y >= 0f);
        Assert.Equal(0f, solver.Metrics.MaxPenetration);
    }

    [Fact]
    public void StepPushesParticleOutOfCapsuleItFallsInto()
    {
        var start = new Vector3(0f, 0.2f, 0f);
        var solver = new XpbdClothSolver([start], [0f], [], []);
        var capsule = new ClothCapsule(new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f), 0.1f);
        // The capsule runs along the x axis with radius 0.1, so a particle falling from y = 0.2
        // must come to rest on the surface near y = 0.1, within 1e-3.
        for (int i = 0; i < 60; i++) solver.Step(1f / 60f, [start], [capsule], Gravity, Vector3.Zero, float.NegativeInfinity, [capsule]);
        Assert.True(solver.Positions[0].Y >= 0.1f - 1e-3f, $"particle at {solver.Positions[0]}");
    }

    /// <summary>
    /// A 0.1 s step is out of range, while 1/60 s and 1/120 s are accepted.
    /// </summary>
    [Fact]
    public void StepRejectsOutOfRangeTimeStep()
        => Assert.Throws<ArgumentOutOfRangeException>(() =>
            Pendulum(out var targets).Step(0.1f, targets, [], Gravity, Vector3.Zero, float.NegativeInfinity));
}
