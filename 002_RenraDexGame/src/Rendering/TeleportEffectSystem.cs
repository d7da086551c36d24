using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Maps;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Dedicated particle system for map teleport zones (entry/exit points).
/// Provides a futuristic blue aura/particle effect distinct from the smoke-like
/// environmental particles (fog, dust, smoke).
/// </summary>
public class TeleportEffectSystem : IDisposable
{
    /// <summary>
    /// Particles of every zone share this one list, and ZoneId ties each particle back to its zone.
    /// Order carries no meaning because expired particles are removed by swapping in the last
    /// element.
    /// </summary>
    private readonly List<TeleportParticle> _particles = new List<TeleportParticle>();
    private readonly List<TeleportZoneEffect> _zoneEffects = new List<TeleportZoneEffect>();

    private GraphicsDevice? _graphicsDevice;
    private Texture2D? _glowTexture;
    private Texture2D? _particleTexture;
    private readonly Random _random = new Random();
    /// <summary>
    /// Reused by every Draw call to avoid allocating. It holds the ids of zones inside the render
    /// distance for the current frame only.
    /// </summary>
    private readonly HashSet<int> _visibleZones = new HashSet<int>();

    // Configuration
    private const float TileWidth = 64f;
    private const float TileHeight = 32f;
    /// <summary>
    /// This is the interval in seconds between spawn bursts, not a rate. At 60 fps (about 0.0167 s
    /// per frame) the timer reaches zero about every third frame.
    /// </summary>
    private const float ParticleSpawnRate = 0.05f; // Spawn every 0.05 seconds per zone
    /// <summary>
    /// Enforced in SpawnParticlesForZone by scanning the whole particle list for the zone's id.
    /// </summary>
    private const int MaxParticlesPerZone = 30;
    private const float GlowPulseSpeed = 2f;
    private const float SwirlSpeed = 1.5f;

    // Colors for futuristic teleport effect (RGBA)
    private static readonly Color PrimaryColor = new Color(0, 180, 255);      // Cyan blue
    private static readonly Color SecondaryColor = new Color(100, 200, 255);  // Light blue
    private static readonly Color GlowColor = new Color(0, 100, 200, 128);    // Semi-transparent blue
    private static readonly Color CoreColor = new Color(200, 240, 255);       // White-blue core

    /// <summary>
    /// Internal particle state for teleport effects
    /// </summary>
    private class TeleportParticle
    {
        public int ZoneId;
        public float CenterX;          // Zone center world X
        public float CenterY;          // Zone center world Y
        public float WorldPixelX;      // Current world X
        public float WorldPixelY;      // Current world Y
        public float Angle;            // Swirl angle
        public float Radius;           // Distance from center
        public float RadialVelocity;   // Outward push speed
        public float SwirlDirection;   // 1 or -1 for clockwise/counter-clockwise
        public float RiseSpeed;        // Upward drift
        public float Life;             // Remaining lifetime
        public float MaxLife;          // Total lifetime
        public float Alpha;            // Current opacity
        public float InitialAlpha;     // Starting opacity
        public float Scale;            // Current scale
        public float InitialScale;     // Starting scale
        public int ColorVariant;       // 0=primary, 1=secondary, 2=core
    }

    /// <summary>
    /// Zone-specific effect data
    /// </summary>
    private class TeleportZoneEffect
    {
        public int TeleportId;
        public float EntityX;          // Entity center tile X
        public float EntityY;          // Entity center tile Y
        public float WorldPixelX;      // World pixel X
        public float WorldPixelY;      // World pixel Y
        public int Width;              // Zone width in tiles
        public int Height;             // Zone height in tiles
        public float Phase;            // Animation phase offset (radians)
        public float SpawnTimer;       // Time until next particle spawn
    }

    /// <summary>
    /// Initialize the effect system
    /// </summary>
    public void Initialize(GraphicsDevice graphicsDevice, string? contentPath = null)
    {
        _graphicsDevice = graphicsDevice;
        CreateGlowTexture(graphicsDevice);
        CreateParticleTexture(graphicsDevice);
        LogFile.Write("[TeleportEffect] Initialized with procedural textures");
    }

