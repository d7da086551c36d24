/*
 * Loads and checks the cloth simulation data stored next to a model: a JSON manifest named after
 * the model with the extension .clothphysics.json, and a little-endian binary file of fixed
 * 40-byte records, one per render vertex. Every public and internal entry point goes through
 * ReadValidated. It opens each dependency from disk or from a caller-supplied byte snapshot keyed
 * by full path, and checks SHA-256 hashes for the model, cloth.glb and the binding file. It then
 * parses joints, proxies, capsules and bindings in that order, because each later section indexes
 * into the earlier ones. Bad input ends as InvalidDataException, which TryAttach records on the
 * model instead of attaching an asset.
 */
using Microsoft.Xna.Framework;
using RenraDex.Core.Content;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenraDex.Core;
namespace RenraDex.Game.Rendering.Cloth;
/// <summary>
/// Instances are built only inside ReadValidated. The private setters and the per-clip dictionaries
/// are filled there, and in ReadSimulationTiming, before the asset is returned to a caller.
/// </summary>
public sealed class ClothPhysicsAsset
{
    /// <summary>
    /// The 40-byte stride is the binary record read per render vertex: a 4-byte uint triangle index
    /// plus three vectors of three floats (3 × 12 bytes). The byte caps bound the stream lengths
    /// before any parsing; 256 MiB divided by 40 is why a binding allows at most 6,710,886
    /// vertices.
    /// </summary>
    private const int BindingStride=40; private const int MaxManifestBytes=64*1024*1024; private const int MaxBindingBytes=256*1024*1024;
    public ClothProxyDefinition[] Proxies{get;}
    public ClothCapsuleDefinition[] Capsules{get;}
    public ClothMeshBinding[] Bindings{get;}
    public int ParticleCount{get;}
    public int RenderVertexCount{get;}
    /// <summary>
    /// ReadMaterial returns these same four values when the manifest has no clothMaterial, so a
    /// missing object and the initializer agree.
    /// </summary>
    public ClothMaterialSettings Material{get;private set;}=new(1.5f,0.8f,2e-8f,3e-5f);
    public ClothPhysicsSeeds? Seeds{get;private set;}
    public ClothControlledMotionSettings? ControlledMotion{get;private set;}
    internal HeelGuide? RearPanelGuide{get;private set;}
    /// <summary>
    /// Non-null only when ClothControlledMotionSettings.Read produced settings, so the mode string
    /// follows the controlled-motion block rather than a manifest field.
    /// </summary>
    public string? MotionMode=>ControlledMotion==null ? null : "bounded-follow-v1";
    internal PaidSurfaceAsset? ContactSurface{get;private set;}
    internal string? SurfaceCollisionGroup{get;private set;}
    /// <summary>
    /// Set only by ReadSimulationTiming, from simulation.initializationSteps in schema 2, and
    /// limited to 0-4.
    /// </summary>
    public int InitializationSteps{get;private set;}
    public bool InitializeFromBindPose{get;private set;}
    /// <summary>
    /// Starts as true exactly when controlled motion exists. A schema-2 simulation.presentationMode
    /// may later replace it, and ReadStepHz checks its value at the time of the call.
    /// </summary>
    public bool SynchronizeWithBody{get;private set;}
    /// <summary>
    /// The per-clip dictionaries use ordinal comparison, so clip names must match the animation
    /// names exactly, including case.
    /// </summary>
    public int FixedStepHz{get;private set;}=120; private readonly Dictionary<string,int> _actionFixedStepHz=new(StringComparer.Ordinal);
    private readonly Dictionary<string,(float Ratio,int Passes)> _actionStrainLimits=new(StringComparer.Ordinal);
    private readonly Dictionary<string,float> _actionRootInertia=new(StringComparer.Ordinal);
    /// <summary>
    /// Totals are derived once from the parsed arrays. For example, proxies with 100 and 50
    /// reference positions give ParticleCount 150.
    /// </summary>
    private ClothPhysicsAsset(ClothProxyDefinition[] proxies,ClothCapsuleDefinition[] capsules,ClothMeshBinding[] bindings)
    {
        Proxies=proxies;Capsules=capsules;Bindings=bindings;
        ParticleCount=proxies.Sum(p=>p.ReferencePositions.Length);RenderVertexCount=bindings.Sum(b=>b.Vertices.Length);
    }
    /// <summary>
    /// A null clip name, or a clip without an override, falls back to the asset-wide FixedStepHz.
    /// </summary>
    public int FixedStepHzForClip(string? clipName)=>clipName!=null && _actionFixedStepHz.TryGetValue(clipName,out int value)? value : FixedStepHz;
    /// <summary>
    /// A null result means the clip has no override. A present value has already been checked to
    /// lie within ratio 1-2 and 1-64 passes.
    /// </summary>
    internal (float Ratio,int Passes)? StrainLimitForClip(string? clipName)=>clipName!=null && _actionStrainLimits.TryGetValue(clipName,out var value)?value:null;
    /// <summary>
    /// Clips without an override use a scale of 1. Overrides are limited to [0,1] when read.
    /// </summary>
    internal float RootInertiaForClip(string? clipName)=>clipName!=null && _actionRootInertia.TryGetValue(clipName,out var value)?value:1;
    /// <summary>
    /// Clears any earlier result first, so a reattach never keeps a stale asset or error. Only
    /// InvalidDataException is caught; Load converts the listed I/O and JSON exception types into
    /// it, and any other exception propagates to the caller.
    /// </summary>
    public static void TryAttach(LoadedModel model,string modelPath)
    {
        model.ClothPhysics=null;model.ClothPhysicsError=null;
        try
        {
            // A model without a manifest is not an error: both ClothPhysics and ClothPhysicsError
            // stay null. The existence check goes through ContentFile, not through snapshots.
            if(!ContentFile.Exists(Path.ChangeExtension(modelPath,".clothphysics.json")))return;
            var asset=Load(model,modelPath);
            model.ClothPhysics=asset;
        }
        catch(InvalidDataException error)
        {
            model.ClothPhysicsError=error.Message;
            LogFile.Write($"[ClothPhysics] Pre-baked fallback for '{modelPath}': {error.Message}");
        }
    }
    /// <summary>
    /// The catch filter rewraps the listed exception types, including OverflowException from the
    /// checked cast in Integer, as InvalidDataException with the original as inner exception.
    /// InvalidDataException is rethrown unchanged so its message is not wrapped twice.
    /// </summary>
    public static ClothPhysicsAsset Load(LoadedModel model,string modelPath)
    {
        try{return ReadValidated(model,modelPath);}
        catch(InvalidDataException){throw;}
        catch(Exception error) when(error is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException or OverflowException or NotSupportedException)
        {throw new InvalidDataException("Invalid cloth physics asset: "+error.Message,error);}
    }
    /// <summary>
    /// Loads equipment cloth through its bounded immutable renderer snapshot rather than reopening live package
    /// files: this certifies and consumes one exact manifest/model/geometry view without rereading a mutable asset.
    /// </summary>
    internal static ClothPhysicsAsset LoadEquipmentSnapshots(
        LoadedModel model,string modelPath,
        IReadOnlyDictionary<string,byte[]>? snapshots,
        IReadOnlyDictionary<string,(float Duration,bool Looping)>? motionClips=null,
        Dictionary<string,ClothPhysicsSeeds>? seedCache=null)
        =>ReadValidated(model,modelPath,snapshots,motionClips,seedCache);
    /// <summary>
    /// Same validation as the equipment snapshot path, but the dictionaries are required and the
    /// surface dependency is passed on to ClothSurfaceReference.Load near the end of ReadValidated.
    /// </summary>
    internal static ClothPhysicsAsset LoadEquipmentSurfaceSnapshots(
        LoadedModel model,string modelPath,
        IReadOnlyDictionary<string,byte[]> snapshots,
        IReadOnlyDictionary<string,(float Duration,bool Looping)> motionClips,
        Dictionary<string,ClothPhysicsSeeds> seedCache,
        ClothSurfaceDependency? surface)
        =>ReadValidated(model,modelPath,snapshots,motionClips,seedCache,surface);
    /// <summary>
    /// All optional arguments null means a plain disk load. Snapshots switch every dependency read
    /// to in-memory bytes, and motionClips replaces the model's own animation list when clip names
    /// are checked.
    /// </summary>
    private static ClothPhysicsAsset ReadValidated(
        LoadedModel model,string modelPath,
        IReadOnlyDictionary<string,byte[]>? snapshots=null,
        IReadOnlyDictionary<string,(float Duration,bool Looping)>? motionClips=null,
        Dictionary<string,ClothPhysicsSeeds>? seedCache=null,
        ClothSurfaceDependency? surface=null)
    {
        // With snapshots, only files whose full path is a key can be opened, and each one becomes
        // a read-only MemoryStream over the stored bytes. Without snapshots, a null from
        // ContentFile.OpenRead is reported as a missing dependency.
        Stream OpenDependency(string path)
        {
            if(snapshots!=null)
            {
                if(!snapshots.TryGetValue(Path.GetFullPath(path),out var bytes))throw Invalid("Undeclared equipment cloth dependency: "+Path.GetFileName(path));
                return new MemoryStream(bytes,false);
            }
            return ContentFile.OpenRead(path)??throw Invalid("Missing cloth dependency");
        }
        // The skeleton has to exist because the manifest's jointNames are compared bone by bone
        // against it further down.
        if(model==null || model.Skeleton==null || model.Skeleton.Bones.Count==0)throw Invalid("A loaded skeleton is required");
        string fullModel=Path.GetFullPath(modelPath),directory=Path.GetDirectoryName(fullModel)!;
        // Only the file name of the derived manifest path is passed to BoundedPath, so the
        // manifest must sit in the model's own directory and is subject to the link check.
        string manifestPath=BoundedPath(directory,Path.GetFileName(Path.ChangeExtension(fullModel,".clothphysics.json")));
        using var manifestStream=OpenDependency(manifestPath);
        // Empty or oversized manifests are rejected before JsonDocument.Parse allocates anything,
        // and MaxDepth 32 limits nesting.
        if(manifestStream.Length==0 || manifestStream.Length>MaxManifestBytes)throw Invalid("Manifest length is outside supported limits");
        using var json=JsonDocument.Parse(manifestStream,new JsonDocumentOptions{MaxDepth=32});var root=json.RootElement;
        // Read before the schema checks because the binding-level tabardGuide and skinOffset
        // checks and the heelGuide check need to know whether controlled motion exists.
        var controlledMotion=ClothControlledMotionSettings.Read(root);
        int schemaVersion=Integer(root,"schemaVersion");
        // Only schema 1 and 2 are accepted. Schema 2 is what unlocks weighted capsule endpoints,
        // the newer solver profile fields and most simulation options below.
        if((schemaVersion!=1 && schemaVersion!=2) || Text(root,"coordinateSpace")!="gltf-model-local-metres")throw Invalid("Unsupported schema or coordinate space");
        var reference=Required(root,"reference");
        // The reference is either exactly pose "bind" with no clip or time, or clip "Idle" at time
        // 0. The time is compared as a float, so 0.0 passes and 0.001 does not.
        if(reference.TryGetProperty("pose",out var bindPose))
        {
            if(String(bindPose)!="bind" || reference.TryGetProperty("clip",out _) || reference.TryGetProperty("time",out _))throw Invalid("Bind reference must declare only pose:bind, without clip/time");
        }
        else if(Text(reference,"clip")!="Idle" || Number(reference,"time")!=0) throw Invalid("Reference must be bind pose or Idle at zero seconds");
        // The stride must match the record layout read by BinaryReader. The byte-order field is
        // optional, but when present it may only confirm little-endian, the order BinaryReader
        // uses.
        if(Integer(root,"bindingStride")!=BindingStride)throw Invalid("Binding stride must be 40 bytes");
        if(root.TryGetProperty("bindingByteOrder",out var byteOrder)&&String(byteOrder)!="little-endian")throw Invalid("Binding byte order must be little-endian");
        // The model file and the fixed-name cloth.glb are hashed in full against the manifest,
        // tying the manifest to one exact model and geometry.
        using(var modelStream=OpenDependency(fullModel))VerifyHash(modelStream,Text(root,"modelSha256"),"model");
        using(var geometryStream=OpenDependency(BoundedPath(directory,"cloth.glb")))VerifyHash(geometryStream,Text(root,"geometrySha256"),"geometry");
        // A snapshot load without motion clips rejects both the seedBank and the per-action step
        // rates, because both need clip information this path does not receive.
        if(snapshots!=null && motionClips==null && (root.TryGetProperty("seedBank",out _) || (root.TryGetProperty("simulation",out var legacyTiming) && legacyTiming.TryGetProperty("actionFixedStepHz",out _))))
            throw Invalid("Equipment cloth does not support legacy seeds or action timing.");
        string bindingPath=BoundedPath(directory,Text(root,"bindingFile"));using var bindingStream=OpenDependency(bindingPath);
        // The length must be nonzero, within 256 MiB and a whole number of 40-byte records. For
        // example, 4,000 bytes is 100 records, while 4,010 is rejected.
        if(bindingStream.Length==0 || bindingStream.Length>MaxBindingBytes || bindingStream.Length%BindingStride!=0)throw Invalid("Binding file length is invalid");
        // bindingByteLength is optional, but when present it must equal the real stream length.
        if(root.TryGetProperty("bindingByteLength",out _)&&Long(root,"bindingByteLength")!=bindingStream.Length)throw Invalid("Declared binding file length differs from file");
        // Hashing reads the stream to its end, so it is rewound here. Each binding later seeks to
        // its own byteOffset before reading records.
        VerifyHash(bindingStream,Text(root,"bindingSha256"),"binding file");bindingStream.Position=0;
        // jointNames must match the skeleton in count, order and name, and each bone's Index must
        // equal its position. This lets every joint index in anchors and capsules be used directly
        // as a skeleton bone index.
        var jointArray=Array(root,"jointNames",1,4096);if(jointArray.GetArrayLength()!=model.Skeleton.Bones.Count)throw Invalid("Joint count differs from model");
        var joints=new string[jointArray.GetArrayLength()];var seenJoints=new HashSet<string>(StringComparer.Ordinal);
        for(int i=0;i<joints.Length;i++){joints[i]=String(jointArray[i]);if(!seenJoints.Add(joints[i])||joints[i]!=model.Skeleton.Bones[i].Name||model.Skeleton.Bones[i].Index!=i)throw Invalid($"Joint identity/order mismatch at {i}");}
        // The root-level profile starts from ClothSolverProfile defaults. Each proxy then inherits
        // it and may override single fields through its own solverProfile.
        var sharedProfile=ReadProfile(root,new(),schemaVersion);
        // Between 1 and 128 proxies with unique names are allowed. Their collision groups are
        // gathered so capsules can only name groups some proxy actually uses.
        var proxyArray=Array(root,"proxies",1,128);var proxies=new ClothProxyDefinition[proxyArray.GetArrayLength()];var seen=new HashSet<string>(StringComparer.Ordinal);
        var collisionGroups=new HashSet<string>(StringComparer.Ordinal);
        for(int p=0;p<proxies.Length;p++)
        {
            var item=proxyArray[p];var name=Text(item,"name");string collisionGroup=Text(item,"collisionGroup");if(!seen.Add(name))throw Invalid("Duplicate proxy name");collisionGroups.Add(collisionGroup);
            // Each proxy needs at least 3 and at most 100,000 positions. vertexCount then bounds
            // every triangle, edge, bend, pin and anchor index for this proxy.
            var posArray=Array(item,"positions",3,100000);var positions=new Vector3[posArray.GetArrayLength()];
            for(int i=0;i<positions.Length;i++)positions[i]=Vector(posArray[i]);
            int vertexCount=positions.Length;var triangleArray=Array(item,"triangles",1,500000);var triangles=new int[triangleArray.GetArrayLength()][];
            // A triangle needs three distinct indices and a nonzero area. The squared cross
            // product must exceed 1e-18; for example, legs of 1e-5 m along two axes give a cross
            // length of 1e-10, a square of 1e-20, and the triangle is rejected.
            for(int i=0;i<triangles.Length;i++)
            {var tri=triangleArray[i];if(tri.ValueKind!=JsonValueKind.Array || tri.GetArrayLength()!=3)throw Invalid("Triangle must contain three indices");int a=Index(tri[0],vertexCount),b=Index(tri[1],vertexCount),c=Index(tri[2],vertexCount);if(a==b||b==c||a==c||Vector3.Cross(positions[b]-positions[a],positions[c]-positions[a]).LengthSquared()<=1e-18f)throw Invalid("Degenerate proxy triangle");triangles[i]=new[]{a,b,c};}
            var stretchArray=Array(item,"stretch",0,1000000);var stretch=new ClothProxyEdge[stretchArray.GetArrayLength()];
            // Stretch constraints may be absent (0 entries). Each one joins two different points
            // and has a strictly positive rest length.
            for(int i=0;i<stretch.Length;i++){var edge=stretchArray[i];int a=Index(Required(edge,"a"),vertexCount),b=Index(Required(edge,"b"),vertexCount);float rest=Number(edge,"restLength");if(a==b||rest<=0)throw Invalid("Invalid stretch constraint");stretch[i]=new ClothProxyEdge(a,b,rest);}
            var bendArray=Array(item,"bend",0,1000000);var bend=new ClothProxyBend[bendArray.GetArrayLength()];
            // A bend constraint needs four pairwise distinct points, and the magnitude of its rest
            // angle is capped by the literal constant here.
            for(int i=0;i<bend.Length;i++){var value=bendArray[i];int a=Index(Required(value,"edgeA"),vertexCount),b=Index(Required(value,"edgeB"),vertexCount),oa=Index(Required(value,"oppositeA"),vertexCount),ob=Index(Required(value,"oppositeB"),vertexCount);float angle=Number(value,"restAngle");if(a==b||a==oa||a==ob||b==oa||b==ob||oa==ob||MathF.Abs(angle)>3.1416926f)throw Invalid("Invalid bend constraint");bend[i]=new ClothProxyBend(a,b,oa,ob,angle);}
            // Both arrays must have exactly one entry per proxy position, since min and max are
            // both vertexCount.
            var pinArray=Array(item,"pinStrength",vertexCount,vertexCount);var anchorArray=Array(item,"anchors",vertexCount,vertexCount);
            var pinStrength=new float[vertexCount];var anchors=new ClothAnchorInfluence[vertexCount][];
            for(int i=0;i<vertexCount;i++)
            {
                pinStrength[i]=Scalar(pinArray[i]);if(pinStrength[i]<0 || pinStrength[i]>1)throw Invalid("Pin strength must be between zero and one");
                // Each point takes 1-64 influences on distinct joints whose weights sum to one
                // within 1e-3. For example, 0.6 + 0.3995 = 0.9995 passes, but 0.6 + 0.398 = 0.998
                // fails.
                var influenceArray=anchorArray[i];if(influenceArray.ValueKind!=JsonValueKind.Array || influenceArray.GetArrayLength() is <1 or >64)throw Invalid("Each proxy point requires bounded anchor influences");
                anchors[i]=new ClothAnchorInfluence[influenceArray.GetArrayLength()];float weightTotal=0;var anchoredJoints=new HashSet<int>();
                for(int influence=0;influence<anchors[i].Length;influence++)
                {
                    // requireWeight is true here, so every proxy anchor must state its weight
                    // explicitly.
                    var value=Anchor(influenceArray[influence],joints,true);
                    if(!anchoredJoints.Add(value.Joint))throw Invalid("Duplicate anchor joint");
                    anchors[i][influence]=value;
                    weightTotal+=value.Weight;
                }
                if(MathF.Abs(weightTotal-1)>1e-3f)throw Invalid("Anchor weights must sum to one");
            }
            // The proxy's profile is read with sharedProfile as the fallback, so fields the proxy
            // omits keep the root-level values.
            proxies[p]=new(name,collisionGroup,positions,triangles,stretch,bend,pinStrength,anchors){SolverProfile=ReadProfile(item,sharedProfile,schemaVersion)};
        }if(proxies.Sum(p=>(long)p.ReferencePositions.Length)>1_000_000)throw Invalid("Too many proxy particles");
        // Zero capsules is allowed. The name set is cleared and reused, so a capsule may share a
        // name with a proxy but not with another capsule.
        var capsuleArray=Array(root,"capsules",0,1024);var capsules=new ClothCapsuleDefinition[capsuleArray.GetArrayLength()];seen.Clear();
        for(int i=0;i<capsules.Length;i++)
        {
            // renderRadius stays 0 when absent. When present it must be positive and at least the
            // physical radius. groups takes between one entry and the number of distinct proxy
            // collision groups.
            var item=capsuleArray[i];string capsuleName=Text(item,"name");float capsuleRadius=Number(item,"radius");if(!seen.Add(capsuleName) || capsuleRadius<=0)throw Invalid("Invalid capsule name or radius");float renderRadius=0;if(item.TryGetProperty("renderRadius",out var renderRadiusValue)){renderRadius=Scalar(renderRadiusValue);if(renderRadius<=0 || renderRadius<capsuleRadius)throw Invalid("Render radius must be positive and at least the physical capsule radius");}var groupArray=Array(item,"groups",1,collisionGroups.Count);var groups=new string[groupArray.GetArrayLength()];var seenGroups=new HashSet<string>(StringComparer.Ordinal);
            for(int g=0;g<groups.Length;g++){groups[g]=String(groupArray[g]);if(!collisionGroups.Contains(groups[g])||!seenGroups.Add(groups[g]))throw Invalid("Unknown or duplicate capsule collision group");}
            // Each endpoint is either a single bone anchor or, in schema 2, a weighted influence
            // list. physicalCollision and continuousCollision default to true when omitted.
            var a=CapsuleEndpoint(Required(item,"a"),joints,schemaVersion);var b=CapsuleEndpoint(Required(item,"b"),joints,schemaVersion);
            capsules[i]=new ClothCapsuleDefinition(capsuleName,capsuleRadius,groups,a.Anchor,b.Anchor){AInfluences=a.Influences,BInfluences=b.Influences,RenderRadius=renderRadius,PhysicalCollision=OptionalBoolean(item,"physicalCollision",true),ContinuousCollision=OptionalBoolean(item,"continuousCollision",true)};
        }
        // Between 1 and 1024 bindings are allowed. The reference-equality set ensures one
        // LoadedMesh is bound by at most one entry.
        var bindingArray=Array(root,"bindings",1,1024);var bindings=new ClothMeshBinding[bindingArray.GetArrayLength()];
        var boundMeshes=new HashSet<LoadedMesh>(ReferenceEqualityComparer.Instance);
        // Each binding's byte range is recorded so that, after the loop, the ranges can be shown
        // to cover the binding file exactly.
        var byteRanges=new List<(long Start,long End)>();using var reader=new BinaryReader(bindingStream);
        for(int mapping=0;mapping<bindings.Length;mapping++)
        {
            var item=bindingArray[mapping];
            string? transferMode=item.TryGetProperty("transferMode",out var transferModeElement)?String(transferModeElement):null;
            // transferMode is optional. When it is present, only vertex-rotation-v1 is accepted.
            if(transferMode is not null and not "vertex-rotation-v1")throw Invalid("Unsupported cloth transfer mode");
            string? contactNormalMode=item.TryGetProperty("contactNormalMode",out var contactNormalModeElement)?String(contactNormalModeElement):null;
            if(contactNormalMode is not null and not "continuous-v1" and not "surface-v1")throw Invalid("Unsupported fine-contact normal mode");
            float renderClearance=item.TryGetProperty("renderClearance",out _)?Number(item,"renderClearance"):0;
            // The clearance defaults to 0 and must lie in [0, 0.05] metres.
            if(renderClearance<0 || renderClearance>0.05f)throw Invalid("Render clearance must be in [0,0.05] metres");
            string nodeName=Text(item,"nodeName");int primitiveIndex=Integer(item,"primitiveIndex");int proxyIndex=Index(Required(item,"proxyIndex"),proxies.Length);
            int vertexCount=Integer(item,"vertexCount");
            int constrainedPrefix=0;
            // interpolationSourceCount splits the records: entries below it are ordinary triangle
            // bindings and entries from it onward are interpolated from them. It requires
            // vertex-rotation-v1 and 1 ≤ prefix < vertexCount.
            if(item.TryGetProperty("interpolationSourceCount",out _))
            {
                constrainedPrefix=Integer(item,"interpolationSourceCount");
                if(transferMode!="vertex-rotation-v1" || constrainedPrefix<1 || constrainedPrefix>=vertexCount)throw Invalid("Invalid original-vertex interpolation prefix");
            }
            long offset=Long(item,"byteOffset"),byteLength=Long(item,"byteLength");
            // The range must be 40-aligned, exactly vertexCount × 40 bytes long and inside the
            // file. It is written as offset > Length − byteLength so no sum can overflow. For
            // example, in an 800-byte file a 400-byte range at offset 440 fails and one at offset
            // 400 fits.
            if(primitiveIndex<0 || vertexCount<=0 || vertexCount>6_710_886 || offset<0 || offset%BindingStride!=0 || byteLength!=(long)vertexCount*BindingStride || offset>bindingStream.Length-byteLength)throw Invalid("Binding count or byte range is invalid");
            // Exactly one mesh may match the node name and primitive index, and its source vertex
            // count must equal the declared count.
            var targets=model.Meshes.Where(m=>m.SourceNodeName==nodeName && m.PrimitiveIndex==primitiveIndex).ToArray();
            if(targets.Length!=1 || targets[0].SourceVertices==null || targets[0].SourceVertices!.Length!=vertexCount || !boundMeshes.Add(targets[0]))throw Invalid($"Mesh identity or vertex count mismatch: {nodeName}/{primitiveIndex}");
            // surface-v1 needs a triangle list whose indices all lie below vertexCount. The uint
            // cast also rejects negative indices.
            if(contactNormalMode=="surface-v1" &&
               (targets[0].SourceIndices==null || targets[0].SourceIndices!.Length%3!=0 ||
                targets[0].SourceIndices!.Any(index=>(uint)index>=(uint)vertexCount)))
                throw Invalid("Surface normals require valid render triangle indices");
            var vertices=new ClothVertexBinding[vertexCount];bindingStream.Position=offset;
            for(int entry=0;entry<vertexCount;entry++)
            {
                // Record layout in file order: a uint triangle, a barycentric vector, an
                // interpolation vector and an expected rest normal. Each vector is checked for
                // finiteness and coordinate range.
                uint triangle=reader.ReadUInt32();var barycentric=BinaryVector(reader);var interpolationBarycentric=BinaryVector(reader);var expectedNormal=BinaryVector(reader);
                // Only entries at or after a nonzero prefix are interpolation records.
                bool constrained=constrainedPrefix>0 && entry>=constrainedPrefix;
                // An interpolation record uses uint.MaxValue in place of a triangle. Its
                // interpolation vector holds three whole-number indices of earlier source
                // vertices. For example, with prefix 100, (3, 17, 99) is valid, while 100 or 2.5
                // is rejected.
                if(constrained)
                {
                    if(triangle!=uint.MaxValue ||
                        barycentric.X<0 || barycentric.Y<0 || barycentric.Z<0 ||
                        interpolationBarycentric.X<0 || interpolationBarycentric.Y<0 || interpolationBarycentric.Z<0 ||
                        interpolationBarycentric.X>=constrainedPrefix || interpolationBarycentric.Y>=constrainedPrefix ||
                        interpolationBarycentric.Z>=constrainedPrefix ||
                        interpolationBarycentric.X!=MathF.Truncate(interpolationBarycentric.X) ||
                        interpolationBarycentric.Y!=MathF.Truncate(interpolationBarycentric.Y) ||
                        interpolationBarycentric.Z!=MathF.Truncate(interpolationBarycentric.Z))throw Invalid("Invalid source interpolation record");
                }
                else if(triangle>=proxies[proxyIndex].Triangles.Length)throw Invalid("Binding triangle is out of range");
                float interpolationWeight=barycentric.X+barycentric.Y+barycentric.Z;
                // For all records, each barycentric component must lie within [−1e-4, 1.0001], the
                // three must sum to one within 0.001, and the squared length of the rest normal
                // must be within 0.002 of 1.
                if(barycentric.X<-1e-4f || barycentric.Y<-1e-4f || barycentric.Z<-1e-4f || barycentric.X>1.0001f || barycentric.Y>1.0001f || barycentric.Z>1.0001f || MathF.Abs(interpolationWeight-1)>0.001f || MathF.Abs(expectedNormal.LengthSquared()-1)>0.002f)throw Invalid("Invalid barycentric coordinates or rest normal");
                // Interpolation records keep the uint.MaxValue marker instead of a triangle index.
                // Ordinary triangles were already checked against the proxy's triangle count.
                vertices[entry]=new((int)(constrained?uint.MaxValue:triangle),barycentric,interpolationBarycentric,expectedNormal);
            }
            float[]? vertexClearance=null;
            // An optional per-vertex clearance list needs exactly one value per render vertex,
            // each within [0, 0.01] metres.
            if(item.TryGetProperty("vertexClearance",out var clearanceArray))
            {
                if(clearanceArray.ValueKind!=JsonValueKind.Array || clearanceArray.GetArrayLength()!=vertexCount)throw Invalid("Vertex clearance must contain one value per render vertex");
                vertexClearance=new float[vertexCount];
                for(int entry=0;entry<vertexCount;entry++)
                {
                    float value=Scalar(clearanceArray[entry]);
                    if(value<0 || value>0.01f)throw Invalid("Vertex clearance must be in [0,0.01] metres");
                    vertexClearance[entry]=value;
                }
            }
            // A surface transfer excludes the interpolation prefix and both clearance forms, so it
            // works only on the original render vertices with no added offset.
            ClothSurfaceFineBinding? surfaceTransfer=item.TryGetProperty("surfaceTransfer",out var surfaceTransferValue)?ClothSurfaceFineBinding.Parse(surfaceTransferValue,vertexCount):null;
            if(surfaceTransfer!=null && (constrainedPrefix!=0 || renderClearance!=0 || vertexClearance!=null))throw Invalid("Surface layer ownership uses the authenticated surface thickness and original render vertices");
            // Fixed-vertex parsing receives the decoded records, the proxy, the mode, the prefix
            // and the surface flag, so it can check itself against the binding just built.
            bool[]? fineFixedVertices=item.TryGetProperty("fineFixedVertices",out var fixedArray)
                ?ClothFineFixedVertices.Parse(fixedArray,vertices,proxies[proxyIndex],transferMode,constrainedPrefix,surfaceTransfer!=null)
                :null;
            TabardGuide? frontTabard=null;
            // A tabard guide is allowed only with controlled motion and when the root has no
            // heelGuide.
            if(item.TryGetProperty("tabardGuide",out var guideValue))
            {
                if(controlledMotion==null || root.TryGetProperty("heelGuide",out _))throw Invalid("Tabard guide requires controlled motion without a heel guide");
                frontTabard=new TabardGuide(guideValue,joints.Length,vertexCount);
            }
            ClothSkinOffset? skinOffset=null;
            // A skin offset needs controlled motion and cannot share a binding with a tabard guide
            // or coexist with a root heelGuide.
            if(item.TryGetProperty("skinOffset",out var skinOffsetValue))
            {
                if(controlledMotion==null || frontTabard!=null || root.TryGetProperty("heelGuide",out _))throw Invalid("Skin offset requires controlled motion on an independently skinned binding");
                skinOffset=new ClothSkinOffset(skinOffsetValue,joints.Length,vertexCount);
            }
            bindings[mapping]=new(targets[0],proxyIndex,vertices){TransferMode=transferMode,RenderClearance=renderClearance,VertexClearance=vertexClearance,
                InterpolationSourceCount=constrainedPrefix,ContactNormalMode=contactNormalMode,SurfaceTransfer=surfaceTransfer,FineFixedVertices=fineFixedVertices,
                FrontTabard=frontTabard,SkinOffset=skinOffset};
            byteRanges.Add((offset,offset+byteLength));
        }
        // Sorted ranges must follow on from each other starting at byte 0, with no gaps and no
        // overlaps. For example, in a 1,200-byte file, (0,400) and (400,1200) pass, but (0,400)
        // and (440,1200) leave a gap and fail.
        long expectedOffset=0;foreach(var range in byteRanges.OrderBy(r=>r.Start)){if(range.Start!=expectedOffset)throw Invalid("Binding ranges overlap or leave unclaimed bytes");expectedOffset=range.End;}
        if(expectedOffset!=bindingStream.Length)throw Invalid("Binding file has trailing unclaimed bytes");
        // The asset is built before timing and seeds are read because those steps write instance
        // state and ReadSimulationTiming walks the Proxies.
        var asset=new ClothPhysicsAsset(proxies,capsules,bindings)
        {
            Material=ReadMaterial(root),
            ControlledMotion=controlledMotion,
            SynchronizeWithBody=controlledMotion!=null
        };
        // A heel guide needs controlled motion and exactly one binding.
        if(root.TryGetProperty("heelGuide",out var heelGuideValue))
        {
            if(controlledMotion==null || bindings.Length!=1)throw Invalid("Heel guide requires one controlled panel");
            asset.RearPanelGuide=new HeelGuide(heelGuideValue,joints.Length);
        }
        // The surface loader also reports which collision group the surface backs, and that group
        // is stored for later use.
        asset.ContactSurface=ClothSurfaceReference.Load(surface,root,joints,out string? surfaceCollisionGroup);asset.SurfaceCollisionGroup=surfaceCollisionGroup;
        // For each binding, having a surfaceTransfer must match whether its proxy's group is the
        // surface group. A surface-group proxy without a transfer fails, and so does a transfer
        // elsewhere.
        foreach(var binding in bindings)
            if(((asset.ContactSurface!=null && proxies[binding.ProxyIndex].CollisionGroup==surfaceCollisionGroup)!=(binding.SurfaceTransfer!=null)))
                throw Invalid("Surface-backed cloth requires explicit fine layer ownership on every matching render mesh");
        // Read after construction so presentationMode can change SynchronizeWithBody before the
        // step rates are checked against it.
        asset.ReadSimulationTiming(root,model,schemaVersion,motionClips);
        // Seeds come last and use the model hash for context. Under snapshots they receive
        // OpenDependency, so seed files come from the same byte set as everything else.
        if(root.TryGetProperty("seedBank",out var seeds))asset.Seeds=ClothPhysicsSeeds.LoadWithContext(directory,seeds,model,proxies,Text(root,"modelSha256"),snapshots==null?null:new Func<string,Stream>(OpenDependency),motionClips,seedCache);
        return asset;
    }
    /// <summary>
    /// Properties are enumerated and counted, so a repeated clothMaterial key is rejected instead
    /// of being resolved silently by a single lookup.
    /// </summary>
    private static ClothMaterialSettings ReadMaterial(JsonElement root)
    {
        JsonElement value=new();var occurrences=0;
        foreach(var property in root.EnumerateObject())if(property.NameEquals("clothMaterial")){value=property.Value;occurrences++;}
        // With no clothMaterial the defaults are returned, and any equipmentMaterial object is
        // then neither parsed nor compared.
        if(occurrences==0)return new(1.5f,0.8f,2e-8f,3e-5f);if(occurrences!=1)throw Invalid("Duplicate clothMaterial objects");
        var material=ClothMaterialSettings.FromJsonObject(value,"Cloth material");
        // The equipment adapter intentionally emits both names with identical physical coefficients;
        // a disagreement could otherwise silently select a different material model.
        foreach(var property in root.EnumerateObject())if(property.NameEquals("equipmentMaterial"))
        {var equipment=ClothMaterialSettings.FromJsonObject(property.Value,"Equipment material");if(equipment.DampingRate!=material.DampingRate || equipment.DragRate!=material.DragRate || equipment.StretchCompliance!=material.StretchCompliance || equipment.BendCompliance!=material.BendCompliance)throw Invalid("equipmentMaterial and clothMaterial disagree");}
        return material;
    }
    /// <summary>
    /// Returns the primary anchor plus the full influence array, or null when the endpoint names a
    /// single bone.
    /// </summary>
    private static (ClothAnchorInfluence Anchor,ClothAnchorInfluence[]? Influences) CapsuleEndpoint(JsonElement endpoint,string[] joints,int schemaVersion)
    {
        // Legacy schema-one single-bone anchors remain syntactically untouched. Weighted
        // endpoints are deliberately schema-two only.
        if(!endpoint.TryGetProperty("influences",out var influenceArray))return (Anchor(endpoint,joints,false),null);
        // influences must be the object's only property, so a weighted endpoint cannot also carry
        // joint, boneName or bindPosition keys. It needs 1-64 entries.
        if(schemaVersion!=2 || endpoint.EnumerateObject().Count()!=1 || influenceArray.ValueKind!=JsonValueKind.Array || influenceArray.GetArrayLength() is <1 or >64)throw Invalid("Weighted capsule endpoint requires schemaVersion2 and1-64 exclusive influences");
        var influences=new ClothAnchorInfluence[influenceArray.GetArrayLength()];var joints2=new HashSet<int>();float total=0;
        for(int i=0;i<influences.Length;i++)
        {
            var value=Anchor(influenceArray[i],joints,true);
            if(!joints2.Add(value.Joint))throw Invalid("Duplicate capsule endpoint joint");
            influences[i]=value;total+=value.Weight;
        }
        if(MathF.Abs(total-1)>1e-3f)throw Invalid("Capsule endpoint weights must sum to one");
        // The first influence is returned as the primary anchor, while the whole weighted list
        // travels in Influences.
        return(influences[0],influences);
    }
    /// <summary>
    /// The order of the checks matters. InitializationSteps is set before initializationMode is
    /// read and checked against it, and presentationMode comes before the step rates because
    /// ReadStepHz allows 60 Hz only when SynchronizeWithBody is already true.
    /// </summary>
    private void ReadSimulationTiming(JsonElement root,LoadedModel model,int schemaVersion,IReadOnlyDictionary<string,(float Duration,bool Looping)>? motionClips=null)
    {
        if(!root.TryGetProperty("simulation",out var simulation))return;
        if(simulation.ValueKind!=JsonValueKind.Object)throw Invalid("Simulation timing must be an object");
        if(simulation.TryGetProperty("presentationMode",out var presentationMode))
        {
            if(schemaVersion!=2 || presentationMode.ValueKind!=JsonValueKind.String)throw Invalid("Presentation mode requires schemaVersion2 and a string");
            // Any value other than the two known strings throws, so a typo cannot silently keep
            // the default.
            SynchronizeWithBody=presentationMode.GetString() switch
            {
                "fixed-step"=>false,"current-pose"=>true,
                _=>throw Invalid("Unknown cloth presentation mode")
            };
        }
        if(simulation.TryGetProperty("initializationSteps",out var initializationStepsValue))
        {
            if(schemaVersion!=2 || initializationStepsValue.ValueKind!=JsonValueKind.Number ||
               !initializationStepsValue.TryGetInt32(out int initializationSteps) ||
               initializationSteps is < 0 or > 4)throw Invalid("Live initialization requires schemaVersion2 and an integer step count0-4");
            // A nonzero step count cannot be combined with recorded seeds. A count of 0 may
            // coexist with a seedBank.
            if(initializationSteps>0 && root.TryGetProperty("seedBank",out _))
                throw Invalid("Live initialization cannot be combined with recorded pose seeds");
            InitializationSteps=initializationSteps;
        }
        // Bind initialization requires zero live steps, no seedBank, and a reference that is
        // exactly pose "bind".
        if(simulation.TryGetProperty("initializationMode",out var initializationModeValue))
        {
            if(schemaVersion!=2 || initializationModeValue.ValueKind!=JsonValueKind.String ||
               initializationModeValue.GetString()!="bind-transition-v1")
                throw Invalid("Unknown live initialization mode or unsupported schema");
            if(InitializationSteps!=0 || root.TryGetProperty("seedBank",out _))
                throw Invalid("Bind initialization cannot combine other initialization steps or recorded seeds");
            // Acceptance is deliberately restricted to the exact bind demonstration. This avoids a
            // viewer parameter turning an ordinary motion clip into an arbitrary first-frame loader.
            if(!root.TryGetProperty("reference",out var referenceValue) ||
               referenceValue.ValueKind!=JsonValueKind.Object ||
               !referenceValue.TryGetProperty("pose",out var pose) ||
               pose.ValueKind!=JsonValueKind.String || pose.GetString()!="bind")
                throw Invalid("Bind initialization requires the authored bind reference");
            // Each particle's weighted anchor bind positions must reproduce its reference position
            // within 1e-5 m (squared 1e-10). For example, a weighted sum of (0, 1, 0) against a
            // reference of (0, 1.00002, 0) gives a squared distance of 4e-10 and is rejected.
            foreach(var proxy in Proxies)
                for(int particle=0;particle<proxy.ReferencePositions.Length;particle++)
                {
                    var barycentric=Vector3.Zero;
                    foreach(var influence in proxy.Anchors[particle])barycentric+=influence.BindPosition*influence.Weight;
                    if(Vector3.DistanceSquared(barycentric,proxy.ReferencePositions[particle])>1e-10f)
                        throw Invalid("Bind initialization anchor differs from its reference position");
                }
            InitializeFromBindPose=true;
        }
        // Each key must name a known clip, taken from motionClips when supplied and otherwise from
        // the model's animations. The value must be a finite scale in [0,1], and TryAdd rejects
        // repeated names.
        if(simulation.TryGetProperty("actionRootInertia",out var inertiaOverrides))
        {
            if(schemaVersion!=2 || inertiaOverrides.ValueKind!=JsonValueKind.Object)
                throw Invalid("Action root inertia requires schemaVersion2 and an object");
            foreach(var action in inertiaOverrides.EnumerateObject())
            {
                if((motionClips!=null?motionClips.ContainsKey(action.Name):
                    model.Animations.Any(a=>a.Name==action.Name)) &&
                   action.Value.TryGetSingle(out float scale) && float.IsFinite(scale) &&
                   scale>=0 && scale<=1 && _actionRootInertia.TryAdd(action.Name,scale))continue;
                throw Invalid("Action root inertia must name a motion clip and use a finite scale0-1");
            }
        }
        // Per-clip strain limits cannot use the 0/0 disabled form that a solver profile allows:
        // ratio must be 1-2 and passes 1-64.
        if(simulation.TryGetProperty("actionStrainLimits",out var strainOverrides))
        {
            if(schemaVersion!=2 || strainOverrides.ValueKind!=JsonValueKind.Object)throw Invalid("Action strain limits require schemaVersion2 and an object");
            foreach(var action in strainOverrides.EnumerateObject())
            {
                if(!(motionClips!=null?motionClips.ContainsKey(action.Name):model.Animations.Any(a=>a.Name==action.Name)) || action.Value.ValueKind!=JsonValueKind.Object)throw Invalid("Unknown action strain limit");
                float ratio=Number(action.Value,"ratio");int passes=Integer(action.Value,"passes");
                if(ratio is<1 or>2 || passes is<1 or>64 || !_actionStrainLimits.TryAdd(action.Name,(ratio,passes)))throw Invalid("Action strain limit requires ratio1-2 and passes1-64");
            }
        }
        // The global rate is validated against SynchronizeWithBody as it stands after
        // presentationMode has been read.
        if(simulation.TryGetProperty("fixedStepHz",out var stepHz))FixedStepHz=ReadStepHz(stepHz);
        // actionFixedStepHz is not gated on schema 2. Every key must name a known clip and appear
        // once, and each value follows the same rate rule as the global rate.
        if(!simulation.TryGetProperty("actionFixedStepHz",out var overrides))return;
        if(overrides.ValueKind!=JsonValueKind.Object)throw Invalid("Action simulation frequencies must be an object");
        foreach(var action in overrides.EnumerateObject())
            if(!(motionClips!=null?motionClips.ContainsKey(action.Name):model.Animations.Any(a=>a.Name==action.Name)) || !_actionFixedStepHz.TryAdd(action.Name,ReadStepHz(action.Value)))throw Invalid("Unknown or duplicate action simulation frequency");
    }
    /// <summary>
    /// With no solverProfile the inherited profile is returned unchanged. Otherwise each field
    /// falls back to the inherited value when omitted; for example, inheriting ratio 1.1 and 8
    /// passes and overriding only passes to 16 gives ratio 1.1 with 16 passes.
    /// </summary>
    private static ClothSolverProfile ReadProfile(JsonElement owner,ClothSolverProfile inherited,int schemaVersion)
    {
        if(!owner.TryGetProperty("solverProfile",out var profile))return inherited;
        if(profile.ValueKind!=JsonValueKind.Object)throw Invalid("Solver profile must be an object");
        bool hasRatio=profile.TryGetProperty("strainLimitRatio",out _);
        bool hasPasses=profile.TryGetProperty("strainLimitPasses",out _);
        // Keep shipping v1 payloads structurally separate: silently treating an unknown key as “off”
        // would make a malformed future manifest indistinguishable from the intended baseline.
        if(schemaVersion==1 && (hasRatio || hasPasses ||
           profile.TryGetProperty("edgeCapsuleCollision",out _) ||
           profile.TryGetProperty("edgeCapsuleUnion",out _) ||
           profile.TryGetProperty("allowEmbeddedAnchors",out _) ||
           profile.TryGetProperty("bendModel",out _) ||
           profile.TryGetProperty("materialSweepsPerContact",out _)))throw Invalid("Material strain fields require cloth physics schemaVersion 2");
        float ratio=hasRatio?Number(profile,"strainLimitRatio"):inherited.StrainLimitRatio;
        int passes=hasPasses?Integer(profile,"strainLimitPasses"):inherited.StrainLimitPasses;
        // The number of material sweeps per contact, inherited or given, must be 1-16.
        int materialSweeps=profile.TryGetProperty("materialSweepsPerContact",out _)?
            Integer(profile,"materialSweepsPerContact"):inherited.MaterialSweepsPerContact;
        if(materialSweeps is <1 or >16)throw Invalid("Material sweeps per contact must be1-16");
        // The pair 0/0 turns the strain phase off. Any other combination is checked, so ratio 0
        // with 4 passes is rejected.
        if(ratio!=0 || passes!=0)
        {
            if(ratio is<1 or>2 || passes is<1 or>64)throw Invalid("Material strain limit must be disabled (0/0) or ratio [1,2] with 1-64 passes");
        }
        bool edgeCapsuleCollision=OptionalBoolean(profile,"edgeCapsuleCollision",inherited.EdgeCapsuleCollision);
        // The material phase establishes the proxy-edge inventory consumed by the pair sweep.
        if(edgeCapsuleCollision && passes==0)throw Invalid("Edge capsule collision requires the bounded material strain phase");
        // Iterations must be 4-32, the envelope scale positive and the maximum envelope distance
        // at least 0.025.
        int maximumIterations=profile.TryGetProperty("maximumIterations",out _)?Integer(profile,"maximumIterations"):inherited.MaximumIterations;
        float envelopeScale=profile.TryGetProperty("envelopeScale",out _)?Number(profile,"envelopeScale"):inherited.EnvelopeScale;
        float envelopeMaxDistance=profile.TryGetProperty("envelopeMaxDistance",out _)?Number(profile,"envelopeMaxDistance"):inherited.EnvelopeMaxDistance;
        if(maximumIterations<4 || maximumIterations>32 || envelopeScale<=0 || envelopeMaxDistance<0.025f)throw Invalid("Invalid solver profile limits");
        return new()
        {
            // Every omitted setting deliberately retains the exact inherited/default behavior.
            MaximumIterations=maximumIterations,EnvelopeScale=envelopeScale,
            EnvelopeMaxDistance=envelopeMaxDistance,MaterialSweepsPerContact=materialSweeps,BendModel=ReadBendModel(profile,inherited.BendModel),
            StrainLimitRatio=ratio,StrainLimitPasses=passes,EdgeCapsuleCollision=edgeCapsuleCollision,
            AllowEmbeddedAnchors=OptionalBoolean(profile,"allowEmbeddedAnchors",inherited.AllowEmbeddedAnchors),
            EdgeCapsuleUnion=OptionalBoolean(profile,"edgeCapsuleUnion",inherited.EdgeCapsuleUnion),
            FloorCollision=OptionalBoolean(profile,"floorCollision",inherited.FloorCollision),
            FineFloorCollision=OptionalBoolean(profile,"fineFloorCollision",inherited.FineFloorCollision)
        };
    }
    /// <summary>
    /// An absent bendModel keeps the fallback. Only the two listed strings are accepted, and a
    /// non-string value is rejected.
    /// </summary>
    private static ClothBendModel ReadBendModel(JsonElement owner,ClothBendModel fallback)
    {
        if(!owner.TryGetProperty("bendModel",out var value))return fallback;
        if(value.ValueKind!=JsonValueKind.String)throw Invalid("Bend model must be a string");
        return value.GetString() switch
        {
            "opposite-distance"=>ClothBendModel.OppositeDistance,
            "signed-dihedral-normalized"=>ClothBendModel.SignedDihedralNormalized,
            _=>throw Invalid("Unsupported bend model")
        };
    }
    /// <summary>
    /// An absent key gives the fallback. A present key must be a JSON true or false, so the string
    /// "true" is rejected.
    /// </summary>
    private static bool OptionalBoolean(JsonElement owner,string name,bool fallback)
    {
        if(!owner.TryGetProperty(name,out var value))return fallback;
        if(value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))throw Invalid("Invalid "+name+" boolean");
        return value.GetBoolean();
    }
    /// <summary>
    /// The joint index must be in range and boneName must equal that joint's name. The two fields
    /// are stored redundantly so each can check the other.
    /// </summary>
    private static ClothAnchorInfluence Anchor(JsonElement item,string[] joints,bool requireWeight)
    {
        int joint=Index(Required(item,"joint"),joints.Length);if(Text(item,"boneName")!=joints[joint])throw Invalid("Anchor joint and bone name disagree");
        // Schema-one anchors are implicit complete influences. Requiring an explicit one-valued weight
        // for every edited asset would make the safety contract depend on formatting rather than content.
        float weight=requireWeight || item.TryGetProperty("weight",out _)?Number(item,"weight"):1;
        // The weight must lie in (0,1]. When it is omitted and not required it is 1, so a
        // single-bone anchor carries the full influence.
        if(weight<=0 || weight>1)throw Invalid("Anchor weight must be positive and at most one");
        return new(joint,weight,Vector(Required(item,"bindPosition")));
    }
    /// <summary>
    /// The path must be relative, contain no colon, and have no empty, "." or ".." segments, so
    /// "a//b" is rejected. The combined full path must then lie under the directory, compared
    /// case-insensitively.
    /// </summary>
    private static string BoundedPath(string directory,string relative)
    {
        if(string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':'))throw Invalid("Asset path must be relative");
        var segments=relative.Replace('\\','/').Split('/');if(segments.Any(p=>p.Length==0 || p=="." || p==".."))throw Invalid("Asset path may not traverse directories");
        // Appending the separator makes the prefix test compare whole folder names, so a sibling
        // such as "models2" does not match a directory "models".
        var combined=Path.GetFullPath(Path.Combine(directory,relative));if(!combined.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory))+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw Invalid("Asset path escapes model directory");
        string current=directory;
        // Each segment is checked for a reparse point. Segments that do not exist yet are skipped,
        // so a missing file passes here and fails later when it is opened.
        foreach(var segment in segments)try{current=Path.Combine(current,segment);if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw Invalid("Asset path may not follow links");}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}
        return combined;
    }
    private static void VerifyHash(string path,string expected)
    {using var stream=ContentFile.OpenRead(path)??throw Invalid("Missing cloth dependency: "+Path.GetFileName(path));VerifyHash(stream,expected,Path.GetFileName(path));}
    /// <summary>
    /// The expected hash must be 64 hex digits. It is compared case-insensitively with the
    /// uppercase hex digest of the stream, read from its current position.
    /// </summary>
    private static void VerifyHash(Stream stream,string expected,string label)
    {if(expected.Length!=64 || expected.Any(c=>!Uri.IsHexDigit(c)))throw Invalid("Invalid SHA256 for "+label);if(!string.Equals(Convert.ToHexString(SHA256.HashData(stream)),expected,StringComparison.OrdinalIgnoreCase))throw Invalid("SHA256 mismatch for "+label);}
    /// <summary>
    /// A non-object owner is reported the same way as a missing property.
    /// </summary>
    private static JsonElement Required(JsonElement item,string name){if(item.ValueKind!=JsonValueKind.Object || !item.TryGetProperty(name,out var value))throw Invalid("Missing "+name);return value;}
    /// <summary>
    /// Both bounds are inclusive, so passing the same value for min and max requires an exact
    /// length.
    /// </summary>
    private static JsonElement Array(JsonElement item,string name,int min,int max){var value=Required(item,name);if(value.ValueKind!=JsonValueKind.Array || value.GetArrayLength()<min || value.GetArrayLength()>max)throw Invalid("Invalid "+name+" array length");return value;}
    private static string Text(JsonElement item,string name)=>String(Required(item,name));
    /// <summary>
    /// Strings must be non-blank and at most 1,024 characters long.
    /// </summary>
    private static string String(JsonElement item){if(item.ValueKind!=JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()) || item.GetString()!.Length>1024)throw Invalid("Expected bounded nonempty string");return item.GetString()!;}
    /// <summary>
    /// The checked cast turns values outside int range into OverflowException, which Load rewraps.
    /// </summary>
    private static int Integer(JsonElement item,string name)=>checked((int)Long(item,name));
    /// <summary>
    /// Values that are not integers, such as 2.5, or that do not fit in a long are rejected.
    /// </summary>
    private static long Long(JsonElement item,string name){var value=Required(item,name);if(value.ValueKind!=JsonValueKind.Number || !value.TryGetInt64(out long integer))throw Invalid("Expected integer "+name);return integer;}
    /// <summary>
    /// The valid range is [0, count). For example, with count 3, indices 0-2 pass and 3 fails.
    /// </summary>
    private static int Index(JsonElement item,int count){if(item.ValueKind!=JsonValueKind.Number || !item.TryGetInt32(out int index) || index<0 || index>=count)throw Invalid("Index is out of range");return index;}
    private static float Number(JsonElement item,string name)=>Scalar(Required(item,name));
    /// <summary>
    /// The IsFinite check rejects any value that arrives as infinity or NaN.
    /// </summary>
    private static float Scalar(JsonElement item){if(item.ValueKind!=JsonValueKind.Number || !item.TryGetSingle(out float value) || !float.IsFinite(value))throw Invalid("Expected finite floating point value");return value;}
    /// <summary>
    /// Components are checked one at a time by Scalar, and the whole vector by CheckedVector.
    /// </summary>
    private static Vector3 Vector(JsonElement item){if(item.ValueKind!=JsonValueKind.Array || item.GetArrayLength()!=3)throw Invalid("Expected vec3");return CheckedVector(new(Scalar(item[0]),Scalar(item[1]),Scalar(item[2])));}
    /// <summary>
    /// Reads 12 bytes as three little-endian singles, then applies the same range check as the JSON
    /// vectors.
    /// </summary>
    private static Vector3 BinaryVector(BinaryReader reader)=>CheckedVector(new(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()));
    /// <summary>
    /// Every component must be finite and within ±1,000,000.
    /// </summary>
    private static Vector3 CheckedVector(Vector3 value)
    {if(!float.IsFinite(value.X)||!float.IsFinite(value.Y)||!float.IsFinite(value.Z)||MathF.Abs(value.X)>1_000_000||MathF.Abs(value.Y)>1_000_000||MathF.Abs(value.Z)>1_000_000)throw Invalid("Vector is nonfinite or outside supported coordinates");return value;}
    /// <summary>
    /// The prefix marks every validation message as coming from this loader.
    /// </summary>
    private static InvalidDataException Invalid(string message)=>new("Cloth physics: "+message);
    private int ReadStepHz(JsonElement value)
    {
        // 120, 240 and 480 Hz are always accepted, and 60 Hz only when SynchronizeWithBody is true
        // at the time of the call. For example, 60 passes under current-pose but fails under
        // fixed-step.
        if(!value.TryGetInt32(out var hz) || (hz is not (120 or 240 or 480) && (!SynchronizeWithBody || hz!=60)))throw Invalid("Simulation frequency must be 120, 240 or 480 Hz; current-pose also supports60Hz");
        return hz;
    }
}
