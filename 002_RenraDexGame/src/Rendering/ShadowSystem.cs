namespace RenraDex.Game.Rendering;

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Classic-style hard cast shadows. A shadow is the model *silhouette* flattened onto the
/// ground plane along the sun direction and blended as a dark translucent layer.
/// The sun direction is computed from azimuth + elevation (degrees).
/// A stencil test keeps overlapping shadow silhouettes from darkening a pixel twice.
/// </summary>
public class ShadowSystem
{
    private readonly GraphicsDevice _graphicsDevice;
    private PreparedBasicEffect _shadowEffect;
    /// <summary>GPU skinning effect for eligible shadow meshes.</summary>
    private readonly ModernSkin8Effect _modernSkin8;

    /// <summary>GPU deformer for hair pose frames.</summary>
    private readonly RenraDex.Game.Rendering.Hair.HairGpuEffect _hairGpu;

    /// <summary>GPU shadows for cached-vertex meshes.</summary>
    private readonly CacheGpuEffect _cacheGpu;

    // Shadows project flat onto Y=0.
    private const float GroundPlaneY = 0f;

    // Cached shadow vertex buffer — no longer allocated every frame (fixes GC pressure)
    private VertexPositionNormalTexture[]? _shadowVertices;
    private VertexBuffer? _shadowVertexBuffer;

    // Stencil-based overlap suppression: prevents overlapping shadow silhouettes
    private DepthStencilState? _shadowStencilState;

    /// <summary>GPU cached-vertex shadow diagnostics.</summary>
    public long CachedVertexGpuDrawCalls => _cacheGpu.DrawCalls;
    public long CachedVertexGpuVertices => _cacheGpu.VertexCount;
    /// <summary>Last cached-vertex GPU failure.</summary>
    public string CachedVertexGpuFailure => _cacheGpu.Failure;

    /// <summary>GPU hair-frame shadow diagnostics.</summary>
    public long CachedHairGpuDrawCalls => _hairGpu.DrawCalls;
    public long CachedHairGpuVertices => _hairGpu.VertexCount;
    public string? CachedHairGpuFailure => _hairGpu.Failure;

    /// <summary>Successful GPU skinning draws for shadows.</summary>
    public long ModernGpuSkinningDrawCalls => _modernSkin8.DrawCalls;
    /// <summary>Vertices skinned on the GPU.</summary>
    public long ModernGpuSkinningVertices => _modernSkin8.VertexCount;
    /// <summary>Last GPU skinning failure.</summary>
    public string? ModernGpuSkinningFailure => _modernSkin8.Failure;
    /// <summary>Vertices of full-skinning meshes skinned on the CPU.</summary>
    public long ModernCpuSkinningVertices { get; private set; }
    /// <summary>Dynamic SetData calls required for those shadow vertices.</summary>
    public long ModernCpuSkinningUploads { get; private set; }
    /// <summary>Bytes uploaded for those vertices.</summary>
    public long ModernCpuSkinningUploadBytes { get; private set; }

    // Sun direction — where light comes from.
    private Vector3 _sunDirection = Vector3.Normalize(new Vector3(-1f, -2f, -1f));
    private Color _shadowColor = new Color(0, 0, 0, 80);  // Black, ~30% alpha
    private float _shadowOpacity = 0.3f;
    private bool _enabled = true;
    private float _entityAlphaMultiplier = 1f; // Applied to all entity shadow draws
    private Vector3 _groundNormal = Vector3.Up; // Ground at Y=0

    /// <summary>
    /// Entity shadow opacity multiplier (0.0 = invisible, 1.0 = full brightness).
    /// </summary>
    public void SetEntityAlphaMultiplier(float multiplier)
    {
        // Clamped so shadow alpha stays within [0, opacity].
        _entityAlphaMultiplier = MathHelper.Clamp(multiplier, 0f, 1f);
    }

    /// <summary>Reset alpha multiplier to 1.0 (full brightness).</summary>
    public void ResetEntityAlphaMultiplier()
    {
        _entityAlphaMultiplier = 1f;
    }

