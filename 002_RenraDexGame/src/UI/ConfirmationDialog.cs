/*
 * Shows a modal Yes/No dialog over a darkened screen that fades in and sends a click or key press
 * to one of two caller-supplied callbacks. Show stores the message, labels and callbacks and makes
 * the dialog visible. Draw measures the wrapped text, sizes and centres the box, lets the current
 * layout adjust it, and caches the hit rectangles. Update tests the mouse against those cached
 * rectangles, so hover and clicks use the geometry of the last drawn frame. Until the first Draw
 * the rectangles are empty and no button can be clicked.
 */
namespace RenraDex.Game.UI;

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;

/// <summary>
/// A modal confirmation dialog with Yes/No buttons.
/// </summary>
public class ConfirmationDialog : IUiSurface
{
    private bool _isVisible;
    private string _message = string.Empty;
    private string _title = string.Empty;
    private string _yesLabel = "Yes";
    private string _noLabel = "No";

    private const int MaxWidth = 400;
    private const int MinWidth = 250;
    private const int Padding = 20;
    private const int ButtonWidth = 80;
    private const int ButtonHeight = 32;
    private const int ButtonSpacing = 20;
    private const int BorderWidth = 2;
    /// <summary>
    /// Alpha gained per second: at 8, the dialog goes from transparent to opaque in 0.125 s.
    /// </summary>
    private const float FadeSpeed = 8f;

    /// <summary>
    /// Runs from 0 to 1 and scales every colour drawn, including the screen overlay.
    /// </summary>
    private float _fadeAlpha;
    private bool _yesHovered;
    private bool _noHovered;
    /// <summary>
    /// Previous input states let Update react only to the frame where a button or key changes from
    /// up to down.
    /// </summary>
    private MouseState _previousMouseState;
    private KeyboardState _previousKeyState;

    // Hit-rects cached during Draw
    private Rectangle _boxRect;
    /// <summary>
    /// Written by Draw, read by Update and IsMouseOver, and shifted by UiMove.
    /// </summary>
    private Rectangle _yesButtonRect;
    private Rectangle _noButtonRect;

    // Callbacks
    private Action? _onConfirm;
    private Action? _onCancel;

    /// <summary>
    /// Accumulated drag offset, added to the centred position on every Draw.
    /// </summary>
    private Point _uiOffset;

    public bool IsVisible => _isVisible;

    /// <summary>
    /// Shows a confirmation dialog with optional custom button labels.
    /// </summary>
    public void Show(string message, string title = "",
                     Action? onConfirm = null, Action? onCancel = null,
                     string yesLabel = "Yes", string noLabel = "No")
    {
        _message = message;
        _title = title;
        _onConfirm = onConfirm;
        _onCancel = onCancel;
        _yesLabel = yesLabel;
        _noLabel = noLabel;
        _isVisible = true;
        _fadeAlpha = 0f;
        // Seeding the previous key state means a key already held when Show runs, such as the
        // Enter that opened the dialog, is not seen as a new press.
        _previousKeyState = Keyboard.GetState();
    }

    /// <summary>
    /// Hides the dialog without firing callbacks.
    /// </summary>
    public void Hide()
    {
        // Clearing the callbacks means a later input cannot fire actions left over from this
        // dialog.
        _isVisible = false;
        _onConfirm = null;
        _onCancel = null;
    }

