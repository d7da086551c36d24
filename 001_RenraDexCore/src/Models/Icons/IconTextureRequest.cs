namespace RenraDex.Core.Models.Icons;

/// <summary>
/// One icon an IIconTextureProvider loads in the background: a cache key, whether the icon is
/// drawn rounded, and the resolver that lists candidate file paths in preference order.
/// </summary>
public sealed class IconTextureRequest
{
    private readonly Func<Func<string, bool>, IReadOnlyList<string>> _resolve;

    /// <summary>Creates a request; <paramref name="fallback"/> selects the rounded shape.</summary>
    public IconTextureRequest(string key, bool fallback, Func<Func<string, bool>, IReadOnlyList<string>> resolve)
    {
        Key = key;
        Rounded = fallback;
        _resolve = resolve;
    }

    /// <summary>Cache key; equal keys share one texture.</summary>
    public string Key { get; }

    /// <summary>Whether the icon gets rounded corners.</summary>
    public bool Rounded { get; }

    /// <summary>Candidate paths, best first; <paramref name="exists"/> probes a path.</summary>
    public IReadOnlyList<string> ResolvePaths(Func<string, bool> exists) => _resolve(exists);
}
