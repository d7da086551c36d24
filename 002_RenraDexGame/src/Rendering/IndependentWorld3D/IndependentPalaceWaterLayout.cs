using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

/// <summary>
/// The flat water planes of a scene, one per water bank, each with its surface height. Create
/// throws when a bank's parts are not one flat, level surface.
/// </summary>
internal sealed class IndependentPalaceWaterLayout
{
    private readonly string[] _paths;
    private readonly float[] _heights;
    private readonly BoundingBox[] _bounds;

    /// <summary>A layout with no water.</summary>
    public static IndependentPalaceWaterLayout Empty { get; } = new([], [], []);

    private IndependentPalaceWaterLayout(string[] paths, float[] heights, BoundingBox[] bounds)
    { _paths = paths; _heights = heights; _bounds = bounds; }

    /// <summary>Number of water planes.</summary>
    public int Count => _paths.Length;
    /// <summary>Surface height of plane <paramref name="index"/>.</summary>
    public float Height(int index) => _heights[index];
    /// <summary>Bank path of plane <paramref name="index"/>.</summary>
    public string Path(int index) => _paths[index];
    /// <summary>Bounds of all parts of plane <paramref name="index"/>.</summary>
    public BoundingBox Bounds(int index) => _bounds[index];
    /// <summary>Index of the plane made from the bank, or -1.</summary>
    public int IndexOf(string bankPath) => Array.IndexOf(_paths, bankPath);

    /// <summary>Groups water parts by bank, in first-seen order, and checks each group is flat.</summary>
    public static IndependentPalaceWaterLayout Create(IEnumerable<(string Path, BoundingBox Bounds)> parts)
    {
        var groups = new List<(string Path, List<BoundingBox> Boxes)>();
        foreach (var (path, bounds) in parts)
        {
            int index = groups.FindIndex(g => g.Path == path);
            if (index < 0) groups.Add((path, [bounds]));
            else groups[index].Boxes.Add(bounds);
        }
        var heights = new float[groups.Count];
        var boxes = new BoundingBox[groups.Count];
        for (int i = 0; i < groups.Count; i++)
        {
            if (!IndependentPalacePlanarReflection.TrySurfaceHeight(groups[i].Boxes, out heights[i]))
                throw new InvalidDataException("Measured water is not one flat surface: " + groups[i].Path);
            boxes[i] = groups[i].Boxes.Aggregate(BoundingBox.CreateMerged);
        }
        return new(groups.Select(g => g.Path).ToArray(), heights, boxes);
    }
}
