using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Rendering;
using RenraDex.Game.Content;
using FontStashSharp;
using RenraDex.Core;
using RenraDex.Core.Content;

namespace RenraDex.Game.UI;

/// <summary>
/// This holds per-particle state: direction, radius, size, lifetime and colour phase.
/// </summary>
internal class FireParticle
{
    public float DirectionX, DirectionY;
    public float MaxRadius;
    public float Size;
    public float Lifetime, MaxLifetime;
    public float ColorPhase;
    public float SpawnTime;
}

/// <summary>
/// Crafting window for combining 2+ items.
/// Items combined by the crafting NPC.
/// </summary>
public class CraftingWindow : IUiSurface
{
    private readonly Inventory _inventory;
    private readonly NetworkManager _networkManager;
    private readonly Theme _theme;
    private const int WindowWidth = 280;
    private const int WindowHeight = 390;
    private const int TitleBarHeight = 30;
    private const int Padding = 16;

    // Ingredient slots
    private const int IngredientSlotSize = 48;
    private const int IngredientSlotSpacing = 8;
    private const int IngredientSlotsPerRow = 4;
    private const int IngredientSlotRows = 4;
    private const int MaxIngredients = 16; // 4x4 grid

    // Cached from recipe selection's ingredient anchor
    private uint _selectedRecipeId;
    private List<uint>? _selectedRecipeUids;

    // Ingredient slot grid position
    private const int IngredientGridStartX = 32;
    private const int IngredientGridStartY = 50;

    // Action buttons
    private const int CraftButtonWidth = 100;
    private const int CraftButtonHeight = 32;
    private const int CraftButtonY = 286;
    private const int ClearButtonWidth = 80;
    private const int ClearButtonHeight = 28;

    // Window state
    private bool _isVisible;
    private Vector2 _position;
    private MouseState _previousMouseState;

    // Drag state
    private bool _isDragging;
    private Vector2 _dragOffset;

    // NPC info
    private uint _craftingNpcId;
    private uint _craftingNpcUid;

    // Icon loader for item icons
    private ItemIconLoader? _iconLoader;
    private Func<string, Texture2D?>? _textureLoader;

    // Tooltip state
    private GameItem? _tooltipItem;
    private Vector2 _tooltipPosition;

    // Button hover states
    private bool _craftButtonHovered;
    private bool _clearButtonHovered;
    private bool _closeButtonHovered;

    // Events
    public event Action? OnClosed;
    public event Action<uint, List<uint>>? OnCraftSubmitted;

    /// <summary>
    /// Whether the crafting window is currently visible.
    /// </summary>
    public bool IsVisible { get => _isVisible; set => _isVisible = value; }

    /// <summary>
    /// Position of the crafting window on screen.
    /// </summary>
    public Vector2 Position { get => _position; set => _position = value; }

    /// <summary>
    /// The NPC the crafting window was opened for.
    /// </summary>
    public uint CraftingNpcId => _craftingNpcId;

    /// <summary>
    /// UIDs of the ingredients to submit: the matched recipe's UID list if one is cached,
    /// otherwise the UIDs of the items in the slots.
    /// </summary>
    public List<uint> IngredientUIDs
    {
        // The cached list is copied, so callers and SubmitCrafting can keep the result after
        // ClearIngredients drops the cache. With a matched recipe this list can be longer than the
        // number of filled slots, because a slot stands for every instance of one item type.
        get
        {
            if (_selectedRecipeUids != null)
            {
                return new List<uint>(_selectedRecipeUids);
            }

            var uids = new List<uint>();
            foreach (var item in _ingredientSlots)
            {
                if (item != null)
                {
                    uids.Add(item.UID);
                }
            }
            return uids;
        }
    }

    public CraftingWindow(Inventory inventory, NetworkManager networkManager, Theme theme)
    {
        _inventory = inventory;
        _networkManager = networkManager;
        _theme = theme;
        _position = new Vector2(100, 100);
    }

