/*
 * Loads character model files and wraps each one with the cache keys it was found under. Direct
 * tries numeric candidate paths and, for monster ids, a wildcard folder search. Mapped tries a
 * configured path and its c3-prefix variant. Both end in Read, which checks the content manager
 * before the disk and memoizes every result by full path, failures included.
 */
using RenraDex.Core.Content;
using RenraDex.Core.Models;
using RenraDex.Game.Rendering;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Content;

/// <summary>
/// Prepared character model data together with the cache keys it was loaded under.
/// </summary>
internal sealed class PreparedCharacterModelData : PreparedModelData {
    internal PreparedCharacterModelData? InitialIdle;
    /// <summary>
    /// Ordinal set of lookup keys. Read hands back one cached instance per file, so keys from
    /// different lookups accumulate on the same object.
    /// </summary>
    internal readonly HashSet<string> CacheKeys = new(StringComparer.Ordinal);
}

internal sealed class LegacyCharacterModelPreparation {
    /// <summary>
    /// 64 MiB cap passed to the content manager's background read.
    /// </summary>
    private const long MaxFileBytes = 67108864L;

    private readonly string _contentRoot;
    private readonly string _modelRoot;
    private readonly C3ModelLoader _loader;
    /// <summary>
    /// Keyed by full path, ignoring case. Null entries record files that were missing or failed to
    /// prepare, so they are not read again.
    /// </summary>
    private readonly Dictionary<string, PreparedCharacterModelData?> _files = new(StringComparer.OrdinalIgnoreCase);

    internal LegacyCharacterModelPreparation(string contentRoot, string modelRoot, C3ModelLoader loader) {
        _contentRoot = contentRoot; _modelRoot = modelRoot; _loader = loader;
    }

    internal PreparedCharacterModelData? Direct(int meshId) {
        foreach (string path in LegacyCharacterModelSelection.NumericPaths(meshId)) {
            PreparedCharacterModelData? result = LoadC3(path);
            if (result != null) return result;
        }
        if (meshId > 0 && meshId < 1000 && GameContentManager.IsInitialized) {
            // The pattern also matches longer ids and N folders: meshId 12 matches monster/12N and
            // monster/120. A 100.c3 file is preferred, otherwise the first match is used.
            List<string> matches = GameContentManager.EnumerateFiles($"Models/monster/{meshId}*/*.c3").ToList();
            if (matches.Count > 0) {
                string selected = matches.FirstOrDefault(path => path.EndsWith("/100.c3", StringComparison.OrdinalIgnoreCase)) ?? matches[0];
                // LoadC3 adds the "Models/" prefix back, so it is stripped here to avoid doubling
                // it.
                string relative = selected.StartsWith("Models/", StringComparison.OrdinalIgnoreCase) ? selected["Models/".Length..] : selected;
                return LoadC3(relative);
            }
        }
        return null;
    }

    private PreparedCharacterModelData? LoadC3(string path) {
        string normalized = path.Replace('\\', '/');
        string contentRelative = normalized.StartsWith("Models/", StringComparison.OrdinalIgnoreCase)
            ? normalized : "Models/" + normalized;
        PreparedCharacterModelData? result = null;
        if (GameContentManager.IsInitialized && GameContentManager.FileExists(contentRelative))
            result = Read(contentRelative);
        if (result == null) {
            string fullPath = Path.IsPathRooted(path) ? path : Path.Combine(_modelRoot, path);
            if (ContentFile.Exists(fullPath)) result = Read(fullPath);
        }
        // The key uses the caller's path as given, before slash normalization.
        result?.CacheKeys.Add("c3:" + path);
        return result;
    }

    internal PreparedModelData? DirectPath(string path) => LoadC3(path);

    internal PreparedCharacterModelData? Mapped(string key) {
        string[] variants = LegacyCharacterModelSelection.PathVariants(key).ToArray();
        foreach (string relative in variants) {
            string c3 = Path.ChangeExtension(relative, ".c3").Replace('\\', '/');
            string contentPath = "Models/" + c3;
            if (GameContentManager.IsInitialized && GameContentManager.FileExists(contentPath)) {
                if (Read(contentPath) is { } model) return Record(model, key);
            }
            string full = Path.IsPathRooted(c3) ? c3 : Path.Combine(_modelRoot, c3);
            if (ContentFile.Exists(full) && Read(full) is { } fileModel) return Record(fileModel, key);
        }
        // The second pass resolves against the content root instead of the model root, dropping a
        // leading "c3/".
        foreach (string relative in variants) {
            string c3 = Path.ChangeExtension(relative, ".c3").Replace('\\', '/');
            if (c3.StartsWith("c3/", StringComparison.OrdinalIgnoreCase)) c3 = c3[3..];
            string path = Path.Combine(_contentRoot, c3);
            if (ContentFile.Exists(path) && Read(path) is { } model) return Record(model, key);
        }
        return null;
    }

    private static PreparedCharacterModelData Record(PreparedCharacterModelData model, string key) { model.CacheKeys.Add(key); return model; }

    private PreparedCharacterModelData? Read(string path) {
        string full = Path.IsPathRooted(path) ? Path.GetFullPath(path) : Path.GetFullPath(Path.Combine(_contentRoot, path));
        if (_files.TryGetValue(full, out var cached)) return cached;
        byte[]? data;
        if (GameContentManager.IsInitialized) {
            string relative = Path.IsPathRooted(path) ? GameContentManager.GetRelativePath(path) : path;
            // A rooted path that stays rooted after conversion lies outside the content tree. It
            // is read straight from disk, without the size cap.
            data = Path.IsPathRooted(relative) ? ContentFile.ReadAllBytes(path) : GameContentManager.ReadFileForBackground(relative, MaxFileBytes);
        } else data = ContentFile.ReadAllBytes(full);
        var prepared = data is null ? null : _loader.PrepareCharacterBytes(data, full) is { } raw
            ? new PreparedCharacterModelData { Name = raw.Name, SourcePath = raw.SourcePath, Meshes = raw.Meshes, Skeleton = raw.Skeleton, Animations = raw.Animations }
            : null;
        _files.Add(full, prepared);
        return prepared;
    }
}
