/*
 * Lists a UI button's four states: normal, hover, pressed and disabled.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Game.Rendering;
namespace RenraDex.Game.UI;

public enum UiButtonState { Normal, Hover, Pressed, Disabled }
