using System;
using System.IO;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

/// <summary>
/// Core contact-normal geometry, separated from XNA graphics resources so the
/// engine regression can exercise it directly.
/// </summary>
public static class ClothContactNormals {
    /// <summary>
    /// Chooses the normal for one small contact correction. Ballistic transport
    /// tracks the cloth's real surface; regional contact geometry is phase-coherent
    /// and therefore not buckled by a sharp inner silhouette.
    /// </summary>
    public static Vector3 Resolve(
        Vector3 transported,
        Vector3 contactNormal,
        float correctionLength) {
        if (!Finite(transported) || !Finite(contactNormal)
            || !float.IsFinite(correctionLength) || correctionLength < 0)
            throw new InvalidDataException("Fine-contact normals require finite directions and a nonnegative depth.");
        float transportedLength = transported.LengthSquared();
        Vector3 ballistic = transportedLength > 1E-12f
            ? transported / MathF.Sqrt(transportedLength) : Vector3.Zero;
        // With no depth the transported direction is returned as is, which may be zero.
        if (correctionLength == 0) return ballistic;
        float normalLength = contactNormal.LengthSquared();
        if (normalLength <= 1E-12f)
            throw new InvalidDataException("A fine contact requires a nonzero direction.");
        Vector3 contact = contactNormal / MathF.Sqrt(normalLength);
        // A zero transported direction falls back to the unit contact normal.
        if (transportedLength <= 1E-12f) return contact;
        float alignment = Math.Clamp(Vector3.Dot(ballistic, contact), -1f, 1f);
        // Blending reaches the contact normal only once alignment is at least 0.25 and depth at
        // least 0.004; smaller values keep the ballistic direction.
        float blend = Smooth(MathF.Abs(alignment) / .25f) * Smooth(correctionLength / .004f);
        // The contact normal is flipped toward the transported side so the blend never passes
        // through zero.
        Vector3 directional = alignment < 0 ? -contact : contact;
        // Persistent sheets separate through one leading edge, so adjacent
        // vertices carry a smooth phase gradient rather than perpendicular spokes.
        return Vector3.Normalize(Vector3.Lerp(ballistic, directional, blend));
    }

    /// <summary>
    /// Smoothstep on [0, 1]; inputs outside are clamped first.
    /// </summary>
    private static float Smooth(float value) {
        float x = Math.Clamp(value, 0, 1);
        return x * x * (3 - 2 * x);
    }
    private static bool Finite(Vector3 value)
        => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}
