/*
 * Sets up the world scene's user interface in stages. It first queues item-type data loading onto
 * the thread pool. It then initializes and wires each window, overlay and HUD part on the calling
 * thread. Last, it loads shop data, icon loaders and the local player's starting state.
 * LoadUiStages is an iterator, so the work between its yield statements runs only as the caller
 * advances it. Most windows are optional fields that are skipped when null; those present get
 * content, handlers that send packets through the network manager, and a UIInputBlocker hit-test
 * so clicks over them do not reach the world.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core;
using RenraDex.Core.Network;
using RenraDex.Core.Network.Packets;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Models.Skills;
using RenraDex.Game.UI;
using RenraDex.Game.Audio;
using RenraDex.Game.Rendering;
using RenraDex.Core.Content;
using RenraDex.Game.Content;

namespace RenraDex.Game.Scenes
{
    public partial class WorldScene : Scene
    {
        /// <summary>
        /// Because this is an iterator, nothing in the body runs at call time. The first MoveNext
        /// queues the background item load and sets up the inventory window. Each later MoveNext
        /// runs up to the next yield, and the final one runs the block after the last yield and
        /// then returns false. The yielded 0 carries no meaning; only the pauses matter. Later
        /// stages depend on earlier ones: several windows borrow the inventory window's IconLoader,
        /// and the floor icon loader reuses the ItemMinIcon text read for the status window.
        /// </summary>
        private System.Collections.Generic.IEnumerable<int> LoadUiStages()
        {
            // === Thread 1: Item data loading (Items.ini, ItemType.dat) ===
            string itemContentRoot = Game.Content.RootDirectory;
            // The worker is queued and not awaited, so later stages can run before ItemTypeLoader
            // has finished. The content root is read on the calling thread and captured, so the
            // worker does not touch Game.Content itself.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // The outer catch keeps any failure from leaving the pool thread, because an
                // unhandled exception on a thread-pool thread ends the process. Failures are only
                // logged by their message.
                try
                {
                    // Items.ini is taken from packed content first, or from the loose file when
                    // the content is null. If either branch throws, the catch retries with
                    // ItemTypeLoader.Load on the loose path.
                    try
                    {
                        var chunkItems = _file("config/Items.ini", itemContentRoot);
                        if (chunkItems.Content != null)
                        {
                            ItemTypeLoader.LoadFromContent(chunkItems.Content, "config/Items.ini");
                        }
                        else
                        {
                            var itemsPath = Path.Combine(itemContentRoot, "config", "Items.ini");
                            ItemTypeLoader.LoadFromContent(File.ReadAllText(itemsPath), itemsPath);
                        }
                    }
                    catch
                    {
                        // Last resort for Items.ini. A throw here is not caught by the inner
                        // block, so it skips EnsureLoaded and ItemType.dat and is only logged by
                        // the outer catch.
                        ItemTypeLoader.Load(Path.Combine(itemContentRoot, "config", "Items.ini"));
                    }
                    // Runs between the two files, so ItemType.dat is read only after the Items.ini
                    // handling has returned without throwing.
                    ItemTypeLoader.EnsureLoaded();

                    // ItemType.dat has no retry. Packed content is used when present, otherwise
                    // the loose file, and any throw goes to the outer catch.
                    var itemTypeChunk = _file("config/ItemType.dat", itemContentRoot);
                    if (itemTypeChunk.Content != null)
                    {
                        ItemTypeLoader.LoadItemTypeDataFromContent(itemTypeChunk.Content,
                            "config/ItemType.dat");
                    }
                    else
                    {
                        ItemTypeLoader.LoadItemTypeData(
                            Path.Combine(itemContentRoot, "config", "ItemType.dat"));
                    }
                }
                catch (Exception ex)
                {
                    LogFile.Write($"[WorldScene] Background item data loading failed: {ex.Message}");
                }
            });

            // === Inventory window (needs GraphicsDevice — stays on main thread) ===
            if (_inventoryWindow != null)
            {
                // Stays on the calling thread because it takes the GraphicsDevice. It is the only
                // window set up before the first yield, and later stages read its IconLoader.
                _inventoryWindow.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory);
                DebugConsole.Instance.Log("Inventory window initialized");
                _inventoryWindow.OnItemDroppedToFloor += OnInventoryItemDroppedToFloor;
                _inventoryWindow.OnItemShiftClicked += OnInventoryItemShiftClicked;
                
                // Wire up floating message callback for warehouse view messages
                _inventoryWindow.OnFloatingMessage += (text) => ShowFloatingText(_worldState?.LocalPlayer?.UID ?? 0, text);
                
                // Wire up UI elements callback to prevent item selling when clicking on UI
                _inventoryWindow.IsPositionOverAnyUI = IsPositionOverAnyUI;

                // Silver and CPs are seeded only when the local player already exists. The
                // floating-message lambda above falls back to UID 0 when there is no world state
                // or player.
                if (_worldState.LocalPlayer != null)
                {
                    _inventoryWindow.SetSilver(_worldState.LocalPlayer.Money);
                    _inventoryWindow.SetCps(_worldState.LocalPlayer.ConquerPoints);
                }
            }
            // First pause. Everything above, including queuing the item worker, ran on the first
            // MoveNext.
            yield return 0;

            // === Crafting window ===
            if (_craftingWindow != null)
            {
                // Content is loaded here once, and again on every craft-button click wired later.
                _craftingWindow.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory);
                DebugConsole.Instance.Log("Crafting window initialized");
            }
            yield return 0;

            // === Recipe book panel ===
            if (_recipeBookPanel != null)
            {
                // The recipe book and tracker overlay borrow the inventory window's icon loader.
                // They get none when the inventory window is null or has no loader.
                var iconLoader = _inventoryWindow?.IconLoader;
                if (iconLoader != null)
                {
                    _recipeBookPanel.SetIconLoader(iconLoader);
                    _recipeTrackerOverlay?.SetIconLoader(iconLoader);
                }
                UIInputBlocker.RegisterMouseOverCheck(_recipeBookPanel.IsMouseOver);
                _recipeBookPanel.OnCraft += recipe =>
                {
                    // The craft packet carries the recipe ID, result item and result plus, with 0
                    // as the fourth argument. The player UID is 0 when no local player is loaded.
                    byte[] packet = MsgCrafting.Create(
                        CraftingAction.Craft,
                        recipe.Id,
                        recipe.ResultItemId,
                        0,
                        _worldState.LocalPlayer?.UID ?? 0,
                        recipe.ResultItemPlus);
                    _networkManager.SendRaw(packet);
                };
                _recipeBookPanel.OnTrack += recipe =>
                {
                    // Tracking the recipe already tracked clears it, with ID 0 meaning none, and
                    // sends clear = true. Any other recipe replaces it, resets the tick timestamp
                    // to 0 and sends clear = false. For example, tracking recipe 12 twice sets the
                    // ID to 12 and then back to 0.
                    if (recipe.Id == _recipeTrackerRecipeId)
                    {
                        _recipeTrackerRecipeId = 0;
                        _recipeTrackerOverlay?.Clear();
                        NudgenetClient.Instance.SendAsync(
                            new { cmd = "track-recipe", recipeId = (int)recipe.Id, clear = true });
                    }
                    else
                    {
                        _recipeTrackerRecipeId = recipe.Id;
                        _recipeTrackerLastTickMs = 0;
                        _recipeTrackerOverlay?.SetRecipe(recipe);
                        NudgenetClient.Instance.SendAsync(
                            new { cmd = "track-recipe", recipeId = (int)recipe.Id, clear = false });
                    }
                    _recipeBookPanel.RefreshTrackIndicator();
                    _recipeTrackerOverlay?.SetOpen(_recipeTrackerRecipeId != 0 || true);
                };
                _recipeBookPanel.OnPageRequest += (category, startPosition) =>
                {
                    // Each page request becomes a catalog query for that category and start
                    // position, sent as raw bytes.
                    byte[] packet = MsgRecipeCatalog.BuildQuery(category, startPosition);
                    _networkManager.SendRaw(packet);
                };
                // Logged before the bank-count provider is set. While the material banker window
                // is null, that provider reports 0 for every type.
                DebugConsole.Instance.Log("Recipe book panel initialized");

                // Bank item counts for the recipe catalog are the material banker window's cached quantities.
                Content.RecipeCatalogCache.BankCountProvider = (typeId) =>
                    _materialBankerWindow?.GetCachedQuantity(typeId) ?? 0;
            }

            if (_recipeTrackerOverlay != null)
            {
                UIInputBlocker.RegisterMouseOverCheck(_recipeTrackerOverlay.IsMouseOver);
                _recipeTrackerOverlay.OnLocateRequest += recipeId =>
                {
                    // The tracker's locate request is sent as an item query keyed by the ID the
                    // overlay passes.
                    byte[] packet = MsgMonsterLocate.CreateItemQuery(recipeId);
                    _networkManager.SendRaw(packet);
                };
                DebugConsole.Instance.Log("Recipe tracker overlay initialized");
            }

            // === Inspect equipment window ===
            _inspectEquipWindow = new RenraDex.Game.UI.InspectEquipWindow();
            // The inspect window is created unconditionally, unlike the optional windows. It takes
            // the inventory window's icon loader only if one exists, and quality effects are set
            // up regardless.
            var equipIconLoader = _inventoryWindow?.IconLoader;
            if (equipIconLoader != null)
            {
                _inspectEquipWindow.SetIconLoader(equipIconLoader);
            }
            // After this the window is pinned 300 pixels in from the right edge at y 120; on a
            // 1280-wide viewport that is x 980.
            _inspectEquipWindow.InitializeQualityEffects(Game.GraphicsDevice, Game.Content.RootDirectory);
            
            // Position inspect equipment window on the right side of the viewport
            _inspectEquipWindow.SetPosition(new Vector2(Game.GraphicsDevice.Viewport.Width - 280 - 20, 120));
            
            // Register UI input blocker for inspect equipment window
            UIInputBlocker.RegisterMouseOverCheck((mx, my) => _inspectEquipWindow.IsMouseOver(mx, my));
            
            // Register UI input blocker for floating text fade-out popup
            UIInputBlocker.RegisterMouseOverCheck((mx, my) =>
            {
                // Hit-test for fading floating texts. Each entry gets a 300 by 30 box centered on
                // its text and raised by its vertical offset, and every coordinate is divided by
                // InspectEquipWindow.UI_SCALE. For example, ScreenX 400 and Width 100 center the
                // box at 450, so its left edge is 300 before scaling, or 150 with a scale of 2.
                // Entries with no Floating are skipped.
                if (_floatingTextFadeOut == null || _floatingTextFadeOut.Count == 0) return false;
                foreach (var entry in _floatingTextFadeOut)
                {
                    var f = entry.Floating;
                    if (f == null) continue;
                    var textCenterX = f.ScreenX + (f.Width / 2);
                    var textTopY = f.ScreenY - 30 + (int)f.FloatOffset;
                    var textBoundsX = (int)(textCenterX - 150) / InspectEquipWindow.UI_SCALE;
                    var textBoundsY = (int)(textTopY - entry.VerticalOffset - 5) / InspectEquipWindow.UI_SCALE;
                    var textBoundsW = 300 / InspectEquipWindow.UI_SCALE;
                    var textBoundsH = 30 / InspectEquipWindow.UI_SCALE;
                    if (mx >= textBoundsX && mx < textBoundsX + textBoundsW 
                        && my >= textBoundsY && my < textBoundsY + textBoundsH)
                        return true;
                }
                return false;
            });
            
            // Register UI input blocker for floating click actions
            UIInputBlocker.RegisterMouseOverCheck((mx, my) =>
            {
                // Hit-test for floating click actions. Each action's buttons sit in a row from
                // TextX, each ceil(length × 8) pixels wide with a 1-pixel gap, in a 16-pixel band
                // starting 4 above TextY. With buttons "Yes" and "Cancel" at TextX 100, the first
                // covers 100–123 and the second starts at 125 and spans 48 pixels.
                if (_floatingClickActions == null || _floatingClickActions.Count == 0) return false;
                foreach (var action in _floatingClickActions)
                {
                    var y = action.TextY - 4;
                    var height = 16;
                    for (int bi = 0; bi < action.Buttons.Count; bi++)
                    {
                        var labelW = (int)System.Math.Ceiling(action.Buttons[bi].Length * 8.0);
                        var x = action.TextX;
                        for (int prev = 0; prev < bi; prev++)
                            x += (int)System.Math.Ceiling(action.Buttons[prev].Length * 8.0) + 1;
                        if (mx >= x && mx < x + labelW && my >= y && my < y + height)
                            return true;
                    }
                }
                return false;
            });

            // Register UI input blocker for mesh viewer window
            UIInputBlocker.RegisterMouseOverCheck((mx, my) => IsMouseOverMeshViewer(mx, my));

            // === Item Forge Log window ===
            _forgeLogWindow = new RenraDex.Game.UI.ItemForgeLogWindow();
            // Position at center of screen
            _forgeLogWindow.SetPosition(new Vector2(
                Game.GraphicsDevice.Viewport.Width / 2 - 240,
                Game.GraphicsDevice.Viewport.Height / 2 - 210));
            // The forge log window was placed by offsetting half of 480 by 420 from the viewport
            // center, so a 1280 by 720 viewport puts it at (400, 150).
            UIInputBlocker.RegisterMouseOverCheck((mx, my) => _forgeLogWindow.IsMouseOver(mx, my));

            // Wire up mesh viewer requests from inspect equipment window
            _inspectEquipWindow.OnSlotRightClicked += (item) =>
            {
                // Null slots are ignored before opening the mesh viewer.
                if (item == null) return;
                OpenMeshViewerForItem(item);
            };
            // The world's openers: a right-clicked inspected item also opens its forge log, and the
            // craft button below toggles the crafting window with its recipe book.
            var openers = new UiStageCallbacks { scene = this };
            // This is a second handler on the same event. Handlers run in subscription order, so a
            // right-click opens the mesh viewer first and then the forge log.
            _inspectEquipWindow.OnSlotRightClicked += openers.OpenForgeLog;

            // Wire up craft button from inventory window to crafting window
            if (_inventoryWindow != null && _craftingWindow != null)
            {
                // Each click re-runs Initialize on the crafting window and fills it with bag items
                // plus equipped items, then toggles it. Nothing happens while there is no local
                // player.
                _inventoryWindow.OnCraftButtonClicked += () =>
                {
                    var localPlayer = _worldState?.LocalPlayer;
                    if (localPlayer != null)
                    {
                        _craftingWindow.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory);
                        var allItems = _inventory.Items.Concat(_inventory.Equipment);
                        _craftingWindow.SetInventoryItems(allItems);
                        _craftingWindow.SetCurrentPlayer(localPlayer);
                        openers.ToggleCraftingWindow();
                    }
                };
            }
            // Pause after the crafting, recipe, inspect and forge-log setup.
            yield return 0;

            // === Cooking window ===
            if (_cookingWindow != null)
            {
                // The cooking window only loads content; it gets no handlers or hit-test here.
                _cookingWindow.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory);
                DebugConsole.Instance.Log("Cooking window initialized");
            }
            yield return 0;

            // === Lock window ===
            if (_lockWindow != null)
            {
                // Initialize icon loader for lock window (uses same path as inventory window)
                var lockIconLoader = _inventoryWindow?.IconLoader;
                // Like the compose window below, the lock window shares the inventory window's
                // icon loader only when one exists.
                if (lockIconLoader != null)
                {
                    _lockWindow.SetIconLoader(lockIconLoader);
                }

                // Wire up lock button from inventory window
                if (_inventoryWindow != null)
                {
                    // Subscribed only when both the lock and inventory windows exist.
                    _inventoryWindow.OnLockButtonClicked += () =>
                    {
                        // Open the lock window to the pin browser - no item selected
                        _lockWindow.Show();
                    };
                }
                
                // Register lock window as UI blocker to prevent mouse-to-move
                UIInputBlocker.RegisterMouseOverCheck(_lockWindow.IsMouseOver);
                DebugConsole.Instance.Log("Lock window initialized");
            }

            // Register offline rewards window as UI blocker
            if (_offlineRewardsWindow != null)
            {
                // This window, and the daily rewards, streak leaderboard and quests windows after
                // it, are only registered as hit-tests and logged. Their content and handlers are
                // not set up in this method.
                UIInputBlocker.RegisterMouseOverCheck(_offlineRewardsWindow.IsMouseOver);
                DebugConsole.Instance.Log("Offline rewards window initialized");
            }

            // Register daily rewards window as UI blocker
            if (_dailyRewardsWindow != null)
            {
                UIInputBlocker.RegisterMouseOverCheck(_dailyRewardsWindow.IsMouseOver);
                DebugConsole.Instance.Log("Daily rewards window initialized");
            }

            // Register streak leaderboard window as UI blocker
            if (_streakLeaderboardWindow != null)
            {
                UIInputBlocker.RegisterMouseOverCheck(_streakLeaderboardWindow.IsMouseOver);
                DebugConsole.Instance.Log("Streak leaderboard window initialized");
            }

            // Register quests window as UI blocker
            if (_questsWindow != null)
            {
                UIInputBlocker.RegisterMouseOverCheck(_questsWindow.IsMouseOver);
                DebugConsole.Instance.Log("Quests window initialized");
            }

            // Register compose window as UI blocker
            if (_composeWindow != null)
            {
                var composeIconLoader = _inventoryWindow?.IconLoader;
                if (composeIconLoader != null)
                {
                    _composeWindow.SetIconLoader(composeIconLoader);
                }
                UIInputBlocker.RegisterMouseOverCheck(_composeWindow.IsMouseOver);
                DebugConsole.Instance.Log("Compose window initialized");
            }
            
            // === Warehouse window ===
            if (_warehouseWindow != null)
            {
                // The warehouse gets content and its silver deposit and withdraw handlers, but no
                // UIInputBlocker hit-test, so that check does not cover clicks over it.
                _warehouseWindow.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory);
                // Wire silver buttons
                _warehouseWindow.OnSilverButtonClicked += OnWarehouseSilverButtonClicked;
                _warehouseWindow.OnSilverWithdrawRequested += OnWarehouseWithdrawButtonClicked;
                
                // WarehouseWindow doesn't use UIInputBlocker - it's a fixed NPC dialog
                
                DebugConsole.Instance.Log("Warehouse window initialized");
            }
            yield return 0;
            
            // === Trade window ===
            if (_tradeWindow != null)
            {
                // Trade handlers cover confirm, cancel and adding silver or CPs. The confirmation
                // dialog below is created only when the trade window exists.
                _tradeWindow.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory);
                // Wire up confirm and cancel callbacks
                _tradeWindow.OnConfirmTrade += OnTradeConfirm;
                _tradeWindow.OnCancelTrade += OnTradeCancel;
                _tradeWindow.OnAddSilverToTrade += OnTradeAddSilver;
                _tradeWindow.OnAddCPToTrade += OnTradeAddCP;
                // Register UI input blocker for trade window
                UIInputBlocker.RegisterMouseOverCheck(_tradeWindow.IsMouseOver);

                // Initialize trade confirmation dialog
                _tradeConfirmDialog = new RenraDex.Game.UI.ConfirmationDialog();
                DebugConsole.Instance.Log("Trade window initialized");
            }
            yield return 0;
            
            // === Material Banker window ===
            if (_materialBankerWindow != null)
            {
                // This window's cached quantities also feed the recipe catalog's bank counts, set
                // up in the recipe stage.
                _materialBankerWindow.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory);
                // Register UI input blocker for material banker window
                UIInputBlocker.RegisterMouseOverCheck(_materialBankerWindow.IsMouseOver);
                DebugConsole.Instance.Log("Material Banker window initialized");
            }
            yield return 0;

            // === Shop window ===
            if (_shopWindow != null)
            {
                // Buy and sell both go through handlers defined elsewhere; the shop data itself is
                // loaded near the end of this method.
                _shopWindow.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory);
                // Wire up buy callback to send ITEM BUY packet
                _shopWindow.OnBuyItem += OnShopBuyItem;
                // Wire up sell callback to send ITEM BUY packet with sell action
                _shopWindow.OnSellItem += OnShopSellItem;
                // Register UI input blocker for shop window
                UIInputBlocker.RegisterMouseOverCheck(_shopWindow.IsMouseOver);
                DebugConsole.Instance.Log("Shop window initialized");
            }
            yield return 0;

            // === Vendor setup window ===
            if (_vendorSetupWindow != null)
            {
                _vendorSetupWindow.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory);
                // Wire up remove item callback to send ITEM BUY packet
                _vendorSetupWindow.OnRemoveItem += OnVendorRemoveItem;
                // Register UI input blocker for vendor setup window
                UIInputBlocker.RegisterMouseOverCheck(_vendorSetupWindow.IsMouseOver);
            }
            // Initialize vendor confirmation dialog
            _vendorConfirmDialog = new RenraDex.Game.UI.ConfirmationDialog();
            // Pause after the vendor setup stage. The vendor confirmation dialog above is created
            // even when the setup window is null.
            yield return 0;

            // === Vendor browse window ===
            if (_vendorBrowseWindow != null)
            {
                _vendorBrowseWindow.Initialize(Game.GraphicsDevice, Game.Content.RootDirectory);
                // Wire up buy callback to send ITEM BUY packet
                _vendorBrowseWindow.OnBuyItem += OnVendorBuyItem;
                // Register UI input blocker for vendor browse window
                UIInputBlocker.RegisterMouseOverCheck(_vendorBrowseWindow.IsMouseOver);
            }
            
            // Register face picker window if present
            if (_facePickerWindow != null)
            {
                // The face picker's IsMouseOver takes no coordinates, so the lambda fits it to the
                // blocker's (x, y) shape and ignores both.
                UIInputBlocker.RegisterMouseOverCheck((mx, my) => _facePickerWindow.IsMouseOver());
            }

            yield return 0;

            // === Weapon browser window (WEAPONLIST/WEAPON_PIC) ===
            if (_weaponBrowserWindow != null)
            {
                // The weapon and appearance browsers reach the config manager through the
                // character model manager, and receive null if any link in that chain is null.
                _weaponBrowserWindow.Initialize(
                    Game.GraphicsDevice,
                    Game.Content.RootDirectory,
                    _characterModelManager?.ResourceManager?.ConfigManager);
                _weaponBrowserWindow.OnWeaponSelected += OnWeaponBrowserPick;
                UIInputBlocker.RegisterMouseOverCheck(_weaponBrowserWindow.IsMouseOver);
            }
            yield return 0;

            // === Appearance browser window (Body/Armor/Helmet/Hair) ===
            if (_appearanceBrowserWindow != null)
            {
                _appearanceBrowserWindow.Initialize(
                    Game.GraphicsDevice,
                    Game.Content.RootDirectory,
                    _characterModelManager?.ResourceManager?.ConfigManager);
                // Each appearance category has its own pick handler; all four are wired before the
                // hit-test is registered.
                _appearanceBrowserWindow.OnBodyTypeSelected   += OnAppearanceBodyTypePick;
                _appearanceBrowserWindow.OnArmorSelected      += OnAppearanceArmorPick;
                _appearanceBrowserWindow.OnHelmetSelected     += OnAppearanceHelmetPick;
                _appearanceBrowserWindow.OnHairSelected       += OnAppearanceHairPick;
                UIInputBlocker.RegisterMouseOverCheck(_appearanceBrowserWindow.IsMouseOver);
            }
            yield return 0;

            // === Options window: UIInputBlocker registration only ===
            if (_optionsWindow != null)
            {
                UIInputBlocker.RegisterMouseOverCheck(_optionsWindow.IsMouseOver);
            }

            // Bug Report modal — register hit-test so clicks inside don't fall
            // through to world clicks (movement, target).
            if (_bugReportWindow != null)
            {
                UIInputBlocker.RegisterMouseOverCheck(_bugReportWindow.IsMouseOver);
            }


            // === Bone Browser window ===
            if (_boneBrowserWindow != null)
            {
                _boneBrowserWindow.OnWeaponBoneChanged += (bone) =>
                {
                    // Reset value clears the weapon-bone override.
                    var rm = _characterModelManager?.ResourceManager;
                    if (rm == null) return;
                    // int.MinValue is the reset value: it maps to 0 and clears the range weapon
                    // bone, while any other index is stored as is. Changes are dropped while there
                    // is no resource manager.
                    rm.RangeWeaponBone = (bone == int.MinValue) ? 0 : bone;
                };
                _boneBrowserWindow.OnHairBoneChanged += (bone) =>
                {
                    var rm = _characterModelManager?.ResourceManager;
                    if (rm == null) return;
                    // GunHudHairMod.UseDialogOffset plays the same reset role for hair. HairBone
                    // and HairMarker both become 0 for it, and otherwise both take the chosen
                    // bone.
                    rm.HairBone   = (bone == GunHudHairMod.UseDialogOffset) ? 0 : bone;
                    rm.HairMarker = (bone == GunHudHairMod.UseDialogOffset) ? 0 : bone;
                };
                // Marker toggles set static flags on ManagedCharacter rather than on a single
                // character instance.
                _boneBrowserWindow.OnWeaponMarkersToggled += (on)
                    => ManagedCharacter.DrawWeaponDebugMarkers = on;
                _boneBrowserWindow.OnHairMarkersToggled += (on)
                    => ManagedCharacter.DrawHairDebugMarkers = on;
                _boneBrowserWindow.OnBoneWeightVizToggled += (on)
                    => ApplyBoneWeightVizToBoneOwners(on);
                _boneBrowserWindow.OnSkeletonOverlayToggled += (on)
                    => ApplySkeletonOverlayToBoneOwners(on);
                UIInputBlocker.RegisterMouseOverCheck(_boneBrowserWindow.IsMouseOver);
            }

            // === Perf overlay: block clicks from reaching the world ===
            UIInputBlocker.RegisterMouseOverCheck((mx, my) =>
                _perfOverlay != null && _perfOverlay.IsMouseOver(mx, my));

            // Title bar (Game1.TitleBarHeight rim, always-on window-drag strip)
            UIInputBlocker.RegisterMouseOverCheck((mx, my) => my >= 0 && my < Game1.TitleBarHeight);

            // === Shop data ===
            // Parse from chunk content when available, otherwise from the loose file.
            var shopsContent = GameContentManager.ReadText("config/shops.ini");
            // A null from ReadText means there is no packed copy, so the loose shops.ini under the
            // content root is loaded instead. The second argument on the packed path is only a
            // source label. The shop count is logged either way.
            if (shopsContent != null)
            {
                ShopDataLoader.LoadFromContent(shopsContent, "chunks/config/shops.ini");
            }
            else
            {
                var shopsPath = Path.Combine(Game.Content.RootDirectory, "config", "shops.ini");
                ShopDataLoader.Load(shopsPath);
            }
            DebugConsole.Instance.Log($"Shop data loaded: {ShopDataLoader.Count} shops");
            
            // === SURVIVAL UI ===
            _survivalUI = new RenraDex.Game.UI.SurvivalUI();
            // Initialize gets the inventory and the water and tree proximity checks as callbacks
            // before LoadContent loads textures. Its icon loader is supplied later, once the floor
            // item loader exists.
            _survivalUI.Initialize(_inventory, CheckWaterNearPlayer, CheckTreesNearPlayer);
            _survivalUI.LoadContent(Game.GraphicsDevice, Game.Content.RootDirectory);
            
            // Wire up survival callbacks
            _survivalUI.OnMakeFire += OnSurvivalMakeFire;
            _survivalUI.OnCollectWater += OnSurvivalCollectWater;
            _survivalUI.OnLookForWood += OnSurvivalLookForWood;
            _survivalUI.OnLocateMonster += OnSurvivalLocateMonster;

            // === Magnifier (zoom) button ===
            _magnifierButton = new RenraDex.Game.UI.MagnifierButton();
            _magnifierButton.LoadContent(Game.GraphicsDevice, Game.Content.RootDirectory);
            // Clicks go to the server-confirmed magnifier handler; the button's hit-test is
            // registered unconditionally.
            _magnifierButton.OnClicked += OnMagnifierServerConfirmed;

            // Block clicks on the magnifier button from reaching the world.
            UIInputBlocker.RegisterMouseOverCheck((mx, my) => _magnifierButton.IsMouseOver(mx, my));

            // Monster locator panel — for finding spawn points of a monster
            _monsterLocatorWindow = new RenraDex.Game.UI.MonsterLocatorWindow(
                getMonsterNames: GetDistinctMonsterNames,
                sendLocateQuery: SendLocateMonsterQuery,
                theme: Game.Theme);
            // The monster locator gets delegates for listing distinct monster names and sending a
            // locate query, plus the game theme. It is created unconditionally.
            UIInputBlocker.RegisterMouseOverCheck(_monsterLocatorWindow.IsMouseOver);

            // Procedural panel inspector
            if (Theme != null)
            {
                // The inspector, and so its hit-test, exists only when a theme is present.
                _proceduralInspector = new RenraDex.Game.UI.ProceduralPanelInspector(Theme);
                UIInputBlocker.RegisterMouseOverCheck((mx, my) => _proceduralInspector.IsMouseOverPanel(mx, my));
            }
            
            DebugConsole.Instance.Log("Survival UI initialized");

            // Subscribe to inventory equipment events to keep StatusWindow in sync
            _inventory.OnItemEquipped += OnInventoryItemEquipped;
            // Equip and unequip events are subscribed before the initial sync below. That sync
            // calls the status window and player directly instead of raising these events.
            _inventory.OnItemUnequipped += OnInventoryItemUnequipped;
            DebugConsole.Instance.Log("Inventory equipment events subscribed");

            // Sync StatusWindow with any pre-populated inventory equipment (from mock/cache)
            foreach (var item in _inventory.Equipment)
            {
                // Only positions 1 through 12 are cast to EquipmentSlot; items at 0 or above 12
                // are skipped. Color is widened to int and then narrowed to ushort for the player
                // sync.
                if (item.Position >= 1 && item.Position <= 12)
                {
                    var slot = (RenraDex.Core.Models.Items.EquipmentSlot)item.Position;
                    _statusWindow.SetEquipment(slot, item);
                    // Also update the local player's equipment
                    SyncEquipmentToLocalPlayer(slot, item.ItemID, (ushort)(int)item.Color);
                    DebugConsole.Instance.Log($"Initial equipment sync: {item.ItemID} in slot {slot}, Color={(int)item.Color}");
                }
            }
            // Pause after the survival UI, locator panels and equipment sync.
            yield return 0;

            // Set network manager reference for sending packets
            _statusWindow.SetNetworkManager(_networkManager);

            // Setup item icon loader using cached manager ini/pic
            var contentRoot = Game.Content.RootDirectory;
            // These paths are computed once and reused by the floor item loader in a later stage.
            var aniPath = Path.Combine(contentRoot, "config", "ItemMinIcon.ini");
            var itemsPath = Path.Combine(contentRoot, "items");

            // One TextureLoader on the graphics device backs every icon loader built here, through
            // the iconTextureLoader delegate.
            var textureLoader = new TextureLoader(Game.GraphicsDevice);
            Func<string, Microsoft.Xna.Framework.Graphics.Texture2D> iconTextureLoader =
                path => textureLoader.Load(path);

            // Item icons fall back from packed ItemMinIcon.ini text, to the loose INI if
            // ContentFile.Exists finds it, to the plain items folder. The text read here is kept
            // for the floor loader.
            var iniContent = GameContentManager.ReadText("config/ItemMinIcon.ini");
            if (iniContent != null)
            {
                _statusWindow.InitializeIconLoaderWithAniContent(iniContent, contentRoot, iconTextureLoader);
                LogFile.Write($"[WorldScene] StatusWindow icon loader initialized from chunks");
            }
            else if (ContentFile.Exists(aniPath))
            {
                _statusWindow.InitializeIconLoaderWithAni(aniPath, contentRoot, iconTextureLoader);
                LogFile.Write($"[WorldScene] StatusWindow icon loader initialized with INI file: {aniPath}");
            }
            else
            {
                _statusWindow.InitializeIconLoader(itemsPath, iconTextureLoader);
                LogFile.Write($"[WorldScene] StatusWindow icon loader initialized with path: {itemsPath} (INI file not found)");
            }

            // Wire up unequip callback from StatusWindow to NetworkManager
            _statusWindow.OnUnequipRequested += OnStatusWindowUnequipRequested;
            // Pause after the status window's icon loader and unequip handler are set.
            yield return 0;

            // Load skill icon loader (Magic.Ani) - shared between StatusWindow and BottomHud
            var magicAniContent = GameContentManager.ReadText("config/Magic.Ani");
            // One SkillIconLoader is shared by the status window, skill box, skill slot and bottom
            // HUD, and is kept in _sharedSkillIconLoader. It is built from packed Magic.Ani text
            // or the loose file. When neither exists, none of them get a loader and the field is
            // left unchanged.
            if (magicAniContent != null)
            {
                var skillIconLoader = new SkillIconLoader();
                skillIconLoader.InitializeFromContent(magicAniContent, contentRoot, path => iconTextureLoader(path));
                LogFile.Write($"[WorldScene] Shared skill icon loader initialized from chunks ({skillIconLoader.MappingCount} mappings)");
                _sharedSkillIconLoader = skillIconLoader;
                _statusWindow.SetSkillIconLoader(skillIconLoader);
                _skillBox.SetSkillIconLoader(skillIconLoader);
                _skillSlot.SetSkillIconLoader(skillIconLoader);
                _bottomHud.SetSkillIconLoader(skillIconLoader);
            }
            else
            {
                var magicAniPath = Path.Combine(contentRoot, "config", "Magic.Ani");
                if (ContentFile.Exists(magicAniPath))
                {
                    var skillIconLoader = new SkillIconLoader();
                    skillIconLoader.Initialize(magicAniPath, contentRoot, path => iconTextureLoader(path));
                    LogFile.Write($"[WorldScene] Shared skill icon loader initialized with Magic.Ani: {magicAniPath} ({skillIconLoader.MappingCount} mappings)");
                    _sharedSkillIconLoader = skillIconLoader;
                    _statusWindow.SetSkillIconLoader(skillIconLoader);
                    _skillBox.SetSkillIconLoader(skillIconLoader);
                    _skillSlot.SetSkillIconLoader(skillIconLoader);
                    _bottomHud.SetSkillIconLoader(skillIconLoader);
                }
                else
                {
                    LogFile.Write("[WorldScene] Magic.Ani not found - skill icons will use placeholders");
                }
            }
            // Last pause. Everything after it runs on the final MoveNext, which then returns
            // false.
            yield return 0;

            // Setup item icon loader for floor items using ItemMinIcon.ini/.pic
            _floorItemIconLoader = new RenraDex.Core.Models.Items.ItemIconLoader();
            // Uses the same three-way fallback as the status window and reuses iniContent and the
            // earlier paths rather than reading again. This loader is a separate instance from the
            // status window's.
            if (iniContent != null)
            {
                _floorItemIconLoader.InitializeWithAniContent(iniContent, contentRoot, iconTextureLoader);
                LogFile.Write("[WorldScene] Floor item icon loader initialized from chunks");
            }
            else if (ContentFile.Exists(aniPath))
            {
                _floorItemIconLoader.InitializeWithAni(aniPath, contentRoot, iconTextureLoader);
                LogFile.Write($"[WorldScene] Floor item icon loader initialized with INI file: {aniPath}");
            }
            else
            {
                _floorItemIconLoader.Initialize(itemsPath, iconTextureLoader);
                LogFile.Write($"[WorldScene] Floor item icon loader initialized with path: {itemsPath} (INI file not found)");
            }

            // Load the floor money-icon sprites.
            LoadFloorMoneyIcons(contentRoot, iconTextureLoader);

            // Material Log overlay — lists collected crafting materials,
            // labelled by item type display name.
            _materialLogOverlay = new RenraDex.Game.UI.MaterialLogOverlay(
                Game.Theme,
                _floorItemIconLoader,
                (typeId) =>
                {
                    // The material log label is the item type's display name. It falls back to the
                    // numeric type ID as text when GetItemType returns null or the name is null,
                    // and item types come from the background worker, which is not awaited.
                    var t = RenraDex.Core.Models.Items.ItemTypeLoader.GetItemType(typeId);
                    return t?.DisplayName ?? typeId.ToString();
                });
            UIInputBlocker.RegisterMouseOverCheck(_materialLogOverlay.IsMouseOver);
            LogFile.Write("[WorldScene] MaterialLogOverlay constructed");

            // The floor item icon loader is also the item icon source for the bottom HUD and the
            // survival UI.
            _bottomHud.SetItemIconLoader(_floorItemIconLoader);

            // Survival UI needs item icon loader for fire item icons
            _survivalUI.SetIconLoader(_floorItemIconLoader);

            // Center camera and chat on player if already spawned (preloaded maps)
            if (_worldState.LocalPlayer != null)
            {
                // Camera, chat identity, bottom HUD player and PK mode are set only when the local
                // player already exists. With no player yet, none of this runs in this method.
                _camera.CenterOn(_worldState.LocalPlayer.X, _worldState.LocalPlayer.Y);
                DebugConsole.Instance.Log($"Camera centered on player at ({_worldState.LocalPlayer.X}, {_worldState.LocalPlayer.Y})");
                _chatManager.LocalPlayerName = _worldState.LocalPlayer.Name;
                _chatManager.LocalPlayerUID = _worldState.LocalPlayer.UID;

                // Initialize bottom HUD with player and inventory
                _bottomHud.SetPlayer(_worldState.LocalPlayer);
                _bottomHud.SetInventory(_inventory);

                // Initialize PK mode menu state from local player
                var currentPKMode = PKMode.Capture; // Default to Capture mode
                // PK mode starts as Capture. The packet is sent first, then the local player and
                // HUD are set to match without waiting for a reply.
                byte[] pkPacket = MsgAction.CreateSetPkMode(_worldState.LocalPlayer.UID, (byte)currentPKMode);
                _networkManager.SendRaw(pkPacket);
                _worldState.LocalPlayer.PKMode = currentPKMode;
                _bottomHud.SetPKMode(currentPKMode);
            }
        }

        /// <summary>
        /// Explicit values pin the two members to 1 and 7 when cast to int.
        /// </summary>
        private enum CaptureDirection : int { Dir1 = 1, Dir7 = 7 }

        /// <summary>
        /// Declared order gives Waiting the value 0, so a field of this type that was never
        /// assigned reads as Waiting.
        /// </summary>
        private enum ClothProbeStage
        {
            Waiting,
            Warmup,
            StartSnapshot,
            PrimeMeasurement,
            Measuring,
            EndSnapshot,
            Cooldown,
            Complete,
        }

        /// <summary>
        /// Idle is the zero value, so an unassigned field of this type starts as Idle.
        /// </summary>
        private enum MonsterScreenshotState
        {
            Idle,
            LoadingModel,
            Done
        }

        private enum NpcScreenshotState
        {
            Idle,
            LoadingModel,
            Done
        }

        public enum SceneItemType
        {
            Entity,
            Npc,
            SobNpc,
            Overlay,
            AnimatedOverlay,
            ComposedCover,
            ModernEffect
        }

        /// <summary>
        /// As a struct, each value is copied on assignment, so changing a copy leaves the stored
        /// one unchanged.
        /// </summary>
        private struct FloorItemRenderData
        {
            public Vector2 ScreenPos;
            public Vector2 GroundPos;
            public float LandingProgress;
            public float Opacity;
            public float IconSize;
            public float Glow;
            public bool Important;
            public Texture2D Icon;
            public FloorItem Item;
        }
        
        private enum QualarexPreviewAnimation
        {
            Idle,
            Walk,
            Run
        }
    }
}
