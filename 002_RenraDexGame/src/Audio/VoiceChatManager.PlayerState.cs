/*
 * Decodes one remote speaker's Opus frames into 16-bit PCM, queues them, and feeds them to a
 * dynamic sound instance that starts playing when the object is built. The manager's Update calls
 * UpdatePlayback for this sender with a distance-scaled volume. That method holds output back
 * until a few frames are queued, then submits them. When both the queue and the instance's pending
 * buffers run dry, it goes back to buffering, so a gap in packets costs a short refill delay
 * before the next words.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;
using Concentus.Structs;
using RenraDex.Core;

namespace RenraDex.Game.Audio
{
    /// <summary>
    /// Per-player decode + jitter-buffer state for voice chat playback.
    /// </summary>
    public partial class VoiceChatManager
    {
        /// <summary>
        /// Per-player structure: Opus decoder + jitter buffer + playback instance
        /// </summary>
        private class VoicePlayerState : IDisposable
        {
            private readonly OpusDecoder _decoder;
            private DynamicSoundEffectInstance? _soundInstance;
            private readonly int _sampleRate;
            private readonly int _channels;
            private readonly Queue<byte[]> _jitterBuffer = new();
            /// <summary>
            /// Reused for every decode, and only the first decodedSamples entries are copied out,
            /// so leftover samples from an earlier, longer frame are never read.
            /// </summary>
            private readonly short[] _decodeBuffer = new short[VoiceChatManager.FrameSamples];
            private bool _playbackStarted;

            /// <summary>
            /// EnqueueOpusFrame resets this and the manager's Update advances it. The manager
            /// treats values under 0.5 s as speaking and drops the state once it passes 10 s.
            /// </summary>
            public float TimeSinceLastPacket { get; set; }

            public VoicePlayerState(uint uid, int sampleRate, int channels)
            {
                _sampleRate = sampleRate;
                _channels = channels;
                _decoder = new OpusDecoder(sampleRate, channels);
                // If creating the instance throws, _soundInstance stays null and UpdatePlayback
                // returns at its first check for this player.
                try
                {
                    _soundInstance = new DynamicSoundEffectInstance(sampleRate, (AudioChannels)channels);
                    _soundInstance.Play();
                }
                catch (Exception ex)
                {
                    LogFile.Write($"[VoiceChat] Failed to create playback for player {uid}: {ex.Message}");
                }
            }

            public void EnqueueOpusFrame(byte[] opusData)
            {
                TimeSinceLastPacket = 0;
                try
                {
                    // The last argument is Opus in-band FEC decoding, which is off, so each packet
                    // is decoded on its own.
                    int decodedSamples = _decoder.Decode(opusData, 0, opusData.Length,
                        _decodeBuffer, 0, VoiceChatManager.FrameSamples, false);

                    if (decodedSamples > 0)
                    {
                        // Little-endian 16-bit PCM, low byte first. A full 320-sample frame gives
                        // 640 bytes, and sample -2 (0xFFFE) is written as FE, FF.
                        var pcmBytes = new byte[decodedSamples * 2];
                        for (int i = 0; i < decodedSamples; i++)
                        {
                            pcmBytes[i * 2] = (byte)(_decodeBuffer[i] & 0xFF);
                            pcmBytes[i * 2 + 1] = (byte)((_decodeBuffer[i] >> 8) & 0xFF);
                        }
                        _jitterBuffer.Enqueue(pcmBytes);
                    }
                }
                catch (Exception ex)
                {
                    LogFile.Write("[VoiceChat] Decode error: " + ex.Message);
                }
            }

            /// <summary>
            /// Applies the volume and submits buffered PCM frames to the playback instance.
            /// </summary>
            public void UpdatePlayback(float volume)
            {
                if (_soundInstance == null || _soundInstance.IsDisposed) return;

                // The manager passes distance volume times VoiceChatVolume, and the user setting
                // can push that product above 1.
                _soundInstance.Volume = Math.Clamp(volume, 0f, 1f);

                // Wait until the jitter buffer holds enough frames before starting
                if (!_playbackStarted && _jitterBuffer.Count < VoiceChatManager.JitterBufferFrames)
                    return;
                // Once started, playback continues even if the queue drops below
                // JitterBufferFrames. Only the full drain check below sends it back to buffering.
                _playbackStarted = true;

                // Keeps at most 5 frames (about 100 ms) queued inside the instance. Extra frames
                // wait in the jitter buffer for the next call.
                while (_jitterBuffer.Count > 0 && _soundInstance.PendingBufferCount < 5)
                {
                    var pcm = _jitterBuffer.Dequeue();
                    _soundInstance.SubmitBuffer(pcm);
                }

                // Everything played out — refill the jitter buffer before resuming
                if (_jitterBuffer.Count == 0 && _soundInstance.PendingBufferCount == 0)
                    _playbackStarted = false;
            }

            /// <summary>
            /// Releases only the playback instance and the queued PCM. The decoder holds no handle
            /// that is released here.
            /// </summary>
            public void Dispose()
            {
                if (_soundInstance != null && !_soundInstance.IsDisposed)
                {
                    _soundInstance.Stop();
                    _soundInstance.Dispose();
                }
                _jitterBuffer.Clear();
            }
        }
    }
}
