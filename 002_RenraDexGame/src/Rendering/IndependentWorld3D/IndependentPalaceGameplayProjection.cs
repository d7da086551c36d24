using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

/// <summary>
/// Joins the measured walking surface to the 2D map: a floor pixel is drawn raised by its height
/// (Project), a screen pixel is traced back to the floor it shows (Unproject), and actors stand at
/// the surface height in 3D (ActorHeight, ActorWorld).
/// </summary>
internal sealed class IndependentPalaceGameplayProjection
{
    /// <summary>Screen pixels per unit of surface height.</summary>
    internal const float PixelsPerHeight = 39.191837310791016f;
    /// <summary>
    /// World units per unit of surface height: the gameplay camera looks down with a vertical
    /// screen factor of √(2/3), so 48 world units show as 39.19 pixels.
    /// </summary>
    internal const float WorldPerHeight = 48f;
    private const double K = PixelsPerHeight / 32.0;
    private readonly IndependentPalaceWalkSurface _surface;

    public IndependentPalaceGameplayProjection(IndependentPalaceWalkSurface surface)
        => _surface = surface ?? throw new ArgumentNullException(nameof(surface));

    /// <summary>World Y of an actor standing at floor pixel <paramref name="pixel"/>.</summary>
    public float ActorHeight(Vector2 pixel) => _surface.SamplePixel(pixel) * WorldPerHeight;

    /// <summary>Screen pixel showing floor pixel <paramref name="floor"/>.</summary>
    public Vector2 Project(Vector2 floor) => new(floor.X, floor.Y - PixelsPerHeight * _surface.SamplePixel(floor));

    /// <summary>
    /// Floor pixel shown at screen pixel <paramref name="screen"/>: the highest surface point on its
    /// ray; steps are searched when they may occlude the grid hit.
    /// </summary>
    public Vector2 Unproject(Vector2 screen)
    {
        if (!float.IsFinite(screen.X) || !float.IsFinite(screen.Y)) return screen;
        Vector2 field = UnprojectField(screen);
        if (_surface.HasSteps && _surface.StepAffectsRay(screen, field))
        {
            Vector2 stepped = _surface.UnprojectSteps(screen);
            if (stepped.X > -65536f) return stepped;
        }
        return field;
    }

    private Vector2 UnprojectField(Vector2 screen)
    {
        double x0 = screen.X / 64.0 + screen.Y / 32.0, z0 = screen.Y / 32.0 - screen.X / 64.0;
        double Error(double t) => t - _surface.SampleField((float)(x0 + K * t), (float)(z0 + K * t));
        double hi = _surface.FieldMaxHeight + 0.25, lo = _surface.FieldMinHeight - 0.25, step = 0.05;
        // Walk down from above the highest ground; the first sign change is the visible hit.
        for (double upper = hi; upper > lo; upper -= step)
        {
            double lower = Math.Max(lo, upper - step);
            if (Error(lower) > 0) continue;
            for (int i = 0; i < 40; i++)
            {
                double mid = (lower + upper) * 0.5;
                if (Error(mid) > 0) upper = mid; else lower = mid;
            }
            return new Vector2(screen.X, (float)(screen.Y + PixelsPerHeight * upper));
        }
        return screen;
    }

    /// <summary>
    /// Authored scene space (floor x, height y, floor z) to actor world: X = -pixel X,
    /// Y = 48·height, Z = -pixel Y·depthScale, where pixel X = 32(x - z) and pixel Y = 16(x + z).
    /// </summary>
    public static Matrix ActorWorld(float depthScale) => new(
        -32f, 0f, -16f * depthScale, 0f,
        0f, WorldPerHeight, 0f, 0f,
        32f, 0f, -16f * depthScale, 0f,
        0f, 0f, 0f, 1f);
}