    /// <summary>
    /// Updates input handling for Yes/No button clicks and keyboard shortcuts.
    /// </summary>
    public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState)
    {
        if (!_isVisible)
            return;

        // Fade in
        if (_fadeAlpha < 1f)
            _fadeAlpha = Math.Min(1f, _fadeAlpha + (float)gameTime.ElapsedGameTime.TotalSeconds * FadeSpeed);

        Point mousePos = new(mouseState.X, mouseState.Y);
        _yesHovered = _yesButtonRect.Contains(mousePos);
        _noHovered = _noButtonRect.Contains(mousePos);

        // Left-click on buttons
        if (mouseState.LeftButton == ButtonState.Pressed
            && _previousMouseState.LeftButton == ButtonState.Released)
        {
            if (_yesHovered)
            {
                // The callback is copied first because Hide nulls the field. Invoking it after
                // Hide lets the callback call Show again without that new dialog being closed.
                var cb = _onConfirm;
                Hide();
                cb?.Invoke();
            }
            else if (_noHovered)
            {
                var cb = _onCancel;
                Hide();
                cb?.Invoke();
            }
        }

        // Keyboard shortcuts: Enter/Y = Yes, Escape/N = No
        bool enterPressed = keyState.IsKeyDown(Keys.Enter) && !_previousKeyState.IsKeyDown(Keys.Enter);
        // If a click already closed the dialog this frame, the callbacks are null, so a key
        // pressed in the same frame invokes nothing.
        bool yPressed = keyState.IsKeyDown(Keys.Y) && !_previousKeyState.IsKeyDown(Keys.Y);
        bool escPressed = keyState.IsKeyDown(Keys.Escape) && !_previousKeyState.IsKeyDown(Keys.Escape);
        bool nPressed = keyState.IsKeyDown(Keys.N) && !_previousKeyState.IsKeyDown(Keys.N);

        // Confirm keys are checked first, so pressing Enter and Escape together confirms.
        if (enterPressed || yPressed)
        {
            var cb = _onConfirm;
            Hide();
            cb?.Invoke();
        }
        else if (escPressed || nPressed)
        {
            var cb = _onCancel;
            Hide();
            cb?.Invoke();
        }

        // These are saved on every visible frame, including the frame that closes the dialog.
        _previousMouseState = mouseState;
        _previousKeyState = keyState;
    }

    /// <summary>
    /// Returns true if the mouse position is over the dialog box.
    /// </summary>
    public bool IsMouseOver(int mouseX, int mouseY)
    {
        return _isVisible && _boxRect.Contains(mouseX, mouseY);
    }

    /// <summary>
    /// Draws the confirmation dialog.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Texture2D pixel,
                     SpriteFontBase? font, SpriteFontBase? titleFont,
                     int screenWidth, int screenHeight)
    {
        // Without a pixel texture or body font nothing is drawn, and the hit rectangles keep their
        // previous values.
        if (!_isVisible || pixel == null || font == null)
            return;

        // --- Measure text ---
        const int buttonRowWidth = ButtonWidth * 2 + ButtonSpacing;
        // This leaves 20 px of padding on each side of the 400 px maximum box width.
        const float textMaxWidth = MaxWidth - 40f;
        var lines = WrapMessage(_message, font, textMaxWidth);

        // Measure actual longest line
        float longestLineWidth = 0f;
        foreach (var line in lines)
        {
            float lw = font.MeasureString(line).X;
            if (lw > longestLineWidth) longestLineWidth = lw;
        }

        // Measuring "Hg" covers both ascender and descender, giving one height for every line.
        float lineHeight = font.MeasureString("Hg").Y;
        int textBlockHeight = (int)(lineHeight * lines.Count);

        // For example, a 100 px line gives 140, which is raised to 250. A 500 px line gives 540,
        // which is capped at 400.
        int boxWidth = Math.Max(MinWidth, Math.Min(MaxWidth, (int)longestLineWidth + 40));
        boxWidth = Math.Max(boxWidth, buttonRowWidth + 40);

        int titleH = string.IsNullOrEmpty(_title) ? 0 : 30;
        // For example, a title plus two 20 px lines gives 30 + 40 + 60 + 32 = 162.
        int boxHeight = titleH + textBlockHeight + 60 + ButtonHeight;

        int boxX = (screenWidth - boxWidth) / 2 + _uiOffset.X;
        int boxY = (screenHeight - boxHeight) / 2 + _uiOffset.Y;
        _boxRect = new Rectangle(boxX, boxY, boxWidth, boxHeight);
        // The box coordinates are read back after this call, so the buttons and text follow
        // whatever _boxRect holds afterwards.
        UiSurfaceLayout.Current?.ArrangeMeasured(this);
        boxX = _boxRect.X;
        boxY = _boxRect.Y;

        // Button positions (bottom area)
        int btnY = boxY + boxHeight - ButtonHeight - 20;
        int totalButtonWidth = ButtonWidth * 2 + ButtonSpacing;
        int btnStartX = boxX + (boxWidth - totalButtonWidth) / 2;
        _yesButtonRect = new Rectangle(btnStartX, btnY, ButtonWidth, ButtonHeight);
        _noButtonRect = new Rectangle(btnStartX + ButtonWidth + ButtonSpacing, btnY, ButtonWidth, ButtonHeight);

        // --- Overlay (darken screen behind dialog) ---
        spriteBatch.Draw(pixel,
            new Rectangle(0, 0, screenWidth, screenHeight),
            new Color(0, 0, 0) * (0.6f * _fadeAlpha));

        var pal = new ThemePalette();
        ProceduralUI.DrawPanel(spriteBatch, pixel, _boxRect, pal, null, null, null, _fadeAlpha);

        // --- Title ---
        int textY = boxY + 20;
        if (!string.IsNullOrEmpty(_title) && titleFont != null)
        {
            ProceduralUI.DrawCartouche(spriteBatch, pixel,
                new Rectangle(_boxRect.X + 10, _boxRect.Y + 8, boxWidth - 20, 30),
                pal, _title, titleFont, null, UiIcon.Quests, _fadeAlpha);
            textY += titleH;
        }

        // --- Message text (word-wrapped) ---
        foreach (var line in lines)
        {
            var size = font.MeasureString(line);
            // Each line is centred on its own, so wrapped lines of different widths stay centred.
            int lineX = boxX + (boxWidth - (int)size.X) / 2;
            font.DrawText(spriteBatch, line, new Vector2(lineX, textY),
                          Color.White * _fadeAlpha);
            textY += (int)lineHeight;
        }

        // --- Yes button ---
        var fxFont = font;
        ProceduralUI.DrawButton(spriteBatch, pixel, _yesButtonRect, pal,
                                _yesHovered ? ProceduralUI.ButtonState.Hover
                                          : ProceduralUI.ButtonState.Normal,
                                _fadeAlpha);
        var yesTextSize = fxFont.MeasureString(_yesLabel);
        // The label is centred within the button, using its measured size.
        int yesTx = _yesButtonRect.X + (_yesButtonRect.Width - (int)yesTextSize.X) / 2;
        int yesTy = _yesButtonRect.Y + (_yesButtonRect.Height - (int)yesTextSize.Y) / 2;
        fxFont.DrawText(spriteBatch, _yesLabel,
                      new Vector2(yesTx, yesTy),
                      Color.White * _fadeAlpha);

        // --- No button ---
        ProceduralUI.DrawButton(spriteBatch, pixel, _noButtonRect, pal,
                                _noHovered ? ProceduralUI.ButtonState.Hover
                                          : ProceduralUI.ButtonState.Normal,
                                _fadeAlpha);
        var noTextSize = fxFont.MeasureString(_noLabel);
        int noTx = _noButtonRect.X + (_noButtonRect.Width - (int)noTextSize.X) / 2;
        int noTy = _noButtonRect.Y + (_noButtonRect.Height - (int)noTextSize.Y) / 2;
        fxFont.DrawText(spriteBatch, _noLabel,
                      new Vector2(noTx, noTy),
                      Color.White * _fadeAlpha);
    }

    /// <summary>
    /// Word-wraps text into lines that fit within the given pixel width.
    /// </summary>
    private static List<string> WrapMessage(string text, SpriteFontBase font, float maxWidth)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            result.Add(string.Empty);
            return result;
        }

        // The text is split on single spaces. A word wider than maxWidth is not broken and ends up
        // on a line of its own.
        var words = text.Split(' ');
        string currentLine = string.Empty;

        foreach (var word in words)
        {
            var testLine = currentLine.Length == 0 ? word : currentLine + " " + word;
            float testWidth = font.MeasureString(testLine).X;
            // The non-empty check keeps an overlong first word on the current line instead of
            // adding an empty line.
            if (testWidth > maxWidth && currentLine.Length > 0)
            {
                result.Add(currentLine);
                currentLine = word;
            }
            else
            {
                currentLine = testLine;
            }
        }

        if (currentLine.Length > 0)
            result.Add(currentLine);

        return result;
    }

    bool IUiSurface.UiVisible => IsVisible;
    Rectangle IUiSurface.UiBounds => _boxRect;
    /// <summary>
    /// The drag handle is a strip along the top of the box, ButtonHeight tall and 44 px narrower
    /// than the box.
    /// </summary>
    Rectangle IUiSurface.UiDragBounds => new(_boxRect.X, _boxRect.Y, Math.Max(0, _boxRect.Width - 44), ButtonHeight);
    /// <summary>
    /// Moving the cached rectangles as well as the offset keeps hit tests correct before the next
    /// Draw recomputes them.
    /// </summary>
    void IUiSurface.UiMove(Point d) { _uiOffset += d; _boxRect.Offset(d); _yesButtonRect.Offset(d); _noButtonRect.Offset(d); }
}
