/*
 * Shows a timed splash screen with a title, a progress bar that fills over two seconds and a skip
 * hint, then hands control to a new IntroScene. LoadContent seeds the previous keyboard and mouse
 * states, and OnEnter zeroes the timers. Update advances those timers and detects a newly pressed
 * key or a fresh left click; either event, or the timer running out, changes the scene. Draw reads
 * the same timers to animate the glow, shimmer, twinkling particles and hint, all inside one
 * SpriteBatch Begin/End pass built from rectangles of the game's Pixel texture.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;
using Game1 = RenraDex.Game.Game1;
using LogFile = RenraDex.Core.LogFile;

namespace RenraDex.Game.Scenes;

/// <summary>
/// Boot screen with title text and loading animation.
/// </summary>
public class BootScene : Scene
{
    /// <summary>
    /// Last frame's input, compared with the current frame to find presses that are new rather than
    /// held.
    /// </summary>
    private KeyboardState _previousKeyState;
    private MouseState _previousMouseState;
    /// <summary>
    /// Kept between 0 and 1; Draw turns it into the bar width and the percentage.
    /// </summary>
    private float _loadProgress;
    private float _elapsedTime;
    private const float LoadingDuration = 2f;
    
    // Animated background effect
    private float _pulseTime;
    /// <summary>
    /// Advances at the same rate as _pulseTime, but only the background particles read it.
    /// </summary>
    private float _particleTime;

    public BootScene(Game1 game) : base(game)
    {
    }

    public override void LoadContent()
    {
        base.LoadContent();
        // Seeding with the current state means a key or button already down when the scene loads
        // is not treated as a new press.
        _previousKeyState = Keyboard.GetState();
        _previousMouseState = Mouse.GetState();
        LogFile.Write("[BootScene] Loading boot scene");
    }

    public override void OnEnter()
    {
        // Resetting here restarts the bar from zero each time the scene is entered; the stored
        // input states are not reset.
        _loadProgress = 0f;
        _elapsedTime = 0f;
        _pulseTime = 0f;
        _particleTime = 0f;
    }

    public override void Update(GameTime gameTime)
    {
        var keyState = Keyboard.GetState();
        var mouseState = Mouse.GetState();
        var dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

        // Animation updates
        _pulseTime += dt;
        _particleTime += dt;

        // Skip boot screen on any key press (only check NEW key presses)
        bool anyKeyPressed = false;
        var pressedKeys = keyState.GetPressedKeys();
        foreach (var key in pressedKeys)
        {
            // Only a key that was up last frame counts, so holding a key does not skip.
            if (!_previousKeyState.IsKeyDown(key))
            {
                anyKeyPressed = true;
                break;
            }
        }

        // Also skip on mouse click (only if it's a NEW click, not held from login)
        if (mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
        {
            anyKeyPressed = true;
        }

        // Stored after both comparisons, so next frame compares against this frame's input.
        _previousKeyState = keyState;
        _previousMouseState = mouseState;
        _elapsedTime += dt;

        // Update load progress (simulated loading animation)
        _loadProgress = System.Math.Min(_elapsedTime / LoadingDuration, 1f);

        // Transition to the intro after loading completes or on new input
        if (anyKeyPressed || _elapsedTime >= LoadingDuration)
        {
            // A fresh IntroScene is created on every call.
            TransitionToLogin();
        }
    }

    private void TransitionToLogin()
    {
        LogFile.Write("[BootScene] Transitioning to IntroScene");
        Game.SceneManager.ChangeScene(new IntroScene(Game));
    }

    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        var viewport = Game.GraphicsDevice.Viewport;
        var pixel = Game.Pixel;
        var titleFont = Game.FontSystem.GetFont(32);
        var smallFont = Game.FontSystem.GetFont(14);

        spriteBatch.Begin();

        // Animated dark gradient background
        DrawAnimatedBackground(spriteBatch, pixel, viewport);

        // Draw main title with glow effect
        var titleText = "Forge Conquer";
        var titleSize = titleFont.MeasureString(titleText);
        
        // Glow effect (pulsing)
        float glowIntensity = 0.8f + 0.2f * (float)System.Math.Sin(_pulseTime * 2f);
        // Sin(2t) makes glowIntensity swing between 0.6 and 1.0 about every 3.14 s; multiplying
        // the Color scales its alpha too.
        var glowColor = Color.Gold * glowIntensity;
        
        titleFont.DrawText(spriteBatch, titleText, 
            new Vector2((viewport.Width - titleSize.X) / 2, viewport.Height / 2 - 80), 
            glowColor);

        // Loading bar
        int barWidth = 400;
        int barHeight = 8;
        // Centred horizontally; on a 1280-pixel-wide viewport barX is (1280 - 400) / 2 = 440.
        int barX = (viewport.Width - barWidth) / 2;
        int barY = viewport.Height / 2 + 20;

        // Bar border
        spriteBatch.Draw(pixel, new Rectangle(barX - 2, barY - 2, barWidth + 4, barHeight + 4), Color.DarkGoldenrod);

        // Bar background
        spriteBatch.Draw(pixel, new Rectangle(barX, barY, barWidth, barHeight), new Color(30, 30, 40));

        // Progress fill
        int fillWidth = (int)(barWidth * _loadProgress);
        // The cast truncates, so at progress 0.333 the fill is 133 pixels, and at exactly zero
        // nothing is drawn.
        if (fillWidth > 0)
        {
            spriteBatch.Draw(pixel, new Rectangle(barX, barY, fillWidth, barHeight), Color.Gold);
            
            // Shimmer effect on progress bar
            float shimmerPos = (_pulseTime * 100f) % (barWidth + 50) - 25;
            // The highlight sweeps from -25 to 425 at 100 px/s and wraps every 4.5 s; at
            // _pulseTime 1.5 it sits at 150 % 450 - 25 = 125. It shows only while inside the
            // filled part.
            if (shimmerPos < fillWidth && shimmerPos > 0)
            {
                // Clipped so the highlight never passes the end of the fill; with a 130-pixel fill
                // and position 125 it is 5 pixels wide.
                int shimmerWidth = System.Math.Min(25, fillWidth - (int)shimmerPos);
                if (shimmerWidth > 0)
                {
                    spriteBatch.Draw(pixel, 
                        new Rectangle(barX + (int)shimmerPos, barY, shimmerWidth, barHeight), 
                        Color.White * 0.5f);
                }
            }
        }

        // Loading text
        string loadingText = "Loading...";
        var loadingSize = smallFont.MeasureString(loadingText);
        smallFont.DrawText(spriteBatch, loadingText, 
            new Vector2((viewport.Width - loadingSize.X) / 2, barY + 20), 
            Color.White * 0.8f);

        // Percentage
        string percentText = $"{(int)(_loadProgress * 100)}%";
        // Truncated, so 0.999 shows "99%" and only full progress shows "100%".
        var percentSize = smallFont.MeasureString(percentText);
        smallFont.DrawText(spriteBatch, percentText, 
            new Vector2((viewport.Width - percentSize.X) / 2, barY + 40), 
            Color.Gold);

        // Press key hint (pulsing)
        float hintAlpha = 0.5f + 0.3f * (float)System.Math.Sin(_pulseTime * 3f);
        // hintAlpha oscillates between 0.2 and 0.8.
        string smallText = "Press any key to skip";
        var smallSize = smallFont.MeasureString(smallText);
        // Right-aligned, 20 pixels in from the right edge and 30 up from the bottom.
        smallFont.DrawText(spriteBatch, smallText, 
            new Vector2(viewport.Width - smallSize.X - 20, viewport.Height - 30), 
            Color.White * hintAlpha);

        spriteBatch.End();
    }

    /// <summary>
    /// Runs inside Draw's Begin/End pair, so everything it draws sits under the title and bar.
    /// </summary>
    private void DrawAnimatedBackground(SpriteBatch spriteBatch, Texture2D pixel, Viewport viewport)
    {
        // Dark blue-purple gradient background
        spriteBatch.Draw(pixel, new Rectangle(0, 0, viewport.Width, viewport.Height), new Color(15, 20, 35));
        
        // Twinkling particles effect
        var random = new System.Random(42); // Fixed seed for consistent particle positions
        // Reseeding with 42 every frame replays the same random sequence, so positions, sizes and
        // twinkle rates stay fixed and only _particleTime moves; adding or reordering Next calls
        // shifts every particle.
        for (int i = 0; i < 50; i++)
        {
            float baseX = random.Next(viewport.Width);
            float baseY = random.Next(viewport.Height);
            // Size is 1 to 3 pixels.
            float size = 1 + random.Next(3);
            
            // Particle pulsing glow
            float glow = 0.3f + 0.7f * (float)System.Math.Sin(_particleTime * (1 + random.NextDouble()) + i);
            
            // Each particle twinkles at 1 to 2 times the base rate, and the index i offsets its
            // phase so they do not pulse in step.
            spriteBatch.Draw(pixel, 
                new Rectangle((int)baseX, (int)baseY, (int)size, (int)size), 
                Color.White * glow * 0.5f);
        }
        
        // Vignette effect (darker edges)
        int vignetteSize = 200;
        // Each pass draws 1-pixel lines on all four edges, 800 draws per frame; alpha rises from 0
        // on the outermost line to just under 0.3 at 199 pixels in, and the lines overlap in the
        // corners.
        for (int i = 0; i < vignetteSize; i++)
        {
            float alpha = (float)i / vignetteSize * 0.3f;
            spriteBatch.Draw(pixel, new Rectangle(0, i, viewport.Width, 1), Color.Black * alpha);
            spriteBatch.Draw(pixel, new Rectangle(0, viewport.Height - i - 1, viewport.Width, 1), Color.Black * alpha);
            spriteBatch.Draw(pixel, new Rectangle(i, 0, 1, viewport.Height), Color.Black * alpha);
            spriteBatch.Draw(pixel, new Rectangle(viewport.Width - i - 1, 0, 1, viewport.Height), Color.Black * alpha);
        }
    }
}