    // Cached shadow projection matrix — avoids recomputation every frame.
    private Matrix _shadowProjection = Matrix.Identity;
    private bool _projectionDirty = true;

    // Reusable bone-matrix buffer — avoids per-mesh heap allocation in skinned shadows.
    private Matrix[] _boneMatrixBuffer = Array.Empty<Matrix>();

    public ShadowSystem(GraphicsDevice graphicsDevice)
    {
        _graphicsDevice = graphicsDevice;

        // Set up BasicEffect for shadow rendering — no textures, black semi-transparent
        _shadowEffect = new PreparedBasicEffect(graphicsDevice)
        {
            TextureEnabled = false,
            VertexColorEnabled = false,
            LightingEnabled = false,
            FogEnabled = false
        };
        _modernSkin8 = new ModernSkin8Effect(graphicsDevice, _shadowEffect);
        _hairGpu = new RenraDex.Game.Rendering.Hair.HairGpuEffect(graphicsDevice, _shadowEffect, alpha: null);
        _cacheGpu = new CacheGpuEffect(graphicsDevice, _shadowEffect, alpha: null);
        // Stencil configuration for overlap suppression.
        // Stencil test = Equal against ref 0: a pixel already marked by an earlier shadow
        //   is skipped for all subsequent shadows.
        // StencilPass = IncrementSaturation: mark pixel as consumed on success.
        // Depth is tested (LessEqual) but not written.
        _shadowStencilState = new DepthStencilState
        {
            DepthBufferEnable = true,
            DepthBufferWriteEnable = false,
            DepthBufferFunction = CompareFunction.LessEqual,
            StencilEnable = true,
            StencilFunction = CompareFunction.Equal,
            ReferenceStencil = 0,                 // match pixels not yet written
            StencilPass = StencilOperation.IncrementSaturation,  // mark after drawing
            StencilFail = StencilOperation.Keep,       // leave already-marked pixels untouched
            StencilDepthBufferFail = StencilOperation.Keep,
            TwoSidedStencilMode = false
        };

        // Precompute initial shadow projection matrix
        UpdateShadowProjection();
    }

    /// <summary>
    /// Direction the light travels (normalized on set). Changing it marks the shadow
    /// projection for recomputation.
    /// </summary>
    public Vector3 SunDirection
    {
        get => _sunDirection;
        set
        {
            // A zero vector makes Normalize return NaN, and the projection built from it would be
            // NaN too.
            _sunDirection = Vector3.Normalize(value);
            _projectionDirty = true;
        }
    }

    /// <summary>Shadow color: default black with alpha 80 (~30% opacity).</summary>
    public Color ShadowColor
    {
        get => _shadowColor;
        set => _shadowColor = value;
    }

    /// <summary>Shadow opacity (clamped to [0,1], default 0.3); overwritten by <see cref="UpdateForTimeOfDay"/>.</summary>
    public float ShadowOpacity
    {
        get => _shadowOpacity;
        set => _shadowOpacity = MathHelper.Clamp(value, 0f, 1f);
    }

    /// <summary>Angle in degrees between the sun direction and straight down.</summary>
    public float SunAngleDegrees => MathHelper.ToDegrees((float)Math.Acos(
        MathHelper.Clamp(Vector3.Dot(_sunDirection, -Vector3.Up), -1f, 1f)));

    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    private void UpdateShadowProjection()
    {
        // The projection is rebuilt only after the sun direction changes; every draw calls this,
        // so it must stay cheap when clean.
        if (!_projectionDirty) return;

        // Planar projection onto Y=0 along the sun direction. A sun at or above the
        // horizon casts no usable shadow, so the projection falls back to identity.
        var sun = _sunDirection;
        // With the sun near the horizon 1/sun.Y grows without bound and shadows stretch toward
        // infinity, so anything above -0.01 leaves geometry unflattened instead.
        if (sun.Y >= -0.01f)
        {
            _shadowProjection = Matrix.Identity;
            _projectionDirty = false;
            return;
        }

        // sun.Y is below -0.01 here, so the divide is bounded; zx and zz are how far X and Z move
        // per unit of height. Example: sun (-0.41, -0.82, -0.41) gives zx = zz = -0.5, so a point
        // 2 units up lands 1 unit toward -X and -Z.
        var invY = 1f / sun.Y;
        var zx = -sun.X * invY;
        var zz = -sun.Z * invY;
        // Row-vector form: the Y row carries height into the X/Z offsets and its zero Y column
        // flattens every point to Y=0, while X, Z and translation pass through unchanged.
        _shadowProjection = new Matrix(
            1f, 0f, 0f, 0f,
            zx, 0f, zz, 0f,
            0f, 0f, 1f, 0f,
            0f, 0f, 0f, 1f);
        _projectionDirty = false;
    }

