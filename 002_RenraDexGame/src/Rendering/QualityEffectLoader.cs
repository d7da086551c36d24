using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Content;
using RenraDex.Game.Content;

namespace RenraDex.Game.Rendering;

/// <summary>
/// Loads and manages quality-based effect textures for items.
/// Supports animated DDS effects for different item qualities.
/// </summary>
public class QualityEffectLoader
{
    private GraphicsDevice? _graphicsDevice;
    private readonly Dictionary<ItemQuality, Texture2D[]> _effectFrames = new();
    private float _animationTime = 0f;
    private const float FrameDuration = 0.1f; // 0.1 seconds per frame
    private const int TotalFrames = 8; // 8 frames total (01.dds to 08.dds)

    /// <summary>
    /// Current animation frame index (0-7).
    /// </summary>
    public int CurrentFrameIndex => (int)(_animationTime / FrameDuration) % TotalFrames;

    /// <summary>
    /// Initialize the loader with graphics device.
    /// </summary>
    public void Initialize(GraphicsDevice graphicsDevice, string contentPath)
    {
        // Must be stored before loading, because LoadEffectFrames returns without loading anything
        // while the device is null.
        _graphicsDevice = graphicsDevice;
        
        // Load effects for each quality level
        LoadEffectFrames(ItemQuality.Red, "pic/RoyalBlueLight", contentPath); // Red = Royal Blue Light
        LoadEffectFrames(ItemQuality.Blue, "pic/BlueLight", contentPath); // Blue = Blue Light
        LoadEffectFrames(ItemQuality.Black, "pic/RedLight", contentPath); // Black = Red Light
        LoadEffectFrames(ItemQuality.Fire, "pic/FireLight", contentPath); // Fire = Fire Light

        LogFile.Write($"[QualityEffectLoader] Initialized with {_effectFrames.Count} quality effects");
    }

    /// <summary>
    /// Load animated frames for a quality effect.
    /// </summary>
    private void LoadEffectFrames(ItemQuality quality, string relativeFolderPath, string contentPath)
    {
        if (_graphicsDevice == null)
            return;

        // Frames that are missing or fail to decode are skipped. A quality may therefore hold
        // fewer than TotalFrames, in file order.
        var frames = new List<Texture2D>();

        // Load 01.dds through 08.dds
        for (int i = 1; i <= TotalFrames; i++)
        {
            // D2 pads to two digits, so 1 becomes "01.dds".
            string fileName = $"{i:D2}.dds";
            // Relative xpak path: e.g. "pic/RoyalBlueLight/01.dds"
            string relPath = relativeFolderPath + "/" + fileName;

            Texture2D? frame = null;

            // Try xpak first
            if (GameContentManager.IsInitialized)
            {
                // The packed lookup uses forward slashes. The disk fallback below converts them to
                // the platform separator.
                var data = GameContentManager.ReadFile(relPath);
                if (data != null)
                    frame = LoadDdsTextureFromBytes(_graphicsDevice, data);
            }

            // Fall back to real Content/ directory
            if (frame == null)
            {
                string fullPath = Path.Combine(contentPath,
                    relativeFolderPath.Replace('/', Path.DirectorySeparatorChar),
                    fileName);
                if (ContentFile.Exists(fullPath))
                    frame = LoadDdsTexture(_graphicsDevice, fullPath);
            }

            if (frame != null)
                frames.Add(frame);
        }

        if (frames.Count > 0)
        {
            // A quality with no frames gets no entry, so HasEffect returns false and
            // GetEffectTexture returns null for it.
            _effectFrames[quality] = frames.ToArray();
            LogFile.Write($"[QualityEffectLoader] Loaded {frames.Count} frames for {quality} from {relativeFolderPath}");
        }
        else
        {
            LogFile.Write($"[QualityEffectLoader] No frames loaded for {quality} from {relativeFolderPath}");
        }
    }

