/*
 * Draws quality-tier glow on weapon models in four layers: enlarged additive copies of the mesh,
 * moving energy wisps projected to screen as streak and glow sprites, fading ghost copies of
 * earlier wisp positions, and sparkle particles. Initialize builds the effect, the sprite batch
 * and three procedural textures, and SetCamera supplies the view and projection that every screen
 * projection uses. Update advances the shared clock, the wisps, the ghost history and the
 * particles. DrawWeaponGlow runs per weapon per frame: it lazily creates wisps and blade geometry,
 * draws shells, ghosts and live wisps, records a snapshot at most every 0.05 s and spawns
 * sparkles, which DrawParticles later draws for all weapons together. Wisps and history are keyed
 * by (ownerUid, slot), geometry by model name plus weapon class, and two light-pass methods reuse
 * the history for a bloom recomposite.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Models.Items;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// Renders item quality glow effects on weapon models using flowing energy wisps.
    /// 
    /// A "wisp" is a self-contained trail that travels from base to tip along the blade.
    /// Each wisp spawns at the hilt, flows outward with turbulence, fades at the tip,
    /// then respawns from the hilt. Multiple wisps flow continuously like a waterfall.
    /// </summary>
    public class WeaponGlowSystem : IDisposable
    {
        /// <summary>
        /// Set once by Initialize; every draw method returns early while it, the effect or the
        /// sprite batch is null, so Initialize must run before any drawing.
        /// </summary>
        private GraphicsDevice? _graphicsDevice;
        /// <summary>
        /// Reused for every base-glow shell; its View and Projection are set by SetCamera and again
        /// at the start of each DrawBaseGlow call.
        /// </summary>
        private BasicEffect? _glowEffect;
        /// <summary>
        /// Shared by the wisp, ghost, light-source and particle passes, each of which runs its own
        /// Begin/End pair, so none of them can be called while another Begin is open on this batch.
        /// </summary>
        private SpriteBatch? _spriteBatch;
        
        /// <summary>
        /// A 16×16 radial dot, drawn only by DrawParticles.
        /// </summary>
        private Texture2D? _sparkleTexture;
        /// <summary>
        /// A 64×12 streak stretched along each wisp segment in DrawWisps; its 64-pixel width is the
        /// divisor that makes a streak span exactly one segment.
        /// </summary>
        private Texture2D? _streakTexture;
        /// <summary>
        /// A 64×64 soft disc used for live node glows, ghosts and light sources; dividing a wanted
        /// pixel size by its width gives the sprite scale.
        /// </summary>
        private Texture2D? _glowTexture;
        
        // ── Per-weapon wisp history for current-frame ghosting ──
        private readonly Dictionary<(uint ownerUid, int slot), Queue<WispSnapshot>> _wispHistory = new();
        /// <summary>
        /// Time of the last snapshot per weapon, on the _animationTime clock; Update removes it
        /// together with the history once that history empties.
        /// </summary>
        private readonly Dictionary<(uint ownerUid, int slot), float> _lastCaptureTime = new();
        /// <summary>
        /// Age after which a snapshot is dropped; at one capture per 0.05 s this keeps about 50
        /// snapshots per weapon.
        /// </summary>
        private const float GhostingDurationSeconds = 2.5f;
        /// <summary>
        /// Base of the ghost fade, alpha = 0.5^age: a ghost 1 s old draws at 0.5, one 2 s old at
        /// 0.25, and one at the 2.5 s limit at about 0.18.
        /// </summary>
        private const float GhostingDecayPerSecond = 0.5f;
        /// <summary>
        /// Minimum spacing between captures; when frames are shorter than this, most DrawWeaponGlow
        /// calls add no snapshot.
        /// </summary>
        private const float HistoryCaptureInterval = 0.05f;
        private const float LodTier1Age = 0.5f;  // Every 2nd older wisp visible
        private const float LodTier2Age = 1.0f;  // Every 4th older wisp visible
        private const float LodTier3Age = 1.5f;  // Every 8th older wisp visible
        
        /// <summary>
        /// Live wisps per (ownerUid, slot), created on the first draw of that key and kept until
        /// RemoveWeaponWisps, ClearParticles or Dispose; a later draw with another quality under
        /// the same key keeps the original wisp count.
        /// </summary>
        private readonly Dictionary<(uint ownerUid, int slot), List<EnergyWisp>> _weaponWisps = new();
        /// <summary>
        /// Sparkles from every weapon in one world-space list, advanced in Update and drawn in
        /// DrawParticles.
        /// </summary>
        private readonly List<WeaponParticle> _particles = new();
        /// <summary>
        /// One generator for every wisp parameter and sparkle roll, so the look differs from run to
        /// run.
        /// </summary>
        private readonly Random _random = new Random();
        /// <summary>
        /// Shared clock advanced only by Update; wisp motion, breathing, capture times and ghost
        /// ages all read it, so ghosts stop ageing whenever Update is not called.
        /// </summary>
        private float _animationTime = 0f;
        
        // Wisp settings per quality tier
        private static readonly Dictionary<ItemQuality, QualitySettings> QualityConfigs = new()
        {
            [ItemQuality.Quality6] = new QualitySettings(6, 1.6f, 2.4f, 1.2f, new Color(100, 220, 140)),
            [ItemQuality.Quality7] = new QualitySettings(10, 2.4f, 3.2f, 2.0f, new Color(80, 160, 255)),
            [ItemQuality.Quality8] = new QualitySettings(16, 3.2f, 4.0f, 2.8f, new Color(180, 80, 220)),
            [ItemQuality.Quality9] = new QualitySettings(24, 4.0f, 4.8f, 4.0f, new Color(255, 180, 60)),
        };
        
        /// <summary>
        /// Soft cap, checked once at the start of SpawnWispParticles.
        /// </summary>
        private const int MaxParticles = 1000;
        /// <summary>
        /// Expected sparkles per wisp per second before the tier multiplier; SpawnWispParticles
        /// turns it into a per-call chance.
        /// </summary>
        private const float SparkleSpawnRate = 8f;
        
        /// <summary>
        /// Used by every screen projection in the sprite passes and in GetActiveGlowPositions; the
        /// default all-zero matrices stay until SetCamera is called.
        /// </summary>
        private Matrix _view;
        private Matrix _projection;
        /// <summary>
        /// Blade frame per "modelName:classId", computed once from vertex data by
        /// GetWeaponGeometry.
        /// </summary>
        private readonly Dictionary<string, WeaponGeometry> _geometryCache = new();
        /// <summary>
        /// Model names already reported by DrawWeaponGlow, so its log line appears once per model
        /// name.
        /// </summary>
        private readonly HashSet<string> _loggedGlowDraw = new();
        /// <summary>
        /// Frame time from the latest Update, read by DrawWeaponGlow for the sparkle chance; 0.016
        /// stands until the first Update.
        /// </summary>
        private float _lastDeltaTime = 0.016f;

        // Two-handed weapon class IDs
        private static readonly Dictionary<int, bool> TwoHandedWeaponClasses = new()
        {
            { 500, true },
            { 510, true },
            { 511, true },
            { 530, true },
            { 540, true },
            { 560, true },
            { 561, true },
            { 580, true },
            { 601, true },
        };
        
        /// <summary>
        /// Initializes the glow system with graphics device.
        /// </summary>
        public void Initialize(GraphicsDevice graphicsDevice)
        {
            // Kept so the sprite passes can reach the viewport for Viewport.Project and
            // GetActiveGlowPositions can read its size.
            _graphicsDevice = graphicsDevice;
            
            // TextureEnabled here is only a starting value; DrawBaseGlow sets it on every call
            // depending on whether a texture was passed.
            _glowEffect = new BasicEffect(graphicsDevice)
            {
                TextureEnabled = true,
                VertexColorEnabled = false,
                LightingEnabled = false,
            };
            
            _spriteBatch = new SpriteBatch(graphicsDevice);
            
            // All three textures are generated from formulas, so no content files are loaded; each
            // is white with its shape held only in alpha, and callers tint it through the draw
            // colour.
            CreateSparkleTexture(graphicsDevice);
            CreateStreakTexture(graphicsDevice);
            CreateGlowTexture(graphicsDevice);
            
            LogFile.Write("[WeaponGlow] Initialized flowing energy wisp system");
        }
        
        /// <summary>
        /// Builds a 16×16 dot whose alpha falls from the centre to zero at radius 8 px, with a
        /// boosted core. At pixel (7,7): dx = dy = −0.5, dist ≈ 0.71, alpha = (1 − 0.71/8)^1.5 ≈
        /// 0.87, and since dist &lt; 2.4 it is doubled and capped at 1; the corner (0,0) is 10.6 px
        /// out and gets 0.
        /// </summary>
        private void CreateSparkleTexture(GraphicsDevice graphicsDevice)
        {
            int size = 16;
            _sparkleTexture = new Texture2D(graphicsDevice, size, size);
            Color[] pixels = new Color[size * size];
            
            float center = size / 2f;
            
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The +0.5 measures from pixel centres, so the four middle pixels share the
                    // smallest distance and the dot stays symmetric on an even-sized grid.
                    float dx = x - center + 0.5f;
                    float dy = y - center + 0.5f;
                    float dist = MathF.Sqrt(dx * dx + dy * dy);
                    
                    float maxDist = center;
                    float alpha = 1.0f - (dist / maxDist);
                    // Pixels beyond the radius, including the square's corners, would otherwise
                    // get negative alpha.
                    alpha = MathF.Max(0, alpha);
                    alpha = MathF.Pow(alpha, 1.5f);
                    
                    // The inner 30% of the radius, 2.4 px here, gets doubled alpha for a bright
                    // core.
                    if (dist < maxDist * 0.3f)
                    {
                        alpha = MathF.Min(1.0f, alpha * 2f);
                    }
                    
                    pixels[y * size + x] = new Color(1.0f, 1.0f, 1.0f, alpha);
                }
            }
            
            _sparkleTexture.SetData(pixels);
        }
        
        /// <summary>
        /// Builds a 64×12 streak: alpha peaks at the horizontal middle and drops to zero at both
        /// ends, falls off away from the centre row, and carries a small sine ripple.
        /// </summary>
        private void CreateStreakTexture(GraphicsDevice graphicsDevice)
        {
            int width = 64;
            int height = 12;
            _streakTexture = new Texture2D(graphicsDevice, width, height);
            Color[] pixels = new Color[width * height];
            
            float centerY = height / 2f;
            
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // u runs 0 to 1 across the width, so x = 0 and x = 63 give centerFade 0 and
                    // each streak's ends vanish.
                    float u = (float)x / (width - 1);
                    float centerFade = MathF.Pow(1.0f - MathF.Abs(u - 0.5f) * 2f, 1.2f);
                    
                    // Distance from the middle row as a fraction of half height: row 0 gives dy =
                    // 1 and e^−3 ≈ 0.05, row 6 gives 1, rows 5 and 7 about 0.92.
                    float dy = MathF.Abs(y - centerY) / centerY;
                    float verticalFade = MathF.Exp(-dy * dy * 3f);
                    
                    // Add slight wisp-like texture variation
                    float wispVariation = 0.8f + 0.2f * MathF.Sin(x * 0.5f + y * 1.3f);
                    
                    // The sine ripple ranges 0.8 to 1.0, so the brightest texel reaches 0.7 alpha.
                    float alpha = centerFade * verticalFade * wispVariation * 0.7f;
                    pixels[y * width + x] = new Color(1.0f, 1.0f, 1.0f, alpha);
                }
            }
            
            _streakTexture.SetData(pixels);
        }
        
        /// <summary>
        /// Builds a 64×64 disc with quadratic falloff to zero at radius 32 px, halved, so even the
        /// centre texel stays just under 0.5 alpha.
        /// </summary>
        private void CreateGlowTexture(GraphicsDevice graphicsDevice)
        {
            int size = 64;
            _glowTexture = new Texture2D(graphicsDevice, size, size);
            Color[] pixels = new Color[size * size];
            
            float center = size / 2f;
            
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center + 0.5f;
                    float dy = y - center + 0.5f;
                    float dist = MathF.Sqrt(dx * dx + dy * dy);
                    
                    float innerRadius = center;
                    float alpha = 1.0f - (dist / innerRadius);
                    alpha = MathF.Max(0, alpha);
                    // Squaring softens the edge more than the sparkle's 1.5 power: halfway out,
                    // alpha is 0.25 before halving versus about 0.35 on the sparkle curve.
                    alpha = MathF.Pow(alpha, 2f);
                    
                    pixels[y * size + x] = new Color(1.0f, 1.0f, 1.0f, alpha * 0.5f);
                }
            }
            
            _glowTexture.SetData(pixels);
        }
        
        /// <summary>
        /// Sets the camera matrices.
        /// </summary>
        public void SetCamera(Matrix view, Matrix projection)
        {
            // Every Viewport.Project call reads these, and DrawBaseGlow copies them onto the
            // effect, so the camera must be set before drawing each frame or the previous matrices
            // are used.
            _view = view;
            _projection = projection;
            
            // If called before Initialize, the matrices are still stored and reach the effect
            // through DrawBaseGlow later.
            if (_glowEffect != null)
            {
                _glowEffect.View = view;
                _glowEffect.Projection = projection;
            }
        }
        
        /// <summary>
        /// Updates animated effects.
        /// </summary>
        public void Update(float deltaTime)
        {
            // The clock moves only here, so every time-based effect in the draw methods advances
            // at the rate Update is called.
            _animationTime += deltaTime;
            // Kept for SpawnWispParticles, which runs from a draw call that has no frame time of
            // its own.
            _lastDeltaTime = deltaTime;
            
            // Update energy wisps
            foreach (var kvp in _weaponWisps)
            {
                foreach (var wisp in kvp.Value)
                {
                    // Each wisp receives both the step and the total clock.
                    wisp.Update(deltaTime, _animationTime);
                }
            }

            // Ghosts past the window are dropped here too, so a weapon that stopped drawing
            // leaves no history to redraw or report as a light.
            foreach (var (key, history) in _wispHistory)
            {
                // The queue is oldest first, so trimming from the front stops at the first
                // snapshot still inside the 2.5 s window.
                while (history.Count > 0 && _animationTime - history.Peek().Time > GhostingDurationSeconds)
                    history.Dequeue();
                // Removing the capture time too means a weapon that draws again later gets a fresh
                // queue and captures on its first call.
                if (history.Count == 0) { _wispHistory.Remove(key); _lastCaptureTime.Remove(key); }
            }
            
            // Update particles
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so RemoveAt drops the current particle without skipping
                // the next one.
                var p = _particles[i];
                p.Life -= deltaTime;
                
                // Life counts down in seconds; a particle is removed in the update where its life
                // reaches zero, before it moves.
                if (p.Life <= 0)
                {
                    _particles.RemoveAt(i);
                    continue;
                }
                
                // Position advances with the old velocity; Y velocity then grows by 3 units per
                // second per second, and the whole velocity is scaled by 0.98 per Update call, so
                // damping follows the call rate rather than seconds.
                p.Position += p.Velocity * deltaTime;
                p.Velocity.Y += 3f * deltaTime;
                p.Velocity *= 0.98f;
                
                // MaxLife is fixed at 0.7 while Life starts between 0.3 and 0.7, so lifeT starts
                // between about 0.43 and 1. Example: Life 0.35 gives lifeT 0.5, alpha 0.25 and
                // scale 0.65 × BaseScale, shrinking toward 0.3 × BaseScale at the end.
                float lifeT = p.Life / p.MaxLife;
                p.Alpha = lifeT * lifeT;
                p.Scale = p.BaseScale * (0.3f + 0.7f * lifeT);
                
                // Storing p back at index i keeps the changes when WeaponParticle is a value type,
                // since p is then a copy.
                _particles[i] = p;
            }
        }
        
        /// <summary>
        /// Gets the glow color and intensity for an item quality level.
        /// </summary>
        public (Color color, float intensity) GetGlowSettings(ItemQuality quality)
        {
            // A quality with no tier entry returns transparent with zero intensity rather than
            // failing.
            if (QualityConfigs.TryGetValue(quality, out var config))
            {
                return (config.Color, config.Intensity);
            }
            return (Color.Transparent, 0f);
        }
        
        /// <summary>
        /// Checks if an item quality should have a glow effect.
        /// </summary>
        public bool ShouldHaveGlow(ItemQuality quality)
        {
            // Relies on the enum's order; a quality above Quality9 passes this test but has no
            // tier entry, so DrawWeaponGlow still draws nothing for it.
            return quality >= ItemQuality.Quality6;
        }
        
        /// <summary>
        /// Checks if an item quality should have particle effects.
        /// </summary>
        public bool ShouldHaveParticles(ItemQuality quality)
        {
            // Uses the same threshold as ShouldHaveGlow; sparkles are spawned only inside
            // DrawWeaponGlow, so they appear wherever the glow does.
            return quality >= ItemQuality.Quality6;
        }
        
        /// <summary>
        /// Main draw call — renders base glow + bounded energy wisps + particles.
        /// </summary>
        public void DrawWeaponGlow(SkinnedModelRenderer renderer, LoadedModel model, Matrix world,
            Texture2D? texture, ItemQuality quality, uint ownerUid = 0, int slot = 0, int itemId = 0)
        {
            // All three come from Initialize; before it the call does nothing and records no
            // state.
            if (_graphicsDevice == null || _glowEffect == null || _spriteBatch == null)
                return;
            
            // Only Quality6 to Quality9 have entries, with 6, 10, 16 and 24 wisps; any other
            // quality returns here before wisps, history or geometry are created.
            if (!QualityConfigs.TryGetValue(quality, out var config))
                return;
            
            // ── LOG: Confirm glow draw is being called ──
            if (!_loggedGlowDraw.Contains(model.Name))
            {
                _loggedGlowDraw.Add(model.Name);
                LogFile.Write($"[WeaponGlow] Drawing flowing energy for '{model.Name}', quality={quality}, wisps={config.WispCount}");
            }
            
            // ── Get or create per-weapon wisp list ──
            var weaponKey = (ownerUid, slot);
            // Wisps persist across frames per (ownerUid, slot); callers that omit both arguments
            // share the key (0, 0) and so one wisp set and one history.
            if (!_weaponWisps.TryGetValue(weaponKey, out var wisps))
            {
                wisps = CreateWispsForWeapon(model, config);
                _weaponWisps[weaponKey] = wisps;
            }
            
            // itemId selects the weapon class that decides the hilt direction; the default 0 gives
            // class 0, which is not in the two-handed table.
            var geometry = GetWeaponGeometry(model, itemId);
            
            // ── Draw static base glow ──
            DrawBaseGlow(model, world, texture, config);
            
            // ── Draw ghost wisps from past frames (current-frame ghosting trail) ──
            // Initialize weapon history
            if (!_wispHistory.TryGetValue(weaponKey, out var history))
            {
                // Created on demand here too, because Update removes a history once it empties.
                history = new Queue<WispSnapshot>();
                _wispHistory[weaponKey] = history;
            }
            
            // Drop ghosts older than 2.5s
            var currentTime = _animationTime;
            // Trims by the same rule as Update, so this draw sees no snapshot older than 2.5 s
            // whatever the call order with Update.
            while (history.Count > 0 && currentTime - history.Peek().Time > GhostingDurationSeconds)
            {
                history.Dequeue();
            }
            
            // Draw ghost snapshots with LOD
            int ghostIndex = 0;
            // Ghosts are drawn oldest first, each in its own sprite batch, before the live wisps;
            // with additive blending and no depth writes, overlapping ghosts simply add up.
            foreach (var snapshot in history)
            {
                // Age on the same clock as capture, from 0 up to 2.5 s.
                float ghostAge = currentTime - snapshot.Time;
                
                // LOD step: older ghosts are only drawn every N-th snapshot
                int lodStep = 1;
                // Step by age: under 0.5 s every ghost, then every 2nd, 4th and 8th. ghostIndex
                // counts all snapshots from the oldest, so with 0.05 s spacing and the oldest at
                // 2.45 s, index 12 (1.85 s, step 8) is skipped while index 24 (1.25 s, step 4) is
                // drawn.
                if (ghostAge >= LodTier3Age) lodStep = 8;
                else if (ghostAge >= LodTier2Age) lodStep = 4;
                else if (ghostAge >= LodTier1Age) lodStep = 2;
                
                // The index advances on both paths, so skipped ghosts still count toward the
                // modulus of newer ones.
                if (ghostIndex % lodStep != 0)
                {
                    ghostIndex++;
                    continue;
                }
                // Alpha is 0.5^age; the ghost is drawn with the colour, intensity and width saved
                // in its snapshot, not the current tier values.
                ghostIndex++;
                
                // Ghost opacity: exponential decay over time (decay rate 0.5/sec)
                float ghostAlpha = MathF.Pow(GhostingDecayPerSecond, ghostAge);
                
                // Draw this ghost snapshot with additive blending
                DrawWispsFromSnapshot(snapshot, config, ghostAlpha);
            }
            
            // ── Draw current-frame wisps (same pass, drawn after ghosts) ──
            DrawWisps(wisps, world, geometry, config);
            
            // ── Capture current frame into history at ~50ms intervals ──
            if (!_lastCaptureTime.TryGetValue(weaponKey, out var lastCapture))
                lastCapture = currentTime - HistoryCaptureInterval;
            
            // The first call for a key treats the last capture as exactly one interval ago, so it
            // captures at once. The snapshot is taken after the live wisps are drawn, so it first
            // appears as a ghost on the next call.
            if (currentTime - lastCapture >= HistoryCaptureInterval)
            {
                // The capture time is the current clock, not last plus interval, so with 0.03 s
                // frames captures land every 0.06 s.
                _lastCaptureTime[weaponKey] = currentTime;
                var snapshot = CaptureWispSnapshot(wisps, world, geometry, config);
                // CaptureWispSnapshot leaves Time unset; it is stamped here.
                snapshot.Time = currentTime;
                history.Enqueue(snapshot);
            }
            
            // ── Spawn sparkle particles along wisps ──
            SpawnWispParticles(wisps, world, geometry, config, _lastDeltaTime);
        }
        
        /// <summary>Captures the current wisp state into a reusable snapshot.</summary>
        private WispSnapshot CaptureWispSnapshot(List<EnergyWisp> wisps, Matrix world, WeaponGeometry geometry, QualitySettings config)
        {
            // Stores each wisp's world-space nodes and per-node blade progress along with the tier
            // colour, intensity and width, so a ghost can be redrawn later without the wisp,
            // geometry or world matrix that produced it.
            var snapshot = new WispSnapshot
            {
                WispPoints = new List<Vector3[]>(),
                WispProgress = new List<float[]>(),
                Color = config.Color,
                Intensity = config.Intensity,
                WispWidth = config.WispWidth,
                ModelScale = 1f // Already baked into world transform
            };
            
            foreach (var wisp in wisps)
            {
                // Copying into a new array keeps the snapshot fixed even if GetWorldPoints hands
                // back a buffer it reuses.
                var points = wisp.GetWorldPoints(geometry, world);
                var pointsCopy = new Vector3[points.Length];
                Array.Copy(points, pointsCopy, points.Length);
                snapshot.WispPoints.Add(pointsCopy);
                
                // Capture progress along blade for each node
                var progressCopy = new float[points.Length];
                // Progress is stored per node index to match the point array, so
                // DrawWispsFromSnapshot can skip the same nodes the live pass skips.
                for (int i = 0; i < points.Length; i++)
                {
                    progressCopy[i] = wisp.GetSegmentBladeProgress(i);
                }
                snapshot.WispProgress.Add(progressCopy);
            }
            
            return snapshot;
        }
        
        /// <summary>Draws wisps from a snapshot with given alpha multiplier (used for ghosting).
        /// Draws a single soft glow at each node.</summary>
        private void DrawWispsFromSnapshot(WispSnapshot snapshot, QualitySettings config, float alphaMultiplier)
        {
            // Each call opens and closes its own sprite batch, so it must not run inside another
            // Begin on the same batch.
            if (_spriteBatch == null || _streakTexture == null || _glowTexture == null || _graphicsDevice == null)
                return;
            
            // Additive blending adds tinted texels onto the frame, DepthRead tests against
            // existing depth without writing, and BackToFront sorts sprites by the layer depth
            // passed to each Draw.
            _spriteBatch.Begin(
                SpriteSortMode.BackToFront,
                BlendState.Additive,
                SamplerState.LinearClamp,
                DepthStencilState.DepthRead,
                RasterizerState.CullNone
            );
            
            for (int wi = 0; wi < snapshot.WispPoints.Count; wi++)
            {
                Vector3[] worldPoints = snapshot.WispPoints[wi];
                float[] progress = snapshot.WispProgress[wi];
                
                for (int i = 0; i < worldPoints.Length; i++)
                {
                    // Nodes with negative progress are left out, as in the live pass.
                    float nodeProg = progress[i];
                    if (nodeProg < 0f) continue;
                    
                    Vector3 worldPos = worldPoints[i];
                    // Points are already in world space, so the world argument is identity; Z
                    // comes back in 0..1 for points between the near and far planes, and anything
                    // outside is skipped.
                    Vector3 screen = _graphicsDevice.Viewport.Project(worldPos, _projection, _view, Matrix.Identity);
                    
                    if (screen.Z < 0 || screen.Z > 1) continue;
                    
                    Vector2 screenPos = new Vector2(screen.X, screen.Y);
                    // Progress is capped at 1 so nodes beyond it draw no larger or brighter than
                    // at 1.
                    float headFactor = MathF.Min(nodeProg, 1f);
                    // Farther nodes, with larger Z, shrink by up to 30%: Z 0.5 gives 0.85.
                    float thicknessRatio = 1f - (screen.Z * 0.3f);
                    
                    // Pixel size before the 15 px cap. Example: headFactor 1, Z 0.5 and width 2.4
                    // give 12 × 0.85 × 2.4 × 0.12 ≈ 2.9 px.
                    float glowSize = (4f + headFactor * 8f) * thicknessRatio * snapshot.WispWidth * 0.12f;
                    glowSize = MathF.Min(glowSize, 15f);
                    
                    // Alpha runs 0.1 to 0.3 times the ghost fade, and the colour is scaled by
                    // alpha × intensity × 0.4. Example: headFactor 1, age 1 s and intensity 2.4
                    // give 0.3 × 0.5 = 0.15, then a colour factor of 0.144.
                    float glowAlpha = (0.1f + headFactor * 0.2f) * alphaMultiplier;
                    Color glowColor = snapshot.Color * (glowAlpha * snapshot.Intensity * 0.4f);
                    // Nudged 0.0001 below the projected depth and clamped, so the sort key stays
                    // within SpriteBatch's 0..1 layer range.
                    float glowDepth = MathHelper.Clamp(screen.Z - 0.0001f, 0f, 1f);
                    
                    // Scale glowSize / 64 makes the 64-pixel texture cover glowSize pixels.
                    _spriteBatch.Draw(
                        _glowTexture,
                        screenPos,
                        null,
                        glowColor,
                        0f,
                        new Vector2(_glowTexture.Width / 2f, _glowTexture.Height / 2f),
                        glowSize / _glowTexture.Width,
                        SpriteEffects.None,
                        glowDepth
                    );
                }
            }
            
            _spriteBatch.End();
        }

        /// <summary>
        /// Gives each wisp a random phase, frequency 2–4, amplitude 0.3–0.7, speed 0.3–0.8, trail
        /// length 0.3–0.6, side offset −1 to 1, 12 segments and a head progress from −0.3 up to
        /// 1.0, so wisps begin at different points of their run rather than in step.
        /// </summary>
        private List<EnergyWisp> CreateWispsForWeapon(LoadedModel model, QualitySettings config)
        {
            var wisps = new List<EnergyWisp>();
            
            for (int i = 0; i < config.WispCount; i++)
            {
                var wisp = new EnergyWisp
                {
                    Phase = (float)_random.NextDouble() * MathF.PI * 2f,
                    Frequency = 2f + (float)_random.NextDouble() * 2f,
                    Amplitude = 0.3f + (float)_random.NextDouble() * 0.4f,
                    Speed = 0.3f + (float)_random.NextDouble() * 0.5f,
                    TrailLength = 0.3f + (float)_random.NextDouble() * 0.3f,
                    SideOffset = (float)(_random.NextDouble() - 0.5) * 2f,
                    SegmentCount = 12,
                    HeadProgress = (float)_random.NextDouble() * 1.3f - 0.3f,
                };
                wisps.Add(wisp);
            }
            
            return wisps;
        }
        
        /// <summary>
        /// Redraws the whole mesh 2% to 8% larger as additive coloured shells, two or four times,
        /// then restores the device's blend, depth and rasterizer states so the caller's later
        /// rendering keeps its own settings.
        /// </summary>
        private void DrawBaseGlow(LoadedModel model, Matrix world, Texture2D? texture, QualitySettings config)
        {
            if (_glowEffect == null || _graphicsDevice == null)
                return;
            
            // Breath swings between 0.85 and 1.15 with a period of 2π / 2.5 ≈ 2.5 s, in step for
            // every weapon since it reads the common clock.
            float breath = 1f + 0.15f * MathF.Sin(_animationTime * 2.5f);
            // Saved so they can be put back once the shells are drawn.
            var prevBlend = _graphicsDevice.BlendState;
            var prevDepth = _graphicsDevice.DepthStencilState;
            var prevRaster = _graphicsDevice.RasterizerState;
            
            _graphicsDevice.BlendState = BlendState.Additive;
            // DepthRead lets nearer geometry hide the shells while the shells write no depth, so
            // they never hide each other.
            _graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            // CullNone draws back faces too, so the inside of each enlarged shell also adds light.
            _graphicsDevice.RasterizerState = RasterizerState.CullNone;
            
            // With a texture the shells are the weapon's texture tinted by the tier colour;
            // without one they are flat colour.
            if (texture != null)
            {
                _glowEffect.TextureEnabled = true;
                _glowEffect.Texture = texture;
            }
            else
            {
                _glowEffect.TextureEnabled = false;
            }
            
            _glowEffect.View = _view;
            _glowEffect.Projection = _projection;
            
            float[] glowScales = { 1.02f, 1.04f, 1.06f, 1.08f };
            float[] glowAlphas = { 0.35f, 0.25f, 0.15f, 0.08f };
            // Intensity 3 or more gets all four shells; with the tier table's intensities (second
            // QualitySettings argument, as the light-pass rebuild shows) that is Quality8 and
            // Quality9, and the two lower tiers get two.
            int passCount = config.Intensity >= 3f ? 4 : 2;
            
            for (int pass = 0; pass < passCount; pass++)
            {
                float scale = glowScales[pass];
                // Example: first shell, intensity 1.6, breath 1 gives 0.35 × 1.6 = 0.56; values
                // above 1 occur, such as 0.35 × 4.0 × 1.15 ≈ 1.61 on the top tier.
                float alpha = glowAlphas[pass] * config.Intensity * breath;
                
                // Scale comes before world, so each shell grows about the model's own origin.
                var glowWorld = Matrix.CreateScale(scale) * world;
                _glowEffect.World = glowWorld;
                // Colour is pre-multiplied by alpha and alpha is set as well, so under additive
                // blending a shell's contribution scales roughly with alpha squared.
                _glowEffect.DiffuseColor = config.Color.ToVector3() * alpha;
                _glowEffect.Alpha = alpha;
                
                foreach (var mesh in model.Meshes)
                {
                    // Meshes without GPU buffers are skipped; each draw starts at index 0 and
                    // vertex 0 of its buffers.
                    if (mesh.VertexBuffer != null && mesh.IndexBuffer != null)
                    {
                        foreach (var glowPass in _glowEffect.CurrentTechnique.Passes)
                        {
                            glowPass.Apply();
                            _graphicsDevice.SetVertexBuffer(mesh.VertexBuffer);
                            _graphicsDevice.Indices = mesh.IndexBuffer;
                            _graphicsDevice.DrawIndexedPrimitives(
                                PrimitiveType.TriangleList, 0, 0, mesh.PrimitiveCount);
                        }
                    }
                }
            }
            
            _graphicsDevice.BlendState = prevBlend;
            _graphicsDevice.DepthStencilState = prevDepth;
            _graphicsDevice.RasterizerState = prevRaster;
        }
        
        /// <summary>
        /// Draws all live wisps in one sprite batch: first the streak texture stretched over each
        /// screen-space segment between consecutive nodes, then two or three jittered soft glows at
        /// every node, all sized by depth, head progress and the tier's wisp width.
        /// </summary>
        private void DrawWisps(List<EnergyWisp> wisps, Matrix world, WeaponGeometry geometry, QualitySettings config)
        {
            if (_spriteBatch == null || _streakTexture == null || _glowTexture == null || _graphicsDevice == null)
                return;
            
            _spriteBatch.Begin(
                SpriteSortMode.BackToFront,
                BlendState.Additive,
                SamplerState.LinearClamp,
                DepthStencilState.DepthRead,
                RasterizerState.CullNone
            );
            
            foreach (var wisp in wisps)
            {
                var worldPoints = wisp.GetWorldPoints(geometry, world);
                
                // Segment i runs from node i to node i+1, so n nodes give n−1 streaks; only the
                // starting node's progress decides whether a segment is drawn.
                for (int i = 0; i < worldPoints.Length - 1; i++)
                {
                    float headProg = wisp.GetSegmentBladeProgress(i);
                    if (headProg < 0f) continue;
                    
                    Vector3 p0 = worldPoints[i];
                    Vector3 p1 = worldPoints[i + 1];
                    
                    Vector3 screen0 = _graphicsDevice.Viewport.Project(p0, _projection, _view, Matrix.Identity);
                    Vector3 screen1 = _graphicsDevice.Viewport.Project(p1, _projection, _view, Matrix.Identity);
                    
                    // A segment is dropped if either end is outside the near–far range, so no
                    // streak is stretched across the camera plane.
                    if (screen0.Z < 0 || screen0.Z > 1 || screen1.Z < 0 || screen1.Z > 1)
                        continue;
                    
                    Vector2 s0 = new Vector2(screen0.X, screen0.Y);
                    Vector2 s1 = new Vector2(screen1.X, screen1.Y);
                    Vector2 segmentDir = s1 - s0;
                    float segmentLength = segmentDir.Length();
                    
                    // Segments shorter than one pixel are skipped before any scale or angle is
                    // derived from them.
                    if (segmentLength < 1f) continue;
                    
                    // Rotation aligns the texture's long x axis with the segment; with the origin
                    // at the texture centre, drawing at the midpoint makes it reach both ends.
                    float angle = MathF.Atan2(segmentDir.Y, segmentDir.X);
                    Vector2 segmentCenter = (s0 + s1) * 0.5f;
                    
                    // Progress is capped at 1 and raised to 1.5, so alpha runs from 0.1 at
                    // progress 0 to 0.3 at 1; at 0.5 it is 0.1 + 0.354 × 0.2 ≈ 0.17.
                    float headFactor = MathF.Pow(MathF.Min(headProg, 1f), 1.5f);
                    float streakAlpha = 0.1f + headFactor * 0.2f;
                    // Colour factor is alpha × intensity × 0.3, for example 0.3 × 2.4 × 0.3 =
                    // 0.216 for a segment at the head.
                    Color streakColor = config.Color * (streakAlpha * config.Intensity * 0.3f);
                    
                    float thicknessRatio = 1f - (screen0.Z * 0.3f);
                    // X scale makes the 64 px texture exactly segmentLength pixels long.
                    float streakLength = segmentLength / _streakTexture.Width;
                    // Y scale on the 12 px texture: at Z 0.5 and width 2.4 it is 0.3 × 0.85 × 2.4
                    // × 0.3 ≈ 0.18, about 2.2 px tall; thickness reads only the first node's
                    // depth.
                    float streakHeight = (0.3f * thicknessRatio) * config.WispWidth * 0.3f;
                    
                    // Average depth of both ends, nudged and clamped into the 0..1 layer range
                    // used for sorting.
                    float segmentDepth = MathHelper.Clamp((screen0.Z + screen1.Z) * 0.5f - 0.0001f, 0f, 1f);
                    
                    _spriteBatch.Draw(
                        _streakTexture,
                        segmentCenter,
                        null,
                        streakColor,
                        angle,
                        new Vector2(_streakTexture.Width / 2f, _streakTexture.Height / 2f),
                        new Vector2(streakLength, streakHeight),
                        SpriteEffects.None,
                        segmentDepth
                    );
                }
                
                // This loop covers every node, including the last one, which starts no segment.
                for (int i = 0; i < worldPoints.Length; i++)
                {
                    float nodeProg = wisp.GetSegmentBladeProgress(i);
                    if (nodeProg < 0f) continue;
                    
                    Vector3 worldPos = worldPoints[i];
                    Vector3 screen = _graphicsDevice.Viewport.Project(worldPos, _projection, _view, Matrix.Identity);
                    
                    if (screen.Z < 0 || screen.Z > 1) continue;
                    
                    Vector2 screenPos = new Vector2(screen.X, screen.Y);
                    float headFactor = MathF.Min(nodeProg, 1f);
                    float thicknessRatio = 1f - (screen.Z * 0.3f);
                    float glowDepth = MathHelper.Clamp(screen.Z - 0.0001f, 0f, 1f);
                    
                    // Even nodes get two glows and odd nodes three.
                    int glowPasses = 2 + (i % 2);
                    
                    for (int gp = 0; gp < glowPasses; gp++)
                    {
                        // Phase mixes the clock, the wisp's random phase, the node index and the
                        // pass index, so the glows on one node drift apart and neighbouring nodes
                        // move out of step.
                        float offsetPhase = _animationTime * 2f + wisp.Phase + i * 0.5f + gp * 1.7f;
                        // Each glow wanders within ±8 px of its node, shrunk with distance by
                        // thicknessRatio.
                        float offsetScreenX = MathF.Sin(offsetPhase * 1.3f) * 8f * thicknessRatio;
                        float offsetScreenY = MathF.Cos(offsetPhase * 1.7f) * 8f * thicknessRatio;
                        
                        Vector2 offsetScreen = screenPos + new Vector2(offsetScreenX, offsetScreenY);
                        
                        // Pulse runs 0.1 to 1.3. Example size: headFactor 1, Z 0.5, pulse 1 and
                        // width 2.4 give 16 × 0.85 × 2.4 × 0.15 ≈ 4.9 px, capped at 20.
                        float glowPulse = 0.7f + 0.6f * MathF.Sin(offsetPhase * 0.9f);
                        float glowSize = (4f + headFactor * 12f) * thicknessRatio * glowPulse * config.WispWidth * 0.15f;
                        glowSize = MathF.Min(glowSize, 20f);
                        
                        // Alpha is 0.15 to 0.4 by progress, times a flicker from 0.2 to 1.0; the
                        // colour factor then multiplies by intensity × 0.5.
                        float glowAlpha = (0.15f + headFactor * 0.25f) * (0.6f + 0.4f * MathF.Sin(offsetPhase * 1.1f));
                        Color glowColor = config.Color * (glowAlpha * config.Intensity * 0.5f);
                        float glowRotation = offsetPhase * 0.5f;
                        
                        _spriteBatch.Draw(
                            _glowTexture,
                            offsetScreen,
                            null,
                            glowColor,
                            glowRotation,
                            new Vector2(_glowTexture.Width / 2f, _glowTexture.Height / 2f),
                            glowSize / _glowTexture.Width,
                            SpriteEffects.None,
                            glowDepth
                        );
                    }
                }
            }
            
            _spriteBatch.End();
        }
        
        /// <summary>
        /// Gives each wisp an independent chance per call to emit one sparkle at a random node,
        /// jittered and launched with a random velocity.
        /// </summary>
        private void SpawnWispParticles(List<EnergyWisp> wisps, Matrix world, WeaponGeometry geometry,
            QualitySettings config, float deltaTime)
        {
            // The cap is checked once per call, so a single call can still add up to one particle
            // per wisp past 1000.
            if (_particles.Count >= MaxParticles)
                return;
            
            float spawnMultiplier = config.SparkleMultiplier;
            // Chance per wisp per call is 8 × multiplier × frame time; with multiplier 2 and 0.016
            // s that is 0.256, about one sparkle every four frames per wisp, and at 1 or above
            // every wisp emits on every call.
            float sparkleChance = SparkleSpawnRate * spawnMultiplier * deltaTime;
            
            foreach (var wisp in wisps)
            {
                if (_random.NextDouble() > sparkleChance)
                    continue;
                
                var worldPoints = wisp.GetWorldPoints(geometry, world);
                if (worldPoints.Length < 2)
                    continue;
                
                int segIdx = _random.Next(worldPoints.Length);
                Vector3 worldPos = worldPoints[segIdx];
                
                // Jitter of up to ±0.05 world units on each axis.
                worldPos += new Vector3(
                    (float)(_random.NextDouble() - 0.5) * 0.1f,
                    (float)(_random.NextDouble() - 0.5) * 0.1f,
                    (float)(_random.NextDouble() - 0.5) * 0.1f
                );
                
                // Horizontal speed ±15 and Y speed 10 to 30 at launch; Life 0.3 to 0.7 against a
                // fixed MaxLife of 0.7 means shorter-lived sparkles start partly faded and smaller
                // from their first Update, which also replaces this starting Scale with one
                // derived from BaseScale.
                var particle = new WeaponParticle
                {
                    Position = worldPos,
                    Velocity = new Vector3(
                        ((float)_random.NextDouble() - 0.5f) * 30f,
                        (float)_random.NextDouble() * 20f + 10f,
                        ((float)_random.NextDouble() - 0.5f) * 30f
                    ),
                    Color = config.Color,
                    Life = 0.3f + (float)_random.NextDouble() * 0.4f,
                    MaxLife = 0.7f,
                    Alpha = 1f,
                    BaseScale = 0.2f + (float)_random.NextDouble() * 0.2f,
                    Scale = 0.3f,
                };
                
                _particles.Add(particle);
            }
        }
        
        /// <summary>
        /// Derives the blade frame from the model's source vertices: the longest bounding-box
        /// extent becomes the blade axis, then several signals decide which end is the hilt; the
        /// result is cached per model name and weapon class.
        /// </summary>
        private WeaponGeometry GetWeaponGeometry(LoadedModel model, int itemId = 0)
        {
            // Class is the thousands group of the item id: 2510003 / 1000 = 2510, and 2510 % 1000
            // = 510.
            int classId = (itemId / 1000) % 1000;
            // Class is part of the key because two-handedness changes the hilt choice for the same
            // model.
            string cacheKey = $"{model.Name}:{classId}";
            if (_geometryCache.TryGetValue(cacheKey, out var cached))
                return cached;
            
            var points = new List<Vector3>();
            
            foreach (var mesh in model.Meshes)
            {
                if (mesh.SourceVertices != null)
                {
                    foreach (var v in mesh.SourceVertices)
                    {
                        points.Add(v.Position);
                    }
                }
            }
            
            // A model without source vertices gets a default frame 100 units along +Y; it is not
            // cached, so the vertex scan runs again on the next call.
            if (points.Count == 0)
            {
                return new WeaponGeometry { Center = Vector3.Zero, BladeAxis = Vector3.UnitY, PerpAxis = Vector3.UnitX, OutwardAxis = Vector3.UnitZ, BladeLength = 100f, BladeTip = new Vector3(0, 100f, 0), BladeBase = Vector3.Zero, Min = Vector3.Zero, Max = new Vector3(10, 100, 10) };
            }
            
            Vector3 min = new Vector3(float.MaxValue);
            Vector3 max = new Vector3(float.MinValue);
            foreach (var p in points)
            {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            
            Vector3 bbox = max - min;
            Vector3 raw = (min + max) * 0.5f;
            
            int bladeAxisIdx;
            Vector3 bladeAxis, perpAxis;
            float bladeLength;
            
            // Longest extent wins, with ties going to X, then Y; the perpendicular axis is Y for X
            // and Z blades and X for a Y blade.
            if (bbox.X >= bbox.Y && bbox.X >= bbox.Z)
            {
                bladeAxisIdx = 0;
                bladeAxis = Vector3.UnitX;
                perpAxis = Vector3.UnitY;
                bladeLength = bbox.X;
            }
            else if (bbox.Y >= bbox.X && bbox.Y >= bbox.Z)
            {
                bladeAxisIdx = 1;
                bladeAxis = Vector3.UnitY;
                perpAxis = Vector3.UnitX;
                bladeLength = bbox.Y;
            }
            else
            {
                bladeAxisIdx = 2;
                bladeAxis = Vector3.UnitZ;
                perpAxis = Vector3.UnitY;
                bladeLength = bbox.Z;
            }
            
            float minComp = bladeAxisIdx == 0 ? min.X : bladeAxisIdx == 1 ? min.Y : min.Z;
            float maxComp = bladeAxisIdx == 0 ? max.X : bladeAxisIdx == 1 ? max.Y : max.Z;
            // The range equals bladeLength, as both are the box extent on the chosen axis.
            float axisRange = maxComp - minComp;
            
            // ── ANCHOR DETECTION ──
            // The hilt is at the anchor END, the tip is at the other END.
            // Several signals are combined to decide which end is the anchor.
            
            // Signal 1: Normalized position of the model origin along blade
            float centerT = axisRange > 0.001f ? (0.0f - minComp) / axisRange : 0.5f;
            // centerT is where the model origin sits along the blade, 0 at the min end and 1 at
            // the max end, clamped when the origin lies outside. Example: an extent of −10 to 90
            // gives (0 − (−10)) / 100 = 0.1, near the min end; a range under 0.001 gives 0.5.
            centerT = Math.Clamp(centerT, 0f, 1f);
            
            // Distance of each end from the model origin
            float absMin = MathF.Abs(minComp);
            // The ends' distances from the origin feed only the final fallback.
            float absMax = MathF.Abs(maxComp);
            
            // Is this a 2H weapon?
            bool is2H = TwoHandedWeaponClasses.ContainsKey(classId);
            
            // Signal 2: Thickness at each end (find points NEAR each extreme, check their spread)
            float threshold = axisRange * 0.15f;
            // Vertices within 15% of the range from either end are sampled; their RMS distance
            // from the blade line through the box centre measures how wide that end is.
            float thicknessAtMin = 0f, thicknessAtMax = 0f;
            int countMin = 0, countMax = 0;
            
            Vector3 bboxCenter = raw;
            foreach (var p in points)
            {
                float comp = bladeAxisIdx == 0 ? p.X : bladeAxisIdx == 1 ? p.Y : p.Z;
                Vector3 dist = p - bboxCenter;
                float distOnAxis = Vector3.Dot(dist, bladeAxis);
                // Removing the along-axis part of the offset leaves only the sideways distance
                // from the axis line.
                Vector3 awayFromAxis = dist - bladeAxis * distOnAxis;
                float lateralSq = awayFromAxis.LengthSquared();
                
                // Because of the else-if, a vertex within both bands on a very short range counts
                // only toward the min end.
                if (comp < minComp + threshold)
                {
                    thicknessAtMin += lateralSq;
                    countMin++;
                }
                else if (comp > maxComp - threshold)
                {
                    thicknessAtMax += lateralSq;
                    countMax++;
                }
            }
            
            // RMS is the square root of the mean squared distance; an end with no samples counts
            // as zero width.
            float avgThicknessMin = countMin > 0 ? MathF.Sqrt(thicknessAtMin / countMin) : 0f;
            float avgThicknessMax = countMax > 0 ? MathF.Sqrt(thicknessAtMax / countMax) : 0f;
            // A ratio above 1 means the min end is wider; when the max end is effectively zero
            // wide the ratio falls back to 1, which reaches the distance fallback unless centerT
            // already decided.
            float thicknessRatio = avgThicknessMax > 0.001f ? avgThicknessMin / avgThicknessMax : 1f;
            
            // ── Decide anchor end using ALL signals ──
            bool anchorIsMax = false;
            // The reason only labels the log line.
            string reason = "";
            
            // Signal 1: origin position along the blade
            // centerT < 0.3 = origin near min
            // centerT > 0.7 = origin near max
            // centerT in middle = ambiguous, fall through to thickness
            if (centerT < 0.3f)
            {
                // Signals are tried in order and the first decisive one wins. An origin near the
                // min end makes min the hilt for one-handed classes; two-handed classes (the nine
                // ids in TwoHandedWeaponClasses) take the opposite end, and every branch applies
                // the same reversal.
                anchorIsMax = is2H;
                reason = is2H ? "ANCHOR_2H_NEAR_MIN" : "ANCHOR_1H_NEAR_MIN";
            }
            else if (centerT > 0.7f)
            {
                anchorIsMax = !is2H;
                reason = is2H ? "ANCHOR_2H_NEAR_MAX" : "ANCHOR_1H_NEAR_MAX";
            }
            // Signal 2: thickness at ends
            else if (thicknessRatio > 1.15f)
            {
                // With the origin between 0.3 and 0.7, a min end more than 15% wider makes min the
                // hilt for one-handed classes.
                anchorIsMax = is2H;
                reason = "THICKNESS_MIN_THICKER";
            }
            else if (thicknessRatio < 0.87f)
            {
                // 0.87 is about the reciprocal of 1.15, so either end must be roughly 15% wider to
                // decide.
                anchorIsMax = !is2H;
                reason = "THICKNESS_MAX_THICKER";
            }
            // Signal 3: distance of ends from origin (fallback for very close thickness ratios)
            else
            {
                // Last resort: the end closer to the origin is the hilt for one-handed classes,
                // and equal distances pick the max end for them.
                bool anchorAtMin = absMax > absMin;
                anchorIsMax = is2H ? anchorAtMin : !anchorAtMin;
                reason = "DIST_FALLBACK";
            }
            
            // ── Compute center, tip, base based on anchor end ──
            Vector3 center, tip, bladeBase;
            
            // Base and tip sit on the box's two end faces, centred on the other two axes; when the
            // hilt is the max end, bladeAxis is negated so it always points from base to tip.
            if (bladeAxisIdx == 0)
            {
                if (anchorIsMax)
                {
                    center = new Vector3(max.X, raw.Y, raw.Z);
                    tip    = new Vector3(min.X, raw.Y, raw.Z);
                    bladeAxis = -Vector3.UnitX;
                }
                else
                {
                    center = new Vector3(min.X, raw.Y, raw.Z);
                    tip    = new Vector3(max.X, raw.Y, raw.Z);
                }
            }
            else if (bladeAxisIdx == 1)
            {
                if (anchorIsMax)
                {
                    center = new Vector3(raw.X, max.Y, raw.Z);
                    tip    = new Vector3(raw.X, min.Y, raw.Z);
                    bladeAxis = -Vector3.UnitY;
                }
                else
                {
                    center = new Vector3(raw.X, min.Y, raw.Z);
                    tip    = new Vector3(raw.X, max.Y, raw.Z);
                }
            }
            else
            {
                if (anchorIsMax)
                {
                    center = new Vector3(raw.X, raw.Y, max.Z);
                    tip    = new Vector3(raw.X, raw.Y, min.Z);
                    bladeAxis = -Vector3.UnitZ;
                }
                else
                {
                    center = new Vector3(raw.X, raw.Y, min.Z);
                    tip    = new Vector3(raw.X, raw.Y, max.Z);
                }
            }
            
            // Center and BladeBase hold the same hilt point. OutwardAxis = bladeAxis × perpAxis
            // flips with the blade: for a Y blade, UnitY × UnitX = −UnitZ, while (−UnitY) × UnitX
            // = +UnitZ.
            var geom = new WeaponGeometry
            {
                Center = center,
                BladeAxis = bladeAxis,
                PerpAxis = perpAxis,
                OutwardAxis = Vector3.Cross(bladeAxis, perpAxis),
                BladeLength = bladeLength,
                BladeTip = tip,
                BladeBase = center,
                Min = min,
                Max = max,
            };
            
            _geometryCache[cacheKey] = geom;
            
            // Logged once per cache key, since later calls return from the cache before reaching
            // here.
            string flip = anchorIsMax ? "FLIPPED" : "NORMAL";
            string weaponType = is2H ? "2H" : "1H";
            LogFile.Write($"[WeaponGlow] Cached geometry for '{model.Name}' (class={classId}, {weaponType}): " +
                $"length={bladeLength:F2}, axis={bladeAxis} ({flip} via {reason}), " +
                $"anchorT={centerT:F2}, thicknessRatio={thicknessRatio:F2}, " +
                $"base={center}, tip={tip}");
            return geom;
        }

        /// <summary>
        /// Draws every sparkle from all weapons in one additive batch with the current camera
        /// matrices.
        /// </summary>
        public void DrawParticles()
        {
            if (_spriteBatch == null || _sparkleTexture == null || _graphicsDevice == null)
                return;
            
            // Skips Begin and End entirely when there is nothing to draw.
            if (_particles.Count == 0)
                return;
            
            _spriteBatch.Begin(
                SpriteSortMode.BackToFront,
                BlendState.Additive,
                SamplerState.LinearClamp,
                DepthStencilState.DepthRead,
                RasterizerState.CullNone
            );
            
            foreach (var p in _particles)
            {
                Vector3 projected = _graphicsDevice.Viewport.Project(p.Position, _projection, _view, Matrix.Identity);
                
                if (projected.Z < 0 || projected.Z > 1)
                    continue;
                
                Vector2 screenPos = new Vector2(projected.X, projected.Y);
                // Size runs from the particle's own scale near the camera down to half at the far
                // plane: Z 0.5 gives 0.75 × Scale on the 16 px texture.
                float scale = p.Scale * (1f - projected.Z * 0.5f);
                // Colour is multiplied by alpha, which under additive blending fades both the
                // colour and its coverage.
                Color drawColor = p.Color * p.Alpha;
                float particleDepth = MathHelper.Clamp(projected.Z - 0.0001f, 0f, 1f);
                
                _spriteBatch.Draw(
                    _sparkleTexture,
                    screenPos,
                    null,
                    drawColor,
                    0f,
                    new Vector2(_sparkleTexture.Width / 2f, _sparkleTexture.Height / 2f),
                    scale,
                    SpriteEffects.None,
                    particleDepth
                );
            }
            
            _spriteBatch.End();
        }
        
        public void SpawnParticles(LoadedModel model, Matrix world, ItemQuality quality, float deltaTime = 0.016f)
        {
            // No-op - all particle spawning handled by wisp system
        }
        
        /// <summary>
        /// Drops all sparkles and live wisps; ghost history and cached geometry stay, so ghosts
        /// keep fading through Update and the next draw of each weapon creates new random wisps.
        /// </summary>
        public void ClearParticles()
        {
            _particles.Clear();
            _weaponWisps.Clear();
        }

        /// <summary>Removes wisps for a specific weapon (when player unequips).</summary>
        public void RemoveWeaponWisps(uint ownerUid, int slot)
        {
            // Only the live wisps go; the weapon's history expires on its own in Update within 2.5
            // s.
            _weaponWisps.Remove((ownerUid, slot));
        }
        
        // ── External light passes (for bloom recomposite) ──────────
        
        /// <summary>
        /// Yields one screen position + wisp color per weapon, taken from the
        /// average node position of its latest wisp snapshot.
        /// </summary>
        public IEnumerable<(Vector2 ScreenPos, Color Color)> GetActiveGlowPositions()
        {
            // Positions come from each weapon's newest snapshot rather than its live wisps, so a
            // weapon is reported until its history expires.
            if (_wispHistory.Count == 0) yield break;
            
            foreach (var kvp in _wispHistory)
            {
                var history = kvp.Value;
                if (history.Count == 0) continue;
                
                // Use the latest snapshot
                WispSnapshot? latest = null;
                foreach (var snap in history)
                {
                    // Picks the greatest Time by scanning rather than by taking the queue's last
                    // element.
                    if (latest == null || snap.Time > latest.Time)
                        latest = snap;
                }
                if (latest == null || latest.WispPoints.Count == 0) continue;
                
                // Compute average world position for this weapon
                Vector3 avgWorld = Vector3.Zero;
                int count = 0;
                // The average takes every stored node, including nodes with negative progress that
                // the draw passes leave out.
                foreach (var wispArr in latest.WispPoints)
                {
                    foreach (var pt in wispArr)
                    {
                        avgWorld += pt;
                        count++;
                    }
                }
                if (count == 0) continue;
                avgWorld /= count;
                
                // Project to screen
                Vector4 projected = Vector4.Transform(new Vector4(avgWorld, 1f), _view * _projection);
                // W at or below zero means the point is at or behind the camera plane, where
                // dividing by W would flip or blow up the result.
                if (projected.W <= 0f) continue;
                Vector3 ndc = new Vector3(projected.X / projected.W, projected.Y / projected.W, projected.Z / projected.W);
                // NDC x and y in −1..1 map to pixels, with y flipped because screen y grows
                // downward; NDC (0, 0) lands at the viewport centre.
                float screenX = (ndc.X + 1f) * 0.5f * _graphicsDevice.Viewport.Width;
                float screenY = (1f - ndc.Y) * 0.5f * _graphicsDevice.Viewport.Height;
                
                yield return (new Vector2(screenX, screenY), latest.Color);
            }
        }
        
        /// <summary>
        /// Re-renders every stored wisp snapshot as glow points with decayed alpha.
        /// Used during the post-bloom recomposite pass.
        /// </summary>
        public void DrawWispsAsLightSources()
        {
            // Draws every snapshot of every weapon with its 0.5^age fade and none of
            // DrawWeaponGlow's LOD skipping, issuing one sprite batch per stored snapshot.
            if (_spriteBatch == null || _glowTexture == null || _graphicsDevice == null)
                return;
            
            // Update drops snapshots older than the ghosting window, so a weapon that has stopped
            // drawing fades out here within it.
            foreach (var kvp in _wispHistory)
            {
                var history = kvp.Value;
                var currentTime = _animationTime;
                
                foreach (var snapshot in history)
                {
                    float ghostAge = currentTime - snapshot.Time;
                    
                    float ghostAlpha = MathF.Pow(GhostingDecayPerSecond, ghostAge);
                    
                    // Settings are rebuilt from the snapshot's own intensity, width and colour, so
                    // each light matches that snapshot's ghost apart from LOD.
                    DrawWispsFromSnapshot(snapshot, new QualitySettings(0, snapshot.Intensity, snapshot.WispWidth, 0f, snapshot.Color), ghostAlpha);
                }
            }
        }

        /// <summary>
        /// Releases the effect, the sprite batch and the three textures and empties every
        /// collection; the GraphicsDevice came from the caller and is not disposed here.
        /// </summary>
        public void Dispose()
        {
            _glowEffect?.Dispose();
            _spriteBatch?.Dispose();
            _sparkleTexture?.Dispose();
            _streakTexture?.Dispose();
            _glowTexture?.Dispose();
            _particles.Clear();
            _weaponWisps.Clear();
            _wispHistory.Clear();
            _lastCaptureTime.Clear();
            _geometryCache.Clear();
        }
    }
}
