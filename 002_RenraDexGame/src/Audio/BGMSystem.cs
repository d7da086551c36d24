using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenraDex.Core;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Content;

namespace RenraDex.Game.Audio
{
    /// <summary>
    /// Background Music System for RenraDex.Game
    /// Handles area-based BGM playback with polygon detection, intro looping, and default track fallbacks
    /// </summary>
    public class BGMSystem : IDisposable
    {
        /// <summary>
        /// Created lazily on first access with no locking, so the first access is expected from a
        /// single thread; Dispose clears it so the next access builds a fresh instance.
        /// </summary>
        private static BGMSystem? _instance;
        public static BGMSystem Instance => _instance ??= new BGMSystem();

        private string _contentPath = "";
        private string _musicPath = "";
        private bool _initialized;

        // Current state
        private bool _isPlayingIntro;
        /// <summary>
        /// Compared by reference in Update, so a change is seen only when the player moves into a
        /// different BGMArea object, not merely to another point in the same one.
        /// </summary>
        private BGMArea? _currentArea;
        private uint _currentMapId;
        private MsgDayCycleInfo.TimeOfDay _currentTimeOfDay = MsgDayCycleInfo.TimeOfDay.Day;
        private bool _isNightTime;
        private string _currentTrackBaseName = "";
        /// <summary>
        /// Set only when an area with an intro is entered; Update plays it once the manager reports
        /// it is no longer busy, then clears it.
        /// </summary>
        private string _pendingLoopTrack = ""; // Track to loop after intro finishes
        private bool _isPlayingDefaultTrack;

        // BGM areas per map
        private readonly Dictionary<uint, List<BGMArea>> _bgmAreas = new();

        // Default BGM tracks per map (played when not in any polygon area)
        private readonly Dictionary<uint, List<string>> _defaultBgmTracks = new();
        private string _currentDefaultTrack = "";

        // Login music state
        private bool _isPlayingLoginMusic;
        /// <summary>
        /// Written on every play request but never read here.
        /// </summary>
        private string _lastRequestedTrack = "";
        /// <summary>
        /// Meaningful only while _loginMusicActuallyStarted is true; LoginMusicElapsedSeconds
        /// returns 0 before that.
        /// </summary>
        private DateTime _loginMusicStartTime;
        private bool _loginMusicActuallyStarted;

        private BGMSystem() { }

        /// <summary>
        /// Initialize the BGM system with the game content path
        /// </summary>
        public void Initialize(string contentPath)
        {
            // _musicPath is used as the last fallback when looking for night variants on disk.
            _contentPath = contentPath;
            _musicPath = Path.Combine(contentPath, "music");
            _initialized = true;

            // Initialize the BGM manager
            BGMManager.Instance.Initialize(contentPath);
            
            // Subscribe to track change notifications to know when login music actually starts
            BGMManager.Instance.OnTrackStarted += OnBGMTrackStarted;

            // Load BGM area configuration
            LoadBGMAreas();

            LogFile.Write($"[BGMSystem] Initialized with music path: {_musicPath}");
        }

