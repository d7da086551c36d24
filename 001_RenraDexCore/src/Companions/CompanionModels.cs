/*
 * Companion data exchanged with the server: a preference set that filters automatic actions by
 * command and category bits and by item-id lists, plus status and skill records holding plain
 * values. Preferences round-trip through JSON, and Restore returns defaults when the text is
 * malformed JSON or parses into preferences that fail IsValid.
 */
using System;
using System.Linq;
using System.Text.Json;
namespace RenraDex.Core.Companions;
/// <summary>Validated automatic-action settings.</summary>
public sealed class CompanionPreferences
{
    /// <summary>
    /// Defaults enable all four command bits and all five category bits; empty include and exclude
    /// lists apply no item filter.
    /// </summary>
    public byte Commands { get; set; } = 0b1111; public byte Categories { get; set; } = 0b11111; public uint[] Include { get; set; } = Array.Empty<uint>(); public uint[] Exclude { get; set; } = Array.Empty<uint>();
    /// <summary>
    /// Both bit sets must fit those widths, each list must be non-null with at most 16 ids, and no
    /// id may be zero; Categories 0b100000 (32) fails.
    /// </summary>
    public bool IsValid => Commands <= 0b1111 && Categories <= 0b11111 && Include != null && Exclude != null && Include.Length <= 16 && Exclude.Length <= 16 && Include.All(id => id != 0) && Exclude.All(id => id != 0);
    /// <summary>
    /// The category bit must be enabled, and category 1 then skips the item lists. Otherwise
    /// excluded ids are refused and a non-empty include list acts as an allow-list: Include {5},
    /// category 2 enabled, item 7 gives false.
    /// </summary>
    public bool Allows(uint itemId, byte category) => (Categories & category) != 0 && (category == 1 || (!Exclude.Contains(itemId) && (Include.Length == 0 || Include.Contains(itemId))));
    /// <summary>
    /// Both arrays are cloned, so editing the copy's lists leaves this instance's arrays untouched.
    /// </summary>
    public CompanionPreferences Copy() => new() { Commands = Commands, Categories = Categories, Include = (uint[])Include.Clone(), Exclude = (uint[])Exclude.Clone() };
    public string Serialize() => JsonSerializer.Serialize(this);
    public static CompanionPreferences Restore(string value) { try { var p=JsonSerializer.Deserialize<CompanionPreferences>(value??""); if(p?.IsValid==true) return p; } catch(JsonException){} return new(); }
}
/// <summary>Presentation-safe server response.</summary>
public sealed class CompanionStatusSnapshot
{
    public uint UID { get; set; } public uint OwnerUID { get; set; } public ushort Level { get; set; } public byte Bond { get; set; } public byte Mood { get; set; } public byte Behavior { get; set; } public byte ActiveCommands { get; set; }
    public uint Health { get; set; } public uint MaxHealth { get; set; } public ushort MinAttack { get; set; } public ushort MaxAttack { get; set; } public uint Defense { get; set; } public uint MagicDefense { get; set; }
    public string Name { get; set; } = ""; public CompanionPreferences Preferences { get; set; } = new(); public CompanionSkillStatus[] Skills { get; set; } = Array.Empty<CompanionSkillStatus>();
}
/// <summary>Known learned skill.</summary>
public sealed class CompanionSkillStatus
{
    public string Name { get; set; } = ""; public byte Id { get; set; } public byte RequiredBond { get; set; } public byte CooldownPercent { get; set; } public ushort CooldownSeconds { get; set; }
    public byte Effect { get; set; } public byte Target { get; set; } public int Value { get; set; } public ushort DurationSeconds { get; set; }
}
