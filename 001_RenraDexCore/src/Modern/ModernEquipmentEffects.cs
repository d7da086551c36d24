/*
 * Reads and checks a JSON descriptor of visual effects for one equipment asset, then checks it
 * again against a chosen package variant. Parse validates the bytes through the
 * ModernEquipmentJson helpers into an immutable definition of anchors, emissions, lights and
 * trails, throwing InvalidDataException on the first rule broken. Validate must run afterwards
 * with a definition and variant, because component existence, rigidity and mesh membership can
 * only be checked there. The motion classes at the end are plain immutable holders built through
 * internal constructors.
 */
using System.Text.Json;

namespace RenraDex.Core.Modern;

public sealed class ModernEquipmentEffectsDefinition
{
    /// <summary>
    /// Upper bounds on each top-level array, passed to ModernEquipmentJson.Array in Parse; a
    /// descriptor with 33 anchors is rejected before any anchor is read.
    /// </summary>
    public const int MaxAnchors = 32, MaxEmissions = 16, MaxLights = 4, MaxTrails = 4;
    /// <summary>
    /// Fixed values that Parse requires the descriptor's format and schemaVersion fields to equal
    /// exactly.
    /// </summary>
    public string Format => "forge-equipment-effects";
    public int SchemaVersion => 1;
    public string AssetId { get; }
    public string Revision { get; }
    public string BodyProfile { get; }
    public IReadOnlyList<ModernEquipmentEffectAnchor> Anchors { get; }
    public IReadOnlyList<ModernEquipmentEmission> Emissions { get; }
    public IReadOnlyList<ModernEquipmentLight> Lights { get; }
    public IReadOnlyList<ModernEquipmentTrail> Trails { get; }
    private ModernEquipmentEffectsDefinition(string assetId,string revision,string bodyProfile,IReadOnlyList<ModernEquipmentEffectAnchor> anchors,IReadOnlyList<ModernEquipmentEmission> emissions,IReadOnlyList<ModernEquipmentLight> lights,IReadOnlyList<ModernEquipmentTrail> trails)
    {
        AssetId=assetId; Revision=revision; BodyProfile=bodyProfile; Anchors=anchors; Emissions=emissions; Lights=lights; Trails=trails;
    }
    public static ModernEquipmentEffectsDefinition Parse(ReadOnlySpan<byte> utf8)
    {
        // The document is disposed when Parse returns, so every string is copied out of it before
        // the definition is built.
        using var document=ModernEquipmentJson.Document(utf8,"equipment effects descriptor"); var root=document.RootElement;
        // Fields runs before any field is read because the later GetProperty calls throw
        // KeyNotFoundException on a missing name, and Fields turns that case into
        // InvalidDataException instead.
        ModernEquipmentJson.Fields(root,"format","schemaVersion","assetId","revision","bodyProfile","anchors","emissions","lights","trails");
        if(ModernEquipmentJson.Text(root,"format",256)!="forge-equipment-effects"||ModernEquipmentJson.Integer(root,"schemaVersion",1,1)!=1) throw ModernEquipmentJson.Bad("Unsupported equipment effects format/version.");
        var assetId=ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(root,"assetId",256));
        var revision=ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(root,"revision",256));
        var bodyProfile=ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(root,"bodyProfile",256));
        // Anchor IDs must be unique ignoring case, so "Tip" and "tip" cannot both be declared.
        var anchors=new List<ModernEquipmentEffectAnchor>(); var anchorIds=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var item in ModernEquipmentJson.Array(root,"anchors",MaxAnchors))
        {
            ModernEquipmentJson.Fields(item,"id","component","position");
            var value=ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(item,"id",256));
            if(!anchorIds.Add(value)) throw ModernEquipmentJson.Bad("Duplicate equipment effect anchor ID.");
            var position=ModernEquipmentJson.Vector(item,"position",3);
            // Each coordinate must lie within ±1000; for example, 1000 is accepted and 1000.5 is
            // rejected.
            if(position.Any(static value=>Math.Abs(value)>1000f)) throw ModernEquipmentJson.Bad("Equipment effect anchor position exceeds component-local bounds.");
            anchors.Add(new(value,ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(item,"component",256)),position));
        }
        var effectIds=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A single ID set covers emissions, lights and trails, so an emission and a light cannot
        // share an ID. It is called inside each constructor argument list, so an emission's mesh
        // entries are checked before its ID.
        string EffectId(JsonElement item){var value=ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(item,"id",256));if(!effectIds.Add(value)) throw ModernEquipmentJson.Bad("Duplicate equipment effect ID.");return value;}
        var emissions=new List<ModernEquipmentEmission>();
        foreach(var item in ModernEquipmentJson.Array(root,"emissions",MaxEmissions))
        {
            ModernEquipmentJson.Fields(item,"id","component","meshes","rule");
            var meshes=new List<ModernPrimitiveSelector>(); var selectors=new HashSet<ModernPrimitiveSelector>();
            // Each emission needs between 1 and 4096 mesh entries.
            foreach(var entry in ModernEquipmentJson.Array(item,"meshes",4096,1))
            {
                ModernEquipmentJson.Fields(entry,"node","primitive");
                var node=ModernEquipmentJson.Text(entry,"node",256);
                // Node names go through Text but not Identifier, so any characters other than
                // separators and control characters are allowed. Only path separators and the
                // names "." and ".." are refused.
                if(node.Contains('/')||node.Contains('\\')||node is "."or"..") throw ModernEquipmentJson.Bad("Unsafe effect mesh selector.");
                var selector=new ModernPrimitiveSelector(node,ModernEquipmentJson.Integer(entry,"primitive",0,int.MaxValue));
                if(!selectors.Add(selector)) throw ModernEquipmentJson.Bad("Duplicate effect mesh selector.");
                meshes.Add(selector);
            }
            emissions.Add(new(EffectId(item),ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(item,"component",256)),meshes.AsReadOnly(),ParseRule(item.GetProperty("rule"))));
        }
        var lights=new List<ModernEquipmentLight>();
        foreach(var item in ModernEquipmentJson.Array(root,"lights",MaxLights))
        {
            ModernEquipmentJson.Fields(item,"id","anchor","radius","rule");
            // Radius must be greater than 0 and at most 5.
            lights.Add(new(EffectId(item),ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(item,"anchor",256)),Number(item,"radius",0f,5f),ParseRule(item.GetProperty("rule"))));
        }
        var trails=new List<ModernEquipmentTrail>();
        foreach(var item in ModernEquipmentJson.Array(root,"trails",MaxTrails))
        {
            ModernEquipmentJson.Fields(item,"id","baseAnchor","tipAnchor","lifetime","rule");
            // Lifetime must be greater than 0 and at most 0.5. The anchor names are checked here
            // only for shape, and they are resolved further down.
            trails.Add(new(EffectId(item),ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(item,"baseAnchor",256)),ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(item,"tipAnchor",256)),Number(item,"lifetime",0f,0.5f),ParseRule(item.GetProperty("rule"))));
        }
        // Any one kind of effect may be empty, but all three together may not.
        if(emissions.Count+lights.Count+trails.Count==0) throw ModernEquipmentJson.Bad("Equipment effects require at least one effect.");
        // Ordinal keys cannot collide, because anchor IDs were already made unique ignoring case.
        // Lookups against this dictionary are therefore case-sensitive, so a reference to "tip"
        // will not find an anchor declared as "Tip".
        var definitions=anchors.ToDictionary(static anchor=>anchor.Id,StringComparer.Ordinal);
        foreach(var trail in trails)
        {
            // Both trail anchors must exist on the same component and differ in at least one
            // coordinate; anchors at (0,0,0) and (0,0,0) fail, while (0,0,0) and (0,0.1,0) pass.
            if(!definitions.TryGetValue(trail.BaseAnchor,out var basePosition)||!definitions.TryGetValue(trail.TipAnchor,out var tipPosition)||basePosition.Component!=tipPosition.Component||basePosition.Position.SequenceEqual(tipPosition.Position)) throw ModernEquipmentJson.Bad("Equipment trail endpoints require distinct positions on one component.");
        }
        foreach(var light in lights)if(!definitions.ContainsKey(light.Anchor))throw ModernEquipmentJson.Bad("Equipment light references an unknown anchor.");
        return new(assetId,revision,bodyProfile,anchors.AsReadOnly(),emissions.AsReadOnly(),lights.AsReadOnly(),trails.AsReadOnly());
    }
    public void Validate(ModernEquipmentDefinition definition,ModernEquipmentVariant variant)
    {
        // Ties the effects to one package: the variant must belong to the definition, and asset
        // ID, revision and body profile must match exactly.
        if(!definition.Variants.Contains(variant)||AssetId!=definition.AssetId||Revision!=definition.Revision||BodyProfile!=variant.BodyProfile) throw ModernEquipmentJson.Bad("Equipment effects identity does not match the selected package variant.");
        var components=variant.Components.ToDictionary(static component=>component.Id,StringComparer.Ordinal);
        // Returns the component only when it exists and its mode is Rigid; any other case throws.
        ModernEquipmentComponent Rigid(string id)=>components.TryGetValue(id,out var value)&&value.Mode==ModernEquipmentMode.Rigid?value:throw ModernEquipmentJson.Bad("Equipment effects require an existing rigid component.");
        // Lights and trails are not checked here directly. They reach components only through
        // anchors, which Parse already resolved, so checking the anchors covers them.
        foreach(var anchor in Anchors)Rigid(anchor.Component);
        // Every mesh selector of an emission must appear in its component's own mesh list.
        foreach(var emission in Emissions){var component=Rigid(emission.Component);if(emission.Meshes.Any(selector=>!component.Meshes.Contains(selector)))throw ModernEquipmentJson.Bad("Equipment emission selects a primitive outside its component.");}
    }
    private static ModernEquipmentEffectRule ParseRule(JsonElement item)
    {
        ModernEquipmentJson.Fields(item,"activation","start","end","maxDistance","color","intensity");
        var activation=ModernEquipmentJson.Text(item,"activation",256);
        // Activation is case-sensitive and must be one of these eight names.
        if(activation is not("equipped"or"idle"or"walk"or"hurt"or"jump"or"run"or"die"or"attack"))throw ModernEquipmentJson.Bad("Unsupported equipment effect activation.");
        // Start and end may both sit on the 0 and 1 bounds, but start must be strictly earlier;
        // for example, 0 and 1 pass, while 0.5 and 0.5 fail.
        var start=Number(item,"start",0f,1f,true);var end=Number(item,"end",0f,1f,true);if(start>=end)throw ModernEquipmentJson.Bad("Equipment effect window requires start before end.");
        // Each of the three color channels must lie within 0 to 1.
        var color=ModernEquipmentJson.Vector(item,"color",3);if(color.Any(value=>value<0f||value>1f))throw ModernEquipmentJson.Bad("Equipment effect color must be normalized.");
        // maxDistance must be greater than 0 and at most 60, and intensity greater than 0 and at
        // most 8.
        return new(activation,start,end,Number(item,"maxDistance",0f,60f),color,Number(item,"intensity",0f,8f));
    }
    /// <summary>
    /// Accepts a finite number up to the maximum. The lower bound is exclusive unless allowZero is
    /// set, which makes it inclusive; for example, with bounds 0 and 5, an input of 0 fails without
    /// allowZero and passes with it.
    /// </summary>
    private static float Number(JsonElement item,string field,float minimumExclusive,float maximumInclusive,bool allowZero=false){var value=item.GetProperty(field);if(value.ValueKind!=JsonValueKind.Number||!value.TryGetSingle(out var decoded)||!float.IsFinite(decoded)||decoded>maximumInclusive||(allowZero?decoded<minimumExclusive:decoded<=minimumExclusive))throw ModernEquipmentJson.Bad("Invalid equipment effect number: "+field);return decoded;}
}
/// <summary>
/// Shared strict readers for equipment JSON; every rejection they raise is an InvalidDataException.
/// </summary>
internal static class ModernEquipmentJson
{
    internal static InvalidDataException Bad(string message)=>new(message);
    internal static JsonDocument Document(ReadOnlySpan<byte> utf8,string contract)
    {
        // Input must be between 1 byte and 1 MiB, and nesting is limited to 32 levels.
        if(utf8.Length==0||utf8.Length>1048576)throw Bad(contract+" must contain between 1 byte and 1 MiB.");
        // The span is copied to an array because JsonDocument keeps referring to its input memory,
        // which a span cannot guarantee. Parser errors are rewrapped so callers see a single
        // exception type.
        try{return JsonDocument.Parse(utf8.ToArray(),new JsonDocumentOptions{MaxDepth=32});}catch(JsonException exception){throw new InvalidDataException("Malformed "+contract+" JSON.",exception);}
    }
    internal static void Fields(JsonElement item,params string[] fields)
    {
        if(item.ValueKind!=JsonValueKind.Object)throw Bad("Expected an equipment object.");
        var seen=new HashSet<string>(StringComparer.Ordinal);
        // Property names are decoded one by one so that invalid UTF-16 in a name becomes a data
        // error. A repeated name fails here even when it is an expected field.
        foreach(var property in item.EnumerateObject()){string name;try{name=property.Name;}catch(InvalidOperationException exception){throw new InvalidDataException("Invalid Unicode in equipment field name.",exception);}if(!fields.Contains(name,StringComparer.Ordinal)||!seen.Add(name))throw Bad("Unknown or duplicate equipment field: "+name);}
        // After the unknown and duplicate check, this requires every listed field to be present,
        // so the object has exactly the listed fields.
        foreach(var field in fields)if(!seen.Contains(field))throw Bad("Missing equipment field: "+field);
    }
    /// <summary>
    /// Checks the kind and the length range (min defaults to 0) before handing back an enumerator.
    /// </summary>
    internal static JsonElement.ArrayEnumerator Array(JsonElement item,string field,int max,int min=0){var value=item.GetProperty(field);if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()<min||value.GetArrayLength()>max)throw Bad("Invalid equipment collection: "+field);return value.EnumerateArray();}
    internal static string Text(JsonElement item,string field,int max=256)=>String(item.GetProperty(field),max);
    internal static string String(JsonElement value,int max=256)
    {
        if(value.ValueKind!=JsonValueKind.String)throw Bad("Expected an equipment string.");string text;try{text=value.GetString()!;}catch(InvalidOperationException exception){throw new InvalidDataException("Invalid Unicode in equipment string.",exception);}
        // Empty, whitespace-only or over-long text is refused, as is any control character; the
        // length is counted in UTF-16 characters.
        if(string.IsNullOrWhiteSpace(text)||text.Length>max||text.Any(char.IsControl))throw Bad("Invalid equipment string.");return text;
    }
    internal static string Identifier(string value)
    {
        // Allows at most 128 ASCII letters, digits and '_', '.', '-', '/', with no empty, "." or
        // ".." segment between slashes; for example, "blade/tip-1" passes, while "a//b", "/a" and
        // "a/../b" fail.
        if(value.Length>128||value.Any(static c=>!(char.IsAsciiLetterOrDigit(c)||c is '_'or'.'or'-'or'/'))||value.Split('/').Any(static part=>part is ""or"."or".."))throw Bad("Unsafe equipment identifier.");return value;
    }
    /// <summary>
    /// Requires exactly 64 characters, each a digit or a lowercase letter from a to f; uppercase
    /// hex is rejected.
    /// </summary>
    internal static string Hash(string value)=>value.Length!=64||value.Any(static c=>c is<'0' or>'9' and<'a' or>'f')?throw Bad("Equipment requires a lowercase SHA-256 hash."):value;
    /// <summary>
    /// The default range is 0 to 65535, and callers widen it as needed.
    /// </summary>
    internal static int Integer(JsonElement item,string field,int min=0,int max=ushort.MaxValue){var value=item.GetProperty(field);if(value.ValueKind!=JsonValueKind.Number||!value.TryGetInt32(out var decoded)||decoded<min||decoded>max)throw Bad("Invalid equipment integer: "+field);return decoded;}
    /// <summary>
    /// Zero and values outside the uint range are rejected.
    /// </summary>
    internal static uint ItemId(JsonElement item){var value=item.GetProperty("itemId");if(value.ValueKind!=JsonValueKind.Number||!value.TryGetUInt32(out var decoded)||decoded==0)throw Bad("Equipment itemId must be a positive unsigned integer.");return decoded;}
    internal static ModernAssetFile File(JsonElement item,long maxBytes,string extension)
    {
        // The path is limited to 511 characters and must end with the given extension, compared
        // ignoring case.
        Fields(item,"path","sha256","bytes");var path=Text(item,"path",511);ModernAssetPath.Validate(path);if(!path.EndsWith(extension,StringComparison.OrdinalIgnoreCase))throw Bad("Unsupported equipment file type: "+path);
        // The byte count must be between 1 and maxBytes.
        var bytes=item.GetProperty("bytes");if(bytes.ValueKind!=JsonValueKind.Number||!bytes.TryGetInt64(out var decoded)||decoded<=0||decoded>maxBytes)throw Bad("Invalid equipment file byte count: "+path);
        return new(path,Hash(Text(item,"sha256",256)),decoded);
    }
    internal static IReadOnlyList<float> Vector(JsonElement item,string field,int length)
    {
        // Requires exactly `length` finite numbers, since min and max are both set to length.
        var values=new List<float>(length);foreach(var entry in Array(item,field,length,length)){if(entry.ValueKind!=JsonValueKind.Number||!entry.TryGetSingle(out var value)||!float.IsFinite(value))throw Bad("Expected finite equipment fit number: "+field);values.Add(value);}return values.AsReadOnly();
    }
    /// <summary>
    /// TryParse also accepts numeric text and surrounding whitespace, so IsDefined drops undefined
    /// values and the ToString comparison demands the exact member name; for example, "1" or "
    /// Name" is refused.
    /// </summary>
    internal static ModernBodyRegion Region(string name)=>Enum.TryParse<ModernBodyRegion>(name,out var value)&&Enum.IsDefined(value)&&value.ToString()==name?value:throw Bad("Unknown equipment body region: "+name);
}
public sealed class ModernEquipmentMotionIdentity
{
    public string AssetId { get; }
    public string Revision { get; }
    internal ModernEquipmentMotionIdentity(string assetId,string revision){AssetId=assetId;Revision=revision;}
}
public sealed class ModernEquipmentMotionBake
{
    public string Clip { get; }
    public string ClipSha256 { get; }
    public string PhysicsSha256 { get; }
    public double Duration { get; }
    public bool Loop { get; }
    public string Node { get; }
    public int Primitive { get; }
    public ModernAssetFile File { get; }
    internal ModernEquipmentMotionBake(string clip,string clipSha256,string physicsSha256,double duration,bool loop,string node,int primitive,ModernAssetFile file)
    {Clip=clip;ClipSha256=clipSha256;PhysicsSha256=physicsSha256;Duration=duration;Loop=loop;Node=node;Primitive=primitive;File=file;}
}
public sealed record ModernEquipmentInitializationClip(string Clip,string ClipSha256,double Duration,bool Loop);

