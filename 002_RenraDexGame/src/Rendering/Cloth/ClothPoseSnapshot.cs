/*
 * Holds one pose per proxy, with a target position and rotation per entry, and copies it into
 * another snapshot built from the same counts.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

/// <summary>A source pose for the transport equation.</summary>
internal sealed class ClothPoseSnapshot
{
    public readonly Vector3[][] Targets;
    public readonly Quaternion[][] Rotations;

    public ClothPoseSnapshot(int[] counts)
    {
        Targets = counts.Select(n => new Vector3[n]).ToArray();
        Rotations = counts.Select(n => new Quaternion[n]).ToArray();
    }

    /// <summary>
    /// Overwrites the destination's arrays in place without reallocating them.
    /// </summary>
    public void CopyTo(ClothPoseSnapshot destination)
    {
        for (int p = 0; p < Targets.Length; p++)
        {
            Targets[p].CopyTo(destination.Targets[p], 0);
            Rotations[p].CopyTo(destination.Rotations[p], 0);
        }
    }
}
