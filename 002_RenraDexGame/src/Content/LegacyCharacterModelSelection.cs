namespace RenraDex.Game.Content;

/// <summary>
/// Selection policy for character models: numeric file paths first, then the
/// configured mappings, then a lookalike alternative. Callers own I/O, parsing,
/// and graphics resources.
/// </summary>
internal static class LegacyCharacterModelSelection {
    internal static T? Select<T>(int meshId, IReadOnlyDictionary<int, string> mappings,
        Func<int, int?> armorMesh, Func<int, T?> direct, Func<string, T?> mapped,
        Func<int, string?> alternative) where T : class {
        // Order matters: numeric files, then an exact mapping, then for monster ids the armor mesh
        // mapping and id*1000000, and finally a lookalike.
        if (direct(meshId) is { } numeric) return numeric;
        // A mapped id returns the mapped result even when it is null; later fallbacks are not
        // tried.
        if (mappings.TryGetValue(meshId, out string? path)) return mapped(path);
        if (meshId is > 0 and < 1000) {
            if (armorMesh(meshId) is { } semantic && mappings.TryGetValue(semantic, out path)) return mapped(path);
            if (mappings.TryGetValue(meshId * 1000000, out path)) return mapped(path);
        }
        if (alternative(meshId) is { } lookalike) return mapped(lookalike);
        return null;
    }
    internal static IEnumerable<string> NumericPaths(int meshId) {
        // The last four digits give the body, e.g. 2031005 gives 1005. Bodies 2000 and up use
        // folder 1000 plus their last digit, e.g. 2002 gives 1002.
        int bodyId = meshId % 10000;
        if (meshId is > 0 and < 1000) {
            yield return $"monster/{meshId}/100.c3";
            yield return $"monster/{meshId}N/100.c3";
            yield return $"monster/{meshId}/{meshId}000000.c3";
            yield return $"monster/{meshId}N/{meshId}000000.c3";
        }
        yield return $"{meshId}.c3";
        if (bodyId != meshId && bodyId >= 1000) yield return $"{bodyId}.c3";
        yield return $"{meshId:D9}.c3";
        if (bodyId >= 1000) {
            int body = bodyId >= 2000 ? 1000 + bodyId % 10 : bodyId;
            yield return $"{body}/000/100.c3"; yield return $"{bodyId}/100.c3";
        }
        yield return $"c3/{meshId}.c3";
        if (bodyId != meshId && bodyId >= 1000) yield return $"c3/{bodyId}.c3";
        yield return $"mesh/{meshId}.c3"; yield return $"mesh/{meshId:D9}.c3";
    }
    /// <summary>
    /// Yields the path as given, then with its "c3/" prefix toggled, e.g. "a.c3" and "c3/a.c3".
    /// </summary>
    internal static IEnumerable<string> PathVariants(string path) { yield return path; yield return path.StartsWith("c3/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("c3\\", StringComparison.OrdinalIgnoreCase) ? path[3..] : "c3/" + path; }
}

internal static class LegacyHairSelection {
    /// <summary>
    /// Mesh-folder hair uses the texture with the same name. Otherwise the set comes from the body,
    /// or from sex for other bodies. When the last two digits of the mesh name, its style, differ from hairId
    /// % 100, the file is the clamped hundreds digit of hairId (3-9) times 100 plus those digits,
    /// e.g. hairId 512 on mesh "x007" gives 507.
    /// </summary>
    internal static string? TexturePath(string meshPath, int hairId, int body, bool isMale) { string f=Path.GetFileNameWithoutExtension(meshPath); if(meshPath.Contains("/mesh/")||meshPath.Contains("\\mesh\\")||meshPath.StartsWith("mesh/",StringComparison.OrdinalIgnoreCase)||meshPath.StartsWith("mesh\\",StringComparison.OrdinalIgnoreCase))return"texture/"+f+".dds"; int set=body==2001?1:body==2002?2:body==1003?3:body==1004?4:isMale?4:2,i=-1;if(f.Length>=3)int.TryParse(f[^2..],out i);int file=i>=0&&i!=hairId%100?Math.Clamp(hairId/100,3,9)*100+i:hairId;return$"hair/00{set}119{file:D3}.dds"; }
    /// <summary>
    /// Falls back to the 300 series, e.g. mesh "x007" gives file 307. Gives null for mesh-folder
    /// hair.
    /// </summary>
    internal static string? DefaultTexturePath(string meshPath, int hairId, int body, bool isMale) { if(TexturePath(meshPath,hairId,body,isMale)is not string p||!p.StartsWith("hair/",StringComparison.Ordinal))return null;string f=Path.GetFileNameWithoutExtension(meshPath);int i=-1;if(f.Length>=3)int.TryParse(f[^2..],out i);int set=body==2001?1:body==2002?2:body==1003?3:body==1004?4:isMale?4:2;return$"hair/00{set}119{300+(i>=0?i:hairId%100):D3}.dds"; }
}
