/*
 * Names the three material log item phases: FlyUp, Hold and Dismiss.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Game.Rendering;

namespace RenraDex.Game.UI
{
#pragma warning disable
    public enum MaterialLogItemPhase
    {
        FlyUp,
        Hold,
        Dismiss
    }
}
