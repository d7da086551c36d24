/*
 * Computes the signed dihedral angle across an edge shared by two triangles, its gradient with
 * respect to the four vertex positions, and a scale derived from that gradient.
 */
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

internal static class SignedDihedral
{
    internal readonly record struct Evaluation(
        float Angle, Vector3 A, Vector3 B, Vector3 C, Vector3 D);

    /// <summary>
    /// Example: 3π/2 wraps to -π/2, and results lie in [-π, π].
    /// </summary>
    internal static float Wrap(float angle) =>
        MathF.Atan2(MathF.Sin(angle), MathF.Cos(angle));
    internal static bool TryEvaluate(
        Vector3 a, Vector3 b, Vector3 c, Vector3 d, out Evaluation value)
    {
        value = default;
        Vector3 e = b - a;
        Vector3 nc = Vector3.Cross(e, c - a), nd = Vector3.Cross(d - a, e);
        float ee = e.LengthSquared(), nce = nc.LengthSquared(), ncd = nd.LengthSquared();
        // Rejects a near-zero edge, or a triangle whose squared normal is tiny relative to the
        // edge length to the fourth power.
        if (!float.IsFinite(ee + nce + ncd) || ee <= 1e-12f ||
            nce <= ee * ee * 1e-12f || ncd <= ee * ee * 1e-12f) return false;
        float l = MathF.Sqrt(ee);
        Vector3 fc = nc / MathF.Sqrt(nce), fd = nd / MathF.Sqrt(ncd);
        float angle = MathF.Atan2(Vector3.Dot(Vector3.Cross(fc, fd), e / l), Vector3.Dot(fc, fd));
        Vector3 gc = -l / nce * nc, gd = -l / ncd * nd;
        float t = Vector3.Dot(c - a, e) / ee, u = Vector3.Dot(d - a, e) / ee;
        // The four gradients sum to zero, so translating all four vertices leaves the angle
        // unchanged.
        Vector3 ga = (t - 1) * gc + (u - 1) * gd, gb = -t * gc - u * gd;
        if (!Finite(ga) || !Finite(gb) || !Finite(gc) || !Finite(gd)) return false;
        value = new(angle, ga, gb, gc, gd);
        return true;
    }
    internal static float RestScale(in Evaluation g)
    {
        float scale = g.A.LengthSquared() + g.B.LengthSquared() +
            g.C.LengthSquared() + g.D.LengthSquared();
        // Returns sqrt(2 / total squared gradient length), or 0 when that total is zero or not
        // finite.
        return scale > 0 && float.IsFinite(scale) ? MathF.Sqrt(2f / scale) : 0;
    }
    private static bool Finite(Vector3 p) =>
        float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
}
