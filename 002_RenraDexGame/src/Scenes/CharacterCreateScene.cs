/*
 * Runs the character creation screen in two steps, picking a class and gender, then typing a name
 * and picking a body type, and sends a registration packet built from those choices. Portrait
 * images are decoded on a background task, and Update then turns them into GPU textures under a
 * per-frame time budget. Update does the input and state changes. Draw renders an animated shader
 * background into a render target, then the current step's UI, then the top and bottom bars. The
 * server's reply comes back through OnPacketReceived, which either closes the scene or puts the
 * user back in the name step with a message.
 */
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Rendering;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Diagnostics;
using System.IO;

namespace RenraDex.Game.Scenes;

public class CharacterCreateScene : Scene
{
    /// <summary>
    /// ClassSelect and NameAndBody take input. Creating ignores input until a server reply moves it
    /// back to NameAndBody or closes the scene.
    /// </summary>
    private enum State { ClassSelect, NameAndBody, Creating }
    private State _state = State.ClassSelect;

    private readonly NetworkManager _gameClient;
    private readonly Texture2D _barTop;
    private readonly Texture2D _barBottom;
    private readonly Texture2D _barShine;
    private readonly uint _accountId;

    /// <summary>
    /// Array order matters: each class's index picks its two texture slots (index*2 for male,
    /// index*2+1 for female) and its position in _classRects. ClassId is the value sent in the
    /// registration packet.
    /// </summary>
    private static readonly ClassInfo[] Classes = new ClassInfo[]
    {
        new("Trojan", 10, "TrojanMale.png", "TrojanFemale.png"),
        new("Warrior", 20, "WarriorMale.png", "WarriorFemale.png"),
        new("Archer", 40, "ArcherMale.png", "ArcherFemale.png"),
        new("Ninja", 50, "NinjaMale.png", "NinjaFemale.png"),
        new("Taoist", 100, "TaoistMale.png", "TaoistFemale.png"),
    };

    private int _selectedClassIndex;
    private int _selectedBodyIndex;
    private bool _isMale = true;
    private string _characterName = "";
    private string _statusMessage = "";
    private Color _statusColor = Color.White;
    private KeyboardState _prevKeyState;
    private MouseState _prevMouseState;

    /// <summary>
    /// Holds ten slots, two per class for the five classes. A slot stays null until its image is
    /// uploaded, or for good if decoding found no file for it.
    /// </summary>
    private readonly Texture2D[] _classTextures = new Texture2D[10];
    /// <summary>
    /// Filled by the background task, then read and cleared slot by slot on the main thread.
    /// _imagesDecoded is volatile so the main thread sees the finished array only after the task
    /// sets it.
    /// </summary>
    private DecodedPixels[] _decodedImages = new DecodedPixels[10];
    private volatile bool _imagesDecoded;
    /// <summary>
    /// Next slot to upload. Once it reaches 10, uploading is finished.
    /// </summary>
    private int _textureCreateIndex;

    private Effect _cloudEffect;
    private RenderTarget2D _cloudRT;
    private float _shaderTime;
    private bool _shaderFailed;

    /// <summary>
    /// Hit rectangles for the class-select step are computed in ComputeLayout. DrawNameAndBody
    /// overwrites the gender rectangles and sets the name, body and button ones each frame, so
    /// Update's hit tests in that step use the positions from the previous Draw.
    /// </summary>
    private Rectangle[] _classRects = new Rectangle[5];
    private Rectangle _genderMaleRect;
    private Rectangle _genderFemaleRect;
    private Rectangle _nameFieldRect;
    private Rectangle _bodyLeftRect;
    private Rectangle _bodyRightRect;
    private Rectangle _okButtonRect;
    private Rectangle _confirmClassRect;
    private Rectangle _backButtonRect;
    /// <summary>
    /// Starts true so the first Update computes the layout before any hit test.
    /// </summary>
    private bool _layoutDirty = true;

    private float _cursorBlinkTimer;
    private bool _cursorVisible = true;
    private int _hoveredClassIndex = -1;
    private bool _nameFieldFocused = true;
    private SoundEffectInstance? _newBornAudio;
    private readonly Random _soundRandom = new Random();

    public CharacterCreateScene(Game1 game, NetworkManager gameClient,
        Texture2D barTop, Texture2D barBottom, uint accountId,
        SoundEffectInstance? newBornAudio = null,
        Texture2D barShine = null) : base(game)
    {
        _gameClient = gameClient;
        _barTop = barTop;
        _barBottom = barBottom;
        _barShine = barShine;
        _accountId = accountId;
        _newBornAudio = newBornAudio;
    }

