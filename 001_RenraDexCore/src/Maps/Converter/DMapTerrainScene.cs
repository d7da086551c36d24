namespace RenraDex.Core.Maps.Converter;

/// <summary>
/// A terrain object of a DMap: a layered ".scene" file anchored at a map cell.
/// </summary>
public class DMapTerrainScene
{
    /// <summary>Scene file path relative to the client root.</summary>
    public string SceneFile { get; set; } = "";

    /// <summary>Anchor cell X.</summary>
    public int X { get; set; }

    /// <summary>Anchor cell Y.</summary>
    public int Y { get; set; }
}
