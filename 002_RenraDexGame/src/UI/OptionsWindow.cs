/*
 * Runs an in-game options panel with Audio, Voice and Performance tabs that can be dragged,
 * resized and scrolled. Update is called every frame with the current mouse and keyboard state. It
 * keeps the window on screen, handles the close, report, resize and drag controls, switches tabs
 * and scrolls, then passes edge-detected clicks to the active tab's update method. Those methods
 * write changes to SoundManager, BGMManager, the VoiceChatManager and the static
 * PerformanceSettings. Draw rebuilds the same layout from the same constants and fields, so each
 * Update*Tab and Draw*Tab pair must stay in step row by row. The previous-frame input states drive
 * both click detection and hover highlighting.
 */
using FontStashSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using RenraDex.Game.Rendering.Cloth;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Game.Audio;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Also exposes its bounds and a drag strip through explicit IUiSurface members, so outside UI
    /// code can test hits and move the window without going through Update.
    /// </summary>
    public class OptionsWindow : IUiSurface
    {
        /// <summary>
        /// May be null: the Voice tab then ignores input and draws only a notice, and the voice
        /// chat volume starts at 1.
        /// </summary>
        private readonly VoiceChatManager _voiceChatManager;
        private readonly Theme _theme;
        private bool _isVisible;
        /// <summary>
        /// Screen-space position and size in pixels. FitToViewport clamps them every Update and
        /// Draw, so any value set here or by UiMove is corrected before use.
        /// </summary>
        private int _windowX, _windowY, _windowWidth = 520, _windowHeight = 640;

        /// <summary>
        /// Stays false until the first FitToViewport call, which centres the window once; after
        /// that the stored position is kept and only clamped.
        /// </summary>
        private bool _positionInitialized;

        public bool IsVisible => _isVisible;

        /// <summary>
        /// Switching to a different tab ends any drag or slider and resets the shared scroll offset
        /// to zero.
        /// </summary>
        private OptionsTab _currentTab;
        private bool _isDragging;
        /// <summary>
        /// Cursor offset from the window's top-left corner at grab time, so the window keeps its
        /// grip point under the cursor instead of snapping its corner to it.
        /// </summary>
        private int _dragOffsetX, _dragOffsetY;
        private bool _isResizing;
        /// <summary>
        /// Cursor position and window size captured when a resize starts. Each frame the new size
        /// is the start size plus the cursor's total movement.
        /// </summary>
        private int _resizeStartX, _resizeStartY;
        private int _resizeStartW, _resizeStartH;
        /// <summary>
        /// Last frame's input. It turns held buttons into single press and release edges, and Draw
        /// reads the mouse copy for hover highlighting.
        /// </summary>
        private MouseState _prevMouse;
        private KeyboardState _prevKey;
        /// <summary>
        /// Slider being dragged, or -1 for none: 0 master, 1 music, 2 SFX, 3 voice chat, 4
        /// voice-over. Index 4 is special because its value lives in PerformanceSettings and is
        /// saved when the drag ends.
        /// </summary>
        private int _activeSlider = -1;
        private bool _micDropdownOpen;
        /// <summary>
        /// Index of the first device shown in the open microphone list. The list shows at most four
        /// rows at once.
        /// </summary>
        private int _micDropdownScroll;
        /// <summary>
        /// Index is the device number passed to SetMicDevice and compared with SelectedMicDevice.
        /// It is not the entry's position in this list.
        /// </summary>
        private List<(int Index, string Name)> _micDevices = new List<(int, string)>();
        /// <summary>
        /// Invoked when Report Bug is clicked; if it is null the click only plays the button sound.
        /// </summary>
        public System.Action OnReportBugClicked;
        /// <summary>
        /// Rebuilt on every visible Update and reused by Draw, so Draw always uses the rectangle
        /// from the last input frame.
        /// </summary>
        private Rectangle _reportBugRect;
        private bool _reportBugHovered;
        /// <summary>
        /// Working copies of the volumes in the range 0 to 1. The sliders edit them, and the tab
        /// updates push them back out every frame.
        /// </summary>
        private float _masterVolume, _musicVolume, _sfxVolume, _voiceVolume, _voiceOverVolume;

        private const int DefaultWidth = 520;
        private const int DefaultHeight = 640;
        /// <summary>
        /// Lower limits for manual resizing. FitToViewport lowers them when the viewport is too
        /// small to hold them.
        /// </summary>
        private const int MinWidth = 380;
        private const int MinHeight = 360;
        private const int TitleBarHeight = 38;
        private const int TabBarHeight = 40;
        private const int Padding = 18;
        private const int SliderHeight = 10;
        private const int SliderTrackY = 6;
        private const int RowHeight = 58;
        private const int LabelHeight = 22;
        private const int CloseButtonSize = 26;
        /// <summary>
        /// Content begins at TitleBarHeight 38 plus TabBarHeight 40 plus an 8-pixel gap, giving 86.
        /// </summary>
        private const int ContentStartY = 86;
        private const int ResizeHandleSize = 16;
        private const int ScrollBarWidth = 8;
        private const int ScrollBarMinThumb = 24;
        private const int FooterReserve = 36;                                     // space left at bottom for the Report Bug button

        /// <summary>
        /// Row height for Performance rows. Section headers take a fixed 34 pixels plus
        /// PerfSectionGap; the input, draw and height code all add these same amounts.
        /// </summary>
        private const int PerfRowH = 34;
        private const int PerfSectionGap = 14;
        private const int PerfCheckSize = 20;
        /// <summary>
        /// The first EffectsCount entries of _perfToggles form the Effects grid, laid out
        /// EffectsGridCols to a row; every later entry is a World row.
        /// </summary>
        private const int EffectsCount = 8;
        private const int EffectsGridCols = 2;
        /// <summary>
        /// Scroll position in pixels. All three tabs share it, not just Performance.
        /// UpdateScrollBar clamps it to 0..maxScroll every frame.
        /// </summary>
        private int _perfScrollOffset;
        private bool _scrollbarDragging;
        /// <summary>
        /// Cursor Y and scroll offset captured when the thumb is grabbed. Drag scrolling is
        /// computed from the total movement since then, not frame by frame.
        /// </summary>
        private float _scrollbarDragScrollY;
        private int _scrollbarDragStartOffset;

        /// <summary>
        /// Rasterizer with scissor testing on, used while drawing the tab content. It is static, so
        /// all windows share one instance.
        /// </summary>
        private static readonly RasterizerState ScissorRasterizer = new RasterizerState { ScissorTestEnable = true };

        // Mic level meter colors (VU-style)
        static readonly Color VuGreen  = new Color(80, 180, 60, 255);
        /// <summary>
        /// The mic meter shows green below a level of 0.6, yellow up to 0.85 and red above.
        /// </summary>
        static readonly Color VuYellow = new Color(200, 180, 40, 255);
        static readonly Color VuRed    = new Color(200, 50, 40, 255);

        /// <summary>
        /// Seeds the slider values from the current sound, voice and performance settings so the
        /// window opens showing live values.
        /// </summary>
        public OptionsWindow(VoiceChatManager voiceChatManager, Theme theme)
        {
            _voiceChatManager = voiceChatManager;
            _theme = theme;

            _masterVolume = SoundManager.Instance.MasterVolume;
            _musicVolume = SoundManager.Instance.MusicVolume;
            _sfxVolume = SoundManager.Instance.SFXVolume;
            _voiceVolume = _voiceChatManager?.VoiceChatVolume ?? 1.0f;
            _voiceOverVolume = PerformanceSettings.VoiceOverVolume;
        }

        /// <summary>
        /// Ends any drag, resize or slider first, so no interaction carries over while hidden.
        /// Opening also reloads the microphone list so newly attached devices appear.
        /// </summary>
        public void Toggle()
        {
            EndInteraction();

            _isVisible = !_isVisible;
            if (_isVisible)
            {
                SoundManager.Instance.PlayWindowOpen();
                RefreshMicDevices();
            }
            else
            {
                SoundManager.Instance.PlayWindowClose();
                _micDropdownOpen = false;
            }
        }

        /// <summary>
        /// Returns early when already hidden, so a repeated Escape or close does not replay the
        /// close sound.
        /// </summary>
        public void Close()
        {
            if (!_isVisible)
                return;

            EndInteraction();

            _isVisible = false;
            _micDropdownOpen = false;
            SoundManager.Instance.PlayWindowClose();
        }

        /// <summary>
        /// Uses inclusive edges on all four sides. It covers only the window body, not the title
        /// cartouche drawn 16 pixels above it.
        /// </summary>
        public bool IsMouseOver(int mouseX, int mouseY)
        {
            if (!_isVisible)
                return false;
            return mouseX >= _windowX && mouseX <= _windowX + _windowWidth
                && mouseY >= _windowY && mouseY <= _windowY + _windowHeight;
        }

        /// <summary>
        /// Resets the list scroll because the old offset may be past the end of a shorter device
        /// list.
        /// </summary>
        private void RefreshMicDevices()
        {
            _micDevices = VoiceChatManager.GetAvailableMicrophones();
            _micDropdownScroll = 0;
        }

        // Keeps the window fully on-screen on viewport changes (centered on the first frame).
        private void FitToViewport(int width, int height)
        {
            // Keeps a 24-pixel horizontal and 48-pixel vertical margin. For an 800x600 viewport,
            // maxW is 776 and maxH is 552: a 520x640 window becomes 520x552, is centred at (140,
            // 24), and the clamps below leave it there.
            int maxW = Math.Max(1, width - 24);
            int maxH = Math.Max(1, height - 48);
            // Math.Min keeps the lower bound at or below the upper one, which Math.Clamp requires.
            // On a 300-pixel-wide viewport both bounds become 276 instead of 380 and 276.
            _windowWidth = Math.Clamp(_windowWidth, Math.Min(MinWidth, maxW), maxW);
            _windowHeight = Math.Clamp(_windowHeight, Math.Min(MinHeight, maxH), maxH);

            if (!_positionInitialized)
            {
                _windowX = (width - _windowWidth) / 2;
                _windowY = (height - _windowHeight) / 2;
                _positionInitialized = true;
            }

            // Math.Max keeps each upper bound at least as large as the lower one. The window stays
            // at least 12 pixels from the left edge and 24 from the top, leaving room for the
            // cartouche that hangs 16 pixels above it.
            _windowX = Math.Clamp(_windowX, 12, Math.Max(12, width - _windowWidth - 12));
            _windowY = Math.Clamp(_windowY, 24, Math.Max(24, height - _windowHeight - 12));
        }

        /// <summary>
        /// Saves PerformanceSettings when the voice-over slider was active, because that slider
        /// writes into settings live but only persists on release. Also clears dragging, resizing,
        /// scrollbar dragging and the open dropdown.
        /// </summary>
        private void EndInteraction()
        {
            if (_activeSlider == 4) PerformanceSettings.Save();
            _activeSlider = -1;
            _isDragging = _isResizing = _scrollbarDragging = _micDropdownOpen = false;
        }

        /// <summary>
        /// Step order matters: viewport fit, Escape, close, report, resize, drag, a second fit,
        /// tabs, wheel and scrollbar, then tab content. The first control that consumes a click
        /// returns early, so later controls never see it. Every return path stores the input state
        /// for the next frame.
        /// </summary>
        public void Update(GameTime gameTime, MouseState mouse, KeyboardState key)
        {
            // Input state is recorded even while hidden. Otherwise a press made before opening
            // could be read as a new click on the first visible frame.
            if (!_isVisible)
            {
                _prevMouse = mouse;
                _prevKey = key;
                return;
            }

            // Fit to the viewport first so the close button, tab layout and hit rects
            // this frame agree with a window resized last frame.
            var vp = Game1.Instance.GraphicsDevice.Viewport;
            FitToViewport(vp.Width, vp.Height);

            // clicked is true only on the frame the left button goes down, and released only on
            // the frame it comes up. Holding the button produces neither.
            bool clicked = mouse.LeftButton == ButtonState.Pressed
                        && _prevMouse.LeftButton == ButtonState.Released;
            bool released = mouse.LeftButton == ButtonState.Released
                         && _prevMouse.LeftButton == ButtonState.Pressed;

            int mx = mouse.X;
            int my = mouse.Y;

            // Escape closes on its key-down edge and skips all other input this frame.
            if (key.IsKeyDown(Keys.Escape) && _prevKey.IsKeyUp(Keys.Escape))
            {
                Close();
                _prevMouse = mouse;
                _prevKey = key;
                return;
            }

            // Close button
            var closeBtnRect = new Rectangle(_windowX + _windowWidth - CloseButtonSize - 6, _windowY + 6, CloseButtonSize, CloseButtonSize);
            // The close button is a 26-pixel square inset 6 pixels from the top-right corner, the
            // same rectangle Draw uses.
            if (clicked && closeBtnRect.Contains(mx, my))
            {
                Close();
                SoundManager.Instance.PlayButtonClick();
                _prevMouse = mouse;
                _prevKey = key;
                return;
            }

            // Report Bug button (inside window, bottom-left)
            _reportBugRect = new Rectangle(_windowX + Padding, _windowY + _windowHeight - CloseButtonSize - 6, 150, CloseButtonSize);
            // A 150x26 button inset 6 pixels from the bottom, inside the FooterReserve strip below
            // the content. The hover flag is kept for Draw.
            _reportBugHovered = _reportBugRect.Contains(mx, my);
            if (clicked && _reportBugHovered)
            {
                SoundManager.Instance.PlayButtonClick();
                OnReportBugClicked?.Invoke();
                _prevMouse = mouse;
                _prevKey = key;
                return;
            }

            // Resize handle (bottom-right)
            var resizeRect = new Rectangle(_windowX + _windowWidth - ResizeHandleSize, _windowY + _windowHeight - ResizeHandleSize, ResizeHandleSize, ResizeHandleSize);
            // Grabbing starts only on the press edge inside the 16-pixel bottom-right square. The
            // start cursor and size are saved for the formula below.
            if (clicked && resizeRect.Contains(mx, my))
            {
                _isResizing = true;
                _resizeStartX = mx;
                _resizeStartY = my;
                _resizeStartW = _windowWidth;
                _resizeStartH = _windowHeight;
            }

            if (_isResizing)
            {
                if (mouse.LeftButton == ButtonState.Pressed)
                {
                    // Only the minimum is applied here; FitToViewport caps the maximum right
                    // after. For example, starting at 520 wide and dragging 100 pixels right gives
                    // 620, unless the viewport is narrower.
                    _windowWidth = Math.Max(MinWidth, _resizeStartW + (mx - _resizeStartX));
                    _windowHeight = Math.Max(MinHeight, _resizeStartH + (my - _resizeStartY));
                }
                else
                {
                    _isResizing = false;
                }
            }

            // Drag title bar
            var titleRect = new Rectangle(_windowX, _windowY, _windowWidth - CloseButtonSize - 10, TitleBarHeight);
            // The drag area stops short of the close button (its width plus 10 pixels), and a
            // click that just started a resize cannot also start a drag.
            if (clicked && !_isResizing && titleRect.Contains(mx, my))
            {
                _isDragging = true;
                _dragOffsetX = mx - _windowX;
                _dragOffsetY = my - _windowY;
            }

            if (_isDragging)
            {
                if (mouse.LeftButton == ButtonState.Pressed)
                {
                    // Moves the window so the grip offset stays under the cursor; on release the
                    // flag drops and the window stays put.
                    _windowX = mx - _dragOffsetX;
                    _windowY = my - _dragOffsetY;
                }
                else
                {
                    _isDragging = false;
                }
            }

            // Keep the window on-screen after dragging or resizing.
            FitToViewport(vp.Width, vp.Height);

            // Tab clicks
            var tabY = _windowY + TitleBarHeight;
            // Splits the width into three tabs, the last taking the remainder. At width 520, tabW
            // is 173, so x offsets 0–172 are Audio, 173–345 Voice and 346–519 Performance.
            int tabW = _windowWidth / 3;
            if (clicked && my >= tabY && my < tabY + TabBarHeight)
            {
                if (mx >= _windowX && mx < _windowX + tabW)
                {
                    if (_currentTab != OptionsTab.Audio)
                    {
                        EndInteraction();
                        _currentTab = OptionsTab.Audio;
                        _perfScrollOffset = 0;
                        SoundManager.Instance.PlayButtonClick();
                    }
                }
                else if (mx >= _windowX + tabW && mx < _windowX + tabW * 2)
                {
                    if (_currentTab != OptionsTab.Voice)
                    {
                        EndInteraction();
                        _currentTab = OptionsTab.Voice;
                        _perfScrollOffset = 0;
                        SoundManager.Instance.PlayButtonClick();
                    }
                }
                else if (mx >= _windowX + tabW * 2 && mx < _windowX + _windowWidth)
                {
                    if (_currentTab != OptionsTab.Performance)
                    {
                        EndInteraction();
                        _currentTab = OptionsTab.Performance;
                        _perfScrollOffset = 0;
                        SoundManager.Instance.PlayButtonClick();
                    }
                }
            }

            // Content area (between tabs and report bug button)
            int contentTop = _windowY + ContentStartY;
            int contentX = _windowX + Padding;
            int contentW = ContentWidth;

            // Wheel and scrollbar run before the content hit tests, so the tabs test against this
            // frame's scroll offset, the same one Draw will use.
            HandlePerfScroll(mouse);
            UpdateScrollBar(mx, my, mouse.LeftButton == ButtonState.Pressed, clicked);

            // Clicks only count inside the content area while no window interaction is active
            bool interactionActive = _isDragging || _isResizing || _scrollbarDragging;
            // Content clicks count only inside the visible content rectangle, so rows scrolled
            // under the tab bar or footer cannot be hit. Clicks also don't count while a drag,
            // resize or scrollbar drag is in progress.
            clicked &= ContentBounds.Contains(mx, my) && !interactionActive;
            if (_currentTab == OptionsTab.Audio)
            {
                // Audio and Voice receive a top already shifted by the scroll offset. Performance
                // receives the unshifted top and subtracts the offset itself.
                UpdateAudioTab(contentX, contentW, contentTop - _perfScrollOffset, mx, my, mouse.LeftButton == ButtonState.Pressed, clicked, released);
            }
            else if (_currentTab == OptionsTab.Voice)
            {
                UpdateVoiceTab(contentX, contentW, contentTop - _perfScrollOffset, mx, my, mouse.LeftButton == ButtonState.Pressed, clicked, released, mouse);
            }
            else
            {
                UpdatePerformanceTab(contentX, contentTop, mx, my, mouse.LeftButton == ButtonState.Pressed, clicked);
            }

            // Release ends both slider and scrollbar drags. A voice-over drag is saved here,
            // matching the save in EndInteraction.
            if (released)
            {
                if (_activeSlider == 4) PerformanceSettings.Save();
                _activeSlider = -1;
                _scrollbarDragging = false;
            }

            _prevMouse = mouse;
            _prevKey = key;
        }

        /// <summary>
        /// Each slider row is 58 pixels tall. Its track sits LabelHeight + 6 = 28 pixels below the
        /// row top, matching trackY in DrawSlider. All values are pushed every frame, changed or
        /// not, and master volume goes to both the sound and music managers.
        /// </summary>
        private void UpdateAudioTab(int x, int w, int y, int mx, int my, bool leftDown, bool leftPressed, bool leftReleased)
        {
            UpdateSlider(0, x, y + LabelHeight + 6, w, mx, my, leftDown, leftPressed, ref _masterVolume);
            y += RowHeight;
            UpdateSlider(1, x, y + LabelHeight + 6, w, mx, my, leftDown, leftPressed, ref _musicVolume);
            y += RowHeight;
            UpdateSlider(2, x, y + LabelHeight + 6, w, mx, my, leftDown, leftPressed, ref _sfxVolume);
            y += RowHeight;
            UpdateSlider(4, x, y + LabelHeight + 6, w, mx, my, leftDown, leftPressed, ref _voiceOverVolume);
            // Written to settings on every frame but persisted only when the drag ends, which
            // avoids saving on each mouse move.
            PerformanceSettings.VoiceOverVolume = _voiceOverVolume;

            SoundManager.Instance.SetMasterVolume(_masterVolume);
            BGMManager.Instance.SetMasterVolume(_masterVolume);
            SoundManager.Instance.SetMusicVolume(_musicVolume);
            BGMManager.Instance.SetVolume(_musicVolume);
            SoundManager.Instance.SetSFXVolume(_sfxVolume);
        }

        /// <summary>
        /// Each control's height and gap must match DrawVoiceTab exactly, or clicks will land on
        /// the wrong control. The order is toggle, dropdown, mode buttons, mute box, then volume
        /// slider.
        /// </summary>
        private void UpdateVoiceTab(int x, int w, int y, int mx, int my, bool leftDown, bool leftPressed, bool leftReleased, MouseState mouse)
        {
            if (_voiceChatManager == null) return;

            // Enable toggle
            int enableBtnW = ContentWidth;
            int enableBtnH = 32;
            Rectangle enableBtn = new Rectangle(x, y, enableBtnW, enableBtnH);
            // Consent is stored as 1 after enabling and 2 after disabling, and saved immediately.
            if (leftPressed && enableBtn.Contains(mx, my))
            {
                if (_voiceChatManager.IsEnabled)
                {
                    _voiceChatManager.Disable();
                    PerformanceSettings.VoiceChatConsent = 2;
                }
                else
                {
                    _voiceChatManager.Enable();
                    PerformanceSettings.VoiceChatConsent = 1;
                }
                PerformanceSettings.Save();
                SoundManager.Instance.PlayButtonClick();
            }
            // Advances past the 32-pixel toggle and the 14-pixel gap, 46 pixels in all.
            y += enableBtnH + PerfSectionGap;

            // Microphone dropdown
            int dropdownW = ContentWidth;
            int dropdownH = 30;
            // The dropdown box sits below a "Microphone" label, LabelHeight + 2 = 24 pixels down,
            // as in DrawVoiceTab.
            int dropdownY = y + LabelHeight + 2;
            Rectangle dropdownRect = new Rectangle(x, dropdownY, dropdownW, dropdownH);

            // While the list is open it takes all input and returns before the mode, mute and
            // volume controls. A click on a list row that overlaps those controls therefore never
            // reaches them.
            if (_micDropdownOpen)
            {
                // Shows at most four rows of 30 pixels, so with two devices the list is 60 pixels
                // tall.
                int ddListH = Math.Min(_micDevices.Count, 4) * 30;
                Rectangle ddList = new Rectangle(x, dropdownY + dropdownH, dropdownW, ddListH);

                if (leftPressed && ddList.Contains(mx, my))
                {
                    // The row under the cursor plus the scroll offset gives the entry. A click 45
                    // pixels into the list with scroll 2 picks entry 1 + 2 = 3. A click on a
                    // selected row also closes the list.
                    int idx = (my - ddList.Y) / 30 + _micDropdownScroll;
                    if (idx >= 0 && idx < _micDevices.Count)
                    {
                        _voiceChatManager.SetMicDevice(_micDevices[idx].Index);
                        SoundManager.Instance.PlayButtonClick();
                    }
                    _micDropdownOpen = false;
                    return;
                }
                else if (leftPressed && !ddList.Contains(mx, my) && !dropdownRect.Contains(mx, my))
                {
                    _micDropdownOpen = false;
                }

                // Each wheel event moves one row, whatever its size, and the scroll is limited so
                // the last four devices fill the list. HandlePerfScroll ignores the wheel while
                // the list is open, so the two never both react.
                int scrollDelta = mouse.ScrollWheelValue - _prevMouse.ScrollWheelValue;
                if (scrollDelta != 0 && ddList.Contains(mx, my))
                {
                    _micDropdownScroll = System.Math.Clamp(_micDropdownScroll - System.Math.Sign(scrollDelta),
                        0, System.Math.Max(0, _micDevices.Count - 4));
                }
                return;
            }
            else if (leftPressed && dropdownRect.Contains(mx, my))
            {
                _micDropdownOpen = true;
                RefreshMicDevices();
                SoundManager.Instance.PlayButtonClick();
            }

            // Skips the label, the 30-pixel box and the gap, the same steps DrawVoiceTab takes.
            y += LabelHeight + 2 + dropdownH + PerfSectionGap;

            // Mode selection
            int modeBtnW = (ContentWidth - 12) / 2;
            int modeBtnH = 32;
            Rectangle pttBtn = new Rectangle(x, y, modeBtnW, modeBtnH);
            Rectangle vadBtn = new Rectangle(x + modeBtnW + 12, y, modeBtnW, modeBtnH);
            if (leftPressed && pttBtn.Contains(mx, my))
            {
                _voiceChatManager.SetMode(VoiceChatMode.PushToTalk);
                SoundManager.Instance.PlayButtonClick();
            }
            else if (leftPressed && vadBtn.Contains(mx, my))
            {
                _voiceChatManager.SetMode(VoiceChatMode.VoiceActivityDetection);
                SoundManager.Instance.PlayButtonClick();
            }
            y += modeBtnH + 12;

            // Mute checkbox
            int checkSize = LabelHeight;
            // The hit area covers the 22-pixel box plus 100 pixels of its label, so clicking the
            // "Mute Mic" text also toggles.
            Rectangle muteCheckbox = new Rectangle(x, y, checkSize + 100, checkSize);
            if (leftPressed && muteCheckbox.Contains(mx, my))
            {
                _voiceChatManager.ToggleMute();
                SoundManager.Instance.PlayButtonClick();
            }
            y += checkSize + 12;

            // Voice volume slider
            UpdateSlider(3, x, y + LabelHeight + 6, w, mx, my, leftDown, leftPressed, ref _voiceVolume);
            _voiceChatManager.VoiceChatVolume = _voiceVolume;
        }

        /// <summary>
        /// The hit area pads the 10-pixel track by 4 pixels on each side and 8 above, for 26 pixels
        /// of height, so it is easier to grab. Once active, the value follows the cursor even
        /// outside the area until release. With x = 100 and w = 400, a cursor at 300 gives 0.5, and
        /// one at 50 clamps to 0.
        /// </summary>
        private void UpdateSlider(int index, int x, int y, int w, int mx, int my, bool leftDown, bool leftPressed, ref float value)
        {
            Rectangle sliderRect = new Rectangle(x - 4, y - 8, w + 8, 26);
            if (leftPressed && sliderRect.Contains(mx, my))
            {
                _activeSlider = index;
            }
            if (_activeSlider == index && leftDown)
            {
                value = System.Math.Clamp((mx - x) / (float)w, 0f, 1f);
            }
        }

        /// <summary>
        /// Scrollable height per tab: fixed values for Audio and Voice, computed for Performance.
        /// Both the scrollbar and the wheel use it as the scroll limit.
        /// </summary>
        private int GetContentHeight()
        {
            switch (_currentTab)
            {
                case OptionsTab.Audio:
                    return 240;
                case OptionsTab.Voice:
                    return 300;
                case OptionsTab.Performance:
                default:
                    return GetPerfContentHeight();
            }
        }

        /// <summary>
        /// Adds four section headers of 48 pixels (34 + 14) to rows of 34. Video gives 1 row,
        /// Effects 4 grid rows, World 12 − 8 = 4 and Limits 7, so 192 + 16 × 34 = 736 pixels.
        /// </summary>
        private int GetPerfContentHeight()
        {
            int sections = 4;
            int videoCount = _videoToggles.Length;
            int effectsCount = 4;
            int worldCount = _perfToggles.Length - EffectsCount;
            int limitsCount = 7;

            int itemH = PerfRowH;
            int sectionH = 34 + PerfSectionGap;

            return sections * sectionH + (videoCount + effectsCount + worldCount + limitsCount) * itemH;
        }

        /// <summary>
        /// The geometry here must match DrawScrollBar. At height 640, the viewport is 640 − 86 − 36
        /// = 518; Performance's 736 pixels allow 218 of scroll, the track is 510 and the thumb is
        /// 510 × 518 / 736 = 358 pixels.
        /// </summary>
        private void UpdateScrollBar(int mx, int my, bool leftDown, bool leftPressed)
        {
            int viewportH = _windowHeight - ContentStartY - FooterReserve;
            int contentH = GetContentHeight();
            int maxScroll = System.Math.Max(0, contentH - viewportH);
            // Clamped every frame, so a taller window or a switch to a shorter tab cannot leave
            // the offset past the new end.
            _perfScrollOffset = System.Math.Clamp(_perfScrollOffset, 0, maxScroll);

            // With nothing to scroll there is no bar; the clamp above has already set the offset
            // to 0.
            if (contentH <= viewportH)
                return;

            int sbX = _windowX + _windowWidth - Padding - ScrollBarWidth + 2;
            int sbY = _windowY + ContentStartY + 4;
            int sbH = viewportH - 8;
            int thumbH = System.Math.Max(ScrollBarMinThumb, (sbH * viewportH) / contentH);
            float scrollRatio = maxScroll > 0 ? (float)_perfScrollOffset / maxScroll : 0f;
            int thumbY = sbY + (int)(scrollRatio * (sbH - thumbH));

            if (leftPressed)
            {
                // Both hit rectangles are 16 pixels wide, wider than the 8-pixel bar, to make
                // grabbing easier.
                Rectangle thumbRect = new Rectangle(sbX - 4, thumbY, 16, thumbH);
                Rectangle trackRect = new Rectangle(sbX - 4, sbY, 16, sbH);
                if (thumbRect.Contains(mx, my))
                {
                    _scrollbarDragging = true;
                    _scrollbarDragScrollY = my;
                    _scrollbarDragStartOffset = _perfScrollOffset;
                }
                else if (trackRect.Contains(mx, my))
                {
                    // A click on the bare track centres the thumb on the cursor, mapping that
                    // position linearly onto 0..maxScroll.
                    float clickRatio = System.Math.Clamp((float)(my - sbY - thumbH / 2) / (sbH - thumbH), 0f, 1f);
                    _perfScrollOffset = (int)(clickRatio * maxScroll);
                }
            }

            if (_scrollbarDragging && leftDown)
            {
                float dy = my - _scrollbarDragScrollY;
                int trackLen = sbH - thumbH;
                // When the thumb fills the whole track there is no room to move, and this guard
                // also prevents dividing by zero.
                if (trackLen > 0)
                {
                    // Maps thumb movement onto scroll range. With a 152-pixel free track and 218
                    // of scroll, moving 76 pixels scrolls 109.
                    float scrollDelta = (dy / trackLen) * maxScroll;
                    _perfScrollOffset = System.Math.Clamp(_scrollbarDragStartOffset + (int)scrollDelta, 0, maxScroll);
                }
            }
        }

        /// <summary>
        /// Every row advances y whether or not a click happened, so hit rectangles line up with
        /// what DrawPerformanceTab draws. Each change is saved at once and plays a click.
        /// </summary>
        private void UpdatePerformanceTab(int x, int y, int mx, int my, bool leftDown, bool leftPressed)
        {
            y -= _perfScrollOffset;
            int itemW = ContentWidth;

            // Skips the Video header: 34 pixels plus the 14-pixel gap.
            y += 34 + PerfSectionGap;

            for (int i = 0; i < _videoToggles.Length; i++)
            {
                if (leftPressed)
                {
                    Rectangle tr = new Rectangle(x, y, itemW, PerfRowH);
                    if (tr.Contains(mx, my))
                    {
                        // Flips the value through the row's setter. For Fullscreen the setter also
                        // switches the game's display mode right away.
                        _videoToggles[i].Set(!_videoToggles[i].Get());
                        PerformanceSettings.Save();
                        SoundManager.Instance.PlayButtonClick();
                    }
                }
                y += PerfRowH;
            }

            y += 34 + PerfSectionGap;

            int colW = ContentWidth / 2;
            // Grid position comes from the index: i = 5 gives column 1, row 2. The loop runs
            // exactly eight times, matching EffectsCount and the four grid rows skipped below.
            for (int i = 0; i < 8; i++)
            {
                int col = i % 2;
                int row = i / 2;
                int tx = x + col * colW;
                int ty = y + row * PerfRowH;
                if (leftPressed)
                {
                    Rectangle tr = new Rectangle(tx, ty, colW, PerfRowH);
                    if (tr.Contains(mx, my))
                    {
                        _perfToggles[i].Set(!_perfToggles[i].Get());
                        PerformanceSettings.Save();
                        SoundManager.Instance.PlayButtonClick();
                    }
                }
            }

            int rows = 4;
            y += rows * PerfRowH;

            y += 34 + PerfSectionGap;
            // World rows are the _perfToggles entries after the Effects grid, one full-width row
            // each.
            for (int i = EffectsCount; i < _perfToggles.Length; i++)
            {
                if (leftPressed)
                {
                    Rectangle tr = new Rectangle(x, y, itemW, PerfRowH);
                    if (tr.Contains(mx, my))
                    {
                        _perfToggles[i].Set(!_perfToggles[i].Get());
                        PerformanceSettings.Save();
                        SoundManager.Instance.PlayButtonClick();
                    }
                }
                y += PerfRowH;
            }

            y += 34 + PerfSectionGap;

            // ---- FPS Limit cycle
            if (leftPressed)
            {
                Rectangle r = new Rectangle(x, y, itemW, PerfRowH);
                if (r.Contains(mx, my))
                {
                    // If the current cap is not in the list, IndexOf returns -1, which becomes
                    // index 0, the first option. The new cap is also pushed to the running game at
                    // once.
                    int[] opts = PerformanceSettings.FpsOptions;
                    int idx = Array.IndexOf(opts, PerformanceSettings.TargetFps);
                    PerformanceSettings.TargetFps = opts[(idx + 1) % opts.Length];
                    if (Game1.Instance != null) Game1.Instance.TargetFps = PerformanceSettings.TargetFps;
                    PerformanceSettings.Save();
                    SoundManager.Instance.PlayButtonClick();
                }
            }
            y += PerfRowH;

            // ---- Draw distance cycle
            if (leftPressed)
            {
                Rectangle r = new Rectangle(x, y, itemW, PerfRowH);
                if (r.Contains(mx, my))
                {
                    int[] opts = PerformanceSettings.RenderDistanceOptions;
                    int idx = System.Array.IndexOf(opts, PerformanceSettings.RenderDistance);
                    // Here an unknown value is first mapped to index 0, so the next click moves to
                    // the second option, opts[1].
                    if (idx < 0) idx = 0;
                    PerformanceSettings.RenderDistance = opts[(idx + 1) % opts.Length];
                    PerformanceSettings.Save();
                    SoundManager.Instance.PlayButtonClick();
                }
            }
            y += PerfRowH;

            // ---- Entity limit cycle
            if (leftPressed)
            {
                Rectangle r = new Rectangle(x, y, itemW, PerfRowH);
                if (r.Contains(mx, my))
                {
                    int[] opts = PerformanceSettings.EntityDrawLimitOptions;
                    int idx = System.Array.IndexOf(opts, PerformanceSettings.EntityDrawLimit);
                    if (idx < 0) idx = 0;
                    PerformanceSettings.EntityDrawLimit = opts[(idx + 1) % opts.Length];
                    PerformanceSettings.Save();
                    SoundManager.Instance.PlayButtonClick();
                }
            }
            y += PerfRowH;

            // ---- Texture quality cycle
            if (leftPressed)
            {
                Rectangle r = new Rectangle(x, y, itemW, PerfRowH);
                if (r.Contains(mx, my))
                {
                    // Steps through one index per label and wraps to 0 after the last.
                    PerformanceSettings.TextureQuality =
                        (PerformanceSettings.TextureQuality + 1) % PerformanceSettings.TextureQualityLabels.Length;
                    PerformanceSettings.Save();
                    SoundManager.Instance.PlayButtonClick();
                }
            }
            y += PerfRowH;

            // ---- Render scale cycle (applied next launch)
            if (leftPressed)
            {
                Rectangle r = new Rectangle(x, y, itemW, PerfRowH);
                if (r.Contains(mx, my))
                {
                    // Steps through the scale options and wraps back to the first.
                    PerformanceSettings.RenderScaleIndex =
                        (PerformanceSettings.RenderScaleIndex + 1) % PerformanceSettings.RenderScaleOptions.Length;
                    PerformanceSettings.Save();
                    SoundManager.Instance.PlayButtonClick();
                }
            }
            y += PerfRowH;

            // ---- Companion cloth: own real-time vs pre-baked
            if (leftPressed)
            {
                Rectangle r = new Rectangle(x, y, itemW, PerfRowH);
                if (r.Contains(mx, my))
                {
                    // Two-state switch between the real-time and baked cloth modes.
                    PerformanceSettings.CompanionCloth = PerformanceSettings.CompanionCloth == CompanionClothMode.Own
                        ? CompanionClothMode.Baked
                        : CompanionClothMode.Own;
                    PerformanceSettings.Save();
                    SoundManager.Instance.PlayButtonClick();
                }
            }
            y += PerfRowH;

            if (leftPressed)
            {
                Rectangle r = new Rectangle(x, y, itemW, PerfRowH);
                if (r.Contains(mx, my))
                {
                    // Normalizes the stored selection first, then steps to the next of six values,
                    // wrapping from 5 back to 0.
                    PerformanceSettings.LoginBackgroundQuality = (LoginBackgroundQuality)(
                        ((int)LoginBackgroundPerformance.NormalizeSelection(PerformanceSettings.LoginBackgroundQuality) + 1) % 6);
                    PerformanceSettings.Save();
                    SoundManager.Instance.PlayButtonClick();
                }
            }
        }

        /// <summary>
        /// Each wheel event scrolls one 34-pixel row in its direction, whatever its size. It
        /// responds only while the cursor is over the window and the microphone list is closed.
        /// ContentBounds.Height equals the viewport height UpdateScrollBar uses, so both give the
        /// same limit.
        /// </summary>
        private void HandlePerfScroll(MouseState mouse)
        {
            int scrollDelta = mouse.ScrollWheelValue - _prevMouse.ScrollWheelValue;
            if (scrollDelta != 0 && IsMouseOver(mouse.X, mouse.Y) && !_micDropdownOpen)
            {
                int maxScroll = System.Math.Max(0, GetContentHeight() - ContentBounds.Height);
                _perfScrollOffset = System.Math.Clamp(_perfScrollOffset - System.Math.Sign(scrollDelta) * PerfRowH, 0, maxScroll);
            }
        }

        /// <summary>
        /// Leaves both paddings, the scrollbar and a 12-pixel gap: 520 − 36 − 8 − 12 = 464 at the
        /// default width.
        /// </summary>
        private int ContentWidth => _windowWidth - Padding * 2 - ScrollBarWidth - 12;

        /// <summary>
        /// The visible content area used to filter clicks. At 640 height it is 518 pixels tall,
        /// from the window top + 86 down to the footer.
        /// </summary>
        private Rectangle ContentBounds
        {
            get
            {
                int x = _windowX + Padding;
                int y = _windowY + ContentStartY;
                int w = ContentWidth;
                int h = _windowHeight - ContentStartY - FooterReserve;
                return new Rectangle(x, y, w, h);
            }
        }

        /// <summary>
        /// Also fits to the viewport, so the first frame or a viewport change before the next
        /// Update still draws inside the screen. The frame, cartouche, buttons, tabs and grip are
        /// drawn first; the tab content is then drawn in a clipped pass.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
        {
            if (!_isVisible)
                return;

            var viewport = spriteBatch.GraphicsDevice.Viewport;
            FitToViewport(viewport.Width, viewport.Height);

            FontSystem cinzelFontSystem = Game1.Instance.CinzelFontSystem;
            var titleFont = cinzelFontSystem.GetFont(14);
            var tabFont = cinzelFontSystem.GetFont(15);
            var font = fontSystem.GetFont(14);
            var smallFont = fontSystem.GetFont(12);
            ThemePalette p = _theme.Palette;

            // Panel background
            Rectangle windowRect = new Rectangle(_windowX, _windowY, _windowWidth, _windowHeight);
            ProceduralUI.DrawPanel(spriteBatch, pixel, windowRect, p, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture, 1f);

            // Title cartouche hanging off the top border.
            Rectangle titleRect = new Rectangle(_windowX + (_windowWidth - 180) / 2, _windowY - 16, 180, 32);
            // The 180x32 cartouche is centred on the top edge, half above it, which is why
            // UiBounds extends 16 pixels up.
            ProceduralUI.DrawCartouche(spriteBatch, pixel, titleRect, p, "OPTIONS", cinzelFontSystem, null, null);

            // Close button (X)
            int closeX = _windowX + _windowWidth - CloseButtonSize - 6;
            int closeY = _windowY + 6;
            var closeBtnRect = new Rectangle(closeX, closeY, CloseButtonSize, CloseButtonSize);
            // Hover uses the mouse state Update stored last, the same position that Update's hit
            // tests used.
            MouseState mouse = _prevMouse;
            bool closeHover = closeBtnRect.Contains(mouse.X, mouse.Y);
            ProceduralUI.DrawButton(spriteBatch, pixel, closeBtnRect, p, closeHover ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
            var closeFont = cinzelFontSystem.GetFont(13);
            var closeSize = closeFont.MeasureString("X");
            ProceduralUI.DrawTextSmooth(spriteBatch, closeFont, "X", new Vector2(closeX + (CloseButtonSize - closeSize.X) / 2f, closeY + (CloseButtonSize - closeSize.Y) / 2f - 1f), p.InkDark);

            // Tab bar
            int tabY = _windowY + TitleBarHeight;
            int tabW = _windowWidth / 3;
            DrawProceduralTab(spriteBatch, pixel, titleFont, p, _windowX + 2, tabY, tabW - 2, TabBarHeight, "Audio", _currentTab == OptionsTab.Audio);
            DrawProceduralTab(spriteBatch, pixel, titleFont, p, _windowX + tabW, tabY, tabW, TabBarHeight, "Voice", _currentTab == OptionsTab.Voice);
            DrawProceduralTab(spriteBatch, pixel, titleFont, p, _windowX + tabW * 2, tabY, _windowWidth - tabW * 2 - 2, TabBarHeight, "Performance", _currentTab == OptionsTab.Performance);

            // Gold divider under tabs
            spriteBatch.Draw(pixel, new Rectangle(_windowX + 2, tabY + TabBarHeight, _windowWidth - 4, 1), p.Gold);

            // Resize handle
            int resizeX = _windowX + _windowWidth - ResizeHandleSize;
            int resizeY = _windowY + _windowHeight - ResizeHandleSize;
            // Draws three grip strokes at offsets 3, 7 and 11, each a horizontal and vertical pair
            // that shortens toward the corner.
            for (int i = 0; i < 3; i++)
            {
                int o = 3 + i * 4;
                spriteBatch.Draw(pixel, new Rectangle(resizeX + o, resizeY + ResizeHandleSize - 2, ResizeHandleSize - o, 1), p.Gold);
                spriteBatch.Draw(pixel, new Rectangle(resizeX + ResizeHandleSize - 2, resizeY + o, 1, ResizeHandleSize - o), p.Gold);
            }

            // Report Bug button
            ProceduralUI.ButtonState reportState = _reportBugHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawButton(spriteBatch, pixel, _reportBugRect, p, reportState);
            var reportFont = cinzelFontSystem.GetFont(12);
            var reportSize = reportFont.MeasureString("Report Bug");
            ProceduralUI.DrawTextSmooth(spriteBatch, reportFont, "Report Bug", new Vector2(_reportBugRect.X + (_reportBugRect.Width - reportSize.X) / 2f, _reportBugRect.Y + (_reportBugRect.Height - reportSize.Y) / 2f - 1f), p.InkDark);

            // Scissor-clip the scrollable content area so tall lists (Performance) don't overdraw.
            int contentX = _windowX + Padding;
            int contentW = ContentWidth;
            int contentTop = _windowY + ContentStartY;

            var device = spriteBatch.GraphicsDevice;
            // Ends the batch so everything drawn so far is flushed unclipped before scissor
            // testing starts. The device states are saved so the caller's batch can be restored.
            spriteBatch.End();
            var oldScissor = device.ScissorRectangle;
            var oldBlend = device.BlendState;
            var oldSampler = device.SamplerStates[0];
            var oldDepth = device.DepthStencilState;
            var oldRaster = device.RasterizerState;
            // Clips to the full inner width (2-pixel borders excluded) from the content top to
            // just above the footer, kept inside the viewport.
            var clipRect = Rectangle.Intersect(device.Viewport.Bounds, new Rectangle(_windowX + 2, _windowY + ContentStartY, _windowWidth - 4, _windowHeight - ContentStartY - FooterReserve));
            // If the caller was already scissoring, the two rectangles are intersected, so this
            // window never draws outside the caller's clip.
            if (oldRaster.ScissorTestEnable) clipRect = Rectangle.Intersect(clipRect, oldScissor);
            device.ScissorRectangle = clipRect;
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, ScissorRasterizer);
            // The finally block restarts the caller's batch with its saved blend, sampler, depth
            // and rasterizer states even if drawing throws. The restart always uses Deferred
            // sorting.
            try
            {
                if (_currentTab == OptionsTab.Audio)
                {
                    DrawAudioTab(spriteBatch, pixel, font, contentX, contentW, contentTop - _perfScrollOffset);
                }
                else if (_currentTab == OptionsTab.Voice)
                {
                    DrawVoiceTab(spriteBatch, pixel, font, smallFont, contentX, contentW, contentTop - _perfScrollOffset);
                }
                else
                {
                    DrawPerformanceTab(spriteBatch, pixel, font, tabFont, contentX, contentTop);
                }
                DrawScrollBar(spriteBatch, pixel);
            }
            finally
            {
                spriteBatch.End();
                device.ScissorRectangle = oldScissor;
                spriteBatch.Begin(SpriteSortMode.Deferred, oldBlend, oldSampler, oldDepth, oldRaster);
            }
        }

        /// <summary>
        /// The active tab is drawn pressed with a 3-pixel gold underline and gold text. The Cinzel
        /// font at size 13 is used when available, otherwise the font passed in.
        /// </summary>
        private void DrawProceduralTab(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase tabFont, ThemePalette palette, int x, int y, int w, int h, string label, bool active)
        {
            Rectangle tabRect = new Rectangle(x, y, w, h);
            MouseState mouse = _prevMouse;
            bool hover = tabRect.Contains(mouse.X, mouse.Y);
            ProceduralUI.ButtonState state = active ? ProceduralUI.ButtonState.Pressed : (hover ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
            ProceduralUI.DrawButton(spriteBatch, pixel, tabRect, palette, state);
            if (active) spriteBatch.Draw(pixel, new Rectangle(x, y + h - 3, w, 3), palette.Gold);
            var font = Game1.Instance?.CinzelFontSystem?.GetFont(13) ?? tabFont;
            var size = font.MeasureString(label);
            ProceduralUI.DrawTextSmooth(spriteBatch, font, label, new Vector2(x + (w - size.X) / 2f, y + (h - size.Y) / 2f), active ? palette.Gold : palette.InkDark);
        }

        /// <summary>
        /// Row positions mirror UpdateAudioTab, so each slider track is drawn where its hit area
        /// is.
        /// </summary>
        private void DrawAudioTab(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, int x, int w, int y)
        {
            DrawSlider(spriteBatch, pixel, font, x, y, w, "Master Volume", _masterVolume);
            y += RowHeight;
            DrawSlider(spriteBatch, pixel, font, x, y, w, "Music Volume", _musicVolume);
            y += RowHeight;
            DrawSlider(spriteBatch, pixel, font, x, y, w, "SFX Volume", _sfxVolume);
            y += RowHeight;
            DrawSlider(spriteBatch, pixel, font, x, y, w, "Voice Over Volume", _voiceOverVolume);
        }

        private void DrawVoiceTab(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, SpriteFontBase smallFont, int x, int w, int y)
        {
            ThemePalette p = _theme.Palette;
            if (_voiceChatManager == null)
            {
                font.DrawText(spriteBatch, "Voice chat not available", new Vector2(x, y), p.InkDark);
                return;
            }

            int enableBtnW = ContentWidth;
            int enableBtnH = 32;
            bool isEnabled = _voiceChatManager.IsEnabled;
            // The label and selected look both reflect the manager's current state, so they update
            // right after a toggle.
            DrawMenuButton(spriteBatch, pixel, font, x, y, enableBtnW, enableBtnH, isEnabled ? "Proximity Voice Chat: On" : "Proximity Voice Chat: Off", isEnabled);
            y += enableBtnH + PerfSectionGap;

            font.DrawText(spriteBatch, "Microphone", new Vector2(x, y), p.InkDark);
            y += LabelHeight + 2;

            int ddW = ContentWidth;
            int ddH = 30;
            spriteBatch.Draw(pixel, new Rectangle(x, y, ddW, ddH), p.ParchmentDark);
            spriteBatch.Draw(pixel, new Rectangle(x, y, ddW, 1), p.Gold);
            spriteBatch.Draw(pixel, new Rectangle(x, y + ddH - 1, ddW, 1), p.GoldDeep);
            spriteBatch.Draw(pixel, new Rectangle(x, y, 1, ddH), p.Gold);
            spriteBatch.Draw(pixel, new Rectangle(x + ddW - 1, y, 1, ddH), p.Gold);

            // Shows the name of the entry whose device Index matches SelectedMicDevice. If no
            // entry matches, including when the list is empty, it shows "Default". Names are
            // shortened to fit the box.
            string micName = "Default";
            int currentMic = _voiceChatManager.SelectedMicDevice;
            foreach (var (idx, name) in _micDevices)
            {
                if (idx == currentMic) { micName = FitText(smallFont, name, ddW - Padding * 2); break; }
            }
            smallFont.DrawText(spriteBatch, micName, new Vector2(x + 8, y + (ddH - smallFont.MeasureString("A").Y) / 2f), p.Gold);
            // The arrow points up while the list is open and down while it is closed.
            smallFont.DrawText(spriteBatch, _micDropdownOpen ? "^" : "v", new Vector2(x + ddW - Padding, y + (ddH - smallFont.MeasureString("v").Y) / 2f), p.InkDark);

            // The open list is drawn last so it overlays the controls below it.
            int ddX = x;
            int ddY = y;
            y += ddH + PerfSectionGap;

            int modeW = (ContentWidth - 12) / 2;
            int modeH = 32;
            bool pttActive = _voiceChatManager.Mode == VoiceChatMode.PushToTalk;
            DrawMenuButton(spriteBatch, pixel, font, x, y, modeW, modeH, "Push to Talk", pttActive);
            DrawMenuButton(spriteBatch, pixel, font, x + modeW + 12, y, modeW, modeH, "Voice Act.", !pttActive);
            y += modeH + 12;

            int checkSize = LabelHeight;
            bool muted = _voiceChatManager.IsMuted;
            int checkY = y;
            Rectangle checkBg = new Rectangle(x, checkY, checkSize, checkSize);
            ProceduralUI.DrawSlot(spriteBatch, pixel, checkBg, p, _theme.NoiseTexture);
            // A muted mic shows a gold square inset 4 pixels inside the slot, the same look as the
            // Performance checkboxes.
            if (muted)
                spriteBatch.Draw(pixel, new Rectangle(x + 4, checkY + 4, checkSize - 8, checkSize - 8), new Color(255, 215, 0));

            var muteText = font.MeasureString("Mute Mic");
            font.DrawText(spriteBatch, "Mute Mic", new Vector2(x + checkSize + 10, checkY + (checkSize - muteText.Y) / 2f), p.InkDark);
            y += checkSize + 12;

            // The mic level meter below has no input handling. It only shows the manager's current
            // level.
            DrawSlider(spriteBatch, pixel, font, x, y, w, "Voice Chat Volume", _voiceVolume);
            y += RowHeight;

            font.DrawText(spriteBatch, "Mic Level", new Vector2(x, y), p.InkDark);
            y += LabelHeight + 2;
            int meterW = ContentWidth;
            int meterH = SliderHeight;
            spriteBatch.Draw(pixel, new Rectangle(x, y, meterW, meterH), p.ParchmentDark);
            spriteBatch.Draw(pixel, new Rectangle(x, y, meterW, 1), p.Gold);
            spriteBatch.Draw(pixel, new Rectangle(x, y + meterH - 1, meterW, 1), p.GoldDeep);
            float level = _voiceChatManager.MicLevel;
            // The fill is proportional to the level. At level 0.7 with a 464-pixel meter it is 324
            // pixels, drawn yellow, and it is capped at meterW − 2 to stay inside the border.
            int fillW = (int)(meterW * level);
            if (fillW > 0)
            {
                Color meterCol = level < 0.6f ? VuGreen : (level < 0.85f ? VuYellow : VuRed);
                spriteBatch.Draw(pixel, new Rectangle(x + 1, y + 1, System.Math.Min(fillW, meterW - 2), meterH - 2), meterCol);
            }

            // Drawn after every other control so the open list covers the controls beneath it,
            // which the input code shields with its early return.
            if (_micDropdownOpen)
            {
                int ddListH = System.Math.Min(_micDevices.Count, 4) * 30;
                spriteBatch.Draw(pixel, new Rectangle(ddX, ddY + ddH, ddW, ddListH + 2), p.Parchment);
                spriteBatch.Draw(pixel, new Rectangle(ddX, ddY + ddH, ddW, 1), p.Gold);
                spriteBatch.Draw(pixel, new Rectangle(ddX, ddY + ddH + ddListH + 1, ddW, 1), p.GoldDeep);
                spriteBatch.Draw(pixel, new Rectangle(ddX, ddY + ddH, 1, ddListH + 2), p.Gold);
                spriteBatch.Draw(pixel, new Rectangle(ddX + ddW - 1, ddY + ddH, 1, ddListH + 2), p.Gold);

                for (int i = 0; i < System.Math.Min(_micDevices.Count, 4); i++)
                {
                    // Visible row i shows entry i plus the scroll offset; the break stops early if
                    // fewer entries remain.
                    int devIdx = i + _micDropdownScroll;
                    if (devIdx >= _micDevices.Count) break;
                    var (idx, name) = _micDevices[devIdx];
                    int rowY = ddY + ddH + 1 + i * 30;
                    Rectangle rowRect = new Rectangle(ddX + 1, rowY, ddW - 2, 29);
                    if (idx == currentMic) spriteBatch.Draw(pixel, rowRect, p.Highlight);
                    // Row hover reads the live mouse state, not the state stored by Update.
                    var ms = Mouse.GetState();
                    if (rowRect.Contains(ms.X, ms.Y)) spriteBatch.Draw(pixel, rowRect, new Color(p.Highlight, 0.5f));
                    string nm = FitText(smallFont, name, ddW - 16);
                    smallFont.DrawText(spriteBatch, nm, new Vector2(ddX + 8, rowY + (29 - smallFont.MeasureString("A").Y) / 2f), p.InkDark);
                }
            }
        }

        /// <summary>
        /// The label column is at most 170 pixels or half the width; each value button takes the
        /// rest. At ContentWidth 464 that is 170 and 294, with buttons 26 pixels tall.
        /// </summary>
        private void DrawPerformanceTab(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, SpriteFontBase sectionFont, int x, int y)
        {
            int contentW = System.Math.Min(170, ContentWidth / 2);
            int valueColW = ContentWidth - contentW;

            int cb = CloseButtonSize;
            y -= _perfScrollOffset;

            DrawSectionHeader(spriteBatch, pixel, sectionFont, x, y, "Video");
            y += 34 + PerfSectionGap;
            for (int i = 0; i < _videoToggles.Length; i++)
            {
                var toggle = _videoToggles[i];
                DrawToggleRow(spriteBatch, pixel, font, x, y, PerfCheckSize, toggle);
                y += PerfRowH;
            }

            DrawSectionHeader(spriteBatch, pixel, sectionFont, x, y, "Effects");
            y += 34 + PerfSectionGap;
            int colW = ContentWidth / 2;
            for (int i = 0; i < 8; i++)
            {
                int col = i % 2;
                int row = i / 2;
                DrawToggleRow(spriteBatch, pixel, font, x + col * colW, y + row * PerfRowH, PerfCheckSize, _perfToggles[i]);
            }
            int rows = 4;
            y += rows * PerfRowH;

            DrawSectionHeader(spriteBatch, pixel, sectionFont, x, y, "World");
            y += 34 + PerfSectionGap;
            for (int i = EffectsCount; i < _perfToggles.Length; i++)
            {
                DrawToggleRow(spriteBatch, pixel, font, x, y, PerfCheckSize, _perfToggles[i]);
                y += PerfRowH;
            }

            DrawSectionHeader(spriteBatch, pixel, sectionFont, x, y, "Limits");
            y += 34 + PerfSectionGap;

            DrawCycleRow(spriteBatch, pixel, font, x, y, contentW, valueColW, cb,
                "FPS Cap:", PerformanceSettings.TargetFps == 0 ? "Unlimited" : $"{PerformanceSettings.TargetFps}");
            y += PerfRowH;

            // The label is looked up by the value's position in the options. If the value is not
            // listed, or has no label, the raw number is shown.
            int rdIdx = Array.IndexOf(PerformanceSettings.RenderDistanceOptions, PerformanceSettings.RenderDistance);
            string rdLabel = rdIdx >= 0 && rdIdx < PerformanceSettings.RenderDistanceLabels.Length
                ? PerformanceSettings.RenderDistanceLabels[rdIdx] : $"{PerformanceSettings.RenderDistance}";
            DrawCycleRow(spriteBatch, pixel, font, x, y, contentW, valueColW, cb,
                "Draw Dist:", rdLabel);
            y += PerfRowH;

            // A limit of 0 is shown as "Unlimited".
            string dLabel = PerformanceSettings.EntityDrawLimit == 0
                ? "Unlimited" : $"{PerformanceSettings.EntityDrawLimit}";
            DrawCycleRow(spriteBatch, pixel, font, x, y, contentW, valueColW, cb,
                "Entity Limit:", dLabel);
            y += PerfRowH;

            DrawCycleRow(spriteBatch, pixel, font, x, y, contentW, valueColW, cb,
                "Tex Quality:",
                PerformanceSettings.TextureQualityLabels[PerformanceSettings.TextureQuality]);
            y += PerfRowH;

            DrawCycleRow(spriteBatch, pixel, font, x, y, contentW, valueColW, cb,
                "Render Scale:", PerformanceSettings.RenderScaleLabels[PerformanceSettings.RenderScaleIndex]);
            y += PerfRowH;

            DrawCycleRow(spriteBatch, pixel, font, x, y, contentW, valueColW, cb,
                "Companion Cloth", PerformanceSettings.CompanionCloth == CompanionClothMode.Own ? "Own: Real-time" : "Pre-baked");
            y += PerfRowH;

            DrawCycleRow(spriteBatch, pixel, font, x, y, contentW, valueColW, cb,
                "Login Background:", LoginBackgroundPerformance.NormalizeSelection(PerformanceSettings.LoginBackgroundQuality).ToString());
        }

        /// <summary>
        /// Thumb size and position use the same formulas as UpdateScrollBar, so the two must change
        /// together or drags will miss the drawn thumb.
        /// </summary>
        private void DrawScrollBar(SpriteBatch spriteBatch, Texture2D pixel)
        {
            int viewportH = _windowHeight - ContentStartY - FooterReserve;
            int contentH = GetContentHeight();
            int maxScroll = System.Math.Max(0, contentH - viewportH);

            if (contentH > viewportH)
            {
                var p = _theme.Palette;
                int sbX = _windowX + _windowWidth - Padding - ScrollBarWidth + 2;
                int sbY = _windowY + ContentStartY + 4;
                int sbH = viewportH - 8;
                spriteBatch.Draw(pixel, new Rectangle(sbX, sbY, ScrollBarWidth, sbH), p.ParchmentDark);
                spriteBatch.Draw(pixel, new Rectangle(sbX, sbY, 1, sbH), p.GoldDeep);
                spriteBatch.Draw(pixel, new Rectangle(sbX + ScrollBarWidth - 1, sbY, 1, sbH), p.GoldDeep);
                int thumbH = System.Math.Max(ScrollBarMinThumb, (sbH * viewportH) / contentH);
                float scrollRatio = maxScroll > 0 ? (float)_perfScrollOffset / maxScroll : 0f;
                int thumbY = sbY + (int)(scrollRatio * (sbH - thumbH));

                MouseState mouse = Mouse.GetState();
                // The hover area is 2 pixels wider than the thumb on each side; the thumb also
                // stays highlighted for a whole drag.
                bool hoverThumb = new Rectangle(sbX - 2, thumbY, ScrollBarWidth + 4, thumbH).Contains(mouse.X, mouse.Y);
                Rectangle thumb = new Rectangle(sbX + 1, thumbY, ScrollBarWidth - 2, thumbH);
                ProceduralUI.DrawButton(spriteBatch, pixel, thumb, p, (_scrollbarDragging || hoverThumb) ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
                // Three short gold lines at the thumb's centre, 2 pixels apart, form the grip.
                int gy = thumbY + thumbH / 2;
                spriteBatch.Draw(pixel, new Rectangle(sbX + 2, gy - 2, ScrollBarWidth - 4, 1), p.Gold);
                spriteBatch.Draw(pixel, new Rectangle(sbX + 2, gy, ScrollBarWidth - 4, 1), p.Gold);
                spriteBatch.Draw(pixel, new Rectangle(sbX + 2, gy + 2, ScrollBarWidth - 4, 1), p.Gold);
            }
        }

        private static void DrawContentText(SpriteBatch spriteBatch, SpriteFontBase font, string text, Vector2 position, Color color)
        {
            // Content rows move as the list scrolls; snap their positions to whole pixels.
            position = new Vector2(MathF.Round(position.X), MathF.Round(position.Y));
            font.DrawText(spriteBatch, text, position, color);
        }

        /// <summary>
        /// A 34-pixel header: a divider 4 pixels down, with the title vertically centred in the
        /// band and nudged 2 pixels lower.
        /// </summary>
        private void DrawSectionHeader(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase sectionFont, int x, int y, string title)
        {
            ThemePalette p = _theme.Palette;
            int headerW = ContentWidth;
            ProceduralUI.DrawDivider(spriteBatch, pixel, x, y + 4, headerW, p);
            SpriteFontBase titleFont = Game1.Instance?.CinzelFontSystem?.GetFont(14) ?? sectionFont;
            Vector2 size = titleFont.MeasureString(title);
            float textY = y + (34f - size.Y) / 2f + 2f;
            DrawContentText(spriteBatch, titleFont, title, new Vector2(x + 4, textY), p.Gold);
        }

        /// <summary>
        /// The checkbox is centred in the 34-pixel row: with size 20 it starts 7 pixels down. The
        /// label starts 12 pixels right of the box.
        /// </summary>
        private void DrawToggleRow(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, int x, int y,
            int checkSize, (string Label, Func<bool> Get, Action<bool> Set) toggle)
        {
            bool active = toggle.Get();
            int checkX = x;
            int checkY = y + (PerfRowH - checkSize) / 2;
            ThemePalette p = _theme.Palette;

            // Checkbox background
            Rectangle checkBg = new(checkX, checkY, checkSize, checkSize);
            ProceduralUI.DrawSlot(spriteBatch, pixel, checkBg, p, _theme.NoiseTexture);

            // Active checkmark indicator
            if (active)
            {
                // Inner fill gold square
                Rectangle inner = new(checkX + 4, checkY + 4, checkSize - 8, checkSize - 8);
                spriteBatch.Draw(pixel, inner, new Color(255, 215, 0));
            }

            // Label text
            var textSize = font.MeasureString(toggle.Label);
            float textY = y + (34f - textSize.Y) / 2f;
            font.DrawText(spriteBatch, toggle.Label, new Vector2(checkX + checkSize + 12, textY), p.InkDark);
        }

        /// <summary>
        /// labelCol is the label column width, and btnW and btnH are the value button's size. The
        /// label is shortened to labelCol − 8 so it cannot run into the button.
        /// </summary>
        private void DrawCycleRow(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, int x, int y,
            int labelCol, int btnW, int btnH,
            string label, string value)
        {
            ThemePalette p = _theme.Palette;

            // Draw label in the label column
            label = FitText(font, label, labelCol - 8);
            var labelSize = font.MeasureString(label);
            float textY = y + (34f - labelSize.Y) / 2f;
            font.DrawText(spriteBatch, label, new Vector2(x, textY), p.InkDark);

            // Button takes the remaining content width so the value text has room
            int btnX = x + labelCol;
            int btnY = y + (PerfRowH - btnH) / 2;
            Rectangle btnRect = new(btnX, btnY, btnW, btnH);
            MouseState ms = Mouse.GetState();
            bool hovering = btnRect.Contains(ms.X, ms.Y);
            ProceduralUI.DrawButton(spriteBatch, pixel, btnRect, p, hovering ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);

            // Centered value text
            SpriteFontBase btnFont = Game1.Instance?.CinzelFontSystem?.GetFont(12) ?? font;
            value = FitText(btnFont, value, btnW - 12);
            var valSize = btnFont.MeasureString(value);
            DrawContentText(spriteBatch, btnFont, value, new Vector2(btnX + (btnW - valSize.X) / 2f, btnY + (btnH - valSize.Y) / 2f - 1f), p.Gold);
        }

        /// <summary>
        /// The track is drawn 28 pixels below the label, as UpdateSlider expects, and the thumb is
        /// centred on the end of the fill. With w = 464 and value 0.5, fillW is 232 and the thumb
        /// starts at x + 227. The percentage truncates, so 0.999 shows 99%.
        /// </summary>
        private void DrawSlider(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, int x, int y, int w, string label, float value)
        {
            ThemePalette p = _theme.Palette;
            font.DrawText(spriteBatch, label, new Vector2(x, y), p.InkDark);
            int trackY = y + LabelHeight + 6;
            int trackH = SliderHeight;
            spriteBatch.Draw(pixel, new Rectangle(x, trackY, w, trackH), p.ParchmentDark);
            spriteBatch.Draw(pixel, new Rectangle(x, trackY, w, 1), p.Gold);
            spriteBatch.Draw(pixel, new Rectangle(x, trackY + trackH - 1, w, 1), p.GoldDeep);
            spriteBatch.Draw(pixel, new Rectangle(x, trackY, 1, trackH), p.Gold);
            spriteBatch.Draw(pixel, new Rectangle(x + w - 1, trackY, 1, trackH), p.Gold);
            int fillW = (int)(w * value);
            // The fill starts inside the 1-pixel left border, so a width of 1 or less draws
            // nothing.
            if (fillW > 1)
            {
                Color WoodFill = new Color(255, 215, 0);
                spriteBatch.Draw(pixel, new Rectangle(x + 1, trackY + 1, fillW - 1, trackH - 2), WoodFill);
            }
            int thumbW = SliderHeight;
            int thumbH = SliderHeight + SliderHeight;
            int thumbX = x + fillW - thumbW / 2;
            int thumbY = trackY - SliderTrackY + 1;
            ProceduralUI.DrawButton(spriteBatch, pixel, new Rectangle(thumbX, thumbY, thumbW, thumbH), p, ProceduralUI.ButtonState.Normal);
            string pct = $"{(int)(value * 100)}%";
            font.DrawText(spriteBatch, pct, new Vector2(x + w - font.MeasureString(pct).X, y), p.Gold);
        }

        /// <summary>
        /// A selected button is drawn pressed with gold text; otherwise it shows hover from the
        /// stored mouse state.
        /// </summary>
        private void DrawMenuButton(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, int x, int y, int w, int h, string label, bool selected)
        {
            ThemePalette p = _theme.Palette;
            Rectangle btnRect = new(x, y, w, h);
            MouseState ms = _prevMouse;
            bool hovering = btnRect.Contains(ms.X, ms.Y);
            ProceduralUI.ButtonState state = selected ? ProceduralUI.ButtonState.Pressed : (hovering ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
            ProceduralUI.DrawButton(spriteBatch, pixel, btnRect, p, state);
            SpriteFontBase btnFont = Game1.Instance?.CinzelFontSystem?.GetFont(12) ?? font;
            label = FitText(btnFont, label, w - 12);
            var textSize = btnFont.MeasureString(label);
            DrawContentText(spriteBatch, btnFont, label, new Vector2(x + (w - textSize.X) / 2f, y + (h - textSize.Y) / 2f - 1f), selected ? p.Gold : p.InkDark);
        }

        /// <summary>
        /// Removes characters from the end until the text plus "..." fits the width. If even an
        /// empty string plus "..." is too wide, it returns "..." alone. Text that fits unchanged is
        /// returned as is.
        /// </summary>
        static string FitText(SpriteFontBase font, string text, int width)
        {
            if (font.MeasureString(text).X <= width) return text;
            while (text.Length > 0 && font.MeasureString(text + "...").X > width) text = text[..^1];
            return text + "...";
        }

        bool IUiSurface.UiVisible => IsVisible;
        /// <summary>
        /// Starts 16 pixels above the window so the hanging title cartouche counts as part of it.
        /// </summary>
        Rectangle IUiSurface.UiBounds => new Rectangle(_windowX, _windowY - 16, _windowWidth, _windowHeight + 16);
        /// <summary>
        /// The drag strip is the 16-pixel band above the window's top edge, inset 8 pixels from the
        /// left and 56 pixels narrower; at width 520 it is 464 pixels wide.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds => new Rectangle(((IUiSurface)this).UiBounds.X + 8, ((IUiSurface)this).UiBounds.Y, System.Math.Max(0, ((IUiSurface)this).UiBounds.Width - 56), 16);
        /// <summary>
        /// Moves the window without clamping; the next FitToViewport pulls it back on screen.
        /// </summary>
        void IUiSurface.UiMove(Point delta) { _windowX += delta.X; _windowY += delta.Y; }

        // Performance-tab toggle rows, shared by the draw and input code.
        private static readonly (string Label, Func<bool> Get, Action<bool> Set)[] _videoToggles = new (string, Func<bool>, Action<bool>)[]
        {
            ("Fullscreen",    () => PerformanceSettings.Fullscreen,        v => { PerformanceSettings.Fullscreen = v; Game1.Instance?.SetFullscreen(v); }),
        };

        /// <summary>
        /// Order matters: the first EffectsCount (8) entries are the Effects grid and the rest are
        /// World rows. GetPerfContentHeight derives the World row count from this array's length.
        /// </summary>
        private static readonly (string Label, Func<bool> Get, Action<bool> Set)[] _perfToggles = new (string, Func<bool>, Action<bool>)[]
        {
            // Effects (8 = 4 rows of 2)
            ("Shadows",        () => PerformanceSettings.EnableShadows,       v => PerformanceSettings.EnableShadows = v),
            ("Bloom",          () => PerformanceSettings.EnableBloom,         v => PerformanceSettings.EnableBloom = v),
            ("Post-Proc",      () => PerformanceSettings.EnablePostProcessing, v => PerformanceSettings.EnablePostProcessing = v),
            ("Weather",        () => PerformanceSettings.EnableWeather,       v => PerformanceSettings.EnableWeather = v),
            ("Dust",           () => PerformanceSettings.EnableDustParticles, v => PerformanceSettings.EnableDustParticles = v),
            ("Combat FX",      () => PerformanceSettings.EnableCombatEffects, v => PerformanceSettings.EnableCombatEffects = v),
            ("Weapon FX",      () => PerformanceSettings.EnableWeaponEffects, v => PerformanceSettings.EnableWeaponEffects = v),
            ("Sky Shader",      () => PerformanceSettings.EnableSkyShader,      v => PerformanceSettings.EnableSkyShader = v),
            // World
            ("Covers",              () => PerformanceSettings.EnableCovers,               v => PerformanceSettings.EnableCovers = v),
            ("Composed Covers",     () => PerformanceSettings.EnableComposedCovers,       v => PerformanceSettings.EnableComposedCovers = v),
            ("Animated UI",         () => PerformanceSettings.EnableAnimatedUI,           v => PerformanceSettings.EnableAnimatedUI = v),
            ("Static Portraits",    () => PerformanceSettings.EnableStaticPortraits,      v => PerformanceSettings.EnableStaticPortraits = v),
        };
    }
}
