/*
 * Runs the sign-in screen: the form art is generated and the background file read on worker tasks,
 * then uploaded a few milliseconds per frame through ProcessAsyncLoadingExternal, which preloading
 * scenes can also call while PreloadMode keeps Update from reading input. Update polls the
 * keyboard and mouse for the form and starts SignInAsync on a worker task, which signs in on the
 * account server, connects to the forwarded game server and sends MsgLogin. Replies arrive through
 * RoutePacket and PacketRouter into OnLoginResponse and the hero callback; a refusal or a lost
 * connection goes through FailSignIn, and a received hero makes the next Update hand everything to
 * EnterWorld.
 */
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Handlers;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Audio;
using RenraDex.Game.Content;
using RenraDex.Game.Rendering;

namespace RenraDex.Game.Scenes;

/// <summary>
/// The login screen: the username/password form over the login background. Its art is prepared
/// off the game thread and uploaded in bounded steps, so the disclaimer and intro scenes can
/// preload it. A login scene made without a server sends the player to server select first;
/// server select makes the one that connects. Signing in goes account server, Forward, game server
/// and MsgLogin; NEW_ROLE opens character creation, ANSWER_OK and the hero open the world.
/// </summary>
public partial class LoginScene : Scene
{
    /// <summary>
    /// Null when the scene was made without a server; OnEnter then leaves for server select and
    /// Update does nothing but load art.
    /// </summary>
    private readonly string? _serverIp;
    private readonly int _accountPort;

    /// <summary>
    /// Started once by LoadContent; ProcessAsyncLoadingExternal reads its result only after it
    /// completes.
    /// </summary>
    private Task<(Color[] Panel, Color[] Button, Color[] Pressed)>? _artTask;
    private Task<byte[]?>? _backgroundTask;
    private Texture2D? _panel, _button, _pressedButton, _background;
    /// <summary>
    /// Set once the background read has finished, even when it found nothing or decoding failed, so
    /// loading is never left waiting.
    /// </summary>
    private bool _backgroundDone;

    private string _username = "";
    private string _password = "";
    /// <summary>
    /// 0 is the username field, 1 the password field; Tab flips between them.
    /// </summary>
    private int _selectedField;
    private string _status = "";
    private NetworkManager? _network;
    /// <summary>
    /// Non-null while a sign-in is running or has succeeded; it blocks typing and form input until
    /// FailSignIn clears it.
    /// </summary>
    private Task? _connectTask;
    private KeyboardState _previousKeys;
    private MouseState _previousMouse;
    private bool _textInputHooked;
    private PacketRouter? _router;
    /// <summary>
    /// Taken from the forward response and passed to character creation.
    /// </summary>
    private uint _accountId;
    /// <summary>
    /// Set when the game server sends the hero; Update enters the world once both this and the
    /// connection are present.
    /// </summary>
    private MsgHeroInfo? _hero;
    /// <summary>
    /// Curtain textures, made only when handing over to the world or to character creation.
    /// </summary>
    private Texture2D? _barTop, _barBottom;

    /// <summary>A login scene for the server chosen later in server select.</summary>
    public LoginScene(Game1 game) : base(game) { }

    /// <summary>A login scene that signs in on the given account server.</summary>
    public LoginScene(Game1 game, string serverIp, int accountPort) : base(game)
    {
        _serverIp = serverIp;
        _accountPort = accountPort;
    }

    /// <summary>While true the scene is only loading for a later hand-over and takes no input.</summary>
    public bool PreloadMode { get; set; }

    /// <summary>The form textures are on the GPU.</summary>
    public bool EssentialTexturesReady => _panel != null && _button != null && _pressedButton != null;

    /// <summary>Every asset, the background included, is loaded (or known absent).</summary>
    public bool AllAssetsReady => EssentialTexturesReady && _backgroundDone;

    /// <summary>Loading progress from 0 to 1.</summary>
    public float PreloadProgress =>
        ((_artTask?.IsCompleted == true ? 1 : 0) + (EssentialTexturesReady ? 1 : 0) + (_backgroundDone ? 1 : 0)) / 3f;

    public override void LoadContent()
    {
        base.LoadContent();
        // A second LoadContent (a hand-over after a preload) keeps the work already started.
        _artTask ??= Task.Run(() => (LoginFormArt.CreatePanelPixels(),
            LoginFormArt.CreateButtonPixels(false), LoginFormArt.CreateButtonPixels(true)));
        _backgroundTask ??= Task.Run(ReadBackground);
        _previousKeys = Keyboard.GetState();
        _previousMouse = Mouse.GetState();
    }

