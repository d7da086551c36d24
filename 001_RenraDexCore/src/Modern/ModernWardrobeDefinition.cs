/*
 * Turns a UTF-8 JSON wardrobe document into an immutable definition, or throws
 * InvalidDataException for any content it rejects. Parse reads body regions first, then pieces,
 * then presets. Each later section is checked against the earlier ones: hidden regions must be
 * declared, and presets must name known pieces. All sections share one ownership set, so a mesh
 * primitive can belong to only one region or piece.
 */
using System.Buffers; using System.Text; using System.Text.Json;
namespace RenraDex.Core.Modern;
/// <summary>
/// Construction goes only through Parse, so the collection properties are never left at their null!
/// placeholders for callers.
/// </summary>
public sealed class ModernWardrobeDefinition{public const int MaxBytes=1048576;public const int MaxSelectors=4096;public int SchemaVersion=>1;public string AssetId{get;private init;}="";public string BodyProfile{get;private init;}="";public string RigSignature{get;private init;}="";public IReadOnlyList<ModernWardrobeBodyRegion> BodyRegions{get;private init;}=null!;public IReadOnlyList<ModernWardrobePiece> Pieces{get;private init;}=null!;public IReadOnlyList<ModernWardrobePreset> Presets{get;private init;}=null!;
 private ModernWardrobeDefinition(){}
 /// <summary>
 /// Input must be 1 to 1048576 bytes; an empty span fails here before any JSON parsing.
 /// </summary>
 public static ModernWardrobeDefinition Parse(ReadOnlySpan<byte> utf8){if(utf8.Length==0||utf8.Length>MaxBytes)throw Bad("Wardrobe must contain at most 1 MiB.");
  // MaxDepth 32 bounds nesting. The rig signature must be exactly 64 characters of 0-9 or a-f, so
  // uppercase hex is rejected.
  try{using var doc=JsonDocument.Parse(utf8.ToArray(),new JsonDocumentOptions{MaxDepth=32});var root=doc.RootElement;Fields(root,"schemaVersion","assetId","bodyProfile","rigSignature","bodyRegions","pieces","presets");if(Integer(root,"schemaVersion")!=1)throw Bad("Unsupported wardrobe schema.");var asset=Identifier(Text(root,"assetId"));var profile=Identifier(Text(root,"bodyProfile"));var signature=Text(root,"rigSignature");if(signature.Length!=64||signature.Any(c=>!((c>='0'&&c<='9')||(c>='a'&&c<='f'))))throw Bad("Wardrobe requires a lowercase SHA-256 rig signature.");
   // The local function closes over ownership, which lives for the whole Parse call. A
   // node/primitive pair claimed by a region cannot be claimed again by a piece, and the running
   // total across both stays within MaxSelectors. Each owner needs at least one mesh.
   var ownership=new HashSet<ModernPrimitiveSelector>();IReadOnlyList<ModernPrimitiveSelector> Selectors(JsonElement owner){var list=new List<ModernPrimitiveSelector>();foreach(var item in Array(owner,"meshes",MaxSelectors,1)){Fields(item,"node","primitive");var node=Text(item,"node");if(node.Contains('/')||node.Contains('\\')||node=="."||node=="..")throw Bad("Unsafe source node name.");var selector=new ModernPrimitiveSelector(node,Integer(item,"primitive"));if(!ownership.Add(selector)||ownership.Count>MaxSelectors)throw Bad("Duplicate primitive ownership or excessive selector count.");list.Add(selector);}return list.AsReadOnly();}
   // One to ten regions are allowed, with no region repeated; byName later checks
   // hiddenBodyRegions.
   var regions=new List<ModernWardrobeBodyRegion>();var byName=new HashSet<ModernBodyRegion>();foreach(var item in Array(root,"bodyRegions",10,1)){Fields(item,"region","meshes");var region=Region(Text(item,"region"));if(!byName.Add(region))throw Bad("Duplicate body region.");regions.Add(new(region,Selectors(item)));}
   // Piece ids are unique ignoring case. The check `mode==Rigid != (socket!=null)` fails when a
   // rigid piece has a null socket or a skinned piece has one. Hidden regions must already be in
   // byName and may not repeat.
   var pieces=new List<ModernWardrobePiece>();var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var item in Array(root,"pieces",128)){Fields(item,"id","slot","mode","socket","hiddenBodyRegions","meshes");var id=Identifier(Text(item,"id"));var slot=Identifier(Text(item,"slot"));if(!ids.Add(id))throw Bad("Duplicate wardrobe piece.");var mode=Text(item,"mode")switch{"skinned"=>ModernEquipmentMode.Skinned,"rigid"=>ModernEquipmentMode.Rigid,_=>throw Bad("Unknown wardrobe attachment mode.")};var socket=item.GetProperty("socket").ValueKind==JsonValueKind.Null?null:Identifier(Text(item,"socket"));if(mode==ModernEquipmentMode.Rigid!=(socket!=null))throw Bad("Rigid pieces require a socket; skinned pieces cannot declare one.");var hidden=new List<ModernBodyRegion>();foreach(var element in Array(item,"hiddenBodyRegions",10)){var value=Region(String(element));if(!byName.Contains(value)||hidden.Contains(value))throw Bad("Missing or duplicate hidden body region.");hidden.Add(value);}pieces.Add(new(id,slot,mode,socket,hidden.AsReadOnly(),Selectors(item)));}
   // Preset entries are looked up by exact-case id. Two entries whose pieces share a slot,
   // compared ignoring case, make the preset invalid; for example, two pieces both in slot
   // "Torso".
   var presets=new List<ModernWardrobePreset>();var presetIds=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var pieceById=pieces.ToDictionary(p=>p.Id,StringComparer.Ordinal);foreach(var item in Array(root,"presets",32)){Fields(item,"id","label","pieces");var id=Identifier(Text(item,"id"));if(!presetIds.Add(id))throw Bad("Duplicate wardrobe preset.");var names=new List<string>();var slots=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var element in Array(item,"pieces",128)){var name=Identifier(String(element));if(!pieceById.TryGetValue(name,out var piece)||!slots.Add(piece.Slot))throw Bad("Preset references missing pieces or repeats an equipment slot.");names.Add(name);}presets.Add(new(id,Text(item,"label"),names.AsReadOnly()));}
   return new(){AssetId=asset,BodyProfile=profile,RigSignature=signature,BodyRegions=regions.AsReadOnly(),Pieces=pieces.AsReadOnly(),Presets=presets.AsReadOnly()};
  }catch(JsonException ex){throw new InvalidDataException("Malformed wardrobe JSON.",ex);}}
 /// <summary>
 /// Each listed name must appear exactly once: unknown or repeated keys throw inside the loop, and
 /// a lower final count means a field is absent.
 /// </summary>
 private static InvalidDataException Bad(string message)=>new(message);private static void Fields(JsonElement item,params string[] names){if(item.ValueKind!=JsonValueKind.Object)throw Bad("Expected wardrobe object.");var seen=new HashSet<string>(StringComparer.Ordinal);foreach(var p in item.EnumerateObject())if(!names.Contains(p.Name,StringComparer.Ordinal)||!seen.Add(p.Name))throw Bad("Unknown or duplicate wardrobe field: "+p.Name);if(seen.Count!=names.Length)throw Bad("Missing wardrobe field.");}
 /// <summary>
 /// Array enforces min and max lengths. String rejects blank text, text over 256 characters and any
 /// control character. Identifier allows only ASCII letters, digits and - _ . /, and each
 /// slash-separated segment must be non-empty and not "." or "..", so "a//b" and "x/../y" fail.
 /// Integer accepts only nonnegative Int32 values, so 1.5 fails TryGetInt32.
 /// </summary>
 private static JsonElement.ArrayEnumerator Array(JsonElement item,string field,int max,int min=0){var value=item.GetProperty(field);if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()<min||value.GetArrayLength()>max)throw Bad("Invalid wardrobe collection: "+field);return value.EnumerateArray();}private static string Text(JsonElement item,string field)=>String(item.GetProperty(field));private static string String(JsonElement value){if(value.ValueKind!=JsonValueKind.String)throw Bad("Expected wardrobe string.");var text=value.GetString();if(string.IsNullOrWhiteSpace(text)||text.Length>256||text.Any(char.IsControl))throw Bad("Invalid wardrobe string.");return text;}private static string Identifier(string value){if(value.Length>128||value.Any(c=>!((c>='A'&&c<='Z')||(c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='-'||c=='_'||c=='.'||c=='/'))||value.Split('/').Any(s=>s is "" or "." or ".."))throw Bad("Unsafe wardrobe identifier.");return value;}private static int Integer(JsonElement item,string field){var value=item.GetProperty(field);if(value.ValueKind!=JsonValueKind.Number||!value.TryGetInt32(out var integer)||integer<0)throw Bad("Expected nonnegative wardrobe integer.");return integer;}
 /// <summary>
 /// The round-trip ToString comparison rejects numeric text such as "0", which TryParse would
 /// accept, and any name not written exactly as the enum member.
 /// </summary>
 private static ModernBodyRegion Region(string name){if(!Enum.TryParse<ModernBodyRegion>(name,out var value)||!Enum.IsDefined(value)||value.ToString()!=name)throw Bad("Unknown body region.");return value;}}
