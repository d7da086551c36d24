/*
 * Shows a draggable cooking panel where up to nine inventory items are placed in a 3x3 grid and
 * sent to the server as a crafting request for the NPC the window was opened for. Update turns
 * mouse press edges into dragging, hover, tooltips, button clicks and right-click removal, while
 * HandleItemDrop takes items dragged in from elsewhere. SubmitCooking sends MsgCraft, raises
 * OnCookSubmitted and locks the window. The lock is lifted by OnCookingResponseReceived or by
 * Update after ten seconds. Draw renders the panel and a procedural fire from the shared state,
 * and DrawFullScreenAnimation renders the particle burst spawned at submission while the lock
 * lasts. Initialize must run before icons can appear; without it, slots show the numeric fallback.
 */
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network.Packets;
using RenraDex.Game.Content;
using RenraDex.Game.Rendering;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenraDex.Core;
using CoreNet = RenraDex.Core.Network;

namespace RenraDex.Game.UI
{
    /// <summary>
    /// Cooking window — parchment panel with a 3x3
    /// ingredient grid and a COOK button.
    /// </summary>
    public class CookingWindow : IUiSurface
    {
        private readonly RenraDex.Core.Models.Items.Inventory _inventory;
        /// <summary>
        /// Only SubmitCooking uses the network manager, to send the raw MsgCraft bytes.
        /// </summary>
        private readonly CoreNet.Connection.NetworkManager _networkManager;
        private readonly Theme _theme;

        /// <summary>
        /// All hit rectangles and draw positions are offsets from _position inside this 320x420
        /// box; IsMouseOver and ConstrainToScreen use the same size.
        /// </summary>
        private const int WindowWidth = 320;
        private const int WindowHeight = 420;
        /// <summary>
        /// Only the top 32 px of the panel can start a drag in Update, and the close button inside
        /// that strip is excluded.
        /// </summary>
        private const int TitleBarHeight = 32;
        private const int Padding = 16;

        /// <summary>
        /// The 280 px fire box is drawn at x+20, which centres it in the 320 px window: (320-280)/2
        /// = 20. It starts at y+32, just under the title bar height.
        /// </summary>
        private const int FireplaceImageWidth = 280;
        private const int FireplaceImageHeight = 90;
        private const int FireplaceImageY = 32;

        /// <summary>
        /// A slot is 56 px with a 10 px gap, so slots repeat every 66 px; both the hit test and the
        /// drawing depend on this pitch.
        /// </summary>
        private const int IngredientSlotSize = 56;
        private const int IngredientSlotSpacing = 10;
        private const int IngredientSlotsPerRow = 3;
        private const int IngredientSlotRows = 3;
        /// <summary>
        /// Must equal IngredientSlotsPerRow * IngredientSlotRows, because slot indices row*3+col
        /// run 0 to 8 into an array of this length.
        /// </summary>
        private const int MaxIngredients = 9;

        /// <summary>
        /// 188 = 3*56 + 2*10, the grid's full width. The COOK button uses the same width and left
        /// edge so it lines up under the grid, and the Clear button is centred against it.
        /// </summary>
        private const int IngredientGridWidth = 188;
        /// <summary>
        /// 66 = (320-188)/2 centres the grid horizontally. The drawing code also uses this constant
        /// as the slot pitch, which works because it equals 56 + 10.
        /// </summary>
        private const int IngredientGridStartX = 66;
        private const int IngredientGridStartY = 144;

        private const int CookButtonWidth = 188;
        private const int CookButtonHeight = 40;
        /// <summary>
        /// The button runs from y+350 to y+390. The Clear button sits 3 px below it and ends at
        /// y+415, inside the 420 px panel.
        /// </summary>
        private const int CookButtonY = 350;

        private const int ClearButtonWidth = 72;
        private const int ClearButtonHeight = 22;

        private bool _isVisible;
        private Vector2 _position;
        /// <summary>
        /// Last frame's mouse state. Every click and drag start in Update compares against it, so
        /// the code reacts only on the frame a button goes down, not while it is held.
        /// </summary>
        private MouseState _previousMouseState;

        private bool _isDragging;
        /// <summary>
        /// Offset from the window's top-left corner to the cursor when a drag began. It is kept so
        /// the window moves with the cursor instead of snapping its corner to it.
        /// </summary>
        private Vector2 _dragOffset;

        /// <summary>
        /// Set by Open; _cookingNpcId is the id sent in MsgCraft and passed to OnCookSubmitted.
        /// </summary>
        private uint _cookingNpcId;
        private uint _cookingNpcUid;

        private RenraDex.Core.Models.Items.ItemIconLoader _iconLoader;
        /// <summary>
        /// Built in Initialize; the icon loader calls through it for every texture path.
        /// </summary>
        private Func<string, Texture2D> _textureLoader;
        /// <summary>
        /// Fixed-size slot array: null marks an empty slot, the index is row*3+col, and a UID
        /// appears at most once because AddIngredient and HandleItemDrop both check for it before
        /// writing.
        /// </summary>
        private readonly GameItem[] _ingredientSlots = new GameItem[MaxIngredients];
        /// <summary>
        /// -1 means the cursor is over no slot; otherwise the value is 0-8.
        /// </summary>
        private int _hoveredSlot = -1;

        /// <summary>
        /// Non-null only while the cursor rests on an occupied slot; Draw shows the tooltip
        /// whenever it is set.
        /// </summary>
        private GameItem _tooltipItem;
        private Vector2 _tooltipPosition;

        private bool _cookButtonHovered;
        private bool _clearButtonHovered;
        private bool _closeButtonHovered;

        /// <summary>
        /// Cleared at the start of each Update and set by a left click inside the window, so a
        /// caller reading ClickConsumed after Update can tell that the click landed on this window.
        /// </summary>
        private bool _clickConsumed;
        /// <summary>
        /// Advances at twice real time, and only while the window is visible; all fire motion in
        /// DrawAnimatedFire is a function of this value.
        /// </summary>
        private float _fireAnimationTime;
        private const float FireAnimationSpeed = 2f;

        /// <summary>
        /// True from SubmitCooking until OnCookingResponseReceived or the 10 s timeout. While it is
        /// set, COOK, Clear, right-click removal and drops into slots are ignored.
        /// </summary>
        private bool _isCookingLocked;
        private float _cookingLockTimer;
        private const float CookingLockTimeout = 10f;

        private bool _showCookingAnimation;
        private float _cookingAnimationTime;
        /// <summary>
        /// The centre flash is timed against 2.5 s, while particles expand over the first 1.5 s,
        /// and new particles are spawned only during that span.
        /// </summary>
        private const float CookingAnimationDuration = 2.5f;
        private const float CookingAnimExpandDuration = 1.5f;
        private List<FireParticle> _fireParticles = new List<FireParticle>();
        private Random _random = new Random();
        private int _screenWidth;
        private int _screenHeight;

