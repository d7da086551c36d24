/*
 * Holds four session gait settings (male or female, walk or run), used to scale animation playback
 * and movement rates and to detect footstep frames. AnimationMultiplier and ApplyMovement read the
 * user-set percentages. Advance records what clip is playing and reports footstep crossings
 * through Crosses. Export writes every setting and the last recorded clip state as indented JSON.
 */
using Microsoft.Xna.Framework;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RenraDex.Game.Rendering.ModernAssets;

/// <summary>
/// Session-only independent speed and footstep calibration. The clock is one
/// zero-based GLTF sampling clock.
/// </summary>
public sealed class ModernGaitCalibration
{
    /// <summary>
    /// Slots: 0 male walk, 1 male run, 2 female walk, 3 female run.
    /// </summary>
    private readonly Gait[] _gaits = [new(), new(), new(), new()];

    public Gait Get(bool female, bool running) => _gaits[(female ? 2 : 0) + (running ? 1 : 0)];
    /// <summary>
    /// Actions other than Walk and Run play at 1. Bodies 2001 and 2002 use the female slots. The
    /// percent is clamped to 25..200, so 150 gives 1.5 and 300 gives 2.
    /// </summary>
    public float AnimationMultiplier(uint body, string action, bool diagonal)
    {
        if (action != "Walk" && action != "Run") return 1;
        var g = Get(body is 2001 or 2002, action == "Run");
        return Math.Clamp(diagonal ? g.DiagonalSpeedPercent : g.SpeedPercent, 25, 200) / 100f;
    }
    public RenraDex.Core.Movement.PlayerLocomotionTuning ApplyMovement(uint body, RenraDex.Core.Movement.PlayerLocomotionTuning authored)
    {
        // Both the percent and the result are clamped. Example: original 1.2 at 200% gives 2.4,
        // which is clamped to 2.
        static float Rate(float original, int percent) => Math.Clamp(original * Math.Clamp(percent, 25, 200) / 100f, .25f, 2f);
        var walk = Get(body is 2001 or 2002, false); var run = Get(body is 2001 or 2002, true);
        return authored with { WalkMovement = Rate(authored.WalkMovement, walk.MovementPercent), RunMovement = Rate(authored.RunMovement, run.MovementPercent), WalkDiagonalMovement = Rate(authored.WalkDiagonalMovement, walk.DiagonalMovementPercent), RunDiagonalMovement = Rate(authored.RunDiagonalMovement, run.DiagonalMovementPercent) };
    }

    public string Export() => JsonSerializer.Serialize(new
    {
        version = "forge-gait-calibration-v2",
        clock = "zero-based GLTF sampling clock",
        contract = "local session; independent authored animation and movement multipliers, cross and screen-diagonal directions",
        male = new { walk = Values(Get(false, false)), run = Values(Get(false, true)) },
        female = new { walk = Values(Get(true, false)), run = Values(Get(true, true)) }
    }, new JsonSerializerOptions { WriteIndented = true });
    /// <summary>
    /// Reports an override frame when one is set, otherwise the automatic one; automatic is true
    /// only when neither frame is overridden.
    /// </summary>
    private static object Values(Gait gait) => new
    {
        gait.SpeedPercent, gait.DiagonalSpeedPercent, gait.MovementPercent, gait.DiagonalMovementPercent, gait.Footsteps,
        firstFrame = gait.FirstFrame < 0 ? gait.AutomaticFirstFrame : gait.FirstFrame,
        secondFrame = gait.SecondFrame < 0 ? gait.AutomaticSecondFrame : gait.SecondFrame,
        automatic = gait.FirstFrame < 0 && gait.SecondFrame < 0, gait.Clip, fps = gait.FramesPerSecond, frames = gait.FrameCount, effectiveSpeed = gait.EffectiveSpeed
    };

    /// <summary>
    /// Wraps start into [0, duration) and measures the forward distance to the marker. A marker at
    /// or just behind start counts as a full loop away, so it does not fire again. Example:
    /// duration 1, start 0.9, marker 0.1 gives distance 0.2, so an advance of 0.25 crosses it.
    /// </summary>
    public static bool Crosses(float start, float advance, float duration, float marker)
    {
        if (!float.IsFinite(start) || !float.IsFinite(advance) || !float.IsFinite(duration) || !float.IsFinite(marker) || duration <= 0 || advance <= 0 ||
            marker < 0 || marker >= duration) return false;
        start = ((start % duration) + duration) % duration;
        float first = marker - start;
        if (first <= 0.000001f) first += duration;
        return advance + 0.000001f >= first;
    }

    /// <summary>
    /// Records the sampled clip state and returns true when the advance
    /// crosses one of the footstep frames.
    /// </summary>
    public bool Advance(uint body, string action, LoadedAnimation clip, float start, float advance, float end, float speed)
    {
        if (action != "Walk" && action != "Run") return false;
        var gait = Get(body is 2001 or 2002, action == "Run");
        // FrameCount is at least 1; for example, 1 s at 30 fps gives 30.
        gait.Clip = clip.Name; gait.FramesPerSecond = clip.FrameRate; gait.FrameCount = Math.Max(1, (int)MathF.Ceiling(clip.Duration * clip.FrameRate));
        gait.Frame = end * clip.FrameRate; gait.EffectiveSpeed = speed;
        (gait.AutomaticFirstFrame, gait.AutomaticSecondFrame) = clip.Name switch { "Male55_Walk" => (10, 25), "Male55_Run" => (7, 19), "Female50_Walk" => (1, 18), "Unarmed_Female_Run" => (6, 18), _ => (-1, -1) };
        int first = gait.FirstFrame < 0 ? gait.AutomaticFirstFrame : gait.FirstFrame;
        int second = gait.SecondFrame < 0 ? gait.AutomaticSecondFrame : gait.SecondFrame;
        // Dividing by the frame rate turns a frame into seconds: frame 10 at 30 fps is about 0.333
        // s.
        return gait.Footsteps && (Crosses(start, advance, clip.Duration, first / clip.FrameRate) || Crosses(start, advance, clip.Duration, second / clip.FrameRate));
    }

    public sealed class Gait
    {
        public int SpeedPercent { get; set; } = 100;
        public int DiagonalSpeedPercent { get; set; } = 100;
        public int MovementPercent { get; set; } = 100;
        public int DiagonalMovementPercent { get; set; } = 100;
        public bool Footsteps { get; set; } = true;
        public int FirstFrame { get; set; } = -1;
        public int SecondFrame { get; set; } = -1;
        public int AutomaticFirstFrame { get; internal set; }
        public int AutomaticSecondFrame { get; internal set; }
        public string Clip { get; internal set; } = "";
        public float FramesPerSecond { get; internal set; } = 30;
        public int FrameCount { get; internal set; } = 30;
        public float Frame { get; internal set; }
        public float EffectiveSpeed { get; internal set; }
        /// <summary>
        /// Restores only the user-settable values, leaving the recorded clip state in place.
        /// </summary>
        public void Reset() { SpeedPercent = DiagonalSpeedPercent = MovementPercent = DiagonalMovementPercent = 100; Footsteps = true; FirstFrame = SecondFrame = -1; }
    }
}
