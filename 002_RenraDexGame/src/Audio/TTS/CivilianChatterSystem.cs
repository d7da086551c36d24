using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FontStashSharp;
using MonoGame.Framework.Utilities;
using Microsoft.Xna.Framework.Audio;
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Game.UI;

namespace RenraDex.Game.Audio.TTS
{
    /// <summary>
    /// Gives nearby town civilians idle lines as speech bubbles voiced by server TTS. Must be
    /// updated on the main thread; downloads finish off it and are handed over through
    /// _readyVoices.
    /// </summary>
    public class CivilianChatterSystem
    {
        // Server TTS mesh IDs used as civilian voices
        private static readonly int[] CivilianMaleMeshes = { 50, 146, 220, 241, 310, 317, 1131, 1370 };
        private static readonly int[] CivilianFemaleMeshes = { 10, 26, 32, 60, 190, 250, 270, 277 };
        private static readonly string[] IdlePhrases = {
            "Beautiful day, isn't it?",
            "The market is busy today.",
            "I heard monsters are getting closer.",
            "Stay safe out there, adventurer.",
            "Have you been to the forge lately?",
            "The wind carries strange stories.",
            "Another peaceful day in the kingdom.",
            "Watch your step near the gates.",
            "The stars were bright last night.",
            "Trade has been good this season.",
            "I could use a warm meal.",
            "These roads aren't as safe as they used to be.",
            "Did you hear that noise?",
            "The guards seem restless today.",
            "Blessings of the ancestors upon you."
        };

        private readonly ServerTTSService _serverTTSService;
        private readonly ChatBubbleDisplay _chatBubbleDisplay;
        // Monotonic generation counter — bumped on Dispose and on mute changes so
        // TTS downloads started before that are discarded.
        private int _voiceSession = 0;
        private bool _disposed = false;
        // Monotonic request counter for "latest wins" — on overlapping downloads for the
        // same UID, only the latest request plays. Saves bandwidth + avoids stuttery mess.
        private long _nextVoiceRequest = 0;

        // Picks a stable pooled mesh for the civilian: female bodies (2001-2999) use the
        // female pool, all others the male pool.
        private static int PickPooledMesh(uint uid, uint body)
        {
            // Bodies 2001 to 2999 get the female pool, all others the male pool.
            var meshes = (body >= 2001 && body <= 2999) ? CivilianFemaleMeshes : CivilianMaleMeshes;
            // UID modulo pool size keeps each civilian on the same voice: UID 19 with 8 voices
            // takes index 3.
            return meshes[(int)(uid % (uint)meshes.Length)];
        }

        private const float MinCooldown = 15f;
        private const float MaxCooldown = 40f;
        private const float ChatterRange = 20f; // Only chatter within 20 tiles of player
        private const float FullVolumeRange = 3f; // Full volume within 3 tiles
        private const float MaxVolume = 0.7f;
        private const float MinPitch = 0f; // Pitch won't go below 0

        private readonly Random _random = new();
        private readonly Dictionary<uint, float> _cooldowns = new();
        private readonly List<ActiveVoice> _activeVoices = new();
        private bool _muted = false;
        private readonly System.Collections.Concurrent.ConcurrentDictionary<uint, long> _voiceRequests = new();
        // Downloaded voices waiting to be attached on the main thread. Entries carry the
        // request generation and per-player request id for stale-entry filtering.
        private readonly System.Collections.Concurrent.ConcurrentQueue<(uint CivilianUID, long Request, int Session, long Started, SoundEffect Effect)> _readyVoices = new();

        public CivilianChatterSystem(ServerTTSService serverTTSService, ChatBubbleDisplay chatBubbleDisplay, string contentPath)
        {
            _serverTTSService = serverTTSService;
            _chatBubbleDisplay = chatBubbleDisplay;
        }

        /// <summary>
        /// Enables or disables TTS playback. Muting stops and disposes all playing
        /// instances; downloads that finish afterwards are discarded instead of played.
        /// </summary>
        public void SetMuted(bool muted)
        {
            if (_muted == muted) return;
            _muted = muted;
            // Bump the generation counter so any pending async download from a prior
            // generation discards its result on completion.
            _voiceSession++;
            if (muted)
            {
                for (int i = _activeVoices.Count - 1; i >= 0; i--)
                {
                    try { _activeVoices[i].Instance.Stop(); } catch { }
                    try { _activeVoices[i].Instance.Dispose(); } catch { }
                }
                _activeVoices.Clear();
            }
        }

