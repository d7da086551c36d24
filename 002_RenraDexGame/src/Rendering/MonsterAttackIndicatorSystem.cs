using RenraDex.Core;
using RenraDex.Core.Network.Packets;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Manages monster attack warning indicators (visual red markers on target tiles).
/// Driven by the MsgMonsterAttackIndicator packet.
/// </summary>
public class MonsterAttackIndicatorSystem : IDisposable
{
    private const float TileWidth = 64f;
    private const float TileHeight = 32f;
    private const float DefaultDurationMs = 1000f;  // 1 second default (from packet)
    private const int MaxParticlesPerIndicator = 30;
    
    /// <summary>
    /// One warning per monster UID; StartIndicator replaces any earlier one, so removal by UID
    /// clears at most one entry.
    /// </summary>
    private class AttackIndicator
    {
        public uint MonsterUID { get; set; }
        public float MonsterX { get; set; }      // Monster position (entity coords)
        public float MonsterY { get; set; }
        public float TargetX { get; set; }       // Target position (entity coords)
        public float TargetY { get; set; }
        public MsgMonsterAttackIndicator.IndicatorShape Shape { get; set; }
        public float DurationMs { get; set; }
        public float ElapsedMs { get; set; }
        public byte AttackRange { get; set; }    // Attack range from Mob.Sphere
        public bool IsActive { get; set; }
        public float LastParticleSpawn { get; set; }
    }
    
    private class FireParticle
    {
        public Vector2 Position { get; set; }     // World position (pixels)
        public Vector2 Velocity { get; set; }     // Pixels per second
        public float Lifetime { get; set; }       // Current lifetime in ms
        public float MaxLifetime { get; set; }    // Total lifetime in ms
        public float Scale { get; set; }          // Current scale
        public float Rotation { get; set; }       // Rotation in radians
        public float RotationSpeed { get; set; }  // Rotation speed in rad/s
        public Color Color { get; set; }          // Particle color
        public uint IndicatorUID { get; set; }    // Parent indicator
    }

    private List<AttackIndicator> _indicators = new();
    private List<FireParticle> _particles = new();
    private GraphicsDevice? _graphicsDevice;
    
    private Texture2D? _coneTexture;      // Cone/sector-shaped warning indicator
    private Texture2D? _circleTexture;    // Circle warning indicator
    private Texture2D? _pixelTexture;     // 1x1 white for lines
    private Texture2D? _particleTexture;  // Fire particle texture
    private Texture2D? _glowTexture;      // Glow effect texture
    
    private Random _random = new Random();
    private bool _initialized;

    /// <summary>
    /// Must run before HandlePacket, Update or Draw do anything; until then all three return early.
    /// Textures are built once here and freed only by Dispose.
    /// </summary>
    public void Initialize(GraphicsDevice graphicsDevice)
    {
        _graphicsDevice = graphicsDevice;
        
        // Create procedural textures
        CreateConeTexture();
        CreateCircleTexture();
        CreatePixelTexture();
        CreateParticleTexture();
        CreateGlowTexture();
        
        _initialized = true;
        LogFile.Write("[AttackIndicator] System initialized with particle effects");
    }