        public bool IsCookingLocked => _isCookingLocked;
        public bool ClickConsumed => _clickConsumed;

        public event Action OnClosed;
        public event Action<uint, List<uint>> OnCookSubmitted;

        public bool IsVisible
        {
            get => _isVisible;
            set => _isVisible = value;
        }

        public Vector2 Position
        {
            get => _position;
            set => _position = value;
        }

        public uint CookingNpcId => _cookingNpcId;

        /// <summary>
        /// Builds a new list on every read, in slot order and skipping empty slots, so slots {null,
        /// A, null, B} give [A.UID, B.UID]. Later slot changes do not alter a list already
        /// returned.
        /// </summary>
        public List<uint> IngredientUIDs
        {
            get
            {
                var uids = new List<uint>();
                foreach (var slot in _ingredientSlots)
                {
                    if (slot != null) uids.Add(slot.UID);
                }
                return uids;
            }
        }

        public CookingWindow(RenraDex.Core.Models.Items.Inventory inventory, CoreNet.Connection.NetworkManager networkManager, Theme theme)
        {
            _inventory = inventory;
            _networkManager = networkManager;
            _theme = theme;
            // Starts at (100,100) so the window has a position before any CenterOnScreen call or
            // drag.
            _position = new Vector2(100, 100);
        }

        public void Initialize(GraphicsDevice graphicsDevice, string contentRootPath)
        {
            var textureLoader = new RenraDex.Game.Rendering.TextureLoader(graphicsDevice);
            // Tries the packed content store first with a path relative to the Content folder,
            // then the raw path on the file store. Any exception is logged and turned into null,
            // so a failed texture yields no icon rather than an error.
            _textureLoader = path =>
            {
                try
                {
                    if (RenraDex.Game.Content.GameContentManager.IsInitialized)
                    {
                        var cleanedPath = path;
                        // Only the exact-case word triggers the strip, since Contains is ordinal.
                        // The cut keeps what follows it, so "C:\Game\Content\items\a.png" becomes
                        // "items/a.png" after the separator trim and slash replacement.
                        if (path.Contains("Content"))
                        {
                            var idx = path.IndexOf("Content", StringComparison.OrdinalIgnoreCase);
                            cleanedPath = path.Substring(idx + "Content".Length).TrimStart('\\', '/');
                        }
                        cleanedPath = cleanedPath.Replace('\\', '/');
                        var texture = textureLoader.LoadTextureFromContent(cleanedPath);
                        if (texture != null)
                        {
                            return textureLoader.EnsurePremultiplied(texture);
                        }
                    }
                    // Reached when the content manager is not initialized or had no texture for
                    // the cleaned path.
                    if (RenraDex.Core.Content.ContentFile.Exists(path))
                    {
                        var texture = textureLoader.LoadTexture(path);
                        if (texture != null)
                        {
                            return textureLoader.EnsurePremultiplied(texture);
                        }
                    }
                }
                catch (Exception ex)
                {
                    RenraDex.Core.LogFile.Write($"[CookingWindow] Failed to load texture: {path} - {ex.Message}");
                }
                return null;
            };

            _iconLoader = new RenraDex.Core.Models.Items.ItemIconLoader();

            // The icon index is read from the packed content store first. Only if that returns
            // null does the loader fall back to the items folder under the content root.
            var iniContent = RenraDex.Game.Content.GameContentManager.ReadText("config/ItemMinIcon.ini");
            if (iniContent != null)
            {
                _iconLoader.InitializeWithAniContent(iniContent, contentRootPath, path => _textureLoader(path));
                RenraDex.Core.LogFile.Write("[CookingWindow] Initialized with INI content from chunks");
            }
            else
            {
                var itemsPath = Path.Combine(contentRootPath, "items");
                _iconLoader.Initialize(itemsPath, path => _textureLoader(path));
                RenraDex.Core.LogFile.Write($"[CookingWindow] Initialized with icon path: {itemsPath}");
            }
        }

        /// <summary>
        /// Opening always empties the grid and replaces the NPC id, so items left from an earlier
        /// session are dropped.
        /// </summary>
        public void Open(uint npcId, uint npcUid = 0)
        {
            _cookingNpcId = npcId;
            _cookingNpcUid = npcUid;
            _isVisible = true;
            ClearIngredients();
            RenraDex.Core.LogFile.Write($"[CookingWindow] Opened for NPC ID: {npcId}, UID: {npcUid}");
        }

        /// <summary>
        /// Clears the grid before raising OnClosed, so handlers see an empty IngredientUIDs.
        /// Closing does not lift the cooking lock; Update keeps counting it down while the window
        /// is hidden.
        /// </summary>
        public void Close()
        {
            _isVisible = false;
            ClearIngredients();
            OnClosed?.Invoke();
            RenraDex.Core.LogFile.Write("[CookingWindow] Closed");
        }

        /// <summary>
        /// Reopening through Toggle only sets visibility. It keeps the previous NPC id, and the
        /// grid stays as Close left it, which is empty.
        /// </summary>
        public void Toggle()
        {
            if (_isVisible) Close();
            else _isVisible = true;
        }

        /// <summary>
        /// Integer division happens before the Vector2 conversion: a 1280x720 screen gives (480,
        /// 150).
        /// </summary>
        public void CenterOnScreen(int screenWidth, int screenHeight)
        {
            _position = new Vector2(
                (screenWidth - WindowWidth) / 2,
                (screenHeight - WindowHeight) / 2
            );
        }

        /// <summary>
        /// Places the window a fixed 50 px from the left edge, vertically centred as in
        /// CenterOnScreen.
        /// </summary>
        public void PositionOnLeftSide(int screenWidth, int screenHeight)
        {
            _position = new Vector2(
                50,
                (screenHeight - WindowHeight) / 2
            );
        }

        /// <summary>
        /// Clamps so the whole 320x420 box stays on screen. When the screen is smaller than the
        /// window, Min goes negative and Max pins that axis to 0.
        /// </summary>
        public void ConstrainToScreen(int screenWidth, int screenHeight)
        {
            var x = Math.Max(0, Math.Min(_position.X, screenWidth - WindowWidth));
            var y = Math.Max(0, Math.Min(_position.Y, screenHeight - WindowHeight));
            _position = new Vector2(x, y);
        }

        /// <summary>
        /// Edges are inclusive, so the hit box is one pixel wider and taller than the drawn panel.
        /// It returns false whenever the window is hidden, which also makes slot lookups and drops
        /// fail then.
        /// </summary>
        public bool IsMouseOver(int mouseX, int mouseY)
        {
            if (!_isVisible) return false;
            return mouseX >= _position.X && mouseX <= _position.X + WindowWidth &&
                   mouseY >= _position.Y && mouseY <= _position.Y + WindowHeight;
        }

        public void ClearIngredients()
        {
            for (int i = 0; i < _ingredientSlots.Length; i++)
                _ingredientSlots[i] = null;
        }