    /// <summary>
    /// Create a soft circular glow texture programmatically
    /// </summary>
    private void CreateGlowTexture(GraphicsDevice graphicsDevice)
    {
        const int size = 128;
        _glowTexture = new Texture2D(graphicsDevice, size, size);
        Color[] pixels = new Color[size * size];
        
        float centerX = size / 2f;
        float centerY = size / 2f;
        float maxDist = size / 2f;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - centerX;
                float dy = y - centerY;
                // The distance is normalized so that 1 is the edge of the inscribed circle. Corner
                // pixels exceed 1 and stay fully transparent.
                float dist = MathF.Sqrt(dx * dx + dy * dy) / maxDist;
                
                // Soft falloff with gaussian-like curve
                float alpha = 0f;
                if (dist < 1f)
                {
                    // Multi-layered glow: soft outer edge, brighter center
                    float outerGlow = MathF.Sin(dist * MathF.PI); // Peak at dist=0.5
                    // The product is zero at both the center and the edge. For example, dist 0.5
                    // gives sin 1 times 0.5 times 0.8, an alpha of 0.4. dist 0 gives 0, so the
                    // very center is a soft hole rather than a hot spot.
                    float centerGlow = (1f - dist); // Falloff towards edge
                    alpha = outerGlow * centerGlow * 0.8f;
                }
                
                // RGB is white so that the tint passed to SpriteBatch.Draw alone decides the final
                // color.
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }

