using System;
using System.Collections.Generic;
using System.Linq;
using RenraDex.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Color = Microsoft.Xna.Framework.Color;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// Weapon trail system that creates smooth blade arc ribbon trails.
    /// Each pair of consecutive trail points is drawn as an independent triangle pair.
    /// Also features visual slash effects for different weapon types.
    /// </summary>
    public class WeaponTrailSystem : IDisposable
    {
        private readonly GraphicsDevice _graphicsDevice;
        private BasicEffect _trailEffect;

        private readonly Dictionary<uint, EntityWeaponTrail> _entityTrails = new();

        private VertexPositionColorTexture[] _trailVertices;
        private short[] _trailIndices;

        private Color _trailColor = new(90, 100, 120);
        private float _trailWidth = 1.0f;
        private float _trailIntensity = 0.5f;

        /// <summary>
        /// Reusable buffer for the points of the trail being drawn.
        /// </summary>
        private readonly List<WeaponTrailPoint> _pointsBuffer = new(16);

        public Color TrailColor { get => _trailColor; set => _trailColor = value; }
        public float TrailWidth { get => _trailWidth; set => _trailWidth = value; }
        public float TrailIntensity { get => _trailIntensity; set => _trailIntensity = value; }

        /// <summary>
        /// 64x4 gradient texture.
        /// Horizontal gradient: bright (left) to transparent (right).
        /// </summary>
        private Texture2D _trailTexture;

        /// <summary>
        /// Motion blur ghost opacity steps.
        /// Ghost 1: 0.4 (most recent), Ghost 4: 0.1 (oldest, most transparent).
        /// </summary>
        private const int GhostCount = 4; // Maximum number of ghosts drawn
        private const float GhostAlphaStep = 0.1f;

        // ===== SLASH EFFECT FIELDS =====
        
        /// <summary>
        /// Vertex array for slash effect geometry.
        /// </summary>
        private VertexPositionColorTexture[] _slashVertices;
        
        /// <summary>
        /// Index array for slash effect geometry.
        /// </summary>
        private short[] _slashIndices;
        
        /// <summary>
        /// Maximum number of slash segments for performance.
        /// </summary>
        private const int MaxSlashSegments = 32;
        
        public WeaponTrailSystem(GraphicsDevice graphicsDevice)
        {
            _graphicsDevice = graphicsDevice;
        }

        public void Initialize()
        {
            _trailEffect = new BasicEffect(_graphicsDevice)
            {
                VertexColorEnabled = true,
                TextureEnabled = false,
                LightingEnabled = false
            };

            // Trail pool: 15 quads
            const int poolSegments = 5; // rows per trail
            const int poolDepth = 3;    // trail history depth
            const int totalQuads = poolSegments * poolDepth;
            // The vertex and index sizes must stay in step with the 15-quad count, because
            // DrawTrail writes one quad per pair of points.
            _trailVertices = new VertexPositionColorTexture[totalQuads * 4];
            _trailIndices = new short[totalQuads * 6];

            for (int i = 0; i < totalQuads; i++)
            {
                int vertIdx = i * 4;
                int indIdx = i * 6;
                _trailIndices[indIdx + 0] = (short)(vertIdx + 0);
                _trailIndices[indIdx + 1] = (short)(vertIdx + 1);
                _trailIndices[indIdx + 2] = (short)(vertIdx + 2);
                _trailIndices[indIdx + 3] = (short)(vertIdx + 2);
                _trailIndices[indIdx + 4] = (short)(vertIdx + 1);
                _trailIndices[indIdx + 5] = (short)(vertIdx + 3);
            }
            
            // Initialize slash effect arrays
            _slashVertices = new VertexPositionColorTexture[MaxSlashSegments * 4];
            // 32 segments use at most 128 vertices, which keeps every index well inside the range
            // of a short.
            _slashIndices = new short[MaxSlashSegments * 6];
            for (int i = 0; i < MaxSlashSegments; i++)
            {
                int vertIdx = i * 4;
                int indIdx = i * 6;
                _slashIndices[indIdx + 0] = (short)(vertIdx + 0);
                _slashIndices[indIdx + 1] = (short)(vertIdx + 1);
                _slashIndices[indIdx + 2] = (short)(vertIdx + 2);
                _slashIndices[indIdx + 3] = (short)(vertIdx + 2);
                _slashIndices[indIdx + 4] = (short)(vertIdx + 1);
                _slashIndices[indIdx + 5] = (short)(vertIdx + 3);
            }

            CreateTrailTexture();
            LogFile.Write("[WeaponTrail] Weapon trail system initialized with slash effects");
        }

        /// <summary>
        /// Creates a 64x4 white texture whose alpha fades from left (opaque) to right (transparent)
        /// and is weighted towards the vertical center.
        /// </summary>
        private void CreateTrailTexture()
        {
            const int w = 64;
            const int h = 4;
            _trailTexture = new Texture2D(_graphicsDevice, w, h);
            Color[] data = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // In this 64-pixel-wide texture, x = 0 gives alpha 1 and x = 63 gives alpha 0.
                    float t = (float)x / (w - 1); // 0=left (bright) -> 1=right (transparent)
                    float alpha = 1.0f - t;
                    // Rows weighted brighter at center
                    float dy = Math.Abs((y - h / 2.0f) / (h / 2.0f));
                    float rowFade = 1.0f - dy * dy;

                    data[y * w + x] = new Color(1f, 1f, 1f, alpha * rowFade);
                }
            }
            _trailTexture.SetData(data);
        }

        // ===== PER-ENTITY TRAIL MANAGEMENT =====

        public EntityWeaponTrail GetOrCreateTrail(uint entityUid)
        {
            if (!_entityTrails.TryGetValue(entityUid, out var trail))
            {
                trail = new EntityWeaponTrail();
                _entityTrails[entityUid] = trail;
            }
            return trail;
        }

        public void SetWeaponInfo(uint entityUid, uint weaponItemId)
        {
            var trail = GetOrCreateTrail(entityUid);
            trail.SetWeaponInfo(weaponItemId);
        }

        public void StartAttackTrail(uint entityUid)
        {
            var trail = GetOrCreateTrail(entityUid);
            trail.StartTrail();
        }

        public void StopAttackTrail(uint entityUid)
        {
            if (_entityTrails.TryGetValue(entityUid, out var trail))
                trail.StopTrail();
        }

        public void RecordWeaponPosition(uint entityUid, Vector3 tipPosition, Vector3 basePosition, float deltaTime)
        {
            // Points are only recorded between StartAttackTrail and StopAttackTrail. Uids that
            // have no trail are ignored, not created.
            if (_entityTrails.TryGetValue(entityUid, out var trail) && trail.IsActive)
                trail.AddPoint(tipPosition, basePosition, deltaTime);
        }

        // ===== UPDATE & DRAW =====

        public void Update(float deltaTime)
        {
            foreach (var trail in _entityTrails.Values)
                trail.Update(deltaTime);
        }

        public void RemoveTrail(uint entityUid)
        {
            _entityTrails.Remove(entityUid);
        }

        public void ClearAll()
        {
            _entityTrails.Clear();
        }

        public void Draw(Matrix view, Matrix projection)
        {
            // Bail out when Initialize has not run yet, because the effect and the vertex and
            // index pools are only created there.
            if (_trailEffect == null || _trailVertices == null || _trailIndices == null) return;

            // Save GPU state
            BlendState prevBlend = _graphicsDevice.BlendState;
            DepthStencilState prevDS = _graphicsDevice.DepthStencilState;
            RasterizerState prevRS = _graphicsDevice.RasterizerState;

            // Weapon trail uses Additive blending so faded edges
            // stay visible against any background
            _graphicsDevice.BlendState = BlendState.Additive;
            // The trails are tested against scene depth but never write to it, so overlapping
            // translucent ribbons do not hide one another.
            _graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            // Culling is off because a ribbon's winding flips with the swing direction, and it
            // must show from both sides.
            _graphicsDevice.RasterizerState = RasterizerState.CullNone;

            _trailEffect.View = view;
            _trailEffect.Projection = projection;
            _trailEffect.World = Matrix.Identity;

            foreach (var kvp in _entityTrails)
            {
                var trail = kvp.Value;
                // A ribbon needs at least two points to form one quad. A slash is drawn on its own
                // and does not depend on this.
                if (trail.Count >= 2)
                    DrawTrail(trail);
                
                // Draw slash effect if active
                if (trail.HasActiveSlash)
                    DrawSlashEffect(trail);
            }

            // Put the caller's states back in the same order they were saved.
            _graphicsDevice.BlendState = prevBlend;
            _graphicsDevice.DepthStencilState = prevDS;
            _graphicsDevice.RasterizerState = prevRS;
        }

        /// <summary>
        /// Draws a single trail: each pair of consecutive points is drawn
        /// as an independent quad, faded by the points' alpha.
        /// </summary>
        private void DrawTrail(EntityWeaponTrail trail)
        {
            if (_trailEffect == null || _trailVertices == null || _trailIndices == null)
                return;

            // The points are copied into the reused buffer so they can be indexed by position
            // without allocating each frame.
            _pointsBuffer.Clear();
            foreach (var point in trail.GetPoints())
                _pointsBuffer.Add(point);
            var points = _pointsBuffer;
            if (points.Count < 2) return;

            // Number of quads (segment pairs) 
            int numQuads = points.Count - 1;
            // The pool holds 15 quads (5 * 3), so a trail can have at most 16 points here. Each
            // extra point needs four more vertices and six more indices.
            int vertexCount = 0;

            // Weapon quality color for trail tinting
            // Equipped weapons use quality color, otherwise the default trail color
            Color weaponColor = trail.WeaponItemId > 0
                ? trail.QualityColor
                : _trailColor;

            // Quad q joins point q to point q + 1. The alpha of each end comes from that point's
            // own fade, scaled by the trail intensity.
            for (int q = 0; q < numQuads; q++)
            {
                var p1 = points[q];
                var p2 = points[q + 1];

                float alpha1 = p1.Alpha * _trailIntensity;
                float alpha2 = p2.Alpha * _trailIntensity;

                // An alpha of 0.5 at intensity 0.5 gives 0.25, so byte alpha 63. The casts assume
                // the product stays within 0..1.
                Color color1 = new Color(weaponColor.R, weaponColor.G, weaponColor.B, (byte)(alpha1 * 255));
                Color color2 = new Color(weaponColor.R, weaponColor.G, weaponColor.B, (byte)(alpha2 * 255));

                // Quad = 4 vertices: tip1, base1, tip2, base2
                int vi = q * 4;
                _trailVertices[vi + 0] = new VertexPositionColorTexture(
                    p1.TipPosition, color1, new Vector2(0f, 0f));
                _trailVertices[vi + 1] = new VertexPositionColorTexture(
                    p1.BasePosition, color1, new Vector2(0f, 1f));
                _trailVertices[vi + 2] = new VertexPositionColorTexture(
                    p2.TipPosition, color2, new Vector2(1f, 0f));
                _trailVertices[vi + 3] = new VertexPositionColorTexture(
                    p2.BasePosition, color2, new Vector2(1f, 1f));

                vertexCount += 4;
            }

            if (vertexCount < 4) return;

            // Draw the entire ribbon as one mesh
            foreach (var pass in _trailEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // The primitive count is two triangles per quad, so 3 quads draw 6 triangles from
                // 12 vertices.
                _graphicsDevice.DrawUserIndexedPrimitives(
                    PrimitiveType.TriangleList,
                    _trailVertices, 0, vertexCount,
                    _trailIndices, 0, numQuads * 2);
            }
        }

        // =====================================================================
        // SLASH EFFECT METHODS
        // =====================================================================

        /// <summary>
        /// Draws a visual slash effect based on the slash type.
        /// </summary>
        private void DrawSlashEffect(EntityWeaponTrail trail)
        {
            if (_trailEffect == null || _slashVertices == null || _slashIndices == null)
                return;

            float progress = trail.SlashProgress;
            Color baseColor = trail.QualityColor;
            var slashType = trail.SlashType;

            // Calculate alpha based on slash progress (fade out at end)
            float alpha = progress < 0.3f 
                ? (progress / 0.3f) * _trailIntensity  // Fade in
                : (1f - (progress - 0.3f) / 0.7f) * _trailIntensity;  // Fade out

            // This clamp keeps the byte conversion of the alpha in range when the intensity is
            // above 1 or the progress is outside 0..1.
            alpha = Math.Max(0f, Math.Min(1f, alpha));

            // Get weapon tip and base positions
            Vector3 startTip = trail.SlashStartTip;
            Vector3 startBase = trail.SlashStartBase;
            Vector3 endTip = trail.SlashEndTip;
            Vector3 endBase = trail.SlashEndBase;

            // Generate slash geometry based on weapon type
            int segmentCount = GenerateSlashGeometry(
                slashType, startTip, startBase, endTip, endBase, 
                progress, baseColor, alpha
            );

            if (segmentCount < 1) return;

            int vertexCount = segmentCount * 4;

            // Draw the slash effect
            foreach (var pass in _trailEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                _graphicsDevice.DrawUserIndexedPrimitives(
                    PrimitiveType.TriangleList,
                    _slashVertices, 0, vertexCount,
                    _slashIndices, 0, segmentCount * 2);
            }
        }

        /// <summary>
        /// Generates slash geometry based on weapon type.
        /// Each slash type has a unique visual pattern.
        /// Returns the number of segments to draw.
        /// </summary>
        private int GenerateSlashGeometry(
            SlashEffectType slashType,
            Vector3 startTip, Vector3 startBase,
            Vector3 endTip, Vector3 endBase,
            float progress, Color baseColor, float alpha)
        {
            if (_slashVertices == null) return 0;

            // Calculate number of segments based on slash type
            int segmentCount = GetSlashSegmentCount(slashType);
            // Each segment writes four vertices at i * 4, so the count must never exceed the pool
            // size.
            if (segmentCount > MaxSlashSegments)
                segmentCount = MaxSlashSegments;

            // Generate individual segments along the slash path
            for (int i = 0; i < segmentCount; i++)
            {
                float t = (float)i / segmentCount;
                float nextT = (float)(i + 1) / segmentCount;

                // Calculate segment fade positions relative to current progress
                float segStart = Math.Min(t / Math.Max(0.01f, progress), 1.0f);
                float segEnd = Math.Min(nextT / Math.Max(0.01f, progress), 1.0f);

                // Interpolate from start to end based on slash type
                var (tipStart, baseStart) = GetSlashPosition(slashType, startTip, startBase, endTip, endBase, t);
                var (tipEnd, baseEnd) = GetSlashPosition(slashType, startTip, startBase, endTip, endBase, nextT);

                // Apply progress-based fade: further segments fade more
                float alphaStart = alpha * (1f - segStart * 0.5f);
                float alphaEnd = alpha * (1f - segEnd * 0.5f);

                // Skip segments that are beyond current progress
                if (t > progress) continue;

                Color colorStart = new Color(baseColor.R, baseColor.G, baseColor.B, (byte)(alphaStart * 255));
                Color colorEnd = new Color(baseColor.R, baseColor.G, baseColor.B, (byte)(alphaEnd * 255));

                int vi = i * 4;
                _slashVertices[vi] = new VertexPositionColorTexture(tipStart, colorStart, new Vector2(t, 0f));
                _slashVertices[vi + 1] = new VertexPositionColorTexture(baseStart, colorStart, new Vector2(t, 1f));
                _slashVertices[vi + 2] = new VertexPositionColorTexture(tipEnd, colorEnd, new Vector2(nextT, 0f));
                _slashVertices[vi + 3] = new VertexPositionColorTexture(baseEnd, colorEnd, new Vector2(nextT, 1f));
            }

            // At 12 segments and progress 0.5 this returns 7, which covers segments 0..6, the
            // exact set with t <= 0.5 that were written above.
            return Math.Min((int)(segmentCount * progress) + 1, segmentCount);
        }

        /// <summary>
        /// Gets the number of slash segments needed for a given slash type.
        /// </summary>
        private static int GetSlashSegmentCount(SlashEffectType slashType)
        {
            return slashType switch
            {
                SlashEffectType.SwordSlash => 12,      // Wide arc
                SlashEffectType.BladeSlash => 16,       // Longer arc
                SlashEffectType.HookSlash => 10,        // Hook motion
                SlashEffectType.WhipLash => 20,         // Wave motion
                SlashEffectType.AxeChop => 8,           // Downward chop
                SlashEffectType.HammerSmash => 6,       // Heavy smash
                SlashEffectType.ClubHit => 6,           // Blunt hit
                SlashEffectType.ScepterStrike => 10,     // Magic strike
                SlashEffectType.DaggerStab => 4,        // Quick stab
                SlashEffectType.BowShot => 2,           // Projectile trail
                SlashEffectType.GlaiveSlash => 18,      // Wide polearm
                SlashEffectType.ScytheSlash => 14,      // Curved polearm
                SlashEffectType.PoleaxeSwing => 16,     // Heavy polearm
                SlashEffectType.LongHammerSmash => 8,   // Heavy hammer
                SlashEffectType.SpearThrust => 6,       // Stab thrust
                SlashEffectType.WandWave => 12,          // Magic wave
                SlashEffectType.HalberdSlash => 18,      // Wide halberd
                SlashEffectType.StaffSwing => 14,        // Magic staff
                SlashEffectType.ShieldBash => 4,         // Short bash
                _ => 8  // Default slash
            };
        }

        /// <summary>
        /// Calculates the interpolated position for slash effects.
        /// Handles different weapon slash patterns.
        /// </summary>
        private static (Vector3 tip, Vector3 @base) GetSlashPosition(
            SlashEffectType slashType,
            Vector3 startTip, Vector3 startBase,
            Vector3 endTip, Vector3 endBase,
            float t)
        {
            // Basic interpolation from start to end
            Vector3 tip = Vector3.Lerp(startTip, endTip, t);
            Vector3 @base = Vector3.Lerp(startBase, endBase, t);
            
            // Calculate arc amount based on weapon type
            float arcAmount = GetArcAmount(slashType, t);
            
            // Calculate offset perpendicular to slash direction for arc effect
            Vector3 slashDir = endTip - startTip;
            // The arc bends sideways to the swing in the horizontal plane. When the swing is
            // nearly vertical the cross product with Up vanishes, so Right is used instead.
            Vector3 perpendicular = Vector3.Cross(slashDir, Vector3.Up);
            if (perpendicular.LengthSquared() < 0.001f)
                perpendicular = Vector3.Cross(slashDir, Vector3.Right);
            perpendicular = Vector3.Normalize(perpendicular);

            // Apply arc offset
            Vector3 arcOffset = perpendicular * arcAmount;
            // Tip and base move by the same offset, so the arc bends the slash without changing
            // its width.
            tip += arcOffset;
            @base += arcOffset;

            // Add weapon-specific width modifications
            float widthModifier = GetWidthModifier(slashType, t);
            // The width is rescaled about the midpoint between tip and base, so the centre line
            // stays on the arc. A tip 2 units from its base, with a modifier of 1.3, ends up 2.6
            // units apart.
            Vector3 widthDir = tip - @base;
            // When tip and base nearly coincide there is no direction to scale along, so the width
            // is left unchanged.
            if (widthDir.LengthSquared() > 0.001f)
            {
                widthDir = Vector3.Normalize(widthDir);
                float originalWidth = Vector3.Distance(tip, @base);
                float newWidth = originalWidth * widthModifier;
                Vector3 widthCenter = (tip + @base) * 0.5f;
                tip = widthCenter + widthDir * (newWidth * 0.5f);
                @base = widthCenter - widthDir * (newWidth * 0.5f);
            }

            return (tip, @base);
        }

        /// <summary>
        /// Gets the arc amount for different slash types.
        /// Simulates how each weapon type moves through the arc.
        /// </summary>
        private static float GetArcAmount(SlashEffectType slashType, float t)
        {
            // Arc amount peaks in middle of slash
            float arcCurve = (float)Math.Sin(t * Math.PI);
            
            return slashType switch
            {
                // Wide straight swing
                SlashEffectType.SwordSlash => arcCurve * 0.15f,
                
                // Wider blade sweep
                SlashEffectType.BladeSlash => arcCurve * 0.25f,
                
                // Hook motion with prominent curve
                SlashEffectType.HookSlash => arcCurve * 0.3f,
                
                // Wave-like motion
                SlashEffectType.WhipLash => (float)Math.Sin(t * Math.PI * 3) * 0.1f,
                
                // Downward chop
                SlashEffectType.AxeChop => arcCurve * 0.1f,
                
                // Minimal movement with heavy impact at end
                SlashEffectType.HammerSmash => arcCurve * 0.05f,
                
                // Similar to hammer but smaller
                SlashEffectType.ClubHit => arcCurve * 0.05f,
                
                // Wide sweep for magic
                SlashEffectType.ScepterStrike => arcCurve * 0.2f,
                
                // Straight stab
                SlashEffectType.DaggerStab => 0f,
                
                // Projectile - straight line
                SlashEffectType.BowShot => 0f,
                
                // Wide polearm sweep
                SlashEffectType.GlaiveSlash => arcCurve * 0.3f,
                
                // Curved scythe motion
                SlashEffectType.ScytheSlash => arcCurve * 0.35f,
                
                // Heavy swing
                SlashEffectType.PoleaxeSwing => arcCurve * 0.25f,
                
                // Minimal arc, heavy impact
                SlashEffectType.LongHammerSmash => arcCurve * 0.1f,
                
                // Straight thrust
                SlashEffectType.SpearThrust => 0f,
                
                // Magic wave
                SlashEffectType.WandWave => (float)Math.Sin(t * Math.PI * 2) * 0.15f,
                
                // Wide halberd sweep
                SlashEffectType.HalberdSlash => arcCurve * 0.3f,
                
                // Staff swing
                SlashEffectType.StaffSwing => arcCurve * 0.2f,
                
                // Minimal shield move
                SlashEffectType.ShieldBash => arcCurve * 0.05f,
                
                _ => arcCurve * 0.1f
            };
        }

        /// <summary>
        /// Gets the width modifier for different slash types.
        /// Some slashes are wider/narrower than others.
        /// </summary>
        private static float GetWidthModifier(SlashEffectType slashType, float t)
        {
            // Base width varies through the slash
            float waveCurve = 1f + (float)Math.Sin(t * Math.PI) * 0.3f;
            
            return slashType switch
            {
                // Wide sword slash
                SlashEffectType.SwordSlash => waveCurve,
                
                // Very wide blade
                SlashEffectType.BladeSlash => 1f + (float)Math.Sin(t * Math.PI) * 0.5f,
                
                // Hook uses the base width
                SlashEffectType.HookSlash => waveCurve,
                
                // Whip widens towards the end
                SlashEffectType.WhipLash => 0.5f + t * 0.5f,
                
                // Axe has wide chop
                SlashEffectType.AxeChop => 1.2f + (float)Math.Sin(t * Math.PI) * 0.4f,
                
                // Hammer smash is very wide
                SlashEffectType.HammerSmash => 1.5f + (float)Math.Sin(t * Math.PI) * 0.8f,
                
                // Club is wide
                SlashEffectType.ClubHit => 1.3f + (float)Math.Sin(t * Math.PI) * 0.6f,
                
                // Scepter is medium width
                SlashEffectType.ScepterStrike => waveCurve,
                
                // Dagger is narrow
                SlashEffectType.DaggerStab => 0.6f + t * 0.4f,
                
                // Bow is very narrow
                SlashEffectType.BowShot => 0.3f,
                
                // Glaive is wide
                SlashEffectType.GlaiveSlash => 1.0f + (float)Math.Sin(t * Math.PI) * 0.6f,
                
                // Scythe is medium
                SlashEffectType.ScytheSlash => 1.0f + (float)Math.Sin(t * Math.PI) * 0.5f,
                
                // Poleaxe is wide
                SlashEffectType.PoleaxeSwing => 1.2f + (float)Math.Sin(t * Math.PI) * 0.5f,
                
                // Long hammer is very wide
                SlashEffectType.LongHammerSmash => 1.4f + (float)Math.Sin(t * Math.PI) * 0.7f,
                
                // Spear is narrow
                SlashEffectType.SpearThrust => 0.5f + t * 0.3f,
                
                // Wand is medium
                SlashEffectType.WandWave => waveCurve,
                
                // Halberd is wide
                SlashEffectType.HalberdSlash => 1.0f + (float)Math.Sin(t * Math.PI) * 0.5f,
                
                // Staff is medium
                SlashEffectType.StaffSwing => waveCurve,
                
                // Shield bash is wide
                SlashEffectType.ShieldBash => 1.5f + (float)Math.Sin(t * Math.PI) * 0.5f,
                
                _ => waveCurve
            };
        }

        // ==============================================================
        // MOTION BLUR GHOST DRAWING
        // ==============================================================

        /// <summary>
        /// Draws weapon model copies with decreasing opacity to create motion blur ghosts.
        /// Ghosts use additive blending and are copies of the same model at previous transforms.
        /// </summary>
        public void DrawMotionBlurGhosts(
            SkinnedModelRenderer renderer,
            LoadedModel weaponModel,
            Texture2D weaponTexture,
            Matrix[] previousTransforms,
            int transformCount)
        {
            // Ghosts are read from previousTransforms[1..], so at least two transforms are needed
            // for even one ghost.
            if (weaponModel == null || transformCount < 2)
                return;

            BlendState prevBlend = _graphicsDevice.BlendState;
            _graphicsDevice.BlendState = BlendState.Additive;

            // With 3 transforms, 2 ghosts are drawn. With 10 transforms, the count is capped at
            // GhostCount (4).
            int ghostsToDraw = Math.Min(transformCount - 1, GhostCount);

            for (int i = 0; i < ghostsToDraw; i++)
            {
                // Ghost opacity decreases with age (older = more transparent)
                // i=0 is the most recent ghost (closest to current frame)
                float ghostAlpha = (GhostCount - i) * GhostAlphaStep;

                // Reuse same renderer with modified diffuse color for tinting
                var effect = renderer.Effect;
                var savedDiffuse = effect.DiffuseColor;
                // Under additive blending, a darker diffuse colour adds less light, so scaling the
                // colour acts as the opacity.
                effect.DiffuseColor = new Vector3(ghostAlpha * _trailColor.R / 255f,
                                                   ghostAlpha * _trailColor.G / 255f,
                                                   ghostAlpha * _trailColor.B / 255f);

                // Draw ghost with previous transform
                renderer.DrawModel(weaponModel, previousTransforms[i + 1],
                    weaponTexture, false, null, false, null,
                    1f, true, false);

                // Restore effect
                effect.DiffuseColor = savedDiffuse;
            }

            // Only the blend state is changed by this method, so it is the only state restored.
            _graphicsDevice.BlendState = prevBlend;
        }

        public void Dispose()
        {
            // Dispose releases the effect and the texture. The CPU-side arrays are simply left to
            // the garbage collector.
            _trailEffect?.Dispose();
            _trailTexture?.Dispose();
            _entityTrails.Clear();
        }
    }
}
