/*
 * Parses JSON that names surface regions as sets of triangles on mesh primitives, with one set per
 * level of detail, for both equipment items and a standalone body coverage document.
 * ModernSurfaceCoverage.Parse reads one equipment item's surface class, its regions, its hide
 * entries and its hideHair flag. It then checks each region against the caller's authored LOD
 * levels and owned primitives. ParseRegions is the shared region reader, also used by
 * ModernBodyCoverageDefinition.Parse after that parser checks the format tag and schema version.
 * Validation failures raised here go through ModernEquipmentJson.Bad.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace RenraDex.Core.Modern;

public sealed record ModernTriangleRegionLod(
    int Level, IReadOnlyList<ModernTriangleRegionMesh> Meshes);

public sealed record ModernSurfaceRegion(
    string Id, IReadOnlyList<ModernTriangleRegionLod> Lods);

public sealed record ModernSurfaceHide(string Surface, string Region);

public sealed class ModernSurfaceCoverage
{
    public string Surface { get; }
    public IReadOnlyList<ModernSurfaceRegion> Regions { get; }
    public IReadOnlyList<ModernSurfaceHide> Hides { get; }
    public bool HideHair { get; }

    private ModernSurfaceCoverage(
        string surface, IReadOnlyList<ModernSurfaceRegion> regions,
        IReadOnlyList<ModernSurfaceHide> hides, bool hideHair)
    {
        Surface=surface; Regions=regions; Hides=hides; HideHair=hideHair;
    }

    /// <summary>
    /// A single shared instance with surface "none", no regions, no hides and hideHair false.
    /// </summary>
    public static ModernSurfaceCoverage Empty { get; } = new(
        "none", Array.Empty<ModernSurfaceRegion>(), Array.Empty<ModernSurfaceHide>(), false);

    internal static ModernSurfaceCoverage Parse(
        JsonElement item, IReadOnlyList<ModernPrimitiveSelector> owned, IEnumerable<int> levels)
    {
        ModernEquipmentJson.Fields(item,"surface","regions","hides","hideHair");
        string surface=ModernEquipmentJson.Text(item,"surface");
        if(surface is not ("none" or "hair" or "garment"))
            throw ModernEquipmentJson.Bad("Invalid equipment coverage surface.");
        IReadOnlyList<ModernSurfaceRegion> regions=ParseRegions(item);
        // A "none" surface may still carry hides and a hideHair flag; only regions are forbidden
        // for it.
        if(surface=="none" && regions.Count>0) throw ModernEquipmentJson.Bad(
            "Unclassified equipment cannot publish coverage regions.");
        // ParseRegions already rejects duplicate levels, so set equality means an exact match:
        // with levels {0,1}, a region with LODs {0,1} passes, while {0} or {0,1,2} fails.
        HashSet<int> expected=levels.ToHashSet();
        foreach (ModernSurfaceRegion region in regions) {
            if(!expected.SetEquals(region.Lods.Select(l=>l.Level)))
                throw ModernEquipmentJson.Bad("Region must describe exactly all authored LODs.");
            // Owned is matched by record value equality on Node and Primitive, not by reference.
            if(region.Lods.SelectMany(l=>l.Meshes).Any(m=>!owned.Contains(m.Selector)))
                throw ModernEquipmentJson.Bad("Region selects an unowned primitive.");
        }
        List<ModernSurfaceHide> hides=new();
        foreach(JsonElement h in ModernEquipmentJson.Array(item,"hides",128,0)) {
            ModernEquipmentJson.Fields(h,"surface","region");
            ModernSurfaceHide hide=new(ModernEquipmentJson.Text(h,"surface"),
                ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(h,"region")));
            // Record equality makes a repeated (surface, region) pair a duplicate. "body" is a
            // valid hide target even though it is not a valid coverage surface. The hide's region
            // name is not checked against any region list here.
            if(hide.Surface is not ("body" or "hair" or "garment")||hides.Contains(hide))
                throw ModernEquipmentJson.Bad("Invalid or duplicate surface hide.");
            hides.Add(hide);
        }
        JsonElement hideHair=item.GetProperty("hideHair");
        // The kind is checked first because GetBoolean would otherwise throw its own exception
        // instead of the Bad error.
        if(hideHair.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            throw ModernEquipmentJson.Bad("hideHair must be boolean.");
        return new(surface,regions,hides.AsReadOnly(),hideHair.GetBoolean());
    }

    internal static IReadOnlyList<ModernSurfaceRegion> ParseRegions(JsonElement owner)
    {
        // Region ids clash case-insensitively, so "Arm" and "arm" count as duplicates. The
        // triangles and selectors counters span every region and LOD of the owner, which caps the
        // totals at 131072 ordinals and 4096 selectors rather than capping each mesh.
        List<ModernSurfaceRegion> regions=new(); HashSet<string> regionIds=new(StringComparer.OrdinalIgnoreCase);
        int triangles=0, selectors=0;
        foreach(JsonElement region in ModernEquipmentJson.Array(owner,"regions",128,0)) {
            ModernEquipmentJson.Fields(region,"id","lods");
            string id=ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(region,"id"));
            if(!regionIds.Add(id)) throw ModernEquipmentJson.Bad("Duplicate surface region.");
            List<ModernTriangleRegionLod> lods=new(); HashSet<int> levelIds=new();
            foreach(JsonElement lod in ModernEquipmentJson.Array(region,"lods",4,1)) {
                ModernEquipmentJson.Fields(lod,"level","meshes");
                int level=ModernEquipmentJson.Integer(lod,"level",0,3);
                if(!levelIds.Add(level)) throw ModernEquipmentJson.Bad("Duplicate region LOD.");
                List<ModernTriangleRegionMesh> meshes=new(); HashSet<ModernPrimitiveSelector> selectorSet=new();
                foreach(JsonElement mesh in ModernEquipmentJson.Array(lod,"meshes",4096,0)) {
                    ModernEquipmentJson.Fields(mesh,"node","primitive","topologySha256","triangles");
                    string node=ModernEquipmentJson.Text(mesh,"node");
                    // Node names must be plain names: path separators and the "." or ".." entries
                    // are rejected.
                    if(node.Contains('/')||node.Contains('\\')||node=="."||node=="..")
                        throw ModernEquipmentJson.Bad("Invalid surface selector.");
                    ModernPrimitiveSelector selector=new(node,ModernEquipmentJson.Integer(mesh,"primitive",0,int.MaxValue));
                    // selectorSet is rebuilt for each LOD, so the same primitive may appear again
                    // in another LOD or region. The short-circuit means a duplicate fails before
                    // the global counter is incremented.
                    if(!selectorSet.Add(selector)||++selectors>4096) throw ModernEquipmentJson.Bad(
                        "Duplicate or excessive region selectors.");
                    string topology=ModernEquipmentJson.Hash(ModernEquipmentJson.Text(mesh,"topologySha256"));
                    // Starting last at -1 forces the first ordinal to be at least 0. For example,
                    // [0,3,7] passes while [0,3,3] or [5,2] fails. TryGetInt32 also rejects
                    // fractional or out-of-range numbers.
                    List<int> values=new(); int last=-1;
                    foreach(JsonElement n in ModernEquipmentJson.Array(mesh,"triangles",131072,1)) {
                        int value;
                        if(n.ValueKind!=JsonValueKind.Number || !n.TryGetInt32(out value) || value<=last || ++triangles>131072)
                            throw ModernEquipmentJson.Bad("Region triangle ordinals must be bounded, unique and strictly increasing.");
                        values.Add(value); last=value;
                    }
                    meshes.Add(new(selector,topology,values.AsReadOnly()));
                }
                lods.Add(new(level,meshes.AsReadOnly()));
            }
            regions.Add(new(id,lods.AsReadOnly()));
        }
        return regions.AsReadOnly();
    }
}

public sealed class ModernBodyCoverageDefinition
{
    private ModernBodyCoverageDefinition(
        string profile,string rig,IReadOnlyList<ModernSurfaceRegion> regions)
    { BodyProfile=profile; RigSignature=rig; Regions=regions; }
    public string BodyProfile { get; }
    public string RigSignature { get; }
    public IReadOnlyList<ModernSurfaceRegion> Regions { get; }

    public static ModernBodyCoverageDefinition Parse(ReadOnlySpan<byte> utf8)
    {
        using JsonDocument document=ModernEquipmentJson.Document(utf8,"body coverage");
        JsonElement root=document.RootElement;
        ModernEquipmentJson.Fields(root,"format","schemaVersion","bodyProfile","rigSignature","regions");
        // Both the format tag and schema version 1 must match, or the whole document is rejected.
        if(ModernEquipmentJson.Text(root,"format")!="forge-body-coverage"
            || ModernEquipmentJson.Integer(root,"schemaVersion",1,1)!=1)
            throw ModernEquipmentJson.Bad("Unsupported body coverage format.");
        return new(ModernEquipmentJson.Identifier(ModernEquipmentJson.Text(root,"bodyProfile")),
            ModernEquipmentJson.Hash(ModernEquipmentJson.Text(root,"rigSignature")),
            ModernSurfaceCoverage.ParseRegions(root));
    }
}

/// <summary>
/// Value equality on this record is what lets HashSet and Contains detect repeated or owned
/// primitives.
/// </summary>
public sealed record ModernPrimitiveSelector(string Node, int Primitive);

public sealed record ModernWardrobeBodyRegion(
    ModernBodyRegion Region, IReadOnlyList<ModernPrimitiveSelector> Meshes);
