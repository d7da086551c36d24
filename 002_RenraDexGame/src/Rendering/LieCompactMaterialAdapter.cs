/*
 * Rebuilds the 35 level-2 render views of one loaded companion model into 36 views with new
 * material assignments. It only does so once a material descriptor, a runtime graph, the source
 * GLB files and the package contents all match fixed counts and SHA-256 hashes. Apply drives the
 * whole path: it reads and cross-checks the JSON, confirms the canonical views match the graph,
 * then builds replacement views through View and stages owned textures through Own. Private
 * LoadedMesh members are read and written by reflection through Property and Set. The level-2 list
 * is swapped only after every check passes, and new views are disposed if any step throws.
 */
using RenraDex.Game.Rendering.Compact;
using ImageSharp=SixLabors.ImageSharp; using ImageSharpImage=SixLabors.ImageSharp.Image;
using ImageSharpRgba=SixLabors.ImageSharp.PixelFormats.Rgba32; using ImageSharpGeometry=SixLabors.ImageSharp.Point;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

public static class LieCompactMaterialAdapter
{
    /// <summary>
    /// Every validation failure goes through this helper, so callers see one InvalidDataException
    /// type carrying a short reason.
    /// </summary>
    private static void Require(bool ok, string why) { if (!ok) throw new InvalidDataException(why); }
    /// <summary>
    /// Lowercase hex SHA-256 is the form compared against every hash string in the descriptors, so
    /// uppercase JSON hashes would fail.
    /// </summary>
    private static string Hash(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
    /// <summary>
    /// Looks up instance properties of either visibility by exact name, throwing if the property is
    /// absent so a mismatched runtime fails loudly instead of silently skipping a field.
    /// </summary>
    private static System.Reflection.PropertyInfo Property(string n) =>
        typeof(LoadedMesh).GetProperty(n, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                                          System.Reflection.BindingFlags.NonPublic)
        ?? throw new InvalidOperationException("Runtime189 property missing: " + n);
    private static void Set(LoadedMesh m, string n, object? v) => Property(n).SetValue(m, v);
    /// <summary>
    /// Rejects any property that is repeated or not in the allowed list; it does not require the
    /// listed fields to exist, so a missing field fails later when GetProperty throws
    /// KeyNotFoundException.
    /// </summary>
    private static void Keys(JsonElement e, params string[] allowed)
    {
        Require(e.ValueKind == JsonValueKind.Object, "Expected object");
        var seen = new HashSet<string>();
        foreach (var p in e.EnumerateObject()) Require(seen.Add(p.Name) && allowed.Contains(p.Name), "Unknown/duplicate material field " + p.Name);
    }
    /// <summary>
    /// Walks arrays and objects recursively, rejecting numbers that do not read as finite doubles
    /// and duplicate keys at every depth; strings and literals pass untouched.
    /// </summary>
    private static void Finite(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Number) { Require(double.IsFinite(e.GetDouble()), "Nonfinite material value"); return; }
        if (e.ValueKind == JsonValueKind.Array) foreach (var x in e.EnumerateArray()) Finite(x);
        else if (e.ValueKind == JsonValueKind.Object) { var seen = new HashSet<string>(); foreach (var p in e.EnumerateObject()) { Require(seen.Add(p.Name), "Duplicate material key"); Finite(p.Value); } }
    }
    private static string Safe(string root, string rel) => CompactContentReader.Resolve(root, rel);
    /// <summary>
    /// Hashes the still-encoded base-color image that the GLB embeds for the source mesh's
    /// primitive, so the descriptor can pin the exact image bytes rather than decoded pixels.
    /// </summary>
    private static string SourceImageHash(string baseRoot, LoadedMesh source)
    {
        var b = CompactContentReader.ReadBytes(baseRoot, "model.glb", 512L << 20);
        // The GLB header is 12 bytes (magic, version 2, total length), so the length field must
        // equal the file size exactly.
        Require(b.Length > 28 && BitConverter.ToUInt32(b, 0) == 0x46546C67 &&
                BitConverter.ToUInt32(b, 4) == 2 && BitConverter.ToUInt32(b, 8) == b.Length, "Source GLB header");
        // The JSON chunk header sits at offsets 12–19 with its data from 20; requiring jl <=
        // length - 28 leaves room for the following binary chunk header.
        int jl = checked((int)BitConverter.ToUInt32(b, 12)); Require(BitConverter.ToUInt32(b, 16) == 0x4E4F534A && jl <= b.Length - 28, "Source GLB JSON chunk");
        using var doc = JsonDocument.Parse(b.AsMemory(20, jl));
        // The binary chunk header follows the JSON data at 20 + jl, and its payload starts 8 bytes
        // later.
        var r = doc.RootElement; int bi = 20 + jl; Require(BitConverter.ToUInt32(b, bi + 4) == 0x004E4942, "Source GLB binary chunk");
        int bl = checked((int)BitConverter.ToUInt32(b, bi)); Require(bl <= b.Length - bi - 8, "Source GLB binary length");
        // Exactly one node may carry the source mesh's node name; zero or several matches are
        // rejected rather than picking one.
        var tail = r.GetProperty("nodes").EnumerateArray().Where(x=>x.TryGetProperty("name", out var n0) && n0.GetString()==source.SourceNodeName).ToArray();
        Require(tail.Length == 1, "Source hair node identity");
        var prim = r.GetProperty("meshes")[tail[0].GetProperty("mesh").GetInt32()].GetProperty("primitives")[source.PrimitiveIndex];
        var mat = r.GetProperty("materials")[prim.GetProperty("material").GetInt32()];
        var tex = mat.GetProperty("pbrMetallicRoughness").GetProperty("baseColorTexture").GetProperty("index").GetInt32();
        int image = r.GetProperty("textures")[tex].GetProperty("source").GetInt32();
        var bv = r.GetProperty("bufferViews")[r.GetProperty("images")[image].GetProperty("bufferView").GetInt32()];
        Require(bv.GetProperty("buffer").GetInt32()==0, "Source hair image buffer");
        int off = bv.TryGetProperty("byteOffset", out var oe)?oe.GetInt32():0, len=bv.GetProperty("byteLength").GetInt32();
        // Written as off <= bl - len so the bounds check cannot overflow; the slice must lie
        // wholly inside the binary chunk payload.
        Require(off>=0 && len>0 && off <= bl-len, "Source hair image bounds");
        return Hash(b.AsSpan(20+jl+8+off,len).ToArray());
    }
    private static int[] Ints(JsonElement e) => e.EnumerateArray().Select(x => x.GetInt32()).ToArray();
    /// <summary>
    /// Returns exactly count coordinates in array order, each a finite [u, v] pair inside the
    /// closed unit square.
    /// </summary>
    private static Vector2[] UV(JsonElement e, int count)
    {
        Require(e.GetArrayLength() == count, "Material UV count");
        var result = new Vector2[count]; int p = 0;
        foreach (var pair in e.EnumerateArray())
        {
            Require(pair.GetArrayLength()==2, "Material UV shape"); float u=pair[0].GetSingle(), v=pair[1].GetSingle();
            Require(float.IsFinite(u)&&float.IsFinite(v)&&u>=0&&u<=1&&v>=0&&v<=1,"Material UV domain"); result[p++]=new Vector2(u,v);
        }
        return result;
    }
    /// <summary>
    /// Builds a fresh level-2 mesh over a subset of a canonical view: new vertex i stands for
    /// canonical vertex map[i], so source-vertex indices, vertices and skin influences are all
    /// picked through map, material flags are copied, and uv[i] replaces each texture coordinate.
    /// </summary>
    private static LoadedMesh View(LoadedMesh canonical, int[] map, int[] indices, Vector2[] uv)
    {
        var source = canonical.LodSourceMesh ?? throw new InvalidDataException("Missing source identity");
        // Translates each picked canonical vertex back to its index in the original source mesh,
        // which CreateMesh needs to address the source geometry.
        var sourceMap = map.Select(i => canonical.LodSourceVertexIndices[i]).ToArray();
        var mesh = CompanionLodAsset.CreateMesh(source, 2, sourceMap, indices, 0);
        mesh.SourceVertices = map.Select(i=>canonical.SourceVertices[i]).ToArray();
        mesh.FullSkinInfluences = canonical.FullSkinInfluences is null ? null : map.Select(i=>canonical.FullSkinInfluences[i]).ToArray();
        mesh.MaterialName = canonical.MaterialName; mesh.MaterialDoubleSided = canonical.MaterialDoubleSided;
        mesh.BaseColorFactor = canonical.BaseColorFactor; mesh.NeedsAlphaBlend = canonical.NeedsAlphaBlend; mesh.UsesAlphaMask = canonical.UsesAlphaMask;
        for (int i = 0; i < map.Length; i++) mesh.SourceVertices[i].TextureCoordinate = uv[i];
        return mesh;
    }
    /// <summary>
    /// Validates one owned texture entry and stages its decoded pixels on the view, detaching any
    /// texture the view would otherwise reuse.
    /// </summary>
    private static void Own(LoadedMesh view, JsonElement t, string root, Dictionary<string,(long,string)> payloads)
    {
        // Reject source refs, aliases, premultiplied policy drift, and oversized graphs before any pixel decoding.
        Keys(t,"kind","path","sha256","width","height","rgba8Bytes","mipmaps","surfaceFormat","alphaProfile","addressU","addressV","samplerFilter","maxAnisotropy","role");
        // rgba8Bytes must equal width × height × 4; the 274 × 144 cap texture, for instance, must
        // declare 157,824 bytes.
        var rel=t.GetProperty("path").GetString()!;var hash=t.GetProperty("sha256").GetString()!;int w=t.GetProperty("width").GetInt32(),h=t.GetProperty("height").GetInt32();
        Require(t.GetProperty("kind").GetString()=="OwnedRGBA8"&&t.GetProperty("surfaceFormat").GetString()=="Color"&&
                t.GetProperty("alphaProfile").GetString()=="straight-runtime-ready"&&!t.GetProperty("mipmaps").GetBoolean()&&
                t.GetProperty("addressU").GetString()=="Wrap"&&t.GetProperty("addressV").GetString()=="Wrap"&&
                t.GetProperty("samplerFilter").GetString()=="Anisotropic"&&t.GetProperty("maxAnisotropy").GetInt32()==4&&w>0&&h>0&&w<=4096&&h<=4096&&
                t.GetProperty("rgba8Bytes").GetInt64()==(long)w*h*4,"Owned material policy mismatch");
        // The path must appear in the material payload list with the same hash, so a texture entry
        // cannot point at a file outside that list.
        Require(payloads.TryGetValue(rel,out var payload)&&payload.Item2==hash,"Unlisted texture");
        // The read limit is the declared size capped at 256 MiB, and the length check afterwards
        // catches a file shorter than declared.
        var bytes=CompactContentReader.ReadBytes(root,rel,Math.Min(payload.Item1,256L<<20));
        Require(bytes.Length==payload.Item1&&Hash(bytes)==hash,"Texture payload differs");
        using var probe=ImageSharpImage.Load<ImageSharpRgba>(bytes);Require(probe.Width==w&&probe.Height==h,"Decoded texture dimensions differ");
        // Copies decoded Rgba32 rows into a row-major Color array, index y × w + x, keeping
        // straight (non-premultiplied) channel values.
        var pixels=new Color[w*h]; probe.ProcessPixelRows(rows=>{for(int y=0;y<h;y++){var row=rows.GetRowSpan(y);for(int x=0;x<w;x++){var px=row[x];pixels[y*w+x]=new Color(px.R,px.G,px.B,px.A);}}});
        // Clearing the texture, owned texture and resource key and marking the material
        // independent makes this view allocate its own texture from the pending pixels instead of
        // sharing another's.
        view.Texture=null; Set(view,"OwnedEnhancedTexture",null); Set(view,"BorrowsEnhancedTexture",false); Set(view,"MaterialTextureResourceKey",string.Empty); Set(view,"HasIndependentLodMaterial",true);
        view.PendingTexturePixels=pixels; view.PendingTextureWidth=w; view.PendingTextureHeight=h; view.PendingTextureMipmap=false; view.PendingTextureSourceSha256=hash; view.PendingTextureAlphaProfile="straight-runtime-ready";
        view.TextureAddressU=TextureAddressMode.Wrap; view.TextureAddressV=TextureAddressMode.Wrap;
    }
    /// <summary>
    /// Runs once per model, before GPU upload; on success the model's level-2 list holds the new 36
    /// views and the two replaced canonical views are disposed.
    /// </summary>
    public static Installation Apply(LoadedModel model, string directory)
    {
        // Probes both adapter-only properties up front so a runtime lacking them fails before any
        // file is read.
        _=Property("CompactGraphVertexMap");_=Property("CompactMaterialSamplerOverride");
        var baseRoot=CompactContentReader.Root(directory);
        // Source GLB files are resolved next to the model's own source path, not inside the
        // package directory.
        string sourceRoot=CompactContentReader.Root(Path.GetDirectoryName(Path.GetFullPath(model.SourcePath))!);
        var materialBytes=CompactContentReader.ReadBytes(baseRoot,"clod-materials.json",8L<<20);Require(materialBytes.Length<=8<<20,"Material descriptor too large");
        // Depth is capped at 32 and every number is checked finite before any field is trusted.
        using var materials=System.Text.Json.JsonDocument.Parse(materialBytes.AsMemory(),new System.Text.Json.JsonDocumentOptions{MaxDepth=32});var m=materials.RootElement;Finite(m);
        Keys(m,"format","version","character","sourceGraphSha256","sourceFiles","provenance","geometry","armor","hair","borrowedSourceHair","expectedOwnedRgba8Bytes","savedRgba8Bytes","removedAtlasSha256","payloads");
        Require(m.GetProperty("format").GetString()=="companion-lod-materials"&&m.GetProperty("version").GetInt32()==1&&m.GetProperty("character").GetInt32()==50020,"Wrong material scope");
        // The descriptor binds to exactly one graph: any byte change in graph.json changes this
        // hash and stops the install.
        var graph=CompactContentReader.ReadBytes(baseRoot,"graph.json",64L<<20);var graphSha=Hash(graph);Require(graphSha==m.GetProperty("sourceGraphSha256").GetString(),"Material graph hash differs");
        using var graphDoc=System.Text.Json.JsonDocument.Parse(graph.AsMemory(),new System.Text.Json.JsonDocumentOptions());var g=graphDoc.RootElement;
        Require(g.GetProperty("format").GetString()=="companion-lod2-graph"&&g.GetProperty("runtimeSchemaVersion").GetInt32()==1&&g.GetProperty("character").GetInt32()==50020,"Wrong runtime graph");
        // Null vertex and index buffers on every view show nothing has been uploaded yet, so the
        // views can still be replaced.
        Require(model.Meshes.Count==35&&model.LodMeshes.TryGetValue(2,out var canoIdentity)&&model.LodMeshes[2].Count==35&&
                model.Meshes.All(v=>v.VertexBuffer==null&&v.IndexBuffer==null),"Apply before GPU to35canonical views only");
        // Each canonical view must belong only to level 2, and a set vertex map or sampler
        // override means Apply already ran, so a second call is rejected.
        var src=model.LodMeshes[2];Require(src.All(v=>!model.Meshes.Contains(v)&&!model.LodMeshes.Any(k=>k.Key!=2&&k.Value.Contains(v))&&Property("CompactGraphVertexMap").GetValue(v)==null&&!(bool)Property("CompactMaterialSamplerOverride").GetValue(v)),"Canonical views are shared or already adapted");
        Require(src.Sum(v=>v.SourceVertices.Length)==6000&&src.Sum(v=>v.PrimitiveCount)==6016&&src.All(v=>v.VertexBuffer==null&&v.IndexBuffer==null),"Canonical geometry count/residency differs");
        // Entries 11 and 18 must not describe textures, because the old owned atlas for those
        // meshes is replaced by this descriptor.
        var meshes=g.GetProperty("meshes");Require(meshes.GetArrayLength()==35&&!meshes[11].TryGetProperty("texture",out _)&&!meshes[18].TryGetProperty("texture",out _),"Old owned atlas still described by graph");
        // Per index, the canonical view must point at the matching base mesh and agree with the
        // graph on node name, primitive index, vertex count and the full index sequence.
        for(int i=0;i<35;i++){ bool identity=src[i].LodSourceMesh==model.Meshes[i]&&src[i].SourceNodeName==meshes[i].GetProperty("nodeName").GetString()&&src[i].PrimitiveIndex==meshes[i].GetProperty("primitiveIndex").GetInt32()&&src[i].SourceVertices.Length==meshes[i].GetProperty("renderVertices").GetInt32()&&src[i].SourceIndices.SequenceEqual(Ints(meshes[i].GetProperty("indices"))); Require(identity,"Canonical source/indices differ"); }
        // Views 11 and 18 must hold no staged pixels and no owned texture, so replacing them frees
        // no allocation another path still expects.
        Require(!(bool)Property("HasIndependentLodMaterial").GetValue(src[11])! && !(bool)Property("HasIndependentLodMaterial").GetValue(src[18])! && src[11].PendingTexturePixels==null && src[18].PendingTexturePixels==null && !src[11].OwnsEnhancedTexture && !src[18].OwnsEnhancedTexture,"Old owned atlas allocation not suppressed");
        // Compares the raw JSON text, so even reordered keys or different whitespace between the
        // two descriptors counts as a mismatch.
        var sources=m.GetProperty("sourceFiles");Require(sources.GetArrayLength()==2 && sources.GetRawText()==g.GetProperty("sourceFiles").GetRawText(),"Material source provenance differs");
        foreach(var f in sources.EnumerateArray()){Keys(f,"path","bytes","sha256");var p=f.GetProperty("path").GetString()!;Require(p is "model.glb" or "cloth.glb","Unknown source file");var b=CompactContentReader.ReadBytes(sourceRoot,p,512L<<20);Require(b.LongLength==f.GetProperty("bytes").GetInt64()&&Hash(b)==f.GetProperty("sha256").GetString(),"Source geometry provenance differs");}
        var provenance=m.GetProperty("provenance");Keys(provenance,"sourceGraph184Sha256","overlay172Sha256","split172Sha256");Require(provenance.GetProperty("overlay172Sha256").GetString()=="4eb2bea035a1969c5b279321785e0ba8beb04b0cd8e965d7317ebcc8b50ba5c7"&&provenance.GetProperty("split172Sha256").GetString()=="11df9b2fbfbd4461c3845ba463878d7abcf768d1ffc3d38648cdafc6e71ca5b7","Unqualified material recipe provenance");
        var geometry=m.GetProperty("geometry");Keys(geometry,"sourceRecords","renderViewsBefore","renderViewsAfter","vertices","triangles","splitSourceMesh","canonicalVertexCount","indexRanges");
        Require(geometry.GetProperty("sourceRecords").GetInt32()==35&&geometry.GetProperty("renderViewsBefore").GetInt32()==35&&geometry.GetProperty("renderViewsAfter").GetInt32()==36&&geometry.GetProperty("vertices").GetInt32()==6000&&geometry.GetProperty("triangles").GetInt32()==6016&&geometry.GetProperty("splitSourceMesh").GetInt32()==18&&geometry.GetProperty("canonicalVertexCount").GetInt32()==1392,"Material geometry contract differs");
        Require(geometry.GetProperty("indexRanges").GetArrayLength()==2 && geometry.GetProperty("indexRanges")[0].EnumerateArray().Select(x=>x.GetInt32()).SequenceEqual(new[]{0,648}) && geometry.GetProperty("indexRanges")[1].EnumerateArray().Select(x=>x.GetInt32()).SequenceEqual(new[]{648,2709}),"Declared index ranges differ");
        // Paths are compared case-insensitively, so two payloads differing only in letter case
        // count as duplicates.
        var payloads=new Dictionary<string,(long,string)>(StringComparer.OrdinalIgnoreCase);foreach(var p in m.GetProperty("payloads").EnumerateArray()){Keys(p,"path","bytes","sha256");Require(payloads.TryAdd(p.GetProperty("path").GetString()!,(p.GetProperty("bytes").GetInt64(),p.GetProperty("sha256").GetString()!)),"Duplicate material payload");}
        Require(payloads.Count==2,"Material payload closure");
        // Adding each material payload path must succeed, so none may collide with the graph's
        // payloads or the two descriptor names.
        var allowed=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"graph.json","clod-materials.json"};foreach(var p in g.GetProperty("payloads").EnumerateArray())allowed.Add(p.GetProperty("path").GetString()!);foreach(var p in payloads.Keys)Require(allowed.Add(p),"Material/graph payload alias");
        // Every file present in the package must be listed, so stray files stop the install.
        foreach(string rel in CompactContentReader.EnumerateRelativeFiles(baseRoot))Require(allowed.Contains(rel),"Unlisted package file");
        // Exactly two removed-atlas hashes are named, and neither may appear among graph or
        // material payload hashes.
        var oldHashes=m.GetProperty("removedAtlasSha256").EnumerateArray().Select(v=>v.GetString()!).ToHashSet();Require(oldHashes.Count==2&&!g.GetProperty("payloads").EnumerateArray().Any(f=>oldHashes.Contains(f.GetProperty("sha256").GetString()!))&&!payloads.Values.Any(p=>oldHashes.Contains(p.Item2)),"Old atlas payload retained");
        var hair=m.GetProperty("borrowedSourceHair");Keys(hair,"sourceMeshIndex","width","height","mipmaps","surfaceFormat","sourceImageSha256","rgba8Sha256","addressU","addressV","samplerFilter","maxAnisotropy","ownsTexture");
        // The borrowed hair texture is the 2048 × 2048 image of base mesh 18, sampled with clamped
        // U and wrapped V and not owned by the new view.
        var source=model.Meshes[18];Require(hair.GetProperty("sourceMeshIndex").GetInt32()==18&&hair.GetProperty("width").GetInt32()==2048&&hair.GetProperty("height").GetInt32()==2048&&!hair.GetProperty("mipmaps").GetBoolean()&&!hair.GetProperty("ownsTexture").GetBoolean()&&hair.GetProperty("surfaceFormat").GetString()=="Color"&&hair.GetProperty("addressU").GetString()=="Clamp"&&hair.GetProperty("addressV").GetString()=="Wrap"&&hair.GetProperty("samplerFilter").GetString()=="Anisotropic"&&hair.GetProperty("maxAnisotropy").GetInt32()==4,"Borrow/sampler policy differs");
        // Checks the staged pixels, the encoded image bytes in the source GLB and the enhancement
        // decision all match before that texture may be borrowed.
        Require((source.PendingTextureWidth==2048&&source.PendingTextureHeight==2048&&(source.PendingTexturePixels?.Length??0)==2048*2048&&SourceImageHash(sourceRoot,source)==hair.GetProperty("sourceImageSha256").GetString()&&!GltfModelLoader.ShouldEnhanceMaterial(source)),"Actual source hair image/shape/sampling policy differs");
        // Packs pixels as R, G, B, A bytes, 2048 × 2048 × 4 = 16,777,216 bytes, and hashes them;
        // this hash is also returned in the Installation.
        var raw=new byte[2048*2048*4];for(int i=0;i<source.PendingTexturePixels!.Length;i++){var p=source.PendingTexturePixels[i];raw[4*i]=p.R;raw[4*i+1]=p.G;raw[4*i+2]=p.B;raw[4*i+3]=p.A;}var raw184=Hash(raw);Require(raw184==hair.GetProperty("rgba8Sha256").GetString(),"Actual source hair RGBA differs");
        var armor=m.GetProperty("armor");Keys(armor,"meshIndex","canonicalVertexCount","materialUV","texture");Require(armor.GetProperty("meshIndex").GetInt32()==11&&armor.GetProperty("canonicalVertexCount").GetInt32()==1519&&src[11].SourceVertices.Length==1519,"Armor identity");
        Require(armor.GetProperty("texture").GetProperty("width").GetInt32()==1651&&armor.GetProperty("texture").GetProperty("height").GetInt32()==3880,"Armor texture dimensions");
        var hairDoc=m.GetProperty("hair");Keys(hairDoc,"meshIndex","parts");Require(hairDoc.GetProperty("meshIndex").GetInt32()==18&&src[18].SourceVertices.Length==1392,"Hair identity");
        var parts=hairDoc.GetProperty("parts");Require(parts.GetArrayLength()==2,"Hair subdraw count");
        Require(parts[0].GetProperty("texture").GetProperty("width").GetInt32()==274&&parts[0].GetProperty("texture").GetProperty("height").GetInt32()==144,"Cap texture dimensions");
        // Part 0 (cap) holds 149 vertices and 648 indices from index 0; part 1 holds 1243 vertices
        // and 2709 indices from index 648. Maps must be distinct canonical indices below 1392,
        // indices must stay inside their own map, and only part 1 carries a sampler override.
        var maps=new int[2][];var ixs=new int[2][];var uvs=new Vector2[2][];for(int p=0;p<2;p++){var q=parts[p];Keys(q,"order","firstIndex","indexCount","canonicalVertexMap","indices","materialUV","texture","samplerOverride");maps[p]=Ints(q.GetProperty("canonicalVertexMap"));ixs[p]=Ints(q.GetProperty("indices"));Require(q.GetProperty("order").GetInt32()==p&&q.GetProperty("firstIndex").GetInt32()==(p==0?0:648)&&q.GetProperty("indexCount").GetInt32()==(p==0?648:2709)&&maps[p].Length==(p==0?149:1243)&&ixs[p].Length==(p==0?648:2709)&&maps[p].All(i=>i>=0&&i<1392)&&maps[p].Distinct().Count()==maps[p].Length&&ixs[p].All(i=>i>=0&&i<maps[p].Length)&&q.GetProperty("samplerOverride").GetBoolean()==(p==1),"Hair map/range policy");uvs[p]=UV(q.GetProperty("materialUV"),maps[p].Length);}
        // The parts must split the 1392 canonical vertices with no overlap or gap (149 + 1243 =
        // 1392), and translating each part's local indices through its map, part 0 then part 1,
        // must reproduce mesh 18's index list exactly.
        Require(!maps[0].Intersect(maps[1]).Any() && maps.SelectMany(x=>x).OrderBy(i=>i).SequenceEqual(Enumerable.Range(0,1392)) && ixs.SelectMany((x,p)=>x.Select(i=>maps[p][i])).SequenceEqual(src[18].SourceIndices),"Hair split fails complete ordered geometry reconstruction");
        var borrow=parts[1].GetProperty("texture");Keys(borrow,"kind","sourceMeshIndex");Require(borrow.GetProperty("kind").GetString()=="BorrowLoadedSourceTexture"&&borrow.GetProperty("sourceMeshIndex").GetInt32()==18,"Borrowed texture ref differs");
        // Declared outside the try so the catch can dispose whichever views were already built.
        LoadedMesh? bodyV=null,capV=null,rareV=null;
        // The armor view keeps all 1519 vertices in their original order and the same indices,
        // changing only UVs and the texture.
        try{bodyV=View(src[11],Enumerable.Range(0,1519).ToArray(),src[11].SourceIndices.ToArray(),UV(armor.GetProperty("materialUV"),1519));Own(bodyV,armor.GetProperty("texture"),baseRoot,payloads);
           capV=View(src[18],maps[0],ixs[0],uvs[0]);Own(capV,parts[0].GetProperty("texture"),baseRoot,payloads);Set(capV,"CompactGraphVertexMap",maps[0]);
           // The second hair part gets no texture of its own: it is marked as borrowing and not
           // independent, with clamp U and wrap V matching the declared borrow policy.
           rareV=View(src[18],maps[1],ixs[1],uvs[1]);Set(rareV,"CompactGraphVertexMap",maps[1]);Set(rareV,"CompactMaterialSamplerOverride",true);rareV.TextureAddressU=TextureAddressMode.Clamp;rareV.TextureAddressV=TextureAddressMode.Wrap;Set(rareV,"HasIndependentLodMaterial",false);Set(rareV,"BorrowsEnhancedTexture",true);Set(rareV,"OwnedEnhancedTexture",null);
           // Mesh 11 is replaced in place; mesh 18 is replaced by the cap at 18 and the borrowing
           // part at 19, shifting later views up by one for 36 in total.
           var next=src.ToList();next[11]=bodyV;next.RemoveAt(18);next.InsertRange(18,new[]{capV,rareV});
           // Sums width × height × 4 over views flagged independent; the armor contributes 1651 ×
           // 3880 × 4 = 25,623,520 and the cap 157,824.
           long saved=next.Where(v=>(bool)Property("HasIndependentLodMaterial").GetValue(v)!).Sum(v=>(long)v.PendingTextureWidth*v.PendingTextureHeight*4);
           Require(next.Count==36&&next.Sum(v=>v.SourceVertices.Length)==6000&&next.Sum(v=>v.PrimitiveCount)==6016&&saved==48212944L&&m.GetProperty("expectedOwnedRgba8Bytes").GetInt64()==saved&&m.GetProperty("savedRgba8Bytes").GetInt64()==22256544L,"Final material/geometry accounting differs");
           // The model's list changes only here, after every check, and the replaced canonical
           // views are released only once the new list is in place.
           model.LodMeshes[2]=next;src[11].Dispose();src[18].Dispose();
           return new Installation(graphSha,Hash(materialBytes),36,6000,6016,saved,22256544L,raw184);
        }catch{bodyV?.Dispose();capV?.Dispose();rareV?.Dispose();throw;}
    }
    /// <summary>
    /// Summarizes one successful install: hashes of the graph and material descriptor, the 36
    /// views, 6000 vertices and 6016 triangles, the owned and saved RGBA8 byte totals, and the hash
    /// of the borrowed hair pixels.
    /// </summary>
    public sealed record Installation(string GraphSha256,string MaterialSha256,int RenderViews,int Vertices,int Triangles,long OwnedRgba8Bytes,long SavedRgba8Bytes,string BorrowedSourceRgbaSha256);
}