public sealed class ModernEquipmentMotionLod
{
    public int Level { get; }
    public ModernAssetFile Physics { get; }
    public ModernAssetFile Geometry { get; }
    public ModernAssetFile Binding { get; }
    public ModernAssetFile? Seeds { get; }
    public ModernAssetFile? Surface { get; }
    public IReadOnlyList<ModernEquipmentMotionBake> Bakes { get; }
    public IReadOnlyList<ModernEquipmentInitializationClip> InitializationClips { get; }
    /// <summary>
    /// Seeds and Surface are optional, and a missing initialization clip list becomes an empty
    /// array so callers never see null.
    /// </summary>
    internal ModernEquipmentMotionLod(int level,ModernAssetFile physics,ModernAssetFile geometry,ModernAssetFile binding,IReadOnlyList<ModernEquipmentMotionBake> bakes,ModernAssetFile? seeds=null,IReadOnlyList<ModernEquipmentInitializationClip>? initializationClips=null,ModernAssetFile? surface=null)
    {Level=level;Physics=physics;Geometry=geometry;Binding=binding;Bakes=bakes;Seeds=seeds;InitializationClips=initializationClips??Array.Empty<ModernEquipmentInitializationClip>();Surface=surface;}
}
public sealed class ModernEquipmentMotionCombination
{
    public const string ExactEquipment="exact-equipment",Body="body";
    public string Id { get; }
    public string CollisionScope { get; }
    public IReadOnlyList<ModernEquipmentMotionIdentity> Equipment { get; }
    public IReadOnlyList<ModernEquipmentMotionLod> Lods { get; }
    /// <summary>
    /// The default collision scope is the same text as ExactEquipment.
    /// </summary>
    internal ModernEquipmentMotionCombination(string id,IReadOnlyList<ModernEquipmentMotionIdentity> equipment,IReadOnlyList<ModernEquipmentMotionLod> lods,string collisionScope="exact-equipment"){Id=id;Equipment=equipment;Lods=lods;CollisionScope=collisionScope;}
}
