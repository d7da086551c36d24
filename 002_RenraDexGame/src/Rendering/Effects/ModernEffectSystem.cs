using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Game;
using RenraDex.Game.Content;
using RenraDex.Game.Maps;
using RenraDex.Game.Rendering;
using RenraDex.Core.Content;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace RenraDex.Game.Rendering.Effects
{
    /// <summary>
    /// Modern effect rendering system.
    /// Supports: SpriteSheet, AnimatedImage (WebP/GIF), Spine (future), Procedural Particle and Composite effects
    /// </summary>
    public class ModernEffectSystem
    {
        private readonly GraphicsDevice _graphicsDevice;
        private readonly string _modernEffectsPath;
        private SpriteBatch _spriteBatch;

        // Procedural particle system for particle-based effects
        private ProceduralParticleSystem _particleSystem;
        private bool _startupResourcesReady;
        
        // Shader manager for distortion and soft particle effects
        private EffectShaderManager _shaderManager;
        
        // World state for position tracking
        private WorldState _worldState;

        // Custom 3D model renderer (owned by GameRenderer)
        private readonly SkinnedModelRenderer _modelRenderer;

        // Lazily-built BasicEffect used to draw the 3D quad primitives
        private BasicEffect _quadEffect;

        // Per-frame stamp used by the interleaved sort+scoot pass so DrawLayer
        // can skip effects that were already drawn inside that pass.
        private int _interleaveStamp;

        // World/projected ground circle footprint scale.
        private const float GroundEllipseFactor = 0.5f;

        // Cached primitive meshes for the 3D effect primitives (unit-sized;
        // scaled per layer). UV (0,0) at the grid's top-left so a spritesheet
        // frame maps onto them correctly.
        private VertexPositionTexture[] _sphereVerts;
        private short[] _sphereIndices;
        private VertexPositionTexture[] _planeVerts;
        private short[] _planeIndices;
        private VertexPositionTexture[] _coneVerts;
        private short[] _coneIndices;
        private VertexPositionTexture[] _cylinderVerts;
        private short[] _cylinderIndices;

        internal Func<DeferredEffectRequest, int> DeferredFallback;
        internal Func<int, bool> RemoveDeferredFallback;
        internal Func<int, bool> IsDeferredFallbackActive;
        private CharacterTexturePreparationQueue<PreparedEffect> _effectPreparation;
        private int _effectRequestSerial;
        private bool _demandDisposed;
        private const int MaxEffectPreparations = 16;
        private const int MaxPendingModernEffects = 256;
        private const long MaxPreparedEffectBytes = 256L * 1024L * 1024L;
        private static readonly short[] QuadIndices = { 0, 1, 2, 2, 1, 3 };
        private static readonly JsonSerializerOptions EffectJsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };
        
        #region Effect Configuration
        
        /// <summary>
        /// Rendering layer for effects - controls Z-ordering
        /// </summary>
        public enum RenderLayerType
        {
            Below,   // Behind everything - ground level effects (AureBlueStand)
            Behind,  // Behind the entity - back layer effects
            Entity,  // Same depth as entity - overlapping effects
            Above    // In front of everything - overlay effects
        }
        
        /// <summary>
        /// Effect type enumeration
        /// </summary>
        public enum EffectType
        {
            SpriteSheet,    // Regular sprite sheet animation
            AnimatedImage,  // WebP/GIF animation with variable frame delays
            Spine,          // Spine skeletal animation (future support)
            Particle,       // Procedural particle system
            Composite       // Multi-layer effect combining multiple types (Achievement)
        }
        
        /// <summary>
        /// Composite effect layer types
        /// </summary>
        public enum CompositeLayerType
        {
            Particle,       // Particle burst layer
            SpriteSheet,    // Sprite sheet animation layer
            Orbit3D,        // Orbiting sprite ring around the entity
            Sphere3D,       // Unit sphere primitive (model_sphere)
            Plane3D,        // Ground plane quad (model_plane)
            Cluster3D,      // Scatter of spinning sphere/quad sub-sprites around the entity
            Cone3D,         // Emissive 3D cone, classic swallow-vortex funnel (model_cone)
            Helix3D         // Particles flowing along a rising helix (coord_helix)
        }
        
        /// <summary>
        /// Perspective type for effect rendering
        /// </summary>
        public enum PerspectiveType
        {
            Billboard,  // Always faces camera (default)
            Ground      // Flat on ground with perspective distortion
        }

        /// <summary>
        /// JSON-friendly 2D vector
        /// </summary>
        public class Vector2JsonHelper
        {
            public float X { get; set; }
            public float Y { get; set; }
            public Vector2 ToVector2() => new Vector2(X, Y);
        }

        /// <summary>
        /// JSON-friendly 3D vector
        /// </summary>
        public class Vector3JsonHelper
        {
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }
            public Vector3 ToVector3() => new Vector3(X, Y, Z);
        }
        
        /// <summary>
        /// Configuration for a modern effect
        /// </summary>
        public class EffectConfig
        {
            public string Name { get; set; } = "";
            public string Type { get; set; } = "SpriteSheet";  // SpriteSheet, AnimatedImage, Particle, Composite
            public float Duration { get; set; } = 1.0f;        // Total duration in seconds
            public int LoopCount { get; set; } = 1;            // 0 = infinite
            public bool AttachToEntity { get; set; } = true;
            public float Scale { get; set; } = 1.0f;
            public Vector2JsonHelper Offset { get; set; } = new();
            public int FrameWidth { get; set; } = 64;
            public int FrameHeight { get; set; } = 64;
            public int FrameCount { get; set; } = 8;
            public int Columns { get; set; } = 8;
            public List<int> Frames { get; set; }
            public int GetSequenceLength() => Frames is { Count: > 0 } ? Frames.Count : FrameCount;
            public int GetSheetFrame(int animationStep) => Frames is { Count: > 0 } ? Frames[Math.Clamp(animationStep, 0, Frames.Count - 1)] : animationStep;
            public string BlendMode { get; set; } = "Alpha";  // Alpha, Additive, Screen, Multiply
            public bool FrameBlend { get; set; } = true;        // Cross-fade between adjacent sprite-sheet frames
            public string RenderLayer { get; set; } = "entity"; // below, behind, entity, above
            public string Perspective { get; set; } = "billboard"; // billboard, ground
            public Vector3JsonHelper Rotation { get; set; } = new();
            public string Image { get; set; } = "";              // For AnimatedImage type
            public float SpeedScale { get; set; } = 1.0f;        // Animation speed multiplier for AnimatedImage

            // Spine type properties
            public string SpineAtlas { get; set; } = "";
            public string SpineSkeleton { get; set; } = "";
            public string SpineAnimation { get; set; } = "";

            // Particle type properties
            public ProceduralParticleSystem.ParticleConfig ParticleConfig { get; set; }

            // Composite type properties
            public List<CompositeLayerConfig> Layers { get; set; }

            // Draw above the skill tint overlay
            public bool DrawAboveTint { get; set; } = false;
            
            public RenderLayerType GetRenderLayer()
            {
                return RenderLayer?.ToLowerInvariant() switch
                {
                    "below" or "floor" or "ground" => RenderLayerType.Below,
                    "behind" or "behindowner" or "back" => RenderLayerType.Behind,
                    "above" or "overlay" or "top" => RenderLayerType.Above,
                    _ => RenderLayerType.Entity
                };
            }
            
            public PerspectiveType GetPerspective()
            {
                return Perspective?.ToLowerInvariant() switch
                {
                    "ground" or "floor" or "isometric" => PerspectiveType.Ground,
                    _ => PerspectiveType.Billboard
                };
            }
            
            public EffectType GetEffectType()
            {
                return Type?.ToLowerInvariant() switch
                {
                    "spritesheet" or "sprite" => EffectType.SpriteSheet,
                    "animatedimage" or "webp" or "gif" or "animated" => EffectType.AnimatedImage,
                    "spine" => EffectType.Spine,
                    "particle" or "particles" => EffectType.Particle,
                    "multi" or "composite" or "layered" => EffectType.Composite,
                    _ => EffectType.SpriteSheet
                };
            }
        }

        /// <summary>
        /// Configuration for a single composite effect layer
        /// </summary>
        public class CompositeLayerConfig
        {
            public string Name { get; set; } = "";
            public string Type { get; set; } = "particle";  // particle, spritesheet, orbit3d
            public float StartDelay { get; set; } = 0f;
            public Vector2JsonHelper Offset { get; set; } = new();
            public float Scale { get; set; } = 1.0f;
            public string BlendMode { get; set; } = "additive";
            public string RenderLayer { get; set; } = "entity"; // below, behind, entity, above
            public ProceduralParticleSystem.ParticleConfig ParticleConfig { get; set; }

            // Orbit3D properties: a ring of sprites circling the entity
            public string Perspective { get; set; } = "billboard";
            public Vector3JsonHelper Rotation { get; set; } = new();
            public string Texture { get; set; } = "";           // Sheet texture for this orbiting layer
            public int FrameWidth { get; set; }
            public int FrameHeight { get; set; }
            public int FrameCount { get; set; } = 1;
            public int Columns { get; set; } = 1;
            public List<int> Frames { get; set; }
            public int GetSequenceLength() => Math.Max(1, Frames is { Count: > 0 } ? Frames.Count : FrameCount);
            public int GetSheetFrame(int animationStep) => Frames is { Count: > 0 } ? Frames[Math.Clamp(animationStep, 0, Frames.Count - 1)] : animationStep;
            public bool FrameBlend { get; set; } = true;
            public int Count { get; set; } = 3;                 // Number of sprites in the ring
            public float Radius { get; set; } = 45f;            // Orbit radius in source pixels (pre-zoom)
            public float Height { get; set; } = 40f;            // Height above the ground in source pixels
            public float Rpm { get; set; } = 20f;               // Orbit speed (rotations per minute)
            public float Size { get; set; } = 28f;              // Sprite size in source pixels
            public float BobAmplitude { get; set; } = 0f;       // Vertical bob amplitude in source pixels
            public float BobSpeed { get; set; } = 2f;           // Bob cycles per second

            // 3D options (depth-tested stamp/plane primitives).
            // All optional so existing archetypes keep their old behavior.
            public bool DepthTest { get; set; } = true;         // Depth-test against the 3D buildings
            public float RadiusGrowth { get; set; }             // Extra orbit radius (source px) gained per second of the layer's life
            public float GravityY { get; set; }                 // Per-particle upward accel (source px) while the layer runs
            public float SpinRpm { get; set; }                  // Per-particle self-spin (Orbit3D) rotations per minute
            public string Facing { get; set; } = "camera";      // "camera" (default) or "outward"/"radial": orient each orbit sprite tangent to its orbit, for vortex streaks
            public float SizeStart { get; set; } = 10f;         // Starting world size for custom 3D primitives
            public float SizeEnd { get; set; } = 60f;           // Ending world size for custom 3D primitives
            public float AlphaStart { get; set; } = 1f;         // Starting opacity 0-1
            public float AlphaEnd { get; set; } = 1f;           // Ending opacity 0-1 (linearly interpolated like SizeEnd)
            public float LayerDuration { get; set; }            // Optional child-local duration override. 0 = inherit top-level effect Duration.
            public string Easing { get; set; } = "easeout";     // "linear" or "easeOut"
            public string Shape { get; set; } = "quad";         // Cluster3D: "quad" (billboard) or "sphere" sub-sprites
            public float SpreadRadius { get; set; } = 20f;     // Cluster3D lateral spread (source px)
            public string SpreadShape { get; set; } = "disc";   // Cluster3D scatter: "disc" or "ring"
            public float SpreadHeight { get; set; }             // Cluster3D random extra height above the base (source px)
            public float Stagger { get; set; } = 0.06f;        // Cluster3D delay between successive sub-sprite spawns (s)
            public float InstanceDuration { get; set; } = 0.8f; // Cluster3D per-sub-sprite lifetime (s)
            public float RiseSpeed { get; set; }                // Cluster3D upward drift (source px/s) after the hover height
            public float DriftAmp { get; set; }                 // Cluster3D sinusoidal lateral amplitude (source px)
            public float DriftFreq { get; set; } = 1.2f;       // Cluster3D drift cycles per second
            public float TopScale { get; set; }                 // Cone3D: >= 0.5 draws a cylinder instead of a cone

            // Helix3D (coord_helix-style): particles spawned at the bottom
            // of the column and carried up along a widening/narrowing spiral.
            public float Length { get; set; } = 80f;            // Vertical length of the helix (source px)
            public float Turns { get; set; } = 2.5f;            // Full revolutions over the helix
            public float RadiusEnd { get; set; } = -1f;         // Top radius; < 0 = same as Radius (can exceed it for a funnel)
            public float FlowPeriod { get; set; } = 1.2f;       // Seconds for one bottom-to-top particle flow

            public CompositeLayerType GetLayerType()
            {
                return Type?.ToLowerInvariant() switch
                {
                    "spritesheet" or "sprite" or "sheet" => CompositeLayerType.SpriteSheet,
                    "orbit" or "orbit3d" or "3d" => CompositeLayerType.Orbit3D,
                    "sphere" or "sphere3d" => CompositeLayerType.Sphere3D,
                    "plane" or "plane3d" or "groundring" => CompositeLayerType.Plane3D,
                    "cluster" or "scatter" or "cluster3d" => CompositeLayerType.Cluster3D,
                    "cone3d" or "vortex" or "cone" => CompositeLayerType.Cone3D,
                    "spiral" or "helix" or "helix3d" => CompositeLayerType.Helix3D,
                    _ => CompositeLayerType.Particle
                };
            }

            public RenderLayerType GetRenderLayer()
            {
                return RenderLayer?.ToLowerInvariant() switch
                {
                    "below" or "floor" or "ground" => RenderLayerType.Below,
                    "behind" or "behindowner" or "back" => RenderLayerType.Behind,
                    "above" or "overlay" or "top" => RenderLayerType.Above,
                    _ => RenderLayerType.Entity
                };
            }

            public PerspectiveType GetPerspective()
            {
                return Perspective?.ToLowerInvariant() switch
                {
                    "ground" or "floor" or "isometric" => PerspectiveType.Ground,
                    _ => PerspectiveType.Billboard
                };
            }
        }
        
        /// <summary>
        /// Loaded effect resources
        /// </summary>
        private class LoadedEffect
        {
            public EffectConfig Config;
            public Texture2D MainTexture;
            public List<Texture2D> AnimatedFrames;
            public List<float> FrameDelays;
            public ProceduralParticleSystem.ParticleConfig ParticleConfig;  // For particle type
            public List<LoadedCompositeLayer> CompositeLayers;  // For composite type
            public BlendState BlendState = BlendState.AlphaBlend;
        }

        /// <summary>
        /// Loaded composite effect layer resources
        /// </summary>
        private class LoadedCompositeLayer
        {
            public CompositeLayerConfig Config;
            public ProceduralParticleSystem.ParticleConfig ParticleConfig;
            public Texture2D Texture;  // Sheet texture for spritesheet layers
            public BlendState BlendState = BlendState.Additive;
        }
        
        /// <summary>
        /// Currently active effect instance
        /// </summary>
        private class ActiveEffect
        {
            public int EffectId;
            public LoadedEffect Resources;
            public uint EntityUID;           // For entity-attached effects
            public ushort WorldX, WorldY;    // For location-based effects
            public float PixelOffsetX;       // For effects with pixel-precise offset
            public float PixelOffsetY;
            public bool HasPixelOffset;
            public float InstanceScale = 1f; // Per-instance animated scale (e.g. ejection-point float-in)
            public float ElapsedTime;
            public int CurrentFrame;
            public int LoopsCompleted;
            public bool IsFinished;
            public string StatusAuraName;

            // Particle emitter (if effect type is Particle)
            public ProceduralParticleSystem.ParticleEmitter ParticleEmitter;

            // Composite layer emitters (if effect type is Composite)
            public List<ActiveCompositeLayer> CompositeEmitters;

            // Per-frame interleave stamp for sort+scoot pass
            public int InterleaveStamp;
        }

        /// <summary>
        /// Active composite layer instance with its own emitter
        /// </summary>
        private class ActiveCompositeLayer
        {
            public LoadedCompositeLayer LayerConfig;
            public ProceduralParticleSystem.ParticleEmitter Emitter;
            public bool HasStarted;
        }
        
        #endregion
        
        /// <summary>
        /// Dictionary of loaded effect definitions (cached)
        /// </summary>
        private readonly Dictionary<string, LoadedEffect> _effectCache = new Dictionary<string, LoadedEffect>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Available effect names (discovered from directory)
        /// </summary>
        private readonly HashSet<string> _availableEffects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Modern effect folders that exist without a renderable effect.json, warned about once
        /// </summary>
        private readonly HashSet<string> _warnedUnrenderable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Currently active effects
        /// </summary>
        private readonly List<ActiveEffect> _activeEffects = new List<ActiveEffect>();

        /// <summary>
        /// Reusable quad vertices for custom 3D primitives (avoids per-frame allocation)
        /// </summary>
        private readonly VertexPositionTexture[] _quadVertices = new VertexPositionTexture[4];

        /// <summary>
        /// Effect bodies currently being prepared in the background, by effect name
        /// </summary>
        private readonly Dictionary<string, EffectLoad> _effectLoads = new Dictionary<string, EffectLoad>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Spawn requests waiting for their effect to finish loading
        /// </summary>
        private readonly List<DeferredEffectRequest> _pendingModernEffects = new List<DeferredEffectRequest>();

        /// <summary>
        /// Requests that were handed to the legacy fallback, by effect ID
        /// </summary>
        private readonly Dictionary<int, DeferredEffectRequest> _deferredFallbacks = new Dictionary<int, DeferredEffectRequest>();

        /// <summary>
        /// Number of discovered effects.
        /// </summary>
        public int LoadedEffectCount => _availableEffects.Count;

        public ModernEffectSystem(GraphicsDevice graphicsDevice, string contentPath, SkinnedModelRenderer modelRenderer = null)
        {
            _graphicsDevice = graphicsDevice;
            _modernEffectsPath = Path.Combine(contentPath, "effects", "modern");
            _modelRenderer = modelRenderer;
        }

        /// <summary>
        /// Creates the small startup-resource set and discovers effect folders. Effect bodies remain on demand.
        /// </summary>
        public void Initialize()
        {
            _spriteBatch = new SpriteBatch(_graphicsDevice);
            _particleSystem = new ProceduralParticleSystem(_graphicsDevice);
            _particleSystem.Initialize();
            _startupResourcesReady = true;
            DiscoverEffects();
            
            LogFile.Write($"[ModernEffectSystem] Initialized. Found {_availableEffects.Count} modern effects.");
        }

        internal void BeginPreparedInitialization()
        {
            // Startup resources already built by Initialize are kept; this only starts the staged
            // build.
            if (_startupResourcesReady) return;
            _spriteBatch ??= new SpriteBatch(_graphicsDevice);
            _particleSystem ??= new ProceduralParticleSystem(_graphicsDevice);
            _particleSystem.BeginInitialization();
        }

        internal bool AdvancePreparedInitialization(IEnumerable<string> names)
        {
            if (!_startupResourcesReady)
            {
                // The particle system builds over several calls; this returns false until it is
                // done, and the effect names are installed only after that.
                if (!_particleSystem.AdvanceInitialization()) return false;
                _startupResourcesReady = true;
            }
            _availableEffects.Clear();
            foreach (var name in names) _availableEffects.Add(name);
            return true;
        }

        internal bool HasStartupResources => _startupResourcesReady;

        internal void CancelPreparedInitialization(bool discardCompletedStartup = false)
        {
            // Once installed, these effects are rediscovered lazily; do not
            // destroy live emitters from an unrelated application shutdown.
            if (_startupResourcesReady && !discardCompletedStartup) return;
            _particleSystem?.Dispose();
            _particleSystem = null;
            _spriteBatch?.Dispose();
            _spriteBatch = null;
            if (discardCompletedStartup)
            {
                _shaderManager?.Dispose();
                _shaderManager = null;
                _availableEffects.Clear();
            }
            _startupResourcesReady = false;
        }
        
        /// <summary>
        /// Initializes shader support for distortion and soft particle effects.
        /// Must be called after Initialize() with a valid ContentManager.
        /// </summary>
        public void InitializeShaders(Microsoft.Xna.Framework.Content.ContentManager content)
        {
            _shaderManager = new EffectShaderManager(_graphicsDevice);
            if (_shaderManager.Initialize(content))
            {
                LogFile.Write($"[ModernEffectSystem] Shader manager initialized (ScrollingNoise={_shaderManager.HasScrollingNoiseShader}, SoftParticle={_shaderManager.HasSoftParticleShader})");
            }
            else
            {
                LogFile.Write("[ModernEffectSystem] Shader manager initialization failed - shaders will be unavailable");
            }
        }

        /// <summary>
        /// Check if shader support is available
        /// </summary>
        public bool HasShaderSupport => _shaderManager?.IsInitialized ?? false;
        
        /// <summary>
        /// Discover available effect folders
        /// </summary>
        private void DiscoverEffects()
        {
            _availableEffects.Clear();
            
            if (ContentFile.DirectoryExists(_modernEffectsPath))
            {
                foreach (var dir in ContentFile.GetDirectories(_modernEffectsPath, "*"))
                {
                    var effectName = Path.GetFileName(dir);
                    // Only include if it has an effect.json
                    if (ContentFile.Exists(Path.Combine(dir, "effect.json")))
                    {
                        _availableEffects.Add(effectName);
                        LogFile.Write($"[ModernEffectSystem] Discovered effect: {effectName}");
                    }
                }
            }

            // Touches the content manager's static state before any background reads; the value is
            // not used.
            _ = RenraDex.Game.Content.GameContentManager.IsInitialized;
        }
        
        /// <summary>
        /// Checks if a modern effect exists
        /// </summary>
        public bool HasEffect(string effectName)
        {
            return _availableEffects.Contains(effectName);
        }
        
        /// <summary>
        /// Gets the main texture for a modern effect (client5.dll DigitalImage case 17/18).
        /// Used to calculate the foreground origin direction for structured effects.
        /// </summary>
        public Texture2D GetEffectTexture(string effectName)
        {
            return GetOrLoadEffect(effectName)?.MainTexture;
        }

        /// <summary>
        /// Gets the effect config for a modern effect (for directional effects like DefaulRangeAttack).
        /// </summary>
        public EffectConfig GetEffectConfig(string effectName)
        {
            return GetOrLoadEffect(effectName)?.Config;
        }

        /// <summary>
        /// Gets the full folder path for a modern effect (for Spine loading).
        /// </summary>
        public string GetEffectFolderPath(string effectName)
        {
            return Path.Combine(_modernEffectsPath, effectName);
        }
        
        /// <summary>
        /// Returns true only when the named effect exists, parsed successfully, AND has renderable
        /// content (sprite sheet, frames, particles, or composite layers). Used to gate the
        /// migration cutover so a sparse/drifted effect.json falls back to legacy rendering
        /// instead of silently playing nothing.
        /// </summary>
        public bool HasRenderableEffect(string effectName)
        {
            if (!_availableEffects.Contains(effectName)) return false;
            var loaded = GetOrLoadEffect(effectName);
            // A null result with no cache entry means the load is still running, so the effect
            // counts as renderable to avoid falling back too early. A cached null means it failed
            // to load. After disposal, nothing new loads, so the answer is false.
            if (loaded == null) return !_effectCache.ContainsKey(effectName) && !_demandDisposed;
            if (loaded.MainTexture != null) return true;
            if (loaded.AnimatedFrames != null && loaded.AnimatedFrames.Count > 0) return true;
            if (loaded.ParticleConfig != null) return true;
            // A composite counts as renderable when any layer has a texture or a particle config.
            if (loaded.CompositeLayers != null &&
                loaded.CompositeLayers.Any(l => l.ParticleConfig != null || l.Texture != null)) return true;
            // effect.json parsed but produced nothing drawable
            if (_warnedUnrenderable.Add(effectName))
                LogFile.Write($"[ModernEffectSystem] WARNING: '{effectName}' has effect.json but no renderable content (type={loaded.Config.Type}) - falling back to legacy");
            return false;
        }

        /// <summary>
        /// Spawns a modern effect attached to an entity (AutoCelestialTellurian/AutoSynchroTellurian style skill visuals).
        /// </summary>
        public void SpawnEntityEffect(string effectName, uint entityUID, bool allowDeferredFallback = true)
        {
            var resources = GetOrLoadEffect(effectName);
            if (resources == null)
            {
                QueueModernEffect(effectName, entityUID, allowFallback: allowDeferredFallback);
                return;
            }

            var effect = CreateActiveEffect(resources, effectName);
            effect.EntityUID = entityUID;

            _activeEffects.Add(effect);
            LogFile.Write($"[ModernEffectSystem] Spawned '{effectName}' on entity UID={entityUID}");
        }

        internal void SetPersistentStatusAura(
            string effectName,
            uint entityUID,
            bool enabled)
        {
            for (int i = _activeEffects.Count - 1; i >= 0; i--)
            {
                var effect = _activeEffects[i];
                if (effect.EntityUID != entityUID ||
                    !string.Equals(effect.StatusAuraName, effectName,
                        StringComparison.OrdinalIgnoreCase)) continue;
                // An aura that is already live stays as it is when re-enabled. Finished or
                // duplicate instances are removed and replaced below.
                if (enabled && !effect.IsFinished) return;
                CleanupEffectEmitters(effect);
                _activeEffects.RemoveAt(i);
            }

            if (!enabled)
            {
                CancelPendingModernEffects(req =>
                    req.EntityUID == entityUID &&
                    string.Equals(req.StatusAura, effectName,
                        StringComparison.OrdinalIgnoreCase));
                return;
            }
            // A spawn already waiting for the same aura on the same entity is left to complete,
            // rather than adding a second request.
            if (_pendingModernEffects.Any(req =>
                    req.EntityUID == entityUID &&
                    string.Equals(req.StatusAura, effectName,
                        StringComparison.OrdinalIgnoreCase)))
                return;

            var resources = GetOrLoadEffect(effectName);
            if (resources == null)
            {
                // Status auras never use the legacy fallback, because their lifetime is set by the
                // enable and disable calls.
                QueueModernEffect(effectName, entityUID,
                    statusAura: effectName,
                    allowFallback: false);
                return;
            }

            var active = CreateActiveEffect(resources, effectName);
            active.EntityUID = entityUID;
            active.StatusAuraName = effectName;
            _activeEffects.Add(active);
        }
        
        /// <summary>
        /// Spawns a modern effect at a fixed location
        /// </summary>
        public void SpawnLocationEffect(string effectName, ushort worldX, ushort worldY)
        {
            SpawnLocationEffectWithId(effectName, worldX, worldY);
        }
        
        /// <summary>
        /// Spawns a modern effect at a fixed location and returns an ID for tracking
        /// </summary>
        public int SpawnLocationEffectWithId(string effectName, ushort worldX, ushort worldY)
        {
            var resources = GetOrLoadEffect(effectName);
            if (resources == null)
            {
                return QueueModernEffect(effectName, 0, worldX, worldY);
            }
            
            var effect = CreateActiveEffect(resources, effectName);
            effect.EffectId = EffectInstanceIds.Next();
            effect.WorldX = worldX;
            effect.WorldY = worldY;
            
            _activeEffects.Add(effect);
            LogFile.Write($"[ModernEffectSystem] Spawned '{effectName}' at ({worldX},{worldY}) ID={effect.EffectId}");
            return effect.EffectId;
        }

        /// <summary>
        /// Spawns an effect at arbitrary world PIXEL coordinates (effect-origin event sample):
        /// server tile coordinates are integer, so the server's float origin rides the
        /// screen-aligned sub-tile offset (exact inverse of MapRenderer.EntityToWorld,
        /// like EjectItemAtWorldPixels). choreographyDirectionCos/Sin, when set, puts that
        /// unit direction on the 2D +X screen axis before the client's 2D-to-3D remap
        /// (clients 5/4: CosSin with the 3D basis vectors applied in the same pass).
        /// </summary>
        public void SpawnAtWorldPixels(
            string effectName,
            float worldPixelX,
            float worldPixelY,
            float? choreographyDirectionCos = null,
            float choreographyDirectionSin = 0f)
        {
            // inverse isometric transform of the pixels back to tile coords
            float tx = (worldPixelX / 32f + worldPixelY / 16f) / 2f;
            float ty = (worldPixelY / 16f - worldPixelX / 32f) / 2f;
            // Tile coordinates are rounded to the nearest tile and clamped to the ushort range;
            // whatever rounding leaves over becomes the pixel offset below.
            int tileX = Math.Clamp((int)MathF.Round(tx), 0, ushort.MaxValue);
            int tileY = Math.Clamp((int)MathF.Round(ty), 0, ushort.MaxValue);
            // Offset is the pixel position minus the clamped tile's projected position, so tile
            // plus offset lands back on the exact input pixel.
            float offsetX = worldPixelX - (tileX - tileY) * 32f;
            float offsetY = worldPixelY - (tileX + tileY) * 16f;
            SpawnLocationEffectWithPixelOffset(
                effectName, (ushort)tileX, (ushort)tileY,
                offsetX, offsetY,
                worldPixelsFallback: true,
                choreographyDirectionCos: choreographyDirectionCos,
                choreographyDirectionSin: choreographyDirectionSin);
        }
        
        /// <summary>
        /// Spawns a modern effect at a fixed location with pixel-level offset.
        /// Used for item drops where exact world position is critical.
        /// Returns the effect ID for tracking.
        /// </summary>
        public int SpawnLocationEffectWithPixelOffset(string effectName, ushort worldX, ushort worldY, float pixelOffsetX, float pixelOffsetY, float scale = 1f, bool worldPixelsFallback = false, float? choreographyDirectionCos = null, float choreographyDirectionSin = 0f)
        {
            var resources = GetOrLoadEffect(effectName);
            if (resources == null)
            {
                return QueueModernEffect(effectName, 0, worldX, worldY, pixelOffsetX, pixelOffsetY, scale,
                    true, null, true, worldPixelsFallback, choreographyDirectionCos, choreographyDirectionSin);
            }
            
            var effect = CreateActiveEffect(resources, effectName);
            effect.EffectId = EffectInstanceIds.Next();
            effect.WorldX = worldX;
            effect.WorldY = worldY;
            effect.PixelOffsetX = pixelOffsetX;
            effect.PixelOffsetY = pixelOffsetY;
            // Effect-local child scale (ejection float-in) is applied as a per-instance
            // multiplier in the draw paths. Do NOT overwrite Config.Scale: resources are
            // cached and shared, so writing it corrupts every other use of the effect
            // (e.g. WH level-up would permanently shrink when pack 48 floats in at 0.35).
            effect.InstanceScale = scale;
            effect.HasPixelOffset = true;
            
            _activeEffects.Add(effect);
            LogFile.Write($"[ModernEffectSystem] Spawned '{effectName}' at ({worldX},{worldY}) offset ({pixelOffsetX},{pixelOffsetY}) scale={scale} ID={effect.EffectId}");
            return effect.EffectId;
        }
        
        /// <summary>
        /// Creates an ActiveEffect from loaded resources, initializing particle emitter if needed
        /// </summary>
        private ActiveEffect CreateActiveEffect(LoadedEffect resources, string effectName)
        {
            var effect = new ActiveEffect
            {
                Resources = resources,
                EntityUID = 0,
                ElapsedTime = 0,
                CurrentFrame = 0,
                LoopsCompleted = 0,
                IsFinished = false
            };
            
            var effectType = resources.Config.GetEffectType();
            
            // Create particle emitter if this is a particle effect
            if (effectType == EffectType.Particle && 
                resources.ParticleConfig != null && 
                _particleSystem != null)
            {
                // LoopCount 0 means infinite, so the emitter gets a duration of 0, which
                // ProceduralParticleSystem is given as the no-limit value.
                float duration = resources.Config.LoopCount == 0 ? 0f : resources.Config.Duration;
                effect.ParticleEmitter = _particleSystem.CreateEmitter(
                    resources.ParticleConfig, 
                    Vector2.Zero, 
                    duration,
                    effectName
                );
            }
            // Create particle emitters for composite layers
            else if (effectType == EffectType.Composite && 
                     resources.CompositeLayers != null && 
                     _particleSystem != null)
            {
                effect.CompositeEmitters = new List<ActiveCompositeLayer>();
                float duration = resources.Config.LoopCount == 0 ? 0f : resources.Config.Duration;
                
                foreach (var layerResources in resources.CompositeLayers)
                {
                    // Layers with neither a particle config nor a texture are dropped here, so
                    // they never block the composite's finish check.
                    if (layerResources.ParticleConfig != null || layerResources.Texture != null)
                    {
                        var layer = new ActiveCompositeLayer
                        {
                            LayerConfig = layerResources,
                            HasStarted = layerResources.Config.StartDelay <= 0
                        };
                        
                        // Create emitter immediately if no delay
                        if (layer.HasStarted && layerResources.ParticleConfig != null)
                        {
                            layer.Emitter = _particleSystem.CreateEmitter(
                                layerResources.ParticleConfig,
                                Vector2.Zero,
                                duration,
                                layerResources.Config.Name
                            );
                        }
                        
                        effect.CompositeEmitters.Add(layer);
                    }
                }
            }
            
            return effect;
        }
        
        /// <summary>
        /// Removes all effects attached to an entity
        /// </summary>
        public void RemoveEntityEffects(uint entityUID)
        {
            CancelPendingModernEffects(request => request.EntityUID == entityUID);

            for (int i = _activeEffects.Count - 1; i >= 0; i--)
            {
                if (_activeEffects[i].EntityUID == entityUID)
                {
                    CleanupEffectEmitters(_activeEffects[i]);
                    _activeEffects.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Removes a specific effect by its ID
        /// </summary>
        public bool RemoveEffectById(int effectId)
        {
            if (RemovePendingModernEffect(effectId))
                return true;

            for (int i = _activeEffects.Count - 1; i >= 0; i--)
            {
                if (_activeEffects[i].EffectId == effectId)
                {
                    CleanupEffectEmitters(_activeEffects[i]);
                    _activeEffects.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Removes all location effects at a specific world position
        /// </summary>
        public void RemoveEffectsAt(ushort worldX, ushort worldY, float tolerance = 1.5f)
        {
            CancelPendingModernEffects(request =>
                request.EntityUID == 0 &&
                MathF.Abs(request.X - worldX) <= tolerance &&
                MathF.Abs(request.Y - worldY) <= tolerance);

            for (int i = _activeEffects.Count - 1; i >= 0; i--)
            {
                var effect = _activeEffects[i];
                if (effect.EntityUID == 0 &&
                    MathF.Abs(effect.WorldX - worldX) <= tolerance &&
                    MathF.Abs(effect.WorldY - worldY) <= tolerance)
                {
                    CleanupEffectEmitters(effect);
                    _activeEffects.RemoveAt(i);
                }
            }
        }
        
        /// <summary>
        /// Updates all active effects
        /// </summary>
        public void Update(float deltaTime, WorldState worldState)
        {
            _worldState = worldState;
            
            // Update particle system first
            _particleSystem?.Update(deltaTime);
            
            for (int i = _activeEffects.Count - 1; i >= 0; i--)
            {
                var effect = _activeEffects[i];
                
                if (effect.IsFinished)
                {
                    CleanupEffectEmitters(effect);
                    _activeEffects.RemoveAt(i);
                    continue;
                }
                
                var resources = effect.Resources;
                var config = resources.Config;
                var effectType = config.GetEffectType();
                
                effect.ElapsedTime += deltaTime;

                if (effectType == EffectType.SpriteSheet)
                {
                    // Each sequence step lasts Duration divided by the step count; 1.0 s over 8
                    // frames gives 0.125 s per step.
                    int sequenceLength = Math.Max(1, config.GetSequenceLength());
                    float stepDuration = config.Duration / sequenceLength;
                    int animationStep = (int)(effect.ElapsedTime / stepDuration) % sequenceLength;
                    effect.CurrentFrame = animationStep;
                }

                // Lazily start composite child emitters whose CSX startDelay has elapsed
                if (effectType == EffectType.Composite && effect.CompositeEmitters != null && _particleSystem != null)
                {
                    float emitterDuration = config.LoopCount == 0 ? 0f : config.Duration;
                    foreach (var childLayer in effect.CompositeEmitters)
                    {
                        if (childLayer.HasStarted) continue;
                        if (effect.ElapsedTime < childLayer.LayerConfig.Config.StartDelay) continue;
                        childLayer.HasStarted = true;
                        if (childLayer.LayerConfig.ParticleConfig != null)
                        {
                            childLayer.Emitter = _particleSystem.CreateEmitter(
                                childLayer.LayerConfig.ParticleConfig,
                                Vector2.Zero,
                                emitterDuration,
                                childLayer.LayerConfig.Config.Name
                            );
                        }
                    }
                }
                
                // Check if effect is complete (only for non-particle, non-composite effects)
                // Composite effects (3D primitives, spriteSheet layers, e.g. orbit3d) loop while
                // their child clocks run: the top-level Config.Duration is the spawn bound and the
                // LoopCount only caps lifetime at Duration*LoopCount.
                if (effectType != EffectType.Particle && effectType != EffectType.Composite && effect.ElapsedTime >= config.Duration)
                {
                    effect.LoopsCompleted++;
                    
                    if (config.LoopCount > 0 && effect.LoopsCompleted >= config.LoopCount)
                    {
                        effect.IsFinished = true;
                    }
                    else
                    {
                        // Loop the animation
                        effect.ElapsedTime = 0;
                        effect.CurrentFrame = 0;
                    }
                }
                
                // Check if particle effect is finished
                if (effectType == EffectType.Particle && 
                    effect.ParticleEmitter != null && 
                    effect.ParticleEmitter.IsFinished)
                {
                    effect.IsFinished = true;
                }
                
                // Check if composite effect is finished.
                // Sprite-sheet layers draw via the emitter-less path, so they bound the
                // effect by the top-level duration and loop count.
                if (effectType == EffectType.Composite && effect.CompositeEmitters != null)
                {
                    bool sheetLayerPresent = false;
                    bool allEmittersDone = true;

                    foreach (var layer in effect.CompositeEmitters)
                    {
                        // Any layer with a texture makes the composite time-bounded: it ends at
                        // Duration times LoopCount, and never ends on its own when LoopCount is 0.
                        if (layer.LayerConfig.Texture != null) sheetLayerPresent = true;
                        if (layer.Emitter != null && !layer.Emitter.IsFinished)
                        {
                            allEmittersDone = false;
                            break;
                        }
                        // A layer still waiting on its start delay keeps the composite alive even
                        // when every started emitter is done.
                        if (!layer.HasStarted)
                        {
                            allEmittersDone = false;
                            break;
                        }
                    }

                    if (sheetLayerPresent)
                    {
                        if (config.LoopCount > 0 && effect.ElapsedTime >= config.Duration * config.LoopCount)
                            effect.IsFinished = true;
                    }
                    else if (allEmittersDone && effect.CompositeEmitters.Count > 0)
                    {
                        effect.IsFinished = true;
                    }
                }
                
                // Check if entity still exists for entity-attached effects
                if (effect.EntityUID != 0 && !EntityExists(worldState, effect.EntityUID))
                {
                    effect.IsFinished = true;
                }
            }
            // Background loads and pending spawns run after the per-effect update, so effects
            // spawned here first advance on the next frame.
            ProcessModernEffectLoads();
        }

        /// <summary>Releases a particle emitter, and a composite effect's layer emitters, back to the pool so they stop rendering.</summary>
        private void CleanupEffectEmitters(ActiveEffect effect)
        {
            // Without a particle system, no emitters were ever created, so there is nothing to
            // release.
            if (_particleSystem == null) return;

            if (effect.ParticleEmitter != null)
            {
                _particleSystem.RemoveEmitter(effect.ParticleEmitter);
            }

            if (effect.CompositeEmitters != null)
            {
                foreach (var composite in effect.CompositeEmitters)
                {
                    if (composite.Emitter != null)
                    {
                        _particleSystem.RemoveEmitter(composite.Emitter);
                    }
                }
            }
        }
        
        /// <summary>
        /// Sets the world state reference for position lookups
        /// </summary>
        public void SetWorldState(WorldState worldState)
        {
            _worldState = worldState;
        }

        /// <summary>
        /// Draws all modern effects (below/behind/entity/above in layer order).
        /// Retained as a convenience used by the no-entities fallback path.
        /// </summary>
        public void Draw(MapRenderer mapRenderer, float modelScale)
        {
            // Draw in layer order: Below → Behind → Entity → Above
            // skipAboveTint=true: effects with DrawAboveTint are deferred until after the tint overlay
            DrawLayerInternal(mapRenderer, modelScale, RenderLayerType.Below, skipAboveTint: true);
            DrawLayerInternal(mapRenderer, modelScale, RenderLayerType.Behind, skipAboveTint: true);
            DrawLayerInternal(mapRenderer, modelScale, RenderLayerType.Entity, skipAboveTint: true);
            DrawLayerInternal(mapRenderer, modelScale, RenderLayerType.Above, skipAboveTint: true);
        }

        /// <summary>
        /// Draws only effects that have DrawAboveTint=true (called after tint overlay).
        /// </summary>
        public void DrawAboveTint(MapRenderer mapRenderer, float modelScale, Func<Vector2, Vector2> worldToScreenOverride = null)
        {
            // onlyAboveTint=true: draw only effects with DrawAboveTint
            DrawLayerInternal(mapRenderer, modelScale, RenderLayerType.Below, skipAboveTint: false, onlyAboveTint: true, worldToScreenOverride: worldToScreenOverride);
            DrawLayerInternal(mapRenderer, modelScale, RenderLayerType.Behind, skipAboveTint: false, onlyAboveTint: true, worldToScreenOverride: worldToScreenOverride);
            DrawLayerInternal(mapRenderer, modelScale, RenderLayerType.Entity, skipAboveTint: false, onlyAboveTint: true, worldToScreenOverride: worldToScreenOverride);
            DrawLayerInternal(mapRenderer, modelScale, RenderLayerType.Above, skipAboveTint: false, onlyAboveTint: true, worldToScreenOverride: worldToScreenOverride);
        }

        /// <summary>
        /// Returns true if there are any active effects with DrawAboveTint=true.
        /// </summary>
        public bool HasEffectsAboveTint()
        {
            foreach (var effect in _activeEffects)
            {
                if (!effect.IsFinished && effect.Resources.Config.DrawAboveTint)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Draws effects for a specific layer (legacy fallback when no entity sort list).
        /// </summary>
        public void DrawLayer(MapRenderer mapRenderer, float modelScale, RenderLayerType layer)
        {
            DrawLayerInternal(mapRenderer, modelScale, layer, skipAboveTint: true);
        }

        /// <summary>
        /// Called by GameRenderer's combined sort+scoot pass before iterating the
        /// entity list. Increments the interleave stamp so historical effect-draw
        /// calls can tell whether an effect has already been drawn this frame.
        /// </summary>
        public void BeginInterleavedFrame()
        {
            _interleaveStamp++;
        }

        /// <summary>
        /// Populates <paramref name="output"/> with sortable items for each active,
        /// non-above-tint effect that has a Behind or Entity layer. The caller (GameRenderer)
        /// pushes these into its unified sort list so they interleave with entities.
        /// </summary>
        public void GetSortableItems(List<(float sortKey, int packed)> output)
        {
            for (int idx = 0; idx < _activeEffects.Count; idx++)
            {
                var effect = _activeEffects[idx];
                if (effect.IsFinished) continue;

                var config = effect.Resources.Config;
                // Skip effects destined for the post-tint pass.
                if (config.DrawAboveTint) continue;

                // Determine which layers this effect contributes to.
                // For Composite, we check every Behind/Entity sublayer.
                bool hasBehind = false, hasEntity = false;
                if (config.GetEffectType() == EffectType.Composite)
                {
                    if (effect.CompositeEmitters == null) continue;
                    foreach (var childLayer in effect.CompositeEmitters)
                    {
                        var t = childLayer.LayerConfig.Config.GetLayerType();
                        // Composite 3D layer types are left out of the interleaved sort; they are
                        // drawn only by Draw3DLayers.
                        if (t is CompositeLayerType.Orbit3D or CompositeLayerType.Sphere3D or CompositeLayerType.Plane3D
                            or CompositeLayerType.Cluster3D or CompositeLayerType.Cone3D or CompositeLayerType.Helix3D)
                            continue;  // drawn in the 3D bucket, not interleaved
                        var rl = childLayer.LayerConfig.Config.GetRenderLayer();
                        if (rl == RenderLayerType.Behind) hasBehind = true;
                        else if (rl == RenderLayerType.Entity) hasEntity = true;
                    }
                }
                else
                {
                    var renderLayer = config.GetRenderLayer();
                    if (renderLayer == RenderLayerType.Behind) hasBehind = true;
                    else if (renderLayer == RenderLayerType.Entity) hasEntity = true;
                }

                if (!hasBehind && !hasEntity) continue;

                // Resolve visual Y for entity-attached effects (for sort key).
                // For location-based effects, use logical Y.
                float sortY;
                if (effect.EntityUID != 0)
                {
                    // Entity effects whose entity cannot be found are left out of the sort for
                    // this frame.
                    if (!TryGetEntityPosition(effect.EntityUID, out _, out float posY, out _))
                        continue;
                    sortY = posY;
                }
                else
                {
                    sortY = effect.WorldY;
                }

                // Marks the effect as interleaved for this frame, so DrawLayerInternal skips its
                // Behind and Entity layers later in the same frame.
                effect.InterleaveStamp = _interleaveStamp;
                // Sort key sits one unit past the anchor Y, with Behind at -0.01 and Entity at
                // +0.01. An entity at Y=40 gives keys 40.99 and 41.01, so the Behind part lands
                // just before the Entity part and both land after anything keyed at 40.
                float baseKey = sortY + 1.0f;

                // Packed value is the effect's list index shifted left once, with the low bit 1
                // for the Entity layer and 0 for Behind. An effect at index 5 packs to 10 (Behind)
                // and 11 (Entity). The indices stay valid only while _activeEffects is not
                // reordered between this call and DrawSortedItem.
                if (hasBehind) output.Add((baseKey - 0.01f, (idx << 1)));
                if (hasEntity) output.Add((baseKey + 0.01f, (idx << 1) | 1));
            }
        }

        /// <summary>
        /// Draws a modern effect item by packed index from the unified sort list.
        /// packed = (effectIndex &lt;&lt; 1) | (1 = Entity, 0 = Behind).
        /// </summary>
        public void DrawSortedItem(int packed, MapRenderer mapRenderer, float modelScale)
        {
            int effectIdx = packed >> 1;
            // The packed index can point past the list if effects were removed after sorting, so
            // out-of-range values are dropped instead of throwing.
            if (effectIdx < 0 || effectIdx >= _activeEffects.Count) return;
            var effect = _activeEffects[effectIdx];
            if (effect.IsFinished) return;

            var targetLayer = (packed & 1) == 1 ? RenderLayerType.Entity : RenderLayerType.Behind;
            DrawOneEffectForLayer(effect, targetLayer, mapRenderer, skipAboveTint: true, onlyAboveTint: false, worldToScreenOverride: null);
        }

        /// <summary>
        /// Draws the custom 3D layers of all active composite effects (Orbit3D, Sphere3D,
        /// Plane3D, Cluster3D, Cone3D, Helix3D) as depth-tested textured geometry. Must run once
        /// per frame, after the normal Draw() calls — the renderer's 3D pass leaves
        /// DepthStencilState.Default bound (mirroring how Spine draws at the end of the frame).
        /// </summary>
        public void Draw3DLayers(MapRenderer mapRenderer, float modelScale)
        {
            if (_activeEffects.Count == 0 || _modelRenderer == null) return;

            BasicEffect fx = null;
            var prevBlend = _graphicsDevice.BlendState;
            var prevDepth = _graphicsDevice.DepthStencilState;
            var prevRaster = _graphicsDevice.RasterizerState;
            var prevSampler = _graphicsDevice.SamplerStates[0];

            // Camera right/up unit vectors for camera-facing particle quads
            // (view columns 0/1; view is orthonormal so the columns are unit length)
            var camSpace = Matrix.Invert(_modelRenderer.View);
            var camRight = Vector3.Normalize(camSpace.Right);
            var camUp = Vector3.Normalize(camSpace.Up);

            foreach (var effect in _activeEffects)
            {
                if (effect.IsFinished || effect.CompositeEmitters == null) continue;

                // World → engine 3D position, mirroring SkinnedModelRenderer.GetSpinePosition
                Vector2 worldPos;
                float jumpHeightOffset = 0f;
                if (effect.EntityUID != 0)
                {
                    if (!TryGetEntityPosition(effect.EntityUID, out float visualX, out float visualY, out float jumpOffset))
                        continue;
                    worldPos = mapRenderer.EntityToWorld(visualX, visualY);
                    // Jump height is in the same 32-world-units-per-step scale as
                    // ProjectEntityHeightOffset.
                    jumpHeightOffset = jumpOffset * 32f;
                }
                else
                {
                    worldPos = mapRenderer.EntityToWorld(effect.WorldX, effect.WorldY);
                    worldPos.X += effect.PixelOffsetX;
                    worldPos.Y += effect.PixelOffsetY;
                }

                foreach (var layer in effect.CompositeEmitters)
                {
                    var cfg = layer.LayerConfig.Config;
                    var layerType = cfg.GetLayerType();
                    if (layerType is not (CompositeLayerType.Orbit3D or CompositeLayerType.Cluster3D
                        or CompositeLayerType.Sphere3D or CompositeLayerType.Plane3D
                        or CompositeLayerType.Cone3D or CompositeLayerType.Helix3D))
                        continue;
                    // Layers still waiting on their start delay, and layers without a texture,
                    // draw nothing in 3D.
                    if (!layer.HasStarted || layer.LayerConfig.Texture == null) continue;

                    if (fx == null)
                    {
                        // The BasicEffect and the shared raster and sampler states are set only
                        // when the first 3D layer is drawn, so frames without 3D layers leave
                        // device state alone.
                        _quadEffect ??= new BasicEffect(_graphicsDevice)
                        {
                            TextureEnabled = true,
                            VertexColorEnabled = false,
                            LightingEnabled = false,
                            World = Matrix.Identity
                        };
                        fx = _quadEffect;
                        fx.View = _modelRenderer.View;
                        fx.Projection = _modelRenderer.Projection;
                        _graphicsDevice.RasterizerState = RasterizerState.CullNone;
                        _graphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
                    }

                    _graphicsDevice.BlendState = layer.LayerConfig.BlendState;
                    // With depth testing on, depth is read but not written, so overlapping
                    // translucent quads do not hide each other.
                    _graphicsDevice.DepthStencilState = cfg.DepthTest ? DepthStencilState.DepthRead : DepthStencilState.None;
                    fx.Texture = layer.LayerConfig.Texture;

                    float t = Math.Max(0f, effect.ElapsedTime - cfg.StartDelay);
                    float scale = modelScale * effect.Resources.Config.Scale * cfg.Scale * effect.InstanceScale;

                    if (layerType == CompositeLayerType.Sphere3D ||
                        layerType == CompositeLayerType.Plane3D ||
                        layerType == CompositeLayerType.Cone3D)
                    {
                        DrawPrimitive3DLayer(fx, layerType, cfg, effect, t, scale, worldPos,
                            jumpHeightOffset, layer.LayerConfig.BlendState == BlendState.Additive);
                        // Helper draws change World, DiffuseColor and Alpha, so these are reset
                        // before the next layer.
                        fx.World = Matrix.Identity;
                        fx.DiffuseColor = Vector3.One;
                        fx.Alpha = 1f;
                        continue;
                    }
                    if (layerType == CompositeLayerType.Helix3D)
                    {
                        DrawHelix3DLayer(fx, cfg, effect, t, scale, worldPos, jumpHeightOffset,
                            layer.LayerConfig.BlendState == BlendState.Additive, camRight, camUp);
                        fx.World = Matrix.Identity;
                        fx.DiffuseColor = Vector3.One;
                        fx.Alpha = 1f;
                        continue;
                    }
                    if (layerType == CompositeLayerType.Cluster3D)
                    {
                        DrawCluster3DLayer(fx, cfg, effect, t, scale, worldPos, jumpHeightOffset,
                            layer.LayerConfig.BlendState == BlendState.Additive, camRight, camUp);
                        fx.World = Matrix.Identity;
                        fx.DiffuseColor = Vector3.One;
                        fx.Alpha = 1f;
                        continue;
                    }

                    int it = GetCompositeLayerFrame(effect, layer.LayerConfig);
                    int columns = Math.Max(1, cfg.Columns);
                    float texW = layer.LayerConfig.Texture.Width, texH = layer.LayerConfig.Texture.Height;
                    // UVs of the current sheet cell; frame 5 of a 4-column sheet with 64 px frames
                    // on a 256 px texture starts at u=0.25, v=frame height / texture height.
                    float u0 = (it % columns * cfg.FrameWidth) / texW;
                    float v0 = (it / columns * cfg.FrameHeight) / texH;
                    float u1 = u0 + cfg.FrameWidth / texW, v1 = v0 + cfg.FrameHeight / texH;

                    float ang = t * (cfg.Rpm / 60f) * MathHelper.TwoPi;
                    float quadHalf = cfg.Size * 0.5f * scale;
                    // Expanding orbit and gravity share the layer-reset clock `t` so an
                    // effect-scoped reset restarts the curves with the orbit.
                    float orbitR = (cfg.Radius + cfg.RadiusGrowth * t) * scale;
                    // Height above ground, including jump and gravity, is kept at no less than two
                    // scaled pixels so sprites never sink below the floor.
                    float baseH = Math.Max(2f * scale, cfg.Height * scale + jumpHeightOffset + 0.5f * cfg.GravityY * t * t * scale);
                    float alpha = OrbitLayerAlpha(cfg, effect, t);
                    // Additive layers fade by darkening their colour, because with additive
                    // blending alpha alone does not reduce brightness.
                    fx.DiffuseColor = layer.LayerConfig.BlendState == BlendState.Additive ? new Vector3(alpha) : Vector3.One;
                    fx.Alpha = alpha;
                    // Outward/radial facing: each orbit sprite's quad plane is tangent
                    // to its orbit circle, so a vertical streak (barrier.png) reads as
                    // a swallow-vortex tornado around the entity. Default ("camera")
                    // keeps the classic camera-facing billboard ring.
                    string facingNorm = cfg.Facing?.ToLowerInvariant();
                    bool radialFacing = facingNorm == "outward" || facingNorm == "radial" || facingNorm == "out";

                    int orbitCount = Math.Max(1, cfg.Count);
                    for (int s = 0; s < orbitCount; s++)
                    {
                        // Sprites are spaced evenly around the ring; 3 sprites sit 120 degrees
                        // apart.
                        float a = ang + s * MathHelper.TwoPi / Math.Max(1, cfg.Count);
                        float bob = cfg.BobAmplitude > 0f
                            ? cfg.BobAmplitude * scale * MathF.Sin(t * cfg.BobSpeed * MathHelper.TwoPi + s * 1.7f)
                            : 0f;

                        float sx = worldPos.X + MathF.Cos(a) * orbitR;
                        // The orbit's Y axis is halved to match the 2:1 isometric ground ellipse.
                        float sy = worldPos.Y + MathF.Sin(a) * orbitR * 0.5f;
                        // World X and Y are negated into engine X and Z, and Y is scaled by
                        // DepthScale, the same as the model renderer's mapping.
                        var centre = new Vector3(-sx, baseH + bob, -sy * SkinnedModelRenderer.DepthScale);

                        // Default: camera-facing (the original billboard ring).
                        Vector3 right = camRight, up = camUp;
                        if (radialFacing)
                        {
                            // Right = tangent of the orbit circle at angle a (after the
                            // world-to-engine negation: scene X = -world X, scene Z =
                            // -world Y * DepthScale); up = world/engine Up. The tangent is
                            // flipped when the quad's normal would point toward the entity,
                            // so every sprite's normal points radially outward.
                            var tangent = Vector3.Normalize(new Vector3(
                                MathF.Sin(a), 0f, -MathF.Cos(a) * SkinnedModelRenderer.DepthScale));
                            up = Vector3.Up;
                            right = tangent;
                            var outward = new Vector3(-MathF.Cos(a), 0f,
                                -MathF.Sin(a) * SkinnedModelRenderer.DepthScale);
                            // The tangent is flipped when needed so every sprite's face normal
                            // points away from the centre.
                            if (Vector3.Dot(Vector3.Cross(right, up), outward) < 0f)
                                right = -right;
                        }

                        _quadVertices[0] = new VertexPositionTexture(centre - right * quadHalf + up * quadHalf, new Vector2(u0, v0));
                        _quadVertices[1] = new VertexPositionTexture(centre + right * quadHalf + up * quadHalf, new Vector2(u1, v0));
                        _quadVertices[2] = new VertexPositionTexture(centre - right * quadHalf - up * quadHalf, new Vector2(u0, v1));
                        _quadVertices[3] = new VertexPositionTexture(centre + right * quadHalf - up * quadHalf, new Vector2(u1, v1));

                        foreach (var pass in fx.CurrentTechnique.Passes)
                        {
                            pass.Apply();
                            _graphicsDevice.DrawUserIndexedPrimitives(
                                PrimitiveType.TriangleList, _quadVertices, 0, 4, QuadIndices, 0, 2);
                        }
                    }
                }
            }

            // Device state is restored only when this pass changed it.
            if (fx != null)
            {
                fx.World = Matrix.Identity;
                fx.DiffuseColor = Vector3.One;
                fx.Alpha = 1f;
                _graphicsDevice.BlendState = prevBlend;
                _graphicsDevice.DepthStencilState = prevDepth;
                _graphicsDevice.RasterizerState = prevRaster;
                _graphicsDevice.SamplerStates[0] = prevSampler;
            }
        }

        /// <summary>
        /// Interpolates an orbit-shaped layer's alpha (e.g. a swallow vortex fading
        /// in or out) over the layer's own lifetime: Config.LayerDuration when set,
        /// else the remaining effect time.
        /// </summary>
        private static float OrbitLayerAlpha(CompositeLayerConfig cfg, ActiveEffect effect, float elapsed)
        {
            // Fully opaque start and end skip the interpolation.
            if (cfg.AlphaStart >= 1f && cfg.AlphaEnd >= 1f) return 1f;
            float d = cfg.LayerDuration > 0f
                ? cfg.LayerDuration
                : Math.Max(0.05f, effect.Resources.Config.Duration - cfg.StartDelay);
            float prog = MathHelper.Clamp(elapsed / d, 0f, 1f);
            return MathHelper.Lerp(cfg.AlphaStart, cfg.AlphaEnd, prog);
        }

        /// <summary>
        /// Builds the cached unit-sized primitive meshes (UV (0,0) at the top-left so a
        /// spritesheet frame maps onto them). Scaled per-layer at draw time.
        /// </summary>
        private void EnsurePrimitiveMeshes()
        {
            if (_sphereVerts != null) return;

            // 12 stacks by 16 slices, with a duplicated seam column, gives 13 x 17 = 221 vertices,
            // well within short index range.
            const int stacks = 12, slices = 16;

            // UV sphere: u runs 0..1 around the equator, v 0..1 pole to pole.
            var sv = new List<VertexPositionTexture>();
            for (int i = 0; i <= stacks; i++)
            {
                float theta = MathF.PI * i / stacks;
                for (int j = 0; j <= slices; j++)
                {
                    float phi = MathHelper.TwoPi * j / slices;
                    var pos = new Vector3(
                        MathF.Sin(theta) * MathF.Cos(phi),
                        MathF.Cos(theta),
                        MathF.Sin(theta) * MathF.Sin(phi));
                    sv.Add(new VertexPositionTexture(pos, new Vector2((float)j / slices, (float)i / stacks)));
                }
            }
            var si = new List<short>();
            int row = slices + 1;
            for (int i = 0; i < stacks; i++)
            {
                for (int j = 0; j < slices; j++)
                {
                    // Each grid cell becomes two triangles between row i (a) and row i+1 (b).
                    short a = (short)(i * row + j), b = (short)(a + row);
                    si.AddRange(new short[] { a, b, (short)(a + 1), (short)(a + 1), b, (short)(b + 1) });
                }
            }
            _sphereVerts = sv.ToArray();
            _sphereIndices = si.ToArray();

            // Ground plane: 2 x 2 units in X/Z (scaled by the layer), flat on y = 0.
            _planeVerts = new[]
            {
                new VertexPositionTexture(new Vector3(-1, 0, -1), new Vector2(0, 0)),
                new VertexPositionTexture(new Vector3( 1, 0, -1), new Vector2(1, 0)),
                new VertexPositionTexture(new Vector3(-1, 0,  1), new Vector2(0, 1)),
                new VertexPositionTexture(new Vector3( 1, 0,  1), new Vector2(1, 1)),
            };
            _planeIndices = new short[] { 0, 1, 2, 2, 1, 3 };

            // Emissive cone: a widening funnel from the entity's feet (y=0) up to a
            // radius-1 ring at y = 1; the layer scales it by Size (radius) and Length (height).
            var cv = new List<VertexPositionTexture>();
            var ci = new List<short>();
            const int coneSegments = 24;
            for (int i = 0; i <= coneSegments; i++)
            {
                float phi = MathHelper.TwoPi * i / coneSegments;
                float u = (float)i / coneSegments;
                cv.Add(new VertexPositionTexture(Vector3.Zero, new Vector2(u, 1f)));                       // apex v=1 (bottom)
                cv.Add(new VertexPositionTexture(new Vector3(MathF.Cos(phi), 1f, MathF.Sin(phi)), new Vector2(u, 0f))); // base ring v=0 (top)
            }
            for (int i = 0; i < coneSegments; i++)
            {
                short bottomA = (short)(i * 2), topA = (short)(i * 2 + 1);
                short bottomB = (short)((i + 1) * 2), topB = (short)((i + 1) * 2 + 1);
                ci.AddRange(new short[] { bottomA, topA, topB, bottomA, topB, bottomB });
            }
            _coneVerts = cv.ToArray();
            _coneIndices = ci.ToArray();

            // Emissive cylinder: an open tube of radius 1 from y=0 to y=1,
            // so it reads as a solid vortex column rather than a funnel.
            var cyv = new List<VertexPositionTexture>();
            var cyi = new List<short>();
            for (int i = 0; i <= coneSegments; i++)
            {
                float phi = MathHelper.TwoPi * i / coneSegments;
                float u = (float)i / coneSegments;
                Vector3 ring = new Vector3(MathF.Cos(phi), 0f, MathF.Sin(phi));
                cyv.Add(new VertexPositionTexture(ring, new Vector2(u, 1f)));           // base ring v=1 (bottom, y=0)
                cyv.Add(new VertexPositionTexture(ring + Vector3.Up, new Vector2(u, 0f))); // top ring v=0 (y=1)
            }
            for (int i = 0; i < coneSegments; i++)
            {
                short ba = (short)(i * 2), ta = (short)(i * 2 + 1);
                short bb = (short)((i + 1) * 2), tb = (short)((i + 1) * 2 + 1);
                cyi.AddRange(new short[] { ba, ta, tb, ba, tb, bb });
            }
            _cylinderVerts = cyv.ToArray();
            _cylinderIndices = cyi.ToArray();
        }

        // Deterministic 0..1 hash for cluster sub-sprite offsets (no Random allocation).
        private static float Hash01(int i, int salt)
        {
            // Sine-based hash: the same index and salt always give the same value in [0, 1), so
            // sub-sprite layout stays fixed from frame to frame.
            float v = MathF.Sin(i * 12.9898f + salt * 78.233f) * 43758.5453f;
            return v - MathF.Floor(v);
        }

        /// <summary>
        /// Draws a Cluster3D layer: `count` sub-sprites scattered around the entity,
        /// each on its own staggered, recurring cycle — the classic TwoStatJumpEffect
        /// footwork bursts (client5 DigitalImage case 11).
        /// Shape="sphere" stamps spinning 3D spheres; otherwise camera-facing quads.
        /// </summary>
        private void DrawCluster3DLayer(BasicEffect fx, CompositeLayerConfig cfg, ActiveEffect effect,
            float elapsed, float scale, Vector2 worldPx, float heightPx, bool additive,
            Vector3 camRight, Vector3 camUp)
        {
            EnsurePrimitiveMeshes();
            bool sphere = string.Equals(cfg.Shape, "sphere", StringComparison.OrdinalIgnoreCase);
            bool effectLoops = effect.Resources.Config.LoopCount == 0;
            float inst = Math.Max(0.05f, cfg.InstanceDuration);
            int count = Math.Max(1, cfg.Count);

            for (int s = 0; s < count; s++)
            {
                // Sub-sprite s spawns after s times Stagger, plus up to half a Stagger of jitter;
                // with Stagger 0.06 the third sprite (s=2) starts between 0.12 and 0.15 s.
                float delay = s * cfg.Stagger + Hash01(s, 7) * cfg.Stagger * 0.5f;
                float t = elapsed - delay;
                if (t < 0f) continue;                       // not yet spawned
                float prog = t / inst;
                // Infinite effects wrap each sub-sprite's life so it repeats; finite effects hide
                // it once its life has passed.
                if (effectLoops) prog -= MathF.Floor(prog); // recurring footwork loop
                else if (prog > 1f) continue;               // finished
                float tl = prog * inst;

                // Scatter position: a thin ring band or a uniform disc
                float ang = Hash01(s, 1) * MathHelper.TwoPi;
                float baseR = (string.Equals(cfg.SpreadShape, "ring", StringComparison.OrdinalIgnoreCase)
                    ? (0.92f + 0.08f * Hash01(s, 2))                                                  // ring band
                    : MathF.Sqrt(Hash01(s, 2))) * cfg.SpreadRadius * scale;
                float sx = worldPx.X + MathF.Cos(ang) * baseR;
                float sy = worldPx.Y + MathF.Sin(ang) * baseR * 0.5f;

                float hover = cfg.Height * scale + heightPx + Hash01(s, 3) * cfg.SpreadHeight * scale;
                float sz = hover + cfg.RiseSpeed * tl * scale + 0.5f * cfg.GravityY * tl * tl * scale;
                sz = Math.Max(2f * scale, sz);
                if (cfg.DriftAmp > 0f)
                    sx += MathF.Sin(tl * cfg.DriftFreq * MathHelper.TwoPi + Hash01(s, 4) * 6.28f) * cfg.DriftAmp * scale;

                var pos = new Vector3(-sx, sz, -sy * SkinnedModelRenderer.DepthScale);

                float easeP = string.Equals(cfg.Easing, "linear", StringComparison.OrdinalIgnoreCase)
                    ? prog : 1f - (1f - prog) * (1f - prog);            // easeOut
                float size = MathHelper.Lerp(cfg.SizeStart, cfg.SizeEnd, easeP)
                             * scale * (0.8f + 0.4f * Hash01(s, 5));    // ±20% per-instance variance
                // fade in over the first 15%, out over the whole life (client5 case 11)
                float alpha = MathHelper.Lerp(cfg.AlphaStart, cfg.AlphaEnd, prog)
                              * Math.Min(1f, prog / 0.15f);
                // Sprites that are too small or nearly invisible are skipped to save draw calls.
                if (size <= 0.5f || alpha <= 0.004f) continue;

                fx.DiffuseColor = additive ? new Vector3(alpha) : Vector3.One;
                // Additive keeps alpha at 1 and fades through colour; other blends fade through
                // alpha.
                fx.Alpha = additive ? 1f : alpha;

                if (sphere)
                {
                    // 3D sphere sprite, spinning (SpinRpm) around its vertical axis
                    float spin = tl * (cfg.SpinRpm / 60f) * MathHelper.TwoPi + Hash01(s, 6) * 6.28f;
                    fx.World = Matrix.CreateScale(size)
                             * Matrix.CreateRotationY(spin)
                             * Matrix.CreateTranslation(pos);
                    foreach (var pass in fx.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        _graphicsDevice.DrawUserIndexedPrimitives(
                            PrimitiveType.TriangleList, _sphereVerts, 0, _sphereVerts.Length,
                            _sphereIndices, 0, _sphereIndices.Length / 3);
                    }
                }
                else
                {
                    // Camera-facing billboard quad, spinning in-plane (SpinRpm)
                    float spin = tl * (cfg.SpinRpm / 60f) * MathHelper.TwoPi + Hash01(s, 6) * 6.28f;
                    float cs = MathF.Cos(spin), sn = MathF.Sin(spin);
                    var right = camRight * cs + camUp * sn;
                    var up = camUp * cs - camRight * sn;

                    float h = size * 0.5f;
                    _quadVertices[0] = new VertexPositionTexture(pos - right * h + up * h, new Vector2(0, 0));
                    _quadVertices[1] = new VertexPositionTexture(pos + right * h + up * h, new Vector2(1, 0));
                    _quadVertices[2] = new VertexPositionTexture(pos - right * h - up * h, new Vector2(0, 1));
                    _quadVertices[3] = new VertexPositionTexture(pos + right * h - up * h, new Vector2(1, 1));
                    fx.World = Matrix.Identity;
                    foreach (var pass in fx.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        _graphicsDevice.DrawUserIndexedPrimitives(
                            PrimitiveType.TriangleList, _quadVertices, 0, 4, QuadIndices, 0, 2);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a Helix3D layer (coord_helix, DigitalImage case 5): `count` particles
        /// spawn at the bottom of a `length`-tall column and climb along a widening/
        /// narrowing spiral, fading in and out by the flow phase, so sustained casting
        /// reads as a funnel of energy rotating upward (the classic character-selection
        /// prayer / casting column).
        /// </summary>
        private void DrawHelix3DLayer(BasicEffect fx, CompositeLayerConfig cfg, ActiveEffect effect,
            float elapsed, float scale, Vector2 worldPx, float heightPx, bool additive,
            Vector3 camRight, Vector3 camUp)
        {
            int count = Math.Max(1, cfg.Count);
            float period = Math.Max(0.1f, cfg.FlowPeriod);
            float alpha = OrbitLayerAlpha(cfg, effect, elapsed);
            if (alpha <= 0.004f) return;

            float ang = elapsed * (cfg.Rpm / 60f) * MathHelper.TwoPi;
            float rEnd = cfg.RadiusEnd >= 0f ? cfg.RadiusEnd : cfg.Radius;

            for (int s = 0; s < count; s++)
            {
                // Each particle flows bottom -> top once per period
                float f = (float)s / count + elapsed / period;
                f -= MathF.Floor(f);

                float a = ang + f * cfg.Turns * MathHelper.TwoPi + Hash01(s, 11) * 0.35f;
                float rr = MathHelper.Lerp(cfg.Radius, rEnd, f) * scale;
                float sx = worldPx.X + MathF.Cos(a) * rr;
                float sy = worldPx.Y + MathF.Sin(a) * rr * 0.5f;
                float sz = cfg.Height * scale + heightPx + f * cfg.Length * scale;

                var pos = new Vector3(-sx, sz, -sy * SkinnedModelRenderer.DepthScale);

                // fade in over the first 12%, out over the final 20% of the flow
                float a01 = Math.Min(1f, f / 0.12f) * Math.Min(1f, (1f - f) / 0.20f);
                float ap = alpha * a01;
                float size = MathHelper.Lerp(cfg.SizeStart, cfg.SizeEnd, f) * scale
                             * (0.85f + 0.3f * Hash01(s, 12));
                if (size <= 0.5f || ap <= 0.004f) continue;

                fx.DiffuseColor = additive ? new Vector3(ap) : Vector3.One;
                fx.Alpha = additive ? 1f : ap;
                fx.World = Matrix.Identity;

                float h = size * 0.5f;
                _quadVertices[0] = new VertexPositionTexture(pos - camRight * h + camUp * h, new Vector2(0, 0));
                _quadVertices[1] = new VertexPositionTexture(pos + camRight * h + camUp * h, new Vector2(1, 0));
                _quadVertices[2] = new VertexPositionTexture(pos - camRight * h - camUp * h, new Vector2(0, 1));
                _quadVertices[3] = new VertexPositionTexture(pos + camRight * h - camUp * h, new Vector2(1, 1));
                foreach (var pass in fx.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _graphicsDevice.DrawUserIndexedPrimitives(
                        PrimitiveType.TriangleList, _quadVertices, 0, 4, QuadIndices, 0, 2);
                }
            }
        }

        private void DrawPrimitive3DLayer(BasicEffect fx, CompositeLayerType type, CompositeLayerConfig cfg,
            ActiveEffect effect, float elapsed, float scale, Vector2 worldPx, float heightPx, bool additive)
        {
            EnsurePrimitiveMeshes();
            float d = cfg.LayerDuration > 0f
                ? cfg.LayerDuration
                : Math.Max(0.05f, effect.Resources.Config.Duration - cfg.StartDelay);
            float p = MathHelper.Clamp(elapsed / d, 0f, 1f);
            float easeP = string.Equals(cfg.Easing, "linear", StringComparison.OrdinalIgnoreCase)
                ? p
                : 1f - (1f - p) * (1f - p); // easeOut
            float size = MathHelper.Lerp(cfg.SizeStart, cfg.SizeEnd, easeP) * scale;
            float alpha = MathHelper.Lerp(cfg.AlphaStart, cfg.AlphaEnd, p);
            if (size <= 0.5f || alpha <= 0.004f) return;

            float spin = elapsed * (cfg.SpinRpm / 60f) * MathHelper.TwoPi;
            var pos = new Vector3(-worldPx.X, cfg.Height * scale + heightPx, -worldPx.Y * SkinnedModelRenderer.DepthScale);
            Matrix world;
            if (type == CompositeLayerType.Plane3D)
            {
                // Plane is scaled by half DepthScale in Z so the 2x2 unit quad squashes to the
                // isometric ground ellipse.
                world = Matrix.CreateRotationY(spin)
                      * Matrix.CreateScale(size, 1f, size * 0.5f * SkinnedModelRenderer.DepthScale)
                      * Matrix.CreateTranslation(pos);
            }
            else if (type == CompositeLayerType.Cone3D)
            {
                // Radius 1 / height 1 → scale by (Size, Length); height rises from the feet
                world = Matrix.CreateRotationY(spin)
                      * Matrix.CreateScale(size, cfg.Length * scale, size)
                      * Matrix.CreateTranslation(pos);
            }
            else
            {
                world = Matrix.CreateScale(size)
                      * Matrix.CreateRotationY(spin)
                      * Matrix.CreateTranslation(pos + new Vector3(0f, size * 0.4f, 0f));
            }
            fx.World = world;
            fx.DiffuseColor = additive ? new Vector3(alpha) : Vector3.One;
            fx.Alpha = additive ? 1f : alpha;

            // A TopScale of 0.5 or more swaps the cone mesh for the cylinder mesh.
            bool cyl = type == CompositeLayerType.Cone3D && cfg.TopScale >= 0.5f;
            var verts = type == CompositeLayerType.Sphere3D ? _sphereVerts
                      : type == CompositeLayerType.Cone3D ? (cyl ? _cylinderVerts : _coneVerts)
                      : _planeVerts;
            var inds = type == CompositeLayerType.Sphere3D ? _sphereIndices
                     : type == CompositeLayerType.Cone3D ? (cyl ? _cylinderIndices : _coneIndices)
                     : _planeIndices;
            foreach (var pass in fx.CurrentTechnique.Passes)
            {
                pass.Apply();
                _graphicsDevice.DrawUserIndexedPrimitives(
                    PrimitiveType.TriangleList, verts, 0, verts.Length, inds, 0, inds.Length / 3);
            }
        }

        /// <summary>
        /// Draws one render layer for every active effect; Behind and Entity layers skip effects
        /// whose InterleaveStamp matches the current frame stamp, because the sort pass already
        /// drew them inline. The stamp must be above zero so a system that never called
        /// BeginInterleavedFrame still draws everything here.
        /// </summary>
        private void DrawLayerInternal(MapRenderer mapRenderer, float modelScale, RenderLayerType layer, bool skipAboveTint, bool onlyAboveTint = false, Func<Vector2, Vector2> worldToScreenOverride = null)
        {
            if (_activeEffects.Count == 0 || _spriteBatch == null) return;

            foreach (var effect in _activeEffects)
            {
                if (effect.IsFinished) continue;
                // Skip effects that were already drawn inline during the combined
                // sort + scoot pass this frame.
                if ((layer == RenderLayerType.Behind || layer == RenderLayerType.Entity)
                    && effect.InterleaveStamp == _interleaveStamp
                    && _interleaveStamp > 0)
                {
                    continue;
                }

                DrawOneEffectForLayer(effect, layer, mapRenderer, skipAboveTint, onlyAboveTint, worldToScreenOverride);
            }
        }

        /// <summary>
        /// Helper that replicates the DrawLayerInternal loop body for a single
        /// specific effect. Used both by the legacy layer path and by the
        /// interleaved sort+scoot path.
        /// </summary>
        private void DrawOneEffectForLayer(ActiveEffect effect, RenderLayerType layer,
            MapRenderer mapRenderer, bool skipAboveTint, bool onlyAboveTint,
            Func<Vector2, Vector2> worldToScreenOverride)
        {
            var projectWorldPoint = worldToScreenOverride ?? mapRenderer.WorldToScreen;
            // An override projection uses plain Zoom; the map's own projection uses EffectiveZoom.
            float projectionZoom = worldToScreenOverride != null
                ? mapRenderer.Zoom
                : mapRenderer.EffectiveZoom;
            var resources = effect.Resources;
            var config = resources.Config;
            var effectType = config.GetEffectType();

            // When drawing Above layer, skip effects with DrawAboveTint (they go after the tint overlay)
            if (skipAboveTint && config.DrawAboveTint) return;
            // When drawing tint-above pass, only draw those effects
            if (onlyAboveTint && !config.DrawAboveTint) return;

            // Composite effects handle per-sublayer layer checks in DrawCompositeEffect
            if (effectType == EffectType.Composite)
            {
                DrawCompositeEffect(effect, layer, mapRenderer, skipAboveTint, onlyAboveTint, worldToScreenOverride);
                return;
            }

            // Check if this effect's layer matches the requested layer
            if (config.GetRenderLayer() != layer) return;
            
            // Get world position for entity-attached effects — use visual (interpolated) positions
            Vector2 screenPos;
            float visualX = 0, visualY = 0;
            if (effect.EntityUID != 0)
            {
                if (!TryGetEntityPosition(effect.EntityUID, out visualX, out visualY, out float jumpHeightOffset)) return;

                var worldPos = mapRenderer.EntityToWorld(visualX, visualY);
                screenPos = projectWorldPoint(worldPos);

                // Jump effect: shift effect Y by jump height to match model visual position.
                // Model draws at +jumpHeight*32 world Y, so effects must do the same.
                if (jumpHeightOffset > 0)
                {
                    screenPos += ProjectEntityHeightOffset(
                        jumpHeightOffset,
                        projectionZoom,
                        _modelRenderer?.View);
                }
            }
            else
            {
                visualX = effect.WorldX;
                visualY = effect.WorldY;
                var worldPos = mapRenderer.EntityToWorld(effect.WorldX, effect.WorldY);
                worldPos.X += effect.PixelOffsetX;
                worldPos.Y += effect.PixelOffsetY;
                screenPos = projectWorldPoint(worldPos);
            }
            
            // Apply general offset for non-positioned effects.
            if (!effect.HasPixelOffset)
            {
                screenPos += config.Offset.ToVector2();
            }

            switch (effectType)
            {
                case EffectType.SpriteSheet:
                    DrawSpriteSheetWithPerspective(effect, screenPos, config, mapRenderer, projectionZoom);
                    break;
                case EffectType.AnimatedImage:
                    DrawAnimatedImage(effect, screenPos, config, mapRenderer, projectionZoom);
                    break;
                case EffectType.Particle:
                    DrawParticleEffect(effect, screenPos, config, mapRenderer, visualX, visualY, projectionZoom);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Draws a composite effect with all its layers in dependency order
        /// </summary>
        private void DrawCompositeEffect(ActiveEffect effect, RenderLayerType targetLayer, MapRenderer mapRenderer,
            bool skipAboveTint = false, bool onlyAboveTint = false,
            Func<Vector2, Vector2> worldToScreenOverride = null)
        {
            var resources = effect.Resources;
            var config = resources.Config;

            if (skipAboveTint && config.DrawAboveTint) return;
            if (onlyAboveTint && !config.DrawAboveTint) return;

            if (effect.CompositeEmitters == null || _particleSystem == null) return;
            var projectWorldPoint = worldToScreenOverride ?? mapRenderer.WorldToScreen;

            // Get world position for entity-attached effects
            Vector2 screenPos;
            float visualX = 0, visualY = 0;
            if (effect.EntityUID != 0)
            {
                if (!TryGetEntityPosition(effect.EntityUID, out visualX, out visualY, out float jumpHeightOffset)) return;

                var worldPos = mapRenderer.EntityToWorld(visualX, visualY);
                screenPos = projectWorldPoint(worldPos);
                // Jump effect: match model visual shift
                if (jumpHeightOffset > 0)
                {
                    float zoom = worldToScreenOverride != null ? mapRenderer.Zoom : mapRenderer.EffectiveZoom;
                    screenPos += ProjectEntityHeightOffset(
                        jumpHeightOffset,
                        zoom,
                        _modelRenderer?.View);
                }
            }
            else
            {
                visualX = effect.WorldX;
                visualY = effect.WorldY;
                var worldPos = mapRenderer.EntityToWorld(effect.WorldX, effect.WorldY);
                worldPos.X += effect.PixelOffsetX;
                worldPos.Y += effect.PixelOffsetY;
                screenPos = projectWorldPoint(worldPos);
            }

            // Apply effect-level offset
            screenPos += resources.Config.Offset.ToVector2();

            // Draw each layer that belongs to this render layer
            foreach (var layer in effect.CompositeEmitters)
            {
                if (!layer.HasStarted) continue;

                var layerConfig = layer.LayerConfig.Config;
                if (layerConfig.GetRenderLayer() != targetLayer) continue;

                var layerType = layerConfig.GetLayerType();
                // 3D layers draw later from Draw3DLayers as depth-tested geometry
                if (layerType is CompositeLayerType.Orbit3D or CompositeLayerType.Cluster3D
                    or CompositeLayerType.Sphere3D or CompositeLayerType.Plane3D
                    or CompositeLayerType.Cone3D or CompositeLayerType.Helix3D) continue;

                // Layer offsets scale with InstanceScale so a shrunken instance keeps its layout
                // in proportion.
                var layerPos = screenPos + layerConfig.Offset.ToVector2() * effect.InstanceScale;
                bool groundPerspective = layerConfig.GetPerspective() == PerspectiveType.Ground;
                float zoom = worldToScreenOverride != null
                    ? mapRenderer.Zoom
                    : mapRenderer.EffectiveZoom;
                float finalScale = effect.Resources.Config.Scale * layerConfig.Scale * effect.InstanceScale;

                if (layer.LayerConfig.Texture != null)
                {
                    DrawCompositeSheetLayer(effect, layer.LayerConfig, layerPos, finalScale, zoom, groundPerspective);
                }
                else if (layer.Emitter != null)
                {
                    layer.Emitter.Position = layerPos;
                    _particleSystem.DrawEmitterAt(layer.Emitter, layerPos, layer.LayerConfig.BlendState, zoom, groundPerspective, finalScale);
                }
            }
        }

        /// <summary>
        /// Image frame for one composite layer, on the layer-local looping
        /// timeline that starts at the layer's start delay.
        /// </summary>
        private static int GetCompositeLayerFrame(ActiveEffect effect, LoadedCompositeLayer layer)
        {
            var config = layer.Config;
            int sequenceLength = Math.Max(1, config.GetSequenceLength());
            float duration = Math.Max(0.05f, effect.Resources.Config.Duration);
            // Layer frames count from the layer's own start delay, not from when the effect
            // spawned.
            int frame = (int)(Math.Max(0f, effect.ElapsedTime - config.StartDelay) / (duration / sequenceLength)) % sequenceLength;
            return config.GetSheetFrame(frame);
        }

        /// <summary>
        /// Draws a sprite-sheet layer of a composite effect, cross-fading
        /// adjacent frames when FrameBlend is enabled.
        /// </summary>
        private void DrawCompositeSheetLayer(ActiveEffect effect, LoadedCompositeLayer layer, Vector2 screenPos, float finalScale, float zoom, bool groundPerspective)
        {
            if (_spriteBatch == null || layer.Texture == null) return;

            var config = layer.Config;
            float duration = Math.Max(0.05f, effect.Resources.Config.Duration);
            float layerElapsed = Math.Max(0f, effect.ElapsedTime - config.StartDelay);
            bool loops = effect.Resources.Config.LoopCount == 0;
            // Frames are picked from elapsed time, not CurrentFrame, which Update only sets for
            // SpriteSheet effects.
            var (from, to, blend) = GetBlendedStep(layerElapsed, duration, config.GetSequenceLength(), loops);
            int columns = Math.Max(1, config.Columns);
            var sourceRect = SheetSourceRect(config.GetSheetFrame(from), columns,
                config.FrameWidth, config.FrameHeight);
            var origin = new Vector2(config.FrameWidth / 2f, config.FrameHeight / 2f);
            float scale = finalScale * zoom;

            bool frameBlend = config.FrameBlend && to != from && blend > 0.01f;
            bool additive = layer.BlendState == BlendState.Additive;
            Rectangle? topSource = frameBlend ? SheetSourceRect(
                config.GetSheetFrame(to), columns, config.FrameWidth, config.FrameHeight) : null;
            // For additive blending the two frames split the brightness 1-blend and blend, so the
            // total stays constant. For alpha blending the base stays opaque and the next frame
            // fades in over it.
            Color baseColor = frameBlend && additive ? Color.White * (1f - blend) : Color.White;
            Color topColor = additive ? Color.White * blend : new Color((byte)255, (byte)255, (byte)255, (byte)(blend * 255f));

            if (groundPerspective)
            {
                DrawGroundSprite(layer.Texture, screenPos, sourceRect, origin, scale, config.Rotation.ToVector3(), layer.BlendState, baseColor);
                if (topSource.HasValue)
                    DrawGroundSprite(layer.Texture, screenPos, topSource, origin, scale,
                        config.Rotation.ToVector3(), layer.BlendState, topColor);
            }
            else
            {
                _spriteBatch.Begin(
                    sortMode: SpriteSortMode.Deferred,
                    blendState: layer.BlendState,
                    samplerState: SamplerState.LinearClamp,
                    depthStencilState: null,
                    rasterizerState: null
                );
                _spriteBatch.Draw(layer.Texture, screenPos, sourceRect, baseColor, 0, origin, scale, SpriteEffects.None, 0);
                if (topSource.HasValue)
                    _spriteBatch.Draw(layer.Texture, screenPos, topSource.Value, topColor, 0, origin, scale, SpriteEffects.None, 0);
                _spriteBatch.End();
            }
        }

        /// <summary>
        /// Interpolates one timeline across a sprite-sheet sequence, without
        /// relying on the effect's stale CurrentFrame value.
        /// </summary>
        private static (int From, int To, float T) GetBlendedStep(float elapsed, float duration, int sequenceLength, bool loops)
        {
            sequenceLength = Math.Max(1, sequenceLength);
            float stepDuration = Math.Max(0.0001f, duration / sequenceLength);
            float timeline = elapsed / stepDuration;
            int from = (int)timeline % sequenceLength;
            float t = timeline - (int)timeline;
            int to = from + 1;
            // On the last step, a looping effect blends toward frame 0; a non-looping one holds on
            // the last frame.
            if (to >= sequenceLength) to = loops ? 0 : from;
            return (from, to, t);
        }

        private static Rectangle SheetSourceRect(int sheetFrame, int columns, int frameWidth, int frameHeight)
        {
            return new Rectangle(
                sheetFrame % Math.Max(1, columns) * frameWidth,
                sheetFrame / Math.Max(1, columns) * frameHeight,
                frameWidth,
                frameHeight);
        }

        private void DrawSpriteSheetWithPerspective(ActiveEffect effect, Vector2 screenPos, EffectConfig config, MapRenderer mapRenderer, float zoom)
        {
            var texture = effect.Resources.MainTexture;
            if (texture == null || _spriteBatch == null) return;

            var (from, to, blend) = GetBlendedStep(
                effect.ElapsedTime,
                config.Duration,
                config.GetSequenceLength(),
                config.LoopCount == 0);
            var sourceRect = SheetSourceRect(config.GetSheetFrame(from), config.Columns,
                config.FrameWidth, config.FrameHeight);
            
            Vector2 origin;
            // For offset-spawned effects, a non-zero config.Offset serves as the sprite's pivot
            // point rather than a screen shift.
            if (effect.HasPixelOffset && (config.Offset.X != 0 || config.Offset.Y != 0))
            {
                origin = config.Offset.ToVector2();
            }
            else
            {
                // Default: center origin for ground effects like pillars, portals
                origin = new Vector2(config.FrameWidth / 2f, config.FrameHeight / 2f);
            }
            float finalScale = config.Scale * effect.InstanceScale * zoom;

            bool frameBlend = config.FrameBlend && to != from && blend > 0.01f;
            bool additive = effect.Resources.BlendState == BlendState.Additive;
            Rectangle? topSource = frameBlend ? SheetSourceRect(
                config.GetSheetFrame(to), config.Columns, config.FrameWidth, config.FrameHeight) : null;
            Color baseColor = frameBlend && additive ? Color.White * (1f - blend) : Color.White;
            Color topColor = additive ? Color.White * blend : new Color((byte)255, (byte)255, (byte)255, (byte)(blend * 255f));

            if (config.GetPerspective() == PerspectiveType.Ground)
            {
                DrawGroundSprite(texture, screenPos, sourceRect, origin, finalScale, config.Rotation.ToVector3(), effect.Resources.BlendState, baseColor);
                if (topSource.HasValue)
                    DrawGroundSprite(texture, screenPos, topSource, origin, finalScale,
                        config.Rotation.ToVector3(), effect.Resources.BlendState, topColor);
            }
            else
            {
                _spriteBatch.Begin(
                    sortMode: SpriteSortMode.Deferred,
                    blendState: effect.Resources.BlendState,
                    samplerState: SamplerState.LinearClamp,
                    depthStencilState: null,
                    rasterizerState: null
                );
                _spriteBatch.Draw(texture, screenPos, sourceRect, baseColor, 0, origin, finalScale, SpriteEffects.None, 0);
                if (topSource.HasValue)
                    _spriteBatch.Draw(texture, screenPos, topSource.Value, topColor, 0, origin, finalScale, SpriteEffects.None, 0);
                _spriteBatch.End();
            }
        }

        private void DrawParticleEffect(ActiveEffect effect, Vector2 screenPos, EffectConfig config, MapRenderer mapRenderer, float visualX, float visualY, float zoom)
        {
            if (effect.ParticleEmitter == null || _particleSystem == null) return;

            // Calculate position offset if needed
            var emitterPos = screenPos;
            if (effect.HasPixelOffset && (config.Offset.X != 0 || config.Offset.Y != 0))
            {
                // Cancels the config offset that DrawOneEffectForLayer did not add for
                // pixel-offset effects, scaled to screen size.
                emitterPos -= config.Offset.ToVector2() * effect.InstanceScale * zoom;
            }

            // Update emitter position
            effect.ParticleEmitter.Position = emitterPos;

            // Check perspective setting
            bool groundPerspective = config.GetPerspective() == PerspectiveType.Ground;
            float finalScale = config.Scale * effect.InstanceScale;

            // Get the effect's blend state
            var blendState = effect.Resources.BlendState;

            // Draw the particle emitter
            _particleSystem.DrawEmitterAt(effect.ParticleEmitter, emitterPos, blendState, zoom, groundPerspective, finalScale);
        }
        
        private void DrawAnimatedImage(ActiveEffect effect, Vector2 screenPos, EffectConfig config, MapRenderer mapRenderer, float zoom)
        {
            var frames = effect.Resources.AnimatedFrames;
            if (frames == null || frames.Count == 0 || _spriteBatch == null) 
            {
                LogFile.Write($"[ModernEffectSystem] DrawAnimatedImage skipped: frames={frames?.Count ?? 0}, spriteBatch={_spriteBatch != null}");
                return;
            }
            
            // Calculate which frame to show based on elapsed time and frame delays
            float elapsed = effect.ElapsedTime * config.SpeedScale;
            int frameIndex = 0;
            
            if (effect.Resources.FrameDelays != null && effect.Resources.FrameDelays.Count > 0)
            {
                // Use per-frame delays from WebP
                float totalDelay = 0;
                foreach (var delay in effect.Resources.FrameDelays)
                    totalDelay += delay;
                
                // Wraps elapsed time into one full cycle of the frame delays; with delays 0.1, 0.1
                // and 0.2, time 0.5 maps to 0.1, which is frame 1.
                if (totalDelay > 0)
                    elapsed = elapsed % totalDelay;
                
                float accumulated = 0;
                for (int i = 0; i < effect.Resources.FrameDelays.Count; i++)
                {
                    accumulated += effect.Resources.FrameDelays[i];
                    if (elapsed < accumulated)
                    {
                        frameIndex = i;
                        break;
                    }
                    // Holds the last frame when elapsed reaches the total delay.
                    frameIndex = i;
                }
            }
            else
            {
                // Use uniform frame timing
                float frameDuration = config.Duration / frames.Count;
                frameIndex = (int)(elapsed / frameDuration) % frames.Count;
            }
            
            var texture = frames[Math.Min(frameIndex, frames.Count - 1)];
            
            // Only use config.Offset if origin was set in Spawn method
            // This preserves existing ground effects (pillars, portals) behavior
            Vector2 origin;
            if (effect.HasPixelOffset && (config.Offset.X != 0 || config.Offset.Y != 0))
            {
                origin = config.Offset.ToVector2();
            }
            else
            {
                // Default: center origin for ground effects like pillars, portals
                origin = new Vector2(texture.Width / 2f, texture.Height / 2f);
            }
            float finalScale = config.Scale * effect.InstanceScale * zoom;
            // Debug: log when animated effect draws (first frame of each effect)
            if (effect.ElapsedTime < 0.1f)
            {
                LogFile.WriteVerbose($"[ModernEffectSystem] Drawing AnimatedImage frame {frameIndex}/{frames.Count} at ({screenPos.X:F0},{screenPos.Y:F0}) scale={finalScale} tex={texture.Width}x{texture.Height}");
            }
            
            // Check perspective setting
            if (config.GetPerspective() == PerspectiveType.Ground)
            {
                DrawGroundSprite(texture, screenPos, null, origin, finalScale, config.Rotation.ToVector3(), effect.Resources.BlendState);
            }
            else
            {
                _spriteBatch.Begin(
                    sortMode: SpriteSortMode.Deferred,
                    blendState: effect.Resources.BlendState,
                    samplerState: SamplerState.PointClamp,
                    depthStencilState: null,
                    rasterizerState: null
                );

                _spriteBatch.Draw(texture, screenPos, null, Color.White, 0, origin, finalScale, SpriteEffects.None, 0);
                _spriteBatch.End();
            }
        }

        /// <summary>
        /// Draws a sprite with pseudo-3D isometric perspective.
        /// Uses theoretical inverse matrix approach: multiply by M^-1 where M is the
        /// isometric camera transformation (60° X rotation + isometric Y rotation + position).
        /// This inverse matrix pre-distorts the sprite so it appears correct after isometric projection.
        /// </summary>
        private void DrawGroundSprite(Texture2D texture, Vector2 screenPos, Rectangle? sourceRect, Vector2 origin, float scale, Vector3 rotationDegrees, BlendState blendState, Color? tint = null)
        {
            if (_spriteBatch == null) return;
            
            // Isometric camera rotation angles (X=60°, Y=30° in world space)
            float isoRotationX = MathHelper.ToRadians(-60f); // Positive = away from camera (Z- toward Z+)
            float isoRotationZ = MathHelper.ToRadians(rotationDegrees.Z); // User Z rotation (in-screen rotation)
            
            // Inverse transformation:
            // 1. Scale + user Z rotation (in sprite's local 2D space)
            // 2. Inverse X rotation (M^-1) - pre-distorts so isometric projection produces correct result
            // 3. Translate to screen position
            // Order: scale -> Z rotate -> inverse X rotate -> translate
            
            // Matrix composition: origin_translate * scale * rotateZ * rotateX_inverse * screen_translate
            Matrix transform = Matrix.CreateTranslation(-origin.X, -origin.Y, 0);           // Move pivot to origin
            transform *= Matrix.CreateScale(scale);                                          // Apply scale
            transform *= Matrix.CreateRotationZ(isoRotationZ);                               // Apply user Z rotation (in-screen)
            transform *= Matrix.CreateRotationX(isoRotationX);                               // Apply inverse X rotation
            transform *= Matrix.CreateTranslation(screenPos.X, screenPos.Y, 0);             // Move to screen position
            
            _spriteBatch.Begin(
                sortMode: SpriteSortMode.Deferred,
                blendState: blendState,
                samplerState: SamplerState.LinearClamp,
                depthStencilState: null,
                rasterizerState: null,
                effect: null,
                transformMatrix: transform
            );
            
            // Draw at origin since transform already handles all positioning
            _spriteBatch.Draw(texture, Vector2.Zero, sourceRect, tint ?? Color.White);
            _spriteBatch.End();
        }

        internal static Vector2 ProjectEntityHeightOffset(
            float jumpHeight,
            float zoom,
            Matrix? view)
        {
            // Keep the existing historical screen result while feeding its
            // height through the common engine view basis. Y-up maps to
            // negative screen Y without a GL Y negation.
            Vector3 engineOffset = new(
                0f,
                jumpHeight * 32f,
                0f);
            Vector3 screenOffset = Vector3.TransformNormal(
                engineOffset,
                view ?? Matrix.Identity);
            return new Vector2(
                screenOffset.X * zoom,
                -screenOffset.Y * zoom);
        }
        
        /// <summary>
        /// Try to get the visual (interpolated) position and jump height of an entity by UID.
        /// Returns false if entity doesn't exist.
        /// </summary>
        private bool TryGetEntityPosition(uint uid, out float visualX, out float visualY, out float jumpHeightOffset)
        {
            visualX = 0;
            visualY = 0;
            jumpHeightOffset = 0;

            // Before a world state is set, no entity can be found, so entity effects are skipped.
            if (_worldState == null) return false;

            // Check local player first
            if (_worldState.LocalPlayer?.UID == uid)
            {
                visualX = _worldState.LocalPlayer.VisualX;
                visualY = _worldState.LocalPlayer.VisualY;
                jumpHeightOffset = _worldState.LocalPlayer.JumpHeightOffset;
                return true;
            }

            // Check other players
            var player = _worldState.GetPlayer(uid);
            if (player != null)
            {
                visualX = player.VisualX;
                visualY = player.VisualY;
                jumpHeightOffset = player.JumpHeightOffset;
                return true;
            }

            // Check NPCs
            var npc = _worldState.GetNpc(uid);
            if (npc != null)
            {
                // NPCs carry no jump height, so the offset stays 0.
                visualX = npc.VisualX;
                visualY = npc.VisualY;
                return true;
            }

            return false;
        }

        private static bool IsSafeAssetName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (name.Length > 128) return false;
            if (name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0) return false;
            if (name.IndexOf(':') >= 0) return false;
            if (name.Contains("..")) return false;
            if (Path.IsPathRooted(name)) return false;
            // Rejects any name that could leave the effect folder: separators, drive markers,
            // '..', rooted paths and invalid file name characters.
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        private static bool IsSafeEffectName(string effectName)
        {
            // Effect names may not contain separators, ':' or '..', so Path.Combine stays inside
            // the modern effects folder. The ':' rule also keeps the request key split
            // unambiguous.
            return !string.IsNullOrEmpty(effectName)
                && effectName.IndexOfAny(new[] { '/', '\\', ':' }) < 0
                && !effectName.Contains("..");
        }

        /// <summary>
        /// Get a loaded effect from cache, requesting a background load if not already cached.
        /// Returns null until the effect has been loaded.
        /// </summary>
        private LoadedEffect GetOrLoadEffect(string effectName)
        {
            if (_effectCache.TryGetValue(effectName, out var cached))
                return cached;

            RequestModernEffect(effectName);
            return null;
        }

        private BlendState GetBlendState(string blendMode)
        {
            return blendMode?.ToLowerInvariant() switch
            {
                "additive" or "add" => BlendState.Additive,
                "multiply" => new BlendState
                {
                    ColorSourceBlend = Blend.DestinationColor,
                    ColorDestinationBlend = Blend.Zero,
                    AlphaSourceBlend = Blend.DestinationAlpha,
                    AlphaDestinationBlend = Blend.Zero
                },
                "screen" => new BlendState
                {
                    ColorSourceBlend = Blend.One,
                    ColorDestinationBlend = Blend.InverseSourceColor,
                    AlphaSourceBlend = Blend.One,
                    AlphaDestinationBlend = Blend.InverseSourceAlpha
                },
                "premultiplied" => BlendState.AlphaBlend,
                _ => BlendState.NonPremultiplied  // Default: Alpha
            };
        }
        
        /// <summary>
        /// Check if an entity with the given UID exists
        /// </summary>
        private bool EntityExists(WorldState worldState, uint uid)
        {
            // Checks the local player first, then other players, then NPCs.
            if (worldState.LocalPlayer?.UID == uid) return true;
            if (worldState.GetPlayer(uid) != null) return true;
            if (worldState.GetNpc(uid) != null) return true;
            return false;
        }
        
        /// <summary>
        /// Evicts a specific effect from the cache and re-discovers it.
        /// Call when an upscaled replacement has been installed.
        /// </summary>
        public bool EvictEffect(string effectName)
        {
            if (string.IsNullOrEmpty(effectName))
                return false;

            CancelPendingModernEffects(request => string.Equals(
                request.Name, effectName, StringComparison.OrdinalIgnoreCase));
            // An in-flight load for this name is abandoned, and anything it had partly uploaded is
            // disposed. The queue slot is released only if the task has completed.
            if (_effectLoads.Remove(effectName, out var abandoned))
            {
                DisposeLoadedEffect(abandoned.Loaded);
                if (abandoned.Task?.IsCompleted == true)
                    _effectPreparation?.Release(abandoned.Key, abandoned.Task);
            }
            bool wasLoaded = _effectCache.TryGetValue(effectName, out var loaded);
            
            // Remove any active effects using this cached texture before disposing it.
            // These effects are removed without firing OnComplete — callers are
            // responsible for cleaning up slave effects (e.g. status icons)
            // whose lifecycle is linked to the master effect.
            for (int i = _activeEffects.Count - 1; i >= 0; i--)
            {
                var active = _activeEffects[i];
                // Active instances are removed before the shared textures are disposed, so nothing
                // draws a disposed texture.
                if (loaded != null && active.Resources == loaded)
                {
                    if (active.ParticleEmitter != null)
                        _particleSystem?.RemoveEmitter(active.ParticleEmitter);
                    if (active.CompositeEmitters != null)
                    {
                        foreach (var comp in active.CompositeEmitters)
                        {
                            if (comp.Emitter != null)
                                _particleSystem?.RemoveEmitter(comp.Emitter);
                        }
                    }
                    _activeEffects.RemoveAt(i);
                }
            }
            
            if (wasLoaded)
            {
                DisposeLoadedEffect(loaded);
            }
            _effectCache.Remove(effectName);
            _warnedUnrenderable.Remove(effectName);
            
            // Re-discover available effects so the new folder is picked up
            if (System.IO.Directory.Exists(Path.Combine(_modernEffectsPath, effectName)) ||
                RenraDex.Core.Content.ContentFile.Exists(Path.Combine(_modernEffectsPath, effectName, "effect.json")))
            {
                _availableEffects.Add(effectName);
            }
            
            LogFile.Write($"[ModernEffectSystem] Evicted '{effectName}' (was loaded: {wasLoaded})");
            return wasLoaded;
        }

        /// <summary>
        /// Reload all effects
        /// </summary>
        public void Reload()
        {
            // Active effects are cleared before the cached resources they point to are disposed.
            ClearAllEffects();
            foreach (var effect in _effectCache.Values)
            {
                DisposeLoadedEffect(effect);
            }
            _effectCache.Clear();
            _warnedUnrenderable.Clear();
            DiscoverEffects();
        }
        
        /// <summary>
        /// Gets the count of active effects
        /// </summary>
        public int ActiveEffectCount => _activeEffects.Count + _pendingModernEffects.Count;
        
        /// <summary>
        /// Gets the count of active particle emitters
        /// </summary>
        public int ActiveParticleEmitterCount => _particleSystem?.ActiveEmitterCount ?? 0;
        
        /// <summary>
        /// Gets the total particle count across all emitters
        /// </summary>
        public int TotalParticleCount => _particleSystem?.TotalParticleCount ?? 0;

        /// <summary>
        /// Gets list of available effect names
        /// </summary>
        public IReadOnlyCollection<string> GetAvailableEffects() => _availableEffects;

        /// <summary>
        /// Clears all active effects
        /// </summary>
        public void ClearAllEffects()
        {
            // Pending loads and fallbacks are cancelled without marking the system disposed, so
            // new requests still work afterwards.
            ResetModernEffectLoads(false);
            foreach (var active in _activeEffects)
                CleanupEffectEmitters(active);
            _activeEffects.Clear();
            LogFile.Write("[ModernEffectSystem] Cleared all active effects");
        }

        public void Dispose()
        {
            ClearAllEffects();
            // Marks the system disposed, so later spawn requests do nothing.
            ResetModernEffectLoads(true);
            _particleSystem?.Dispose();
            _shaderManager?.Dispose();
            foreach (var effect in _effectCache.Values)
            {
                DisposeLoadedEffect(effect);
            }
            _effectCache.Clear();
            _spriteBatch?.Dispose();
        }

        private void RequestModernEffect(string name)
        {
            // Requests are ignored after disposal, for names that could escape the effects folder,
            // for names already cached or loading, and once MaxEffectPreparations loads are in
            // flight. A refused request is retried from the pending loop in
            // ProcessModernEffectLoads.
            if (_demandDisposed || !IsSafeEffectName(name) || _effectCache.ContainsKey(name) ||
                _effectLoads.ContainsKey(name) || _effectLoads.Count >= MaxEffectPreparations) return;
            _effectPreparation ??= new(
                (key, token) =>
                {
                    string root = _modernEffectsPath;
                    string effectName = key[(key.IndexOf(':') + 1)..];
                    return PrepareModernEffect(root, effectName, token);
                }, MaxEffectPreparations);
            // The key is prefixed with a rising serial, so a re-request after eviction never
            // shares a key with an abandoned task for the same name. The preparation delegate
            // strips everything up to the first ':' to get the folder name back; effect names
            // cannot contain ':' because IsSafeEffectName rejects it.
            string key = $"{++_effectRequestSerial}:{name}";
            var task = _effectPreparation.Request(key);
            if (task != null) _effectLoads.Add(name, new EffectLoad { Key = key, Task = task });
        }

        private static bool IsRenderable(LoadedEffect loaded) =>
            loaded != null && (loaded.MainTexture != null ||
                loaded.AnimatedFrames?.Count > 0 || loaded.ParticleConfig != null ||
                loaded.CompositeLayers?.Any(layer => layer.ParticleConfig != null || layer.Texture != null) == true);

        /// <summary>
        /// Start an effect request and replay it once upload completes. Requests for
        /// non-renderable definitions are discarded before being retained.
        /// </summary>
        private int QueueModernEffect(string name, uint uid = 0, ushort x = 0, ushort y = 0,
            float offsetX = 0, float offsetY = 0, float scale = 1, bool hasOffset = false,
            string statusAura = null, bool allowFallback = true, bool worldPixelsFallback = false,
            float? choreographyDirectionCos = null, float choreographyDirectionSin = 0f)
        {
            if (_demandDisposed || !IsSafeEffectName(name) || _pendingModernEffects.Count >= MaxPendingModernEffects)
                return -1;
            // A name already cached as non-renderable, or cached as null, is not queued again.
            if (_effectCache.TryGetValue(name, out var cached) && !IsRenderable(cached)) return -1;
            int id = EffectInstanceIds.Next();
            _pendingModernEffects.Add(new DeferredEffectRequest
            {
                Id = id,
                Name = name,
                EntityUID = uid,
                X = x,
                Y = y,
                OffsetX = offsetX,
                OffsetY = offsetY,
                Scale = scale,
                HasOffset = hasOffset,
                StatusAura = statusAura,
                AllowFallback = allowFallback,
                WorldPixelsFallback = worldPixelsFallback,
                ChoreographyDirectionCos = choreographyDirectionCos,
                ChoreographyDirectionSin = choreographyDirectionSin
            });
            RequestModernEffect(name);
            return id;
        }

        private LoadedEffect CreatePreparedEffect(PreparedEffect prepared, EffectLoad load)
        {
            var result = new LoadedEffect
            {
                Config = prepared.Config, ParticleConfig = prepared.Particle,
                BlendState = GetBlendState(prepared.Config.BlendMode), FrameDelays = prepared.FrameDelays
            };
            if (prepared.Main != null)
                load.Uploads.Add((prepared.Main, texture => result.MainTexture = texture));
            if (prepared.Frames != null)
            {
                result.AnimatedFrames = new List<Texture2D>();
                foreach (var frame in prepared.Frames)
                    load.Uploads.Add((frame, texture => result.AnimatedFrames.Add(texture)));
            }
            if (prepared.Layers != null)
            {
                result.CompositeLayers = new List<LoadedCompositeLayer>();
                foreach (var preparedLayer in prepared.Layers)
                {
                    var layer = new LoadedCompositeLayer
                    {
                        Config = preparedLayer.Config,
                        ParticleConfig = preparedLayer.Config.ParticleConfig,
                        BlendState = GetBlendState(preparedLayer.Config.BlendMode)
                    };
                    result.CompositeLayers.Add(layer);
                    if (preparedLayer.Texture != null)
                        load.Uploads.Add((preparedLayer.Texture, texture => layer.Texture = texture));
                }
            }
            return result;
        }

        private void ProcessModernEffectLoads()
        {
            if (_demandDisposed) return;
            var elapsed = System.Diagnostics.Stopwatch.StartNew();
            bool uploadedTexture = false;
            // Iterates over a copy because finished loads are removed from _effectLoads inside the
            // loop.
            foreach (var pair in _effectLoads.ToArray())
            {
                // The whole pass is capped at about 2 ms per frame, so a burst of completed loads
                // is spread over several frames.
                if (elapsed.Elapsed.TotalMilliseconds >= 2.0)
                    break;
                var load = pair.Value;
                // A task that faulted or was cancelled is re-requested under the same key, which
                // lets the preparation queue retry it.
                if (load.Task == null || !load.Task.IsCompletedSuccessfully)
                    load.Task = _effectPreparation.Request(load.Key);
                if (load.Task == null || !_effectPreparation.CanFinalize(load.Key, load.Task)) continue;
                var prepared = load.Task.Result;
                // A null result means the effect.json was missing or invalid. Caching null marks
                // the name as known-unloadable, so HasRenderableEffect returns false and
                // RequestModernEffect stops re-requesting it.
                if (prepared == null)
                {
                    _effectCache[pair.Key] = null;
                    _effectLoads.Remove(pair.Key);
                    _effectPreparation.Release(load.Key, load.Task);
                    continue;
                }
                // The LoadedEffect is built once. Its textures are filled in by the Uploads
                // callbacks, one texture per frame across all loads.
                load.Loaded ??= CreatePreparedEffect(prepared, load);
                if (load.NextUpload < load.Uploads.Count)
                {
                    // At most one GPU texture is created per Update across all loads, which bounds
                    // the upload stall per frame.
                    if (uploadedTexture) continue;
                    var upload = load.Uploads[load.NextUpload];
                    if (!TextureUploadGuard.TryCreate(() => TextureUploadGuard.CreateAndPopulate(
                            () => new Texture2D(_graphicsDevice, upload.Texture.Width, upload.Texture.Height,
                                false, upload.Texture.Format),
                            texture => texture.SetData(upload.Texture.Data)), out var texture))
                    {
                        // When the texture cannot be created now, the load keeps its place and the
                        // queue is told to delay the retry. NextUpload is not advanced, so the
                        // same upload is tried again later.
                        _effectPreparation.DelayRetry(load.Key, load.Task);
                        continue;
                    }
                    upload.Apply(texture);
                    load.NextUpload++;
                    uploadedTexture = true;
                }
                // The effect is published to the cache only after every texture is uploaded, so
                // draw code never sees a half-filled LoadedEffect. Clearing Uploads releases the
                // CPU-side pixel buffers.
                if (load.NextUpload == load.Uploads.Count)
                {
                    _effectCache[pair.Key] = load.Loaded;
                    _effectLoads.Remove(pair.Key);
                    _effectPreparation.Release(load.Key, load.Task);
                    load.Uploads.Clear();
                }
            }
            int instantiated = 0;
            // Pending spawns are materialised at most eight per frame and within the same 2 ms
            // budget. i only advances when the current request stays in the list.
            for (int i = 0; i < _pendingModernEffects.Count && instantiated < 8 &&
                    elapsed.Elapsed.TotalMilliseconds < 2.0; )
            {
                var request = _pendingModernEffects[i];
                // Requests for entities that left the world are dropped rather than spawned on a
                // missing target.
                if (request.EntityUID != 0 && _worldState != null && !EntityExists(_worldState, request.EntityUID))
                {
                    _pendingModernEffects.RemoveAt(i);
                    continue;
                }
                // Not yet cached, so the request is kept and the load is requested again; an
                // earlier request may have been refused by the MaxEffectPreparations cap.
                if (!_effectCache.TryGetValue(request.Name, out var loaded))
                {
                    RequestModernEffect(request.Name);
                    i++;
                    continue;
                }
                _pendingModernEffects.RemoveAt(i);
                instantiated++;
                // Loaded but not drawable: the request is handed to the legacy fallback when
                // allowed. The fallback ID is kept so RemoveEffectById and
                // CancelPendingModernEffects can still cancel it.
                if (!IsRenderable(loaded))
                {
                    // Visual drift is a presentation failure, not a reason to deny
                    // gameplay/audio/state consequences already processed at arrival.
                    if (request.AllowFallback && DeferredFallback != null)
                    {
                        request.LegacyId = DeferredFallback(request);
                        if (request.LegacyId >= 0) _deferredFallbacks[request.Id] = request;
                    }
                    continue;
                }
                var active = CreateActiveEffect(loaded, request.Name);
                // The effect takes the ID returned by QueueModernEffect, so callers that stored
                // that ID can remove the effect once it goes live.
                active.EffectId = request.Id;
                active.EntityUID = request.EntityUID;
                active.WorldX = request.X;
                active.WorldY = request.Y;
                active.PixelOffsetX = request.OffsetX;
                active.PixelOffsetY = request.OffsetY;
                active.InstanceScale = request.Scale;
                active.HasPixelOffset = request.HasOffset;
                active.StatusAuraName = request.StatusAura;
                _activeEffects.Add(active);
            }
            // Drops fallback records whose legacy effect has ended, so _deferredFallbacks does not
            // grow over time.
            foreach (var pair in _deferredFallbacks.ToArray())
                if (IsDeferredFallbackActive?.Invoke(pair.Value.LegacyId) == false)
                    _deferredFallbacks.Remove(pair.Key);
        }

        private bool RemovePendingModernEffect(int id)
        {
            if (_pendingModernEffects.RemoveAll(request => request.Id == id) > 0) return true;
            if (_deferredFallbacks.Remove(id, out var fallback))
            {
                RemoveDeferredFallback?.Invoke(fallback.LegacyId);
                return true;
            }
            return false;
        }

        private void CancelPendingModernEffects(Func<DeferredEffectRequest, bool> predicate)
        {
            _pendingModernEffects.RemoveAll(request => predicate(request));
            foreach (var pair in _deferredFallbacks.ToArray().Where(pair => predicate(pair.Value)))
            {
                RemoveDeferredFallback?.Invoke(pair.Value.LegacyId);
                _deferredFallbacks.Remove(pair.Key);
            }
        }

        private static void DisposeLoadedEffect(LoadedEffect loaded)
        {
            if (loaded == null) return;
            // BlendState.{AlphaBlend,Additive,...} are MonoGame's static singletons.
            // Disposing them poisons every effect that later reuses the same state —
            // a heal/deflection icon would render white because AlphaBlend's color
            // mask is now zero. Only dispose instances we own.
            static bool Owned(BlendState blend) =>
                blend != BlendState.AlphaBlend
                && blend != BlendState.Additive
                && blend != BlendState.NonPremultiplied
                && blend != BlendState.Opaque;
            loaded.MainTexture?.Dispose();
            if (loaded.AnimatedFrames != null)
                foreach (var texture in loaded.AnimatedFrames) texture.Dispose();
            if (loaded.CompositeLayers != null)
                foreach (var layer in loaded.CompositeLayers) layer.Texture?.Dispose();
            // Only blend states created by GetBlendState for multiply or screen are disposed; the
            // shared MonoGame states are left alone.
            if (Owned(loaded.BlendState)) loaded.BlendState.Dispose();
            if (loaded.CompositeLayers != null)
                foreach (var layer in loaded.CompositeLayers)
                    if (Owned(layer.BlendState)) layer.BlendState.Dispose();
        }

        private void ResetModernEffectLoads(bool disposed)
        {
            CancelPendingModernEffects(_ => true);
            _effectPreparation?.Dispose();
            _effectPreparation = null;
            foreach (var load in _effectLoads.Values) DisposeLoadedEffect(load.Loaded);
            _effectLoads.Clear();
            // Once disposed, RequestModernEffect, QueueModernEffect and ProcessModernEffectLoads
            // all return early.
            _demandDisposed = disposed;
        }

        private static byte[] ReadModernAsset(string path)
        {
            // While the content manager is running, reads go through its background reader with a
            // 64 MiB cap. Paths it cannot make relative fall through to a direct file read with
            // the same cap.
            if (RenraDex.Game.Content.GameContentManager.IsInitialized)
            {
                var relative = RenraDex.Game.Content.GameContentManager.GetRelativePath(path);
                if (!Path.IsPathRooted(relative))
                    return RenraDex.Game.Content.GameContentManager.ReadFileForBackground(
                        relative, 64L * 1024 * 1024);
            }
            var bytes = RenraDex.Core.Content.ContentFile.ReadAllBytes(path);
            if (bytes?.Length > 64L * 1024 * 1024)
                throw new InvalidDataException("Modern effect asset exceeds the read limit.");
            return bytes;
        }
        private static PreparedEffect PrepareModernEffect(string root, string name,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            string folder = Path.Combine(root, name);
            byte[] configBytes = ReadModernAsset(Path.Combine(folder, "effect.json"));
            if (configBytes == null) return null;
            EffectConfig config;
            try { config = JsonSerializer.Deserialize<EffectConfig>(configBytes, EffectJsonOptions); }
            catch (JsonException) { return null; }
            if (config == null) return null;
            var prepared = new PreparedEffect { Config = config };
            try
            {
                var effectType = config.GetEffectType();
                if (effectType == EffectType.Particle)
                {
                    prepared.Particle = config.ParticleConfig;
                    if (prepared.Particle == null)
                    {
                        byte[] particleBytes = ReadModernAsset(Path.Combine(folder, "particle.json"));
                        // With no inline config and no particle.json, a default ParticleConfig is
                        // used, so a Particle effect always has a config and counts as renderable.
                        prepared.Particle = particleBytes == null ? new()
                            : JsonSerializer.Deserialize<ProceduralParticleSystem.ParticleConfig>(particleBytes, EffectJsonOptions);
                    }
                }
                else if (effectType == EffectType.Composite)
                {
                    prepared.Layers = new List<PreparedLayer>();
                    foreach (var layerConfig in config.Layers ?? Enumerable.Empty<CompositeLayerConfig>())
                    {
                        token.ThrowIfCancellationRequested();
                        var preparedLayer = new PreparedLayer { Config = layerConfig };
                        if (layerConfig.GetLayerType() != CompositeLayerType.Particle &&
                            !string.IsNullOrEmpty(layerConfig.Texture))
                        {
                            // Texture names with path separators, '..', ':' or invalid characters
                            // are skipped. The layer is dropped from the list entirely, not kept
                            // without a texture.
                            if (!IsSafeAssetName(layerConfig.Texture)) continue;
                            byte[] textureBytes = ReadModernAsset(Path.Combine(folder, layerConfig.Texture));
                            if (textureBytes != null)
                            {
                                preparedLayer.Texture = DecodeSheet(textureBytes, prepared);
                                int columns = Math.Max(1, layerConfig.Columns);
                                // Rows are rounded up from the frame count and columns; 10 frames
                                // in 4 columns gives 3 rows. Zero or negative counts are treated
                                // as 1.
                                int rows = Math.Max(1, (Math.Max(1, layerConfig.FrameCount) + columns - 1) / columns);
                                // A missing frame size is worked out from the sheet; a 256-wide
                                // sheet with 4 columns gives 64-pixel frames.
                                if (layerConfig.FrameWidth <= 0)
                                    layerConfig.FrameWidth = preparedLayer.Texture.Width / columns;
                                if (layerConfig.FrameHeight <= 0)
                                    layerConfig.FrameHeight = preparedLayer.Texture.Height / rows;
                            }
                        }
                        prepared.Layers.Add(preparedLayer);
                    }
                }
                else if (effectType == EffectType.AnimatedImage)
                {
                    // An AnimatedImage with an unsafe or empty image name fails the whole effect,
                    // which is then cached as null.
                    if (!IsSafeAssetName(config.Image)) return null;
                    byte[] bytes = ReadModernAsset(Path.Combine(folder, config.Image));
                    if (bytes != null) DecodeAnimated(bytes, config.Image, prepared, token);
                }
                else
                {
                    byte[] bytes = ReadModernAsset(Path.Combine(folder, "sprite.png"));
                    if (bytes != null) prepared.Main = DecodeSheet(bytes, prepared);
                }
            }
            catch (Exception ex) when (ex is JsonException or UnknownImageFormatException or InvalidImageContentException or InvalidDataException) { return null; }
            token.ThrowIfCancellationRequested();
            return prepared;
        }

        private static void ReservePixels(PreparedEffect owner, int width, int height, int frames = 1)
        {
            // Four bytes per RGBA32 pixel, times the frame count. checked throws on overflow
            // instead of wrapping. For example, 512x512 with 8 frames gives 8 MiB.
            long bytes = checked((long)width * height * 4L * frames);
            // Rejects zero or negative sizes, and any total pixel budget per effect above
            // MaxPreparedEffectBytes (256 MiB). The size is checked from the image header before
            // full decoding.
            if (width <= 0 || height <= 0 || bytes > MaxPreparedEffectBytes - owner.PixelBytes)
                throw new InvalidDataException("Modern effect pixels exceed the preparation limit.");
            owner.PixelBytes += bytes;
        }
        private static PreparedTextureData DecodeSheet(byte[] bytes, PreparedEffect owner)
        {
            // Identify reads only the header, so oversized images are rejected before their pixels
            // are allocated.
            var info = Image.Identify(bytes);
            ReservePixels(owner, info.Width, info.Height);
            using var image = Image.Load<Rgba32>(bytes);
            var data = new byte[checked(image.Width * image.Height * 4)];
            image.CopyPixelDataTo(data);
            return new PreparedTextureData { Width = image.Width, Height = image.Height, Data = data,
                Format = SurfaceFormat.Color, UseMipmaps = false };
        }

        private static void DecodeAnimated(byte[] bytes, string path, PreparedEffect owner,
            CancellationToken token)
        {
            var info = Image.Identify(bytes);
            // The header gives no frame count here, so the first frame is reserved before the
            // decode and the rest once the frames are known.
            ReservePixels(owner, info.Width, info.Height);
            using var animation = Image.Load<Rgba32>(bytes);
            if (animation.Frames.Count > 1) ReservePixels(owner, info.Width, info.Height, animation.Frames.Count - 1);
            owner.Frames = new List<PreparedTextureData>();
            owner.FrameDelays = new List<float>();
            bool isGif = path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);
            // GIF frames can hold only partial updates, so each frame is drawn onto a running
            // canvas and the full canvas is copied out. Non-GIF frames are copied as they are.
            using var composite = new Image<Rgba32>(animation.Width, animation.Height);
            composite.Mutate(ctx => ctx.BackgroundColor(SixLabors.ImageSharp.Color.Transparent));
            for (int i = 0; i < animation.Frames.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                float delay = 0.1f;
                // GIF frame delay is in hundredths of a second; 10 means 0.1 s. Zero or negative
                // delays fall back to 0.1 s.
                if (isGif)
                    delay = animation.Frames[i].Metadata.GetFormatMetadata(SixLabors.ImageSharp.Formats.Gif.GifFormat.Instance).FrameDelay / 100f;
                owner.FrameDelays.Add(delay > 0 ? delay : 0.1f);
                using var frame = animation.Frames.CloneFrame(i);
                var data = new byte[checked(animation.Width * animation.Height * 4)];
                if (!isGif) frame.CopyPixelDataTo(data);
                else
                {
                    composite.Mutate(ctx => ctx.DrawImage(frame, 1f));
                    composite.CopyPixelDataTo(data);
                    // RestoreToBackground clears the canvas to transparent before the next frame
                    // is drawn. No clear is needed after the last frame.
                    if (i < animation.Frames.Count - 1 &&
                        animation.Frames[i].Metadata.GetFormatMetadata(SixLabors.ImageSharp.Formats.Gif.GifFormat.Instance).DisposalMethod == SixLabors.ImageSharp.Formats.Gif.GifDisposalMethod.RestoreToBackground)
                    {
                        for (int y = 0; y < composite.Height; y++)
                            for (int x = 0; x < composite.Width; x++)
                                composite[x, y] = default;
                    }
                }
                owner.Frames.Add(new PreparedTextureData { Width = animation.Width, Height = animation.Height,
                    Data = data, Format = SurfaceFormat.Color, UseMipmaps = false });
            }
            float totalDelay = owner.FrameDelays.Sum();
            // An animated image's Duration is replaced by the sum of its frame delays; three
            // frames of 0.1 s give 0.3 s. This writes to the shared config object before it is
            // cached.
            if (totalDelay > 0) owner.Config.Duration = totalDelay;
        }

        internal sealed class DeferredEffectRequest
        {
            internal int Id, LegacyId = -1;
            internal uint EntityUID;
            internal string Name = "";
            internal ushort X, Y;
            internal float OffsetX, OffsetY, Scale = 1f;
            internal bool HasOffset, AllowFallback = true;
            internal bool WorldPixelsFallback;
            internal float? ChoreographyDirectionCos;
            internal float ChoreographyDirectionSin;
            internal string StatusAura;
        }
        private sealed class EffectLoad
        {
            internal string Key = "";
            internal Task<PreparedEffect> Task;
            internal LoadedEffect Loaded;
            internal readonly List<(PreparedTextureData Texture, Action<Texture2D> Apply)> Uploads = new();
            internal int NextUpload;
        }
        private sealed class PreparedEffect
        {
            internal EffectConfig Config;
            internal PreparedTextureData Main;
            internal List<PreparedTextureData> Frames;
            internal List<float> FrameDelays;
            internal ProceduralParticleSystem.ParticleConfig Particle;
            internal List<PreparedLayer> Layers;
            internal long PixelBytes;
        }
        private sealed class PreparedLayer
        {
            internal CompositeLayerConfig Config;
            internal PreparedTextureData Texture;
        }
    }
}
