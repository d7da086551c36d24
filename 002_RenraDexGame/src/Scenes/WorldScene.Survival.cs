using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Packets;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Core.Maps;
using RenraDex.Core.Movement;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Models.Skills;
using RenraDex.Core.Network;
using RenraDex.Game.Content;
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;
using RenraDex.Game.Combat;

namespace RenraDex.Game.Scenes;

/// <summary>
/// Handles survival action state - water collection, woodcutting
/// </summary>
public partial class WorldScene : Scene
{
    // Water collection
    private void UpdateWaterCollection(float deltaTime)
    {
        if (!_isCollectingWater || _worldState.LocalPlayer == null)
            return;

        // Progress is counted in seconds.
        _waterCollectionProgress += deltaTime;

        // Complete water collection after 3 seconds
        if (_waterCollectionProgress >= WaterCollectionDuration)
        {
            CompleteWaterCollection();
        }
    }

    private void CompleteWaterCollection()
    {
        // The state is reset first, so one collection never completes twice. Any time past 3
        // seconds is discarded.
        _isCollectingWater = false;
        _waterCollectionProgress = 0f;

        if (_worldState.LocalPlayer == null)
            return;

        // Send action packet to server - server will handle inventory and validation
        byte[] actionPacket = MsgAction.CreateCollectWater(
            _worldState.LocalPlayer.UID,
            _worldState.LocalPlayer.X,
            _worldState.LocalPlayer.Y);
        _networkManager.SendRaw(actionPacket);

        DebugConsole.Instance.Log("[Survival] Water collection complete! Sent request to server.");
        LogFile.Write("[Survival] Player collected water (server-side)");
    }

    private void OnSurvivalLocateMonster()
    {
        if (_monsterLocatorWindow == null)
            return;

        _monsterLocatorWindow.Show(
            Game.GraphicsDevice.Viewport.Width,
            Game.GraphicsDevice.Viewport.Height);
    }

