/*
 * Reads SimpleObj ini text into SimpleObjDefinition objects keyed by the number in [ObjIDType<n>]
 * headers, each holding a list of mesh and texture parts. ParseLines opens a definition for each
 * matching header, replacing any earlier one with that number. Part<n> and Texture<n> keys fill
 * the part at index n, growing Parts as needed. Objects persists across Parse calls, and GetObject
 * reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace RenraDex.Core.Models.C3;

/// <summary>
/// Parsed SimpleObj.ini definitions for static objects (trees, buildings, decorations).
/// </summary>
public class SimpleObjDefinition
{
    public int LookfaceId { get; set; }
    public List<SimpleObjPart> Parts { get; } = new();
    /// <summary>
    /// Holds the declared count from PartAmount; Parts may hold more entries when an indexed key
    /// names a higher index.
    /// </summary>
    public int PartAmount { get; set; }
}

public class SimpleObjPart
{
    public int MeshId { get; set; }
    public int TextureId { get; set; }
}

public class SimpleObjIniParser
{
    public Dictionary<int, SimpleObjDefinition> Objects { get; } = new();

    public void Parse(string filePath)
    {
        if (!Content.ContentFile.Exists(filePath)) return;
        ParseLines(Content.ContentFile.ReadAllLines(filePath));
    }

    public void Parse(Stream stream)
    {
        using var reader = new StreamReader(stream);
        var lines = new List<string>();
        string? line;
        while ((line = reader.ReadLine()) != null) lines.Add(line);
        ParseLines(lines.ToArray());
    }

    private void ParseLines(string[] lines)
    {
        SimpleObjDefinition? current = null;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#"))
                continue;

            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                var section = line[1..^1];
                // The prefix test ignores case, and section[9..] takes what follows the
                // nine-character prefix, so "ObjIDType305" gives 305. Other headers leave current
                // unchanged.
                if (section.StartsWith("ObjIDType", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(section[9..], out int lookface))
                {
                    current = new SimpleObjDefinition { LookfaceId = lookface };
                    Objects[lookface] = current;
                }
                continue;
            }

            if (current == null) continue;

            var parts = line.Split('=', 2);
            if (parts.Length != 2) continue;

            var key = parts[0].Trim();
            var value = parts[1].Trim();

            // PartAmount must be tested before the "Part" prefix, because it also starts with
            // "Part". If its value fails to parse, the line falls to that branch, where "Amount"
            // is not an index, and is ignored.
            if (key == "PartAmount" && int.TryParse(value, out int partAmount))
            {
                current.PartAmount = partAmount;
                while (current.Parts.Count < partAmount)
                    current.Parts.Add(new SimpleObjPart());
            }
            else if (key.StartsWith("Part") && int.TryParse(key[4..], out int idx))
            {
                EnsurePart(current, idx);
                if (int.TryParse(value, out int meshId))
                    current.Parts[idx].MeshId = meshId;
            }
            else if (key.StartsWith("Texture") && int.TryParse(key[7..], out int texIdx))
            {
                EnsurePart(current, texIdx);
                if (int.TryParse(value, out int texId))
                    current.Parts[texIdx].TextureId = texId;
            }
        }
    }

    private void EnsurePart(SimpleObjDefinition def, int index)
    {
        // Adds blank parts until index is valid, so a Texture3 key that comes before Part3 still
        // has a slot.
        while (def.Parts.Count <= index)
            def.Parts.Add(new SimpleObjPart());
    }

    public SimpleObjDefinition? GetObject(int lookfaceId)
    {
        return Objects.TryGetValue(lookfaceId, out var def) ? def : null;
    }
}