    /// <summary>
    /// Subscribes to incoming packets before anything else, so a reply to the registration is not
    /// missed. If the fire shader or its render target can't be created, _shaderFailed makes Draw
    /// fill the background with a flat colour instead.
    /// </summary>
    public override void LoadContent()
    {
        base.LoadContent();
        _gameClient.OnPacketReceived += OnPacketReceived;

        try
        {
            _cloudEffect = Game.Content.Load<Effect>("Shaders/FireShader");
            var vp = Game.GraphicsDevice.Viewport;
            _cloudRT = new RenderTarget2D(Game.GraphicsDevice, vp.Width, vp.Height);
            LogFile.Write("[CharCreate] FireShader loaded");
        }
        catch (Exception ex)
        {
            LogFile.Error($"[CharCreate] Shader load failed: {ex.Message}");
            _shaderFailed = true;
        }

        // Started without awaiting, so the scene can draw at once. Portraits show up as
        // ProcessTextureCreation uploads them.
        _ = System.Threading.Tasks.Task.Run(DecodeAllImages);
    }

    /// <summary>
    /// Removes the packet handler that LoadContent added, so the network manager stops calling into
    /// this scene once it is unloaded.
    /// </summary>
    public override void UnloadContent()
    {
        _gameClient.OnPacketReceived -= OnPacketReceived;
        base.UnloadContent();
    }

