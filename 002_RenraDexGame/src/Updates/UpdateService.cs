using RenraDex.Core;

namespace RenraDex.Game.Updates;

/// <summary>
/// Compares the installed content (Content/config/manifest.json) with the update feed's manifest
/// and lists what staging must download or delete.
/// </summary>
public static class UpdateService
{
    /// <summary>Set RENRADEX_SKIP_UPDATES=1 to start without checking for updates.</summary>
    public static readonly bool SKIP_UPDATES = Environment.GetEnvironmentVariable("RENRADEX_SKIP_UPDATES") == "1";

    /// <summary>The update feed's base address; FORGE_UPDATE_URL points it elsewhere.</summary>
    public static readonly string FeedBase =
        (Environment.GetEnvironmentVariable("FORGE_UPDATE_URL")?.TrimEnd('/') ?? "https://cdn.example/updates") + "/";

    private static readonly HttpClient _httpClient = UpdateHttpClient.Create(TimeSpan.FromSeconds(30));

    /// <summary>Fetches the remote manifest and lists the files and chunk sections that differ.</summary>
    public static async Task<UpdateResult> CheckForUpdatesAsync(string baseDir)
    {
        try
        {
            string json = await _httpClient.GetStringAsync(FeedBase + "manifest.json");
            var remote = UpdateManifest.LoadFromJson(json) ?? throw new InvalidDataException("Empty update manifest.");
            var local = UpdateManifest.LoadFromFile(Path.Combine(baseDir, UpdateTransaction.LocalManifest));
            return Compare(baseDir, local, remote);
        }
        catch (Exception ex)
        {
            LogFile.Error($"[UpdateService] Update check failed: {ex.Message}");
            return new UpdateResult { Status = UpdateStatus.Error, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// The work to go from the local manifest to the remote one: files that are new, changed or
    /// missing on disk, chunk sections whose hash changed, and files the remote no longer lists.
    /// </summary>
    public static UpdateResult Compare(string baseDir, UpdateManifest? local, UpdateManifest remote)
    {
        var result = new UpdateResult { RemoteVersion = remote.Version, RemoteManifest = remote };
        var localFiles = (local?.Files ?? new()).ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        foreach (var file in remote.Files)
        {
            bool same = localFiles.TryGetValue(file.Path, out var old)
                && string.Equals(old.Hash, file.Hash, StringComparison.OrdinalIgnoreCase)
                && File.Exists(Path.Combine(baseDir, file.Path));
            if (same) continue;
            result.FilesToUpdate.Add(file.Path);
            result.TotalDownloadSize += file.Size;
        }
        var remotePaths = new HashSet<string>(remote.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        result.FilesToDelete.AddRange(localFiles.Keys.Where(p => !remotePaths.Contains(p)));

        var localChunks = (local?.Chunks ?? new()).ToDictionary(c => c.Path, StringComparer.OrdinalIgnoreCase);
        foreach (var chunk in remote.Chunks)
        {
            localChunks.TryGetValue(chunk.Path, out var oldChunk);
            bool present = oldChunk != null && File.Exists(Path.Combine(baseDir, chunk.Path));
            foreach (var section in chunk.Sections)
            {
                var oldSection = present ? oldChunk!.Sections.FirstOrDefault(s => s.Index == section.Index) : null;
                if (oldSection != null && string.Equals(oldSection.Hash, section.Hash, StringComparison.OrdinalIgnoreCase))
                    continue;
                result.SectionsToUpdate.Add((chunk.Path, section.Index));
                result.TotalDownloadSize += section.Size;
            }
        }

        result.Status = result.FilesToUpdate.Count + result.SectionsToUpdate.Count + result.FilesToDelete.Count > 0
            ? UpdateStatus.UpdateAvailable : UpdateStatus.UpToDate;
        return result;
    }

    /// <summary>
    /// True when a file or chunk that the installed manifest (or, failing it, the remote one)
    /// lists is absent on disk, so the game has nothing to run on.
    /// </summary>
    public static bool IsBaseContentMissing(string baseDir, UpdateManifest? remote)
    {
        var manifest = UpdateManifest.LoadFromFile(Path.Combine(baseDir, UpdateTransaction.LocalManifest)) ?? remote;
        if (manifest == null) return false;
        return manifest.Files.Select(f => f.Path).Concat(manifest.Chunks.Select(c => c.Path))
            .Any(path => !File.Exists(Path.Combine(baseDir, path)));
    }
}