        /// <summary>
        /// Load BGM area definitions from mapMusic.ini
        /// </summary>
        private void LoadBGMAreas()
        {
            // The content manager is tried first; the loose file under the content path is read
            // only when the manager is not initialised or returns null.
            string? content = null;
            if (GameContentManager.IsInitialized)
            {
                content = GameContentManager.ReadText("config/mapMusic.ini");
            }

            if (content == null)
            {
                string iniPath = Path.Combine(_contentPath, "config", "mapMusic.ini");
                if (!RenraDex.Core.Content.ContentFile.Exists(iniPath))
                {
                    LogFile.Write("[BGMSystem] mapMusic.ini not found");
                    return;
                }
                content = RenraDex.Core.Content.ContentFile.ReadAllText(iniPath);
            }

            try
            {
                // Splitting on '\n' alone leaves any '\r' behind, and the Trim below removes it.
                string[] lines = content.Split('\n');

                BGMArea? currentArea = null;
                uint currentMapId = 0;
                bool isDefaultSection = false;

                // A section is only stored when the next header arrives or after the loop ends, so
                // every key between headers belongs to the most recent valid header.
                foreach (string rawLine in lines)
                {
                    string line = rawLine.Trim();
                    // Lines starting with ';' or '#' are comments; blank lines are skipped.
                    if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#"))
                        continue;

                    // Section header [mapid] or [mapid:defaults]
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // Save previous non-default area if valid
                        if (currentArea != null && currentMapId > 0 && !isDefaultSection)
                        {
                            // A map may have several area sections, and all of them go into one
                            // list in file order. Update uses the first polygon that contains the
                            // player, so earlier sections win where polygons overlap.
                            if (!_bgmAreas.ContainsKey(currentMapId))
                                _bgmAreas[currentMapId] = new List<BGMArea>();
                            _bgmAreas[currentMapId].Add(currentArea);
                        }

                        // Strips the brackets: "[1002:defaults]" gives "1002:defaults".
                        string sectionContent = line.Substring(1, line.Length - 2);

                        // When the map id fails to parse, currentMapId becomes 0 through the out
                        // parameter and the section state is left unchanged. Keys under that
                        // header then go nowhere, because both saving and default-track adding
                        // require a map id above 0.
                        if (sectionContent.Contains(":defaults"))
                        {
                            // Default BGM section: [mapid:defaults]
                            if (uint.TryParse(sectionContent.Replace(":defaults", ""), out currentMapId))
                            {
                                // Clearing currentArea makes area keys in a defaults section fall
                                // through with no effect.
                                isDefaultSection = true;
                                currentArea = null;
                                if (!_defaultBgmTracks.ContainsKey(currentMapId))
                                    _defaultBgmTracks[currentMapId] = new List<string>();
                            }
                        }
                        else if (uint.TryParse(sectionContent, out currentMapId))
                        {
                            isDefaultSection = false;
                            currentArea = new BGMArea { MapId = currentMapId };
                        }
                    }
                    // Key=value pairs
                    else if (line.Contains('='))
                    {
                        // Only the first '=' splits, so values such as polygon strings may contain
                        // '=' characters.
                        string[] parts = line.Split('=', 2);
                        if (parts.Length != 2) continue;

                        // Keys are matched case-insensitively, while values keep their case and
                        // are used as file names.
                        string key = parts[0].Trim().ToLowerInvariant();
                        string value = parts[1].Trim();

                        if (isDefaultSection && currentMapId > 0)
                        {
                            // Default BGM track
                            if (key == "track" || key == "bgm")
                            {
                                // Duplicate track names are kept; a repeated entry raises that
                                // track's chance of being chosen.
                                _defaultBgmTracks[currentMapId].Add(value);
                            }
                        }
                        else if (currentArea != null)
                        {
                            switch (key)
                            {
                                case "name":
                                    currentArea.Name = value;
                                    break;
                                case "intro":
                                    currentArea.IntroTrack = value;
                                    break;
                                case "loop":
                                    currentArea.LoopTrack = value;
                                    break;
                                case "polygon":
                                    // A repeated polygon key replaces the earlier one and does not
                                    // extend it.
                                    currentArea.Polygon = ParsePolygon(value);
                                    break;
                            }
                        }
                    }
                }

                // Save last area (after loop, currentArea/currentMapId still hold the last processed section)
                if (currentArea != null && currentMapId > 0 && !isDefaultSection)
                {
                    if (!_bgmAreas.ContainsKey(currentMapId))
                        _bgmAreas[currentMapId] = new List<BGMArea>();
                    _bgmAreas[currentMapId].Add(currentArea);
                }

                int totalAreas = _bgmAreas.Values.Sum(list => list.Count);
                int totalDefaults = _defaultBgmTracks.Values.Sum(list => list.Count);
                LogFile.Write($"[BGMSystem] Loaded {totalAreas} BGM areas and {totalDefaults} default tracks");
            }
            catch (Exception ex)
            {
                // Areas already added before the exception stay loaded.
                LogFile.Error($"[BGMSystem] Failed to load mapMusic.ini: {ex.Message}");
            }
        }

