/*
 * Moves cloth proxy vertices from one skeletal pose to another. A vertex is expressed in the frame
 * of its source anchor (target and rotation) and placed again in the current anchor's frame.
 * Rotations come from a skin matrix or from a weighted blend of joint rotations.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

internal static class ClothPoseTransport
{
    /// <summary>Transports a proxy vertex from its exact source skeletal pose to the current one.</summary>
    public static Vector3 Transport(
        Vector3 position,
        Vector3 sourceTarget,
        Quaternion sourceRotation,
        Vector3 currentTarget,
        Quaternion currentRotation)
    {
        // The conjugate inverts the rotation only for unit quaternions, which ExtractRotation and
        // BlendRotation both return.
        var local = Vector3.Transform(position - sourceTarget, Quaternion.Conjugate(sourceRotation));
        return currentTarget + Vector3.Transform(local, currentRotation);
    }

    /// <summary>The rotation of a skin matrix, with its scale removed.</summary>
    public static Quaternion ExtractRotation(Matrix skin)
    {
        // Decompose removes scale, and results that fail or are nearly zero throw rather than
        // normalize.
        if (!skin.Decompose(out _, out Quaternion rotation, out _) || !float.IsFinite(rotation.LengthSquared()) || rotation.LengthSquared() < 1e-12f)
            throw new InvalidDataException("Degenerate cloth anchor skin matrix.");
        return Quaternion.Normalize(rotation);
    }

    /// <summary>A weighted quaternion average, aligned to its dominant skeletal influence.</summary>
    public static Quaternion BlendRotation(
        ClothAnchorInfluence[] anchors,
        Quaternion[] palette)
    {
        // The first highest-weight anchor becomes the reference, and an empty anchor array makes
        // the index below throw.
        int dominant = 0;
        for (int i = 1; i < anchors.Length; i++)
            if (anchors[i].Weight > anchors[dominant].Weight) dominant = i;

        var reference = palette[anchors[dominant].Joint];
        var sum = new Quaternion(0, 0, 0, 0);
        foreach (var influence in anchors)
        {
            var value = palette[influence.Joint];
            // q and -q give the same rotation, so values in the opposite hemisphere are flipped.
            // Otherwise two equal weights on q and -q would sum to zero.
            float sign = Quaternion.Dot(reference, value) < 0 ? -influence.Weight : influence.Weight;
            sum.X += value.X * sign;
            sum.Y += value.Y * sign;
            sum.Z += value.Z * sign;
            sum.W += value.W * sign;
        }

        if (!float.IsFinite(sum.LengthSquared()) || sum.LengthSquared() < 1e-12f)
            throw new InvalidDataException("Degenerate blended cloth anchor orientation.");
        return Quaternion.Normalize(sum);
    }
}
