using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Game.Rendering.Hair;

namespace RenraDex.Game.Rendering;

/// <summary>Switch for drawing baked vertex-cache clips straight from their GPU banks.</summary>
public static class CacheGpuPolicy
{
    /// <summary>Off until the world scene turns it on for a fast enough frame rate.</summary>
    public static bool Enabled { get; set; }
}

/// <summary>
/// One clip of a GPU vertex-cache bank bound to the meshes that draw it. Prepare resolves the
/// two samples for a time; TryGet hands them to the renderer, and MaterializeCpuPose samples the
/// same clip on the CPU when the GPU path cannot draw.
/// </summary>
public sealed class CacheGpuFrame
{
    private readonly Dictionary<LoadedMesh, VertexCacheGpuBinding> _bindings = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<LoadedMesh, VertexCacheGpuFrame> _frames = new(ReferenceEqualityComparer.Instance);
    private readonly Func<string, float, ModernPoseOverride> _sampleCpu;
    private float _time;

    /// <summary>Bank the clip lives in.</summary>
    public VertexCacheGpuBank Bank { get; }
    /// <summary>Clip name.</summary>
    public string Clip { get; }
    /// <summary>Number of meshes bound.</summary>
    public int MeshCount => _bindings.Count;

    /// <summary>
    /// Binds each mesh to its track; a reduced LOD mesh reads its full-detail source through
    /// LodSourceVertexIndices. Throws ArgumentException when a mesh has no track in the bank.
    /// </summary>
    public CacheGpuFrame(VertexCacheGpuBank bank, string clip, IReadOnlyList<LoadedMesh> meshes,
        Func<string, float, ModernPoseOverride> sampleCpu)
    {
        Bank = bank ?? throw new ArgumentNullException(nameof(bank));
        Clip = clip;
        _sampleCpu = sampleCpu;
        foreach (var mesh in meshes)
        {
            var source = mesh.LodSourceMesh ?? mesh;
            _bindings[mesh] = bank.CreateBinding(clip, source,
                ReferenceEquals(source, mesh) ? null : mesh.LodSourceVertexIndices);
        }
    }

    public bool ContainsMesh(LoadedMesh mesh) => _bindings.ContainsKey(mesh);

    /// <summary>
    /// Resolves every mesh's sample pair for a time; false (and nothing prepared) when the pose
    /// is not stable or a physical owner such as cloth needs the CPU pose.
    /// </summary>
    public bool Prepare(float time, bool stablePose, bool physicalOwner)
    {
        _frames.Clear();
        _time = time;
        foreach (var (mesh, binding) in _bindings)
        {
            if (!Bank.TryResolve(binding, time, stablePose, physicalOwner, out var frame))
            {
                _frames.Clear();
                return false;
            }
            _frames[mesh] = frame;
        }
        return true;
    }

    /// <summary>The prepared sample pair of a mesh.</summary>
    public bool TryGet(LoadedMesh mesh, out VertexCacheGpuFrame frame) => _frames.TryGetValue(mesh, out frame);

    /// <summary>Drops the prepared frames.</summary>
    public void Invalidate() => _frames.Clear();

    /// <summary>CPU pose of the clip at the last prepared time.</summary>
    public ModernPoseOverride MaterializeCpuPose() => _sampleCpu(Clip, _time);
}

/// <summary>Per-vertex data of the cache draw: the source vertex to fetch and its UV.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct CacheGpuVertex : IVertexType
{
    public float SourceVertex;
    public Vector2 TextureCoordinate;
    public static readonly VertexDeclaration Declaration = new(
        new VertexElement(0, VertexElementFormat.Single, VertexElementUsage.BlendIndices, 0),
        new VertexElement(4, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0));
    VertexDeclaration IVertexType.VertexDeclaration => Declaration;
    public const int Stride = 12;
}

/// <summary>Vertex buffer a mesh draws with when its pose comes from a cache texture.</summary>
internal sealed class CacheGpuGeometry : IDisposable
{
    public VertexBuffer Buffer { get; }
    public int VertexCount { get; }
    private CacheGpuGeometry(VertexBuffer buffer, int count) { Buffer = buffer; VertexCount = count; }

    /// <summary>Builds the buffer from the mesh's own vertices (vertex i reads source vertex i).</summary>
    public static CacheGpuGeometry Create(GraphicsDevice device, LoadedMesh mesh)
    {
        var source = mesh.SourceVertices;
        var vertices = new CacheGpuVertex[source.Length];
        for (int i = 0; i < source.Length; i++)
            vertices[i] = new CacheGpuVertex { SourceVertex = i, TextureCoordinate = source[i].TextureCoordinate };
        var buffer = TextureUploadGuard.CreateAndPopulate(
            () => new VertexBuffer(device, CacheGpuVertex.Declaration, vertices.Length, BufferUsage.WriteOnly),
            b => b.SetData(vertices));
        return new CacheGpuGeometry(buffer, vertices.Length);
    }