        /// <summary>
        /// item must be non-null, since item.UID is read in the duplicate scan. The UID scan runs
        /// first, so an item already in any slot is refused even if empty slots remain. Otherwise
        /// the item takes the lowest empty index. Returns false on a duplicate or when all nine
        /// slots are full.
        /// </summary>
        public bool AddIngredient(GameItem item)
        {
            for (int i = 0; i < _ingredientSlots.Length; i++)
            {
                if (_ingredientSlots[i]?.UID == item.UID)
                {
                    RenraDex.Core.LogFile.Write($"[CookingWindow] Item {item.UID} already in slot {i}");
                    return false;
                }
            }

            for (int i = 0; i < _ingredientSlots.Length; i++)
            {
                if (_ingredientSlots[i] == null)
                {
                    _ingredientSlots[i] = item;
                    RenraDex.Core.LogFile.Write($"[CookingWindow] Added item {item.UID} ({item.ItemID}) to slot {i}");
                    return true;
                }
            }

            RenraDex.Core.LogFile.Write($"[CookingWindow] No empty slots available for item {item.UID}");
            return false;
        }

        /// <summary>
        /// Out-of-range indices and empty slots both return null. The slot is nulled either way.
        /// </summary>
        public GameItem RemoveIngredient(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= _ingredientSlots.Length)
                return null;

            var item = _ingredientSlots[slotIndex];
            _ingredientSlots[slotIndex] = null;

            if (item != null)
            {
                RenraDex.Core.LogFile.Write($"[CookingWindow] Removed item {item.UID} from slot {slotIndex}");
            }

            return item;
        }

        /// <summary>
        /// The order matters. The lock check stops a second request while one is pending,
        /// StartCookingAnimation locks before sending, the same UID list goes into both the packet
        /// and the event, and the grid is cleared last so the next cook starts empty. With no
        /// ingredients nothing is sent and the window stays unlocked.
        /// </summary>
        public void SubmitCooking()
        {
            if (_isCookingLocked)
            {
                RenraDex.Core.LogFile.Write("[CookingWindow] Cannot cook: window is locked");
                return;
            }

            // IngredientUIDs builds a fresh list, so it stays intact after ClearIngredients runs
            // below.
            var ingredientUIDs = IngredientUIDs;
            if (ingredientUIDs.Count == 0)
            {
                RenraDex.Core.LogFile.Write("[CookingWindow] Cannot cook: no ingredients");
                return;
            }

            StartCookingAnimation();

            var packet = new MsgCraft(_cookingNpcId, ingredientUIDs);
            _networkManager.SendRaw(packet.ToBytes());

            RenraDex.Core.LogFile.Write(
                $"[CookingWindow] Submitted cooking request: NPC={_cookingNpcId}, " +
                $"Ingredients={string.Join(",", ingredientUIDs)}");

            OnCookSubmitted?.Invoke(_cookingNpcId, ingredientUIDs);
            ClearIngredients();
        }

