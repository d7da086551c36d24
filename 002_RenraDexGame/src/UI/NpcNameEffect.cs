using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;
namespace RenraDex.Game.UI;

/// <summary>
/// NPC label effect types matching from TQ Digital NpcControl.NameEffect.
/// 1=GoldenGlow, 2=Fire, 3=Electricity, 4=Ice, 5=Shadow.
/// </summary>
public enum NpcNameEffect
{
    /// <summary>
    /// None must stay first. It takes 0, so the implicit values give GoldenGlow 1 through Shadow 5
    /// as listed above.
    /// </summary>
    None,
    GoldenGlow,
    Fire,
    Electricity,
    Ice,
    Shadow
}