        /// <summary>
        /// Parse polygon points from string: "x1,y1;x2,y2;x3,y3...;xN,yN"
        /// </summary>
        private List<(int X, int Y)> ParsePolygon(string value)
        {
            var polygon = new List<(int X, int Y)>();
            // Malformed pairs are skipped silently. Fewer than three valid points makes a polygon
            // that never matches in IsPointInPolygon.
            var pairs = value.Split(';', StringSplitOptions.RemoveEmptyEntries);

            foreach (var pair in pairs)
            {
                var coords = pair.Split(',');
                // "10,20" is accepted, while "10,20,30" or "10" are ignored.
                if (coords.Length == 2 &&
                    int.TryParse(coords[0].Trim(), out int x) &&
                    int.TryParse(coords[1].Trim(), out int y))
                {
                    polygon.Add((x, y));
                }
            }

            return polygon;
        }

        /// <summary>
        /// Play server select/intro music (called when entering server selection)
        /// </summary>
        public void PlayIntroMusic()
        {
            if (!_initialized) return;

            // Leaves login mode, so map BGM logic in Update can run again and
            // LoginMusicElapsedSeconds goes back to 0.
            _isPlayingLoginMusic = false;
            _loginMusicActuallyStarted = false;
            PlayTrack("Intro.mp3", loop: true);
            // Server select is the screen that follows, so it is preloaded while the intro plays.
            BGMManager.Instance.Preload("ServerSelect.mp3");
            LogFile.Write("[BGMSystem] Playing intro music");
        }

        /// <summary>
        /// Play server selection music (initial connect to login server)
        /// </summary>
        public void PlayServerSelectMusic()
        {
            if (!_initialized) return;

            _isPlayingLoginMusic = false;
            _loginMusicActuallyStarted = false;
            PlayTrack("ServerSelect.mp3", loop: true);
            // Preload login music so it plays immediately
            PreloadLoginMusic();
            LogFile.Write("[BGMSystem] Playing server selection music");
        }

        /// <summary>
        /// Play login music (plays when you select a character)
        /// </summary>
        public void PlayLoginMusic()
        {
            if (!_initialized) return;

            _isPlayingLoginMusic = true;
            // When login music is already the current track there is no start event to wait for,
            // so it is treated as started at once. In that case the start time is not reset here.
            _loginMusicActuallyStarted = BGMManager.Instance.CurrentTrack.Equals("music/login.mp3", StringComparison.OrdinalIgnoreCase);
            PlayTrack("Login.mp3", loop: true);
            LogFile.Write("[BGMSystem] Playing login music (waiting for actual playback start)");
        }
        
        /// <summary>
        /// Preload login music for instant playback (call before playing)
        /// </summary>
        public void PreloadLoginMusic()
        {
            if (!_initialized) return;
            BGMManager.Instance.Preload("Login.mp3");
            LogFile.Write("[BGMSystem] Preloading login music");
        }
        
        /// <summary>
        /// Begin fading out the current track over the specified duration.
        /// </summary>
        public void FadeOutCurrent(float duration)
        {
            if (!_initialized) return;
            BGMManager.Instance.FadeOut(duration);
            LogFile.Write($"[BGMSystem] Fading out current track over {duration:F1}s");
        }
        
        /// <summary>
        /// Check if login music is preloaded and ready for instant playback
        /// </summary>
        public bool IsLoginMusicReady()
        {
            if (!_initialized) return false;
            return BGMManager.Instance.IsTrackReady("Login.mp3");
        }
        
