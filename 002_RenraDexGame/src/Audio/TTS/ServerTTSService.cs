/*
 * Turns NPC dialogue text into spoken audio and plays it. GetVoiceoverAsync keys each request by a
 * SHA-256 of actor and text, shares one in-flight task per key, and runs a worker that reads the
 * local voiceovers cache or else posts to the TTS server, downloads the returned URL, saves it as
 * .mp3 and decodes it into a SoundEffect. SpeakAsync stamps a per-actor version before awaiting
 * that task and drops the clip if it was superseded, is older than MaxVoiceAgeSeconds or is no
 * longer relevant. PlayForActor keeps one pending clip per actor and starts a DrainActorQueue loop
 * that plays through a one-slot semaphore shared by all actors. StopActor and Dispose cancel
 * waiting and playing lines under _playbackLock, and Initialize must succeed before any fetch is
 * attempted.
 */
using NLayer;
using Microsoft.Xna.Framework.Audio;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RenraDex.Game.Audio.TTS;

/// <summary>
/// TTS client that calls the remote TTS server.
/// Requests audio by actor name + text, gets back a signed download URL,
/// downloads the audio, caches it, and plays it.
/// </summary>
public class ServerTTSService : IDisposable
{
    /// <summary>
    /// The environment variable, when set, replaces the default endpoint for the whole process.
    /// </summary>
    private static readonly string TTS_SERVER_URL =
        Environment.GetEnvironmentVariable("FORGE_TTS_URL") ?? "https://voice-service.example/tts";
    /// <summary>
    /// One static client is shared by every instance, and its 30-second timeout covers both the
    /// POST and the audio download.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    // NPC mesh → actor name mapping
    private static readonly Dictionary<int, string> NpcActorMap = new()
    {
        { 50010, "qualarex" },
        { 50020, "lie" },
        { 50030, "ying" },
        { 50040, "zhen" },
    };

    // These dialogue NPCs have hand-authored voice-overs and are never
    // requested from the TTS server.
    private static readonly HashSet<int> HandAuthoredDialogueVoiceMeshes = new()
    {
        50050,
    };

    /// <summary>Returns false for NPCs whose dialogue voice-overs are hand-authored.</summary>
    public static bool IsSupported(int npcMesh)
        => !HandAuthoredDialogueVoiceMeshes.Contains(npcMesh);

    /// <summary>
    /// A mesh missing from NpcActorMap gets a generated name, so mesh 50070 is requested as
    /// "npc_50070".
    /// </summary>
    private static string ResolveActor(int npcMesh)
        => NpcActorMap.TryGetValue(npcMesh, out var a) ? a : $"npc_{npcMesh}";

    private readonly string _cachePath;
    /// <summary>
    /// Maps a hash key to its running fetch so concurrent callers asking for the same line share
    /// one download; each entry is removed once its task completes.
    /// </summary>
    private readonly Dictionary<string, Task<SoundEffect?>> _pendingRequests = new();
    private readonly object _lock = new();
    private bool _initialized;
    private bool _disposed;

    public bool IsInitialized => _initialized;

    public ServerTTSService(string contentPath)
    {
        // Cached clips live in a voiceovers folder under the content path, one file per hash key.
        _cachePath = Path.Combine(contentPath, "voiceovers");
    }

