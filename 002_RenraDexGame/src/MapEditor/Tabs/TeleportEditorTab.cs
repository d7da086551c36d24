/*
 * Edits the current map's teleport zones through a side panel with sliders, step buttons, toggles
 * and a scrollable list, plus outlines drawn in the world. Update reads the mouse and keyboard
 * each frame and hit-tests against rectangles that Draw stored on the previous frame, so nothing
 * in the panel can be clicked until Draw has run once. One set of working values does two jobs: it
 * is the template for the next zone created, and it mirrors the selected teleport.
 * LoadSelectedTeleportProperties copies a teleport into these values, and ApplyToSelected copies
 * them back out. Map clicks reach OnMapClick and OnMapRightClick and are handled according to the
 * active tool. The selection is stored as a list index, so removing a teleport has to shift it.
 */
using System;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Maps;
using RenraDex.Game.Maps;
using RenraDex.Game.UI;

namespace RenraDex.Game.MapEditor.Tabs
{
    /// <summary>
    /// Teleports editor tab - zone-based teleport management with property editors
    /// </summary>
    public class TeleportEditorTab : IEditorTab, IDisposable
    {
        /// <summary>
        /// Every method reads CurrentMap from the loader when it runs instead of caching it, so a
        /// map switch takes effect at once; RefreshData clears the index-based state that would
        /// otherwise point into the new map's list.
        /// </summary>
        private readonly MapLoader _mapLoader;
        private readonly MapRenderer _mapRenderer;
        /// <summary>
        /// A 1x1 texture created in Initialize and released in Dispose; the Draw methods use the
        /// pixel texture passed in by the caller instead.
        /// </summary>
        private Texture2D? _pixel;

        // Zone definition
        private bool _definingZone;
        /// <summary>
        /// Corner tiles of the zone being dragged out with the Add tool, in any order;
        /// CreateTeleport sorts them into a top-left origin and a size.
        /// </summary>
        private Point _zoneStart;
        private Point _zoneEnd;

        // New teleport properties (used when creating new zones)
        private int _targetMapId = 1000;
        /// <summary>
        /// These working values seed each new zone and are also the edit buffer for the selected
        /// teleport; with no selection, slider, button and toggle changes only alter what the next
        /// zone will get.
        /// </summary>
        private int _targetX = 100;
        private int _targetY = 100;
        /// <summary>
        /// The panel treats 0 as "no limit", and both values are clamped to 0..140.
        /// </summary>
        private int _minLevel = 0;
        private int _maxLevel = 0;
        /// <summary>
        /// Each toggle is flipped on click and written through to the selection right away.
        /// </summary>
        private bool _requiresConfirm = false;
        private bool _enabled = true;
        private bool _oneWay = false;

        // Selected teleport for editing
        private int? _selectedTeleportIndex;
        /// <summary>
        /// Index of the first teleport shown in the list; scrolling keeps it at 0 or above, and the
        /// Draw loop stops at the end of the list.
        /// </summary>
        private int _scrollOffset;
        /// <summary>
        /// Recomputed on every Update; -1 means the pointer is over no list row.
        /// </summary>
        private int _hoveredIndex = -1;

        // UI state
        private Rectangle _listRect;
        /// <summary>
        /// Flipped by clicking the row under the title; when false, DrawWorldOverlay draws nothing.
        /// </summary>
        private bool _showOverlay = true;

        // Draggable slider targets
        private DragTarget _activeDrag = DragTarget.None;
        /// <summary>
        /// Slider hit areas are rebuilt by DrawSliderRow on every Draw, and Update tests clicks
        /// against the layout from the last frame; before the first Draw they are empty rectangles
        /// that contain no point.
        /// </summary>
        private Rectangle _sliderTargetMap;
        private Rectangle _sliderTargetX;
        private Rectangle _sliderTargetY;
        private Rectangle _sliderMinLevel;
        private Rectangle _sliderMaxLevel;
        /// <summary>
        /// The toggle and apply areas are likewise set during Draw and read in the next Update.
        /// </summary>
        private Rectangle _btnConfirm;
        private Rectangle _btnEnabled;
        private Rectangle _btnOneWay;
        private Rectangle _btnApply;
        // Previous mouse state
        private MouseState _previousMouseState;

        // Fixed row heights for hit detection
        private const int ItemHeight = 26;
        /// <summary>
        /// DrawSliderRow reserves BtnW * 2 when it sizes the slider track, which matches the two
        /// 22-pixel step buttons it draws on either side of the track.
        /// </summary>
        private const int BtnW = 22;
        private const int SliderH = 16;
        /// <summary>
        /// The vertical step after each slider row and the height of the action buttons; Update's
        /// list hit-testing depends on ItemHeight matching the row height Draw uses.
        /// </summary>
        private const int RowH = 20;

        // Move tool state
        private bool _isMovePending;
        /// <summary>
        /// The tile clicked on the first Move click. The second click shifts the zone by the
        /// difference, so the point grabbed follows the pointer: anchor (5,5) on a zone at (4,4),
        /// then a click on (8,6), gives dx=3 and dy=1 and moves the zone to (7,5).
        /// </summary>
        private int _moveAnchorX;
        private int _moveAnchorY;

