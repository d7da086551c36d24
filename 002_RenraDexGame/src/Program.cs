/*
 * Reads startup flags from the process command line and runs the game's entry sequence. The option
 * classes re-read the arguments on every property access. Main combines their Enabled results with
 * the update service's skip switch to decide whether update work runs. It then finishes a pending
 * install, applies a staged update and relaunches, or refuses to start after a failed apply,
 * before running the game.
 */
using RenraDex.Core;
using RenraDex.Game.UI;
using RenraDex.Game.Updates;
using Velopack;
using System.Linq;
using System.Threading.Tasks;

namespace RenraDex.Game;

static class IndependentPalaceOptions
{
    /// <summary>
    /// True when any argument equals the flag, ignoring case; Main then skips every update install
    /// and apply step.
    /// </summary>
    public static bool Enabled => System.Environment.GetCommandLineArgs()
        .Any(arg => string.Equals(arg, "--independent-palace", System.StringComparison.OrdinalIgnoreCase));
}

static class QualarexLocalPreviewOptions
{
    /// <summary>
    /// Matches whole arguments ignoring case, reading them fresh on each call, so nothing below is
    /// cached.
    /// </summary>
    private static bool Has(string option) => System.Array.Exists(
        System.Environment.GetCommandLineArgs(),
        arg => string.Equals(arg, option, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The flags imply one another: cloth-options turns on Capture and Instances, cloth turns on
    /// Instances, and Instances turns on DefaultRoute.
    /// </summary>
    public static bool Capture => Has("--qualarex-test-capture") || ClothOptionsProbe;
    public static bool DefaultRoute => Has("--qualarex-test-default") || Instances;
    public static bool ClothProbe => Has("--qualarex-test-cloth");
    public static bool ClothOptionsProbe => Has("--qualarex-test-cloth-options");
    public static string ClothOptionsRuntime
    {
        get
        {
            foreach (var arg in System.Environment.GetCommandLineArgs())
            {
                const string prefix = "--qualarex-test-cloth-options-runtime=";
                // The first matching argument wins; the remainder may be empty, and null means the
                // option was absent.
                if (arg.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                    return arg[prefix.Length..];
            }

            return null;
        }
    }
    public static bool Instances => Has("--qualarex-test-instances") || ClothProbe || ClothOptionsProbe;
    /// <summary>
    /// Ignored unless an instances probe is also active.
    /// </summary>
    public static bool Faded => Instances && Has("--qualarex-test-faded");
    public static bool MaleCompanionsProbe =>
        System.Environment.GetEnvironmentVariable("MALE_COMPANIONS_PROBE") == "1" ||
        System.Environment.GetEnvironmentVariable("COMPANIONS_PERFORMANCE_PROBE") == "1";
    /// <summary>
    /// Either environment variable set to exactly "1" counts too, and any of these disables
    /// auto-update in Main.
    /// </summary>
    public static bool Enabled => MaleCompanionsProbe ||
        Has("--qualarex-test") || Capture || DefaultRoute;
    /// <summary>
    /// &amp;&amp; binds tighter than ||: the cloth-options probe always exits, while plain capture
    /// exits only with --qualarex-test-exit.
    /// </summary>
    public static bool ExitAfterCapture => ClothOptionsProbe || Capture && Has("--qualarex-test-exit");
    public static float InitialZoom
    {
        get
        {
            foreach (var arg in System.Environment.GetCommandLineArgs())
            {
                const string prefix = "--qualarex-test-zoom=";
                if (!arg.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                    continue;
                // Unparsable, infinite or NaN values are skipped and later arguments tried; "=5"
                // clamps to 3.00 and "=0.1" to 0.30.
                if (float.TryParse(arg[prefix.Length..], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var value) &&
                    float.IsFinite(value))
                    return System.Math.Clamp(value, 0.30f, 3.00f);
            }
            // Without a usable zoom argument, capture runs start at 2x and normal runs at 1x.
            return Capture ? 2f : 1f;
        }
    }
}

public static class Program
{
    [System.STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        System.AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => { LogFile.Error($"[FATAL] UnhandledException: {e.ExceptionObject}"); LogFile.Flush(1000); };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogFile.Error($"[FATAL] UnobservedTaskException: {e.Exception}");
            LogFile.Flush();
            // Marking it observed after logging keeps the runtime from treating it as unhandled.
            e.SetObserved();
        };

        try
        {
            bool autoUpdate = !IndependentPalaceOptions.Enabled
                && !QualarexLocalPreviewOptions.Enabled
                && !UpdateService.SKIP_UPDATES;
            // A pending transaction takes priority over a staged update; only the Continue outcome
            // lets startup reach the game.
            if (autoUpdate && UpdateTransaction.IsApplyPending(System.AppContext.BaseDirectory))
            {
                var installResult = UpdateInstallWindow.Run(System.AppContext.BaseDirectory);
                LogFile.Write($"[Program] Pending update install finished: {installResult}");
                LogFile.Flush();
                if (installResult != UpdateInstallWindow.Outcome.Continue)
                    return;
            }
            else if (autoUpdate && UpdateApplier.ApplyStagedUpdate(System.AppContext.BaseDirectory))
            {
                LogFile.Write("[Program] Update applied successfully — restarting with new binaries");
                LogFile.Flush();
                var exePath = System.Environment.ProcessPath;
                // After a successful apply this process always exits; the new binaries start only
                // when the executable path is known.
                if (exePath != null)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        { FileName = exePath, UseShellExecute = true });
                return;
            }
            // Checked whether or not auto-update ran, so a recorded failed apply blocks startup in
            // every mode.
            if (UpdateApplier.LastApplyFailed)
            {
                LogFile.Error("[Program] Update recovery is incomplete; refusing to start a mixed generation.");
                LogFile.Flush();
                UpdateInstallWindow.ShowFailure();
                return;
            }

            using var game = new Game1();
            game.Run();
        }
        catch (System.Exception ex)
        {
            LogFile.Error($"[FATAL] Main exception: {ex}");
            LogFile.Flush();
            throw;
        }
        finally
        {
            // Always flush logs on exit (exception or normal).
            LogFile.Flush(1000);
        }
    }
}