    public void Initialize(GraphicsDevice graphicsDevice, string contentRootPath)
    {
        var textureLoader = new TextureLoader(graphicsDevice);

        _textureLoader = (path) =>
        {
            // Try loading from ContentManager (for XNB files)
            try
            {
                if (GameContentManager.IsInitialized)
                {
                    // Extract the content path relative to "Content\" folder
                    string contentPath = path;
                    // Everything up to and including the "Content" folder is removed, and the
                    // separators are normalised; for example "C:\Game\Content\items\a.png" becomes
                    // "items/a.png".
                    if (path.Contains("Content"))
                    {
                        int contentIndex = path.IndexOf("Content", StringComparison.OrdinalIgnoreCase);
                        contentPath = path.Substring(contentIndex + "Content".Length).TrimStart('\\', '/');
                    }
                    contentPath = contentPath.Replace('\\', '/');

                    var content = textureLoader.LoadTextureFromContent(contentPath, false);
                    if (content != null)
                    {
                        return textureLoader.EnsurePremultiplied(content);
                    }
                }
                    // Fall back to file system for non-XNB sources.
                if (ContentFile.Exists(path))
                {
                    var texture = textureLoader.LoadTexture(path, false);
                    if (texture != null)
                    {
                        return textureLoader.EnsurePremultiplied(texture);
                    }
                }
            }
            catch (Exception ex)
            {
                // Load errors are logged and yield null, so a missing icon falls back to the
                // placeholder square instead of throwing from Draw.
                LogFile.Write($"[CraftingWindow] Failed to load texture: {path} - {ex.Message}");
            }
            return null;
        };

        _iconLoader = new ItemIconLoader();

        // Try to load from INI content for proper filename mappings
        string? iniContent = GameContentManager.ReadText("config/ItemMinIcon.ini");
        // When the INI text is available it supplies the filename mappings; otherwise icons are
        // looked up under contentRootPath/items.
        if (iniContent != null)
        {
            // Initialize with INI content for proper filename mappings
            _iconLoader.InitializeWithAniContent(iniContent, contentRootPath, (path) => _textureLoader(path));
            LogFile.Write("[CraftingWindow] Initialized with INI content from chunks");
        }
        else
        {
            // Fallback: try direct path
            string iconPath = Path.Combine(contentRootPath, "items");
            _iconLoader.Initialize(iconPath, (path) => _textureLoader(path));
            LogFile.Write($"[CraftingWindow] Initialized with icon path: {iconPath}");
        }
    }

    /// <summary>
    /// Open the crafting window for an NPC.
    /// </summary>
    public void Open(uint npcId, uint npcUid = 0)
    {
        _craftingNpcId = npcId;
        _craftingNpcUid = npcUid;
        _isVisible = true;
        // Reopening always starts from an empty grid with no cached recipe.
        ClearIngredients();

        // Center window on screen when opened
        var graphicsDevice = Game1.Instance?.GraphicsDevice;
        if (graphicsDevice != null)
        {
            CenterOnScreen(graphicsDevice.Viewport.Width, graphicsDevice.Viewport.Height);
        }

        LogFile.Write($"[CraftingWindow] Opened for NPC ID: {npcId}, UID: {npcUid}");
    }

    /// <summary>Opens the window with no NPC, as the inventory's craft button does.</summary>
    public void Show() => Open(0);

    /// <summary>The bag and equipped items the craft button hands over with the window.</summary>
    public IReadOnlyList<GameItem> AvailableItems { get; private set; } = Array.Empty<GameItem>();

    /// <summary>Sets <see cref="AvailableItems"/>.</summary>
    public void SetInventoryItems(IEnumerable<GameItem> items) => AvailableItems = items.ToList();

    /// <summary>The player the window crafts for.</summary>
    public RenraDex.Core.Models.Entities.Player? CurrentPlayer { get; private set; }

