// Stand-in for the core library's LogFile inside UpdateInstallHost (net48, run with Mono): the
// game reads these lines from the host's error output and writes them to its own log.
namespace RenraDex.Core;

/// <summary>Writes the window's log lines to standard error, for the game's log.</summary>
static class LogFile
{
    /// <summary>Writes one line.</summary>
    public static void Write(string message) => Console.Error.WriteLine(message);

    /// <summary>Writes one error line.</summary>
    public static void Error(string message) => Write("ERROR: " + message);

    /// <summary>Flushes the lines written so far.</summary>
    public static void Flush() => Console.Error.Flush();
}
