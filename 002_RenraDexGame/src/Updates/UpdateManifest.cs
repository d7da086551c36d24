/*
 * JSON model of an update manifest: whole files with path, hash and size, and chunks split into
 * indexed sections with offset, size and hash, plus layout and migration settings. The loaders
 * return the deserialized manifest with its own Content/config/manifest.json entry removed from
 * Files, or null for a missing file.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenraDex.Game.Updates;

public class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("hash_algorithm")]
    public string HashAlgorithm { get; set; } = "sha256";

    [JsonPropertyName("files")]
    public List<ManifestFile> Files { get; set; } = new();

    [JsonPropertyName("chunks")]
    public List<ManifestChunk> Chunks { get; set; } = new();

    /// <summary>
    /// Stays 0 when the key is absent.
    /// </summary>
    [JsonPropertyName("section_size")]
    public long SectionSize { get; set; }


    /// <summary>
    /// Compared with "sha256-v1" when payload URLs are built; any other value, or none, selects the
    /// legacy path form.
    /// </summary>
    [JsonPropertyName("payload_layout")]
    public string PayloadLayout { get; set; }

    [JsonPropertyName("companion_migration")]
    public CompanionMigration CompanionMigration { get; set; }

    /// <summary>
    /// Loads a manifest and drops the <c>Content/config/manifest.json</c> entry from its file list.
    /// Used for both the cached local manifest and a downloaded remote one.
    /// </summary>
    public static UpdateManifest LoadFromJson(string json)
    {
        // Deserialize yields null for the JSON literal null, so the removal uses ?. and that null
        // is returned as is.
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(json);
        manifest?.Files.RemoveAll(f =>
            string.Equals(f.Path, "Content/config/manifest.json", System.StringComparison.OrdinalIgnoreCase));
        return manifest;
    }

    public static UpdateManifest LoadFromFile(string path)
    {
        // A missing file gives null rather than an exception.
        if (!File.Exists(path)) return null;
        return LoadFromJson(File.ReadAllText(path));
    }
}

public class ManifestFile
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("hash")]
    public string Hash { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }
}

public class ManifestChunk
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("hash")]
    public string Hash { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sections")]
    public List<ManifestSection> Sections { get; set; } = new();
}

public class ManifestSection
{
    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonPropertyName("offset")]
    public long Offset { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("hash")]
    public string Hash { get; set; } = "";
}

public sealed class CompanionMigration
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("models_chunk_hash")] public string ModelsChunkHash { get; set; } = "";
}
