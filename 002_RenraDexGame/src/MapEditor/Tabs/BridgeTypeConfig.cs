/*
 * Holds one bridge type's settings as settable properties with defaults: an empty name, native
 * axis UpRight, zero offsets, piece step 8, walkable width 3 and floor type 6.
 */
using Newtonsoft.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
namespace RenraDex.Game.MapEditor.Tabs;

public class BridgeTypeConfig
{
    public string Name { get; set; } = "";
    public string NativeAxis { get; set; } = "UpRight";
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    public int PieceStep { get; set; } = 8;
    public int WalkableWidth { get; set; } = 3;
    public int FloorType { get; set; } = 6;
}
