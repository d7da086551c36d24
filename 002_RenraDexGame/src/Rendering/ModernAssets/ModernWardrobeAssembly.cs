/*
 * Loads a wardrobe definition that an authenticated modern model declares as a hashed dependency.
 * It binds the definition's body regions and equipment pieces to the model's meshes at every level
 * of detail, then answers outfit selections with body meshes plus socket-attached rigid groups.
 * Load checks path, size, length and SHA-256 before parsing and then calls Bind. Bind checks
 * identity, skeleton and every LOD's meshes, and turns each rigid piece's socket into a joint
 * index and local matrix. The constructor caches per-piece planning records and per-LOD body
 * vertex counts, which Select feeds to the equipment planner to decide hidden body regions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Xna.Framework;
using RenraDex.Core.Modern;
namespace RenraDex.Game.Rendering.ModernAssets;
/// <summary>
/// Meshes are keyed by LOD level, then by selector. Sockets exist only for rigid pieces, and body
/// vertex totals are stored per level.
/// </summary>
public sealed class ModernWardrobeAssembly{private readonly ModernAssetManifest _manifest;private readonly Dictionary<int,Dictionary<ModernPrimitiveSelector,LoadedMesh>> _lods;private readonly Dictionary<string,ModernWardrobePiece> _pieces;private readonly Dictionary<string,ModernEquipmentPiece> _planningPieces;private readonly Dictionary<string,(int Joint,Matrix Local)> _sockets;private readonly Dictionary<int,int> _bodyVertices;
 public LoadedModel Model{get;}public ModernWardrobeDefinition Definition{get;}public int ResidentVertexCount{get;}public int ResidentTriangleCount{get;}public int ResidentLod0VertexCount{get;}public int ResidentLod0TriangleCount{get;}
 private ModernWardrobeAssembly(LoadedModel model,ModernWardrobeDefinition definition,Dictionary<int,Dictionary<ModernPrimitiveSelector,LoadedMesh>> lods,Dictionary<string,(int,Matrix)> sockets){Model=model;Definition=definition;_manifest=model.ModernManifest!;_lods=lods;_sockets=sockets;
  // ToDictionary throws on a repeated piece id. Planning records start with LOD 0 vertex counts,
  // and Select replaces those counts with the counts at its requested level.
  _pieces=definition.Pieces.ToDictionary(piece=>piece.Id,StringComparer.Ordinal);_planningPieces=definition.Pieces.ToDictionary(piece=>piece.Id,piece=>new ModernEquipmentPiece(piece.Id,piece.Slot,piece.Mode,definition.BodyProfile,definition.RigSignature,piece.Socket,Vertices(piece.Meshes.Select(selector=>lods[0][selector])),piece.HiddenBodyRegions),StringComparer.Ordinal);
  // Each level's body count sums the meshes of every region, with none hidden, which gives the
  // planner the full body budget.
  _bodyVertices=lods.Keys.ToDictionary(level=>level,level=>Vertices(definition.BodyRegions.SelectMany(region=>region.Meshes).Select(selector=>lods[level][selector])));
  // Distinct drops repeated mesh entries before summing, so the resident totals cover all levels
  // without counting an entry twice. The Lod0 totals cover only the base meshes.
  var all=lods.Values.SelectMany(lod=>lod.Values).Distinct().ToArray();ResidentVertexCount=Vertices(all);ResidentTriangleCount=Triangles(all);ResidentLod0VertexCount=Vertices(lods[0].Values);ResidentLod0TriangleCount=Triangles(lods[0].Values);}
 /// <summary>
 /// The manifest's model path, resolved against the directory of modelPath, must equal that full
 /// path, ignoring case. The file name must be exactly model.glb, and a recorded source path must
 /// match as well. SingleOrDefault throws if the wardrobe dependency is listed twice. The byte size
 /// must be 1 to 1048576.
 /// </summary>
 public static ModernWardrobeAssembly Load(LoadedModel model,string modelPath){var manifest=model?.ModernManifest??throw Bad("Wardrobe requires an authenticated modern model.");var model0=Path.GetFullPath(modelPath);var root=Path.GetDirectoryName(model0)!;ModernAssetPath.Validate(manifest.Model.Path);if(!Path.GetFullPath(Path.Combine(root,manifest.Model.Path)).Equals(model0,StringComparison.OrdinalIgnoreCase)||!Path.GetFileName(model0).Equals("model.glb",StringComparison.Ordinal)||(model.SourcePath.Length>0&&!Path.GetFullPath(model.SourcePath).Equals(model0,StringComparison.OrdinalIgnoreCase)))throw Bad("Wardrobe path differs from the loaded main model.");var file=manifest.Dependencies.SingleOrDefault(file=>file.Path=="model.wardrobe.json")??throw Bad("Wardrobe must be an exact declared model.wardrobe.json dependency.");if(file.Bytes<=0||file.Bytes>1048576)throw Bad("Wardrobe exceeds 1 MiB.");
  // Length is checked before and after reading, and a further ReadByte must hit end of stream, so
  // a file that grew or shrank is rejected. The checked cast cannot overflow under the 1 MiB cap.
  // The hex hash comparison ignores case.
  using var stream=RenraDex.Core.Content.ContentFile.OpenReadBounded(Path.Combine(root,file.Path),file.Bytes)??throw Bad("Missing wardrobe dependency.");if(!stream.CanRead||!stream.CanSeek||stream.Length!=file.Bytes)throw Bad("Wardrobe length mismatch.");var bytes=new byte[checked((int)file.Bytes)];try{stream.ReadExactly(bytes);}catch(EndOfStreamException ex){throw new InvalidDataException("Truncated wardrobe dependency.",ex);}if(stream.ReadByte()!=-1||stream.Length!=file.Bytes||!Convert.ToHexString(SHA256.HashData(bytes)).Equals(file.Sha256,StringComparison.OrdinalIgnoreCase))throw Bad("Wardrobe dependency hash/length mismatch.");
  return Bind(model,ModernWardrobeDefinition.Parse(bytes));}
 /// <summary>
 /// Bind accepts 1 to 384 bones. Each bone's Index must equal its position, so a list index found
 /// later by FindIndex is also a joint palette index.
 /// </summary>
 public static ModernWardrobeAssembly Bind(LoadedModel model,ModernWardrobeDefinition definition){var m=model?.ModernManifest??throw Bad("Wardrobe requires an authenticated modern model.");if(definition is null||definition.AssetId!=m.AssetId||definition.BodyProfile!=m.BodyProfile||definition.RigSignature!=m.Rig.Signature)throw Bad("Wardrobe asset, body profile or rig signature mismatch.");var skeleton=model.Skeleton;if(skeleton is null||skeleton.Bones.Count==0||skeleton.Bones.Count>384)throw Bad("Wardrobe requires a supported shared skeleton.");m.ValidateLoaded(skeleton.Bones.Select(bone=>bone.Name).ToArray(),model.Animations.Select(clip=>clip.Name).ToArray());for(int i=0;i<skeleton.Bones.Count;i++)if(skeleton.Bones[i].Index!=i)throw Bad("Wardrobe requires an ordered shared joint palette.");
  // The expected set is the union of all region and piece selectors, so a selector shared by
  // several entries counts once.
  var expected=definition.BodyRegions.SelectMany(region=>region.Meshes).Concat(definition.Pieces.SelectMany(piece=>piece.Meshes)).ToHashSet();var rigid=definition.Pieces.Where(piece=>piece.Mode==ModernEquipmentMode.Rigid).SelectMany(piece=>piece.Meshes).ToHashSet();var lods=new Dictionary<int,Dictionary<ModernPrimitiveSelector,LoadedMesh>>();
  // A level needs exactly expected.Count meshes, each with a distinct expected selector, so every
  // selector appears exactly once. For example, with 5 expected selectors, 5 meshes where two
  // share a selector fail at TryAdd. Negative levels are rejected.
  void AddLod(int level,IReadOnlyList<LoadedMesh> meshes){if(level<0||lods.ContainsKey(level)||meshes.Count!=expected.Count)throw Bad("Incomplete or duplicate wardrobe LOD.");var values=new Dictionary<ModernPrimitiveSelector,LoadedMesh>();foreach(var mesh in meshes){if(mesh is null)throw Bad("Missing wardrobe mesh.");var selector=new ModernPrimitiveSelector(mesh.SourceNodeName,mesh.PrimitiveIndex);if(!expected.Contains(selector)||!values.TryAdd(selector,mesh))throw Bad("Unmapped or ambiguous wardrobe primitive.");ValidateMesh(mesh);if(rigid.Contains(selector))ValidateRigidMesh(mesh);}lods.Add(level,values);}
  // LOD 0 comes from the base meshes, so an extra level keyed 0 is rejected as a duplicate.
  AddLod(0,model.Meshes);foreach(var lod in model.LodMeshes)AddLod(lod.Key,lod.Value);
  // The scale, rotation and translation are composed so a point is scaled first, then rotated,
  // then moved. With identity rotation, scale 2 and translation (0,1,0), the point (1,0,0) becomes
  // (2,1,0).
  var sockets=new Dictionary<string,(int,Matrix)>(StringComparer.Ordinal);foreach(var piece in definition.Pieces.Where(piece=>piece.Mode==ModernEquipmentMode.Rigid)){if(!m.Sockets.TryGetValue(piece.Socket,out var socket))throw Bad("Missing rigid attachment socket.");var joint=skeleton.Bones.FindIndex(bone=>bone.Name==socket.Joint);if(joint<0)throw Bad("Missing socket joint.");var scale=new Vector3(socket.Scale[0],socket.Scale[1],socket.Scale[2]);var rotation=new Quaternion(socket.Rotation[0],socket.Rotation[1],socket.Rotation[2],socket.Rotation[3]);var translation=new Vector3(socket.Translation[0],socket.Translation[1],socket.Translation[2]);sockets[piece.Id]=(joint,Matrix.CreateScale(scale)*Matrix.CreateFromQuaternion(rotation)*Matrix.CreateTranslation(translation));}
  return new ModernWardrobeAssembly(model,definition,lods,sockets);}
 /// <summary>
 /// At most 128 ids are accepted, and the level must be loaded. A null, repeated or unknown id
 /// throws. The array keeps the caller's order.
 /// </summary>
 public ModernWardrobeSelection Select(IReadOnlyList<string> ids,int lod=0){if(ids is null||ids.Count>128||!_lods.TryGetValue(lod,out var meshes))throw Bad("Invalid wardrobe selection or unavailable LOD.");var sorted=ids.ToArray();var seen=new HashSet<string>(StringComparer.Ordinal);var selected=new List<ModernWardrobePiece>();foreach(var id in sorted){if(id is null||!seen.Add(id)||!_pieces.TryGetValue(id,out var piece))throw Bad("Unknown or duplicate wardrobe piece.");selected.Add(piece);}
  // Each selected planning record is copied with its vertex count at this level. Regions the plan
  // hides are left out of the body list.
  var plan=ModernEquipmentPlanner.PlanAtLod(_manifest,_bodyVertices[lod],selected.Select(piece=>_planningPieces[piece.Id]with{Lod0Vertices=Vertices(piece.Meshes.Select(selector=>meshes[selector]))}),lod);var hidden=plan.HiddenBodyRegions.ToHashSet();var regionDefinitions=Definition.BodyRegions.Where(region=>!hidden.Contains(region.Region)).ToArray();var body=new List<LoadedMesh>(regionDefinitions.SelectMany(region=>region.Meshes).Select(selector=>meshes[selector]));
  // InBody pieces join the skinned body list. Rigid pieces become groups carrying their socket
  // joint and local matrix, and Bind stored a socket for every rigid piece.
  var rigid=new List<ModernWardrobeRigidGroup>();foreach(var piece in selected){var pieceMeshes=piece.Meshes.Select(selector=>meshes[selector]).ToArray();if(piece.Mode==ModernEquipmentMode.InBody)body.AddRange(pieceMeshes);else{var socket=_sockets[piece.Id];rigid.Add(new ModernWardrobeRigidGroup(piece.Id,piece.Socket,socket.Joint,socket.Local,Model.Skeleton!,pieceMeshes));}}
  return new ModernWardrobeSelection(sorted,body,rigid,regionDefinitions.Select(region=>region.Region).ToList(),lod,plan);}
 /// <summary>
 /// Returns every region's meshes at the level, ignoring any hiding.
 /// </summary>
 internal IReadOnlyList<LoadedMesh> GetUnfilteredBodyMeshes(int lod){if(!_lods.TryGetValue(lod,out var meshes))throw Bad("Unavailable body LOD.");return Definition.BodyRegions.SelectMany(region=>region.Meshes).Select(selector=>meshes[selector]).ToArray();}
 /// <summary>
 /// The uint casts make a negative index wrap to a huge value, so one test rejects both negative
 /// and too-large indices. For example, -1 becomes 4294967295. Index count must be a multiple of
 /// three, and full influences, when present, need one entry per vertex.
 /// </summary>
 private static void ValidateMesh(LoadedMesh mesh){if(!mesh.IsModern||mesh.InitialMatrix!=Matrix.Identity||mesh.SourceVertices is not {Length:>0}||mesh.SourceIndices is not {Length:>0}||mesh.SourceIndices.Length%3!=0||mesh.FullSkinInfluences is {} influences&&influences.Length!=mesh.SourceVertices.Length)throw Bad("Wardrobe requires modern identity-authored geometry and complete source arrays.");foreach(var index in mesh.SourceIndices)if((uint)index>=(uint)mesh.SourceVertices.Length)throw Bad("Wardrobe triangle index out of range.");foreach(var vertex in mesh.SourceVertices)if(!Finite(vertex.Position)||!Finite(vertex.Normal)||!float.IsFinite(vertex.TextureCoordinate.X)||!float.IsFinite(vertex.TextureCoordinate.Y))throw Bad("Nonfinite wardrobe geometry.");}
 /// <summary>
 /// Rigid geometry must carry no skin weight: both per-vertex weights and all eight full-influence
 /// weights must be zero.
 /// </summary>
 internal static void ValidateRigidMesh(LoadedMesh mesh){if(!mesh.IsModern||mesh.InitialMatrix!=Matrix.Identity||mesh.SourceVertices is not {Length:>0})throw Bad("Rigid geometry must use modern socket-local identity coordinates.");foreach(var vertex in mesh.SourceVertices)if(vertex.BoneWeight1!=0||vertex.BoneWeight2!=0)throw Bad("Rigid primitive carries skin weights.");if(mesh.FullSkinInfluences is {} influences)foreach(var item in influences)for(int i=0;i<8;i++)if(item.Weight(i)!=0)throw Bad("Rigid primitive carries full skin weights.");}
 private static bool Finite(Vector3 value)=>float.IsFinite(value.X)&&float.IsFinite(value.Y)&&float.IsFinite(value.Z);
 internal static int Vertices(IEnumerable<LoadedMesh> meshes)=>Count(meshes,mesh=>mesh.SourceVertices.Length);
 internal static int Triangles(IEnumerable<LoadedMesh> meshes)=>Count(meshes,mesh=>mesh.SourceIndices.Length/3);
 /// <summary>
 /// The running total is kept in a long and checked after each mesh, so an int overflow raises
 /// InvalidDataException instead of wrapping.
 /// </summary>
 private static int Count(IEnumerable<LoadedMesh> meshes,Func<LoadedMesh,int> count){long total=0;foreach(var mesh in meshes){total+=count(mesh);if(total>int.MaxValue)throw Bad("Wardrobe geometry count exceeds supported range.");}return(int)total;}
 /// <summary>
 /// Every failure in this class surfaces as InvalidDataException.
 /// </summary>
 private static InvalidDataException Bad(string message)=>new(message);}
