/*
 * Hosts the map editor inside the running game. Initialize builds the editor panel and the editor
 * renderer. Each Update checks the Shift+F5 hotkey, maps the mouse to an entity cell outside the
 * panel, and passes that cell and any new clicks to the panel. The draw methods then paint the
 * panel UI and the world overlays, using the same hovered cell and the panel's active tab. The
 * editor is shown only when CanAccessEditor has enabled it and it has been toggled on, and Dispose
 * removes the input-blocker callbacks that Initialize registers.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;
using RenraDex.Core;
using RenraDex.Core.Maps;
using RenraDex.Core.Models.Entities;
using RenraDex.Game.Maps;
using RenraDex.Game.UI;

namespace RenraDex.Game.MapEditor
{
    /// <summary>
    /// Map Editor module for GM/PM players.
    /// Follows the phase pattern: Update(), Draw().
    /// </summary>
    public class MapEditorModule : IDisposable
    {
        #region Fields
        /// <summary>
        /// The constructor stores these unchanged. Most are only handed to the panel in Initialize,
        /// but the map loader and map renderer are also used here for coordinate mapping, zoom and
        /// overlays.
        /// </summary>
        private readonly GraphicsDevice _graphicsDevice;
        private readonly MapLoader _mapLoader;
        private readonly MapRenderer _mapRenderer;
        private readonly RenraDex.Game.Rendering.ComposedCoverSystem _composedCoverSystem;
        private readonly Action _startNpcScreenshotMode;
        private readonly Action _startMonsterScreenshotMode;
        private readonly RenraDex.Core.Models.Entities.WorldState _worldState;
        private readonly RenraDex.Core.Network.Connection.NetworkManager _networkManager;
        private readonly System.Func<int, string> _meshNameResolver;
        private readonly Action _toggleGmCommands;
        /// <summary>
        /// Both are null until Initialize runs, so every use in this class is null-guarded.
        /// </summary>
        private MapEditorPanel _panel;
        private MapEditorRenderer _editorRenderer;

        /// <summary>
        /// Only Toggle flips this flag, and Toggle refuses while _isEnabled is false. IsVisible and
        /// the input blocker require both flags.
        /// </summary>
        private bool _isVisible = false;
        /// <summary>
        /// Only CanAccessEditor sets this flag, based on the player's name.
        /// </summary>
        private bool _isEnabled = false;

        /// <summary>
        /// These hold last frame's states so a key or button counts only on the frame it goes down,
        /// not for as long as it is held.
        /// </summary>
        private MouseState _previousMouseState;
        private KeyboardState _previousKeyState;

        // Hover tracking
        private int _hoveredEntityX;
        private int _hoveredEntityY;
        /// <summary>
        /// When this is false the hovered coordinates still hold old values, because the cursor is
        /// over the panel or there is no renderer. Clicks are ignored then, and the flag is passed
        /// to the panel and the cursor drawing.
        /// </summary>
        private bool _hasHoveredPosition;
        /// <summary>
        /// This is copied from the panel at the end of each visible update and is not cleared while
        /// hidden. HoldsTypedText masks it with IsVisible.
        /// </summary>
        private bool _heldTypedText;
        #endregion

        #region Properties
        public MapEditorPanel Panel => _panel;
        public bool IsVisible => _isVisible && _isEnabled;
        public bool IsEnabled => _isEnabled;
        /// <summary>
        /// Whether one of the panel's fields had focus at the end of the last update, so the Enter
        /// that commits its text in this frame's text input is still counted.
        /// </summary>
        public bool HoldsTypedText => IsVisible && _heldTypedText;
        #endregion

        #region Constructor
        /// <summary>
        /// Only stores references. The panel and renderer are built later, in Initialize.
        /// </summary>
        public MapEditorModule(
            GraphicsDevice graphicsDevice,
            MapLoader mapLoader,
            MapRenderer mapRenderer,
            RenraDex.Game.Rendering.ComposedCoverSystem composedCoverSystem,
            Action startNpcScreenshotMode = null,
            Action startMonsterScreenshotMode = null,
            RenraDex.Core.Models.Entities.WorldState worldState = null,
            RenraDex.Core.Network.Connection.NetworkManager networkManager = null,
            System.Func<int, string> meshNameResolver = null,
            Action toggleGmCommands = null)
        {
            _graphicsDevice = graphicsDevice;
            _mapLoader = mapLoader;
            _mapRenderer = mapRenderer;
            _composedCoverSystem = composedCoverSystem;
            _startNpcScreenshotMode = startNpcScreenshotMode;
            _startMonsterScreenshotMode = startMonsterScreenshotMode;
            _worldState = worldState;
            _networkManager = networkManager;
            _meshNameResolver = meshNameResolver;
            _toggleGmCommands = toggleGmCommands;
        }
        #endregion

        #region Initialization
        /// <summary>
        /// Builds the panel and renderer, then registers two callbacks with the input blocker. One
        /// reports whether the cursor is over the panel, and the other asks for all input to be
        /// blocked while the editor is shown.
        /// </summary>
        public void Initialize()
        {
            _panel = new MapEditorPanel(_graphicsDevice, _mapLoader, _mapRenderer, _composedCoverSystem, _startNpcScreenshotMode, _startMonsterScreenshotMode, _worldState, _networkManager, _meshNameResolver, _toggleGmCommands);
            _panel.Initialize();

            _editorRenderer = new MapEditorRenderer(_graphicsDevice);
            _editorRenderer.Initialize();

            // Register input blocker for map editor panel area
            UIInputBlocker.RegisterMouseOverCheck(IsMouseOver);
            UIInputBlocker.RegisterBlockAllCheck(ShouldBlockAllInput);

            LogFile.Write("[MapEditorModule] Initialized");
        }

        private bool ShouldBlockAllInput()
        {
            // Block all input when map editor is visible (to prevent interactions with game world)
            return _isVisible && _isEnabled;
        }

        /// <summary>
        /// Maps all four screen corners to entity cells and takes the min and max on each axis,
        /// which stays correct when the screen-to-entity mapping is rotated or skewed. It pads the
        /// box by 2 cells on each side and returns a center plus one half-size that covers both
        /// axes. Example: corners spanning x 10..30 and y 5..15 pad to 8..32 and 3..17, giving
        /// center (20, 10) and lookDistance max(12, 7) = 12.
        /// </summary>
        private (int centerEntityX, int centerEntityY, int lookDistance) GetVisibleEntityRange(Viewport viewport)
        {
            var tl = _mapRenderer.ScreenToEntity(new Vector2(0, 0));
            var tr = _mapRenderer.ScreenToEntity(new Vector2(viewport.Width, 0));
            var bl = _mapRenderer.ScreenToEntity(new Vector2(0, viewport.Height));
            var br = _mapRenderer.ScreenToEntity(new Vector2(viewport.Width, viewport.Height));

            int minX = Math.Min(Math.Min(tl.entityX, tr.entityX), Math.Min(bl.entityX, br.entityX)) - 2;
            int maxX = Math.Max(Math.Max(tl.entityX, tr.entityX), Math.Max(bl.entityX, br.entityX)) + 2;
            int minY = Math.Min(Math.Min(tl.entityY, tr.entityY), Math.Min(bl.entityY, br.entityY)) - 2;
            int maxY = Math.Max(Math.Max(tl.entityY, tr.entityY), Math.Max(bl.entityY, br.entityY)) + 2;

            int centerEntityX = (minX + maxX) / 2;
            int centerEntityY = (minY + maxY) / 2;
            int lookDistance = Math.Max(maxX - centerEntityX, maxY - centerEntityY);

            return (centerEntityX, centerEntityY, lookDistance);
        }
        #endregion

        #region Input Handling

        /// <summary>
        /// Handle character input for text fields (must be called from TextInput event)
        /// </summary>
        public void OnTextInput(char c)
        {
            // While hidden, typed characters are dropped.
            if (!_isVisible) return;
            _panel?.OnTextInput(c);
        }

        /// <summary>
        /// Toggling is refused, with a log entry, until CanAccessEditor has enabled the editor.
        /// Every time the editor is shown the panel's RefreshData runs, while hiding leaves the
        /// panel untouched.
        /// </summary>
        public void Toggle()
        {
            if (!_isEnabled)
            {
                LogFile.Write("[MapEditorModule] Toggle denied - not enabled");
                return;
            }

            _isVisible = !_isVisible;
            if (_isVisible)
            {
                _panel?.RefreshData();
                LogFile.Write("[MapEditorModule] Shown");
            }
            else
            {
                LogFile.Write("[MapEditorModule] Hidden");
            }
        }

        /// <summary>
        /// Check if a player can access the map editor (PM/GM only)
        /// </summary>
        public bool CanAccessEditor(Player player)
        {
            // This also sets _isEnabled, so checking a player without a marker disables the
            // editor. The markers match case-sensitively anywhere in the name: "Hero [GM]" passes,
            // "[gm]Hero" does not.
            if (player == null) return false;

            // Check player name for markers like [PM], [GM], [Admin], [DEV]
            var name = player.Name ?? "";

            bool isPM = name.Contains("[PM]") || name.Contains("[GM]") || name.Contains("[Admin]") || name.Contains("[DEV]");
            _isEnabled = isPM;
            return isPM;
        }

        /// <summary>
        /// The input blocker calls this. It returns false while hidden or before Initialize;
        /// otherwise the panel's own hit test decides.
        /// </summary>
        public bool IsMouseOver(int mouseX, int mouseY)
        {
            if (!_isVisible) return false;
            return _panel?.IsMouseOver(mouseX, mouseY) ?? false;
        }
        #endregion

        #region Update Phase

        /// <summary>
        /// The hotkey check and key-state save run even while hidden, so the editor can be opened.
        /// Hover is computed before the panel update because the panel receives it. Clicks are
        /// handled after the panel's own update. The mouse state is saved on every path, so a
        /// button already held when the editor opens does not count as a click.
        /// </summary>
        public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState, Rectangle viewport, bool isWindowActive = true)
        {
            // NOTE: TextInput is handled via event subscription (OnTextInput), not polling here

            // Check hotkey - Shift+F5 (without Ctrl)
            if ((keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift)) &&
                !keyState.IsKeyDown(Keys.LeftControl) && !keyState.IsKeyDown(Keys.RightControl) &&
                keyState.IsKeyDown(Keys.F5) && !_previousKeyState.IsKeyDown(Keys.F5) && _isEnabled)
            {
                // Fires only on the frame F5 goes down while Shift is held and neither Control key
                // is, so holding the keys does not flip the editor every frame.
                Toggle();
            }

            // This is saved before the hidden return so the next frame's edge test works whether
            // or not the editor is shown.
            _previousKeyState = keyState;

            if (!_isVisible)
            {
                // While the editor is hidden, the renderer's zoom limits are restored on every
                // frame.
                _mapRenderer.ForceUnlimitedZoom = false;
                _previousMouseState = mouseState;
                return;
            }

            // Update hovered position first (before panel consumes input)
            UpdateHoveredPosition(mouseState);

            // Update panel
            _panel?.Update(gameTime, mouseState, keyState, viewport, _hoveredEntityX, _hoveredEntityY, _hasHoveredPosition);

            // Unlock zoom when Under Bridges tab is open
            _mapRenderer.ForceUnlimitedZoom = _panel?.ActiveTab == EditorTab.Bridges;

            // Handle world clicks - skip if window is unfocused
            if (isWindowActive)
            {
                HandleWorldClick(mouseState);
            }

            // This is read after the panel update and world clicks, so it reflects field focus at
            // the end of this frame.
            _heldTypedText = _panel?.HoldsTypedText ?? false;
            _previousMouseState = mouseState;
        }

        /// <summary>
        /// Uses the renderer's inverse transform to map the cursor to an entity cell. Positions
        /// over the panel are not mapped, so the panel area never counts as map.
        /// </summary>
        private void UpdateHoveredPosition(MouseState mouseState)
        {
            if (_mapRenderer == null)
            {
                _hasHoveredPosition = false;
                return;
            }

            // Don't update if over panel
            if (_panel?.IsMouseOver(mouseState.X, mouseState.Y) ?? false)
            {
                _hasHoveredPosition = false;
                return;
            }

            // Use MapRenderer's inverse coordinate transformation
            var screenPos = new Vector2(mouseState.X, mouseState.Y);
            var (entityX, entityY) = _mapRenderer.ScreenToEntity(screenPos);
            int entityXInt = entityX;
            int entityYInt = entityY;

            _hoveredEntityX = entityXInt;
            _hoveredEntityY = entityYInt;
            _hasHoveredPosition = true;
        }

        /// <summary>
        /// A click counts only on the press edge against the previous frame. If both buttons go
        /// down in the same frame, left wins. The flag passed to the panel is true for left and
        /// false for right.
        /// </summary>
        private void HandleWorldClick(MouseState mouseState)
        {
            if (_panel == null || !_hasHoveredPosition) return;

            // Don't handle if mouse is over panel
            if (_panel.IsMouseOver(mouseState.X, mouseState.Y)) return;

            bool leftClick = mouseState.LeftButton == ButtonState.Pressed &&
                            _previousMouseState.LeftButton == ButtonState.Released;
            bool rightClick = mouseState.RightButton == ButtonState.Pressed &&
                             _previousMouseState.RightButton == ButtonState.Released;

            if (leftClick)
            {
                _panel.OnMapClick(_hoveredEntityX, _hoveredEntityY, true);
            }
            else if (rightClick)
            {
                _panel.OnMapClick(_hoveredEntityX, _hoveredEntityY, false);
            }
        }
        #endregion

        #region Draw Phase

        /// <summary>
        /// Draw method for the panel UI (not world-space effects).
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, FontSystem fontSystem)
        {
            if (!_isVisible) return;

            // Draw panel
            _panel?.Draw(spriteBatch, fontSystem);
        }

        /// <summary>
        /// Draw walkable floor color overlay (no spriteBatch.End()).
        /// </summary>
        public void DrawFloorOverlay(SpriteBatch spriteBatch)
        {
            // The floor overlay appears only on the Bridges tab, or on the Walkable tab when its
            // overlay switch is on. Every other tab, and having no current map, skips it.
            if (!_isVisible || _editorRenderer == null || _panel == null) return;
            if (_panel.ActiveTab != EditorTab.Bridges && _panel.ActiveTab != EditorTab.Walkable) return;
            if (_panel.ActiveTab == EditorTab.Walkable && !_panel.WalkableShowOverlay) return;

            var mapData = _mapLoader.CurrentMap;
            if (mapData == null) return;

            // The range comes from the sprite batch's device viewport, not from the viewport
            // passed to Update.
            var (centerEntityX, centerEntityY, lookDistance) = GetVisibleEntityRange(spriteBatch.GraphicsDevice.Viewport);

            _editorRenderer.DrawWalkableFloorOverlay(spriteBatch, _mapRenderer, mapData.Walkable, centerEntityX, centerEntityY, lookDistance, _panel.WalkableOverlayTransparency);
        }

        /// <summary>
        /// Draw world overlay effects (walkable markers, panel world overlay, cursor) (no spriteBatch.End()).
        /// </summary>
        public void DrawWorldOverlay(SpriteBatch spriteBatch, FontSystem fontSystem)
        {
            // On the Bridges tab this draws the walkable markers and then the panel overlay. On
            // the Walkable tab with its overlay on, it draws the markers only. In every other
            // case, including Walkable with the overlay off, it draws only the panel overlay. The
            // cursor highlight comes last on every path, so it sits on top.
            if (!_isVisible || _editorRenderer == null || _panel == null) return;

            var mapData = _mapLoader.CurrentMap;
            if (mapData == null) return;

            // Draw walkable area overlay when Under Bridges tab is active or when toggle is on
            if ((_panel.ActiveTab == EditorTab.Walkable && _panel.WalkableShowOverlay) ||
                _panel.ActiveTab == EditorTab.Bridges)
            {
                var (centerEntityX, centerEntityY, lookDistance) = GetVisibleEntityRange(spriteBatch.GraphicsDevice.Viewport);
                _editorRenderer.DrawWalkableMarkers(spriteBatch, _mapRenderer, mapData.Walkable, centerEntityX, centerEntityY, lookDistance);

                // Draw panel world overlay when Under Bridges tab is active
                if (_panel.ActiveTab == EditorTab.Bridges)
                {
                    _panel.DrawWorldOverlay(spriteBatch, fontSystem, _mapRenderer, _editorRenderer);
                }
            }
            else
            {
                _panel.DrawWorldOverlay(spriteBatch, fontSystem, _mapRenderer, _editorRenderer);
            }

            // Draw cursor highlight
            _editorRenderer.DrawCursor(spriteBatch, _mapRenderer, _hoveredEntityX, _hoveredEntityY, _hasHoveredPosition, _panel.CurrentTool);
        }
        #endregion

        #region Cleanup
        /// <summary>
        /// Unregisters the same method callbacks that Initialize registered, then disposes the
        /// panel and renderer. The null guards let this run even if Initialize never did.
        /// </summary>
        public void Dispose()
        {
            UIInputBlocker.UnregisterMouseOverCheck(IsMouseOver);
            UIInputBlocker.UnregisterBlockAllCheck(ShouldBlockAllInput);
            _panel?.Dispose();
            _editorRenderer?.Dispose();
            LogFile.Write("[MapEditorModule] Disposed");
        }
        #endregion
    }
}
