/*
 * Runs voice chat both ways. Enable creates the Opus encoder and opens the microphone. Capture
 * callbacks are cut into 20 ms, 640-byte frames, and each frame's RMS drives MicLevel and, in
 * voice-activity mode, whether it is sent. Frames that pass are encoded and sent as MsgVoiceData.
 * ReceiveVoicePacket routes each incoming packet to a per-sender VoicePlayerState made on its
 * first packet. Update, meant to run every frame, polls the push-to-talk key, sets each sender's
 * volume from tile distance and ghost status, and drops senders silent for over 10 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using NAudio.Wave;
using Concentus.Structs;
using Concentus.Enums;
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Game.Audio
{
    /// <summary>
    /// Voice chat system: microphone capture → Opus encode → server relay → Opus decode → playback with distance volume.
    /// Supports VAD (Voice Activity Detection) and Push-to-Talk.
    /// </summary>
    public partial class VoiceChatManager : IDisposable
    {
        // ==================== Constants ====================
        private const int SampleRate = 16000;      // 16 kHz
        private const int Channels = 1;            // Mono
        private const int FrameSizeMs = 20;        // 20ms per Opus frame
        /// <summary>
        /// 16000 * 20 / 1000 = 320 samples per frame.
        /// </summary>
        private const int FrameSamples = SampleRate * FrameSizeMs / 1000; // 320
        /// <summary>
        /// 320 samples * 1 channel * 2 bytes = 640 bytes.
        /// </summary>
        private const int FrameBytes = FrameSamples * Channels * 2; // 16-bit = 2 bytes per sample → 640 B

        private const int OpusBitrate = 24000;     // 24 kbps

        /// <summary>
        /// Volume falls linearly to zero at this Chebyshev tile distance. At 5 tiles it is 1 -
        /// 5/15, about 0.67.
        /// </summary>
        private const int VoiceRange = 15;         // Hearable range in tiles
        /// <summary>
        /// Compared with the RMS of raw 16-bit samples, whose magnitude runs up to 32768.
        /// </summary>
        private const float VadThresholdDefault = 500f; // RMS threshold for voice detection
        /// <summary>
        /// Read by VoicePlayerState: 3 frames, or 60 ms of audio, must be queued before output
        /// starts or restarts.
        /// </summary>
        private const int JitterBufferFrames = 3;  // Buffer 3 frames before playback
        private const float SpeakingTimeout = 0.5f; // Seconds since last packet to count as speaking

        // ==================== State ====================
        private readonly NetworkManager _networkManager;
        private readonly WorldState _worldState;

        public VoiceChatMode Mode { get; private set; }
        public bool IsMuted { get; private set; }
        public bool IsTransmitting { get; private set; }
        public bool IsEnabled { get; private set; }
        public float VoiceChatVolume { get; set; } = 1.0f;
        public float VadThreshold { get; set; } = VadThresholdDefault;
        public Keys PushToTalkKey { get; set; } = Keys.V;

        // Microphone device selection
        public int SelectedMicDevice { get; private set; } = 0; // 0 = default

        // Opus encoder/decoder
        private OpusEncoder? _encoder;

        // Microphone capture
        private WaveInEvent? _waveIn;
        /// <summary>
        /// Holds four frames (2560 bytes). If one callback brings more than the free space, the
        /// bytes past it are not copied.
        /// </summary>
        private readonly byte[] _micAccumulator = new byte[FrameBytes * 4]; // Accumulate until FrameBytes (640 B at 16k)
        private int _micAccumulatorPos;
        private bool _disposed;
        private bool _micInitialized;

        // Opus encode buffer
        private readonly byte[] _encodedBuffer = new byte[1024]; // Max Opus packet size

        // Per-player playback state
        private readonly Dictionary<uint, VoicePlayerState> _playerStates = new();

        // Muted players set
        private readonly HashSet<uint> _mutedPlayers = new();

        // Microphone level for UI
        public float MicLevel { get; private set; }

        // ==================== Constructor ====================
        public VoiceChatManager(NetworkManager networkManager, WorldState worldState)
        {
            _networkManager = networkManager;
            _worldState = worldState;
        }

        // ==================== Enable/Disable ====================
        public void Enable()
        {
            // Local-only sessions never enable, so Update, ReceiveVoicePacket and the mic callback
            // all return early.
            if (_networkManager.IsLocalOnly) return;
            if (IsEnabled) return;
            // Set before setup so repeat calls return early. InitializeMicrophone catches its own
            // errors, so only an encoder failure resets this flag. A mic that fails to open leaves
            // voice chat enabled for listening only.
            IsEnabled = true;

            try
            {
                _encoder = new OpusEncoder(SampleRate, Channels, OpusApplication.OPUS_APPLICATION_VOIP)
                {
                    Bitrate = OpusBitrate
                };
                InitializeMicrophone();
            }
            catch (Exception ex)
            {
                LogFile.Write("[VoiceChat] Failed to initialize: " + ex.Message);
                IsEnabled = false;
            }
        }

        public void Disable()
        {
            if (!IsEnabled) return;
            IsEnabled = false;
            IsTransmitting = false;
            StopMicrophone();
            _encoder = null;

            // Clean up all player states
            foreach (var state in _playerStates.Values)
                state.Dispose();
            // Also releases every remote speaker's playback instance, so re-enabling starts with
            // no senders.
            _playerStates.Clear();
        }

        // ==================== Microphone Device Management ====================
        private static bool _micListErrorLogged;

        /// <summary>
        /// Returns index and product name pairs. If enumeration throws partway, the devices already
        /// collected are returned, possibly none.
        /// </summary>
        public static List<(int Index, string Name)> GetAvailableMicrophones()
        {
            var devices = new List<(int, string)>();
            try
            {
                var count = WaveInEvent.DeviceCount;
                for (int i = 0; i < count; i++)
                {
                    var caps = WaveInEvent.GetCapabilities(i);
                    devices.Add((i, caps.ProductName));
                }
            }
            catch (Exception ex)
            {
                // Without winmm every call fails alike and the voice panel asks each frame: logged once.
                if (!_micListErrorLogged) LogFile.Write("[VoiceChat] Mic list error: " + ex.Message);
                // Static, so the one-time log is shared by all instances.
                _micListErrorLogged = true;
            }
            return devices;
        }

        public void SetMicDevice(int deviceIndex)
        {
            int deviceCount;
            try { deviceCount = WaveInEvent.DeviceCount; }
            catch (Exception ex)
            {
                LogFile.Write("[VoiceChat] Mic device error: " + ex.Message);
                return;
            }
            // Out-of-range indexes are ignored without a log entry.
            if (deviceIndex >= 0 && deviceIndex < deviceCount)
            {
                SelectedMicDevice = deviceIndex;
                LogFile.Write($"[VoiceChat] Mic device set to {deviceIndex}: {WaveInEvent.GetCapabilities(deviceIndex).ProductName}");

                // Restart microphone with new device if already initialized
                if (_micInitialized)
                {
                    // Restarts only if capture is running. Otherwise the choice takes effect on
                    // the next InitializeMicrophone.
                    StopMicrophone();
                    InitializeMicrophone();
                }
            }
        }

        // ==================== Microphone ====================
        private void InitializeMicrophone()
        {
            if (_micInitialized) return;
            try
            {
                var deviceCount = WaveInEvent.DeviceCount;
                if (deviceCount == 0)
                {
                    LogFile.Write("[VoiceChat] No microphone devices found");
                    return;
                }

                // Clamped in case the device list shrank after the index was chosen.
                var deviceId = Math.Clamp(SelectedMicDevice, 0, deviceCount - 1);
                _waveIn = new WaveInEvent
                {
                    DeviceNumber = deviceId,
                    WaveFormat = new WaveFormat(SampleRate, 16, Channels),
                    BufferMilliseconds = FrameSizeMs
                };
                _waveIn.DataAvailable += OnMicDataAvailable;
                _waveIn.StartRecording();
                _micInitialized = true;
                var deviceName = WaveInEvent.GetCapabilities(deviceId).ProductName;
                LogFile.Write($"[VoiceChat] Microphone initialized: [{deviceId}] {deviceName}");
            }
            catch (Exception ex)
            {
                LogFile.Write("[VoiceChat] Mic init error: " + ex.Message);
            }
        }

        private void StopMicrophone()
        {
            if (_waveIn != null)
            {
                // Unsubscribed before stopping so no further callback feeds the accumulator during
                // teardown.
                _waveIn.DataAvailable -= OnMicDataAvailable;
                _waveIn.StopRecording();
                _waveIn.Dispose();
                _waveIn = null;
            }
            _micInitialized = false;
            // Drops any partial frame so the next capture starts on a frame boundary.
            _micAccumulatorPos = 0;
        }

        private void OnMicDataAvailable(object? sender, WaveInEventArgs e)
        {
            // Audio captured while muted or without an encoder is dropped, not accumulated, so
            // unmuting never sends old speech.
            if (!IsEnabled || IsMuted || _encoder == null) return;

            // Accumulate PCM data until we have a full Opus frame
            int bytesToCopy = Math.Min(e.BytesRecorded, _micAccumulator.Length - _micAccumulatorPos);
            Buffer.BlockCopy(e.Buffer, 0, _micAccumulator, _micAccumulatorPos, bytesToCopy);
            _micAccumulatorPos += bytesToCopy;

            // Handles callbacks that bring several frames or a partial one. With 1000 bytes
            // collected, one 640-byte frame is encoded and the other 360 bytes move to the front.
            while (_micAccumulatorPos >= FrameBytes)
            {
                ProcessMicFrame(_micAccumulator, 0, FrameBytes);

                int remaining = _micAccumulatorPos - FrameBytes;
                if (remaining > 0)
                    Buffer.BlockCopy(_micAccumulator, FrameBytes, _micAccumulator, 0, remaining);
                _micAccumulatorPos = remaining;
            }
        }

        /// <summary>
        /// Reads FrameSamples little-endian samples starting at offset. Callers pass a full
        /// 640-byte frame.
        /// </summary>
        private void ProcessMicFrame(byte[] pcmData, int offset, int length)
        {
            var samples = new short[FrameSamples];
            for (int i = 0; i < FrameSamples; i++)
            {
                int idx = offset + i * 2;
                // Low byte then high byte, and the short cast restores the sign. Bytes 00 80 give
                // -32768.
                samples[i] = (short)(pcmData[idx] | (pcmData[idx + 1] << 8));
            }

            // Calculate RMS for VAD and mic level display
            float rms = ComputeRms(samples);
            // RMS 4000 shows as 0.5, and anything at or above 8000 shows as full.
            MicLevel = Math.Clamp(rms / 8000f, 0f, 1f); // Rough normalization

            // Voice Activity Detection
            bool shouldTransmit = false;
            // In push-to-talk, Update sets IsTransmitting from the key, so this path only reads
            // it.
            if (Mode == VoiceChatMode.PushToTalk)
            {
                shouldTransmit = IsTransmitting;
            }
            else // VAD
            {
                // Don't transmit when player is dead (spectral form)
                var localPlayer = _worldState.LocalPlayer;
                bool isDead = localPlayer?.IsDead ?? false;

                shouldTransmit = rms > VadThreshold && !isDead;
                // In voice-activity mode the flag mirrors each frame's decision, so it can change
                // every 20 ms.
                IsTransmitting = shouldTransmit;
            }

            if (!shouldTransmit) return;

            // Encode to Opus
            try
            {
                // Encodes into a shared scratch buffer. The copy below gives the packet its own
                // right-sized array because the scratch buffer is overwritten by the next frame.
                int encodedLength = _encoder!.Encode(samples, 0, FrameSamples,
                    _encodedBuffer, 0, _encodedBuffer.Length);

                if (encodedLength > 0)
                {
                    var opusData = new byte[encodedLength];
                    Buffer.BlockCopy(_encodedBuffer, 0, opusData, 0, encodedLength);
                    SendVoicePacket(opusData);
                }
            }
            catch (Exception ex)
            {
                LogFile.Write("[VoiceChat] Encode error: " + ex.Message);
            }
        }

        private static float ComputeRms(short[] samples)
        {
            // Always called with 320 samples here, so the divisor is never zero.
            double sum = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                // Use double to avoid overflow on large sample counts
                double sample = samples[i];
                // Worst case is 32768² * 320, about 3.4e11, far beyond int range.
                sum += sample * sample;
            }
            return (float)Math.Sqrt(sum / samples.Length);
        }

        // ==================== Network ====================
        private void SendVoicePacket(byte[] opusData)
        {
            var localPlayer = _worldState.LocalPlayer;
            if (localPlayer == null) return;

            var packet = new MsgVoiceData
            {
                SenderUID = localPlayer.UID,
                Flags = 0,
                OpusData = opusData
            };

            _networkManager.SendRaw(packet.ToBytes());
        }

        public void ReceiveVoicePacket(MsgVoiceData packet)
        {
            if (!IsEnabled) return;
            // Don't play back our own voice — server relays to ALL clients including sender
            if (packet.SenderUID == (_worldState.LocalPlayer?.UID ?? 0u)) return;
            if (_mutedPlayers.Contains(packet.SenderUID)) return;
            if (packet.OpusData.Length == 0) return;

            if (!_playerStates.TryGetValue(packet.SenderUID, out var state))
            {
                // Made on first packet, which also creates and starts a playback instance for that
                // sender.
                state = new VoicePlayerState(packet.SenderUID, SampleRate, Channels);
                _playerStates[packet.SenderUID] = state;
            }

            state.EnqueueOpusFrame(packet.OpusData);
        }

        // ==================== Update (call each frame) ====================
        public void Update(float deltaTime)
        {
            if (!IsEnabled) return;

            // Handle Push-to-Talk key
            if (Mode == VoiceChatMode.PushToTalk)
            {
                var kb = Keyboard.GetState();
                bool localPlayerIsDead = _worldState.LocalPlayer?.IsDead ?? false;
                // Sends only while the key is held, the mic is unmuted and the local player is
                // alive.
                IsTransmitting = kb.IsKeyDown(PushToTalkKey) && !IsMuted && !localPlayerIsDead;
            }

            // Update playback volumes based on distance
            var localPlayer = _worldState.LocalPlayer;
            // Without a local player, no volumes or packet timers advance, so the 10 s cleanup
            // waits too.
            if (localPlayer == null) return;

            // Removals are collected and applied after the loop because a Dictionary cannot change
            // while it is being enumerated.
            var toRemove = new List<uint>();
            bool localIsGhost = localPlayer.IsGhost;
            foreach (var (uid, state) in _playerStates)
            {
                state.TimeSinceLastPacket += deltaTime;

                float volume = 0f;
                // A sender not found in the world stays at volume 0 but keeps draining its buffer.
                var other = _worldState.GetPlayer(uid);
                if (other != null)
                {
                    // Don't mix voice between living and dead (ghost) players — the
                    // "spectral form" voice chat doesn't bleed into the living world.
                    bool otherIsGhost = other.IsGhost;
                    if (localIsGhost != otherIsGhost)
                    {
                        // The continue also skips the 10 s timeout check for this sender.
                        state.UpdatePlayback(0f);
                        continue;
                    }

                    // Calculate distance
                    int dx = Math.Abs(other.X - localPlayer.X);
                    int dy = Math.Abs(other.Y - localPlayer.Y);
                    // Chebyshev distance. With dx 3 and dy 7 the distance is 7 tiles, so volume is
                    // 1 - 7/15, about 0.53. At 15 tiles or more it is 0.
                    int distTiles = Math.Max(dx, dy);

                    // Volume falls off over distance
                    volume = Math.Clamp(1f - ((float)distTiles / VoiceRange), 0f, 1f);
                }

                // The product may exceed 1 and is clamped inside UpdatePlayback.
                state.UpdatePlayback(volume * VoiceChatVolume);

                // Clean up inactive players
                if (state.TimeSinceLastPacket > 10f)
                    toRemove.Add(uid);
            }

            foreach (var uid in toRemove)
            {
                if (_playerStates.TryGetValue(uid, out var state))
                {
                    state.Dispose();
                    _playerStates.Remove(uid);
                }
            }
        }

        // ==================== Mode Control ====================
        public void SetMode(VoiceChatMode mode)
        {
            Mode = mode;
            // Push-to-talk starts idle until Update sees the key. Switching to voice activity
            // leaves the flag until the next frame's RMS sets it.
            if (mode == VoiceChatMode.PushToTalk)
                IsTransmitting = false;
        }

        public void ToggleMode() => SetMode(Mode == VoiceChatMode.VoiceActivityDetection
            ? VoiceChatMode.PushToTalk : VoiceChatMode.VoiceActivityDetection);

        public void SetMuted(bool muted)
        {
            // Unmuting does not set IsTransmitting. The next Update or captured frame recomputes
            // it.
            IsMuted = muted;
            if (muted)
                IsTransmitting = false;
        }

        public void ToggleMute() => SetMuted(!IsMuted);

        /// <summary>
        /// Blocks only new packets. Audio already buffered for this sender still plays out.
        /// </summary>
        public void MutePlayer(uint uid) => _mutedPlayers.Add(uid);
        public void UnmutePlayer(uint uid) => _mutedPlayers.Remove(uid);
        public bool IsPlayerMuted(uint uid) => _mutedPlayers.Contains(uid);

        // ==================== Query ====================
        public bool IsSpeaking(uint uid)
        {
            // Speaking means a packet arrived within the last 0.5 s.
            return _playerStates.TryGetValue(uid, out var state) &&
                   state.TimeSinceLastPacket < SpeakingTimeout;
        }

        /// <summary>
        /// Get list of all players that are currently speaking (icon above head).
        /// </summary>
        public IEnumerable<uint> GetSpeakingPlayers()
        {
            // Lazy enumeration over the live dictionary, so callers must finish iterating before
            // Update, ReceiveVoicePacket or OnPlayerDespawned change it.
            foreach (var (uid, state) in _playerStates)
            {
                if (state.TimeSinceLastPacket < SpeakingTimeout)
                    yield return uid;
            }
        }

        /// <summary>
        /// Called by MapScreen when a player despawns from WorldState.
        /// Frees the decoder + DynamicSoundEffectInstance immediately instead of
        /// letting them sit in _playerStates for 10s (the Update() timeout path).
        /// </summary>
        public void OnPlayerDespawned(uint uid)
        {
            if (_playerStates.TryGetValue(uid, out var state))
            {
                state.Dispose();
                _playerStates.Remove(uid);
            }
        }

        // ==================== Dispose ====================
        public void Dispose()
        {
            // A second call does nothing. Disable releases the microphone, encoder and all player
            // states.
            if (_disposed) return;
            _disposed = true;
            Disable();
            GC.SuppressFinalize(this);
        }
    }
}