        /// <summary>
        /// Play login music instantly, without a fade.
        /// </summary>
        public void PlayLoginMusicInstant()
        {
            if (!_initialized) return;
            _isPlayingLoginMusic = true;
            // PlayImmediate skips the fade, so the timer starts here rather than in
            // OnBGMTrackStarted.
            _loginMusicActuallyStarted = true; // Mark as started immediately since we're force-playing right now
            _loginMusicStartTime = DateTime.UtcNow; // Start timer right away since we're force-playing it instantly
            BGMManager.Instance.PlayImmediate("Login.mp3", loop: true);
            LogFile.Write("[BGMSystem] Playing login music (instant, no fade)");
        }
        
        /// <summary>
        /// Event handler for when a track actually starts playing in the underlying system.
        /// Used to accurately time login music state so we don't skip due to loading delays.
        /// </summary>
        private void OnBGMTrackStarted(string trackPath)
        {
            // Check if our login music just actually started playing
            if (_isPlayingLoginMusic && !_loginMusicActuallyStarted && trackPath.Contains("login.mp3", StringComparison.OrdinalIgnoreCase))
            {
                _loginMusicStartTime = DateTime.UtcNow;
                _loginMusicActuallyStarted = true;
                LogFile.Write("[BGMSystem] Login music playback actually started — timer begins now");
            }
        }
        
        /// <summary>
        /// How many seconds the current login music has been playing (for sync)
        /// </summary>
        public double LoginMusicElapsedSeconds
        {
            get 
            {
                // Returns 0 until playback has really begun, so callers timing against the music
                // are not thrown off by the delay while the track loads.
                if (!_isPlayingLoginMusic || !_loginMusicActuallyStarted) return 0;
                return (DateTime.UtcNow - _loginMusicStartTime).TotalSeconds;
            }
        }
        
        /// <summary>
        /// Stop login music
        /// </summary>
        public void StopLoginMusic()
        {
            if (_isPlayingLoginMusic)
            {
                // The flag is cleared before the fade-out completes, so the next Update may start
                // map music straight away.
                _isPlayingLoginMusic = false;
                BGMManager.Instance.Stop();
                LogFile.Write("[BGMSystem] Stopped login music");
            }
        }

        /// <summary>
        /// Handle time-of-day change from server
        /// </summary>
        public void SetTimeOfDay(MsgDayCycleInfo.TimeOfDay timeOfDay)
        {
            // A repeated value does nothing. This also means the first call with Day does not
            // recompute _isNightTime.
            if (_currentTimeOfDay == timeOfDay)
                return;

            var previousTime = _currentTimeOfDay;
            _currentTimeOfDay = timeOfDay;

            bool wasNight = _isNightTime;

            // Night time: Evening (2) or Night (3)
            _isNightTime = (timeOfDay == MsgDayCycleInfo.TimeOfDay.Evening ||
                           timeOfDay == MsgDayCycleInfo.TimeOfDay.Night);

            LogFile.Write($"[BGMSystem] Time changed: {previousTime} -> {timeOfDay} (night={_isNightTime})");

            // If we're in an area and the time of day changed, we might need to switch to night variant
            if (wasNight != _isNightTime && !_isPlayingIntro && !_isPlayingLoginMusic && !string.IsNullOrEmpty(_currentTrackBaseName))
            {
                // Check if there's a night variant of the current track
                string newTrack = GetTrackVariantForCurrentTime(_currentTrackBaseName);
                // Uses PlayTrack and not PlayTrackWithVariant, so _currentTrackBaseName keeps the
                // day name and a later flip can map back from it.
                PlayTrack(newTrack, loop: !_isPlayingDefaultTrack);
            }
        }

