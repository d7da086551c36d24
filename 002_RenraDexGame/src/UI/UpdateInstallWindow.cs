using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using RenraDex.Core;
using RenraDex.Game.Updates;

namespace RenraDex.Game.UI;

/// <summary>
/// The small progress window shown while <see cref="UpdateApplier"/> installs a staged
/// update: it shows the install progress, then relaunches the game and closes once the
/// relaunched copy has a window of its own, or shows a failure message.
/// </summary>
public sealed class UpdateInstallWindow : Form
{
    /// <summary>What happened, so the caller knows whether to launch the game itself.</summary>
    public enum Outcome
    {
        /// <summary>Nothing was installed: the caller handles the game.</summary>
        NothingToInstall,
        /// <summary>The caller goes on to start the game (nothing was installed).</summary>
        Continue = NothingToInstall,
        /// <summary>The update was installed and the game relaunched.</summary>
        Installed,
        /// <summary>An update could not be installed.</summary>
        Failed,
    }

    private static readonly Color Backdrop = Color.FromArgb(12, 13, 18);
    private static readonly Color Panel = Color.FromArgb(24, 25, 31);
    private static readonly Color Gold = Color.FromArgb(220, 180, 80);
    private static readonly Color Body = Color.FromArgb(220, 220, 225);
    private static readonly Color Dim = Color.FromArgb(150, 150, 160);

    private readonly string _baseDir;
    private readonly Label _title, _step, _detail, _footer;
    private readonly ProgressStrip _bar;
    private readonly Button _close;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly Stopwatch _elapsed = Stopwatch.StartNew();
    /// <summary>
    /// Written from the install thread through Sink and read by the UI timer, so it is volatile;
    /// each report replaces the previous one.
    /// </summary>
    private volatile ApplyProgress? _progress;
    private Task<bool>? _apply;
    private Process? _game;
    private DateTime _launchedAt;
    private bool _allowClose;

    /// <summary>The result of the run.</summary>
    public Outcome Result { get; private set; } = Outcome.NothingToInstall;

    /// <summary>The install task started by the window, if any.</summary>
    private static Task<bool>? s_apply;
    private static bool s_launched;

    /// <summary>
    /// Installs the staged update behind a progress window and returns the outcome.
    /// Never throws: if the window fails, the install started by it is awaited (or the
    /// update is applied without a window) and the game is relaunched if still needed.
    /// </summary>
    public static Outcome Run(string baseDir)
    {
        try
        {
#if !NETFRAMEWORK
            return RunHost(baseDir, install: true);
#endif
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using UpdateInstallWindow window = new(baseDir);
            Application.Run(window);
            return window.Result;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            LogFile.Error("[UpdateInstallWindow] Window failed, continuing without progress UI: " + error);
            // If the window started an install before failing, that task is awaited instead of
            // starting a second install.
            bool applied = s_apply?.GetAwaiter().GetResult() ?? UpdateApplier.ApplyStagedUpdate(baseDir);
            if (!applied)
                return UpdateApplier.LastApplyFailed ? Outcome.Failed : Outcome.NothingToInstall;
            // s_launched stops a second game process when the window had already relaunched the
            // game before it failed.
            if (!s_launched)
                LaunchGameProcess();
            return Outcome.Installed;
        }
    }

