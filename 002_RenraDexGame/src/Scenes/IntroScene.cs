using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Game.Audio;
using RenraDex.Game.UI;
using RenraDex.Game.Updates;

namespace RenraDex.Game.Scenes
{
    /// <summary>
    /// Intro scene that plays the game logo animation before transitioning to login.
    /// This is the FIRST actual game scene - runs before login for flashy presentation.
    /// Supports ESC to skip the intro.
    /// </summary>
    public class IntroScene : Scene
    {
        private AnimatedImagePlayer? _introPlayer;
        private KeyboardState _previousKeyState;
        private MouseState _previousMouseState;
        private bool _isLoaded = false;
        private bool _transitioning = false;

        // Fade in/out effect
        private float _fadeAlpha = 0f; // Start transparent, fade in like other scenes
        private bool _fadingIn = true;   // Start with fade-in
        private bool _fadingOut = false;
        private const float FadeSpeed = 2f;

        // Pre-loaded LoginScene (started loading assets during intro)
        private LoginScene? _preloadedLoginScene;
        private bool _loginSceneReady = false;

        // Pre-decoded frame data from background thread (avoids UI thread image decoding)
        private List<AnimatedImagePlayer.DecodedFrameData>? _predecodedFrames;
        private int _predecodedWidth;
        private int _predecodedHeight;

        // Pre-built Texture2D objects created on background thread (avoids UI thread texture creation)
        private List<(Texture2D tex, double ms)>? _prebuiltIntroFrames;
        private int _prebuiltWidth;
        private int _prebuiltHeight;
        private int _progressiveLoadIndex = 0;
        private bool _progressiveLoadingActive = false;

        // Time budget and texture upload caps per frame
        private const double IntroBudgetMs = 3.0;   // 3ms total for intro loading
        private const int MaxIntroTexturesPerFrame = 1; // Max 1 intro texture/frame

        // Update check/staging state
        private Task<UpdateResult>? _updateCheckTask;
        private Task? _stagingTask;
        /// <summary>
        /// The staging thread writes this through StagingProgressReceiver while the UI thread reads
        /// it. Each report swaps in a whole new reference, and volatile makes the UI thread see the
        /// latest one.
        /// </summary>
        private volatile StagingProgress? _latestStagingProgress;
        private bool _showRestartPrompt;
        private string? _restartError;
        private UpdateManifest? _lastRemoteManifest;
        private readonly UpdateProgressOverlay _progressOverlay = new UpdateProgressOverlay();

        // "Your game files can't be downloaded" screen shown when base content can't be staged
        private bool _showDownloadFailed;
        private string _downloadFailedReason = "";
        
        public IntroScene(Game1 game) : base(game)
        {
        }

        /// <summary>
        /// Set pre-decoded intro frame data from DisclaimerScene (decoded off-thread).
        /// Call before LoadContent() to avoid decoding the logo during Intro.
        /// </summary>
        public void SetPredecodedIntro(List<AnimatedImagePlayer.DecodedFrameData> frames, int width, int height)
        {
            _predecodedFrames = frames;
            _predecodedWidth = width;
            _predecodedHeight = height;
            LogFile.Write($"[IntroScene] Received {frames.Count} pre-decoded intro frames ({width}x{height})");
        }

        /// <summary>
        /// Set a pre-created LoginScene from DisclaimerScene that already has GPU resources loading.
        /// </summary>
        public void SetPreloadedLoginScene(LoginScene loginScene)
        {
            _preloadedLoginScene = loginScene;
            _loginSceneReady = true;
            // A login scene handed over already loaded needs no essential-texture loading, so that
            // step in ProcessProgressiveLoading is skipped.
            _loginEssentialsDone = true;
            LogFile.Write("[IntroScene] Using pre-loaded LoginScene (all assets ready)");
        }
        
