using System;
using System.IO;
using System.Linq;
using System.Buffers.Binary;
using System.Collections.Generic;
using SharpGLTF.Schema2;
using SharpGLTF.Transforms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using RenraDex.Core;
using RenraDex.Core.Content;
using NumMatrix = System.Numerics.Matrix4x4;
using NumQuat = System.Numerics.Quaternion;
using NumVector2 = System.Numerics.Vector2;
using NumVector3 = System.Numerics.Vector3;
using NumVector4 = System.Numerics.Vector4;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Loads GLTF/GLB models and converts them to the engine's <see cref="LoadedModel"/> format.
/// Uses SharpGLTF for GLB parsing and ImageSharp for image decoding.
/// 
/// GLB format structure:
///   - Header: "glTF" magic + version (2) + total length
///   - JSON chunk: Scene graph, meshes, accessors, buffer views, animations, skins
///   - BIN chunk: Raw vertex data, index data, image data
/// </summary>
public class GltfModelLoader
{
    /// <summary>Controls whether enhanced material processing is applied (mipmaps etc.). Defaults to enabled.</summary>
    public static bool MaterialEnhancementsEnabled { get; set; } = true;

    /// <summary>
    /// Graphics device behind every VertexBuffer, IndexBuffer and Texture2D this class creates,
    /// whether during CreateMesh, FinalizeGpuResources or deferred upload operations.
    /// </summary>
    private readonly GraphicsDevice _graphicsDevice;
    /// <summary>
    /// One read-settings instance shared by every ReadGLB call here; SharpGLTF validation is
    /// switched off, so this class's own checks are the only structural checks. For equipment those
    /// checks are ValidateEquipmentContainer plus the per-node rules in LoadEquipmentGlb.
    /// </summary>
    private static readonly ReadSettings _readSettings = new ReadSettings
    {
        Validation = SharpGLTF.Validation.ValidationMode.Skip
    };

