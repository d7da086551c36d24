using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering.ModernAssets;

/// <summary>
/// Draws what an equipment effects instance publishes each frame: emissive glow over the
/// emitting rigid meshes and the weapon trail ribbons, both additive over the drawn actor.
/// </summary>
public sealed class ModernEquipmentEffectsRenderer : IDisposable
{
    private readonly GraphicsDevice _device;
    private BasicEffect? _glow;
    private BasicEffect? _trail;
    private ModernEquipmentSelection? _selection;
    private bool _disposed;

    public ModernEquipmentEffectsRenderer(GraphicsDevice device) => _device = device ?? throw new ArgumentNullException(nameof(device));

    /// <summary>Creates the shaders once and binds the renderer to the selection it will draw.</summary>
    public void Prepare(ModernEquipmentSelection selection)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _selection = selection ?? throw new ArgumentNullException(nameof(selection));
        _glow ??= new BasicEffect(_device) { LightingEnabled = false, TextureEnabled = false, VertexColorEnabled = false };
        _trail ??= new BasicEffect(_device) { LightingEnabled = false, TextureEnabled = false, VertexColorEnabled = true };
    }

    /// <summary>
    /// Draws the instance's emissions and trails for the prepared selection; point lights are
    /// applied by the lit body pass, so they are not drawn here.
    /// </summary>
    public void Draw(ModernEquipmentSelection selection, SkeletonAnimator animator, Matrix world, Matrix view, Matrix projection,
        ModernEquipmentEffectsInstance? effects, IReadOnlyList<ModernEquipmentPointLight> lights)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (effects is null || effects.IsDisposed || _glow is null || _trail is null) return;
        if (!ReferenceEquals(selection, _selection)) throw new InvalidOperationException("Equipment effects were prepared for another selection.");
        var blend = _device.BlendState; var depth = _device.DepthStencilState; var raster = _device.RasterizerState;
        try
        {
            _device.BlendState = BlendState.Additive;
            _device.DepthStencilState = DepthStencilState.DepthRead;
            _device.RasterizerState = RasterizerState.CullNone;
            _glow.View = _trail.View = view;
            _glow.Projection = _trail.Projection = projection;
            foreach (var emission in effects.Emissions)
            {
                var mesh = emission.Mesh;
                if (mesh.VertexBuffer is null || mesh.IndexBuffer is null || mesh.PrimitiveCount <= 0) continue;
                _glow.World = emission.Group.GetWorldTransform(animator, world);
                _glow.DiffuseColor = Vector3.Zero;
                _glow.EmissiveColor = Vector3.Clamp(emission.Color, Vector3.Zero, new Vector3(4f));
                _device.SetVertexBuffer(mesh.VertexBuffer);
                _device.Indices = mesh.IndexBuffer;
                foreach (var pass in _glow.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, mesh.PrimitiveCount);
                }
            }
            // Trail samples are already in world space.
            _trail.World = Matrix.Identity;
            foreach (var trail in effects.Trails)
            {
                if (trail.VertexCount < 3) continue;
                foreach (var pass in _trail.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _device.DrawUserPrimitives(PrimitiveType.TriangleList, trail.Vertices, 0, trail.VertexCount / 3);
                }
            }
        }
        finally
        {
            _device.BlendState = blend; _device.DepthStencilState = depth; _device.RasterizerState = raster;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _glow?.Dispose(); _trail?.Dispose();
        _glow = _trail = null; _selection = null;
    }
}
