/*
 * Renders a measured palace scene through one shared shader effect, with optional shadow,
 * occlusion and water passes. The constructor opens the content package and builds the effect, the
 * occlusion and water-plane helpers, a shadow target, wildlife and the assets, then checks their
 * combined geometry size. Loading advances through PumpLoad until IsReady. Each Draw saves the
 * caller's device state and derives view and shadow matrices in ViewParameters. It then runs the
 * enabled shadow, occlusion, reflection and transmission passes before the colour pass, all
 * through DrawParts, and restores the saved state in a finally block. SetStreamingView turns the
 * same camera inputs into streaming regions for the assets.
 */
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering.IndependentWorld3D;

/// <summary>
/// If the constructor throws, it calls Dispose on a partly built instance, which is why every owned
/// member is disposed with a null-conditional call.
/// </summary>
internal sealed class IndependentPalaceMeasuredRenderer : IDisposable
{
    readonly GraphicsDevice _device;
    readonly IndependentPalaceMeasuredContent _provider;
    readonly IndependentPalaceMeasuredAssets _assets;
    readonly Effect _effect;
    readonly RenderTarget2D _shadow;
    readonly IndependentPalaceAmbientOcclusion _occlusion;
    readonly IndependentPalaceWaterPlanes _waterPlanes;
    readonly IndependentPalaceMeasuredWildlife _wildlife;
    bool _disposed;
    /// <summary>
    /// The previous streaming focus and its Stopwatch timestamp give a movement estimate; a
    /// timestamp of zero means no earlier sample exists.
    /// </summary>
    Vector3 _streamFocus;
    long _streamTimestamp;
    /// <summary>
    /// The last regions handed to the assets, kept so that nearly identical updates can be skipped.
    /// </summary>
    IndependentPalaceStreamingView.Regions? _streamRegions;

    /// <summary>
    /// Used only by the parameterless Draw overload, which refreshes it from the current viewport.
    /// </summary>
    public IndependentPalaceCamera Camera { get; } = new() { Target = IndependentPalaceCoordinates.FromOverview(2440f, 495f, 0f), VerticalSpan = 310f / MathF.Sqrt(32f) };
    public bool Shadows { get; set; } = true;
    public bool AmbientOcclusion { get; set; } = true;
    public bool SurfaceDetail { get; set; } = true;
    public bool PhysicalSurfaces { get; set; } = true;
    public bool Parallax { get; set; } = true;
    public bool Weathering { get; set; } = true;
    public bool Wildlife { get; set; } = true;
    public bool WaterReflections { get; set; } = true;
    public bool WaterContact { get; set; } = true;
    public bool WaterTransmission { get; set; } = true;
    public bool WaterTerrainTransmission { get; set; } = true;
    public bool TerrainShoreMaterial { get; set; } = true;
    public bool WillowWind { get; set; } = true;
    /// <summary>
    /// Set only when the constructor finishes; each field is the elapsed time in milliseconds
    /// between two Stopwatch timestamps taken between construction stages.
    /// </summary>
    internal string InitializationTimingSummary { get; } = "";

    public IndependentPalaceMeasuredRenderer(GraphicsDevice device, string packageRoot, bool incremental = false, bool spatialStreaming = false)
        : this(device, packageRoot, IndependentPalaceMeasuredShaderPreparation.ReadEmbeddedShader(CancellationToken.None), incremental, spatialStreaming) {}

