using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

/// <summary>
/// Chooses the streaming footprints of a view: what must be resident to draw it, what to load
/// ahead along the camera's motion, and what to keep before evicting.
/// </summary>
internal static class IndependentPalaceStreamingView
{
    /// <summary>Nested boxes: Required inside Prefetch inside Retain.</summary>
    internal readonly record struct Regions(BoundingBox Required, BoundingBox Prefetch, BoundingBox Retain);

    /// <summary>Prefetch margin around the moved view, in scene units.</summary>
    internal const float PrefetchMargin = 16f;
    /// <summary>Extra margin kept resident beyond prefetch, so small moves do not evict.</summary>
    internal const float RetainMargin = 48f;

    /// <summary>
    /// Required covers the camera frustum, and the light frustum when shadows draw, clipped to the
    /// scene bounds. Prefetch adds the same box moved by <paramref name="velocity"/> plus a margin;
    /// Retain widens that again. Every box lies inside the bounds.
    /// </summary>
    internal static Regions Create(Matrix viewProjection, Matrix? shadowViewProjection, BoundingBox bounds, Vector3 velocity)
    {
        BoundingBox required = Clip(BoundingBox.CreateFromPoints(new BoundingFrustum(viewProjection).GetCorners()), bounds);
        if (shadowViewProjection is { } shadow)
            required = BoundingBox.CreateMerged(required,
                Clip(BoundingBox.CreateFromPoints(new BoundingFrustum(shadow).GetCorners()), bounds));
        if (!float.IsFinite(velocity.X + velocity.Y + velocity.Z)) velocity = Vector3.Zero;
        BoundingBox ahead = new(required.Min + velocity, required.Max + velocity);
        BoundingBox prefetch = Clip(Grow(BoundingBox.CreateMerged(required, ahead), PrefetchMargin), bounds);
        BoundingBox retain = Clip(Grow(prefetch, RetainMargin), bounds);
        return new Regions(required, prefetch, retain);
    }

    private static BoundingBox Grow(BoundingBox box, float margin) => new(box.Min - new Vector3(margin), box.Max + new Vector3(margin));

    /// <summary>Clamps both corners into the bounds, so a box outside them shrinks onto their face.</summary>
    private static BoundingBox Clip(BoundingBox box, BoundingBox bounds)
        => new(Vector3.Clamp(box.Min, bounds.Min, bounds.Max), Vector3.Clamp(box.Max, bounds.Min, bounds.Max));
}