        public void Update(GameTime gameTime, MouseState mouseState)
        {
            // Frame time in seconds drives the lock timer, the animation clock and the fire
            // flicker.
            var dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            _clickConsumed = false;

            // The lock countdown runs before the visibility check, so a window closed mid-cook
            // still unlocks after 10 s and its burst keeps advancing.
            if (_isCookingLocked)
            {
                _cookingLockTimer += dt;
                _cookingAnimationTime += dt;
                UpdateFireParticles(dt);

                // Reaching 10 s without a server reply unlocks the window exactly as a reply
                // would.
                if (_cookingLockTimer >= CookingLockTimeout)
                {
                    RenraDex.Core.LogFile.Write("[CookingWindow] Cooking lock timeout reached, unlocking window");
                    OnCookingResponseReceived();
                }
            }

            // A hidden window drops its drag and hover state but still records the mouse, so a
            // button already held when the window reopens is not taken as a fresh press.
            if (!_isVisible)
            {
                _isDragging = false;
                _previousMouseState = mouseState;
                _hoveredSlot = -1;
                _tooltipItem = null;
                return;
            }

            _fireAnimationTime += dt * FireAnimationSpeed;

            int mouseX = mouseState.X;
            int mouseY = mouseState.Y;

            if (mouseState.LeftButton == ButtonState.Pressed)
            {
                // A drag can only start on the frame the button goes down; holding the button and
                // sliding into the title bar does nothing.
                if (!_isDragging && _previousMouseState.LeftButton == ButtonState.Released)
                {
                    bool inTitleBar = mouseX >= _position.X && mouseX <= _position.X + WindowWidth &&
                                       mouseY >= _position.Y && mouseY <= _position.Y + TitleBarHeight;

                    var closeRect = GetCloseButtonRect();
                    bool inCloseBtn = closeRect.Contains(mouseX, mouseY);

                    // Excluding the close rectangle lets a press on the X reach HandleLeftClick
                    // instead of starting a drag.
                    if (inTitleBar && !inCloseBtn)
                    {
                        _isDragging = true;
                        _dragOffset = new Vector2(mouseX - _position.X, mouseY - _position.Y);
                    }
                }

                if (_isDragging)
                {
                    // Applies the stored offset. Grabbing at (30,10) inside a window at (100,100)
                    // and moving the cursor to (300,200) puts the window at (270,190).
                    _position = new Vector2(mouseX - _dragOffset.X, mouseY - _dragOffset.Y);
                }
            }
            else
            {
                _isDragging = false;
            }

            // Hover, tooltip and button hover flags are refreshed only when not dragging; during a
            // drag the tooltip is hidden and the button flags keep their last values.
            if (!_isDragging)
            {
                _hoveredSlot = GetIngredientSlotAtPosition(mouseX, mouseY);

                if (_hoveredSlot >= 0 && _ingredientSlots[_hoveredSlot] != null)
                {
                    _tooltipItem = _ingredientSlots[_hoveredSlot];
                    // The tooltip is offset 16 px right and down from the cursor.
                    _tooltipPosition = new Vector2(mouseX + Padding, mouseY + Padding);
                }
                else
                {
                    _tooltipItem = null;
                }

                UpdateButtonHoverStates(mouseX, mouseY);
            }
            else
            {
                _tooltipItem = null;
            }

            // Clicks are skipped on the frame a drag starts, because _isDragging is already true,
            // so a title-bar press never also counts as a button click.
            if (!_isDragging)
            {
                if (mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
                {
                    HandleLeftClick(mouseX, mouseY);
                }

                if (mouseState.RightButton == ButtonState.Pressed && _previousMouseState.RightButton == ButtonState.Released)
                {
                    HandleRightClick(mouseX, mouseY);
                }
            }

            // Must be stored last, so every check above compares against the previous frame.
            _previousMouseState = mouseState;
        }

        /// <summary>
        /// Returns true when the drop landed on this window and counts as handled, even if nothing
        /// was placed because the window is locked. It returns false when the window is hidden, the
        /// point is outside it, or AddIngredient refuses the item.
        /// </summary>
        public bool HandleItemDrop(GameItem item, Vector2 screenPosition)
        {
            if (!_isVisible) return false;

            int mouseX = (int)screenPosition.X;
            int mouseY = (int)screenPosition.Y;

            if (!IsMouseOver(mouseX, mouseY)) return false;

            if (_isCookingLocked)
            {
                RenraDex.Core.LogFile.Write($"[CookingWindow] Item drop consumed but not added (cooking locked): {item.UID}");
                return true;
            }

            int slotIndex = GetIngredientSlotAtPosition(mouseX, mouseY);
            if (slotIndex >= 0)
            {
                // Dropping onto an empty slot moves the item: any other slot holding the same UID
                // is cleared first. For example, an item in slot 0 dropped on empty slot 4 leaves
                // slot 0 empty and slot 4 filled.
                if (_ingredientSlots[slotIndex] == null)
                {
                    for (int i = 0; i < _ingredientSlots.Length; i++)
                    {
                        if (_ingredientSlots[i]?.UID == item.UID)
                        {
                            _ingredientSlots[i] = null;
                            break;
                        }
                    }
                    _ingredientSlots[slotIndex] = item;
                    RenraDex.Core.LogFile.Write($"[CookingWindow] Item {item.UID} dropped into slot {slotIndex}");
                    return true;
                }
                else
                {
                    // When the target slot is occupied, the item goes to the first empty slot
                    // instead of replacing the existing one, and it is refused if it is already in
                    // the grid.
                    return AddIngredient(item);
                }
            }

            // A drop on the panel but not on a slot (a gap, the fire area or a button) follows the
            // same first-empty-slot rule.
            return AddIngredient(item);
        }

        private void UpdateButtonHoverStates(int mouseX, int mouseY)
        {
            var closeRect = GetCloseButtonRect();
            _closeButtonHovered = closeRect.Contains(mouseX, mouseY);

            var cookRect = GetCookButtonRect();
            _cookButtonHovered = cookRect.Contains(mouseX, mouseY);

            var clearRect = GetClearButtonRect();
            _clearButtonHovered = clearRect.Contains(mouseX, mouseY);
        }

        /// <summary>
        /// Maps a screen point to a slot by dividing its offset from the grid origin by the 66 px
        /// pitch, then rejects points in the 10 px gaps. With the window at (100,100) the grid
        /// starts at (166,244). (240,260) gives relX 74, column 1 and remainder 8, so slot 1.
        /// (225,260) gives remainder 59, which is at least 56, so it is a gap and returns -1.
        /// </summary>
        private int GetIngredientSlotAtPosition(int mouseX, int mouseY)
        {
            if (!IsMouseOver(mouseX, mouseY)) return -1;

            int gridX = (int)_position.X + IngredientGridStartX;
            int gridY = (int)_position.Y + IngredientGridStartY;

            // Points left of or above the grid are rejected before dividing, because integer
            // division would round small negative offsets to column or row 0.
            if (mouseX < gridX || mouseY < gridY) return -1;

            int relX = mouseX - gridX;
            int relY = mouseY - gridY;

            int slotWithSpacing = IngredientSlotSize + IngredientSlotSpacing;
            int col = relX / slotWithSpacing;
            int row = relY / slotWithSpacing;

            // Points past the third row or column fall outside the grid.
            if (col >= IngredientSlotsPerRow || row >= IngredientSlotRows) return -1;

            int relSlotX = relX % slotWithSpacing;
            int relSlotY = relY % slotWithSpacing;

            if (relSlotX >= IngredientSlotSize || relSlotY >= IngredientSlotSize) return -1;

            return row * IngredientSlotsPerRow + col;
        }

        /// <summary>
        /// Any press inside the window is marked consumed, even one that hits no control. Close is
        /// tested before the lock check, so the window can be closed while cooking, but COOK and
        /// Clear are ignored while locked.
        /// </summary>
        private void HandleLeftClick(int mouseX, int mouseY)
        {
            if (IsMouseOver(mouseX, mouseY))
                _clickConsumed = true;

            var closeRect = GetCloseButtonRect();
            if (closeRect.Contains(mouseX, mouseY))
            {
                _clickConsumed = true;
                Close();
                return;
            }

            if (_isCookingLocked) return;

            var cookRect = GetCookButtonRect();
            if (cookRect.Contains(mouseX, mouseY))
            {
                SubmitCooking();
                return;
            }

            var clearRect = GetClearButtonRect();
            if (clearRect.Contains(mouseX, mouseY))
            {
                ClearIngredients();
                RenraDex.Core.LogFile.Write("[CookingWindow] Cleared all ingredients");
                return;
            }
        }

        /// <summary>
        /// Removes the item under the cursor, using the slot found during this frame's hover pass.
        /// Ignored while locked or when no slot is hovered.
        /// </summary>
        private void HandleRightClick(int mouseX, int mouseY)
        {
            if (_isCookingLocked) return;
            if (_hoveredSlot < 0) return;
            RemoveIngredient(_hoveredSlot);
        }

        /// <summary>
        /// An 18 px square 6 px in from the top-right corner; with the window at x=100 it spans x
        /// 396 to 414.
        /// </summary>
        private Rectangle GetCloseButtonRect()
        {
            int padding = 6;
            int size = 18;
            return new Rectangle(
                (int)_position.X + WindowWidth - size - padding,
                (int)_position.Y + padding,
                size,
                size
            );
        }

        /// <summary>
        /// The left edge matches the grid's (x+66) and the width matches the grid's 188 px.
        /// </summary>
        private Rectangle GetCookButtonRect()
        {
            int gridX = (int)_position.X + IngredientGridStartX;
            int gridY = (int)_position.Y + CookButtonY;
            return new Rectangle(gridX, gridY, CookButtonWidth, CookButtonHeight);
        }

        /// <summary>
        /// Centred under the grid: (188-72)/2 = 58, so the button starts at x+124. Its top is 3 px
        /// below the COOK button's bottom, at y+393.
        /// </summary>
        private Rectangle GetClearButtonRect()
        {
            int buttonX = (int)_position.X + IngredientGridStartX + (IngredientGridWidth - ClearButtonWidth) / 2;
            int buttonY = (int)_position.Y + CookButtonY + CookButtonHeight + 3;
            return new Rectangle(buttonX, buttonY, ClearButtonWidth, ClearButtonHeight);
        }

        // ==================== Drawing ====================

        public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
        {
            if (!_isVisible) return;

            // An 11 px font for the item-id fallback text in empty-icon slots.
            var smallFont = fontSystem.GetFont(11);
            // Cinzel display family, falling back to the theme's title font.
            var displayFonts = Game1.Instance?.CinzelFontSystem ?? _theme.Fonts.TitleFontSystem;

            int x = (int)_position.X;
            int y = (int)_position.Y;

            var panelRect = new Rectangle(x, y, WindowWidth, WindowHeight);
            ProceduralUI.DrawPanel(spriteBatch, pixel, panelRect, _theme.Palette,
                _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture);

            // Cartouche title
            const int titleW = 180;
            const int titleH = 32;
            // The 180x32 cartouche is centred horizontally and straddles the top edge, from y-16
            // to y+16, which is why UiBounds reaches 16 px above the panel.
            var titleRect = new Rectangle(
                x + (WindowWidth - titleW) / 2,
                y - titleH / 2,
                titleW, titleH);
            ProceduralUI.DrawCartouche(spriteBatch, pixel, titleRect, _theme.Palette,
                "COOKING", displayFonts, null);

            // Close button
            var closeRect = GetCloseButtonRect();
            var closeState = _closeButtonHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
            ProceduralUI.DrawButton(spriteBatch, pixel, closeRect, _theme.Palette, closeState);

            // The X is centred in the close button and nudged 1 px up.
            var closeFont = displayFonts.GetFont(13f);
            var closeSize = closeFont.MeasureString("X");
            ProceduralUI.DrawTextSmooth(spriteBatch, closeFont, "X",
                new Vector2(closeRect.X + (closeRect.Width - closeSize.X) / 2,
                            closeRect.Y + (closeRect.Height - closeSize.Y) / 2 - 1),
                _theme.Palette.InkDark);

            // The fire and slots are drawn over the panel and under the buttons, and the tooltip
            // is drawn last so it covers everything.
            DrawFireplaceArea(spriteBatch, pixel, x, y);
            DrawIngredientSlots(spriteBatch, pixel, smallFont, x, y);

            // Cook button — icon + label
            var cookRect = GetCookButtonRect();
            // Locked overrides hover. The pressed look reads _previousMouseState, which Update has
            // already set to this frame's mouse state.
            var cookState = _isCookingLocked
                ? ProceduralUI.ButtonState.Disabled
                : (_cookButtonHovered ? (_previousMouseState.LeftButton == ButtonState.Pressed
                    ? ProceduralUI.ButtonState.Pressed
                    : ProceduralUI.ButtonState.Hover) : ProceduralUI.ButtonState.Normal);

            // Shadow under button
            spriteBatch.Draw(pixel, new Rectangle(cookRect.X - 2, cookRect.Y + 3,
                cookRect.Width + 4, cookRect.Height), Color.Black * 0.4f);

            var cookLabel = _isCookingLocked ? "Cooking…" : "COOK";
            ProceduralUI.DrawIconButton(spriteBatch, pixel, cookRect, _theme.Palette,
                cookState, UiIcon.Cooking, cookLabel, displayFonts, Padding);

            // Clear button — subtle ghost style
            var clearRect = GetClearButtonRect();
            // The hover fill is suppressed while locked, matching HandleLeftClick, which ignores
            // Clear then. The label is drawn at 35% when locked, 100% when hovered and 65%
            // otherwise.
            if (_clearButtonHovered && !_isCookingLocked)
            {
                spriteBatch.Draw(pixel, clearRect, _theme.Palette.Highlight * 0.45f);
            }
            var clearFont = displayFonts.GetFont(12f);
            var clearSize = clearFont.MeasureString("Clear");
            ProceduralUI.DrawTextSmooth(spriteBatch, clearFont, "Clear",
                new Vector2(clearRect.X + (clearRect.Width - clearSize.X) / 2,
                            clearRect.Y + (clearRect.Height - clearSize.Y) / 2),
                _theme.Palette.InkDark * (_isCookingLocked ? 0.35f : (_clearButtonHovered ? 1f : 0.65f)));

            if (_tooltipItem != null)
            {
                // Passes the viewport size along with the cursor-offset position to the tooltip
                // renderer.
                var vp = spriteBatch.GraphicsDevice.Viewport;
                ItemTooltipRenderer.DrawTooltip(spriteBatch, pixel, fontSystem, _tooltipItem,
                    _tooltipPosition, vp.Width, vp.Height, _iconLoader);
            }
        }

        /// <summary>
        /// Layers from back to front: a parchment box with a gold border, a dark inner pit inset 15
        /// px (250x60 for the 280x90 box), the fire, then logs whose top sits 15 px above the pit's
        /// bottom.
        /// </summary>
        private void DrawFireplaceArea(SpriteBatch spriteBatch, Texture2D pixel, int x, int y)
        {
            int fireX = x + 20;
            int fireY = y + FireplaceImageY;
            int fireWidth = FireplaceImageWidth;
            int fireHeight = FireplaceImageHeight;

            spriteBatch.Draw(pixel, new Rectangle(fireX, fireY, fireWidth, fireHeight), _theme.Palette.ParchmentDark);
            DrawBorderRect(spriteBatch, pixel, new Rectangle(fireX, fireY, fireWidth, fireHeight), _theme.Palette.Gold, 1);

            int innerPadding = 15;
            int innerX = fireX + innerPadding;
            int innerY = fireY + innerPadding;
            int innerWidth = fireWidth - innerPadding * 2;
            int innerHeight = fireHeight - innerPadding * 2;

            spriteBatch.Draw(pixel, new Rectangle(innerX, innerY, innerWidth, innerHeight),
                new Color(10, 6, 4, 255));

            DrawAnimatedFire(spriteBatch, pixel, innerX, innerY, innerWidth, innerHeight);
            DrawLogs(spriteBatch, pixel, innerX, innerY + innerHeight - 15, innerWidth);
        }

        /// <summary>
        /// Everything is derived from _fireAnimationTime through sines, so the same time always
        /// gives the same frame. Each element gets a per-index phase offset so neighbours flicker
        /// out of step.
        /// </summary>
        private void DrawAnimatedFire(SpriteBatch spriteBatch, Texture2D pixel, int x, int y, int width, int height)
        {
            float time = _fireAnimationTime;

            // The back glow's brightness swings between 0.7 and 1.0.
            float glowFlicker = (float)(Math.Sin(time * 2f) * 0.15 + 0.85);
            var glowColor = new Color((int)(80 * glowFlicker), (int)(30 * glowFlicker), 10, (int)(100 * glowFlicker));
            spriteBatch.Draw(pixel, new Rectangle(x + 5, y + height / 2, width - 10, height / 2), glowColor);

            int tongueCount = 12;
            for (int i = 0; i < tongueCount; i++)
            {
                float tonguePhase = time + i * 0.4f;
                // tongueHeight ranges from 0.4 to 1.0 and scales colour and alpha, not size. Size
                // comes from baseHeight, which ranges from 23 to 47 px.
                float tongueHeight = (float)(Math.Sin(tonguePhase * 3f) * 0.3 + 0.7);
                float tongueOffset = (float)(Math.Sin(tonguePhase * 2f + i) * 6);

                // Tongues are spread in width/13 steps, 19 px for the 250 px pit, then swayed by
                // up to ±6 px and shifted 10 px left.
                int tongueX = x + (width / (tongueCount + 1)) * (i + 1) + (int)tongueOffset - 10;
                int baseHeight = (int)(35 + Math.Sin(tonguePhase * 4f) * 12);
                int tongueY = y + height - baseHeight - 12;

                Color outerColor = new Color(
                    (int)(255 * tongueHeight), (int)(100 * tongueHeight), 20,
                    (int)(200 * tongueHeight));
                // Each tongue is three nested rectangles: an 18 px outer one, a 10 px one inset 4
                // and a 6 px core inset 6, so the core is centred. baseHeight-16 stays positive
                // because baseHeight is at least 23.
                spriteBatch.Draw(pixel,
                    new Rectangle(tongueX, tongueY, 18, baseHeight), outerColor);

                Color innerColor = new Color(
                    (int)(255 * tongueHeight), (int)(180 * tongueHeight), (int)(60 * tongueHeight),
                    (int)(180 * tongueHeight));
                spriteBatch.Draw(pixel,
                    new Rectangle(tongueX + 4, tongueY + 4, 10, baseHeight - 8), innerColor);

                Color coreColor = new Color(
                    255, (int)(255 * tongueHeight), (int)(180 * tongueHeight),
                    (int)(160 * tongueHeight));
                spriteBatch.Draw(pixel,
                    new Rectangle(tongueX + 6, tongueY + 8, 6, baseHeight - 16), coreColor);
            }

            int midfireCount = 10;
            for (int i = 0; i < midfireCount; i++)
            {
                float midPhase = time * 1.3f + i * 0.6f + 0.3f;
                float midHeight = (float)(Math.Sin(midPhase * 4f) * 0.35 + 0.65);
                float midOffset = (float)(Math.Sin(midPhase * 2.5f + i * 0.7f) * 4);

                // A smaller second row with heights of 12-28 px and a sway of ±4 px, spread over
                // the pit width minus 8 px on each side.
                int midX = x + 8 + ((width - 16) / midfireCount) * i + (int)midOffset;
                int midBaseHeight = (int)(20 + Math.Sin(midPhase * 5f) * 8);
                int midY = y + height - midBaseHeight - 8;

                Color midColor = new Color(
                    (int)(255 * midHeight), (int)(120 * midHeight), 30, (int)(150 * midHeight));
                spriteBatch.Draw(pixel,
                    new Rectangle(midX, midY, 10, midBaseHeight), midColor);

                Color innerColor = new Color(
                    (int)(255 * midHeight), (int)(200 * midHeight), (int)(80 * midHeight), (int)(130 * midHeight));
                spriteBatch.Draw(pixel,
                    new Rectangle(midX + 2, midY + 3, 6, midBaseHeight - 6), innerColor);
            }

            int embersCount = 8;
            for (int i = 0; i < embersCount; i++)
            {
                float emberPhase = time * 1.5f + i * 1.2f;
                // emberLife is the phase wrapped into [0,1). Each ember rises from 20 px above the
                // pit bottom toward the top over two phase units, fading to transparent, then
                // restarts at the bottom.
                float emberLife = (emberPhase % 2f) / 2f;
                float emberFade = 1f - emberLife;

                float emberOffset = (float)(Math.Sin(emberPhase * 3f + i) * 8);
                int emberXPos = x + 15 + ((width - 30) / embersCount) * i + (int)emberOffset;
                int emberYPos = y + height - 20 - (int)(emberLife * (height - 30));
                // Size oscillates between 2 and 6 px, and the green channel's 145-255 range shifts
                // the ember between orange and yellow.
                int emberSize = (int)(4 + Math.Sin(emberPhase * 6f) * 2);

                Color emberColor = new Color(255,
                    (int)(200 + Math.Sin(emberPhase * 4f) * 55), 100, (int)(emberFade * 200));
                spriteBatch.Draw(pixel,
                    new Rectangle(emberXPos, emberYPos, emberSize, emberSize), emberColor);
            }

            // A 10 px band at the pit floor pulses between 0.6 and 1.0, with five small sparks
            // drawn just above it.
            float groundGlow = (float)(Math.Sin(time * 5f) * 0.2 + 0.8);
            var groundColor = new Color((int)(255 * groundGlow), (int)(100 * groundGlow), 30, (int)(180 * groundGlow));
            spriteBatch.Draw(pixel, new Rectangle(x + 5, y + height - 18, width - 10, 10), groundColor);

            for (int i = 0; i < 5; i++)
            {
                float sparkPhase = time * 2f + i * 1.5f;
                float sparkFade = (float)(Math.Sin(sparkPhase * 3f) * 0.3 + 0.7);
                int sparkX = x + 15 + ((width - 30) / 5) * i + (int)(Math.Sin(sparkPhase) * 3);
                Color sparkColor = new Color(255, (int)(180 * sparkFade), (int)(80 * sparkFade), (int)(200 * sparkFade));
                spriteBatch.Draw(pixel, new Rectangle(sparkX, y + height - 15, 8, 6), sparkColor);
            }
        }

        /// <summary>
        /// Three quarter-width logs: left and right ones inset 10 px, the middle one centred and
        /// raised 3 px, each with a lighter 2 px top edge. For a 250 px pit each log is 62 px.
        /// </summary>
        private void DrawLogs(SpriteBatch spriteBatch, Texture2D pixel, int x, int y, int width)
        {
            var logColor = new Color(70, 45, 25);
            var logHighlight = new Color(90, 60, 35);

            int logWidth = width / 4;
            int logHeight = 10;

            spriteBatch.Draw(pixel, new Rectangle(x + 10, y, logWidth, logHeight), logColor);
            spriteBatch.Draw(pixel, new Rectangle(x + 10, y, logWidth, 2), logHighlight);

            spriteBatch.Draw(pixel, new Rectangle(x + width / 2 - logWidth / 2, y - 3, logWidth, logHeight), logColor);
            spriteBatch.Draw(pixel, new Rectangle(x + width / 2 - logWidth / 2, y - 3, logWidth, 2), logHighlight);

            spriteBatch.Draw(pixel, new Rectangle(x + width - logWidth - 10, y, logWidth, logHeight), logColor);
            spriteBatch.Draw(pixel, new Rectangle(x + width - logWidth - 10, y, logWidth, 2), logHighlight);
        }

        /// <summary>
        /// 3x3 ingredient grid drawn with the shared engraved slot tile.
        /// </summary>
        private void DrawIngredientSlots(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase smallFont, int x, int y)
        {
            // IngredientGridStartX serves as the per-slot pitch below. It equals 56 + 10, so the
            // drawn slots sit exactly where GetIngredientSlotAtPosition finds them.
            int gridX = x + IngredientGridStartX;
            int gridY = y + IngredientGridStartY;

            // Engraved inset behind the whole grid
            var gridRect = new Rectangle(gridX - 8, gridY - 8,
                IngredientSlotsPerRow * IngredientGridStartX - IngredientSlotSpacing + 16,
                IngredientSlotRows * IngredientGridStartX - IngredientSlotSpacing + 16);
            spriteBatch.Draw(pixel, gridRect, _theme.Palette.ParchmentDark * 0.65f);
            DrawBorderRect(spriteBatch, pixel, gridRect, _theme.Palette.GoldDeep * 0.4f, 1);

            for (int row = 0; row < IngredientSlotRows; row++)
            {
                for (int col = 0; col < IngredientSlotsPerRow; col++)
                {
                    int slotIndex = row * IngredientSlotsPerRow + col;
                    int slotX = gridX + col * IngredientGridStartX;
                    int slotY = gridY + row * IngredientGridStartX;

                    var slotRect = new Rectangle(slotX, slotY, IngredientSlotSize, IngredientSlotSize);
                    ProceduralUI.DrawSlot(spriteBatch, pixel, slotRect, _theme.Palette, _theme.NoiseTexture);

                    var item = _ingredientSlots[slotIndex];
                    // The hover highlight is hidden while locked, since slot interaction is
                    // disabled then.
                    bool isHovered = slotIndex == _hoveredSlot && !_isCookingLocked;

                    // Engraved item cell (thin gold frame behind item art)
                    var cellRect = new Rectangle(slotX + 4, slotY + 4, 48, 48);
                    DrawBorderRect(spriteBatch, pixel, cellRect,
                        _theme.Palette.GoldDeep * (item != null ? 0.6f : 0.25f), 1);

                    if (isHovered)
                    {
                        spriteBatch.Draw(pixel, cellRect, _theme.Palette.Highlight * 0.35f);
                        DrawBorderRect(spriteBatch, pixel, slotRect, _theme.Palette.InkDark * 0.85f, 1);
                    }

                    // Empty slot: faint gold cross
                    if (item == null)
                    {
                        // Empty slots get a 9 px cross centred in the slot, brighter under the
                        // cursor.
                        var dim = _theme.Palette.Gold * (isHovered ? 0.65f : 0.22f);
                        int cx = slotX + IngredientSlotSize / 2;
                        int cyC = slotY + IngredientSlotSize / 2;
                        spriteBatch.Draw(pixel, new Rectangle(cx - 4, cyC, 9, 1), dim);
                        spriteBatch.Draw(pixel, new Rectangle(cx, cyC - 4, 1, 9), dim);
                    }

                    if (item != null)
                    {
                        DrawIngredientItem(spriteBatch, pixel, smallFont, item, slotX, slotY);
                    }
                }
            }
        }

        private void DrawIngredientItem(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase smallFont,
            GameItem item, int slotX, int slotY)
        {
            // The icon is 40 px. With an 8 px inset it leaves 8 px on each side of the 56 px slot.
            int iconSize = 40;
            int iconX = slotX + 8;
            int iconY = slotY + 8;

            bool iconDrawn = false;
            if (_iconLoader != null)
            {
                // The icon is looked up by item id and colour. A null result or a non-Texture2D
                // object falls back to a parchment square showing the id's last three digits, so
                // 123456 shows 456.
                var iconTexture = _iconLoader.GetIcon(item.ItemID, (int)item.Color) as Texture2D;
                if (iconTexture != null)
                {
                    spriteBatch.Draw(iconTexture,
                        new Rectangle(iconX, iconY, iconSize, iconSize),
                        Color.White);
                    iconDrawn = true;
                }
            }

            if (!iconDrawn)
            {
                spriteBatch.Draw(pixel, new Rectangle(iconX, iconY, iconSize, iconSize), _theme.Palette.ParchmentDark);
                string idText = (item.ItemID % 1000).ToString();
                ProceduralUI.DrawTextSmooth(spriteBatch, smallFont, idText,
                    new Vector2(iconX + 2, iconY + 2),
                    _theme.Palette.InkDark);
            }

            // +N refine badge.
            ItemPlusBadgeRenderer.Draw(spriteBatch,
                new Rectangle(slotX, slotY, IngredientSlotSize, IngredientSlotSize),
                item.Plus);
        }

        /// <summary>
        /// Called for a server reply and by Update's timeout. Both end the lock, stop the
        /// full-screen burst and drop all particles, so DrawFullScreenAnimation draws nothing
        /// afterwards.
        /// </summary>
        public void OnCookingResponseReceived()
        {
            _isCookingLocked = false;
            _showCookingAnimation = false;
            _cookingAnimationTime = 0f;
            _fireParticles.Clear();
            RenraDex.Core.LogFile.Write("[CookingWindow] Cooking response received, unlocking window");
        }

        /// <summary>
        /// Draws the four edges inside rect, so the border never extends past the rectangle.
        /// </summary>
        private static void DrawBorderRect(SpriteBatch sb, Texture2D pixel, Rectangle rect, Color color, int thickness)
        {
            sb.Draw(pixel, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
            sb.Draw(pixel, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
            sb.Draw(pixel, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
            sb.Draw(pixel, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
        }

        /// <summary>
        /// Resetting both timers here gives each cook a full 10 s timeout and a fresh animation,
        /// starting with 50 particles.
        /// </summary>
        private void StartCookingAnimation()
        {
            _isCookingLocked = true;
            _cookingLockTimer = 0f;
            _showCookingAnimation = true;
            _cookingAnimationTime = 0f;
            _fireParticles.Clear();
            SpawnFireParticles(50);
            RenraDex.Core.LogFile.Write("[CookingWindow] Started cooking animation, window locked");
        }

        /// <summary>
        /// Each particle gets a random unit direction, a target radius of 300-700 px from screen
        /// centre, a size of 15-55 px and a life of 2-3 s. SpawnTime records the current animation
        /// time so that a late particle starts its expansion from the centre.
        /// </summary>
        private void SpawnFireParticles(int count)
        {
            for (int i = 0; i < count; i++)
            {
                float angle = (float)(_random.NextDouble() * Math.PI * 2);
                float maxRadius = 300f + (float)_random.NextDouble() * 400f;
                float size = 15f + (float)_random.NextDouble() * 40f;

                _fireParticles.Add(new FireParticle
                {
                    DirectionX = (float)Math.Cos(angle),
                    DirectionY = (float)Math.Sin(angle),
                    MaxRadius = maxRadius,
                    Size = size,
                    Lifetime = 2f + (float)_random.NextDouble() * 1f,
                    MaxLifetime = 2f + (float)_random.NextDouble() * 1f,
                    ColorPhase = (float)_random.NextDouble() * 2f,
                    SpawnTime = _cookingAnimationTime,
                });
            }
        }

        private void UpdateFireParticles(float deltaTime)
        {
            // Iterates backwards so RemoveAt does not shift an unvisited element into the current
            // index.
            for (int i = _fireParticles.Count - 1; i >= 0; i--)
            {
                var particle = _fireParticles[i];
                particle.Lifetime -= deltaTime;
                particle.ColorPhase += deltaTime * 2f;

                if (particle.Lifetime <= 0)
                {
                    _fireParticles.RemoveAt(i);
                }
            }

            // While the animation is under 1.5 s, each Update has a 40% chance to add five more
            // particles, so the burst keeps refilling during its expansion phase.
            if (_cookingAnimationTime < CookingAnimExpandDuration && _random.NextDouble() < 0.4)
            {
                SpawnFireParticles(5);
            }
        }

        /// <summary>
        /// Only the screen centre and the particle list decide what is drawn. Nothing is drawn
        /// outside the span between StartCookingAnimation and OnCookingResponseReceived.
        /// </summary>
        public void DrawFullScreenAnimation(SpriteBatch spriteBatch, Texture2D pixel, int screenWidth, int screenHeight)
        {
            if (!_showCookingAnimation) return;

            _screenWidth = screenWidth;
            _screenHeight = screenHeight;

            float centerX = screenWidth / 2f;
            float centerY = screenHeight / 2f;

            float expandProgress = _cookingAnimationTime / CookingAnimationDuration;

            foreach (var particle in _fireParticles)
            {
                float particleLifeRatio = particle.Lifetime / particle.MaxLifetime;

                // Expansion runs for 1.5 s from each particle's own spawn time with a quadratic
                // ease-out. Halfway (runtime 0.5) gives 1-0.25 = 0.75, so a 500 px target is at
                // 375 px and slowing.
                float runtime = Math.Min((_cookingAnimationTime - particle.SpawnTime) / CookingAnimExpandDuration, 1f);
                float easedRuntime = 1f - (1f - runtime) * (1f - runtime);
                float currentRadius = easedRuntime * particle.MaxRadius;

                float posX = centerX + particle.DirectionX * currentRadius;
                float posY = centerY + particle.DirectionY * currentRadius;

                float glow = (float)(Math.Sin(particle.ColorPhase * 5f) * 0.2 + 0.8);

                Color particleColor;
                // Colour moves from yellow-orange through orange to dim red as remaining life
                // falls past 0.7 and 0.4; alpha tops out near half opacity.
                int baseAlpha = (int)(particleLifeRatio * 255f * 0.5f);

                if (particleLifeRatio > 0.7f)
                {
                    particleColor = new Color(127,
                        (int)(255 * glow * 0.5f),
                        (int)(100 * glow * 0.5f),
                        baseAlpha);
                }
                else if (particleLifeRatio > 0.4f)
                {
                    particleColor = new Color(127,
                        (int)(120 * glow * 0.5f),
                        10,
                        baseAlpha);
                }
                else
                {
                    particleColor = new Color(
                        (int)(180 * glow * 0.5f),
                        (int)(40 * glow * 0.5f),
                        5,
                        (int)(particleLifeRatio * 180f * 0.5f));
                }

                // Size shrinks linearly to 30% as life runs out: a 40 px particle at ratio 0.5 is
                // 40*0.65 = 26 px.
                int particleSize = (int)(particle.Size * (0.3f + particleLifeRatio * 0.7f));
                spriteBatch.Draw(pixel,
                    new Rectangle(
                        (int)(posX - particleSize / 2),
                        (int)(posY - particleSize / 2),
                        particleSize,
                        particleSize),
                    particleColor);
            }

            // A centred flash runs during the first 30% of 2.5 s (0.75 s). Its intensity follows
            // half a sine and peaks at 0.125 at progress 0.15, where the square is 130 px and
            // alpha is 18.
            if (expandProgress < 0.3f)
            {
                float flashIntensity = (float)Math.Sin(expandProgress * Math.PI / 0.3f) * 0.25f * 0.5f;
                int flashSize = (int)(100 + expandProgress * 200);
                Color flashColor = new Color(127, 90, 40, (int)(flashIntensity * 150));
                spriteBatch.Draw(pixel,
                    new Rectangle(
                        screenWidth / 2 - flashSize / 2,
                        screenHeight / 2 - flashSize / 2,
                        flashSize,
                        flashSize),
                    flashColor);
            }
        }

        /// <summary>
        /// Darkens a 150 px band along each edge with one-pixel lines whose alpha falls linearly
        /// from intensity*180 at the edge to near zero inward. Corners get both bands and come out
        /// darker. A full-screen warm tint at intensity*8% opacity is drawn afterwards.
        /// </summary>
        private void DrawVignette(SpriteBatch spriteBatch, Texture2D pixel, int screenWidth, int screenHeight, float intensity)
        {
            int vignetteSize = 150;
            int vignetteAlpha = (int)(intensity * 180);

            for (int i = 0; i < vignetteSize; i++)
            {
                float lerpFactor = 1f - (float)i / vignetteSize;
                Color vignetteColor = new Color(0, 0, 0, (int)(lerpFactor * vignetteAlpha));

                spriteBatch.Draw(pixel, new Rectangle(0, i, screenWidth, 1), vignetteColor);
                spriteBatch.Draw(pixel, new Rectangle(0, screenHeight - i - 1, screenWidth, 1), vignetteColor);
                spriteBatch.Draw(pixel, new Rectangle(i, 0, 1, screenHeight), vignetteColor);
                spriteBatch.Draw(pixel, new Rectangle(screenWidth - i - 1, 0, 1, screenHeight), vignetteColor);
            }

            float warmTint = intensity * 0.08f;
            var warmColor = new Color(200, 80, 20, (int)(warmTint * 255));
            spriteBatch.Draw(pixel, new Rectangle(0, 0, screenWidth, screenHeight), warmColor);
        }

        // IUiSurface
        bool IUiSurface.UiVisible => IsVisible;
        /// <summary>
        /// Extends 16 px above the panel to take in the upper half of the title cartouche.
        /// </summary>
        Rectangle IUiSurface.UiBounds => new Rectangle((int)_position.X, (int)_position.Y - Padding, WindowWidth, WindowHeight + Padding);
        /// <summary>
        /// The drag strip is the 16 px above the panel, starting 8 px in and 56 px narrower than
        /// the bounds. It stops at x+272, short of the close button at x+296.
        /// </summary>
        Rectangle IUiSurface.UiDragBounds => new Rectangle(((IUiSurface)this).UiBounds.X + 8, ((IUiSurface)this).UiBounds.Y, System.Math.Max(0, ((IUiSurface)this).UiBounds.Width - 56), Padding);
        /// <summary>
        /// Moves by the given delta with no clamping; ConstrainToScreen is a separate call.
        /// </summary>
        void IUiSurface.UiMove(Microsoft.Xna.Framework.Point delta) { _position += delta.ToVector2(); }
    }
}