    /// <summary>
    /// Load DDS texture using DirectDraw Surface loader.
    /// </summary>
    private Texture2D? LoadDdsTextureFromBytes(GraphicsDevice graphicsDevice, byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data);
            return LoadDdsTextureFromStream(graphicsDevice, stream);
        }
        catch (Exception ex)
        {
            LogFile.Write($"[QualityEffectLoader] Failed to load DDS from bytes: {ex.Message}");
            return null;
        }
    }

    private Texture2D? LoadDdsTexture(GraphicsDevice graphicsDevice, string filePath)
    {
        try
        {
            using var stream = ContentFile.OpenRead(filePath);
            return LoadDdsTextureFromStream(graphicsDevice, stream);
        }
        catch (Exception ex)
        {
            LogFile.Write($"[QualityEffectLoader] Failed to load DDS: {filePath} - {ex.Message}");
            return null;
        }
    }
    private Texture2D? LoadDdsTextureFromStream(GraphicsDevice graphicsDevice, Stream stream)
    {
        try
        {
            // The reader is not disposed; the caller's using statement owns the stream.
            var reader = new BinaryReader(stream);

            // Read DDS header
            uint magic = reader.ReadUInt32();
            if (magic != 0x20534444) // "DDS "
            {
                LogFile.Write($"[QualityEffectLoader] Invalid DDS data: missing magic number");
                return null;
            }

            // Fields are read in sequence to advance the stream position. Only the size, pixel
            // format flags, FourCC and bit count are used afterwards.
            uint headerSize = reader.ReadUInt32();
            uint flags = reader.ReadUInt32();
            int height = reader.ReadInt32();
            int width = reader.ReadInt32();
            uint pitchOrLinearSize = reader.ReadUInt32();
            uint depth = reader.ReadUInt32();
            uint mipMapCount = reader.ReadUInt32();
            uint alphaBitDepth = reader.ReadUInt32();
            reader.ReadBytes(44); // Reserved
            uint pixelFormatFlags = reader.ReadUInt32();

            // Pixel format
            uint fourCC = reader.ReadUInt32(); // FourCC code ("DXT1", "DXT5", etc.)
            uint rgbBitCount = reader.ReadUInt32();
            uint rBitMask = reader.ReadUInt32();
            uint gBitMask = reader.ReadUInt32();
            uint bBitMask = reader.ReadUInt32();
            uint aBitMask = reader.ReadUInt32();

            // Build surface description flags (dwCaps, dwCaps2, etc.)
            reader.ReadBytes(16); // Remaining surface descriptor data
            uint caps = reader.ReadUInt32();
            
            // Determine format and block size
            int blockSize = 0;
            bool compressed = false;
            SurfaceFormat surfaceFormat;
            
            // Check pixel format flags
            // 0x4 = DDPF_FOURCC (compressed format)
            // 0x40 = DDPF_RGB (uncompressed format)
            // 0x1 = DDPF_ALPHAPIXELS (has alpha)
            
            if ((pixelFormatFlags & 0x4) != 0) // FourCC format (compressed)
            {
                // Check FourCC code
                string fourCCString = System.Text.Encoding.ASCII.GetString(BitConverter.GetBytes(fourCC));
                
                // An unrecognised FourCC maps to Color. In that case compressed stays false, and
                // the pixel data is read down the uncompressed path.
                surfaceFormat = fourCCString switch
                {
                    "DXT1" => SurfaceFormat.Dxt1,
                    "DXT3" => SurfaceFormat.Dxt3,
                    "DXT5" => SurfaceFormat.Dxt5,
                    _ => SurfaceFormat.Color // Uncompressed or unknown
                };
                
                compressed = surfaceFormat == SurfaceFormat.Dxt1 || 
                            surfaceFormat == SurfaceFormat.Dxt3 || 
                            surfaceFormat == SurfaceFormat.Dxt5;
                
                // DXT1 packs each 4x4 block into 8 bytes; DXT3 and DXT5 use 16.
                blockSize = surfaceFormat == SurfaceFormat.Dxt1 ? 8 : 16;
            }
            else if ((pixelFormatFlags & 0x40) != 0) // RGB format (uncompressed)
            {
                // Determine format based on bit count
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

            // Create texture
            var texture = new Texture2D(graphicsDevice, width, height, false, surfaceFormat);

            if (compressed)
            {
                // Compressed data: calculate block dimensions
                int blockWidth = Math.Max(1, (width + 3) / 4);
                int blockHeight = Math.Max(1, (height + 3) / 4);
                int dataSize = blockWidth * blockHeight * blockSize;
                
                byte[] ddsData = reader.ReadBytes(dataSize);
                texture.SetData(ddsData);
            }
            else
            {
                // Uncompressed data - read bytes and convert to ARGB format
                int bytesPerPixel = (int)(rgbBitCount / 8);
                // A bit count of 0, as when no RGB flag is set, is treated as 4 bytes per pixel.
                if (bytesPerPixel == 0) bytesPerPixel = 4; // Default to RGBA
                
                int dataSize = width * height * bytesPerPixel;
                byte[] ddsData = reader.ReadBytes(dataSize);
                
                // Convert to 32-bit ARGB format for simpler handling
                if (bytesPerPixel == 3) // RGB to RGBA conversion
                {
                    byte[] rgbaData = new byte[width * height * 4];
                    int srcIdx = 0;
                    int dstIdx = 0;
                    
                    // Each 3 source bytes become 4, with alpha forced to 255. For example, a 2x2
                    // image reads 12 bytes and writes 16.
                    // The red mask gives the byte order: 0xFF means red comes first, otherwise blue does.
                    int rOff = rBitMask == 0xFF ? 0 : 2;
                    int bOff = 2 - rOff;
                    while (srcIdx < ddsData.Length)
                    {
                        rgbaData[dstIdx] = ddsData[srcIdx + rOff];  // R
                        rgbaData[dstIdx + 1] = ddsData[srcIdx + 1]; // G
                        rgbaData[dstIdx + 2] = ddsData[srcIdx + bOff]; // B
                        rgbaData[dstIdx + 3] = 255;                 // A (fully opaque)
                        srcIdx += 3;
                        dstIdx += 4;
                    }
                    
                    texture.SetData(rgbaData);
                }
                else
                {
                    // A red mask of 0xFF0000 stores 32-bit pixels as B,G,R,A; swap to the
                    // Color surface's R,G,B,A.
                    if (bytesPerPixel == 4 && rBitMask == 0x00FF0000)
                        for (int i = 0; i + 3 < ddsData.Length; i += 4)
                            (ddsData[i], ddsData[i + 2]) = (ddsData[i + 2], ddsData[i]);
                    texture.SetData(ddsData);
                }
            }

            return texture;
        }
        catch (Exception ex)
        {
            LogFile.Write($"[QualityEffectLoader] Failed to load DDS from stream: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Update animation timer.
    /// </summary>
    public void Update(float deltaTime)
    {
        // deltaTime is in seconds, the same unit as FrameDuration.
        _animationTime += deltaTime;
        
        // Reset animation cycle when it exceeds total frames
        if (_animationTime > 80f) // 100 full cycles before reset
        {
            // Wrapping keeps the float small so frame timing does not lose precision over long
            // sessions. 80 s is a whole number of 0.8 s cycles, so the restart lands on frame 0.
            _animationTime = 0f;
        }
    }

    /// <summary>
    /// Get the current animation frame for a quality level.
    /// </summary>
    public Texture2D? GetEffectTexture(ItemQuality quality)
    {
        if (!_effectFrames.TryGetValue(quality, out var frames) || frames.Length == 0)
            return null;

        // The second modulo keeps the index in range when fewer than 8 frames loaded. For example,
        // with 5 frames, index 7 becomes 2.
        int frameIndex = CurrentFrameIndex % frames.Length;
        return frames[frameIndex];
    }

    /// <summary>
    /// Check if an effect exists for a quality level.
    /// </summary>
    public bool HasEffect(ItemQuality quality)
    {
        return _effectFrames.TryGetValue(quality, out var frames) && frames.Length > 0;
    }

    /// <summary>
    /// Draw the effect for a quality level.
    /// </summary>
    public void DrawEffect(SpriteBatch spriteBatch, ItemQuality quality, Rectangle destinationRect)
    {
        var texture = GetEffectTexture(quality);
        if (texture == null)
            return;

        // A white tint draws the texture's colors unchanged.
        spriteBatch.Draw(texture, destinationRect, Color.White);
    }

    /// <summary>
    /// Dispose of all loaded textures.
    /// </summary>
    public void Dispose()
    {
        foreach (var frames in _effectFrames.Values)
        {
            foreach (var frame in frames)
            {
                frame?.Dispose();
            }
        }
        // Clearing after disposal makes later lookups return null instead of a disposed texture.
        _effectFrames.Clear();
    }
}
