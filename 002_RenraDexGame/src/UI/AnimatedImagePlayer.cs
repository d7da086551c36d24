using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Metadata;
using SixLabors.ImageSharp.Formats.Gif;
using RenraDex.Core.Content;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Plays animated GIF and WebP files by decoding frames via ImageSharp
    /// and uploading each frame as a Texture2D on the active GraphicsDevice.
    /// </summary>
    public class AnimatedImagePlayer : IDisposable
    {
        private class FrameData
        {
            public Texture2D Texture { get; set; }
            public double DurationMs { get; set; }
        }

        private readonly List<FrameData> _frames = new List<FrameData>();
        private readonly GraphicsDevice _graphicsDevice;
        private int _currentFrame;
        private double _frameTimeAccumulator;
        private bool _isPlaying;
        private bool _loop;
        private bool _disposed;
        private float _speedMultiplier = 1.0f;

        public int Width { get; set; }
        public int Height { get; set; }
        public int FrameCount => _frames.Count;
        public int CurrentFrameIndex => _currentFrame;
        public bool IsPlaying => _isPlaying;
        public bool IsFinished { get; private set; }
        /// <summary>
        /// Returns null when no frames are loaded, and also for a frame already freed by
        /// DisposePlayedFrames.
        /// </summary>
        public Texture2D CurrentTexture => _frames.Count > 0 ? _frames[_currentFrame].Texture : null;

        /// <summary>
        /// Playback speed multiplier (default 1.0, minimum 0.1).
        /// Values above 1 make the animation play faster (fewer ms per frame).
        /// </summary>
        public float SpeedMultiplier
        {
            get => _speedMultiplier;
            // Values below 0.1 are raised to 0.1, so a zero or negative speed cannot freeze
            // playback or run it backwards.
            set => _speedMultiplier = Math.Max(0.1f, value);
        }

        /// <summary>
        /// Expected total frame count. Set before playback
        /// so the player won't finish prematurely when frames load asynchronously.
        /// </summary>
        public int TotalExpectedFrames { get; set; }

        /// <summary>
        /// When true, frame textures are disposed after playback passes them.
        /// Use for large animated images where keeping all frames
        /// in GPU memory simultaneously is too expensive.
        /// </summary>
        public bool DisposePlayedFrames { get; set; }

        public event Action OnAnimationComplete;

        public AnimatedImagePlayer(GraphicsDevice graphicsDevice)
        {
            _graphicsDevice = graphicsDevice;
        }

        /// <summary>
        /// Load and decode an animated GIF or WebP file.
        /// </summary>
        public void Load(string filePath)
        {
            if (!ContentFile.Exists(filePath))
                throw new FileNotFoundException("Animated image not found: " + filePath);

            byte[] data = ContentFile.ReadAllBytes(filePath);
            // A file can be listed as existing and still fail to read, so the null check is needed
            // in addition to Exists.
            if (data == null)
                throw new FileNotFoundException("Animated image could not be read (chunk or disk): " + filePath);

            LoadFromMemory(data, "");
        }

        /// <summary>
        /// Load from a byte array (used internally and for decoded archive data).
        /// </summary>
        public void LoadFromMemory(byte[] data, string formatHint = "")
        {
            // Dispose any existing frames
            foreach (var f in _frames)
                f.Texture?.Dispose();
            _frames.Clear();

            using var stream = new MemoryStream(data);
            // Image.Load throws on data it cannot decode, so a bad file surfaces here as an
            // exception from ImageSharp.
            using var image = Image.Load<Rgba32>(stream);

            // Width and Height come from the whole image. They are used for positioning and
            // scaling, while each texture takes its own frame's size.
            Width = image.Width;
            Height = image.Height;

            var metadata = image.Frames.RootFrame.Metadata;

            for (int i = 0; i < image.Frames.Count; i++)
            {
                var frame = image.Frames[i];

                // Extract frame delay.
                // GIF: the frame metadata stores the delay in centiseconds (1/100s).
                double durationMs = 100; // default 10 fps
                var gifMeta = frame.Metadata.GetGifMetadata();
                if (gifMeta != null && gifMeta.FrameDelay > 0)
                {
                    // GIF delays are in hundredths of a second, so a FrameDelay of 5 becomes 50
                    // ms. A delay of 0 keeps the 100 ms default.
                    durationMs = gifMeta.FrameDelay * 10;
                }

                var webpMeta = image.Metadata.GetWebpMetadata();
                if (webpMeta != null)
                {
                    var imageGifMeta = image.Metadata.GetGifMetadata();
                    if (imageGifMeta != null)
                    {
                        _ = imageGifMeta.RepeatCount;
                    }
                }

                // Delays under 10ms fall back to 100ms
                if (durationMs < 10) durationMs = 100;

                // Convert this frame to a Texture2D
                using var frameClone = image.Frames.CloneFrame(i);

                // Creating a Texture2D needs the graphics device, so this method must run where
                // textures can be created, unlike the static decode helpers.
                var texture = new Texture2D(_graphicsDevice, frameClone.Width, frameClone.Height);
                var pixelData = new Color[frameClone.Width * frameClone.Height];

                frameClone.ProcessPixelRows(accessor =>
                {
                    for (int y = 0; y < accessor.Height; y++)
                    {
                        var row = accessor.GetRowSpan(y);
                        for (int x = 0; x < accessor.Width; x++)
                        {
                            Rgba32 pixel = row[x];
                            // Pixels are stored row by row at y * width + x, the order
                            // Texture2D.SetData expects for a full-size texture.
                            pixelData[y * accessor.Width + x] = new Color(pixel.R, pixel.G, pixel.B, pixel.A);
                        }
                    }
                });

                texture.SetData(pixelData);

                _frames.Add(new FrameData
                {
                    Texture = texture,
                    DurationMs = durationMs
                });
            }

            _currentFrame = 0;
            _frameTimeAccumulator = 0;
            IsFinished = false;
        }

        /// <summary>
        /// Load from pre-decoded frame pixel data (used by background decode system).
        /// Called on GPU thread after background decode completes.
        /// </summary>
        public void LoadFromDecodedFrames(List<DecodedFrameData> decodedFrames, int width, int height)
        {
            foreach (var f in _frames)
                f.Texture?.Dispose();
            _frames.Clear();

            Width = width;
            Height = height;

            foreach (var decoded in decodedFrames)
            {
                var texture = new Texture2D(_graphicsDevice, decoded.Width, decoded.Height);
                texture.SetData(decoded.PixelData);

                _frames.Add(new FrameData
                {
                    Texture = texture,
                    DurationMs = decoded.DurationMs
                });
            }

            _currentFrame = 0;
            _frameTimeAccumulator = 0;
            IsFinished = false;
        }

        /// <summary>
        /// Append a single frame (used when decoding incrementally).
        /// </summary>
        public void AddFrame(Texture2D texture, double durationMs)
        {
            _frames.Add(new FrameData { Texture = texture, DurationMs = durationMs });
        }

        /// <summary>
        /// Play always restarts from frame 0 and clears IsFinished, even when already playing.
        /// </summary>
        public void Play(bool loop = false)
        {
            _loop = loop;
            _isPlaying = true;
            _currentFrame = 0;
            _frameTimeAccumulator = 0;
            IsFinished = false;
        }

        /// <summary>
        /// Stop and Pause both keep the current frame. Resume continues from it, and only Play
        /// rewinds.
        /// </summary>
        public void Stop() => _isPlaying = false;
        public void Pause() => _isPlaying = false;
        /// <summary>
        /// Resume does not clear IsFinished, so a finished animation stays finished until Play is
        /// called.
        /// </summary>
        public void Resume() => _isPlaying = true;

        // Maximum time advanced per Update tick. Prevents a single delayed
        // frame from consuming multiple animation frames after a stall.
        private const double MaxAdvanceMs = 300.0;

        public void Update(GameTime gameTime)
        {
            if (!_isPlaying || _frames.Count == 0 || IsFinished) return;

            // Apply speed multiplier: higher multiplier = more time passes per tick,
            // making frames advance faster (shorter visible time per frame).
            double advanceMs = gameTime.ElapsedGameTime.TotalMilliseconds * _speedMultiplier;
            // The clamp caps one tick at 300 ms of animation time. After a 2 s stall with 100 ms
            // frames, only three frames advance instead of twenty.
            _frameTimeAccumulator += Math.Min(advanceMs, MaxAdvanceMs);

            var currentFrameData = _frames[_currentFrame];
            // The loop can pass several short frames in one tick. With a multiplier of 2, a 16.7
            // ms tick advances 33.4 ms, which crosses three 10 ms frames and leaves 3.4 ms carried
            // into the next frame.
            while (_frameTimeAccumulator >= currentFrameData.DurationMs)
            {
                _frameTimeAccumulator -= currentFrameData.DurationMs;

                int previousFrame = _currentFrame;
                _currentFrame++;

                if (_currentFrame >= _frames.Count)
                {
                    // If decoding is still in progress, pause at the last known frame
                    // until more frames arrive (avoids restarting before decode finishes)
                    if (TotalExpectedFrames > 0 && _frames.Count < TotalExpectedFrames)
                    {
                        // Holding on the last loaded frame keeps the index in range. Frames
                        // appended later through AddFrame are reached on a following tick.
                        _currentFrame = _frames.Count - 1;
                        _frameTimeAccumulator = 0;
                        break;
                    }

                    if (_loop)
                    {
                        _currentFrame = 0;
                    }
                    else
                    {
                        // Without looping, playback stops on the last frame, which stays visible.
                        // OnAnimationComplete is raised once, because IsFinished makes later
                        // Update calls return early until Play is called again.
                        _currentFrame = _frames.Count - 1;
                        _isPlaying = false;
                        IsFinished = true;
                        OnAnimationComplete?.Invoke();
                        break;
                    }
                }

                // Free texture memory for played frames
                if (DisposePlayedFrames && previousFrame < _frames.Count
                    && _frames[previousFrame].Texture != null)
                {
                    _frames[previousFrame].Texture.Dispose();
                    _frames[previousFrame].Texture = null;
                }

                currentFrameData = _frames[_currentFrame];
            }
        }

        /// <summary>
        /// Draw the animation at its native size, centered in the target area.
        /// </summary>
        public void DrawCentered(SpriteBatch spriteBatch, int screenWidth, int screenHeight)
        {
            var texture = CurrentTexture;
            if (texture == null) return;

            // When the image is larger than the target, the offset is negative and the image is
            // cropped evenly on both sides.
            int x = (screenWidth - Width) / 2;
            int y = (screenHeight - Height) / 2;
            spriteBatch.Draw(texture, new Vector2(x, y), Color.White);
        }

        public void DrawFullscreen(SpriteBatch spriteBatch, int screenWidth, int screenHeight)
        {
            var texture = CurrentTexture;
            if (texture == null) return;

            // Scale to cover the full screen (crop-to-fill, maintain aspect ratio)
            float scaleX = (float)screenWidth / Width;
            float scaleY = (float)screenHeight / Height;
            // The larger scale covers the whole target and crops the overflow. An 800x600 image on
            // 1920x1080 gives scales of 2.4 and 1.8. Using 2.4 draws it at 1920x1440 with y =
            // -180, cropping 180 px from the top and the bottom.
            float scale = Math.Max(scaleX, scaleY);

            int scaledW = (int)(Width * scale);
            int scaledH = (int)(Height * scale);
            int x = (screenWidth - scaledW) / 2;
            int y = (screenHeight - scaledH) / 2;

            spriteBatch.Draw(texture, new Rectangle(x, y, scaledW, scaledH), Color.White);
        }

        public void Draw(SpriteBatch spriteBatch, int x, int y)
        {
            var texture = CurrentTexture;
            if (texture == null) return;
            spriteBatch.Draw(texture, new Vector2(x, y), Color.White);
        }

        public void Draw(SpriteBatch spriteBatch, Rectangle destRect)
        {
            var texture = CurrentTexture;
            if (texture == null) return;
            spriteBatch.Draw(texture, destRect, Color.White);
        }

        public void Dispose()
        {
            // Calling Dispose again has no effect.
            if (_disposed) return;
            foreach (var f in _frames)
                f.Texture?.Dispose();
            _frames.Clear();
            _disposed = true;
        }

        // ════════════════════════════════════════════════════════════
        //  Static helpers for background decode
        // ════════════════════════════════════════════════════════════

        /// <summary>
        /// Decode an animated GIF/WebP file into frame pixel data.
        /// Does NOT create Texture2D — safe to call on a background thread.
        /// </summary>
        public static (List<DecodedFrameData> frames, int width, int height) DecodeFromFile(string filePath)
        {
            // ContentFile returns null when the file cannot be read, and that is turned into a
            // FileNotFoundException.
            byte[] data = ContentFile.ReadAllBytes(filePath);
            if (data == null)
                throw new FileNotFoundException("File not found in loose files or chunks: " + filePath);

            return DecodeFromBytes(data);
        }

        /// <summary>
        /// Decode only the first frame of an animated GIF/WebP file.
        /// </summary>
        public static (List<DecodedFrameData> frames, int width, int height) DecodeFirstFrameFromFile(string filePath)
        {
            byte[] data = ContentFile.ReadAllBytes(filePath);
            if (data == null)
                throw new FileNotFoundException("File not found in loose files or chunks: " + filePath);

            using var stream = new MemoryStream(data);
            using var image = Image.Load<Rgba32>(stream);

            int width = image.Width;
            int height = image.Height;

            var frame = image.Frames[0];
            // The buffer uses the image size, because the first frame of a loaded image spans the
            // full canvas.
            Color[] pixelData = new Color[width * height];

            frame.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < accessor.Width; x++)
                    {
                        Rgba32 pixel = row[x];
                        pixelData[y * accessor.Width + x] = new Color(pixel.R, pixel.G, pixel.B, pixel.A);
                    }
                }
            });

            var frames = new List<DecodedFrameData>
            {
                new DecodedFrameData
                {
                    PixelData = pixelData,
                    Width = width,
                    Height = height,
                    DurationMs = 1000
                }
            };

            return (frames, width, height);
        }

        /// <summary>
        /// Decode animated GIF frames from raw bytes into pixel data.
        /// Does NOT create Texture2D — safe to call on a background thread.
        /// </summary>
        public static (List<DecodedFrameData> frames, int width, int height) DecodeFromBytes(byte[] data)
        {
            var decodedFrames = new List<DecodedFrameData>();

            using var stream = new MemoryStream(data);
            using var image = Image.Load<Rgba32>(stream);

            int width = image.Width;
            int height = image.Height;

            for (int i = 0; i < image.Frames.Count; i++)
            {
                var frame = image.Frames[i];

                double durationMs = 100;
                var gifMeta = frame.Metadata.GetGifMetadata();
                if (gifMeta != null && gifMeta.FrameDelay > 0)
                    durationMs = gifMeta.FrameDelay * 10;

                if (durationMs < 10) durationMs = 100;

                using var frameClone = image.Frames.CloneFrame(i);
                Color[] pixelData = new Color[frameClone.Width * frameClone.Height];

                frameClone.ProcessPixelRows(accessor =>
                {
                    for (int y = 0; y < accessor.Height; y++)
                    {
                        var row = accessor.GetRowSpan(y);
                        for (int x = 0; x < accessor.Width; x++)
                        {
                            Rgba32 pixel = row[x];
                            pixelData[y * accessor.Width + x] = new Color(pixel.R, pixel.G, pixel.B, pixel.A);
                        }
                    }
                });

                decodedFrames.Add(new DecodedFrameData
                {
                    PixelData = pixelData,
                    Width = frameClone.Width,
                    Height = frameClone.Height,
                    DurationMs = durationMs
                });
            }

            return (decodedFrames, width, height);
        }

        /// <summary>Pre-decoded frame data ready for main-thread texture upload.</summary>
        public class DecodedFrameData
        {
            public Color[] PixelData;
            public int Width, Height;
            public double DurationMs;
        }
    }
}
