using System;
using System.IO;
using System.Collections.Generic;
using RenraDex.Core.Content;

namespace RenraDex.Core.Models.C3;

/// <summary>
/// Parser for Texture.ini file that contains the mapping of texture IDs to file paths
/// </summary>
public class TextureIniParser
{
    public Dictionary<int, string> TexturePaths { get; } = new();

    /// <summary>
    /// Load and parse Texture.ini file
    /// </summary>
    public void Parse(string filePath)
    {
        // A missing file leaves TexturePaths unchanged, with no exception.
        if (!ContentFile.Exists(filePath))
            return;

        var lines = ContentFile.ReadAllLines(filePath);
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(";") || trimmed.StartsWith("#"))
                continue;

            // Splits on the first '=' only, so the value may itself contain '='.
            var parts = trimmed.Split('=', 2);
            if (parts.Length == 2 && int.TryParse(parts[0].Trim(), out int id))
            {
                TexturePaths[id] = parts[1].Trim();
            }
        }
    }

    /// <summary>
    /// Load and parse Texture.ini from stream
    /// </summary>
    public void Parse(Stream stream)
    {
        // The caller's stream is closed when parsing ends.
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
                TexturePaths[id] = parts[1].Trim();
            }
        }
    }

    /// <summary>
    /// Get texture path for a given ID
    /// </summary>
    public string? GetTexturePath(int textureId)
    {
        // Returns null when the id is absent.
        return TexturePaths.TryGetValue(textureId, out var path) ? path : null;
    }
}
