using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Game.Content;
using Microsoft.Xna.Framework.Audio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RenraDex.Game.Audio
{
    /// <summary>
    /// Manages sound effects and music for the game.
    /// </summary>
    public class SoundManager : IDisposable
    {
        #region Singleton
        private static SoundManager? _instance;

        /// <summary>
        /// Created lazily on first access. This is not thread-safe, so first access is expected
        /// from the game thread.
        /// </summary>
        public static SoundManager Instance => _instance ??= new SoundManager();

        internal static SoundManager? ExistingInstance => _instance;

        // Track loaded action sounds from ActionSound.ini
        private bool _actionSoundsLoaded = false;

        // Action IDs for sounds (from ActionSound.ini)
        private const int ActionDeath = 330;
        private const int ActionHit = 340;
        private const int ActionAttack = 401;
        #endregion

        #region Fields
        private bool _isMuted;
        private bool _isMusicMuted;
        private bool _initialized;
        private string? _currentMusic;
        private readonly Dictionary<string, SoundEffect> _soundEffects = new();
        private readonly Dictionary<string, SoundEffectInstance> _loopingSounds = new();
        private readonly Dictionary<string, SoundEffectInstance> _singleSounds = new(StringComparer.OrdinalIgnoreCase);

        // Sound volumes
        private float _masterVolume = 1f;
        private float _sfxVolume = 1f;
        private float _musicVolume = 0.3f; // Music plays at 30% by default
        private float _ambientVolume = 0.7f;
        private float _uiVolume = 0.8f;

        // Path to sound files
        private string _soundPath = "";

        // Sound type mappings for monsters (by sound type index)
        // type 0=none, 1=male, 2=female, 3=special, 4=large, 5=medium, 6=small, 7=other
        private static readonly Dictionary<int, int> MonsterSoundTypes = new();

        // ActionSound.ini mappings: [lookface][itemid][action] = path
        private readonly Dictionary<(int lookface, int weaponVariant, int action), string> _actionSounds = new();

        // Weapon type to hit sound prefix mappings
        private static readonly Dictionary<int, string> WeaponSoundPrefixes = new()
        {
            { 410, "sword" },
            { 420, "sword" },
            { 421, "tsword" },
            { 430, "dao" },
            { 440, "dao" },
            { 450, "axe" },
            { 460, "chui" },
            { 480, "qiang" },
            { 481, "qiang" },
            { 490, "qiang" },
            { 500, "bow" },
            { 510, "boxing" },
            { 530, "boxing" },
            { 540, "boxing" },
            { 560, "boxing" },
            { 561, "lgun" },
            { 580, "boxing" },
            { 601, "boxing" },
            { 610, "boxing" },
            { 611, "boxing" },
            { 612, "boxing" },
            { 613, "boxing" },
            { 614, "boxing" },
            { 616, "boxing" },
            { 617, "boxing" },
            { 619, "boxing" }
        };

        // Only one general sound is read and decoded at a time
        private static readonly SemaphoreSlim GeneralSoundReader = new(1, 1);

        // Track last played footstep for variety
        private bool _lastFootLeft;
        private readonly Random _random = new();

        // Cooldown tracking to prevent sound spam
        private const float DefaultCooldownMs = 50f;
        private readonly Dictionary<string, DateTime> _soundCooldowns = new();
        private readonly HashSet<string> _missingSounds = new();

        // Localized sound effects (proximity-based, prepared in the background)
        private readonly Dictionary<string, SoundEffectInstance> _localizedSounds = new();
        private readonly Dictionary<string, SoundEffect> _localizedSoundCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, LocalizedRequest> _localizedRequests = new();
        private readonly HashSet<string> _failedLocalizedSounds = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, LocalizedRetry> _localizedRetries = new(StringComparer.OrdinalIgnoreCase);
        private Task<LocalizedSoundData?>? _localizedPreparation;
        private CancellationTokenSource? _localizedCancellation;
        private string? _localizedPreparationPath;
        private int _rejectedPreparedSoundRequests;
        private Task<LocalizedSoundData?>? _generalSoundPreparation;
        private CancellationTokenSource? _generalSoundCancellation;
        private SoundRequest? _activeGeneralSound;
        private readonly Dictionary<string, SoundRequest> _preparedSoundRequests =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly LinkedList<SoundRequest> _preparedSoundQueue = new();
        private readonly Dictionary<string, long> _preparedSoundRetry =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _missingPreparedVoices =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly Queue<(bool Voice, string Path)> _negativeSoundOrder = new();
        private readonly Dictionary<string, long> _loopGeneration = new();
        private readonly AudioDevicePreparation _audioDevicePreparation;
        private long _playbackGeneration;
        private bool _audioPreparationUnavailable;
        private sealed record LocalizedRequest(string Path, float Volume, bool Loop);
        private sealed record LocalizedRetry(int Failures, long RetryAfter);

        private sealed class SoundRequest
        {
            internal readonly string Key;
            internal readonly string Path;
            internal readonly string Root;
            internal readonly bool Voice;
            internal Action<LocalizedSoundData?>? Publish;
            internal Func<bool>? Wanted;
            internal bool Interactive;
            internal LinkedListNode<SoundRequest>? Node;

            public SoundRequest(string key, string path, string root, bool voice)
            {
                Key = key;
                Path = path;
                Root = root;
                Voice = voice;
            }
        }
        #endregion

        #region Initialization
        private SoundManager()
        {
            _audioDevicePreparation = AudioDevicePreparation.Shared;
        }

        /// <summary>
        /// Lets a caller supply the device-preparation object instead of the shared one.
        /// </summary>
        internal SoundManager(AudioDevicePreparation audioDevicePreparation)
        {
            _audioDevicePreparation = audioDevicePreparation;
        }

        public void Initialize(string contentPath)
        {
            _soundPath = Path.Combine(contentPath, "sound");
            _initialized = true;

            LogFile.Write("[SoundManager] Initialized with path: " + _soundPath);

            // Load action sound mappings from ActionSound.ini
            LoadActionSounds(contentPath);
        }

        /// <summary>
        /// Load action sound mappings from config/ActionSound.ini
        /// Format: [lookface].[itemid].[action] = path
        /// </summary>
        private void LoadActionSounds(string contentPath)
        {
            // Try the content providers first, then fall back to the loose file.
            string? iniContent = null;

            if (RenraDex.Game.Content.GameContentManager.IsInitialized)
            {
                iniContent = RenraDex.Game.Content.GameContentManager.ReadText("config/ActionSound.ini");
            }

            if (iniContent == null)
            {
                var iniPath = Path.GetFullPath(Path.Combine(contentPath, "config", "ActionSound.ini"));
                if (!RenraDex.Core.Content.ContentFile.Exists(iniPath))
                {
                    LogFile.Write("[SoundManager] ActionSound.ini not found, using fallback sound selection");
                    return;
                }
                iniContent = RenraDex.Core.Content.ContentFile.ReadAllText(iniPath);
            }

            try
            {
                // Splitting on '\n' only; the Trim below removes any trailing '\r'. A repeated key
                // keeps its last value.
                var lines = iniContent.Split('\n');
                int count = 0;

                foreach (var rawLine in lines)
                {
                    var line = rawLine.Trim();
                    if (string.IsNullOrWhiteSpace(line) || !line.Contains('='))
                        continue;

                    var parts = line.Split('=', 2);
                    if (parts.Length != 2) continue;

                    var key = parts[0].Trim();
                    var value = parts[1].Trim();

                    // Skip "none" values
                    if (value.Equals("none", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Parse key format: [lookface].[itemid].[action]
                    var keyParts = key.Split('.');
                    // Only keys with exactly three integer parts are kept. Section headers and
                    // comments do not match and are skipped.
                    if (keyParts.Length != 3) continue;

                    if (!int.TryParse(keyParts[0], out int lookface) ||
                        !int.TryParse(keyParts[1], out int weaponVariant) ||
                        !int.TryParse(keyParts[2], out int action))
                        continue;

                    // Normalize path - remove "sound/" prefix if present since _soundPath already includes it
                    var normalizedPath = value;
                    if (normalizedPath.StartsWith("sound/", StringComparison.OrdinalIgnoreCase))
                    {
                        // 6 is the length of "sound/".
                        normalizedPath = normalizedPath.Substring(6); // Remove "sound/" prefix
                    }

                    _actionSounds[(lookface, weaponVariant, action)] = normalizedPath;
                    count++;
                }

                _actionSoundsLoaded = true;
                LogFile.Write($"[SoundManager] Loaded {count} action sounds from ActionSound.ini");
            }
            catch (Exception ex)
            {
                LogFile.Write($"[SoundManager] Failed to load ActionSound.ini: {ex.Message}");
            }
        }

        /// <summary>
        /// Try to get an action sound path from ActionSound.ini for a specific character/weapon/action
        /// </summary>
        private string? TryGetActionSound(int lookface, int action)
        {
            // Only entries with weapon variant 999 are used here. The requested action is tried
            // first, then the rest of its group.
            if (!_actionSoundsLoaded) return null;

            // First try exact lookface match with itemid 999 (wildcard for unarmed)
            if (_actionSounds.TryGetValue((lookface, 999, action), out var path))
                return path;

            // Fallback: try nearby action IDs in the same group
            var altActions = action switch
            {
                ActionDeath => new[] { ActionDeath, 332, 334, 336 },
                ActionHit => new[] { ActionHit, 342, 344, 346, 370 },
                ActionAttack => new[] { ActionAttack, 402, 403 },
                _ => new[] { action }
            };
            foreach (var alt in altActions)
            {
                if (_actionSounds.TryGetValue((lookface, 999, alt), out var altPath))
                    return altPath;
            }

            return null;
        }
        #endregion

        #region Preloading
        /// <summary>
        /// Preload commonly used sounds for better performance.
        /// Sounds that are not yet cached are queued for background preparation.
        /// </summary>
        public void PreloadCommonSounds()
        {
            if (!_initialized) return;

            // Common UI sounds (always needed for dialog/button interface)
            PreloadSound("BtnClick.wav");
            PreloadSound("DlgOpen.wav");
            PreloadSound("DlgClose.wav");
            PreloadSound("error.wav");
            PreloadSound("Confirm.mp3");
            PreloadSound("key_1.wav");
            PreloadSound("key_2.wav");
            PreloadSound("key_3.wav");

            // Character movement
            PreloadSound("walk.wav");
            PreloadSound("runL.wav");
            PreloadSound("runR.wav");
            PreloadSound("jump.wav");

            // Attack and hit sounds
            PreloadSound("attack001.wav");
            PreloadSound("bruise001.wav");

            // Item sounds (small, picked up infrequently)
            PreloadSound("equip.wav");
            PreloadSound("Unequip.wav");
            PreloadSound("DropItem.wav");

            // Level up (infrequent)
            PreloadSound("LevelUp.wav");

            LogFile.Write("[SoundManager] Common sounds queued for preparation");
        }

        /// <summary>
        /// DEBUG: List all sounds matching a pattern
        /// </summary>
        public void ListAvailableSounds(string pattern)
        {
            if (!_initialized) return;

            LogFile.Write($"[SoundManager] Listing sounds matching pattern: {pattern}");
            if (RenraDex.Game.Content.GameContentManager.IsInitialized)
            {
                var results = RenraDex.Game.Content.GameContentManager.EnumerateFiles("sound/" + pattern);
                int found = 0;
                foreach (var path in results)
                {
                    LogFile.Write($"[SoundManager]   Found: {path}");
                    found++;
                    if (found >= 20)
                    {
                        LogFile.Write($"[SoundManager]   ... and more");
                        break;
                    }
                }
                if (found == 0)
                {
                    LogFile.Write($"[SoundManager]   No sounds found matching pattern");
                }
            }
        }

        private void PreloadSound(string filename)
        {
            try
            {
                // A cache miss queues a background preparation with no play callback.
                if (GetOrLoadSound(filename) == null)
                    RequestPreparedSound(filename);
            }
            catch (Exception ex)
            {
                LogFile.Write($"[SoundManager] Failed to preload {filename}: {ex.Message}");
            }
        }

        private SoundEffect? GetOrLoadSound(string filename)
        {
            // The cache holds only sounds published by background preparation. This method never
            // reads from disk.
            if (!_initialized || string.IsNullOrEmpty(filename))
                return null;

            // Normalize filename to lowercase for cache key
            filename = filename.ToLowerInvariant();

            // Check cache first
            if (_soundEffects.TryGetValue(filename, out var sound))
                return sound;

            return null;
        }
        #endregion

        #region Sound Effect Playback
        /// <summary>
        /// Play a sound effect
        /// </summary>
        /// <param name="filename">Sound file name (without path)</param>
        /// <param name="volume">Volume multiplier (0.0-1.0)</param>
        /// <param name="pitch">Pitch adjustment (-1.0 to 1.0)</param>
        /// <param name="pan">Stereo pan (-1.0 = left, 1.0 = right)</param>
        /// <param name="oneAtATime">Whether to skip playing while the previous instance is still active</param>
        public void PlaySound(string filename, float volume = 1f, float pitch = 0f, float pan = 0f, bool oneAtATime = false)
        {
            if (_isMuted || !_initialized || string.IsNullOrEmpty(filename))
                return;
            // A device failure blocks all playback, including sounds already cached.
            if (!CanAdmitPreparedAudio())
                return;

            // Redirect cooking loop sounds to cook.wav (no loop)
            var baseName = Path.GetFileName(filename.Replace('\\', '/'));
            if (baseName.Equals("cook.wav", StringComparison.OrdinalIgnoreCase))
            {
                filename = "cook.wav";
                oneAtATime = true;
            }

            var soundEffect = GetOrLoadSound(filename);
            if (soundEffect == null)
            {
                // The generation captured here makes the deferred play do nothing after a mute or
                // reset.
                var generation = _playbackGeneration;
                RequestPreparedSound(filename,
                    () =>
                    {
                        if (generation == _playbackGeneration)
                            PlaySound(filename, volume, pitch, pan, oneAtATime);
                    });
                return;
            }

            float finalVolume = volume * _sfxVolume * _masterVolume;

            if (oneAtATime)
            {
                // One reusable instance per name. The sound is skipped while the previous instance
                // is still playing.
                if (!_singleSounds.TryGetValue(filename, out var instance) || instance.IsDisposed)
                {
                    instance = soundEffect.CreateInstance();
                    _singleSounds[filename] = instance;
                }
                if (instance.State != SoundState.Stopped)
                    return;
                instance.Volume = finalVolume;
                instance.Pitch = pitch;
                instance.Pan = pan;
                instance.Play();
            }
            else
            {
                // Deduplicate: only play if not played within last 50ms
                if (_soundCooldowns.TryGetValue(filename, out var lastPlayed))
                {
                    // For sounds that are not one-at-a-time, repeat plays of the same name within
                    // 50 ms are dropped. The check uses the raw filename, so names that differ
                    // only in case are timed separately.
                    if ((DateTime.UtcNow - lastPlayed).TotalMilliseconds < 50)
                    {
                        return; // Skip playing this sound
                    }
                }
                soundEffect.Play(finalVolume, pitch, pan);
                _soundCooldowns[filename] = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Play a UI sound effect (button clicks, dialog sounds, etc.)
        /// </summary>
        public void PlayUISound(string filename, float volume = 1f)
        {
            long generation;

            if (_isMuted || !_initialized)
                return;
            if (!CanAdmitPreparedAudio())
                return;

            var soundEffect = GetOrLoadSound(filename);
            if (soundEffect == null)
            {
                generation = _playbackGeneration;
                RequestPreparedSound(
                    filename,
                    () =>
                    {
                        if (generation == _playbackGeneration)
                            PlayUISound(filename, volume);
                    });
                return;
            }

            float finalVolume = volume * _uiVolume * _masterVolume;
            soundEffect.Play(finalVolume, 0f, 0f);
        }

        /// <summary>
        /// Play button click sound
        /// </summary>
        public void PlayButtonClick()
        {
            PlayUISound("BtnClick.wav", 1.0f);
        }

        /// <summary>
        /// Play dialog open sound
        /// </summary>
        public void PlayDialogOpen()
        {
            PlayUISound("DlgOpen.wav", 1.0f);
        }

        /// <summary>
        /// Play dialog close sound
        /// </summary>
        public void PlayDialogClose()
        {
            PlayUISound("DlgClose.wav", 1.0f);
        }

        /// <summary>
        /// Play error sound
        /// </summary>
        public void PlayError()
        {
            PlayUISound("error.wav", 1.0f);
        }

        /// <summary>
        /// Play confirm sound
        /// </summary>
        public void PlayConfirm()
        {
            PlayUISound("Confirm.mp3", 1.0f);
        }

        /// <summary>
        /// Play page turn sound (book pages)
        /// </summary>
        public void PlayPageTurn()
        {
            PlayUISound("turnPage.wav", 1.0f);
        }

        /// <summary>
        /// Play menu navigation sound
        /// </summary>
        public void PlayMenuNav()
        {
            // Random between nextmenu1 and nextmenu2
            int variant = _random.Next(1, 3);
            PlayUISound($"nextmenu{variant}.wav", 1.0f);
        }

        /// <summary>
        /// Play page change sound
        /// </summary>
        public void PlayChangePage()
        {
            PlayUISound("ChangePage.wav", 1.0f);
        }

        /// <summary>
        /// Play window open sound
        /// </summary>
        public void PlayWindowOpen()
        {
            PlayUISound("DlgOpen.wav", 1.0f);
        }

        /// <summary>
        /// Play window close sound
        /// </summary>
        public void PlayWindowClose()
        {
            PlayUISound("DlgClose.wav", 1.0f);
        }
        #endregion

        #region Movement Sounds
        /// <summary>
        /// Play walking footstep sound (alternates left/right).
        /// </summary>
        public void PlayWalk()
        {
            // Walk and run share this flag, so the feet keep alternating across both.
            _lastFootLeft = !_lastFootLeft;
            string filename = _lastFootLeft ? "runL.wav" : "runR.wav";
            PlaySound(filename, 0.6f, 0f, 0f, false);
        }

        /// <summary>
        /// Play running footstep sound (alternates left/right).
        /// </summary>
        public void PlayRun()
        {
            _lastFootLeft = !_lastFootLeft;
            string filename = _lastFootLeft ? "runL.wav" : "runR.wav";
            PlaySound(filename, 0.7f, 0f, 0f, false);
        }

        /// <summary>
        /// Play jump sound
        /// </summary>
        public void PlayJump()
        {
            PlaySound("jump.wav", 0.8f);
        }

        /// <summary>
        /// Play landing sound after jump
        /// </summary>
        public void PlayLanding()
        {
            PlaySound("jump_end.wav", 0.7f);
        }

        /// <summary>
        /// Play horse running sound
        /// </summary>
        public void PlayHorseRun()
        {
            PlaySound("horse_run.wav", 0.7f);
        }

        /// <summary>
        /// Play horse mount sound
        /// </summary>
        public void PlayHorse()
        {
            PlaySound("horse.wav", 0.8f);
        }
        #endregion

        #region Combat Sounds
        /// <summary>
        /// Play player hurt sound
        /// </summary>
        public void PlayPlayerHurt(bool isMale)
        {
            // Random hurt sound (1-4)
            int variant = _random.Next(1, 5);
            string gender = isMale ? "man" : "woman";
            PlaySound($"{gender}{variant}.wav", 0.8f);
        }

        /// <summary>
        /// Play player death sound
        /// </summary>
        public void PlayPlayerDeath(bool isMale)
        {
            // Male bodies use Role0–Role3 and female bodies use Role4–Role7, because Next's upper
            // bound is exclusive.
            int variant = isMale ? _random.Next(0, 4) : _random.Next(4, 8);
            PlaySound($"Role{variant}.wav", 0.9f);
        }

        /// <summary>
        /// Play player-body attack sound from the ActionSound.ini weapon entries.
        /// A randomly chosen attack action is tried first, then the attack
        /// actions 401-403 in order.
        /// </summary>
        public void PlayPlayerAttack(int bodyType, uint weaponId)
        {
            if (!_actionSoundsLoaded)
                return;
            // Body type is clamped to 1–4. A weapon ID is divided by 1000, so 410123 gives variant
            // 410, and 0 gives 0.
            int lookface = Math.Clamp(bodyType, 1, 4);
            int weaponVariant = weaponId > 0 ? (int)(weaponId / 1000) : 0;
            int[] actions =
            {
                ActionAttack, 402, 403
            };
            int action = actions[_random.Next(actions.Length)];
            // The random action comes first, then 401, 402, 403. Duplicates are removed inside
            // PlayFirstAvailable.
            var candidates = new[] { action }.Concat(actions)
                .Select(actionId => _actionSounds.GetValueOrDefault((lookface, weaponVariant, actionId)))
                .Where(path => path != null)
                .Cast<string>();
            PlayFirstAvailable(candidates, 0.8f);
        }

        public void PlayWeaponAttack(int weaponType)
        {
            // Legacy callers pass the weapon subclass. Promote it to its first
            // configured weapon so resource overrides use the explicit item ID.
            uint firstWeaponId = (uint)(weaponType * 1000);
            PlayPlayerAttack(1, firstWeaponId);
        }

        /// <summary>
        /// Play weapon hit sound, falling back to a generic bruise sound.
        /// </summary>
        public void PlayWeaponHit(int weaponType)
        {
            // Map weapon type to sound prefix
            var prefix = "sword"; // Default

            foreach (var kvp in WeaponSoundPrefixes)
            {
                // Matches either the type divided by 10 (4105 matches 410) or a full item ID in
                // the key's range of 10000 (410000–419999). Dictionary order decides which match
                // wins, so an ID like 421500 falls in the 420 range before 421 is checked.
                if (weaponType / 10 == kvp.Key || (weaponType >= kvp.Key * 1000 && weaponType < (kvp.Key + 10) * 1000))
                {
                    prefix = kvp.Value;
                    break;
                }
            }

            // Random variant (1-3)
            int variant = _random.Next(1, 4);
            string primary = $"{prefix}_m{variant:D2}.wav";
            int bareHand = _random.Next(1, 5);
            string fallback = $"bruise{bareHand:D2}.wav";
            PlayFirstAvailable(new[] { primary, fallback }, 0.7f);
        }

        /// <summary>
        /// Play attack swing sound
        /// </summary>
        public void PlayAttack()
        {
            // Random attack sound (1-15)
            int variant = _random.Next(1, 16);
            PlaySound($"attack{variant:D3}.wav", 0.8f);
        }

        /// <summary>
        /// Play hit sound for the character's body type.
        /// </summary>
        public void PlayHit(RenraDex.Core.Models.Entities.Player character) =>
            PlayHit(CharacterHurtVoice.ResolveBodyType(character));

        /// <summary>
        /// Plays the bruise sound for a body type. The body is taken modulo 10;
        /// values outside 1-4 use bruise03.
        /// </summary>
        public void PlayHit(uint body)
        {
            // For example, body 1003 gives 3 and body 15 gives 5, which is out of range and
            // becomes 3.
            uint normalized = body % 10;
            if (normalized < 1 || normalized > 4)
                normalized = 3;
            PlaySound($"bruise{normalized:D2}.wav", 0.7f);
        }

        /// <summary>
        /// Play critical hit sound
        /// </summary>
        public void PlayCriticalHit()
        {
            // Picks bruise020.wav through bruise035.wav.
            int variant = _random.Next(20, 36);
            PlaySound($"bruise{variant:D3}.wav", 0.9f);
        }

        /// <summary>
        /// Play miss/evade sound
        /// </summary>
        public void PlayMiss()
        {
            PlaySound("boxing01.wav", 0.5f);
        }

        /// <summary>
        /// Play block sound
        /// </summary>
        public void PlayBlock()
        {
            PlaySound("blunt_h01.wav", 0.8f);
        }

        /// <summary>
        /// Play death sound
        /// </summary>
        public void PlayDeath()
        {
            int variant = _random.Next(1, 36);
            // Death sounds: faint001.wav through faint035.wav
            PlaySound($"faint{variant:D3}.wav", 0.9f);
        }
        #endregion

        #region Projectile Sounds
        /// <summary>
        /// Play bow/arrow shoot sound
        /// </summary>
        public void PlayBowShot()
        {
            int variant = _random.Next(1, 4);
            PlaySound($"bow{variant}.wav", 0.8f);
        }

        /// <summary>
        /// Play arrow hit sound
        /// </summary>
        public void PlayArrowHit()
        {
            PlaySound("getarrow.wav", 0.7f);
        }
        #endregion

        #region Monster Sounds
        /// <summary>
        /// Play monster attack sound from ActionSound.ini (attack actions 401-403).
        /// Caller decides if this is appropriate (e.g., only for hostile monsters).
        /// </summary>
        public void PlayMonsterAttack(uint mesh)
        {
            if (mesh == 0) return;
            var candidates = new[] { ActionAttack, 402, 403 }
                .Select(action => TryGetActionSound((int)mesh, action))
                .Where(path => path != null)
                .Cast<string>();
            PlayFirstAvailable(candidates, 0.8f);
        }

        /// <summary>
        /// Legacy compatibility wrapper. Call sites already pass the client
        /// entity mesh, not a separate monster type ID.
        /// </summary>
        public void PlayMonsterAttack(int monsterTypeId = 0)
        {
            PlayMonsterAttack((uint)monsterTypeId);
        }

        /// <summary>
        /// Play monster hit sound from ActionSound.ini
        /// </summary>
        public void PlayMonsterHit(uint mesh)
        {
            if (mesh == 0) return;
            var candidates = new[] { 320, 321, 322, 323 }
                .Select(action => TryGetActionSound((int)mesh, action))
                .Where(path => path != null)
                .Cast<string>();
            PlayFirstAvailable(candidates, 0.7f);
        }

        /// <summary>
        /// Play monster death sound from ActionSound.ini.
        /// Callers should only invoke this for dead monsters (HP&lt;=0 or Dead action).
        /// </summary>
        public void PlayMonsterDeath(string? monsterName, uint mesh = 0)
        {
            if (mesh == 0) return;
            // Try the hit actions first, then the death actions
            var candidates = new[]
            {
                ActionHit, 342, 344, 346, 370,
                ActionDeath, 332, 334, 336
            }.Select(action => TryGetActionSound((int)mesh, action)).Where(path => path != null).Cast<string>();
            PlayFirstAvailable(candidates, 0.8f);
        }

        /// <summary>
        /// Play monster death sound by monster type ID (preferred — resolves via ActionSound.ini).
        /// </summary>
        public void PlayMonsterDeath(uint monsterTypeId)
        {
            PlayMonsterDeath(null, monsterTypeId);
        }

        /// <summary>
        /// Legacy compatibility wrapper. Call sites already pass the client
        /// entity mesh, not a separate monster type ID.
        /// </summary>
        public void PlayMonsterDeath(int monsterTypeId = 0)
        {
            PlayMonsterDeath(null, (uint)monsterTypeId);
        }

        /// <summary>
        /// Play monster spawn/born sound from MonSoundDir.ini BornSound field.
        /// Only sounds where BornSound is not "none".
        /// </summary>
        public void PlayMonsterSpawn(string bornSound)
        {
            if (string.IsNullOrEmpty(bornSound) || bornSound.Equals("none", StringComparison.OrdinalIgnoreCase))
                return;
            PlaySound(bornSound, 0.7f);
        }

        /// <summary>
        /// Play monster faint/death sound
        /// </summary>
        public void PlayMonsterFaint(int monsterTypeId = 0)
        {
            // Random death sound (1-35)
            int variant = _random.Next(1, 36);
            // Death sounds: faint001.wav through faint035.wav
            string filename = $"faint{variant:D3}.wav";
            PlaySound(filename, 0.7f);
        }
        #endregion

        #region Spell Sounds
        /// <summary>
        /// Play magic/spell sound by file name, or a random magic sound if none is given.
        /// </summary>
        public void PlayMagic(string? soundFile)
        {
            if (string.IsNullOrEmpty(soundFile))
            {
                // Default magic sound
                int variant = _random.Next(1, 31);
                PlaySound($"magic{variant:D3}.wav", 0.8f);
                return;
            }

            // Only the file name is used; the cache lookup normalises its case.
            var filename = Path.GetFileName(soundFile);
            PlaySound(filename, 0.8f);
        }

        /// <summary>
        /// Play magic sound by spell ID.
        /// </summary>
        public void PlayMagicById(int spellId)
        {
            // Map the spell ID onto the 30 magic sounds
            int spellSet = (spellId % 30) + 1;
            PlaySound($"magic{spellSet:D3}.wav", 0.8f);
        }

        /// <summary>
        /// Play ninja magic sound
        /// </summary>
        public void PlayNinjaMagic(int variant = 1)
        {
            variant = Math.Clamp(variant, 1, 7);
            var suffix = variant switch
            {
                1 => "01A",
                2 => "02B-loop",
                3 => "02C",
                4 => "03AIN",
                5 => "03BOUT",
                6 => "04A",
                7 => "05A",
                _ => "01A"
            };
            PlaySound($"Ninjamagic-{suffix}.wav", 0.8f);
        }

        /// <summary>
        /// Play fire spell sound
        /// </summary>
        public void PlayFireEffect()
        {
            int variant = _random.Next(1, 4);
            var filename = variant switch
            {
                1 => "Dfire01.wav",
                2 => "Dfire02.wav",
                _ => $"Dfire03{_random.Next(2, 4)}.wav"
            };
            PlaySound(filename, 0.8f);
        }

        /// <summary>
        /// Play lightning spell sound
        /// </summary>
        public void PlayLightningEffect()
        {
            PlaySound(_random.Next(2) == 0 ? "thunder.wav" : "thunder01.wav", 0.8f);
        }

        /// <summary>
        /// Play healing spell sound
        /// </summary>
        public void PlayHealEffect()
        {
            PlaySound("Health.wav", 0.8f);
        }

        /// <summary>
        /// Play sigil effect sound
        /// </summary>
        public void PlaySigilEffect()
        {
            PlaySound(_random.Next(2) == 0 ? "Dsigil01.wav" : "Dsigil02.wav", 0.8f);
        }
        #endregion

        #region Item Sounds
        /// <summary>
        /// Play item pickup sound
        /// </summary>
        public void PlayItemPickup()
        {
            PlaySound("get.wav", 0.7f);
        }

        /// <summary>
        /// Play item drop sound
        /// </summary>
        public void PlayItemDrop()
        {
            PlaySound("DropItem.wav", 0.7f);
        }

        /// <summary>
        /// Play money drop sound (type 1500)
        /// </summary>
        public void PlayMoneyDrop()
        {
            PlaySound("DropMoney.wav", 0.7f);
        }

        public void PlayMoneyDrop(uint amount)
        {
            var sound = MoneyDropSound.Select(amount, _random.NextSingle());
            PlaySound(sound.File, sound.Volume, sound.Pitch);
        }

        /// <summary>
        /// Play coins sound
        /// </summary>
        public void PlayCoins()
        {
            PlaySound("coins.mp3", 0.7f);
        }

        /// <summary>
        /// Play equipment loot drop sound (type 2317)
        /// </summary>
        public void PlayEquipmentDrop()
        {
            PlaySound("dropequip.wav", 0.7f);
        }

        /// <summary>
        /// Play gem/socketing material loot drop sound (type 2316)
        /// </summary>
        public void PlayGemDrop()
        {
            PlaySound("dropGem.wav", 0.7f);
        }

        /// <summary>
        /// Play medicine/consumable loot drop sound (type 2318)
        /// </summary>
        public void PlayMedicineDrop()
        {
            PlaySound("DropMedicine.wav", 0.7f);
        }

        /// <summary>
        /// Play scroll/book loot drop sound (type 2319)
        /// </summary>
        public void PlayBookDrop()
        {
            PlaySound("DropBook.wav", 0.7f);
        }

        /// <summary>
        /// Play equip item sound
        /// </summary>
        public void PlayEquip()
        {
            PlaySound("equip.wav", 0.8f);
        }

        /// <summary>
        /// Play unequip item sound
        /// </summary>
        public void PlayUnequip()
        {
            PlaySound("Unequip.wav", 0.7f);
        }

        /// <summary>
        /// Play sell item sound
        /// </summary>
        public void PlaySell()
        {
            PlaySound("Sell.wav", 0.7f);
        }

        /// <summary>
        /// Play eat/consume food sound
        /// </summary>
        public void PlayEat()
        {
            PlaySound("Eat.wav", 0.7f);
        }

        /// <summary>
        /// Play use medicine sound
        /// </summary>
        public void PlayUseMedicine()
        {
            PlaySound("uesMed.wav", 0.7f);
        }

        /// <summary>
        /// Play HP recovery sound
        /// </summary>
        public void PlayHPRecovery()
        {
            PlaySound("gethp.wav", 0.7f);
        }

        /// <summary>
        /// Play MP recovery sound
        /// </summary>
        public void PlayMPRecovery()
        {
            PlaySound("getmp.wav", 0.7f);
        }
        #endregion

        #region Crafting Sounds
        /// <summary>
        /// Play forge sound
        /// </summary>
        public void PlayForge()
        {
            PlaySound("forge.wav", 0.8f);
        }

        /// <summary>
        /// Play cooking sound
        /// </summary>
        public void PlayCook()
        {
            PlaySound("cook.wav", 0.8f, oneAtATime: true);
        }

        /// <summary>
        /// Play item fix/repair sound
        /// </summary>
        public void PlayFix()
        {
            PlaySound("Fix.wav", 0.7f);
        }

        /// <summary>
        /// Play material complete sound
        /// </summary>
        public void PlayMaterialComplete()
        {
            PlaySound("materialComplete.mp3", 0.8f);
        }

        /// <summary>
        /// Play new material sound
        /// </summary>
        public void PlayNewMaterial()
        {
            PlaySound("newMaterial.mp3", 0.8f);
        }

        /// <summary>
        /// Play store forge sound
        /// </summary>
        public void PlayStoreForge()
        {
            PlaySound("storeForge.mp3", 0.7f);
        }

        /// <summary>
        /// Play scrap forge sound
        /// </summary>
        public void PlayScrapForge()
        {
            PlaySound("scrapForge.mp3", 0.7f);
        }
        #endregion

        #region Level/Skill Sounds
        /// <summary>
        /// Play level up sound
        /// </summary>
        public void PlayLevelUp()
        {
            PlaySound("LevelUp.wav", 1.0f);
        }

        /// <summary>
        /// Play add point sound
        /// </summary>
        public void PlayAddPoint()
        {
            PlaySound("AddPoint.wav", 0.7f);
        }

        /// <summary>
        /// Play victory sound (e.g., after winning arena)
        /// </summary>
        public void PlayVictory()
        {
            PlaySound("victory.wav", 0.9f);
        }
        #endregion

        #region PK Mode Sounds
        /// <summary>
        /// Play KO attack sound (being attacked after knockout)
        /// </summary>
        public void PlayKOAttack()
        {
            PlaySound("koattack.wav", 0.9f);
        }

        /// <summary>
        /// Play KO end sound (flag removed after timeout)
        /// </summary>
        public void PlayKOEnd()
        {
            PlaySound("koend.wav", 0.9f);
        }

        /// <summary>
        /// Play KO flash sound (killing recently knocked player)
        /// </summary>
        public void PlayKOFlash()
        {
            PlaySound("KOFlash.wav", 0.8f);
        }
        #endregion

        #region Ambient/Event Sounds
        /// <summary>
        /// Play firework sound
        /// </summary>
        public void PlayFirework()
        {
            int variant = _random.Next(1, 3);
            PlaySound($"firework{variant}.wav", 0.8f);
        }

        /// <summary>
        /// Play skyrocket sound
        /// </summary>
        public void PlaySkyrocket()
        {
            int variant = _random.Next(1, 7);
            // Variant 5 is skipped
            if (variant == 5) variant = 6;
            PlaySound($"skyrocket{variant}.wav", 0.8f);
        }

        /// <summary>
        /// Play flower sound
        /// </summary>
        public void PlayFlower()
        {
            int variant = _random.Next(1, 3);
            PlaySound($"flower{variant}.wav", 0.7f);
        }

        /// <summary>
        /// Play fish sound
        /// </summary>
        public void PlayFish()
        {
            int variant = _random.Next(1, 3);
            PlaySound($"fish{variant}.wav", 0.7f);
        }

        /// <summary>
        /// Play bell sound
        /// </summary>
        public void PlayBell()
        {
            PlaySound("bell.wav", 0.7f);
        }

        /// <summary>
        /// Play ring sound
        /// </summary>
        public void PlayRing()
        {
            PlaySound("ring.wav", 0.7f);
        }

        /// <summary>
        /// Play teleport/gate sound
        /// </summary>
        public void PlayTeleport()
        {
            PlaySound("Dgate.wav", 0.8f);
        }

        /// <summary>
        /// Play light sound
        /// </summary>
        public void PlayLight()
        {
            PlaySound("light.wav", 0.7f);
        }

        /// <summary>
        /// Play ignite sound
        /// </summary>
        public void PlayIgnite()
        {
            PlaySound("ignite.wav", 0.7f);
        }

        /// <summary>
        /// Play blast sound
        /// </summary>
        public void PlayBlast()
        {
            PlaySound("blast.wav", 0.9f);
        }

        /// <summary>
        /// Play shake sound
        /// </summary>
        public void PlayShake()
        {
            PlaySound("Shake.wav", 0.8f);
        }

        /// <summary>
        /// Play luck diffuse sound
        /// </summary>
        public void PlayLuckDiffuse()
        {
            PlaySound("LuckDiffuse.wav", 0.8f);
        }

        /// <summary>
        /// Play espousal sound
        /// </summary>
        public void PlayEspousal()
        {
            PlaySound("espousal.mp3", 0.8f);
        }

        /// <summary>
        /// Play laugh sound
        /// </summary>
        public void PlayLaugh()
        {
            PlaySound("laugh.wav", 0.7f);
        }
        #endregion

        #region Ambient Environmental Sounds
        /// <summary>
        /// Start rain sound (looping)
        /// </summary>
        public void StartRain()
        {
            StartLoopingSound("rain", "rain.wav", _ambientVolume * 0.5f);
        }

        /// <summary>
        /// Stop rain sound
        /// </summary>
        public void StopRain()
        {
            StopLoopingSound("rain");
        }

        /// <summary>
        /// Start wind sound (looping)
        /// </summary>
        public void StartWind()
        {
            StartLoopingSound("wind", "wind.wav", _ambientVolume * 0.4f);
        }

        /// <summary>
        /// Stop wind sound
        /// </summary>
        public void StopWind()
        {
            StopLoopingSound("wind");
        }

        /// <summary>
        /// Play thunder sound (one-shot)
        /// </summary>
        public void PlayThunder()
        {
            int variant = _random.Next(2);
            string file = variant == 0 ? "thunder.wav" : "thunder01.wav";
            PlaySound(file, _ambientVolume);
        }

        /// <summary>
        /// Play storm begin sound
        /// </summary>
        public void PlayStormBegin()
        {
            PlaySound("stormbegin.wav", _ambientVolume);
        }

        /// <summary>
        /// Play storm end sound
        /// </summary>
        public void PlayStormEnd()
        {
            PlaySound("stormend.wav", _ambientVolume);
        }

        /// <summary>
        /// Play bird sound
        /// </summary>
        public void PlayBird()
        {
            PlaySound("bird.wav", _ambientVolume * 0.6f);
        }

        /// <summary>
        /// Play frog sound
        /// </summary>
        public void PlayFrog()
        {
            PlaySound("frog.wav", _ambientVolume * 0.5f);
        }

        /// <summary>
        /// Play crow sound
        /// </summary>
        public void PlayCrow()
        {
            int variant = _random.Next(2);
            string file = variant == 0 ? "crow.wav" : "corbie.wav";
            PlaySound(file, _ambientVolume * 0.6f);
        }

        /// <summary>
        /// Play owl sound
        /// </summary>
        public void PlayOwl()
        {
            PlaySound("hoot.wav", _ambientVolume * 0.5f);
        }

        /// <summary>
        /// Play water sound
        /// </summary>
        public void PlayWater()
        {
            PlaySound("water.wav", _ambientVolume * 0.5f);
        }

        /// <summary>
        /// Play fire sound (ambient)
        /// </summary>
        public void PlayFireAmbient()
        {
            PlaySound("fire.wav", _ambientVolume * 0.6f);
        }

        /// <summary>
        /// Play sand sound
        /// </summary>
        public void PlaySand()
        {
            PlaySound("sand.wav", _ambientVolume * 0.4f);
        }

        /// <summary>
        /// Play train sound
        /// </summary>
        public void PlayTrain()
        {
            PlaySound("train.wav", _ambientVolume * 0.7f);
        }
        #endregion

        #region Music Playback
        /// <summary>
        /// Play drum sound (variants 1-3).
        /// </summary>
        public void PlayDrum(int variant = 1)
        {
            variant = Math.Clamp(variant, 1, 3);
            PlaySound($"drum{variant}.WAV", 0.8f);
        }

        /// <summary>
        /// Play background music (looping)
        /// </summary>
        public void PlayMusic(string musicFile)
        {
            if (_isMusicMuted || !_initialized) return;

            // Stopping first also clears _currentMusic before it is set again. While music is
            // muted, the track is not recorded.
            StopMusic();
            _currentMusic = musicFile;
            StartLoopingSound("music", musicFile, _musicVolume * _masterVolume);
        }

        /// <summary>
        /// Stop background music
        /// </summary>
        public void StopMusic()
        {
            StopLoopingSound("music");
            _currentMusic = null;
        }

        /// <summary>
        /// Play main theme music
        /// </summary>
        public void PlayMainTheme()
        {
            PlayMusic("music.mp3");
        }

        /// <summary>
        /// Play music for a specific zone/map
        /// </summary>
        public void PlayMapMusic(uint mapId)
        {
            // Map different zones to different music tracks
            int track = (int)(mapId % 7) + 1;
            PlayMusic($"music{track:D2}.mp3");
        }

        /// <summary>
        /// Play Christmas music
        /// </summary>
        public void PlayChristmasMusic()
        {
            // Next(1, 4) returns only 1–3, so the 4 → 9 branch never runs.
            int track = _random.Next(1, 4);
            if (track == 4) track = 9;
            PlayMusic($"xmas{track:D2}.mp3");
        }

        /// <summary>
        /// Play registration music
        /// </summary>
        public void PlayRegisterMusic()
        {
            PlayMusic("register.mp3");
        }
        #endregion

        #region Localized Sound Effects
        /// <summary>
        /// Start a looping localized sound (proximity-volume-based).
        /// </summary>
        public void StartLocalizedSound(string key, string soundPath,
            float sourceX, float sourceY, float listenerX, float listenerY,
            float maxDistance = 15f, float baseVolume = 1f)
        {
            var distX = sourceX - listenerX;
            var distY = sourceY - listenerY;
            var dist = MathF.Sqrt(distX * distX + distY * distY);
            // The volume falls off linearly with distance. For example, a distance of 6 with a
            // maximum of 15 gives 0.6. A non-positive maximum gives 0.
            var volume = maxDistance <= 0
                ? 0f
                : Math.Clamp(1f - dist / maxDistance, 0f, 1f);
            EnsureLocalizedSound(key, soundPath, baseVolume * volume);
        }

        public void UpdateLocalizedSounds()
        {
            if (!_initialized)
                return;
            // The device preparation is advanced before any early return, and a device failure can
            // set _audioPreparationUnavailable during this call, which is why the flag is checked
            // right after.
            bool admit = CanPublishPreparedAudio();
            if (_audioPreparationUnavailable)
                return;

            var preparation = _localizedPreparation;
            if (preparation != null && preparation.IsCompleted)
            {
                if (!admit)
                    return;
                string path = _localizedPreparationPath!;
                // The task, path and cancellation source are read and detached together. A result
                // is applied only if it was not cancelled, sound is not muted, and some key still
                // requests that path.
                bool cancelled = _localizedCancellation!.IsCancellationRequested;
                _localizedPreparation = null;
                _localizedPreparationPath = null;
                _localizedCancellation.Dispose();
                _localizedCancellation = null;
                try
                {
                    var prepared = preparation.GetAwaiter().GetResult();
                    if (!cancelled && !_isMuted && HasLocalizedRequest(path))
                    {
                        if (prepared == null)
                        {
                            // A null result means not found. The path is marked failed for good
                            // and is not prepared again unless the device fails or the manager is
                            // disposed, since both clear this set.
                            _failedLocalizedSounds.Add(path);
                            _localizedRetries.Remove(path);
                            LogFile.Write("[SoundManager] Localized sound not found: " + path);
                        }
                        else
                        {
                            var effect = new SoundEffect(prepared.Pcm, prepared.SampleRate,
                                (AudioChannels)prepared.Channels);
                            _localizedSoundCache[path] = effect;
                            LogFile.Write($"[SoundManager] Prepared localized sound: {Path.GetFileName(path)} ({prepared.SampleRate}Hz, {prepared.Channels}ch)");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Superseded or muted preparation.
                }
                catch (Exception ex)
                {
                    if (!cancelled)
                    {
                        // Invalid sound data is a permanent failure. Any other exception backs off
                        // with DeferLocalizedRetry instead.
                        if (ex is InvalidLocalizedSoundDataException)
                        {
                            _failedLocalizedSounds.Add(path);
                            _localizedRetries.Remove(path);
                        }
                        else
                            DeferLocalizedRetry(path);
                        LogFile.Write($"[SoundManager] Failed to prepare localized sound {path}: {ex.Message}");
                    }
                }
            }

            if (_isMuted)
                return;
            // The requests are copied to an array because playing can change the collections.
            // After that, at most one new preparation is started.
            foreach (var (key, request) in _localizedRequests.ToArray())
                PlayPreparedLocalizedSound(key, request);
            StartNextLocalizedPreparation();
        }

        private bool HasLocalizedRequest(string path)
            => _localizedRequests.Values.Any(
                request => string.Equals(request.Path, path, StringComparison.OrdinalIgnoreCase));

        private bool CanRetryLocalizedSound(string path)
            => !_localizedRetries.TryGetValue(path, out var retry)
                || Environment.TickCount64 >= retry.RetryAfter;

        private void DeferLocalizedRetry(string path)
        {
            // The failure count is capped at 8. The delay is 250 ms doubled per failure, capped at
            // 30 s. For example, 1 failure gives 250 ms, 4 gives 2000 ms, and 8 gives 250×128 =
            // 32000 ms, which is capped to 30000 ms.
            int failures = _localizedRetries.TryGetValue(path, out var retry)
                ? Math.Min(retry.Failures + 1, 8)
                : 1;
            long delay = Math.Min(30000L, 250L << (failures - 1));
            _localizedRetries[path] = new LocalizedRetry(
                failures, Environment.TickCount64 + delay);
        }

        private void StartNextLocalizedPreparation()
        {
            // Only one localized preparation runs at a time. The first request whose path is not
            // cached, not failed, and not waiting for a retry is the one started.
            if (_isMuted || !_initialized || _localizedPreparation != null || !CanAdmitPreparedAudio())
                return;

            foreach (var request in _localizedRequests.Values)
            {
                string path = request.Path;
                if (_localizedSoundCache.ContainsKey(path) ||
                    _failedLocalizedSounds.Contains(path) || !CanRetryLocalizedSound(path))
                {
                    continue;
                }

                var cancellation = new CancellationTokenSource();
                _localizedCancellation = cancellation;
                _localizedPreparationPath = path;
                _localizedPreparation = Task.Run(
                    () => LocalizedSoundData.Prepare(path, cancellation.Token));
                break;
            }
        }

        private void CancelUnwantedLocalizedPreparation()
        {
            // The running preparation is cancelled only when no remaining key still asks for its
            // path. Keys that share a path keep it alive.
            if (_localizedPreparationPath != null && !HasLocalizedRequest(_localizedPreparationPath))
                _localizedCancellation?.Cancel();
        }

        private void PlayPreparedLocalizedSound(string key, LocalizedRequest request)
        {
            float finalVolume = request.Volume * _ambientVolume * _masterVolume;

            // An instance that is already playing only gets its volume and loop flag updated. A
            // sound is never restarted here.
            if (_localizedSounds.TryGetValue(key, out var existing))
            {
                existing.Volume = finalVolume;
                existing.IsLooped = request.Loop;
                return;
            }

            // Nothing starts at or below a 0.01 effective volume, or before the effect is cached.
            // The request stays stored, so a later update can start it.
            if (finalVolume <= 0.01f || _failedLocalizedSounds.Contains(request.Path) ||
                !CanRetryLocalizedSound(request.Path) ||
                !_localizedSoundCache.TryGetValue(request.Path, out var soundEffect))
            {
                return;
            }

            SoundEffectInstance? instance = null;
            try
            {
                instance = soundEffect.CreateInstance();
                instance.Volume = finalVolume;
                instance.IsLooped = request.Loop;
                instance.Play();
                _localizedSounds[key] = instance;
                // A successful start clears the retry state. A failed start disposes the instance
                // and backs off.
                _localizedRetries.Remove(request.Path);
            }
            catch (Exception ex)
            {
                instance?.Dispose();
                DeferLocalizedRetry(request.Path);
                LogFile.Write($"[SoundManager] Failed to start localized sound {request.Path}: {ex.Message}");
            }
        }

        /// <summary>
        /// Decode MP3 stream to 16-bit PCM data using NLayer.
        /// Reads all samples sequentially from the decoder.
        /// </summary>
        private static LocalizedSoundData? PrepareMp3FromStream(
            Stream stream,
            string filename,
            CancellationToken cancellation)
        {
            try
            {
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                long byteLen = ms.Length;
                ms.Position = 0;

                LogFile.Write($"[SoundManager] MP3 '{filename}' creating MpegFile from {byteLen} bytes...");
                LogFile.Flush();

                using var mpeg = new NLayer.MpegFile(ms);

                LogFile.Write($"[SoundManager] MP3 '{filename}' MpegFile created, reading properties...");
                LogFile.Flush();

                int sampleRate = mpeg.SampleRate;
                int channels = mpeg.Channels;
                // The expected sample count is interleaved: seconds × rate × channels. For
                // example, 2 s at 44100 Hz in stereo gives 176400 floats.
                long expectedSamples = (long)(mpeg.Duration.TotalSeconds * sampleRate * channels);

                LogFile.Write($"[SoundManager] MP3 '{filename}' info: rate={sampleRate}, ch={channels}, " +
                    $"length={mpeg.Length}, expectedFromDuration={expectedSamples}, " +
                    $"duration={mpeg.Duration}");
                LogFile.Flush();

                // Decode all samples by repeatedly calling ReadSamples until EOF
                var allSamples = new List<float>((int)Math.Min(expectedSamples + 4096, int.MaxValue));
                var chunk = new float[4096];
                int read;
                while ((read = mpeg.ReadSamples(chunk, 0, chunk.Length)) > 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                    for (int i = 0; i < read; i++)
                        allSamples.Add(chunk[i]);
                }

                LogFile.Write($"[SoundManager] MP3 '{filename}' after read: position={mpeg.Position}, " +
                    $"length={mpeg.Length}, time={mpeg.Time}, samples={allSamples.Count}");

                // Fallback: if NLayer stopped early (e.g., encountered corrupted frame),
                // try seeking forward and re-reading
                if (allSamples.Count < expectedSamples * 0.9 && allSamples.Count > 0)
                {
                    LogFile.Write($"[SoundManager] MP3 '{filename}' short read: got {allSamples.Count}, " +
                        $"expected ~{expectedSamples}. Trying workarounds...");

                    // Check if there's unread data at the end
                    long fileLen = mpeg.Length;
                    long currentPos = mpeg.Position;
                    if (currentPos < fileLen)
                    {
                        LogFile.Write($"[SoundManager] MP3 '{filename}' NLayer says more data: pos={currentPos}, len={fileLen}");
                        try
                        {
                            // Advance the position in 576-step increments and retry
                            long frameSize = 576;
                            long tryPos = currentPos;
                            int maxRetries = 20;
                            // Reading resumes from up to 20 positions 576 units further on. Each
                            // successful position is read to the end. Seek errors are logged and
                            // keep whatever was decoded; cancellation still propagates.
                            while (allSamples.Count < expectedSamples && tryPos < fileLen && maxRetries-- > 0)
                            {
                                cancellation.ThrowIfCancellationRequested();
                                tryPos += frameSize;
                                mpeg.Position = tryPos;
                                var extra = new float[4096];
                                int extraRead = mpeg.ReadSamples(extra, 0, extra.Length);
                                if (extraRead > 0)
                                {
                                    for (int i = 0; i < extraRead; i++)
                                        allSamples.Add(extra[i]);

                                    // Read more from this position
                                    while ((extraRead = mpeg.ReadSamples(extra, 0, extra.Length)) > 0)
                                    {
                                        cancellation.ThrowIfCancellationRequested();
                                        for (int i = 0; i < extraRead; i++)
                                            allSamples.Add(extra[i]);
                                    }
                                }
                            }
                            LogFile.Write($"[SoundManager] MP3 '{filename}' after seek retry: {allSamples.Count} samples");
                        }
                        catch (Exception seekEx) when (seekEx is not OperationCanceledException)
                        {
                            LogFile.Write($"[SoundManager] MP3 '{filename}' seek failed: {seekEx.Message}");
                        }
                    }

                    if (allSamples.Count < expectedSamples * 0.9)
                    {
                        LogFile.Write($"[SoundManager] MP3 '{filename}' still short after workarounds: {allSamples.Count} samples. Using available data.");
                    }
                }

                if (allSamples.Count == 0)
                {
                    LogFile.Write($"[SoundManager] MP3 '{filename}' decoded to 0 samples (stream size: {byteLen})");
                    return null;
                }

                // Convert float samples to 16-bit little-endian PCM bytes for SoundEffect
                var pcmBytes = new byte[allSamples.Count * 2];
                for (int i = 0; i < allSamples.Count; i++)
                {
                    // Samples are clamped to [-1, 1] and scaled by 32767, then written low byte
                    // first. For example, 0.5 becomes 16383, written as 0xFF, 0x3F.
                    short sample = (short)(Math.Clamp(allSamples[i], -1.0f, 1.0f) * 32767);
                    pcmBytes[i * 2] = (byte)(sample & 0xFF);
                    pcmBytes[i * 2 + 1] = (byte)((sample >> 8) & 0xFF);
                }

                var prepared = new LocalizedSoundData(pcmBytes, sampleRate, channels);

                // Duration = interleaved samples / channels / rate. For example, 88200 samples, 2
                // channels, 22050 Hz gives 2000 ms.
                float durationMs = ((float)allSamples.Count / channels / sampleRate) * 1000;
                LogFile.Write($"[SoundManager] Decoded '{filename}': {sampleRate}Hz, {channels}ch, {durationMs:F0}ms, " +
                    $"stream={byteLen}bytes");
                return prepared;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LogFile.Write($"[SoundManager] Failed to decode MP3 '{filename}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Create a valid RIFF WAV stream from raw PCM data.
        /// </summary>
        private static MemoryStream CreateWavStream(byte[] pcmData, int sampleRate, int channels, int bitsPerSample)
        {
            var ms = new MemoryStream();
            using (var writer = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
            {
                // For example, 44100 Hz, 2 channels and 16 bits give a byte rate of 176400 and a
                // block align of 4.
                int byteRate = sampleRate * channels * bitsPerSample / 8;
                short blockAlign = (short)(channels * bitsPerSample / 8);

                // RIFF header
                writer.Write(new[] { 'R', 'I', 'F', 'F' });
                // The RIFF size is the 36 header bytes after this field plus the data length. For
                // example, 1000 PCM bytes give 1036.
                writer.Write((int)(36 + pcmData.Length));
                writer.Write(new[] { 'W', 'A', 'V', 'E' });

                // fmt subchunk
                writer.Write(new[] { 'f', 'm', 't', ' ' });
                writer.Write((int)16);
                writer.Write((short)1); // PCM
                writer.Write((short)channels);
                writer.Write(sampleRate);
                writer.Write(byteRate);
                writer.Write(blockAlign);
                writer.Write((short)bitsPerSample);

                // data subchunk
                writer.Write(new[] { 'd', 'a', 't', 'a' });
                writer.Write((int)pcmData.Length);
                writer.Write(pcmData);

                writer.Flush();
            }
            ms.Position = 0;
            return ms;
        }

        /// <summary>
        /// Ensure a localized sound effect is playing and update its volume.
        /// Called each frame while a mount/entity is near the sound source.
        /// </summary>
        public void EnsureLocalizedSound(string key, string soundPath, float volume, bool looping = true)
        {
            if (!_initialized || !CanAdmitPreparedAudio())
                return;

            volume = Math.Clamp(volume, 0f, 1f);
            // Empty paths, NaN volumes, and volumes at or below 0.01 after the ambient and master
            // multipliers stop the key. For example, with 0.7 ambient and 1.0 master, a volume of
            // 0.014 or less is silent.
            if (string.IsNullOrEmpty(soundPath) || !float.IsFinite(volume)
                || volume * _ambientVolume * _masterVolume <= 0.01f)
            {
                StopLocalizedSound(key);
                return;
            }
            soundPath = soundPath.Replace('\\', '/');
            // Switching a key to a different path stops its old instance first, so the new path is
            // not treated as the one already playing.
            if (_localizedRequests.TryGetValue(key, out var current) &&
                !string.Equals(current.Path, soundPath, StringComparison.OrdinalIgnoreCase))
            {
                StopLocalizedSound(key);
            }

            var request = new LocalizedRequest(soundPath, volume, looping);
            _localizedRequests[key] = request;
            // While muted, the request is still recorded, so unmuting lets UpdateLocalizedSounds
            // start it.
            if (_isMuted)
                return;

            PlayPreparedLocalizedSound(key, request);
            StartNextLocalizedPreparation();
        }

        /// <summary>
        /// Update volume of an existing localized sound based on proximity.
        /// </summary>
        public void UpdateLocalizedSoundVolume(string key, float sourceX, float sourceY, float listenerX, float listenerY, float maxDistance = 15f, float baseVolume = 1f)
        {
            var distX = sourceX - listenerX;
            var distY = sourceY - listenerY;
            var dist = MathF.Sqrt(distX * distX + distY * distY);
            // The same linear falloff as StartLocalizedSound. Keys without a request are ignored,
            // so this never starts a new sound.
            var volume = maxDistance <= 0 ? 0f : Math.Clamp(1f - dist / maxDistance, 0f, 1f);

            if (!_localizedRequests.TryGetValue(key, out var request))
                return;
            EnsureLocalizedSound(key, request.Path, baseVolume * volume, request.Loop);
        }

        /// <summary>
        /// Stop a localized sound effect.
        /// </summary>
        public void StopLocalizedSound(string key)
        {
            _localizedRequests.Remove(key);
            CancelUnwantedLocalizedPreparation();
            if (_localizedSounds.Remove(key, out var instance))
            {
                instance.Stop();
                instance.Dispose();
            }
        }

        /// <summary>
        /// Stop all localized sounds.
        /// </summary>
        public void StopAllLocalizedSounds()
        {
            _localizedRequests.Clear();
            // This cancels any running preparation, even for paths other keys may want later. The
            // cache itself is kept.
            _localizedCancellation?.Cancel();
            foreach (var instance in _localizedSounds.Values)
            {
                instance.Stop();
                instance.Dispose();
            }
            _localizedSounds.Clear();
        }
        #endregion

        #region Looping Sounds
        private void StartLoopingSound(string key, string filename, float volume)
        {
            long generation;

            if (_isMuted || !_initialized || !CanAdmitPreparedAudio())
                return;
            if (key == "music" && _isMusicMuted)
                return;

            // Stopping first bumps this key's generation, so a prepared callback from an earlier
            // call no longer matches.
            StopLoopingSound(key);

            var soundEffect = GetOrLoadSound(filename);
            if (soundEffect == null)
            {
                // The generation captured here is compared again in the callback. Any later start
                // or stop of the same key makes the callback do nothing.
                generation = _loopGeneration.GetValueOrDefault(key);
                RequestPreparedSound(
                    filename,
                    () =>
                    {
                        // Do not start a stale prepared loop after
                        // the caller has selected a later loop/silence.
                        if (_loopGeneration.GetValueOrDefault(key) == generation)
                            StartLoopingSound(key, filename, volume);
                    });
                return;
            }

            var instance = soundEffect.CreateInstance();
            instance.IsLooped = true;
            // The volume passed in already includes master for music, so master is applied twice
            // at this start. UpdateLoopingVolumes applies it once.
            instance.Volume = volume * _masterVolume;
            instance.Play();
            _loopingSounds[key] = instance;
        }

        private void StopLoopingSound(string key)
        {
            // The generation is bumped even when nothing is playing, so a pending prepared loop
            // for this key is dropped.
            _loopGeneration[key] = _loopGeneration.GetValueOrDefault(key) + 1;

            if (_loopingSounds.TryGetValue(key, out var instance))
            {
                instance.Stop();
                instance.Dispose();
                _loopingSounds.Remove(key);
            }
        }

        public void StopAllLoopingSounds()
        {
            // Only keys that have a generation are bumped. Any key that was never started or
            // stopped has no pending callback to cancel.
            foreach (var key in _loopGeneration.Keys.ToArray())
                _loopGeneration[key]++;

            foreach (var instance in _loopingSounds.Values)
            {
                instance.Stop();
                instance.Dispose();
            }
            _loopingSounds.Clear();
        }
        #endregion

        #region Volume Control
        /// <summary>
        /// Set master volume (affects all sounds)
        /// </summary>
        public void SetMasterVolume(float volume)
        {
            _masterVolume = Math.Clamp(volume, 0f, 1f);
            UpdateLoopingVolumes();
        }

        /// <summary>
        /// Set sound effects volume
        /// </summary>
        public void SetSFXVolume(float volume)
        {
            _sfxVolume = Math.Clamp(volume, 0f, 1f);
        }

        /// <summary>
        /// Set music volume
        /// </summary>
        public void SetMusicVolume(float volume)
        {
            _musicVolume = Math.Clamp(volume, 0f, 1f);
            // Only music is updated here. Other loops keep their previous volume until master or
            // ambient changes.
            if (_loopingSounds.TryGetValue("music", out var music))
            {
                music.Volume = _musicVolume * _masterVolume;
            }
        }

        /// <summary>
        /// Set ambient sounds volume
        /// </summary>
        public void SetAmbientVolume(float volume)
        {
            _ambientVolume = Math.Clamp(volume, 0f, 1f);
            UpdateLoopingVolumes();
        }

        /// <summary>
        /// Set UI sounds volume
        /// </summary>
        public void SetUIVolume(float volume)
        {
            _uiVolume = Math.Clamp(volume, 0f, 1f);
        }

        private void UpdateLoopingVolumes()
        {
            foreach (var kvp in _loopingSounds)
            {
                // Every non-music loop, such as rain and wind, is set to the ambient volume times
                // master, without the 0.5 and 0.4 factors used at start.
                float volumeMul = kvp.Key == "music" ? _musicVolume : _ambientVolume;
                kvp.Value.Volume = volumeMul * _masterVolume;
            }
        }
        #endregion

        #region Playback Control
        /// <summary>
        /// Toggle mute for all sounds
        /// </summary>
        public void ToggleMute()
        {
            _isMuted = !_isMuted;

            if (_isMuted)
            {
                // Muting invalidates pending one-shot plays and cancels localized preparation.
                // Loops and localized instances are paused, not stopped.
                _playbackGeneration++;
                _localizedCancellation?.Cancel();
                foreach (var instance in _localizedSounds.Values)
                    instance.Pause();
            }
            else
            {
                foreach (var instance in _localizedSounds.Values)
                    instance.Resume();
            }

            if (_isMuted)
            {
                foreach (var instance in _loopingSounds.Values)
                    instance.Pause();
            }
            else
            {
                foreach (var kvp in _loopingSounds)
                    if (kvp.Key != "music" || !_isMusicMuted)
                        kvp.Value.Resume();
            }
        }

        /// <summary>
        /// Toggle music mute
        /// </summary>
        public void ToggleMusicMute()
        {
            _isMusicMuted = !_isMusicMuted;

            if (_loopingSounds.TryGetValue("music", out var music))
            {
                if (_isMusicMuted)
                    music.Pause();
                else
                    music.Resume();
            }
        }

        /// <summary>
        /// Check if sounds are muted
        /// </summary>
        public bool IsMuted => _isMuted;

        /// <summary>
        /// Check if music is muted
        /// </summary>
        public bool IsMusicMuted => _isMusicMuted;

        /// <summary>
        /// Get master volume level
        /// </summary>
        public float MasterVolume => _masterVolume;

        public float VoiceOverVolume =>
            _masterVolume * RenraDex.Game.UI.PerformanceSettings.VoiceOverVolume;

        /// <summary>
        /// Get SFX volume level
        /// </summary>
        public float SFXVolume => _sfxVolume;

        /// <summary>
        /// Get music volume level
        /// </summary>
        public float MusicVolume => _musicVolume;
        #endregion

        #region Cleanup
        public void Dispose()
        {
            // Marking the manager uninitialized first makes any callback that runs during the
            // teardown below return early.
            _initialized = false;

            DisposePreparedSounds();

            // Stop and dispose localized sounds and cached effects
            StopAllLocalizedSounds();
            foreach (var cached in _localizedSoundCache.Values)
                cached.Dispose();
            _localizedSoundCache.Clear();
            _failedLocalizedSounds.Clear();
            _localizedRetries.Clear();
            DisposeLocalizedPreparation();

            // Stop and dispose looping sounds
            StopAllLoopingSounds();

            // Dispose single sound instances
            foreach (var instance in _singleSounds.Values)
            {
                instance.Dispose();
            }
            _singleSounds.Clear();

            // Dispose cached sound effects
            foreach (var sound in _soundEffects.Values)
            {
                sound.Dispose();
            }
            _soundEffects.Clear();

            // Clearing the singleton lets Instance build a new, uninitialized manager on the next
            // access.
            _instance = null;
        }

        public (int Prepared, int Queued, bool Active, int Rejected) PreparedAudioWorkload =>
            (_preparedSoundRequests.Count, _preparedSoundQueue.Count,
             _generalSoundPreparation != null, _rejectedPreparedSoundRequests);
        #endregion

        private bool CanPublishPreparedAudio()
        {
            if (!CanAdmitPreparedAudio())
                return false;
            // Publishing additionally needs the device preparation to be finished. Admission only
            // needs it not to have failed.
            _audioDevicePreparation.Begin();
            bool completed = _audioDevicePreparation.TryComplete(out string? error);
            if (error != null)
                StopPreparationAfterDeviceFailure(error);
            return completed;
        }

        private bool CanAdmitPreparedAudio()
        {
            if (_audioPreparationUnavailable)
                return false;
            _audioDevicePreparation.TryComplete(out string? error);
            if (error == null)
                return true;
            StopPreparationAfterDeviceFailure(error);
            return false;
        }

        private void StopPreparationAfterDeviceFailure(string error)
        {
            if (_audioPreparationUnavailable)
                return;
            // A device failure is handled once. All prepared and localized audio state is dropped,
            // and new requests are refused until the manager is replaced.
            _audioPreparationUnavailable = true;
            LogFile.Write("[SoundManager] Audio device is unavailable: " + error);
            DisposePreparedSounds();
            StopAllLocalizedSounds();
            DisposeLocalizedPreparation();
            _failedLocalizedSounds.Clear();
            _localizedRetries.Clear();
        }

        private void DisposeLocalizedPreparation()
        {
            var preparation = _localizedPreparation;
            var cancellation = _localizedCancellation;
            _localizedPreparation = null;
            _localizedCancellation = null;
            _localizedPreparationPath = null;
            cancellation?.Cancel();
            if (preparation != null)
            {
                preparation.ContinueWith(completed =>
                {
                    // The fault is observed so it is not reported as unobserved. The cancellation
                    // source is disposed only after the task no longer uses it.
                    _ = completed.Exception;
                    cancellation?.Dispose();
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            }
            else
                cancellation?.Dispose();
        }

        // Disk/content probing runs on a background task, not in the main-loop path.
        public void UpdatePreparedSounds()
        {
            if (!_initialized)
                return;
            bool admit = CanPublishPreparedAudio();
            if (_audioPreparationUnavailable)
                return;

            // Cancel the running preparation as soon as its request is no longer wanted.
            SoundRequest? activeGeneral = _activeGeneralSound;
            // A running request that reports it is no longer wanted is cancelled before the
            // results are checked, so its result is discarded this frame.
            if (activeGeneral != null && activeGeneral.Wanted?.Invoke() == false)
                _generalSoundCancellation?.Cancel();

            var preparation = _generalSoundPreparation;
            // Results are taken only once the task has finished and the audio device has finished
            // its own preparation. Until then the completed task stays in place and is looked at
            // again on the next update.
            if (preparation != null && preparation.IsCompleted)
            {
                if (!admit)
                    return;
                SoundRequest request = _activeGeneralSound!;
                bool cancelled = _generalSoundCancellation!.IsCancellationRequested;
                _generalSoundPreparation = null;
                _activeGeneralSound = null;
                _generalSoundCancellation.Dispose();
                _generalSoundCancellation = null;
                // A request counts as current only if the dictionary still holds this exact
                // object. A newer request for the same key must not be removed or published by an
                // older result.
                bool current = _preparedSoundRequests.TryGetValue(request.Key, out var currentRequest)
                    && ReferenceEquals(request, currentRequest);
                if (current)
                    _preparedSoundRequests.Remove(request.Key);
                try
                {
                    var prepared = preparation.GetAwaiter().GetResult();
                    // Only publish results for requests that are still current.
                    if (!cancelled && current)
                    {
                        if (request.Wanted?.Invoke() ?? true)
                        {
                            if (prepared == null)
                                RememberMissingSound(request);
                            request.Publish?.Invoke(prepared);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation means the selection changed; suppress stale publication.
                }
                catch (Exception ex)
                {
                    if (!cancelled && current)
                    {
                        // Invalid voice data is remembered as missing; other failures are
                        // retried after a delay, with a bounded retry table.
                        if (request.Voice && ex is InvalidLocalizedSoundDataException)
                            RememberMissingSound(request);
                        else
                        {
                            // The retry table holds at most 128 paths. When it is full, the entry
                            // with the earliest retry time is evicted. Each failure delays the
                            // next attempt by 500 ms.
                            if (_preparedSoundRetry.Count >= 128)
                            {
                                _preparedSoundRetry.Remove(_preparedSoundRetry.MinBy(pair => pair.Value).Key);
                            }
                            _preparedSoundRetry[request.Path] = Environment.TickCount64 + 500;
                        }
                        LogFile.Write($"[SoundManager] Audio preparation/publication failed for '{request.Path}': {ex.Message}");
                    }
                }
            }

            if (_generalSoundPreparation != null)
                return;
            LinkedListNode<SoundRequest>? node;
            // Picks the next request to prepare. Entries that were replaced under the same key
            // (not the same object) or are no longer wanted are dropped here instead of being
            // removed from the queue when they were superseded. Only one general preparation runs
            // at a time, so the loop stops after starting one.
            while ((node = _preparedSoundQueue.First) != null)
            {
                var selected = node.Value;
                _preparedSoundQueue.RemoveFirst();
                selected.Node = null;
                if (!_preparedSoundRequests.TryGetValue(selected.Key, out var current) ||
                    !ReferenceEquals(selected, current))
                {
                    continue;
                }
                if (selected.Wanted?.Invoke() == false)
                {
                    _preparedSoundRequests.Remove(selected.Key);
                    continue;
                }
                var cancellation = _generalSoundCancellation = new CancellationTokenSource();
                _activeGeneralSound = selected;
                _generalSoundPreparation = Task.Run(async () =>
                {
                    // The task first waits on the semaphore and releases it in finally, so a
                    // cancelled wait never releases a slot it did not take. Voice requests use the
                    // exact path; other requests go through the extension and case search.
                    await GeneralSoundReader.WaitAsync(cancellation.Token).ConfigureAwait(false);
                    try
                    {
                        return selected.Voice
                            ? PrepareExactSound(
                                selected.Path, selected.Root, cancellation.Token, true)
                            : PrepareGeneralSound(selected.Path, selected.Root, cancellation.Token);
                    }
                    finally
                    {
                        GeneralSoundReader.Release();
                    }
                }, cancellation.Token);
                break;
            }
        }

        private void RequestPreparedSound(string filename, Action? play = null)
        {
            // Nonblocking admission: the request is queued and prepared in the background.
            if (!CanAdmitPreparedAudio())
                return;
            filename = filename.ToLowerInvariant();
            // Skip sounds known to be missing and sounds waiting for a retry.
            if (_missingSounds.Contains(filename) || IsSoundRetryDelayed(filename))
                return;
            // A request whose running preparation has already been cancelled is dropped here, so a
            // new play call starts a fresh request instead of attaching to a result that will
            // never be published.
            if (_preparedSoundRequests.TryGetValue(filename, out var preparedRequest)
                && ReferenceEquals(preparedRequest, _activeGeneralSound)
                && (_generalSoundCancellation?.IsCancellationRequested ?? false))
            {
                _preparedSoundRequests.Remove(filename);
            }
            if (!_preparedSoundRequests.TryGetValue(filename, out var request))
            {
                request = new SoundRequest(filename, filename, _soundPath, false)
                    { Interactive = play != null };
                if (!AdmitSoundRequest(request))
                    return;
            }
            else if (play != null && !request.Interactive)
            {
                request.Interactive = true;
                if (request.Node != null)
                {
                    _preparedSoundQueue.Remove(request.Node);
                    QueueByPriority(request);
                }
            }
            // A preload (play == null) leaves an existing Publish as it is, so it cannot replace a
            // pending play callback. Any other call replaces Publish, and only the latest callback
            // runs.
            if (play == null && request.Publish != null)
                return;
            request.Publish = data =>
            {
                if (data != null)
                {
                    // The decoded effect is cached under the lower-cased name, which is the same
                    // key GetOrLoadSound looks up. The play callback runs only when decoding
                    // succeeded.
                    _soundEffects[filename] = new SoundEffect(
                        data.Pcm, data.SampleRate, (AudioChannels)data.Channels);
                    play?.Invoke();
                }
            };
        }

        /// <summary>
        /// Request a voice-over sentence. Callers supply the resolved path;
        /// content access is deferred to UpdatePreparedSounds.
        /// </summary>
        internal void RequestPreparedVoice(
            string owner,
            string path,
            string contentRoot,
            Action<LocalizedSoundData?> publish,
            Func<bool> wanted)
        {
            if (!_initialized || !CanAdmitPreparedAudio())
                return;
            // A repeated request from the same owner for the same path only updates the callbacks,
            // so a request that is already queued or running keeps its place.
            if (_preparedSoundRequests.TryGetValue(owner, out var existing) && existing.Path == path)
            {
                existing.Publish = publish;
                existing.Wanted = wanted;
                return;
            }
            // A different path replaces the owner's previous request and cancels its preparation
            // if it is the one running.
            CancelPreparedVoice(owner);
            if (_missingPreparedVoices.Contains(path) || IsSoundRetryDelayed(path))
                return;
            var request = new SoundRequest(owner, path, contentRoot, true)
            {
                Publish = publish,
                Wanted = wanted,
                Interactive = true
            };
            if (AdmitSoundRequest(request))
            {
                // A voice request must not wait behind a non-interactive music/UI prepare.
                var activeGeneral = _activeGeneralSound;
                // Cancelling a running non-interactive, non-voice preparation frees the single
                // reader for the voice request. The cancelled sound is published only if it is
                // requested again.
                if (activeGeneral is { Voice: false, Interactive: false })
                    _generalSoundCancellation?.Cancel();
            }
        }

        internal void CancelPreparedVoice(string owner)
        {
            if (_preparedSoundRequests.Remove(owner, out var request) && request.Node != null)
            {
                _preparedSoundQueue.Remove(request.Node);
                // The queue node is removed in constant time. The active preparation is cancelled
                // only if it belongs to this owner.
                request.Node = null;
            }
            if (_activeGeneralSound?.Key == owner)
                _generalSoundCancellation?.Cancel();
        }

        private bool IsSoundRetryDelayed(string path)
            => _preparedSoundRetry.TryGetValue(path, out long retryAfter)
                && Environment.TickCount64 < retryAfter;

        private bool AdmitSoundRequest(SoundRequest request)
        {
            // Bound the number of pending requests; when full, evict a queued
            // lower-priority request or reject the new one.
            int limit = request.Interactive ? 64 : 48;
            if (_preparedSoundRequests.Count >= limit)
            {
                var eviction = request.Interactive
                    ? _preparedSoundQueue.FirstOrDefault(p => !p.Interactive)
                    : null;
                eviction ??= request.Voice
                    ? _preparedSoundQueue.FirstOrDefault(p => !p.Voice)
                    : null;
                if (eviction == null)
                {
                    _rejectedPreparedSoundRequests++;
                    return false;
                }
                _preparedSoundRequests.Remove(eviction.Key);
                _preparedSoundQueue.Remove(eviction.Node!);
                eviction.Node = null;
                _rejectedPreparedSoundRequests++;
            }
            _preparedSoundRequests[request.Key] = request;
            // Keep voice and interactive requests ahead of ambient/UI work.
            QueueByPriority(request);
            return true;
        }

        private void QueueByPriority(SoundRequest request)
        {
            // Lower rank is served first: voice 0, interactive 1, everything else 2. Insertion
            // goes after every entry of equal or lower rank, so order within a band stays first
            // in, first out.
            static int Rank(SoundRequest value) => value switch
            {
                { Voice: true } => 0,
                { Interactive: true } => 1,
                _ => 2
            };
            var rank = Rank(request);
            var insertion = _preparedSoundQueue.First;
            while (insertion != null && Rank(insertion.Value) <= rank)
                insertion = insertion.Next;
            request.Node = insertion == null
                ? _preparedSoundQueue.AddLast(request)
                : _preparedSoundQueue.AddBefore(insertion, request);
        }

        private void RememberMissingSound(SoundRequest request)
        {
            var missing = request.Voice ? _missingPreparedVoices : _missingSounds;
            if (missing.Add(request.Path))
                _negativeSoundOrder.Enqueue((request.Voice, request.Path));
            // The missing-sound sets are bounded to 512 entries in total across voice and general
            // paths. The oldest entries are forgotten first, so a sound that was added later gets
            // probed again eventually.
            while (_negativeSoundOrder.Count > 512)
            {
                var expired = _negativeSoundOrder.Dequeue();
                (expired.Voice ? _missingPreparedVoices : _missingSounds)
                    .Remove(expired.Path);
            }
        }

        /// <summary>
        /// Plays the first candidate that is available; a missing candidate
        /// falls through to the next one. Uncached candidates are queued for
        /// background preparation rather than loaded synchronously.
        /// </summary>
        private void PlayFirstAvailable(IEnumerable<string> candidates, float volume)
        {
            var paths = candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var generation = _playbackGeneration;

            // Each candidate is tried in order. If a candidate's preparation publishes null, the
            // wrapped Publish moves on to the next index. Missing candidates are skipped right
            // away. Bumping _playbackGeneration, muting, or disposing ends the chain.
            void TryAt(int index)
            {
                if (generation != _playbackGeneration || _isMuted ||
                    !_initialized || index >= paths.Length)
                    return;
                var path = paths[index];
                if (_soundEffects.ContainsKey(path.ToLowerInvariant()))
                {
                    PlaySound(path, volume);
                    return;
                }
                if (_missingSounds.Contains(path.ToLowerInvariant()))
                {
                    TryAt(index + 1);
                    return;
                }
                RequestPreparedSound(path, () =>
                {
                    if (generation == _playbackGeneration)
                        PlaySound(path, volume);
                });
                if (_preparedSoundRequests.TryGetValue(path, out var request))
                {
                    // The earlier Publish is wrapped rather than replaced, so the caching and play
                    // callback set by RequestPreparedSound still run before the fallback.
                    var previous = request.Publish;
                    request.Publish = data =>
                    {
                        previous?.Invoke(data);
                        if (data == null)
                            TryAt(index + 1);
                    };
                }
            }
            TryAt(0);
        }

        private static LocalizedSoundData? PrepareGeneralSound(
            string filename, string soundRoot, CancellationToken token)
        {
            var baseName = Path.GetFileNameWithoutExtension(filename);
            // The requested extension is tried first, then .wav and .mp3. For example, "hit.ogg"
            // tries .ogg, .wav, .mp3, and "hit.wav" tries .wav, .mp3. A name without an extension
            // skips the empty entry.
            foreach (var extension in new[]
            {
                Path.GetExtension(filename).ToLowerInvariant(), ".wav", ".mp3"
            }.Distinct())
            {
                if (extension.Length == 0 || !GameContentManager.IsInitialized)
                    continue;
                var content = ReadGeneralContent("sound/" + baseName + extension, token);
                if (content == null)
                    continue;
                var prepared = DecodeGeneralSound(content, baseName + extension, token);
                if (prepared != null)
                    return prepared;
            }
            // Fallback to loose files: the exact path first, then a case-insensitive name match in
            // the same directory, then the base name with each extension in both cases under the
            // sound root.
            var path = WithContentLease(() =>
            {
                var full = Path.Combine(soundRoot, filename);
                if (!ContentFile.Exists(full))
                {
                    var soundDir = Path.GetDirectoryName(full) ?? soundRoot;
                    if (ContentFile.DirectoryExists(soundDir))
                    {
                        var matches = ContentFile.GetFiles(soundDir, "*", SearchOption.TopDirectoryOnly);
                        full = matches.FirstOrDefault(f =>
                            Path.GetFileName(f).Equals(Path.GetFileName(full), StringComparison.OrdinalIgnoreCase)) ?? full;
                    }
                }
                // Try common extensions when file is missing
                if (!ContentFile.Exists(full))
                {
                    foreach (var ext in new[] { ".wav", ".WAV", ".mp3", ".MP3" })
                    {
                        var alt = Path.Combine(soundRoot, baseName + ext);
                        if (ContentFile.Exists(alt)) { full = alt; break; }
                    }
                }
                return ContentFile.Exists(full) ? full : null;
            });
            return path == null ? null : PrepareExactSound(path, "", token, false);
        }

        // Exact lookup: `path` already includes its extension. Relative paths are read
        // through the content providers first, then from the content files.
        private static LocalizedSoundData? PrepareExactSound(
            string path, string root, CancellationToken token, bool voice)
        {
            token.ThrowIfCancellationRequested();
            // Rooted paths skip the content providers and are read only from the files.
            byte[]? content = GameContentManager.IsInitialized && !Path.IsPathRooted(path)
                ? ReadGeneralContent(path, token)
                : null;
            content ??= WithContentLease(() =>
            {
                using var stream = ContentFile.OpenRead(Path.Combine(root, path));
                if (stream == null)
                    return null;
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                return buffer.ToArray();
            });
            return content == null ? null
                : voice ? LocalizedSoundData.DecodeOwned(content, path, token)
                : DecodeGeneralSound(content, path, token);
        }

        private static byte[]? ReadGeneralContent(string path, CancellationToken token)
            => WithContentLease(() =>
            {
                token.ThrowIfCancellationRequested();
                using var stream = GameContentManager.OpenFile(path);
                if (stream == null)
                    return null;
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                return buffer.ToArray();
            });

        private static T WithContentLease<T>(Func<T> read)
            => GameContentManager.IsInitialized
                ? GameContentManager.ReadWithProviderLifetime(read)
                : read();

        private static LocalizedSoundData? DecodeGeneralSound(
            byte[] bytes, string path, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
            {
                using var stream = new MemoryStream(bytes, writable: false);
                return PrepareMp3FromStream(stream, path, token);
            }
            try
            {
                return LocalizedSoundData.DecodeOwned(bytes, path, token);
            }
            catch (InvalidLocalizedSoundDataException ex)
            {
                LogFile.Write($"[SoundManager] Invalid sound '{path}': {ex.Message}");
                return null;
            }
        }

        private void DisposePreparedSounds()
        {
            // Bumping the generation makes every pending play callback and fallback chain stale,
            // so nothing queued before this point can start playing later.
            _playbackGeneration++;
            _preparedSoundRequests.Clear();
            _preparedSoundQueue.Clear();
            _preparedSoundRetry.Clear();
            _missingPreparedVoices.Clear();
            _negativeSoundOrder.Clear();
            _missingSounds.Clear();
            // Clearing loop generations resets every key to 0. Any pending loop callback that
            // captured a higher generation will no longer match and will not start.
            _loopGeneration.Clear();

            // Detach first so the singleton no longer references the running
            // preparation or its cancellation source.
            var preparation = _generalSoundPreparation;
            var cancellation = _generalSoundCancellation;
            _generalSoundPreparation = null;
            _generalSoundCancellation = null;
            _activeGeneralSound = null;
            cancellation?.Cancel();
            if (preparation == null)
            {
                cancellation?.Dispose();
                return;
            }

            preparation.ContinueWith(completed =>
            {
                _ = completed.Exception;
                cancellation?.Dispose();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }
}
