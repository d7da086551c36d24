using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Models.Items;
using RenraDex.Game.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Manages combat visual effects like blood splatter, hit indicators, and weapon slash effects
/// that appear when an entity is hit.
/// </summary>
public class CombatEffectSystem
{
    private readonly List<CombatEffect> _effects = new();
    private readonly Random _random = new();
    
    private Texture2D? _bloodTexture;
    private Texture2D? _hitTexture;
    private Texture2D? _slashArcTexture;
    private Texture2D? _smashTexture;
    private Texture2D? _thrustTexture;
    private GraphicsDevice? _graphicsDevice;
    
    // Frame dimensions for animated textures
    private int _bloodFrameWidth = 64;
    private int _bloodFrameHeight = 64;
    private int _bloodFrameCount = 7;
    private int _hitFrameWidth = 128;
    private int _hitFrameHeight = 128;
    private int _slashArcWidth = 128;
    private int _slashArcHeight = 64;
    private int _smashWidth = 96;
    private int _smashHeight = 96;
    private int _thrustWidth = 128;
    private int _thrustHeight = 32;
    
    // Tile dimensions (same as isometric grid)
    private const float TileWidth = 64f;
    private const float TileHeight = 32f;
    
    // Duration for each effect type (in seconds)
    private const float BloodEffectDuration = 3.0f;  // Blood splatter stays on ground
    private const float HitEffectDuration = 0.4f;    // Hit flash is brief
    private const float BloodFrameDuration = 0.1f;   // Each blood frame lasts 0.1s
    private const float WeaponSlashDuration = 0.5f;  // Weapon slash effect duration
    
    /// <summary>
    /// Initializes the combat effect system with graphics device and loads textures.
    /// </summary>
    public void Initialize(GraphicsDevice graphicsDevice, string? contentPath = null)
    {
        _graphicsDevice = graphicsDevice;
        
        var textureLoader = new TextureLoader(graphicsDevice);
        
        // Try multiple paths for blood effect
        string[] bloodPaths = new string[]
        {
            // Models/effect/blood/1.dds
            "effect/blood/1.dds",
            "models/effect/blood/1.dds",
            // Other possible locations
            "ani/effect/blood/1.dds",
            "c3/effect/blood/1.dds",
            "textures/effect/blood/1.dds",
            "effect/blood.dds",
            "models/effect/blood.dds",
            "effect/blood/blood.dds",
            "effect/blood/1.png",
            "models/effect/blood/1.png"
        };
        
        // First, list available files to debug
        if (GameContentManager.IsInitialized)
        {
            // Only used for logging. Take caps the wildcard enumeration so the log line stays
            // short on large content sets.
            var allEffectFiles = GameContentManager.EnumerateFiles("**/effect/**/*.*").Take(20).ToList();
            if (allEffectFiles.Any())
            {
                LogFile.Write($"[CombatEffect] Available effect files: {string.Join(", ", allEffectFiles)}");
            }
            else
            {
                // Try to find blood-related files
                var bloodFiles = GameContentManager.EnumerateFiles("**/*blood*.*").Take(10).ToList();
                if (bloodFiles.Any())
                {
                    LogFile.Write($"[CombatEffect] Found blood-related files: {string.Join(", ", bloodFiles)}");
                }
            }
        }
        
        foreach (var path in bloodPaths)
        {
            // Paths are tried in order and the first one that loads is kept. Each failed attempt
            // sets _bloodTexture back to null, so when the loop ends the field is either the
            // texture found or null.
            _bloodTexture = textureLoader.LoadTextureFromContent(path);
            if (_bloodTexture != null)
            {
                // A loaded texture is treated as a single frame: its full size becomes the frame
                // size and origin, replacing the 64x64 defaults.
                _bloodFrameWidth = _bloodTexture.Width;
                _bloodFrameHeight = _bloodTexture.Height;
                LogFile.Write($"[CombatEffect] Loaded blood texture from '{path}' ({_bloodTexture.Width}x{_bloodTexture.Height})");
                break;
            }
        }
        
        // Try multiple paths for hit effect
        string[] hitPaths = new string[]
        {
            // Models/effect/hit/1.dds
            "effect/hit/1.dds",
            "models/effect/hit/1.dds"
        };
        
        foreach (var path in hitPaths)
        {
            _hitTexture = textureLoader.LoadTextureFromContent(path);
            if (_hitTexture != null)
            {
                _hitFrameWidth = _hitTexture.Width;
                _hitFrameHeight = _hitTexture.Height;
                LogFile.Write($"[CombatEffect] Loaded hit texture from '{path}' ({_hitTexture.Width}x{_hitTexture.Height})");
                break;
            }
        }
        
        // Fallback: create procedural textures if not found or failed to load
        if (_bloodTexture == null)
        {
            LogFile.Write($"[CombatEffect] Using fallback blood texture");
            CreateFallbackBloodTexture(graphicsDevice);
        }
        if (_hitTexture == null)
        {
            LogFile.Write($"[CombatEffect] Using fallback hit texture");
            CreateFallbackHitTexture(graphicsDevice);
        }
        
        // Create slash effect textures
        LogFile.Write($"[CombatEffect] Creating slash effect textures");
        CreateSlashArcTexture(graphicsDevice);
        CreateSmashTexture(graphicsDevice);
        CreateThrustTexture(graphicsDevice);
    }
    
