using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Core.Maps;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.AI;
using RenraDex.Game.UI;
using RenraDex.Game.Rendering;
using RenraDex.Game.Audio;
using RenraDex.Game.MapEditor;

namespace RenraDex.Game.Scenes
{
    /// <summary>
    /// Main world scene where gameplay happens.
    /// </summary>
    public partial class WorldScene : Scene
    {
        #region Update
        /// <summary>
        /// Runs one frame of the world scene. Each loading stage returns early, so the steps after
        /// a return only run once catalogs, the connection, deferred loading, map preparation and
        /// world admission are all ready.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            RecordFrameLoadingState();
            // Until the world catalogs have advanced, only the admission input is polled. Nothing
            // else in the frame may touch world state yet.
            if (!AdvanceWorldCatalogs())
            {
                UpdateModernAdmissionInput();
                return;
            }
            PrepareIndependentPalaceAppearance();
            UpdateAppearanceEditor(gameTime);
            UpdateCompanionStatus(gameTime);
            // Computes UI focus from the raw device state. Input is sampled again further down, so
            // this value only gates the survival UI, the monster locator and the quit-vending
            // button.
            bool fullLoopInput = PrepareUiInput(
                Game.IsActive,
                Keyboard.GetState(),
                Mouse.GetState());
            ArrangeUiSurfaces();
            // The pointer update must follow the surface arrangement so hit tests use this frame's
            // layout.
            _uiLayout.UpdatePointer(Mouse.GetState(), fullLoopInput);
            float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
            // Kept in a field so code outside Update can read the last frame's step.
            _lastDeltaTime = deltaTime;
            if (_minimap != null)
            {
                _minimap.CanOpenGmMenu = IsLocalPlayerModerator();
            }

            // GM command window (typed commands like '#level 100').
            // Skip when the bug report modal owns keyboard so typing
            // letters in the body doesn't fire the chat-take-over.
            if (this.Game.IsActive && !CompanionOrAppearanceOwnsInput)
            {
                // While the bug report window is visible, the GM window gets no update at all, so
                // typed letters go only to the report body.
                if (_bugReportWindow?.IsVisible != true)
                {
                    _gmCommandWindow?.Update(
                        gameTime,
                        Mouse.GetState(),
                        Keyboard.GetState(),
                        this.Game.GraphicsDevice.Viewport.Bounds);
                }
            }

            // Drive the "Announcement!" overlay countdown. Both overlays
            // tick regardless of which loading stage we're in so packets
            // that arrive mid-load still count toward their duration.
            if (_centerBroadcastTimer > 0f) _centerBroadcastTimer -= deltaTime;
            // The overlay timers may go slightly negative. They only stop counting once they drop
            // to zero or below.
            if (_centerTopTimer > 0f) _centerTopTimer -= deltaTime;
            
            // Track FPS
            _fpsFrameCount++;
            _fpsTimer += deltaTime;
            if (_fpsTimer >= 1f)
            {
                _displayFps = _fpsFrameCount;
                _fpsFrameCount = 0;
                // Subtracting one second keeps the leftover time instead of discarding it. A timer
                // at 1.02 continues from 0.02, so the once-per-second FPS sample does not drift.
                _fpsTimer -= 1f;
            }
            
            // Clear justClosed flag at start of frame (allows dialog reopening)
            _dialogSystem.ClearJustClosedFlag();
            
            // Viewport and render scale are refreshed before anything converts between world and
            // screen this frame.
            _camera.UpdateViewport(Game.GraphicsDevice.Viewport);
            _camera.SetRenderScale(PerformanceSettings.RenderScaleFloat);
            
            // Process pending teleport (set by MsgAction handler)
            if (_pendingServerTeleport.HasValue)
            {
                var (pMapId, pX, pY) = _pendingServerTeleport.Value;
                // The request is cleared before loading, so a teleport applies once even if
                // loading sets another one.
                _pendingServerTeleport = null;
                LoadMapForId((int)pMapId);
                _worldState.SetLocalPlayerPosition(pX, pY, pMapId);
                if (_worldState.LocalPlayer != null)
                {
                    // Visual position snaps to the logical tile, so the avatar does not slide
                    // across the map from the old position.
                    _worldState.LocalPlayer.VisualX = _worldState.LocalPlayer.X;
                    _worldState.LocalPlayer.VisualY = _worldState.LocalPlayer.Y;
                    _camera.CenterOn(_worldState.LocalPlayer.X, _worldState.LocalPlayer.Y);
                }
                // Wait for NPCs to spawn from packets before hiding curtain
                _waitingForNpcPreloadAfterTeleport = true;
                _npcPreloadTimeout = 0f;
            }

            using (FrameDiagnostics.Measure("NpcAssetDiscovery"))
                ProcessNpcAssetDiscovery();

            // Process network packets
            FrameDiagnostics.BeginSection("Network");
            // After a disconnect no packets are read. Reconnection handling below takes over.
            if (!_disconnectDetected)
                _networkManager.ProcessPackets();
            // Beam-skill render cache: must clear here (NOT in Draw)
            // because this frame's ProcessPackets above already began
            // populating it from new RefreshMagicData skill-trace adds.
            // Clearing in Draw lost those entries before the next
            // frame's Draw ran — bow beams then only appeared when the
            // server's spell was already "warm" in the renderer's
            // metadata cache.
            _effectManager?.ClearRenderedBowOrigins();
            FrameDiagnostics.EndSection("Network");

            // Update player status icons (burning, poisoned, etc.)
            UpdatePlayerStatusIcons();

            // Check for disconnect and handle reconnection
            if (_disconnectDetected || _reconnecting)
            {
                UpdateReconnection(deltaTime);
                // A reconnect in progress or a failed reconnect ends the frame here, so no world
                // input or movement runs against a dead session.
                if (_reconnecting || _reconnectFailed)
                    return; // Skip normal game input during reconnection
            }

            PollPreparedMap();
            UpdateIndependentPalaceMap(gameTime);
            UpdateIndependentPalaceLocalInput(gameTime);
            FrameDiagnostics.BeginSection("ModernUploads");
            UpdateModernAppearance(deltaTime);
            FrameDiagnostics.EndSection("ModernUploads");
            // Admission input that consumes the frame stops everything after it.
            if (UpdateModernAdmissionInput())
                return;
            // While deferred loading is unfinished, each frame does one loading step and returns.
            // An exception is routed to the failure handler instead of escaping Update, and the
            // section is still closed.
            if (!_deferredLoadingComplete) {
                FrameDiagnostics.BeginSection("DeferredLoading");
                try
                {
                    ProcessDeferredLoading();
                }
                catch (Exception ex)
                {
                    FailDeferredLoading(ex);
                }
                FrameDiagnostics.EndSection("DeferredLoading");
                return;
            }
            // Map preparation and section loading take priority over gameplay. Each of these
            // stages advances the loader with the same budget value of 4 and ends the frame.
            if (_mapLoader?.IsMapPreparationPending == true) {
                _mapLoader.AdvanceLoad(4f);
                return;
            }
            if (MeasuredMapRequested && !MeasuredMapActive) {
                _mapLoader?.AdvanceLoad(4f);
                return;
            }
            if (!_modernAdmission.Ready) {
                FrameDiagnostics.BeginSection("AdvanceLoad");
                _mapLoader?.AdvanceLoad(4f);
                FrameDiagnostics.EndSection("AdvanceLoad");
                return;
            }

            // Center camera on player once on first frame they're available
            if (!_cameraInitialized && _worldState.LocalPlayer != null)
            {
                var player = _worldState.LocalPlayer;
                // A position of (0,0) counts as "not yet placed by the server", so the camera does
                // not lock onto the map origin.
                if (player.X > 0 || player.Y > 0) // Player has been positioned
                {
                    _camera.CenterOn(player.X, player.Y);
                    _cameraInitialized = true;
                    LogFile.Write($"[WorldScene] Camera initialized on player at ({player.X}, {player.Y})");

                    // If curtain is active, wait for a few frames to ensure everything is properly centered
                    if (_curtainActive && !_curtainOpening)
                    {
                        // Three extra frames let the camera and viewport settle before the curtain
                        // animation reads them.
                        _curtainSettlingFrames = CurtainSettlingFrameCount; // Wait 3 frames for settling
                        LogFile.Write("[WorldScene] Waiting for settling frames before curtain animation");
                    }
                }
            }

