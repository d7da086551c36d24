using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

/// <summary>
/// One depth-normal target, rendered by the scene's depth-normal pass, that the world shader reads
/// for ambient occlusion, water contact and refraction depth.
/// </summary>
internal sealed class IndependentPalaceAmbientOcclusion : IDisposable
{
    private readonly GraphicsDevice _device;
    private readonly Effect _effect;
    private RenderTarget2D? _target;
    private bool _ready, _disposed;

    public IndependentPalaceAmbientOcclusion(GraphicsDevice device, Effect effect) { _device = device; _effect = effect; }

    /// <summary>HalfVector4 depth-normal plus 24-bit depth, 12 bytes per pixel.</summary>
    public long TargetBytes => _target is null ? 0 : (long)_target.Width * _target.Height * 12;

    /// <summary>
    /// Draws the depth-normal pass into the target at viewport size. The target stays bound;
    /// the caller restores its own targets.
    /// </summary>
    public void Render(Matrix viewProjection, Viewport viewport, Action draw, bool occlusion)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _ready = false;
        Unbind();
        if (_target is null || _target.Width != viewport.Width || _target.Height != viewport.Height)
        {
            _target?.Dispose();
            _target = new RenderTarget2D(_device, Math.Max(1, viewport.Width), Math.Max(1, viewport.Height), false,
                SurfaceFormat.HalfVector4, DepthFormat.Depth24, 0, RenderTargetUsage.PreserveContents);
        }
        _device.SetRenderTarget(_target);
        _device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, new Color(0, 0, 0, 0), 1, 0);
        _effect.Parameters["ViewProjection"].SetValue(viewProjection);
        draw();
        _ready = true;
        _effect.Parameters["AmbientOcclusionStrength"]?.SetValue(occlusion ? 1f : 0f);
    }

    /// <summary>Binds the depth-normal target as the occlusion source, or turns occlusion off.</summary>
    public void Bind(Viewport viewport, bool enabled)
    {
        bool active = enabled && _ready;
        _effect.Parameters["AmbientOcclusionEnabled"]?.SetValue(active ? 1f : 0f);
        _effect.Parameters["DepthNormal"]?.SetValue(_ready ? _target : null);
        _effect.Parameters["DepthNormalTexel"]?.SetValue(new Vector2(1f / Math.Max(1, viewport.Width), 1f / Math.Max(1, viewport.Height)));
    }

    /// <summary>Turns the shoreline contact term on when the depth-normal target is ready.</summary>
    public void BindWaterContact(Viewport viewport, bool enabled)
    {
        _effect.Parameters["WaterContactEnabled"]?.SetValue(enabled && _ready ? 1f : 0f);
        if (enabled && _ready) _effect.Parameters["DepthNormal"]?.SetValue(_target);
    }

    private void Unbind()
    {
        _effect.Parameters["DepthNormal"]?.SetValue((Texture)null);
        if (_target is null) return;
        for (int i = 0; i < 16; i++) if (_device.Textures[i] == _target) _device.Textures[i] = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Unbind();
        _target?.Dispose();
        _target = null;
    }
}
