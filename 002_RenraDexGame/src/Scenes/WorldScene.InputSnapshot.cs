/*
 * Turns one frame of keyboard and mouse state into world-scene actions. HandleInputSnapshot is one
 * long chain. It first filters input through modal windows and click-consumed guards, returning
 * early whenever a window owns the click. It then handles wheel zoom, context menus, hotkey slots,
 * debug toggles and browser modes. Last come keyboard stepping, click-to-move, combat, NPC and
 * loot interaction, window hotkeys, right-click skills and the Space attack. _previousKeyState and
 * _previousMouseState give the prior frame for edge detection, and
 * _suppressClickToMoveUntilRelease carries across frames so one press does not act twice.
 */
using System;
using System.Linq;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Movement;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Combat;
using RenraDex.Game.Maps;
using RenraDex.Game.UI;
using RenraDex.Core.Network;
using RenraDex.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using RenraDex.Game.Rendering;
using RenraDex.Core.Models;
using RenraDex.Core.Models.Items;
using RenraDex.Game.AI;

namespace RenraDex.Game.Scenes;

public partial class WorldScene : Scene
{
    /// <summary>
    /// isActive only reaches PrepareUiInput. graphicsDevice serves the dialog hit tests and the
    /// lazy creation of the animation browser. floorLootInputAvailable only reaches
    /// FloorLootPresentation.InspectHeld. The keyState and mouseState parameters are reassigned
    /// below when the GM window captures input, so every later check sees the filtered copies.
    /// </summary>
    private void HandleInputSnapshot(
        GameTime gameTime,
        KeyboardState keyState,
        MouseState mouseState,
        bool isActive,
        Viewport viewport,
        GraphicsDevice graphicsDevice,
        bool floorLootInputAvailable)
    {
        // When PrepareUiInput reports false, none of the steps below run for this frame: no zoom,
        // no hotkeys, no movement and no flag resets.
        if (!PrepareUiInput(isActive, keyState, mouseState))
            return;

        // 1. Handle modal intercepts (GM Command UI captures input first)
        if (_gmCommandWindow?.CapturesKeyboardThisFrame == true)
            keyState = default;
            
        // The replacement keeps the pointer position but releases every button and copies the
        // previous frame's wheel value. The scroll delta computed further down is therefore zero,
        // so the wheel cannot zoom the world while the GM window holds the mouse.
        if (_gmCommandWindow?.CapturesMouseThisFrame == true)
            mouseState = new MouseState(mouseState.X, mouseState.Y, _previousMouseState.ScrollWheelValue, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);

        // 1b. Minimap GM button - checked before the generic UIInputBlocker so clicks
        // on it always fire even when a HUD window covers that pixel area.
        if (_minimap?.CanOpenGmMenu == true)
        {
            // The layout is refreshed with the current viewport width before GmButtonBounds is
            // read, so the hit test uses bounds that match this frame's window size.
            _minimap.UpdateLayout(viewport.Width);
            var gmBounds = _minimap.GmButtonBounds;
            // A hover that HandleInput reports as handled is not enough to end the frame. The
            // pointer must be inside the button and the left button must be down.
            if (gmBounds.Contains(mouseState.Position) &&
                _minimap.HandleInput(mouseState, _previousMouseState, viewport.Width) &&
                mouseState.LeftButton == ButtonState.Pressed)
            {
                // The flag keeps the world from treating this same press as a walk click on later
                // frames; it is cleared only once the left button is seen released further down.
                _suppressClickToMoveUntilRelease = true;
                return;
            }
        }

        // 2. Basic window bounds check
        if (mouseState.X < 0 || mouseState.X >= viewport.Width ||
            mouseState.Y < 0 || mouseState.Y >= viewport.Height)
            return;

        // Guard-clause: non-moderator pressed animation/bone browser → tear down their state.
        if (!IsLocalPlayerModerator())
        {
            // Runs every frame for a non-moderator. Debug state that a moderator switched on, or
            // that survived a role change, is forced off before any hotkey below can use it.
            if (_animationBrowserMode)
            {
                _animationBrowserMode = false;
            }
            if (_boneBrowserMode)
            {
                // These resets mirror the Escape and Shift+F10-off paths below, so the three
                // places need to stay in step. This path leaves DrawWeaponDebugMarkers,
                // DrawHairDebugMarkers and HairBoneOverride as they are.
                _boneBrowserMode = false;
                _boneBrowserWindow?.Close();
                ManagedCharacter.DrawSkeletonInSamePass = false;
                ManagedCharacter.DrawSkeletonForUID = 0;
                SkinnedModelRenderer.BoneWeightVisualizationMode = false;
                SkinnedModelRenderer.HighlightedBoneIndex = -1;
            }
            if (_showWeatherPanel) _showWeatherPanel = false;
            if (_showShadowPanel) _showShadowPanel = false;
            if (_showMeshViewer) _showMeshViewer = false;
            if (ManagedCharacter.UseManualHairOffset) ManagedCharacter.UseManualHairOffset = false;
            // Toggle is only called while the console is visible, so the console always ends up
            // hidden here.
            if (DebugConsole.Instance.IsVisible) DebugConsole.Instance.Toggle();
        }

        // 3. Handle Modern Animation Browser intercept
        _modernAnimBrowser?.Update(mouseState, keyState);

        // 5. Block game input when UI is showing (must be at TOP to prevent movement conflicts)
        // Block UI element dragging when hovering over UI panels
        if (mouseState.LeftButton == ButtonState.Pressed &&
            UIInputBlocker.IsMouseOverUI(mouseState.X, mouseState.Y))
        {
            // This check only fires while the left button is down over a panel. Hovering a panel
            // without pressing lets keys through, and later checks handle hover blocking for world
            // clicks.
            _suppressClickToMoveUntilRelease = true;
            return;
        }

        // Block game input while skill is being dragged over hotkey slots
        if (_skillBox.IsDraggingSkill) { _suppressClickToMoveUntilRelease = true; return; }

        // Block all game input during teleport transition (spectator mode)
        if (_teleportTransition != null && _teleportTransition.IsActive)
        {
            // Unlike most guards, this return leaves the suppression flag untouched, so nothing
            // pressed during the transition is carried over as a suppressed click.
            return;
        }

        // Exit inspect mode with Esc (before UI-block gates — Esc should always win)
        if (_inspectMode && keyState.IsKeyDown(Keys.Escape) && _previousKeyState.IsKeyUp(Keys.Escape))
        {
            // Returning here means the same Escape press never reaches the window-closing block
            // just below, so leaving inspect mode never closes a window in the same frame.
            ExitInspectMode();
            return;
        }

        // One Escape press closes every listed window that is open, not only the topmost, because
        // each check is independent. If nothing was open, closed stays false and the frame carries
        // on, so Escape can still reach the handlers further down.
        if (keyState.IsKeyDown(Keys.Escape) && !_previousKeyState.IsKeyDown(Keys.Escape))
        {
            bool closed = false;
            if (_dialogSystem.IsVisible) { _dialogSystem.Close(); closed = true; }
            if (_statusWindow.IsVisible) { _statusWindow.Close(); closed = true; }
            // The else keeps _showInventory from being cleared in a frame where the inventory
            // window itself was closed; the flag is only reset when the window was not visible.
            if (_inventoryWindow != null && _inventoryWindow.IsVisible) { _inventoryWindow.Close(); closed = true; }
            else if (_showInventory) { _showInventory = false; closed = true; }
            // The trade window is dismissed through OnTradeCancel rather than a plain Close, so
            // Escape takes the same cancel path as the window's own cancel action.
            if (_tradeWindow != null && _tradeWindow.IsVisible) { OnTradeCancel(); closed = true; }
            if (_tradeSelectMode) { _tradeSelectMode = false; closed = true; }
            if (_craftingWindow != null && _craftingWindow.IsVisible) { _craftingWindow.Close(); closed = true; }
            if (_cookingWindow != null && _cookingWindow.IsVisible) { _cookingWindow.Close(); closed = true; }
            if (_recipeBookPanel != null && _recipeBookPanel.IsVisible) { _recipeBookPanel.Hide(); closed = true; }
            // The skill box has no Close here; Toggle is only reached while it is visible, so it
            // always hides.
            if (_skillBox.IsVisible) { _skillBox.Toggle(); closed = true; }
            if (_optionsWindow != null && _optionsWindow.IsVisible) { _optionsWindow.Close(); closed = true; }
            if (_vendorBrowseWindow != null && _vendorBrowseWindow.IsVisible) { _vendorBrowseWindow.Close(); closed = true; }
            if (_facePickerWindow != null && _facePickerWindow.IsVisible) { _facePickerWindow.Close(); closed = true; }
            if (_vendorSetupWindow != null && _vendorSetupWindow.IsVisible)
            {
                _vendorSetupWindow.Close();
                // Closing vendor setup also detaches the inventory's click interceptor, so
                // inventory clicks go back to their normal handling after Escape.
                if (_inventoryWindow != null) _inventoryWindow.ItemClickInterceptor = null;
                closed = true;
            }
            if (_showWeatherPanel) { _showWeatherPanel = false; closed = true; }
            if (_showMeshViewer) { _showMeshViewer = false; closed = true; }
            if (_weaponBrowserWindow != null && _weaponBrowserWindow.IsVisible) { _weaponBrowserWindow.Close(); closed = true; }
            if (_appearanceBrowserWindow != null && _appearanceBrowserWindow.IsVisible) { _appearanceBrowserWindow.Close(); closed = true; }
            if (_boneBrowserWindow != null && _boneBrowserWindow.IsVisible)
            {
                // Escape clears the full set of bone-browser render flags, including the weapon
                // and hair markers and the hair bone override, matching the Shift+F10-off branch
                // further down.
                _boneBrowserWindow.Close();
                _boneBrowserMode = false;
                ManagedCharacter.DrawSkeletonInSamePass = false;
                ManagedCharacter.DrawSkeletonForUID = 0;
                SkinnedModelRenderer.BoneWeightVisualizationMode = false;
                SkinnedModelRenderer.HighlightedBoneIndex = -1;
                ManagedCharacter.DrawWeaponDebugMarkers = false;
                ManagedCharacter.DrawHairDebugMarkers = false;
                ManagedCharacter.HairBoneOverride = -1;
                closed = true;
            }
            if (_gmCommandWindow != null && _gmCommandWindow.IsVisible) { _gmCommandWindow.Close(); closed = true; }
            if (_modernAnimBrowser != null && _modernAnimBrowser.IsVisible) { _modernAnimBrowser.Hide(); closed = true; }
            if (_lockWindow != null && _lockWindow.IsVisible) { _lockWindow.Close(); closed = true; }
            // The inspector is hidden by setting IsVisible directly rather than through a close
            // method.
            if (_proceduralInspector != null && _proceduralInspector.IsVisible) { _proceduralInspector.IsVisible = false; closed = true; }
            if (closed) return;
        }

        // Suppress game input while typing in chat, the dialog's reply box or a window that takes
        // the typed text (the monster locator, the map editor while one of its fields has focus)
        bool uiBlocking = _bottomHud.IsChatActive || _dialogSystem.IsCapturingInput
            || WindowHoldsTypedText;

        // Arrow keys set companion direction (debug mode only), WASD still moves player
        RenraDex.Core.Models.Entities.ConquerAngle? hunterArrowDir = null;
        // Only runs when companion debug mode is on and no text field has focus. The arrow keys
        // are also read by the movement code further down, so in this mode they steer the
        // companion and the local player together.
        if (_companionDebugMode && !uiBlocking)
        {
            hunterArrowDir = DirectionHelper.FromArrowKeys(
                keyState.IsKeyDown(Keys.Up), keyState.IsKeyDown(Keys.Down),
                keyState.IsKeyDown(Keys.Left), keyState.IsKeyDown(Keys.Right));
            // The override is only written while an arrow key is held. Releasing the arrows leaves
            // the last direction stored in _companionDirOverride.
            if (hunterArrowDir.HasValue)
                _companionDirOverride = (int)hunterArrowDir.Value;
        }

        // Block game input while dragging inventory items (must be before other inventory handling)
        if (_inventoryWindow != null && _inventoryWindow.IsDraggingItem)
        {
            // This return does not set the suppression flag, so dropping an item does not by
            // itself block the next world click.
            return;
        }

        // Block game input when MessageBox/YesNo dialog is visible
        if (_messageBoxUI != null && _messageBoxUI.IsVisible)
        {
            // Visible message boxes stop all world input but leave the suppression flag as it is.
            return;
        }
        // Also late-consume a MessageBox click when UpdateMessageBox
        // handled the popup at the end of the previous Update (e.g. clicking
        // the X on a lock dialog). Without this, the late-consumed click falls
        // through to skill tiles / hotkey slots in this frame's input pass.
        if (_messageBoxUI != null && _messageBoxUI.ClickConsumed)
        {
            _suppressClickToMoveUntilRelease = true;
            return;
        }

        // Block game input when travel confirmation dialog is visible
        if (_travelConfirmDialog != null && _travelConfirmDialog.IsVisible)
        {
            return;
        }

        // Block game input when voice chat consent dialog is visible
        if (_voiceChatConsentDialog != null && _voiceChatConsentDialog.IsVisible)
        {
            return;
        }

        // SurvivalUI click-consumed guard: inventory/skills/forge clicks
        // shouldn't trigger scene hotkeys or hover effects this frame.
        if (_survivalUI != null && _survivalUI.ClickConsumed)
        {
            // This guard and the ones after it follow the same pattern: a window that used the
            // click this frame ends the frame and suppresses click-to-move until the button is
            // released.
            _suppressClickToMoveUntilRelease = true;
            return;
        }

        // Cooking window click-consumed guard
        if (_cookingWindow != null && _cookingWindow.ClickConsumed)
        {
            _suppressClickToMoveUntilRelease = true;
            return;
        }

        // Warehouse window click-consumed guard
        if (_warehouseWindow != null && _warehouseWindow.ClickConsumedThisFrame)
        {
            _suppressClickToMoveUntilRelease = true;
            return;
        }
        if (_materialBankerWindow != null && _materialBankerWindow.ClickConsumedThisFrame)
        {
            _suppressClickToMoveUntilRelease = true;
            return;
        }
        // The amount dialog blocks by visibility rather than by a consumed click, so every frame
        // it stays open also keeps click-to-move suppressed.
        if (_activeAmountDialog != null && _activeAmountDialog.IsVisible)
        {
            _suppressClickToMoveUntilRelease = true;
            return;
        }

        // Handle mouse wheel for detailed zoom power increase
        int currentScroll = mouseState.ScrollWheelValue;
        // A positive delta means the wheel moved up, which zooms in below.
        int scrollDelta = currentScroll - _previousMouseState.ScrollWheelValue;
        // This list only decides whether the wheel zooms. An open options window blocks zoom
        // wherever the pointer is, while other windows block only when hovered. The separate
        // isOverUI below guards world clicks and covers more windows.
        bool overUI = IsPositionOverAnyUI(mouseState.X, mouseState.Y) ||
                      (_optionsWindow?.IsVisible == true) ||
                      (_weaponBrowserWindow != null && _weaponBrowserWindow.IsMouseOver(mouseState.X, mouseState.Y)) ||
                      (_appearanceBrowserWindow != null && _appearanceBrowserWindow.IsMouseOver(mouseState.X, mouseState.Y)) ||
                      (_vendorBrowseWindow != null && _vendorBrowseWindow.IsMouseOver(mouseState.X, mouseState.Y)) ||
                      (_shopWindow != null && _shopWindow.IsMouseOver(mouseState.X, mouseState.Y)) ||
                      (_effectTesterUI != null && _effectTesterUI.IsMouseOver(mouseState.X, mouseState.Y)) ||
                      (_effectEditorUI != null && _effectEditorUI.IsMouseOver(mouseState.X, mouseState.Y)) ||
                      (_gmCommandWindow != null && _gmCommandWindow.IsMouseOver(mouseState.X, mouseState.Y)) ||
                      (_modernAnimBrowser != null && _modernAnimBrowser.IsMouseOver(mouseState.X, mouseState.Y)) ||
                      (_lockWindow != null && _lockWindow.IsMouseOver(mouseState.X, mouseState.Y)) ||
                      (_proceduralInspector != null && _proceduralInspector.IsMouseOver(mouseState.X, mouseState.Y)) ||
                      (_recipeBookPanel != null && _recipeBookPanel.IsMouseOver(mouseState.X, mouseState.Y)) ||
                      (_recipeTrackerOverlay != null && _recipeTrackerOverlay.IsMouseOver(mouseState.X, mouseState.Y)) ||
                      (_inspectEquipWindow != null && _inspectEquipWindow.IsMouseOver(mouseState.X, mouseState.Y)) ||
                      (_forgeLogWindow != null && _forgeLogWindow.IsMouseOver(mouseState.X, mouseState.Y)) ||
                      _dialogSystem.IsMouseOver(mouseState.X, mouseState.Y, graphicsDevice);

        // Handle zoom in/out via mouse wheel scroll
        if (scrollDelta != 0 && !overUI)
        {
            // The scope flag is refreshed from the inventory on every wheel event before the zoom
            // is applied.
            if (_mapRenderer != null)
                _mapRenderer.SetHasScope(_inventory.HasScopeItem());
            
            // Zoom steps: 1.1x in, 1/1.1x out per wheel notch
            float zoomStep = scrollDelta > 0 ? 1.1f : 1.0f / 1.1f;
            // Each notch is taken as 120 wheel units. A delta of 240 gives two steps, so 1.1 × 1.1
            // = 1.21; a partial delta such as 60 still counts as one step.
            int zoomSteps = Math.Abs(scrollDelta) / 120;
            if (zoomSteps == 0) zoomSteps = 1;
            // The zoom compounds on TargetZoom rather than the current zoom. Quick notches
            // therefore build on the pending target: from a target of 1.0, a delta of −240 gives
            // 1/1.21 ≈ 0.826. No clamp is applied here.
            float newZoom = _mapRenderer?.TargetZoom ?? 1f;
            for (int i = 0; i < zoomSteps; i++)
                newZoom *= zoomStep;
            if (_mapRenderer != null)
                _mapRenderer.Zoom = newZoom;
            // Zoom is handled before the death check just below, so a dead player can still zoom.
            // The suppression flag is also cleared on release right after it.
            _camera.SetZoom(newZoom);
        }

        // Block game input when dead
        if (_worldState.LocalPlayer != null && _worldState.LocalPlayer.IsDead)
            return;

        // Reset click suppression when can check for click
        if (mouseState.LeftButton == ButtonState.Released)
            _suppressClickToMoveUntilRelease = false;

        // Handle dialog clicks first (if dialog is visible, it blocks other UI interactions)
        // Don't process dialog clicks if we're dragging a UI panel (prevents accidental dialog clicks)
        if (!_uiLayout.IsDragging && _dialogSystem.HandleMouseClick(mouseState, graphicsDevice, _previousMouseState))
        {
            // Dialog clicks are skipped while a UI panel is being dragged, so releasing a drag
            // over a dialog button does not press it.
            _suppressClickToMoveUntilRelease = true;
            return; // Dialog consumed the click
        }

        // Handle minimap tile clicks (before dragging inventory to ensure minimap works). The open
        // Skills window draws over the travel confirmation, so the minimap takes no click while open.
        if (!_uiLayout.IsDragging && _minimap != null && !_skillBox.IsVisible
            && _minimap.HandleInput(mouseState, _previousMouseState, viewport.Width)
            && mouseState.LeftButton == ButtonState.Pressed)
        {
            // The minimap also reports a hover as handled. Only a held left button ends the frame,
            // so keys still reach the world while the pointer rests over the minimap.
            _suppressClickToMoveUntilRelease = true;
            return; // Minimap consumed the click
        }

        // Handle inventory dragging first
        HandleInventoryDragging(mouseState);

        // Handle weather panel input
        HandleWeatherPanelInput(mouseState, _previousMouseState);

        // Handle shadow panel input
        HandleShadowPanelInput(mouseState, _previousMouseState);

        // Handle mesh viewer input and shortcuts
        HandleMeshViewerInput(mouseState, _previousMouseState);
        // Mesh viewer keys are read every frame from here down, even while the debug hotkeys below
        // are also being checked.
        HandleMeshViewerKeyboard(keyState, _previousKeyState);

        // Update civilian context menu and consume clicks on it
        if (_civilianContextMenu != null)
        {
            // Visibility is read before Update. A click that closes the menu during Update still
            // counts as a menu click and does not fall through to walking.
            bool wasVisible = _civilianContextMenu.IsVisible;
            _civilianContextMenu.Update(gameTime, mouseState, keyState);

            // If menu was visible and we clicked on it, suppress movement clicks
            if (wasVisible && mouseState.LeftButton == ButtonState.Pressed)
            {
                // _civilianMenuConsumedClick is only read by the click-to-move and attack branch
                // below; the floor loot, jump and Shift-click branches check other flags.
                _civilianMenuConsumedClick = true;
                _suppressClickToMoveUntilRelease = true;
            }
        }

        // Update companion context menu and consume clicks on it
        if (_companionContextMenu != null)
        {
            // The companion menu shares _civilianMenuConsumedClick with the civilian menu, so a
            // press on either one keeps click-to-move off.
            bool wasVisible = _companionContextMenu.IsVisible;
            _companionContextMenu.Update(gameTime, mouseState, keyState);

            if (wasVisible && mouseState.LeftButton == ButtonState.Pressed)
            {
                _civilianMenuConsumedClick = true;
                _suppressClickToMoveUntilRelease = true;
            }
        }

        // Reset consumed flag when mouse is released
        if (mouseState.LeftButton == ButtonState.Released)
        {
            // This reset and the one for _suppressClickToMoveUntilRelease above both key on the
            // release. A consumed click therefore blocks world clicks only until the button comes
            // up.
            _civilianMenuConsumedClick = false;
        }

        // Check if mouse is over any UI element (before processing clicks)
        // Include bottom HUD (chat, screenshot, audio, fullscreen buttons)
        // Block game input while dragging chat panel or corner
        var isOverUI = _uiLayout.CapturesPointerExcept(_bottomHud)
            || _uiLayout.HitTest(mouseState.X, mouseState.Y, _bottomHud)
            || mouseState.Y < Game1.TitleBarHeight  // Block world input when over the title bar strip
            || _dialogSystem.IsMouseOver(mouseState.X, mouseState.Y, graphicsDevice)
            || _statusWindow.IsMouseOver(mouseState.X, mouseState.Y)
            || IsMouseOverInventory(mouseState.X, mouseState.Y)
            || (_inventoryWindow?.IsMouseOver(mouseState.X, mouseState.Y) ?? false)
            || (_shopWindow?.IsMouseOver(mouseState.X, mouseState.Y) ?? false)
            || (_shopWindow?.ClickConsumedThisFrame ?? false)
            || (_craftingWindow?.IsMouseOver(mouseState.X, mouseState.Y) ?? false)
            || (_cookingWindow?.IsMouseOver(mouseState.X, mouseState.Y) ?? false)
            || (_tradeWindow?.IsMouseOver(mouseState.X, mouseState.Y) ?? false)
            || (_tradeWindow?.ClickConsumedThisFrame ?? false)
            || (_tradeConfirmDialog?.IsVisible ?? false)
            || (_warehouseWindow?.IsMouseOver(mouseState.X, mouseState.Y) ?? false)
            || (_warehouseWindow?.ClickConsumedThisFrame ?? false)
            || (_materialBankerWindow?.IsMouseOver(mouseState.X, mouseState.Y) ?? false)
            || (_materialBankerWindow?.ClickConsumedThisFrame ?? false)
            || (_silverChoiceDialog?.IsVisible ?? false)
            || (_activeAmountDialog?.IsVisible ?? false)
            || (_survivalUI?.IsMouseOver(mouseState.X, mouseState.Y) ?? false)
            || (_magnifierButton?.IsMouseOver(mouseState.X, mouseState.Y) ?? false)
            || (_inspectEquipWindow?.IsMouseOver(mouseState.X, mouseState.Y) ?? false)
            || (_forgeLogWindow?.IsMouseOver(mouseState.X, mouseState.Y) ?? false)
            || IsMouseOverMinimap(mouseState.X, mouseState.Y)
            || _skillBox.IsMouseOver(mouseState.X, mouseState.Y)
            || _skillSlot.IsMouseOver(mouseState.X, mouseState.Y)
            || IsMouseOverWeatherPanel(mouseState.X, mouseState.Y)
            || IsMouseOverShadowPanel(mouseState.X, mouseState.Y)
            || IsMouseOverMeshViewer(mouseState.X, mouseState.Y)
            || (_civilianContextMenu != null &&
                (_civilianContextMenu.IsMouseOver(mouseState.X, mouseState.Y) || _civilianContextMenu.ConsumedClick))
            || (_companionContextMenu != null &&
                (_companionContextMenu.IsMouseOver(mouseState.X, mouseState.Y) || _companionContextMenu.ConsumedClick))
            || (_optionsWindow?.IsVisible == true && _optionsWindow.IsMouseOver(mouseState.X, mouseState.Y))
            || (_vendorSetupWindow?.IsMouseOver(mouseState.X, mouseState.Y) ?? false)
            || (_vendorBrowseWindow?.IsMouseOver(mouseState.X, mouseState.Y) ?? false)
            || (_vendorConfirmDialog?.IsVisible ?? false)
            || (_weaponBrowserWindow != null && _weaponBrowserWindow.IsMouseOver(mouseState.X, mouseState.Y))
            || (_appearanceBrowserWindow != null && _appearanceBrowserWindow.IsMouseOver(mouseState.X, mouseState.Y))
            || (_boneBrowserWindow != null && _boneBrowserWindow.IsMouseOver(mouseState.X, mouseState.Y))
            || (_effectTesterUI != null && _effectTesterUI.IsMouseOver(mouseState.X, mouseState.Y))
            || (_effectEditorUI != null && _effectEditorUI.IsMouseOver(mouseState.X, mouseState.Y))
            || (_gmCommandWindow != null && _gmCommandWindow.IsMouseOver(mouseState.X, mouseState.Y))
            || (_modernAnimBrowser != null && _modernAnimBrowser.IsMouseOver(mouseState.X, mouseState.Y))
            || (_facePickerWindow != null && _facePickerWindow.IsMouseOver())
            || (_lockWindow != null && _lockWindow.IsMouseOver(mouseState.X, mouseState.Y))
            || (_proceduralInspector != null && _proceduralInspector.IsMouseOver(mouseState.X, mouseState.Y))
            || (_recipeBookPanel != null && _recipeBookPanel.IsMouseOver(mouseState.X, mouseState.Y))
            || (_recipeTrackerOverlay != null && _recipeTrackerOverlay.IsMouseOver(mouseState.X, mouseState.Y))
            || _quitVendingHovered;

        // Handle hotkey right-click/drag/down BEFORE computing combined UI state.
        // Always allow right-click unbind regardless of isOverUI - right-click should work anywhere
        // to unbind hotkeys. isOverUI is only used for left-click guards further down.
        bool hotkeyHandled = HandleHotkeyPointer(mouseState, _previousMouseState, viewport.Width, viewport.Height,
            !isOverUI && !_hideUI && !_skillBox.IsDraggingSkill);

        // Re-compute combinedUIState with hotkeyHandled so that clicks on hotkey slots
        // block world input (DropCursor check, combat, movement, etc.).
        bool combinedUIState = _uiLayout.CapturesPointer || isOverUI || _bottomHud.IsMouseOver(mouseState.X, mouseState.Y) || hotkeyHandled;

        // Handle click for inspect mode (before NPC/normal-mode branches)
        if (_inspectMode && !hotkeyHandled)
        {
            // In inspect mode, a right press leaves the mode, and a left press ends the frame
            // whether or not a player was hit and holds click-to-move off until it is released.
            // Clicks therefore never walk while inspecting.
            if (mouseState.RightButton == ButtonState.Pressed && _previousMouseState.RightButton == ButtonState.Released)
            {
                // A right press exits inspect mode and ends the frame. The right-click skill
                // handler further down never sees that press.
                ExitInspectMode();
                return;
            }

            if (mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
            {
                var inspectTarget = HitTestPlayerAtScreen(mouseState.X, mouseState.Y);
                // Clicking yourself or empty ground sends nothing and keeps inspect mode on; only
                // a hit on another player leaves the mode.
                if (inspectTarget != null && _worldState.LocalPlayer != null && inspectTarget.UID != _worldState.LocalPlayer.UID)
                {
                    // The request carries the local UID and the target UID; the server's reply is
                    // handled elsewhere.
                    var packet = MsgAction.CreateViewEquipment(_worldState.LocalPlayer.UID, inspectTarget.UID);
                    _networkManager.SendRaw(packet.ToBytes());
                    LogFile.Write($"[Inspect] requested equipment of UID={inspectTarget.UID} ({inspectTarget.Name})");
                    ExitInspectMode();
                }
                _suppressClickToMoveUntilRelease = true;
                return;
            }
        }

        // Shift modifier for the debug hotkeys below
        bool shiftDown = keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift);

        // Ctrl+Shift+F5 — Toggle Animation Browser for the CURRENTLY SELECTED NPC
        if (shiftDown &&
            keyState.IsKeyDown(Keys.F5) && !_previousKeyState.IsKeyDown(Keys.F5))
        {
            // This browser is gated only on Ctrl, Shift and a remembered NPC mesh. _currentNpcMesh
            // is set by the NPC and SobNpc click branches further down, so an NPC has to be
            // clicked before the toggle does anything.
            if (keyState.IsKeyDown(Keys.LeftControl) || keyState.IsKeyDown(Keys.RightControl))
            {
                if (_characterModelManager != null && _currentNpcMesh > 0)
                {
                    // The browser is created on first use and then kept, so later toggles reuse
                    // the same instance and its state.
                    if (_modernAnimBrowser == null)
                        _modernAnimBrowser = new RenraDex.Game.UI.ModernAnimationBrowser(graphicsDevice, _characterModelManager);

                    // Toggle receives the NPC mesh, so each opening follows the most recently
                    // clicked NPC.
                    _modernAnimBrowser.Toggle(_currentNpcMesh);
                    DebugConsole.Instance.Log(_modernAnimBrowser.IsVisible
                        ? $"Animation Browser ON — NPC mesh {_currentNpcMesh} (Ctrl+Shift+F5)"
                        : "Animation Browser OFF");
                }
                else
                {
                    DebugConsole.Instance.Log("Click an NPC first, then press Ctrl+Shift+F5");
                }
            }
        }

        // Shift+F12 — Old animation browser (kept as fallback)
        if (IsLocalPlayerModerator() && shiftDown &&
            keyState.IsKeyDown(Keys.F12) && !_previousKeyState.IsKeyDown(Keys.F12))
        {
            // When this mode turns on, the animation browser block further down returns at its end
            // every frame. That stops keyboard movement, clicks and the other hotkeys until
            // Shift+F12 is pressed again.
            _animationBrowserMode = !_animationBrowserMode;
            if (_animationBrowserMode)
            {
                // ScanAnimationFolder fills _animationFiles. If it finds none, the browser block
                // below is skipped because it requires a non-empty list.
                ScanAnimationFolder();
                LogFile.Write($"[ANIM-BROWSER] Enabled - Found {_animationFiles.Count} animation files in {_animationBrowserDir}");
                DebugConsole.Instance.Log($"Animation Browser ON - {_animationFiles.Count} files. Use Left/Right arrows to browse.");
            }
            else
            {
                LogFile.Write("[ANIM-BROWSER] Disabled");
                DebugConsole.Instance.Log("Animation Browser OFF");
            }
        }

        // Handle bone browser toggle (Shift+F10)
        if (IsLocalPlayerModerator() && shiftDown &&
            keyState.IsKeyDown(Keys.F10) && !_previousKeyState.IsKeyDown(Keys.F10))
        {
            _boneBrowserWindow?.Toggle();
            // The mode follows the window's visibility after the toggle. If the window does not
            // exist, the mode ends up false and the off branch runs.
            _boneBrowserMode = _boneBrowserWindow?.IsVisible == true;
            if (_boneBrowserMode && _worldState.LocalPlayer != null)
            {
                var localChar = _characterModelManager?.GetOrCreateCharacter(_worldState.LocalPlayer);
                int boneCount = localChar?.GetBoneCount() ?? 0;
                int currentWeaponBone = localChar?.GetCurrentRightHandBoneIndex() ?? 0;
                // A non-negative HairBoneOverride wins. Otherwise the character's default hair
                // bone is used, or 6 when no character model could be obtained.
                int currentHairBone = ManagedCharacter.HairBoneOverride >= 0 ? ManagedCharacter.HairBoneOverride : (localChar?.GetDefaultHairBoneIndex() ?? 6);
                // The null-forgiving operator holds because _boneBrowserMode can only be true when
                // _boneBrowserWindow reported IsVisible.
                _boneBrowserWindow!.Initialize(
                    boneCount,
                    currentWeaponBone,
                    currentHairBone,
                    (idx) => localChar?.GetBoneName(idx) ?? $"Bone {idx}"
                );
                _weaponBoneIndex = currentWeaponBone;
                _hairBoneIndex = currentHairBone;
                LogFile.Write($"[BONE-BROWSER] Enabled - {boneCount} bones");
                DebugConsole.Instance.Log($"Bone Browser ON - {boneCount} bones");
            }
            else if (!_boneBrowserMode)
            {
                // Turning the browser off clears every skeleton, bone-weight and hair debug flag,
                // the same set the Escape path clears.
                ManagedCharacter.DrawSkeletonInSamePass = false;
                ManagedCharacter.DrawSkeletonForUID = 0;
                SkinnedModelRenderer.BoneWeightVisualizationMode = false;
                SkinnedModelRenderer.HighlightedBoneIndex = -1;
                ManagedCharacter.DrawWeaponDebugMarkers = false;
                ManagedCharacter.DrawHairDebugMarkers = false;
                ManagedCharacter.HairBoneOverride = -1;
                LogFile.Write("[BONE-BROWSER] Disabled");
                DebugConsole.Instance.Log("Bone Browser OFF");
            }
        }

        // Procedural Inspector for non-moderators (Shift+F10)
        if (!IsLocalPlayerModerator() && shiftDown &&
            keyState.IsKeyDown(Keys.F10) && !_previousKeyState.IsKeyDown(Keys.F10))
        {
            // Moderators and non-moderators share Shift+F10. The moderator check splits it, so a
            // moderator gets the bone browser and anyone else gets the procedural inspector.
            _proceduralInspector?.Toggle();
        }

        // Handle LOD Debug Toggle (Left Shift+L)
        if (IsLocalPlayerModerator() && keyState.IsKeyDown(Keys.L) && keyState.IsKeyDown(Keys.LeftShift))
        {
            // The toggle fires on the first frame where both keys are down, whichever came second.
            // Holding L and then pressing Left Shift also toggles. Only Left Shift counts here.
            if (!_previousKeyState.IsKeyDown(Keys.L) || !_previousKeyState.IsKeyDown(Keys.LeftShift))
            {
                // The LOD toggle is ignored while typing, so the letter L in chat does not flip
                // it.
                if (!uiBlocking)
                {
                    RenraDex.Game.Rendering.CharacterModelManager.ShowLodDebug = !RenraDex.Game.Rendering.CharacterModelManager.ShowLodDebug;
                    RenraDex.Game.UI.DebugConsole.Instance.Log("LOD Debug: " + (RenraDex.Game.Rendering.CharacterModelManager.ShowLodDebug ? "ON" : "OFF"));
                }
            }
        }

        // Handle GM Command toggle (Shift+F4)
        if ((keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift)) &&
            IsLocalPlayerModerator() &&
            keyState.IsKeyDown(Keys.F4) && !_previousKeyState.IsKeyDown(Keys.F4))
        {
            // When the panel opens, the frame ends at once with clicks suppressed, so the rest of
            // this method does not run on the opening press. Closing the panel falls through.
            _gmCommandWindow?.Toggle();
            RenraDex.Game.UI.DebugConsole.Instance.Log("GM Command panel toggled (Shift+F4)");
            
            // Suppress game click emission while panel is open so clicking
            // the panel doesn't trigger world movement/action.
            if (_gmCommandWindow?.IsVisible == true)
            {
                _suppressClickToMoveUntilRelease = true;
                return; 
            }
        }

