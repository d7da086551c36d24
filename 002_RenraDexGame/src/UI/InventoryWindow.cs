/*
 * Shows the player's bag as a 5-by-8 slot grid over a themed panel and turns mouse input into
 * window moves, item drags, clicks and item-usage packets. Update runs once per frame and compares
 * the new mouse state with the stored previous one to find fresh presses. It handles, in priority
 * order, the hand-choice menu, an item drag in progress, footer buttons, window dragging, hover
 * and clicks; each earlier stage returns early. Both Update and Draw re-read the shared Inventory
 * into a scratch list, so slot N is always the Nth item of Inventory.Items. Draw must be called
 * inside an open SpriteBatch because it ends and restarts the batch twice around an additive
 * effects pass, and it leaves the batch open in alpha-blend mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Audio;
using RenraDex.Game.Content;
using RenraDex.Game.Rendering;
using EquipmentSlot = RenraDex.Core.Models.Items.EquipmentSlot;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI;

public class InventoryWindow : IUiSurface
{
    /// <summary>
    /// Source of every item shown; slot order is exactly the order of Inventory.Items, and nothing
    /// here reorders it.
    /// </summary>
    private readonly Inventory _inventory;
    private readonly NetworkManager _networkManager;
    private readonly Theme _theme;
    /// <summary>
    /// Used by hit-tests, positioning helpers and ConstrainToScreen, so changing the panel size
    /// means updating these two values only.
    /// </summary>
    private const int WindowWidth = 276;
    private const int WindowHeight = 476;
    private const int SlotSize = 43;
    /// <summary>
    /// Width and height equal the pitch below, so slots touch with no gap and every point inside
    /// the grid maps to a slot.
    /// </summary>
    private const int SlotWidth = 43;
    private const int SlotHeight = 43;
    /// <summary>
    /// A 40 px icon in a 43 px slot is centred with (43 - 40) / 2 = 1 px of margin on each side.
    /// </summary>
    private const int IconDisplaySize = 40;
    private const int SlotPitchX = 43;
    private const int SlotPitchY = 43;
    /// <summary>
    /// 5 columns by 8 rows gives 40 slots; items at index 40 or above are never drawn or clickable.
    /// </summary>
    private const int SlotsPerRow = 5;
    private const int SlotRows = 8;
    /// <summary>
    /// Grid origin relative to the window's top-left; the grid spans x 30..245 and y 30..374, which
    /// fits inside the 276 by 476 panel.
    /// </summary>
    private const int SlotStartX = 30;
    private const int SlotStartY = 30;
    /// <summary>
    /// Height of the top strip that works as a drag handle, and also the square size used for the
    /// close-button test during drag detection.
    /// </summary>
    private const int TitleBarHeight = 20;
    private const int Padding = 24;

    /// <summary>
    /// Created in Initialize and redrawn each frame for the footer; the static InventoryChrome
    /// helpers give title and footer rectangles even before it exists.
    /// </summary>
    private InventoryChrome? _chrome;
    private bool _isVisible;
    private Vector2 _position;
    /// <summary>
    /// Each exit path of Update stores the current state here, so a button held across frames is
    /// not seen as a new click.
    /// </summary>
    private MouseState _previousMouseState;
    private bool _isDragging;
    /// <summary>
    /// Cursor position relative to the window's corner at the moment the title was grabbed; it
    /// keeps the window from jumping to the cursor.
    /// </summary>
    private Vector2 _dragOffset;
    private bool _isDraggingItem;
    private GameItem? _draggedItem;
    private Vector2 _itemDragPosition;
    private ItemIconLoader? _iconLoader;
    private Func<string, Texture2D?>? _textureLoader;
    private Texture2D? _slotTexture;
    /// <summary>
    /// Scratch list that is cleared and refilled from the inventory before each indexed lookup, so
    /// the index check and the read use the same snapshot.
    /// </summary>
    private readonly List<GameItem> _cachedItems = new();
    /// <summary>
    /// -1 means no slot is under the cursor; otherwise a 0..39 grid index, which may point past the
    /// last item.
    /// </summary>
    private int _hoveredSlot = -1;
    private int _draggedSlot = -1;
    /// <summary>
    /// Non-null only when the hovered slot holds an item; it drives the tooltip and IsHoveringItem.
    /// </summary>
    private GameItem? _tooltipItem;
    private Vector2 _tooltipPosition;
    private bool _weaponMenuVisible;
    private int _weaponMenuX;
    private int _weaponMenuY;
    /// <summary>
    /// The menu stores the item's UID and ID when it opens, and the equip packet is later built
    /// from the stored UID.
    /// </summary>
    private uint _weaponMenuItemUID;
    private uint _weaponMenuItemID;
    private int _weaponMenuHovered = -1;
    /// <summary>
    /// The menu is 160 px wide and 2 * 30 + 2 * 6 = 72 px tall, holding two rows.
    /// </summary>
    private const int WeaponMenuWidth = 160;
    private const int WeaponMenuItemHeight = 30;
    private const int WeaponMenuPadding = 6;

    private QualityEffectLoader? _qualityEffectLoader;
    private string _contentRootPath = "";
    private long _playerSilver;
    private uint _playerCps;

    /// <summary>Footer lock button hitbox.</summary>
    private Rectangle GetLockButtonRect() => InventoryChrome.Lock((int)_position.X, (int)_position.Y);

    /// <summary>Footer craft button hitbox.</summary>
    private Rectangle GetCraftButtonRect() => InventoryChrome.Craft((int)_position.X, (int)_position.Y);

    /// <summary>Close button hitbox in the top-right corner of the window.</summary>
    private Rectangle GetCloseButtonRect()
    {
        // The button sits 6 px in from the top and right edges: with the window at x = 100 it
        // spans x 352..370 and y 106..124.
        int btnW = 18, btnH = 18;
        int x = (int)_position.X + WindowWidth - btnW - 6;
        int y = (int)_position.Y + 6;
        return new Rectangle(x, y, btnW, btnH);
    }

    /// <summary>Fired when an item should be used (consume).</summary>
    public event Action<GameItem>? OnItemUsed;
    
    /// <summary>Fired when an item should be equipped.</summary>
    public event Action<GameItem>? OnItemEquipped;
    
    /// <summary>Fired when an item is dropped outside the inventory window.</summary>
    public event Action<GameItem, Vector2>? OnItemDroppedToFloor;
    
    /// <summary>Fired when the player shift-clicks an item (quick NPC-sell).</summary>
    public event Action<GameItem>? OnItemShiftClicked;

    /// <summary>Fired when the player clicks the footer lock toggle button.</summary>
    public event Action? OnLockButtonClicked;

    /// <summary>Fired when the player clicks the footer craft button. Owner opens craft window.</summary>
    public event Action? OnCraftButtonClicked;

    /// <summary>Display a transient HUD message.</summary>
    public event Action<string>? OnFloatingMessage;

    /// <summary>Optional check whether a screen position is over any other UI element.</summary>
    public Func<int, int, bool>? IsPositionOverAnyUI { get; set; }

    /// <summary>
    /// Optional click interceptor. When set, right-clicking an inventory item
    /// passes the item to this callback instead of performing the normal
    /// equip/use action.
    /// </summary>
    public Action<GameItem>? ItemClickInterceptor { get; set; }

    /// <summary>Check if currently dragging an item from inventory</summary>
    public bool IsDraggingItem => _isDraggingItem;

    /// <summary>Get the item being dragged</summary>
    public GameItem? DraggedItem => _draggedItem;

    /// <summary>Get current drag position (cursor position)</summary>
    public Vector2 ItemDragPosition => _itemDragPosition;

    /// <summary>Get the icon loader for external drawing</summary>
    public ItemIconLoader? IconLoader => _iconLoader;

    /// <summary>
    /// Setting this directly plays no sound and does not clear drag or menu state; Toggle and Close
    /// do those things. Update clears that state on its next call while the window is hidden.
    /// </summary>
    public bool IsVisible
    {
        get => _isVisible;
        set => _isVisible = value;
    }

    /// <summary>True while the window is visible and the cursor is over an item slot that holds an item.</summary>
    public bool IsHoveringItem => _isVisible && _tooltipItem != null;

    public Vector2 Position
    {
        get => _position;
        set => _position = value;
    }

    /// <summary>
    /// Textures, icons and quality effects stay unloaded until Initialize runs; until then Draw
    /// shows only placeholders.
    /// </summary>
    public InventoryWindow(Inventory inventory, NetworkManager networkManager, Theme theme)
    {
        _inventory = inventory;
        _networkManager = networkManager;
        _theme = theme;
        _position = new Vector2(100, 100);
    }

    /// <summary>
    /// Initialize with graphics device and content root for texture loading.
    /// </summary>
    public void Initialize(GraphicsDevice graphicsDevice, string contentRootPath)
    {
        // One TextureLoader bound to this device is captured by the lambda below and shared by the
        // chrome, the icon loader and any other path-based lookup.
        var textureLoader = new TextureLoader(graphicsDevice);

        // Tries the content manager first, then the raw path as a file, and returns null if
        // neither gives a texture; any exception is logged and also yields null.
        _textureLoader = (path) =>
        {
            try
            {
                if (GameContentManager.IsInitialized)
                {
                    // Convert absolute path from INI (e.g., "Content/silver/...") to relative 
                    // content-root path (e.g., "silver/...")
                    string contentPath = path;
                    // Strips everything up to and including the first "Content":
                    // "C:\game\Content\items\x.png" becomes "items\x.png", and the replace below
                    // makes it "items/x.png".
                    if (path.Contains("Content"))
                    {
                        int contentIdx = path.IndexOf("Content", StringComparison.OrdinalIgnoreCase);
                        string relativePath = path.Substring(contentIdx + "Content".Length).TrimStart('\\', '/');
                        contentPath = relativePath;
                    }

                    contentPath = contentPath.Replace('\\', '/');
                    
                    var tex = textureLoader.LoadTextureFromContent(contentPath);
                    // Each returned texture goes through EnsurePremultiplied, because
                    // SpriteBatch's AlphaBlend state expects premultiplied colour.
                    if (tex != null) return textureLoader.EnsurePremultiplied(tex);
                }
                // Reached when the content manager is not ready or returned no texture for the
                // converted path; the original, unconverted path is tried as a file.
                if (ContentFile.Exists(path))
                {
                    var texture = textureLoader.LoadTexture(path);
                    if (texture != null) return textureLoader.EnsurePremultiplied(texture);
                }
            }
            catch (Exception ex)
            {
                LogFile.Write($"[InventoryWindow] Failed to load texture: {path} - {ex.Message}");
            }
            return null;
        };

        // Replace any prior chrome (e.g. re-initialise on map reload) with one bound
        // to the new device.
        _chrome?.Dispose();
        // Chrome icons are looked up by file name under
        // contentRootPath/assets/ui/theme-default/icons through the same texture lambda.
        _chrome = new InventoryChrome(graphicsDevice,
            name => _textureLoader!.Invoke(Path.Combine(contentRootPath, "assets", "ui", "theme-default", "icons", name)),
            contentRootPath);
        
        _iconLoader = new ItemIconLoader();
        
        // The icon mapping comes from one of three sources in order: INI text from the content
        // manager, the INI file on disk, or a plain items folder.
        string? iniContent = GameContentManager.ReadText("config/ItemMinIcon.ini");
        if (iniContent != null)
        {
            _iconLoader.InitializeWithAniContent(
                iniContent,
                contentRootPath,
                path => _textureLoader!(path)
            );
            LogFile.Write($"[InventoryWindow] Initialized with INI content from chunks");
        }
        else
        {
            // Used only when the content manager returned no text for the mapping.
            string aniIniFile = Path.Combine(contentRootPath, "config", "ItemMinIcon.ini");
            if (ContentFile.Exists(aniIniFile))
            {
                _iconLoader.InitializeWithAni(
                    aniIniFile,
                    contentRootPath,
                    path => _textureLoader!(path)
                );
                LogFile.Write($"[InventoryWindow] Initialized with INI file: {aniIniFile}");
            }
            else
            {
                // Last resort when no mapping exists at all; icons are then resolved from this
                // folder alone.
                string iconPath = Path.Combine(contentRootPath, "items");
                _iconLoader.Initialize(iconPath, path => _textureLoader!(path));
                LogFile.Write($"[InventoryWindow] Initialized with icon path: {iconPath} (mapping file not found)");
            }
        }

        _contentRootPath = contentRootPath;
        _qualityEffectLoader = new QualityEffectLoader();
        // The effect loader is ticked in Update and drawn in the additive pass of Draw, so effects
        // stay blank until this point.
        _qualityEffectLoader.Initialize(graphicsDevice, contentRootPath);
    }

    /// <summary>
    /// Multiplies each colour channel by alpha / 255, and the byte cast truncates: (200, 100, 50,
    /// 128) becomes (100, 50, 25, 128). Textures in any format other than Color are left as they
    /// are, and any GetData or SetData error is logged instead of thrown.
    /// </summary>
    private void PremultiplyAlpha(Texture2D texture)
    {
        if (texture.Format != SurfaceFormat.Color)
            return;

        try
        {
            Color[] data = new Color[texture.Width * texture.Height];
            texture.GetData(data);

            for (int i = 0; i < data.Length; i++)
            {
                Color color = data[i];
                float alpha = color.A / 255f;
                data[i] = new Color(
                    (byte)(color.R * alpha),
                    (byte)(color.G * alpha),
                    (byte)(color.B * alpha),
                    color.A
                );
            }

            texture.SetData(data);
        }
        catch (Exception ex)
        {
            LogFile.Write($"[InventoryWindow] Failed to premultiply alpha: {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike Toggle, this always hides the window and always plays the close sound, even when the
    /// window was already hidden.
    /// </summary>
    public void Close()
    {
        _isVisible = false;
        CancelPointerInput(_previousMouseState);
        SoundManager.Instance.PlayWindowClose();
    }

    /// <summary>
    /// Drops every drag, hover, tooltip and menu state; storing the given mouse state as previous
    /// means a button that is already down will not count as a fresh press next frame.
    /// </summary>
    public void CancelPointerInput(MouseState mouse)
    {
        _isDragging = false;
        _isDraggingItem = false;
        _draggedItem = null;
        _draggedSlot = -1;
        _weaponMenuVisible = false;
        _hoveredSlot = -1;
        _tooltipItem = null;
        _previousMouseState = mouse;
    }

    public void Toggle()
    {
        _isVisible = !_isVisible;
        if (_isVisible)
        {
            SoundManager.Instance.PlayWindowOpen();
        }
        else
        {
            SoundManager.Instance.PlayWindowClose();
        }
    }

    /// <summary>
    /// Integer division: a 1920 by 1080 screen gives (822, 302).
    /// </summary>
    public void CenterOnScreen(int screenWidth, int screenHeight)
    {
        _position = new Vector2(
            (screenWidth - WindowWidth) / 2,
            (screenHeight - WindowHeight) / 2);
    }

    public void PositionTopRight(int screenWidth, int screenHeight)
    {
        // Fixed 170 px from the top with a 10 px right margin: on a 1920-wide screen x = 1634.
        int topOffset = 170;
        _position = new Vector2(screenWidth - WindowWidth - 10, topOffset);
    }

    public void PositionRightSide(int screenWidth, int screenHeight)
    {
        _position = new Vector2(
            screenWidth - WindowWidth - 50,
            (screenHeight - WindowHeight) / 2);
    }

    /// <summary>
    /// Clamps each axis into [0, screen - window size]: at (1800, -20) on 1920 by 1080 the window
    /// moves to (1644, 0). Math.Max is applied last, so a screen smaller than the window pins it to
    /// 0.
    /// </summary>
    public void ConstrainToScreen(int screenWidth, int screenHeight)
    {
        float x = Math.Max(0, Math.Min(_position.X, screenWidth - WindowWidth));
        float y = Math.Max(0, Math.Min(_position.Y, screenHeight - WindowHeight));
        if (x != _position.X || y != _position.Y)
        {
            _position = new Vector2(x, y);
        }
    }

    // Plate readouts above the closed bag. Values are pushed by whichever screen owns
    // the player state so this window has zero coupling to the net layer.
    public void SetSilver(long amount) => _playerSilver = amount;
    public long GetSilver() => _playerSilver;
    public void SetCps(uint amount) => _playerCps = amount;
    public uint GetCps() => _playerCps;

    /// <summary>
    /// Where the silver plate sits. With the bag open it is docked in the footer;
    /// with the bag closed it parks up-right.
    /// </summary>
    public Vector2 GetSilverPlateAnchor()
    {
        // While closed, the anchor depends only on screen width, falling back to 1920 when no game
        // instance or device exists, which gives (1840, 80).
        if (!IsVisible)
        {
            var device = Game1.Instance?.GraphicsDevice;
            int screenW = device?.Viewport.Width ?? 1920;
            return new Vector2(screenW - 80, 80);
        }
        return InventoryChrome.CurrencyAnchor((int)_position.X, (int)_position.Y, cps: false);
    }

    /// <summary>Right-hand currency plate. Open: in the footer; closed: parked up-right.</summary>
    public Vector2 GetCpsPlateAnchor()
    {
        // Same parking rule as the silver plate, 36 px lower so the two plates stack.
        if (!IsVisible)
        {
            var device = Game1.Instance?.GraphicsDevice;
            int screenW = device?.Viewport.Width ?? 1920;
            return new Vector2(screenW - 80, 116);
        }
        return InventoryChrome.CurrencyAnchor((int)_position.X, (int)_position.Y, cps: true);
    }

    /// <summary>
    /// Also counts the hand menu, which may lie outside the panel, and the title plaque, which may
    /// stick out beyond it; panel edges are inclusive.
    /// </summary>
    public bool IsMouseOver(int mouseX, int mouseY)
    {
        if (!_isVisible)
            return false;

        if (_weaponMenuVisible)
        {
            var menuRect = GetWeaponMenuRect();
            if (menuRect.Contains(mouseX, mouseY))
                return true;
        }

        bool onTitle = InventoryChrome.Title((int)_position.X, (int)_position.Y).Contains(mouseX, mouseY);
        bool inBag = mouseX >= _position.X && mouseX <= _position.X + WindowWidth &&
            mouseY >= _position.Y && mouseY <= _position.Y + WindowHeight;
        return onTitle || inBag;
    }

    /// <summary>
    /// Quality effects are animated even while hidden, so they do not pause between openings.
    /// </summary>
    public void Update(GameTime gameTime, MouseState mouseState)
    {
        float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
        
        _qualityEffectLoader?.Update(deltaTime);
        
        // Hiding cancels all pointer state while still recording the mouse state, so reopening
        // under a held button does not fire a click.
        if (!_isVisible)
        {
            _isDragging = false;
            _isDraggingItem = false;
            _draggedItem = null;
            _draggedSlot = -1;
            _previousMouseState = mouseState;
            _hoveredSlot = -1;
            _tooltipItem = null;
            _weaponMenuVisible = false;
            return;
        }

        // The menu is modal: it takes every input this frame and blocks drags, hover and slot
        // clicks until it closes.
        if (_weaponMenuVisible)
        {
            var menuRect = GetWeaponMenuRect();
            var mousePoint = new Point(mouseState.X, mouseState.Y);
            _weaponMenuHovered = -1;
            for (int i = 0; i < 2; i++)
            {
                var itemRect = GetWeaponMenuItemRect(i);
                if (itemRect.Contains(mousePoint))
                {
                    _weaponMenuHovered = i;
                    break;
                }
            }

            // A press is new only when the button was up last frame and is down now.
            bool leftClicked = mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released;
            bool rightClicked = mouseState.RightButton == ButtonState.Pressed && _previousMouseState.RightButton == ButtonState.Released;

            // Row 0 equips to the right hand and row 1 to the left; a click outside the menu
            // closes it, while a click on its padding between rows does nothing.
            if (leftClicked)
            {
                if (_weaponMenuHovered == 0)
                    EquipWeaponToHand(MsgItemUsage.EquipPosition.WeaponR);
                else if (_weaponMenuHovered == 1)
                    EquipWeaponToHand(MsgItemUsage.EquipPosition.WeaponL);
                else if (!menuRect.Contains(mousePoint))
                    HideWeaponHandMenu();
            }
            else if (rightClicked)
            {
                HideWeaponHandMenu();
            }

            _previousMouseState = mouseState;
            return;
        }

        int mouseX = mouseState.X;
        int mouseY = mouseState.Y;

        // While an item is dragged, only the cursor position and the release are tracked; no other
        // input is processed.
        if (_isDraggingItem)
        {
            _itemDragPosition = new Vector2(mouseX, mouseY);

            if (mouseState.LeftButton == ButtonState.Released)
            {
                // A release anywhere IsMouseOver accepts, including the title plaque and the menu
                // area, just ends the drag with no action; only a release outside raises the
                // floor-drop event with screen coordinates.
                bool releasedOutside = !IsMouseOver(mouseX, mouseY);
                if (releasedOutside && _draggedItem != null)
                {
                    LogFile.Write($"[InventoryWindow] Item dropped outside inventory: {_draggedItem.UID} ({_draggedItem.ItemID}) at screen ({mouseX}, {mouseY})");
                    OnItemDroppedToFloor?.Invoke(_draggedItem, new Vector2(mouseX, mouseY));
                }
                _isDraggingItem = false;
                _draggedItem = null;
                _draggedSlot = -1;
            }
            _previousMouseState = mouseState;
            return;
        }

        // Footer button clicks (left-only).
        if (mouseState.LeftButton == ButtonState.Pressed &&
            _previousMouseState.LeftButton == ButtonState.Released)
        {
            if (GetLockButtonRect().Contains(mouseState.X, mouseState.Y))
            {
                OnLockButtonClicked?.Invoke();
                _previousMouseState = mouseState;
                return;
            }
        }
        if (mouseState.LeftButton == ButtonState.Pressed &&
            _previousMouseState.LeftButton == ButtonState.Released)
        {
            if (GetCraftButtonRect().Contains(mouseState.X, mouseState.Y))
            {
                OnCraftButtonClicked?.Invoke();
                _previousMouseState = mouseState;
                return;
            }
        }

        if (mouseState.LeftButton == ButtonState.Pressed)
        {
            // Drag and slot decisions happen only on the frame the button goes down; later held
            // frames only move an existing drag.
            if (!_isDragging && _previousMouseState.LeftButton == ButtonState.Released)
            {
                // The top 20 px of the panel act as a title strip, in addition to the chrome
                // plaque.
                bool inWindow = mouseX >= _position.X && mouseX <= _position.X + WindowWidth &&
                    mouseY >= _position.Y && mouseY <= _position.Y + TitleBarHeight;
                // The title plaque is a draggable handle at the top of the bag.
                bool onChrome = InventoryChrome.Title((int)_position.X, (int)_position.Y).Contains(mouseX, mouseY);
                bool onTitleBar = inWindow || onChrome;

                // Close region for drag purposes: 20 px squares starting 24 px from the right edge
                // and 4 px from the top, so pressing there does not grab the window.
                int closeBtnX = (int)_position.X + WindowWidth - Padding;
                int closeBtnY = (int)_position.Y + 4;
                bool onCloseBtn = mouseX >= closeBtnX && mouseX <= closeBtnX + TitleBarHeight &&
                    mouseY >= closeBtnY && mouseY <= closeBtnY + TitleBarHeight;
                // The footer Lock and Craft buttons must not serve as drag handles.
                bool onLockBtn = GetLockButtonRect().Contains(mouseX, mouseY);
                bool onCraftBtn = GetCraftButtonRect().Contains(mouseX, mouseY);

                // A press on the title area starts a window drag; any other press inside goes to
                // slot handling below.
                if (onTitleBar && !onCloseBtn && !onLockBtn && !onCraftBtn)
                {
                    _isDragging = true;
                    _dragOffset = new Vector2(
                        mouseX - _position.X,
                        mouseY - _position.Y);
                }
                else if (!onCloseBtn && !onLockBtn && !onCraftBtn)
                {
                    // Shift-click raises the quick-sell event without a drag; a plain press on an
                    // occupied slot starts an item drag at once, so a click with no movement ends
                    // as a drop inside the window and does nothing.
                    int slotIndex = GetSlotAtPosition(mouseX, mouseY);
                    if (slotIndex >= 0)
                    {
                        _cachedItems.Clear();
                        _cachedItems.AddRange(_inventory.Items);
                        if (slotIndex < _cachedItems.Count)
                        {
                            var item = _cachedItems[slotIndex];
                            var keyboardState = Keyboard.GetState();
                            bool shiftHeld = keyboardState.IsKeyDown(Keys.LeftShift) || keyboardState.IsKeyDown(Keys.RightShift);

                            if (shiftHeld)
                            {
                                LogFile.Write($"[InventoryWindow] Shift-click on item: {item.UID} ({item.ItemID}) from slot {slotIndex}");
                                OnItemShiftClicked?.Invoke(item);
                            }
                            else
                            {
                                _isDraggingItem = true;
                                _draggedItem = item;
                                _draggedSlot = slotIndex;
                                _itemDragPosition = new Vector2(mouseX, mouseY);
                                LogFile.Write($"[InventoryWindow] Started dragging item: {_draggedItem.UID} ({_draggedItem.ItemID}) from slot {slotIndex}");
                            }
                        }
                    }
                }
            }

            // Moves the window every held frame so the grab point stays under the cursor; no
            // screen clamp is applied here.
            if (_isDragging)
            {
                // Instant bag-follow drag keeps the window and its slot contents aligned.
                _position = new Vector2(
                    mouseX - _dragOffset.X,
                    mouseY - _dragOffset.Y);
            }
        }
        else
        {
            // Releasing the button always ends a window drag.
            _isDragging = false;
        }

        // Only update hover when not performing a drag operation.
        if (!_isDragging && !_isDraggingItem)
        {
            // Recomputed every frame without a drag, so the tooltip follows the slot under the
            // cursor and is cleared over empty slots or outside the grid.
            _hoveredSlot = GetSlotAtPosition(mouseX, mouseY);

            if (_hoveredSlot >= 0)
            {
                _cachedItems.Clear();
                _cachedItems.AddRange(_inventory.Items);
                if (_hoveredSlot < _cachedItems.Count)
                {
                    _tooltipItem = _cachedItems[_hoveredSlot];
                    // The tooltip anchor is 16 px down and right of the cursor so it does not
                    // cover the hovered slot.
                    _tooltipPosition = new Vector2(mouseX + 16, mouseY + 16);
                }
                else
                {
                    _tooltipItem = null;
                }
            }
            else
            {
                _tooltipItem = null;
            }
        }
        else
        {
            _tooltipItem = null;
        }

        // Clicks are only handled when no window or item drag is in progress.
        if (!_isDragging && !_isDraggingItem)
        {
            // A left press on a slot has already started an item drag earlier in this frame, so in
            // practice this reaches HandleLeftClick mainly for the close button and empty areas.
            if (mouseState.LeftButton == ButtonState.Pressed &&
                _previousMouseState.LeftButton == ButtonState.Released)
            {
                HandleLeftClick(mouseX, mouseY);
            }
            if (mouseState.RightButton == ButtonState.Pressed &&
                _previousMouseState.RightButton == ButtonState.Released)
            {
                // Right-click uses _hoveredSlot as set above in this same frame, not a fresh
                // hit-test.
                HandleRightClick(mouseX, mouseY);
            }
        }

        _previousMouseState = mouseState;
    }

    /// <summary>
    /// Turns a screen point into a grid index, or -1 when outside. Example: window at (100, 100),
    /// mouse at (200, 180) gives grid origin (130, 130), offset (70, 50), column 1, row 1, index 1
    /// * 5 + 1 = 6.
    /// </summary>
    private int GetSlotAtPosition(int mouseX, int mouseY)
    {
        if (!IsMouseOver(mouseX, mouseY))
            return -1;

        int gridX = (int)_position.X + SlotStartX;
        int gridY = (int)_position.Y + SlotStartY;

        // Needed because integer division truncates toward zero: an offset of -10 would give
        // column 0 and wrongly hit the first slot.
        if (mouseX < gridX || mouseY < gridY)
            return -1;

        int relativeX = mouseX - gridX;
        int relativeY = mouseY - gridY;
        int col = relativeX / SlotPitchX;
        int row = relativeY / SlotPitchY;

        if (col >= SlotsPerRow || row >= SlotRows)
            return -1;

        int innerX = relativeX % SlotPitchX;
        int innerY = relativeY % SlotPitchY;
        if (innerX >= SlotWidth || innerY >= SlotHeight)
            return -1;

        return row * SlotsPerRow + col;
    }

    /// <summary>
    /// Only the close button is handled here; it hides the window with a click sound, and the next
    /// Update clears the remaining pointer state.
    /// </summary>
    private void HandleLeftClick(int mouseX, int mouseY)
    {
        if (GetCloseButtonRect().Contains(mouseX, mouseY))
        {
            _isVisible = false;
            SoundManager.Instance.PlayButtonClick();
            return;
        }
    }

    /// <summary>
    /// Decision order: interceptor, locked-consumable refusal, consumable use, equipment equip (or
    /// the hand menu for one-handed right-hand weapons), slot-based fallback for unknown types,
    /// otherwise plain use. OnItemUsed is raised only after a packet is sent.
    /// </summary>
    private void HandleRightClick(int mouseX, int mouseY)
    {
        if (_hoveredSlot < 0)
            return;

        _cachedItems.Clear();
        _cachedItems.AddRange(_inventory.Items);
        if (_hoveredSlot >= _cachedItems.Count)
            return;

        var item = _cachedItems[_hoveredSlot];

        // An interceptor takes over completely: no packet, no lock check and no OnItemUsed.
        if (ItemClickInterceptor != null)
        {
            ItemClickInterceptor(item);
            return;
        }

        var itemType = ItemTypeLoader.GetItemType(item.ItemID);
        LogFile.Write($"[InventoryWindow] Right-click on item: UID={item.UID}, ItemID={item.ItemID}, ItemType={(itemType != null ? "found" : "NULL")}, IsEquipment={itemType?.IsEquipment ?? false}, IsConsumable={itemType?.IsConsumable ?? false}");

        // The lock check covers consumables only; locked equipment still reaches the equip branch.
        if (item.Locked != 0 && itemType != null && itemType.IsConsumable)
        {
            OnFloatingMessage?.Invoke("Item is locked");
            return;
        }

        if (itemType != null && itemType.IsConsumable)
        {
            var packet = MsgItemUsage.CreateUse(item.UID);
            _networkManager.SendRaw(packet);
            LogFile.Write($"[InventoryWindow] Using consumable: {item.UID} ({item.ItemID})");
        }
        else if (itemType != null && itemType.IsEquipment)
        {
            var equipSlot = GameItem.GetEquipmentSlot(item.ItemID);
            // One-handed right-hand weapons open a menu so the player picks a hand; two-handed
            // ones fall through and equip straight to WeaponR.
            if (equipSlot == EquipmentSlot.WeaponR && !GameItem.IsTwoHanded(item.ItemID))
            {
                ShowWeaponHandMenu(item.UID, item.ItemID, mouseX, mouseY);
                return;
            }
            var equipPos = GetEquipPosition(item.ItemID);
            var packet = MsgItemUsage.CreateEquip(item.UID, equipPos);
            _networkManager.SendRaw(packet);
            LogFile.Write($"[InventoryWindow] Equipping item: {item.UID} ({item.ItemID}) to position {equipPos}");
        }
        else if (itemType == null)
        {
            // Items with no type entry are classified from their ID alone: a weapon slot behaves
            // as above, any other slot equips, and no slot sends a plain use.
            var equipSlot = GameItem.GetEquipmentSlot(item.ItemID);
            if (equipSlot == EquipmentSlot.WeaponR && !GameItem.IsTwoHanded(item.ItemID))
            {
                ShowWeaponHandMenu(item.UID, item.ItemID, mouseX, mouseY);
                return;
            }
            if (equipSlot != EquipmentSlot.None)
            {
                var equipPos = GetEquipPosition(item.ItemID);
                var packet = MsgItemUsage.CreateEquip(item.UID, equipPos);
                _networkManager.SendRaw(packet);
                LogFile.Write($"[InventoryWindow] Equipping item (fallback): {item.UID} ({item.ItemID}) to position {equipPos}");
            }
            else
            {
                var packet = MsgItemUsage.CreateUse(item.UID);
                _networkManager.SendRaw(packet);
                LogFile.Write($"[InventoryWindow] Using item (default): {item.UID} ({item.ItemID})");
            }
        }
        else
        {
            var packet = MsgItemUsage.CreateUse(item.UID);
            _networkManager.SendRaw(packet);
            LogFile.Write($"[InventoryWindow] Using item (default): {item.UID} ({item.ItemID})");
        }

        // Not reached when the hand menu opens, because those branches return early; the equip
        // from the menu raises no OnItemUsed.
        OnItemUsed?.Invoke(item);
    }

    /// <summary>
    /// Opens at the cursor, then shifts to keep a 10 px margin inside the viewport: at mouse (1850,
    /// 1050) on 1920 by 1080, x becomes 1920 - 160 - 10 = 1750 and y becomes 1080 - 72 - 10 = 998.
    /// The tooltip is cleared so it does not sit over the menu.
    /// </summary>
    private void ShowWeaponHandMenu(uint itemUID, uint itemID, int mouseX, int mouseY)
    {
        _weaponMenuVisible = true;
        _weaponMenuItemUID = itemUID;
        _weaponMenuItemID = itemID;
        _weaponMenuHovered = -1;
        _tooltipItem = null;
        
        int menuH = WeaponMenuItemHeight * 2 + WeaponMenuPadding * 2;
        _weaponMenuX = mouseX;
        _weaponMenuY = mouseY;

        var vp = Game1.Instance.GraphicsDevice.Viewport;
        if (_weaponMenuX + WeaponMenuWidth > vp.Width - 10)
            _weaponMenuX = vp.Width - WeaponMenuWidth - 10;
        if (_weaponMenuY + menuH > vp.Height - 10)
            _weaponMenuY = vp.Height - menuH - 10;

        LogFile.Write($"[InventoryWindow] Weapon hand menu shown for UID={itemUID} ID={itemID}");
    }

    private void HideWeaponHandMenu()
    {
        _weaponMenuVisible = false;
        _weaponMenuHovered = -1;
    }

    private Rectangle GetWeaponMenuRect()
    {
        int h = WeaponMenuItemHeight * 2 + WeaponMenuPadding * 2;
        return new Rectangle(_weaponMenuX, _weaponMenuY, WeaponMenuWidth, h);
    }

    /// <summary>
    /// Row i starts at menu y + 6 + 30 * i and is 148 px wide, inside the 6 px padding; Update's
    /// hover test and the drawing both use these rectangles.
    /// </summary>
    private Rectangle GetWeaponMenuItemRect(int index)
    {
        return new Rectangle(
            _weaponMenuX + WeaponMenuPadding,
            _weaponMenuY + WeaponMenuPadding + index * WeaponMenuItemHeight,
            WeaponMenuWidth - WeaponMenuPadding * 2,
            WeaponMenuItemHeight);
    }

    /// <summary>
    /// Builds the packet from the UID captured when the menu opened, then closes the menu.
    /// </summary>
    private void EquipWeaponToHand(MsgItemUsage.EquipPosition position)
    {
        var packet = MsgItemUsage.CreateEquip(_weaponMenuItemUID, position);
        _networkManager.SendRaw(packet);
        LogFile.Write($"[InventoryWindow] Equipping weapon UID={_weaponMenuItemUID} to {position}");
        HideWeaponHandMenu();
    }

    /// <summary>
    /// Maps an item's equipment slot to the equip position sent to the server.
    /// </summary>
    private MsgItemUsage.EquipPosition GetEquipPosition(uint itemId)
    {
        var slot = GameItem.GetEquipmentSlot(itemId);
        return slot switch
        {
            EquipmentSlot.Head => MsgItemUsage.EquipPosition.Headwear,
            EquipmentSlot.Neckwear => MsgItemUsage.EquipPosition.Necklace,
            EquipmentSlot.Armor => MsgItemUsage.EquipPosition.Coat,
            EquipmentSlot.WeaponR => MsgItemUsage.EquipPosition.WeaponR,
            EquipmentSlot.Shield => MsgItemUsage.EquipPosition.WeaponL,
            EquipmentSlot.Ring => MsgItemUsage.EquipPosition.Ring,
            EquipmentSlot.Boots => MsgItemUsage.EquipPosition.Boots,
            EquipmentSlot.Garment => MsgItemUsage.EquipPosition.Garment,
            EquipmentSlot.Steed => MsgItemUsage.EquipPosition.Steed,
            EquipmentSlot.Gourd => MsgItemUsage.EquipPosition.Gourd,
            _ => default
        };
    }

    /// <summary>
    /// Draws the inventory window showing all items.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
    {
        // Nothing is drawn, and the batch is left as given, when hidden.
        if (!_isVisible)
            return;

        // One snapshot feeds every pass below, so slots, effects and icons agree within a frame.
        _cachedItems.Clear();
        _cachedItems.AddRange(_inventory.Items);

        var titleFont = fontSystem.GetFont(16);
        var itemFont = fontSystem.GetFont(12);
        var smallFont = fontSystem.GetFont(10);
        var tinyFont = fontSystem.GetFont(9);
        var cinzelSmall = Game1.Instance.CinzelFontSystem.GetFont(14);
        var cinzelLarge = Game1.Instance.CinzelFontSystem.GetFont(24);

        int x = (int)_position.X;
        int y = (int)_position.Y;

        // Layered look: background panel, title chrome, close button, then the 5x8 slot grid.
        DrawWindowBackground(spriteBatch, pixel, x, y);
        InventoryChrome.DrawTitle(spriteBatch, pixel, Game1.Instance.CinzelFontSystem, _theme.Palette, x, y);
        DrawTitleBar(spriteBatch, pixel, itemFont, fontSystem, x, y);
        DrawItemSlots(spriteBatch, pixel, smallFont, tinyFont, x, y);

        // Second pass: quality-effect FX with additive blending on top of the slot chrome.
        spriteBatch.End();
        // Additive blending makes effect pixels brighten the slot beneath instead of covering it.
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.PointClamp);
        DrawQualityEffects(spriteBatch, x, y);

        // Third pass: opaque item icons on top of the FX layer.
        spriteBatch.End();
        // The remaining draws, including footer, tooltip and menu, run in this batch, which stays
        // open for the caller to End.
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
        DrawItemIcons(spriteBatch, pixel, smallFont, tinyFont, x, y);

        // Draw the footer last so it overlays the slots and the FX.
        _chrome?.DrawFooter(spriteBatch, pixel, Game1.Instance.CinzelFontSystem, fontSystem,
            _theme.Palette, x, y, _playerSilver, _playerCps, _previousMouseState);

        // Slot hover tooltip.
        if (_tooltipItem != null)
        {
            var viewport = spriteBatch.GraphicsDevice.Viewport;
            ItemTooltipRenderer.DrawTooltip(spriteBatch, pixel, fontSystem,
                _tooltipItem, _tooltipPosition, viewport.Width, viewport.Height,
                _iconLoader, _qualityEffectLoader);
        }

        if (_weaponMenuVisible)
        {
            DrawWeaponHandMenu(spriteBatch, pixel, fontSystem);
        }
    }

    /// <summary>
    /// Separate from Draw so the owner can draw the dragged icon above other windows; it is centred
    /// on the cursor at 80% opacity, with a tinted square when no icon exists.
    /// </summary>
    public void DrawDraggedItem(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font)
    {
        if (_draggedItem == null || _iconLoader == null)
            return;

        int iconSize = IconDisplaySize;
        int iconX = (int)_itemDragPosition.X - iconSize / 2;
        int iconY = (int)_itemDragPosition.Y - iconSize / 2;

        Texture2D? icon = _iconLoader.GetIcon(_draggedItem.ItemID, (int)_draggedItem.Color) as Texture2D;
        if (icon != null)
        {
            spriteBatch.Draw(icon, new Rectangle(iconX, iconY, iconSize, iconSize), Color.White * 0.8f);
        }
        else
        {
            Color itemColor = GetItemTypeColor(_draggedItem.ItemID);
            spriteBatch.Draw(pixel, new Rectangle(iconX, iconY, iconSize, iconSize), itemColor * 0.8f);
        }
    }

    /// <summary>
    /// Black at alpha 200 with a 1 px white border; the hovered row gets a faint highlight and gold
    /// text.
    /// </summary>
    private void DrawWeaponHandMenu(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
    {
        var font = fontSystem.GetFont(16);
        var menuRect = GetWeaponMenuRect();

        spriteBatch.Draw(pixel, menuRect, new Color(0, 0, 0, 200));
        spriteBatch.Draw(pixel, new Rectangle(menuRect.X, menuRect.Y, menuRect.Width, 1), Color.White);
        spriteBatch.Draw(pixel, new Rectangle(menuRect.X, menuRect.Bottom - 1, menuRect.Width, 1), Color.White);
        spriteBatch.Draw(pixel, new Rectangle(menuRect.X, menuRect.Y, 1, menuRect.Height), Color.White);
        spriteBatch.Draw(pixel, new Rectangle(menuRect.Right - 1, menuRect.Y, 1, menuRect.Height), Color.White);

        string[] labels = { "Equip Right Hand", "Equip Left Hand" };
        for (int i = 0; i < 2; i++)
        {
            var itemRect = GetWeaponMenuItemRect(i);
            if (i == _weaponMenuHovered)
            {
                spriteBatch.Draw(pixel, itemRect, new Color(255, 255, 255, 30));
            }

            Color textColor = i == _weaponMenuHovered ? new Color(255, 220, 100) : Color.White;
            var textSize = font.MeasureString(labels[i]);
            int textX = itemRect.X + WeaponMenuPadding;
            int textY = itemRect.Y + (itemRect.Height - (int)textSize.Y) / 2;
            font.DrawText(spriteBatch, labels[i], new Vector2(textX, textY), textColor);

            // A faint divider is drawn under the first row only, separating the two choices.
            if (i == 0)
            {
                int lineY = itemRect.Bottom;
                spriteBatch.Draw(pixel, new Rectangle(menuRect.X + WeaponMenuPadding, lineY, menuRect.Width - WeaponMenuPadding * 2, 1),
                    new Color(255, 255, 255, 40));
            }
        }
    }

    private void DrawWindowBackground(SpriteBatch spriteBatch, Texture2D pixel, int x, int y)
    {
        // Without a theme no panel is drawn, but the rest of Draw still runs.
        if (_theme == null) return;
        var bagRect = new Rectangle(x, y, WindowWidth, WindowHeight);
        ProceduralUI.DrawPanel(spriteBatch, pixel, bagRect, _theme.Palette, _theme.PanelEffect,
            _theme.NoiseTexture, _theme.StainTexture);
    }

    private void DrawTitleBar(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, FontSystem fontSystem, int x, int y)
    {
        // Close button in the top-right corner.
        Rectangle closeRect = GetCloseButtonRect();
        // Hover uses the mouse state stored by the last Update, so the highlight lags input by at
        // most one frame.
        var closeState = closeRect.Contains(_previousMouseState.X, _previousMouseState.Y)
            ? ProceduralUI.ButtonState.Hover
            : ProceduralUI.ButtonState.Normal;
        ProceduralUI.DrawButton(spriteBatch, pixel, closeRect, _theme.Palette, closeState);

        // "X" glyph – Cinzel Small keeps it crisp at 18 px.
        var closeFont = (Game1.Instance?.CinzelFontSystem ?? fontSystem).GetFont(13f);
        var closeSize = closeFont.MeasureString("X");
        ProceduralUI.DrawTextSmooth(spriteBatch, closeFont, "X",
            new Vector2(closeRect.X + (closeRect.Width - closeSize.X) / 2,
                        closeRect.Y + (closeRect.Height - closeSize.Y) / 2 - 1),
            _theme.Palette.InkDark);
    }

    /// <summary>
    /// Draws all 40 slot backgrounds, including empty ones; DrawItem then adds a placeholder only
    /// for items without an icon, so real icons come later above the effects.
    /// </summary>
    private void DrawItemSlots(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase smallFont, SpriteFontBase tinyFont, int x, int y)
    {
        int gridX = x + SlotStartX;
        int gridY = y + SlotStartY;

        for (int row = 0; row < SlotRows; row++)
        {
            for (int col = 0; col < SlotsPerRow; col++)
            {
                int slotIndex = row * SlotsPerRow + col;

                int slotX = gridX + col * SlotPitchX;
                int slotY = gridY + row * SlotPitchY;
                Rectangle slotRect = new Rectangle(slotX, slotY, SlotWidth, SlotHeight);

                // Slots stay visible during a drag.
                if (_theme != null) ProceduralUI.DrawSlot(spriteBatch, pixel, slotRect, _theme.Palette, _theme.NoiseTexture);

                bool isHovered = slotIndex == _hoveredSlot;

                if (slotIndex < _cachedItems.Count)
                {
                    var item = _cachedItems[slotIndex];
                    DrawItem(spriteBatch, pixel, smallFont, tinyFont, item, slotX, slotY, isHovered);
                }
            }
        }
    }

    /// <summary>
    /// Draws quality effects (FX) for items in inventory slots.
    /// Must be called after DrawItemSlots but before DrawItemIcons so FX appear over slots.
    /// </summary>
    private void DrawQualityEffects(SpriteBatch spriteBatch, int x, int y)
    {
        if (_qualityEffectLoader == null) return;

        int gridX = x + SlotStartX;
        int gridY = y + SlotStartY;

        for (int row = 0; row < SlotRows; row++)
        {
            for (int col = 0; col < SlotsPerRow; col++)
            {
                int slotIndex = row * SlotsPerRow + col;

                if (slotIndex < _cachedItems.Count)
                {
                    var item = _cachedItems[slotIndex];
                    var effectQuality = item.GetEffectQuality();

                    if (effectQuality >= ItemQuality.Refined)
                    {
                        var itemType = ItemTypeLoader.GetItemType(item.ItemID);
                        
                        if (itemType != null && itemType.HasQualityEffect)
                        {
                            var effectLoader = _qualityEffectLoader;
                            
                            if (effectLoader != null && effectLoader.HasEffect(effectQuality))
                            {
                                int slotX = gridX + col * SlotPitchX;
                                int slotY = gridY + row * SlotPitchY;
                                
                                var effectRect = new Rectangle(slotX + 1, slotY + 1,
                                    SlotWidth - 2, SlotHeight - 2);
                                
                                effectLoader.DrawEffect(spriteBatch, effectQuality, effectRect);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Draws item icons after quality effects so icons render on top of FX.
    /// </summary>
    private void DrawItemIcons(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase smallFont,
        SpriteFontBase tinyFont, int x, int y)
    {
        int gridX = x + SlotStartX;
        int gridY = y + SlotStartY;

        for (int row = 0; row < SlotRows; row++)
        {
            for (int col = 0; col < SlotsPerRow; col++)
            {
                int slotIndex = row * SlotsPerRow + col;
                int slotX = gridX + col * SlotPitchX;
                int slotY = gridY + row * SlotPitchY;

                if (slotIndex < _cachedItems.Count)
                {
                    var item = _cachedItems[slotIndex];
                    
                    if (_iconLoader != null)
                    {
                        Texture2D? icon = _iconLoader.GetIcon(item.ItemID, (int)item.Color) as Texture2D;
                        if (icon != null)
                        {
                            int iconSize = IconDisplaySize;
                            int iconX = slotX + (SlotWidth - iconSize) / 2;
                            int iconY = slotY + (SlotHeight - iconSize) / 2;
                            spriteBatch.Draw(icon, new Rectangle(iconX, iconY, iconSize, iconSize), Color.White);
                        }
                    }
                }
            }
        }

        for (int row = 0; row < SlotRows; row++)
        {
            for (int col = 0; col < SlotsPerRow; col++)
            {
                int slotIndex = row * SlotsPerRow + col;
                int slotX = gridX + col * SlotPitchX;
                int slotY = gridY + row * SlotPitchY;

                if (slotIndex < _cachedItems.Count)
                {
                    var item = _cachedItems[slotIndex];
                    
                    // The plus badge renderer receives the whole slot rectangle and the item's
                    // Plus value.
                    ItemPlusBadgeRenderer.Draw(spriteBatch, new Rectangle(slotX, slotY, SlotWidth, SlotHeight), item.Plus);
                    
                    // Counts appear only for stacks above 1, right-aligned 2 px in from the slot's
                    // top-right corner.
                    if (item.StackSize > 1)
                    {
                        string stackStr = item.StackSize.ToString();
                        var stackSize = tinyFont.MeasureString(stackStr);
                        tinyFont.DrawText(spriteBatch, stackStr,
                            new Vector2(slotX + SlotWidth - stackSize.X - 2, slotY + 2),
                            Color.White);
                    }
                    
                    if (item.Bound)
                    {
                        tinyFont.DrawText(spriteBatch, "B",
                            new Vector2(slotX + 2, slotY + SlotHeight - 10),
                            new Color(255, 100, 100));
                    }
                    // Drawn last so the lock mark sits on top of the badge and count.
                    DrawPadlockOverlay(spriteBatch, pixel, slotX, slotY, item.Locked);
                }
            }
        }
    }

    /// <summary>
    /// A value of 1 draws a white closed lock; any other non-zero value draws a reddish open lock;
    /// 0 draws nothing. The 14 px icon ends 2 px in from the slot's bottom-right corner.
    /// </summary>
    private void DrawPadlockOverlay(SpriteBatch sb, Texture2D pixel, int slotX, int slotY, byte lockedState)
    {
        if (lockedState == 0) return;

        UiIcons.Draw(sb, lockedState == 1 ? UiIcon.LockClosed : UiIcon.LockOpen,
            new Rectangle(slotX + SlotWidth - 16, slotY + SlotHeight - 16, 14, 14),
            lockedState == 1 ? Color.White : new Color(255, 120, 100));
    }

    private void DrawItem(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase smallFont, 
        SpriteFontBase tinyFont, GameItem item, int slotX, int slotY, bool isHovered)
    {
        // A placeholder for items with no icon: a tinted 35 px square labelled with the last three
        // digits of the ID, so 480123 shows "123".
        if (_iconLoader == null || _iconLoader.GetIcon(item.ItemID, (int)item.Color) == null)
        {
            Color itemColor = GetItemTypeColor(item.ItemID);
            spriteBatch.Draw(pixel, new Rectangle(slotX + 4, slotY + 4, 35, 35), itemColor);
            
            string itemIndex = (item.ItemID % 1000).ToString();
            smallFont.DrawText(spriteBatch, itemIndex, 
                new Vector2(slotX + 4, slotY + 4), Color.White);
        }
    }

    /// <summary>
    /// Draws a slot's full content in one call: a quality wash at alpha 60 for Refined or higher,
    /// the icon at its native size centred in the slot, or a placeholder, then badge, stack count
    /// and bound mark.
    /// </summary>
    private void DrawItemLegacy(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase smallFont, 
        SpriteFontBase tinyFont, GameItem item, int slotX, int slotY, bool isHovered)
    {
        ItemQuality effectiveQuality = item.GetEffectQuality();
        Color qualityColor = ItemTooltipRenderer.GetQualityColor(effectiveQuality);
        if (effectiveQuality >= ItemQuality.Refined)
        {
            spriteBatch.Draw(pixel, new Rectangle(slotX + 2, slotY + 2, SlotWidth - 4, SlotHeight - 4), 
                new Color((int)qualityColor.R, (int)qualityColor.G, (int)qualityColor.B, 60));
        }

        bool iconDrawn = false;
        
        if (_iconLoader != null)
        {
            Texture2D? icon = _iconLoader.GetIcon(item.ItemID, (int)item.Color) as Texture2D;
            if (icon != null)
            {
                int iconX = slotX + (SlotWidth - icon.Width) / 2;
                int iconY = slotY + (SlotHeight - icon.Height) / 2;
                spriteBatch.Draw(icon, new Vector2(iconX, iconY), Color.White);
                iconDrawn = true;
            }
        }
        
        if (!iconDrawn)
        {
            Color itemColor = GetItemTypeColor(item.ItemID);
            spriteBatch.Draw(pixel, new Rectangle(slotX + 4, slotY + 4, 35, 35), itemColor);
            
            string itemIndex = (item.ItemID % 1000).ToString();
            tinyFont.DrawText(spriteBatch, itemIndex, 
                new Vector2(slotX + 4, slotY + 4), Color.White);
        }

        ItemPlusBadgeRenderer.Draw(spriteBatch, new Rectangle(slotX, slotY, SlotWidth, SlotHeight), item.Plus);
        
        if (item.StackSize > 1)
        {
            string stackStr = item.StackSize.ToString();
            var stackSize = tinyFont.MeasureString(stackStr);
            tinyFont.DrawText(spriteBatch, stackStr,
                new Vector2(slotX + SlotWidth - stackSize.X - 2, slotY + 2),
                Color.White);
        }

        if (item.Bound)
        {
            tinyFont.DrawText(spriteBatch, "B",
                new Vector2(slotX + 2, slotY + SlotHeight - 10),
                new Color(255, 100, 100));
        }
    }

    /// <summary>
    /// The count reads items held over 40 slots, e.g. "12/40", right-aligned on a strip 24 px above
    /// the bottom edge.
    /// </summary>
    private void DrawFooter(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, int x, int y)
    {
        int footerY = y + WindowHeight - Padding;
        spriteBatch.Draw(pixel, new Rectangle(x + 4, footerY, WindowWidth - 8, TitleBarHeight), 
            new Color(25, 40, 55));
        
        string countText = $"{_inventory.ItemCount}/{SlotsPerRow * SlotRows}";
        var countSize = font.MeasureString(countText);
        font.DrawText(spriteBatch, countText, 
            new Vector2(x + WindowWidth - countSize.X - 10, footerY + 4), 
            Color.Gray);
        
        font.DrawText(spriteBatch, "Right-click to use", 
            new Vector2(x + 10, footerY + 4), 
            Color.DarkGray);
    }

    /// <summary>
    /// Four strips of the given thickness along the edges; the corners are covered twice.
    /// </summary>
    private void DrawBorder(SpriteBatch spriteBatch, Texture2D pixel, int x, int y, 
        int width, int height, Color color, int thickness)
    {
        spriteBatch.Draw(pixel, new Rectangle(x, y, width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(x, y + height - thickness, width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(x, y, thickness, height), color);
        spriteBatch.Draw(pixel, new Rectangle(x + width - thickness, y, thickness, height), color);
    }

    /// <summary>
    /// Buckets the ID by itemId / 1000 into fixed translucent tints, checked in order: 480123 gives
    /// 480, which falls in the first range and returns the red tint. IDs matching no range get
    /// grey.
    /// </summary>
    private Color GetItemTypeColor(uint itemId)
    {
        uint itemType = itemId / 1000;
        
        if ((itemType >= 410 && itemType <= 580) || (itemType >= 601 && itemType <= 624))
            return new Color(200, 80, 80, 180);
        
        if ((itemType >= 130 && itemType <= 139) || itemType == 101)
            return new Color(80, 80, 200, 180);
        
        if ((itemType >= 111 && itemType <= 118) || itemType == 123 || (itemType >= 141 && itemType <= 148))
            return new Color(80, 200, 80, 180);
        
        if ((itemType >= 120 && itemType <= 121) || (itemType >= 150 && itemType <= 152) || itemType == 160)
            return new Color(200, 200, 80, 180);
        
        if (itemType >= 1000 && itemType <= 1999)
            return new Color(200, 80, 200, 180);
        
        if (itemType >= 700 && itemType <= 799)
            return new Color(80, 200, 200, 180);
        
        return new Color(150, 150, 150, 180);
    }

    // --- IUiSurface ---
    bool IUiSurface.UiVisible => IsVisible;

    /// <summary>
    /// Extends 16 px above the window so the protruding title plaque counts as part of it; height
    /// 492 = 476 + 16 keeps the bottom at the window's bottom edge.
    /// </summary>
    Rectangle IUiSurface.UiBounds => new Rectangle((int)_position.X, (int)_position.Y - 16, WindowWidth, 492);

    /// <summary>
    /// A 16 px strip across the top of UiBounds, inset 8 px on the left and 56 px narrower: 220 px
    /// wide for a 276 px window.
    /// </summary>
    Rectangle IUiSurface.UiDragBounds => new Rectangle(((IUiSurface)this).UiBounds.X + 8, ((IUiSurface)this).UiBounds.Y,
        System.Math.Max(0, ((IUiSurface)this).UiBounds.Width - 56), 16);

    /// <summary>
    /// Moves the window by the given delta with no screen clamp; the caller can follow up with
    /// ConstrainToScreen.
    /// </summary>
    void IUiSurface.UiMove(Point d) => _position += d.ToVector2();
}
