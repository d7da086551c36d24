/*
 * Loads an optional JSON sidecar for a modern skeletal model and turns it into per-mesh hair and
 * breast surface bindings. TryAttach locates the sidecar, checks its size and SHA-256 when the
 * manifest lists it, and picks the model hash. It then calls Attach, which checks the schema
 * strictly and registers the result. Attach throws InvalidDataException through Bad, while
 * TryAttach logs the listed exception types and drops the sidecar. The per-model asset lives in a
 * weak table that For reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Game.Rendering.Hair;
using RenraDex.Game.Rendering.ModernAssets;
using Microsoft.Xna.Framework;namespace RenraDex.Game.Rendering.SecondaryMotion;
internal sealed class SurfaceMotionAsset
{
    /// <summary>
    /// This 1 MiB cap applies both to the bounded read and to Attach's own check.
    /// </summary>
    internal const int MaximumBytes=1024*1024;
    internal readonly Dictionary<LoadedMesh,HairMotionInstance.Asset> Bindings=new();
    internal string BreastProfile{get;private set;}
    internal string BreastContract{get;private set;}
    /// <summary>
    /// The weak table holds at most one asset per model and does not keep the model alive.
    /// </summary>
    private static readonly ConditionalWeakTable<LoadedModel,SurfaceMotionAsset> Models=new();
    internal static SurfaceMotionAsset For(LoadedModel model)=>Models.TryGetValue(model,out var asset)?asset:null;
    internal static void TryAttach(LoadedModel model,string path)
    {
        if(Models.TryGetValue(model,out _))return;
        // For example, "a.glb" becomes "a.secondarymotion.json" beside it.
        string sidecar=Path.ChangeExtension(path,".secondarymotion.json");
        try
        {
            // SingleOrDefault throws InvalidOperationException when two dependencies share the
            // name, and TryAttach catches that exception.
            var companion=model.ModernManifest?.Dependencies.SingleOrDefault(f=>f.Path==Path.GetFileName(sidecar));
            // Loading goes ahead only when the manifest lists the sidecar or the policy vouches
            // for it.
            if(companion is null&&!ModernRenderPolicy.HasVerifiedCompanionSecondaryMotion(model))return;
            if(!ContentFile.Exists(sidecar))return;
            using var companionStream=ContentFile.OpenReadBounded(sidecar,MaximumBytes)??throw new InvalidDataException("Missing secondary motion.");
            using var stream=new MemoryStream();companionStream.CopyTo(stream);
            byte[] bytes=stream.ToArray();
            // A listed companion must match the manifest's byte count and its hex hash, compared
            // without regard to case.
            if(bytes.Length>MaximumBytes||(companion!=null&&(bytes.Length!=companion.Bytes||!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).Equals(companion.Sha256,StringComparison.OrdinalIgnoreCase))))throw new InvalidDataException("Secondary motion dependency identity differs.");
            // The source hash comes from the manifest's model entry when a manifest exists.
            // Otherwise the model file itself is hashed. Attach compares this hash with
            // modelSha256.
            string source;var manifest=model.ModernManifest;if(manifest!=null)source=manifest.Model.Sha256;else{using var sourceStream=ContentFile.OpenRead(path)??throw new InvalidDataException("Missing motion source.");source=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(sourceStream));}Attach(model,bytes,source);
        }
        catch(Exception ex)when(ex is IOException or InvalidDataException or JsonException or ArgumentException or OverflowException or InvalidOperationException or FormatException or KeyNotFoundException){LogFile.Write("[SECONDARY-MOTION] Optional binding rejected: "+ex.Message);}
    }
    internal static void Attach(LoadedModel model,ReadOnlySpan<byte> bytes,string sourceHash)
    {
        // The model must be a modern format with a skeleton, and the input must hold 1 byte to 1
        // MiB.
        if(bytes.Length<=0||bytes.Length>MaximumBytes||model.SourceFormat!=ModelSourceFormat.Modern||model.Skeleton==null)throw new InvalidDataException("Secondary motion requires a bounded modern skeletal model.");
        // Fields requires exactly these five top-level keys. "breast" must be present but may be
        // null.
        using var document=JsonDocument.Parse(bytes.ToArray(),new JsonDocumentOptions{MaxDepth=16});var root=document.RootElement;Fields(root,"format","schemaVersion","modelSha256","hair","breast");
        if(Text(root,"format")!="forge-secondary-motion"||root.GetProperty("schemaVersion").GetInt32()!=1||!Text(root,"modelSha256").Equals(sourceHash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Secondary motion schema/source hash differs.");
        var asset=new SurfaceMotionAsset();var hair=root.GetProperty("hair");if(hair.ValueKind!=JsonValueKind.Array||hair.GetArrayLength()>8)throw Bad("Hair primitive count exceeds budget.");
        foreach(var item in hair.EnumerateArray())
        {
            Fields(item,"node","primitive","headJoint","spineJoint","headMin","headMax","rootY");var mesh=Mesh(model,item);int head=Joint(model,Text(item,"headJoint")),spine=Joint(model,Text(item,"spineJoint"));
            var min=Vector(item.GetProperty("headMin"));var max=Vector(item.GetProperty("headMax"));float rootY=Number(item.GetProperty("rootY"));
            // The bounds must grow on every axis, and the diagonal must be 0.05 to 0.8 long. For
            // example, min (0,0,0) and max (0.2,0.3,0.2) give a diagonal of about 0.41, which
            // passes. rootY must lie in the Y range.
            if(max.X<=min.X||max.Y<=min.Y||max.Z<=min.Z||(max-min).Length()<0.05f||(max-min).Length()>0.8f||rootY<min.Y||rootY>max.Y)throw Bad("Invalid authored scalp bounds.");
            var binding=HairMotionInstance.BuildExplicitAsset(model,mesh,head,spine,min,max,rootY);if(binding==null||!asset.Bindings.TryAdd(mesh,binding))throw Bad("Hair has no safe root/free binding or is duplicated.");
        }
        var breast=root.GetProperty("breast");
        if(breast.ValueKind is not JsonValueKind.Null)
        {
            Fields(breast,"profile","spineJoint","centers","maximumDisplacement","meshes");string profile=Text(breast,"profile");if(profile.Length>128)throw Bad("Proxy profile is too long.");
            asset.BreastProfile=profile;int spine=Joint(model,Text(breast,"spineJoint"));var centers=breast.GetProperty("centers");if(centers.GetArrayLength()!=2)throw Bad("Exactly two authored breast centres are required.");
            var c=centers.EnumerateArray().Select(Vector).ToArray();float max=Number(breast.GetProperty("maximumDisplacement"));if(max is<=0 or>0.006f||Vector3.Distance(c[0],c[1])is<0.02f or>0.4f)throw Bad("Invalid surface proxy envelope.");
            // The contract is the profile, the joint name, and the six centre coordinates plus the
            // maximum, written in round-trip format.
            asset.BreastContract=profile+"|"+Text(breast,"spineJoint")+"|"+string.Join(",",c.SelectMany(v=>new[]{v.X,v.Y,v.Z}).Append(max).Select(f=>f.ToString("R",CultureInfo.InvariantCulture)));
            var items=breast.GetProperty("meshes");int count=items.GetArrayLength();if(count<1||count>16)throw Bad("Invalid breast primitive count.");
            foreach(var item in items.EnumerateArray())
            {
                Fields(item,"node","primitive","vertexCount","bindings");var mesh=Mesh(model,item);int n=mesh.SourceVertices.Length;if(item.GetProperty("vertexCount").GetInt32()!=n)throw Bad("Authored surface vertex count differs.");
                // Each vertex takes 20 bytes. The checked multiply raises OverflowException, which
                // TryAttach catches.
                byte[] raw=Convert.FromBase64String(Text(item,"bindings"));if(raw.Length!=checked(n*20))throw Bad("Authored surface binding length differs.");
                var bindings=new HairMotionInstance.Binding[n];var grads=new Vector3[n];int free=0;
                for(int i=0;i<n;i++)
                {
                    // Each vertex record is little-endian: an int32 side, a float weight, then
                    // three floats of gradient.
                    var raw4=raw.AsSpan(i*20,20);int side=System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(raw4);float weight=System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(raw4[4..]),bx=System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(raw4[8..]),by=System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(raw4[12..]),bz=System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(raw4[16..]);var gradient=new Vector3(bx,by,bz);
                    // A vertex with zero weight is pinned, so it must carry a zero gradient.
                    if(side is<0 or>1||!float.IsFinite(weight)||weight is<0 or>1||!HairGuideSolver.Finite(gradient)||gradient.Length()>100||weight==0&&gradient!=Vector3.Zero)throw Bad("Invalid authored surface weight/gradient.");
                    // The side value fills all four index slots, and weight is the only nonzero
                    // blend value.
                    if(weight>0)free++;bindings[i]=new(side,side,side,side,0,0,weight,0,0);grads[i]=gradient;
                }
                // For example, a mesh with 100 vertices where every weight is zero is rejected,
                // because it has no free vertex.
                if(free==0||free==n)throw Bad("Surface deformation requires free and pinned vertices.");
                // The spine joint serves as both head and spine, and the head bounds are left at
                // default.
                var breastAsset=new HairMotionInstance.Asset{Mesh=mesh,Bindings=bindings,Gradients=grads,GuideVertices=new int[32],Skin=new CompiledSkinInfluences(mesh.FullSkinInfluences,model.Skeleton.Bones.Count),HeadJoint=spine,SpineJoint=spine,HeadMin=default,HeadMax=default,PinnedCount=n-free,ProxyCenters=c,MaximumDisplacement=max,BreastProfile=profile};
                // A primitive already claimed by hair cannot also carry a breast binding.
                if(!asset.Bindings.TryAdd(mesh,breastAsset))throw Bad("Hair/breast may not own the same primitive.");
            }
        }
        // The asset enters the table before any binding is registered, so a rejected sidecar
        // registers nothing.
        if(asset.Bindings.Count==0)throw Bad("Empty secondary motion declaration.");if(Models.TryGetValue(model,out _))throw Bad("Secondary motion already attached.");Models.Add(model,asset);
        foreach(var binding in asset.Bindings.Values)HairMotionInstance.RegisterExplicitAsset(binding);
    }
    private static LoadedMesh Mesh(LoadedModel model,JsonElement item)
    {
        string node=Text(item,"node");int primitive=item.GetProperty("primitive").GetInt32();var candidates=model.Meshes.Where(m=>m.SourceNodeName==node&&m.PrimitiveIndex==primitive).ToArray();
        // The node name and primitive index must match exactly one mesh, and that mesh needs
        // vertices, indices, skin influences and no active vertex cache.
        if(candidates.Length!=1||candidates[0].SourceVertices==null||candidates[0].SourceVertices.Length==0||candidates[0].SourceIndices==null||candidates[0].SourceIndices.Length==0||candidates[0].FullSkinInfluences==null||candidates[0].VertexCacheActive)throw Bad("Unknown, cached or unskinned secondary motion primitive.");return candidates[0];
    }
    /// <summary>
    /// Takes the first bone whose name matches exactly.
    /// </summary>
    private static int Joint(LoadedModel model,string name){int index=model.Skeleton.Bones.FindIndex(b=>b.Name==name);return index<0?throw Bad("Missing explicit secondary motion joint."):index;}
    /// <summary>
    /// Values that are too large to fit become non-finite, and they are rejected here.
    /// </summary>
    private static float Number(JsonElement value){float f=value.GetSingle();return float.IsFinite(f)?f:throw Bad("Nonfinite secondary motion value.");}
    private static Vector3 Vector(JsonElement value){if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()!=3)throw Bad("Invalid secondary motion vector.");return new(Number(value[0]),Number(value[1]),Number(value[2]));}
    /// <summary>
    /// A JSON null gives a null string, and it is rejected the same way as an empty one.
    /// </summary>
    private static string Text(JsonElement item,string field){string value=item.GetProperty(field).GetString();return string.IsNullOrEmpty(value)?throw Bad("Missing secondary motion text."):value;}
    private static void Fields(JsonElement item,params string[] names)
    {
        // The object's keys must be exactly the names given, each appearing once.
        if(item.ValueKind!=JsonValueKind.Object)throw Bad("Expected secondary motion object.");var seen=new HashSet<string>(StringComparer.Ordinal);foreach(var property in item.EnumerateObject())if(!names.Contains(property.Name)||!seen.Add(property.Name))throw Bad("Unknown/duplicate secondary motion field.");if(seen.Count!=names.Length)throw Bad("Missing secondary motion field.");
    }
    private static InvalidDataException Bad(string message)=>new(message);
}