            // Count down settling frames, then start curtain opening
            if (_curtainActive && !_curtainOpening && _curtainSettlingFrames > 0)
            {
                _curtainSettlingFrames--;
                if (_curtainSettlingFrames <= 0)
                {
                    // The opening decision uses the same admission check as the post-teleport
                    // gate. The load-request flag becomes true after 0.5 s, and the 15 s timeout
                    // opens the curtain even if loading never reports complete.
                    bool hasLoadRequest = _npcPreloadRequested || _npcPreloadTimeout >= MeshListWaitSeconds;
                    bool fullyLoaded = IsWorldFullyLoaded;
                    bool timedOut = _npcPreloadTimeout >= NpcPreloadTimeoutSeconds;
                    if (ModernWorldAdmission.CanOpen(
                            _modernAdmission.Ready,
                            hasLoadRequest,
                            fullyLoaded,
                            timedOut)) {
                        _curtainOpening = true;
                        LogFile.Write($"[WorldScene] Starting curtain open animation (fullyLoaded={fullyLoaded}, timedOut={timedOut}, elapsed={_npcPreloadTimeout:F2}s)");
                    } else
                    {
                        // Setting the counter back to 1 re-tests the gate on the next frame. The
                        // time spent waiting is added to the timeout counter, so the 15 s limit is
                        // eventually reached.
                        _curtainSettlingFrames = 1;
                        _npcPreloadTimeout += deltaTime;
                    }
                }
            }

            // Update curtain eye animation
            if (_curtainActive)
            {
                _curtainEyeFlickerTimer -= deltaTime;
                if (_curtainEyeFlickerTimer <= 0)
                {
                    // Next flicker comes after 0.03–0.11 s. Each eye's brightness is redrawn in
                    // the range 0.4–1.0.
                    _curtainEyeFlickerTimer = 0.03f + (float)(_curtainEyeRandom.NextDouble() * 0.08f);
                    _curtainLeftEyeFlicker = 0.4f + (float)_curtainEyeRandom.NextDouble() * 0.6f;
                    _curtainRightEyeFlicker = 0.4f + (float)_curtainEyeRandom.NextDouble() * 0.6f;

                    // Occasional wink
                    if (_curtainEyeRandom.NextDouble() < 0.1f)
                        _curtainLeftEyeFlicker = 1.2f + (float)_curtainEyeRandom.NextDouble() * 0.8f;
                    // Each eye independently has a 10% chance per flicker to flare to 1.2–2.0,
                    // above the normal range.
                    if (_curtainEyeRandom.NextDouble() < 0.1f)
                        _curtainRightEyeFlicker = 1.2f + (float)_curtainEyeRandom.NextDouble() * 0.8f;
                }

                // Spawn eye particles
                _curtainParticleSpawnTimer += deltaTime;
                // A loop rather than an if, so a long frame spawns every interval it covered and
                // the spawn rate does not depend on frame rate.
                while (_curtainParticleSpawnTimer >= CurtainParticleSpawnInterval)
                {
                    _curtainParticleSpawnTimer -= CurtainParticleSpawnInterval;

                    for (int i = 0; i < 2; i++)
                    {
                        // Left-eye particles head left (angle around π) with ±0.6 rad spread and
                        // 40–100 px/s speed. The −20 on Y lifts them upward, since screen Y grows
                        // downward.
                        float angle = (float)Math.PI + (float)(_curtainEyeRandom.NextDouble() - 0.5) * 1.2f;
                        float speed = 40f + (float)_curtainEyeRandom.NextDouble() * 60f;
                        _curtainEyeParticles.Add(new EyeParticle
                        {
                            Position = CurtainLeftEyeOffset + new Vector2(_curtainEyeRandom.Next(-2, 3), _curtainEyeRandom.Next(-2, 3)),
                            Velocity = new Vector2((float)Math.Cos(angle) * speed, (float)Math.Sin(angle) * speed - 20f),
                            Life = 0.45f + (float)_curtainEyeRandom.NextDouble() * 0.5f,
                            MaxLife = 0.95f,
                            Size = 3 + _curtainEyeRandom.Next(5),
                            IsLeftEye = true
                        });
                    }
                    for (int i = 0; i < 2; i++)
                    {
                        // Right-eye particles use the same spread around angle 0, so they head
                        // right.
                        float angle = (float)(_curtainEyeRandom.NextDouble() - 0.5) * 1.2f;
                        float speed = 40f + (float)_curtainEyeRandom.NextDouble() * 60f;
                        _curtainEyeParticles.Add(new EyeParticle
                        {
                            Position = CurtainRightEyeOffset + new Vector2(_curtainEyeRandom.Next(-2, 3), _curtainEyeRandom.Next(-2, 3)),
                            Velocity = new Vector2((float)Math.Cos(angle) * speed, (float)Math.Sin(angle) * speed - 20f),
                            Life = 0.45f + (float)_curtainEyeRandom.NextDouble() * 0.5f,
                            MaxLife = 0.95f,
                            Size = 3 + _curtainEyeRandom.Next(5),
                            IsLeftEye = false
                        });
                    }
                }

                // Update particles
                for (int i = _curtainEyeParticles.Count - 1; i >= 0; i--)
                {
                    // Iterating backwards lets RemoveAt drop expired particles without skipping
                    // the next one.
                    var p = _curtainEyeParticles[i];
                    p.Position += p.Velocity * deltaTime;
                    p.Life -= deltaTime;
                    // Velocity is damped by 4% per frame, then gravity of 15 px/s² pulls particles
                    // down.
                    p.Velocity *= 0.96f;
                    p.Velocity.Y += 15f * deltaTime;
                    if (p.Life <= 0)
                        _curtainEyeParticles.RemoveAt(i);
                }
            }

            // Update curtain opening animation
            if (_curtainActive && _curtainOpening)
            {
                // The step is capped at 0.033 s so a hitch cannot skip most of the animation.
                // Dividing by 2 makes a full open take at least 2 s. For example, 60 fps gives
                // 0.0167/2 per frame, about 120 frames.
                float curtainDeltaTime = Math.Min(deltaTime, 0.033f);
                _curtainProgress += (curtainDeltaTime / CurtainAnimationDuration);
                if (_curtainProgress >= 1f)
                {
                    _curtainProgress = 1f;
                    _curtainOpening = false;
                    _curtainActive = false;
                    LogFile.Write("[WorldScene] Curtain fully open, disposing textures");
                    // Textures are released only after progress reaches 1, so the last drawn frame
                    // still has them.
                    ReleaseCurtainTextures();
                }
            }
            
            // Track jumping state before update to detect landing
            bool wasJumping = _worldState.LocalPlayer?.IsJumping ?? false;
            // Track if player is currently walking vs jumping (used for footstep sound timing)
            bool isWalking = (_worldState.LocalPlayer?.IsMoving ?? false) && !wasJumping;

            // Motion probe drives the companion body animation while active;
            // push its state before movement/animation runs.
            if (_motionProbe
                && _maleProbePlayers != null
                && _characterModelManager is { }
                && LiveCompanionProfile.MeshIds.All(id =>
                    _characterModelManager.IsFullCompanionReady(id)))
            {
                // Runs only once every companion mesh is fully ready, and before the movement and
                // animation update that reads its state.
                UpdateCompanionMotionProbe(gameTime);
            }

            FrameDiagnostics.BeginSection("WorldState");
            UpdateLocomotionTuning();
            UpdateMovementTiming(deltaTime);
            _worldState.Update(deltaTime);
            UpdateDeathLifecycle(deltaTime);
            FrameDiagnostics.EndSection("WorldState");