    /// <summary>
    /// Returns the set of distinct, displayable monster names currently known
    /// from world state (Players where IsMonster && !IsDead). Used as the
    /// autocomplete suggestion list.
    /// </summary>
    private IReadOnlyList<string> GetDistinctMonsterNames()
    {
        if (_worldState?.Players == null)
            return Array.Empty<string>();

        // Names are de-duplicated ignoring case, and the first spelling seen is kept.
        return _worldState.Players
            .Where(p => p.IsMonster && !p.IsDead && !string.IsNullOrWhiteSpace(p.Name))
            .Select(p => p.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private void SendLocateMonsterQuery(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return;
        try
        {
            // The query is trimmed before it is sent. Blank input sends nothing.
            _networkManager.SendRaw(MsgMonsterLocate.CreateQuery(query.Trim()));
        }
        catch (Exception ex)
        {
            LogFile.Write($"[MonsterLocator] Failed to send query: {ex.Message}");
            // On a send failure, the window shows a message instead of staying silent.
            _monsterLocatorWindow?.SetResult(
                "Could not reach the server. Try again shortly.",
                new Color(230, 120, 120));
        }
    }

    // Woodcutting
    private void OnSurvivalLookForWood()
    {
        // Step 1: Click "Look for wood" button
        DebugConsole.Instance.Log("[Survival] Looking for wood...");
        LogFile.Write("[Survival] Player looking for wood");
        
        if (_worldState.LocalPlayer == null || _mapLoader?.CurrentMap == null || _movementController == null)
            return;
        
        // Step 2: Find nearest tree overlay
        var nearestTree = FindNearestTree();
        if (nearestTree == null)
        {
            DebugConsole.Instance.Log("[Survival] No trees found nearby");
            return;
        }

        _woodcuttingTreeX = nearestTree.Value.tileX;
        _woodcuttingTreeY = nearestTree.Value.tileY;
        _woodcuttingOverlayIndex = nearestTree.Value.index;
        _woodcuttingIsAnimated = nearestTree.Value.isAnimated;

        // Step 3: Pathfind to it (walk adjacent to tree)
        int playerX = _worldState.LocalPlayer.X;
        int playerY = _worldState.LocalPlayer.Y;
        int targetX = _woodcuttingTreeX;
        int targetY = _woodcuttingTreeY;
        // The eight neighbours are listed clockwise, starting at north.
        int[] dxOffsets = { 0, 1, 1, 1, 0, -1, -1, -1 };
        int[] dyOffsets = { -1, -1, 0, 1, 1, 1, 0, -1 };
        float minDist = float.MaxValue;
        // If no neighbour is walkable, the target stays on the tree tile itself.
        int bestX = _woodcuttingTreeX, bestY = _woodcuttingTreeY;
        for (int i = 0; i < 8; i++)
        {
            int x = _woodcuttingTreeX + dxOffsets[i];
            int y = _woodcuttingTreeY + dyOffsets[i];
            if (_movementController.IsWalkable(x, y))
            {
                float d = MathF.Sqrt((x - playerX) * (x - playerX) + (y - playerY) * (y - playerY));
                if (d < minDist)
                {
                    minDist = d;
                    bestX = x;
                    bestY = y;
                }
            }
        }

        // Update target to best adjacent walkable tile
        targetX = bestX;
        targetY = bestY;

        // Check if already standing on walkable tile next to tree
        if (playerX == targetX && playerY == targetY)
        {
            // Already next to tree, start woodcutting immediately
            StartWoodcutting();
            return;
        }

        // Try to move to tree
        if (_movementController.MoveTo(playerX, playerY, targetX, targetY))
        {
            _isMovingToTree = true;
            DebugConsole.Instance.Log($"[Survival] Moving to tree at ({_woodcuttingTreeX}, {_woodcuttingTreeY})");
        }
        else
        {
            DebugConsole.Instance.Log("[Survival] Cannot find path to tree");
        }
    }

    private (int tileX, int tileY, int index, bool isAnimated)? FindNearestTree()
    {
        if (_worldState.LocalPlayer == null || _mapLoader?.CurrentMap == null)
            return null;

        int playerX = _worldState.LocalPlayer.X;
        int playerY = _worldState.LocalPlayer.Y;
        MapData map = _mapLoader.CurrentMap;

        float minDist = float.MaxValue;
        (int, int, int, bool)? nearest = null;

        // Check static overlays
        var staticOverlays = map.Overlays.Items.ToList();
        for (int i = 0; i < staticOverlays.Count; i++)
        {
            var overlay = staticOverlays[i];
            if (_cutStaticOverlays.Contains(i))
                continue; // Already cut

            int dx = overlay.X - playerX;
            int dy = overlay.Y - playerY;
            float distance = MathF.Sqrt(dx * dx + dy * dy);

            // The radius is Euclidean and inclusive. A tree at offset (6, 8) is exactly 10 away
            // and still counts.
            if (distance > 10)
                continue; // Too far

            // Check if it's a tree
            if (TreeCoverRegistry.IsTree(overlay.CoverName) && distance < minDist)
            {
                minDist = distance;
                nearest = (overlay.X, overlay.Y, i, false);
            }
        }

        // Check animated overlays
        var animatedOverlays = map.AnimatedOverlays.Items.ToList();
        for (int i = 0; i < animatedOverlays.Count; i++)
        {
            var overlay = animatedOverlays[i];
            if (_cutAnimatedOverlays.Contains(i))
                continue; // Already cut

            int dx = overlay.X - playerX;
            int dy = overlay.Y - playerY;
            float distance = MathF.Sqrt(dx * dx + dy * dy);

            if (distance > 10)
                continue; // Too far

            // Check if it's a tree
            if (TreeCoverRegistry.IsTree(overlay.CoverName) && distance < minDist)
            {
                minDist = distance;
                nearest = (overlay.X, overlay.Y, i, true);
            }
        }

        return nearest;
    }

    // Woodcutting action
    private void StartWoodcutting()
    {
        if (_worldState.LocalPlayer == null)
            return;

        _isWoodcutting = true;
        _woodcuttingProgress = 0f;
        _isMovingToTree = false;

        var direction = MovementController.GetDirectionTo(
            (int)_worldState.LocalPlayer.X,
            (int)_worldState.LocalPlayer.Y,
            _woodcuttingTreeX,
            _woodcuttingTreeY);

        _worldState.LocalPlayer.Direction = direction;

        // Start swing animation and keep locked in battlemode for entire process
        _worldState.LocalPlayer.IsAttacking = true;
        _worldState.LocalPlayer.AttackTimer = 5.0f; // Duration for axe swings (covers entire 5-second process)
        _worldState.LocalPlayer.AttackAnimationIndex = 0; // Start with first axe swing
        _worldState.LocalPlayer.BattleModeTimer = 15f; // Keep in battlemode for entire process

        DebugConsole.Instance.Log("[Survival] Started woodcutting");
    }

    /// <summary>
    /// Flags the Material Bank as available while a Material Banker is within 15 tiles
    /// of the player, and sends one silent listing query when the player comes into range.
    /// </summary>
    private void UpdateMaterialBankProximity()
    {
        // Work queued from background continuations runs here, on the game thread.
        while (_survivalGameThreadActions.TryDequeue(out var queuedAction))
            queuedAction();

        bool nowAvailable = false;
        if (_worldState?.LocalPlayer != null)
        {
            float px = _worldState.LocalPlayer.VisualX;
            float py = _worldState.LocalPlayer.VisualY;
            const float MaxDistSq = MaterialBankerProximityTiles * MaterialBankerProximityTiles; // generous proximity gate
            foreach (var sob in _worldState.SobNpcs)
            {
                if (sob.Mesh != MaterialBankerMesh)
                    continue;
                float dx = sob.X - px;
                float dy = sob.Y - py;
                // Squared distances are compared, which avoids a square root. 15 tiles gives a
                // limit of 225.
                if (dx * dx + dy * dy <= MaxDistSq)
                {
                    nowAvailable = true;
                    break;
                }
            }
        }
        // This is set every frame, so it drops to false on the first frame with no matching banker
        // in range or no local player.
        RecipeCatalogCache.BankAvailable = nowAvailable;

        // Leading edge only: walking up to the banker fires exactly one silent listing
        // query. The rising edge guard + _bankAutoFetchSent prevent re-fire.
        if (nowAvailable && !_bankAvailableLastFrame && !_bankAutoFetchSent)
        {
            _bankAutoFetchSent = true;
            SilentMaterialBankFetchActive = true;
            try
            {
                MsgNpcReply reply = new()
                {
                    NpcUID = MaterialBankerNpcUid,
                    OptionID = 0,
                    InteractType = 2,
                    Input = string.Empty
                };
                _networkManager.SendRaw(reply.ToBytes());
                LogFile.Write("[WorldScene] Silent Material Bank fetch sent (Recipe Book auto-availability).");
            }
            catch (Exception ex)
            {
                LogFile.Error($"[WorldScene] Silent Material Bank fetch failed: {ex.Message}");
                // On a send failure the flags are reset, so the next rising edge can try again.
                // After a successful send, this method never sends the listing query again.
                _bankAutoFetchSent = false;
                SilentMaterialBankFetchActive = false;
            }
        }
        // This must come after the edge check, so the next frame compares against this frame's
        // value.
        _bankAvailableLastFrame = nowAvailable;
    }

    /// <summary>
    /// Ends the silent Material Bank fetch window.
    /// </summary>
    internal void ClearSilentMaterialBankFetch()
    {
        SilentMaterialBankFetchActive = false;
    }

    /// <summary>
    /// Sends one Material Banker withdraw request per plan entry, in plan order,
    /// with the silent fetch window open.
    /// </summary>
    private void SendBankWithdraws(List<(uint ItemId, uint Quantity)> plan)
    {
        // The silent window stays open after this returns, even when the plan is empty or every
        // send fails. ClearSilentMaterialBankFetch is what closes it.
        SilentMaterialBankFetchActive = true;

        foreach ((uint itemId, uint quantity) in plan)
        {
            try
            {
                MsgNpcReply reply = new()
                {
                    NpcUID = MaterialBankerNpcUid,
                    OptionID = 7,
                    InteractType = 2,
                    Input = $"{itemId}:{quantity}"
                };
                _networkManager.SendRaw(reply.ToBytes());
                LogFile.Write($"[WorldScene] Bank withdraw queued: {quantity}x #{itemId}");
            }
            catch (Exception ex)
            {
                // A failed entry is only logged, and the loop goes on with the rest of the plan.
                LogFile.Error($"[WorldScene] Bank withdraw send failed for #{itemId}: {ex.Message}");
            }
        }
    }

    private readonly ConcurrentQueue<Action> _survivalGameThreadActions = new();

    /// <summary>
    /// Waits briefly after a withdraw, then retries auto-filling the crafting window
    /// from the recipe and tells the player if that still fails.
    /// </summary>
    private async Task RetryAutoFillAfterDelayAsync(MsgRecipeCatalog.Recipe recipe)
    {
        // The 600 ms wait gives the withdraws time to land in the inventory before the retry.
        await Task.Delay(600);
        _survivalGameThreadActions.Enqueue(() =>
        {
            // The crafting window may have been closed during the wait, and in that case nothing is
            // retried.
            if (_craftingWindow == null || !_craftingWindow.IsVisible)
                return;
            bool placed = _craftingWindow.AutoFillFromRecipe(recipe, _inventory);
            if (!placed)
            {
                _screenNotification?.Show($"Couldn't auto-fill '{recipe.Name}' after withdraw. Open the Material Banker and check.");
            }
        });
    }

    private void UpdateCivilianHover()
    {
        // While a context menu is open, the current highlight is kept.
        if (_civilianContextMenu != null && _civilianContextMenu.IsVisible)
            return;
        if (_companionContextMenu != null && _companionContextMenu.IsVisible)
            return;

        var mouseState = Mouse.GetState();
        Viewport vp = Game.GraphicsDevice.Viewport;
        // A pointer outside the viewport clears the hover, so a stale civilian is not kept.
        if (mouseState.X < 0 || mouseState.X >= vp.Width || mouseState.Y < 0 || mouseState.Y >= vp.Height)
        {
            _hoveredCivilian = null;
            return;
        }

        (int worldX, int worldY) = _mapRenderer?.ScreenToEntity(new Vector2(mouseState.X, mouseState.Y)) ?? ((int)Math.Round(_camera.ScreenToWorld(new Vector2(mouseState.X, mouseState.Y)).X), (int)Math.Round(_camera.ScreenToWorld(new Vector2(mouseState.X, mouseState.Y)).Y));
        // Any living civilian within one tile on each axis matches, which is a 3x3 area. The first
        // match in list order wins.
        Player? hoveredCivilian = _worldState.Players.FirstOrDefault(p => 
            p.IsCivilian && !p.IsDead && 
            Math.Abs(p.X - worldX) <= 1 && 
            Math.Abs(p.Y - worldY) <= 1);

        _hoveredCivilian = hoveredCivilian;
        
        // Query civilian state on hover/proximity change
        if (_hoveredCivilian != null && _worldState.LocalPlayer != null)
        {
            // Only send query if state not loaded or cache expired (5 seconds)
            bool needsQuery = !_hoveredCivilian.CivilianStateLoaded || 
                              (DateTime.Now - _hoveredCivilian.CivilianLastQueryTime).TotalSeconds > 5.0;
            
            // Two gates apply here: the per-civilian 5-second cache, and a global cooldown shared
            // by all civilians. A query is sent only when both allow it.
            if (needsQuery && (DateTime.Now - _lastCivilianQueryTime).TotalMilliseconds > CivilianQueryCooldownMs)
            {
                // Send CLIENT_CIVILIAN_QUERY
                _networkManager.SendRaw(MsgCivilianAction.CreateQuery(_hoveredCivilian.UID));
                _hoveredCivilian.CivilianLastQueryTime = DateTime.Now;
                _lastCivilianQueryTime = DateTime.Now;
            }
        }
    }

    
    private void UpdateWoodcutting(float deltaTime)
    {
        // Lock in battlemode for entire woodcutting session (5 seconds)
        if (!_isWoodcutting || _worldState.LocalPlayer == null)
            return;

        _woodcuttingProgress += deltaTime;

        // Lock in battlemode FOR the entire duration
        _worldState.LocalPlayer.IsAttacking = true;
        // This is re-asserted every frame so battlemode and the attack pose cannot lapse
        // mid-session.
        _worldState.LocalPlayer.BattleModeTimer = 15.0f;

        // Update axe swing animation frames 0-2 (don't clear IsAttacking)
        // Only update frame index, keep IsAttacking true for entire process
        if (_worldState.LocalPlayer.AttackTimer <= 0.1f)
        {
            _worldState.LocalPlayer.AttackTimer = 0.8f; // Axe swing animation duration
            _worldState.LocalPlayer.AttackAnimationIndex = (_worldState.LocalPlayer.AttackAnimationIndex + 1) % 3; // Cycle 0-2
        }

        // Complete after 5 seconds
        if (_woodcuttingProgress >= WoodcuttingDuration)
        {
            CompleteWoodcutting();
        }
    }

    private void CompleteWoodcutting()
    {
        _isWoodcutting = false;
        _woodcuttingProgress = 0f;

        if (_worldState.LocalPlayer != null)
        {
            // Stop the axe swings
            _worldState.LocalPlayer.IsAttacking = false;
            _worldState.LocalPlayer.AttackTimer = 0f;
        }

        // Mark the tree as cut so it is not chosen again
        if (_woodcuttingOverlayIndex >= 0)
        {
            // The tree is marked cut even when there is no local player, so it is never chosen
            // again.
            if (_woodcuttingIsAnimated)
                _cutAnimatedOverlays.Add(_woodcuttingOverlayIndex);
            else
                _cutStaticOverlays.Add(_woodcuttingOverlayIndex);
        }

        if (_worldState.LocalPlayer == null)
            return;

        // Send action packet to server - server will handle inventory and validation
        byte[] actionPacket = MsgAction.CreateCollectWood(
            _worldState.LocalPlayer.UID,
            _worldState.LocalPlayer.X,
            _worldState.LocalPlayer.Y);
        _networkManager.SendRaw(actionPacket);

        DebugConsole.Instance.Log("[Survival] Woodcutting complete! Sent request to server.");
        LogFile.Write("[Survival] Player gathered wood logs (server-side)");

        // The index is cleared only after the request is sent, so it cannot be marked twice.
        _woodcuttingOverlayIndex = -1;
    }

    /// <summary>
    /// Renders a circular progress indicator with a centered label BELOW the player,
    /// in the feet zone beneath the nameplate and bars.
    /// </summary>
    private void DrawCircularProgressBelowPlayer(
        SpriteBatch spriteBatch,
        Texture2D pixel,
        SpriteFontBase font,
        float progress,
        Color fillColor,
        string label)
    {
        var player = _worldState.LocalPlayer;
        if (player == null || _mapRenderer == null || _characterModelManager == null)
            return;

        Vector2 worldPos = _mapRenderer.EntityToWorld(player.VisualX, player.VisualY);
        Vector2 screenPos = _characterModelManager.WorldToScreen(-worldPos.X, -worldPos.Y, 0f);

        int cx = (int)screenPos.X;
        // Beneath the feet: standard gap (+14)
        // plus a generous extra offset (+62) for the bigger plate.
        int cy = (int)screenPos.Y + 14 + 62;

        const int outerRadius = 62;
        const int thickness = 6;
        DrawCircularProgressRing(
            spriteBatch, pixel,
            cx, cy,
            outerRadius, thickness,
            progress,
            fillColor,
            new Color(15, 15, 25, 200));

        Vector2 labelSize = font.MeasureString(label);
        float tx = cx - labelSize.X / 2f;
        float ty = cy - labelSize.Y / 2f;
        // The black copy, offset by 1px and drawn first, acts as a drop shadow under the white
        // text.
        font.DrawText(spriteBatch, label, new Vector2(tx + 1, ty + 1), Color.Black);
        font.DrawText(spriteBatch, label, new Vector2(tx, ty), Color.White);
    }

    private static void DrawCircularProgressRing(
        SpriteBatch spriteBatch,
        Texture2D pixel,
        int centerX,
        int centerY,
        int outerRadius,
        int thickness,
        float progress01,
        Color fillColor,
        Color bgColor)
    {
        // Progress outside 0..1 is clamped, so the sweep never goes past a full turn or below
        // zero.
        float fraction = Math.Clamp(progress01, 0f, 1f);
        float sweepRad = fraction * MathF.PI * 2f;
        int outerR = outerRadius;
        int innerR = outerR - thickness;

        // Feather the inner/outer edges over ~1px so the arc reads as smooth rather than
        // pixel-stepped, and apply the same coverage to both the progress
        // and the unfilled background ring.
        float fullInner = innerR - 0.5f;
        float fullOuter = outerR + 0.5f;

        // The scan runs one pixel beyond outerR on every side so the feathered outer edge is
        // included. With outerR 62 and thickness 6, innerR is 56, fullInner is 55.5 and fullOuter
        // is 62.5.
        for (int dy = -outerR - 1; dy <= outerR + 1; dy++)
        {
            for (int dx = -outerR - 1; dx <= outerR + 1; dx++)
            {
                float distance = MathF.Sqrt(dx * dx + dy * dy);
                // This quickly rejects pixels well outside the band before the coverage maths
                // runs.
                if (distance < fullInner - 1f || distance > fullOuter + 1f)
                    continue;
                float outerCoverage = Math.Clamp(fullOuter - distance + 0.5f, 0f, 1f);
                float innerCoverage = Math.Clamp(distance - fullInner + 0.5f, 0f, 1f);
                float radialCoverage = outerCoverage * innerCoverage;
                if (radialCoverage <= 0.01f)
                    continue;
                // Atan2(dx, -dy) gives 0 straight up, because screen y grows downward, and the
                // angle grows clockwise. The arc therefore fills clockwise from 12 o'clock.
                float angle = MathF.Atan2(dx, -dy);
                if (angle < 0)
                    angle += MathF.PI * 2f;
                // Angle and sweep are in radians, so multiplying by outerR turns the angular gap
                // into roughly a pixel distance at the rim, which feathers the arc's leading edge
                // over about 1px. For example, at progress 0.25 the sweep is π/2, and a pixel
                // exactly at π/2 gets 0.5 coverage.
                float arcCoverage = Math.Clamp((sweepRad - angle) * outerR + 0.5f, 0f, 1f);

                if (arcCoverage > 0.01f)
                {
                    spriteBatch.Draw(pixel,
                        new Rectangle(centerX + dx, centerY + dy, 1, 1),
                        fillColor * (radialCoverage * arcCoverage));
                }
                // A partly covered pixel gets both the fill and the background, with weights that
                // add up to the radial coverage. This keeps the ring at an even density across the
                // arc's edge.
                if (arcCoverage < 0.99f)
                {
                    spriteBatch.Draw(pixel,
                        new Rectangle(centerX + dx, centerY + dy, 1, 1),
                        bgColor * (radialCoverage * (1f - arcCoverage)));
                }
            }
        }
    }

    private void DrawWoodcuttingProgressBar(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font)
    {
        // Woodcutting takes 5 seconds total.
        float progress = Math.Clamp(_woodcuttingProgress / WoodcuttingDuration, 0f, 1f);
        DrawCircularProgressBelowPlayer(spriteBatch, pixel, font, progress, new Color(80, 200, 80), "Woodcutting");
    }

    /// <summary>
    /// Renders the circular water collection indicator BELOW the player.
    /// Mirrors DrawWoodcuttingProgressBar.
    /// </summary>
    private void DrawWaterCollectionProgressBar(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font)
    {
        float progress = Math.Clamp(_waterCollectionProgress / WaterCollectionDuration, 0f, 1f);
        DrawCircularProgressBelowPlayer(spriteBatch, pixel, font, progress, new Color(60, 140, 220), "Collecting Water");
    }

    // ==================== CAMPFIRE BUFF METHODS ====================
    
    /// <summary>
    /// Gets campfire at position for occupation check
    /// </summary>
    private (int x, int y, int status)? GetCampfireAtPosition(int x, int y)
    {
        foreach (var campfire in _campfireNpcIds.Values)
        {
            // Status 0 is a lit fire and status 1 is ashes, which matches how DrawCampfires
            // branches.
            if (campfire.status != 0) continue; // Skip ashes
            
            float distToCampfireX = Math.Abs(campfire.x - x);
            float distToCampfireY = Math.Abs(campfire.y - y);
            
            // If campfire is within 1.5 tiles, return it
            if (distToCampfireX <= 1.5f && distToCampfireY <= 1.5f)
            {
                return campfire;
            }
        }
        return null;
    }
    
    /// <summary>
    /// Gets set of occupied tiles including campfires
    /// </summary>
    private HashSet<(int, int)> GetOccupiedTilesWithCampfires(uint ignoreUid = 0)
    {
        var tiles = _worldState.GetOccupiedTiles(ignoreUid);
        
        // Add campfire tiles
        foreach (var campfire in _campfireNpcIds.Values)
        {
            // Every campfire blocks its tile, ashes included.
            tiles.Add((campfire.x, campfire.y));
        }
        
        return tiles;
    }
    
    private void UpdateCampfires()
    {
    }
    

    /// <summary>
    /// Draws campfires in the world - queues labels for UI layer
    /// </summary>
    private void DrawCampfires(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font)
    {
        if (_camera == null || _mapRenderer == null) return;
        
        // The list is cleared on every draw, so only fires that are lit this frame get labels.
        _campfireLabelPositions.Clear();

        foreach (var campfire in _campfireNpcIds.Values)
        {
            // Convert entity coordinates to screen position
            var worldPos = _mapRenderer.EntityToWorld(campfire.x, campfire.y);
            var worldScreen = _mapRenderer.WorldToScreen(worldPos);
            int centerX = (int)worldScreen.X;
            int centerY = (int)worldScreen.Y;
            
            if (campfire.status == 1)
            {
                // Draw ashes
                DrawCampfireAshes(spriteBatch, pixel, font, centerX, centerY);
            }
            else
            {
                // Queue label position for the UI layer
                _campfireLabelPositions.Add((centerX, centerY));
            }
        }
    }
    
    /// <summary>
    /// Draws campfire ashes
    /// </summary>
    private void DrawCampfireAshes(
        SpriteBatch spriteBatch,
        Texture2D pixel,
        SpriteFontBase font,
        int centerX,
        int centerY)
    {
        int ashesSize = 40;
        int ashesHeight = 14;
        int x = centerX - ashesSize / 2;
        int y = centerY - ashesHeight / 2 + 4;
        
        // Shadow
        spriteBatch.Draw(pixel, new Rectangle(x, y, ashesSize, ashesHeight), 
            new Color(50, 45, 40, 200));
        
        // Gray ash color
        spriteBatch.Draw(pixel, new Rectangle(x + 4, y + 2, ashesSize - 8, ashesHeight - 4), 
            new Color(70, 65, 60, 220));
        
        // Dark ash spots
        spriteBatch.Draw(pixel, new Rectangle(centerX - 8, centerY + 2, 8, 4), 
            new Color(40, 35, 15));
        spriteBatch.Draw(pixel, new Rectangle(centerX + 4, centerY, 10, 3), 
            new Color(35, 25, 18));
    }
    
    /// <summary>
    /// Campfire labels are drawn in the UI layer instead
    /// </summary>
    private void DrawCampfireLabels(SpriteBatch spriteBatch)
    {
    }

    /// <summary>
    /// Updates cursor type based on what's under the mouse
    /// </summary>
    private void UpdateCursorType(int mouseX, int mouseY)
    {
        // These are reset on every call. Only the attack branch sets them again.
        _hoveredMonsterUid = 0;
        var cursorType = CursorType.Normal;
        var keyboardState = Keyboard.GetState();
        bool holdingCtrlShift = keyboardState.IsKeyDown(Keys.LeftControl) || keyboardState.IsKeyDown(Keys.RightControl) ||
                                keyboardState.IsKeyDown(Keys.LeftShift) || keyboardState.IsKeyDown(Keys.RightShift);
        
        //Check if mouse is over UI first
        bool overUI = IsMouseOverUI(mouseX, mouseY);

        // A hovered NPC or Sob NPC keeps the normal cursor and suppresses the pickup and attack
        // checks.
        if (!overUI && _mapRenderer != null && !_inspectMode && !_isVending
            && GetNpcAtScreenPosition(mouseX, mouseY) == null
            && GetSobNpcAtScreenPosition(mouseX, mouseY) == null)
        {
            //Convert mouse to entity coordinates
            var (tileX, tileY) = _mapRenderer.ScreenToEntity(new Vector2(mouseX, mouseY));
            
            //Check for floor item first (pickup cursor)
            var hoveredItem = GetFloorItemAtScreenPosition(mouseX, mouseY, tileX, tileY, true);
            if (hoveredItem != null)
            {
                cursorType = CursorType.Pickup;
            }
            else
            {
                // No attack cursor while CTRL/SHIFT is held, in trade select mode,
                // or while click-to-move is suppressed.
                if (!holdingCtrlShift && !_tradeSelectMode && !_suppressClickToMoveUntilRelease)
                {
                    var hoveredPlayer = GetCombatTargetAtScreenPosition(mouseX, mouseY, tileX, tileY, false);
                    
                    //Show attack cursor over monsters only (not civilians or players)
                    if (hoveredPlayer != null && hoveredPlayer.IsMonster && !hoveredPlayer.IsDead && !hoveredPlayer.IsCivilian)
                    {
                        // Only while the local player is alive
                        var localPlayerCheck = _worldState.LocalPlayer;
                        if (localPlayerCheck != null && !localPlayerCheck.IsDead)
                        {
                            _hoveredMonsterUid = hoveredPlayer.UID;
                            cursorType = CursorType.Attack;
                        }
                    }
                }
            }
        }

        // Tell native OS cursor controller what to show
        if (Game.CursorManager != null)
        {
            Game.CursorManager.CurrentCursor = cursorType;
        }
    }

    /// <summary>
    /// Checks if mouse is over any UI element
    /// </summary>
    private bool IsMouseOverUI(int mouseX, int mouseY)
    {
        // UI layout capturing the pointer or hit by it
        if (_uiLayout.CapturesPointer || _uiLayout.HitTest(mouseX, mouseY))
            return true;

        // Title bar region (custom chrome)
        if (mouseY < Game1.TitleBarHeight) return true;

        // Registered UI input blockers
        if (UIInputBlocker.IsMouseOverUI(mouseX, mouseY))
            return true;

        // Other modal/UI navigation surfaces
        if (_dialogSystem != null && _dialogSystem.IsVisible) return true;
        if (_messageBoxUI != null && _messageBoxUI.IsVisible) return true;
        if (_travelConfirmDialog != null && _travelConfirmDialog.IsVisible) return true;
        if (_voiceChatConsentDialog != null && _voiceChatConsentDialog.IsVisible) return true;
        if (_activeAmountDialog != null && _activeAmountDialog.IsVisible) return true;

        // Panel windows that overlay ground during open state
        if (_inventoryWindow?.IsMouseOver(mouseX, mouseY) ?? false) return true;
        if (_statusWindow != null && _statusWindow.IsMouseOver(mouseX, mouseY)) return true;
        if (_craftingWindow != null && _craftingWindow.IsVisible) return true;
        if (_cookingWindow != null && _cookingWindow.IsVisible) return true;
        if (_composeWindow != null && _composeWindow.IsVisible) return true;
        // Trade window - only block the window region, not the whole screen
        if (_tradeWindow != null && _tradeWindow.IsVisible && _tradeWindow.IsMouseOver(mouseX, mouseY)) return true;
        if (_warehouseWindow != null && _warehouseWindow.IsVisible) return true;
        if (_materialBankerWindow != null && _materialBankerWindow.IsVisible) return true;
        if (_vendorConfirmDialog != null && _vendorConfirmDialog.IsVisible) return true;

        // Options window - only block the window region, not the whole screen
        if (_optionsWindow != null && _optionsWindow.IsVisible && _optionsWindow.IsMouseOver(mouseX, mouseY))
            return true;

        // Mesh viewer panel while it is open
        if (_showMeshViewer && IsMouseOverMeshViewer(mouseX, mouseY))
            return true;

        //Bottom command bar region
        int viewY = Game.GraphicsDevice.Viewport.Height;
        // The bottom 80 px of the viewport always counts as UI.
        if (mouseY >= viewY - 80) return true; // approximate status bar

        return false;
    }

    /// <summary>
    /// Advances the death fade timer for each dead monster, fires the
    /// BodyDisapear effect at 4 s, lowers opacity from 1.0 to 0 over the final second,
    /// and removes the entity from world state at the 5 s mark.
    /// </summary>
    private void UpdateDeathLifecycle(float deltaTime)
    {
        _pendingBowDeaths.Update(deltaTime);

        DateTime now = DateTime.Now;
        foreach (Player p in _worldState.Players)
        {
            if (!p.IsMonster || p.IsCivilian || !p.IsDead)
                continue;
            // A dead monster with no recorded DeathTime never fades or gets removed here.
            if (p.DeathTime == default)
                continue;

            double elapsed = (now - p.DeathTime).TotalSeconds;
            if (elapsed >= 4.0 && !p.CorpseDisappearStarted)
            {
                p.CorpseDisappearStarted = true;
                // Play the body-vanish effect.
                _effectManager?.Play("BodyDisapear", (ushort)Math.Clamp(p.VisualX, 0, ushort.MaxValue), (ushort)Math.Clamp(p.VisualY, 0, ushort.MaxValue));
            }
            // Fully opaque until 4 s, then fades out linearly until 5 s.
            p.CorpseOpacity = (float)Math.Clamp(5.0 - elapsed, 0.0, 1.0);
            if (elapsed >= 5.0)
            {
                _worldState.RemoveEntity(p.UID);
            }
        }
    }

    /// <summary>
    /// Completes the pending bow death for the monster and, if it is a dead monster,
    /// moves its death time back so the corpse fade starts right away.
    /// </summary>
    private bool RetainMonsterForFade(uint uid)
    {
        _pendingBowDeaths.Complete(uid);

        Player? p = _worldState.GetPlayer(uid);
        // The method returns true only for a dead monster that is not a civilian. The pending bow
        // death is completed for any uid.
        if (p == null || !p.IsMonster || p.IsCivilian || !p.IsDead)
            return false;

        // Death time is at most four seconds ago, so the fade begins immediately.
        DateTime pendingBirthday = DateTime.Now.AddSeconds(-4);
        // The death time only ever moves earlier, never later. A monster that died 1 s ago is set
        // to 4 s ago, so it fades now and is removed about a second later.
        if (p.DeathTime > pendingBirthday)
            p.DeathTime = pendingBirthday;
        return true;
    }

    /// <summary>
    /// Thin wrapper that draws a 1px-pixel rectangle at the given bounds.
    /// </summary>
    private void DrawHealthBarRect(SpriteBatch spriteBatch, float x, float y, float width,
        float height, Color color)
    {
        Texture2D? pixel = Game.Pixel;
        // A rectangle with zero or negative width is skipped. Height is passed through unchanged.
        if (pixel == null || width <= 0)
            return;
        spriteBatch.Draw(pixel, new Rectangle((int)x, (int)y, (int)width, (int)height), color);
    }
}
