/*
 * Draws static, skinned and rigid 3D meshes through one shared BasicEffect, an alpha-test effect,
 * an optional loaded skinning shader and several prepared GPU effects, and manages camera,
 * lighting, sampler, blend and depth state around each draw. The public draw methods set world,
 * view and projection, then split meshes into a depth-only pass, an opaque or alpha-mask pass and
 * a translucent pass. Each mesh's draw sits between ApplyPerMeshState and RestorePerMeshState, so
 * material tweaks made for one mesh are undone before the next. DrawSkinnedMesh tries, in turn, a
 * prepared cache frame, a hair frame, the skin8 effect, the loaded shader, a scope-built buffer
 * and finally per-vertex CPU skinning into a pair of alternating vertex buffers. Static properties
 * hold toggles shared by every instance (UV transform, depth test, skinning mode, animation LOD
 * distances) and the draw-call counters; InitializeGpuSkinning must run before the loaded-shader
 * path can be taken.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Models.C3;
using RenraDex.Game.Rendering.ModernAssets;

namespace RenraDex.Game.Rendering;

public class SkinnedModelRenderer : IDisposable
{
    /// <summary>
    /// Static gate shared by all instances: GetMaterialSheen, the anisotropic per-address-mode
    /// samplers and the per-pixel and metallic lighting changes in ApplyPerMeshState all check it,
    /// so turning it off gives modern meshes plain lighting and the sampler set by Begin.
    /// </summary>
    public static bool MaterialEnhancementsEnabled { get; set; } = true;

    /// <summary>
    /// Default length of _boneMatrices and of the bone range that the diagnostics and skeleton
    /// drawing walk; InitializeGpuSkinning swaps in the shader's own Bones count for the GPU upload
    /// when the two differ.
    /// </summary>
    private const int MaxBones = 128;

    /// <summary>
    /// Sampler slot 0 as it was before ApplyPerMeshState changed it; RestorePerMeshState writes it
    /// back. There is a single slot, so apply/restore pairs must not nest.
    /// </summary>
    private SamplerState? _savedMaterialSampler;
    /// <summary>
    /// Created the first time a compact-hair mesh is drawn, then reused for every later one;
    /// Dispose releases it.
    /// </summary>
    private SamplerState? _compactHairSampler;
    private readonly GraphicsDevice _graphicsDevice;
    /// <summary>
    /// The effect most paths configure. The skin8, hair and cache effects receive it at
    /// construction, and ApplyPerMeshState copies its world, diffuse and alpha into the alpha-test
    /// effect.
    /// </summary>
    private PreparedBasicEffect _basicEffect;
    private readonly ModernSkin8Effect _modernSkin8;
    /// <summary>
    /// Used in place of _basicEffect while _usingAlphaTestEffect is set. Its ReferenceAlpha of 128
    /// is the baseline that the fade paths lower for a draw and then put back.
    /// </summary>
    private RenraDex.Game.Rendering.Hair.PreparedAlphaTestEffect _alphaTestEffect;
    private readonly RenraDex.Game.Rendering.Hair.HairGpuEffect _hairGpu;
    private readonly CacheGpuEffect _cacheGpu;
    /// <summary>
    /// Set only through View, Projection and the camera methods, and copied into each effect at the
    /// start of every draw.
    /// </summary>
    private Matrix _view;
    private Matrix _projection;

    /// <summary>
    /// Read-only pass-throughs of the counters and failure text kept by the three prepared GPU
    /// effects, for on-screen or logged statistics.
    /// </summary>
    public bool ModernGpuSkinningAvailable => _modernSkin8.Available;
    public long ModernGpuSkinningDrawCalls => _modernSkin8.DrawCalls;
    public long ModernGpuSkinningVertices => _modernSkin8.VertexCount;
    public string? ModernGpuSkinningFailure => _modernSkin8.Failure;
    public long CachedVertexGpuDrawCalls => _cacheGpu.DrawCalls;
    public long CachedVertexGpuVertices => _cacheGpu.VertexCount;
    public string? CachedVertexGpuFailure => _cacheGpu.Failure;
    public bool CachedHairGpuAvailable => _hairGpu.Available;
    public long CachedHairGpuDrawCalls => _hairGpu.DrawCalls;
    public long CachedHairGpuVertices => _hairGpu.VertexCount;
    public string? CachedHairGpuFailure => _hairGpu.Failure;
    /// <summary>
    /// Incremented by DrawLitAlphaMask once per baked vertex and once per upload; nothing in this
    /// class resets them, so they grow for the renderer's lifetime.
    /// </summary>
    public long ModernCpuAlphaVertices { get; private set; }
    public long ModernCpuAlphaUploads { get; private set; }

    /// <summary>
    /// When set, skinned draws use the bind-pose source vertices, and every BeginShared* and
    /// CanUse* method returns a default scope or false, so no GPU frame is used either.
    /// </summary>
    internal static bool DisableSkinning { get; set; } = false;
    /// <summary>
    /// Read only by DrawModernRigidMeshes and by DrawSkinnedModel's non-fading path; the other draw
    /// methods set their depth state regardless of it.
    /// </summary>
    internal static bool DisableDepthTest { get; set; } = false;
    /// <summary>
    /// On the CPU path, for meshes that are not fully skinned, picks a single bone per vertex
    /// instead of blending two; the same flag goes to the loaded shader as 1 or 0.
    /// </summary>
    public static bool UseRigidSkinning { get; set; } = true;
    
    
    /// <summary>
    /// Static, so LogMeshDiagnostics runs once per process, for the first skinned model drawn by
    /// any instance.
    /// </summary>
    private static bool _loggedDiagnostics = false;

    /// <summary>
    /// Scratch array that only grows and is shared by DrawMeshFromSourceVertices, the rigid
    /// lit-mask path and CPU skinning. DrawLitAlphaMask reads whatever it last held when no
    /// prepared vertices are passed, so it must be called right after the array is filled.
    /// </summary>
    private VertexPositionNormalTexture[]? _skinnedVertices;
    /// <summary>
    /// Toggles between 0 and 1 before each CPU upload, so consecutive draws write to alternate
    /// buffers of _dynamicVertexBuffers and _litMaskBuffers.
    /// </summary>
    private int _currentBufferIndex = 0;
    /// <summary>
    /// Grows to the largest vertex count seen; holds vertices with lighting baked into their colors
    /// for DrawLitAlphaMask.
    /// </summary>
    private VertexPositionColorTexture[]? _litMaskVertices;

    /// <summary>
    /// The UV settings from here to SwapUV are applied by TransformUV on the CPU paths and packed
    /// into two Vector4 values for the GPU paths, so both produce the same mapping.
    /// </summary>
    internal static bool DirectXToOpenGLConversion { get; set; } = false;
    internal static float UVOffsetU { get; set; } = 0f;
    internal static float UVOffsetV { get; set; } = 0f;
    internal static float UVScaleU { get; set; } = 1f;
    internal static float UVScaleV { get; set; } = 1f;
    internal static bool FlipU { get; set; } = false;
    internal static bool FlipV { get; set; } = false;
    internal static bool SwapUV { get; set; } = false;
    /// <summary>
    /// 0 is Wrap, 1 Mirror and 2 Clamp; any nonzero value makes Begin install a custom sampler in
    /// place of AnisotropicWrap.
    /// </summary>
    internal static int SamplerModeU { get; set; } = 0;
    internal static int SamplerModeV { get; set; } = 0;
    /// <summary>
    /// Together with a HighlightedBoneIndex of 0 or more, sends DrawSkinnedModel's non-fading draws
    /// to the weight-colored visualization instead of the normal skinned draw.
    /// </summary>
    internal static bool BoneWeightVisualizationMode { get; set; } = false;
    internal static int HighlightedBoneIndex { get; set; } = -1;
    /// <summary>
    /// Mesh names whose UV range has already been logged. The set is static, so each name is logged
    /// once per process.
    /// </summary>
    private static readonly HashSet<string> _loggedUVDiagnostics = new();
    
    
    /// <summary>
    /// Inclusive upper bounds of the near, medium and far tiers used by ShouldUpdateAnimation; they
    /// must ascend, or a later tier is never reached.
    /// </summary>
    public static float AnimationLodNearDistance { get; set; } = 15f;
    public static float AnimationLodMediumDistance { get; set; } = 30f;
    public static float AnimationLodFarDistance { get; set; } = 50f;
    
    /// <summary>
    /// Advanced only by IncrementFrameCounter; the modulo tests in ShouldUpdateAnimation read it,
    /// so every distant model updates on the same frames.
    /// </summary>
    private static int _frameCounter = 0;
    /// <summary>
    /// Static counters added up across all instances by DrawSkinnedMesh; ResetSkinningStats clears
    /// them.
    /// </summary>
    private static int _gpuSkinningDrawCalls = 0;
    private static int _cpuSkinningDrawCalls = 0;

    /// <summary>
    /// Live rig: ambient 0.88 + key 0.10 + fill 0.02 adds up to 1.0, so a surface fully facing both
    /// lights reaches white and a surface facing away stays at 0.88. The same values go to the GPU
    /// paths, so CPU-baked and shader lighting agree.
    /// </summary>
    private static readonly Vector3 LiveAmbient = new(0.88f);
    private static readonly Vector3 LiveKeyColor = new(0.10f);
    private static readonly Vector3 LiveFillColor = new(0.02f);
    /// <summary>
    /// Normalized once, so EvaluateLiveDiffuse and the GPU paths get a unit vector without
    /// renormalizing each call.
    /// </summary>
    private static readonly Vector3 LiveFillDirection =
        Vector3.Normalize(new Vector3(0.60f, -0.35f, 0.80f));
    public static float DepthScale = (float)Math.Sqrt(3.0);

    /// <summary>
    /// Writes no color channel, so a pass drawn with it only fills depth. The later DepthRead color
    /// pass can then reject a model's hidden back layers instead of blending them.
    /// </summary>
    private static readonly BlendState _depthOnlyBlend = new()
    {
        ColorWriteChannels = ColorWriteChannels.None
    };

    /// <summary>
    /// The key-light direction for the live rig, used by EvaluateLiveDiffuse, LiveLightingScope and
    /// every GPU draw.
    /// </summary>
    public Vector3 LiveModelLightDirection
    {
        get => _liveModelLightDirection;
        set
        {
            // Vectors with squared length of 1e-8 or less are ignored and the old direction kept;
            // any other value is stored normalized, so setting (0, -3, 0) stores (0, -1, 0).
            if (value.LengthSquared() > 1e-8f)
                _liveModelLightDirection = Vector3.Normalize(value);
        }
    }

    /// <summary>
    /// Result of GetModernFadeMaterialState: whether and how one mesh is drawn at a given fade
    /// opacity, including the scaled alpha-test reference.
    /// </summary>
    public readonly record struct ModernFadeMaterialState(
        bool ShouldDraw,
        bool IsDepthOnly,
        bool UseAlphaTest,
        bool TextureEnabled,
        Vector4 ColorFactor,
        float EffectiveAlpha,
        int ReferenceAlpha);

    /// <summary>
    /// The light direction points from the light toward the surface, so the negated dot product is
    /// the facing term, clamped at zero for surfaces facing away. For normal (0,1,0) and light
    /// (0,-1,0): key adds 0.10, fill adds 0.02×0.33≈0.0066, giving about 0.987.
    /// </summary>
    public static Vector3 EvaluateLiveDiffuse(Vector3 worldNormal, Vector3 lightDirection)
    {
        return LiveAmbient +
            LiveKeyColor * MathF.Max(0f, -Vector3.Dot(worldNormal, lightDirection)) +
            LiveFillColor * MathF.Max(0f, -Vector3.Dot(worldNormal, LiveFillDirection));
    }

    /// <summary>
    /// Snapshot of one DirectionalLight's four settable properties, so LiveLightingScope can put it
    /// back exactly.
    /// </summary>
    private readonly struct LightState
    {
        private readonly bool _enabled;
        private readonly Vector3 _direction;
        private readonly Vector3 _diffuse;
        private readonly Vector3 _specular;
        public LightState(DirectionalLight light)
        {
            _enabled = light.Enabled;
            _direction = light.Direction;
            _diffuse = light.DiffuseColor;
            _specular = light.SpecularColor;
        }
        public void Restore(DirectionalLight light)
        {
            light.Enabled = _enabled;
            light.Direction = _direction;
            light.DiffuseColor = _diffuse;
            light.SpecularColor = _specular;
        }
    }

    /// <summary>
    /// Temporarily switches a BasicEffect to the live two-light rig and undoes it on Dispose.
    /// Callers must dispose it on every exit, by using or try/finally, or the live rig stays on the
    /// shared effect.
    /// </summary>
    private readonly struct LiveLightingScope : IDisposable
    {
        private readonly BasicEffect _effect;
        private readonly bool _active, _lighting, _perPixel;
        private readonly Vector3 _ambient, _emissive, _specular;
        private readonly LightState _key, _fill, _third;
        /// <summary>
        /// The effect's settings are captured before the active check, but when active is false
        /// nothing is changed and Dispose returns at once.
        /// </summary>
        public LiveLightingScope(BasicEffect effect, bool active, Vector3 direction)
        {
            _effect = effect;
            _active = active;
            _lighting = effect.LightingEnabled;
            _perPixel = effect.PreferPerPixelLighting;
            _ambient = effect.AmbientLightColor;
            _emissive = effect.EmissiveColor;
            _specular = effect.SpecularColor;
            _key = new LightState(effect.DirectionalLight0);
            _fill = new LightState(effect.DirectionalLight1);
            _third = new LightState(effect.DirectionalLight2);
            if (!active)
                return;
            // Per-pixel lighting with zero emissive and specular, so the result matches
            // EvaluateLiveDiffuse's ambient-plus-two-lights formula used for baked vertex colors.
            effect.LightingEnabled = true;
            effect.PreferPerPixelLighting = true;
            effect.AmbientLightColor = LiveAmbient;
            effect.EmissiveColor = Vector3.Zero;
            effect.SpecularColor = Vector3.Zero;
            effect.DirectionalLight0.Enabled = true;
            effect.DirectionalLight0.Direction = direction;
            effect.DirectionalLight0.DiffuseColor = LiveKeyColor;
            effect.DirectionalLight0.SpecularColor = Vector3.Zero;
            effect.DirectionalLight1.Enabled = true;
            effect.DirectionalLight1.Direction = LiveFillDirection;
            effect.DirectionalLight1.DiffuseColor = LiveFillColor;
            effect.DirectionalLight1.SpecularColor = Vector3.Zero;
            // The third light is off so that only key and fill contribute, the same two terms
            // EvaluateLiveDiffuse sums.
            effect.DirectionalLight2.Enabled = false;
        }
        public void Dispose()
        {
            // Restores only what the constructor changed; an inactive scope leaves whatever later
            // code did to the effect.
            if (!_active)
                return;
            _effect.LightingEnabled = _lighting;
            _effect.PreferPerPixelLighting = _perPixel;
            _effect.AmbientLightColor = _ambient;
            _effect.EmissiveColor = _emissive;
            _effect.SpecularColor = _specular;
            _key.Restore(_effect.DirectionalLight0);
            _fill.Restore(_effect.DirectionalLight1);
            _third.Restore(_effect.DirectionalLight2);
        }
    }

    /// <summary>
    /// Totals across every renderer instance since the last ResetSkinningStats; DrawSkinnedMesh
    /// adds one per mesh draw to exactly one of them.
    /// </summary>
    public static int GpuSkinningDrawCalls => _gpuSkinningDrawCalls;
    public static int CpuSkinningDrawCalls => _cpuSkinningDrawCalls;
    
    public static void ResetSkinningStats()
    {
        _gpuSkinningDrawCalls = 0;
        _cpuSkinningDrawCalls = 0;
    }
    
    /// <summary>
    /// Builds a one-line summary. For example GPU=30 and CPU=10 gives total 40 and a GPU share of
    /// 30/40×100 = 75.0%.
    /// </summary>
    public static string GetSkinningStatsInfo()
    {
        int total = _gpuSkinningDrawCalls + _cpuSkinningDrawCalls;
        // Returns early when nothing has been counted, so the percentage never divides by zero.
        if (total == 0) return "Skinning: No draw calls yet";
        
        float gpuPercent = (float)_gpuSkinningDrawCalls / total * 100f;
        return $"Skinning: GPU={_gpuSkinningDrawCalls} ({gpuPercent:F1}%), CPU={_cpuSkinningDrawCalls}";
    }
    
    public static void IncrementFrameCounter()
    {
        _frameCounter++;
    }

    /// <summary>
    /// Tiered animation throttle by camera distance. With the default distances: 10 updates every
    /// frame, 20 on even frames, 40 on every fourth frame and 60 on every eighth. A distance of
    /// exactly 15 still counts as near, because each bound is inclusive.
    /// </summary>
    public static bool ShouldUpdateAnimation(float distanceFromCamera)
    {
        if (distanceFromCamera <= AnimationLodNearDistance)
            return true;
        
        if (distanceFromCamera <= AnimationLodMediumDistance)
            return _frameCounter % 2 == 0;
        
        if (distanceFromCamera <= AnimationLodFarDistance)
            return _frameCounter % 4 == 0;
        
        return _frameCounter % 8 == 0;
    }

    /// <summary>
    /// Logs the UV range and the first five UVs of a mesh, once per mesh name; empty or null input
    /// logs nothing and does not mark the name as seen.
    /// </summary>
    public static void LogUVDiagnostics(string meshName, VertexPositionNormalTextureSkinned[] vertices)
    {
        if (vertices == null || vertices.Length == 0)
            return;
        
        if (_loggedUVDiagnostics.Contains(meshName))
            return;
        
        _loggedUVDiagnostics.Add(meshName);
        
        float minU = float.MaxValue, maxU = float.MinValue;
        float minV = float.MaxValue, maxV = float.MinValue;
        
        foreach (var v in vertices)
        {
            var uv = v.TextureCoordinate;
            if (uv.X < minU) minU = uv.X;
            if (uv.X > maxU) maxU = uv.X;
            if (uv.Y < minV) minV = uv.Y;
            if (uv.Y > maxV) maxV = uv.Y;
        }
        
        // Take(5) copes with meshes of fewer than five vertices and just lists what exists.
        var sampleUVs = string.Join(", ", vertices.Take(5).Select(v => $"({v.TextureCoordinate.X:F3},{v.TextureCoordinate.Y:F3})"));
        LogFile.WriteVerbose($"[UV-DIAG] Mesh '{meshName}': U range=[{minU:F3}, {maxU:F3}], V range=[{minV:F3}, {maxV:F3}], Verts={vertices.Length}");
        LogFile.WriteVerbose($"[UV-DIAG] First 5 UVs: {sampleUVs}");
    }

    /// <summary>
    /// Logs the axis-aligned bounds of the raw source positions. There is no per-name guard here;
    /// DrawModel calls it only the first time it sees a model name.
    /// </summary>
    public static void LogPositionBounds(string meshName, VertexPositionNormalTextureSkinned[] vertices, int primitiveCount)
    {
        if (vertices == null || vertices.Length == 0)
            return;
        
        float minX = float.MaxValue, maxX = float.MinValue;
        float minY = float.MaxValue, maxY = float.MinValue;
        float minZ = float.MaxValue, maxZ = float.MinValue;
        
        foreach (var v in vertices)
        {
            var pos = v.Position;
            if (pos.X < minX) minX = pos.X;
            if (pos.X > maxX) maxX = pos.X;
            if (pos.Y < minY) minY = pos.Y;
            if (pos.Y > maxY) maxY = pos.Y;
            if (pos.Z < minZ) minZ = pos.Z;
            if (pos.Z > maxZ) maxZ = pos.Z;
        }
        
        float rangeX = maxX - minX;
        float rangeY = maxY - minY;
        float rangeZ = maxZ - minZ;
        
        LogFile.WriteVerbose($"[POS-DIAG] Mesh '{meshName}': X=[{minX:F1}, {maxX:F1}] (size={rangeX:F1}), Y=[{minY:F1}, {maxY:F1}] (size={rangeY:F1}), Z=[{minZ:F1}, {maxZ:F1}] (size={rangeZ:F1}), Primitives={primitiveCount}");
    }

    /// <summary>
    /// Transform order matters: swap, then DirectX-to-OpenGL V flip, then FlipU/FlipV, then scale
    /// and offset. For example (0.2, 0.3) with Swap and DX→GL becomes (0.3, 0.2) and then (0.3,
    /// 0.8). With both DX→GL and FlipV set, V is flipped twice and ends up unchanged.
    /// </summary>
    private static Vector2 TransformUV(Vector2 uv)
    {
        float u = uv.X;
        float v = uv.Y;

        if (SwapUV)
        {
            float temp = v;
            v = u;
            u = temp;
        }

        if (DirectXToOpenGLConversion)
        {
            v = 1.0f - v;
        }

        if (FlipU)
            u = 1.0f - u;
        if (FlipV)
            v = 1.0f - v;

        // Scale is applied before offset, so with scale 2 and offset 0.5, u = 0.3 maps to 1.1;
        // sampling outside 0..1 then follows the sampler's address mode.
        u = u * UVScaleU + UVOffsetU;
        v = v * UVScaleV + UVOffsetV;

        return new Vector2(u, v);
    }

    /// <summary>
    /// Puts every UV setting back to identity except DirectXToOpenGLConversion, which keeps its
    /// current value.
    /// </summary>
    public static void ResetUVTransform()
    {
        UVOffsetU = 0f;
        UVOffsetV = 0f;
        UVScaleU = 1f;
        UVScaleV = 1f;
        FlipU = false;
        FlipV = false;
        SwapUV = false;
        SamplerModeU = 0;
        SamplerModeV = 0;
    }

    /// <summary>
    /// Display names for the debug string only; the sampler itself is built by
    /// CreateCustomSamplerState.
    /// </summary>
    private static string GetSamplerModeName(int mode) => mode switch
    {
        0 => "Wrap",
        1 => "Mirror",
        2 => "Clamp",
        _ => "?"
    };

    public static string GetUVTransformInfo()
    {
        return $"UV: DX→GL={DirectXToOpenGLConversion} Swap={SwapUV} Flip=({FlipU},{FlipV}) Sampler=({GetSamplerModeName(SamplerModeU)},{GetSamplerModeName(SamplerModeV)})";
    }

    /// <summary>
    /// Builds a linear-filtered sampler from the two mode settings, with any value other than 1 or
    /// 2 treated as Wrap. The caller owns the result; Begin caches it and disposes the old one when
    /// the modes change.
    /// </summary>
    public static SamplerState CreateCustomSamplerState()
    {
        TextureAddressMode GetAddressMode(int mode) => mode switch
        {
            1 => TextureAddressMode.Mirror,
            2 => TextureAddressMode.Clamp,
            _ => TextureAddressMode.Wrap
        };

        return new SamplerState
        {
            Filter = TextureFilter.Linear,
            AddressU = GetAddressMode(SamplerModeU),
            AddressV = GetAddressMode(SamplerModeV),
            AddressW = TextureAddressMode.Wrap
        };
    }

    /// <summary>
    /// Static, so only the first skinned draw in the process reports which path it used, GPU or
    /// CPU.
    /// </summary>
    private static bool _loggedGpuSkinningStatus = false;

    /// <summary>
    /// Enabled by default; the skinned draws, outline and glow mirror every source format except
    /// Modern across X.
    /// </summary>
    internal static bool MirrorModelX { get; set; } = true;

    /// <summary>
    /// Setting View marks the cached camera position stale but does not refresh _frustum; only
    /// SetCamera, SetOrthographicCamera and SetViewProjection update the frustum used by
    /// IsInFrustum.
    /// </summary>
    public Matrix View
    {
        get => _view;
        set
        {
            _view = value;
            _cameraPositionDirty = true;
        }
    }
    public Matrix Projection { get => _projection; set => _projection = value; }

    /// <summary>
    /// Exposes the shared effect itself; changes a caller makes to it carry into every later draw.
    /// </summary>
    public BasicEffect Effect => _basicEffect;

    /// <summary>
    /// One anisotropic sampler per (U, V) address-mode pair, created on first use and disposed in
    /// Dispose.
    /// </summary>
    private readonly Dictionary<(TextureAddressMode, TextureAddressMode), SamplerState> _materialSamplers = new();

    private VertexBuffer? _gpuSkinnedVertexBuffer;
    private int _gpuSkinnedVertexBufferSize;
    /// <summary>
    /// A single buffer shared by all unskinned source-vertex draws; it grows to the largest mesh
    /// and is overwritten on every call.
    /// </summary>
    private VertexBuffer? _staticVertexBuffer;
    /// <summary>
    /// Grown together with _weightVisualizationBuffer whenever a larger mesh is visualized.
    /// </summary>
    private VertexPositionColor[]? _weightVisualizationVertices;
    private VertexBuffer? _weightVisualizationBuffer;

    /// <summary>
    /// Starts as the identity frustum and is meaningful only after one of the camera methods has
    /// run.
    /// </summary>
    private BoundingFrustum _frustum = new BoundingFrustum(Matrix.Identity);
    /// <summary>
    /// Two buffers used alternately via _currentBufferIndex; both are recreated together whenever a
    /// larger mesh needs more room.
    /// </summary>
    private VertexBuffer?[] _dynamicVertexBuffers = new VertexBuffer[2];
    /// <summary>
    /// Unlike the dynamic pair, each of these two is grown on its own, the first time its slot
    /// receives a larger vertex count.
    /// </summary>
    private readonly VertexBuffer?[] _litMaskBuffers = new VertexBuffer[2];
    /// <summary>
    /// Initial key-light direction for the live rig, down and toward -X/-Z.
    /// </summary>
    private Vector3 _liveModelLightDirection = Vector3.Normalize(new Vector3(-1f, -2f, -1f));
    /// <summary>
    /// Upload array for the loaded shader's Bones parameter; its length must equal the shader's
    /// array length, which InitializeGpuSkinning enforces.
    /// </summary>
    private Matrix[] _boneMatrices = new Matrix[MaxBones];

    /// <summary>
    /// Starts empty and grows to the largest animator bone count seen, so CPU skinning does not
    /// allocate each frame.
    /// </summary>
    private Matrix[] _cpuBoneMatrixBuffer = Array.Empty<Matrix>();

    private readonly HashSet<string> _loggedSkinnedModels = new();
    private readonly HashSet<string> _loggedStaticModels = new();
    /// <summary>
    /// Eye position cached from the inverse view; it is recomputed only while _cameraPositionDirty
    /// is set.
    /// </summary>
    private Vector3 _cachedCameraPosition;
    private bool _cameraPositionDirty = true;
    /// <summary>
    /// Added after TransformUV on the source-vertex and rigid paths, and folded into the rigid GPU
    /// offsets; the CPU skinning, cache GPU and hair GPU paths do not include it.
    /// </summary>
    internal Vector2 EffectUvOffset = Vector2.Zero;
    private readonly HashSet<string> _loggedSkinnedVertexMeshes = new();
    /// <summary>
    /// Static and shared by all instances, along with _cachedSamplerModeU/V, so one renderer's
    /// Begin can replace the sampler another one installed.
    /// </summary>
    private static SamplerState? _cachedSamplerState;
    /// <summary>
    /// Loaded by InitializeGpuSkinning; it stays null when loading failed or was never attempted.
    /// </summary>
    private Effect? _skinnedEffect;
    private bool _gpuSkinningEnabled = false;
    /// <summary>
    /// Makes InitializeGpuSkinning run its load attempt once; later calls return the stored
    /// outcome.
    /// </summary>
    private bool _gpuSkinningInitialized = false;
    /// <summary>
    /// Number of bone slots the shader accepts; animators with more bones than this skip the shader
    /// path.
    /// </summary>
    private int _shaderMaxBones = MaxBones;
    /// <summary>
    /// Chooses ActiveEffect. ApplyPerMeshState and DrawModernMeshesFaded set it;
    /// RestorePerMeshState and the fade and rigid finally blocks clear it.
    /// </summary>
    private bool _usingAlphaTestEffect;
    /// <summary>
    /// The fields from here to _savedMaterialRasterizer are written by ApplyPerMeshState for modern
    /// meshes and read back by RestorePerMeshState and DrawModernMeshesFaded; there is one set, so
    /// only one mesh's state can be held at a time.
    /// </summary>
    private Vector3 _savedMaterialSpecular;
    private Vector3 _savedMaterialKeySpecular;
    private Vector3 _savedMaterialAmbient;
    private Vector3 _savedMaterialKeyDiffuse;
    private Vector3 _savedMaterialFillDiffuse;
    private float _savedMaterialSpecularPower;
    private bool _savedMaterialPerPixelLighting;
    private Vector3 _savedMaterialDiffuse;
    private float _savedMaterialAlpha;
    private bool _savedMaterialTextureEnabled;
    private Texture2D? _savedMaterialTexture;
    private RasterizerState _savedMaterialRasterizer = RasterizerState.CullNone;

    /// <summary>
    /// Builds the effects once per device. The view defaults to looking from (0,100,200) at the
    /// origin, the projection to 45° with near 0.1 and far 1000, using the viewport aspect ratio at
    /// construction time. _frustum is not set here.
    /// </summary>
    public SkinnedModelRenderer(GraphicsDevice graphicsDevice)
    {
        _graphicsDevice = graphicsDevice;
        _basicEffect = new PreparedBasicEffect(graphicsDevice)
        {
            TextureEnabled = true,
            VertexColorEnabled = false,
            LightingEnabled = true,
            PreferPerPixelLighting = false,
            AmbientLightColor = new Vector3(1f, 1f, 1f),
            DiffuseColor = new Vector3(0.2f, 0.2f, 0.2f),
        };

        // Created right after the basic effect, so it receives the shared instance that later
        // draws configure.
        _modernSkin8 = new ModernSkin8Effect(graphicsDevice, _basicEffect);

        // All three directional lights start off; EnablePortraitLighting and LiveLightingScope
        // turn them on when needed.
        _basicEffect.DirectionalLight0.Enabled = false;
        _basicEffect.DirectionalLight1.Enabled = false;
        _basicEffect.DirectionalLight2.Enabled = false;

        _view = Matrix.CreateLookAt(
            new Vector3(0, 100, 200),
            Vector3.Zero,
            Vector3.Up);

        _projection = Matrix.CreatePerspectiveFieldOfView(
            MathHelper.ToRadians(45f),
            graphicsDevice.Viewport.AspectRatio,
            0.1f,
            1000f);

        // Every slot starts as identity, so unused bones leave vertices in place until real
        // matrices are uploaded.
        for (int i = 0; i < MaxBones; i++)
            _boneMatrices[i] = Matrix.Identity;

        // With Greater and 128, a texel passes only if its alpha is above 128 out of 255; the fade
        // paths lower this reference while drawing.
        _alphaTestEffect = new RenraDex.Game.Rendering.Hair.PreparedAlphaTestEffect(graphicsDevice)
        {
            VertexColorEnabled = false,
            AlphaFunction = CompareFunction.Greater,
            ReferenceAlpha = 128
        };
        // The hair and cache effects get both shared effects, so their draws use the state these
        // fields hold at draw time.
        _hairGpu = new RenraDex.Game.Rendering.Hair.HairGpuEffect(graphicsDevice, _basicEffect, _alphaTestEffect);
        _cacheGpu = new CacheGpuEffect(graphicsDevice, _basicEffect, _alphaTestEffect);
    }

    public bool InitializeGpuSkinning(ContentManager content)
    {
        // Only the first call tries to load; later calls return the stored result, even after a
        // failure.
        if (_gpuSkinningInitialized)
            return _gpuSkinningEnabled;

        _gpuSkinningInitialized = true;

        try
        {
            // Content.Load throws if the shader is missing or does not compile for the platform;
            // the catch below then leaves CPU skinning in use.
            _skinnedEffect = content.Load<Effect>("Shaders/SkinnedModel");
            _gpuSkinningEnabled = true;
            
            // When the shader has no Bones parameter, _shaderMaxBones stays at MaxBones.
            var bonesParam = _skinnedEffect.Parameters["Bones"];
            if (bonesParam != null)
            {
                _shaderMaxBones = bonesParam.Elements.Count;
                if (_shaderMaxBones != MaxBones)
                {
                    LogFile.Write($"[GPU-SKIN] WARNING: Shader MAX_BONES={_shaderMaxBones} differs from C# MaxBones={MaxBones}, using shader value");
                    // Resized to the shader's length because DrawSkinnedMeshGPU uploads the whole
                    // array to Bones each draw.
                    _boneMatrices = new Matrix[_shaderMaxBones];
                }
            }
            
            LogFile.Write($"[GPU-SKIN] GPU skinning shader loaded successfully (MaxBones={_shaderMaxBones})");
            return true;
        }
        catch (Exception ex)
        {
            LogFile.Write($"[GPU-SKIN] Failed to load GPU skinning shader: {ex.Message}");
            LogFile.Write($"[GPU-SKIN] Falling back to CPU skinning");
            _gpuSkinningEnabled = false;
            return false;
        }
    }

    public bool GpuSkinningEnabled
    {
        // True only when the flag is set and a shader is actually loaded.
        get => _gpuSkinningEnabled && _skinnedEffect != null;
        set
        {
            // Enabling without a loaded shader is refused with a log line and leaves the flag
            // unchanged; disabling always succeeds.
            if (value && _skinnedEffect == null)
            {
                LogFile.Write("[GPU-SKIN] Cannot enable GPU skinning - shader not loaded");
                return;
            }
            _gpuSkinningEnabled = value;
        }
    }

    /// <summary>
    /// The translation of the inverse view matrix is the eye position; a view built by CreateLookAt
    /// from (0,100,200) gives back (0,100,200). It is recomputed only after a view change marks it
    /// stale.
    /// </summary>
    public Vector3 CameraPosition
    {
        get
        {
            if (_cameraPositionDirty)
            {
                var invView = Matrix.Invert(_view);
                _cachedCameraPosition = invView.Translation;
                _cameraPositionDirty = false;
            }
            return _cachedCameraPosition;
        }
    }

    /// <summary>
    /// The aspect ratio is read from the viewport now, so after a resize the camera must be set
    /// again; the frustum and the camera cache are refreshed too.
    /// </summary>
    public void SetCamera(Vector3 position, Vector3 target, float fov = 45f, float nearPlane = 0.1f, float farPlane = 1000f)
    {
        _view = Matrix.CreateLookAt(position, target, Vector3.Up);
        _projection = Matrix.CreatePerspectiveFieldOfView(
            MathHelper.ToRadians(fov),
            _graphicsDevice.Viewport.AspectRatio,
            nearPlane,
            farPlane);
        _frustum.Matrix = _view * _projection;
        _cameraPositionDirty = true;
    }

    /// <summary>
    /// Width and height are in world units and decide how much of the scene fits the viewport; the
    /// frustum is refreshed like the perspective version.
    /// </summary>
    public void SetOrthographicCamera(Vector3 position, Vector3 target, float width, float height, float nearPlane = 0.1f, float farPlane = 2000f)
    {
        _view = Matrix.CreateLookAt(position, target, Vector3.Up);
        _projection = Matrix.CreateOrthographic(width, height, nearPlane, farPlane);
        _frustum.Matrix = _view * _projection;
        _cameraPositionDirty = true;
    }

    /// <summary>
    /// Set orthographic camera with specific viewport dimensions.
    /// Width and height should match the render target dimensions.
    /// </summary>
    public void SetOrthographicCamera(float width, float height, Vector3 position, Vector3 target, float nearPlane = 0.1f, float farPlane = 2000f)
    {
        SetOrthographicCamera(position, target, width, height, nearPlane, farPlane);
    }

    /// <summary>
    /// Takes ready-made matrices and refreshes the frustum and camera cache, unlike the View and
    /// Projection setters.
    /// </summary>
    public void SetViewProjection(Matrix view, Matrix projection)
    {
        _view = view;
        _projection = projection;
        _frustum.Matrix = _view * _projection;
        _cameraPositionDirty = true;
    }

    /// <summary>
    /// Anything that intersects the frustum counts as inside; only spheres wholly outside return
    /// false. The default radius is 5 world units.
    /// </summary>
    public bool IsInFrustum(Vector3 worldPosition, float radius = 5f)
    {
        var sphere = new BoundingSphere(worldPosition, radius);
        return _frustum.Contains(sphere) != ContainmentType.Disjoint;
    }

    public Vector2 WorldToScreen(Vector3 worldPosition)
    {
        var viewport = _graphicsDevice.Viewport;
        // Identity world because the input is already in world space; the projected depth is
        // dropped and only pixel X and Y are returned.
        var projected = viewport.Project(worldPosition, _projection, _view, Matrix.Identity);
        return new Vector2(projected.X, projected.Y);
    }

    /// <summary>
    /// Resets device state for a new batch of draws: depth on, counter-clockwise culling, alpha
    /// blending, and sampler slot 0 chosen from the sampler modes.
    /// </summary>
    public void Begin()
    {
        _graphicsDevice.DepthStencilState = DepthStencilState.Default;
        _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        _graphicsDevice.BlendState = BlendState.AlphaBlend;
        
        if (SamplerModeU != 0 || SamplerModeV != 0)
        {
            // The custom sampler is rebuilt only when a mode changed since it was made; the -1
            // starting values force the first build.
            if (_cachedSamplerState == null || _cachedSamplerModeU != SamplerModeU || _cachedSamplerModeV != SamplerModeV)
            {
                _cachedSamplerState?.Dispose();
                _cachedSamplerState = CreateCustomSamplerState();
                _cachedSamplerModeU = SamplerModeU;
                _cachedSamplerModeV = SamplerModeV;
            }
            _graphicsDevice.SamplerStates[0] = _cachedSamplerState;
        }
        else
        {
            _graphicsDevice.SamplerStates[0] = SamplerState.AnisotropicWrap;
        }
    }

    /// <summary>
    /// Static like _cachedSamplerState, so the mode check compares against whichever instance built
    /// the shared sampler.
    /// </summary>
    private static int _cachedSamplerModeU = -1;
    private static int _cachedSamplerModeV = -1;

    /// <summary>
    /// When true, draws keep the caller's lighting and skip both the live rig and the unlit
    /// fallback; it is set and cleared only by the portrait methods.
    /// </summary>
    public bool PreserveLighting { get; private set; }

    /// <summary>
    /// Three warm directional lights with per-pixel lighting and no specular, and PreserveLighting
    /// set so later draws keep them.
    /// </summary>
    public void EnablePortraitLighting()
    {
        PreserveLighting = true;
        _basicEffect.LightingEnabled = true;
        _basicEffect.PreferPerPixelLighting = true;
        _basicEffect.AmbientLightColor = new Vector3(0.32f, 0.25f, 0.22f);
        _basicEffect.DirectionalLight0.Enabled = true;
        _basicEffect.DirectionalLight0.Direction = Vector3.Normalize(new Vector3(-0.5f, -0.8f, -0.4f));
        _basicEffect.DirectionalLight0.DiffuseColor = new Vector3(1f, 0.85f, 0.7f);
        _basicEffect.DirectionalLight0.SpecularColor = Vector3.Zero;
        _basicEffect.DirectionalLight1.Enabled = true;
        _basicEffect.DirectionalLight1.Direction = Vector3.Normalize(new Vector3(0f, -0.1f, -1f));
        _basicEffect.DirectionalLight1.DiffuseColor = new Vector3(0.45f, 0.35f, 0.28f);
        _basicEffect.DirectionalLight1.SpecularColor = Vector3.Zero;
        _basicEffect.DirectionalLight2.Enabled = true;
        _basicEffect.DirectionalLight2.Direction = Vector3.Normalize(new Vector3(0f, -0.3f, 0.85f));
        _basicEffect.DirectionalLight2.DiffuseColor = new Vector3(0.55f, 0.5f, 0.45f);
        _basicEffect.DirectionalLight2.SpecularColor = Vector3.Zero;
        _basicEffect.SpecularColor = Vector3.Zero;
    }

    /// <summary>
    /// Puts lights, ambient and diffuse back to the constructor values and specular power to 16;
    /// LightingEnabled is left as it is.
    /// </summary>
    public void DisablePortraitLighting()
    {
        _basicEffect.PreferPerPixelLighting = false;
        _basicEffect.AmbientLightColor = new Vector3(1f, 1f, 1f);
        _basicEffect.DiffuseColor = new Vector3(0.2f, 0.2f, 0.2f);
        _basicEffect.DirectionalLight0.Enabled = false;
        _basicEffect.DirectionalLight1.Enabled = false;
        _basicEffect.DirectionalLight2.Enabled = false;
        _basicEffect.SpecularColor = Vector3.Zero;
        _basicEffect.SpecularPower = 16f;
        PreserveLighting = false;
    }

    /// <summary>
    /// Draw rigid modern meshes when no skeleton was loaded into this view.
    /// </summary>
    public void DrawModernRigidMeshes(IReadOnlyList<LoadedMesh> meshes, Matrix world)
        => DrawModernRigidMeshes(meshes, world, null);

    /// <summary>
    /// Draw rigid submeshes, using a prepared GPU frame where one is available
    /// and the CPU path otherwise. Opacity below one draws a depth pass for
    /// opaque meshes before the blended color passes.
    /// </summary>
    internal void DrawModernRigidMeshes(
        IReadOnlyList<LoadedMesh> meshes,
        Matrix world,
        IReadOnlyDictionary<LoadedMesh, RenraDex.Game.Rendering.Hair.HairGpuFrame>? rigidFrames,
        float opacity = 1f,
        bool depthOnly = false)
    {
        // Meshes without a ready GPU frame are checked by ModernWardrobeAssembly.ValidateRigidMesh
        // before any effect or device state is changed.
        ArgumentNullException.ThrowIfNull(meshes);
        foreach (var mesh in meshes)
            if (rigidFrames is null
                || !rigidFrames.TryGetValue(mesh, out var frame) || !frame.IsReady)
                ModernWardrobeAssembly.ValidateRigidMesh(mesh);

        // A non-finite opacity becomes 0 and is then rejected, so NaN draws nothing; 1.5 clamps to
        // 1 and -0.2 to 0.
        opacity = float.IsFinite(opacity)
            ? Math.Clamp(opacity, 0f, 1f)
            : 0f;
        if (opacity <= 0f)
            return;
        // A value of 0.999 or above counts as opaque, so 0.9995 draws through the two-pass opaque
        // route.
        bool blend = opacity < 0.999f;
        // Saved so that every per-mesh change to the alpha-test reference can be undone, both per
        // mesh and when the method exits.
        int baseReference = _alphaTestEffect.ReferenceAlpha;

        _basicEffect.World = world;
        _basicEffect.View = _view;
        _basicEffect.Projection = _projection;
        // White diffuse with texturing off; ApplyPerMeshState then turns texturing on for meshes
        // that have a texture.
        _basicEffect.DiffuseColor = Vector3.One;
        _basicEffect.Alpha = 1f;
        _basicEffect.TextureEnabled = false;
        _basicEffect.Texture = null;
        // Disposed when the method's scope ends, after the finally below has restored device
        // state; PreserveLighting keeps it inactive.
        using var liveLighting = new LiveLightingScope(
            _basicEffect, !PreserveLighting, LiveModelLightDirection);

        _graphicsDevice.RasterizerState = RasterizerState.CullNone;
        var previousBlend = _graphicsDevice.BlendState;
        var previousDepth = _graphicsDevice.DepthStencilState;
        var previousRaster = _graphicsDevice.RasterizerState;
        try
        {
            // Fading uses three passes: depth for non-translucent meshes, then their color, then
            // translucent color; with depthOnly only the first runs. Opaque drawing uses two
            // passes, opaque and mask meshes first, translucent last.
            int passes = blend ? (depthOnly ? 1 : 3) : 2;
            for (int pass = 0; pass < passes; pass++)
            {
                foreach (var mesh in meshes)
                {
                    // A mesh that needs blending but uses an alpha mask counts as opaque, because
                    // the alpha test decides its coverage.
                    bool translucent = mesh.NeedsAlphaBlend && !mesh.UsesAlphaMask;
                    bool depthPass = blend && pass == 0;
                    // This reads as (pass == 2) != translucent. Fading: pass 0 skips translucent,
                    // pass 1 skips translucent, pass 2 skips the rest. Opaque: (pass == 0) ==
                    // translucent, so pass 0 skips translucent and pass 1 skips the rest.
                    if (blend
                        ? (depthPass ? translucent : pass == 2 != translucent)
                        : pass == 0 == translucent)
                        continue;

                    // Default opaque state for every mesh; ApplyPerMeshState may then change it
                    // for masked or blended meshes, and the fade block changes it again.
                    _graphicsDevice.BlendState = BlendState.Opaque;
                    _graphicsDevice.DepthStencilState =
                        DisableDepthTest ? DepthStencilState.None : DepthStencilState.Default;
                    ApplyPerMeshState(mesh);
                    try
                    {
                        if (blend)
                        {
                            // Only EffectiveAlpha and ReferenceAlpha are used here; ShouldDraw is
                            // not checked on this rigid path.
                            var state = GetModernFadeMaterialState(
                                mesh, opacity, depthPass, mesh.Texture != null,
                                baseReference);
                            _basicEffect.Alpha = state.EffectiveAlpha;
                            // Unpremultiply the source-alpha factor of the
                            // non-premultiplied blend to preserve luminance.
                            if (!depthPass && state.EffectiveAlpha > 0f)
                                _basicEffect.DiffuseColor /= state.EffectiveAlpha;
                            // Masked meshes draw through the alpha-test effect, so it gets the
                            // faded alpha, the luminance-corrected diffuse and the scaled
                            // reference; opacity 0.5 with base 128 gives 64.
                            if (_usingAlphaTestEffect)
                            {
                                _alphaTestEffect.Alpha = state.EffectiveAlpha;
                                _alphaTestEffect.DiffuseColor =
                                    _basicEffect.DiffuseColor;
                                _alphaTestEffect.ReferenceAlpha = state.ReferenceAlpha;
                            }
                            // The depth pass writes only depth; the color passes read depth
                            // without writing it, so overlapping faded layers of the same model do
                            // not block one another.
                            _graphicsDevice.BlendState =
                                depthPass ? _depthOnlyBlend : BlendState.NonPremultiplied;
                            _graphicsDevice.DepthStencilState = DisableDepthTest
                                ? DepthStencilState.None
                                : depthPass ? DepthStencilState.Default : DepthStencilState.DepthRead;
                        }
                        // A ready GPU frame draws the mesh entirely on the GPU. The UV flags go as
                        // 0/1 values, and the offsets include EffectUvOffset; continue skips the
                        // CPU path while the finally still restores the mesh state.
                        if (rigidFrames != null
                            && rigidFrames.TryGetValue(mesh, out var frame)
                            && _hairGpu.TryDrawFrame(
                                mesh, frame, _usingAlphaTestEffect,
                                _usingAlphaTestEffect && _basicEffect.LightingEnabled
                                    && !PreserveLighting,
                                new Vector4(
                                    SwapUV ? 1f : 0f,
                                    DirectXToOpenGLConversion ? 1f : 0f,
                                    FlipU ? 1f : 0f,
                                    FlipV ? 1f : 0f),
                                new Vector4(
                                    UVScaleU, UVScaleV,
                                    UVOffsetU + EffectUvOffset.X,
                                    UVOffsetV + EffectUvOffset.Y),
                                LiveAmbient, LiveKeyColor, LiveModelLightDirection,
                                LiveFillColor, LiveFillDirection))
                        {
                            continue;
                        }

                        // Under the live rig an alpha-tested mesh gets its lighting baked into
                        // vertex colors by DrawLitAlphaMask, since it draws through the alpha-test
                        // effect rather than the lit BasicEffect.
                        if (_usingAlphaTestEffect
                            && _basicEffect.LightingEnabled
                            && !PreserveLighting && mesh.IndexBuffer != null
                            && mesh.PrimitiveCount > 0)
                        {
                            var source = mesh.SourceVertices;
                            if (_skinnedVertices == null || _skinnedVertices.Length < source.Length)
                                _skinnedVertices = new VertexPositionNormalTexture[source.Length];

                            // Copies the rigid source vertices with the same UV mapping as
                            // DrawMeshFromSourceVertices, because DrawLitAlphaMask reads
                            // positions, normals and UVs from this array.
                            for (int vi = 0; vi < source.Length; vi++)
                            {
                                var vertex = source[vi];
                                _skinnedVertices[vi] = new VertexPositionNormalTexture(
                                    vertex.Position, vertex.Normal,
                                    TransformUV(vertex.TextureCoordinate) + EffectUvOffset);
                            }
                            // Advanced before DrawLitAlphaMask picks its buffer, so this upload
                            // does not reuse the buffer the previous draw wrote.
                            _currentBufferIndex = (_currentBufferIndex + 1) % 2;
                            DrawLitAlphaMask(mesh, source.Length, _skinnedVertices);
                        }
                        else
                        {
                            // DrawMeshFromSourceVertices draws nothing for meshes with no index
                            // buffer or no primitives.
                            DrawMeshFromSourceVertices(mesh);
                        }
                    }
                    finally
                    {
                        // Runs even when the draw throws, so the next mesh starts from the saved
                        // lighting, sampler and reference.
                        RestorePerMeshState(mesh);
                        _alphaTestEffect.ReferenceAlpha = baseReference;
                    }
                }
            }
        }
        finally
        {
            // Leaves the effects at full alpha with the alpha test off, and puts back the blend,
            // depth and rasterizer states captured before the passes.
            _alphaTestEffect.ReferenceAlpha = baseReference;
            _basicEffect.Alpha = 1f;
            _usingAlphaTestEffect = false;
            _graphicsDevice.BlendState = previousBlend;
            _graphicsDevice.DepthStencilState = previousDepth;
            _graphicsDevice.RasterizerState = previousRaster;
        }
    }

    /// <summary>
    /// Draw a static 3D model (ground tiles, static objects).
    /// </summary>
    public void DrawModel(LoadedModel model, Matrix world, Texture2D? texture = null, bool forceOpaque = false, Color? colorTint = null, bool allowAlphaBlend = false, List<LoadedMesh>? meshOverride = null, float alpha = 1f, bool depthWrite = true, bool legacyStraightAlphaOpacity = false)
    {
        // The first draw of each model name logs its render properties and, when its first mesh
        // has source vertices, that mesh's UV range and position bounds.
        if (!_loggedStaticModels.Contains(model.Name))
        {
            _loggedStaticModels.Add(model.Name);
            // Only the first mesh is checked, so the logged flag describes that mesh alone.
            bool hasSourceVertices = model.Meshes.Count > 0 &&
                model.Meshes[0].SourceVertices != null &&
                model.Meshes[0].SourceVertices.Length > 0;
            var props = model.RenderProperties;
            LogFile.WriteVerbose($"[UV-PATH] DrawModel (STATIC path) for '{model.Name}' - Meshes={model.Meshes.Count}, HasSourceVertices={hasSourceVertices}, UVTransformsWillApply={hasSourceVertices}, DX→GL={DirectXToOpenGLConversion}");
            LogFile.WriteVerbose($"[C3] DrawModel: RenderProps for '{model.Name}' - SourceBlend={props.SourceBlend}, DestBlend={props.DestBlend}, Additive={props.Additive}, TwoSided={props.TwoSided}, ForceOpaque={forceOpaque}");
            if (hasSourceVertices)
            {
                LogUVDiagnostics(model.Name, model.Meshes[0].SourceVertices!);
                LogPositionBounds(model.Name, model.Meshes[0].SourceVertices!, model.Meshes[0].PrimitiveCount);
            }
        }

        _basicEffect.World = world;
        _basicEffect.View = _view;
        _basicEffect.Projection = _projection;

        if (texture != null)
        {
            _basicEffect.TextureEnabled = true;
            _basicEffect.Texture = texture;
        }
        else
        {
            _basicEffect.TextureEnabled = false;
        }

        // The tint's alpha channel is ignored; only R, G and B become the diffuse color, so
        // (255,128,0) gives (1, 0.502, 0).
        Vector3 diffuse = colorTint.HasValue
            ? new Vector3(colorTint.Value.R / 255f, colorTint.Value.G / 255f, colorTint.Value.B / 255f)
            : Vector3.One;

        // meshOverride lets the caller substitute submesh selection without
        // altering model.Meshes (the cached marker-model asset).  This
        // enables per-marker submesh selection (marker~N suffix).
        var meshes = meshOverride ?? model.Meshes;

        // Fading: lighting off unless PreserveLighting, two-sided, then an optional depth pass and
        // a blended color pass; per-mesh material state is not applied here.
        if (alpha < 0.999f)
        {
            if (!PreserveLighting)
                _basicEffect.LightingEnabled = false;
            _basicEffect.DiffuseColor = diffuse;
            _graphicsDevice.RasterizerState = RasterizerState.CullNone;

            // Depth-only pass before the faded color pass.
            if (depthWrite)
            {
                // Full alpha with a color-less blend, so this pass only lays down depth for the
                // later DepthRead color pass.
                _basicEffect.Alpha = 1f;
                _graphicsDevice.BlendState = _depthOnlyBlend;
                _graphicsDevice.DepthStencilState = DepthStencilState.Default;
                DrawMeshesUniform(meshes);
            }

            // Straight-alpha mode needs a caller opt-in, no depth write, a blendable model and
            // SrcAlpha/InvSrcAlpha blending. The fade then goes into the W of the effect's
            // DiffuseColor parameter after PrepareParameters, while the Alpha property stays 1.
            bool straightAlpha = legacyStraightAlphaOpacity && !depthWrite && !forceOpaque
                && allowAlphaBlend && !model.RenderProperties.Additive
                && model.RenderProperties.SourceBlend == BlendMode.SrcAlpha
                && model.RenderProperties.DestBlend == BlendMode.InvSrcAlpha;
            _basicEffect.Alpha = straightAlpha ? 1f : alpha;
            if (straightAlpha)
            {
                _basicEffect.PrepareParameters();
                var factor = _basicEffect.Parameters["DiffuseColor"].GetValueVector4();
                factor.W = alpha;
                _basicEffect.Parameters["DiffuseColor"].SetValue(factor);
            }

            // The color pass reads depth without writing it, so the faded model does not hide
            // scene objects drawn after it.
            _graphicsDevice.BlendState = BlendState.NonPremultiplied;
            _graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            DrawMeshesUniform(meshes);
            return;
        }

        // forceOpaque: unlit unless PreserveLighting, with opaque blending, depth writes and no
        // culling, whatever the model's render properties say.
        if (forceOpaque)
        {
            if (!PreserveLighting)
                _basicEffect.LightingEnabled = false;
            _basicEffect.DiffuseColor = diffuse;
            _basicEffect.Alpha = 1f;
            _graphicsDevice.BlendState = BlendState.Opaque;
            _graphicsDevice.DepthStencilState = DepthStencilState.Default;
            _graphicsDevice.RasterizerState = RasterizerState.CullNone;
        }
        else
        {
            // Blending and culling come from the model's render properties; SrcAlpha/InvSrcAlpha
            // blends only when allowAlphaBlend is set.
            ApplyBlendMode(model.RenderProperties, false, allowAlphaBlend);
            _basicEffect.DiffuseColor = diffuse;
            _basicEffect.Alpha = 1f;
        }

        // Opaque and alpha-mask meshes form the first pass; soft
        // material-alpha meshes are drawn in the second.
        for (int pass = 0; pass < 2; pass++)
        {
            // Pass 0 draws opaque and masked meshes, pass 1 draws translucent ones, so translucent
            // surfaces blend over finished depth.
            foreach (var mesh in meshes)
            {
                bool translucent = mesh.NeedsAlphaBlend && !mesh.UsesAlphaMask;
                if (pass == 0 == translucent) continue;

                // Set per-mesh texture if available
                if (mesh.Texture != null)
                {
                    _basicEffect.TextureEnabled = true;
                    _basicEffect.Texture = mesh.Texture;
                }

                // Blended meshes write depth only when they use an alpha mask and depthWrite is
                // allowed; the rest only read depth.
                if (mesh.NeedsAlphaBlend)
                {
                    _graphicsDevice.BlendState = BlendState.NonPremultiplied;
                    _graphicsDevice.DepthStencilState = depthWrite && mesh.UsesAlphaMask
                        ? DepthStencilState.Default : DepthStencilState.DepthRead;
                    _basicEffect.Alpha = 1f;
                }
                // The rasterizer is saved around ApplyModernSidedness so that one mesh's culling
                // choice does not carry to the next.
                var rasterState = _graphicsDevice.RasterizerState;
                ApplyModernSidedness(mesh);
                try
                {
                    // Meshes with source vertices are re-uploaded with the UV transform; the
                    // others draw their own buffers unchanged.
                    if (mesh.SourceVertices != null && mesh.SourceVertices.Length > 0)
                    {
                        DrawMeshFromSourceVertices(mesh);
                    }
                    else
                    {
                        DrawMesh(mesh);
                    }
                }
                finally
                {
                    _graphicsDevice.RasterizerState = rasterState;
                }

                // Returns to opaque state after a blended mesh so the following opaque meshes draw
                // normally.
                if (mesh.NeedsAlphaBlend)
                {
                    _graphicsDevice.BlendState = BlendState.Opaque;
                    _graphicsDevice.DepthStencilState = depthWrite ? DepthStencilState.Default : DepthStencilState.DepthRead;
                }
            }
        }
    }

    /// <summary>
    /// Draws each mesh with whatever blend, depth and lighting the caller set; only texture and
    /// sidedness change per mesh, and no per-mesh material state is applied.
    /// </summary>
    private void DrawMeshesUniform(List<LoadedMesh> meshes)
    {
        // Pass over effect-skill meshes at uniform alpha.
        foreach (var mesh in meshes)
        {
            if (mesh.Texture != null)
            {
                _basicEffect.TextureEnabled = true;
                _basicEffect.Texture = mesh.Texture;
            }
            var rasterState = _graphicsDevice.RasterizerState;
            ApplyModernSidedness(mesh);
            try
            {
                if (mesh.SourceVertices != null && mesh.SourceVertices.Length > 0)
                {
                    DrawMeshFromSourceVertices(mesh);
                }
                else
                {
                    DrawMesh(mesh);
                }
            }
            finally
            {
                _graphicsDevice.RasterizerState = rasterState;
            }
        }
    }

    /// <summary>
    /// Draw a model in additive mode (legacy function kAddSkillEffect glow pass).
    /// Additive blending produces glowing highlights on entities.
    /// </summary>
    public void DrawModelAdditive(LoadedModel model, Matrix world, Texture2D? texture, float opacity = 0.4f)
    {
        // Unlit and two-sided, with depth read but not written, so the glow adds on top of what is
        // already drawn without hiding it.
        _basicEffect.World = world;
        _basicEffect.View = _view;
        _basicEffect.Projection = _projection;

        if (texture != null)
        {
            _basicEffect.TextureEnabled = true;
            _basicEffect.Texture = texture;
        }
        else
        {
            _basicEffect.TextureEnabled = false;
        }

        // Additive blending: destination = source * sourcealpha + dest
        _basicEffect.LightingEnabled = false; // Additive glow is unlit
        // Opacity scales the color, not the alpha: with Alpha 1, opacity 0.4 makes a white texel
        // add 0.4 to the destination.
        _basicEffect.DiffuseColor = new Vector3(opacity, opacity, opacity);
        _basicEffect.Alpha = 1f;

        _graphicsDevice.BlendState = BlendState.Additive;
        _graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
        _graphicsDevice.RasterizerState = RasterizerState.CullNone;

        foreach (var mesh in model.Meshes)
        {
            if (mesh.SourceVertices != null && mesh.SourceVertices.Length > 0)
            {
                DrawMeshFromSourceVertices(mesh);
            }
            else
            {
                DrawMesh(mesh);
            }
        }

        // Restore state
        _graphicsDevice.BlendState = BlendState.Opaque;
        // Returns to opaque blending and default depth, not to the state the caller had; lighting
        // stays disabled.
        _graphicsDevice.DepthStencilState = DepthStencilState.Default;
    }

    /// <summary>
    /// Draw a skinned 3D model (characters, entities with animation).
    /// Uses skeletal animation with keyframe interpolation and vertex skinning.
    /// </summary>
    public void DrawSkinnedModel(LoadedModel model, Matrix world, SkeletonAnimator? animator, Texture2D? texture = null, Color? colorTint = null, bool allowAlphaBlend = false, List<LoadedMesh>? meshOverride = null, float alpha = 1f, bool modernDepthOnly = false)
    {
        // Skips drawing when the device or the shared effect has already been disposed.
        if (_graphicsDevice.IsDisposed || _basicEffect.IsDisposed)
            return;

        // Without an animator the model is drawn statically from model.Meshes through DrawModel.
        if (animator == null)
        {
            DrawModel(model, world, texture, false, colorTint, allowAlphaBlend, null, alpha, true, false);
            return;
        }

        // C3 skeleton bind poses and vertices use the original engine's
        // left-handed convention. The shared renderer is right-handed,
        // so mirror X before the world/camera transforms. Modern models
        // already carry their basis in their explicit transforms.
        Matrix modelWorld = world;
        // The X mirror flips the winding of the world matrix, which ApplyModernSidedness detects
        // through its negative determinant. For example a vertex at (2,0,0) lands at (-2,0,0)
        // before the world transform.
        if (MirrorModelX && model.SourceFormat != ModelSourceFormat.Modern)
        {
            var mirror = Matrix.CreateScale(-1f, 1f, 1f);
            modelWorld = mirror * world;
        }

        // Model name, render properties, world matrix rows and each mesh's initial-matrix scale
        // and translation are logged once per model name.
        if (!_loggedSkinnedModels.Contains(model.Name))
        {
            _loggedSkinnedModels.Add(model.Name);
            var props = model.RenderProperties;
            LogFile.WriteVerbose($"[C3] DrawSkinnedModel: Using SKINNED path for '{model.Name}' - Meshes={model.Meshes.Count}, ModelHasSkeleton={model.HasSkeleton}, AnimatorBones={animator.BoneCount}, HasTexture={texture != null}, SkinningDisabled={DisableSkinning}");
            LogFile.WriteVerbose($"[C3] DrawSkinnedModel: RenderProps for '{model.Name}' - SourceBlend={props.SourceBlend}, DestBlend={props.DestBlend}, Additive={props.Additive}, TwoSided={props.TwoSided}");
            
            // DIAGNOSTIC: Log world matrix for this model
            LogFile.WriteVerbose($"[RENDER-DIAG] DrawSkinnedModel world matrix for '{model.Name}':");
            LogFile.WriteVerbose($"[RENDER-DIAG]   Row0: ({world.M11:F4}, {world.M12:F4}, {world.M13:F4}, {world.M14:F4})");
            LogFile.WriteVerbose($"[RENDER-DIAG]   Row1: ({world.M21:F4}, {world.M22:F4}, {world.M23:F4}, {world.M24:F4})");
            LogFile.WriteVerbose($"[RENDER-DIAG]   Row2: ({world.M31:F4}, {world.M32:F4}, {world.M33:F4}, {world.M34:F4})");
            LogFile.WriteVerbose($"[RENDER-DIAG]   Row3: ({world.M41:F4}, {world.M42:F4}, {world.M43:F4}, {world.M44:F4})");
            
            // DIAGNOSTIC: Log InitialMatrix decomposition for each mesh
            for (int mi = 0; mi < model.Meshes.Count; mi++)
            {
                var mesh = model.Meshes[mi];
                var initMatrix = mesh.InitialMatrix;
                if (initMatrix.Decompose(out var initScale, out _, out var initTrans))
                {
                    LogFile.WriteVerbose($"[RENDER-DIAG] Mesh[{mi}] '{mesh.Name}' InitialMatrix: Scale=({initScale.X:F4},{initScale.Y:F4},{initScale.Z:F4}), Trans=({initTrans.X:F2},{initTrans.Y:F2},{initTrans.Z:F2})");
                }
                else
                {
                    LogFile.WriteVerbose($"[RENDER-DIAG] Mesh[{mi}] '{mesh.Name}' InitialMatrix: Decompose FAILED");
                }
            }
            
            // Static guard: the bone-level diagnostics run once per process, not once per model.
            if (!_loggedDiagnostics)
            {
                _loggedDiagnostics = true;
                LogMeshDiagnostics(model, animator);
            }
        }

        _basicEffect.World = modelWorld;
        _basicEffect.View = _view;
        _basicEffect.Projection = _projection;

        Vector3 diffuse = colorTint.HasValue
            ? new Vector3(colorTint.Value.R / 255f, colorTint.Value.G / 255f, colorTint.Value.B / 255f)
            : Vector3.One;

        // The live rig turns on only when some mesh in model.Meshes is fully skinned, judged
        // before any meshOverride is applied.
        bool hasFullSkinningMeshes = model.Meshes.Any(m => m.UseFullSkinning);
        // Created by hand and disposed in the finally at the end, which gives the same restore as
        // a using declaration over this whole body.
        var _liveLighting = new LiveLightingScope(
            _basicEffect, !PreserveLighting && hasFullSkinningMeshes, LiveModelLightDirection);
        try
        {
        // Models with no fully skinned mesh draw unlit with flat diffuse unless PreserveLighting
        // keeps the caller's lights.
        if (!PreserveLighting && !hasFullSkinningMeshes)
        {
            _basicEffect.LightingEnabled = false;
            _basicEffect.DiffuseColor = diffuse;
        }
        else
        {
            _basicEffect.DiffuseColor = diffuse;
        }

        // The threshold matches the other draw paths: alpha below 0.999 takes the fading branches.
        _basicEffect.Alpha = alpha;
        bool isFading = alpha < 0.999f;

        if (texture != null)
        {
            _basicEffect.TextureEnabled = true;
            _basicEffect.Texture = texture;
        }
        else
        {
            _basicEffect.TextureEnabled = false;
        }

        // meshOverride lets the caller substitute submesh selection without
        // altering model.Meshes (the cached marker-model asset). This
        // enables per-marker submesh selection (marker~N suffix).
        var meshes = meshOverride ?? model.Meshes;

        // Per-material fading only when every selected mesh is fully skinned; a single legacy mesh
        // sends the whole selection down the uniform two-pass path.
        if (isFading && meshes.Count > 0)
        {
            // Only selections made entirely of fully skinned meshes use the
            // per-material fade path; mixed selections use the uniform fallback.
            if (meshes.All(m => m.UseFullSkinning))
            {
                DrawModernMeshesFaded(meshes, animator, alpha, modernDepthOnly);
                return;
            }
        }

        // Mixed-selection fade: a depth-only pass at full alpha, then a blended color pass at the
        // requested alpha; no per-mesh state or opaque/translucent ordering is applied.
        if (isFading)
        {
            _graphicsDevice.RasterizerState = RasterizerState.CullNone;
            // Depth-only pass
            _basicEffect.Alpha = 1f;
            _graphicsDevice.BlendState = _depthOnlyBlend;
            _graphicsDevice.DepthStencilState = DepthStencilState.Default;
            DrawMeshesUniform(meshes, animator);

            // Color pass at reduced alpha
            _basicEffect.Alpha = alpha;
            _graphicsDevice.BlendState = BlendState.NonPremultiplied;
            _graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            DrawMeshesUniform(meshes, animator);
            return;
        }

        // Without allowAlphaBlend the model is drawn opaque even when its render properties ask
        // for blending.
        if (allowAlphaBlend)
        {
            ApplyBlendMode(model.RenderProperties, false, true);
        }
        else
        {
            _graphicsDevice.BlendState = BlendState.Opaque;
        }

        // Blended models read depth without writing it; DisableDepthTest overrides both cases.
        _graphicsDevice.DepthStencilState = DisableDepthTest
            ? DepthStencilState.None
            : allowAlphaBlend ? DepthStencilState.DepthRead : DepthStencilState.Default;
        _graphicsDevice.RasterizerState = RasterizerState.CullNone;

        // Opaque and alpha-mask meshes first, translucent meshes last.
        for (int pass = 0; pass < 2; pass++)
        {
            foreach (var mesh in meshes)
            {
                // Pass 0 draws opaque and masked meshes, pass 1 translucent ones, each wrapped in
                // ApplyPerMeshState and RestorePerMeshState.
                bool translucent = mesh.NeedsAlphaBlend && !mesh.UsesAlphaMask;
                if (pass == 0 == translucent) continue;
                ApplyPerMeshState(mesh);
                try
                {
                    // For skinned meshes, we need to compute world positions with skinning
                    if (DisableSkinning)
                    {
                        // Debug toggles take priority: bind-pose geometry first, then the
                        // bone-weight view, and normal skinning otherwise.
                        DrawMeshFromSourceVertices(mesh);
                    }
                    else if (BoneWeightVisualizationMode && HighlightedBoneIndex >= 0)
                    {
                        DrawSkinnedMeshWithWeightVisualization(mesh, animator);
                    }
                    else
                    {
                        DrawSkinnedMesh(mesh, animator);
                    }
                }
                finally
                {
                    RestorePerMeshState(mesh);
                }
            }
        }
        }
        finally
        {
            _liveLighting.Dispose();
        }
    }

    /// <summary>
    /// Material state for drawing a mesh at the given fade opacity.
    /// </summary>
    public static ModernFadeMaterialState GetModernFadeMaterialState(
        LoadedMesh mesh,
        float opacity,
        bool depthOnly,
        bool hasTexture,
        int alphaReference = 128)
    {
        // Trace: a fully skinned textured opaque mesh, opacity 0.5, base W 1, reference 128 gives
        // ShouldDraw true, EffectiveAlpha 0.5 and ReferenceAlpha 64; its depth pass gives alpha 1
        // and reference 128. Translucent meshes never draw in a depth pass, and meshes that are
        // not fully skinned never draw.
        opacity = float.IsFinite(opacity)
            ? MathHelper.Clamp(opacity, 0f, 1f)
            : 0f;
        bool translucent = mesh.NeedsAlphaBlend && !mesh.UsesAlphaMask;
        var colorFactor = GetDisplayBaseColorFactor(mesh);
        return new ModernFadeMaterialState(
            ShouldDraw: mesh.UseFullSkinning && opacity > 0f
                && !(depthOnly && translucent),
            IsDepthOnly: depthOnly,
            UseAlphaTest: mesh.UsesAlphaMask && hasTexture,
            TextureEnabled: hasTexture,
            ColorFactor: colorFactor,
            EffectiveAlpha: colorFactor.W * (depthOnly ? 1f : opacity),
            ReferenceAlpha: depthOnly
                ? alphaReference
                : (int)MathF.Round(alphaReference * opacity));
    }

    /// <summary>
    /// Three passes like the rigid fade: depth for non-translucent meshes, then their color, then
    /// translucent color; depthOnlyPass stops after the first. Each mesh gets its material state
    /// rebuilt from GetModernFadeMaterialState.
    /// </summary>
    private void DrawModernMeshesFaded(List<LoadedMesh> meshes,
        SkeletonAnimator animator, float opacity, bool depthOnlyPass = false)
    {
        int baseReference = _alphaTestEffect.ReferenceAlpha;
        _graphicsDevice.RasterizerState = RasterizerState.CullNone;
        try
        {
            int passes = depthOnlyPass ? 1 : 3;
            for (int pass = 0; pass < passes; pass++)
            {
                bool depthOnly = pass == 0;
                foreach (var mesh in meshes)
                {
                    bool translucent = mesh.NeedsAlphaBlend
                        && !mesh.UsesAlphaMask;
                    // In the color passes this reads as (pass != 2) == translucent: pass 1 skips
                    // translucent meshes and pass 2 skips the rest.
                    if (!depthOnly && pass != 2 == translucent)
                        continue;

                    var state = GetModernFadeMaterialState(
                        mesh, opacity, depthOnly,
                        mesh.Texture != null, baseReference);
                    if (!state.ShouldDraw)
                        continue;

                    // Set before ApplyPerMeshState so that the saved alpha and the base-color W
                    // product start from the pass alpha; it is overwritten with EffectiveAlpha
                    // just below.
                    _basicEffect.Alpha = depthOnly ? 1f : opacity;
                    ApplyPerMeshState(mesh);
                    try
                    {
                        // Apply the display base colour on top of the saved
                        // material diffuse.
                        _basicEffect.TextureEnabled = state.TextureEnabled;
                        _basicEffect.Texture = mesh.Texture;
                        // Built from the saved diffuse, which ApplyPerMeshState recorded before
                        // tinting, so the base color is applied once rather than twice.
                        _basicEffect.DiffuseColor = _savedMaterialDiffuse
                            * new Vector3(state.ColorFactor.X,
                                          state.ColorFactor.Y,
                                          state.ColorFactor.Z);
                        // Undo the source-alpha factor so the faded color
                        // keeps its luminance.
                        if (!depthOnly && state.EffectiveAlpha > 0f)
                            _basicEffect.DiffuseColor /= state.EffectiveAlpha;
                        _basicEffect.Alpha = state.EffectiveAlpha;
                        // Masked textured meshes switch to the alpha-test effect, which gets the
                        // corrected diffuse, the faded alpha and the scaled reference.
                        _usingAlphaTestEffect = state.UseAlphaTest;
                        if (state.UseAlphaTest)
                        {
                            _alphaTestEffect.DiffuseColor =
                                _basicEffect.DiffuseColor;
                            _alphaTestEffect.Alpha = state.EffectiveAlpha;
                            _alphaTestEffect.ReferenceAlpha = state.ReferenceAlpha;
                        }
                        // Depth passes write depth without color; color passes blend and only read
                        // depth.
                        _graphicsDevice.BlendState = state.IsDepthOnly
                            ? _depthOnlyBlend
                            : BlendState.NonPremultiplied;
                        _graphicsDevice.DepthStencilState = state.IsDepthOnly
                            ? DepthStencilState.Default
                            : DepthStencilState.DepthRead;
                        if (DisableSkinning)
                            DrawMeshFromSourceVertices(mesh);
                        else
                            DrawSkinnedMesh(mesh, animator);
                    }
                    finally
                    {
                        RestorePerMeshState(mesh);
                        _alphaTestEffect.ReferenceAlpha = baseReference;
                    }
                }
            }
        }
        finally
        {
            _alphaTestEffect.ReferenceAlpha = baseReference;
            // Leaves the shared effect at the fade opacity with the alpha test off;
            // DrawSkinnedModel returns right after this call.
            _basicEffect.Alpha = opacity;
            _usingAlphaTestEffect = false;
        }
    }

    /// <summary>
    /// Draw a list of meshes with the currently configured BasicEffect state.
    /// </summary>
    private void DrawMeshesUniform(List<LoadedMesh> meshes, SkeletonAnimator animator)
    {
        // Unlike DrawMeshesUniform for static models, this always skins through DrawSkinnedMesh
        // unless skinning is disabled.
        foreach (var mesh in meshes)
        {
            if (mesh.Texture != null)
            {
                _basicEffect.TextureEnabled = true;
                _basicEffect.Texture = mesh.Texture;
            }
            var rasterState = _graphicsDevice.RasterizerState;
            ApplyModernSidedness(mesh);
            try
            {
                if (DisableSkinning)
                {
                    DrawMeshFromSourceVertices(mesh);
                }
                else
                {
                    DrawSkinnedMesh(mesh, animator);
                }
            }
            finally
            {
                _graphicsDevice.RasterizerState = rasterState;
            }
        }
    }

    /// <summary>
    /// Draw a selection outline using the inverted-hull technique.
    /// The mesh is drawn with front faces culled, leaving only the back
    /// faces visible in the outline color.
    /// </summary>
    public void DrawModelOutline(LoadedModel model, Matrix world, Color outlineColor)
    {
        // Flat-colored, unlit and untextured, with front faces culled. The mesh is drawn at its
        // given world size, so how much outline shows depends on the world matrix the caller
        // passes.
        _basicEffect.World = world;
        _basicEffect.View = _view;
        _basicEffect.Projection = _projection;

        _basicEffect.TextureEnabled = false;
        _basicEffect.LightingEnabled = false;
        _basicEffect.DiffuseColor = new Vector3(outlineColor.R / 255f, outlineColor.G / 255f, outlineColor.B / 255f);
        _basicEffect.Alpha = 1f;

        _graphicsDevice.BlendState = BlendState.Opaque;
        _graphicsDevice.DepthStencilState = DepthStencilState.Default;
        _graphicsDevice.RasterizerState = RasterizerState.CullClockwise; // Cull front faces — only back faces (outer edge) visible

        // Meshes with source vertices go through the UV-transformed re-upload; the others draw
        // their own buffers.
        foreach (var mesh in model.Meshes)
        {
            if (mesh.SourceVertices != null && mesh.SourceVertices.Length > 0)
                DrawMeshFromSourceVertices(mesh);
            else
                DrawMesh(mesh);
        }

        // Restore default rasterizer
        _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
    }

    /// <summary>
    /// Draw a skinned model with a selection outline (inverted hull).
    /// </summary>
    public void DrawSkinnedModelOutline(LoadedModel model, Matrix world, SkeletonAnimator animator, Color outlineColor)
    {
        // Without an animator the static outline is drawn instead.
        if (animator == null)
        {
            DrawModelOutline(model, world, outlineColor);
            return;
        }

        Matrix modelWorld = world;
        // Mirrored exactly as DrawSkinnedModel does, so the silhouette lines up with the body
        // drawn there.
        if (MirrorModelX && model.SourceFormat != ModelSourceFormat.Modern)
        {
            var mirror = Matrix.CreateScale(-1f, 1f, 1f);
            modelWorld = mirror * world;
        }

        _basicEffect.World = modelWorld;
        _basicEffect.View = _view;
        _basicEffect.Projection = _projection;

        _basicEffect.TextureEnabled = false;
        _basicEffect.LightingEnabled = false;
        _basicEffect.DiffuseColor = new Vector3(outlineColor.R / 255f, outlineColor.G / 255f, outlineColor.B / 255f);
        _basicEffect.Alpha = 1f;

        _graphicsDevice.BlendState = BlendState.Opaque;
        _graphicsDevice.DepthStencilState = DepthStencilState.Default;
        _graphicsDevice.RasterizerState = RasterizerState.CullClockwise;

        // DrawSkinnedMesh may still take a GPU path, but texturing and lighting are already off,
        // so the shells come out flat-colored.
        foreach (var mesh in model.Meshes)
        {
            // Draw with outline color, no texture - this creates a solid silhouette
            DrawSkinnedMesh(mesh, animator);
        }

        // Only the rasterizer is put back; lighting and texturing stay off for the next draw.
        _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
    }

    /// <summary>
    /// Draw an additive glow around a skinned model using three enlarged
    /// shells scaled about the entity's world origin.
    /// </summary>
    public void DrawSkinnedModelGlowOutline(LoadedModel model, Matrix baseWorld,
        SkeletonAnimator animator, Color glowColor, float glowIntensity = 1f)
    {
        // A model without an animator gets no glow at all.
        if (animator == null)
            return;

        // Same mirror rule as the other skinned draws, applied before the scaled world.
        Matrix mirror = (MirrorModelX && model.SourceFormat != ModelSourceFormat.Modern)
            ? Matrix.CreateScale(-1f, 1f, 1f)
            : Matrix.Identity;

        // Three slightly larger passes around the silhouette.
        ReadOnlySpan<float> scales = stackalloc float[] { 1.025f, 1.05f, 1.075f };
        // Paired with the scales by index; at intensity 1 the shells draw as 1.075 at alpha 0.15,
        // 1.05 at 0.45 and 1.025 at 0.9.
        ReadOnlySpan<float> alphas = stackalloc float[] { 0.9f, 0.45f, 0.15f };

        var previousBlend = _graphicsDevice.BlendState;
        var previousDepth = _graphicsDevice.DepthStencilState;
        var previousRaster = _graphicsDevice.RasterizerState;

        _graphicsDevice.BlendState = BlendState.Additive;
        _graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
        _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;

        _basicEffect.View = _view;
        _basicEffect.Projection = _projection;
        _basicEffect.TextureEnabled = false;
        _basicEffect.LightingEnabled = false;

        // Drawn from the largest, faintest shell inward, so the brightest shell is added last over
        // the inner edge.
        for (int s = scales.Length - 1; s >= 0; s--)
        {
            float scale = scales[s];
            float alpha = alphas[s] * glowIntensity;

            // Scale about the entity's world origin, keeping its rotation
            // and translation.
            baseWorld.Decompose(out Vector3 baseScale, out Quaternion rot, out Vector3 pos);
            // Only the scale changes: a world with scale 1 and scale factor 1.05 becomes scale
            // 1.05, with the same rotation and translation, so the shell grows about the entity's
            // origin.
            Matrix scaledWorld =
                Matrix.CreateScale(baseScale * scale) *
                Matrix.CreateFromQuaternion(rot) *
                Matrix.CreateTranslation(pos);

            Matrix finalWorld = mirror * scaledWorld;
            _basicEffect.World = finalWorld;

            _basicEffect.DiffuseColor = new Vector3(
                glowColor.R / 255f, glowColor.G / 255f, glowColor.B / 255f);
            _basicEffect.Alpha = alpha;

            foreach (var mesh in model.Meshes)
            {
                // forceCpu skips every GPU path, so the shell is skinned on the CPU and drawn
                // through ActiveEffect with the glow color and alpha set above.
                DrawSkinnedMesh(mesh, animator, forceCpu: true);
            }
        }

        // The blend, depth and rasterizer states captured at the start are put back.
        _graphicsDevice.BlendState = previousBlend;
        _graphicsDevice.DepthStencilState = previousDepth;
        _graphicsDevice.RasterizerState = previousRaster;
    }

    private static bool _loggedSkeletonDiag = false;

    internal static int SkeletonDrawMode { get; set; } = 1;

    /// <summary>
    /// Counts, per bone, the vertices that give it more than 0.001 weight, plus the vertices with
    /// either index outside the animator range (even at zero weight), and caches the weighted bones
    /// for skeleton drawing.
    /// </summary>
    private void LogMeshDiagnostics(LoadedModel model, SkeletonAnimator animator)
    {
        LogFile.WriteVerbose("[MCM-DIAG] === SKINNING DIAGNOSTICS ===");
        
        LogFile.WriteVerbose($"[MCM-DIAG] Animator bone count: {animator.BoneCount}");
        
        int totalVertices = 0;
        int outOfRangeIndices = 0;
        int maxBoneIndexFound = -1;
        int minBoneIndexFound = int.MaxValue;
        
        var boneVertexCounts = new Dictionary<int, int>();
        
        foreach (var mesh in model.Meshes)
        {
            if (mesh.SourceVertices == null) continue;
            
            foreach (var vertex in mesh.SourceVertices)
            {
                totalVertices++;
                
                int boneIdx1 = (int)vertex.BoneIndex1;
                int boneIdx2 = (int)vertex.BoneIndex2;
                
                // The index range covers both slots of every vertex, including slots whose weight
                // is zero.
                maxBoneIndexFound = Math.Max(maxBoneIndexFound, Math.Max(boneIdx1, boneIdx2));
                minBoneIndexFound = Math.Min(minBoneIndexFound, Math.Min(boneIdx1, boneIdx2));

                if (vertex.BoneWeight1 > 0.001f)
                {
                    if (!boneVertexCounts.ContainsKey(boneIdx1))
                        boneVertexCounts[boneIdx1] = 0;
                    boneVertexCounts[boneIdx1]++;
                }
                if (vertex.BoneWeight2 > 0.001f)
                {
                    if (!boneVertexCounts.ContainsKey(boneIdx2))
                        boneVertexCounts[boneIdx2] = 0;
                    boneVertexCounts[boneIdx2]++;
                }
                
                if (boneIdx1 < 0 || boneIdx1 >= animator.BoneCount ||
                    boneIdx2 < 0 || boneIdx2 >= animator.BoneCount)
                {
                    outOfRangeIndices++;
                }
            }
        }
        
        LogFile.WriteVerbose($"[MCM-DIAG] Total vertices: {totalVertices}");
        LogFile.WriteVerbose($"[MCM-DIAG] Bone index range in mesh: {minBoneIndexFound} to {maxBoneIndexFound}");
        LogFile.WriteVerbose($"[MCM-DIAG] Out-of-range bone indices: {outOfRangeIndices}");
        LogFile.WriteVerbose($"[MCM-DIAG] === DEFORM BONES (bones with vertex weights) ===");
        
        foreach (var kvp in boneVertexCounts.OrderByDescending(kvp => kvp.Value))
        {
            // Bones with an index past the skeleton's list are logged as "?" instead of throwing.
            string boneName = kvp.Key < animator.Skeleton.Bones.Count
                ? animator.Skeleton.Bones[kvp.Key].Name
                : "?";
            LogFile.WriteVerbose($"[MCM-DIAG]   Bone {kvp.Key} ({boneName}): {kvp.Value} vertices");
        }
        
        // Show helper bones separately (bones in 0-MAX_BONES range without vertex weights)
        LogFile.WriteVerbose($"[MCM-DIAG] === HELPER/SOCKET BONES (no vertex weights) ===");
        int helperBoneCount = 0;
        // Helper bones are listed only up to MaxBones, even when the animator has more.
        for (int bi = 0; bi < Math.Min(animator.BoneCount, MaxBones); bi++)
        {
            if (!boneVertexCounts.ContainsKey(bi))
            {
                string boneName = bi < animator.Skeleton.Bones.Count
                    ? animator.Skeleton.Bones[bi].Name
                    : "?";
                LogFile.WriteVerbose($"[MCM-DIAG]   Bone {bi} ({boneName}): 0 vertices (helper/socket)");
                helperBoneCount++;
            }
        }
        LogFile.WriteVerbose($"[MCM-DIAG] Total helper/socket bones (0-{MaxBones-1}): {helperBoneCount}");

        // Store deform bones for skeleton visualization
        var deformBones = new System.Collections.Generic.HashSet<int>(boneVertexCounts.Keys);
        // Replaces the static deform-bone set with this model's; it is overwritten on each call.
        SetDeformBones(deformBones);

        LogFile.WriteVerbose($"[MCM-DIAG] Sample skin matrices (first 3 bones):");
        for (int i = 0; i < Math.Min(3, animator.BoneCount); i++)
        {
            var skinMatrix = animator.GetSkinMatrix(i);
            var translation = skinMatrix.Translation;
            // The length of each matrix row gives the scale along that axis; a uniform scale of 2
            // logs (2.00, 2.00, 2.00).
            var scale = new Vector3(
                new Vector3(skinMatrix.M11, skinMatrix.M12, skinMatrix.M13).Length(),
                new Vector3(skinMatrix.M21, skinMatrix.M22, skinMatrix.M23).Length(),
                new Vector3(skinMatrix.M31, skinMatrix.M32, skinMatrix.M33).Length());
            LogFile.WriteVerbose($"[MCM-DIAG]   Bone {i}: Translation=({translation.X:F2},{translation.Y:F2},{translation.Z:F2}), Scale=({scale.X:F2},{scale.Y:F2},{scale.Z:F2})");
        }
        
        LogFile.WriteVerbose("[MCM-DIAG] === END DIAGNOSTICS ===");
    }

    /// <summary>
    /// Draw a mesh from its source vertices without skinning, applying the
    /// UV transform and effect UV offset.
    /// </summary>
    private void DrawMeshFromSourceVertices(LoadedMesh mesh)
    {
        // Meshes with no index buffer or no primitives draw nothing at all.
        if (mesh.IndexBuffer == null || mesh.PrimitiveCount <= 0)
            return;
            
        var sourceVertices = mesh.SourceVertices;
        // Without source vertices the mesh's own buffer is drawn, with no UV transform and no
        // EffectUvOffset.
        if (sourceVertices == null || sourceVertices.Length == 0)
        {
            DrawMesh(mesh);
            return;
        }
        
        // Grown only; a smaller mesh reuses the larger array and uploads just its own vertex
        // count.
        if (_skinnedVertices == null || _skinnedVertices.Length < sourceVertices.Length)
            _skinnedVertices = new VertexPositionNormalTexture[sourceVertices.Length];

        // Cache GPU buffer instead of recreating every frame!
        if (_staticVertexBuffer == null || _staticVertexBuffer.VertexCount < sourceVertices.Length)
        {
            // Replaced only when too small; afterwards every call overwrites the same buffer
            // before drawing from it.
            _staticVertexBuffer?.Dispose();
            _staticVertexBuffer = new VertexBuffer(_graphicsDevice, typeof(VertexPositionNormalTexture), sourceVertices.Length, BufferUsage.WriteOnly);
        }

        // Positions and normals pass through untouched; only the UVs are transformed and then
        // offset by EffectUvOffset.
        for (int vi = 0; vi < sourceVertices.Length; vi++)
        {
            var sv = sourceVertices[vi];
            _skinnedVertices[vi] = new VertexPositionNormalTexture(
                sv.Position, 
                sv.Normal, 
                TransformUV(sv.TextureCoordinate) + EffectUvOffset);
        }

        _staticVertexBuffer.SetData(_skinnedVertices, 0, sourceVertices.Length);
        _graphicsDevice.SetVertexBuffer(_staticVertexBuffer);

        _graphicsDevice.Indices = mesh.IndexBuffer;

        // ActiveEffect draws masked meshes through the alpha-test effect and everything else
        // through the basic effect.
        foreach (var pass in ActiveEffect.CurrentTechnique.Passes)
        {
            pass.Apply();
            _graphicsDevice.DrawIndexedPrimitives(
                PrimitiveType.TriangleList,
                0, 0,
                mesh.PrimitiveCount);
        }
    }

    /// <summary>
    /// The effect that the CPU-path draw loops run: alpha-test when the flag is set, basic
    /// otherwise.
    /// </summary>
    private Effect ActiveEffect => _usingAlphaTestEffect
        ? _alphaTestEffect : _basicEffect;

    /// <summary>
    /// The base colour factor as displayed: fully skinned meshes have their
    /// linear factor encoded to sRGB, other meshes keep it as is.
    /// </summary>
    public static Vector4 GetDisplayBaseColorFactor(LoadedMesh mesh)
    {
        // Standard sRGB encoding of a linear value, applied only to fully skinned meshes' base
        // color. 0.5 gives about 0.735 and 0.002 gives 0.0258; alpha is left linear.
        static float Encode(float linear)
        {
            linear = Math.Clamp(linear, 0f, 1f);
            // Returns exactly 1 for full intensity, so white stays white without float rounding
            // from the power curve.
            if (linear == 1f)
                return 1f;
            return linear <= 0.0031308f
                ? 12.92f * linear
                : 1.055f * MathF.Pow(linear, 1f / 2.4f) - 0.055f;
        }

        var factor = mesh.BaseColorFactor;
        return mesh.UseFullSkinning
            ? new Vector4(Encode(factor.X), Encode(factor.Y),
                          Encode(factor.Z), factor.W)
            : factor;
    }

    /// <summary>Specular intensity (X) and power (Y) for a mesh's material.</summary>
    public static Vector2 GetMaterialSheen(LoadedMesh mesh)
    {
        // Authored rigid materials that are neither masked nor blended take their sheen from
        // metallic and roughness. Missing or non-finite metallic counts as 0 and roughness as 1;
        // roughness is clamped to at least 0.12.
        if (MaterialEnhancementsEnabled
            && mesh.IsModern && mesh.HasAuthoredRigidMaterial
            && !mesh.UsesAlphaMask && !mesh.NeedsAlphaBlend)
        {
            float metal = float.IsFinite(mesh.RigidMetallic)
                ? Math.Clamp(mesh.RigidMetallic, 0f, 1f) : 0f;
            float rough = float.IsFinite(mesh.RigidRoughness)
                ? Math.Clamp(mesh.RigidRoughness, 0.12f, 1f) : 1f;
            // Specular rises with metallic and falls with roughness: metallic 1, roughness 0.5
            // gives 0.65 × (1 − 0.325) ≈ 0.439.
            float specular = MathHelper.Lerp(0.025f, 0.65f, metal) * (1f - rough * 0.65f);
            // Blinn-Phong approximation of the glTF roughness lobe.
            float power = Math.Clamp(2f / (rough * rough) - 2f, 4f, 160f);
            // Power is 2/r² − 2 clamped to 4..160: roughness 0.5 gives 6, 0.12 gives about 136.9,
            // and 1 gives 0, which clamps to 4.
            return new Vector2(specular, power);
        }

        if (!MaterialEnhancementsEnabled
            || !GltfModelLoader.ShouldEnhanceMaterial(mesh)
            || mesh.UsesAlphaMask)
            return Vector2.Zero;

        // Other enhanced materials get a fixed sheen, stronger and tighter for the M_HAIR
        // material; masked meshes and non-enhanced materials get none.
        return mesh.MaterialName == "M_HAIR"
            ? new Vector2(0.10f, 48f)
            : new Vector2(0.06f, 28f);
    }

    private void ApplyModernSidedness(LoadedMesh mesh)
    {
        // Only modern meshes that state their sidedness are changed; the others keep the current
        // rasterizer.
        if (!mesh.IsModern || mesh.MaterialDoubleSided is not bool doubleSided)
            return;

        // A negative determinant means the world matrix mirrors, which reverses triangle winding,
        // so single-sided culling flips with it. _basicEffect.World must already be set when this
        // runs.
        _graphicsDevice.RasterizerState = doubleSided
            ? RasterizerState.CullNone
            : _basicEffect.World.Determinant() < 0f
                ? RasterizerState.CullCounterClockwise
                : RasterizerState.CullClockwise;
    }

    /// <summary>
    /// Must be paired with RestorePerMeshState around each mesh draw. It saves rasterizer and
    /// sampler, picks a sampler, saves and adjusts lighting for modern meshes, applies the
    /// base-color tint and texture, chooses the mask or blend state, and applies sidedness last so
    /// an explicit material flag overrides the mask's CullNone.
    /// </summary>
    private void ApplyPerMeshState(LoadedMesh mesh)
    {
        _savedMaterialRasterizer = _graphicsDevice.RasterizerState;
        _alphaTestEffect.VertexColorEnabled = false;
        _savedMaterialSampler = _graphicsDevice.SamplerStates[0];

        if (mesh.CompactMaterialSamplerOverride && mesh.Texture != null)
        {
            // Compact hair accepts only Clamp in U and Wrap in V; any other pair throws
            // InvalidDataException before any state is changed.
            if (mesh.TextureAddressU != TextureAddressMode.Clamp
                || mesh.TextureAddressV != TextureAddressMode.Wrap)
                throw new InvalidDataException(
                    "Compact hair requires ClampU/WrapV.");
            _compactHairSampler ??= new SamplerState
            {
                // Compact hair: anisotropic, clamped in U and wrapped in V.
                Filter = TextureFilter.Anisotropic,
                MaxAnisotropy = 4,
                AddressU = TextureAddressMode.Clamp,
                AddressV = TextureAddressMode.Wrap,
                AddressW = TextureAddressMode.Wrap
            };
            _graphicsDevice.SamplerStates[0] = _compactHairSampler;
        }
        // Enhanced materials use one anisotropic sampler per address-mode pair.
        else if (MaterialEnhancementsEnabled
            && GltfModelLoader.ShouldEnhanceMaterial(mesh)
            && mesh.Texture != null)
        {
            // Samplers are shared by every mesh with the same address-mode pair, so their number
            // stays bounded by the number of pairs.
            var key = (mesh.TextureAddressU, mesh.TextureAddressV);
            if (!_materialSamplers.TryGetValue(key, out var sampler))
            {
                sampler = new SamplerState
                {
                    Filter = TextureFilter.Anisotropic,
                    MaxAnisotropy = 8,
                    AddressU = key.Item1,
                    AddressV = key.Item2,
                    AddressW = TextureAddressMode.Clamp
                };
                _materialSamplers.Add(key, sampler);
            }
            _graphicsDevice.SamplerStates[0] = sampler;
        }

        // Lighting, diffuse, alpha and texture are saved first, so RestorePerMeshState can undo
        // the sheen, metallic and tint changes below.
        if (mesh.IsModern)
        {
            _savedMaterialSpecular = _basicEffect.SpecularColor;
            _savedMaterialSpecularPower = _basicEffect.SpecularPower;
            _savedMaterialPerPixelLighting = _basicEffect.PreferPerPixelLighting;
            _savedMaterialKeySpecular = _basicEffect.DirectionalLight0.SpecularColor;
            _savedMaterialAmbient = _basicEffect.AmbientLightColor;
            _savedMaterialKeyDiffuse = _basicEffect.DirectionalLight0.DiffuseColor;
            _savedMaterialFillDiffuse = _basicEffect.DirectionalLight1.DiffuseColor;
            var sheen = GetMaterialSheen(mesh);
            if (MaterialEnhancementsEnabled
                && mesh.HasAuthoredRigidMaterial
                && !mesh.UsesAlphaMask && !mesh.NeedsAlphaBlend)
            {
                // Authored rigid materials are lit per pixel.
                _basicEffect.PreferPerPixelLighting = true;
                // The metallic shift runs only under live lighting (not PreserveLighting) and only
                // for a finite metallic value.
                if (!PreserveLighting && _basicEffect.LightingEnabled
                    && float.IsFinite(mesh.RigidMetallic))
                {
                    float metal = Math.Clamp(mesh.RigidMetallic, 0f, 1f);
                    // Moves up to 0.32 × metal of ambient into the lights. With ambient 0.88 and
                    // metal 1: ambient becomes 0.56, key gains 0.30 and fill gains 0.02, so the
                    // total stays the same.
                    Vector3 ambientMetal = Vector3.Min(
                        _savedMaterialAmbient,
                        new Vector3(0.32f * metal));
                    // Move part of the ambient term into the key and fill
                    // lights for metallic surfaces.
                    _basicEffect.AmbientLightColor -= ambientMetal;
                    _basicEffect.DirectionalLight0.DiffuseColor += ambientMetal * 0.9375f;
                    _basicEffect.DirectionalLight1.DiffuseColor += ambientMetal * 0.0625f;
                }
            }
            // The specular color is the material intensity, and the key light's specular copies
            // its diffuse so highlights follow the key's color; the sheen is skipped when lighting
            // is off.
            if (sheen.X > 0f && _basicEffect.LightingEnabled)
            {
                // Apply the material sheen as specular on the key light.
                _basicEffect.SpecularColor = new Vector3(sheen.X);
                _basicEffect.SpecularPower = sheen.Y;
                _basicEffect.DirectionalLight0.SpecularColor = _basicEffect.DirectionalLight0.DiffuseColor;
            }
            // Recorded after the lighting changes but before the tint, so RestorePerMeshState and
            // DrawModernMeshesFaded start from untinted values.
            _savedMaterialDiffuse = _basicEffect.DiffuseColor;
            _savedMaterialAlpha = _basicEffect.Alpha;
            _savedMaterialTextureEnabled = _basicEffect.TextureEnabled;
            _savedMaterialTexture = _basicEffect.Texture;

            // Tint by the display base colour factor.
            var baseColor = GetDisplayBaseColorFactor(mesh);
            // Tints by the display base color; a factor of (1, 0.5, 0.5, 0.8) halves green and
            // blue and multiplies alpha by 0.8.
            _basicEffect.DiffuseColor *= new Vector3(
                baseColor.X, baseColor.Y, baseColor.Z);
            _basicEffect.Alpha *= baseColor.W;
            _basicEffect.TextureEnabled = mesh.Texture != null;
            _basicEffect.Texture = mesh.Texture;
        }

        if (mesh.Texture != null)
        {
            // Always set texture explicitly rather than relying on state
            // left by earlier draws.
            _basicEffect.TextureEnabled = true;
            _basicEffect.Texture = mesh.Texture;
        }

        // Masked textured meshes switch to the alpha-test effect, copying transforms, texture and
        // diffuse. Modern meshes keep the tinted alpha; the others use 1.
        if (mesh.UsesAlphaMask && mesh.Texture != null)
        {
            _alphaTestEffect.World = _basicEffect.World;
            _alphaTestEffect.View = _view;
            _alphaTestEffect.Projection = _projection;
            _alphaTestEffect.Texture = mesh.Texture;
            _alphaTestEffect.DiffuseColor = _basicEffect.DiffuseColor;
            _alphaTestEffect.Alpha = mesh.IsModern ? _basicEffect.Alpha : 1f;
            // Alpha-masked meshes write depth and draw two-sided through
            // the alpha-test effect.
            _graphicsDevice.DepthStencilState = DepthStencilState.Default;
            // Opaque blend with depth writes and no culling; the alpha test alone decides which
            // texels are kept.
            _graphicsDevice.BlendState = BlendState.Opaque;
            _graphicsDevice.RasterizerState = RasterizerState.CullNone;
            _usingAlphaTestEffect = true;
        }
        else if (mesh.NeedsAlphaBlend)
        {
            // Blended meshes read depth without writing it so that surfaces behind them stay
            // visible through them.
            _graphicsDevice.BlendState = BlendState.NonPremultiplied;
            _graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            // C3 alpha blend mode: '6' means use material alpha (1.0), NOT uniform pass alpha!
            // This prevents double-alpha issue where pass alpha=0.5 * material alpha=1.0 = 0.5
            if (!mesh.IsModern) _basicEffect.Alpha = 1f;
            // Blended meshes keep the lit BasicEffect instead of the alpha-test effect.
            _usingAlphaTestEffect = false;
        }
        else
        {
            _usingAlphaTestEffect = false;
        }
        // Applied after the mask branch, so a modern mesh's explicit single-sided flag replaces
        // the mask's CullNone.
        ApplyModernSidedness(mesh);
    }

    private void RestorePerMeshState(LoadedMesh mesh)
    {
        // Only modern meshes have their rasterizer restored here; for other meshes the caller's
        // loop or ApplyBlendMode decides culling.
        if (mesh.IsModern)
            _graphicsDevice.RasterizerState = _savedMaterialRasterizer;
        // The sampler is always put back, since any of the ApplyPerMeshState branches may have
        // replaced it.
        _graphicsDevice.SamplerStates[0] = _savedMaterialSampler;
        _alphaTestEffect.VertexColorEnabled = false;
        if (mesh.IsModern)
        {
            _basicEffect.SpecularColor = _savedMaterialSpecular;
            _basicEffect.SpecularPower = _savedMaterialSpecularPower;
            _basicEffect.PreferPerPixelLighting = _savedMaterialPerPixelLighting;
            _basicEffect.DirectionalLight0.SpecularColor = _savedMaterialKeySpecular;
            _basicEffect.AmbientLightColor = _savedMaterialAmbient;
            _basicEffect.DirectionalLight0.DiffuseColor = _savedMaterialKeyDiffuse;
            _basicEffect.DirectionalLight1.DiffuseColor = _savedMaterialFillDiffuse;
            _basicEffect.DiffuseColor = _savedMaterialDiffuse;
            _basicEffect.Alpha = _savedMaterialAlpha;
            _basicEffect.TextureEnabled = _savedMaterialTextureEnabled;
            _basicEffect.Texture = _savedMaterialTexture;
        }

        // Blended and masked meshes leave opaque blending with default depth behind, not the state
        // that was there before the mesh.
        if (mesh.NeedsAlphaBlend || _usingAlphaTestEffect)
        {
            _graphicsDevice.BlendState = BlendState.Opaque;
            _graphicsDevice.DepthStencilState = DepthStencilState.Default;
            _usingAlphaTestEffect = false;
        }
    }

    /// <summary>
    /// Draws the mesh's own GPU buffers as they are: no skinning, no UV transform and no
    /// EffectUvOffset.
    /// </summary>
    private void DrawMesh(LoadedMesh mesh)
    {
        _graphicsDevice.SetVertexBuffer(mesh.VertexBuffer);
        _graphicsDevice.Indices = mesh.IndexBuffer;

        foreach (var pass in ActiveEffect.CurrentTechnique.Passes)
        {
            pass.Apply();
            _graphicsDevice.DrawIndexedPrimitives(
                PrimitiveType.TriangleList,
                0, 0,
                mesh.PrimitiveCount);
        }
    }

    /// <summary>Begin a shared pose scope for a model's modern meshes.</summary>
    public ModernPoseGeometryScope BeginSharedModernPose(
        LoadedModel model, SkeletonAnimator? animator)
    {
        // With skinning disabled or no animator the scope is the default value, so later TryGet
        // lookups find nothing and meshes use the plain paths. TransformUV is passed so the scope
        // maps UVs the same way as the CPU paths.
        return DisableSkinning || animator is null
            ? default
            : ModernPoseGeometryScope.Begin(model, animator, TransformUV, _graphicsDevice);
    }

    public ModernPoseGeometryScope BeginSharedModernPoseWithOverride(
        LoadedModel model, SkeletonAnimator? animator, ModernPoseOverride? poseOverride)
    {
        // Same as BeginSharedModernPose but with a pose override forwarded to the scope.
        return DisableSkinning || animator is null
            ? default
            : ModernPoseGeometryScope.BeginWithOverride(
                model, animator, TransformUV, _graphicsDevice, poseOverride);
    }

    /// <summary>Begin a shared pose scope for the selected meshes.</summary>
    public ModernPoseGeometryScope BeginSharedModernPoseSelected(
        LoadedModel model, IReadOnlyList<LoadedMesh> meshes, SkeletonAnimator? animator,
        ModernPoseOverride? poseOverride)
    {
        // The skin8 effect is offered only for models that ModernRenderPolicy.SupportsSkin8
        // accepts; otherwise the scope gets null for it.
        return DisableSkinning || animator is null
            ? default
            : ModernPoseGeometryScope.BeginSelectedSkin8(
                model, meshes, animator, TransformUV, _graphicsDevice, poseOverride,
                ModernRenderPolicy.SupportsSkin8(model) ? _modernSkin8 : null);
    }

    /// <summary>
    /// False whenever skinning is disabled; otherwise the hair effect decides whether it can
    /// prepare these meshes.
    /// </summary>
    internal bool CanUseCachedHairGpu(
        RenraDex.Game.Rendering.Hair.HairMotionInstance hair,
        IReadOnlyList<LoadedMesh> meshes)
        => !DisableSkinning && _hairGpu.CanPrepare(hair, meshes);

    /// <summary>
    /// Same skinning gate, asking the hair effect about a single surface mesh with the given bone
    /// count.
    /// </summary>
    internal bool CanUseSurfaceGpu(LoadedMesh mesh, int bones)
        => !DisableSkinning && _hairGpu.CanPrepare(mesh, bones);

    /// <summary>
    /// Same gate for rigid meshes, which have no bones.
    /// </summary>
    internal bool CanUseRigidSurfaceGpu(LoadedMesh mesh)
        => !DisableSkinning && _hairGpu.CanPrepareRigid(mesh);

    /// <summary>
    /// Builds a scope that routes surface meshes through the hair effect's frames, with skin8
    /// offered under the same policy check as the others.
    /// </summary>
    internal ModernPoseGeometryScope BeginSharedSurfacePose(
        LoadedModel model, IReadOnlyList<LoadedMesh> meshes, SkeletonAnimator? animator,
        ModernPoseOverride? poseOverride,
        IReadOnlyList<RenraDex.Game.Rendering.Hair.HairGpuFrame>? frames)
        => DisableSkinning
            ? default
            : ModernPoseGeometryScope.BeginSelectedSurfaceGpu(
                model, meshes, animator!, TransformUV, _graphicsDevice,
                poseOverride,
                ModernRenderPolicy.SupportsSkin8(model) ? _modernSkin8 : null,
                frames, _hairGpu);

    internal bool CanUseCacheGpu(
        CacheGpuFrame? frame, IReadOnlyList<LoadedMesh> meshes)
    {
        // False unless skinning is on, a frame exists and the cache policy is enabled.
        if (DisableSkinning || frame is null || !CacheGpuPolicy.Enabled)
            return false;
        int prepared = 0;
        foreach (var mesh in meshes)
        {
            // Meshes the frame does not contain are ignored; every contained mesh must be fully
            // skinned and preparable, or the whole frame is refused.
            if (!frame.ContainsMesh(mesh))
                continue;
            if (!mesh.UseFullSkinning
                || !_cacheGpu.CanPrepare(mesh, mesh.CachedVertexGpu))
                return false;
            prepared++;
        }
        // True only when every mesh in the frame appeared in the list: a three-mesh frame with two
        // of them listed gives 2 ≠ 3 and returns false.
        return prepared == frame.MeshCount;
    }

    /// <summary>
    /// The broadest scope: cache, hair and surface frames plus the skin8 effect, each passed so
    /// that DrawSkinnedMesh can find them through TryGet.
    /// </summary>
    internal ModernPoseGeometryScope BeginSharedModernPoseGpu(
        LoadedModel model, IReadOnlyList<LoadedMesh> meshes,
        SkeletonAnimator? animator, ModernPoseOverride? poseOverride,
        RenraDex.Game.Rendering.Hair.HairGpuFrame? hairFrame,
        CacheGpuFrame? cacheFrame = null,
        IReadOnlyList<RenraDex.Game.Rendering.Hair.HairGpuFrame>? surfaceFrames = null)
        => DisableSkinning || animator is null
            ? default
            : ModernPoseGeometryScope.BeginSelectedCacheGpu(
                model, meshes, animator, TransformUV, _graphicsDevice, poseOverride,
                ModernRenderPolicy.SupportsSkin8(model) ? _modernSkin8 : null,
                hairFrame, _hairGpu, cacheFrame, _cacheGpu, surfaceFrames);

    private void DrawSkinnedMesh(LoadedMesh mesh, SkeletonAnimator animator, bool forceCpu = false)
    {
        // Meshes without source vertices draw their own buffer unskinned.
        var sourceVertices = mesh.SourceVertices;
        if (sourceVertices == null || sourceVertices.Length == 0)
        {
            DrawMesh(mesh);
            return;
        }

        // Path order: cache frame, hair frame, skin8, loaded shader, the scope's ready buffer,
        // then full CPU skinning. Each successful GPU draw counts once as a GPU call and returns.
        if (ModernPoseGeometryScope.TryGet(mesh, animator, out var cacheAcceleration))
        {
            var cacheFrame = cacheAcceleration.CacheFrame;
            if (cacheFrame is not null)
            {
                if (!forceCpu)
                {
                    var gpu = mesh.CachedVertexGpu;
                    if (gpu is not null
                        && _cacheGpu.TryDraw(
                            mesh, gpu, cacheFrame, _usingAlphaTestEffect,
                            _usingAlphaTestEffect && _basicEffect.LightingEnabled
                                && !PreserveLighting,
                            new Vector4(
                                SwapUV ? 1f : 0f,
                                DirectXToOpenGLConversion ? 1f : 0f,
                                FlipU ? 1f : 0f,
                                FlipV ? 1f : 0f),
                            new Vector4(
                                UVScaleU, UVScaleV, UVOffsetU, UVOffsetV),
                            LiveAmbient, LiveKeyColor, LiveModelLightDirection,
                            LiveFillColor, LiveFillDirection))
                    {
                        _gpuSkinningDrawCalls++;
                        return;
                    }
                }
                // If the cache GPU draw fails or forceCpu is set, the scope prepares CPU data for
                // the cache before falling through to the later paths.
                cacheAcceleration.EnsureCacheCpu(mesh, animator);
            }
        }

        if (ModernPoseGeometryScope.TryGet(mesh, animator, out var hairAcceleration) && hairAcceleration.HairFrame is not null)
        {
            // Hair frames pass the same UV vectors as the cache path, with the lit flag set only
            // for alpha-tested meshes under the live rig.
            if (!forceCpu && _hairGpu.TryDraw(
                mesh, hairAcceleration, _usingAlphaTestEffect,
                _usingAlphaTestEffect && _basicEffect.LightingEnabled && !PreserveLighting,
                new Vector4(
                    SwapUV ? 1f : 0f,
                    DirectXToOpenGLConversion ? 1f : 0f,
                    FlipU ? 1f : 0f,
                    FlipV ? 1f : 0f),
                new Vector4(UVScaleU, UVScaleV, UVOffsetU, UVOffsetV),
                LiveAmbient, LiveKeyColor, LiveModelLightDirection,
                LiveFillColor, LiveFillDirection))
            {
                _gpuSkinningDrawCalls++;
                return;
            }
            // On failure the hair data is prepared for the CPU before the next path is tried.
            hairAcceleration.EnsureHairCpu(mesh, animator);
        }

        // Skin8 is not used for alpha-tested meshes or forced-CPU draws.
        if (!forceCpu
            && !_usingAlphaTestEffect
            && ModernPoseGeometryScope.TryGet(mesh, animator, out var surfaceAcceleration)
            && _modernSkin8.TryDraw(
                mesh, surfaceAcceleration,
                new Vector4(
                    SwapUV ? 1f : 0f,
                    DirectXToOpenGLConversion ? 1f : 0f,
                    FlipU ? 1f : 0f,
                    FlipV ? 1f : 0f),
                new Vector4(UVScaleU, UVScaleV, UVOffsetU, UVOffsetV)))
        {
            _gpuSkinningDrawCalls++;
            return;
        }

        // GPU skinning path - shader transforms vertices on GPU
        if (!mesh.UseFullSkinning && !forceCpu && GpuSkinningEnabled && _skinnedEffect != null && animator.BoneCount <= _shaderMaxBones)
        {
            // The loaded shader takes only meshes that are not fully skinned, and only animators
            // whose bone count fits the shader's Bones array.
            _gpuSkinningDrawCalls++;
            if (!_loggedGpuSkinningStatus)
            {
                _loggedGpuSkinningStatus = true;
                LogFile.Write("[GPU-SKIN] GPU skinning is ACTIVE - vertex skinning offloaded to GPU shader");
            }
            DrawSkinnedMeshGPU(mesh, animator, sourceVertices);
            return;
        }
        
        // CPU skinning fallback
        _cpuSkinningDrawCalls++;
        // Shares its one-shot log flag with the GPU message, so only the first path taken in the
        // process is reported.
        if (!_loggedGpuSkinningStatus)
        {
            _loggedGpuSkinningStatus = true;
            LogFile.Write("[GPU-SKIN] GPU skinning is DISABLED - using CPU skinning fallback");
        }
        
        // A scope that already holds this frame's skinned buffer is drawn directly, without
        // re-skinning here.
        if (ModernPoseGeometryScope.TryGet(mesh, animator, out var bodyCache) && bodyCache.HasCurrentGpuBuffer)
        {
            // Alpha-tested meshes under the live rig use the scope's vertices for baked lighting
            // instead of drawing the prepared buffer as it is.
            if (_usingAlphaTestEffect && _basicEffect.LightingEnabled && !PreserveLighting)
            {
                _currentBufferIndex = (_currentBufferIndex + 1) % 2;
                DrawLitAlphaMask(mesh, bodyCache.VertexCount, bodyCache.Vertices);
            }
            else
            {
                _graphicsDevice.SetVertexBuffer(bodyCache.Buffer!);
                _graphicsDevice.Indices = mesh.IndexBuffer;
                foreach (var pass in ActiveEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, mesh.PrimitiveCount);
                }
            }
            return;
        }

        // Advanced before filling, so the upload below goes to the other buffer of the pair from
        // the previous draw.
        _currentBufferIndex = (_currentBufferIndex + 1) % 2;

        // When the scratch array grows, both dynamic buffers are recreated at the new size so that
        // either index can hold this mesh.
        if (_skinnedVertices == null || _skinnedVertices.Length < sourceVertices.Length)
        {
            _skinnedVertices = new VertexPositionNormalTexture[sourceVertices.Length];

            _dynamicVertexBuffers[0]?.Dispose();
            _dynamicVertexBuffers[1]?.Dispose();

            _dynamicVertexBuffers[0] = new VertexBuffer(_graphicsDevice, typeof(VertexPositionNormalTexture), sourceVertices.Length, BufferUsage.WriteOnly);
            _dynamicVertexBuffers[1] = new VertexBuffer(_graphicsDevice, typeof(VertexPositionNormalTexture), sourceVertices.Length, BufferUsage.WriteOnly);
        }

        var initialMatrix = mesh.InitialMatrix;
        int bonesCount = animator.BoneCount;

        // Grown to the animator's bone count; slots beyond this count keep older values but are
        // never read for this mesh, because the bone indices are clamped below bonesCount.
        if (_cpuBoneMatrixBuffer.Length < bonesCount)
            _cpuBoneMatrixBuffer = new Matrix[bonesCount];
        var boneMatrices = _cpuBoneMatrixBuffer;
        for (int bi = 0; bi < bonesCount; bi++)
        {
            var skinMatrix = animator.GetSkinMatrix(bi);
            var bindPoseMatrix = bi < mesh.BoneBaseMatrices.Count ? mesh.BoneBaseMatrices[bi] : Matrix.Identity;
            // With the framework's row-vector convention a vertex is transformed by the initial
            // matrix first, then the skin matrix, then the mesh's bind matrix; a bone without a
            // bind matrix uses identity.
            boneMatrices[bi] = initialMatrix * skinMatrix * bindPoseMatrix;
        }

        for (int vi = 0; vi < sourceVertices.Length; vi++)
        {
            var sourceVertex = sourceVertices[vi];
            Vector3 skinnedPos;
            Vector3 skinnedNormal;
            
            // Fully skinned meshes are deformed by ModernMeshDeformation from the same combined
            // bone matrices.
            if (mesh.UseFullSkinning)
            {
                ModernMeshDeformation.DeformVertex(
                    mesh, vi, boneMatrices, out skinnedPos, out skinnedNormal);
            }
            else if (UseRigidSkinning)
            {
                // Rigid skinning: select ONE bone matrix by bone index, no blending
                int boneIdx = sourceVertex.BoneWeight1 > 0 ? (int)sourceVertex.BoneIndex1 :
                              sourceVertex.BoneWeight2 > 0 ? (int)sourceVertex.BoneIndex2 : 0;
                // The first slot with positive weight picks the bone: weights (0, 0.7) use
                // BoneIndex2. An index at or above the bone count falls back to bone 0.
                if (boneIdx >= bonesCount) boneIdx = 0;
                var combinedMatrix = boneMatrices[boneIdx];
                skinnedPos = Vector3.Transform(sourceVertex.Position, combinedMatrix);
                skinnedNormal = Vector3.TransformNormal(sourceVertex.Normal, combinedMatrix);
            }
            else
            {
                int boneIdx1 = (int)sourceVertex.BoneIndex1;
                int boneIdx2 = (int)sourceVertex.BoneIndex2;
                if (boneIdx1 >= bonesCount) boneIdx1 = 0;
                if (boneIdx2 >= bonesCount) boneIdx2 = 0;
                var combinedMatrix1 = boneMatrices[boneIdx1];
                var combinedMatrix2 = boneMatrices[boneIdx2];
                // Weights are normalized so they add up to 1: 0.3 and 0.3 become 0.5 each, and two
                // zero weights also give 0.5 each.
                float totalWeight = sourceVertex.BoneWeight1 + sourceVertex.BoneWeight2;
                float weight1 = totalWeight > 0 ? sourceVertex.BoneWeight1 / totalWeight : 0.5f;
                float weight2 = totalWeight > 0 ? sourceVertex.BoneWeight2 / totalWeight : 0.5f;
                var skinned1Pos = Vector3.Transform(sourceVertex.Position, combinedMatrix1);
                var skinned2Pos = Vector3.Transform(sourceVertex.Position, combinedMatrix2);
                skinnedPos = skinned1Pos * weight1 + skinned2Pos * weight2;
                var skinned1Normal = Vector3.TransformNormal(sourceVertex.Normal, combinedMatrix1);
                var skinned2Normal = Vector3.TransformNormal(sourceVertex.Normal, combinedMatrix2);
                skinnedNormal = skinned1Normal * weight1 + skinned2Normal * weight2;
            }
            
            // Normals from the blend are renormalized; near-zero results (squared length 0.0001 or
            // less) become straight up instead of NaN.
            if (skinnedNormal.LengthSquared() > 0.0001f)
                skinnedNormal.Normalize();
            else
                skinnedNormal = Vector3.Up;

            // UVs get TransformUV but not EffectUvOffset on this path.
            _skinnedVertices[vi] = new VertexPositionNormalTexture(
                skinnedPos, 
                skinnedNormal, 
                TransformUV(sourceVertex.TextureCoordinate));
        }

        // Small meshes of 42 vertices or fewer log their first four skinned and world positions,
        // once per mesh name.
        if (!_loggedSkinnedVertexMeshes.Contains(mesh.Name) && sourceVertices.Length <= 42)
        {
            _loggedSkinnedVertexMeshes.Add(mesh.Name);
            var worldMatrix = _basicEffect.World;
            for (int vi = 0; vi < Math.Min(sourceVertices.Length, 4); vi++)
            {
                var sv = _skinnedVertices[vi];
                var worldPos = Vector3.Transform(sv.Position, worldMatrix);
                LogFile.WriteVerbose($"[SKIN-VERT] mesh='{mesh.Name}' v{vi}: skinned=({sv.Position.X:F1},{sv.Position.Y:F1},{sv.Position.Z:F1}) world=({worldPos.X:F1},{worldPos.Y:F1},{worldPos.Z:F1}) uv=({sv.TextureCoordinate.X:F2},{sv.TextureCoordinate.Y:F2})");
            }
        }

        // Fully skinned alpha-tested meshes under the live rig bake lighting from the
        // _skinnedVertices just filled, and skip the plain upload.
        if (mesh.UseFullSkinning && _usingAlphaTestEffect
            && _basicEffect.LightingEnabled && !PreserveLighting)
        {
            DrawLitAlphaMask(mesh, sourceVertices.Length);
            return;
        }

        // Checked again because DrawMeshFromSourceVertices can grow _skinnedVertices without
        // touching these buffers, leaving them smaller than this mesh.
        var buffer = _dynamicVertexBuffers[_currentBufferIndex];
        if (buffer == null || buffer.VertexCount < sourceVertices.Length)
        {
            _dynamicVertexBuffers[0]?.Dispose();
            _dynamicVertexBuffers[1]?.Dispose();
            _dynamicVertexBuffers[0] = new VertexBuffer(_graphicsDevice, typeof(VertexPositionNormalTexture), sourceVertices.Length, BufferUsage.WriteOnly);
            _dynamicVertexBuffers[1] = new VertexBuffer(_graphicsDevice, typeof(VertexPositionNormalTexture), sourceVertices.Length, BufferUsage.WriteOnly);
            buffer = _dynamicVertexBuffers[_currentBufferIndex];
        }

        // Only this mesh's vertex count is uploaded; any larger tail of the buffer is left as it
        // was and is not used by the draw.
        buffer.SetData(_skinnedVertices, 0, sourceVertices.Length);
        _graphicsDevice.SetVertexBuffer(buffer);

        _graphicsDevice.Indices = mesh.IndexBuffer;

        foreach (var pass in ActiveEffect.CurrentTechnique.Passes)
        {
            pass.Apply();
            _graphicsDevice.DrawIndexedPrimitives(
                PrimitiveType.TriangleList,
                0, 0,
                mesh.PrimitiveCount);
        }
    }

    /// <summary>
    /// Bakes the live rig into vertex colors and draws through the alpha-test effect with vertex
    /// colors on. It reads preparedVertices when given and otherwise the current _skinnedVertices
    /// contents.
    /// </summary>
    private void DrawLitAlphaMask(
        LoadedMesh mesh, int vertexCount,
        VertexPositionNormalTexture[]? preparedVertices = null)
    {
        // Bake the live lighting into vertex colors for the alpha-test effect.
        if (_litMaskVertices == null || _litMaskVertices.Length < vertexCount)
        {
            _litMaskVertices = new VertexPositionColorTexture[vertexCount];
        }

        ModernCpuAlphaVertices += vertexCount;
        // Normals go through the inverse transpose of world to reach world space; for a mirrored
        // world scale(-1,1,1) this flips a normal's X, matching the flipped geometry.
        Matrix normalMatrix = Matrix.Transpose(Matrix.Invert(_basicEffect.World));
        for (int vi = 0; vi < vertexCount; vi++)
        {
            var skinned = (preparedVertices ?? _skinnedVertices)[vi];
            Vector3 worldNormal = Vector3.TransformNormal(skinned.Normal, normalMatrix);
            // A degenerate normal (squared length 1e-12 or less) is replaced with straight up, so
            // it is lit like an upward-facing surface.
            if (worldNormal.LengthSquared() > 1e-12f)
                worldNormal.Normalize();
            else worldNormal = Vector3.Up;
            // Color from a Vector3 clamps each channel to 0..1 and sets full alpha, so the texture
            // alone supplies the alpha the test compares.
            _litMaskVertices[vi] = new VertexPositionColorTexture(
                skinned.Position,
                new Color(EvaluateLiveDiffuse(worldNormal, LiveModelLightDirection)),
                skinned.TextureCoordinate);
        }

        // Uses the slot chosen by _currentBufferIndex, which callers advance right before this
        // call.
        var buffer = _litMaskBuffers[_currentBufferIndex];
        if (buffer == null || buffer.VertexCount < vertexCount)
        {
            buffer?.Dispose();
            buffer = new VertexBuffer(_graphicsDevice,
                typeof(VertexPositionColorTexture), vertexCount, BufferUsage.WriteOnly);
            _litMaskBuffers[_currentBufferIndex] = buffer;
        }
        buffer.SetData(_litMaskVertices, 0, vertexCount);
        ModernCpuAlphaUploads++;
        _graphicsDevice.SetVertexBuffer(buffer);
        _graphicsDevice.Indices = mesh.IndexBuffer;
        // Vertex colors stay on until RestorePerMeshState or ApplyPerMeshState turns them off
        // again.
        _alphaTestEffect.VertexColorEnabled = true;
        foreach (var pass in _alphaTestEffect.CurrentTechnique.Passes)
        {
            pass.Apply();
            _graphicsDevice.DrawIndexedPrimitives(
                PrimitiveType.TriangleList, 0, 0, mesh.PrimitiveCount);
        }
    }

    private void DrawSkinnedMeshWithWeightVisualization(LoadedMesh mesh, SkeletonAnimator animator)
    {
        // Meshes without source vertices draw nothing in this mode.
        var sourceVertices = mesh.SourceVertices;
        if (sourceVertices == null || sourceVertices.Length == 0)
            return;

        // Create visualization vertices with bone weight colors
        if (_weightVisualizationVertices == null || _weightVisualizationVertices.Length < sourceVertices.Length)
        {
            _weightVisualizationVertices = new VertexPositionColor[sourceVertices.Length];
            _weightVisualizationBuffer?.Dispose();
            _weightVisualizationBuffer = new VertexBuffer(_graphicsDevice, typeof(VertexPositionColor), sourceVertices.Length, BufferUsage.WriteOnly);
        }

        // Skins the same way as the CPU path but colors each vertex by its weight on the
        // highlighted bone instead of texturing it.
        var initialMatrix = mesh.InitialMatrix;
        int highlightedBone = HighlightedBoneIndex;

        for (int vi = 0; vi < sourceVertices.Length; vi++)
        {
            var sourceVertex = sourceVertices[vi];
            
            // Apply skinning
            Vector3 skinnedPos;
            // The bone is picked as on the CPU rigid path, but the skin matrix is read straight
            // from the animator by index, without the bone-count fallback.
            if (UseRigidSkinning)
            {
                int boneIdx = sourceVertex.BoneWeight1 > 0 ? (int)sourceVertex.BoneIndex1 :
                              sourceVertex.BoneWeight2 > 0 ? (int)sourceVertex.BoneIndex2 : 0;
                var skinMatrix = animator.GetSkinMatrix(boneIdx);
                var boneBaseMatrix = mesh.BoneBaseMatrices.Count > boneIdx ? mesh.BoneBaseMatrices[boneIdx] : Matrix.Identity;
                var combinedMatrix = initialMatrix * skinMatrix * boneBaseMatrix;
                skinnedPos = Vector3.Transform(sourceVertex.Position, combinedMatrix);
            }
            else
            {
                int boneIdx1 = (int)sourceVertex.BoneIndex1;
                int boneIdx2 = (int)sourceVertex.BoneIndex2;
                
                var skinMatrix1 = animator.GetSkinMatrix(boneIdx1);
                var skinMatrix2 = animator.GetSkinMatrix(boneIdx2);
                var boneBaseMatrix1 = mesh.BoneBaseMatrices.Count > boneIdx1 ? mesh.BoneBaseMatrices[boneIdx1] : Matrix.Identity;
                var boneBaseMatrix2 = mesh.BoneBaseMatrices.Count > boneIdx2 ? mesh.BoneBaseMatrices[boneIdx2] : Matrix.Identity;
                
                var combinedMatrix1 = initialMatrix * skinMatrix1 * boneBaseMatrix1;
                var combinedMatrix2 = initialMatrix * skinMatrix2 * boneBaseMatrix2;
                
                // Same weight normalization as the CPU path: a zero total splits evenly between
                // both bones.
                float totalWeight = sourceVertex.BoneWeight1 + sourceVertex.BoneWeight2;
                float weight1 = totalWeight > 0 ? sourceVertex.BoneWeight1 / totalWeight : 0.5f;
                float weight2 = totalWeight > 0 ? sourceVertex.BoneWeight2 / totalWeight : 0.5f;
                
                var skinned1Pos = Vector3.Transform(sourceVertex.Position, combinedMatrix1);
                var skinned2Pos = Vector3.Transform(sourceVertex.Position, combinedMatrix2);
                skinnedPos = skinned1Pos * weight1 + skinned2Pos * weight2;
            }

            // Calculate weight contribution to highlighted bone
            float boneWeight = 0f;
            // The weight adds up across both slots when both name the highlighted bone, so 0.6 and
            // 0.4 on the same bone give 1.0.
            if (highlightedBone >= 0)
            {
                if ((int)sourceVertex.BoneIndex1 == highlightedBone)
                    boneWeight += sourceVertex.BoneWeight1;
                if ((int)sourceVertex.BoneIndex2 == highlightedBone)
                    boneWeight += sourceVertex.BoneWeight2;
            }
            
            // Color based on weight: Red = fully affected (1.0), Orange = partially affected, Blue = not affected
            Color vertexColor;
            if (boneWeight > 0.001f)
            {
                // Affected by highlighted bone: Red to Orange gradient
                float intensity = boneWeight;
                // Green falls with weight: weight 1 gives (1, 0.5, 0) and weight 0.2 gives (1,
                // 0.9, 0); unaffected vertices are dark blue.
                vertexColor = new Color(1f, 1f - intensity * 0.5f, 0f, 1f);
            }
            else
            {
                // Not affected: Dark blue
                vertexColor = new Color(0.2f, 0.2f, 0.4f, 1f);
            }

            _weightVisualizationVertices[vi] = new VertexPositionColor(skinnedPos, vertexColor);
        }

        // Update and draw the visualization buffer
        _weightVisualizationBuffer.SetData(_weightVisualizationVertices, 0, sourceVertices.Length);
        
        // Unlit and untextured so the vertex colors show as they are; lighting stays off after the
        // draw.
        _basicEffect.TextureEnabled = false;
        _basicEffect.VertexColorEnabled = true;
        _basicEffect.LightingEnabled = false;
        
        _graphicsDevice.SetVertexBuffer(_weightVisualizationBuffer);
        _graphicsDevice.Indices = mesh.IndexBuffer;
        
        foreach (var pass in _basicEffect.CurrentTechnique.Passes)
        {
            pass.Apply();
            _graphicsDevice.DrawIndexedPrimitives(
                PrimitiveType.TriangleList,
                0, 0,
                mesh.PrimitiveCount);
        }
        
        // Restore vertex color mode
        _basicEffect.VertexColorEnabled = false;
    }

    /// <summary>
    /// GPU Skinning implementation - passes bone matrices to shader and draws immediately.
    /// This eliminates the need to recreate mesh geometry from scratch each frame.
    /// </summary>
    private void DrawSkinnedMeshGPU(LoadedMesh mesh, SkeletonAnimator animator, VertexPositionNormalTextureSkinned[] sourceVertices)
    {
        // The shader applies InitialMatrix itself, so the bone slots hold only skin × bind
        // matrices; extra slots up to the shader's size are filled with identity.
        var initialMatrix = mesh.InitialMatrix;
        // Bones past the shader's capacity are not uploaded; DrawSkinnedMesh already routes such
        // animators to the CPU path.
        int bonesCount = Math.Min(animator.BoneCount, _shaderMaxBones);

        // Pass bone matrices to shader
        for (int bi = 0; bi < bonesCount; bi++)
        {
            // A bone without a bind matrix uploads its skin matrix alone.
            var skinMatrix = animator.GetSkinMatrix(bi);
            // Shader applies initialMatrix itself, so we don't need it here
            // But we need boneBaseMatrix (painter's matrix)
            if (mesh.BoneBaseMatrices.Count > bi)
            {
                var bindPoseMatrix = mesh.BoneBaseMatrices[bi];
                _boneMatrices[bi] = skinMatrix * bindPoseMatrix;
            }
            else
            {
                _boneMatrices[bi] = skinMatrix;
            }
        }

        // Fill remaining bone slots with identity to avoid shader warnings
        for (int bi = bonesCount; bi < _shaderMaxBones; bi++)
        {
            _boneMatrices[bi] = Matrix.Identity;
        }

        // Set shader parameters
        _skinnedEffect.Parameters["World"]?.SetValue(_basicEffect.World);
        // Parameters are looked up by name, and any the shader lacks are skipped by the
        // null-conditional call instead of throwing.
        _skinnedEffect.Parameters["View"]?.SetValue(_view);
        _skinnedEffect.Parameters["Projection"]?.SetValue(_projection);
        _skinnedEffect.Parameters["InitialMatrix"]?.SetValue(initialMatrix);
        _skinnedEffect.Parameters["Bones"]?.SetValue(_boneMatrices);
        // The rigid flag goes as 1 or 0 so the shader chooses between one bone and a two-bone
        // blend.
        _skinnedEffect.Parameters["UseRigidSkinning"]?.SetValue(UseRigidSkinning ? 1f : 0f);
        // Opacity is taken from the basic effect's current alpha, so fades set there also apply
        // here.
        _skinnedEffect.Parameters["Opacity"]?.SetValue(_basicEffect.Alpha);

        // Set texture
        if (_basicEffect.Texture != null)
        {
            // Set only when the basic effect has a texture; otherwise the shader keeps whatever
            // texture it was last given.
            _skinnedEffect.Parameters["ModelTexture"]?.SetValue(_basicEffect.Texture);
        }

        // Set lighting parameters
        _skinnedEffect.Parameters["AmbientColor"]?.SetValue(new Vector3(1f, 1f, 1f));
        // Fixed lighting: full white ambient, no directional diffuse and a constant light
        // direction, independent of the live rig and portrait lights.
        _skinnedEffect.Parameters["DiffuseColor"]?.SetValue(Vector3.Zero);
        _skinnedEffect.Parameters["LightDirection"]?.SetValue(new Vector3(0f, -1f, -0.5f));

        // Returns after the parameters are set if there is no technique or the mesh's own buffers
        // are missing; those buffers must carry the per-vertex bone data the shader reads.
        if (_skinnedEffect?.CurrentTechnique == null || mesh.VertexBuffer == null || mesh.IndexBuffer == null)
            return;

        if (_skinnedEffect.IsDisposed || _graphicsDevice.IsDisposed)
            return;

        // The mesh's own buffers are drawn, so no CPU-side skinning or UV transform happens on
        // this path.
        _graphicsDevice.SetVertexBuffer(mesh.VertexBuffer);
        _graphicsDevice.Indices = mesh.IndexBuffer;

        try
        {
            foreach (var pass in _skinnedEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                _graphicsDevice.DrawIndexedPrimitives(
                    PrimitiveType.TriangleList,
                    0, 0,
                    mesh.PrimitiveCount);
            }
        }
        catch (NullReferenceException)
        {
            // Occasionally EffectPass state gets invalidated between Apply() and
            // DrawIndexedPrimitives; the mesh will draw on the next stable frame.
        }
    }

    /// <summary>
    /// Order matters: forceOpaque wins, then additive, then One/Zero as opaque, then
    /// SrcAlpha/InvSrcAlpha blending only when allowed; any other pair becomes a custom state.
    /// Culling always follows TwoSided.
    /// </summary>
    private void ApplyBlendMode(McmRenderProperties props, bool forceOpaque = false, bool allowAlphaBlend = false)
    {
        if (forceOpaque)
        {
            _graphicsDevice.BlendState = BlendState.Opaque;
        }
        // additive
        else if (props.Additive)
        {
            _graphicsDevice.BlendState = BlendState.Additive;
        }
        else if (props.SourceBlend == BlendMode.One && props.DestBlend == BlendMode.Zero)
        {
            _graphicsDevice.BlendState = BlendState.Opaque;
        }
        else if (props.SourceBlend == BlendMode.SrcAlpha && props.DestBlend == BlendMode.InvSrcAlpha)
        {
            // Standard alpha blending is downgraded to opaque when the caller has not allowed
            // blending.
            if (allowAlphaBlend)
            {
                _graphicsDevice.BlendState = BlendState.NonPremultiplied;
            }
            else
            {
                _graphicsDevice.BlendState = BlendState.Opaque;
            }
        }
        else
        {
            // Custom blend mode
            var blend = new BlendState
            {
                ColorSourceBlend = ConvertBlendMode(props.SourceBlend),
                ColorDestinationBlend = ConvertBlendMode(props.DestBlend),
                AlphaSourceBlend = ConvertBlendMode(props.SourceBlend),
                AlphaDestinationBlend = ConvertBlendMode(props.DestBlend)
            };
            // A new BlendState is made on each call for custom pairs, using the same factors for
            // the color and alpha channels.
            _graphicsDevice.BlendState = blend;
        }

        // Set culling based on two-sided flag
        if (props.TwoSided)
        {
            // Two-sided materials draw both faces; the rest cull counter-clockwise triangles.
            _graphicsDevice.RasterizerState = RasterizerState.CullNone;
        }
        else
        {
            _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        }
    }

    /// <summary>
    /// Maps each BlendMode to the matching Blend factor; unmapped values become One.
    /// </summary>
    private Blend ConvertBlendMode(BlendMode mode) => mode switch
    {
        BlendMode.Zero => Blend.Zero,
        BlendMode.One => Blend.One,
        BlendMode.SrcColor => Blend.SourceColor,
        BlendMode.InvSrcColor => Blend.InverseSourceColor,
        BlendMode.SrcAlpha => Blend.SourceAlpha,
        BlendMode.InvSrcAlpha => Blend.InverseSourceAlpha,
        BlendMode.DstAlpha => Blend.DestinationAlpha,
        BlendMode.InvDstAlpha => Blend.InverseDestinationAlpha,
        BlendMode.DstColor => Blend.DestinationColor,
        BlendMode.InvDstColor => Blend.InverseDestinationColor,
        BlendMode.SrcAlphaSat => Blend.SourceAlphaSaturation,
        _ => Blend.One
    };

    /// <summary>
    /// Static; holds the deform-bone set from the most recent LogMeshDiagnostics run.
    /// </summary>
    private static HashSet<int>? _cachedDeformBones;

    public static void SetDeformBones(HashSet<int> deformBones)
    {
        _cachedDeformBones = deformBones;
        LogFile.WriteVerbose($"[SKEL] SetDeformBones: {deformBones.Count} deform bones cached for skeleton visualization");
    }

    /// <summary>
    /// Draw skeleton visualization for debugging, according to SkeletonDrawMode.
    /// </summary>
    public void DrawSkeleton(SkeletonAnimator animator, Matrix world, Color boneColor, Color jointColor, Matrix? meshInitialMatrix = null)
    {
        // Logs bones 0, 7, 8 and 15 once per process (where they exist), then draws the skeleton
        // in mode 0 with the initial matrix, in mode 1 without it, or both in mode 2.
        var skeleton = animator.Skeleton;

        // One-shot diagnostic: log transform values for first skeleton draw
        var initMatrix = meshInitialMatrix ?? Matrix.Identity;
        if (!_loggedSkeletonDiag)
        {
            _loggedSkeletonDiag = true;
            LogFile.WriteVerbose($"[SKEL-DIAG] === Skeleton Draw Diagnostic ===");
            LogFile.WriteVerbose($"[SKEL-DIAG] SkeletonDrawMode={SkeletonDrawMode} (0=with init, 1=without init, 2=both)");
            foreach (int di in new int[] { 0, 7, 8, 15 })
            {
                if (di < skeleton.Bones.Count)
                {
                    var bone = skeleton.Bones[di];
                    var bp = bone.BindPose;
                    var ct = bone.CurrentTransform;
                    var skinM = animator.GetSkinMatrix(di);
                    LogFile.WriteVerbose($"[SKEL-DIAG] Bone {di} ({bone.Name}):");
                    LogFile.WriteVerbose($"[SKEL-DIAG]   BindPose.Trans:       ({bp.Translation.X:F2},{bp.Translation.Y:F2},{bp.Translation.Z:F2})");
                    LogFile.WriteVerbose($"[SKEL-DIAG]   CurrentTransform.Trans: ({ct.Translation.X:F2},{ct.Translation.Y:F2},{ct.Translation.Z:F2})");
                    LogFile.WriteVerbose($"[SKEL-DIAG]   GetSkinMatrix.Trans:   ({skinM.Translation.X:F2},{skinM.Translation.Y:F2},{skinM.Translation.Z:F2})");
                    // Compares the bind pose with the current transform through object.Equals, so
                    // any change to the matrix counts as animated.
                    bool animApplied = !object.Equals(bp, ct);
                    LogFile.WriteVerbose($"[SKEL-DIAG]   Animation applied? {animApplied}");

                    // World position with vs without InitialMatrix
                    var boneWorldWith = (initMatrix * skinM * world).Translation;
                    // Both world positions are logged so that the effect of the initial matrix on
                    // the drawn joints can be compared.
                    var boneWorldW_O = (skinM * world).Translation;
                    LogFile.WriteVerbose($"[SKEL-DIAG]   WorldPos WITH InitialMatrix:    ({boneWorldWith.X:F2},{boneWorldWith.Y:F2},{boneWorldWith.Z:F2})");
                    LogFile.WriteVerbose($"[SKEL-DIAG]   WorldPos WITHOUT InitialMatrix: ({boneWorldW_O.X:F2},{boneWorldW_O.Y:F2},{boneWorldW_O.Z:F2})");
                }
            }
        }

        if (SkeletonDrawMode == 0 || SkeletonDrawMode == 2)
        {
            // Mode 0 or both: draw with InitialMatrix
            DrawSkeletonInternal(animator, world, initMatrix, boneColor, jointColor);
        }

        if (SkeletonDrawMode == 1 || SkeletonDrawMode == 2)
        {
            // Mode 1 or both: draw WITHOUT InitialMatrix (other color to compare)
            var altBoneColor = SkeletonDrawMode == 2 ? Color.Cyan : boneColor;
            // In mode 2 the second skeleton uses cyan bones and magenta joints so the two overlays
            // can be told apart.
            var altJointColor = SkeletonDrawMode == 2 ? Color.Magenta : jointColor;
            DrawSkeletonInternal(animator, world, Matrix.Identity, altBoneColor, altJointColor);
        }
    }

    private void DrawSkeletonInternal(SkeletonAnimator animator, Matrix world, Matrix initMatrix, Color boneColor, Color jointColor)
    {
        var skeleton = animator.Skeleton;
        // Capped at MaxBones, so bones past 128 are never drawn.
        int maxBones = Math.Min(skeleton.Bones.Count, MaxBones);

        for (int bi = 0; bi < maxBones; bi++)
        {
            var bone = skeleton.Bones[bi];
            var skinMatrix = animator.GetSkinMatrix(bi);
            // The translation of initial × skin × world is where the bone's origin lands in world
            // space; a 2-unit cross marks it.
            var combinedMatrix = initMatrix * skinMatrix * world;

            var position = combinedMatrix.Translation;
            DrawDebugCross(position, 2f, jointColor);

            // Lines are drawn only to parents inside the drawn range; root bones, with a negative
            // parent, get just a cross.
            if (bone.ParentIndex >= 0 && bone.ParentIndex < maxBones)
            {
                var parentSkinMatrix = animator.GetSkinMatrix(bone.ParentIndex);
                var parentCombined = initMatrix * parentSkinMatrix * world;
                var parentPosition = parentCombined.Translation;

                DrawDebugLine(parentPosition, position, boneColor);
            }
        }
    }

    /// <summary>
    /// Depth testing is off so the line stays visible through the mesh; a new effect is created and
    /// disposed on each call and the previous depth state is put back.
    /// </summary>
    private void DrawDebugLine(Vector3 start, Vector3 end, Color color)
    {
        var vertices = new[]
        {
            new VertexPositionColor(start, color),
            new VertexPositionColor(end, color)
        };

        var oldDepthStencil = _graphicsDevice.DepthStencilState;

        _graphicsDevice.DepthStencilState = DepthStencilState.None;

        var debugEffect = new BasicEffect(_graphicsDevice)
        {
            VertexColorEnabled = true,
            View = _view,
            Projection = _projection,
            World = Matrix.Identity
        };

        foreach (var pass in debugEffect.CurrentTechnique.Passes)
        {
            pass.Apply();
            _graphicsDevice.DrawUserPrimitives(PrimitiveType.LineList, vertices, 0, 1);
        }

        _graphicsDevice.DepthStencilState = oldDepthStencil;
        debugEffect.Dispose();
    }

    public void DrawDebugMarker(Vector3 position, float size, Color color)
    {
        DrawDebugCross(position, size, color);
    }

    /// <summary>
    /// Three axis-aligned lines through the point, each 2 × size long, drawn on top of everything
    /// like DrawDebugLine.
    /// </summary>
    private void DrawDebugCross(Vector3 position, float size, Color color)
    {
        var vertices = new[]
        {
            new VertexPositionColor(position + new Vector3(-size, 0, 0), color),
            new VertexPositionColor(position + new Vector3(size, 0, 0), color),
            new VertexPositionColor(position + new Vector3(0, -size, 0), color),
            new VertexPositionColor(position + new Vector3(0, size, 0), color),
            new VertexPositionColor(position + new Vector3(0, 0, -size), color),
            new VertexPositionColor(position + new Vector3(0, 0, size), color)
        };

        var oldDepthStencil = _graphicsDevice.DepthStencilState;
        _graphicsDevice.DepthStencilState = DepthStencilState.None;

        var debugEffect = new BasicEffect(_graphicsDevice)
        {
            VertexColorEnabled = true,
            View = _view,
            Projection = _projection,
            World = Matrix.Identity
        };

        foreach (var pass in debugEffect.CurrentTechnique.Passes)
        {
            pass.Apply();
            // Three primitives from six vertices: one line each along X, Y and Z.
            _graphicsDevice.DrawUserPrimitives(PrimitiveType.LineList, vertices, 0, 3);
        }

        _graphicsDevice.DepthStencilState = oldDepthStencil;
        debugEffect.Dispose();
    }

    /// <summary>
    /// Releases the GPU resources this renderer creates or holds: sub-effects, samplers, vertex
    /// buffers and the loaded shader.
    /// </summary>
    public void Dispose()
    {
        _modernSkin8.Dispose();
        _hairGpu.Dispose();
        _cacheGpu.Dispose();
        _basicEffect?.Dispose();
        _compactHairSampler?.Dispose();
        _compactHairSampler = null;
        foreach (var sampler in _materialSamplers.Values)
            sampler.Dispose();
        _materialSamplers.Clear();
        _litMaskBuffers[0]?.Dispose();
        _litMaskBuffers[1]?.Dispose();
        _dynamicVertexBuffers[0]?.Dispose();
        _dynamicVertexBuffers[1]?.Dispose();
        _staticVertexBuffer?.Dispose();
        _gpuSkinnedVertexBuffer?.Dispose();
        _skinnedEffect?.Dispose();
    }
}
