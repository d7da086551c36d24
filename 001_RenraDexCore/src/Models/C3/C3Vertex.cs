/*
 * Per-vertex mesh data: position, tangent frame, one texture coordinate, and two bone indices with
 * their weights.
 */
using System.Numerics;

namespace RenraDex.Core.Models.C3;

public struct C3Vertex
{
    public Vector3 Position;
    public Vector3 Normal;
    public Vector3 Tangent;
    public Vector3 Binormal;
    public Vector2 UV;
    public int BoneIndex1;
    public int BoneIndex2;
    public float Weight1;
    public float Weight2;
    public int Unknown;
}
