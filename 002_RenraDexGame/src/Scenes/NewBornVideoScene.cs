using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Network.Connection;
using RenraDex.Game.Audio;
using RenraDex.Game.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NLayer;

namespace RenraDex.Game.Scenes;

/// <summary>
/// Plays the intro demo video before character creation (first login → animation → char create).
/// </summary>
public class NewBornVideoScene : Scene
{
    /// <summary>
    /// The sequence and audio files sit side by side under the app base directory, so the cinematic
    /// ships as one folder next to the executable.
    /// </summary>
    private static readonly string SequencePath = Path.Combine(
        AppContext.BaseDirectory, "Content", "Sequences", "newBorn", "video.fseq");
    private static readonly string AudioFilePath = Path.Combine(
        AppContext.BaseDirectory, "Content", "Sequences", "newBorn", "audio.mp3");

    private readonly NetworkManager _gameClient;
    private readonly Texture2D _barTop;
    private readonly Texture2D _barBottom;
    private readonly Texture2D? _barShine;
    private readonly uint _accountId;

    private SequencePlayer? _sequencePlayer;
    private SoundEffectInstance? _audioInstance;
    private KeyboardState _prevKeyState;
    private bool _transitioning;
    private bool _skipToCharCreate;

    // Fade overlay
    private float _fadeAlpha = 0f;
    private bool _fadingIn = true;
    private bool _fadingOut;
    /// <summary>
    /// Alpha changes by speed times frame seconds, so full fade-in takes 1/2.0 = 0.5s and full
    /// fade-out from 1.0 takes 1/3.0 ≈ 0.33s.
    /// </summary>
    private const float FadeInSpeed = 2.0f;  // ~0.5s
    private const float FadeOutSpeed = 3.0f; // ~0.33s

    // ESC circle progress (holding ~1s to skip)
    private float _escHoldTime;
    private const float EscHoldDuration = 1.0f;
    private const float SkipHintDelay = 1.5f; // Show hint after 1.5s
    private float _hintTimer;

    // Circle progress constants
    private const int CircleRadius = 14;
    private const int CircleSegments = 32;

    // Flags distinguishing user skip (stops audio) from natural end (fadeout while audio plays)
    private bool _skippedByUser;

    // Audio synchronization — audio starts once the fade-in completes, playback position since audio start.
    private bool _audioStarted;
    /// <summary>
    /// Counts only while audio has started and no fade-out runs, so the 62s trigger is measured
    /// from the music start, not from scene load.
    /// </summary>
    private double _playbackElapsed;

    // Character creation transition time
    private const double CharCreateTime = 62.0;
    private bool _charCreateTriggered;

    public NewBornVideoScene(Game1 game, NetworkManager gameClient,
                              Texture2D barTop, Texture2D barBottom, uint accountId,
                              Texture2D? barShine = null)
        : base(game)
    {
        _gameClient = gameClient;
        _barTop = barTop;
        _barBottom = barBottom;
        _barShine = barShine;
        _accountId = accountId;
    }

    public override void LoadContent()
    {
        base.LoadContent();
        _prevKeyState = Keyboard.GetState();

        // Stop login music
        BGMSystem.Instance.StopLoginMusic();
        BGMManager.Instance.StopImmediate();

        _sequencePlayer = new SequencePlayer(Game.GraphicsDevice);
        if (!_sequencePlayer.Open(SequencePath))
        {
            LogFile.Write("[NewBornVideoScene] Could not open sequence, skipping to character creation.");
            _skipToCharCreate = true;
            return;
        }

        LoadAudio();

        _sequencePlayer.OnPlaybackComplete += OnVideoComplete;
        _sequencePlayer.Play();

        // Start with black screen + fade-in.
        _fadeAlpha = 0f;
        _fadingIn = true;

        LogFile.Write("[NewBornVideoScene] Playing newBorn cinematic.");
    }

    private void LoadAudio()
    {
        try
        {
            if (!ContentFile.Exists(AudioFilePath))
            {
                LogFile.Write($"[NewBornVideoScene] Audio file not found: {AudioFilePath}");
                return;
            }

            using Stream? audioStream = ContentFile.OpenRead(AudioFilePath);
            if (audioStream == null)
            {
                LogFile.Write($"[NewBornVideoScene] Failed to open audio stream: {AudioFilePath}");
                return;
            }
            using var mpegFile = new MpegFile(audioStream);

            int sampleRate = mpegFile.SampleRate;
            int channelCount = mpegFile.Channels;

            // Length is treated as bytes of 4-byte float samples, so dividing by 4 gives the
            // interleaved sample count across all channels.
            int totalSamples = (int)(mpegFile.Length / 4L);
            float[] floatBuffer = new float[totalSamples];
            int samplesRead = mpegFile.ReadSamples(floatBuffer, 0, totalSamples);

            // Each float becomes a 16-bit little-endian PCM sample, two bytes per sample, which is
            // the format SoundEffect takes.
            byte[] byteBuffer = new byte[samplesRead * 2];
            for (int i = 0; i < samplesRead; i++)
            {
                // Clamping first keeps out-of-range decoder output from wrapping when cast to
                // short; 1.0 maps to 32767 and -1.0 to -32767.
                short sample = (short)(Math.Clamp(floatBuffer[i], -1f, 1f) * 32767f);
                byteBuffer[i * 2] = (byte)(sample & 0xFF);
                byteBuffer[i * 2 + 1] = (byte)((sample >> 8) & 0xFF);
            }

            // Any channel count other than 1 is treated as stereo.
            var channels = channelCount == 1 ? AudioChannels.Mono : AudioChannels.Stereo;
            var sfx = new SoundEffect(byteBuffer, sampleRate, channels);
            _audioInstance = sfx.CreateInstance();
            _audioInstance.IsLooped = false;
            _audioInstance.Volume = SoundManager.Instance.MusicVolume;
            // Duration is whole seconds of interleaved samples, e.g. 5,292,000 samples at 44100Hz
            // stereo logs 60s.
            LogFile.Write($"[NewBornVideoScene] Audio loaded: {sampleRate}Hz, {channelCount}ch, {samplesRead / sampleRate / channelCount}s");
        }
        catch (Exception ex)
        {
            LogFile.Write($"[NewBornVideoScene] Failed to load audio: {ex.Message}");
        }
    }

