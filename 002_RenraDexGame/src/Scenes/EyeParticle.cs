/*
 * Holds the state of one eye-effect particle: position and velocity, remaining and maximum life,
 * an integer size, and which of the two eyes it belongs to.
 */
using System.Collections.Concurrent;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Network;
using RenraDex.Game.Rendering.ModernAssets;
using RenraDex.Game.UI;
using RenraDex.Game.MapEditor;
using RenraDex.Game.Rendering;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

namespace RenraDex.Game.Scenes;

internal struct EyeParticle
{
    public Vector2 Position;
    public Vector2 Velocity;
    public float Life;
    public float MaxLife;
    public int Size;
    public bool IsLeftEye;
}