        // +/- button rects per slider (5 sliders)
        private Rectangle[] _minusBtns = new Rectangle[5];
        /// <summary>
        /// Both arrays are indexed like AdjustValue's switch: 0 map ID, 1 target X, 2 target Y, 3
        /// min level, 4 max level.
        /// </summary>
        private Rectangle[] _plusBtns = new Rectangle[5];
        private Rectangle _btnDuplicate;

        public string TabName => "Teleports";

        public TeleportEditorTab(MapLoader mapLoader, MapRenderer mapRenderer)
        {
            _mapLoader = mapLoader;
            _mapRenderer = mapRenderer;
        }

        public void Initialize(GraphicsDevice graphicsDevice)
        {
            // A white pixel can be tinted to any solid color when stretched over a rectangle.
            _pixel = new Texture2D(graphicsDevice, 1, 1);
            _pixel.SetData(new[] { Color.White });
        }

        /// <summary>
        /// Reset state when map changes
        /// </summary>
        public void RefreshData()
        {
            // The selection is an index into the previous map's list, so it is cleared here
            // together with any zone half-defined by the Add tool; scroll position and a pending
            // move are left as they are.
            _selectedTeleportIndex = null;
            _definingZone = false;
        }

        public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState, ToolType tool, int hoveredEntityX, int hoveredEntityY, bool hasHoveredPosition, Rectangle contentRect)
        {
            var mousePos = new Point(mouseState.X, mouseState.Y);
            // These are edge checks against the state from the previous frame, and
            // _previousMouseState is only replaced at the end of Update, so every check in one
            // call sees the same earlier state and a click counts for a single frame.
            bool mouseClicked = mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released;
            bool mouseHeld = mouseState.LeftButton == ButtonState.Pressed;
            bool mouseReleased = mouseState.LeftButton == ButtonState.Released && _previousMouseState.LeftButton == ButtonState.Pressed;

            // Update zone end while defining
            if (_definingZone && hasHoveredPosition)
            {
                // The zone end follows the hovered tile, so the preview rectangle and the status
                // text track the pointer until the second click.
                _zoneEnd = new Point(hoveredEntityX, hoveredEntityY);
            }

            // ESC to cancel zone definition
            if (keyState.IsKeyDown(Keys.Escape) && _definingZone)
            {
                // Holding Escape on later frames does nothing more, because the flag is already
                // false.
                _definingZone = false;
                DebugConsole.Instance.Log("Zone definition cancelled");
            }

            // Overlay toggle button
            if (mouseClicked)
            {
                // Offset 22 and height 18 match where Draw puts the overlay line, one 22-pixel
                // title step below the top of the panel.
                var toggleRect = new Rectangle(contentRect.X, contentRect.Y + 22, contentRect.Width, 18);
                if (toggleRect.Contains(mousePos))
                {
                    _showOverlay = !_showOverlay;
                }
            }

            // Release drag
            if (mouseReleased)
            {
                // A release ends any drag before click handling starts. While the button stays
                // down, a drag continues even when the pointer leaves the track, because
                // SliderValue clamps.
                _activeDrag = DragTarget.None;
            }

            // Start slider drag on click
            if (mouseClicked)
            {
                // The else-if chain lets a single click start at most one drag; CheckSliderClick
                // only tests whether the point lies inside the track.
                if (CheckSliderClick(mousePos, _sliderTargetMap, 0)) _activeDrag = DragTarget.TargetMap;
                else if (CheckSliderClick(mousePos, _sliderTargetX, 1)) _activeDrag = DragTarget.TargetX;
                else if (CheckSliderClick(mousePos, _sliderTargetY, 2)) _activeDrag = DragTarget.TargetY;
                else if (CheckSliderClick(mousePos, _sliderMinLevel, 3)) _activeDrag = DragTarget.MinLevel;
                else if (CheckSliderClick(mousePos, _sliderMaxLevel, 4)) _activeDrag = DragTarget.MaxLevel;

                // Check +/- buttons
                for (int i = 0; i < 5; i++)
                {
                    // The search stops at the first hit; the minus and plus buttons sit beside
                    // their tracks, so a click inside a track never reaches them.
                    if (_minusBtns[i].Contains(mousePos))
                    {
                        AdjustValue(i, -1, keyState);
                        break;
                    }
                    if (_plusBtns[i].Contains(mousePos))
                    {
                        AdjustValue(i, 1, keyState);
                        break;
                    }
                }

                // Check toggle buttons
                if (_btnConfirm.Contains(mousePos))
                {
                    // With no valid selection, ApplyToSelected returns early and only the template
                    // value changes.
                    _requiresConfirm = !_requiresConfirm;
                    ApplyToSelected();
                }
                if (_btnEnabled.Contains(mousePos))
                {
                    _enabled = !_enabled;
                    ApplyToSelected();
                }
                if (_btnOneWay.Contains(mousePos))
                {
                    _oneWay = !_oneWay;
                    ApplyToSelected();
                }

                // Check apply button
                if (_btnApply.Contains(mousePos))
                {
                    // Copies all eight working values onto the selection at once; without a valid
                    // selection this does nothing.
                    ApplyToSelected();
                }

                // Check duplicate button
                if (_btnDuplicate.Contains(mousePos))
                {
                    // Duplicate only acts when a teleport is selected.
                    DuplicateSelected();
                }
            }

            // Update value while dragging
            if (mouseHeld && _activeDrag != DragTarget.None)
            {
                // On every frame the button stays down, the value is recomputed from the pointer's
                // x position and written through, so the selected teleport changes live as the
                // thumb moves.
                switch (_activeDrag)
                {
                    case DragTarget.TargetMap: _targetMapId = SliderValue(mousePos.X, _sliderTargetMap, 1, 9999); ApplyToSelected(); break;
                    case DragTarget.TargetX: _targetX = SliderValue(mousePos.X, _sliderTargetX, 0, 1000); ApplyToSelected(); break;
                    case DragTarget.TargetY: _targetY = SliderValue(mousePos.X, _sliderTargetY, 0, 1000); ApplyToSelected(); break;
                    // Each level slider is clamped to 0..140 on its own; this step does not
                    // compare the two values.
                    case DragTarget.MinLevel: _minLevel = SliderValue(mousePos.X, _sliderMinLevel, 0, 140); ApplyToSelected(); break;
                    case DragTarget.MaxLevel: _maxLevel = SliderValue(mousePos.X, _sliderMaxLevel, 0, 140); ApplyToSelected(); break;
                }
            }

            // List: click to select teleport
            _hoveredIndex = -1;
            if (_listRect.Contains(mousePos))
            {
                // The row comes from the vertical offset: with the list top at 300, the pointer at
                // y 360 and a scroll of 2, localY is 60, and 60 / 26 = 2, which gives index 4.
                int localY = mousePos.Y - _listRect.Y;
                int idx = _scrollOffset + localY / ItemHeight;
                var map = _mapLoader.CurrentMap;
                // Rows below the last teleport have no entry and stay unhovered.
                if (map != null && idx >= 0 && idx < map.Teleports.Teleports.Count)
                {
                    _hoveredIndex = idx;
                    if (mouseClicked)
                    {
                        _selectedTeleportIndex = idx;
                        // Loading copies the teleport into the working values, so the sliders and
                        // toggles show its settings.
                        LoadSelectedTeleportProperties();
                    }
                }
            }

            // Scroll
            int scroll = mouseState.ScrollWheelValue - _previousMouseState.ScrollWheelValue;
            if (scroll != 0 && _listRect.Contains(mousePos))
            {
                // One wheel notch is 120 units in MonoGame. Rolling up gives a positive delta and
                // moves the list toward its start: +240 subtracts 2 from the offset, and the
                // result is kept at 0 or above.
                _scrollOffset = Math.Max(0, _scrollOffset - (scroll / 120));
            }

            _previousMouseState = mouseState;
        }

