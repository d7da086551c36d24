/*
 * Defines the options panel's three tabs, the four tones an option can be shown in, and the login
 * background quality levels, from Auto through Ultra down to Static.
 */
using System.Security.Cryptography;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Network;
using RenraDex.Game.Rendering;
using RenraDex.Game.Audio;

namespace RenraDex.Game.UI
{
    public enum OptionsTab
    {
        Audio,
        Voice,
        Performance
    }

    public enum OptionTone
    {
        Neutral,
        Positive,
        Highlighted,
        Negative
    }

    public enum LoginBackgroundQuality
    {
        Auto,
        Ultra,
        High,
        Balanced,
        Low,
        Static
    }
}