    /// <summary>Sets <see cref="CurrentPlayer"/>.</summary>
    public void SetCurrentPlayer(RenraDex.Core.Models.Entities.Player player) => CurrentPlayer = player;

    /// <summary>
    /// Close the crafting window.
    /// </summary>
    public void Close()
    {
        _isVisible = false;
        ClearIngredients();
        OnClosed?.Invoke();
        LogFile.Write("[CraftingWindow] Closed");
    }

    /// <summary>
    /// Toggle the crafting window visibility.
    /// </summary>
    public void Toggle()
    {
        // Opening through Toggle neither clears the slots nor recentres the window, unlike Open.
        if (_isVisible)
        {
            Close();
        }
        else
        {
            _isVisible = true;
        }
    }

    /// <summary>
    /// Center the window on screen.
    /// </summary>
    public void CenterOnScreen(int screenWidth, int screenHeight)
    {
        _position = new Vector2(
            (screenWidth - WindowWidth) / 2,
            (screenHeight - WindowHeight) / 2
        );
    }

    /// <summary>
    /// Constrain window position to screen bounds.
    /// </summary>
    public void ConstrainToScreen(int screenWidth, int screenHeight)
    {
        var x = Math.Max(0, Math.Min(_position.X, screenWidth - WindowWidth));
        var y = Math.Max(0, Math.Min(_position.Y, screenHeight - WindowHeight));
        _position = new Vector2(x, y);
    }

    /// <summary>
    /// Check if a point is within the crafting window bounds.
    /// </summary>
    public bool IsMouseOver(int mouseX, int mouseY)
    {
        if (!_isVisible) return false;

        return mouseX >= _position.X && mouseX <= _position.X + WindowWidth &&
               mouseY >= _position.Y && mouseY <= _position.Y + WindowHeight;
    }

    // ==================== Selected Recipe Quantities ============================

    // Per-slot quantity of the matched recipe's instances.
    private readonly int[] _selectedQuantities = new int[MaxIngredients];

    /// <summary>
    /// Change the ingredient SET -> the cached recipe anchor is stale.
    /// </summary>
    private void InvalidateRecipeSelection()
    {
        _selectedRecipeId = 0;
        _selectedRecipeUids = null;
        Array.Clear(_selectedQuantities, 0, _selectedQuantities.Length);
    }

    /// <summary>
    /// Clear all ingredient slots.
    /// </summary>
    public void ClearIngredients()
    {
        InvalidateRecipeSelection();
        for (int i = 0; i < _ingredientSlots.Length; i++)
        {
            _ingredientSlots[i] = null;
        }
    }

    /// <summary>
    /// Fill the craft window with a recipes ingredients from the player's inventory.
    /// On match, IngredientUIDs returns the
    /// catalog UID list so the server sees the same item instances.
    /// </summary>
    public bool AutoFillFromRecipe(MsgRecipeCatalog.Recipe recipe, Inventory inventory)
    {
        var uids = RecipeCatalogCache.ResolveIngredientUids(inventory, recipe);
        if (uids == null) return false; // missing ingredient

        // Reject oversized material lists
        if (uids.Count > 200) return false;

        // Group the matched instances by item type: one slot per type, carrying its count.
        var matched = uids.Select(uid => inventory.GetItem(uid)).ToList();
        if (matched.Any(item => item == null)) return false; // material UID not live anymore
        var groups = matched.GroupBy(item => item.ItemID).ToList();
        if (groups.Count > MaxIngredients) return false;

        // Clearing has to come before the fill and before the cache is set, because
        // ClearIngredients also resets the recipe id, UID list and quantities.
        ClearIngredients();
        // Slot i holds the first instance of group i and _selectedQuantities[i] its count; for
        // example, three UIDs of one type and two of another fill slots 0 and 1 with counts 3 and
        // 2.
        for (int i = 0; i < groups.Count; i++)
        {
            _ingredientSlots[i] = groups[i].First();
            _selectedQuantities[i] = groups[i].Count();
        }

        // Cache the recipe id and the uid list so SubmitCrafting sends them.
        _selectedRecipeId = recipe.Id;
        _selectedRecipeUids = new List<uint>(uids);

        LogFile.Write($"[CraftingWindow] Auto-filled recipe '{recipe.Name}' with {uids.Count} ingredients");
        return true;
    }