    public bool Matches(LoadedMesh mesh, GraphicsDevice device)
        => !Buffer.IsDisposed && ReferenceEquals(Buffer.GraphicsDevice, device) && VertexCount == mesh.SourceVertices?.Length;

    public void Dispose() => Buffer.Dispose();
}

/// <summary>
/// Cache geometry of every mesh of a model that has cache tracks (LOD meshes included), built
/// one mesh per budgeted step and handed to the meshes by Publish. Its bytes are reserved in the
/// VRAM budget for as long as it lives.
/// </summary>
public sealed class CacheGpuGeometrySet : IDisposable
{
    private readonly LoadedMesh[] _meshes;
    private readonly CacheGpuGeometry?[] _geometry;
    private readonly GraphicsDevice _device;
    private IDisposable? _reservation;
    private int _next;
    private bool _published;

    public bool HasReservation => _reservation is not null;
    public long ReservedBytes { get; }
    public long UploadedBytes { get; private set; }
    public double MaximumOperationMilliseconds { get; private set; }

    /// <summary>Reserves the model's cache geometry bytes; throws when the budget has no room.</summary>
    public CacheGpuGeometrySet(LoadedModel model, GraphicsDevice device, VertexCacheGpuBudget budget)
    {
        _device = device;
        _meshes = CacheMeshes(model);
        _geometry = new CacheGpuGeometry?[_meshes.Length];
        ReservedBytes = RequiredBytes(model);
        _reservation = budget.TryReserve(ReservedBytes)
            ?? throw new InvalidOperationException($"Cache geometry VRAM budget unavailable ({ReservedBytes} bytes required).");
    }

    private static LoadedMesh[] CacheMeshes(LoadedModel model)
    {
        if (model.VertexCache is not { IsReady: true } cache) return Array.Empty<LoadedMesh>();
        var sources = cache.CaptureGpuSources().Select(s => s.Mesh).ToHashSet();
        return model.Meshes.Concat(model.LodMeshes.Values.SelectMany(m => m))
            .Where(m => m.SourceVertices is { Length: > 0 } && sources.Contains(m.LodSourceMesh ?? m))
            .Distinct().ToArray();
    }

    /// <summary>Bytes of cache geometry the model's meshes need.</summary>
    public static long RequiredBytes(LoadedModel model)
        => CacheMeshes(model).Sum(m => (long)m.SourceVertices.Length * CacheGpuVertex.Stride);

    /// <summary>Builds meshes while the frame budget allows; true once all are built.</summary>
    public bool Advance(GpuUploadBudget budget)
    {
        ObjectDisposedException.ThrowIf(_reservation is null, this);
        while (_next < _meshes.Length)
        {
            long bytes = (long)_meshes[_next].SourceVertices.Length * CacheGpuVertex.Stride;
            if (!budget.CanRun(bytes)) return false;
            long start = Stopwatch.GetTimestamp();
            _geometry[_next] = CacheGpuGeometry.Create(_device, _meshes[_next]);
            MaximumOperationMilliseconds = Math.Max(MaximumOperationMilliseconds, Stopwatch.GetElapsedTime(start).TotalMilliseconds);
            budget.Charge(bytes);
            UploadedBytes += bytes;
            _next++;
        }
        return true;
    }

    /// <summary>Gives each mesh its geometry; only after Advance finished.</summary>
    public void Publish()
    {
        if (_next < _meshes.Length) throw new InvalidOperationException("Cache geometry is not complete.");
        for (int i = 0; i < _meshes.Length; i++)
        {
            _meshes[i].CachedVertexGpu?.Dispose();
            _meshes[i].CachedVertexGpu = _geometry[i]!;
        }
        _published = true;
    }

    /// <summary>Takes published geometry back from the meshes, frees it and the reservation.</summary>
    public void Dispose()
    {
        for (int i = 0; i < _geometry.Length; i++)
        {
            if (_geometry[i] is not { } geometry) continue;
            if (_published && ReferenceEquals(_meshes[i].CachedVertexGpu, geometry)) _meshes[i].CachedVertexGpu = null!;
            geometry.Dispose();
            _geometry[i] = null;
        }
        _reservation?.Dispose();
        _reservation = null;
    }
}

