/*
 * Loads spell catalog text from a local directory or, failing that, from the game's hybrid content
 * provider, with a 32 MiB limit on each read. The constructor records the provider and content
 * root that are current at that moment. Every public read passes through Read, which checks for
 * cancellation and confirms that this recorded state still matches GameContentManager. If the
 * state has changed or the provider is lost, the call fails as a cancellation. A local file with
 * the same relative path takes precedence over a provider entry.
 */
using RenraDex.Game.Content;
using System.IO;

namespace RenraDex.Game.UI;

internal sealed class MagicCatalogSource
{
    internal const int MaximumBytes = 32 * 1024 * 1024;

    private readonly HybridContentProvider _provider;
    private readonly string _providerRoot;

    internal string Root { get; }

    internal MagicCatalogSource(string root)
    {
        Root = Normalize(root);
        _provider = GameContentManager.HybridProvider;
        _providerRoot = GameContentManager.ContentRoot;
    }

    /// <summary>
    /// With no provider, only an unchanged provider reference is required. With a provider, the
    /// content root must also be unchanged, and Root must equal that root once normalized, compared
    /// case-insensitively.
    /// </summary>
    internal bool IsCurrent() =>
        ReferenceEquals(_provider, GameContentManager.HybridProvider) &&
        (_provider is null ||
         (string.Equals(_providerRoot, GameContentManager.ContentRoot, StringComparison.OrdinalIgnoreCase) &&
          string.Equals(Root, Normalize(_providerRoot), StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// When a provider exists, validation and the read both run inside ReadWithProviderLifetime.
    /// Any InvalidOperationException thrown within that call is reported as an
    /// OperationCanceledException.
    /// </summary>
    private T Read<T>(CancellationToken token, Func<T> read)
    {
        token.ThrowIfCancellationRequested();
        if (_provider is null)
        {
            Validate();
            return read();
        }
        try
        {
            return GameContentManager.ReadWithProviderLifetime(() =>
            {
                Validate();
                token.ThrowIfCancellationRequested();
                return read();
            });
        }
        catch (InvalidOperationException ex)
        {
            throw new OperationCanceledException("Spell catalog provider became unavailable.", ex);
        }
    }

    private void Validate()
    {
        if (!IsCurrent()) throw new OperationCanceledException("Spell catalog provider changed.");
    }

    internal bool Exists(string path, CancellationToken token) =>
        Read(token, () =>
        {
            string full = Path.Combine(Root, path);
            return File.Exists(full) || (_provider?.Exists(path) ?? false);
        });

    internal string? ReadText(string path, CancellationToken token) =>
        Read<string?>(token, () =>
        {
            string full = Path.Combine(Root, path);
            bool local = File.Exists(full);
            using Stream? input = local ? File.OpenRead(full) : _provider?.OpenReadBounded(path, MaximumBytes);
            if (input is null) return null;
            // Seekable streams are rejected at once by their length, while non-seekable streams
            // are caught during the copy loop.
            if (input.CanSeek && input.Length > MaximumBytes)
                throw new InvalidDataException("Spell catalog exceeds its byte limit.");
            using MemoryStream output = new();
            byte[] buffer = new byte[81920];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) != 0)
            {
                token.ThrowIfCancellationRequested();
                // The check runs before writing, so the buffer never exceeds MaximumBytes.
                if (output.Length + read > MaximumBytes)
                    throw new InvalidDataException("Spell catalog exceeds its byte limit.");
                output.Write(buffer, 0, read);
            }
            token.ThrowIfCancellationRequested();
            // Provider bytes are decoded directly as UTF-8, whereas local files pass through
            // StreamReader for byte-order-mark detection.
            if (!local)
                return System.Text.Encoding.UTF8.GetString(output.GetBuffer(), 0, checked((int)output.Length));
            output.Position = 0;
            using StreamReader reader = new(output, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        });

    /// <summary>
    /// Trimming trailing separators makes "content/" and "content" compare equal in IsCurrent.
    /// </summary>
    internal static string Normalize(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