    public override void Update(GameTime gameTime)
    {
        // Once the scene change is queued this scene still gets updates until the manager swaps
        // it, so all work stops here.
        if (_transitioning) return;

        if (_skipToCharCreate)
        {
            TransitionToCharacterCreate();
            return;
        }

        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

        // Fade in
        if (_fadingIn)
        {
            _fadeAlpha += FadeInSpeed * dt;
            if (_fadeAlpha >= 1.0f)
            {
                _fadeAlpha = 1.0f;
                _fadingIn = false;
            }
        }

        // Start audio when fade-in completes
        if (!_audioStarted && !_fadingIn && _fadeAlpha >= 1.0f)
        {
            _audioStarted = true;
            _audioInstance?.Play();
        }

        // Track elapsed playback from audio start
        if (_audioStarted && !_fadingOut)
        {
            _playbackElapsed += gameTime.ElapsedGameTime.TotalSeconds;
        }

        // Trigger character creation at CharCreateTime (62s)
        if (!_charCreateTriggered && _playbackElapsed >= CharCreateTime)
        {
            _charCreateTriggered = true;
            StartFadeOut();
        }

        // Fade out handling
        if (_fadingOut)
        {
            // Alpha may go below zero in the last frame; the check below clamps it and
            // transitions.
            _fadeAlpha -= FadeOutSpeed * dt;

            // User skip: fade out audio volume alongside visual (lasts ~0.33s).
            // Natural end: leave audio at current volume so it plays out while visual fades.
            if (_skippedByUser && _audioInstance != null)
            {
                // Volume follows the visual alpha, so a skip silences the music over the same
                // ~0.33s.
                _audioInstance.Volume = Math.Max(0f, _fadeAlpha) * SoundManager.Instance.MusicVolume;
            }

            if (_fadeAlpha <= 0f)
            {
                _fadeAlpha = 0f;
                // Only stop audio on user skip; natural end audio completes on its own.
                if (_skippedByUser) _audioInstance?.Stop();
                // Return keeps the hint and Escape logic from running after the transition is
                // queued.
                TransitionToCharacterCreate();
                return;
            }
        }

        // Update skip hint timer
        _hintTimer += dt;

        // ESC hold-to-skip
        var keyState = Keyboard.GetState();
        // Escape is ignored during both fades, so holding it through the fade-in does not count
        // toward the 1s hold.
        if (keyState.IsKeyDown(Keys.Escape) && !_fadingOut && !_fadingIn)
        {
            _escHoldTime += dt;
            if (_escHoldTime >= EscHoldDuration)
            {
                _skippedByUser = true;
                StartFadeOut();
            }
        }
        else
        {
            // Releasing Escape before 1s resets progress; the hold must be continuous.
            _escHoldTime = 0f;
        }

        _prevKeyState = keyState;
        _sequencePlayer?.Update(gameTime);
    }

    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        Game.GraphicsDevice.Clear(Color.Black);

        var vp = Game.GraphicsDevice.Viewport;

        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

        // Draw full-screen cinematic video
        _sequencePlayer?.DrawFullscreen(spriteBatch, vp.Width, vp.Height, _fadeAlpha, true);

        // Skip hint + hold-progress circle after 1.5s
        if (_hintTimer > SkipHintDelay && !_fadingOut && _fadeAlpha > 0.5f)
        {
            // Fade in over 0.5s after SkipHintDelay
            float hintAlpha = Math.Min(1.0f, (_hintTimer - SkipHintDelay) * 2.0f) * _fadeAlpha * 0.6f;

            var hintFont = Game.FontSystem.GetFont(13f);
            string hintText = "Hold ESC to skip";
            var hintSize = hintFont.MeasureString(hintText);

            // Position hint text at right of screen, leaving room for the circle and its gap
            float textX = vp.Width - hintSize.X - 20f - (CircleRadius * 2 + 8);
            float textY = vp.Height - hintSize.Y - 20f;

            // Shadow
            hintFont.DrawText(spriteBatch, hintText,
                new Vector2(textX + 1f, textY + 1f),
                Color.Black * hintAlpha);
            hintFont.DrawText(spriteBatch, hintText,
                new Vector2(textX, textY),
                Color.White * hintAlpha);

            // Circle progress indicator right of the text
            float circleCx = textX + hintSize.X + 8f + CircleRadius;
            float circleCy = textY + hintSize.Y / 2f;
            float holdProgress = Math.Clamp(_escHoldTime / EscHoldDuration, 0f, 1f);

            DrawSkipCircle(spriteBatch, circleCx, circleCy, CircleRadius, holdProgress, hintAlpha);
        }

