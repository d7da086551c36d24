/*
 * Fixed settings for map 61002: spawn coordinates, scene package folder, map file path and display
 * name.
 */
namespace RenraDex.Core.Maps;

public static class IndependentPalaceMap
{
    public const int Id = 61002;
    public const ushort SpawnX = 432;
    public const ushort SpawnY = 260;
    public const string PackagePath = "MapScenes/61002";
    public const string MapPath = "Content/Maps/map61002.map";
    public const string DisplayName = "Twin City Palace (3D Prototype)";
}