        /// <summary>
        /// Speaks a message for the given entity without the proximity filter that
        /// Update() applies to idle chatter. Uses the same pooled mesh selection as the
        /// civilian chatter.
        /// </summary>
        public void SpeakMessage(uint uid, uint body, string text)
        {
            if (!_serverTTSService.IsInitialized) return;
            if (_muted) return;
            int pooledMesh = PickPooledMesh(uid, body);
            PlayVoiceAsync(uid, pooledMesh, text);
        }

        private async void PlayVoiceAsync(uint uid, int pooledMesh, string text)
        {
            // Bail if we've been disposed or muted — avoids instantiating audio that would
            // never be stopped.
            if (_disposed || _muted) return;
            if (SoundManager.Instance.VoiceOverVolume <= 0f) return;

            // Captured before the await; PlayReadyVoices drops the result if mute or Dispose
            // changed the session meanwhile.
            int session = _voiceSession;
            long request = ++_nextVoiceRequest;

            // Record the request as "latest wins" for this civilian.
            _voiceRequests[uid] = request;

            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                var sfxInstance = await _serverTTSService.GetVoiceoverAsync(text, pooledMesh);
                if (sfxInstance == null || _disposed) return;

                // Queue the result; playback instances are created on the main thread
                // in PlayReadyVoices.
                _readyVoices.Enqueue((uid, request, session, started, sfxInstance));
            }
            catch (Exception ex)
            {
                LogFile.Write($"[CivilianChatter] ServerTTS fetch failed uid={uid} mesh={pooledMesh}: {ex.Message}");
            }
        }

        /// <summary>
        /// Drains any downloaded-but-not-yet-played voices on the main thread. Skips entries
        /// that got superseded, arrived after the 3s window, or came from an older session.
        /// </summary>
        private void PlayReadyVoices()
        {
            while (_readyVoices.TryDequeue(out var ready))
            {
                // Stale entries are still dequeued so the queue drains fully each frame.
                if (_disposed) continue;
                if (_muted) continue;
                if (ready.Session != _voiceSession) continue;
                if (!_voiceRequests.TryGetValue(ready.CivilianUID, out var latest) || latest != ready.Request)
                    continue;
                // Results more than 3 s after the request would no longer match the bubble shown,
                // so they are dropped.
                if (System.Diagnostics.Stopwatch.GetElapsedTime(ready.Started).TotalSeconds > 3.0)
                    continue;
                if (SoundManager.Instance.VoiceOverVolume <= 0f) continue;

                // Stop any existing voice for this civilian and replace
                for (int i = _activeVoices.Count - 1; i >= 0; i--)
                {
                    if (_activeVoices[i].CivilianUID == ready.CivilianUID)
                    {
                        _activeVoices[i].Instance.Stop();
                        _activeVoices[i].Instance.Dispose();
                        _activeVoices.RemoveAt(i);
                    }
                }

                // Create a fresh instance from the stored SoundEffect
                var instance = ready.Effect.CreateInstance();
                // Starts at the unattenuated volume; ApplyDistanceEffect corrects it later in this
                // same Update.
                instance.Volume = MaxVolume * SoundManager.Instance.VoiceOverVolume;
                instance.Play();
                _activeVoices.Add(new ActiveVoice { Instance = instance, CivilianUID = ready.CivilianUID });
            }
        }

        public void Update(float deltaTime, WorldState worldState, SpriteFontBase bubbleFont, float bubbleMaxWidth)
        {
            // --- Play any voices the background downloads were waiting on ---
            PlayReadyVoices();

            // Ready voices are drained before this check so the queue cannot build up while muted
            // or disposed.
            if (_disposed || _muted) return;  // mute = zero server-TTS HTTP round-trips
            if (!_serverTTSService.IsInitialized) return;
            if (worldState.LocalPlayer == null) return;
            if (bubbleFont == null) return;

            float playerX = worldState.LocalPlayer.VisualX;
            float playerY = worldState.LocalPlayer.VisualY;

            // --- Idle chatter: randomly have civilians say phrases ---
            foreach (var player in worldState.Players)
            {
                if (!player.IsCivilian) continue;
                if (player.IsCompanion) continue;
                // Civilians with any transformation are left out of chatter.
                if (player.TransformationID > 0) continue; // Skip guards/soldiers

                // Only chatter within range of the player
                float dist = TileDistance(player.VisualX, player.VisualY, playerX, playerY);
                if (dist > ChatterRange) continue;

                // Per-civilian cooldown management
                if (!_cooldowns.TryGetValue(player.UID, out float cooldown))
                {
                    // A civilian first seen in range gets a random 15–40 s delay so they do not
                    // all talk at once.
                    cooldown = RandomCooldown();
                    _cooldowns[player.UID] = cooldown;
                }

                // Only civilians inside 20 tiles count down; the countdown pauses out of range and
                // resumes when back.
                cooldown -= deltaTime;
                _cooldowns[player.UID] = cooldown;

                if (cooldown <= 0f)
                {
                    // Reset before the line is triggered, so each civilian speaks at most once per
                    // cooldown.
                    _cooldowns[player.UID] = RandomCooldown();

                    // Pick a random idle phrase
                    string phrase = IdlePhrases[_random.Next(IdlePhrases.Length)];

                    TriggerChatter(player.UID, player.Body, phrase, bubbleFont, bubbleMaxWidth);
                }
            }

            // --- Update 3D audio effects for playing voices ---
            UpdateActiveVoices(worldState, playerX, playerY);
        }