    /// <summary>
    /// Add an item to the first available crafting slot.
    /// </summary>
    public bool AddIngredient(GameItem item)
    {
        // Check if item is already in a slot
        for (int i = 0; i < _ingredientSlots.Length; i++)
        {
            if (_ingredientSlots[i]?.UID == item.UID)
            {
                LogFile.Write($"[CraftingWindow] Item {item.UID} already in slot {i}");
                return false;
            }
        }

        // Find first empty slot
        for (int i = 0; i < _ingredientSlots.Length; i++)
        {
            if (_ingredientSlots[i] == null)
            {
                _ingredientSlots[i] = item;
                InvalidateRecipeSelection();
                LogFile.Write($"[CraftingWindow] Added item {item.UID} ({item.ItemID}) to slot {i}");
                return true;
            }
        }

        LogFile.Write($"[CraftingWindow] No empty slots available for item {item.UID}");
        return false;
    }

    /// <summary>
    /// Remove an ingredient from the specified slot.
    /// </summary>
    public GameItem? RemoveIngredient(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= _ingredientSlots.Length)
            return null;

        var item = _ingredientSlots[slotIndex];
        _ingredientSlots[slotIndex] = null;
        // The cache is invalidated even when the slot was already empty.
        InvalidateRecipeSelection();

        if (item != null)
        {
            LogFile.Write($"[CraftingWindow] Removed item {item.UID} from slot {slotIndex}");
        }

