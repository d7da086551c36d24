/*
 * Lists the mouse cursor shapes the game can show, from the normal pointer to a magnifier.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Game.UI;

namespace RenraDex.Game.Rendering
{
    public enum CursorType
    {
        Normal,
        Pickup,
        Butcher,
        Npc,
        Trade,
        Attack,
        Magnifier
    }
}
