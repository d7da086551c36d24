/*
 * Builds the startup effect catalog from two sources. The first is the names of subdirectories
 * under the modern path that hold an effect.json. The second is each TME file's parsed entries,
 * sorted by delay and keyed by file name without extension. Reads go through a reader that pins
 * the content provider and root seen at construction and merges loose disk files with provider
 * files. A provider swap or shutdown surfaces as OperationCanceledException.
 */
using System.IO;
using RenraDex.Game.Content;
using RenraDex.Core.Models.Effects;
namespace RenraDex.Game.Rendering.Effects;
internal sealed record EffectStartupCatalog(string[] ModernNames,Dictionary<string,List<TmeEntry>> Choreographies) {
    internal static EffectStartupCatalog Prepare(IEffectStartupReader reader,string modernPath,string tmePath,CancellationToken token) {
        var modern=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var tme=new Dictionary<string,List<TmeEntry>>(StringComparer.OrdinalIgnoreCase);
        token.ThrowIfCancellationRequested();
        // Validating before and after the scans means a provider change at any point discards the
        // whole result.
        reader.Validate();
        if(reader.DirectoryExists(modernPath))foreach(var d in reader.GetDirectories(modernPath)){token.ThrowIfCancellationRequested();if(reader.Exists(Path.Combine(d,"effect.json")))modern.Add(Path.GetFileName(d));}
        // Files that read as null or parse to no entries are left out. A later file with the same
        // name, ignoring case, overwrites an earlier one.
        if(!string.IsNullOrEmpty(tmePath))foreach(var f in reader.GetTmeFiles(tmePath)) {token.ThrowIfCancellationRequested();var bytes=reader.Read(f);var entries=bytes==null?null:TmeParser.Parse(bytes);if(entries is {Count:>0})tme[Path.GetFileNameWithoutExtension(f)]=[..entries.OrderBy(e=>e.DelayMs)];}
        token.ThrowIfCancellationRequested();
        reader.Validate();
        return new([..modern],tme);
    }
}
internal interface IEffectStartupReader{void Validate();bool DirectoryExists(string path);string[] GetDirectories(string path);bool Exists(string path);string[] GetTmeFiles(string path);byte[]? Read(string path);}
internal sealed class EffectStartupContentReader:IEffectStartupReader {
    internal const int MaximumTmeBytes=32*1024*1024;
    private readonly string _root;private readonly RenraDex.Core.Content.IContentProvider? _provider;
    internal EffectStartupContentReader(string root){_root=Normalize(root);_provider=GameContentManager.Provider;Validate();}
    /// <summary>
    /// With no captured provider, only a change of provider fails. With one, the normalized content
    /// root must also still match.
    /// </summary>
    public void Validate(){if(!ReferenceEquals(_provider,GameContentManager.Provider)||(_provider!=null&&!string.Equals(_root,Normalize(GameContentManager.ContentRoot),StringComparison.OrdinalIgnoreCase)))throw new OperationCanceledException("Effect content provider changed during startup.");}
    /// <summary>
    /// Any InvalidOperationException raised through ReadWithProviderLifetime, including one from
    /// the read itself, is rethrown as OperationCanceledException.
    /// </summary>
    private T WithReader<T>(Func<T> read){if(_provider==null){Validate();return read();}try{return GameContentManager.ReadWithProviderLifetime(()=>{Validate();return read();});}catch(InvalidOperationException ex){throw new OperationCanceledException("Effect content provider shut down.",ex);}}
    private string Relative(string path) {
        // Example: root /game/Content and path /game/Content/Effects/Fire/ give Effects/Fire. A
        // path that climbs out of the root throws instead.
        var value=Path.GetRelativePath(_root,Path.GetFullPath(path)).Replace('\\','/');
        if(value==".."||value.StartsWith("../",StringComparison.Ordinal)||Path.IsPathRooted(value))throw new InvalidDataException("Effect catalog path is outside its content root.");
        return value.TrimEnd('/');
    }
    /// <summary>
    /// Relative is evaluated only when a provider exists, so without one a path outside the root is
    /// not rejected here.
    /// </summary>
    public bool DirectoryExists(string path)=>WithReader(()=>Directory.Exists(path)||_provider?.EnumerateFiles(Relative(path)+"/*").Any()==true);
    public string[] GetDirectories(string path)=>WithReader<string[]>(()=>{
        var result=new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if(Directory.Exists(path))foreach(var directory in Directory.GetDirectories(path))result.Add(directory);

        // Provider results are files, so a subdirectory is taken from the first segment after the
        // prefix. Effects/Fire/effect.json under Effects/ adds Fire, while a file directly in the
        // directory has no slash and is skipped.
        var relativeDirectory=Relative(path)+"/";
        if(_provider!=null)
        {
            foreach(var file in _provider.EnumerateFiles(relativeDirectory+"*")) {
                var suffix=file[relativeDirectory.Length..];var separator=suffix.IndexOf('/');
                if(separator>0)result.Add(Path.Combine(path,suffix[..separator]));
            }
        }

        return [.. result];
    });
    public bool Exists(string path)=>WithReader(()=>File.Exists(path)||_provider?.Exists(Relative(path))==true);
    public string[] GetTmeFiles(string path)=>WithReader<string[]>(()=>{
        var result=new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if(Directory.Exists(path))foreach(var file in Directory.GetFiles(path,"*.TME"))result.Add(file);

        if(_provider!=null)
        {
            foreach(var file in _provider.EnumerateFiles(Relative(path)+"/*.TME"))
                result.Add(Path.Combine(_root,file.Replace('/',Path.DirectorySeparatorChar)));
        }

        return [.. result];
    });
    public byte[]? Read(string path)=>WithReader(()=> {
        using Stream? stream=File.Exists(path)?File.OpenRead(path):_provider is RenraDex.Core.Content.IBoundedContentProvider bounded?bounded.OpenReadBounded(Relative(path),MaximumTmeBytes):_provider?.OpenRead(Relative(path));
        if(stream==null)return null;
        if(stream.CanSeek&&stream.Length>MaximumTmeBytes)throw new InvalidDataException("TME startup resource exceeds its byte limit.");
        using var memory=new MemoryStream();var buffer=new byte[81920];int read;
        while((read=stream.Read(buffer,0,buffer.Length))!=0) {
            // The running total is checked before each write because a non-seekable stream gives
            // no length up front.
            if(memory.Length+read > MaximumTmeBytes)throw new InvalidDataException("TME startup resource exceeds its byte limit.");
            memory.Write(buffer,0,read);
        }
        return memory.ToArray();
    });
    private static string Normalize(string path)=>Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
}
