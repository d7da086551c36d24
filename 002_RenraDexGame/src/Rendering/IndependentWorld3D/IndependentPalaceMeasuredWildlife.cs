/*
 * Keeps one animated mesh on the GPU and draws it with a caller's effect. The constructor uploads
 * the mesh's indices once and its vertices into a dynamic buffer. Update recomputes the mesh for a
 * time value and re-uploads the vertices, skipping repeated times. Draw binds both buffers and
 * issues one indexed draw per pass of the effect's current technique.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

// One live wild-game consumer for the exact composition that was measured on
// the world screen. The mesh and shader semantics stay in the portable
// value; this wrapper owns lifetime, indexed submission, and a deliberately
// small per-frame update throttle.
internal sealed class IndependentPalaceMeasuredWildlife : IDisposable
{
    private readonly GraphicsDevice _device;
    private readonly DynamicVertexBuffer _vertices;
    private readonly IndexBuffer _indices;
    private readonly IndependentPalaceMeasuredWildlifeMesh _mesh = new();
    private bool _disposed;
    /// <summary>
    /// Starts at zero, so Update(0) right after construction is skipped and the constructor's
    /// vertex upload stays in use.
    /// </summary>
    private float _lastSeconds;

    public BoundingBox Bounds => _mesh.Bounds;
    public int TriangleCount => _mesh.Indices.Length / 3;
    public int IndividualCount => _mesh.IndividualCount;
    public long GeometryBytes =>
        _mesh.Vertices.Length * 44L +
        (long)_mesh.Indices.Length * sizeof(int);

    public IndependentPalaceMeasuredWildlife(GraphicsDevice device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        try
        {
            _vertices = new DynamicVertexBuffer(
                device,
                LoginCityWorldVertex.Declaration,
                _mesh.Vertices.Length,
                BufferUsage.WriteOnly);
            _indices = new IndexBuffer(
                device,
                IndexElementSize.ThirtyTwoBits,
                _mesh.Indices.Length,
                BufferUsage.WriteOnly);
            _indices.SetData(_mesh.Indices);
            _vertices.SetData(
                _mesh.Vertices,
                0,
                _mesh.Vertices.Length,
                SetDataOptions.Discard);
        }
        catch
        {
            // Releases whichever buffer was already created before rethrowing; the
            // null-conditional calls in Dispose cover buffers that were never assigned.
            Dispose();
            throw;
        }
    }

    public void Update(float seconds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!float.IsFinite(seconds))
            throw new ArgumentOutOfRangeException(
                nameof(seconds));
        // An exact repeat of the time skips both the mesh update and the upload.
        if (seconds == _lastSeconds)
            return;

        _mesh.Update(seconds);
        _vertices.SetData(
            _mesh.Vertices,
            0,
            _mesh.Vertices.Length,
            SetDataOptions.Discard);
        // Recorded only after the upload succeeds, so if SetData throws, a later call with the
        // same time retries.
        _lastSeconds = seconds;
    }

    public int Draw(Effect effect)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _device.SetVertexBuffer(_vertices);
        _device.Indices = _indices;
        var passes = 0;
        foreach (var pass in effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            // Three indices form each triangle, so 300 indices draw 100 triangles per pass.
            _device.DrawIndexedPrimitives(
                PrimitiveType.TriangleList,
                0,
                0,
                TriangleCount);
            passes++;
        }
        // Zero passes means nothing was drawn.
        return passes;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _vertices?.Dispose();
        _indices?.Dispose();
    }
}
