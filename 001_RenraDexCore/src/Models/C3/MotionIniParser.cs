using System;
using System.IO;
using System.Collections.Generic;
using RenraDex.Core.Content;

namespace RenraDex.Core.Models.C3;

/// <summary>
/// Parser for Motion.ini file that contains the mapping of motion/action IDs to animation file paths
/// </summary>
public class MotionIniParser
{
    public Dictionary<int, string> MotionPaths { get; } = new();

    /// <summary>
    /// Load and parse Motion.ini file
    /// </summary>
    public void Parse(string filePath)
    {
        // A missing file leaves MotionPaths unchanged.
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
                MotionPaths[id] = parts[1].Trim();
            }
        }
    }

    /// <summary>
    /// Load and parse Motion.ini from stream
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
                MotionPaths[id] = parts[1].Trim();
            }
        }
    }

    /// <summary>
    /// Get motion path for a given ID
    /// </summary>
    public string? GetMotionPath(int motionId)
    {
        return MotionPaths.TryGetValue(motionId, out var path) ? path : null;
    }

    /// <summary>
    /// Build motion ID from class type, weapon type, and action ID
    /// Format: classtype * 1000000 + weapontype * 1000 + actionid
    /// </summary>
    public static int BuildMotionId(int classType, int weaponType, int actionId)
    {
        // Round-trips through ParseMotionId only when actionId is between 0 and 999 and weaponType
        // between 0 and 999. For example, (2, 410, 100) gives 2410100. Ids past int.MaxValue
        // (classType above 2146) overflow without an error.
        return classType * 1000000 + weaponType * 1000 + actionId;
    }

    /// <summary>
    /// Parse motion ID into components
    /// </summary>
    public static (int ClassType, int WeaponType, int ActionId) ParseMotionId(int motionId)
    {
        // Integer division reverses BuildMotionId. For example, 2410100 gives (2, 410, 100). A
        // negative id yields negative parts, because C# division and remainder truncate toward
        // zero.
        int classType = motionId / 1000000;
        int remainder = motionId % 1000000;
        int weaponType = remainder / 1000;
        int actionId = remainder % 1000;
        return (classType, weaponType, actionId);
    }
}
