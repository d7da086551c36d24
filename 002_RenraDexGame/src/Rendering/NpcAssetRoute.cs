using System.Collections.Concurrent;
using RenraDex.Game.Rendering.ModernAssets;

namespace RenraDex.Game.Rendering
{
    internal enum NpcAssetRoute
    {
        /// <summary>
        /// Model is 0 and therefore the default route.
        /// </summary>
        Model,
        Simulated
    }
}
