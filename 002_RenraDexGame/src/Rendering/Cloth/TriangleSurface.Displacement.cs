/*
 * Finds the shortest displacement that satisfies a set of half-space planes by brute force. It
 * tries the zero vector, the foot of every single plane, and the solution of every pair and triple
 * of planes taken as equalities. Each candidate goes to ConsiderPointMinimum, which keeps the
 * running best through the shared best and bestNorm refs. Finding no accepted candidate is a
 * rejection.
 */
using System;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

internal sealed partial class TriangleSurface
{
    /// <summary>
    /// The shortest displacement satisfying every half-space dot(normal, delta) ≥ offset. The
    /// optimum lies on at most three active planes, so each subset of up to three is solved as
    /// equalities and the shortest feasible solution kept.
    /// </summary>
    private static Vector3 MinimumPointDisplacement(ReadOnlySpan<PointPlane> planes)
    {
        // bestNorm starts at infinity, so the first candidate that ConsiderPointMinimum accepts
        // replaces it.
        D3 best = default; double bestNorm = double.PositiveInfinity;
        // The zero displacement is a candidate too, so planes that are already satisfied can yield
        // no movement at all.
        ConsiderPointMinimum(planes, default, ref best, ref bestNorm);
        for (int i = 0; i < planes.Length; i++)
        {
            D3 n1 = PlaneNormal(planes[i]); double g11 = D3.Dot(n1, n1);
            // Foot of one plane: n·offset/|n|². For example, n=(0,2,0) and offset 1 give
            // (0,0.5,0). Near-zero normals are skipped.
            if (g11 > 1e-24) ConsiderPointMinimum(planes, n1 * (planes[i].Offset / g11), ref best, ref bestNorm);
            for (int j = i + 1; j < planes.Length; j++)
            {
                D3 n2 = PlaneNormal(planes[j]); double g12 = D3.Dot(n1, n2), g22 = D3.Dot(n2, n2), det = g11 * g22 - g12 * g12;
                if (det > 1e-24 * Math.Max(1, g11 * g22))
                {
                    // Cramer's rule on the 2×2 Gram system [g11 g12; g12 g22]·(a,b) = (offset_i,
                    // offset_j). The delta is a·n1 + b·n2, so it lies in the span of both normals.
                    double a = (planes[i].Offset * g22 - planes[j].Offset * g12) / det, b = (planes[j].Offset * g11 - planes[i].Offset * g12) / det;
                    ConsiderPointMinimum(planes, n1 * a + n2 * b, ref best, ref bestNorm);
                }
                for (int k = j + 1; k < planes.Length; k++)
                {
                    D3 n3 = PlaneNormal(planes[k]); D3 c23 = D3.Cross(n2, n3); double triple = D3.Dot(n1, c23);
                    // A near-zero triple product means the three normals are nearly coplanar, with
                    // no unique intersection point.
                    if (Math.Abs(triple) <= 1e-18) continue;
                    // Cramer's rule in cross-product form, giving the unique point where all three
                    // planes hold with equality.
                    D3 solution = (c23 * planes[i].Offset + D3.Cross(n3, n1) * planes[j].Offset + D3.Cross(n1, n2) * planes[k].Offset) / triple;
                    ConsiderPointMinimum(planes, solution, ref best, ref bestNorm);
                }
            }
        }
        // bestNorm is still infinite only if ConsiderPointMinimum accepted no candidate, including
        // zero.
        if (!double.IsFinite(bestNorm)) throw new ClothContactRejectedException("No displacement satisfies the surface response planes");
        return best.Float;
    }
}