    /// <summary>
    /// The render target is recreated at the new size so the shader background fills the window.
    /// Marking the layout dirty makes the next Update recompute the class rectangles.
    /// </summary>
    public override void OnWindowResize(int width, int height)
    {
        _layoutDirty = true;
        if (!_shaderFailed && _cloudRT != null)
        {
            _cloudRT.Dispose();
            _cloudRT = new RenderTarget2D(Game.GraphicsDevice, width, height);
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread and touches no GPU objects. The flag is set even after an
    /// exception, so the main thread still uploads whatever was decoded and treats the other slots
    /// as empty.
    /// </summary>
    private void DecodeAllImages()
    {
        try
        {
            string basePath = "Interface/CharCreation/";
            for (int c = 0; c < Classes.Length; c++)
            {
                _decodedImages[c * 2] = DecodeImage(basePath + Classes[c].MaleImage);
                _decodedImages[c * 2 + 1] = DecodeImage(basePath + Classes[c].FemaleImage);
            }
            _imagesDecoded = true;
            LogFile.Write("[CharCreate] All class images decoded on background thread");
        }
        catch (Exception ex)
        {
            LogFile.Error($"[CharCreate] Image decode failed: {ex.Message}");
            _imagesDecoded = true;
        }
    }

    /// <summary>
    /// Returns null when the file is missing or unreadable. Colour channels are multiplied by alpha
    /// to give premultiplied pixels to match the AlphaBlend state they are drawn with. Example:
    /// (200, 100, 50, 128) has a factor of about 0.502 and becomes (100, 50, 25, 128).
    /// </summary>
    private static DecodedPixels? DecodeImage(string filePath)
    {
        if (!ContentFile.Exists(filePath))
        {
            return null;
        }

        var data = ContentFile.ReadAllBytes(filePath);
        if (data == null)
        {
            return null;
        }
        using var ms = new MemoryStream(data);
        using var img = SixLabors.ImageSharp.Image.Load<Rgba32>(ms);
        var pixels = new Color[img.Width * img.Height];
        img.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (int x = 0; x < accessor.Width; x++)
                {
                    var p = row[x];
                    float alphaFactor = p.A / 255f;
                    pixels[y * accessor.Width + x] = new Color(
                        (byte)(p.R * alphaFactor),
                        (byte)(p.G * alphaFactor),
                        (byte)(p.B * alphaFactor),
                        p.A);
                }
            }
        });
        return new DecodedPixels { Pixels = pixels, Width = img.Width, Height = img.Height };
    }

    /// <summary>
    /// Creates Texture2D objects on the thread that owns the graphics device, stopping once the
    /// budget runs out, so a frame is not held up by all ten uploads at once. At least one slot is
    /// handled per call while work remains, because the stopwatch check runs before the elapsed
    /// time can exceed the budget.
    /// </summary>
    private void ProcessTextureCreation(double budgetMs)
    {
        if (!_imagesDecoded || _textureCreateIndex >= 10)
        {
            return;
        }

        var sw = Stopwatch.StartNew();
        while (_textureCreateIndex < 10 && sw.Elapsed.TotalMilliseconds < budgetMs)
        {
            var decoded = _decodedImages[_textureCreateIndex];
            if (decoded != null)
            {
                var tex = new Texture2D(Game.GraphicsDevice, decoded.Width, decoded.Height);
                tex.SetData(decoded.Pixels);
                _classTextures[_textureCreateIndex] = tex;
            }
            // Drops the CPU pixel array after upload so it can be garbage collected. Null slots
            // are skipped but still advance the index.
            _decodedImages[_textureCreateIndex] = null!;
            _textureCreateIndex++;
        }
    }

    private class DecodedPixels
    {
        public Color[] Pixels = Array.Empty<Color>();
        public int Width;
        public int Height;
    }

    private record ClassInfo(string Name, ushort ClassId, string MaleImage, string FemaleImage);

    /// <summary>
    /// Only packet type 1004 is handled. On the accept message the scene pops itself. Modes 2100
    /// and 2101 show the server's text and return the user to the name step so they can try again.
    /// Any other mode leaves the scene in Creating. Parse errors are logged and ignored.
    /// </summary>
    private void OnPacketReceived(PacketReader reader)
    {
        LogFile.Write($"[CharCreate] Packet received: type={reader.PacketType}, size={reader.Length}");
        if (reader.PacketType == 1004)
        {
            try
            {
                var msg = MsgMessage.Parse(reader.Buffer);
                if (msg.IsAnswerOkMessage)
                {
                    _statusMessage = "Character created!";
                    _statusColor = Color.LimeGreen;
                    LogFile.Write("[CharCreate] ANSWER_OK received - character created");
                    Game.SceneManager.PopScene();
                }
                else if ((int)msg.Mode == 2100 || (int)msg.Mode == 2101)
                {
                    _statusMessage = msg.Message;
                    _statusColor = Color.OrangeRed;
                    _state = State.NameAndBody;
                    LogFile.Write($"[CharCreate] Server response: {msg.Message}");
                }
            }
            catch (Exception ex)
            {
                LogFile.Error($"[CharCreate] Error parsing response: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Order within a frame: pump network packets, advance timers, upload textures within a 4 ms
    /// budget, redo the layout if needed, then handle input for the current step. Previous keyboard
    /// and mouse states are stored last so the next frame's edge checks compare against this frame.
    /// </summary>
    public override void Update(GameTime gameTime)
    {
        _gameClient.ProcessPackets();
        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        _shaderTime += dt;
        _cursorBlinkTimer += dt;
        // Subtracting the 0.5 s period keeps any overshoot. The cursor toggles twice a second no
        // matter how the frame times fall.
        if (_cursorBlinkTimer >= 0.5f)
        {
            _cursorBlinkTimer -= 0.5f;
            _cursorVisible = !_cursorVisible;
        }

        ProcessTextureCreation(4.0);

        if (_layoutDirty)
        {
            ComputeLayout();
        }

        var ks = Keyboard.GetState();
        var ms = Mouse.GetState();
        var mousePos = new Point(ms.X, ms.Y);

        switch (_state)
        {
            case State.ClassSelect:
                UpdateClassSelect(ks, ms, mousePos);
                break;
            case State.NameAndBody:
                UpdateNameAndBody(ks, ms, mousePos, dt);
                break;
            case State.Creating:
                break;
        }

        // Escape is checked after the step's own input, so pressing Escape goes back from the name
        // step only. Marking the layout dirty restores the class-select gender rectangles that
        // DrawNameAndBody overwrote.
        if (IsKeyPressed(Keys.Escape, ks))
        {
            if (_state == State.NameAndBody)
            {
                _state = State.ClassSelect;
                _layoutDirty = true;
            }
        }

        _prevKeyState = ks;
        _prevMouseState = ms;
    }

    private void PlaySelectSound()
    {
        // Random.Next's upper bound is exclusive, so one of key_1, key_2 or key_3 is played.
        int soundIndex = _soundRandom.Next(1, 4);
        Audio.SoundManager.Instance.PlayUISound($"key_{soundIndex}.wav", 0.5f);
    }

    /// <summary>
    /// Arrow keys and A/D move the selection and clamp at both ends instead of wrapping. A click on
    /// a class rectangle selects it. The sound plays only when the index actually changed, so
    /// clicking the class already selected stays silent.
    /// </summary>
    private void UpdateClassSelect(KeyboardState ks, MouseState ms, Point mousePos)
    {
        int prevSelected = _selectedClassIndex;

        if (IsKeyPressed(Keys.Left, ks) || IsKeyPressed(Keys.A, ks))
        {
            _selectedClassIndex = Math.Max(0, _selectedClassIndex - 1);
        }
        if (IsKeyPressed(Keys.Right, ks) || IsKeyPressed(Keys.D, ks))
        {
            _selectedClassIndex = Math.Min(Classes.Length - 1, _selectedClassIndex + 1);
        }
        if (IsKeyPressed(Keys.G, ks))
        {
            _isMale = !_isMale;
        }
        // Enter and the Confirm button do the same thing: clear any old status, focus the name
        // field and show the cursor right away.
        if (IsKeyPressed(Keys.Enter, ks))
        {
            _state = State.NameAndBody;
            _statusMessage = "";
            _nameFieldFocused = true;
            _cursorBlinkTimer = 0;
            _cursorVisible = true;
        }

        _hoveredClassIndex = -1;
        for (int i = 0; i < Classes.Length; i++)
        {
            if (_classRects[i].Contains(mousePos))
            {
                _hoveredClassIndex = i;
                if (IsMousePressed(ms))
                {
                    _selectedClassIndex = i;
                }
            }
        }

        if (_genderMaleRect.Contains(mousePos) && IsMousePressed(ms)) _isMale = true;
        if (_genderFemaleRect.Contains(mousePos) && IsMousePressed(ms)) _isMale = false;

        if (_confirmClassRect.Contains(mousePos) && IsMousePressed(ms))
        {
            _state = State.NameAndBody;
            _statusMessage = "";
            _nameFieldFocused = true;
            _cursorBlinkTimer = 0;
            _cursorVisible = true;
        }

        if (_selectedClassIndex != prevSelected)
        {
            PlaySelectSound();
        }
    }

    /// <summary>
    /// Changing gender resets the body index to 0 because the body options depend on gender. The
    /// body index is clamped to 0..1, giving two body choices.
    /// </summary>
    private void UpdateNameAndBody(KeyboardState ks, MouseState ms, Point mousePos, float dt)
    {
        // Letter keys type into the name, so G only flips the gender while the name field is not
        // focused.
        HandleNameInput(ks);

        if (!_nameFieldFocused && IsKeyPressed(Keys.G, ks))
        {
            _isMale = !_isMale;
            _selectedBodyIndex = 0;
        }

        if (IsKeyPressed(Keys.Up, ks))
        {
            _selectedBodyIndex = Math.Max(0, _selectedBodyIndex - 1);
        }
        if (IsKeyPressed(Keys.Down, ks))
        {
            _selectedBodyIndex = Math.Min(1, _selectedBodyIndex + 1);
        }

        if (_genderMaleRect.Contains(mousePos) && IsMousePressed(ms))
        {
            _isMale = true;
            _selectedBodyIndex = 0;
        }
        if (_genderFemaleRect.Contains(mousePos) && IsMousePressed(ms))
        {
            _isMale = false;
            _selectedBodyIndex = 0;
        }

        // _bodyRightRect holds the ">" button's rectangle from DrawNameAndBody, so the two arrows
        // step the body index down and up.
        if (_bodyLeftRect.Contains(mousePos) && IsMousePressed(ms))
            _selectedBodyIndex = Math.Max(0, _selectedBodyIndex - 1);
        if (_bodyRightRect.Contains(mousePos) && IsMousePressed(ms))
            _selectedBodyIndex = Math.Min(1, _selectedBodyIndex + 1);

        if (IsKeyPressed(Keys.Enter, ks) || (_okButtonRect.Contains(mousePos) && IsMousePressed(ms)))
        {
            TryCreateCharacter();
        }

        if (_backButtonRect.Contains(mousePos) && IsMousePressed(ms))
        {
            _state = State.ClassSelect;
            _layoutDirty = true;
        }
    }

    /// <summary>
    /// Only keys that were not down last frame are handled, so holding a key adds one character.
    /// Letters are uppercase while either Shift is held. Backspace removes the last character.
    /// Typing stops at 16 characters.
    /// </summary>
    private void HandleNameInput(KeyboardState ks)
    {
        foreach (var key in ks.GetPressedKeys())
        {
            if (_prevKeyState.IsKeyDown(key))
            {
                continue;
            }

            bool shift = ks.IsKeyDown(Keys.LeftShift) || ks.IsKeyDown(Keys.RightShift);
            var ch = KeyToChar(key, shift);
            if (ch.HasValue && _characterName.Length < 16)
            {
                _characterName += ch.Value;
                _cursorBlinkTimer = 0;
                _cursorVisible = true;
            }
            else if (key == Keys.Back && _characterName.Length > 0)
            {
                _characterName = _characterName[..^1];
                _cursorBlinkTimer = 0;
                _cursorVisible = true;
            }
        }
    }

    /// <summary>
    /// Checks the name locally before sending: it must not be blank and must be 3 to 16 characters
    /// long. On a pass the state moves to Creating, so further Enter presses are ignored until the
    /// server replies.
    /// </summary>
    private void TryCreateCharacter()
    {
        if (string.IsNullOrWhiteSpace(_characterName))
        {
            _statusMessage = "Please enter a character name";
            _statusColor = Color.OrangeRed;
            return;
        }
        if (_characterName.Length < 3)
        {
            _statusMessage = "Name must be at least 3 characters";
            _statusColor = Color.OrangeRed;
            return;
        }
        if (_characterName.Length > 16)
        {
            _statusMessage = "Name must be 16 characters or less";
            _statusColor = Color.OrangeRed;
            return;
        }

        _state = State.Creating;
        _statusMessage = "Creating character...";
        _statusColor = Color.Gold;

        ushort body = GetSelectedBody();
        ushort classId = Classes[_selectedClassIndex].ClassId;

        var registerMsg = new MsgRegister
        {
            Name = _characterName,
            Body = body,
            Class = classId,
            AccountId = _accountId,
        };

        byte[] packet = registerMsg.ToBytes();
        LogFile.Write($"[CharCreate] Sending MsgRegister: Name={_characterName}, Body={body}, Class={classId}, Account={_accountId}, PacketSize={packet.Length}");
        // Logs at most the first 64 bytes of the packet in hex.
        LogFile.Write($"[CharCreate] Packet hex: {BitConverter.ToString(packet, 0, Math.Min(packet.Length, 64))}");
        _gameClient.SendRaw(packet);
    }

    /// <summary>
    /// Maps gender and body index to one of four body ids. For example, female with index 1 gives
    /// 2002.
    /// </summary>
    private ushort GetSelectedBody()
    {
        if (_isMale)
        {
            return _selectedBodyIndex == 0 ? (ushort)1003 : (ushort)1004;
        }
        else
        {
            return _selectedBodyIndex == 0 ? (ushort)2001 : (ushort)2002;
        }
    }

    /// <summary>
    /// Gives the label for the same gender and index choice that GetSelectedBody turns into an id.
    /// </summary>
    private string GetBodyName()
    {
        if (_isMale)
        {
            return _selectedBodyIndex == 0 ? "Slim" : "Muscular";
        }
        else
        {
            return _selectedBodyIndex == 0 ? "Slim" : "Curvy";
        }
    }

    /// <summary>
    /// Draws in three passes: the shader into _cloudRT, then the background, dimming overlay, step
    /// UI and status text with AlphaBlend to match the premultiplied textures, and last the bars
    /// with NonPremultiplied.
    /// </summary>
    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        var gd = Game.GraphicsDevice;
        var viewport = gd.Viewport;
        var pixel = Game.Pixel;

        DrawCloudBackground(gd, spriteBatch, gameTime);

        // DrawCloudBackground leaves _cloudRT bound, so the back buffer must be selected again
        // before the main pass.
        gd.SetRenderTarget(null);
        spriteBatch.Begin(
            SpriteSortMode.Deferred,
            BlendState.AlphaBlend,
            null, null, null, null);

        if (_cloudRT != null && !_shaderFailed)
        {
            spriteBatch.Draw(_cloudRT, new Rectangle(0, 0, viewport.Width, viewport.Height), Color.White);
        }
        else
        {
            spriteBatch.Draw(pixel, new Rectangle(0, 0, viewport.Width, viewport.Height), new Color(8, 6, 20));
        }

        spriteBatch.Draw(pixel, new Rectangle(0, 0, viewport.Width, viewport.Height), Color.Black * 0.3f);

        switch (_state)
        {
            case State.ClassSelect:
                DrawClassSelect(spriteBatch, viewport, pixel);
                break;
            case State.NameAndBody:
                DrawNameAndBody(spriteBatch, viewport, pixel);
                break;
            case State.Creating:
                DrawNameAndBody(spriteBatch, viewport, pixel);
                break;
        }

        if (_statusMessage is { Length: > 0 })
        {
            var font = Game.CinzelFontSystem.GetFont(18);
            var measured = font.MeasureString(_statusMessage);
            // The status line sits 30 pixels above the bottom bar, or 80 pixels from the bottom
            // when there is no bar.
            float statusY = viewport.Height - 80;
            if (_barBottom != null)
            {
                statusY = viewport.Height - _barBottom.Height - 30;
            }
            font.DrawText(spriteBatch, _statusMessage,
                new Vector2((viewport.Width - measured.X) / 2f, statusY),
                _statusColor);
        }

        spriteBatch.End();

        spriteBatch.Begin(
            SpriteSortMode.Deferred,
            BlendState.NonPremultiplied,
            null, null, null, null);

        DrawBars(spriteBatch, viewport, gameTime.TotalGameTime.TotalSeconds);

        spriteBatch.End();
    }

    /// <summary>
    /// Draws one full-target quad through the effect. The shader does all the visual work from
    /// Time, Resolution and BottomOffset. Parameters the shader doesn't declare are skipped by the
    /// null-conditional calls. After a render error, _shaderFailed switches all later frames to the
    /// flat background.
    /// </summary>
    private void DrawCloudBackground(GraphicsDevice gd, SpriteBatch spriteBatch, GameTime gameTime)
    {
        if (_shaderFailed || _cloudEffect == null || _cloudRT == null)
        {
            return;
        }

        gd.SetRenderTarget(_cloudRT);
        gd.Clear(new Color(8, 6, 20));

        try
        {
            var matrix = Matrix.CreateOrthographicOffCenter(0, _cloudRT.Width, _cloudRT.Height, 0, 0, 1);
            _cloudEffect.Parameters["MatrixTransform"]?.SetValue(matrix);
            _cloudEffect.Parameters["Time"]?.SetValue(_shaderTime);
            _cloudEffect.Parameters["Resolution"]?.SetValue(new Vector2(_cloudRT.Width, _cloudRT.Height));
            _cloudEffect.Parameters["BottomOffset"]?.SetValue(_barBottom != null ? (float)_barBottom.Height : 0f);

            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp,
                DepthStencilState.None, RasterizerState.CullNone, _cloudEffect, null);

            spriteBatch.Draw(Game.Pixel, new Rectangle(0, 0, _cloudRT.Width, _cloudRT.Height), Color.White);

            spriteBatch.End();
        }
        catch (Exception ex)
        {
            LogFile.Error($"[CharCreate] Shader render failed: {ex.Message}");
            _shaderFailed = true;
            spriteBatch.End();
        }
    }

    /// <summary>
    /// Each shine is drawn only together with its bar. The top bar sits at y = 0 and the bottom
    /// bar's top edge sits at the viewport height minus its height.
    /// </summary>
    private void DrawBars(SpriteBatch spriteBatch, Viewport viewport, double timeSeconds)
    {
        if (_barTop != null)
        {
            LoginCurtainRenderer.DrawBar(spriteBatch, _barTop, 0, viewport.Width);
            if (_barShine != null)
            {
                LoginCurtainRenderer.DrawShine(spriteBatch, _barShine, 0, viewport.Width, true, timeSeconds);
            }
        }
        if (_barBottom != null)
        {
            LoginCurtainRenderer.DrawBar(spriteBatch, _barBottom,
                viewport.Height - _barBottom.Height, viewport.Width);
            if (_barShine != null)
            {
                LoginCurtainRenderer.DrawShine(spriteBatch, _barShine,
                    viewport.Height - _barBottom.Height, viewport.Width, false, timeSeconds);
            }
        }
    }

/// <summary>
/// Selected classes get a 4-pixel gold frame and hovered ones a fainter 2-pixel frame. Portraits
/// that are not selected are drawn at 70% brightness. Each portrait uses the texture for the
/// current gender, so toggling gender swaps all five images.
/// </summary>
private void DrawClassSelect(SpriteBatch spriteBatch, Viewport viewport, Texture2D pixel)
    {
        var largeFont = Game.CinzelFontSystem.GetFont(30);
        var font = Game.CinzelFontSystem.GetFont(20);
        var smallFont = Game.CinzelFontSystem.GetFont(16);

        string title = "Choose Your Class";
        var titleSize = largeFont.MeasureString(title);
        float titleY = (_barTop != null ? _barTop.Height + 20f : 40f);
        largeFont.DrawText(spriteBatch, title,
            new Vector2((viewport.Width - titleSize.X) / 2f, titleY), Color.Gold);

        for (int i = 0; i < Classes.Length; i++)
        {
            var rect = _classRects[i];
            bool isSelected = i == _selectedClassIndex;
            bool isHovered = i == _hoveredClassIndex;
            int texIdx = i * 2 + (_isMale ? 0 : 1);

            if (isSelected)
            {
                var highlight = new Rectangle(rect.X - 4, rect.Y - 4, rect.Width + 8, rect.Height + 8);
                spriteBatch.Draw(pixel, highlight, Color.Gold * 0.6f);
            }
            else if (isHovered)
            {
                var highlight = new Rectangle(rect.X - 2, rect.Y - 2, rect.Width + 4, rect.Height + 4);
                spriteBatch.Draw(pixel, highlight, Color.Gold * 0.3f);
            }

            spriteBatch.Draw(pixel, rect, Color.Black * 0.5f);

            var tex = _classTextures[texIdx];
            if (tex != null)
            {
                DrawImageFitted(spriteBatch, tex, rect, isSelected ? Color.White : Color.White * 0.7f);
            }

            string name = Classes[i].Name;
            var nameSize = font.MeasureString(name);
            float nameX = rect.X + (rect.Width - nameSize.X) / 2f;
            float nameY = rect.Bottom + 8;
            var color = isSelected ? Color.Gold : Color.Gray;
            font.DrawText(spriteBatch, name, new Vector2(nameX, nameY), color);
        }

        DrawButton(spriteBatch, pixel, _genderMaleRect, "Male", smallFont, _isMale ? Color.Gold : Color.Gray, _isMale);
        DrawButton(spriteBatch, pixel, _genderFemaleRect, "Female", smallFont, !_isMale ? Color.Gold : Color.Gray, !_isMale);
        DrawButton(spriteBatch, pixel, _confirmClassRect, "Confirm", font, Color.Gold, true);
    }

    /// <summary>
    /// Lays out the right-hand column top to bottom with a running yPos and stores each interactive
    /// rectangle for Update's hit tests. In Creating the cursor is hidden and the Create and Back
    /// buttons are drawn inactive.
    /// </summary>
    private void DrawNameAndBody(SpriteBatch spriteBatch, Viewport viewport, Texture2D pixel)
    {
        var largeFont = Game.CinzelFontSystem.GetFont(26);
        var font = Game.CinzelFontSystem.GetFont(20);
        var smallFont = Game.CinzelFontSystem.GetFont(16);
        var nameInputFont = Game.CinzelFontSystem.GetFont(22);

        float titleY2 = (_barTop != null ? _barTop.Height + 20f : 40f);
        string className = Classes[_selectedClassIndex].Name;
        var classSize = largeFont.MeasureString(className);
        largeFont.DrawText(spriteBatch, className,
            new Vector2((viewport.Width - classSize.X) / 2f, titleY2), Color.Gold);

        int imgSize = viewport.Width / 3;
        int imgX = viewport.Width / 6;
        int imgTop = (int)(viewport.Height * 0.55f);
        int imgY = (int)(titleY2 + 50f);

        // The portrait box is centred on one sixth of the viewport width and is a third of the
        // viewport wide.
        var imgRect = new Rectangle(imgX - imgSize / 2, imgY, imgSize, imgTop);
        int texIdx = _selectedClassIndex * 2 + (_isMale ? 0 : 1);
        var tex = _classTextures[texIdx];

        spriteBatch.Draw(pixel, imgRect, Color.Black * 0.3f);
        if (tex != null)
        {
            DrawImageFitted(spriteBatch, tex, imgRect, Color.White);
        }

        int inputX = viewport.Width / 2 + 20;
        int inputW = viewport.Width / 3;
        float yPos = imgY + 20;

        font.DrawText(spriteBatch, "Character Name", new Vector2(inputX, yPos), Color.Gold);
        yPos += 35;

        var nameField = new Rectangle(inputX, (int)yPos, inputW, 40);
        _nameFieldRect = nameField;
        var frameColor = _nameFieldFocused ? Color.Gold : Color.Gray;
        spriteBatch.Draw(pixel, new Rectangle(nameField.X - 2, nameField.Y - 2, nameField.Width + 4, nameField.Height + 4), frameColor);
        spriteBatch.Draw(pixel, nameField, new Color(15, 12, 30));

        string displayName = _characterName;
        if (_cursorVisible && _state != State.Creating)
        {
            displayName += "|";
        }
        nameInputFont.DrawText(spriteBatch, displayName,
            new Vector2(nameField.X + 10, nameField.Y + 8), Color.White);

        yPos += 60;

        font.DrawText(spriteBatch, "Gender", new Vector2(inputX, yPos), Color.Gold);
        yPos += 35;

        var maleRect = new Rectangle(inputX, (int)yPos, 80, 32);
        var femaleRect = new Rectangle(inputX + 95, (int)yPos, 80, 32);
        _genderMaleRect = maleRect;
        _genderFemaleRect = femaleRect;

        DrawButton(spriteBatch, pixel, maleRect, "Male", smallFont, _isMale ? Color.Gold : Color.Gray, _isMale);
        DrawButton(spriteBatch, pixel, femaleRect, "Female", smallFont, !_isMale ? Color.Gold : Color.Gray, !_isMale);

        yPos += 50;

        font.DrawText(spriteBatch, "Body Type", new Vector2(inputX, yPos), Color.Gold);
        yPos += 35;

        // rightRect is only the background for the body label between the arrows. The ">" button
        // is bodyRect, placed 30 pixels in from the right end of the column.
        var leftRect = new Rectangle(inputX, (int)yPos, 30, 32);
        var rightRect = new Rectangle(inputX + 40, (int)yPos, inputW - 80, 32);
        var bodyRect = new Rectangle(inputX + inputW - 30, (int)yPos, 30, 32);
        _bodyLeftRect = leftRect;
        _bodyRightRect = bodyRect;

        DrawButton(spriteBatch, pixel, leftRect, "<", smallFont, Color.Gold, false);
        DrawButton(spriteBatch, pixel, bodyRect, ">", smallFont, Color.Gold, false);

        string bodyName = GetBodyName();
        spriteBatch.Draw(pixel, rightRect, new Color(15, 12, 30));
        var bodyTextSize = smallFont.MeasureString(bodyName);
        smallFont.DrawText(spriteBatch, bodyName,
            new Vector2(rightRect.X + (rightRect.Width - bodyTextSize.X) / 2f, rightRect.Y + 6),
            Color.White);

        yPos += 60;

        int buttonWidth = 120;
        int buttonHeight = 40;
        _okButtonRect = new Rectangle(inputX, (int)yPos, buttonWidth, buttonHeight);
        _backButtonRect = new Rectangle(inputX + buttonWidth + 20, (int)yPos, buttonWidth, buttonHeight);

        bool canCreate = _state != State.Creating;
        DrawButton(spriteBatch, pixel, _okButtonRect, _state == State.Creating ? "Creating..." : "Create", font,
            canCreate ? Color.LimeGreen : Color.Gray, canCreate);
        DrawButton(spriteBatch, pixel, _backButtonRect, "Back", font, Color.Gray, canCreate);
    }

    /// <summary>
    /// The border is four 1-pixel strips on the rectangle's inner edges. Inactive buttons get a
    /// darker fill, a grey border and grey text no matter which colour is passed in.
    /// </summary>
    private void DrawButton(SpriteBatch spriteBatch, Texture2D pixel, Rectangle rect, string text,
        SpriteFontBase font, Color color, bool active)
    {
        var bgColor = active ? new Color(30, 25, 50) : new Color(20, 18, 35);
        spriteBatch.Draw(pixel, rect, bgColor);
        var borderColor = active ? color : Color.Gray * 0.5f;
        spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), borderColor);
        spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), borderColor);
        spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), borderColor);
        spriteBatch.Draw(pixel, new Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), borderColor);

        var measured = font.MeasureString(text);
        font.DrawText(spriteBatch, text,
            new Vector2(rect.X + (rect.Width - measured.X) / 2f, rect.Y + (rect.Height - measured.Y) / 2f),
            active ? color : Color.Gray * 0.6f);
    }

    /// <summary>
    /// Scales by the smaller of the two ratios so the whole image fits and keeps its aspect ratio,
    /// then centres it. Example: a 400x800 texture in a 224x373 box gets a scale of 0.46625 and is
    /// drawn at 186x373, offset 19 pixels to the right.
    /// </summary>
    private static void DrawImageFitted(SpriteBatch spriteBatch, Texture2D tex, Rectangle destRect, Color color)
    {
        float scaleX = (float)destRect.Width / tex.Width;
        float scaleY = (float)destRect.Height / tex.Height;
        float scale = Math.Min(scaleX, scaleY);
        int drawW = (int)(tex.Width * scale);
        int drawH = (int)(tex.Height * scale);
        int dx = destRect.X + (destRect.Width - drawW) / 2;
        int dy = destRect.Y + (destRect.Height - drawH) / 2;
        spriteBatch.Draw(tex, new Rectangle(dx, dy, drawW, drawH), color);
    }

    /// <summary>
    /// Fits five portraits with a 0.6 width-to-height ratio between the bars, with 16-pixel gaps.
    /// Example at 1280x720 with no bars: availH = 580, imgH = min(420, 396) = 396 and imgW = 237,
    /// which exceeds maxImgW = 224, so imgW = 224 and imgH = 373. totalW = 1184 and startX = 48.
    /// </summary>
    private void ComputeLayout()
    {
        _layoutDirty = false;
        var viewport = Game.GraphicsDevice.Viewport;
        int w = viewport.Width;
        int h = viewport.Height;

        float barBottomTop = _barBottom != null ? (float)_barBottom.Height + 40f : 60f;
        float barTopBottom = _barTop != null ? (float)_barTop.Height + 70f : 80f;
        int availH = h - (int)barTopBottom - (int)barBottomTop;
        int imgH = Math.Min(availH - 160, (int)(h * 0.55f));
        int imgW = (int)(imgH * 0.6f);

        int maxImgW = (w - 80) / 5 - 16;
        if (imgW > maxImgW)
        {
            imgW = maxImgW;
            imgH = (int)(imgW / 0.6f);
        }

        // 64 is the four 16-pixel gaps between five images.
        int totalW = imgW * 5 + 64;
        int startX = (w - totalW) / 2;
        int imgY = (int)barTopBottom + 20;

        for (int i = 0; i < 5; i++)
        {
            _classRects[i] = new Rectangle(startX + i * (imgW + 16), imgY, imgW, imgH);
        }

        int bottomY = imgY + imgH + 40;
        _genderMaleRect = new Rectangle(w / 2 - 95, bottomY, 80, 32);
        _genderFemaleRect = new Rectangle(w / 2 + 15, bottomY, 80, 32);
        _confirmClassRect = new Rectangle(w / 2 - 60, bottomY + 50, 120, 40);
    }

    /// <summary>
    /// True only on the frame the key goes down. This relies on _prevKeyState being updated once at
    /// the end of each Update.
    /// </summary>
    private bool IsKeyPressed(Keys key, KeyboardState current)
    {
        return current.IsKeyDown(key) && !_prevKeyState.IsKeyDown(key);
    }

    /// <summary>
    /// True only on the frame the left mouse button goes down, so holding the button over a control
    /// acts once.
    /// </summary>
    private bool IsMousePressed(MouseState current)
    {
        return current.LeftButton == ButtonState.Pressed && _prevMouseState.LeftButton == ButtonState.Released;
    }

    /// <summary>
    /// Handles letters and both rows of digits only. Shift affects letters, and every other key,
    /// including punctuation and space, gives null and is not typed.
    /// </summary>
    private static char? KeyToChar(Keys key, bool shift)
    {
        if (key >= Keys.A && key <= Keys.Z)
        {
            char c = (char)('a' + (key - Keys.A));
            return shift ? char.ToUpper(c) : c;
        }
        if (key >= Keys.D0 && key <= Keys.D9)
        {
            return (char)('0' + (key - Keys.D0));
        }
        if (key >= Keys.NumPad0 && key <= Keys.NumPad9)
        {
            return (char)('0' + (key - Keys.NumPad0));
        }
        return null;
    }

    /// <summary>
    /// Frees the GPU textures, the render target and the audio instance this scene holds. Stopping
    /// and disposing the audio is wrapped so a failure there cannot stop base.Dispose from running.
    /// </summary>
    public override void Dispose()
    {
        for (int i = 0; i < _classTextures.Length; i++)
        {
            _classTextures[i]?.Dispose();
            _classTextures[i] = null!;
        }
        _cloudRT?.Dispose();
        _cloudRT = null!;
        try { _newBornAudio?.Stop(); _newBornAudio?.Dispose(); } catch { }
        _newBornAudio = null;
        base.Dispose();
    }
}
