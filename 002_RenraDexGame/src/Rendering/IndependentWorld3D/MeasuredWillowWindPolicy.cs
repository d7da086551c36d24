/*
 * Recognises ten measured willow placements on map 61002 and gives each one a wind binding.
 * TryInstance accepts an instance only when its prototype hash, fit box, height and world matrix
 * all match a placement exactly, with the world matrix rebuilt through WorldFor. FrameTime wraps
 * time for the wind animation.
 */
namespace RenraDex.Game.Rendering.IndependentWorld3D;

using Microsoft.Xna.Framework;

internal static class MeasuredWillowWindPolicy
{
    internal const string PrototypeSha = "de7ce65f4ab6742c72252c3f14092dec7c7e0fa573c63d3f3d6b397130acc282";
    internal const float MaximumDisplacement = 0.03f;
    /// <summary>
    /// 0.031, so the culling bounds exceed the largest displacement.
    /// </summary>
    internal const float CullingPadding = MaximumDisplacement + 0.001f;
    internal readonly record struct Known(string Id, Vector3 Foot, float Height, float Rotation);
    internal readonly record struct Binding(Vector4 Anchor, Vector4 KeepPlane)
    {
        /// <summary>
        /// Zero anchor, with the default keep plane that matching placements also use.
        /// </summary>
        internal static Binding Disabled => new(Vector4.Zero, new Vector4(0, 0, 0, 1));
    }

    internal static bool IsFoliage(string name)
        => name == "Foliage: AI-authored coherent willow shoot clusters R5"
        || name == "Foliage: preserved R4 outer silhouette leaves";

    /// <summary>
    /// Moves the fit box's bottom centre to the origin and scales it so the box height of 1.000014
    /// becomes p.Height. It then turns the box p.Rotation degrees about Y and moves it to the foot.
    /// </summary>
    internal static Matrix WorldFor(Known p)
    {
        Vector3 center = (Fit.Min + Fit.Max) * 0.5f;
        return Matrix.CreateTranslation(-center.X, -Fit.Min.Y, -center.Z)
            * Matrix.CreateScale(p.Height / (Fit.Max.Y - Fit.Min.Y))
            * Matrix.CreateRotationY(MathHelper.ToRadians(p.Rotation))
            * Matrix.CreateTranslation(p.Foot);
    }

    internal static bool TryInstance(int mapId, string prototypeSha, Matrix world,
        BoundingBox fit, float height, out Binding binding)
    {
        binding = Binding.Disabled;
        // The hash compare ignores case, but the fit box must match exactly.
        if (mapId != 61002 || !string.Equals(prototypeSha, PrototypeSha, StringComparison.OrdinalIgnoreCase)
            || fit != Fit)
        {
            return false;
        }
        foreach (Known candidate in Placements)
        {
            // Exact float equality on both height and matrix, so only worlds built by WorldFor
            // from the same placement values match.
            if (candidate.Height != height || WorldFor(candidate) != world)
            {
                continue;
            }
            // The anchor's w holds the maximum displacement; only the id ending ":1210" gets a
            // non-default keep plane.
            binding = new Binding(
                new Vector4(candidate.Foot, MaximumDisplacement),
                candidate.Id.EndsWith(":1210", StringComparison.Ordinal)
                    ? new Vector4(1, 0, 0, -422.50f) : new Vector4(0, 0, 0, 1));
            return true;
        }
        return false;
    }

    internal static float FrameTime(double seconds)
    {
        if (!double.IsFinite(seconds)) throw new ArgumentOutOfRangeException(nameof(seconds));
        // Example: −1 s gives −1 from %, then 4095 after the correction, so results always lie in
        // [0, 4096).
        double wrapped = seconds % 4096.0;
        if (wrapped < 0) wrapped += 4096.0;
        return (float)wrapped;
    }

    internal static readonly BoundingBox Fit = new(
        new Vector3(-0.5f, -0.500014f, -0.477003f),
        new Vector3(0.496285f, 0.5f, 0.48278f));

    internal static readonly Known[] Placements =
    [
        new("Meshy:weeping-tree:748", new Vector3(496.122470f, 0.052877f, 310.122470f), 5.007752f, 86.756714f),
        new("Meshy:weeping-tree:749", new Vector3(498.092100f, 0.022673f, 307.469760f), 4.521437f, 66.834770f),
        new("Meshy:weeping-tree:750", new Vector3(499.122470f, 0.100000f, 327.122470f), 5.073602f, 130.599030f),
        new("Meshy:weeping-tree:789", new Vector3(495.122470f, 0.100000f, 204.122470f), 4.627979f, 13.440297f),
        new("Meshy:weeping-tree:790", new Vector3(487.122470f, -0.100878f, 200.122470f), 4.780897f, 142.732450f),
        new("Meshy:weeping-tree:791", new Vector3(490.122470f, -0.026598f, 187.122470f), 5.149253f, 15.714370f),
        new("Meshy:weeping-tree:1199", new Vector3(503.122470f, 0.100000f, 316.122470f), 5.175580f, 116.281240f),
        new("Meshy:weeping-tree:1208", new Vector3(373.763640f, 1.395000f, 314.763640f), 4.727400f, 172.852140f),
        new("Meshy:weeping-tree:1209", new Vector3(400.884250f, 1.395000f, 314.447660f), 4.490944f, 325.121300f),
        new("Meshy:weeping-tree:1210", new Vector3(424.762480f, 1.425000f, 320.987500f), 4.799140f, 6.803778f)
    ];
}
