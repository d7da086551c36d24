using System.Linq;

namespace RenraDex.Core.Modern;

/// <summary>
/// Exact server-catalogued hair hypotheses. Mesh presence does not make a
/// unique style for every retail body, so unknown SALON rows remain disabled.
/// </summary>
public static class HairAppearanceCatalog
{
    /// <summary>
    /// Keeps only tiers 3 to 9 that have at least one entry, sorted by style and then by tier, so
    /// 331 comes before 431 and 432.
    /// </summary>
    public static ushort[] Available(ModernPlayerBody body) =>
        [.. body.HairStyles
            .Where(h => h.Value.Count > 0 && h.Key / 100 is >= 3 and <= 9)
            .Select(h => h.Key)
            .OrderBy(h => h % 100).ThenBy(h => h / 100)];

    /// <summary>
    /// Keeps the requested hair when the body knows it or does not substitute
    /// unmapped hair; otherwise picks an available style, preferring the same
    /// tier and the body's default style.
    /// </summary>
    public static ushort ResolveDisplayHair(ModernPlayerBody body, ushort requested)
    {
        // Style 0 and style 10 are always kept as requested, as is any hair the body maps or any
        // hair on a body that does not substitute.
        bool ownHair = body.HairStyles.ContainsKey(requested) ||
            !body.UseBodyForUnmappedHair || requested % 100 is 0 or 10;
        if (ownHair) return requested;
        int tier = requested / 100;
        int preferred = body.LegacyBody < 2000u ? 31 : 32;
        // Style 10 is never substituted. The order prefers the requested tier, then style 31 (body
        // below 2000) or 32, then the lowest id. With no candidate, the requested hair is
        // returned.
        return Available(body)
            .Where(h => h % 100 != 10)
            .OrderBy(h => h / 100 == tier ? 0 : 1)
            .ThenBy(h => h % 100 == preferred ? 0 : 1)
            .ThenBy(h => h)
            .Cast<ushort?>()
            .FirstOrDefault() ?? requested;
    }
}
