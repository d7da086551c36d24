using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Game.UI;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// Time of day phases based on in-game time.
    /// </summary>
#pragma warning disable
    public enum TimeOfDay
    {
        /// <summary>
        /// Values do not follow the daily cycle (Sunrise is 1, Night is 3), so adding 1 does not
        /// advance the time.
        /// </summary>
        Day,
        Sunrise,
        Sunset,
        Night
    }
}
