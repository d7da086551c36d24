/*
 * Defines the status panel's tabs and the sub-tabs for skills and magic.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Network;
using RenraDex.Game.Rendering;
using RenraDex.Game.MapEditor;
using RenraDex.Game.Audio;

namespace RenraDex.Game.UI
{
#pragma warning disable
    public enum StatusTab
    {
        Character,
        /// <summary>
        /// Skills is explicitly 2 while Character is 0, so no member has the value 1.
        /// </summary>
        Skills = 2
    }

    public enum SkillSubTab
    {
        OneHand,
        TwoHand,
        Others
    }

    public enum MagicSubTab
    {
        Skill,
        Magic,
        XP
    }
}