            // Detect landing (jump completed) - when transitioning from jumping to not jumping
            bool isNowJumping = _worldState.LocalPlayer?.IsJumping ?? false;
            // Landing is the change from jumping before the world update to not jumping after it.
            // Jump-path steps, then queued moves, are started only from here.
            if (wasJumping && !isNowJumping && _worldState.LocalPlayer != null && _movementController != null)
            {
                // Play landing sound effect
                RenraDex.Game.Audio.SoundManager.Instance.PlayLanding();
                _movementController.OnJumpCompleted((int)_worldState.LocalPlayer.X, (int)_worldState.LocalPlayer.Y);
                
                // Continue jump path execution if we're executing one
                if (_isExecutingJumpPath && _jumpPathQueue.Count > 0)
                {
                    ExecuteNextJumpInPath();
                }
                else if (_isExecutingJumpPath && _jumpPathQueue.Count == 0)
                {
                    // Finished all jumps in path
                    _isExecutingJumpPath = false;
                    DebugConsole.Instance.Log($"Minimap travel: completed all jumps");
                }
                else
                {
                    // Check for queued move target
                    if (_queuedMoveTarget.HasValue && !_movementController.HasQueuedJump)
                    {
                        var (queuedX, queuedY) = _queuedMoveTarget.Value;
                        _queuedMoveTarget = null;

                        // The path starts from the landing tile, not the jump's start tile.
                        if (_movementController.MoveTo((int)_worldState.LocalPlayer.X, (int)_worldState.LocalPlayer.Y, queuedX, queuedY))
                        {
                            DebugConsole.Instance.Log($"Executing queued move to ({queuedX}, {queuedY})");
                        }
                    }
                }
            }

            // Update UI elements (SurvivalUI blood bars and GameLogWindow)
            if (_survivalUI != null && !_isVending && !_quitVendingPressHeld && fullLoopInput && !GmUiOwnsInput && !CompanionOrAppearanceOwnsInput)
            {
                int vpWidth = this.Game.GraphicsDevice.Viewport.Width;
                int vpHeight = this.Game.GraphicsDevice.Viewport.Height;
                _survivalUI.UpdatePosition(
                    vpWidth,
                    vpHeight,
                    120);
                _survivalUI.Update(gameTime, Mouse.GetState());
                
                // Position magnifier button just below minimap's bottom-right corner (mouse-style).
                if (_magnifierButton != null && _minimap != null)
                {
                    // Layout is refreshed first so DisplayBounds reflects the current viewport
                    // width.
                    _minimap.UpdateLayout(this.Game.GraphicsDevice.Viewport.Width);
                    Rectangle mmDisplay = _minimap.DisplayBounds;
                    // A 40 px button with a 6 px gap sits left of the minimap. It is pushed down
                    // so it never overlaps the movement-mode button.
                    _magnifierButton.SetPosition(new Vector2(
                        mmDisplay.X - 40 - 6,
                        Math.Max(
                            mmDisplay.Bottom - 40,
                            _minimap.MovementModeBounds.Bottom + 6)));
                }
                _magnifierButton?.Update(Mouse.GetState());
            }

            // Update Monster Locator window
            if (fullLoopInput && !GmUiOwnsInput && !CompanionOrAppearanceOwnsInput)
            {
                _monsterLocatorWindow?.Update(gameTime, Mouse.GetState(), Keyboard.GetState());
            }

            // Update Material Log overlay (float-up notifications are purely time-based)
            if (_materialLogOverlay != null)
            {
                var vp = this.Game.GraphicsDevice.Viewport;
                _materialLogOverlay.Update((float)gameTime.ElapsedGameTime.TotalSeconds, vp.Width, vp.Height);
            }

            // Quit-vending button sits above the minimap and is rebuilt here so
            // it tracks the live map-box bounds.
            if (fullLoopInput && !GmUiOwnsInput && !CompanionOrAppearanceOwnsInput)
            {
                UpdateQuitVendingButton();
            }

            // Tick mesh viewer cycle timer
            UpdateMeshViewerPreview(gameTime);

            FrameDiagnostics.BeginSection("Input");
            if (_qualarexOffline)
            {
                HandleQualarexOfflineInput(gameTime);
            }
            else
            {
                HandleInput(gameTime);
            }
            FrameDiagnostics.EndSection("Input");
            
            // Update screenshot modes (global time-of-day + OBJ export cycling)
            UpdateNpcScreenshotMode();
            UpdateMonsterScreenshotMode();

            // Reset click consumed flags before UI updates (for flash UIs that don't consume clicks)
            _tradeWindow?.ResetClickConsumedFlag();
            _warehouseWindow?.ResetClickConsumedFlag();
            _materialBankerWindow?.ResetClickConsumedFlag();
            _shopWindow?.ResetClickConsumedFlag();
            _vendorSetupWindow?.ResetClickConsumedFlag();
            _vendorBrowseWindow?.ResetClickConsumedFlag();

            // Update camera to follow player
            if (_worldState.LocalPlayer != null)
            {
                // The camera follows the interpolated visual position rather than the tile, so it
                // moves smoothly between tiles.
                _camera.Follow(_worldState.LocalPlayer.VisualX, _worldState.LocalPlayer.VisualY, deltaTime);

                // Handle footstep sounds
                UpdateFootstepSounds(isWalking, wasJumping);
            }
            
            // Update attack timer
            if (_attackCooldown > 0)
                _attackCooldown -= deltaTime;

            // Persistent XP aura strike timers (self + remote).
            UpdatePersistentXpAuras(deltaTime);

            // Update remote players
            foreach (var player in _worldState.Players)
            {
				UpdateRemoteAttackAnimation(player, deltaTime);

                // Update battle mode timer
                if (player.BattleModeTimer > 0)
                {
                    // The timer clamps at zero so "> 0" checks elsewhere read it as inactive.
                    player.BattleModeTimer -= deltaTime;
                    if (player.BattleModeTimer <= 0)
                        player.BattleModeTimer = 0;
                }

                // Update hit timer
                if (player.IsBeingHit && player.HitTimer > 0)
                {
                    player.HitTimer -= deltaTime;
                    if (player.HitTimer <= 0)
                    {
                        player.IsBeingHit = false;
                        player.HitTimer = 0;
                    }
                }

                // Update knockback
                if (player.IsKnockedBack && player.KnockbackDuration > 0)
                {
                    // Progress is normalised to 0..1 over KnockbackDuration. The outer check
                    // requires a positive duration, so this never divides by zero.
                    player.KnockbackProgress += deltaTime / player.KnockbackDuration;
                    if (player.KnockbackProgress >= 1f)
                    {
                        player.KnockbackProgress = 1f;
                        player.IsKnockedBack = false;
                        player.VisualX = player.KnockbackTargetX;
                        player.VisualY = player.KnockbackTargetY;
                    }
                    else
                    {
                        // Ease-out for knockback (fast start, slow end)
                        float t = player.KnockbackProgress;
                        // Ease-out 1−(1−t)². For example, t = 0.5 gives 0.75 of the distance, so
                        // most of the push happens early.
                        float eased = 1f - (1f - t) * (1f - t);
                        player.VisualX = player.KnockbackStartX + (player.KnockbackTargetX - player.KnockbackStartX) * eased;
                        player.VisualY = player.KnockbackStartY + (player.KnockbackTargetY - player.KnockbackStartY) * eased;
                    }
                }
            }

            // Update local player battle mode timer
            if (_worldState.LocalPlayer != null)
            {
                var localPlayer = _worldState.LocalPlayer;

                // Shared by physical and magic attacks. When the attack
                // animation finishes, a queued jump is executed.
                if (UpdateLocalAttackAnimationTimers(localPlayer, deltaTime)
                    && _queuedJumpTarget.HasValue && _movementController != null)
                {
                    var (jumpX, jumpY) = _queuedJumpTarget.Value;
                    _queuedJumpTarget = null;
                    float jdx = jumpX - localPlayer.X;
                    float jdy = jumpY - localPlayer.Y;
                    float distance = MathF.Sqrt(jdx * jdx + jdy * jdy);
                    // Jump length maps 1..20 tiles to 0..1. For example, distance 10.5 gives 0.5,
                    // so the duration is JumpMinDuration + 0.25 s. Longer jumps are capped at +0.5
                    // s.
                    float distNorm = Math.Clamp((distance - 1f) / 19f, 0f, 1f);
                    float jumpDuration = JumpMinDuration + distNorm * 0.5f;
                    if (_movementController.JumpTo((int)localPlayer.X, (int)localPlayer.Y, jumpX, jumpY, localPlayer.UID, jumpDuration))
                    {
                        DebugConsole.Instance.Log($"Executing queued jump to ({jumpX}, {jumpY})");
                    }
                }

                // Update hit timer
                if (localPlayer.IsBeingHit && localPlayer.HitTimer > 0)
                {
                    localPlayer.HitTimer -= deltaTime;
                    if (localPlayer.HitTimer <= 0)
                    {
                        localPlayer.IsBeingHit = false;
                        localPlayer.HitTimer = 0;
                    }
                }

                // Pickup animation timer
                if (localPlayer.PickupAnimationTimer > 0)
                {
                    localPlayer.PickupAnimationTimer -= deltaTime;
                    if (localPlayer.PickupAnimationTimer <= 0)
                        localPlayer.PickupAnimationTimer = 0;
                }

                if (localPlayer.BattleModeTimer > 0)
                {
                    localPlayer.BattleModeTimer -= deltaTime;
                    if (localPlayer.BattleModeTimer <= 0)
                        localPlayer.BattleModeTimer = 0;
                }
            }

