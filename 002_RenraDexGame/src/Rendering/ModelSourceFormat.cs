using System.Collections.Concurrent;
using System.Numerics;
using System.Buffers.Binary;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.Cloth;
using RenraDex.Game.Rendering.ModernAssets;
using SharpGLTF.Schema2;

namespace RenraDex.Game.Rendering
{
    public enum ModelSourceFormat
    {
        /// <summary>
        /// Legacy is 0, so an unset format reads as Legacy.
        /// </summary>
        Legacy,
        Modern
    }
}
