using RenraDex.Core;
using RenraDex.Core.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using System.Text.Json;

namespace RenraDex.Game.Audio;

/// <summary>
/// Three-cue (aggro/idle/hurt) monster voice playback keyed by monster family.
///
/// Consumes a manifest at <c>sounds/monsters/voice_manifest.json</c>: family → cue arrays of
/// .wav file paths relative to <c>sounds/monsters/</c>. Decoded sound effects are kept
/// in an LRU cache bounded by <see cref="CacheCap"/>.
/// </summary>
public sealed class MonsterVoiceSystem
{
    private readonly Dictionary<string, Dictionary<string, List<string>>> _manifest = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SoundEffect> _cache = new();
    private readonly LinkedList<string> _lru = new();
    private const int CacheCap = 64;
    private readonly Dictionary<uint, DateTime> _monsterCooldownUntil = new();
    private readonly HashSet<string> _warnedKeys = new();
    private readonly Random _rng = new();
    private string _contentRoot = string.Empty;
    private bool _initialized;

    /// <summary>Audible range; volume falls off linearly to zero at this distance.</summary>
    private const float AudibleRangeTiles = 12f;

    /// <summary>Load the manifest. A missing or empty manifest leaves the feature inert.</summary>
    public void Initialize(string contentRoot)
    {
        // Repeat calls are ignored, including after a failed or missing manifest, so the manifest
        // is read once per instance.
        if (_initialized) return;
        _contentRoot = contentRoot;
        string path = Path.Combine(contentRoot, "sounds", "monsters", "voice_manifest.json");
        if (!ContentFile.Exists(path))
        {
            LogFile.Write("[MonsterVoice] manifest missing - feature inert");
            _initialized = true;  // inert-by-design
            return;
        }
        try
        {
            string json = ContentFile.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json)) { LogFile.Write("[MonsterVoice] manifest empty - feature inert"); _initialized = true; return; }
            using var doc = JsonDocument.Parse(json);
            // Family and cue names are matched case-insensitively; empty file names, empty cues
            // and families with no cues are dropped, so Play only ever sees non-empty pools.
            foreach (var famProp in doc.RootElement.EnumerateObject())
            {
                var cues = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var cueProp in famProp.Value.EnumerateObject())
                {
                    var list = new List<string>();
                    foreach (var elem in cueProp.Value.EnumerateArray())
                    {
                        string? f = elem.GetString();
                        if (!string.IsNullOrEmpty(f)) list.Add(f);
                    }
                    if (list.Count > 0) cues[cueProp.Name] = list;
                }
                if (cues.Count > 0) _manifest[famProp.Name] = cues;
            }
            LogFile.Write($"[MonsterVoice] loaded {_manifest.Count} family entries");
        }
        catch (Exception ex) { LogFile.Error($"[MonsterVoice] manifest parse failed: {ex.Message}"); }
        // Set even after a parse failure, leaving any families parsed before the error usable and
        // the rest inert.
        _initialized = true;
    }

    /// <summary>
    /// Play one voice cue. <paramref name="cueType"/>: 0=AGGRO, 1=IDLE, 2=HURT.
    /// </summary>
    /// <param name="monsterUid">Entity UID for the 1-s per-monster cooldown.</param>
    /// <param name="familyKey">Monster family key, e.g. "1100".</param>
    /// <param name="cueType">0 AGGRO, 1 IDLE, 2 HURT.</param>
    /// <param name="worldPos">Monster world position.</param>
    /// <param name="localPlayerPos">Local player world position.</param>
    /// <param name="sfxVolume">User SFX master volume (0..1).</param>
    public void Play(uint monsterUid, string familyKey, byte cueType,
                     Vector2 worldPos, Vector2 localPlayerPos, float sfxVolume)
    {
        if (!_initialized) return;
        if (string.IsNullOrEmpty(familyKey)) return;
        // Unknown families and cues log once per key, so a frequent miss does not flood the log.
        if (!_manifest.TryGetValue(familyKey, out var cues)) { WarnOnce($"family:{familyKey}"); return; }

        string? cueKey = cueType switch { 0 => "aggro", 1 => "idle", 2 => "hurt", _ => null };
        if (cueKey == null) return;
        if (!cues.TryGetValue(cueKey, out var pool) || pool.Count == 0) { WarnOnce($"cue:{familyKey}.{cueKey}"); return; }

        DateTime now = DateTime.UtcNow;
        // The cooldown is taken before the file loads, so a cue that fails to load still blocks
        // that monster for one second. Entries are kept per UID and never removed.
        if (_monsterCooldownUntil.TryGetValue(monsterUid, out var until) && now < until) return;
        _monsterCooldownUntil[monsterUid] = now.AddSeconds(1);

        string pickRel = pool[_rng.Next(pool.Count)];
        SoundEffect? sfx = LoadFromCache(pickRel); if (sfx == null) return;

        float dist = Vector2.Distance(worldPos, localPlayerPos);
        // For example 6 tiles away with SFX volume 0.8 gives (1 - 6/12) * 0.8 = 0.4.
        float vol = Math.Clamp(1f - (dist / AudibleRangeTiles), 0f, 1f) * sfxVolume;
        // Pan uses only the horizontal offset, reaching full left or right at 12 tiles.
        float pan = Math.Clamp((worldPos.X - localPlayerPos.X) / AudibleRangeTiles, -1f, 1f);
        // Near-silent cues are skipped after the cooldown is set, so a far monster still waits a
        // second.
        if (vol <= 0.001f) return;

        SoundEffectInstance inst = sfx.CreateInstance();
        inst.Volume = vol;
        inst.Pan = pan;
        inst.Play();
    }

    private SoundEffect? LoadFromCache(string relPath)
    {
        if (_cache.TryGetValue(relPath, out var cached))
        {
            // A hit moves the path to the front, so the tail is always the least recently used
            // entry.
            _lru.Remove(relPath);
            _lru.AddFirst(relPath);
            return cached;
        }
        string abs = Path.Combine(_contentRoot, "sounds", "monsters", relPath);
        if (!ContentFile.Exists(abs)) { WarnOnce($"file:{relPath}"); return null; }
        try
        {
            using Stream? s = ContentFile.OpenRead(abs);
            if (s == null) { WarnOnce($"file:{relPath}"); return null; }
            SoundEffect sfx = SoundEffect.FromStream(s);
            _cache[relPath] = sfx;
            _lru.AddFirst(relPath);
            // Eviction disposes the decoded effect; the entry just added sits at the front and is
            // never the one evicted.
            while (_lru.Count > CacheCap)
            {
                LinkedListNode<string>? last = _lru.Last;
                if (last == null) break;  // list drained out from under us - nothing left to evict
                string evict = last.Value;
                _lru.RemoveLast();
                if (_cache.TryGetValue(evict, out var dropped))
                {
                    dropped.Dispose();
                    _cache.Remove(evict);
                }
            }
            return sfx;
        }
        catch (Exception ex) { LogFile.Error($"[MonsterVoice] load failed {relPath}: {ex.Message}"); return null; }
    }

    private void WarnOnce(string key)
    {
        if (_warnedKeys.Add(key)) LogFile.Write($"[MonsterVoice] warn-once: {key}");
    }
}