        /// <summary>
        /// Set pre-built intro textures from DisclaimerScene (Texture2D objects already on GPU).
        /// </summary>
        public void SetPrebuiltIntro(List<(Texture2D tex, double ms)> frames, int width, int height)
        {
            _prebuiltIntroFrames = frames;
            _prebuiltWidth = width;
            _prebuiltHeight = height;
            LogFile.Write($"[IntroScene] Received {frames.Count} pre-built intro textures ({width}x{height})");
        }
        
        public override void LoadContent()
        {
            base.LoadContent();

            _previousKeyState = Keyboard.GetState();
            _previousMouseState = Mouse.GetState();

            // Start loading LoginScene assets in background (async tasks for CPU work)
            // This runs in parallel with IntroScene playback
            if (_preloadedLoginScene == null)
            {
                _preloadedLoginScene = new LoginScene(Game);
                // Returns before the assets are loaded. The remaining texture work is driven by
                // ProcessAsyncLoadingExternal.
                _preloadedLoginScene.LoadContent(); // Starts async tasks, returns immediately
                _loginSceneReady = true;
                LogFile.Write("[IntroScene] LoginScene preloaded (async tasks started)");
            }
            else
            {
                LogFile.Write("[IntroScene] Using pre-loaded LoginScene from DisclaimerScene");
            }

            // Start update check in background (non-blocking)
            if (!UpdateService.SKIP_UPDATES)
            {
                LogFile.Write("[IntroScene] Starting update check...");
                // Task.Run unwraps the async delegate, so the field holds the check's own task
                // rather than a nested one.
                _updateCheckTask = Task.Run(() => UpdateService.CheckForUpdatesAsync(AppContext.BaseDirectory));
            }
            else
            {
                LogFile.Write("[IntroScene] Updates skipped (SKIP_UPDATES=true)");
            }

            // Start transitioning immediately
            _transitioning = true;
        }
        
        public override void OnEnter()
        {
            BGMSystem.Instance.PlayServerSelectMusic();

            // Reset fade for new entry
            _fadeAlpha = 0f;
            _fadingIn = true;
            _fadingOut = false;
        }
        