        private bool CheckSliderClick(Point mousePos, Rectangle slider, int index)
        {
            // The index argument does not affect the result.
            return slider.Contains(mousePos);
        }

        private int SliderValue(int mouseX, Rectangle slider, int min, int max)
        {
            // The pointer's fraction across the track maps linearly onto min..max and is
            // truncated. Track X 100, width 200 and pointer 150 give 0.25, so 0 + 0.25 * 1000 =
            // 250; the max is only reached at the right edge or beyond it.
            float pct = (float)(mouseX - slider.X) / slider.Width;
            pct = Math.Clamp(pct, 0f, 1f);
            return min + (int)(pct * (max - min));
        }

        private void AdjustValue(int index, int delta, KeyboardState keyState)
        {
            // Steps: 1 normally, 10 with shift, 100 with ctrl
            int step = 1;
            // Control is tested after Shift, so holding both gives a step of 100.
            if (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift)) step = 10;
            if (keyState.IsKeyDown(Keys.LeftControl) || keyState.IsKeyDown(Keys.RightControl)) step = 100;
            delta *= step;

            switch (index)
            {
                // Each field is clamped to the same range as its slider: 9950 plus a Ctrl step of
                // 100 gives 9999.
                case 0: _targetMapId = Math.Clamp(_targetMapId + delta, 1, 9999); break;
                case 1: _targetX = Math.Clamp(_targetX + delta, 0, 1000); break;
                case 2: _targetY = Math.Clamp(_targetY + delta, 0, 1000); break;
                case 3: _minLevel = Math.Clamp(_minLevel + delta, 0, 140); break;
                case 4: _maxLevel = Math.Clamp(_maxLevel + delta, 0, 140); break;
            }
            // The change is written through to the selected teleport, if there is one.
            ApplyToSelected();
        }

        /// <summary>
        /// Apply current property values to the selected teleport (if any)
        /// </summary>
        private void ApplyToSelected()
        {
            // Does nothing when there is no map or no selection, or when the stored index is past
            // the end of the list.
            var map = _mapLoader.CurrentMap;
            if (map == null || !_selectedTeleportIndex.HasValue)
                return;
            if (_selectedTeleportIndex.Value >= map.Teleports.Teleports.Count)
                return;

            var tp = map.Teleports.Teleports[_selectedTeleportIndex.Value];
            tp.TargetMapId = _targetMapId;
            tp.TargetX = _targetX;
            tp.TargetY = _targetY;
            tp.MinLevel = _minLevel;
            tp.MaxLevel = _maxLevel;
            tp.RequireConfirmation = _requiresConfirm;
            tp.Enabled = _enabled;
            tp.OneWay = _oneWay;
        }

        /// <summary>
        /// Duplicate the selected teleport, offset by two tiles, and select the copy
        /// </summary>
        private void DuplicateSelected()
        {
            var map = _mapLoader.CurrentMap;
            if (map == null || !_selectedTeleportIndex.HasValue)
                return;
            if (_selectedTeleportIndex.Value >= map.Teleports.Teleports.Count)
                return;

            var source = map.Teleports.Teleports[_selectedTeleportIndex.Value];

            // Find next available ID
            int nextId = 1;
            // The next ID is one above the highest existing ID, or 1 for an empty list, so gaps
            // left by removals are not reused: IDs 1, 4 and 2 give 5.
            foreach (var tp in map.Teleports.Teleports)
            {
                if (tp.Id >= nextId) nextId = tp.Id + 1;
            }

            // The copy sits two tiles down and right of the source so both zones can be seen. It
            // also copies ConfirmMessage, Effect and Sound, which the working values do not cover.
            var clone = new Teleport
            {
                Id = nextId,
                X = source.X + 2,
                Y = source.Y + 2,
                Width = source.Width,
                Height = source.Height,
                TargetMapId = source.TargetMapId,
                TargetX = source.TargetX,
                TargetY = source.TargetY,
                MinLevel = source.MinLevel,
                MaxLevel = source.MaxLevel,
                RequireConfirmation = source.RequireConfirmation,
                ConfirmMessage = source.ConfirmMessage,
                Enabled = source.Enabled,
                OneWay = source.OneWay,
                Effect = source.Effect,
                Sound = source.Sound
            };

            map.Teleports.Teleports.Add(clone);
            // The copy is appended, so its index is the last one; loading it makes the panel show
            // the copy's values.
            _selectedTeleportIndex = map.Teleports.Teleports.Count - 1;
            LoadSelectedTeleportProperties();
            DebugConsole.Instance.Log($"Duplicated teleport as ID={nextId}");
        }

        private void LoadSelectedTeleportProperties()
        {
            var map = _mapLoader.CurrentMap;
            if (map == null || !_selectedTeleportIndex.HasValue)
                return;
            if (_selectedTeleportIndex.Value >= map.Teleports.Teleports.Count)
                return;

            var tp = map.Teleports.Teleports[_selectedTeleportIndex.Value];
            // This is the reverse of ApplyToSelected and uses the same guards: it copies the eight
            // edited fields from the teleport into the working values.
            _targetMapId = tp.TargetMapId;
            _targetX = tp.TargetX;
            _targetY = tp.TargetY;
            _minLevel = tp.MinLevel;
            _maxLevel = tp.MaxLevel;
            _requiresConfirm = tp.RequireConfirmation;
            _enabled = tp.Enabled;
            _oneWay = tp.OneWay;
        }

        /// <summary>
        /// Draw zone overlays in the world (called from MapRenderer overlay phase)
        /// </summary>
        public void DrawWorldOverlay(SpriteBatch spriteBatch, FontSystem fontSystem, MapRenderer mapRenderer, MapEditorRenderer editorRenderer)
        {
            // The overlay toggle hides everything here: existing zones, the zone preview and the
            // selection highlight.
            if (!_showOverlay)
                return;

            var map = _mapLoader.CurrentMap;
            if (map == null)
                return;

            // Draw all teleport zones
            editorRenderer.DrawTeleportZones(spriteBatch, mapRenderer, map.Teleports);

            // Draw zone being defined
            if (_definingZone)
            {
                // The corners are passed unsorted, exactly as the user clicked them.
                editorRenderer.DrawSelectionRect(spriteBatch, mapRenderer,
                    _zoneStart.X, _zoneStart.Y, _zoneEnd.X, _zoneEnd.Y);
            }

            // Highlight selected teleport zone with thicker border
            if (_selectedTeleportIndex.HasValue && _selectedTeleportIndex.Value < map.Teleports.Teleports.Count)
            {
                var tp = map.Teleports.Teleports[_selectedTeleportIndex.Value];
                // Draws a white outline around every tile of the selected zone, one per tile: a
                // 3x2 zone gets six outlines.
                for (int y = tp.Y; y < tp.Y + tp.Height; y++)
                {
                    for (int x = tp.X; x < tp.X + tp.Width; x++)
                    {
                        editorRenderer.DrawIsometricTileOutline(spriteBatch, mapRenderer,
                            x, y, Color.White, 2, false);
                    }
                }
            }
        }

        public void Draw(SpriteBatch spriteBatch, FontSystem fontSystem, Rectangle contentRect, Texture2D pixel)
        {
            // Font sizes 12, 11 and 10 are used for headers, the zone status and small labels.
            var font = fontSystem.GetFont(12);
            var smallFont = fontSystem.GetFont(11);
            var tinyFont = fontSystem.GetFont(10);

            // y is a running cursor down the panel. Each block moves it on, and every hit
            // rectangle is recorded at the position where it is drawn, so the rectangles always
            // match what is on screen.
            int y = contentRect.Y;
            int x = contentRect.X;
            int w = contentRect.Width;

            // Title
            font.DrawText(spriteBatch, "Teleport Editor", new Vector2(x, y), LabelColor);
            // Update's overlay toggle rectangle assumes this 22-pixel title step.
            y += 22;

            // Show overlay toggle
            string overlayText = _showOverlay ? "[x] Show Zones" : "[ ] Show Zones";
            font.DrawText(spriteBatch, overlayText, new Vector2(x, y), LabelColor);
            y += 22;

            // Zone definition status
            if (_definingZone)
            {
                smallFont.DrawText(spriteBatch, $"Zone: ({_zoneStart.X},{_zoneStart.Y}) -> ({_zoneEnd.X},{_zoneEnd.Y})",
                    new Vector2(x, y), ValueColor);
                // While a zone is being defined, the status takes an extra SliderH line, so
                // everything below it moves down 16 pixels and the hit rectangles move with it.
                y += SliderH;
                tinyFont.DrawText(spriteBatch, "Click to complete, ESC to cancel",
                    new Vector2(x, y), new Color(150, 200, 150));
            }
            else
            {
                tinyFont.DrawText(spriteBatch, "Add tool: click start, click end to create zone",
                    new Vector2(x, y), DimColor);
            }
            y += RowH;

            // ---- Edit Selected Props ----
            bool hasSelection = _selectedTeleportIndex.HasValue;
            // The header shows whether the working values are editing the selection or setting up
            // the next new zone.
            var editHeaderColor = hasSelection ? new Color(150, 220, 150) : LabelColor;
            font.DrawText(spriteBatch, hasSelection ? "Edit Selected:" : "New Teleport Properties:",
                new Vector2(x, y), editHeaderColor);
            y += RowH;

            // Target Map slider
            DrawSliderRow(spriteBatch, pixel, smallFont, tinyFont, x, ref y, w, "Map ID", _targetMapId, 1, 9999, 0, ref _sliderTargetMap);

            // Target X/Y sliders
            DrawSliderRow(spriteBatch, pixel, smallFont, tinyFont, x, ref y, w, "Target X", _targetX, 0, 1000, 1, ref _sliderTargetX);
            DrawSliderRow(spriteBatch, pixel, smallFont, tinyFont, x, ref y, w, "Target Y", _targetY, 0, 1000, 2, ref _sliderTargetY);

            // Level range sliders
            DrawSliderRow(spriteBatch, pixel, smallFont, tinyFont, x, ref y, w, "Min Lv", _minLevel, 0, 140, 3, ref _sliderMinLevel);
            DrawSliderRow(spriteBatch, pixel, smallFont, tinyFont, x, ref y, w, "Max Lv", _maxLevel, 0, 140, 4, ref _sliderMaxLevel);
            // Placed relative to y after the Max Lv row has already moved it on.
            tinyFont.DrawText(spriteBatch, "(0 = no limit)",
                new Vector2(x + 50, y - 2), DimColor);

            y += 4;

            // Toggle buttons row
            int toggleW = (w - 8) / 3;
            _btnConfirm = new Rectangle(x, y, toggleW, 18);
            _btnEnabled = new Rectangle(x + toggleW + 4, y, toggleW, 18);
            _btnOneWay = new Rectangle(x + (toggleW + 4) * 2, y, toggleW, 18);
            DrawToggle(spriteBatch, pixel, tinyFont, _btnConfirm, "Confirm", _requiresConfirm);
            DrawToggle(spriteBatch, pixel, tinyFont, _btnEnabled, "Enabled", _enabled);
            DrawToggle(spriteBatch, pixel, tinyFont, _btnOneWay, "OneWay", _oneWay);
            y += 24;

            // Action buttons: Apply + Duplicate (side by side)
            int actionBtnW = (w - 8) / 2;
            _btnApply = new Rectangle(x, y, actionBtnW, RowH);
            _btnDuplicate = new Rectangle(x + actionBtnW + 8, y, actionBtnW, RowH);
            DrawButton(spriteBatch, pixel, tinyFont, _btnApply, "Apply to Selected",
                hasSelection ? new Color(60, 130, 60) : ButtonBg);
            DrawButton(spriteBatch, pixel, tinyFont, _btnDuplicate, "Duplicate",
                hasSelection ? new Color(100, 80, 50) : ButtonBg);
            y += ItemHeight;

            // Teleport list
            var map = _mapLoader.CurrentMap;
            // With no map loaded the count shows 0 and the list stays empty.
            int teleportCount = map?.Teleports.Teleports.Count ?? 0;
            font.DrawText(spriteBatch, $"Teleports ({teleportCount}):", new Vector2(x, y), LabelColor);
            y += 18;

            // The list fills the space that is left, minus one RowH for the hint line below it,
            // but never shrinks below 60 pixels.
            int listHeight = Math.Max(60, contentRect.Bottom - y - RowH);
            _listRect = new Rectangle(x, y, w, listHeight);
            DrawRect(spriteBatch, pixel, _listRect, ItemBg);

            if (map != null)
            {
                // Integer division drops a partial last row: a height of 200 shows 7 rows of 26.
                int visibleItems = listHeight / ItemHeight;
                for (int i = 0; i < visibleItems && _scrollOffset + i < map.Teleports.Teleports.Count; i++)
                {
                    int idx = _scrollOffset + i;
                    var tp = map.Teleports.Teleports[idx];
                    var itemRect = new Rectangle(_listRect.X, _listRect.Y + i * ItemHeight, _listRect.Width, ItemHeight);

                    Color itemBg = ItemBg;
                    // A selected row keeps its highlight even while the pointer is over it.
                    if (idx == _selectedTeleportIndex) itemBg = ItemSelectedBg;
                    else if (idx == _hoveredIndex) itemBg = ItemHoverBg;
                    DrawRect(spriteBatch, pixel, itemRect, itemBg);

                    // Format: [ID] (x,y) -> Map (tx,ty) [Lv min-max] [flags]
                    string enabledStr = tp.Enabled ? "" : " [OFF]";
                    string confirmStr = tp.RequireConfirmation ? " [C]" : "";
                    string oneWayStr = tp.OneWay ? " [1W]" : "";
                    // The level part is left out when both limits are 0. A max of 0 prints as "*",
                    // so min 5 and max 0 reads "Lv5-*".
                    string levelStr = (tp.MinLevel > 0 || tp.MaxLevel > 0)
                        ? $" Lv{tp.MinLevel}-{(tp.MaxLevel > 0 ? tp.MaxLevel.ToString() : "*")}"
                        : "";
                    string text = $"[{tp.Id}] ({tp.X},{tp.Y}) {tp.Width}x{tp.Height} -> {tp.TargetMapId} ({tp.TargetX},{tp.TargetY}){levelStr}{confirmStr}{oneWayStr}{enabledStr}";
                    // Long lines are cut to 52 characters plus "...", which is 55 in total.
                    if (text.Length > 55)
                        text = text.Substring(0, 52) + "...";

                    // The text is centred vertically in the row; disabled teleports are drawn
                    // dimmed.
                    tinyFont.DrawText(spriteBatch, text,
                        new Vector2(itemRect.X + 4, itemRect.Y + (ItemHeight - tinyFont.LineHeight) / 2),
                        tp.Enabled ? LabelColor : DimColor);
                }
            }
            y += listHeight + 4;

            // Hints
            tinyFont.DrawText(spriteBatch, "Shift/Ctrl + click: x10/x100 step",
                new Vector2(x, y), DimColor);
        }

        private void DrawSliderRow(
            SpriteBatch spriteBatch, Texture2D pixel,
            SpriteFontBase font, SpriteFontBase tinyFont,
            int x, ref int y, int w,
            string label, int value, int min, int max, int index, ref Rectangle sliderRect)
        {
            // Label
            tinyFont.DrawText(spriteBatch, label, new Vector2(x, y + 1), LabelColor);

            // Value text
            string valStr = value.ToString();
            // The width of the value text sets where the track starts, so the track gets narrower
            // as the number grows longer.
            var valSize = tinyFont.MeasureString(valStr, default, 0, 0, FontSystemEffect.None, 0);
            tinyFont.DrawText(spriteBatch, valStr,
                new Vector2(x + 50, y + 1), ValueColor);

            int sliderX = x + 50 + (int)valSize.X + 8;
            // Worked layout for x=0, w=300 and a value 24 pixels wide: sliderX = 82 and sliderW =
            // 300 - 82 - 44 - 8 = 166. The minus button covers 82..104, the track 104..270 and the
            // plus button 270..292.
            int sliderW = w - (sliderX - x) - BtnW * 2 - 8;

            // Minus button
            _minusBtns[index] = new Rectangle(sliderX, y, 22, SliderH);
            DrawRect(spriteBatch, pixel, _minusBtns[index], ButtonBg);
            var minusText = "-";
            var minusSize = tinyFont.MeasureString(minusText, default, 0, 0, FontSystemEffect.None, 0);
            tinyFont.DrawText(spriteBatch, minusText,
                new Vector2(sliderX + (22 - minusSize.X) / 2, y + (16 - minusSize.Y) / 2),
                LabelColor);

            // Slider
            sliderRect = new Rectangle(sliderX + 22, y, sliderW, SliderH);
            // The guard avoids dividing by zero when min equals max.
            float pct = (max > min) ? (float)(value - min) / (max - min) : 0f;
            DrawSlider(spriteBatch, pixel, sliderRect, pct);

            // Plus button
            int plusX = sliderX + 22 + sliderW;
            _plusBtns[index] = new Rectangle(plusX, y, 22, SliderH);
            DrawRect(spriteBatch, pixel, _plusBtns[index], ButtonBg);
            var plusText = "+";
            var plusSize = tinyFont.MeasureString(plusText, default, 0, 0, FontSystemEffect.None, 0);
            tinyFont.DrawText(spriteBatch, plusText,
                new Vector2(plusX + (22 - plusSize.X) / 2, y + (16 - plusSize.Y) / 2),
                LabelColor);

            y += RowH;
        }

        private void DrawSlider(SpriteBatch spriteBatch, Texture2D pixel, Rectangle rect, float value)
        {
            DrawRect(spriteBatch, pixel, rect, SliderBg);
            // The fill covers the value's share of the track. The 5-pixel thumb is centred on the
            // fill's edge and sticks out 1 pixel above and below.
            int fill = (int)(rect.Width * Math.Clamp(value, 0f, 1f));
            DrawRect(spriteBatch, pixel, new Rectangle(rect.X, rect.Y, fill, rect.Height), SliderFill);
            int thumbX = rect.X + fill - 2;
            DrawRect(spriteBatch, pixel, new Rectangle(thumbX, rect.Y - 1, 5, rect.Height + 2), Color.White);
        }

        private void DrawToggle(
            SpriteBatch spriteBatch, Texture2D pixel,
            SpriteFontBase font,
            Rectangle rect, string label, bool value)
        {
            // The background shows the state (green on, red off), with 1-pixel lines along the top
            // and bottom.
            DrawRect(spriteBatch, pixel, rect, value ? ToggleOn : ToggleOff);
            // Border lines
            spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), new Color(80, 80, 100));
            spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), new Color(80, 80, 100));
            string text = value ? $"{label}: ON" : $"{label}: OFF";
            var size = font.MeasureString(text, default, 0, 0, FontSystemEffect.None, 0);
            font.DrawText(spriteBatch, text,
                new Vector2(rect.X + (rect.Width - size.X) / 2, rect.Y + (rect.Height - size.Y) / 2),
                Color.White);
        }

        private void DrawButton(
            SpriteBatch spriteBatch, Texture2D pixel,
            SpriteFontBase font,
            Rectangle rect, string text, Color bg)
        {
            DrawRect(spriteBatch, pixel, rect, bg);
            var size = font.MeasureString(text, default, 0, 0, FontSystemEffect.None, 0);
            font.DrawText(spriteBatch, text,
                new Vector2(rect.X + (rect.Width - size.X) / 2, rect.Y + (rect.Height - size.Y) / 2),
                LabelColor);
        }

        public void OnMapClick(int entityX, int entityY, ToolType tool)
        {
            // Tools other than these four are ignored.
            if (tool == ToolType.Add)
            {
                HandleAddClick(entityX, entityY);
            }
            else if (tool == ToolType.Remove)
            {
                RemoveTeleportAt(entityX, entityY);
            }
            else if (tool == ToolType.Select)
            {
                SelectTeleportAt(entityX, entityY);
            }
            else if (tool == ToolType.Move)
            {
                HandleMoveClick(entityX, entityY);
            }
        }

        /// <summary>
        /// Right-click cancels a pending move or zone; otherwise removes the teleport under the cursor
        /// </summary>
        public void OnMapRightClick(int entityX, int entityY)
        {
            // Cancel pending operations on right-click
            if (_isMovePending)
            {
                // Right-click cancels one pending operation at a time, the move first and then the
                // zone; it only removes a teleport when nothing is pending.
                _isMovePending = false;
                return;
            }
            if (_definingZone)
            {
                _definingZone = false;
                DebugConsole.Instance.Log("Zone definition cancelled");
                return;
            }
            RemoveTeleportAt(entityX, entityY);
        }

        private void HandleAddClick(int entityX, int entityY)
        {
            // Adding takes two clicks: the first records the start tile, and the second completes
            // the zone.
            if (!_definingZone)
            {
                // First click - start zone definition
                _zoneStart = new Point(entityX, entityY);
                _zoneEnd = new Point(entityX, entityY);
                _definingZone = true;
                DebugConsole.Instance.Log($"Zone start: ({entityX}, {entityY})");
            }
            else
            {
                // Second click - complete zone and create teleport
                _zoneEnd = new Point(entityX, entityY);
                // The zone end is set before CreateTeleport reads both corners; the flag is
                // cleared only after that.
                CreateTeleport();
                _definingZone = false;
            }
        }

        private void HandleMoveClick(int entityX, int entityY)
        {
            var map = _mapLoader.CurrentMap;
            if (map == null)
                return;

            // The first click picks the earliest zone in the list that contains the tile, also
            // selects it, and stores the anchor point.
            if (!_isMovePending)
            {
                // First click: find and select the teleport under cursor
                for (int i = 0; i < map.Teleports.Teleports.Count; i++)
                {
                    var tp = map.Teleports.Teleports[i];
                    if (tp.Contains(entityX, entityY))
                    {
                        _selectedTeleportIndex = i;
                        LoadSelectedTeleportProperties();
                        _isMovePending = true;
                        _moveAnchorX = entityX;
                        _moveAnchorY = entityY;
                        DebugConsole.Instance.Log($"Click destination to move teleport");
                        return;
                    }
                }
                return;
            }

            // Second click: apply the move (offset teleport by delta since selection clicked 
            // on a tile that may be inside the zone, but anchor to that point)
            if (!_selectedTeleportIndex.HasValue) { _isMovePending = false; return; }
            // The second click uses the stored index and moves the zone by the anchor offset; the
            // zone's size does not change.
            var tp2 = map.Teleports.Teleports[_selectedTeleportIndex.Value];
            int dx = entityX - _moveAnchorX;
            int dy = entityY - _moveAnchorY;
            tp2.X += dx;
            tp2.Y += dy;
            _isMovePending = false;
            DebugConsole.Instance.Log($"Moved teleport by ({dx},{dy})");
        }

        private void CreateTeleport()
        {
            var map = _mapLoader.CurrentMap;
            if (map == null)
                return;

            // Calculate zone bounds (ensure proper order)
            int x = Math.Min(_zoneStart.X, _zoneEnd.X);
            int y = Math.Min(_zoneStart.Y, _zoneEnd.Y);
            // The size counts both corner tiles: start (7,3) and end (4,5) give origin (4,3) with
            // width 4 and height 3, and two clicks on the same tile give 1x1.
            int width = Math.Max(_zoneStart.X, _zoneEnd.X) - x + 1;
            int height = Math.Max(_zoneStart.Y, _zoneEnd.Y) - y + 1;

            // Find next available ID
            int nextId = 1;
            foreach (var tp in map.Teleports.Teleports)
            {
                if (tp.Id >= nextId)
                    nextId = tp.Id + 1;
            }

            // The new zone takes the working values; ConfirmMessage, Effect and Sound keep their
            // defaults.
            var teleport = new Teleport
            {
                Id = nextId,
                X = x,
                Y = y,
                Width = width,
                Height = height,
                TargetMapId = _targetMapId,
                TargetX = _targetX,
                TargetY = _targetY,
                MinLevel = _minLevel,
                MaxLevel = _maxLevel,
                RequireConfirmation = _requiresConfirm,
                Enabled = _enabled,
                OneWay = _oneWay
            };

            map.Teleports.Teleports.Add(teleport);
            // The new zone becomes the selection; its fields already equal the working values, so
            // nothing needs to be reloaded.
            _selectedTeleportIndex = map.Teleports.Teleports.Count - 1;
            DebugConsole.Instance.Log($"Created teleport ID={nextId} -> Map {_targetMapId} ({_targetX},{_targetY})");
        }

        private void RemoveTeleportAt(int entityX, int entityY)
        {
            var map = _mapLoader.CurrentMap;
            if (map == null)
                return;

            // Search in reverse order so we remove topmost (last drawn) first
            for (int i = map.Teleports.Teleports.Count - 1; i >= 0; i--)
            {
                var teleport = map.Teleports.Teleports[i];
                if (teleport.Contains(entityX, entityY))
                {
                    // After removal the selection index is adjusted: the removed one is cleared,
                    // and a later one moves back by one (selected 5, removed 2, becomes 4).
                    map.Teleports.Teleports.RemoveAt(i);
                    if (_selectedTeleportIndex == i)
                        _selectedTeleportIndex = null;
                    else if (_selectedTeleportIndex > i)
                        _selectedTeleportIndex--;

                    DebugConsole.Instance.Log($"Removed teleport ID={teleport.Id}");
                    return;
                }
            }
        }

        private void SelectTeleportAt(int entityX, int entityY)
        {
            var map = _mapLoader.CurrentMap;
            if (map == null)
                return;

            // Select takes the first zone in list order that contains the tile; a click on empty
            // ground clears the selection.
            for (int i = 0; i < map.Teleports.Teleports.Count; i++)
            {
                var teleport = map.Teleports.Teleports[i];
                if (teleport.Contains(entityX, entityY))
                {
                    _selectedTeleportIndex = i;
                    LoadSelectedTeleportProperties();
                    DebugConsole.Instance.Log($"Selected teleport ID={teleport.Id}");
                    return;
                }
            }

            _selectedTeleportIndex = null;
        }

        private void DrawRect(SpriteBatch spriteBatch, Texture2D pixel, Rectangle rect, Color color)
        {
            spriteBatch.Draw(pixel, rect, color);
        }

        public void Dispose()
        {
            // Only the texture created in Initialize is released here.
            _pixel?.Dispose();
        }

        // Color constants
        private static readonly Color LabelColor = new(200, 200, 210);
        private static readonly Color ValueColor = new(150, 200, 255);
        private static readonly Color DimColor = new(120, 120, 140);
        private static readonly Color ButtonBg = new(45, 45, 65);
        private static readonly Color ButtonHoverBg = new(60, 70, 95);
        private static readonly Color ItemBg = new(35, 35, 50);
        private static readonly Color ItemHoverBg = new(50, 60, 80);
        private static readonly Color ItemSelectedBg = new(70, 90, 130);
        private static readonly Color ToggleOn = new(60, 140, 60);
        private static readonly Color ToggleOff = new(80, 40, 40);
        private static readonly Color SliderBg = new(30, 30, 40);
        private static readonly Color SliderFill = new(80, 120, 180);

        /// <summary>
        /// None means no slider is being dragged; the other members name the five sliders.
        /// </summary>
        private enum DragTarget { None, TargetMap, TargetX, TargetY, MinLevel, MaxLevel }
    }
}