            // Execute pending attack when approaching target
            if (_pendingAttackTargetUid != 0 && _worldState.LocalPlayer != null && _attackCooldown <= 0)
            {
                var player = _worldState.LocalPlayer;
                var target = _worldState.GetPlayer(_pendingAttackTargetUid);

                if (target != null)
                {
                    // Check if target is dead - clear pending attack
                    if (target.IsDead)
                    {
                        LogFile.Write($"[Combat] PendingAttack target is dead: UID={_pendingAttackTargetUid} - clearing");
                        _pendingAttackTargetUid = 0;
                    }
                    else
                    {
                    int dx = Math.Abs(player.X - target.X);
                    int dy = Math.Abs(player.Y - target.Y);
                    // Chebyshev distance, the larger of dx and dy. A diagonal neighbour counts as
                    // 1, the same as an orthogonal one.
                    int distance = Math.Max(dx, dy);

                    // Debug logging
                    if (_frameCount % 60 == 0) // Log once per second to avoid spam
                    {
                        LogFile.Write($"[Combat] PendingAttack check: targetUID={_pendingAttackTargetUid} distance={distance} inRange={distance <= GetAttackRange()} isMoving={player.IsMoving} moveProgress={player.MoveProgress:F2}");
                    }

                    int pendingRange = GetAttackRange();
                    bool distanceOk = distance <= pendingRange;
                    // Ranged attacks (range >= 2) may fire while still moving
                    // between tiles. Melee (range 1) waits until the move ends.
                    bool movingGateOk = pendingRange > 1 || !player.IsMoving;
                    // Don't fire while a jump is in the air.
                    bool jumpingGateOk = !player.IsJumping;
                    if (distanceOk && jumpingGateOk && movingGateOk)
                    {
                        LogFile.Write($"[Combat] PendingAttack executing: targetUID={_pendingAttackTargetUid} distance={distance}");
                        
                        // Magic is used only if a spell is still selected. Otherwise the pending
                        // attack falls back to a physical hit.
                        if (_pendingAttackIsMagic && _skillManager.SelectedSpell != null)
                        {
                            UseSkillOnTarget(_pendingAttackTargetUid, target.X, target.Y);
                            DebugConsole.Instance.Log($"Executing pending magic attack on {target.Name}");
                        }
                        else
                        {
                            SendAttack(_pendingAttackTargetUid);
                            DebugConsole.Instance.Log($"Executing pending physical attack on {target.Name}");
                        }
                        // The cooldown is set and the target cleared together, so one pending
                        // request fires exactly once.
                        _attackCooldown = GetAttackCooldown();
                        _pendingAttackTargetUid = 0;
                    }
                    } // end else (not dead)
                }
                else
                {
                    // A target that has left the world state cancels the request.
                    LogFile.Write($"[Combat] PendingAttack target not found: UID={_pendingAttackTargetUid} - clearing");
                    _pendingAttackTargetUid = 0;
                }
            }

            // Update civilian chatter hover detection (immediate visual feedback)
            UpdateCivilianHover();

            // Update Material Bank proximity
            UpdateMaterialBankProximity();

            // Update simulated NPC animations (monsters, guards, pets, civilians, etc.)
            FrameDiagnostics.BeginSection("SimulatedNpcUploads");
            _simulatedNpcSystem?.Update(gameTime, PerformanceSettings.RenderScaleFloat);
            FrameDiagnostics.EndSection("SimulatedNpcUploads");

            FrameDiagnostics.BeginSection("CompanionUpdate");
            UpdateQualarexLocalPreview(gameTime);
            UpdateLiveQualarexInstances(gameTime);
            UpdateMaleCompanionProbe(gameTime);
            UpdateMaleCompanions(gameTime);
            // Session-scoped companion spawns, if any.
            _companionSystem?.Update(gameTime);
            FrameDiagnostics.EndSection("CompanionUpdate");

            // Feed NPC and SobNpc screen positions to the simulated NPC system.
            FrameDiagnostics.BeginSection("SimulatedNpcTicks");
            if (_simulatedNpcSystem != null && _mapRenderer != null)
            {
                foreach (var npc in _worldState.Npcs)
                {
                    int dir = (int)npc.Direction;
                    Vector2 worldPos = _mapRenderer.WorldToScreen(_mapRenderer.EntityToWorld(npc.VisualX, npc.VisualY));
                    // Depth is the entity's scale relative to 100, with 1 used when the
                    // scale is zero or negative.
                    float entityDepth = npc.Scale > 0 ? npc.Scale / 100f : 1f;
                    _simulatedNpcSystem.UpdateNpc(npc.Mesh, dir, npc.UID, worldPos, _mapRenderer.EffectiveZoom, entityDepth);
                }
                foreach (var sob in _worldState.SobNpcs)
                {
                    // Only SobNpcs with simulated assets are fed. Regular NPCs are always fed.
                    if (_simulatedNpcSystem.HasSimulatedAssets(sob.Mesh))
                    {
                        int dir = (int)sob.Direction;
                        Vector2 worldPos = _mapRenderer.WorldToScreen(_mapRenderer.EntityToWorld(sob.VisualX, sob.VisualY));
                        float entityDepth = sob.Scale > 0 ? sob.Scale / 100f : 1f;
                        _simulatedNpcSystem.UpdateNpc(sob.Mesh, dir, sob.UID, worldPos, _mapRenderer.EffectiveZoom, entityDepth);
                    }
                }
                // Called after all NPC positions for this frame have been pushed.
                _simulatedNpcSystem.ConsumeAnimTick();
            }
            FrameDiagnostics.EndSection("SimulatedNpcTicks");

            // Update managed character system (players + pets)
            if (_useMcmModels && _characterModelManager != null)
            {
                FrameDiagnostics.BeginSection("CharModels");
                _characterModelManager.Update(gameTime);
                FrameDiagnostics.EndSection("CharModels");

                // While the curtain is up or a teleport is waiting on NPCs, NPC loading gets a
                // budget of 16. Otherwise −1 is passed.
                float curtainBudget = _curtainActive || _waitingForNpcPreloadAfterTeleport ? 16f : -1f;
                FrameDiagnostics.BeginSection("NpcLoad");
                _characterModelManager.ProcessNpcLoadQueue(curtainBudget);
                FrameDiagnostics.EndSection("NpcLoad");
                FrameDiagnostics.BeginSection("NpcAnim");
                float deltaTimeForNpc = (float)gameTime.ElapsedGameTime.TotalSeconds;
                _characterModelManager.UpdateNpcAnimations(deltaTimeForNpc);
                FrameDiagnostics.EndSection("NpcAnim");
            }

            // Update dust particle system (spawns dust during movement/jump)
            if (PerformanceSettings.EnableDustParticles && _dustParticleSystem != null)
            {
                // Build entity list from local player and all players
                var dustEntities = new List<(uint uid, float x, float y, bool isMoving, bool isJumping, bool isRunning)>();

                // Add local player
                if (_worldState.LocalPlayer != null)
                {
                    var player = _worldState.LocalPlayer;
                    // Movement speed above 2 counts as running for the dust effect.
                    bool isRunning = player.MoveSpeed > 2f;
                    dustEntities.Add((player.UID, player.VisualX, player.VisualY,
                        player.IsMoving, player.IsJumping, isRunning));
                }

                // Add all other players
                foreach (var player in _worldState.Players)
                {
                    // The local player is skipped here in case it also appears in the player list,
                    // so it is not added twice.
                    if (_worldState.LocalPlayer != null && player.UID == _worldState.LocalPlayer.UID)
                        continue; // Skip local player (already added)
                    if (player.IsCivilian)
                        continue; // Civilians don't produce dust

                    bool isRunning = player.MoveSpeed > 2f;
                    dustEntities.Add((player.UID, player.VisualX, player.VisualY,
                        player.IsMoving, player.IsJumping, isRunning));
                }

                _dustParticleSystem.Update(deltaTime, dustEntities);

                // Update footprint system (spawns footprints behind moving players)
                _footprintSystem?.Update(deltaTime, dustEntities);
            }

