using System.Numerics;

namespace RenraDex.Core.Models.Entities;

/// <summary>
/// Tile steps and screen headings of the eight facings, indexed like ConquerAngle (the
/// MsgWalk delta tables). The screen uses the isometric projection x = dx - dy, y = (dx + dy) / 2.
/// </summary>
public static class DirectionHelper
{
    /// <summary>Tile X step per facing.</summary>
    public static readonly int[] DeltaX = { -1, -1, -1, 0, 1, 1, 1, 0 };
    /// <summary>Tile Y step per facing.</summary>
    public static readonly int[] DeltaY = { 1, 0, -1, -1, -1, 0, 1, 1 };

    public static int GetDeltaX(ConquerAngle direction) => DeltaX[(int)direction & 7];
    public static int GetDeltaY(ConquerAngle direction) => DeltaY[(int)direction & 7];

    /// <summary>Unit screen heading of a facing (screen Y points down).</summary>
    public static Vector2 GetScreenVector(ConquerAngle direction)
    {
        int dx = GetDeltaX(direction), dy = GetDeltaY(direction);
        return Vector2.Normalize(new Vector2(dx - dy, (dx + dy) * 0.5f));
    }

    /// <summary>
    /// Facing whose screen heading is closest to the pressed arrows; null when none is pressed or
    /// opposite keys cancel out.
    /// </summary>
    public static ConquerAngle? FromArrowKeys(bool up, bool down, bool left, bool right)
    {
        var wanted = new Vector2((right ? 1 : 0) - (left ? 1 : 0), (down ? 1 : 0) - (up ? 1 : 0));
        if (wanted == Vector2.Zero) return null;
        wanted = Vector2.Normalize(wanted);
        ConquerAngle best = ConquerAngle.South;
        float bestDot = float.MinValue;
        for (int i = 0; i < 8; i++)
        {
            float dot = Vector2.Dot(wanted, GetScreenVector((ConquerAngle)i));
            if (dot > bestDot) { bestDot = dot; best = (ConquerAngle)i; }
        }
        return best;
    }
}