        /// <summary>
        /// Update the system - checks player position and manages playback
        /// </summary>
        /// <param name="mapId">Current map ID</param>
        /// <param name="playerX">Player X position</param>
        /// <param name="playerY">Player Y position</param>
        public void Update(uint mapId, int playerX, int playerY, float deltaTime)
        {
            if (!_initialized) return;

            // Update the BGM manager (handles fading)
            BGMManager.Instance.Update(deltaTime);

            // Check if intro finished and we need to start the loop
            if (_isPlayingIntro && !BGMManager.Instance.IsBusy)
            {
                _isPlayingIntro = false;
                if (!string.IsNullOrEmpty(_pendingLoopTrack))
                {
                    LogFile.Write($"[BGMSystem] Intro finished, starting loop: {_pendingLoopTrack}");
                    // The loop goes through variant selection, so an intro that began by day can lead
                    // into the night loop.
                    PlayTrackWithVariant(_pendingLoopTrack, true);
                    _pendingLoopTrack = "";
                }
            }

            // Don't switch map BGM while playing login music
            if (_isPlayingLoginMusic)
                return;

            // Check if map changed
            if (mapId != _currentMapId)
            {
                // On a map change the area is reset, so the area-change branch below runs again
                // whenever the player stands inside a polygon on the new map.
                _currentMapId = mapId;
                _currentArea = null;
                _isPlayingDefaultTrack = false;
                _currentDefaultTrack = "";
                _isPlayingIntro = false;
                _pendingLoopTrack = "";
                // Stop current playback immediately when changing maps (no fade)
                BGMManager.Instance.StopImmediate();
            }

            // Find which area player is in
            BGMArea? foundArea = null;

            // Maps with no area sections have foundArea stay null and rely only on default tracks.
            if (_bgmAreas.TryGetValue(mapId, out var areas))
            {
                foreach (var area in areas)
                {
                    if (IsPointInPolygon(playerX, playerY, area.Polygon))
                    {
                        foundArea = area;
                        break;
                    }
                }
            }

            // Area changed
            if (foundArea != _currentArea)
            {
                var previousArea = _currentArea;
                _currentArea = foundArea;
                _isPlayingIntro = false;
                _pendingLoopTrack = "";

                // An area with neither an intro nor a loop leaves whatever was playing running.
                if (foundArea != null)
                {
                    LogFile.Write($"[BGMSystem] Entered BGM area: {foundArea.Name}");

                    // Stop default track when entering a polygon area
                    _isPlayingDefaultTrack = false;

                    // Intro playback begins without a variant. The loop is picked later by time of
                    // day.
                    if (!string.IsNullOrEmpty(foundArea.IntroTrack))
                    {
                        // Play intro first, then queue loop track
                        _pendingLoopTrack = foundArea.LoopTrack;
                        // PlayTrack is used here and not PlayTrackWithVariant, so
                        // _currentTrackBaseName still names the previous track while the intro
                        // plays.
                        PlayTrack(foundArea.IntroTrack, loop: false);
                        _isPlayingIntro = true;
                    }
                    else if (!string.IsNullOrEmpty(foundArea.LoopTrack))
                    {
                        // No intro, just play loop directly
                        PlayTrackWithVariant(foundArea.LoopTrack, loop: true);
                    }
                }
                else if (previousArea != null)
                {
                    // Left an area, check if we should play default tracks
                    if (_defaultBgmTracks.TryGetValue(mapId, out var defaultTracks) && defaultTracks.Count > 0)
                    {
                        LogFile.Write($"[BGMSystem] Left BGM area, playing default tracks");
                        PlayRandomDefaultTrack(mapId);
                    }
                    else
                    {
                        LogFile.Write($"[BGMSystem] Left BGM area, stopping");
                        // Fade out instead of instant stop
                        BGMManager.Instance.Stop();
                    }
                }
            }

            // If not in any area and default BGM available, play it
            if (_currentArea == null && !_isPlayingDefaultTrack && !BGMManager.Instance.IsBusy)
            {
                if (_defaultBgmTracks.TryGetValue(mapId, out var defaultTracks) && defaultTracks.Count > 0)
                {
                    LogFile.Write($"[BGMSystem] Not in any BGM area, playing default tracks");
                    PlayRandomDefaultTrack(mapId);
                }
            }

            // If playing default track and it finished, play next random one
            if (_isPlayingDefaultTrack && !BGMManager.Instance.IsBusy && !_isPlayingIntro)
            {
                if (_defaultBgmTracks.TryGetValue(mapId, out var defaultTracks) && defaultTracks.Count > 0)
                {
                    // Play next random track
                    PlayRandomDefaultTrack(mapId);
                }
            }
        }

