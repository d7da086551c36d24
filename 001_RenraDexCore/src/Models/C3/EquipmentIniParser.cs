/*
 * Reads equipment ini text into EquipmentDefinition objects keyed by the integer in each section
 * header. ParseLines walks the lines once. A header whose text parses as an integer starts a new
 * definition, which replaces any earlier one with the same id. Keys ending in a number fill the
 * EquipmentPart at that index, growing Parts as needed. Equipment persists across Parse calls, and
 * GetEquipment reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RenraDex.Core.Models.C3;

/// <summary>
/// Parsed Equipment.ini data.
/// </summary>
public class EquipmentIniParser
{
    public Dictionary<int, EquipmentDefinition> Equipment { get; } = new();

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
        EquipmentDefinition? currentEquip = null;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#"))
                continue;

            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                var section = line[1..^1];
                // A header whose text is not an integer creates nothing and leaves currentEquip
                // unchanged, so the keys under it are applied to the previously opened item.
                if (int.TryParse(section, out int equipId))
                {
                    currentEquip = new EquipmentDefinition { ItemId = equipId };
                    Equipment[equipId] = currentEquip;
                }
                continue;
            }

            if (currentEquip == null) continue;

            var parts = line.Split('=', 2);
            if (parts.Length != 2) continue;

            var key = parts[0].Trim();
            var value = parts[1].Trim();

            // Part sets the declared count, but Parts can still grow past it when an indexed key
            // names a higher index. Keys are matched case-sensitively, so "part" or "mesh0" are
            // ignored.
            if (key == "Part" && int.TryParse(value, out int partCount))
            {
                currentEquip.PartCount = partCount;
                // Ensure part list
                while (currentEquip.Parts.Count < partCount)
                    currentEquip.Parts.Add(new EquipmentPart());
            }
            else if (key.StartsWith("Mesh") && int.TryParse(key[4..], out int meshIdx))
            {
                // For "Mesh3=1200", key[4..] is "3", so Parts grows to at least four entries and
                // part 3 gets MeshId 1200. A value that isn't an integer still creates the part
                // but leaves MeshId unset.
                EnsurePart(currentEquip, meshIdx);
                if (int.TryParse(value, out int meshVal))
                    currentEquip.Parts[meshIdx].MeshId = meshVal;
            }
            else if (key.StartsWith("Texture") && int.TryParse(key[7..], out int texIdx))
            {
                EnsurePart(currentEquip, texIdx);
                if (int.TryParse(value, out int texVal))
                    currentEquip.Parts[texIdx].TextureId = texVal;
            }
            else if (key.StartsWith("MixTex") && int.TryParse(key[6..], out int mixTexIdx))
            {
                EnsurePart(currentEquip, mixTexIdx);
                if (int.TryParse(value, out int mixTexVal))
                    currentEquip.Parts[mixTexIdx].MixTextureId = mixTexVal;
            }
            else if (key.StartsWith("MixOpt") && int.TryParse(key[6..], out int mixOptIdx))
            {
                EnsurePart(currentEquip, mixOptIdx);
                if (int.TryParse(value, out int mixOptVal))
                    currentEquip.Parts[mixOptIdx].MixOption = mixOptVal;
            }
            else if (key.StartsWith("Asb") && int.TryParse(key[3..], out int asbIdx))
            {
                EnsurePart(currentEquip, asbIdx);
                // The integer is cast directly to BlendMode without being checked against the
                // named members.
                if (int.TryParse(value, out int asbVal))
                    currentEquip.Parts[asbIdx].SourceBlend = (BlendMode)asbVal;
            }
            else if (key.StartsWith("Adb") && int.TryParse(key[3..], out int adbIdx))
            {
                EnsurePart(currentEquip, adbIdx);
                if (int.TryParse(value, out int adbVal))
                    currentEquip.Parts[adbIdx].DestBlend = (BlendMode)adbVal;
            }
            else if (key.StartsWith("Material") && int.TryParse(key[8..], out int matIdx))
            {
                EnsurePart(currentEquip, matIdx);
                // Material is stored as the raw trimmed text, so an empty value replaces any
                // earlier material with an empty string.
                currentEquip.Parts[matIdx].Material = value;
            }
        }
    }

    private void EnsurePart(EquipmentDefinition def, int index)
    {
        // Adds blank parts until index is in range; for index 0 on an empty list, one part is
        // added.
        while (def.Parts.Count <= index)
            def.Parts.Add(new EquipmentPart());
    }

    public EquipmentDefinition? GetEquipment(int itemId)
    {
        return Equipment.TryGetValue(itemId, out var def) ? def : null;
    }
}