    /// <summary>
    /// Tries the content store, then a loose file under Content/Interface; a read error is logged
    /// and gives null, which leaves the screen without a background.
    /// </summary>
    private static byte[]? ReadBackground()
    {
        try
        {
            byte[]? bytes = GameContentManager.IsInitialized ? GameContentManager.ReadFile("Interface/LoginDragon.png") : null;
            string path = Path.Combine("Content", "Interface", "LoginDragon.png");
            if (bytes == null && ContentFile.Exists(path))
                bytes = ContentFile.ReadAllBytes(path);
            return bytes;
        }
        catch (Exception ex)
        {
            LogFile.Error("[LoginScene] Failed to read background: " + ex.Message);
            return null;
        }
    }

    /// <summary>Uploads finished art to the GPU, stopping once the budget is spent.</summary>
    public void ProcessAsyncLoadingExternal(double budgetMs)
    {
        var clock = Stopwatch.StartNew();
        // Upload steps resume across calls because each texture is assigned with ??= and skipped
        // once present.
        if (!EssentialTexturesReady && _artTask is { IsCompleted: true })
        {
            var art = _artTask.Result;
            _panel ??= Upload(LoginFormLayout.Width, LoginFormLayout.Height, art.Panel);
            // The budget is checked after the panel, after the two buttons (which upload together)
            // and before the background, so one call can run over it by one step.
            if (clock.Elapsed.TotalMilliseconds >= budgetMs) return;
            _button ??= Upload(LoginFormLayout.ButtonWidth, LoginFormLayout.ButtonHeight, art.Button);
            _pressedButton ??= Upload(LoginFormLayout.ButtonWidth, LoginFormLayout.ButtonHeight, art.Pressed);
        }
        if (clock.Elapsed.TotalMilliseconds >= budgetMs) return;
        if (!_backgroundDone && _backgroundTask is { IsCompleted: true })
        {
            // Marked done before decoding so a failing background is not retried every frame.
            _backgroundDone = true;
            if (_backgroundTask.Result is { } bytes)
            {
                try
                {
                    using var stream = new MemoryStream(bytes);
                    _background = Texture2D.FromStream(Game.GraphicsDevice, stream);
                }
                catch (Exception ex)
                {
                    LogFile.Error("[LoginScene] Failed to create background: " + ex.Message);
                }
            }
        }
    }

    private Texture2D Upload(int width, int height, Color[] pixels)
    {
        var texture = new Texture2D(Game.GraphicsDevice, width, height);
        texture.SetData(pixels);
        return texture;
    }

    /// <summary>Draws the form once off-screen so its first real frame does not stall.</summary>
    public void WarmupGpuDraw(SpriteBatch spriteBatch)
    {
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
        // Each loaded texture is drawn at a 1x1 rectangle at (-4,-4), outside the viewport.
        foreach (var texture in new[] { _panel, _button, _pressedButton, _background })
            if (texture != null) spriteBatch.Draw(texture, new Rectangle(-4, -4, 1, 1), Color.White);
        spriteBatch.End();
    }

    public override void OnEnter()
    {
        // A preloading scene neither plays music nor hooks text input.
        if (PreloadMode) return;
        if (_serverIp == null)
        {
            // No server chosen yet: the player picks one first.
            LogFile.Write("[LoginScene] No server chosen, going to ServerSelectScene");
            Game.SceneManager.ChangeScene(new ServerSelectScene(Game));
            return;
        }
        BGMSystem.Instance.PlayLoginMusic();
        // Typed characters come from the window's TextInput event, while Backspace, Tab and Enter
        // are read by key polling in Update.
        Game.Window.TextInput += OnTextInput;
        _textInputHooked = true;
    }

    public override void OnExit()
    {
        // Unhooks only when hooked, so OnExit followed by Dispose, which calls it again, removes
        // the handler once.
        if (_textInputHooked) Game.Window.TextInput -= OnTextInput;
        _textInputHooked = false;
    }

    private void OnTextInput(object? sender, TextInputEventArgs e)
    {
        // Control characters such as backspace are left to Update; both fields stop at 16
        // characters.
        if (_connectTask != null || char.IsControl(e.Character)) return;
        if (_selectedField == 0 && _username.Length < 16) _username += e.Character;
        else if (_selectedField == 1 && _password.Length < 16) _password += e.Character;
    }