    /// <summary>
    /// Shows the failure message in the window without starting an install. Errors are
    /// logged and swallowed.
    /// </summary>
    public static void ShowFailure()
    {
        try
        {
#if !NETFRAMEWORK
            RunHost(AppContext.BaseDirectory, install: false);
            return;
#endif
            Application.EnableVisualStyles();
            using UpdateInstallWindow window = new(AppContext.BaseDirectory, startInstall: false);
            window.ShowFailed();
            Application.Run(window);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            LogFile.Error("[UpdateInstallWindow] Could not show the failure message: " + error);
        }
    }

#if !NETFRAMEWORK
    /// <summary>
    /// Windows Forms runs here only built for net48 under Mono: the window runs in
    /// tools/UpdateInstallHost, and the install runs in this process, its progress and result
    /// written to the window's input. The window's log lines come back on its error output.
    /// </summary>
    private static Outcome RunHost(string baseDir, bool install)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "UpdateInstallHost.exe"), baseDir, Environment.ProcessPath ?? "", install ? "install" : "failure" })
            start.ArgumentList.Add(arg);
        using Process window = Process.Start(start)!;
        window.ErrorDataReceived += (_, e) => { if (e.Data != null) LogFile.Write(e.Data); };
        window.BeginErrorReadLine();
        if (install)
        {
            // A window that ended early stops the progress lines, not the install.
            bool applied = UpdateApplier.ApplyStagedUpdate(baseDir, new Sink(p => { try { window.StandardInput.WriteLine($"{(int)p.Phase} {p.BytesDone} {p.BytesTotal} {p.ItemsDone} {p.ItemsTotal}"); } catch (IOException) { } }));
            s_apply = Task.FromResult(applied);
            try { window.StandardInput.WriteLine($"{applied} {UpdateApplier.LastApplyFailed}"); } catch (IOException) { }
        }
        window.StandardInput.Close();
        // The relaunched game inherits the host's output, whose end comes only when that game
        // closes: the outcome line is read, and neither that end nor the host's exit awaited.
        Outcome outcome = default;
        string? line;
        while ((line = window.StandardOutput.ReadLine()) != null && !Enum.TryParse(line.Trim(), out outcome)) { }
        // The host relaunches the game itself; without an outcome Run falls back to s_apply.
        return line != null ? outcome : throw new EndOfStreamException("The update window printed no outcome.");
    }