            // Update combat effect system
            if (PerformanceSettings.EnableCombatEffects && _effectManager != null)
            {
                // World state is assigned before Update, which also receives it directly.
                _effectManager.SetWorldState(_worldState);
                FrameDiagnostics.BeginSection("Effects");
                _effectManager.Update(deltaTime, _worldState);
                FrameDiagnostics.EndSection("Effects");
            }

            // Update damage number + hit spark effects
            if (PerformanceSettings.EnableCombatEffects)
            {
                _combatEffectSystem?.Update(deltaTime);
            }
            
            // Update monster attack indicator timers
            _monsterAttackIndicatorSystem?.Update(deltaTime * 1000f); // Convert to milliseconds

            // Update teleport portal effect system
            _teleportEffectSystem?.Update(deltaTime);

            // Update weather rain/snow + ground splash systems.
            if (PerformanceSettings.EnableWeather)
            {
                Vector2 cameraPos = _mapRenderer?.CameraPosition ?? Vector2.Zero;
                _weatherSystem?.Update(deltaTime,
                    this.Game.GraphicsDevice.Viewport.Width,
                    this.Game.GraphicsDevice.Viewport.Height,
                    cameraPos);
            }

            // Cache the local player for any system that follows it
            // (composed-cover proximity inflation, etc.).
            var localPlayerForEffects = _worldState.LocalPlayer;
            if (PerformanceSettings.EnableComposedCovers)
            {
                _composedCoverSystem?.Update(
                    deltaTime,
                    localPlayerForEffects?.X ?? 0,
                    localPlayerForEffects?.Y ?? 0);
            }

            // Update weapon trail system (slash arcs during attacks) + record positions
            if (PerformanceSettings.EnableWeaponEffects && _weaponTrailSystem != null && _characterModelManager != null)
            {
                _weaponTrailSystem.Update(deltaTime);

                // Update weapon trails for attacking characters
                var allPlayers = new List<Player>();
                if (_worldState.LocalPlayer != null)
                    allPlayers.Add(_worldState.LocalPlayer);
                allPlayers.AddRange(_worldState.Players);

                foreach (var player in allPlayers)
                {
                    var character = _characterModelManager.GetCharacterForTrail(player.UID);
                    if (character == null) continue;

                    if (player.IsAttacking && player.AttackTimer > 0f)
                    {
                        var trail = _weaponTrailSystem.GetOrCreateTrail(player.UID);
                        // Weapon info is only set for a positive weapon id, so a trail keeps its
                        // last weapon if the id is zero.
                        if (player.RightWeapon > 0)
                            _weaponTrailSystem.SetWeaponInfo(player.UID, player.RightWeapon);
                        if (!trail.IsActive)
                            _weaponTrailSystem.StartAttackTrail(player.UID);

                        // Record weapon tip+root positions for ribbon rendering
                        float vr = _characterModelManager.GetVisualRotation(player, deltaTime);
                        Vector3 worldPos = GetEntity3DWorldPosition(player);
                        // Scale, then model rotation, then facing, then translation. This order
                        // matches the character's world transform, so the tip and root land on the
                        // drawn weapon.
                        Matrix entityWorldMatrix = Matrix.CreateScale(_playerModelZoom)
                            * CharacterModelManager.GetModelRotation()
                            * Matrix.CreateRotationY(vr)
                            * Matrix.CreateTranslation(worldPos);

                        if (character.GetWeaponTrailPositions(entityWorldMatrix,
                            out Vector3 tip, out Vector3 root))
                        {
                            _weaponTrailSystem.RecordWeaponPosition(
                                player.UID, tip, root, deltaTime);
                        }
                    }
                    else
                    {
                        // Characters that are not attacking have their trail stopped every frame.
                        _weaponTrailSystem.StopAttackTrail(player.UID);
                    }
                }
            }

            // Update teleport transition (two-phase: zoom out -> load -> zoom in)
            _teleportTransition?.Update(deltaTime);

            // Check if we need to load a new map (after zoom out completes)
            // IMPORTANT: Only handle the transition if it was started by a portal,
            // not by server login packets. Server teleports use a separate mechanism.
            if (_teleportTransition != null &&
                _teleportTransition.IsReadyToLoadMap &&
                !_waitingForNpcPreloadAfterTeleport)
            {
                int mapId = _teleportTransition.PendingMapId;
                int x = _teleportTransition.PendingX;
                int y = _teleportTransition.PendingY;

                LogFile.Write($"[TeleportTransition] Loading map {mapId} at ({x}, {y})");

                // Apply the teleport: load the map and place the local player.
                LoadMapForId(mapId);
                // Portal coordinates are narrowed to ushort for the position setter.
                _worldState.SetLocalPlayerPosition((ushort)x, (ushort)y, (uint)mapId);
                if (_worldState.LocalPlayer != null)
                {
                    _worldState.LocalPlayer.VisualX = _worldState.LocalPlayer.X;
                    _worldState.LocalPlayer.VisualY = _worldState.LocalPlayer.Y;
                    _camera.CenterOn(_worldState.LocalPlayer.X, _worldState.LocalPlayer.Y);
                    LogFile.Write($"[TeleportTransition] Position applied: X={x}, Y={y}, Map={mapId}");
                }

                // Wait for NPCs to spawn from packets before hiding curtain
                _waitingForNpcPreloadAfterTeleport = true;
                _npcPreloadTimeout = 0f;
            }

            // Advance the per-frame section loader once per frame.
            {
                FrameDiagnostics.BeginSection("AdvanceLoad");
                // Runs every gameplay frame, even after the early loading stages are done, so
                // streamed sections keep arriving.
                _mapLoader?.AdvanceLoad(4f);
                FrameDiagnostics.EndSection("AdvanceLoad");
            }

            // Check for pending city intro
            CheckPendingCityIntro();

            // Drain pending minimap generation (deferred from OnMapReceived until textures are loaded)
            if (_minimapNeedsGeneration && _mapLoader != null && _mapLoader.IsMapLoaded && _minimap != null && _mapRenderer != null)
            {
                FrameDiagnostics.BeginSection("MinimapGenerate");
                _mapRenderer.PrepareForLoadedMap();
                _minimap.GenerateFromMap(_mapLoader, _mapRenderer);
                FrameDiagnostics.EndSection("MinimapGenerate");
                LogFile.Write($"[WorldScene] Minimap generated for map {_mapLoader.CurrentMapId} (deferred until textures loaded)");
                _minimapNeedsGeneration = false;
            }

            // Post-teleport curtain gate: hold curtain until NPC/monster load gate
            // opens or a 15 second safety timeout prevents an infinite curtain.
            if (_waitingForNpcPreloadAfterTeleport)
            {
                _npcPreloadTimeout += deltaTime;

                // A load request counts as made once NPC preload was requested or 0.5 s have
                // passed. The 15 s timeout opens the gate even if loading never completes.
                bool hasLoadRequest = _npcPreloadRequested || _npcPreloadTimeout >= MeshListWaitSeconds;
                bool fullyLoaded = IsWorldFullyLoaded;
                bool timedOut = _npcPreloadTimeout >= NpcPreloadTimeoutSeconds;
                if (ModernWorldAdmission.CanOpen(
                        _modernAdmission.Ready,
                        hasLoadRequest,
                        fullyLoaded,
                        timedOut)) {
                    _waitingForNpcPreloadAfterTeleport = false;
                    // The teleport transition is told the load is done only when the gate opens,
                    // so the zoom-in does not reveal a half-loaded map.
                    _teleportTransition?.OnMapLoadComplete();
                    LogFile.Write($"[TeleportTransition] Post-teleport gate opened (fullyLoaded={fullyLoaded}, timedOut={timedOut}, elapsed={_npcPreloadTimeout:F2}s)");
                }
            }

