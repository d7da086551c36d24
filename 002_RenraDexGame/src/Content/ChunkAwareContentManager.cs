using System;
using RenraDex.Core;
using Microsoft.Xna.Framework.Content;

namespace RenraDex.Game.Content;

/// <summary>
/// Custom ContentManager that reads from chunk archives.
/// Falls back to local files if not found in chunks.
/// </summary>
public class ChunkAwareContentManager : ContentManager
{
    private readonly HybridContentProvider _provider;
    
    public ChunkAwareContentManager(
        IServiceProvider serviceProvider,
        string rootDirectory,
        HybridContentProvider provider)
        : base(serviceProvider, rootDirectory)
    {
        _provider = provider;
    }
    
    protected override System.IO.Stream OpenStream(string assetName)
    {
        // Retired assets are refused before any lookup, so neither the archives nor local files
        // can supply them.
        if (ProductionContentPolicy.IsRetired(assetName))
            throw new ContentLoadException("The requested content category is retired.");

        // Try chunk-based loading first
        // Convert "Sprites/Logos/ConquerLogo" -> "Sprites/Logos/ConquerLogo.xnb"
        var assetPath = assetName.Replace('\\', '/');
        var assetNameWithExt = assetPath;
        
        // Add .xnb extension if not present
        if (!assetNameWithExt.EndsWith(".xnb", StringComparison.OrdinalIgnoreCase))
        {
            assetNameWithExt = assetPath + ".xnb";
        }
        
        if (_provider != null)
        {
            var stream = _provider.OpenRead(assetNameWithExt);
            // A null stream means the asset is not in the archives, and loading falls through to
            // local files.
            if (stream != null)
            {
                LogFile.Write($"[ChunkAwareContentManager] Loaded from chunks: {assetNameWithExt}");
                return stream;
            }
        }
        
        // Fall back to standard content loading (for local files if any remain)
        try
        {
            return base.OpenStream(assetName);
        }
        catch (ContentLoadException)
        {
            LogFile.Write($"[ChunkAwareContentManager] Content not found: {assetName} (tried {assetNameWithExt} in chunks)");
            // Rethrown after logging so callers still see the original load failure.
            throw;
        }
    }
}