        public override void Update(GameTime gameTime)
        {
            var currentKeyState = Keyboard.GetState();
            var currentMouseState = Mouse.GetState();
            float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

            FrameDiagnostics.BeginSection("BGM.Update");
            BGMManager.Instance.Update(deltaTime);
            FrameDiagnostics.EndSection("BGM.Update");

            _pollNowSec = gameTime.TotalGameTime.TotalSeconds;
            PollUpdateSystem();

            // The restart prompt takes all input. The previous key and mouse states are still
            // stored, so the press edge detection works on the next frame.
            if (_showRestartPrompt)
            {
                bool restartClicked = currentMouseState.LeftButton == ButtonState.Pressed
                    && _previousMouseState.LeftButton == ButtonState.Released
                    && UpdateScreen.RestartButtonBounds(Game.GraphicsDevice.Viewport)
                        .Contains(currentMouseState.X, currentMouseState.Y);
                // Input is ignored while the window is unfocused. Both the click and Enter react
                // only on the frame the press begins.
                if (Game.IsActive && (restartClicked ||
                    (currentKeyState.IsKeyDown(Keys.Enter) && !_previousKeyState.IsKeyDown(Keys.Enter))))
                {
                    try
                    {
                        // If this throws, the prompt stays up with an error line and the player
                        // can press again.
                        UpdateApplier.RestartGame();
                    }
                    catch (Exception ex)
                    {
                        LogFile.Error($"[IntroScene] Restart failed: {ex}");
                        _restartError = "Could not restart. Click RESTART to try again.";
                    }
                }

                _previousKeyState = currentKeyState;
                _previousMouseState = currentMouseState;
                return;
            }

            if (_showDownloadFailed)
            {
                // RESTART retries the download (reuses the restart prompt's button layout).
                bool retryClicked = currentMouseState.LeftButton == ButtonState.Pressed
                    && _previousMouseState.LeftButton == ButtonState.Released
                    && UpdateScreen.RestartButtonBounds(Game.GraphicsDevice.Viewport)
                        .Contains(currentMouseState.X, currentMouseState.Y);
                if (Game.IsActive && (retryClicked ||
                    (currentKeyState.IsKeyDown(Keys.Enter) && !_previousKeyState.IsKeyDown(Keys.Enter))))
                {
                    RetryUpdate();
                }
                else if (Game.IsActive &&
                    currentKeyState.IsKeyDown(Keys.Escape) && !_previousKeyState.IsKeyDown(Keys.Escape))
                {
                    // ESC closes the game — there is nothing usable behind this screen.
                    LogFile.Write("[IntroScene] Player exited from the download-failed screen");
                    LogFile.Flush();
                    Game.Exit();
                }

                _previousKeyState = currentKeyState;
                _previousMouseState = currentMouseState;
                return;
            }

            if (_transitioning)
            {
                // Don't hand control to LoginScene while a download or restart prompt is active
                if (_updateCheckTask != null || _stagingTask != null)
                {
                    _fadingOut = false; // Cancel fade-out so the login screen stays hidden
                    _previousKeyState = currentKeyState;
                    _previousMouseState = currentMouseState;
                    return;
                }
                TransitionToLogin();
                return;
            }

            // Check for ESC to skip immediately
            if (currentKeyState.IsKeyDown(Keys.Escape) && !_previousKeyState.IsKeyDown(Keys.Escape))
            {
                LogFile.Write("[IntroScene] ESC pressed - skipping immediately");
                _transitioning = true;
                _previousKeyState = currentKeyState;
                _previousMouseState = currentMouseState;
                return;
            }

            // Check for any key/mouse press (but don't immediately transition)
            bool anyInput = false;
            var pressedKeys = currentKeyState.GetPressedKeys();
            foreach (var key in pressedKeys)
            {
                // Escape is left out because it is handled above as an immediate skip. Only keys
                // newly pressed this frame count.
                if (key != Keys.Escape && !_previousKeyState.IsKeyDown(key))
                {
                    anyInput = true;
                    break;
                }
            }

            if ((currentMouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released) ||
                (currentMouseState.RightButton == ButtonState.Pressed && _previousMouseState.RightButton == ButtonState.Released))
            {
                anyInput = true;
            }

            _previousKeyState = currentKeyState;
            _previousMouseState = currentMouseState;

            // Start fade out when input received (but keep showing intro)
            if (anyInput && _isLoaded && !_fadingOut)
            {
                _fadingOut = true;
                _fadingIn = false;
            }

            // Fade in effect
            if (_fadingIn)
            {
                // FadeSpeed 2 makes a full fade take 0.5 s. At 60 fps that is about 0.033 alpha
                // per frame.
                _fadeAlpha += FadeSpeed * deltaTime;
                if (_fadeAlpha >= 1f)
                {
                    _fadeAlpha = 1f;
                    _fadingIn = false;
                }
            }
            // Fade out effect
            else if (_fadingOut)
            {
                _fadeAlpha -= FadeSpeed * deltaTime;
                if (_fadeAlpha <= 0f)
                {
                    _fadeAlpha = 0f;
                    _transitioning = true;
                    // Returns as soon as alpha reaches zero, so this frame does no loading or
                    // animation work. The transition happens on the next Update.
                    return;
                }
            }

            // Progressive loading: create 1 intro texture + check login completion
            FrameDiagnostics.BeginSection("ProgressiveLoad");
            ProcessProgressiveLoading();
            FrameDiagnostics.EndSection("ProgressiveLoad");

            // Update intro animation (guarded — skip while the device is low on FPS so the
            // animation pauses and resumes instead of fast-forwarding; see LowFpsDetector)
            FrameDiagnostics.BeginSection("IntroAnim.Update");
            // The detector is fed every frame, even while paused, so it can tell when FPS has
            // recovered.
            _fpsDetector.Sample(deltaTime);
            if (!_fpsDetector.IsLowFps)
            {
                _introPlayer?.Update(gameTime);
            }
            FrameDiagnostics.EndSection("IntroAnim.Update");
        }

        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            FrameDiagnostics.BeginSection("Intro.Draw");

