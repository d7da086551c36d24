using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Game.Rendering;
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using RenraDex.Game.Content;


namespace RenraDex.Game.UI;

/// <summary>
/// Renders the HP bar with animated frames that fill from bottom to top.
/// HP fills the left half of the bar and MP the right half.
/// Uses bar_mask.png to enable the clipped bottom-to-top filling effect.
/// </summary>
public class HPBarRenderer
{
    private readonly GraphicsDevice _graphicsDevice;
    private Texture2D? _emptyTexture;
    private Texture2D? _maskTexture;
    private Texture2D[]? _frameTextures;
    private RenderTarget2D? _renderTarget;
    
    private int _currentFrame;
    private float _frameTimer;
    /// <summary>
    /// Each frame is shown for 0.05 s, so one run of 192 frames lasts 9.6 s.
    /// </summary>
    private const float FrameDuration = 0.05f;
    private const int TotalFrames = 192;
    
    // Smooth animation settings
    private const float FillAnimationSpeed = 2.0f; // How fast the bar fills/drains (units per second)

    /// <summary>
    /// This counts only non-null frames adopted on the preload path, and it decides IsLoaded there.
    /// </summary>
    private int _preparedFrameCount;
    
    // Texture dimensions
    public int Width { get; private set; }
    public int Height { get; private set; }
    
    public bool IsLoaded { get; private set; }
    
    // HP and MP values for display
    private float _hpPercent = 1.0f;
    private float _mpPercent = 1.0f;
    private float _displayedHpPercent = 1.0f;
    private float _displayedMpPercent = 1.0f;

    public HPBarRenderer(GraphicsDevice graphicsDevice)
    {
        _graphicsDevice = graphicsDevice;
    }

    /// <summary>
    /// Load HP bar textures from Interface/HPBar directory.
    /// </summary>
    public void LoadContent(string contentPath)
    {
        string hpBarPath = Path.Combine("Interface", "HPBar");
        string hpBarVirtual = hpBarPath.Replace(System.IO.Path.DirectorySeparatorChar, '/');
        // Content counts as present if either the empty texture or the first frame exists.
        if (!GameContentManager.FileExists(hpBarVirtual + "/empty.png")
            && !GameContentManager.FileExists(hpBarVirtual + "/bar000.png"))
        {
            RenraDex.Core.LogFile.Write("[HPBarRenderer] HPBar directory not found: " + hpBarVirtual);
            return;
        }

        try
        {
            var textureLoader = new TextureLoader(_graphicsDevice);
            
            // Load empty.png (base frame)
            string emptyPath = hpBarVirtual + "/empty.png";
            _emptyTexture = textureLoader.LoadTexturePremultiplied(emptyPath);
            // Size comes from empty.png when it loads. Otherwise the first frame that loads sets
            // it.
            if (_emptyTexture != null)
            {
                Width = _emptyTexture.Width;
                Height = _emptyTexture.Height;
                RenraDex.Core.LogFile.Write($"[HPBarRenderer] Loaded empty.png: {Width}x{Height}");
            }
            
            // Load bar_mask.png
            string maskPath = hpBarVirtual + "/bar_mask.png";
            _maskTexture = textureLoader.LoadTexturePremultiplied(maskPath);
            if (_maskTexture != null)
            {
                RenraDex.Core.LogFile.Write("[HPBarRenderer] Loaded bar_mask.png");
            }
            
            // Load all 192 animation frames (bar000.png - bar191.png)
            _frameTextures = new Texture2D[TotalFrames];
            int loadedFrames = 0;
            
            for (int i = 0; i < TotalFrames; i++)
            {
                string framePath = hpBarVirtual + $"/bar{i:D3}.png";
                _frameTextures[i] = textureLoader.LoadTexturePremultiplied(framePath);
                if (_frameTextures[i] != null)
                {
                    loadedFrames++;
                    // Update dimensions from loaded frames if empty texture not loaded
                    if (Width == 0)
                    {
                        Width = _frameTextures[i].Width;
                        Height = _frameTextures[i].Height;
                    }
                }
            }
            
            RenraDex.Core.LogFile.Write($"[HPBarRenderer] Loaded {loadedFrames}/{TotalFrames} animation frames");
            
            // Create render target for composite
            if (Width > 0 && Height > 0)
            {
                _renderTarget = new RenderTarget2D(
                    _graphicsDevice,
                    Width,
                    Height);
            }
            
            // The bar counts as loaded only if at least one frame loaded. The empty and mask
            // textures alone are not enough.
            IsLoaded = loadedFrames > 0;
        }
        catch (Exception ex)
        {
            RenraDex.Core.LogFile.Write("[HPBarRenderer] Error loading textures: " + ex.Message);
        }
    }

