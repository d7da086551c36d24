using System;
using System.Collections.Generic;
using System.IO;

namespace RenraDex.Core.Models.C3;

/// <summary>
/// Flying projectile definition from Flyingobj.ini.
/// Each type (e.g., 76.1050000) maps to a static SimpleObj for arrow/bullet rendering.
/// </summary>
public class FlyingObjDefinition
{
    public string SectionKey { get; set; } = "";
    public int SimpleObjId { get; set; }
    public string EffectIndex { get; set; } = "";
    public string FlyingSound { get; set; } = "";
    public string HitSound { get; set; } = "";
    public string TargetEffect { get; set; } = "";
}

/// <summary>
/// Parses ini/Flyingobj.ini.
/// Section keys are "WeaponType.FlyingTypeId" (e.g., "76.1050000").
/// </summary>
public class FlyingObjIniParser
{
    /// <summary>
    /// Keys are the raw section text, compared case-insensitively; a repeated header replaces the
    /// earlier entry.
    /// </summary>
    private readonly Dictionary<string, FlyingObjDefinition> _entries = new(StringComparer.OrdinalIgnoreCase);

    public int Count => _entries.Count;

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
        FlyingObjDefinition? current = null;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#"))
                continue;

            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                var section = line[1..^1];
                current = new FlyingObjDefinition { SectionKey = section };
                _entries[section] = current;
                continue;
            }

            if (current == null) continue;

            var parts = line.Split('=', 2);
            if (parts.Length != 2) continue;

            var key = parts[0].Trim();
            var value = parts[1].Trim();

            switch (key.ToLowerInvariant())
            {
                case "simpleobjid":
                    if (int.TryParse(value, out int objId))
                        current.SimpleObjId = objId;
                    break;
                case "effectindex":
                    // The literal "NULL" is stored as an empty string; the comparison is
                    // case-sensitive, so "null" is kept as text.
                    current.EffectIndex = value == "NULL" ? "" : value;
                    break;
                case "flyingsound":
                    current.FlyingSound = value == "NULL" ? "" : value;
                    break;
                case "hitsound":
                    current.HitSound = value == "NULL" ? "" : value;
                    break;
                case "targeteffect":
                    current.TargetEffect = value == "NULL" ? "" : value;
                    break;
            }
        }
    }

    /// <summary>
    /// Look up by full section key, e.g., "76.1050000".
    /// </summary>
    public FlyingObjDefinition? GetFlyingObj(string key)
    {
        return _entries.GetValueOrDefault(key);
    }

    /// <summary>
    /// Look up by weapon item type and flying type id.
    /// If exact match fails, falls back to the weapon type with its last digit set to 9,
    /// then to the "999999" default entry.
    /// </summary>
    public FlyingObjDefinition? GetFlyingObj(uint weaponType, int flyingTypeId = 1050000)
    {
        // Both parts are formatted as plain decimal integers, so the section must match exactly,
        // e.g. weapon 421003 with the default id gives "421003.1050000".
        var key = $"{weaponType}.{flyingTypeId}";
        if (_entries.TryGetValue(key, out var def))
            return def;

        // Fallback: replace the last digit with 9
        // e.g., 421003 → 421009, 420508 → 420509
        var fallbackWeapon = (weaponType / 10) * 10 + 9;
        // Skipped when the weapon type already ends in 9, since the key would repeat the first
        // lookup.
        if (fallbackWeapon != weaponType)
        {
            key = $"{fallbackWeapon}.{flyingTypeId}";
            if (_entries.TryGetValue(key, out def))
                return def;
        }

        // Final fallback: "unknown weapon" default
        key = $"999999.{flyingTypeId}";
        // Returns null when even the default entry is absent.
        return _entries.GetValueOrDefault(key);
    }
}
