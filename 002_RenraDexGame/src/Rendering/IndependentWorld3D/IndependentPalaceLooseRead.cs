namespace RenraDex.Game.Rendering.IndependentWorld3D;

/// <summary>Atomic measured reads for Palace's many small immutable loose records.</summary>
internal static class IndependentPalaceLooseRead
{
    private const int ChunkBytes = 1 << 20;
    private const int MaximumAttempts = 3;

    /// <summary>Copies a whole opaque snapshot with a bounded, cancellable retry after discarding the rejected attempt.</summary>
    internal static byte[] Read(Func<Stream?> open, int maxBytes,
                               CancellationToken cancellation = default)
    {
        for (int attempt = 1; ; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                using var stream = open();
                // A missing file returns null at once and is not retried.
                if (stream is null) return null!;
                long length = stream.Length;
                if (length < 0 || length > maxBytes)
                    throw new InvalidDataException("Measured loose content exceeds its byte limit.");
                // checked guards the int cast, although maxBytes already keeps length within int
                // range.
                var bytes = new byte[checked((int)length)];
                for (int end = 0; end < bytes.Length;)
                {
                    cancellation.ThrowIfCancellationRequested();
                    int read = stream.Read(bytes.AsSpan(end,
                        Math.Min(ChunkBytes, bytes.Length - end)));
                    if (read == 0)
                        throw new EndOfStreamException("Measured loose content was truncated during read.");
                    end += read;
                }
                cancellation.ThrowIfCancellationRequested();
                if (stream.ReadByte() != -1)
                    throw new InvalidDataException("Measured loose content changed during read.");
                return bytes;
            }
            catch (IOException error) when (IsTransientNetwork(error))
            {
                // A transport abort cannot be accepted as a valid partial snapshot. Every
                // attempt starts at zero on a newly opened stream.
                cancellation.ThrowIfCancellationRequested();
                // At most three attempts, waiting 100 ms and then 200 ms between them.
                if (attempt >= MaximumAttempts) throw;
                // Cancellation wins even while the bounded backoff is underway.
                if (cancellation.WaitHandle.WaitOne(100 * attempt))
                    cancellation.ThrowIfCancellationRequested();
            }
        }
    }

    /// <summary>
    /// Accepts only recognized network-share transport failures. Corruption,
    /// cancellation, and missing files remain immediate asset faults.
    /// </summary>
    private static bool IsTransientNetwork(IOException error) =>
        (error.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) &&
        ((uint)(error.HResult & 0xFFFF) is 53 or 54 or 59 or 64 or 121 or 995 or 1231 or 1232);
}