    /// <summary>
    /// Gets the shadow world matrix: caller world × shadow projection.
    /// Projection is recomputed only when sun direction changes.
    /// </summary>
    public Matrix GetShadowWorldMatrix(Matrix entityWorld)
    {
        UpdateShadowProjection();
        // Entity world is applied first, then the flattening, so the shadow follows the entity's
        // full placement before it is pressed onto the ground.
        return entityWorld * _shadowProjection;
    }

    /// <summary>
    /// Configures the GraphicsDevice for shadow rendering: sets view/projection and the
    /// shadow color, clears the stencil (unless skipped), and switches to AlphaBlend,
    /// the overlap-suppressing stencil state and no culling.
    /// </summary>
    public void BeginShadowPass(Matrix view, Matrix projection, bool skipStencilClear = false)
    {
        if (!_enabled) return;

        _shadowEffect.View = view;
        _shadowEffect.Projection = projection;
        // These values are overwritten by every shadow draw call, which applies the entity
        // multiplier too.
        _shadowEffect.DiffuseColor = new Vector3(
            (_shadowColor.R / 255f) * _shadowOpacity,
            (_shadowColor.G / 255f) * _shadowOpacity,
            (_shadowColor.B / 255f) * _shadowOpacity);
        _shadowEffect.Alpha = _shadowOpacity;

        // Clear stencil buffer at the start of the shadow pass to prevent overlapping shadows.
        // skipStencilClear: reuse the stencil buffer already partially consumed.
        if (!skipStencilClear)
            _graphicsDevice.Clear(ClearOptions.Stencil, Color.Black, 0, 0);

        // AlphaBlend with DiffuseColor = shadowColor * alpha darkens the backbuffer
        // proportionally to alpha with a black shadow color.
        _graphicsDevice.BlendState = BlendState.AlphaBlend;
        // Without this state, overlapping shadows would blend over one another and darken twice.
        _graphicsDevice.DepthStencilState = _shadowStencilState!;
        // Flattened triangles may wind either way after projection, so culling could drop half the
        // silhouette.
        _graphicsDevice.RasterizerState = RasterizerState.CullNone; // Shadows are flat, cull disabled
    }

    /// <summary>
    /// Restores standard render states after shadow pass.
    /// </summary>
    public void EndShadowPass()
    {
        // These are fixed defaults, not the states that were set before the shadow pass.
        _graphicsDevice.BlendState = BlendState.Opaque;
        _graphicsDevice.DepthStencilState = DepthStencilState.Default;
        _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
    }

