using System.Collections.Generic;

namespace RenraDex.Game.Updates;

public class UpdateResult
{
    public UpdateStatus Status { get; set; }
    public string RemoteVersion { get; set; } = "";
    /// <summary>
    /// An estimate for progress only; reporting raises it when actual downloaded bytes exceed it.
    /// </summary>
    public long TotalDownloadSize { get; set; }
    public List<string> FilesToUpdate { get; set; } = new();
    /// <summary>
    /// Each pair must match one chunk path and one section index in the remote manifest, or staging
    /// throws.
    /// </summary>
    public List<(string ChunkPath, int SectionIndex)> SectionsToUpdate { get; set; } = new();
    public List<string> FilesToDelete { get; set; } = new();
    public string ErrorMessage { get; set; }

    /// <summary>
    /// The remote manifest parsed with the version check, passed to <c>StageUpdateAsync</c>
    /// so staging uses the same manifest instead of reading it again.
    /// </summary>
    public UpdateManifest RemoteManifest { get; set; }
}