            // May go negative. Only "<= 0" is checked.
            if (_teleportCooldown > 0)
                _teleportCooldown -= deltaTime;

            // Portal check: only a stationary avatar standing on a portal tile
            // starts a transition; walking through never starts one.
            if (_worldState.LocalPlayer != null && _mapLoader != null && _teleportCooldown <= 0)
            {
                // Don't start a new portal request while already mid-transition.
                if (_teleportTransition == null || !_teleportTransition.IsActive)
                {
                    var player = _worldState.LocalPlayer;
                    // Only a stationary avatar can trigger a portal. Walking over one does
                    // nothing.
                    bool isStationary = !player.IsMoving && !player.IsJumping;
                    Teleport nearestTeleport = _mapLoader.GetTeleportAt(player.X, player.Y);
                    // The last portal id blocks re-entry while standing on the same portal. The 1
                    // s cooldown blocks retriggering during the transition start.
                    if (nearestTeleport != null && nearestTeleport.Id != _lastTeleportId && isStationary)
                    {
                        _lastTeleportId = nearestTeleport.Id;
                        _teleportCooldown = 1f;

                        // Store pending teleport data (packet sent after fade-out)
                        _hasPendingTeleportPacket = true;
                        // The tile is stored now, because the change-map packet goes out later,
                        // after the fade-out, when the avatar may have moved.
                        _pendingTeleportPacketX = player.X;
                        _pendingTeleportPacketY = player.Y;

                        _teleportTransition?.StartTransition();

                        // Cancel any queued movement
                        _movementController?.ClearPath();

                        LogFile.Write($"[Portal] Starting teleport transition at ({player.X}, {player.Y}) on map {_mapLoader.CurrentMapId} (stationary)");
                        DebugConsole.Instance.Log($"Entering portal at ({player.X}, {player.Y})...");
                    }
                    else if (nearestTeleport == null)
                    {
                        // Stepped off the portal: allow it to trigger again
                        _lastTeleportId = -1;
                    }
                }
            }

            // Send teleport packet after fade-out completes (in Black phase)
            if (_teleportTransition != null && _teleportTransition.IsReadyToSendPacket && _hasPendingTeleportPacket
                && _worldState.LocalPlayer != null)
            {
                // The flag is cleared before sending, so the request goes out once even if the
                // Black phase lasts several frames.
                _hasPendingTeleportPacket = false; // Consume flag once

                var changeMapPkt = MsgAction.CreateChangeMap(
                    _worldState.LocalPlayer.UID,
                    _pendingTeleportPacketX,
                    _pendingTeleportPacketY);
                _networkManager.SendRaw(changeMapPkt);
                LogFile.Write($"[Portal] Sent ChangeMap request at ({_pendingTeleportPacketX}, {_pendingTeleportPacketY}) after fade-out complete");
            }

            // Debug: Log portal status every 5 seconds
            _teleportDebugTimer -= deltaTime;
            // The debug timer also counts down while there is no local player, so the log fires on
            // the first frame one exists.
            if (_teleportDebugTimer <= 0 && _worldState.LocalPlayer != null)
            {
                _teleportDebugTimer = 5f;
                var player = _worldState.LocalPlayer;
                int teleportCount = _mapLoader?.GetTeleportCount() ?? -1;
                string transitionState = _teleportTransition?.State.ToString() ?? "null";
                bool cooldownOk = _teleportCooldown <= 0 && (_teleportTransition == null || !_teleportTransition.IsActive);
                Teleport nearestTeleport = _mapLoader?.GetTeleportAt(player.X, player.Y);
                string nearestInfo = nearestTeleport != null ? $"id={nearestTeleport.Id} at ({nearestTeleport.X},{nearestTeleport.Y}) target={nearestTeleport.TargetMapId}" : "none";
                LogFile.Write($"[Portal-Debug] Map={_mapLoader?.CurrentMapId} Pos=({player.X},{player.Y}) Teleports={teleportCount} Nearest={nearestInfo} Cond={cooldownOk} Transition={transitionState}");
            }

            // Update movement controller (for queued moves from minimap travel)
            // Pass current position so path check is deferred until safe (not mid-jump, not mid-move)
            if (_movementController != null && _worldState.LocalPlayer != null)
            {
                _movementController.Update(deltaTime, 
                    (int)_worldState.LocalPlayer.X, 
                    (int)_worldState.LocalPlayer.Y,
                    _worldState.LocalPlayer.UID);
            }

            CheckPendingFloorItemPickup();
            UpdateFloorLootPresentation();

            // Update input
            KeyboardState keyState = Keyboard.GetState();
            MouseState mouseState = Mouse.GetState();

            // Save real state for the bug report window, which needs live input
            KeyboardState realKeyState = keyState;
            MouseState realMouseState = mouseState;

            bool fullLoopFocus = PrepareUiInput(Game.IsActive, keyState, mouseState);
            // True means game-world controls are active, so the dialog-style windows gated on its
            // negation are skipped this frame. It is true when the UI lacks full focus, or when
            // the GM or companion/appearance UI owns input.
            bool gameControlsAllowed = !fullLoopFocus || GmUiOwnsInput || CompanionOrAppearanceOwnsInput;
            if (!fullLoopFocus)
            {
                keyState = default;
                // Without focus, the mouse is moved off-screen with all buttons released. The
                // previous scroll value is kept, so no scroll delta is seen.
                mouseState = new MouseState(-1, -1, _previousMouseState.ScrollWheelValue,
                    ButtonState.Released, ButtonState.Released, ButtonState.Released,
                    ButtonState.Released, ButtonState.Released);
            }

            // GM command window stays visible, but its typing box eats
            // keyboard input while focused, and mouse input while the
            // pointer is over it.
            if (_gmCommandWindow?.CapturesKeyboardThisFrame == true)
            {
                keyState = default;
            }
            if (_gmCommandWindow?.CapturesMouseThisFrame == true)
            {
                // Masked state keeps the current scroll value, so the GM window's own scrolling
                // does not register as a scroll elsewhere.
                mouseState = new MouseState(-1, -1, mouseState.ScrollWheelValue,
                    ButtonState.Released, ButtonState.Released, ButtonState.Released,
                    ButtonState.Released, ButtonState.Released);
            }

            UpdateCursorType(mouseState.X, mouseState.Y);
            // Inspect-mode locks the cursor to the magnifier — every
            // hoverable surface (NPCs, sidebar buttons, items in
            // inventory) wants the same "show details" affordance, so
            // pinning it here keeps the cue uniform and avoids
            // per-element overriding logic.
            if (_inspectMode)
            {
                // Applied after UpdateCursorType, so it overrides the normal cursor for this
                // frame.
                Game.CursorManager?.SetCursorThisFrame(CursorType.Magnifier);
            }

            // HUD input first so sidebar icon clicks toggle windows immediately
            UpdateHudInput(gameTime, keyState, mouseState, !fullLoopFocus);

            // Update dialog system (after HUD can open/close windows)
            if (!gameControlsAllowed)
            {
                _dialogSystem.Update(gameTime);
            }

            // Update voice chat
            _voiceChatManager?.Update(deltaTime);
            _voiceChatUI?.Update(mouseState);

            // Update status window (after HUD can place it at the clicked icon)
            if (!gameControlsAllowed)
            {
                _statusWindow.Update(gameTime);
            }

