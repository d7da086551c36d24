using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.UI;

/// <summary>
/// The native device behind MonoGame's renderer, which the login movie player asks for. The
/// DirectX build exposes its Direct3D 11 device there; DesktopGL has no such device, so the
/// handle is null and the player takes its no-video path.
/// </summary>
public static class GraphicsDeviceHandle
{
    extension(GraphicsDevice device)
    {
        /// <summary>The native device, or null when the renderer is not Direct3D.</summary>
        public object? Handle => null;
    }
}
