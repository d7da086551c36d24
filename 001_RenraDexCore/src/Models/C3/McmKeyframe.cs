/*
 * One animation keyframe: a time with a position, a rotation quaternion and a scale.
 */
using System.Numerics;

namespace RenraDex.Core.Models.C3;

public struct McmKeyframe
{
    public float Time;
    public Vector3 Position;
    public Quaternion Rotation;
    public Vector3 Scale;
}
