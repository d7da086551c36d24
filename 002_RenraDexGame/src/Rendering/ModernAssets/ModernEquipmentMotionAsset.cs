/*
 * Loads the recorded cloth motion for one skinned equipment item and checks it against the package
 * that owns it. Every dependency file is routed through a DependencyReader, which checks declared
 * sizes and SHA-256 digests and enforces a combined 2 GiB budget. It also loads missing files into
 * the caller's snapshot dictionary, with reads limited by one static semaphore. Load then builds
 * one Lod per (combination id, LOD level), holding cloth physics, material and decoded
 * vertex-cache tracks grouped by body clip. Decoded tracks plus seed banks must stay under 128 MiB
 * resident. After loading, ValidateBody checks the stored clip contracts against a real body
 * model, and Resolve picks the Lod for the other packages currently equipped.
 */
using RenraDex.Game.Rendering.Cloth;
using RenraDex.Game.Rendering.Compact;
using RenraDex.Core.Modern;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenraDex.Game.Rendering.ModernAssets;

public sealed class ModernEquipmentMotionAsset
{
    /// <summary>
    /// 128 MiB (134,217,728 bytes), shared by decoded track resident bytes and seed bank bytes
    /// together.
    /// </summary>
    const long MaximumResidentBytes = 128L<<20;
    /// <summary>
    /// Used both as the most worker tasks one Prefetch starts and as the count of the static
    /// semaphore.
    /// </summary>
    const int MaximumConcurrentReads = 8;
    internal sealed class DependencyReader
    {
        readonly string _directory;
        /// <summary>
        /// Owned by the caller of Load: entries added by Prefetch stay in that dictionary, keyed by
        /// absolute path.
        /// </summary>
        readonly Dictionary<string,byte[]> _snapshots;
        readonly CancellationToken _token;
        /// <summary>
        /// Starts at the total length of snapshots already present, so cached files count once and
        /// only uncached declarations add to it.
        /// </summary>
        long _declaredBytes;
        /// <summary>
        /// Holds the first declaration seen for each absolute path; any later declaration of the
        /// same path must agree with it.
        /// </summary>
        readonly Dictionary<string,ModernAssetFile> _references=new(StringComparer.OrdinalIgnoreCase);
        internal DependencyReader(string directory,Dictionary<string,byte[]> snapshots,CancellationToken token){_directory=directory;_snapshots=snapshots;_token=token;_declaredBytes=snapshots.Values.Sum(bytes=>(long)bytes.Length);}
        /// <summary>
        /// The relative path is checked before combining; the key is the normalized absolute path,
        /// so "a/../b.bin" and "b.bin" share one key.
        /// </summary>
        string Key(ModernAssetFile file){CompactContentReader.ValidateRelative(file.Path);return Path.GetFullPath(Path.Combine(_directory,file.Path));}
        internal void Validate(IEnumerable<ModernAssetFile> files)
        {
            _token.ThrowIfCancellationRequested();
            // Checked before the loop because the constructor's sum of cached bytes alone may
            // already be over the limit.
            if(_declaredBytes>2147483648L)throw Bad("Combined equipment and motion payload exceeds 2 GiB.");
            foreach(ModernAssetFile file in files)
            {
                _token.ThrowIfCancellationRequested();
                // Each file must declare 1 to 536,870,912 bytes (512 MiB); zero or negative sizes
                // are rejected.
                if(file.Bytes<=0||file.Bytes>536870912L)throw Bad("Invalid equipment payload byte bound.");
                string key=Key(file);
                if(_references.TryGetValue(key,out ModernAssetFile? existing))
                {
                    // Duplicates are compared only on declared size and an exact, case-sensitive
                    // digest string.
                    if(existing.Bytes!=file.Bytes||existing.Sha256!=file.Sha256)throw Bad("Conflicting motion dependency.");
                }
                else
                {
                    if(_snapshots.TryGetValue(key,out byte[]? cached))
                    {
                        // Hash yields lowercase hex compared ordinally, so a cached file matches
                        // only a lowercase declared digest of identical length.
                        if(cached.Length!=file.Bytes||!Hash(cached).Equals(file.Sha256,StringComparison.Ordinal))throw Bad("Conflicting motion dependency.");
                    }
                    else
                    {
                        // Written as a subtraction so the sum cannot overflow; e.g. with
                        // 2,000,000,000 declared, a 200,000,000-byte file exceeds the remaining
                        // 147,483,648 and throws.
                        if(file.Bytes>2147483648L-_declaredBytes)throw Bad("Combined equipment and motion payload exceeds 2 GiB.");
                        // Uncached files are charged here, at declaration, before they are read.
                        _declaredBytes+=file.Bytes;
                    }
                    _references.Add(key,file);
                }
            }
        }
        internal byte[] Read(ModernAssetFile file)
        {
            // A single read uses the same validate-and-fetch path and returns the array stored in
            // the snapshot dictionary.
            Prefetch([file]);
            return _snapshots[Key(file)];
        }
        internal void Prefetch(IEnumerable<ModernAssetFile> files)
        {
            // Materialized once because Validate and the key projection below both enumerate it.
            ModernAssetFile[] distinct=files.ToArray();
            Validate(distinct);
            (string Key,ModernAssetFile File)[] pending=distinct.Select(file=>(Key:Key(file),File:file)).DistinctBy(entry=>entry.Key,StringComparer.OrdinalIgnoreCase).Where(entry=>!_snapshots.ContainsKey(entry.Key)).ToArray();
            if(pending.Length==0)return;
            byte[][] results=new byte[pending.Length][];
            // Shared claim counter starting at -1, so the first Interlocked.Increment hands out
            // index 0 and a worker stops once an index passes the end.
            int next=-1;
            // Starts one task per pending file, up to 8; e.g. 3 pending files start 3 tasks.
            Task[] readers=new Task[Math.Min(MaximumConcurrentReads,pending.Length)];
            for(int reader=0;reader<readers.Length;reader++)readers[reader]=Task.Run(()=>
            {
                while(true)
                {
                    _token.ThrowIfCancellationRequested();
                    int index=Interlocked.Increment(ref next);
                    if(index>=pending.Length)return;
                    // The semaphore is static, so this caps reads across every concurrent Prefetch
                    // at 8, not just within this call.
                    DependencyReads.Wait(_token);
                    try
                    {
                        _token.ThrowIfCancellationRequested();
                        (string key,ModernAssetFile file)=pending[index];
                        string path=CompactContentReader.Resolve(_directory,file.Path);
                        _token.ThrowIfCancellationRequested();
                        // Each worker writes only the slot of the index it claimed, so results
                        // needs no lock.
                        results[index]=ModernEquipmentPackage.ReadSnapshot(path,file,_token);
                    }
                    finally{DependencyReads.Release();}
                }
            });
            // Blocks the calling thread; a failure or cancellation in any worker surfaces here,
            // before anything is added.
            Task.WhenAll(readers).GetAwaiter().GetResult();
            _token.ThrowIfCancellationRequested();
            // The snapshot dictionary is changed only here, on the calling thread, after every
            // read succeeded.
            for(int index=0;index<pending.Length;index++)_snapshots.Add(pending[index].Key,results[index]);
        }
    }
    static readonly SemaphoreSlim DependencyReads=new(MaximumConcurrentReads,MaximumConcurrentReads);