        // Handle toggle hide UI (Shift+F6)
        if ((keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift)) &&
            keyState.IsKeyDown(Keys.F6) && !_previousKeyState.IsKeyDown(Keys.F6))
        {
            // Any player can hide the UI. _hideUI was already read by HandleHotkeyPointer above,
            // so the change takes effect on the next frame.
            _hideUI = !_hideUI;
            RenraDex.Game.UI.DebugConsole.Instance.Log(_hideUI ? "UI Hidden (Shift+F6)" : "UI Visible (Shift+F6)");
        }

        // Handle weather panel toggle (Shift+F8)
        if (IsLocalPlayerModerator() &&
            (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift)) &&
            keyState.IsKeyDown(Keys.F8) && !_previousKeyState.IsKeyDown(Keys.F8))
        {
            // The weather panel flag is also forced off for non-moderators at the top of this
            // method and by Escape.
            _showWeatherPanel = !_showWeatherPanel;
            RenraDex.Game.UI.DebugConsole.Instance.Log(_showWeatherPanel ? "Weather Panel ON" : "Weather Panel OFF");
        }

        // Toggle the debug console (moderators only)
        if (IsLocalPlayerModerator() && keyState.IsKeyDown(Keys.OemTilde) && !_previousKeyState.IsKeyDown(Keys.OemTilde))
        {
            // Opening and closing are limited to moderators, while the Update call below runs
            // every frame for everyone.
            RenraDex.Game.UI.DebugConsole.Instance.Toggle();
        }
        RenraDex.Game.UI.DebugConsole.Instance.Update(keyState);

        // Handle shadow panel toggle (Shift+F7)
        if (IsLocalPlayerModerator() &&
            (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift)) &&
            keyState.IsKeyDown(Keys.F7) && !_previousKeyState.IsKeyDown(Keys.F7))
        {
            // One press flips both the shadow panel flag and the effect tester, each from its own
            // current state.
            _showShadowPanel = !_showShadowPanel;
            _effectTesterUI?.Toggle();
            RenraDex.Game.UI.DebugConsole.Instance.Log(_showShadowPanel ? "Shadow Panel ON" : "Shadow Panel OFF");
        }

        // Handle mesh viewer toggle (Shift+F11)
        if (IsLocalPlayerModerator() &&
            (keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift)) &&
            keyState.IsKeyDown(Keys.F11) && !_previousKeyState.IsKeyDown(Keys.F11))
        {
            _showMeshViewer = !_showMeshViewer;
            if (_showMeshViewer)
            {
                // The viewer is initialised each time it is switched on, not when it is switched
                // off.
                InitializeMeshViewer();
            }
            RenraDex.Game.UI.DebugConsole.Instance.Log(_showMeshViewer ? "Mesh Viewer ON" : "Mesh Viewer OFF");
        }

        // Handle effect test (Shift+F9, without Ctrl)
        bool ctrlDown = keyState.IsKeyDown(Keys.LeftControl) || keyState.IsKeyDown(Keys.RightControl);
        shiftDown = keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift);
        if (IsLocalPlayerModerator() && shiftDown && keyState.IsKeyDown(Keys.F9) && !_previousKeyState.IsKeyDown(Keys.F9))
        {
            // Ctrl+Shift+F9 is left out, so this branch only plays the effect when Ctrl is not
            // held.
            if (!ctrlDown)
            {
                if (_effectManager != null && _worldState.LocalPlayer != null)
                {
                    // Plays the named test effect attached to the local player's UID.
                    _effectManager.Play("Test001", _worldState.LocalPlayer.UID);
                    DebugConsole.Instance.Log("INFO", "Playing Test001 effect on player");
                }
            }
        }

        // === BONE BROWSER CONTROLS ===
        if (_boneBrowserMode && _worldState.LocalPlayer != null)
        {
            // Hair Debug Controls (H to toggle)
            if (IsLocalPlayerModerator() && keyState.IsKeyDown(Keys.H) && !_previousKeyState.IsKeyDown(Keys.H))
            {
                // This flag is read just below in the same frame. The H press that turns manual
                // mode on therefore also reaches the marker toggle further down, while the press
                // that turns it off does not.
                ManagedCharacter.UseManualHairOffset = !ManagedCharacter.UseManualHairOffset;
                if (ManagedCharacter.UseManualHairOffset)
                {
                    LogFile.Write("[HAIR-DEBUG] Manual hair offset ON");
                    LogFile.Write("[HAIR-DEBUG] Controls: Tab=precision, I/K=Y, J/L=X, U/O=Z, T/G=pitch, F/Y=yaw, N/M=scale, B=body type, R=reset, P=print code");
                    DebugConsole.Instance.Log("Hair Debug ON - Tab=precision, IJKLUO=pos, TG/FY=rot, NM=scale, B=body, R=reset");
                }
                else
                {
                    LogFile.Write("[HAIR-DEBUG] Manual hair offset OFF - Using dynamic offset");
                    DebugConsole.Instance.Log("Hair Debug OFF - Using dynamic offset");
                }
            }

            // Hair Debug Adjustment Controls (only when manual mode enabled)
            if (ManagedCharacter.UseManualHairOffset)
            {
                // needsUpdate collects changes from every adjustment below so the current values
                // are logged once per frame.
                bool needsUpdate = false;

                // Precision mode cycle (Tab)
                if (keyState.IsKeyDown(Keys.Tab) && !_previousKeyState.IsKeyDown(Keys.Tab))
                {
                    // Cycles through three precision modes: 0, 1, 2, then back to 0.
                    ManagedCharacter.HairOffsetPrecisionMode = (ManagedCharacter.HairOffsetPrecisionMode + 1) % 3;
                    var mode = ManagedCharacter.GetPrecisionModeString();
                    LogFile.Write($"[HAIR-DEBUG] Precision mode: {mode}");
                    DebugConsole.Instance.Log($"Hair Precision: {mode}");
                }

                // The step sizes are read after the Tab handling, so a precision change applies to
                // adjustments in the same frame.
                float offsetStep = ManagedCharacter.GetHairOffsetStep();
                float rotStep = ManagedCharacter.GetHairRotationStep();
                float scaleStep = ManagedCharacter.GetHairScaleStep();

                // I/K=Y, J/L=X, U/O=Z
                Vector3 offset = ManagedCharacter.HairManualOffset;
                // Vector3 is a struct, so the copy is changed and then written back to
                // ManagedCharacter.HairManualOffset only when a key was pressed.
                bool offsetChanged = false;

                // Every key acts on the press edge only, so holding a key moves the hair by one
                // step. Opposite keys pressed in the same frame cancel out.
                if (keyState.IsKeyDown(Keys.I) && !_previousKeyState.IsKeyDown(Keys.I)) { offset.Y += offsetStep; offsetChanged = true; }
                if (keyState.IsKeyDown(Keys.K) && !_previousKeyState.IsKeyDown(Keys.K)) { offset.Y -= offsetStep; offsetChanged = true; }
                if (keyState.IsKeyDown(Keys.J) && !_previousKeyState.IsKeyDown(Keys.J)) { offset.X -= offsetStep; offsetChanged = true; }
                if (keyState.IsKeyDown(Keys.L) && !_previousKeyState.IsKeyDown(Keys.L)) { offset.X += offsetStep; offsetChanged = true; }
                if (keyState.IsKeyDown(Keys.U) && !_previousKeyState.IsKeyDown(Keys.U)) { offset.Z -= offsetStep; offsetChanged = true; }
                if (keyState.IsKeyDown(Keys.O) && !_previousKeyState.IsKeyDown(Keys.O)) { offset.Z += offsetStep; offsetChanged = true; }

                if (offsetChanged)
                {
                    ManagedCharacter.HairManualOffset = offset;
                    needsUpdate = true;
                }

                // Rotation adjustments
                Vector3 rotation = ManagedCharacter.HairManualRotation;
                // Same copy-and-write-back pattern as the offset. T/G change X, F/Y change Y, and
                // C/V change Z.
                bool rotChanged = false;

                if (keyState.IsKeyDown(Keys.T) && !_previousKeyState.IsKeyDown(Keys.T)) { rotation.X += rotStep; rotChanged = true; }
                if (keyState.IsKeyDown(Keys.G) && !_previousKeyState.IsKeyDown(Keys.G)) { rotation.X -= rotStep; rotChanged = true; }
                if (keyState.IsKeyDown(Keys.F) && !_previousKeyState.IsKeyDown(Keys.F)) { rotation.Y -= rotStep; rotChanged = true; }
                if (keyState.IsKeyDown(Keys.Y) && !_previousKeyState.IsKeyDown(Keys.Y)) { rotation.Y += rotStep; rotChanged = true; }
                if (keyState.IsKeyDown(Keys.C) && !_previousKeyState.IsKeyDown(Keys.C)) { rotation.Z -= rotStep; rotChanged = true; }
                if (keyState.IsKeyDown(Keys.V) && !_previousKeyState.IsKeyDown(Keys.V)) { rotation.Z += rotStep; rotChanged = true; }

                if (rotChanged)
                {
                    ManagedCharacter.HairManualRotation = rotation;
                    needsUpdate = true;
                }

                // Scale adjustments
                float scale = ManagedCharacter.HairManualScale;
                bool scaleChanged = false;

                // Scale stays within 0.1 to 3.0. For example, 0.15 with a step of 0.1 becomes 0.1
                // rather than 0.05.
                if (keyState.IsKeyDown(Keys.N) && !_previousKeyState.IsKeyDown(Keys.N)) { scale = Math.Max(0.1f, scale - scaleStep); scaleChanged = true; }
                if (keyState.IsKeyDown(Keys.M) && !_previousKeyState.IsKeyDown(Keys.M)) { scale = Math.Min(3.0f, scale + scaleStep); scaleChanged = true; }

                if (scaleChanged)
                {
                    ManagedCharacter.HairManualScale = scale;
                    needsUpdate = true;
                }

                // Reset
                if (keyState.IsKeyDown(Keys.R) && !_previousKeyState.IsKeyDown(Keys.R))
                {
                    // Reset restores zero offset and rotation, scale 1.0, body type −1 and body
                    // type index 0. The character's own body type is then restored below.
                    ManagedCharacter.HairManualOffset = Vector3.Zero;
                    ManagedCharacter.HairManualRotation = Vector3.Zero;
                    ManagedCharacter.HairManualScale = 1.0f;
                    ManagedCharacter.HairDebugBodyType = -1;
                    ManagedCharacter.HairDebugBodyTypeIndex = 0;
                    // Reset character debug body type to use game's body type
                    if (_worldState.LocalPlayer != null)
                    {
                        var character = _characterModelManager?.GetOrCreateCharacter(_worldState.LocalPlayer);
                        character?.ResetDebugBodyType();
                    }
                    LogFile.Write("[HAIR-DEBUG] All hair values reset to defaults");
                    DebugConsole.Instance.Log("Hair values reset to defaults");
                    needsUpdate = true;
                }

                // Body Type Toggle (B key)
                if (keyState.IsKeyDown(Keys.B) && !_previousKeyState.IsKeyDown(Keys.B))
                {
                    // The index wraps over DebugBodyTypes. With four entries, index 3 goes to 0.
                    // DebugBodyTypeNames is read at the same index, so both arrays need the same
                    // length.
                    ManagedCharacter.HairDebugBodyTypeIndex = (ManagedCharacter.HairDebugBodyTypeIndex + 1) % ManagedCharacter.DebugBodyTypes.Length;
                    int newBodyType = ManagedCharacter.DebugBodyTypes[ManagedCharacter.HairDebugBodyTypeIndex];
                    ManagedCharacter.HairDebugBodyType = newBodyType;

                    // Update character body type for full body+hair debug
                    if (_worldState.LocalPlayer != null)
                    {
                        var character = _characterModelManager?.GetOrCreateCharacter(_worldState.LocalPlayer);
                        character?.SetDebugBodyType(newBodyType);
                    }

                    string bodyName = ManagedCharacter.DebugBodyTypeNames[ManagedCharacter.HairDebugBodyTypeIndex];
                    LogFile.Write($"[HAIR-DEBUG] Body type changed: {bodyName} ({newBodyType}) - reloading body and hair models");
                    DebugConsole.Instance.Log($"Body: {bodyName} ({newBodyType})");
                    needsUpdate = true;
                }

                // Bone/Attachment Info Log (P key)
                if (keyState.IsKeyDown(Keys.P) && !_previousKeyState.IsKeyDown(Keys.P))
                {
                    // Uses 0 as the body type when there is no local player.
                    int bodyType = (int)(_worldState.LocalPlayer?.Body ?? 0);
                    string info = ManagedCharacter.GetHairDebugInfo();
                    LogFile.Write($"[HAIR-DEBUG] Hair attachment info for body type {bodyType}:");
                    LogFile.Write($"[HAIR-DEBUG] {info}");
                    DebugConsole.Instance.Log($"Hair info logged for body {bodyType} - check monoclient.log");
                }

                // Toggle hair debug markers (H key)
                if (keyState.IsKeyDown(Keys.H) && !_previousKeyState.IsKeyDown(Keys.H))
                {
                    // This reuses H. In the frame that turns manual mode on, both flags flip.
                    ManagedCharacter.DrawHairDebugMarkers = !ManagedCharacter.DrawHairDebugMarkers;
                    string markerState = ManagedCharacter.DrawHairDebugMarkers ? "ON" : "OFF";
                    LogFile.Write($"[HAIR-DEBUG] Hair debug markers: {markerState}");
                    DebugConsole.Instance.Log($"Hair markers: {markerState} (Green=head, Red=attach, Yellow=origin)");
                }

                // Log current hair values when changed
                if (needsUpdate)
                {
                    // The full hair state is written to both the log file and the console after
                    // any change.
                    string hairInfo = ManagedCharacter.GetHairDebugInfo();
                    LogFile.Write($"[HAIR-DEBUG] {hairInfo}");
                    DebugConsole.Instance.Log(hairInfo);
                }
            }
        }

        // Handle animation browser input
        if (_animationBrowserMode && _animationFiles.Count > 0)
        {
            // Navigation keys act on the press edge. Whatever happens, the block ends with a
            // return, so while this mode is on nothing below runs.
            bool animChanged = false;

            if (keyState.IsKeyDown(Keys.Left) && !_previousKeyState.IsKeyDown(Keys.Left))
            {
                // Adding the count keeps the index from going negative when stepping back; Up takes
                // the remainder first, as 10 can exceed the count. For example, with 25 files,
                // index 3 with Left gives 2, with Up 18; with 4 files, index 1 with Up gives 3.
                _currentAnimationIndex = (_currentAnimationIndex - 1 + _animationFiles.Count) % _animationFiles.Count;
                animChanged = true;
            }
            if (keyState.IsKeyDown(Keys.Right) && !_previousKeyState.IsKeyDown(Keys.Right))
            {
                // Right wraps forward: with 25 files, index 24 goes to 0.
                _currentAnimationIndex = (_currentAnimationIndex + 1) % _animationFiles.Count;
                animChanged = true;
            }
            if (keyState.IsKeyDown(Keys.Up) && !_previousKeyState.IsKeyDown(Keys.Up))
            {
                _currentAnimationIndex = ((_currentAnimationIndex - 10) % _animationFiles.Count + _animationFiles.Count) % _animationFiles.Count;
                animChanged = true;
            }
            if (keyState.IsKeyDown(Keys.Down) && !_previousKeyState.IsKeyDown(Keys.Down))
            {
                // Down jumps ten files forward, wrapping: with 25 files, index 20 goes to 5.
                _currentAnimationIndex = (_currentAnimationIndex + 10) % _animationFiles.Count;
                animChanged = true;
            }

            if (animChanged)
            {
                // The chosen file is loaded at once, and the position is shown 1-based: index 0 of
                // 25 appears as [1/25].
                _currentAnimationFile = _animationFiles[_currentAnimationIndex];
                LoadBrowserAnimation(_currentAnimationFile);
                LogFile.Write($"[ANIM-BROWSER] [{_currentAnimationIndex + 1}/{_animationFiles.Count}] {_currentAnimationFile}");
                DebugConsole.Instance.Log($"[{_currentAnimationIndex + 1}/{_animationFiles.Count}] {_currentAnimationFile}");
            }

            // Skip normal input when in animation browser mode
            return;
        }

        RenraDex.Core.Models.Entities.ConquerAngle? newDirection = null;
        // No direction is computed while typing, while vending or without a local player. In those
        // cases the buffered direction below is left unchanged.
        if (_worldState.LocalPlayer != null && !uiBlocking && !_isVending)
        {
            newDirection = null;

            // Arrow keys and WASD are read together, so either set drives the player.
            bool dUp = keyState.IsKeyDown(Keys.Up) || keyState.IsKeyDown(Keys.W);
            bool dDown = keyState.IsKeyDown(Keys.Down) || keyState.IsKeyDown(Keys.S);
            bool dLeft = keyState.IsKeyDown(Keys.Left) || keyState.IsKeyDown(Keys.A);
            bool dRight = keyState.IsKeyDown(Keys.Right) || keyState.IsKeyDown(Keys.D);

            // Two keys held together give a cardinal direction and a single key gives a diagonal.
            // Checks go in order and the first match wins: Up+Left+Right gives West, and Up+Down
            // gives NorthWest because dUp is tested first. Q, E, Z and C only count when no arrow
            // or WASD key is held.
            if (dUp && dLeft)
                newDirection = RenraDex.Core.Models.Entities.ConquerAngle.West;
            else if (dUp && dRight)
                newDirection = RenraDex.Core.Models.Entities.ConquerAngle.North;
            else if (dDown && dLeft)
                newDirection = RenraDex.Core.Models.Entities.ConquerAngle.South;
            else if (dDown && dRight)
                newDirection = RenraDex.Core.Models.Entities.ConquerAngle.East;
            else if (dUp)
                newDirection = RenraDex.Core.Models.Entities.ConquerAngle.NorthWest;
            else if (dDown)
                newDirection = RenraDex.Core.Models.Entities.ConquerAngle.SouthEast;
            else if (dLeft)
                newDirection = RenraDex.Core.Models.Entities.ConquerAngle.SouthWest;
            else if (dRight)
                newDirection = RenraDex.Core.Models.Entities.ConquerAngle.NorthEast;
            else if (keyState.IsKeyDown(Keys.Q))
                newDirection = RenraDex.Core.Models.Entities.ConquerAngle.NorthWest;
            else if (keyState.IsKeyDown(Keys.E))
                newDirection = RenraDex.Core.Models.Entities.ConquerAngle.NorthEast;
            else if (keyState.IsKeyDown(Keys.Z))
                newDirection = RenraDex.Core.Models.Entities.ConquerAngle.SouthWest;
            else if (keyState.IsKeyDown(Keys.C))
                newDirection = RenraDex.Core.Models.Entities.ConquerAngle.SouthEast;

            // With no movement controller, steps are taken as running.
            bool isRunning = _movementController?.IsRunning ?? true;

            if (newDirection.HasValue)
            {
                // The run state is captured alongside the direction, so the step sent below uses
                // the state from when the key was last read.
                _bufferedWasdDirection = newDirection;
                _bufferedWasdRunning = isRunning;
            }
            else
            {
                // Releasing all direction keys clears the buffer, so no further steps are sent.
                _bufferedWasdDirection = null;
            }

            // A keyboard step cancels auto-attack and any pending vendor start before moving, so
            // walking away always stops those.
            if (MovementController.IsStepReady(_moveCooldown) && _bufferedWasdDirection.HasValue)
            {
                _pendingVendorStart = false;
                _combatManager.SetAutoAttack(false);
                var walkDir = FindWalkableDirection(
                    _bufferedWasdDirection.Value,
                    _worldState.LocalPlayer.X,
                    _worldState.LocalPlayer.Y);

                // When FindWalkableDirection yields nothing, no step is sent and the cooldown is
                // left alone, so the next frame tries again.
                if (walkDir.HasValue)
                {
                    SendMovement(walkDir.Value, _bufferedWasdRunning);
                    // The interval is added to the current cooldown rather than replacing it, and
                    // the result is floored at 0. A cooldown of −0.02 with an interval of 0.3
                    // becomes 0.28, so any overshoot carries into the next step.
                    _moveCooldown = Math.Max(0.0, _moveCooldown + (_movementController?.GetConfiguredStepInterval(
                        _bufferedWasdRunning,
                        false,
                        walkDir.Value) ?? MovementController.GetStepInterval(_bufferedWasdRunning, false)));
                }
            }
        }

        // Combat and Interaction - block when hovering a UI panel
        bool leftPressed = mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released;
        // leftPressed is the press edge. heldMove lets a held button repeat click-to-move once the
        // step cooldown has run out.
        bool leftHeld = mouseState.LeftButton == ButtonState.Pressed;
        bool heldMove = leftHeld && _moveCooldown <= 0;
        bool ctrlHeld = keyState.IsKeyDown(Keys.LeftControl) || keyState.IsKeyDown(Keys.RightControl);
        bool shiftHeld = keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift);

        // Handle floor loot presentation hotkeys: E lifts inspect bubbles,
        // F stays as the compatibility middle-click gesture.
        if (RenraDex.Game.Rendering.FloorLootPresentation.InspectHeld(keyState, floorLootInputAvailable) && !combinedUIState &&
            mouseState.MiddleButton == ButtonState.Pressed &&
            _previousMouseState.MiddleButton == ButtonState.Released)
        {
            // Needs the inspect key state from FloorLootPresentation plus a middle-button press
            // edge, with no UI under the pointer.
            ToggleFloorLootHighlight(mouseState.X, mouseState.Y);
        }

        // Handle click on floor loot labels and items (only if not over UI)
        if (leftPressed && !combinedUIState && !_suppressClickToMoveUntilRelease && !_dialogSystem.IsVisible)
        {
            // combinedUIState joins the layout capture, the long hover list, the bottom HUD and
            // the hotkey slots. With Ctrl held, only the loot labels are skipped; NPCs, SobNpcs
            // and floor items below can still be clicked, and otherwise the press goes on to the
            // jump branch.
            if (!ctrlHeld)
            {
                // Loot labels are checked first, so a label drawn over an NPC picks up the item
                // rather than talking to the NPC.
                var floorLoot = GetFloorLootLabelAt(mouseState.X, mouseState.Y);
                if (floorLoot != null)
                {
                    StartFloorItemPickup(floorLoot);
                    _suppressClickToMoveUntilRelease = true;
                    return;
                }
            }

            // Check for NPC click (only if not clicking on a floor item)
            var npc = GetNpcAtScreenPosition(mouseState.X, mouseState.Y);
            if (npc != null)
            {
                // Check if this is a shop flag NPC
                if (npc.IsShopFlag)
                {
                    // Shop flags are handled before the shopkeeper and general NPC checks.
                    OnShopFlagClicked(npc);
                    _suppressClickToMoveUntilRelease = true;
                    return;
                }

                // Check if this NPC is a shopkeeper
                if (npc.NpcType == NpcType.Shopkeeper)
                {
                    // The shop is looked up by the NPC's UID. If none is found, the click falls
                    // through to the checks below and ends as a plain NPC interaction.
                    var shop = RenraDex.Core.Models.Items.ShopDataLoader.GetShop(npc.UID);
                    if (shop != null && _shopWindow != null)
                    {
                        _shopWindow.Open(shop, npc.UID, npc.Mesh, npc.Name ?? "Shopkeeper");
                        // The windows get fixed positions. On a 1280×720 viewport the shop sits at
                        // (10, 97) and the inventory at (930, 122); each y is centred from the
                        // window height using integer division.
                        int screenW = viewport.Width;
                        int screenH = viewport.Height;
                        _shopWindow.Position = new Vector2(10, (screenH - 525) / 2);
                        if (_inventoryWindow != null)
                        {
                            _inventoryWindow.IsVisible = true;
                            _inventoryWindow.Position = new Vector2(screenW - 276 - 74, (screenH - 476) / 2);
                        }
                        DebugConsole.Instance.Log($"Opened shop for NPC: {npc.Name} (UID={npc.UID}, ShopID={npc.UID})");
                        TriggerShopFlavor(
                            npc.UID,
                            npc.Mesh,
                            npc.Name ?? "Shopkeeper",
                            ShopFlavorService.ShopArchetype.Shopkeeper,
                            shop);
                        _suppressClickToMoveUntilRelease = true;
                        return;
                    }
                }

                // Check if this NPC is the Beautician (FacePicker mode)
                if (npc.Mesh == 250 && _facePickerWindow != null &&
                    _playerFaceAtlas != null && _playerFaceAtlas.IsLoaded)
                {
                    // All of the window, a loaded face atlas and a local player are required.
                    // Otherwise the click falls through to the regular interaction below.
                    var localPlayer = _worldState.LocalPlayer;
                    if (localPlayer != null)
                    {
                        _facePickerWindow.Open(
                            localPlayer.Face,
                            localPlayer.Body,
                            localPlayer.UID);
                        TriggerShopFlavor(
                            npc.UID,
                            npc.Mesh,
                            npc.Name ?? "Beautician",
                            ShopFlavorService.ShopArchetype.Beautician,
                            null);
                        _suppressClickToMoveUntilRelease = true;
                        return;
                    }
                }

                // Regular NPC interaction - send MsgAction to interact
                _currentNpcUID = npc.UID;
                // These fields are what Ctrl+Shift+F5 uses to open the animation browser for the
                // last clicked NPC.
                _currentNpcMesh = npc.Mesh;
                SendNpcInteraction(npc.UID, npc.Mesh);
                DebugConsole.Instance.Log($"Interacting with NPC: {npc.Name} (UID={npc.UID}) at ({npc.X}, {npc.Y})");
                _suppressClickToMoveUntilRelease = true;
                return;
            }

            // Then check for SobNpc click (Hawk, etc.)
            var sobNpc = GetSobNpcAtScreenPosition(mouseState.X, mouseState.Y);
            if (sobNpc != null)
            {
                // Vendor booth NPCs receive no world-menu; they open the browse or setup window.
                if (sobNpc.IsVendor)
                {
                    // A click on your own booth while vending opens the setup window. A click on
                    // your own booth while not vending opens nothing, but the click is still
                    // consumed.
                    if (sobNpc.UID == _vendorNpcUID && _isVending)
                        _vendorSetupWindow?.Open();
                    else if (sobNpc.UID != _vendorNpcUID)
                    {
                        _vendorBrowseWindow?.Open(sobNpc.UID, sobNpc.Name ?? "");
                        // The browse window opens before the booth list is requested, so the reply
                        // has a window to fill.
                        _networkManager.SendRaw(MsgItemUsage.CreateShowVendingList(sobNpc.UID));
                        DebugConsole.Instance.Log($"Browsing vendor booth: {sobNpc.Name} (UID={sobNpc.UID})");
                    }

                    _suppressClickToMoveUntilRelease = true;
                    return;
                }

                // SobNpcs that are not vendor booths take the same interaction path as regular
                // NPCs and update the same remembered UID and mesh.
                _currentNpcUID = sobNpc.UID;
                _currentNpcMesh = sobNpc.Mesh;
                SendNpcInteraction(sobNpc.UID, sobNpc.Mesh);
                DebugConsole.Instance.Log($"Interacting with SobNpc: {sobNpc.Name} (UID={sobNpc.UID}) at ({sobNpc.X}, {sobNpc.Y})");
                _suppressClickToMoveUntilRelease = true;
                return;
            }

            // Last fallback: map objects/current floor item rows near the click.
            var (eMouseX, eMouseY) = _mapRenderer?.ScreenToEntity(new Vector2(mouseState.X, mouseState.Y)) ?? (X: (int)System.Math.Round(_camera.ScreenToWorld(new Vector2(mouseState.X, mouseState.Y)).X), Y: (int)System.Math.Round(_camera.ScreenToWorld(new Vector2(mouseState.X, mouseState.Y)).Y));
            var floorItem = GetFloorItemAtScreenPosition(mouseState.X, mouseState.Y, eMouseX, eMouseY, false);
            if (floorItem != null)
            {
                // Floor items come last, so an NPC or SobNpc standing on an item takes the click
                // first.
                StartFloorItemPickup(floorItem);
                _suppressClickToMoveUntilRelease = true;
                return;
            }
        }

        // Handle Ctrl+Click for jumping (respects terrain - can't jump over walls/cliffs)
        if (ctrlHeld && leftPressed && _worldState.LocalPlayer != null && _movementController != null && !combinedUIState && !_suppressClickToMoveUntilRelease && !_isVending)
        {
            // Ctrl+click is checked before the Shift and plain-click branches, so Ctrl+Shift+click
            // jumps.
            _combatManager.SetAutoAttack(false);

            // Cancel any ongoing jump path
            if (_isExecutingJumpPath)
            {
                // A new jump drops any queued jump path and any move that was waiting for a jump
                // to end.
                _isExecutingJumpPath = false;
                _jumpPathQueue.Clear();
            }

            _queuedMoveTarget = null;

            // Convert screen position to world tile
            var (jumpTargetX, jumpTargetY) = _mapRenderer?.ScreenToEntity(new Vector2(mouseState.X, mouseState.Y)) ?? (X: (int)System.Math.Round(_camera.ScreenToWorld(new Vector2(mouseState.X, mouseState.Y)).X), Y: (int)System.Math.Round(_camera.ScreenToWorld(new Vector2(mouseState.X, mouseState.Y)).Y));

            // Try to jump to clicked position (validates tile is walkable)
            // No monster filtering - allow jumping anywhere including onto monsters
            float dx = jumpTargetX - _worldState.LocalPlayer.X;
            float dy = jumpTargetY - _worldState.LocalPlayer.Y;
            float tileDist = System.MathF.Sqrt(dx * dx + dy * dy);
            // Distance is scaled between 1 and 20 tiles. A 10-tile jump gives (10−1)/19 ≈ 0.474,
            // so its duration is JumpMinDuration + 0.237. Jumps of 1 tile or less add 0, and jumps
            // of 20 tiles or more add 0.5.
            float normDist = System.Math.Clamp((tileDist - 1f) / 19f, 0f, 1f);
            float jumpDuration = JumpMinDuration + (normDist * 0.5f);
            // JumpTo decides whether the jump happens; a false result only logs here.
            if (_movementController.JumpTo(
                (int)_worldState.LocalPlayer.X,
                (int)_worldState.LocalPlayer.Y,
                jumpTargetX,
                jumpTargetY,
                _worldState.LocalPlayer.UID,
                jumpDuration))
            {
                DebugConsole.Instance.Log($"Jumping to ({jumpTargetX}, {jumpTargetY})");
            }
            else
            {
                DebugConsole.Instance.Log($"Cannot jump to ({jumpTargetX}, {jumpTargetY}) - no valid target or on cooldown");
            }
        }
        // Shift+Click: set chat target on a nearby player, otherwise turn locally to face the clicked tile
        else if (shiftHeld && (leftPressed || heldMove) && _worldState.LocalPlayer != null && _movementController != null && !combinedUIState && !_suppressClickToMoveUntilRelease && !ctrlHeld && !_isVending)
        {
            // Shift+click does not need _civilianMenuConsumedClick to be clear. A held Shift with
            // the button down keeps turning the player as the pointer moves once the step cooldown
            // allows it.
            var (clickedTileX, clickedTileY) = _mapRenderer?.ScreenToEntity(new Vector2(mouseState.X, mouseState.Y))
                ?? ((int)System.Math.Round(_camera.ScreenToWorld(new Vector2(mouseState.X, mouseState.Y)).X),
                    (int)System.Math.Round(_camera.ScreenToWorld(new Vector2(mouseState.X, mouseState.Y)).Y));

            if (leftPressed)
            {
                // Picks the first living, non-monster player other than yourself within one tile
                // in both axes of the clicked tile, which is a 3×3 square.
                var chatTargetPlayer = _worldState.Players.FirstOrDefault(p =>
                    p.UID != _worldState.LocalPlayer.UID &&
                    !p.IsDead && !p.IsMonster &&
                    System.Math.Abs(p.X - clickedTileX) <= 1 &&
                    System.Math.Abs(p.Y - clickedTileY) <= 1);

                if (chatTargetPlayer != null)
                {
                    _bottomHud.ChatTarget = chatTargetPlayer.Name;
                    DebugConsole.Instance.Log($"Chat target set to: {chatTargetPlayer.Name}");
                    _suppressClickToMoveUntilRelease = true;
                    return;
                }
            }

            // Only the local facing changes; no packet is sent here. Clicking your own tile leaves
            // the direction unchanged.
            if (clickedTileX != _worldState.LocalPlayer.X || clickedTileY != _worldState.LocalPlayer.Y)
            {
                _worldState.LocalPlayer.Direction = MovementController.GetDirectionTo(
                    (int)_worldState.LocalPlayer.X, (int)_worldState.LocalPlayer.Y,
                    (int)clickedTileX, (int)clickedTileY);
            }
        }
        // Click or hold: attack the entity under the cursor, or walk to the clicked tile
        else if ((leftPressed || heldMove) && _worldState.LocalPlayer != null && _movementController != null && !combinedUIState && !_suppressClickToMoveUntilRelease && !ctrlHeld && !_civilianMenuConsumedClick && !_isVending)
        {
            // Cancel any ongoing jump path
            if (_isExecutingJumpPath)
            {
                // A plain click or hold cancels any jump path before choosing between attack and
                // walk.
                _isExecutingJumpPath = false;
                _jumpPathQueue.Clear();
            }

            // Convert screen position to world tile
            var (clickTargetX, clickTargetY) = _mapRenderer?.ScreenToEntity(new Vector2(mouseState.X, mouseState.Y)) ?? (X: (int)System.Math.Round(_camera.ScreenToWorld(new Vector2(mouseState.X, mouseState.Y)).X), Y: (int)System.Math.Round(_camera.ScreenToWorld(new Vector2(mouseState.X, mouseState.Y)).Y));

            // Check for enemy at clicked position (with sub-tile detection)
            var combatTarget = GetCombatTargetAtScreenPosition(mouseState.X, mouseState.Y, clickTargetX, clickTargetY, false);

            // Trade select mode: check if clicked on a player
            if (_tradeSelectMode && combatTarget != null && !combatTarget.IsMonster)
            {
                // In trade select mode, clicking another player sends the request and leaves the
                // mode. A click on a monster falls through to normal combat.
                _tradeSelectMode = false;
                _tradePartnerUID = combatTarget.UID;
                _networkManager.SendRaw(MsgTrade.CreateTradeRequest(combatTarget.UID));
                _screenNotification?.Show("Trade request sent to " + combatTarget.Name);
                DebugConsole.Instance.Log($"Trade: Request sent to {combatTarget.Name} (UID={combatTarget.UID})");
                _suppressClickToMoveUntilRelease = true;
                return;
            }
            // Block attacking non-monster players in Capture mode (protected)
            if (combatTarget != null && _worldState.LocalPlayer.PKMode == PKMode.Capture && !combatTarget.IsAttackableInCaptureMode)
            {
                LogFile.Write($"[Combat] Cannot attack {combatTarget.Name} in Capture mode (protected)");
                DebugConsole.Instance.Log($"Cannot attack {combatTarget.Name} - protected in Capture mode");
                // Clearing the target sends a click on a protected player into the walk branch, so
                // the player walks to that tile instead of attacking.
                combatTarget = null;
            }
            if (combatTarget != null)
            {
                // Attacking cancels any floor pickup that was still pending.
                CancelPendingFloorItemPickup();
                // Enemy found - check if in range and attack or walk
                LogFile.Write($"[Combat] ClickOnEntity: targetUID={combatTarget.UID} name={combatTarget.Name} at ({combatTarget.X},{combatTarget.Y}), local=({_worldState.LocalPlayer.X},{_worldState.LocalPlayer.Y}) IsMonster={combatTarget.IsMonster}");
                int distanceX = Math.Abs(_worldState.LocalPlayer.X - combatTarget.X);
                int distanceY = Math.Abs(_worldState.LocalPlayer.Y - combatTarget.Y);
                // A target 3 tiles across and 4 down is at distance 4 and counts as in range when
                // the attack range is at least 4.
                int distance = System.Math.Max(distanceX, distanceY);  // Chebyshev distance (matches server)
                int dynAtkRng = GetAttackRange();
                LogFile.Write($"[Combat] Distance to target: distX={distanceX} distY={distanceY} distance={distance} Range={dynAtkRng} attackCooldown={_attackCooldown}");
                
                if (distance <= dynAtkRng && _attackCooldown <= 0)
                {
                    // In range and can attack - do it!
                    LogFile.Write($"[Combat] In range - attacking immediately");
                    SendAttack(combatTarget.UID);
                    // A click attack sets a fixed one-second cooldown. The Space attack further
                    // down uses GetAttackCooldown instead.
                    _attackCooldown = 1f;  // 1 second between attacks
                    _targetUID = combatTarget.UID;
                    _pendingAttackTargetUid = 0;
                    DebugConsole.Instance.Log($"Attacking {(combatTarget.IsMonster ? "monster" : "player")} {combatTarget.Name} (UID={combatTarget.UID}) - in range");
                    return;
                }
                else if (distance <= dynAtkRng && _attackCooldown > 0)
                {
                    // In range but on cooldown - remember the target and wait; do not walk.
                    _pendingAttackTargetUid = combatTarget.UID;
                    // In range but cooling down, the target is only remembered. The player does
                    // not move.
                    _pendingAttackIsMagic = false;
                    _targetUID = combatTarget.UID;
                    LogFile.Write($"[Combat] In range but on cooldown ({_attackCooldown:F2}s remaining) - waiting to attack");
                    DebugConsole.Instance.Log($"Waiting for cooldown to attack {combatTarget.Name}");
                    return;
                }
                else
                {
                    // Out of range - walk to attack position
                    _pendingAttackTargetUid = combatTarget.UID;
                    _pendingAttackIsMagic = false;  // Tracked but server auto-adds fighting target
                    _targetUID = combatTarget.UID;
                    LogFile.Write($"[Combat] Out of range (distance={distance}) - walking to target");

                    // A successful dash takes the place of walking, and the pending target stays
                    // set.
                    if (TryFatalStrikeDash(combatTarget))
                        return;

                    // Calculate position adjacent to target
                    int targetX = combatTarget.X;
                    int targetY = combatTarget.Y;

                    // Move to an adjacent tile (one step away from target)
                    if (_worldState.LocalPlayer.X < combatTarget.X)
                    {
                        // Each axis steps one tile toward the player, or stays equal when already
                        // aligned. A player at (10,10) and a target at (15,12) give (14,11).
                        targetX = combatTarget.X - 1;  // Move to left of target
                    }
                    else if (_worldState.LocalPlayer.X > combatTarget.X)
                    {
                        targetX = combatTarget.X + 1;  // Move to right of target
                    }

                    if (_worldState.LocalPlayer.Y < combatTarget.Y)
                    {
                        targetY = combatTarget.Y - 1;  // Move to above target
                    }
                    else if (_worldState.LocalPlayer.Y > combatTarget.Y)
                    {
                        targetY = combatTarget.Y + 1;  // Move to below target
                    }

                    LogFile.Write($"[Combat] MoveTo from ({_worldState.LocalPlayer.X},{_worldState.LocalPlayer.Y}) to adjacent ({targetX},{targetY})");
                    // The path avoids occupied tiles and campfires, excluding the local player's
                    // own UID.
                    var occupiedTiles = GetOccupiedTilesWithCampfires(_worldState.LocalPlayer.UID);
                    bool pathFound = _movementController.MoveTo(
                        (int)_worldState.LocalPlayer.X,
                        (int)_worldState.LocalPlayer.Y,
                        targetX,
                        targetY,
                        occupiedTiles);
                    LogFile.Write($"[Combat] MoveTo result: pathFound={pathFound}");

                    if (pathFound)
                    {
                        DebugConsole.Instance.Log($"Walking to attack {combatTarget.Name} (UID={combatTarget.UID}) at ({targetX}, {targetY})");
                        return;
                    }
                    else
                    {
                        // Fallback to direct path to target if adjacent path fails
                        LogFile.Write($"[Combat] Trying direct path to ({combatTarget.X},{combatTarget.Y})");
                        // The fallback aims at the target's own tile with the same occupied-tile
                        // set.
                        pathFound = _movementController.MoveTo(
                            (int)_worldState.LocalPlayer.X,
                            (int)_worldState.LocalPlayer.Y,
                            (int)combatTarget.X,
                            (int)combatTarget.Y,
                            occupiedTiles);
                        LogFile.Write($"[Combat] Direct path result: pathFound={pathFound}");

                        if (pathFound)
                        {
                            DebugConsole.Instance.Log($"Walking to attack {combatTarget.Name} (direct path)");
                        }
                        else
                        {
                            DebugConsole.Instance.Log($"No path to {combatTarget.Name}");
                            LogFile.Write($"[Combat] No path found - clearing pending attack");
                            // Only when both paths fail is the pending attack dropped, so nothing
                            // attacks automatically later.
                            _pendingAttackTargetUid = 0;
                        }
                        return;
                    }
                }
            }
            else
            {
                // No enemy at clicked position
                // If still jumping (invalid position re-jump completed), delay walking
                if (_worldState.LocalPlayer.IsJumping)
                {
                    // While a jump is still running, the clicked tile is stored in
                    // _queuedMoveTarget instead of starting a path.
                    _queuedMoveTarget = (clickTargetX, clickTargetY);
                    DebugConsole.Instance.Log($"Queued move to ({clickTargetX}, {clickTargetY}) after jump");
                }
                else
                {
                    // A walk click cancels auto-attack and any pending vendor start, like the
                    // keyboard step.
                    _combatManager.SetAutoAttack(false);
                    _pendingVendorStart = false;
                    var occupiedTiles2 = GetOccupiedTilesWithCampfires(_worldState.LocalPlayer.UID);
                    if (_movementController.MoveTo((int)_worldState.LocalPlayer.X, (int)_worldState.LocalPlayer.Y, clickTargetX, clickTargetY, occupiedTiles2))
                    {
                        DebugConsole.Instance.Log($"Moving to ({clickTargetX}, {clickTargetY})");
                    }
                    else
                    {
                        DebugConsole.Instance.Log($"No path to ({clickTargetX}, {clickTargetY})");
                    }
                }
            }
        }

        // Handle I key for inventory
        if (!uiBlocking)
        {
            // Letter hotkeys only run when no text field is taking keys. The same block gates K,
            // the slot hotkeys, sit, and the browser shortcuts.
            if (keyState.IsKeyDown(Keys.I) && !_previousKeyState.IsKeyDown(Keys.I))
            {
                if (_inventoryWindow != null)
                {
                    _inventoryWindow.Toggle();
                    if (_inventoryWindow.IsVisible)
                    {
                        // The window is placed top-right each time it opens, not when it closes.
                        _inventoryWindow.PositionTopRight(viewport.Width, viewport.Height);
                    }
                    DebugConsole.Instance.Log($"Inventory: {(_inventoryWindow.IsVisible ? "Open" : "Closed")}");
                }
            }

            // Handle K key for skill box
            if (keyState.IsKeyDown(Keys.K) && !_previousKeyState.IsKeyDown(Keys.K))
            {
                _skillBox.Toggle();
                if (_skillBox.IsVisible)
                {
                    // The skill box is centred each time it opens.
                    _skillBox.CenterOnScreen(viewport.Width, viewport.Height);
                }
                DebugConsole.Instance.Log($"Skill box: {(_skillBox.IsVisible ? "Open" : "Closed")}");
            }

            // Skill box slot hotkeys (bound to actual skills)
            HandleHotkeyActivation(keyState);

            // Ctrl+X = sit/stand toggle
            bool ctrlHeldHud = keyState.IsKeyDown(Keys.LeftControl) || keyState.IsKeyDown(Keys.RightControl);
            if (ctrlHeldHud && keyState.IsKeyDown(Keys.X) && !_previousKeyState.IsKeyDown(Keys.X) && _worldState.LocalPlayer != null && !_worldState.LocalPlayer.IsDead)
            {
                // The local sitting flag is flipped first, and the packet carries the new value.
                _worldState.LocalPlayer.IsSitting = !_worldState.LocalPlayer.IsSitting;
                var stanceData = MsgAction.CreateChangeStance(_worldState.LocalPlayer.UID, _worldState.LocalPlayer.IsSitting);
                _networkManager.SendRaw(stanceData);
                DebugConsole.Instance.Log($"Sit: {(_worldState.LocalPlayer.IsSitting ? "Sitting down" : "Standing up")}");
            }

            // Weapon browser hotkey: Ctrl+M
            bool weaponBrowserModifierHeld = keyState.IsKeyDown(Keys.LeftControl) || keyState.IsKeyDown(Keys.RightControl);
            // Ctrl+M and Ctrl+B toggle their browsers for any player.
            if (weaponBrowserModifierHeld && keyState.IsKeyDown(Keys.M) && !_previousKeyState.IsKeyDown(Keys.M))
            {
                _weaponBrowserWindow?.Toggle();
            }

            // Appearance browser hotkey: Ctrl+B
            bool appearanceModifierHeld = keyState.IsKeyDown(Keys.LeftControl) || keyState.IsKeyDown(Keys.RightControl);
            if (appearanceModifierHeld && keyState.IsKeyDown(Keys.B) && !_previousKeyState.IsKeyDown(Keys.B))
            {
                _appearanceBrowserWindow?.Toggle();
            }
        }

        // Right-click detection - with null check to prevent crash during map loading
        var rightClickInput = mouseState.RightButton == ButtonState.Pressed &&
                              _previousMouseState.RightButton == ButtonState.Released;

        // Right-click to use selected skill (only when skill selected - NOT for movement)
        if (rightClickInput && _worldState.LocalPlayer != null && !combinedUIState)
        {
            // The right-click target uses the same screen-to-tile conversion as left clicks.
            var (targetX, targetY) = _mapRenderer?.ScreenToEntity(new Vector2(mouseState.X, mouseState.Y)) ?? (X: (int)System.Math.Round(_camera.ScreenToWorld(new Vector2(mouseState.X, mouseState.Y)).X), Y: (int)System.Math.Round(_camera.ScreenToWorld(new Vector2(mouseState.X, mouseState.Y)).Y));

            // Shift+right-click opens the context menu of a nearby civilian
            bool targetingCivilian = keyState.IsKeyDown(Keys.LeftShift) || keyState.IsKeyDown(Keys.RightShift);

            // Civilians are only searched with Shift held, within one tile on each axis of the
            // clicked tile.
            var clickedCivilian = targetingCivilian
                ? _worldState.Players.FirstOrDefault(p => p.IsCivilian && !p.IsDead &&
                    System.Math.Abs(p.X - targetX) <= 1 &&
                    System.Math.Abs(p.Y - targetY) <= 1)
                : null;

            if (clickedCivilian != null)
            {
                // A companion opens the companion menu when that menu exists. Otherwise it gets
                // the civilian menu, like any other civilian.
                if (clickedCivilian.IsCompanion && _companionContextMenu != null)
                {
                    _companionContextMenu.Show(clickedCivilian, (uint)_worldState.LocalPlayer.UID, mouseState.X, mouseState.Y, viewport.Width, viewport.Height);
                    DebugConsole.Instance.Log($"Opened companion menu for: {clickedCivilian.Name}");
                }
                else if (_civilianContextMenu != null)
                {
                    _civilianContextMenu.Show(clickedCivilian, (uint)_worldState.LocalPlayer.UID, mouseState.X, mouseState.Y, viewport.Width, viewport.Height);
                    DebugConsole.Instance.Log($"Opened context menu for civilian: {clickedCivilian.Name}");
                }
            }
            else if (_skillManager.SelectedSpell != null && !targetingCivilian)
            {
                var targetPlayer = GetCombatTargetAtScreenPosition(mouseState.X, mouseState.Y, targetX, targetY, true);

                if (targetPlayer != null)
                {
                    // The skill is aimed at the target's UID and its current tile.
                    UseSkillOnTarget(targetPlayer.UID, targetPlayer.X, targetPlayer.Y);
                    DebugConsole.Instance.Log($"Using skill {_skillManager.SelectedSpell.Data.Name} on {targetPlayer.Name}");
                }
                else
                {
                    // With no target under the pointer, UID 0 is sent with the clicked tile as a
                    // ground target.
                    UseSkillOnTarget(0, targetX, targetY);
                    DebugConsole.Instance.Log($"Using skill {_skillManager.SelectedSpell.Data.Name} at ({targetX}, {targetY})");
                }
            }
            else
            {
                // This branch is also reached by Shift+right-click with no civilian nearby, even
                // when a spell is selected, because the skill branch requires Shift to be up.
                DebugConsole.Instance.Log($"No skill selected. Press K to open skill window.");
            }
        }


        // Handle Space key for attack (when nothing else handled it)
        if (!uiBlocking && keyState.IsKeyDown(Keys.Space) && !_previousKeyState.IsKeyDown(Keys.Space) && _attackCooldown <= 0 && _worldState.LocalPlayer != null)
        {
            // Space needs the press edge, no text field with focus, an expired attack cooldown and
            // a local player.
            bool isCaptureMode = _worldState.LocalPlayer.PKMode == PKMode.Capture;
            Player? nearestMonster = null;
            int nearestDistance = int.MaxValue;

            foreach (var player in _worldState.Players)
            {
                // Every living entity in _worldState.Players other than the local player is a
                // candidate. In Capture mode, only those attackable in that mode remain.
                if (player.UID != _worldState.LocalPlayer.UID && !player.IsDead)
                {
                    // Block non-monster players in Capture mode from being attacked
                    if (isCaptureMode && !player.IsAttackableInCaptureMode)
                        continue;

                    // Pick the nearest target by tile (Manhattan) distance
                    int distance = System.Math.Abs(player.X - _worldState.LocalPlayer.X) +
                        System.Math.Abs(player.Y - _worldState.LocalPlayer.Y);

                    // Manhattan distance picks the target, but the range check below uses
                    // Chebyshev distance. An entity 3 across and 4 down counts as 7 here and 4
                    // there.
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearestMonster = player;
                    }
                }
            }

            if (nearestMonster != null)
            {
                // Check if in range before attacking (server validates range)
                int distance = System.Math.Max(
                    System.Math.Abs(_worldState.LocalPlayer.X - nearestMonster.X),
                    System.Math.Abs(_worldState.LocalPlayer.Y - nearestMonster.Y)
                );

                if (distance <= GetAttackRange())
                {
                    SendAttack(nearestMonster.UID);
                    // Unlike a click attack, Space takes its cooldown from GetAttackCooldown.
                    _attackCooldown = GetAttackCooldown();
                    DebugConsole.Instance.Log($"Space attack: {nearestMonster.Name}");
                }
                else
                {
                    // Walk to nearest monster's adjacent position (like click-to-attack)
                    _pendingAttackTargetUid = nearestMonster.UID;
                    // Out of range, the target is remembered and then either dashed to or walked
                    // to.
                    _pendingAttackIsMagic = false;  // Tracked but server auto-adds fighting target
                    _targetUID = nearestMonster.UID;

                    if (TryFatalStrikeDash(nearestMonster))
                    {
                        DebugConsole.Instance.Log($"Space attack: dashing to {nearestMonster.Name}");
                        return;
                    }

                    // Calculate position adjacent to target (1 tile in direction of local player)
                    int walkTargetX = nearestMonster.X;
                    int walkTargetY = nearestMonster.Y;

                    if (_worldState.LocalPlayer.X < nearestMonster.X)
                    {
                        walkTargetX = nearestMonster.X - 1;
                    }
                    else if (_worldState.LocalPlayer.X > nearestMonster.X)
                    {
                        walkTargetX = nearestMonster.X + 1;
                    }

                    if (_worldState.LocalPlayer.Y < nearestMonster.Y)
                    {
                        walkTargetY = nearestMonster.Y - 1;
                    }
                    else if (_worldState.LocalPlayer.Y > nearestMonster.Y)
                    {
                        walkTargetY = nearestMonster.Y + 1;
                    }

                    // This MoveTo call passes no occupied-tile set, unlike the click-to-attack
                    // path.
                    if (_movementController.MoveTo((int)_worldState.LocalPlayer.X, (int)_worldState.LocalPlayer.Y, walkTargetX, walkTargetY))
                    {
                        DebugConsole.Instance.Log($"Space attack: walking to {nearestMonster.Name}");
                    }
                    else
                    {
                        DebugConsole.Instance.Log($"Space attack: no path to {nearestMonster.Name}");
                        // When no path exists, the pending attack is dropped so nothing fires
                        // later.
                        _pendingAttackTargetUid = 0;
                    }
                }
            }
            else
            {
                // Reached when every other entity is dead, filtered out, or absent.
                DebugConsole.Instance.Log($"Space attack: no targets nearby");
            }
        }

    }

}
