// Stand-in for the game's UpdateApplier inside UpdateInstallHost (net48, run with Mono): the
// install itself runs in the game (UpdateInstallWindow.RunHost), which writes its progress and
// result to this program's input; the window follows them here.
namespace RenraDex.Game.Updates;

/// <summary>The install's phases, numbered as in the game.</summary>
public enum ApplyPhase { Checking, BackingUp, Installing, Finishing }

/// <summary>One progress report of the install.</summary>
public sealed class ApplyProgress
{
    public ApplyPhase Phase { get; set; }
    public long BytesDone { get; set; }
    public long BytesTotal { get; set; }
    public int ItemsDone { get; set; }
    public int ItemsTotal { get; set; }
}

/// <summary>Follows the game's install from standard input.</summary>
static class UpdateApplier
{
    /// <summary>Whether the game's install failed.</summary>
    public static bool LastApplyFailed { get; private set; }

    /// <summary>
    /// Reports each line "phase bytesDone bytesTotal itemsDone itemsTotal" until the line
    /// "applied lastApplyFailed", and returns whether the update was installed.
    /// </summary>
    public static bool ApplyStagedUpdate(string baseDir, IProgress<ApplyProgress>? progress = null)
    {
        string? line;
        while ((line = Console.In.ReadLine()) != null)
        {
            string[] f = line.Split(' ');
            if (f.Length == 2)
            {
                LastApplyFailed = bool.Parse(f[1]);
                return bool.Parse(f[0]);
            }
            progress?.Report(new ApplyProgress { Phase = (ApplyPhase)int.Parse(f[0]), BytesDone = long.Parse(f[1]), BytesTotal = long.Parse(f[2]), ItemsDone = int.Parse(f[3]), ItemsTotal = int.Parse(f[4]) });
        }
        // The game ended without a result, so nothing is known to be installed.
        LastApplyFailed = true;
        return false;
    }
}
