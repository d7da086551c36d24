/*
 * Runs the client side of vending, trading, warehouse silver, map switching and map weather for
 * the world scene. Vending and trade handlers send a packet and then change local window state at
 * once, and the silver, CP and price prompts go through an amount dialog held in
 * _activeAmountDialog. A map switch has two steps: LoadMapForId starts the load and records the
 * pending ID, and CompletePreparedMapSetup later pushes the new map into movement, camera, covers,
 * NPC preloads and weather. Weather comes from mapWeather.ini: LoadMapWeatherConfig fills
 * _mapBaseWeather and _mapWeatherZones, and map loads and UpdateWeatherZone swap the active
 * layers, using _currentForcedWeather as the record of what was added.
 */
using RenraDex.Core.Maps;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.UI;
using RenraDex.Game.Rendering;
using RenraDex.Core.Movement;
using RenraDex.Core.Network.Cryptography;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MouseState = Microsoft.Xna.Framework.Input.MouseState;
using FontStashSharp;
using RenraDex.Game.Content;
using RenraDex.Core;

namespace RenraDex.Game.Scenes;

/// <summary>
/// World scene - main gameplay scene where the player interacts with the game world.
/// </summary>
public partial class WorldScene : Scene
{
    /// <summary>
    /// Quit vending mode - sends packet and reverts client state.
    /// </summary>
    private void QuitVending()
    {
        // With no local player this returns before any packet is sent, and none of the vending
        // fields are reset.
        if (_worldState.LocalPlayer == null) return;
        // The stop packet goes out first and local state is cleared right after it, without
        // waiting for any server reply.
        _networkManager.SendRaw(MsgAction.CreateStopVending(_worldState.LocalPlayer.UID));
        _isVending = false;
        _vendorNpcUID = 0;
        _vendorAwaitingItemSelection = false;
        _pendingVendorStart = false;
        _vendorWalkStarted = false;
        _vendorSetupWindow?.Reset();
        // Clearing the interceptor means inventory clicks are no longer routed through the hook
        // that was set while vending.
        if (_inventoryWindow != null)
            _inventoryWindow.ItemClickInterceptor = null;
        _worldState.LocalPlayer.IsWaving = false;
        LogFile.Write("[Vendor] Sent StopVending");
    }

    /// <summary>
    /// Anchors a 110x36 button at the bottom right, above a 120-pixel HUD band. For a 1280x720
    /// viewport: x = 1280-110-10 = 1160 and y = 720-120-36-10 = 554.
    /// </summary>
    private Rectangle GetQuitVendingRect()
    {
        var viewport = Game.GraphicsDevice.Viewport;
        const int rightMargin = 10;
        const int bottomMargin = 10;
        const int hudHeight = 120;
        const int height = 36;
        const int width = 110;
        int x = viewport.Width - width - rightMargin;
        int y = viewport.Height - hudHeight - height - bottomMargin;
        return new Rectangle(x, y, width, height);
    }

    /// <summary>
    /// Runs every frame and compares against _previousMouseState, so a click is seen only on the
    /// frame the button goes down.
    /// </summary>
    private void UpdateQuitVendingButton()
    {
        var mouse = Mouse.GetState();
        if (!_isVending)
        {
            // Turning off the hover also turns off the bright colours in DrawQuitVendingIcon.
            // Through the &=, the held flag stays true only while the left button is still down,
            // and it cannot become true again here.
            _quitVendingHovered = false;
            // The press that quit vending stays off the Survival button under it until released.
            _quitVendingPressHeld &= mouse.LeftButton == ButtonState.Pressed;
            return;
        }

        var rect = GetQuitVendingRect();
        // The right and bottom edges are excluded, the same half-open test as Rectangle.Contains.
        _quitVendingHovered = mouse.X >= rect.X && mouse.X < rect.Right &&
                             mouse.Y >= rect.Y && mouse.Y < rect.Bottom;

        // Only the released-to-pressed edge counts, so holding the button over the rect sends one
        // stop packet, not one per frame.
        if (mouse.LeftButton == ButtonState.Pressed &&
            _previousMouseState.LeftButton == ButtonState.Released && _quitVendingHovered)
        {
            QuitVending();
            // This is set after QuitVending has made _isVending false, so on the next frame the
            // early branch keeps masking the same press until it is released.
            _quitVendingPressHeld = true;
        }
    }