    /// <summary>
    /// One bake definition paired with its decoded vertex cache and the equipment mesh it drives.
    /// </summary>
    internal sealed record Track(ModernEquipmentMotionBake Definition,VertexCacheTrack Data,LoadedMesh Mesh);

    /// <summary>
    /// Cloth physics and material for one combination and level, with tracks grouped by body clip
    /// name.
    /// </summary>
    internal sealed record Lod(ClothPhysicsAsset Physics,ClothMaterialSettings Material,IReadOnlyDictionary<string,Track[]> Clips);

    public ModernEquipmentMotionDefinition Definition{get;}
    readonly ModernEquipmentPackage _owner;
    /// <summary>
    /// Filled only by Load and read by Resolve; keys are (combination id, LOD level).
    /// </summary>
    readonly Dictionary<(string Combination,int Level),Lod> _lods=new();
    /// <summary>
    /// Sum of resident bytes over distinct decoded track files; InitializationBytes does the same
    /// over distinct seed banks.
    /// </summary>
    public long RecordedBytes{get;private set;}
    public long InitializationBytes{get;private set;}

    ModernEquipmentMotionAsset(ModernEquipmentPackage owner,ModernEquipmentMotionDefinition definition){_owner=owner;Definition=definition;}

    internal static ModernEquipmentMotionAsset Load(string directory,ModernEquipmentPackage owner,
        Dictionary<string,byte[]> snapshots,CancellationToken token)
    {
        // Every byte array below goes through the reader, so it has passed the size and digest
        // checks before use.
        DependencyReader reader=new(directory,snapshots,token);Func<ModernAssetFile,byte[]> owned=file=>reader.Read(file);
        // The motion definition must name the same asset, revision, body profile and rig as the
        // equipment, and every component must be skinned.
        ModernEquipmentMotionDefinition definition=ModernEquipmentMotionDefinition.Parse(owned(owner.Variant.Motion));
        if(definition.AssetId!=owner.Definition.AssetId||definition.Revision!=owner.Definition.Revision||
            definition.BodyProfile!=owner.Variant.BodyProfile||definition.RigSignature!=owner.Variant.RigSignature||
            owner.Variant.Components.Any(c=>c.Mode!=ModernEquipmentMode.Skinned))throw Bad("Motion identity or attachment differs from equipment.");
        // The full dependency set, including the base model and every LOD model, is checked and
        // budgeted before anything is decoded.
        reader.Validate(definition.Combinations.SelectMany(c=>c.Lods).SelectMany(Dependencies)
            .Concat(owner.Variant.Lods.Select(l=>l.File)).Append(owner.Variant.Model));
        // Early check on the declared sizes of distinct bake files; resident sizes after decoding
        // are checked again below.
        if(definition.Combinations.SelectMany(c=>c.Lods).SelectMany(l=>l.Bakes).Select(b=>b.File).Distinct().Sum(file=>file.Bytes)>MaximumResidentBytes)
            throw Bad("Equipment recorded motion exceeds 128 MiB.");
        ModernEquipmentMotionAsset result=new(owner,definition);

        // Several clips can reference identical cache bytes. Decode and validate
        // each validated payload once, while retaining every binding/clip record.
        Dictionary<ModernAssetFile,VertexCacheTrack> tracks=new();
        // Passed to every physics load, so seed banks can be shared across LODs and combinations.
        Dictionary<string,ClothPhysicsSeeds> seedBanks=new(StringComparer.Ordinal);
        // Makes sure a seed bank reused by several LODs is charged to InitializationBytes only
        // once.
        HashSet<ClothPhysicsSeeds> countedSeedBanks=new();
        foreach(ModernEquipmentMotionCombination combination in definition.Combinations)
        {
            if(combination.Equipment.Any(e=>e.AssetId==owner.Definition.AssetId))throw Bad("Motion combination cannot include its own item.");
            // The sorted levels must equal the model's LOD keys exactly; e.g. a model with levels
            // 0, 1 and 2 and a combination listing 0 and 2 throws, as does a repeated level.
            if(!combination.Lods.Select(l=>l.Level).Order().SequenceEqual(owner.ModelsByLod.Keys.Order()))
                throw Bad("Motion must describe every actual equipment LOD.");
            foreach(ModernEquipmentMotionLod lod in combination.Lods)
            {
                // Require all dependency streams for this quality tier; the
                // reader decides whether their verified bytes are commonly shared.
                reader.Prefetch(Dependencies(lod).ToArray());
                string physicsPath=Path.GetFullPath(Path.Combine(directory,lod.Physics.Path));
                if(!physicsPath.EndsWith(".clothphysics.json",StringComparison.Ordinal))throw Bad("Equipment physics must use a .clothphysics.json filename.");
                // Swaps the suffix to name the equipment geometry; e.g.
                // "cloth/shirt.clothphysics.json" becomes "cloth/shirt.glb".
                string geometryPath=physicsPath[..^".clothphysics.json".Length]+".glb";
                string clothDirectory=Path.GetDirectoryName(geometryPath)!;
                // A physics file named "cloth.clothphysics.json" would produce the same input key
                // as the cloth geometry.
                if(string.Equals(geometryPath,Path.Combine(clothDirectory,"cloth.glb"),StringComparison.OrdinalIgnoreCase))
                    throw Bad("Equipment physics filename collides with its cloth geometry.");
                // The cloth geometry must be exactly "cloth.glb" beside the physics file, and the
                // binding must sit in the same folder.
                if(Path.GetFullPath(Path.Combine(directory,lod.Geometry.Path))!=Path.Combine(clothDirectory,"cloth.glb")||
                    Path.GetDirectoryName(Path.GetFullPath(Path.Combine(directory,lod.Binding.Path)))!=clothDirectory)
                    throw Bad("Cloth dependencies must be co-located with their physics definition.");
                // Level 0 uses the base model; any other level needs exactly one matching LOD
                // entry, or Single throws.
                ModernAssetFile model=lod.Level==0?owner.Variant.Model:owner.Variant.Lods.Single(l=>l.Level==lod.Level).File;
                byte[] modelBytes=owned(model);

                // The loader sees these as files by absolute path; the equipment model's bytes
                // appear under the derived geometry path.
                Dictionary<string,byte[]> inputs=new(StringComparer.OrdinalIgnoreCase)
                {
                    [geometryPath]=modelBytes,[physicsPath]=owned(lod.Physics),
                    [Path.Combine(clothDirectory,"cloth.glb")]=owned(lod.Geometry),
                    [Path.GetFullPath(Path.Combine(directory,lod.Binding.Path))]=owned(lod.Binding)
                };
                // The body animation actually played supplies each initializer.
                // Use the same clip/duration when more than one item is attached;
                // the seed bytes are their sole coupling to that shared clip.
                Dictionary<string,(float Duration,bool Loop)> bodyClip=new(StringComparer.Ordinal);
                // All bakes of one clip must share its duration, loop flag and clip digest, so the
                // clip gets one entry.
                foreach(IGrouping<string,ModernEquipmentMotionBake> clip in lod.Bakes.GroupBy(b=>b.Clip))
                {
                    ModernEquipmentMotionBake first=clip.First();
                    if(clip.Any(b=>b.Duration!=first.Duration||b.Loop!=first.Loop||b.ClipSha256!=first.ClipSha256))
                        throw Bad("Equipment surfaces disagree on their body clip contract.");
                    bodyClip.Add(clip.Key,((float)first.Duration,first.Loop));
                }
                // The indexer adds initialization clips or overwrites a bake clip of the same name
                // without throwing.
                foreach(ModernEquipmentInitializationClip clock in lod.InitializationClips)
                    bodyClip[clock.Clip]=((float)clock.Duration,clock.Loop);

                // The initial output, static collision body, and temporal carrier
                // are one atomic asset. A wrong-revision sibling cannot be substituted.
                using JsonDocument physics=JsonDocument.Parse(owned(lod.Physics));
                JsonElement physicsRoot=physics.RootElement;
                // Counts property names instead of using TryGetProperty, so a duplicated
                // "seedBank" key is caught.
                int seedProperties=physicsRoot.EnumerateObject().Count(p=>p.NameEquals("seedBank"));
                // A "seedBank" property must be present exactly when the LOD declares a seed file.
                if(seedProperties>1||(seedProperties==1)!=(lod.Seeds!=null))
                    throw Bad("Equipment seed metadata requires exactly one declared seed payload.");
                if(lod.Seeds!=null)
                {
                    JsonElement seedBank=physicsRoot.GetProperty("seedBank");
                    if(seedBank.ValueKind!=JsonValueKind.Object||!seedBank.TryGetProperty("file",out JsonElement seedFile)||
                        seedFile.ValueKind!=JsonValueKind.String||!seedBank.TryGetProperty("sha256",out JsonElement seedDigest)||
                        seedDigest.ValueKind!=JsonValueKind.String)throw Bad("Incomplete equipment seed payload identity.");
                    string resolvedSeed=CompactContentReader.Resolve(directory,lod.Seeds.Path);
                    // The JSON path is relative to the cloth folder and the manifest path to the
                    // package folder; both must resolve to the same file.
                    string declaredSeed=CompactContentReader.Resolve(clothDirectory,seedFile.GetString()!);
                    if(!string.Equals(resolvedSeed,declaredSeed,StringComparison.OrdinalIgnoreCase)||
                        seedDigest.GetString()!=lod.Seeds.Sha256)throw Bad("Equipment seed bank differs from its declared payload.");
                    if(lod.InitializationClips.Count>0)
                    {
                        if(!seedBank.TryGetProperty("clips",out JsonElement seedClips)||seedClips.ValueKind!=JsonValueKind.Array)
                            throw Bad("Missing initialization seed clips.");
                        List<string> declared=[];
                        foreach(JsonElement clip in seedClips.EnumerateArray())
                        {
                            if(clip.ValueKind!=JsonValueKind.Object||!clip.TryGetProperty("name",out JsonElement name)||
                                name.ValueKind!=JsonValueKind.String)throw Bad("Invalid initialization seed clip name.");
                            declared.Add(name.GetString()!);
                        }
                        // The count check catches repeats that a set comparison hides; e.g.
                        // declared ["walk","walk"] against one "walk" clip fails on 2 ≠ 1.
                        if(declared.Count!=lod.InitializationClips.Count||
                            !declared.ToHashSet(StringComparer.Ordinal).SetEquals(lod.InitializationClips.Select(c=>c.Clip)))
                            throw Bad("Initialization clip contracts differ from the seed bank.");
                    }
                    // Add throws if the seed path equals another input path.
                    inputs.Add(resolvedSeed,owned(lod.Seeds));
                }
                ClothSurfaceDependency? surface=null;
                if(lod.Surface!=null)
                {
                    byte[] surfaceBytes=owned(lod.Surface);
                    inputs.Add(Path.GetFullPath(Path.Combine(directory,lod.Surface.Path)),surfaceBytes);
                    // The surface carries the equipment model digest and the body model digest
                    // named by the motion definition.
                    surface=new ClothSurfaceDependency(lod.Surface,lod.Physics.Path,surfaceBytes,model.Sha256,definition.BodyModelSha256);
                }
                ClothPhysicsAsset physicsAsset=ClothPhysicsAsset.LoadEquipmentSurfaceSnapshots(owner.ModelsByLod[lod.Level],geometryPath,inputs,bodyClip,seedBanks,surface);
                ClothPhysicsSeeds? banks=physicsAsset.Seeds;
                // HashSet.Add is false for a bank already counted, so the budget check runs only
                // when bytes were added.
                if(banks!=null&&countedSeedBanks.Add(banks))
                {
                    result.InitializationBytes+=banks.ByteLength;
                    if(result.RecordedBytes+result.InitializationBytes>MaximumResidentBytes)
                        throw Bad("Equipment recorded motion and seeds exceed 128 MiB.");
                }
                // Counts reference positions of proxies that have stretch or bend constraints or
                // any pin strength below 1.
                int pinned=physicsAsset.Proxies.Where(p=>p.Stretch.Length!=0||p.Bend.Length!=0||
                    p.PinStrength.Any(strength=>strength<1)).Sum(p=>p.ReferencePositions.Length);
                // Caps: 4096 particles, 2048 counted positions, 40,000 render vertices and 128
                // capsules.
                if(physicsAsset.ParticleCount>4096||
                    pinned>2048||physicsAsset.RenderVertexCount>40000||
                    physicsAsset.Capsules.Length>128)
                    throw Bad("Equipment cloth exceeds supported particle/render/collider bounds.");
                // Meshes with a physical binding; each bake must target one, and each clip must
                // cover all of them.
                HashSet<LoadedMesh> physicalMeshes=physicsAsset.Bindings.Select(b=>b.Mesh).ToHashSet();

                Dictionary<string,Track[]> clips=new(StringComparer.Ordinal);
                foreach(IGrouping<string,ModernEquipmentMotionBake> clipBakes in lod.Bakes.GroupBy(b=>b.Clip))
                {
                    List<Track> list=new();
                    foreach(ModernEquipmentMotionBake bake in clipBakes)
                    {
                        if(bake.PhysicsSha256!=lod.Physics.Sha256)
                            throw Bad("Bake was produced for another physics/collider configuration.");
                        LoadedMesh mesh=owner.MeshesByLod[lod.Level].GetValueOrDefault(new ModernPrimitiveSelector(bake.Node,bake.Primitive))
                            ?? throw Bad("Bake references missing equipment geometry.");
                        if(!physicalMeshes.Contains(mesh))throw Bad("Bake references geometry without a physical binding.");
                        // Each bake file is decoded once across all combinations, LODs and clips,
                        // and its resident bytes are charged once.
                        if(!tracks.TryGetValue(bake.File,out VertexCacheTrack? track))
                        {
                            track=VertexCacheTrack.Decode(owned(bake.File),false);
                            // The budget is checked before adding, so the totals never record an
                            // over-limit state.
                            if(result.RecordedBytes+result.InitializationBytes+track.ResidentBytes>MaximumResidentBytes)throw Bad("Equipment recorded motion exceeds 128 MiB.");
                            result.RecordedBytes+=track.ResidentBytes;
                            tracks.Add(bake.File,track);
                        }
                        // The vertex count must match exactly; durations may differ by at most
                        // 0.0001.
                        if(track.VertexCount!=mesh.SourceVertices.Length||
                            Math.Abs(track.Duration-bake.Duration)>.0001)throw Bad("Bake dimensions/duration differ from equipment.");
                        list.Add(new Track(bake,track,mesh));
                    }
                    // Compared as sets, so one clip's tracks must cover every physically bound
                    // mesh and nothing else.
                    if(!list.Select(t=>t.Mesh).ToHashSet().SetEquals(physicalMeshes))
                        throw Bad("Bake only covers part of physical equipment.");
                    clips.Add(clipBakes.Key,list.ToArray());
                }
                // The material comes from the loaded asset when the physics JSON has
                // "clothMaterial"; otherwise it is derived from the raw physics bytes.
                result._lods.Add((combination.Id,lod.Level),new Lod(physicsAsset,
                    physics.RootElement.TryGetProperty("clothMaterial",out _)?physicsAsset.Material
                        :ClothMaterialSettings.FromEquipmentPhysics(owned(lod.Physics)),clips));
            }
        }
        return result;
    }

