/*
 * Generates white alpha-mask textures from code, simulates pooled particles per emitter, and draws
 * them with SpriteBatch in 2D or as camera-facing quads in 3D. Initialize, or BeginInitialization
 * followed by repeated AdvanceInitialization, creates the SpriteBatch and caches the startup
 * textures; the 2D draw methods do nothing until then. CreateEmitter parses an emitter's config
 * once, seeds its own SFC32 generator and adds it to a list. Each frame, Update advances every
 * emitter: it spawns particles by timed bursts, repeating bursts or a steady rate, integrates the
 * live particles and drops emitters that are finished or expired. The draw paths colour each
 * particle by variant, gradient or start/end lerp and size it by curve, scale mode or lerp. The
 * static capture state is shared by every instance and makes emitter seeds repeatable from an
 * identity string or from creation order.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RenraDex.Game.Rendering.Effects
{
    /// <summary>
    /// Owns GPU resources made on the given device: the cached textures, the SpriteBatch and a
    /// lazily built BasicEffect. Dispose releases the textures and the SpriteBatch and empties the
    /// emitter list.
    /// </summary>
    public class ProceduralParticleSystem
    {
        /// <summary>
        /// Used to create the textures, the SpriteBatch and the BasicEffect, and its render states
        /// are changed and then restored by DrawEmitterAt3D.
        /// </summary>
        private readonly GraphicsDevice _graphicsDevice;

        /// <summary>
        /// Session-frozen seed for hitframe-capture mode. Null (the default)
        /// seeds each emitter's RNG from the tick count.
        /// </summary>
        public static uint? CaptureSeed { get; set; } = null;

        /// <summary>
        /// Starts a capture session and resets the creation-order counter.
        /// </summary>
        public static void BeginCapture(uint seed)
        {
            // CaptureSeed is static, so starting a capture changes how CreateEmitter seeds new
            // emitters on every instance of this class, not just one.
            CaptureSeed = seed;
            // Resetting the ordinal means two sessions with the same seed that create emitters in
            // the same order give the n-th emitter the same ordinal, and so the same seed.
            _captureEmitterCounter = 0;
        }

        /// <summary>Ends the capture session; emitters revert to tick-count seeding.</summary>
        public static void EndCapture() { CaptureSeed = null; }

        // Per-session creation counter, used to seed emitters that have no identity.
        private static int _captureEmitterCounter;

        /// <summary>
        /// FNV-1a hash of the emitter's identity string. Without an identity, the
        /// creation ordinal is hashed instead.
        /// </summary>
        internal static uint IdentityHash(string identity, int ordinal)
        {
            // With no identity, the ordinal is multiplied by an odd constant in unchecked
            // arithmetic, which wraps modulo 2^32; ordinal 0 gives 0, so the first emitter of a
            // session is seeded with the capture seed unchanged.
            if (string.IsNullOrEmpty(identity))
                return unchecked((uint)ordinal * 0x9E3779B9u);

            // These are the 32-bit FNV offset basis and prime; changing either one changes the
            // seed of every named emitter in capture mode.
            const uint fnvOffset = 0x811C9DC5u;
            const uint fnvPrime = 0x01000193u;

            uint h = fnvOffset;
            // Each UTF-16 char is XORed in before the multiply, so the hash depends on character
            // order: "ab" and "ba" give different seeds.
            foreach (char c in identity)
            {
                h ^= c;
                h *= fnvPrime;
            }
            return h;
        }

        /// <summary>
        /// Returns the first <paramref name="count"/> doubles of an SFC32 stream
        /// seeded with <paramref name="seed"/>.
        /// </summary>
        public static double[] DumpRandomStream(uint seed, int count)
        {
            // A fresh generator is used, so the dump leaves every emitter's state alone; passing
            // the same seed an emitter was built with yields the values that emitter's first draws
            // consume. A count of 0 returns an empty array.
            var rng = new Sfc32(seed);
            var values = new double[count];
            for (int i = 0; i < count; i++)
                values[i] = rng.NextDouble();
            return values;
        }

        // Active emitters
        private readonly List<ParticleEmitter> _emitters = new List<ParticleEmitter>();

        // Pre-generated procedural textures
        private readonly Dictionary<string, Texture2D> _proceduralTextures = new Dictionary<string, Texture2D>();

        // Stable default-content startup order, flattened so load() can yield between assets.
        private static readonly string[] StartupShapes = {
            "circle", "square", "spark", "star", "ring",
            "blood_splatter", "starburst", "arc_slash", "thrust_line", "smash_burst", "glow"
        };
        /// <summary>
        /// Index of the next entry of StartupShapes to generate; BeginInitialization sets it back
        /// to 0.
        /// </summary>
        private int _startupTextureIndex;
        
        // SpriteBatch for rendering
        private SpriteBatch _spriteBatch;
        
        // Default texture size
        private const int DefaultTextureSize = 64;

        // 3D billboard rendering resources
        private VertexPositionColorTexture[] _particleVertices;
        /// <summary>
        /// Built together with _particleVertices on the first 3D draw; holds the
        /// two-triangles-per-quad pattern for MaxParticlesPerBatch quads.
        /// </summary>
        private short[] _particleIndices;
        /// <summary>
        /// Created on the first DrawEmitterAt3D call and reused for every later 3D draw.
        /// </summary>
        private BasicEffect _particleEffect;
        /// <summary>
        /// 512 quads need 2048 vertices, so every index fits in a short; an emitter's live
        /// particles beyond the first 512 found are not drawn by the 3D path.
        /// </summary>
        private const int MaxParticlesPerBatch = 512;

        /// <summary>
        /// Small-state SFC32 generator used for per-emitter particle randomness.
        /// </summary>
        internal sealed class Sfc32
        {
            // Sfc32 state: four uint registers.
            private uint _a, _b, _c, _d;

            /// <summary>
            /// The seed is XORed into three registers with distinct constants and the counter d
            /// starts at 1, then 12 outputs are discarded so that nearby seeds such as 1 and 2 have
            /// diverged before the first value is used.
            /// </summary>
            public Sfc32(uint seed)
            {
                _a = seed ^ 0x9E3779B9;
                _b = seed ^ 0x243F6A88;
                _c = seed ^ 0xB7E15162;
                _d = 1u;
                for (int i = 0; i < 12; i++) NextUInt();            // 12 spin-ups for seed diffusion
            }

            public uint NextUInt()
            {
                // The output is taken before the state advances; d goes up by one every call, so
                // the state still changes even if a, b and c repeat.
                uint result = _a + _b + _d;
                _d++;
                _a = _b ^ (_b >> 9);
                _b = _c + (_c << 3);
                // Shifting left 21 and right 11 over 32 bits is a rotation of c by 21 bits to the
                // left.
                _c = (_c << 21) | (_c >> 11);   // rotate left by 21
                _c += result;
                return result;
            }

            /// <summary>
            /// Dividing by 2^32 keeps the result in [0, 1): the largest uint, 4294967295, gives a
            /// value just below 1.
            /// </summary>
            public double NextDouble() => NextUInt() / 4294967296.0;            // 2^32

            // Scales NextDouble into [0, exclusiveMax).
            public int Next(int exclusiveMax)
            {
                // A zero or negative bound returns 0 instead of throwing; SpawnParticle only calls
                // this with a variant count of at least 1.
                if (exclusiveMax <= 0) return 0;
                int result = (int)(NextDouble() * exclusiveMax);
                // NextDouble is below 1, so the product is below exclusiveMax in exact arithmetic;
                // the clamp only matters if rounding carries it up to the bound.
                return result < exclusiveMax ? result : exclusiveMax - 1;   // vanishingly rare edge case
            }
        }


        /// <summary>
        /// Only the device is stored; nothing is created until BeginInitialization, so the 2D draw
        /// methods return early before then.
        /// </summary>
        public ProceduralParticleSystem(GraphicsDevice graphicsDevice)
        {
            _graphicsDevice = graphicsDevice;
        }

        /// <summary>
        /// Initialize the particle system and generate procedural textures
        /// </summary>
        public void Initialize()
        {
            // Runs the incremental startup to completion in one call; the loop body is empty
            // because AdvanceInitialization does all the work and reports when it is done.
            BeginInitialization();
            while (!AdvanceInitialization())
            {
            }
        }

        internal void BeginInitialization()
        {
            // ??= keeps an existing SpriteBatch, so starting initialization again does not create
            // a second one.
            _spriteBatch ??= new SpriteBatch(_graphicsDevice);
            // Restarting walks the startup list again, but shapes already in the cache come
            // straight back from GenerateProceduralTexture without new GPU work.
            _startupTextureIndex = 0;
        }

        // Generates one startup texture per call; returns true once all are done.
        internal bool AdvanceInitialization()
        {
            // Calls made after completion return true right away and do not log a second time.
            if (_startupTextureIndex >= StartupShapes.Length)
                return true;
            // Post-increment: the current shape is generated, then the index moves on, so after
            // the eleventh call it equals StartupShapes.Length.
            GenerateProceduralTexture(StartupShapes[_startupTextureIndex++]);
            // Returns false while shapes remain; the log line is written only on the call that
            // produces the last texture.
            if (_startupTextureIndex != StartupShapes.Length)
                return false;
            LogFile.Write("[ProceduralParticleSystem] Initialized with procedural textures");
            return true;
        }

        /// <summary>
        /// Generate a procedural texture for particle effects
        /// </summary>
        private Texture2D GenerateProceduralTexture(string shape)
        {
            // The cache key is the exact string passed in, so the lookup is case-sensitive even
            // though shape matching below lowercases the name.
            if (_proceduralTextures.TryGetValue(shape, out var existing))
            {
                return existing;
            }

            // Every generated texture is DefaultTextureSize square (64x64); it is disposed below
            // if filling it fails.
            var texture = new Texture2D(_graphicsDevice, DefaultTextureSize, DefaultTextureSize);
            var pixels = new Color[DefaultTextureSize * DefaultTextureSize];
            
            // For 64 pixels, center is 32 and radius 31; pixel x = 0 lies 32 units from the
            // center, so the outermost row and column fall outside the radius.
            float center = DefaultTextureSize / 2f;
            float radius = center - 1;

            // Matching ignores case, several aliases share one generator, and unknown names fall
            // back to the circle; each distinct input string is still cached under its own key, so
            // "Circle" and "circle" become two textures with the same pixels.
            switch (shape.ToLowerInvariant())
            {
                case "circle":
                    GenerateCircleTexture(pixels, center, radius);
                    break;
                case "square":
                    GenerateSquareTexture(pixels);
                    break;
                case "spark":
                    GenerateSparkTexture(pixels, center, radius);
                    break;
                case "star":
                    GenerateStarTexture(pixels, center, radius);
                    break;
                case "ring":
                    GenerateRingTexture(pixels, center, radius);
                    break;
                case "blood_splatter":
                case "splatter":
                    GenerateBloodSplatterTexture(pixels, center, radius);
                    break;
                case "starburst_8ray":
                case "starburst":
                    GenerateStarburstTexture(pixels, center, radius, 8);
                    break;
                case "slash":
                case "arc_slash":
                    GenerateArcSlashTexture(pixels, center, radius);
                    break;
                case "thrust":
                case "thrust_line":
                    GenerateThrustLineTexture(pixels, center, radius);
                    break;
                case "smash":
                case "smash_burst":
                    GenerateSmashBurstTexture(pixels, center, radius);
                    break;
                case "glow":
                    GenerateGlowTexture(pixels, center, radius);
                    break;
                default:
                    GenerateCircleTexture(pixels, center, radius);
                    break;
            }

            // If SetData throws, the texture is disposed and the error is rethrown; nothing is
            // cached, so the next request for this shape tries again.
            try
            {
                texture.SetData(pixels);
            }
            catch
            {
                texture.Dispose();
                throw;
            }
            // Stored under the original string, which is the key that GetTexture and later calls
            // look up.
            _proceduralTextures[shape] = texture;
            return texture;
        }

        /// <summary>
        /// Alpha is (1 - d/r)^2, clamped: 1 at the center and 0 at or beyond 31 pixels. For example
        /// d = 15.5 gives 1 - 0.5 = 0.5, squared to 0.25.
        /// </summary>
        private void GenerateCircleTexture(Color[] pixels, float center, float radius)
        {
            for (int y = 0; y < DefaultTextureSize; y++)
            {
                for (int x = 0; x < DefaultTextureSize; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float dist = MathF.Sqrt(dx * dx + dy * dy);
                    float alpha = MathHelper.Clamp(1f - (dist / radius), 0f, 1f);
                    alpha *= alpha; // Smooth falloff
                    pixels[y * DefaultTextureSize + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
        }

        /// <summary>
        /// Uses the larger of the normalized x and y distances from 32, so alpha is constant along
        /// square outlines; pixel (48, 32) has dist 0.5 and alpha 0.25.
        /// </summary>
        private void GenerateSquareTexture(Color[] pixels)
        {
            for (int y = 0; y < DefaultTextureSize; y++)
            {
                for (int x = 0; x < DefaultTextureSize; x++)
                {
                    float dx = MathF.Abs(x - 32f) / 32f;
                    float dy = MathF.Abs(y - 32f) / 32f;
                    float dist = MathF.Max(dx, dy);
                    float alpha = MathHelper.Clamp(1f - dist, 0f, 1f);
                    alpha *= alpha;
                    pixels[y * DefaultTextureSize + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
        }

        /// <summary>
        /// Horizontal distance is weighted by 4 under the root, so alpha reaches 0 at half the
        /// radius sideways (about 15.5 px) but at the full radius vertically; the 1.5 power
        /// sharpens the fade.
        /// </summary>
        private void GenerateSparkTexture(Color[] pixels, float center, float radius)
        {
            for (int y = 0; y < DefaultTextureSize; y++)
            {
                for (int x = 0; x < DefaultTextureSize; x++)
                {
                    float dx = (x - center) / radius;
                    float dy = (y - center) / radius;
                    // Elongated in vertical direction (spark trail effect)
                    float dist = MathF.Sqrt(dx * dx * 4f + dy * dy);
                    float alpha = MathHelper.Clamp(1f - dist, 0f, 1f);
                    alpha = MathF.Pow(alpha, 1.5f);
                    pixels[y * DefaultTextureSize + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
        }

        /// <summary>
        /// Averaging min(|dx|, |dy|) with radial distance makes alpha fall off more slowly along
        /// the axes. On the x axis at dx = 1, combined is 0.5 and alpha 0.25; on the diagonal at dx
        /// = dy = 0.5, combined is about 0.60 and alpha about 0.16.
        /// </summary>
        private void GenerateStarTexture(Color[] pixels, float center, float radius)
        {
            for (int y = 0; y < DefaultTextureSize; y++)
            {
                for (int x = 0; x < DefaultTextureSize; x++)
                {
                    float dx = (x - center) / radius;
                    float dy = (y - center) / radius;
                    // Star shape: 4 points
                    float star = MathF.Min(MathF.Abs(dx), MathF.Abs(dy));
                    float dist = MathF.Sqrt(dx * dx + dy * dy);
                    float combined = star * 0.5f + dist * 0.5f;
                    float alpha = MathHelper.Clamp(1f - combined, 0f, 1f);
                    alpha *= alpha;
                    pixels[y * DefaultTextureSize + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
        }

        /// <summary>
        /// The ring is centered at 0.7 * radius (about 21.7 px) with a half-width of 0.3 * radius
        /// (about 9.3 px): alpha is 1 at 21.7 px and falls quadratically to 0 at about 12.4 px and
        /// 31 px.
        /// </summary>
        private void GenerateRingTexture(Color[] pixels, float center, float radius)
        {
            float innerRadius = radius * 0.3f;
            for (int y = 0; y < DefaultTextureSize; y++)
            {
                for (int x = 0; x < DefaultTextureSize; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float dist = MathF.Sqrt(dx * dx + dy * dy);
                    float ringDist = MathF.Abs(dist - radius * 0.7f);
                    float alpha = MathHelper.Clamp(1f - (ringDist / innerRadius), 0f, 1f);
                    alpha *= alpha;
                    pixels[y * DefaultTextureSize + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
        }

        /// <summary>
        /// Five blobs, each with a base radius changed by angle through sin(5θ)·0.15 + sin(8θ)·0.1,
        /// so the edge lies between 0.75 and 1.25 of the base size. Each pixel takes the largest
        /// linear falloff times blob alpha over the blobs. No randomness is used, so every
        /// generation gives the same texture.
        /// </summary>
        private void GenerateBloodSplatterTexture(Color[] pixels, float center, float radius)
        {
            // Blood splatter has irregular edges and drip shapes
            var dripX = new[] { center, center - radius * 0.3f, center + radius * 0.4f, center - radius * 0.2f, center + radius * 0.15f };
            var dripY = new[] { center, center - radius * 0.2f, center - radius * 0.1f, center + radius * 0.3f, center + radius * 0.35f };
            var dripSizes = new[] { radius * 0.8f, radius * 0.5f, radius * 0.4f, radius * 0.45f, radius * 0.35f };
            var dripAlphas = new[] { 1f, 0.8f, 0.7f, 0.75f, 0.6f };

            for (int y = 0; y < DefaultTextureSize; y++)
            {
                for (int x = 0; x < DefaultTextureSize; x++)
                {
                    float maxAlpha = 0f;
                    
                    for (int i = 0; i < dripX.Length; i++)
                    {
                        float dx = x - dripX[i];
                        float dy = y - dripY[i];
                        float dist = MathF.Sqrt(dx * dx + dy * dy);
                        
                        // Irregular boundary using noise
                        float angle = MathF.Atan2(dy, dx);
                        float noise = MathF.Sin(angle * 5f) * 0.15f + MathF.Sin(angle * 8f) * 0.1f;
                        float effectiveRadius = dripSizes[i] * (1f + noise);
                        
                        if (dist < effectiveRadius)
                        {
                            float alpha = (1f - dist / effectiveRadius) * dripAlphas[i];
                            maxAlpha = MathF.Max(maxAlpha, alpha);
                        }
                    }
                    
                    maxAlpha = MathHelper.Clamp(maxAlpha, 0f, 1f);
                    pixels[y * DefaultTextureSize + x] = new Color(1f, 1f, 1f, maxAlpha);
                }
            }
        }

        /// <summary>
        /// rayMultiplier runs from 0.2 to 1.0, so the edge swings between 0.2 * radius (6.2 px) and
        /// the full 31 px; sin(8θ) has 8 positive peaks in a turn, which gives the 8 rays for
        /// rayCount 8.
        /// </summary>
        private void GenerateStarburstTexture(Color[] pixels, float center, float radius, int rayCount)
        {
            for (int y = 0; y < DefaultTextureSize; y++)
            {
                for (int x = 0; x < DefaultTextureSize; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float dist = MathF.Sqrt(dx * dx + dy * dy);
                    
                    // Star pattern: variable radius based on angle
                    float angle = MathF.Atan2(dy, dx);
                    float rayMultiplier = MathF.Sin(angle * rayCount) * 0.4f + 0.6f;
                    
                    // Because rayMultiplier never drops below 0.2, the denominator stays positive
                    // at every angle.
                    float normalizedDist = dist / (radius * rayMultiplier);
                    float alpha = MathHelper.Clamp(1f - normalizedDist, 0f, 1f);
                    alpha = MathF.Pow(alpha, 1.5f);
                    
                    pixels[y * DefaultTextureSize + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
        }

        /// <summary>
        /// innerRadius is used here as the y coordinate of the arc's center, 32 + 46.5 = 78.5,
        /// below the texture; the arc has radius about 55.8, so straight up from the center at x =
        /// 32 it crosses y ≈ 22.7.
        /// </summary>
        private void GenerateArcSlashTexture(Color[] pixels, float center, float radius)
        {
            float innerRadius = center + radius * 1.5f; // Center below
            float arcRadius = radius * 1.8f;
            float arcWidth = 3f;
            
            for (int y = 0; y < DefaultTextureSize; y++)
            {
                for (int x = 0; x < DefaultTextureSize; x++)
                {
                    float dx = x - center;
                    float dy = y - innerRadius;
                    float dist = MathF.Sqrt(dx * dx + dy * dy);
                    
                    float alpha = 0f;
                    
                    // Arc shape: curved line above center
                    if (dy < 0) // Above center line
                    {
                        // Pixels within 3 px of the arc get alpha, and the square root makes the
                        // band brighter across its width; pixels below the center row (dy >= 0)
                        // stay fully transparent.
                        float arcDist = MathF.Abs(dist - arcRadius);
                        if (arcDist < arcWidth)
                        {
                            alpha = 1f - (arcDist / arcWidth);
                            alpha = MathF.Pow(alpha, 0.5f);
                            
                            // Fade based on horizontal position
                            float horizFade = MathF.Abs(dx) / 32f;
                            // The fade reaches zero at 32 px from the middle column, so the arc
                            // tapers to nothing at the left and right edges.
                            alpha *= MathF.Max(0f, 1f - horizFade * horizFade);
                        }
                    }
                    
                    pixels[y * DefaultTextureSize + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
        }

        /// <summary>
        /// A thin horizontal line through row 32 whose half-thickness grows from 1.25 px at x = 0
        /// to about 3.2 px at x = 63, plus a wider streak to the right of x ≈ 44.4 (center + 0.4 *
        /// radius).
        /// </summary>
        private void GenerateThrustLineTexture(Color[] pixels, float center, float radius)
        {
            float lineWidth = 2.5f;
            float trailStart = center + radius * 0.4f;
            
            for (int y = 0; y < DefaultTextureSize; y++)
            {
                for (int x = 0; x < DefaultTextureSize; x++)
                {
                    float dy = MathF.Abs(y - center);
                    
                    float alpha = 0f;
                    
                    // Horizontal line, thickening along x
                    float progress = x / 64f;
                    float thickness = lineWidth * (0.5f + progress * 0.8f);
                    
                    if (dy < thickness)
                    {
                        // Line main body
                        alpha = 1f - (dy / thickness);
                        alpha = MathF.Pow(alpha, 0.4f);
                        
                        // Fade in at the start of the line
                        float trailFade = MathF.Min(1f, x / 12.8f);
                        // x / 12.8 reaches 1 at one fifth of the 64-pixel width, so only the first
                        // 13 columns of the line fade in.
                        alpha *= trailFade;
                    }
                    
                    // Wider streak towards the tip
                    if (x > trailStart)
                    {
                        // trailProgress goes from 0 just right of trailStart to almost 1 at x =
                        // 63, so the streak's half-width shrinks from 16 px toward 0 at the right
                        // edge.
                        float trailProgress = (x - trailStart) / (64f - trailStart);
                        float streakWidth = 16f * (1f - trailProgress);
                        
                        if (dy < streakWidth)
                        {
                            float streakAlpha = 1f - (dy / streakWidth);
                            streakAlpha = MathF.Pow(streakAlpha, 0.3f);
                            streakAlpha *= 1f - trailProgress * 0.3f; // Fade
                            // Taking the maximum keeps whichever of the line or the streak is
                            // brighter, instead of adding them.
                            alpha = MathF.Max(alpha, streakAlpha);
                        }
                    }
                    
                    pixels[y * DefaultTextureSize + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
        }

        /// <summary>
        /// The circle is split into 12 angular sectors with alternating long (0.95r ≈ 29.5 px) and
        /// short (0.65r ≈ 20.2 px) spikes over a core of 0.25r ≈ 7.75 px. Inside the shape alpha is
        /// 0.9, rising to 1 within 2 px of the edge or within 1.5 core radii (≈11.6 px); a 2-px
        /// glow outside fades from 0.3 to 0.
        /// </summary>
        private void GenerateSmashBurstTexture(Color[] pixels, float center, float radius)
        {
            int spikes = 12;
            float outerRadius = radius * 0.95f;
            float innerRadius = radius * 0.65f;
            float coreRadius = radius * 0.25f;
            float sharpness = 4f;
            
            for (int y = 0; y < DefaultTextureSize; y++)
            {
                for (int x = 0; x < DefaultTextureSize; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float dist = MathF.Sqrt(dx * dx + dy * dy);
                    float angle = MathF.Atan2(dy, dx);
                    
                    // Normalize angle to 0-2π
                    if (angle < 0) angle += MathF.PI * 2f;
                    
                    // Sharp spiky burst
                    float normalizedAngle = (angle / (MathF.PI * 2f)) * spikes;
                    // After the angle is moved into [0, 2π), the floor gives a sector index from 0
                    // to 11; even sectors are the long spikes.
                    int spikeIndex = (int)MathF.Floor(normalizedAngle);
                    float spikeProgress = normalizedAngle - spikeIndex;
                    
                    // spikeShape is 1 at the middle of a sector and 0 at its borders, sharpened by
                    // the 4th power: spikeProgress 0.5 gives 1, and 0.25 gives 0.5^4 = 0.0625, so
                    // spikes are narrow.
                    float spikeShape = MathF.Pow(1f - MathF.Abs(spikeProgress * 2f - 1f), sharpness);
                    float radiusAtAngle = spikeIndex % 2 == 0 ? outerRadius : innerRadius;
                    float effectiveRadius = coreRadius + spikeShape * (radiusAtAngle - coreRadius);
                    
                    float alpha = 0f;
                    if (dist <= effectiveRadius)
                    {
                        alpha = 0.9f;
                        // Edge glow
                        if (effectiveRadius - dist < 2f)
                        {
                            alpha = 1f;
                        }
                        // Core (bright center)
                        if (dist < coreRadius * 1.5f)
                        {
                            alpha = 1f;
                        }
                    }
                    else
                    {
                        // Soft outer glow
                        if (dist < effectiveRadius + 2f)
                        {
                            alpha = (1f - (dist - effectiveRadius) / 2f) * 0.3f;
                        }
                    }
                    
                    pixels[y * DefaultTextureSize + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
        }

        /// <summary>
        /// sin(dπ)·(1 - d)·0.8 is 0 at the center and at the radius, so this draws a soft halo
        /// whose peak, about 0.46, lies near 0.35 of the radius.
        /// </summary>
        private void GenerateGlowTexture(Color[] pixels, float center, float radius)
        {
            for (int y = 0; y < DefaultTextureSize; y++)
            {
                for (int x = 0; x < DefaultTextureSize; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float dist = MathF.Sqrt(dx * dx + dy * dy) / radius;
                    
                    // Soft gaussian glow
                    float alpha = 0f;
                    if (dist < 1f)
                    {
                        float gaussian = MathF.Sin(dist * MathF.PI);
                        float falloff = 1f - dist;
                        alpha = gaussian * falloff * 0.8f;
                    }
                    
                    pixels[y * DefaultTextureSize + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
        }

        /// <summary>
        /// Create a new particle emitter from configuration
        /// </summary>
        public ParticleEmitter CreateEmitter(ParticleConfig config, Vector2 position, float duration = 0f, string identity = null)
        {
            // The pool is sized once from MaxParticles; 0 gives an empty pool where SpawnParticle
            // always finds no slot. The Config object is referenced, not copied, so later changes
            // to its numeric settings show up on the next update.
            var emitter = new ParticleEmitter
            {
                Config = config,
                Position = position,
                Rotation = 0f,
                ElapsedTime = 0f,
                SpawnAccumulator = 0f,
                BurstTimer = 0f,
                Particles = new Particle[config.Emitter.MaxParticles],
                ActiveCount = 0,
                IsFinished = false,
                Duration = duration,
                AttachedEntityUID = 0
            };

            // Pre-parse colors
            emitter.ParsedColorStart = ParseColor(config.Particle.ColorStart);
            // Colors are parsed once here, so changing the config's color strings afterwards does
            // not affect this emitter.
            emitter.ParsedColorEnd = ParseColor(config.Particle.ColorEnd);

            // Pre-parse gradient colors if available
            if (config.Particle.ColorGradient is not null && config.Particle.ColorGradient.Count > 0)
            {
                // Stops are kept in list order; InterpolateColor searches segments in that order,
                // so the positions must be ascending.
                emitter.ParsedGradient = new List<(float Position, Color Color)>();
                foreach (var stop in config.Particle.ColorGradient)
                {
                    emitter.ParsedGradient.Add((stop.Position, ParseColor(stop.Color)));
                }
            }

            // Pre-parse color variants if available  
            if (config.Particle.ColorVariants is not null && config.Particle.ColorVariants.Count > 0)
            {
                emitter.ParsedColorVariants = new List<Color>();
                foreach (var variant in config.Particle.ColorVariants)
                {
                    emitter.ParsedColorVariants.Add(ParseColor(variant));
                }
            }

            // Pre-parse size curve if available
            if (config.Particle.SizeOverLifetime is not null && config.Particle.SizeOverLifetime.Count > 0)
            {
                // Kept in list order like the gradient; EvaluateSize expects positions in
                // ascending order.
                emitter.ParsedSizeCurve = new List<(float Position, float Value)>();
                foreach (var point in config.Particle.SizeOverLifetime)
                {
                    emitter.ParsedSizeCurve.Add((point.Position, point.Value));
                }
            }

            // Initialize burst tracking
            if (config.Emitter.Bursts is not null && config.Emitter.Bursts.Count > 0)
            {
                // These arrays match Bursts by index; UpdateEmitter loops to the list's current
                // Count, so the config's Bursts list must keep its length after this emitter is
                // made.
                emitter.BurstCyclesRemaining = new int[config.Emitter.Bursts.Count];
                emitter.BurstNextTrigger = new float[config.Emitter.Bursts.Count];
                for (int i = 0; i < config.Emitter.Bursts.Count; i++)
                {
                    var burst = config.Emitter.Bursts[i];
                    // Cycles of 0 or less means the burst never fires; Time is the first trigger,
                    // measured in the emitter's ElapsedTime seconds.
                    emitter.BurstCyclesRemaining[i] = burst.Cycles;
                    emitter.BurstNextTrigger[i] = burst.Time;
                }
            }

            // Frozen per-emitter seed in hitframe-capture mode; otherwise seeded
            // from the tick count and the emitter's hash code.
            emitter.Rng = CaptureSeed is { } captureSeed
                ? new Sfc32(captureSeed ^ IdentityHash(identity, _captureEmitterCounter++))
                : new Sfc32((uint)Environment.TickCount ^ (uint)RuntimeHelpers.GetHashCode(emitter));

            // In capture mode, the ordinal argument above is evaluated for every new emitter,
            // named or not, so an unnamed emitter's seed depends on how many emitters of any kind
            // came before it in the session. From here on Update and Draw see the emitter, and the
            // caller can move it through the returned reference.
            _emitters.Add(emitter);
            return emitter;
        }

        /// <summary>
        /// Create an emitter attached to a game entity (UID-based)
        /// </summary>
        public ParticleEmitter CreateEntityEmitter(ParticleConfig config, uint entityUID, float duration = 0f)
        {
            // No identity is passed, so in capture mode an entity emitter is seeded from its
            // creation ordinal.
            var emitter = CreateEmitter(config, Vector2.Zero, duration);
            // CreateEmitter leaves UID 0 on every unattached emitter, so RemoveEntityEmitters(0)
            // removes all of those too.
            emitter.AttachedEntityUID = entityUID;
            return emitter;
        }

        /// <summary>
        /// Remove an emitter from the system
        /// </summary>
        public void RemoveEmitter(ParticleEmitter emitter)
        {
            // The flag reaches callers still holding the reference; List.Remove does nothing if
            // the emitter is not in the list.
            emitter.IsFinished = true;
            _emitters.Remove(emitter);
        }

        /// <summary>
        /// Remove all emitters attached to an entity
        /// </summary>
        public void RemoveEntityEmitters(uint entityUID)
        {
            // Walking backwards keeps RemoveAt from shifting entries the loop has not reached yet.
            for (int i = _emitters.Count - 1; i >= 0; i--)
            {
                if (_emitters[i].AttachedEntityUID == entityUID)
                {
                    _emitters[i].IsFinished = true;
                    _emitters.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Update all emitters and particles
        /// </summary>
        public void Update(float deltaTime)
        {
            // Iterates backwards so that emitters removed in this loop do not make it skip the
            // next one.
            for (int i = _emitters.Count - 1; i >= 0; i--)
            {
                var emitter = _emitters[i];

                // Emitters flagged finished elsewhere are dropped here without another update, so
                // their live particles disappear at once.
                if (emitter.IsFinished)
                {
                    _emitters.RemoveAt(i);
                    continue;
                }

                // Spawning stops once ElapsedTime passes Duration, but existing particles keep
                // living; the emitter is removed only after the last one dies. A Duration of 0 or
                // less never expires here and must be removed by the caller.
                UpdateEmitter(emitter, deltaTime);

                // Check if emitter duration has expired
                if (emitter.Duration > 0 && emitter.ElapsedTime >= emitter.Duration && emitter.ActiveCount == 0)
                {
                    emitter.IsFinished = true;
                    _emitters.RemoveAt(i);
                }
            }
        }

        private void UpdateEmitter(ParticleEmitter emitter, float deltaTime)
        {
            var config = emitter.Config;
            var emitterConfig = config.Emitter;
            var particleProps = config.Particle;
            
            // Elapsed time advances before the spawn checks, so on the first update ElapsedTime
            // equals deltaTime, which the continuous-burst branch relies on.
            emitter.ElapsedTime += deltaTime;

            // Spawn new particles based on emitter type and duration
            if (emitter.Duration <= 0f || emitter.ElapsedTime < emitter.Duration)
            {
                // Handle multiple timed bursts
                if (emitter.BurstCyclesRemaining is not null && emitter.BurstNextTrigger is not null && emitterConfig.Bursts is not null)
                {
                    // Timed bursts take priority: when they exist, the else-if chain skips both
                    // BurstCount and SpawnRate for this emitter.
                    for (int i = 0; i < emitterConfig.Bursts.Count; i++)
                    {
                        if (emitter.BurstCyclesRemaining[i] > 0)
                        {
                            var burst = emitterConfig.Bursts[i];
                            // Each burst fires at most once per update, and the next cycle is
                            // scheduled from the current time, so a long frame delays later cycles
                            // instead of firing several at once. Time 0.5, Cycles 3, Interval 0.1
                            // at 60 fps fire at the first frames where ElapsedTime reaches about
                            // 0.5, 0.6 and 0.7.
                            if (emitter.ElapsedTime >= emitter.BurstNextTrigger[i])
                            {
                                // Spawning stops when the pool is full; the missing particles are
                                // not made up later, and the cycle is still used up.
                                for (int j = 0; j < burst.Count && emitter.ActiveCount < emitterConfig.MaxParticles; j++)
                                {
                                    SpawnParticle(emitter);
                                }
                                emitter.BurstCyclesRemaining[i]--;
                                if (emitter.BurstCyclesRemaining[i] > 0)
                                {
                                    emitter.BurstNextTrigger[i] = emitter.ElapsedTime + burst.Interval;
                                }
                            }
                        }
                    }
                }
                else if (emitterConfig.BurstCount > 0)
                {
                    // Continuous bursting
                    emitter.BurstTimer += deltaTime;
                    // Fires when the timer reaches the interval, and also on the first update
                    // (ElapsedTime == deltaTime) or any later update whose step is at least the
                    // total elapsed time. A BurstInterval of 0, the default, fires every frame.
                    if (emitter.BurstTimer >= emitterConfig.BurstInterval || 
                        (emitter.ElapsedTime <= deltaTime))
                    {
                        // The timer is set to zero rather than reduced by the interval, so
                        // leftover time is dropped: an interval of 0.1 at dt = 1/60 reaches 0.1002
                        // after 6 frames and fires every 6 frames.
                        emitter.BurstTimer = 0f;
                        for (int i = 0; i < emitterConfig.BurstCount && emitter.ActiveCount < emitterConfig.MaxParticles; i++)
                        {
                            SpawnParticle(emitter);
                        }
                    }
                }
                else
                {
                    // Continuous spawn
                    emitter.SpawnAccumulator += deltaTime * emitterConfig.SpawnRate;
                    // Fractional spawns carry over: 30 per second at dt = 1/60 adds 0.5 per frame,
                    // so one particle every second frame. If the pool is full the loop exits with
                    // the accumulator still at 1 or more and it keeps growing, so slots freed
                    // later are refilled in a burst.
                    while (emitter.SpawnAccumulator >= 1f && emitter.ActiveCount < emitterConfig.MaxParticles)
                    {
                        SpawnParticle(emitter);
                        emitter.SpawnAccumulator--;
                    }
                }
            }

            // Update existing particles
            for (int i = 0; i < emitter.Particles.Length; i++)
            {
                // The particle is taken by ref so the updates below change the array element
                // itself; a struct copy would lose them.
                ref var p = ref emitter.Particles[i];
                if (!p.IsAlive) continue;

                p.Life += deltaTime;
                // A particle dies once Life reaches MaxLife; a MaxLife of 0 or less dies on its
                // first update. This branch is the only place ActiveCount goes down, matching the
                // increment in SpawnParticle.
                if (p.Life >= p.MaxLife)
                {
                    p.IsAlive = false;
                    emitter.ActiveCount--;
                    continue;
                }

                // Apply acceleration
                p.Velocity.Y += particleProps.Gravity * deltaTime;
                
                // Apply drag
                if (particleProps.Drag > 0)
                {
                    // Drag is a linear per-step factor clamped at zero, so drag * dt of 1 or more
                    // stops the particle instead of reversing it; drag 2 at dt = 1/60 multiplies
                    // the velocity by about 0.967 each frame.
                    float dragFactor = 1f - particleProps.Drag * deltaTime;
                    p.Velocity *= MathF.Max(0f, dragFactor);
                }
                
                // Apply radial acceleration (towards/away from emitter center)
                if (particleProps.RadialAccel != 0)
                {
                    var toEmitter = p.EmitterOffset;
                    // EmitterOffset points from the emitter to the particle, so a positive
                    // RadialAccel pushes outward; offsets shorter than about 0.03 units are
                    // skipped so a zero vector is never normalized.
                    if (toEmitter.LengthSquared() > 0.001f)
                    {
                        toEmitter = Vector2.Normalize(toEmitter);
                        p.Velocity += toEmitter * particleProps.RadialAccel * deltaTime;
                    }
                }
                
                // Apply tangential acceleration (perpendicular to emitter direction)
                if (particleProps.TangentialAccel != 0)
                {
                    var toEmitter = p.EmitterOffset;
                    if (toEmitter.LengthSquared() > 0.001f)
                    {
                        toEmitter = Vector2.Normalize(toEmitter);
                        // (-y, x) is the offset turned by 90 degrees, so TangentialAccel pushes
                        // across the line to the emitter and curls the path around it.
                        var tangent = new Vector2(-toEmitter.Y, toEmitter.X);
                        p.Velocity += tangent * particleProps.TangentialAccel * deltaTime;
                    }
                }
                
                // Apply swirl effect (orbital motion around emitter)
                if (p.SwirlSpeed != 0)
                {
                    // Angle advances by SwirlSpeed (radians per second) times ±1. The position is
                    // rebuilt from the emitter's current position, angle and radius, so swirling
                    // particles follow a moving emitter; the rise and velocity added after it move
                    // the particle by one step only, since the next update rebuilds the position
                    // again.
                    p.SwirlAngle += p.SwirlSpeed * p.SwirlDirection * deltaTime;
                    // Radial velocity outward spiral
                    if (p.RadialVelocity != 0)
                    {
                        p.SwirlRadius += p.RadialVelocity * deltaTime;
                    }
                    // Recalculate position from angle and radius
                    p.Position.X = emitter.Position.X + MathF.Cos(p.SwirlAngle) * p.SwirlRadius;
                    p.Position.Y = emitter.Position.Y + MathF.Sin(p.SwirlAngle) * p.SwirlRadius;
                    // Rise upward
                    if (p.RiseSpeed != 0)
                    {
                        p.Position.Y -= p.RiseSpeed * deltaTime;
                    }
                    // Add accumulated position changes from other factors
                    p.Position += p.Velocity * deltaTime;
                    // Recorded for the radial and tangential steps of the next update.
                    p.EmitterOffset = p.Position - emitter.Position;
                }
                else
                {
                    // Standard position update
                    p.Position += p.Velocity * deltaTime;
                    
                    // Apply rise speed
                    if (p.RiseSpeed != 0)
                    {
                        p.Position.Y -= p.RiseSpeed * deltaTime;
                    }
                    
                    // Non-swirling particles move in world space, so a moving emitter leaves them
                    // behind; only their offset is measured from the emitter's current position.
                    p.EmitterOffset = p.Position - emitter.Position;
                }

                // Update rotation
                p.Rotation += p.RotationSpeed * deltaTime;

                // Update animation frame
                if (particleProps.FrameCount > 1)
                {
                    p.AnimationTime += deltaTime;
                    // Frames loop: with FrameDuration 0.1 and FrameCount 4, an AnimationTime of
                    // 0.35 gives frame 3 and 0.45 gives 4 mod 4 = 0.
                    p.CurrentFrame = (int)(p.AnimationTime / particleProps.FrameDuration) % particleProps.FrameCount;
                }
            }
        }

        private void SpawnParticle(ParticleEmitter emitter)
        {
            // Find dead particle slot
            int slot = -1;
            // Linear scan for the first dead slot; when every slot is alive, nothing is spawned
            // and no random numbers are drawn.
            for (int i = 0; i < emitter.Particles.Length; i++)
            {
                if (!emitter.Particles[i].IsAlive)
                {
                    slot = i;
                    break;
                }
            }
            if (slot < 0) return;

            var config = emitter.Config;
            var emitterConfig = config.Emitter;
            var particleProps = config.Particle;
            ref var p = ref emitter.Particles[slot];
            
            p.IsAlive = true;
            // Counted as soon as the slot is taken; the only decrement is the death branch in
            // UpdateEmitter.
            emitter.ActiveCount++;

            // Calculate spawn position based on shape
            Vector2 spawnOffset = GetSpawnPosition(emitter.Rng, emitterConfig);
            // The offset from GetSpawnPosition is relative to the emitter and also becomes the
            // starting EmitterOffset.
            p.Position = emitter.Position + spawnOffset;
            p.EmitterOffset = spawnOffset;

            // Calculate velocity
            float baseAngle = MathHelper.ToRadians(emitterConfig.Direction + emitter.Rotation);
            // From here on the random draws happen in a fixed order (direction, speed, lifetime,
            // sizes, rotation, rise, radial, then optionally swirl direction and variant), after
            // the 0 to 3 draws GetSpawnPosition makes for the shape; reordering or adding draws
            // changes every later value for a given seed.
            baseAngle += MathHelper.ToRadians(RandomVariance(emitter.Rng, particleProps.DirectionVariance));
            
            // Add shape-based velocity offset
            float shapeAngle = GetShapeDirectionOffset(emitterConfig, spawnOffset);
            // For ring, circle and cone shapes the offset cancels Direction and swaps in the spawn
            // angle, so particles fly straight out from where they spawned: Direction -90 with a
            // spawn at 30° gives 30° plus rotation and variance.
            baseAngle += shapeAngle;

            // Speed is uniform in [SpeedMin, SpeedMax) and then scaled by 1 ± SpeedVariance: a
            // draw of 100 with variance 0.2 ends between 80 and 120.
            float speed = RandomRange(emitter.Rng, particleProps.SpeedMin, particleProps.SpeedMax);
            speed *= 1f + RandomVariance(emitter.Rng, particleProps.SpeedVariance);

            p.Velocity = new Vector2(MathF.Cos(baseAngle), MathF.Sin(baseAngle)) * speed;
            p.BaseVelocity = p.Velocity;
            p.InitialSpeed = speed;

            // Calculate lifetime
            p.MaxLife = RandomRange(emitter.Rng, particleProps.LifetimeMin, particleProps.LifetimeMax);
            // Lifetime is built like speed; a LifetimeVariance above 1 can make MaxLife zero or
            // negative, and such a particle dies on its next update.
            p.MaxLife *= 1f + RandomVariance(emitter.Rng, particleProps.LifetimeVariance);
            p.Life = 0f;

            // Calculate size
            p.SizeStart = particleProps.SizeStart * (1f + RandomVariance(emitter.Rng, particleProps.SizeVariance));
            // Start and end sizes take separate variance draws, so a particle can shrink or grow
            // by a different amount than the config's SizeStart/SizeEnd ratio suggests.
            p.SizeEnd = particleProps.SizeEnd * (1f + RandomVariance(emitter.Rng, particleProps.SizeVariance));
            p.Size = p.SizeStart;
            // InitialScale is the varied start size; the size curve and the non-linear scale modes
            // in EvaluateSize multiply it.
            p.InitialScale = p.SizeStart;
            p.ScaleGrowth = particleProps.ScaleGrowth;

            // Colors
            p.ColorStart = emitter.ParsedColorStart;
            // Copied from the colors the emitter parsed at creation.
            p.ColorEnd = emitter.ParsedColorEnd;

            // Alpha
            p.AlphaStart = particleProps.AlphaStart;
            p.AlphaEnd = particleProps.AlphaEnd;

            // Rotation
            p.Rotation = MathHelper.ToRadians(particleProps.RotationStart + RandomVariance(emitter.Rng, 180f));
            // The start angle is RotationStart ± 180°, so every particle gets a random full-turn
            // orientation; the config's degrees-per-second spin is converted to radians for
            // UpdateEmitter.
            p.RotationSpeed = MathHelper.ToRadians(particleProps.RotationSpeed + RandomVariance(emitter.Rng, particleProps.RotationSpeedVariance));

            // Rise speed (constant upward drift)
            p.RiseSpeed = particleProps.RiseSpeed + RandomVariance(emitter.Rng, particleProps.RiseSpeedVariance);
            
            // Radial velocity (circular motion)
            p.RadialVelocity = particleProps.RadialVelocity + RandomVariance(emitter.Rng, particleProps.RadialVelocityVariance);
            
            // Initialize swirl motion for particles that rotate around emitter
            if (particleProps.SwirlSpeed != 0)
            {
                // Calculate initial angle and radius from spawn position
                p.SwirlAngle = MathF.Atan2(spawnOffset.Y, spawnOffset.X);
                // The orbit radius and angle come from the spawn offset; a point emitter spawns at
                // offset zero, so the radius is raised to 5 to keep the orbit visible and the
                // angle is atan2(0, 0) = 0.
                p.SwirlRadius = spawnOffset.Length();
                if (p.SwirlRadius < 1f) p.SwirlRadius = 5f; // Minimum appropriate radius
                p.SwirlSpeed = MathHelper.ToRadians(particleProps.SwirlSpeed);
                // Each swirling particle picks a direction of +1 or -1 with equal odds, so the
                // particles orbit both ways.
                p.SwirlDirection = emitter.Rng.NextDouble() > 0.5 ? 1f : -1f;
            }
            else
            {
                // Reset to avoid stale swirl state from pooled particles
                p.SwirlSpeed = 0f;
                // SwirlSpeed 0 is what UpdateEmitter checks; SwirlDirection is only set when
                // swirling, the only case that reads it.
                p.SwirlRadius = spawnOffset.Length();
                p.SwirlAngle = MathF.Atan2(spawnOffset.Y, spawnOffset.X);
            }

            // Color variant selection
            if (emitter.ParsedColorVariants is not null && emitter.ParsedColorVariants.Count > 0)
            {
                // Picks an index in [0, Count); InterpolateColor then uses that color in place of
                // the gradient or start/end colors.
                p.ColorVariantIndex = emitter.Rng.Next(emitter.ParsedColorVariants.Count);
            }
            else
            {
                // -1 marks "no variant", which both InterpolateColor and the 2D draw methods test
                // to choose the alpha handling.
                p.ColorVariantIndex = -1;
            }
            
            // Apply initial upward bias if configured
            if (particleProps.InitialUpwardBias != 0f)
            {
                // Added straight to Y after BaseVelocity was recorded, so BaseVelocity does not
                // include the bias.
                p.Velocity.Y += particleProps.InitialUpwardBias;
            }

            // Animation
            p.AnimationTime = 0f;
            // The pooled slot may hold an old particle's animation, so both are reset here.
            p.CurrentFrame = 0;
        }

        private static Vector2 GetSpawnPosition(Sfc32 rng, EmitterConfig config)
        {
            // Shape is matched case-insensitively; names not listed below spawn at the emitter's
            // position, like "point".
            var shape = config.Shape.ToLowerInvariant();
            
            switch (shape)
            {
                case "point":
                    return Vector2.Zero;
                    
                case "circle":
                case "sphere":
                    // The distance is uniform in [0, Radius) rather than uniform by area, so
                    // circle spawns cluster toward the center; "sphere" is handled as the same
                    // flat circle.
                    float angle = (float)rng.NextDouble() * MathF.PI * 2f;
                    float r = (float)rng.NextDouble() * config.Radius;
                    return new Vector2(MathF.Cos(angle) * r, MathF.Sin(angle) * r);
                    
                case "ring":
                    float ringAngle = (float)rng.NextDouble() * MathF.PI * 2f;
                    // Ring spawns sit exactly on Radius at a uniform random angle.
                    return new Vector2(MathF.Cos(ringAngle) * config.Radius, MathF.Sin(ringAngle) * config.Radius);
                    
                case "line":
                    // Random position along line
                    float lineT = (float)rng.NextDouble() - 0.5f;
                    float lineAngle = MathHelper.ToRadians(config.Direction);
                    var perpendicular = new Vector2(-MathF.Sin(lineAngle), MathF.Cos(lineAngle));
                    return perpendicular * lineT * config.Length;
                    
                case "cone":
                    float coneHalfAngle = MathHelper.ToRadians(config.Angle / 2f);
                    // The angle is Direction ± Angle/2: Angle 60 and Direction -90 give spawns
                    // between -120° and -60°, at a uniform distance up to Radius.
                    float coneAngle = MathHelper.ToRadians(config.Direction) + ((float)rng.NextDouble() - 0.5f) * 2f * coneHalfAngle;
                    float coneR = (float)rng.NextDouble() * config.Radius;
                    return new Vector2(MathF.Cos(coneAngle) * coneR, MathF.Sin(coneAngle) * coneR);
                
                default:
                    return Vector2.Zero;
            }
        }

        private float GetShapeDirectionOffset(EmitterConfig config, Vector2 spawnOffset)
        {
            switch (config.Shape.ToLowerInvariant())
            {
                case "ring":
                case "circle":
                    // Particles move outward from spawn point
                    if (spawnOffset.LengthSquared() > 0.001f)
                    {
                        // Direction is subtracted because SpawnParticle already added it, so the
                        // final angle is the spawn point's own angle. "sphere" is not listed, so
                        // sphere particles keep the plain Direction; spawns within about 0.03
                        // units of the center also keep it.
                        return MathF.Atan2(spawnOffset.Y, spawnOffset.X) - MathHelper.ToRadians(config.Direction);
                    }
                    break;
                    
                case "cone":
                    // Spread within cone
                    if (spawnOffset.LengthSquared() > 0.001f)
                    {
                        return MathF.Atan2(spawnOffset.Y, spawnOffset.X) - MathHelper.ToRadians(config.Direction);
                    }
                    break;
            }
            
            return 0f;
        }

        /// <summary>
        /// Draw all particles
        /// </summary>
        public void Draw(BlendState overrideBlend = null)
        {
            // Nothing is drawn before initialization or with no emitters.
            if (_spriteBatch == null || _emitters.Count == 0) return;

            // Enumerated with foreach, so emitters must not be created or removed while Draw runs.
            foreach (var emitter in _emitters)
            {
                // Each emitter gets its own Begin/End pair in DrawEmitter, so each can use its own
                // blend state and texture.
                if (emitter.IsFinished || emitter.ActiveCount == 0) continue;
                DrawEmitter(emitter, overrideBlend);
            }
        }

        /// <summary>
        /// Draw a specific emitter
        /// </summary>
        public void DrawEmitter(ParticleEmitter emitter, BlendState overrideBlend = null)
        {
            // Returns until BeginInitialization has created the SpriteBatch.
            if (_spriteBatch == null) return;

            var config = emitter.Config;
            // May generate and cache a texture here, on the first draw of an emitter whose shape
            // was not in the startup list.
            var texture = GetTexture(config);
            // An override replaces the config's blend mode for this emitter's whole batch.
            var blendState = overrideBlend ?? GetBlendState(config.BlendMode);
            var origin = new Vector2(texture.Width / 2f, texture.Height / 2f);

            // Deferred mode with no transform matrix: sprites go out at End in submission order,
            // and positions are used as given in SpriteBatch space.
            _spriteBatch.Begin(
                SpriteSortMode.Deferred,
                blendState,
                SamplerState.LinearClamp,
                null,
                null,
                null,
                null
            );

            var particleProps = config.Particle;
            bool useAnimation = particleProps.FrameCount > 1;
            // Frame columns and rows only matter when FrameCount > 1: a 64-px texture with 4
            // columns gives 16-px frames, and integer division drops any remainder.
            int frameWidth = useAnimation ? texture.Width / particleProps.FrameColumns : texture.Width;
            int frameHeight = useAnimation ? texture.Height / particleProps.FrameRows : texture.Height;

            for (int i = 0; i < emitter.Particles.Length; i++)
            {
                ref var p = ref emitter.Particles[i];
                if (!p.IsAlive) continue;

                // Dead particles are skipped and a live one always has Life below MaxLife, so
                // normalizedLife lies in [0, 1).
                float normalizedLife = p.Life / p.MaxLife;

                // Calculate size
                float scale = EvaluateSize(emitter, in p, normalizedLife) / frameWidth;

                // Calculate color with gradient or variant support
                var color = InterpolateColor(emitter, in p, normalizedLife);
                
                // Skip alpha interpolation if variant is being used (variant has its own alpha)
                if (p.ColorVariantIndex < 0)
                {
                    // Apply alpha from config
                    if (p.AlphaStart != 0f || p.AlphaEnd != 0f)
                    {
                        // Calculate alpha
                        float alpha = MathHelper.Lerp(p.AlphaStart, p.AlphaEnd, normalizedLife);
                        // When a variant is not used and both alphas are not zero, Color * float
                        // scales all four channels, so RGB dims along with alpha; AlphaStart and
                        // AlphaEnd both 0 leave the color as it is.
                        color *= alpha;
                    }
                }

                // Source rectangle for animation
                Rectangle? sourceRect = null;
                Vector2 particleOrigin = origin;
                
                if (useAnimation)
                {
                    // Frames are laid out row by row: frame 5 with 4 columns is column 1, row 1.
                    int frameX = p.CurrentFrame % particleProps.FrameColumns;
                    int frameY = p.CurrentFrame / particleProps.FrameColumns;
                    sourceRect = new Rectangle(frameX * frameWidth, frameY * frameHeight, frameWidth, frameHeight);
                    particleOrigin = new Vector2(frameWidth / 2f, frameHeight / 2f);
                }

                // The origin is the frame center, so p.Position is where the sprite's center
                // lands; dividing the size by the frame width earlier makes the drawn width equal
                // the size in pixels (size 8 on a 64-px texture gives scale 0.125).
                _spriteBatch.Draw(
                    texture,
                    p.Position,
                    sourceRect,
                    color,
                    p.Rotation,
                    particleOrigin,
                    scale,
                    SpriteEffects.None,
                    0f
                );
            }

            // End flushes the deferred batch to the device.
            _spriteBatch.End();
        }

        /// <summary>
        /// Draw a specific emitter at a world position with screen offset
        /// </summary>
        public void DrawEmitterAt(ParticleEmitter emitter, Vector2 screenOffset, BlendState overrideBlend = null, float zoom = 1f, bool groundPerspective = false, float instanceScale = 1f)
        {
            // Same setup as DrawEmitter; only the position, scale and perspective handling below
            // differ.
            if (_spriteBatch == null) return;

            var config = emitter.Config;
            var texture = GetTexture(config);
            var blendState = overrideBlend ?? GetBlendState(config.BlendMode);
            var origin = new Vector2(texture.Width / 2f, texture.Height / 2f);

            _spriteBatch.Begin(
                SpriteSortMode.Deferred,
                blendState,
                SamplerState.LinearClamp,
                null,
                null,
                null,
                null
            );

            var particleProps = config.Particle;
            bool useAnimation = particleProps.FrameCount > 1;
            int frameWidth = useAnimation ? texture.Width / particleProps.FrameColumns : texture.Width;
            int frameHeight = useAnimation ? texture.Height / particleProps.FrameRows : texture.Height;

            for (int i = 0; i < emitter.Particles.Length; i++)
            {
                ref var p = ref emitter.Particles[i];
                if (!p.IsAlive) continue;

                // Life runs from 0 toward 1 here as in DrawEmitter.
                float normalizedLife = p.Life / p.MaxLife;

                // Calculate size with zoom
                float scale = EvaluateSize(emitter, in p, normalizedLife) / frameWidth * zoom * instanceScale;

                // Calculate color with gradient or variant support
                var color = InterpolateColor(emitter, in p, normalizedLife);
                
                // Skip alpha interpolation if variant is being used (variant has its own alpha)
                if (p.ColorVariantIndex < 0)
                {
                    // Apply alpha from config
                    if (p.AlphaStart != 0f || p.AlphaEnd != 0f)
                    {
                        // Calculate alpha
                        float alpha = MathHelper.Lerp(p.AlphaStart, p.AlphaEnd, normalizedLife);
                        color *= alpha;
                    }
                }

                // Apply ground-level perspective if enabled: vertical offsets are squashed by half
                var worldOffset = (p.Position - emitter.Position) * zoom * instanceScale;
                // Positions are drawn relative to screenOffset, not at p.Position: a particle at
                // (110, 50) with the emitter at (100, 50) and zoom 2 draws 20 px right of
                // screenOffset.
                if (groundPerspective)
                {
                    float originalOffsetX = worldOffset.X;
                    float originalOffsetY = worldOffset.Y;
                    
                    worldOffset.X = originalOffsetX * 1f; // No horizontal squish
                    worldOffset.Y = originalOffsetY * 0.5f; // Vertical squish
                    // Ground perspective halves vertical offsets and shrinks sprites to 85%; with
                    // the vertical scale halved below, a 0.125 scale becomes 0.10625 wide by about
                    // 0.053 tall.
                    scale *= 0.85f; // Slightly smaller for perspective
                }

                var renderPos = screenOffset + worldOffset;

                float effectiveRotation = p.Rotation;
                if (groundPerspective)
                {
                    // Turning is scaled by 0.7 on the ground, so a particle at 90° draws at 63°.
                    effectiveRotation *= 0.7f; // Reduce rotation intensity on the ground
                }

                // Source rectangle for animation
                Rectangle? sourceRect = null;
                Vector2 particleOrigin = origin;
                
                if (useAnimation)
                {
                    int frameX = p.CurrentFrame % particleProps.FrameColumns;
                    int frameY = p.CurrentFrame / particleProps.FrameColumns;
                    sourceRect = new Rectangle(frameX * frameWidth, frameY * frameHeight, frameWidth, frameHeight);
                    particleOrigin = new Vector2(frameWidth / 2f, frameHeight / 2f);
                }

                // Uses the Vector2 scale overload so ground particles can be squashed vertically
                // while others keep a uniform scale.
                _spriteBatch.Draw(
                    texture,
                    renderPos,
                    sourceRect,
                    color,
                    effectiveRotation,
                    particleOrigin,
                    groundPerspective ? new Vector2(scale, scale * 0.5f) : new Vector2(scale, scale), // Non-uniform squash for ground
                    SpriteEffects.None,
                    0f
                );
            }

            _spriteBatch.End();
        }

        private Texture2D GetTexture(ParticleConfig config)
        {
            // A named Texture is used only if a texture is already cached under that exact key
            // (for example a startup shape); otherwise TextureShape is generated or fetched. The
            // default empty Texture always takes the TextureShape path.
            if (!string.IsNullOrEmpty(config.Texture) && _proceduralTextures.TryGetValue(config.Texture, out var tex))
            {
                return tex;
            }
            return GenerateProceduralTexture(config.TextureShape);
        }

        private Color InterpolateColor(ParticleEmitter emitter, in Particle p, float t)
        {
            // Check for color variant first
            if (p.ColorVariantIndex >= 0 && emitter.ParsedColorVariants is not null && p.ColorVariantIndex < emitter.ParsedColorVariants.Count)
            {
                var variantColor = emitter.ParsedColorVariants[p.ColorVariantIndex];
                // Apply alpha modulation with time fade
                float alpha = MathHelper.Lerp(p.AlphaStart, p.AlphaEnd, t);
                return new Color(variantColor.R, variantColor.G, variantColor.B, (byte)(variantColor.A * alpha));
            }
            
            // Check for gradient color transition
            if (emitter.ParsedGradient is not null && emitter.ParsedGradient.Count > 1)
            {
                // Find which gradient segment we're in
                for (int i = 0; i < emitter.ParsedGradient.Count - 1; i++)
                {
                    var stop1 = emitter.ParsedGradient[i];
                    var stop2 = emitter.ParsedGradient[i + 1];
                    
                    // The first segment containing t wins. With stops 0 red, 0.5 yellow and 1
                    // black, t = 0.25 gives localT 0.5, halfway between red and yellow; a t
                    // outside every segment gets the last stop's color.
                    if (t >= stop1.Position && t <= stop2.Position)
                    {
                        float localT = (t - stop1.Position) / (stop2.Position - stop1.Position);
                        return Color.Lerp(stop1.Color, stop2.Color, localT);
                    }
                }
                
                // Fallback to last color
                return emitter.ParsedGradient[^1].Color;
            }

            // With no variant or gradient, the color is a plain lerp between the parsed start and
            // end colors.
            return Color.Lerp(p.ColorStart, p.ColorEnd, t);
        }

        private float EvaluateSize(ParticleEmitter emitter, in Particle p, float t)
        {
            var particleProps = emitter.Config.Particle;
            
            // Check for size curve
            if (emitter.ParsedSizeCurve is not null && emitter.ParsedSizeCurve.Count > 1)
            {
                for (int i = 0; i < emitter.ParsedSizeCurve.Count - 1; i++)
                {
                    var point1 = emitter.ParsedSizeCurve[i];
                    var point2 = emitter.ParsedSizeCurve[i + 1];
                    
                    if (t >= point1.Position && t <= point2.Position)
                    {
                        // Linear interpolation between key points
                        float localT = (t - point1.Position) / (point2.Position - point1.Position);
                        float curveValue = MathHelper.Lerp(point1.Value, point2.Value, localT);
                        return p.InitialScale * curveValue;
                    }
                }
                // Fallback to last value
                return p.InitialScale * emitter.ParsedSizeCurve[^1].Value;
            }

            // No curve, apply basic scale modes
            float baseSize;
            // The named modes keep the size between 0.5 and 1 of InitialScale: shrink goes 1 →
            // 0.5, grow goes 0.5 → 1, and growthenshrink goes 0.5 → 1 at t = 0.5 → 0.5. Any other
            // name uses the linear SizeStart→SizeEnd lerp.
            switch (particleProps.ScaleMode.ToLowerInvariant())
            {
                case "shrinkwithlife":
                    float shrinkT = 1f - t;
                    baseSize = p.InitialScale * (0.5f + 0.5f * shrinkT);
                    break;
                case "growwithlife":
                    baseSize = p.InitialScale * (0.5f + 0.5f * t);
                    break;
                case "growthenshrink":
                    float gs = 1f - MathF.Abs(t - 0.5f) * 2f;
                    baseSize = p.InitialScale * (0.5f + gs * 0.5f);
                    break;
                case "linear":
                default:
                    baseSize = MathHelper.Lerp(p.SizeStart, p.SizeEnd, t);
                    break;
            }
            
            // Apply continuous size growth
            if (p.ScaleGrowth != 0f)
            {
                // t * MaxLife equals Life, so growth is linear in seconds: ScaleGrowth 20 after
                // 0.5 s adds 10. The 0.1 floor keeps the size from going to zero or below.
                float growthAmount = t * p.MaxLife; // Total time elapsed
                baseSize += p.ScaleGrowth * growthAmount;
                baseSize = MathF.Max(0.1f, baseSize); // Prevent negative sizes
            }
            
            return baseSize;
        }

        private Color ParseColor(string colorStr)
        {
            if (string.IsNullOrEmpty(colorStr))
                return Color.White;

            // TrimStart removes every leading '#', so "#", "##" or none all work.
            colorStr = colorStr.TrimStart('#');

            try
            {
                // RGB
                if (colorStr.Length == 6)
                {
                    int r = Convert.ToInt32(colorStr.Substring(0, 2), 16);
                    int g = Convert.ToInt32(colorStr.Substring(2, 2), 16);
                    int b = Convert.ToInt32(colorStr.Substring(4, 2), 16);
                    // The int constructor sets alpha to 255, so six-digit colors are fully opaque.
                    return new Color(r, g, b);
                }

                // RGBA - preserve alpha channel
                if (colorStr.Length == 8)
                {
                    int r = Convert.ToInt32(colorStr.Substring(0, 2), 16);
                    int g = Convert.ToInt32(colorStr.Substring(2, 2), 16);
                    int b = Convert.ToInt32(colorStr.Substring(4, 2), 16);
                    // The last pair is alpha, so the default ColorEnd "#FFFFFF00" is white at zero
                    // alpha.
                    int a = Convert.ToInt32(colorStr.Substring(6, 2), 16);
                    return new Color(r, g, b, a);
                }
            }
            catch
            {
            }

            // Reached for null or empty input, lengths other than 6 or 8, or non-hex digits (the
            // Convert exception is caught), all giving white.
            return Color.White;
        }

        private BlendState GetBlendState(string blendMode)
        {
            // Matching ignores case; null or unknown names fall back to additive blending.
            return blendMode?.ToLowerInvariant() switch
            {
                "additive" => BlendState.Additive,
                "add" => BlendState.Additive,
                "alpha" => BlendState.AlphaBlend,
                "alphablend" => BlendState.AlphaBlend,
                "nonpremultiplied" => BlendState.NonPremultiplied,
                "opaque" => BlendState.Opaque,
                _ => BlendState.Additive
            };
        }

        /// <summary>
        /// Uniform in [min, max); if min exceeds max the range simply runs the other way.
        /// </summary>
        private static float RandomRange(Sfc32 rng, float min, float max)
            => min + (float)rng.NextDouble() * (max - min);

        /// <summary>
        /// Uniform in [-variance, variance): a variance of 0.2 gives a value from -0.2 up to just
        /// under 0.2.
        /// </summary>
        private static float RandomVariance(Sfc32 rng, float variance)
            => ((float)rng.NextDouble() - 0.5f) * 2f * variance;

        /// <summary>
        /// Draw emitter at a 3D world position with billboard orientation
        /// </summary>
        public void DrawEmitterAt3D(
            ParticleEmitter emitter, 
            Vector3 worldPosition, 
            Matrix view, 
            Matrix projection,
            float zoom = 1f,
            BlendState blendState = null,
            bool depthWrite = false,
            bool depthRead = true)
        {
            // Skips emitters with no live particles; unlike the 2D paths, this one does not need
            // the SpriteBatch.
            if (emitter.ActiveCount == 0) return;

            // Initialize 3D rendering resources if needed
            if (_particleEffect == null)
            {
                // Created once and reused; with vertex color and texture both on, the texture is
                // tinted by each vertex's color.
                _particleEffect = new BasicEffect(_graphicsDevice)
                {
                    VertexColorEnabled = true,
                    TextureEnabled = true,
                    LightingEnabled = false,
                    FogEnabled = false
                };
            }

            if (_particleVertices == null)
            {
                // Pre-allocate vertex and index buffers for batching
                _particleVertices = new VertexPositionColorTexture[MaxParticlesPerBatch * 4];
                _particleIndices = new short[MaxParticlesPerBatch * 6];
                // The index pattern is the same for every frame, so it is built once: quad i uses
                // vertices 4i..4i+3 as triangles (0, 1, 2) and (0, 2, 3).
                for (int i = 0; i < MaxParticlesPerBatch; i++)
                {
                    int vi = i * 4;
                    int ii = i * 6;
                    _particleIndices[ii] = (short)(vi);
                    _particleIndices[ii + 1] = (short)(vi + 1);
                    _particleIndices[ii + 2] = (short)(vi + 2);
                    _particleIndices[ii + 3] = (short)(vi);
                    _particleIndices[ii + 4] = (short)(vi + 2);
                    _particleIndices[ii + 5] = (short)(vi + 3);
                }
            }

            var config = emitter.Config;
            var texture = GetTexture(config);
            var blend = blendState ?? GetBlendState(config.BlendMode);

            // Camera right and up vectors for billboarding
            var invView = Matrix.Invert(view);
            // The first and second columns of the inverted view matrix are used as the quad's
            // right and up axes, so each quad is spanned by these two camera vectors.
            var cameraRight = new Vector3(invView.M11, invView.M21, invView.M31);
            var cameraUp = new Vector3(invView.M12, invView.M22, invView.M32);

            int particleCount = 0;
            // The scan stops once 512 quads are filled; any live particles after that point are
            // not drawn this call.
            for (int i = 0; i < emitter.Particles.Length && particleCount < MaxParticlesPerBatch; i++)
            {
                ref var p = ref emitter.Particles[i];
                if (!p.IsAlive) continue;

                // Size here is a plain SizeStart→SizeEnd lerp times zoom, in world units; size
                // curves, scale modes and ScaleGrowth are not used by the 3D path.
                float normalizedLife = p.Life / p.MaxLife;
                
                // Calculate size
                float particleSize = MathHelper.Lerp(p.SizeStart, p.SizeEnd, normalizedLife) * zoom * 1f;

                // Calculate color
                var particleColor = InterpolateColor(emitter, in p, normalizedLife);
                float alpha = MathHelper.Lerp(p.AlphaStart, p.AlphaEnd, normalizedLife);
                // This alpha multiplies only the A channel of the color InterpolateColor returned;
                // RGB stays untouched.
                particleColor = new Color(particleColor.R, particleColor.G, particleColor.B, (byte)(particleColor.A * alpha));

                // Map the 2D particle offset into world space around the emitter position
                var offset = p.Position - emitter.Position;
                // A 2D offset (x, y) maps to (-x, -0.3y, -0.25y): offset (10, 20) lands at
                // worldPosition + (-10, -6, -5).
                var finalPosition = worldPosition + new Vector3(-offset.X, -offset.Y * 0.3f, -offset.Y * 0.25f);

                // Generate quad vertices (billboard-style)
                float halfSize = particleSize * 0.5f;
                var right = cameraRight * halfSize;
                var up = cameraUp * halfSize;

                int baseVi = particleCount * 4;
                // The corners go top-left, top-right, bottom-right, bottom-left with UVs 0 to 1,
                // matching the index pattern built above.
                _particleVertices[baseVi] = new VertexPositionColorTexture(
                    finalPosition - right + up,
                    particleColor,
                    new Vector2(0f, 0f)
                );
                _particleVertices[baseVi + 1] = new VertexPositionColorTexture(
                    finalPosition + right + up,
                    particleColor,
                    new Vector2(1f, 0f)
                );
                _particleVertices[baseVi + 2] = new VertexPositionColorTexture(
                    finalPosition + right - up,
                    particleColor,
                    new Vector2(1f, 1f)
                );
                _particleVertices[baseVi + 3] = new VertexPositionColorTexture(
                    finalPosition - right - up,
                    particleColor,
                    new Vector2(0f, 1f)
                );

                particleCount++;
            }

            // All particles found may have been dead slots that the scan skipped; with nothing to
            // draw, the device state is left alone.
            if (particleCount == 0) return;

            // Draw the batch
            var originalDepthState = _graphicsDevice.DepthStencilState;
            // The current device states are saved so they can be restored after the draw, leaving
            // later rendering unaffected.
            var originalBlendState = _graphicsDevice.BlendState;
            var originalRasterizerState = _graphicsDevice.RasterizerState;
            var originalSamplerState = _graphicsDevice.SamplerStates[0];

            // Built fresh each call from the flags; with the default depthWrite false, particles
            // are depth-tested against the scene but do not hide each other.
            var particleDepthState = new DepthStencilState
            {
                DepthBufferEnable = depthRead,
                DepthBufferWriteEnable = depthWrite,
                DepthBufferFunction = CompareFunction.LessEqual
            };

            _graphicsDevice.DepthStencilState = particleDepthState;
            _graphicsDevice.BlendState = blend;
            // CullNone keeps quads visible whichever way their winding faces the camera.
            _graphicsDevice.RasterizerState = RasterizerState.CullNone;
            _graphicsDevice.SamplerStates[0] = SamplerState.LinearClamp;

            _particleEffect.World = Matrix.Identity;
            _particleEffect.View = view;
            _particleEffect.Projection = projection;
            _particleEffect.Texture = texture;

            foreach (var pass in _particleEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Each particle gives 4 vertices and 2 triangles, so the counts are particleCount
                // * 4 and particleCount * 2.
                _graphicsDevice.DrawUserIndexedPrimitives(
                    PrimitiveType.TriangleList,
                    _particleVertices,
                    0,
                    particleCount * 4,
                    _particleIndices,
                    0,
                    particleCount * 2
                );
            }

            // Restores the saved states in the same order they were replaced.
            _graphicsDevice.DepthStencilState = originalDepthState;
            _graphicsDevice.BlendState = originalBlendState;
            _graphicsDevice.RasterizerState = originalRasterizerState;
            _graphicsDevice.SamplerStates[0] = originalSamplerState;
        }

        /// <summary>
        /// Number of active emitters
        /// </summary>
        public int ActiveEmitterCount => _emitters.Count;

        /// <summary>
        /// Total number of active particles across all emitters
        /// </summary>
        public int TotalParticleCount
        {
            get
            {
                // Sums ActiveCount over every emitter in the list, including any flagged finished
                // that Update has not removed yet.
                int count = 0;
                foreach (var emitter in _emitters)
                {
                    count += emitter.ActiveCount;
                }
                return count;
            }
        }

        /// <summary>
        /// Release generated textures and the sprite batch, and drop all emitters
        /// </summary>
        public void Dispose()
        {
            // Releases the cached textures and the SpriteBatch; after the cache is cleared, any
            // later texture request generates again.
            foreach (var texture in _proceduralTextures.Values)
            {
                texture?.Dispose();
            }
            _proceduralTextures.Clear();
            _spriteBatch?.Dispose();
            _emitters.Clear();
        }
 
        /// <summary>
        /// Texture is looked up by exact key in the texture cache; TextureShape is the generated
        /// fallback, and BlendMode is matched by GetBlendState.
        /// </summary>
        public class ParticleConfig
        {
            public EmitterConfig Emitter { get; set; } = new EmitterConfig();
            public ParticleProperties Particle { get; set; } = new ParticleProperties();
            public string BlendMode { get; set; } = "Additive";
            public string Texture { get; set; } = "";
            public string TextureShape { get; set; } = "circle";
        }

        public class EmitterConfig
        {
            /// <summary>
            /// Matched case-insensitively in GetSpawnPosition and GetShapeDirectionOffset.
            /// </summary>
            public string Shape { get; set; } = "point"; // point, circle, ring, cone, line, sphere
            public float Radius { get; set; } = 10;
            public float Angle { get; set; } = 360; // For cone emitters (degrees)
            /// <summary>
            /// -90° gives the direction vector (cos, sin) = (0, -1).
            /// </summary>
            public float Direction { get; set; } = -90; // Up by default (degrees)
            public float Length { get; set; } = 50; // For line emitters
            /// <summary>
            /// Used only when the emitter has no timed Bursts and BurstCount is 0.
            /// </summary>
            public float SpawnRate { get; set; } = 30; // Particles per second
            public int MaxParticles { get; set; } = 100;
            /// <summary>
            /// A value above 0 selects repeating bursts, unless timed Bursts are present.
            /// </summary>
            public int BurstCount { get; set; } = 0;
            /// <summary>
            /// Defaults to 0, which makes a repeating burst fire on every update.
            /// </summary>
            public float BurstInterval { get; set; }
            
            // Multiple timed bursts support
            public List<BurstConfig> Bursts { get; set; }
        }

        public class BurstConfig
        {
            /// <summary>
            /// Compared against the emitter's ElapsedTime, so it counts from emitter creation.
            /// </summary>
            public float Time { get; set; } // Time in seconds when this burst triggers
            public int Count { get; set; } = 30; // Particles to spawn
            /// <summary>
            /// 0 or less disables the burst.
            /// </summary>
            public int Cycles { get; set; } = 1; // How many times this burst repeats
            /// <summary>
            /// Measured from the update where the previous cycle fired, not from Time.
            /// </summary>
            public float Interval { get; set; } = 0.01f; // Time between cycles
        }

        public class ParticleProperties
        {
            /// <summary>
            /// Seconds; SpawnParticle draws uniformly between min and max, then applies
            /// LifetimeVariance.
            /// </summary>
            public float LifetimeMin { get; set; } = 0.5f;
            public float LifetimeMax { get; set; } = 1.5f;
            public float SpeedMin { get; set; } = 50f;
            public float SpeedMax { get; set; } = 150f;
            public float SizeStart { get; set; } = 8f;
            public float SizeEnd { get; set; } = 2f;
            public string ScaleMode { get; set; } = "linear"; // linear, shrinkwithlife, growwithlife, growthenshrink
            /// <summary>
            /// Needs at least two points to take effect; the values multiply the particle's varied
            /// start size.
            /// </summary>
            public List<CurvePoint> SizeOverLifetime { get; set; }
            public float ScaleGrowth { get; set; } // Continuous growth/shrink: positive = grow, negative = shrink
            public string ColorStart { get; set; } = "#FFFFFF";
            /// <summary>
            /// Eight hex digits carry alpha, so by default particles fade to transparent white.
            /// </summary>
            public string ColorEnd { get; set; } = "#FFFFFF00";
            public List<ColorStop> ColorGradient { get; set; }
            /// <summary>
            /// When set, each particle picks one of these colors, which replaces the gradient and
            /// the start/end colors.
            /// </summary>
            public List<string> ColorVariants { get; set; }
            /// <summary>
            /// With AlphaStart and AlphaEnd both 0, the 2D draw methods skip alpha scaling for
            /// non-variant particles.
            /// </summary>
            public float AlphaStart { get; set; } = 1f;
            public float AlphaEnd { get; set; } = 0f;
            /// <summary>
            /// Added to Velocity.Y per second of simulated time.
            /// </summary>
            public float Gravity { get; set; }
            /// <summary>
            /// Fraction of velocity removed per second, applied linearly each step and clamped so
            /// it never reverses motion.
            /// </summary>
            public float Drag { get; set; } = 0f;
            public float RadialAccel { get; set; } = 0f;
            public float TangentialAccel { get; set; } = 0f;
            public float SwirlSpeed { get; set; } = 0f; // Degrees per second for orbital motion
            public float RadialVelocity { get; set; } = 0f; // Outward velocity for spiral effects
            public float SpeedVariance { get; set; } = 0.2f;
            public float DirectionVariance { get; set; }
            public float SizeVariance { get; set; } = 0.2f;
            public float LifetimeVariance { get; set; } = 0.2f;
            public float RotationStart { get; set; } = 0f;
            public float RotationSpeed { get; set; } = 0f;
            public float RotationSpeedVariance { get; set; } = 0f;
            public float RiseSpeed { get; set; } = 0f; // Constant upward drift
            public float RiseSpeedVariance { get; set; } = 0f;
            public float RadialVelocityVariance { get; set; } = 0f;
            public float InitialUpwardBias { get; set; } = 0f; // Upward velocity bias
            /// <summary>
            /// Values above 1 turn on sprite-sheet frames laid out in FrameColumns by FrameRows and
            /// advanced every FrameDuration seconds.
            /// </summary>
            public int FrameCount { get; set; } = 1;
            public int FrameColumns { get; set; } = 1;
            public int FrameRows { get; set; } = 1;
            public float FrameDuration { get; set; } = 0.1f;
        }

        public class CurvePoint
        {
            /// <summary>
            /// Points must be in ascending order, because EvaluateSize uses the first segment that
            /// contains t.
            /// </summary>
            public float Position { get; set; } // 0.0 to 1.0 (normalized lifetime)
            public float Value { get; set; } // Multiplier at this position
        }

        public class ColorStop
        {
            /// <summary>
            /// Stops must be in ascending order, because InterpolateColor uses the first segment
            /// that contains t.
            /// </summary>
            public float Position { get; set; } // 0.0 to 1.0 (normalized lifetime)
            public string Color { get; set; } = "#FFFFFF";
        }

        /// <summary>
        /// Particles is a fixed pool and ActiveCount counts its live entries; the two are kept in
        /// step only by SpawnParticle and UpdateEmitter.
        /// </summary>
        public class ParticleEmitter
        {
            internal Sfc32 Rng;
            public ParticleConfig Config;
            public Vector2 Position;
            /// <summary>
            /// Degrees, added to the config's Direction when a particle's launch angle is chosen.
            /// </summary>
            public float Rotation;
            public float ElapsedTime;
            public float SpawnAccumulator;
            public float BurstTimer;
            internal Particle[] Particles;
            public int ActiveCount;
            public bool IsFinished;
            /// <summary>
            /// Seconds after which spawning stops; 0 or less means the emitter never expires on its
            /// own.
            /// </summary>
            public float Duration;
            /// <summary>
            /// 0 means not attached; CreateEmitter sets it and CreateEntityEmitter overwrites it.
            /// </summary>
            public uint AttachedEntityUID;
            
            // Pre-parsed colors for efficiency
            public Color ParsedColorStart;
            public Color ParsedColorEnd;
            
            // Pre-parsed gradient colors if available
            public List<(float Position, Color Color)> ParsedGradient;
            
            // Pre-parsed color variants
            public List<Color> ParsedColorVariants;
            
            // Pre-parsed size curve
            public List<(float Position, float Value)> ParsedSizeCurve;
            
            // Burst tracking per emitter
            internal int[] BurstCyclesRemaining;
            internal float[] BurstNextTrigger;
        }

        /// <summary>
        /// Stored inline in the pool and always accessed by ref; dead slots are reused, and
        /// SpawnParticle assigns the fields that the update and draw paths read.
        /// </summary>
        internal struct Particle
        {
            public Vector2 Position;
            public Vector2 Velocity;
            public Vector2 BaseVelocity;
            public float Life;
            public float MaxLife;
            public float Size;
            public float SizeStart;
            public float SizeEnd;
            public float InitialScale;
            public float ScaleGrowth;
            public Color ColorStart;
            public Color ColorEnd;
            public float Rotation;
            public float RotationSpeed;
            public float AlphaStart;
            public float AlphaEnd;
            public Vector2 EmitterOffset;
            public float InitialSpeed;
            public bool IsAlive;
            public float SwirlAngle; // For swirl motion around emitter
            public float SwirlRadius;
            public float SwirlSpeed; // Angular velocity in radians/sec
            public float SwirlDirection; // 1 for clockwise, -1 for counter-clockwise
            public float RadialVelocity; // Outward velocity for spiral effects
            public float RiseSpeed; // Constant upward drift
            
            // Color variant selection (set at spawn time per particle)
            public int ColorVariantIndex; // -1 if not using variants
            
            public float AnimationTime;
            public int CurrentFrame;
        }
    }
}
