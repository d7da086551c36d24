// Stand-in for the update CDN: publishes a folder. files/ becomes the game updater's manifest
// (UpdateManifest: version, sha256 per file) and its payloads by path or by hash; *.nupkg files in
// the folder become Velopack's release feed (releases.{channel}.json) and its packages.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace RenraDex.Stubs.HttpServices;

/// <summary>Answers the update feed's requests from the published folder.</summary>
public static class UpdateFeed
{
    /// <summary>The manifest of everything under files/, with version.txt as its version.</summary>
    public static IResult Manifest(string folder)
    {
        string files = Path.Combine(folder, "files");
        string versionFile = Path.Combine(folder, "version.txt");
        var entries = Directory.Exists(files)
            ? Directory.EnumerateFiles(files, "*", SearchOption.AllDirectories).Order().Select(path => new
            {
                path = Path.GetRelativePath(files, path).Replace('\\', '/'),
                hash = Hash(path),
                size = new FileInfo(path).Length,
            }).ToList<object>()
            : [];
        return Results.Json(new
        {
            version = System.IO.File.Exists(versionFile) ? System.IO.File.ReadAllText(versionFile).Trim() : "0",
            hash_algorithm = "sha256",
            files = entries,
            chunks = Array.Empty<object>(),
            section_size = 0,
        });
    }

    /// <summary>A published file by its path under files/.</summary>
    public static IResult File(string folder, string path)
    {
        string root = Path.GetFullPath(Path.Combine(folder, "files"));
        string full = Path.GetFullPath(Path.Combine(root, path));
        return full.StartsWith(root + Path.DirectorySeparatorChar) && System.IO.File.Exists(full)
            ? Results.File(full, "application/octet-stream")
            : Results.NotFound();
    }

    /// <summary>A published file by its SHA-256.</summary>
    public static IResult Blob(string folder, string hash)
    {
        string files = Path.Combine(folder, "files");
        var match = Directory.Exists(files)
            ? Directory.EnumerateFiles(files, "*", SearchOption.AllDirectories).FirstOrDefault(p => string.Equals(Hash(p), hash, StringComparison.OrdinalIgnoreCase))
            : null;
        return match != null ? Results.File(match, "application/octet-stream") : Results.NotFound();
    }

    /// <summary>Velopack's feed: every package in the folder whose nuspec names this channel (or none).</summary>
    public static IResult VelopackReleases(string folder, string channel)
    {
        var assets = new List<object>();
        foreach (var path in Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.nupkg") : [])
        {
            using var zip = ZipFile.OpenRead(path);
            var nuspec = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase));
            if (nuspec == null)
                continue;
            using var stream = nuspec.Open();
            var metadata = XDocument.Load(stream).Descendants().Where(e => e.Parent?.Name.LocalName == "metadata")
                .ToDictionary(e => e.Name.LocalName, e => e.Value);
            if (metadata.TryGetValue("channel", out var own) && own != channel)
                continue;
            string name = Path.GetFileName(path);
            assets.Add(new
            {
                PackageId = metadata.GetValueOrDefault("id", ""),
                Version = metadata.GetValueOrDefault("version", ""),
                Type = name.EndsWith("-delta.nupkg", StringComparison.OrdinalIgnoreCase) ? "Delta" : "Full",
                FileName = name,
                SHA1 = Convert.ToHexString(SHA1.HashData(System.IO.File.ReadAllBytes(path))),
                SHA256 = Hash(path),
                Size = new FileInfo(path).Length,
                NotesMarkdown = metadata.GetValueOrDefault("releaseNotes", ""),
            });
        }
        // Velopack's feed names its members in PascalCase; the default policy would lower them.
        return Results.Json(new { Assets = assets }, new System.Text.Json.JsonSerializerOptions());
    }

    /// <summary>A package of the feed.</summary>
    public static IResult Package(string folder, string name)
    {
        string path = Path.Combine(folder, Path.GetFileName(name));
        return System.IO.File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
    }

    private static string Hash(string path)
    {
        using var stream = System.IO.File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
