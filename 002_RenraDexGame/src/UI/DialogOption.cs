/*
 * Holds one dialog choice as plain settable data: a byte identifier, its display text and a tone
 * value.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;
using RenraDex.Core.Network.Packets;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace RenraDex.Game.UI;

public class DialogOption
{
    public byte OptionID { get; set; }
    public string Text { get; set; } = string.Empty;
    public OptionTone Tone { get; set; }
}
