/*
 * Reads UI content bytes either from a root directory on disk or through the game content
 * manager's provider, and caps each read at 32 MiB. ReadBytes picks the route by whether _provider
 * is null. The disk route refuses paths that resolve outside the root and returns null for missing
 * files. The provider route runs inside ReadWithProviderLifetime and reports provider loss as
 * cancellation. Both routes drain their stream through CopyBounded.
 */
using System;
using System.IO;
using System.Threading;
using RenraDex.Game.Content;

namespace RenraDex.Game.Scenes
{
    public partial class WorldScene : Scene
    {
        internal sealed partial class UiContentReader
        {
            internal byte[] ReadBytes(string relativePath, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                if (_provider == null)
                {
                    try
                    {
                        string rootPath = Normalize(_root);
                        string fullPath = Normalize(Path.Combine(_root, relativePath));
                        // Adding the separator makes sibling folders fail the prefix test: with
                        // root /ui, "../uiX/a.png" resolves to /uiX/a.png, which does not start
                        // with "/ui/", so the method returns null. Ordinal comparison is also
                        // case-sensitive.
                        if (!fullPath.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        {
                            return null;
                        }
                        using (FileStream file = File.OpenRead(fullPath))
                        {
                            return CopyBounded(file, token);
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        return null;
                    }
                    catch (DirectoryNotFoundException)
                    {
                        return null;
                    }
                }

                // If a provider is set but the manager is no longer initialized, this is treated
                // as shutdown and reported as cancellation rather than as a missing file.
                if (!GameContentManager.IsInitialized)
                {
                    throw new OperationCanceledException("UI content provider was shut down.");
                }

                return WithProvider<byte[]>(() =>
                {
                    ValidateProvider();
                    using (Stream stream = _provider.OpenReadBounded(relativePath, 32L * 1024 * 1024))
                    {
                        return stream == null ? null : CopyBounded(stream, token);
                    }
                });
            }

            private static T WithProvider<T>(Func<T> read)
            {
                try
                {
                    return GameContentManager.ReadWithProviderLifetime<T>(read);
                }
                catch (InvalidOperationException exception)
                {
                    throw new OperationCanceledException("UI content provider became unavailable.", exception);
                }
            }

            private static byte[] CopyBounded(Stream stream, CancellationToken token)
            {
                // Seekable streams are rejected up front by their length; non-seekable ones are
                // only checked while they are copied.
                if (stream.CanSeek && stream.Length > 32L * 1024 * 1024)
                {
                    throw new InvalidDataException("UI content exceeds its byte limit.");
                }

                using (MemoryStream output = new MemoryStream())
                {
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        token.ThrowIfCancellationRequested();
                        // The check runs before writing, so the output never holds more than
                        // 33,554,432 bytes. For example, 33,500,000 buffered bytes plus an
                        // 81,920-byte chunk would reach 33,581,920 and throw.
                        if (output.Length + read > 32L * 1024 * 1024)
                        {
                            throw new InvalidDataException("UI content exceeds its byte limit.");
                        }
                        output.Write(buffer, 0, read);
                    }
                    token.ThrowIfCancellationRequested();
                    return output.ToArray();
                }
            }

            private static string Normalize(string path)
            {
                // Trimming makes "/ui/" and "/ui" normalize alike before ReadBytes appends exactly
                // one separator.
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        private readonly record struct ActionProbeShot(double Time, string Label, string Expected);

        private sealed record ActionProbePhase(string Name, string Event, double Duration, ActionProbeShot[] Shots);

        internal readonly record struct QualarexQaSettings(string Label, float PoseTimeSeconds, bool FixedPoseEnabled);
    }
}