    /// <summary>
    /// Renders the model's silhouette flattened onto the ground plane as a hard shadow,
    /// using a caller-supplied vertex buffer that holds all meshes' vertices back to back.
    /// </summary>
    public void DrawCachedModelShadow(VertexBuffer cachedShadowVB, LoadedModel model, Matrix entityWorld)
    {
        if (!_enabled || model == null) return;

        UpdateShadowProjection();

        // Shadow world matrix — cached in _shadowProjection, only recomputed when sun changes
        var shadowWorld = GetShadowWorldMatrix(entityWorld);

        // Lift slightly above the ground plane.
        shadowWorld.M42 += 0.1f;

        _shadowEffect.World = shadowWorld;
        // Per-draw alpha is the global opacity scaled by the entity multiplier; example: 0.3 × 0.5
        // gives 0.15.
        var alpha = _shadowOpacity * _entityAlphaMultiplier;
        // The color is premultiplied by alpha to match AlphaBlend, which expects premultiplied
        // source color.
        _shadowEffect.DiffuseColor = new Vector3(
            (_shadowColor.R / 255f) * alpha,
            (_shadowColor.G / 255f) * alpha,
            (_shadowColor.B / 255f) * alpha);
        _shadowEffect.Alpha = alpha;

        _graphicsDevice.SetVertexBuffer(cachedShadowVB);
        // Draw each mesh at its own vertex offset so meshes do not overlap in the same vertex range.
        int vertexOffset = 0;
        foreach (var mesh in model.Meshes)
        {
            if (mesh.PrimitiveCount <= 0 || mesh.SourceVertices == null) continue;
            foreach (var p in _shadowEffect.CurrentTechnique.Passes)
            {
                p.Apply();
                if (mesh.IndexBuffer != null)
                {
                    _graphicsDevice.Indices = mesh.IndexBuffer;
                    _graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, vertexOffset, 0, mesh.PrimitiveCount);
                }
                else
                {
                    _graphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, vertexOffset, mesh.PrimitiveCount);
                }
            }
            // The offset advances for every mesh that has source vertices, including ones skipped
            // for having no primitives, so it stays in step with how the shared buffer is packed;
            // meshes without source vertices are assumed not to be in the buffer.
            vertexOffset += mesh.SourceVertices.Length;
        }
    }

    /// <summary>
    /// Renders the model's silhouette flattened onto the ground plane as a hard shadow.
    /// </summary>
    /// <param name="model">The loaded entity model.</param>
    /// <param name="entityWorld">The entity's world matrix.</param>
    /// <param name="meshesOverride">
    /// Optional mesh list; when non-null its entries are drawn instead of model.Meshes.
    /// </param>
    public void DrawModelShadow(
        LoadedModel model, Matrix entityWorld, IReadOnlyList<LoadedMesh>? meshesOverride = null)
        => DrawModelShadow(model, entityWorld, meshesOverride, rigidFrames: null);

    /// <summary>
    /// Rigid meshes with cached GPU hair frames cast their shadow from that frame.
    /// </summary>
    internal void DrawModelShadow(
        LoadedModel model,
        Matrix entityWorld,
        IReadOnlyList<LoadedMesh>? meshesOverride,
        IReadOnlyDictionary<LoadedMesh, RenraDex.Game.Rendering.Hair.HairGpuFrame>? rigidFrames)
    {
        if (!_enabled || model == null) return;

        UpdateShadowProjection();

        var shadowWorld = GetShadowWorldMatrix(entityWorld);
        shadowWorld.M42 += 0.1f;
        _shadowEffect.World = shadowWorld;
        var alpha = _shadowOpacity * _entityAlphaMultiplier;
        _shadowEffect.DiffuseColor = new Vector3(
            (_shadowColor.R / 255f) * alpha,
            (_shadowColor.G / 255f) * alpha,
            (_shadowColor.B / 255f) * alpha);
        _shadowEffect.Alpha = alpha;

        foreach (var mesh in meshesOverride ?? model.Meshes)
        {
            if (mesh.PrimitiveCount <= 0) continue;
            // Only a GPU hair frame draw that succeeds skips the mesh; a missing frame or a failed
            // draw falls back to the CPU paths below.
            if (rigidFrames != null && rigidFrames.TryGetValue(mesh, out var gpuFrame)
                && _hairGpu.TryDrawFrame(mesh, gpuFrame, false, false,
                    Vector4.Zero, new Vector4(1f, 1f, 0f, 0f), default, default, default, default, default))
            {
                continue;
            }

            // The rigid path beats the mesh's own vertex buffer whenever source vertices exist;
            // the vertex buffer is drawn only without them.
            if (mesh.SourceVertices != null && mesh.SourceVertices.Length != 0)
            {
                // Rigid path: initial matrix only.
                var vertexCount = mesh.SourceVertices.Length;
                EnsureShadowVertexBuffer(vertexCount);
                var initial = mesh.InitialMatrix;
                for (var v = 0; v < vertexCount; v++)
                {
                    var pos = Vector3.Transform(mesh.SourceVertices[v].Position, initial);
                    _shadowVertices![v] = new VertexPositionNormalTexture(pos, Vector3.Up, Vector2.Zero);
                }

                // The buffer is shared by all meshes and overwritten for each one; only the first
                // vertexCount entries are uploaded and drawn.
                _shadowVertexBuffer!.SetData(_shadowVertices!, 0, vertexCount);

                foreach (var pass in _shadowEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _graphicsDevice.SetVertexBuffer(_shadowVertexBuffer);
                    if (mesh.IndexBuffer != null)
                    {
                        _graphicsDevice.Indices = mesh.IndexBuffer;
                        _graphicsDevice.DrawIndexedPrimitives(
                            PrimitiveType.TriangleList, 0, 0, mesh.PrimitiveCount);
                    }
                    else
                    {
                        _graphicsDevice.DrawPrimitives(
                            PrimitiveType.TriangleList, 0, mesh.PrimitiveCount);
                    }
                }
                continue;
            }

            if (mesh.VertexBuffer != null)
            {
                foreach (var pass in _shadowEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _graphicsDevice.SetVertexBuffer(mesh.VertexBuffer);
                    // This path ignores any index buffer and draws the vertex buffer as a plain
                    // triangle list.
                    _graphicsDevice.DrawPrimitives(
                        PrimitiveType.TriangleList, 0, mesh.PrimitiveCount);
                }
            }
        }
    }

    /// <summary>Uses the same skeletal pose as visible moving characters.</summary>
    public void DrawSkinnedModelShadow(LoadedModel model, Matrix entityWorld, SkeletonAnimator? animator, bool negateX = true, IReadOnlyList<LoadedMesh>? meshesOverride = null)
    {
        if (!_enabled || model == null) return;

        // The vertex cache is applied before any mesh is drawn, so the lookups below see this
        // frame's pose.
        model.ApplyVertexCache(animator);

        UpdateShadowProjection();

        var shadowWorld = GetShadowWorldMatrix(entityWorld);
        shadowWorld.M42 += 0.1f;
        _shadowEffect.World = shadowWorld;
        var alpha = _shadowOpacity * _entityAlphaMultiplier;
        _shadowEffect.DiffuseColor = new Vector3(
            (_shadowColor.R / 255f) * alpha,
            (_shadowColor.G / 255f) * alpha,
            (_shadowColor.B / 255f) * alpha);
        _shadowEffect.Alpha = alpha;

        foreach (var mesh in meshesOverride ?? model.Meshes)
        {
            if (mesh.SourceVertices == null || mesh.SourceVertices.Length == 0 || mesh.PrimitiveCount <= 0)
                continue;

            // Pose geometry is looked up only with an animator and skinning on; otherwise every
            // GPU path below is skipped.
            var modernGeometry = animator != null && !SkinnedModelRenderer.DisableSkinning
                && ModernPoseGeometryScope.TryGet(mesh, animator, out var posedGeometry)
                ? posedGeometry
                : null;

            var modernCache = modernGeometry?.CacheFrame;
            if (modernCache != null)
            {
                if (mesh.CachedVertexGpu is { } cacheGeometry
                    && _cacheGpu.TryDraw(mesh, cacheGeometry, modernCache,
                        false, false,
                        Vector4.Zero, new Vector4(1f, 1f, 0f, 0f), default, default, default, default, default))
                    continue;
                // The GPU cache draw failed, so CPU cache data is prepared; the mesh then falls
                // through to the later paths rather than being skipped.
                modernGeometry!.EnsureCacheCpu(mesh, animator);
            }

            if (modernGeometry?.HairFrame != null)
            {
                if (_hairGpu.TryDraw(mesh, modernGeometry, false, false,
                        Vector4.Zero, new Vector4(1f, 1f, 0f, 0f), default, default, default, default, default))
                    continue;
                // Same as the cache case: a failed GPU hair draw prepares CPU data and drops
                // through.
                modernGeometry.EnsureHairCpu(mesh, animator);
            }

            if (animator is null
                || SkinnedModelRenderer.DisableSkinning
                || !ModernPoseGeometryScope.TryGet(mesh, animator, out var skinnedGeometry)
                || !_modernSkin8.TryDraw(mesh, skinnedGeometry, Vector4.Zero,
                    new Vector4(1f, 1f, 0f, 0f)))
            {
                // When GPU skinning fails but the pose scope already holds a current GPU buffer
                // for this mesh, that buffer is drawn rather than skinning again on the CPU.
                if (animator != null && !SkinnedModelRenderer.DisableSkinning
                    && ModernPoseGeometryScope.TryGet(mesh, animator, out var existing)
                    && existing.HasCurrentGpuBuffer)
                {
                    foreach (var p in _shadowEffect.CurrentTechnique.Passes)
                    {
                        p.Apply();
                        _graphicsDevice.SetVertexBuffer(existing.Buffer);
                        if (mesh.IndexBuffer != null)
                        {
                            _graphicsDevice.Indices = mesh.IndexBuffer;
                            _graphicsDevice.DrawIndexedPrimitives(
                                PrimitiveType.TriangleList, 0, 0, mesh.PrimitiveCount);
                        }
                        else
                        {
                            _graphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, mesh.PrimitiveCount);
                        }
                    }
                    continue;
                }

                var vcount = mesh.SourceVertices.Length;
                EnsureShadowVertexBuffer(vcount);
                var initial = mesh.InitialMatrix;

                if (animator != null && !SkinnedModelRenderer.DisableSkinning)
                {
                    // Skinned CPU path — reuse bone matrix buffer
                    // : skinned matrix = initialMatrix × SkinBoneMatrix[bi] × BoneMatrices[bi].
                    var boneCount = animator.BoneCount;
                    // The buffer only grows; it is sliced to boneCount, so leftover entries from a
                    // larger skeleton are never read by the single-bone path.
                    if (_boneMatrixBuffer.Length < boneCount)
                    {
                        _boneMatrixBuffer = new Matrix[boneCount];
                    }
                    var bonePalette = _boneMatrixBuffer.AsSpan(0, boneCount);
                    for (int b = 0; b < boneCount; b++)
                    {
                        var skinMatrix = animator.GetSkinMatrix(b);
                        // Meshes with fewer base matrices than the skeleton has bones use identity
                        // for the missing ones.
                        var boneMatrix = b < mesh.BoneBaseMatrices.Count
                            ? mesh.BoneBaseMatrices[b]
                            : Matrix.Identity;
                        bonePalette[b] = initial * skinMatrix * boneMatrix;
                    }
                    if (mesh.UseFullSkinning) ModernCpuSkinningVertices += vcount;
                    for (int v = 0; v < vcount; v++)
                    {
                        var src = mesh.SourceVertices[v];
                        Vector3 skinnedPos;
                        if (mesh.UseFullSkinning)
                        {
                            Vector3 _nrm;
                            // The full deformer gets the whole buffer, not the slice, so it can
                            // see stale entries past boneCount from an earlier, larger skeleton.
                            ModernMeshDeformation.DeformVertex(mesh, v, _boneMatrixBuffer, out skinnedPos, out _nrm);
                        }
                        else
                        {
                            // Only one bone is used per vertex: the first with a positive weight,
                            // else bone 0; it is a hard rigid binding, not a blend.
                            int boneIdx = src.BoneWeight1 > 0f ? (int)src.BoneIndex1 : src.BoneWeight2 > 0f ? (int)src.BoneIndex2 : 0;
                            // Bad indices from the source data fall back to bone 0 rather than
                            // reading past the palette.
                            if (boneIdx < 0 || boneIdx >= boneCount) boneIdx = 0;
                            skinnedPos = Vector3.Transform(src.Position, bonePalette[boneIdx]);
                        }
                        // Only single-bone and rigid results are mirrored; the full-skinning
                        // deformer output is used as is.
                        if (negateX && !mesh.UseFullSkinning)
                        {
                            skinnedPos.X = -skinnedPos.X;
                        }
                        _shadowVertices![v] = new VertexPositionNormalTexture(skinnedPos, Vector3.Up, Vector2.Zero);
                    }
                }
                else
                {
                    // Fallback: no skeleton — use initial only (no skinning)
                    for (int v = 0; v < vcount; v++)
                    {
                        var src = mesh.SourceVertices[v];
                        var pos = Vector3.Transform(src.Position, initial);
                        if (negateX && !mesh.UseFullSkinning) pos.X = -pos.X;
                        _shadowVertices![v] = new VertexPositionNormalTexture(pos, Vector3.Up, Vector2.Zero);
                    }
                }

                // A single dynamic upload per mesh is counted for full-skinning meshes only, so
                // the CPU-skinning counters match the vertices tallied above.
                _shadowVertexBuffer!.SetData(_shadowVertices!, 0, vcount);
                if (mesh.UseFullSkinning)
                {
                    ModernCpuSkinningUploads++;
                    // Example: 1000 vertices at 32 bytes per vertex (position 12, normal 12,
                    // texture 8) adds 32000 bytes.
                    ModernCpuSkinningUploadBytes +=
                        (long)vcount * VertexPositionNormalTexture.VertexDeclaration.VertexStride;
                }

                foreach (var pass in _shadowEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _graphicsDevice.SetVertexBuffer(_shadowVertexBuffer);
                    if (mesh.IndexBuffer != null)
                    {
                        _graphicsDevice.Indices = mesh.IndexBuffer;
                        _graphicsDevice.DrawIndexedPrimitives(
                            PrimitiveType.TriangleList, 0, 0, mesh.PrimitiveCount);
                    }
                    else
                    {
                        _graphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, mesh.PrimitiveCount);
                    }
                }
            }
        }
    }

    private void EnsureShadowVertexBuffer(int vertexCount)
    {
        // Both arrays only grow, so the largest mesh seen sets their size and smaller meshes reuse
        // them.
        if (_shadowVertices == null || _shadowVertices.Length < vertexCount)
        {
            _shadowVertices = new VertexPositionNormalTexture[vertexCount];
        }
        if (_shadowVertexBuffer == null || _shadowVertexBuffer.VertexCount < vertexCount)
        {
            // The old GPU buffer is released before the larger one replaces it.
            _shadowVertexBuffer?.Dispose();
            _shadowVertexBuffer = new VertexBuffer(
                _graphicsDevice, typeof(VertexPositionNormalTexture), vertexCount, BufferUsage.WriteOnly);
        }
    }

    /// <summary>
    /// Sun angle and shadow-opacity preset per time-of-day phase.
    /// Format: (azimuthDeg, elevationDeg, opacity).
    ///   Sunrise: low sun NE, stronger shadows
    ///   Day:     high sun overhead, crisp short shadows
    ///   Dusk:    low sun, long shadows
    ///   Night:   high moonlight, soft short shadows
    /// </summary>
    public readonly struct ShadowPreset
    {
        public readonly float Azimuth;
        public readonly float Elevation;
        public readonly float Opacity;
        public ShadowPreset(float azimuth, float elevation, float opacity)
        { Azimuth = azimuth; Elevation = elevation; Opacity = opacity; }
    }

    private static readonly ShadowPreset SunrisePreset = new(325f, 50f, 0.40f); // NE sun, dawn
    private static readonly ShadowPreset DayPreset = new(0f, 75f, 0.25f);       // overhead
    private static readonly ShadowPreset DuskPreset = new(45f, 50f, 0.40f);     // sunset
    private static readonly ShadowPreset NightPreset = new(120f, 65f, 0.15f);   // moonlight

    private float _currentAzimuth;
    /// <summary>Current sun azimuth in degrees (debug accessor).</summary>
    public float CurrentAzimuth => _currentAzimuth;
    private float _currentElevation = 75f;
    /// <summary>Current sun elevation in degrees (debug accessor).</summary>
    public float CurrentElevation => _currentElevation;

    // Target opacity for lerp
    private float _currentOpacityTarget = DayPreset.Opacity;

    /// <summary>
    /// Updates sun angle and shadow opacity for the current time-of-day phase.
    /// timeOfDay: 0=sunrise, 1=day, 2=dusk, 3=night; progressInPhase is clamped to [0,1].
    /// </summary>
    public void UpdateForTimeOfDay(int timeOfDay, float progressInPhase)
    {
        // Progress is clamped so a phase never goes past its end preset.
        progressInPhase = MathHelper.Clamp(progressInPhase, 0f, 1f);

        ShadowPreset from, to;
        switch (timeOfDay)
        {
            case 0: // Sunrise
                from = SunrisePreset; to = DayPreset;
                break;
            case 1: // Day
                from = DayPreset; to = DuskPreset;
                break;
            case 2: // Dusk
                from = DuskPreset; to = NightPreset;
                break;
            case 3: // Night
                // Night blends back to the sunrise preset so the cycle closes without a jump.
                from = NightPreset; to = SunrisePreset;
                break;
            // An unknown phase is treated like day.
            default:
                from = DayPreset; to = DuskPreset;
                break;
        }

        var azimuth = LerpAngle(from.Azimuth, to.Azimuth, progressInPhase);
        var elevation = MathHelper.Lerp(from.Elevation, to.Elevation, progressInPhase);
        var opacity = MathHelper.Lerp(from.Opacity, to.Opacity, progressInPhase);

        _currentAzimuth = azimuth;
        _currentElevation = elevation;
        _currentOpacityTarget = opacity;

        SetSunAngle(azimuth, elevation);
        // Opacity is set straight, so any value set through ShadowOpacity is lost at the next
        // update.
        _shadowOpacity = opacity;
    }

    /// <summary>Lerp between two angles handling 360° wraparound.</summary>
    private static float LerpAngle(float from, float to, float t)
    {
        // Both angles are first brought into [0,360) so the difference is measured on one circle.
        from = ((from % 360f) + 360f) % 360f;
        to = ((to % 360f) + 360f) % 360f;
        var diff = to - from;
        // The shorter way round is taken; example: 325° to 0° gives diff 35, not -325, so sunrise
        // swings 35° through north.
        if (diff > 180f) diff -= 360f;
        else if (diff < -180f) diff += 360f;
        // The result is wrapped back into [0,360); example: 325 + 35 × 0.5 = 342.5.
        return ((from + diff * t) % 360f + 360f) % 360f;
    }

    /// <summary>
    /// Sets sun direction from azimuth + elevation angles (degrees).
    /// Azimuth: rotation around the up axis.
    /// Elevation: how high above the horizon (clamped to 5..89 degrees).
    /// </summary>
    public void SetSunAngle(float azimuthDegrees, float elevationDegrees)
    {
        var az = MathHelper.ToRadians(azimuthDegrees);
        // Clamping to 5..89 keeps sun.Y at or below -sin 5° ≈ -0.087, so the projection never hits
        // its horizon fallback, and never quite straight down.
        var el = MathHelper.ToRadians(MathHelper.Clamp(elevationDegrees, 5f, 89f));
        var cosEl = (float)Math.Cos(el);
        var sinEl = (float)Math.Sin(el);
        var cosAz = (float)Math.Cos(az);
        var sinAz = (float)Math.Sin(az);
        // Light travels downward: X=-sin(az)*cos(el), Y=-sin(el), Z=-cos(az)*cos(el).
        _sunDirection = new Vector3(-sinAz * cosEl, -sinEl, -cosAz * cosEl);
        // The vector is already unit length from the sin/cos terms; normalizing only trims
        // rounding error.
        _sunDirection = Vector3.Normalize(_sunDirection);
        _projectionDirty = true;
    }

    /// <summary>Debug info for console output</summary>
    public string GetShadowInfo() =>
        $"Shadow: {(_enabled ? "ON" : "OFF")}, Opacity={_shadowOpacity:P0}, Az={_currentAzimuth:F0}° El={_currentElevation:F0}°";

    /// <summary>
    /// Effects built on the shared shadow effect are disposed before it.
    /// </summary>
    public void Dispose()
    {
        _modernSkin8.Dispose();
        _hairGpu.Dispose();
        _cacheGpu.Dispose();
        _shadowEffect?.Dispose();
        _shadowVertexBuffer?.Dispose();
        _shadowStencilState?.Dispose();
    }
}
