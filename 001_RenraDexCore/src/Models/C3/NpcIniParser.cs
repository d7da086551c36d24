/*
 * Reads NPC ini text into NpcTypeDefinition objects keyed by the number in headers of the form
 * [NpcType<n>]. Each new number is stored as soon as its header is seen, so an NPC with no keys
 * still exists with default values. The key=value lines under a header then fill that NPC's
 * fields. The first section for a number wins and later duplicates are skipped. The dictionary
 * persists across Parse calls, and GetNpcType reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RenraDex.Core.Models.C3;

/// <summary>
/// Parsed Npc.ini definitions.
/// </summary>
public class NpcTypeDefinition
{
    public int TypeId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SimpleObjId { get; set; }
    public long StandByMotion { get; set; }
    public long BlazeMotion { get; set; }
    public long RestMotion { get; set; }
    public string Effect { get; set; } = "none";
    public int ASB { get; set; }
    public int ADB { get; set; }
    public int FixDir { get; set; }
}

/// <summary>
/// Parses ini/Npc.ini which defines NPC types.
/// </summary>
public class NpcIniParser
{
    private readonly Dictionary<int, NpcTypeDefinition> _npcTypes = new();

    public IReadOnlyDictionary<int, NpcTypeDefinition> NpcTypes => _npcTypes;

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
        NpcTypeDefinition? current = null;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#"))
                continue;

            // Only "[NpcType" headers count as sections. Other bracketed lines fall through to the
            // key logic, where a line without '=' is skipped, so they neither close the current
            // NPC nor open another.
            if (line.StartsWith("[NpcType") && line.EndsWith("]"))
            {
                // Index 8 skips "[NpcType", so "[NpcType102]" yields "102". A non-integer
                // remainder leaves current unchanged.
                var section = line[8..^1];
                if (int.TryParse(section, out int typeId))
                {
                    if (!_npcTypes.ContainsKey(typeId))
                    {
                        current = new NpcTypeDefinition { TypeId = typeId };
                        _npcTypes[typeId] = current;
                    }
                    else
                    {
                        // With current null, the guard below drops every key line until the next
                        // valid header, so the stored first definition is not altered.
                        current = null; // Duplicate section - skip
                    }
                }
                continue;
            }

            if (current == null) continue;

            var eqIdx = line.IndexOf('=');
            if (eqIdx <= 0) continue;

            var key = line[..eqIdx].Trim();
            var value = line[(eqIdx + 1)..].Trim();

            // Keys match without regard to case; unrecognized keys are ignored.
            switch (key.ToLowerInvariant())
            {
                case "name":
                    current.Name = value;
                    break;
                case "simpleobjid":
                    if (int.TryParse(value, out int objId))
                        current.SimpleObjId = objId;
                    break;
                case "standbymotion":
                    // Motion ids are parsed as long, so values beyond the int range are accepted.
                    if (long.TryParse(value, out long standBy))
                        current.StandByMotion = standBy;
                    break;
                case "blazemotion":
                    if (long.TryParse(value, out long blaze))
                        current.BlazeMotion = blaze;
                    break;
                case "restmotion":
                    if (long.TryParse(value, out long rest))
                        current.RestMotion = rest;
                    break;
                case "effect":
                    current.Effect = value;
                    break;
                case "asb":
                    if (int.TryParse(value, out int asb))
                        current.ASB = asb;
                    break;
                case "adb":
                    if (int.TryParse(value, out int adb))
                        current.ADB = adb;
                    break;
                case "fixdir":
                    if (int.TryParse(value, out int fixDir))
                        current.FixDir = fixDir;
                    break;
            }
        }
    }

    public NpcTypeDefinition? GetNpcType(int typeId)
    {
        return _npcTypes.TryGetValue(typeId, out var def) ? def : null;
    }
}