        _glowTexture.SetData(pixels);
    }

    /// <summary>
    /// Create a small particle texture (star-like shape)
    /// </summary>
    private void CreateParticleTexture(GraphicsDevice graphicsDevice)
    {
        const int size = 32;
        _particleTexture = new Texture2D(graphicsDevice, size, size);
        Color[] pixels = new Color[size * size];
        
        float centerX = size / 2f;
        float centerY = size / 2f;
        float maxDist = size / 2f;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - centerX;
                float dy = y - centerY;
                float dist = MathF.Sqrt(dx * dx + dy * dy) / maxDist;
                
                // Tight, bright falloff for particles
                float alpha = MathF.Max(0f, 1f - dist);
                // Squaring narrows the bright region. For example, dist 0.5 gives 0.5 and then
                // 0.25, while the center stays at 1.
                alpha = alpha * alpha; // Quadratic falloff for sharper edges
                
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }

        _particleTexture.SetData(pixels);
    }

    /// <summary>
    /// Convert entity tile coordinates to world pixel coordinates using isometric formula
    /// </summary>
    private Vector2 EntityToWorldPixels(float entityX, float entityY)
    {
        // Isometric projection formula
        float isoX = (entityX - entityY) * (TileWidth / 2f);
        // The vertical axis uses half the horizontal factor, for a 2:1 diamond. For example,
        // entity (2,1) maps to x = (2-1)*32 = 32 and y = (2+1)*16 = 48.
        float rawIsoY = (entityX + entityY) * (TileHeight / 2f);
        return new Vector2(isoX, rawIsoY);
    }

    /// <summary>
    /// Set the list of active teleport zones to create effects for
    /// </summary>
    public void SetTeleportZones(IEnumerable<Teleport> teleports)
    {
        // Clear existing effects
        _zoneEffects.Clear();
        // Particles are cleared together with the zones because each particle stores the world
        // center of the zone it came from.
        _particles.Clear();

        foreach (var teleport in teleports)
        {
            if (teleport.Enabled)
            {
                LogFile.Write($"[TeleportEffect] Zone ID={teleport.Id}: X={teleport.X}, Y={teleport.Y}, W={teleport.Width}, H={teleport.Height} -> Target Map={teleport.TargetMapId} ({teleport.TargetX},{teleport.TargetY})");

                // Center of the zone in entity coordinates
                float entityCenterX = teleport.X + teleport.Width / 2f;
                // Dividing by 2f keeps odd sizes centered between tiles. For example, X=10 and
                // Width=3 give a center X of 11.5.
                float entityCenterY = teleport.Y + teleport.Height / 2f;
                
                // Convert entity center to world pixel center using isometric projection
                Vector2 worldPixel = EntityToWorldPixels(entityCenterX, entityCenterY);

                // Only enabled teleports get an effect. A disabled one produces no glow and no
                // particles.
                _zoneEffects.Add(new TeleportZoneEffect
                {
                    TeleportId = teleport.Id,
                    EntityX = entityCenterX,
                    EntityY = entityCenterY,
                    WorldPixelX = worldPixel.X,
                    WorldPixelY = worldPixel.Y,
                    Width = teleport.Width,
                    Height = teleport.Height,
                    Phase = (float)_random.NextDouble() * MathF.PI * 2,
                    SpawnTimer = 0f
                });
            }
        }

        LogFile.Write($"[TeleportEffect] Set {_zoneEffects.Count} teleport zones");
    }

    /// <summary>
    /// Update all particles and effects
    /// </summary>
    public void Update(float deltaTime)
    {
        // Update zone phases and spawn particles
        foreach (var zone in _zoneEffects)
        {
            zone.Phase += deltaTime * GlowPulseSpeed;
            // At most one burst is spawned per zone per frame, even when deltaTime spans several
            // intervals. The timer is reset rather than accumulated.
            zone.SpawnTimer -= deltaTime;

            // Spawn new particles at regular intervals
            if (zone.SpawnTimer <= 0f)
            {
                SpawnParticlesForZone(zone);
                zone.SpawnTimer = ParticleSpawnRate;
            }
        }

        // Update existing particles (remove expired)
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            var p = _particles[i];
            p.Life -= deltaTime;

            if (p.Life <= 0)
            {
                // Swap with the last particle and remove from the end
                int last = _particles.Count - 1;
                if (i < last)
                    _particles[i] = _particles[last];
                _particles.RemoveAt(last);
                continue;
            }

            // Swirling motion around center
            p.Angle += deltaTime * SwirlSpeed * p.SwirlDirection;
            // The radius grows every frame, so particles spiral outward from the zone center while
            // swirling.
            p.Radius += p.RadialVelocity * deltaTime;
            
            // Apply swirl to position
            p.WorldPixelX = p.CenterX + MathF.Cos(p.Angle) * p.Radius;
            // Halving the Y term turns the circle into a 2:1 ellipse that lies flat on the
            // isometric ground.
            p.WorldPixelY = p.CenterY + MathF.Sin(p.Angle) * p.Radius * 0.5f; // Flatten for isometric
            
            // Upward drift
            p.WorldPixelY -= p.RiseSpeed * deltaTime;

            // Fade out near end of life
            float lifeRatio = p.Life / p.MaxLife;
            // Opacity falls linearly with the remaining share of life and reaches 0 when Life hits
            // 0.
            p.Alpha = lifeRatio * p.InitialAlpha;

            // Pulse scale
            float pulse = 1f - MathF.Abs(lifeRatio - 0.5f) * 2f;
            p.Scale = p.InitialScale * (0.5f + pulse * 0.5f);
        }
    }

    /// <summary>
    /// Spawn particles for a zone near its center
    /// </summary>
    private void SpawnParticlesForZone(TeleportZoneEffect zone)
    {
        // Count existing particles for this zone
        int zoneParticleCount = 0;
        foreach (var p in _particles)
        {
            if (p.ZoneId == zone.TeleportId)
                zoneParticleCount++;
        }

        // The cap is checked before choosing a burst size, so a full zone spawns nothing this
        // interval.
        if (zoneParticleCount >= MaxParticlesPerZone)
            return;

        // Spawn 1-3 particles at a time
        int spawnCount = _random.Next(1, 4);
        // The second condition stops the burst at the cap. For example, with 29 particles and a
        // burst of 3, only one is added.
        for (int i = 0; i < spawnCount && zoneParticleCount + i < MaxParticlesPerZone; i++)
        {
            // Spawn at a random angle around the zone center
            float angle = (float)_random.NextDouble() * MathF.PI * 2;
            float radius = 5f + (float)_random.NextDouble() * 20f; // Close to center
            
            float px = zone.WorldPixelX + MathF.Cos(angle) * radius;
            float py = zone.WorldPixelY + MathF.Sin(angle) * radius * 0.5f; // Flatten for isometric

            _particles.Add(new TeleportParticle
            {
                ZoneId = zone.TeleportId,
                CenterX = zone.WorldPixelX,
                CenterY = zone.WorldPixelY,
                WorldPixelX = px,
                WorldPixelY = py,
                Angle = angle,
                Radius = radius,
                RadialVelocity = 10f + (float)_random.NextDouble() * 20f,
                SwirlDirection = _random.NextDouble() > 0.5 ? 1f : -1f,
                RiseSpeed = 20f + (float)_random.NextDouble() * 30f,
                Life = 1.0f + (float)_random.NextDouble() * 0.5f,
                MaxLife = 1.5f,
                Alpha = 0.6f + (float)_random.NextDouble() * 0.3f,
                InitialAlpha = 0.9f,
                Scale = 0.3f + (float)_random.NextDouble() * 0.2f,
                InitialScale = 0.5f,
                ColorVariant = _random.Next(3) // 0=primary, 1=secondary, 2=core
            });
        }
    }

    /// <summary>
    /// Draw all teleport effects using additive blending
    /// </summary>
    /// <param name="spriteBatch">SpriteBatch with Additive blend state</param>
    /// <param name="worldPixelToScreen">Delegate to convert world pixel to screen position</param>
    public void Draw(SpriteBatch spriteBatch, Func<Vector2, Vector2> worldPixelToScreen, float playerEntityX = 0f, float playerEntityY = 0f, int renderDistTiles = 0, float renderScale = 1f)
    {
        if (_glowTexture == null || _particleTexture == null)
            return;

        // The squared distance is in entity tiles, which avoids a square root per zone.
        float renderDistSq = renderDistTiles * renderDistTiles;
        // A renderDistTiles of 0 or less turns culling off. _visibleZones then stays empty and is
        // never consulted.
        bool useRenderDist = renderDistTiles > 0;

        _visibleZones.Clear();

        // Draw zone glows first (background layer)
        foreach (var zone in _zoneEffects)
        {
            if (useRenderDist)
            {
                float dx = zone.EntityX - playerEntityX;
                float dy = zone.EntityY - playerEntityY;
                if (dx * dx + dy * dy > renderDistSq)
                    continue;
                
                // Particles are filtered by zone id below, so a zone's particles show only when
                // its glow passes the distance test.
                _visibleZones.Add(zone.TeleportId);
            }

            DrawZoneGlow(spriteBatch, zone, worldPixelToScreen, renderScale);
        }

        // Draw individual particles (foreground layer)
        foreach (var p in _particles)
        {
            if (useRenderDist && !_visibleZones.Contains(p.ZoneId))
                continue;

            DrawParticle(spriteBatch, p, worldPixelToScreen, renderScale);
        }
    }

    /// <summary>
    /// Draw the glow effect around a teleport zone
    /// </summary>
    private void DrawZoneGlow(SpriteBatch spriteBatch, TeleportZoneEffect zone, Func<Vector2, Vector2> worldPixelToScreen, float renderScale = 1f)
    {
        // All three glow layers share this screen point and the texture-center origin, so they
        // stay concentric.
        Vector2 screenPos = worldPixelToScreen(new Vector2(zone.WorldPixelX, zone.WorldPixelY));

        // Pulsing intensity
        float pulseIntensity = 0.5f + MathF.Sin(zone.Phase) * 0.3f;

        // Outer glow (larger, softer) - underneath main glow
        Color outerGlowColor = new Color(
            GlowColor.R,
            GlowColor.G,
            GlowColor.B,
            (int)(GlowColor.A * pulseIntensity * 0.5f)
        );
        // The scale is about 1.5 ± 0.2, so the 128 px texture covers roughly 166 to 218 px before
        // renderScale is applied.
        float outerGlowScale = (1.5f + MathF.Sin(zone.Phase * 0.7f) * 0.2f) * renderScale;
        spriteBatch.Draw(
            _glowTexture!,
            screenPos,
            null,
            outerGlowColor,
            0f,
            new Vector2(_glowTexture!.Width / 2f, _glowTexture.Height / 2f),
            outerGlowScale,
            SpriteEffects.None,
            0f
        );

        // Main glow
        Color mainGlowColor = new Color(
            PrimaryColor.R,
            PrimaryColor.G,
            PrimaryColor.B,
            (int)(200 * pulseIntensity)
        );
        // The main glow scale ranges from 0.7 to 0.9. Each layer uses a different phase multiplier
        // so the layers drift out of step.
        float mainGlowScale = (0.8f + MathF.Sin(zone.Phase * 1.3f) * 0.1f) * renderScale;
        spriteBatch.Draw(
            _glowTexture!,
            screenPos,
            null,
            mainGlowColor,
            0f,
            new Vector2(_glowTexture.Width / 2f, _glowTexture.Height / 2f),
            mainGlowScale,
            SpriteEffects.None,
            0f
        );

        // Core glow (bright center)
        Color coreGlowColor = new Color(
            CoreColor.R,
            CoreColor.G,
            CoreColor.B,
            (int)(255 * pulseIntensity * 0.8f)
        );
        // The core stays small and nearly steady, at 0.35 to 0.45.
        float coreScale = (0.4f + MathF.Sin(zone.Phase * 2f) * 0.05f) * renderScale;
        spriteBatch.Draw(
            _glowTexture!,
            screenPos,
            null,
            coreGlowColor,
            0f,
            new Vector2(_glowTexture.Width / 2f, _glowTexture.Height / 2f),
            coreScale,
            SpriteEffects.None,
            0f
        );
    }

    /// <summary>
    /// Draw a single particle
    /// </summary>
    private void DrawParticle(SpriteBatch spriteBatch, TeleportParticle p, Func<Vector2, Vector2> worldPixelToScreen, float renderScale = 1f)
    {
        Vector2 screenPos = worldPixelToScreen(new Vector2(p.WorldPixelX, p.WorldPixelY));

        // Select color based on variant
        Color baseColor;
        // ColorVariant comes from Next(3), so the default branch handles only 2.
        switch (p.ColorVariant)
        {
            case 0:
                baseColor = PrimaryColor;
                break;
            case 1:
                baseColor = SecondaryColor;
                break;
            default:
                baseColor = CoreColor;
                break;
        }

        // Apply alpha fade
        Color drawColor = new Color(
            baseColor.R,
            baseColor.G,
            baseColor.B,
            (int)(255 * p.Alpha)
        );

        spriteBatch.Draw(
            _particleTexture!,
            screenPos,
            null,
            drawColor,
            0f,
            new Vector2(_particleTexture!.Width / 2f, _particleTexture.Height / 2f),
            p.Scale * renderScale,
            SpriteEffects.None,
            0f
        );
    }

    /// <summary>
    /// Clear all effects
    /// </summary>
    public void Clear()
    {
        _zoneEffects.Clear();
        _particles.Clear();
    }

    /// <summary>
    /// This applies the same tile-distance test as Draw, with 0 meaning no limit. The iterator is
    /// lazy, so it reads _zoneEffects when enumerated. Changing the zones during enumeration
    /// throws.
    /// </summary>
    public IEnumerable<Vector2> GetActiveEffectPositions(float playerEntityX = 0f, float playerEntityY = 0f, int renderDistTiles = 0)
    {
        float distSq = renderDistTiles * renderDistTiles;
        foreach (var z in _zoneEffects)
        {
            if (renderDistTiles > 0)
            {
                float dx = z.EntityX - playerEntityX;
                float dy = z.EntityY - playerEntityY;
                if (dx * dx + dy * dy > distSq) continue;
            }
            yield return new Vector2(z.WorldPixelX, z.WorldPixelY);
        }
    }

    /// <summary>
    /// The procedural textures belong to this instance and are released here.
    /// </summary>
    public void Dispose()
    {
        _glowTexture?.Dispose();
        _particleTexture?.Dispose();
        _particles.Clear();
        _zoneEffects.Clear();
    }
}
