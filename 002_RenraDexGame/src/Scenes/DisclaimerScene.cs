/*
 * Runs a preload phase behind a loading screen, then fades in a disclaimer that must be accepted
 * before the intro starts. During loading, each Update advances a LoginScene created in
 * LoadContent and turns any decoded intro frames into textures. Once those steps and a one-time
 * GPU warmup draw, done in Draw, are finished, Update forces a full garbage collection and ends
 * the phase. Accepting, by Enter or by clicking the button, starts a fade-out, after which an
 * IntroScene is built, given the prebuilt or decoded intro frames and the preloaded LoginScene,
 * and swapped in. Update and Draw share the progress flags, so the warmup waits for Update to mark
 * the earlier steps done.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Game.Audio;
using RenraDex.Game.UI;

namespace RenraDex.Game.Scenes;

/// <summary>
/// Disclaimer screen shown before the intro.
/// Displays the disclaimer text and an accept button.
///
/// Preloads the LoginScene while a loading screen is shown, then runs a
/// GPU warmup draw and a GC collection before showing the disclaimer.
/// The preloaded LoginScene is passed through IntroScene for instant transition.
/// </summary>
public class DisclaimerScene : Scene
{
    private const string DisclaimerTitle = "Disclaimer";
    private const string AcceptButtonText = "I Accept";

    /// <summary>
    /// Empty strings act as blank lines: Draw skips them but still advances by their row, which
    /// leaves paragraph gaps.
    /// </summary>
    private static readonly string[] MessageLines =
    [
        "This project is currently a work in progress.",
        "",
        "You may encounter incomplete features, visual glitches,",
        "placeholder content, bugs, and other issues.",
        "",
        "Game systems, balance, and content are subject to change",
        "at any time as development continues.",
        "",
        "This is not a classic Conquer Online experience.",
        "For the classic experience, visit conqueronline.net",
        "",
        "Thank you for playing and helping us improve the game!",
    ];

    private KeyboardState _previousKeyState;
    private MouseState _previousMouseState;
    /// <summary>
    /// Opacity multiplier from 0 to 1 applied to every disclaimer element; at FadeInSpeed a full
    /// fade-in takes 0.5 s, and at FadeOutSpeed a fade-out takes about 0.33 s.
    /// </summary>
    private float _fadeAlpha;
    private bool _accepted;
    private const float FadeInSpeed = 2.0f;
    private const float FadeOutSpeed = 3.0f;

    private Rectangle _acceptButtonRect;

    // Intro preloading
    private Task? _introDecodeTask;
    private List<AnimatedImagePlayer.DecodedFrameData>? _introDecodedFrames;
    private int _introWidth, _introHeight;
    /// <summary>
    /// Volatile, so reads on the game loop see the latest write made from any thread.
    /// </summary>
    private volatile bool _introDecodeComplete;
    private string? _introFilePath;

    // LoginScene preload
    private LoginScene? _preloadedLoginScene;
    private bool _loginPreloadComplete;

    // Intro texture creation
    private List<(Texture2D Texture, double DurationMs)>? _prebuiltIntroFrames;
    /// <summary>
    /// Next decoded frame to upload; DrawLoadingScreen also uses it to show partial texture
    /// progress.
    /// </summary>
    private int _introTextureCreateIndex;
    private bool _introTexturesComplete;

    // GPU shader warmup
    private bool _gpuWarmupDone;

    // GC collection after all preloading
    private bool _gcCollected;
    /// <summary>
    /// Gates the scene: until it is true, Update only preloads, Draw only shows the loading screen,
    /// and Accept ignores input.
    /// </summary>
    private bool _loadingPhaseComplete;

    public DisclaimerScene(Game1 game)
        : base(game)
    {
    }

    public override void LoadContent()
    {
        base.LoadContent();

        _previousKeyState = Keyboard.GetState();
        _previousMouseState = Mouse.GetState();
        _fadeAlpha = 0f;

        // Both intro steps start marked complete, so the loading phase waits only on the login
        // preload and the GPU warmup.
        _introDecodeComplete = true;
        _introTexturesComplete = true;

        // Start LoginScene preloading
        _preloadedLoginScene = new LoginScene(Game);
        // LoadContent runs before PreloadMode is set; after that the scene is advanced from this
        // scene's Update.
        _preloadedLoginScene.LoadContent();
        _preloadedLoginScene.PreloadMode = true;
        LogFile.Write("[DisclaimerScene] LoginScene preload started (PreloadMode=true)");
    }

    public override void OnEnter()
    {
        _fadeAlpha = 0f;
        _accepted = false;
    }

    public override void Update(GameTime gameTime)
    {
        float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
        BGMManager.Instance.Update(deltaTime);

        // === Handle accepted state (transition out) ===
        if (_accepted)
        {
            // Once accepted, only this branch runs, so input handling and preloading stop during
            // the fade-out.
            _fadeAlpha -= FadeOutSpeed * deltaTime;
            if (_fadeAlpha <= 0f)
            {
                _fadeAlpha = 0f;
                var introScene = new IntroScene(Game);

                // Pass prebuilt or decoded intro frames if available
                if (_prebuiltIntroFrames != null && _prebuiltIntroFrames.Count > 0)
                {
                    introScene.SetPrebuiltIntro(_prebuiltIntroFrames, _introWidth, _introHeight);
                    _prebuiltIntroFrames = null;
                }
                else if (_introDecodedFrames != null && _introDecodedFrames.Count > 0)
                {
                    introScene.SetPredecodedIntro(_introDecodedFrames, _introWidth, _introHeight);
                    _introDecodedFrames = null;
                }

                // The preloaded LoginScene passes to the IntroScene, and clearing the field keeps
                // it from being handed on a second time.
                if (_preloadedLoginScene != null)
                {
                    introScene.SetPreloadedLoginScene(_preloadedLoginScene);
                    _preloadedLoginScene = null;
                }
                Game.SceneManager.ChangeScene(introScene);
            }
            return;
        }

        // === Phase 1: Preload assets ===
        if (!_loadingPhaseComplete)
        {
            if (_preloadedLoginScene != null && !_loginPreloadComplete)
            {
                // Called once per frame with an argument of 50 until the login scene reports
                // AllAssetsReady, which sets _loginPreloadComplete.
                _preloadedLoginScene.ProcessAsyncLoadingExternal(50);

                if (_preloadedLoginScene.AllAssetsReady)
                {
                    _loginPreloadComplete = true;
                    LogFile.Write("[DisclaimerScene] All LoginScene assets preloaded");
                }
            }

            if (_preloadedLoginScene != null && !_loginPreloadComplete)
            {
                float lp = _preloadedLoginScene.PreloadProgress;
                // Logs only within the first 20 ms of each second of game time, so at 3012 ms it
                // logs and at 3500 ms it does not, which limits the line to a frame or two per
                // second.
                if (gameTime.TotalGameTime.TotalMilliseconds % 1000 < 20)
                    LogFile.Write($"[DisclaimerScene] Loading progress: login={lp:F2}, introDecoded={_introDecodeComplete}, introTextures={_introTexturesComplete}, gpuWarmup={_gpuWarmupDone}");
            }

            // Create intro textures from decoded frames
            if (_introDecodeComplete && _loginPreloadComplete && !_introTexturesComplete)
            {
                if (_introDecodedFrames != null && _introDecodedFrames.Count > 0)
                {
                    _prebuiltIntroFrames ??= new List<(Texture2D Texture, double DurationMs)>(_introDecodedFrames.Count);

                    while (_introTextureCreateIndex < _introDecodedFrames.Count)
                    {
                        var frame = _introDecodedFrames[_introTextureCreateIndex];
                        var texture = new Texture2D(Game.GraphicsDevice, frame.Width, frame.Height);
                        texture.SetData<Color>(frame.PixelData);
                        _prebuiltIntroFrames.Add((texture, frame.DurationMs));
                        // Releases the frame's pixel array once it is uploaded, so the later
                        // forced collection can reclaim it.
                        frame.PixelData = null;
                        _introTextureCreateIndex++;
                    }

                    LogFile.Write($"[DisclaimerScene] All intro textures created: {_prebuiltIntroFrames.Count} frames");
                }
                // Set even when no decoded frames exist, so an empty or missing decode does not
                // stall the loading phase.
                _introTexturesComplete = true;
            }

            // Needs the warmup flag from Draw, so this runs on an Update that follows the Draw
            // that did the warmup.
            if (_introTexturesComplete && _loginPreloadComplete && _gpuWarmupDone && !_gcCollected)
            {
                _gcCollected = true;
                // Blocking, compacting collection of every generation plus a wait for finalizers,
                // done once before the disclaimer appears; _fadeAlpha is then reset so the fade-in
                // starts from zero.
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                GC.WaitForPendingFinalizers();
                LogFile.Write("[DisclaimerScene] Post-preload GC complete");
                _loadingPhaseComplete = true;
                _fadeAlpha = 0f;
                LogFile.Write("[DisclaimerScene] Loading complete, showing disclaimer");
            }

            return;
        }

        // === Phase 2: Normal disclaimer screen ===

        if (_fadeAlpha < 1f)
        {
            // Linear fade-in clamped at 1; at 60 fps each frame adds about 0.033.
            _fadeAlpha += FadeInSpeed * deltaTime;
            if (_fadeAlpha > 1f)
                _fadeAlpha = 1f;
        }

        var keyState = Keyboard.GetState();
        var mouseState = Mouse.GetState();

        // Accepts only on the frame Enter goes down.
        if (keyState.IsKeyDown(Keys.Enter) && !_previousKeyState.IsKeyDown(Keys.Enter))
            Accept();

        // A click counts on the press edge and is tested against the button rectangle stored by
        // the last Draw.
        if (mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
        {
            if (_acceptButtonRect.Contains(mouseState.X, mouseState.Y))
                Accept();
        }

        _previousKeyState = keyState;
        _previousMouseState = mouseState;
    }

    private void Accept()
    {
        // Repeated presses during the fade-out are ignored, and so is input before loading
        // completes.
        if (_accepted) return;

        if (!_loadingPhaseComplete)
            return;

        _accepted = true;
        LogFile.Write("[DisclaimerScene] Player accepted disclaimer");
    }

    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        Game.GraphicsDevice.Clear(Color.Black);

        // === Loading phase: show progress ===
        if (!_loadingPhaseComplete)
        {
            var viewport = Game.GraphicsDevice.Viewport;
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null);
            DrawLoadingScreen(spriteBatch, viewport);
            spriteBatch.End();

            // Do one-time GPU warmup draw AFTER spriteBatch.End() to avoid nested batch crash
            if (_introTexturesComplete && _loginPreloadComplete && !_gpuWarmupDone && _preloadedLoginScene != null)
            {
                _preloadedLoginScene.WarmupGpuDraw(spriteBatch);
                _gpuWarmupDone = true;
            }
            return;
        }

        // === Normal disclaimer screen ===
        if (_fadeAlpha <= 0f)
            return;

        var vp = Game.GraphicsDevice.Viewport;

        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null);

        float alphaMultiplier = _fadeAlpha;

        // Title
        var titleFont = Game.FontSystem.GetFont(36);
        var titleSize = titleFont.MeasureString(DisclaimerTitle);
        float titleY = vp.Height * 0.15f;
        titleFont.DrawText(spriteBatch, DisclaimerTitle,
            new Vector2((vp.Width - titleSize.X) / 2, titleY),
            new Color(220, 180, 80) * alphaMultiplier);

        // Divider
        int dividerWidth = (int)titleSize.X + 60;
        int dividerX = (vp.Width - dividerWidth) / 2;
        int dividerY = (int)(titleY + titleSize.Y + 14);
        spriteBatch.Draw(Game.Pixel,
            new Rectangle(dividerX, dividerY, dividerWidth, 2),
            new Color(220, 180, 80) * 0.4f * alphaMultiplier);

        // Message lines
        var msgFont = Game.FontSystem.GetFont(22);
        float msgStartY = dividerY + 40;
        float lineSpacing = 36;

        for (int i = 0; i < MessageLines.Length; i++)
        {
            string line = MessageLines[i];
            if (string.IsNullOrEmpty(line))
                continue;

            var size = msgFont.MeasureString(line);
            // Row position comes from the array index, not from the count of drawn lines; with
            // spacing 36, index 2 lands 72 pixels below msgStartY.
            float y = msgStartY + i * lineSpacing;
            // The line naming the external site is tinted blue; every other line is white at 85%
            // opacity.
            var color = line.Contains("conqueronline.net")
                ? new Color(120, 180, 255) * alphaMultiplier
                : Color.White * 0.85f * alphaMultiplier;

            msgFont.DrawText(spriteBatch, line,
                new Vector2((vp.Width - size.X) / 2, y), color);
        }

        // Accept button
        var btnFont = Game.FontSystem.GetFont(24);
        var btnTextSize = btnFont.MeasureString(AcceptButtonText);
        int btnPaddingX = 50;
        int btnPaddingY = 16;
        int btnWidth = (int)btnTextSize.X + btnPaddingX * 2;
        int btnHeight = (int)btnTextSize.Y + btnPaddingY * 2;
        int btnX = (vp.Width - btnWidth) / 2;
        // The button sits 50 pixels below the space reserved for all lines, blank ones included:
        // 12 lines times 36 is 432, plus 50, gives 482 pixels below msgStartY.
        int btnY = (int)(msgStartY + MessageLines.Length * lineSpacing + 50);

        // Stored on each draw for Update's click test; before the first disclaimer draw it is an
        // empty rectangle, so clicks miss.
        _acceptButtonRect = new Rectangle(btnX, btnY, btnWidth, btnHeight);

        var mouseState = Mouse.GetState();
        // Hover highlighting turns off once the disclaimer is accepted.
        bool isHovered = _acceptButtonRect.Contains(mouseState.X, mouseState.Y) && !_accepted;

        Color buttonBgColor = isHovered
            ? new Color(60, 80, 50)
            : new Color(35, 50, 35);
        Color borderColor = isHovered
            ? new Color(120, 200, 100)
            : new Color(80, 140, 70);
        Color textColor = isHovered
            ? new Color(140, 220, 120)
            : new Color(100, 180, 90);

        spriteBatch.Draw(Game.Pixel, _acceptButtonRect, buttonBgColor * 0.9f * alphaMultiplier);
        // Four 1-pixel edges draw the border around the filled rectangle.
        spriteBatch.Draw(Game.Pixel, new Rectangle(btnX, btnY, btnWidth, 1), borderColor * alphaMultiplier);
        spriteBatch.Draw(Game.Pixel, new Rectangle(btnX, btnY + btnHeight - 1, btnWidth, 1), borderColor * alphaMultiplier);
        spriteBatch.Draw(Game.Pixel, new Rectangle(btnX, btnY, 1, btnHeight), borderColor * alphaMultiplier);
        spriteBatch.Draw(Game.Pixel, new Rectangle(btnX + btnWidth - 1, btnY, 1, btnHeight), borderColor * alphaMultiplier);

        btnFont.DrawText(spriteBatch, AcceptButtonText,
            new Vector2(btnX + btnPaddingX, btnY + btnPaddingY),
            textColor * alphaMultiplier);

        // Hint
        var hintFont = Game.FontSystem.GetFont(14);
        string hint = "or press ENTER";
        var hintSize = hintFont.MeasureString(hint);
        hintFont.DrawText(spriteBatch, hint,
            new Vector2((vp.Width - hintSize.X) / 2, btnY + btnHeight + 16),
            Color.White * 0.3f * alphaMultiplier);

        spriteBatch.End();
    }

    /// <summary>Draw a simple loading screen with title and progress bar.</summary>
    private void DrawLoadingScreen(SpriteBatch spriteBatch, Viewport viewport)
    {
        // Calculate total progress (weighted combination)
        float totalProgress = 0f;

        // Login scene preloading (40% weight)
        if (_preloadedLoginScene != null)
            totalProgress += _preloadedLoginScene.PreloadProgress * 0.4f;
        else
            totalProgress += 0.4f; // No login preloader, count as done

        // Intro decode (30% weight)
        if (_introDecodeComplete) totalProgress += 0.3f;

        // Intro textures (25% weight)
        if (_introTexturesComplete)
            totalProgress += 0.25f;
        else if (_introDecodedFrames != null && _introDecodedFrames.Count > 0)
            totalProgress += 0.25f * ((float)_introTextureCreateIndex / _introDecodedFrames.Count);

        // GPU warmup (5% weight)
        if (_gpuWarmupDone) totalProgress += 0.05f;

        // The weights sum to 1.0 (0.4 + 0.3 + 0.25 + 0.05), and the clamp keeps the result within
        // 0..1; login at 0.5 with both intro flags set and no warmup gives 0.2 + 0.3 + 0.25 =
        // 0.75.
        totalProgress = System.Math.Clamp(totalProgress, 0f, 1f);

        var titleFont = Game.CinzelFontSystem.GetFont(32);
        string title = "Forge & Conquer";
        var titleSize = titleFont.MeasureString(title);
        float titleY = viewport.Height * 0.45f;
        titleFont.DrawText(spriteBatch, title,
            new Vector2((viewport.Width - titleSize.X) / 2, titleY),
            new Color(220, 180, 80));

        // Progress bar
        int barWidth = 300;
        int barHeight = 4;
        int barX = (viewport.Width - barWidth) / 2;
        int barY = (int)(titleY + titleSize.Y + 30);

        spriteBatch.Draw(Game.Pixel,
            new Rectangle(barX, barY, barWidth, barHeight),
            new Color(40, 40, 40));

        // Truncates to whole pixels, so 0.75 fills 225 of 300; a width of zero draws no fill.
        int progressWidth = (int)(barWidth * totalProgress);
        if (progressWidth > 0)
        {
            spriteBatch.Draw(Game.Pixel,
                new Rectangle(barX, barY, progressWidth, barHeight),
                new Color(180, 150, 60));
        }

        // Percentage text
        var pctFont = Game.FontSystem.GetFont(14);
        // Truncates instead of rounding, so 0.999 shows as 99%.
        string pctText = $"{(int)(totalProgress * 100)}%";
        var pctSize = pctFont.MeasureString(pctText);
        pctFont.DrawText(spriteBatch, pctText,
            new Vector2((viewport.Width - pctSize.X) / 2, barY + barHeight + 10),
            Color.White * 0.4f);
    }
}
