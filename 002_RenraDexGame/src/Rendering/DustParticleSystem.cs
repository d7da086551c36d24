using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Manages dust particle effects for entity movement and actions.
/// Uses a dust sprite sheet laid out as a 2x2 grid of frames.
/// </summary>
public class DustParticleSystem
{
    private class DustParticle
    {
        /// <summary>World position in isometric pixels (used for map-based distance calculation).</summary>
        public float WorldPixelX;
        public float WorldPixelY;
        public float VelocityX;
        public float VelocityY;
        public float Life;
        public float MaxLife;
        public float Alpha;
        public float Scale;
        public float InitialScale;
        public int CurrentFrame;
        public float AnimationTime;
    }
    
    private readonly List<DustParticle> _particles = new();
    private readonly Random _random = new();
    private Texture2D? _dustTexture;
    private GraphicsDevice? _graphicsDevice;
    private int _frameWidth = 64;
    private int _frameHeight = 64;
    
    private const int SpriteSheetColumns = 2;
    private const int SpriteSheetRows = 2;
    private const int TotalFrames = 4; // 0..3
    private const float FrameDuration = 0.15f; // Time per frame (150ms)
    private const float TileWidth = 64.0f;
    private const float TileHeight = 32.0f;
    private const float WalkDustInterval = 0.3f; // Seconds between walk dust
    private const float RunDustInterval = 0.15f; // Seconds between run dust
    private const int WalkDustCount = 2; // Particles per walk dust event
    private const int RunDustCount = 3; // Particles per run dust event
    private const int JumpDustCount = 5; // Particles per jump dust event
    private const int LandingDustCount = 12; // Particles per landing dust event
    
    // Per-entity dust timers
    private readonly Dictionary<uint, float> _walkDustTimers = new();
    /// <summary>
    /// Entries are never removed, so ids that stop appearing keep their last state; an id that
    /// returns mid-jump then lands with no launch dust.
    /// </summary>
    private readonly Dictionary<uint, bool> _wasJumping = new();
    
    /// <summary>
    /// Initialize the dust particle system graphics resources.
    /// </summary>
    public void Initialize(GraphicsDevice graphicsDevice, string? contentPath = null)
    {
        _graphicsDevice = graphicsDevice;
        
        // Load the dust sprite sheet (1.dds)
        bool loaded = false;
        if (!string.IsNullOrEmpty(contentPath))
        {
            // Try effect/dust/1.dds first, then models/effect/dust/1.dds
            string[] candidates = {
                Path.Combine(contentPath, "effect", "dust", "1.dds"),
                Path.Combine(contentPath, "models", "effect", "dust", "1.dds"),
                Path.Combine(Path.GetDirectoryName(contentPath) ?? "", "models", "effect", "dust", "1.dds"),
            };
            
            foreach (var path in candidates)
            {
                if (RenraDex.Core.Content.ContentFile.Exists(path))
                {
                    _dustTexture = LoadDdsTextureNoMipmaps(graphicsDevice, path);
                    if (_dustTexture != null)
                    {
                        loaded = true;
                        // 2x2 frames in the sprite sheet
                        _frameWidth = _dustTexture.Width / SpriteSheetColumns;
                        _frameHeight = _dustTexture.Height / SpriteSheetRows;
                        RenraDex.Core.LogFile.Write($"[DustParticle] Loaded dust texture from '{path}' ({_dustTexture.Width}x{_dustTexture.Height}, frame={_frameWidth}x{_frameHeight})");
                        break;
                    }
                }
            }
        }
        
        if (!loaded)
        {
            RenraDex.Core.LogFile.Write("[DustParticle] Using fallback procedural texture");
            CreateFallbackTexture(graphicsDevice);
        }
    }
    