#endif

    private UpdateInstallWindow(string baseDir, bool startInstall = true)
    {
        _baseDir = baseDir;
        Text = "Forge Conquer";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new System.Drawing.Size(560, 250);
        BackColor = Backdrop;
        ShowInTaskbar = true;
        try
        {
            string? exe = Environment.ProcessPath;
            if (exe != null)
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(exe);
        }
        catch { /* branding only */ }

        Panel card = new()
        {
            Location = new System.Drawing.Point(14, 14),
            Size = new System.Drawing.Size(532, 222),
            BackColor = Panel,
        };
        Controls.Add(card);

        _title = AddLabel(card, "Installing update", 16f, FontStyle.Bold, Gold, 20, 18);
        _step = AddLabel(card, "Preparing...", 10.5f, FontStyle.Regular, Body, 22, 64);
        _bar = new ProgressStrip
        {
            Location = new System.Drawing.Point(24, 98),
            Size = new System.Drawing.Size(484, 14),
        };
        card.Controls.Add(_bar);
        _detail = AddLabel(card, "", 9f, FontStyle.Regular, Dim, 22, 122);
        _footer = AddLabel(card, "Please keep this window open. The game will start by itself when the update is installed.", 9f, FontStyle.Regular, Dim, 22, 164);
        _footer.MaximumSize = new System.Drawing.Size(490, 0);

        _close = new Button
        {
            Text = "CLOSE",
            Visible = false,
            Size = new System.Drawing.Size(110, 32),
            Location = new System.Drawing.Point(398, 176),
            FlatStyle = FlatStyle.Flat,
            ForeColor = System.Drawing.Color.White,
            BackColor = System.Drawing.Color.FromArgb(64, 51, 28),
            Font = new System.Drawing.Font("Segoe UI", 9.5f, FontStyle.Bold),
        };
        _close.FlatAppearance.BorderColor = Gold;
        _close.Click += (_, _) => { _allowClose = true; Close(); };
        card.Controls.Add(_close);

        _timer = new System.Windows.Forms.Timer { Interval = 100 };
        _timer.Tick += (_, _) => OnTick();
        if (startInstall) Shown += (_, _) => StartInstall();
    }

    private static Label AddLabel(Control parent, string text, float size, FontStyle style, Color color, int x, int y)
    {
        var label = new Label
        {
            Text = text,
            AutoSize = true,
            ForeColor = color,
            BackColor = Color.Transparent,
            Font = new System.Drawing.Font("Segoe UI", size, style),
            Location = new System.Drawing.Point(x, y),
        };
        parent.Controls.Add(label);
        return label;
    }

    private void StartInstall()
    {
        LogFile.Write("[UpdateInstallWindow] Installing staged update");
        var sink = new Sink(p => _progress = p);
        // The install runs off the UI thread so the window keeps painting; it is also stored
        // statically so Run can await it if the window fails.
        _apply = s_apply = Task.Run(() => UpdateApplier.ApplyStagedUpdate(_baseDir, sink));
        _timer.Start();
    }

    private void OnTick()
    {
        // Once the game is launched each tick only checks for its window and no longer looks at
        // the install task.
        if (_game != null)
        {
            WaitForGameWindow();
            return;
        }

        if (_apply == null)
            return;
        if (!_apply.IsCompleted)
        {
            ShowProgress(_progress);
            return;
        }

        // Any faulted or cancelled state counts as failed, and Result is read only after
        // RanToCompletion, so a faulted task is never rethrown here.
        bool faulted = _apply.Status != TaskStatus.RanToCompletion;
        bool applied = !faulted && _apply.Result;
        if (faulted)
            LogFile.Error("[UpdateInstallWindow] Install task failed: " + _apply.Exception?.ToString());
        _apply = null;

        if (applied)
        {
            Result = Outcome.Installed;
            _title.Text = "Update installed";
            _step.Text = "Starting Forge Conquer...";
            _bar.Value = 1f;
            _bar.Indeterminate = true;
            _detail.Text = "Installed in " + FormatTime(_elapsed.Elapsed.TotalSeconds) + ".";
            _footer.Text = "The game window will open in a moment.";
            _game = LaunchGameProcess();
            s_launched = true;
            _launchedAt = DateTime.UtcNow;
            // Without a process to watch there is nothing to wait for, so the window closes at
            // once while Result stays Installed.
            if (_game == null)
            {
                _allowClose = true;
                Close();
            }
            return;
        }

        // A false result with no recorded failure means there was nothing staged, and the window
        // closes silently.
        if (UpdateApplier.LastApplyFailed || faulted)
        {
            Result = Outcome.Failed;
            ShowFailed();
        }
        else
        {
            Result = Outcome.NothingToInstall;
            _allowClose = true;
            Close();
        }
    }

    private void ShowProgress(ApplyProgress? p)
    {
        if (p is null)
        {
            // No report has arrived yet, so the strip animates instead of showing a value.
            _bar.Indeterminate = true;
            return;
        }

        string stepName;
        int step;
        switch (p.Phase)
        {
            case ApplyPhase.Checking: (stepName, step) = ("Checking the downloaded files", 1); break;
            case ApplyPhase.BackingUp: (stepName, step) = ("Saving a backup of your current files", 2); break;
            case ApplyPhase.Installing: (stepName, step) = ("Installing the new files", 3); break;
            default: (stepName, step) = ("Finishing up", 3); break;
        }
        _step.Text = $"Step {step} of 3:  {stepName}";

        if (p.BytesTotal > 0)
        {
            _bar.Indeterminate = false;
            _bar.Value = (float)p.BytesDone / p.BytesTotal;
            string items = p.ItemsTotal > 0
                ? $"   ·   file {Math.Min(p.ItemsDone + 1, p.ItemsTotal)} of {p.ItemsTotal}"
                : "";
            _detail.Text = $"{FormatSize(p.BytesDone)} of {FormatSize(p.BytesTotal)}{items}   ·   {FormatTime(_elapsed.Elapsed.TotalSeconds)} elapsed";
        }
        else
        {
            _bar.Indeterminate = true;
            _detail.Text = FormatTime(_elapsed.Elapsed.TotalSeconds) + " elapsed";
        }
    }

    private void WaitForGameWindow()
    {
        try
        {
            _game!.Refresh();
            bool shown = !_game.HasExited && _game.MainWindowHandle != IntPtr.Zero;
            // The window closes when the game shows a window, exits, or after 90 seconds, so the
            // installer is never left open indefinitely.
            if (shown || _game.HasExited || DateTime.UtcNow - _launchedAt > GameWindowTimeout)
            {
                LogFile.Write(shown
                    ? "[UpdateInstallWindow] Game window is up; closing installer window"
                    : _game.HasExited
                        ? $"[UpdateInstallWindow] Relaunched game exited early (code {_game.ExitCode})"
                        : "[UpdateInstallWindow] Game window did not appear in time; closing installer window");
                _timer.Stop();
                _allowClose = true;
                Close();
            }
        }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _timer.Stop();
            _allowClose = true;
            Close();
        }
    }

    private void ShowFailed()
    {
        _timer.Stop();
        _title.Text = "Update could not be installed";
        _title.ForeColor = System.Drawing.Color.FromArgb(255, 175, 150);
        _step.Text = "The update was not applied. Start the game again to retry.";
        _bar.Visible = false;
        _detail.Text = "If this keeps happening, reinstall the game from the official website.";
        _footer.Text = "";
        _close.Visible = true;
        // After a failure the user may close the window with the title bar too, not only the
        // button.
        _allowClose = true;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Until _allowClose is set only user closes are blocked; closes from Windows shutdown or
        // the code itself still go through.
        if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            _footer.Text = "Please wait: closing now would undo the update. The game will start by itself.";
            return;
        }
        _timer.Stop();
        base.OnFormClosing(e);
    }

    private static Process? LaunchGameProcess()
    {
        string? game = Environment.ProcessPath;
        if (game == null)
        {
            LogFile.Error("[UpdateInstallWindow] Cannot relaunch: Environment.ProcessPath is null");
            return null;
        }
        LogFile.Write("[UpdateInstallWindow] Update installed — starting the game with the new files");
        // The log is flushed before starting the new process, which may write to the same log
        // file.
        LogFile.Flush();
        try
        {
            // Process.Start can return null with shell execute, in which case the caller treats it
            // as having no process to watch.
            return Process.Start(new ProcessStartInfo { FileName = game, UseShellExecute = true });
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            LogFile.Error("[UpdateInstallWindow] Relaunch failed: " + error);
            return null;
        }
    }

    private static string FormatSize(long bytes) =>
        bytes < 1024 * 1024 ? $"{bytes / 1024.0:0} KB"
        : bytes < 1024L * 1024 * 1024 ? $"{bytes / 1048576.0:0} MB"
        : $"{bytes / 1073741824.0:0.00} GB";

    private static string FormatTime(double seconds)
    {
        int s = (int)seconds;
        // Seconds are truncated, so 125.9 reads "2m 05s" and 59.9 reads "59s".
        return s >= 60 ? $"{s / 60}m {s % 60:D2}s" : $"{s}s";
    }

    private static readonly TimeSpan GameWindowTimeout = TimeSpan.FromSeconds(90);

    private sealed class Sink : IProgress<ApplyProgress>
    {
        private readonly Action<ApplyProgress> _onReport;
        public Sink(Action<ApplyProgress> onReport) => _onReport = onReport;
        public void Report(ApplyProgress value) => _onReport(value);
    }

    /// <summary>
    /// A flat progress strip drawn in the window's colors, with an animated
    /// indeterminate mode.
    /// </summary>
    private sealed class ProgressStrip : Control
    {
        private float _value;
        private bool _indeterminate;
        private float _phase;
        private readonly System.Windows.Forms.Timer _anim = new() { Interval = 30 };

        public ProgressStrip()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            // The phase advances 0.015 every 30 ms, so one sweep takes about two seconds.
            _anim.Tick += (_, _) => { _phase = (_phase + 0.015f) % 1f; Invalidate(); };
        }

        public float Value
        {
            get => _value;
            set { _value = Math.Clamp(value, 0f, 1f); Invalidate(); }
        }

        public bool Indeterminate
        {
            get => _indeterminate;
            set
            {
                // Setting the same mode again returns early, so repeated ticks do not restart the
                // animation timer or repaint.
                if (_indeterminate == value) return;
                _indeterminate = value;
                _anim.Enabled = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            using var track = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(44, 44, 52));
            using var fill = new System.Drawing.SolidBrush(Gold);
            g.FillRectangle(track, ClientRectangle);
            if (_indeterminate)
            {
                int width = Math.Max(20, Width / 4);
                // The sweep runs from fully left of the strip (x = -width) to fully past its right
                // edge, so the block enters and leaves smoothly.
                int x = (int)(_phase * (Width + width)) - width;
                g.FillRectangle(fill, x, 0, width, Height);
            }
            else
            {
                g.FillRectangle(fill, 0, 0, (int)(Width * _value), Height);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _anim.Dispose();
            base.Dispose(disposing);
        }
    }
}
