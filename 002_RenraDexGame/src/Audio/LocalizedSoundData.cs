/*
 * Loads an audio file from the game content system or from disk and decodes MP3 or WAV into
 * interleaved 16-bit PCM with its sample rate and channel count. Prepare resolves the path and
 * reads at most 32 MiB of encoded bytes. DecodeOwned then picks a decoder by file extension. Each
 * decoder checks the format and streams samples through AppendBounded into a MemoryStream capped
 * at 64 MiB, and Complete checks that only whole sample frames were produced. Cancellation is
 * checked between chunks, and format errors are rethrown as InvalidLocalizedSoundDataException.
 */
using System;
using System.IO;
using System.Threading;
using RenraDex.Game.Content;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NLayer;

namespace RenraDex.Game.Audio
{
    /// <summary>
    /// Signals bad or oversized audio data, as opposed to a missing file, which Prepare reports by
    /// returning null.
    /// </summary>
    internal sealed class InvalidLocalizedSoundDataException : Exception
    {
        internal InvalidLocalizedSoundDataException(string message, Exception? inner = null)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Pcm holds little-endian 16-bit samples interleaved by channel; Channels is 1 or 2 and
    /// SampleRate lies within 8–48 kHz.
    /// </summary>
    internal sealed record LocalizedSoundData(byte[] Pcm, int SampleRate, int Channels)
    {
        private const int MaxEncodedBytes = 32 * 1024 * 1024;
        private const int MaxPcmBytes = 64 * 1024 * 1024;

        /// <summary>
        /// Returns null only when the disk file or its folder is absent; it throws on cancellation,
        /// oversize or undecodable data.
        /// </summary>
        internal static LocalizedSoundData? Prepare(string path, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            var contentPath = path;
            // A rooted path is made relative to the content root with forward slashes, so a file
            // under the root becomes "sound/x.wav", while one outside becomes "../…" and is
            // dropped, leaving only the disk read.
            if (Path.IsPathRooted(path))
            {
                contentPath = GameContentManager.IsInitialized
                    ? Path.GetRelativePath(GameContentManager.ContentRoot, path).Replace('\\', '/')
                    : null;
                if (contentPath != null && (Path.IsPathRooted(contentPath) || contentPath == ".." ||
                    contentPath.StartsWith("../", StringComparison.Ordinal)))
                {
                    contentPath = null;
                }
            }

            // When the content system is not initialized, the path lies outside it, or the read
            // yields null, the code falls back to opening the file directly.
            byte[]? encoded = GameContentManager.IsInitialized && contentPath != null
                ? GameContentManager.ReadFileForBackground(contentPath, MaxEncodedBytes)
                : null;
            if (encoded == null)
            {
                FileStream source;
                try
                {
                    source = File.OpenRead(path);
                }
                catch (FileNotFoundException)
                {
                    return null;
                }
                catch (DirectoryNotFoundException)
                {
                    return null;
                }

                using (source)
                {
                    // The up-front length check rejects large files early; CopyBounded still
                    // enforces the same cap while copying.
                    if (source.Length > MaxEncodedBytes)
                    {
                        throw new InvalidLocalizedSoundDataException("Localized audio file is too large.");
                    }
                    using var encodedStream = new MemoryStream();
                    CopyBounded(source, encodedStream, MaxEncodedBytes, cancellation);
                    encoded = encodedStream.ToArray();
                }
            }

            cancellation.ThrowIfCancellationRequested();
            // The path is passed only so DecodeOwned can read its extension.
            return DecodeOwned(encoded, path, cancellation);
        }

        /// <summary>
        /// Wraps the caller's array read-only without copying it, so the caller must not change it
        /// during decoding.
        /// </summary>
        internal static LocalizedSoundData DecodeOwned(byte[] encoded, string path, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            using var encodedStream = new MemoryStream(encoded, writable: false);
            try
            {
                // Only a ".mp3" extension, in any letter case, selects the MP3 decoder; every
                // other extension is parsed as WAV.
                return Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase)
                    ? DecodeMp3(encodedStream, cancellation)
                    : DecodeWave(encodedStream, cancellation);
            }
            catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or FormatException or ArgumentException)
            {
                // Only parse-type failures are wrapped; OperationCanceledException and other
                // exceptions propagate unchanged.
                throw new InvalidLocalizedSoundDataException("Invalid localized audio data.", ex);
            }
        }

