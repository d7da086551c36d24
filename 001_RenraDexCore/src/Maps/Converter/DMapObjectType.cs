namespace RenraDex.Core.Maps.Converter;

/// <summary>
/// Object type constants for map objects (DMap format).
/// </summary>
public enum DMapObjectType
{
    Terrain = 1,
    MapScene = 3,
    Cover = 4,
    Puzzle = 8,
    Effect = 10,
    Sound = 15,
    EffectNew = 19,
    Bridge = 24,
    Unknown2 = 27,
}