    /// <summary>
    /// Set HP percentage (0.0 to 1.0). Affects the left half of the bar.
    /// </summary>
    public void SetHpPercent(float percent)
    {
        _hpPercent = Math.Clamp(percent, 0f, 1f);
    }

    /// <summary>
    /// Set MP percentage (0.0 to 1.0). Affects the right half of the bar.
    /// </summary>
    public void SetMpPercent(float percent)
    {
        _mpPercent = Math.Clamp(percent, 0f, 1f);
    }

    /// <summary>
    /// Update animation and smooth fill effect.
    /// </summary>
    public void Update(float deltaTime)
    {
        if (!IsLoaded)
            return;

        bool animatedUI = PerformanceSettings.EnableAnimatedUI;

        // Animate frames – skipped when UI animation is disabled.
        if (animatedUI)
        {
            _frameTimer += deltaTime;
            if (_frameTimer >= FrameDuration)
            {
                // Subtracting the duration instead of resetting to zero keeps leftover time, so
                // the frame rate holds even with uneven deltas.
                _frameTimer -= FrameDuration;
                _currentFrame = (_currentFrame + 1) % TotalFrames;
                // Skip null frames
                for (int i = 0; i < TotalFrames; i++)
                {
                    if (_frameTextures != null && _frameTextures[_currentFrame] != null)
                        break;
                    _currentFrame = (_currentFrame + 1) % TotalFrames;
                }
            }
        }

        // Smooth HP bar fill/drain towards target.
        if (animatedUI)
        {
            // A gap of 0.001 or less counts as reached, so the value does not keep chasing float
            // rounding.
            if (System.Math.Abs(_displayedHpPercent - _hpPercent) > 0.001f)
            {
                float diff = _hpPercent - _displayedHpPercent;
                float maxChange = FillAnimationSpeed * deltaTime;
                // When the gap is smaller than one step, the value snaps to the target so it does
                // not overshoot and wobble.
                if (System.Math.Abs(diff) < maxChange)
                    _displayedHpPercent = _hpPercent;
                else
                    _displayedHpPercent += System.Math.Sign(diff) * maxChange;
            }
        }
        else
        {
            // With animation off, the shown value jumps straight to the target.
            _displayedHpPercent = _hpPercent;
        }

        // Smooth MP bar fill/drain towards target.
        if (animatedUI)
        {
            if (System.Math.Abs(_displayedMpPercent - _mpPercent) > 0.001f)
            {
                float diff = _mpPercent - _displayedMpPercent;
                float maxChange = FillAnimationSpeed * deltaTime;
                if (System.Math.Abs(diff) < maxChange)
                    _displayedMpPercent = _mpPercent;
                else
                    _displayedMpPercent += System.Math.Sign(diff) * maxChange;
            }
        }
        else
        {
            _displayedMpPercent = _mpPercent;
        }
    }

    /// <summary>
    /// Draw the HP bar at specified position with animated frame and proper fill effect.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, int x, int y)
    {
        if (!IsLoaded)
            return;

        // Get current animation frame
        var frameTexture = _frameTextures?[_currentFrame];
        
        // Fallback to first loaded frame if current is null
        if (frameTexture == null && _frameTextures != null)
        {
            for (int i = 0; i < TotalFrames; i++)
            {
                if (_frameTextures[i] != null)
                {
                    frameTexture = _frameTextures[i];
                    break;
                }
            }
        }

        // Draw empty frame as base (background)
        if (_emptyTexture != null)
        {
            spriteBatch.Draw(
                _emptyTexture,
                new Vector2(x, y),
                Color.White);
        }
        
        // Draw animated frame with mask effect (bottom-to-top fill)
        if (frameTexture != null && _maskTexture != null)
        {
            DrawMaskedFrame(spriteBatch, frameTexture, x, y);
        }
        else if (frameTexture != null)
        {
            // Fallback: draw the full frame without mask
            spriteBatch.Draw(
                frameTexture,
                new Vector2(x, y),
                Color.White);
        }
    }
    