        /// <summary>
        /// Update without delta time (legacy method for compatibility)
        /// </summary>
        public void Update(uint mapId, int playerX, int playerY)
        {
            // 0.016 seconds is about one frame at 60 FPS, so fades move at that rate whatever the
            // real frame time.
            Update(mapId, playerX, playerY, 0.016f); // Assume ~60 FPS
        }

        /// <summary>
        /// Play a random default BGM track for a map
        /// </summary>
        private void PlayRandomDefaultTrack(uint mapId)
        {
            if (!_defaultBgmTracks.TryGetValue(mapId, out var tracks) || tracks.Count == 0)
                return;

            // Pick a random track, avoiding same track twice in a row if possible
            string newTrack;
            if (tracks.Count == 1)
            {
                newTrack = tracks[0];
            }
            else
            {
                // Leaves out the track that just played. For ["a","b","a"] after "a", only "b"
                // remains. The fallback to the full list covers the case where every entry equals
                // the current one.
                var availableTracks = tracks.Where(t => t != _currentDefaultTrack).ToList();
                if (availableTracks.Count == 0)
                    availableTracks = tracks;
                newTrack = availableTracks[System.Random.Shared.Next(availableTracks.Count)];
            }

            _currentDefaultTrack = newTrack;
            _isPlayingDefaultTrack = true;

            LogFile.Write($"[BGMSystem] Playing default track: {newTrack}");
            // Looping is left off on purpose so the finish can be detected and a new random track
            // chosen.
            PlayTrackWithVariant(newTrack, loop: false); // Loop controls handled by Update()
        }

        /// <summary>
        /// Play track with night variant consideration
        /// </summary>
        private void PlayTrackWithVariant(string filename, bool loop)
        {
            // The name is recorded before the variant is chosen, so day/night switches always work
            // from the base name.
            _currentTrackBaseName = filename;

            // Check for intro variant first
            if (IsIntroTrack(filename))
            {
                PlayTrack(filename, loop);
                return;
            }

            // Try night variant if it's night time
            string trackToPlay = GetTrackVariantForCurrentTime(filename);

            PlayTrack(trackToPlay, loop);
        }

        /// <summary>
        /// Play a single track through BGMManager
        /// </summary>
        private void PlayTrack(string filename, bool loop)
        {
            _lastRequestedTrack = filename;
            BGMManager.Instance.Play(filename, loop);
        }

        /// <summary>
        /// Get night variant of track if available
        /// </summary>
        private string GetTrackVariantForCurrentTime(string baseTrackName)
        {
            if (!_isNightTime)
                return baseTrackName;

            // Check for night variant (filename parts - remove extension first)
            string ext = Path.GetExtension(baseTrackName);
            string nameOnly = Path.GetFileNameWithoutExtension(baseTrackName);
            string nightVariant = nameOnly + "_night" + ext;
            string nightPath = "music/" + nightVariant;

            // Three lookups run in order: a direct existence check, a match against the music
            // folder listing ignoring case, then the raw file under _musicPath.
            if (GameContentManager.IsInitialized && GameContentManager.FileExists(nightPath))
                return nightVariant;

            // Also check the content listing of the music folder
            if (GameContentManager.IsInitialized &&
                GameContentManager.EnumerateFiles("music/*.*").Any(f =>
                    Path.GetFileName(f).Equals(nightVariant, StringComparison.OrdinalIgnoreCase)))
                return nightVariant;

            if (RenraDex.Core.Content.ContentFile.Exists(Path.Combine(_musicPath, nightVariant)))
                return nightVariant;

            // Fall back to day version
            return baseTrackName;
        }

