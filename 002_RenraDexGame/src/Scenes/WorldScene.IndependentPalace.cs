/*
 * Builds an offline preview of map 61002 with a locally made hero and routes that hero's
 * appearance through the packet handlers, encoding each message and reading it back with
 * PacketReader. CreateIndependentPalaceLocal marks the scene local and queues a teleport.
 * PrepareIndependentPalaceAppearance then declares the appearance once, guarded by its injected
 * flag. Each frame, UpdateIndependentPalaceLocalInput handles Escape and a Home reset, and
 * PrepareUiInput decides whether UI gets that frame's input, cancelling drags and suppressing
 * click-to-move while it does not. UpdateHudInput hides chat while other surfaces own typing, and
 * HandleInput reads live device state into HandleInputSnapshot.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Packets;
using RenraDex.Core.Models;
using RenraDex.Core.Movement;
using RenraDex.Game.Maps;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.ModernAssets;
using RenraDex.Game.UI;
using System.Linq;
using System;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using RenraDex.Core.Modern;
using System.Net.Http;
namespace RenraDex.Game.Scenes;

// ==========================================
// Partial: WorldScene
// ==========================================
public partial class WorldScene : Scene
{
    public static WorldScene CreateIndependentPalaceLocal(Game1 game)
    {
        game.Window.Title = "ForgeConquer - Independent Palace 61002 (Offline)";
        var localState = new WorldState { ServerName = "LOCAL PREVIEW - NO SERVER" };
        localState.SetLocalPlayer(new MsgHeroInfo
        {
            UID = 1900061002,
            Name = "Palace Explorer",
            Mesh = 1003,
            Hair = 310,
            HitPoints = 100,
            Mana = 100,
            Level = 1,
            Class = 10
        });
        localState.SetLocalPlayerPosition(432, 260, 61002);
        // The queued teleport names the same map and cell the state was just given, so teleport
        // handling lands the player where the state already places them.
        var scene = new WorldScene(game, new NetworkManager(localOnly: true), localState, qualarexOffline: false)
        {
            _independentPalaceLocal = true,
            _pendingServerTeleport = (61002, 432, 260)
        };
        return scene;
    }

    private void PrepareIndependentPalaceAppearance()
    {
        // Returns without setting the injected flag while the player registry or the local player
        // is absent, so a later call can still inject.
        if (!_independentPalaceLocal || _independentPalaceAppearanceInjected || _modernPlayers == null)
            return;
        Player local = _worldState.LocalPlayer;
        if (local == null)
            return;
        // SingleOrDefault throws if two catalog bodies share one LegacyBody.
        var body = _modernPlayers.Registry.Bodies.SingleOrDefault(b => b.LegacyBody == local.Body);
        if (body == null)
        {
            // The flag is set before failing so the failure is not reported again on the next
            // call.
            _independentPalaceAppearanceInjected = true;
            FailModernAdmission("The local palace character body is missing from the installed catalog.");
            return;
        }
        Guid ticket = Guid.Parse("61002000-1118-4610-8000-000000000002");
        _modernAppearanceRequested = true;
        // Encoding as the server side and decoding through PacketReader sends the capabilities
        // down the path a received packet takes, with the catalog revision taken from the local
        // registry.
        HandleModernAppearanceCapabilities(new PacketReader(ModernAppearanceProtocol.EncodeCapabilities(
            new ModernAppearanceCapabilities(true, ticket, _modernPlayers.Registry.CatalogRevision), server: true)));
        // The snapshot reuses the same ticket and revision and passes an empty item list, so the
        // body and hair values are the only appearance data it carries.
        var snapshot = new ModernAppearanceSnapshot(
            ticket, local.UID, 1, 1, _modernPlayers.Registry.CatalogRevision,
            local.Body, local.Hair, 0, body.AssetId, body.Revision, body.Profile,
            Array.Empty<ModernAppearanceItem>());
        HandleModernAppearanceSnapshot(new PacketReader(ModernAppearanceProtocol.EncodeSnapshot(snapshot)));
        _independentPalaceAppearanceInjected = true;
        RenraDex.Core.LogFile.Write("[IndependentPalace] Local character declaration accepted; no network connection.");
    }

    private void UpdateIndependentPalaceLocalInput(GameTime time)
    {
        if (!_independentPalaceLocal) return;
        KeyboardState currentKeys = Keyboard.GetState();
        if (Game.IsActive && currentKeys.IsKeyDown(Keys.Escape))
        {
            Game.Exit();
            return;
        }

        // While input is blocked the keys are still recorded, so a Home held during the block does
        // not count as a new press once it ends.
        bool hasControlledPlayer = _worldState.LocalPlayer != null;
        if (!Game.IsActive
            || !MeasuredMapActive
            || _bottomHud.IsChatActive
            || !hasControlledPlayer)
        {
            _independentPalaceKeys = currentKeys;
            return;
        }
        // Edge-triggered: Home must be down now and up in the previous recorded state, so holding
        // it resets once.
        if (currentKeys.IsKeyDown(Keys.Home) && _independentPalaceKeys.IsKeyUp(Keys.Home))
            ResetIndependentPalacePosition();
        _independentPalaceKeys = currentKeys;
    }

    private void ResetIndependentPalacePosition()
    {
        if (!_independentPalaceLocal)
            return;
        Player player = _worldState.LocalPlayer;
        if (player == null)
            return;
        // Paths and queued jumps are cleared first so the movement code does not carry the player
        // back toward a target chosen before the reset.
        _movementController?.ClearPath();
        _movementController?.ClearQueuedJump();
        _jumpPathQueue?.Clear();
        _isExecutingJumpPath = false;
        _worldState.SetLocalPlayerPosition(432, 260, 61002);
        // Setting every start and target coordinate to the new position leaves any interpolation
        // with zero distance.
        player.TargetX = player.StartX = player.JumpStartX = player.JumpTargetX = player.X;
        player.TargetY = player.StartY = player.JumpStartY = player.JumpTargetY = player.Y;
        player.IsMoving = false;
        player.IsJumping = false;
        player.JumpHeightOffset = 0f;
        player.JumpProgress = 0f;
        player.MoveProgress = 0f;
        _mapRenderer?.CenterOnEntity((int)player.X, (int)player.Y);
    }

    /// <summary>
    /// Returns false when the window is inactive or a native window is visible, or when a drag is
    /// cancelled or a cancelled press is still held with no modal dialog open, so that frame's input
    /// is masked. An open modal keeps true so it gets the input; gameplay blocks itself under it.
    /// </summary>
    private bool PrepareUiInput(bool active, KeyboardState keys, MouseState mouse)
    {
        // With the window active and no companion or appearance owner, only the bug report window
        // counts. Otherwise the native UI is treated as visible.
        bool nativeUiVisible = active && !CompanionOrAppearanceOwnsInput ?
            (_bugReportWindow?.IsVisible ?? false) : true;
        // The first visible dialog in this order becomes the modal owner.
        IUiSurface modal = _messageBoxUI?.IsVisible == true ? _messageBoxUI :
            _activeAmountDialog?.IsVisible == true ? _activeAmountDialog :
            _silverChoiceDialog?.IsVisible == true ? _silverChoiceDialog :
            _tradeConfirmDialog?.IsVisible == true ? _tradeConfirmDialog :
            _vendorConfirmDialog?.IsVisible == true ? _vendorConfirmDialog :
            _travelConfirmDialog?.IsVisible == true ? _travelConfirmDialog :
            _voiceChatConsentDialog?.IsVisible == true ? _voiceChatConsentDialog : null;
        bool modalOpen = modal != null;
        // A change of owner lets the pointer refresh below run once, even while a modal stays
        // open.
        bool modalChanged = !ReferenceEquals(_uiInputModalOwner, modal);
        _uiInputModalOwner = modal;
        bool pointerCapturedElsewhere = (_inventoryWindow?.IsDraggingItem ?? false)
            || (_skillBox?.IsDraggingSkill ?? false);
        bool escapePressed = keys.IsKeyDown(Keys.Escape) && _previousKeyState.IsKeyUp(Keys.Escape);
        // GM, Escape or modal blocking applies only while an inventory item or a skill is being
        // dragged.
        bool gmUiBlocksInput = (escapePressed || modalOpen || GmUiOwnsInput)
            && pointerCapturedElsewhere;
        if (escapePressed) _bottomHud?.CancelHotkeyDrag();
        if (GmUiOwnsInput)
        {
            _inventoryWindow?.CancelPointerInput(mouse);
            _skillBox?.CancelPointerInput(mouse);
            _bottomHud?.CancelHotkeyDrag();
        }
        if (nativeUiVisible || modalOpen || gmUiBlocksInput || _cancelledUiPointerAwaitingRelease)
        {
            _inventoryWindow?.CancelPointerInput(mouse);
            _skillBox?.CancelPointerInput(mouse);
            _bottomHud?.CancelHotkeyDrag();
            // A modal that stays open keeps its pointer state. The layout pointer is cleared only
            // without a modal, with native UI, or on a change of owner.
            if (!modalOpen || nativeUiVisible || modalChanged)
                _uiLayout.UpdatePointer(mouse, false);
            _bufferedWasdDirection = null;
            _suppressClickToMoveUntilRelease = true;
            // The previous frame's buttons are counted too, so the flag stays set while either
            // frame shows a button down.
            bool pointerPressed = (mouse.LeftButton == ButtonState.Pressed
                || mouse.RightButton == ButtonState.Pressed)
                || (_previousMouseState.LeftButton == ButtonState.Pressed
                || _previousMouseState.RightButton == ButtonState.Pressed);
            _cancelledUiPointerAwaitingRelease = pointerPressed;
            // Gameplay input is masked, but an open modal without native UI still receives it.
            return modalOpen && !nativeUiVisible;
        }
        return true;
    }

    private void UpdateHudInput(GameTime time, KeyboardState keys, MouseState mouse, bool blocked)
    {
        // Chat is hidden whenever input is blocked or another surface takes typed text.
        _bottomHud.HideChat = blocked || (_bugReportWindow?.IsVisible ?? false)
            || _dialogSystem.IsVisible || (_gmCommandWindow?.AcceptsTextInput ?? false) ||
            CompanionOrAppearanceOwnsInput || WindowHoldsTypedText;
        _bottomHud.Update(time, keys, mouse);
    }

    private void HandleInput(GameTime gameTime) =>
        HandleInputSnapshot(gameTime, Keyboard.GetState(), Mouse.GetState(),
            Game.IsActive, Game.GraphicsDevice.Viewport, Game.GraphicsDevice, FloorLootInputAvailable);
}
