using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core;

namespace RenraDex.Game.Rendering.Effects;

/// <summary>
/// Manages effect shaders for the animation system.
/// Handles loading, caching, and providing shader instances.
/// </summary>
public class EffectShaderManager : IDisposable
{
    private readonly GraphicsDevice _graphicsDevice;
    private Effect? _scrollingNoiseEffect;
    private Effect? _softParticleEffect;
    private bool _initialized;
    
    // Default noise textures (generated procedurally)
    private Texture2D? _defaultNoiseTexture1;
    private Texture2D? _defaultNoiseTexture2;

    public EffectShaderManager(GraphicsDevice graphicsDevice)
    {
        _graphicsDevice = graphicsDevice;
    }

    /// <summary>
    /// Loads and initializes all effect shaders.
    /// Call this during game initialization.
    /// </summary>
    public bool Initialize(ContentManager content)
    {
        // Each shader loads on its own, so one failing still leaves the other available.
        try
        {
            // Load scrolling noise effect
            try
            {
                _scrollingNoiseEffect = content.Load<Effect>("Shaders/ScrollingNoise");
                LogFile.Write("[EffectShaderManager] ScrollingNoise shader loaded");
            }
            catch (Exception ex)
            {
                LogFile.Write($"[EffectShaderManager] ScrollingNoise shader failed: {ex.Message}");
            }

            // Load soft particle effect
            try
            {
                _softParticleEffect = content.Load<Effect>("Shaders/SoftParticle");
                LogFile.Write("[EffectShaderManager] SoftParticle shader loaded");
            }
            catch (Exception ex)
            {
                LogFile.Write($"[EffectShaderManager] SoftParticle shader failed: {ex.Message}");
            }

            // Generate default noise textures
            GenerateDefaultNoiseTextures();

            // Reports success when at least one shader loaded; callers must still check each Has
            // property.
            _initialized = _scrollingNoiseEffect != null || _softParticleEffect != null;
            return _initialized;
        }
        catch (Exception ex)
        {
            LogFile.Write($"[EffectShaderManager] Initialization failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Generates procedural noise textures for shaders that don't have textures assigned.
    /// </summary>
    private void GenerateDefaultNoiseTextures()
    {
        // Both textures are 256 by 256 and opaque grey; only the brightness varies.
        const int size = 256;
        
        // Generate noise texture 1
        var noise1Data = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Simple noise function using sine waves
                float value = 0;
                float freq = 1.0f / 32.0f;
                float amp = 1.0f;
                
                // Four octaves, each doubling frequency and halving weight. Each term lies in 0 to
                // its weight, so the sum can reach 1.875 and the clamp caps bright areas at white.
                for (int i = 0; i < 4; i++)
                {
                    float nx = x * freq;
                    float ny = y * freq;
                    value += (float)(Math.Sin(nx * 6.28 + Math.Cos(ny * 3.14)) * 0.5 + 0.5) * amp;
                    freq *= 2f;
                    amp *= 0.5f;
                }
                
                value = Math.Clamp(value, 0f, 1f);
                // Truncates, so 1.0 maps to 255 and 0.999 to 254.
                byte bv = (byte)(value * 255);
                noise1Data[y * size + x] = new Color(bv, bv, bv, (byte)255);
            }
        }
        
        // Replaced on each call without disposing the old one, so calling Initialize twice leaks
        // the first pair.
        _defaultNoiseTexture1 = new Texture2D(_graphicsDevice, size, size);
        _defaultNoiseTexture1.SetData(noise1Data);

        // Generate noise texture 2 (different pattern)
        var noise2Data = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float value = 0;
                // A base frequency of one sixteenth and different sine and cosine factors give a
                // coarser pattern unlike texture 1.
                float freq = 1.0f / 16.0f;
                float amp = 1.0f;
                
                for (int i = 0; i < 4; i++)
                {
                    float nx = x * freq;
                    float ny = y * freq;
                    value += (float)(Math.Cos(nx * 4.28 + Math.Sin(ny * 5.14)) * 0.5 + 0.5) * amp;
                    freq *= 2f;
                    amp *= 0.5f;
                }
                
                value = Math.Clamp(value, 0f, 1f);
                byte bv = (byte)(value * 255);
                noise2Data[y * size + x] = new Color(bv, bv, bv, (byte)255);
            }
        }
        
        _defaultNoiseTexture2 = new Texture2D(_graphicsDevice, size, size);
        _defaultNoiseTexture2.SetData(noise2Data);
        
