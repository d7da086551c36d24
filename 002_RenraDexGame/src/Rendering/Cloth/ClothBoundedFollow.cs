/*
 * Reads and validates the settings for a bounded-follow cape motion layer from a cloth physics
 * JSON root, then runs the per-vertex offset state that applies it. Read returns null when no
 * motion mode is configured. Otherwise it accepts only one mode and rejects any configuration that
 * also asks for seeds, contact surfaces, capsules, detailed initialization or fine contact
 * corrections. ClothBoundedFollow keeps one offset and one previous target per pin, and Reset must
 * seed the previous targets before Advance is called. Each step, Advance shifts those targets by
 * the root delta, decays the offsets, pushes them against the target motion and caps them by pin
 * strength.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

/// <summary>
/// Settings for the conservative cape motion layer.  It keeps the draped
/// rig free to explain the pose, gravity and collision, then damps only the
/// signed residual between the cloth's current continuous motion and that rig.
/// </summary>
public sealed record ClothControlledMotionSettings(
    float ResponseSeconds,
    float Inertia,
    float MaxDistance) {
    /// <summary>
    /// Null means the layer is off. Any non-null result has already passed every compatibility
    /// check below, so callers need no further validation.
    /// </summary>
    internal static ClothControlledMotionSettings? Read(System.Text.Json.JsonElement root) {
        if (!root.TryGetProperty("motionMode", out System.Text.Json.JsonElement mode)) {
            // A stray settings block without a mode is an error, not ignored, so a half-written
            // asset cannot silently fall back to normal motion.
            if (root.TryGetProperty("controlledMotion", out _))
                throw new InvalidDataException("Controlled motion requires an explicit motionMode.");
            return null;
        }
        if (mode.ValueKind != System.Text.Json.JsonValueKind.String
            || mode.GetString() != "bounded-follow-v1") throw new InvalidDataException("Unknown cloth motion mode.");
        if (!root.TryGetProperty("controlledMotion", out System.Text.Json.JsonElement o)
            || o.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new InvalidDataException("Bounded follow requires controlledMotion settings.");
        // Duplicate JSON keys appear twice in the enumeration, so the Distinct count rejects them
        // even when the length is three.
        string[] names = [.. o.EnumerateObject().Select(p => p.Name)];
        if (names.Length != 3 || names.Distinct().Count() != 3
            || names.Any(p => p is not ("responseSeconds" or "inertia" or "maxDistance")))
            throw new InvalidDataException("Controlled motion requires exactly responseSeconds, inertia and maxDistance.");
        // Rejects non-numbers, values that do not fit a float, NaN and infinity, and anything
        // outside the inclusive range [min, max].
        float Number(string name, float min, float max) {
            var element = o.GetProperty(name);
            if (element.ValueKind != System.Text.Json.JsonValueKind.Number
                || !element.TryGetSingle(out float value) || !float.IsFinite(value) || value < min || value > max)
                throw new InvalidDataException("Invalid controlled motion " + name + ".");
            return value;
        }
        var settings = new ClothControlledMotionSettings(
            Number("responseSeconds", .02f, .3f), Number("inertia", 0, 1), Number("maxDistance", 0, .025f));
        // These checks run after the settings are built, so an invalid number is reported before
        // an incompatible feature.
        if (root.TryGetProperty("seedBank", out _) || root.TryGetProperty("surfaceContact", out _))
            throw new InvalidDataException("Bounded follow cannot combine seeds or contact surfaces.");
        if (root.TryGetProperty("capsules", out var c) && (c.ValueKind != System.Text.Json.JsonValueKind.Array
            || c.GetArrayLength() != 0))
            throw new InvalidDataException("Bounded follow requires an empty capsule list.");
        // A simulation object may exist but must not ask for any initialization mode.
        // initializationSteps may only be 0, and presentationMode may only be "current-pose".
        if (root.TryGetProperty("simulation", out var s)) {
            if (s.ValueKind != System.Text.Json.JsonValueKind.Object
                || s.TryGetProperty("initializationMode", out _)
                || s.TryGetProperty("initializationSteps", out var steps) && (steps.ValueKind != System.Text.Json.JsonValueKind.Number || !steps.TryGetInt32(out int n) || n != 0)
                || s.TryGetProperty("presentationMode", out var presentation) && (presentation.ValueKind != System.Text.Json.JsonValueKind.String || presentation.GetString() != "current-pose"))
                throw new InvalidDataException("Bounded follow requires current-pose timing without detailed initialization.");
        }
        // A bindings value that is not an array is not rejected here.
        if (root.TryGetProperty("bindings", out var bindings) && bindings.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var binding in bindings.EnumerateArray())
                if (binding.TryGetProperty("surfaceTransfer", out _) || binding.TryGetProperty("renderClearance", out _)
                    || binding.TryGetProperty("vertexClearance", out _))
                    throw new InvalidDataException("Bounded follow cannot combine fine contact corrections.");
        return settings;
    }
}

/// <summary>Fixed-step state with pin-aware offset caps and root-delta transport.</summary>
internal sealed class ClothBoundedFollow(float[] pins, ClothControlledMotionSettings settings) {
    private readonly float[] _pins = pins;
    private readonly ClothControlledMotionSettings _settings = settings;
    /// <summary>
    /// Holds the targets from the last step, in the current root frame, so that target motion can
    /// be measured per step.
    /// </summary>
    private readonly Vector3[] _previous = new Vector3[pins.Length];
    internal Vector3[] Offsets { get; } = new Vector3[pins.Length];
    /// <summary>
    /// targets needs one entry per pin: CopyTo throws if it is longer, and Advance reads it by pin
    /// index.
    /// </summary>
    internal void Reset(Vector3[] targets) {
        Array.Clear(Offsets);
        targets.CopyTo(_previous, 0);
    }
    /// <summary>
    /// A callback can move the body's root. Transport the previous targets into that new
    /// local frame before applying the fixed controlled-motion recurrence, preventing a
    /// one-frame target jump.
    /// </summary>
    internal void Advance(float seconds, Vector3[] targets, Vector3 rootDelta) {
        // Allows steps up to about 0.1 s. The small margin above 0.1 lets a 0.1 f step pass.
        if (!float.IsFinite(seconds) || seconds < 0 || seconds > .100001f)
            throw new ArgumentException("Invalid bounded follow timestep.");
        // Applied before the zero-step return, so a root move during a paused frame still
        // re-frames the previous targets.
        for (int i = 0; i < _previous.Length; i++) _previous[i] -= rootDelta;
        if (seconds == 0) return;
        // The ratio x is the step length over the response time. For example, a 1/60 s step with
        // ResponseSeconds 0.1 gives x ≈ 0.1667.
        double exact = (double)seconds / _settings.ResponseSeconds;
        double hold = Math.Exp(-exact);
        // retained = e^-x (≈ 0.8465 in the example). response = (1 - e^-x)/x (≈ 0.921). Below
        // 1e-4, a short Taylor series replaces the subtraction, which loses precision near x = 0.
        float retained = (float)hold, response = (float)(exact < 1e-4 ? 1 - exact / 2 + exact * exact / 6 - exact * exact * exact / 24 : (1 - hold) / exact);
        for (int i = 0; i < Offsets.Length; i++) {
            // The existing offset decays, and the step's target motion is subtracted, scaled by
            // inertia. With inertia 0, the offset only decays toward zero.
            Vector3 offset = Offsets[i] * retained - (targets[i] - _previous[i]) * (_settings.Inertia * response);
            // Pin strength 1 gives a limit of 0. Pin 0.5 with MaxDistance 0.02 gives 0.01.
            float limit = _settings.MaxDistance * (1 - _pins[i]);
            // An offset of length 0.02 against a limit of 0.01 is scaled by 0.5, which keeps its
            // direction. A nonpositive limit forces zero.
            offset = limit <= 0 ? Vector3.Zero : offset.Length() is var d && d > limit ? offset * (limit / d) : offset;
            if (!float.IsFinite(offset.X) || !float.IsFinite(offset.Y) || !float.IsFinite(offset.Z))
                throw new InvalidDataException("Nonfinite bounded follow offset.");
            Offsets[i] = offset;
            // Stores the target only after it has been used above, so the next step measures
            // motion from this frame.
            _previous[i] = targets[i];
        }
    }
    /// <summary>
    /// Clamps each weight to [0, 1] and rescales them to sum to 1. For example, (2, 0.5, -1)
    /// becomes (1, 0.5, 0), then (0.667, 0.333, 0).
    /// </summary>
    internal static Vector3 ConvexWeights(Vector3 value) {
        value = Vector3.Clamp(value, Vector3.Zero, Vector3.One);
        double sum = (double)value.X + value.Y + value.Z;
        // Written as !(sum > 0), so both a zero sum and a NaN sum throw.
        if (!(sum > 0)) throw new InvalidDataException("Empty bounded follow binding weights.");
        return new Vector3((float)(value.X / sum), (float)(value.Y / sum), (float)(value.Z / sum));
    }
}
