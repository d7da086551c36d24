namespace RenraDex.Core.Models.Icons;

/// <summary>
/// Holds the icon provider the game registers for its graphics device; null while none is.
/// </summary>
public static class IconTextureServices
{
    private static IIconTextureProvider? _provider;

    /// <summary>The current provider, read by the icon loaders on any thread.</summary>
    public static IIconTextureProvider? Provider
    {
        get => Volatile.Read(ref _provider);
        set => Volatile.Write(ref _provider, value);
    }
}