        spriteBatch.End();
    }

    /// <summary>Draws an ESC skip circle: outline (dim) + progress arc using pixel quad strips.</summary>
    private void DrawSkipCircle(
        SpriteBatch spriteBatch, float cx, float cy, int radius,
        float progress, float alpha)
    {
        var pixel = Game1.Instance.Pixel;
        if (pixel == null) return;

        // Dim outline
        DrawCircleOutline(spriteBatch, pixel, cx, cy, radius,
            Color.White * (alpha * 0.3f), 2);

        // Progress fill: arc from -90° clockwise
        if (progress > 0f)
        {
            // Progress rounds down to whole segments, so the arc stays empty until progress
            // reaches 1/32 and fills fully only at 1.0.
            int filled = (int)(CircleSegments * progress);
            for (int i = 0; i < filled; i++)
            {
                // Starting at -π/2 puts the first segment at 12 o'clock; increasing angles run
                // clockwise because screen Y points down.
                float a1 = -MathF.PI * 0.5f + (i * MathF.PI * 2f / CircleSegments);
                float a2 = -MathF.PI * 0.5f + ((i + 1) * MathF.PI * 2f / CircleSegments);

                float x1 = cx + MathF.Cos(a1) * radius;
                float y1 = cy + MathF.Sin(a1) * radius;
                float x2 = cx + MathF.Cos(a2) * radius;
                float y2 = cy + MathF.Sin(a2) * radius;

                DrawLine(spriteBatch, pixel, x1, y1, x2, y2, Color.White * alpha, 2);
            }
        }
    }

    /// <summary>Draws a circle outline by connecting pixel-quad line segments.</summary>
    private void DrawCircleOutline(SpriteBatch spriteBatch,
        Texture2D pixel, float cx, float cy, int radius,
        Color color, int thickness)
    {
        for (int i = 0; i < CircleSegments; i++)
        {
            float a1 = i * MathF.PI * 2f / CircleSegments;
            float a2 = (i + 1) * MathF.PI * 2f / CircleSegments;

            float x1 = cx + MathF.Cos(a1) * radius;
            float y1 = cy + MathF.Sin(a1) * radius;
            float x2 = cx + MathF.Cos(a2) * radius;
            float y2 = cy + MathF.Sin(a2) * radius;

            DrawLine(spriteBatch, pixel, x1, y1, x2, y2, color, thickness);
        }
    }

    /// <summary>Draws a line between two points using a rotated pixel quad.</summary>
    private static void DrawLine(SpriteBatch spriteBatch,
        Texture2D pixel, float x1, float y1, float x2, float y2,
        Color color, int thickness)
    {
        float dx = x2 - x1;
        float dy = y2 - y1;
        float len = MathF.Sqrt(dx * dx + dy * dy);
        float angle = MathF.Atan2(dy, dx);

        // A 1x1 pixel scaled to len by thickness and rotated about its top-left corner forms the
        // line.
        spriteBatch.Draw(pixel,
            new Vector2(x1, y1),
            null,
            color,
            angle,
            Vector2.Zero,
            new Vector2(len, thickness),
            SpriteEffects.None,
            0f);
    }

    private void OnVideoComplete()
    {
        // The video may end after a fade-out already began from the timer or a skip; this avoids
        // restarting it.
        if (!_fadingOut && !_transitioning)
        {
            StartFadeOut();
        }
    }

    private void StartFadeOut()
    {
        _fadingOut = true;
        _fadingIn = false;
    }

    // ─── Transition to character creation ────────────────────────────────────

    private void TransitionToCharacterCreate()
    {
        if (_transitioning) return;
        _transitioning = true;

        // Take ownership of audio so Dispose doesn't stop it during the fade-out
        var audioInstance = _audioInstance;
        _audioInstance = null;

        // The account id and bar textures carry over unchanged into character creation.
        var charCreateScene = new CharacterCreateScene(Game, _gameClient,
            _barTop, _barBottom, _accountId, audioInstance, _barShine);
        Game.SceneManager.ChangeScene(charCreateScene);
        LogFile.Write("[NewBornVideoScene] Transitioning to character creation.");
    }

    public override void Dispose()
    {
        // Only stop audio on user skip or if it never started; natural end path lets the audio finish
        if (_skippedByUser || !_audioStarted)
        {
            _audioInstance?.Stop();
            _audioInstance?.Dispose();
        }
        _sequencePlayer?.Dispose();
        base.Dispose();
    }
}