    /// <summary>
    /// Creates a procedural 128x128 fallback texture.
    /// </summary>
    private void CreateFallbackTexture(GraphicsDevice graphicsDevice)
    {
        int texSize = 128;
        _dustTexture = new Texture2D(graphicsDevice, texSize, texSize);
        var data = new Color[texSize * texSize];
        
        _frameWidth = texSize / 2;  // 64
        _frameHeight = texSize / 2; // 64
        
        // Draw 4 dust frames in 2x2 grid with fade and scale variations
        for (int row = 0; row < 2; row++)
        {
            for (int col = 0; col < 2; col++)
            {
                int frameIndex = row * 2 + col;
                float fadeFactor = 1.0f - (frameIndex * 0.2f); // Fade over time
                float scaleFactor = 1.0f + (frameIndex * 0.1f); // Scale up slightly
                
                int startX = col * _frameWidth;
                int startY = row * _frameHeight;
                
                // Draw a soft circular dust puff
                float centerX = _frameWidth / 2f;
                float baseRadius = _frameWidth / 2f * scaleFactor;
                
                for (int y = 0; y < _frameHeight; y++)
                {
                    for (int x = 0; x < _frameWidth; x++)
                    {
                        // Offset from the frame centre
                        float noiseX = x - centerX + 0.5f;
                        // Uses centerX for both axes because the frames are square, 64x64 here.
                        float noiseY = y - centerX + 0.5f;
                        float dist = MathF.Sqrt(noiseX * noiseX + noiseY * noiseY);
                        // With baseRadius 32 for frame 0, a pixel 16 away has alpha (1-0.5)^2 =
                        // 0.25 before the fade factor.
                        float alpha = Math.Clamp(1.0f - (dist / baseRadius), 0.0f, 1.0f);
                        alpha = alpha * alpha * fadeFactor; // Soft falloff with fade
                        
                        int px = startX + x;
                        int py = startY + y;
                        // Dust color: tan/brown
                        data[py * texSize + px] = new Color(0.7f, 0.6f, 0.5f, alpha);
                    }
                }
            }
        }
        
        _dustTexture.SetData(data);
    }
    