            // Update inventory window
            _inventoryWindow?.Update(gameTime, mouseState);
            // Windows given the previous key state compare it themselves for key-press edges.
            _inspectEquipWindow?.Update((float)gameTime.ElapsedGameTime.TotalSeconds, mouseState, keyState, _previousKeyState);
            _forgeLogWindow?.Update(mouseState, keyState, _previousKeyState);
            _craftingWindow?.Update(gameTime, mouseState);
            if (!gameControlsAllowed)
            {
                _recipeBookPanel?.Update(gameTime);
            }
            if (!gameControlsAllowed)
            {
                _recipeTrackerOverlay?.Update(gameTime);
            }
            _cookingWindow?.Update(gameTime, mouseState);
            if (!gameControlsAllowed)
            {
                _offlineRewardsWindow?.Update(gameTime);
            }
            // The leaderboard sits over the daily chest and both over the Journal, so a window
            // under an open one takes no clicks.
            if (!gameControlsAllowed && _streakLeaderboardWindow?.IsVisible != true)
            {
                _dailyRewardsWindow?.Update(gameTime);
            }
            if (!gameControlsAllowed)
            {
                _streakLeaderboardWindow?.Update(gameTime);
            }
            if (!gameControlsAllowed && _dailyRewardsWindow?.IsVisible != true && _streakLeaderboardWindow?.IsVisible != true)
            {
                _questsWindow?.Update(gameTime);
            }
            if (!gameControlsAllowed)
            {
                _claimRewardOverlay?.Update(gameTime);
            }
            if (!gameControlsAllowed)
            {
                _lockWindow?.Update(gameTime, mouseState);
            }
            if (!gameControlsAllowed)
            {
                _composeWindow?.Update(gameTime, mouseState);
            }
            _tradeWindow?.Update(gameTime, mouseState, keyState);
            _tradeConfirmDialog?.Update(gameTime, mouseState, keyState);
            // Show the deferred voice-chat consent prompt exactly once, as soon
            // as the player is in the world; the dialog's response handlers
            // persist the consent value.
            if (_pendingVoiceChatConsentPrompt && _worldState.LocalPlayer != null)
            {
                // The flag is cleared before showing, so the prompt appears once. Declining stores
                // 2 and enabling stores 1, and both are saved immediately.
                _pendingVoiceChatConsentPrompt = false;
                _voiceChatConsentDialog ??= new ConfirmationDialog();

                _voiceChatConsentDialog.Show(
                    "Enable Proximity Voice Chat? It uses your microphone so nearby players can hear you speak. You can change this anytime in Options > Voice.",
                    "Proximity Voice Chat",
                    () =>
                    {
                        PerformanceSettings.VoiceChatConsent = 1;
                        PerformanceSettings.Save();
                        _voiceChatManager?.Enable();
                    },
                    () =>
                    {
                        PerformanceSettings.VoiceChatConsent = 2;
                        PerformanceSettings.Save();
                    },
                    "Enable",
                    "Not now");
            }
            _voiceChatConsentDialog?.Update(gameTime, mouseState, keyState);
            _warehouseWindow?.Update(gameTime, mouseState, keyState);
            _materialBankerWindow?.Update(gameTime, mouseState, keyState);
            _shopWindow?.Update(gameTime, mouseState, keyState);
            _vendorSetupWindow?.Update(gameTime, mouseState, keyState);
            _vendorBrowseWindow?.Update(gameTime, mouseState, keyState);
            _vendorConfirmDialog?.Update(gameTime, mouseState, keyState);
            _weaponBrowserWindow?.Update(gameTime, mouseState, keyState);
            _appearanceBrowserWindow?.Update(gameTime, mouseState, keyState);
            _boneBrowserWindow?.Update(gameTime, mouseState, keyState);
            _proceduralInspector?.Update(gameTime, mouseState);

            // Check for pending vendor start (after stall setup approval)
            CheckPendingVendorStart();

            // Bug report window uses the live input state.
            bool bugReportVisible = _bugReportWindow?.IsVisible == true;
            // Uses the real input states and runs whether or not game input is masked. It only
            // needs the game window to be active and no companion/appearance UI holding input.
            if (_bugReportWindow != null && this.Game.IsActive && !CompanionOrAppearanceOwnsInput)
            {
                var vp = this.Game.GraphicsDevice.Viewport;
                _bugReportWindow.Update(
                    gameTime,
                    realMouseState,
                    realKeyState,
                    vp.Width,
                    vp.Height);
            }

            // The options window is suppressed while the bug report window is open, so both do not
            // respond to the same input.
            if (!bugReportVisible)
            {
                _optionsWindow?.Update(gameTime, mouseState, keyState);
            }
            _messageBoxUI?.Update(gameTime, mouseState, keyState);
            _screenNotification?.Update(deltaTime);
            _travelConfirmDialog?.Update(gameTime, mouseState, keyState);

            // Voice chat consent prompt (shown once the world is ready, when the
            // character-creation welcome flow requested it).
            if (_pendingVoiceChatConsentPrompt && _deferredLoadingComplete)
            {
                _pendingVoiceChatConsentPrompt = false;
                _voiceChatConsentDialog ??= new ConfirmationDialog();

                _voiceChatConsentDialog.Show(
                    "Proximity Chat lets you talk to nearby players using your microphone. If you enable it, your computer will ask for microphone permission. You can change this later in Options.",
                    "Enable Proximity Chat?",
                    () =>
                    {
                        PerformanceSettings.VoiceChatConsent = 1;
                        PerformanceSettings.Save();
                        _voiceChatManager?.Enable();
                    },
                    () =>
                    {
                        PerformanceSettings.VoiceChatConsent = 2;
                        PerformanceSettings.Save();
                    },
                    "Enable",
                    "Not now");
            }
            _voiceChatConsentDialog?.Update(gameTime, mouseState, keyState);

            // Update effect tester UI (F9-F12 mapping tool)
            _effectTesterUI?.Update(gameTime, mouseState, keyState, this.Game.GraphicsDevice.Viewport.Bounds);

            // Update effect editor UI
            _effectEditorUI?.Update(gameTime, mouseState, keyState, this.Game.GraphicsDevice.Viewport.Bounds);

            // Lazily create MapEditorModule on first update (deferred from OnEnter)
            if (_mapEditorModule == null && _mapLoader != null && _mapRenderer != null && _composedCoverSystem != null)
            {
                // Created lazily once the loader, renderer and cover system all exist. Every later
                // frame reuses the same instance.
                _mapEditorModule = new MapEditorModule(
                    this.Game.GraphicsDevice,
                    _mapLoader,
                    _mapRenderer,
                    _composedCoverSystem,
                    // NPC screenshot mode: the map editor's "View NPCs" button forwards here.
                    // Cycles via UpdateNpcScreenshotMode (driven once per frame from the main update).
                    startNpcScreenshotMode: () => StartNpcScreenshotMode(),
                    // Monster screenshot mode: same idea.
                    startMonsterScreenshotMode: () => StartMonsterScreenshotMode(),
                    worldState: _worldState,
                    networkManager: _networkManager,
                    meshNameResolver: meshId => _characterModelManager?.GetNpcNameByLookface(meshId),
                    toggleGmCommands: () => _gmCommandWindow?.Toggle()
                );
                _mapEditorModule.Initialize();
                LogFile.Write("[WorldScene] MapEditorModule initialized (lazy)");
            }

            // Update map editor module if initialized
            if (_mapEditorModule != null)
            {
                // Refresh GM status from live server privileges
                _mapEditorModule.CanAccessEditor(_worldState.LocalPlayer);
                _mapEditorModule.Update(gameTime, mouseState, keyState, this.Game.GraphicsDevice.Viewport.Bounds, this.Game.IsActive);
            }

            _activeAmountDialog?.Update(gameTime, mouseState, keyState);
            // The amount dialog's timer is advanced separately from its input update.
            _activeAmountDialog?.UpdateTimer(deltaTime);
            _silverChoiceDialog?.Update(gameTime, mouseState, keyState);

            // Update combat manager
            _combatManager.Update(deltaTime);
            _damageDisplay.Update(deltaTime);
            _chatBubbleDisplay.Update(deltaTime);

            // Update map sound controller (ambient sounds)
            using (FrameDiagnostics.Measure("MapAudio"))
            {
                if (_mapSoundController != null && _worldState.LocalPlayer != null)
                {
                    _mapSoundController.Update(_worldState.LocalPlayer.X, _worldState.LocalPlayer.Y);
                }

                // Update localized sound manager
                SoundManager.Instance.UpdateLocalizedSounds();
            }

            // Update face atlas (fade in new faces)
            _playerFaceAtlas?.Update(this.Game.GraphicsDevice);
            _companionFacePortraits.Update(Game.GraphicsDevice);
            if (!gameControlsAllowed)
            {
                _facePickerWindow?.Update(gameTime);
            }