        return item;
    }

    /// <summary>
    /// Submit the crafting request to the server.
    /// </summary>
    public void SubmitCrafting()
    {
        // A copy is taken before sending, so the event handlers below receive the list unchanged
        // after ClearIngredients runs.
        var ingredients = IngredientUIDs;
        if (ingredients.Count == 0)
        {
            LogFile.Write("[CraftingWindow] Cannot craft: no ingredients");
            return;
        }

        // The matched recipe id is sent along; 0 when no recipe was selected.
        var msg = new MsgCraft(_craftingNpcId, ingredients) { RecipeId = _selectedRecipeId };
        _networkManager.SendRaw(msg.ToBytes());

        LogFile.Write($"[CraftingWindow] Submitted crafting request: NPC={_craftingNpcId}, Ingredients={string.Join(",", ingredients)}");

        // Handlers run before the slots are cleared, so they can still read the window state.
        OnCraftSubmitted?.Invoke(_craftingNpcId, ingredients);

        // Clear ingredients after submitting
        ClearIngredients();
    }

    /// <summary>
    /// Update the crafting window state.
    /// </summary>
    public void Update(GameTime gameTime, MouseState mouseState)
    {
        if (!_isVisible)
        {
            _isDragging = false;
            _previousMouseState = mouseState;
            _hoveredSlot = -1;
            _tooltipItem = null;
            return;
        }

        int mouseX = mouseState.X;
        int mouseY = mouseState.Y;

        // Handle window dragging
        if (mouseState.LeftButton == ButtonState.Pressed)
        {
            // A drag only starts on the press edge, so holding the button and then sweeping onto
            // the title bar never picks the window up.
            if (!_isDragging && _previousMouseState.LeftButton == ButtonState.Released)
            {
                // Check if clicking on title bar
                bool overTitleBar = mouseX >= _position.X && mouseX <= _position.X + WindowWidth &&
                                   mouseY >= _position.Y && mouseY <= _position.Y + TitleBarHeight;

                // Check if clicking on close button (don't drag window)
                var closeRect = GetCloseButtonRect();
                bool overCloseButton = closeRect.Contains(mouseX, mouseY);

                if (overTitleBar && !overCloseButton)
                {
                    _isDragging = true;
                    _dragOffset = new Vector2(mouseX - _position.X, mouseY - _position.Y);
                }
            }

            if (_isDragging)
            {
                // The offset keeps the grab point under the cursor: grabbing at (40, 10) inside
                // the window and moving the mouse to (500, 300) puts the window at (460, 290).
                _position = new Vector2(mouseX - _dragOffset.X, mouseY - _dragOffset.Y);
            }
        }
        else
        {
            _isDragging = false;
        }

        // Update hover states
        if (!_isDragging)
        {
            _hoveredSlot = GetIngredientSlotAtPosition(mouseX, mouseY);

            // Update tooltip for hovered item
            if (_hoveredSlot >= 0 && _ingredientSlots[_hoveredSlot] != null)
            {
                _tooltipItem = _ingredientSlots[_hoveredSlot];
                _tooltipPosition = new Vector2(mouseX + 16, mouseY + 16);
            }
            else
            {
                _tooltipItem = null;
            }

            // Update button hover states
            UpdateButtonHoverStates(mouseX, mouseY);
        }
        else
        {
            _tooltipItem = null;
        }

        // Handle click events (when not dragging)
        if (!_isDragging)
        {
            // Left click
            if (mouseState.LeftButton == ButtonState.Pressed &&
                _previousMouseState.LeftButton == ButtonState.Released)
            {
                HandleLeftClick(mouseX, mouseY);
            }

            // Right click
            if (mouseState.RightButton == ButtonState.Pressed &&
                _previousMouseState.RightButton == ButtonState.Released)
            {
                HandleRightClick(mouseX, mouseY);
            }
        }

        _previousMouseState = mouseState;
    }

    /// <summary>
    /// Handle drag-and-drop of item into crafting window.
    /// </summary>
    public bool HandleItemDrop(GameItem item, Vector2 screenPosition)
    {
        if (!_isVisible) return false;

        int mouseX = (int)screenPosition.X;
        int mouseY = (int)screenPosition.Y;

        // Check if dropped on crafting window
        if (!IsMouseOver(mouseX, mouseY))
            return false;

        // Check if dropped on a specific ingredient slot
        int slotIndex = GetIngredientSlotAtPosition(mouseX, mouseY);
        if (slotIndex >= 0)
        {
            // Swap item into the specific slot
            var existingItem = _ingredientSlots[slotIndex];
            // Dropping onto an empty slot moves the item: any slot already holding the same UID is
            // emptied first, so the instance ends up in only one place.
            if (existingItem == null)
            {
                for (int i = 0; i < _ingredientSlots.Length; i++)
                {
                    if (_ingredientSlots[i]?.UID == item.UID)
                    {
                        _ingredientSlots[i] = null;
                        break;
                    }
                }
                // The slot layout changed, so the cached recipe selection is dropped.
                InvalidateRecipeSelection();
                _ingredientSlots[slotIndex] = item;
                LogFile.Write($"[CraftingWindow] Item {item.UID} dropped into slot {slotIndex}");
                return true;
            }
            else
            {
                // Slot occupied, try to add elsewhere
                return AddIngredient(item);
            }
        }

        // Dropped in window but not on a specific slot, add to first available slot
        return AddIngredient(item);
    }

    /// <summary>
    /// Update button hover states.
    /// </summary>
    private void UpdateButtonHoverStates(int mouseX, int mouseY)
    {
        // Craft button
        var craftRect = GetCraftButtonRect();
        _craftButtonHovered = craftRect.Contains(mouseX, mouseY);

        // Clear button
        var clearRect = GetClearButtonRect();
        _clearButtonHovered = clearRect.Contains(mouseX, mouseY);

        // Close button
        var closeRect = GetCloseButtonRect();
        _closeButtonHovered = closeRect.Contains(mouseX, mouseY);
    }

    /// <summary>
    /// Get the ingredient slot index at the given position.
    /// </summary>
    private int GetIngredientSlotAtPosition(int mouseX, int mouseY)
    {
        // Slots are 48 wide with an 8 pixel gap, so the pitch is 56. A point 60 pixels right of
        // the grid start gives column 1 with remainder 4 and lands in a slot. At 50 pixels the
        // remainder is 50, which falls in a gap, so the result is -1.
        if (!IsMouseOver(mouseX, mouseY)) return -1;

        // Ingredient slot grid starts at (IngredientGridStartX, IngredientGridStartY)
        int gridX = (int)_position.X + IngredientGridStartX;
        int gridY = (int)_position.Y + IngredientGridStartY;

        if (mouseX < gridX || mouseY < gridY) return -1;

        int relX = mouseX - gridX;
        int relY = mouseY - gridY;

        int spacing = IngredientSlotSize + IngredientSlotSpacing;
        int col = relX / spacing;
        int row = relY / spacing;

        // With 4 columns the grid spans 4 * 56 - 8 = 216 pixels, from 32 to 248 in a 280 wide
        // window.
        if (col >= IngredientSlotsPerRow || row >= IngredientSlotRows) return -1;

        // Check if within slot bounds
        int slotX = relX % spacing;
        int slotY = relY % spacing;
        if (slotX >= IngredientSlotSize || slotY >= IngredientSlotSize) return -1;

        // Slots are numbered row by row, so row 2, column 1 is index 9.
        return row * IngredientSlotsPerRow + col;
    }

    /// <summary>
    /// Handle left click events.
    /// </summary>
    private void HandleLeftClick(int mouseX, int mouseY)
    {
        // Close button
        var closeRect = GetCloseButtonRect();
        if (closeRect.Contains(mouseX, mouseY))
        {
            Close();
            return;
        }

        // Craft button
        var craftRect = GetCraftButtonRect();
        if (craftRect.Contains(mouseX, mouseY))
        {
            SubmitCrafting();
            return;
        }

        // Clear button
        var clearRect = GetClearButtonRect();
        if (clearRect.Contains(mouseX, mouseY))
        {
            ClearIngredients();
            LogFile.Write("[CraftingWindow] Cleared all ingredients");
            return;
        }
    }

    /// <summary>
    /// Handle right click events.
    /// </summary>
    private void HandleRightClick(int mouseX, int mouseY)
    {
        // Right click to remove ingredient from slot
        if (_hoveredSlot >= 0)
        {
            RemoveIngredient(_hoveredSlot);
        }
    }

    /// <summary>
    /// Get the close button rectangle.
    /// </summary>
    private Rectangle GetCloseButtonRect()
    {
        // The button is 18 pixels square with a 6 pixel margin from the top and right edges, so
        // its left edge sits 256 pixels into the window.
        return new Rectangle(
            (int)_position.X + WindowWidth - 18 - 6,
            (int)_position.Y + 6,
            18,
            18
        );
    }

    /// <summary>
    /// Get the craft button rectangle.
    /// </summary>
    private Rectangle GetCraftButtonRect()
    {
        // Here 280 / 2 - 50 = 90, which centres the 100 pixel craft button.
        int buttonX = (int)_position.X + (WindowWidth / 2) - 50;
        int buttonY = (int)_position.Y + CraftButtonY;
        return new Rectangle(buttonX, buttonY, CraftButtonWidth, CraftButtonHeight);
    }

    /// <summary>
    /// Get the clear button rectangle.
    /// </summary>
    private Rectangle GetClearButtonRect()
    {
        int buttonX = (int)_position.X + CraftButtonWidth;
        // This is 390 - 28 - 10 = 352 pixels down, ending 10 pixels above the bottom edge.
        int buttonY = (int)_position.Y + WindowHeight - ClearButtonHeight - 10;
        return new Rectangle(buttonX, buttonY, ClearButtonWidth, ClearButtonHeight);
    }

    /// <summary>
    /// Draw the crafting window.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
    {
        if (!_isVisible) return;

        var font = fontSystem.GetFont(14);
        var smallFont = fontSystem.GetFont(11);
        var borderFont = Game1.Instance?.CinzelFontSystem ?? fontSystem;

        int x = (int)_position.X;
        int y = (int)_position.Y;

        // Main window background
        var bgRect = new Rectangle(x, y, WindowWidth, WindowHeight);
        ProceduralUI.DrawPanel(spriteBatch, pixel, bgRect, _theme.Palette, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture);

        // Title bar
        int titleWidth = 180;
        int titleHeight = 32;
        // The cartouche is centred and raised by half its height, so it extends 16 pixels above
        // the window's top edge.
        var titleRect = new Rectangle(x + (WindowWidth - titleWidth) / 2, y - titleHeight / 2, titleWidth, titleHeight);
        ProceduralUI.DrawCartouche(spriteBatch, pixel, titleRect, _theme.Palette, "CRAFTING", borderFont);

        // Close button
        var closeRect = GetCloseButtonRect();
        var closeState = _closeButtonHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
        ProceduralUI.DrawButton(spriteBatch, pixel, closeRect, _theme.Palette, closeState);
        var closeFont = borderFont.GetFont(13);
        var closeSize = closeFont.MeasureString("X");
        ProceduralUI.DrawTextSmooth(spriteBatch, closeFont, "X",
            new Vector2(closeRect.X + (closeRect.Width - closeSize.X) / 2, closeRect.Y + (closeRect.Height - closeSize.Y) / 2 - 1),
            _theme.Palette.InkDark);

        // Draw ingredient slots
        DrawIngredientSlots(spriteBatch, pixel, smallFont, x, y);

        // Draw craft button
        var craftRect = GetCraftButtonRect();
        var craftState = _craftButtonHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
        ProceduralUI.DrawIconButton(spriteBatch, pixel, craftRect, _theme.Palette, craftState, UiIcon.Craft, "Craft", borderFont, 14);

        // Draw clear button
        var clearRect = GetClearButtonRect();
        var clearState = _clearButtonHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
        ProceduralUI.DrawButton(spriteBatch, pixel, clearRect, _theme.Palette, clearState);
        var clearFont = borderFont.GetFont(12);
        var clearTextSize = clearFont.MeasureString("Clear");
        ProceduralUI.DrawTextSmooth(spriteBatch, clearFont, "Clear",
            new Vector2(
                clearRect.X + (clearRect.Width - clearTextSize.X) / 2,
                clearRect.Y + (clearRect.Height - clearTextSize.Y) / 2
            ), _theme.Palette.InkDark);

        // Draw tooltip last
        if (_tooltipItem != null)
        {
            var vp = spriteBatch.GraphicsDevice.Viewport;
            ItemTooltipRenderer.DrawTooltip(
                spriteBatch, pixel, fontSystem,
                _tooltipItem, _tooltipPosition,
                vp.Width, vp.Height, _iconLoader);
        }
    }

    /// <summary>
    /// Draw the ingredient slots grid.
    /// </summary>
    private void DrawIngredientSlots(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase smallFont, int x, int y)
    {
        int startX = x + IngredientGridStartX;
        int startY = y + IngredientGridStartY;
        int slotSpacing = IngredientSlotSize + IngredientSlotSpacing;

        for (int row = 0; row < IngredientSlotRows; row++)
        {
            for (int col = 0; col < IngredientSlotsPerRow; col++)
            {
                int slotIndex = row * IngredientSlotsPerRow + col;
                int slotX = startX + col * slotSpacing;
                int slotY = startY + row * slotSpacing;

                var slotRect = new Rectangle(slotX, slotY, IngredientSlotSize, IngredientSlotSize);

                // Slot background (sunken well)
                ProceduralUI.DrawSlot(spriteBatch, pixel, slotRect, _theme.Palette, _theme.NoiseTexture);

                // Hover highlight
                if (slotIndex == _hoveredSlot)
                {
                    // A translucent warm tint is drawn over the slot background so the icon drawn
                    // afterwards stays fully visible.
                    spriteBatch.Draw(pixel, slotRect, new Color(255, 230, 160, 30));
                }

                // Ingredient item
                var item = _ingredientSlots[slotIndex];
                if (item != null)
                {
                    DrawIngredientItem(spriteBatch, pixel, smallFont, item, slotX, slotY);
                    // A matched recipe draws its per-slot quantity; else the slot is 1-qty.
                    int qty = _selectedRecipeUids == null ? 1 : _selectedQuantities[slotIndex];
                    ProceduralUI.DrawTextSmooth(spriteBatch, smallFont, $"x{qty}",
                        new Vector2(slotX + 2, slotY + IngredientSlotSize - 15), _theme.Palette.InkDark);
                }
            }
        }
    }

    /// <summary>
    /// Draw an ingredient item icon with plus indicator.
    /// </summary>
    private void DrawIngredientItem(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase smallFont, GameItem item, int slotX, int slotY)
    {
        int iconSize = 40;
        int iconX = slotX + 4;
        int iconY = slotY + 4;

        // Draw item icon
        bool iconDrawn = false;
        if (_iconLoader != null)
        {
            var icon = _iconLoader.GetIcon(item.ItemID, (int)item.Color) as Texture2D;
            if (icon != null)
            {
                spriteBatch.Draw(icon, new Rectangle(iconX, iconY, iconSize, iconSize), Color.White);
                iconDrawn = true;
            }
        }

        if (!iconDrawn)
        {
            // Fallback: colored square with item ID
            spriteBatch.Draw(pixel, new Rectangle(iconX, iconY, iconSize, iconSize), _theme.Palette.ParchmentDark);
            // Only the last three digits are kept so the text fits the 40 pixel square; for
            // example 480123 shows as "123".
            string idText = (item.ItemID % 1000).ToString();
            ProceduralUI.DrawTextSmooth(spriteBatch, smallFont, idText,
                new Vector2(iconX + 2, iconY + 2), _theme.Palette.InkDark);
        }

        // Draw plus indicator above the slot
        var slotRect = new Rectangle(slotX, slotY, IngredientSlotSize, IngredientSlotSize);
        ItemPlusBadgeRenderer.Draw(spriteBatch, slotRect, item.Plus);
    }

    // Slots occupy IngredientSlotsPerRow * IngredientSlotRows indices (0..MaxIngredients-1) so the
    // 4x4 grid is fully addressable; the array is sized to match.
    private int _hoveredSlot = -1;
    private readonly GameItem?[] _ingredientSlots = new GameItem?[MaxIngredients];

    // IUiSurface: crafting window chrome is draggable from title band and custom-closable.
    bool IUiSurface.UiVisible => IsVisible;
    /// <summary>
    /// The bounds start 16 pixels above the window and run 390 + 16 = 406 tall, so they take in the
    /// raised cartouche.
    /// </summary>
    Rectangle IUiSurface.UiBounds => new Rectangle((int)_position.X, (int)_position.Y - 16, WindowWidth, 406);
    /// <summary>
    /// The drag band is the 16 pixel strip above the window, inset 8 pixels on the left and 224
    /// pixels wide, which ends before the close button area.
    /// </summary>
    Rectangle IUiSurface.UiDragBounds => new Rectangle(
        ((IUiSurface)this).UiBounds.X + 8,
        ((IUiSurface)this).UiBounds.Y,
        Math.Max(0, ((IUiSurface)this).UiBounds.Width - 56),
        16);
    /// <summary>
    /// The window is moved without clamping; ConstrainToScreen has to be called separately.
    /// </summary>
    void IUiSurface.UiMove(Point d) => _position += d.ToVector2();
}