    /// <summary>
    /// Creates a fallback blood splatter texture procedurally.
    /// </summary>
    private void CreateFallbackBloodTexture(GraphicsDevice graphicsDevice)
    {
        int size = 128;
        _bloodTexture = new Texture2D(graphicsDevice, size, size);
        
        Color[] pixels = new Color[size * size];
        float centerX = size / 2f;
        float centerY = size / 2f;
        
        // Create irregular blood splatter shape
        var splatPoints = new[]
        {
            (centerX, centerY, size * 0.4f, 1.0f),           // Main center
            (centerX - 15, centerY - 10, size * 0.25f, 0.8f), // Upper left
            (centerX + 20, centerY - 5, size * 0.2f, 0.7f),   // Right
            (centerX - 10, centerY + 15, size * 0.22f, 0.75f),// Lower left
            (centerX + 8, centerY + 18, size * 0.18f, 0.6f),  // Lower right
        };
        
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float maxIntensity = 0;
                
                foreach (var (cx, cy, radius, intensity) in splatPoints)
                {
                    float dx = x - cx;
                    float dy = y - cy;
                    float dist = MathF.Sqrt(dx * dx + dy * dy);
                    
                    // Add some noise to edges for irregular shape
                    float angle = MathF.Atan2(dy, dx);
                    float noiseFactor = MathF.Sin(angle * 5) * 0.15f + MathF.Sin(angle * 8) * 0.1f;
                    float adjustedRadius = radius * (1 + noiseFactor);
                    
                    if (dist < adjustedRadius)
                    {
                        float localIntensity = (1 - dist / adjustedRadius) * intensity;
                        maxIntensity = MathF.Max(maxIntensity, localIntensity);
                    }
                }
                
                // Create blood color (dark red with variations)
                maxIntensity = Math.Clamp(maxIntensity, 0, 1);
                // Pixels under 1% strength become fully transparent, which removes a faint fringe
                // around the blob edges.
                if (maxIntensity > 0.01f)
                {
                    // Deep red blood color
                    pixels[y * size + x] = new Color(0.4f, 0.02f, 0.02f, maxIntensity);
                }
                else
                {
                    pixels[y * size + x] = Color.Transparent;
                }
            }
        }
        
        _bloodTexture.SetData(pixels);
        _bloodFrameWidth = size;
        _bloodFrameHeight = size;
    }
    
    /// <summary>
    /// Loads a DDS texture from file.
    /// </summary>
    private Texture2D? LoadDdsTexture(GraphicsDevice graphicsDevice, string filePath)
    {
        try
        {
            using var stream = ContentFile.OpenRead(filePath);
            using var reader = new BinaryReader(stream);
            
            // Read DDS header (simplified - assumes DXT5 or uncompressed)
            uint magic = reader.ReadUInt32();
            // The "DDS " magic number read little-endian. Anything else gives null rather than an
            // exception.
            if (magic != 0x20534444) // "DDS "
                return null;
            
            reader.ReadUInt32(); // header size
            reader.ReadUInt32(); // flags
            int height = reader.ReadInt32();
            int width = reader.ReadInt32();
            reader.ReadUInt32(); // pitch
            reader.ReadUInt32(); // depth
            reader.ReadInt32(); // mipMapCount
            // Skipping 44 bytes takes the header to the pixel-format block, which starts at byte
            // 76 of the file, and the 16 + 4 bytes skipped later bring it to the pixel data at
            // byte 128. Reading fields out of order would shift every later value.
            reader.ReadBytes(44); // reserved
            
            // Pixel format
            reader.ReadUInt32(); // size
            uint pfFlags = reader.ReadUInt32();
            uint fourCC = reader.ReadUInt32();
            uint rgbBitCount = reader.ReadUInt32();
            uint rBitMask = reader.ReadUInt32();
            uint gBitMask = reader.ReadUInt32();
            uint bBitMask = reader.ReadUInt32();
            uint aBitMask = reader.ReadUInt32();
            
            reader.ReadBytes(16); // caps
            reader.ReadUInt32(); // reserved
            
            // Determine format
            SurfaceFormat format = SurfaceFormat.Color;
            int blockSize = 0;
            bool isCompressed = false;
            
            if ((pfFlags & 0x4) != 0) // DDPF_FOURCC - compressed
            {
                string fourCCStr = System.Text.Encoding.ASCII.GetString(BitConverter.GetBytes(fourCC));
                format = fourCCStr switch
                {
                    "DXT1" => SurfaceFormat.Dxt1,
                    "DXT3" => SurfaceFormat.Dxt3,
                    "DXT5" => SurfaceFormat.Dxt5,
                    _ => SurfaceFormat.Color
                };
                isCompressed = format == SurfaceFormat.Dxt1 || format == SurfaceFormat.Dxt3 || format == SurfaceFormat.Dxt5;
                // DXT1 stores 8 bytes per 4x4 block and DXT3/DXT5 store 16.
                blockSize = format == SurfaceFormat.Dxt1 ? 8 : 16;
            }
            else if ((pfFlags & 0x40) != 0) // DDPF_RGB - uncompressed
            {
                format = rgbBitCount switch
                {
                    32 => SurfaceFormat.Color,
                    24 => SurfaceFormat.Color,
                    16 => SurfaceFormat.Bgr565,
                    _ => rgbBitCount >= 32 ? SurfaceFormat.Color : SurfaceFormat.Color
                };
            }
            
            var texture = new Texture2D(graphicsDevice, width, height, false, format);
            
            if (isCompressed)
            {
                // Compressed format - calculate size differently
                int blocksWide = Math.Max(1, (width + 3) / 4);
                int blocksHigh = Math.Max(1, (height + 3) / 4);
                int dataSize = blocksWide * blocksHigh * blockSize;
                byte[] data = reader.ReadBytes(dataSize);
                texture.SetData(data);
            }
            else
            {
                // Uncompressed - handle both 24-bit (RGB) and 32-bit (RGBA) formats
                int bytesPerPixel = (int)(rgbBitCount / 8);
                if (bytesPerPixel == 0)
                    bytesPerPixel = 4; // Default to RGBA
                    
                byte[] data = reader.ReadBytes(width * height * bytesPerPixel);
                
                // Convert to RGBA if needed (24-bit RGB to 32-bit RGBA)
                if (bytesPerPixel == 3)
                {
                    byte[] rgbaData = new byte[width * height * 4];
                    int srcIdx = 0, dstIdx = 0;
                    // The red mask gives the byte order: 0xFF means red comes first, otherwise blue does.
                    int rOff = rBitMask == 0xFF ? 0 : 2;
                    while (srcIdx < data.Length)
                    {
                        rgbaData[dstIdx] = data[srcIdx + rOff]; // R
                        rgbaData[dstIdx + 1] = data[srcIdx + 1]; // G
                        rgbaData[dstIdx + 2] = data[srcIdx + 2 - rOff]; // B
                        rgbaData[dstIdx + 3] = 255;             // A (fully opaque)
                        srcIdx += 3;
                        dstIdx += 4;
                    }
                    texture.SetData(rgbaData);
                }
                else
                {
                    // A red mask of 0xFF0000 stores 32-bit pixels as B,G,R,A; swap to R,G,B,A.
                    if (bytesPerPixel == 4 && rBitMask == 0x00FF0000)
                        for (int i = 0; i + 3 < data.Length; i += 4)
                            (data[i], data[i + 2]) = (data[i + 2], data[i]);
                    texture.SetData(data);
                }
            }
            
            return texture;
        }
        catch (Exception ex)
        {
            LogFile.Write($"[CombatEffect] Failed to load DDS: {ex.Message}");
            return null;
        }
    }
    
    /// <summary>
    /// Creates a fallback hit effect texture procedurally.
    /// </summary>
    private void CreateFallbackHitTexture(GraphicsDevice graphicsDevice)
    {
        int size = 64;
        _hitTexture = new Texture2D(graphicsDevice, size, size);
        
        Color[] pixels = new Color[size * size];
        float centerX = size / 2f;
        float centerY = size / 2f;
        float radius = size / 2f;
        
        // Create a star/impact burst effect
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - centerX + 0.5f;
                float dy = y - centerY + 0.5f;
                float dist = MathF.Sqrt(dx * dx + dy * dy);
                
                // Star pattern with 8 points
                float angle = MathF.Atan2(dy, dx);
                float starFactor = MathF.Sin(angle * 8) * 0.3f + 0.7f;
                
                // Radial gradient from center
                float intensity = Math.Clamp(1 - dist / (radius * starFactor), 0, 1);
                intensity = intensity * intensity; // Soften falloff
                
                // Yellow-white impact color
                pixels[y * size + x] = new Color(1.0f, 0.9f, 0.5f, intensity);
            }
        }
        
        _hitTexture.SetData(pixels);
        _hitFrameWidth = size;
        _hitFrameHeight = size;
    }
    
    /// <summary>
    /// Creates the slash arc texture (wide 180 degree arc for swords/cutting weapons).
    /// </summary>
    private void CreateSlashArcTexture(GraphicsDevice graphicsDevice)
    {
        int width = 128;
        int height = 64;
        _slashArcTexture = new Texture2D(graphicsDevice, width, height);

        Color[] pixels = new Color[width * height];
        float centerX = width / 2f;
        // The circle's centre sits 115 px below a 64 px texture, with a 89.6 px radius, so only
        // its top cap crosses the texture, as a shallow band that bulges upward.
        float centerY = height * 1.8f; // Put center far below for concave arc
        float radius = height * 1.4f;
        float arcWidth = 4f;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float dx = x - centerX;
                float dy = y - centerY;
                float dist = MathF.Sqrt(dx * dx + dy * dy);

                if (dy < 0) // Only above center
                {
                    float dist_from_radius = MathF.Abs(dist - radius);
                    if (dist_from_radius < arcWidth)
                    {
                        float intensity = 1.0f - dist_from_radius / arcWidth;
                        intensity = MathF.Pow(intensity, 0.5f); // Slower falloff for brighter line

                        // Taper the Left/Right ends
                        float normalizedXDist = MathF.Abs(dx) / (width / 2f);
                        // Brightness falls to zero at the left and right edges along a quadratic,
                        // so the arc ends in points instead of being cut off.
                        float horizontalTaper = 1.0f - MathF.Pow(normalizedXDist, 2f);
                        intensity *= MathF.Max(0f, horizontalTaper);

                        // Central core of the arc is strictly pure white
                        if (dist_from_radius < arcWidth * 0.3f)
                        {
                            intensity = MathF.Min(1.0f, intensity * 1.5f);
                        }

                        pixels[y * width + x] = new Color(1f, 1f, 1f, intensity);
                    }
                    else
                    {
                        pixels[y * width + x] = Color.Transparent;
                    }
                }
                else
                {
                    pixels[y * width + x] = Color.Transparent;
                }
            }
        }

        _slashArcTexture.SetData(pixels);
        _slashArcWidth = width;
        _slashArcHeight = height;
    }

    /// <summary>
    /// Creates the smash explosion texture (star/impact burst for hammers/clubs).
    /// </summary>
    private void CreateSmashTexture(GraphicsDevice graphicsDevice)
    {
        int width = 96;
        int height = 96;
        _smashTexture = new Texture2D(graphicsDevice, width, height);

        Color[] pixels = new Color[width * height];
        float centerX = width / 2f;
        float centerY = height / 2f;

        var rays = 12; // Number of star points
        float outerRadius = width * 0.47f;
        float innerRadius = width * 0.32f;
        float coreRadius = width * 0.12f;
        float highlightWidth = 3f;
        float sharpness = 4f;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float dx = x - centerX;
                float dy = y - centerY;
                float dist = MathF.Sqrt(dx * dx + dy * dy);
                float angle = MathF.Atan2(dy, dx);
                // The angle is moved into [0, 2π) so the ray index runs from 0 to 11 with no
                // negative values.
                if (angle < 0) angle += MathF.PI * 2;

                float rayFInfo = (angle / (MathF.PI * 2)) * rays;
                int rayIndex = (int)MathF.Floor(rayFInfo);
                float localT = rayFInfo - rayIndex;

                // This triangle wave is 1 at the middle of each 30° sector and 0 at its edges.
                // Raising it to the 4th power makes the spikes thin.
                float rayPeak = 1.0f - MathF.Abs(2 * localT - 1.0f);
                float envelope = MathF.Pow(rayPeak, sharpness);
                // Sectors alternate between the long (45 px) and short (about 30.7 px) spike
                // length.
                float maxLen = (rayIndex % 2 == 0) ? outerRadius : innerRadius;

                float maxRadiusAtAngle = coreRadius + envelope * (maxLen - coreRadius);

                float intensity = 0f;
                if (dist <= maxRadiusAtAngle)
                {
                    float edgeDist = maxRadiusAtAngle - dist;
                    float value = 0.9f;

                    if (edgeDist < highlightWidth)
                        value = 1.0f;

                    if (dist < coreRadius * 1.5f)
                        value = 1.0f;

                    intensity = value;
                }
                else
                {
                    float d2 = dist - maxRadiusAtAngle;
                    // Outside the star the glow runs from 0.3 at the edge down to 0 at 2 px out,
                    // and the 0.01 cut below clears the rest.
                    intensity = (1.0f - d2 / 2f) * 0.3f;
                }

                if (intensity > 0.01f)
                {
                    pixels[y * width + x] = new Color(1f, 1f, 1f, intensity);
                }
                else
                {
                    pixels[y * width + x] = Color.Transparent;
                }
            }
        }

        _smashTexture.SetData(pixels);
        _smashWidth = width;
        _smashHeight = height;
    }

    /// <summary>
    /// Creates the thrust effect texture (forward-pointing spike for spears/daggers).
    /// </summary>
    private void CreateThrustTexture(GraphicsDevice graphicsDevice)
    {
        int width = 128;
        int height = 32;
        _thrustTexture = new Texture2D(graphicsDevice, width, height);

        Color[] pixels = new Color[width * height];
        float centerY = height / 2f;
        float innerRadius = 3f;
        float pointStart = width * 0.7f;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float dyAbs = MathF.Abs(y - centerY);
                float intensity = 0f;

                float localT = (float)x / (float)width;
                // The shaft widens from 3 px half-height at the left edge to 4.5 px at the right.
                float localRadius = innerRadius * (1f + localT * 0.5f);

                if (dyAbs < localRadius)
                {
                    intensity = 1.0f - (dyAbs / localRadius);
                    intensity = MathF.Pow(intensity, 0.4f);
                    // The shaft fades in over the first 15% of the width, about 19 px, so the back
                    // end is soft.
                    float fade = MathF.Min(1.0f, x / (width * 0.15f));
                    intensity *= fade;

                    if (dyAbs < localRadius * 0.3f)
                    {
                        intensity = MathF.Min(1.0f, intensity * 1.5f);
                    }
                }

                // Over the last 30% of the width a triangular head narrows from the full
                // half-height to nothing at the tip. It is merged with the shaft by taking the
                // max.
                if (x > pointStart)
                {
                    float pointProgress = (x - pointStart) / (width - pointStart);
                    float maxHalfWidth = height / 2f * (1f - pointProgress);

                    if (dyAbs < maxHalfWidth)
                    {
                        float pointIntensity = 1.0f - (dyAbs / maxHalfWidth);
                        pointIntensity = MathF.Pow(pointIntensity, 0.3f);
                        pointIntensity *= (1.0f - pointProgress * 0.3f);
                        intensity = MathF.Max(intensity, pointIntensity);
                    }
                }

                if (intensity > 0.01f)
                {
                    pixels[y * width + x] = new Color(1f, 1f, 1f, intensity);
                }
                else
                {
                    pixels[y * width + x] = Color.Transparent;
                }
            }
        }

        _thrustTexture.SetData(pixels);
        _thrustWidth = width;
        _thrustHeight = height;
    }

    /// <summary>
    /// This offset is added to the attacker-to-target angle, so 0 keeps a shape pointing straight
    /// along the attack direction, which the thrust spike needs.
    /// </summary>
    private float GetSlashRotation(SlashEffectType slashType) => slashType switch
    {
        SlashEffectType.SwordSlash => MathF.PI * 0.25f,
        SlashEffectType.BladeSlash => 0f,
        SlashEffectType.HookSlash => MathF.PI * 0.15f,
        SlashEffectType.WhipLash => MathF.PI * 0.1f,
        SlashEffectType.AxeChop => MathF.PI * 0.5f,
        SlashEffectType.HammerSmash => MathF.PI * 0.5f,
        SlashEffectType.ClubHit => MathF.PI * 0.4f,
        SlashEffectType.ScepterStrike => MathF.PI * 0.3f,
        SlashEffectType.DaggerStab => 0f,
        SlashEffectType.BowShot => 0f,
        SlashEffectType.GlaiveSlash => MathF.PI * 0.2f,
        SlashEffectType.ScytheSlash => MathF.PI * 0.35f,
        SlashEffectType.PoleaxeSwing => MathF.PI * 0.25f,
        SlashEffectType.LongHammerSmash => MathF.PI * 0.5f,
        SlashEffectType.SpearThrust => 0f,
        SlashEffectType.WandWave => MathF.PI * 0.15f,
        SlashEffectType.HalberdSlash => MathF.PI * 0.2f,
        SlashEffectType.StaffSwing => MathF.PI * 0.3f,
        SlashEffectType.ShieldBash => MathF.PI * 0.1f,
        _ => 0f
    };

    /// <summary>
    /// This is the starting scale only; Update grows it each frame.
    /// </summary>
    private float GetSlashScale(SlashEffectType slashType) => slashType switch
    {
        SlashEffectType.DaggerStab => 0.3f,
        SlashEffectType.BowShot => 0.25f,
        SlashEffectType.ShieldBash => 0.35f,
        SlashEffectType.SwordSlash => 0.5f,
        SlashEffectType.BladeSlash => 0.6f,
        SlashEffectType.AxeChop => 0.55f,
        SlashEffectType.HammerSmash => 0.65f,
        SlashEffectType.ClubHit => 0.5f,
        SlashEffectType.GlaiveSlash => 0.7f,
        SlashEffectType.ScytheSlash => 0.65f,
        SlashEffectType.PoleaxeSwing => 0.65f,
        SlashEffectType.LongHammerSmash => 0.7f,
        SlashEffectType.HalberdSlash => 0.7f,
        SlashEffectType.StaffSwing => 0.55f,
        _ => 0.5f
    };
    
    /// <summary>
    /// Converts isometric entity coordinates to world pixel coordinates.
    /// </summary>
    private Vector2 EntityToWorldPixels(float entityX, float entityY)
    {
        // The 32 and 16 multipliers are half of TileWidth and TileHeight, as a 2:1 isometric
        // diamond needs. Example: tile (3, 1) maps to pixel ((3-1)*32, (3+1)*16) = (64, 64). The
        // four inverse formulas in the draw and query methods assume exactly these factors.
        float pixelX = (entityX - entityY) * 32f;
        float pixelY = (entityX + entityY) * 16f;
        return new Vector2(pixelX, pixelY);
    }
    
    /// <summary>
    /// Spawns a blood splatter effect at the specified world entity position.
    /// </summary>
    /// <param name="entityX">X coordinate in isometric grid space (tile coordinate)</param>
    /// <param name="entityY">Y coordinate in isometric grid space (tile coordinate)</param>
    public void SpawnBloodEffect(float entityX, float entityY)
    {
        var worldPixel = EntityToWorldPixels(entityX, entityY);
        
        // Spawn multiple blood splatters with variety
        int splatCount = 3 + _random.Next(3); // 3-5 splats per hit
        for (int i = 0; i < splatCount; i++)
        {
            // Offsets are ±20 px horizontally and ±10 px vertically, the 2:1 ratio of the
            // isometric ground.
            float offsetX = (float)(_random.NextDouble() - 0.5) * 40f;
            float offsetY = (float)(_random.NextDouble() - 0.5) * 20f;
            
            // Vary scale for visual interest
            float scale = 0.4f + (float)_random.NextDouble() * 0.4f; // 0.4 to 0.8
            
            // Vary rotation
            float rotation = (float)(_random.NextDouble() * MathF.PI * 2);
            
            _effects.Add(new CombatEffect
            {
                Type = EffectType.Blood,
                WorldPixelX = worldPixel.X + offsetX,
                WorldPixelY = worldPixel.Y + offsetY,
                Life = BloodEffectDuration + (float)_random.NextDouble() * 1.0f, // 3-4 seconds (slightly varied)
                MaxLife = BloodEffectDuration + 1.0f,
                Alpha = 0.8f,
                Scale = scale,
                Rotation = rotation,
                AnimationTime = 0
            });
        }
        
        LogFile.Write($"[CombatEffect] Spawned blood effect at ({entityX:F1}, {entityY:F1})");
    }
    
    /// <summary>
    /// Spawns a hit flash effect at the specified world entity position.
    /// </summary>
    /// <param name="entityX">X coordinate in isometric grid space (tile coordinate)</param>
    /// <param name="entityY">Y coordinate in isometric grid space (tile coordinate)</param>
    /// <param name="weaponItemId">Weapon ItemID used (for quality-based coloring)</param>
    public void SpawnHitEffect(float entityX, float entityY, uint weaponItemId = 0)
    {
        var worldPixel = EntityToWorldPixels(entityX, entityY);
        
        // Random offset around entity
        float offsetX = (float)(_random.NextDouble() - 0.5) * 20f;
        float offsetY = (float)(_random.NextDouble() - 0.5) * 10f;
        
        // Get quality color for the weapon
        Color slashColor;
        // Item id 0 means no weapon, so quality is not looked up and the default tint is used.
        if (weaponItemId > 0)
        {
            var quality = RenraDex.Core.Models.Items.GameItem.GetQuality(weaponItemId);
            slashColor = WeaponEffectHelper.GetQualityColor(quality);
        }
        else
        {
            slashColor = new Color(255, 230, 128); // Default yellow-white
        }
        
        _effects.Add(new CombatEffect
        {
            Type = EffectType.Hit,
            WorldPixelX = worldPixel.X + offsetX,
            WorldPixelY = worldPixel.Y + offsetY - 45f, // Higher up on body (torso/head area)
            Life = HitEffectDuration,
            MaxLife = HitEffectDuration,
            Alpha = 1.0f,
            Scale = 0.25f + (float)_random.NextDouble() * 0.15f, // 0.25-0.4 - small fixed size to avoid covering entire screen
            Rotation = (float)(_random.NextDouble() * MathF.PI * 2),
            AnimationTime = 0,
            SlashColor = slashColor
        });
    }
    
    /// <summary>
    /// Spawns a weapon slash effect at the specified world entity position with weapon-appropriate type and quality color.
    /// </summary>
    /// <param name="targetX">X coordinate of target in isometric grid space</param>
    /// <param name="targetY">Y coordinate of target in isometric grid space</param>
    /// <param name="attackerX">X coordinate of attacker in isometric grid space</param>
    /// <param name="attackerY">Y coordinate of attacker in isometric grid space</param>
    /// <param name="weaponItemId">Weapon ItemID used for determining effect type and quality</param>
    public void SpawnWeaponSlashEffect(float targetX, float targetY, float attackerX, float attackerY, uint weaponItemId)
    {
        var worldPixel = EntityToWorldPixels(targetX, targetY);
        var attackerWorldPixel = EntityToWorldPixels(attackerX, attackerY);
        
        // Get weapon category ID and determine slash type
        var categoryId = WeaponEffectHelper.GetWeaponCategory(weaponItemId);
        SlashEffectType slashType = WeaponEffectHelper.GetSlashType(categoryId);
        
        // Get quality color based on weapon quality
        var quality = RenraDex.Core.Models.Items.GameItem.GetQuality(weaponItemId);
        Color slashColor = WeaponEffectHelper.GetQualityColor(quality);
        
        // Stop if no valid slash type (e.g., unknown weapon)
        if (slashType == SlashEffectType.None)
        {
            LogFile.Write($"[CombatEffect] Skipping slash effect - no valid slash type for weapon {weaponItemId}");
            return;
        }
        
        // Calculate proper slash rotation based on attacker-target direction
        // The slash should point from attacker to target with additional rotation offset
        float dx = worldPixel.X - attackerWorldPixel.X;
        float dy = worldPixel.Y - attackerWorldPixel.Y;
        // Atan2 is measured in world pixels, not tile units, so on screen the slash lines up with
        // the attacker-to-target direction.
        float attackerToTargetAngle = MathF.Atan2(dy, dx);
        
        // Add slight random wiggle
        float baseRotation = GetSlashRotation(slashType);
        // The wiggle covers ±0.15 rad in total, about ±8.6°.
        float perpendicularWiggle = (float)(_random.NextDouble() - 0.5) * 0.3f; // +/- 0.15 radians (~+/- 8.5 degrees)
        
        float finalRotation = attackerToTargetAngle + baseRotation + perpendicularWiggle;
        
        const float heightOffset = -45f; // Adjust to body height
        
        _effects.Add(new CombatEffect
        {
            Type = EffectType.WeaponSlash,
            WorldPixelX = worldPixel.X,
            WorldPixelY = worldPixel.Y + heightOffset,
            Life = WeaponSlashDuration,
            MaxLife = WeaponSlashDuration,
            Alpha = 1.0f,
            Scale = GetSlashScale(slashType),
            Rotation = finalRotation,
            AnimationTime = 0,
            SlashType = slashType,
            SlashColor = slashColor,
            SlashProgress = 0
        });
        
        LogFile.Write($"[CombatEffect] Spawned {slashType} slash at ({targetX:F1}, {targetY:F1}) from attacker ({attackerX:F1}, {attackerY:F1}), rotation={finalRotation:F2}");
    }
    
    /// <summary>
    /// Updates all active combat effects (handles expiry and animation).
    /// </summary>
    public void Update(float deltaTime)
    {
        // Looping backwards lets RemoveAt(i) run without skipping the next element. Because
        // CombatEffect is a class, changes made through 'effect' are stored back into the list.
        for (int i = _effects.Count - 1; i >= 0; i--)
        {
            var effect = _effects[i];
            effect.Life -= deltaTime;
            effect.AnimationTime += deltaTime;
            
            // An effect is removed on the frame its Life reaches zero or goes below it. A large
            // deltaTime can therefore remove it before any fade frame is drawn.
            if (effect.Life <= 0)
            {
                _effects.RemoveAt(i);
            }
            else
            {
                // Both Life and MaxLife are positive here, so lifeRatio lies in (0, 1]. Blood is
                // the exception: its Life starts up to 1s below MaxLife, so its ratio never begins
                // at 1.
                float lifeRatio = effect.Life / effect.MaxLife;
                
                if (effect.Type == EffectType.Blood)
                {
                    // Blood effect fades at the end
                    if (effect.Life < 1.0f)
                    {
                        // Alpha is 0.8 at the start; during the final second it falls linearly
                        // from 0.8 to 0 so that it joins with no jump. Example: Life 0.5 gives
                        // alpha 0.4.
                        effect.Alpha = effect.Life * 0.8f;
                    }
                }
                else if (effect.Type == EffectType.Hit)
                {
                    // Hit effect fades quickly
                    effect.Alpha = lifeRatio;
                    // Scale is compounded every frame, so growth depends on frame count as well as
                    // total time. Over 0.4s at 60 fps it grows by roughly e^0.8, about 2.2x.
                    effect.Scale *= (1 + deltaTime * 2); // Expand as it fades
                }
                else if (effect.Type == EffectType.WeaponSlash)
                {
                    // Weapon slash: quick slash motion, then fade
                    // SlashProgress goes from 0 to 1 over the whole life
                    effect.SlashProgress = 1f - lifeRatio; // Inverted: 0 at start, 1 at end
                    
                    // Fade in quickly, then fade out
                    if (lifeRatio > 0.8f)
                    {
                        // At spawn Alpha is 1.0 and it is only reset on the first Update, so a
                        // draw before any Update shows the slash fully opaque.
                        effect.Alpha = (1f - lifeRatio) / 0.2f; // Fade in during first 20%
                    }
                    else
                    {
                        effect.Alpha = lifeRatio / 0.8f * 1f; // Fade out over the remaining life
                    }
                    
                    // Expand slightly during slash motion, then fade
                    effect.Scale *= (1 + deltaTime * 1.5f);
                }
            }
        }
    }
    
    /// <summary>
    /// Draws blood effects that should appear BELOW entities (on the ground).
    /// </summary>
    public void DrawFloorEffects(SpriteBatch spriteBatch, Func<Vector2, Vector2> worldPixelToScreen, float playerEntityX = 0f, float playerEntityY = 0f, int renderDistTiles = 0, float renderScale = 1f)
    {
        // The limit is compared against squared tile distance, so no square root is needed. A
        // renderDistTiles of 0 or less turns the check off; it does not hide everything.
        float distSq = renderDistTiles * renderDistTiles;
        
        foreach (var effect in _effects)
        {
            if (effect.Type == EffectType.Blood && _bloodTexture != null)
            {
                // Distance check
                if (renderDistTiles > 0)
                {
                    // Inverts EntityToWorldPixels: pixelX/32 = x - y and pixelY/16 = x + y, so x =
                    // (px/32 + py/16)/2 and y = (py/16 - px/32)/2. Example: pixel (32, 48) gives x
                    // = (1 + 3)/2 = 2, y = (3 - 1)/2 = 1. Changing the forward projection means
                    // changing this and the three copies below.
                    float entityX = (effect.WorldPixelX / 32f + effect.WorldPixelY / 16f) * 0.5f;
                    float entityY = (effect.WorldPixelY / 16f - effect.WorldPixelX / 32f) * 0.5f;
                    float dx = entityX - playerEntityX;
                    float dy = entityY - playerEntityY;
                    if (dx * dx + dy * dy > distSq) continue;
                }
                
                var screenPos = worldPixelToScreen(new Vector2(effect.WorldPixelX, effect.WorldPixelY));
                var color = new Color(1f, 1f, 1f, effect.Alpha);
                float scale = effect.Scale * renderScale;
                
                // Halving the Y scale flattens the splat so it lies on the 2:1 isometric ground.
                // Rotation is applied before the scale, so a rotated splat stays flat rather than
                // tilting up.
                var isoScale = new Vector2(scale, scale * 0.5f);
                
                spriteBatch.Draw(
                    _bloodTexture,
                    screenPos,
                    null,
                    color,
                    effect.Rotation,
                    new Vector2(_bloodFrameWidth / 2f, _bloodFrameHeight / 2f),
                    isoScale,
                    SpriteEffects.None,
                    0f);
            }
        }
    }
    
    /// <summary>
    /// Draws visual effects that should appear ABOVE entities.
    /// Should be called after entities have been drawn.
    /// </summary>
    public void DrawOverlayEffects(SpriteBatch spriteBatch, Func<Vector2, Vector2> worldPixelToScreen, float playerEntityX = 0f, float playerEntityY = 0f, int renderDistTiles = 0, float renderScale = 1f)
    {
        float distSq = renderDistTiles * renderDistTiles;
        
        foreach (var effect in _effects)
        {
            // Blood is drawn only by DrawFloorEffects, under entities; skipping it here keeps it
            // from being drawn twice or over bodies.
            if (effect.Type == EffectType.Blood) continue;
            
            // Distance check
            if (renderDistTiles > 0)
            {
                float entityX = (effect.WorldPixelX / 32f + effect.WorldPixelY / 16f) * 0.5f;
                float entityY = (effect.WorldPixelY / 16f - effect.WorldPixelX / 32f) * 0.5f;
                float dx = entityX - playerEntityX;
                float dy = entityY - playerEntityY;
                if (dx * dx + dy * dy > distSq) continue;
            }
            
            float scale = effect.Scale * renderScale;
                
            if (effect.Type == EffectType.Hit && _hitTexture != null)
            {
                var screenPos = worldPixelToScreen(new Vector2(effect.WorldPixelX, effect.WorldPixelY));
                
                // Tint hit effect with quality color if available
                Color hitColor = effect.SlashColor;
                // Pure black marks a colour that was never set, because Color defaults to all
                // zeros. The side effect is that a quality colour which really is black can never
                // be shown and is replaced.
                if (hitColor.R == 0 && hitColor.G == 0 && hitColor.B == 0)
                    hitColor = new Color(255, 230, 128); // Default yellow-white
                
                // Alpha goes onto the tint as a byte because Update keeps it within 0..1;
                // SpriteBatch multiplies the white texture by this tint, so the texture supplies
                // the shape and this colour supplies the hue.
                var color = new Color(hitColor.R, hitColor.G, hitColor.B, (byte)(effect.Alpha * 255));
                
                spriteBatch.Draw(
                    _hitTexture,
                    screenPos,
                    null,
                    color,
                    effect.Rotation,
                    new Vector2(_hitFrameWidth / 2f, _hitFrameHeight / 2f),
                    scale,
                    SpriteEffects.None,
                    0f);
            }
            else if (effect.Type == EffectType.WeaponSlash)
            {
                var screenPos = worldPixelToScreen(new Vector2(effect.WorldPixelX, effect.WorldPixelY));
                var color = new Color(effect.SlashColor.R, effect.SlashColor.G, effect.SlashColor.B, (byte)(effect.Alpha * 255));
                
                Texture2D? slashTex;
                Vector2 origin;
                
                // Slash types with no case here fall into the arc texture, which matches the
                // default arm of GetSlashCategory.
                switch (GetSlashCategory(effect.SlashType))
                {
                    case SlashCategory.Smash:
                        slashTex = _smashTexture;
                        origin = new Vector2(_smashWidth / 2f, _smashHeight / 2f);
                        break;
                    case SlashCategory.Thrust:
                        slashTex = _thrustTexture;
                        origin = new Vector2(_thrustWidth / 2f, _thrustHeight / 2f);
                        break;
                    case SlashCategory.Slash:
                    default:
                        slashTex = _slashArcTexture;
                        origin = new Vector2(_slashArcWidth / 2f, _slashArcHeight / 2f);
                        break;
                }
                
                if (slashTex != null)
                {
                    spriteBatch.Draw(slashTex, screenPos, null, color, effect.Rotation, origin, scale, SpriteEffects.None, 0f);
                }
            }
        }
    }
    
    /// <summary>
    /// Draws all active combat effects.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Func<Vector2, Vector2> worldPixelToScreen)
    {
        // Legacy method - draws all effects at once (may cause layering issues)
        DrawFloorEffects(spriteBatch, worldPixelToScreen, renderScale: 1f);
        DrawOverlayEffects(spriteBatch, worldPixelToScreen, renderScale: 1f);
    }
    
    /// <summary>
    /// Determines the shape category for a slash type.
    /// </summary>
    private SlashCategory GetSlashCategory(SlashEffectType slashType)
    {
        return slashType switch
        {
            // Smash/impact weapons use the star explosion shape
            SlashEffectType.HammerSmash => SlashCategory.Smash,
            SlashEffectType.LongHammerSmash => SlashCategory.Smash,
            SlashEffectType.ClubHit => SlashCategory.Smash,
            SlashEffectType.AxeChop => SlashCategory.Smash,
            SlashEffectType.ShieldBash => SlashCategory.Smash,
            SlashEffectType.ScepterStrike => SlashCategory.Smash,
            // Thrust/piercing weapons use the spike shape
            SlashEffectType.SpearThrust => SlashCategory.Thrust,
            SlashEffectType.DaggerStab => SlashCategory.Thrust,
            SlashEffectType.BowShot => SlashCategory.Thrust,
            SlashEffectType.WandWave => SlashCategory.Thrust,
            // All sweeping/slash weapons use the wide arc shape
            SlashEffectType.SwordSlash => SlashCategory.Slash,
            SlashEffectType.BladeSlash => SlashCategory.Slash,
            SlashEffectType.GlaiveSlash => SlashCategory.Slash,
            SlashEffectType.ScytheSlash => SlashCategory.Slash,
            SlashEffectType.HalberdSlash => SlashCategory.Slash,
            SlashEffectType.PoleaxeSwing => SlashCategory.Slash,
            SlashEffectType.HookSlash => SlashCategory.Slash,
            SlashEffectType.WhipLash => SlashCategory.Slash,
            SlashEffectType.StaffSwing => SlashCategory.Slash,
            _ => SlashCategory.Slash,
        };
    }

    /// <summary>
    /// Cleans up resources.
    /// </summary>
    public void Dispose()
    {
        _bloodTexture?.Dispose();
        _hitTexture?.Dispose();
        _slashArcTexture?.Dispose();
        _smashTexture?.Dispose();
        _thrustTexture?.Dispose();
        // The textures are disposed but the fields are not cleared. A Draw call after this would
        // use disposed textures, so Initialize has to run again first.
        _effects.Clear();
    }
    
    /// <summary>
    /// Gets the positions of active effects that should be above entities.
    /// Used for depth sorting.
    /// </summary>
    public IEnumerable<Vector2> GetActiveEffectPositions(float playerEntityX = 0f, float playerEntityY = 0f, int renderDistTiles = 0)
    {
        float distSq = renderDistTiles * renderDistTiles;
        foreach (var effect in _effects)
        {
            if (effect.Type == EffectType.Hit || effect.Type == EffectType.WeaponSlash)
            {
                if (renderDistTiles > 0)
                {
                    float entityX = (effect.WorldPixelX / 32f + effect.WorldPixelY / 16f) * 0.5f;
                    float entityY = (effect.WorldPixelY / 16f - effect.WorldPixelX / 32f) * 0.5f;
                    float dx = entityX - playerEntityX;
                    float dy = entityY - playerEntityY;
                    if (dx * dx + dy * dy > distSq) continue;
                }
                // The position returned is the lifted world pixel, not the feet point, so depth
                // sorting uses the height of the effect.
                yield return new Vector2(effect.WorldPixelX, effect.WorldPixelY);
            }
        }
    }

    /// <summary>
    /// Gets the positions and colors of active visual effects.
    /// Used for drawing glow/light effects.
    /// </summary>
    public IEnumerable<(Vector2 Position, Color Color)> GetActiveEffectPositionsWithColors(
        float playerEntityX = 0f, float playerEntityY = 0f, int renderDistTiles = 0)
    {
        float distSq = renderDistTiles * renderDistTiles;
        foreach (var effect in _effects)
        {
            if (effect.Type == EffectType.Hit || effect.Type == EffectType.WeaponSlash)
            {
                // Distance check
                if (renderDistTiles > 0)
                {
                    float entityX = (effect.WorldPixelX / 32f + effect.WorldPixelY / 16f) * 0.5f;
                    float entityY = (effect.WorldPixelY / 16f - effect.WorldPixelX / 32f) * 0.5f;
                    float dx = entityX - playerEntityX;
                    float dy = entityY - playerEntityY;
                    if (dx * dx + dy * dy > distSq) continue;
                }
                
                // Get quality color, defaulting to bright yellow if not set
                Color effectColor = effect.SlashColor;
                // The same unset-colour test as in DrawOverlayEffects, but with a different
                // fallback colour, so glow and sprite can differ in tint for effects without a
                // weapon.
                if (effectColor.R == 0 && effectColor.G == 0 && effectColor.B == 0)
                    effectColor = new Color(255, 200, 100); // Default orange-yellow
                
                yield return (new Vector2(effect.WorldPixelX, effect.WorldPixelY), effectColor);
            }
        }
    }
    
    /// <summary>
    /// Internal representation of a combat effect instance.
    /// </summary>
    private class CombatEffect
    {
        public EffectType Type;
        public float WorldPixelX;
        public float WorldPixelY;
        public float Life;
        public float MaxLife;
        public float Alpha;
        public float Scale;
        public float Rotation;
        public float AnimationTime;
        
        // Weapon slash specific properties
        public SlashEffectType SlashType = SlashEffectType.None;
        public Color SlashColor;
        /// <summary>
        /// Update writes this value, but none of the drawing shown reads it.
        /// </summary>
        public float SlashProgress = 0f;  // 0=start, 1=end of slash motion
    }

    private enum EffectType
    {
        Blood,
        Hit,
        WeaponSlash
    }
    
    /// <summary>
    /// Slash texture shape category.
    /// </summary>
    private enum SlashCategory
    {
        Slash,  // Wide 180 degree arc for slashing weapons
        Smash,  // Star/impact burst for smashing weapons
        Thrust  // Forward spike for piercing weapons
    }
}
