/*
 * Keeps one planar reflection and one transmission render target per water plane, and renders both
 * each frame before the water draws. Render stores the layout, view-projection and flags, grows
 * the per-plane lists to the layout's count, and renders each plane through the caller's
 * callbacks. Bind then looks the bank up in that stored layout and sets the water parameters on
 * the shared effect, so Bind relies on the latest Render. The lists only grow, so planes beyond a
 * smaller layout keep their targets until Dispose.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

/// <summary>
/// Per water plane, a planar reflection and a transmission (under-water) target, rendered once a
/// frame and bound when that plane's water parts draw.
/// </summary>
internal sealed class IndependentPalaceWaterPlanes : IDisposable
{
    private readonly GraphicsDevice _device;
    private readonly Effect _effect;
    private readonly List<IndependentPalacePlanarReflection> _reflections = [];
    /// <summary>
    /// Matches _reflections by index. An entry stays null until that plane's first transmission
    /// render.
    /// </summary>
    private readonly List<RenderTarget2D?> _transmission = [];
    private IndependentPalaceWaterLayout _layout = IndependentPalaceWaterLayout.Empty;
    private Matrix _viewProjection = Matrix.Identity;
    /// <summary>
    /// These hold the flags of the last Render, which Bind reads. After _disposed is set, Render
    /// and Bind throw.
    /// </summary>
    private bool _reflection, _refraction, _disposed;

    public IndependentPalaceWaterPlanes(GraphicsDevice device, Effect effect) { _device = device; _effect = effect; }

    /// <summary>Bytes of all reflection targets.</summary>
    public long ReflectionTargetBytes => _reflections.Sum(r => r.TargetBytes);
    /// <summary>Bytes of all transmission targets, HalfVector4 colour plus 24-bit depth.</summary>
    public long TransmissionTargetBytes => _transmission.Sum(t => t is null ? 0L : (long)t.Width * t.Height * 12);

    /// <summary>
    /// Renders the reflection of each plane through <paramref name="drawReflected"/> (plane index,
    /// mirrored view-projection, mirrored camera) and the view under each plane through
    /// <paramref name="drawTransmitted"/>; the caller's render targets are kept.
    /// </summary>
    public void Render(IndependentPalaceWaterLayout layout, Viewport viewport, Matrix viewProjection, Vector3 camera,
        bool reflection, bool refraction, Action<int, Matrix, Vector3> drawReflected, Action<int> drawTransmitted)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _layout = layout; _viewProjection = viewProjection; _reflection = reflection; _refraction = refraction;
        // Both lists grow together, so every index valid for _reflections is valid for
        // _transmission.
        while (_reflections.Count < layout.Count) { _reflections.Add(new(_device, _effect)); _transmission.Add(null); }
        for (int plane = 0; plane < layout.Count; plane++)
        {
            // The lambdas capture this per-iteration copy rather than the shared for variable.
            int index = plane;
            if (reflection)
                _reflections[plane].Render(viewport, viewProjection, camera, layout.Height(plane),
                    (mirrored, mirroredCamera) => drawReflected(index, mirrored, mirroredCamera));
            // A disabled pass leaves that plane's target as it was last rendered.
            if (refraction) RenderTransmission(plane, viewport, () => drawTransmitted(index));
        }
    }

    private void RenderTransmission(int plane, Viewport viewport, Action draw)
    {
        // Transmission uses the same target size as the reflection for this viewport.
        Point size = IndependentPalacePlanarReflection.TargetSize(viewport);
        var target = _transmission[plane];
        // The target is rebuilt only when it is missing or the viewport size has changed.
        if (target is null || target.Width != size.X || target.Height != size.Y)
        {
            target?.Dispose();
            target = _transmission[plane] = new RenderTarget2D(_device, size.X, size.Y, false, SurfaceFormat.HalfVector4,
                DepthFormat.Depth24, 0, RenderTargetUsage.PreserveContents);
        }
        // The target is cleared from the effect and from all 16 texture slots, so it is not still
        // bound as an input while it is drawn into.
        _effect.Parameters["WaterTransmission"]?.SetValue((Texture)null);
        for (int i = 0; i < 16; i++) if (_device.Textures[i] == target) _device.Textures[i] = null;
        // The caller's targets are saved so the finally block can restore them even if draw
        // throws.
        var targets = _device.GetRenderTargets();
        try
        {
            _device.SetRenderTarget(target);
            // Colour is cleared to transparent and depth to 1, so each frame starts empty.
            _device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Transparent, 1, 0);
            // The unmirrored view-projection is used, so the scene is drawn as the camera sees it.
            _effect.Parameters["ViewProjection"].SetValue(_viewProjection);
            draw();
        }
        finally
        {
            // An empty array means the back buffer was bound, which is restored by setting null.
            if (targets.Length == 0) _device.SetRenderTarget(null); else _device.SetRenderTargets(targets);
            // Switching render targets changes the device viewport, so the caller's viewport is
            // set back.
            _device.Viewport = viewport;
        }
    }

    /// <summary>Binds the reflection and transmission of the bank's plane; false when the bank has none.</summary>
    public bool Bind(string bankPath)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        int plane = _layout.IndexOf(bankPath);
        // This also returns false when Render has not yet grown the lists to this plane.
        if (plane < 0 || plane >= _reflections.Count) return false;
        float height = _layout.Height(plane);
        _reflections[plane].Bind(_viewProjection, height, _reflection);
        // With refraction off, or before the plane's first transmission render, the effect gets a
        // null texture and the enabled flag 0.
        var transmission = _refraction ? _transmission[plane] : null;
        _effect.Parameters["WaterTransmissionEnabled"]?.SetValue(transmission is null ? 0f : 1f);
        _effect.Parameters["WaterTransmission"]?.SetValue(transmission);
        _effect.Parameters["WaterSurfaceY"]?.SetValue(height);
        return true;
    }

    public void Dispose()
    {
        // A second call returns at once, so each target is disposed only once.
        if (_disposed) return;
        _disposed = true;
        foreach (var reflection in _reflections) reflection.Dispose();
        foreach (var target in _transmission) target?.Dispose();
        _reflections.Clear(); _transmission.Clear();
    }
}
