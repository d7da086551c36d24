/*
 * Runs an in-game modal dialog that collects a bug report title and description by polling the raw
 * keyboard, can show a screenshot thumbnail with an opt-out checkbox, and sends the report through
 * BugReportSubmitter. Show resets the state. The host then calls Update each frame to lay out the
 * rectangles, hit-test the mouse and apply typing, and calls Draw afterwards to paint from those
 * rectangles, so Update is expected to run before Draw. Sending runs asynchronously. The
 * _submitting flag locks input while a send is in flight, and _status carries the result back to
 * Draw.
 */
using RenraDex.Core;
using RenraDex.Game.Audio;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.IO;
using System.Threading.Tasks;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Modal "Report Bug" dialog. Two text fields (title, description), the
    /// monoclient.log is attached automatically. Fully in-game.
    /// </summary>
    public class BugReportWindow : IUiSurface
    {
        /// <summary>
        /// Window size in pixels. The layout in Update derives every child rectangle from these
        /// constants and the window origin.
        /// </summary>
        private const int Width = 720;
        private const int Height = 480;
        private const int Padding = 22;
        private const int TitleBarHeight = 38;
        private const int LabelHeight = 18;
        private const int TitleFieldHeight = 32;
        private const int DescFieldHeight = 160;
        private const int ButtonWidth = 130;
        private const int ButtonHeight = 36;
        private const int ButtonGap = 16;
        private const int CloseButtonSize = 26;
        /// <summary>
        /// Hard caps on field length, enforced in AppendChar and on Enter. Extra keystrokes past a
        /// cap are dropped silently.
        /// </summary>
        private const int MaxTitleLength = 100;
        private const int MaxDescriptionLength = 2000;
        /// <summary>
        /// Preview box size. When a screenshot is attached, the text fields shrink by ThumbWidth
        /// plus one Padding to make room for it.
        /// </summary>
        private const int ThumbWidth = 200;
        private const int ThumbHeight = 112;
        private const int CheckboxSize = 16;

        /// <summary>
        /// Called once per send. A null result is replaced by an empty string.
        /// </summary>
        private readonly Func<string> _characterNameProvider;

        private bool _isVisible;
        private int _x;
        private int _y;
        /// <summary>
        /// Stays false until the first Update centres the window or UiMove sets the position. After
        /// that, Update never recentres.
        /// </summary>
        private bool _positionInitialized;

        private string _title = string.Empty;
        private string _description = string.Empty;
        /// <summary>
        /// Chooses which string AppendChar, Backspace and the caret act on: title when true,
        /// description when false.
        /// </summary>
        private bool _titleFocused = true;
        /// <summary>
        /// Seconds into the current blink cycle, wrapped to the range 0 to 1. The caret is drawn
        /// while the value is below 0.5, so resetting it to 0 shows the caret at once after any
        /// edit.
        /// </summary>
        private float _caretBlink;

        /// <summary>
        /// Input from the previous frame. Every key and click test compares against it, so an
        /// action fires only on the frame the button or key goes down.
        /// </summary>
        private MouseState _prevMouse;
        private KeyboardState _prevKey;
        /// <summary>
        /// Layout and hit rectangles are recomputed in every Update and shifted in place by UiMove.
        /// </summary>
        private Rectangle _windowRect;
        private Rectangle _titleFieldRect;
        private Rectangle _descFieldRect;
        private Rectangle _submitRect;
        private Rectangle _cancelRect;
        private Rectangle _closeRect;
        private bool _submitHovered;
        private bool _cancelHovered;
        private bool _closeHovered;

        /// <summary>
        /// An empty string hides the status line. SubmitAsync writes "Sending...", then the
        /// submitter's message, in grey, green or red.
        /// </summary>
        private string _status = string.Empty;
        private Color _statusColor = Color.LightGray;
        /// <summary>
        /// True while a send is in flight. It blocks a second Send click and all keyboard handling.
        /// </summary>
        private bool _submitting;

        // Pending screenshot (PNG bytes). Thumbnail is decoded once into a
        // Texture2D for the preview box; checkbox lets the user opt out
        // before submit.
        private byte[]? _screenshotPng;
        /// <summary>
        /// Decoded lazily in Draw. Show disposes the old texture so each screenshot's texture is
        /// released when the dialog reopens.
        /// </summary>
        private Texture2D? _thumbnail;
        private Rectangle _checkboxRect;
        private Rectangle _thumbnailRect;
        private bool _checkboxHovered;
        /// <summary>
        /// Show resets this to true only when screenshot bytes were given, so a report opened
        /// without a screenshot starts unchecked.
        /// </summary>
        private bool _includeScreenshot = true;

        public BugReportWindow(Func<string> characterNameProvider)
        {
            _characterNameProvider = characterNameProvider;
        }

        /// <summary>
        /// Visible below opens through Show with no screenshot, so any earlier screenshot is
        /// dropped and the fields are cleared.
        /// </summary>
        public bool IsVisible => _isVisible;

        /// <summary>Opening shows a fresh report (no screenshot); closing hides it.</summary>
        public bool Visible { get => _isVisible; set { if (value && !_isVisible) Show(); else if (!value) Hide(); } }

        /// <summary>Gives the title field the keyboard focus, so typing goes to the report.</summary>
        public void BringToFront() => _titleFocused = true;

        /// <summary>Optional PNG bytes (e.g. from a screen render target). When
        /// non-null, a small thumbnail preview + "Include screenshot" checkbox
        /// appears; the user can untick to skip uploading the image.</summary>
        public void Show(byte[]? screenshotPng = null)
        {
            // Clears every input so a reopened dialog never shows the last report. The window
            // position is kept, so the dialog reappears where it was last moved.
            _isVisible = true;
            _title = string.Empty;
            _description = string.Empty;
            _titleFocused = true;
            _status = string.Empty;
            _submitting = false;
            _screenshotPng = screenshotPng;
            _thumbnail?.Dispose();
            _thumbnail = null;
            _includeScreenshot = screenshotPng != null;
        }

        /// <summary>
        /// Leaves the typed text in place. Only Show clears it. Clearing _submitting here
        /// re-enables Send if the window is reopened while an earlier send is still running.
        /// </summary>
        public void Hide()
        {
            _isVisible = false;
            _submitting = false;
        }

        /// <summary>
        /// Hidden windows report false so clicks pass through to the game.
        /// </summary>
        public bool IsMouseOver(int mouseX, int mouseY)
        {
            if (!_isVisible) return false;
            return _windowRect.Contains(mouseX, mouseY);
        }

        public void Update(GameTime gameTime, MouseState mouse, KeyboardState key, int screenW, int screenH)
        {
            if (!_isVisible) return;

            // Centres the window once. For a 1920x1080 screen, (1920-720)/2 = 600 and (1080-480)/2
            // = 300.
            if (!_positionInitialized)
            {
                _x = (screenW - Width) / 2;
                _y = (screenH - Height) / 2;
                _positionInitialized = true;
            }
            // Traced from origin (600,300): contentTop = 300+38+22 = 360, the title field starts
            // at Y 380 and ends at 412, and the description starts at 446 with height 160.
            _windowRect = new Rectangle(_x, _y, Width, Height);

            int contentTop = _y + TitleBarHeight + Padding;
            int contentWidth = Width - Padding * 2;
            // When a screenshot is attached, both fields shrink to make
            // room for the thumbnail at the right.
            int titleFieldWidth = _screenshotPng != null
                ? Width - Padding * 2 - ThumbWidth - Padding
                : contentWidth;
            // With a screenshot the width is 720-44-200-22 = 454. Without one it is the full
            // content width of 676.
            _titleFieldRect = new Rectangle(_x + Padding, contentTop + LabelHeight + 2, titleFieldWidth, TitleFieldHeight);
            int descTop = _titleFieldRect.Bottom + 14;
            _descFieldRect = new Rectangle(_x + Padding, descTop + LabelHeight + 2, titleFieldWidth, DescFieldHeight);
            // The thumbnail's top is aligned with the title field, against the right padding: at
            // origin 600 it sits at X 1098, Y 380, and ends at 492. The checkbox goes 10 pixels
            // below it, at Y 502.
            _thumbnailRect = new Rectangle(
                _x + Width - Padding - ThumbWidth,
                _titleFieldRect.Y,
                ThumbWidth,
                ThumbHeight);
            _checkboxRect = new Rectangle(
                _thumbnailRect.X,
                _thumbnailRect.Bottom + 10,
                CheckboxSize,
                CheckboxSize);

            // Send and Cancel sit centred as a pair 22 pixels above the bottom edge. The pair is
            // 2*130+16 = 276 wide, so with origin 600, Send starts at X 822 and Cancel at 968.
            int buttonsY = _y + Height - Padding - ButtonHeight;
            int totalButtonsW = ButtonWidth * 2 + ButtonGap;
            int buttonsX = _x + (Width - totalButtonsW) / 2;
            _submitRect = new Rectangle(buttonsX, buttonsY, ButtonWidth, ButtonHeight);
            _cancelRect = new Rectangle(buttonsX + ButtonWidth + ButtonGap, buttonsY, ButtonWidth, ButtonHeight);
            // The close button sits in the title bar's right corner, 6 pixels from the top.
            _closeRect = new Rectangle(
                _x + Width - Padding - CloseButtonSize,
                _y + 6,
                CloseButtonSize, CloseButtonSize);

            Point mp = new Point(mouse.X, mouse.Y);
            _submitHovered = _submitRect.Contains(mp);
            _cancelHovered = _cancelRect.Contains(mp);
            _closeHovered = _closeRect.Contains(mp);
            // Hit area covers checkbox box + its label so the whole row works.
            _checkboxHovered = _screenshotPng != null &&
                new Rectangle(_checkboxRect.X, _checkboxRect.Y, CheckboxSize + ThumbWidth, CheckboxSize)
                .Contains(mp);

            // Only a fresh press counts: the button must be down now and up on the previous frame.
            // The branches are checked in priority order and at most one acts per click.
            if (mouse.LeftButton == ButtonState.Pressed && _prevMouse.LeftButton == ButtonState.Released)
            {
                // Close and Cancel return early after saving the input state. Otherwise the next
                // frame would see a stale previous state and could fire again.
                if (_closeHovered || _cancelHovered)
                {
                    SoundManager.Instance.PlayButtonClick();
                    Hide();
                    _prevMouse = mouse;
                    _prevKey = key;
                    return;
                }
                // Fire-and-forget. The send continues across frames and reports back through
                // _status.
                if (_submitHovered && !_submitting)
                {
                    SoundManager.Instance.PlayButtonClick();
                    _ = SubmitAsync();
                }
                else if (_checkboxHovered)
                {
                    _includeScreenshot = !_includeScreenshot;
                    SoundManager.Instance.PlayButtonClick();
                }
                else if (_titleFieldRect.Contains(mp))
                {
                    _titleFocused = true;
                    _caretBlink = 0;
                }
                else if (_descFieldRect.Contains(mp))
                {
                    _titleFocused = false;
                    _caretBlink = 0;
                }
            }

            // Typing is processed after clicks, so a click that moves focus takes effect before
            // the same frame's keystrokes.
            HandleTextInput(key);

            _caretBlink += (float)gameTime.ElapsedGameTime.TotalSeconds;
            if (_caretBlink > 1f) _caretBlink -= 1f;

            _prevMouse = mouse;
            _prevKey = key;
        }

        /// <summary>
        /// Keyboard input is edge-triggered per key, so holding a key types it once with no
        /// auto-repeat. Escape and Tab return immediately, which discards any other keys pressed in
        /// that frame.
        /// </summary>
        private void HandleTextInput(KeyboardState key)
        {
            // While a send is running, even Escape is ignored. The mouse Close and Cancel buttons
            // still work.
            if (_submitting) return;

            if (key.IsKeyDown(Keys.Escape) && !_prevKey.IsKeyDown(Keys.Escape))
            {
                Hide();
                return;
            }
            if (key.IsKeyDown(Keys.Tab) && !_prevKey.IsKeyDown(Keys.Tab))
            {
                _titleFocused = !_titleFocused;
                _caretBlink = 0;
                return;
            }

            // Shift is read as a held state, not an edge, so it applies to every character typed
            // in this frame.
            bool shift = key.IsKeyDown(Keys.LeftShift) || key.IsKeyDown(Keys.RightShift);

            // Backspace
            if (key.IsKeyDown(Keys.Back) && !_prevKey.IsKeyDown(Keys.Back))
            {
                // Backspace only removes the last character, because the caret is always at the
                // end of the text.
                if (_titleFocused && _title.Length > 0)
                    _title = _title.Substring(0, _title.Length - 1);
                else if (!_titleFocused && _description.Length > 0)
                    _description = _description.Substring(0, _description.Length - 1);
                _caretBlink = 0;
            }

            // Enter: in title field, moves to description; in description,
            // adds a newline (multi-line input).
            if (key.IsKeyDown(Keys.Enter) && !_prevKey.IsKeyDown(Keys.Enter))
            {
                // Enter in the title moves focus to the description and inserts no character. In
                // the description, a newline counts against the 2000-character cap like any other
                // character.
                if (_titleFocused)
                {
                    _titleFocused = false;
                }
                else if (_description.Length < MaxDescriptionLength)
                {
                    _description += "\n";
                }
                _caretBlink = 0;
            }

            // Letters
            for (Keys k = Keys.A; k <= Keys.Z; k++)
            {
                if (key.IsKeyDown(k) && !_prevKey.IsKeyDown(k))
                {
                    // The letter keys are contiguous in the Keys enum, so the offset from Keys.A
                    // maps directly to 'a' through 'z'. For example, Keys.C gives offset 2 and the
                    // letter 'c', or 'C' with Shift.
                    char c = (char)('a' + (k - Keys.A));
                    AppendChar(shift ? char.ToUpper(c) : c);
                }
            }

            // Digits (handle symbols with shift).
            for (Keys k = Keys.D0; k <= Keys.D9; k++)
            {
                if (key.IsKeyDown(k) && !_prevKey.IsKeyDown(k))
                {
                    // The top-row digits are also contiguous. With Shift, ShiftSymbol maps them by
                    // a US layout, for example 2 to '@'.
                    int n = (int)(k - Keys.D0);
                    char c = (char)(shift ? ShiftSymbol(n) : ('0' + n));
                    AppendChar(c);
                }
            }

            // Numpad
            for (Keys k = Keys.NumPad0; k <= Keys.NumPad9; k++)
            {
                if (key.IsKeyDown(k) && !_prevKey.IsKeyDown(k))
                {
                    // Numpad keys ignore Shift and always give digits.
                    AppendChar((char)('0' + (k - Keys.NumPad0)));
                }
            }

            // Space
            if (key.IsKeyDown(Keys.Space) && !_prevKey.IsKeyDown(Keys.Space))
                AppendChar(' ');

            // Punctuation
            if (key.IsKeyDown(Keys.OemPeriod) && !_prevKey.IsKeyDown(Keys.OemPeriod))
                AppendChar(shift ? '>' : '.');
            // The punctuation keys follow a fixed US layout, whatever keyboard layout the user
            // has.
            if (key.IsKeyDown(Keys.OemComma) && !_prevKey.IsKeyDown(Keys.OemComma))
                AppendChar(shift ? '<' : ',');
            if (key.IsKeyDown(Keys.OemMinus) && !_prevKey.IsKeyDown(Keys.OemMinus))
                AppendChar(shift ? '_' : '-');
            if (key.IsKeyDown(Keys.OemQuestion) && !_prevKey.IsKeyDown(Keys.OemQuestion))
                AppendChar(shift ? '?' : '/');
            if (key.IsKeyDown(Keys.OemSemicolon) && !_prevKey.IsKeyDown(Keys.OemSemicolon))
                AppendChar(shift ? ':' : ';');
            if (key.IsKeyDown(Keys.OemQuotes) && !_prevKey.IsKeyDown(Keys.OemQuotes))
                AppendChar(shift ? '"' : '\'');
            if (key.IsKeyDown(Keys.OemPlus) && !_prevKey.IsKeyDown(Keys.OemPlus))
                AppendChar(shift ? '+' : '=');
        }

        /// <summary>
        /// Only 0 to 9 reach this method. The default arm returns the digit itself.
        /// </summary>
        private static char ShiftSymbol(int n) => n switch
        {
            0 => ')', 1 => '!', 2 => '@', 3 => '#', 4 => '$',
            5 => '%', 6 => '^', 7 => '&', 8 => '*', 9 => '(',
            _ => (char)('0' + n),
        };

        /// <summary>
        /// Appends at the end of the focused field unless the field is at its cap.
        /// </summary>
        private void AppendChar(char c)
        {
            if (_titleFocused)
            {
                if (_title.Length < MaxTitleLength) _title += c;
            }
            else
            {
                if (_description.Length < MaxDescriptionLength) _description += c;
            }
            _caretBlink = 0;
        }

        private async Task SubmitAsync()
        {
            // Guards against re-entry, in addition to the Send click checking _submitting first.
            if (_submitting) return;
            _submitting = true;
            _status = "Sending...";
            _statusColor = Color.LightGray;

            // Pass the screenshot bytes only when the user kept the checkbox
            // on AND we actually captured one. Null otherwise.
            var result = await BugReportSubmitter.SubmitAsync(
                _characterNameProvider() ?? "",
                _title.Trim(),
                _description.Trim(),
                _includeScreenshot ? _screenshotPng : null);
            // The flag is cleared before the result is shown, so a failed send can be retried at
            // once with the same text.
            _submitting = false;

            if (result.Success)
            {
                // The message text comes from the submitter for both success and failure. Only the
                // colour differs.
                _status = result.Message;
                _statusColor = Color.LightGreen;
                // Auto-close 1.8s after success so the user has a moment to
                // read the confirmation but doesn't have to dismiss manually.
                _ = Task.Run(async () =>
                {
                    // Runs off the game loop. If the user reopens the dialog within the 1.8
                    // seconds, this Hide still fires.
                    await Task.Delay(1800);
                    Hide();
                });
            }
            else
            {
                _status = result.Message;
                // On failure the window stays open and keeps the typed text, with the message
                // shown in light red.
                _statusColor = new Color(255, 120, 120);
            }
        }

        public void Draw(SpriteBatch sb, Texture2D pixel, FontSystem fontSystem)
        {
            // Draw reads the rectangles Update computed and changes no input state, apart from the
            // lazy thumbnail decode below.
            if (!_isVisible) return;

            // Dims the game behind the modal with a fixed 4096-pixel square at 55% black.
            sb.Draw(pixel, new Rectangle(0, 0, 4096, 4096), Color.Black * 0.55f);

            var theme = new ThemePalette();
            ProceduralUI.DrawPanel(sb, pixel, _windowRect, theme);

            // The title font falls back to the given font system when no game instance or Cinzel
            // font is available.
            var titleFontSystem = Game1.Instance?.CinzelFontSystem ?? fontSystem;
            var titleFont = titleFontSystem.GetFont(13);
            var bodyFont = fontSystem.GetFont(14);
            var labelFont = fontSystem.GetFont(12);
            var closeFont = titleFontSystem.GetFont(14);

            // The title band stops 52 pixels short of the full width, leaving the corner for the
            // close button.
            ProceduralUI.DrawCartouche(sb, pixel,
                new Rectangle(_x + 12, _y + 3, Width - 52, TitleBarHeight - 6),
                theme, "Report Bug", titleFontSystem, null, UiIcon.Report);

            ProceduralUI.DrawButton(sb, pixel, _closeRect, theme,
                _closeHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
            var closeSize = closeFont.MeasureString("X");
            closeFont.DrawText(sb, "X",
                new Vector2(_closeRect.X + (_closeRect.Width - closeSize.X) / 2f,
                            _closeRect.Y + (_closeRect.Height - closeSize.Y) / 2f - 1),
                Color.White);

            // Title field
            titleFont.DrawText(sb, $"Title ({_title.Length}/{MaxTitleLength})",
                new Vector2(_titleFieldRect.X, _titleFieldRect.Y - LabelHeight),
                new Color(190, 190, 200));
            // The title field is focused when _titleFocused is true, and the description gets the
            // opposite value, so exactly one field shows the focus border and caret.
            DrawField(sb, pixel, bodyFont, _titleFieldRect, _title, _titleFocused, singleLine: true);

            // Description field
            titleFont.DrawText(sb, $"Description ({_description.Length}/{MaxDescriptionLength})",
                new Vector2(_descFieldRect.X, _descFieldRect.Y - LabelHeight),
                new Color(190, 190, 200));
            DrawField(sb, pixel, bodyFont, _descFieldRect, _description, !_titleFocused, singleLine: false);

            // Screenshot preview (only when bytes were attached). Decode
            // lazily so we don't pay GPU memory cost when the dialog
            // appears without a screenshot.
            if (_screenshotPng != null)
            {
                // Decodes on the first Draw after Show and then reuses the texture.
                // Texture2D.FromStream needs the graphics device, which is only at hand here.
                if (_thumbnail == null)
                {
                    try
                    {
                        using var ms = new System.IO.MemoryStream(_screenshotPng);
                        _thumbnail = Texture2D.FromStream(sb.GraphicsDevice, ms);
                    }
                    catch (Exception ex)
                    {
                        // After a decode failure the bytes are cleared. The preview disappears,
                        // Update widens the fields on the next frame, and SubmitAsync sends no
                        // image even if the checkbox is still ticked.
                        LogFile.Write($"[BugReport] Thumbnail decode failed: {ex.Message}");
                        // Drop the broken bytes so submit doesn't attach garbage.
                        _screenshotPng = null;
                    }
                }

                titleFont.DrawText(sb, "Screenshot",
                    new Vector2(_thumbnailRect.X, _thumbnailRect.Y - LabelHeight),
                    new Color(190, 190, 200));
                // A dark backing fills the box, so it still shows when the texture is missing.
                sb.Draw(pixel, _thumbnailRect, new Color(10, 12, 18));
                if (_thumbnail != null)
                {
                    sb.Draw(_thumbnail, _thumbnailRect, Color.White);
                }
                // Border so it's visually a preview box, not floating art.
                var borderColor = new Color(120, 100, 60);
                // Draws a one-pixel border from four thin strips of the white pixel texture, the
                // same way as the checkbox and DrawField.
                sb.Draw(pixel, new Rectangle(_thumbnailRect.X, _thumbnailRect.Y, _thumbnailRect.Width, 1), borderColor);
                sb.Draw(pixel, new Rectangle(_thumbnailRect.X, _thumbnailRect.Bottom - 1, _thumbnailRect.Width, 1), borderColor);
                sb.Draw(pixel, new Rectangle(_thumbnailRect.X, _thumbnailRect.Y, 1, _thumbnailRect.Height), borderColor);
                sb.Draw(pixel, new Rectangle(_thumbnailRect.Right - 1, _thumbnailRect.Y, 1, _thumbnailRect.Height), borderColor);

                // Checkbox: green fill when on, dark when off. Plain rectangle
                // border + a check mark (two segments) drawn when checked.
                // Hover lightens the border.
                var checkFill = _includeScreenshot ? new Color(70, 130, 70) : new Color(40, 42, 52);
                sb.Draw(pixel, _checkboxRect, checkFill);
                var borderCb = _checkboxHovered ? new Color(220, 190, 100) : new Color(140, 140, 150);
                sb.Draw(pixel, new Rectangle(_checkboxRect.X, _checkboxRect.Y, _checkboxRect.Width, 1), borderCb);
                sb.Draw(pixel, new Rectangle(_checkboxRect.X, _checkboxRect.Bottom - 1, _checkboxRect.Width, 1), borderCb);
                sb.Draw(pixel, new Rectangle(_checkboxRect.X, _checkboxRect.Y, 1, _checkboxRect.Height), borderCb);
                sb.Draw(pixel, new Rectangle(_checkboxRect.Right - 1, _checkboxRect.Y, 1, _checkboxRect.Height), borderCb);
                if (_includeScreenshot)
                {
                    // Check mark: two short line segments.
                    var tick = new Color(255, 255, 255);
                    // A 4x2 bar and a 2x7 bar inside the 16-pixel box suggest a tick.
                    sb.Draw(pixel, new Rectangle(_checkboxRect.X + 3, _checkboxRect.Y + 7, 4, 2), tick);
                    sb.Draw(pixel, new Rectangle(_checkboxRect.X + 7, _checkboxRect.Y + 4, 2, 7), tick);
                }

                // The label lies inside the wider hit row built in Update, so clicking the text
                // also toggles the checkbox.
                labelFont.DrawText(sb, "Include screenshot",
                    new Vector2(_checkboxRect.Right + 6, _checkboxRect.Y + 1),
                    new Color(220, 220, 230));
            }

            // Footer hint: log is attached automatically.
            string hint = "monoclient.log is attached automatically. (Tab switches field · Esc closes)";
            // The hint is placed 10 pixels under the description field and moves with it.
            labelFont.DrawText(sb, hint,
                new Vector2(_x + Padding, _descFieldRect.Bottom + 10),
                new Color(160, 160, 170));

            // Buttons
            string submitText = _submitting ? "Sending..." : "Send";
            // While sending, Send is drawn disabled with the label "Sending...". The click handler
            // independently ignores it through _submitting.
            ProceduralUI.DrawIconButton(sb, pixel, _submitRect, theme,
                _submitting ? ProceduralUI.ButtonState.Disabled
                            : (_submitHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal),
                UiIcon.Report, submitText, titleFontSystem, 14);
            ProceduralUI.DrawButton(sb, pixel, _cancelRect, theme,
                _cancelHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
            string cancelText = "Cancel";
            var cancelSize = closeFont.MeasureString(cancelText);
            closeFont.DrawText(sb, cancelText,
                new Vector2(_cancelRect.X + (_cancelRect.Width - cancelSize.X) / 2f,
                            _cancelRect.Y + (_cancelRect.Height - cancelSize.Y) / 2f),
                Color.White);

            // Status / error message above buttons
            if (!string.IsNullOrEmpty(_status))
            {
                // The status line is centred on the window and sits 6 pixels above the buttons.
                var statusSize = labelFont.MeasureString(_status);
                labelFont.DrawText(sb, _status,
                    new Vector2(_x + (Width - statusSize.X) / 2f, _submitRect.Y - statusSize.Y - 6),
                    _statusColor);
            }
        }

        /// <summary>
        /// Draws one text box with its border and caret. The caret always sits after the last
        /// character, because editing only ever happens at the end of the text.
        /// </summary>
        private void DrawField(SpriteBatch sb, Texture2D pixel, SpriteFontBase font,
            Rectangle rect, string text, bool focused, bool singleLine)
        {
            Color bg = focused ? new Color(20, 22, 30) : new Color(15, 17, 22);
            sb.Draw(pixel, rect, bg);
            Color border = focused ? new Color(200, 170, 90) : new Color(80, 85, 100);
            sb.Draw(pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), border);
            sb.Draw(pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), border);
            sb.Draw(pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), border);
            sb.Draw(pixel, new Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), border);

            int textX = rect.X + 8;
            int textY = rect.Y + 6;
            int availableWidth = rect.Width - 16;
            if (singleLine)
            {
                // Show only the tail of the string when it overflows so the
                // caret stays visible during typing.
                var visible = text;
                // Drops characters from the front until the rest fits within the width minus 8
                // pixels of inner padding on each side. A long title therefore shows its most
                // recently typed end.
                while (visible.Length > 0 && font.MeasureString(visible).X > availableWidth)
                    visible = visible.Substring(1);
                font.DrawText(sb, visible, new Vector2(textX, textY), Color.White);
                if (focused && _caretBlink < 0.5f)
                {
                    // The caret goes 1 pixel right of the visible text. Its height is the measured
                    // height of "Hg", which covers ascenders and descenders.
                    float caretX = textX + font.MeasureString(visible).X + 1;
                    sb.Draw(pixel, new Rectangle((int)caretX, textY + 2,
                        1, (int)font.MeasureString("Hg").Y), Color.White);
                }
            }
            else
            {
                // Multi-line: split by \n and draw lines until the field is
                // full. Only the last (current) line shows the caret.
                var lines = text.Split('\n');
                float lineHeight = font.MeasureString("Hg").Y;
                float y = textY;
                for (int i = 0; i < lines.Length; i++)
                {
                    // Stops before a line would cross 4 pixels above the field's bottom. Extra
                    // lines are kept in the text but not shown.
                    if (y + lineHeight > rect.Bottom - 4) break;
                    font.DrawText(sb, lines[i], new Vector2(textX, y), Color.White);
                    y += lineHeight;
                }
                // Split always yields at least one element, so an empty description still gets a
                // caret at the start. Text ending in "\n" puts the caret on the empty last line.
                if (focused && _caretBlink < 0.5f && lines.Length > 0)
                {
                    int lastIdx = lines.Length - 1;
                    float lastY = textY + lastIdx * lineHeight;
                    // The caret is hidden once the last line falls below the visible rows, even
                    // though typing still goes there.
                    if (lastY + lineHeight <= rect.Bottom - 4)
                    {
                        float caretX = textX + font.MeasureString(lines[lastIdx]).X + 1;
                        sb.Draw(pixel, new Rectangle((int)caretX, (int)lastY + 2,
                            1, (int)lineHeight), Color.White);
                    }
                }
            }
        }

        // ── IUiSurface ──
        bool IUiSurface.UiVisible => IsVisible;
        /// <summary>
        /// Hit bounds reach 16 pixels above the window, beyond what IsMouseOver checks.
        /// </summary>
        Rectangle IUiSurface.UiBounds => new Rectangle(_x, _y - 16, Width, Height + 16);
        /// <summary>
        /// Dragging starts only in the top title-bar band, which is narrower than the window by
        /// twice the padding.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds => new Rectangle(_x, _y, Width - Padding * 2, TitleBarHeight);
        void IUiSurface.UiMove(Point d)
        {
            // Marks the position as set so Update will not recentre the window. Shifting the
            // cached rectangles keeps hit tests aligned until the next Update rebuilds them from
            // _x and _y.
            _x += d.X; _y += d.Y; _positionInitialized = true;
            _windowRect.Offset(d);
            _titleFieldRect.Offset(d); _descFieldRect.Offset(d);
            _thumbnailRect.Offset(d); _checkboxRect.Offset(d);
            _submitRect.Offset(d); _cancelRect.Offset(d); _closeRect.Offset(d);
        }
    }
}
