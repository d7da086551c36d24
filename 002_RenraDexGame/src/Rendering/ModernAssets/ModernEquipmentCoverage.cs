/*
 * Checks that coverage data, which lists triangles on body and equipment meshes for each LOD,
 * matches the real geometry, then turns the selected equipment into per-mesh sets of triangles to
 * hide. Body coverage is read from a manifest dependency that is checked for size and SHA-256,
 * bound to one wardrobe assembly after profile, rig and region checks, and cached per assembly
 * instance. The equipment coverage constructor checks every package's regions, and Resolve then
 * merges all hides for one LOD.
 */
using RenraDex.Core.Modern;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace RenraDex.Game.Rendering.ModernAssets;
public sealed class ModernBodyCoverage
{
 /// <summary>
 /// Entries live as long as their assembly; wrapping the result in Cache also stores a null result,
 /// so a body with no coverage file is not searched again.
 /// </summary>
 static readonly ConditionalWeakTable<ModernWardrobeAssembly,Cache> Cached=new();
 public ModernWardrobeAssembly Body{get;}
 public ModernBodyCoverageDefinition Definition{get;}
 ModernBodyCoverage(ModernWardrobeAssembly body,ModernBodyCoverageDefinition definition)
 {Body=body;Definition=definition;}
 public static ModernBodyCoverage Bind(ModernWardrobeAssembly body,ModernBodyCoverageDefinition definition)
 {
  // Both the profile and the rig must match before any region is checked.
  if(definition.BodyProfile!=body.Definition.BodyProfile||definition.RigSignature!=body.Definition.RigSignature)throw new InvalidDataException("Body coverage profile/rig mismatch.");
  // Maps are built for LOD 0 plus every LOD key, so keys {1,2} give levels 0, 1 and 2; a selector
  // repeated within one LOD makes ToDictionary throw.
  var maps=new[]{0}.Concat(body.Model.LodMeshes.Keys).Distinct().ToDictionary(l=>l,l=>(IReadOnlyDictionary<ModernPrimitiveSelector,LoadedMesh>)body.Select(Array.Empty<string>(),l).SkinnedMeshes.ToDictionary(m=>new ModernPrimitiveSelector(m.SourceNodeName,m.PrimitiveIndex)));
  ModernEquipmentCoverage.ValidateRegions(definition.Regions,maps);
  return new(body,definition);
 }
 /// <summary>
 /// The first call for an assembly reads and binds its coverage file; later calls return that
 /// result, which is null when there is no file.
 /// </summary>
 internal static ModernBodyCoverage Load(ModernWardrobeAssembly body)=>Cached.GetValue(body,b=>new(Read(b))).Value;
 static ModernBodyCoverage Read(ModernWardrobeAssembly body)
 {
  var file=body.Model.ModernManifest.Dependencies.SingleOrDefault(f=>f.Path=="model.coverage.json");
  if(file==null)return null;
  // The declared size must be between 1 and 1048576 bytes.
  if(file.Bytes<=0||file.Bytes>1048576)throw new InvalidDataException("Body coverage size exceeds bounds.");
  var root=Path.GetDirectoryName(Path.GetFullPath(body.Model.SourcePath));
  using var s=RenraDex.Core.Content.ContentFile.OpenReadBounded(Path.Combine(root,file.Path),file.Bytes)??throw new InvalidDataException("Missing body coverage.");
  if(!s.CanSeek||s.Length!=file.Bytes)throw new InvalidDataException("Body coverage length mismatch.");
  // The stream must end right after the declared bytes, and the hex SHA-256 is compared with the
  // manifest value without regard to case.
  var b=new byte[(int)file.Bytes];s.ReadExactly(b);if(s.ReadByte()!=-1||s.Length!=file.Bytes||!Convert.ToHexString(SHA256.HashData(b)).Equals(file.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Body coverage hash mismatch.");
  return Bind(body,ModernBodyCoverageDefinition.Parse(b));
 }
 sealed record Cache(ModernBodyCoverage Value);
}
internal sealed class ModernEquipmentCoverage
{
 readonly ModernBodyCoverage _body;
 readonly IReadOnlyDictionary<int,Dictionary<ModernPrimitiveSelector,LoadedMesh>> _bodyMeshes;
 public ModernEquipmentCoverage(
  ModernWardrobeAssembly body,
  IEnumerable<ModernEquipmentPackage> packages,
  IReadOnlyDictionary<int,Dictionary<ModernPrimitiveSelector,LoadedMesh>> bodyMeshes,
  ModernBodyCoverage coverage)
 {_body=coverage??ModernBodyCoverage.Load(body);_bodyMeshes=bodyMeshes;
  // Coverage passed in by the caller must belong to this exact assembly instance.
  if(_body!=null&&!ReferenceEquals(_body.Body,body))throw new InvalidDataException("Coverage belongs to another body instance.");
  // Each component's regions are checked against the LOD maps of its own package.
  foreach(var p in packages)foreach(var c in p.Variant.Components)ValidateRegions(c.Coverage.Regions,p.MeshesByLod);
 }
 internal static void ValidateRegions(IReadOnlyList<ModernSurfaceRegion> regions,IReadOnlyDictionary<int,IReadOnlyDictionary<ModernPrimitiveSelector,LoadedMesh>> maps)
 {
  var hash=new Dictionary<LoadedMesh,string>();
  foreach(var r in regions)
  {
   // Each region must list exactly the LOD levels in the geometry; a missing or extra level
   // throws.
   if(!maps.Keys.ToHashSet().SetEquals(r.Lods.Select(l=>l.Level)))throw new InvalidDataException("Coverage LOD set differs from actual geometry.");
   foreach(var l in r.Lods)foreach(var m in l.Meshes)
   {
    if(!maps[l.Level].TryGetValue(m.Selector,out var mesh))throw new InvalidDataException("Coverage selector is absent from geometry.");
    // Each mesh's topology hash is computed once and reused across regions.
    if(!hash.TryGetValue(mesh,out var value)){value=ModernCoverageMeshView.TopologyHash(mesh);hash.Add(mesh,value);}
    // Triangle indices must be below SourceIndices.Length/3, so 300 indices allow triangles 0 to
    // 99.
    if(value!=m.TopologySha256||m.Triangles.Any(t=>t>=mesh.SourceIndices.Length/3))throw new InvalidDataException("Coverage topology hash or triangle range mismatch.");
   }
  }
 }
 /// <summary>
 /// Returns, for one LOD, each mesh mapped to the triangle indices hidden by the selected
 /// equipment.
 /// </summary>
 public Dictionary<LoadedMesh,HashSet<int>> Resolve(IReadOnlyList<ModernEquipmentPackage> selected,int lod)
 {
  var result=new Dictionary<LoadedMesh,HashSet<int>>();
  void Add(LoadedMesh mesh,IEnumerable<int> triangles)
  {if(!result.TryGetValue(mesh,out var set))result.Add(mesh,set=new());set.UnionWith(triangles);}
  void Hide(IReadOnlyList<ModernSurfaceRegion> regions,string id,IReadOnlyDictionary<ModernPrimitiveSelector,LoadedMesh> meshes)
  {
   // The id must match exactly one region, and that region must have exactly one entry for this
   // LOD.
   var lodView=(regions.SingleOrDefault(r=>r.Id==id)??throw new InvalidDataException("No exact coverage region: "+id)).Lods.Single(l=>l.Level==lod);
   foreach(var m in lodView.Meshes)Add(meshes[m.Selector],m.Triangles);
  }
  var owned=selected.SelectMany(p=>p.Variant.Components.Select(c=>(p,c))).ToArray();
  foreach(var owner in owned)
  {
   var c=owner.c.Coverage;
   // HideHair hides every triangle of every other selected component whose surface is "hair".
   if(c.HideHair)foreach(var t in owned.Where(t=>t.c.Coverage.Surface=="hair"&&!ReferenceEquals(t.c,owner.c)))foreach(var selector in t.c.Meshes)
   {var mesh=t.p.MeshesByLod[lod][selector];Add(mesh,Enumerable.Range(0,mesh.SourceIndices.Length/3));}
   // "body" hides use the body's regions and meshes; any other surface name hides that region on
   // each other component with that surface, and does nothing if there is none.
   foreach(var hide in c.Hides)
   if(hide.Surface=="body"){if(_body==null)throw new InvalidDataException("Selected equipment requires undeclared body coverage.");Hide(_body.Definition.Regions,hide.Region,_bodyMeshes[lod]);}
   else foreach(var target in owned.Where(t=>t.c.Coverage.Surface==hide.Surface&&!ReferenceEquals(t.c,owner.c)))
    Hide(target.c.Coverage.Regions,hide.Region,target.p.MeshesByLod[lod]);
  }
  // Overlapping hides are merged into the same set by UnionWith.
  return result;
 }
}
