using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Updates;

/// <summary>
/// The download progress screen while an update is staged: a bar, the file count and the speed,
/// fed with the latest <see cref="StagingProgress"/> by <see cref="Tick"/>.
/// </summary>
public sealed class UpdateProgressOverlay
{
    private StagingProgress? _progress;
    private double _lastSampleSec = -1;
    private long _lastSampleBytes;
    private double _bytesPerSecond;
    private float _shownFraction;

    /// <summary>Takes the latest progress report and updates the speed estimate once a second.</summary>
    public void Tick(StagingProgress progress, double nowSec)
    {
        _progress = progress;
        if (_lastSampleSec < 0) { _lastSampleSec = nowSec; _lastSampleBytes = progress.BytesDownloaded; return; }
        double elapsed = nowSec - _lastSampleSec;
        if (elapsed < 1) return;
        double rate = Math.Max(0, progress.BytesDownloaded - _lastSampleBytes) / elapsed;
        _bytesPerSecond = _bytesPerSecond <= 0 ? rate : _bytesPerSecond * 0.7 + rate * 0.3;
        _lastSampleSec = nowSec;
        _lastSampleBytes = progress.BytesDownloaded;
    }

    /// <summary>Forgets the progress, for a new staging run.</summary>
    public void Reset()
    {
        _progress = null;
        _lastSampleSec = -1;
        _lastSampleBytes = 0;
        _bytesPerSecond = 0;
        _shownFraction = 0;
    }

    /// <summary>The fraction done: the work measure when reported, else bytes, else files.</summary>
    public static float Fraction(StagingProgress p) =>
        p.WorkTotal > 0 ? Math.Clamp(p.WorkDone / (float)p.WorkTotal, 0, 1)
        : p.BytesTotal > 0 ? Math.Clamp(p.BytesDownloaded / (float)p.BytesTotal, 0, 1)
        : p.FilesTotal > 0 ? Math.Clamp(p.FilesCompleted / (float)p.FilesTotal, 0, 1) : 0;

    public void Draw(SpriteBatch batch, Texture2D pixel, Game1 game, Viewport viewport, double timeSeconds, float deltaSeconds)
    {
        batch.Draw(pixel, viewport.Bounds, Color.Black);
        if (_progress == null) return;
        // The bar eases toward the reported value so it does not jump between reports.
        _shownFraction += (Fraction(_progress) - _shownFraction) * Math.Min(1f, deltaSeconds * 6f);
        string title = _progress.Phase == StagingPhase.Verifying ? "Verifying update" : "Downloading update";
        UpdateScreen.Centered(batch, game.CinzelFontSystem.GetFont(30), title, viewport, viewport.Height / 2 - 80, new Color(220, 190, 130));

        var bar = new Rectangle(viewport.Width / 2 - 250, viewport.Height / 2 - 10, 500, 12);
        batch.Draw(pixel, new Rectangle(bar.X - 2, bar.Y - 2, bar.Width + 4, bar.Height + 4), Color.DarkGoldenrod);
        batch.Draw(pixel, bar, new Color(30, 30, 40));
        batch.Draw(pixel, new Rectangle(bar.X, bar.Y, (int)(bar.Width * _shownFraction), bar.Height), Color.Gold);

        string detail = $"{_progress.FilesCompleted}/{_progress.FilesTotal} files  {Megabytes(_progress.BytesDownloaded)}/{Megabytes(_progress.BytesTotal)} MB";
        if (_bytesPerSecond > 0) detail += $"  {Megabytes((long)_bytesPerSecond)} MB/s";
        UpdateScreen.Centered(batch, game.FontSystem.GetFont(16), detail, viewport, bar.Bottom + 16, Color.White * 0.8f);
        if (_progress.CurrentFile.Length > 0)
            UpdateScreen.Centered(batch, game.FontSystem.GetFont(14), _progress.CurrentFile, viewport, bar.Bottom + 40, Color.Gray);
    }

    private static string Megabytes(long bytes) => (bytes / (1024.0 * 1024.0)).ToString("F1");
}
