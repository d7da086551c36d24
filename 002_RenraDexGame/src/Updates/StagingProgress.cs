/*
 * Mutable progress snapshot for update staging: current phase and file, plus file, byte and
 * combined work counts against their totals.
 */
namespace RenraDex.Game.Updates;

public class StagingProgress
{
    public StagingPhase Phase { get; set; }
    public string CurrentFile { get; set; } = "";
    public int FilesCompleted { get; set; }
    public int FilesTotal { get; set; }
    public long BytesDownloaded { get; set; }
    public long BytesTotal { get; set; }
    public long WorkDone { get; set; }
    public long WorkTotal { get; set; }
}