    /// <summary>
    /// Yields lazily in a fixed order: physics, geometry, binding, optional seeds and surface, then
    /// every bake file.
    /// </summary>
    static IEnumerable<ModernAssetFile> Dependencies(ModernEquipmentMotionLod lod)
    {
        yield return lod.Physics;yield return lod.Geometry;yield return lod.Binding;
        if(lod.Seeds!=null)yield return lod.Seeds;
        if(lod.Surface!=null)yield return lod.Surface;
        foreach(ModernEquipmentMotionBake bake in lod.Bakes)yield return bake.File;
    }

    /// <summary>
    /// Checks the body's model digest, profile and rig, then every initialization clip and recorded
    /// track against that body's own animations.
    /// </summary>
    internal void ValidateBody(ModernWardrobeAssembly body)
    {
        LoadedModel model=body.Model;ModernAssetManifest manifest=model.ModernManifest;
        if(manifest.Model.Sha256!=Definition.BodyModelSha256||
            body.Definition.BodyProfile!=Definition.BodyProfile||body.Definition.RigSignature!=Definition.RigSignature)
            throw Bad("Equipment motion was prepared for another body/animation library.");
        // ToDictionary throws if the body model has two animations with the same name.
        Dictionary<string,string> bodyClips=model.Animations.ToDictionary(a=>a.Name,ClipHash,StringComparer.Ordinal);
        // A recording may be shared by several combinations for the same
        // equipment item. Validate the actual body clip and manifest binding once,
        // then every decoded output vertex cache against its actual sampler.
        foreach(ModernEquipmentInitializationClip clock in Definition.Combinations.SelectMany(c=>c.Lods)
            .SelectMany(l=>l.InitializationClips).Distinct())
        {
            LoadedAnimation? clip=model.Animations.SingleOrDefault(c=>c.Name==clock.Clip);
            // The loop flag is checked against every manifest binding for the clip; a clip with no
            // bindings passes that part.
            if(clip==null||bodyClips[clip.Name]!=clock.ClipSha256||Math.Abs(clip.Duration-clock.Duration)>.0001||
                manifest.AllAnimationBindings.Any(a=>a.Clip==clock.Clip&&a.Loop!=clock.Loop))
                throw Bad("Cloth initialization does not match the actual body clip.");
        }
        // Visits every track of every Lod, so a bake shared by several combinations is checked
        // more than once.
        foreach(Track track in _lods.Values.SelectMany(l=>l.Clips.Values).SelectMany(t=>t))
        {
            LoadedAnimation? clip=model.Animations.SingleOrDefault(c=>c.Name==track.Definition.Clip);
            ModernAnimationBinding[] manifestBindings=[.. manifest.AllAnimationBindings.Where(a=>a.Clip==track.Definition.Clip)];
            if(clip==null||bodyClips[clip.Name]!=track.Definition.ClipSha256||
                Math.Abs(clip.Duration-track.Definition.Duration)>.0001||manifestBindings.Any(a=>a.Loop!=track.Definition.Loop))
                throw Bad("Recorded motion does not match the actual body clip.");
        }
    }

