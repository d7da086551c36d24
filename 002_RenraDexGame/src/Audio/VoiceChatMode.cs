/*
 * Lists the two voice chat modes: push-to-talk, or sending when voice activity is detected.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace RenraDex.Game.Audio;

public enum VoiceChatMode
{
    PushToTalk,
    VoiceActivityDetection
}
