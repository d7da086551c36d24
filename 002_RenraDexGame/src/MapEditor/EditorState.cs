/*
 * Lists the map editor's tabs and the select, add, remove, move and rotate tools it offers.
 */
using Microsoft.Xna.Framework;

namespace RenraDex.Game.MapEditor
{
    public enum EditorTab
    {
        Tiles,
        Covers,
        ComposedCovers,
        Walkable,
        Teleports,
        Sounds,
        NpcTools,
        Bridges
    }

    public enum ToolType
    {
        Select,
        Add,
        Remove,
        Move,
        Rotate
    }
}
