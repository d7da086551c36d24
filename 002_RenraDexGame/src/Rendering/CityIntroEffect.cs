/*
 * Plays a timed title card that shows a city name: it zooms and fades in, holds, then fades out
 * over 4.5 seconds, with particles drifting around it. Initialize creates the sprite batch, three
 * generated alpha-mask textures and one font. TriggerEffect stores the name and screen size,
 * measures and places the text box, and seeds the particle lists. Update advances one shared clock
 * that sets the master opacity and zoom, then ages, moves, removes and spawns particles. Draw
 * renders everything in three sprite-batch passes, and every particle and text layer is multiplied
 * by the master opacity so they all fade together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Game.Content;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// Cinematic city name introduction effect similar to Diablo IV.
    /// Features elegant typography with glow, particles, and smooth fade transitions.
    /// </summary>
    public class CityIntroEffect : IDisposable
    {
        /// <summary>
        /// Set by Initialize; Draw returns at once while this or _spriteBatch is null, so calling
        /// Draw before Initialize draws nothing.
        /// </summary>
        private GraphicsDevice _graphicsDevice;
        private SpriteBatch _spriteBatch;
        private FontSystem _fontSystem;
        /// <summary>
        /// Base-size font used to measure the name in TriggerEffect, and as a "font loaded" check
        /// in DrawText; the glyphs on screen come from fonts fetched at the zoomed size each frame.
        /// It is null when no font could be loaded.
        /// </summary>
        private SpriteFontBase _cityNameFont;
        private const float FontSize = 54f;
        private bool _isActive;
        /// <summary>
        /// Seconds since TriggerEffect; Update compares it with the phase boundaries at 0.8, 3.3
        /// and 4.5 seconds.
        /// </summary>
        private float _effectTime;
        /// <summary>
        /// Master opacity from 0 to 1, computed in Update; every particle alpha and every text
        /// layer is multiplied by it.
        /// </summary>
        private float _effectAlpha;
        private string _cityName = "";

        // Timing constants - slower, more cinematic
        private const float FadeInDuration = 0.8f;
        private const float HoldDuration = 2.5f;
        private const float FadeOutDuration = 1.2f;
        /// <summary>
        /// 0.8 + 2.5 + 1.2 = 4.5 seconds; once _effectTime reaches this, Update switches the effect
        /// off.
        /// </summary>
        private float TotalDuration => FadeInDuration + HoldDuration + FadeOutDuration;

        // Particle effect settings
        private const int MaxSparkleParticles = 80;
        /// <summary>
        /// These caps only limit the random spawning in Update; the initial seeding of 40, 7 and 3
        /// particles stays below them.
        /// </summary>
        private const int MaxGlowParticles = 15;
        private const int MaxShineParticles = 10;
        private readonly Random _random = new Random();
        
        // Textures for particles
        private Texture2D _pixelTexture;        // 1x1 white pixel for base
        /// <summary>
        /// Each generated texture is pure white with shape carried only in alpha, so the tint
        /// passed to Draw sets the final colour.
        /// </summary>
        private Texture2D _sparkleTexture;       // Soft sparkle star shape
        private Texture2D _glowTexture;          // Soft radial glow
        private Texture2D _shineTexture;         // Horizontal shine streak

        // Animation state
        private Vector2 _textPosition;
        /// <summary>
        /// _textPosition and _textSize describe the name measured at the base size 54. They form
        /// the anchor box that the zoomed text is centred on, and the area around which particles
        /// spawn.
        /// </summary>
        private Vector2 _textSize;
        /// <summary>
        /// Radians, advanced by WaveSpeed (3 per second), so one full bob takes about 2π/3 ≈ 2.09
        /// seconds.
        /// </summary>
        private float _wavePhase;
        
        // Particle pool
        private readonly List<SparkleParticle> _sparkleParticles = new List<SparkleParticle>();
        private readonly List<GlowParticle> _glowParticles = new List<GlowParticle>();
        private readonly List<ShineParticle> _shineParticles = new List<ShineParticle>();
        
        // Screen dimensions
        private int _screenWidth = 1920;
        /// <summary>
        /// Placeholder sizes that TriggerEffect overwrites on every call; they are read only when
        /// placing the text there.
        /// </summary>
        private int _screenHeight = 1080;
        
        // Wave animation settings
        private const float WaveSpeed = 3f;
        /// <summary>
        /// Pixels: the text bobs between 4 above and 4 below its resting Y.
        /// </summary>
        private const float WaveAmplitude = 4f;

        // Zoom effect settings
        private float _textScale = 1f;
        /// <summary>
        /// Multiplier on FontSize: the name starts at 54 × 1.8 = 97.2 and eases down to 54.
        /// </summary>
        private const float ZoomStartScale = 1.8f;   // Start slightly zoomed in
        private const float ZoomEndScale = 1.0f;     // End at normal size
        
        // Text glow settings
        private const float TextGlowIntensity = 0.5f;
        
        // Refined color palette - softer, more elegant blue
        private static readonly Color BlueGlowColor = new Color(80, 140, 255);  // Softer blue

        /// <summary>
        /// Whether the effect is currently active
        /// </summary>
        public bool IsActive => _isActive;

        /// <summary>
        /// Initialize the effect with graphics device and content manager
        /// </summary>
        public void Initialize(GraphicsDevice graphicsDevice, string? contentPath = null)
        {
            // Call this before TriggerEffect so the name is measured with the real font; otherwise
            // TriggerEffect falls back to an estimated size, and Draw returns at once because
            // _spriteBatch is null.
            _graphicsDevice = graphicsDevice;
            _spriteBatch = new SpriteBatch(graphicsDevice);
            
            // Create textures
            _pixelTexture = new Texture2D(graphicsDevice, 1, 1);
            _pixelTexture.SetData(new[] { Color.White });
            
            // Create procedural particle textures
            CreateSparkleTexture(graphicsDevice);
            CreateGlowTexture(graphicsDevice);
            CreateShineTexture(graphicsDevice);
            
            // Load font
            LoadFont(contentPath);
            
            LogFile.Write("[CityIntroEffect] Initialized");
        }

        /// <summary>
        /// Load the Cinzel font for elegant typography
        /// </summary>
        private void LoadFont(string? contentPath)
        {
            // Two-stage lookup: first packed content through GameContentManager.ReadFile, taking
            // the first path that returns non-null data; otherwise files through ContentFile,
            // taking the first path that exists. Each loop breaks after one AddFont, so the font
            // system holds a single font. Any exception is caught and leaves both font fields
            // null.
            try
            {
                _fontSystem = new FontSystem();
                
                // Try to load Cinzel-Bold font from embedded resources first
                string[] resourcePaths = {
                    $"Fonts/Cinzel-Bold.otf",
                    $"Fonts/Cinzel-Bold.ttf",
                    $"Fonts/arial.ttf"
                };
                
                // Decides whether the file-system search runs and whether the method gives up
                // below.
                bool loaded = false;
                foreach (var resourcePath in resourcePaths)
                {
                    var fontData = GameContentManager.ReadFile(resourcePath);
                    if (fontData != null)
                    {
                        _fontSystem.AddFont(fontData);
                        LogFile.Write($"[CityIntroEffect] Loaded font from GameContentManager: {resourcePath}");
                        loaded = true;
                        break;
                    }
                }
                
                // A null contentPath resolves to a "Content" folder; with contentPath "Data" the
                // first candidate is Data/Fonts/Cinzel-Bold.otf.
                if (!loaded)
                {
                    // Try from content files
                    string[] fontPaths = {
                        Path.Combine(contentPath ?? "Content", "Fonts", "Cinzel-Bold.otf"),
                        Path.Combine(contentPath ?? "Content", "Fonts", "Cinzel-Bold.ttf"),
                        Path.Combine(contentPath ?? "Content", "Fonts", "arial.ttf"),
                        "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf",
                        "/usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf"
                    };
                    
                    foreach (var fontPath in fontPaths)
                    {
                        if (ContentFile.Exists(fontPath))
                        {
                            _fontSystem.AddFont(ContentFile.ReadAllBytes(fontPath));
                            LogFile.Write($"[CityIntroEffect] Loaded font: {fontPath}");
                            loaded = true;
                            break;
                        }
                    }
                }
                
                // With both font fields null, TriggerEffect uses its estimated text size, DrawText
                // and DrawTextGlow return early, and only particles are drawn.
                if (!loaded)
                {
                    LogFile.Write("[CityIntroEffect] WARNING: No font file found, effect will be disabled");
                    _fontSystem = null;
                    _cityNameFont = null;
                    return;
                }
                
                // Cached at the base size 54 and used only for measuring and as a loaded check.
                _cityNameFont = _fontSystem.GetFont(FontSize);
            }
            catch (Exception ex)
            {
                LogFile.Write($"[CityIntroEffect] Error loading font: {ex.Message}");
                _fontSystem = null;
                _cityNameFont = null;
            }
        }

        /// <summary>
        /// Create a procedural sparkle star texture - softer, more elegant
        /// </summary>
        private void CreateSparkleTexture(GraphicsDevice graphicsDevice)
        {
            // Builds a 32×32 mask whose alpha at each pixel is the largest of a tight Gaussian
            // core, four tapering rays and a wider, dimmer centre glow.
            int size = 32;
            _sparkleTexture = new Texture2D(graphicsDevice, size, size);
            Color[] data = new Color[size * size];
            
            float center = size / 2f;
            float radius = size / 2f;
            
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The +0.5 measures from pixel centres so the mask is symmetric: columns 15
                    // and 16 get dx of −0.5 and +0.5.
                    float dx = x - center + 0.5f;
                    float dy = y - center + 0.5f;
                    float dist = MathF.Sqrt(dx * dx + dy * dy);
                    // Atan2 returns an angle between −π and π, which the ray loop compares with
                    // its fixed ray angles.
                    float angle = MathF.Atan2(dy, dx);
                    
                    // Base glow - softer falloff
                    float alpha = 0f;
                    // Tight core: dist 2 gives exp(−0.5) ≈ 0.61 and dist 6 gives exp(−4.5) ≈
                    // 0.011.
                    float baseGlow = MathF.Exp(-dist * dist / 8f);
                    alpha = Math.Max(alpha, baseGlow);
                    
                    // 4-pointed star with smooth falloff
                    for (int i = 0; i < 4; i++)
                    {
                        // Rays at 0, π/2, π and 3π/2, which makes a plus-shaped star.
                        float starAngle = i * MathF.PI / 2f;
                        float angleDiff = Math.Abs(angle - starAngle);
                        // Wraps the difference onto the shorter way round. A pixel straight above
                        // has angle −π/2 (screen Y points down); against the ray at 3π/2 the raw
                        // difference is 2π, which wraps to 0, so that ray is still found.
                        if (angleDiff > MathF.PI) angleDiff = 2 * MathF.PI - angleDiff;
                        
                        // Ray width shrinks linearly to 0 at the radius (16 px), so the rays taper
                        // to points; past the radius, in the corners, it turns negative but is
                        // only used squared.
                        float narrowness = 0.15f * (1f - dist / radius);
                        // The 0.001 keeps the divisor nonzero where narrowness reaches 0 at the
                        // tip.
                        float rayIntensity = MathF.Exp(-angleDiff * angleDiff / (narrowness * narrowness + 0.001f));
                        // Radial fade along each ray: at dist 12.8 (0.8 × 16) the factor is
                        // exp(−1) ≈ 0.37, and the ray is then drawn at 0.9 of its strength.
                        rayIntensity *= MathF.Exp(-dist / (radius * 0.8f));
                        
                        alpha = Math.Max(alpha, rayIntensity * 0.9f);
                    }
                    
                    // Bright center - subtle
                    float centerGlow = MathF.Exp(-dist * dist / 50f) * 0.3f;
                    // Peaks at 0.3 but falls off far slower than the core (divisor 50 against 8),
                    // so it wins at mid distance: at dist 5 the core gives ≈ 0.044 and this gives
                    // 0.3 × exp(−0.5) ≈ 0.18.
                    alpha = Math.Max(alpha, centerGlow);
                    
                    // Pure white
                    data[y * size + x] = new Color(1f, 1f, 1f, Math.Clamp(alpha, 0f, 1f));
                }
            }
            
            _sparkleTexture.SetData(data);
        }

        /// <summary>
        /// Create a soft radial glow texture
        /// </summary>
        private void CreateGlowTexture(GraphicsDevice graphicsDevice)
        {
            // A 128×128 Gaussian disc; distance is divided by the 64 px radius so the edge
            // midpoints sit at 1.
            int size = 128;
            _glowTexture = new Texture2D(graphicsDevice, size, size);
            Color[] data = new Color[size * size];
            
            float center = size / 2f;
            float radius = size / 2f;
            
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center + 0.5f;
                    float dy = y - center + 0.5f;
                    float dist = MathF.Sqrt(dx * dx + dy * dy) / radius;
                    
                    // Soft radial falloff with gaussian-like curve
                    float glow = 0.35f;
                    // Sigma 0.35: dist 0.35 gives exp(−0.5) ≈ 0.61, dist 0.7 gives ≈ 0.135 and
                    // dist 0.95 gives ≈ 0.025, which the cut below then sets to 0 so the disc has
                    // no square corners.
                    float alpha = MathF.Exp(-dist * dist / (2f * glow * glow));
                    
                    // Clamp to avoid hard edges
                    if (dist > 0.95f)
                        alpha = 0f;
                    
                    data[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            
            _glowTexture.SetData(data);
        }

        /// <summary>
        /// Create a horizontal shine streak texture - softer
        /// </summary>
        private void CreateShineTexture(GraphicsDevice graphicsDevice)
        {
            // A 128×16 streak. dx and dy are divided by the half sizes, and with no +0.5 offset
            // the first column and row reach exactly −1 while the last reach 63/64 and 7/8.
            int width = 128;
            int height = 16;
            _shineTexture = new Texture2D(graphicsDevice, width, height);
            Color[] data = new Color[width * height];
            
            float centerX = width / 2f;
            float centerY = height / 2f;
            
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float dx = (x - centerX) / centerX;
                    float dy = (y - centerY) / centerY;
                    
                    // Horizontal elongation with vertical falloff
                    float hFalloff = MathF.Exp(-dx * dx * 2f);
                    float vFalloff = MathF.Exp(-dy * dy * 8f);
                    // At the horizontal ends hFalloff is exp(−2) ≈ 0.135, while at the top row
                    // vFalloff is exp(−8) ≈ 0.0003, so the streak is long and thin. The 0.8 below
                    // caps its peak alpha at 0.8.
                    float alpha = hFalloff * vFalloff;
                    
                    data[y * width + x] = new Color(1f, 1f, 1f, alpha * 0.8f);
                }
            }
            
            _shineTexture.SetData(data);
        }

        /// <summary>
        /// Trigger the city intro effect with the given city name
        /// </summary>
        public void TriggerEffect(string cityName, int screenWidth, int screenHeight)
        {
            // A null or empty name is ignored and any effect already running continues unchanged.
            // Every other call restarts the clock, opacity, wave and particles, even in the middle
            // of a running effect.
            if (string.IsNullOrEmpty(cityName))
                return;
                
            _cityName = cityName;
            _screenWidth = screenWidth;
            _screenHeight = screenHeight;
            _isActive = true;
            // _textScale is not reset here; until the first Update the text keeps its previous
            // scale, but _effectAlpha of 0 draws it fully transparent.
            _effectTime = 0f;
            _effectAlpha = 0f;
            _wavePhase = 0f;
            
            // Measure text size
            if (_cityNameFont != null)
            {
                // With a 1920×1080 screen and a measured width of 400, the box's top-left is (760,
                // 129.6).
                _textSize = _cityNameFont.MeasureString(_cityName);
                // Center horizontally, position in upper third of screen
                _textPosition = new Vector2(
                    (_screenWidth - _textSize.X) / 2,
                    _screenHeight * 0.12f  // Top portion
                );
            }
            else
            {
                // Fallback text size estimate
                _textSize = new Vector2(_cityName.Length * 30, FontSize);
                // The estimated box allows 30 px per character at FontSize height: 10 characters
                // give 300×54, centred the same way.
                _textPosition = new Vector2(
                    (_screenWidth - _textSize.X) / 2,
                    _screenHeight * 0.12f
                );
            }
            
            // Clear and spawn initial particles
            _sparkleParticles.Clear();
            // The lists are cleared before seeding so a restart does not add to the particles left
            // from the previous run.
            _glowParticles.Clear();
            _shineParticles.Clear();
            SpawnInitialParticles();
            
            LogFile.Write($"[CityIntroEffect] Triggered for city: {cityName}");
        }

        /// <summary>
        /// Spawn initial particles for the effect
        /// </summary>
        private void SpawnInitialParticles()
        {
            // Fewer particles for subtlety
            for (int i = 0; i < 40; i++)
            {
                // A random starting age staggers the first wave so the particles do not all fade
                // in together. A sparkle may start at Life up to 2, past a MaxLife as short as
                // 1.5, and such particles are removed on the first Update.
                SpawnSparkleParticle(randomizeLife: true);
            }
            
            for (int i = 0; i < 7; i++)
            {
                SpawnGlowParticle(randomizeLife: true);
            }
            
            // Initial shine particles
            for (int i = 0; i < 3; i++)
            {
                SpawnShineParticle();
            }
        }

        /// <summary>
        /// Spawn a new sparkle particle - softer, more elegant
        /// </summary>
        private void SpawnSparkleParticle(bool randomizeLife = false)
        {
            // The spawn box is centred on the text centre and is 1.5 × wide and 3 × tall: a 400×54
            // name gives 600×162, so X is within ±300 and Y within ±81 of the centre.
            float areaWidth = _textSize.X * 1.5f;
            float areaHeight = _textSize.Y * 3f;
            
            // Velocity is ±15 px/s sideways and 20–60 px/s upward (negative Y). Alpha starts at 0
            // and is only set in UpdateSparkleParticles, scaled from TargetAlpha.
            var particle = new SparkleParticle
            {
                Position = new Vector2(
                    _textPosition.X + _textSize.X / 2 + (float)(_random.NextDouble() - 0.5) * areaWidth,
                    _textPosition.Y + _textSize.Y / 2 + (float)(_random.NextDouble() - 0.5) * areaHeight
                ),
                Velocity = new Vector2(
                    (float)(_random.NextDouble() - 0.5) * 30f,  // Slower movement
                    -20 - (float)_random.NextDouble() * 40f     // Gentle upward drift
                ),
                Scale = 0.3f + (float)_random.NextDouble() * 0.7f,
                Rotation = (float)(_random.NextDouble() * MathF.PI * 2),
                RotationSpeed = (float)(_random.NextDouble() - 0.5) * 4f,
                Alpha = 0f,
                TargetAlpha = 0.6f + (float)_random.NextDouble() * 0.4f,  // More visible sparkles
                Life = randomizeLife ? (float)_random.NextDouble() * 2f : 0f,
                MaxLife = 1.5f + (float)_random.NextDouble() * 1.5f,
                PulsePhase = (float)(_random.NextDouble() * MathF.PI * 2),
                PulseSpeed = 3f + (float)_random.NextDouble() * 4f  // Slower pulsing
            };
            
            _sparkleParticles.Add(particle);
        }

        /// <summary>
        /// Spawn a new glow particle
        /// </summary>
        private void SpawnGlowParticle(bool randomizeLife = false)
        {
            // Tighter box than sparkles: 1.2 × wide and 2 × tall, so 480×108 for a 400×54 name;
            // drift is half the sparkle speed.
            float areaWidth = _textSize.X * 1.2f;
            float areaHeight = _textSize.Y * 2.0f;
            
            var particle = new GlowParticle
            {
                Position = new Vector2(
                    _textPosition.X + _textSize.X / 2 + (float)(_random.NextDouble() - 0.5) * areaWidth,
                    _textPosition.Y + _textSize.Y / 2 + (float)(_random.NextDouble() - 0.5) * areaHeight
                ),
                Velocity = new Vector2(
                    (float)(_random.NextDouble() - 0.5) * 15f,
                    -10 - (float)_random.NextDouble() * 20f
                ),
                Scale = 0.3f + (float)_random.NextDouble() * 0.6f,
                Alpha = 0f,
                TargetAlpha = 0.1f + (float)_random.NextDouble() * 0.15f,  // Subtle glow
                Life = randomizeLife ? (float)_random.NextDouble() * 3f : 0f,
                MaxLife = 2f + (float)_random.NextDouble() * 2f,
                Color = GetRandomGlowColor()
            };
            
            _glowParticles.Add(particle);
        }
        
        /// <summary>
        /// Spawn a shine particle that sweeps across the text
        /// </summary>
        private void SpawnShineParticle()
        {
            // X spans from 200 px left of the box to 50 px past its right edge (−200 to +450 for a
            // 400 px name), and Y is within half the text height of its centre. At 100–300 px/s
            // rightward over 0.8–1.6 s each streak travels 80–480 px.
            var particle = new ShineParticle
            {
                Position = new Vector2(
                    _textPosition.X - 200 + (float)_random.NextDouble() * (_textSize.X + 250),
                    _textPosition.Y + _textSize.Y / 2 + (float)(_random.NextDouble() - 0.5) * _textSize.Y
                ),
                Velocity = new Vector2(
                    100f + (float)_random.NextDouble() * 200f,  // Horizontal sweep
                    (float)(_random.NextDouble() - 0.5) * 20f
                ),
                Scale = 0.3f + (float)_random.NextDouble() * 0.5f,
                Alpha = 0f,
                TargetAlpha = 0.15f + (float)_random.NextDouble() * 0.15f,
                Life = 0f,
                MaxLife = 0.8f + (float)_random.NextDouble() * 0.8f
            };
            
            _shineParticles.Add(particle);
        }

        /// <summary>
        /// Get a random glow color - softer, more elegant
        /// </summary>
        private Color GetRandomGlowColor()
        {
            // More muted, elegant colors - mostly white/blue with subtle variations
            float whiteVal = 0.7f + (float)_random.NextDouble() * 0.2f;
            // The three values fill red, green and blue in that order: red 0.7–0.9, green
            // 0.65–0.85, blue 0.6–0.9. The alpha of 1 is replaced by the particle's own alpha in
            // DrawGlowParticles.
            float blueVal = 0.65f + (float)_random.NextDouble() * 0.2f;
            float greenVal = 0.6f + (float)_random.NextDouble() * 0.3f;
            return new Color(whiteVal, blueVal, greenVal, 1f);
        }

        /// <summary>
        /// Update the effect animation
        /// </summary>
        public void Update(float deltaTime)
        {
            // Nothing advances while inactive, so the lists and values keep their last state until
            // the next TriggerEffect.
            if (!_isActive)
                return;
                
            // One clock drives every phase. A large deltaTime can skip phases, so a single
            // 5-second step jumps straight to the finished branch.
            _effectTime += deltaTime;
            _wavePhase += deltaTime * WaveSpeed;
            
            // Calculate effect alpha and scale based on phase
            if (_effectTime < FadeInDuration)
            {
                // Fade in + Zoom out phase (slower, smoother)
                float t = Smoothstep(_effectTime / FadeInDuration);
                // Smoothstep eases the fade: at _effectTime 0.4, t = Smoothstep(0.5) = 0.5, so the
                // opacity is 0.5.
                _effectAlpha = t;
                // Scale moves from 1.8 to 1.0 with the same eased t: at t 0.5 it is 1.8 − 0.8 ×
                // 0.5 = 1.4.
                _textScale = ZoomStartScale + (ZoomEndScale - ZoomStartScale) * t;
            }
            else if (_effectTime < FadeInDuration + HoldDuration)
            {
                // Hold phase
                _effectAlpha = 1f;
                // During the hold the text is fully opaque at base size and only the wave
                // animates.
                _textScale = ZoomEndScale;
            }
            else if (_effectTime < TotalDuration)
            {
                // Fade out phase
                float t = Smoothstep((_effectTime - FadeInDuration - HoldDuration) / FadeOutDuration);
                // At _effectTime 3.9 the fade input is (3.9 − 3.3) / 1.2 = 0.5, so the opacity is
                // 0.5 and the scale below is 1.05, growing slightly while the text fades.
                _effectAlpha = 1f - t;
                // Slight zoom out during fade
                _textScale = ZoomEndScale + t * 0.1f;
            }
            else
            {
                // The return skips the particle step on this final frame; the lists are left as
                // they are, but Draw skips them while inactive and TriggerEffect clears them.
                _isActive = false;
                _effectAlpha = 0f;
                _textScale = ZoomEndScale;
                return;
            }
            
            // Update particles
            UpdateSparkleParticles(deltaTime);
            // Every updater multiplies by _effectAlpha, so the opacity must be computed above
            // before they run.
            UpdateGlowParticles(deltaTime);
            UpdateShineParticles(deltaTime);
            
            // Spawn new particles - gentler spawn rate
            if (_effectAlpha > 0.3f)
            {
                // Spawning runs only while the opacity is above 0.3, from about 0.29 s into the
                // fade-in until about 4.06 s. The chance applies per Update call, so the rate
                // depends on the call rate: at 60 calls a second, 0.3 gives about 18 sparkles a
                // second.
                if (_sparkleParticles.Count < MaxSparkleParticles && _random.NextDouble() < 0.3)
                {
                    SpawnSparkleParticle();
                }
                
                // At 60 calls a second, 0.15 gives about 9 glows a second until 15 exist.
                if (_glowParticles.Count < MaxGlowParticles && _random.NextDouble() < 0.15)
                {
                    SpawnGlowParticle();
                }
                
                // Spawn shine particles periodically
                if (_shineParticles.Count < MaxShineParticles && _random.NextDouble() < 0.08)
                {
                    // At 60 calls a second, 0.08 gives about 4.8 streaks a second until 10 exist.
                    SpawnShineParticle();
                }
            }
        }

        /// <summary>
        /// Update sparkle particles - slower, more elegant
        /// </summary>
        private void UpdateSparkleParticles(float deltaTime)
        {
            // The loop runs backwards so RemoveAt(i) shifts only entries already visited. Because
            // the particles are classes, changes made through p change the entry in the list
            // itself.
            for (int i = _sparkleParticles.Count - 1; i >= 0; i--)
            {
                var p = _sparkleParticles[i];
                p.Life += deltaTime;
                
                // Expired particles are removed before they move, so a dead particle is never
                // advanced or drawn.
                if (p.Life >= p.MaxLife)
                {
                    _sparkleParticles.RemoveAt(i);
                    continue;
                }
                
                // Update position
                p.Position += p.Velocity * deltaTime;
                // A downward pull of 5 px/s² slows the rise; even the slowest start of −20 px/s
                // takes 4 s to stop, longer than the 3 s maximum life.
                p.Velocity.Y += 5f * deltaTime;  // Slower gravity
                
                // Update rotation
                p.Rotation += p.RotationSpeed * deltaTime;
                
                // Calculate alpha with smooth fade out at end
                float lifeRatio = p.Life / p.MaxLife;
                // The particle fades in over the first 20% of its life and out over the last 30%:
                // a ratio of 0.1 gives 0.5 and a ratio of 0.85 gives (1 − 0.85) / 0.3 = 0.5.
                float fadeOut = lifeRatio < 0.2f ? lifeRatio / 0.2f :
                               lifeRatio > 0.7f ? (1f - lifeRatio) / 0.3f : 1f;
                
                // Pulsing intensity
                float pulse = 0.7f + 0.3f * MathF.Sin(p.PulsePhase + p.Life * p.PulseSpeed);
                
                // The pulse swings between 0.4 and 1.0, so the final alpha is TargetAlpha × the
                // life ramp × the pulse × the master opacity.
                p.Alpha = p.TargetAlpha * fadeOut * pulse * _effectAlpha;
                
                // Gentle scale animation
                p.Scale *= 1f + 0.1f * MathF.Sin(p.Life * 5f) * deltaTime;
            }
        }

        /// <summary>
        /// Update glow particles
        /// </summary>
        private void UpdateGlowParticles(float deltaTime)
        {
            // Same backward loop and in-place changes as the sparkles, with no pull and no
            // rotation.
            for (int i = _glowParticles.Count - 1; i >= 0; i--)
            {
                var p = _glowParticles[i];
                p.Life += deltaTime;
                
                if (p.Life >= p.MaxLife)
                {
                    _glowParticles.RemoveAt(i);
                    continue;
                }
                
                // Update position
                p.Position += p.Velocity * deltaTime;
                // A small random nudge to the sideways velocity on every call, so each glow
                // wanders instead of moving in a straight line.
                p.Velocity.X += (float)(_random.NextDouble() - 0.5) * 10f * deltaTime;
                
                // Update alpha with smooth fade
                float lifeRatio = p.Life / p.MaxLife;
                // Slower ramps than sparkles: in over the first 30% of life and out over the last
                // 40%, so a ratio of 0.15 gives 0.5 and a ratio of 0.8 gives 0.5.
                float fadeOut = lifeRatio < 0.3f ? lifeRatio / 0.3f :
                               lifeRatio > 0.6f ? (1f - lifeRatio) / 0.4f : 1f;
                
                p.Alpha = p.TargetAlpha * fadeOut * _effectAlpha;
                
                // Gentle scale pulsing
                p.Scale += 0.1f * MathF.Sin(p.Life * 2f) * deltaTime;
            }
        }
        
        /// <summary>
        /// Update shine particles
        /// </summary>
        private void UpdateShineParticles(float deltaTime)
        {
            // Shines only move in a straight line and fade; their size stays as spawned.
            for (int i = _shineParticles.Count - 1; i >= 0; i--)
            {
                var p = _shineParticles[i];
                p.Life += deltaTime;
                
                if (p.Life >= p.MaxLife)
                {
                    _shineParticles.RemoveAt(i);
                    continue;
                }
                
                // Update position (sweep across)
                p.Position += p.Velocity * deltaTime;
                
                // Bell curve alpha - peaks in middle of life
                float lifeRatio = p.Life / p.MaxLife;
                // Rises over the first 10% of life, holds until half, then falls over the second
                // half: a ratio of 0.05 gives 0.5 and a ratio of 0.75 gives 0.5.
                float bellCurve = lifeRatio < 0.1f ? lifeRatio / 0.1f :
                                 lifeRatio > 0.5f ? (1f - lifeRatio) / 0.5f : 1f;
                
                p.Alpha = p.TargetAlpha * bellCurve * _effectAlpha;
            }
        }

        /// <summary>
        /// Draw the effect - renders sparkles with additive blending, then glow and text
        /// </summary>
        public void Draw()
        {
            // The pass order sets the layers: additive glows, streaks and halo at the back,
            // alpha-blended text over them, then additive sparkles on top. Each pass needs its own
            // Begin/End because the blend state is fixed per Begin. The font is not checked here;
            // the text helpers do that.
            if (!_isActive || _spriteBatch == null || _graphicsDevice == null)
                return;
                
            // === First pass: Particles with additive blending ===
            _spriteBatch.Begin(blendState: BlendState.Additive, samplerState: null, depthStencilState: null, rasterizerState: null, effect: null);
            
            // Draw glow particles first (behind text)
            DrawGlowParticles();
            
            // Draw shine particles
            DrawShineParticles();
            
            // Draw text glow (subtle)
            DrawTextGlow();
            
            _spriteBatch.End();
            
            // === Second pass: Main text with alpha blending ===
            _spriteBatch.Begin(blendState: BlendState.AlphaBlend, samplerState: null, depthStencilState: null, rasterizerState: null, effect: null);
            DrawText();
            _spriteBatch.End();
            
            // === Third pass: Sparkle particles on top ===
            _spriteBatch.Begin(blendState: BlendState.Additive, samplerState: null, depthStencilState: null, rasterizerState: null, effect: null);
            DrawSparkleParticles();
            _spriteBatch.End();
        }
        
        /// <summary>
        /// Draw subtle text glow behind the main text
        /// </summary>
        private void DrawTextGlow()
        {
            // Without a font system there is no halo either, so particles are drawn alone.
            if (_glowTexture == null || _fontSystem == null)
                return;
            
            // Measure text size
            var scaledFont = _fontSystem.GetFont(FontSize * _textScale);
            // The font is fetched at the zoomed size every frame, matching the size DrawText uses.
            if (scaledFont == null)
                return;
                
            Vector2 textSize = scaledFont.MeasureString(_cityName);
            // Uses the same wave offset as DrawText so the halo moves with the letters.
            Vector2 wavedPosition = GetWavedTextPosition();
            // Keeps the scaled text centred on the base box: a base width of 400 and a zoomed
            // width of 560 give an X offset of −80.
            Vector2 scaledOffset = new Vector2(
                (_textSize.X - textSize.X) / 2f,
                (_textSize.Y - textSize.Y) / 2f
            );
            // textCenter is where the halo blobs are centred, since they are drawn around the
            // texture's own centre.
            Vector2 textCenter = wavedPosition + scaledOffset + textSize / 2f;
            
            // Draw multiple soft blobs behind text for natural glow effect
            Vector2 glowOrigin = new Vector2(_glowTexture.Width / 2f, _glowTexture.Height / 2f);
            // Stretches the 128 px disc beyond the text: a 400×54 name at scale 1 gives 550/128 ≈
            // 4.30 wide and 154/128 ≈ 1.20 tall.
            float glowScale = (textSize.X + 150 * _textScale) / _glowTexture.Width;
            float glowScaleY = (textSize.Y + 100 * _textScale) / _glowTexture.Height;
            
            // Multiple layers for soft diffusion
            float[] glowAlphas = { 0.15f, 0.25f, 0.35f };
            // Three nested blobs, widest and faintest first. During the hold the innermost gets
            // 0.35 × 0.5 = 0.175 alpha and the outermost 0.075.
            float[] glowScales = { 1.3f, 1.0f, 0.7f };
            
            for (int i = 0; i < glowAlphas.Length; i++)
            {
                // The white tint relies on the additive pass, so overlapping layers brighten each
                // other.
                var color = new Color(1f, 1f, 1f, glowAlphas[i] * TextGlowIntensity * _effectAlpha);
                _spriteBatch?.Draw(
                    _glowTexture,
                    textCenter,
                    null,
                    color,
                    0f,
                    glowOrigin,
                    new Vector2(glowScale * glowScales[i], glowScaleY * glowScales[i]),
                    SpriteEffects.None,
                    0f
                );
            }
        }

        /// <summary>
        /// Draw the main text with shadow and refined glow effect
        /// </summary>
        private void DrawText()
        {
            // _cityNameFont is only checked here; the glyphs come from the font fetched at the
            // zoomed size.
            if (_cityNameFont == null || _fontSystem == null)
                return;
            
            // Get a scaled font for zoom effect
            var scaledFont = _fontSystem.GetFont(FontSize * _textScale);
            if (scaledFont == null)
                return;
                
            // Measure text at current scale for centering
            Vector2 textSize = scaledFont.MeasureString(_cityName);
            Vector2 wavedPosition = GetWavedTextPosition();
            
            // Center the text at its position (adjust for scale change)
            Vector2 scaledOffset = new Vector2(
                (_textSize.X - textSize.X) / 2f,
                (_textSize.Y - textSize.Y) / 2f
            );
            // drawPosition is the top-left of the scaled string; each layer below is offset from
            // it.
            Vector2 drawPosition = wavedPosition + scaledOffset;
            
            // Draw 1: Subtle drop shadow (dark, soft)
            Color shadowColor = new Color(0, 0, 0, _effectAlpha * 0.4f);
            // The shadow offset grows with zoom, 5.4 px at 1.8 and 3 px at 1.0. It is drawn first
            // so the later layers cover it.
            float shadowOffset = 3f * _textScale;
            scaledFont.DrawText(_spriteBatch, _cityName, 
                drawPosition + new Vector2(shadowOffset, shadowOffset), shadowColor);
            
            // Draw 2: Soft blue glow (8 directions for smooth glow)
            Color glowColor = new Color(
                BlueGlowColor.R / 255f,
                BlueGlowColor.G / 255f,
                BlueGlowColor.B / 255f,
                _effectAlpha
            );
            // Eight copies form a ring; the diagonals use 0.7 so their distance is 0.7 × √2 ≈ 0.99
            // of glowOffset, about the same as the straight ones. The ring uses the same alpha as
            // the main text.
            float glowOffset = 2f * _textScale;
            Vector2[] glowOffsets = new[] {
                new Vector2(-glowOffset, 0), new Vector2(glowOffset, 0),
                new Vector2(0, -glowOffset), new Vector2(0, glowOffset),
                new Vector2(-glowOffset * 0.7f, -glowOffset * 0.7f), 
                new Vector2(glowOffset * 0.7f, -glowOffset * 0.7f),
                new Vector2(-glowOffset * 0.7f, glowOffset * 0.7f), 
                new Vector2(glowOffset * 0.7f, glowOffset * 0.7f)
            };
            foreach (var offset in glowOffsets)
            {
                scaledFont.DrawText(_spriteBatch, _cityName, drawPosition + offset, glowColor);
            }
            
            // Draw 3: Main text (white)
            Color textColor = new Color(1f, 1f, 1f, _effectAlpha);
            // The white text is drawn last in the pass so it sits over the blue copies and the
            // shadow.
            scaledFont.DrawText(_spriteBatch, _cityName, drawPosition, textColor);
        }

        /// <summary>
        /// Get text position with wave animation
        /// </summary>
        private Vector2 GetWavedTextPosition()
        {
            // Only Y is offset; sin keeps it within ±WaveAmplitude.
            float waveOffset = MathF.Sin(_wavePhase) * WaveAmplitude;
            Vector2 result = _textPosition + new Vector2(0f, waveOffset);
            return result;
        }

        /// <summary>
        /// Draw sparkle particles
        /// </summary>
        private void DrawSparkleParticles()
        {
            // Each sparkle is tinted white with its own alpha and rotated about the texture
            // centre, so it spins in place.
            if (_sparkleTexture == null)
                return;
                
            Vector2 origin = new Vector2(_sparkleTexture.Width / 2f, _sparkleTexture.Height / 2f);
            
            foreach (var p in _sparkleParticles)
            {
                // Skips nearly invisible particles, including new ones whose alpha is still 0
                // because they have not been updated yet.
                if (p.Alpha <= 0.01f)
                    continue;
                    
                var color = new Color(1f, 1f, 1f, p.Alpha);
                
                _spriteBatch?.Draw(
                    _sparkleTexture,
                    p.Position,
                    null,
                    color,
                    p.Rotation,
                    origin,
                    p.Scale,
                    SpriteEffects.None,
                    0f
                );
            }
        }

        /// <summary>
        /// Draw glow particles - subtle, elegant
        /// </summary>
        private void DrawGlowParticles()
        {
            if (_glowTexture == null)
                return;
                
            // The centre origin places each glow disc's middle at the particle position.
            Vector2 origin = new Vector2(_glowTexture.Width / 2f, _glowTexture.Height / 2f);
            
            foreach (var p in _glowParticles)
            {
                if (p.Alpha <= 0.01f)
                    continue;
                    
                // Keeps the spawn colour's channels but replaces its alpha with the particle's
                // current alpha.
                var color = new Color(
                    p.Color.R / 255f,
                    p.Color.G / 255f,
                    p.Color.B / 255f,
                    p.Alpha
                );
                
                _spriteBatch?.Draw(
                    _glowTexture,
                    p.Position,
                    null,
                    color,
                    0f,
                    origin,
                    p.Scale,
                    SpriteEffects.None,
                    0f
                );
            }
        }
        
        /// <summary>
        /// Draw shine particles (horizontal light sweeps)
        /// </summary>
        private void DrawShineParticles()
        {
            if (_shineTexture == null)
                return;
                
            // Streaks are never rotated, so they always lie horizontally.
            Vector2 origin = new Vector2(_shineTexture.Width / 2f, _shineTexture.Height / 2f);
            
            foreach (var p in _shineParticles)
            {
                if (p.Alpha <= 0.01f)
                    continue;
                    
                // Halving the vertical scale thins the streak further: the 128×16 texture at scale
                // 0.5 covers 64×4 px.
                var color = new Color(1f, 1f, 1f, p.Alpha);
                
                // Stretch horizontally for shine effect
                _spriteBatch?.Draw(
                    _shineTexture,
                    p.Position,
                    null,
                    color,
                    0f,
                    origin,
                    new Vector2(p.Scale, p.Scale * 0.5f),
                    SpriteEffects.None,
                    0f
                );
            }
        }

        /// <summary>
        /// Smoothstep interpolation for smooth transitions
        /// </summary>
        private static float Smoothstep(float t)
        {
            // Clamping makes out-of-range input give 0 or 1. The curve has zero slope at both ends
            // so fades start and stop gently: 0.25 gives 0.15625 and 0.5 gives 0.5.
            t = Math.Clamp(t, 0f, 1f);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Dispose of resources
        /// </summary>
        public void Dispose()
        {
            // The null-conditional calls let Dispose run even when Initialize never ran or the
            // font failed to load.
            _pixelTexture?.Dispose();
            _sparkleTexture?.Dispose();
            _glowTexture?.Dispose();
            _shineTexture?.Dispose();
            _spriteBatch?.Dispose();
            _fontSystem?.Dispose();
        }

        /// <summary>
        /// Sparkle particle data - elegant star sparkles
        /// </summary>
        private class SparkleParticle
        {
            /// <summary>
            /// Particles are classes so the update loops change list entries in place; as structs,
            /// each changed copy would have to be written back into the list. Position is in screen
            /// pixels and Velocity in pixels per second.
            /// </summary>
            public Vector2 Position;
            public Vector2 Velocity;
            public float Scale;
            public float Rotation;
            public float RotationSpeed;
            public float Alpha;
            public float TargetAlpha;
            /// <summary>
            /// Life is seconds since spawn (or a random head start); reaching MaxLife removes the
            /// particle, and their ratio drives the fade ramps.
            /// </summary>
            public float Life;
            public float MaxLife;
            /// <summary>
            /// PulsePhase is a random starting angle so neighbouring sparkles do not pulse in step;
            /// PulseSpeed is 3–7 radians per second.
            /// </summary>
            public float PulsePhase;
            public float PulseSpeed;
        }

        /// <summary>
        /// Glow particle data
        /// </summary>
        private class GlowParticle
        {
            /// <summary>
            /// Same in-place pattern as the sparkles; Scale multiplies the 128 px glow texture.
            /// </summary>
            public Vector2 Position;
            public Vector2 Velocity;
            public float Scale;
            public float Alpha;
            public float TargetAlpha;
            public float Life;
            public float MaxLife;
            /// <summary>
            /// Tint chosen once at spawn by GetRandomGlowColor; its alpha is replaced at draw time.
            /// </summary>
            public Color Color;
        }
        
        /// <summary>
        /// Shine particle data - for horizontal light sweeps
        /// </summary>
        private class ShineParticle
        {
            /// <summary>
            /// Scale applies fully across and at half height, stretching the streak texture.
            /// </summary>
            public Vector2 Position;
            public Vector2 Velocity;
            public float Scale;
            public float Alpha;
            public float TargetAlpha;
            /// <summary>
            /// Shines always start at Life 0, so each one runs its full bell-shaped fade.
            /// </summary>
            public float Life;
            public float MaxLife;
        }
    }
}
