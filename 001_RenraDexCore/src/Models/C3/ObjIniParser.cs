using System;
using System.IO;
using System.Collections.Generic;
using RenraDex.Core.Content;

namespace RenraDex.Core.Models.C3;

/// <summary>
/// Parser for obj.ini file that contains the mapping of object IDs to file paths
/// </summary>
public class ObjIniParser
{
    public Dictionary<int, string> MeshPaths { get; } = new();

    /// <summary>
    /// Load and parse obj.ini file
    /// </summary>
    public void Parse(string filePath)
    {
        // A missing file is not an error; the map is simply left as it was.
        if (!ContentFile.Exists(filePath))
            return;

        var lines = ContentFile.ReadAllLines(filePath);
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(";") || trimmed.StartsWith("#"))
                continue;

            // The limit of 2 keeps any further '=' inside the path.
            var parts = trimmed.Split('=', 2);
            if (parts.Length == 2 && int.TryParse(parts[0].Trim(), out int id))
            {
                MeshPaths[id] = parts[1].Trim();
            }
        }
    }

    /// <summary>
    /// Load and parse obj.ini from stream
    /// </summary>
    public void Parse(Stream stream)
    {
        // Disposing the reader also closes the caller's stream.
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            var trimmed = line.Trim();
            if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(";") || trimmed.StartsWith("#"))
                continue;

            var parts = trimmed.Split('=', 2);
            if (parts.Length == 2 && int.TryParse(parts[0].Trim(), out int id))
            {
                MeshPaths[id] = parts[1].Trim();
            }
        }
    }

    /// <summary>
    /// Get mesh path for a given ID
    /// </summary>
    public string? GetMeshPath(int meshId)
    {
        // Returns null for an unknown id.
        return MeshPaths.TryGetValue(meshId, out var path) ? path : null;
    }
}