            // Draw loading screen after intro fades
            // Guard: do NOT draw login elements while an update dialog is active
            if (_fadingOut && _loginSceneReady && _preloadedLoginScene != null
                && !_showRestartPrompt && !_showDownloadFailed && _updateCheckTask == null && _stagingTask == null)
            {
                _preloadedLoginScene.Draw(gameTime, spriteBatch);
            }
            else
            {
                // Game.Draw normally clears before the scene, but clear here too so nothing
                // from the login scene can ever leak behind a dialog
                Game.GraphicsDevice.Clear(Color.Black);
            }

            var viewport = Game.GraphicsDevice.Viewport;

            // Update check / restart / download-failed screens replace the intro animation.
            // They're drawn whenever the UpdateSystem owns the screen — including the window
            // where the download task has finished but the texture poll hasn't caught the error yet.
            if (_showRestartPrompt || _showDownloadFailed || _updateCheckTask != null || _stagingTask != null)
            {
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
                    null, null, null, null, null);

                if (_showRestartPrompt)
                {
                    UpdateScreen.DrawRestart(spriteBatch, Game.Pixel, Game.CinzelFontSystem, Game.FontSystem,
                        viewport, Mouse.GetState().Position, _restartError);
                }
                else if (_showDownloadFailed)
                {
                    UpdateScreen.DrawDownloadFailed(spriteBatch, Game.Pixel, Game.CinzelFontSystem,
                        viewport, Mouse.GetState().Position, _downloadFailedReason);
                }
                else if (_stagingTask != null && _latestStagingProgress != null)
                {
                    _progressOverlay.Draw(spriteBatch, Game.Pixel, Game,
                        viewport, gameTime.TotalGameTime.TotalSeconds, (float)gameTime.ElapsedGameTime.TotalSeconds);
                }
                else
                {
                    UpdateScreen.DrawStatus(spriteBatch, Game.Pixel, Game.CinzelFontSystem, Game.FontSystem,
                        viewport, "Searching for updates", gameTime.TotalGameTime.TotalSeconds);
                }
                spriteBatch.End();
                FrameDiagnostics.EndSection("Intro.Draw");
                return;
            }