            // Update civilian chatter system (updates chat bubble countdowns)
            if (_civilianChatterSystem != null)
            {
                float chatterRender = PerformanceSettings.RenderScaleFloat;
                var chatterFont = Game.FontSystem?.GetFont(14f * chatterRender);
                // Civilian chatter is muted while an NPC dialog is visible.
                _civilianChatterSystem.SetMuted(_dialogSystem?.IsVisible ?? false);
                _civilianChatterSystem.Update(deltaTime, _worldState, chatterFont,
                    200f * chatterRender);
            }

            // Update skill box
            float render = PerformanceSettings.RenderScaleFloat;
            var hotkeyFont = Game.CinzelFontSystem.GetFont(14f * render);
            // Bind the TTS service to the shop flavor service, then drain any voice +
            // bubble reactions the packet handler stashed. Done on the Update thread so
            // bubble / voice mutation stays single-threaded.
            ShopFlavorService.ServerTts = _serverTTSService;
            ShopFlavorService.DrainPendingReactions(_worldState, _chatBubbleDisplay, hotkeyFont);
            var learnedLocalPlayer = _worldState.LocalPlayer;
            if (learnedLocalPlayer != null)
            {
                _skillBox.SetPlayerContext((int)learnedLocalPlayer.Class, learnedLocalPlayer.Level);
            }
            _skillBox.SetViewport(
                this.Game.GraphicsDevice.Viewport.Width,
                this.Game.GraphicsDevice.Viewport.Height);
            _skillBox.Update(gameTime, mouseState);
            
            // Update F10 skill button (hotkeys are positioned above it in HUD)
            int screenWidth = this.Game.GraphicsDevice.Viewport.Width;
            int screenHeight = this.Game.GraphicsDevice.Viewport.Height;
            // The skill button is placed right after hotkey slot index 11.
            Rectangle f10Bounds = _bottomHud.GetHotkeySlotBounds(11);
            _skillSlot.SetPositionAfterF10(f10Bounds.Right, f10Bounds.Y);
            _skillSlot.Update(gameTime, mouseState, screenWidth, screenHeight);
            
            // Toggle skill box when F10 is clicked
            if (_skillSlot.WasClicked)
            {
                _skillBox.Toggle();
                if (_skillBox.IsVisible)
                {
                    _skillBox.CenterOnScreen(screenWidth, screenHeight);
                }
            }
            
            // Handle skill drag and drop to hotkey slots
            if (_skillBox.IsDraggingSkill && mouseState.LeftButton == ButtonState.Released)
            {
                var draggedSpell = _skillBox.DraggedSpell;
                if (draggedSpell != null)
                {
                    // Check if dropped on a hotkey slot
                    for (int i = 0; i < 12; i++)
                    {
                        Rectangle slotBounds = _bottomHud.GetHotkeySlotBounds(i);
                        if (slotBounds.Contains(mouseState.X, mouseState.Y))
                        {
                            _bottomHud.AssignHotkeySkill(i, draggedSpell);
                            DebugConsole.Instance.Log($"Assigned {draggedSpell.Data.Name} to F{i + 1}");
                            break;
                        }
                    }
                }
                _skillBox.ClearDrag();
            }
            
            // Update revive button
            _reviveButton.Update(gameTime, mouseState, screenWidth, screenHeight);

            // FAILSAFE: If player is dead but has been revived (HP > 0), hide revive button and clear death state
            if (_worldState.LocalPlayer != null && _reviveButton.IsVisible && _worldState.LocalPlayer.HitPoints > 0)
            {
                LogFile.Write("[Revive] Failsafe: Player HP > 0, hiding revive button and clearing death state.");
                _worldState.LocalPlayer.IsDead = false;
                _worldState.LocalPlayer.IsGhost = false;
                _worldState.LocalPlayer.DeathAnimationComplete = false;
                _characterModelManager?.ResetCharacterAnimation(_worldState.LocalPlayer.UID);
                _reviveButton.Hide();
            }

            // The frame counter drives the once-per-60-frames combat log.
            _frameCount++;

            // Active during bone edit setting; cleared when it's off to save CPU
            if (_boneBrowserMode && _worldState.LocalPlayer != null && _mapRenderer != null && _characterModelManager != null)
            {
                var localMc = _characterModelManager.GetOrCreateCharacter(_worldState.LocalPlayer);
                if (localMc != null)
                {
                    var p = _worldState.LocalPlayer;
                    Vector2 entityScreenPos = _mapRenderer.EntityToWorld(p.VisualX, p.VisualY);
                    // X and depth are negated and depth is scaled to match the 3D world space the
                    // character renderer uses. Height comes from the measured ground under the
                    // entity.
                    Vector3 entityWorldPos = new Vector3(
                        -entityScreenPos.X,
                        MeasuredActorHeight(entityScreenPos),
                        -entityScreenPos.Y * SkinnedModelRenderer.DepthScale);
                    float visualRot = _characterModelManager.GetVisualRotation(p, deltaTime);
                    Matrix baseWorld = localMc.GetBaseWorldTransform(entityWorldPos, visualRot, _playerModelZoom);
                    var boneWorldPos = localMc.GetAllBoneWorldPositions(baseWorld);
                    // A new array each frame, sized to the current bone count.
                    _allBoneScreenPositions = new Vector2[boneWorldPos.Length];
                    for (int i = 0; i < boneWorldPos.Length; i++)
                    {
                        _allBoneScreenPositions[i] = _characterModelManager.WorldToScreen(boneWorldPos[i]);
                    }
                    _boneParentIndices = localMc.GetBoneParentIndices();
                }
            }
            else if (!_boneBrowserMode)
            {
                // Bone data is emptied when bone browsing is off, so nothing stale is drawn.
                _allBoneScreenPositions = Array.Empty<Vector2>();
                _boneParentIndices = Array.Empty<int>();
            }

            // Update day cycle clock
            _dayCycleClock?.Update(gameTime);

            // Update city intro effect animations
            _cityIntroEffect?.Update(deltaTime);

            // Update BGM (handles automatic map-based music switching, warehouse, guild, stop mode)
            if (_worldState.LocalPlayer != null)
            {
                BGMSystem.Instance.Update(
                    _worldState.LocalPlayer.MapID,
                    (int)_worldState.LocalPlayer.X,
                    (int)_worldState.LocalPlayer.Y,
                    deltaTime
                );

                // Check for auto-weather when player changes maps
                UpdateWeatherZone((int)_worldState.LocalPlayer.MapID, _worldState.LocalPlayer.X, _worldState.LocalPlayer.Y);
            }

            // Update woodcutting if in progress
            if (_isWoodcutting)
            {
                UpdateWoodcutting(deltaTime);
            }

            // Update water collection if in progress
            if (_isCollectingWater)
            {
                UpdateWaterCollection(deltaTime);
            }

            // Update campfire fire effects
            UpdateCampfires();

            // Update Spine 4.2 animation system (player effects)
            _spineAnimationSystem?.Update(deltaTime);

            // Update shadow system based on time of day
            if (PerformanceSettings.EnableShadows && _dayCycleClock != null)
            {
                if (_characterModelManager?.ShadowSystem != null)
                {
                    int todSec = (int)_dayCycleClock.CurrentTimeOfDay;
                    // Phase progress runs from 0 to 1. For example, a 10-minute phase has 600 s;
                    // with 150 s remaining it gives 450/600 = 0.75. A zero-length phase reports 0.
                    int phDurSec = _dayCycleClock.CurrentPhaseDurationMinutes * 60;
                    float elapsedInPhase = phDurSec - _dayCycleClock.RemainingSecondsInPhase;
                    float phaseProgress = phDurSec > 0 ? elapsedInPhase / phDurSec : 0f;
                    _characterModelManager.ShadowSystem.UpdateForTimeOfDay(todSec, phaseProgress);
                }
            }

            // Check for time-of-day phase change and apply ambient/steam effects
            if (_dayCycleClock != null && _dayCycleClock.CurrentTimeOfDay != _lastAppliedTimeOfDay)
            {
                // Visuals are applied only when the time-of-day phase differs from the last
                // applied one.
                ApplyTimeOfDayVisuals(_dayCycleClock.CurrentTimeOfDay);
            }

            // Store key state for edge detection on next frame
            _previousKeyState = Keyboard.GetState();
            _previousMouseState = Mouse.GetState();
        }
        #endregion
    }
}