/// <summary>
/// Draws a mesh whose pose is read from a cache bank texture in the vertex shader
/// (CacheBasic.mgfxo / CacheAlpha.mgfxo, embedded resources). Without those shaders, or below
/// HiDef, it is unavailable and every draw falls back to the CPU cache pose.
/// </summary>
internal sealed class CacheGpuEffect : IDisposable
{
    private readonly GraphicsDevice _device;
    private readonly PreparedBasicEffect _basic;
    private readonly PreparedAlphaTestEffect? _alpha;
    private Effect? _basicGpu;
    private Effect? _alphaGpu;

    public bool Available => _basicGpu is { IsDisposed: false } && (_alpha is null || _alphaGpu is { IsDisposed: false });
    public long DrawCalls { get; private set; }
    public long VertexCount { get; private set; }
    public string? Failure { get; private set; }

    internal CacheGpuEffect(GraphicsDevice device, PreparedBasicEffect basic, PreparedAlphaTestEffect? alpha = null)
    {
        _device = device;
        _basic = basic;
        _alpha = alpha;
        if (device.GraphicsProfile != GraphicsProfile.HiDef) { Failure = "Cache GPU draws need HiDef."; return; }
        try
        {
            _basicGpu = Load("CacheBasic.mgfxo");
            if (alpha is not null) _alphaGpu = Load("CacheAlpha.mgfxo");
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or NotSupportedException)
        {
            Failure = ex.Message;
            _basicGpu?.Dispose(); _basicGpu = null;
        }
    }

    private Effect Load(string name)
    {
        using Stream s = typeof(CacheGpuEffect).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidDataException("Embedded cache shader missing: " + name);
        using MemoryStream ms = new();
        s.CopyTo(ms);
        return new Effect(_device, ms.ToArray());
    }

    /// <summary>True when the mesh can draw from the cache: shaders loaded and its geometry current.</summary>
    internal bool CanPrepare(LoadedMesh mesh, CacheGpuGeometry? geometry)
        => CacheGpuPolicy.Enabled && Available && geometry?.Matches(mesh, _device) == true;

    /// <summary>Draws the mesh at the frame's prepared samples; false leaves the CPU path to draw it.</summary>
    internal bool TryDraw(LoadedMesh mesh, CacheGpuGeometry geometry, CacheGpuFrame frame, bool alphaTest, bool litAlpha,
        Vector4 uvFlags, Vector4 uvScaleOffset, Vector3 ambient = default, Vector3 key = default,
        Vector3 keyDirection = default, Vector3 fill = default, Vector3 fillDirection = default)
    {
        if (!CanPrepare(mesh, geometry) || !frame.TryGet(mesh, out var sample)
            || (alphaTest && _alphaGpu is null)) return false;
        Effect effect = alphaTest ? _alphaGpu! : _basicGpu!;
        var layout = sample.Layout;
        effect.Parameters["WorldViewProj"]?.SetValue(_basic.World * _basic.View * _basic.Projection);
        effect.Parameters["World"]?.SetValue(_basic.World);
        effect.Parameters["Texture"]?.SetValue(alphaTest ? _alpha!.Texture : _basic.Texture);
        effect.Parameters["DiffuseColor"]?.SetValue(new Vector4(_basic.DiffuseColor, _basic.Alpha));
        effect.Parameters["CacheTexture"]?.SetValue(sample.Texture);
        effect.Parameters["CacheLayout"]?.SetValue(new Vector4(layout.Width, layout.Height, layout.VertexCount, sample.Samples.Fraction));
        effect.Parameters["CacheFrames"]?.SetValue(new Vector2(sample.Samples.FrameA, sample.Samples.FrameB));
        effect.Parameters["CacheUvFlags"]?.SetValue(uvFlags);
        effect.Parameters["CacheUvScaleOffset"]?.SetValue(uvScaleOffset);
        effect.Parameters["CacheLit"]?.SetValue(litAlpha ? 1f : 0f);
        effect.Parameters["CacheAmbient"]?.SetValue(ambient);
        effect.Parameters["CacheKeyColor"]?.SetValue(key);
        effect.Parameters["CacheKeyDirection"]?.SetValue(keyDirection);
        effect.Parameters["CacheFillColor"]?.SetValue(fill);
        effect.Parameters["CacheFillDirection"]?.SetValue(fillDirection);
        try
        {
            _device.SetVertexBuffer(geometry.Buffer);
            _device.Indices = mesh.IndexBuffer;
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, mesh.PrimitiveCount);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            Failure = ex.Message;
            return false;
        }
        DrawCalls++;
        VertexCount += geometry.VertexCount;
        return true;
    }

    public void Dispose()
    {
        _basicGpu?.Dispose();
        _alphaGpu?.Dispose();
    }
}
