/*
 * Captures the game world into an offscreen render target and then runs up to three full-screen
 * shader passes over it before drawing the result to the back buffer. Initialize loads the three
 * effects and builds the render targets. Each frame the caller calls BeginSceneCapture, draws the
 * world, then calls EndSceneCaptureAndApplyEffects. The passes run in a fixed order (ambient
 * removal, irradiance, bloom), swapping between the scene and temp targets so each pass reads the
 * one before it, while the blur work runs at quarter resolution. Targets are rebuilt when the
 * viewport size or RenderScale changes, and a shader that fails to load only switches off its own
 * pass.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// Manages post-processing effects pipeline for the game.
    /// Handles scene capture, ambient remove, LSPO irradiance, and gaussian bloom effects.
    /// </summary>
    public class PostProcessingManager : IDisposable
    {
        /// <summary>
        /// Supplied by the constructor and used for every target creation and draw; this class
        /// never disposes it.
        /// </summary>
        private readonly GraphicsDevice _graphicsDevice;
        /// <summary>
        /// The world is drawn here at render-scale size, which is why it alone has a depth/stencil
        /// buffer. It also serves as one half of the pass ping-pong, so after two or more effects
        /// run it holds intermediate output rather than the raw scene.
        /// </summary>
        private RenderTarget2D? _sceneTarget;
        /// <summary>
        /// The other ping-pong buffer. It has the same size as the scene target, so any pass can
        /// write into whichever one the previous pass did not.
        /// </summary>
        private RenderTarget2D? _tempTarget;
        /// <summary>
        /// Holds the bright-pass output, then is overwritten by the vertical blur; the combine pass
        /// reads that final contents as BloomTexture.
        /// </summary>
        private RenderTarget2D? _bloomTarget1;
        /// <summary>
        /// Holds only the horizontal blur result between the two bloom blur passes.
        /// </summary>
        private RenderTarget2D? _bloomTarget2;
        // Irradiance targets and cached blur (quarter res)
        private RenderTarget2D? _lspoTarget1;    // irradiance output (quarter res) — reused as blur ping
        private RenderTarget2D? _lspoTarget2;    // blur pong (quarter res)
        private RenderTarget2D? _lspoCachedBlur; // cached blurred irradiance (quarter res)
        private int _lspoFrameCounter;           // alternates irradiance frame vs composite frame
        /// <summary>
        /// True only when the loaded irradiance effect has all three of the HorizontalBlur,
        /// VerticalBlur and Composite techniques; otherwise ApplyLSPOIrradiance takes the
        /// single-pass fallback.
        /// </summary>
        private bool _lspoHasSeparableBlur;
        private Effect? _ambientRemoveEffect;
        private Effect? _gaussianBloomEffect;
        private Effect? _lspoIrradianceEffect;
        private SpriteBatch? _spriteBatch;
        
        /// <summary>
        /// Viewport size, not the scaled render size; the targets are sized from these multiplied
        /// by _renderScale.
        /// </summary>
        private int _width;
        private int _height;
        private float _renderScale = 1f;
        /// <summary>
        /// Set only at the end of a successful Initialize and cleared by Dispose; the public entry
        /// points and the RenderScale setter check it.
        /// </summary>
        private bool _initialized;

        // Ambient Remove
        public bool AmbientRemoveEnabled { get; set; } = true;
        public bool IgnoreSky { get; set; }
        public bool AddAmbient { get; set; } = true;
        public bool RemoveAmbientAlternativeMode { get; set; } = true;
        public bool RemoveAmbientAuto { get; set; }
        public bool RemoveAmbientPreserveBrightness { get; set; }
        /// <summary>
        /// ApplyAmbientRemove pushes these colors and SourceAmbientIntensity to the shader on every
        /// call, so a change shows on the next frame.
        /// </summary>
        public Vector3 SourceAmbientLightColor { get; set; } = new Vector3(0.121569f, 0.172549f, 0.164706f);
        public Vector3 TargetAmbientLightColor { get; set; } = new Vector3(0.05098f, 0.05098f, 0.05098f);
        public float RemoveAmbientAutoAntiFlicker { get; set; } = 1f;
        public float SkyDepth { get; set; } = 0.999f;
        public float SourceAmbientIntensity { get; set; } = 0.551f;

        // Gaussian Bloom
        public bool GaussianBloomEnabled { get; set; } = true;
        /// <summary>
        /// ApplyGaussianBloom reads these every frame. Threshold and exposure feed the bright pass,
        /// radius and offset feed both blur passes, and strength, saturation, tint and dither feed
        /// the combine pass.
        /// </summary>
        public Vector3 BloomTint { get; set; } = new Vector3(1f, 1f, 1f);
        public float DitherStrength { get; set; } = 1f;
        public float BloomExposure { get; set; } = 1.214f;
        public float GaussianBloomOffset { get; set; } = 1f;
        public int GaussianBloomRadius { get; set; } = 4;
        public float GaussianBloomSaturation { get; set; } = 0.471f;
        public float GaussianBloomStrength { get; set; } = 0.344f;
        public float BloomThreshold { get; set; } = 0.356f;

        // LSPO Irradiance
        public bool LSPOIrradianceEnabled { get; set; } = true;
        /// <summary>
        /// ApplyLSPOIrradiance forwards these each frame. The pass runs only when both
        /// LSPOIrradianceEnabled and LSPOIrrEffectEnabled are true.
        /// </summary>
        public float LSPOIrrAutoGain { get; set; } = 0.5f;
        public float LSPOIrrContrast { get; set; } = 1f;
        public bool LSPOIrrEffectEnabled { get; set; } = true;
        public float LSPOIrrEffectIntensity { get; set; } = 0.9f;
        public float LSPOIrrEffectRadius { get; set; } = 0.65f;
        public float LSPOIrrEffectSaturation { get; set; } = 0.1f;
        public float LSPOIrrGain { get; set; } = 1f;
        public float LSPOIrrGamma { get; set; } = 1f;
        public float LSPOIrrIrradianceIntensity { get; set; } = 1f;
        public float LSPOIrrOcclusionIntensity { get; set; } = 1f;
        public float LSPOIrrOcclusionIrradianceRecovery { get; set; } = 0.75f;
        public float LSPOIrrOcclusionIrradianceThreshold { get; set; } = 0.5f;
        public float LSPOIrrSaturation { get; set; } = 1f;

        /// <summary>
        /// Render scale factor (0.25–2.0). Values &lt;1.0 render the scene to a smaller target and upscale,
        /// reducing fragment workload.
        /// </summary>
        public float RenderScale
        {
            get => _renderScale;
            set
            {
                // Out-of-range values are clamped, not rejected. For example, setting 3 stores 2.0
                // and setting 0.1 stores 0.25.
                var clamped = Math.Clamp(value, 0.25f, 2.0f);
                // The tolerance keeps near-identical values from rebuilding all seven render
                // targets.
                if (Math.Abs(clamped - _renderScale) > 0.001f)
                {
                    _renderScale = clamped;
                    // Before Initialize the viewport size is still zero, so targets are not built
                    // here; Initialize builds them later using whatever scale is stored by then.
                    if (_initialized)
                        CreateRenderTargets();
                }
            }
        }

        /// <summary>
        /// Only stores the device. Nothing draws until Initialize succeeds.
        /// </summary>
        public PostProcessingManager(GraphicsDevice graphicsDevice)
        {
            _graphicsDevice = graphicsDevice;
        }

        /// <summary>
        /// Returns false only if creating the SpriteBatch or the render targets throws. A shader
        /// that fails to load is logged and leaves its effect field null, which turns that pass off
        /// while initialization still succeeds.
        /// </summary>
        public bool Initialize(ContentManager content)
        {
            try
            {
                _spriteBatch = new SpriteBatch(_graphicsDevice);
                _width = _graphicsDevice.Viewport.Width;
                _height = _graphicsDevice.Viewport.Height;

                CreateRenderTargets();

                // These logged quarter sizes come from the viewport, so they match the real
                // quarter targets only at a render scale of 1.
                var quarterW = Math.Max(1, _width / 4);
                var quarterH = Math.Max(1, _height / 4);

                RenraDex.Core.LogFile.Write($"[PostProcessing] PP_CODE_VERSION=2026-02-26-v4 Initializing with viewport {_width}x{_height}, quarter={quarterW}x{quarterH}");
                RenraDex.Core.LogFile.Write($"[PostProcessing] SceneTarget: {_sceneTarget?.Width}x{_sceneTarget?.Height}, TempTarget: {_tempTarget?.Width}x{_tempTarget?.Height}");

                // Load AmbientRemove shader
                try
                {
                    // Each shader has its own try block so that one missing or broken effect does
                    // not stop the other two from loading.
                    _ambientRemoveEffect = content.Load<Effect>("Shaders/AmbientRemove");
                    RenraDex.Core.LogFile.Write("[PostProcessing] AmbientRemove shader loaded - Techniques: " + string.Join(", ", GetTechniqueNames(_ambientRemoveEffect)));
                    RenraDex.Core.LogFile.Write("[PostProcessing] AmbientRemove parameters: " + string.Join(", ", GetParameterNames(_ambientRemoveEffect)));
                }
                catch (Exception ex)
                {
                    RenraDex.Core.LogFile.Write($"[PostProcessing] AmbientRemove shader FAILED to load: {ex.Message}");
                }

                // Load GaussianBloom shader
                try
                {
                    _gaussianBloomEffect = content.Load<Effect>("Shaders/GaussianBloom");
                    RenraDex.Core.LogFile.Write("[PostProcessing] GaussianBloom shader loaded - Techniques: " + string.Join(", ", GetTechniqueNames(_gaussianBloomEffect)));
                    RenraDex.Core.LogFile.Write("[PostProcessing] GaussianBloom parameters: " + string.Join(", ", GetParameterNames(_gaussianBloomEffect)));
                }
                catch (Exception ex)
                {
                    RenraDex.Core.LogFile.Write($"[PostProcessing] GaussianBloom shader FAILED to load: {ex.Message}");
                }

                // Load LSPOIrradiance shader
                try
                {
                    _lspoIrradianceEffect = content.Load<Effect>("Shaders/LSPOIrradiance");
                    RenraDex.Core.LogFile.Write("[PostProcessing] LSPOIrradiance shader loaded - Techniques: " + string.Join(", ", GetTechniqueNames(_lspoIrradianceEffect)));
                    RenraDex.Core.LogFile.Write("[PostProcessing] LSPOIrradiance parameters: " + string.Join(", ", GetParameterNames(_lspoIrradianceEffect)));
                    // All three techniques are required. If even one is missing, the irradiance
                    // pass uses the single LSPOIrradiance technique instead.
                    _lspoHasSeparableBlur = HasTechnique(_lspoIrradianceEffect, "HorizontalBlur")
                        && HasTechnique(_lspoIrradianceEffect, "VerticalBlur")
                        && HasTechnique(_lspoIrradianceEffect, "Composite");
                    RenraDex.Core.LogFile.Write($"[PostProcessing] LSPO separable blur: {_lspoHasSeparableBlur}");
                }
                catch (Exception ex)
                {
                    RenraDex.Core.LogFile.Write($"[PostProcessing] LSPOIrradiance shader FAILED to load: {ex.Message}");
                }

                // Counts the non-null effect fields only for the log line; nothing else depends on
                // this number.
                var loadedShaders = (_ambientRemoveEffect != null ? 1 : 0) + (_gaussianBloomEffect != null ? 1 : 0) + (_lspoIrradianceEffect != null ? 1 : 0);
                RenraDex.Core.LogFile.Write($"[PostProcessing] Initialization complete - {loadedShaders}/3 shaders loaded");

                // Set last so that a throw earlier in the block leaves every entry point returning
                // early.
                _initialized = true;
                return true;
            }
            catch (Exception ex)
            {
                // _initialized stays false. Any targets created before the failure are kept until
                // Dispose or the next rebuild.
                RenraDex.Core.LogFile.Write($"[PostProcessing] Initialization FAILED: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Lists technique names for the load log only.
        /// </summary>
        private static string[] GetTechniqueNames(Effect effect)
        {
            var names = new string[effect.Techniques.Count];
            for (int i = 0; i < effect.Techniques.Count; i++)
                names[i] = effect.Techniques[i].Name;
            return names;
        }

        /// <summary>
        /// Lists parameter names for the load log only.
        /// </summary>
        private static string[] GetParameterNames(Effect effect)
        {
            var names = new string[effect.Parameters.Count];
            for (int i = 0; i < effect.Parameters.Count; i++)
                names[i] = effect.Parameters[i].Name;
            return names;
        }

        /// <summary>
        /// Linear search using an exact, case-sensitive string comparison of technique names.
        /// </summary>
        private static bool HasTechnique(Effect effect, string name)
        {
            for (int i = 0; i < effect.Techniques.Count; i++)
            {
                if (effect.Techniques[i].Name == name) return true;
            }
            return false;
        }

        /// <summary>
        /// Disposes and recreates every render target at the current viewport size times
        /// _renderScale. It is called from Initialize, from the RenderScale setter and from
        /// UpdateViewportSize. The SpriteBatch and effects are not touched.
        /// </summary>
        private void CreateRenderTargets()
        {
            _sceneTarget?.Dispose();
            _tempTarget?.Dispose();
            _bloomTarget1?.Dispose();
            _bloomTarget2?.Dispose();
            _lspoTarget1?.Dispose();
            _lspoTarget2?.Dispose();
            _lspoCachedBlur?.Dispose();

            // Truncates toward zero with a floor of 1. For example, 1366x768 at scale 0.5 gives
            // 683x384.
            int renderW = Math.Max(1, (int)(_width * _renderScale));
            int renderH = Math.Max(1, (int)(_height * _renderScale));

            // Only the scene target needs depth/stencil because the world geometry is drawn into
            // it; the pass targets draw flat quads.
            _sceneTarget = new RenderTarget2D(
                _graphicsDevice, renderW, renderH, false,
                SurfaceFormat.Color, DepthFormat.Depth24Stencil8);

            _tempTarget = new RenderTarget2D(
                _graphicsDevice, renderW, renderH, false,
                SurfaceFormat.Color, DepthFormat.None);

            // Integer division with a floor of 1. For example, 683x384 gives 170x96 for all five
            // quarter targets.
            int quarterW = Math.Max(1, renderW / 4);
            int quarterH = Math.Max(1, renderH / 4);

            _bloomTarget1 = new RenderTarget2D(
                _graphicsDevice, quarterW, quarterH, false,
                SurfaceFormat.Color, DepthFormat.None);

            _bloomTarget2 = new RenderTarget2D(
                _graphicsDevice, quarterW, quarterH, false,
                SurfaceFormat.Color, DepthFormat.None);

            _lspoTarget1 = new RenderTarget2D(
                _graphicsDevice, quarterW, quarterH, false,
                SurfaceFormat.Color, DepthFormat.None);

            _lspoTarget2 = new RenderTarget2D(
                _graphicsDevice, quarterW, quarterH, false,
                SurfaceFormat.Color, DepthFormat.None);

            _lspoCachedBlur = new RenderTarget2D(
                _graphicsDevice, quarterW, quarterH, false,
                SurfaceFormat.Color, DepthFormat.None);

            // The new cache target starts empty, and a counter of 0 makes the next irradiance call
            // refill it before it is sampled.
            _lspoFrameCounter = 0;
        }

        /// <summary>
        /// Called at the start of every BeginSceneCapture, so a resized window rebuilds the targets
        /// before any drawing. No rebuild happens if the size is unchanged.
        /// </summary>
        public void UpdateViewportSize()
        {
            int newWidth = _graphicsDevice.Viewport.Width;
            int newHeight = _graphicsDevice.Viewport.Height;

            if (newWidth != _width || newHeight != _height)
            {
                _width = newWidth;
                _height = newHeight;
                CreateRenderTargets();
            }
        }

        /// <summary>
        /// Public accessor for the scene render target (world content captured offscreen).
        /// </summary>
        public RenderTarget2D? SceneTarget => _sceneTarget;

        /// <summary>
        /// Begin capturing the scene to an offscreen render target.
        /// Call this before drawing the game world.
        /// </summary>
        public void BeginSceneCapture()
        {
            // Before a successful Initialize, or after Dispose, this does nothing and the caller
            // keeps drawing to its current target.
            if (!_initialized || _sceneTarget == null)
                return;

            UpdateViewportSize();

            // From here on the caller's world drawing lands in the scene target. Clear(Color) also
            // resets its depth and stencil buffers.
            _graphicsDevice.SetRenderTarget(_sceneTarget);
            _graphicsDevice.Clear(Color.Black);
        }

        /// <summary>
        /// End scene capture and apply post-processing effects.
        /// Call this after drawing the game world but before drawing UI.
        /// </summary>
        public void EndSceneCaptureAndApplyEffects()
        {
            // Requires the same state BeginSceneCapture set up; otherwise nothing is presented by
            // this call.
            if (!_initialized || _sceneTarget == null || _spriteBatch == null || _tempTarget == null)
                return;

            // Check which effects are enabled
            bool ambientRemoveActive = AmbientRemoveEnabled && _ambientRemoveEffect != null;
            // This formula is the same one used in AnyEffectsEnabled, so the two must be changed
            // together.
            bool lspoActive = LSPOIrradianceEnabled && LSPOIrrEffectEnabled && _lspoIrradianceEffect != null;
            bool bloomActive = GaussianBloomEnabled && _gaussianBloomEffect != null;

            // If no effects are enabled, just draw the scene as-is
            if (!ambientRemoveActive && !lspoActive && !bloomActive)
            {
                // The world still lives in the offscreen scene target, so it must be copied out.
                // Stretching it to the viewport bounds also performs the render-scale upscale, for
                // example 960x540 to 1920x1080.
                _graphicsDevice.SetRenderTarget(null);
                PresentationDiagnostics.ObserveSceneOutput(_graphicsDevice, _sceneTarget, _renderScale);
                _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, null, null, null);
                _spriteBatch.Draw(_sceneTarget, _graphicsDevice.Viewport.Bounds, Color.White);
                _spriteBatch.End();
                return;
            }

            // After each pass the pair is swapped, so source always holds the latest output. For
            // example, with all three passes active: scene to temp, temp to scene, scene to temp.
            RenderTarget2D source = _sceneTarget;
            RenderTarget2D target = _tempTarget;

            // Apply effects in order: AmbientRemove -> LSPO Irradiance -> Bloom

            // Pass 1: AmbientRemove (if enabled)
            // Simple full-screen per-pixel color correction — runs at full resolution
            if (ambientRemoveActive)
            {
                // This pass relies on the caller binding the target; the irradiance and bloom
                // methods bind their own targets.
                _graphicsDevice.SetRenderTarget(target);
                ApplyAmbientRemove(source, target);
                (source, target) = (target, source);
            }

            // Pass 2: LSPO Irradiance (if enabled)
            if (lspoActive)
            {
                // The pass binds its own quarter-res targets and then target, so the output lands
                // in target.
                ApplyLSPOIrradiance(source, target);
                (source, target) = (target, source);
            }

            // Pass 3: Gaussian Bloom (if enabled)
            if (bloomActive)
            {
                // Bloom writes its quarter-res intermediates itself and binds target only for the
                // final combine.
                ApplyGaussianBloom(source, target);
                (source, target) = (target, source);
            }

            // Final: Draw result to screen
            _graphicsDevice.SetRenderTarget(null);
            // Because of the last swap, source now holds the output of the final pass that ran.
            PresentationDiagnostics.ObserveSceneOutput(_graphicsDevice, source, _renderScale);
            _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, null, null, null);
            _spriteBatch.Draw(source, _graphicsDevice.Viewport.Bounds, Color.White);
            _spriteBatch.End();
        }

        /// <summary>
        /// Draw the captured scene to screen without effects (pass-through).
        /// </summary>
        public void DrawSceneWithoutEffects()
        {
            // Unlike the effect path, this does not check _initialized. It returns early only when
            // the scene target or SpriteBatch is null, as it is after Dispose.
            if (_sceneTarget == null || _spriteBatch == null)
                return;

            _graphicsDevice.SetRenderTarget(null);
            PresentationDiagnostics.ObserveSceneOutput(_graphicsDevice, _sceneTarget, _renderScale);
            _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, null, null, null);
            _spriteBatch.Draw(_sceneTarget, _graphicsDevice.Viewport.Bounds, Color.White);
            _spriteBatch.End();
        }

        /// <summary>
        /// Does one full-resolution pass of per-pixel color correction from source into target. The
        /// caller must already have bound target.
        /// </summary>
        private void ApplyAmbientRemove(Texture2D source, RenderTarget2D target)
        {
            if (_ambientRemoveEffect == null || _spriteBatch == null)
                return;

            // Maps pixel coordinates to clip space, with y = 0 at the top, for effects that read
            // MatrixTransform. The null-conditional SetValue skips any parameter the compiled
            // shader does not declare.
            var matrix = Matrix.CreateOrthographicOffCenter(0, target.Width, target.Height, 0, 0, 1);
            _ambientRemoveEffect.Parameters["MatrixTransform"]?.SetValue(matrix);
            _ambientRemoveEffect.Parameters["PixelSize"]?.SetValue(new Vector2(1f / _width, 1f / _height));

            _ambientRemoveEffect.Parameters["AddAmbient"]?.SetValue(AddAmbient);
            _ambientRemoveEffect.Parameters["RemoveAmbientAlternativeMode"]?.SetValue(RemoveAmbientAlternativeMode);
            _ambientRemoveEffect.Parameters["SourceAmbientLightColor"]?.SetValue(SourceAmbientLightColor);
            _ambientRemoveEffect.Parameters["TargetAmbientLightColor"]?.SetValue(TargetAmbientLightColor);
            _ambientRemoveEffect.Parameters["SourceAmbientIntensity"]?.SetValue(SourceAmbientIntensity);
            _ambientRemoveEffect.Parameters["RemoveAmbientPreserveBrightness"]?.SetValue(RemoveAmbientPreserveBrightness);

            // The same technique is chosen on every call because other code does not change this
            // effect's CurrentTechnique.
            _ambientRemoveEffect.CurrentTechnique = _ambientRemoveEffect.Techniques["AmbientRemove"];

            // Opaque blending overwrites target completely, so results from the previous frame
            // cannot leak through.
            _spriteBatch.Begin(
                SpriteSortMode.Immediate,
                BlendState.Opaque,
                SamplerState.LinearClamp,
                DepthStencilState.None,
                RasterizerState.CullNone,
                _ambientRemoveEffect);

            // Stretches source over the whole target. Both are the same size here, since they are
            // the two ping-pong buffers.
            _spriteBatch.Draw(source, new Rectangle(0, 0, target.Width, target.Height), Color.White);

            _spriteBatch.End();
        }

        private void ApplyGaussianBloom(Texture2D source, RenderTarget2D target)
        {
            // Returning here leaves target unwritten. The caller still swaps afterwards, so the
            // final draw would present whatever target held before.
            if (_gaussianBloomEffect == null || _spriteBatch == null || _bloomTarget1 == null || _bloomTarget2 == null)
                return;

            // Pass 1: Extract bright areas
            _graphicsDevice.SetRenderTarget(_bloomTarget1);
            // One projection serves all three quarter-res passes because bloomTarget1 and
            // bloomTarget2 always have the same size.
            var matrix1 = Matrix.CreateOrthographicOffCenter(0, _bloomTarget1.Width, _bloomTarget1.Height, 0, 0, 1);
            _gaussianBloomEffect.Parameters["MatrixTransform"]?.SetValue(matrix1);
            _gaussianBloomEffect.CurrentTechnique = _gaussianBloomEffect.Techniques["BrightPass"];
            _gaussianBloomEffect.Parameters["Threshold"]?.SetValue(BloomThreshold);
            _gaussianBloomEffect.Parameters["Exposure"]?.SetValue(BloomExposure);

            _spriteBatch.Begin(
                SpriteSortMode.Immediate,
                BlendState.Opaque,
                SamplerState.LinearClamp,
                DepthStencilState.None,
                RasterizerState.CullNone,
                _gaussianBloomEffect);

            // Draws the full-size source into a quarter-size rectangle, so the downscale happens
            // in this bright pass with linear filtering.
            _spriteBatch.Draw(source, new Rectangle(0, 0, _bloomTarget1.Width, _bloomTarget1.Height), Color.White);

            _spriteBatch.End();

            // Pass 2: Gaussian blur (horizontal)
            _graphicsDevice.SetRenderTarget(_bloomTarget2);
            _gaussianBloomEffect.Parameters["MatrixTransform"]?.SetValue(matrix1);
            _gaussianBloomEffect.CurrentTechnique = _gaussianBloomEffect.Techniques["HorizontalBlur"];
            // Texel size at quarter resolution, so one texel of blur step is 1/170 across for a
            // 170-wide target. The vertical pass reuses this value without setting it again.
            _gaussianBloomEffect.Parameters["PixelSize"]?.SetValue(new Vector2(1f / _bloomTarget1.Width, 1f / _bloomTarget1.Height));
            _gaussianBloomEffect.Parameters["BloomRadius"]?.SetValue(GaussianBloomRadius);
            _gaussianBloomEffect.Parameters["BloomOffset"]?.SetValue(GaussianBloomOffset);

            _spriteBatch.Begin(
                SpriteSortMode.Immediate,
                BlendState.Opaque,
                SamplerState.LinearClamp,
                DepthStencilState.None,
                RasterizerState.CullNone,
                _gaussianBloomEffect);

            // Reads the bright-pass image and writes the horizontally blurred copy into
            // bloomTarget2.
            _spriteBatch.Draw(_bloomTarget1, new Rectangle(0, 0, _bloomTarget2.Width, _bloomTarget2.Height), Color.White);

            _spriteBatch.End();

            // Pass 3: Gaussian blur (vertical)
            _graphicsDevice.SetRenderTarget(_bloomTarget1);
            // MatrixTransform and PixelSize are still the quarter-res values set for the
            // horizontal pass, and they remain valid because both bloom targets are the same size.
            _gaussianBloomEffect.CurrentTechnique = _gaussianBloomEffect.Techniques["VerticalBlur"];

            _spriteBatch.Begin(
                SpriteSortMode.Immediate,
                BlendState.Opaque,
                SamplerState.LinearClamp,
                DepthStencilState.None,
                RasterizerState.CullNone,
                _gaussianBloomEffect);

            // Writes back into bloomTarget1, overwriting the bright pass; after this it holds the
            // fully blurred bloom.
            _spriteBatch.Draw(_bloomTarget2, new Rectangle(0, 0, _bloomTarget1.Width, _bloomTarget1.Height), Color.White);

            _spriteBatch.End();

            // Final pass: Combine original scene with bloom
            _graphicsDevice.SetRenderTarget(target);
            // The combine runs at full render size, so the projection must be rebuilt for target.
            var matrix2 = Matrix.CreateOrthographicOffCenter(0, target.Width, target.Height, 0, 0, 1);
            _gaussianBloomEffect.Parameters["MatrixTransform"]?.SetValue(matrix2);
            _gaussianBloomEffect.CurrentTechnique = _gaussianBloomEffect.Techniques["Combine"];
            // bloomTarget1 is no longer the bound render target, so it can be sampled as a texture
            // here.
            _gaussianBloomEffect.Parameters["BloomTexture"]?.SetValue(_bloomTarget1);
            _gaussianBloomEffect.Parameters["BloomStrength"]?.SetValue(GaussianBloomStrength);
            _gaussianBloomEffect.Parameters["BloomSaturation"]?.SetValue(GaussianBloomSaturation);
            _gaussianBloomEffect.Parameters["BloomTint"]?.SetValue(BloomTint);
            _gaussianBloomEffect.Parameters["DitherStrength"]?.SetValue(DitherStrength);

            _spriteBatch.Begin(
                SpriteSortMode.Immediate,
                BlendState.Opaque,
                SamplerState.LinearClamp,
                DepthStencilState.None,
                RasterizerState.CullNone,
                _gaussianBloomEffect);

            // The unblurred source is the main texture and the blurred bloom comes in through
            // BloomTexture. target is always the other ping-pong buffer, never source.
            _spriteBatch.Draw(source, new Rectangle(0, 0, target.Width, target.Height), Color.White);

            _spriteBatch.End();
        }

        /// <summary>
        /// Apply LSPO Irradiance - colored irradiance glow across the scene.
        /// 
        /// With the separable blur, the blur is cached and only regenerated every OTHER frame,
        /// and the composite pass runs every frame. The fallback pass runs every frame.
        /// </summary>
        private void ApplyLSPOIrradiance(Texture2D source, RenderTarget2D target)
        {
            // Returning here leaves target unwritten, and the caller still swaps the two buffers
            // afterwards.
            if (_lspoIrradianceEffect == null || _spriteBatch == null || 
                _lspoTarget1 == null || _lspoTarget2 == null || _lspoCachedBlur == null)
                return;
            
            // Quarter-res sizes come from the first irradiance target; all the irradiance targets
            // share them.
            int quarterW = _lspoTarget1.Width;
            int quarterH = _lspoTarget1.Height;
            var qr = new Rectangle(0, 0, quarterW, quarterH);
            var fr = new Rectangle(0, 0, target.Width, target.Height);
            
            // Set effect parameters (needed every frame for composite)
            var matrix1 = Matrix.CreateOrthographicOffCenter(0, quarterW, quarterH, 0, 0, 1);
            // PixelSize stays at the quarter-res texel size even for the full-res Composite pass.
            _lspoIrradianceEffect.Parameters["PixelSize"]?.SetValue(new Vector2(1f / quarterW, 1f / quarterH));
            _lspoIrradianceEffect.Parameters["EffectIntensity"]?.SetValue(LSPOIrrEffectIntensity);
            _lspoIrradianceEffect.Parameters["EffectRadius"]?.SetValue(LSPOIrrEffectRadius);
            _lspoIrradianceEffect.Parameters["EffectSaturation"]?.SetValue(LSPOIrrEffectSaturation);
            _lspoIrradianceEffect.Parameters["Gain"]?.SetValue(LSPOIrrGain);
            _lspoIrradianceEffect.Parameters["Gamma"]?.SetValue(LSPOIrrGamma);
            _lspoIrradianceEffect.Parameters["Contrast"]?.SetValue(LSPOIrrContrast);
            _lspoIrradianceEffect.Parameters["Saturation"]?.SetValue(LSPOIrrSaturation);
            _lspoIrradianceEffect.Parameters["IrradianceIntensity"]?.SetValue(LSPOIrrIrradianceIntensity);
            _lspoIrradianceEffect.Parameters["OcclusionIntensity"]?.SetValue(LSPOIrrOcclusionIntensity);
            _lspoIrradianceEffect.Parameters["OcclusionIrradianceRecovery"]?.SetValue(LSPOIrrOcclusionIrradianceRecovery);
            
            // On the separable path irradiance and blur are recomputed only on even counts, and the
            // composite reuses the cached blur on odd ones. The fallback shows only the cached
            // image, so it recomputes every frame. CreateRenderTargets resets the counter to 0, so
            // the first frame after the targets are recreated always refills the new, empty
            // _lspoCachedBlur before it is sampled.
            bool computeIrradiance = (_lspoFrameCounter % 2 == 0) || !_lspoHasSeparableBlur;
            // Incremented on every call, including calls that only composite. For example, counts
            // 0, 1, 2 mean compute, reuse, compute.
            _lspoFrameCounter++;
            
            // The separable path blurs at quarter res in two one-dimensional passes and then
            // composites at full res.
            if (_lspoHasSeparableBlur)
            {
                if (computeIrradiance)
                {
                    // Pass 1: Extract irradiance source
                    _graphicsDevice.SetRenderTarget(_lspoTarget1);
                    // No custom effect is used here, so this is a plain linear downscale copy of
                    // source into _lspoTarget1.
                    _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
                    _spriteBatch.Draw(source, qr, Color.White);
                    _spriteBatch.End();
                    
                    // Pass 2: Horizontal blur (reads from Target1, writes to Target2)
                    _graphicsDevice.SetRenderTarget(_lspoTarget2);
                    // This projection stays set for the vertical pass that follows, which draws
                    // into a target of the same size.
                    _lspoIrradianceEffect.Parameters["MatrixTransform"]?.SetValue(matrix1);
                    _lspoIrradianceEffect.CurrentTechnique = _lspoIrradianceEffect.Techniques["HorizontalBlur"];
                    _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, _lspoIrradianceEffect);
                    _spriteBatch.Draw(_lspoTarget1, qr, Color.White);
                    _spriteBatch.End();

                    // Pass 3: Vertical blur -> cached blur target
                    _graphicsDevice.SetRenderTarget(_lspoCachedBlur);
                    _lspoIrradianceEffect.CurrentTechnique = _lspoIrradianceEffect.Techniques["VerticalBlur"];
                    _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, _lspoIrradianceEffect);
                    _spriteBatch.Draw(_lspoTarget2, qr, Color.White);
                    _spriteBatch.End();
                }

                // Pass 4: Composite - EVERY frame (full resolution)
                _graphicsDevice.SetRenderTarget(target);
                // Reset on every call, because the blur passes in this method (and on the previous
                // frame) left the quarter-res projection in place.
                var matrix2 = Matrix.CreateOrthographicOffCenter(0, target.Width, target.Height, 0, 0, 1);
                _lspoIrradianceEffect.Parameters["MatrixTransform"]?.SetValue(matrix2);
                // On reuse frames this binds the blur computed on the previous call, which shows
                // the irradiance one frame behind the scene.
                _lspoIrradianceEffect.Parameters["BlurredTexture"]?.SetValue(_lspoCachedBlur);
                _lspoIrradianceEffect.CurrentTechnique = _lspoIrradianceEffect.Techniques["Composite"];
                _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, _lspoIrradianceEffect);
                // source is the main texture and the cached blur is the second input. The output
                // goes to target at full size.
                _spriteBatch.Draw(source, fr, Color.White);
                _spriteBatch.End();
                // Returns early so the fallback code below runs only when the separable techniques
                // are missing.
                return;
            }

            // Fallback path: single irradiance pass into the cached target, then upscale
            if (computeIrradiance)
            {
                // Downscales source to quarter res without an effect, as the separable path does.
                _graphicsDevice.SetRenderTarget(_lspoTarget1);
                _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
                _spriteBatch.Draw(source, qr, Color.White);
                _spriteBatch.End();

                _graphicsDevice.SetRenderTarget(_lspoCachedBlur);
                _lspoIrradianceEffect.Parameters["MatrixTransform"]?.SetValue(matrix1);
                // A single effect pass turns the downscaled image into the irradiance result and
                // writes it straight into the cached target.
                _lspoIrradianceEffect.CurrentTechnique = _lspoIrradianceEffect.Techniques["LSPOIrradiance"];
                _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, _lspoIrradianceEffect);
                _spriteBatch.Draw(_lspoTarget1, qr, Color.White);
                _spriteBatch.End();
            }

            _graphicsDevice.SetRenderTarget(target);
            _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
            // Unlike Composite, this draws only the upscaled quarter-res irradiance image with the
            // default SpriteBatch effect; source itself is not drawn into target.
            _spriteBatch.Draw(_lspoCachedBlur, fr, Color.White);
            _spriteBatch.End();
        }

        /// <summary>
        /// Check if any post-processing effects are enabled.
        /// </summary>
        public bool AnyEffectsEnabled =>
            (AmbientRemoveEnabled && _ambientRemoveEffect != null) ||
            (GaussianBloomEnabled && _gaussianBloomEffect != null) ||
            (LSPOIrradianceEnabled && LSPOIrrEffectEnabled && _lspoIrradianceEffect != null);

        /// <summary>
        /// Check if the GraphicsDevice render target needs to be set (effects are active or the render scale is not 1).
        /// </summary>
        public bool NeedsRenderTarget => _initialized && (AnyEffectsEnabled || Math.Abs(_renderScale - 1f) > 0.001f);

        /// <summary>
        /// Returns true if the post-processing manager has been successfully initialized.
        /// </summary>
        public bool IsInitialized => _initialized;

        /// <summary>
        /// Releases the render targets and SpriteBatch and nulls them so the null guards make every
        /// draw method return early. The effects are left alone because the ContentManager that
        /// loaded them owns them.
        /// </summary>
        public void Dispose()
        {
            _sceneTarget?.Dispose();
            _tempTarget?.Dispose();
            _bloomTarget1?.Dispose();
            _bloomTarget2?.Dispose();
            _lspoTarget1?.Dispose();
            _lspoTarget2?.Dispose();
            _lspoCachedBlur?.Dispose();
            _spriteBatch?.Dispose();
            _sceneTarget = null;
            _tempTarget = null;
            _bloomTarget1 = null;
            _bloomTarget2 = null;
            _lspoTarget1 = null;
            _lspoTarget2 = null;
            _lspoCachedBlur = null;
            _spriteBatch = null;
            // Clearing this also stops a later RenderScale change from rebuilding targets;
            // Initialize must be called again before the manager can draw.
            _initialized = false;
        }
    }
}
