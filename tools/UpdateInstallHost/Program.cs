// UpdateInstallHost: UI/UpdateInstallWindow.cs (Windows Forms) built for net48 and run with Mono,
// because Windows Forms runs on Linux only there; the game (net10.0) starts it. See the README.
namespace RenraDex.Game.UI;

/// <summary>Shows UpdateInstallWindow; args: the game folder, the game's executable, "install" or "failure".</summary>
static class Program
{
    /// <summary>The game's executable, which the window relaunches once the update is installed.</summary>
    public static string? GamePath;

    [STAThread]
    static void Main(string[] args)
    {
        GamePath = args[1];
        if (args[2] == "failure")
            UpdateInstallWindow.ShowFailure();
        // The game reads the outcome from the last line of the output.
        Console.WriteLine(args[2] == "failure" ? UpdateInstallWindow.Outcome.Failed : UpdateInstallWindow.Run(args[0]));
    }
}

/// <summary>What net48 lacks of what the window calls.</summary>
static class NetFrameworkGaps
{
    extension(Math)
    {
        /// <summary>As .NET's Math.Clamp.</summary>
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
    }

    extension(Environment)
    {
        /// <summary>The game's executable, not Mono's: the window relaunches the game.</summary>
        public static string? ProcessPath => Program.GamePath;
    }
}
