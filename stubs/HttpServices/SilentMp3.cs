// Stand-in for the voice service's speech: a silent MP3 (MPEG-1 Layer III, 44.1 kHz mono,
// 32 kbit/s, every granule empty) as long as the text would take to say.
namespace RenraDex.Stubs.HttpServices;

/// <summary>Writes silent MP3 streams that any Layer III decoder reads.</summary>
public static class SilentMp3
{
    private const int SampleRate = 44100, SamplesPerFrame = 1152;
    /// <summary>144 * 32000 / 44100 bytes, rounded down (no padding slot).</summary>
    private const int FrameBytes = 104;
    /// <summary>Spoken pace: about 14 characters a second.</summary>
    private const double CharactersPerSecond = 14;

    /// <summary>Silence lasting as long as the text takes to say, at least half a second.</summary>
    public static byte[] ForText(string text)
    {
        double seconds = Math.Max(0.5, text.Length / CharactersPerSecond);
        int frames = (int)Math.Ceiling(seconds * SampleRate / SamplesPerFrame);
        var data = new byte[frames * FrameBytes];
        for (int i = 0; i < frames; i++)
        {
            // Sync, MPEG-1, Layer III, no CRC; bitrate index 1 (32 kbit/s), 44.1 kHz, no padding;
            // single channel. The 17-byte side information and the main data stay zero: every
            // granule has no coded values, which decodes to silence.
            int at = i * FrameBytes;
            data[at] = 0xFF;
            data[at + 1] = 0xFB;
            data[at + 2] = 0x10;
            data[at + 3] = 0xC0;
        }
        return data;
    }
}