    /// <summary>
    /// Creates a realistic flame-like sector/cone texture with turbulent fire effect.
    /// LIGHTER than particles to look like heat distortion/flames.
    /// </summary>
    private void CreateConeTexture()
    {
        int size = 128; // Larger for smoother effect
        _coneTexture = new Texture2D(_graphicsDevice!, size, size);
        var data = new Color[size * size];

        // Cone parameters
        Vector2 origin = new(size / 2f, size); // Origin at bottom center
        float coneAngle = MathF.PI / 6f; // 30 degrees total spread
        float maxDistance = size;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                Vector2 point = new(x, y);
                Vector2 diff = point - origin;
                float distance = diff.Length();
                // Atan2(x, -y) measures the angle from straight up, so 0 is the cone's axis and
                // the sign gives left or right; a 30 degree cone keeps |angle| <= 15 degrees.
                float angle = MathF.Atan2(diff.X, -diff.Y); // Angle from origin pointing up (-Y)

                // Check if point is within cone
                bool inCone = MathF.Abs(angle) <= coneAngle / 2f && distance <= maxDistance && distance > 5f;

                if (inCone)
                {
                    // Calculate intensity based on distance and angle
                    float distanceRatio = distance / maxDistance;
                    float angleFalloff = MathF.Abs(angle) / (coneAngle / 2f);
                    
                    // Core/center is brightest, edges are LIGHTER (more transparent)
                    float coreIntensity = 1f - (angleFalloff * 0.4f);
                    // Distance falloff - but gentler (flames are brighter at base)
                    float distanceIntensity = 0.7f + (distanceRatio * 0.3f);
                    // Edge glow - less harsh for lighter flames
                    float edgeGlow = angleFalloff > 0.85f ? 0.3f : 0f;
                    
                    // NOT PURE RED - flames are typically orange/yellow with red
                    // Base color: Deep orange-red (more natural flame look)
                    float red = 1f;
                    float green = 0.3f + (1f - angleFalloff) * 0.2f; // Orange tint in center
                    float blue = 0.05f;
                    
                    // Combine intensity factors
                    float intensity = coreIntensity * distanceIntensity * 0.9f + edgeGlow;
                    
                    // Much more transparent - flames are meant to be light/translucent
                    // Base alpha is lower (max 0.95 instead of 1.0)
                    float alpha = Math.Min(intensity, 0.95f);
                    
                    data[y * size + x] = new Color(red, green, blue, alpha);
                }
                else
                {
                    data[y * size + x] = Color.Transparent;
                }
            }
        }

        _coneTexture.SetData(data);
    }

    /// <summary>
    /// Creates a circular warning texture with more red tint.
    /// </summary>
    private void CreateCircleTexture()
    {
        int size = 128;
        _circleTexture = new Texture2D(_graphicsDevice!, size, size);
        var data = new Color[size * size];

        Vector2 center = new(size / 2f, size / 2f);
        float maxRadius = size / 2f;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), center);

                if (distance <= maxRadius)
                {
                    // Stronger red color
                    float ratio = distance / maxRadius;
                    // Red gradient that's more visible (lower alpha for transparency)
                    float alpha = (1f - ratio * 0.5f) * 0.5f; // Max 0.5 alpha
                    data[y * size + x] = new Color(1f, 0.1f, 0.1f, alpha);
                }
                else
                {
                    data[y * size + x] = Color.Transparent;
                }
            }
        }

        _circleTexture.SetData(data);
    }

    private void CreatePixelTexture()
    {
        _pixelTexture = new Texture2D(_graphicsDevice!, 1, 1);
        _pixelTexture.SetData(new[] { Color.White });
    }

    private void CreateParticleTexture()
    {
        int size = 32; // Slightly larger for smoother particles
        _particleTexture = new Texture2D(_graphicsDevice!, size, size);
        var data = new Color[size * size];

        Vector2 center = new(size / 2f, size / 2f);
        float maxRadius = size / 2f;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), center);
                
                if (distance <= maxRadius)
                {
                    float ratio = distance / maxRadius;
                    // Gaussian falloff for smoother edges
                    float gaussian = MathF.Pow(1f - ratio, 1.5f);
                    
                    // Hot center is white/yellow, edges become orange-red
                    float r = 1f;
                    // Above 0.7 the green and blue steps make the middle nearly white-yellow;
                    // below it both fade with the falloff toward orange-red.
                    float g = gaussian > 0.7f ? 0.9f : gaussian * 0.8f;
                    float b = gaussian > 0.8f ? 0.6f : gaussian * 0.2f;
                    float alpha = gaussian;
                    
                    data[y * size + x] = new Color(r, g, b, alpha);
                }
                else
                {
                    data[y * size + x] = Color.Transparent;
                }
            }
        }

        _particleTexture.SetData(data);
    }

    private void CreateGlowTexture()
    {
        int size = 64;
        _glowTexture = new Texture2D(_graphicsDevice!, size, size);
        var data = new Color[size * size];

        Vector2 center = new(size / 2f, size / 2f);
        float maxRadius = size / 2f;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), center);
                
                if (distance <= maxRadius)
                {
                    // Squared falloff times 0.8 gives 0.2 alpha at half radius and 0 at the rim.
                    float alpha = MathF.Pow(1f - (distance / maxRadius), 2f) * 0.8f;
                    data[y * size + x] = new Color(1f, 0.5f, 0.2f, alpha);
                }
                else
                {
                    data[y * size + x] = Color.Transparent;
                }
            }
        }

        _glowTexture.SetData(data);
    }

    /// <summary>
    /// Handles MsgMonsterAttackIndicator packet from server.
    /// </summary>
    public void HandlePacket(MsgMonsterAttackIndicator packet)
    {
        // Packets arriving before Initialize are dropped, not queued.
        if (!_initialized)
            return;

        switch (packet.Type)
        {
            // Any other type is ignored.
            case MsgMonsterAttackIndicator.IndicatorType.Start:
                StartIndicator(packet);
                break;
            // Both the hit landing and a cancel end the warning at once, together with its sparks.
            case MsgMonsterAttackIndicator.IndicatorType.Execute:
            case MsgMonsterAttackIndicator.IndicatorType.Cancel:
                RemoveIndicator(packet.MonsterUID);
                break;
        }
    }

    private void StartIndicator(MsgMonsterAttackIndicator packet)
    {
        // Remove existing indicator for this monster
        RemoveIndicator(packet.MonsterUID);

        var indicator = new AttackIndicator
        {
            MonsterUID = packet.MonsterUID,
            MonsterX = packet.MonsterX,
            MonsterY = packet.MonsterY,
            TargetX = packet.TargetX,
            TargetY = packet.TargetY,
            Shape = packet.Shape,
            DurationMs = packet.DurationMs > 0 ? packet.DurationMs : DefaultDurationMs,
            ElapsedMs = 0,
            AttackRange = packet.AttackRange > 0 ? packet.AttackRange : (byte)3,
            IsActive = true,
            LastParticleSpawn = 0
        };

        _indicators.Add(indicator);
        LogFile.Write($"[AttackIndicator] Started indicator for monster {packet.MonsterUID} at ({packet.TargetX}, {packet.TargetY}), " +
                     $"DurationMs={indicator.DurationMs} (packet={packet.DurationMs})");
    }

    private void RemoveIndicator(uint monsterUID)
    {
        // Walks backwards so RemoveAt does not skip the entry after a removed one.
        for (int i = _indicators.Count - 1; i >= 0; i--)
        {
            if (_indicators[i].MonsterUID == monsterUID)
            {
                _indicators.RemoveAt(i);
                LogFile.Write($"[AttackIndicator] Removed indicator for monster {monsterUID}");
            }
        }
        
        // Also remove particles from this indicator
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            // Particles carry the monster UID as their owner, so this clears every spark from that
            // monster's warning.
            if (_particles[i].IndicatorUID == monsterUID)
            {
                _particles.RemoveAt(i);
            }
        }
    }

    private void SpawnParticles(AttackIndicator indicator, float deltaTimeMs)
    {
        // The accumulator is reset to 0 rather than reduced by 25, so a long frame spawns only one
        // batch and the leftover time is lost.
        indicator.LastParticleSpawn += deltaTimeMs;
        
        // Spawn particles every 25ms for dense fire effect
        if (indicator.LastParticleSpawn < 25f)
            return;
            
        indicator.LastParticleSpawn = 0f;
        
        // DurationMs is never 0 here because StartIndicator replaces 0 with the default.
        float progress = Math.Clamp(indicator.ElapsedMs / indicator.DurationMs, 0f, 1f);
        
        // Spawn 3-8 particles per tick, more as warning progresses
        int particleCount = (int)(3 + progress * 5);
        
        // Calculate direction from monster to target
        Vector2 targetPos = EntityToWorldPixels(indicator.TargetX, indicator.TargetY);
        Vector2 monsterPos = EntityToWorldPixels(indicator.MonsterX, indicator.MonsterY);
        Vector2 attackDir = targetPos - monsterPos;
        // When monster and target share a tile the vector stays zero and Atan2(0, 0) gives 0, so
        // sparks point along +X.
        if (attackDir.Length() > 0.001f)
            attackDir = Vector2.Normalize(attackDir);
        
        // Calculate cone angle in radians (30 degrees = PI/6)
        float attackAngle = MathF.Atan2(attackDir.Y, attackDir.X);
        // Despite its name this is the full 30 degree spread; the random offset below is ±15
        // degrees.
        float coneHalfAngle = MathF.PI / 6f; // 30 degrees total spread
        
        // Calculate max radius based on attack range
        float maxRadius = indicator.AttackRange * TileWidth * 0.5f;
        
        for (int i = 0; i < particleCount; i++)
        {
            // Random distance from origin, grows as progress increases
            float distance = (float)_random.NextDouble() * maxRadius * progress;
            
            // Random angle within cone
            float randomAngleOffset = ((float)_random.NextDouble() - 0.5f) * coneHalfAngle;
            // Adding PI points from the target back toward the monster, so sparks spread out
            // behind the hit tile.
            float particleAngle = attackAngle + MathF.PI + randomAngleOffset; // Spread outward
            
            // Particle starts near attacker
            Vector2 attackerOffset = new Vector2(
                MathF.Cos(particleAngle) * distance,
                MathF.Sin(particleAngle) * distance * 0.5f
            );
            
            // Add angle falloff: particles near center of cone are brighter/larger
            float angleFalloff = 1f - MathF.Abs(randomAngleOffset) / (coneHalfAngle / 2f);
            
            var particle = new FireParticle
            {
                Position = targetPos + attackerOffset,
                // Velocity with slight randomness
                Velocity = new Vector2(
                    (((float)_random.NextDouble() - 0.5f) * 15f),
                    -8f - (float)_random.NextDouble() * 25f
                ),
                Lifetime = 0f,
                MaxLifetime = 180f + (float)_random.NextDouble() * 280f,
                Scale = 0.25f + (float)_random.NextDouble() * 0.35f + angleFalloff * 0.1f,
                Rotation = (float)_random.NextDouble() * MathF.PI * 2f,
                RotationSpeed = (((float)_random.NextDouble() - 0.5f) * 5f),
                // Orange-red fire colors, brighter near center
                Color = new Color(1f, 0.25f + angleFalloff * 0.4f + (float)_random.NextDouble() * 0.2f, 0.1f, 0.7f + angleFalloff * 0.2f),
                IndicatorUID = indicator.MonsterUID
            };
            
            _particles.Add(particle);
        }
        
        // Cap particles
        while (_particles.Count > MaxParticlesPerIndicator * Math.Max(1, _indicators.Count))
        {
            _particles.RemoveAt(0);
        }
    }

    public void Update(float deltaTimeMs)
    {
        if (!_initialized)
            return;

        // Update indicators
        for (int i = _indicators.Count - 1; i >= 0; i--)
        {
            var indicator = _indicators[i];
            indicator.ElapsedMs += deltaTimeMs;
            
            // Spawn particles for cone indicators (fire type)
            if (indicator.Shape == MsgMonsterAttackIndicator.IndicatorShape.Cone)
            {
                SpawnParticles(indicator, deltaTimeMs);
            }

            // An indicator stays 500 ms past its duration so its sparks can fade; Draw clamps
            // progress at 1 during this time.
            if (indicator.ElapsedMs > indicator.DurationMs + 500f) // Keep a bit longer for particles to fade
            {
                _indicators.RemoveAt(i);
            }
        }

        // Update particles
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            var particle = _particles[i];
            particle.Lifetime += deltaTimeMs;
            
            // A spark is removed on the frame its lifetime is reached, before it moves again.
            if (particle.Lifetime >= particle.MaxLifetime)
            {
                _particles.RemoveAt(i);
                continue;
            }
            
            // Update position
            particle.Position += particle.Velocity * (deltaTimeMs / 1000f);
            
            // Update rotation
            particle.Rotation += particle.RotationSpeed * (deltaTimeMs / 1000f);
            
            // Slow down velocity over time (air resistance)
            particle.Velocity *= 0.98f;
        }
    }

    /// <summary>
    /// One tile step moves 32 pixels on X and 16 on Y, for example (1, 0) maps to (32, 16).
    /// </summary>
    private Vector2 EntityToWorldPixels(float entityX, float entityY)
    {
        // Conquer 2.0 isometric transformation
        float x = (entityX - entityY) * (TileWidth / 2f);
        float y = (entityX + entityY) * (TileHeight / 2f);
        return new Vector2(x, y);
    }

    public void Draw(SpriteBatch spriteBatch, Func<Vector2, Vector2> worldPixelToScreen, float renderScale = 1f)
    {
        if (!_initialized)
            return;

        // Draw warning indicators
        foreach (var indicator in _indicators)
        {
            if (!indicator.IsActive)
                continue;

            float progress = Math.Clamp(indicator.ElapsedMs / indicator.DurationMs, 0f, 1f);
            
            // Calculate world positions
            Vector2 targetWorld = EntityToWorldPixels(indicator.TargetX, indicator.TargetY);
            Vector2 monsterWorld = EntityToWorldPixels(indicator.MonsterX, indicator.MonsterY);
            
            // Convert to screen positions
            Vector2 targetScreen = worldPixelToScreen(targetWorld);
            
            // Calculate direction for cone rotation
            Vector2 direction = targetWorld - monsterWorld;
            // The quarter turn lines up the cone texture, whose axis points up (-Y), with the
            // attack direction.
            float angle = MathF.Atan2(direction.Y, direction.X) + MathF.PI / 2f;

            // Indicator scale based on attack range (from Mob.Sphere)
            float baseScale = indicator.AttackRange * 0.5f * renderScale;

            switch (indicator.Shape)
            {
                case MsgMonsterAttackIndicator.IndicatorShape.Cone:
                    // Draw flame cone indicator with max scale cap
                    float maxConeScale = 0.78f * renderScale;
                    // The cone uses 60% of the base scale but never more than 0.78, so large
                    // ranges do not give a huge cone.
                    float actualScale = Math.Min(baseScale * 0.6f, maxConeScale);
                    DrawConeIndicator(spriteBatch, targetScreen, angle, actualScale, progress);
                    break;
                case MsgMonsterAttackIndicator.IndicatorShape.Circle:
                    // Draw circular area indicator
                    DrawCircleIndicator(spriteBatch, targetScreen, baseScale, progress);
                    break;
                case MsgMonsterAttackIndicator.IndicatorShape.Line:
                    // Draw line from monster to target
                    Vector2 monsterScreen = worldPixelToScreen(monsterWorld);
                    DrawLineIndicator(spriteBatch, monsterScreen, targetScreen, progress);
                    break;
            }
        }

        // Draw fire particles
        DrawParticles(spriteBatch, worldPixelToScreen, renderScale);
    }

    private void DrawParticles(SpriteBatch spriteBatch, Func<Vector2, Vector2> worldPixelToScreen, float renderScale = 1f)
    {
        if (_particleTexture == null)
            return;

        Vector2 origin = new(_particleTexture.Width / 2f, _particleTexture.Height / 2f);

        foreach (var particle in _particles)
        {
            // Update removes particles once Lifetime reaches MaxLifetime, so the ratio stays below
            // 1.
            float ratio = particle.Lifetime / particle.MaxLifetime;
            float alpha = 1f - ratio; // Fade out over lifetime
            float scale = particle.Scale * (1f + ratio * 0.5f) * renderScale; // Grow slightly as they fade
            
            Vector2 screenPos = worldPixelToScreen(particle.Position);
            Color color = particle.Color * alpha;

            spriteBatch.Draw(
                _particleTexture,
                screenPos,
                null,
                color,
                particle.Rotation,
                origin,
                scale,
                SpriteEffects.None,
                0f
            );
        }
    }

    private void DrawConeIndicator(SpriteBatch spriteBatch, Vector2 screenPos, float rotation, float scale, float progress)
    {
        if (_coneTexture == null)
            return;

        // Add 180 degrees (PI) so cone fires FROM monster TOWARD target
        // and explodes on the tile
        float adjustedRotation = rotation + MathF.PI;
        
        Vector2 coneScale = new(scale, scale * 0.5f); // Flattened for isometric
        // The origin is the bottom centre of the texture, the cone's apex, so the apex sits on the
        // target point.
        Vector2 origin = new(_coneTexture.Width / 2f, _coneTexture.Height);

        // Draw glow first (behind)
        float glowScale = 0.7f + MathF.Sin(progress * MathF.PI * 4f) * 0.3f; // Pulsing glow
        Color glowColor = new Color(1f, 0.3f, 0.1f, 0.2f * glowScale * progress);
        
        if (_glowTexture != null)
        {
            Vector2 glowOrigin = new(_glowTexture.Width / 2f, _glowTexture.Height / 2f);
            // Draw glow as small circle at the explosion point (screenPos)
            spriteBatch.Draw(
                _glowTexture,
                screenPos, // At explosion point on tile
                null,
                glowColor,
                adjustedRotation,
                glowOrigin,
                new Vector2(scale * 0.8f, scale * 0.4f), // Small glow on target
                SpriteEffects.None,
                0f
            );
        }

        // Pulsing effect intensity - MORE VISIBLE (more red/bright)
        float alpha = 0.7f + progress * 0.3f;
        
        // Use much more red color - flames are typically orange/red
        Color color = new Color(alpha, alpha * 0.35f, 0.05f, 0.85f);

        // The filled cone grows from nothing to full size as the warning runs.
        spriteBatch.Draw(
            _coneTexture,
            screenPos, // At explosion point on tile
            null,
            color * progress,
            adjustedRotation,
            origin,
            coneScale * progress,
            SpriteEffects.None,
            0f
        );

        // Draw outline with stronger red glow at full size
        Color outlineColor = new Color(1f, 0.4f, 0.1f, 0.5f);
        // A faint full-size copy shows from the start how far the cone will reach.
        spriteBatch.Draw(
            _coneTexture,
            screenPos, // At explosion point on tile
            null,
            outlineColor * 0.4f,
            adjustedRotation,
            origin,
            coneScale,
            SpriteEffects.None,
            0f
        );
        
        // Pulse effect when about to execute - flickering
        if (progress > 0.7f)
        {
            // In the last 30% of the warning this makes three full flashes between 0 and 1.
            float pulse = MathF.Sin((progress - 0.7f) / 0.3f * MathF.PI * 6f) * 0.5f + 0.5f;
            Color pulseColor = new Color(1f, 0.6f, 0.2f, pulse * 0.4f);
            
            spriteBatch.Draw(
                _coneTexture,
                screenPos,
                null,
                pulseColor,
                adjustedRotation,
                origin,
                coneScale * 1.02f,
                SpriteEffects.None,
                0f
            );
        }
    }

    private void DrawCircleIndicator(SpriteBatch spriteBatch, Vector2 screenPos, float scale, float progress)
    {
        if (_circleTexture == null)
            return;

        // More red for visibility - stronger red as it approaches execution
        float redness = 0.5f + progress * 0.5f;
        Color color = new Color(redness, 0f, 0f, 0.7f + progress * 0.25f);
        Vector2 origin = new(_circleTexture.Width / 2f, _circleTexture.Height / 2f);
        // The filled circle grows from zero to full size; the outline below stays at full size.
        float actualScale = scale * progress;

        // Isometric circle (flattened)
        Vector2 circleScale = new(actualScale, actualScale * 0.5f);

        spriteBatch.Draw(
            _circleTexture,
            screenPos,
            null,
            color,
            0f, // No rotation
            origin,
            circleScale,
            SpriteEffects.None,
            0f
        );

        // Red outline glow
        Color outlineColor = new Color(1f, 0.3f, 0.3f, 0.7f);
        Vector2 outlineScale = new Vector2(scale, scale * 0.5f); // Full size for outline
        spriteBatch.Draw(
            _circleTexture,
            screenPos,
            null,
            outlineColor * 0.5f,
            0f,
            origin,
            outlineScale,
            SpriteEffects.None,
            0f
        );
    }

    private void DrawLineIndicator(SpriteBatch spriteBatch, Vector2 startPos, Vector2 endPos, float progress)
    {
        if (_pixelTexture == null)
            return;

        Vector2 direction = endPos - startPos;
        float length = direction.Length();
        float angle = MathF.Atan2(direction.Y, direction.X);

        // Pulsing line with red emphasis
        float redPulse = 0.3f + progress * 0.7f;
        // Alpha goes from 0.5 to 0.8 as the line nears execution.
        Color color = new Color(redPulse, 0f, 0f, 0.5f + progress * 0.3f);

        // Draw partial line based on progress
        float actualLength = length * progress;

        // Draw as thick line (height 8 for visibility)
        Rectangle lineRect = new(
            (int)startPos.X,
            (int)startPos.Y,
            (int)actualLength,
            8
        );

        spriteBatch.Draw(
            _pixelTexture,
            lineRect,
            null,
            color,
            angle,
            Vector2.Zero,
            SpriteEffects.None,
            0f
        );
    }

    public void Clear()
    {
        _indicators.Clear();
        _particles.Clear();
    }

    public void Dispose()
    {
        _coneTexture?.Dispose();
        _circleTexture?.Dispose();
        _pixelTexture?.Dispose();
        _particleTexture?.Dispose();
        _glowTexture?.Dispose();
        _indicators.Clear();
        _particles.Clear();
        _initialized = false;
    }
}
