/*
 * Estimates the screen rectangle covered by a possibly skinned model by projecting the eight
 * corners of bounding boxes and taking their screen-space extent. Unskinned meshes use their
 * static bounds, and fully skinned meshes get posed bounds from ModernMeshDeformation. Other
 * skinned meshes use per-bone boxes, built once from their source vertices and cached per mesh.
 * Rigid and blended assignment have separate caches, and SkinnedModelRenderer.UseRigidSkinning
 * picks between them. Returns null when no corner projects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

internal static class AnimatedMeshBounds
{
    /// <summary>
    /// ConditionalWeakTable ties each cached box set to its mesh's lifetime, so the cache never
    /// keeps a mesh alive.
    /// </summary>
    private static readonly ConditionalWeakTable<LoadedMesh, Dictionary<int, BoundingBox>> RigidBounds = new();
    private static readonly ConditionalWeakTable<LoadedMesh, Dictionary<int, BoundingBox>> BlendedBounds = new();
    public static Rectangle? GetScreenBounds(LoadedModel model, Matrix[]? skinMatrices, Matrix worldViewProjection, Viewport viewport)
    {
        Vector2 min = new(float.PositiveInfinity), max = new(float.NegativeInfinity);
        void Project(BoundingBox bounds, Matrix transform)
        {
            Span<Vector3> corners = stackalloc Vector3[8];
            FillCorners(bounds, corners);
            foreach (Vector3 point in corners)
            {
                var p = Vector4.Transform(new Vector4(point, 1), transform);
                // Points with W near zero lie on the camera plane and can't be divided, so they
                // are skipped.
                if (Math.Abs(p.W) < 1e-4f) continue;
                // The perspective divide gives NDC in -1..1, which is mapped to pixels with Y
                // flipped: NDC (0, 0) lands at the viewport centre and (-1, 1) at its top-left.
                Vector2 screen = new(viewport.X + (p.X / p.W + 1f) * viewport.Width * .5f, viewport.Y + (1f - p.Y / p.W) * viewport.Height * .5f);
                min = Vector2.Min(min, screen);
                max = Vector2.Max(max, screen);
            }
        }

        foreach (var mesh in model.Meshes)
        {
            if (skinMatrices == null || skinMatrices.Length == 0 || mesh.SourceVertices is not { Length: > 0 })
            {
                Project(new BoundingBox(mesh.BoundsMin, mesh.BoundsMax), worldViewProjection);
                continue;
            }

            if (mesh.UseFullSkinning)
            {
                // Each bone's full transform is composed before deformation, so the returned
                // bounds are already posed and need only worldViewProjection.
                var local = new Matrix[skinMatrices.Length];
                for (int i = 0; i < local.Length; i++)
                    local[i] = mesh.InitialMatrix * skinMatrices[i] * (i < mesh.BoneBaseMatrices.Count ? mesh.BoneBaseMatrices[i] : Matrix.Identity);
                Project(ModernMeshDeformation.ComputeBounds(mesh, local), worldViewProjection);
                continue;
            }
            foreach (var (bone, bounds) in SkinnedModelRenderer.UseRigidSkinning
                ? RigidBounds.GetValue(mesh, static m => Build(m, true))
                : BlendedBounds.GetValue(mesh, static m => Build(m, false)))
            {
                // Bone indices outside the skin matrices fall back to bone 0.
                int index = bone >= 0 && bone < skinMatrices.Length ? bone : 0;
                var baseMatrix = index < mesh.BoneBaseMatrices.Count ? mesh.BoneBaseMatrices[index] : Matrix.Identity;
                Matrix matrix = mesh.InitialMatrix * skinMatrices[index] * baseMatrix * worldViewProjection;
                Project(bounds, matrix);
            }
        }
        // The infinities remain only if every corner was skipped or there were no meshes.
        if (!float.IsFinite(min.X) || !float.IsFinite(min.Y) || !float.IsFinite(max.X) || !float.IsFinite(max.Y)) return null;
        // Flooring the minimum and ceiling the maximum covers partial pixels: min (10.3, 5.7) and
        // max (20.2, 8.1) give x 10, y 5, width 11 and height 4.
        int x = (int)MathF.Floor(min.X), y = (int)MathF.Floor(min.Y);
        return new Rectangle(x, y, (int)MathF.Ceiling(max.X) - x, (int)MathF.Ceiling(max.Y) - y);
    }
    /// <summary>
    /// Rigid mode assigns each vertex to one bone: the first slot with positive weight, else bone
    /// 0. Blended mode adds a vertex to each bone slot with positive weight, or to both slots when
    /// neither weight is positive.
    /// </summary>
    private static Dictionary<int, BoundingBox> Build(LoadedMesh mesh, bool rigid)
    {
        var groups = new Dictionary<int, BoundingBox>();
        void Add(int index, Vector3 point)
        {
            groups[index] = groups.TryGetValue(index, out var b)
                ? new BoundingBox(Vector3.Min(b.Min, point), Vector3.Max(b.Max, point))
                : new BoundingBox(point, point);
        }
        foreach (var vertex in mesh.SourceVertices!)
        {
            if (rigid)
            {
                Add(vertex.BoneWeight1 > 0 ? (int)vertex.BoneIndex1 : vertex.BoneWeight2 > 0 ? (int)vertex.BoneIndex2 : 0, vertex.Position);
            }
            else
            {
                bool unweighted = vertex.BoneWeight1 + vertex.BoneWeight2 <= 0;
                bool used1 = vertex.BoneWeight1 > 0 || unweighted;
                bool used2 = vertex.BoneWeight2 > 0 || unweighted;
                if (used1)
                    Add((int)vertex.BoneIndex1, vertex.Position);
                if (used2)
                    Add((int)vertex.BoneIndex2, vertex.Position);
            }
        }
        return groups;
    }
    internal static void FillCorners(BoundingBox b, Span<Vector3> corners)
    {
        // Bits 0, 1 and 2 of i pick max over min for X, Y and Z, so corner 0 is Min and corner 7
        // is Max.
        for (int i = 0; i < 8; i++) corners[i] = new((i & 1) == 0 ? b.Min.X : b.Max.X, (i & 2) == 0 ? b.Min.Y : b.Max.Y, (i & 4) == 0 ? b.Min.Z : b.Max.Z);
    }
}
