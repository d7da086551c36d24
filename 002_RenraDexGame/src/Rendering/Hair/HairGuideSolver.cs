/*
 * Runs a fixed-step 120 Hz spring simulation of 32 hair guide particles arranged as 8 sectors by 4
 * rings. Ring 0 is pinned to its targets, and every later particle hangs from the particle 8
 * indices before it. Advance accumulates time, runs up to 12 steps toward targets interpolated
 * from the previous call's targets, and applies parent-distance and envelope constraints. Offsets
 * then hold each particle's clamped displacement from the current targets. Reset, a time jump over
 * 0.1 s, or a discontinuity snaps all particles back onto their targets.
 */
using System;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Hair;
public sealed class HairGuideSolver
{
    public const int Sectors = 8, Rings = 4, ParticleCount = 32;
    public const float StepSeconds = 1f / 120;
    private const double Step = 1.0 / 120, Budget = 0.1;
    private readonly Vector3[] _positions = new Vector3[ParticleCount], _velocities = new Vector3[ParticleCount],
        _previous = new Vector3[ParticleCount], _targets = new Vector3[ParticleCount], _beforeStep = new Vector3[ParticleCount];
    private readonly Vector3[] _offsets = new Vector3[ParticleCount];
    private double _remainder;
    private bool _initialized;
    public ReadOnlySpan<Vector3> Offsets => _offsets;
    public long SimulationSteps { get; private set; }
    public int ResetCount { get; private set; }
    public int LastStepCount { get; private set; }
    public float MaxDisplacement { get; private set; }
    public void Reset() { _initialized = false; _remainder = 0; Array.Clear(_offsets); }
    public void Advance(float seconds, ReadOnlySpan<Vector3> targets, Vector3 wind, bool discontinuity = false)
    {
        if (targets.Length != ParticleCount || !float.IsFinite(seconds) || seconds < 0 || !Finite(wind))
            throw new ArgumentException("Invalid hair guide input.");
        for (int i = 0; i < ParticleCount; i++) if (!Finite(targets[i])) throw new ArgumentException("Nonfinite hair target.");
        // A frame that would push the accumulated time past 0.1 s, such as a 0.15 s hitch, snaps
        // to the targets and simulates no time.
        bool large = _remainder + seconds > Budget + 1e-6;
        if (!_initialized || large || discontinuity)
        {
            targets.CopyTo(_positions); targets.CopyTo(_previous); Array.Clear(_velocities);
            _remainder = 0; _initialized = true; ResetCount++;
            if (large || discontinuity) seconds = 0;
        }
        double before = _remainder; _remainder += seconds;
        // For example, 0.02 s accumulated gives floor(0.02 × 120) = 2 steps; the cap of 12 covers
        // exactly the 0.1 s budget.
        int steps = Math.Min(12, (int)Math.Floor((_remainder + 1e-9) / Step));
        LastStepCount = steps;
        for (int step = 0; step < steps; step++)
        {
            // Alpha places each step's end inside this frame: with 0.005 s carried over and 0.02 s
            // passed, step 0 gets (0.00833 − 0.005) / 0.02 ≈ 0.17 and step 1 gets about 0.58.
            float alpha = seconds <= 0 ? 1f : (float)Math.Clamp((Step - before + step * Step) / seconds, 0, 1);
            for (int i = 0; i < ParticleCount; i++) _targets[i] = Vector3.Lerp(_previous[i], targets[i], alpha);
            _positions.CopyTo(_beforeStep, 0);
            for (int i = 0; i < ParticleCount; i++) if (i < Sectors) { _positions[i] = _targets[i]; _velocities[i] = Vector3.Zero; }
                else
                {
                    // Spring stiffness 190 toward the target, plus scaled wind and a fixed
                    // downward pull, with velocity damped by 0.935507 each step.
                    Vector3 acceleration = (_targets[i] - _positions[i]) * 190 + wind * 1.8f + new Vector3(0, -1.2f, 0);
                    _velocities[i] = (_velocities[i] + acceleration * StepSeconds) * 0.935507f;
                    _positions[i] += _velocities[i] * StepSeconds;
                }
            // Three relaxation passes keep each particle within 1.04 times its rest distance to
            // its parent, then within its ring's envelope around its target.
            for (int pass = 0; pass < 3; pass++) for (int i = Sectors; i < ParticleCount; i++)
            {
                int parent = i - Sectors;
                float radius = Vector3.Distance(_targets[i], _targets[parent]) * 1.04f + .001f;
                _positions[i] = _positions[parent] + Limit(_positions[i] - _positions[parent], radius);
                _positions[i] = _targets[i] + Limit(_positions[i] - _targets[i], Envelope(i));
            }
            // Velocity is rebuilt from the constrained movement, so constraint corrections do not
            // add energy, and its length is capped at 3.
            for (int i = Sectors; i < ParticleCount; i++) _velocities[i] = Limit((_positions[i] - _beforeStep[i]) / StepSeconds, 3);
            SimulationSteps++;
        }
        _remainder = Math.Max(0, _remainder - steps * Step);
        // Leftover time of a whole step or more is dropped rather than carried over.
        if (_remainder >= Step) _remainder = 0;
        MaxDisplacement = 0;
        for (int i = 0; i < ParticleCount; i++)
        {
            // Extrapolates by the leftover fraction of a step before measuring the offset from the
            // current targets.
            _offsets[i] = i < Sectors ? Vector3.Zero : Limit(_positions[i] + _velocities[i] * (float)_remainder - targets[i], Envelope(i));
            MaxDisplacement = MathF.Max(MaxDisplacement, _offsets[i].Length());
        }
        targets.CopyTo(_previous);
    }
    /// <summary>
    /// Ring index is index / 8, so ring 0 gets 0 and ring 3 gets 0.075; for example, index 20 is
    /// ring 2 and gets 0.05.
    /// </summary>
    private static float Envelope(int index) => .075f * (index / Sectors) / (Rings - 1);
    internal static Vector3 Limit(Vector3 value, float maximum)
    {
        float length = value.LengthSquared();
        // Scales the vector down to the maximum length: (3, 4, 0) with a maximum of 2 becomes
        // (1.2, 1.6, 0).
        return length <= maximum * maximum ? value : value * (maximum / MathF.Sqrt(length));
    }
    internal static bool Finite(Vector3 value) => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}
