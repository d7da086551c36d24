using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Combat
{
    /// <summary>
    /// Types of damage numbers that can be displayed.
    /// </summary>
#pragma warning disable
    public enum DamageType
    {
        /// <summary>
        /// Values are implicit, 0 to 12. Inserting a member shifts every later one, so add new
        /// types at the end.
        /// </summary>
        Physical,
        Magic,
        Critical,
        Heal,
        Miss,
        Block,
        Absorb,
        Poison,
        Experience,
        Outgoing,
        OutgoingCritical,
        Self,
        SelfCritical
    }
}
