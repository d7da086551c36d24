/*
 * Runs the recovery path for a lost server connection. Each frame UpdateReconnection advances a
 * state machine kept in the _reconnect* fields and _disconnectDetected: it waits a delay, starts
 * an async attempt against the stored server or an alternate one, and polls the task until it
 * completes, so the game loop never blocks. A successful attempt hands its NetworkManager to
 * SwapNetworkManager, which moves the event handlers to it and retires the old connection.
 * Cancelling or giving up goes through CancelReconnection and ReturnToLogin, and
 * DrawReconnectOverlay shows the modal whose OK button the update code hit-tests. The rest of the
 * file handles scene teardown in UnloadContent, window re-clamping, attack animation timers and
 * per-frame loading diagnostics.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Models.Skills;
using RenraDex.Core.Movement;
using RenraDex.Core.Network.Packets;
using RenraDex.Core.Network.Connection;
using RenraDex.Game.Audio;
using RenraDex.Game.Audio.TTS;
using RenraDex.Game.Combat;
using RenraDex.Game.Maps;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.Effects;
using RenraDex.Game.Rendering.ModernAssets;
using RenraDex.Game.Scenes;
using RenraDex.Game.UI;
using RenraDex.Game.MapEditor;
using RenraDex.Game.AI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MsgFloorItem = RenraDex.Core.Network.Packets.MsgFloorItem;
using FontStashSharp;

namespace RenraDex.Game.Scenes
{
    public partial class WorldScene : Scene
    {
         private void UpdateReconnection(float deltaTime)
         {
            // Sampled once per frame and compared with _previousKeyState for edge detection; that
            // field is not updated here.
            var keySt = Keyboard.GetState();

            // Detect disconnect: check if network connection died
            if (_disconnectDetected && !_reconnecting && !_reconnectFailed)
            {
                // A cycle starts only when no attempt is running and none has failed. Without
                // stored credentials there is nothing to log back in with, so the player goes
                // straight to the login scene.
                if (!ReconnectionState.HasCredentials)
                {
                    LogFile.Write("[Reconnect] No stored credentials, returning to login");
                    ReturnToLogin();
                    return;
                }

                _reconnecting = true;
                _reconnectAttempt = 0;
                // The timer starts at the full delay, so even the first attempt waits one
                // ReconnectDelay before it begins.
                _reconnectTimer = ReconnectDelay;
                _reconnectStatusMessage = "Connection lost. Reconnecting...";
                LogFile.Write("[Reconnect] Disconnect detected, starting reconnection");
            }

            if (_reconnecting || _reconnectFailed)
            {
                // ESC works both while retrying and after failure. It triggers only on the frame
                // the key goes down, so holding it fires once.
                if (keySt.IsKeyDown(Keys.Escape) && !_previousKeyState.IsKeyDown(Keys.Escape))
                {
                    LogFile.Write("[Reconnect] Cancelled by user (ESC)");
                    CancelReconnection();
                    ReturnToLogin();
                    return;
                }
            }

            if (_reconnectFailed)
            {
                // In the failed state the only exit is a fresh left click on the OK button; this
                // branch returns every frame, so no further attempts are launched.
                var ms = Mouse.GetState();
                if (ms.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
                {
                    var viewport = Game.GraphicsDevice.Viewport;
                    int btnW = 120, btnH = 36;
                    int boxH = 130;
                    int btnX = viewport.Width / 2 - btnW / 2;
                    // This must match the button geometry in DrawReconnectOverlay. For a 1280x720
                    // viewport, btnX = 640 - 60 = 580 and btnY = 360 - 65 + 130 - 50 = 375, so the
                    // button spans 580..700 by 375..411.
                    int btnY = viewport.Height / 2 - boxH / 2 + boxH - 50;
                    if (ms.X >= btnX && ms.X <= btnX + btnW && ms.Y >= btnY && ms.Y <= btnY + btnH)
                    {
                        ReturnToLogin();
                        return;
                    }
                }
                return;
            }

            if (!_reconnecting) return;

            // A new attempt starts only when no task is in flight; otherwise this frame just polls
            // the running one.
            if (_reconnectTask == null)
            {
                _reconnectTimer -= deltaTime;
                if (_reconnectTimer > 0) return;

                _reconnectAttempt++;
                _reconnectCts = new CancellationTokenSource();

                // Attempts 1..SameServerAttempts reuse the stored server and port. Every later
                // attempt fetches the server list and tries another host.
                if (_reconnectAttempt <= SameServerAttempts)
                {
                    _reconnectStatusMessage = $"Reconnecting... (attempt {_reconnectAttempt}/6)";
                    LogFile.Write($"[Reconnect] Attempt {_reconnectAttempt} — same server");
                    var manager = new ReconnectionManager(
                        ReconnectionState.ServerIp,
                        ReconnectionState.AccountServerPort,
                        ReconnectionState.Username,
                        ReconnectionState.Password);
                    // The task is stored rather than awaited; completion is detected by polling
                    // IsCompleted on later frames.
                    _reconnectTask = manager.AttemptReconnectAsync(ct: _reconnectCts.Token);
                }
                else
                {
                    _reconnectStatusMessage = $"Trying alternate server... (attempt {_reconnectAttempt}/6)";
                    LogFile.Write($"[Reconnect] Attempt {_reconnectAttempt} — fetching alt server list");
                    _reconnectTask = TryAltServerReconnectAsync(_reconnectCts.Token);
                }
            }

            // Result is read only after IsCompleted, so it never blocks the frame. A faulted or
            // cancelled task throws AggregateException, which is caught and leaves result null.
            if (_reconnectTask != null && _reconnectTask.IsCompleted)
            {
                ReconnectionResult result = null;
                try
                {
                    result = _reconnectTask.Result;
                }
                catch (AggregateException ex)
                {
                    LogFile.Error("[Reconnect] Task faulted: " + ex.InnerException?.Message);
                }

                // The task and its token source are released before the outcome is handled, so the
                // next frame can launch a new attempt.
                _reconnectTask = null;
                _reconnectCts?.Dispose();
                _reconnectCts = null;

                // A null result, such as one from a faulted task, falls through to the
                // attempt-count and retry checks.
                if (result != null && result.Success && result.NewNetworkManager != null)
                {
                    LogFile.Write("[Reconnect] Success! Swapping NetworkManager");
                    SwapNetworkManager(result.NewNetworkManager);
                    return;
                }
                else if (result != null && result.IsAuthFailure)
                {
                    LogFile.Error("[Reconnect] Auth failure: " + result.ErrorMessage);
                    _reconnecting = false;
                    _reconnectFailed = true;
                    _reconnectStatusMessage = "Authentication failed: " + result.ErrorMessage;
                    ReconnectionState.Clear();
                    return;
                }
                else if (_reconnectAttempt >= MaxReconnectAttempts)
                {
                    LogFile.Error($"[Reconnect] All attempts exhausted");
                    _reconnecting = false;
                    _reconnectFailed = true;
                    _reconnectStatusMessage = "Reconnection failed. Please try again.";
                    ReconnectionState.Clear();
                    return;
                }
                else
                {
                    // Re-arming the timer makes the next frames count down again before the next
                    // attempt starts.
                    _reconnectTimer = ReconnectDelay;
                    LogFile.Write($"[Reconnect] Attempt {_reconnectAttempt} failed ({result?.ErrorMessage}), retrying in 2s");
                }
            }
        }

        /// <summary>
        /// Never faults: every exception, including cancellation, becomes a failed
        /// ReconnectionResult, so the caller's AggregateException path is not reached through this
        /// method.
        /// </summary>
        private async Task<ReconnectionResult> TryAltServerReconnectAsync(CancellationToken ct)
        {
            try
            {
                // The fetch takes no token, so cancellation is checked only after it returns.
                var alts = await ServerListFetcher.FetchAsync();
                ct.ThrowIfCancellationRequested();

                // Pick the first reachable server in the same region, different IP
                var targetRegion = ReconnectionState.Region;
                // Candidates are taken in list order, not by lowest ping. A negative PingMs
                // excludes an entry, and the server that was just lost is skipped.
                var best = alts
                    .Where(s => s.Region == targetRegion
                        && s.ServerIp != ReconnectionState.ServerIp
                        && s.PingMs >= 0)
                    .FirstOrDefault();

                if (best == null)
                {
                    // No server in same region available — pick any reachable one
                    best = alts.Where(s => s.PingMs >= 0).FirstOrDefault();
                }

                if (best == null)
                {
                    return new ReconnectionResult { Success = false, ErrorMessage = "No reachable servers found" };
                }

                LogFile.Write($"[Reconnect] Trying alt server: {best.Name} ({best.ServerIp})");

                var manager = new ReconnectionManager(
                    best.ServerIp,
                    best.AccountServerPort,
                    ReconnectionState.Username,
                    ReconnectionState.Password);

                // The game port comes from the list entry, not from the account server's reply.
                return await manager.AttemptReconnectAsync(overrideGamePort: best.GameServerPort, ct: ct);
            }
            catch (OperationCanceledException)
            {
                return new ReconnectionResult { Success = false, ErrorMessage = "Cancelled" };
            }
            catch (Exception ex)
            {
                return new ReconnectionResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Only called on the update path once an attempt has succeeded; newManager is already
        /// connected and logged in by ReconnectionManager.
        /// </summary>
        private void SwapNetworkManager(NetworkManager newManager)
        {
            // Appearance session state tied to the old connection is dropped before any packet
            // from the new one can arrive.
            ResetModernAppearanceSession();

            // Unregister from old
            _networkManager.OnPacketReceived -= OnPacketReceived;
            // Handlers are removed before the swap, so late events from the dying connection
            // cannot reach the scene.
            _networkManager.OnDisconnected -= OnDisconnected;
            _networkManager.OnError -= OnError;

            // Hand the in-flight response port (and any responses already queued) to
            // the new connection so the server can finish the ServerTransferred
            // handshake normally. Then take over.
            var oldManager = _networkManager; // capture for disposal
            // This must run before the old manager is disposed further down, or the handed-over
            // port would already be gone.
            oldManager.ContinueSendingThrough(newManager);
            _networkManager = newManager;
            // The scene now treats the next hero data from the server as the state restored after
            // reconnecting.
            _awaitingReconnectHero = true;

            // Register on new
            _networkManager.OnPacketReceived += OnPacketReceived;
            _networkManager.OnDisconnected += OnDisconnected;
            _networkManager.OnError += OnError;

            // Reset reconnection state
            _disconnectDetected = false;
            // _disconnectDetected is cleared as well, so a later disconnect on the new connection
            // starts a fresh cycle.
            _reconnecting = false;
            _reconnectFailed = false;
            _reconnectAttempt = 0;
            _reconnectStatusMessage = "";

            // Dispose failures are swallowed because the swap is already complete and must not be
            // undone by a faulty cleanup.
            try { oldManager.Dispose(); } catch { }
            LogFile.Write("[Reconnect] NetworkManager swapped successfully. Waiting for server state...");
        }

        private void CancelReconnection()
        {
            // Each field is cleared and its old value kept in one step. A second call, such as the
            // one from ReturnToLogin right after an ESC cancel, finds both null and does nothing.
            var abandoned = Interlocked.Exchange(ref _reconnectTask, null);
            var cts = Interlocked.Exchange(ref _reconnectCts, null);
            // The current manager is captured so the retirement task can tell whether an abandoned
            // result is already in use.
            var activeNetwork = _networkManager;
            _reconnecting = false;
            _reconnectFailed = false;
            _disconnectDetected = false; // Reset so fresh reconnection can start
            _reconnectStatusMessage = "";
            try
            {
                // Cancel sits in try so the token source is disposed and the abandoned task
                // retired even if a cancellation callback throws.
                cts?.Cancel();
            }
            finally
            {
                cts?.Dispose();
                if (abandoned != null)
                    _ = RetireAbandonedReconnectionAsync(abandoned, activeNetwork);
            }
        }

        /// <summary>
        /// Waits for an attempt the player abandoned and disposes any NetworkManager it produced,
        /// unless that manager is the one the scene is using. Errors are logged only.
        /// </summary>
        private static async Task RetireAbandonedReconnectionAsync(
            Task<ReconnectionResult> abandonedTask,
            NetworkManager activeNetwork)
        {
            try
            {
                // ConfigureAwait(false) lets the continuation run off the game thread; it touches
                // no scene state, only the result.
                var replacement = (await abandonedTask.ConfigureAwait(false))?.NewNetworkManager;
                if (replacement != null && !ReferenceEquals(replacement, activeNetwork))
                    replacement.Dispose();
            }
            catch (OperationCanceledException)
            {
                // Caller explicitly returned to login; the attempt was retired on purpose.
            }
            catch (Exception ex)
            {
                LogFile.Error("[Reconnect] Retired attempt failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Leaving through here drops the stored credentials, so a later disconnect in a new
        /// session cannot auto-reconnect with them.
        /// </summary>
        private void ReturnToLogin()
        {
            // Local mode has no server-side login and no saved character state.
            // Returning to a "reconnect" screen is meaningless -- just exit.
            if (_networkManager.IsLocalOnly)
            {
                // A local-only session has no login scene to return to, so the game exits instead.
                Game.Exit();
                return;
            }

            // Any attempt still running is cancelled first, so it cannot swap in a connection
            // after the scene has changed.
            CancelReconnection();
            ReconnectionState.Clear();

            // Unregister from network
            _networkManager.OnPacketReceived -= OnPacketReceived;
            _networkManager.OnDisconnected -= OnDisconnected;
            _networkManager.OnError -= OnError;

            // Handlers were removed just above, so the old manager can no longer call into this
            // scene once LoginScene is active.
            Game.SceneManager.ChangeScene(new LoginScene(Game));
        }

        /// <summary>
        /// Draws the modal in its own Begin/End pair, so it must be called outside any open
        /// SpriteBatch.
        /// </summary>
        private void DrawReconnectOverlay(SpriteBatch spriteBatch)
        {
            var viewport = Game.GraphicsDevice.Viewport;
            int screenW = viewport.Width;
            int screenH = viewport.Height;

            // Alpha blending lets the black rectangle with alpha 160 dim the world instead of
            // hiding it.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null, null, null);

            // Dark overlay
            spriteBatch.Draw(Game.Pixel, new Rectangle(0, 0, screenW, screenH), new Color(0, 0, 0, 160));

            // Modal box
            int boxW = 380, boxH = 130;
            // The 380x130 box is centered. Its height must stay equal to boxH in
            // UpdateReconnection's hit test.
            int boxX = screenW / 2 - boxW / 2;
            int boxY = screenH / 2 - boxH / 2;

            // Falls back to a default palette when no theme is loaded.
            var palette = Game.Theme?.Palette ?? new ThemePalette();
            var boxRect = new Rectangle(boxX, boxY, boxW, boxH);
            ProceduralUI.DrawPanel(spriteBatch, Game.Pixel, boxRect, palette);
            var smallFont = Game.FontSystem.GetFont(13f);

            // Title shield (overlaps the panel's top edge).
            var hdrRect = new Rectangle(screenW / 2 - 130, boxY - 16, 260, 32);
            // The header rectangle starts 16 px above the box and is 32 px tall, so its middle
            // sits on the panel's top edge.
            ProceduralUI.DrawCartouche(spriteBatch, Game.Pixel, hdrRect, palette, "CONNECTION LOST", Game.CinzelFontSystem, null, UiIcon.Chat);

            // Status message (centered below title)
            var msgSize = smallFont.MeasureString(_reconnectStatusMessage);
            // Centered by measured width and placed 50 px below the box top, under the title.
            smallFont.DrawText(spriteBatch, _reconnectStatusMessage, new Vector2(screenW / 2 - msgSize.X / 2, boxY + 50), Color.White);

            if (_reconnectFailed)
            {
                // OK button
                int btnW = 120, btnH = 36;
                int btnX = screenW / 2 - btnW / 2;
                // Same formula as the click test: 50 px above the box bottom, centered
                // horizontally.
                int btnY = boxY + boxH - 50;
                spriteBatch.Draw(Game.Pixel, new Rectangle(btnX, btnY, btnW, btnH), new Color(60, 50, 30));
                // The border is four 1-pixel rectangles drawn over the fill: top, bottom, left and
                // right.
                spriteBatch.Draw(Game.Pixel, new Rectangle(btnX, btnY, btnW, 1), new Color(180, 140, 60));
                spriteBatch.Draw(Game.Pixel, new Rectangle(btnX, btnY + btnH - 1, btnW, 1), new Color(180, 140, 60));
                spriteBatch.Draw(Game.Pixel, new Rectangle(btnX, btnY, 1, btnH), new Color(180, 140, 60));
                spriteBatch.Draw(Game.Pixel, new Rectangle(btnX + btnW - 1, btnY, 1, btnH), new Color(180, 140, 60));
                string btnLabel = "OK";
                var btnLabelSize = smallFont.MeasureString(btnLabel);
                // The label is centered inside the button using its measured size.
                smallFont.DrawText(spriteBatch, btnLabel, new Vector2(btnX + btnW / 2 - btnLabelSize.X / 2, btnY + btnH / 2 - btnLabelSize.Y / 2), new Color(255, 220, 120));
            }
            else
            {
                // ESC hint
                string escHint = "Press ESC to cancel";
                var escSize = smallFont.MeasureString(escHint);
                // Shown only while retrying; in the failed state the OK button takes its place.
                smallFont.DrawText(spriteBatch, escHint, new Vector2(screenW / 2 - escSize.X / 2, boxY + boxH - 30), new Color(150, 150, 150));
            }

            spriteBatch.End();
        }

        /// <summary>
        /// Re-constrain floating windows when the resolution changes, so a window
        /// moved at a large resolution doesn't end up off-screen at a smaller one.
        /// </summary>
        public override void OnWindowResize(int width, int height)
        {
            // Each window is null-conditional because any of them may not have been created yet.
            _inventoryWindow?.ConstrainToScreen(width, height);
            _statusWindow?.ConstrainToScreen(width, height);
            _tradeWindow?.ConstrainToScreen(width, height);
            _warehouseWindow?.ConstrainToScreen(width, height);
            _materialBankerWindow?.ConstrainToScreen(width, height);
            _shopWindow?.ConstrainToScreen(width, height);
            _vendorSetupWindow?.ConstrainToScreen(width, height);
            _vendorBrowseWindow?.ConstrainToScreen(width, height);
            _craftingWindow?.ConstrainToScreen(width, height);
            _cookingWindow?.ConstrainToScreen(width, height);
            _composeWindow?.ConstrainToScreen(width, height);
        }

        /// <summary>
        /// Disposes the curtain textures and nulls them, so a repeat call does nothing. Clearing
        /// both flags keeps the curtain from being drawn with disposed textures.
        /// </summary>
        private void ReleaseCurtainTextures()
        {
            _curtainDragonShine?.Dispose();
            _curtainDragon?.Dispose();
            _curtainBarTop?.Dispose();
            _curtainBarBottom?.Dispose();
            _curtainBarShine?.Dispose();
            _curtainDragonShine = null;
            _curtainDragon = null;
            _curtainBarTop = null;
            _curtainBarBottom = null;
            _curtainBarShine = null;
            _curtainActive = false;
            _curtainOpening = false;
        }

        /// <summary>
        /// Tears down everything the scene created. Handlers on the network manager, world state
        /// and controllers are removed so those objects stop calling into the unloaded scene.
        /// </summary>
        public override void UnloadContent()
        {
            _playerStatusIcons.Clear();
            DisposeMeasuredMapPreview();
            _companionFacePortraits.Dispose();
            _dialogSystem?.DisposePreparedVoice();
            _skillBox?.DisposePreparedConfiguration();
            // Background preparation work is cancelled or disposed before the systems it would
            // feed are released.
            CancelInventoryUiPreparation();
            _modelCatalogPreparation?.Dispose();
            _modelCatalogPreparation = null;
            _magicCatalogPreparation?.Dispose();
            _magicCatalogPreparation = null;
            _modernCatalogPreparation?.Dispose();
            _modernCatalogPreparation = null;
            DisposeFallbackTexturePreparation();
            _pendingEffectManager?.Dispose();
            _pendingEffectManager = null;
            _effectManager?.Dispose();
            _effectManager = null;
            _inventoryUiInitialization?.Dispose();
            _inventoryUiInitialization = null;
            // The map setup flag is cleared together with the loader, so no queued setup runs
            // against a disposed loader.
            _preparedMapSetupPending = false;
            _mapLoader?.Dispose();
            _mapLoader = null;
            ResetNpcAssetDiscovery();
            // Localized sounds are stopped before map and companion objects that may own them are
            // torn down.
            SoundManager.Instance.StopAllLocalizedSounds();

            // Dispose the appearance editor before _modernPlayers.
            _appearanceEditor?.Dispose();
            _appearanceEditor = null;

            // _uiLayout is disposed without a null check, so it must always exist when the scene
            // unloads.
            _uiLayout.Dispose();
            _modernPlayers?.Dispose();
            _modernPlayers = null;
            // Runs after _modernPlayers is gone, so no session data refers to a disposed player
            // set.
            ResetModernAppearanceSession();

            ReleaseCurtainTextures();
            ClearLiveQualarexInstances();
            ClearMaleCompanions();
            DisposeFloorMoneyIcons();
            _mapSoundController?.StopAll();

            // Unsubscribe from network events
            _networkManager.OnPacketReceived -= OnPacketReceived;
            _networkManager.OnDisconnected -= OnDisconnected;
            _networkManager.OnError -= OnError;

            // Unsubscribe from world events
            _worldState.OnPlayerSpawned -= OnPlayerSpawned;
            _worldState.OnPlayerDespawned -= OnPlayerDespawned;
            _worldState.OnPlayerMoved -= OnPlayerMoved;

            // Unsubscribe from controller events
            if (_movementController != null)
            {
                _movementController.OnMovementPacket -= OnMovementControllerPacket;
                _movementController.OnJumpPacket -= OnJumpControllerPacket;
                _movementController.OnPathCompleted -= OnPathCompleted;
            }

            // Cleanup Bottom HUD
            if (_bottomHud != null)
            {
                // Handlers are removed before Dispose, so nothing Dispose raises reaches the
                // scene.
                _bottomHud.OnButtonClicked -= OnHudButtonClicked;
                _bottomHud.OnPKModeChanged -= OnPKModeChanged;
                _bottomHud.Dispose();
            }

            // Cleanup Combat System
            if (_combatManager != null)
            {
                // Each combat event is detached under its own null check; all three depend only on
                // _combatManager.
                _combatManager.OnDamageReceived -= OnDamageReceived;
            }

            // Cleanup Spell Animations
            if (_combatManager != null)
            {
                _combatManager.OnSpellAnimation -= OnSpellAnimationReceived;
            }

            // Cleanup Insufficient Mana
            if (_combatManager != null)
            {
                _combatManager.OnInsufficientMana -= OnInsufficientMana;
            }

            // Cleanup SkillBox
            if (_skillBox != null)
            {
                _skillBox.OnSkillUsed -= OnSkillBoxSkillUsed;
            }

            // Cleanup Minimap
            if (_minimap != null)
            {
                _minimap.OnTravelRequested -= OnMinimapTravelRequested;
                _minimap.OnMovementModeChanged -= OnMovementModeChanged;
                _minimap.Dispose();
            }

            _effectTesterUI?.Dispose();
            _effectEditorUI?.Dispose();
            _gmCommandWindow?.Dispose();
            _mapEditorModule?.Dispose();

            // Unsubscribe from zoom events
            if (_mapRenderer != null)
            {
                _mapRenderer.OnZoomBlockedNoScope -= OnZoomBlockedNoScope;
            }

            // Cleanup CivilianChatterSystem
            _civilianChatterSystem?.Dispose();

            // Cleanup ServerTTSService
            _serverTTSService?.Dispose();
            // ShopFlavorService is static, so its state would carry over into the next WorldScene
            // unless it is reset.
            ShopFlavorService.Reset();

            _characterModelManager?.Dispose();
            _simulatedNpcSystem?.Dispose();
            _companionSystem?.Dispose();
            _billboardSpriteBatch?.Dispose();
            _shadowSpriteBatch?.Dispose();
            _dustParticleSystem?.Dispose();
            _teleportEffectSystem?.Dispose();
            _weaponTrailSystem?.Dispose();
            _teleportTransition?.Dispose();
            _weatherSystem?.Dispose();
            _cityIntroEffect?.Dispose();
            _composedCoverSystem?.Dispose();
            _spineAnimationSystem?.Dispose();
            // These ID sets are cleared, not disposed; they hold only identifiers.
            _campfireCoverIds.Clear();
            _campfireNpcIds.Clear();
            _voiceChatManager?.Dispose();
            _postProcessingManager?.Dispose();

            // The base teardown runs last, after every scene-owned resource has been released.
            base.UnloadContent();
        }

        /// <summary>
        /// Advances attack timers for non-local players. The return value of the movement interrupt
        /// is ignored, so the countdown continues in the same frame.
        /// </summary>
        private static void UpdateRemoteAttackAnimation(Player player, float deltaTime)
        {
            player.InterruptAttackForMovement();
            // While a monster is jumping, the jump owns its animation, and both attack timers
            // freeze until it lands.
            var monsterAttackOwnsAnimation =
                player.IsMonster && player.IsJumping;

            if (player.IsAttacking && player.AttackTimer > 0f && !monsterAttackOwnsAnimation)
            {
                player.AttackTimer -= deltaTime;
                if (player.AttackTimer <= 0f)
                {
                    // Queued swings chain into new one-second swings. The animation index cycles
                    // 0, 1, 2, 0: from index 2 with one swing queued, the next swing uses index 0,
                    // the timer resets to 1 and the queue drops to 0.
                    if (player.QueuedAttackSwings > 0)
                    {
                        player.QueuedAttackSwings--;
                        player.AttackTimer = 1f;
                        player.AttackAnimationIndex =
                            (player.AttackAnimationIndex + 1) % 3;
                    }
                    else
                    {
                        // When no swings are queued the attack ends and any spell-cast flag is
                        // cleared with it.
                        player.IsAttacking = false;
                        player.AttackTimer = 0f;
                        player.IsCastingSpell = false;
                    }
                }
            }

            if (player.AttackAnimationLockTimer > 0f && !monsterAttackOwnsAnimation)
            {
                player.AttackAnimationLockTimer -= deltaTime;
                // Clamped to zero, so a large frame delta never leaves a negative lock.
                if (player.AttackAnimationLockTimer <= 0f)
                    player.AttackAnimationLockTimer = 0f;
            }
        }

        /// <summary>
        /// Returns true when the local attack ended this frame, either by a movement interrupt or
        /// by its timer running out. It does not consume queued swings the way the remote version
        /// does.
        /// </summary>
        private static bool UpdateLocalAttackAnimationTimers(Player player, float deltaTime)
        {
            if (player.InterruptAttackForMovement())
                return true;

            // The lock counts down on every call, even when no attack is active, and never goes
            // below zero.
            player.AttackAnimationLockTimer = Math.Max(
                0f,
                player.AttackAnimationLockTimer - deltaTime);

            if (!player.IsAttacking || player.AttackTimer <= 0f)
                return false;

            player.AttackTimer -= deltaTime;
            // Example: AttackTimer 0.05 with a delta of 0.016 leaves 0.034 and returns false; the
            // frame that reaches 0 or less ends the attack and returns true.
            if (player.AttackTimer > 0f)
                return false;

            player.IsAttacking = false;
            player.AttackTimer = 0f;
            player.IsCastingSpell = false;
            return true;
        }

        /// <summary>
        /// Publishes this frame's loading state and readiness counters to FrameDiagnostics.
        /// </summary>
        private void RecordFrameLoadingState()
        {
            // True only when deferred loading, modern asset admission, the curtain and the
            // post-teleport NPC preload have all finished.
            bool curtainBlocksGameplay =
                _deferredLoadingComplete
                && _modernAdmission.Ready
                && !_curtainActive
                && !_waitingForNpcPreloadAfterTeleport;

            // A missing map loader counts as loading, because a null IsMapLoaded is not equal to
            // true.
            bool loading = !curtainBlocksGameplay
                || _mapLoader?.IsMapLoaded != true
                || (_teleportTransition?.IsActive ?? false);

            FrameDiagnostics.SetLoading(loading);
            // MapId reports 0 when there is no loader; the other counters are 1 or 0 flags.
            FrameDiagnostics.SetCounter(
                "MapId",
                _mapLoader?.CurrentMapId ?? 0);
            FrameDiagnostics.SetCounter(
                "MapReady",
                (_mapLoader?.IsMapLoaded ?? false) ? 1 : 0);
            FrameDiagnostics.SetCounter(
                "ModernReady",
                _modernAdmission.Ready ? 1 : 0);
            FrameDiagnostics.SetCounter(
                "DeferredReady",
                _deferredLoadingComplete ? 1 : 0);
            FrameDiagnostics.SetCounter(
                "Curtain",
                _curtainActive ? 1 : 0);
            FrameDiagnostics.SetCounter(
                "NpcGate",
                _waitingForNpcPreloadAfterTeleport ? 1 : 0);
        }
    }
}
