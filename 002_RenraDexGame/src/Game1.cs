using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Game.Audio;
using RenraDex.Game.Content;
using RenraDex.Game.Rendering;
using RenraDex.Game.Scenes;
using RenraDex.Game.Social;
using RenraDex.Game.UI;

namespace RenraDex.Game;

/// <summary>
/// The MonoGame host: creates the graphics device, loads the settings, content, theme and fonts,
/// and runs the scenes through the SceneManager, starting with the disclaimer.
/// </summary>
public class Game1 : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Height of the client's own title strip at the top of the window. The operating system draws
    /// the window's title bar here, so the client reserves none.
    /// </summary>
    public const int TitleBarHeight = 0;

    private readonly GraphicsDeviceManager _graphics;
    private int _targetFps;
    private KeyboardState _previousKeyState;

    /// <summary>The running game, or null before it is constructed.</summary>
    public static Game1? Instance { get; private set; }

    /// <summary>A 1x1 white texture for drawing rectangles.</summary>
    public Texture2D Pixel { get; private set; } = null!;
    /// <summary>The shared sprite batch the scenes draw with.</summary>
    public SpriteBatch SpriteBatch { get; private set; } = null!;
    /// <summary>The body text font (the theme's body family).</summary>
    public FontSystem FontSystem { get; private set; } = null!;
    /// <summary>The display font for titles (the theme's title family, Cinzel).</summary>
    public FontSystem CinzelFontSystem { get; private set; } = null!;
    /// <summary>The damage-number font, when Content/Fonts holds one; null otherwise.</summary>
    public FontSystem? CalririxFontSystem { get; private set; }
    /// <summary>The UI theme, or null when it could not be loaded.</summary>
    public Theme? Theme { get; private set; }
    /// <summary>The scene stack.</summary>
    public SceneManager SceneManager { get; private set; } = null!;
    /// <summary>The gameplay cursors.</summary>
    public CursorManager? CursorManager { get; private set; }

    /// <summary>The frame cap; 0 runs unlimited.</summary>
    public int TargetFps
    {
        get => _targetFps;
        set
        {
            _targetFps = value;
            IsFixedTimeStep = value > 0;
            if (value > 0) TargetElapsedTime = TimeSpan.FromSeconds(1.0 / value);
        }
    }

    public Game1()
    {
        Instance = this;
        PerformanceSettings.Load();
        _graphics = new GraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = 1280,
            PreferredBackBufferHeight = 720,
            IsFullScreen = PerformanceSettings.Fullscreen,
            SynchronizeWithVerticalRetrace = false,
        };
        Content.RootDirectory = Path.Combine(AppContext.BaseDirectory, "Content");
        IsMouseVisible = true;
        Window.AllowUserResizing = true;
        Window.Title = "Forge Conquer";
        TargetFps = PerformanceSettings.TargetFps;
    }

    /// <summary>Switches between fullscreen and windowed.</summary>
    public void SetFullscreen(bool fullscreen)
    {
        if (_graphics.IsFullScreen == fullscreen) return;
        _graphics.IsFullScreen = fullscreen;
        _graphics.ApplyChanges();
    }

    protected override void LoadContent()
    {
        string contentRoot = Content.RootDirectory;
        GameContentManager.Initialize(contentRoot);
        // ContentFile reads loose files first, then the chunks the content manager loaded.
        RenraDex.Core.Content.ContentFile.Configure(GameContentManager.Provider, contentRoot);
        DiscordPresenceService.Instance.Initialize();
        SoundManager.Instance.Initialize(contentRoot);
        BGMSystem.Instance.Initialize(contentRoot);

        SpriteBatch = new SpriteBatch(GraphicsDevice);
        Pixel = new Texture2D(GraphicsDevice, 1, 1);
        Pixel.SetData(new[] { Color.White });

        try
        {
            Theme = Theme.LoadFromDirectory(GraphicsDevice, Content,
                Path.Combine(contentRoot, "assets", "ui", "theme-default"));
        }
        catch (Exception ex)
        {
            LogFile.Error("[Game1] Theme failed to load: " + ex.Message);
        }
        FontSystem = Theme?.Fonts.BodyFontSystem ?? LoadFont("OpenSans-Regular.ttf") ?? new FontSystem();
        CinzelFontSystem = Theme?.Fonts.TitleFontSystem ?? LoadFont("Cinzel-Bold.otf") ?? LoadFont("Cinzel-Bold.ttf") ?? FontSystem;
        CalririxFontSystem = LoadFont("Calririx.ttf");

        CursorManager = new CursorManager(GraphicsDevice, Window.Handle);
        CursorManager.LoadCursors();

        SceneManager = new SceneManager(this);
        Window.ClientSizeChanged += (_, _) =>
            SceneManager.OnWindowResize(Window.ClientBounds.Width, Window.ClientBounds.Height);
        // Program's preview switches start straight in the local world; otherwise the disclaimer.
        SceneManager.PushScene(IndependentPalaceOptions.Enabled ? WorldScene.CreateIndependentPalaceLocal(this)
            : QualarexLocalPreviewOptions.MaleCompanionsProbe ? WorldScene.CreateMaleCompanionPreview(this)
            : QualarexLocalPreviewOptions.Enabled ? WorldScene.CreateQualarexLocalPreview(this)
            : new DisclaimerScene(this));
        LogFile.Write("[Game1] Content loaded, starting DisclaimerScene");
    }

    private static FontSystem? LoadFont(string fileName)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "Content", "Fonts", fileName);
        if (!File.Exists(path)) return null;
        var system = new FontSystem();
        system.AddFont(File.ReadAllBytes(path));
        return system;
    }

    protected override void Update(GameTime gameTime)
    {
        // Frame diagnostics time each frame from here to the end of Draw, and the scene's part.
        FrameDiagnostics.BeginFrame(IsActive, SceneManager.CurrentScene?.GetType().Name ?? "None");
        FrameDiagnostics.BeginSection("UpdateWall");
        // Shift+F3 shows and hides the frame diagnostics overlay on any scene.
        KeyboardState keyState = Keyboard.GetState();
        if ((keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift)) &&
            keyState.IsKeyDown(Keys.F3) && !_previousKeyState.IsKeyDown(Keys.F3))
        {
            FrameDiagnostics.Enabled = !FrameDiagnostics.Enabled;
            LogFile.Write($"[Game1] Frame diagnostics overlay {(FrameDiagnostics.Enabled ? "ON" : "OFF")} (Shift+F3)");
        }
        _previousKeyState = keyState;
        CursorManager?.Update((float)gameTime.ElapsedGameTime.TotalSeconds);
        DiscordPresenceService.Instance.Update((float)gameTime.ElapsedGameTime.TotalSeconds);
        long sceneStart = System.Diagnostics.Stopwatch.GetTimestamp();
        SceneManager.Update(gameTime);
        FrameDiagnostics.SetUpdateMs(System.Diagnostics.Stopwatch.GetElapsedTime(sceneStart).TotalMilliseconds);
        base.Update(gameTime);
        FrameDiagnostics.EndSection("UpdateWall");
    }

    protected override void Draw(GameTime gameTime)
    {
        FrameDiagnostics.BeginSection("DrawWall");
        GraphicsDevice.Clear(Color.Black);
        long sceneStart = System.Diagnostics.Stopwatch.GetTimestamp();
        SceneManager.Draw(gameTime, SpriteBatch);
        double sceneDrawMs = System.Diagnostics.Stopwatch.GetElapsedTime(sceneStart).TotalMilliseconds;
        FrameDiagnostics.SetDrawMs(sceneDrawMs);
        // The local preview's captures read the back buffer once the world is drawn.
        if (QualarexLocalPreviewOptions.Enabled && SceneManager.CurrentScene is WorldScene world)
            world.CaptureQualarexLocalPreviewFrame(gameTime, sceneDrawMs);
        SceneManager.DrawOverlay(gameTime, SpriteBatch);
        if (FrameDiagnostics.Enabled)
        {
            SpriteBatch.Begin();
            FrameDiagnostics.Draw(SpriteBatch, Pixel, FontSystem);
            SpriteBatch.End();
        }
        base.Draw(gameTime);
        FrameDiagnostics.EndSection("DrawWall");
        FrameDiagnostics.EndFrame(gameTime);
    }

    protected override void UnloadContent()
    {
        DiscordPresenceService.Instance.Dispose();
        SceneManager?.Dispose();
        CursorManager?.Dispose();
        Pixel?.Dispose();
        SpriteBatch?.Dispose();
        base.UnloadContent();
    }
}