    /// <summary>
    /// Loads a DDS texture WITHOUT generating mipmaps.
    /// </summary>
    private Texture2D? LoadDdsTextureNoMipmaps(GraphicsDevice graphicsDevice, string filePath)
    {
        try
        {
            using var stream = RenraDex.Core.Content.ContentFile.OpenRead(filePath);
            using var reader = new BinaryReader(stream);
            
            // Read DDS magic number "DDS " (0x20534444)
            uint magic = reader.ReadUInt32();
            if (magic != 0x20534444)
            {
                RenraDex.Core.LogFile.Write("[DustParticle] Invalid DDS file: missing magic number");
                return null;
            }
            
            // Read DDS_HEADER (124 bytes)
            uint headerSize = reader.ReadUInt32();     // Should be 124
            uint headerFlags = reader.ReadUInt32();
            uint height = (uint)reader.ReadInt32();
            uint width = (uint)reader.ReadInt32();
            uint pitchOrLinearSize = reader.ReadUInt32();
            uint depth = reader.ReadUInt32();
            uint mipMapCount = reader.ReadUInt32();
            
            // Skips DDS_HEADER reserved fields, landing on the pixel format at offset 76 from the
            // file start.
            reader.ReadBytes(44); // Reserved
            
            // Read DDS_PIXELFORMAT (32 bytes) - starts at offset 76
            uint pfSize = reader.ReadUInt32();       // Should be 32
            uint pfFlags = reader.ReadUInt32();      // DDPF_ flags
            uint fourCC = reader.ReadUInt32();       // FourCC code (0 for uncompressed)
            uint rgbBitCount = reader.ReadUInt32();      // Total bits per pixel
            uint rBitMask = reader.ReadUInt32();
            uint gBitMask = reader.ReadUInt32();
            uint bBitMask = reader.ReadUInt32();
            uint aBitMask = reader.ReadUInt32();
            
            // Skip caps fields (16 bytes)
            reader.ReadBytes(16);
            
            // Skip trailing reserved field (4 bytes); pixel data starts at offset 128
            reader.ReadUInt32();
            
            // Determine surface format
            SurfaceFormat surfaceFormat;
            int bytesPerBlock = 0;
            bool isCompressed = false;
            
            // DDPF_FOURCC = 0x00000004
            if ((pfFlags & 0x00000004) != 0)
            {
                // Compressed format - check FourCC
                string fourCCStr = System.Text.Encoding.ASCII.GetString(System.BitConverter.GetBytes(fourCC));
                // BitConverter yields host byte order; on little-endian hosts the four bytes read
                // back in file order as the FourCC text.
                switch (fourCCStr)
                {
                    case "DXT1":
                        surfaceFormat = SurfaceFormat.Dxt1;
                        isCompressed = true;
                        bytesPerBlock = 8;
                        break;
                    case "DXT3":
                        surfaceFormat = SurfaceFormat.Dxt3;
                        isCompressed = true;
                        bytesPerBlock = 16;
                        break;
                    case "DXT5":
                        surfaceFormat = SurfaceFormat.Dxt5;
                        isCompressed = true;
                        bytesPerBlock = 16;
                        break;
                    default:
                        // Unknown FourCC codes fall through as uncompressed Color, sizing reads
                        // from rgbBitCount and defaulting to 4 bytes per pixel.
                        surfaceFormat = SurfaceFormat.Color;
                        break;
                }
                RenraDex.Core.LogFile.Write($"[DustParticle] DDS format: {fourCCStr}, compressed={isCompressed}");
            }
            // DDPF_RGB = 0x00000040
            else if ((pfFlags & 0x00000040) != 0)
            {
                // Uncompressed format - determine bit depth and format
                if (rgbBitCount == 32)
                {
                    surfaceFormat = SurfaceFormat.Color; // BGRA
                }
                else if (rgbBitCount == 16)
                {
                    surfaceFormat = SurfaceFormat.Bgr565;
                }
                else if (rgbBitCount == 24)
                {
                    surfaceFormat = SurfaceFormat.Color; // Will convert BGR to BGRA
                }
                else
                {
                    surfaceFormat = SurfaceFormat.Color; // Fallback
                }
                RenraDex.Core.LogFile.Write($"[DustParticle] DDS format: RGB{rgbBitCount}");
            }
            else
            {
                surfaceFormat = SurfaceFormat.Color;
                RenraDex.Core.LogFile.Write("[DustParticle] DDS format: unknown, using Color");
            }
            
            // The texture is created with no mip chain, and only the top level is read; stored mip
            // levels after it are ignored.
            var texture = new Texture2D(graphicsDevice, (int)width, (int)height, false, surfaceFormat);
            
            if (isCompressed)
            {
                // DXT stores 4x4 pixel blocks; a 130x66 image needs 33x17 blocks, times 8 bytes
                // for DXT1 = 4488 bytes.
                int blocksWide = Math.Max(1, ((int)width + 3) / 4);
                int blocksHigh = Math.Max(1, ((int)height + 3) / 4);
                int totalSize = blocksWide * blocksHigh * bytesPerBlock;
                byte[] data = reader.ReadBytes(totalSize);
                texture.SetData(data);
            }
            else
            {
                // Uncompressed data - read according to bit count
                int bytesPerPixel = (int)(rgbBitCount / 8);
                // A zero bit count, as in the unknown-format branch, is read as 32-bit pixels.
                if (bytesPerPixel == 0) bytesPerPixel = 4;
                
                byte[] data = reader.ReadBytes((int)(width * height * bytesPerPixel));
                
                // For 24-bit pixels, convert to 32-bit RGBA
                if (bytesPerPixel == 3)
                {
                    var rgbaData = new byte[width * height * 4];
                    int srcIdx = 0;
                    int dstIdx = 0;
                    // Bytes are reordered to R,G,B as the red mask says (0xFF means red comes
                    // first, otherwise blue does) and alpha becomes opaque, matching the R,G,B,A
                    // layout of the Color surface.
                    int rOff = rBitMask == 0xFF ? 0 : 2;
                    while (srcIdx < data.Length)
                    {
                        rgbaData[dstIdx] = data[srcIdx + rOff]; // R
                        rgbaData[dstIdx + 1] = data[srcIdx + 1]; // G
                        rgbaData[dstIdx + 2] = data[srcIdx + 2 - rOff]; // B
                        rgbaData[dstIdx + 3] = 255;          // A
                        srcIdx += 3;
                        dstIdx += 4;
                    }
                    texture.SetData(rgbaData);
                }
                else
                {
                    // 32-bit data stored as B,G,R,A is reordered to R,G,B,A for the Color surface
                    if (bytesPerPixel == 4 && rBitMask == 0x00FF0000)
                    {
                        for (int i = 0; i + 3 < data.Length; i += 4)
                        {
                            byte b = data[i];
                            data[i] = data[i + 2];
                            data[i + 2] = b;
                        }
                    }
                    texture.SetData(data);
                }
            }
            
            return texture;
        }
        catch (Exception ex)
        {
            RenraDex.Core.LogFile.Write($"[DustParticle] Failed to load DDS: {ex.Message}");
            return null;
        }
    }
    
    /// <summary>
    /// Gets the source rectangle for a specific frame from the 2x2 sprite sheet.
    /// </summary>
    private Rectangle GetFrameSourceRect(int frameIndex)
    {
        // Clamping keeps out-of-range frame indices inside the four-cell sheet instead of reading
        // past it.
        frameIndex = Math.Clamp(frameIndex, 0, TotalFrames - 1);
        int col = frameIndex % SpriteSheetColumns;
        int row = frameIndex / SpriteSheetColumns;
        return new Rectangle(col * _frameWidth, row * _frameHeight, _frameWidth, _frameHeight);
    }

