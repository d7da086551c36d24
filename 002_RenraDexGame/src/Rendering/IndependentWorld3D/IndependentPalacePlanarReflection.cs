/*
 * Draws scene geometry mirrored about a horizontal water plane into an offscreen target that is
 * capped in size, and exposes that image to a shared effect. Render saves the device state, the
 * effect parameters and 16 texture and sampler slots. It then draws through a caller callback
 * using the reflected view-projection and camera, and restores everything in a finally block. Bind
 * must follow a successful Render to feed the image to the main pass; otherwise it turns the
 * reflection off. Static helpers work out the surface height from flat boxes, and the reflection
 * matrix, clip plane and target size.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace RenraDex.Game.Rendering.IndependentWorld3D;
internal sealed class IndependentPalacePlanarReflection:IDisposable
{
    private const int MaximumEdge=1024;
    private readonly GraphicsDevice _device; private readonly Effect _effect;
    private readonly RasterizerState _solid=new(){CullMode=CullMode.None};
    private readonly Texture[] _savedTextures=new Texture[16]; private readonly SamplerState[] _savedSamplers=new SamplerState[16];
    private RenderTarget2D _target; private bool _ready,_disposed;
    internal Texture2D Texture=>_ready ? _target : null;
    /// <summary>
    /// 8 bytes for each HalfVector4 colour pixel plus 4 per pixel for the depth buffer.
    /// </summary>
    internal long TargetBytes=>_target is null ? 0 : (long)_target.Width*_target.Height*12;
    internal static bool TrySurfaceHeight(IEnumerable<BoundingBox> bounds, out float height)
    {
        height=0; bool seen=false;
        foreach(BoundingBox b in bounds){
            // Each box must be finite and have positive X and Z extent, with a thickness from 0 to
            // 0.25. Each box's top must lie within 0.002 of the previous box's top. An empty
            // sequence returns false.
            if(!Finite(b.Min)||!Finite(b.Max)||b.Max.X<=b.Min.X||b.Max.Z<=b.Min.Z||b.Max.Y<b.Min.Y||b.Max.Y-b.Min.Y>.25f)return false;
            if(seen && MathF.Abs(b.Max.Y-height)>.002f)return false;
            height=b.Max.Y; seen=true;
        } return seen;
    }
    internal static Matrix ReflectedViewProjection(Matrix authoredViewProjection,float surfaceHeight)
    {
        if(!float.IsFinite(surfaceHeight))throw new ArgumentOutOfRangeException(nameof(surfaceHeight));
        // Plane(Up, -h) is the plane y = h. The mirror is applied before the view-projection.
        // Example: h=2 moves y=5 to y=-1.
        return Matrix.CreateReflection(new Plane(Vector3.Up,-surfaceHeight))*authoredViewProjection;
    }
    internal static Vector3 ReflectedCamera(Vector3 camera,float surfaceHeight)
    {
        if(!Finite(camera)||!float.IsFinite(surfaceHeight))throw new ArgumentException("Reflection camera must be finite.");
        // Mirrors only Y. Example: a camera at y=5 over h=2 gives y=-1.
        return new(camera.X,2*surfaceHeight-camera.Y,camera.Z);
    }
    /// <summary>
    /// The plane's value is y - h + 0.002, so it is zero 0.002 below the surface.
    /// </summary>
    internal static Vector4 ClipPlane(float surfaceHeight)=>new(0,1,0,-surfaceHeight+.002f);
    internal static Point TargetSize(Viewport viewport)
    {
        if(viewport.Width<1||viewport.Height<1)throw new ArgumentOutOfRangeException(nameof(viewport));
        // Only the longer edge is capped. Example: 1920x1080 gives a scale of 1024/1920 and a
        // target of 1024x576. Smaller viewports keep scale 1.
        double scale=Math.Min(1,MaximumEdge/(double)Math.Max(viewport.Width,viewport.Height));
        return new(Math.Max(1,(int)Math.Round(viewport.Width*scale)),Math.Max(1,(int)Math.Round(viewport.Height*scale)));
    }
    private static bool Finite(Vector3 v)=>float.IsFinite(v.X)&&float.IsFinite(v.Y)&&float.IsFinite(v.Z);
    public IndependentPalacePlanarReflection(GraphicsDevice device,Effect effect){_device=device;_effect=effect;}
    public void Render(Viewport viewport,Matrix authoredViewProjection,Vector3 camera,float surfaceHeight,Action<Matrix,Vector3> drawGeometry)
    {
        ObjectDisposedException.ThrowIf(_disposed,this);
        // Clearing _ready first means that if the draw throws, Texture stays null. Unbind also
        // stops the target from being sampled while it is being written.
        ArgumentNullException.ThrowIfNull(drawGeometry);_ready=false;Unbind();
        EnsureTarget(viewport);
        // Snapshot of device and effect state, restored in the finally block whether the draw
        // succeeds or fails.
        var oldTargets=_device.GetRenderTargets(); var oldViewport=_device.Viewport;var oldRaster=_device.RasterizerState;
        var oldDepth=_device.DepthStencilState;var oldBlend=_device.BlendState;var oldScissor=_device.ScissorRectangle;
        var oldIndices=_device.Indices;var oldBlendFactor=_device.BlendFactor;
        for(int i=0;i<16;i++){_savedTextures[i]=_device.Textures[i];_savedSamplers[i]=_device.SamplerStates[i];}
        var viewProjection=_effect.Parameters["ViewProjection"].GetValueMatrix();var cameraPosition=_effect.Parameters["CameraPosition"].GetValueVector3();
        float pass=_effect.Parameters["ReflectionPass"].GetValueSingle();var clip=_effect.Parameters["ReflectionClipPlane"].GetValueVector4();
        try{
            var reflected=ReflectedViewProjection(authoredViewProjection,surfaceHeight);var reflectedCamera=ReflectedCamera(camera,surfaceHeight);
            _device.SetRenderTarget(_target);_device.Clear(ClearOptions.Target|ClearOptions.DepthBuffer,Color.Transparent,1,0);
            // Culling is off because mirroring reverses the triangle winding.
            _device.RasterizerState=_solid;_device.DepthStencilState=DepthStencilState.Default;_device.BlendState=BlendState.Opaque;
            _effect.Parameters["ReflectionPass"].SetValue(1f);_effect.Parameters["ReflectionClipPlane"].SetValue(ClipPlane(surfaceHeight));
            _effect.Parameters["ViewProjection"].SetValue(reflected);_effect.Parameters["CameraPosition"].SetValue(reflectedCamera);
            // _ready becomes true only if the callback returns normally.
            drawGeometry(reflected,reflectedCamera);_ready=true;
        }finally{
            // An empty binding list means the back buffer was active.
            if(oldTargets.Length==0)_device.SetRenderTarget(null);else _device.SetRenderTargets(oldTargets);
            _device.Viewport=oldViewport;_device.ScissorRectangle=oldScissor;_device.RasterizerState=oldRaster;_device.DepthStencilState=oldDepth;_device.BlendState=oldBlend;
            // The vertex buffer is cleared, not restored.
            _device.BlendFactor=oldBlendFactor;_device.SetVertexBuffer(null);_device.Indices=oldIndices;
            // The saved texture references are nulled after restoring, so the array does not keep
            // textures alive.
            for(int i=0;i<16;i++){_device.Textures[i]=_savedTextures[i];_device.SamplerStates[i]=_savedSamplers[i];_savedTextures[i]=null;}
            _effect.Parameters["ReflectionPass"].SetValue(pass);_effect.Parameters["ReflectionClipPlane"].SetValue(clip);
            _effect.Parameters["ViewProjection"].SetValue(viewProjection);_effect.Parameters["CameraPosition"].SetValue(cameraPosition);
        }
    }
    public void Bind(Matrix authoredViewProjection,float surfaceHeight,bool enabled)
    {
        ObjectDisposedException.ThrowIf(_disposed,this);
        bool active=enabled&&_ready;
        // Both parameters are written even when inactive, so a disabled pass never samples a stale
        // target.
        _effect.Parameters["WaterReflectionEnabled"].SetValue(active?1f:0f);_effect.Parameters["WaterReflection"].SetValue(active?_target:null);
        if(!active)return;
        _effect.Parameters["WaterReflectionViewProjection"].SetValue(ReflectedViewProjection(authoredViewProjection,surfaceHeight));
        _effect.Parameters["WaterReflectionSurfaceY"].SetValue(surfaceHeight);
        _effect.Parameters["WaterReflectionTexel"].SetValue(new Vector2(1f/_target.Width,1f/_target.Height));
    }
    private void EnsureTarget(Viewport viewport)
    {
        Point size=TargetSize(viewport);
        // When _target is null, the null-conditional comparison is false, which prevents
        // dereferencing it. A target of the same size is reused.
        if(_target?.Width==size.X && _target.Height==size.Y)return;
        ReleaseTarget();
        // PreserveContents keeps the image after other render targets are bound for later passes.
        _target=new RenderTarget2D(_device,size.X,size.Y,false,SurfaceFormat.HalfVector4,DepthFormat.Depth24,0,RenderTargetUsage.PreserveContents);
    }
    private void Unbind()
    {
        _effect.Parameters["WaterReflectionEnabled"].SetValue(0f);
        _effect.Parameters["WaterReflection"].SetValue((Texture)null);
        // Removes the target from any device sampler slot before it is re-rendered or disposed.
        for(int i=0;i<16;i++)if(_device.Textures[i]==_target)_device.Textures[i]=null;
    }
    private void ReleaseTarget()
    {
        Unbind();
        // Detaches the target if it is still bound for output before disposing it.
        if(_target is not null && _device.GetRenderTargets().Any(t=>t.RenderTarget==_target))_device.SetRenderTarget(null);
        _target?.Dispose();_target=null;_ready=false;
    }
    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if(_disposed)return;ReleaseTarget();_solid.Dispose();_disposed=true;
    }
}