        private bool IsIntroTrack(string filename)
        {
            string name = Path.GetFileNameWithoutExtension(filename);
            return name.EndsWith("_intro", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ray casting algorithm to check if point is inside polygon
        /// </summary>
        private bool IsPointInPolygon(int x, int y, List<(int X, int Y)> polygon)
        {
            // Fewer than three points cannot enclose an area, so such a polygon is never entered.
            if (polygon.Count < 3) return false;

            bool inside = false;
            int j = polygon.Count - 1;

            for (int i = 0; i < polygon.Count; i++)
            {
                // Even-odd ray cast to the left of the point. The half-open Y test (one end < y,
                // the other >= y) counts each vertex once and skips horizontal edges, which also
                // keeps the division away from zero. A point exactly on an edge may count either
                // way.
                if (((polygon[i].Y < y && polygon[j].Y >= y) ||
                     (polygon[j].Y < y && polygon[i].Y >= y)) &&
                    (polygon[i].X + (y - polygon[i].Y) / (float)(polygon[j].Y - polygon[i].Y) *
                     (polygon[j].X - polygon[i].X) < x))
                {
                    inside = !inside;
                }
                j = i;
            }

            return inside;
        }

        /// <summary>
        /// Stop all BGM
        /// </summary>
        public void Stop()
        {
            BGMManager.Instance.Stop();
        }

        /// <summary>
        /// Instantly stop BGM without fade (used when changing maps to prevent cross-map playback)
        /// </summary>
        public void StopImmediate()
        {
            BGMManager.Instance.StopImmediate();
            // Resets the area and playlist state so the next Update picks music from scratch.
            _currentArea = null;
            _currentTrackBaseName = "";
            _isPlayingDefaultTrack = false;
            _currentDefaultTrack = "";
            _isPlayingIntro = false;
            _pendingLoopTrack = "";
        }

        /// <summary>
        /// Set volume (0.0 to 1.0)
        /// </summary>
        public void SetVolume(float volume)
        {
            BGMManager.Instance.SetVolume(volume);
        }

        /// <summary>
        /// Set the user-configured master volume (0-100) from SettingsManager
        /// </summary>
        public void SetMasterVolume(float volume)
        {
            BGMManager.Instance.SetMasterVolume(volume);
        }

        /// <summary>
        /// Toggle mute
        /// </summary>
        public void ToggleMute()
        {
            BGMManager.Instance.ToggleMute();
        }

        /// <summary>
        /// Check if muted
        /// </summary>
        public bool IsMuted => BGMManager.Instance.IsMuted;

        /// <summary>
        /// Get current volume
        /// </summary>
        public float Volume => BGMManager.Instance.Volume;

        /// <summary>
        /// Get current area name
        /// </summary>
        public string? CurrentAreaName => _currentArea?.Name;

        /// <summary>
        /// Check if playing
        /// </summary>
        public bool IsPlaying => BGMManager.Instance.IsPlaying;

        public void Dispose()
        {
            BGMManager.Instance.Dispose();
            // Only the BGMManager is disposed here. The OnTrackStarted handler added in Initialize
            // stays subscribed.
            _instance = null;
        }
    }

    /// <summary>
    /// Represents a BGM area defined by polygon points
    /// </summary>
    public class BGMArea
    {
        public uint MapId { get; set; }
        public string Name { get; set; } = "";
        public string IntroTrack { get; set; } = "";
        public string LoopTrack { get; set; } = "";
        public List<(int X, int Y)> Polygon { get; set; } = new();
    }
}
