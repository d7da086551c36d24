using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;
using RenraDex.Core.Content;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// System for rendering footprints (trampas) when running/walking
    /// Supports both DDS textures from client data and procedural fallback
    /// </summary>
    public class FootprintSystem
    {
        private readonly List<Footprint> _footprints = new List<Footprint>();
        private readonly Random _random = new Random();
        private Texture2D? _leftFootTexture;
        private Texture2D? _rightFootTexture;
        private GraphicsDevice? _graphicsDevice;

        // Footprint lifetime in seconds
        private const float FootprintLifetime = 8f;
        // Footprint fade start time
        private const float FootprintFadeStart = 5f;
        // Spawn interval in seconds
        private const float FootprintSpawnInterval = 0.35f;
        private const float RunFootprintInterval = 0.2f;
        // Footprint scale
        private const float FootprintScale = 0.4f;
        // Spacing between left/right footprints
        private const float FootprintSpread = 8f;

        // Isometric tile dimensions (matching IsometricRenderer)
        private const float TileWidth = 64f;   // TILE_W = 32 * 2
        private const float TileHeight = 32f;  // TILE_H = 16 * 2

        // Track footprint timers per entity
        private readonly Dictionary<uint, float> _footprintTimers = new();
        private readonly Dictionary<uint, bool> _lastFootLeft = new();
        private readonly Dictionary<uint, float> _lastEntityX = new();
        private readonly Dictionary<uint, float> _lastEntityY = new();
        private readonly Dictionary<uint, float> _lastDirection = new();

        /// <summary>
        /// Current active footprint count
        /// </summary>
        public int ActiveFootprintCount => _footprints.Count;

        /// <summary>
        /// Initialize with graphics device and content path for loading DDS textures
        /// </summary>
        public void Initialize(GraphicsDevice graphicsDevice, string? contentPath = null)
        {
            _graphicsDevice = graphicsDevice;

            bool loaded = false;

            // Try to load from client data first
            if (!string.IsNullOrEmpty(contentPath))
            {
                // Try to find the footprint textures in the client's effect folder
                string[] searchPaths = new[]
                {
                    Path.Combine(contentPath, "effect", "foot01"),
                    Path.Combine(contentPath, "models", "effect", "foot01"),
                    Path.Combine(Path.GetDirectoryName(contentPath) ?? "", "models", "effect", "foot01"),
                };

                foreach (var basePath in searchPaths)
                {
                    var leftPath = Path.Combine(basePath, "1.dds");
                    var rightPath = Path.Combine(basePath, "2.dds");

                    // Both files must exist and both must load from the same folder before the
                    // search stops. If only one loads, the search moves on to the next path. If
                    // none load, the generated shapes are used.
                    if (ContentFile.Exists(leftPath) && ContentFile.Exists(rightPath))
                    {
                        _leftFootTexture = LoadDdsTexture(graphicsDevice, leftPath);
                        _rightFootTexture = LoadDdsTexture(graphicsDevice, rightPath);

                        if (_leftFootTexture != null && _rightFootTexture != null)
                        {
                            loaded = true;
                            LogFile.Write($"[Footprint] Loaded footprint textures from '{basePath}'");
                            break;
                        }
                    }
                }
            }

            if (!loaded)
            {
                // Create fallback textures procedurally
                LogFile.Write("[Footprint] Using fallback procedural footprint textures");
                CreateFallbackTextures(graphicsDevice);
            }
        }

        /// <summary>
        /// Create fallback footprint textures programmatically
        /// </summary>
        private void CreateFallbackTextures(GraphicsDevice graphicsDevice)
        {
            int width = 32;
            int height = 48;

            // Left footprint
            _leftFootTexture = new Texture2D(graphicsDevice, width, height);
            Color[] leftData = new Color[width * height];
            CreateFootprintShape(leftData, width, height, false);
            _leftFootTexture.SetData(leftData);

            // Right footprint (mirrored)
            _rightFootTexture = new Texture2D(graphicsDevice, width, height);
            Color[] rightData = new Color[width * height];
            CreateFootprintShape(rightData, width, height, true);
            _rightFootTexture.SetData(rightData);
        }

        /// <summary>
        /// Create footprint shape in texture data
        /// </summary>
        private void CreateFootprintShape(Color[] data, int width, int height, bool mirror)
        {
            float centerX = width / 2f;
            float centerY = height / 2f;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Mirroring flips the sampling coordinate rather than the output index, so the
                    // same shape code produces the right foot.
                    int actualX = mirror ? (width - 1 - x) : x;

                    // Create footprint shape: ellipse with toes
                    float dx = (actualX - centerX) / (width / 2f);
                    float dy = (y - centerY) / (height / 2f);

                    // Ellipse shape for main foot
                    float ellipseDist = dx * dx + dy * dy * 0.6f;

                    // Toes at the top
                    bool isToes = false;
                    // Toes are only tested in the top 30% of rows. Toe circles sit at 20%, 35%,
                    // 50%, 65% and 80% of the width, and the middle toe sits slightly higher.
                    if (y < height * 0.3f)
                    {
                        for (int toe = 0; toe < 5; toe++)
                        {
                            float toeX = width * (0.2f + toe * 0.15f);
                            float toeY = height * (0.1f + (toe == 2 ? 0 : 0.05f));
                            float toeRadius = width * 0.08f;
                            float toeDist = MathF.Sqrt((actualX - toeX) * (actualX - toeX) + (y - toeY) * (y - toeY));
                            if (toeDist < toeRadius)
                            {
                                isToes = true;
                                break;
                            }
                        }
                    }

                    // An ellipse threshold of 0.8 bounds the sole. Its opacity falls from 0.6 at
                    // the centre to 0.12 at the edge, while toe pixels use a flat 0.5.
                    if (ellipseDist < 0.8f || isToes)
                    {
                        // Brown/beige color for footprint with opacity
                        float opacity = isToes ? 0.5f : (1f - ellipseDist) * 0.6f;
                        data[y * width + x] = new Color(0.4f, 0.3f, 0.2f, opacity);
                    }
                    else
                    {
                        data[y * width + x] = Color.Transparent;
                    }
                }
            }
        }

        /// <summary>
        /// Load DDS texture from file (supports DXT5/ARGB)
        /// </summary>
        private Texture2D? LoadDdsTexture(GraphicsDevice graphicsDevice, string path)
        {
            try
            {
                using var stream = ContentFile.OpenRead(path);
                using var reader = new BinaryReader(stream);

                uint magic = reader.ReadUInt32(); // "DDS "
                if (magic != 0x20534444) return null; // "DDS "

                uint size = reader.ReadUInt32();
                uint flags = reader.ReadUInt32();
                int height = reader.ReadInt32();
                int width = reader.ReadInt32();

                // Offset 76 is where the pixel-format block starts in the DDS header. Offset 128
                // is the end of the header, where pixel data begins.
                reader.BaseStream.Seek(76, SeekOrigin.Begin); // Skip to pixel format
                uint pixelFormatSize = reader.ReadUInt32();
                uint pixelFlags = reader.ReadUInt32();
                uint fourCC = reader.ReadUInt32();
                uint rgbBitCount = reader.ReadUInt32();

                reader.BaseStream.Seek(128, SeekOrigin.Begin);

                if ((pixelFlags & 0x04) != 0) // DDPF_FOURCC
                {
                    // Compressed texture
                    SurfaceFormat format;
                    int blockSize;

                    if (fourCC == 0x31545844) // DXT1
                    {
                        format = SurfaceFormat.Dxt1;
                        blockSize = 8;
                    }
                    else if (fourCC == 0x33545844) // DXT3
                    {
                        format = SurfaceFormat.Dxt3;
                        blockSize = 16;
                    }
                    else if (fourCC == 0x35545844) // DXT5
                    {
                        format = SurfaceFormat.Dxt5;
                        blockSize = 16;
                    }
                    else
                    {
                        return null; // Unsupported compression
                    }

                    // DXT data is stored in 4x4 blocks, so partial edge blocks round up. A 30x45
                    // image uses 8x12 blocks, which at 16 bytes each is 1536 bytes. Only the top
                    // mip level is read, matching the texture created without mipmaps.
                    int blockCountX = Math.Max(1, (width + 3) / 4);
                    int blockCountY = Math.Max(1, (height + 3) / 4);
                    int compressedSize = blockCountX * blockCountY * blockSize;

                    byte[] compressedData = reader.ReadBytes(compressedSize);

                    var texture = new Texture2D(graphicsDevice, width, height, false, format);
                    texture.SetData(compressedData);
                    return texture;
                }
                else if ((pixelFlags & 0x40) != 0) // DDPF_RGB
                {
                    // Uncompressed
                    if (rgbBitCount == 32)
                    {
                        int dataSize = width * height * 4;
                        byte[] data = reader.ReadBytes(dataSize);

                        // Convert BGRA to RGBA
                        for (int i = 0; i < data.Length; i += 4)
                        {
                            byte temp = data[i];
                            data[i] = data[i + 2];
                            data[i + 2] = temp;
                        }

                        var texture = new Texture2D(graphicsDevice, width, height, false, SurfaceFormat.Color);
                        texture.SetData(data);
                        return texture;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                LogFile.Write($"[Footprint] Failed to load DDS texture '{path}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Convert entity coordinates to world pixel position (matching IsometricRenderer.EntityToWorldPixels)
        /// </summary>
        private Vector2 EntityToWorldPixels(float entityX, float entityY)
        {
            // Isometric projection formula (same as IsometricRenderer)
            float pixelX = (entityX - entityY) * (TileWidth / 2f);
            // Half a tile is 32 across and 16 down, giving a 2:1 isometric projection.
            // Tile (1, 0) maps to (32, 16) and tile (1, 1) maps to (0, 32).
            float pixelY = (entityX + entityY) * (TileHeight / 2f);
            return new Vector2(pixelX, pixelY);
        }

        /// <summary>
        /// Calculate direction angle based on movement delta
        /// </summary>
        private float CalculateDirection(float dx, float dy)
        {
            // Direction mapping for isometric view:
            // North (up): (0, -1)
            // South (down): (0, 1)
            // West (left): (-1, 0)
            // East (right): (1, 0)
            // etc.

            if (Math.Abs(dx) < 0.001f && Math.Abs(dy) < 0.001f)
                return 0f;

            // Standard atan2 gives angle in standard coordinate system
            return MathF.Atan2(dy, dx);
        }

        /// <summary>
        /// Update footprints each frame
        /// </summary>
        public void Update(
            float deltaTime,
            IEnumerable<(uint id, float tileX, float tileY, bool isMoving, bool isMounted, bool isRunning)> entities)
        {
            // Update existing footprints
            for (int i = _footprints.Count - 1; i >= 0; i--)
            {
                // Footprint is a class, so changing fp changes the element in the list. Iterating
                // backwards lets RemoveAt(i) run without skipping the next item.
                var fp = _footprints[i];
                fp.Age += deltaTime;

                // Prints are dropped once Age reaches FootprintLifetime, so one lasts 8 s whatever
                // its starting Alpha was.
                if (fp.Age >= FootprintLifetime)
                {
                    _footprints.RemoveAt(i);
                    continue;
                }

                // Fade out near end of lifetime
                if (fp.Age > FootprintFadeStart)
                {
                    // This overwrites the spawn Alpha of 0.6 with a linear ramp from 1 to 0 over
                    // the last 3 s. At Age 6.5, progress is 1.5 / 3 = 0.5 and Alpha is 0.5. Until
                    // Age passes 5, the print keeps 0.6.
                    float fadeProgress = (fp.Age - FootprintFadeStart) / (FootprintLifetime - FootprintFadeStart);
                    fp.Alpha = 1f - fadeProgress;
                }
            }

            // Spawn new footprints for moving entities
            foreach (var (id, tileX, tileY, isMoving, isMounted, isRunning) in entities)
            {
                // Setting the timer to 0 means the first moving frame after dismounting spawns a
                // print right away. The last position is not updated while mounted, so the first
                // delta after dismounting spans the whole mounted period.
                if (isMounted)
                {
                    // Mounted entities leave no footprints
                    _footprintTimers[id] = 0f;
                    continue;
                }

                // Detect movement
                float lastX = _lastEntityX.GetValueOrDefault(id, tileX);
                float lastY = _lastEntityY.GetValueOrDefault(id, tileY);
                float dx = tileX - lastX;
                float dy = tileY - lastY;

                // The last position is recorded on every frame the entity is not mounted, even
                // while it stands still. This keeps the next delta limited to a single frame's
                // movement.
                _lastEntityX[id] = tileX;
                _lastEntityY[id] = tileY;

                // Store direction for movement in place (when dx and dy are small)
                if (isMoving && (Math.Abs(dx) > 0.001f || Math.Abs(dy) > 0.001f))
                {
                    _lastDirection[id] = CalculateDirection(dx, dy);
                }

                if (isMoving)
                {
                    // Moving - leave footprints
                    float timer = _footprintTimers.GetValueOrDefault(id, 0f);
                    // The timer counts down and never goes below the current frame's result. It is
                    // reset to the interval only when a print spawns, so the first moving frame
                    // after a stop spawns at once, because the timer was left at 0.
                    timer -= deltaTime;

                    // The interval is chosen at spawn time only. A timer already counting down
                    // from 0.35 is not shortened when the entity starts running.
                    float spawnInterval = isRunning ? RunFootprintInterval : FootprintSpawnInterval;

                    if (timer <= 0f)
                    {
                        // Spawn footprint
                        Vector2 worldPixel = EntityToWorldPixels(tileX, tileY);
                        // The stored flag flips on each spawn, and the first print for an id is a
                        // left foot. The flag is never reset, so alternation continues across
                        // stops.
                        bool isLeftFoot = !_lastFootLeft.GetValueOrDefault(id, false);
                        _lastFootLeft[id] = isLeftFoot;

                        // Get direction from last known position (for movement in place)
                        float direction = _lastDirection.GetValueOrDefault(id, 0f);

                        // Calculate offset perpendicular to movement direction
                        float offsetAngle = direction + MathF.PI / 2; // Perpendicular to movement
                        float footOffsetX = isLeftFoot ? -FootprintSpread : FootprintSpread;
                        // The sideways offset is rotated to be perpendicular to travel. The Y part
                        // is halved to squash it into the isometric 2:1 tile ratio. With direction
                        // 0 and a left foot, the offset is (0, -4).
                        float offsetX = MathF.Cos(offsetAngle) * footOffsetX;
                        float offsetY = MathF.Sin(offsetAngle) * footOffsetX * 0.5f;

                        // Add new footprint
                        _footprints.Add(new Footprint
                        {
                            WorldPixelX = worldPixel.X + offsetX,
                            WorldPixelY = worldPixel.Y + offsetY,
                            Rotation = direction + MathF.PI / 2, // Footprints are perpendicular to movement
                            IsLeftFoot = isLeftFoot,
                            Age = 0f,
                            Alpha = 0.6f,
                            Scale = FootprintScale
                        });

                        timer = spawnInterval;
                    }

                    _footprintTimers[id] = timer;
                }
                else
                {
                    // Not moving - no footprints
                    _footprintTimers[id] = 0f;
                }
            }

            // Limit number of footprints to prevent memory issues
            while (_footprints.Count > 500)
            {
                // Removing from the front drops the oldest prints first, because new prints are
                // always appended. This caps the list at 500 prints.
                _footprints.RemoveAt(0);
            }
        }

        /// <summary>
        /// Draw all footprints using worldPixelToScreen projection (isometric)
        /// </summary>
        public void Draw(
            SpriteBatch spriteBatch,
            Func<Vector2, Vector2> worldPixelToScreen,
            float renderScale = 1f)
        {
            if (_leftFootTexture == null || _rightFootTexture == null) return;

            foreach (var fp in _footprints)
            {
                // Convert world pixel to screen coordinates
                var worldPos = new Vector2(fp.WorldPixelX, fp.WorldPixelY);
                Vector2 screenPos = worldPixelToScreen(worldPos);

                Texture2D texture = fp.IsLeftFoot ? _leftFootTexture : _rightFootTexture;

                // The final draw alpha is half of the print's Alpha. A fresh print is drawn at 0.3
                // and fades to 0.
                Color color = new Color(1f, 1f, 1f, fp.Alpha * 0.5f);

                spriteBatch.Draw(
                    texture,
                    screenPos,
                    null,
                    color,
                    fp.Rotation,
                    new Vector2(texture.Width / 2f, texture.Height / 2f),
                    fp.Scale * renderScale,
                    SpriteEffects.None,
                    0f);
            }
        }

        /// <summary>
        /// Clean up resources
        /// </summary>
        public void Dispose()
        {
            // Footprints can still be drawn after this call. Draw returns early only when a
            // texture is null, and disposing does not set the fields to null.
            _leftFootTexture?.Dispose();
            _rightFootTexture?.Dispose();
            _footprints.Clear();
        }

        /// <summary>
        /// Footprint data structure
        /// </summary>
        private class Footprint
        {
            public float WorldPixelX;
            public float WorldPixelY;
            public float Rotation;
            public bool IsLeftFoot;
            public float Age;
            public float Alpha;
            public float Scale;
        }
    }
}