    /// <summary>
    /// Convert entity tile coordinates to isometric screen position in PIXELS.
    /// </summary>
    private Vector2 EntityToWorldPixels(float entityX, float entityY)
    {
        // Half a 64-wide tile is 32; tile (3,1) maps to pixel (64, 32).
        float pixelX = (entityX - entityY) * (TileWidth / 2f);
        float pixelY = (entityX + entityY) * (TileHeight / 2f);
        return new Vector2(pixelX, pixelY);
    }
    
    /// <summary>
    /// Update particle system with entity states.
    /// </summary>
    public void Update(float deltaTime, IEnumerable<(uint entityId, float entityX, float entityY, bool isMoving, bool isJumping, bool isRunning)> entities)
    {
        // Update existing particles
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            var particle = _particles[i];
            particle.Life -= deltaTime;
            particle.AnimationTime += deltaTime;
            
            if (particle.Life <= 0)
            {
                // Walking backwards lets RemoveAt run without skipping the element that shifts
                // into slot i.
                _particles.RemoveAt(i);
                continue;
            }
            
            // Update physics (in world pixel space)
            particle.WorldPixelX += particle.VelocityX * deltaTime;
            particle.WorldPixelY += particle.VelocityY * deltaTime;
            
            // Positive Y is down on screen, so this slowly cancels the upward launch velocity.
            particle.VelocityY += 50.0f * deltaTime; // Slight gravity (pulls down)
            
            // Fade out over the particle's life
            particle.Alpha = Math.Clamp(particle.Life / particle.MaxLife, 0.0f, 1.0f);
            
            // Scale down over time
            particle.Scale = particle.InitialScale * (0.5f + 0.5f * particle.Alpha);
            
            // Update animation frame (4 frames in 2x2 grid, cycling through)
            particle.CurrentFrame = (int)(particle.AnimationTime / FrameDuration) % TotalFrames;
        }
        
