/*
 * Defines two mutable structs for the loading scene: a gold particle with motion, life, size, spin
 * and colour, and a pulse that holds a scale and an alpha.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core.Network;
using RenraDex.Game.Rendering.ModernAssets;
using RenraDex.Game.UI;
using RenraDex.Game.Rendering;
namespace RenraDex.Game.Scenes;

internal struct GoldParticle
{
    public Vector2 Position;
    public Vector2 Velocity;
    public float Life;
    public float MaxLife;
    public int Size;
    public float Rotation;
    public float RotationSpeed;
    public Color Color;
}

internal struct LoadingPulse
{
    public float Scale;
    public float Alpha;
}
