/*
 * Installs a staged update into an installation directory as a journaled transaction that can be
 * rolled back. Apply holds an exclusive lock file and first rolls back any interrupted attempt. It
 * then verifies every staged file against the manifest, rebuilds chunk files from staged sections,
 * and backs up each target's hash and size into a journal. That journal is written to disk before
 * any file is moved. Installing moves each original into a recovery folder and copies the
 * replacement in. Any failure runs Recover, which replays the journal in reverse and moves
 * uncommitted bytes into quarantine.
 */
using System; using System. Collections. Generic; using System. IO; using System. Linq; using System. Security. Cryptography; using System. Text. Json;
namespace RenraDex.Game. Updates;
public static class UpdateTransaction
{
    /// <summary>
    /// FaultPoint is invoked at three labelled points per entry during installing; anything it
    /// throws aborts the loop and triggers rollback.
    /// </summary>
    public const string Stage="_update_staging"; public const string LocalManifest="Content/config/manifest.json"; internal static Action<string>? FaultPoint;
    /// <summary>
    /// True only for paths under Content/config/users with at least one segment below it. Such
    /// paths are skipped when verifying, backing up, installing and deleting, so user data is never
    /// replaced.
    /// </summary>
    internal static bool IsLocalUserState(string relative)
    {
        var p=relative.Replace('\\','/').Split('/');
        return p.Length>=4 && p[0].Equals("Content",StringComparison.OrdinalIgnoreCase) && p[1].Equals("config",StringComparison.OrdinalIgnoreCase) && p[2].Equals("users",StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Every path touched by the updater goes through here; it returns an absolute path and throws
    /// InvalidDataException rather than returning anything outside root.
    /// </summary>
    public static string SafePath(string root,string relative)
    {
        root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // Rejects empty segments as well as "." and "..". So "a//b" and a trailing slash fail
        // here, and ':' rules out drive letters and alternate data streams.
        if(string.IsNullOrWhiteSpace(relative)||Path.IsPathRooted(relative)||relative.Contains(':')||relative.Replace('\\','/').Split('/').Any(p=>p is ""or"."or"..")) throw new InvalidDataException("Unsafe update path.");
        // The separator is appended before the prefix test so that a root of C:\Game does not
        // accept C:\GameOther\x.
        string combined=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar))); if(!combined.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update path escapes installation.");
        // Walks from the target up to root, root included, and rejects any existing component
        // marked as a reparse point. A symlink or junction inside the tree therefore cannot
        // redirect writes outside it, even though the textual path looked contained.
        for(string? current=combined;current!=null;current=Path.GetDirectoryName(current)) { if((File.Exists(current)||Directory.Exists(current)) && (File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Update paths must not traverse links or junctions.");
            if(string.Equals(current,root,StringComparison.OrdinalIgnoreCase)) break; }
        return combined;
    }
    public static string HashFile(string path)=>HashFile(path,null);
    /// <summary>
    /// Without a callback the stream is hashed in one call. With one, 1 MiB blocks are hashed
    /// incrementally and each block's length is reported. Both return uppercase hex; callers
    /// compare case-insensitively.
    /// </summary>
    public static string HashFile(string path,Action<long>? onBytes){using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1024*1024,FileOptions.SequentialScan);if(onBytes==null)return Convert.ToHexString(SHA256.HashData(input));using var sha=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var buffer=new byte[1024*1024];int read;while((read=input.Read(buffer,0,buffer.Length))>0){sha.AppendData(buffer,0,read);onBytes(read);}return Convert.ToHexString(sha.GetHashAndReset());}

    public static void VerifyBytes(byte[] bytes,string hash,long size)
    {
        // A negative size or malformed expected hash fails the same way as a mismatch, so callers
        // only need to handle InvalidDataException.
        if(size<0||bytes.Length!=size||!ValidHash(hash)||!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)),hash,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Downloaded payload size/SHA256 mismatch.");
    }
    public static void VerifyFile(string path,string hash,long size)=>VerifyFile(path,hash,size,null);
    public static void VerifyFile(string path,string hash,long size,Action<long>? onBytes)
    {
        // Existence is tested before reading Length, and size before hashing, so a missing or
        // wrong-sized file fails without reading its contents.
        var info=new FileInfo(path); if(!File.Exists(path)||info.Length!=size||!ValidHash(hash)||!string.Equals(HashFile(path,onBytes),hash,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("File size/SHA256 mismatch: "+path);
    }
    /// <summary>
    /// Turns only verification failures into false; I/O and access errors still propagate.
    /// </summary>
    static bool TryVerifyFile(string path,string hash,long size,Action<long>? onBytes){try{VerifyFile(path,hash,size,onBytes);return true;}catch(InvalidDataException){return false;}}
    /// <summary>
    /// A SHA-256 digest is 32 bytes, i.e. 64 hex characters.
    /// </summary>
    static bool ValidHash(string hash)=>hash.Length==64&&hash.All(Uri.IsHexDigit);
    static void Target(string root,string relative)
    {
        SafePath(root,relative); var first=relative.Replace('\\','/').Split('/')[0];
        // A leading '_' covers the staging folder, recovery folders and the apply lock, so a
        // manifest or deletion list can never overwrite or delete transaction storage.
        if(first.StartsWith('_')||first.Equals("ContentUnpacked",StringComparison.OrdinalIgnoreCase)||first.Equals("src",StringComparison.OrdinalIgnoreCase)||first.Equals("Tools",StringComparison.OrdinalIgnoreCase)||first.StartsWith('.')) throw new InvalidDataException("Update cannot target sources or transaction storage.");
    }
    public static void ValidateManifest(string root,UpdateManifest manifest)
    {
        if(manifest.HashAlgorithm!="sha256"||manifest.PayloadLayout is not(null or ""or"sha256-v1")) throw new InvalidDataException("Unsupported update manifest.");
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Files and chunks share the seen set, so a chunk may not reuse a file's path. The
        // installed manifest may not be published as a file, because Apply installs it itself as
        // the last step.
        foreach(var file in manifest.Files) { Target(root,file.Path); if(!seen.Add(file.Path.Replace('\\','/'))||file.Size<0||!ValidHash(file.Hash)||file.Path.Equals(LocalManifest,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid/duplicate manifest file."); }
        foreach(var chunk in manifest.Chunks) { Target(root,chunk.Path); if(!seen.Add(chunk.Path.Replace('\\','/'))||chunk.Size<0||!ValidHash(chunk.Hash)) throw new InvalidDataException("Invalid chunk metadata.");
            // Sorted by offset, sections must be numbered 0,1,2… and tile the chunk with no gaps
            // or overlaps. Example: chunk size 10 with sections (0,off 0,size 4) and (1,off 4,size
            // 6) gives pos 4 then 10 and passes. An offset of 5 for section 1 fails. The sum uses
            // checked arithmetic so overflow throws.
            long pos=0;int i=0;foreach(var section in chunk.Sections.OrderBy(s=>s.Offset)) { if(section.Index!=i++||section.Offset!=pos||section.Size<=0||!ValidHash(section.Hash)) throw new InvalidDataException("Invalid chunk section layout."); pos=checked(pos+section.Size);}if(pos!=chunk.Size) throw new InvalidDataException("Chunk sections do not cover exact length.");}
        var migration=manifest.CompanionMigration;
        if(migration!=null){
            // The migration is accepted only when the manifest ships the packed models chunk with
            // exactly the hash the migration names.
            var model=manifest.Chunks.SingleOrDefault(c=>c.Path.Equals("Content/chunks/models.chunk",StringComparison.OrdinalIgnoreCase));
            if(migration.Id!="companions-packed-v1"||model==null||!string.Equals(model.Hash,migration.ModelsChunkHash,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Companion migration must bind the models chunk hash.");
            if(manifest.Files.Any(f=>IsCompanionOverride(f.Path))) throw new InvalidDataException("Migration manifest still publishes obsolete companion overrides.");
        }
    }
    static readonly string[] CompanionIds={"50010","50020","50030","50040"};
    /// <summary>
    /// Matches files inside a companion id folder under either model tree, but not the id folder
    /// itself. The 7 and 6 segment minimums require at least one segment below the id.
    /// </summary>
    public static bool IsCompanionOverride(string relative)
    {
        var p=relative.Replace('\\','/').Split('/');
        if(p.Length>=7&&p[0].Equals("Content",StringComparison.OrdinalIgnoreCase)&&p[1].Equals("models",StringComparison.OrdinalIgnoreCase)&&p[2].Equals("modern",StringComparison.OrdinalIgnoreCase)&&p[3].Equals("characters",StringComparison.OrdinalIgnoreCase)&&p[4].Equals("npcs",StringComparison.OrdinalIgnoreCase)&&CompanionIds.Contains(p[5])) return true;
        return p.Length>=6&&p[0].Equals("Content",StringComparison.OrdinalIgnoreCase)&&p[1].Equals("models",StringComparison.OrdinalIgnoreCase)&&p[2].Equals("simulated",StringComparison.OrdinalIgnoreCase)&&p[3].Equals("companions",StringComparison.OrdinalIgnoreCase)&&CompanionIds.Contains(p[4]);
    }
    /// <summary>
    /// Only when a migration is declared, lists existing files under each companion folder as
    /// forward-slash paths relative to root; Apply schedules them for deletion.
    /// </summary>
    public static List<string> CompanionOverrides(string root,UpdateManifest manifest)
    {
        var result=new List<string>(); if(manifest.CompanionMigration==null)return result;
        foreach(var id in CompanionIds)foreach(var relative in new[]{"Content/models/modern/characters/npcs/"+id,"Content/models/simulated/companions/"+id}){
            // Missing folders are skipped. SafePath throws if a folder or any entry beneath it is
            // a link, which aborts the whole apply.
            var abs=SafePath(root,relative); if(!Directory.Exists(abs))continue;
            var stack=new Stack<string>(); stack.Push(abs);
            // Uses an explicit stack for a depth-first walk instead of recursion.
            while(stack.Count>0){foreach(var entry in Directory.EnumerateFileSystemEntries(stack.Pop())){
                var rel=Path.GetRelativePath(root,entry).Replace('\\','/');SafePath(root,rel);
                if(Directory.Exists(entry))stack.Push(entry); else if(IsCompanionOverride(rel))result.Add(rel);
            }}
        }
        return result;
    }
    public static void PrepareChunk(string root,ManifestChunk chunk) => PrepareChunk(root, chunk, null);
    /// <summary>
    /// Produces _update_staging/ready/&lt;path&gt; by patching the installed chunk with whichever
    /// staged sections exist. Sections without a staged file keep the installed bytes. When no
    /// sections folder exists, the installed chunk must already match and nothing is written.
    /// </summary>
    public static void PrepareChunk(string root,ManifestChunk chunk,Action<long>? onBytes)
    {
        var ready=SafePath(root,Stage+"/ready/"+chunk.Path); var sectionDir=SafePath(root,Stage+"/sections/"+chunk.Path); var target=SafePath(root,chunk.Path);
        if(!Directory.Exists(sectionDir)){ VerifyFile(target,chunk.Hash,chunk.Size,onBytes); return; }
        // The installed chunk is copied as the base; with no installed copy the base is an empty
        // file that the section writes and SetLength fill out.
        Directory.CreateDirectory(Path.GetDirectoryName(ready)!); if(File.Exists(target)) CopyWithProgress(target,ready,onBytes); else File.WriteAllBytes(ready,Array.Empty<byte>());
        // SetLength trims a longer base or zero-extends a shorter one to the manifest size.
        // Flush(true) forces the bytes to disk before the final check.
        using(var output=new FileStream(ready,FileMode.Open,FileAccess.Write,FileShare.None)) { foreach(var section in chunk.Sections) { var sectionFile=SafePath(root,Stage+"/sections/"+chunk.Path+$"/section_{section.Index:D4}"); if(!File.Exists(sectionFile))continue; var bytes=File.ReadAllBytes(sectionFile); VerifyBytes(bytes,section.Hash,section.Size); output.Position=section.Offset; output.Write(bytes); onBytes?.Invoke(bytes.Length); } output.SetLength(chunk.Size); output.Flush(true); }
        // The whole-file hash catches base bytes in unstaged sections that differ from what the
        // manifest expects.
        VerifyFile(ready,chunk.Hash,chunk.Size,onBytes);
    }

    /// <summary>
    /// Estimates the bytes PrepareChunk reports: base copy, staged section writes, and the final
    /// hash. Example: installed 100, chunk 120, staged sections totalling 30 gives 100+120+30 =
    /// 250. With no sections folder it is just the verification of chunk.Size.
    /// </summary>
    public static long PrepareChunkWork(string root,ManifestChunk chunk)
    {
        if(!Directory.Exists(SafePath(root,Stage+"/sections/"+chunk.Path))) return chunk.Size;
        var target=SafePath(root,chunk.Path);
        long bytes=(File.Exists(target)?new FileInfo(target).Length:0)+chunk.Size;
        foreach(var section in chunk.Sections){var path=SafePath(root,Stage+"/sections/"+chunk.Path+$"/section_{section.Index:D4}"); if(File.Exists(path))bytes+=section.Size;}
        return bytes;
    }
    static void CopyWithProgress(string source,string target,Action<long>? onBytes)
    {
        // File.Copy reports no progress, so it is used only when nobody is listening.
        if(onBytes==null){File.Copy(source,target,true);return;}
        using var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,1024*1024,FileOptions.SequentialScan);
        using var output=new FileStream(target,FileMode.Create,FileAccess.Write,FileShare.None,1024*1024);
        var buffer=new byte[1024*1024];int read;while((read=input.Read(buffer,0,buffer.Length))>0){output.Write(buffer,0,read);onBytes(read);}
    }
    /// <summary>
    /// One journal record per installation path. It holds the original's hash and size, needed to
    /// verify the backup on rollback, and the staging-relative replacement. Replacement is null for
    /// a deletion.
    /// </summary>
    public sealed class Entry { public string Path { get; set; } = ""; public bool HadOriginal { get; set; } public string? OriginalHash { get; set; } public long OriginalSize { get; set; } public string? Replacement { get; set; } public string? NewHash { get; set; } public long NewSize { get; set; } }
    /// <summary>
    /// Recovery is the root-relative recovery folder. State goes from Prepared to Committed or
    /// RolledBack, and only Prepared journals are rolled back.
    /// </summary>
    public sealed class Journal { public string Recovery { get; set; } = ""; public string State { get; set; } = "Prepared"; public List<Entry> Entries { get; set; } = new(); }
    /// <summary>
    /// Writes to a .tmp file, flushes it to disk and then moves it over the journal, so an
    /// interrupted write does not leave a truncated journal in place.
    /// </summary>
    static void Save(string path,Journal journal){Directory.CreateDirectory(Path.GetDirectoryName(path)!);string tmp=path+".tmp";using(var output=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(output,journal);output.Flush(true);}File.Move(tmp,path,true);}
    /// <summary>
    /// Undoes a transaction still in Prepared state. Once it finishes, Apply can be retried from
    /// the same staging folder.
    /// </summary>
    public static void Recover(string root)
    {
        var journalPath=SafePath(root,Stage+"/transaction.json"); if(!File.Exists(journalPath))return;
        var journal=JsonSerializer.Deserialize<Journal>(File.ReadAllText(journalPath))??throw new InvalidDataException("Invalid transaction journal."); if(journal.State is "Committed" or "RolledBack")return;
        // Requires exactly _update_recovery/<name>, so a tampered journal cannot point restores or
        // quarantine elsewhere.
        if(!journal.Recovery.StartsWith("_update_recovery/",StringComparison.Ordinal)||journal.Recovery.Split('/').Length!=2) throw new InvalidDataException("Invalid recovery path.");
        // Entries are undone in reverse order of installation.
        foreach(var e in journal.Entries.AsEnumerable().Reverse()){Target(root,e.Path);var target=SafePath(root,e.Path);var recovered=SafePath(root,journal.Recovery+"/files/"+e.Path);
            // Three cases. A backup exists: it is checked against the original hash, any new bytes
            // at the target are quarantined, and the backup is moved back. There was no original
            // but a file is now present: that file is quarantined. The original was never moved:
            // it must still match, otherwise rollback throws.
            if(File.Exists(recovered)){VerifyFile(recovered,e.OriginalHash!,e.OriginalSize);if(File.Exists(target))QuarantineUncommitted(root,journal,e.Path,target);Directory.CreateDirectory(Path.GetDirectoryName(target)!);File.Move(recovered,target);} else if(!e.HadOriginal&&File.Exists(target))QuarantineUncommitted(root,journal,e.Path,target); else if(e.HadOriginal)VerifyFile(target,e.OriginalHash!,e.OriginalSize);}
        // The journal is saved to both locations so the recovery folder keeps a record of what was
        // rolled back.
        journal.State="RolledBack";Save(journalPath,journal);Save(SafePath(root,journal.Recovery+"/journal.json"),journal);
    }
    /// <summary>
    /// The random GUID folder keeps repeated rollbacks of the same path from colliding.
    /// </summary>
    static void QuarantineUncommitted(string root,Journal journal,string relative,string target)
    {
        // Atomically MOVE untrusted bytes out; never update/copy after accepting them.
        var quarantine=SafePath(root,journal.Recovery+"/uncommitted/"+Guid.NewGuid().ToString("N")+"/"+relative);
        Directory.CreateDirectory(Path.GetDirectoryName(quarantine)!);File.Move(target,quarantine);
    }
    /// <summary>
    /// Any error reading the marker counts as "no update pending" rather than failing the caller.
    /// </summary>
    public static bool IsApplyPending(string root)
    {
        try { return File.Exists(SafePath(root,Stage+"/complete.marker")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { return false; }
    }
    public static bool Apply(string root) => Apply(root, null);

    /// <summary>
    /// Returns false when nothing is staged and true once the update is committed. The only
    /// partially applied state it leaves behind is one the next Apply's Recover rolls back.
    /// </summary>
    public static bool Apply(string root,IProgress<ApplyProgress>? progress)
    {
        root=Path.GetFullPath(root);
        // The lock file is opened with FileShare.None and held to the end, so a second Apply in
        // another process fails to open it instead of running concurrently.
        using(new FileStream(SafePath(root,"_update_apply.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
        {
            var marker=SafePath(root,Stage+"/complete.marker"); var stagePath=SafePath(root,Stage+"/transaction.json");
            var report=new ApplyReporter(progress);
            report.Begin(ApplyPhase.Checking,0,0);
            // A Committed journal with the marker still present means a crash between commit and
            // marker deletion. Deleting the marker completes that run.
            Recover(root); if(!File.Exists(marker))return false; if(File.Exists(stagePath) && JsonSerializer.Deserialize<Journal>(File.ReadAllText(stagePath))?.State=="Committed") {File.Delete(marker);return true;}
            var manifest=UpdateManifest.LoadFromFile(SafePath(root,Stage+"/manifest.json"))??throw new InvalidDataException("Missing staged manifest.");ValidateManifest(root,manifest);var journal=new Journal{Recovery="_update_recovery/"+Guid.NewGuid().ToString("N")};
            // verify all payloads before destructive commit
            var replacements=new Dictionary<string,(string?,string?,long)>(StringComparer.OrdinalIgnoreCase);
            // A byte total for the progress bar only. Chunk preparation reports more bytes than
            // this, and the reporter clamps the excess.
            var checkBytes=manifest.Files.Where(f=>!IsLocalUserState(f.Path)).Sum(f=>f.Size)+manifest.Chunks.Sum(c=>c.Size);
            report.Begin(ApplyPhase.Checking,checkBytes,manifest.Files.Count+manifest.Chunks.Count);
            // A file with no staged copy must already be installed with the manifest's hash and
            // size, so the whole apply fails if an unchanged file has drifted.
            foreach(var file in manifest.Files) if(!IsLocalUserState(file.Path)) { var staged=SafePath(root,Stage+"/files/"+file.Path); if(File.Exists(staged)) { VerifyFile(staged,file.Hash,file.Size,report.Bytes); replacements.Add(file.Path,(Stage+"/files/"+file.Path,file.Hash,file.Size)); } else VerifyFile(SafePath(root,file.Path),file.Hash,file.Size,report.Bytes); report.Item(); }
            // A ready chunk left by an earlier attempt is reused only if it still hashes
            // correctly; otherwise it is rebuilt.
            foreach(var chunk in manifest.Chunks) { var ready=Stage+"/ready/"+chunk.Path; var readyPath=SafePath(root,ready); bool verified=Directory.Exists(SafePath(root,Stage+"/sections/"+chunk.Path))&&File.Exists(readyPath)&&new FileInfo(readyPath).Length==chunk.Size&&TryVerifyFile(readyPath,chunk.Hash,chunk.Size,report.Bytes);
                // After PrepareChunk, "verified" is true only when a sections folder existed,
                // meaning the ready file was just rebuilt and checked.
                if(!verified){PrepareChunk(root,chunk,report.Bytes);verified=Directory.Exists(SafePath(root,Stage+"/sections/"+chunk.Path));}
                // A ready file with no sections folder was not produced by this run, so it is
                // hashed once more before being accepted as the replacement.
                if(File.Exists(readyPath)) { if(!verified)VerifyFile(readyPath,chunk.Hash,chunk.Size); replacements.Add(chunk.Path,(ready,chunk.Hash,chunk.Size)); } report.Item(); }
            // Listed deletions may not touch user state, the installed manifest, or any path the
            // new manifest still publishes.
            var deletions=new HashSet<string>(CompanionOverrides(root,manifest),StringComparer.OrdinalIgnoreCase);var delPath=SafePath(root,Stage+"/deletions.json"); if(File.Exists(delPath))foreach(var rel in JsonSerializer.Deserialize<List<string>>(File.ReadAllText(delPath))??new List<string>()){Target(root,rel);if(IsLocalUserState(rel))continue;if(rel.Equals(LocalManifest,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Cannot delete updater metadata as content.");if(manifest.Files.Any(f=>f.Path.Equals(rel,StringComparison.OrdinalIgnoreCase))||manifest.Chunks.Any(c=>c.Path.Equals(rel,StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Deletion conflicts with new manifest.");deletions.Add(rel);}
            // Sorting gives the journal, and therefore install and rollback, a deterministic
            // order.
            var entryPaths=replacements.Keys.Concat(deletions).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).ToList();
            long backupBytes=0;foreach(var rel in entryPaths.Append(LocalManifest)){Target(root,rel);var abs=SafePath(root,rel);if(!IsLocalUserState(rel)&&File.Exists(abs))backupBytes+=new FileInfo(abs).Length;}
            report.Begin(ApplyPhase.BackingUp,backupBytes,entryPaths.Count+1);
            // Deletions get the default tuple, whose null replacement means "remove and install
            // nothing".
            foreach(var rel in entryPaths) Add(journal,root,report,rel,replacements.GetValueOrDefault(rel));
            // Postcondition manifest is always applied last; recovery restores the old one if any apply step fails.
            var manifestPath=SafePath(root,Stage+"/manifest.json");Add(journal,root,report,LocalManifest,("_update_staging/manifest.json",HashFile(manifestPath),new FileInfo(manifestPath).Length));
            // The journal must be on disk before the first original is moved, or Recover could not
            // restore it. The byte total counts one re-hash of each original plus the copy and the
            // verification of each replacement.
            Directory.CreateDirectory(SafePath(root,journal.Recovery));Save(stagePath,journal);report.Begin(ApplyPhase.Installing,journal.Entries.Sum(e=>e.OriginalSize+2*e.NewSize),journal.Entries.Count);
            // Re-verifying the original detects a change since its hash was recorded, before it is
            // moved into the recovery folder.
            try{foreach(var entry in journal.Entries){var target=SafePath(root,entry.Path);FaultPoint?.Invoke("before:"+entry.Path);if(entry.HadOriginal){VerifyFile(target,entry.OriginalHash!,entry.OriginalSize,report.Bytes);var recover=SafePath(root,journal.Recovery+"/files/"+entry.Path);Directory.CreateDirectory(Path.GetDirectoryName(recover)!);File.Move(target,recover);}FaultPoint?.Invoke("retired:"+entry.Path);
                // File.Copy without overwrite requires the target to be gone. Staged sources are
                // copied, not moved, so they stay available for a retry. Committing saves the
                // journal before deleting the marker; on any failure Recover rolls back and the
                // exception is rethrown.
                if(entry.Replacement!=null){var source=SafePath(root,entry.Replacement);Directory.CreateDirectory(Path.GetDirectoryName(target)!);File.Copy(source,target,false);using(var output=new FileStream(target,FileMode.Open,FileAccess.Write,FileShare.Read))output.Flush(true);report.Bytes(entry.NewSize);VerifyFile(target,entry.NewHash!,entry.NewSize,report.Bytes);}FaultPoint?.Invoke("installed:"+entry.Path);report.Item();}report.Begin(ApplyPhase.Finishing,0,0);journal.State="Committed";Save(stagePath,journal);Save(SafePath(root,journal.Recovery+"/journal.json"),journal);File.Delete(marker);return true;}catch{Recover(root);throw;}
        }
    }
    /// <summary>
    /// Records one journal entry, hashing any existing target so the installing step and Recover
    /// can check it later. Each call reports one item.
    /// </summary>
    static void Add(Journal journal,string root,ApplyReporter report,string relative,(string?,string?,long) replacement)
    {
        Target(root,relative);
        report.Item();
        // A directory at a file path cannot be backed up or replaced, so it aborts before anything
        // is moved.
        if(IsLocalUserState(relative))return;var target=SafePath(root,relative);bool had=File.Exists(target);if(Directory.Exists(target))throw new InvalidDataException("File target is a directory.");
        // Deleting a file that is already absent needs no entry.
        if(!had&&replacement.Item1==null)return;
        journal.Entries.Add(new Entry{Path=relative,HadOriginal=had,OriginalHash=had?HashFile(target,report.Bytes):null,OriginalSize=had?new FileInfo(target).Length:0,Replacement=replacement.Item1,NewHash=replacement.Item2,NewSize=replacement.Item3});
    }
}
/// <summary>
/// An immutable snapshot; each report creates a new instance.
/// </summary>
public sealed class ApplyProgress {
    public ApplyPhase Phase { get; init; }
    public long BytesDone { get; init; }
    public long BytesTotal { get; init; }
    public int ItemsDone { get; init; }
    public int ItemsTotal { get; init; }
}
/// <summary>
/// Holds progress counters for one phase at a time and forwards snapshots to the optional
/// IProgress.
/// </summary>
internal sealed class ApplyReporter(IProgress<ApplyProgress>? progress)
{
    const long ReportEveryBytes=16L*1024*1024;
    ApplyPhase _phase; long _done, _total, _lastReported; int _items,_itemsTotal;
    public void Begin(ApplyPhase phase,long total,int items){_phase=phase;_done=0;_total=total;_items=0;_itemsTotal=items;_lastReported=0;Send();}
    public void Item(){_items++;Send();}
    /// <summary>
    /// Byte updates are throttled to one report per 16 MiB. With 1 MiB reads, the 16th read
    /// triggers a report. Item and Begin always report.
    /// </summary>
    public void Bytes(long bytes){_done+=bytes;if(_done-_lastReported>=ReportEveryBytes)Send();}
    /// <summary>
    /// Done counts are clamped to their totals, so overshooting estimates never show more than
    /// 100%. With a total of 0, BytesDone stays 0.
    /// </summary>
    void Send(){_lastReported=_done;progress?.Report(new(){Phase=_phase,BytesDone=Math.Min(_done,_total),BytesTotal=_total,ItemsDone=Math.Min(_items,_itemsTotal),ItemsTotal=_itemsTotal});}
}
