using System.Runtime.CompilerServices;
using RenraDex.Core.Models.Entities;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Shortest-path turning state for characters. A desired wrap from ~6.23
/// radians to ~0.02 radians would otherwise spin the whole model backwards
/// in one frame; this helper turns toward the target at a bounded rate.
/// </summary>
internal sealed class CharacterVisualRotation
{
    private float _targetYaw;
    /// <summary>
    /// South is the facing assumed before any direction is reported.
    /// </summary>
    private ConquerAngle _lastDirection = ConquerAngle.South;
    private float _lastX;
    private float _lastY;
    private bool _hasPosition;

    public float Yaw { get; private set; }

    /// <summary>
    /// Snaps the current and target yaw to the given direction.
    /// </summary>
    public void ForceDirection(ConquerAngle direction)
    {
        Yaw = _targetYaw = CharacterModelManager.DirectionToRotation(direction);
        _lastDirection = direction;
    }

    public void Update(float x, float y, float deltaTime, ConquerAngle direction, Vector2? jumpTravel = null)
    {
        // Use the jump travel when given, otherwise the movement since the
        // previous sample.
        var travel = jumpTravel ?? (_hasPosition ? new Vector2(x - _lastX, y - _lastY) : Vector2.Zero);
        // Ignores travel shorter than 0.001 units so jitter does not swing the target yaw.
        if (travel.LengthSquared() > 1e-6f)
        {
            // Face the observed motion in isometric screen space.
            var isoX = (travel.Y - travel.X) * 32f;
            var isoY = -(travel.X + travel.Y) * 16f * SkinnedModelRenderer.DepthScale;
            // Adding PI yields a range of 0 to 2 PI; Wrap on the difference below still takes the
            // short way round.
            var atan = MathF.Atan2(isoX, isoY) + MathF.PI;
            _targetYaw = atan;
            _lastDirection = direction;
        }
        else if (!_hasPosition || direction != _lastDirection)
        {
            // Without motion, follow the reported facing direction.
            _targetYaw = CharacterModelManager.DirectionToRotation(direction);
            _lastDirection = direction;
        }

        // The first sample snaps instead of turning, since there is no earlier yaw to turn from.
        if (!_hasPosition)
        {
            Yaw = _targetYaw;
        }
        else
        {
            // Wrapping the difference picks the shorter direction, e.g. from 3.0 to -3.0 turns
            // +0.28 rather than -6.0.
            var delta = Wrap(_targetYaw - Yaw);
            const float turnRate = 12f;
            // At 12 radians per second and 16 ms frames, yaw changes by at most about 0.19 radians
            // per frame.
            var maxTurn = turnRate * deltaTime;
            Yaw += Math.Clamp(delta, -maxTurn, maxTurn);
        }
        Yaw = Wrap(Yaw);
        _lastX = x;
        _lastY = y;
        _hasPosition = true;
    }

    /// <summary>
    /// Keeps angles within -PI to PI; loops handle values several turns out of range.
    /// </summary>
    private static float Wrap(float angle)
    {
        while (angle > MathF.PI) angle -= MathF.PI * 2f;
        while (angle < -MathF.PI) angle += MathF.PI * 2f;
        return angle;
    }
}