    public bool Initialize()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists; if it throws, the
            // service stays uninitialized and every GetVoiceoverAsync call resolves to null.
            Directory.CreateDirectory(_cachePath);
            _initialized = true;
            Core.LogFile.Write($"[ServerTTS] Initialized — cache at {_cachePath}");
            return true;
        }
        catch (Exception e)
        {
            Core.LogFile.Write($"[ServerTTS] Init failed: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Get a voice-over sound effect for the given text dialogue.
    /// Returns cached audio if available, otherwise requests from the TTS server.
    /// </summary>
    public Task<SoundEffect?> GetVoiceoverAsync(string text, int npcMesh)
    {
        if (!_initialized)
            return Task.FromResult<SoundEffect?>(null);

        if (HandAuthoredDialogueVoiceMeshes.Contains(npcMesh))
            return Task.FromResult<SoundEffect?>(null);

        var actor = ResolveActor(npcMesh);
        // The key depends on both actor and text, so two actors speaking the same line get
        // separate cache files and separate requests.
        var hash = ComputeHash(actor, text);

        lock (_lock)
        {
            if (_pendingRequests.TryGetValue(hash, out var pending))
                return pending;

            var task = Task.Run(() => GetVoiceoverWorker(actor, text, hash));
            _pendingRequests[hash] = task;

            // The continuation runs whether the worker produced audio or null, so a failed fetch
            // is not remembered and the next call for that key tries again.
            task.ContinueWith(_ =>
            {
                lock (_lock) _pendingRequests.Remove(hash);
            });

            return task;
        }
    }

    private readonly object _playbackLock = new();
    private readonly Dictionary<int, ActorPlayback> _actors = new();
    private readonly Dictionary<int, long> _requestVersions = new();
    /// <summary>
    /// A single slot for all actors, so at most one voice line sounds at a time.
    /// </summary>
    private readonly SemaphoreSlim _globalVoiceGate = new(1, 1);
    private const double MaxVoiceAgeSeconds = 3.0;

    /// <summary>
    /// Fetch the voice-over for the actor and play it through MonoGame's audio
    /// runtime. Returns the clip's duration, or null when nothing is played.
    /// </summary>
    public async Task<TimeSpan?> SpeakAsync(string text, int actorMesh,
        bool interrupt = false, Func<bool>? isRelevant = null)
    {
        // Captured before the fetch so the age limit includes download and decode time as well as
        // queueing.
        var requestedAt = Stopwatch.GetTimestamp();
        long version;
        lock (_playbackLock)
        {
            if (_disposed || SoundManager.Instance.VoiceOverVolume <= 0f)
                return null;
            if (interrupt) StopActor(actorMesh);
            // Each call takes the next number, so if a second call for the same actor stores 2
            // while the first (version 1) is still fetching, the first finds 2 at the check below
            // and drops its clip.
            version = _requestVersions.GetValueOrDefault(actorMesh) + 1;
            _requestVersions[actorMesh] = version;
        }

        var sound = await GetVoiceoverAsync(text, actorMesh);
        lock (_playbackLock)
        {
            // isRelevant only rejects when it is supplied and returns false; a null delegate never
            // blocks playback.
            if (_disposed || sound is null ||
                _requestVersions.GetValueOrDefault(actorMesh) != version ||
                Stopwatch.GetElapsedTime(requestedAt).TotalSeconds > MaxVoiceAgeSeconds ||
                isRelevant?.Invoke() == false)
                return null;
            // Passing the original timestamp lets DrainActorQueue measure the age limit from the
            // request, not from the moment it was queued.
            PlayForActor(actorMesh, sound, requestedAt);
            // This is the clip length, not the time until it finishes, since the line may still
            // wait for the global slot.
            return sound.Duration;
        }
    }

    private async Task<SoundEffect?> GetVoiceoverWorker(string actor, string text, string hash)
    {
        try
        {
            // Check local cache first
            var localPath = Path.Combine(_cachePath, hash + ".mp3");
            // A cached file is decoded without contacting the server; if the read returns null,
            // execution falls through and fetches it again.
            if (Core.Content.ContentFile.Exists(localPath))
            {
                Core.LogFile.Write($"[ServerTTS] Local cache HIT: {hash}");
                var bytes = Core.Content.ContentFile.ReadAllBytes(localPath);
                if (bytes != null)
                    return LoadMp3FromBytes(bytes);
                Core.LogFile.Write($"[ServerTTS] Cache hit but read returned null, refetching: {hash}");
            }

            // The log shows at most the first 40 characters of the text, with the ellipsis
            // appended even to shorter lines.
            Core.LogFile.Write($"[ServerTTS] Requesting: actor={actor}, text='{text[..Math.Min(40, text.Length)]}...'");

            var requestBody = JsonSerializer.Serialize(new { actor = actor, text = text });
            using var content = new StringContent(requestBody, Encoding.UTF8, "application/json");

            using var response = await _http.PostAsync(TTS_SERVER_URL, content);
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync();
                Core.LogFile.Write($"[ServerTTS] Server error {response.StatusCode}: {errorBody}");
                return null;
            }

            var responseJson = await response.Content.ReadAsStringAsync();
            // With default serializer options, property matching is case-sensitive, so the
            // response keys must be url, cached and hash exactly as the record spells them.
            var ttsResponse = JsonSerializer.Deserialize<TTSResponse>(responseJson);
            if (ttsResponse?.url == null)
            {
                Core.LogFile.Write($"[ServerTTS] No URL in response");
                return null;
            }

            Core.LogFile.Write($"[ServerTTS] Got URL (cached={ttsResponse.cached}): {ttsResponse.hash}");

            // Download the audio
            var audioBytes = await _http.GetByteArrayAsync(ttsResponse.url);

            // Save to local cache
            await File.WriteAllBytesAsync(localPath, audioBytes);
            // The file is stored under the locally computed key, not the hash the server reports,
            // so later lookups by actor and text find it.
            Core.LogFile.Write($"[ServerTTS] Saved {audioBytes.Length} bytes to local cache");

            // Decode MP3 to PCM and create SoundEffect
            return LoadMp3FromBytes(audioBytes);
        }
        catch (Exception e)
        {
            // Network errors, timeouts, bad JSON and file errors all end here, so callers receive
            // null instead of an exception.
            Core.LogFile.Write($"[ServerTTS] Error: {e.Message}");
            return null;
        }
    }

    private record TTSResponse(string url, bool cached, string hash);

    private static string ComputeHash(string actor, string text)
    {
        // The parentheses separate actor and text in the hashed string.
        var combined = $"({actor})+({text})";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(combined));
        // Produces 64 lowercase hex characters, which also serve as the cache file name.
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Decode an MP3 byte array into a MonoGame SoundEffect.
    /// Uses NLayer to parse MP3 → float PCM → WAV stream → SoundEffect.FromStream.
    /// </summary>
    private static SoundEffect? LoadMp3FromBytes(byte[] mp3Bytes)
    {
        try
        {
            using var memStream = new MemoryStream(mp3Bytes);
            using var mpeg = new MpegFile(memStream);

            int sampleRate = mpeg.SampleRate;
            int channels = mpeg.Channels;

            var floatSamples = new List<float>();
            var buffer = new float[4096];
            int read;
            // ReadSamples yields interleaved floats for all channels; the loop runs until it
            // returns 0.
            while ((read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                    floatSamples.Add(buffer[i]);
            }

            // An MP3 that decodes to no samples yields null rather than an empty sound.
            if (floatSamples.Count == 0)
                return null;

            // Each float becomes a 16-bit little-endian sample: 0.5 scales to 16383.5, truncates
            // to 16383 (0x3FFF) and is written as 0xFF then 0x3F.
            var pcmBytes = new byte[floatSamples.Count * 2];
            for (int i = 0; i < floatSamples.Count; i++)
            {
                short val = (short)(Math.Clamp(floatSamples[i], -1.0f, 1.0f) * 32767f);
                pcmBytes[i * 2] = (byte)(val & 0xFF);
                pcmBytes[i * 2 + 1] = (byte)((val >> 8) & 0xFF);
            }

            using var wavStream = new MemoryStream();
            using var writer = new BinaryWriter(wavStream);

            short bitsPerSample = 16;
            // For 44100 Hz stereo this gives 176400 bytes per second and a block alignment of 4
            // bytes.
            int byteRate = sampleRate * channels * bitsPerSample / 8;
            short blockAlign = (short)(channels * bitsPerSample / 8);

            writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after this field: the 36 header bytes that follow
            // plus the PCM data.
            writer.Write(36 + pcmBytes.Length);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            // A 16-byte fmt chunk with format code 1 marks uncompressed PCM.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)channels);
            writer.Write(sampleRate);
            writer.Write(byteRate);
            writer.Write(blockAlign);
            writer.Write(bitsPerSample);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            writer.Write(pcmBytes.Length);
            writer.Write(pcmBytes);

            // The stream must be rewound, because the writer left the position at the end of the
            // data.
            wavStream.Position = 0;
            return SoundEffect.FromStream(wavStream);
        }
        catch (Exception ex)
        {
            Core.LogFile.Write($"[ServerTTS] MP3 decode failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Per-actor playback state: Current is the playing instance, Pending the single next clip (a
    /// newer one replaces it), Cancellation the token for the line being waited on or played, and
    /// WorkerRunning whether a drain loop is alive.
    /// </summary>
    private sealed class ActorPlayback
    {
        public SoundEffectInstance? Current;
        public (SoundEffect Sound, long RequestedAt)? Pending;
        public CancellationTokenSource? Cancellation;
        public bool WorkerRunning;
    }

    public void PlayForActor(int actorMesh, SoundEffect sound, long requestedAt = 0)
    {
        lock (_playbackLock)
        {
            if (_disposed || SoundManager.Instance.VoiceOverVolume <= 0f) return;
            if (!_actors.TryGetValue(actorMesh, out var state))
                _actors[actorMesh] = state = new ActorPlayback();
            // A requestedAt of 0 means the age limit starts now.
            state.Pending = (sound, requestedAt == 0 ? Stopwatch.GetTimestamp() : requestedAt);
            // A line still waiting for its turn is superseded by the new one.
            if (state.Current == null) state.Cancellation?.Cancel();
            // A running loop will take the new Pending on its next pass, so a second loop is never
            // started.
            if (state.WorkerRunning) return;
            state.WorkerRunning = true;
            _ = DrainActorQueue(actorMesh, state);
        }
    }

    public void StopActor(int actorMesh)
    {
        lock (_playbackLock)
        {
            // Advancing the version discards an in-flight generation before it
            // can start after the player closes dialogue or toggles voice-over.
            _requestVersions[actorMesh] = _requestVersions.GetValueOrDefault(actorMesh) + 1;
            // The version is advanced even for an actor that has never played, so a fetch started
            // by SpeakAsync is still discarded.
            if (!_actors.TryGetValue(actorMesh, out var state)) return;
            state.Pending = null;
            state.Cancellation?.Cancel();
            try { state.Current?.Stop(); } catch { }
        }
    }

    private async Task DrainActorQueue(int actorMesh, ActorPlayback state)
    {
        while (true)
        {
            SoundEffectInstance? instance = null;
            CancellationTokenSource cts;
            SoundEffect? sound;
            var acquired = false;
            long requestedAt;

            lock (_playbackLock)
            {
                // The exit decision and the WorkerRunning reset share the lock PlayForActor uses,
                // so a clip queued just before cannot be left without a loop.
                if (_disposed || state.Pending is null) { state.WorkerRunning = false; return; }
                (sound, requestedAt) = state.Pending.Value;
                state.Pending = null;
                cts = new CancellationTokenSource();
                state.Cancellation = cts;
            }
            instance = null;
            acquired = false;

            try
            {
                // Only one voice line plays at a time. Bound the wait so a very
                // old sample is discarded instead of sounding late.
                var remainingAge = MaxVoiceAgeSeconds -
                    Stopwatch.GetElapsedTime(requestedAt).TotalSeconds;
                // continue still runs the finally block; acquired is false there, so the semaphore
                // is not released.
                if (remainingAge <= 0) continue;
                // A timeout returns false and drops the clip; cancellation throws
                // OperationCanceledException, which the catch below absorbs.
                acquired = await _globalVoiceGate.WaitAsync(
                    TimeSpan.FromSeconds(remainingAge), cts.Token);
                if (!acquired) continue;
                lock (_playbackLock)
                {
                    // A continue here happens after the slot was taken, and the finally block
                    // releases it.
                    if (_disposed || cts.IsCancellationRequested ||
                        SoundManager.Instance.VoiceOverVolume <= 0) continue;
                    instance = sound!.CreateInstance();
                    instance.IsLooped = false;
                    instance.Volume = SoundManager.Instance.VoiceOverVolume;
                    state.Current = instance;
                    instance.Play();
                }

                // The length cap covers an audio stall.
                var guard = System.Diagnostics.Stopwatch.StartNew();
                // Polls every 25 ms, applying volume changes while the line plays, and gives up
                // after the clip length plus 3 seconds.
                while (instance.State == SoundState.Playing &&
                       guard.Elapsed < sound!.Duration + TimeSpan.FromSeconds(3))
                {
                    // Cancelling the token, as StopActor does, throws here and ends playback of
                    // this line.
                    await Task.Delay(25, cts.Token);
                    instance.Volume = SoundManager.Instance.VoiceOverVolume;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Core.LogFile.Write($"[ServerTTS] Playback error: {ex.Message}");
            }
            finally
            {
                lock (_playbackLock)
                {
                    // Fields are cleared only if they still hold this pass's objects.
                    if (ReferenceEquals(state.Current, instance)) state.Current = null;
                    if (ReferenceEquals(state.Cancellation, cts)) state.Cancellation = null;
                    try { instance?.Stop(); } catch { }
                    try { instance?.Dispose(); } catch { }
                    cts.Dispose();
                }
                // The slot is released after cleanup and outside the lock, letting the next
                // waiting line of any actor start.
                if (acquired) _globalVoiceGate.Release();
            }
        }
    }

    /// <summary>
    /// Setting _disposed stops new SpeakAsync and PlayForActor calls, and each drain loop exits on
    /// its next pass; cancelling tokens cuts short any wait or playback still in progress.
    /// </summary>
    public void Dispose()
    {
        lock (_playbackLock)
        {
            _disposed = true;
            _initialized = false;
            foreach (var state in _actors.Values)
            {
                state.Pending = null;
                state.Cancellation?.Cancel();
                try { state.Current?.Stop(); } catch { }
            }
        }
    }
}