    /// <summary>
    /// Picks the Lod for the other equipped packages and a level; the owner is excluded by
    /// reference, and an unloaded level makes the indexer throw.
    /// </summary>
    internal Lod Resolve(IReadOnlyList<ModernEquipmentPackage> packages,int level)
    {
        _owner.ThrowIfDisposed();
        HashSet<(string Id,string Revision)> equipped=packages.Where(p=>!ReferenceEquals(p,_owner))
            .Select(p=>(p.Definition.AssetId,p.Definition.Revision)).ToHashSet();
        ModernEquipmentMotionCombination combination=Definition.ResolveCombination(equipped)
            ?? throw Bad("Equipment combination has no authored cloth collision configuration.");
        return _lods[(combination.Id,level)];
    }

    /// <summary>
    /// Builds a deterministic binary encoding of a tag, name, duration, every curve and every
    /// keyframe, then returns its lowercase SHA-256 hex; count prefixes keep different clips from
    /// encoding alike.
    /// </summary>
    public static string ClipHash(LoadedAnimation clip)
    {
        // Hash the complete sampled curves, headers-independently. File/name alone
        // cannot bind to a same-named but different body animation.
        using MemoryStream stream=new();using BinaryWriter writer=new(stream,System.Text.Encoding.UTF8,true);
        // BinaryWriter writes strings with a length prefix in UTF-8, so adjacent strings cannot
        // run together.
        writer.Write("forge-imported-clip-v1");writer.Write(clip.Name);writer.Write(clip.Duration);
        writer.Write(clip.BoneAnimations.Count);
        foreach(LoadedBoneAnimation curve in clip.BoneAnimations)
        {
            writer.Write(curve.BoneIndex);writer.Write(curve.Keyframes.Count);
            foreach(LoadedKeyframe key in curve.Keyframes)
            {
                writer.Write(key.Time);Write(writer,key.Position);
                writer.Write(key.Rotation.X);writer.Write(key.Rotation.Y);writer.Write(key.Rotation.Z);writer.Write(key.Rotation.W);
                // The presence flag is written so a keyframe without a raw matrix never encodes
                // like one that has it.
                Write(writer,key.Scale);writer.Write(key.RawMatrix.HasValue);
                if(key.RawMatrix is {} m)foreach(float value in new[]{m.M11,m.M12,m.M13,m.M14,m.M21,m.M22,m.M23,m.M24,m.M31,m.M32,m.M33,m.M34,m.M41,m.M42,m.M43,m.M44})writer.Write(value);
            }
        }
        return Hash(stream.ToArray());
    }
    static void Write(BinaryWriter writer,Microsoft.Xna.Framework.Vector3 value){writer.Write(value.X);writer.Write(value.Y);writer.Write(value.Z);}
    /// <summary>
    /// Lowercase hex of the SHA-256 digest; used for both snapshot checks and clip hashes.
    /// </summary>
    static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// Every validation failure in this class surfaces as InvalidDataException.
    /// </summary>
    static InvalidDataException Bad(string message)=>new(message);
}