        private void UpdateActiveVoices(WorldState worldState, float playerX, float playerY)
        {
            for (int i = _activeVoices.Count - 1; i >= 0; i--)
            {
                var voice = _activeVoices[i];

                // Check if instance finished playing
                if (voice.Instance.State == SoundState.Stopped)
                {
                    voice.Instance.Dispose();
                    _activeVoices.RemoveAt(i);
                    continue;
                }

                // Find the civilian
                Player? civilian = FindCivilian(worldState, voice.CivilianUID);
                if (civilian == null)
                {
                    // Civilian gone — stop playback
                    voice.Instance.Stop();
                    voice.Instance.Dispose();
                    _activeVoices.RemoveAt(i);
                    continue;
                }

                float dist = TileDistance(civilian.VisualX, civilian.VisualY, playerX, playerY);
                float deltaX = civilian.VisualX - playerX;

                ApplyDistanceEffect(voice.Instance, dist, deltaX);
            }
        }

        private void ApplyDistanceEffect(SoundEffectInstance instance, float distance, float deltaX)
        {
            // Volume: full at <=3 tiles, fading to 0 at 20 tiles
            float t = 1f - System.Math.Clamp((distance - FullVolumeRange) / (ChatterRange - FullVolumeRange), 0f, 1f);
            instance.Volume = t * MaxVolume * SoundManager.Instance.VoiceOverVolume;

            // Pitch: scaled by distance from MinPitch
            float pitchT = System.Math.Clamp(distance / ChatterRange, 0f, 1f);
            // MinPitch is 0, so this always sets pitch to 0.
            instance.Pitch = MinPitch * pitchT;

            // Stereo pan: -1 (left) to +1 (right) based on horizontal position
            float panT = System.Math.Clamp(deltaX / ChatterRange, -1f, 1f);
            instance.Pan = panT;
        }

        private void TriggerChatter(uint uid, uint body, string text, SpriteFontBase font, float maxWidth)
        {
            // Show text bubble immediately
            _chatBubbleDisplay.AddBubble(uid, text, font, maxWidth);

            // Now fetch server TTS voice (async, plays when ready)
            int pooledMesh = PickPooledMesh(uid, body);
            PlayVoiceAsync(uid, pooledMesh, text);
        }

        private static Player? FindCivilian(WorldState worldState, uint uid)
        {
            foreach (var p in worldState.Players)
                if (p.UID == uid) return p;
            return null;
        }

        // Euclidean distance in tiles
        private static float TileDistance(float x1, float y1, float x2, float y2)
        {
            float dx = x1 - x2;
            float dy = y1 - y2;
            return MathF.Sqrt(dx * dx + dy * dy);
        }

        private float RandomCooldown()
        {
            // Uniform in [15, 40) seconds.
            return MinCooldown + (float)(_random.NextDouble() * (MaxCooldown - MinCooldown));
        }

        public void Dispose()
        {
            _disposed = true;
            // Disposal bumps the session as well, so downloads that were already queued fail the
            // session check.
            _voiceSession++;  // Invalidate any in-flight downloads
            foreach (var voice in _activeVoices)
            {
                try { voice.Instance.Stop(); } catch { }
                try { voice.Instance.Dispose(); } catch { }
            }
            _activeVoices.Clear();
            _cooldowns.Clear();
        }

        private class ActiveVoice
        {
            public SoundEffectInstance Instance;
            public uint CivilianUID;
        }
    }
}