    public override void Update(GameTime gameTime)
    {
        // Runs every frame, in preload mode too, with a 4 ms upload budget.
        ProcessAsyncLoadingExternal(4);
        if (PreloadMode || _serverIp == null) return;
        BGMManager.Instance.Update((float)gameTime.ElapsedGameTime.TotalSeconds);
        // Checked before packets are processed, so the hero received in the previous frame's
        // packets hands over here.
        if (_hero != null && _network != null)
        {
            EnterWorld();
            return;
        }
        // A dropped connection during sign-in resets the form with a message.
        if (_network is { IsConnected: false })
            FailSignIn("The game server closed the connection.");
        _network?.ProcessPackets();

        var keys = Keyboard.GetState();
        var mouse = Mouse.GetState();
        // A key counts only on the frame it goes down, by comparing with last frame's state.
        bool Pressed(Keys key) => keys.IsKeyDown(key) && !_previousKeys.IsKeyDown(key);
        bool clicked = mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released;
        var layout = new LoginFormLayout(Game.GraphicsDevice.Viewport.Width, Game.GraphicsDevice.Viewport.Height);

        // Form input is ignored while signing in and while the window is not focused.
        if (_connectTask == null && Game.IsActive)
        {
            if (Pressed(Keys.Tab)) _selectedField = 1 - _selectedField;
            if (Pressed(Keys.Back))
            {
                if (_selectedField == 0 && _username.Length > 0) _username = _username[..^1];
                else if (_selectedField == 1 && _password.Length > 0) _password = _password[..^1];
            }
            if (clicked && layout.Username.Contains(mouse.Position)) _selectedField = 0;
            if (clicked && layout.Password.Contains(mouse.Position)) _selectedField = 1;
            if (Pressed(Keys.Enter) || (clicked && layout.Button.Contains(mouse.Position)))
                Connect();
            if (Pressed(Keys.Escape))
                Game.SceneManager.ChangeScene(new ServerSelectScene(Game));
        }
        // Saved every frame, even while input is ignored, so a key held during sign-in does not
        // fire as new when input returns.
        _previousKeys = keys;
        _previousMouse = mouse;
    }

    private void Connect()
    {
        // Empty fields only show a message; no connection is attempted.
        if (_username.Length == 0 || _password.Length == 0)
        {
            _status = "Enter your username and password.";
            return;
        }
        _status = "";
        // Runs on a worker task so the connection does not block the frame; _connectTask stays set
        // until FailSignIn clears it.
        _connectTask = Task.Run(() => SignInAsync(_username, _password));
    }

