/*
 * Turns the lines of an effect ini into EffectDefinition objects stored in Effects by section
 * name. Both Parse overloads gather the lines and hand them to ParseLines, which walks them once.
 * Each bracketed header opens a new definition, and the key=value lines after it fill that
 * definition. Keys ending in a number fill the layer at that index; the other keys set
 * whole-effect fields. Effects is never cleared, so repeated Parse calls add to it, and a repeated
 * name replaces the earlier entry. The GetEffect overloads and GetAllEffectNames read that same
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;

namespace RenraDex.Core.Models.C3;

/// <summary>
/// Parses ini/Effect.ini which defines combat/skill effects.
/// Each [section_name] contains layers of: EffectId, ASB, ADB, TextureId, Amount, Delay, LoopTime, FrameInterval, LoopInterval, OffsetX/Y/Z, ColorEnable, Lev, Billboard, Scale
/// </summary>
public class EffectIniParser
{
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so "Fire" and "FIRE" name the same effect and GetEffect
    /// matches either.
    /// </summary>
    public Dictionary<string, EffectDefinition> Effects { get; } = new(StringComparer.OrdinalIgnoreCase);

    public void Parse(string filePath)
    {
        // When the content layer reports no such file, Parse returns and Effects stays as it was.
        if (!Content.ContentFile.Exists(filePath)) return;
        ParseLines(Content.ContentFile.ReadAllLines(filePath));
    }

    public void Parse(Stream stream)
    {
        // Disposing the reader also disposes the stream, so the caller cannot reuse the stream
        // afterwards.
        using var reader = new StreamReader(stream);
        var lines = new List<string>();
        string? line;
        while ((line = reader.ReadLine()) != null) lines.Add(line);
        ParseLines(lines.ToArray());
    }

    private void ParseLines(string[] lines)
    {
        EffectDefinition? currentEffect = null;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#"))
                continue;

            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                // Strips the brackets, so "[Hit01]" gives "Hit01"; spaces inside the brackets are
                // kept in the name.
                var section = line[1..^1];
                currentEffect = new EffectDefinition { EffectId = section };
                Effects[section] = currentEffect;
                continue;
            }

            // Key lines seen before the first header have no effect to attach to and are dropped.
            if (currentEffect == null) continue;

            // Splitting at the first '=' keeps any later '=' in the value; a line without '='
            // yields one part and is skipped.
            var parts = line.Split('=', 2);
            if (parts.Length != 2) continue;

            var key = parts[0].Trim();
            var value = parts[1].Trim();

            // Amount pads Layers up to that count but never removes layers. If a value here or in
            // the other whole-effect branches fails to parse, the condition is false and the line
            // falls through every remaining branch unmatched, so the field keeps its default.
            if (key == "Amount" && int.TryParse(value, out int amount))
            {
                currentEffect.Amount = amount;
                while (currentEffect.Layers.Count < amount)
                    currentEffect.Layers.Add(new EffectLayer());
            }
            else if (key.StartsWith("EffectId") && int.TryParse(key[8..], out int idx))
            {
                // The digits after the prefix give the layer index. "EffectId2=7" grows Layers to
                // three entries and sets layer 2's EffectMeshId to 7, even if Amount is smaller or
                // comes later in the section.
                EnsureLayer(currentEffect, idx);
                if (int.TryParse(value, out int effectId))
                    currentEffect.Layers[idx].EffectMeshId = effectId;
            }
            else if (key.StartsWith("TextureId") && int.TryParse(key[9..], out int texIdx))
            {
                EnsureLayer(currentEffect, texIdx);
                if (int.TryParse(value, out int texId))
                    currentEffect.Layers[texIdx].TextureId = texId;
            }
            else if (key.StartsWith("ASB") && int.TryParse(key[3..], out int asbIdx))
            {
                EnsureLayer(currentEffect, asbIdx);
                // The integer is cast straight to BlendMode, so a number with no named member is
                // stored as that number.
                if (int.TryParse(value, out int asb))
                    currentEffect.Layers[asbIdx].SourceBlend = (BlendMode)asb;
            }
            else if (key.StartsWith("ADB") && int.TryParse(key[3..], out int adbIdx))
            {
                EnsureLayer(currentEffect, adbIdx);
                if (int.TryParse(value, out int adb))
                    currentEffect.Layers[adbIdx].DestBlend = (BlendMode)adb;
            }
            else if (key == "Delay" && int.TryParse(value, out int delay))
            {
                currentEffect.Delay = delay;
            }
            else if (key == "LoopTime" && int.TryParse(value, out int loopTime))
            {
                currentEffect.LoopTime = loopTime;
            }
            else if (key == "FrameInterval" && int.TryParse(value, out int frameInterval))
            {
                currentEffect.FrameInterval = frameInterval;
            }
            else if (key == "LoopInterval" && int.TryParse(value, out int loopInterval))
            {
                currentEffect.LoopInterval = loopInterval;
            }
            else if (key == "OffsetX" && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float ox))
            {
                // Vector3 is a value type, so each axis is set by building a new vector that
                // copies the other two components.
                currentEffect.Offset = new Vector3(ox, currentEffect.Offset.Y, currentEffect.Offset.Z);
            }
            else if (key == "OffsetY" && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float oy))
            {
                currentEffect.Offset = new Vector3(currentEffect.Offset.X, oy, currentEffect.Offset.Z);
            }
            else if (key == "OffsetZ" && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float oz))
            {
                currentEffect.Offset = new Vector3(currentEffect.Offset.X, currentEffect.Offset.Y, oz);
            }
            else if (key == "ColorEnable" && int.TryParse(value, out int colorEnable))
            {
                // Any nonzero integer enables color; only 0 disables it.
                currentEffect.ColorEnable = colorEnable != 0;
            }
            else if (key == "Lev" && int.TryParse(value, out int lev))
            {
                currentEffect.Level = lev;
            }
            else if (key == "Billboard" && int.TryParse(value, out int billboard))
            {
                currentEffect.Billboard = billboard != 0;
            }
            else if (key.StartsWith("Scale") && int.TryParse(key[5..], out int scaleIdx))
            {
                // Scale is read as an integer per layer, unlike the float offsets that apply to
                // the whole effect.
                EnsureLayer(currentEffect, scaleIdx);
                if (int.TryParse(value, out int scale))
                    currentEffect.Layers[scaleIdx].Scale = scale;
            }
        }
    }

    private void EnsureLayer(EffectDefinition def, int index)
    {
        // Appends empty layers until index is valid. With two layers and index 4, three layers are
        // added, giving five.
        while (def.Layers.Count <= index)
            def.Layers.Add(new EffectLayer());
    }

    public EffectDefinition? GetEffect(string effectId)
    {
        return Effects.TryGetValue(effectId, out var def) ? def : null;
    }

    /// <summary>
    /// The id is formatted as plain decimal text, so 1050 looks up section "1050"; a section named
    /// "01050" would not match.
    /// </summary>
    public EffectDefinition? GetEffect(int effectId) => GetEffect(effectId.ToString());

    /// <summary>
    /// Returns the dictionary's live key collection, which reflects later Parse calls rather than
    /// being a snapshot.
    /// </summary>
    public IReadOnlyCollection<string> GetAllEffectNames() => Effects.Keys;
}
