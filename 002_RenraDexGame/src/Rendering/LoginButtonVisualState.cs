using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.Rendering
{
    public enum LoginButtonVisualState
    {
        /// <summary>
        /// Normal is 0 and the default; Connecting sits beside the three mouse states.
        /// </summary>
        Normal,
        Hover,
        Pressed,
        Connecting
    }
}
