/*
 * Reads monster ini text into MonsterTypeDefinition objects and indexes each one by its section
 * name and by its TypeId. ParseLines fills one pending definition from key=value lines. It commits
 * that definition only when the next header arrives or the lines run out, and only if its TypeId
 * ended up positive. Both indexes keep the first definition stored under a key, so later
 * duplicates, including those from another Parse call, never replace it. GetMonsterByName and
 * GetMonsterByTypeId read the two dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RenraDex.Core.Models.C3;

/// <summary>
/// Parsed Monster.ini definitions.
/// </summary>
public class MonsterTypeDefinition
{
    public int TypeId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SizeAdd { get; set; }
    /// <summary>
    /// These initializers are the values kept when a section omits the key or gives a non-integer:
    /// zoom 100, extra experience 100, born effect "MBStandard" and born sound "none". The other
    /// integers default to 0.
    /// </summary>
    public int ZoomPercent { get; set; } = 100;
    public int MaxLife { get; set; }
    public int Level { get; set; }
    public int BornAction { get; set; }
    public int ActResCtrl { get; set; }
    public int ASB { get; set; }
    public int ADB { get; set; }
    public int BodyType { get; set; }
    public int AntiType { get; set; }
    public int Armet { get; set; }
    public int ArmetColor { get; set; }
    public int RWeapon { get; set; }
    public int LWeapon { get; set; }
    public int LWeaponColor { get; set; }
    public int Misc { get; set; }
    public int Mount { get; set; }
    public int BattleLev { get; set; }
    public string BornEffect { get; set; } = "MBStandard";
    public int StcType { get; set; }
    public string BornSound { get; set; } = "none";
    public int ExtraExp { get; set; } = 100;
}

/// <summary>
/// Parses ini/Monster.ini which defines monster types.
/// </summary>
public class MonsterIniParser
{
    /// <summary>
    /// Uses the default string comparer, so name lookups are case-sensitive, unlike the keys inside
    /// a section.
    /// </summary>
    private readonly Dictionary<string, MonsterTypeDefinition> _monstersByName = new();
    private readonly Dictionary<int, MonsterTypeDefinition> _monstersByTypeId = new();

    /// <summary>
    /// Read-only views over the live dictionaries, so they reflect any later Parse call.
    /// </summary>
    public IReadOnlyDictionary<string, MonsterTypeDefinition> MonstersByName => _monstersByName;
    public IReadOnlyDictionary<int, MonsterTypeDefinition> MonstersByTypeId => _monstersByTypeId;

    public void Parse(string filePath)
    {
        // When the content layer reports the file missing, nothing is parsed and both indexes stay
        // as they were.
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
        MonsterTypeDefinition? current = null;
        string? currentSectionName = null;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#"))
                continue;

            // Section headers are monster names like [菌菇工匠Lv32]
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                // Save previous monster
                if (current != null && currentSectionName != null && current.TypeId > 0)
                {
                    // The ContainsKey guards make the first occurrence win. If two sections both
                    // set TypeId=5, the second is reachable only by its own name, and only if that
                    // name has not been stored before.
                    if (!_monstersByName.ContainsKey(currentSectionName))
                        _monstersByName[currentSectionName] = current;
                    if (!_monstersByTypeId.ContainsKey(current.TypeId))
                        _monstersByTypeId[current.TypeId] = current;
                }

                // The new definition starts with the header text as its Name and is not stored
                // yet; it joins the indexes only when it is committed.
                currentSectionName = line[1..^1];
                current = new MonsterTypeDefinition { Name = currentSectionName };
                continue;
            }

            // Lines before the first header are dropped.
            if (current == null) continue;

            var eqIdx = line.IndexOf('=');
            // An eqIdx of -1 (no '=') or 0 (empty key) skips the line. Cutting at the first '='
            // keeps any later '=' in the value.
            if (eqIdx <= 0) continue;

            var key = line[..eqIdx].Trim();
            var value = line[(eqIdx + 1)..].Trim();

            // Keys are lowercased first, so "TypeId", "TYPEID" and "typeid" all match; unknown
            // keys are ignored.
            switch (key.ToLowerInvariant())
            {
                case "typeid":
                    // A missing or non-integer TypeId leaves the value at 0, which keeps the
                    // section out of both indexes.
                    if (int.TryParse(value, out int typeId))
                        current.TypeId = typeId;
                    break;
                case "sizeadd":
                    if (int.TryParse(value, out int sizeAdd))
                        current.SizeAdd = sizeAdd;
                    break;
                case "zoompercent":
                    if (int.TryParse(value, out int zoom))
                        current.ZoomPercent = zoom;
                    break;
                case "maxlife":
                    if (int.TryParse(value, out int maxLife))
                        current.MaxLife = maxLife;
                    break;
                case "level":
                    if (int.TryParse(value, out int level))
                        current.Level = level;
                    break;
                case "bornaction":
                    if (int.TryParse(value, out int bornAction))
                        current.BornAction = bornAction;
                    break;
                case "borneffect":
                    // Text fields take the value as it is, so an empty value replaces the default
                    // with an empty string.
                    current.BornEffect = value;
                    break;
                case "bornsound":
                    current.BornSound = value;
                    break;
                case "actresctrl":
                    if (int.TryParse(value, out int actRes))
                        current.ActResCtrl = actRes;
                    break;
                case "asb":
                    if (int.TryParse(value, out int asb))
                        current.ASB = asb;
                    break;
                case "adb":
                    if (int.TryParse(value, out int adb))
                        current.ADB = adb;
                    break;
                case "bodytype":
                    if (int.TryParse(value, out int bodyType))
                        current.BodyType = bodyType;
                    break;
                case "antitype":
                    if (int.TryParse(value, out int antiType))
                        current.AntiType = antiType;
                    break;
                case "armet":
                    if (int.TryParse(value, out int armet))
                        current.Armet = armet;
                    break;
                case "armetcolor":
                    if (int.TryParse(value, out int armetColor))
                        current.ArmetColor = armetColor;
                    break;
                case "rweapon":
                    if (int.TryParse(value, out int rWeapon))
                        current.RWeapon = rWeapon;
                    break;
                case "lweapon":
                    if (int.TryParse(value, out int lWeapon))
                        current.LWeapon = lWeapon;
                    break;
                case "lweaponcolor":
                    if (int.TryParse(value, out int lWeaponColor))
                        current.LWeaponColor = lWeaponColor;
                    break;
                case "misc":
                    if (int.TryParse(value, out int misc))
                        current.Misc = misc;
                    break;
                case "mount":
                    if (int.TryParse(value, out int mount))
                        current.Mount = mount;
                    break;
                case "battlelev":
                    if (int.TryParse(value, out int battleLev))
                        current.BattleLev = battleLev;
                    break;
                case "extraexp":
                    if (int.TryParse(value, out int extraExp))
                        current.ExtraExp = extraExp;
                    break;
                case "stctype":
                    if (int.TryParse(value, out int stcType))
                        current.StcType = stcType;
                    break;
            }
        }

        // Save last monster
        if (current != null && currentSectionName != null && current.TypeId > 0)
        {
            // Without this final commit the last section would be lost, because commits otherwise
            // happen only when a following header is read.
            if (!_monstersByName.ContainsKey(currentSectionName))
                _monstersByName[currentSectionName] = current;
            if (!_monstersByTypeId.ContainsKey(current.TypeId))
                _monstersByTypeId[current.TypeId] = current;
        }
    }

    public MonsterTypeDefinition? GetMonsterByName(string name)
    {
        // Returns null for unknown names; matching is exact, including case.
        return _monstersByName.TryGetValue(name, out var def) ? def : null;
    }

    public MonsterTypeDefinition? GetMonsterByTypeId(int typeId)
    {
        return _monstersByTypeId.TryGetValue(typeId, out var def) ? def : null;
    }
}
