/*
 * Plays one looping background track at a time through a lazily created singleton, loading files
 * on thread-pool tasks and turning MP3 data into a 16-bit PCM WAV stream that SoundEffect can
 * read. Play records the requested cache key, then does one of three things: it fades the current
 * track back up, queues an already cached sound, or starts a background load. Update must be
 * called each frame; it moves finished loads into the cache, queues the load that is still
 * requested, and steps the fade. A queued track waits while the current one fades out, and then
 * StartPendingTrack creates its instance and fades it in. Initialize must run first, because until
 * then Play, Preload, PlayImmediate and Update return without doing anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.Audio;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Game.Content;
using NLayer;

namespace RenraDex.Game.Audio
{
    /// <summary>
    /// Background Music Manager for MonoGame.
    /// Each zone plays ONE looping track.
    /// Handles MP3 via NLayer, other formats via native SoundEffect.
    /// Supports smooth fade transitions between tracks.
    /// </summary>
    public class BGMManager : IDisposable
    {
        /// <summary>
        /// Dispose sets this back to null, so the next Instance access builds a fresh manager that
        /// is not initialized.
        /// </summary>
        private static BGMManager _instance;

        public static BGMManager Instance => _instance ??= new BGMManager();

        /// <summary>
        /// Initialize sets this to the content path plus "music", and LoadSound uses it as the disk
        /// fallback folder.
        /// </summary>
        private string _musicPath = "";
        private bool _initialized;

        // Audio player
        private SoundEffectInstance _currentInstance;
        /// <summary>
        /// Holds the cache key of the track owning _currentInstance, or "" when there is none.
        /// </summary>
        private string _currentPath = "";
        /// <summary>
        /// A loaded sound that waits here while the current track fades out; a new request, a
        /// fade-out or a hard stop clears it before it can start.
        /// </summary>
        private SoundEffect _pendingSound;
        private string _pendingPath = "";
        private bool _pendingLoop;

        // Fade state
        private FadeState _fadeState = FadeState.None;
        /// <summary>
        /// Supplies the Gain factor in ApplyVolume; Begin takes a target gain and a duration, and
        /// UpdateFade advances it by the frame delta.
        /// </summary>
        private readonly MusicFade _fade = new();
        /// <summary>
        /// These durations are in the same units as the deltaTime that is passed to Update.
        /// </summary>
        private const float DefaultFadeOutDuration = 3.0f;
        private const float FadeInDuration = 1.0f;

        // Mute state
        private float _volume = 0.3f;
        private float _masterVolume = 1.0f;
        private bool _isMuted;

        /// <summary>
        /// When FadingOut completes, the track stops and any pending sound starts; when FadingIn
        /// completes, only the state is cleared.
        /// </summary>
        private enum FadeState
        {
            None,
            FadingOut,
            FadingIn
        }

        // Cache for loaded sounds
        private readonly Dictionary<string, SoundEffect> _soundCache = new();
        /// <summary>
        /// A key stays here from Preload until ProcessLoadingTasks sees its task finish, which
        /// stops the same file from loading twice.
        /// </summary>
        private readonly Dictionary<string, Task<SoundEffect>> _loadingTasks = new();
        /// <summary>
        /// The track most recently asked for, or "" when none is wanted; a finished load is queued
        /// only if its key matches this one.
        /// </summary>
        private string _requestedPath = "";
        private bool _requestedLoop;
        /// <summary>
        /// PlayImmediate sets this so that the next StartPendingTrack starts at full gain instead
        /// of fading in.
        /// </summary>
        private bool _skipFadeIn;
        private DateTime _playbackStartTime;

        /// <summary>
        /// Raised when a new track actually begins playback.
        /// Argument is the full path of the track (e.g., "music/mu_conquer.mp3").
        /// </summary>
        public event Action<string> OnTrackStarted;

        /// <summary>
        /// The constructor is private, so the only instance comes from Instance.
        /// </summary>
        private BGMManager()
        {
        }

        public void Initialize(string contentPath)
        {
            // For example, "Content" becomes "Content/music" on a platform that uses '/' as its
            // separator.
            _musicPath = Path.Combine(contentPath, "music");
            _initialized = true;
            LogFile.Write($"[BGMManager] Initialized with music path: {_musicPath}");
        }

        /// <summary>
        /// Play a background music file by filename.
        /// Loading happens in the background so gameplay updates do not wait on file I/O.
        /// </summary>
        public void Play(string filename, bool loop = true)
        {
            if (!_initialized || string.IsNullOrEmpty(filename))
                return;

            // Keys are lowercased with a "music/" prefix, so "Town.MP3" and "town.mp3" both map to
            // "music/town.mp3".
            string cacheKey = GetCacheKey(filename);
            // A paused instance also counts as playing here, because only the Stopped state is
            // excluded; a muted track is paused.
            bool currentPlaying = _currentInstance != null &&
                                  _currentInstance.State != SoundState.Stopped;

            // Re-entering a map while its BGM is active or preloading must not restart the intro.
            if (cacheKey == _requestedPath &&
                ((cacheKey == _currentPath && currentPlaying) ||
                 cacheKey == _pendingPath ||
                 _loadingTasks.ContainsKey(cacheKey)))
            {
                // Asking again for the track already requested changes nothing while that track is
                // playing, queued or still loading, so its intro does not restart.
                return;
            }

            _requestedPath = cacheKey;
            _requestedLoop = loop;
            _skipFadeIn = false;
            // A new request drops any pending sound, so a track queued for an earlier request
            // never starts.
            _pendingSound = null;
            _pendingPath = "";

            // This case covers the requested track still being audible, for example while it fades
            // out after FadeOut; it fades back up to full gain instead of restarting.
            if (cacheKey == _currentPath && currentPlaying)
            {
                _currentInstance.IsLooped = loop;
                _fade.Begin(1.0f, FadeInDuration);
                _fadeState = FadeState.FadingIn;
                return;
            }

            LogFile.Write($"[BGMManager] Play requested: {filename} (loop={loop})");

            // A cached sound is queued at once. Otherwise Preload starts a load, and
            // ProcessLoadingTasks queues the result later because _requestedPath now matches.
            if (_soundCache.TryGetValue(cacheKey, out var cachedSound))
            {
                QueueTrack(cachedSound, cacheKey, loop);
                return;
            }

            // If a load for this key is already running, Preload does nothing, and the existing
            // task is queued when it completes.
            Preload(filename);
        }

        /// <summary>
        /// Starts loading a track without playing it yet.
        /// </summary>
        public void Preload(string filename)
        {
            if (!_initialized || string.IsNullOrEmpty(filename))
                return;

            string cacheKey = GetCacheKey(filename);
            if (_soundCache.ContainsKey(cacheKey) || _loadingTasks.ContainsKey(cacheKey))
                return;

            // LoadSound runs on the thread pool, but its result is only read and cached on the
            // thread that calls Update.
            _loadingTasks[cacheKey] = Task.Run(() => LoadSound(filename, cacheKey));
            LogFile.Write($"[BGMManager] Loading in background: {filename}");
        }

        /// <summary>
        /// Starts or reuses the target track immediately, without a fade-in.
        /// </summary>
        public void PlayImmediate(string filename, bool loop = true)
        {
            if (!_initialized || string.IsNullOrEmpty(filename))
                return;

            // Clearing the current track and _requestedPath first stops Play from taking its early
            // return, so the file is handled as a new request.
            StopImmediate();
            Play(filename, loop);
            // The flag is set after Play, because Play resets it; a load still running then uses
            // the flag when it starts.
            _skipFadeIn = true;

            // The current instance was cleared above, so a cached sound has already started inside
            // Play with a fade-in; this branch sets the gain straight to full.
            if (_currentPath == GetCacheKey(filename))
            {
                _fade.Begin(1.0f, 0.0f);
                _fadeState = FadeState.None;
                _skipFadeIn = false;
                ApplyVolume();
            }
        }

        /// <summary>
        /// True when a track's source data and decoded sound are already available.
        /// </summary>
        public bool IsTrackReady(string filename)
        {
            // A track that is still loading, or whose load failed, returns false.
            return _soundCache.ContainsKey(GetCacheKey(filename));
        }

        /// <summary>
        /// Smoothly fade out the current background music.
        /// </summary>
        public void FadeOut(float duration)
        {
            // Clearing the request means a load that finishes later is cached but not played.
            _requestedPath = "";
            _pendingSound = null;
            _pendingPath = "";
            _skipFadeIn = false;

            // When nothing is audible there is nothing to fade, so a hard stop resets all playback
            // state.
            if (_currentInstance == null || _currentInstance.State == SoundState.Stopped)
            {
                StopImmediate();
                return;
            }

            _fade.Begin(0.0f, duration);
            _fadeState = FadeState.FadingOut;
        }

        public void Stop()
        {
            FadeOut(DefaultFadeOutDuration);
        }

        /// <summary>
        /// Hard stop without fade.
        /// </summary>
        public void StopImmediate()
        {
            // A hard stop clears all playback state but keeps the sound cache and any loads still
            // running.
            _fadeState = FadeState.None;
            _fade.Begin(0.0f, 0.0f);
            _currentInstance?.Stop();
            _currentInstance?.Dispose();
            _currentInstance = null;
            _currentPath = "";
            _pendingSound = null;
            _pendingPath = "";
            _requestedPath = "";
            _skipFadeIn = false;
        }

        /// <summary>
        /// Call every frame to process fade transitions.
        /// </summary>
        public void Update(float deltaTime)
        {
            if (!_initialized)
                return;

            ProcessLoadingTasks();
            UpdateFade(deltaTime);
        }

        private void ProcessLoadingTasks()
        {
            // The entries are copied to an array because finished entries are removed during the
            // loop.
            foreach (var (path, task) in _loadingTasks.ToArray())
            {
                if (!task.IsCompleted)
                    continue;

                _loadingTasks.Remove(path);

                try
                {
                    // GetResult rethrows the task's own exception rather than wrapping it in an
                    // AggregateException.
                    var sound = task.GetAwaiter().GetResult();
                    if (sound == null)
                    {
                        LogFile.Error($"[BGMManager] Failed to load: {path}");
                        // A failed load that was requested clears the request, so IsBusy stops
                        // reporting it.
                        if (_requestedPath == path)
                            _requestedPath = "";
                        continue;
                    }

                    // Sounds are cached even if they are no longer requested, so a later Play
                    // starts them without loading again.
                    _soundCache[path] = sound;

                    if (_requestedPath == path)
                        QueueTrack(sound, path, _requestedLoop);
                }
                catch (Exception ex)
                {
                    if (_requestedPath == path)
                        _requestedPath = "";
                    LogFile.Error($"[BGMManager] Error processing load: {ex.Message}");
                }
            }
        }

        private void UpdateFade(float deltaTime)
        {
            if (_fadeState == FadeState.None)
                return;

            _fade.Update(deltaTime);
            // The volume is reapplied every frame while a fade runs, so the gain change can be
            // heard.
            ApplyVolume();

            if (!_fade.IsComplete)
                return;

            if (_fadeState == FadeState.FadingOut)
            {
                // When a fade-out ends, the old instance is released, and a pending track then
                // starts with its own fade-in.
                _currentInstance?.Stop();
                _currentInstance?.Dispose();
                _currentInstance = null;
                _currentPath = "";
                _fadeState = FadeState.None;

                if (_pendingSound != null)
                    StartPendingTrack();
            }
            else
            {
                _fadeState = FadeState.None;
            }
        }

        /// <summary>
        /// If nothing is audible the track starts at once; otherwise the current track fades out,
        /// and UpdateFade starts this one when that fade completes.
        /// </summary>
        private void QueueTrack(SoundEffect sound, string path, bool loop)
        {
            _pendingSound = sound;
            _pendingPath = path;
            _pendingLoop = loop;

            if (_currentInstance == null || _currentInstance.State == SoundState.Stopped)
            {
                StartPendingTrack();
                return;
            }

            // A crossfade is already in progress; keep fading toward the latest request.
            if (_fadeState == FadeState.FadingOut)
                return;

            // From FadingIn or None, the code switches to a fade-out over the default duration.
            _fade.Begin(0.0f, DefaultFadeOutDuration);
            _fadeState = FadeState.FadingOut;
        }

        private void StartPendingTrack()
        {
            if (_pendingSound == null)
                return;

            // When called from UpdateFade this instance is already null; when called from
            // QueueTrack it is stopped but not yet disposed.
            _currentInstance?.Dispose();
            _currentInstance = _pendingSound.CreateInstance();
            _currentPath = _pendingPath;
            _currentInstance.IsLooped = _pendingLoop;

            // The zero-duration fade to 0 comes first, so the fade toward 1 starts from silence
            // and not from the gain left by the previous track.
            _fade.Begin(0.0f, 0.0f);
            _fade.Begin(1.0f, _skipFadeIn ? 0.0f : FadeInDuration);
            _fadeState = _skipFadeIn ? FadeState.None : FadeState.FadingIn;
            _skipFadeIn = false;
            ApplyVolume();

            // While muted, the track is played and then paused at once, so the instance exists and
            // ToggleMute can resume it.
            _currentInstance.Play();
            if (_isMuted)
                _currentInstance.Pause();

            _playbackStartTime = DateTime.UtcNow;

            _pendingSound = null;
            _pendingPath = "";

            LogFile.Write($"[BGMManager] Started playing: {Path.GetFileName(_currentPath)}");
            // The event gets the full cache key, for example "music/town.mp3".
            OnTrackStarted?.Invoke(_currentPath);
        }

        /// <summary>
        /// Lookup order: the exact path in GameContentManager, then a case-insensitive name match
        /// among its "music" files, then the file in _musicPath, then a case-insensitive match in
        /// that folder. It returns null when nothing is found or when any exception is thrown.
        /// </summary>
        private SoundEffect LoadSound(string filename, string cacheKey)
        {
            try
            {
                var contentPath = "music/" + filename;
                byte[] contentData = null;

                if (GameContentManager.IsInitialized)
                {
                    contentData = GameContentManager.ReadFile(contentPath);

                    if (contentData == null)
                    {
                        var actualFile = GameContentManager.EnumerateFiles("music/*.*")
                            .FirstOrDefault(f => Path.GetFileName(f).Equals(filename, StringComparison.OrdinalIgnoreCase));

                        if (actualFile != null)
                            contentData = GameContentManager.ReadFile(actualFile);
                    }
                }

                string filePath = null;
                if (contentData == null)
                {
                    filePath = Path.Combine(_musicPath, filename);
                    if (!ContentFile.Exists(filePath))
                    {
                        if (ContentFile.DirectoryExists(_musicPath))
                        {
                            var actualFile = ContentFile.GetFiles(_musicPath, "*", SearchOption.TopDirectoryOnly)
                                .FirstOrDefault(f => Path.GetFileName(f).Equals(filename, StringComparison.OrdinalIgnoreCase));
                            if (actualFile != null)
                                filePath = actualFile;
                        }

                        // This checks again because filePath still holds the unmatched original
                        // path when no case-insensitive match turned up.
                        if (!ContentFile.Exists(filePath))
                        {
                            LogFile.Write($"[BGMManager] File not found: {filename}");
                            return null;
                        }
                    }
                }

                // The format is taken from the requested name, so "Theme.MP3" gives ".mp3"
                // whichever matched file was read.
                var extension = Path.GetExtension(filename).ToLowerInvariant();

                if (extension == ".mp3")
                {
                    if (contentData != null)
                        return LoadMp3FromBytes(contentData);
                    else
                        return LoadMp3FromFile(filePath);
                }

                // Formats other than MP3 go straight to SoundEffect.FromStream.
                if (contentData != null)
                {
                    using var stream = new MemoryStream(contentData);
                    return SoundEffect.FromStream(stream);
                }
                else
                {
                    using var stream = ContentFile.OpenRead(filePath);
                    return SoundEffect.FromStream(stream);
                }
            }
            catch (Exception ex)
            {
                LogFile.Error($"[BGMManager] Error loading {filename}: {ex.Message}");
                return null;
            }
        }

        private SoundEffect LoadMp3FromFile(string filePath)
        {
            using var stream = ContentFile.OpenRead(filePath);
            if (stream == null)
                return null;

            return LoadMp3FromStream(stream);
        }

        private SoundEffect LoadMp3FromBytes(byte[] data)
        {
            using var stream = new MemoryStream(data);
            return LoadMp3FromStream(stream);
        }

        private SoundEffect LoadMp3FromStream(Stream stream)
        {
            // The whole file is decoded into memory as interleaved float samples before any sound
            // is created.
            using var mpegFile = new MpegFile(stream);

            var sampleRate = mpegFile.SampleRate;
            var channels = mpegFile.Channels;

            // A three-minute stereo track at 44100 Hz yields 15,876,000 floats here and 31,752,000
            // PCM bytes below.
            var allSamples = new List<float>();
            var buffer = new float[4096];

            int count;
            while ((count = mpegFile.ReadSamples(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < count; i++)
                    allSamples.Add(buffer[i]);
            }

            if (allSamples.Count == 0)
                return null;

            // Each sample takes two bytes.
            var pcmData = new byte[allSamples.Count * 2];
            for (int i = 0; i < allSamples.Count; i++)
            {
                // Samples are clamped and scaled, so 0.5 becomes 16383 and -1 becomes -32767.
                var sample = (short)(Math.Clamp(allSamples[i], -1f, 1f) * 32767f);
                // The low byte is written first, which is the little-endian order that WAV needs.
                pcmData[i * 2] = (byte)(sample & 0xFF);
                pcmData[i * 2 + 1] = (byte)((sample >> 8) & 0xFF);
            }

            using var wavStream = CreateWavStream(pcmData, sampleRate, channels, 16);
            return SoundEffect.FromStream(wavStream);
        }

        /// <summary>
        /// Builds a 44-byte PCM WAV header followed by the data, leaving the stream open and
        /// rewound to 0 so FromStream can read it.
        /// </summary>
        private static MemoryStream CreateWavStream(byte[] pcmData, int sampleRate, int channels, int bitsPerSample)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            {
                // For example, 44100 Hz stereo at 16 bits gives a byteRate of 176400 and a
                // blockAlign of 4.
                int byteRate = sampleRate * channels * bitsPerSample / 8;
                short blockAlign = (short)(channels * bitsPerSample / 8);

                // These ASCII chars are written as one byte each under UTF8.
                writer.Write(new[] { 'R', 'I', 'F', 'F' });
                // The RIFF size is the total length minus 8: 36 header bytes after this field plus
                // the data.
                writer.Write(36 + pcmData.Length);
                writer.Write(new[] { 'W', 'A', 'V', 'E' });

                writer.Write(new[] { 'f', 'm', 't', ' ' });
                // The fmt chunk length is 16, and format code 1 means uncompressed PCM.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)channels);
                writer.Write(sampleRate);
                writer.Write(byteRate);
                writer.Write(blockAlign);
                writer.Write((short)bitsPerSample);

                writer.Write(new[] { 'd', 'a', 't', 'a' });
                writer.Write(pcmData.Length);
                writer.Write(pcmData);

                writer.Flush();
                stream.Position = 0;
            }
            return stream;
        }

        private string GetCacheKey(string filename)
        {
            return ("music/" + filename).ToLowerInvariant();
        }

        private void ApplyVolume()
        {
            // The final volume is volume × master × fade gain, for example 0.3 × 1.0 × 0.5 = 0.15,
            // or 0 while muted.
            if (_currentInstance != null)
            {
                _currentInstance.Volume = _isMuted ? 0f : _volume * _masterVolume * _fade.Gain;
            }
        }

        public void SetVolume(float volume)
        {
            _volume = Math.Clamp(volume, 0f, 1f);
            ApplyVolume();
        }

        public void SetMasterVolume(float volume)
        {
            _masterVolume = Math.Clamp(volume, 0f, 1f);
            ApplyVolume();
        }

        public void ToggleMute()
        {
            // Muting pauses the track, so playback resumes from the same position when unmuted.
            _isMuted = !_isMuted;
            if (_isMuted)
                _currentInstance?.Pause();
            else
                _currentInstance?.Resume();
            ApplyVolume();
        }

        public bool IsMuted => _isMuted;
        public float Volume => _volume;

        /// <summary>
        /// Returns the elapsed time in seconds since the current BGM instance started playing.
        /// This can be used to track current playback position, remaining seconds, etc.
        /// Returns 0 if no instance is playing.
        /// </summary>
        public double PlaybackElapsedSeconds
        {
            get
            {
                // This is wall-clock time since StartPendingTrack ran, and it reads 0 while the
                // track is paused or stopped.
                if (_currentInstance?.State != SoundState.Playing)
                    return 0;
                return (DateTime.UtcNow - _playbackStartTime).TotalSeconds;
            }
        }

        public bool IsPlaying => _currentInstance?.State == SoundState.Playing;
        /// <summary>
        /// True while a track is audible, the requested track is loading, a sound is pending, or a
        /// fade is running.
        /// </summary>
        public bool IsBusy =>
            (_currentInstance != null && _currentInstance.State != SoundState.Stopped) ||
            _loadingTasks.ContainsKey(_requestedPath) ||
            _pendingSound != null ||
            _fadeState != FadeState.None;
        public string CurrentTrack => _currentPath;

        public void Dispose()
        {
            StopImmediate();
            _initialized = false;

            // Cached sounds are disposed only here; nothing else removes them from the cache.
            foreach (var sound in _soundCache.Values)
                sound.Dispose();
            _soundCache.Clear();

            // Loads that are still running cannot be stopped, so a continuation disposes each
            // result when it arrives, and reading Exception marks a failed task as observed.
            foreach (var task in _loadingTasks.Values)
            {
                _ = task.ContinueWith(completed =>
                {
                    if (completed.Status == TaskStatus.RanToCompletion)
                        completed.Result?.Dispose();
                    else
                        _ = completed.Exception;
                }, TaskScheduler.Default);
            }
            _loadingTasks.Clear();

            // After Dispose, Instance creates a new manager that needs Initialize again.
            _instance = null;
        }
    }
}
