/*
 * A draggable debug panel that picks which skeleton bone the weapon and the hair attach to,
 * switches four debug overlays on and off, and nudges the hair or helmet position, rotation, pivot
 * and scale. Each Update rebuilds the hit rectangles from the current window position, acts on
 * fresh clicks and key presses, and either changes the selected bone indices and toggles (raising
 * events) or writes straight into ManagedCharacter's settings. Draw paints the same layout from
 * that state and uses the hover indices left by the latest Update. Until Initialize supplies a
 * positive bone count, bone stepping does nothing. Only the Hair and Helmet tabs show the offset
 * section, which also makes the window taller.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;
using RenraDex.Game.Rendering;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Bone Browser debug window.
    /// Tabbed layout: [Weapon] [Hair] [Helmet]
    /// </summary>
    public class BoneBrowserWindow : IUiSurface
    {
        /// <summary>
        /// Pixel sizes for rows stacked top to bottom: title bar, tab bar, bone selector, info
        /// section, toggle rows, then the optional offset section. Update and Draw both find each
        /// section's y by adding these up, so changing one moves every section below it in both hit
        /// testing and drawing.
        /// </summary>
        private const int WindowWidth = 360;
        private const int TitleBarHeight = 36;
        private const int TabBarHeight = 32;
        private const int BoneSelectorHeight = 40;
        private const int InfoSectionHeight = 52;
        private const int ToggleRowHeight = 30;
        /// <summary>
        /// Number of checkbox rows; it has to match the cases in UpdateToggles and the entries in
        /// DrawToggles.
        /// </summary>
        private const int ToggleCount = 4;
        private const int BottomPadding = 10;
        private const int Padding = 12;
        private const int OffsetRowHeight = 28;
        private const int OffsetSectionRows = 4;
        private const int OffsetSectionTop = 8;

        // OFFSET section — POS, ROT, PIV rows plus a Scale/controls row
        private static readonly int OffsetSectionHeight = OffsetSectionRows * OffsetRowHeight + OffsetSectionTop + 4;
        /// <summary>
        /// 36 + 32 + 40 + 52 + 4 × 30 + 10 = 290 pixels. The offset section above adds 4 × 28 + 8 +
        /// 4 = 124, giving 414 on the Hair and Helmet tabs.
        /// </summary>
        private static readonly int BaseWindowHeight = TitleBarHeight + TabBarHeight + BoneSelectorHeight + InfoSectionHeight + ToggleCount * ToggleRowHeight + 10;

        /// <summary>
        /// Mouse-over testing, the panel background and both IUiSurface bounds use this height, so
        /// the taller Hair and Helmet layout also widens the area that claims the mouse.
        /// </summary>
        private int ActualWindowHeight => _editMode == EditMode.Hair || _editMode == EditMode.Helmet
            ? BaseWindowHeight + OffsetSectionHeight
            : BaseWindowHeight;

        // Tab mode — Weapon=0, Hair=1, Helmet=2
        private enum EditMode { Weapon = 0, Hair = 1, Helmet = 2 }

        private readonly Theme _theme;
        /// <summary>
        /// A hidden window skips drawing and all input handling but still records the previous
        /// input states.
        /// </summary>
        private bool _isVisible;
        /// <summary>
        /// Top-left corner of the window body; the title cartouche is drawn 16 pixels above it.
        /// </summary>
        private Vector2 _position;
        private bool _isDragging;
        /// <summary>
        /// Cursor position relative to the window corner at the moment dragging began, so the
        /// window keeps the same grab point while it follows the cursor.
        /// </summary>
        private Vector2 _dragOffset;
        /// <summary>
        /// Input from the previous frame, used to detect press edges (down now, up before) so one
        /// click or key press acts only once.
        /// </summary>
        private MouseState _prevMouse;
        private KeyboardState _prevKey;

        /// <summary>
        /// The Hair and Helmet tabs both step _hairBoneIndex; only the offset settings they edit
        /// differ.
        /// </summary>
        private EditMode _editMode = EditMode.Weapon;
        /// <summary>
        /// Once Initialize has run with a positive count, both indices stay within 0 to _totalBones
        /// - 1, and stepping wraps around at the ends.
        /// </summary>
        private int _weaponBoneIndex;
        private int _hairBoneIndex;
        private int _totalBones;
        /// <summary>
        /// Gives display names for bone indices. It may be null, and DrawBoneSelector and
        /// DrawInfoSection each fall back to their own text then.
        /// </summary>
        private Func<int, string> _getBoneName;
        /// <summary>
        /// Starting states: markers on, overlays off. No event announces these values, so listeners
        /// only hear of later clicks.
        /// </summary>
        private bool _showBoneWeights = false;
        private bool _showSkeleton = false;
        private bool _showWeaponMarkers = true;
        private bool _showHairMarkers = true;

        // Hover states
        private int _hoveredButton = -1;
        /// <summary>
        /// -1 means nothing is hovered. Update sets these and Draw reads them to pick the Hover
        /// button state; _hoveredOffsetBtn indexes the 23 rectangles from GetOffsetButtonRects.
        /// </summary>
        private int _hoveredToggle = -1;
        private int _hoveredOffsetBtn = -1;
        private bool _closeHovered = false;
        private bool _weaponTabHovered = false;
        private bool _hairTabHovered = false;
        private bool _helmetTabHovered = false;
        /// <summary>
        /// A single field, so the Hair and Helmet tabs share one auto-pivot setting.
        /// </summary>
        private bool _autoPivot = true; // default ON — pivot chases position so rotation stays centered

        /// <summary>
        /// The bone events carry the new index and the toggle events carry the new flag. Bone
        /// events fire on button clicks and on bracket keys. Offset edits raise no event and are
        /// written directly to ManagedCharacter.
        /// </summary>
        public event Action<int> OnWeaponBoneChanged;
        public event Action<int> OnHairBoneChanged;
        public event Action<bool> OnWeaponMarkersToggled;
        public event Action<bool> OnHairMarkersToggled;
        public event Action<bool> OnBoneWeightVizToggled;
        public event Action<bool> OnSkeletonOverlayToggled;

        public bool IsVisible => _isVisible;
        public bool ShowSkeleton => _showSkeleton;
        public int WeaponBoneIndex => _weaponBoneIndex;
        public int HairBoneIndex => _hairBoneIndex;
        /// <summary>
        /// On the Helmet tab this returns the hair bone index, because only two indices are stored.
        /// </summary>
        public int CurrentBoneIndex => _editMode == EditMode.Weapon ? _weaponBoneIndex : _hairBoneIndex;

        /// <summary>
        /// The window starts hidden, since _isVisible defaults to false, and is placed at (10, 10).
        /// </summary>
        public BoneBrowserWindow(Theme theme)
        {
            _position = new Vector2(10, 10);
            _theme = theme;
        }

        /// <summary>
        /// Clamps both defaults into range without raising change events. With totalBones = 0,
        /// Math.Max makes the upper bound 0, so both indices become 0 and Math.Clamp never gets a
        /// maximum below its minimum. Example: with 20 bones, a default of 25 becomes 19.
        /// </summary>
        public void Initialize(int totalBones, int defaultWeaponBone, int defaultHairBone, Func<int, string> getBoneName)
        {
            _totalBones = totalBones;
            _weaponBoneIndex = Math.Clamp(defaultWeaponBone, 0, Math.Max(0, totalBones - 1));
            _hairBoneIndex = Math.Clamp(defaultHairBone, 0, Math.Max(0, totalBones - 1));
            _getBoneName = getBoneName;
        }

        public void Toggle() => _isVisible = !_isVisible;
        public void Close() => _isVisible = false;

        /// <summary>
        /// Covers the window body only. The 16-pixel cartouche strip above the top edge lies
        /// outside this test, although UiBounds includes it.
        /// </summary>
        public bool IsMouseOver(int mouseX, int mouseY)
        {
            if (!_isVisible) return false;
            return mouseX >= _position.X && mouseX < _position.X + WindowWidth &&
                   mouseY >= _position.Y && mouseY < _position.Y + ActualWindowHeight;
        }

        /// <summary>
        /// Order matters. The close button is checked first and returns early, so the same click
        /// cannot also start a drag or hit another control. Dragging, tabs, the bone selector,
        /// toggles, the offset section and keyboard cycling follow in that order, and the
        /// previous-input fields are stored last.
        /// </summary>
        public void Update(GameTime gameTime, MouseState mouse, KeyboardState key)
        {
            // While hidden, input is still recorded, so a button or key already held when the
            // window opens is not read as a fresh press on its first visible frame.
            if (!_isVisible)
            {
                _prevMouse = mouse;
                _prevKey = key;
                return;
            }

            int mx = mouse.X;
            int my = mouse.Y;
            // leftPressed is true only on the frame the button goes down; leftDown stays true for
            // as long as it is held.
            bool leftPressed = mouse.LeftButton == ButtonState.Pressed && _prevMouse.LeftButton == ButtonState.Released;
            bool leftDown = mouse.LeftButton == ButtonState.Pressed;

            // Captured before the drag step below moves _position, so all of this frame's hit
            // tests use the position from before the move.
            int winX = (int)_position.X;
            int winY = (int)_position.Y;

            // Close button rect (top-right of title bar)
            Rectangle closeRect = GetCloseButtonRect();
            _closeHovered = closeRect.Contains(mx, my);
            if (leftPressed && _closeHovered)
            {
                Close();
                _prevMouse = mouse;
                _prevKey = key;
                return;
            }

            // Dragging
            if (leftDown)
            {
                // A drag can only start on the frame of the press, so sliding an already-held
                // button onto the title bar does not grab the window.
                if (!_isDragging && _prevMouse.LeftButton == ButtonState.Released)
                {
                    // The rightmost 34 pixels of the title bar are left out, so a press near the
                    // close button, which spans 330 to 352 pixels from the left edge, never starts
                    // a drag.
                    if (mx >= winX && mx < winX + WindowWidth - 34 &&
                        my >= winY && my < winY + TitleBarHeight)
                    {
                        _isDragging = true;
                        _dragOffset = new Vector2(mx - _position.X, my - _position.Y);
                    }
                }
                if (_isDragging)
                    _position = new Vector2(mx - _dragOffset.X, my - _dragOffset.Y);
            }
            else
            {
                // Releasing the button ends any drag in progress.
                _isDragging = false;
            }

            int mainTabY = winY + TitleBarHeight;
            // 360 / 3 = 120, so the tabs cover 0–119, 120–239 and 240–359 pixels from the left
            // edge.
            int tabW = WindowWidth / 3;

            // Tab hover and click — 3 tabs at top
            _weaponTabHovered = mx >= winX && mx < winX + tabW && my >= mainTabY && my < mainTabY + TabBarHeight;
            _hairTabHovered = mx >= winX + tabW && mx < winX + tabW * 2 && my >= mainTabY && my < mainTabY + TabBarHeight;
            _helmetTabHovered = mx >= winX + tabW * 2 && mx < winX + WindowWidth && my >= mainTabY && my < mainTabY + TabBarHeight;

            // A tab change takes effect at once, so the bone selector and offset section later in
            // this same Update already use the new mode.
            if (leftPressed && _weaponTabHovered) _editMode = EditMode.Weapon;
            if (leftPressed && _hairTabHovered) _editMode = EditMode.Hair;
            if (leftPressed && _helmetTabHovered) _editMode = EditMode.Helmet;

            // Bone selector
            int boneY = mainTabY + TabBarHeight;
            // Does nothing while no bone count is known, and then leaves _hoveredButton at
            // whatever it held before.
            UpdateBoneSelector(winX, boneY, mx, my, leftPressed);

            // Toggles
            int toggleY = boneY + BoneSelectorHeight + InfoSectionHeight;
            UpdateToggles(winX, toggleY, mx, my, leftPressed);

            // OFFSET section — visible only in Hair/Helmet mode
            _hoveredOffsetBtn = -1;
            // Cleared just above so that no offset button stays highlighted after switching to the
            // Weapon tab.
            if (_editMode == EditMode.Hair || _editMode == EditMode.Helmet)
            {
                // toggleY + 4 × 30 + 8 = toggleY + 128. Draw reaches the same y by adding 4 × 28 +
                // 8 and then another 8, so hit testing and drawing line up only while these two
                // sums stay equal.
                int offsetY = toggleY + ToggleCount * ToggleRowHeight + OffsetSectionTop; // after the toggle rows
                UpdateOffsetControls(winX, offsetY, mx, my, leftPressed);
            }

            // Keyboard bone cycling
            HandleKeyboardBoneCycle(key);

            // Stored on every exit path, so press-edge detection always compares against the last
            // frame seen.
            _prevMouse = mouse;
            _prevKey = key;
        }

        /// <summary>
        /// Rebuilt from _position on each call, so it follows the window while it is dragged;
        /// Update and Draw both use it.
        /// </summary>
        private Rectangle GetCloseButtonRect()
        {
            int winX = (int)_position.X;
            int winY = (int)_position.Y;
            const int btnW = 22;
            const int btnH = 20;
            // Sits 8 pixels in from the right edge and is centered vertically, (36 - 20) / 2 = 8
            // pixels below the top.
            return new Rectangle(winX + WindowWidth - btnW - 8, winY + (TitleBarHeight - btnH) / 2, btnW, btnH);
        }

        private void UpdateBoneSelector(int winX, int selectorY, int mx, int my, bool leftPressed)
        {
            if (_totalBones <= 0) return;

            int btnW = 32;
            int btnH = 26;
            // (40 - 26) / 2 = 7 centers the 26-pixel buttons in the 40-pixel row.
            int btnY = selectorY + (BoneSelectorHeight - btnH) / 2;
            int startX = winX + 12;

            // The order is fixed: index 0 steps -10, 1 steps -1, 2 steps +1 and 3 steps +10, and
            // HandleBoneStep and DrawBoneSelector both rely on it. The buttons sit at 12, 48, 280
            // and 316 pixels from the window's left edge.
            Rectangle[] btns = new Rectangle[4];
            btns[0] = new Rectangle(startX, btnY, btnW, btnH);                            // -10
            btns[1] = new Rectangle(startX + btnW + 4, btnY, btnW, btnH);                 // -1
            btns[2] = new Rectangle(winX + WindowWidth - 12 - btnW * 2 - 4, btnY, btnW, btnH); // +1
            btns[3] = new Rectangle(winX + WindowWidth - 12 - btnW, btnY, btnW, btnH);   // +10

            _hoveredButton = -1;
            for (int i = 0; i < 4; i++)
            {
                if (btns[i].Contains(mx, my))
                {
                    _hoveredButton = i;
                    if (leftPressed)
                        HandleBoneStep(i);
                }
            }
        }

        /// <summary>
        /// Shared by button clicks and bracket keys. The Weapon tab moves the weapon bone; the Hair
        /// and Helmet tabs both move the hair bone. The matching event fires after every nonzero
        /// step, even when wrapping lands on the same index, as a ±10 step does with exactly 10
        /// bones.
        /// </summary>
        private void HandleBoneStep(int button)
        {
            if (_totalBones <= 0) return;

            int step = button switch
            {
                0 => -10,
                1 => -1,
                2 => 1,
                3 => 10,
                _ => 0
            };

            if (step == 0) return;

            if (_editMode == EditMode.Weapon)
            {
                // Wraps in both directions. C#'s % keeps the sign of the left operand, so the
                // inner result can be negative; adding _totalBones and taking % again brings it
                // back into range. Example with 50 bones, index 3 and step -10: -7 % 50 = -7, then
                // (-7 + 50) % 50 = 43.
                _weaponBoneIndex = ((_weaponBoneIndex + step) % _totalBones + _totalBones) % _totalBones;
                OnWeaponBoneChanged?.Invoke(_weaponBoneIndex);
            }
            else
            {
                _hairBoneIndex = ((_hairBoneIndex + step) % _totalBones + _totalBones) % _totalBones;
                OnHairBoneChanged?.Invoke(_hairBoneIndex);
            }
        }

        /// <summary>
        /// Each hit row spans the full inner width, so a click on the label flips the toggle as
        /// well as a click on the checkbox. The case order must match the entry order in
        /// DrawToggles, because both use the row index.
        /// </summary>
        private void UpdateToggles(int winX, int toggleY, int mx, int my, bool leftPressed)
        {
            _hoveredToggle = -1;
            for (int i = 0; i < ToggleCount; i++)
            {
                int rowY = toggleY + i * ToggleRowHeight;
                Rectangle rowRect = new Rectangle(winX + 12, rowY, WindowWidth - 24, ToggleRowHeight);
                if (rowRect.Contains(mx, my))
                {
                    _hoveredToggle = i;
                    if (leftPressed)
                    {
                        switch (i)
                        {
                            case 0:
                                _showWeaponMarkers = !_showWeaponMarkers;
                                OnWeaponMarkersToggled?.Invoke(_showWeaponMarkers);
                                break;
                            case 1:
                                _showHairMarkers = !_showHairMarkers;
                                OnHairMarkersToggled?.Invoke(_showHairMarkers);
                                break;
                            case 2:
                                _showBoneWeights = !_showBoneWeights;
                                OnBoneWeightVizToggled?.Invoke(_showBoneWeights);
                                break;
                            case 3:
                                _showSkeleton = !_showSkeleton;
                                OnSkeletonOverlayToggled?.Invoke(_showSkeleton);
                                break;
                        }
                    }
                }
            }
        }

        // Dynamic offset properties based on current tab mode
        private bool EditingHelmet => _editMode == EditMode.Helmet;

        /// <summary>
        /// These four properties send reads and writes to the helmet settings on the Helmet tab and
        /// to the hair settings otherwise, so the offset code below serves both tabs without
        /// branching.
        /// </summary>
        private Vector3 CurOffset
        {
            get => EditingHelmet ? ManagedCharacter.HelmetManualOffset : ManagedCharacter.HairManualOffset;
            set
            {
                if (EditingHelmet) ManagedCharacter.HelmetManualOffset = value;
                else ManagedCharacter.HairManualOffset = value;
            }
        }
        private Vector3 CurRotation
        {
            get => EditingHelmet ? ManagedCharacter.HelmetManualRotation : ManagedCharacter.HairManualRotation;
            set
            {
                if (EditingHelmet) ManagedCharacter.HelmetManualRotation = value;
                else ManagedCharacter.HairManualRotation = value;
            }
        }
        private Vector3 CurPivot
        {
            get => EditingHelmet ? ManagedCharacter.HelmetRotationPivot : ManagedCharacter.HairRotationPivot;
            set
            {
                if (EditingHelmet) ManagedCharacter.HelmetRotationPivot = value;
                else ManagedCharacter.HairRotationPivot = value;
            }
        }
        private float CurScale
        {
            get => EditingHelmet ? ManagedCharacter.HelmetManualScale : ManagedCharacter.HairManualScale;
            set
            {
                if (EditingHelmet) ManagedCharacter.HelmetManualScale = value;
                else ManagedCharacter.HairManualScale = value;
            }
        }

        // OFFSET + Rotation + Pivot + Scale controls — all four groups
        private void UpdateOffsetControls(int winX, int offsetY, int mx, int my, bool leftPressed)
        {
            // Flag manual mode (dynamic per tab)
            if (EditingHelmet) ManagedCharacter.UseManualHelmetOffset = true;
            else ManagedCharacter.UseManualHairOffset = true;

            // The manual-mode flag above is set on every Update while the Hair or Helmet tab is
            // shown, even without a click, and nothing in this class clears it.
            var btns = GetOffsetButtonRects(winX, offsetY);
            // The rectangles don't overlap, so at most one button is hovered or clicked per frame.
            for (int i = 0; i < btns.Length; i++)
            {
                if (btns[i].Contains(mx, my))
                {
                    _hoveredOffsetBtn = i;
                    if (leftPressed)
                        HandleOffsetClick(i);
                }
            }
        }

        // 3 axis rows + scale/control row, each row is 28px tall
        private Rectangle[] GetOffsetButtonRects(int winX, int offsetY)
        {
            // Index layout: 0–5 POS, 6–11 ROT and 12–17 PIV (each X-, X+, Y-, Y+, Z-, Z+), 18–19
            // scale down and up, 20 step mode, 21 reset, 22 auto-pivot. HandleOffsetClick and
            // DrawOffsetControls both assume these indices.
            const int btnW = 22;
            const int btnH = 20;
            var rects = new Rectangle[6 + 6 + 6 + 5]; // 23 buttons total

            // Row 0: POS
            BuildAxisButtons(rects, 0, winX, offsetY, btnW, btnH);
            // Row 1: ROT
            BuildAxisButtons(rects, 6, winX, offsetY + OffsetRowHeight, btnW, btnH);
            // Row 2: PIV
            BuildAxisButtons(rects, 12, winX, offsetY + OffsetRowHeight * 2, btnW, btnH);

            // Row 3: Scale + controls
            int scaleY = offsetY + OffsetRowHeight * 3;
            // 34 pixels are kept for the row label; this is the same xBase that BuildAxisButtons
            // uses.
            int xBase = winX + 12 + 34; // after label
            int centerY = scaleY + (OffsetRowHeight - btnH) / 2;
            rects[18] = new Rectangle(xBase, centerY, btnW, btnH);         // Scale -
            rects[19] = new Rectangle(xBase + btnW + 38, centerY, btnW, btnH); // Scale +

            // 46 + 22 + 38 + 22 + 8 = 136 pixels from the window's left. The step mode button then
            // spans 136–192, Reset 196–240 and auto-pivot 244–296, matching where
            // DrawOffsetControls draws them.
            int ctrlX = xBase + btnW + 38 + btnW + 8;
            rects[20] = new Rectangle(ctrlX, centerY, 56, btnH);       // Step mode
            rects[21] = new Rectangle(ctrlX + 56 + 4, centerY, 44, btnH);   // Reset
            rects[22] = new Rectangle(ctrlX + 56 + 4 + 44 + 4, centerY, 52, btnH); // Auto
            return rects;
        }

        /// <summary>
        /// Each axis gets a 92-pixel column after the label. The minus button sits 10 pixels into
        /// the column and the plus button 34 pixels after the minus ends, which leaves room for the
        /// value that DrawAxisRow draws between them. For Z, the plus button spans 296–318 pixels
        /// from the window's left.
        /// </summary>
        private void BuildAxisButtons(Rectangle[] rects, int startIdx, int winX, int rowY, int btnW, int btnH)
        {
            const int labelW = 34;
            const int stepW = 92;
            int xBase = winX + 12 + labelW;
            int centerY = rowY + (OffsetRowHeight - btnH) / 2;
            for (int axis = 0; axis < 3; axis++)
            {
                int axisX = xBase + axis * stepW;
                int pad = 10;
                rects[startIdx + axis * 2] = new Rectangle(axisX + pad, centerY, btnW, btnH);
                rects[startIdx + axis * 2 + 1] = new Rectangle(axisX + pad + btnW + 34, centerY, btnW, btnH);
            }
        }

        /// <summary>
        /// Edits local copies of the three vectors and writes all three back at the end, so Reset
        /// and auto-pivot can change several values in one click, while scale is written at once
        /// through CurScale. Both tabs use the hair step getters, and pivot moves by the position
        /// step.
        /// </summary>
        private void HandleOffsetClick(int btnIndex)
        {
            Vector3 offset = CurOffset;
            Vector3 rotation = CurRotation;
            Vector3 pivot = CurPivot;
            float hStep = ManagedCharacter.GetHairOffsetStep();
            float rStep = ManagedCharacter.GetHairRotationStep();
            float sStep = ManagedCharacter.GetHairScaleStep();

            // Case 20 cycles the precision mode 0 → 1 → 2 → 0, which DrawOffsetControls labels
            // Coarse, Fine and Ultra. Case 21 zeroes all three vectors and sets scale to 1. Case
            // 22 flips auto-pivot and, when turning it on, snaps the pivot to the negated position
            // straight away.
            switch (btnIndex)
            {
                // POS X-, X+, Y-, Y+, Z-, Z+
                case 0: offset.X -= hStep; break;
                case 1: offset.X += hStep; break;
                case 2: offset.Y -= hStep; break;
                case 3: offset.Y += hStep; break;
                case 4: offset.Z -= hStep; break;
                case 5: offset.Z += hStep; break;
                // ROT X-, X+, Y-, Y+, Z-, Z+
                case 6: rotation.X -= rStep; break;
                case 7: rotation.X += rStep; break;
                case 8: rotation.Y -= rStep; break;
                case 9: rotation.Y += rStep; break;
                case 10: rotation.Z -= rStep; break;
                case 11: rotation.Z += rStep; break;
                // PIV X-, X+, Y-, Y+, Z-, Z+
                case 12: pivot.X -= hStep; break;
                case 13: pivot.X += hStep; break;
                case 14: pivot.Y -= hStep; break;
                case 15: pivot.Y += hStep; break;
                case 16: pivot.Z -= hStep; break;
                case 17: pivot.Z += hStep; break;
                // Scale
                case 18: CurScale -= sStep; break;
                case 19: CurScale += sStep; break;
                // Step mode
                case 20: ManagedCharacter.HairOffsetPrecisionMode = (ManagedCharacter.HairOffsetPrecisionMode + 1) % 3; break;
                // Reset
                case 21: offset = Vector3.Zero; rotation = Vector3.Zero; pivot = Vector3.Zero; CurScale = 1.0f; break;
                // Auto-pivot toggle
                case 22: _autoPivot = !_autoPivot; if (_autoPivot) pivot = -offset; break;
            }

            // auto-pivot — when offset changes and _autoPivot is ON, pivot = -offset
            // This keeps rotation centered on the current position
            if (_autoPivot && btnIndex >= 0 && btnIndex <= 5) pivot = -offset;

            // By this point, with auto-pivot on and a POS button (0–5) clicked, the pivot has been
            // replaced by the negated position. A manual PIV click stays in place even with
            // auto-pivot on, until the next POS click overrides it. Example with a step of 0.1:
            // position (0.5, 0, 0) plus X+ gives position (0.6, 0, 0) and pivot (-0.6, 0, 0).
            CurOffset = offset;
            CurRotation = rotation;
            CurPivot = pivot;
        }

        /// <summary>
        /// [ steps down and ] steps up, by 1 or, with either Shift held, by 10, reusing the button
        /// indices of HandleBoneStep. Only fresh presses count, so holding a key steps once. This
        /// runs only while the window is visible, because Update returns early otherwise.
        /// </summary>
        private void HandleKeyboardBoneCycle(KeyboardState key)
        {
            if (_totalBones <= 0) return;

            bool shiftHeld = key.IsKeyDown(Keys.LeftShift) || key.IsKeyDown(Keys.RightShift);

            bool leftBracketPressed = key.IsKeyDown(Keys.OemOpenBrackets) && !_prevKey.IsKeyDown(Keys.OemOpenBrackets);
            bool rightBracketPressed = key.IsKeyDown(Keys.OemCloseBrackets) && !_prevKey.IsKeyDown(Keys.OemCloseBrackets);

            if (leftBracketPressed)
                HandleBoneStep(shiftHeld ? 0 : 1);
            if (rightBracketPressed)
                HandleBoneStep(shiftHeld ? 3 : 2);
        }

        /// <summary>
        /// Does nothing while hidden. The title, bone name and tab labels use the Cinzel font
        /// system from Game1.Instance; button labels and values use the fontSystem passed in.
        /// Sections are drawn top to bottom with the same y sums that Update uses.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
        {
            if (!_isVisible) return;

            var palette = _theme.Palette;
            var cinzel = Game1.Instance.CinzelFontSystem;

            // Resolve fonts at split sizes
            var titleFont = cinzel.GetFont(18f);
            var fontSmall = cinzel.GetFont(14f);
            var font = fontSystem.GetFont(14f); // consistent size for button labels + values
            var fontTiny = fontSystem.GetFont(12f);
            var boneFont = cinzel.GetFont(16f);

            int winX = (int)_position.X;
            int winY = (int)_position.Y;

            // dynamic height for OFFSET section
            int actualWinH = ActualWindowHeight;

            // Window background + border + noise/stain via ProceduralUI
            ProceduralUI.DrawPanel(spriteBatch, pixel,
                new Rectangle(winX, winY, WindowWidth, actualWinH),
                palette, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture);

            // Title as Cinzel cartouche
            int titleBarW = 180;
            // The 32-pixel cartouche is centered horizontally and starts 16 pixels above the
            // window, so half of it hangs over the top edge; UiBounds reaches 16 pixels higher to
            // cover it.
            var titleCartouche = new Rectangle(winX + WindowWidth / 2 - titleBarW / 2, winY - 16, titleBarW, TabBarHeight);
            ProceduralUI.DrawCartouche(spriteBatch, pixel, titleCartouche, palette,
                "BONES", cinzel);

            // Close button
            var closeRect = GetCloseButtonRect();
            // The hover flag comes from the latest Update, so the highlight can lag one frame
            // behind a drag.
            var closeState = _closeHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawButton(spriteBatch, pixel, closeRect, palette, closeState);

            // Close X
            var closeFont = cinzel.GetFont(13f);
            var closeSize = closeFont.MeasureString("X");
            ProceduralUI.DrawTextSmooth(spriteBatch, closeFont, "X",
                new Vector2(closeRect.X + (closeRect.Width - closeSize.X) / 2, closeRect.Y + (closeRect.Height - closeSize.Y) / 2 - 1),
                palette.InkDark);

            // Tab bar — Weapon | Hair | Helmet
            int mainTabY = winY + TitleBarHeight;
            int tabW = WindowWidth / 3;

            // The first tab is inset 2 pixels and each tab is 2 pixels narrower than its column,
            // which leaves small gaps. The last tab takes the rest of the width, 360 - 240 - 2 =
            // 118.
            DrawTab(spriteBatch, pixel, fontSmall, cinzel, winX + 2, mainTabY, tabW - 2, TabBarHeight, "WEAPON", _editMode == EditMode.Weapon, _weaponTabHovered);
            DrawTab(spriteBatch, pixel, fontSmall, cinzel, winX + tabW, mainTabY, tabW - 2, TabBarHeight, "HAIR", _editMode == EditMode.Hair, _hairTabHovered);
            DrawTab(spriteBatch, pixel, fontSmall, cinzel, winX + tabW * 2, mainTabY, WindowWidth - tabW * 2 - 2, TabBarHeight, "HELMET", _editMode == EditMode.Helmet, _helmetTabHovered);

            // Gold divider below tabs
            spriteBatch.Draw(pixel, new Rectangle(winX + 2, mainTabY + TabBarHeight, WindowWidth - 4, 1), palette.Gold);

            // Bone selector
            int boneY = mainTabY + TabBarHeight;
            DrawBoneSelector(spriteBatch, pixel, boneFont, font, winX, boneY, palette);

            // Divider
            ProceduralUI.DrawDivider(spriteBatch, pixel, winX + 12, boneY + BoneSelectorHeight, WindowWidth - 24, palette);

            // Info section
            int infoY = boneY + BoneSelectorHeight + 4;
            // The 40-pixel box sits inside the 52-pixel info section; the divider below it is at
            // infoY + 44.
            Rectangle infoRect = new Rectangle(winX + 12, infoY, WindowWidth - 24, 40);
            spriteBatch.Draw(pixel, infoRect, palette.ParchmentDark);
            DrawBorder(spriteBatch, pixel, infoRect, palette.GoldDeep, 1);
            DrawInfoSection(spriteBatch, font, winX, infoY, palette);

            // Divider before toggles
            int dividerY = infoY + InfoSectionHeight - 8;
            ProceduralUI.DrawDivider(spriteBatch, pixel, winX + 12, dividerY, WindowWidth - 24, palette);

            // Toggles
            int toggleY = boneY + BoneSelectorHeight + InfoSectionHeight;
            DrawToggles(spriteBatch, pixel, font, winX, toggleY, palette);

            // OFFSET section — visible only in Hair/Helmet mode
            if (_editMode == EditMode.Hair || _editMode == EditMode.Helmet)
            {
                // toggleY + 120. The controls are drawn 8 pixels lower, at toggleY + 128, which is
                // exactly where Update hit-tests them.
                int offsetY = toggleY + OffsetRowHeight * 4 + 8;
                // A gold line at 30% opacity marks off the offset section.
                spriteBatch.Draw(pixel, new Rectangle(winX + 12, offsetY + 2, WindowWidth - 24, 1), new Color(palette.Gold, 0.3f));
                DrawOffsetControls(spriteBatch, pixel, fontTiny, winX, offsetY + 8, palette);
            }
        }

        private void DrawTab(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font,
            FontSystem cinzel, int x, int y, int w, int h, string label, bool active, bool hovered)
        {
            // Active wins over hover. The active tab also gets a 2-pixel gold underline and gold
            // text, and the label is drawn with a 13-point Cinzel font taken from cinzel.
            var state = active ? ProceduralUI.ButtonState.Active :
                        hovered ? ProceduralUI.ButtonState.Hover :
                                  ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawButton(spriteBatch, pixel, new Rectangle(x, y, w, h),
                _theme.Palette, state);

            // 2px gold underline on active tab
            if (active)
            {
                spriteBatch.Draw(pixel, new Rectangle(x, y + h - 2, w, 2), _theme.Palette.Gold);
            }

            var tabFont = cinzel.GetFont(13f);
            var size = tabFont.MeasureString(label);
            ProceduralUI.DrawTextSmooth(spriteBatch, tabFont, label,
                new Vector2(x + (w - size.X) / 2f, y + (h - size.Y) / 2f),
                active ? _theme.Palette.Gold : _theme.Palette.InkDark);
        }

        private void DrawBoneSelector(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase boneFont, SpriteFontBase font, int winX, int selectorY, ThemePalette palette)
        {
            // These positions copy those in UpdateBoneSelector and have to stay equal for hovers
            // and clicks to line up with what is drawn.
            int btnW = 32;
            int btnH = 26;
            int btnY = selectorY + (BoneSelectorHeight - btnH) / 2;
            int startX = winX + 12;

            string[] labels = { "<<", "<", ">", ">>" };
            int[] btnXs = { startX,
                            startX + btnW + 4,
                            winX + WindowWidth - 12 - btnW * 2 - 4,
                            winX + WindowWidth - 12 - btnW };

            for (int i = 0; i < 4; i++)
            {
                var state = _hoveredButton == i ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
                Rectangle btnRect = new Rectangle(btnXs[i], btnY, btnW, btnH);
                ProceduralUI.DrawButton(spriteBatch, pixel, btnRect, palette, state);

                var labelSize = font.MeasureString(labels[i]);
                font.DrawText(spriteBatch, labels[i],
                    new Vector2(btnXs[i] + (btnW - labelSize.X) / 2, btnY + (btnH - labelSize.Y) / 2),
                    palette.Gold);
            }

            // Current bone index + name
            int currentBone = _editMode == EditMode.Weapon ? _weaponBoneIndex : _hairBoneIndex;
            // Shows "Bone N" when no name delegate is set or it returns null. On the Helmet tab
            // this is the hair bone.
            string boneName = _getBoneName?.Invoke(currentBone) ?? $"Bone {currentBone}";
            string displayText = $"{currentBone}  {boneName}";
            Color boneColor = palette.Gold;

            // Measure and center across the window
            var textSize = boneFont.MeasureString(displayText);
            float textX = winX + (WindowWidth - textSize.X) / 2f;
            float textY = selectorY + (BoneSelectorHeight - textSize.Y) / 2f;
            ProceduralUI.DrawTextSmooth(spriteBatch, boneFont, displayText, new Vector2(textX, textY), boneColor);
        }

        /// <summary>
        /// Always lists both bones, with missing names shown as empty text. Only the active tab's
        /// line is gold; on the Helmet tab both lines are dimmed.
        /// </summary>
        private void DrawInfoSection(SpriteBatch spriteBatch, SpriteFontBase font, int winX, int infoY, ThemePalette palette)
        {
            int labelX = winX + 12 + 6;

            string weaponBoneName = _getBoneName?.Invoke(_weaponBoneIndex) ?? "";
            string hairBoneName = _getBoneName?.Invoke(_hairBoneIndex) ?? "";

            string weaponLine = $"Weapon bone: {_weaponBoneIndex}  {weaponBoneName}";
            string hairLine = $"Hair bone:   {_hairBoneIndex}  {hairBoneName}";

            Color weaponLabelColor = _editMode == EditMode.Weapon ? palette.Gold : new Color(palette.InkDark, 0.7f);
            Color hairLabelColor = _editMode == EditMode.Hair ? palette.Gold : new Color(palette.InkDark, 0.7f);

            font.DrawText(spriteBatch, weaponLine, new Vector2(labelX, infoY + 6), weaponLabelColor);
            font.DrawText(spriteBatch, hairLine, new Vector2(labelX, infoY + 26), hairLabelColor);
        }

        private void DrawToggles(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, int winX, int toggleY, ThemePalette palette)
        {
            // Entry order must match the switch in UpdateToggles, because both map a row index to
            // a flag.
            var toggles = new[] {
                ("Weapon attach markers", _showWeaponMarkers),
                ("Hair attach markers", _showHairMarkers),
                ("Bone weight viz", _showBoneWeights),
                ("Skeleton overlay", _showSkeleton),
            };

            int checkSize = 20;

            for (int i = 0; i < toggles.Length; i++)
            {
                int rowY = toggleY + i * ToggleRowHeight;
                int cbX = winX + 12;
                int cbY = rowY + (ToggleRowHeight - checkSize) / 2;
                bool isOn = toggles[i].Item2;

                // Hover background
                if (_hoveredToggle == i)
                {
                    // The hover band runs almost the full window width (winX + 4, width 352),
                    // wider than the 336-pixel hit row.
                    spriteBatch.Draw(pixel, new Rectangle(winX + 4, rowY, WindowWidth - 8, ToggleRowHeight), new Color(palette.Parchment, 0.25f));
                }

                Rectangle cbOuter = new Rectangle(cbX, cbY, checkSize, checkSize);
                Color borderColor = isOn ? palette.Gold : palette.GoldDeep;

                // Checkbox base
                spriteBatch.Draw(pixel, cbOuter, isOn ? palette.RedLacquer : palette.ParchmentDark);
                DrawBorder(spriteBatch, pixel, cbOuter, borderColor, 1);

                // Checkmark fill when ON
                if (isOn)
                {
                    // The inner square is inset 4 pixels on each side, 12 by 12 inside the
                    // 20-pixel box.
                    spriteBatch.Draw(pixel, new Rectangle(cbX + 4, cbY + 4, checkSize - 8, checkSize - 8), palette.Gold);
                }

                // Toggle label
                var textSize = font.MeasureString(toggles[i].Item1);
                float textY = rowY + (ToggleRowHeight - textSize.Y) / 2f;
                font.DrawText(spriteBatch, toggles[i].Item1,
                    new Vector2(cbX + checkSize + 10, textY),
                    new Color(palette.InkDark, 0.85f));
            }
        }

        // OFFSET section — POS/ROT/PIV rows + Scale + controls
        private void DrawOffsetControls(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, int winX, int offsetY, ThemePalette palette)
        {
            // Values are read fresh on each draw through the Cur properties, so the display
            // follows the active tab and any change made elsewhere to these settings.
            Vector3 offset = CurOffset;
            Vector3 rotation = CurRotation;
            Vector3 pivot = CurPivot;
            float scale = CurScale;

            // Row 0: Position (POS)
            DrawAxisRow(spriteBatch, pixel, font, winX, offsetY, "POS", offset.X, offset.Y, offset.Z, 0, palette);
            // Row 1: Rotation (ROT)
            DrawAxisRow(spriteBatch, pixel, font, winX, offsetY + OffsetRowHeight, "ROT", rotation.X, rotation.Y, rotation.Z, 6, palette);
            // Row 2: Pivot (PIV)
            DrawAxisRow(spriteBatch, pixel, font, winX, offsetY + OffsetRowHeight * 2, "PIV", pivot.X, pivot.Y, pivot.Z, 12, palette);

            // Row 3: Scale + precision + reset
            int scaleY = offsetY + OffsetRowHeight * 3;
            int btnW = 22;
            int btnH = 20;
            int centerY = scaleY + (OffsetRowHeight - btnH) / 2;

            var scaleLbl = font.MeasureString("SCL");
            font.DrawText(spriteBatch, "SCL", new Vector2(winX + 12, scaleY + (OffsetRowHeight - scaleLbl.Y) / 2), new Color(palette.InkDark, 0.7f));

            int xBase = winX + 12 + 34;
            DrawSmallButton(spriteBatch, pixel, font, xBase, centerY, btnW, btnH, "-", _hoveredOffsetBtn == 18, palette);
            // Scale shows two decimals and axis values show one, so a step smaller than 0.05 can
            // move a stored axis value without changing the number shown.
            string scaleStr = scale.ToString("F2");
            var scaleStrSize = font.MeasureString(scaleStr);
            font.DrawText(spriteBatch, scaleStr, new Vector2(xBase + btnW + (34 - scaleStrSize.X) / 2, scaleY + (OffsetRowHeight - scaleStrSize.Y) / 2), palette.Gold);
            DrawSmallButton(spriteBatch, pixel, font, xBase + btnW + 38, centerY, btnW, btnH, "+", _hoveredOffsetBtn == 19, palette);

            // Same positions as rectangles 20–22 in GetOffsetButtonRects.
            int ctrlX = xBase + btnW + 38 + btnW + 8;
            // order: precision | Reset | AutoP
            string modeLabel = ManagedCharacter.HairOffsetPrecisionMode switch
            {
                0 => "Coarse",
                1 => "Fine",
                2 => "Ultra",
                _ => "Fine"
            };
            // The switch above labels any value outside 0–2 as Fine.
            DrawSmallButton(spriteBatch, pixel, font, ctrlX, centerY, 56, btnH, modeLabel, _hoveredOffsetBtn == 20, palette);
            DrawSmallButton(spriteBatch, pixel, font, ctrlX + 56 + 4, centerY, 44, btnH, "Reset", _hoveredOffsetBtn == 21, palette);

            int ctrlX2 = ctrlX + 56 + 4 + 44 + 4;
            // The auto-pivot button draws as Active whenever it is on, which hides its hover
            // state; when off it shows hover like the other buttons.
            var autoState = _autoPivot ? ProceduralUI.ButtonState.Active : (_hoveredOffsetBtn == 22 ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
            ProceduralUI.DrawButton(spriteBatch, pixel, new Rectangle(ctrlX2, centerY, 52, btnH), palette, autoState);
            string autoLbl = "AutoP";
            var autoSize = font.MeasureString(autoLbl);
            font.DrawText(spriteBatch, autoLbl, new Vector2(ctrlX2 + (52 - autoSize.X) / 2, centerY + (btnH - autoSize.Y) / 2), _autoPivot ? palette.Gold : palette.InkDark);
        }

        // Draw a single axis row (POS, ROT, or PIV) with X/Y/Z controls
        private void DrawAxisRow(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font,
            int winX, int rowY, string label, float valX, float valY, float valZ, int baseBtnIdx, ThemePalette palette)
        {
            // baseBtnIdx is 0, 6 or 12 and decides which values of _hoveredOffsetBtn light up this
            // row; the column geometry repeats BuildAxisButtons.
            int btnW = 22;
            int btnH = 20;
            int centerY = rowY + (OffsetRowHeight - btnH) / 2;

            var labelSize = font.MeasureString(label);
            font.DrawText(spriteBatch, label,
                new Vector2(winX + 12, rowY + (OffsetRowHeight - labelSize.Y) / 2),
                new Color(palette.InkDark, 0.7f));

            string[] axes = { "X", "Y", "Z" };
            float[] values = { valX, valY, valZ };
            Color[] axisColors = { new Color(255, 100, 100), new Color(100, 255, 100), new Color(100, 150, 255) };

            int labelW = 34;
            int stepW = 92;
            int xBase = winX + 12 + labelW;

            for (int axis = 0; axis < 3; axis++)
            {
                int axisX = xBase + axis * stepW;
                int pad = 10;

                font.DrawText(spriteBatch, axes[axis],
                    new Vector2(axisX, rowY + (OffsetRowHeight - font.MeasureString(axes[axis]).Y) / 2),
                    axisColors[axis]);

                int btnMinusIdx = baseBtnIdx + axis * 2;
                DrawSmallButton(spriteBatch, pixel, font, axisX + pad, centerY, btnW, btnH, "-", _hoveredOffsetBtn == btnMinusIdx, palette);

                string valStr = values[axis].ToString("F1");
                var valSize = font.MeasureString(valStr);
                // Centers the value in the 34-pixel gap between the minus and plus buttons.
                float valX2 = axisX + pad + btnW + (34 - valSize.X) / 2;
                font.DrawText(spriteBatch, valStr,
                    new Vector2(valX2, rowY + (OffsetRowHeight - valSize.Y) / 2),
                    palette.Gold);

                int btnPlusIdx = baseBtnIdx + axis * 2 + 1;
                DrawSmallButton(spriteBatch, pixel, font, axisX + pad + btnW + 34, centerY, btnW, btnH, "+", _hoveredOffsetBtn == btnPlusIdx, palette);
            }
        }

        private void DrawSmallButton(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font,
            int x, int y, int w, int h, string label, bool hovered, ThemePalette palette)
        {
            // Supports only the Normal and Hover states; the label is centered in InkDark.
            var state = hovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawButton(spriteBatch, pixel, new Rectangle(x, y, w, h), palette, state);
            var size = font.MeasureString(label);
            font.DrawText(spriteBatch, label,
                new Vector2(x + (w - size.X) / 2, y + (h - size.Y) / 2),
                palette.InkDark);
        }

        private static void DrawBorder(SpriteBatch spriteBatch, Texture2D pixel, Rectangle rect, Color color, int thickness)
        {
            // Four strips of the given thickness lie along the inside edges of rect, and the
            // corners are painted twice.
            spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
            spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
            spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
            spriteBatch.Draw(pixel, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
        }

        #region IUiSurface
        /// <summary>
        /// The UI bounds include the 16-pixel cartouche strip above the window. The drag strip is
        /// that same 16-pixel band, starting 8 pixels in and 56 pixels narrower (304 pixels), with
        /// Math.Max keeping its width from going negative. UiMove adds the given delta to the
        /// position, apart from the title-bar dragging handled in Update.
        /// </summary>
        bool IUiSurface.UiVisible => IsVisible;
        // title cartouche sits 16px above the top edge
        Rectangle IUiSurface.UiBounds  => new Rectangle((int)_position.X, (int)_position.Y - 16, WindowWidth, ActualWindowHeight + 16);
        Rectangle IUiSurface.UiDragBounds => new Rectangle(((IUiSurface)this).UiBounds.X + 8, ((IUiSurface)this).UiBounds.Y, Math.Max(0, ((IUiSurface)this).UiBounds.Width - 56), 16);
        void IUiSurface.UiMove(Point d) { _position += d.ToVector2(); }
        #endregion
    }
}
