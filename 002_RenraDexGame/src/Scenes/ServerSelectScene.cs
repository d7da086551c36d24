/*
 * Shows a list of game servers fetched in the background and lets the player pick one by keyboard
 * or mouse, then hands off to a LoginScene built for that server's IP and account port.
 * FetchServers runs on a worker task and moves _state from Loading to Ready or Error, and Update
 * and Draw read that state each frame to decide which input to accept and what to render. A
 * background image is read as bytes off the game thread and turned into a texture inside Update.
 * Input is edge-triggered by comparing this frame's keyboard and mouse state with the copies saved
 * at the end of the previous Update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Network.Connection;
using RenraDex.Game.Audio;
using RenraDex.Game.Content;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.Scenes;

public class ServerSelectScene : Scene
{
    private enum State { Loading, Ready, Error, Selected }

    /// <summary>
    /// Starts in Loading so the first frames show the fetching message until the worker task
    /// finishes.
    /// </summary>
    private State _state = State.Loading;
    private List<ServerEntry> _servers = new();
    /// <summary>
    /// -1 means nothing is selected; a successful fetch resets it to 0.
    /// </summary>
    private int _selectedIndex = -1;
    private string _errorMessage = "";

    private KeyboardState _previousKeyState;
    private MouseState _previousMouseState;
    private Task? _fetchTask;
    private float _pulseTime;
    /// <summary>
    /// Seconds left before another refresh is allowed; the refresh key and the Refresh button share
    /// it.
    /// </summary>
    private float _refreshCooldown;
    private LoginScene? _preloadedLoginScene;
    private bool _transitioning;
    private bool _active;

    /// <summary>
    /// Row and header geometry is shared by Draw and HandleMouseClick, so a change here moves both
    /// the drawn rows and their click areas.
    /// </summary>
    private const int RowHeight = 56;
    private const int HeaderHeight = 64;
    private const int ListTopMargin = 160;
    private const int ListSidePadding = 120;
    private const int ButtonWidth = 200;
    private const int ButtonHeight = 48;

    private Texture2D? _dragonTexture;
    /// <summary>
    /// Holds image bytes read by the loader task until Update turns them into _dragonTexture; it is
    /// set back to null once that has been tried.
    /// </summary>
    private byte[]? _dragonBytes;

    public ServerSelectScene(Game1 game) : base(game) { }

    /// <summary>
    /// Update skips music updates and all input until this has run.
    /// </summary>
    public override void OnEnter()
    {
        _active = true;
        BGMSystem.Instance.PlayServerSelectMusic();
    }

    public override void LoadContent()
    {
        base.LoadContent();
        // Seeding the previous input states here means a key or button already held when the scene
        // loads is not seen as a new press on the first frame.
        _previousKeyState = Keyboard.GetState();
        _previousMouseState = Mouse.GetState();
        FetchServers();

        // Starts the image load only when there is neither a texture nor pending bytes.
        if (_dragonTexture == null && _dragonBytes == null)
        {
            Task.Run(() =>
            {
                try
                {
                    if (GameContentManager.IsInitialized)
                        _dragonBytes = GameContentManager.ReadFile("Interface/LoginDragon.png");
                    // Falls back to the Content folder on disk when the content manager is not
                    // initialized or returned nothing.
                    if (_dragonBytes == null)
                    {
                        string path = Path.Combine("Content", "Interface", "LoginDragon.png");
                        if (ContentFile.Exists(path))
                            _dragonBytes = ContentFile.ReadAllBytes(path);
                    }
                }
                catch (Exception ex)
                {
                    LogFile.Error("[ServerSelectScene] Failed to load dragon: " + ex.Message);
                }
            });
        }
    }

    /// <summary>
    /// Sets Loading at once, so Draw hides the old list while the new fetch runs; _servers is only
    /// replaced when the task finishes.
    /// </summary>
    private void FetchServers()
    {
        _state = State.Loading;
        _fetchTask = Task.Run(async () =>
        {
            try
            {
                var entries = await ServerListFetcher.FetchAsync(null);
                _servers = entries;
                if (entries.Count == 0)
                {
                    _errorMessage = "No servers available";
                    _state = State.Error;
                }
                else
                {
                    // Any non-empty result puts the first server in focus, whatever was selected
                    // before the refresh.
                    _selectedIndex = 0;
                    _state = State.Ready;
                }
            }
            catch (Exception ex)
            {
                // As with an empty result, the old list goes, so Draw shows the error.
                _servers = new();
                _errorMessage = $"Failed to fetch servers: {ex.Message}";
                _state = State.Error;
                LogFile.Error($"[ServerSelectScene] {_errorMessage}");
            }
        });
    }

    public override void Update(GameTime gameTime)
    {
        // Frame time in seconds, used by the pulse animation and the refresh cooldown.
        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

        if (_active)
            BGMManager.Instance.Update(dt);

        _pulseTime += dt;
        if (_refreshCooldown > 0f)
            _refreshCooldown -= dt;

        // The texture is made here, on the thread that runs Update, from bytes the loader task
        // left behind; the first frame where bytes exist picks them up.
        if (_dragonTexture == null && _dragonBytes != null)
        {
            try
            {
                using (var ms = new MemoryStream(_dragonBytes))
                {
                    _dragonTexture = Texture2D.FromStream(Game.GraphicsDevice, ms);
                    _dragonBytes = null;
                }
            }
            catch (Exception ex)
            {
                LogFile.Error("[ServerSelectScene] Failed to create dragon texture: " + ex.Message);
                // Clearing the bytes after a failure stops the decode from being retried on every
                // frame.
                _dragonBytes = null;
            }
        }

        // The pulse, cooldown and texture work above still run while transitioning or inactive,
        // but input is ignored and the saved input states stay as they were.
        if (_transitioning || !_active) return;

        KeyboardState ks = Keyboard.GetState();
        MouseState ms2 = Mouse.GetState();

        // In Loading no key is handled, so Escape and refresh only work once a fetch has finished.
        if (_state == State.Ready || _state == State.Error)
        {
            // Navigation, Enter and mouse clicks need a non-empty Ready list; in Error only the
            // keyboard refresh and Escape remain.
            if (_state == State.Ready && _servers.Count > 0)
            {
                if (IsKeyPressed(Keys.Up, ks) && _selectedIndex > 0)
                    _selectedIndex--;
                if (IsKeyPressed(Keys.Down, ks) && _selectedIndex < _servers.Count - 1)
                    _selectedIndex++;
                if (IsKeyPressed(Keys.Enter, ks) && _selectedIndex >= 0)
                    ConnectToSelected();

                HandleMouseClick(ms2);
            }

            // Refresh fires on Shift+F5 or on a plain R press; either way the 2-second cooldown
            // must have run out.
            if ((IsKeyPressed(Keys.F5, ks) && (ks.IsKeyDown(Keys.LeftShift) || ks.IsKeyDown(Keys.RightShift))) ||
                IsKeyPressed(Keys.R, ks))
            {
                if (_refreshCooldown <= 0f)
                {
                    _refreshCooldown = 2f;
                    FetchServers();
                }
            }

            if (IsKeyPressed(Keys.Escape, ks))
                Game.Exit();
        }

        // Stored last so that IsKeyPressed and HandleMouseClick compare against the previous
        // frame.
        _previousKeyState = ks;
        _previousMouseState = ms2;
    }

    private void HandleMouseClick(MouseState mouseState)
    {
        // Acts only on the frame the left button goes down, not while it is held.
        if (mouseState.LeftButton != ButtonState.Pressed || _previousMouseState.LeftButton == ButtonState.Pressed)
            return;

        var vp = Game.GraphicsDevice.Viewport;
        int listX = ListSidePadding;
        int listW = vp.Width - ListSidePadding * 2;
        int mx = mouseState.X;
        int my = mouseState.Y;

        // Hit-tests the same rows Draw paints: row i starts at y = 160 + 64 + i * 56, so row 2
        // covers y 336 to 391.
        for (int i = 0; i < _servers.Count; i++)
        {
            int ry = ListTopMargin + HeaderHeight + i * RowHeight;
            var rect = new Rectangle(listX, ry, listW, RowHeight);
            if (rect.Contains(mx, my))
            {
                // The first click on a row selects it and a second click on the selected row
                // connects.
                if (_selectedIndex == i)
                    ConnectToSelected();
                else
                    _selectedIndex = i;
                return;
            }
        }

        // The Connect button sits 20 px right of centre; with a 1280-wide viewport it spans x 660
        // to 859.
        int btnX = vp.Width / 2 + 20;
        int btnY = vp.Height - 80;
        var connectRect = new Rectangle(btnX, btnY, ButtonWidth, ButtonHeight);
        if (connectRect.Contains(mx, my) && _selectedIndex >= 0)
        {
            ConnectToSelected();
            return;
        }

        // The Refresh button mirrors it 20 px left of centre; at 1280 wide it spans x 420 to 619.
        int backBtnX = vp.Width / 2 - ButtonWidth - 20;
        var refreshRect = new Rectangle(backBtnX, btnY, ButtonWidth, ButtonHeight);
        if (refreshRect.Contains(mx, my) && _refreshCooldown <= 0f)
        {
            _refreshCooldown = 2f;
            FetchServers();
        }
    }

    private void ConnectToSelected()
    {
        // Returns without change when the index lies outside the current list.
        if (_selectedIndex < 0 || _selectedIndex >= _servers.Count) return;
        var server = _servers[_selectedIndex];

        // Setting this first stops Update from handling further input on this scene.
        _transitioning = true;
        LogFile.Write($"[ServerSelectScene] Connecting to {server.Name} at {server.ServerIp}:{server.AccountServerPort}");

        _preloadedLoginScene = new LoginScene(Game, server.ServerIp, server.AccountServerPort);
        // The login scene's content is loaded before the scene change is requested.
        _preloadedLoginScene.LoadContent();
        Game.SceneManager.ChangeScene(_preloadedLoginScene);
    }

    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        Game.GraphicsDevice.Clear(new Color(10, 10, 18));
        var vp = Game.GraphicsDevice.Viewport;
        var pixel = Game.Pixel;

        if (_dragonTexture != null)
        {
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            // Centres the image and then dims it with a 55% black overlay so the text above stays
            // readable.
            int dx = vp.Width / 2 - _dragonTexture.Width / 2;
            int dy = vp.Height / 2 - _dragonTexture.Height / 2;
            spriteBatch.Draw(_dragonTexture, new Vector2(dx, dy), Color.White);
            spriteBatch.Draw(pixel, new Rectangle(0, 0, vp.Width, vp.Height), Color.Black * 0.55f);
            spriteBatch.End();
        }

        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

        var titleFont = Game.CinzelFontSystem.GetFont(38);
        var headerFont = Game.CinzelFontSystem.GetFont(20);
        var font = Game.FontSystem.GetFont(22);
        var smallFont = Game.FontSystem.GetFont(18);
        var labelFont = Game.FontSystem.GetFont(20);

        string title = "Select Server";
        var titleSize = titleFont.MeasureString(title);
        titleFont.DrawText(spriteBatch, title, new System.Numerics.Vector2((vp.Width - titleSize.X) / 2, 40), new Color(220, 190, 130));

        string subtitle = "Your character data is shared across all servers";
        var subSize = labelFont.MeasureString(subtitle);
        labelFont.DrawText(spriteBatch, subtitle, new System.Numerics.Vector2((vp.Width - subSize.X) / 2, 90), new Color(220, 190, 130) * 0.7f);

        int listX = ListSidePadding;
        int listY = ListTopMargin + HeaderHeight;
        int listW = vp.Width - ListSidePadding * 2;

        if (_state == State.Loading)
        {
            // Gives 1 to 4 dots, cycling every 4/3 seconds; at _pulseTime 0.5 the count is 1 % 4 +
            // 1 = 2, at 1.0 it is 4.
            string dots = new string('.', (int)(_pulseTime * 3) % 4 + 1);
            string msg = $"Fetching servers{dots}";
            var size = labelFont.MeasureString(msg);
            labelFont.DrawText(spriteBatch, msg, new System.Numerics.Vector2((vp.Width - size.X) / 2, vp.Height / 2), Color.White * 0.7f);
        }
        else if (_state == State.Error && _servers.Count == 0)
        {
            var size = labelFont.MeasureString(_errorMessage);
            labelFont.DrawText(spriteBatch, _errorMessage, new System.Numerics.Vector2((vp.Width - size.X) / 2, vp.Height / 2), new Color(255, 100, 100));

            string hint = "Press Shift+F5 to retry";
            var hintSize = smallFont.MeasureString(hint);
            smallFont.DrawText(spriteBatch, hint, new System.Numerics.Vector2((vp.Width - hintSize.X) / 2, vp.Height / 2 + 40), Color.Gray);
        }
        else if (_state == State.Ready)
        {
            spriteBatch.Draw(pixel, new Rectangle(listX, ListTopMargin, listW, HeaderHeight), new Color(30, 30, 50));

            int colName = listX + 20;
            // Columns sit at fixed fractions of the list width; with listW 1040 the region column
            // starts at x 120 + 520 = 640.
            int colRegion = listX + (int)(listW * 0.50f);
            int colStatus = listX + (int)(listW * 0.68f);
            int colPing = listX + (int)(listW * 0.85f);
            int headerY = ListTopMargin + 22;
            headerFont.DrawText(spriteBatch, "SERVER", new System.Numerics.Vector2(colName, headerY),
                new Color(180, 160, 120));
            headerFont.DrawText(spriteBatch, "REGION", new System.Numerics.Vector2(colRegion, headerY),
                new Color(180, 160, 120));
            headerFont.DrawText(spriteBatch, "PLAYERS", new System.Numerics.Vector2(colStatus, headerY),
                new Color(180, 160, 120));
            headerFont.DrawText(spriteBatch, "PING", new System.Numerics.Vector2(colPing, headerY),
                new Color(180, 160, 120));

            spriteBatch.Draw(pixel, new Rectangle(listX, ListTopMargin + HeaderHeight - 1, listW, 1), new Color(80, 70, 50));

            for (int i = 0; i < _servers.Count; i++)
            {
                var server = _servers[i];
                int ry = listY + i * RowHeight;
                bool isSelected = (i == _selectedIndex);

                // The selected row gets a warm fill and every other row alternates between two
                // dark shades.
                Color bg = isSelected
                    ? new Color(50, 45, 30, 200)
                    : (i % 2 == 0 ? new Color(18, 18, 28, 200) : new Color(22, 22, 34, 200));
                spriteBatch.Draw(pixel, new Rectangle(listX, ry, listW, RowHeight), bg);

                if (isSelected)
                {
                    // Glow alpha swings between 0.15 and 0.45, one cycle about every 2.1 seconds.
                    float glow = 0.3f + 0.15f * MathF.Sin(_pulseTime * 3f);
                    spriteBatch.Draw(pixel, new Rectangle(listX, ry, listW, RowHeight), new Color(255, 200, 100) * glow);
                    spriteBatch.Draw(pixel, new Rectangle(listX, ry, 4, RowHeight), new Color(255, 200, 100));
                }

                // 17 px down from the top of the 56 px row places the text roughly in the middle.
                int textY = ry + 17;

                var nameColor = isSelected ? new Color(255, 230, 170) : Color.White;
                font.DrawText(spriteBatch, server.Name, new System.Numerics.Vector2(colName, textY), nameColor);
                font.DrawText(spriteBatch, server.Region, new System.Numerics.Vector2(colRegion, textY), Color.LightGray);

                string statusText = $"{server.PlayerCount}/{server.MaxPlayers}";
                // Red when full, amber above 80% of capacity, green otherwise; with MaxPlayers
                // 100, 80 players is green, 81 amber, 100 red.
                var statusColor = server.PlayerCount >= server.MaxPlayers ? new Color(255, 100, 100) :
                    (server.PlayerCount > server.MaxPlayers * 0.8f ? new Color(255, 200, 100) : new Color(100, 220, 100));
                font.DrawText(spriteBatch, statusText, new System.Numerics.Vector2(colStatus, textY), statusColor);

                string pingText;
                Color pingColor;
                // A negative ping is shown as "..." in grey; from 0 to 79 ms is green, 80 to 149
                // ms amber, and 150 ms or more red.
                if (server.PingMs < 0)
                {
                    pingText = "...";
                    pingColor = Color.Gray;
                }
                else if (server.PingMs < 80)
                {
                    pingText = $"{server.PingMs} ms";
                    pingColor = new Color(80, 220, 80);
                }
                else if (server.PingMs < 150)
                {
                    pingText = $"{server.PingMs} ms";
                    pingColor = new Color(255, 200, 100);
                }
                else
                {
                    pingText = $"{server.PingMs} ms";
                    pingColor = new Color(255, 100, 100);
                }
                font.DrawText(spriteBatch, pingText, new System.Numerics.Vector2(colPing, textY), pingColor);
            }

            // Closing line under the last row, at the same y where the next row would start.
            int bottomY = listY + _servers.Count * RowHeight;
            spriteBatch.Draw(pixel, new Rectangle(listX, bottomY, listW, 1), new Color(80, 70, 50));
        }

        // Button positions must match the click rectangles in HandleMouseClick.
        int btnY2 = vp.Height - 80;
        DrawButton(spriteBatch, pixel, smallFont, vp.Width / 2 - ButtonWidth - 20, btnY2, ButtonWidth, ButtonHeight,
            "Refresh (Shift+F5)", _refreshCooldown > 0f);

        // Connect is shown enabled and highlighted only in Ready with a selection.
        bool canConnect = _selectedIndex >= 0 && _state == State.Ready;
        DrawButton(spriteBatch, pixel, smallFont, vp.Width / 2 + 20, btnY2, ButtonWidth, ButtonHeight,
            "Connect", !canConnect, primary: canConnect);

        string controls = "Arrow keys to navigate | Enter to connect | Shift+F5 to refresh | ESC to exit";
        var controlsSize = smallFont.MeasureString(controls);
        smallFont.DrawText(spriteBatch, controls,
            new System.Numerics.Vector2((vp.Width - controlsSize.X) / 2, vp.Height - 28), Color.Gray * 0.6f);

        spriteBatch.End();
    }

    private void DrawButton(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font,
        int x, int y, int w, int h, string text, bool disabled, bool primary = false)
    {
        // disabled wins over primary, so a disabled primary button looks the same as any other
        // disabled one.
        var bgColor = disabled ? new Color(40, 40, 50) : (primary ? new Color(80, 65, 30) : new Color(50, 50, 65));
        var borderColor = disabled ? new Color(60, 60, 70) : (primary ? new Color(200, 170, 80) : new Color(100, 100, 120));
        var textColor = disabled ? Color.Gray * 0.5f : (primary ? new Color(255, 220, 130) : Color.White * 0.9f);

        spriteBatch.Draw(pixel, new Rectangle(x, y, w, h), bgColor);
        // The border is four 1-pixel strips along the edges of the fill rectangle.
        spriteBatch.Draw(pixel, new Rectangle(x, y, w, 1), borderColor);
        spriteBatch.Draw(pixel, new Rectangle(x, y + h - 1, w, 1), borderColor);
        spriteBatch.Draw(pixel, new Rectangle(x, y, 1, h), borderColor);
        spriteBatch.Draw(pixel, new Rectangle(x + w - 1, y, 1, h), borderColor);

        var size = font.MeasureString(text);
        // The label is centred both ways from its measured size.
        font.DrawText(spriteBatch, text,
            new System.Numerics.Vector2(x + (w - size.X) / 2, y + (h - size.Y) / 2), textColor);
    }

    private bool IsKeyPressed(Keys key, KeyboardState currentState)
    {
        // True only on the frame the key changes from up to down, using the state saved at the end
        // of the last Update.
        return currentState.IsKeyDown(key) && !_previousKeyState.IsKeyDown(key);
    }

    public override void Dispose()
    {
        // Only the texture is released here; pending bytes are simply left to the garbage
        // collector.
        _dragonTexture?.Dispose();
        _dragonTexture = null;
        base.Dispose();
    }
}
