/*
 * Tracks the spells the character has learned, keyed by spell ID, plus one selected spell. It
 * raises events when spells are learned, upgraded, removed, selected or used. Spell details come
 * from MagicTypeLoader's current catalog, so a spell can be learned only after a catalog holding
 * that ID and level is adopted. The learned set is a concurrent dictionary, and the selection has
 * its own lock. The selected ID can be saved to and restored from a per-user JSON file through
 * UserConfig.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenraDex.Core.Models.Skills
{
    public class SkillManager
    {
        private LearnedSpell _selectedSpell;
        private readonly ConcurrentDictionary<ushort, LearnedSpell> _learnedSpells = new ConcurrentDictionary<ushort, LearnedSpell>();
        private readonly object _selectionLock = new object();

        public event Action<LearnedSpell> OnSpellLearned;
        public event Action<LearnedSpell> OnSpellUpgraded;
        public event Action<ushort> OnSpellRemoved;
        public event Action<LearnedSpell> OnSelectedSpellChanged;
        public event Action<LearnedSpell> OnSpellUsed;

        public IReadOnlyDictionary<ushort, LearnedSpell> LearnedSpells => _learnedSpells;

        public LearnedSpell SelectedSpell
        {
            get
            {
                lock (_selectionLock)
                {
                    return _selectedSpell;
                }
            }
        }

        public bool HasSelectedSpell => SelectedSpell != null;

        public int Count => _learnedSpells.Count;

        /// <summary>
        /// Re-learning an ID keeps the same LearnedSpell object, replaces its Data and experience,
        /// and keeps LastUsed. It raises OnSpellUpgraded even when the level is unchanged or lower.
        /// </summary>
        public bool LearnSpell(ushort spellId, byte level, uint experience = 0u)
        {
            SpellData data = MagicTypeLoader.GetSpell(spellId, level);
            if (data == null)
            {
                LogFile.Write($"[SkillManager] Cannot learn spell {spellId} level {level}: not found in MagicType");
                return false;
            }

            // TryGetValue leaves spell null when the ID is absent, so the next line creates the
            // entry with LastUsed at DateTime.MinValue.
            bool isNew = !_learnedSpells.TryGetValue(spellId, out LearnedSpell spell);
            if (spell == null)
                spell = new LearnedSpell { LastUsed = DateTime.MinValue };
            spell.Data = data;
            spell.CurrentExp = experience;
            _learnedSpells[spellId] = spell;

            if (isNew)
            {
                LogFile.Write($"[SkillManager] Learned spell: {data.Name} (ID: {spellId}, Level: {level})");
                OnSpellLearned?.Invoke(spell);
            }
            else
            {
                LogFile.Write($"[SkillManager] Upgraded spell: {data.Name} to level {level}");
                OnSpellUpgraded?.Invoke(spell);
            }
            return true;
        }

        /// <summary>
        /// If the removed spell was selected, the selection is cleared and
        /// OnSelectedSpellChanged(null) fires inside the lock, before OnSpellRemoved.
        /// </summary>
        public bool RemoveSpell(ushort spellId)
        {
            if (!_learnedSpells.TryRemove(spellId, out _))
                return false;

            lock (_selectionLock)
            {
                if (_selectedSpell?.Data.ID == spellId)
                {
                    _selectedSpell = null;
                    OnSelectedSpellChanged?.Invoke(null);
                }
            }
            OnSpellRemoved?.Invoke(spellId);
            return true;
        }

        public LearnedSpell GetSpell(ushort spellId)
        {
            return _learnedSpells.TryGetValue(spellId, out LearnedSpell spell) ? spell : null;
        }

        public bool HasSpell(ushort spellId)
        {
            return _learnedSpells.ContainsKey(spellId);
        }

        public bool SelectSpell(ushort spellId)
        {
            if (!_learnedSpells.TryGetValue(spellId, out LearnedSpell spell))
            {
                LogFile.Write($"[SkillManager] Cannot select spell {spellId}: not learned");
                return false;
            }
            lock (_selectionLock)
            {
                _selectedSpell = spell;
            }
            LogFile.Write("[SkillManager] Selected spell: " + spell.Data.Name);
            OnSelectedSpellChanged?.Invoke(spell);
            return true;
        }

        /// <summary>
        /// Raises the event only when something was selected, and does so while holding the lock.
        /// </summary>
        public void ClearSelection()
        {
            lock (_selectionLock)
            {
                if (_selectedSpell != null)
                {
                    _selectedSpell = null;
                    OnSelectedSpellChanged?.Invoke(null);
                    LogFile.Write("[SkillManager] Cleared spell selection (physical attack mode)");
                }
            }
        }

        /// <summary>
        /// Holds the lock across the check and the call. C# locks are re-entrant, so ClearSelection
        /// and SelectSpell can take it again on this thread. An unlearned ID only logs and leaves
        /// the selection unchanged.
        /// </summary>
        public void ToggleSpellSelection(ushort spellId)
        {
            lock (_selectionLock)
            {
                if (_selectedSpell?.Data.ID == spellId)
                {
                    ClearSelection();
                    return;
                }
                SelectSpell(spellId);
            }
        }

        public void UseSpell(ushort spellId)
        {
            if (_learnedSpells.TryGetValue(spellId, out LearnedSpell spell))
            {
                spell.LastUsed = DateTime.UtcNow;
                OnSpellUsed?.Invoke(spell);
            }
        }

        public void UpdateSpellExp(ushort spellId, uint experience)
        {
            if (_learnedSpells.TryGetValue(spellId, out LearnedSpell spell))
                spell.CurrentExp = experience;
        }

        /// <summary>
        /// Needs a selection, no cooldown, and mana at least the cost. With ManaCost 50, it passes
        /// at 50 mana and fails at 49.
        /// </summary>
        public bool CanUseSelectedSpell(uint currentMana)
        {
            LearnedSpell spell = SelectedSpell;
            if (spell == null)
                return false;
            if (spell.IsOnCooldown)
                return false;
            if (currentMana < spell.Data.ManaCost)
                return false;
            return true;
        }

        public IEnumerable<LearnedSpell> GetAttackSpells()
        {
            return _learnedSpells.Values.Where(s => s.Data.IsAttackSpell);
        }

        public IEnumerable<LearnedSpell> GetHealSpells()
        {
            return _learnedSpells.Values.Where(s => s.Data.IsHealSpell);
        }

        public IEnumerable<LearnedSpell> GetBuffSpells()
        {
            return _learnedSpells.Values.Where(s => s.Data.IsBuffSpell);
        }

        /// <summary>
        /// Raises OnSelectedSpellChanged(null) even if nothing was selected, and raises no
        /// OnSpellRemoved for the cleared spells.
        /// </summary>
        public void Clear()
        {
            _learnedSpells.Clear();
            lock (_selectionLock)
            {
                _selectedSpell = null;
            }
            OnSelectedSpellChanged?.Invoke(null);
        }

        /// <summary>
        /// Writes Content/config/users/&lt;uid&gt;.json under the application base directory,
        /// storing 0 when nothing is selected. UID 0 is ignored and every I/O error is swallowed.
        /// </summary>
        public void SaveSelectedSpell(uint userUID)
        {
            if (userUID == 0u)
                return;
            try
            {
                string usersDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "config", "users");
                Directory.CreateDirectory(usersDir);
                string configPath = Path.Combine(usersDir, $"{userUID}.json");
                UserConfig config = UserConfig.Load(configPath);
                config.SelectedSpellId = SelectedSpell?.Data.ID ?? 0;
                config.Save(configPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Must run after the user's spells are learned, because SelectSpell fails for an ID not in
        /// the learned set. A stored 0 restores nothing.
        /// </summary>
        public void RestoreSelectedSpell(uint userUID)
        {
            if (userUID == 0u)
                return;
            try
            {
                UserConfig config = UserConfig.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "config", "users", $"{userUID}.json"));
                if (config.SelectedSpellId > 0 && SelectSpell(config.SelectedSpellId))
                    LogFile.Write($"[SkillManager] Restored selected spell: {config.SelectedSpellId} for user {userUID}");
            }
            catch
            {
            }
        }
    }
}