    private void DrawQuitVendingIcon(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
    {
        var font = fontSystem.GetFont(13f);
        var rect = GetQuitVendingRect();

        // Background
        var bgColor = _quitVendingHovered
            ? new Color(160, 50, 50, 240)
            : new Color(100, 30, 30, 210);
        // The pixel texture is stretched over the whole rect to fill the background.
        spriteBatch.Draw(pixel, rect, bgColor);

        // Red border
        var borderColor = _quitVendingHovered
            ? new Color(230, 110, 110, 255)
            : new Color(180, 80, 80, 255);
        // Four 2-pixel strips are drawn inside the rect, so the border does not grow the button
        // past its hit area.
        spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Y, rect.Width, 2), borderColor);
        spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Bottom - 2, rect.Width, 2), borderColor);
        spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Y, 2, rect.Height), borderColor);
        spriteBatch.Draw(pixel, new Rectangle(rect.Right - 2, rect.Y, 2, rect.Height), borderColor);

        // Text
        font.DrawText(spriteBatch, "Quit Vending", new Vector2(rect.X + 12, rect.Y + 9), Color.White);
    }

    private void OnVendorRemoveItem(uint itemUID)
    {
        // The packet goes out first and the slot is emptied locally at once, without a server
        // confirmation.
        _networkManager.SendRaw(MsgItemUsage.CreateRemoveVendingItem(itemUID));
        _vendorSetupWindow?.RemoveItemFromSlot(itemUID);
        LogFile.Write($"[Vendor] Sent RemoveVendingItem: {itemUID}");
    }

    private void OnVendorItemSelected(Core.Models.Items.GameItem item)
    {
        // The flag is cleared before the checks, so a rejected item still ends the selection step.
        _vendorAwaitingItemSelection = false;

        // Locked and Inscribed are read as flags, and any nonzero value blocks the sale.
        if (item.Bound || item.Locked != 0 || item.Inscribed != 0)
        {
            DebugConsole.Instance.Log("Cannot sell bound, locked, or inscribed items.");
            return;
        }

        // With no setup window the capacity check is skipped. The limit in the message comes from
        // whatever HasEmptySlot decides.
        if (_vendorSetupWindow != null && !_vendorSetupWindow.HasEmptySlot())
        {
            DebugConsole.Instance.Log("Booth is full (20 items max).");
            return;
        }

        // The first callback passes useCPs false and the second passes true, matching the button
        // labels Gold and CPs in that order.
        _vendorConfirmDialog?.Show(
            "Choose currency for this item:",
            "Currency",
            () => ShowVendorPriceDialog(item, false),
            () => ShowVendorPriceDialog(item, true),
            "Gold",
            "CPs");
    }

    private void ShowVendorPriceDialog(Core.Models.Items.GameItem item, bool useCPs)
    {
        string currencyName = useCPs ? "CPs" : "Gold";

        // The trade and vendor prompts share one dialog, created only when the field is null. The
        // warehouse path sets the field back to null, so a new dialog can be created here later.
        _activeAmountDialog ??= new AmountInputDialog();
        _activeAmountDialog.Show(
            "Set Price",
            $"Enter price in {currencyName}:",
            maxAmount: 999999999,
            onConfirm: price =>
            {
                // A price of zero sends nothing. The 999999999 limit is below uint.MaxValue, so a
                // price inside it keeps its value through the uint cast.
                if (price > 0)
                {
                    _networkManager.SendRaw(MsgItemUsage.CreateAddVendingItem(item.UID, (uint)price, useCPs: useCPs));
                    // The slot is filled locally right after sending, with the same price and
                    // currency that went into the packet.
                    _vendorSetupWindow?.AddItemToSlot(item.UID, item.ItemID, (uint)price, useCPs, item);
                    LogFile.Write($"[Vendor] Sent AddVendingItem: {item.UID} price={price} {currencyName}");
                }
            },
            onCancel: null);
    }

    private void OnVendorBuyItem(uint itemUID, uint vendorNpcUID)
    {
        // Only a packet is sent. No local booth or inventory state changes here.
        _networkManager.SendRaw(MsgItemUsage.CreateBuyVendingItem(itemUID, vendorNpcUID));
        LogFile.Write($"[Vendor] Sent BuyVendingItem: item={itemUID} vendor={vendorNpcUID}");
    }

    private void OnTradeConfirm()
    {
        // Send trade completion
        _networkManager.SendRaw(MsgTrade.CreateCompleteTrade());
        // Nothing local is reset on confirm, unlike cancel. The trade window stays as it is.
        DebugConsole.Instance.Log("Trade: Confirmed");
    }

    private void OnTradeCancel()
    {
        // The close packet goes first, then local trade state is reset without waiting for a
        // reply.
        _networkManager.SendRaw(MsgTrade.CreateCloseTrade());
        // Reset local state immediately so the window can be reused without restart.
        _tradeWindow?.Close();
        _tradeSelectMode = false;
        _tradePartnerUID = 0;
        DebugConsole.Instance.Log("Trade: Cancelled");
    }

    private void OnTradeAddSilver(uint amount)
    {
        // An amount of zero means "ask the user". Any other amount is sent as given.
        if (amount == 0)
        {
            // Show one-time dialog for silver input
            _activeAmountDialog ??= new AmountInputDialog();
            // The prompt and the limit both read the player's Money at the time the dialog opens.
            // With no local player, both show 0.
            _activeAmountDialog.Show(
                "Add Silver",
                $"How much silver to offer? (You have {_worldState.LocalPlayer?.Money ?? 0:N0})",
                maxAmount: (long)(_worldState.LocalPlayer?.Money ?? 0),
                onConfirm: (long inputAmount) =>
                {
                    if (inputAmount > 0)
                    {
                        _networkManager.SendRaw(MsgTrade.CreateAddMoney((uint)inputAmount));
                        // Only this dialog path adds the silver to the local trade window.
                        _tradeWindow?.AddMySilver((uint)inputAmount);
                    }
                });
        }
        else
        {
            // Direct add (for preset amounts)
            _networkManager.SendRaw(MsgTrade.CreateAddMoney(amount));
        }
    }

    private void OnTradeAddCP(uint amount)
    {
        if (amount == 0)
        {
            // Show one-time dialog for CP input
            _activeAmountDialog ??= new AmountInputDialog();
            // Same flow as silver, but the limit comes from ConquerPoints and the packet is the CP
            // variant.
            _activeAmountDialog.Show(
                "Add CPs",
                $"How many CPs to offer? (You have {_worldState.LocalPlayer?.ConquerPoints ?? 0:N0})",
                maxAmount: (long)(_worldState.LocalPlayer?.ConquerPoints ?? 0),
                onConfirm: (long inputAmount) =>
                {
                    if (inputAmount > 0)
                    {
                        _networkManager.SendRaw(MsgTrade.CreateAddConquerPoints((uint)inputAmount));
                        _tradeWindow?.AddMyConquerPoints((uint)inputAmount);
                    }
                });
        }
        else
        {
            // Direct add (for preset amounts)
            _networkManager.SendRaw(MsgTrade.CreateAddConquerPoints(amount));
        }
    }

    /// <summary>
    /// Handle warehouse deposit button click - request warehouse money and show dialog.
    /// </summary>
    private void OnWarehouseSilverButtonClicked()
    {
        try
        {
            // Clicks are ignored unless the warehouse window exists and is showing.
            if (_warehouseWindow == null || !_warehouseWindow.IsVisible)
                return;

            // Request warehouse balance before showing deposit dialog
            var requestPacket = MsgItemUsage.CreateShowWarehouseMoney();
            // The balance request is sent, but the dialog opens right away. For a deposit the
            // limit comes from the player's Money, not from this reply.
            _networkManager.SendRaw(requestPacket);

            // Show amount input dialog for deposit
            ShowSilverAmountDialog(isDeposit: true);

            LogFile.Write("[Warehouse] Deposit button clicked, showing amount dialog");
        }
        catch (System.Exception ex)
        {
            LogFile.Error("[Warehouse] Error handling deposit button click: " + ex.Message);
        }
    }

    /// <summary>
    /// Handle warehouse withdraw button click - request warehouse money and show dialog.
    /// </summary>
    private void OnWarehouseWithdrawButtonClicked(long amount)
    {
        try
        {
            if (_warehouseWindow == null || !_warehouseWindow.IsVisible)
                return;

            // If amount is -1, it means the user clicked withdraw without entering amount, so request balance
            if (amount == -1)
            {
                // Request warehouse balance before showing withdraw dialog
                var requestPacket = MsgItemUsage.CreateShowWarehouseMoney();
                _networkManager.SendRaw(requestPacket);

                // Show amount input dialog for withdrawal
                ShowSilverAmountDialog(isDeposit: false);

                LogFile.Write("[Warehouse] Withdraw button clicked, showing amount dialog");
            }
        }
        catch (System.Exception ex)
        {
            LogFile.Error("[Warehouse] Error handling withdraw button click: " + ex.Message);
        }
    }

    /// <summary>
    /// Show amount input dialog for silver deposit/withdraw.
    /// </summary>
    private void ShowSilverAmountDialog(bool isDeposit)
    {
        try
        {
            string title = isDeposit ? "Deposit Silver" : "Withdraw Silver";
            string prompt = isDeposit ? "Enter amount to deposit:" : "Enter amount to withdraw:";
            
            // Deposit is limited by the silver the player carries, withdraw by the stored
            // warehouse balance. A null player gives a limit of 0.
            long maxAmount = isDeposit
                ? (long)(_worldState.LocalPlayer?.Money ?? 0)
                : _warehouseSilverBalance;

            // Unlike the trade and vendor prompts, a new dialog is made each time. It is stored in
            // the field only after Show returns.
            var dialog = new AmountInputDialog();
            dialog.Show(
                title,
                prompt,
                maxAmount,
                (long amount) =>
                {
                    // Zero or negative amounts send nothing, but the field is still cleared below.
                    if (amount > 0)
                    {
                        if (isDeposit)
                        {
                            // The amount is positive here, so the ulong cast keeps its value.
                            var packet = MsgItemUsage.CreateDepositWarehouse((ulong)amount);
                            _networkManager.SendRaw(packet);
                            Audio.SoundManager.Instance.PlayCoins();
                            LogFile.Write($"[Warehouse] Depositing {amount} silver");
                        }
                        else
                        {
                            var packet = MsgItemUsage.CreateWarehouseWithdraw((ulong)amount);
                            _networkManager.SendRaw(packet);
                            Audio.SoundManager.Instance.PlayCoins();
                            LogFile.Write($"[Warehouse] Withdrawing {amount} silver");
                        }
                    }
                    // Both confirm and cancel set the shared field to null, so the next prompt
                    // that uses ??= creates a new dialog.
                    _activeAmountDialog = null;
                },
                () =>
                {
                    _activeAmountDialog = null;
                });

            _activeAmountDialog = dialog;
        }
        catch (System.Exception ex)
        {
            LogFile.Error("[Warehouse] Error showing amount dialog: " + ex.Message);
        }
    }

    /// <summary>
    /// Load a map by ID - called when server sends ShowRole or teleport changes maps.
    /// </summary>
    private void LoadMapForId(int mapId)
    {
        // The using declaration ends the measurement when this method returns, so it times only
        // the start of the load, not CompletePreparedMapSetup.
        using var mapSwitching = FrameDiagnostics.Measure("MapSwitch");
        if (_mapLoader == null)
        {
            LogFile.Write($"[WorldScene] ERROR: MapLoader not initialized, cannot load map {mapId}");
            return;
        }

        // Skip if already loaded
        if (_mapLoader.CurrentMapId == mapId && _mapLoader.IsMapLoaded)
        {
            LogFile.Write($"[WorldScene] Map {mapId} already loaded, skipping");
            return;
        }

        // Clear live QualarexBian instances before changing maps
        ClearLiveQualarexInstances();
        
        // Clear Male companions from previous map
        ClearMaleCompanions();

        // Reset NPC preload tracking for new map
        _npcPreloadRequested = false;
        _npcPreloadTimeout = 0f;
        _waitingForNpcPreloadAfterTeleport = false;
        _earlyNpcMeshList = null;

        // Reset loading tip
        _currentLoadingTip = null;

        LogFile.Write($"[WorldScene] Loading map for ID: {mapId}");
        DebugConsole.Instance.Log($"Loading map {mapId}...");

        // BeginLoadMapById's result and the map ID are kept in fields for the later setup step,
        // which takes the map ID and a success flag.
        _preparedMapSetupPending = _mapLoader.BeginLoadMapById(mapId);
        _preparedMapSetupId = mapId;
    }


    private void CompletePreparedMapSetup(int mapId, bool success)
    {
        // For map 61002 a failure clears the preview, paths, queued jump and minimap, sets
        // _measuredMapFailed and returns. This branch never reaches the generic failure handling,
        // so the walkable layer is not set to null here.
        if (mapId == 61002 && !success)
        {
            DisposeMeasuredMapPreview();
            _measuredMapFailed = true;
            _movementController?.ClearPath();
            _movementController?.ClearQueuedJump();
            _minimap?.Clear();
            LogFile.Write("[IndependentPalace] Navigation could not be loaded; world remains closed.");
            return;
        }

        if (success)
        {
            LogFile.Write($"[WorldScene] Map {mapId} loaded successfully");
            DebugConsole.Instance.Log($"Map {mapId} loaded: {_mapLoader.CurrentMap?.Header.Name}");

            // Reset animation counters after heavy loading (unlocks animations after preload)
            _mapRenderer?.ResetAnimations();

            // Update movement controller with new map's walkable layer BEFORE preloads
            if (_movementController != null && _mapLoader.CurrentMap != null)
            {
                _movementController.SetWalkableLayer(_mapLoader.CurrentMap.Walkable);
                LogFile.Write($"[WorldScene] Updated movement controller with walkable layer ({_mapLoader.CurrentMap.Walkable.Width}x{_mapLoader.CurrentMap.Walkable.Height})");
            }

            // Trigger minimap generation (needs terrain dimensions → deferred to Update())
            _minimapNeedsGeneration = true;

            // Preload NPCs on the new map.
            // Collect unique mesh IDs then issue priority preload for each.
            var uniqueMeshes = new HashSet<ushort>();
            foreach (var npc in _worldState.Npcs)
                if (npc.Mesh > 0) uniqueMeshes.Add(npc.Mesh);
            foreach (var sob in _worldState.SobNpcs)
                if (sob.Mesh > 0) uniqueMeshes.Add(sob.Mesh);

            var meshList = new List<ushort>(uniqueMeshes);
            if (meshList.Count > 0)
            {
                LogFile.Write($"[WorldScene] Preloading {meshList.Count} NPC models for map {mapId} (via priority routing)");
                FlushNpcMeshPreload(meshList);
            }

            // Initialize teleport effects system for new map
            if (_teleportEffectSystem != null && _mapLoader.CurrentMap != null)
            {
                _teleportEffectSystem.SetTeleportZones(_mapLoader.CurrentMap.Teleports.Teleports);
                _lastTeleportId = -1; // Reset teleport tracking on map change
                LogFile.Write($"[WorldScene] Teleport effects initialized for map {mapId}");
            }

            // Spawn composed covers for the new map
            if (_composedCoverSystem != null && _mapLoader.CurrentMap != null)
            {
                // Covers and vendor booth cover IDs are both cleared before the new map's covers
                // spawn, so nothing from the old map stays.
                _composedCoverSystem.Clear();
                _vendorBoothCoverIds.Clear();
                foreach (var cover in _mapLoader.CurrentMap.ComposedCovers.Items)
                {
                    _composedCoverSystem.SpawnCover(cover);
                }
                LogFile.Write($"[WorldScene] Loaded {_mapLoader.CurrentMap.ComposedCovers.Items.Count} composed covers for map {mapId}");
            }

            // Update camera bounds for new map
            if (_mapLoader.CurrentMap != null)
            {
                int mapWidth = _mapLoader.CurrentMap.Header.Width;
                int mapHeight = _mapLoader.CurrentMap.Header.Height;
                
                // Both the renderer and the camera take the header size in tiles.
                _mapRenderer?.SetMapBounds(mapWidth, mapHeight);
                _camera?.SetMapBounds(mapWidth, mapHeight);
                LogFile.Write($"[WorldScene] Camera bounds set to {mapWidth}x{mapHeight} tiles");
            }

            // Queue city intro effect for this map
            // The effect will fire after the curtain opens
            if (_cityIntroEffect != null)
            {
                var mapEntry = MapRegistry.GetMapEntry(mapId);
                // The name is chosen in this order: registry display name, then the map header
                // name, then "Map {id}".
                _pendingCityIntroName = mapEntry?.DisplayName ?? _mapLoader.CurrentMap?.Header.Name ?? $"Map {mapId}";
                LogFile.Write($"[WorldScene] City intro effect queued for: {_pendingCityIntroName} (will fire after curtain opens)");
            }

            // ============================================================
            // WEATHER CHANGE ON MAP LOAD
            // ============================================================
            // Clear all current forced weather types from the old map
            foreach (var oldWeather in _currentForcedWeather)
                _weatherSystem?.RemoveWeather(oldWeather);
            _currentWeatherZone = null;

            // Apply new map's base weather (always-on)
            if (_mapBaseWeather.TryGetValue(mapId, out var baseWeathers))
            {
                // The stored array is used directly as the current list, and it is not changed
                // here.
                _currentForcedWeather = baseWeathers;
                foreach (var w in baseWeathers)
                    _weatherSystem?.AddWeather(w);
            }
            else
            {
                // A map with no base entry ends up with no forced weather.
                _currentForcedWeather = Array.Empty<WeatherType>();
            }
        }
        else
        {
            LogFile.Write($"[WorldScene] WARNING: Failed to load map {mapId} - map may not be converted yet");
            DebugConsole.Instance.LogError($"Map {mapId} not found in registry - using placeholder");
            // Clear walkable layer and minimap so stale data from previous map doesn't persist
            _movementController?.SetWalkableLayer(null);
            _minimap?.Clear();
        }
    }

    /// <summary>
    /// Load weather configuration from mapWeather.ini.
    /// Format:
    ///   {MapID}={WeatherType1},{WeatherType2},...  — base weather for the whole map
    ///   [{MapID}]                                    — named section for zone definitions
    ///   Name/Weather/Mode/Polygon entries            — weather zones within the map
    /// </summary>
    private void LoadMapWeatherConfig()
    {
        string? configText = null;
        
        // Try loading from GameContentManager first (resolves zip/folder/direct)
        if (GameContentManager.IsInitialized)
        {
            // The content manager is tried first. A null result falls back to the file under the
            // content root.
            configText = GameContentManager.ReadText("config/mapWeather.ini");
        }
        
        if (configText == null)
        {
            string directPath = System.IO.Path.Combine(Game.Content.RootDirectory, "config", "mapWeather.ini");
            if (!RenraDex.Core.Content.ContentFile.Exists(directPath))
            {
                LogFile.Write($"[WorldScene] mapWeather.ini not found");
                // A missing file leaves both weather dictionaries unchanged.
                return;
            }
            configText = RenraDex.Core.Content.ContentFile.ReadAllText(directPath);
        }
        
        try
        {
            // Splitting on '\n' leaves any '\r' at the end of a line, and the Trim below removes
            // it.
            var lines = configText.Split('\n');
            int mapCount = 0;
            int zoneCount = 0;

            // State for parsing named zone sections like [3071]
            int currentSectionMapId = -1;
            string? zoneName = null;
            string? zoneWeatherStr = null;
            string? zoneModeStr = null;
            string? zonePolygonStr = null;

            void FlushZone()
            {
                // A pending zone is kept only inside a numeric section and only if it has a
                // Polygon line.
                if (currentSectionMapId < 0 || zonePolygonStr == null) return;

                var zone = new WeatherZone
                {
                    Name = zoneName ?? "",
                    IsAdditive = string.Equals(zoneModeStr, "add", StringComparison.OrdinalIgnoreCase),
                    Polygon = ParseWeatherPolygon(zonePolygonStr),
                };

                // Parse weather: "Rain" or "LeafFall,MagicalDust" or "none"
                if (zoneWeatherStr != null && !string.Equals(zoneWeatherStr, "none", StringComparison.OrdinalIgnoreCase))
                {
                    var weathers = new List<WeatherType>();
                    foreach (var wPart in zoneWeatherStr.Split(','))
                    {
                        if (Enum.TryParse<WeatherType>(wPart.Trim(), ignoreCase: true, out var wt) && wt != WeatherType.None)
                            weathers.Add(wt);
                    }
                    zone.Weathers = weathers.ToArray();
                }

                // Zones with fewer than three parsed points are dropped without a log line.
                if (zone.Polygon.Count >= 3)
                {
                    if (!_mapWeatherZones.TryGetValue(currentSectionMapId, out var zones))
                    {
                        zones = new List<WeatherZone>();
                        _mapWeatherZones[currentSectionMapId] = zones;
                    }
                    zones.Add(zone);
                    zoneCount++;
                }

                // Reset zone context
                zoneName = null;
                zoneWeatherStr = null;
                zoneModeStr = null;
                zonePolygonStr = null;
            }

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(";") || trimmed.StartsWith("#"))
                    continue;

                // Section header: [MapID] — flush any pending zone
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    // A header first flushes the previous section's pending zone under the old map
                    // ID, then switches sections.
                    FlushZone();

                    var sectionStr = trimmed.Substring(1, trimmed.Length - 2).Trim();
                    // A header that is not a number sets -1, so the key lines after it are read as
                    // top-level MapID entries.
                    if (int.TryParse(sectionStr, out int sectionMapId))
                        currentSectionMapId = sectionMapId;
                    else
                        currentSectionMapId = -1;
                    continue;
                }

                int eqIndex = trimmed.IndexOf('=');
                // Lines without '=' or with an empty key are skipped.
                if (eqIndex <= 0) continue;

                string key = trimmed.Substring(0, eqIndex).Trim();
                string value = trimmed.Substring(eqIndex + 1).Trim();

                // Inside a zone section: parse zone definition
                if (currentSectionMapId >= 0)
                {
                    // Keys are matched without regard to case, and any other key is ignored.
                    // Without a new Name line, a second Polygon overwrites the first instead of
                    // starting another zone.
                    switch (key.ToLowerInvariant())
                    {
                        case "name":
                            // A new "Name" ends the previous zone (if any) and starts a new one
                            if (zoneName != null) FlushZone();
                            zoneName = value;
                            break;
                        case "weather":
                            zoneWeatherStr = value;
                            break;
                        case "mode":
                            zoneModeStr = value;
                            break;
                        case "polygon":
                            zonePolygonStr = value;
                            break;
                    }
                    continue;
                }

                // Top-level entry: MapID=weather1,weather2,...
                if (int.TryParse(key, out int mapId))
                {
                    var weatherList = new List<WeatherType>();
                    var weatherParts = value.Split(',');
                    foreach (var part in weatherParts)
                    {
                        var trimmedWeather = part.Trim();
                        // Unknown weather names are skipped and None is filtered out: "Rain, Foo,
                        // None" gives [Rain].
                        if (Enum.TryParse<WeatherType>(trimmedWeather, ignoreCase: true, out var wt))
                        {
                            if (wt != WeatherType.None)
                                weatherList.Add(wt);
                        }
                    }

                    // A line with no valid weather adds no entry. A repeated map ID overwrites the
                    // earlier array.
                    if (weatherList.Count > 0)
                    {
                        _mapBaseWeather[mapId] = weatherList.ToArray();
                        mapCount++;
                    }
                }
            }

            // Flush the final zone at end of file
            FlushZone();

            LogFile.Write($"[WorldScene] Loaded {mapCount} base weather + {zoneCount} weather zones from mapWeather.ini");
        }
        catch (Exception ex)
        {
            // Entries parsed before an exception stay in the dictionaries.
            LogFile.Write($"[WorldScene] Error parsing mapWeather.ini: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads "x,y;x,y;..." pairs. Empty segments and malformed pairs are skipped, so
    /// "10,20;30,40;bad;50" gives two points.
    /// </summary>
    private static List<(int x, int y)> ParseWeatherPolygon(string value)
    {
        var points = new List<(int x, int y)>();
        foreach (string pair in value.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var coords = pair.Split(',');
            if (coords.Length == 2 && int.TryParse(coords[0].Trim(), out int x)
                && int.TryParse(coords[1].Trim(), out int y))
            {
                points.Add((x, y));
            }
        }
        return points;
    }

    // ============================================================
    // WEATHER ZONE HELPERS
    // ============================================================

    /// <summary>Point-in-polygon using ray casting.</summary>
    private static bool IsPointInWeatherPolygon(int x, int y, List<(int x, int y)> polygon)
    {
        // With fewer than three points there is no area, so the point is treated as outside.
        if (polygon.Count < 3) return false;
        bool inside = false;
        int j = polygon.Count - 1;
        for (int i = 0; i < polygon.Count; i++)
        {
            // The edge is counted only when it straddles y, with one end below and the other at or
            // above. That also makes the two y values differ, so the division is never by zero.
            // The crossing must lie strictly left of x. For the square (0,0),(10,0),(10,10),(0,10)
            // and the point (5,5), only the left edge crosses at x=0 < 5, so the point is inside.
            if ((polygon[i].y < y && polygon[j].y >= y || polygon[j].y < y && polygon[i].y >= y) &&
                polygon[i].x + (float)(y - polygon[i].y) / (polygon[j].y - polygon[i].y) * (polygon[j].x - polygon[i].x) < x)
                inside = !inside;
            // j trails i, so each step tests the edge from the previous vertex to the current one,
            // starting with the closing edge from the last vertex to the first.
            j = i;
        }
        return inside;
    }

    /// <summary>Check zone membership, update base weather, and remove zone weathers on transition out.</summary>
    private void UpdateWeatherZone(int mapId, int playerX, int playerY)
    {
        // With no weather system this returns before _currentWeatherZone changes.
        if (_weatherSystem == null) return;

        WeatherZone? newZone = null;
        if (_mapWeatherZones.TryGetValue(mapId, out var zones))
        {
            // The first matching zone in file order wins where zones overlap.
            foreach (var zone in zones)
            {
                if (IsPointInWeatherPolygon(playerX, playerY, zone.Polygon))
                {
                    newZone = zone;
                    break;
                }
            }
        }

        // Staying in the same zone object changes nothing, so calling this every frame only costs
        // the polygon tests.
        if (newZone == _currentWeatherZone) return;

        // Remove all current weather layers
        foreach (var oldWeather in _currentForcedWeather)
            _weatherSystem.RemoveWeather(oldWeather);

        // Start with base weather for the map
        _mapBaseWeather.TryGetValue(mapId, out var baseWeathers);
        // A map with no base entry falls back to an empty list.
        var fallback = baseWeathers ?? Array.Empty<WeatherType>();

        if (newZone == null)
        {
            // Exiting all zones → use base weather
            _currentForcedWeather = fallback;
        }
        else if (newZone.IsAdditive)
        {
            // "add" mode: base weather + zone weather (dedup)
            var combined = new HashSet<WeatherType>(fallback);
            // The set removes repeats: base [Rain] with zone [Rain, LeafFall] gives {Rain,
            // LeafFall}.
            foreach (var w in newZone.Weathers)
                combined.Add(w);
            _currentForcedWeather = combined.Count > 0 ? combined.ToArray() : Array.Empty<WeatherType>();
        }
        else
        {
            // "replace" mode (default): zone weather replaces base weather entirely
            _currentForcedWeather = newZone.Weathers;
        }

        // All old layers were removed above, so the new list is added from scratch, and it becomes
        // the list removed on the next change.
        foreach (var w in _currentForcedWeather)
            _weatherSystem.AddWeather(w);

        _currentWeatherZone = newZone;
        LogFile.Write($"[WorldScene] Weather zone changed to '{newZone?.Name ?? "(none)"}' on map {mapId} — effective: {(_currentForcedWeather.Length > 0 ? string.Join(", ", _currentForcedWeather) : "none")}");
    }
}