        // Generate dust for moving entities
        foreach (var (entityId, entityX, entityY, isMoving, isJumping, isRunning) in entities)
        {
            var worldPixels = EntityToWorldPixels(entityX, entityY);
            
            // Track jump state changes for landing/launch dust
            bool wasJumping = _wasJumping.GetValueOrDefault(entityId, false);
            // Stored before the checks below, so each transition fires once per change of state.
            _wasJumping[entityId] = isJumping;
            
            // Landing dust: detect jump -> not jumping transition
            if (wasJumping && !isJumping)
            {
                // Landing and launch checks are exclusive, so one entity never gets both in the
                // same update.
                SpawnLandingDust(worldPixels.X, worldPixels.Y);
            }
            // Launch dust: detect not jumping -> jumping transition
            if (!wasJumping && isJumping)
            {
                SpawnJumpDust(worldPixels.X, worldPixels.Y);
            }
            
            // Walking/Running dust: emit at intervals when moving (not jumping)
            if (isMoving && !isJumping)
            {
                float dustTimer = _walkDustTimers.GetValueOrDefault(entityId, 0f);
                dustTimer -= deltaTime;
                float dustInterval = isRunning ? RunDustInterval : WalkDustInterval;
                int dustCount = isRunning ? RunDustCount : WalkDustCount;
                
                // A timer of 0 (new or just stopped) emits on the first moving frame, then every
                // interval.
                if (dustTimer <= 0f)
                {
                    SpawnMovementDust(worldPixels.X, worldPixels.Y, dustCount, isRunning);
                    dustTimer = dustInterval;
                }
                _walkDustTimers[entityId] = dustTimer;
            }
            else
            {
                // Reset walk dust timer when not moving
                _walkDustTimers[entityId] = 0f;
            }
        }
    }
    
    /// <summary>
    /// Spawn walking/running dust particles at world pixel position.
    /// </summary>
    private void SpawnMovementDust(float worldPixelX, float worldPixelY, int count, bool isRunning)
    {
        for (int i = 0; i < count; i++)
        {
            // Full circle for X spread, but Abs on sine below keeps every walk puff rising.
            float angle = (float)(_random.NextDouble() * Math.PI * 2);
            float speed = 15 + (float)_random.NextDouble() * 25;
            if (isRunning) speed *= 1.3f;
            
            _particles.Add(new DustParticle
            {
                WorldPixelX = worldPixelX + ((float)(_random.NextDouble() - 0.5) * 20),
                WorldPixelY = worldPixelY + ((float)_random.NextDouble() * 10), // Below feet (isometric Y increases downward)
                VelocityX = MathF.Cos(angle) * speed,
                VelocityY = -MathF.Abs(MathF.Sin(angle)) * speed * 0.5f - 15f, // Lift upward
                Life = 0.4f + (float)_random.NextDouble() * 0.3f,
                MaxLife = 0.7f,
                Alpha = 0.5f,
                Scale = 0.15f + (float)_random.NextDouble() * 0.1f,
                InitialScale = 0.25f,
                CurrentFrame = 0,
                AnimationTime = 0f
            });
        }
    }
    
    /// <summary>
    /// Spawn jump launch dust particles at world pixel position.
    /// </summary>
    private void SpawnJumpDust(float worldPixelX, float worldPixelY)
    {
        for (int i = 0; i < JumpDustCount; i++)
        {
            // Half circle: sine is never negative here, so all launch particles go upward.
            float angle = (float)(_random.NextDouble() * Math.PI);
            float speed = 30 + (float)_random.NextDouble() * 40;
            
            _particles.Add(new DustParticle
            {
                WorldPixelX = worldPixelX + ((float)(_random.NextDouble() - 0.5) * 30),
                WorldPixelY = worldPixelY,
                VelocityX = MathF.Cos(angle) * speed * 1.5f,
                VelocityY = -MathF.Sin(angle) * speed - 20f, // Strong upward burst
                Life = 0.5f + (float)_random.NextDouble() * 0.3f,
                MaxLife = 0.8f,
                Alpha = 0.6f,
                Scale = 0.2f + (float)_random.NextDouble() * 0.15f,
                InitialScale = 0.35f,
                CurrentFrame = 0,
                AnimationTime = 0f
            });
        }
    }
    
    /// <summary>
    /// Spawn landing dust particles at world pixel position.
    /// </summary>
    private void SpawnLandingDust(float worldPixelX, float worldPixelY)
    {
        for (int i = 0; i < LandingDustCount; i++)
        {
            float angle = (float)(_random.NextDouble() * Math.PI * 2);
            float speed = 40 + (float)_random.NextDouble() * 60;
            
            _particles.Add(new DustParticle
            {
                WorldPixelX = worldPixelX + ((float)(_random.NextDouble() - 0.5) * 40),
                WorldPixelY = worldPixelY + ((float)_random.NextDouble() * 5), // Slightly below ground level
                VelocityX = MathF.Cos(angle) * speed,
                VelocityY = -MathF.Abs(MathF.Sin(angle)) * speed * 0.6f - 30f, // Bursting upward
                Life = 0.6f + (float)_random.NextDouble() * 0.4f,
                MaxLife = 1.0f,
                Alpha = 0.7f,
                Scale = 0.25f + (float)_random.NextDouble() * 0.2f,
                InitialScale = 0.45f,
                CurrentFrame = 0,
                AnimationTime = 0f
            });
        }
    }
    
    /// <summary>
    /// Draw all dust particles.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Func<Vector2, Vector2> worldPixelToScreen, float playerEntityX = 0f, float playerEntityY = 0f, int renderDistTiles = 0, float renderScale = 1f)
    {
        if (_dustTexture == null) return;
        
        // Pre-calculate distance threshold squared to avoid sqrt per particle
        float maxDistSq = (float)renderDistTiles * renderDistTiles;
        
        foreach (var particle in _particles)
        {
            // Distance filtering in entity tile space (when renderDistTiles > 0)
            if (renderDistTiles > 0)
            {
                // Convert world pixel back to entity tile space
                float entityX = (particle.WorldPixelX / (TileWidth / 2f) + particle.WorldPixelY / (TileHeight / 2f)) / 2.0f;
                float entityY = ((particle.WorldPixelY / (TileHeight / 2f)) - particle.WorldPixelX / (TileWidth / 2f)) / 2.0f;
                
                float dx = entityX - playerEntityX;
                float dy = entityY - playerEntityY;
                float distSq = dx * dx + dy * dy;
                if (distSq > maxDistSq)
                    continue;
            }
            
            // Convert world pixel position to screen position
            var pos = worldPixelToScreen(new Vector2(particle.WorldPixelX, particle.WorldPixelY));
            
            var sourceRect = GetFrameSourceRect(particle.CurrentFrame);
            var color = new Color(1.0f, 1.0f, 1.0f, particle.Alpha);
            
            spriteBatch.Draw(
                _dustTexture,
                pos,
                sourceRect,
                color,
                0f,
                new Vector2(_frameWidth / 2f, _frameHeight / 2f),
                particle.Scale * renderScale,
                SpriteEffects.None,
                0f
            );
        }
    }
    
    public void Dispose()
    {
        _dustTexture?.Dispose();
        _particles.Clear();
    }
}
