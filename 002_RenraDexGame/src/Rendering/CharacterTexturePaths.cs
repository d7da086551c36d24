/*
 * Finds a character texture by trying a fixed sequence of lookup keys. Candidates adds or strips
 * "c3/" or drops "data/" to form path variants, then yields "Models/" keys, texture-root paths,
 * content-root paths and a legacyeffect remap. PrepareFirst reads and decodes those keys in order
 * and returns the first non-null result.
 */
namespace RenraDex.Game.Rendering;

internal static class CharacterTexturePaths
{
    internal static IEnumerable<string> Candidates(string path, string textureRoot, string contentRoot)
    {
        // Prefix tests use the normalized copy, but the slices below take the original path; "c3/"
        // and "c3\" are both three characters, so "c3\texture\a.dds" yields the variant
        // "texture\a.dds".
        string normalized = path.Replace('\\', '/');
        var variants = new List<string> { path };
        if (normalized.StartsWith("c3/texture/", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("c3/hair/", StringComparison.OrdinalIgnoreCase))
            variants.Add(path[3..]);
        else if (normalized.StartsWith("texture/", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("hair/", StringComparison.OrdinalIgnoreCase))
            variants.Add("c3/" + path);
        else if (normalized.StartsWith("data/", StringComparison.OrdinalIgnoreCase))
            variants.Add(path[5..]);

        // For "texture/a.dds" this yields "Models/texture/a.dds", textureRoot/texture/a.dds,
        // "Models/c3/texture/a.dds", "Models/texture/a.dds" again and
        // textureRoot/c3/texture/a.dds.
        foreach (string variant in variants)
        {
            yield return "Models/" + variant.Replace('\\', '/');
            if (variant.StartsWith("c3/", StringComparison.OrdinalIgnoreCase))
                yield return "Models/" + variant[3..];
            yield return Path.IsPathRooted(variant) ? variant : Path.Combine(textureRoot, variant);
        }
        foreach (string variant in variants)
        {
            string normalizedVariant = variant.Replace('\\', '/');
            yield return Path.Combine(contentRoot, normalizedVariant.StartsWith("c3/", StringComparison.OrdinalIgnoreCase)
                ? normalizedVariant[3..] : normalizedVariant);
        }
        foreach (string variant in variants)
        {
            string normalizedVariant = variant.Replace('\\', '/');
            // 10 is the length of "c3/effect/".
            if (normalizedVariant.StartsWith("c3/effect/", StringComparison.OrdinalIgnoreCase))
                yield return Path.Combine(contentRoot, "legacyeffect/" + normalizedVariant[10..]);
        }
    }

    /// <summary>
    /// A null read skips the key, and a decode exception other than cancellation or out-of-memory
    /// counts as a miss; a null result means every key missed.
    /// </summary>
    internal static T? PrepareFirst<T>(IEnumerable<string> candidates, Func<string, byte[]?> read,
        Func<byte[], string, T?> decode, CancellationToken token) where T : class
    {
        foreach (string key in candidates)
        {
            token.ThrowIfCancellationRequested();
            byte[]? bytes = read(key);
            if (bytes == null) continue;
            T? value;
            try
            {
                value = decode(bytes, key);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                // One poison texture should not take down the prepared
                // character retry queue.
                value = default;
            }
            if (value != null) return value;
        }
        return default;
    }
}
