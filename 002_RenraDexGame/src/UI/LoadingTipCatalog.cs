namespace RenraDex.Game.UI;

/// <summary>
/// The loading screen's tips, one a line in a text file. The first request starts the read on a
/// background task; until it ends requests get null. Blank lines and lines starting with '#' are
/// skipped. A failed or missing read gives an empty list, reported once through onError.
/// </summary>
public sealed class LoadingTipCatalog
{
    private readonly Func<string?> _read;
    private readonly Action<Exception>? _onError;
    private Task<IReadOnlyList<string>>? _loading;

    /// <summary>Makes the catalog; read returns the file's text (null when absent).</summary>
    public LoadingTipCatalog(Func<string?> read, Action<Exception>? onError = null)
    {
        _read = read;
        _onError = onError;
    }

    /// <summary>The tips once read, else null after starting the read.</summary>
    public IReadOnlyList<string>? GetOrRequest()
    {
        var loading = Volatile.Read(ref _loading);
        if (loading == null)
        {
            var started = new Task<IReadOnlyList<string>>(Load);
            loading = Interlocked.CompareExchange(ref _loading, started, null) ?? started;
            if (loading == started) started.Start(TaskScheduler.Default);
        }
        return loading.IsCompletedSuccessfully ? loading.Result : null;
    }

    private IReadOnlyList<string> Load()
    {
        try
        {
            return Parse(_read());
        }
        catch (Exception error)
        {
            _onError?.Invoke(error);
            return Array.Empty<string>();
        }
    }

    /// <summary>The tips of a file's text.</summary>
    internal static IReadOnlyList<string> Parse(string? text) =>
        (text ?? string.Empty).Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .ToArray();
}
