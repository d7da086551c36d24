using System.Collections.Concurrent;
using RenraDex.Game.Rendering.DataSources;
using RenraDex.Game.Rendering.ModernAssets;
using RenraDex.Game.Rendering.Skeletal;
using RenraDex.Game.Rendering.Vfs;
using RenraDex.Game.Tq.Config;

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
