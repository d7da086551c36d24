using System.Diagnostics;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

// The measured scene is a hidden-door proof at a fixed viewpoint. Starting its
// bounded read with login cleanup keeps the I/O and disk wait separate from the
// foreground path while main-thread effect construction waits for the completed
// bytes. Keep the task so disposal observes and drains an outstanding read.
internal sealed class IndependentPalaceMeasuredShaderPreparation : IDisposable
{
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes, so a one-mebibyte cap; the embedded read and any injected
    /// loader are both held to it.
    /// </summary>
    private const int MaximumShaderBytes = 1 << 20;

    private Task<Prepared>? _preparation;
    private readonly CancellationTokenSource _cancellation = new();
    private bool _disposed;

    internal double ReadMilliseconds { get; private set; }

    internal IndependentPalaceMeasuredShaderPreparation(
        Func<CancellationToken, byte[]>? loader = null)
    {
        // A supplied loader replaces the embedded read, but its result still goes through the same
        // null, empty and size check.
        loader ??= ReadEmbeddedShader;
        var token = _cancellation.Token;

        _preparation = Task.Run(
            () =>
            {
                token.ThrowIfCancellationRequested();
                var start = Stopwatch.GetTimestamp();
                var bytes = loader(token);
                token.ThrowIfCancellationRequested();
                if (bytes is null || bytes.Length is <= 0 or > MaximumShaderBytes)
                    throw new InvalidDataException(
                        "The measured world shader exceeds its byte limit or is empty.");
                return new Prepared(
                    bytes,
                    Stopwatch.GetElapsedTime(start).TotalMilliseconds);
            },
            token);
        // Touching Exception on a faulted read marks it observed, so an untaken preparation never
        // raises an unobserved task exception; cancellation is excluded because it carries none.
        _ = _preparation.ContinueWith(
            static task => _ = task.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion |
            TaskContinuationOptions.NotOnCanceled |
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Returns false while the read is still running or after a result was already taken; true
    /// hands the bytes over exactly once.
    /// </summary>
    internal bool TryTake(out byte[]? bytes)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        bytes = null;
        var task = _preparation;
        if (task is null || !task.IsCompleted)
            return false;

        // Preparation is only an optimization. A faulted read must leave
        // foreground loading free to retry through its ordinary path.
        _preparation = null;
        // Rethrows a fault or cancellation from the read; the task is cleared first, so the next
        // call returns false rather than throwing again.
        var prepared = task.GetAwaiter().GetResult();
        ReadMilliseconds = prepared.Milliseconds;
        bytes = prepared.Bytes;
        return true;
    }

    internal static byte[] ReadEmbeddedShader(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        using var stream = typeof(IndependentPalaceMeasuredShaderPreparation)
            .Assembly
            .GetManifestResourceStream("IndependentPalaceMeasured.mgfxo")
            ?? throw new InvalidDataException(
                "The measured world shader is missing from the client.");
        cancellation.ThrowIfCancellationRequested();
        if (stream.Length is <= 0 or > MaximumShaderBytes)
            throw new InvalidDataException(
                "The measured world shader exceeds its byte limit or is empty.");
        // The range check above keeps this cast in range; checked still turns any overflow into an
        // exception rather than a wrapped length.
        var bytes = new byte[checked((int)stream.Length)];

        // Read in 64 KiB chunks so cancellation is observed between them.
        for (var offset = 0; offset < bytes.Length;)
        {
            cancellation.ThrowIfCancellationRequested();
            // Example: a 150,000 byte shader reads 65,536, 65,536, then 18,928.
            var length = Math.Min(64 * 1024, bytes.Length - offset);
            stream.ReadExactly(bytes.AsSpan(offset, length));
            offset += length;
        }

        cancellation.ThrowIfCancellationRequested();
        return bytes;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        var preparation = _preparation;
        _preparation = null;
        var cancellation = _cancellation;
        var canceled = cancellation.CancelAsync();

        // Do not block login cleanup on an in-flight embedded resource copy.
        var drained = preparation is null
            ? canceled
            : Task.WhenAll(preparation, canceled);
        // When the read has already finished, the source can be disposed at once and any fault is
        // marked observed here.
        if (drained.IsCompleted)
        {
            _ = drained.Exception;
            cancellation.Dispose();
            return;
        }

        // Otherwise the token source stays alive until the read ends, because the running loader
        // still polls its token.
        _ = drained.ContinueWith(
            static (completed, state) =>
            {
                _ = completed.Exception;
                ((CancellationTokenSource)state!).Dispose();
            },
            cancellation,
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
    }

    private sealed record Prepared(byte[] Bytes, double Milliseconds);
}