            if (_introPlayer == null || !_isLoaded || _introPlayer.CurrentTexture == null)
            {
                FrameDiagnostics.EndSection("Intro.Draw");
                return;
            }

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
                null, null, null, null, null);

            // Scale to fit screen while maintaining aspect ratio
            float scaleX = (float)viewport.Width / _introPlayer.Width;
            float scaleY = (float)viewport.Height / _introPlayer.Height;
            float scale = Math.Min(scaleX, scaleY);

            int drawWidth = (int)(_introPlayer.Width * scale);
            int drawHeight = (int)(_introPlayer.Height * scale);
            int drawX = (viewport.Width - drawWidth) / 2;
            int drawY = (viewport.Height - drawHeight) / 2;

            // Apply fade effect
            var color = new Color(1f, 1f, 1f, _fadeAlpha);
            spriteBatch.Draw(_introPlayer.CurrentTexture,
                new Rectangle(drawX, drawY, drawWidth, drawHeight),
                color);

            // Draw the skip hint at bottom (once mostly faded in, not while fading out)
            if (_fadeAlpha > 0.5f && !_fadingOut)
            {
                var hintFont = Game.FontSystem.GetFont(14);
                // The pulse swings between 0.2 and 0.6, with a period of about 2.1 s.
                float pulseAlpha = 0.4f + 0.2f * (float)Math.Sin(gameTime.TotalGameTime.TotalSeconds * 3);
                string hint = "Press ESC to skip";
                var hintSize = hintFont.MeasureString(hint);
                hintFont.DrawText(spriteBatch, hint,
                    new System.Numerics.Vector2(viewport.Width - hintSize.X - 20, viewport.Height - 30),
                    (Color.White * pulseAlpha) * _fadeAlpha);
            }

            spriteBatch.End();
            FrameDiagnostics.EndSection("Intro.Draw");
        }

        /// <summary>
        /// Create intro texture + advance login loading each frame.
        /// Intro creates at most 1 texture per frame; login gets what remains of the 3ms budget.
        /// </summary>
        private void ProcessProgressiveLoading()
        {
            var sw = Stopwatch.StartNew();

            // Step 1: Create 1 intro texture per frame
            if (_progressiveLoadingActive && _predecodedFrames != null)
            {
                int texturesThisFrame = 0;
                while (_progressiveLoadIndex < _predecodedFrames.Count)
                {
                    // Stops after one texture or once 3 ms have passed, whichever comes first.
                    if (texturesThisFrame >= MaxIntroTexturesPerFrame)
                        break;
                    if (sw.Elapsed.TotalMilliseconds >= IntroBudgetMs)
                        break;

                    var frameData = _predecodedFrames[_progressiveLoadIndex];
                    try
                    {
                        var tex = new Texture2D(Game.GraphicsDevice, frameData.Width, frameData.Height);
                        tex.SetData(frameData.PixelData);
                        _introPlayer!.AddFrame(tex, frameData.DurationMs);
                    }
                    catch (Exception ex)
                    {
                        LogFile.Error($"[IntroScene] Failed to create intro texture {_progressiveLoadIndex}: {ex.Message}");
                    }
                    // Release pixel data immediately to reduce memory pressure
                    frameData.PixelData = null!;

                    _progressiveLoadIndex++;
                    texturesThisFrame++;
                }

                // First frame ready → start playing
                if (_introPlayer!.FrameCount > 0 && !_introPlayer.IsPlaying && !_introPlayer.IsFinished)
                {
                    _introPlayer.Play(loop: false);
                    LogFile.Write("[IntroScene] Progressive intro playback started");
                }

                // Once every frame is built, the decoded list is dropped and login loading is
                // allowed to run.
                if (_progressiveLoadIndex >= _predecodedFrames.Count)
                {
                    _progressiveLoadingActive = false;
                    _introTexturesDone = true;
                    _predecodedFrames = null;
                    LogFile.Write($"[IntroScene] All intro textures created: {_introPlayer!.FrameCount} frames");
                }

                // 3ms budget: skip login when intro texture creation consumed the budget
                if (sw.Elapsed.TotalMilliseconds >= IntroBudgetMs)
                    return;
            }

            // Step 3: Essential login textures (after intro textures done)
            // Login textures load in the remaining 3ms budget
            if (_introTexturesDone && _preloadedLoginScene != null && !_loginEssentialsDone)
            {
                double remainingMs = IntroBudgetMs - sw.Elapsed.TotalMilliseconds;
                // Login loading runs only when more than 0.5 ms of the 3 ms budget is left.
                if (remainingMs > 0.5)
                {
                    _preloadedLoginScene.ProcessAsyncLoadingExternal(remainingMs);
                    if (_preloadedLoginScene.EssentialTexturesReady)
                    {
                        _loginEssentialsDone = true;
                    }
                }
            }
        }
        
        private bool _introTexturesDone = false;
        private bool _loginEssentialsDone = false;
        
        // Periodic poll trackers
        private double _pollNowSec;

        // FPS detection (pauses updates while the device is rendering at low FPS)
        private LowFpsDetector _fpsDetector = new LowFpsDetector(sampleFrames: 5, fpsThreshold: 28f, sceneName: "Intro");

        /// <summary>
        /// This moves to fade-out only if neither a fade-out nor the transition has already
        /// started. Update then sets _transitioning once alpha reaches zero.
        /// </summary>
        private void OnIntroComplete()
        {
            // Intro finished early (before all textures loaded) — start fade-out
            // Don't set _transitioning yet; wait for texture loading to complete.
            if (!_fadingOut && !_transitioning)
            {
                _fadingOut = true;
                _fadingIn = false;
            }
        }

        private void TransitionToLogin()
        {
            LogFile.Write("[IntroScene] Transitioning to LoginScene");

            // Clean up intro resources first
            _introPlayer?.Dispose();
            _introPlayer = null;

            // Force garbage collection to free memory from loaded animations
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();

            // Use pre-loaded LoginScene if available (it's been loading assets in background)
            if (_preloadedLoginScene != null)
            {
                // Hand the pre-loaded scene over and take it out of preload mode
                var loginScene = _preloadedLoginScene;
                // Ownership passes to the scene manager. Clearing this reference means this scene
                // no longer holds it.
                _preloadedLoginScene = null; // Clear our reference
                // PreloadMode is switched off only at hand-off, so until then the login scene
                // behaves as a preload.
                loginScene.PreloadMode = false;

                Game.SceneManager.ChangeScene(loginScene);
            }
            else
            {
                // Fallback: create fresh LoginScene (shouldn't happen normally)
                Game.SceneManager.ChangeScene(new LoginScene(Game));
            }
        }

        // ------------------------------------------------------------------ //
        // Update check / staging / restart
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Non-blocking poll of the background update tasks. Transitions to login
        /// only when both the check and (if needed) staging are complete.
        /// </summary>
        private void PollUpdateSystem()
        {
            // Check task finished?
            if (_updateCheckTask != null && _updateCheckTask.IsCompleted)
            {
                try
                {
                    // Result rethrows a task fault as an exception, and the catch below turns it
                    // into the download-failed check.
                    var result = _updateCheckTask.Result;
                    LogFile.Write($"[IntroScene] Update check result: {result.Status}");
                    LogFile.Flush();

                    if (result.RemoteManifest != null)
                        _lastRemoteManifest = result.RemoteManifest;

                    switch (result.Status)
                    {
                        case UpdateStatus.UpToDate:
                            break;

                        case UpdateStatus.UpdateAvailable:
                            BGMSystem.Instance.PlayIntroMusic();
                            // Counts files and sections as one total for the progress bar. For
                            // example, 3 files and 2 sections gives 5 items.
                            int totalCount = result.FilesToUpdate.Count + result.SectionsToUpdate.Count;
                            LogFile.Write($"[IntroScene] Update available: {totalCount} item(s), starting staging...");
                            _latestStagingProgress = new StagingProgress { FilesTotal = totalCount, BytesTotal = result.TotalDownloadSize };
                            var progressReceiver = new StagingProgressReceiver(this);
                            _stagingTask = Task.Run(() =>
                                UpdateApplier.StageUpdateAsync(AppContext.BaseDirectory, result,
                                    progressReceiver, CancellationToken.None));
                            break;

                        case UpdateStatus.Error:
                            LogFile.Error($"[IntroScene] Update check returned error: {result.ErrorMessage}");
                            BlockIfContentMissing("The update server could not be reached.");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    LogFile.Error($"[IntroScene] Update check task failed: {ex}");
                    BlockIfContentMissing(UpdateApplier.DescribeFailure(ex));
                }

                // Cleared only after the result has been handled, so each result is processed
                // once. For UpdateAvailable, _stagingTask is already set by this point, so the
                // login gate in Update stays closed without a gap.
                _updateCheckTask = null;
                LogFile.Flush();
            }

            // Poll staging progress (for download progress bar).
            if (_stagingTask != null)
            {
                if (_latestStagingProgress != null)
                {
                    // Reads the volatile field once, so Tick works on a single snapshot even if
                    // another report replaces it mid-call.
                    var sp = _latestStagingProgress;
                    _progressOverlay.Tick(sp, _pollNowSec);
                }

                // Check if staging is done
                if (_stagingTask.IsCompleted)
                {
                    // A cancelled task has no Exception, so ex is null here. DescribeFailure then
                    // receives null, and the log line falls back to the cancellation text.
                    if (_stagingTask.IsFaulted || _stagingTask.IsCanceled)
                    {
                        var ex = _stagingTask.Exception?.GetBaseException();
                        LogFile.Error(ex != null
                            ? $"[IntroScene] Staging failed: {ex.GetType().Name}: {ex.Message}"
                            : "[IntroScene] Staging failed: task was cancelled (see [UpdateApplier] entry above)");

                        _progressOverlay.Reset();

                        // Don't log in offline — show why the game is being blocked instead
                        if (!BlockIfContentMissing(UpdateApplier.DescribeFailure(ex)))
                        {
                            // All left as-is: user can try to play
                            BGMSystem.Instance.PlayServerSelectMusic();
                        }
                    }
                    else
                    {
                        LogFile.Write("[IntroScene] Staging complete — showing restart prompt");
                        // From here on, Update handles only the restart input and never
                        // transitions to login.
                        _showRestartPrompt = true;
                        // Suppress the fade-in/out so our restart screen shows at full brightness
                        _fadingOut = false;
                        _fadingIn = false;
                        _fadeAlpha = 1f;
                    }
                    // Cleared in both the success and failure branches, which is what lets Update
                    // leave the waiting state.
                    _stagingTask = null;
                    LogFile.Flush();
                }
            }
        }

        // ------------------------------------------------------------------ //
        // Download failure / retry handling
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Called when an update task failed. If base game content is still missing after
        /// staging, show the blocking download-failed screen instead of letting the player
        /// log into an empty install.
        /// Returns true if login is now blocked.
        /// </summary>
        private bool BlockIfContentMissing(string reason)
        {
            // With updates skipped, login is never blocked, whatever is on disk.
            if (UpdateService.SKIP_UPDATES)
                return false;

            // Passes the last manifest the server sent, if any, so the check can compare against
            // the remote content list.
            bool missing = UpdateService.IsBaseContentMissing(AppContext.BaseDirectory, _lastRemoteManifest);
            // Missing theme assets also block login.
            bool themeMissing = !missing && Game.Theme == null;
            if (!missing && !themeMissing)
                return false;

            LogFile.Error(
                $"[IntroScene] Required game content is missing; login blocked until the " +
                $"download succeeds ({reason})");
            LogFile.Flush();

            // Setting this flag makes Update handle only retry or exit input until RetryUpdate
            // clears it.
            _downloadFailedReason = reason;
            _showDownloadFailed = true;
            // No music while this screen is shown
            return true;
        }

        /// <summary>
        /// The player asked to try the download again ('Click RESTART' text on the screen).
        /// Re-runs the full check + staging pipeline.
        /// </summary>
        private void RetryUpdate()
        {
            LogFile.Write("[IntroScene] Player requested update retry");
            _showDownloadFailed = false;
            // Dropping the old progress makes Draw show the "Searching for updates" status until a
            // new staging task reports progress.
            _latestStagingProgress = null;

            BGMSystem.Instance.PlayIntroMusic();
            // This is picked up by PollUpdateSystem exactly like the first check, so a retry can
            // again lead to staging, the restart prompt or this screen.
            _updateCheckTask = Task.Run(() => UpdateService.CheckForUpdatesAsync(AppContext.BaseDirectory));
        }

        private sealed class StagingProgressReceiver : IProgress<StagingProgress>
        {
            private IntroScene _scene;
            public StagingProgressReceiver(IntroScene scene) { _scene = scene; }
            public void Report(StagingProgress progress)
            {
                // Runs on whatever thread StageUpdateAsync reports from, not the game thread. Only
                // the reference is assigned here; the UI thread picks it up on its next poll.
                _scene._latestStagingProgress = progress;
            }
        }
        
        public override void Dispose()
        {
            _introPlayer?.Dispose();
            base.Dispose();
        }
    }
}
