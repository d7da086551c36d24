using System.IO;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Game.Content;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using NLayer;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Weather and atmosphere particle system with world overlay.
/// Handles rain, snow, wind, leaves, and fog effects.
/// </summary>
public class WeatherSystem : IDisposable
{
    private readonly Random _random = new();
    
    // Performance optimization: Reusable arrays for shader data to avoid per-frame allocations
    private GraphicsDevice _graphicsDevice;
    /// <summary>
    /// DrawOverlay fills indices up to MaxLightSources.
    /// </summary>
    private Vector4[] _lightSourceData = new Vector4[MaxLightSources]; // Pre-allocated, reused every frame
    
    // Weather state
    private float _weatherIntensity = 1.0f;
    
    /// <summary>
    /// Tint overlay strength multiplier.
    /// Controls how prominent the weather color overlay appears.
    /// 1.0 = normal, 2.0 = twice as strong (more visible dark blue for thunderstorm).
    /// </summary>
    public float TintStrength { get; set; } = 1.0f;
    
    /// <summary>
    /// Light glow halo intensity multiplier.
    /// 0.0 = no halos (cave/alive maps), 1.0 = normal halos (outdoor maps).
    /// </summary>
    public float HaloIntensity { get; set; } = 0.4f;
    private float _transitionProgress = 1f;
    private const float TransitionDuration = 2f;
    
    // Multi-weather support
    private readonly HashSet<WeatherType> _activeWeathers = new();
    /// <summary>
    /// This holds one playing instance per weather, filled in multi-weather mode. The legacy mode
    /// uses _currentSound instead.
    /// </summary>
    private readonly Dictionary<WeatherType, SoundEffectInstance> _activeSoundInstances = new();
    
    // Particles for different weather types
    private readonly List<WeatherParticle> _rainParticles = new();
    private readonly List<WeatherParticle> _snowParticles = new();
    private readonly List<WeatherParticle> _windParticles = new();
    private readonly List<LeafParticle> _leafParticles = new();
    private readonly List<WeatherParticle> _sandParticles = new();
    private readonly List<WeatherParticle> _fogParticles = new();
    private readonly List<Rectangle> _leafSourceRects = new();  // Source rects into atlas for leaf sprites
    
    // Particle limits per weather type
    private const int MaxRainParticles = 800;
    private const int MaxHeavyRainParticles = 1500;
    private const int MaxSnowParticles = 400;
    private const int MaxWindParticles = 200;
    private const int MaxLeafParticles = 100;
    private const int MaxSandParticles = 600;
    private const int MaxFogParticles = 50;
    private const int MaxCloudShadowParticles = 15;
    
    // Dust sprite animation constants (2x2 sprite sheet, 64x64 per frame)
    private int _dustFrameWidth = 64;
    private int _dustFrameHeight = 64;
    
    // Cloud shadows
    private readonly List<WeatherParticle> _cloudShadowParticles = new();
    
    // Light holes for day/night tinting (screen positions where lights are)
    private readonly List<(Vector2 Position, float Size, float Intensity)> _glowHolePositions = new();
    
    // Overlay color for tinting weather atmosphere
    private Color _currentOverlayColor = Color.Transparent;
    private Color _targetOverlayColor = Color.Transparent;
    
    // Weather sounds
    private readonly Dictionary<WeatherType, List<SoundEffect>> _weatherSounds = new();
    
    // Wind direction (affects rain and leaf particles)
    private Vector2 _windDirection = new(1f, 0f);
    private float _windSpeed = 50f;
    private float _windVariation;
    
    // Screen dimensions
    private int _screenWidth = 1920;
    private int _screenHeight = 1080;
    
    // Camera position tracking for parallax effect (particles follow camera)
    private Vector2 _lastCameraPosition = Vector2.Zero;
    private Vector2 _cameraDelta = Vector2.Zero;
    private bool _cameraInitialized;

    // Time of day weather types (mutually exclusive with each other)
    private static readonly HashSet<WeatherType> TimeOfDayWeathers = new()
    {
        WeatherType.Night, WeatherType.Sunset, WeatherType.Sunrise
    };

    // Light glow blend state - uses SourceAlpha instead of One to prevent washout
    // Blend = SourceColor * SourceAlpha + Destination * One
    private static readonly BlendState LightGlowBlend = new()
    {
        ColorSourceBlend = Blend.SourceAlpha,
        ColorDestinationBlend = Blend.One,
        ColorBlendFunction = BlendFunction.Add,
        AlphaSourceBlend = Blend.SourceAlpha,
        AlphaDestinationBlend = Blend.One,
        AlphaBlendFunction = BlendFunction.Add
    };
    
    // Stencil states for masking weather overlay around lights (screen positions)
    private static readonly DepthStencilState StencilWriteLightAreas = new()
    {
        DepthBufferEnable = false,
        StencilEnable = true,
        StencilFunction = CompareFunction.Always,
        StencilPass = StencilOperation.Replace,
        ReferenceStencil = 1,
        StencilMask = 0xFF,
        StencilWriteMask = 0xFF
    };
    
    // Stencil state for drawing overlay everywhere EXCEPT where lights are (stencil = 0)
    private static readonly DepthStencilState StencilTestNotLit = new()
    {
        DepthBufferEnable = false,
        StencilEnable = true,
        StencilFunction = CompareFunction.Equal,
        StencilPass = StencilOperation.Keep,
        ReferenceStencil = 0,
        StencilMask = 0xFF,
        StencilWriteMask = 0x00
    };
    
    // Blend state that writes NO color - only effect is writing stencil
    private static readonly BlendState NoColorWrite = new()
    {
        ColorWriteChannels = ColorWriteChannels.None
    };
    
    // Blend state for erasing pixels based on source alpha (used with gradient texture)
    // Keeps destination color and multiplies destination alpha by (1 - source.a)
    private static readonly BlendState AlphaEraseBlend = new()
    {
        ColorSourceBlend = Blend.Zero,
        ColorDestinationBlend = Blend.One,
        ColorBlendFunction = BlendFunction.Add,
        AlphaSourceBlend = Blend.Zero,
        AlphaDestinationBlend = Blend.InverseSourceAlpha,
        AlphaBlendFunction = BlendFunction.Add
    };
    
    // Multiply blend state for standard overlay tinting
    // Blend = Destination * Source (multiply colors together)
    private static readonly BlendState MultiplyBlend = new()
    {
        ColorBlendFunction = BlendFunction.Add,
        ColorSourceBlend = Blend.DestinationColor,
        ColorDestinationBlend = Blend.Zero,
        AlphaBlendFunction = BlendFunction.Add,
        AlphaSourceBlend = Blend.DestinationAlpha,
        AlphaDestinationBlend = Blend.Zero
    };

    // Render textures
    private Texture2D _rainTexture;
    private Texture2D _snowTexture;
    private Texture2D _windTexture;
    private Texture2D _sandTexture;
    private Texture2D _pixelTexture;
    private Texture2D _sunshineTexture;
    private Texture2D _fogTexture;
    private Texture2D _weatherAtlas;  // Weather sprite atlas from weather.png
    private Texture2D _dustTexture;   // DDS dust texture (2x2 sprite sheet, 64x64 per frame)
    private Texture2D _cloudShadowTexture;  // Cloud shadow texture for overlay
    private Texture2D _lightGlowTexture;    // Procedural light glow texture (used by DrawLightSourceGlow)
    private Effect _nightTintEffect;  // Shader for night tinting with light source punch-out
    
    // Sprite source rects from weather.json atlas
    private Rectangle? _snowSourceRect;
    
    // Maximum number of lights to pass to the shader
    private const int MaxLightSources = 32;
    
    // Cached screen center for light source sorting (updated in Draw)
    private Vector2 _screenCenter;
    
    // Light glow constants
    private const float LightGlowBaseSize = 200f;
    private const float LightGlowIntensity = 0.3f;
    private const int DustSpriteSheetColumns = 2;
    private const int DustSpriteSheetRows = 2;
    private const int DustTotalFrames = 4;
    private const float DustFrameDuration = 0.15f;  // Time per frame for animation

    // Lightning
    private float _lightningTimer;
    private float _lightningFlashAlpha;
    private float _lightningCooldown;
    private const float MinLightningInterval = 3f;
    private const float MaxLightningInterval = 8f;
    private const float LightningFlashDuration = 0.15f;

    // Sound
    private SoundEffectInstance _currentSound;
    private float _soundCooldown;
    private const float MinSoundInterval = 5f;
    private const float MaxSoundInterval = 15f;
    private string _contentPath;

    /// <summary>
    /// Current weather type (primary/first active weather for backward compatibility)
    /// </summary>
    public WeatherType CurrentWeather => _currentWeather;

    /// <summary>
    /// Set of currently active weather types (supports multiple simultaneous weathers)
    /// </summary>
    public IReadOnlyCollection<WeatherType> ActiveWeathers => _activeWeathers;

    /// <summary>
    /// Weather intensity (0.0 to 1.0)
    /// </summary>
    public float Intensity
    {
        get => _weatherIntensity;
        set => _weatherIntensity = MathHelper.Clamp(value, 0f, 1f);
    }

    /// <summary>
    /// When true, non-halo light tints (fire, teleporter, etc.) are skipped in the Sunrise tint.
    /// Halos are still drawn so sun beams remain visible. Set by GameScreen per MapID.
    /// </summary>
    public bool SkipLightTints { get; set; }

    /// <summary>
    /// Current weather type
    /// </summary>
    private WeatherType _currentWeather = WeatherType.None;

    /// <summary>
    /// Target weather type (for transitions)
    /// </summary>
    private WeatherType _targetWeather = WeatherType.None;

    /// <summary>
    /// Whether the current weather is at night (pitch black, no overlay).
    /// Checks both active weathers and target weather (for smooth transitions to Night).
    /// </summary>
    public bool IsNightWeather => _activeWeathers.Contains(WeatherType.Night) || _targetWeather == WeatherType.Night;

    /// <summary>
    /// Check if a specific weather type is currently active.
    /// </summary>
    public bool HasWeather(WeatherType weather) => _activeWeathers.Contains(weather);

    /// <summary>
    /// Add a weather type to the active set.
    /// Multiple weather types can be active simultaneously (like in-game manual).
    /// </summary>
    public void AddWeather(WeatherType weather)
    {
        // Adding None clears every active weather instead of adding an entry.
        if (weather == WeatherType.None)
        {
            ClearAllWeathers();
            return;
        }

        // Time-of-day weathers are mutually exclusive — adding one replaces others
        if (TimeOfDayWeathers.Contains(weather))
        {
            // Removal goes through RemoveWeather, so the replaced time of day also has its sound
            // stopped and its particles cleared before the new one is added.
            foreach (var tod in TimeOfDayWeathers)
            {
                if (tod != weather && _activeWeathers.Contains(tod))
                {
                    RemoveWeather(tod);
                }
            }
        }

        // HashSet.Add returns false for a weather that is already active. A duplicate add
        // therefore does not restart its sound or recompute the tint.
        if (_activeWeathers.Add(weather))
        {
            StartWeatherSound(weather);
            UpdateCombinedOverlayColor();
            UpdateCombinedTintStrength();
            LogFile.Write($"[WeatherSystem] Added weather: {weather}. Active: {string.Join(", ", _activeWeathers)}");
        }
    }

    /// <summary>
    /// Remove a weather type from the active set.
    /// </summary>
    public void RemoveWeather(WeatherType weather)
    {
        // Removing a weather that is not active does nothing, including no tint recompute.
        if (_activeWeathers.Remove(weather))
        {
            StopWeatherSoundForType(weather);
            ClearParticlesForType(weather);
            UpdateCombinedOverlayColor();
            UpdateCombinedTintStrength();
            LogFile.Write($"[WeatherSystem] Removed weather: {weather}. Active: {string.Join(", ", _activeWeathers)}");
        }
    }

    /// <summary>
    /// Toggle a weather type on/off.
    /// </summary>
    public void ToggleWeather(WeatherType weather)
    {
        if (_activeWeathers.Contains(weather))
            RemoveWeather(weather);
        else
            AddWeather(weather);
    }

    /// <summary>
    /// Clear all active weathers.
    /// </summary>
    public void ClearAllWeathers()
    {
        // Stop all sounds
        foreach (var weather in _activeWeathers.ToList())
        {
            StopWeatherSoundForType(weather);
        }
        _activeWeathers.Clear();
        ClearParticles();
        _currentOverlayColor = Color.Transparent;
        _targetOverlayColor = Color.Transparent;
        TintStrength = 1.0f;
        LogFile.Write("[WeatherSystem] Cleared all weathers");
    }

    /// <summary>
    /// Register a light source position for night tinting (screen coordinates).
    /// Light holes punch through the darkness at these locations (densest at center).
    /// </summary>
    /// <param name="screenPosition">Screen position where the light source is located</param>
    /// <param name="size">Size multiplier for the glow (default 1.0)</param>
    /// <param name="intensity">Light intensity (0.0 to 1.0). Used for lights like candles or fire.</param>
    public void RegisterGlowHole(Vector2 screenPosition, float size = 1.0f, float intensity = 1.0f)
    {
        // HaloIntensity is folded in when the hole is registered. Changing HaloIntensity later
        // does not alter holes that are already registered.
        _glowHolePositions.Add((screenPosition, size, intensity * HaloIntensity));
    }

    /// <summary>
    /// Clear all registered light holes.
    /// </summary>
    public void ClearGlowHoles()
    {
        _glowHolePositions.Clear();
    }