        LogFile.Write("[EffectShaderManager] Default noise textures generated");
    }

    /// <summary>
    /// Gets the scrolling noise effect with specified parameters.
    /// </summary>
    public Effect? GetScrollingNoiseEffect(float time, Vector2 noise1Speed, Vector2 noise2Speed,
        Color color1, Color color2, Vector2 noiseRemap,
        Vector2? noiseScale = null,
        Texture2D? noiseTexture1 = null, Texture2D? noiseTexture2 = null)
    {
        // The one shared Effect instance is mutated and returned, so settings from one caller
        // persist until another caller changes them.
        if (_scrollingNoiseEffect == null) return null;

        _scrollingNoiseEffect.Parameters["Time"]?.SetValue(time);
        _scrollingNoiseEffect.Parameters["Noise1Speed"]?.SetValue(noise1Speed);
        _scrollingNoiseEffect.Parameters["Noise2Speed"]?.SetValue(noise2Speed);
        _scrollingNoiseEffect.Parameters["Color1"]?.SetValue(color1.ToVector4());
        _scrollingNoiseEffect.Parameters["Color2"]?.SetValue(color2.ToVector4());
        _scrollingNoiseEffect.Parameters["NoiseRemap"]?.SetValue(noiseRemap);
        // Every parameter is optional in the shader; a name the shader lacks is skipped silently.
        _scrollingNoiseEffect.Parameters["NoiseScale"]?.SetValue(noiseScale ?? new Vector2(2f, 4f));
        
        // Use provided textures or default ones
        _scrollingNoiseEffect.Parameters["NoiseTexture1"]?.SetValue(noiseTexture1 ?? _defaultNoiseTexture1);
        _scrollingNoiseEffect.Parameters["NoiseTexture2"]?.SetValue(noiseTexture2 ?? _defaultNoiseTexture2);
        
        return _scrollingNoiseEffect;
    }

    /// <summary>
    /// Gets the soft particle effect with specified parameters.
    /// </summary>
    public Effect? GetSoftParticleEffect(Color colorTint, float hdrIntensity = 1f, float softRange = 1f, Texture2D? depthTexture = null)
    {
        if (_softParticleEffect == null) return null;

        _softParticleEffect.Parameters["ColorTint"]?.SetValue(colorTint.ToVector4());
        _softParticleEffect.Parameters["HDRIntensity"]?.SetValue(hdrIntensity);
        _softParticleEffect.Parameters["SoftRange"]?.SetValue(softRange);
        
        // With no depth texture the previous one stays bound.
        if (depthTexture != null)
        {
            _softParticleEffect.Parameters["DepthTexture"]?.SetValue(depthTexture);
        }
        
        return _softParticleEffect;
    }

    /// <summary>
    /// Sets the technique for the scrolling noise effect.
    /// </summary>
    public void SetScrollingNoiseTechnique(string techniqueName)
    {
        if (_scrollingNoiseEffect == null) return;
        // An unknown technique name leaves the current technique unchanged.
        var technique = _scrollingNoiseEffect.Techniques[techniqueName];
        if (technique != null)
            _scrollingNoiseEffect.CurrentTechnique = technique;
    }

    /// <summary>
    /// Sets the technique for the soft particle effect.
    /// </summary>
    public void SetSoftParticleTechnique(string techniqueName)
    {
        if (_softParticleEffect == null) return;
        var technique = _softParticleEffect.Techniques[techniqueName];
        if (technique != null)
            _softParticleEffect.CurrentTechnique = technique;
    }

    /// <summary>
    /// Sets the matrix transform for shaders (typically MatrixTransform).
    /// </summary>
    public void SetMatrixTransform(Matrix transform)
    {
        _scrollingNoiseEffect?.Parameters["MatrixTransform"]?.SetValue(transform);
        _softParticleEffect?.Parameters["MatrixTransform"]?.SetValue(transform);
    }

    /// <summary>
    /// Gets the default noise texture 1.
    /// </summary>
    public Texture2D? DefaultNoiseTexture1 => _defaultNoiseTexture1;

    /// <summary>
    /// Gets the default noise texture 2.
    /// </summary>
    public Texture2D? DefaultNoiseTexture2 => _defaultNoiseTexture2;

    /// <summary>
    /// Indicates if the scrolling noise shader is available.
    /// </summary>
    public bool HasScrollingNoiseShader => _scrollingNoiseEffect != null;

    /// <summary>
    /// Indicates if the soft particle shader is available.
    /// </summary>
    public bool HasSoftParticleShader => _softParticleEffect != null;

    /// <summary>
    /// Indicates if shaders are initialized.
    /// </summary>
    public bool IsInitialized => _initialized;

    /// <summary>
    /// Only the generated textures are released; the shader effects belong to the ContentManager
    /// that loaded them.
    /// </summary>
    public void Dispose()
    {
        _defaultNoiseTexture1?.Dispose();
        _defaultNoiseTexture2?.Dispose();
        _defaultNoiseTexture1 = null;
        _defaultNoiseTexture2 = null;
        _initialized = false;
    }
}