    public IndependentPalaceMeasuredRenderer(GraphicsDevice device, string packageRoot, byte[] shaderBytes, bool incremental = false, bool spatialStreaming = false)
    {
        long bodyStart = Stopwatch.GetTimestamp();
        _device = device;
        try
        {
            // Opened first because the asset set built later reads from it; if any later step
            // throws, the catch disposes it.
            _provider = IndependentPalaceMeasuredContent.Open(packageRoot);
            long providerDone = Stopwatch.GetTimestamp();
            ArgumentNullException.ThrowIfNull(shaderBytes);
            long shaderBytesDone = Stopwatch.GetTimestamp();
            _effect = new Effect(device, shaderBytes);
            long effectDone = Stopwatch.GetTimestamp();
            _occlusion = new IndependentPalaceAmbientOcclusion(device, _effect);
            _waterPlanes = new IndependentPalaceWaterPlanes(device, _effect);
            long occlusionDone = Stopwatch.GetTimestamp();
            // A single-channel float target of 4096×4096 takes 64 MiB, with a 24/8 depth-stencil
            // buffer of the same size beside it.
            _shadow = new RenderTarget2D(device,
                4096, 4096, false, SurfaceFormat.Single, DepthFormat.Depth24Stencil8);
            long shadowDone = Stopwatch.GetTimestamp();
            _wildlife = new(device);
            long wildlifeDone = Stopwatch.GetTimestamp();
            // Assets are built last because they need the provider; the budget check runs at once,
            // since construction may already have loaded geometry.
            _assets = new(device, _provider, incremental, true, spatialStreaming);
            CheckCombinedGeometryBudget(_assets.GeometryBytes, _wildlife.GeometryBytes);
            long scheduleDone = Stopwatch.GetTimestamp();
            InitializationTimingSummary = FormattableString.Invariant($"bodyMs={Stopwatch.GetElapsedTime(bodyStart, scheduleDone).TotalMilliseconds:F3}, providerMs={Stopwatch.GetElapsedTime(bodyStart, providerDone).TotalMilliseconds:F3}, shaderBytesMs={Stopwatch.GetElapsedTime(providerDone, shaderBytesDone).TotalMilliseconds:F3}, shaderPreloaded=true, effectMs={Stopwatch.GetElapsedTime(shaderBytesDone, effectDone).TotalMilliseconds:F3}, occlusionSetupMs={Stopwatch.GetElapsedTime(effectDone, occlusionDone).TotalMilliseconds:F3}, shadowTargetMs={Stopwatch.GetElapsedTime(occlusionDone, shadowDone).TotalMilliseconds:F3}, wildlifeMs={Stopwatch.GetElapsedTime(shadowDone, wildlifeDone).TotalMilliseconds:F3}, assetsScheduleMs={Stopwatch.GetElapsedTime(wildlifeDone, scheduleDone).TotalMilliseconds:F3}");
        }
        catch
        {
            Dispose();
            throw;
        }
    }
    /// <summary>
    /// Geometry grows as loading progresses, so the shared budget is checked again after every
    /// pump; the check throws once the total passes the cap.
    /// </summary>
    public void PumpLoad()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _assets.PumpLoad();
        CheckCombinedGeometryBudget(_assets.GeometryBytes, _wildlife.GeometryBytes);
    }

    public bool Wireframe{get;set;}
    public bool DepthView{get;set;}
    public float SunAngle{get;set;}
    public bool IsReady=>_assets.IsReady;
    public bool IsStreaming=>_assets.IsStreaming;
    public bool HasPendingWork=>_assets.HasPendingWork;
    public BoundingBox WorldBounds=>_assets.WorldBounds;
    public int BankCount=>_assets.BankCount;
    public long EncodedImageBytes=>_assets.EncodedImageBytes;
    public string LoadStatus=>_assets.LoadStatus;
    public int DrawCalls{get;private set;}
    public int DrawnTriangles{get;private set;}
    public int ShadowTriangles{get;private set;}
    public int OcclusionTriangles{get;private set;}
    public int ReflectionTriangles{get;private set;}
    public int TransmissionTriangles{get;private set;}
    public int VisibleInstances{get;private set;}
    public int AssetCount=>_assets.AssetCount;
    public int PlacementCount=>_assets.Placements.Count;
    public long GeometryBytes=>_assets.GeometryBytes+_wildlife.GeometryBytes;
    public long TextureBytes=>_assets.TextureBytes;
    public long OcclusionTargetBytes=>_occlusion.TargetBytes;
    public long ReflectionTargetBytes=>_waterPlanes.ReflectionTargetBytes;
    public long TransmissionTargetBytes=>_waterPlanes.TransmissionTargetBytes;
    public string SceneSha256=>_assets.SceneSha256;

    /// <summary>
    /// The cap is 2 GiB (2147483648 bytes). Testing wildlife against cap minus assets avoids
    /// overflowing the sum. For example, with assets at 1.5 GiB, wildlife may use at most 0.5 GiB,
    /// so 0.6 GiB throws. Negative sizes are rejected too.
    /// </summary>
    internal static void CheckCombinedGeometryBudget(long assets,long wildlife)
    {
        if(assets<0||wildlife<0||assets>2147483648L||wildlife>2147483648L-assets)throw new InvalidDataException("Measured scene and wildlife exceed shared geometry residency.");
    }
    /// <summary>
    /// Both states disable culling; _wire is used only when Wireframe is set.
    /// </summary>
    readonly RasterizerState _solid=new(){CullMode=CullMode.None},_wire=new(){CullMode=CullMode.None,FillMode=FillMode.WireFrame};
    /// <summary>
    /// Reused every frame. _frustum holds the main view-projection except while a reflected view is
    /// being culled.
    /// </summary>
    readonly BoundingFrustum _frustum=new(Matrix.Identity),_shadowFrustum=new(Matrix.Identity);
    /// <summary>
    /// Preallocated for the 16 texture and sampler slots so that saving state in Draw does not
    /// allocate.
    /// </summary>
    readonly Texture[] _savedTextures=new Texture[16];readonly SamplerState[] _savedSamplers=new SamplerState[16];
    /// <summary>
    /// Per-placement wind binding that DrawParts sets and Coverage reads; it is reset to Disabled
    /// between placements and after every pass.
    /// </summary>
    MeasuredWillowWindPolicy.Binding _willowBinding=MeasuredWillowWindPolicy.Binding.Disabled;
    /// <summary>
    /// Main-view height, so a willow picks its level of detail from the main view even inside
    /// passes whose viewports have other sizes.
    /// </summary>
    int _willowMainViewportHeight;

    public void Draw(float seconds)
    {
        Camera.Update(_device.Viewport);
        Draw(seconds,Camera.View,Camera.Projection,Matrix.Identity,Camera.Target,Camera.Position);
    }

    /// <summary>
    /// Throws while assets are still loading or when the time is not finite. With clear false, the
    /// caller's existing colour and depth contents are kept under the colour pass.
    /// </summary>
    public void Draw(float seconds,Matrix view,Matrix projection,Matrix world,Vector3 focus,
        Vector3 cameraPosition,bool clear=true)
    {
        ObjectDisposedException.ThrowIf(_disposed,this);
        if(!IsReady)throw new InvalidOperationException("The measured world is still loading.");
        if(!float.IsFinite(seconds))throw new InvalidDataException("Non-finite world animation time.");
        (Matrix vp,Matrix shadow,Vector3 localFocus,Vector3 localCamera,Vector3 sunDirection,
            float verticalSpan,float shadowSpan,float shadowDepth)=ViewParameters(
            view,projection,world,focus,cameraPosition,SunAngle);
        // Preserve caller bindings because diagnostics and other measured overlays borrow
        // the same immediate-context state after the labelled pipeline stages complete.
        RenderTargetBinding[] targets=_device.GetRenderTargets();
        Viewport viewport=_device.Viewport;
        RasterizerState rasterizer=_device.RasterizerState;
        DepthStencilState depthStencil=_device.DepthStencilState;
        BlendState blend=_device.BlendState;
        Rectangle scissor=_device.ScissorRectangle;
        IndexBuffer indices=_device.Indices;
        Color blendFactor=_device.BlendFactor;
        for(int i=0;i<16;i++){_savedTextures[i]=_device.Textures[i];_savedSamplers[i]=_device.SamplerStates[i];}
        bool restoreTarget=false;
        // Counters are zeroed here, so after the call they describe this Draw only.
        DrawCalls=DrawnTriangles=ShadowTriangles=OcclusionTriangles=ReflectionTriangles=TransmissionTriangles=VisibleInstances=0;
        try
        {
            if(Wildlife)_wildlife.Update(seconds);
            _willowMainViewportHeight=viewport.Height;
            _willowBinding=MeasuredWillowWindPolicy.Binding.Disabled;
            // The willow wind anchor is reset before any pass, so no placement inherits an anchor
            // left from a previous frame.
            _effect.Parameters["WillowWindTime"].SetValue(MeasuredWillowWindPolicy.FrameTime(seconds));
            _effect.Parameters["WillowWindAnchor"].SetValue(Vector4.Zero);
            _effect.Parameters["WillowWindKeepPlane"].SetValue(new Vector4(0f,0f,0f,1f));
            _frustum.Matrix=vp;
            _effect.Parameters["ReflectionPass"].SetValue(0f);
            _effect.Parameters["ShadowViewProjection"].SetValue(shadow);
            _effect.Parameters["Time"].SetValue(seconds);
            _effect.Parameters["Focus"].SetValue(localFocus);
            _effect.Parameters["CameraPosition"].SetValue(localCamera);
            _effect.Parameters["SunDirection"].SetValue(sunDirection);
            _effect.Parameters["DebugDepth"].SetValue(DepthView?1f:0f);
            _effect.Parameters["DepthRange"].SetValue(100f);
            _effect.Parameters["ShadowEnabled"].SetValue(Shadows?1f:0f);
            // MeasuredShadowScale gives world units per shadow texel in x and y, and the
            // reciprocal of the depth range past the near plane at 1. For a span of 350 and depth
            // 950, that is about 0.0854, about 0.0712 and 1/949.
            _effect.Parameters["ShadowTexel"].SetValue(1f/_shadow.Width);
            _effect.Parameters["MeasuredShadowScale"].SetValue(new Vector3(
                shadowSpan/_shadow.Width,shadowSpan*(5f/6f)/_shadow.Height,1f/(shadowDepth-1f)));
            // Zeroed first, so an environment that is not yet ready adds no light; it is
            // overridden only when Bind runs.
            _effect.Parameters["EnvironmentIntensity"].SetValue(0f);
            if(_assets.Environment.IsReady)_assets.Environment.Bind(_effect,0.8f);
            _effect.Parameters["SurfaceDetailEnabled"].SetValue(SurfaceDetail?1f:0f);
            _effect.Parameters["ParallaxEnabled"].SetValue(Parallax?1f:0f);
            IndependentPalaceWaterLayout water=_assets.WaterLayout;
            // Finds the lowest water plane; heights 3, 1.5 and 2 give 1.5. With no water the
            // height is 0 and the shore flag below is 0.
            float lowestWater=water.Count>0?water.Height(0):0f;
            for(int index=1;index<water.Count;index++)lowestWater=Math.Min(lowestWater,water.Height(index));
            // The null-conditional allows an effect without this parameter.
            _effect.Parameters["TerrainShoreWater"]?.SetValue(new Vector4(
                lowestWater,TerrainShoreMaterial&&water.Count>0?1f:0f,0.18f,0.08f));
            _device.DepthStencilState=DepthStencilState.Default;
            _device.BlendState=BlendState.Opaque;
            // The shadow target cannot be sampled while it is being rendered to, so it is unbound
            // from the parameter and slot 3 first. restoreTarget ensures the finally block
            // restores the caller's targets if a draw throws.
            if(Shadows)
            {
                _effect.Parameters["ShadowTexture"].SetValue((Texture)null);
                _device.Textures[3]=null;restoreTarget=true;
                _device.SetRenderTarget(_shadow);_device.Clear(Color.White);_device.RasterizerState=_solid;
                _effect.Parameters["ViewProjection"].SetValue(shadow);
                DrawParts(ScenePass.Shadow,verticalSpan,viewport.Height);
            }
            bool hasWater=_assets.WaterLayout.Count>0;
            // Wireframe and depth-view modes turn off every screen-space extra: contact,
            // occlusion, transmission and reflection.
            bool contact=WaterContact&&!Wireframe&&!DepthView&&hasWater;
            bool ao=AmbientOcclusion&&!Wireframe&&!DepthView;
            bool refraction=WaterTransmission&&!Wireframe&&!DepthView&&hasWater;
            if(ao||contact||refraction)
            {
                restoreTarget=true;
                // One occlusion render serves AO, water contact and transmission; the ao flag says
                // whether the AO term itself is produced.
                _occlusion.Render(vp,viewport,()=>
                    DrawParts(ScenePass.Occlusion,verticalSpan,viewport.Height),ao);
            }
            if(restoreTarget){RestoreTargets(targets,viewport);restoreTarget=false;}
            // Rebound before the water passes so that reflection and transmission draws can sample
            // shadows.
            _effect.Parameters["ShadowTexture"].SetValue((Shadows?_shadow:null));
            bool reflection=WaterReflections&&!Wireframe&&!DepthView&&hasWater;
            // The water passes get the occlusion binding with its second argument false; the
            // colour pass binds again later with ao.
            if(reflection||refraction)_occlusion.Bind(viewport,false);
            try
            {
                _waterPlanes.Render(
                    _assets.WaterLayout,viewport,vp,localCamera,reflection,refraction,
                    (_,reflected,_)=>
                    {
                        // Culling switches to the reflected view-projection for this callback
                        // only; the inner and outer finally blocks both put vp back, even when a
                        // draw throws.
                        _frustum.Matrix=reflected;
                        try{DrawParts(ScenePass.Reflection,verticalSpan,_device.Viewport.Height);}
                        finally{_frustum.Matrix=vp;}
                    },
                    _=>DrawParts(ScenePass.Transmission,verticalSpan,_device.Viewport.Height));
            }
            finally{_frustum.Matrix=vp;}
            _occlusion.Bind(viewport,ao);_occlusion.BindWaterContact(viewport,contact);
            _device.DepthStencilState=DepthStencilState.Default;
            _device.BlendState=BlendState.Opaque;
            // Clears colour, depth and stencil to the fixed background colour; with clear false,
            // only the caller's own contents remain underneath.
            if(clear)
                _device.Clear(ClearOptions.Target|ClearOptions.DepthBuffer|ClearOptions.Stencil,
                    new Color(72,113,117),1f,0);
            _device.RasterizerState=Wireframe?_wire:_solid;
            _effect.Parameters["ViewProjection"].SetValue(vp);
            _effect.Parameters["ShadowTexture"].SetValue(Shadows?_shadow:null);
            DrawParts(ScenePass.Color,verticalSpan,viewport.Height);
        }
        finally
        {
            // restoreTarget is still true here only if an exception came after a target switch and
            // before the restore at 194.
            if(restoreTarget)RestoreTargets(targets,viewport);
            _willowBinding=MeasuredWillowWindPolicy.Binding.Disabled;
            _effect.Parameters["WillowWindAnchor"].SetValue(Vector4.Zero);
            _device.Viewport=viewport;_device.ScissorRectangle=scissor;_device.RasterizerState=rasterizer;
            _device.DepthStencilState=depthStencil;_device.BlendState=blend;
            _device.BlendFactor=blendFactor;_device.SetVertexBuffer(null);_device.Indices=indices;
            // Saved texture references are dropped after restoring, so the arrays do not keep
            // caller textures alive between frames.
            for(int i=0;i<16;i++){_device.Textures[i]=_savedTextures[i];_device.SamplerStates[i]=_savedSamplers[i];_savedTextures[i]=null;}
        }
    }
    /// <summary>
    /// Returns the authored view-projection, the focus and camera moved into authored space, the
    /// sun direction, the world height visible at the focus, and the shadow ortho span and depth.
    /// </summary>
    static (Matrix vp,Matrix shadow,Vector3 localFocus,Vector3 localCamera,Vector3 sunDirection,
        float verticalSpan,float shadowSpan,float shadowDepth) ViewParameters(
        Matrix view,Matrix projection,Matrix world,Vector3 focus,Vector3 cameraPosition,float sunAngle)
    {
        Matrix vp=AuthoredViewProjection(view,projection,world);
        if(!IndependentPalaceMeasuredAssets.Finite(focus)||
           !IndependentPalaceMeasuredAssets.Finite(cameraPosition))
            throw new InvalidDataException("Measured scene camera contains non-finite values.");
        Matrix inverseWorld=Matrix.Invert(world);
        Vector3 localFocus=Vector3.Transform(focus,inverseWorld);
        Vector3 localCamera=Vector3.Transform(cameraPosition,inverseWorld);
        if(!IndependentPalaceMeasuredAssets.Finite(localFocus)||!IndependentPalaceMeasuredAssets.Finite(localCamera)||
           Vector3.DistanceSquared(localFocus,localCamera)<1e-6f)
            throw new InvalidDataException("Measured scene camera cannot be transformed into authored coordinates.");
        Matrix authoredView=world*view;
        float upLength=new Vector3(authoredView.M12,authoredView.M22,authoredView.M32).Length();
        // The W after projection is the view depth of the focus, which drives the visible-height
        // estimate below.
        float focusZ=Vector4.Transform(new Vector4(localFocus,1),vp).W;
        if(!float.IsFinite(upLength)||upLength<1e-6f||
           !float.IsFinite(focusZ)||Math.Abs(focusZ)<1e-6f||
           Math.Abs(projection.M22)<1e-6f)
            throw new InvalidDataException("Measured scene camera has a degenerate projection.");
        // Visible height equals 2·|depth| / (|M22|·length of the up axis). For example, M22 = 2,
        // depth 50 and unit scale give 50 units; the result is clamped to the range 1–2000.
        float measuredViewportHeight=2f*Math.Abs(focusZ)/Math.Max(
            1e-6f,Math.Abs(projection.M22)*upLength);
        measuredViewportHeight=Math.Clamp(measuredViewportHeight,1f,2000f);
        // A non-finite SunAngle counts as 0; the horizontal components follow sin and cos of the
        // angle, and the result is normalized.
        Vector3 sun=Vector3.Normalize(new Vector3(
            MathF.Sin(float.IsFinite(sunAngle)?sunAngle:0f)*0.9899495f,0.95f,
            MathF.Cos(float.IsFinite(sunAngle)?sunAngle:0f)*0.9899495f));
        bool nearCompound=measuredViewportHeight>82f;
        bool closeCompound=measuredViewportHeight>300f;
        // Three tiers. A height of 50 gives a span of 50·2.2 = 110 (clamped to 36–180), depth 650
        // and the light 300 units out. A height of 100 gives 350, 950 and 450. Over 300 gives
        // 1350, 3000 and 1400.
        float span=closeCompound?1350f:nearCompound?350f:
            Math.Clamp(measuredViewportHeight*2.2f,36f,180f);
        float depth=closeCompound?3000:nearCompound?950:650;
        // The light looks from focus + sun·distance at the focus; the orthographic box is span
        // wide, 5/6 span tall, with near plane 1 and far plane equal to the depth.
        Matrix shadow=Matrix.CreateLookAt(
            localFocus+sun*(closeCompound?1400:nearCompound?450:300),localFocus,Vector3.Up)*
            Matrix.CreateOrthographic(span,span*(5f/6f),1,depth);
        return (vp,shadow,localFocus,localCamera,sun,measuredViewportHeight,span,depth);
    }

    /// <summary>
    /// Does nothing unless the assets are streaming. It still runs ViewParameters, so invalid
    /// cameras throw here as they do in Draw.
    /// </summary>
    public void SetStreamingView(Matrix view,Matrix projection,Matrix world,Vector3 focus,Vector3 cameraPosition)
    {
        if(!IsStreaming)return;
        var (vp,shadow,localFocus,_,_,_,_,_)=ViewParameters(view,projection,world,focus,cameraPosition,SunAngle);
        long now=Stopwatch.GetTimestamp();
        Vector3 velocity=Vector3.Zero;
        if(_streamTimestamp!=0)
        {
            TimeSpan elapsed=Stopwatch.GetElapsedTime(_streamTimestamp,now);
            float seconds=(float)elapsed.TotalSeconds;
            Vector3 move=localFocus-_streamFocus;
            // Velocity is three times the measured speed. Moving 2 units in 0.1 s gives 20
            // units/s, so the velocity is 60. Gaps of 2 s or more, and jumps of 64 units or more,
            // give zero.
            if(seconds>0.00001f&&seconds<2f&&move.LengthSquared()<64f*64f)velocity=move*(3f/seconds);
        }
        _streamTimestamp=now;_streamFocus=localFocus;
        BoundingBox bounds=WorldBounds;
        // A default box means no world bounds are known yet, so a fixed box is used instead; Y is
        // then padded by 1 on each side.
        if(bounds==default)bounds=new BoundingBox(new Vector3(0,-4,0),new Vector3(1024,64,1024));
        bounds.Min.Y-=1;bounds.Max.Y+=1;
        // The shadow matrix is included only when Shadows is on, so the regions also cover
        // off-screen shadow casters.
        IndependentPalaceStreamingView.Regions regions=IndependentPalaceStreamingView.Create(
            vp,Shadows?shadow:(Matrix?)null,bounds,velocity);
        // Skips the update when both corners of the required and prefetch boxes moved less than
        // 0.25 units (0.0625 squared); the retain box is not compared.
        if(_streamRegions is{} previous&&Near(previous.Required,regions.Required)&&Near(previous.Prefetch,regions.Prefetch))return;
        _assets.SetStreamingView(regions.Required,regions.Prefetch,regions.Retain);_streamRegions=regions;
    }
    private static bool Near(BoundingBox a,BoundingBox b)=>Vector3.DistanceSquared(a.Min,b.Min)<0.0625f&&Vector3.DistanceSquared(a.Max,b.Max)<0.0625f;
    /// <summary>
    /// Checks that the last column of world is (0,0,0,1), so the transform is affine, and rejects a
    /// near-zero determinant; the product uses XNA's row-vector order, world·view·projection.
    /// </summary>
    internal static Matrix AuthoredViewProjection(Matrix view,Matrix projection,Matrix world)
    {
        // Without a linear or homogeneous component, the affine determinant alone
        // would accept a plane collapsed to zero scale.  Such a collapsed world has
        // no invertible measured-space camera basis and makes independent
        // terrain/water widths disagree.
        if(!Finite(view)||!Finite(projection)||!Finite(world)||Math.Abs(world.M14)>1e-6f||
           Math.Abs(world.M24)>1e-6f||Math.Abs(world.M34)>1e-6f||
           Math.Abs(world.M44-1f)>1e-6f||Math.Abs(world.Determinant())<1e-12f)
            throw new InvalidDataException("Measured scene requires finite camera matrices and an invertible affine world transform.");
        Matrix result=world*view*projection;
        if(!Finite(result)||!Finite(Matrix.Invert(world)))
            throw new InvalidDataException("Measured scene transform is not finite.");
        return result;
    }
    private static bool Finite(Matrix m)=>float.IsFinite(m.M11)&&float.IsFinite(m.M12)&&float.IsFinite(m.M13)&&float.IsFinite(m.M14)&&float.IsFinite(m.M21)&&float.IsFinite(m.M22)&&float.IsFinite(m.M23)&&float.IsFinite(m.M24)&&float.IsFinite(m.M31)&&float.IsFinite(m.M32)&&float.IsFinite(m.M33)&&float.IsFinite(m.M34)&&float.IsFinite(m.M41)&&float.IsFinite(m.M42)&&float.IsFinite(m.M43)&&float.IsFinite(m.M44);

    /// <summary>
    /// An empty binding array stands for the back buffer, which is restored with a null target.
    /// </summary>
    void RestoreTargets(RenderTargetBinding[] targets,Viewport viewport)
    {
        if(targets.Length==0)_device.SetRenderTarget(null);
        else _device.SetRenderTargets(targets);
        _device.Viewport=viewport;
    }

    /// <summary>
    /// Draws, in order, static bank parts, placed models and then wildlife, using the pass to
    /// choose techniques, material binding and which triangle counter grows.
    /// </summary>
    void DrawParts(ScenePass scenePass,float verticalSpan,int viewportHeight)
    {
        bool shadow=scenePass==ScenePass.Shadow;
        bool occlusion=scenePass==ScenePass.Occlusion;
        // The shadow pass culls static parts against the light matrix set in Draw; the other
        // passes use _frustum.
        if(shadow)_shadowFrustum.Matrix=_effect.Parameters["ShadowViewProjection"].GetValueMatrix();
        _effect.Parameters["World"].SetValue(Matrix.Identity);
        _effect.Parameters["WorldNormal"].SetValue(Matrix.Identity);
        _willowBinding=MeasuredWillowWindPolicy.Binding.Disabled;
        foreach(IndependentPalaceMeasuredAssets.BankPart part in _assets.Parts)
        {
            // Water parts are drawn only in the colour pass; terrain is left out of transmission
            // unless WaterTerrainTransmission is set.
            if((scenePass!=ScenePass.Color&&part.Water)||
               (scenePass==ScenePass.Transmission&&part.Terrain&&!WaterTerrainTransmission))continue;
            if(!StaticPartVisible(part.Part.Mesh.Bounds,_frustum,_shadowFrustum,shadow))continue;
            // Every visible water part must have a prepared plane; a missing one throws rather
            // than drawing unlit water.
            if(part.Water&&!_waterPlanes.Bind(part.BankPath))
                throw new InvalidDataException("Water draw has no prepared measured plane: "+part.BankPath);
            _effect.CurrentTechnique=_effect.Techniques[shadow?"MeasuredMaskedShadow":occlusion?"MeasuredDepthNormal":
                (part.Water?"PilotWater":(part.Terrain?"PilotTerrain":"Imported"))];
            Coverage(part.Part.Material);
            if(!shadow&&!occlusion)Material(part.Part.Material,part.Terrain);
            DrawMesh(part.Part.Mesh,scenePass);
        }
        foreach(IndependentPalaceMeasuredAssets.Placement placement in _assets.Placements)
        {
            _willowBinding=MeasuredWillowWindPolicy.Binding.Disabled;
            bool moveCanopy=WillowWind&&_assets.IsVerifiedPrototype(
                placement.Model,"weeping-tree","de7ce65f4ab6742c72252c3f14092dec7c7e0fa573c63d3f3d6b397130acc282")&&
                MeasuredWillowWindPolicy.TryInstance(61002,
                    "de7ce65f4ab6742c72252c3f14092dec7c7e0fa573c63d3f3d6b397130acc282",placement.World,placement.Model.FitBounds,
                    placement.Height,out _willowBinding);
            BoundingSphere bounds=placement.Sphere;
            if(moveCanopy)bounds.Radius+=0.031f;
            // Placements are tested against the camera frustum in every pass, so the shadow pass
            // widens the sphere by 20 units to take in casters just outside the view.
            if(shadow)bounds.Radius+=20;
            if(!_frustum.Intersects(bounds))continue;
            // Projected height in pixels: a height of 10 on a 1080 viewport with a span of 54.8
            // gives about 197 px, so LOD 0; a height of 2 gives about 39 px, so LOD 2. The index
            // is clamped to the last LOD available.
            float pixels=placement.Height*(moveCanopy?_willowMainViewportHeight:viewportHeight)/verticalSpan;
            int lod=Math.Min(placement.Model.Lods.Count-1,pixels>140?0:pixels>70?1:pixels>30?2:3);
            // Only the colour pass counts instances, so they are not counted again in the shadow
            // or water passes.
            if(scenePass==ScenePass.Color)VisibleInstances++;
            _effect.Parameters["World"].SetValue(placement.World);_effect.Parameters["WorldNormal"].SetValue(placement.Normal);
            _effect.CurrentTechnique=_effect.Techniques[shadow?"MeasuredMaskedShadow":
                occlusion?"MeasuredDepthNormal":"Imported"];
            foreach(IndependentPalaceImportedAsset.Part part in placement.Model.Lods[lod].Parts)
            {
                Coverage(part.Material);
                if(!shadow&&!occlusion)Material(part.Material,false);DrawMesh(part.Mesh,scenePass);
            }
        }
        // Cleared after the placements so that wildlife does not draw with the last willow's
        // anchor.
        _willowBinding=MeasuredWillowWindPolicy.Binding.Disabled;
        _effect.Parameters["WillowWindAnchor"].SetValue(Vector4.Zero);
        if(Wildlife&&_frustum.Intersects(_wildlife.Bounds))
        {
            _effect.Parameters["World"].SetValue(Matrix.Identity);_effect.Parameters["WorldNormal"].SetValue(Matrix.Identity);
            _effect.Parameters["ModelAlpha"].SetValue(new Vector3(-1,0,0));
            _effect.CurrentTechnique=_effect.Techniques[shadow?"Shadow":occlusion?"MeasuredWildlifeDepthNormal":"MeasuredWildlife"];
            _wildlife.Draw(_effect);
            // Wildlife counters are computed from TriangleCount and the technique's pass count,
            // with one draw call per pass.
            int passes=_effect.CurrentTechnique.Passes.Count;int triangles=_wildlife.TriangleCount*passes;
            DrawCalls+=passes;if(shadow)ShadowTriangles+=triangles;else if(occlusion)OcclusionTriangles+=triangles;
            else if(scenePass==ScenePass.Reflection)ReflectionTriangles+=triangles;
            else if(scenePass==ScenePass.Transmission)TransmissionTriangles+=triangles;
            else DrawnTriangles+=triangles;
        }
    }

    /// <summary>
    /// Shadow-pass culling uses the light frustum; all other passes use the camera frustum.
    /// </summary>
    internal static bool StaticPartVisible(
        BoundingBox bounds,BoundingFrustum camera,BoundingFrustum light,bool shadow)
        => IndependentPalaceStaticVisibility.Intersects(bounds,shadow?light:camera);

    /// <summary>
    /// Runs in every pass, including shadow and depth, so alpha and colour masks and willow sway
    /// reach all of them. Only foliage materials get the wind anchor; others get zero.
    /// </summary>
    void Coverage(IndependentPalaceImportedAsset.Material material)
    {
        bool moveFoliage=MeasuredWillowWindPolicy.IsFoliage(material.Name);
        _effect.Parameters["WillowWindAnchor"].SetValue(moveFoliage?_willowBinding.Anchor:Vector4.Zero);
        _effect.Parameters["WillowWindKeepPlane"].SetValue(_willowBinding.KeepPlane);
        _effect.Parameters["ModelAlpha"].SetValue(material.Alpha);
        _effect.Parameters["ModelColor"].SetValue(material.Color);
        _effect.Parameters["ModelTint"].SetValue(material.Tint);
    }

    /// <summary>
    /// Uses the physical path when PhysicalSurfaces is on, a surface profile is found and Alpha.X ≤
    /// 0. Terrain always uses the grass profile blended with soil and needs both profiles.
    /// Otherwise the material's own textures and factors are bound, with _assets.Earth as the
    /// terrain normal.
    /// </summary>
    void Material(IndependentPalaceImportedAsset.Material material,bool terrain)
    {
        IndependentPalaceSurfaceLibrary.Profile? surface=PhysicalSurfaces
            ? (terrain?_assets.Surfaces.FindId("grass"):_assets.Surfaces.Find(material.Name))
            : null;
        IndependentPalaceSurfaceLibrary.Profile? soil=terrain?_assets.Surfaces.FindId("soil"):null;
        bool physicalPbr=surface is not null && material.Alpha.X<=0f && (!terrain || soil is not null);
        _effect.Parameters["PbrEnabled"].SetValue(physicalPbr?1f:0f);
        if(physicalPbr)
        {
            _effect.Parameters["ModelColor"].SetValue(surface!.Color);
            _effect.Parameters["ModelNormal"].SetValue(surface.Normal);
            _effect.Parameters["ModelMetalRough"].SetValue(surface.Arm);
            _effect.Parameters["PbrHeight"].SetValue(surface.Height);
            // For this one material name, the height and normal strength are scaled to 0.18 of the
            // profile values.
            float family=material.Name=="Scattered weathered stone"?
                0.18f:1f;
            _effect.Parameters["PbrScale"].SetValue(new Vector4(
                surface.SpanMetres,surface.HeightMetres*family,
                surface.NormalScale*family,surface.RoughnessScale));float stoneVariation=surface.Id is "stone"or"dressed-limestone"or"natural-stone-paving"?
                IndependentPalaceMaterialDetail.PhysicalStoneVariation(material.Name):1f;
            // Wood and the three stone profile ids get a tint that depends on the material name;
            // all other surfaces multiply by one.
            Vector3 woodGrain=surface.Id=="wood"?IndependentPalaceMaterialDetail.PhysicalWoodTint(material.Name):Vector3.One;
            _effect.Parameters["PbrTint"].SetValue(surface.Tint*woodGrain*stoneVariation);
            _effect.Parameters["PbrAo"].SetValue(surface.AoStrength);
            _effect.Parameters["PbrMeadowVariation"].SetValue(surface.Id=="grass"?1f:0f);
            _effect.Parameters["PbrStochasticTiling"].SetValue(surface.StochasticTiling?1f:0f);
            // Weathering applies only to paving and to stone other than the scattered weathered
            // stone material.
            bool stationaryStone=surface.Id=="natural-stone-paving"||
                (surface.Id=="stone"&&material.Name!=
                    "Scattered weathered stone");
            _effect.Parameters["PbrWeathering"].SetValue(Weathering&&stationaryStone?1f:0f);
            _effect.Parameters["PbrMode"].SetValue(terrain||surface.Id=="grass"||surface.Id=="soil"?1f:0f);
            if(terrain)
            {
                _effect.Parameters["PbrSoilColor"].SetValue(soil!.Color);
                _effect.Parameters["PbrSoilNormal"].SetValue(soil.Normal);
                _effect.Parameters["PbrSoilArm"].SetValue(soil.Arm);
                _effect.Parameters["PbrSoilHeight"].SetValue(soil.Height);
                _effect.Parameters["PbrSoilScale"].SetValue(new Vector4(
                    soil.SpanMetres,soil.HeightMetres,soil.NormalScale,soil.RoughnessScale));
                _effect.Parameters["PbrSoilTint"].SetValue(soil.Tint);
                _effect.Parameters["PbrSoilAo"].SetValue(soil.AoStrength);
                _effect.Parameters["PbrSoilStochasticTiling"].SetValue(soil.StochasticTiling?1f:0f);
            }
            return;
        }
        _effect.Parameters["ModelColor"].SetValue(material.Color);
        _effect.Parameters["ModelNormal"].SetValue(terrain?_assets.Earth:material.Normal);
        _effect.Parameters["ModelMetalRough"].SetValue(material.MetalRough);
        _effect.Parameters["ModelTint"].SetValue(material.Tint);
        _effect.Parameters["ModelFactors"].SetValue(new Vector3(material.Metallic,material.Roughness,material.NormalScale));
        _effect.Parameters["ModelDetail"].SetValue(material.Detail);
        _effect.Parameters["ModelPhotographic"].SetValue(
            IndependentPalaceMaterialDetail.PhotographicFamilyForName(material.Name));
    }

    /// <summary>
    /// Binds the mesh buffers and issues one indexed draw per technique pass, adding its triangles
    /// to the counter for the current scene pass.
    /// </summary>
    void DrawMesh(IndependentPalaceEnvironmentRenderer.GpuMesh mesh,ScenePass scenePass)
    {
        _device.SetVertexBuffer(mesh.Vertices);_device.Indices=mesh.Indices;
        foreach(EffectPass pass in _effect.CurrentTechnique.Passes)
        {
            pass.Apply();_device.DrawIndexedPrimitives(PrimitiveType.TriangleList,0,0,mesh.Triangles);
            DrawCalls++;
            if(scenePass==ScenePass.Shadow)ShadowTriangles+=mesh.Triangles;
            else if(scenePass==ScenePass.Occlusion)OcclusionTriangles+=mesh.Triangles;
            else if(scenePass==ScenePass.Reflection)ReflectionTriangles+=mesh.Triangles;
            else if(scenePass==ScenePass.Transmission)TransmissionTriangles+=mesh.Triangles;
            else DrawnTriangles+=mesh.Triangles;
        }
    }

    /// <summary>
    /// Safe to call more than once. The provider is disposed here only when the assets were never
    /// created; otherwise only the assets are disposed.
    /// </summary>
    public void Dispose()
    {
        if(_disposed)return;
        _disposed=true;
        _assets?.Dispose();
        if(_assets==null)_provider?.Dispose();
        _wildlife?.Dispose();_waterPlanes?.Dispose();_occlusion?.Dispose();_shadow?.Dispose();_effect?.Dispose();
        _solid.Dispose();_wire.Dispose();Array.Clear(_savedTextures);Array.Clear(_savedSamplers);
    }

    /// <summary>
    /// Selects techniques and counters in DrawParts and DrawMesh; Color is the main pass.
    /// </summary>
    private enum ScenePass{Color,Shadow,Occlusion,Reflection,Transmission}
}
