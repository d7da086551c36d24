/*
 * Produces a smoothed companion heading from per-frame inputs. Each Update compares its inputs
 * with those of the previous call to detect discontinuities, and on one it snaps the heading.
 * Otherwise it picks a target (movement tangent, packet yaw, or the current heading) and closes
 * the gap at a capped rate and then exponentially. Update must be called once per frame with that
 * frame's elapsed seconds.
 */
namespace RenraDex.Game.Rendering;

/// <summary>
/// Rate-limited, exponentially smoothed heading for the companion presentation.
/// </summary>
public sealed class CompanionTurnSmoothing
{
    public const double TimeConstantSeconds = 0.085;
    public const double MaximumRadiansPerSecond = Math.PI * 3;

    /// <summary>
    /// Inputs from the previous Update, kept to detect transitions and discontinuities on the next
    /// call.
    /// </summary>
    private bool _initialized;
    private bool _attackLocked;
    private bool _jumping;
    private bool _dead;
    private bool _moving;
    private uint _mapId;
    private int _revision;
    private float _x, _y;
    private float _lastPacketYaw;
    private double _yaw;
    private double _target;

    public float Yaw => (float)_yaw;

    /// <summary>
    /// Derives the orthographic yaw from a visual tangent.
    /// </summary>
    public static float TangentToYaw(float x, float y, float depthScale)
    {
        // A zero tangent has no direction, so it throws along with nonfinite input.
        if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(depthScale) || (x == 0 && y == 0))
            throw new ArgumentOutOfRangeException(nameof(x));
        return MathF.Atan2((y - x) * 32, -(x + y) * 16 * depthScale);
    }

    /// <summary>
    /// Maps any angle into (-π, π]; for example, 3π/2 becomes -π/2.
    /// </summary>
    private static double Wrap(double angle) => Math.Atan2(Math.Sin(angle), Math.Cos(angle));

    public float Update(
        float packetYaw,
        float? tangentYaw,
        bool moving,
        bool attackLocked,
        bool jumping,
        bool dead,
        uint mapId,
        int revision,
        float visualX,
        float visualY,
        float seconds)
    {
        if (!float.IsFinite(packetYaw) || tangentYaw is { } target && !float.IsFinite(target) ||
            !float.IsFinite(seconds) || seconds < 0 || !float.IsFinite(visualX) || !float.IsFinite(visualY))
        {
            throw new ArgumentOutOfRangeException(nameof(seconds));
        }
        // A discontinuity is any of: the first call, a map or revision change, a jump of more than
        // 4 in either coordinate, a toggle of jumping or dead, or a frame longer than 0.25 s.
        bool discontinuity = !_initialized || mapId != _mapId || revision != _revision ||
            Math.Max(Math.Abs(visualX - _x), Math.Abs(visualY - _y)) > 4f ||
            jumping != _jumping || dead != _dead || seconds > 0.25f;

        if (attackLocked)
        {
            // On entering the attack lock, or on a discontinuity, the heading snaps to the packet
            // yaw and then holds while the lock lasts.
            if (!_attackLocked || discontinuity) _yaw = _target = Wrap(packetYaw);
        }
        else if (jumping)
        {
            if (!_jumping || discontinuity) _yaw = _target = Wrap(packetYaw);
        }
        else if (discontinuity)
        {
            _yaw = _target = Wrap(moving && tangentYaw.HasValue ? tangentYaw.Value : packetYaw);
        }
        else
        {
            // Moving steers toward the tangent. The first frame after an attack lock keeps the
            // current heading. Standing still after standing still follows the packet yaw only
            // when it changed by more than 1e-5.
            if (moving) _target = Wrap(tangentYaw ?? packetYaw);
            else if (_attackLocked) _target = _yaw;
            else if (!_moving && Math.Abs(Wrap(packetYaw - _lastPacketYaw)) > 0.00001) _target = Wrap(packetYaw);

            double difference = Wrap(_target - _yaw);
            double remaining = Math.Abs(difference);
            double boundary = 0.8011061266653973;
            // rateStart is how long the capped rate needs to bring the gap down to the boundary.
            // For example, a gap of boundary + 3π·0.05 gives 0.05 s. With seconds 0.02 the gap
            // shrinks linearly by 3π·0.02. With seconds 0.1 it becomes boundary·exp(-0.05/0.085).
            double rateStart = Math.Max(0, (remaining - boundary) / MaximumRadiansPerSecond);
            double convergent = seconds <= rateStart
                ? remaining - MaximumRadiansPerSecond * seconds
                : Math.Min(remaining, boundary) * Math.Exp(-(seconds - rateStart) / TimeConstantSeconds);
            // Places the heading on the same side of the target as before, snapping exactly onto
            // it when less than 1e-5 remains.
            _yaw = Wrap(_target - Math.CopySign(convergent < 0.00001 ? 0 : convergent, difference));
        }

        // Records this call's inputs for the next call's transition checks.
        _initialized = true;
        _mapId = mapId;
        _revision = revision;
        _x = visualX;
        _y = visualY;
        _lastPacketYaw = packetYaw;
        _moving = moving;
        _attackLocked = attackLocked;
        _jumping = jumping;
        _dead = dead;
        return Yaw;
    }
}
