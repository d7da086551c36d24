/*
 * A warehouse storage window for the game UI: it shows up to 40 stored items in a 5-by-8 slot
 * grid, along with the stored silver amount and Deposit/Withdraw silver buttons. Initialize must
 * run first; it builds the texture, icon and quality-effect loaders that Draw relies on. Show
 * supplies the NPC id and item list, and the server-driven methods AddItem, RemoveItem and
 * SetSilver keep them current. Each frame, Update reads mouse and keyboard state to handle
 * closing, dragging, slot hover, tooltips and clicks, and Draw renders the window from that state.
 * Withdraw and deposit requests go out as raw packets, and events report them to the owner.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;
using RenraDex.Core;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network.Packets;
using RenraDex.Core.Network.Connection;
using RenraDex.Game.Content;
using RenraDex.Game.Rendering;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// UI Window for viewing and managing warehouse (bank/storage) items.
    /// Displays items in a grid and allows withdrawing items.
    /// </summary>
    public class WarehouseWindow : IUiSurface
    {
        /// <summary>
        /// Used only to send the raw warehouse withdraw and deposit packets built by MsgWarehouse.
        /// </summary>
        private readonly NetworkManager _networkManager;
        private readonly Theme _theme;

        // Window dimensions
        private const int WindowWidth = 276;
        private const int WindowHeight = 525;
        private const int SlotSize = 43;
        private const int SlotWidth = 43;           // Original Conquer slot size
        private const int SlotHeight = 43;
        private const int IconDisplaySize = 40;     // Icon render size (slightly smaller than slot)
        /// <summary>
        /// The horizontal pitch equals the slot width, so columns touch with no gap. The vertical
        /// pitch is one pixel larger, which leaves a one-pixel gap between rows that
        /// GetSlotAtPosition treats as empty space.
        /// </summary>
        private const int SlotPitchX = 43;
        private const int SlotPitchY = 44;          // Original: 43 + 1 vertical gap
        /// <summary>
        /// 5 columns times 8 rows gives 40 slots, the same as MaxWarehouseSlots, so any item past
        /// index 39 gets no slot and is neither drawn nor hoverable.
        /// </summary>
        private const int SlotsPerRow = 5;
        private const int SlotRows = 8;
        /// <summary>
        /// These offsets are relative to the window's top-left corner. With a 43 px pitch the grid
        /// covers x 30..245, and the last row ends at y 48 + 7*44 + 43 = 399.
        /// </summary>
        private const int SlotStartX = 30;
        private const int SlotStartY = 48;
        private const int TitleBarHeight = 36;
        private const int MaxWarehouseSlots = 40;

        // Deposit button position (client coordinates - uses absolute client positions)
        private const int DepositButtonX = 18;
        private const int DepositButtonY = 482;

        // Withdraw button position (client coordinates)
        private const int WithdrawButtonX = 142;
        private const int WithdrawButtonY = 482;

        // Button dimensions
        private const int SilverButtonWidth = 112;
        private const int SilverButtonHeight = 26;
        /// <summary>
        /// The close button sits 6 px in from the top-right corner, at window offset (252, 6).
        /// </summary>
        private const int CloseButtonSize = 18;

        // Window state
        private bool _isVisible = false;
        private Vector2 _position;
        private MouseState _previousMouseState;
        private KeyboardState _previousKeyState;
        /// <summary>
        /// Set when a press lands on the window, the close button or a silver button, or when
        /// Escape closes it. Update never clears it; the owner must call ResetClickConsumedFlag
        /// each frame, or it stays true.
        /// </summary>
        private bool _clickConsumedThisFrame = false;
        private bool _depositButtonHovered = false;
        private bool _withdrawButtonHovered = false;
        /// <summary>
        /// Changed only by SetSilver and shown by DrawSilverDisplay; clicking the buttons does not
        /// change it.
        /// </summary>
        private long _warehouseSilver = 0;
        /// <summary>
        /// While true, each Update moves the window so the original grab point stays under the
        /// cursor, even after the cursor leaves the title bar.
        /// </summary>
        private bool _isDragging;
        private Vector2 _dragOffset;

        // NPC data
        private uint _warehouseNpcId;

        // Item data
        private List<GameItem> _items = new List<GameItem>();

        // Icon rendering
        private ItemIconLoader? _iconLoader;
        /// <summary>
        /// Built in Initialize and passed to the icon loader. It returns a premultiplied texture,
        /// or null when the content chunks and the plain file both fail.
        /// </summary>
        private Func<string, Texture2D?>? _textureLoader;
        /// <summary>
        /// The item under the cursor, refreshed every visible Update. Draw shows a tooltip for it
        /// whenever it is non-null.
        /// </summary>
        private GameItem? _tooltipItem;
        private Vector2 _tooltipPosition;
        /// <summary>
        /// Updated every frame in Update, even while the window is hidden, and used both to draw
        /// slot overlays and inside item tooltips.
        /// </summary>
        private QualityEffectLoader? _qualityEffectLoader;
        private string? _contentRootPath;

        // IUiSurface impl (registered with the desktop registry).
        bool IUiSurface.UiVisible => IsVisible;
        /// <summary>
        /// The registry bounds reach 16 px above the panel, where the title cartouche is drawn. The
        /// height is 541, which is WindowHeight plus those 16 px.
        /// </summary>
        Rectangle IUiSurface.UiBounds => new Rectangle((int)_position.X, (int)_position.Y - 16, WindowWidth, 541);
        /// <summary>
        /// The drag strip is the 16 px band above the panel, inset 8 px on the left and 48 px on
        /// the right (276 - 56 = 220 wide). Math.Max keeps the width from going negative.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds => new Rectangle(((IUiSurface)this).UiBounds.X + 8, ((IUiSurface)this).UiBounds.Y, Math.Max(0, ((IUiSurface)this).UiBounds.Width - 56), 16);
        /// <summary>
        /// Moves the window by a delta from the registry; no screen clamping happens here.
        /// </summary>
        void IUiSurface.UiMove(Point d) { _position += d.ToVector2(); }

        // Get close button rectangle (relative to window)
        private Rectangle GetCloseButtonRect()
        {
            // The rectangle is recomputed from _position on each call, so it follows drags. Update
            // uses it for clicks and Draw uses it for hover.
            int buttonX = (int)_position.X + WindowWidth - CloseButtonSize - 6;
            int buttonY = (int)_position.Y + 6;
            return new Rectangle(buttonX, buttonY, CloseButtonSize, CloseButtonSize);
        }

        // Events
        public event Action<GameItem>? OnItemWithdrawn;
        /// <summary>
        /// Raised by DepositItem right after the deposit packet is sent, not when the server
        /// confirms it.
        /// </summary>
        public event Action<GameItem>? OnItemDeposited;
        public event Action<long>? OnSilverDepositRequested;
        public event Action<long>? OnSilverWithdrawRequested;
        /// <summary>
        /// Raised by the Deposit button with no amount, so the handler must choose one. The
        /// Withdraw button instead raises OnSilverWithdrawRequested.
        /// </summary>
        public event Action? OnSilverButtonClicked;

        public bool IsVisible
        {
            get => _isVisible;
            set => _isVisible = value;
        }

        /// <summary>
        /// True only while the window is visible and Update has found an item under the cursor.
        /// </summary>
        public bool IsHoveringItem => _isVisible && _tooltipItem != null;

        public Vector2 Position
        {
            get => _position;
            set => _position = value;
        }

        public uint WarehouseNpcId => _warehouseNpcId;

        // Public accessor for items
        public IReadOnlyList<GameItem> Items => _items;
        /// <summary>
        /// Read by the owner to keep a press already handled by this window from also reaching the
        /// game world.
        /// </summary>
        public bool ClickConsumedThisFrame => _clickConsumedThisFrame;

        public WarehouseWindow(NetworkManager networkManager, Theme theme)
        {
            _networkManager = networkManager;
            _theme = theme;
            // Default spot until CenterOnScreen, PositionLeftOfCenter or the Position setter moves
            // it.
            _position = new Vector2(100, 100);
        }

        // Hover state for slots
        private int _hoveredSlot = -1;

        /// <summary>
        /// Initialize the window with graphics resources.
        /// </summary>
        public void Initialize(GraphicsDevice graphicsDevice, string contentRootPath)
        {
            // Kept for reference; the loaders below receive contentRootPath directly.
            _contentRootPath = contentRootPath;

            var textureLoader = new TextureLoader(graphicsDevice);

            // Create texture loader function - uses GameContentManager chunks on Android
            _textureLoader = (path) =>
            {
                // Any exception while loading is logged and turned into a null texture, so one bad
                // icon cannot interrupt drawing.
                try
                {
                    // Try loading from GameContentManager chunks first (Android-compatible)
                    if (GameContentManager.IsInitialized)
                    {
                        // Extract relative path from contentRootPath for chunk loading
                        string relativePath = path;
                        // Everything up to and including the first "Content" folder is cut off,
                        // and backslashes become slashes. For example, "root\Content\items\a.png"
                        // becomes "items/a.png", the form chunk lookup expects.
                        if (path.Contains("Content"))
                        {
                            int contentIndex = path.IndexOf("Content", StringComparison.OrdinalIgnoreCase);
                            relativePath = path.Substring(contentIndex + "Content".Length).TrimStart('\\', '/');
                        }
                        relativePath = relativePath.Replace('\\', '/');

                        // If a chunk texture is found it is returned right away, and the file
                        // system is never checked.
                        var texture = textureLoader.LoadTextureFromContent(relativePath);
                        if (texture != null) return textureLoader.EnsurePremultiplied(texture);
                    }

                    // Fallback to direct file loading (desktop builds)
                    if (RenraDex.Core.Content.ContentFile.Exists(path))
                    {
                        // Reached when chunks are not initialized or have no match; here the full
                        // path is loaded from disk.
                        var texture = textureLoader.LoadTexture(path);
                        if (texture != null) return textureLoader.EnsurePremultiplied(texture);
                    }
                }
                catch (Exception ex)
                {
                    LogFile.Write($"[WarehouseWindow] Failed to load texture: {path} - {ex.Message}");
                }
                // Null tells the icon loader the texture is missing, which makes DrawItemIcons
                // draw its colored placeholder.
                return null;
            };

            // Initialize icon loader with ItemMinIcon.ini mapping
            _iconLoader = new ItemIconLoader();

            // Try chunk-based INI first (Android-compatible), then file-based fallback
            var iniContent = GameContentManager.ReadText("config/ItemMinIcon.ini");
            // Three sources are tried in order: the mapping text from content chunks, the mapping
            // file on disk, and finally a plain items directory with no mapping.
            if (iniContent != null)
            {
                _iconLoader.InitializeWithAniContent(iniContent, contentRootPath, (path) =>
                    _textureLoader(path));
                LogFile.Write($"[WarehouseWindow] Initialized with INI from chunks");
            }
            else
            {
                // File-based fallback (desktop builds)
                string iniPath = System.IO.Path.Combine(contentRootPath, "config", "ItemMinIcon.ini");

                if (RenraDex.Core.Content.ContentFile.Exists(iniPath))
                {
                    _iconLoader.InitializeWithAni(iniPath, contentRootPath, (path) =>
                        _textureLoader(path));
                    LogFile.Write($"[WarehouseWindow] Initialized with INI file: {iniPath}");
                }
                else
                {
                    // With no mapping file, icons are looked up straight from the items folder
                    // under the content root.
                    string itemsPath = System.IO.Path.Combine(contentRootPath, "items");
                    _iconLoader.Initialize(itemsPath, (path) =>
                        _textureLoader(path));
                    LogFile.Write($"[WarehouseWindow] Initialized with icon path: {itemsPath} (mapping file not found)");
                }
            }

            // Initialize quality effect loader for items with qualities 6-9
            _qualityEffectLoader = new QualityEffectLoader();
            // This loader is needed both for the additive overlays in DrawQualityEffects and for
            // item tooltips.
            _qualityEffectLoader.Initialize(graphicsDevice, contentRootPath);

            LogFile.Write("[WarehouseWindow] Initialized");
        }

        /// <summary>
        /// Show the warehouse window with items.
        /// </summary>
        public void Show(uint npcId, List<GameItem> items)
        {
            // The caller's list is stored by reference, so AddItem, RemoveItem and ClearItems
            // later change that same list object.
            _warehouseNpcId = npcId;
            _items = items;
            _isVisible = true;
            Audio.SoundManager.Instance.PlayWindowOpen();
            LogFile.Write($"[WarehouseWindow] Showing warehouse for NPC {npcId} with {items.Count} items");
        }

        /// <summary>
        /// Add an item to the display.
        /// </summary>
        public void AddItem(GameItem item)
        {
            // UIDs are unique keys. An item with a known UID replaces the old entry in place and
            // plays no sound, while a new UID is appended and plays the pickup sound.
            int existingIndex = _items.FindIndex(i => i.UID == item.UID);
            if (existingIndex >= 0)
            {
                _items[existingIndex] = item;
            }
            else
            {
                _items.Add(item);
                Audio.SoundManager.Instance.PlayItemPickup();
            }
            LogFile.Write($"[WarehouseWindow] Added item {item.UID} ({item.ItemID})");
        }

        /// <summary>
        /// Remove an item from the display.
        /// </summary>
        public void RemoveItem(uint itemUid)
        {
            // Every entry with this UID is removed. The pickup sound plays even when nothing
            // matched.
            _items.RemoveAll(i => i.UID == itemUid);
            Audio.SoundManager.Instance.PlayItemPickup();
            LogFile.Write($"[WarehouseWindow] Removed item {itemUid}");
        }

        /// <summary>
        /// Clear all items from the display.
        /// </summary>
        public void ClearItems()
        {
            _items.Clear();
            LogFile.Write("[WarehouseWindow] Cleared all items");
        }

        /// <summary>
        /// Set the silver amount in the warehouse.
        /// </summary>
        public void SetSilver(long amount)
        {
            _warehouseSilver = amount;
            LogFile.Write($"[WarehouseWindow] Silver set to {amount}");
        }

        /// <summary>
        /// Get the current silver amount.
        /// </summary>
        public long GetSilver() => _warehouseSilver;

        /// <summary>
        /// Close the warehouse window.
        /// </summary>
        public void Close()
        {
            _isVisible = false;
            // Clearing the NPC id makes DepositItem do nothing until Show is called again. Items
            // and silver are kept.
            _warehouseNpcId = 0;
            Audio.SoundManager.Instance.PlayWindowClose();
            LogFile.Write("[WarehouseWindow] Closed");
        }

        /// <summary>
        /// Toggle window visibility.
        /// </summary>
        public void Toggle()
        {
            // Only closes; while hidden, a call does nothing.
            if (_isVisible)
                Close();
            // Note: Opening requires NPC ID from server
        }

        /// <summary>
        /// Center the window on screen.
        /// </summary>
        public void CenterOnScreen(int screenWidth, int screenHeight)
        {
            // Integer division, so for a 1280x720 screen the window lands at ((1280-276)/2,
            // (720-525)/2) = (502, 97).
            _position = new Vector2((screenWidth - WindowWidth) / 2, (screenHeight - WindowHeight) / 2);
        }

        // Position window to LEFT of screen center
        public void PositionLeftOfCenter(int screenWidth, int screenHeight)
        {
            // Puts the right edge 10 px left of screen center; on a 1280-wide screen, x = 640 -
            // 276 - 10 = 354.
            _position = new Vector2(screenWidth / 2 - WindowWidth - 10, (screenHeight - WindowHeight) / 2);
        }

        /// <summary>
        /// Constrain window to screen bounds to prevent dragging off-screen.
        /// </summary>
        public void ConstrainToScreen(int screenWidth, int screenHeight)
        {
            // Clamps the 276x525 panel inside the screen. If the screen is smaller than the panel,
            // Min gives a negative value and Max then pins that axis to 0.
            float constrainedX = Math.Max(0, Math.Min(_position.X, screenWidth - WindowWidth));
            float constrainedY = Math.Max(0, Math.Min(_position.Y, screenHeight - WindowHeight));
            _position = new Vector2(constrainedX, constrainedY);
        }

        /// <summary>
        /// Check if mouse position is over the window.
        /// </summary>
        public bool IsMouseOver(int mouseX, int mouseY)
        {
            if (!_isVisible)
                return false;

            // Covers only the panel rectangle, not the 16 px cartouche strip above it that
            // UiBounds includes. The right and bottom edges are exclusive.
            return mouseX >= _position.X && mouseX < _position.X + WindowWidth &&
                   mouseY >= _position.Y && mouseY < _position.Y + WindowHeight;
        }

        /// <summary>
        /// Reset the click consumed flag at the start of a new input frame.
        /// </summary>
        public void ResetClickConsumedFlag()
        {
            // Must be called once per frame before Update, because Update only ever sets this
            // flag.
            _clickConsumedThisFrame = false;
        }

        /// <summary>
        /// Update window state (animations, etc.).
        /// </summary>
        public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState)
        {
            // Order matters: Escape and the close button return early, then click consumption,
            // dragging, hover and tooltip, right-click withdraw, and silver buttons run. The mouse
            // state is stored last so the next frame can detect new presses.
            float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Update quality effect globally
            _qualityEffectLoader?.Update(deltaTime);

            // While hidden, the previous mouse and key states are not refreshed, so the first
            // frame after reopening compares against stale input.
            if (!_isVisible)
                return;

            // Close with Escape key
            if (keyState.IsKeyDown(Keys.Escape) && _previousKeyState.IsKeyUp(Keys.Escape))
            {
                // Only a new Escape press closes the window. Storing the key state before
                // returning keeps a held key from counting as a new press next frame.
                Close();
                _clickConsumedThisFrame = true;
                _previousKeyState = keyState;
                return;
            }
            _previousKeyState = keyState;

            // Handle close button click
            if (mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
            {
                // Checked before dragging, so a press on the close button (inside the title bar)
                // closes the window instead of starting a drag.
                Rectangle closeButtonRect = GetCloseButtonRect();
                if (closeButtonRect.Contains(mouseState.X, mouseState.Y))
                {
                    Close();
                    _clickConsumedThisFrame = true;
                    _previousMouseState = mouseState;
                    return;
                }
            }

            // Check if click is on this window to consume it
            if (mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
            {
                // Any new press inside the panel marks the click as consumed, including presses on
                // empty parts of the window.
                if (IsMouseOver(mouseState.X, mouseState.Y))
                {
                    _clickConsumedThisFrame = true;
                }
            }
            
            // Dragging
            if (mouseState.LeftButton == ButtonState.Pressed)
            {
                // A drag starts only on the frame the button goes down, inside the top 36 px of
                // the panel (the TitleBarHeight value). The grab offset is recorded so the window
                // does not jump.
                if (!_isDragging && _previousMouseState.LeftButton == ButtonState.Released)
                {
                    // Check title bar area (top 36px)
                    if (mouseState.X >= _position.X && mouseState.X < _position.X + WindowWidth && 
                        mouseState.Y >= _position.Y && mouseState.Y < _position.Y + 36)
                    {
                        _isDragging = true;
                        _dragOffset = new Vector2(mouseState.X - _position.X, mouseState.Y - _position.Y);
                    }
                }
                
                if (_isDragging)
                {
                    // Moves the window directly with no screen clamp; the owner can call
                    // ConstrainToScreen afterwards.
                    _position = new Vector2(mouseState.X - _dragOffset.X, mouseState.Y - _dragOffset.Y);
                }
            }
            else
            {
                // Releasing the left button always ends a drag.
                _isDragging = false;
            }
            
            // Returns a slot index 0..39 or -1. The range check below also rejects empty slots
            // past the last item.
            _hoveredSlot = GetSlotAtPosition(mouseState.X, mouseState.Y);
            
            // Update tooltip state
            if (_hoveredSlot >= 0 && _hoveredSlot < _items.Count)
            {
                // The tooltip is placed 15 px right of and below the cursor, and
                // ItemTooltipRenderer receives the viewport size for its own placement.
                _tooltipItem = _items[_hoveredSlot];
                _tooltipPosition = new Vector2(mouseState.X + 15, mouseState.Y + 15);
            }
            else
            {
                _tooltipItem = null;
            }

            // Handle right-click (withdraw)
            if (mouseState.RightButton == ButtonState.Pressed && _previousMouseState.RightButton == ButtonState.Released)
            {
                // A withdraw fires only on the frame the right button goes down, for the hovered
                // slot computed just above.
                HandleRightClick();
            }

            // Handle button hover states
            // Deposit button (left): x=18, y=482 relative to window
            int depositButtonScreenX = (int)_position.X + DepositButtonX;
            int depositButtonScreenY = (int)_position.Y + DepositButtonY;
            // Hover flags are computed every frame and are used both for click handling below and
            // for button state in DrawSilverButtons.
            _depositButtonHovered = mouseState.X >= depositButtonScreenX && mouseState.X < depositButtonScreenX + SilverButtonWidth &&
                                   mouseState.Y >= depositButtonScreenY && mouseState.Y < depositButtonScreenY + SilverButtonHeight;

            // Withdraw button (right): x=142, y=482
            int withdrawButtonScreenX = (int)_position.X + WithdrawButtonX;
            int withdrawButtonScreenY = (int)_position.Y + WithdrawButtonY;
            _withdrawButtonHovered = mouseState.X >= withdrawButtonScreenX && mouseState.X < withdrawButtonScreenX + SilverButtonWidth &&
                                    mouseState.Y >= withdrawButtonScreenY && mouseState.Y < withdrawButtonScreenY + SilverButtonHeight;

            // Handle button clicks
            if (mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
            {
                // The buttons do not overlap, so at most one fires per press, with Deposit checked
                // first.
                if (_depositButtonHovered)
                {
                    _clickConsumedThisFrame = true;
                    OnSilverButtonClicked?.Invoke();
                    LogFile.Write("[WarehouseWindow] Deposit button clicked");
                }
                else if (_withdrawButtonHovered)
                {
                    _clickConsumedThisFrame = true;
                    // Withdraw request (-1 = all)
                    OnSilverWithdrawRequested?.Invoke(-1);
                    LogFile.Write("[WarehouseWindow] Withdraw button clicked");
                }
            }

            // Also stored on the frames where a drag or withdraw happened, which keeps held
            // buttons from re-triggering.
            _previousMouseState = mouseState;
        }

        /// <summary>
        /// Get the item slot index at the given mouse position, or -1 if none.
        /// </summary>
        private int GetSlotAtPosition(int mouseX, int mouseY)
        {
            // Worked example: with the window at (100,100), the grid starts at (130,148). A cursor
            // at (220,200) gives column 90/43 = 2, row 52/44 = 1, and slot 1*5+2 = 7.
            int startX = (int)_position.X + SlotStartX;
            int startY = (int)_position.Y + SlotStartY;

            // This guard is needed because integer division truncates toward zero: an offset of
            // -20 would otherwise map to column 0.
            if (mouseX < startX || mouseY < startY)
                return -1;

            int slotX = (mouseX - startX) / SlotPitchX;
            int slotY = (mouseY - startY) / SlotPitchY;

            if (slotX < 0 || slotX >= SlotsPerRow || slotY < 0 || slotY >= SlotRows)
                return -1;

            // Check coordinates within actual slot visuals
            int actualStartX = startX + (slotX * SlotPitchX);
            int actualStartY = startY + (slotY * SlotPitchY);
            // Rejects the one-pixel gap between rows. At y = 191 (offset 43), the row is 43/44 =
            // 0, but 191 >= 148 + 43, so the result is -1.
            if (mouseX >= actualStartX + SlotWidth || mouseY >= actualStartY + SlotHeight)
                return -1;

            // Slots are numbered row-major, which matches the i / SlotsPerRow and i % SlotsPerRow
            // mapping used when drawing.
            return slotY * SlotsPerRow + slotX;
        }

        /// <summary>
        /// Handle right-click on a warehouse item (withdraw).
        /// </summary>
        private void HandleRightClick()
        {
            // Right-clicking an empty slot or off the grid does nothing.
            if (_hoveredSlot < 0 || _hoveredSlot >= _items.Count)
                return;

            var item = _items[_hoveredSlot];

            // Request withdraw for this specific item using the item's UID
            byte[] packet = MsgWarehouse.CreateWithdrawRequest(_warehouseNpcId, item.UID);
            // The request uses the stored NPC id. The local list is not changed here; it changes
            // only through RemoveItem, ClearItems or Show.
            _networkManager.SendRaw(packet);

            // OnItemWithdrawn fires as soon as the request is sent, without waiting for any reply.
            LogFile.Write($"[WarehouseWindow] Withdrawing item: {item.UID} ({item.ItemID})");

            // Fire event
            OnItemWithdrawn?.Invoke(item);
        }

        /// <summary>
        /// Request to deposit an item from inventory.
        /// </summary>
        public void DepositItem(GameItem item)
        {
            // A deposit needs an open window with a nonzero NPC id; Close resets the id to 0.
            if (!_isVisible || _warehouseNpcId == 0)
                return;

            byte[] packet = MsgWarehouse.CreateDepositRequest(_warehouseNpcId, item.UID);
            // As with withdraw, the item is not added locally; only AddItem puts it into the grid.
            _networkManager.SendRaw(packet);

            LogFile.Write($"[WarehouseWindow] Depositing item: {item.UID} ({item.ItemID})");

            // Fire event
            OnItemDeposited?.Invoke(item);
        }

        /// <summary>
        /// Draw the warehouse window.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.FontSystem fontSystem)
        {
            // The caller must already have begun the SpriteBatch. Midway, this method ends it for
            // an additive pass, then leaves it begun with AlphaBlend and PointClamp, which
            // replaces whatever settings the caller used.
            if (!_isVisible)
                return;

            // Use Cinzel font for headings
            var cinzel = (Game1.Instance?.CinzelFontSystem ?? fontSystem);
            // The Cinzel font system is used when Game1 provides one, otherwise the passed font
            // system; body text always comes from fontSystem.
            var titleFont = cinzel.GetFont(14f);
            var font = fontSystem.GetFont(10f);
            var smallFont = fontSystem.GetFont(9f);

            int x = (int)_position.X;
            int y = (int)_position.Y;

            // Main panel - ProceduralUI background
            var windowBg = new Rectangle(x, y, WindowWidth, WindowHeight);
            // Drawing order sets layering: panel, header, slot frames, additive quality effects,
            // icons and overlays, silver display, buttons, and the tooltip last so it sits on top.
            ProceduralUI.DrawPanel(spriteBatch, pixel, windowBg, _theme.Palette, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture);

            // --- Title banner + header divider + close button ---
            var headerRect = new Rectangle(x + 48, y - 16, 180, 32);
            // The cartouche sits half above the panel's top edge (y - 16), the same strip UiBounds
            // and UiDragBounds include.
            ProceduralUI.DrawCartouche(spriteBatch, pixel, headerRect, _theme.Palette, "WAREHOUSE", cinzel);

            // Close button
            var closeButtonRect = GetCloseButtonRect();
            // After Update has run, _previousMouseState holds this frame's mouse position, so the
            // hover matches the current cursor.
            bool hoverClose = closeButtonRect.Contains(_previousMouseState.X, _previousMouseState.Y);
            ProceduralUI.DrawButton(spriteBatch, pixel, closeButtonRect, _theme.Palette, hoverClose ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal);
            var closeFont = cinzel.GetFont(13f);
            var xSize = closeFont.MeasureString("X");
            ProceduralUI.DrawTextSmooth(spriteBatch, closeFont, "X",
                new Vector2(closeButtonRect.X + (closeButtonRect.Width - xSize.X) / 2, closeButtonRect.Y + (closeButtonRect.Height - xSize.Y) / 2 - 1),
                _theme.Palette.InkDark);

            // A one-pixel gold line at the bottom of the 36 px title area, inset 8 px on each
            // side.
            var headerDivider = new Rectangle(x + 8, y + TitleBarHeight - 1, WindowWidth - 16, 1);
            spriteBatch.Draw(pixel, headerDivider, _theme.Palette.Gold);

            // Item slots grid
            DrawItemSlots(spriteBatch, pixel, x, y);
            
            // Quality Effects (Additive)
            spriteBatch.End();
            // Quality effects need additive blending, so they are drawn in their own batch after
            // the slot frames and before the icons.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.PointClamp, null, null, null);
            DrawQualityEffects(spriteBatch, x, y);
            spriteBatch.End();
            
            // Switching back to alpha blending lets icons and text draw over the additive glow.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null);
            
            // Item icons
            DrawItemIcons(spriteBatch, pixel, font, smallFont, x, y);

            // Silver amount display
            DrawSilverDisplay(spriteBatch, pixel, titleFont, x, y);

            // Silver control buttons (Deposit/Withdraw) - ProceduralUI style
            DrawSilverButtons(spriteBatch, pixel, cinzel, x, y);

            // Tooltip
            if (_tooltipItem != null)
            {
                // The viewport size lets the tooltip renderer keep the tooltip on screen.
                Microsoft.Xna.Framework.Graphics.Viewport viewport = spriteBatch.GraphicsDevice.Viewport;
                ItemTooltipRenderer.DrawTooltip(
                    spriteBatch, pixel, fontSystem, _tooltipItem, _tooltipPosition,
                    viewport.Width, viewport.Height, _iconLoader, _qualityEffectLoader);
            }
        }

        /// <summary>
        /// Draw the item slot grid.
        /// </summary>
        private void DrawItemSlots(SpriteBatch spriteBatch, Texture2D pixel, int x, int y)
        {
            // All 40 frames are drawn whether or not an item fills them.
            int startX = x + SlotStartX;
            int startY = y + SlotStartY;

            for (int row = 0; row < SlotRows; row++)
            {
                for (int col = 0; col < SlotsPerRow; col++)
                {
                    int slotX = startX + (col * SlotPitchX);
                    int slotY = startY + (row * SlotPitchY);

                    // Slot itself - no hover highlight (item icon tooltip on hover instead)
                    var slotRect = new Rectangle(slotX, slotY, SlotWidth, SlotHeight);
                    ProceduralUI.DrawSlot(spriteBatch, pixel, slotRect, _theme.Palette, _theme.NoiseTexture);
                }
            }
        }
        
        /// <summary>
        /// Draw quality effect animations for items with qualities 6-9.
        /// </summary>
        private void DrawQualityEffects(SpriteBatch spriteBatch, int x, int y)
        {
            // With no loader, no slot gets an overlay.
            if (_qualityEffectLoader == null) return;
            
            int startX = x + SlotStartX;
            int startY = y + SlotStartY;
            
            // Item i goes in slot i; only the first 40 items can show an effect.
            for (int i = 0; i < _items.Count && i < MaxWarehouseSlots; i++)
            {
                var item = _items[i];
                var quality = item.GetEffectQuality();
                
                // Effects draw only when the item's effect quality is at least Flaming, its item
                // type allows effects, and the loader has an effect for that quality.
                if (quality >= ItemQuality.Flaming)
                {
                    // Check if this item type has quality effect data
                    var itemData = ItemTypeLoader.GetItemType(item.ItemID);
                    if (itemData != null && itemData.HasQualityEffect && _qualityEffectLoader.HasEffect(quality))
                    {
                        int row = i / SlotsPerRow;
                        int col = i % SlotsPerRow;
                        
                        // Compute slot position
                        int slotX = startX + (col * SlotPitchX);
                        int slotY = startY + (row * SlotPitchY);
                        
                        // Adjust relative coordinates to inside slot frame
                        var overlayRect = new Rectangle(slotX + 1, slotY + 1, SlotWidth - 2, SlotHeight - 2);
                        // The overlay is inset by 1 px on each side (41x41) so it stays inside the
                        // slot frame.
                        _qualityEffectLoader.DrawEffect(spriteBatch, quality, overlayRect);
                    }
                }
            }
        }

        /// <summary>
        /// Draw item icons in slots.
        /// </summary>
        private void DrawItemIcons(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase smallFont, SpriteFontBase tinyFont, int x, int y)
        {
            // The first font parameter receives the 10 pt font and the second the 9 pt font from
            // Draw; the second is used for the stack count and bound marker.
            int startX = x + SlotStartX;
            int startY = y + SlotStartY;

            for (int i = 0; i < _items.Count && i < MaxWarehouseSlots; i++)
            {
                var item = _items[i];
                int row = i / SlotsPerRow;
                int col = i % SlotsPerRow;

                int slotX = startX + (col * SlotPitchX);
                int slotY = startY + (row * SlotPitchY);

                // Try to load actual item icon
                bool iconDrawn = false;
                if (_iconLoader != null)
                {
                    // The item's color value picks the icon variant. The "as" cast gives null for
                    // a non-texture result, which sends that slot to the placeholder.
                    var iconTexture = _iconLoader.GetIcon(item.ItemID, (int)item.Color) as Texture2D;
                    if (iconTexture != null)
                    {
                        // Draw icon centered in slot with configurable size
                        int iconSize = IconDisplaySize;
                        // A 40 px icon in a 43 px slot is offset by (43-40)/2 = 1 px, leaving 2 px
                        // free on the right and bottom.
                        int iconX = slotX + (SlotWidth - iconSize) / 2;
                        int iconY = slotY + (SlotHeight - iconSize) / 2;

                        spriteBatch.Draw(iconTexture,
                            new Rectangle(iconX, iconY, iconSize, iconSize),
                            Color.White);
                        iconDrawn = true;
                    }
                }

                // Fallback: Item placeholder (color-coded by type) if icon not found
                if (!iconDrawn)
                {
                    // Center placeholder in slot
                    int placeholderSize = IconDisplaySize;
                    int placeholderX = slotX + (SlotWidth - placeholderSize) / 2;
                    int placeholderY = slotY + (SlotHeight - placeholderSize) / 2;

                    // The fallback color depends only on the item id. The label is the id modulo
                    // 1000, so id 410123 shows "123".
                    var itemColor = GetFallbackItemColor(item.ItemID);
                    spriteBatch.Draw(pixel,
                        new Rectangle(placeholderX, placeholderY, placeholderSize, placeholderSize),
                        itemColor);

                    // Item ID text (center-aligned) - fallback
                    string idText = (item.ItemID % 1000).ToString();
                    // The label is centered by measured size inside the 40 px placeholder.
                    var textSize = smallFont.MeasureString(idText);
                    smallFont.DrawText(spriteBatch, idText,
                        new Vector2(placeholderX + (placeholderSize - textSize.X) / 2, placeholderY + (placeholderSize - textSize.Y) / 2),
                        Color.White);
                }
            }

            // ============================================================
            // Overlays (plus badge, stack count, bound marker)
            // ============================================================
            // Drawn in a second pass so they always render on top of the icon.
            for (int i = 0; i < _items.Count && i < MaxWarehouseSlots; i++)
            {
                // This repeats the slot-position math from the first pass, so badges and counts
                // line up with their icons.
                var item = _items[i];
                int row = i / SlotsPerRow;
                int col = i % SlotsPerRow;

                int slotX = startX + (col * SlotPitchX);
                int slotY = startY + (row * SlotPitchY);

                // +N badge.
                ItemPlusBadgeRenderer.Draw(spriteBatch,
                    new Rectangle(slotX, slotY, SlotWidth, SlotHeight),
                    item.Plus);

                // Stack count (top-right).
                if (item.StackSize > 1)
                {
                    // Drawn only for stacks above 1, right-aligned 2 px inside the slot's
                    // top-right corner.
                    string stackText = item.StackSize.ToString();
                    var stackSize = tinyFont.MeasureString(stackText);
                    tinyFont.DrawText(spriteBatch, stackText,
                        new Vector2(slotX + SlotWidth - stackSize.X - 2, slotY + 2), // Top right
                        Color.White);
                }

                // Bound indicator (bottom-left red text)
                if (item.Bound)
                {
                    // Drawn 10 px above the slot bottom, 2 px from the left edge.
                    tinyFont.DrawText(spriteBatch, "B",
                        new Vector2(slotX + 2, slotY + SlotHeight - 10),
                        new Color(255, 100, 100));
                }
            }
        }

        /// <summary>
        /// Draw the silver amount display.
        /// </summary>
        private void DrawSilverDisplay(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, int x, int y)
        {
            // The tile row starts 40 px above the button row (y 482), at window offset 442, with
            // the tile itself 2 px lower.
            int displayY = y + 482 - 40;

            // Silver amount text
            string silverText = _warehouseSilver.ToString("N0");
            var silverTextSize = font.MeasureString(silverText);
            var cinzel = Game1.Instance?.CinzelFontSystem;
            var smallFont = (cinzel != null ? cinzel.GetFont(13f) : font);
            var iconSize = smallFont.MeasureString("STORED");
            int windowRight = x + WindowWidth - 18;
            // The width is the label width + 12 + 24 (icon) + 6 (gap) + amount width + 28. With a
            // 50 px label and a 40 px amount, that is 160, and the tile is right-aligned 18 px
            // inside the window.
            int containerWidth = (int)iconSize.X + 12 + 24 + 6 + (int)silverTextSize.X + 28;

            // Parchment-themed value tile
            var box = new Rectangle(windowRight - containerWidth, displayY + 2, containerWidth, (int)silverTextSize.Y + 12);
            // The fill is drawn first; the bevel lines and gold border go on top of it.
            spriteBatch.Draw(pixel, box, _theme.Palette.ParchmentDark);
            // Inset bevel (shadow top-left, highlight bottom-right)
            var shadow = new Color(0, 0, 0, 130);
            var highlight = new Color(255, 230, 180, 70);
            // A dark line on the top and left and a light line on the bottom and right, each 1 px
            // inside the edge, make the tile look sunken.
            spriteBatch.Draw(pixel, new Rectangle(box.X + 1, box.Y + 1, box.Width - 2, 1), shadow);
            spriteBatch.Draw(pixel, new Rectangle(box.X + 1, box.Y + 1, 1, box.Height - 2), shadow);
            spriteBatch.Draw(pixel, new Rectangle(box.X + 1, box.Bottom - 2, box.Width - 2, 1), highlight);
            spriteBatch.Draw(pixel, new Rectangle(box.Right - 2, box.Y + 1, 1, box.Height - 2), highlight);
            // The gold border covers the outermost pixel, outside the bevel lines.
            DrawBorder(spriteBatch, pixel, box.X, box.Y, box.Width, box.Height, _theme.Palette.Gold, 1);
            
            // Laid out from the right: the amount sits 14 px in from the right edge, and the 24 px
            // icon sits 6 px left of it. The label is left-aligned at 14 px, so long amounts grow
            // the tile leftward.
            int silverTextX = box.Right - 14 - (int)silverTextSize.X;
            int iconX = silverTextX - 6 - 24;
            int iconY = box.Y + (box.Height - 24) / 2;
            
            int wordX = box.X + 14;
            ProceduralUI.DrawTextSmooth(spriteBatch, smallFont, "STORED",
                new Vector2(wordX, box.Y + (box.Height - iconSize.Y) / 2),
                _theme.Palette.InkDark);
            UiIcons.Draw(spriteBatch, UiIcon.Silver, new Rectangle(iconX, iconY, 24, 24));
            ProceduralUI.DrawTextSmooth(spriteBatch, font, silverText,
                new Vector2(silverTextX, box.Y + (box.Height - silverTextSize.Y) / 2),
                new Color(255, 215, 0)); // Gold
        }

        /// <summary>
        /// Draw silver control buttons (Deposit/Withdraw).
        /// </summary>
        private void DrawSilverButtons(SpriteBatch spriteBatch, Texture2D pixel, FontStashSharp.FontSystem cinzel, int x, int y)
        {
            // Deposit button (left) - uses coin icon + "Deposit" label
            int depositButtonX = x + DepositButtonX;
            // The rectangles match the hit areas Update computes from the same constants, so hover
            // and click stay aligned with what is drawn.
            int depositButtonY = y + DepositButtonY;
            var depositRect = new Rectangle(depositButtonX, depositButtonY, SilverButtonWidth, SilverButtonHeight);
            var depositState = _depositButtonHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawIconButton(spriteBatch, pixel, depositRect, _theme.Palette, depositState, UiIcon.Silver, "Deposit", cinzel, 12);

            // Withdraw button (right) - uses coin icon + "Withdraw" label
            int withdrawButtonX = x + WithdrawButtonX;
            int withdrawButtonY = y + WithdrawButtonY;
            var withdrawRect = new Rectangle(withdrawButtonX, withdrawButtonY, SilverButtonWidth, SilverButtonHeight);
            var withdrawState = _withdrawButtonHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawIconButton(spriteBatch, pixel, withdrawRect, _theme.Palette, withdrawState, UiIcon.Silver, "Withdraw", cinzel, 12);
        }

        /// <summary>
        /// The four edges are drawn inside the given rectangle, so the outer size stays width by
        /// height for any thickness.
        /// </summary>
        private static void DrawBorder(SpriteBatch spriteBatch, Texture2D pixel, int x, int y, int width, int height, Color color, int thickness)
        {
            spriteBatch.Draw(pixel, new Rectangle(x, y, width, thickness), color);
            spriteBatch.Draw(pixel, new Rectangle(x, y + height - thickness, width, thickness), color);
            spriteBatch.Draw(pixel, new Rectangle(x, y, thickness, height), color);
            spriteBatch.Draw(pixel, new Rectangle(x + width - thickness, y, thickness, height), color);
        }

        /// <summary>
        /// Get fallback color for item based on ID prefix (legacy item IDs).
        /// </summary>
        private Color GetFallbackItemColor(uint itemId)
        {
            // Integer division by 100000 takes the leading digits: id 150000 gives 1, and id
            // 1000000 gives 10. Any prefix without a case gets the default color.
            int prefix = (int)(itemId / 100000);

            switch (prefix)
            {
                case 1:  // Heads
                    return new Color(139, 90, 43);
                case 2:  // Bodies
                    return new Color(100, 100, 100);
                case 3:  // Weapons
                    return new Color(70, 70, 70);
                case 4:  // Accessories
                    return new Color(60, 60, 80);
                case 5:  // Tools
                    return new Color(80, 60, 60);
                case 10: // Stackable
                    return new Color(255, 215, 0);
                case 30: // Consumables
                    return new Color(139, 69, 19);
                case 40: // Quest
                    return new Color(34, 139, 34);
                default:
                    return new Color(80, 80, 100);
            }
        }
    }
}