    /// <summary>
    /// True for the exact ordinal name M_HAIR, or for a name that starts with a fixed
    /// case-sensitive prefix and also contains "silk" or "jacquard" in any case. "m_hair" fails
    /// because the first comparison is ordinal, while a prefixed name containing "SILK" passes.
    /// </summary>
    private static bool EnhancedMaterialName(string name) => name == "M_HAIR" ||
        (name.StartsWith("Qualarex", StringComparison.Ordinal) && (name.Contains("silk", StringComparison.OrdinalIgnoreCase) || name.Contains("jacquard", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// All three conditions must hold: the global toggle, full skinning on the mesh, and a matching
    /// material name. The result decides whether a texture gets the alpha-weighted mip chain and
    /// whether GetMaterialTextureResourceKey returns a shareable key. LoadEquipmentGlb sets
    /// UseFullSkinning on every mesh it converts; CreateMesh does not set it.
    /// </summary>
    public static bool ShouldEnhanceMaterial(LoadedMesh mesh) => MaterialEnhancementsEnabled && mesh.UseFullSkinning && EnhancedMaterialName(mesh.MaterialName);

    /// <summary>Last error message from a load operation.</summary>
    public string? LastError { get; private set; }

    public GltfModelLoader(GraphicsDevice graphicsDevice)
    {
        _graphicsDevice = graphicsDevice;
    }

    /// <summary>
    /// Load a GLB model file and convert it to LoadedModel format.
    /// Generates LOD meshes for models with > 200 triangles.
    /// </summary>
    /// <param name="filePath">Full path to the .glb file</param>
    /// <returns>Converted LoadedModel, or null on failure</returns>
    public LoadedModel? Load(string filePath, bool skipLodGeneration = false, bool cpuOnly = false) =>
        Load(filePath, skipLodGeneration, cpuOnly, false);

    /// <summary>
    /// Forwards with CancellationToken.None. A token matters because the full overload checks
    /// cancellation after parsing and inside the modern runtime open.
    /// </summary>
    public LoadedModel? Load(string filePath, bool skipLodGeneration, bool cpuOnly, bool preserveSkinAncestorTransforms) =>
        Load(filePath, skipLodGeneration, cpuOnly, preserveSkinAncestorTransforms, System.Threading.CancellationToken.None);

    /// <summary>
    /// Every failure comes back as null with LastError set, because the catch below takes any
    /// exception. That includes the OperationCanceledException thrown by
    /// ThrowIfCancellationRequested, so callers cannot tell cancellation from a broken file except
    /// through the message text.
    /// </summary>
    public LoadedModel? Load(string filePath, bool skipLodGeneration, bool cpuOnly, bool preserveSkinAncestorTransforms,
        System.Threading.CancellationToken cancellationToken)
    {
        // Cleared first so that a success after an earlier failure does not leave a stale message.
        LastError = null;
        // Holds the model only while later attachment steps can still throw, so the catch can
        // dispose it. It is reset to null just before the successful return, so the returned model
        // is never disposed here.
        LoadedModel? converted = null;
        using var loadMetrics = CompanionLoadMetrics.Measure("gltf.load.total");
        try
        {
            // A modern package may be absent, in which case Open gives null. When present, its
            // manifest overrides the preserveSkinAncestorTransforms argument, supplies the model
            // stream and the expected hash, and forces deferred GPU work and no generated LODs.
            using var modern = ModernAssets.ModernAssetRuntime.Open(filePath, cancellationToken);
            if (modern != null)
                preserveSkinAncestorTransforms = modern.Manifest.Runtime.PreserveSkinAncestorTransforms;
            // Directory from the full path, so a relative filePath still points the compact-lod2
            // lookup at the model's own folder.
            var directory = Path.GetDirectoryName(Path.GetFullPath(filePath))!;
            var fileName = Path.GetFileName(filePath);
            var compactDirectory = Path.Combine(directory, "compact-lod2");
            // Only model.glb can use verified compact materials. cloth.glb can read from compact
            // storage but never gets verified materials. Example: cloth.glb beside
            // compact-lod2/graph.json gives compactHair true and verifiedMaterials false;
            // model.glb without graph.json gives both false.
            var baseCompact = fileName.Equals("model.glb", StringComparison.OrdinalIgnoreCase);
            var compactHair = (baseCompact || fileName.Equals("cloth.glb", StringComparison.OrdinalIgnoreCase)) &&
                              ContentFile.Exists(Path.Combine(compactDirectory, "graph.json"));
            var verifiedMaterials = baseCompact && compactHair;
            // Stream priority is the modern package stream, then the compact reader with its fixed
            // byte limit, then a plain content file. The chosen stream is disposed when this
            // method returns, after ReadGLB has consumed it.
            using var stream = modern?.ModelStream ?? (compactHair
                ? Compact.CompactContentReader.OpenRead(directory, fileName, 536870912L)
                : ContentFile.OpenRead(filePath));
            // A null stream means neither loose files nor chunked content held the path; this is
            // the only failure reported without an exception.
            if (stream == null)
            {
                LastError = $"File not found: {filePath}";
                LogFile.Write($"[GLTF] Load failed for '{filePath}': file not found in loose files or chunks");
                return null;
            }
            string? expectedSourceHash = null;
            long sourceBytes = 0;
            // A source hash is recorded only for compact-sourced loads. A modern package reuses
            // its manifest hash without reading the stream; any other compact stream is hashed in
            // full here.
            if (compactHair)
            {
                sourceBytes = stream.Length;
                if (modern != null && ReferenceEquals(stream, modern.ModelStream))
                {
                    expectedSourceHash = modern.Manifest.Model.Sha256;
                    CompanionLoadMetrics.Add("source.hash.reused", sourceBytes);
                }
                else
                {
                    // HashData reads to the end of the stream, so the position is saved and
                    // restored; without the restore, ReadGLB would start at end-of-stream and
                    // fail.
                    var position = stream.Position;
                    using (CompanionLoadMetrics.Measure("source.hash", sourceBytes))
                        expectedSourceHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
                    stream.Position = position;
                }
            }
            ModelRoot gltf;
            using (CompanionLoadMetrics.Measure("glb.readParse"))
                gltf = ModelRoot.ReadGLB(stream, _readSettings);
            // Cancellation is honoured only after parsing; a cancel during ReadGLB takes effect
            // once it returns.
            cancellationToken.ThrowIfCancellationRequested();
            // GPU creation is deferred, meaning ConvertModel gets cpuOnly true, when the caller
            // asks for it, when verified compact materials will replace or extend meshes, or when
            // a modern package is loaded. Modern packages also skip generated LODs, as the next
            // call shows.
            var deferGpu = cpuOnly || verifiedMaterials || modern != null;
            var model = ConvertModel(gltf, filePath, skipLodGeneration || modern != null, deferGpu, preserveSkinAncestorTransforms);
            converted = model;
            if (model != null)
            {
                if (modern != null) ModernAssets.ModernAssetRuntime.Attach(model, modern);
                model.SourcePath = filePath;
                model.Name = Path.GetFileNameWithoutExtension(filePath);
                // A model converted with GPU work enabled already has its buffers and textures, so
                // its flag is false. Deferred models keep it true until FinalizeGpuResources or an
                // upload plan completes.
                model.NeedsGpuFinalization = deferGpu;
                // Records the source length and hash computed or reused above against this model
                // and path.
                if (expectedSourceHash != null)
                    Compact.CompactSourceAuthentication.Record(model, filePath, sourceBytes, expectedSourceHash);
                using (CompanionLoadMetrics.Measure("cache.attach"))
                    VertexCacheSet.Attach(model, filePath, path => Load(path, true, deferGpu));
                using (CompanionLoadMetrics.Measure("cloth.attach"))
                    Cloth.ClothPhysicsAsset.TryAttach(model, filePath);
                using (CompanionLoadMetrics.Measure("lod.attach"))
                    CompanionLodAsset.TryAttach(model, filePath);
                // Verified compact materials need companion LODs already authenticated (status
                // "ready" after TryAttach). Otherwise an InvalidDataException is thrown, the model
                // is disposed, and the outer catch turns the exception into a null result with
                // LastError set.
                if (verifiedMaterials)
                {
                    try
                    {
                        if (model.CompanionLodStatus != "ready")
                            throw new InvalidDataException("Compact model requires authenticated near LODs.");
                        using (CompanionLoadMetrics.Measure("compact.install"))
                            CompactCompanionLodLoader.Install(model, compactDirectory,
                                Path.GetDirectoryName(Path.GetFullPath(filePath))!);
                        // Material overrides are optional: the adapter runs only when
                        // clod-materials.json exists in the compact directory.
                        if (Compact.CompactContentReader.Exists(compactDirectory, "clod-materials.json"))
                            using (CompanionLoadMetrics.Measure("compact.materials"))
                                LieCompactMaterialAdapter.Apply(model, compactDirectory);
                        using (CompanionLoadMetrics.Measure("compact.attach"))
                            CompactCompanionAsset.Attach(model, compactDirectory);
                    }
                    catch
                    {
                        model.Dispose();
                        throw;
                    }
                }
                // Checks that the attachments made above agree with the modern package's manifest;
                // a mismatch throws into the outer catch.
                if (modern != null) ModernAssets.ModernAssetRuntime.ValidateAttachments(model, modern);
                SecondaryMotion.SurfaceMotionAsset.TryAttach(model, filePath);
                // The flag is forced to true before finalizing because FinalizeGpuResources
                // returns at once when it is false. Example: a loose file loaded with cpuOnly
                // false has its flag false, yet ready companion LODs added meshes without buffers,
                // so they still need this pass.
                if (!cpuOnly && (model.CompanionLodStatus == "ready" || modern != null))
                {
                    model.NeedsGpuFinalization = true;
                    FinalizeGpuResources(model);
                }
            }
            // Ownership passes to the caller here; from this point the catch no longer disposes
            // the model.
            converted = null;
            return model;
        }
        catch (Exception ex)
        {
            // Disposes a model that was converted but then failed during attachment or
            // finalization, so no half-built GPU resources are left behind.
            converted?.Dispose();
            LastError = $"Failed to load GLTF: {ex.Message}";
            LogFile.Write($"[GLTF] Load failed for '{filePath}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Load a GLB model from a stream.
    /// </summary>
    public LoadedModel? Load(Stream stream, string name)
    {
        try
        {
            // Uses ConvertModel's defaults: LODs are generated above the triangle threshold,
            // buffers and textures are created at once, and ancestor transforms are not folded.
            // The stream is neither disposed nor rewound here, and no SourcePath is set.
            var gltf = ModelRoot.ReadGLB(stream, _readSettings);
            var model = ConvertModel(gltf, name);
            if (model != null) model.Name = name;
            return model;
        }
        catch (Exception ex)
        {
            LastError = $"Failed to load GLB stream: {ex.Message}";
            LogFile.Write($"[GLTF] Load stream failed for '{name}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Convert a SharpGLTF ModelRoot to our engine's LoadedModel format.
    /// </summary>
    private LoadedModel ConvertModel(ModelRoot gltf, string sourceName, bool skipLodGeneration = false,
        bool cpuOnly = false, bool preserveSkinAncestorTransforms = false)
    {
        // Conversion runs in this order: skeleton, meshes, animations, then optional ancestor
        // folding, bounds, and generated LODs. Folding must follow animation creation because it
        // rewrites keyframes in place. Bounds must come before LOD generation, so they describe
        // only the base meshes.
        using var _convert = CompanionLoadMetrics.Measure("model.convert");
        var model = new LoadedModel { SourceFormat = ModelSourceFormat.Modern };

        // === 1. Extract Skeleton ===
        var glSkin = gltf.LogicalSkins.Count > 0 ? gltf.LogicalSkins[0] : null;
        // Only the first logical skin becomes the skeleton. Without a skin, jointMap stays null,
        // and CreateAnimation then keys tracks by node logical index instead of bone index.
        Dictionary<int, int>? jointMap = null;

        if (glSkin != null)
            model.Skeleton = CreateSkeleton(glSkin, out jointMap);

        // === 2. Load Meshes ===
        var imageHashes = new Dictionary<int, string>();
        // Each primitive of each mesh-bearing node becomes one LoadedMesh, with node transforms
        // not applied (InitialMatrix stays identity). imageHashes lives across all primitives, so
        // an image used by several enhanced materials is hashed only once.
        foreach (var node in gltf.LogicalNodes)
        {
            if (node.Mesh == null) continue;

            for (int pi = 0; pi < node.Mesh.Primitives.Count; pi++)
            {
                var primitive = node.Mesh.Primitives[pi];
                var mesh = CreateMesh(primitive, jointMap, sourceName, cpuOnly, imageHashes);
                if (mesh != null)
                {
                    mesh.IsModern = true;
                    // The node name, or a Node_<index> fallback, together with PrimitiveIndex
                    // forms the (node, primitive) key that LoadEquipmentGlb uses to find the
                    // meshes of textured primitives.
                    mesh.SourceNodeName = node.Name ?? $"Node_{node.LogicalIndex}";
                    mesh.PrimitiveIndex = pi;
                    model.Meshes.Add(mesh);
                }
            }
        }

        // === 3. Load Animations ===
        foreach (var anim in gltf.LogicalAnimations)
        {
            var animation = CreateAnimation(anim, jointMap);
            if (animation != null)
                model.Animations.Add(animation);
        }

        // Runs only when a skin exists. If it throws, the model is disposed before rethrowing,
        // because the caller never received it.
        if (preserveSkinAncestorTransforms && glSkin != null)
        {
            try { PreserveSkinAncestorTransforms(gltf, glSkin, model); }
            catch { model.Dispose(); throw; }
        }

        // === 4. Compute bounds ===
        if (model.Meshes.Count > 0)
        {
            // Union of the per-mesh boxes. With no meshes the model bounds keep their defaults.
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            foreach (var mesh in model.Meshes)
            {
                min = Vector3.Min(min, mesh.BoundsMin);
                max = Vector3.Max(max, mesh.BoundsMax);
            }
            model.BoundsMin = min;
            model.BoundsMax = max;
        }

        // === 5. Generate LOD meshes for complex models ===
        int totalTriangles = model.Meshes.Sum(m => m.PrimitiveCount);
        // LODs are generated only when the summed triangle count exceeds 200. Both levels decimate
        // the original mesh, not the previous level. A null decimation result reuses the original
        // instance, so LOD lists can share meshes with model.Meshes; this is why the upload plans
        // apply Distinct. Example: 1000 triangles asks for ratio 0.5 at LOD 1 and 0.25 at LOD 2.
        if (!skipLodGeneration && totalTriangles > 200)
        {
            // LOD 1: 50% decimation, LOD 2: 25% decimation
            var lod1Meshes = new List<LoadedMesh>();
            foreach (var original in model.Meshes)
            {
                var decimated = MeshDecimator.Decimate(original, 0.5f, _graphicsDevice, 1);
                lod1Meshes.Add(decimated ?? original);
            }
            if (lod1Meshes.Count > 0) model.LodMeshes[1] = lod1Meshes;

            var lod2Meshes = new List<LoadedMesh>();
            foreach (var original in model.Meshes)
            {
                var decimated = MeshDecimator.Decimate(original, 0.25f, _graphicsDevice, 2);
                lod2Meshes.Add(decimated ?? original);
            }
            if (lod2Meshes.Count > 0) model.LodMeshes[2] = lod2Meshes;

            int lod1Tris = lod1Meshes.Sum(m => m.PrimitiveCount);
            int lod2Tris = lod2Meshes.Sum(m => m.PrimitiveCount);
            LogFile.Write($"[GLTF] LOD generated for '{sourceName}': LOD0={totalTriangles} LOD1={lod1Tris} LOD2={lod2Tris} triangles");
        }

        // Summary log for the whole model; the bone count reads 0 when no skin was found.
        LogFile.Write($"[GLTF] Loaded '{sourceName}': Meshes={model.Meshes.Count}, " +
                     $"HasSkeleton={model.HasSkeleton} (bones={model.Skeleton?.Bones.Count ?? 0}), " +
                     $"Animations={model.Animations.Count}, LODs={model.LodMeshes.Count}");

        // Material diagnostic
        foreach (var mat in gltf.LogicalMaterials)
        {
            // Diagnostic pass over every logical material, including materials no primitive uses;
            // it does not change the model.
            var baseColor = mat.FindChannel("BaseColor");
            var hasTex = baseColor?.Texture?.PrimaryImage != null;
            var col = baseColor?.Parameter ?? NumVector4.One;
            LogFile.Write($"[GLTF-MAT] '{mat.Name}': Alpha={mat.Alpha}, AlphaCutoff={mat.AlphaCutoff}, " +
                         $"HasBaseColorTex={hasTex}, BaseColorFactor=({col.X:F2},{col.Y:F2},{col.Z:F2},{col.W:F2}), " +
                         $"DoubleSided={mat.DoubleSided}");
        }

        return model;
    }

    /// <summary>
    /// Convert a SharpGLTF mesh primitive to our LoadedMesh format.
    /// Extracts positions, normals, UVs, skin weights, and texture data.
    /// </summary>
    private LoadedMesh? CreateMesh(MeshPrimitive primitive, Dictionary<int, int>? jointMap, string sourceName, bool cpuOnly = false,
        Dictionary<int, string>? imageHashes = null)
    {
        // Returns null instead of a mesh when POSITION is missing, no vertices or triangles exist,
        // or the material is invisible (no image and base-color alpha below 0.01).
        using var _meshConvert = CompanionLoadMetrics.Measure("mesh.convert");
        static Vector4 ToXna(NumVector4 v) => new(v.X, v.Y, v.Z, v.W);
        var posAccessor = primitive.GetVertexAccessor("POSITION");
        if (posAccessor == null) return null;

        var positions = posAccessor.AsVector3Array();
        var vertexCount = positions.Count;
        if (vertexCount == 0) return null;

        // Normals
        var normalAccessor = primitive.GetVertexAccessor("NORMAL");
        // Normals and UVs are optional. Missing entries fall back per vertex to (0,1,0) and (0,0),
        // which also covers accessors shorter than POSITION.
        var normals = normalAccessor?.AsVector3Array();

        // UVs
        var uvAccessor = primitive.GetVertexAccessor("TEXCOORD_0");
        var uvs = uvAccessor?.AsVector2Array();

        // Skin weights (JOINTS_0, WEIGHTS_0)
        var jointsAccessor = primitive.GetVertexAccessor("JOINTS_0");
        var weightsAccessor = primitive.GetVertexAccessor("WEIGHTS_0");
        var joints = jointsAccessor?.AsVector4Array();
        var weights = weightsAccessor?.AsVector4Array();
        var joints1 = primitive.GetVertexAccessor("JOINTS_1")?.AsVector4Array();
        var weights1 = primitive.GetVertexAccessor("WEIGHTS_1")?.AsVector4Array();
        // The full eight-influence array exists only when both JOINTS_0 and WEIGHTS_0 exist; the
        // second set (JOINTS_1/WEIGHTS_1) is optional and reads as zeros when absent.
        var fullSkin = joints != null && weights != null ? new VertexSkinInfluences[vertexCount] : null;

        // Indices
        var triangleIndices = primitive.GetTriangleIndices().ToList();
        // A primitive that yields no triangles is dropped.
        if (triangleIndices.Count == 0) return null;

        // 将 (int A, int B, int C) 元组展开成一维索引数组
        var indices = new int[triangleIndices.Count * 3];
        // Flattens each (A,B,C) triangle into three consecutive entries. Example: triangle 2 fills
        // indices[6], [7] and [8].
        for (int i = 0; i < triangleIndices.Count; i++)
        {
            var tri = triangleIndices[i];
            indices[i * 3] = tri.A;
            indices[i * 3 + 1] = tri.B;
            indices[i * 3 + 2] = tri.C;
        }

        // 创建自定义顶点格式
        bool use32BitIndices = vertexCount > 65535;
        // 16-bit indices are kept only up to 65535 vertices. Example: 70000 vertices uses 32-bit
        // indices and 60000 uses 16-bit.
        var sourceVertices = new VertexPositionNormalTextureSkinned[vertexCount];
        var minPoint = new Vector3(float.MaxValue);
        var maxPoint = new Vector3(float.MinValue);

        // Builds every vertex, grows the bounding box, and fills both the two-bone fields and the
        // optional full influence record.
        for (int i = 0; i < vertexCount; i++)
        {
            var pos = positions[i];
            var posXna = new Vector3(pos.X, pos.Y, pos.Z);
            minPoint = Vector3.Min(minPoint, posXna);
            maxPoint = Vector3.Max(maxPoint, posXna);

            var norm = normals != null && i < normals.Count ? normals[i] : new NumVector3(0, 1, 0);
            var normXna = new Vector3(norm.X, norm.Y, norm.Z);

            var uv = uvs != null && i < uvs.Count ? uvs[i] : new NumVector2(0, 0);
            var uvXna = new Vector2(uv.X, uv.Y);

            // Skin weights
            int j0 = 0, j1 = 0;
            float w0 = 0, w1 = 0;
            // Reduces four influences to the two heaviest, then renormalizes them. Example: joints
            // (3,7,1,2) with weights (0.5,0.3,0.15,0.05) give j0=3, w0=0.5/0.8=0.625 and j1=7,
            // w1=0.375. If the top two sum to 0.0001 or less, the first sorted joint gets weight
            // 1.
            if (joints != null && weights != null && i < joints.Count && i < weights.Count)
            {
                var rawJoints = joints[i];
                var rawWeights = weights[i];
                var pairs = new[]
                {
                    ((int)rawJoints.X, rawWeights.X), ((int)rawJoints.Y, rawWeights.Y),
                    ((int)rawJoints.Z, rawWeights.Z), ((int)rawJoints.W, rawWeights.W)
                };
                Array.Sort(pairs, (a, b) => b.Item2.CompareTo(a.Item2));
                j0 = pairs[0].Item1; w0 = pairs[0].Item2;
                j1 = pairs[1].Item1; w1 = pairs[1].Item2;
                float total = w0 + w1;
                if (total > 0.0001f) { w0 /= total; w1 /= total; }
                else { w0 = 1f; w1 = 0f; }
            }

            // Full influences keep all eight raw joint indices and weights unsorted and
            // unnormalized for the full-skinning path.
            if (fullSkin != null)
            {
                var ji = i < joints!.Count ? joints[i] : NumVector4.Zero;
                var jw = i < weights!.Count ? weights[i] : NumVector4.Zero;
                var j2 = joints1 != null && i < joints1.Count ? joints1[i] : NumVector4.Zero;
                var w2 = weights1 != null && i < weights1.Count ? weights1[i] : NumVector4.Zero;
                fullSkin[i] = new VertexSkinInfluences(ToXna(ji), ToXna(jw), ToXna(j2), ToXna(w2));
            }

            sourceVertices[i] = new VertexPositionNormalTextureSkinned(posXna, normXna, uvXna, j0, j1, w0, w1);
        }

        VertexBuffer? vertexBuffer = null;
        IndexBuffer? indexBuffer = null;
        // With cpuOnly true no buffers are made. SourceVertices and SourceIndices stay on the mesh
        // for FinalizeMeshGpu or CreateGpuUploadPlan.
        if (!cpuOnly)
        {
            vertexBuffer = new VertexBuffer(_graphicsDevice,
                VertexPositionNormalTextureSkinned.VertexDeclaration,
                sourceVertices.Length, BufferUsage.WriteOnly);
            vertexBuffer.SetData(sourceVertices);

            if (use32BitIndices)
            {
                indexBuffer = new IndexBuffer(_graphicsDevice, IndexElementSize.ThirtyTwoBits, indices.Length, BufferUsage.WriteOnly);
                indexBuffer.SetData(indices);
            }
            else
            {
                // Narrowed to ushort; every index fits when it is below a vertex count of at most
                // 65535.
                var shortIndices = Array.ConvertAll(indices, i => (ushort)i);
                indexBuffer = new IndexBuffer(_graphicsDevice, IndexElementSize.SixteenBits, shortIndices.Length, BufferUsage.WriteOnly);
                indexBuffer.SetData(shortIndices);
            }
        }

        // Extract albedo texture
        Texture2D? texture = null;
        Microsoft.Xna.Framework.Color[]? imagePixels = null;
        int imgWidth = 0, imgHeight = 0;
        bool isPaddingMesh = false;
        bool needsBlend = false;
        bool usesAlphaMask = false;
        // Stays empty unless the material qualifies for enhancement; GetMaterialTextureResourceKey
        // then gives an empty key, and the texture is not shared.
        var textureSourceHash = string.Empty;
        // The MASK profile embeds the cutoff's IEEE bit pattern, so cutoffs that differ even
        // slightly give different texture keys. Example: cutoff 0.5 gives "mask:1056964608".
        var alphaProfile = "preserve-alpha";
        var material = primitive.Material;
        var materialBaseColor = Vector4.One;
        // Wrap is the default when the base color has no sampler; it matches the fallback of the
        // Address helper.
        var uAddress = Microsoft.Xna.Framework.Graphics.TextureAddressMode.Wrap;
        var vAddress = Microsoft.Xna.Framework.Graphics.TextureAddressMode.Wrap;

        if (material != null)
        {
            // A starting value for materials without a decodable image; the decode branches below
            // overwrite it from the actual pixel alpha.
            needsBlend = material.Alpha == AlphaMode.BLEND;
            bool isMask = material.Alpha == AlphaMode.MASK;
            float alphaCutoff = isMask ? material.AlphaCutoff : 0f;
            if (isMask) alphaProfile = $"mask:{BitConverter.SingleToInt32Bits(alphaCutoff)}";
            var baseColorChannel = material.FindChannel("BaseColor");
            
            if (baseColorChannel != null)
            {
                var color = baseColorChannel.Value.Parameter;
                materialBaseColor = ToXna(color);
                
                var channel = baseColorChannel.Value;
                var sourceTexture = channel.Texture;
                var sampler = sourceTexture?.Sampler;
                if (sampler != null)
                {
                    uAddress = Address(sampler.WrapS);
                    vAddress = Address(sampler.WrapT);
                }
                // Only an untextured base color with near-zero alpha hides the mesh. A textured
                // mesh is kept whatever its factor alpha.
                if (sourceTexture?.PrimaryImage == null && color.W < 0.01f)
                {
                    // Skip invisible meshes (no texture + zero opacity)
                    LogFile.Write($"[GLTF] Skipping invisible mesh '{primitive.LogicalParent?.Name}' (material '{material.Name}': no texture, alpha={color.W:F2})");
                    return null;
                }
                
                if (sourceTexture?.PrimaryImage != null)
                {
                    // The hash covers the encoded image bytes, not decoded pixels, and is cached
                    // by image logical index. TryGetValue's out argument is overwritten with the
                    // cached value, or with a null that the following lines replace.
                    if (MaterialEnhancementsEnabled && EnhancedMaterialName(material.Name ?? string.Empty))
                    {
                        var imageIndex = sourceTexture.PrimaryImage.LogicalIndex;
                        if (imageHashes is null || !imageHashes.TryGetValue(imageIndex, out textureSourceHash!))
                        {
                            var imageContent = sourceTexture.PrimaryImage.Content;
                            using var imageStream = imageContent.Open();
                            textureSourceHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(imageStream));
                            imageHashes?.Add(imageIndex, textureSourceHash);
                        }
                    }
                    // 只解码为像素并提取，不创建 GPU 资源（延后到 FinalizeGpuResources）
                    if (cpuOnly)
                    {
                        // In the CPU path a cutoff of -1 turns masking off inside
                        // DecodeImageToPixels, so only MASK materials have their low-alpha pixels
                        // cleared.
                        var pixelResult = DecodeImageToPixels(sourceTexture.PrimaryImage, isMask ? alphaCutoff : -1f, out var decodedAlpha);
                        if (pixelResult.HasValue)
                        {
                            imagePixels = pixelResult.Value.Pixels;
                            imgWidth = pixelResult.Value.Width;
                            imgHeight = pixelResult.Value.Height;
                            // Marks the decoded pixels as eligible for mipmaps.
                            // FinalizeMaterialTexture and the upload plan still generate them only
                            // for enhanced or independent-LOD materials.
                            isPaddingMesh = true;
                            // `!=` binds tighter than `|`, so this reads (Alpha != OPAQUE) |
                            // decodedAlpha. For MASK, blending depends only on whether any raw
                            // pixel alpha was below 250. Example: a MASK material with a fully
                            // opaque image does not blend.
                            needsBlend = isMask ? decodedAlpha : material.Alpha != AlphaMode.OPAQUE | decodedAlpha;
                            usesAlphaMask = isMask;
                        }
                    }
                    else
                    {
                        // 无论什么材质实例，只要它是蒙版，就必须建立专用的蒙版Texture
                        if (isMask)
                        {
                            // Every MASK material gets its own binary-alpha texture. hasAlpha is
                            // true only if some pixel fell below the cutoff, and only that turns
                            // blending on.
                            texture = DecodeImageWithAlphaCutoff(sourceTexture.PrimaryImage, alphaCutoff, out var hasAlpha);
                            needsBlend = hasAlpha;
                            usesAlphaMask = true;
                        }
                        else
                        {
                            // A non-mask material blends if its mode is not OPAQUE or if any pixel
                            // alpha is below 250. A decode failure leaves texture null, and
                            // FinalizeMeshGpu later logs the missing data.
                            texture = DecodeImageToTexture(sourceTexture.PrimaryImage, out var hasAlpha);
                            needsBlend = material.Alpha != AlphaMode.OPAQUE | hasAlpha;
                        }
                    }
                }
            }
            else
            {
                // A material without a base-color channel gets no texture, and only its alpha mode
                // decides blending.
                needsBlend = material.Alpha != AlphaMode.OPAQUE;
            }
        }

        // The rigid metallic/roughness flag is set only for primitives with no skin attributes and
        // a MetallicRoughness channel; the values default to 0 and 1. Pending texture fields stay
        // empty or zero in the GPU path, where the texture already exists.
        var mesh = new LoadedMesh
        {
            Name = primitive.LogicalParent?.Name ?? "gltf_mesh",
            VertexBuffer = vertexBuffer,
            IndexBuffer = indexBuffer,
            PrimitiveCount = indices.Length / 3,
            TextureId = -1,
            BoundsMin = minPoint,
            BoundsMax = maxPoint,
            SourceVertices = sourceVertices,
            FullSkinInfluences = fullSkin,
            BaseColorFactor = materialBaseColor,
            HasAuthoredRigidMaterial = jointsAccessor is null && weightsAccessor is null && material?.FindChannel("MetallicRoughness") is not null,
            RigidMetallic = material?.FindChannel("MetallicRoughness")?.Parameter.X ?? 0,
            RigidRoughness = material?.FindChannel("MetallicRoughness")?.Parameter.Y ?? 1,
            MaterialName = material?.Name ?? string.Empty,
            MaterialDoubleSided = material?.DoubleSided ?? false,
            PendingTextureSourceSha256 = textureSourceHash,
            PendingTextureAlphaProfile = alphaProfile,
            TextureAddressU = uAddress,
            TextureAddressV = vAddress,
            SourceIndices = indices,
            InitialMatrix = Matrix.Identity,
            Texture = texture,
            NeedsAlphaBlend = needsBlend,
            UsesAlphaMask = usesAlphaMask,
            Use32BitIndices = use32BitIndices,
            PendingTexturePixels = imagePixels,
            PendingTextureWidth = imgWidth,
            PendingTextureHeight = imgHeight,
            PendingTextureMipmap = isPaddingMesh
        };
        return mesh;

        // Helper method
        Microsoft.Xna.Framework.Graphics.TextureAddressMode Address(SharpGLTF.Schema2.TextureWrapMode mode) => mode switch
        {
            SharpGLTF.Schema2.TextureWrapMode.CLAMP_TO_EDGE => Microsoft.Xna.Framework.Graphics.TextureAddressMode.Clamp,
            SharpGLTF.Schema2.TextureWrapMode.MIRRORED_REPEAT => Microsoft.Xna.Framework.Graphics.TextureAddressMode.Mirror,
            _ => Microsoft.Xna.Framework.Graphics.TextureAddressMode.Wrap,
        };
    }

    /// <summary>
    /// Folds the transforms of non-joint nodes that sit between skin joints into the bones below
    /// them, so the skeleton no longer depends on nodes outside the joint list. Each affected bone
    /// is reparented to its nearest joint ancestor, or to -1. Its rest pose and every keyframe of
    /// its tracks are multiplied by the accumulated ancestor matrices. Example: joint J under
    /// static node N under joint R becomes a child of R with local TRS(J)*N.
    /// </summary>
    private static void PreserveSkinAncestorTransforms(ModelRoot gltf, Skin skin, LoadedModel model)
    {
        // Maps node logical index to joint position; this is the same numbering as the bones built
        // in CreateSkeleton.
        var sourceIndex = skin.Joints.Select((node, index) => (node.LogicalIndex, index)).ToDictionary(x => x.LogicalIndex, x => x.index);
        // Every node targeted by any channel of any animation. Only non-joint ancestors are tested
        // against it below, because an animated one cannot be folded into a single static matrix.
        var animatedNodes = gltf.LogicalAnimations.SelectMany(a => a.Channels)
            .Where(c => c.TargetNode != null).Select(c => c.TargetNode!.LogicalIndex).ToHashSet();
        for (int index = 0; index < skin.Joints.Count; index++)
        {
            var parent = skin.Joints[index].VisualParent;
            var accumulated = Matrix.Identity;
            var preserved = false;
            // Climbs until the first joint ancestor or the scene root. Matrices multiply
            // nearest-first, which is the right order for XNA's row-vector convention.
            while (parent != null && !sourceIndex.ContainsKey(parent.LogicalIndex))
            {
                if (animatedNodes.Contains(parent.LogicalIndex))
                    throw new InvalidDataException($"Animated non-joint ancestor '{parent.Name}' needs explicit animation baking.");
                accumulated *= ConvertMatrix(parent.LocalMatrix);
                preserved = true;
                parent = parent.VisualParent;
            }
            // Joints whose direct parent is a joint, or that have no parent, keep the parent index
            // and pose from CreateSkeleton unchanged.
            if (!preserved) continue;
            // The skeleton exists, because this method runs only when a skin produced it. The
            // joint index is the bone index.
            var bone = model.Skeleton!.Bones[index];
            bone.ParentIndex = parent != null ? sourceIndex[parent.LogicalIndex] : -1;
            // Inverse bind matrices are left untouched. Only local TRS changes, and decomposition
            // throws on shear or singular results.
            var compiled = ComposeTrs(bone.LocalPosition, bone.LocalRotation, bone.LocalScale) * accumulated;
            DecomposeProductTrs(compiled, out var p, out var q, out var s);
            bone.LocalPosition = p; bone.LocalRotation = q; bone.LocalScale = s;
            // Rewrites every keyframe of this bone in every animation. Each keyframe is stored
            // back into the list so the change persists even if LoadedKeyframe is a value type.
            foreach (var track in model.Animations)
                foreach (var value in track.BoneAnimations.Where(t => t.BoneIndex == index))
                    for (int frame = 0; frame < value.Keyframes.Count; frame++)
                    {
                        var keyframe = value.Keyframes[frame];
                        var local = ComposeTrs(keyframe.Position, keyframe.Rotation, keyframe.Scale) * accumulated;
                        DecomposeProductTrs(local, out p, out q, out s);
                        keyframe.Position = p; keyframe.Rotation = q; keyframe.Scale = s;
                        value.Keyframes[frame] = keyframe;
                    }
        }
    }

    /// <summary>
    /// Create a LoadedSkeleton from a glTF Skin.
    /// Extracts bone hierarchy, bind poses, and inverse bind matrices.
    /// </summary>
    private LoadedSkeleton? CreateSkeleton(Skin skin, out Dictionary<int, int> jointNodeToBoneIndex)
    {
        // Bones follow the skin's joint order. The inverse bind matrix comes from the skin, or is
        // identity when the array is missing or too short, and the bind pose is its inverse.
        using var _timing = CompanionLoadMetrics.Measure("skeleton.convert");
        var skeleton = new LoadedSkeleton();
        jointNodeToBoneIndex = new Dictionary<int, int>();

        var joints = skin.Joints;           // glTF node references for each joint
        var inverseBindMatrices = skin.InverseBindMatrices;

        // First pass: map node indices to bone indices
        for (int i = 0; i < joints.Count; i++)
        {
            jointNodeToBoneIndex[joints[i].LogicalIndex] = i;
        }

        // Second pass: populate bone data
        for (int i = 0; i < joints.Count; i++)
        {
            var joint = joints[i];
            jointNodeToBoneIndex[joint.LogicalIndex] = i;

            // Get inverse bind matrix
            var ibm = inverseBindMatrices != null && i < inverseBindMatrices.Count
                ? inverseBindMatrices[i]
                : NumMatrix.Identity;

            var inverseBindPose = ConvertMatrix(ibm);
            var bindPose = Matrix.Invert(inverseBindPose);

            // Resolve parent bone index
            int parentIndex = -1;
            // Only a direct visual parent that is itself a joint sets the parent. Joints under
            // non-joint nodes get -1 here, which PreserveSkinAncestorTransforms can correct.
            if (joint.VisualParent != null && jointNodeToBoneIndex.TryGetValue(joint.VisualParent.LogicalIndex, out var pIdx))
            {
                parentIndex = pIdx;
            }

            // Extract local transform
            var localXform = joint.LocalTransform;
            var localPos = new Vector3(localXform.Translation.X, localXform.Translation.Y, localXform.Translation.Z);
            var localRot = new Quaternion(localXform.Rotation.X, localXform.Rotation.Y, localXform.Rotation.Z, localXform.Rotation.W);
            var localScale = new Vector3(localXform.Scale.X, localXform.Scale.Y, localXform.Scale.Z);

            var bone = new LoadedBone
            {
                Index = i,
                Name = joint.Name ?? $"Joint_{i}",
                ParentIndex = parentIndex,
                BindPose = bindPose,
                InverseBindPose = inverseBindPose,
                LocalPosition = localPos,
                LocalRotation = localRot,
                LocalScale = localScale
            };

            skeleton.Bones.Add(bone);
        }

        LogFile.Write($"[GLTF] Created skeleton: {skeleton.Bones.Count} bones");

        // Log bone hierarchy
        for (int i = 0; i < Math.Min(5, skeleton.Bones.Count); i++)
        {
            var b = skeleton.Bones[i];
            LogFile.Write($"[GLTF]   Bone[{i}] '{b.Name}' Parent={b.ParentIndex}");
        }

        return skeleton;
    }

    /// <summary>
    /// Create a LoadedAnimation from a glTF Animation.
    /// Samples bone transforms at each keyframe.
    /// </summary>
    private LoadedAnimation? CreateAnimation(SharpGLTF.Schema2.Animation gltfAnim, Dictionary<int, int>? jointMap)
    {
        // Returns null only for an animation with no channels. The frame rate is fixed at 30 and
        // looping is always on; Duration comes from glTF.
        using var _metrics = CompanionLoadMetrics.Measure("animation.convert");
        if (gltfAnim.Channels.Count == 0) return null;

        var animation = new LoadedAnimation
        {
            Name = gltfAnim.Name ?? "animation",
            Duration = gltfAnim.Duration,
            FrameRate = 30f,
            IsLooping = true
        };

        // Build per-node channel dictionary first
        var nodeTargets = new Dictionary<int, Node>();
        // Per-target tuple of translation, rotation and scale key lists, keyed by bone index when
        // a skin exists and by node logical index when none does.
        var nodeChannels = new Dictionary<int, (
            IList<(float T, System.Numerics.Vector3 V)> Pos,
            IList<(float T, System.Numerics.Quaternion V)> Rot,
            IList<(float T, System.Numerics.Vector3 V)> Scl)>();

        foreach (var channel in gltfAnim.Channels)
        {
            var targetNode = channel.TargetNode;
            if (targetNode == null) continue;

            int nodeIdx = targetNode.LogicalIndex;
            // TryGetValue's out argument replaces nodeIdx with the bone index. Example: node 12
            // that is joint 3 is stored under key 3. With a skin, channels on non-joint nodes are
            // skipped.
            if (jointMap != null && !jointMap.TryGetValue(nodeIdx, out nodeIdx))
            {
                continue; // 忽略装饰/非骨骼节点
            }

            if (!nodeChannels.ContainsKey(nodeIdx))
            {
                nodeChannels[nodeIdx] = (null, null, null);
            }
            nodeTargets[nodeIdx] = targetNode;

            var ch = nodeChannels[nodeIdx];
            // Only translation, rotation and scale paths are read, through GetLinearKeys. Other
            // paths leave an entry with no keys, which produces no keyframes and is dropped below.
            switch (channel.TargetNodePath)
            {
                case PropertyPath.translation:
                    var posSampler = channel.GetTranslationSampler();
                    if (posSampler != null)
                    {
                        var points = posSampler.GetLinearKeys().ToList();
                        ch.Pos = points.Select(k => (k.Item1, k.Item2)).ToList();
                    }
                    break;
                case PropertyPath.rotation:
                    var rotSampler = channel.GetRotationSampler();
                    if (rotSampler != null)
                    {
                        var points = rotSampler.GetLinearKeys().ToList();
                        ch.Rot = points.Select(k => (k.Item1, k.Item2)).ToList();
                    }
                    break;
                case PropertyPath.scale:
                    var scaleSampler = channel.GetScaleSampler();
                    if (scaleSampler != null)
                    {
                        var points = scaleSampler.GetLinearKeys().ToList();
                        ch.Scl = points.Select(k => (k.Item1, k.Item2)).ToList();
                    }
                    break;
            }
            // The tuple is a copy, so it is written back; without this, the assigned key list
            // would be lost.
            nodeChannels[nodeIdx] = ch;
        }

        // Build per-bone keyframes
        foreach (var kvp in nodeChannels)
        {
            var (boneIdx, ch) = kvp;
            var boneAnim = new LoadedBoneAnimation { BoneIndex = boneIdx };

            // The keyframe times are the sorted union of all three channels' times, with
            // duplicates merged. Example: translation at 0 and 1 with rotation at 0, 0.5 and 1
            // gives keyframes at 0, 0.5 and 1, and translation at 0.5 is interpolated halfway.
            var allTimes = new SortedSet<float>();
            if (ch.Pos != null) foreach (var pt in ch.Pos) allTimes.Add(pt.T);
            if (ch.Rot != null) foreach (var pt in ch.Rot) allTimes.Add(pt.T);
            if (ch.Scl != null) foreach (var pt in ch.Scl) allTimes.Add(pt.T);

            foreach (float t in allTimes)
            {
                // The rest-pose local transform supplies any channel this node does not animate,
                // so unanimated components hold the bind-time value rather than zero.
                var localTr = nodeTargets[boneIdx].LocalTransform;

                var posVal = SampleVector3(ch.Pos, t, new System.Numerics.Vector3(localTr.Translation.X, localTr.Translation.Y, localTr.Translation.Z));
                var rotVal = ch.Rot != null && ch.Rot.Count > 0 ? SampleQuaternion(ch.Rot, t) : localTr.Rotation;
                var sclVal = SampleVector3(ch.Scl, t, new System.Numerics.Vector3(localTr.Scale.X, localTr.Scale.Y, localTr.Scale.Z));

                boneAnim.Keyframes.Add(new LoadedKeyframe
                {
                    Time = t,
                    Position = new Vector3(posVal.X, posVal.Y, posVal.Z),
                    Rotation = new Quaternion(rotVal.X, rotVal.Y, rotVal.Z, rotVal.W),
                    Scale = new Vector3(sclVal.X, sclVal.Y, sclVal.Z)
                });
            }

            // Targets that gathered no key times are not added as tracks.
            if (boneAnim.Keyframes.Count > 0)
                animation.BoneAnimations.Add(boneAnim);
        }

        LogFile.Write($"[GLTF] Animation '{animation.Name}': Duration={animation.Duration:F2}s, BoneTracks={animation.BoneAnimations.Count}");
        return animation;
    }

    /// <summary>
    /// Extract the first texture from a GLTF model's sub-meshes.
    /// </summary>
    public Texture2D? ExtractTexture(ModelRoot gltf)
    {
        // Returns the decode result for the first material, in logical order, that has a
        // base-color image, even when that decode returns null; later materials are not tried.
        foreach (var mat in gltf.LogicalMaterials)
        {
            var baseColor = mat.FindChannel("BaseColor");
            if (baseColor != null)
            {
                var imageRoot = baseColor.Value.Texture?.PrimaryImage;
                if (imageRoot != null)
                    return DecodeImageToTexture(imageRoot);
            }
        }

        return null;
    }

    /// <summary>
    /// Decode an ImageSharp image to raw pixel data without creating GPU resources.
    /// Safe to call from background threads. Returns (pixels, width, height) or null.
    /// </summary>
    private (Microsoft.Xna.Framework.Color[] Pixels, int Width, int Height)? DecodeImageToPixels(
        SharpGLTF.Schema2.Image image, float alphaCutoff, out bool hasAlphaPixels)
    {
        // Decodes on the CPU only. With alphaCutoff 0 or higher, pixels below (byte)(cutoff*255)
        // become transparent black and the rest keep their own alpha. Example: cutoff 0.5 gives
        // 127, so alpha 126 is cleared and 127 is kept. hasAlphaPixels tests raw alpha below 250
        // whatever the cutoff. Any exception gives null.
        using var _timing = CompanionLoadMetrics.Measure("texture.decode");
        hasAlphaPixels = false;
        try
        {
            var content = image.Content;
            if (content.IsEmpty) return null;

            using var stream = content.Open();
            using var imageSharpImage = SixLabors.ImageSharp.Image.Load<Rgba32>(stream);

            var pixels = new Microsoft.Xna.Framework.Color[imageSharpImage.Width * imageSharpImage.Height];
            bool foundAlpha = false;

            imageSharpImage.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < accessor.Width; x++)
                    {
                        var pixel = row[x];
                        if (alphaCutoff >= 0 && pixel.A < (byte)(alphaCutoff * 255))
                        {
                            pixels[y * accessor.Width + x] = Microsoft.Xna.Framework.Color.Transparent;
                        }
                        else
                        {
                            pixels[y * accessor.Width + x] = new Microsoft.Xna.Framework.Color(pixel.R, pixel.G, pixel.B, pixel.A);
                        }
                        if (pixel.A < 250) foundAlpha = true;
                    }
                }
            });

            hasAlphaPixels = foundAlpha;
            // Counts four bytes per decoded pixel for load metrics.
            CompanionLoadMetrics.Add("texture.decoded", pixels.Length * 4L);
            return (pixels, imageSharpImage.Width, imageSharpImage.Height);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 在主线程安全地创建GPU资源(Texture2D, VertexBuffer, IndexBuffer)。
    /// </summary>
    public void FinalizeGpuResources(LoadedModel model, bool lowestLodOnly = false)
    {
        // Does nothing once finalized, so repeated calls are cheap and do not create new
        // resources.
        if (!model.NeedsGpuFinalization) return;

        ModelMaterialTextureBatch<Texture2D>? textureBatch = null;
        // A texture batch is built only when some mesh qualifies for enhancement. It is seeded
        // with live textures already carrying a resource key, so later meshes with the same key
        // reuse them instead of uploading again.
        if (model.Meshes.Any(ShouldEnhanceMaterial))
        {
            textureBatch = new ModelMaterialTextureBatch<Texture2D>();
            foreach (var mesh in model.Meshes)
                if (mesh.Texture is { IsDisposed: false } texture && !string.IsNullOrEmpty(mesh.MaterialTextureResourceKey))
                    textureBatch.Seed(mesh.MaterialTextureResourceKey, texture);
        }

        // Performance optimization: only finalize the mesh(es) needed for rendering.
        bool hasLod = model.LodMeshes.Count > 0;
        // The low-memory mode finalizes only the highest-numbered LOD's buffers, plus base-mesh
        // textures so those LOD meshes can borrow them. The flag stays set, so a later full call
        // finalizes the rest.
        if (lowestLodOnly && hasLod)
        {
            // Finalize the lowest-detail LOD's GPU resources but skip the others to save memory.
            var maxLod = 0;
            foreach (var lod in model.LodMeshes.Keys)
                if (lod > maxLod) maxLod = lod;

            if (model.LodMeshes.TryGetValue(maxLod, out var lod2Meshes))
            {
                foreach (var mesh in lod2Meshes)
                    FinalizeMeshGpu(mesh, textureBatch);
            }

            // Still finalize base-mesh textures (not vertex/index).
            foreach (var mesh in model.Meshes)
                if (mesh.Texture == null && mesh.PendingTexturePixels != null)
                    FinalizeMaterialTexture(mesh, textureBatch);

            // Propagate source textures to the lowest-LOD meshes.
            PropagateLodTextures(model, lod2Meshes);
            // Keep the flag SET so the remaining LODs can be finalized later.
            model.NeedsGpuFinalization = true;
            return;
        }

        // Standard path: finalize everything immediately.
        foreach (var mesh in model.Meshes)
        {
            FinalizeMeshGpu(mesh, textureBatch);
        }
        foreach (var lodMeshes in model.LodMeshes.Values)
        {
            foreach (var mesh in lodMeshes)
            {
                FinalizeMeshGpu(mesh, textureBatch);
            }
        }

        // Propagate source-mesh textures to LOD meshes that have none.
        foreach (var lodMeshes in model.LodMeshes.Values)
        {
            PropagateLodTextures(model, lodMeshes);
        }

        model.NeedsGpuFinalization = false;
    }

    /// <summary>
    /// A LOD mesh without its own material and without a texture borrows from its LodSourceMesh, or
    /// else from the base mesh at the same list position. Example: LOD 2 entry 1 with no source
    /// takes model.Meshes[1].Texture. Position matching relies on LOD lists being built in
    /// model.Meshes order, as ConvertModel does.
    /// </summary>
    private static void PropagateLodTextures(LoadedModel model, IReadOnlyList<LoadedMesh> meshes)
    {
        for (int i = 0; i < meshes.Count; i++)
        {
            var surviving = meshes[i];
            if (surviving.HasIndependentLodMaterial || surviving.Texture is not null) continue;
            var source = surviving.LodSourceMesh ?? (i < model.Meshes.Count ? model.Meshes[i] : null);
            if (source?.Texture is not null)
            {
                surviving.Texture = source.Texture;
                surviving.BorrowsEnhancedTexture = true;
                surviving.MaterialTextureResourceKey = source.MaterialTextureResourceKey;
            }
        }
    }

    /// <summary>
    /// 把单个LoadedMesh上的CPU侧顶点/索引数据和解码后的图片像素转换为GPU资源。
    /// </summary>
    private void FinalizeMeshGpu(LoadedMesh mesh, ModelMaterialTextureBatch<Texture2D>? textureBatch = null)
    {
        // A LOD mesh tied to a source mesh always uses the source texture and key, replacing any
        // of its own, and finalizes the source's pending pixels first if needed. It then builds
        // missing buffers the same way CreateMesh does.
        var source = mesh.LodSourceMesh;
        if (source is not null && !mesh.HasIndependentLodMaterial)
        {
            if (source.Texture is null && source.PendingTexturePixels is not null)
                FinalizeMaterialTexture(source, textureBatch);
            mesh.Texture = source.Texture;
            mesh.MaterialTextureResourceKey = source.MaterialTextureResourceKey;
        }
        // 创建顶点缓冲把CPU侧的顶点数据上传到GPU显存
        if (mesh.VertexBuffer == null && mesh.SourceVertices != null)
        {
            mesh.VertexBuffer = new VertexBuffer(_graphicsDevice,
                VertexPositionNormalTextureSkinned.VertexDeclaration,
                mesh.SourceVertices.Length, BufferUsage.WriteOnly);
            mesh.VertexBuffer.SetData(mesh.SourceVertices);
        }
        // 创建索引缓冲 把CPU侧的索引数据（int[]）上传到GPU显存
        if (mesh.IndexBuffer == null && mesh.SourceIndices != null)
        {
            if (mesh.Use32BitIndices)
            {
                mesh.IndexBuffer = new IndexBuffer(_graphicsDevice, IndexElementSize.ThirtyTwoBits, mesh.SourceIndices.Length, BufferUsage.WriteOnly);
                mesh.IndexBuffer.SetData(mesh.SourceIndices);
            }
            else
            {
                var shortIndices = Array.ConvertAll(mesh.SourceIndices, i => (ushort)i);
                mesh.IndexBuffer = new IndexBuffer(_graphicsDevice, IndexElementSize.SixteenBits, shortIndices.Length, BufferUsage.WriteOnly);
                mesh.IndexBuffer.SetData(shortIndices);
            }
        }

        // 创建纹理：仅在尚无纹理且有待上传像素时运行
        if (mesh.Texture == null && mesh.PendingTexturePixels != null)
        {
            FinalizeMaterialTexture(mesh, textureBatch);
            LogFile.Write($"[NPC-PERF] GPU finalized texture {mesh.PendingTextureWidth}x{mesh.PendingTextureHeight} for mesh '{mesh.Name}' material='{mesh.MaterialName}' mipLevels={mesh.Texture!.LevelCount}");
        }
        else if (mesh.Texture == null && mesh.PendingTexturePixels == null)
        {
            LogFile.Write($"[NPC-PERF] WARNING: No texture data for mesh '{mesh.Name}' (Texture=null, PendingPixels=null)");
        }
    }

    /// <summary>
    /// Independent LOD materials get a key unique to node, primitive and LOD level, so they never
    /// share. Other meshes get a content key only when enhanced and hashed, e.g.
    /// "&lt;hash&gt;|1024x1024|RGBA8|preserve-alpha|mip-alpha-v1:True". Meshes with the same image
    /// bytes, size, alpha profile and mip flag then share one texture. An empty key turns sharing
    /// off.
    /// </summary>
    public static string GetMaterialTextureResourceKey(LoadedMesh mesh)
    {
        if (mesh.HasIndependentLodMaterial)
            return $"compact-lod:{mesh.SourceNodeName}:{mesh.PrimitiveIndex}:{mesh.LodLevel}|{mesh.PendingTextureSourceSha256}|{mesh.PendingTextureWidth}x{mesh.PendingTextureHeight}|{mesh.PendingTextureAlphaProfile}|mip-alpha-v1:{mesh.PendingTextureMipmap}";
        if (!ShouldEnhanceMaterial(mesh) || string.IsNullOrEmpty(mesh.PendingTextureSourceSha256)) return string.Empty;
        var mipmaps = mesh.PendingTextureMipmap;
        return $"{mesh.PendingTextureSourceSha256}|{mesh.PendingTextureWidth}x{mesh.PendingTextureHeight}|RGBA8|{mesh.PendingTextureAlphaProfile}|mip-alpha-v1:{mipmaps}";
    }

    /// <summary>
    /// Mipmaps are made only for independent-LOD or enhanced materials marked eligible. With a
    /// batch and a key the texture is acquired or shared, and a null owner marks it as borrowed.
    /// Otherwise a private texture is made. Pending pixels are dropped afterwards, so this runs at
    /// most once per mesh.
    /// </summary>
    private void FinalizeMaterialTexture(LoadedMesh mesh, ModelMaterialTextureBatch<Texture2D>? textureBatch)
    {
        var originalPixels = mesh.PendingTexturePixels!;
        var mipmaps = (mesh.HasIndependentLodMaterial || ShouldEnhanceMaterial(mesh)) && mesh.PendingTextureMipmap;
        var resourceKey = GetMaterialTextureResourceKey(mesh);
        if (textureBatch != null && resourceKey.Length > 0)
        {
            var binding = textureBatch.Acquire(resourceKey, CreateTexture);
            mesh.Texture = binding.Resource;
            mesh.OwnedEnhancedTexture = binding.Owner;
            mesh.BorrowsEnhancedTexture = binding.Owner == null;
            mesh.MaterialTextureResourceKey = resourceKey;
        }
        else
        {
            mesh.Texture = CreateTexture();
            if (mesh.HasIndependentLodMaterial)
            {
                mesh.OwnedEnhancedTexture = new MaterialTextureOwner<Texture2D>(mesh.Texture);
                mesh.BorrowsEnhancedTexture = false;
                mesh.MaterialTextureResourceKey = resourceKey;
            }
        }
        mesh.PendingTexturePixels = null;

        // Uploads level 0, then fills each further level from the previous one using the
        // alpha-weighted downsample. w and h track the previous level's size. Example: 256x128
        // gives 128x64, 64x32, down to 1x1. A partly built texture is disposed before the
        // exception propagates.
        Texture2D CreateTexture()
        {
            Texture2D? gpuTexture = null;
            try
            {
                var pixels = originalPixels;
                gpuTexture = new Texture2D(_graphicsDevice, mesh.PendingTextureWidth, mesh.PendingTextureHeight, mipmaps, SurfaceFormat.Color);
                gpuTexture.SetData(pixels);
                if (mipmaps)
                {
                    int w = mesh.PendingTextureWidth, h = mesh.PendingTextureHeight;
                    for (int level = 1; level < gpuTexture.LevelCount; level++)
                    {
                        pixels = DownsampleMaterialMip(pixels, w, h);
                        w = Math.Max(1, w / 2); h = Math.Max(1, h / 2);
                        gpuTexture.SetData(level, null, pixels, 0, pixels.Length);
                    }
                }
                return gpuTexture;
            }
            catch
            {
                gpuTexture?.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// An alpha-weighted box filter to half size. RGB is summed times alpha and divided by total
    /// alpha, so transparent texels do not darken edges, and alpha is the rounded block mean.
    /// Example: opaque red beside transparent black gives R=255 and A=(255+1)/2=128. A block whose
    /// alpha is all zero gives Transparent.
    /// </summary>
    public static Microsoft.Xna.Framework.Color[] DownsampleMaterialMip(
        Microsoft.Xna.Framework.Color[] source, int width, int height)
    {
        // Rejects sizes that do not match the buffer; the long cast keeps width*height from
        // overflowing in the comparison.
        if (width <= 0 || height <= 0 || source.Length != (long)width * height)
            throw new ArgumentException("Mipmap dimensions do not match the pixel buffer.");
        int nextW = Math.Max(1, width / 2), nextH = Math.Max(1, height / 2);
        var next = new Microsoft.Xna.Framework.Color[nextW * nextH];
        for (int y = 0; y < nextH; y++)
        for (int x = 0; x < nextW; x++)
        {
            // Block edges are scaled proportionally, so odd sizes spread the extra column.
            // Example: width 5 to 2 uses columns [0,2) and [2,5). Every block has at least one
            // texel because the new width is never above the old one.
            var x0 = x * width / nextW; var x1 = (x + 1) * width / nextW;
            var y0 = y * height / nextH; var y1 = (y + 1) * height / nextH;
            long r = 0, g = 0, b = 0, a = 0;
            var count = (x1 - x0) * (y1 - y0);
            for (int sy = y0; sy < y1; sy++)
            for (int sx = x0; sx < x1; sx++)
            {
                var p = source[sy * width + sx];
                r += p.R * p.A; g += p.G * p.A; b += p.B * p.A; a += p.A;
            }
            next[y * nextW + x] = a == 0 ? Microsoft.Xna.Framework.Color.Transparent : new Microsoft.Xna.Framework.Color(
                (byte)((r + a / 2) / a), (byte)((g + a / 2) / a), (byte)((b + a / 2) / a), (byte)((a + count / 2) / count));
        }
        return next;
    }

    /// <summary>
    /// Extract texture from a GLB file on disk.
    /// </summary>
    public Texture2D? ExtractTextureFromFile(string filePath)
    {
        // Reads only through ContentFile, without the modern or compact sources Load uses, and
        // decodes the first material image found. Parse failures are logged and give null.
        try
        {
            using var stream = ContentFile.OpenRead(filePath);
            if (stream == null) return null;
            var gltf = ModelRoot.ReadGLB(stream, _readSettings);
            return ExtractTexture(gltf);
        }
        catch (Exception ex)
        {
            LogFile.Write($"[GLTF] ExtractTexture failed for '{filePath}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Decode an ImageSharp image to an XNA Texture2D.
    /// </summary>
    private Texture2D? DecodeImageToTexture(SharpGLTF.Schema2.Image image)
    {
        return DecodeImageToTexture(image, out _);
    }

    /// <summary>
    /// The texture keeps full alpha and a mip chain built by GenerateMipmaps, a plain 2x2 average
    /// that is not alpha-weighted. hasAlphaPixels reports any alpha below 250. Errors are logged
    /// and give null.
    /// </summary>
    private Texture2D? DecodeImageToTexture(SharpGLTF.Schema2.Image image, out bool hasAlphaPixels)
    {
        hasAlphaPixels = false;
        try
        {
            var content = image.Content;
            if (content.IsEmpty) return null;

            using var stream = content.Open();
            using var imageSharpImage = SixLabors.ImageSharp.Image.Load<Rgba32>(stream);

            var texture = new Texture2D(
                _graphicsDevice,
                imageSharpImage.Width,
                imageSharpImage.Height,
                true, // mipmap
                SurfaceFormat.Color);

            // Convert from ImageSharp RGBA to XNA Color format
            var pixels = new Microsoft.Xna.Framework.Color[imageSharpImage.Width * imageSharpImage.Height];
            bool foundAlpha = false;

            imageSharpImage.ProcessPixelRows(accessor =>
            {
                    for (int y = 0; y < accessor.Height; y++)
                    {
                        var row = accessor.GetRowSpan(y);

                        for (int x = 0; x < accessor.Width; x++)
                    {
                        var pixel = row[x];
                        pixels[y * accessor.Width + x] = new Microsoft.Xna.Framework.Color(
                            pixel.R, pixel.G, pixel.B, pixel.A);
                            if (pixel.A < 250) foundAlpha = true;
                        }
                    }
                });

            hasAlphaPixels = foundAlpha;
            texture.SetData(pixels);

            GenerateMipmaps(texture, imageSharpImage.Width, imageSharpImage.Height, pixels);

            return texture;
        }
        catch (Exception ex)
        {
            LogFile.Write($"[GLTF] DecodeImageToTexture failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Special decode for sequence images with alpha masking (cutoff)
    /// </summary>
    private Texture2D? DecodeImageWithAlphaCutoff(SharpGLTF.Schema2.Image image, float alphaCutoff, out bool hasAlphaPixels)
    {
        // Makes alpha binary: pixels at or above (byte)(cutoff*255) become opaque, and the rest
        // become (0,0,0,0). Example: cutoff 0.5 gives 127, so alpha 127 stays opaque and 126 is
        // cleared. hasAlphaPixels is true only if some pixel was cleared. Because GenerateMipmaps
        // averages alpha, lower levels get partial alpha at mask edges.
        hasAlphaPixels = false;
        try
        {
            var content = image.Content;
            if (content.IsEmpty) return null;

            using var stream = content.Open();
            using var imageSharpImage = SixLabors.ImageSharp.Image.Load<Rgba32>(stream);

            var texture = new Texture2D(
                _graphicsDevice,
                imageSharpImage.Width,
                imageSharpImage.Height,
                true, // mipmap
                SurfaceFormat.Color);

            // Convert from ImageSharp RGBA to XNA Color format, applying the cutoff mask
            var pixels = new Microsoft.Xna.Framework.Color[imageSharpImage.Width * imageSharpImage.Height];
            var cutoffByte = (byte)(alphaCutoff * 255);
            bool foundAlpha = false;

            imageSharpImage.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < accessor.Width; x++)
                    {
                        var pixel = row[x];
                        if (pixel.A >= cutoffByte)
                        {
                            pixels[y * accessor.Width + x] = new Microsoft.Xna.Framework.Color(pixel.R, pixel.G, pixel.B, (byte)255);
                        }
                        else
                        {
                            // Completely black transparent pixel to optimize blending edges
                            pixels[y * accessor.Width + x] = new Microsoft.Xna.Framework.Color(0, 0, 0, 0);
                            foundAlpha = true;
                        }
                    }
                }
            });

            hasAlphaPixels = foundAlpha;
            texture.SetData(pixels);
            GenerateMipmaps(texture, imageSharpImage.Width, imageSharpImage.Height, pixels);
            return texture;
        }
        catch (Exception ex)
        {
            LogFile.Write($"[GLTF] DecodeImageWithAlphaCutoff failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Generate mipmap chain from level 0 color pixels using simple box filter.
    /// </summary>
    private static void GenerateMipmaps(Texture2D texture, int width, int height, Microsoft.Xna.Framework.Color[] level0)
    {
        // Each level averages a 2x2 block of the previous level with truncating division, clamping
        // to the last row or column at odd edges. Example: 3x3 to 1x1 averages texels (0,0),
        // (1,0), (0,1) and (1,1), so the third row and column never reach the 1x1 level.
        var prev = level0;
        int prevW = width, prevH = height;
        for (int level = 1; level < texture.LevelCount; level++)
        {
            int nw = Math.Max(1, prevW / 2);
            int nh = Math.Max(1, prevH / 2);
            var next = new Microsoft.Xna.Framework.Color[nw * nh];
            for (int y = 0; y < nh; y++)
            {
                for (int x = 0; x < nw; x++)
                {
                    int sx = x * 2, sy = y * 2;
                    int sx1 = (sx + 1 < prevW) ? sx + 1 : sx;
                    int sy1 = (sy + 1 < prevH) ? sy + 1 : sy;
                    var c00 = prev[sy * prevW + sx];
                    var c10 = prev[sy * prevW + sx1];
                    var c01 = prev[sy1 * prevW + sx];
                    var c11 = prev[sy1 * prevW + sx1];
                    next[y * nw + x] = new Microsoft.Xna.Framework.Color(
                        (byte)((c00.R + c10.R + c01.R + c11.R) / 4),
                        (byte)((c00.G + c10.G + c01.G + c11.G) / 4),
                        (byte)((c00.B + c10.B + c01.B + c11.B) / 4),
                        (byte)((c00.A + c10.A + c01.A + c11.A) / 4));
                }
            }
            texture.SetData(level, null, next, 0, next.Length);
            prev = next;
            prevW = nw;
            prevH = nh;
        }
    }

    /// <summary>
    /// Sample a Vector3 animation channel at a given time.
    /// </summary>
    private static NumVector3 SampleVector3(IList<(float Time, NumVector3 Value)>? keys, float t, NumVector3? defaultValue = null)
    {
        // Keys must be sorted by time. Times outside the range clamp to the end keys, and times
        // inside interpolate linearly between the bracketing pair. Example: keys (0,(0,0,0)) and
        // (2,(4,0,0)) at t=0.5 give frac 0.25 and (1,0,0). A null or empty list gives the default,
        // which callers set to the rest value.
        var defaultVal = defaultValue ?? NumVector3.Zero;
        if (keys == null || keys.Count == 0) return defaultVal;
        if (keys.Count == 1) return keys[0].Value;

        if (t <= keys[0].Time) return keys[0].Value;
        if (t >= keys[keys.Count - 1].Time) return keys[keys.Count - 1].Value;

        for (int i = 0; i < keys.Count - 1; i++)
        {
            if (t >= keys[i].Time && t <= keys[i + 1].Time)
            {
                float frac = (t - keys[i].Time) / (keys[i + 1].Time - keys[i].Time);
                return NumVector3.Lerp(keys[i].Value, keys[i + 1].Value, frac);
            }
        }

        return keys[keys.Count - 1].Value;
    }

    /// <summary>
    /// Sample a quaternion animation channel at a given time.
    /// </summary>
    private static NumQuat SampleQuaternion(IList<(float Time, NumQuat Value)>? keys, float t)
    {
        // Same clamping and bracketing as SampleVector3, but with Slerp. An empty list gives
        // identity, though CreateAnimation calls this only with keys present.
        if (keys == null || keys.Count == 0) return NumQuat.Identity;
        if (keys.Count == 1) return keys[0].Value;

        if (t <= keys[0].Time) return keys[0].Value;
        if (t >= keys[keys.Count - 1].Time) return keys[keys.Count - 1].Value;

        for (int i = 0; i < keys.Count - 1; i++)
        {
            if (t >= keys[i].Time && t <= keys[i + 1].Time)
            {
                float frac = (t - keys[i].Time) / (keys[i + 1].Time - keys[i].Time);
                return NumQuat.Slerp(keys[i].Value, keys[i + 1].Value, frac);
            }
        }

        return keys[keys.Count - 1].Value;
    }

    /// <summary>
    /// Convert System.Numerics.Matrix4x4 (glTF) to Microsoft.Xna.Framework.Matrix.
    /// Note: System.Numerics.Matrix4x4 uses row-major order identical to XNA Matrix.
    /// </summary>
    private static Matrix ConvertMatrix(NumMatrix m) => new(
        m.M11, m.M12, m.M13, m.M14,
        m.M21, m.M22, m.M23, m.M24,
        m.M31, m.M32, m.M33, m.M34,
        m.M41, m.M42, m.M43, m.M44
    );

    internal static Vector4 ToXna(NumVector4 v) => new(v.X, v.Y, v.Z, v.W);

    /// <summary>
    /// Maps glTF wrap modes to XNA address modes, with repeat and any unknown value falling back to
    /// Wrap. CreateMesh uses its own local copy of the same mapping.
    /// </summary>
    internal static TextureAddressMode Address(SharpGLTF.Schema2.TextureWrapMode mode) => mode switch
    {
        SharpGLTF.Schema2.TextureWrapMode.CLAMP_TO_EDGE => TextureAddressMode.Clamp,
        SharpGLTF.Schema2.TextureWrapMode.MIRRORED_REPEAT => TextureAddressMode.Mirror,
        _ => TextureAddressMode.Wrap,
    };

    /// <summary>Compose AffineTransform's local translation*rotation*scale operator.</summary>
    internal static Matrix ComposeTrs(Vector3 p, Quaternion q, Vector3 s) =>
        Matrix.CreateScale(s) * Matrix.CreateFromQuaternion(q) * Matrix.CreateTranslation(p);

    /// <summary>
    /// Splits a matrix into TRS, normalizes the rotation, recomposes it, and compares all 16
    /// elements within 1e-4. It throws when decomposition fails, when any element is not finite, or
    /// when shear makes the recomposed matrix differ. Example: a non-uniform parent scale with a
    /// rotated child cannot be expressed as TRS and is rejected.
    /// </summary>
    internal static void DecomposeProductTrs(Matrix matrix, out Vector3 position, out Quaternion rotation, out Vector3 scale)
    {
        if (!matrix.Decompose(out scale, out rotation, out position))
            throw new InvalidDataException("Non-joint ancestor transform is singular.");
        rotation.Normalize();
        var recomposed = ComposeTrs(position, rotation, scale);
        var source = new[] { matrix.M11, matrix.M12, matrix.M13, matrix.M14, matrix.M21, matrix.M22, matrix.M23, matrix.M24, matrix.M31, matrix.M32, matrix.M33, matrix.M34, matrix.M41, matrix.M42, matrix.M43, matrix.M44 };
        var decomposed = new[] { recomposed.M11, recomposed.M12, recomposed.M13, recomposed.M14, recomposed.M21, recomposed.M22, recomposed.M23, recomposed.M24, recomposed.M31, recomposed.M32, recomposed.M33, recomposed.M34, recomposed.M41, recomposed.M42, recomposed.M43, recomposed.M44 };
        if (source.Where((value, index) => !float.IsFinite(value) || MathF.Abs(value - decomposed[index]) > 1e-4f).Any())
            throw new InvalidDataException("Non-joint ancestor contains unsupported shear/non-finite TRS.");
    }

    /// <summary>Load one archive-sourced equipment snapshot. Bone indices are preserved unchanged.</summary>
    public LoadedModel LoadEquipmentGlb(ReadOnlyMemory<byte> snapshot, string sourceName, bool hasSkinnedComponents,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // The stricter equipment path. It validates the container bytes, requires no animations
        // and exactly one skin for skinned content (none otherwise), and checks every mesh node
        // and primitive. It then converts on the CPU with ancestor folding, full skinning and
        // NeedsGpuFinalization set. Every rule violation is thrown as InvalidDataException instead
        // of returning null.
        cancellationToken.ThrowIfCancellationRequested();
        // ToArray copies the snapshot, so validation and parsing read the same bytes even if the
        // caller's memory changes later.
        var owned = snapshot.ToArray();
        ValidateEquipmentContainer(owned);
        using var stream = new MemoryStream(owned, false);
        var gltf = ModelRoot.ReadGLB(stream, _readSettings);
        cancellationToken.ThrowIfCancellationRequested();
        if (gltf.LogicalAnimations.Count != 0 || gltf.LogicalSkins.Count != (hasSkinnedComponents ? 1 : 0))
            throw new InvalidDataException("Equipment must have its one canonical skin, or no skin for rigid-only content, and no animations.");
        var meshNodeNames = new HashSet<string>(StringComparer.Ordinal);
        var meshIndices = new HashSet<int>();
        var texturedPrimitives = new HashSet<(string Node, int Primitive)>();
        foreach (var node in gltf.LogicalNodes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (node.Mesh == null) continue;
            // Mesh nodes need non-blank names that are unique by ordinal comparison, and each
            // logical mesh may belong to only one node. The names also identify textured
            // primitives after conversion.
            if (string.IsNullOrWhiteSpace(node.Name) || !meshNodeNames.Add(node.Name!) || !meshIndices.Add(node.Mesh.LogicalIndex))
                throw new InvalidDataException("Equipment mesh nodes must have unique names and unique mesh ownership.");
            // Node transforms must already be baked in, both local and world, because CreateMesh
            // ignores node transforms.
            if (!ModernAssets.ModernEquipmentRigBinding.Near(ConvertMatrix(node.LocalMatrix), Matrix.Identity) ||
                !ModernAssets.ModernEquipmentRigBinding.Near(ConvertMatrix(node.WorldMatrix), Matrix.Identity))
                throw new InvalidDataException("Equipment mesh node transforms must be baked to identity.");
            for (int p = 0; p < node.Mesh.Primitives.Count; p++)
            {
                var primitive = node.Mesh.Primitives[p];
                // Textured primitives are recorded so the later check can catch a base-color image
                // that failed to decode; CreateMesh only leaves pixels null in that case.
                if (primitive.Material?.FindChannel("BaseColor")?.Texture is { } colorTexture)
                {
                    if (colorTexture.PrimaryImage == null || primitive.GetVertexAccessor("TEXCOORD_0") == null)
                        throw new InvalidDataException("Textured equipment requires an embedded base-color image and TEXCOORD_0.");
                    texturedPrimitives.Add((node.Name!, p));
                }
                bool hasJoints = primitive.GetVertexAccessor("JOINTS_0") != null;
                bool hasWeights = primitive.GetVertexAccessor("WEIGHTS_0") != null;
                bool hasJoints1 = primitive.GetVertexAccessor("JOINTS_1") != null;
                bool hasWeights1 = primitive.GetVertexAccessor("WEIGHTS_1") != null;
                // Each JOINTS set needs its matching WEIGHTS set, and set 1 needs set 0. A
                // primitive has joints exactly when its node is bound to the single logical skin.
                // Example: JOINTS_0/WEIGHTS_0 on a node without a skin fails. When node.Skin is
                // null the reference check short-circuits, so LogicalSkins[0] is never indexed
                // without a skin.
                if (hasJoints != hasWeights || hasJoints1 != hasWeights1 || hasJoints1 && !hasJoints ||
                    hasJoints != (node.Skin != null && ReferenceEquals(node.Skin, gltf.LogicalSkins[0])) || !hasJoints && node.Skin != null)
                    throw new InvalidDataException("Equipment primitive has an ambiguous or incomplete skin binding.");
                // Every optional attribute present must have exactly as many entries as POSITION,
                // so none of CreateMesh's per-vertex fallbacks are needed.
                var vertexCount = primitive.GetVertexAccessor("POSITION")?.Count ?? 0;
                if (vertexCount == 0) throw new InvalidDataException("Empty equipment primitive.");
                foreach (var semantic in new[] { "NORMAL", "TEXCOORD_0", "JOINTS_0", "WEIGHTS_0", "JOINTS_1", "WEIGHTS_1" })
                    if (primitive.GetVertexAccessor(semantic) is { } accessor && accessor.Count != vertexCount)
                        throw new InvalidDataException("Equipment attribute count mismatch.");
                // Joint indices must be finite, whole numbers, not negative, and below the skin's
                // joint count. Example: 2.5 or 64 with 64 joints is rejected.
                foreach (var semantic in new[] { "JOINTS_0", "JOINTS_1" })
                    if (primitive.GetVertexAccessor(semantic) is { } accessor)
                        foreach (var joints in accessor.AsVector4Array())
                            foreach (var joint in new[] { joints.X, joints.Y, joints.Z, joints.W })
                                if (!float.IsFinite(joint) || joint != MathF.Truncate(joint) || joint < 0 || joint >= gltf.LogicalSkins[0].Joints.Count)
                                    throw new InvalidDataException("Invalid original equipment joint index.");
            }
        }
        // Every logical mesh must be owned by some node, and at least one must exist.
        if (meshIndices.Count != gltf.LogicalMeshes.Count || meshIndices.Count == 0)
            throw new InvalidDataException("Unreferenced or missing equipment mesh.");
        LoadedModel? model = null;
        try
        {
            // No generated LODs and no GPU work here. Textures stay as pending pixels so
            // ApplyEquipmentColor can still replace them before upload.
            model = ConvertModel(gltf, sourceName, skipLodGeneration: true, cpuOnly: true, preserveSkinAncestorTransforms: true);
            cancellationToken.ThrowIfCancellationRequested();
            if (model == null) throw new InvalidDataException("Equipment GLB conversion failed.");
            if (hasSkinnedComponents)
                ModernAssets.ModernEquipmentRigBinding.ValidateSkeleton(model.Skeleton);
            foreach (var mesh in model.Meshes)
            {
                // A textured primitive must have decoded pixels whose count equals width times
                // height; the long product avoids overflow.
                if (texturedPrimitives.Contains((mesh.SourceNodeName, mesh.PrimitiveIndex)) && (mesh.PendingTexturePixels == null ||
                    mesh.PendingTextureWidth <= 0 || mesh.PendingTextureHeight <= 0 ||
                    (long)mesh.PendingTextureWidth * mesh.PendingTextureHeight != mesh.PendingTexturePixels.Length))
                    throw new InvalidDataException("Equipment embedded base-color image failed to decode.");
                ModernAssets.ModernEquipmentRigBinding.ValidateMesh(
                    mesh, model.Skeleton?.Bones.Count ?? 0, mesh.FullSkinInfluences != null);
                // Full skinning on every mesh also lets ShouldEnhanceMaterial apply to equipment
                // materials with matching names.
                mesh.UseFullSkinning = true;
            }
            model.SourcePath = sourceName;
            // Set so that CreateGpuUploadPlan actually builds operations instead of returning an
            // empty plan.
            model.NeedsGpuFinalization = true;
            return model;
        }
        catch
        {
            // Any failure after conversion disposes the partly built model before the exception
            // reaches the caller.
            model?.Dispose();
            throw;
        }
    }

    /// <summary>Validates GLB structure before SharpGLTF reads its buffer or textures.</summary>
    private static void ValidateEquipmentContainer(ReadOnlySpan<byte> bytes)
    {
        // At least 28 bytes are needed: the 12-byte header and two 8-byte chunk headers. The magic
        // value and version 2 must match, and the declared total length must equal the actual byte
        // count.
        if (bytes.Length < 28 || BinaryPrimitives.ReadUInt32LittleEndian(bytes[..4]) != 0x46546C67u ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[4..8]) != 2u || BinaryPrimitives.ReadUInt32LittleEndian(bytes[8..12]) != bytes.Length)
            throw new InvalidDataException("Invalid equipment GLB header.");
        // The JSON chunk length must be positive, at most 32 MiB, a multiple of 4, and leave room
        // for the BIN chunk header, and the chunk type must match. The checked cast throws
        // OverflowException for a length above int.MaxValue.
        int length = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(bytes[12..16]));
        if (length <= 0 || length > 32 * 1024 * 1024 || (length & 3) != 0 || length + 28L > bytes.Length ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[16..20]) != 0x4E4F534Au)
            throw new InvalidDataException("Invalid equipment GLB JSON chunk.");
        // The BIN chunk header starts after the 12-byte file header, the 8-byte JSON chunk header
        // and the JSON bytes. Example: JSON length 1000 puts it at offset 1020.
        int binary = 20 + length;
        // The BIN chunk's type must match, and its declared length must end exactly at the end of
        // the file, which allows one BIN chunk and nothing after it.
        if (BinaryPrimitives.ReadUInt32LittleEndian(bytes[(binary + 4)..(binary + 8)]) != 0x004E4942u ||
            (long)BinaryPrimitives.ReadUInt32LittleEndian(bytes[binary..(binary + 4)]) + binary + 8 != bytes.Length)
            throw new InvalidDataException("Equipment requires exactly one embedded BIN chunk.");

        using var document = System.Text.Json.JsonDocument.Parse(bytes.Slice(20, length).ToArray(), new System.Text.Json.JsonDocumentOptions { MaxDepth = 64 });
        // Walks the whole JSON tree, so these rules apply to properties at any depth, including
        // inside extras. Within one object it rejects duplicate property names, any uri, COLOR_
        // attributes, texCoord other than 0, KHR_texture_transform, morph targets, and a non-empty
        // extensionsRequired.
        void Visit(System.Text.Json.JsonElement value)
        {
            if (value.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in value.EnumerateObject())
                {
                    if (!names.Add(property.Name))
                        throw new InvalidDataException("Duplicate equipment GLB JSON field.");
                    if (property.Name == "uri") throw new InvalidDataException("Equipment GLB must embed every resource in bufferViews.");
                    if (property.Name.StartsWith("COLOR_", StringComparison.Ordinal)) throw new InvalidDataException("Equipment vertex colors are unsupported by the common renderer.");
                    if (property.Name == "texCoord" && property.Value.GetInt32() != 0 || property.Name == "KHR_texture_transform") throw new InvalidDataException("Equipment requires untransformed TEXCOORD_0 texture bindings.");
                    if (property.Name == "targets" || property.Name == "extensionsRequired" && property.Value.GetArrayLength() != 0)
                        throw new InvalidDataException("Equipment morph targets/required extensions are unsupported.");
                    Visit(property.Value);
                }
            }
            else if (value.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var item in value.EnumerateArray()) Visit(item);
        }
        Visit(document.RootElement);
        // Exactly one buffer is allowed. Its byteLength must be positive and no larger than the
        // BIN payload, which may exceed it by at most 3 padding bytes. Example: a 1024-byte
        // payload accepts byteLength 1021 to 1024.
        if (!document.RootElement.TryGetProperty("buffers", out var buffers) || buffers.GetArrayLength() != 1 ||
            buffers[0].GetProperty("byteLength").GetInt64() <= 0 ||
            buffers[0].GetProperty("byteLength").GetInt64() > bytes.Length - binary - 8 ||
            bytes.Length - binary - 8 - buffers[0].GetProperty("byteLength").GetInt64() > 3)
            throw new InvalidDataException("Equipment requires one bounded embedded buffer.");
        // A primitive without mode defaults to triangles and passes; an explicit mode must be 4. A
        // missing meshes array throws from GetProperty.
        foreach (var mesh in document.RootElement.GetProperty("meshes").EnumerateArray())
            foreach (var primitive in mesh.GetProperty("primitives").EnumerateArray())
                if (primitive.TryGetProperty("mode", out var mode) && mode.GetInt32() != 4)
                    throw new InvalidDataException("Equipment requires triangle-list primitives.");
        // Each skin must name an inverse-bind accessor that is in range, MAT4, of component type
        // 5126 (float, as the message states), not normalized, and holding one matrix per joint.
        if (document.RootElement.TryGetProperty("skins", out var skins))
            foreach (var skin in skins.EnumerateArray())
            {
                if (!skin.TryGetProperty("inverseBindMatrices", out var bindAccessor))
                    throw new InvalidDataException("Equipment canonical skin requires explicit inverse bind matrices.");
                var accessors = document.RootElement.GetProperty("accessors");
                int index = bindAccessor.GetInt32();
                if (index < 0 || index >= accessors.GetArrayLength()) throw new InvalidDataException("Invalid inverse-bind accessor index.");
                var accessor = accessors[index];
                if (accessor.GetProperty("type").GetString() != "MAT4" || accessor.GetProperty("componentType").GetInt32() != 5126 ||
                    accessor.GetProperty("count").GetInt32() != skin.GetProperty("joints").GetArrayLength() ||
                    accessor.TryGetProperty("normalized", out var normalized) && normalized.GetBoolean())
                    throw new InvalidDataException("Inverse-bind matrices must be float MAT4 with one entry per canonical joint.");
            }
    }

    /// <summary>
    /// Replaces base-color factors and pending texture pixels for the materials a color variant
    /// names at one LOD, before any GPU resource exists. decodedColorPixels is a running total
    /// shared through ref across calls, capping decoded color textures at 16777216 pixels, which is
    /// 64 MiB at 4 bytes each.
    /// </summary>
    internal void ApplyEquipmentColor(LoadedModel model, RenraDex.Core.Modern.ModernEquipmentColorVariant color,
        int lod, string directory, ReadOnlyMemory<byte> authenticatedGlb, ref long decodedColorPixels,
        System.Threading.CancellationToken cancellationToken)
    {
        if (!color.Materials.Any(m => m.Lods.Contains(lod))) return;
        // Reads the JSON chunk length from header bytes 12 to 16 and parses that chunk again,
        // without repeating the container checks.
        int jsonLength = BinaryPrimitives.ReadInt32LittleEndian(authenticatedGlb.Span[12..16]);
        using var document = System.Text.Json.JsonDocument.Parse(authenticatedGlb.Slice(20, jsonLength), new System.Text.Json.JsonDocumentOptions { MaxDepth = 64 });
        foreach (var material in color.Materials)
        {
            if (!material.Lods.Contains(lod)) continue;
            cancellationToken.ThrowIfCancellationRequested();
            var root = document.RootElement;
            // The variant's material name must match exactly one glTF material name; zero or
            // several matches throw.
            if (!root.TryGetProperty("materials", out var gltfMaterials) ||
                gltfMaterials.EnumerateArray().Count(m => m.TryGetProperty("name", out var n) && n.GetString() == material.Material) != 1)
                throw new InvalidDataException("Color material name must identify exactly one logical GLB material: " + material.Material);
            var targeted = model.Meshes.Where(m => string.Equals(m.MaterialName, material.Material, StringComparison.Ordinal)).ToArray();
            if (targeted.Length == 0) throw new InvalidDataException("Color variant names an absent material at LOD " + lod + ": " + material.Material);
            // Any texture or buffer already on a targeted mesh means the change could no longer
            // reach the GPU, so the variant is rejected.
            if (targeted.Any(m => m.Texture != null || m.VertexBuffer != null || m.IndexBuffer != null))
                throw new InvalidDataException("Color variants must be applied before GPU resource creation.");
            if (material.BaseColorFactor is { } factor)
                foreach (var mesh in targeted)
                {
                    // Only RGB may change. A different alpha factor would change blending or
                    // coverage.
                    if (factor[3] != mesh.BaseColorFactor.W) throw new InvalidDataException("Equipment color cannot change material alpha.");
                    mesh.BaseColorFactor = new Vector4(factor[0], factor[1], factor[2], factor[3]);
                }
            if (material.Textures.Count == 0) continue;
            var gltf = gltfMaterials.EnumerateArray().Single(m => m.TryGetProperty("name", out var n) && n.GetString() == material.Material);
            // Alpha mode defaults to OPAQUE and cutoff to 0.5, and the profile string uses the
            // same format as CreateMesh. Only OPAQUE or MASK is allowed. Opaque targets must be
            // fully opaque and not blended; masked targets must carry the same cutoff profile.
            var alphaMode = gltf.TryGetProperty("alphaMode", out var mode) ? mode.GetString() : "OPAQUE";
            var masked = alphaMode == "MASK";
            var cutoff = masked && gltf.TryGetProperty("alphaCutoff", out var c) ? c.GetSingle() : 0.5f;
            var alphaProfile = masked ? "mask:" + BitConverter.SingleToInt32Bits(cutoff) : "preserve-alpha";
            if (alphaMode is not ("OPAQUE" or "MASK") || !float.IsFinite(cutoff) || cutoff < 0 || cutoff > 1 ||
                targeted.Any(m => m.PendingTexturePixels == null || m.UsesAlphaMask != masked ||
                    (!masked ? m.NeedsAlphaBlend || m.PendingTexturePixels.Any(p => p.A != 255) : m.PendingTextureAlphaProfile != alphaProfile)))
                throw new InvalidDataException("Color texture requires existing opaque or MASK coverage with its authored cutoff.");
            // Single throws unless the variant lists exactly one texture for this LOD.
            var file = material.Textures.Single(t => t.Level == lod).File;
            var encoded = ModernAssets.ModernEquipmentPackage.ReadSnapshot(Compact.CompactContentReader.Resolve(directory, file.Path), file, cancellationToken);
            var pngSignature = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (!encoded.AsSpan().StartsWith(pngSignature)) throw new InvalidDataException("Color texture must be a PNG image.");
            // Image.Identify reads the size without decoding. Each side may be at most 4096 and
            // the area at most 16777216 pixels, and MASK replacements must match the existing
            // atlas size.
            var info = SixLabors.ImageSharp.Image.Identify(encoded);
            if (info == null || info.Width <= 0 || info.Width > 4096 || info.Height <= 0 ||
                info.Height > 4096 || (long)info.Width * info.Height > 16777216L)
                throw new InvalidDataException("Color texture dimensions exceed limits.");
            if (masked && targeted.Any(m => m.PendingTextureWidth != info.Width || m.PendingTextureHeight != info.Height))
                throw new InvalidDataException("MASK color texture dimensions must match the authored atlas.");
            // The budget is charged before decoding, so an over-budget texture throws without
            // being decoded; the total still includes the rejected texture.
            decodedColorPixels += (long)info.Width * info.Height;
            if (decodedColorPixels > 16777216L) throw new InvalidDataException("Color textures exceed the 64 MiB decoded package budget.");
            cancellationToken.ThrowIfCancellationRequested();
            using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(encoded);
            // For MASK, the original embedded image is loaded, and each replacement pixel's alpha
            // must equal the original alpha exactly. For opaque materials every alpha must be 255.
            // Masked pixels below the cutoff byte become transparent, as in DecodeImageToPixels.
            using var sourceMask = masked ? ReadEquipmentMask(root, gltf, authenticatedGlb, jsonLength, image.Width, image.Height) : null;
            var cutoffByte = (byte)(cutoff * 255);
            var pixels = new Microsoft.Xna.Framework.Color[checked(image.Width * image.Height)];
            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < row.Length; x++)
                    {
                        var pixel = row[x];
                        if (sourceMask != null ? pixel.A != sourceMask[x, y].A : pixel.A != 255)
                            throw new InvalidDataException("Color texture override cannot change authored alpha coverage.");
                        pixels[y * accessor.Width + x] = masked && pixel.A < cutoffByte ? Microsoft.Xna.Framework.Color.Transparent : new Microsoft.Xna.Framework.Color(pixel.R, pixel.G, pixel.B, pixel.A);
                    }
                }
            });
            // All targeted meshes share one pixel array. The source hash becomes the variant
            // file's hash and the resource key is cleared, so the key computed later differs from
            // the uncolored texture's key.
            foreach (var mesh in targeted)
            {
                mesh.PendingTexturePixels = pixels;
                mesh.PendingTextureWidth = image.Width;
                mesh.PendingTextureHeight = image.Height;
                mesh.PendingTextureSourceSha256 = file.Sha256;
                mesh.PendingTextureAlphaProfile = alphaProfile;
                mesh.MaterialTextureResourceKey = string.Empty;
            }
        }
    }

    /// <summary>
    /// Follows the material's base-color texture to its image, which must be an embedded PNG in a
    /// bufferView of buffer 0. The view must lie inside both the declared BIN chunk and the GLB,
    /// and the image size must match the replacement. The returned image is disposed by the caller.
    /// </summary>
    private static Image<Rgba32> ReadEquipmentMask(System.Text.Json.JsonElement root, System.Text.Json.JsonElement material,
        ReadOnlyMemory<byte> glb, int jsonLength, int width, int height)
    {
        var texture = material.GetProperty("pbrMetallicRoughness").GetProperty("baseColorTexture").GetProperty("index").GetInt32();
        var imageIndex = root.GetProperty("textures")[texture].GetProperty("source").GetInt32();
        var image = root.GetProperty("images")[imageIndex];
        if (image.TryGetProperty("uri", out _) || image.GetProperty("mimeType").GetString() != "image/png")
            throw new InvalidDataException("MASK color source must be an authenticated embedded PNG.");
        var view = root.GetProperty("bufferViews")[image.GetProperty("bufferView").GetInt32()];
        int offset = view.TryGetProperty("byteOffset", out var voffset) ? voffset.GetInt32() : 0;
        int length = view.GetProperty("byteLength").GetInt32();
        int binary = checked(20 + jsonLength);
        if (checked(binary + 8) > glb.Length || BinaryPrimitives.ReadUInt32LittleEndian(glb.Span[(binary + 4)..(binary + 8)]) != 0x004E4942u ||
            view.GetProperty("buffer").GetInt32() != 0 || offset < 0 || length <= 0 || length > 16777216 ||
            (long)offset + length > BinaryPrimitives.ReadUInt32LittleEndian(glb.Span[binary..(binary + 4)]) || (long)binary + 8 + offset + length > glb.Length)
            throw new InvalidDataException("MASK source image is outside its authenticated GLB.");
        var encoded = glb.Span.Slice(binary + 8 + offset, length);
        var info = SixLabors.ImageSharp.Image.Identify(encoded.ToArray());
        if (info == null || info.Width != width || info.Height != height) throw new InvalidDataException("MASK source and replacement dimensions must match.");
        return SixLabors.ImageSharp.Image.Load<Rgba32>(encoded);
    }

    public ModelGpuUploadPlan CreateGpuUploadPlan(LoadedModel model, System.Threading.CancellationToken cancellationToken = default) =>
        CreateGpuUploadPlan(model, cancellationToken, null);

    /// <summary>
    /// Builds ordered deferred operations without touching the GPU. Each mesh gets skin8 and hair
    /// operations, a vertex buffer create plus chunked uploads, an index buffer the same way, then
    /// a borrowed or created texture. A final step propagates LOD textures and clears the flag, and
    /// model.Dispose is the plan's third argument.
    /// </summary>
    public ModelGpuUploadPlan CreateGpuUploadPlan(LoadedModel model, System.Threading.CancellationToken cancellationToken,
        SharedMaterialTexturePool<Microsoft.Xna.Framework.Graphics.Texture2D>? texturePool)
    {
        using var _plan = CompanionLoadMetrics.Measure("upload.plan");
        var operations = new List<GpuUploadOperation>();
        var orderedMeshes = model.Meshes
            .Concat(model.LodMeshes.OrderBy(p => p.Key).SelectMany(p => p.Value))
            .Distinct().ToList();
        // Base meshes that already hold a live keyed texture are seeded here, so later meshes with
        // the same key borrow instead of uploading.
        var enhancedOwners = new Dictionary<string, LoadedMesh>(System.StringComparer.Ordinal);
        foreach (var owner in model.Meshes)
            if (owner.Texture is { IsDisposed: false } texture && owner.MaterialTextureResourceKey.Length > 0)
                enhancedOwners.TryAdd(owner.MaterialTextureResourceKey, owner);
        // An already finalized model gives an empty plan.
        if (!model.NeedsGpuFinalization)
            return new ModelGpuUploadPlan(operations, null, model.Dispose);
        if (model.Meshes.Count == 0) throw new InvalidDataException("GLB contains no drawable meshes.");
        foreach (var mesh in orderedMeshes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var meshLabel = mesh.Name + "/LOD" + mesh.LodLevel;
            using (CompanionLoadMetrics.Measure("upload.skinPlan"))
                AddModernSkin8Operations(model, mesh, operations, cancellationToken);
            using (CompanionLoadMetrics.Measure("upload.hairPlan"))
                AddHairGpuOperations(model, mesh, operations, cancellationToken);
            // Vertices are uploaded in chunks of at most the policy's byte limit, at least one
            // vertex each. Example: 10000 vertices with a capacity of 4096 give chunks starting at
            // 0, 4096 and 8192, the last holding 1808. start and count are copied per iteration so
            // each closure keeps its own range.
            if (mesh.VertexBuffer == null && mesh.SourceVertices is { Length: > 0 } vertices)
            {
                int stride = VertexPositionNormalTextureSkinned.VertexDeclaration.VertexStride;
                operations.Add(new GpuUploadOperation("create vertex buffer " + meshLabel, 0L, () =>
                    mesh.VertexBuffer = new VertexBuffer(_graphicsDevice, VertexPositionNormalTextureSkinned.VertexDeclaration, vertices.Length, BufferUsage.WriteOnly)));
                int vertexCapacity = Math.Max(1, RenderPolicy.MaximumUploadChunkBytes / stride);
                for (int first = 0; first < vertices.Length; first += vertexCapacity)
                {
                    int start = first;
                    int count = Math.Min(vertexCapacity, vertices.Length - first);
                    operations.Add(new GpuUploadOperation("upload vertices " + meshLabel, count * stride, () =>
                        mesh.VertexBuffer.SetData(start * stride, vertices, start, count, stride)));
                }
            }
            // 16-bit indices are narrowed now, during planning, with checked casts, so an
            // out-of-range index throws OverflowException while the plan is built rather than
            // while it runs.
            if (mesh.IndexBuffer == null && mesh.SourceIndices is { Length: > 0 } indices)
            {
                bool wide = mesh.Use32BitIndices;
                ushort[]? narrow;
                using (CompanionLoadMetrics.Measure("upload.indices", 0L, indices.Length))
                    narrow = wide ? null : Array.ConvertAll(indices, i => checked((ushort)i));
                int stride = wide ? 4 : 2;
                operations.Add(new GpuUploadOperation("create index buffer " + meshLabel, 0L, () =>
                    mesh.IndexBuffer = new IndexBuffer(_graphicsDevice, wide ? IndexElementSize.ThirtyTwoBits : IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly)));
                for (int first = 0; first < indices.Length; first += RenderPolicy.MaximumUploadChunkBytes / stride)
                {
                    int start = first;
                    int count = Math.Min(RenderPolicy.MaximumUploadChunkBytes / stride, indices.Length - first);
                    operations.Add(new GpuUploadOperation("upload indices " + meshLabel, count * stride, () =>
                    {
                        if (wide) mesh.IndexBuffer.SetData(start * stride, indices, start, count);
                        else mesh.IndexBuffer.SetData(start * stride, narrow!, start, count);
                    }));
                }
            }
            // A LOD mesh tied to a source borrows at run time. Base meshes are planned first, so
            // the source's texture operations come earlier in the list.
            var source = mesh.LodSourceMesh;
            if (source is not null && !mesh.HasIndependentLodMaterial)
            {
                operations.Add(new GpuUploadOperation("borrow source texture " + meshLabel, 0L, () =>
                {
                    mesh.Texture = source.Texture;
                    mesh.MaterialTextureResourceKey = source.MaterialTextureResourceKey;
                    mesh.BorrowsEnhancedTexture = source.Texture is not null;
                    mesh.PendingTexturePixels = null;
                }));
            }
            else if (mesh.Texture == null && mesh.PendingTexturePixels is not null)
            {
                // Without a pool, the first mesh with a given non-empty key creates the texture
                // and later meshes with that key borrow it. With a pool, sharing instead uses an
                // identity built from size, mip flag and a SHA-256 of the decoded pixels, checked
                // when the operation runs.
                var key = GetMaterialTextureResourceKey(mesh);
                if (texturePool == null && key.Length > 0 && enhancedOwners.TryGetValue(key, out var owner))
                    operations.Add(new GpuUploadOperation("borrow material texture " + meshLabel, 0L, () =>
                    {
                        mesh.Texture = owner.Texture; mesh.BorrowsEnhancedTexture = true;
                        mesh.MaterialTextureResourceKey = key; mesh.PendingTexturePixels = null;
                    }));
                else
                {
                    if (texturePool == null && key.Length > 0) enhancedOwners.Add(key, mesh);
                    int currentWidth = mesh.PendingTextureWidth;
                    int height = mesh.PendingTextureHeight;
                    var pixels = mesh.PendingTexturePixels;
                    // Guards the row-chunk arithmetic below against pixel arrays that do not match
                    // the stated size.
                    if (currentWidth <= 0 || height <= 0 || pixels.Length != (long)currentWidth * height)
                        throw new InvalidDataException("Texture dimensions do not match decoded pixels.");
                    bool mipmaps = (mesh.HasIndependentLodMaterial || ShouldEnhanceMaterial(mesh)) && mesh.PendingTextureMipmap;
                    string sharingIdentity = texturePool == null ? string.Empty :
                        currentWidth + "x" + height + "|RGBA8|mip-alpha-v1:" + mipmaps + "|" +
                        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(pixels.AsSpan())));
                    bool reusedFromPool = false;
                    operations.Add(new GpuUploadOperation("create texture " + meshLabel + $" {currentWidth}x{height}", 0L, () =>
                    {
                        // A pool hit sets reusedFromPool, which turns the later upload steps into
                        // no-ops reporting zero actual bytes.
                        if (texturePool is not null && texturePool.TryAcquire(
                            _graphicsDevice, sharingIdentity, out var binding))
                        {
                            mesh.Texture = binding.Resource;
                            mesh.OwnedEnhancedTexture = binding.Owner;
                            mesh.BorrowsEnhancedTexture = false;
                            mesh.MaterialTextureResourceKey = key;
                            reusedFromPool = true;
                            return;
                        }
                        var gpuTexture = new Texture2D(_graphicsDevice, mesh.PendingTextureWidth, mesh.PendingTextureHeight,
                            mipmaps, SurfaceFormat.Color);
                        mesh.Texture = gpuTexture;
                        mesh.OwnedEnhancedTexture = new MaterialTextureOwner<Texture2D>(gpuTexture);
                        mesh.BorrowsEnhancedTexture = false;
                        mesh.MaterialTextureResourceKey = key;
                    }));
                    // Level 0 uploads the decoded pixels. Each further level is downsampled on the
                    // CPU while planning and captured per level. Rows are grouped so each chunk
                    // stays within the byte limit. Example: 300x200 gives nine levels, 300x200,
                    // 150x100, 75x50, 37x25, 18x12, 9x6, 4x3, 2x1 and 1x1.
                    for (int level = 0; ; level++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        int currentLevel = level;
                        int levelWidth = currentWidth;
                        var currentPixels = pixels;
                        int rowsPerChunk = Math.Max(1, RenderPolicy.MaximumUploadChunkBytes / checked(currentWidth * 4));
                        for (int first = 0; first < height; first += rowsPerChunk)
                        {
                            int firstRow = first;
                            int rowCount = Math.Min(rowsPerChunk, height - first);
                            var rectangle = new Microsoft.Xna.Framework.Rectangle(0, firstRow, levelWidth, rowCount);
                            long textureBytes = (long)levelWidth * rowCount * 4L;
                            operations.Add(new GpuUploadOperation("upload texture " + meshLabel + "/mip" + currentLevel,
                                textureBytes, () =>
                                {
                                    if (!reusedFromPool)
                                        mesh.Texture!.SetData(currentLevel, rectangle, currentPixels, firstRow * levelWidth, rowCount * levelWidth);
                                }) { ActualBytes = () => reusedFromPool ? 0L : textureBytes });
                        }
                        // Without mipmaps only level 0 is uploaded. With mipmaps the loop stops
                        // after the 1x1 level.
                        if (!mipmaps || (currentWidth == 1 && height == 1)) break;
                        using (CompanionLoadMetrics.Measure("texture.mips", pixels.Length * 4L))
                            pixels = DownsampleMaterialMip(pixels, currentWidth, height);
                        currentWidth = Math.Max(1, currentWidth / 2);
                        height = Math.Max(1, height / 2);
                    }
                    // After upload, a new pool texture is detached from the mesh's owner and
                    // published, and the mesh adopts the published resource and owner. Pending
                    // pixels are then dropped in every case.
                    operations.Add(new GpuUploadOperation("release decoded texture " + meshLabel, 0L, () =>
                    {
                        if (texturePool is not null && !reusedFromPool)
                        {
                            var uploaded = ((MaterialTextureOwner<Texture2D>)mesh.OwnedEnhancedTexture!).Detach();
                            mesh.OwnedEnhancedTexture = null;
                            var published = texturePool.Publish(_graphicsDevice, sharingIdentity, uploaded);
                            mesh.Texture = published.Resource;
                            mesh.OwnedEnhancedTexture = published.Owner;
                        }
                        mesh.PendingTexturePixels = null;
                    }));
                }
            }
        }
        // Runs last. It requires at least one base mesh to have both buffers, so a plan where
        // every upload was skipped still fails loudly.
        operations.Add(new GpuUploadOperation("complete model resources", 0L, () =>
        {
            foreach (var lodMeshes in model.LodMeshes.Values) PropagateLodTextures(model, lodMeshes);
            if (!model.Meshes.Any(m => m.VertexBuffer != null && m.IndexBuffer != null)) throw new InvalidDataException("GLB GPU upload contains no drawable buffers.");
            model.NeedsGpuFinalization = false;
        }));
        return new ModelGpuUploadPlan(operations, null, model.Dispose);
    }

    public ModelGpuUploadPlan CreateModernSkin8UploadPlan(LoadedModel model,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Plans skin8 buffers only for meshes that have none. The plan's rollback, and the catch
        // below, dispose and clear only the resources on meshes listed in created.
        var operations = new List<GpuUploadOperation>();
        var created = new List<LoadedMesh>();
        try
        {
            foreach (var mesh in model.Meshes.Concat(model.LodMeshes.Values.SelectMany(m => m)).Distinct())
            {
                if (mesh.ModernSkin8 != null) continue;
                created.Add(mesh);
                using (CompanionLoadMetrics.Measure("upload.skinPlan"))
                    AddModernSkin8Operations(model, mesh, operations, cancellationToken);
            }
            return new ModelGpuUploadPlan(operations, null, () =>
            {
                foreach (var mesh in created)
                {
                    mesh.ModernSkin8?.Dispose();
                    mesh.ModernSkin8 = null;
                }
            });
        }
        catch
        {
            foreach (var mesh in created)
            {
                mesh.ModernSkin8?.Dispose();
                mesh.ModernSkin8 = null;
            }
            throw;
        }
    }

    private void AddModernSkin8Operations(LoadedModel model, LoadedMesh mesh,
        List<GpuUploadOperation> operations, System.Threading.CancellationToken cancellationToken)
    {
        // Exits without work unless skin8 is enabled, the model and mesh qualify, and no resource
        // exists. The resource is attached before packing, so a packing failure is recorded on it
        // and the mesh is not retried.
        cancellationToken.ThrowIfCancellationRequested();
        int boneCount = model.Skeleton?.Bones.Count ?? 0;
        if (!ModernSkin8Policy.Enabled || !ModernAssets.ModernRenderPolicy.SupportsSkin8(model) || mesh.ModernSkin8 != null ||
            !ModernSkin8Policy.CanUse(mesh, boneCount, false, _graphicsDevice.GraphicsProfile == GraphicsProfile.HiDef)) return;
        var resource = new ModernSkin8Geometry(mesh, boneCount);
        ModernSkin8Vertex[] vertices;
        try { vertices = ModernSkin8Policy.Pack(mesh, boneCount); }
        catch (Exception ex) { resource.Fail(ex); mesh.ModernSkin8 = resource; return; }
        mesh.ModernSkin8 = resource;
        string label = mesh.Name + "/LOD" + mesh.LodLevel;
        operations.Add(new GpuUploadOperation("create skin8 buffer " + label, 0L, () => Guard(() =>
            resource.Buffer = new VertexBuffer(_graphicsDevice, ModernSkin8Vertex.Declaration, vertices.Length, BufferUsage.WriteOnly))));
        const int vertexCapacity = RenderPolicy.MaximumUploadChunkBytes / ModernSkin8Vertex.Stride;
        for (int first = 0; first < vertices.Length; first += vertexCapacity)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int start = first, count = Math.Min(vertexCapacity, vertices.Length - first);
            operations.Add(new GpuUploadOperation("upload skin8 vertices " + label, count * ModernSkin8Vertex.Stride, () => Guard(() =>
                resource.Buffer!.SetData(start * ModernSkin8Vertex.Stride, vertices, start, count, ModernSkin8Vertex.Stride))));
        }
        operations.Add(new GpuUploadOperation("complete skin8 buffer " + label, 0L, () => Guard(() => resource.Ready = true)));
        // Each step is skipped once the resource has failed, and exceptions are stored through
        // Fail instead of thrown, so one mesh's skin8 failure does not stop the rest of the plan.
        // Ready is set only by the last step.
        void Guard(Action operation)
        {
            if (resource.Failure != null) return;
            try { operation(); }
            catch (Exception ex) { resource.Fail(ex); }
        }
    }

    public ModelGpuUploadPlan CreateHairGpuUploadPlan(LoadedModel model,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Same pattern as the skin8 plan, for cached hair buffers: only meshes without one are
        // planned, and the rollback or catch disposes only those.
        var operations = new List<GpuUploadOperation>();
        var created = new List<LoadedMesh>();
        try
        {
            foreach (var mesh in model.Meshes.Concat(model.LodMeshes.Values.SelectMany(m => m)).Distinct())
            {
                if (mesh.CachedHairGpu != null) continue;
                created.Add(mesh);
                AddHairGpuOperations(model, mesh, operations, cancellationToken);
            }
            return new ModelGpuUploadPlan(operations, null, () =>
            {
                foreach (var mesh in created) { mesh.CachedHairGpu?.Dispose(); mesh.CachedHairGpu = null; }
            });
        }
        catch { foreach (var mesh in created) { mesh.CachedHairGpu?.Dispose(); mesh.CachedHairGpu = null; } throw; }
    }

    private void AddHairGpuOperations(LoadedModel model, LoadedMesh mesh, List<GpuUploadOperation> operations,
        System.Threading.CancellationToken cancellationToken)
    {
        // A rigid hair motion asset counts as one bone; otherwise the skeleton's bone count is
        // used. The plan is skipped unless hair GPU is enabled, some motion source exists, the
        // profile is HiDef and the count is 1 to 384. Without a rigid asset, the hair binding must
        // target this mesh or its LOD source, and binding errors are logged and skipped.
        cancellationToken.ThrowIfCancellationRequested();
        var motionAsset = SecondaryMotion.RigidHairMotionAsset.For(model);
        int boneCount = motionAsset == null ? model.Skeleton?.Bones.Count ?? 0 : 1;
        if (!Hair.HairGpuPolicy.Enabled || motionAsset == null && !ModernAssets.ModernRenderPolicy.HasVerifiedCompanionSecondaryMotion(model) && SecondaryMotion.SurfaceMotionAsset.For(model) == null ||
            mesh.CachedHairGpu != null || _graphicsDevice.GraphicsProfile != GraphicsProfile.HiDef ||
            boneCount <= 0 || boneCount > 384) return;
        if (motionAsset != null)
        {
            if (!motionAsset.Bindings.ContainsKey(mesh)) return;
        }
        else try
        {
            var hair = Hair.HairMotionInstance.GetBindingAsset(model, mesh);
            if (hair == null || !ReferenceEquals(mesh, hair.Mesh) &&
                !ReferenceEquals(mesh.LodSourceMesh, hair.Mesh)) return;
        }
        catch (Exception ex) { LogFile.Write("[HAIR-GPU] Binding unavailable: " + ex); return; }
        // Attached before packing, so a packing failure is stored on the resource and the mesh is
        // not planned again. The Guard below works as in the skin8 path, and Ready is set by the
        // final step.
        var resource = new Hair.HairGpuGeometry(mesh, boneCount);
        mesh.CachedHairGpu = resource;
        Hair.HairGpuVertex[] vertices;
        try
        {
            vertices = motionAsset != null ? motionAsset.Pack(mesh) : Hair.HairGpuGeometry.Pack(model, mesh);
            _ = Hair.HairCachedMotion.ResidentBytes;
        }
        catch (Exception ex) { resource.Fail(ex); return; }
        string label = mesh.Name + "/LOD" + mesh.LodLevel;
        void Guard(Action operation)
        {
            if (resource.Failure != null) return;
            try { operation(); }
            catch (Exception ex) { resource.Fail(ex); }
        }
        operations.Add(new GpuUploadOperation("create hair buffer " + label, 0L, () => Guard(() =>
            resource.Buffer = new VertexBuffer(_graphicsDevice, Hair.HairGpuVertex.Declaration, vertices.Length, BufferUsage.WriteOnly))));
        const int vertexCapacity = RenderPolicy.MaximumUploadChunkBytes / Hair.HairGpuVertex.Stride;
        for (int first = 0; first < vertices.Length; first += vertexCapacity)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int start = first, count = Math.Min(vertexCapacity, vertices.Length - first);
            operations.Add(new GpuUploadOperation("upload hair bindings " + label, count * Hair.HairGpuVertex.Stride, () => Guard(() =>
                resource.Buffer!.SetData(start * Hair.HairGpuVertex.Stride, vertices, start, count, Hair.HairGpuVertex.Stride))));
        }
        operations.Add(new GpuUploadOperation("complete hair buffer " + label, 0L, () => Guard(() => resource.Ready = true)));
    }
}