    /// <summary>
    /// Initialize weather system with graphics device
    /// </summary>
    public void Initialize(GraphicsDevice graphicsDevice, string contentPath = null, Microsoft.Xna.Framework.Content.ContentManager content = null)
    {
        _graphicsDevice = graphicsDevice;
        _contentPath = contentPath;

        _pixelTexture = new Texture2D(graphicsDevice, 1, 1);
        _pixelTexture.SetData([Color.White]);

        // Use full backbuffer resolution so particles spawn across the entire window.
        // The RenderTarget is blitted to screen at native resolution, so this gives
        // full coverage on fullscreen displays.
        _screenWidth = graphicsDevice.PresentationParameters.BackBufferWidth;
        _screenHeight = graphicsDevice.PresentationParameters.BackBufferHeight;

        CreateRainTexture(graphicsDevice);
        CreateSnowTexture(graphicsDevice);
        CreateWindTexture(graphicsDevice);
        CreateSandTexture(graphicsDevice);
        CreateSunshineTexture(graphicsDevice);
        CreateFogTexture(graphicsDevice);
        CreateCloudShadowTexture(graphicsDevice);
        CreateLightGlowTexture(graphicsDevice); // Light glow texture

        // Load weather atlas from weather.png (leaves + snow)
        if (!string.IsNullOrEmpty(contentPath))
        {
            LoadWeatherAtlas(graphicsDevice, contentPath, content);
            // Load sounds from files in background thread
            var cp = contentPath;
            // Sounds decode on a thread-pool thread, so Initialize does not wait for MP3 decoding.
            // Until a weather's list is stored, StartWeatherSound finds nothing, and
            // UpdateMultiWeatherSounds retries every frame.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                LoadWeatherSounds(cp);
                LogFile.Write("[WeatherSystem] Weather sounds loaded (background)");
            });
            // The atlas is loaded before the dust texture. The atlas fallback can replace the
            // atlas and clear the snow rect, and nothing later depends on the dust.
            LoadDustTexture(graphicsDevice, contentPath);  // Load DDS dust texture
        }

        // Load NightTint shader for night mode (darkness overlay with light punch-out)
        if (content != null)
        {
            // If the shader fails to load, _nightTintEffect stays null. DrawOverlay then always
            // uses the plain multiply overlay and ignores glow holes.
            try
            {
                _nightTintEffect = content.Load<Effect>("Shaders/NightTint");
                LogFile.Write("[WeatherSystem] NightTint shader loaded successfully");
            }
            catch (Exception ex)
            {
                LogFile.Write($"[WeatherSystem] NightTint shader failed to load: {ex.Message}");
                _nightTintEffect = null;
            }
        }

        LogFile.Write("[WeatherSystem] Initialized");
    }

    /// <summary>
    /// Create rain texture - vertical streak with linear gradient
    /// Width 2px, height 16px, linear alpha gradient from top to bottom
    /// Can be stretched via scale in sprite batch
    /// </summary>
    private void CreateRainTexture(GraphicsDevice graphicsDevice)
    {
        int width = 2;   // Thin vertical streak
        int height = 16; // Tall
        _rainTexture = new Texture2D(graphicsDevice, width, height);
        
        Color[] pixels = new Color[width * height];
        
        // t = (y / 16)² gives an alpha of 0 at the top row and about 0.88 * 0.8 at the bottom.
        for (int y = 0; y < height; y++)
        {
            // Linear alpha gradient: 0% at top -> 100% at bottom
            float t = (float)y / height;
            
            // Ease-in for smooth drop acceleration look at bottom
            t = t * t; 
            
            for (int x = 0; x < width; x++)
            {
                // Minimal horizontal falloff for the thin streak
                float xDist = Math.Abs(x - width / 2.0f) / (width / 2.0f);
                float horizontal = 1.0f - xDist; // Solid color mostly, clean edges
                
                // Light blue-white rain color
                pixels[y * width + x] = new Color(0.7f, 0.8f, 1.0f, t * horizontal * 0.8f);
            }
        }
        
        _rainTexture.SetData(pixels);
    }

    /// <summary>
    /// Create snow texture - soft glow with six thin rays around the center
    /// </summary>
    private void CreateSnowTexture(GraphicsDevice graphicsDevice)
    {
        int size = 16;
        _snowTexture = new Texture2D(graphicsDevice, size, size);
        Color[] pixels = new Color[size * size];
        
        float centerX = size / 2f;
        float centerY = size / 2f;
        
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - centerX + 0.5f;
                float dy = y - centerY + 0.5f;
                float dist = MathF.Sqrt(dx * dx + dy * dy);
                float angle = MathF.Atan2(dy, dx);
                
                float totalIntensity = 0f;
                
                // Small bright core
                float coreIntensity = Math.Clamp(1.0f - dist / (centerX * 0.3f), 0.0f, 1.0f);
                totalIntensity = Math.Max(totalIntensity, coreIntensity);
                
                // Six rays at 60 degree intervals, narrowing towards the edge
                for (int i = 0; i < 6; i++)
                {
                    // Atan2 returns angles from -π to π, and the rays sit at 0 to 5π/3. Folding
                    // the difference past π makes each ray match its point on both sides of the
                    // seam.
                    float rayAngle = i * MathF.PI / 3;
                    float angleDiff = Math.Abs(angle - rayAngle);
                    if (angleDiff > MathF.PI) angleDiff = MathF.PI * 2 - angleDiff;
                    
                    float rayWidth = 0.3f * (1.0f - dist / centerX);
                    float rayMask = Math.Clamp(1.0f - angleDiff / rayWidth, 0.0f, 1.0f);
                    rayMask *= Math.Clamp(1.0f - dist / centerX, 0.0f, 1.0f);
                    
                    totalIntensity = Math.Max(totalIntensity, rayMask * 0.8f);
                }
                
                // Faint radial halo
                float haloIntensity = Math.Clamp(1.0f - dist / centerX, 0.0f, 1.0f);
                haloIntensity = haloIntensity * haloIntensity * 0.3f; // Squared for soft falloff
                totalIntensity = Math.Max(totalIntensity, haloIntensity);
                
                pixels[y * size + x] = new Color(1f, 1f, 1f, totalIntensity * 0.95f);
            }
        }
        
        _snowTexture.SetData(pixels);
    }

    /// <summary>
    /// Create wind streak texture - long streaks with gradual falloff
    /// </summary>
    private void CreateWindTexture(GraphicsDevice graphicsDevice)
    {
        int width = 32;
        int height = 2;
        _windTexture = new Texture2D(graphicsDevice, width, height);
        
        Color[] pixels = new Color[width * height];
        
        for (int x = 0; x < width; x++)
        {
            // Gradual falloff from center
            float t = 1.0f - Math.Abs(x - width / 2f) / (width / 2f);
            // t is 1 at the middle and 0 at the ends, so sin(t * π) is zero at both. The streak
            // peaks at the quarter points. Example: x = 8 gives t = 0.5 and alpha 1 * 0.3, while x
            // = 16 gives alpha 0.
            t = MathF.Sin(t * MathF.PI) ; // Smooth curve
            
            for (int y = 0; y < height; y++)
            {
                pixels[y * width + x] = new Color(0.9f, 0.9f, 0.9f, t * 0.3f);
            }
        }
        
        _windTexture.SetData(pixels);
    }

    /// <summary>
    /// Create sand particle texture - fading pixels with round soft dot
    /// </summary>
    private void CreateSandTexture(GraphicsDevice graphicsDevice)
    {
        int size = 4;
        _sandTexture = new Texture2D(graphicsDevice, size, size);
        
        Color[] pixels = new Color[size * size];
        
        float centerX = size / 2f;
        float centerY = size / 2f;
        
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - centerX + 0.5f;
                float dy = y - centerY + 0.5f;
                float dist = MathF.Sqrt(dx * dx + dy * dy);
                float t = Math.Clamp(1 - dist / centerX, 0, 1);
                pixels[y * size + x] = new Color(0.76f, 0.6f, 0.42f, t * 0.7f);
            }
        }
        
        _sandTexture.SetData(pixels);
    }

    /// <summary>
    /// Create sunshine texture - sun disc with cross/star pattern and light rays
    /// </summary>
    private void CreateSunshineTexture(GraphicsDevice graphicsDevice)
    {
        // Large size for visible sun and rays
        int size = 512;
        _sunshineTexture = new Texture2D(graphicsDevice, size, size);
        
        Color[] pixels = new Color[size * size];
        
        // The sun sits at the texture's (0, 0) corner, so only a quarter of the disc and rays is
        // stored. DrawSunshine places that corner at a screen corner.
        float centerX = 0;
        float centerY = 0;
        
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - centerX;
                float dy = y - centerY;
                float dist = MathF.Sqrt(dx * dx + dy * dy);
                float angle = MathF.Atan2(dy, dx);
                
                // Strong central glow
                float coreGlow = MathF.Exp(-dist * dist / (8000));
                
                // Additional radial glow
                float radialGlow = MathF.Exp(-dist / 200f) * 0.5f;
                
                // Star-like light rays (16 rays) - outer halo
                float rays = 0f;
                int rayCount = 16;
                for (int i = 0; i < rayCount; i++)
                {
                    float rayAngle = i * MathF.PI * 2 / rayCount;
                    float angleDiff = Math.Abs(angle - rayAngle);
                    if (angleDiff > MathF.PI) angleDiff = MathF.PI * 2 - angleDiff;
                    
                    float rayWidth = 0.03f + (i % 3) * 0.01f;
                    float rayIntensity = MathF.Exp(-angleDiff * angleDiff / (rayWidth * rayWidth));
                    
                    float rayFade = MathF.Exp(-dist / (300 + (i % 4) * 50));
                    rays += rayIntensity * rayFade * (0.3f + (i % 2) * 0.2f);
                }
                rays = Math.Min(rays, 1f);
                
                // Fake light source glow
                float fakeLightSource = 0f;
                
                // 5 small light rings along the diagonal
                float[] fakeX = [150, 250, 320, 400, 450];
                float[] fakeSize = [20, 15, 25, 12, 18];
                
                foreach (int fi in Enumerable.Range(0, fakeX.Length))
                {
                    // Ring centres lie on the diagonal at 0.7 times the listed values, from (105,
                    // 105) to (315, 315).
                    float cx = fakeX[fi]*0.7f;
                    float cy = fakeX[fi]*0.7f;
                    float fdist = MathF.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    
                    float radius = fakeSize[fi];
                    if (fdist < radius)
                    {
                        // Donut pattern: bright at border, dark in center
                        float donutDist = MathF.Abs(fdist - radius * 0.8f);
                        float donutRing = MathF.Exp(-donutDist * donutDist / 8f) * 0.3f;
                        // Add subtle center fill
                        float centerFill = MathF.Exp(-fdist * fdist / (radius * radius * 0.5f)) * 0.15f;
                        fakeLightSource += donutRing + centerFill;
                    }
                }
                
                // Combine all
                float alpha = coreGlow + radialGlow + rays * 0.6f + fakeLightSource;
                alpha = Math.Clamp(alpha, 0f, 1f);
                
                // Fade to transparent at 80px edges on both axes
                float edgeR = 80f;
                float fadeX = 1f, fadeY = 1f;
                // Only the right and bottom edges fade, because the left and top edges hold the
                // sun corner.
                if (x > size - edgeR) fadeX = (size - x) / edgeR;
                if (y > size - edgeR) fadeY = (size - y) / edgeR;
                float edgeFade = fadeX * fadeY;
                alpha *= edgeFade;
                
                // Warm yellow-orange gradient, more intense towards top-left (Sun side)
                float distFromSun = Math.Clamp(1.0f - dist / 400, 0, 1); // 1 at center, 0 at far dist
                
                float r = 1.0f;
                float g = 0.7f + distFromSun * 0.25f; // More saturated near Sun
                float b = 0.2f + distFromSun * 0.1f;
                
                pixels[y * size + x] = new Color(r, g, b, alpha * 0.8f);
            }
        }
        
        _sunshineTexture.SetData(pixels);
    }

    /// <summary>
    /// Create fog texture - large soft blob
    /// </summary>
    private void CreateFogTexture(GraphicsDevice graphicsDevice)
    {
        int size = 128;
        _fogTexture = new Texture2D(graphicsDevice, size, size);
        
        Color[] pixels = new Color[size * size];
        
        float centerX = size / 2f;
        float centerY = size / 2f;
        
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - centerX;
                float dy = y - centerY;
                float dist = MathF.Sqrt(dx * dx + dy * dy);
                
                // Very soft falloff
                float t = Math.Clamp(1 - dist / centerX, 0, 1);
                t = t * t;
                
                pixels[y * size + x] = new Color(0.85f, 0.85f, 0.9f, t * 0.15f);
            }
        }
        
        _fogTexture.SetData(pixels);
    }

    /// <summary>
    /// Create cloud shadow texture - soft gray patches for overlay
    /// </summary>
    private void CreateCloudShadowTexture(GraphicsDevice graphicsDevice)
    {
        int size = 200;
        _cloudShadowTexture = new Texture2D(graphicsDevice, size, size);
        
        Color[] pixels = new Color[size * size];
        
        // Define cloud shadow centers within the texture (in texture coordinates)
        float[] shadowCenterX = { 0.35f, 0.50f, 0.65f, 0.40f, 0.60f, 0.30f, 0.70f, 0.50f };
        float[] shadowCenterY = { 0.40f, 0.35f, 0.40f, 0.55f, 0.55f, 0.50f, 0.50f, 0.50f };
        float[] shadowRadius = { 0.22f, 0.28f, 0.22f, 0.18f, 0.18f, 0.15f, 0.15f, 0.20f };
        
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float fx = x / (float)size;
                float fy = y / (float)size;
                
                float alpha = 0f;
                
                // Blend multiple cloud shadows
                for (int i = 0; i < shadowCenterX.Length; i++)
                {
                    float dx = fx - shadowCenterX[i];
                    float dy = fy - shadowCenterY[i];
                    float dist = MathF.Sqrt(dx * dx + dy * dy);
                    
                    // Soft radial falloff
                    float shadow = Math.Clamp(1f - dist / shadowRadius[i], 0f, 1f);
                    shadow = MathF.Pow(shadow, 1.5f); // Softer edges
                    
                    alpha = Math.Max(alpha, shadow);
                }
                
                // Gray shadow color with variable alpha
                pixels[y * size + x] = new Color(0f, 0f, 0f, alpha * 0.6f);
            }
        }
        
        _cloudShadowTexture.SetData(pixels);
    }

    /// <summary>
    /// Create light source glow texture: exponential falloff with a bright core,
    /// wider than tall for ground plane view
    /// </summary>
    private void CreateLightGlowTexture(GraphicsDevice graphicsDevice)
    {
        int width = 128;
        int height = 64; // Isometric-style which is wider than tall for ground plane view
        _lightGlowTexture = new Texture2D(graphicsDevice, width, height);
        Color[] pixels = new Color[width * height];
        
        float centerX = width / 2f;
        float centerY = height / 2f;
        
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Normalize to -1 to 1 range
                float nx = (x - centerX) / centerX;
                float ny = (y - centerY) / centerY;
                
                // Distance from center (0 at center, ~1.4 at corners)
                float dist = MathF.Sqrt(nx * nx + ny * ny);
                
                // Exponential smooth falloff for a more natural, diffuse glow
                // Higher exponent makes it narrower close to the core, lower makes it wider
                float intensity = MathF.Exp(-dist * dist * 2.5f);
                
                // Add a bright core in the center
                if (dist < 0.15f)
                    intensity = MathF.Max(intensity, 0.8f);
                
                pixels[y * width + x] = new Color(1f, 1f, 1f, intensity);
            }
        }
        
        _lightGlowTexture.SetData(pixels);
    }

    /// <summary>
    /// Draw a light source glow at a screen position.
    /// </summary>
    /// <param name="spriteBatch">SpriteBatch to draw with</param>
    /// <param name="screenPosition">Screen position of the light source</param>
    /// <param name="color">Light tint color</param>
    /// <param name="size">Size multiplier for the glow</param>
    /// <param name="intensity">Intensity multiplier</param>
    public void DrawLightSourceGlow(SpriteBatch spriteBatch, Vector2 screenPosition, Color color, float size = 1.0f, float intensity = 1.0f)
    {
        if (_lightGlowTexture == null) return;
        // SkipLightTints suppresses this glow only. Glow holes registered through RegisterGlowHole
        // are still punched into the tint.
        if (SkipLightTints) return; // Skip non-halo tints when halo-only mode is active

        // Apply modifiers (size and intensity + HaloIntensity)
        float finalSize = LightGlowBaseSize * size;
        float width = finalSize;
        float height = width * 0.5f;
        // With the defaults, intensity 1 gives 0.3 * 1 * 0.4 = 0.12, which becomes alpha byte 30.
        float finalAlpha = LightGlowIntensity * intensity * HaloIntensity;

        // The rectangle is half as tall as it is wide. Its top sits a quarter of its height above
        // the point. Example for size 1: 200 x 100 drawn from (x - 100, y - 25).
        var destRect = new Rectangle((int)(screenPosition.X - width / 2), (int)(screenPosition.Y - height / 4), (int)width, (int)height);

        Color glowColor = new Color(color.R, color.G, color.B, (byte)(255 * Math.Clamp(finalAlpha, 0f, 1f)));
        spriteBatch.Draw(_lightGlowTexture, destRect, glowColor);
    }

    /// <summary>
    /// Light glow texture for external access (e.g., for MultiplyBlend drawing)
    /// </summary>
    public Texture2D LightGlowTexture => _lightGlowTexture;

    /// <summary>
    /// Additive blend state used for light halos (same as LightGlowBlend).
    /// </summary>
    public static BlendState LightGlowBlendState => LightGlowBlend;

    /// <summary>
    /// Load dust texture from DDS file (2x2 sprite sheet, each frame 64x64)
    /// Loads without mipmaps to ensure proper 2x2 sprite sheet rendering
    /// </summary>
    private void LoadDustTexture(GraphicsDevice graphicsDevice, string contentPath)
    {
        // Build candidate paths in Content.zip first (new layout), then legacy client-data layout
        var zipPaths = new[]
        {
            "effect/dust/1.dds",
            "models/effect/dust/1.dds"
        };

        // Try GameContentManager first (reads from Content.zip)
        if (GameContentManager.IsInitialized)
        {
            foreach (var zipRel in zipPaths)
            {
                var ddsBytes = GameContentManager.ReadFile(zipRel);
                if (ddsBytes != null)
                {
                    _dustTexture = LoadDdsTextureNoMipmapsFromBytes(graphicsDevice, ddsBytes);
                    if (_dustTexture != null)
                    {
                        // Frame sizes come from the texture's real size, so a sheet of any size is
                        // cut into a 2x2 grid. A 256x256 file gives 128x128 frames.
                        _dustFrameWidth = _dustTexture.Width / DustSpriteSheetColumns;
                        _dustFrameHeight = _dustTexture.Height / DustSpriteSheetRows;
                        LogFile.Write($"[WeatherSystem] Loaded dust texture from '{zipRel}' ({_dustTexture.Width}x{_dustTexture.Height}, frame={_dustFrameWidth}x{_dustFrameHeight})");
                        return;
                    }
                }
            }
        }

        // Fallback: direct file system
        var dustPaths = new[]
        {
            Path.Combine(contentPath, "effect", "dust", "1.dds"),
            Path.Combine(contentPath, "models", "effect", "dust", "1.dds"),
            // Also check parent directory
            Path.Combine(Path.GetDirectoryName(contentPath) ?? "", "models", "effect", "dust", "1.dds")
        };

        // A path that exists but fails to decode is skipped, and the next candidate is tried.
        foreach (var path in dustPaths)
        {
            if (ContentFile.Exists(path))
            {
                _dustTexture = LoadDdsTextureNoMipmaps(graphicsDevice, path);
                if (_dustTexture != null)
                {
                    _dustFrameWidth = _dustTexture.Width / DustSpriteSheetColumns;
                    _dustFrameHeight = _dustTexture.Height / DustSpriteSheetRows;
                    LogFile.Write($"[WeatherSystem] Loaded dust texture from '{path}' ({_dustTexture.Width}x{_dustTexture.Height}, frame={_dustFrameWidth}x{_dustFrameHeight})");
                    return;
                }
            }
        }

        // The procedural sheet is used only when no candidate, in the zip or on disk, gives a
        // texture.
        LogFile.Write("[WeatherSystem] Dust texture not found, using fallback");
        CreateFallbackDustTexture(graphicsDevice);
    }
    
    /// <summary>
    /// Create a fallback dust texture as a 2x2 sprite sheet (64x64 per frame)
    /// </summary>
    private void CreateFallbackDustTexture(GraphicsDevice graphicsDevice)
    {
        // Use power-of-2 size that the GPU likes
        int textureSize = 128;
        _dustTexture = new Texture2D(graphicsDevice, textureSize, textureSize);
        Color[] pixels = new Color[textureSize * textureSize];
        
        _dustFrameWidth = textureSize / DustSpriteSheetColumns;  // 64
        _dustFrameHeight = textureSize / DustSpriteSheetRows;    // 64
        
        // Draw 4 frames in 2x2 grid
        for (int frame = 0; frame < DustTotalFrames; frame++)
        {
            int col = frame % DustSpriteSheetColumns;
            int row = frame / DustSpriteSheetColumns;
            
            // Animation: fade and slightly scale in/out
            float alphaMod = 1.0f - (frame * 0.2f);
            float scaleMod = 1.0f + (frame * 0.1f);
            
            int offsetX = col * _dustFrameWidth;
            int offsetY = row * _dustFrameHeight;
            
            float centerX = _dustFrameWidth / 2f;
            float maxRadius = (_dustFrameWidth / 2f) * scaleMod;
            
            for (int y = 0; y < _dustFrameHeight; y++)
            {
                for (int x = 0; x < _dustFrameWidth; x++)
                {
                    float dx = x - centerX + 0.5f;
                    float dy = y - centerX + 0.5f;
                    float dist = MathF.Sqrt(dx * dx + dy * dy);
                    float t = Math.Clamp(1 - dist / maxRadius, 0, 1);
                    t = t * t * alphaMod;  // Apply frame-specific alpha
                    
                    int pixelX = offsetX + x;
                    int pixelY = offsetY + y;
                    pixels[pixelY * textureSize + pixelX] = new Color(0.95f, 0.65f, 0.30f, t);
                }
            }
        }
        
        _dustTexture.SetData(pixels);
    }
    
    /// <summary>
    /// Load a DDS texture without mipmaps for proper 2x2 sprite sheet rendering
    /// </summary>
    private Texture2D LoadDdsTextureNoMipmaps(GraphicsDevice graphicsDevice, string filePath)
    {
        try
        {
            using var stream = ContentFile.OpenRead(filePath);
            using var reader = new BinaryReader(stream);
            
            // Read DDS magic number "DDS " (0x20534444)
            uint magic = reader.ReadUInt32();
            // The first four bytes must read "DDS " as a little-endian uint. Any other data is
            // rejected before a texture is created.
            if (magic != 0x20534444)
            {
                LogFile.Write($"[WeatherSystem] Invalid DDS file: missing magic number");
                return null;
            }
            
            // Read DDS header (124 bytes after magic)
            uint headerSize = reader.ReadUInt32();
            uint flags = reader.ReadUInt32();
            uint height = reader.ReadUInt32();
            uint width = reader.ReadUInt32();
            uint pitchOrLinearSize = reader.ReadUInt32();
            uint depth = reader.ReadUInt32();
            uint mipMapCount = reader.ReadUInt32();
            
            // Skip reserved (44 bytes)
            reader.ReadBytes(44);
            
            // Pixel format (32 bytes)
            uint pfSize = reader.ReadUInt32();  // Size of this structure (32)
            uint pfFlags = reader.ReadUInt32(); // Flags
            uint fourCC = reader.ReadUInt32();  // FourCC code
            uint rgbBitCount = reader.ReadUInt32(); // RGB bit count
            uint rBitMask = reader.ReadUInt32();    // R bit mask
            uint gBitMask = reader.ReadUInt32();    // G bit mask
            uint bBitMask = reader.ReadUInt32();    // B bit mask
            uint aBitMask = reader.ReadUInt32();    // A bit mask
            
            // Skip caps (16 bytes)
            reader.ReadBytes(16);
            reader.ReadUInt32(); // Skip dwCaps2...
            
            // Determine texture format from pixel format
            SurfaceFormat surfaceFormat = SurfaceFormat.Color;
            int blockSize = 0;
            bool isCompressed = false;
            
            // Only DXT1, DXT3 and DXT5 are read as block-compressed. Any other FourCC falls back
            // to Color and is read as uncompressed pixels.
            if ((pfFlags & 0x4) != 0) // DDS_FOURCC
            {
                string fourccStr = System.Text.Encoding.ASCII.GetString(BitConverter.GetBytes(fourCC));
                surfaceFormat = fourccStr switch
                {
                    "DXT1" => SurfaceFormat.Dxt1,
                    "DXT3" => SurfaceFormat.Dxt3,
                    "DXT5" => SurfaceFormat.Dxt5,
                    _ => SurfaceFormat.Color
                };
                isCompressed = surfaceFormat == SurfaceFormat.Dxt1 || 
                              surfaceFormat == SurfaceFormat.Dxt3 || 
                              surfaceFormat == SurfaceFormat.Dxt5;
                // DXT1 stores 8 bytes per 4x4 block and DXT3/5 store 16. blockSize is only used on
                // the compressed path.
                blockSize = surfaceFormat == SurfaceFormat.Dxt1 ? 8 : 16;
            }
            else if ((pfFlags & 0x40) != 0) // DDS_RGB
            {
                surfaceFormat = rgbBitCount switch
                {
                    24 => SurfaceFormat.Color,
                    16 => SurfaceFormat.Bgr565,
                    32 => SurfaceFormat.Color,
                    _ => SurfaceFormat.Color
                };
            }
            else
            {
                surfaceFormat = SurfaceFormat.Color;
            }
            
            // Create texture WITHOUT mipmaps - this is key for sprite sheets!
            var texture = new Texture2D(graphicsDevice, (int)width, (int)height, false, surfaceFormat);
            
            if (isCompressed)
            {
                // Compressed format - read raw blocks
                int blocksWide = Math.Max(1, ((int)width + 3) / 4);
                int blocksHigh = Math.Max(1, ((int)height + 3) / 4);
                int totalBlocks = blocksWide * blocksHigh;
                int totalDataSize = totalBlocks * blockSize;
                byte[] imageData = reader.ReadBytes(totalDataSize);
                texture.SetData(imageData);
            }
            else
            {
                // Uncompressed format
                int bytesPerPixel = (int)rgbBitCount / 8;
                // If rgbBitCount is 0, the data is taken as 4 bytes per pixel.
                if (bytesPerPixel == 0) bytesPerPixel = 4;
                
                int imageDataSize = (int)width * (int)height * bytesPerPixel;
                // ReadBytes returns fewer bytes on a short file. SetData then throws, the catch
                // returns null, and the caller tries the next path.
                byte[] imageData = reader.ReadBytes(imageDataSize);
                
                // Expand 24-bit pixels to 32-bit with opaque alpha
                if (bytesPerPixel == 3)
                {
                    // Alpha is set to 255. The red mask gives the byte order: 0xFF means red
                    // comes first, otherwise blue does.
                    int rOff = rBitMask == 0xFF ? 0 : 2;
                    byte[] rgbaData = new byte[width * height * 4];
                    for (int i = 0, j = 0; i < imageData.Length; i += 3, j += 4)
                    {
                        rgbaData[j] = imageData[i + rOff];
                        rgbaData[j + 1] = imageData[i + 1];
                        rgbaData[j + 2] = imageData[i + 2 - rOff];
                        rgbaData[j + 3] = 255;
                    }
                    texture.SetData(rgbaData);
                }
                else
                {
                    // A red mask of 0xFF0000 stores 32-bit pixels as B,G,R,A; swap to R,G,B,A.
                    if (bytesPerPixel == 4 && rBitMask == 0x00FF0000)
                        for (int i = 0; i + 3 < imageData.Length; i += 4)
                            (imageData[i], imageData[i + 2]) = (imageData[i + 2], imageData[i]);
                    texture.SetData(imageData);
                }
            }
            
            return texture;
        }
        catch (Exception ex)
        {
            LogFile.Write($"[WeatherSystem] Failed to load DDS: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Load a DDS texture without mipmaps from a byte array (for GameContentManager).
    /// </summary>
    private Texture2D LoadDdsTextureNoMipmapsFromBytes(GraphicsDevice graphicsDevice, byte[] data)
    {
        try
        {
            using var mem = new MemoryStream(data);
            using var reader = new BinaryReader(mem);

            // Read DDS magic number "DDS " (0x20534444)
            uint magic = reader.ReadUInt32();
            if (magic != 0x20534444)
            {
                LogFile.Write($"[WeatherSystem] Invalid DDS data: missing magic number");
                return null;
            }

            // Read DDS header (124 bytes after magic)
            uint headerSize = reader.ReadUInt32();
            uint flags = reader.ReadUInt32();
            uint height = reader.ReadUInt32();
            uint width = reader.ReadUInt32();
            uint pitchOrLinearSize = reader.ReadUInt32();
            uint depth = reader.ReadUInt32();
            uint mipMapCount = reader.ReadUInt32();

            // Skip reserved (44 bytes)
            reader.ReadBytes(44);

            // Pixel format (32 bytes)
            uint pfSize = reader.ReadUInt32();
            uint pfFlags = reader.ReadUInt32();
            uint fourCC = reader.ReadUInt32();
            uint rgbBitCount = reader.ReadUInt32();
            uint rBitMask = reader.ReadUInt32();
            uint gBitMask = reader.ReadUInt32();
            uint bBitMask = reader.ReadUInt32();
            uint aBitMask = reader.ReadUInt32();

            // Skip caps (16 bytes)
            reader.ReadBytes(16);
            reader.ReadUInt32(); // Skip dwCaps2

            // Determine texture format from pixel format
            SurfaceFormat surfaceFormat = SurfaceFormat.Color;
            int blockSize = 0;
            bool isCompressed = false;

            if ((pfFlags & 0x4) != 0) // DDS_FOURCC
            {
                string fourccStr = System.Text.Encoding.ASCII.GetString(BitConverter.GetBytes(fourCC));
                surfaceFormat = fourccStr switch
                {
                    "DXT1" => SurfaceFormat.Dxt1,
                    "DXT3" => SurfaceFormat.Dxt3,
                    "DXT5" => SurfaceFormat.Dxt5,
                    _ => SurfaceFormat.Color
                };
                isCompressed = surfaceFormat == SurfaceFormat.Dxt1 ||
                              surfaceFormat == SurfaceFormat.Dxt3 ||
                              surfaceFormat == SurfaceFormat.Dxt5;
                blockSize = surfaceFormat == SurfaceFormat.Dxt1 ? 8 : 16;
            }
            else if ((pfFlags & 0x40) != 0) // DDS_RGB
            {
                surfaceFormat = rgbBitCount switch
                {
                    24 => SurfaceFormat.Color,
                    16 => SurfaceFormat.Bgr565,
                    32 => SurfaceFormat.Color,
                    _ => SurfaceFormat.Color
                };
            }
            else
            {
                surfaceFormat = SurfaceFormat.Color;
            }

            // Create texture WITHOUT mipmaps - key for sprite sheets!
            var texture = new Texture2D(graphicsDevice, (int)width, (int)height, false, surfaceFormat);

            if (isCompressed)
            {
                // Same 4x4 block rule as the file loader: 128x128 DXT1 needs 32 * 32 * 8 = 8192
                // bytes.
                int blocksWide = Math.Max(1, ((int)width + 3) / 4);
                int blocksHigh = Math.Max(1, ((int)height + 3) / 4);
                int totalBlocks = blocksWide * blocksHigh;
                int totalDataSize = totalBlocks * blockSize;
                byte[] imageData = reader.ReadBytes(totalDataSize);
                texture.SetData(imageData);
            }
            else
            {
                int bytesPerPixel = (int)rgbBitCount / 8;
                if (bytesPerPixel == 0) bytesPerPixel = 4;

                int imageDataSize = (int)width * (int)height * bytesPerPixel;
                byte[] imageData = reader.ReadBytes(imageDataSize);

                // Expand 24-bit pixels to 32-bit with opaque alpha
                if (bytesPerPixel == 3)
                {
                    int rOff = rBitMask == 0xFF ? 0 : 2;
                    byte[] rgbaData = new byte[width * height * 4];
                    for (int i = 0, j = 0; i < imageData.Length; i += 3, j += 4)
                    {
                        rgbaData[j] = imageData[i + rOff];
                        rgbaData[j + 1] = imageData[i + 1];
                        rgbaData[j + 2] = imageData[i + 2 - rOff];
                        rgbaData[j + 3] = 255;
                    }
                    texture.SetData(rgbaData);
                }
                else
                {
                    if (bytesPerPixel == 4 && rBitMask == 0x00FF0000)
                        for (int i = 0; i + 3 < imageData.Length; i += 4)
                            (imageData[i], imageData[i + 2]) = (imageData[i + 2], imageData[i]);
                    texture.SetData(imageData);
                }
            }

            return texture;
        }
        catch (Exception ex)
        {
            LogFile.Write($"[WeatherSystem] Failed to load DDS from bytes: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Get source rectangle for a specific dust frame (0-3 for 2x2 sprite sheet)
    /// </summary>
    private Rectangle GetDustFrameSourceRect(int frameIndex)
    {
        // Any out-of-range frame index is clamped to 0-3 instead of reading outside the sheet.
        frameIndex = Math.Clamp(frameIndex, 0, DustTotalFrames - 1);
        int col = frameIndex % DustSpriteSheetColumns;
        int row = frameIndex / DustSpriteSheetColumns;
        
        return new Rectangle(
            col * _dustFrameWidth,
            row * _dustFrameHeight,
            _dustFrameWidth,
            _dustFrameHeight
        );
    }

    /// <summary>
    /// Load weather atlas from weather.png and weather.json
    /// Loads leaf and snow sprites from the atlas
    /// </summary>
    private void LoadWeatherAtlas(GraphicsDevice graphicsDevice, string contentPath, Microsoft.Xna.Framework.Content.ContentManager content = null)
    {
        try
        {
            // Try loading weather atlas via content pipeline first
            if (content != null && _weatherAtlas == null)
            {
                // The two spellings differ only in case, for content stores where lookups are
                // case-sensitive.
                foreach (var xnaPath in new[] { "Coversets/weather", "coversets/weather" })
                {
                    try
                    {
                        _weatherAtlas = content.Load<Texture2D>(xnaPath);
                        LogFile.Write($"[WeatherSystem] Loaded weather atlas from XNB '{xnaPath}'");
                        // The empty catch means a missing XNB under either name moves on to the
                        // next source instead of failing the whole load.
                        break;
                    }
                    catch { }
                }
            }
            // Try loading from Content.zip
            if (_weatherAtlas == null && GameContentManager.IsInitialized)
            {
                foreach (var relPath in new[] { "Coversets/weather.png", "coversets/weather.png" })
                {
                    using var zipStream = GameContentManager.OpenFile(relPath);
                    if (zipStream != null)
                    {
                        _weatherAtlas = Texture2D.FromStream(graphicsDevice, zipStream);
                        LogFile.Write($"[WeatherSystem] Loaded weather atlas from content '{relPath}'");
                        break;
                    }
                }
            }
            // Fallback: direct file system
            if (_weatherAtlas == null)
            {
                var pngPaths = new[]
                {
                    Path.Combine(contentPath, "Coversets", "weather.png"),
                    Path.Combine(contentPath, "coversets", "weather.png")
                };
                foreach (var pngPath in pngPaths)
                {
                    if (ContentFile.Exists(pngPath))
                    {
                        using var stream = ContentFile.OpenRead(pngPath);
                        _weatherAtlas = Texture2D.FromStream(graphicsDevice, stream);
                        LogFile.Write($"[WeatherSystem] Loaded weather atlas from '{pngPath}'");
                        break;
                    }
                }
            }
            
            // Load atlas JSON using ContentFile (supports .zip)
            string jsonText = null;
            var jsonPaths = new[]
            {
                "Coversets/weather.json",
                "coversets/weather.json"
            };
            
            // Try GameContentManager (Content.zip) first
            if (GameContentManager.IsInitialized)
            {
                foreach (var relPath in jsonPaths)
                {
                    jsonText = GameContentManager.ReadText(relPath);
                    if (jsonText != null)
                    {
                        LogFile.Write($"[WeatherSystem] Loaded weather.json from content '{relPath}'");
                        break;
                    }
                }
            }
            // Fallback: direct file system
            if (jsonText == null)
            {
                var fsJsonPaths = new[]
                {
                    Path.Combine(contentPath, "Coversets", "weather.json"),
                    Path.Combine(contentPath, "coversets", "weather.json")
                };
                foreach (var jsonPath in fsJsonPaths)
                {
                    if (ContentFile.Exists(jsonPath))
                    {
                        jsonText = ContentFile.ReadAllText(jsonPath);
                        LogFile.Write($"[WeatherSystem] Loaded weather.json from '{jsonPath}'");
                        break;
                    }
                }
            }
            
            if (jsonText != null)
            {
                // A cover missing any of these properties throws. The outer catch then keeps the
                // rects read so far and goes on to the fallback check.
                using var jsonDoc = System.Text.Json.JsonDocument.Parse(jsonText);
                var root = jsonDoc.RootElement;
                
                if (root.TryGetProperty("covers", out var coversArray))
                {
                    foreach (var cover in coversArray.EnumerateArray())
                    {
                        string name = cover.GetProperty("name").GetString() ?? "";
                        
                        // Load leaf sprites (red, grey, orange, sakura, crimson, ice)
                        if (name.StartsWith("Leaf", StringComparison.OrdinalIgnoreCase))
                        {
                            int atlasX = cover.GetProperty("atlas_x").GetInt32();
                            int atlasY = cover.GetProperty("atlas_y").GetInt32();
                            int width = cover.GetProperty("width").GetInt32();
                            int height = cover.GetProperty("height").GetInt32();
                            // Rects are added and never reset, so each call to this method appends
                            // another full set.
                            _leafSourceRects.Add(new Rectangle(atlasX, atlasY, width, height));
                        }
                        // Load snow sprite
                        else if (name.Equals("Snow", StringComparison.OrdinalIgnoreCase))
                        {
                            int atlasX = cover.GetProperty("atlas_x").GetInt32();
                            int atlasY = cover.GetProperty("atlas_y").GetInt32();
                            int width = cover.GetProperty("width").GetInt32();
                            int height = cover.GetProperty("height").GetInt32();
                            _snowSourceRect = new Rectangle(atlasX, atlasY, width, height);
                            LogFile.Write($"[WeatherSystem] Loaded snow sprite from atlas at ({atlasX}, {atlasY}) size {width}x{height}");
                        }
                    }
                }
                
                LogFile.Write($"[WeatherSystem] Loaded {_leafSourceRects.Count} leaf sprites from weather.json");
            }
        }
        catch (Exception ex)
        {
            LogFile.Write($"[WeatherSystem] Failed to load weather atlas: {ex.Message}");
        }
        
        // Create fallbacks
        if (_weatherAtlas == null || _leafSourceRects.Count == 0)
        {
            CreateFallbackLeafTexture(graphicsDevice);
        }
    }

    /// <summary>
    /// Create fallback leaf texture (32x32 colored leaf shape) if weather.png not available
    /// </summary>
    private void CreateFallbackLeafTexture(GraphicsDevice graphicsDevice)
    {
        // Create a simple 32x32 leaf shape as fallback
        int atlasSize = 32;
        // DrawLeaves cuts the whole texture as one leaf.
        _weatherAtlas = new Texture2D(graphicsDevice, atlasSize, atlasSize);
        Color[] pixels = new Color[atlasSize * atlasSize];
        
        float centerX = atlasSize / 2f;
        float centerY = atlasSize / 2f;
        
        for (int y = 0; y < atlasSize; y++)
        {
            for (int x = 0; x < atlasSize; x++)
            {
                float dx = (x - centerX) / centerX;
                float dy = (y - centerY) / centerY;
                float distToLine = dx * dx + dy * dy * 0.5f;
                float alpha = Math.Clamp(1.0f - distToLine, 0f, 1f);
                pixels[y * atlasSize + x] = new Color(0.9f, 0.5f + dy * 0.2f, 0.1f, alpha * 0.9f);
            }
        }
        _weatherAtlas.SetData(pixels);
        
        // Add one fallback leaf rect (full texture as the "leaf")
        _leafSourceRects.Clear();
        _leafSourceRects.Add(new Rectangle(0, 0, atlasSize, atlasSize));
        
        // Snow: no fallback atlas texture needed - snow uses the procedural _snowTexture
        // when _snowSourceRect is null (see DrawSnow)
        _snowSourceRect = null;
        
        LogFile.Write("[WeatherSystem] Using fallback leaf texture (32x32), snow uses procedural texture");
    }

    /// <summary>
    /// Load weather sounds from weather folder
    /// </summary>
    private void LoadWeatherSounds(string contentPath)
    {
        try
        {
            foreach (WeatherType weather in Enum.GetValues<WeatherType>())
            {
                if (weather == WeatherType.None) continue;

                var sounds = new List<SoundEffect>();
                // Sound folders are named after the enum member, for example sound/weather/Rain.
                string folderName = weather.ToString();

                // Try Content.zip first (sound/weather/{WeatherName}/*.wav)
                if (GameContentManager.IsInitialized)
                {
                    var soundPattern = $"sound/weather/{folderName}/*.wav";
                    var soundPatternMp3 = $"sound/weather/{folderName}/*.mp3";
                    var allSoundFiles = GameContentManager.EnumerateFiles(soundPattern).Concat(GameContentManager.EnumerateFiles(soundPatternMp3)).ToList();
                    foreach (var filePath in allSoundFiles)
                    {
                        try
                        {
                            SoundEffect soundLink = null;
                            if (Path.GetExtension(filePath).ToLowerInvariant() == ".mp3")
                            {
                                var mp3Bytes = GameContentManager.ReadFile(filePath);
                                if (mp3Bytes != null)
                                    soundLink = LoadMp3SoundFromBytes(mp3Bytes);
                            }
                            else
                            {
                                using var stream = GameContentManager.OpenFile(filePath);
                                if (stream != null)
                                    soundLink = SoundEffect.FromStream(stream);
                            }
                            if (soundLink != null)
                                sounds.Add(soundLink);
                        }
                        catch (Exception ex)
                        {
                            LogFile.Write($"[WeatherSystem] Failed to load sound from content '{filePath}': {ex.Message}");
                        }
                    }
                }

                // Fallback: direct file system (client-data/sound/weather/{WeatherName}/)
                if (sounds.Count == 0)
                {
                    var weatherFolder = Path.Combine(contentPath, "sound", "weather", folderName);
                    if (ContentFile.DirectoryExists(weatherFolder))
                    {
                        foreach (var file in ContentFile.GetFiles(weatherFolder, "*.wav", SearchOption.TopDirectoryOnly)
                            .Concat(ContentFile.GetFiles(weatherFolder, "*.mp3", SearchOption.TopDirectoryOnly)))
                        {
                            try
                            {
                                SoundEffect soundLink = null;
                                if (Path.GetExtension(file).ToLowerInvariant() == ".mp3")
                                    soundLink = LoadMp3Sound(file);
                                else
                                {
                                    using var stream = ContentFile.OpenRead(file);
                                    soundLink = SoundEffect.FromStream(stream);
                                }
                                if (soundLink != null)
                                    sounds.Add(soundLink);
                            }
                            catch (Exception ex)
                            {
                                LogFile.Write($"[WeatherSystem] Failed to load sound '{file}': {ex.Message}");
                            }
                        }
                    }
                }

                // Weathers with no clips get no entry. StartWeatherSound and UpdateSound then play
                // nothing for them.
                if (sounds.Count > 0)
                {
                    lock (_weatherSounds)
                        _weatherSounds[weather] = sounds;
                    LogFile.Write($"[WeatherSystem] Loaded {sounds.Count} sounds for {weather}");
                }
            }
            LogFile.Write($"[WeatherSystem] Loaded sounds for {_weatherSounds.Count} weather types");
        }
        catch (Exception ex)
        {
            LogFile.Write($"[WeatherSystem] Failed to load weather sounds: {ex.Message}");
        }
    }
    
    private SoundEffect LoadMp3SoundFromBytes(byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data);
            using var mpegFile = new MpegFile(stream);
            int sampleRate = mpegFile.SampleRate;
            int channels = mpegFile.Channels;
            var pcmSamples = new List<float>();
            float[] buffer = new float[4096];
            int read;
            // NLayer returns interleaved float samples in about -1 to 1. They are collected first
            // so the PCM buffer can be sized exactly.
            while ((read = mpegFile.ReadSamples(buffer, 0, buffer.Length)) > 0)
                for (int i = 0; i < read; i++) pcmSamples.Add(buffer[i]);
            if (pcmSamples.Count == 0) { LogFile.Write("[WeatherSystem] MP3 data contains no audio data"); return null; }
            byte[] pcmData = new byte[pcmSamples.Count * 2];
            for (int i = 0; i < pcmSamples.Count; i++)
            {
                // Samples are clamped, scaled to 16-bit and written low byte first, as the WAV
                // format requires. Example: 0.5 becomes 16383, stored as 0xFF 0x3F.
                short s = (short)(Math.Clamp(pcmSamples[i], -1.0f, 1.0f) * 32767f);
                pcmData[i * 2] = (byte)(s & 0xFF);
                pcmData[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
            }
            using var wavStream = CreateWavStream(pcmData, sampleRate, channels, 16);
            var soundEffect = SoundEffect.FromStream(wavStream);
            // The duration uses integer division, so it logs whole seconds. 441000 stereo samples
            // at 44100 Hz print as 5.0.
            LogFile.Write($"[WeatherSystem] Loaded MP3 from content ({sampleRate}Hz, {channels}ch, {pcmSamples.Count / channels / sampleRate:F1}s)");
            return soundEffect;
        }
        catch (Exception ex)
        {
            LogFile.Write($"[WeatherSystem] Failed to decode MP3 from bytes: {ex.Message}");
            return null;
        }
    }

    private SoundEffect LoadMp3Sound(string filePath)
    {
        try
        {
            using var stream = ContentFile.OpenRead(filePath);
            using var mpegFile = new MpegFile(stream);
            int sampleRate = mpegFile.SampleRate;
            int channels = mpegFile.Channels;
            var pcmSamples = new List<float>();
            float[] buffer = new float[4096];
            int read;
            while ((read = mpegFile.ReadSamples(buffer, 0, buffer.Length)) > 0)
                for (int i = 0; i < read; i++) pcmSamples.Add(buffer[i]);
            if (pcmSamples.Count == 0) { LogFile.Write($"[WeatherSystem] MP3 file '{filePath}' contains no audio data"); return null; }
            byte[] pcmData = new byte[pcmSamples.Count * 2];
            for (int i = 0; i < pcmSamples.Count; i++)
            {
                short s = (short)(Math.Clamp(pcmSamples[i], -1.0f, 1.0f) * 32767f);
                pcmData[i * 2] = (byte)(s & 0xFF);
                pcmData[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
            }
            using var wavStream = CreateWavStream(pcmData, sampleRate, channels, 16);
            var soundEffect = SoundEffect.FromStream(wavStream);
            LogFile.Write($"[WeatherSystem] Loaded MP3: {Path.GetFileName(filePath)} ({sampleRate}Hz, {channels}ch, {pcmSamples.Count / channels / sampleRate:F1}s)");
            return soundEffect;
        }
        catch (Exception ex)
        {
            LogFile.Write($"[WeatherSystem] Failed to decode MP3 '{filePath}': {ex.Message}");
            return null;
        }
    }

    private static MemoryStream CreateWavStream(byte[] pcmData, int sampleRate, int channels, int bitsPerSample)
    {
        var wavStream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the writer is disposed. The stream is
        // rewound so SoundEffect.FromStream reads from the RIFF header.
        using (var writer = new BinaryWriter(wavStream, System.Text.Encoding.UTF8, true))
        {
            int byteRate = sampleRate * channels * bitsPerSample / 8;
            short blockAlign = (short)(channels * bitsPerSample / 8);
            writer.Write("RIFF".ToCharArray());
            // The RIFF size is everything after this field: 36 header bytes plus the data. The
            // whole header is 44 bytes.
            writer.Write(36 + pcmData.Length);
            writer.Write("WAVE".ToCharArray());
            writer.Write("fmt ".ToCharArray());
            // A 16-byte fmt chunk with format tag 1 means plain PCM.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)channels);
            writer.Write(sampleRate);
            writer.Write(byteRate);
            writer.Write(blockAlign);
            writer.Write((short)bitsPerSample);
            writer.Write("data".ToCharArray());
            writer.Write(pcmData.Length);
            writer.Write(pcmData);
            writer.Flush();
            wavStream.Position = 0;
            return wavStream;
        }
    }

    /// <summary>
    /// Update weather sounds (called from main Update)
    /// </summary>
    private void UpdateSound(float deltaTime)
    {
        // Stop sound when there is no weather
        if (_targetWeather == WeatherType.None)
        {
            StopWeatherSound();
            return;
        }

        // Wait for cooldown
        if (_soundCooldown > 0)
        {
            _soundCooldown -= deltaTime;
            return;
        }

        // Check if current sound is still playing
        if (_currentSound != null && _currentSound.State == SoundState.Playing)
            return;

        // Play new sound for current weather
        List<SoundEffect> sounds;
        bool found;
        lock (_weatherSounds)
            found = _weatherSounds.TryGetValue(_targetWeather, out sounds);
        if (found && sounds.Count > 0)
        {
            var sound = sounds[_random.Next(sounds.Count)];
            _currentSound?.Stop();
            _currentSound?.Dispose();
            _currentSound = sound.CreateInstance();
            // The volume is fixed when the clip starts. A later change to Intensity only affects
            // the next clip.
            _currentSound.Volume = 0.5f * _weatherIntensity;
            _currentSound.Play();
            _soundCooldown = MinSoundInterval + (float)_random.NextDouble() * (MaxSoundInterval - MinSoundInterval);
        }
    }

    /// <summary>
    /// Stop weather sound
    /// </summary>
    private void StopWeatherSound()
    {
        if (_currentSound != null)
        {
            _currentSound.Stop();
            _currentSound.Dispose();
            _currentSound = null;
        }
        _soundCooldown = 0;
    }

    /// <summary>
    /// Set weather type with optional transition
    /// </summary>
    public void SetWeather(WeatherType weather, bool instant = false)
    {
        // Setting the same weather again is ignored only once a transition has finished. A call
        // during a transition restarts it from 0.
        if (weather == _currentWeather && _transitionProgress >= 1f)
            return;

        StopWeatherSound();
        _targetWeather = weather;

        // Set tint strength per weather type:
        // Sandstorm = 4x (heavy tan dust), Thunderstorm = 2x (visible bluish tint), Others = 1x (normal)
        TintStrength = weather switch
        {
            WeatherType.Sandstorm => 4.0f,
            WeatherType.Thunderstorm => 2.0f,
            WeatherType.Sunset => 3.0f,
            WeatherType.Sunrise => 4.0f,
            WeatherType.Night => 5.0f,  // Pitch black
            _ => 1.0f
        };

        if (instant)
        {
            _currentWeather = weather;
            _transitionProgress = 1f;
            UpdateOverlayColor();
            // An instant change drops every particle list, including particles of weathers in the
            // multi-weather set.
            ClearParticles();
        }
        else
        {
            // Start transition - don't clear particles yet; wait for transition complete
            _transitionProgress = 0f;
        }

        LogFile.Write($"[WeatherSystem] Weather changing to {weather}");
    }

    /// <summary>
    /// Update overlay color based on current weather
    /// </summary>
    private void UpdateOverlayColor()
    {
        // These colours must stay the same as those in GetWeatherTintColor. The legacy path and
        // the multi-weather path each read their own copy.
        _targetOverlayColor = _currentWeather switch
        {
            WeatherType.Sunset => new Color(255, 140, 60, 1),
            WeatherType.Sunrise => new Color(255, 180, 140, 1),
            WeatherType.Sandstorm => new Color(180, 140, 80, 3),
            WeatherType.Thunderstorm => new Color(40, 40, 60, 20),
            WeatherType.Night => new Color(20, 30, 60, 3),
            _ => Color.Transparent
        };
    }

    private void ClearParticles()
    {
        _rainParticles.Clear();
        _snowParticles.Clear();
        _windParticles.Clear();
        _leafParticles.Clear();
        _sandParticles.Clear();
        _fogParticles.Clear();
        _cloudShadowParticles.Clear();
    }

    /// <summary>
    /// Clear particles for a specific weather type.
    /// </summary>
    private void ClearParticlesForType(WeatherType weather)
    {
        switch (weather)
        {
            case WeatherType.Rain:
            case WeatherType.Thunderstorm:
            case WeatherType.HeavyRain:
                // Rain, HeavyRain and Thunderstorm share one rain list. Removing any of them also
                // clears drops used by another active rain type. That type refills them on its
                // next Update.
                _rainParticles.Clear();
                break;
            case WeatherType.Snow:
                _snowParticles.Clear();
                break;
            case WeatherType.Wind:
                _windParticles.Clear();
                break;
            case WeatherType.Leaves:
                _leafParticles.Clear();
                break;
            case WeatherType.Sandstorm:
                _sandParticles.Clear();
                break;
            case WeatherType.Cloudy:
                _cloudShadowParticles.Clear();
                break;
        }
    }

    /// <summary>
    /// Start weather sound for a specific weather type.
    /// </summary>
    private void StartWeatherSound(WeatherType weather)
    {
        List<SoundEffect> sounds;
        lock (_weatherSounds)
        {
            if (!_weatherSounds.TryGetValue(weather, out sounds) || sounds.Count == 0)
                return;
        }

        var sound = sounds[_random.Next(sounds.Count)];
        var instance = sound.CreateInstance();
        instance.Volume = 0.5f * _weatherIntensity;
        instance.Play();
        
        // Store instance with weather type key
        if (_activeSoundInstances.TryGetValue(weather, out var oldInstance))
        {
            oldInstance.Stop();
            oldInstance.Dispose();
        }
        _activeSoundInstances[weather] = instance;
    }

    /// <summary>
    /// Stop weather sound for a specific weather type.
    /// </summary>
    private void StopWeatherSoundForType(WeatherType weather)
    {
        if (_activeSoundInstances.TryGetValue(weather, out var instance))
        {
            instance.Stop();
            instance.Dispose();
            _activeSoundInstances.Remove(weather);
        }
    }

    /// <summary>
    /// Update combined overlay color from all active weathers.
    /// </summary>
    private void UpdateCombinedOverlayColor()
    {
        if (_activeWeathers.Count == 0)
        {
            _targetOverlayColor = Color.Transparent;
            _currentOverlayColor = Color.Transparent;
            return;
        }

        // Blend colors from all active weathers
        float totalR = 0, totalG = 0, totalB = 0;
        
        int count = 0;
        foreach (var weather in _activeWeathers)
        {
            var color = GetWeatherTintColor(weather);
            // Weathers whose tint colour is transparent, such as Rain or Snow, are left out of the
            // average. Adding Rain to Night does not lighten the Night tint.
            if (color.A > 0)
            {
                totalR += color.R;
                totalG += color.G;
                totalB += color.B;
                count++;
            }
        }

        if (count > 0)
        {
            var avgR = totalR / count;
            var avgG = totalG / count;
            var avgB = totalB / count;
            // The averaged colour always gets alpha 3. Only the alpha > 0 check in DrawOverlay
            // reads it; the darkness comes from the RGB and TintStrength. Example with Sunset and
            // Night active: ((255+20)/2, (140+30)/2, (60+60)/2) = (137, 85, 60).
            _targetOverlayColor = new Color((int)avgR, (int)avgG, (int)avgB, 3);
        }
        else
        {
            _targetOverlayColor = Color.Transparent;
        }
        // The current colour is set to the target at once, so adding or removing a weather changes
        // the tint with no fade.
        _currentOverlayColor = _targetOverlayColor;
    }

    /// <summary>
    /// Get tint color for a specific weather type.
    /// </summary>
    private static Color GetWeatherTintColor(WeatherType weather)
    {
        return weather switch
        {
            WeatherType.Sunset => new Color(255, 140, 60, 1),
            WeatherType.Sunrise => new Color(255, 180, 140, 1),
            WeatherType.Sandstorm => new Color(180, 140, 80, 3),
            WeatherType.Thunderstorm => new Color(40, 40, 60, 20),
            WeatherType.Night => new Color(20, 30, 60, 3),
            _ => Color.Transparent
        };
    }

    /// <summary>
    /// Update tint strength to max from all active weathers.
    /// </summary>
    private void UpdateCombinedTintStrength()
    {
        if (_activeWeathers.Count == 0)
        {
            TintStrength = 1.0f;
            return;
        }

        float maxStrength = 1.0f;
        foreach (var weather in _activeWeathers)
        {
            // If several weathers are active, the strongest wins rather than an average. Night
            // with Sandstorm gives 5. The values must match the switch in SetWeather.
            float strength = weather switch
            {
                WeatherType.Sandstorm => 4.0f,
                WeatherType.Thunderstorm => 2.0f,
                WeatherType.Sunset => 3.0f,
                WeatherType.Sunrise => 4.0f,
                WeatherType.Night => 5.0f,
                _ => 1.0f
            };
            maxStrength = Math.Max(maxStrength, strength);
        }
        TintStrength = maxStrength;
    }

    /// <summary>
    /// Update multi-weather sounds.
    /// </summary>
    private void UpdateMultiWeatherSounds(float deltaTime)
    {
        foreach (var weather in _activeWeathers)
        {
            if (_activeSoundInstances.TryGetValue(weather, out var instance))
            {
                // A finished clip is replaced by a new random clip from the same weather in the
                // next frame, which makes the sound continuous. There is no cooldown here, unlike
                // the legacy path.
                if (instance.State != SoundState.Playing)
                {
                    // Restart sound
                    instance.Dispose();
                    _activeSoundInstances.Remove(weather);
                    StartWeatherSound(weather);
                }
            }
            else
            {
                // Start sound for new weather
                StartWeatherSound(weather);
            }
        }
    }

    /// <summary>
    /// Apply camera parallax effect to particles.
    /// Particles move opposite to camera movement, wrapping around screen edges.
    /// This creates a sense of world space where particles follow the camera.
    /// </summary>
    private void ApplyCameraParallax()
    {
        // Only X wraps, within [-100, width + 100]. Example with width 1920: the wrap span is
        // 2120, so a particle pushed to x = -150 reappears at 1970. Y is not wrapped; particles
        // pushed off vertically rely on each type's removal test.
        if (_cameraDelta == Vector2.Zero) return;
        
        // Use camera delta directly (no parallax factor) to keep particles at same world position
        float parallaxX = -_cameraDelta.X;
        float parallaxY = -_cameraDelta.Y;
        
        // Wrap-around boundaries with margin for smooth entry/exit off-screen
        // Particles wrap just outside visible area so they don't pop in/out at the edges
        float wrapMargin = 100f;
        float wrapLeft = -wrapMargin;
        float wrapRight = _screenWidth + wrapMargin;
        float wrapWidth = wrapRight - wrapLeft;
        
        // Apply to all particle types with wrap-around
        foreach (var p in _rainParticles)
        {
            p.X += parallaxX;
            p.Y += parallaxY;
            if (p.X < wrapLeft) p.X += wrapWidth;
            else if (p.X > wrapRight) p.X -= wrapWidth;
        }
        foreach (var p in _snowParticles)
        {
            p.X += parallaxX;
            p.Y += parallaxY;
            if (p.X < wrapLeft) p.X += wrapWidth;
            else if (p.X > wrapRight) p.X -= wrapWidth;
        }
        foreach (var p in _windParticles)
        {
            p.X += parallaxX;
            p.Y += parallaxY;
            if (p.X < wrapLeft) p.X += wrapWidth;
            else if (p.X > wrapRight) p.X -= wrapWidth;
        }
        foreach (var p in _leafParticles)
        {
            p.X += parallaxX;
            p.Y += parallaxY;
            if (p.X < wrapLeft) p.X += wrapWidth;
            else if (p.X > wrapRight) p.X -= wrapWidth;
        }
        foreach (var p in _sandParticles)
        {
            p.X += parallaxX;
            p.Y += parallaxY;
            if (p.X < wrapLeft) p.X += wrapWidth;
            else if (p.X > wrapRight) p.X -= wrapWidth;
        }
        foreach (var p in _fogParticles)
        {
            p.X += parallaxX;
            p.Y += parallaxY;
            if (p.X < wrapLeft) p.X += wrapWidth;
            else if (p.X > wrapRight) p.X -= wrapWidth;
        }
        foreach (var p in _cloudShadowParticles)
        {
            p.X += parallaxX;
            p.Y += parallaxY;
            if (p.X < wrapLeft) p.X += wrapWidth;
            else if (p.X > wrapRight) p.X -= wrapWidth;
        }
    }

    /// <summary>
    /// Update weather system
    /// </summary>
    public void Update(float deltaTime, int screenWidth, int screenHeight, Vector2 cameraPosition = default)
    {
        _screenWidth = screenWidth;
        _screenHeight = screenHeight;
        
        // Track camera movement for parallax effect (particles follow camera)
        if (!_cameraInitialized)
        {
            _lastCameraPosition = cameraPosition;
            _cameraInitialized = true;
            _cameraDelta = Vector2.Zero;
        }
        else
        {
            _cameraDelta = cameraPosition - _lastCameraPosition;
            _lastCameraPosition = cameraPosition;
        }
        
        // Apply camera parallax to all particles BEFORE building new particles
        // This makes particles move opposite to camera, creating world-space effect
        ApplyCameraParallax();

        // Update transition
        if (_transitionProgress < 1f)
        {
            // Progress goes from 0 to 1 over TransitionDuration (2 seconds). With deltaTime
            // 0.016 it gains 0.008 per frame, about 125 frames in all.
            _transitionProgress += deltaTime / TransitionDuration;
            if (_transitionProgress >= 1f)
            {
                _transitionProgress = 1f;
                // The legacy single weather is only committed here, when the transition ends.
                // Until then _currentWeather and its overlay colour keep the old value, while the
                // particles and sounds already follow _targetWeather.
                _currentWeather = _targetWeather;
                UpdateOverlayColor();
            }
        }

        // The current colour copies the target every frame, so overlay colour changes are never
        // interpolated. _transitionProgress only delays when UpdateOverlayColor is called.
        _currentOverlayColor = _targetOverlayColor;

        // Wind variation for realism
        _windVariation += deltaTime * 0.5f;
        // This factor swings between 0.7 and 1.3 with a period of about 12.6 s (2π / 0.5). It
        // scales the wind push on rain, snow, leaves and sand.
        float windMod = MathF.Sin(_windVariation) * 0.3f + 1f;

        // Multi-weather mode: update all active weathers
        if (_activeWeathers.Count > 0)
        {
            foreach (var weather in _activeWeathers)
            {
                UpdateWeatherType(weather, deltaTime, windMod);
            }

            // Update multi-weather sounds
            UpdateMultiWeatherSounds(deltaTime);
        }
        else
        {
            // Legacy single-weather mode
            switch (_targetWeather)
            {
                case WeatherType.Rain:
                    UpdateRain(deltaTime, MaxRainParticles, windMod);
                    break;
                case WeatherType.HeavyRain:
                    UpdateRain(deltaTime, MaxHeavyRainParticles, windMod);
                    break;
                case WeatherType.Snow:
                    UpdateSnow(deltaTime, windMod);
                    break;
                case WeatherType.Wind:
                    UpdateWind(deltaTime);
                    break;
                case WeatherType.Leaves:
                    UpdateLeaves(deltaTime, windMod);
                    break;
                case WeatherType.Sandstorm:
                    UpdateSandstorm(deltaTime, windMod);
                    break;
                case WeatherType.Thunderstorm:
                    UpdateRain(deltaTime, MaxHeavyRainParticles, windMod);
                    UpdateLightning(deltaTime);
                    break;
                case WeatherType.Cloudy:
                    // Moving cloud shadows
                    UpdateCloudShadows(deltaTime);
                    break;
                case WeatherType.Night:
                    // Night is pitch black via overlay color, no particles or sounds
                    break;
            }

            // Update sounds only in legacy mode (multi-weather mode updates in UpdateMultiWeatherSounds)
            UpdateSound(deltaTime);
        }
    }
    
    private void UpdateWeatherType(WeatherType weather, float deltaTime, float windMod)
    {
        switch (weather)
        {
            case WeatherType.Rain:
                UpdateRain(deltaTime, MaxRainParticles, windMod);
                break;
            case WeatherType.HeavyRain:
                UpdateRain(deltaTime, MaxHeavyRainParticles, windMod);
                break;
            case WeatherType.Snow:
                UpdateSnow(deltaTime, windMod);
                break;
            case WeatherType.Wind:
                UpdateWind(deltaTime);
                break;
            case WeatherType.Leaves:
                UpdateLeaves(deltaTime, windMod);
                break;
            case WeatherType.Sandstorm:
                UpdateSandstorm(deltaTime, windMod);
                break;
            case WeatherType.Thunderstorm:
                UpdateRain(deltaTime, MaxHeavyRainParticles, windMod);
                UpdateLightning(deltaTime);
                break;
            case WeatherType.Cloudy:
                UpdateCloudShadows(deltaTime);
                break;
            // Sunset, Sunrise, Night don't have particles
        }
    }

    private void UpdateRain(float deltaTime, int maxParticles, float windMod)
    {
        // The target count scales with intensity. At intensity 0.5, Rain keeps 400 drops and
        // HeavyRain keeps 750. The while loop fills any shortfall within a single frame.
        int targetCount = (int)(maxParticles * _weatherIntensity);

        // Spawn new particles
        while (_rainParticles.Count < targetCount)
        {
            SpawnRainParticle();
        }

        // Update existing
        for (int i = _rainParticles.Count - 1; i >= 0; i--)
        {
            var p = _rainParticles[i];
            
            // Apply wind to rain
            p.X += (p.VelocityX + _windDirection.X * _windSpeed * 0.3f * windMod) * deltaTime;
            p.Y += p.VelocityY * deltaTime;

            // Remove if off screen
            if (p.Y > _screenHeight + 50)
            {
                _rainParticles.RemoveAt(i);
            }
        }
    }

    private void SpawnRainParticle()
    {
        _rainParticles.Add(new WeatherParticle
        {
            X = _random.Next(-50, _screenWidth + 50),
            Y = _random.Next(-100, -10),
            VelocityX = _random.Next(-20, 20) + _windDirection.X * _windSpeed * 0.2f,
            VelocityY = 600f + _random.Next(0, 200),
            Scale = 0.8f + (float)_random.NextDouble() * 0.4f,
            Alpha = 0.5f + (float)_random.NextDouble() * 0.3f,
            Rotation = _windDirection.X * 0.1f  // Slight tilt from wind
        });
    }

    private void UpdateSnow(float deltaTime, float windMod)
    {
        int targetCount = (int)(MaxSnowParticles * _weatherIntensity);

        // Spawn new particles
        while (_snowParticles.Count < targetCount)
        {
            SpawnSnowParticle();
        }

        // Update existing
        for (int i = _snowParticles.Count - 1; i >= 0; i--)
        {
            var p = _snowParticles[i];
            p.Phase += deltaTime * 2f;
            
            // Gentle floating motion
            float floatX = MathF.Sin(p.Phase) * 30f;
            
            p.X += (p.VelocityX + floatX + _windDirection.X * _windSpeed * 0.5f * windMod) * deltaTime;
            p.Y += p.VelocityY * deltaTime;
            p.Rotation += p.RotationSpeed * deltaTime;

            if (p.Y > _screenHeight + 20)
            {
                _snowParticles.RemoveAt(i);
            }
        }
    }

    private void SpawnSnowParticle()
    {
        _snowParticles.Add(new WeatherParticle
        {
            X = _random.Next(-20, _screenWidth + 20),
            Y = _random.Next(-50, -10),
            VelocityX = _random.Next(-10, 10),
            VelocityY = 50f + _random.Next(0, 50),
            Scale = 0.5f + (float)_random.NextDouble() * 1.0f,
            Alpha = 0.6f + (float)_random.NextDouble() * 0.4f,
            Rotation = (float)_random.NextDouble() * MathF.PI * 2f,
            RotationSpeed = (float)(_random.NextDouble() - 0.5) * 2f,
            Phase = (float)_random.NextDouble() * MathF.PI * 2f
        });
    }

    private void UpdateWind(float deltaTime)
    {
        int targetCount = (int)(MaxWindParticles * _weatherIntensity);

        while (_windParticles.Count < targetCount)
        {
            SpawnWindParticle();
        }

        for (int i = _windParticles.Count - 1; i >= 0; i--)
        {
            var p = _windParticles[i];
            
            p.X += p.VelocityX * deltaTime;
            p.Y += p.VelocityY * deltaTime;
            p.Life -= deltaTime;
            // Alpha is capped at 0.4, so a streak stays at 0.4 until 40 percent of its life
            // remains and then fades linearly. For a 5 s life it starts fading at 2 s remaining.
            p.Alpha = Math.Clamp(p.Life / p.MaxLife, 0f, 0.4f);

            if (p.Life <= 0 || p.X > _screenWidth + 100 || p.X < -100)
            {
                _windParticles.RemoveAt(i);
            }
        }
    }

    private void SpawnWindParticle()
    {
        float life = 4f + (float)_random.NextDouble() * 3f;
        _windParticles.Add(new WeatherParticle
        {
            X = -50f,
            Y = _random.Next(0, _screenHeight),
            VelocityX = 400f + _random.Next(0, 200),
            VelocityY = _random.Next(-20, 20),
            Scale = 1f + (float)_random.NextDouble() * 0.5f,
            Alpha = 0.3f,
            Life = life,
            MaxLife = life
        });
    }

    private void UpdateLeaves(float deltaTime, float windMod)
    {
        int targetCount = (int)(MaxLeafParticles * _weatherIntensity);

        while (_leafParticles.Count < targetCount)
        {
            SpawnLeafParticle();
        }

        for (int i = _leafParticles.Count - 1; i >= 0; i--)
        {
            var l = _leafParticles[i];
            
            // Leaf physics - swaying motion
            l.Phase += deltaTime * l.SwaySpeed;
            // Vertical sway runs at 0.7 times the horizontal rate and 0.3 times its size, so the
            // leaf traces a drifting loop instead of a straight line.
            float swayX = MathF.Sin(l.Phase) * l.SwayAmplitude;
            float swayY = MathF.Cos(l.Phase * 0.7f) * l.SwayAmplitude * 0.3f;
            
            l.X += (l.VelocityX + swayX + _windDirection.X * _windSpeed * windMod) * deltaTime;
            l.Y += (l.VelocityY + swayY) * deltaTime;
            l.Rotation += l.RotationSpeed * deltaTime;
            l.TumbleAngle += l.TumbleSpeed * deltaTime;

            if (l.Y > _screenHeight + 50 || l.X < -100 || l.X > _screenWidth + 100)
            {
                _leafParticles.RemoveAt(i);
            }
        }
    }

    private void SpawnLeafParticle()
    {
        // Pick random source rect for variety
        int rectIndex = _leafSourceRects.Count > 0 
            ? _random.Next(_leafSourceRects.Count) 
            : 0;
        
        _leafParticles.Add(new LeafParticle
        {
            X = _random.Next(-50, _screenWidth + 50),
            Y = _random.Next(-100, -20),
            VelocityX = _random.Next(-30, 30),
            VelocityY = 40f + _random.Next(0, 40),
            Scale = 0.3f + (float)_random.NextDouble() * 0.4f,
            Alpha = 0.7f + (float)_random.NextDouble() * 0.3f,
            Rotation = (float)_random.NextDouble() * MathF.PI * 2f,
            RotationSpeed = (float)(_random.NextDouble() - 0.5) * 3f,
            Phase = (float)_random.NextDouble() * MathF.PI * 2f,
            SwaySpeed = 1.5f + (float)_random.NextDouble() * 1.5f,
            SwayAmplitude = 20f + (float)_random.NextDouble() * 30f,
            TumbleAngle = (float)_random.NextDouble() * MathF.PI * 2f,
            TumbleSpeed = (float)(_random.NextDouble() - 0.5) * 4f,
            SpriteIndex = rectIndex
        });
    }

    private void UpdateSandstorm(float deltaTime, float windMod)
    {
        int targetCount = (int)(MaxSandParticles * _weatherIntensity);

        while (_sandParticles.Count < targetCount)
        {
            SpawnSandParticle();
        }

        for (int i = _sandParticles.Count - 1; i >= 0; i--)
        {
            var s = _sandParticles[i];
            
            s.X += s.VelocityX * windMod * deltaTime;
            s.Y += s.VelocityY * deltaTime;
            // Dust starts rising at 30-69 px/s and is pulled down at 20 px/s². It decelerates but
            // still climbs for its whole 0.8-1.5 s life.
            s.VelocityY += 20f * deltaTime; // Gravity for dust
            
            // Update animation frame (2x2 sprite sheet animation)
            s.AnimationTime += deltaTime;
            // Each frame lasts 0.15 s and the four frames loop. Example: AnimationTime 0.47 gives
            // frame (int)(3.13) % 4 = 3.
            s.CurrentFrame = (int)(s.AnimationTime / DustFrameDuration) % DustTotalFrames;
            
            s.Life -= deltaTime;
            s.Alpha = Math.Clamp(s.Life / s.MaxLife, 0f, 1f) * 0.6f;
            
            // Scale shrinks as life decreases
            float lifeRatio = s.Life / s.MaxLife;
            // Scale is drawn again at random every frame, then multiplied by a factor that falls
            // from 1.0 at birth to 0.5 at death. This is why the dust jitters in size.
            s.Scale = (0.6f + (float)_random.NextDouble() * 0.4f) * (0.5f + 0.5f * lifeRatio);

            if (s.Life <= 0 || s.X > _screenWidth + 100 || s.X < -100)
            {
                _sandParticles.RemoveAt(i);
            }
        }
    }

    private void SpawnSandParticle()
    {
        float life = 0.8f + (float)_random.NextDouble() * 0.7f;
        // Spawn over entire screen for full coverage
        float spawnX = _random.Next(-50, _screenWidth);
        float spawnY = _random.Next(0, _screenHeight);
        
        _sandParticles.Add(new WeatherParticle
        {
            X = spawnX,
            Y = spawnY,
            VelocityX = 80f + _random.Next(0, 60),     // Slower horizontal drift
            VelocityY = -30f - _random.Next(0, 40),   // Drift up
            Scale = 0.6f + (float)_random.NextDouble() * 0.4f,
            Alpha = 0.6f,
            Life = life,
            MaxLife = life,
            AnimationTime = (float)_random.NextDouble() * DustFrameDuration * DustTotalFrames, // Random animation offset
            CurrentFrame = 0
        });
    }

    private void UpdateLightning(float deltaTime)
    {
        // Flash fade
        if (_lightningCooldown > 0f)
        {
            _lightningCooldown -= deltaTime;
        }
        
        if (_lightningFlashAlpha > 0f)
        {
            _lightningFlashAlpha -= deltaTime / LightningFlashDuration;
            if (_lightningFlashAlpha < 0f) _lightningFlashAlpha = 0f;
        }
        
        // Random lightning strike
        if (_lightningCooldown <= 0f && _lightningFlashAlpha <= 0f)
        {
            // The 2 percent chance is tested once per frame, so the strike rate depends on the
            // frame rate. At 60 fps and intensity 1, a strike follows the cooldown after about 50
            // frames (0.8 s) on average.
            if (_random.NextDouble() < (0.02 * _weatherIntensity))
            {
                _lightningFlashAlpha = 1.0f;
                // The cooldown is drawn from 3-8 s. It starts counting down at the same time as
                // the 0.15 s flash.
                _lightningCooldown = MinLightningInterval + (float)_random.NextDouble() * (MaxLightningInterval - MinLightningInterval);
            }
        }
    }

    private void UpdateFog(float deltaTime)
    {
        int targetCount = (int)(MaxFogParticles * _weatherIntensity);

        while (_fogParticles.Count < targetCount)
        {
            SpawnFogParticle();
        }

        for (int i = _fogParticles.Count - 1; i >= 0; i--)
        {
            var f = _fogParticles[i];
            
            f.X += f.VelocityX * deltaTime;
            f.Y += f.VelocityY * deltaTime;
            f.Life -= deltaTime;

            // Fade in and out
            float lifeRatio = f.Life / f.MaxLife;
            // Fog fades in over the first 20 percent of its life and out over the last 20 percent,
            // peaking at alpha 0.3. Example: lifeRatio 0.9 gives alpha 0.15.
            if (lifeRatio > 0.8f)
                f.Alpha = ((1f - lifeRatio) / 0.2f) * 0.3f;
            else if (lifeRatio < 0.2f)
                f.Alpha = (lifeRatio / 0.2f) * 0.3f;
            else
                f.Alpha = 0.3f;

            if (f.Life <= 0 || f.X < -200 || f.X > _screenWidth + 200 || f.Y < -200 || f.Y > _screenHeight + 200)
            {
                _fogParticles.RemoveAt(i);
            }
        }
    }

    private void SpawnFogParticle()
    {
        float life = 8f + (float)_random.NextDouble() * 6f;
        _fogParticles.Add(new WeatherParticle
        {
            X = _random.Next(-100, _screenWidth + 100),
            Y = _random.Next(-100, _screenHeight + 100),
            VelocityX = -10f + (float)_random.NextDouble() * 20f,
            VelocityY = -5f + (float)_random.NextDouble() * 10f,
            Scale = 2f + (float)_random.NextDouble() * 3f,
            Alpha = 0f, // Starts invisible and fades in
            Life = life,
            MaxLife = life
        });
    }

    private void UpdateCloudShadows(float deltaTime)
    {
        int targetCount = (int)(MaxCloudShadowParticles * _weatherIntensity);

        while (_cloudShadowParticles.Count < targetCount)
        {
            SpawnCloudShadowParticle();
        }

        for (int i = _cloudShadowParticles.Count - 1; i >= 0; i--)
        {
            var c = _cloudShadowParticles[i];
            
            c.X += c.VelocityX * deltaTime;
            c.Y += c.VelocityY * deltaTime;
            c.Life -= deltaTime;

            // Very slow fade in/out for gentle movement
            float lifeRatio = c.Life / c.MaxLife;
            float maxAlpha = 0.5f;
            
            // Cloud shadows take 15 percent of their life to fade in or out. For a 20 s life that
            // is 3 s each way, at a top alpha of 0.5.
            if (lifeRatio > 0.85f)
                c.Alpha = ((1f - lifeRatio) / 0.15f) * maxAlpha;
            else if (lifeRatio < 0.15f)
                c.Alpha = (lifeRatio / 0.15f) * maxAlpha;
            else
                c.Alpha = maxAlpha;

            // Remove when off screen
            if (c.Life <= 0 || c.X < -400 || c.X > _screenWidth + 400)
            {
                _cloudShadowParticles.RemoveAt(i);
            }
        }
    }

    private void SpawnCloudShadowParticle()
    {
        float life = 15f + (float)_random.NextDouble() * 10f;
        _cloudShadowParticles.Add(new WeatherParticle
        {
            X = -200 - _random.Next(0, 150),
            Y = _random.Next(-50, _screenHeight + 50),
            VelocityX = 20f + (float)_random.NextDouble() * 15f,
            VelocityY = 3f + (float)_random.NextDouble() * 4f,
            Scale = 1.5f + (float)_random.NextDouble() * 1.0f,
            Alpha = 0f, // Starts invisible, fades in
            Life = life,
            MaxLife = life
        });
    }

    /// <summary>
    /// Draw all weather particles and overlay.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch)
    {
        // Check if we have any active weather or target weather
        bool hasWeather = (_activeWeathers.Count > 0) || 
                          (_targetWeather != WeatherType.None || _transitionProgress < 1f);
        // Draw returns only when the set is empty, no legacy target is set and no transition is
        // running.
        if (!hasWeather) return;

        bool hasRain = false;
        bool hasWind = false;
        bool hasSnow = false;
        bool hasLeaves = false;
        bool hasCloudShadows = false;
        bool hasSandstorm = false;
        bool hasLightning = false;
        bool hasSunshine = false;
        bool isSunrise = false;

        // Determine which particle types are active (multi-weather or legacy single)
        if (_activeWeathers.Count > 0)
        {
            foreach (var weather in _activeWeathers)
            {
                switch (weather)
                {
                    case WeatherType.Rain:
                    case WeatherType.HeavyRain:
                        if (_rainTexture != null) hasRain = true;
                        break;
                    case WeatherType.Snow:
                        // Snow is drawn from the atlas only when weather.json gave a Snow rect.
                        // Otherwise the procedural texture is used.
                        if ((_weatherAtlas != null && _snowSourceRect != null) || _snowTexture != null) hasSnow = true;
                        break;
                    case WeatherType.Wind:
                        if (_windTexture != null) hasWind = true;
                        break;
                    case WeatherType.Leaves:
                        if (_weatherAtlas != null && _leafSourceRects.Count > 0) hasLeaves = true;
                        break;
                    case WeatherType.Sandstorm:
                        if (_dustTexture != null || _sandTexture != null) hasSandstorm = true;
                        break;
                    case WeatherType.Thunderstorm:
                        if (_rainTexture != null) hasRain = true;
                        if (_lightningFlashAlpha > 0f && _pixelTexture != null) hasLightning = true;
                        break;
                    case WeatherType.Sunset:
                        if (_sunshineTexture != null) hasSunshine = true;
                        break;
                    case WeatherType.Sunrise:
                        if (_sunshineTexture != null) { hasSunshine = true; isSunrise = true; }
                        break;
                    case WeatherType.Cloudy:
                        if (_cloudShadowTexture != null) hasCloudShadows = true;
                        break;
                }
            }
        }
        else
        {
            // Legacy single-weather mode
            if (_targetWeather == WeatherType.None && _transitionProgress >= 1f)
                return;

            switch (_targetWeather)
            {
                case WeatherType.Rain:
                case WeatherType.HeavyRain:
                    if (_rainTexture != null) hasRain = true;
                    break;
                case WeatherType.Snow:
                    if ((_weatherAtlas != null && _snowSourceRect != null) || _snowTexture != null) hasSnow = true;
                    break;
                case WeatherType.Wind:
                    if (_windTexture != null) hasWind = true;
                    break;
                case WeatherType.Leaves:
                    if (_weatherAtlas != null && _leafSourceRects.Count > 0) hasLeaves = true;
                    break;
                case WeatherType.Sandstorm:
                    if (_dustTexture != null || _sandTexture != null) hasSandstorm = true;
                    break;
                case WeatherType.Thunderstorm:
                    if (_rainTexture != null) hasRain = true;
                    if (_lightningFlashAlpha > 0f && _pixelTexture != null) hasLightning = true;
                    break;
                case WeatherType.Sunset:
                    if (_sunshineTexture != null) hasSunshine = true;
                    break;
                case WeatherType.Sunrise:
                    if (_sunshineTexture != null) { hasSunshine = true; isSunrise = true; }
                    break;
                case WeatherType.Cloudy:
                    if (_cloudShadowTexture != null) hasCloudShadows = true;
                    break;
            }
        }

        // Pass 1: Additive blend for Rain, Thunderstorm, Wind, Lightning, Sunshine
        bool hasAdditivePass = hasRain || hasWind || hasLightning || hasSunshine;
        if (hasAdditivePass)
        {
            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.Additive,
                null, null, null, null);

            if (hasRain)
                DrawRain(spriteBatch);
            if (hasWind)
                DrawWind(spriteBatch);
            if (hasLightning)
                DrawLightning(spriteBatch);
            if (hasSunshine)
                DrawSunshine(spriteBatch, isSunrise);

            spriteBatch.End();
        }

        // Pass 2: NonPremultiplied alpha blend for Snow, Leaves, Sandstorm (big dust)
        bool hasAlphaBigDust = hasSandstorm && _dustTexture != null;
        bool hasAlphaPass = hasSnow || hasLeaves || hasAlphaBigDust;
        if (hasAlphaPass)
        {
            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.NonPremultiplied,
                null, null, null, null);

            if (hasSnow)
                DrawSnow(spriteBatch);
            if (hasLeaves)
                DrawLeaves(spriteBatch);
            if (hasAlphaBigDust)
                DrawSandstorm(spriteBatch);

            spriteBatch.End();
        }

        // Pass 3: AlphaBlend for Cloud Shadows and small Sand dust
        bool hasSmallSand = hasSandstorm && _dustTexture == null;
        bool hasAlphaBlendPass = hasCloudShadows || hasSmallSand;
        if (hasAlphaBlendPass)
        {
            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                null, null, null, null);

            if (hasCloudShadows)
                DrawCloudShadows(spriteBatch);
            if (hasSmallSand)
                DrawSandstorm(spriteBatch);

            spriteBatch.End();
        }

        // Draw overlay (outside batch)
        DrawOverlay(spriteBatch);
    }

    private void DrawRain(SpriteBatch spriteBatch)
    {
        if (_rainTexture == null) return;
        
        // Draw rain particles with slight blue-white tint
        foreach (var p in _rainParticles)
        {
            spriteBatch.Draw(
                _rainTexture,
                new Vector2(p.X, p.Y),
                null,
                new Color(0.7f, 0.8f, 1f, p.Alpha),
                p.Rotation,
                new Vector2(_rainTexture.Width / 2f, 0),
                p.Scale,
                SpriteEffects.None,
                0
            );
        }
    }

    private void DrawSnow(SpriteBatch spriteBatch)
    {
        // Use atlas snow if available, otherwise fall back to procedural texture
        bool useAtlas = _weatherAtlas != null && _snowSourceRect != null;
        Texture2D texture = useAtlas ? _weatherAtlas : _snowTexture;
        if (texture == null) return;
        
        // Draw snow particles
        foreach (var p in _snowParticles)
        {
            if (useAtlas)
            {
                var snowRect = _snowSourceRect.Value;
                spriteBatch.Draw(
                    texture,
                    new Vector2(p.X, p.Y),
                    snowRect,
                    new Color(1f, 1f, 1f, p.Alpha),
                    p.Rotation,
                    new Vector2(snowRect.Width / 2f, snowRect.Height / 2f),
                    p.Scale,
                    SpriteEffects.None,
                    0
                );
            }
            else
            {
                spriteBatch.Draw(
                    texture,
                    new Vector2(p.X, p.Y),
                    null,
                    new Color(1f, 1f, 1f, p.Alpha),
                    p.Rotation,
                    new Vector2(texture.Width / 2f, texture.Height / 2f),
                    p.Scale,
                    SpriteEffects.None,
                    0
                );
            }
        }
    }

    private void DrawWind(SpriteBatch spriteBatch)
    {
        if (_windTexture == null) return;
        
        foreach (var p in _windParticles)
        {
            spriteBatch.Draw(
                _windTexture,
                new Vector2(p.X, p.Y),
                null,
                new Color(0.9f, 0.9f, 0.9f, p.Alpha),
                0,
                new Vector2(0, _windTexture.Height / 2f),
                new Vector2(p.Scale, 1f),
                SpriteEffects.None,
                0
            );
        }
    }

    /// <summary>
    /// Draw leaf particles using sprites extracted from weather.json atlas.
    /// Colored fallback if weather.png is not available.
    /// </summary>
    private void DrawLeaves(SpriteBatch spriteBatch)
    {
        if (_weatherAtlas == null || _leafSourceRects.Count == 0) return;
        
        foreach (var p in _leafParticles)
        {
            // Pick sprite variant based on particle's SpriteIndex
            var sourceRect = _leafSourceRects[p.SpriteIndex % _leafSourceRects.Count];
            
            // Add slight tumble variation
            float tumbleScale = MathF.Abs(MathF.Cos(p.TumbleAngle));
            // The Y scale follows |cos| of the tumble angle and goes down to 30 percent, never to
            // 0. A leaf turned edge-on thins out but never disappears.
            Vector2 leafScale = new Vector2(p.Scale, p.Scale * (0.3f + tumbleScale * 0.7f));
            
            spriteBatch.Draw(
                _weatherAtlas,
                new Vector2(p.X, p.Y),
                sourceRect,
                new Color(1f, 1f, 1f, p.Alpha),
                p.Rotation,
                new Vector2(sourceRect.Width / 2f, sourceRect.Height / 2f),
                leafScale,
                SpriteEffects.None,
                0
            );
        }
    }

    /// <summary>
    /// Draw sandstorm dust particles.
    /// Uses 2x2 sprite sheet animation with animated frames when available.
    /// </summary>
    private void DrawSandstorm(SpriteBatch spriteBatch)
    {
        Texture2D texture = _dustTexture ?? _sandTexture;
        if (texture == null) return;
        
        // Sandstorm: tan/orange dust
        foreach (var p in _sandParticles)
        {
            if (_dustTexture != null)
            {
                // Use animated sprite sheet frame
                var sourceRect = GetDustFrameSourceRect(p.CurrentFrame);
                
                spriteBatch.Draw(
                    texture,
                    new Vector2(p.X, p.Y),
                    sourceRect,
                    new Color(0.7f, 0.6f, 0.5f, p.Alpha),
                    0, // No rotation - sprite sheet frames are complete
                    new Vector2(_dustFrameWidth / 2f, _dustFrameHeight / 2f),
                    p.Scale,
                    SpriteEffects.None,
                    0
                );
            }
            else
            {
                // Fallback: draw whole texture
                spriteBatch.Draw(
                    texture,
                    new Vector2(p.X, p.Y),
                    null,
                    new Color(0.76f, 0.6f, 0.42f, p.Alpha),
                    0,
                    new Vector2(texture.Width / 2f, texture.Height / 2f),
                    p.Scale,
                    SpriteEffects.None,
                    0
                );
            }
        }
    }

    private void DrawLightning(SpriteBatch spriteBatch)
    {
        if (_lightningFlashAlpha <= 0f || _pixelTexture == null) return;

        // Flash overlay
        spriteBatch.Draw(
            _pixelTexture,
            new Rectangle(0, 0, _screenWidth, _screenHeight),
            new Color(0.9f, 0.9f, 1f, _lightningFlashAlpha * 0.6f)
        );
    }

    private void DrawFog(SpriteBatch spriteBatch)
    {
        if (_fogTexture == null) return;

        // Fog uses alpha blending, needs separate pass
        spriteBatch.Begin(
            SpriteSortMode.Deferred,
            BlendState.AlphaBlend,
            null, null, null, null
        );

        foreach (var p in _fogParticles)
        {
            spriteBatch.Draw(
                _fogTexture,
                new Vector2(p.X, p.Y),
                null,
                new Color(0.85f, 0.85f, 0.9f, p.Alpha),
                0,
                new Vector2(_fogTexture.Width / 2f, _fogTexture.Height / 2f),
                p.Scale,
                SpriteEffects.None,
                0
            );
        }

        spriteBatch.End();
    }

    private void DrawCloudShadows(SpriteBatch spriteBatch)
    {
        if (_cloudShadowTexture == null) return;

        // Cloud shadows use alpha blending with high transparency
        foreach (var p in _cloudShadowParticles)
        {
            spriteBatch.Draw(
                _cloudShadowTexture,
                new Vector2(p.X, p.Y),
                null,
                new Color(0f, 0f, 0f, p.Alpha),
                0,
                new Vector2(_cloudShadowTexture.Width / 2f, _cloudShadowTexture.Height / 2f),
                p.Scale,
                SpriteEffects.None,
                0
            );
        }
    }

    /// <summary>
    /// Draw sunshine burst from a top corner of the screen
    /// </summary>
    private void DrawSunshine(SpriteBatch spriteBatch, bool isSunrise)
    {
        if (_sunshineTexture == null) return;

        float scale = 1.5f;

        if (isSunrise)
        {
            // Sunrise: Actual Sun in top-RIGHT corner
            // Draw mirrored horizontally at top-right
            spriteBatch.Draw(
                _sunshineTexture,
                new Vector2(_screenWidth + 50, -50),
                null,
                Color.White,
                0, // 0 radians matches screen orientation perfectly
                new Vector2(_sunshineTexture.Width, 0),
                scale,
                SpriteEffects.FlipHorizontally,
                0
            );
        }
        else
        {
            // Sunset: Actual Sun in top-left corner
            // Draw AS-IS with 0 rotation at top-left
            spriteBatch.Draw(
                _sunshineTexture,
                new Vector2(-50, -50),
                null,
                Color.White,
                0, // 0 radians matches screen orientation perfectly
                Vector2.Zero,
                scale,
                SpriteEffects.None,
                0
            );
        }
    }

    private void DrawOverlay(SpriteBatch spriteBatch)
    {
        // This path clears _glowHolePositions before returning, so holes registered while the
        // overlay alpha is 0 or the device is missing do not carry over to later frames.
        if (_currentOverlayColor.A <= 0 || _pixelTexture == null || _graphicsDevice == null)
        {
            _glowHolePositions.Clear();
            return;
        }

        // Calculate actual color with TintStrength applied.
        // Higher TintStrength = stronger darkening, more blue tint
        float strengthMultiplier = Math.Clamp(TintStrength / 10.0f, 0f, 1f); // Normalize to 0-1 range
        int r = (int)(255 - (255 - _currentOverlayColor.R) * strengthMultiplier);
        int g = (int)(255 - (255 - _currentOverlayColor.G) * strengthMultiplier);
        int b = (int)(255 - (255 - _currentOverlayColor.B) * strengthMultiplier);

        // Skip overlay when the multiply tint would have no effect (white)
        if (r >= 255 && g >= 255 && b >= 255)
        {
            _glowHolePositions.Clear();
            return;
        }

        // Alpha is forced to 255. The multiply blend reads only the source colour, so this colour
        // alone sets how dark the screen becomes.
        Color actualOverlayColor = new Color(r, g, b, 255);

        // If we have light sources AND shader available, use shader-based night tinting
        // that punches light source glow through the tint
        if (_glowHolePositions.Count > 0 && _nightTintEffect != null)
        {
            // Sort by distance to screen center, keep top N
            _screenCenter = new Vector2(_screenWidth / 2f, _screenHeight / 2f);
            // The shader only takes MaxLightSources lights, so the ones nearest the screen centre
            // win and the rest are dropped for this frame. Ties keep their registration order
            // because OrderBy is a stable sort.
            var lightsToUse = _glowHolePositions
                .Select((light, index) => (light, distanceSq: Vector2.DistanceSquared(light.Position, _screenCenter)))
                .OrderBy(x => x.distanceSq)
                .Take(MaxLightSources)
                .Select(x => x.light)
                .ToList();

            int lightCount = lightsToUse.Count;

            // Reuse pre-allocated array - clear and fill instead of new allocation every frame
            for (int i = 0; i < lightCount; i++)
            {
                var (screenPos, sizeMult, intensity) = lightsToUse[i];
                float glowWidth = LightGlowBaseSize * sizeMult * 2.0f;
                float glowHeight = glowWidth * 0.5f;
                
                // Store center position and size for shader punch-out
                _lightSourceData[i] = new Vector4(screenPos.X, screenPos.Y + 80, glowWidth / 2, glowHeight / 2);
            }

            // Clear unused slots
            for (int i = lightCount; i < MaxLightSources; i++)
            {
                _lightSourceData[i] = Vector4.Zero;
            }

            // Set shader parameters
            var matrixTransform = Matrix.CreateOrthographicOffCenter(0, _screenWidth, _screenHeight, 0, 0, 1);
            _nightTintEffect.Parameters["MatrixTransform"]?.SetValue(matrixTransform);
            _nightTintEffect.Parameters["TintColor"]?.SetValue(new Vector3(r / 255f, g / 255f, b / 255f));
            _nightTintEffect.Parameters["ScreenSize"]?.SetValue(new Vector2(_screenWidth, _screenHeight));

            // Clamp lightCount to shader array size to prevent overflow (shader declares [32])
            var lightSourcesParam = _nightTintEffect.Parameters["LightSources"];
            if (lightSourcesParam != null)
            {
                int shaderArraySize = lightSourcesParam.Elements.Count;
                // _lightSourceData always holds MaxLightSources (32) entries. If the compiled
                // shader declares a smaller array, only its first Elements.Count entries are
                // copied, because a larger array would not fit the parameter.
                if (_lightSourceData.Length > shaderArraySize && shaderArraySize > 0)
                {
                    // Our array is larger than shader expects - only copy what shader can accept
                    var truncatedData = new Vector4[shaderArraySize];
                    Array.Copy(_lightSourceData, truncatedData, shaderArraySize);
                    lightSourcesParam.SetValue(truncatedData);
                }
                else
                {
                    lightSourcesParam.SetValue(_lightSourceData);
                }
            }
            // LightCount is capped to the shader's array length, matching the truncation above. If
            // the LightSources parameter is missing, the uncapped count is sent.
            _nightTintEffect.Parameters["LightCount"]?.SetValue(Math.Min(lightCount, lightSourcesParam?.Elements.Count ?? lightCount));
            // The hole strength follows HaloIntensity times three. With the default 0.4 this sends
            // 1.2, and HaloIntensity 0 sends 0.
            _nightTintEffect.Parameters["HoleIntensity"]?.SetValue(this.HaloIntensity * 3);

            // Apply shader overlay with multiply blending
            spriteBatch.Begin(
                    SpriteSortMode.Immediate,  // Immediate for correct multi-texture ordering
                    MultiplyBlend,                   // Draw as overlay
                    SamplerState.LinearClamp,
                    DepthStencilState.None,
                    RasterizerState.CullNone,
                    _nightTintEffect,  // Apply NightTint shader
                    null
                );

            // The quad colour is white because the tint comes from the TintColor shader parameter,
            // not from the vertex colour.
            spriteBatch.Draw(_pixelTexture, new Rectangle(0, 0, _screenWidth, _screenHeight), Color.White);
            spriteBatch.End();
        }
        else
        {
            // No shader available OR no light sources - use standard overlay
            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                MultiplyBlend,
                null, null, null, null
            );

            // Draw main overlay
            spriteBatch.Draw(
                _pixelTexture,
                new Rectangle(0, 0, _screenWidth, _screenHeight),
                actualOverlayColor
            );

            spriteBatch.End();
        }

        // Holes are cleared at the end of each overlay draw. Callers must therefore register them
        // again every frame, before Draw.
        _glowHolePositions.Clear();
    }

    /// <summary>
    /// Clear all weather effects
    /// </summary>
    public void Clear()
    {
        // This resets only the legacy single-weather state and its sound. _activeWeathers and the
        // per-weather sound instances are left as they are.
        _currentWeather = WeatherType.None;
        _targetWeather = WeatherType.None;
        _transitionProgress = 1f;
        _currentOverlayColor = Color.Transparent;
        _targetOverlayColor = Color.Transparent;
        _lightningFlashAlpha = 0f;
        ClearParticles();
        _currentSound?.Stop();
        _currentSound?.Dispose();
        _currentSound = null;
        _soundCooldown = 0f;
    }

    public void Dispose()
    {
        _rainTexture?.Dispose();
        _snowTexture?.Dispose();
        _windTexture?.Dispose();
        _sandTexture?.Dispose();
        _sunshineTexture?.Dispose();
        _fogTexture?.Dispose();
        _dustTexture?.Dispose();
        _cloudShadowTexture?.Dispose();
        _lightGlowTexture?.Dispose();
        _weatherAtlas?.Dispose();
        _pixelTexture?.Dispose();
        _currentSound?.Stop();
        _currentSound?.Dispose();
        _currentSound = null;
        // The background sound loader may still be storing lists.
        lock (_weatherSounds)
        {
            foreach (var list in _weatherSounds.Values)
                foreach (var s in list) s.Dispose();
            _weatherSounds.Clear();
        }
        ClearParticles();
    }

    // Particle classes
    private class WeatherParticle
    {
        public float X, Y;
        public float VelocityX, VelocityY;
        public float Scale = 1f;
        public float Alpha = 1f;
        public float Rotation;
        public float RotationSpeed;
        public float Phase;
        public float Life;
        public float MaxLife;
        public float AnimationTime;   // For sprite sheet animations
        /// <summary>
        /// Only the sand dust sets this and reads it. Other particle types leave it at 0.
        /// </summary>
        public int CurrentFrame;      // Current frame index (0-3 for 2x2)
    }

    private class LeafParticle : WeatherParticle
    {
        public float SwaySpeed;
        public float SwayAmplitude;
        public float TumbleAngle;
        public float TumbleSpeed;
        public int SpriteIndex;       // Which leaf sprite variant from atlas
    }
}
