/*
 * Pulls two surface points toward moving targets with a fixed-step damped spring, and reports how
 * far each point lags, bounded and turned into a local frame. Advance adds frame time to an
 * accumulator, runs whole 1/120 s steps while blending targets across the frame, then extrapolates
 * the leftover time for display. _previous carries the last frame's targets between calls. Reset,
 * the first call, a discontinuity flag, or more than about 0.1 s of pending time snap the
 * particles onto their targets.
 */
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.SecondaryMotion;

/// <summary>A two-particle critically damped profile over supplied surface targets.</summary>
public sealed class BreastProxySolver
{
    public const int ParticleCount = 2;
    public const float StepSeconds = 60f / 7200f;
    /// <summary>
    /// Same length as StepSeconds (1/120 s), but held as a double so the accumulator runs in double
    /// precision.
    /// </summary>
    private const double Step = 1d / 120d;
    private readonly Vector3[] _positions = new Vector3[ParticleCount];
    private readonly Vector3[] _previous = new Vector3[ParticleCount];
    private readonly Vector3[] _velocities = new Vector3[ParticleCount];
    private readonly Vector3[] _offsets = new Vector3[ParticleCount];
    private readonly float _maximum;
    private double _remainder;
    private bool _initialized;
    public ReadOnlySpan<Vector3> Offsets => _offsets;
    public int LastStepCount { get; private set; }
    public int ResetCount { get; private set; }
    public long SimulationSteps { get; private set; }
    public BreastProxySolver(float maximumDisplacement)
    {
        if (!float.IsFinite(maximumDisplacement) || maximumDisplacement <= 0 || maximumDisplacement > .006f) throw new ArgumentOutOfRangeException(nameof(maximumDisplacement));
        _maximum = maximumDisplacement;
    }
    public void Reset()
    {
        _initialized = false;
        _remainder = 0;
        Array.Clear(_offsets);
    }

    public void Advance(float seconds, ReadOnlySpan<Vector3> targets, Matrix localFromWorld, bool discontinuity = false)
    {
        if (!float.IsFinite(seconds) || seconds < 0 || targets.Length != ParticleCount || !Finite(targets[0]) || !Finite(targets[1]) ||
            !Finite(localFromWorld.Right) || !Finite(localFromWorld.Up) || !Finite(localFromWorld.Backward)) throw new ArgumentException("Invalid surface proxy input.");
        // More than about 0.1 s of pending time would need over 12 steps, which is the cap applied
        // below, so that much time triggers a snap instead of a simulation.
        var overflow = _remainder + seconds > .100001;
        if (!_initialized || overflow || discontinuity)
        {
            targets.CopyTo(_positions); targets.CopyTo(_previous); Array.Clear(_velocities);
            _initialized = true; _remainder = 0; ResetCount++;
            // After a snap the frame's time is dropped, so no steps run and every offset comes out
            // zero.
            if (overflow || discontinuity) seconds = 0;
        }
        var oldRemainder = _remainder; _remainder += seconds;
        var steps = Math.Min(12, (int)Math.Floor((_remainder + 1e-9) / Step));
        LastStepCount = steps;
        for (var step = 0; step < steps; step++)
        {
            // Phase is the fraction of this frame that has passed at the end of the step, and
            // targets are blended from the last frame by it; e.g. a remainder of 0 and seconds of
            // 1/60 give two steps with phases 0.5 and 1.
            var phase = seconds <= 0 ? 1f : Math.Clamp((float)((Step - oldRemainder + step * Step) / seconds), 0f, 1f);
            for (var i = 0; i < ParticleCount; i++)
            {
                var target = Vector3.Lerp(_previous[i], targets[i], phase);
                // Semi-implicit integration: velocity changes first from a pull of 1024 per unit
                // of distance and damping of 52, then position moves by the new velocity.
                _velocities[i] += ((target - _positions[i]) * 1024f -
                    _velocities[i] * 52f) * StepSeconds;
                var next = _positions[i] + _velocities[i] * StepSeconds;
                // Each particle is held within _maximum of its target; velocity is then rebuilt
                // from the clamped move and capped at 0.35.
                var d = Limit(next - target, _maximum); next = target + d;
                _velocities[i] = Limit((next - _positions[i]) / StepSeconds, .35f);
                _positions[i] = next;
            }
            SimulationSteps++;
        }
        // Display fidelity uses the exact partial-step velocity; the accumulator keeps the fixed step.
        _remainder = Math.Max(0, _remainder - steps * Step);
        for (var i = 0; i < ParticleCount; i++)
        {
            // Extrapolates by the leftover sub-step time, measures the result against the current
            // targets, and rotates the limited difference into the local frame; TransformNormal
            // ignores translation.
            var delta = Vector3.TransformNormal(Limit(_positions[i] + _velocities[i] * (float)_remainder - targets[i], _maximum), localFromWorld);
            delta.X *= .2f;
            // Local X is cut to a fifth and Z is kept between -0.001 and half the maximum before
            // the final length limit.
            delta.Z = Math.Clamp(delta.Z, -.001f, _maximum * .5f);
            _offsets[i] = Limit(delta, _maximum);
        }
        targets.CopyTo(_previous);
    }
    private static Vector3 Limit(Vector3 value, float maximum)
    {
        // Shrinks the vector to the given length only when it is longer; e.g. (0.003, 0.004, 0)
        // with maximum 0.0025 becomes (0.0015, 0.002, 0).
        var sq = value.LengthSquared(); return sq <= maximum * maximum ? value : value * (maximum / MathF.Sqrt(sq));
    }
    private static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
}