        private static LocalizedSoundData DecodeMp3(Stream input, CancellationToken cancellation)
        {
            using var decoder = new MpegFile(input);
            ValidateFormat(decoder.SampleRate, decoder.Channels);
            using var pcm = new MemoryStream();
            var floats = new float[4096];
            var bytes = new byte[floats.Length * sizeof(short)];
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                int read = decoder.ReadSamples(floats, 0, floats.Length);
                if (read == 0)
                {
                    break;
                }
                for (int index = 0; index < read; index++)
                {
                    // Clamps to [-1, 1] and scales, e.g. 0.5 becomes 16383 and -1 becomes -32767,
                    // then stores the low byte before the high byte.
                    var sample = (short)(Math.Clamp(floats[index], -1f, 1f) * short.MaxValue);
                    bytes[index * 2] = (byte)sample;
                    bytes[index * 2 + 1] = (byte)(sample >> 8);
                }
                // Appends only read × 2 bytes, so stale data left in the buffer from a longer
                // earlier read is never written.
                AppendBounded(pcm, bytes, read * sizeof(short), MaxPcmBytes);
            }
            return Complete(pcm, decoder.SampleRate, decoder.Channels);
        }

        private static LocalizedSoundData DecodeWave(Stream input, CancellationToken cancellation)
        {
            using var decoder = new WaveFileReader(input);
            ValidateFormat(decoder.WaveFormat.SampleRate, decoder.WaveFormat.Channels);
            using var pcm = new MemoryStream();
            // 16-bit PCM already matches the output layout and is copied as raw bytes.
            if (decoder.WaveFormat.Encoding == WaveFormatEncoding.Pcm && decoder.WaveFormat.BitsPerSample == 16)
            {
                CopyBounded(decoder, pcm, MaxPcmBytes, cancellation);
            }
            else
            {
                // PCM at other bit depths and IEEE float can go straight to sample conversion;
                // other encodings are first converted to PCM.
                bool stillPcm = decoder.WaveFormat.Encoding == WaveFormatEncoding.Pcm ||
                    decoder.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat;
                using WaveStream? converted = stillPcm ? null : WaveFormatConversionStream.CreatePcmStream(decoder);
                IWaveProvider provider = converted ?? (IWaveProvider)decoder;
                var source = provider;
                // Anything still not 16-bit PCM is turned into float samples and back into 16-bit
                // output.
                if (source.WaveFormat.Encoding != WaveFormatEncoding.Pcm || source.WaveFormat.BitsPerSample != 16)
                {
                    source = new SampleToWaveProvider16(source.ToSampleProvider());
                }
                var buffer = new byte[8192];
                while (true)
                {
                    cancellation.ThrowIfCancellationRequested();
                    int read = source.Read(buffer, 0, buffer.Length);
                    if (read == 0)
                    {
                        break;
                    }
                    AppendBounded(pcm, buffer, read, MaxPcmBytes);
                }
            }
            cancellation.ThrowIfCancellationRequested();
            return Complete(pcm, decoder.WaveFormat.SampleRate, decoder.WaveFormat.Channels);
        }

        private static LocalizedSoundData Complete(MemoryStream pcm, int sampleRate, int channels)
        {
            // Requires a whole number of frames: stereo needs a multiple of 4 bytes, so 10 bytes
            // fails because 10 % 4 = 2.
            if (pcm.Length == 0 || pcm.Length % (channels * sizeof(short)) != 0)
            {
                throw new InvalidDataException("Localized audio contains no complete PCM samples.");
            }
            return new LocalizedSoundData(pcm.ToArray(), sampleRate, channels);
        }

        private static void ValidateFormat(int sampleRate, int channels)
        {
            // Accepts 8000 to 48000 Hz inclusive and one or two channels: 44100 Hz stereo passes,
            // while 96000 Hz or six channels throw.
            if (sampleRate < 8_000 || sampleRate > 48_000 || channels is < 1 or > 2)
            {
                throw new InvalidDataException("Unsupported localized audio format.");
            }
        }

        private static void CopyBounded(Stream input, MemoryStream output, int limit, CancellationToken cancellation)
        {
            var buffer = new byte[8192];
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                int read = input.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    break;
                }
                AppendBounded(output, buffer, read, limit);
            }
        }

        private static void AppendBounded(MemoryStream output, byte[] buffer, int count, int limit)
        {
            // Checks before writing, so output never exceeds the limit; a stream 100 bytes short
            // of the cap rejects a whole 8192-byte chunk.
            if (output.Length + count > limit)
            {
                throw new InvalidDataException("Localized audio exceeds the preparation limit.");
            }
            output.Write(buffer, 0, count);
        }
    }
}
