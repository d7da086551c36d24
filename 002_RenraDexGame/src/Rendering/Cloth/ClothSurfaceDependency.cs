/*
 * Checks an optional cloth surface-contact payload against the schema2 physics JSON that declares
 * it, then parses it into a surface asset. Load accepts no declaration with no dependency
 * (returning null) or both together. It then checks exact keys, relative paths, size and hash
 * pins, the physics schema and mode, and single ownership of the collision group, and finally
 * recomputes the payload's SHA-256. Any failed check throws InvalidDataException.
 */
using RenraDex.Core.Modern;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenraDex.Game.Rendering.Cloth;

/// <summary>Verified surface payload plus the schema2 hashes that inherited its physics/model/body binding.</summary>
internal sealed record ClothSurfaceDependency(ModernAssetFile Reference, string PhysicsPath, byte[] Bytes, string ModelSha256, string BodySha256);
internal static class ClothSurfaceReference
{
    private static void Check(bool condition, string message){ if(!condition) throw new InvalidDataException(message); }
    private static void Keys(JsonElement value, params string[] keys)
    {
        Check(value.ValueKind==JsonValueKind.Object,"Surface object required.");
        var seen=new HashSet<string>(StringComparer.Ordinal);
        // Each property must be new and on the allowed list; with the count check that follows,
        // the object holds every listed key exactly once.
        foreach(var property in value.EnumerateObject()) Check(seen.Add(property.Name)&&keys.Contains(property.Name),"Unknown or duplicate surface property.");
        Check(seen.Count==keys.Length,"Incomplete surface object.");
    }
    private static string Text(JsonElement value,string key) => value.GetProperty(key).GetString() ?? throw new InvalidDataException("Missing surface text.");
    private static string Relative(string value)
    {
        // Rejects empty paths, backslashes, colons and any empty, "." or ".." segment, so "a//b",
        // "./a" and "c:/a" all fail.
        Check(value.Length>0&&!value.Contains('\\')&&!value.Contains(':')&&value.Split('/').All(x=>x.Length>0&&x!="."&&x!=".."),"Unsafe surface path.");
        return value;
    }
    /// <summary>
    /// Accepts only 64 lowercase hex digits, which is why the recomputed digest is lowercased
    /// before comparison.
    /// </summary>
    private static bool Hash(string value)=>value.Length==64&&value.All(c=>c is >= '0' and <= '9' or >= 'a' and <= 'f');

    internal static PaidSurfaceAsset? Load(ClothSurfaceDependency? dependency, JsonElement physics,string[] joints,out string? collisionGroup)
    {
        collisionGroup=null;
        bool declared=physics.TryGetProperty("surfaceContact",out var surface);
        // TryGetProperty alone does not reveal a repeated key, so matching names are counted
        // separately.
        Check(physics.EnumerateObject().Count(p=>p.NameEquals("surfaceContact"))<=1,"Duplicate surfaceContact.");
        if(!declared&&dependency==null) return null;
        Check(declared&&dependency!=null,"Incomplete surface dependency.");
        var file=dependency!.Reference;
        Keys(surface,"schemaVersion","file","bytes","sha256","collisionGroup");
        var canonical=Relative(file.Path);
        var physicsPath=Relative(dependency.PhysicsPath);
        var name=Relative(Text(surface,"file"));
        // The file name is resolved in the physics file's folder: physics "a/b/p.json" with file
        // "s.json" must give the reference path "a/b/s.json"; a physics path without "/" leaves
        // the name unprefixed.
        Check(surface.GetProperty("schemaVersion").GetInt32()==1&&physicsPath[..(physicsPath.LastIndexOf('/')+1)]+name==canonical,"Surface paths disagree.");
        // Size must be 1 to 4194304 bytes and agree across the reference, the loaded array and the
        // JSON pin.
        Check(file.Bytes>0&&file.Bytes<=4194304&&dependency.Bytes.Length==file.Bytes&&surface.GetProperty("bytes").GetInt64()==file.Bytes&&Hash(file.Sha256)&&Text(surface,"sha256")==file.Sha256,"Surface payload pin mismatch.");
        Check(physics.GetProperty("schemaVersion").GetInt32()==2&&Text(physics,"modelSha256")==dependency.ModelSha256&&Hash(dependency.ModelSha256)&&Hash(dependency.BodySha256)&&Text(physics.GetProperty("simulation"),"presentationMode")=="current-pose"&&!physics.TryGetProperty("seedBank",out _),"Surface requires current-pose live schema2.");
        string group=Text(surface,"collisionGroup");
        Check(physics.GetProperty("proxies").EnumerateArray().Count(p=>Text(p,"collisionGroup")==group)==1,"Exactly one proxy must own the surface group.");
        Check(Convert.ToHexString(SHA256.HashData(dependency.Bytes)).ToLowerInvariant()==file.Sha256,"Surface checksum mismatch.");
        // Strict UTF-8 decoding throws on invalid byte sequences instead of substituting
        // characters.
        var paid=PaidSurfaceAsset.Parse(new UTF8Encoding(false,true).GetString(dependency.Bytes),dependency.ModelSha256,dependency.BodySha256,joints,group);
        // Assigned only after parsing succeeds, so any throw leaves the out value null.
        collisionGroup=group;
        return paid;
    }
}