    /// <summary>
    /// Draw the animated frame clipped to implement bottom-to-top fill.
    /// The width is divided equally: left half = HP, right half = MP.
    /// </summary>
    private void DrawMaskedFrame(SpriteBatch spriteBatch, Texture2D frameTexture, int x, int y)
    {
        // Calculate halves: width divided equally
        int halfWidth = Width / 2;
        
        // Calculate fill amounts from bottom
        // HP bar on LEFT half (x)
        // MP bar on RIGHT half (x + halfWidth)
        int hpFillHeight = (int)(Height * _displayedHpPercent);
        int mpFillHeight = (int)(Height * _displayedMpPercent);
        
        // Draw HP half (left side) if there's HP to show
        if (hpFillHeight > 0)
        {
            // Source: left half of frame, fill from bottom
            int hpSourceY = Height - hpFillHeight;
            Rectangle sourceRect = new Rectangle(0, hpSourceY, halfWidth, hpFillHeight);
            Rectangle destRect = new Rectangle(x, y + hpSourceY, halfWidth, hpFillHeight);
            spriteBatch.Draw(frameTexture, destRect, sourceRect, Color.White);
        }
        
        // Draw MP half (right side) if there's MP to show
        if (mpFillHeight > 0)
        {
            // Source: right half of frame, fill from bottom
            int mpSourceY = Height - mpFillHeight;
            Rectangle sourceRect = new Rectangle(halfWidth, mpSourceY, halfWidth, mpFillHeight);
            Rectangle destRect = new Rectangle(x + halfWidth, y + mpSourceY, halfWidth, mpFillHeight);
            spriteBatch.Draw(frameTexture, destRect, sourceRect, Color.White);
        }
    }

    /// <summary>
    /// Dispose the textures.
    /// </summary>
    public void Dispose()
    {
        _emptyTexture?.Dispose();
        _emptyTexture = null;
        _maskTexture?.Dispose();
        _maskTexture = null;
        _renderTarget?.Dispose();
        _renderTarget = null;
        
        // Frame slots may be null when their file failed to load.
        if (_frameTextures != null)
        {
            foreach (var frame in _frameTextures)
            {
                frame?.Dispose();
            }
            _frameTextures = null;
        }
        
        IsLoaded = false;
    }

    // ── Background preload (off-GL-thread) ────────────────────────────────────

    /// <summary>Allocate the prepared texture arrays on the GL thread before workers decode.</summary>
    internal void BeginPreparedContent()
    {
        // The array must exist before AdoptPreparedTexture writes frame slots. IsLoaded stays
        // false until CompletePreparedContent runs.
        _frameTextures = new Texture2D[TotalFrames];
        _preparedFrameCount = 0;
        IsLoaded = false;
    }

    /// <summary>Adopt one prepared (already premultiplied) texture on the GL thread.</summary>
    internal void AdoptPreparedTexture(int slot, Texture2D texture)
    {
        if (slot == 0)
        {
            _emptyTexture = texture;
            // A later empty texture overrides a size already taken from a frame, matching the
            // order LoadContent uses.
            if (texture != null) { Width = texture.Width; Height = texture.Height; }
        }
        else if (slot == 1)
        {
            _maskTexture = texture;
        }
        else
        {
            _frameTextures![slot - 2] = texture;
            if (texture != null)
            {
                _preparedFrameCount++;
                if (Width == 0) { Width = texture.Width; Height = texture.Height; }
            }
        }
    }

    /// <summary>
    /// Finalize prepared content on the GL thread: allocate the render target once
    /// the dimensions are known.
    /// </summary>
    internal void CompletePreparedContent()
    {
        // The render target is made only once a size is known from an adopted texture.
        if (Width > 0 && Height > 0)
            _renderTarget = new RenderTarget2D(_graphicsDevice, Width, Height);
        IsLoaded = _preparedFrameCount > 0;
        RenraDex.Core.LogFile.Write($"[HPBarRenderer] Loaded {_preparedFrameCount}/{TotalFrames} animation frames");
    }
}
