/*
 * Parses a JSON asset manifest for a skinned model, checks it against the model's real skeleton
 * and clips once these are loaded, and picks player animations from the equipped items. Parse
 * hands the bytes to ParseCore, which reads each object against a fixed field list through Fields
 * and builds read-only collections; rule breaches throw the InvalidDataException built by Bad.
 * Instances come only from Parse, and ValidateLoaded is meant to run after the model's joints and
 * clip names are known. ResolvePlayerAnimation uses GetPlayerAnimationSet, then falls back from
 * the weapon set to Unarmed, then to top-level Animations, then to a base state.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
namespace RenraDex.Core.Modern;
/// <summary>
/// The null! defaults are replaced by ParseCore's object initializer. AllAnimationBindings flattens
/// one level: each top-level or set binding, plus the entries of its Variants, RunningVariants and
/// Sequence lists, whose own lists are not expanded.
/// </summary>
public sealed class ModernAssetManifest{public string Format{get;private init;}="forge-modern";public int SchemaVersion{get;private init;}=1;public string AssetId{get;private init;}="";public string Role{get;private init;}="";public ModernAssetFile Model{get;private init;}=null!;public ModernRigContract Rig{get;private init;}=null!;public ModernCoordinates Coordinates{get;private init;}=null!;public ModernRuntimeContract Runtime{get;private init;}=null!;public IReadOnlyDictionary<string,ModernAnimationBinding> Animations{get;private init;}=null!;public IReadOnlyDictionary<string,IReadOnlyDictionary<string,ModernAnimationBinding>> AnimationSets{get;private init;}=null!;public IEnumerable<ModernAnimationBinding> AllAnimationBindings=>Animations.Values.Concat(AnimationSets.Values.SelectMany(s=>s.Values)).SelectMany(b=>new[]{b}.Concat(b.Variants).Concat(b.RunningVariants).Concat(b.Sequence));public IReadOnlyList<ModernAssetFile> Dependencies{get;private init;}=null!;public ModernCapabilities Capabilities{get;private init;}=null!;public IReadOnlyDictionary<string,ModernSocket> Sockets{get;private init;}=null!;public string? BodyProfile{get;private init;}
/// <summary>
/// States is the only set of names ParseAnimations accepts, and CompanionStates must all be present
/// for the companion role. MaxPackageBytes caps the model plus all dependencies together.
/// </summary>
public const int MaxBytes=1024*1024;public const long MaxModelBytes=512L*1024*1024,MaxDependencyBytes=2L*1024*1024*1024,MaxPackageBytes=16L*1024*1024*1024;private static readonly HashSet<string> States=new(StringComparer.Ordinal){"Idle","Walk","Run","Attack","Hurt","Jump","Death","Talk","Sit","Portrait","FightStance","FightWalk","FightRun","FightJump","FightReact","Pickup","Wave"};private static readonly string[] CompanionStates={"Idle","Walk","Run","Attack","Hurt","Jump","Death"};private ModernAssetManifest(){}public static ModernAssetManifest Parse(ReadOnlySpan<byte> utf8)=>ParseCore(utf8);
/// <summary>
/// Throws InvalidDataException when the loaded joints or clips do not match the parsed rig,
/// bindings or sockets.
/// </summary>
public void ValidateLoaded(IReadOnlyCollection<string> jointNames,IReadOnlyCollection<string> clipNames)=>ValidateLoadedCore(jointNames,clipNames);
public string? GetPlayerAnimationSet(ModernAppearanceSnapshot appearance){
    // Only a player in the Normal transformation gets a set; a null snapshot also yields null.
    if(Role!="player"||appearance is null||appearance.Transformation!=ModernTransformation.Normal)return null;
    // Item ids in slots 4 and 5 are divided by 1000 to get a family, which is kept only in 410–580
    // or 601–624. Families are not made distinct, so two items with ids 410005 and 410007 give
    // [410, 410].
    var families=appearance.Items.Where(i=>i.Slot is 4 or 5).Select(i=>i.ItemId/1000U).Where(f=>f is>=410and<=580or>=601and<=624).ToArray();
    // Bow beats Katana, and both beat Polearm, whatever else is held.
    if(families.Contains(500U))return"Bow";if(families.Contains(601U))return"Katana";
    if(families.Any(f=>f is 510 or 530 or 540 or 560 or 561 or 580))return"Polearm";
    // The count of kept families decides: [410, 410] has length 2 and gives "DualWield", while no
    // kept families gives "Unarmed".
    return families.Length switch{0=>"Unarmed",1=>"1Handed",_=>"DualWield"};
}
public ModernAnimationSelection? ResolvePlayerAnimation(string action,ModernAppearanceSnapshot appearance){
    var set=GetPlayerAnimationSet(appearance);
    // Any set other than Unarmed makes the manifest weapon-aware.
    var restricted=AnimationSets.Keys.Any(s=>s!="Unarmed");
    // When only Unarmed exists and the player holds something in slot 4 or 5, sets are skipped and
    // top-level Animations are used. Here appearance is non-null whenever set is, because
    // GetPlayerAnimationSet returns null for a null snapshot.
    var preferred=set is not null&&(restricted||!appearance.Items.Any(i=>i.Slot is 4 or 5));
    if(preferred){
        // Set bindings are returned with false, top-level ones with true.
        if(AnimationSets.TryGetValue(set!,out var weaponSet)&&weaponSet.TryGetValue(action,out var weaponBinding))return new(weaponBinding,false);
        if(AnimationSets.TryGetValue("Unarmed",out var unarmed)&&unarmed.TryGetValue(action,out var unarmedBinding))return new(unarmedBinding,false);
    }
    if(Animations.TryGetValue(action,out var direct))return new(direct,true);
    // Only the five Fight states have a base state to fall back to; any other missing action
    // returns null.
    var logical=action switch{"FightStance"=>"Idle","FightWalk"=>"Walk","FightRun"=>"Run","FightJump"=>"Jump","FightReact"=>"Hurt",_=>null};
    if(logical is null)return null;
    // The Unarmed base state is tried before the top-level one, but only when sets are preferred.
    if(preferred&&AnimationSets.TryGetValue("Unarmed",out var unarmedSet)&&unarmedSet.TryGetValue(logical,out var unarmedLogical))return new(unarmedLogical,false);
    return Animations.TryGetValue(logical,out var fallback)?new(fallback,true):null;
}
/// <summary>
/// The size check runs before any parsing, so an empty or oversized buffer never reaches
/// JsonDocument.
/// </summary>
private static ModernAssetManifest ParseCore(ReadOnlySpan<byte> utf8){if(utf8.Length==0||utf8.Length>MaxBytes)throw Bad("Manifest exceeds the 1 MiB limit or is empty.");
 // A '?' suffix in Fields marks an optional key. The main model may not be named model.json, and
 // the coordinates must be exactly metres, +Y, +Z. A companion needs adapter companion-v1 and
 // every other role needs npc-v1. Idle is always required, and a companion needs every
 // CompanionStates entry.
 try{using var document=JsonDocument.Parse(utf8.ToArray(),new JsonDocumentOptions{MaxDepth=32});var root=document.RootElement;Fields(root,"format","schemaVersion","assetId","role","model","rig","coordinates","runtime","animations","dependencies","capabilities","sockets?","bodyProfile?","animationSets?");if(Text(root,"format")!="forge-modern"||Integer(root,"schemaVersion",1,1)!=1)throw Bad("Unsupported modern format/version.");var id=Identifier(Text(root,"assetId"));var role=Text(root,"role");if(role is not("npc"or"companion"or"player"))throw Bad("Unsupported modern role.");var model=File(root.GetProperty("model"));if(model.Path.Equals("model.json",StringComparison.OrdinalIgnoreCase)||model.Bytes>MaxModelBytes)throw Bad("Invalid main model or model byte limit.");var rigE=root.GetProperty("rig");Fields(rigE,"profile","signature","jointCount","maxInfluences");var rig=new ModernRigContract(Identifier(Text(rigE,"profile")),Hash(Text(rigE,"signature")),Integer(rigE,"jointCount",1,4096),Integer(rigE,"maxInfluences",1,8));var coordE=root.GetProperty("coordinates");Fields(coordE,"units","up","forward");var coordinates=new ModernCoordinates(Text(coordE,"units"),Text(coordE,"up"),Text(coordE,"forward"));if(coordinates!=new ModernCoordinates("metres","+Y","+Z"))throw Bad("Unsupported coordinate convention.");var runE=root.GetProperty("runtime");Fields(runE,"adapter","preserveSkinAncestorTransforms");var runtime=new ModernRuntimeContract(Text(runE,"adapter"),Boolean(runE,"preserveSkinAncestorTransforms"));if(runtime.Adapter is not("npc-v1"or"companion-v1")||role=="companion"!=(runtime.Adapter=="companion-v1"))throw Bad("Runtime adapter does not support this role.");var animations=ParseAnimations(root.GetProperty("animations"));if(!animations.ContainsKey("Idle")||role=="companion"&&CompanionStates.Any(s=>!animations.ContainsKey(s)))throw Bad("Required animation states are missing.");
 var animationSets=new Dictionary<string,IReadOnlyDictionary<string,ModernAnimationBinding>>(StringComparer.Ordinal);
 // Only player manifests may carry sets, and the set names are limited to the six listed.
 if(root.TryGetProperty("animationSets",out var sets)){if(role!="player")throw Bad("Animation sets require a player body.");Fields(sets,"Unarmed?","1Handed?","Bow?","DualWield?","Katana?","Polearm?");
   // The Any over the four keys stops before set[s] is indexed, so a missing Idle, Walk or Run
   // throws Bad instead of KeyNotFoundException.
   foreach(var property in sets.EnumerateObject()){var set=ParseAnimations(property.Value);if(property.Name=="Unarmed"&&(new[]{"Idle","Walk","Run","Jump"}.Any(s=>!set.ContainsKey(s))||new[]{"Idle","Walk","Run"}.Any(s=>!set[s].Loop)))throw Bad("Unarmed requires looping Idle/Walk/Run and a Jump.");animationSets.Add(property.Name,new ReadOnlyDictionary<string,ModernAnimationBinding>(set));}}
 
 // Among variant entries that have jump timing, one clip (case-insensitive) may not carry two
 // different VariantGroup values, and a null group counts as its own value.
 if(animations.Values.Concat(animationSets.Values.SelectMany(s=>s.Values)).SelectMany(b=>b.Variants.Concat(b.RunningVariants)).Where(b=>b.JumpTiming is not null).GroupBy(v=>v.Clip,StringComparer.OrdinalIgnoreCase).Any(g=>g.Select(v=>v.VariantGroup).Distinct(StringComparer.Ordinal).Skip(1).Any()))throw Bad("Conflicting jump variant groups for the same clip.");
 // seen starts with the model path and "model.json" so no dependency repeats them. The limit is
 // tested as f.Bytes > MaxPackageBytes - packageBytes so the sum cannot overflow: with 15 GiB
 // already counted, a 2 GiB file is rejected because 2 GiB > 1 GiB.
 var dependenciesE=root.GetProperty("dependencies");if(dependenciesE.ValueKind!=JsonValueKind.Array||dependenciesE.GetArrayLength()>4096)throw Bad("Invalid dependency list.");var dependencies=new List<ModernAssetFile>();var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase){model.Path,"model.json"};long packageBytes=model.Bytes;foreach(var item in dependenciesE.EnumerateArray()){var f=File(item);if(!seen.Add(f.Path)||f.Bytes>MaxDependencyBytes||f.Bytes>MaxPackageBytes-packageBytes)throw Bad("Duplicate dependency or package byte limit.");packageBytes+=f.Bytes;dependencies.Add(f);}
 // D matches paths ordinally, while duplicates above were detected case-insensitively.
 bool D(string path)=>dependencies.Any(f=>f.Path.Equals(path,StringComparison.Ordinal));
 if(runtime.Adapter=="companion-v1"&&!D("companion-live3d.json"))throw Bad("Companion adapter marker is missing.");
 // cloth needs model.clothphysics.json, lod needs model.lod.json, and hair needs the companion
 // adapter together with its marker file.
 var capE=root.GetProperty("capabilities");Fields(capE,"cloth","hair","lod");var capabilities=new ModernCapabilities(Boolean(capE,"cloth"),Boolean(capE,"hair"),Boolean(capE,"lod"));if(capabilities.Cloth&&!D("model.clothphysics.json")||capabilities.Lod&&!D("model.lod.json")||capabilities.Hair&&(runtime.Adapter!="companion-v1"||!D("companion-live3d.json")))throw Bad("Declared capability lacks its supported dependency/adapter.");
 // Socket names are unique case-insensitively and capped at 128. A rotation counts as valid when
 // its squared length is within 0.001 of 1, and every scale component must be positive. Whether
 // the joint exists is checked only in ValidateLoadedCore.
 var sockets=new Dictionary<string,ModernSocket>(StringComparer.Ordinal);if(root.TryGetProperty("sockets",out var socketsE)){Object(socketsE);var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var s in socketsE.EnumerateObject()){Identifier(s.Name);if(sockets.Count>=128||!names.Add(s.Name))throw Bad("Invalid or duplicate sockets.");var e=s.Value;Fields(e,"joint","translation","rotation","scale");var t=Vector(e.GetProperty("translation"),3);var q=Vector(e.GetProperty("rotation"),4);var sc=Vector(e.GetProperty("scale"),3);if(Math.Abs(q.Sum(x=>(double)x*x)-1)>0.001||sc.Any(x=>x<=0))throw Bad("Invalid socket rotation/scale.");sockets.Add(s.Name,new ModernSocket(Text(e,"joint"),t,q,sc));}}
 // Only JsonException is rewrapped; exceptions from Bad pass through unchanged.
 var bodyProfile=root.TryGetProperty("bodyProfile",out var bodyProfileElement)?Identifier(Text(root,"bodyProfile")):null;return new ModernAssetManifest{AssetId=id,Role=role,Model=model,Rig=rig,Coordinates=coordinates,Runtime=runtime,Animations=new ReadOnlyDictionary<string,ModernAnimationBinding>(animations),AnimationSets=new ReadOnlyDictionary<string,IReadOnlyDictionary<string,ModernAnimationBinding>>(animationSets),Dependencies=dependencies.AsReadOnly(),Capabilities=capabilities,Sockets=new ReadOnlyDictionary<string,ModernSocket>(sockets),BodyProfile=bodyProfile};}catch(JsonException exception){throw new InvalidDataException("Malformed modern manifest JSON.",exception);}}
private void ValidateLoadedCore(IReadOnlyCollection<string> jointNames,IReadOnlyCollection<string> clipNames)
{
    // The loaded joint count must equal the rig's declared jointCount.
    if(jointNames is null||clipNames is null||jointNames.Count!=Rig.JointCount)throw Bad("Loaded skeleton joint count differs from its contract.");
    var jointSet=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach(var joint in jointNames)
    {
        // Joint names must be unique case-insensitively.
        if(string.IsNullOrWhiteSpace(joint)||!jointSet.Add(joint))throw Bad("Duplicate/empty loaded joint names.");
    }
    // Lookups below are ordinal, so a binding for clip "idle" does not match a loaded clip named
    // "Idle".
    var exactJoints=new HashSet<string>(jointNames,StringComparer.Ordinal);
    var clipSet=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach(var clip in clipNames)
    {
        if(string.IsNullOrWhiteSpace(clip)||!clipSet.Add(clip))throw Bad("Duplicate/empty loaded clips.");
    }
    var exactClips=new HashSet<string>(clipNames,StringComparer.Ordinal);
    if(AllAnimationBindings.Any(binding=>!exactClips.Contains(binding.Clip)))throw Bad("Declared animation clip is missing.");
    if(Sockets.Values.Any(socket=>!exactJoints.Contains(socket.Joint)))throw Bad("Declared socket joint is missing.");
}
/// <summary>
/// At most 64 states, each named in States. The one-shot states in the set named looping must have
/// loop false, and FightStance, FightWalk and FightRun must loop. speed and speedDiagonal must lie
/// in (0, 4], and speedDiagonal is allowed only on gaits. jumpTiming, only on Jump and FightJump,
/// needs 0 ≤ takeoff &lt; apex &lt; landing ≤ recovery ≤ 1, so (0, 0.3, 0.7, 0.7) passes. A
/// sequence excludes both variant lists.
/// </summary>
private static Dictionary<string,ModernAnimationBinding> ParseAnimations(JsonElement a){Object(a);var result=new Dictionary<string,ModernAnimationBinding>(StringComparer.Ordinal);foreach(var p in a.EnumerateObject()){if(result.Count>=64||!States.Contains(p.Name)||result.ContainsKey(p.Name))throw Bad("Invalid or duplicate animation state.");Fields(p.Value,"clip","loop","speed","speedDiagonal?","jumpTiming?","variants?","runningVariants?","sequence?");var loop=Boolean(p.Value,"loop");var speed=Number(p.Value.GetProperty("speed"));float? diagonal=p.Value.TryGetProperty("speedDiagonal",out var d)?Number(d):null;bool looping=p.Name is"Attack"or"Pickup"or"Hurt"or"Jump"or"Wave"or"Death"or"FightJump"or"FightReact";bool staticLoop=p.Name is"FightStance"or"FightWalk"or"FightRun";if(speed<=0||speed>4||diagonal.HasValue&&(diagonal.GetValueOrDefault()<=0||diagonal.GetValueOrDefault()>4)||loop&&looping||!loop&&staticLoop)throw Bad("Invalid playback speed/loop.");if(diagonal.HasValue&&p.Name is not("Walk"or"Run"or"FightWalk"or"FightRun"))throw Bad("Diagonal speed requires a gait.");ModernJumpPhases? timing=null;if(p.Value.TryGetProperty("jumpTiming",out var tv)){if(p.Name is not("Jump"or"FightJump"))throw Bad("Jump phases require a jump state.");Fields(tv,"takeoff","apex","landing","recovery");timing=new(Number(tv.GetProperty("takeoff")),Number(tv.GetProperty("apex")),Number(tv.GetProperty("landing")),Number(tv.GetProperty("recovery")));if(timing.Takeoff<0||timing.Takeoff>=timing.Apex||timing.Apex>=timing.Landing||timing.Landing>timing.Recovery||timing.Recovery>1)throw Bad("Invalid jump phase order.");}var variants=ParseAnimationList(p.Value,p.Name,"variants");var runningVariants=ParseAnimationList(p.Value,p.Name,"runningVariants");var sequence=ParseAnimationList(p.Value,p.Name,"sequence");if(sequence.Count>0&&(variants.Count>0||runningVariants.Count>0))throw Bad("An attack sequence cannot also declare variants.");result.Add(p.Name,new ModernAnimationBinding(Text(p.Value,"clip"),loop,speed){SpeedDiagonal=diagonal,JumpTiming=timing,Variants=variants,RunningVariants=runningVariants,Sequence=sequence});}return result;}
private static IReadOnlyList<ModernAnimationBinding> ParseAnimationList(JsonElement binding,string state,string field)
{
    // An absent list becomes an empty array, so callers can enumerate it without a null check.
    if(!binding.TryGetProperty(field,out var values))return Array.Empty<ModernAnimationBinding>();
    bool jump=state=="Jump"||state=="FightJump";
    // sequence is allowed only on Attack, runningVariants only on jump states, and variants on
    // jump states, Attack and FightStance.
    bool attack=field=="sequence"?state=="Attack":field=="runningVariants"?jump:jump||state is"Attack"or"FightStance";
    // A list that is present must be a non-empty array of at most 16 entries.
    if(!attack||values.ValueKind!=JsonValueKind.Array||values.GetArrayLength() is<1or>16)throw Bad("Animation list requires a supported state and 1 to 16 entries.");
    var result=new List<ModernAnimationBinding>();var clips=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach(var value in values.EnumerateArray())
    {
        // Jump entries must have jumpTiming and may have a variantGroup of up to 64 characters;
        // for other states, Fields rejects both keys. loop must be true exactly for FightStance
        // entries, and clips must be unique case-insensitively within the list.
        if(jump)Fields(value,"clip","loop","speed","jumpTiming","variantGroup?");else Fields(value,"clip","loop","speed");var clip=Text(value,"clip");var variantSpeed=Number(value.GetProperty("speed"));string? group=value.TryGetProperty("variantGroup",out var groupValue)?Identifier(Text(value,"variantGroup",64)):null;var variantLoop=Boolean(value,"loop");if(!clips.Add(clip)||variantLoop!=(state=="FightStance")||variantSpeed<=0||variantSpeed>4)throw Bad("Invalid animation list entry.");
        // The phase ordering is the same as for state-level jumpTiming in ParseAnimations.
        ModernJumpPhases? timing=null;if(jump){var t=value.GetProperty("jumpTiming");Fields(t,"takeoff","apex","landing","recovery");timing=new(Number(t.GetProperty("takeoff")),Number(t.GetProperty("apex")),Number(t.GetProperty("landing")),Number(t.GetProperty("recovery")));if(timing.Takeoff<0||timing.Takeoff>=timing.Apex||timing.Apex>=timing.Landing||timing.Landing>timing.Recovery||timing.Recovery>1)throw Bad("Invalid jump variant phase order.");}
        result.Add(new ModernAnimationBinding(clip,variantLoop,variantSpeed){JumpTiming=timing,VariantGroup=group});
    }
    // Grouping is all-or-none: a list with some grouped and some ungrouped entries is rejected.
    if(result.Any(v=>v.VariantGroup is not null)&&result.Any(v=>v.VariantGroup is null))throw Bad("A grouped jump variant list must group every entry.");
    return result.AsReadOnly();
}
/// <summary>
/// Fields rejects unknown keys ordinally and duplicate keys case-insensitively, so "clip" and
/// "Clip" together fail. Text needs a non-blank string of at most max characters with no control
/// characters. Identifier allows ASCII letters, digits and _-./ up to 128 characters. Hash needs 64
/// lowercase hex digits. Number needs a finite single-precision value. File caps the path at 511
/// characters, passes it to ModernAssetPath.Validate and requires a positive Int64 byte count.
/// </summary>
private static InvalidDataException Bad(string message)=>new(message);private static void Object(JsonElement e){if(e.ValueKind!=JsonValueKind.Object)throw Bad("Expected JSON object.");}private static void Fields(JsonElement e,params string[]fields){Object(e);var allowed=new HashSet<string>(fields.Select(x=>x.TrimEnd('?')),StringComparer.Ordinal);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var property in e.EnumerateObject())if(!seen.Add(property.Name)||!allowed.Contains(property.Name))throw Bad("Unknown or duplicate field: "+property.Name);foreach(var field in fields)if(!field.EndsWith('?')&&!e.TryGetProperty(field,out _))throw Bad("Missing field: "+field);}private static string Text(JsonElement e,string field,int max=256){var v=e.GetProperty(field);if(v.ValueKind!=JsonValueKind.String)throw Bad("Expected string: "+field);var s=v.GetString();if(string.IsNullOrWhiteSpace(s)||s.Length>max||s.Any(char.IsControl))throw Bad("Invalid string: "+field);return s;}private static string Identifier(string value){if(value.Length==0||value.Length>128||value.Any(c=>!(char.IsAsciiLetterOrDigit(c)||c is'_'or'-'or'.'or'/')))throw Bad("Invalid asset/profile/socket identifier.");return value;}private static string Hash(string value){if(value.Length!=64||value.Any(c=>!(c is>='a'and<='f'or>='0'and<='9')))throw Bad("Expected lowercase SHA-256.");return value;}private static bool Boolean(JsonElement e,string field)=>e.GetProperty(field).ValueKind switch{JsonValueKind.True=>true,JsonValueKind.False=>false,_=>throw Bad("Expected boolean: "+field)};private static int Integer(JsonElement e,string field,int min,int max){var v=e.GetProperty(field);if(v.ValueKind!=JsonValueKind.Number||!v.TryGetInt32(out var n)||n<min||n>max)throw Bad("Invalid integer: "+field);return n;}private static float Number(JsonElement e){if(e.ValueKind!=JsonValueKind.Number||!e.TryGetSingle(out var n)||!float.IsFinite(n))throw Bad("Expected finite number.");return n;}private static IReadOnlyList<float> Vector(JsonElement e,int length){if(e.ValueKind!=JsonValueKind.Array||e.GetArrayLength()!=length)throw Bad("Invalid socket vector length.");return Array.AsReadOnly(e.EnumerateArray().Select(Number).ToArray());}private static ModernAssetFile File(JsonElement e){Fields(e,"path","sha256","bytes");var path=Text(e,"path",511);ModernAssetPath.Validate(path);var v=e.GetProperty("bytes");if(v.ValueKind!=JsonValueKind.Number||!v.TryGetInt64(out var n)||n<=0)throw Bad("Invalid asset byte count.");return new(path,Hash(Text(e,"sha256")),n);} }