    /// <summary>
    /// The account server checks the password and forwards to the game server; after the key
    /// exchange MsgLogin carries the forwarded key. A refusal shows the Forward's message.
    /// </summary>
    private async Task SignInAsync(string username, string password)
    {
        LogFile.Write($"[LoginScene] Signing in on account server {_serverIp}:{_accountPort}");
        using var account = new AccountServerClient(_serverIp!, _accountPort);
        // A refused or failed login shows the forward response's message when there is one, else a
        // fixed text.
        if (!await account.LoginAsync(username, password, "PrivoNex"))
        {
            FailSignIn(account.ForwardResponse?.GetErrorMessage() ?? "Could not reach the account server.");
            return;
        }
        var forward = account.ForwardResponse!;
        // The credentials and forwarded port are stored for the reconnection logic.
        ReconnectionState.StoreCredentials(username, password, _serverIp!, _accountPort, forward.Port, "");
        _accountId = forward.StateOrType;

        var network = new NetworkManager();
        var client = new GameClient();
        _router = new PacketRouter(client);
        client.OnLoginResponse += OnLoginResponse;
        // The packets after the hero wait in the queue for the world scene.
        client.OnHeroInfo += hero => { _hero = hero; network.DeferRemainingPackets(); };
        network.OnPacketReceived += RoutePacket;
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on whatever
        // thread raises the handshake or disconnect event.
        var handshake = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        network.OnHandshakeComplete += () => handshake.TrySetResult(true);
        network.OnDisconnected += () => handshake.TrySetResult(false);
        bool connected;
        try
        {
            LogFile.Write($"[LoginScene] Forwarded to game server {forward.IP}:{forward.Port}");
            await network.ConnectAsync(forward.IP, forward.Port);
            // A handshake not finished in 10 seconds makes WaitAsync throw a TimeoutException,
            // which the catch turns into a failed connection like a disconnect does.
            connected = await handshake.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (Exception ex)
        {
            LogFile.Error("[LoginScene] Game server unreachable: " + ex.Message);
            connected = false;
        }
        if (!connected)
        {
            network.Dispose();
            FailSignIn("Could not reach the game server.");
            return;
        }
        // MsgLogin carries the identifier and value from the forward response.
        network.SendRaw(new MsgLogin { Key = forward.Identifier, AccountHash = forward.StateOrType }.ToBytes());
        // Published only after MsgLogin is sent, so Update's connection checks and packet
        // processing start from here.
        _network = network;
    }

    private void RoutePacket(PacketReader reader) => _router?.Route((GamePackets)reader.PacketType, reader.Buffer);

    private void OnLoginResponse(bool success, string message)
    {
        if (!success)
        {
            FailSignIn(message);
            return;
        }
        // Other successful replies do nothing here; world entry waits for the hero instead.
        if (message != "NEW_ROLE" || _network == null) return;
        LogFile.Write("[LoginScene] New account: character creation");
        _barTop ??= CreateBar(false);
        _barBottom ??= CreateBar(true);
        // NEW_ROLE sends the connection and the curtain bars on to character creation, which
        // receives the account id.
        Game.SceneManager.PushScene(new NewBornVideoScene(Game, _network, _barTop, _barBottom, _accountId));
    }

    /// <summary>Shows the refusal on the form and lets the player try again.</summary>
    private void FailSignIn(string message)
    {
        LogFile.Write("[LoginScene] Sign-in failed: " + message);
        _status = message;
        // Disposes and drops the connection, clears any hero and clears _connectTask so the form
        // accepts input again.
        _network?.Dispose();
        _network = null;
        _hero = null;
        _connectTask = null;
    }

    /// <summary>
    /// The curtain art is generated on the calling thread and uploaded straight away.
    /// </summary>
    private Texture2D CreateBar(bool bottom) =>
        Upload(LoginCurtainArt.StripWidth, LoginCurtainArt.Height, LoginCurtainArt.CreatePixels(bottom));

    /// <summary>Hands the connection, the hero and the curtain textures to the world scene (LoginScene.World.cs).</summary>
    partial void EnterWorld();

    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        var viewport = Game.GraphicsDevice.Viewport;
        Game.GraphicsDevice.Clear(new Color(10, 10, 18));
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.LinearClamp, null, null);
        if (_background != null)
        {
            // Cover scaling: the larger ratio fills the screen and the image is centred and
            // cropped. A 1280x960 background on 1920x1080 scales by 1.5 to 1920x1440 and starts
            // 180 pixels above the top.
            float scale = Math.Max(viewport.Width / (float)_background.Width, viewport.Height / (float)_background.Height);
            var size = new Vector2(_background.Width, _background.Height) * scale;
            spriteBatch.Draw(_background, new Rectangle((int)((viewport.Width - size.X) / 2),
                (int)((viewport.Height - size.Y) / 2), (int)size.X, (int)size.Y), Color.White);
        }
        var layout = new LoginFormLayout(viewport.Width, viewport.Height);
        var mouse = Mouse.GetState();
        // Connecting takes priority; otherwise the button shows pressed or hovered only while the
        // pointer is over it.
        var state = _connectTask != null ? LoginButtonVisualState.Connecting
            : layout.Button.Contains(mouse.Position)
                ? mouse.LeftButton == ButtonState.Pressed ? LoginButtonVisualState.Pressed : LoginButtonVisualState.Hover
                : LoginButtonVisualState.Normal;
        bool capsLock = Keyboard.GetState().CapsLock;
        LoginFormRenderer.Draw(spriteBatch, Game.Pixel, _panel, _button, _pressedButton, null,
            Game.CinzelFontSystem, Game.FontSystem, layout, _username, _password, _selectedField, state,
            capsLock, gameTime.TotalGameTime.TotalSeconds);
        if (_status.Length > 0)
        {
            var font = Game.FontSystem.GetFont(18);
            var size = font.MeasureString(_status);
            // The status message is centred 16 pixels below the panel.
            font.DrawText(spriteBatch, _status, new Vector2((viewport.Width - size.X) / 2, layout.Panel.Bottom + 16),
                new Color(255, 100, 100));
        }
        spriteBatch.End();
    }

    public override void Dispose()
    {
        OnExit();
        _network?.Dispose();
        _panel?.Dispose();
        _button?.Dispose();
        _pressedButton?.Dispose();
        _background?.Dispose();
        // The curtain bars are disposed here only while this scene still owns them; EnterWorld
        // nulls these fields after handing them on.
        _barTop?.Dispose();
        _barBottom?.Dispose();
        base.Dispose();
    }
}
