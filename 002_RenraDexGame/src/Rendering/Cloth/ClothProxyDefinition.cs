using System;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

public readonly record struct ClothProxyBend(int EdgeA, int EdgeB, int OppositeA, int OppositeB, float RestAngle);

/// <summary>Barycentric embedding of a non-simulated vertex in one rendered triangle, with an exact local cage frame for restitution.</summary>
public readonly record struct ClothVertexBinding(int Triangle, Vector3 Barycentric, Vector3 RestFrameOffset, Vector3 RestFrameNormal);

public sealed record ClothProxyDefinition(string Name, string CollisionGroup, Vector3[] ReferencePositions, int[][] Triangles, ClothProxyEdge[] Stretch, ClothProxyBend[] Bend, float[] PinStrength, ClothAnchorInfluence[][] Anchors)
{
    /// <summary>Per-proxy solver tuning as authored in attachments.json, carried here so the shim applies this sim's values without guessing. Defaults preserve the earlier hardcoded behavior.</summary>
    public ClothSolverProfile SolverProfile { get; init; } = new();
}
public sealed record ClothCapsuleDefinition(string Name, float Radius, string[] Groups, ClothAnchorInfluence A, ClothAnchorInfluence B)
{
    public ClothAnchorInfluence[] AInfluences { get; init; }
    public ClothAnchorInfluence[] BInfluences { get; init; }

    public Vector3 PoseA(ReadOnlySpan<Matrix> palette) => PoseEndpoint(A, AInfluences, palette);

    public Vector3 PoseB(ReadOnlySpan<Matrix> palette) => PoseEndpoint(B, BInfluences, palette);

    /// <summary>
    /// Poses one capsule endpoint by skinning it with the joint palette. Without an influence list
    /// the endpoint follows a single joint rigidly; otherwise it is the weighted sum of each
    /// joint's transform of its own bind position.
    /// </summary>
    private static Vector3 PoseEndpoint(ClothAnchorInfluence anchor, ClothAnchorInfluence[] influences, ReadOnlySpan<Matrix> palette)
    {
        // A null list falls back to the single anchor. An empty list skips the loop and yields the
        // origin.
        if (influences == null)
        {
            return Vector3.Transform(anchor.BindPosition, palette[anchor.Joint]);
        }

        // Weights are applied as given, not normalized, so they must sum to one. For example,
        // weights 0.5 and 0.3 would pull the endpoint 20% of the way toward the origin.
        Vector3 world = Vector3.Zero;
        foreach (var influence in influences)
        {
            world += Vector3.Transform(influence.BindPosition, palette[influence.Joint]) * influence.Weight;
        }

        return world;
    }

    public float RenderRadius { get; init; }
    public bool PhysicalCollision { get; init; } = true;
    public bool ContinuousCollision { get; init; } = true;
}
