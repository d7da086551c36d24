/*
 * Loads a static glTF environment model and turns it into GPU meshes and textures. The model may
 * come with a JSON manifest that lists LOD files, shared images and external DDS textures. The
 * static Prepare reads, hash-verifies and validates every file, building CPU-side vertex arrays
 * and prepared textures without touching the graphics device. UploadSteps then creates device
 * buffers and textures in small yielded steps, which Upload drives one at a time so uploading can
 * be spread across calls, while the path constructor runs both phases at once. Textures that carry
 * a content key are shared through an optional texture pool by acquire and release; other textures
 * and all meshes are owned and freed by Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using RenraDex.Core.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SharpGLTF.Schema2;

namespace RenraDex.Game.Rendering.IndependentWorld3D;
internal sealed class IndependentPalaceImportedAsset:IDisposable
{
    /// <summary>
    /// Alpha holds the mask cutoff (-1 for opaque), the sideways value set for "Foliage:" masked
    /// materials, and 1 or 0 for double-sided.
    /// </summary>
    internal sealed record Material(Texture2D Color,Texture2D Normal,Texture2D MetalRough,Vector4 Tint,float Metallic,float Roughness,float NormalScale,Vector3 Detail=default,string Name="",Vector3 Alpha=default);
    internal sealed record Part(IndependentPalaceEnvironmentRenderer.GpuMesh Mesh,Material Material);
    internal sealed class Lod
    {
        public readonly List<Part> Parts=[];
        /// <summary>
        /// Recomputed on every read by summing all parts.
        /// </summary>
        public int Triangles=>Parts.Sum(p=>p.Mesh.Triangles);
    }
    /// <summary>
    /// Material is the glTF logical material index, or -1 for a primitive with none; adding 1 gives
    /// its slot in the material array, where slot 0 is the default material.
    /// </summary>
    internal sealed record Raw(LoginCityWorldVertex[] Vertices,int[] Indices,int Material,BoundingBox Bounds);
    internal sealed record PreparedMaterial(IndependentPalacePreparedTexture Color,IndependentPalacePreparedTexture Normal,IndependentPalacePreparedTexture MetalRough,Vector4 Tint,float Metallic,float Roughness,float NormalScale,Vector3 Detail=default,string Name="",Vector3 Alpha=default);
    /// <summary>
    /// Lods are ordered as listed, with each LOD's triangle count no greater than the one before
    /// it. FitBounds covers only the first LOD and Bounds is the union over all LODs.
    /// </summary>
    internal sealed record Prepared(List<List<Raw>> Lods,PreparedMaterial[] Materials,BoundingBox FitBounds,BoundingBox Bounds,long TextureBytes);
    internal sealed class Upload:IDisposable
    {
        /// <summary>
        /// _complete latches once the enumerator runs out; _transferred makes Take succeed at most
        /// once and stops Dispose from freeing an asset the caller now owns.
        /// </summary>
        private readonly IndependentPalaceImportedAsset _asset;private readonly IEnumerator<bool> _steps;private bool _complete,_transferred;
        internal Upload(GraphicsDevice device,Prepared prepared,IndependentPalaceTexturePool? pool)
        {
            _asset=new(pool);
            _steps=_asset.UploadSteps(device,prepared).GetEnumerator();
        }
        internal bool Advance()
        {
            if(_complete)return true;
            // An exception from a step disposes the enumerator and the partly built asset before
            // rethrowing, so buffers created so far are freed.
            try{_complete=!_steps.MoveNext();return _complete;}catch{Dispose();throw;}
        }
        internal IndependentPalaceImportedAsset Take()
        {
            if(!_complete||_transferred)throw new InvalidOperationException("Incomplete or transferred model upload");
            _transferred=true;return _asset;
        }
        /// <summary>
        /// Disposing the enumerator runs the pending finally block in UploadSteps, which frees any
        /// buffer not yet handed to a mesh.
        /// </summary>
        public void Dispose(){_steps.Dispose();if(!_transferred)_asset.Dispose();}
    }
    private bool _disposed;
    /// <summary>
    /// _textures holds only textures this asset owns and must dispose. _sharedTextureKeys holds
    /// each pool key acquired or added by this asset, at most once per key, and each is released
    /// once in Dispose.
    /// </summary>
    private readonly List<Texture2D> _textures=[];private readonly HashSet<string> _sharedTextureKeys=new(StringComparer.Ordinal);
    private readonly IndependentPalaceTexturePool? _pool;
    public List<Lod> Lods{get;}=[];public long TextureBytes{get;private set;}
    /// <summary>
    /// Counts the vertex and index buffer sizes of every LOD, not only the finest one.
    /// </summary>
    public long GeometryBytes=>Lods.Sum(l=>l.Parts.Sum(p=>p.Mesh.Bytes));
    public BoundingBox FitBounds{get;private set;}
    public BoundingBox Bounds{get;private set;}
    private IndependentPalaceImportedAsset(IndependentPalaceTexturePool? pool)=>_pool=pool;
    internal IndependentPalaceImportedAsset(GraphicsDevice device,string path,string hash,
        IBoundedContentProvider provider,IndependentPalaceTexturePool? texturePool=null) : this(texturePool)
    {
        try
        {
            // Uses a snapshot of the pool's resident textures so that already uploaded images are
            // referenced instead of decoded again.
            var prepared=Prepare(path,hash,provider,texturePool?.Snapshot(),
                System.Threading.CancellationToken.None);
            using var steps=UploadSteps(device,prepared).GetEnumerator();
            // Drains all upload steps at once; the yields only matter when stepping through
            // Upload.
            while(steps.MoveNext()){}
        }
        catch{Dispose();throw;}
    }
    internal static Prepared Prepare(string path,string hash,IBoundedContentProvider provider,
        IReadOnlyDictionary<string,IndependentPalacePreparedTexture.Info>? resident,
        System.Threading.CancellationToken cancellation,IndependentPalaceSharedImages? sharedImages=null)
    {
        using var totalWork=IndependentPalacePreparationDiagnostics.Measure("asset.total");
        cancellation.ThrowIfCancellationRequested();
        byte[]? manifestBytes;IndependentPalaceImportedAssetManifest? manifest;
        using(IndependentPalacePreparationDiagnostics.Measure("manifest.read"))
            manifestBytes=IndependentPalaceImportedAssetManifest.Read(provider,Path.ChangeExtension(path,".asset.json"),
                256*1024,optional:true,cancellation:cancellation);
        cancellation.ThrowIfCancellationRequested();
        using(IndependentPalacePreparationDiagnostics.Measure("manifest.parse"))
            manifest=manifestBytes==null?null:IndependentPalaceImportedAssetManifest.Parse(manifestBytes,path,hash);
        // A version 2 manifest needs an image pool for external glTF images; if the caller passes
        // none, a private one is made here and disposed in the finally block.
        var ownedImages=manifest?.Version==2&&sharedImages==null?new IndependentPalaceSharedImages():null;
        try
        {
        var imagePool=sharedImages??ownedImages;
        using var imagePreparation=imagePool?.BeginPreparation(

            manifest?.SharedImages??[],cancellation);
        var imageReferences=manifest?.SharedImages.ToDictionary(i=>i.Uri,StringComparer.Ordinal);
        // Without a manifest there is one LOD: the file itself, checked against the caller's hash.
        var refs=manifest?.Lods??[new IndependentPalaceImportedAssetManifest.FileReference{
            Path=Path.GetFileName(path),Sha256=hash}];
        var lods=new List<List<Raw>>();PreparedMaterial[]? materials=null;BoundingBox fitBounds=default,bounds=default;
        long vertexBytes=0,textureBytes=0;
        foreach(var r in refs)
        {
            cancellation.ThrowIfCancellationRequested();
            var full=IndependentPalaceImportedAssetManifest.Resolve(path,r.Path);
            byte[] data;
            using(IndependentPalacePreparationDiagnostics.Measure("model.readAndAuthenticate"))
                data=IndependentPalaceImportedAssetManifest.Verified(provider,full,r.Sha256,134217728,cancellation);
            cancellation.ThrowIfCancellationRequested();
            using var stream=new MemoryStream(data,false);
            ModelRoot model;
            try
            {
                using(IndependentPalacePreparationDiagnostics.Measure("gltf.parseAndValidate"))
                {
                    // Version 2 models resolve external resources through a callback that accepts
                    // only URIs declared in the manifest's shared images; any other URI fails the
                    // load. Other models must be self-contained GLB files.
                    model=manifest?.Version==2
                        ?ReadContext.Create(uri=>{if(imageReferences==null||!imageReferences.
                                TryGetValue(uri,out var reference))
                                throw new InvalidDataException("Undeclared external glTF resource: "+uri);
                            using(IndependentPalacePreparationDiagnostics.Measure("image.acquireAuthenticated"))
                                return new(imagePool!.Read(provider,reference,cancellation));}).ReadBinarySchema2(stream)
                        :ModelRoot.ReadGLB(stream);
                }
            }
            catch(Exception ex)
            {throw new InvalidDataException("Invalid glTF model: "+full,ex);}
            // Rejects models without a default scene, models with skins, and models with more than
            // 64 materials.
            if(model.DefaultScene==null||model.LogicalSkins.Count>0||model.LogicalMaterials.Count>64)
                throw new InvalidDataException("Expected a bounded static model scene: "+full);
            List<Raw> parts;BoundingBox fit;
            using(IndependentPalacePreparationDiagnostics.Measure("geometry.convert"))
                (parts,fit)=ReadGeometry(model,cancellation);
            // Materials are prepared only from the first LOD; later LODs must have the same number
            // of material slots and reuse its textures.
            if(lods.Count==0)
            {
                fitBounds=bounds=fit;
                using(IndependentPalacePreparationDiagnostics.Measure("materials.total"))
                    (materials,textureBytes)=PrepareMaterials(model,manifest,path,provider,resident,cancellation);
            }
            else
            {
                bounds=BoundingBox.CreateMerged(bounds,fit);
                if(model.LogicalMaterials.Count!=materials!.Length-1)
                    throw new InvalidDataException("LOD material slots differ from the shared model: "+full);
                // For example, a second LOD of 900 triangles after a first of 800 is rejected; an
                // equal count is allowed.
                if(parts.Sum(p=>p.Indices.Length/3)>lods[^1].Sum(p=>p.Indices.Length/3))
                    throw new InvalidDataException("Model LOD triangle counts must not increase: "+full);
            }
            // 44 bytes per vertex and 4 per 32-bit index, summed over all LODs against a 256 MiB
            // budget.
            vertexBytes+=parts.Sum(p=>(long)p.Vertices.Length*44L+p.Indices.Length*4L);
            if(vertexBytes>256L*1024*1024)throw new InvalidDataException("Model exceeds shared geometry budget: "+path);
            lods.Add(parts);
        }
        cancellation.ThrowIfCancellationRequested();
        return new(lods,materials!,fitBounds,bounds,textureBytes);
        }
        finally{ownedImages?.Dispose();}
    }
    private IEnumerable<bool> UploadSteps(GraphicsDevice device,Prepared prepared)
    {
        // Runs on the first MoveNext, so the bounds and texture size are set before any device
        // object exists.
        FitBounds=prepared.FitBounds;Bounds=prepared.Bounds;TextureBytes=prepared.TextureBytes;
        var textures=new Dictionary<IndependentPalacePreparedTexture,Texture2D>();
        foreach(var mat in prepared.Materials)
            foreach(var source in new[]{mat.Color,mat.Normal,mat.MetalRough})
            {
                // The same prepared texture may appear in several materials or channels; each is
                // created or acquired only once per upload.
                if(textures.ContainsKey(source))continue;
                if(source.Key!=null&&_pool!=null&&_pool.TryGet(source.Key,out var shared))
                {
                    // A key is acquired from the pool only the first time this asset sees it,
                    // which keeps acquisitions and the releases in Dispose one to one.
                    if(_sharedTextureKeys.Add(source.Key)&&!_pool.TryAcquire(source.Key,out shared))
                        throw new InvalidOperationException("Prepared shared texture was evicted during upload.");
                    textures.Add(source,shared!);continue;
                }
                var info=source.Description;
                var tex=new Texture2D(device,info.Width,info.Height,info.Levels>1,info.Format);
                // Recorded as owned right away so that Dispose frees it if uploading fails before
                // it reaches the pool.
                _textures.Add(tex);
                yield return true;
                foreach(var step in source.Upload(tex)) yield return step;
                // After a keyed texture is uploaded, ownership passes to the pool: it leaves
                // _textures and its key is released on Dispose instead.
                if(source.Key!=null&&_pool!=null){_pool.Add(source.Key,tex,info.Bytes);
                    _sharedTextureKeys.Add(source.Key);_textures.Remove(tex);}
                textures.Add(source,tex);
            }
        var materials=prepared.Materials.Select(m=>new Material(textures[m.Color],textures[m.Normal],
            textures[m.MetalRough],m.Tint,m.Metallic,m.Roughness,m.NormalScale,m.Detail,m.Name,m.Alpha)).ToArray();
        foreach(var lod in prepared.Lods)
        {
            var upload=new Lod();Lods.Add(upload);
            foreach(var raw in lod)
            {
                VertexBuffer? vb=null;IndexBuffer? ib=null;
                try
                {
                    vb=new(device,LoginCityWorldVertex.Declaration,raw.Vertices.Length,BufferUsage.WriteOnly);
                    yield return true;
                    // 5957 vertices of 44 bytes is 262108 bytes, the largest whole-vertex chunk
                    // under 256 KiB; the device offset is start*44 in bytes.
                    for(var start=0;start<raw.Vertices.Length;start+=5957)
                    {
                        vb.SetData(start*44,raw.Vertices,start,Math.Min(5957,raw.Vertices.Length-start),44);
                        yield return true;
                    }
                    ib=new(device,IndexElementSize.ThirtyTwoBits,raw.Indices.Length,BufferUsage.WriteOnly);
                    yield return true;
                    // 65536 indices of 4 bytes give 256 KiB per chunk.
                    for(var start=0;start<raw.Indices.Length;start+=65536)
                    {
                        ib.SetData(start*4,raw.Indices,start,Math.Min(65536,raw.Indices.Length-start));
                        yield return true;
                    }
                    // Material -1 maps to slot 0, the default material; otherwise index i maps to
                    // slot i+1.
                    upload.Parts.Add(new(new(vb,ib,raw.Bounds),materials[raw.Material+1]));
                    // Clearing the locals hands the buffers to the mesh, so the finally block
                    // frees buffers only when an exception or an early enumerator disposal
                    // interrupts this part.
                    vb=null;ib=null;
                }finally{vb?.Dispose();ib?.Dispose();}
            }
        }
    }
    private static (List<Raw>,BoundingBox) ReadGeometry(ModelRoot model,System.Threading.CancellationToken cancellation)
    {
        var parts=new List<Raw>();var min=new Vector3(float.MaxValue);var max=new Vector3(float.MinValue);
        var totalVertices=0;var totalIndices=0;var nodes=0;
        foreach(var node in Nodes(model.DefaultScene!.VisualChildren))
        {
            cancellation.ThrowIfCancellationRequested();
            // Counts nodes visited in pre-order, including those without meshes, up to 2048.
            if(++nodes>2048)throw new InvalidDataException("Excessive model node count");
            if(node.Mesh==null)continue;
            var m=node.WorldMatrix;
            // Normals are transformed by the inverse transpose of the world matrix so they stay
            // perpendicular under non-uniform scale; a singular matrix has no inverse and rejects
            // the model.
            if(!System.Numerics.Matrix4x4.Invert(m,out var inverse))throw new InvalidDataException("Singular model node");
            var normal=System.Numerics.Matrix4x4.Transpose(inverse);
            foreach(var p in node.Mesh.Primitives)
            {
                var positionData=p.GetVertexAccessor("POSITION")?.AsVector3Array()
                    ?? throw new InvalidDataException("Missing model positions");
                var positions=positionData;
                var normalData=p.GetVertexAccessor("NORMAL")?.AsVector3Array()
                    ?? throw new InvalidDataException("Missing model normals");
                var normals2=normalData;
                var uvData=p.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array()
                    ?? throw new InvalidDataException("Missing model UVs");
                var uv=uvData;
                totalVertices+=positions.Count;
                // Both the primitive and the running total are limited to 2,000,000 vertices.
                // Normals and UVs must match the position count, and at most 64 primitives are
                // accepted.
                if(positions.Count>2000000||totalVertices>2000000||normals2.Count!=positions.Count||
                    uv.Count!=positions.Count||parts.Count>=64)
                    throw new InvalidDataException("Invalid model vertex budget or layout");
                var vertices=new LoginCityWorldVertex[positions.Count];
                for(var i=0;i<vertices.Length;i++)
                {
                    var p0=System.Numerics.Vector3.Transform(positions[i],m);
                    var n0=System.Numerics.Vector3.TransformNormal(normals2[i],normal);
                    // A NaN or infinity in any component makes the sum non-finite, so one check
                    // covers all eight values.
                    if(!float.IsFinite(p0.X+p0.Y+p0.Z+n0.X+n0.Y+n0.Z+uv[i].X+uv[i].Y)||
                        n0.LengthSquared()<1e-12f)throw new InvalidDataException("Invalid static model vertex");
                    var position=new Vector3(p0.X,p0.Y,p0.Z);
                    min=Vector3.Min(min,position);max=Vector3.Max(max,position);
                    vertices[i]=new(position,Vector3.Normalize(new Vector3(n0.X,n0.Y,n0.Z)),
                        Color.White,new(uv[i].X,uv[i].Y),30);
                }
                var indices=new List<int>();
                foreach(var t in p.GetTriangleIndices())
                {
                    // The running total counts indices across all primitives, up to 6,000,000, and
                    // each triangle corner must address a vertex of this primitive.
                    if((totalIndices+=3)>6000000||t.A<0||t.B<0||t.C<0||t.A>=vertices.Length||
                        t.B>=vertices.Length||t.C>=vertices.Length)
                        throw new InvalidDataException("Invalid static model index budget or bounds");
                    indices.Add(t.A);indices.Add(t.B);indices.Add(t.C);
                }
                if(indices.Count==0)throw new InvalidDataException("Empty static model primitive");
                var bmin=new Vector3(float.MaxValue);var bmax=new Vector3(float.MinValue);
                foreach(var v in vertices){bmin=Vector3.Min(bmin,v.Position);bmax=Vector3.Max(bmax,v.Position);}
                parts.Add(new(vertices,indices.ToArray(),p.Material?.LogicalIndex??-1,new(bmin,bmax)));
            }
        }
        if(parts.Count==0)throw new InvalidDataException("Empty model geometry");
        // The overall box spans every transformed vertex and becomes the model's bounds for this
        // LOD.
        return(parts,new(min,max));
    }
    private static (PreparedMaterial[],long) PrepareMaterials(ModelRoot model,IndependentPalaceImportedAssetManifest? manifest,
        string path,IBoundedContentProvider provider,IReadOnlyDictionary<string,
        IndependentPalacePreparedTexture.Info>? resident,System.Threading.CancellationToken cancellation)
    {
        // With external textures, the manifest must give one material entry per glTF material,
        // since entries are looked up by logical index.
        if(manifest!=null&&!manifest.EmbeddedTextures&&
            manifest.Materials.Count!=model.LogicalMaterials.Count)
            throw new InvalidDataException("Model manifest material slots do not match GLB: "+path);
        long textureBytes=8;
        var images=new Dictionary<(int,bool,float),IndependentPalacePreparedTexture>();
        var external=new Dictionary<(string,string),IndependentPalacePreparedTexture>();
        var content=new Dictionary<string,IndependentPalacePreparedTexture>(StringComparer.Ordinal);
        var white=IndependentPalacePreparedTexture.Constant(Color.White);
        var normal=IndependentPalacePreparedTexture.Constant(new(128,128,255));
        // Slot 0 is a default material: white color, flat normal, white metal-rough, roughness 1
        // and no metalness.
        var list=new PreparedMaterial[model.LogicalMaterials.Count+1];
        list[0]=new(white,normal,white,Vector4.One,0,1,1);
        IndependentPalacePreparedTexture Resolve(MaterialChannel? channel,
            IndependentPalaceImportedAssetManifest.FileReference? reference,
            IndependentPalacePreparedTexture fallback,bool srgb,float alphaCutoff=0f)
        {
            cancellation.ThrowIfCancellationRequested();
            if(channel.HasValue&&channel.Value.TextureCoordinate!=0)
                throw new InvalidDataException("Only UV0 is supported for environment models");
            // Only checks that adding bytes keeps the total within 512 MiB; the caller adds the
            // bytes itself.
            static void Count(long bytes,ref long total)
            {if(total+bytes>512L*1024*1024)throw new InvalidDataException("Model exceeds shared texture residency budget");}
            if(reference!=null)
            {
                // External textures are cached by path and uppercased hash, so repeated references
                // within one model return the same texture without rereading.
                var key=(reference.Path,reference.Sha256.ToUpperInvariant());
                if(external.TryGetValue(key,out var cached))return cached;
                var file=IndependentPalaceImportedAssetManifest.Resolve(path,reference.Path);
                // Reads the DDS after its hash matches, with an 8 MiB cap.
                var bytes=IndependentPalaceImportedAssetManifest.Verified(provider,file,reference.Sha256,
                    8*1024*1024);
                cancellation.ThrowIfCancellationRequested();
                var layout=IndependentPalaceDdsTexture.Inspect(bytes);
                Count(layout.Bytes,ref textureBytes);
                var contentKey="dds:"+reference.Sha256.ToUpperInvariant();
                // The content key depends only on the hash, so the same DDS under another path
                // reuses the prepared texture, a resident pool entry is referenced without
                // decoding, and only otherwise are the bytes decoded.
                var texture=content.TryGetValue(contentKey,out var shared)?shared
                    :resident!=null&&resident.TryGetValue(contentKey,out var cachedInfo)
                    ?new IndependentPalacePreparedTexture(contentKey,cachedInfo)
                    :IndependentPalacePreparedTexture.Dds(contentKey,bytes);
                content[contentKey]=texture;
                textureBytes+=layout.Bytes;
                external.Add(key,texture);return texture;
            }
            var image=channel?.Texture?.PrimaryImage;
            if(image==null)return fallback;
            // A manifest that declares external textures must supply every texture the glTF uses;
            // an embedded image is an error.
            if(manifest!=null&&!manifest.EmbeddedTextures)
                throw new InvalidDataException("Model manifest is missing a required texture: "+path);
            var local=((LogicalChildOfRoot)image).LogicalIndex;
            // Embedded images are cached by image index, color space and cutoff, because the same
            // image prepared as sRGB or linear, or with another cutoff, is a different texture.
            if(images.TryGetValue((local,srgb,alphaCutoff),out var existing))return existing;
            using var stream=image.Content.Open();
            // The key includes the cutoff's exact bit pattern for coverage-prepared images, plus
            // the color space and the hash of the image bytes, so identical inputs from different
            // models share one key.
            var prefix=alphaCutoff>0f
                ?"rgba2048-coverage-v1:"+BitConverter.SingleToInt32Bits(alphaCutoff)+":"
                :"rgba2048-box-v1:";
            string hash;
            using(IndependentPalacePreparationDiagnostics.Measure("image.contentKeyHash"))
                hash=prefix+(srgb?"srgb:":"linear:")+Convert.ToHexString(SHA256.HashData(stream));
            IndependentPalacePreparationDiagnostics.Count("imageKeyHashBytes",stream.Length);
            // The stream was read to the end for hashing and must be rewound before decoding.
            stream.Position=0;
            IndependentPalacePreparedTexture texturePair;
            if(content.TryGetValue(hash,out var existingTexture))texturePair=existingTexture;
            else if(resident!=null&&resident.TryGetValue(hash,out var residentInfo))
            {
                IndependentPalacePreparationDiagnostics.Count("residentImageHits",1L);
                texturePair=new IndependentPalacePreparedTexture(hash,residentInfo);
            }
            else
            {
                IndependentPalacePreparationDiagnostics.Count("newDecodedImages",1L);
                texturePair=IndependentPalacePreparedTexture.Rgba(hash,stream,srgb,cancellation,alphaCutoff:alphaCutoff);
            }
            // Bytes are counted for every new image-index entry, even when the texture came from
            // content or resident info.
            Count(texturePair.Description.Bytes,ref textureBytes);
            textureBytes+=texturePair.Description.Bytes;content[hash]=texturePair;images.Add((local,srgb,alphaCutoff),texturePair);return texturePair;
        }
        foreach(var mat in model.LogicalMaterials)
        {
            // Blended materials are rejected; only opaque and masked are accepted.
            if(mat.Alpha is not (SharpGLTF.Schema2.AlphaMode.OPAQUE or
                SharpGLTF.Schema2.AlphaMode.MASK))
                throw new InvalidDataException("Static environment materials require opaque or masked coverage: "+path);
            // Opaque materials get a cutoff of -1. Masked ones must lie between 0 and 1.
            var cutoff=mat.Alpha==SharpGLTF.Schema2.AlphaMode.MASK?mat.AlphaCutoff:-1f;
            if(!float.IsFinite(cutoff)||cutoff>1f||(mat.Alpha==SharpGLTF.Schema2.AlphaMode.MASK&&cutoff<0f))
                throw new InvalidDataException("Invalid environment alpha cutoff: "+path);
            var sideways=mat.Alpha==SharpGLTF.Schema2.AlphaMode.MASK&&
                (mat.Name?.StartsWith("Foliage:",StringComparison.Ordinal)??false)?.45f:0f;
            var reference=manifest==null||manifest.EmbeddedTextures?null:manifest.Materials[mat.LogicalIndex];
            var baseColor=mat.FindChannel("BaseColor");
            var normalChannel=mat.FindChannel("Normal");
            var pbr=mat.FindChannel("MetallicRoughness");
            var tint=baseColor?.Parameter??System.Numerics.Vector4.One;
            // Without a metallic-roughness channel, the defaults give metallic 0 from X and
            // roughness 1 from Y.
            var roughnessMetal=pbr?.Parameter??new System.Numerics.Vector4(0f,1f,0f,0f);
            // The coverage cutoff is measured against texture alpha before tint alpha is applied.
            // For example, cutoff 0.5 with tint alpha 0.8 gives 0.625, since 0.625 × 0.8 = 0.5.
            // The 1e-5 floor avoids dividing by zero, and the clamp keeps the result in 0..1.
            var preparedCutoff=cutoff>0f?Math.Clamp(cutoff/Math.Max(1e-5f,tint.W),0f,1f):0f;
            list[mat.LogicalIndex+1]=new(Resolve(baseColor,reference?.BaseColor,white,true,preparedCutoff),
                Resolve(normalChannel,reference?.Normal,normal,false),
                Resolve(pbr,reference?.MetalRough,white,false),
                new(tint.X,tint.Y,tint.Z,tint.W),
                roughnessMetal.X,roughnessMetal.Y,reference?.NormalScale??(normalChannel?.Parameter.X??1f),
                IndependentPalaceMaterialDetail.ForName(mat.Name),mat.Name??"",
                new(cutoff,sideways,mat.DoubleSided?1f:0f));
        }
        return(list,textureBytes);
    }
    static IEnumerable<Node> Nodes(IEnumerable<Node> roots)
    {
        // Iterative depth-first pre-order walk: children are pushed in reverse so they pop in
        // their listed order. The 2048 limit guards against deep or very large hierarchies.
        var stack=new Stack<Node>(roots.Reverse());var count=0;
        while(stack.TryPop(out var node))
        {
            if(++count>2048)throw new InvalidDataException("Excessive model node count");
            yield return node;
            foreach(var child in node.VisualChildren.Reverse())stack.Push(child);
        }
    }
    public void Dispose()
    {
        // Repeated calls return at once, so the pool keys are released only once.
        if(_disposed)return;_disposed=true;
        foreach(var l in Lods)foreach(var p in l.Parts)p.Mesh.Dispose();
        foreach(var t in _textures)t.Dispose();
        // Pooled textures are not disposed here; the pool receives one release per key this asset
        // acquired or added.
        if(_pool!=null)foreach(var key in _sharedTextureKeys)_pool.Release(key);
        _sharedTextureKeys.Clear();
        Lods.Clear();_textures.Clear();TextureBytes=0;
    }
}
