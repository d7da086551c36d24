using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

/// <summary>Floor coordinates of the overview map, the same diamond mapping the walking surface uses.</summary>
internal static class IndependentPalaceCoordinates
{
    /// <summary>Overview pixel (x, y) at a height to authored (floor x, height, floor z).</summary>
    public static Vector3 FromOverview(float x, float y, float height) => new(x / 64f + y / 32f, height, y / 32f - x / 64f);
}

/// <summary>
/// Orthographic overview camera over the authored scene, looking down 30° from the +x+z side so
/// the floor shows as the 2:1 diamond of the map.
/// </summary>
internal sealed class IndependentPalaceCamera
{
    private const float Distance = 1000f;
    public Vector3 Target { get; set; }
    /// <summary>World units the viewport shows from top to bottom.</summary>
    public float VerticalSpan { get; set; } = 100f;
    public Vector3 Position { get; private set; }
    public Matrix View { get; private set; } = Matrix.Identity;
    public Matrix Projection { get; private set; } = Matrix.Identity;

    /// <summary>Recomputes position, view and projection for the viewport's aspect.</summary>
    public void Update(Viewport viewport)
    {
        float elevation = MathHelper.ToRadians(30f), horizontal = MathF.Cos(elevation) / MathF.Sqrt(2f);
        Position = Target + new Vector3(horizontal, MathF.Sin(elevation), horizontal) * Distance;
        View = Matrix.CreateLookAt(Position, Target, Vector3.Up);
        float aspect = viewport.Height > 0 ? viewport.Width / (float)viewport.Height : 1f;
        Projection = Matrix.CreateOrthographic(VerticalSpan * aspect, VerticalSpan, 1f, Distance * 4f);
    }
}
