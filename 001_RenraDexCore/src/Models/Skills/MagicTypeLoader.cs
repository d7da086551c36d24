/*
 * Reads a whitespace-delimited spell table, one spell level per line, into a PreparedCatalog. The
 * catalog is indexed both by spell ID and by a per-level key, and is then published as the current
 * catalog. Preparing and publishing are separate steps: PrepareContent can build a catalog, with a
 * cancellation token and possibly on another thread, while readers keep using the old one. Adopt
 * then swaps the reference in one volatile write. Each query reads CurrentCatalog once per call,
 * so its answer comes from a single snapshot. Clear swaps in an empty catalog, which makes
 * IsLoaded false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using RenraDex.Core.Content;

namespace RenraDex.Core.Models.Skills
{
    public static class MagicTypeLoader
    {
        private static PreparedCatalog _catalog = new PreparedCatalog();

        public static PreparedCatalog CurrentCatalog => Volatile.Read(ref _catalog);

        public static IReadOnlyDictionary<ushort, List<SpellData>> SpellsByID => CurrentCatalog.ById;

        public static IReadOnlyDictionary<uint, SpellData> SpellsByKey => CurrentCatalog.ByKey;

        public static bool IsLoaded => CurrentCatalog.Count > 0;

        /// <summary>
        /// Returns 0 and leaves the current catalog in place when ContentFile.ReadAllText yields
        /// null. Otherwise it returns the number of lines parsed, duplicates included.
        /// </summary>
        public static int Load(string filePath)
        {
            string content = ContentFile.ReadAllText(filePath);
            if (content == null)
            {
                LogFile.Write("[MagicTypeLoader] File not found: " + filePath);
                return 0;
            }
            return LoadFromContent(content, filePath);
        }

        public static int LoadFromContent(string content, string sourceName = "content")
        {
            PreparedCatalog prepared = PrepareContent(content, sourceName, default);
            Adopt(prepared);
            return prepared.Count;
        }

        /// <summary>
        /// Builds a fresh catalog without touching the published one. A line that throws while
        /// parsing is logged and skipped, so one bad row never aborts the table. Duplicate rows for
        /// the same key are both appended to the ID list and both counted, while ByKey keeps the
        /// last one.
        /// </summary>
        public static PreparedCatalog PrepareContent(string content, string sourceName = "content", CancellationToken cancellationToken = default)
        {
            var catalog = new PreparedCatalog { SourceName = sourceName };
            // Splitting on both CR and LF with empty entries removed handles LF and CRLF files
            // alike and drops blank lines.
            foreach (string line in content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("Amount="))
                    continue;

                try
                {
                    SpellData spell = ParseLine(line);
                    if (spell != null)
                    {
                        if (!catalog.ById.ContainsKey(spell.ID))
                            catalog.ById[spell.ID] = new List<SpellData>();
                        catalog.ById[spell.ID].Add(spell);
                        catalog.ByKey[spell.UniqueKey] = spell;
                        catalog.Count++;
                    }
                }
                catch (Exception ex)
                {
                    LogFile.Write("[MagicTypeLoader] Error parsing line: " + ex.Message);
                }
            }
            // Checked again after the loop, so a cancellation during the last line still throws
            // instead of returning a catalog the caller abandoned.
            cancellationToken.ThrowIfCancellationRequested();
            return catalog;
        }

        /// <summary>
        /// A reader on another thread sees either the whole old catalog or the whole new one, never
        /// a mix. Passing null throws before anything changes.
        /// </summary>
        public static void Adopt(PreparedCatalog prepared)
        {
            ArgumentNullException.ThrowIfNull(prepared, nameof(prepared));
            Volatile.Write(ref _catalog, prepared);
            LogFile.Write($"[MagicTypeLoader] Loaded {prepared.Count} spells from {prepared.SourceName}");
        }

        /// <summary>
        /// Maps columns by position. Rows with fewer than 30 tokens are rejected, and later columns
        /// default to 0 or an empty string when absent. Any exception returns null, which
        /// PrepareContent skips without logging.
        /// </summary>
        private static SpellData ParseLine(string line)
        {
            string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 30)
                return null;

            var spell = new SpellData();
            try
            {
                spell.ID = ParseUShort(parts, 0);
                // Cooldown comes from column 31, so a row of 30 or 31 tokens passes the length
                // check but gets Cooldown 0 from ParseUInt's range guard.
                spell.Cooldown = ParseUInt(parts, 31);
                spell.Type = (MagicSort)ParseByte(parts, 1);
                spell.Name = parts.Length > 2 ? parts[2] : string.Empty;
                spell.IsGroundTarget = ParseByte(parts, 3) == 1;
                spell.IsMultiTarget = ParseByte(parts, 4) == 1;
                spell.TargetType = ParseByte(parts, 6);
                spell.Level = ParseByte(parts, 7);
                spell.ManaCost = ParseUShort(parts, 8);
                spell.Power = ParseUInt(parts, 9);
                spell.BaseDamage = ParseUInt(parts, 10);
                spell.Range = ParseByte(parts, 14);
                spell.StatusEffect = ParseUInt(parts, 15);
                // Column 15 is read twice, as a uint for StatusEffect and as a signed long here. A
                // value of -5 therefore gives StatusEffect 0 but CatalogStatusValue -5.
                spell.CatalogStatusValue = parts.Length > 15 && long.TryParse(parts[15], NumberStyles.Integer, CultureInfo.InvariantCulture, out long statusValue) ? statusValue : 0L;
                spell.CatalogWeaponValue = ParseUInt(parts, 20);
                spell.AuthoredAction = ParseUInt(parts, 33);
                spell.RequiredProfession = ParseUInt(parts, 16);
                spell.NextLevelExp = ParseUInt(parts, 17);
                spell.RequiredLevel = ParseUShort(parts, 18);
                if (parts.Length > 19)
                    spell.StatusChance = ParseByte(parts, 19);
                if (parts.Length > 20)
                    spell.StatusPower = ParseByte(parts, 20);
                if (parts.Length > 21)
                    spell.StatusDuration = ParseUInt(parts, 21);
                if (parts.Length > 24)
                    spell.MaxTargets = ParseByte(parts, 24);
                if (parts.Length > 25)
                    spell.Width = ParseByte(parts, 25);
                if (parts.Length > 27)
                    spell.StaminaCost = ParseByte(parts, 27);
                if (parts.Length > 30)
                    spell.FloorAttribute = ParseUInt(parts, 30);
                // A token cannot hold spaces because rows are split on whitespace. Descriptions
                // therefore use '~' for spaces and '`' for apostrophes, so "Fire~Ball`s" becomes
                // "Fire Ball's".
                if (parts.Length > 34)
                    spell.ShortDescription = parts[34].Replace("~", " ").Replace("`", "'");
                if (parts.Length > 35)
                    spell.Description = parts[35].Replace("~", " ").Replace("`", "'");

                spell.EffectSlot36 = ParseReference(parts, 36);
                spell.EffectSlot38 = ParseReference(parts, 38);
                spell.SoundSlot37 = ParseReference(parts, 37);
                spell.SoundSlot39 = ParseReference(parts, 39);
                spell.SoundSlot42 = ParseReference(parts, 42);

                // These "NULL" checks are case-sensitive, unlike ParseReference. IntoneEffect
                // takes column 36 and falls back to column 38 when 36 is NULL.
                if (parts.Length > 36)
                    spell.IntoneEffect = parts[36] != "NULL" ? parts[36] : string.Empty;
                if (string.IsNullOrEmpty(spell.IntoneEffect) && parts.Length > 38 && parts[38] != "NULL")
                    spell.IntoneEffect = parts[38];
                if (parts.Length > 40)
                    spell.TargetDelayMs = ParseUInt(parts, 40);
                if (parts.Length > 41)
                    spell.EffectResource = parts[41] != "NULL" ? parts[41] : string.Empty;
                if (parts.Length > 42)
                    spell.SoundFile = parts[42] != "NULL" ? parts[42] : string.Empty;
                // Column 39 becomes the sound file only when column 42 gave nothing and the token
                // contains "sound" in any letter case.
                if (string.IsNullOrEmpty(spell.SoundFile) && parts.Length > 39 && parts[39] != "NULL" && parts[39].Contains("sound", StringComparison.OrdinalIgnoreCase))
                    spell.SoundFile = parts[39];
                if (parts.Length > 43)
                    spell.GroundEffect = parts[43] != "NULL" ? parts[43] : string.Empty;
                if (parts.Length > 44)
                    spell.TraceEffect = parts[44] != "NULL" ? parts[44] : string.Empty;
                if (parts.Length > 45)
                    spell.AutoLearn = ParseByte(parts, 45);
                if (parts.Length > 46)
                    spell.UseXp = ParseByte(parts, 46);
                if (parts.Length > 47)
                    spell.IsXpSkillFlag = ParseByte(parts, parts.Length - 1);

                bool isNeverPassive = spell.Type == MagicSort.ChargingVortex
                    || spell.ID is 10309 or 10470 or 11000 or 11005 or 11160 or 11170 or 11180 or 11200;

                // Example: an AttachStatus spell with TargetType 2 and BaseDamage 0 is passive.
                // With BaseDamage 120 it is not, unless its Power is 30000 or more.
                spell.IsPassive = !isNeverPassive
                    && (spell.Type == MagicSort.Perseverance
                        || spell.Power >= 30000u
                        || spell.Type == MagicSort.DispatchXp
                        || (spell.Type == MagicSort.AttachStatus && spell.TargetType == 2 && spell.BaseDamage == 0u));
                return spell;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing column and unparsable or out-of-range text both give 0, so "300" or "abc"
        /// yields 0. ParseUShort and ParseUInt follow the same rule.
        /// </summary>
        private static byte ParseByte(string[] parts, int index)
        {
            if (index >= parts.Length)
                return 0;
            return byte.TryParse(parts[index], out byte value) ? value : (byte)0;
        }

        private static string ParseReference(string[] parts, int index)
        {
            if (index >= parts.Length || parts[index].Equals("NULL", StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            return parts[index];
        }

        private static ushort ParseUShort(string[] parts, int index)
        {
            if (index >= parts.Length)
                return 0;
            return ushort.TryParse(parts[index], out ushort value) ? value : (ushort)0;
        }

        private static uint ParseUInt(string[] parts, int index)
        {
            if (index >= parts.Length)
                return 0u;
            return uint.TryParse(parts[index], out uint value) ? value : 0u;
        }

        public static SpellData GetSpell(ushort id, byte level)
        {
            // The key is ID times ten plus level, so ID 1000 at level 3 gives 10003. For any
            // ushort ID and byte level the uint result stays below 655606.
            uint key = id * 10u + level;
            return CurrentCatalog.ByKey.TryGetValue(key, out SpellData spell) ? spell : null;
        }

        public static List<SpellData> GetSpellLevels(ushort id)
        {
            return CurrentCatalog.ById.TryGetValue(id, out List<SpellData> levels) ? levels : null;
        }

        public static SpellData GetHighestLevel(ushort id)
        {
            if (!CurrentCatalog.ById.TryGetValue(id, out List<SpellData> levels) || levels.Count == 0)
                return null;
            // The sort is stable, so when two entries share the top level, the one that came first
            // in the file wins.
            return levels.OrderByDescending(s => s.Level).First();
        }

        public static IEnumerable<SpellData> GetAttackSpells()
        {
            return CurrentCatalog.ByKey.Values.Where(s => s.IsAttackSpell);
        }

        public static IEnumerable<SpellData> GetHealSpells()
        {
            return CurrentCatalog.ByKey.Values.Where(s => s.IsHealSpell);
        }

        public static IEnumerable<SpellData> GetBuffSpells()
        {
            return CurrentCatalog.ByKey.Values.Where(s => s.IsBuffSpell);
        }

        public static IEnumerable<SpellData> GetSpellsForProfession(uint profession)
        {
            // A RequiredProfession of 0 matches everyone; otherwise any shared bit matches.
            // Required 6 passes for profession 2 and fails for profession 1.
            return CurrentCatalog.ByKey.Values.Where(s => s.RequiredProfession == 0u || (s.RequiredProfession & profession) != 0u);
        }

        public static void Clear()
        {
            Volatile.Write(ref _catalog, new PreparedCatalog());
        }

        public sealed class PreparedCatalog
        {
            /// <summary>
            /// Counts every parsed line, duplicates included, so it can exceed the number of ByKey
            /// entries.
            /// </summary>
            public int Count { get; internal set; }

            internal readonly ConcurrentDictionary<ushort, List<SpellData>> ById = new ConcurrentDictionary<ushort, List<SpellData>>();
            internal readonly ConcurrentDictionary<uint, SpellData> ByKey = new ConcurrentDictionary<uint, SpellData>();
            internal string SourceName = "content";

            internal PreparedCatalog()
            {
            }
        }
    }
}
