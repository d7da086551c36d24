using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Exposes BasicEffect's own parameter upload so it can be run without applying a pass.
/// </summary>
internal sealed class PreparedBasicEffect : BasicEffect
{
    public PreparedBasicEffect(GraphicsDevice device) : base(device) { }

    /// <summary>
    /// OnApply pushes matrices, lighting and material to the shader parameters without applying a
    /// pass.
    /// </summary>
    internal void PrepareParameters() => OnApply();
}
